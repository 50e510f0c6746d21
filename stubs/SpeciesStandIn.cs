// Stands in for the species server: answers "codeinfo" with the contract list in
// stubs/data/contracts.txt (code|exchange a line).
namespace StandIns
{
    public class SpeciesStandIn : LineServer
    {
        readonly string[] contracts;

        public SpeciesStandIn(int port, string dataDir) : base("species", port)
        {
            contracts = File.ReadAllLines(Path.Combine(dataDir, "contracts.txt"));
        }

        protected override void Handle(Connection c, string word, string arg)
        {
            if (word == "codeinfo")
            {
                Answer(c, word, "codeinfo " + string.Join(";", contracts));
            }
        }
    }
}
