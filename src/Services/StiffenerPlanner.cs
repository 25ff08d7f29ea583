/*
 * Checks a stiffener-plate request and, if it passes, turns each station and side into a plate
 * outline and weld edges. Plan collects problems, which refuse the plan, and checks, which are
 * warnings and summary lines. When any problem is found it returns no plates, but still fills in
 * the derived clip, height and width. Otherwise LocalOutline and LocalWeldEdges build (Z, X)
 * points in the section frame, and frame.At places each one at the station's distance along the
 * member.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// Plans where stiffener plates are placed along a member, between its flanges. This is pure
/// geometry and validation, with no model access.
/// </summary>
internal static class StiffenerPlanner
{
    /// <summary>
    /// Plate thickness range in mm, checked inclusively in Plan; the thickness also sets the least
    /// distance from the member ends and between stations.
    /// </summary>
    public const double MinThickness = 3;
    public const double MaxThickness = 60;

    /// <summary>The gap between the plate's outer edge and the flange tip.</summary>
    public const double DefaultEdgeClearance = 5;
    public const double MaxEdgeClearance = 100;

    /// <summary>Added to the root radius to give the default clip of the web-side corners.</summary>
    public const double DefaultClipOverRadius = 5;

    /// <summary>The most stations in one call.</summary>
    public const int MaxStations = 20;

    public const double DefaultTolerance = 50;
    public const double MaxTolerance = 1000;
    public const double MaxWeldSize = 30;

    /// <summary>The least plate width left between the web face and the plate's outer edge.</summary>
    public const double MinOutstand = 10;

    /// <summary>
    /// Plan matches sides against this array with Array.IndexOf, so only these exact,
    /// case-sensitive strings pass.
    /// </summary>
    public static readonly string[] Sides = ["both", "left", "right"];
    public static readonly string[] Flanges = ["both", "top", "bottom"];
    public static readonly string[] WeldModes = ["edges", "plain"];

    /// <summary>
    /// The default clip of the two web-side corners: the section's root radius (0 when unknown)
    /// plus <see cref="DefaultClipOverRadius"/>.
    /// </summary>
    public static double DefaultClip(double? rootRadius) => Math.Max(0, rootRadius ?? 0) + DefaultClipOverRadius;

    /// <summary>
    /// The plate outline in the section's local frame, as (Z, X) points: Z runs between the flange
    /// inner faces, X across from the web face to the plate's outer edge, on the side given by
    /// <paramref name="sideSign"/> (+/-1). A positive <paramref name="clip"/> cuts the two web-side
    /// corners at 45 degrees; 0 gives a rectangle.
    /// </summary>
    public static IReadOnlyList<(double Z, double X)> LocalOutline(StiffenerSection s, double clip, double edgeClearance, double sideSign)
    {
        // Example: width 150, web 8, height 300, flange 10, edgeClearance 5 gives the web face at
        // X 4, the outer edge at X 70 and the flange inner faces at Z ±140.
        double sourceWeb = s.WebThickness / 2;
        double sourceFlange = s.Width / 2 - edgeClearance;
        double flangeTip = s.Height / 2 - s.FlangeThickness;
        double webBottom = -flangeTip;

        // A zero or negative clip gives the four-corner rectangle; Plan refuses negative clips
        // before reaching here.
        if (clip <= 0)
        {
            return
            [
                (flangeTip, sideSign * sourceFlange),
                (webBottom, sideSign * sourceFlange),
                (webBottom, sideSign * sourceWeb),
                (flangeTip, sideSign * sourceWeb),
            ];
        }

        // The six points go round the plate with both web-side corners cut; with clip 10 in the
        // example above they become (-140, 14), (-130, 4), (130, 4) and (140, 14).
        return
        [
            (flangeTip, sideSign * sourceFlange),
            (webBottom, sideSign * sourceFlange),
            (webBottom, sideSign * (sourceWeb + clip)),
            (webBottom + clip, sideSign * sourceWeb),
            (flangeTip - clip, sideSign * sourceWeb),
            (flangeTip, sideSign * (sourceWeb + clip)),
        ];
    }

    /// <summary>
    /// The welded edges of the plate in the section's local frame: along the web and along the top
    /// and bottom flanges. The clipped corner edges are not welded.
    /// </summary>
    public static IReadOnlyList<(string Where, (double Z, double X) From, (double Z, double X) To)> LocalWeldEdges(StiffenerSection s, double clip, double edgeClearance, double sideSign)
    {
        // Same dimensions as LocalOutline, so each weld edge lies on an outline edge.
        double sourceWeb = s.WebThickness / 2;
        double sourceFlange = s.Width / 2 - edgeClearance;
        double flangeTip = s.Height / 2 - s.FlangeThickness;
        double webBottom = -flangeTip;

        // The web weld stops where the clips begin, and the flange welds start after them; with
        // clip 0 all three meet at the web-side corners.
        return
        [
            ("web", (webBottom + clip, sideSign * sourceWeb), (flangeTip - clip, sideSign * sourceWeb)),
            ("top flange", (flangeTip, sideSign * (sourceWeb + clip)), (flangeTip, sideSign * sourceFlange)),
            ("bottom flange", (webBottom, sideSign * (sourceWeb + clip)), (webBottom, sideSign * sourceFlange)),
        ];
    }

    /// <summary>
    /// Runs every check and gathers all problems instead of stopping at the first, then builds
    /// plates only if none were found.
    /// </summary>
    public static StiffenerPlan Plan(StiffenerFrame frame, StiffenerSection section, IReadOnlyList<StiffenerStation> stations, double thickness, string sides, double? clip, double edgeClearance)
    {
        // Problems refuse the plan; checks hold warnings and summary lines and are returned in
        // both cases.
        var problems = new List<string>();
        var checks = new List<string>();

        if (thickness is < MinThickness or > MaxThickness)
        {
            problems.Add(Invariant($"thickness {thickness:0.#} must be between {MinThickness} and {MaxThickness} mm."));
        }

        // Plate width is outstand less clearance: an outstand of 71 with clearance 5 gives 66.
        double sourceFlangeBound = section.Outstand - edgeClearance;

        // A negative clearance is reported alone, without the outstand message.
        if (edgeClearance < 0)
        {
            problems.Add("edgeClearance must be 0 or more.");
        }
        else if (sourceFlangeBound < MinOutstand)
        {
            problems.Add(Invariant($"edgeClearance {edgeClearance:0.#} leaves {sourceFlangeBound:0.#} mm of outstand between the web face and the flange tip ({section.Outstand:0.#} mm); at least {MinOutstand} mm is needed."));
        }

        double sourceHeight = section.ClearDepth;

        if (sourceHeight <= 0)
        {
            problems.Add(Invariant($"the section has no clear depth between its flanges (height {section.Height:0.#}, flange {section.FlangeThickness:0.#})."));
        }

        // Greatest clip allowed: a third of the smaller of plate width and height, with negatives
        // taken as 0. Width 66 and height 280 give 22.
        double refusedClip = Math.Min(Math.Max(0, sourceFlangeBound), Math.Max(0, sourceHeight)) / 3;
        // An explicit clip is used as given and checked below. The default is capped, so root
        // radius 12 gives 17, which is under 22 and used unchanged.
        double planarClip = clip ?? Math.Min(DefaultClip(section.RootRadius), refusedClip);

        // The 1e-9 margin keeps rounding error from raising the cap warning when the default
        // equals the cap.
        if (clip is null && DefaultClip(section.RootRadius) > refusedClip + 1e-9)
        {
            checks.Add(Invariant($"WARNING: the default clip (root radius + {DefaultClipOverRadius} = {DefaultClip(section.RootRadius):0.#}) was capped to {refusedClip:0.#}, a third of the plate's width or height; the plate's web-side corners may enter the fillet."));
        }

        if (planarClip < 0)
        {
            problems.Add("clip must be 0 or more.");
        }
        else if (planarClip > refusedClip + 1e-9)
        {
            problems.Add(Invariant($"clip {planarClip:0.#} is more than a third of the plate's {sourceFlangeBound:0.#} mm width (outstand (b - tw)/2 = {section.Outstand:0.#} less edgeClearance) or of its {sourceHeight:0.#} mm height (max {refusedClip:0.#})."));
        }
        else if (clip is not null && section.RootRadius is { } rootToClear && planarClip < rootToClear)
        {
            checks.Add(Invariant($"WARNING: clip {planarClip:0.#} is less than the root radius {rootToClear:0.#}: the plate's web-side corners enter the fillet."));
        }

        if (Array.IndexOf(Sides, sides) < 0)
        {
            problems.Add($"sides must be one of {string.Join(", ", Sides)}.");
        }

        // An empty list and more than MaxStations entries are both refused.
        if (stations.Count == 0 || stations.Count > MaxStations)
        {
            problems.Add($"at needs 1 to {MaxStations} stations.");
        }

        foreach (StiffenerStation station in stations)
        {
            if (double.IsNaN(station.Along) || double.IsInfinity(station.Along))
            {
                problems.Add($"at[{station.Index}] ({station.Source}): the station is not a finite number.");
            }
            else if (station.Along < thickness || station.Along > frame.Length - thickness)
            {
                problems.Add(Invariant($"at[{station.Index}] ({station.Source}): station {station.Along:0.#} mm along the member is within {thickness:0.#} mm (the plate thickness) of its {(station.Along < thickness ? "start" : "end")} (length {frame.Length:0.#})."));
            }
        }

        // Every pair is compared, so a station too close to two others is reported twice.
        for (int i = 0; i < stations.Count; i++)
        {
            for (int j = i + 1; j < stations.Count; j++)
            {
                double apart = Math.Abs(stations[i].Along - stations[j].Along);

                if (apart < thickness)
                {
                    problems.Add(Invariant($"at[{stations[i].Index}] and at[{stations[j].Index}] are {apart:0.#} mm apart along the member, less than the plate thickness {thickness:0.#}: the plates would overlap."));
                }
            }
        }

        // The derived values are returned even when refused, so they are still available with the
        // problems.
        if (problems.Count > 0)
        {
            return new StiffenerPlan(Array.Empty<PlannedStiffenerPlate>(), problems, checks, planarClip, sourceHeight, sourceFlangeBound);
        }

        // sides has already been checked, so the default arm stands for "both", left first.
        double[] sideSigns = sides switch
        {
            "left" => [-1],
            "right" => [1],
            _ => [-1, 1],
        };

        List<PlannedStiffenerPlate> planned = [];

        // Plates come out ordered by distance along the member, left then right at each station.
        foreach (StiffenerStation station in stations.OrderBy(s => s.Along))
        {
            foreach (double sideSign in sideSigns)
            {
                IReadOnlyList<(double Z, double X)> outline = LocalOutline(section, planarClip, edgeClearance, sideSign);
                // The corners keep the outline's point order.
                List<Vec3> corners = outline.Select(p => frame.At(station.Along, p.Z, p.X)).ToList();
                List<PlannedStiffenerWeld> welds = LocalWeldEdges(section, planarClip, edgeClearance, sideSign).Select(w => new PlannedStiffenerWeld(w.Where, frame.At(station.Along, w.From.Z, w.From.X), frame.At(station.Along, w.To.Z, w.To.X))).ToList();

                // The side label follows the sign: +1 is right, -1 is left.
                planned.Add(new PlannedStiffenerPlate(station.Index, station.Along, sideSign > 0 ? "right" : "left", sideSign, outline, corners, welds));
            }
        }

        string clipText = planarClip > 0
            ? Invariant($"its two web-side corners are clipped {planarClip:0.#} mm at 45 degrees (root radius {section.RootRadius?.ToString("0.#", CultureInfo.InvariantCulture) ?? "unknown"}).")
            : "its corners are not clipped (clip 0).";
        // Summary of plate size: height between the flange inner faces, width from the web face to
        // short of the flange tip, and thickness.
        checks.Add(Invariant($"Each stiffener is {sourceHeight:0.#} high (between the flange inner faces, up +/-{sourceHeight / 2:0.#}) x {sourceFlangeBound:0.#} wide (from the web face at side {section.WebThickness / 2:0.#} to {edgeClearance:0.#} mm short of the flange tip at side {section.Width / 2 - edgeClearance:0.#}) x {thickness:0.#} thick; ") + clipText);
        // The plate count is stations times sides, for example 3 stations on both sides give 6.
        checks.Add(Invariant($"{planned.Count} plate(s): {stations.Count} station(s) x {sideSigns.Length} side(s) ({sides}); the plate's mid-plane is at the station, square to the member axis."));

        return new StiffenerPlan(planned, problems, checks, planarClip, sourceHeight, sourceFlangeBound);
    }

    /// <summary>
    /// Formats with invariant culture so decimal points in messages do not depend on the machine's
    /// locale.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// A planned stiffener-plate set: the validated plates (one per station per side), or why planning was
/// refused.
/// </summary>
internal sealed record StiffenerPlan(
    IReadOnlyList<PlannedStiffenerPlate> Plates,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Checks,
    double Clip,
    double PlateHeight,
    double PlateWidth);
