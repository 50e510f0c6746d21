/*
 * Checks the registration server: sending and checking SMS codes, registering, account checks and
 * password reset. SendCode reads the code the server stored for a mobile, so a test can pass it on
 * or spoil it with an "x" in front. Replies go as "ok:msg" into one shared queue and are read in
 * call order.
 */
using Xunit;

namespace NewHQData.Tests
{
    public class RegisterTests : StandInTest
    {
        const string NewMobile = "13900000009";
        readonly Replies<string> replies = new Replies<string>();

        void Reply(bool ok, object o, string msg)
        {
            replies.Add(ok + ":" + msg);
        }

        string SendCode(string mobile)
        {
            Assert.True(NewHQManager.GetVerifyCode(mobile, Reply));
            // GetVerifyCode can return before the server holds the code, so the test waits until
            // one is stored.
            WaitFor(() => Servers.Reg.CodeFor(mobile) != null);
            return Servers.Reg.CodeFor(mobile);
        }

        [Fact]
        public void RegisterThenLogIn()
        {
            string code = SendCode(NewMobile);
            // The mobile and the code go as one "mobile:code" string.
            NewHQManager.GetVerifySms(NewMobile + ":" + code, Reply);
            Assert.Equal("True:验证通过", replies.Next());
            NewHQManager.RegisterNewAccount(NewMobile, "p@ss", code, "新用户", Reply);
            Assert.Equal("True:注册成功", replies.Next());

            // The new account logs in with its mobile as the user name, and the nickname it
            // registered comes back.
            Assert.Equal("True:用户验证成功!", LoginAuth(NewMobile, "p@ss"));
            Assert.Equal("新用户", NewHQManager.GetNickName());
        }

        [Fact]
        public void WrongCodeOrKnownMobileIsRefused()
        {
            string code = SendCode(NewMobile);
            NewHQManager.GetVerifySms(NewMobile + ":x" + code, Reply);
            Assert.Equal("False:验证码错误", replies.Next());
            NewHQManager.RegisterNewAccount(NewMobile, "pass", "x" + code, "新用户", Reply);
            Assert.Equal("False:注册失败 验证码错误", replies.Next());

            string known = SendCode("13800000001");
            // A mobile that is already registered is refused even with a correct code.
            NewHQManager.RegisterNewAccount("13800000001", "pass", known, "新用户", Reply);
            Assert.Equal("False:注册失败 该手机号已注册", replies.Next());
        }

        [Fact]
        public void AccountCheck()
        {
            // The second check comes while the connection is still being made.
            NewHQManager.GetVerifyAccount(User, Reply);
            NewHQManager.GetVerifyAccount("nobody", Reply);
            // Answers come in the order the checks were made, and a refusal names the account.
            Assert.Equal("True:" + User, replies.Next());
            Assert.Equal("False:nobody:用户不存在", replies.Next());

            // Checks one after the other share one receive loop.
            for (int i = 0; i < 100; i++)
            {
                NewHQManager.GetVerifyAccount(i % 2 == 0 ? User : "nobody", Reply);
            }
            for (int i = 0; i < 100; i++)
            {
                Assert.Equal(i % 2 == 0 ? "True:" + User : "False:nobody:用户不存在", replies.Next());
            }

            // The server closes the connection; the next check makes a new one.
            Servers.Reg.Stop();
            // The test waits until the port is free, so that the restart can take it and the
            // library's old connection is gone.
            WaitFor(() => !HeldOpen(Servers.Reg.Port));
            Servers.Reg.Start();
            NewHQManager.GetVerifyAccount(User, Reply);
            Assert.Equal("True:" + User, replies.Next());
        }

        [Fact]
        public void CheckWithTheServerDownIsToldSo()
        {
            Servers.Reg.Stop();
            NewHQManager.GetVerifyAccount(User, Reply);
            // With no server, only the prefix of the refusal is fixed.
            Assert.StartsWith("False:注册失败:", replies.Next());

            Servers.Reg.Start();
            NewHQManager.GetVerifyAccount(User, Reply);
            Assert.Equal("True:" + User, replies.Next());
        }

        [Fact]
        public void PasswordReset()
        {
            string code = SendCode("13800000002");
            // The reset string is "mobile:code:new password"; the spoiled code is refused before
            // the correct one is accepted.
            NewHQManager.GetVerifyResPass("13800000002:x" + code + ":new-pass", Reply);
            Assert.Equal("False:验证码错误", replies.Next());
            NewHQManager.GetVerifyResPass("13800000002:" + code + ":new-pass", Reply);
            Assert.Equal("True:验证通过", replies.Next());

            // The new password then works for the account that holds that mobile.
            Assert.Equal("True:用户验证成功!", LoginAuth("lisi", "new-pass"));
        }
    }
}
