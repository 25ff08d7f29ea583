using System.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Tekla.Structures;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>One planned cope cut: a closed cutter rectangle in the member's centreline plane, swept
/// across the flange by <c>CutterThickness</c>, with the corner id to round, the expected removed
/// section area and volume drop, and a station on the member to check the result at.</summary>
internal sealed record CopeCutPlan(
        string Flange, double Depth, double Length, double Radius,
        IReadOnlyList<Vec3> CutterOutline,
        int RoundedCorner, double CutterThickness,
        double ExpectedAreaMm2, double ExpectedVolumeDropMm3,
        Vec3 FlangeDirection, double StationFromEnd, Vec3 StationPoint,
        double ExpectedFaceUp, string Description);

internal sealed class CopeMemberPlan
{
    public List<CopeCutPlan> Cuts { get; } = [];
    public List<string> Checks { get; } = [];
    public List<string> Warnings { get; } = [];
    public List<string> Problems { get; } = [];
    public string TopDirection { get; set; } = string.Empty;
}

internal static class CopePlanner
{
    // Overrun of the cutter past the member's end (mm).
    public const double Overrun = 20.0;
    // Margin of the cutter past the flange's outer face and past the flange width on each side (mm).
    public const double SideMargin = 20.0;

    public static CopeMemberPlan Plan(CopeMemberSection m, string flange, double depth, double length, double radius)
    {
        var plan = new CopeMemberPlan { TopDirection = DirectionText(m.Up) };
        double H = m.Height, tf = m.FlangeThickness, r = m.RootRadius;
        string label = m.Profile;

        if (depth < tf)
        {
            plan.Problems.Add(FormattableString.Invariant(
                $"depth {depth:0.###} is less than the {label}'s flange thickness ({tf:0.###} mm): the cut would only notch the flange, not cope it. A cope depth is measured from the flange's OUTER face; give at least {tf:0.#}."));
        }
        else if (depth < tf + r - 1e-9)
        {
            plan.Warnings.Add(FormattableString.Invariant(
                $"WARNING: depth {depth:0.###} is less than the {label}'s flange thickness plus root radius ({tf:0.###} + {r:0.###} = {tf + r:0.###} mm): part of the root fillet stays under the cope edge."));
        }

        if (depth >= H - tf)
        {
            plan.Problems.Add(FormattableString.Invariant(
                $"depth {depth:0.###} reaches the {label}'s opposite flange (height {H:0.###} - flange {tf:0.###} mm)."));
        }

        // When both flanges are coped, the copes must leave at least 1 mm of section between them.
        if (flange == "both" && 2 * depth >= H - 1.0)
        {
            plan.Problems.Add(FormattableString.Invariant(
                $"the copes ({depth:0.#} + {depth:0.#}) would remove the {label}'s whole {H:0.#} mm depth at its end."));
        }

        if (length >= m.Length - 1.0)
        {
            plan.Problems.Add(FormattableString.Invariant(
                $"length {length:0.###} is not shorter than the {label} itself ({m.Length:0.#} mm as built)."));
        }

        // Each cope edge has to leave room for the corner radius, so the radius is capped at half
        // the smaller of depth and length.
        if (radius > Math.Min(depth, length) / 2.0 + 1e-9)
        {
            plan.Problems.Add(FormattableString.Invariant(
                $"radius {radius:0.###} is larger than half the smaller of depth and length ({Math.Min(depth, length) / 2.0:0.###} mm)."));
        }

        if (radius > 0)
        {
            plan.Warnings.Add(
                "The rounded corner is a ROUNDING chamfer (x = radius) on the temporary cutter's corner; that this gives the cope a fillet of that radius is NOT verified live: check it in Tekla.");
        }

        // Any problem stops the planning, so Cuts stays empty whenever Problems is non-empty.
        if (plan.Problems.Count > 0)
        {
            return plan;
        }

        string[] flanges = flange == "both" ? ["top", "bottom"] : [flange];
        foreach (string f in flanges)
        {
            plan.Cuts.Add(PlanCut(m, f, depth, length, radius));
        }

        plan.Checks.Add(FormattableString.Invariant(
            $"\"top\" on this {label} is {plan.TopDirection} (the profile's up direction); \"bottom\" is the opposite."));
        return plan;
    }

    /// <summary>One flange's closed rectangle, entirely in the centreline plane: x along the member axis
    /// (0 at the as-built end, <paramref name="length"/> at the cut), y along the profile's up direction.</summary>
    private static CopeCutPlan PlanCut(CopeMemberSection m, string flange, double depth, double length, double radius)
    {
        double h2 = m.Height / 2.0;
        // The cutter reaches from past the flange's outer face to <paramref name="depth"/> below it.
        IReadOnlyList<(double X, double Y)> local;
        int chamferId;
        double flangeY;
        if (flange == "top")
        {
            // flangeY is the cope edge measured from the member's centreline. For example, H = 300
            // and depth = 40 gives 110 on the top flange and -110 on the bottom.
            flangeY = h2 - depth;
            local =
            [
                (-Overrun, h2 + SideMargin),
                (length, h2 + SideMargin),
                (length, flangeY),
                (-Overrun, flangeY),
            ];
            // The chamfer goes on corner index 2, which is (length, flangeY), the inner corner at
            // the cut. In the bottom outline that corner is index 1, so the index is chosen per
            // flange.
            chamferId = 2;
        }
        else
        {
            flangeY = -h2 + depth;
            local =
            [
                (-Overrun, flangeY),
                (length, flangeY),
                (length, -h2 - SideMargin),
                (-Overrun, -h2 - SideMargin),
            ];
            chamferId = 1;
        }

        // The local (x, y) points map into the model through the member's end centre, its axis
        // into the member, and the profile's up direction.
        var outline = local.Select(p => m.EndCentre + (m.Into * p.X) + (m.Up * p.Y)).ToList();
        double removed = RemovedArea(m, depth);
        double corner = radius;
        // The volume drop is the full section area times the length, minus the corner material
        // that rounding leaves in place, (1 - pi/4)*r*r. That corner sits in the flange (full
        // width) when the depth does not exceed tf, and in the web otherwise.
        double deltaVolume = (removed * length) - ((1.0 - (Math.PI / 4.0)) * radius * radius * (depth <= m.FlangeThickness ? m.Width : m.WebThickness));
        // The check station sits halfway along the straight part of the cope, clear of the rounded
        // corner. For example, length 150 and radius 10 gives 70 mm from the end.
        double stationFromEnd = (length - radius) / 2.0;
        Vec3 faceUp = flange == "top" ? m.Up : -m.Up;
        string description =
            FormattableString.Invariant($"{(flange == "top" ? "Top" : "Bottom")} cope on the {m.Profile}: {depth:0.#} deep (from the flange's outer face, {DirectionText(faceUp)}) x {length:0.#} long from its as-built end, ") +
            (corner > 0
                ? FormattableString.Invariant($"corner rounded r {corner:0.#} (unverified mapping).")
                : "square corner.");
        return new CopeCutPlan(
            flange, depth, length, radius,
            outline,
            chamferId, Math.Ceiling(m.Width + (2 * SideMargin)),
            Math.Round(removed, 1), Math.Round(deltaVolume, 0),
            faceUp, Math.Round(stationFromEnd, 3), m.EndCentre + (m.Into * stationFromEnd),
            flangeY, description);
    }

    /// <summary>Profile-section area removed by one cope (mm²), depth measured from the flange's outer
    /// face: the full flange width down to <c>min(depth, tf)</c>, then, once <c>depth > tf</c>, the web
    /// thickness below the flange plus the root fillets' share.</summary>
    public static double RemovedArea(CopeMemberSection m, double depth)
    {
        double w = m.Width, tf = m.FlangeThickness, tw = m.WebThickness, r = m.RootRadius;
        double flangePart = w * Math.Min(depth, tf);
        double webPart = depth > tf ? tw * (depth - tf) : 0.0;
        // Root fillets on both sides of the web add (2 - pi/2)*r*r in total when the depth reaches
        // tf + r, and they scale linearly before that. For example, r = 10 and depth = tf + 5
        // gives 0.4292*100*0.5, about 21.5 mm².
        double fillet = r > 0 && depth > tf ? (2.0 - (Math.PI / 2.0)) * r * r * Math.Min(1.0, (depth - tf) / r) : 0.0;
        return flangePart + webPart + fillet;
    }

    public static string DirectionText(Vec3 v)
    {
        foreach ((double c, string name) in new[] { (v.X, "X"), (v.Y, "Y"), (v.Z, "Z") })
        {
            // An axis counts as aligned when its component is at least 0.9998, which is about 1.1
            // degrees off. Any other direction is printed in full.
            if (Math.Abs(c) >= 0.9998)
            {
                return "global " + (c > 0 ? "+" : "-") + name;
            }
        }
        return FormattableString.Invariant($"global ({v.X:0.###}, {v.Y:0.###}, {v.Z:0.###})");
    }
}
