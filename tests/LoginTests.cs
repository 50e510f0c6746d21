/*
 * Checks the login to the auth server: what a success keeps, how refusals and a missing server are
 * reported, how a reply split across reads is put together, and what a kick-out and Logout undo.
 * LoginAuthServer takes the login callback, a callback for a dropped connection and a callback for
 * a login elsewhere, then the user name and password.
 */
using System.Net.Sockets;
using System.Text;
using plc;
using Xunit;

namespace NewHQData.Tests
{
    public class LoginTests : StandInTest
    {
        [Fact]
        public void EmptyPasswordIsRefusedBeforeAnyConnection()
        {
            string reply = null;
            // The callback has run before LoginAuthServer returns, because reply is read straight
            // after the call with no wait.
            bool ret = NewHQManager.LoginAuthServer((ok, o, msg) => reply = ok + ":" + msg, null, null, User, "");
            Assert.False(ret);
            Assert.Equal("False:登录错误：请输入密码", reply);
        }

        [Fact]
        public void LoginKeepsWhatTheServerSent()
        {
            Assert.Equal("True:用户验证成功!", LoginAuth());
            Assert.True(NewHQManager.IsAuthed());
            Assert.Equal(User, NewHQManager.GetUsername());
            Assert.Equal("张三", NewHQManager.GetNickName());
            Assert.Equal("13800000001", NewHQManager.Mobile);
            Assert.True(Servers.Auth.TokenMatches(User, NewHQManager.Token));
        }

        [Fact]
        public void WrongPasswordOrNoServerCallsBackFalse()
        {
            Assert.Equal("False:用户名或密码错误", LoginAuth(User, "wrong"));
            Assert.False(NewHQManager.IsAuthed());
            // The library closes its connection after a refusal. Once the server is stopped there
            // is nothing to reach, and only the "False:" prefix of the reply is fixed.
            WaitFor(() => Servers.Auth.OpenConnections == 0);

            Servers.Auth.Stop();
            Assert.StartsWith("False:", LoginAuth());
        }

        [Fact]
        public void ReadsSplitInACharacterAndNothingLeftFromADroppedConnection()
        {
            // The auth server is stopped so that ServeOnce can answer on its port with bytes the
            // test chooses.
            Servers.Auth.Stop();
            // The server drops the connection halfway through a line.
            ServeOnce(Servers.Auth.Port, Encoding.UTF8.GetBytes("plugininfo 半"));
            Replies<string> dropped = new Replies<string>();
            NewHQManager.LoginAuthServer((ok, o, msg) => { }, dropped.Add, msg => { }, User, Password);
            // The drop is reported through the second callback.
            Assert.Equal("连接断开", dropped.Next());

            // The next login's reply comes in two reads, split inside a character.
            string head = "loginsuccessful host=127.0.0.1:17006&rights=&token=t&username=zhangsan&nickname=";
            byte[] reply = Encoding.UTF8.GetBytes(head + "张三&mobile=13800000001\n");
            // Each nickname character takes three bytes in UTF-8, so the split one byte past head
            // ends the first read inside a character. The name decodes right only if the two reads
            // are joined before decoding and nothing is left over from the dropped partial line.
            int split = Encoding.UTF8.GetByteCount(head) + 1;
            ServeOnce(Servers.Auth.Port, reply[..split], reply[split..]);
            Assert.Equal("True:用户验证成功!", LoginAuth());
            Assert.Equal("张三", NewHQManager.GetNickName());
        }

        [Fact]
        public void SecondLoginElsewhereKicksOut()
        {
            Replies<string> kicked = new Replies<string>();
            Replies<string> login = new Replies<string>();
            NewHQManager.LoginAuthServer((ok, o, msg) => login.Add(ok + ":" + msg), msg => { },
                msg => kicked.Add(msg + "|" + NewHQManager.GetUsername()), User, Password);
            Assert.Equal("True:用户验证成功!", login.Next());

            using TcpClient other = LoginElsewhere();

            // The library has logged out, name cleared, before it tells the caller.
            Assert.Equal("您的账号已在别处登录|", kicked.Next());
            Assert.False(NewHQManager.IsAuthed());
        }

        [Fact]
        public void LogoutClosesConnectionsAndTellsPlugins()
        {
            Replies<string> told = new Replies<string>();
            // The plugin callback gets a code and its parameters; logging out should send it code
            // 2 with the user name.
            API.LoadPlugin((code, param) => told.Add(code + ":" + param[0]));
            LoginAuth();
            Replies<bool> history = new Replies<bool>();
            Replies<bool> front = new Replies<bool>();
            NewHQManager.LoginHistoryServer((ok, o, msg) => history.Add(ok), User, NewHQManager.Token);
            NewHQManager.LoginHQFrontServer((ok, o, msg) => front.Add(ok), User);
            Assert.True(history.Next());
            Assert.True(front.Next());

            NewHQManager.Logout();

            Assert.Equal("2:" + User, told.Next());
            Assert.Equal("", NewHQManager.GetUsername());
            Assert.False(NewHQManager.IsAuthed());
            Assert.False(NewHQManager.GetHistoryData(API.GetCodeInfo2("IF2612", "CFFEX"), "20261001", "20261031", new CommObj()));
            // Every connection to the three servers should close, but the closes may land after
            // Logout returns, so the test waits for them.
            WaitFor(() => Servers.Auth.OpenConnections + Servers.History.OpenConnections + Servers.Front.OpenConnections == 0);
        }
    }
}
