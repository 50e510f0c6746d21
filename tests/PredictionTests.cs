/*
 * Checks the up/down prediction records. Each GetKanzhangdieUser call with a user stores one guess
 * and replies with the counts per direction for that contract. The later queries list guesses by
 * contract, by user and as a ranking of users. The expected times use DateTime's default text, so
 * they follow the current culture.
 */
using plc;
using Xunit;

namespace NewHQData.Tests
{
    public class PredictionTests : StandInTest
    {
        [Fact]
        public void RecordCountAndQuery()
        {
            LoginAuth();
            NewHQManager.InitCodeInfo((ok, o, msg) => { });
            CodeInfo IF = API.GetCodeInfo2("IF2612", "CFFEX");
            CodeInfo rb = API.GetCodeInfo2("rb2701", "SHFE");
            DateTime time = new DateTime(2026, 12, 14, 10, 0, 0);
            Replies<string> replies = new Replies<string>();

            NewHQManager.GetKanzhangdieUser(User, time, 3900.5, IF, '1', replies.Add);
            Assert.Equal("1:1", replies.Next());
            NewHQManager.GetKanzhangdieUser("lisi", time, 3901, IF, '0', replies.Add);
            // Counts are kept per contract and direction and written as "direction:count" joined
            // by '|'. One guess each way gives "0:1|1:1", while rb keeps its own count, which
            // starts at one.
            Assert.Equal("0:1|1:1", replies.Next());
            NewHQManager.GetKanzhangdieUser(User, time, 3500, rb, '1', replies.Add);
            Assert.Equal("1:1", replies.Next());
            // The query form records nothing.
            NewHQManager.GetKanzhangdieUser(null, time, double.MaxValue, IF, '1', replies.Add);
            Assert.Equal("0:1|1:1", replies.Next());

            NewHQManager.GetKanZhangDieInfo(10, 5, 0, true, IF, replies.Add);
            // The later guess is listed first; the call below, with a size of 1 from position 1,
            // gives the earlier guess alone.
            Assert.Equal("lisi|" + time + "|3901|0;zhangsan|" + time + "|3900.5|1", replies.Next());
            NewHQManager.GetKanZhangDieInfo(10, 1, 1, true, IF, replies.Add);
            Assert.Equal("zhangsan|" + time + "|3900.5|1", replies.Next());
            NewHQManager.GetYuCeInfo("10", 5, 0, User, replies.Add);
            Assert.Equal("rb2701|SHFE|" + time + "|3500|1;IF2612|CFFEX|" + time + "|3900.5|1", replies.Next());
            NewHQManager.GetYingJiaInfo(10, 5, 0, replies.Add);
            // The ranking orders users by how many guesses they stored, here two against one.
            Assert.Equal("zhangsan|2;lisi|1", replies.Next());
            NewHQManager.GetUser(User, replies.Add);
            Assert.Equal("zhangsan|张三|2", replies.Next());
            NewHQManager.GetUser("nobody", replies.Add);
            Assert.Equal("", replies.Next());
        }
    }
}
