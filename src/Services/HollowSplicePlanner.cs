using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Services;

/// <summary>
/// Plans an END-PLATE SPLICE of two members meeting end to end (RHS, SHS, CHS or I/H), in line or at an
/// apex: pure geometry, no Tekla. The joint plane is square to the bisector of the two axes (square) or
/// plumb (vertical); each end is fitted to the back of its end plate, the plates stand gap apart, and
/// the bolts run in lines outside a tube (or either side of an I/H web, or above and below its
/// flanges) through both plates. Haunches stand on the plate extensions. Frame: E1 along (first to
/// second), E2 up, E3 across; the origin is where the axes meet, at the centre of the gap.
/// </summary>
internal static class HollowSplicePlanner
{
    public static readonly string[] JointPlanes = ["square", "vertical"];

    public static readonly string[] LineKinds = ["sides", "topBottom", "all"];

    public static readonly string[] HaunchSides = ["bottom", "top", "topBottom", "sides", "all", "bolted", "unbolted"];

    public static readonly string[] Placements = ["walls", "centre"];

    /// <summary>How far (mm) the two axes may pass each other and still meet.</summary>
    private const double AxisTolerance = 1.0;

    /// <summary>Cosine of 1 degree: a second member turned less than this about its axis is square with the first.</summary>
    private const double CosOne = 0.999848;

    public static HollowSplicePlan Plan(HollowSpliceMember a, HollowSpliceMember b, HollowSpliceSpec spec)
    {
        var plan = new HollowSplicePlan { PlateOffset = spec.PlateOffset };
        var shapeA = Shape(a);
        var shapeB = Shape(b);
        plan.Shape = shapeA;
        foreach (var (m, shape) in new[] { (a, shapeA), (b, shapeB) })
            if (shape == "other")
                plan.Problems.Add($"The {m.Role} member ({m.Profile}) is neither a hollow section (RHS, SHS, CHS) nor an I/H section.");
        if (plan.Problems.Count == 0 && shapeA != shapeB)
            plan.Problems.Add($"The {a.Profile} and the {b.Profile} are different kinds of section ({shapeA}, {shapeB}): an end-plate splice joins two of one kind.");
        if (plan.Problems.Count == 0 && !string.Equals(a.Profile, b.Profile, StringComparison.OrdinalIgnoreCase) && !spec.AllowDifferentProfiles)
            plan.Problems.Add($"The members have different profiles ({a.Profile}, {b.Profile}); pass allowDifferentProfiles=true to splice them (the plates cover the larger).");
        // Later steps assume two usable sections of one kind, so planning stops here.
        if (plan.Problems.Count > 0) return plan;

        // The two ends nearest each other meet.
        var ends = new[] { (true, true), (true, false), (false, true), (false, false) }
            .OrderBy(e => ((e.Item1 ? a.Start : a.End) - (e.Item2 ? b.Start : b.End)).Length).First();
        plan.FirstEnd = ends.Item1 ? "start" : "end";
        plan.SecondEnd = ends.Item2 ? "start" : "end";
        Vec3 aNear = ends.Item1 ? a.Start : a.End, aFar = ends.Item1 ? a.End : a.Start;
        Vec3 bNear = ends.Item2 ? b.Start : b.End, bFar = ends.Item2 ? b.End : b.Start;
        var d1 = (aNear - aFar).Normalized();   // the first member, into the joint
        var d2 = (bFar - bNear).Normalized();   // the second member, out of the joint
        // The dot product is clamped because rounding can push it just past ±1, and Acos would
        // then return NaN.
        plan.AngleDegrees = Math.Acos(Math.Max(-1, Math.Min(1, d1.Dot(d2)))) * 180 / Math.PI;
        if (plan.AngleDegrees > spec.MaxAngle + 1e-9)
            plan.Problems.Add(Invariant($"The axes meet at {plan.AngleDegrees:0.#} degrees, more than maxAngle {spec.MaxAngle:0.#}: give maxAngle (at most 60) for an apex, or check the members."));

        // E1 is the bisector of the two axes and the plate normal. At a 20 degree apex it stands
        // 10 degrees from each member.
        var e1 = (d1 + d2).Normalized();
        Vec3 e2;
        if (spec.JointPlane == "vertical")
        {
            // Dropping Z makes the plate plumb. A zero length here means both axes are vertical.
            e1 = new Vec3(e1.X, e1.Y, 0);
            if (e1.Length < 1e-6)
            {
                plan.Problems.Add("jointPlane vertical needs members that are not vertical (a plumb plate cannot cross a vertical axis).");
                return plan;
            }
            e1 = e1.Normalized();
            e2 = new Vec3(0, 0, 1);
        }
        else
            e2 = (a.Up - e1 * a.Up.Dot(e1)).Normalized();
        var e3 = e2.Cross(e1).Normalized();
        plan.E1 = e1; plan.E2 = e2; plan.E3 = e3;
        // A CHS has no faces to line up, so the turn check is skipped.
        if (shapeA != "round")
        {
            // Both ups are projected onto the plate before comparing. Abs lets a member turned 180
            // degrees count as lined up.
            var turn = Math.Abs((b.Up - e1 * b.Up.Dot(e1)).Normalized().Dot((a.Up - e1 * a.Up.Dot(e1)).Normalized()));
            if (turn < CosOne)
                plan.Problems.Add(Invariant($"The {b.Profile} is turned {Math.Acos(Math.Min(1, turn)) * 180 / Math.PI:0.#} degrees about its axis against the {a.Profile}: their faces must line up (within 1 degree)."));
        }

        // Where the axes meet: the middle of their nearest points (of the near ends when in line).
        Vec3 pA, pB;
        var w = aNear - bNear;
        double dd = d1.Dot(d2), denominator = 1 - dd * dd;
        // Denominator is sin² of the angle between the axes. Below 1e-8 the lines are parallel and
        // have no single nearest pair, so the near end of the first is projected onto the second.
        if (denominator < 1e-8)
        {
            pA = aNear;
            pB = bNear + d2 * (aNear - bNear).Dot(d2);
        }
        else
        {
            // Closest points of two lines: t along the first axis and s along the second.
            double t = (dd * w.Dot(d2) - w.Dot(d1)) / denominator;
            double s = (w.Dot(d2) - dd * w.Dot(d1)) / denominator;
            pA = aNear + d1 * t;
            pB = bNear + d2 * s;
        }
        plan.Lateral = (pA - pB).Length;
        // When in line, the origin lies halfway between the near ends along E1. Otherwise it is
        // the midpoint of the nearest points.
        plan.Origin = denominator < 1e-8 ? aNear + e1 * ((bNear - aNear).Dot(e1) / 2) : (pA + pB) * 0.5;
        if (plan.Lateral > AxisTolerance)
            plan.Problems.Add(Invariant($"The axes of the {a.Profile} and the {b.Profile} pass {plan.Lateral:0.#} mm apart: a splice needs them in line (or meeting at the apex)."));
        // Positive when the ends stand apart, negative when they overlap. Only a gap past MaxGap
        // is refused.
        plan.CurrentGap = (bNear - aNear).Dot(e1);
        if (plan.CurrentGap > spec.MaxGap + 1e-9)
            plan.Problems.Add(Invariant($"The ends are {plan.CurrentGap:0.#} mm apart, more than maxGap {spec.MaxGap:0.#}: they do not meet end to end."));
        // No fitting or plates are planned while the axes or gap are unacceptable.
        if (plan.Problems.Count > 0) return plan;

        // The fitted ends: each member cut at the back of its end plate.
        double tp = spec.PlateThickness, back = spec.Gap / 2 + tp;
        // Moves the first end onto the back face of its plate, a distance `back` behind the origin
        // along E1. Dividing by d1·E1 turns that plane distance into a change of member length, so
        // at an apex the cut grows by 1/cos(half angle). For example, in line with the ends 4 mm
        // apart, the near end sits at -2. With Gap 10 and PL20, back is 25, so FirstFit = -25 + 2
        // = -23 (23 mm shorter).
        plan.FirstFit = ((plan.Origin - e1 * back) - aNear).Dot(e1) / d1.Dot(e1);
        // Mirror of the first fit: positive means the second member gets longer toward the joint.
        plan.SecondFit = (bNear - (plan.Origin + e1 * back)).Dot(e1) / d2.Dot(e1);
        plan.FirstFittedEnd = aNear + d1 * plan.FirstFit;
        plan.SecondFittedEnd = bNear - d2 * plan.SecondFit;
        foreach (var (fit, role) in new[] { (plan.FirstFit, "first"), (plan.SecondFit, "second") })
            if (Math.Abs(fit) > spec.MaxFit + 1e-9)
                plan.Problems.Add(Invariant($"The {role} member's end would move {Math.Abs(fit):0.#} mm ({(fit > 0 ? "longer" : "shorter")}), more than maxFit {spec.MaxFit:0.#}."));
        plan.Fittings.Add(new HollowSpliceFitting("first", plan.FirstFittedEnd, e2, e3, plan.FirstFit));
        plan.Fittings.Add(new HollowSpliceFitting("second", plan.SecondFittedEnd, e2, e3, plan.SecondFit));

        // The members' outline on the plate (the larger of the two), half up and half across.
        var (upA, acrossA) = Footprint(a, d1, e1, e2, e3);
        var (upB, acrossB) = Footprint(b, d2, e1, e2, e3);
        double hh = Math.Max(upA, upB), hw = Math.Max(acrossA, acrossB);
        double wall = Math.Max(a.Wall, b.Wall);
        // The default weld is 0.8 × the thicker wall, rounded up, with a minimum of 3. A wall of
        // 6.3 gives 6.
        plan.WeldSize = spec.WeldSize ?? Math.Max(3, Math.Ceiling(0.8 * wall));
        PlanBolts(plan, a, spec, hh, hw, shapeA);
        foreach (var (member, sign) in new[] { ("first", -1.0), ("second", 1.0) })
        {
            // The plate mid-planes lie at ±(Gap/2 + tp/2), with the first member on the negative
            // side.
            double along = sign * (spec.Gap / 2 + tp / 2), up = spec.PlateOffset, h2 = plan.PlateHeight / 2, w2 = plan.PlateWidth / 2;
            plan.Plates.Add(new HollowSplicePlate("end plate (" + member + ")", "endPlate", member,
                [plan.G(along, up + h2, -w2), plan.G(along, up + h2, w2), plan.G(along, up - h2, w2), plan.G(along, up - h2, -w2)], tp));
        }
        if (spec.Haunches is { } haunches) PlanHaunches(plan, a, spec, haunches, hh, hw, wall, shapeA);
        // The grip is both plates plus the gap.
        plan.Grip = 2 * tp + spec.Gap;
        // The summary heads the checks only when nothing went wrong.
        if (plan.Problems.Count == 0)
            plan.Checks.Insert(0, Invariant($"End-plate splice of the {a.Profile} ({plan.FirstEnd}) and the {b.Profile} ({plan.SecondEnd}): {(plan.AngleDegrees < 0.05 ? "in line" : $"an apex of {plan.AngleDegrees:0.#} degrees, the plates on the bisector")}, ")
                + Invariant($"{(spec.JointPlane == "vertical" ? "plumb plates" : "plates square to the joint")}; 2 end plates PL{tp:0.#} {plan.PlateWidth:0.#} x {plan.PlateHeight:0.#}, {spec.Gap:0.#} mm apart, each fillet welded all round its member ({plan.WeldSize:0.#}); ")
                + Invariant($"{plan.Bolts.Count} M{spec.Bolts.Size:0.#} bolts in {plan.BoltGroups.Count} group(s) through both plates; ends fitted {plan.FirstFit:0.#} and {plan.SecondFit:0.#} mm (positive = longer)."));
        return plan;
    }

    /// <summary>The bolt lines, the plate size from them (or as given) and their checks.</summary>
    private static void PlanBolts(HollowSplicePlan plan, HollowSpliceMember a, HollowSpliceSpec spec, double hh, double hw, string shape)
    {
        var bolts = spec.Bolts;
        plan.BoltSettings = BoltSettings.Resolve(bolts.BoltOptions, 2, 100);
        double d = bolts.Size, off = spec.PlateOffset;
        plan.Hole = BoltEdgeDistance.Hole(d, plan.BoltSettings.Tolerance);
        plan.MinEdge = BoltEdgeDistance.Minimum(plan.Hole);
        // The default edge distance is the minimum rounded up to 5.
        double edge = bolts.EdgeDistance ?? Up5(plan.MinEdge);
        double reach = EndPlateColumnFace.WasherReach(d);
        // A bolt stands clear of the member by its washer and nut, and of the weld along the wall.
        double clear = Up5(reach + plan.WeldSize);
        // The default pitch is 3d rounded up to 5: M20 gives 60.
        double pitch = bolts.Pitch ?? Up5(3 * d);
        bool ih = shape == "I";
        double tw = ih ? a.WebThickness : 0, tf = ih ? a.FlangeThickness : 0;
        double n = bolts.PerLine;
        var lines = new List<(string Name, string Group, bool Sides, double At)>();
        // For I/H the side lines straddle the web; for a tube they stand outside its walls. For
        // example, hw 50 and clear 35 give 170.
        double sideGauge = bolts.Gauge ?? 2 * ((ih ? tw / 2 : hw) + clear);
        // With "all", Gauge applies to the sides and GaugeTopBottom to top and bottom. Otherwise
        // Gauge serves whichever lines exist.
        double tbGauge = (bolts.Lines == "all" ? bolts.GaugeTopBottom : bolts.Gauge) ?? 2 * (hh + clear);
        if (bolts.Lines is "sides" or "all")
        {
            lines.Add(("left", "side bolts", true, -sideGauge / 2));
            lines.Add(("right", "side bolts", true, sideGauge / 2));
        }
        if (bolts.Lines is "topBottom" or "all")
        {
            lines.Add(("top", "top and bottom bolts", false, tbGauge / 2));
            lines.Add(("bottom", "top and bottom bolts", false, -tbGauge / 2));
        }
        // Spacings are centred on zero. n is a double so the half is not truncated. For PerLine 3
        // and pitch 60 they are -60, 0, 60; for PerLine 2 they are -30, 30.
        var spread = Enumerable.Range(0, bolts.PerLine).Select(k => (k - (n - 1) / 2) * pitch).ToList();
        // Side lines fix C at the gauge and spread V by pitch; top and bottom lines do the
        // reverse.
        var points = lines.SelectMany(l => spread.Select((p, k) => (l.Name, l.Group, k, C: l.Sides ? l.At : p, V: l.Sides ? p : l.At))).ToList();
        // Covers the member plus its weld and the outermost bolt plus edge distance, rounded up to
        // 5. Max needs at least one bolt point and throws on an empty list.
        plan.PlateWidth = spec.PlateWidth ?? Up5(Math.Max(2 * (hw + plan.WeldSize), 2 * (points.Max(p => Math.Abs(p.C)) + edge)));
        plan.PlateHeight = spec.PlateHeight ?? Up5(Math.Max(2 * (hh + plan.WeldSize), 2 * (points.Max(p => Math.Abs(p.V)) + edge)));
        if (plan.PlateWidth < 2 * hw - 0.5 || plan.PlateHeight < 2 * hh - 0.5)
            plan.Problems.Add(Invariant($"The end plate ({plan.PlateWidth:0.#} x {plan.PlateHeight:0.#}) does not cover the member ({2 * hw:0.#} x {2 * hh:0.#} on the plate)."));
        // The offset moves the plate but not the member, so the member's full height must still
        // fit inside the shifted plate.
        if (Math.Abs(off) + hh > plan.PlateHeight / 2 + 0.5)
            plan.Problems.Add(Invariant($"plateOffset {off:0.#} moves the end plate off the member: it must cover {hh:0.#} mm above and below the axis."));
        foreach (var p in points)
        {
            // Distance to the nearer plate edge, in plate coordinates (before the offset).
            double toEdge = Math.Min(plan.PlateWidth / 2 - Math.Abs(p.C), plan.PlateHeight / 2 - Math.Abs(p.V));
            // The clearance to the member: outside a tube or I/H outline, or between the web and the flanges.
            double tube = ih && lines.First(l => l.Name == p.Name).Sides
                ? Math.Min(Math.Abs(p.C) - tw / 2, hh - tf - Math.Abs(p.V + off))
                : Math.Max(Math.Abs(p.C) - hw, Math.Abs(p.V + off) - hh);
            plan.Bolts.Add(new HollowSpliceBolt(p.Name, p.k + 1, Math.Round(p.C, 1), Math.Round(p.V + off, 1), plan.G(0, p.V + off, p.C),
                Math.Round(toEdge, 1), Math.Round(tube, 1), p.Group));
            var what = Invariant($"bolt {p.Name} {p.k + 1}");
            // A centre within half a hole of the edge breaks the edge, which is a problem.
            // Anything short of the minimum edge distance is only a warning.
            if (toEdge < plan.Hole / 2)
                plan.Problems.Add(Invariant($"{what} is off the end plate ({toEdge:0.#} mm from its edge): widen the plate or reduce the gauge/pitch."));
            else if (toEdge < plan.MinEdge - 1e-6)
                plan.Warnings.Add(BoltEdgeDistance.Message(what, toEdge, "the end plate's edge", BoltEdgeDistance.Basis(plan.MinEdge, plan.Hole, d), "a larger plate or a smaller gauge/pitch"));
            // Closer than the washer reach is a clash. Within reach plus weld, the washer sits on
            // the weld.
            if (tube < reach - 1e-6)
                plan.Problems.Add(Invariant($"{what} stands {tube:0.#} mm from the member's wall, less than its washer and nut ({reach:0.#} mm): widen the gauge."));
            else if (tube < reach + plan.WeldSize - 1e-6)
                plan.Warnings.Add(Invariant($"{what} stands {tube:0.#} mm from the member's wall: its washer and nut ({reach:0.#} mm) sit over the {plan.WeldSize:0.#} mm weld."));
        }
        foreach (var group in plan.Bolts.GroupBy(b => b.Group))
        {
            bool sides = group.Key == "side bolts";
            // The first bolt is the top one of a side group, or the leftmost (smallest C) of a
            // top/bottom group.
            var first = group.OrderByDescending(b => sides ? b.V : -b.C).First();
            // Side groups are anchored at C = 0 between the lines; top/bottom groups at the member
            // axis (V = off).
            var firstPoint = plan.G(0, sides ? first.V : off, sides ? 0 : first.C);
            var gauge = sides ? sideGauge : tbGauge;
            plan.BoltGroups.Add(new HollowSpliceBoltGroup(group.Key, firstPoint,
                firstPoint + (sides ? -plan.E2 : plan.E3) * 100,
                bolts.PerLine > 1 ? Enumerable.Repeat(pitch, bolts.PerLine - 1).ToList() : [0.0], [gauge],
                group.Select(b => (b.V, b.C)).ToList(), group.Select(b => b.Point).ToList()));
        }
    }

    /// <summary>The haunches on the plate extensions: per member, per side, one at the centre or one in line with each wall.</summary>
    private static void PlanHaunches(HollowSplicePlan plan, HollowSpliceMember a, HollowSpliceSpec spec, HollowSpliceHaunchSpec h,
        double hh, double hw, double wall, string shape)
    {
        var bolted = plan.Bolts.Select(b => b.Line).Distinct().ToList();
        string[] all = ["bottom", "top", "left", "right"];
        // Any other value, including "all", takes all four sides.
        var sides = h.At switch
        {
            "bottom" => ["bottom"],
            "top" => ["top"],
            "topBottom" => ["top", "bottom"],
            "sides" => ["left", "right"],
            "bolted" => all.Where(bolted.Contains).ToArray(),
            "unbolted" => all.Where(s => !bolted.Contains(s)).ToArray(),
            _ => all,
        };
        // "bolted" or "unbolted" can leave no side.
        if (sides.Length == 0)
        {
            plan.Problems.Add($"haunches.at {h.At}: no side of the end plate is {h.At}.");
            return;
        }
        var placement = h.Placement;
        // Wall placement exists only for RHS/SHS. It falls back to the centre unless placement was
        // given explicitly.
        if (shape != "rectangular" && placement == "walls")
        {
            if (h.PlacementGiven)
            {
                plan.Problems.Add($"haunches.placement walls is for RHS/SHS: a {(shape == "round" ? "CHS" : "I/H section")} takes its haunches at the centre.");
                return;
            }
            placement = "centre";
        }
        double off = spec.PlateOffset, back = spec.Gap / 2 + spec.PlateThickness;
        foreach (var (member, sign) in new[] { ("first", -1.0), ("second", 1.0) })
            foreach (var side in sides)
            {
                bool level = side is "top" or "bottom";
                double s = side is "top" or "right" ? 1 : -1;
                // From the member's face out to the plate's edge on this side.
                double face = level ? hh : hw;
                double extension = (level ? plan.PlateHeight / 2 - s * off : plan.PlateWidth / 2) - face;
                double depth = h.Depth ?? extension;
                // Returning here ends haunch planning entirely: no more haunches and no summary
                // check.
                if (extension < 5)
                {
                    plan.Problems.Add(Invariant($"The end plate stands out only {extension:0.#} mm past the member at the {side}: no room for a haunch there (make the plate larger)."));
                    return;
                }
                if (depth > extension + 0.5)
                {
                    plan.Problems.Add(Invariant($"haunches.depth {depth:0.#} is more than the end plate stands out past the member at the {side} ({extension:0.#} mm)."));
                    return;
                }
                double across = level ? hw : hh;
                // Each haunch is centred on a wall: hw 50 and wall 5 give ±47.5.
                var positions = placement == "centre" ? new[] { 0.0 } : [-(across - wall / 2), across - wall / 2];
                foreach (var x in positions)
                {
                    // (along, out from the axis) in the haunch's plane, which stands square to the plate.
                    Vec3 P(double along, double outward) => level
                        ? plan.G(along, s * outward, x)
                        : plan.G(along, x, s * outward);
                    // A triangle: its right angle sits at the member face on the back of the
                    // plate, one leg runs out to depth on the plate, and the other runs Length
                    // along the member.
                    var corners = new List<Vec3> { P(sign * back, face), P(sign * back, face + depth), P(sign * (back + h.Length), face) };
                    var name = $"haunch ({member}, {side}{(placement == "centre" ? string.Empty : x < 0 ? ", wall -" : ", wall +")})";
                    plan.Plates.Add(new HollowSplicePlate(name, "haunch", member, corners, h.Thickness));
                    // A bolt on this side within the haunch's thickness and its washer is in the way.
                    foreach (var bolt in plan.Bolts.Where(b => b.Line == side))
                        if (Math.Abs((level ? bolt.C : bolt.V - off) - x) < h.Thickness / 2 + EndPlateColumnFace.WasherReach(spec.Bolts.Size))
                            plan.Problems.Add(Invariant($"The {name} runs into bolt {bolt.Line} {bolt.Index}: move the bolts or use placement walls/centre."));
                }
            }
        plan.Checks.Add(Invariant($"Haunches PL{h.Thickness:0.#}, {h.Length:0.#} long, at the {string.Join(", ", sides)} ({placement}), welded to the member and its end plate."));
    }

    /// <summary>The member's outline on the joint plane: its half size up (E2) and across (E3).</summary>
    private static (double Up, double Across) Footprint(HollowSpliceMember m, Vec3 d, Vec3 e1, Vec3 e2, Vec3 e3)
    {
        // The section's corners, carried along the member's axis onto the joint plane.
        var up = m.Up.Normalized();
        var side = d.Cross(up).Normalized();
        // Component of a section axis after sliding along the member's axis d onto the joint
        // plane. When d equals E1 this is the plain projection.
        double Reach(Vec3 e, Vec3 axis) => Math.Abs(axis.Dot(e) - d.Dot(e) * axis.Dot(e1) / d.Dot(e1));
        // The half sizes come from the corners of the section's bounding box, half height plus
        // half width.
        return (m.Height / 2 * Reach(e2, up) + m.Width / 2 * Reach(e2, side),
            m.Height / 2 * Reach(e3, up) + m.Width / 2 * Reach(e3, side));
    }

    private static string Shape(HollowSpliceMember m) => GussetPlanner.Classify(m.ProfileType, m.Profile) switch
    {
        "I" => "I",
        "rectangular" => "rectangular",
        "round" => "round",
        _ => "other",
    };

    /// <summary>
    /// Rounds up to the next 5 mm. The 1e-9 keeps exact multiples: 60 stays 60 and 60.2 becomes 65.
    /// </summary>
    private static double Up5(double value) => Math.Ceiling(value / 5 - 1e-9) * 5;

    public static PlannedConnectionGeometry Geometry(HollowSplicePlan plan, double boltSize)
        => new(plan.Plates.Select(p => PlannedGeometryBuilder.Plate(p.Name, p.Corners, p.Thickness)).ToList(),
            plan.BoltGroups.Select(g => PlannedGeometryBuilder.Bolts(g.Name, g.Positions, boltSize)).ToList());

    public static ConnectionSketchInput SketchInput(HollowSplicePlan plan, HollowSpliceMember a, HollowSpliceMember b, HollowSpliceSpec spec)
    {
        ConnectionSketchMember Sketched(HollowSpliceMember m) => new()
        {
            Id = m.Id.ToString(CultureInfo.InvariantCulture), Guid = m.Guid, Role = m.Role, Profile = m.Profile,
            Start = m.Start.ToPoint(), End = m.End.ToPoint(), Up = m.Up.ToPoint(), Height = m.Height, Width = m.Width,
            FlangeThickness = plan.Shape == "I" ? m.FlangeThickness : null, WebThickness = plan.Shape == "I" ? m.WebThickness : null,
            Wall = plan.Shape == "I" ? null : m.Wall, Shape = plan.Shape switch { "I" => "I", "round" => "CHS", _ => "RHS" },
        };
        return new ConnectionSketchInput([Sketched(a), Sketched(b)],
            new ConnectionSketchFrame { Origin = plan.Origin.ToPoint(), Along = plan.E1.ToPoint(), Up = plan.E2.ToPoint(), Side = plan.E3.ToPoint() },
            $"End-plate splice: {a.Profile} (id {a.Id}) to {b.Profile} (id {b.Id})")
        {
            Layout = "hollowSplice",
            Caption = "Planned end-plate splice (dry run): elevation, section A-A at the end plate, plan",
            Notes = [Invariant($"{plan.Bolts.Count} M{spec.Bolts.Size:0.#} bolts; plates {plan.PlateWidth:0.#} x {plan.PlateHeight:0.#} x {spec.PlateThickness:0.#}, {spec.Gap:0.#} apart; the welds are not drawn.")],
        };
    }

    /// <summary>A direction as its global axes, e.g. "global +X-Z" (components of 0.38 or more).</summary>
    public static string Direction(Vec3 v)
    {
        var parts = new List<string>();
        // A component counts only at 0.38 or more: (0.7, 0, -0.7) gives "global +X-Z".
        foreach (var (value, axis) in new[] { (v.X, "X"), (v.Y, "Y"), (v.Z, "Z") })
            if (Math.Abs(value) >= 0.38) parts.Add((value > 0 ? "+" : "-") + axis);
        return "global " + string.Join(string.Empty, parts);
    }

    /// <summary>
    /// Invariant culture keeps decimal points as dots on every locale.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
