using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Bounding box of a part, used by <c>show_parts</c> and <c>fit_view_to_parts</c> to plan
    /// a view's Work Area (X, Y) and its DepthUp/DepthDown (Z).
    /// </summary>
    internal sealed record PartBox(int Id, Vec3 Min, Vec3 Max);

    internal static class WorkAreaPlanner
    {
        /// <summary>Smallest total depth (DepthUp + DepthDown) a planned slab gets, so that a flat selection still has some depth.</summary>
        public const double MinDepthThickness = 10.0;

        /// <summary>Bounding box of all parts (min/max pair), or null when there are no parts.</summary>
        public static (Vec3 Min, Vec3 Max)? Extent(IEnumerable<PartBox> parts)
        {
            // Sentinels start inverted so the first part always replaces them; the any flag keeps
            // these values from leaking out as a box when the sequence is empty.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;
            foreach (var p in parts)
            {
                any = true;
                minX = Math.Min(minX, p.Min.X); minY = Math.Min(minY, p.Min.Y); minZ = Math.Min(minZ, p.Min.Z);
                maxX = Math.Max(maxX, p.Max.X); maxY = Math.Max(maxY, p.Max.Y); maxZ = Math.Max(maxZ, p.Max.Z);
            }
            // An empty selection returns null rather than an inverted box that Contains would
            // reject everywhere.
            if (!any) return null;
            return (new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ));
        }

        /// <summary>Grows the box by <paramref name="margin"/> on every side in X/Y/Z.</summary>
        public static (Vec3 Min, Vec3 Max) Expand((Vec3 Min, Vec3 Max) box, double margin) =>
            (new Vec3(box.Min.X - margin, box.Min.Y - margin, box.Min.Z - margin),
             new Vec3(box.Max.X + margin, box.Max.Y + margin, box.Max.Z + margin));

        /// <summary>
        /// Smallest box holding both boxes; expand mode uses it to keep the current area while
        /// reaching the target.
        /// </summary>
        public static (Vec3 Min, Vec3 Max) Union((Vec3 Min, Vec3 Max) a, (Vec3 Min, Vec3 Max) b) =>
            (new Vec3(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
             new Vec3(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));

        /// <summary>Whether the inner box lies inside the area box, within <paramref name="tolerance"/>.</summary>
        public static bool Contains((Vec3 Min, Vec3 Max) area, Vec3 innerMin, Vec3 innerMax, double tolerance = 1.0) =>
            innerMin.X >= area.Min.X - tolerance && innerMin.Y >= area.Min.Y - tolerance && innerMin.Z >= area.Min.Z - tolerance
            && innerMax.X <= area.Max.X + tolerance && innerMax.Y <= area.Max.Y + tolerance && innerMax.Z <= area.Max.Z + tolerance;

        /// <summary>Number of <paramref name="parts"/> not fully inside the area.</summary>
        public static int CountNotInside((Vec3 Min, Vec3 Max) area, IEnumerable<PartBox> parts) =>
            parts.Count(p => !Contains(area, p.Min, p.Max));

        /// <summary>
        /// <paramref name="mode"/>
        ///   <c>expand</c>: keeps the current area and grows it by the target plus margin only when the target is not inside it.
        ///   <c>fit</c>: the target plus margin, whatever the current area is.
        ///
        /// Returns <c>null</c> when nothing needs to change.
        /// </summary>
        public static (Vec3 Min, Vec3 Max)? Plan(string mode, (Vec3 Min, Vec3 Max)? current, (Vec3 Min, Vec3 Max) target, double margin)
        {
            // Margin is added before comparing, so fit treats a current area already equal to
            // target plus margin as unchanged.
            var wanted = Expand(target, margin);

            if (string.Equals(mode, "fit", StringComparison.OrdinalIgnoreCase))
                return current.HasValue && Same(current.Value, wanted) ? (((Vec3, Vec3)?)null) : wanted;

            // expand
            if (!current.HasValue) return wanted;
            // Containment is tested against the bare target, not target plus margin, so an area
            // that already shows the parts is left alone even when the margin would not fit.
            // Example: area X 0..1000, target 10..990, margin 50 gives null.
            if (Contains(current.Value, target.Min, target.Max)) return null;
            return Union(current.Value, wanted);
        }

        /// <summary>
        /// Compares all six corner coordinates within tolerance, so a difference of up to 1 unit on
        /// any side still counts as the same box.
        /// </summary>
        public static bool Same((Vec3 Min, Vec3 Max) a, (Vec3 Min, Vec3 Max) b, double tolerance = 1.0) =>
            Math.Abs(a.Min.X - b.Min.X) <= tolerance && Math.Abs(a.Min.Y - b.Min.Y) <= tolerance && Math.Abs(a.Min.Z - b.Min.Z) <= tolerance &&
            Math.Abs(a.Max.X - b.Max.X) <= tolerance && Math.Abs(a.Max.Y - b.Max.Y) <= tolerance && Math.Abs(a.Max.Z - b.Max.Z) <= tolerance;

        /// <summary>
        /// Extent of the box projected onto the (normalised) <paramref name="axis"/>.
        /// </summary>
        public static (double Min, double Max) Along(Vec3 min, Vec3 max, Vec3 axis)
        {
            // Projecting a box onto an axis takes, per component, the smaller or larger of min and
            // max times that component, so negative axis components flip which corner counts.
            // Example: axis (0,0,-1), box Z 100..300 gives -300..-100.
            var unit = axis.Normalized();
            var tMin = Math.Min(unit.X * min.X, unit.X * max.X)
                     + Math.Min(unit.Y * min.Y, unit.Y * max.Y)
                     + Math.Min(unit.Z * min.Z, unit.Z * max.Z);
            var tMax = Math.Max(unit.X * min.X, unit.X * max.X)
                     + Math.Max(unit.Y * min.Y, unit.Y * max.Y)
                     + Math.Max(unit.Z * min.Z, unit.Z * max.Z);
            return (tMin, tMax);
        }

        /// <summary>Extent of all parts along the axis, or null when there are no parts.</summary>
        public static (double Min, double Max)? ExtentAlong(IEnumerable<PartBox> parts, Vec3 axis)
        {
            // Same empty-sequence rule as Extent: null instead of MaxValue/MinValue.
            double min = double.MaxValue, max = double.MinValue;
            bool any = false;
            foreach (var p in parts)
            {
                var (tMin, tMax) = Along(p.Min, p.Max, axis);
                min = Math.Min(min, tMin); max = Math.Max(max, tMax);
                any = true;
            }
            return any ? (min, max) : (((double, double)?)null);
        }

        /// <summary>
        /// The slab spans -Down to +Up along its axis, so Down is a positive distance below the
        /// plane and is negated here.
        /// </summary>
        public static bool InsideDepth(ViewDepthSlab slab, Vec3 min, Vec3 max, double tolerance = 1.0)
        {
            var (tMin, tMax) = Along(min, max, slab.Axis);
            return tMin - slab.Plane >= -slab.Down - tolerance && tMax - slab.Plane <= slab.Up + tolerance;
        }

        public static int CountOutsideDepth(ViewDepthSlab slab, IEnumerable<PartBox> parts) =>
            parts.Count(p => !InsideDepth(slab, p.Min, p.Max));

        /// <summary>
        /// Number of parts a view would not show.
        ///
        /// <paramref name="area"/>=Work Area, <paramref name="slab"/>=depth slab.
        /// A part counts when it lies outside the <paramref name="area"/> or the <paramref name="slab"/>; <c>null</c> when neither is known.
        /// </summary>
        public static int? CountNotShown((Vec3 Min, Vec3 Max)? area, ViewDepthSlab? slab, IEnumerable<PartBox> parts)
        {
            // Null means the visibility is unknown, which differs from zero parts hidden.
            if (area == null && slab == null) return null;
            return parts.Count(p =>
                (area is { } a && !Contains(a, p.Min, p.Max))
                || (slab is { } s && !InsideDepth(s, p.Min, p.Max)));
        }

        /// <summary>
        /// Plans the view depth for <paramref name="mode"/> along the view axis
        /// (<paramref name="up"/>=DepthUp, <paramref name="down"/>=DepthDown).
        ///
        ///   <c>expand</c>: grows only the side the target does not reach.
        ///   <c>fit</c>: the target plus margin on both sides.
        /// The total depth is at least <see cref="MinDepthThickness"/>. Returns <c>null</c> when nothing needs to change.
        /// </summary>
        public static (double Up, double Down)? PlanDepth(string mode, double up, double down,
            (double Min, double Max) target, double margin, double tolerance = 1.0)
        {
            var wantedUp = target.Max + margin;
            // Down is stored as a positive distance, so a target reaching -200 with margin 50
            // wants Down = 250.
            var wantedDown = margin - target.Min;
            // The shortfall is split evenly between Up and Down. Example: a flat target at 0 with
            // margin 2 gives 4 total, so 3 is added on each side, giving Up 5 and Down 5.
            if (wantedUp + wantedDown < MinDepthThickness)
            {
                var half = (MinDepthThickness - (wantedUp + wantedDown)) / 2.0;
                wantedUp += half;
                wantedDown += half;
            }

            if (string.Equals(mode, "fit", StringComparison.OrdinalIgnoreCase))
                return Math.Abs(up - wantedUp) <= tolerance && Math.Abs(down - wantedDown) <= tolerance
                    ? (((double, double)?)null)
                    : (wantedUp, wantedDown);

            // Expand checks the unpadded target against each side and only grows a side it
            // crosses; Math.Max keeps a side that is already deeper than wanted.
            var needUpper = target.Max > up + tolerance;
            var needLower = target.Min < -down - tolerance;
            if (!needUpper && !needLower) return null;
            return (needUpper ? Math.Max(up, wantedUp) : up,
                    needLower ? Math.Max(down, wantedDown) : down);
        }
    }

    /// <summary>A view's slice: Up and Down either side of its plane, which lies Plane mm from the global origin along Axis.</summary>
    internal sealed record ViewDepthSlab(Vec3 Axis, double Up, double Down, double Plane = 0);
}
