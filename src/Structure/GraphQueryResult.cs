/*
 * Holds one graph query reply: the matched nodes and edges, with step, note and summary texts,
 * plus nullable counts and offsets that stay null unless a caller sets them.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Analysis;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    public sealed class GraphQueryResult
    {
        public string Mode { get; set; } = "all";
        /// <summary>
        /// Nullable, so a reply can leave the foundation question unanswered rather than report
        /// false.
        /// </summary>
        public bool? ReachesFoundation { get; set; }
        public List<int> NodeIds { get; set; } = new List<int>();
        public List<StructureEdge> Edges { get; set; } = new List<StructureEdge>();
        public List<string> Steps { get; set; } = new List<string>();
        public List<string> Notes { get; set; } = new List<string>();
        public string Summary { get; set; } = string.Empty;
        public int? TotalNodes { get; set; }
        public int? TotalEdges { get; set; }
        public int? Offset { get; set; }
        public int? NextOffset { get; set; }
    }
}
