// The auth stand-in's price predictions, kept in memory: who predicted which direction for which
// contract, at what time and price.
namespace StandIns
{
    public partial class AuthStandIn
    {
        class Prediction
        {
            public string User;
            public string Time;
            public string Price;
            public string Code;
            public string Exchange;
            public char Direction;
        }

        readonly List<Prediction> predictions = new List<Prediction>();

        /// <summary>
        /// A page of the list: at most count items are looked at, perNum of them from start.
        /// </summary>
        static IEnumerable<T> Page<T>(IEnumerable<T> list, string count, string perNum, string start)
        {
            return list.Take(int.TryParse(count, out int n) ? n : int.MaxValue).Skip(int.Parse(start)).Take(int.Parse(perNum));
        }

        bool HandlePrediction(Connection c, string word, string arg)
        {
            string[] f;
            lock (predictions)
            {
                // Newest first.
                IEnumerable<Prediction> newest = Enumerable.Reverse(predictions);
                switch (word)
                {
                    case "kanzhangdie":
                        char direction = arg[0];
                        f = arg.Substring(2).Split('|');
                        string code, exchange;
                        if (f.Length == 5)
                        {
                            predictions.Add(new Prediction { Direction = direction, User = f[0], Time = f[1], Price = f[2], Code = f[3], Exchange = f[4] });
                            code = f[3];
                            exchange = f[4];
                        }
                        else
                        {
                            exchange = f[0];
                            code = f[1];
                        }
                        Answer(c, word, "kanzhangdie " + string.Join("|", predictions.Where(p => p.Code == code && p.Exchange == exchange)
                            .GroupBy(p => p.Direction).OrderBy(g => g.Key).Select(g => g.Key + ":" + g.Count())));
                        return true;
                    case "kangzhangDieInfo":
                        f = arg.Split('^');
                        Answer(c, word, "kanzhangdieinfo " + string.Join(";", Page(newest.Where(p => p.Exchange == f[1] && p.Code == f[2]), f[3], f[4], f[5])
                            .Select(p => p.User + "|" + p.Time + "|" + p.Price + "|" + p.Direction)));
                        return true;
                    case "yuceinfo":
                        f = arg.Split('^');
                        Answer(c, word, "yuceinfo " + string.Join(";", Page(newest.Where(p => p.User == f[3]), f[0], f[1], f[2])
                            .Select(p => p.Code + "|" + p.Exchange + "|" + p.Time + "|" + p.Price + "|" + p.Direction)));
                        return true;
                    case "yingjia":
                        f = arg.Split('^');
                        Answer(c, word, "yingjia " + string.Join(";", Page(predictions.GroupBy(p => p.User).OrderByDescending(g => g.Count()).ThenBy(g => g.Key), f[0], f[1], f[2])
                            .Select(g => g.Key + "|" + g.Count())));
                        return true;
                    case "user":
                        Account a = accounts.Find(arg);
                        Answer(c, word, "user " + (a == null ? "" : a.User + "|" + a.Nickname + "|" + predictions.Count(p => p.User == a.User)));
                        return true;
                }
            }
            return false;
        }
    }
}
