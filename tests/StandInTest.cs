using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using NewHQData;
using plc;
using StandIns;
using Xunit;

// NewHQManager is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NewHQData.Tests
{
    /// <summary>
    /// Starts the stand-in servers and NewHQManager before each test and stops them after it.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        protected const string User = "zhangsan";
        protected const string Password = "123456";
        protected readonly StandInServers Servers;
        readonly List<TcpListener> listeners = new List<TcpListener>();

        protected StandInTest(int tickIntervalMs = 200)
        {
            // The tests block while they wait for callbacks; on two cores that would starve the
            // pool threads that the sockets and the stand-ins' timer run on.
            ThreadPool.SetMinThreads(16, 16);
            Servers = new StandInServers(tickIntervalMs);
            Servers.Start();
            NewHQManager.Init();
        }

        public void Dispose()
        {
            NewHQManager.Logout();
            Servers.Stop();
            listeners.ForEach(l => l.Stop());
        }

        /// <summary>
        /// Collects what callbacks hand over, in order.
        /// </summary>
        protected class Replies<T>
        {
            readonly BlockingCollection<T> items = new BlockingCollection<T>();

            public void Add(T item)
            {
                items.Add(item);
            }

            public T Next()
            {
                Assert.True(items.TryTake(out T item, 5000), "no reply within 5 s");
                return item;
            }

            public bool Quiet(int ms)
            {
                return !items.TryTake(out _, ms);
            }
        }

        /// <summary>
        /// A caller's CommObj that keeps what it receives.
        /// </summary>
        protected class Collector : CommObj
        {
            public readonly Replies<RealData> Quotes = new Replies<RealData>();
            public readonly Replies<FenShiDataPacket> Fenshi = new Replies<FenShiDataPacket>();
            public readonly Replies<KLineDataPacket> Bars = new Replies<KLineDataPacket>();

            public override void OnReceiveSnapShotOrUpdateCallBack(RealData data)
            {
                Quotes.Add(data);
            }

            public override void OnReceiveFenshiDataCallBack(FenShiDataPacket packet)
            {
                Fenshi.Add(packet);
            }

            public override void OnReceiveKLineDataCallBack(KLineDataPacket packet)
            {
                Bars.Add(packet);
            }
        }

        protected static string StubData(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "stubdata", name);
        }

        protected static string LoginAuth(string user = User, string password = Password)
        {
            Replies<string> replies = new Replies<string>();
            NewHQManager.LoginAuthServer((ok, o, msg) => replies.Add(ok + ":" + msg), msg => { }, msg => { }, user, password);
            return replies.Next();
        }

        /// <summary>
        /// Logs the same user in to the auth stand-in on a connection of the test's own.
        /// </summary>
        protected TcpClient LoginElsewhere()
        {
            TcpClient other = new TcpClient("127.0.0.1", Servers.Auth.Port);
            string md5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(Password)));
            other.GetStream().Write(Encoding.UTF8.GetBytes("login " + User + ":" + md5 + "\n"));
            return other;
        }

        /// <summary>
        /// Serves one connection at the port in a stand-in's place: takes the first line, writes
        /// the pieces a moment apart, then closes once the client has, or after half a second.
        /// </summary>
        protected void ServeOnce(int port, params byte[][] pieces)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listeners.Add(listener);
            listener.Start();
            Task.Run(() =>
            {
                using TcpClient client = listener.AcceptTcpClient();
                listener.Stop();
                NetworkStream stream = client.GetStream();
                while (stream.ReadByte() is int b && b != '\n' && b != -1)
                {
                }
                foreach (byte[] piece in pieces)
                {
                    stream.Write(piece);
                    Thread.Sleep(100);
                }
                stream.ReadTimeout = 500;
                try
                {
                    while (stream.Read(new byte[256]) > 0)
                    {
                    }
                }
                catch (IOException)
                {
                }
            });
        }

        /// <summary>
        /// Whether this machine still holds a connection to the port open on the client's side.
        /// </summary>
        protected static bool HeldOpen(int port)
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Any(c => c.RemoteEndPoint.Port == port && (c.State == TcpState.Established || c.State == TcpState.CloseWait));
        }

        protected static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }
    }
}
