using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Yield del structure_graph. Mode es "graph" (vista por-pieza) o "aggregate"
    /// (totales). Los campos no aplicables salen null.
    /// </summary>
    public sealed record StructureGraphResultDto(bool Success, string Mode, string Message,
        string Model, string Scope, int PartsRead, int NodeCount, int EdgeCount, double Seconds,
        bool Truncated, IReadOnlyList<string> Steps, bool? ReachesFoundation, JsonGraphDto Graph,
        IReadOnlyList<string> Notes, int? Offset = null, int? NextOffset = null);
}
