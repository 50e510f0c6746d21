// Stands in for the registration server. It shares the auth stand-in's accounts. The SMS
// gateway is a plain stand-in: a verify code is "sent" by printing it, and tests read it with
// CodeFor.
using System.Text;

namespace StandIns
{
    public class RegStandIn : LineServer
    {
        readonly Accounts accounts;
        readonly Dictionary<string, string> codes = new Dictionary<string, string>();

        public RegStandIn(int port, Accounts accounts) : base("register", port)
        {
            this.accounts = accounts;
        }

        /// <summary>The code last sent to the mobile, or null.</summary>
        public string CodeFor(string mobile)
        {
            lock (codes)
            {
                return codes.TryGetValue(mobile, out string code) ? code : null;
            }
        }

        bool TakeCode(string mobile, string code, bool keep)
        {
            lock (codes)
            {
                bool ok = code != null && CodeFor(mobile) == code;
                if (ok && !keep)
                {
                    codes.Remove(mobile);
                }
                return ok;
            }
        }

        protected override void Handle(Connection c, string word, string arg)
        {
            string[] f = arg.Split('|');
            switch (word)
            {
                case "verifycode":
                    string code = Random.Shared.Next(1000000).ToString("000000");
                    lock (codes)
                    {
                        codes[f[0]] = code;
                    }
                    Print(word, "SMS to " + f[0] + ": " + code);
                    break;
                case "verifyaccount":
                    bool exists = accounts.Find(f[0]) != null || accounts.FindByMobile(f[0]) != null;
                    Answer(c, word, "verifymobileresult " + f[0] + "|" + (exists ? "True" : "False"));
                    break;
                case "verifysmscode":
                    Answer(c, word, "verifysmscoderesult " + arg + (TakeCode(f[0], f[1], true) ? "|true" : "|false|验证码错误"));
                    break;
                case "resetpwd":
                    Account a = accounts.FindByMobile(f[0]);
                    string reason = a == null ? "该手机号未注册" : !TakeCode(f[0], f[1], false) ? "验证码错误" : null;
                    if (reason == null)
                    {
                        a.Password = f[2];
                    }
                    Answer(c, word, "resetpwdresult " + f[0] + "|" + f[1] + (reason == null ? "|true" : "|false|" + reason));
                    break;
                case "register":
                    Answer(c, word, "registeresult " + Register(Encoding.UTF8.GetString(Convert.FromBase64String(arg))));
                    break;
            }
        }

        /// <summary>
        /// Registers mobile@password@code@nickname@token, where '@' inside a field is doubled.
        /// </summary>
        string Register(string data)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] != '@')
                {
                    field.Append(data[i]);
                }
                else if (i + 1 < data.Length && data[i + 1] == '@')
                {
                    field.Append('@');
                    i++;
                }
                else
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
            }
            fields.Add(field.ToString());
            if (fields.Count != 5)
            {
                return "false|注册信息格式错误";
            }
            if (accounts.Find(fields[0]) != null || accounts.FindByMobile(fields[0]) != null)
            {
                return "false|该手机号已注册";
            }
            if (!TakeCode(fields[0], fields[2], false))
            {
                return "false|验证码错误";
            }
            accounts.Add(new Account { User = fields[0], Password = fields[1], Nickname = fields[3], Mobile = fields[0] });
            return "true|注册成功";
        }
    }
}
