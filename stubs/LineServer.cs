// Shared part of every stand-in server: a TCP listener on 127.0.0.1 that reads newline-ended
// text lines from each client and lets the server answer them.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIns
{
    /// <summary>
    /// One client connection, with what the servers remember about it.
    /// </summary>
    public class Connection
    {
        readonly TcpClient client;
        public readonly NetworkStream Stream;
        /// <summary>The user who logged in on this connection, or null.</summary>
        public string User;
        /// <summary>The contracts whose quotes are pushed to this connection.</summary>
        public readonly HashSet<string> Subscribed = new HashSet<string>();

        public Connection(TcpClient client)
        {
            this.client = client;
            Stream = client.GetStream();
        }

        public void Send(string text)
        {
            SendBytes(Encoding.UTF8.GetBytes(text));
        }

        public void SendBytes(byte[] bytes)
        {
            lock (this)
            {
                try
                {
                    Stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    // The client has gone; nothing is left to answer.
                }
            }
        }

        public void Close()
        {
            client.Close();
        }
    }

    public abstract class LineServer
    {
        TcpListener listener;
        readonly List<Connection> connections = new List<Connection>();
        public readonly int Port;
        readonly string name;

        protected LineServer(string name, int port)
        {
            this.name = name;
            Port = port;
        }

        public virtual void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            Console.WriteLine("[" + name + "] listening on 127.0.0.1:" + Port);
        }

        public virtual void Stop()
        {
            listener?.Stop();
            lock (connections)
            {
                foreach (Connection c in connections)
                {
                    c.Close();
                }
                connections.Clear();
            }
        }

        public int OpenConnections
        {
            get { return Connections().Count; }
        }

        protected List<Connection> Connections()
        {
            lock (connections)
            {
                return new List<Connection>(connections);
            }
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Connection c = new Connection(listener.AcceptTcpClient());
                    lock (connections)
                    {
                        connections.Add(c);
                    }
                    new Thread(() => ReadLoop(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // The listener was stopped.
            }
        }

        void ReadLoop(Connection c)
        {
            try
            {
                StreamReader reader = new StreamReader(c.Stream, Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int space = line.IndexOf(' ');
                    Handle(c, space < 0 ? line : line.Substring(0, space), space < 0 ? "" : line.Substring(space + 1));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // The connection was closed.
            }
            lock (connections)
            {
                connections.Remove(c);
            }
            c.Close();
        }

        /// <summary>
        /// Answers one request line, split into its first word and the rest.
        /// </summary>
        protected abstract void Handle(Connection c, string word, string arg);

        /// <summary>
        /// Sends the reply line and prints what was answered.
        /// </summary>
        protected void Answer(Connection c, string word, string reply)
        {
            c.Send(reply + "\n");
            Print(word, reply);
        }

        protected void Print(string word, string reply)
        {
            Console.WriteLine("[" + name + "] " + word + " -> " + (reply.Length > 80 ? reply.Substring(0, 80) + "..." : reply));
        }
    }
}
