/*
 * Checks the contract list and the quote front server. CodeInfoTests downloads the list and then
 * falls back to the saved file. FrontTest loads the contracts and works out from the ticks file
 * the quote a contract should show. QuoteTests checks snapshots and pushes against that, and
 * FenshiTests checks minute points after the test has stepped the replay through the whole day.
 */
using System.Globalization;
using System.Net.Sockets;
using CodeSet;
using plc;
using Xunit;

namespace NewHQData.Tests
{
    public class CodeInfoTests : StandInTest
    {
        [Fact]
        public void ContractListDownloadsAndFallsBackToTheSavedFile()
        {
            string reply = null;
            NewHQManager.InitCodeInfo((ok, o, msg) => reply = ok + ":" + msg);
            // The callback has already run when InitCodeInfo returns, so reply can be read
            // straight away.
            Assert.Equal("True:合约初始化成功", reply);
            foreach (string line in File.ReadAllLines(StubData("contracts.txt")))
            {
                Assert.NotNull(API.GetCodeInfo2(line.Split('|')[0], line.Split('|')[1]));
            }
            CodeInfo downloaded = API.GetCodeInfo2("cu2701", "SHFE");

            Servers.Species.Stop();
            NewHQManager.InitCodeInfo((ok, o, msg) => reply = ok + ":" + msg);
            // With the contract server down, the init reports failure. Contracts still resolve, as
            // new CodeInfo objects, from the file saved by the earlier download, and that file
            // matches the downloaded list line for line.
            Assert.StartsWith("False:合约初始化失败", reply);
            CodeInfo loaded = API.GetCodeInfo2("cu2701", "SHFE");
            Assert.NotNull(loaded);
            Assert.NotSame(downloaded, loaded);
            Assert.Equal(File.ReadAllLines(StubData("contracts.txt")), File.ReadAllLines(CodeSetManager.CodeInfoFile));
        }
    }

    public abstract class FrontTest : StandInTest
    {
        protected CodeInfo IF, rb;

        /// <summary>
        /// The tick interval goes to the base, and the contract list is loaded before IF and rb are
        /// looked up.
        /// </summary>
        protected FrontTest(int tickIntervalMs) : base(tickIntervalMs)
        {
            NewHQManager.InitCodeInfo((ok, o, msg) => { });
            IF = API.GetCodeInfo2("IF2612", "CFFEX");
            rb = API.GetCodeInfo2("rb2701", "SHFE");
        }

        protected static string LoginFront()
        {
            Replies<string> replies = new Replies<string>();
            NewHQManager.LoginHQFrontServer((ok, o, msg) => replies.Add(ok + ":" + msg), User);
            return replies.Next();
        }

        /// <summary>
        /// The contract's ticks in the stand-in's file: time, price, volume.
        /// </summary>
        protected static List<(DateTime Time, double Price, long Volume)> Ticks(CodeInfo c)
        {
            // Each row is code|exchange|time|price|volume; only the given contract's rows are
            // kept, in file order.
            return File.ReadAllLines(StubData("ticks.txt")).Select(l => l.Split('|')).Where(f => f[0] == c.Code && f[1] == c.ExchangeCode)
                .Select(f => (DateTime.ParseExact(f[2], "yyyyMMdd HH:mm:ss", null), double.Parse(f[3], CultureInfo.InvariantCulture), long.Parse(f[4]))).ToList();
        }

        /// <summary>
        /// Asserts that the quote is the one computed from the ticks out by its time.
        /// </summary>
        protected static void AssertQuote(CodeInfo c, RealData d)
        {
            // Ticks at or before the quote's time make up the day so far. For prices 10, 12 and 11
            // with volumes 1, 2 and 3, the quote must show new price 11, open 10, high 12, low 10
            // and total 6. At least one tick must be that early, or Last throws.
            var o = Ticks(c).Where(t => t.Time <= d.Time).ToList();
            Assert.Same(c, d.codeInfo);
            Assert.Equal(o.Last().Time, d.Time);
            Assert.Equal(o.Last().Price, d.NewPrice);
            Assert.Equal(o[0].Price, d.Open);
            Assert.Equal(o.Max(t => t.Price), d.MaxPrice);
            Assert.Equal(o.Min(t => t.Price), d.MinPrice);
            Assert.Equal(o.Sum(t => t.Volume), d.Total);
        }
    }

    public class QuoteTests : FrontTest
    {
        /// <summary>
        /// A 200 ms tick interval goes to the base; the 600 ms quiet checks below span several such
        /// intervals.
        /// </summary>
        public QuoteTests() : base(200)
        {
            LoginAuth();
        }

        [Fact]
        public void SnapShotGivesOneQuoteEach()
        {
            Assert.Equal("True:行情服务器登录成功", LoginFront());
            // Another CommObj's pushes of IF leave the one-time quote to come all the same.
            NewHQManager.RequestSnapShotPlusUpdate(new List<CodeInfo> { IF }, new Collector());
            Collector c = new Collector();
            NewHQManager.RequestSnapShot(new List<CodeInfo> { IF, rb }, c);
            List<RealData> quotes = new List<RealData> { c.Quotes.Next(), c.Quotes.Next() };
            AssertQuote(IF, quotes.Single(q => q.codeInfo == IF));
            AssertQuote(rb, quotes.Single(q => q.codeInfo == rb));
            // Staying quiet for three intervals shows that no push reached c, even though IF is
            // being pushed to the other collector.
            Assert.True(c.Quotes.Quiet(600));
        }

        [Fact]
        public void PushesStopOnlyWhenTheLastCommObjClears()
        {
            LoginFront();
            Collector a = new Collector();
            Collector b = new Collector();
            List<CodeInfo> list = new List<CodeInfo> { IF };
            NewHQManager.RequestSnapShotPlusUpdate(list, a);
            NewHQManager.RequestSnapShotPlusUpdate(list, b);
            RealData first = a.Quotes.Next();
            AssertQuote(IF, first);
            RealData pushed = a.Quotes.Next();
            // The first quote is the snapshot. Quotes with the same time are skipped until one
            // from a later tick shows that pushes are arriving.
            while (pushed.Time == first.Time)
            {
                pushed = a.Quotes.Next();
            }
            AssertQuote(IF, pushed);

            NewHQManager.ClearUpdate(list, a);
            // The pause lets pushes already on their way arrive. Both queues are then drained, so
            // the checks below see only later quotes.
            Thread.Sleep(100);
            while (!a.Quotes.Quiet(0)) { }
            while (!b.Quotes.Quiet(0)) { }
            Assert.True(a.Quotes.Quiet(600));
            // b still gets pushes after a clears, because its own subscription to IF remains.
            AssertQuote(IF, b.Quotes.Next());

            NewHQManager.ClearUpdate(list, b);
            Thread.Sleep(100);
            while (!b.Quotes.Quiet(0)) { }
            Assert.True(b.Quotes.Quiet(600));
        }

        [Fact]
        public void FrontLoginWithAStaleTokenFails()
        {
            // A login elsewhere gives the user a new token, so the one held here is stale.
            using TcpClient other = LoginElsewhere();
            // The login elsewhere logs this client out. Waiting for that keeps the front login
            // below from racing it.
            WaitFor(() => !NewHQManager.IsAuthed());

            Assert.Equal("False:令牌无效，请重新登录", LoginFront());
        }
    }

    public class FenshiTests : FrontTest
    {
        // The replay stands still until the test puts the whole day out before the request.
        public FenshiTests() : base(Timeout.Infinite)
        {
            LoginAuth();
        }

        [Fact]
        public void FenshiGivesMinutePoints()
        {
            LoginFront();
            for (int i = 1; i < Ticks(IF).Count; i++)
            {
                // With no timed ticks, each Release moves the replay on by one tick. Count - 1
                // releases put out the whole day, because the first tick is out from the start.
                Servers.Front.Release(null);
            }
            Collector c = new Collector();
            NewHQManager.RequestFenshi(IF, c);
            FenShiDataPacket p = c.Fenshi.Next();
            // Dropping the seconds groups ticks by minute, so 10:00:37 goes to 10:00:00. Each
            // minute's close is its last price, and its total is the sum of its volumes.
            var minutes = Ticks(IF).GroupBy(t => t.Time.AddSeconds(-t.Time.Second)).ToList();
            Assert.Same(IF, p.codeInfo);
            Assert.Equal(minutes.Select(m => m.Key), p.fenshiDataList.Select(k => k.Time));
            Assert.Equal(minutes.Select(m => m.Last().Price), p.fenshiDataList.Select(k => k.Close));
            Assert.Equal(minutes.Select(m => m.Sum(t => t.Volume)), p.fenshiDataList.Select(k => k.Total));
        }
    }
}
