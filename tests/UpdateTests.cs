/*
 * Checks the downloads made by TryUpdate. Its callback gets a result code and a message: 0 while
 * the work goes on, 1 when an update package was found, 2 when the given version needs none, and
 * -1 when the package is broken or cut off.
 */
using System.Text;
using Xunit;

namespace NewHQData.Tests
{
    public class UpdateTests : StandInTest
    {
        [Fact]
        public void OlderVersionDownloadsTheFiles()
        {
            string dataDir = Path.Combine(AppContext.BaseDirectory, "data");
            // The data folder is removed first, so every file compared below must come from this
            // download.
            if (Directory.Exists(dataDir))
            {
                Directory.Delete(dataDir, true);
            }
            string[] names = Directory.GetFiles(StubData("update")).Select(Path.GetFileName).ToArray();
            Replies<string> replies = new Replies<string>();
            Assert.True(NewHQManager.TryUpdate((result, o, msg) => replies.Add(result + ":" + msg), "2.0.0"));
            string reply = replies.Next();
            Assert.StartsWith("0:下载更新包", reply);
            // Progress replies with result 0 are skipped until the final reply.
            while (reply.StartsWith("0:"))
            {
                reply = replies.Next();
            }
            Assert.Equal("1:发现更新包，需要更新", reply);
            foreach (string name in names)
            {
                // Every file in the update folder must arrive in the data folder byte for byte.
                Assert.Equal(File.ReadAllBytes(StubData("update/" + name)), File.ReadAllBytes(Path.Combine(dataDir, name)));
            }
        }

        [Fact]
        public void BrokenOrCutOffPackageIsReported()
        {
            Servers.Update.Stop();
            Replies<string> replies = new Replies<string>();
            // Twelve bytes as said, but the record in them does not start with its size.
            ServeOnce(Servers.Update.Port, Encoding.UTF8.GetBytes("12 zz name abcd"));
            NewHQManager.TryUpdate((result, o, msg) => replies.Add(result + ":" + msg), "2.0.0");
            Assert.StartsWith("0:", replies.Next());
            Assert.StartsWith("-1:更新包错误", replies.Next());

            // The server closes before the whole package is out.
            ServeOnce(Servers.Update.Port, Encoding.UTF8.GetBytes("100 abc"));
            NewHQManager.TryUpdate((result, o, msg) => replies.Add(result + ":" + msg), "2.0.0");
            Assert.StartsWith("0:", replies.Next());
            Assert.Equal("-1:连接断开", replies.Next());
        }

        [Fact]
        public void CurrentVersionNeedsNoUpdate()
        {
            Replies<string> replies = new Replies<string>();
            NewHQManager.TryUpdate((result, o, msg) => replies.Add(result + ":" + msg), "2.1.0");
            Assert.Equal("2:无需更新", replies.Next());
        }
    }
}
