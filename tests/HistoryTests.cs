/*
 * Checks the cached history of daily bars. Each GetHistoryData call should ask the history server
 * only for days not yet held, then give the collector the bars for the asked range out of
 * everything held. The expected bars are read from the bars data file, and
 * Servers.History.Requests shows which ranges went out. The constructor logs in, loads the
 * contract list and looks up IF, so every test starts with a known token and contract.
 */
using System.Globalization;
using plc;
using Xunit;

namespace NewHQData.Tests
{
    public class HistoryTests : StandInTest
    {
        readonly CodeInfo IF;
        readonly Collector c = new Collector();

        public HistoryTests()
        {
            LoginAuth();
            NewHQManager.InitCodeInfo((ok, o, msg) => { });
            IF = API.GetCodeInfo2("IF2612", "CFFEX");
        }

        /// <summary>
        /// Logs in to the history server and returns its first reply as "ok:msg"; GetHistoryData
        /// will not send without this login.
        /// </summary>
        static string LoginHistory(string token)
        {
            Replies<string> replies = new Replies<string>();
            NewHQManager.LoginHistoryServer((ok, o, msg) => replies.Add(ok + ":" + msg), User, token);
            return replies.Next();
        }

        /// <summary>
        /// The stand-in file's IF2612 bars dated from start to end: date, close, volume.
        /// </summary>
        static List<string> FileBars(string start, string end)
        {
            // Fields are split on '|', with date and time in field 2 and close and volume in
            // fields 6 and 7. Appending " 99" to end keeps every bar of the end day, because any
            // time such as "15:00:00" sorts before "99" in an ordinal compare.
            return File.ReadAllLines(StubData("bars.txt")).Select(l => l.Split('|'))
                .Where(f => f[0] == "IF2612" && string.CompareOrdinal(f[2], start) >= 0 && string.CompareOrdinal(f[2], end + " 99") <= 0)
                .Select(f => f[2].Substring(0, 8) + "|" + f[6] + "|" + f[7]).ToList();
        }

        static List<string> Bars(KLineDataPacket p)
        {
            // Close is written with the invariant culture so that it reads as in the file, for
            // example 3848, whatever the local number format.
            return p.klineDataList.Select(k => k.Time.ToString("yyyyMMdd") + "|" + k.Close.ToString(CultureInfo.InvariantCulture) + "|" + k.Total).ToList();
        }

        [Fact]
        public void RangeThenPastTheEndThenCovered()
        {
            Assert.Equal("True:用户验证成功!", LoginHistory(NewHQManager.Token));

            Assert.True(NewHQManager.GetHistoryData(IF, "20261001", "20261031", c));
            KLineDataPacket october = c.Bars.Next();
            Assert.Same(IF, october.CodeInfo);
            Assert.Equal(FileBars("20261001", "20261031"), Bars(october));
            KLineData first = october.klineDataList[0];
            Assert.Equal("IF2612|CFFEX|20261008 00:00:00|3850|3860|3840|3848|6580|253198400|3849|79205", File.ReadAllLines(StubData("bars.txt"))[0]);
            Assert.Equal((3850.0, 3860.0, 3840.0, 253198400.0, 3849.0, 79205L), (first.Open, first.MaxPrice, first.MinPrice, first.TotalMoney, first.Settlement, first.PostionCnt));

            // This range starts inside the held month and runs a month past it, so only the later
            // month is asked for and only its bars come back.
            Assert.True(NewHQManager.GetHistoryData(IF, "20261015", "20261130", c));
            Assert.Equal(FileBars("20261101", "20261130"), Bars(c.Bars.Next()));
            Assert.Equal("IF2612:CFFEX:20261101:20261130", Servers.History.Requests.Last());

            // The range lies wholly inside what is held, so no request goes out (the count stays
            // at two) and the reply spans both held months.
            Assert.True(NewHQManager.GetHistoryData(IF, "20261105", "20261120", c));
            Assert.Equal(FileBars("20261001", "20261130"), Bars(c.Bars.Next()));
            Assert.Equal(2, Servers.History.Requests.Count);

            // A range wholly after the held one is asked for from the day after the held end.
            Assert.True(NewHQManager.GetHistoryData(IF, "20261205", "20261211", c));
            Assert.Equal(FileBars("20261201", "20261211"), Bars(c.Bars.Next()));
            Assert.Equal("IF2612:CFFEX:20261201:20261211", Servers.History.Requests.Last());
        }

        [Fact]
        public void RequestPastBothEndsAsksForBothSides()
        {
            LoginHistory(NewHQManager.Token);
            // One month is held first, so the next request overlaps it at both ends.
            NewHQManager.GetHistoryData(IF, "20261101", "20261130", c);
            c.Bars.Next();

            NewHQManager.GetHistoryData(IF, "20261015", "20261211", c);
            // Each gap is fetched by its own request and answered in its own packet, the earlier
            // gap first; the earlier request ends the day before the held start.
            Assert.Equal(FileBars("20261015", "20261101"), Bars(c.Bars.Next()));
            Assert.Equal(FileBars("20261201", "20261211"), Bars(c.Bars.Next()));
            Assert.Equal(new[] { "IF2612:CFFEX:20261015:20261031", "IF2612:CFFEX:20261201:20261211" }, Servers.History.Requests.Skip(1));

            // All of it is held now, in time order.
            NewHQManager.GetHistoryData(IF, "20261020", "20261210", c);
            Assert.Equal(FileBars("20261015", "20261211"), Bars(c.Bars.Next()));
            Assert.Equal(3, Servers.History.Requests.Count);
        }

        [Fact]
        public void RepliesAfterTheServerClosedGoToTheNewRequests()
        {
            LoginHistory(NewHQManager.Token);
            Servers.History.Stop();
            // The test waits until the port is no longer held open, so that the request below
            // finds no server.
            WaitFor(() => !HeldOpen(Servers.History.Port));
            // No reply comes for this one.
            NewHQManager.GetHistoryData(IF, "20261001", "20261031", new Collector());

            Servers.History.Start();
            Assert.Equal("True:用户验证成功!", LoginHistory(NewHQManager.Token));
            NewHQManager.GetHistoryData(IF, "20261101", "20261130", c);
            // The bars reach c, not the collector that was given while the server was down.
            Assert.Equal(FileBars("20261101", "20261130"), Bars(c.Bars.Next()));
        }

        [Fact]
        public void WrongTokenIsRefused()
        {
            Assert.Equal("False:令牌无效，请重新登录", LoginHistory("not-the-token"));
            // Once the history login has been refused, GetHistoryData returns false.
            Assert.False(NewHQManager.GetHistoryData(IF, "20261001", "20261031", c));
        }
    }
}
