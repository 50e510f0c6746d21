// The user accounts that the auth and registration stand-ins share, loaded from
// stubs/data/accounts.txt (user|password|nickname|mobile) and changed in memory only.
namespace StandIns
{
    public class Account
    {
        public string User;
        public string Password;
        public string Nickname;
        public string Mobile;
    }

    public class Accounts
    {
        readonly List<Account> list = new List<Account>();

        public Accounts(string file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split('|');
                if (f.Length == 4)
                {
                    list.Add(new Account { User = f[0], Password = f[1], Nickname = f[2], Mobile = f[3] });
                }
            }
        }

        public Account Find(string user)
        {
            lock (list)
            {
                return list.FirstOrDefault(a => a.User == user);
            }
        }

        public Account FindByMobile(string mobile)
        {
            lock (list)
            {
                return list.FirstOrDefault(a => a.Mobile == mobile);
            }
        }

        public void Add(Account account)
        {
            lock (list)
            {
                list.Add(account);
            }
        }
    }
}
