// The auth stand-in's plugin market: plugins from stubs/data/plugins.txt (name|type|description),
// each with its file in stubs/data/plugins/ and a blank placeholder screenshot. Rights are a
// purchase check: every user is unpaid until a test's own call to Grant.
using System.Globalization;

namespace StandIns
{
    public partial class AuthStandIn
    {
        class Plugin
        {
            public string Name;
            public string Type;
            public string Description;
            public string File;
        }

        class Comment
        {
            public string User;
            public string Plugin;
            public string Rate;
            public string Text;
            public string Date;
        }

        readonly List<Plugin> plugins = new List<Plugin>();
        readonly List<Comment> comments = new List<Comment>();
        readonly Dictionary<string, HashSet<string>> rights = new Dictionary<string, HashSet<string>>();
        string screenshot;

        void LoadPlugins(string dataDir)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(dataDir, "plugins.txt")))
            {
                string[] f = line.Split('|');
                if (f.Length == 3)
                {
                    plugins.Add(new Plugin { Name = f[0], Type = f[1], Description = f[2], File = Path.Combine(dataDir, "plugins", f[0] + ".plugin") });
                }
            }
            screenshot = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dataDir, "screenshot.png")));
        }

        /// <summary>
        /// Grants the user the plugin, as a purchase would; only tests call it.
        /// </summary>
        public void Grant(string user, string plugin)
        {
            lock (rights)
            {
                if (!rights.ContainsKey(user))
                {
                    rights[user] = new HashSet<string>();
                }
                rights[user].Add(plugin);
            }
        }

        bool Holds(string user, string plugin)
        {
            lock (rights)
            {
                return user != null && rights.TryGetValue(user, out var held) && held.Contains(plugin);
            }
        }

        double AverageRate(string plugin)
        {
            lock (comments)
            {
                var rates = comments.Where(x => x.Plugin == plugin && double.TryParse(x.Rate, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    .Select(x => double.Parse(x.Rate, CultureInfo.InvariantCulture)).ToList();
                return rates.Count == 0 ? 0 : rates.Average();
            }
        }

        string Rows(IEnumerable<Plugin> list)
        {
            return string.Join(";", list.Select(p => p.Name + "|" + p.Type + "|" + p.Description + "|"
                + AverageRate(p.Name).ToString("0.0", CultureInfo.InvariantCulture)));
        }

        Plugin FindPlugin(string name)
        {
            return plugins.FirstOrDefault(p => p.Name == name);
        }

        bool HandlePlugin(Connection c, string word, string arg)
        {
            string[] f;
            switch (word)
            {
                case "pluginfo":
                    f = arg.Split(':');
                    Answer(c, word, "plugininfo " + Rows(plugins.Where(p => p.Type == f[0]).Skip(int.Parse(f[1])).Take(int.Parse(f[2]))));
                    return true;
                case "pluginRank":
                    f = arg.Split(':');
                    Answer(c, word, "pluginRank " + Rows(plugins.OrderByDescending(p => AverageRate(p.Name)).Skip(int.Parse(f[0])).Take(int.Parse(f[1]))));
                    return true;
                case "pluginSearch":
                    Answer(c, word, "pluginSearch " + Rows(plugins.Where(p => p.Name.Contains(arg) || p.Description.Contains(arg))));
                    return true;
                case "pluginImage":
                    f = arg.Split(' ');
                    Answer(c, word, "pluginImage " + f[0] + "|" + f[2] + "|" + (FindPlugin(f[2]) == null ? "" : screenshot));
                    return true;
                case "pluginScore":
                    f = arg.Split(' ');
                    lock (comments)
                    {
                        Answer(c, word, "pluginScore " + string.Join(";", comments.Where(x => x.Plugin == f[0]).Skip(int.Parse(f[1])).Take(int.Parse(f[2]))
                            .Select(x => x.User + "|" + x.Rate + "|" + x.Text + "|" + x.Date)));
                    }
                    return true;
                case "pluginInsertComment":
                    f = arg.Split('|');
                    if (f.Length != 5 || FindPlugin(f[1]) == null)
                    {
                        Answer(c, word, "pluginInsertComment false|没有这个插件");
                        return true;
                    }
                    lock (comments)
                    {
                        comments.Add(new Comment { User = f[0], Plugin = f[1], Rate = f[2], Text = f[3], Date = f[4] });
                    }
                    Answer(c, word, "pluginInsertComment true|" + f[1]);
                    return true;
                case "pluginrights":
                    lock (rights)
                    {
                        Answer(c, word, "pluginrights " + (rights.TryGetValue(arg, out var held) ? string.Join(";", held) : ""));
                    }
                    return true;
                case "plugindownloadrights":
                    Answer(c, word, "plugindownloadrights " + (Holds(c.User, arg) ? "true^" + arg + "^允许下载" : "false^" + arg + "^您尚未购买该插件"));
                    return true;
                case "plugindownload":
                    Plugin plugin = FindPlugin(arg);
                    if (plugin == null || !Holds(c.User, arg))
                    {
                        Answer(c, word, "plugindownload " + arg + ":未授权:");
                        return true;
                    }
                    string content = Convert.ToBase64String(File.ReadAllBytes(plugin.File));
                    Answer(c, word, "plugindownload " + arg + ":" + content.Length + ":" + content);
                    return true;
            }
            return false;
        }
    }
}
