// Stands in for the quote front server. It replays stubs/data/ticks.txt
// (code|exchange|yyyyMMdd HH:mm:ss|price|volume): at start the first tick of each contract is
// out, then one more of each every interval; once every tick is out, the replay starts over from
// each contract's first tick, as a new day. Quotes and time-share points are computed from the
// ticks that are out; the wire format is the one at the top of src/RealHQClientApp.cs.
using System.Globalization;

namespace StandIns
{
    public class FrontStandIn : LineServer
    {
        class Tick
        {
            public DateTime Time;
            public double Price;
            public long Volume;
        }

        const string TimeFormat = "yyyyMMdd HH:mm:ss";
        readonly AuthStandIn auth;
        readonly int intervalMs;
        /// <summary>Each contract's ticks, keyed by code|exchange, in file order.</summary>
        readonly Dictionary<string, List<Tick>> ticks = new Dictionary<string, List<Tick>>();
        int outCount = 1;
        Timer timer;

        public FrontStandIn(int port, AuthStandIn auth, string dataDir, int intervalMs) : base("front", port)
        {
            this.auth = auth;
            this.intervalMs = intervalMs;
            foreach (string line in File.ReadAllLines(Path.Combine(dataDir, "ticks.txt")))
            {
                string[] f = line.Split('|');
                string key = f[0] + "|" + f[1];
                if (!ticks.ContainsKey(key))
                {
                    ticks[key] = new List<Tick>();
                }
                ticks[key].Add(new Tick { Time = DateTime.ParseExact(f[2], TimeFormat, null), Price = double.Parse(f[3], CultureInfo.InvariantCulture), Volume = long.Parse(f[4]) });
            }
        }

        public override void Start()
        {
            base.Start();
            timer = new Timer(Release, null, intervalMs, intervalMs);
        }

        public override void Stop()
        {
            timer?.Dispose();
            base.Stop();
        }

        List<Tick> Out(string key)
        {
            lock (ticks)
            {
                return ticks[key].Take(outCount).ToList();
            }
        }

        /// <summary>
        /// Puts out one more tick of each contract, or the first again once all are out, and pushes
        /// the new quotes to their subscribers.
        /// </summary>
        public void Release(object state)
        {
            List<string> ticked;
            lock (ticks)
            {
                outCount = outCount < ticks.Values.Max(t => t.Count) ? outCount + 1 : 1;
                ticked = ticks.Where(t => t.Value.Count >= outCount).Select(t => t.Key).ToList();
            }
            foreach (Connection c in Connections())
            {
                foreach (string key in ticked)
                {
                    bool subscribed;
                    lock (c.Subscribed)
                    {
                        subscribed = c.Subscribed.Contains(key);
                    }
                    if (subscribed)
                    {
                        c.Send(QuoteLine(key) + "\n");
                    }
                }
            }
        }

        string QuoteLine(string key)
        {
            List<Tick> o = Out(key);
            return "quote " + key + "|" + o.Last().Time.ToString(TimeFormat) + "|" + Num(o.Last().Price) + "|" + Num(o[0].Price)
                + "|" + Num(o.Max(t => t.Price)) + "|" + Num(o.Min(t => t.Price)) + "|" + o.Sum(t => t.Volume);
        }

        static string Num(double d)
        {
            return d.ToString(CultureInfo.InvariantCulture);
        }

        protected override void Handle(Connection c, string word, string arg)
        {
            if (word == "login")
            {
                string[] f = arg.Split(':', 2);
                if (f.Length == 2 && auth.TokenMatches(f[0], f[1]))
                {
                    c.User = f[0];
                    Answer(c, word, "loginsuccessful 登录成功");
                }
                else
                {
                    Answer(c, word, "loginerror 令牌无效，请重新登录");
                }
                return;
            }
            if (c.User == null)
            {
                Answer(c, word, "loginerror 请先登录");
                return;
            }
            List<string> keys = arg.Split(';').Where(ticks.ContainsKey).ToList();
            switch (word)
            {
                case "snapshot":
                case "subscribe":
                    foreach (string key in keys)
                    {
                        if (word == "subscribe")
                        {
                            lock (c.Subscribed)
                            {
                                c.Subscribed.Add(key);
                            }
                        }
                        Answer(c, word, QuoteLine(key));
                    }
                    break;
                case "unsubscribe":
                    lock (c.Subscribed)
                    {
                        c.Subscribed.ExceptWith(keys);
                    }
                    Print(word, "stopped " + string.Join(";", keys));
                    break;
                case "fenshi":
                    foreach (string key in keys)
                    {
                        var minutes = Out(key).GroupBy(t => t.Time.ToString("yyyyMMdd HH:mm:00"))
                            .Select(g => g.Key + "|" + Num(g.Last().Price) + "|" + g.Sum(t => t.Volume));
                        Answer(c, word, "fenshi " + key + ";" + string.Join(";", minutes));
                    }
                    break;
            }
        }
    }
}
