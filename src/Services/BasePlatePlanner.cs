/*
 * Holds a planned base plate as plain data with no logic of its own: plate outline and heights,
 * anchor rods, bolt layout, gussets, and text lists of checks, warnings and problems.
 */
using System.Collections.Generic;
using Tekla.Structures;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The range fields default to zero and WeldToRole to null when a caller omits them; record
    /// equality compares Outline by list reference, not point by point.
    /// </summary>
    internal sealed record PlannedGusset(string Role, string Position, double SideSign, double Thickness, IReadOnlyList<Vec3> Outline, double AMin = 0.0, double AMax = 0.0, double CMin = 0.0, double CMax = 0.0, string WeldToRole = null);

    internal sealed record PlannedRodGroup(Vec3 First, Vec3 Second, IReadOnlyList<double> SpacingX, IReadOnlyList<double> SpacingY, IReadOnlyList<(double X, double Y)> Expected);

    /// <summary>
    /// Every list property is get-only and created with the instance, so it is never null and
    /// callers add items rather than replacing the list.
    /// </summary>
    internal sealed class BasePlatePlan
    {
        public List<Vec3> PlateOutline { get; } = new List<Vec3>();
        public double PlateMidZ { get; set; }
        public double PlateTopZ { get; set; }
        public List<PlannedRod> Rods { get; } = new List<PlannedRod>();
        public double FitDistance { get; set; }
        public double Hole { get; set; }
        public double MinEdge { get; set; }
        public List<(double X, double Y)> ExpectedBolts { get; } = new List<(double X, double Y)>();
        public List<double> SpacingX { get; } = new List<double>();
        public List<double> SpacingY { get; } = new List<double>();
        public Vec3 BoltFirst { get; set; }
        public Vec3 BoltSecond { get; set; }
        public Vec3 BoltAxis { get; set; }
        public List<PlannedRodGroup> RodGroups { get; } = new List<PlannedRodGroup>();
        /// <summary>
        /// The default comes from calling Resolve with a null first argument once per new plan; the
        /// setter lets a caller replace it.
        /// </summary>
        public BoltSettings BoltSettings { get; set; } = BoltSettings.Resolve(null, 2.0, 100.0);
        public List<PlannedGusset> Gussets { get; } = new List<PlannedGusset>();
        public List<string> Checks { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Problems { get; } = new List<string>();
    }
}
