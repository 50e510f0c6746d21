// Stands in for the auth server, a sign-in service: a plain stand-in that checks the accounts,
// issues tokens, hands out the quote front address and kicks out an earlier login of the same
// user. It also serves the plugin market and the price predictions (the partial files beside it).
using System.Security.Cryptography;
using System.Text;

namespace StandIns
{
    public partial class AuthStandIn : LineServer
    {
        readonly Accounts accounts;
        readonly int frontPort;
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly Dictionary<string, Connection> loggedIn = new Dictionary<string, Connection>();

        public AuthStandIn(int port, int frontPort, Accounts accounts, string dataDir) : base("auth", port)
        {
            this.frontPort = frontPort;
            this.accounts = accounts;
            LoadPlugins(dataDir);
        }

        /// <summary>
        /// Whether the token is the one issued to the user at the user's last login.
        /// </summary>
        public bool TokenMatches(string user, string token)
        {
            lock (tokens)
            {
                return user != null && tokens.TryGetValue(user, out string issued) && issued == token;
            }
        }

        protected override void Handle(Connection c, string word, string arg)
        {
            if (word == "login")
            {
                Login(c, arg);
            }
            else if (!HandlePlugin(c, word, arg) && !HandlePrediction(c, word, arg))
            {
                Print(word, "(unknown request, not answered)");
            }
        }

        void Login(Connection c, string arg)
        {
            string[] f = arg.Split(':', 2);
            Account a = f.Length == 2 ? accounts.Find(f[0]) : null;
            if (a == null || !string.Equals(Md5(a.Password), f[1], StringComparison.OrdinalIgnoreCase))
            {
                Answer(c, "login", "loginerror 用户名或密码错误");
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            Connection earlier;
            lock (tokens)
            {
                tokens[a.User] = token;
                loggedIn.TryGetValue(a.User, out earlier);
                loggedIn[a.User] = c;
            }
            c.User = a.User;
            if (earlier != null && earlier != c)
            {
                Answer(earlier, "login", "logout 您的账号已在别处登录");
            }
            Answer(c, "login", "loginsuccessful host=127.0.0.1:" + frontPort + "&rights=&token=" + token
                + "&username=" + a.User + "&nickname=" + a.Nickname + "&mobile=" + a.Mobile);
        }

        static string Md5(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
