using System.Collections.Generic;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Lateral-stability evidence for one grid axis: the bracing system that resists it,
    /// which bays carry that system, and the column connections and bases counted by kind.
    /// </summary>
    public sealed class StabilityFacts
    {
        /// <summary>Axis the evidence is about.</summary>
        public string Direction { get; set; } = string.Empty;

        /// <summary>Structural system found, or &quot;none found&quot;.</summary>
        public string System { get; set; } = "none found";

        /// <summary>Bay ranges carrying the system; empty when none.</summary>
        public List<string> BracedBays { get; set; } = new List<string>();

        /// <summary>Frame lines of this axis; empty when none.</summary>
        public List<string> FrameLines { get; set; } = new List<string>();

        /// <summary>Frame column connections recording a moment connection.</summary>
        public int MomentJoints { get; set; }

        /// <summary>Frame column connections recording a semi-rigid connection.</summary>
        public int SemiRigidJoints { get; set; }

        /// <summary>Frame end-plate connections counted as pinned.</summary>
        public int PinnedEndPlateJoints { get; set; }

        /// <summary>Frame end-plate connections whose rigidity was not measured.</summary>
        public int UnmeasuredEndPlateJoints { get; set; }

        /// <summary>Frame column connections of unknown kind.</summary>
        public int UnknownJoints { get; set; }

        /// <summary>Frame column connections that are not moment connections.</summary>
        public int FrameJointsNotMoment { get; set; }

        /// <summary>Column bases recorded as fixed.</summary>
        public int FixedBases { get; set; }

        /// <summary>Column bases whose kind was judged.</summary>
        public int JudgedBases { get; set; }

        /// <summary>Column bases whose kind is undetermined.</summary>
        public int UndeterminedBases { get; set; }

        /// <summary>Count sentence about the joint and base evidence.</summary>
        public string Text { get; set; } = string.Empty;
    }
}
