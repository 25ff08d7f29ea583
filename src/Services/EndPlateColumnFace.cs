using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// A named plate rectangle in the column-web frame. <paramref name="UMin"/>/<paramref name="UMax"/>
/// are the across-column limits; <paramref name="ZMin"/>/<paramref name="ZMax"/> are the along-beam limits.
/// </summary>
internal readonly record struct WebPlate(string Name, double UMin, double UMax, double ZMin, double ZMax);

/// <summary>
/// Checks for an end plate bolted to a column: which face it bears on, whether it fits on the
/// column web between the root fillets, and whether bolts through the web meet plates on the
/// other web face.
/// </summary>
internal static class EndPlateColumnFace
{
    public const string Flange = "flange";
    public const string Web = "web";
    public const string Skew = "skew";
    /// <summary>Clearance in mm kept on each side between the end plate or beam and the column's fillets.</summary>
    public const double WebClearance = 5.0;

    /// <summary>
    /// square is the threshold a direction component must reach. The up component is tested first,
    /// so a direction at or past square on both axes is classed as flange. The sign gives the face
    /// side, and a component of exactly 0 can only reach square when square is 0 or less, which
    /// then gives -1.
    /// </summary>
    public static EndPlateFace Classify(double alongUp, double alongSide, double square)
    {
        if (Math.Abs(alongUp) >= square) return new EndPlateFace(Flange, alongUp > 0 ? +1 : -1);
        if (Math.Abs(alongSide) >= square) return new EndPlateFace(Web, alongSide > 0 ? +1 : -1);
        return new EndPlateFace(Skew, 0);
    }

    public static string Name(string kind, int sign) =>
        kind switch
        {
            Flange => sign > 0 ? "column flange (+up side)" : "column flange (-up side)",
            Web => sign > 0 ? "column web (+side face)" : "column web (-side face)",
            _ => string.Empty,
        };

    public const string SameHoles = "same";   // both joints' holes coincide and form one bolt group

    public const string ClearHoles = "clear"; // no hole of one joint is near a hole of the other

    public const string Clash = "clash";      // holes are near each other but do not coincide

    // -------------------------------------------------- web depth and end-plate width

    /// <summary>Depth of column web between its flanges, fillet to fillet.</summary>
    public static double ClearDepth(double height, double flangeThickness, double rootRadius) =>
        height - 2.0 * flangeThickness - 2.0 * rootRadius;

    /// <param name="r">Root radius; 0 or less leaves the web unrounded.</param>
    /// <param name="x">Distance out from the web face.</param>
    public static double FilletReach(double r, double x) =>
        r <= 0.0 || x >= r ? 0.0 : r - Math.Sqrt(r * r - (r - Math.Max(0.0, x)) * (r - Math.Max(0.0, x)));

    /// <summary>
    /// Rounds down to whole mm after taking WebClearance off both sides and twice the lateral
    /// offset, since the fillet limits the side nearer the beam web. The 1e-6 stops a value such as
    /// 199.9999999 from dropping to 199. Example: clear 200, lateral 10 gives floor(200 - 10 - 20)
    /// = 170. A negative result becomes 0.
    /// </summary>
    public static double LargestWidth(double clear, double lateral) =>
        Math.Max(0.0, Math.Floor(clear - 2.0 * WebClearance - 2.0 * Math.Abs(lateral) + 1e-6));

    // -------------------------------------------------- the web joint's width check

    /// <summary>
    /// <see cref="CheckWebWithEdge"/> without a channel's far flange edge.
    /// </summary>
    public static WebFit CheckWeb(string columnProfile, double height, double flangeThickness,
        double? rootRadius, double lateral, double plateWidth, bool widthFromWebPlateWidth,
        string beamProfile, double beamWidth, double plateThickness, double boltGauge, double boltSize) =>
        CheckWebWithEdge(columnProfile, height, flangeThickness, rootRadius, lateral, plateWidth, widthFromWebPlateWidth,
            beamProfile, beamWidth, plateThickness, boltGauge, boltSize, null);

    /// <summary>
    /// Whether an end plate fits between the column's web fillets and the beam between its flanges
    /// in an end-plate connection to a column web: <see cref="WebFit.Problems"/> are errors,
    /// <see cref="WebFit.Notes"/> are notes; empty <see cref="WebFit.Problems"/> is a pass, in which
    /// case <see cref="WebFit.Notes"/> holds the pass note and any advice. <paramref name="lateral"/>
    /// is the beam web's offset from the column centre and <paramref name="beamProfile"/>/<paramref name="beamWidth"/>
    /// the beam's profile and width; the clearances are <see cref="WebClearance"/> on each side.
    /// When <paramref name="beamFarEdge"/> is given, the flange check uses that edge's distance from
    /// the column centre instead of the beam width.
    /// </summary>
    public static WebFit CheckWebWithEdge(string columnProfile, double height, double flangeThickness,
        double? rootRadius, double lateral, double plateWidth, bool widthFromWebPlateWidth,
        string beamProfile, double beamWidth, double plateThickness, double boltGauge, double boltSize,
        double? beamFarEdge)
    {
        // A missing or non-positive root radius is taken as 0. The check then runs on the flanges
        // alone, and a note below asks for a manual fillet check.
        double root = rootRadius is > 0 ? rootRadius.Value : 0.0;
        double clear = ClearDepth(height, flangeThickness, root);
        double width = LargestWidth(clear, lateral);
        // Offsets of 0.5 mm or less are treated as centred and left out of the messages.
        string off = Math.Abs(lateral) > 0.5 ? I($", the beam web {lateral:0.#} mm off the column centre,") : string.Empty;
        string at = I($"{columnProfile} clear web depth {clear:0.#} mm ({height:0.#} - 2 x {flangeThickness:0.#} flange - 2 x {root:0.#} root radius)");
        var problems = new List<string>();
        var notes = new List<string>();

        // This tests the raw argument, so a radius of 0 given on purpose also gets the note.
        if (rootRadius is not > 0)
            notes.Add($"The {columnProfile} root radius was not read from the catalog; taken as 0, so check that the end plate clears the root fillets.");
        if (plateWidth > width + 1e-6)
            problems.Add(I($"the {plateWidth:0.#} wide end plate does not fit on the column web: {at}; with {WebClearance:0.#} mm clearance each side{off} ")
                          + I($"the widest end plate that fits is {width:0.#} mm. ")
                          + (widthFromWebPlateWidth
                              ? I($"Give webPlateWidth {width:0.#} or less, or sidePlate instead (the end plate bolted to a plate across the flange tips, outside them).")
                              : I($"Pass webPlateWidth (at most {width:0.#}) for web joints, or sidePlate to bolt the end plate to a plate across the flange tips; the plate is never narrowed by itself.")));

        // The beam flanges are tested at the end plate's outer face. That face sits plateThickness
        // out from the web, where the fillet reaches less far into the clear depth than at the
        // root. So fit is never less than clear and equals height - 2tf once plateThickness is at
        // least the root radius.
        double fit = height - 2.0 * flangeThickness - 2.0 * FilletReach(root, plateThickness);
        double between = Math.Max(0.0, fit - 2.0 * WebClearance - 2.0 * Math.Abs(lateral));
        if (beamFarEdge is { } edge)
        {
            // A channel sits on one side of the column centre, so its farthest flange edge is
            // checked against half of fit less one clearance, not against the full width. The
            // lateral offset is already part of the edge distance.
            if (edge > fit / 2.0 - WebClearance + 1e-6)
                problems.Add(I($"the channel {beamProfile} ({beamWidth:0.#} wide, its farthest flange edge {edge:0.#} mm from the column centre) does not fit between the {columnProfile} flanges: ")
                              + I($"{fit / 2.0 - WebClearance:0.#} mm each side of the column centre at the end plate outer face, with {WebClearance:0.#} mm clearance. ")
                              + "Use sidePlate: the end plate then sits outside the flanges.");
        }
        else if (beamWidth > between + 1e-6)
            problems.Add(I($"the beam {beamProfile} flanges ({beamWidth:0.#} wide) do not fit between the {columnProfile} flanges: {fit:0.#} mm clear ")
                          + I($"at the end plate outer face, {between:0.#} mm with {WebClearance:0.#} mm clearance each side{off.TrimEnd(',')}. ")
                          + "Cope or narrow the beam flanges first (this tool does not), or use sidePlate: the end plate then sits outside the flanges.");

        // The outer bolts' washers and nuts reach 0.95d past the bolt centre.
        double reachFromCentre = Math.Abs(lateral) + boltGauge / 2.0 + 0.95 * boltSize;
        // This advice is added only when there are no errors. A failing check reports its problems
        // without extra notes, so Notes is empty on a failure.
        if (problems.Count == 0 && reachFromCentre > clear / 2.0 + 1e-6)
            notes.Add(I($"The washers and nuts of the outer bolts reach {reachFromCentre:0.#} mm from the column centre, past the {clear / 2.0:0.#} mm to the root ")
                          + "fillets on the far side of the web: check that they seat; a smaller boltGauge helps.");
        if (problems.Count == 0)
            notes.Add(I($"Web joint: the {plateWidth:0.#} wide end plate fits the {at} (widest that fits: {width:0.#} mm, {WebClearance:0.#} mm clearance each side)."));
        return new WebFit(clear, width, between, problems, notes);
    }

    // -------------------------------------------------- back-to-back holes share one group

    private const double SameHoleTol = 1.0;
    private const double ShareSpanFactor = 2.2;

    public static string CompareHoles(IReadOnlyList<WebHole> a, IReadOnlyList<WebHole> b, double holeDiameter)
    {
        // Same holes needs equal, nonzero counts and a match within 1 mm in both directions. Two
        // empty lists never count as the same group, and with an empty list there is nothing near,
        // so the result is clear.
        bool same = a.Count > 0 && a.Count == b.Count
            && a.All(p => b.Any(q => Dist(p, q) < SameHoleTol)) && b.All(q => a.Any(p => Dist(p, q) < SameHoleTol));
        if (same) return SameHoles;
        // Holes that are closer than 2.2 hole diameters but not matched within 1 mm count as a
        // clash. Example: with 22 mm holes, any pair nearer than 48.4 mm clashes.
        bool close = a.Any(p => b.Any(q => Dist(p, q) < ShareSpanFactor * holeDiameter));
        return close ? Clash : ClearHoles;
    }

    /// <summary>How far a bolt's washer and nut reach past its centre line, per mm of bolt size.</summary>
    private const double WasherFactor = 0.95;

    public static double WasherReach(double boltSize) => WasherFactor * boltSize;

    /// <summary>
    /// The holes whose bolts, with <paramref name="reach"/> added on every side, stand inside the plate.
    /// </summary>
    public static List<WebHole> HolesUnder(IReadOnlyList<WebHole> holes, WebPlate plate, double reach) =>
        holes.Where(h => h.U > plate.UMin - reach + 1e-6 && h.U < plate.UMax + reach - 1e-6
            && h.Z > plate.ZMin - reach + 1e-6 && h.Z < plate.ZMax + reach - 1e-6).ToList();

    /// <summary>
    /// The problem when bolts through the column web come out inside <paramref name="plate"/>, or
    /// null when none do. The bolt's reach is the standard washer and nut (0.95d);
    /// <paramref name="zBase"/> and <paramref name="zScale"/> map z to the reported frame, and
    /// <paramref name="boltsOf"/> names the joint whose bolts these are.
    /// </summary>
    public static string? BoltsUnderPlate(IReadOnlyList<WebHole> holes, WebPlate plate, double boltSize,
        string boltsOf, string face, double zBase, double zScale = 1.0)
    {
        double reach = WasherReach(boltSize);
        var under = HolesUnder(holes, plate, reach);
        if (under.Count == 0) return null;
        var one = under[0];
        // zScale may be negative, which flips the frame. Min and Max below keep the reported range
        // in order either way.
        double top = zBase + zScale * plate.ZMin, root = zBase + zScale * plate.ZMax;
        return I($"{under.Count} of the {holes.Count} bolt(s) of {boltsOf} through the column web come out {face} inside {plate.Name} ")
             + I($"(U {plate.UMin:0.#} to {plate.UMax:0.#} across the column, z {Math.Min(top, root):0.#} to {Math.Max(top, root):0.#}, plus {reach:0.#} mm for the washer and nut), ")
             + I($"e.g. the bolt at U {one.U:0.#}, z {zBase + zScale * one.Z:0.#}: its shank and nut would stand in that plate. ")
             + "Line the two up (same level, rows and gauge) so they share one bolt group, or move one clear of the other.";
    }

    /// <summary>
    /// The washer-and-nut problems of the plates on the other web face; none when
    /// <paramref name="boltsExist"/> is true.
    /// </summary>
    public static List<string> FarFacePlateProblems(IReadOnlyList<WebHole> holes,
        IReadOnlyList<WebPlate> plates, double boltSize, bool boltsExist,
        double zBase, double zScale = 1.0)
    {
        var problems = new List<string>();
        // When bolts already exist they pass through both joints' plates, so no far-face problem
        // is reported.
        if (boltsExist) return problems;
        foreach (var plate in plates)
        {
            string? note = BoltsUnderPlate(holes, plate, boltSize, "this joint", "on the other web face", zBase, zScale);
            if (note is not null) problems.Add(note);
        }
        return problems;
    }

    /// <summary>The note that the other web face's metal of a back-to-back joint was not checked.</summary>
    public static string FarFaceSharedNote(int plates) =>
        I($"Back to back: {plates} plate(s) against the other web face (the other beam's haunch, stiffeners) were not checked against these holes: ")
      + "the shared bolts are through them already and no bolt is added.";

    /// <summary>
    /// Invariant culture keeps the decimal point as '.' in every message, whatever the machine
    /// locale.
    /// </summary>
    private static string I(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    internal static double Dist(WebHole p, WebHole q) =>
        Math.Sqrt((p.U - q.U) * (p.U - q.U) + (p.Z - q.Z) * (p.Z - q.Z));

    /// <summary>The result of the web check: <see cref="Problems"/> is empty on a pass.</summary>
    public sealed record WebFit(double ClearDepth, double LargestPlate, double LargestBeam,
        IReadOnlyList<string> Problems, IReadOnlyList<string> Notes);
}
