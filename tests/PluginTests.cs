/*
 * Checks the plugin queries: listing by type, ranking, search, screenshots, reviews and download
 * rights. Ask passes the Add of the shared replies queue as the callback and returns the next
 * reply, so each call waits for its own answer. List replies join entries with ';' and fields with
 * '|'.
 */
using Xunit;

namespace NewHQData.Tests
{
    public class PluginTests : StandInTest
    {
        readonly Replies<string> replies = new Replies<string>();

        public PluginTests()
        {
            LoginAuth();
        }

        string Ask(Action<NewHQManager.PluginInfoCallBack> call)
        {
            call(replies.Add);
            return replies.Next();
        }

        [Fact]
        public void BrowseByTypeRankAndSearch()
        {
            Assert.Equal("MACross|1|均线交叉信号提示|0.0;VolumeBar|1|成交量柱状图|0.0", Ask(cb => NewHQManager.GetPluginInfo(1, 0, 5, cb)));
            // The second argument works as a start index: 1 skips the first of the two type-1
            // plugins while the count of 5 stays the same.
            Assert.Equal("VolumeBar|1|成交量柱状图|0.0", Ask(cb => NewHQManager.GetPluginInfo(1, 1, 5, cb)));

            Ask(cb => NewHQManager.PluginInsertComment(User, "GridTrader", "5", "稳", "2026-12-14", cb));
            Ask(cb => NewHQManager.PluginInsertComment("lisi", "GridTrader", "4", "还行", "2026-12-14", cb));
            // Reviews of 5 and 4 average to 4.5, which ranks GridTrader above the unrated plugins;
            // a count of 2 keeps the top two.
            Assert.Equal("GridTrader|2|网格交易助手|4.5;MACross|1|均线交叉信号提示|0.0", Ask(cb => NewHQManager.GetPluginRank(0, 2, cb)));

            // The search matches text in the description field.
            Assert.Equal("GridTrader|2|网格交易助手|4.5", Ask(cb => NewHQManager.SearchPluginInfo("网格", cb)));

            // Requests made together go out once each.
            Parallel.For(0, 20, i => NewHQManager.GetPluginInfo(1, 1, 5, replies.Add));
            // All twenty replies are taken, and Quiet(300) then shows that no twenty-first one
            // arrives.
            for (int i = 0; i < 20; i++)
            {
                Assert.Equal("VolumeBar|1|成交量柱状图|0.0", replies.Next());
            }
            Assert.True(replies.Quiet(300));
        }

        [Fact]
        public void ScreenshotIsThePlaceholderPicture()
        {
            string png = Convert.ToBase64String(File.ReadAllBytes(StubData("screenshot.png")));
            // The index passed in, 3, comes back at the front of the reply together with the name.
            Assert.Equal("3|MACross|" + png, Ask(cb => NewHQManager.GetPluginScreenshot("MACross", 3, User, cb)));
        }

        [Fact]
        public void ReviewsAreStoredAndPaged()
        {
            Assert.Equal("true|MACross", Ask(cb => NewHQManager.PluginInsertComment(User, "MACross", "4", "好用", "2026-12-14", cb)));
            Assert.Equal("true|MACross", Ask(cb => NewHQManager.PluginInsertComment("lisi", "MACross", "2", "一般", "2026-12-15", cb)));
            // An unknown plugin is refused with false, and a message takes the place of the name.
            Assert.Equal("false|没有这个插件", Ask(cb => NewHQManager.PluginInsertComment(User, "Nothing", "4", "?", "2026-12-14", cb)));

            // Reviews come back in the order they were added, as user|score|text|date.
            Assert.Equal("zhangsan|4|好用|2026-12-14;lisi|2|一般|2026-12-15", Ask(cb => NewHQManager.GetPluginScore("MACross", 0, 10, cb)));
            // The page number times the page size is the start.
            Assert.Equal("lisi|2|一般|2026-12-15", Ask(cb => NewHQManager.GetPluginScore("MACross", 1, 1, cb)));
        }

        [Fact]
        public void DownloadNeedsAGrantedRight()
        {
            Replies<string> rights = new Replies<string>();
            Replies<string> download = new Replies<string>();
            NewHQManager.ReqPluginDownloadRightsCallBack onRights = (name, ok, msg) => rights.Add(name + ":" + ok);
            NewHQManager.PluginDownloadCallBack onDownload = (name, content, total, current) => download.Add(name + ":" + content + ":" + total + ":" + current);

            // Before any grant the rights list is empty, the rights request answers False and the
            // download gives empty content with total and current both 0.
            NewHQManager.GetPluginRights(User, rights.Add);
            Assert.Equal("", rights.Next());
            NewHQManager.ReqDownloadPluginRights("MACross", onRights);
            Assert.Equal("MACross:False", rights.Next());
            NewHQManager.DownloadPlugin("MACross", onDownload);
            Assert.Equal("MACross::0:0", download.Next());

            Servers.Auth.Grant(User, "MACross");

            NewHQManager.GetPluginRights(User, rights.Add);
            Assert.Equal("MACross", rights.Next());
            NewHQManager.ReqDownloadPluginRights("MACross", onRights);
            Assert.Equal("MACross:True", rights.Next());
            NewHQManager.DownloadPlugin("MACross", onDownload);
            string content = Convert.ToBase64String(File.ReadAllBytes(StubData("plugins/MACross.plugin")));
            // After the grant the whole Base64 content arrives in one callback, so total and
            // current both equal its length.
            Assert.Equal("MACross:" + content + ":" + content.Length + ":" + content.Length, download.Next());
        }
    }
}
