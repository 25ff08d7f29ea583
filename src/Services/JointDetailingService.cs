/*
 * Holds the planned geometry of a splice joint: plates, bolts, bolt groups and member fittings as
 * immutable records, gathered in one mutable plan object. The plan stores a local frame (Origin
 * with axes E1, E2, E3) and G turns local along/up/across distances into global points in that
 * frame. Checks, Warnings and Problems are plain string lists that collect results as the plan is
 * filled in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TeklaMcpServer.Services
{
    internal sealed record HollowSplicePlate(string Name, string Kind, string Member, IReadOnlyList<Vec3> Corners, double Thickness);

    internal sealed record HollowSpliceBolt(string Line, int Index, double C, double V, Vec3 Point, double Edge, double TubeClearance, string Group);

    internal sealed record HollowSpliceBoltGroup(string Name, Vec3 First, Vec3 Second, IReadOnlyList<double> SpacingX, IReadOnlyList<double> SpacingY, IReadOnlyList<(double X, double Y)> Expected, IReadOnlyList<Vec3> Positions);

    internal sealed record HollowSpliceFitting(string Member, Vec3 Origin, Vec3 AxisX, Vec3 AxisY, double Fit);

    internal sealed class HollowSplicePlan
    {
        public string Shape { get; set; } = string.Empty;
        public string FirstEnd { get; set; } = string.Empty;
        public string SecondEnd { get; set; } = string.Empty;
        public Vec3 Origin { get; set; }
        /// <summary>
        /// The default frame maps "along" to global X, "up" to global Z and "across" to global Y;
        /// callers replace these axes for a real joint.
        /// </summary>
        public Vec3 E1 { get; set; } = new(1, 0, 0);
        public Vec3 E2 { get; set; } = new(0, 0, 1);
        public Vec3 E3 { get; set; } = new(0, 1, 0);
        public double AngleDegrees { get; set; }
        public double Lateral { get; set; }
        public double CurrentGap { get; set; }
        public double PlateWidth { get; set; }
        public double PlateHeight { get; set; }
        public double PlateOffset { get; set; }
        public double WeldSize { get; set; }
        public double Hole { get; set; }
        public double MinEdge { get; set; }
        public double Grip { get; set; }
        public double FirstFit { get; set; }
        public double SecondFit { get; set; }
        /// <summary>
        /// Computed on every read: two welds plus two for each plate whose Kind is exactly
        /// "haunch", so three haunch plates give 8.
        /// </summary>
        public int WeldCount => 2 + 2 * Plates.Count(p => p.Kind == "haunch");
        public Vec3 FirstFittedEnd { get; set; }
        public Vec3 SecondFittedEnd { get; set; }
        public List<HollowSpliceFitting> Fittings { get; } = new();
        public List<HollowSplicePlate> Plates { get; } = new();
        public List<HollowSpliceBolt> Bolts { get; } = new();
        public List<HollowSpliceBoltGroup> BoltGroups { get; } = new();
        public BoltSettings BoltSettings { get; set; } = BoltSettings.Resolve(null, 2, 100);
        public List<string> Checks { get; } = new();
        public List<string> Warnings { get; } = new();
        public List<string> Problems { get; } = new();
        /// <summary>
        /// With the default axes and Origin at zero, G(100, 0, 50) returns (100, 50, 0), since E1
        /// scales along and E3 scales across.
        /// </summary>
        public Vec3 G(double along, double up, double across) => Origin + E1 * along + E2 * up + E3 * across;
    }
}
