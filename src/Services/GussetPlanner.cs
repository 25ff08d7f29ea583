using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// The gusset planner: one brace to one face of an I/H primary, pure geometry, no Tekla. In the plate's
/// own coordinates x runs along the primary's axis (Ey, turned the way the brace leans) from the work
/// point and y out of the primary's axis (Ex, toward the brace); the welded face is y = FaceY. A hollow
/// brace is slotted over the gusset, or slotted for a knife plate lap-bolted to the gusset; an I/H brace
/// takes a knife plate in its web plane bolted between two gussets.
/// </summary>
internal static partial class GussetPlanner
{
    /// <summary>Cosine of 1 degree: a plane within 1 degree of another is taken as the same.</summary>
    private const double CosOne = 0.999848;

    /// <summary>The gap (mm) an edge found in the model keeps past the plate or member it clears.</summary>
    public const double EdgeMargin = 5;

    public static GussetPlan Plan(GussetMember primary, GussetMember brace, GussetConnectionSpec spec)
    {
        var plan = new GussetPlan { Knife = spec.KnifePlate is not null };
        var primaryKind = Classify(primary.ProfileType, primary.Profile);
        var braceKind = Classify(brace.ProfileType, brace.Profile);
        plan.IhBrace = braceKind == "I";
        plan.BraceRound = braceKind == "round";
        if (primaryKind != "I")
            plan.Problems.Add($"The primary ({primary.Profile}) is not an I/H section: the gusset is welded to an I/H flange face or web.");
        if (braceKind is not ("round" or "rectangular" or "I"))
            plan.Problems.Add($"The brace ({brace.Profile}) is neither a hollow section (CHS, RHS, SHS) nor an I/H section.");
        if (plan.IhBrace && spec.KnifePlate is null)
            plan.Problems.Add($"An I/H brace ({brace.Profile}) needs knifePlate: it is bolted through a knife plate between two gussets.");
        if (plan.Problems.Count > 0) return plan;

        // The work point: where the brace's axis passes nearest the primary's axis.
        var a = primary.Along.Normalized();
        var braceEnd = brace.StartFace + brace.Along * brace.Length;
        var along = brace.Along.Normalized();
        var w0 = brace.StartFace - primary.StartFace;
        double ad = a.Dot(along), denominator = 1 - ad * ad;
        if (denominator < 1 - CosOne * CosOne)
        {
            plan.Problems.Add($"The brace ({brace.Profile}) runs along the primary ({primary.Profile}): a gusset needs it to frame in at an angle.");
            return plan;
        }
        double sBrace = (ad * w0.Dot(a) - w0.Dot(along)) / denominator;
        var workPoint = brace.StartFace + along * sBrace;
        bool startNear = (brace.StartFace - workPoint).Length <= (braceEnd - workPoint).Length;
        var d = startNear ? along : -along;
        plan.BraceEnd = startNear ? "start" : "end";
        var n = a.Cross(d).Normalized();

        // The face: a flange face when the brace lies in the plane of the web, the web when square to it.
        bool onFlange = Math.Abs(n.Dot(primary.Side.Normalized())) >= CosOne;
        bool onWeb = Math.Abs(n.Dot(primary.Up.Normalized())) >= CosOne;
        if (!onFlange && !onWeb)
        {
            var off = Math.Acos(Math.Min(1, Math.Max(Math.Abs(n.Dot(primary.Side.Normalized())), Math.Abs(n.Dot(primary.Up.Normalized()))))) * 180 / Math.PI;
            plan.Problems.Add(Invariant($"The brace lies in neither the plane of the {primary.Profile}'s web nor square to it (its plane is {off:0.#} degrees off, at most 1)."));
            return plan;
        }
        plan.Face = onFlange ? "flange" : "web";
        if (spec.Face is "flange" or "web" && spec.Face != plan.Face)
        {
            plan.Problems.Add($"primaryFace {spec.Face}: the brace lies {(onFlange ? "in the plane of the web, so its gusset goes on a flange face" : "square to the web, so its gusset goes on the web")}.");
            return plan;
        }
        var faceAxis = onFlange ? primary.Up.Normalized() : primary.Side.Normalized();
        plan.FaceSign = d.Dot(faceAxis) >= 0 ? 1 : -1;
        plan.Ex = faceAxis * plan.FaceSign;
        plan.Ey = a * (d.Dot(a) >= 0 ? 1 : -1);
        plan.Normal = plan.Ex.Cross(plan.Ey).Normalized();
        plan.BraceDirection = d;
        plan.BraceNormalInPlane = plan.Normal.Cross(d).Normalized();
        double cx = d.Dot(plan.Ey), sy = d.Dot(plan.Ex);
        plan.BraceAngleDegrees = Math.Round(Math.Acos(Math.Min(1, cx)) * 180 / Math.PI, 2);
        plan.WorkPoint = workPoint;
        plan.Origin = workPoint;
        plan.Eccentricity = (workPoint - primary.StartFace).Dot(plan.Normal);
        plan.BraceOffset = plan.Eccentricity;
        if (Math.Abs(plan.Eccentricity) > spec.MaxEccentricity + 1e-9)
            plan.Problems.Add(Invariant($"The brace axis passes {Math.Abs(plan.Eccentricity):0.#} mm off the {primary.Profile}'s axis, more than maxEccentricity {spec.MaxEccentricity:0.#}."));
        if (plan.IhBrace && Math.Abs(n.Dot(brace.Side.Normalized())) < CosOne)
            plan.Problems.Add($"The I/H brace's web ({brace.Profile}) is not in the plane through both axes: its knife plate replaces the web there.");

        // The brace's half sizes: in the plate's plane (across its axis) and out of it.
        double Half(Vec3 dir) => plan.BraceRound ? Math.Max(brace.Depth, brace.Width) / 2
            : Math.Abs(dir.Dot(brace.Up.Normalized())) * brace.Depth / 2 + Math.Abs(dir.Dot(brace.Side.Normalized())) * brace.Width / 2;
        double w = Half(plan.BraceNormalInPlane);
        plan.InPlaneHalf = w;
        plan.OutOfPlaneHalf = Half(plan.Normal);

        // The welded face, and the face the brace end keeps clear of (on the web: the flange tips,
        // unless the brace fits between the flanges).
        double h = primary.Depth, b = primary.Width, tw = primary.WebThickness, tf = primary.FlangeThickness;
        plan.FaceY = onFlange ? h / 2 : spec.FaceAt ?? tw / 2;
        double clearFace = onFlange || spec.FaceAt is not null ? plan.FaceY
            : plan.OutOfPlaneHalf + Math.Abs(plan.Eccentricity) <= h / 2 - tf - 5 ? tw / 2 : b / 2;
        plan.ObstacleY = clearFace;
        plan.NearEndStation = ((startNear ? brace.StartFace : braceEnd) - workPoint).Dot(d);
        plan.FarEndStation = ((startNear ? braceEnd : brace.StartFace) - workPoint).Dot(d);

        double tg = spec.GussetThickness;
        double gussetHalf, tip;
        var knife = spec.KnifePlate;
        if (knife is null)
        {
            // Slotted over the gusset: the brace end's near corner braceEndFromFace from the face (along
            // the brace axis), the gusset in the slot.
            plan.EndStation = (clearFace + w * cx) / sy + spec.BraceEndFromFace;
            plan.SlotLength = spec.SlotLength ?? Math.Ceiling(2 * Math.Max(brace.Depth, brace.Width) / 10 - 1e-9) * 10;
            plan.Penetration = plan.SlotLength - spec.SlotEndClearance;
            plan.SlotThickness = tg + spec.SlotClearance;
            tip = plan.EndStation + plan.Penetration;
            gussetHalf = w + spec.BraceEdgeOffset;
            plan.GussetOffset = plan.Eccentricity;
        }
        else
        {
            var settings = BoltSettings.Resolve(knife.BoltOptions, 2, 100);
            plan.Hole = BoltEdgeDistance.Hole(knife.BoltSize, settings.Tolerance);
            plan.KnifeWidth = knife.Width ?? 2 * w;
            double kw = plan.KnifeWidth / 2;
            // The knife plate starts clear of the face (or at firstBolt less its end distance), then the
            // bolts, the gusset's free edge, the gap to the brace end, and the insertion in the brace.
            plan.KnifeStartStation = knife.FirstBolt is { } firstBolt ? firstBolt - knife.EndDistance
                : (clearFace + spec.BraceEndClearance + kw * cx) / sy;
            for (int i = 0; i < knife.BoltCount; i++)
                plan.BoltStations.Add(plan.KnifeStartStation + knife.EndDistance + i * knife.Pitch);
            var gussetEdge = plan.BoltStations[plan.BoltStations.Count - 1] + knife.GussetEndDistance;
            plan.EndStation = gussetEdge + knife.BraceGap;
            double insertion = knife.Insertion ?? Math.Ceiling(2 * Math.Max(brace.Depth, brace.Width) / 10 - 1e-9) * 10;
            plan.KnifeEndStation = plan.EndStation + insertion;
            plan.SlotLength = insertion + spec.SlotEndClearance;
            plan.Penetration = insertion;
            plan.SlotThickness = knife.Thickness + spec.SlotClearance;
            tip = gussetEdge;
            gussetHalf = (plan.IhBrace ? kw : Math.Max(kw, w)) + spec.BraceEdgeOffset;
            // The gussets lap the knife plate on the brace axis: one gusset beside it, or one either side.
            double side = spec.KnifeSideToward is { } toward && Vec3.From(toward).Dot(plan.Normal) < 0 ? 1 : -1;
            double lap = (tg + knife.Thickness) / 2;
            plan.GussetOffset = plan.Eccentricity + (plan.IhBrace ? -lap : side * lap);
            plan.Gusset2Offset = plan.Eccentricity + lap;
            var rows = plan.IhBrace ? Math.Max(1, knife.Rows) : 1;
            foreach (var s in plan.BoltStations)
                for (int r = 0; r < rows; r++)
                {
                    double across = (r - (rows - 1) / 2.0) * knife.Gauge;
                    plan.BoltPoints.Add(workPoint + d * s + plan.BraceNormalInPlane * across);
                    if (plan.IhBrace) plan.BoltGrid.Add((s, across));
                }
            plan.BoltAxis = plan.Normal;
            foreach (var (s, across) in new[] { (plan.KnifeStartStation, -kw), (plan.KnifeEndStation, -kw), (plan.KnifeEndStation, kw), (plan.KnifeStartStation, kw) })
                plan.KnifeOutline.Add(workPoint + d * s + plan.BraceNormalInPlane * across);
            // The edge distances, against 1.2 x the hole.
            double minimum = BoltEdgeDistance.Minimum(plan.Hole);
            double acrossEdge = kw - (rows - 1) / 2.0 * knife.Gauge;
            plan.MinEdge = new[] { knife.EndDistance, knife.GussetEndDistance, acrossEdge }.Min();
            foreach (var (edge, what) in new[] { (knife.EndDistance, "the knife plate's end (endDistance)"), (knife.GussetEndDistance, "the gusset's free edge (gussetEndDistance)"), (acrossEdge, "the knife plate's side edges") })
                if (edge < minimum - 1e-6)
                    plan.Problems.Add(Invariant($"The bolts are {edge:0.#} mm from {what}, less than 1.2 x the {plan.Hole:0.#} mm hole ({minimum:0.#})."));
            plan.Welds.AddRange(SlotWelds(plan, workPoint, d, w, knife.Thickness, plan.EndStation, plan.KnifeEndStation,
                plan.IhBrace ? "brace flange to knife plate" : "brace to knife plate"));
            plan.Checks.Add(Invariant($"Knife plate PL{Format(knife.Thickness)} x {plan.KnifeWidth:0.#}, {plan.KnifeStartStation:0.#} to {plan.KnifeEndStation:0.#} mm from the work point along the brace ({insertion:0.#} in the brace); ")
                + Invariant($"{knife.BoltCount * rows} M{Format(knife.BoltSize)} bolts at {string.Join(", ", plan.BoltStations.Select(s => s.ToString("0.#", CultureInfo.InvariantCulture)))} mm, the brace end {knife.BraceGap:0.#} mm past the gusset's free edge."));
        }

        plan.FitPoint = workPoint + d * plan.EndStation;
        plan.SlotEndStation = plan.EndStation + plan.SlotLength;
        plan.GussetTopStation = tip;
        plan.SlotWidth = 2 * (w + spec.BeyondSlot);
        foreach (var (s, across) in new[] { (plan.EndStation - spec.BeyondSlot, -1), (plan.SlotEndStation, -1), (plan.SlotEndStation, 1), (plan.EndStation - spec.BeyondSlot, 1) })
            plan.SlotCutter.Add(workPoint + d * s + plan.BraceNormalInPlane * (across * (w + spec.BeyondSlot)));
        if (knife is null)
            plan.Welds.AddRange(SlotWelds(plan, workPoint, d, w, tg, plan.EndStation, tip, "brace to gusset"));

        // The brace end's near corner, against the face it keeps clear of.
        double cornerClear = plan.EndStation * sy - w * cx - clearFace;
        if (knife is not null) cornerClear = plan.KnifeStartStation * sy - plan.KnifeWidth / 2 * cx - clearFace;
        plan.CornerClearance = cornerClear;
        if (cornerClear < -1e-6)
            plan.Problems.Add(Invariant($"The {(knife is null ? "brace end" : "knife plate")} would cut {-cornerClear:0.#} mm into the {primary.Profile}: increase braceEndFromFace{(knife is null ? string.Empty : " or firstBolt")}."));
        else if (cornerClear < spec.BraceEndClearance - 1e-6)
            plan.Warnings.Add(Invariant($"WARNING: the {(knife is null ? "brace end" : "knife plate")} keeps only {cornerClear:0.#} mm from the {primary.Profile} (braceEndClearance {spec.BraceEndClearance:0.#})."));
        if (plan.FarEndStation < plan.SlotEndStation + 50)
            plan.Problems.Add(Invariant($"The brace is too short: it ends {plan.FarEndStation:0.#} mm from the work point, within 50 mm of its slot's end ({plan.SlotEndStation:0.#})."));
        if (plan.NearEndStation > plan.EndStation + 1000)
            plan.Problems.Add(Invariant($"The brace's nearer end is {plan.NearEndStation:0.#} mm from the work point: it does not end at the {primary.Profile}."));

        // The gusset: its base on the face, its sides gussetHalf either side of the brace axis, its
        // free edge square to the brace at tip; clipped square to the primary's axis at gussetEdge.
        var outline = Outline(cx, sy, plan.FaceY, tip, gussetHalf, spec.BaseLength, spec.GussetEdge);
        plan.EdgeX = spec.GussetEdge;
        if (outline.Count < 3 || (spec.GussetEdge is { } edgeAt && Keep(plan) < edgeAt - 1e-6))
        {
            plan.Problems.Add(Invariant($"gussetEdge {spec.GussetEdge:0.#} cuts into the {(knife is null ? "slot" : "bolts")}: the gusset would not hold the brace."));
            return plan;
        }
        if (tip * sy - gussetHalf * cx <= plan.FaceY)
        {
            plan.Problems.Add($"The gusset's free edge would reach into the {primary.Profile}: the brace meets it too steeply for the planned brace end.");
            return plan;
        }
        double offset1 = plan.GussetOffset - plan.Eccentricity;
        foreach (var (x, y) in outline)
        {
            plan.Outline2D.Add((x, y));
            plan.GussetOutline.Add(workPoint + plan.Ey * x + plan.Ex * y + plan.Normal * offset1);
            if (plan.IhBrace) plan.GussetOutline2.Add(workPoint + plan.Ey * x + plan.Ex * y + plan.Normal * (plan.Gusset2Offset - plan.Eccentricity));
        }
        var onFace = outline.Where(p => Math.Abs(p.Y - plan.FaceY) < 1e-6).Select(p => p.X).ToList();
        plan.BaseFromWork = onFace.Min();
        plan.BaseToWork = onFace.Max();
        double station = (workPoint - plan.Normal * plan.Eccentricity - primary.StartFace).Dot(a), turn = plan.Ey.Dot(a);
        plan.BaseFrom = Math.Min(station + turn * plan.BaseFromWork, station + turn * plan.BaseToWork);
        plan.BaseTo = Math.Max(station + turn * plan.BaseFromWork, station + turn * plan.BaseToWork);
        if (plan.BaseFrom < -0.5 || plan.BaseTo > primary.Length + 0.5)
            plan.Problems.Add(Invariant($"The gusset's base ({plan.BaseFrom:0.#} to {plan.BaseTo:0.#} mm along the {primary.Profile}) runs past its end (length {primary.Length:0.#}); give gussetEdge."));

        // The gusset(s) must stand on the face: on the flange, or between the flanges.
        double room = onFlange ? b / 2 : h / 2 - tf;
        foreach (var o in plan.IhBrace ? new[] { plan.GussetOffset, plan.Gusset2Offset } : [plan.GussetOffset])
            if (Math.Abs(o) + tg / 2 > room + 1e-6 && spec.FaceAt is null)
                plan.Problems.Add(Invariant($"The gusset stands {Math.Abs(o):0.#} mm off the {primary.Profile}'s axis: it does not sit {(onFlange ? "on the flange" : "between the flanges")} ({room:0.#} mm either side)."));

        plan.Checks.Insert(0, Invariant($"Work point {Format(workPoint)} (the brace axis {Math.Abs(plan.Eccentricity):0.#} mm off the {primary.Profile}'s axis); the brace's {plan.BraceEnd} meets the {plan.Face} at {plan.BraceAngleDegrees:0.#} degrees to the {primary.Profile}; ")
            + Invariant($"the brace end is cut square {plan.EndStation:0.#} mm from the work point, slotted {plan.SlotLength:0.#} mm ({plan.SlotThickness:0.#} wide); ")
            + Invariant($"the gusset PL{Format(tg)}: {plan.BaseWords(primary.Profile)}{(spec.GussetEdge is { } e ? Invariant($", clipped square at gussetEdge {e:0.#}") : string.Empty)}."));
        return plan;
    }

    /// <summary>
    /// The gusset outline in (x, y): base on the face y, sides parallel to the brace half either side,
    /// free edge square to the brace at station tip; baseLength widens the base about the work point and
    /// gussetEdge keeps x at or past it.
    /// </summary>
    private static List<(double X, double Y)> Outline(double cx, double sy, double face, double tip, double half, double? baseLength, double? edge)
    {
        // Where each side line meets the face, and its corner at the free edge.
        double sPlus = (face - half * cx) / sy, sMinus = (face + half * cx) / sy;
        double xLow = sPlus * cx - half * sy, xHigh = sMinus * cx + half * sy;
        if (baseLength is { } length)
        {
            xLow = Math.Min(xLow, -length / 2);
            xHigh = Math.Max(xHigh, length / 2);
        }
        var polygon = new List<(double U, double V)>
        {
            (xLow, face), (xHigh, face), (tip * cx + half * sy, tip * sy - half * cx), (tip * cx - half * sy, tip * sy + half * cx),
        };
        if (edge is { } at)
        {
            double far = 1e6;
            polygon = GussetSharedPlanner.ClipConvex(polygon, [(at, -far), (far, -far), (far, far), (at, far)]);
        }
        return polygon.Select(p => (p.U, p.V)).ToList();
    }

    /// <summary>Four single-sided welds along the brace's walls where the plate passes them, both faces.</summary>
    private static IEnumerable<GussetWeldPlan> SlotWelds(GussetPlan plan, Vec3 workPoint, Vec3 d, double w, double thickness, double from, double to, string name)
    {
        foreach (var wall in new[] { -1, 1 })
            foreach (var face in new[] { -1, 1 })
            {
                var at = plan.BraceNormalInPlane * (wall * w) + plan.Normal * (face * thickness / 2);
                yield return new GussetWeldPlan($"{name} ({(wall > 0 ? "+" : "-")}side wall, {(face > 0 ? "+" : "-")}face)",
                    workPoint + d * from + at, workPoint + d * to + at,
                    Invariant($"fillet along the {(wall > 0 ? "+" : "-")}side wall, {to - from:0.#} mm, on the plate's {(face > 0 ? "+" : "-")}normal face"));
            }
    }

    /// <summary>
    /// The lowest x along the primary a square gusset edge may take: the slot's near corner (the welds
    /// along the walls start there), or a knife plate's bolt less 1.2 x its hole.
    /// </summary>
    private static double Keep(GussetPlan plan)
        => plan.Knife && plan.BoltPoints.Count > 0
            ? plan.BoltPoints.Min(p => (p - plan.WorkPoint).Dot(plan.Ey)) - BoltEdgeDistance.Minimum(plan.Hole)
            : plan.EndStation * plan.BraceDirection.Dot(plan.Ey) - plan.InPlaneHalf * plan.BraceDirection.Dot(plan.Ex);

    /// <summary>The box around the gusset(s), half a thickness out on every side.</summary>
    public static (Vec3 Lo, Vec3 Hi) OutlineBox(GussetPlan plan, double thickness)
    {
        var points = plan.GussetOutline.Concat(plan.GussetOutline2).ToList();
        if (points.Count == 0) return (plan.WorkPoint, plan.WorkPoint);
        double t = thickness / 2;
        return (new Vec3(points.Min(p => p.X) - t, points.Min(p => p.Y) - t, points.Min(p => p.Z) - t),
            new Vec3(points.Max(p => p.X) + t, points.Max(p => p.Y) + t, points.Max(p => p.Z) + t));
    }

    /// <summary>Whether the gusset edge is still to be found in the model: no gussetEdge given and a plan to place.</summary>
    public static bool NeedsEdgeSearch(GussetPlan plan, GussetConnectionSpec spec)
        => spec.GussetEdge is null && plan.Problems.Count == 0 && plan.GussetOutline.Count > 0;

    /// <summary>
    /// Plans the gusset clear of the plates around it: a plate in the gusset's space behind the brace is
    /// cleared by a square edge EdgeMargin past it (an I/H brace's gussets end AT a plate of the primary's
    /// assembly and are welded to it); a plate that no edge clears is a note.
    /// </summary>
    public static GussetEdgeSearch PlanClearOf(GussetMember primary, GussetMember brace, GussetConnectionSpec spec, IReadOnlyList<GussetObstacle> plates)
    {
        var plan = Plan(primary, brace, spec);
        var search = new GussetEdgeSearch(plan);
        if (plan.Problems.Count > 0 || plan.GussetOutline.Count == 0) return search;
        double limit = Keep(plan);
        double? edge = null;
        var at = new List<GussetObstacle>();
        foreach (var plate in plates)
        {
            var (x, y, o) = Ranges(plan, plate.Min, plate.Max);
            double band = plan.IhBrace ? Math.Abs(plan.Gusset2Offset - plan.GussetOffset) / 2 + spec.GussetThickness : spec.GussetThickness / 2;
            double mid = (plan.IhBrace ? (plan.GussetOffset + plan.Gusset2Offset) / 2 : plan.GussetOffset) - plan.Eccentricity;
            bool inSpace = x.Max > plan.BaseFromWork && x.Min < plan.BaseToWork && y.Max > plan.FaceY + 0.5 && y.Min < plan.Outline2D.Max(p => p.Item2)
                && o.Max > mid - band && o.Min < mid + band;
            if (!inSpace) continue;
            bool weld = plan.IhBrace && plate.OwnAssembly;
            double clear = x.Max + (weld ? 0 : EdgeMargin);
            if (clear > limit)
            {
                search.Notes.Add(Invariant($"{plate.Description} is in the gusset's space and no square edge clears it without cutting into the brace's {(plan.Knife ? "bolts" : "slot")}."));
                continue;
            }
            search.Found.Add(plate.Description);
            if (edge is null || clear > edge) { edge = clear; at.Clear(); }
            if (Math.Abs(clear - edge.Value) < 1e-6) at.Add(plate);
        }
        if (edge is null) return search;
        search.Edge = Math.Round(edge.Value, 1);
        search.Plan = Plan(primary, brace, spec with { GussetEdge = search.Edge });
        search.Plan.Checks.Add(Invariant($"gussetEdge {search.Edge:0.#} mm from the work point, found in the model: the gusset stays clear of ")
            + string.Join("; ", search.Found) + ".");
        foreach (var plate in at.Where(p => plan.IhBrace && p.OwnAssembly)) search.WeldTo.Add(plate);
        return search;
    }

    /// <summary>Whether the plate's box meets the gusset's square edge (within 1 mm) where the gusset is.</summary>
    public static bool EndsAtEdge(GussetPlan plan, GussetConnectionSpec spec, GussetObstacle obstacle)
    {
        if (spec.GussetEdge is not { } edge || plan.Outline2D.Count == 0) return false;
        var (x, y, _) = Ranges(plan, obstacle.Min, obstacle.Max);
        return Math.Abs(x.Max - edge) <= 1 && y.Max > plan.FaceY + 0.5 && y.Min < plan.Outline2D.Max(p => p.Item2);
    }

    /// <summary>
    /// The gussetEdge that keeps the gusset EdgeMargin clear of the members in its way, with the member
    /// that sets it; null with the reason where none does.
    /// </summary>
    public static (double? Edge, string Note) EdgeClearOf(GussetPlan plan, IReadOnlyList<(string Description, OrientedBox? Box)> members)
    {
        double limit = Keep(plan);
        double? edge = null;
        var note = string.Empty;
        foreach (var (description, box) in members)
        {
            if (box is not { } found) return (null, description + " could not be measured");
            double reach = PlateBoxOverlap.Extent(found, plan.WorkPoint, plan.Ey).Max + EdgeMargin;
            if (reach > limit) return (null, Invariant($"{description} reaches {reach - EdgeMargin:0.#} mm along the primary from the work point, into the brace's {(plan.Knife ? "bolts" : "slot")}"));
            if (edge is null || reach > edge) (edge, note) = (Math.Round(reach, 1), description);
        }
        return edge is null ? (null, "no member was measured in the way") : (edge, note);
    }

    /// <summary>
    /// A plate of the primary's assembly closing its flange tips on the brace's side, which the gussets of
    /// a web joint stand on: its outer face's distance from the axis and the plate; null where none is.
    /// </summary>
    public static (double? Face, GussetObstacle? Plate) FaceFrom(GussetPlan plan, GussetMember primary, GussetConnectionSpec spec, IReadOnlyList<GussetObstacle> plates)
    {
        double tips = primary.Width / 2;
        foreach (var plate in plates.Where(p => p.OwnAssembly))
        {
            var (x, y, o) = Ranges(plan, plate.Min, plate.Max);
            double mid = (plan.GussetOffset + plan.Gusset2Offset) / 2 - plan.Eccentricity;
            if (y.Min >= tips - 2 && y.Min <= tips + 2 && x.Min <= plan.BaseFromWork + 1 && x.Max >= plan.BaseToWork - 1
                && o.Min <= mid - Math.Abs(plan.Gusset2Offset - plan.GussetOffset) / 2 && o.Max >= mid + Math.Abs(plan.Gusset2Offset - plan.GussetOffset) / 2)
                return (Math.Round(y.Max, 1), plate);
        }
        return (null, null);
    }

    /// <summary>A global box's ranges in the plate's coordinates: along the primary (x), out of its axis (y) and across the plate (o).</summary>
    private static ((double Min, double Max) X, (double Min, double Max) Y, (double Min, double Max) O) Ranges(GussetPlan plan, Vec3 lo, Vec3 hi)
    {
        var corners = new[] { lo.X, hi.X }.SelectMany(x => new[] { lo.Y, hi.Y }.SelectMany(y => new[] { lo.Z, hi.Z }.Select(z => new Vec3(x, y, z) - plan.WorkPoint))).ToList();
        (double, double) On(Vec3 axis) => (corners.Min(c => c.Dot(axis)), corners.Max(c => c.Dot(axis)));
        return (On(plan.Ey), On(plan.Ex), On(plan.Normal));
    }

    private static string Invariant(params FormattableString[] parts) => string.Concat(parts.Select(p => p.ToString(CultureInfo.InvariantCulture)));
}

internal static partial class GussetSharedPlanner
{
    /// <summary>
    /// One gusset (two for I/H braces) shared by 2 to 4 braces at one node: each brace planned alone,
    /// then one plate, the convex hull of their outlines, on one face and in one plane.
    /// </summary>
    public static GussetSharedPlan Plan(GussetMember primary, IReadOnlyList<GussetMember> braces, GussetConnectionSpec spec)
    {
        var shared = new GussetSharedPlan();
        for (int i = 0; i < braces.Count; i++)
        {
            var plan = GussetPlanner.Plan(primary, braces[i], spec);
            shared.Plans.Add(plan);
            var label = $"brace {i + 1} ({braces[i].Profile}): ";
            shared.Checks.AddRange(plan.Checks.Select(c => label + c));
            shared.Warnings.AddRange(plan.Warnings.Select(w => label + w));
            shared.Problems.AddRange(plan.Problems.Select(p => label + p));
        }
        if (shared.Problems.Count > 0) return shared;
        var lead = shared.Plans[0];
        for (int i = 1; i < shared.Plans.Count; i++)
        {
            var plan = shared.Plans[i];
            if (plan.Face != lead.Face || Math.Abs(plan.Normal.Dot(lead.Normal)) < CosOne || plan.Ex.Dot(lead.Ex) < CosOne)
                shared.Problems.Add($"brace {i + 1} ({braces[i].Profile}) is not on the face and in the plane of brace 1: a shared gusset takes braces in one plane on one face.");
            else if (Math.Abs((plan.WorkPoint - lead.WorkPoint).Dot(lead.Normal) + (lead.IhBrace ? 0 : (plan.GussetOffset - plan.Eccentricity) * plan.Normal.Dot(lead.Normal) - (lead.GussetOffset - lead.Eccentricity))) > 1)
                shared.Problems.Add($"brace {i + 1} ({braces[i].Profile}) is off the plane of brace 1's gusset by more than 1 mm.");
            else if (plan.IhBrace != lead.IhBrace)
                shared.Problems.Add($"brace {i + 1} ({braces[i].Profile}) and brace 1 are not both I/H or both hollow sections.");
        }
        if (shared.Problems.Count > 0) return shared;

        // The hull in brace 1's plate coordinates; the base runs on the face.
        List<(double U, double V)> points = shared.Plans.SelectMany(p => p.GussetOutline)
            .Select(v => ((v - lead.WorkPoint).Dot(lead.Ey), (v - lead.WorkPoint).Dot(lead.Ex))).ToList();
        var hull = Hull(points);
        double offset1 = lead.GussetOffset - lead.Eccentricity, offset2 = lead.Gusset2Offset - lead.Eccentricity;
        foreach (var (u, v) in hull)
        {
            shared.Outline.Add(lead.WorkPoint + lead.Ey * u + lead.Ex * v + lead.Normal * offset1);
            if (lead.IhBrace) shared.Outline2.Add(lead.WorkPoint + lead.Ey * u + lead.Ex * v + lead.Normal * offset2);
        }
        var onFace = hull.Where(p => Math.Abs(p.V - lead.FaceY) < 1e-6).Select(p => p.U).ToList();
        shared.BaseFromWork = onFace.Count > 0 ? onFace.Min() : 0;
        shared.BaseToWork = onFace.Count > 0 ? onFace.Max() : 0;
        double station = (lead.WorkPoint - lead.Normal * lead.Eccentricity - primary.StartFace).Dot(primary.Along.Normalized()), turn = lead.Ey.Dot(primary.Along.Normalized());
        shared.BaseFrom = Math.Min(station + turn * shared.BaseFromWork, station + turn * shared.BaseToWork);
        shared.BaseTo = Math.Max(station + turn * shared.BaseFromWork, station + turn * shared.BaseToWork);
        shared.Checks.Insert(0, string.Format(CultureInfo.InvariantCulture,
            "Shared gusset PL{0} on the {1} of the {2} for {3} braces: the hull of their gussets, base {4:0.#} mm on the face, {5:0.#} to {6:0.#} mm from brace 1's work point ({7:0.#} to {8:0.#} from the {2}'s start).",
            GussetPlanner.Format(spec.GussetThickness), lead.Face, primary.Profile, braces.Count, shared.BaseToWork - shared.BaseFromWork,
            shared.BaseFromWork, shared.BaseToWork, shared.BaseFrom, shared.BaseTo));
        return shared;
    }

    private const double CosOne = 0.999848;

    /// <summary>The convex hull (counter-clockwise, monotone chain).</summary>
    private static List<(double U, double V)> Hull(List<(double U, double V)> points)
    {
        var sorted = points.Distinct().OrderBy(p => p.U).ThenBy(p => p.V).ToList();
        if (sorted.Count < 3) return sorted;
        double Cross((double U, double V) o, (double U, double V) a, (double U, double V) b) => (a.U - o.U) * (b.V - o.V) - (a.V - o.V) * (b.U - o.U);
        var hull = new List<(double U, double V)>();
        foreach (var pass in new[] { sorted, Enumerable.Reverse(sorted).ToList() })
        {
            int start = hull.Count;
            foreach (var p in pass)
            {
                while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }
}
