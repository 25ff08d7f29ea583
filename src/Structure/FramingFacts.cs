using System.Collections.Generic;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Framing-layout evidence for one grid axis: which beams run along it, beams tied
    /// across it, and a display line.
    /// </summary>
    public sealed class FramingFacts
    {
        /// <summary>Axis the evidence is about.</summary>
        public string Direction { get; set; } = string.Empty;

        /// <summary>Beams running along this axis. Empty when none.</summary>
        public List<string> Primary { get; set; } = new List<string>();

        /// <summary>Beams tied across this axis; empty when none.</summary>
        public List<string> Secondary { get; set; } = new List<string>();

        /// <summary>One display line about this axis.</summary>
        public string Text { get; set; } = string.Empty;
    }
}
