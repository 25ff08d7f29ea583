using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>One lap plate of a crossing: a rectangle lying on one face of the bracing plane, in model
/// coordinates. <c>Face</c> is +1 or -1: the side of the plane, along its normal, the plate lies on.</summary>
internal sealed record GussetLapPlate(string Name, IReadOnlyList<Vec3> Outline, int Face);

/// <summary>One half of a crossing, planned: where it meets the continuous brace, how it is fitted, and
/// its lap plates.</summary>
internal sealed class GussetCrossingHalf
{
    public string Profile { get; set; } = string.Empty;

    public string BraceEnd { get; set; } = string.Empty;

    /// <summary>Where the half's axis meets the continuous brace's axis.</summary>
    public Vec3 Crossing { get; set; }

    /// <summary>The half's axis from the crossing to its free end: in the bracing plane, off the
    /// continuous by <see cref="AngleDegrees"/>.</summary>
    public Vec3 Direction { get; set; }

    /// <summary>Across the half, in the bracing plane.</summary>
    public Vec3 InPlane { get; set; }

    /// <summary>The bracing plane's normal: every lap plate lies flat on it.</summary>
    public Vec3 Normal { get; set; }

    /// <summary>Degrees off the continuous brace's axis.</summary>
    public double AngleDegrees { get; set; }

    /// <summary>Which side of the continuous brace the half lies on, across the bracing plane: +1 or -1.</summary>
    public int Side { get; set; }

    /// <summary>The coordinate system to fit this half in. Origin: the crossing, moved across the
    /// continuous brace to its side wall and the fitted gap (crossing.gap) beyond it, toward the half.</summary>
    public Vec3 FitOrigin { get; set; }

    /// <summary>... its x axis: the continuous brace's axis.</summary>
    public Vec3 FitAxisX { get; set; }

    /// <summary>... its y axis: the bracing plane's normal.</summary>
    public Vec3 FitAxisY { get; set; }

    /// <summary>How far, along the half's axis from the crossing, its fitted end sits.</summary>
    public double FitStation { get; set; }

    /// <summary>Along the half's axis from the crossing to its near end (negative = the half runs
    /// through the continuous brace) and to its far end.</summary>
    public double NearEndStation { get; set; }

    public double FarEndStation { get; set; }

    /// <summary>Along the half's axis from the crossing to the near/far edge of the lap plates.</summary>
    public double PlateFrom { get; set; }

    public double PlateTo { get; set; }

    /// <summary>Half the width of each lap plate across the half, and how far the plates lap the half past
    /// its fitted end, at their short and long edge.</summary>
    public double PlateHalfWidth { get; set; }

    public double ShortLap { get; set; }

    public double LongLap { get; set; }

    /// <summary>Each lap plate bears this much on the continuous brace, and on the half (square
    /// millimetres of contact).</summary>
    public double AreaOnContinuous { get; set; }

    public double AreaOnHalf { get; set; }

    /// <summary>Two rectangles, one on each face of the bracing plane.</summary>
    public List<GussetLapPlate> Plates { get; } = new();
}

/// <summary>What a crossing of two braces is, worked out (the X counterpart of
/// <see cref="GussetPlan"/>). Nothing is modelled or saved.</summary>
internal sealed class GussetCrossingPlan
{
    /// <summary>The bracing plane's normal.</summary>
    public Vec3 Normal { get; set; }

    public List<GussetCrossingHalf> Halves { get; } = new();

    public List<string> Checks { get; } = new();

    public List<string> Warnings { get; } = new();

    public List<string> Problems { get; } = new();
}

/// <summary>Plans a CROSSING — a continuous brace with one or more braces ending at its side walls —
/// into lap plates; pure geometry, no Tekla.</summary>
/// <remarks>
/// Both the continuous brace and the halves must be rectangular hollow sections whose faces lie in the
/// bracing plane. Each half is fitted the gap from the continuous brace's side wall and joined by two
/// lap plates, one on each face of the bracing plane, shop welded all round to the half and site welded
/// all round to the continuous brace.
/// </remarks>
internal static class GussetCrossingPlanner
{
    /// <summary>Default gap between the continuous brace's side wall and a half's fitted end
    /// (crossing.gap in the contract).</summary>
    public const double DefaultGap = 10;

    /// <summary>Default setback of a lap plate's long edges inside the half's walls
    /// (crossing.edgeInset in the contract).</summary>
    public const double DefaultEdgeInset = 10;

    /// <summary>Clearance that sets where the lap plates start, near the continuous brace's axis.</summary>
    public const double AxisClearance = 5;

    /// <summary>A half must run at least this many degrees off the continuous brace's axis.</summary>
    public const double MinAngleDegrees = 15;

    /// <summary>A half must run at least this much past the far edge of its lap plates.</summary>
    public const double MinBeyondPlate = 100;

    /// <summary>
    /// Cosine of 1 degree. Unit vectors whose |dot| reaches this are within 1 degree of parallel.
    /// </summary>
    private const double CosOne = 0.999848; // 1 degree

    /// <summary>The default lap length (crossing.lapLength in the contract): the half's full width across
    /// the bracing plane, rounded up to tens.</summary>
    public static double DefaultLapLength(double halfInPlaneWidth) => System.Math.Ceiling(halfInPlaneWidth / 10 - 1e-9) * 10;

    /// <summary><paramref name="continuous"/> is the brace that runs through; <paramref name="halves"/> are
    /// the rectangular hollow braces ending at it (1 to 4).</summary>
    public static GussetCrossingPlan Plan(GussetMember continuous, IReadOnlyList<GussetMember> halves, GussetConnectionSpec spec)
    {
        GussetCrossingPlan plan = new();
        GussetCrossingSpec crossing = spec.Crossing ?? new GussetCrossingSpec(DefaultGap, null, DefaultEdgeInset);
        string type = GussetPlanner.Classify(continuous.ProfileType, continuous.Profile);
        if (type != "rectangular")
        {
            plan.Problems.Add(type == "round"
                ? $"The continuous brace ({continuous.Profile}) is round: the lap plates of this crossing need flat faces, so it covers RHS/SHS braces only."
                : $"The primary of a crossing is the CONTINUOUS hollow brace; the {continuous.Profile} is not a rectangular hollow section (RHS/SHS).");
        }
        if (halves.Count < 1 || halves.Count > 4)
        {
            plan.Problems.Add($"A crossing takes 1 to {4} halves ({halves.Count} given).");
        }
        if (crossing.EdgeInset < spec.WeldSize)
        {
            plan.Problems.Add(Invariant($"crossing.edgeInset {crossing.EdgeInset:0.#} is less than weldSize {spec.WeldSize:0.#}: the fillet along the lap plate's edge needs that much face beside it."));
        }
        // Stops before any geometry when the inputs are unusable.
        if (plan.Problems.Count > 0) return plan;

        Vec3 a = continuous.Along.Normalized();
        for (int r = 0; r < halves.Count; r++)
        {
            GussetCrossingHalf? half = PlanHalf(continuous, a, halves[r], r, spec, crossing, plan);
            if (half != null) plan.Halves.Add(half);
        }
        // Every null half added a problem, so from here on at least one half exists and Halves[0]
        // is valid.
        if (plan.Problems.Count > 0) return plan;

        plan.Normal = plan.Halves[0].Normal;
        for (int r = 1; r < plan.Halves.Count; r++)
        {
            // Both normals come from cross products whose sign depends on brace direction, so only
            // |dot| is compared.
            if (System.Math.Abs(plan.Halves[r].Normal.Dot(plan.Normal)) < CosOne)
            {
                double angle = System.Math.Acos(System.Math.Min(1, System.Math.Abs(plan.Halves[r].Normal.Dot(plan.Normal)))) * (180 / System.Math.PI);
                plan.Problems.Add(Invariant($"{Label(r, halves[r])} is not in the plane of half 1 (the planes are {angle:0.#} degrees apart, at most 1)."));
            }
        }

        // Compare the halves' plates in the bracing plane: along the continuous brace and across it.
        Vec3 line = plan.Normal.Cross(a).Normalized();
        Vec3 origin = plan.Halves[0].Crossing;
        System.Func<Vec3, (double U, double V)> coords = p => ((p - origin).Dot(a), (p - origin).Dot(line));
        for (int r = 0; r < plan.Halves.Count; r++)
        {
            for (int s = r + 1; s < plan.Halves.Count; s++)
            {
                // Only the +normal plate is compared. The −normal plate has the same outline in
                // these coordinates, just offset along the normal.
                List<(double U, double V)> p = plan.Halves[r].Plates[0].Outline.Select(coords).ToList();
                List<(double U, double V)> q = plan.Halves[s].Plates[0].Outline.Select(coords).ToList();
                double overlap = GussetSharedPlanner.Area(GussetSharedPlanner.ClipConvex(p, q));
                // An overlap up to 1 mm² is treated as touching and allowed.
                if (overlap > 1)
                {
                    plan.Problems.Add(Invariant($"The lap plates of {Label(r, halves[r])} and {Label(s, halves[s])} would overlap ({overlap / 100:0.#} cm2): both halves end on the same side of the ",
                        $"continuous brace. Shorten crossing.lapLength, or join them some other way."));
                }
            }
        }
        if (plan.Problems.Count == 0)
        {
            // Inserted at the front, so the summary comes before the per-half checks.
            plan.Checks.Insert(0, Invariant($"X crossing: the {continuous.Profile} runs through; {plan.Halves.Count} half/halves end at its side walls, each fitted {crossing.Gap:0.#} mm from the wall and ",
                $"joined by 2 lap plates PL{GussetPlanner.Format(spec.GussetThickness)} (one on each face of the bracing plane), shop welded all round to the half and site ",
                $"welded all round to the {continuous.Profile} (fillet {spec.WeldSize:0.#})."));
        }
        return plan;
    }

    private static GussetCrossingHalf? PlanHalf(GussetMember continuous, Vec3 a, GussetMember brace, int index, GussetConnectionSpec spec, GussetCrossingSpec crossing, GussetCrossingPlan plan)
    {
        string whom = Label(index, brace);
        if (GussetPlanner.Classify(brace.ProfileType, brace.Profile) != "rectangular")
        {
            plan.Problems.Add(whom + " is not a rectangular hollow section: the lap plates need flat faces (RHS/SHS only).");
            return null;
        }
        Vec3 d = brace.Along.Normalized();
        Vec3 sine = a.Cross(d); // its length = sin(angle) to the continuous brace
        double sin = sine.Length;
        // Compares sines rather than angles: the length of a × d is the sine of the angle between
        // the two unit axes.
        if (sin < System.Math.Sin(MinAngleDegrees * System.Math.PI / 180.0))
        {
            plan.Problems.Add(Invariant($"{whom} runs at {System.Math.Asin(System.Math.Min(1, sin)) * 180 / System.Math.PI:0.#} degrees to the {continuous.Profile} (at least {MinAngleDegrees:0} for a crossing)."));
            return null;
        }
        Vec3 n = sine.Normalized();
        if (!FacesInPlane(continuous, n, out double hv, out double wc, out double turnC))
        {
            plan.Problems.Add(Invariant($"The continuous brace ({continuous.Profile}) is turned {turnC:0.#} degrees about its axis from the bracing plane: its faces are not parallel to the plane, so the lap plates cannot lie flat on them."));
            return null;
        }
        if (!FacesInPlane(brace, n, out double hh, out double wh, out double turn))
        {
            plan.Problems.Add(Invariant($"{whom} is turned {turn:0.#} degrees about its axis from the bracing plane: its faces are not parallel to the plane, so the lap plates cannot lie flat on them."));
            return null;
        }
        Vec3 m0 = n.Cross(a).Normalized();

        Vec3 k = brace.Start - continuous.Start;
        double sideOff = k.Dot(n);
        // The half's two out-of-plane faces, at sideOff ± hh, must match the continuous brace's
        // faces at ±hv to within 1 mm. Both the offset and the depth are tested this way.
        double outer = sideOff + hh - hv, inner = sideOff - hh + hv;
        if (System.Math.Abs(outer) > 1 || System.Math.Abs(inner) > 1)
        {
            plan.Problems.Add(Invariant($"{whom}: its faces out of the bracing plane are {sideOff + hh:0.#} and {sideOff - hh:0.#} mm from the {continuous.Profile}'s axis, the continuous brace's ",
                $"{hv:0.#} and {-hv:0.#}: lap plates need both faces flush within 1 mm (off by {outer:0.#} and {inner:0.#}). Model the half to the same plane and depth."));
            return null;
        }
        // Solves for the point on the half's axis that lies on the continuous brace's axis line in
        // the bracing plane, where the offset along m0 is zero. d·m0 cannot be zero here, because
        // the angle check above has already required at least 15 degrees.
        double tcr = -k.Dot(m0) / d.Dot(m0);
        Vec3 pt = brace.Start + d * tcr;
        Vec3 e0 = brace.Start, e1 = brace.Start + d * brace.Length;
        // The end nearer the crossing is the one that gets fitted. Direction always points from
        // the crossing toward the far end.
        bool nearStart = (e0 - pt).Length <= (e1 - pt).Length;
        Vec3 dvec = nearStart ? d : -d;
        // Side is +1 when the half leaves the crossing toward +m0, and −1 otherwise.
        int side = dvec.Dot(m0) >= 0 ? 1 : -1;
        // h is sin and g is cos of the half's angle to the continuous brace. For example, at 30
        // degrees h = 0.5 and g ≈ 0.866.
        double h = System.Math.Abs(dvec.Dot(m0)), g = System.Math.Abs(dvec.Dot(a));
        Vec3 m = n.Cross(dvec).Normalized(); // across the half, in the bracing plane
        double gap = crossing.Gap;
        // The plate's half-width is the half's in-plane half-width less the inset. The check below
        // requires a plate at least 40 wide.
        double edge = wh - crossing.EdgeInset;
        if (edge < 20)
        {
            plan.Problems.Add(Invariant($"{whom}: crossing.edgeInset {crossing.EdgeInset:0.#} leaves a lap plate only ", $"{2 * edge:0.#} mm wide on the {2 * wh:0.#} mm half (at least 40)."));
            return null;
        }
        double lap = crossing.LapLength ?? DefaultLapLength(2 * wh);
        // Dividing an offset across the continuous brace by h turns it into a distance along the
        // half's axis. With wc = 50, gap = 10 and h = 0.5, u0 = 120. uHalf adds the skew of the
        // half's end across its width (wh·g), so it reaches the end's farther corner.
        double u0 = (wc + gap) / h, uHalf = (wc + gap + wh * g) / h;
        // The plate's edge at +edge reaches the fitted end latest, at (wc + gap + edge·g)/h. The
        // plate laps lap beyond that corner, so its short edge laps exactly lap.
        double uLap = (wc + gap + edge * g) / h + lap;                      // the plate's far edge, along the half's axis from the crossing
        // The near edge starts just past the continuous brace's axis, offset so that its corner at
        // -edge still clears the axis by AxisClearance.
        double uTail = (AxisClearance + edge * g) / h;
        Vec3 nearEnd = (nearStart ? e0 : e1) - pt;
        double near = nearEnd.Dot(dvec);
        double far = ((nearStart ? e1 : e0) - pt).Dot(dvec);

        GussetCrossingHalf half = new()
        {
            Profile = brace.Profile,
            BraceEnd = nearStart ? "start" : "end",
            Crossing = pt,
            Direction = dvec,
            InPlane = m,
            Normal = n,
            AngleDegrees = System.Math.Round(System.Math.Asin(System.Math.Min(1, h)) * 180 / System.Math.PI, 2),
            Side = side,
            FitOrigin = pt + m0 * (side * (wc + gap)),
            FitAxisX = a, FitAxisY = n,
            FitStation = u0,
            NearEndStation = near, FarEndStation = far,
            PlateFrom = uTail, PlateTo = uLap, PlateHalfWidth = edge, ShortLap = lap,
            LongLap = lap + 2 * edge * g / h
        };

        // A half may reach back past the crossing by up to this much, across the brace's
        // half-width and its own skew plus 50, before it counts as running through.
        double reach = (wc + wh * g) / h + 50;                                    // 50 of margin
        if (near < -reach)
        {
            plan.Problems.Add(Invariant($"{whom} runs through the {continuous.Profile} ({-near:0.#} mm past the crossing): split it there first (obdedor_split_members), then pass the two halves."));
            return null;
        }
        // A nearer end more than 1000 past the fitted end is taken to mean the half does not end
        // at this crossing.
        if (near > uHalf + 1000)
        {
            plan.Problems.Add(Invariant($"{whom}'s nearer end is {near:0.#} mm from the crossing with the {continuous.Profile}: it does not end there. Check which member is which."));
            return null;
        }
        // Past the plate's far edge the half must run at least MinBeyondPlate.
        if (far < uLap + MinBeyondPlate)
        {
            plan.Problems.Add(Invariant($"{whom} is too short: it ends {far:0.#} mm from the crossing, less than the lap plates ({uLap:0.#}) + ", $"{MinBeyondPlate:0} mm."));
            return null;
        }
        double t = spec.GussetThickness;
        (double U, double V) c0 = (uTail, -edge), c1 = (uLap, -edge), c2 = (uLap, edge), c3 = (uTail, edge);
        // The plate's mid-thickness sits t/2 outside the half's face at ±hh, so each plate lies
        // flat on one face.
        Vec3 ToMine((double U, double V) q, int faceSign) => pt + dvec * q.U + m * q.V + n * (faceSign * (hh + t / 2));
        foreach (int faceSign in new[] { +1, -1 })
        {
            List<Vec3> rectangle = new() { ToMine(c0, faceSign), ToMine(c1, faceSign), ToMine(c2, faceSign), ToMine(c3, faceSign) };
            half.Plates.Add(new GussetLapPlate($"lap plate {index + 1}{(faceSign > 0 ? "a" : "b")} ({(faceSign > 0 ? "+" : "-")}normal face)",
                rectangle, faceSign));
        }
        // Measures the plate's corners along the continuous brace, allowing 0.5 mm either side of
        // its ends.
        List<double> along = half.Plates[0].Outline.Select(p => (p - continuous.Start).Dot(a)).ToList();
        if (along.Min() < -0.5 || along.Max() > continuous.Length + 0.5)
        {
            double end = (pt - continuous.Start).Dot(a);
            plan.Problems.Add(Invariant($"The {continuous.Profile} ends {System.Math.Min(end, continuous.Length - end):0.#} mm from the crossing, inside the lap plates of {whom} (they reach ",
                $"{System.Math.Max(-along.Min(), along.Max() - continuous.Length):0.#} mm past it): the primary must be the brace that runs through. If both braces are split here ",
                $"(four halves), join two halves in line with obdedor_combine_members first; a crossing of four halves is not built."));
            return null;
        }
        List<(double U, double V)> rect = new(){ c0, c1, c2, c3 };
        // chest keeps the part of the plate within wc of the continuous brace's axis, which is
        // over the brace. wall keeps the part beyond wc + gap, which is over the half. The gap
        // strip counts toward neither area.
        List<(double U, double V)> chest = ClipBy(rect, p => wc - off(p)), wall = ClipBy(rect, p => off(p) - (wc + gap));
        half.AreaOnContinuous = GussetSharedPlanner.Area(chest.Select(p => (p.U, p.V)).ToList());
        half.AreaOnHalf = GussetSharedPlanner.Area(wall.Select(p => (p.U, p.V)).ToList());
        // A contact below 1 mm² counts as none. The plate must bear on both members.
        if (half.AreaOnContinuous < 1 || half.AreaOnHalf < 1)
        {
            plan.Problems.Add(whom + ": the lap plate does not lie on both members; check the gap and lapLength.");
            return null;
        }
        plan.Checks.Add(Invariant($"{whom}: {half.AngleDegrees:0.#} degrees to the {continuous.Profile}, its {half.BraceEnd} fitted parallel to the side wall {crossing.Gap:0.#} mm from it ",
            $"(on its axis {u0:0.#} mm from the crossing at {GussetPlanner.Format(pt)}); 2 lap plates PL{GussetPlanner.Format(t)} x {2 * edge:0.#} x {uLap - uTail:0.#}, ",
            $"from {uTail:0.#} to {uLap:0.#} mm along the half, lapping it {lap:0.#} to {half.LongLap:0.#} mm past its fitted end and the {continuous.Profile} ",
            $"{half.AreaOnContinuous / 100:0.#} cm2 ({half.AreaOnHalf / 100:0.#} cm2 on the half), {crossing.EdgeInset:0.#} mm inside the walls."));
        return half;

        // How far a point of the plate lies off the continuous brace's axis, toward the half.
        double off(System.ValueTuple<double, double> p) => ((dvec * p.Item1 + m * p.Item2).Dot(m0) * side);
    }

    /// <summary>
    /// Clips a convex polygon to the half-plane f ≥ 0. Each edge that changes sign adds its
    /// linearly interpolated crossing point. If every vertex has f &lt; 0, the result is empty.
    /// </summary>
    private static List<(double U, double V)> ClipBy(IReadOnlyList<(double U, double V)> polygon, System.Func<(double U, double V), double> f)
    {
        List<(double U, double V)> kept = new();
        for (int j = 0; j < polygon.Count; j++)
        {
            (double U, double V) cur = polygon[j], prev = polygon[(j + polygon.Count - 1) % polygon.Count];
            double fc = f(cur), fp = f(prev);
            if ((fc >= 0) != (fp >= 0))
            {
                double s = fp / (fp - fc);
                kept.Add((prev.U + (cur.U - prev.U) * s, prev.V + (cur.V - prev.V) * s));
            }
            if (fc >= 0) kept.Add(cur);
        }
        return kept;
    }

    private static bool FacesInPlane(GussetMember member, Vec3 n, out double outOf, out double inPlane, out double turn)
    {
        // Whichever local axis, Up or Side, is closer to the plane normal decides which dimension
        // is the depth out of the plane and which is the half-width in it.
        double u = System.Math.Abs(member.Up.Normalized().Dot(n)), s = System.Math.Abs(member.Side.Normalized().Dot(n));
        outOf = u >= s ? member.Height / 2 : member.Width / 2;
        inPlane = u >= s ? member.Width / 2 : member.Height / 2;
        turn = System.Math.Acos(System.Math.Min(1, System.Math.Max(u, s))) * (180 / System.Math.PI);
        // Passes only when that axis is within 1 degree of the normal, so the faces are parallel
        // to the plane.
        return System.Math.Max(u, s) >= CosOne;
    }

    private static string Label(int index, GussetMember half) => $"half {index + 1} ({half.Profile})";

    /// <summary>
    /// Formats every part with the invariant culture, so numbers always use a decimal point
    /// whatever the machine's locale.
    /// </summary>
    private static string Invariant(params System.FormattableString[] parts)
        => string.Concat(parts.Select(p => p.ToString(CultureInfo.InvariantCulture)));
}

/// <summary>
/// The shared gusset's plane geometry: polygon areas and the overlap of two convex outlines, in the
/// plate's own (u, v) millimetres; its planner (Plan) is in GussetPlanner.cs.
/// </summary>
internal static partial class GussetSharedPlanner
{
    /// <summary>The area of a simple polygon (mm²), whichever way round its corners run.</summary>
    public static double Area(IReadOnlyList<(double U, double V)> polygon) => System.Math.Abs(SignedArea(polygon));

    /// <summary>
    /// The part of <paramref name="subject"/> inside the convex <paramref name="clip"/> (Sutherland–Hodgman);
    /// empty where they do not overlap.
    /// </summary>
    public static List<(double U, double V)> ClipConvex(IReadOnlyList<(double U, double V)> subject, IReadOnlyList<(double U, double V)> clip)
    {
        var output = subject.ToList();
        if (clip.Count < 3) return new List<(double U, double V)>();
        // Inside is left of each edge for a counter-clockwise clip, right of it for a clockwise one.
        double turn = SignedArea(clip) >= 0 ? 1 : -1;
        for (int i = 0; i < clip.Count && output.Count > 0; i++)
        {
            var a = clip[i];
            var b = clip[(i + 1) % clip.Count];
            double Side((double U, double V) p) => turn * ((b.U - a.U) * (p.V - a.V) - (b.V - a.V) * (p.U - a.U));
            var input = output;
            output = new List<(double U, double V)>();
            for (int k = 0; k < input.Count; k++)
            {
                var p = input[k];
                var q = input[(k + 1) % input.Count];
                double sp = Side(p), sq = Side(q);
                if (sp >= 0) output.Add(p);
                if (sp >= 0 != sq >= 0)
                {
                    double t = sp / (sp - sq);
                    output.Add((p.U + t * (q.U - p.U), p.V + t * (q.V - p.V)));
                }
            }
        }
        return output;
    }

    private static double SignedArea(IReadOnlyList<(double U, double V)> polygon)
    {
        double twice = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Count];
            twice += p.U * q.V - q.U * p.V;
        }
        return twice / 2;
    }
}
