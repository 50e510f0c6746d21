// Starts and stops every stand-in server together, at the ports that setting/ServerInfo.xml
// names and the quote front server's own port.
using System.Xml;

namespace StandIns
{
    public class StandInServers
    {
        public const int FrontPort = 17006;

        public readonly AuthStandIn Auth;
        public readonly FrontStandIn Front;
        public readonly HistoryStandIn History;
        public readonly SpeciesStandIn Species;
        public readonly UpdateStandIn Update;
        public readonly RegStandIn Reg;

        /// <summary>
        /// Reads the data from the program's stubdata folder (stubs/data) and the ports from its
        /// setting/ServerInfo.xml; the front server puts out a tick every tickIntervalMs.
        /// </summary>
        public StandInServers(int tickIntervalMs)
        {
            string dataDir = Path.Combine(AppContext.BaseDirectory, "stubdata");
            XmlDocument xml = new XmlDocument();
            xml.Load(Path.Combine(AppContext.BaseDirectory, "setting", "ServerInfo.xml"));
            int Port(string path) => int.Parse(xml.SelectSingleNode("config/" + path).Attributes["port"].Value);

            Accounts accounts = new Accounts(Path.Combine(dataDir, "accounts.txt"));
            Auth = new AuthStandIn(Port("AuthServers/AuthServer"), FrontPort, accounts, dataDir);
            Front = new FrontStandIn(FrontPort, Auth, dataDir, tickIntervalMs);
            History = new HistoryStandIn(Port("HistoryServers/HistoryServer"), Auth, dataDir);
            Species = new SpeciesStandIn(Port("SpeciesServers/SpeciesServer"), dataDir);
            Update = new UpdateStandIn(Port("AutoUpdateServers/AutoUpdateServer"), dataDir);
            Reg = new RegStandIn(Port("RegAuthServers/RegAuthServer"), accounts);
        }

        IEnumerable<LineServer> All()
        {
            return new LineServer[] { Auth, Front, History, Species, Update, Reg };
        }

        public void Start()
        {
            foreach (LineServer server in All())
            {
                server.Start();
            }
        }

        public void Stop()
        {
            foreach (LineServer server in All())
            {
                server.Stop();
            }
        }
    }
}
