using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Holds the member end conditions read from one model, for structural analysis.
    /// </summary>
    public sealed class AnalysisEnds
    {
        /// <summary>
        /// Name of the model these condition were read from.
        /// </summary>
        public string ModelName { get; set; } = string.Empty;
        /// <summary>
        /// End conditions keyed by the part's model Id; the end is "start" or "end".
        /// </summary>
        public Dictionary<int, AnalysisMemberEnds> Parts { get; } = new Dictionary<int, AnalysisMemberEnds>();
    }

    /// <summary>
    /// The end conditions of one analytical member.
    /// </summary>
    public sealed class AnalysisMemberEnds
    {
        public AnalysisEndCondition Start { get; set; }
        public AnalysisEndCondition End { get; set; }
    }

    /// <summary>
    /// The condition at one end of a member.
    /// </summary>
    public sealed class AnalysisEndCondition
    {
        /// <summary>
        /// When false, the end is not held at this end of the member.
        /// </summary>
        public bool Supported { get; set; }
        public double[] Springs { get; set; }
        /// <summary>
        /// Never null by default; an empty array means no degrees of freedom are listed.
        /// </summary>
        public string[] Dof { get; set; } = Array.Empty<string>();
    }
}
