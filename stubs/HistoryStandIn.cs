// Stands in for the history server: daily bars from stubs/data/bars.txt, one row a line in the
// layout the client parses (code|exchange|yyyyMMdd HH:mm:ss|open|high|low|close|volume|money|
// settlement|position).
namespace StandIns
{
    public class HistoryStandIn : LineServer
    {
        readonly AuthStandIn auth;
        readonly string[] bars;
        /// <summary>Every historydata request received, as code:exchange:start:end.</summary>
        public readonly List<string> Requests = new List<string>();

        public HistoryStandIn(int port, AuthStandIn auth, string dataDir) : base("history", port)
        {
            this.auth = auth;
            bars = File.ReadAllLines(Path.Combine(dataDir, "bars.txt"));
        }

        protected override void Handle(Connection c, string word, string arg)
        {
            if (word == "login")
            {
                string[] f = arg.Split(':', 2);
                bool ok = f.Length == 2 && auth.TokenMatches(f[0], f[1]);
                c.User = ok ? f[0] : null;
                Answer(c, word, ok ? "loginsuccessful " : "loginerror 令牌无效，请重新登录");
            }
            else if (word == "historydata")
            {
                lock (Requests)
                {
                    Requests.Add(arg);
                }
                string[] f = arg.Split(':');
                var rows = bars.Where(b =>
                {
                    string[] r = b.Split('|');
                    string date = r[2].Substring(0, 8);
                    return c.User != null && r[0] == f[0] && r[1] == f[1] && string.CompareOrdinal(date, f[2]) >= 0 && string.CompareOrdinal(date, f[3]) <= 0;
                });
                // The space after the end date is sent even with no rows.
                Answer(c, word, "klinedata " + f[2] + " " + f[3] + " " + string.Join(";", rows));
            }
        }
    }
}
