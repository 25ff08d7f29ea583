/*
 * Holds the data for planning a plate on a column top. Immutable records describe the column
 * section, the supported member and each planned bolt. A mutable plan object collects plate and
 * bearing geometry, weld sizes, bolt layout, direction vectors and text lists of checks, warnings
 * and problems.
 */
using System.Collections.Generic;
using Tekla.Structures;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Positional record, so equality compares all seven values: two columns with the same profile
    /// but different TopZ are not equal.
    /// </summary>
    internal sealed record CapPlateColumn(string Profile, double H, double B, double Tf, double Tw, double R, double TopZ);
    internal sealed record CapPlateMember(string Profile, string Shape, double Depth, double Width, double Tf, double Tw, double Wall, double R, string Axis, double Offset, double EndMin, double EndMax, double UndersideZ);
    internal sealed record PlannedCapBolt(int Row, int Column, double A, double C, double MemberAlong, double MemberAcross, double Edge, double MemberEdge, double Clearance, string Relative);
    internal sealed class CapPlatePlan
    {
        public double PlateLength { get; set; } public double PlateWidth { get; set; } public double PlateMidZ { get; set; }
        public List<Vec3> PlateOutline { get; } = new List<Vec3>();
        public double PlateBottomZ { get; set; }
        public double PlateTopZ { get; set; }
        public double BearingThickness { get; set; }
        public double BearingLength { get; set; }
        public double BearingWidth { get; set; }
        public double BearingTopZ { get; set; }
        public List<Vec3> BearingOutline { get; } = new List<Vec3>();
        public double BearingWeldSize { get; set; }
        public double FitDistance { get; set; }
        public double WeldSize { get; set; }
        public double Hole { get; set; }
        public double MinEdge { get; set; }
        public double Grip { get; set; }
        /// <summary>
        /// The default axes are unit vectors: the member runs along +X, across is +Y, and the bolt
        /// axis points along -Z, opposite to X × Y.
        /// </summary>
        public Vec3 MemberDirection { get; set; } = new Vec3(1, 0, 0);
        public Vec3 AcrossMember { get; set; } = new Vec3(0, 1, 0);
        public Vec3 BoltAxis { get; set; } = new Vec3(0, 0, -1);
        /// <summary>
        /// Evaluated separately for each new plan, so plans do not share one settings instance.
        /// </summary>
        public BoltSettings BoltSettings { get; set; } = BoltSettings.Resolve(null, 2.0, 100.0);
        /// <summary>
        /// The list references are fixed, but their contents are filled in after construction.
        /// </summary>
        public List<PlannedCapBolt> Bolts { get; } = new List<PlannedCapBolt>();
        public List<(double Along, double Across)> ExpectedBolts { get; } = new List<(double, double)>();
        public Vec3 BoltFirst { get; set; }
        public Vec3 BoltSecond { get; set; }
        public List<double> SpacingX { get; } = new List<double>(); public List<double> SpacingY { get; } = new List<double>();
        public List<string> Checks { get; } = new List<string>(); public List<string> Warnings { get; } = new List<string>(); public List<string> Problems { get; } = new List<string>();
    }
}
