using TeklaMcpServer.Config;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The learn-by-example scan's budget: how many joints it measures per group and in
    /// all, and how close the extra detail parts are looked for.
    /// </summary>
    internal sealed record JointScanOptions(int PerGroup = 40, int Max = 30000)
    {
        public const double LongBeamMm = 6000;
        /// <summary>
        /// Caps the members that take part in pattern matching.
        /// </summary>
        public const int MaxPatternMembers = 2000;

        /// <summary>The ceiling on the members the scan measures.</summary>
        public static int MaxMeasuredMembers => JointLimits.LearnMaxMeasuredMembers;

        /// <summary>The ceiling on the detail parts the scan reads.</summary>
        public static int MaxDetails => JointLimits.LearnMaxDetailParts;
        /// <summary>
        /// Extra detail parts are looked for within this length in mm.
        /// </summary>
        public const double DetailMaxLength = 1000;
        /// <summary>
        /// A secondary angle is accepted up to this length in mm, twice the general detail limit.
        /// </summary>
        public const double SecondaryAngleMaxLength = 2000;
    }
}
