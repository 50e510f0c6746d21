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
            bool ret = NewHQManager.LoginAuthServer((ok, o, msg) => reply = ok + ":" + msg, null, null, User, "");
            Assert.False(ret);
            Assert.Equal("False:登录错误：请输入密码", reply);
        }
    }
}
