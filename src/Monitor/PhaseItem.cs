using System.Globalization;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>A phase entry of the learn list: number, short name and part count.</summary>
    internal sealed record PhaseItem(LearnPhaseInfo Phase)
    {
        public override string ToString()
        {
            // The name is cut to 40 characters to keep a list row one line; part counts use
            // invariant grouping, e.g. 12,345.
            return Phase.Number + "  " + MemoryCatalog.OneLine(Phase.Name, 40) + "  (" +
                   Phase.Parts.ToString("N0", CultureInfo.InvariantCulture) + " parts)";
        }
    }
}
