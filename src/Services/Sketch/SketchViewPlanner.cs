using System;
using System.Globalization;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.Sketch
{
    /// <summary>
    /// Which view a parameter set names, as pure geometry: a plan looks straight
    /// down onto a level, an elevation looks onto a plane from the viewer's side,
    /// a section looks along a cut normal that points toward the viewer, and a 3D
    /// view uses Tekla's default direction.
    /// </summary>
    internal static class SketchViewPlanner
    {
        /// <summary>A plan cut is taken 1 m above the level it looks down onto.</summary>
        public const double PlanCutAbove = 1000d;

        /// <summary>How far below the cut a plan still sees (2.5 m).</summary>
        public const double PlanDepthBehind = 2500d;

        /// <summary>How far from the plane an elevation keeps parts by default (1 m).</summary>
        public const double ElevationDepth = 1000d;

        /// <summary>How far beyond the cut a section keeps parts when the request says nothing: 3 m.</summary>
        public const double SectionDepthBehind = 3000d;

        /// <summary>The axes of a 3D view in Tekla's default direction.</summary>
        public static readonly Vec3 IsoX = new Vec3(0.819d, -0.574d, 0d);
        /// <summary>
        /// IsoX has no z part, so vertical model lines never tilt sideways; IsoY carries most of
        /// the height, 0.906.
        /// </summary>
        public static readonly Vec3 IsoY = new Vec3(0.242d, 0.346d, 0.906d);

        public static SketchView Plan(Vec3 centre, double? levelZ, string levelText, double? depthBehind)
        {
            // With no level there is no cut: the origin is the parts' centre and DepthBehind stays
            // null unless the request gave one.
            if (levelZ == null)
            {
                return new SketchView
                {
                    Kind = "plan",
                    Origin = centre.ToPoint(),
                    AxisX = new PointDto(1d, 0d, 0d),
                    AxisY = new PointDto(0d, 1d, 0d),
                    DepthBehind = depthBehind,
                    Description = "Plan of the parts, looking down (no cut)" + (depthBehind == null ? string.Empty : ", " + Fmt(depthBehind.Value) + " mm deep"),
                };
            }

            // With a level at z = 3600, the cut sits at 4600 and by default sees down to 2100.
            var behind = depthBehind ?? PlanDepthBehind;
            return new SketchView
            {
                Kind = "plan",
                Origin = new PointDto(centre.X, centre.Y, levelZ.Value + PlanCutAbove),
                AxisX = new PointDto(1d, 0d, 0d),
                AxisY = new PointDto(0d, 1d, 0d),
                Cut = true,
                DepthBehind = behind,
                BeyondLighter = false,
                Description = "Plan at level " + SketchRenderer.LevelText(levelZ.Value) + (levelText != null && levelText != SketchRenderer.LevelText(levelZ.Value) ? " (" + levelText + ")" : string.Empty)
                    + ", cut at " + SketchRenderer.LevelText(levelZ.Value + PlanCutAbove) + ", looking down, " + Fmt(behind) + " mm deep",
            };
        }

        /// <summary>
        /// Both depths stay null when not given, and the description then says nothing of depth;
        /// one given alone is described with 0 for the other.
        /// </summary>
        public static SketchView Elevation(Vec3 planePoint, Vec3 towardViewer, string what, double? depthFront, double? depthBehind)
        {
            var frame = ModelViewPlanner.FromViewer(planePoint, towardViewer);
            return new SketchView
            {
                Kind = "elevation",
                Origin = frame.PlanePoint.ToPoint(),
                AxisX = frame.X.ToPoint(),
                AxisY = frame.Y.ToPoint(),
                DepthFront = depthFront,
                DepthBehind = depthBehind,
                Description = "Elevation " + what + ", seen from " + ModelViewPlanner.AxisName(frame.Z)
                    + (depthFront == null && depthBehind == null ? string.Empty : ", " + Fmt(depthFront ?? 0d) + " mm toward the viewer and " + Fmt(depthBehind ?? 0d) + " mm behind the plane"),
            };
        }

        /// <summary>
        /// A section cuts through <paramref name="through"/> and sees what lies beyond
        /// its cut plane, out to <paramref name="depthBehind"/> (3 m by default),
        /// framed as <paramref name="frameMode"/> says.
        /// </summary>
        public static SketchView Section(Vec3 through, Vec3 towardViewer, double? depthBehind, string frameMode = "cut")
        {
            var frame = ModelViewPlanner.FromViewer(through, towardViewer);
            // A section always has a depth beyond the cut, 3000 mm when the request gives none.
            var behind = depthBehind ?? SectionDepthBehind;
            return new SketchView
            {
                Kind = "section",
                Origin = frame.PlanePoint.ToPoint(),
                AxisX = frame.X.ToPoint(),
                AxisY = frame.Y.ToPoint(),
                Cut = true,
                DepthBehind = behind,
                Frame = frameMode,
                Description = "Section through (" + Fmt(through.X) + ", " + Fmt(through.Y) + ", " + Fmt(through.Z) + "), seen from " + ModelViewPlanner.AxisName(frame.Z) + ", " + Fmt(behind) + " mm beyond the cut",
            };
        }

        public static SketchView Iso(Vec3 centre)
        {
            return new SketchView
            {
                Kind = "iso",
                Origin = centre.ToPoint(),
                AxisX = IsoX.ToPoint(),
                AxisY = IsoY.ToPoint(),
                Description = "3D view (Tekla's default direction: from -x, -y, above)",
            };
        }

        /// <summary>
        /// Rounds to one decimal and drops a trailing zero: 1234.56 gives "1234.6", 1000.0 gives
        /// "1000".
        /// </summary>
        private static string Fmt(double v) => Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture);
    }
}
