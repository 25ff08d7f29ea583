using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn;

/// <summary>
/// Drafts the tool calls that rebuild a learned joint's detail parts, bolts and welds.
///
/// <para>Plates: a plate square to the joint frame (<see cref="RecipeJointFrame"/>) is drafted for
/// obdedor_build_plate_connection: its mid-thickness plane gets an <c>anchor</c> (a member face with any
/// offset), its thickness, and either the <c>width</c> / <c>height</c> / <c>length</c> /
/// <c>start</c> / <c>across</c> / <c>top</c> form of its rectangle or its <c>outline</c> in plate
/// coordinates. Other parts (a bent plate, a section, a plate off the square frame) go to a
/// obdedor_create_parts step: a bent plate as a polybeam along its mid-thickness path, a section as a beam
/// on its centre line, a plate by its outline; points are in the secondary's own frame, or global at a
/// crossing.</para>
///
/// <para>Bolts: a bolt line through the recipe's planned plates and members goes into the plate
/// builder's draft; a line through loose parts becomes a obdedor_create_bolt_group step with global points
/// and the bolt direction read from the target joint.</para>
///
/// <para>Welds: a weld between planned plates and members goes into the plate builder's draft; a weld
/// to a loose part becomes a obdedor_create_weld step; a weld to a part of another joint is listed as not
/// rebuilt.</para>
/// </summary>
public static class JointRebuild {
    /// <summary>
    /// These are the plan's status values. Ready means every item is drafted; Partial means some
    /// are drafted or listed as not rebuilt.
    /// </summary>
    public const string Ready = "ready";
    public const string Partial = "partial";
    public const string LearnAgain = "learnAgain";
    public const string Unsupported = "unsupported";
    public const string Nothing = "nothing";

    /// <summary>
    /// The size drafted for a obdedor_create_weld step whose reference weld has the environment's
    /// default size: the designed size replaces it.
    /// </summary>
    public const string SetWeldSize = "<set the weld size, mm: the reference's is its environment default>";

    const string PlateTool = "obdedor_build_plate_connection";

    /// <summary>
    /// Returned for a recipe learned before part placements were recorded.
    /// </summary>
    public const string LearnAgainText =
        "This recipe was learned before part placements were recorded (2026-10-15): learn the reference model again " +
        "with obdedor_design_profile(action=learn) (sections including joints, saveAs with replace=true) to rebuild this joint.";

    internal const string PlanHint =
        "Pass planSteps to obdedor_run_plan (mode dryRun first, then run): the steps are ready as they are (ids s1, s2, ..., " +
        "later steps name earlier objects as $s1.ids[n]).";

    /// <summary>
    /// The section shapes obdedor_build_plate_connection takes. RHS and SHS are read here as box.
    /// </summary>
    static readonly string[] BuilderShapes = { "I", "box", "channel" };

    /// <summary>
    /// The draft's keys are camelCase, so the DTOs are read with case-insensitive names.
    /// </summary>
    static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>A member face a plate can be anchored at: its name for the plate builder, its
    /// position along the plate's normal axis and the direction the face looks (+1 / -1).</summary>
    private sealed record Face(string Name, double Position, int Normal);

    private sealed record PlannedPlate(string Name, string Axis, double Thickness,
        double NMid, double UMin, double UMax, double VMin, double VMax);

    /// <summary>
    /// The reference's undesigned weld size (the profile's <c>welds</c> section): its default size,
    /// or its single recorded size when a size note marks it; null when there is none.
    /// </summary>
    public static double? UndesignedWeldSize(DesignProfile? profile) {
        var welds = profile?.Welds;
        if (welds is null) return null;
        // A positive default size wins. Without one, a single positive recorded size counts only
        // when a size note marks it. For example, two recorded sizes give null.
        if (welds.DefaultSize is > 0) return welds.DefaultSize;
        var sizes = welds.Sizes.Where(s => s.Value > 0).ToList();
        // Zero and negative sizes are ignored before the recorded sizes are counted.
        return welds.SizeNote is not null && sizes.Count == 1 ? sizes[0].Value : null;
    }

    /// <summary>
    /// The note added when a draft leaves an undesigned weld's size out.
    /// </summary>
    public static string UndesignedWeldNote(double size) =>
        $"Weld sizes: the reference's {F(size)} mm welds are its environment's default weld size (never set in the reference), " +
        "not a designed size, so the drafts leave the size out (the builders then take their own default or the project " +
        "standards' weldSize, obdedor_project_standards; obdedor_create_weld needs one: it is marked <set the weld size>). Set the designed size.";

    /// <summary>
    /// Sizes within 0.01 mm of the undesigned size are taken as that default.
    /// </summary>
    private static bool IsUndesigned(double size, double? undesigned) =>
        undesigned is > 0 && Math.Abs(size - undesigned.Value) < 0.01;

    /// <summary>Why a recipe that is not a member's end at another member cannot be rebuilt, and
    /// which tools to use instead.</summary>
    internal static string UnsupportedText(JointRecipe r) {
        var head = $"This {r.JointType} recipe (" +
                   JointRecipeBuilder.JointLabel(r.JointType, r.PrimaryRole, r.PrimaryProfile, r.SecondaryRole, r.SecondaryProfile) +
                   $") lists: {r.Description.TrimEnd('.')}. ";
        if (r.SecondaryRole.Length == 0)
            return head + "A free member end: the rebuild covers member joints (a member's end at another member) only; " +
                   "use the fixed builders (base plate, cap plate) or obdedor_create_parts.";
        if (JointRecipeRoles.IsSplice(r.JointType))
            return head + "The rebuild drafts cover a member's END at another member; a splice is two members end to end. " +
                   "Use obdedor_build_splice_connection: flangePlates/webPlates for bolted cover plates on I-sections, plateThickness and bolts " +
                   "for an end-plate splice of hollow sections (RHS, SHS, CHS: an end plate on each member's end, bolted to each other, " +
                   "haunches where the recipe has them), with this recipe's plate thickness and size, haunches, bolt size, rows, columns and " +
                   "pitch (the suggest draft fills them in). For an end-plate splice of other sections, place the plates with obdedor_create_parts, " +
                   "then obdedor_create_bolt_group and obdedor_create_weld, from the example joint (both end plates, the haunches and the bolt group " +
                   "are in this one recipe).";
        return r.JointType switch {
            "resting on" or "crossing" => head +
                "The members do not end at each other: one lies across the other (a purlin on a chord). This recipe was learned before " +
                "a crossing's parts were recorded in the carrier's frame (2026-10-19): learn the reference again (obdedor_design_profile " +
                "action=learn, sections including joints, saveAs with replace=true), then suggest kind=joint with primary (the carrier) " +
                "and secondary drafts the cleat at the crossing. Until then, place the parts (a cleat, a bracket) where the secondary " +
                "crosses the primary with obdedor_create_parts from the example joint, then obdedor_create_bolt_group and obdedor_create_weld; a bent " +
                "cleat is ONE polybeam along its bend path (obdedor_create_parts).",
            "truss bearing" => head +
                "A truss bearing: a chord on a column top through a cap plate and a bearing plate. Use obdedor_build_cap_plate_connection " +
                "for the cap plate and bearing plate; its bolts must lie under the chord and over the column web, so a pair bolted " +
                "outside the member (4 x M30 through the plates only) is placed with obdedor_create_parts and obdedor_create_bolt_group from " +
                "the example joint.",
            "truss node" => head +
                "A node inside a truss (members welded or plated together): the shop assembly makes it, so there is nothing to rebuild " +
                "one joint at a time. Build the truss members with obdedor_create_parts and weld them with obdedor_create_weld, or copy a whole " +
                "truss with obdedor_copy_objects.",
            _ => head +
                $"A {r.JointType} joint: the rebuild covers member joints (a member's end at another member) only; use the fixed " +
                "builders (splice, base plate, cap plate) or obdedor_create_parts.",
        };
    }

    /// <summary>
    /// Builds the rebuild plan: the plate builder's step first when any plates are planned, then a
    /// parts step, then welds and bolt groups for loose parts. Every message is collected in check
    /// and notRebuilt.
    /// </summary>
    public static RebuildPlanDto Plan(
        JointRecipe r, RebuildTarget? target = null, double? undesignedWeldSize = null) {
        var check = new List<string>();
        var notRebuilt = new List<string>();
        var steps = new List<BuildDraftDto>();
        // A recipe with no details, bolts or welds returns before its frame is looked at.
        if (r.Details.Count == 0 && r.Bolts.Count == 0 && r.Welds.Count == 0)
            return new RebuildPlanDto(Nothing,
                "These joints carry no detail parts, bolts or welds in the scan, so there is nothing to rebuild " +
                "(a component's parts may sit at another joint of the same members: look at the recipe of the " +
                "same members that has them).", [], [], [], null, null);
        var frame = r.Frame;                // null for a recipe learned before part placements were recorded
        if (frame is null) {
            // A member joint learns again; a free end, a splice or a joint other than a member's end is unsupported.
            var learnAgain = r.SecondaryRole.Length > 0 && !JointRecipeRoles.IsSplice(r.JointType) && r.JointType is not
                ("corner" or "resting on" or "crossing" or "truss node" or "truss bearing");
            return learnAgain
                ? new(LearnAgain, LearnAgainText, [], [], [], null, null)
                : new(Unsupported, UnsupportedText(r), [], [], [], null, null);
        }
        // A crossing: one member lies across the other; the parts are placed in the carrier's frame there.
        var crossing = frame.Face == "crossing";
        // At a crossing every point is global, so without the target's crossing frame no step can
        // be drafted at all.
        if (crossing && CrossingMissing(r, target) is { } missing)
            return new(Partial, "No step could be drafted: " + missing, [], [missing], [], null, null);
        // Outside a crossing, any item without recorded placement means the recipe predates
        // placements, so the whole recipe is learned again. At a crossing such items are listed as
        // not rebuilt instead.
        if (!crossing && (r.Details.Any(x => x.Parts is null) || r.Bolts.Any(x => x.Places is null) || r.Welds.Any(x => x.Between is null)))
            return new(LearnAgain, LearnAgainText, [], [], [], null, null);
        foreach (var d in r.Details.Where(x => x.Parts is null))
            notRebuilt.Add($"{d.Role}{(d.Profile is null ? string.Empty : $" {d.Profile}")}: its placement was not read on the example joint; model it from the example joint.");
        foreach (var b in r.Bolts.Where(x => x.Places is null))
            notRebuilt.Add($"{b.Bolts} x M{F(b.Size)} {b.Standard}: its bolt positions were not read on the example joint; add it with obdedor_create_bolt_group from the example joint.");
        foreach (var w in r.Welds.Where(x => x.Between is null))
            notRebuilt.Add($"weld {w.Type} {F(w.Size)}: which parts it joins was not read; add it with obdedor_create_weld from the example joint.");

        // Placeholders stand in for the members when there is no target.
        var primaryRef = target?.Primary ?? "<primary GUID or ID>";
        var secondaryRef = target?.Secondary ?? "<secondary GUID or ID>";
        var end = target?.SecondaryEnd ?? "end";
        // The secondary's frame is read from its end by default. A joint at its start mirrors
        // side, so sideSign is -1 there.
        var sideSign = end == "start" ? -1 : 1;
        // The plate builder is used only for a square joint (web-side or flange-face) where both
        // members have one of BuilderShapes. Any other joint sends every part to
        // obdedor_create_parts.
        var builderOk = !crossing && frame.Face is "web-side" or "flange-face"
                        && BuilderShapes.Contains(frame.PrimaryShape) && BuilderShapes.Contains(frame.SecondaryShape);
        if (crossing) {
            check.Add(
                $"A {r.JointType} joint: every part is placed with obdedor_create_parts at global points, in the " +
                $"{r.PrimaryRole} {r.PrimaryProfile}'s frame where the {r.SecondaryProfile} crosses it on the " +
                $"target (out along the {r.PrimaryRole}, uphill when it slopes; up its up; across = up x out), " +
                "as on the reference's example joint.");
            if (CrossingOffsetNote(r, frame, target) is { } offset) check.Add(offset);
        } else if (!builderOk)
            check.Add(frame.Face == "skewed"
                ? $"The reference joint is skewed ({F(frame.SkewDegrees)} degrees off square): " +
                "obdedor_build_plate_connection builds square joints only, so every part is placed with " +
                "obdedor_create_parts."
                : $"obdedor_build_plate_connection takes I, RHS/SHS and channel members; this joint's " +
                  $"{(BuilderShapes.Contains(frame.PrimaryShape) ? "secondary" : "primary")} is " +
                  $"{(BuilderShapes.Contains(frame.PrimaryShape) ? frame.SecondaryShape : frame.PrimaryShape)}, so " +
                  "every part is placed with obdedor_create_parts.");

        var plateArgs = new List<Dictionary<string, object?>>();
        var planned = new Dictionary<string, PlannedPlate>(StringComparer.OrdinalIgnoreCase);
        var loose = new List<(RecipeDetail Detail, RecipePart Part)>();
        foreach (var d in r.Details)
            foreach (var p in d.Parts ?? [])
                if (builderOk && p.Kind is "plate" or "flat" && p.Normal is "out" or "up" or "across" &&
                        d.Thickness is > 0 && PlateArgs(frame, d, p, check) is { } args) {
                    plateArgs.Add(args.Arguments);
                    planned[p.Name] = args.Plan;
                } else if (p.From is not null && p.To is not null || p.Outline is { Count: >= 3 } && d.Thickness is > 0)
                    loose.Add((d, p));
                else
                    notRebuilt.Add($"{p.Name} ({d.Role}{(d.Profile is null ? string.Empty : $" {d.Profile}")}): its outline or centre line was not recorded; model it from the example joint.");

        var looseIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var boltArgs = new List<Dictionary<string, object?>>();
        var loosedBolts = new List<(RecipeBolt Bolt, RecipeBoltPlace Place)>();
        foreach (var b in r.Bolts)
            foreach (var place in b.Places ?? []) {
                var through = place.Through.Where(IsRecipePart).ToList();
                var layoutName = through.FirstOrDefault(t => planned.TryGetValue(t, out var plate) && plate.Axis == place.Axis);
                var others = place.Through.Where(t => !through.Contains(t)).ToList();
                // A line goes to the plate builder only when it passes at least two recipe parts,
                // one of them a planned plate whose normal is the line's axis, and no loose part.
                // That plate then carries the row and column layout.
                if (layoutName is not null && through.Count >= 2 && others.Count == 0)
                    boltArgs.Add(BoltArgs(b, place, planned[layoutName], through, boltArgs.Count + 1, check));
                else if (place.Through.All(PartExists) && place.Through.Count >= 2)
                    loosedBolts.Add((b, place));
                else {
                    var outside = place.Through.Where(t => !PartExists(t)).ToList();
                    notRebuilt.Add($"{b.Bolts} x M{F(b.Size)} {b.Standard} through {string.Join(" + ", place.Through)}: " +
                        (outside.Count > 0
                            ? $"it also passes {string.Join(", ", outside)}, a part of a neighbouring joint (two joints bolted together); build that joint too, then add the group with obdedor_create_bolt_group through both."
                            : "it passes fewer than two parts of this joint (holes only?); add it with obdedor_create_bolt_group from the example joint."));
                }
            }

        var weldArgs = new List<Dictionary<string, object?>>();
        var loosedWelds = new List<(RecipeWeld Weld, string A, string B)>();
        var welded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var drafted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var w in r.Welds)
            foreach (var pair in (w.Between ?? []).Where(x => x.Count == 2)) {
                var (a, b) = (pair[0], pair[1]);
                // A pair is recorded in a case-insensitive order with the weld's type and size, so
                // "a|b" and "b|a" of the same type and size collapse into one weld. A part welded to
                // itself is skipped.
                var pairKey = string.Join("|", new[] { a, b }.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
                if (a == b || !welded.Add(pairKey + "|" + w.Type + "|" + F(w.Size)))
                    continue;
                if (w.Size <= 0) {
                    notRebuilt.Add($"weld {a} to {b} ({w.Type}): the reference weld has no size (its environment's default); add it with a size from the drawing.");
                    continue;
                }
                // A weld goes into the plate builder's draft only when that draft exists, and it
                // exists only when at least one plate was planned. The builder welds a pair once, so
                // a second weld of the pair is drafted after it.
                if (IsRecipePart(a) && IsRecipePart(b) && planned.Count > 0 && drafted.Add(pairKey)) {
                    var entry = new Dictionary<string, object?> {
                        ["between"] = new List<string> { a, b }, ["size"] = w.Size,
                        ["type"] = WeldType(w.Type, check), ["shop"] = w.Shop, ["bothSides"] = w.BothSides,
                    };
                    // An undesigned weld drafts without a size: the builder takes its default.
                    if (IsUndesigned(w.Size, undesignedWeldSize)) {
                        // The builder then takes its own default size or the project standards'
                        // size.
                        entry.Remove("size");
                        WeldDefaultNote();
                    }
                    weldArgs.Add(entry);
                } else if (PartExists(a) && PartExists(b))
                    loosedWelds.Add((w, a, b));
                else
                    notRebuilt.Add($"weld {a} to {b} ({w.Type} {F(w.Size)}): a part of another joint; weld it when that part exists.");
            }

        if (plateArgs.Count > 0) {
            var argsFirst = new Dictionary<string, object?> {
                ["plates"] = plateArgs,
            };
            if (boltArgs.Count > 0) argsFirst["bolts"] = boltArgs;
            if (weldArgs.Count > 0) argsFirst["welds"] = weldArgs;
            // The fitting is added only with planned plates. When there are none, the note on line
            // 284 tells the user to fit the end by hand instead.
            if (Fitting(frame, planned) is { } fitting) argsFirst["fitting"] = fitting;
            // Without a target the tool takes the members from the selection.
            if (target is not null) { argsFirst["primary"] = primaryRef; argsFirst["secondary"] = secondaryRef; }
            // sketch is dropped again from the plan steps, see PlanArguments.
            argsFirst["sketch"] = true;
            var parts = new List<string>();
            if (target is null)
                parts.Add($"primary and secondary: give the {r.PrimaryProfile} (primary) and the {r.SecondaryProfile} " +
                          "(secondary, its end at the joint), or select the two members in Tekla.");
            var clipped = r.Details.Where(d => d.Clips is not null && (d.Parts ?? []).Any(p => planned.ContainsKey(p.Name))).ToList();
            if (clipped.Count > 0) parts.Add("Corner chamfers are not in the plates: add them after the build with obdedor_set_plate_corner_chamfers (" +
                                         string.Join("; ", clipped.Select(d => $"{d.Role}: {d.Clips}")) + ").");
            // The draft is checked before it is returned. A refusal is both shown in the step and
            // listed as not rebuilt, so the status cannot be Ready.
            var check_ = ValidatePlateDraft(argsFirst);
            parts.Add(check_ is null
                ? "This draft passes obdedor_build_plate_connection's own argument checks; the dry run then checks it against the members."
                : "WARNING: obdedor_build_plate_connection's argument checks refuse this draft: " + check_);
            steps.Add(new(PlateTool, argsFirst,
                $"Step {steps.Count + 1}: {plateArgs.Count} plate(s) ({string.Join(", ", planned.Keys)}), " +
                $"{boltArgs.Count} bolt group(s), {weldArgs.Count} weld(s)" +
                (argsFirst.ContainsKey("fitting") ? " and the secondary's fitting" : string.Empty) +
                ", placed in the joint frame as on the reference's example joint.", parts, null));
            if (check_ is not null)
                notRebuilt.Add("The plate builder draft is refused by its own checks (see step 1); fix it before the dry run.");
        } else if (loose.Count > 0 && !crossing)
            check.Add($"The secondary's end in the reference was at out = {F(frame.SecondaryEndOut)} mm from the primary's face; " +
                      "fit it there first if it ends elsewhere (obdedor_modify_part_handles), since the parts below are placed from its end.");

        var looseStep = 0;
        if (loose.Count > 0) {
            // The parts step's number is fixed before its parts are drafted, because PartRef names
            // "$s{looseStep}".
            looseStep = steps.Count + 1;
            var parts = new List<Dictionary<string, object?>>();
            var bends = new List<string>();
            foreach (var (d, p) in loose) {
                // start is this part's index in the parts list, recorded in looseIndex only if a
                // part was added.
                var start = parts.Count;
                var material = d.Material ?? "S235JR";
                // A bent plate: one polybeam along its mid-thickness path (leg end, bend, leg end);
                // Tekla's FRONT frame is the first leg's.
                if (p.Path is { Count: >= 3 } && d.Thickness is > 0) {
                    var position = new Dictionary<string, object?> {
                        ["plane"] = "MIDDLE", ["rotation"] = "FRONT", ["depth"] = "MIDDLE",
                    };
                    // A rotationOffset turns the plate's width onto a bend line that is not level.
                    var (rotationOffset, rotationNote) = BentRotation(p, target);
                    // A bent plate with a level bend line gets no rotationOffset; its note is
                    // still kept.
                    if (rotationOffset is { } roll) position["rotationOffset"] = roll;
                    bends.Add(rotationNote);
                    parts.Add(new Dictionary<string, object?> {
                        ["type"] = "polybeam",
                        ["points"] = p.Path.Select(Loc).ToList<object?>(),
                        ["profile"] = BentProfile(d, p, check),
                        ["material"] = material,
                        ["name"] = p.Name.ToUpperInvariant(),
                        ["position"] = position,
                    });
                } else if (p.From is not null && p.To is not null)
                    parts.Add(new Dictionary<string, object?> {
                        ["type"] = "beam",
                        ["points"] = new List<object?> { Loc(p.From), Loc(p.To) },
                        ["profile"] = p.Profile ?? d.Profile ?? "<profile>",
                        ["material"] = material,
                        ["name"] = p.Name.ToUpperInvariant(),
                        ["position"] = new Dictionary<string, object?> { ["plane"] = "MIDDLE", ["depth"] = "MIDDLE" },
                    });
                else if (p.Outline is { Count: >= 3 })
                    parts.Add(new Dictionary<string, object?> {
                        ["type"] = "plate",
                        ["points"] = p.Outline.Select(Loc).ToList<object?>(),
                        ["profile"] = $"PL{F(d.Thickness.GetValueOrDefault())}",
                        ["material"] = material,
                        ["name"] = p.Name.ToUpperInvariant(),
                        ["position"] = new Dictionary<string, object?> { ["depth"] = "MIDDLE" },
                    });
                // Only a drafted part gets an index.
                if (parts.Count > start) looseIndex[p.Name] = start;
            }
            if (parts.Count > 0) {
                var how = crossing
                    ? $"Points are global, from the target's crossing: the {r.PrimaryProfile}'s centre line nearest the " +
                      $"{r.SecondaryProfile}'s, in the {r.PrimaryProfile}'s frame there (read from the model)."
                    : $"Points are in the secondary's own frame (obdedor_get_member_frame): along from its {end} face (the joint " +
                      $"end), up and side from its centre. {(target?.SecondaryEnd is null ? "They assume the joint is at the secondary's END; if it is at its start, set every from to start and negate every side." : "The joint end was read from the model.")}";
                var how_ = new List<string> { how };
                if (loose.Any(l => l.Part.From is not null && l.Part.Path is null)) how_.Add("A section's rotation about its axis was not recorded (a square tube does not care): compare it with the example joint.");
                if (loose.Any(l => l.Part.Path is not null)) {
                    how_.Add("A bent plate is a polybeam along its mid-thickness path (leg end, bend, leg end), PL thickness*width with rotation FRONT, " +
                             "as CEDAR models its purlin cleats (the width then runs along the bend line when the bend line is level, as there).");
                    how_.AddRange(bends.Distinct(StringComparer.Ordinal));
                }
                if (loose.Any(l => l.Detail.Clips is not null)) how_.Add("Corner chamfers are not in the outline: add them with obdedor_set_plate_corner_chamfers (see the recipe's clips).");
                steps.Add(new("obdedor_create_parts", new Dictionary<string, object?> { ["parts"] = parts },
                    $"Step {looseStep}: {string.Join(", ", loose.Select(l => l.Part.Name + (l.Part.Path is not null ? $" (bent PL{F(l.Detail.Thickness ?? 0)})" : l.Part.From is not null ? $" ({l.Part.Profile ?? l.Detail.Profile})" : $" (PL{F(l.Detail.Thickness ?? 0)})")))}, " +
                    $"where they sat on the reference's example joint.", how_, null));
            }
        }
        // Recipe coordinates take out from the primary's face and up from the secondary's top. The
        // secondary's member frame takes along from its end and up from its centre. For example,
        // with SecondaryEndOut = 20, a point at out = 120 becomes along = 100. With a 300 mm
        // secondary, up = -150 becomes up = 0.
        Dictionary<string, object?> Loc(double[] q) => !crossing
            ? new Dictionary<string, object?> {
                ["frame"] = new Dictionary<string, object?> {
                    ["part"] = secondaryRef, ["from"] = end,
                    ["along"] = R1(q[0] - frame.SecondaryEndOut),
                    ["up"] = R1(q[1] + frame.SecondaryHeight / 2),
                    ["side"] = R1(sideSign * q[2]),
                },
            }
            : CrossingPoint(target!, q);
        string PartRef(string name) {
            if (name is "primary" or "secondary") return name == "primary" ? primaryRef : secondaryRef;
            if (planned.ContainsKey(name)) {                             // a plate of the plate builder's step
                var index = planned.Keys.ToList().IndexOf(name);
                // This relies on planned keeping its keys in the order the plates were added. That
                // is also the order of plateArgs, so the n-th key is the n-th id of step 1.
                return $"$s1.ids[{index}]";
            }
            // A loose part drafted in the parts step: its guid will be known by then.
            return looseIndex.TryGetValue(name, out var i) ? $"$s{looseStep}.ids[{i}]" : $"<GUID of {name} from step {looseStep}>";
        }
        bool PartExists(string name) => name is "primary" or "secondary" || planned.ContainsKey(name) ||
                                         loose.Any(l => l.Part.Name == name);
        bool IsRecipePart(string name) => name is "primary" or "secondary" || planned.ContainsKey(name);
        void WeldDefaultNote() {
            var note = UndesignedWeldNote(undesignedWeldSize!.Value);
            if (!check.Contains(note)) check.Add(note);
        }

        // Welds on loose parts are drafted after the parts exist.
        foreach (var (w, a, b) in loosedWelds) {
            var type = WeldType(w.Type, check);
            // obdedor_create_weld needs a size, so the undesigned size is marked SetWeldSize for
            // the user to replace.
            var size = IsUndesigned(w.Size, undesignedWeldSize) ? (object)SetWeldSize : w.Size;
            if (IsUndesigned(w.Size, undesignedWeldSize)) WeldDefaultNote();
            var entry = new Dictionary<string, object?> {
                ["mainPart"] = PartRef(a), ["secondaryPart"] = PartRef(b),
                ["sizeAbove"] = size, ["typeAbove"] = type,
                ["shopWeld"] = w.Shop,
            };
            // A weld on both sides repeats its size and type below.
            if (w.BothSides) { entry["sizeBelow"] = size; entry["typeBelow"] = type; }
            steps.Add(new("obdedor_create_weld", entry,
                $"Step {steps.Count + 1}: weld {a} to {b}, {w.Type} {F(w.Size)}{(w.BothSides ? " both sides" : string.Empty)}, {(w.Shop ? "shop" : "site")}.", [], null));
        }

        // Bolts through loose parts are drafted with global points and the bolt direction read from the target.
        foreach (var (b, place) in loosedBolts) {
            // Null is returned when the target has no frame, and the line is then listed as not
            // rebuilt.
            var step = BoltGroupStep(b, place, target, Loc, PartRef, steps.Count + 1);
            if (step is not null) steps.Add(step);
            else notRebuilt.Add($"{b.Bolts} x M{F(b.Size)} {b.Standard} through {string.Join(" + ", place.Through)}: a bolt group " +
                                $"of loose parts needs the bolt direction in " + "global terms; give primary and secondary (the target joint) to get this obdedor_create_bolt_group step.");
        }

        check.Add($"Sizes and positions are the reference's ({r.PrimaryProfile} primary, {r.SecondaryProfile} secondary, example joint {Example(r)}); for other sections, redo them.");
        check.Add(crossing
            ? $"up is the {r.PrimaryProfile}'s up, pointing upwards; a {r.PrimaryProfile} turned upside down mirrors the joint top to bottom: " +
              "compare the dry run (and obdedor_sketch) with the example joint."
            : "up is the secondary's up, pointing upwards; a secondary turned upside down mirrors the joint top to bottom: " +
              "compare the dry run (and its sketch) with the example joint.");
        if (frame.PrimaryShape == "channel" || frame.SecondaryShape == "channel")
            check.Add("A channel is placed by its centre line and planned as an I-section of its sizes: check plates against its web in the dry run.");
        check.Add(crossing
            ? "Not recorded, so not rebuilt: copes, notches and other cuts; check them in the example joint."
            : "Not recorded, so not rebuilt: the secondary's end cut angle (the fitting is square to it), " +
              "copes and other cuts; check them in the example joint.");
        if (target is not null) check.AddRange(target.Notes);

        // Ready needs at least one step and nothing left out. Otherwise the status is Partial.
        var status = steps.Count == 0 ? Partial : notRebuilt.Count == 0 ? Ready : Partial;
        var summary = steps.Count == 0
            ? $"No step could be drafted: {string.Join(" ", notRebuilt.Take(3))}"
            : $"Rebuild in {steps.Count} call(s): {string.Join("; ", steps.Select((s, i) => $"{i + 1}) {s.Tool}"))}." +
              (notRebuilt.Count > 0 ? $" Not rebuilt: {notRebuilt.Count} item(s) (see notRebuilt)." : string.Empty);
        return Assemble(status, summary, steps, notRebuilt, check);
    }

    /// <summary>Assembles the reply: the steps with ids s1, s2, ... and, as plan steps, the same
    /// calls for obdedor_run_plan (dryRun first, then run).</summary>
    internal static RebuildPlanDto Assemble(string status, string summary, List<BuildDraftDto> steps,
        List<string> notRebuilt, List<string> check) {
        if (steps.Count == 0) return new(status, summary, steps, notRebuilt, check, null, null);
        // Ids follow the final step order: s1 is the first step, and "$s1.ids[n]" refers to its
        // objects.
        var named = steps.Select((s, i) => s with { Id = $"s{i + 1}" }).ToList();
        // Only steps with both a tool and arguments become plan steps.
        var plannable = named.Where(s => s.Tool is not null && s.Arguments is not null)
            .Select(s => new RebuildPlanStepDto(s.Id!, s.Tool!, PlanArguments(s.Arguments!)))
            .ToList();
        return new(status, summary, named, notRebuilt, check, plannable, PlanHint);
    }

    /// <summary>The same arguments minus sketch: a dry run inside obdedor_run_plan could not draw.</summary>
    internal static IReadOnlyDictionary<string, object?> PlanArguments(IReadOnlyDictionary<string, object?> args) =>
        !args.ContainsKey("sketch") ? args
            : args.Where(a => !string.Equals(a.Key, "sketch", StringComparison.Ordinal))
                .ToDictionary(a => a.Key, a => a.Value, StringComparer.Ordinal);

    /// <summary>
    /// What must be named to draft this crossing, or null when the target's members cross
    /// and its crossing frame is known.
    /// </summary>
    internal static string? CrossingMissing(JointRecipe r, RebuildTarget? target) {
        var both = $"primary (the {r.PrimaryRole} {r.PrimaryProfile} it rests on) and secondary (the {r.SecondaryRole} {r.SecondaryProfile})";
        if (target is null)
            return $"this {r.JointType} recipe's parts are recorded in the {r.PrimaryProfile}'s frame where the " +
                   $"{r.SecondaryProfile} crosses it; give {both} of the target joint, so the draft can place them at that crossing.";
        // A crossing needs the target to read as crossing, with an origin and all three axes.
        return target.Relation == "crossing" && target.Origin is not null && target.Out is not null
               && target.Up is not null && target.Across is not null
            ? null
            : $"the target's {target.SecondaryProfile} and {target.PrimaryProfile} do not cross away from their ends (they read as {target.Relation ?? "unknown"}), " +
              $"and a {r.JointType} recipe is placed where one member lies across the other; give {both} of a place where they cross.";
    }

    /// <summary>
    /// <paramref name="q"/> (mm along out / up / across from the <paramref name="target"/>'s
    /// crossing origin) as a global point: origin + out * along + up * up + across * side.
    /// </summary>
    static Dictionary<string, object?> CrossingPoint(RebuildTarget target, double[] q) {
        // For example, with the origin at (0, 0, 0), out = (1, 0, 0), up = (0, 0, 1) and q = (100,
        // 50, 0), the point is (100, 0, 50).
        var p = JointGeometry.V(target.Origin!) + JointGeometry.V(target.Out!) * q[0]
              + JointGeometry.V(target.Up!) * q[1] + JointGeometry.V(target.Across!) * q[2];
        return new Dictionary<string, object?> { ["x"] = R1(p.X), ["y"] = R1(p.Y), ["z"] = R1(p.Z) };
    }

    /// <summary>
    /// A note when the target's secondary lies more than 5 mm higher or lower over its primary
    /// than the reference's did: the parts are still placed as in the reference.
    /// </summary>
    static string? CrossingOffsetNote(JointRecipe r, RecipeJointFrame frame, RebuildTarget? target) {
        if (frame.SecondaryCentre is not { Length: 3 } recordedCrossing || target?.CrossingSecondary is not { Length: 3 } got)
            return null;
        // Only the up component is compared. A difference of 5 mm or less gives no note.
        var gap = got[1] - recordedCrossing[1];
        return Math.Abs(gap) <= 5
            ? null
            : $"The target's {target!.SecondaryProfile} lies {F(Math.Abs(Math.Round(gap, 1)))} mm {(gap > 0 ? "higher" : "lower")} over the {target.PrimaryProfile} than the " +
              $"reference's {r.SecondaryProfile} over its {r.PrimaryProfile} (centre {F(Math.Round(got[1], 1))} against {F(Math.Round(recordedCrossing[1], 1))} mm up): " +
              "the parts are placed as in the reference; move the parts on the secondary's side by that much (or redo the cleat) after the dry run.";
    }

    static string Example(JointRecipe r) => r.Examples.FirstOrDefault() is not { } example ? "none recorded"
        : example.SecondaryId is { } secondaryId
            ? $"ids {secondaryId.ToString(CultureInfo.InvariantCulture)}/{example.PrimaryId.ToString(CultureInfo.InvariantCulture)}"
            : $"id {example.PrimaryId.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>The member faces a plate of the given normal axis can be anchored at: the
    /// primary's face (and its web sides for a web-side joint on a non-box primary), the
    /// secondary's flange faces, or the secondary's web sides.</summary>
    static List<Face> Faces(RecipeJointFrame f, string axis) {
        switch (axis) {
            case "out":
                // The primary's face is at out = 0 and looks away from the primary.
                var faces = new List<Face> { new("primary.face", 0, 1) };
                if (f.Face == "web-side" && f.PrimaryShape != "box") {
                    // Each web side is measured from the primary's face. For example, with a 200
                    // mm flange and a 10 mm web, the near side is at -95 and looks +1, and the far
                    // side is at -105 and looks -1.
                    faces.Add(new("primary.web", -f.PrimaryWidth / 2 + f.PrimaryWeb / 2, 1));
                    faces.Add(new("primary.webFar", -f.PrimaryWidth / 2 - f.PrimaryWeb / 2, -1));
                }
                return faces;
            case "up":                      // the secondary's flange faces
                // up is 0 at the top of the secondary's top flange and -SecondaryHeight at the
                // bottom of its bottom flange.
                return new() { new("secondary.topFlange.top", 0, 1),
                               new("secondary.topFlange.bottom", -f.SecondaryFlange, -1),
                               new("secondary.bottomFlange.top", -f.SecondaryHeight + f.SecondaryFlange, 1),
                               new("secondary.bottomFlange.bottom", -f.SecondaryHeight, -1) };
            default:                        // the secondary's web sides: I-section web or box outside faces
                // A box is anchored at its outside faces, and an I-section or channel at its web
                // faces.
                var half = f.SecondaryShape == "box" ? f.SecondaryWidth / 2 : f.SecondaryWeb / 2;
                return new() { new("secondary.webRight", half, 1), new("secondary.webLeft", -half, -1) };
        }
    }

    /// <summary>The face a plate spanning <paramref name="n0"/> to <paramref name="n1"/> along
    /// the normal sits at: the smallest non-negative offset (up to 1000 mm), on the outside of
    /// the face before its inside when equal.</summary>
    static (Face Face, double Offset, bool Inside)? Anchor(List<Face> faces, double n0, double n1) {
        (Face Face, double Offset, bool Inside)? best = null;
        foreach (var f in faces)
            foreach (var inside in new[] { false, true }) {
                // Each face is tried from both sides. On the outside, the plate's face nearest the
                // member face is the one that sits on it; on the inside, it is the other one. For
                // example, with a face at 0 looking +1 and a 10 mm plate from n0 = 0 to n1 = 10,
                // the outside gives placed = 0 and offset 0, while the inside gives placed = 10
                // and offset 10.
                var placed = (inside ? -f.Normal : f.Normal) > 0 ? n0 : n1;
                var d = f.Normal * (placed - f.Position);
                // A slightly negative offset (down to -0.05 mm) is taken as touching, to allow for
                // rounding in the recorded extents. Faces more than 1000 mm away never anchor a
                // plate.
                if (d is < -0.05 or > 1000) continue;
                d = Math.Max(0, R1(d));
                // A smaller offset wins only when it is more than 0.05 mm smaller. Within 0.05 mm
                // of a tie, an outside placement replaces an inside one, so the outside is
                // preferred.
                if (best is null || d < best.Value.Offset - 0.05 ||
                    (Math.Abs(d - best.Value.Offset) <= 0.05 && !inside && best.Value.Inside))
                    best = (f, d, inside);
            }
        return best;
    }

    /// <summary>0/1/2 of the out / up / across axes.</summary>
    static int Index(string axis) => axis switch { "out" => 0, "up" => 1, _ => 2 };

    /// <summary>The in-plane axis indices (U, V) of a plate with the given normal axis.</summary>
    static (int U, int V) InPlane(string axis) => axis switch {
        "out" => (2, 1), "across" => (0, 1), _ => (0, 2),
    };

    /// <summary>obdedor_build_plate_connection's entry and the planned extents for one of the joint's
    /// plates: the mid-thickness plane is anchored at a member face with any offset; a rectangular
    /// outline (or none) takes the rectangle form, any other outline is drafted as <c>outline</c>
    /// points in plate coordinates. Null when no face anchors it or its rectangle is empty.</summary>
    static (Dictionary<string, object?> Arguments, PlannedPlate Plan)? PlateArgs(
        RecipeJointFrame f, RecipeDetail d, RecipePart p, List<string> check) {
        var axis = p.Normal!;
        var n = Index(axis);
        var thickness = d.Thickness!.Value;
        // For example, a 10 mm plate from 20 to 30 along its normal has its mid-plane at 25.
        var nMid = (p.Min![n] + p.Max![n]) / 2;                          // mid-thickness: built with depth MIDDLE
        // The anchor is sought for the plate's two faces, nMid ± thickness / 2.
        if (Anchor(Faces(f, axis), nMid - thickness / 2, nMid + thickness / 2) is not { } a) return null;

        var (iu, iv) = InPlane(axis);
        var args = new Dictionary<string, object?> {
            ["name"] = p.Name,
            ["anchor"] = a.Offset > 0 ? new Dictionary<string, object?> { ["face"] = a.Face.Name, ["offset"] = a.Offset }
                                      : new Dictionary<string, object?> { ["face"] = a.Face.Name },
            ["thickness"] = thickness,
        };
        if (a.Inside) args["side"] = "in";
        var umin = p.Min![iu]; var umax = p.Max![iu]; var vmin = p.Min![iv]; var vmax = p.Max![iv];
        // A rectangle (within 2% of the bounding rectangle's area) keeps the rectangle form; anything else is the outline.
        var pts = p.Outline?.Select(q => (U: R1(q[iu]), V: R1(q[iv]))).ToList();
        // Only a four-point outline whose area is at least 98% of its bounding rectangle keeps the
        // rectangle form. For example, a 200 x 300 box (60000 mm²) needs an area of at least
        // 58800. The area is taken as an absolute value, so the winding order does not matter.
        if (pts is not null && !(pts.Count == 4 && Math.Abs(Area(pts)) >= 0.98 * (umax - umin) * (vmax - vmin)))
            args["outline"] = pts.Select(q => (object?)new Dictionary<string, object?> { ["u"] = q.U, ["v"] = q.V }).ToList();
        else {
            // A null outline means the outline was not recorded, so the bounding rectangle stands
            // in for it.
            if (pts is null) check.Add($"Plate {p.Name}'s outline had too many points to record; it is drafted as its bounding rectangle.");
            var width = R1(umax - umin); var height = R1(vmax - vmin);
            // A degenerate rectangle returns null, and the plate then falls to the loose parts.
            if (width <= 0 || height <= 0) return null;
            switch (axis) {
                case "out": args["width"] = width; args["height"] = height;
                    // For an out-plate, across is the rectangle's centre and top is its upper
                    // edge.
                    args["across"] = R1((umin + umax) / 2); args["top"] = R1(vmax); break;
                case "across": args["length"] = width; args["height"] = height;
                    args["start"] = R1(umin); args["top"] = R1(vmax); break;
                default: args["length"] = width; args["width"] = height;
                    args["start"] = R1(umin); args["across"] = R1((vmin + vmax) / 2); break;
            }
        }
        if (d.Material is { Length: > 0 } material) args["material"] = material;
        return (args, new PlannedPlate(p.Name, axis, thickness, nMid, umin, umax, vmin, vmax));
    }

    static double Area(List<(double U, double V)> pts) => pts.Select((q, i) => (Q: q, R: pts[(i + 1) % pts.Count]))
        .Sum(t => t.Q.U * t.R.V - t.R.U * t.Q.V) / 2;

    /// <summary>The fitting block: the secondary's end fitted to the nearest out-plate that covers
    /// its depth (with any gap), else at its recorded distance from the primary's face; null when
    /// the end is more than 1000 mm from that face.</summary>
    static Dictionary<string, object?>? Fitting(RecipeJointFrame f,
        Dictionary<string, PlannedPlate> planned) {
        var endOut = f.SecondaryEndOut;
        // Returns null when the end is more than 1000 mm either side of the primary's face.
        if (Math.Abs(endOut) > 1000) return null;                        // end nowhere near the primary's face
        // End is the gap from the plate's outer face to the secondary's end. For example, with the
        // end at out = 15 and a 10 mm plate whose mid-plane is at out = 5, End = 15 - 10 = 5, so
        // the gap is 5. Only plates from -0.5 to 100 mm short of the end are kept.
        var best = planned.Values.Where(p => p.Axis == "out").Select(p => (Plate: p, End: endOut - (p.NMid + p.Thickness / 2)))
            .Where(t => t.End is >= -0.5 and <= 100 && t.Plate.VMin <= -f.SecondaryHeight + 1 && t.Plate.VMax >= -1.0).OrderBy(t => t.End).FirstOrDefault();
        if (best.Plate is { } plate) {
            var gap = Math.Max(0, R1(best.End));
            return gap > 0
                ? new() { ["to"] = plate.Name, ["gap"] = gap }
                : new() { ["to"] = plate.Name };
        }
        // When no out-plate qualifies, the end is fitted at its recorded distance from the
        // primary's face instead.
        return new() { ["distance"] = R1(endOut) };
    }

    /// <summary>The plate builder's bolt entry for one recipe bolt line: rows measured down from the
    /// plate's top, columns from its start (a centred pair as a gauge, a centred single column left
    /// out), the through list with the carrier plate first and the members last.</summary>
    static Dictionary<string, object?> BoltArgs(RecipeBolt b, RecipeBoltPlace place, PlannedPlate layout,
        List<string> through, int index, List<string> check) {
        // The layout plate's in-plane axes give the bolts' row (V) and column (U) directions.
        var (iu, iv) = InPlane(layout.Axis);
        // Rows are measured down from the plate's top. For example, with VMax = 0 and bolts at v =
        // -50 and -120, the rows are 50 and 120.
        var rows = JointGeometry.Cluster(place.Positions.Select(q => q[iv]), 2)
            .Select(v => R1(layout.VMax - v)).OrderBy(v => v).ToList();
        // Positions within 2 mm are clustered into one row or column before they are measured.
        var columns = JointGeometry.Cluster(place.Positions.Select(q => q[iu]), 2)
            .Select(u => R1(u - layout.UMin)).OrderBy(u => u).ToList();
        var through_ = new List<string> { layout.Name };
        // The carrier plate comes first, then the other plates, then the members.
        through_.AddRange(through.Where(t => t is not ("primary" or "secondary") && t != layout.Name));
        through_.AddRange(through.Where(t => t is "primary" or "secondary"));
        var args = new Dictionary<string, object?> {
            ["name"] = "bolts" + index.ToString(CultureInfo.InvariantCulture), ["through"] = through_,
            ["rows"] = rows, ["size"] = b.Size,
        };
        var width = layout.UMax - layout.UMin;
        // Two columns centred on the plate become a gauge. For example, columns at 40 and 160 on a
        // 200 mm plate centre at 100, giving a gauge of 120. A single column within 1 mm of the
        // centre line is left out, because that is the builder's default.
        if (columns.Count == 2 && Math.Abs((columns[0] + columns[1]) / 2 - width / 2) <= 1) args["gauge"] = R1(columns[1] - columns[0]);
        else if (columns is [var single] && Math.Abs(single - width / 2) <= 1) { }                   // a single column on the centre line
        else args["columns"] = columns;
        if (b.Standard.Length > 0) args["standard"] = b.Standard;
        args["type"] = b.Site ? "site" : "workshop";
        // A tolerance within 0.01 of 2 mm is left out, because 2 is the tool's default.
        if (b.Tolerance is { } tol && Math.Abs(tol - 2) > 0.01)
            args["boltOptions"] = new Dictionary<string, object?> { ["tolerance"] = tol }; // a hole allowance of 2 is the tool's default
        if (b.HoleType is { Length: > 0 } holeType and not "standard")
            check.Add($"The reference's holes for {args["name"]} are {holeType}; the builder makes standard holes " +
                      "(change them after with obdedor_modify_bolt_groups).");
        if (b.HolesOnly) check.Add($"The reference's {args["name"]} is holes only; the builder makes bolts.");
        return args;
    }

    /// <summary>
    /// The recorded line as a obdedor_create_bolt_group step: first and second point on the line of
    /// the first row, centred across the columns, with the spacings and the bolt direction in
    /// global terms read from the target joint's frame; null without that frame.
    /// </summary>
    static BuildDraftDto? BoltGroupStep(RecipeBolt b, RecipeBoltPlace place, RebuildTarget? target,
        Func<double[], Dictionary<string, object?>> loc, Func<string, string> refOf, int step) {
        // A single row or column gives the spacing "0". Otherwise the spacing lists the steps
        // between the sorted values.
        string Spacing(List<double> sorted) => sorted.Count < 2 ? "0" : string.Join(" ", JointGeometry.Steps(sorted).Select(F));
        // Without the target's axes there is no global direction to draft, so null is returned.
        if (target?.Out is not { } o || target.Up is not { } u || target.Across is not { } a1) return null;   // no global frame to read the direction against
        TeklaMcpServer.Services.Vec3 Axis(int i) => i switch {
            0 => JointGeometry.V(o), 1 => JointGeometry.V(u), _ => JointGeometry.V(a1),
        };
        TeklaMcpServer.Services.Vec3 Global(double[] q) => Axis(0) * q[0] + Axis(1) * q[1] + Axis(2) * q[2];
        double[] Local(TeklaMcpServer.Services.Vec3 v) => new[] { v.Dot(Axis(0)), v.Dot(Axis(1)), v.Dot(Axis(2)) };
        TeklaMcpServer.Services.Vec3 direction;
        List<double> rows, columns;                                     // the spacing lists' values
        double columnOffset;                                            // the points sit at the middle of the columns
        Func<double, double, double[]> point;                           // (row, column) to joint-frame coordinates
        // For a line along a joint axis, rows run along U and columns along V, and the depth is
        // the holes' mean position along the normal.
        if (place.Axis is "out" or "up" or "across") {
            var n = Index(place.Axis); var (iu, iv) = InPlane(place.Axis);
            rows = JointGeometry.Cluster(place.Positions.Select(q => q[iu]), 2);
            var spread = JointGeometry.Cluster(place.Positions.Select(q => q[iv]), 2);
            direction = Axis(n);
            // vSign flips the columns when the in-plane V axis runs against direction x U. This
            // keeps the column spacings on the side the bolt direction's frame expects.
            var vSign = direction.Cross(Axis(iu)).Dot(Axis(iv)) >= 0 ? 1 : -1;
            columns = spread.Select(v => v * vSign).OrderBy(v => v).ToList();
            // The group's points sit midway across the columns. For example, columns at -60 and 60
            // give a column offset of 0, and the Y spacings are then centred on that line.
            columnOffset = (spread.Min() + spread.Max()) / 2;
            var depth = place.Positions.Average(q => q[n]);
            point = (along, side) => {
                var p = new double[3];
                p[n] = depth; p[iu] = along; p[iv] = side;
                return p;
            };
        } else {
            // A slanted direction: the hole frame is built from the holes' spread across it.
            if (place.Direction is not { Length: 3 } d || place.Positions.Count == 0) return null;
            direction = Global(d).Normalized();
            var all = place.Positions.Select(Global).ToList();
            // For a slanted direction, the hole frame's x axis runs towards the hole farthest from
            // the first one, flattened onto the plane square to the bolt direction.
            var v1 = all.OrderByDescending(p => (p - all[0]).Length).First() - all[0];
            v1 -= direction * v1.Dot(direction);
            // When all the holes lie on the bolt direction (a spread under 1 mm), x is taken
            // square to the direction from global Z. Global X is used instead when the direction
            // is nearly vertical.
            var x = v1.Length > 1.0 ? v1.Normalized()
                : (Math.Abs(direction.Z) < 0.9 ? new TeklaMcpServer.Services.Vec3(0, 0, 1) : new TeklaMcpServer.Services.Vec3(1, 0, 0))
                    .Cross(direction).Normalized();
            var y = direction.Cross(x).Normalized();
            rows = JointGeometry.Cluster(all.Select(p => p.Dot(x)), 2);
            var spread = JointGeometry.Cluster(all.Select(p => p.Dot(y)), 2);
            columns = spread.OrderBy(v => v).ToList();
            columnOffset = (spread.Min() + spread.Max()) / 2;
            var normal = direction;
            var depth = all.Average(p => p.Dot(normal));
            // The point is built in global terms and turned back into joint-frame coordinates, so
            // that loc can place it.
            point = (along, side) => Local(normal * depth + x * along + y * side);
        }
        var through = place.Through;
        // The second part passed is bolted to the first. Any further parts go to otherParts.
        var entry = new Dictionary<string, object?> {
            ["partToBeBolted"] = refOf(through[1]),
            ["partToBoltTo"] = refOf(through[0]),
            ["firstPoint"] = loc(point(rows.Min(), columnOffset)),
            ["secondPoint"] = loc(point(rows.Min() + 100, columnOffset)),
            ["boltSize"] = b.Size,
            ["spacingX"] = Spacing(rows),
            ["spacingY"] = Spacing(columns),
            ["boltDirection"] = new Dictionary<string, object?> {
                ["x"] = Math.Round(direction.X, 6), ["y"] = Math.Round(direction.Y, 6), ["z"] = Math.Round(direction.Z, 6),
            },
            ["boltType"] = b.Site ? "site" : "workshop",
        };
        // Parts beyond the first two are listed as other parts.
        if (through.Count > 2) entry["otherParts"] = through.Skip(2).Select(refOf).ToList();
        if (b.Standard.Length > 0) entry["boltStandard"] = b.Standard;
        if (b.Tolerance is { } tol && Math.Abs(tol - 2) > 0.01)
            entry["tolerance"] = tol;
        return new("obdedor_create_bolt_group", entry,
            $"Step {step}: {b.Bolts} x M{F(b.Size)} through {string.Join(" + ", through)}.",
            ["The bolt direction was read from the target joint; the group's Y spacings are centred on the line " +
             "through firstPoint."], null);
    }

    /// <summary>The builders' weld type for the reference's type (its first part when combined);
    /// fillet, with a note, for a type the builders cannot make.</summary>
    static string WeldType(string type, List<string> check) {
        // Only the first part of a combined type is used. For example, "bevel groove + fillet" is
        // looked up as WELD_TYPE_BEVEL_GROOVE.
        var first = (type ?? string.Empty).Split(new[] { " + " }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? string.Empty;
        if (first.Length == 0 || first.Equals("fillet", StringComparison.OrdinalIgnoreCase)) return "fillet";
        try {
            // A type the validation cannot parse throws, and the catch then falls back to fillet
            // with a note.
            return DetailValidation.ParseWeldType("WELD_TYPE_" + first.Replace(' ', '_').ToUpperInvariant(), "fillet", "weld type");
        } catch (ModelEditValidationException) {
            var note = $"The reference's weld type '{type}' cannot be made by the builders; the draft uses fillet (change it after with obdedor_modify_welds).";
            if (!check.Contains(note)) check.Add(note);
            return "fillet";
        }
    }

    /// <summary>Runs obdedor_build_plate_connection's own argument checks on a draft: null when it
    /// passes, else the refusal.</summary>
    public static string? ValidatePlateDraft(IReadOnlyDictionary<string, object?> args) {
        try {
            // The draft is serialised and read back into the tool's own DTOs, so that it passes
            // through the same checks a real call would.
            using var document = JsonDocument.Parse(JsonSerializer.Serialize(args));
            var root = document.RootElement;
            T? ArgumentOf<T>(string name) where T : class =>
                root.TryGetProperty(name, out var value)
                    ? JsonSerializer.Deserialize<T>(value.GetRawText(), ReadOptions)
                    : null;
            // The members are passed as null, so only the arguments themselves are checked here.
            PlateConnectionValidation.Validate(null, null,
                ArgumentOf<List<PlateConnectionPlateDto>>("plates"),
                ArgumentOf<List<PlateConnectionBoltsDto>>("bolts"),
                ArgumentOf<List<PlateConnectionWeldDto>>("welds"),
                ArgumentOf<PlateConnectionFittingDto>("fitting"),
                null, false, false);
            return null;
        } catch (ModelEditValidationException exception) {
            return exception.Message;
        } catch (JsonException exception) {
            return "the draft is not valid JSON for the tool: " + exception.Message;
        }
    }

    /// <summary>
    /// The turn about a bent plate's first leg that puts its width onto the bend line (Tekla's
    /// FRONT frame is the first leg's), with a note; no turn when the bend line is level, when the
    /// target's frame is unknown, or when the first leg is vertical.
    /// </summary>
    internal static (double? Rotation, string Note) BentRotation(RecipePart p, RebuildTarget? target) {
        double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        double Len(double[] a) => Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
        double[] Unit(double[] a) => new[] { a[0] / Len(a), a[1] / Len(a), a[2] / Len(a) };
        double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        // Only a bent plate with a path of at least three points and a recorded bend line gets a
        // turn.
        if (p.Path is not { Count: >= 3 } path || p.From is null || p.To is null) return (null, string.Empty);
        if (target?.Out is not { Length: 3 } o || target.Up is not { Length: 3 } u || target.Across is not { Length: 3 } c)
            return (null, p.Name + ": if its bend line is not level, give primary and secondary so the draft can turn the plate (position.rotationOffset) " +
                          "onto the bend line; without the target joint the global direction of the bend line is not known.");
        double[] Global(double[] q) => new[] {
            o[0] * q[0] + u[0] * q[1] + c[0] * q[2],
            o[1] * q[0] + u[1] * q[1] + c[1] * q[2],
            o[2] * q[0] + u[2] * q[1] + c[2] * q[2],
        };
        var bendLine = Sub(Global(p.To), Global(p.From));
        // A zero-length bend line gives no turn and no note.
        if (Len(bendLine) < 1e-06) return (null, string.Empty);
        bendLine = Unit(bendLine);
        var leg = Sub(Global(path[1]), Global(path[0]));
        // A first leg within about 2.6 degrees of vertical (|z| > 0.999) gets no turn, only a
        // note.
        if (Len(leg) < 1e-06 || Math.Abs(Unit(leg)[2]) > 0.999)
            return (null, p.Name + ": its first leg is vertical, where Tekla's local frame is not d x Z; check with obdedor_sketch that the plate's width runs along the bend line and turn it with position.rotationOffset if not.");
        leg = Unit(leg);
        var across = Cross(leg, bendLine);
        // A leg along the bend line gives no plane to turn into.
        if (Len(across) < 1e-06) return (null, string.Empty);
        var offset = PartOrientation.RotationOffset(new double[3], leg, Unit(across));
        // The offset is brought into (-90, 90], because a plate turned half a turn lies along the
        // same line. For example, 120 becomes -60.
        offset = offset > 90 ? offset - 180 : offset <= -90 ? offset + 180 : offset;
        // The angle is between the bend line and horizontal, clamped so that Asin stays defined.
        var level = Math.Asin(Math.Min(1, Math.Abs(bendLine[2]))) * 180 / Math.PI;
        var roll = Math.Round(offset, 2);
        // A turn under 0.05 degrees counts as none, so rotation FRONT is left as it is.
        return Math.Abs(roll) < 0.05
            ? ((double?)null, p.Name + $": the bend line is level ({F(Math.Round(level, 1))} degrees from horizontal), so the width already runs along it with rotation FRONT.")
            : ((double?)roll, p.Name + $": the bend line is {F(Math.Round(level, 1))} degrees from horizontal, so position.rotationOffset = " +
                              $"{F(roll)} turns the plate's width onto it (on every leg: Tekla carries the first leg's frame through the bend).");
    }

    /// <summary>The bent plate's profile: the recorded PL thickness*width when its width matches the
    /// bend line's length (within 2 mm), otherwise PL thickness*bend line length, with a note.</summary>
    static string BentProfile(RecipeDetail d, RecipePart p, List<string> check) {
        // A missing thickness drafts as PL0.
        var thickness = d.Thickness ?? 0;
        var length = p.From is not null && p.To is not null
            ? Math.Sqrt(p.From.Zip(p.To, (x, y) => (x - y) * (x - y)).Sum()) : 0;
        var profile = p.Profile ?? d.Profile;
        // Matches a "PLthickness*width" profile, in any case, with the width in group 2.
        var recorded = profile is null ? null : Regex.Match(profile, @"^PL(\d+(?:\.\d+)?)\*(\d+(?:\.\d+)?)$", RegexOptions.IgnoreCase);
        // The recorded width is kept when it is within 2 mm of the bend line's length, or when
        // there is no length to compare with. Otherwise the profile is rebuilt from the bend line.
        if (recorded is { Success: true } && double.TryParse(recorded.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var recordedWidth)
            && (length <= 0 || Math.Abs(recordedWidth - length) <= 2))
            return profile!.ToUpperInvariant();
        // The length is rounded to whole millimetres. For example, 149.6 mm gives "PL8*150" for an
        // 8 mm plate.
        var made = $"PL{F(thickness)}*{F(Math.Round(length))}";
        check.Add(p.Name + " is a bent plate: the draft makes it a polybeam " + made + " along its bend path (leg end, bend, leg end)" +
                  (recorded is { Success: true } ? $"; the reference part's profile is {profile}, but its solid is {F(Math.Round(length))} mm along the bend line (cut?)." : "."));
        return made;
    }

    /// <summary>
    /// Halves round away from zero. For example, 2.25 becomes 2.3 and -2.25 becomes -2.3.
    /// </summary>
    static double R1(double v) => Math.Round(v, 1, MidpointRounding.AwayFromZero);

    /// <summary>
    /// For example, 12.0 prints as "12" and 12.46 prints as "12.5", always with a "." separator.
    /// </summary>
    static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
}
