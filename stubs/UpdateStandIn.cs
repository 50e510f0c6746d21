// Stands in for the auto-update server: the current version in stubs/data/version.txt and the
// update files in stubs/data/update/. A client on another version gets every file, as
// "<total> " then "<size> <name> <bytes>" a file, with no line end.
using System.Text;

namespace StandIns
{
    public class UpdateStandIn : LineServer
    {
        readonly string dataDir;

        public UpdateStandIn(int port, string dataDir) : base("update", port)
        {
            this.dataDir = dataDir;
        }

        protected override void Handle(Connection c, string word, string arg)
        {
            if (word != "localver")
            {
                return;
            }
            if (arg == File.ReadAllText(Path.Combine(dataDir, "version.txt")).Trim())
            {
                c.SendBytes(Encoding.UTF8.GetBytes("0 "));
                Print(word, "0 (current)");
                return;
            }
            MemoryStream records = new MemoryStream();
            foreach (string file in Directory.GetFiles(Path.Combine(dataDir, "update")).OrderBy(f => f))
            {
                byte[] content = File.ReadAllBytes(file);
                byte[] head = Encoding.UTF8.GetBytes(content.Length + " " + Path.GetFileName(file) + " ");
                records.Write(head, 0, head.Length);
                records.Write(content, 0, content.Length);
            }
            c.SendBytes(Encoding.UTF8.GetBytes(records.Length + " ").Concat(records.ToArray()).ToArray());
            Print(word, records.Length + " bytes of update files");
        }
    }
}
