/*
 * Plans and builds a welded cap plate on top of a vertical column under a level member, all inside
 * the callback given to GlobalPlane.Run. Build resolves the two members from explicit GUIDs or the
 * model selection. PlanJoint then sets up a joint frame at the column top and has CapPlatePlanner
 * lay out the plates and bolts, and catalog and site checks follow. Any entry in Problems stops
 * the call before the model changes. A dry run returns the plan, with an optional preview and
 * sketch. A real run passes the confirmation gate, and Apply inserts the fitting, plates, welds
 * and bolts in order, recording each in CreatedObjects so a failure can be rolled back before the
 * optional commit. One Joint instance carries the frame, the plan, the created GUIDs and the
 * Checks, Warnings and Problems lists that become the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Services;

/// <summary>
/// Builds a horizontal welded cap plate on the top end of a vertical I/H column, under a level member
/// (an I/H or rectangular hollow section) that runs along the column's web or along its flanges, plus an
/// optional bearing plate under the member (<see cref="CapPlatePlanner"/>).
///
/// The column is fitted at the plate's underside, the cap plate is welded to the column, the bearing
/// plate to the member, and one bolt group joins the cap plate to the bearing plate or to the member.
/// A dry run plans (and optionally previews and sketches) the connection; a real run needs confirm,
/// deletes everything it created when a step fails, checks the bolts and the assemblies in the model
/// and can commit.
/// </summary>
public static class CapPlateConnectionOperations
{
    /// <summary>
    /// Refusal text handed to ConnectionBuildConfirm.Require together with ConfirmKind when a real
    /// run is requested; the dry-run branch never reaches it.
    /// </summary>
    public const string ConfirmRefusal =
        "Refused: dryRun=false needs confirm=true - the column is fitted (changed) and a cap plate, bolts" +
        " and a weld are created. Run with dryRun=true first and check the plate and the bolt positions" +
        " with the user.";
    public const string ConfirmKind = "buildCapPlate";

    // Column / member orientation tests.
    private const double Square = 0.9998;   // cos 1 degree
    /// <summary>
    /// Square is compared with the absolute Z of unit directions and with absolute dot products of
    /// plan directions, so "vertical" or "parallel" means within about 1 degree. Level bounds a
    /// member's along-Z, which for a unit vector is the sine of its slope.
    /// </summary>
    private const double Level = 0.01746;   // sin 1 degree

    /// <summary>
    /// The selection loop throws as soon as the eleventh beam is seen, before any member is
    /// measured.
    /// </summary>
    private const int MaxSelected = 10;

    /// <summary>
    /// Single entry point. Member resolution errors throw ModelEditValidationException out of this
    /// method, while planning, catalog and site findings go into the joint's Problems list and
    /// produce a refused result instead.
    /// </summary>
    public static CapPlateConnectionResultDto Build(Model model, CapPlateConnectionSpec spec,
        bool dryRun, bool confirm, bool commit, string? commitMessage, ILogger logger)
    {
        return GlobalPlane.Run(model, () =>
        {
            // Throws when the GUIDs cannot be resolved or the selection is not exactly one column
            // plus one other member.
            var (column, member) = ResolveMembers(model, spec.Column, spec.Member);
            var j = new Joint(column, member);
            // PlanJoint returns at its first refusal, so later steps test Problems.Count instead
            // of assuming a plan exists.
            PlanJoint(j, spec);
            j.Checks.Add("Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's facePlanes gives its two faces.");

            // Catalog checks run only on a clean plan. Profiles and materials are de-duplicated,
            // so a cap plate and bearing plate with the same thickness and material are checked
            // once.
            if (j.Problems.Count == 0)
            {
                var profiles = spec.Bearing is null ? new List<string> { j.Profile } : new List<string> { j.Profile, j.BearingProfile! };
                var materials = spec.Bearing is null ? new List<string> { j.Material } : new List<string> { j.Material, j.BearingMaterial! };
                var refusal = CatalogChecks.Refusal(CatalogChecks.Run(profiles.Distinct().ToList(), materials.Distinct().ToList()));
                if (refusal is not null) j.Problems.Add(refusal);
            }
            // CheckSite reads j.Plan and the plate outlines, so it runs only when planning and the
            // catalog check found no problem; it can add a refusal for an existing connection.
            if (j.Problems.Count == 0)
                CheckSite(model, j, spec);

            // Planned object count for the edit summary: fitting, cap plate, its weld and the bolt
            // group, plus the bearing plate and its weld when one is specified.
            int partsPlanned = spec.Bearing is null ? 4 : 6; // plate, bolt group, weld, fitting (+ bearing plate and its weld)

            // Refusal path: nothing has been inserted yet, so there is nothing to roll back and
            // the summary reports one request with zero successes.
            if (j.Problems.Count > 0)
                return Result(j, ModelEditValidation.Summarize(
                        requested: 1, succeeded: 0, dryRun, commit,
                        commitResult: null, anyChanged: false, commitError: null, notRun: 0),
                    rolledBack: false, success: false,
                    message: "Refused: fix every item in problems and call again; nothing was changed.");

            // The same summary text is used in the dry-run message and in the confirmation
            // description.
            var keySummary = spec.Bearing is null
                ? string.Format(CultureInfo.InvariantCulture,
                    "1 cap plate, 1 bolt group ({0} bolt(s)), 1 fitting and 1 weld", j.Plan!.Bolts.Count)
                : string.Format(CultureInfo.InvariantCulture,
                    "1 cap plate, 1 bearing plate, 1 bolt group ({0} bolt(s)), 1 fitting and 2 welds", j.Plan!.Bolts.Count);

            // A dry run inserts no parts; only preview graphics are drawn when Preview is set.
            if (dryRun)
            {
                var plannedGeometry = PlanGeometry(j, spec);
                var message = "DRY RUN: " + keySummary + " planned. Check the plate size, the bolt positions and the plate levels against the drawing, then run again with dryRun=false and confirm=true.";
                IReadOnlyList<int>? previewIds = null;
                if (spec.Preview)
                {
                    // Preview failures become warnings and their description is appended to the
                    // message; the dry run still reports success.
                    var drawn = ConnectionPreview.Draw(plannedGeometry, logger);
                    previewIds = drawn.Ids;
                    j.Warnings.AddRange(drawn.Failures.Select(f => "WARNING: preview: " + f));
                    message += ConnectionPreview.Describe(drawn);
                }
                var dry = Result(j, ModelEditValidation.Summarize(
                        requested: partsPlanned, succeeded: partsPlanned,
                        dryRun: true, commit, commitResult: null, anyChanged: true, commitError: null, notRun: 0),
                    success: true, rolledBack: false, message, plannedGeometry, previewIds);
                // The sketch input is attached with a record copy only when Sketch is requested.
                return spec.Sketch ? dry with { SketchInput = SketchInputFor(j, spec) } : dry;
            }

            // The confirmation gate is placed after the dry-run branch, so only real runs reach
            // it. It gets the refusal text, a description of the change and the column top as its
            // location.
            ConnectionBuildConfirm.Require(model, confirm, ConfirmKind, "Build cap plate", ConfirmRefusal,
                "Build the cap plate (PL" + MemberFrameOperations.Format(spec.PlateThickness) + ") on the column " + ConnectionBuildConfirm.Member(j.Column)
                    + " under the " + ConnectionBuildConfirm.Member(j.Member), ConnectionBuildConfirm.TopOf(j.Column), "Creates " + keySummary + "; the column is fitted",
                1);
            // Checked after confirmation and immediately before the first insert.
            MacroGuard.ThrowIfMacroRunning();

            // Collects every object Apply inserts, including welds and the bolt group, so that
            // Rollback can delete them again if a later step fails.
            var created = new CreatedObjects();
            string? failure;
            try
            {
                // Apply returns null on success or a failure message. An exception is turned into
                // a message as well, so both kinds of failure take the same rollback path.
                failure = Apply(model, j, spec, created, logger);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "build cap plate connection threw.");
                failure = "The build threw: " + ex.Message;
            }

            if (failure is not null)
            {
                // Rollback returns how many created objects are still in the model; rolledBack is
                // reported true only when that count is zero.
                var left = EndPlateConnectionOperations.Rollback(created, logger, "cap plate connection");
                j.Problems.Add(failure);
                if (left > 0)
                    j.Problems.Add(string.Format(CultureInfo.InvariantCulture,
                        "WARNING: {0} object(s) created before the failure could not be deleted; check the model.", left) +
                        (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join(", ", created.Untracked) + "." : string.Empty));
                return Result(j, EndPlateConnectionOperations.FailureSummary(partsPlanned, commit, left),
                    success: false, rolledBack: left == 0,
                    message: "Failed; everything this call created was deleted again" + (left > 0 ? " except what is listed in problems." : "."));
            }

            // Commit is attempted only after every step of Apply succeeded; its note goes into the
            // edit summary.
            var committed = ModelEditOperations.CommitIfRequested(model, dryRun: false, commit, anyChanged: true,
                commitMessage, "build_cap_plate_connection", logger, out var commitNote);
            return Result(j, ModelEditValidation.Summarize(
                    requested: partsPlanned, succeeded: created.Count,
                    dryRun: false, commit, committed, anyChanged: true, commitNote, notRun: 0),
                rolledBack: false, success: true,
                message: string.Format(CultureInfo.InvariantCulture,
                    "Built: {0} object(s) created. Read the warnings (bolt positions, which parts the bolts pass, the weld and the assembly were checked in the model).", created.Count));
        });
    }

    // Resolve and measure both members. With column and member given, use those two; otherwise the model
    // selection must be exactly one vertical member (the column) plus one member on it.
    private static (MemberFrame column, MemberFrame member) ResolveMembers(Model model, string? column, string? member)
    {
        // Both GUIDs must be given for them to be used. With only one of them, it is ignored and
        // the selection decides. No orientation check happens here; PlanJoint checks the column
        // and the member.
        if (column is not null && member is not null)
            return (Measure(model, column, "column"), Measure(model, member, "member"));

        var guids = new List<string>();
        var selector = new ModelObjectSelector();
        var it = selector.GetSelectedObjects();
        while (it.MoveNext())
        {
            // Only Beam objects are counted; other selected objects such as plates or bolts are
            // skipped.
            if (it.Current is Beam b)
            {
                guids.Add(b.Identifier.GUID.ToString());
                if (guids.Count > MaxSelected)
                    throw new ModelEditValidationException(string.Format(CultureInfo.InvariantCulture,
                        "More than {0} members are selected; select the column and the member on it, or pass column and member.", MaxSelected));
            }
        }
        var selected = guids.Select(g => Measure(model, g, "selected member " + g)).ToList();
        // Vertical means the absolute along-Z is at least 0.9998. For example, three selected
        // members of which two are vertical and neither is typed COLUMN give two candidates, and
        // the call throws.
        var verticals = selected.Where(f => Math.Abs(f.Along.Z) >= Square).ToList();
        var columns = verticals.Where(f => string.Equals(f.PartType, "COLUMN", StringComparison.OrdinalIgnoreCase)).ToList();
        // COLUMN type wins; otherwise, with exactly one vertical member there is no ambiguity to report.
        var candidates = columns.Count > 0 ? columns : verticals;
        // The member is whatever is not a candidate. A COLUMN-typed column plus a vertical post
        // therefore makes the post the member, which PlanJoint then refuses for its slope.
        var others = selected.Where(f => !candidates.Contains(f)).ToList();
        if (candidates.Count != 1 || others.Count != 1)
            throw new ModelEditValidationException(string.Format(CultureInfo.InvariantCulture,
                "Select exactly the column and the member bearing on it ({0} beam(s)/column(s) selected, {1} of them vertical), or pass column and member.",
                selected.Count, verticals.Count));
        return (candidates[0], others[0]);
    }

    /// <summary>
    /// A GUID that cannot be resolved throws, with the role as prefix so the message says which
    /// input failed.
    /// </summary>
    private static MemberFrame Measure(Model model, string guid, string role)
    {
        var part = ModelEditOperations.Resolve(model, guid, out var note)
            ?? throw new ModelEditValidationException(role + ": " + note);
        return MemberFrameOperations.Measure(model, part, role);
    }

    // --- Horizontal plate (cap plate / bearing plate) on a vertical column ---------------------

    // Measures the column's top end and the member, and plans the plate, the bolt pattern and the
    // optional bearing plate. All in global model mm.
    private static void PlanJoint(Joint j, CapPlateConnectionSpec spec)
    {
        var column = j.Column;
        var member = j.Member;
        // The same part given as both roles is refused first, before any geometry is read.
        if (column.Id == member.Id)
        {
            j.Problems.Add("column and member are the same part."); return;
        }
        // Only I/H columns pass, because the planner call below reads the column's height, width,
        // flange and web thickness with the null-forgiving operator.
        if (!column.IsISection)
        {
            j.Problems.Add("The column (" + column.Profile + ") cannot be used: " + column.MissingForISection() + ". This tool supports I/H columns (HEA, HEB, IPE, UB, UC, ...)."); return;
        }
        if (Math.Abs(column.Along.Z) < Square)
        {
            // Tilt angle from the column's Z component: for example, Z = 0.99 gives acos(0.99),
            // about 8.1 degrees, which is refused.
            var perot = Math.Acos(Math.Min(1, Math.Abs(column.Along.Z))) * 180 / Math.PI;
            j.Problems.Add(Invariant($"The column ({column.Profile}) is tilted {perot:0.#} degrees from vertical; this tool builds cap plates on vertical columns only.")); return;
        }
        // The column's top end: its end face when it runs upward, its start face otherwise.
        var refFace = column.Along.Z > 0 ? column.EndFace : column.StartFace;

        // The joint frame: E1 is the column's web direction in plan, E2 across it, E3 global up.
        j.E3 = new Vec3(0, 0, 1);
        // The column's profile up-axis projected into plan. For a vertical column it is horizontal
        // with length near 1; a length under 0.5 means it points mostly up and no web direction
        // can be taken.
        var dAcross = new Vec3(column.Up.X, column.Up.Y, 0);
        if (dAcross.Length < 0.5)
        {
            j.Problems.Add("The column's web direction could not be read in plan (its profile up-axis is " + Direction(column.Up) + ")."); return;
        }
        j.E1 = dAcross.Normalized();
        // Across is up crossed with along, giving a right-handed horizontal frame: for E1 = +X, E2
        // = +Y.
        j.E2 = j.E3.Cross(j.E1).Normalized();

        // The member must be level, an I/H or rectangular hollow section, upright, and run along the
        // column's web or along its flanges.
        if (Math.Abs(member.Along.Z) > Level)
        {
            // Slope from the member's Z component: for example, Z = 0.05 gives about 2.9 degrees,
            // which exceeds the 1 degree limit.
            var mdeg = Math.Asin(Math.Min(1, Math.Abs(member.Along.Z))) * 180 / Math.PI;
            j.Problems.Add(Invariant($"The member ({member.Profile}) slopes {mdeg:0.#} degrees; a cap plate here is horizontal, so the member must be level within 1 degree. ") +
                "A sloping rafter or chord needs a wedge or a sloped plate; build that with obdedor_build_plate_connection or by hand.");
            return;
        }
        var gussetClass = GussetPlanner.Classify(member.ProfileType, member.Profile);
        string memberKind;
        if (gussetClass == "I" && member.IsISection) memberKind = "I";
        else if (gussetClass == "rectangular") memberKind = "RHS";
        else
        {
            j.Problems.Add("The member (" + member.Profile + ", profile type '" + (member.ProfileType ?? "unknown") + "') is neither an I/H section nor a rectangular hollow section; this tool bolts those two to a cap plate."); return;
        }
        // Catalog section sizes are preferred, with the measured values as fallback.
        var secZ = member.Height ?? member.MeasuredHeight;
        var secY = member.Width ?? member.MeasuredWidth;
        double secHeight, secWidth;
        // Section depth and width follow the member's orientation. An upright member keeps its
        // height as depth. An RHS lying with its side vertical swaps them: Height 200 and Width
        // 100 give a depth of 100 and a width of 200. An I-section on its side is refused.
        if (Math.Abs(member.Up.Z) >= Square) { secHeight = secZ; secWidth = secY; }
        else if (memberKind == "RHS" && Math.Abs(member.Side.Z) >= Square) { secHeight = secY; secWidth = secZ; }
        else
        {
            j.Problems.Add("The member (" + member.Profile + ") is rotated about its axis (its section's up is " + Direction(member.Up) + "); an I-section must stand with its web vertical, a hollow section with a face down.");
            return;
        }
        if (secHeight <= 0 || secWidth <= 0)
        {
            j.Problems.Add("The member's (" + member.Profile + ") section size could not be read."); return;
        }
        // The member is level within 1 degree, so its plan projection has length close to 1 before
        // normalising.
        var planAlong = new Vec3(member.Along.X, member.Along.Y, 0).Normalized();
        string memberAxis;
        // The member is "along" when it is parallel to E1 within about 1 degree and "across" when
        // it is parallel to E2; the sign of the dot product does not matter.
        if (Math.Abs(planAlong.Dot(j.E1)) >= Square) memberAxis = "along";
        else if (Math.Abs(planAlong.Dot(j.E2)) >= Square) memberAxis = "across";
        else
        {
            var angled = Math.Acos(Math.Min(1, Math.Abs(planAlong.Dot(j.E1)))) * 180 / Math.PI;
            j.Problems.Add(Invariant($"The member ({member.Profile}) runs {angled:0.#} degrees off the column's web direction; this tool needs it along the web or along the flanges (within 1 degree)."));
            return;
        }

        // Underside of the member: the mean Z of its two end faces minus half the section depth.
        // For faces at z 3000 and a depth of 300, that is 2850.
        var memberBottom = (member.StartFace.Z + member.EndFace.Z) / 2 - secHeight / 2;
        // The origin sits in plan at the column's top-end centre. Its Z is the cap plate
        // underside: the member bottom minus the plate thickness minus any bearing plate
        // thickness. For example, 2850 - 20 - 15 = 2815, so the cap plate, the bearing plate and
        // the member stack without gaps.
        j.Origin = new Vec3(refFace.X, refFace.Y, memberBottom - spec.PlateThickness - (spec.Bearing?.Thickness ?? 0));

        var memberDir = memberAxis == "along" ? j.E1 : j.E2;
        var acrossDir = memberAxis == "along" ? j.E2 : j.E1;
        // End-face positions relative to the origin. Projected on acrossDir they give the member's
        // offset from the column centre; projected on memberDir they give its extent, taken as min
        // and max so either end order works.
        var startPlan = member.StartFace - j.Origin;
        var endPlan = member.EndFace - j.Origin;
        var acrossMember = startPlan.Dot(acrossDir);
        var alongValues = new[] { startPlan.Dot(memberDir), endPlan.Dot(memberDir) };
        var wall = memberKind == "RHS" ? HollowWall(member) : 0;

        // The member's description for the planner. Missing flange, web or root values are passed
        // as 0.
        var memberBolt = new CapPlateMember(member.Profile, memberKind,
            Depth: secHeight, Width: secWidth, Tf: member.FlangeThickness ?? 0, Tw: member.WebThickness ?? 0, Wall: wall, R: member.RootRadius ?? 0,
            memberAxis, Math.Round(acrossMember, 3), alongValues.Min(), alongValues.Max(), memberBottom);
        j.Bearing = memberBolt;

        // The planner works in the joint frame, with the column's top-end Z as its reference for
        // the fit distance.
        j.Plan = CapPlatePlanner.Plan(
            new CapPlateColumn(column.Profile, column.Height!.Value, column.Width!.Value,
                column.FlangeThickness!.Value, column.WebThickness!.Value, column.RootRadius ?? 0, refFace.Z),
            memberBolt, spec);
        j.Checks.Add("Joint frame: along (the " + column.Profile + "'s web direction) = " + Direction(j.E1) + ", across (its flanges) = " + Direction(j.E2) + ", up = global +Z; " +
                Invariant($"origin at the column's top-end centre ({refFace.X:0.#}, {refFace.Y:0.#}) on the plate's underside (z = {j.Origin.Z:0.#})."));
        j.Checks.AddRange(j.Plan.Checks);
        j.Warnings.AddRange(j.Plan.Warnings);
        // Planner problems are merged into the joint, so a planner refusal refuses the whole
        // build.
        j.Problems.AddRange(j.Plan.Problems);

        j.Profile = "PL" + MemberFrameOperations.Format(spec.PlateThickness);
        // The cap plate material defaults to the column's material, and the bearing plate material
        // defaults to the cap plate's.
        j.Material = spec.PlateMaterial ?? column.Material;
        var bspec = spec.Bearing;
        if (bspec is not null)
        {
            j.BearingProfile = "PL" + MemberFrameOperations.Format(bspec.Thickness);
            j.BearingMaterial = bspec.Material ?? j.Material;
        }
        // Only reported when the plan itself had no problems, so a refused plan is not cluttered
        // with this warning.
        if (memberKind == "I" && member.RootRadius is null && j.Plan.Problems.Count == 0)
            j.Warnings.Add("The member's root radius could not be read from the catalog and was taken as 0; the bolts' room beside its web is optimistic.");
    }

    // The hollow section's wall: the last number of its profile name (50*30*5) when it is plausible,
    // otherwise the catalog's web or flange thickness.
    private static double HollowWall(MemberFrame m)
    {
        // Profile names are split on '*', 'X' and '/' after upper-casing. "RHS200*100*8" gives the
        // last token 8, which is accepted because it is below min(200, 100) / 2 = 50. "RHS200*100"
        // gives 100, which fails that test and falls back to the catalog thickness.
        var tokens = m.Profile.ToUpperInvariant().Split(new[] { '*', 'X', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length >= 2 && double.TryParse(tokens[tokens.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var fromName)
            && fromName > 0 && fromName < Math.Min(m.Height ?? double.MaxValue, m.Width ?? double.MaxValue) / 2)
            return fromName;
        return m.WebThickness ?? m.FlangeThickness ?? 0;
    }

    // Connection-site checks: a column top already carrying a plate or bolts is refused (or only warned
    // about with allowExisting), members reaching into the planned plates are warned about, and the plan
    // is checked to touch the member and the column. Only the existing-connection check refuses.
    private static void CheckSite(Model model, Joint j, CapPlateConnectionSpec spec)
    {
        // Runs only when a plan exists; the method relies on j.Plan and the plate outlines.
        var plan = j.Plan!;
        // The column and the member themselves are excluded from the site search, since both touch
        // the plates by design.
        var own = new HashSet<int> { j.Column.Id, j.Member.Id };
        var plateBox = ConnectionSiteCheck.PlateBox(j.PlateOutline, spec.PlateThickness);
        var boxes = new List<(string What, Box Box)> { ("cap plate", plateBox) };
        var bspec = spec.Bearing;
        if (bspec is not null)
            boxes.Add(("bearing plate", ConnectionSiteCheck.PlateBox(j.BearingOutline, bspec.Thickness)));

        // A member reaching into both plate boxes is warned about once: HashSet.Add returns false
        // for an id already seen, inside the Where filter.
        var warnedMembers = new HashSet<int>();
        foreach (var (what, box) in boxes)
        {
            var site = ConnectionSiteCheck.Find(model, box, own);
            var connection = site.Where(o => o.IsConnectionMaterial).Select(o => o.Description).ToList();
            if (connection.Count > 0)
            {
                var note = "existing " + string.Join("; ", connection) + " already in the space of the planned " + what +
                    ": this column top looks connected already. Delete the old plate or bolts first" +
                    (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway.");
                (spec.AllowExisting ? j.Warnings : j.Problems).Add(spec.AllowExisting ? "WARNING: " + note : ExistingConnectionSignal.Note(note, allowExisting: false));
            }
            foreach (var o in site.Where(o => !o.IsConnectionMaterial && warnedMembers.Add(o.Id)))
                j.Warnings.Add("WARNING: " + (string.IsNullOrEmpty(o.Profile) ? o.Description : string.Format("the {0} ({1} {2})", o.Profile, o.TypeName, o.Id))
                    + " reaches into the space of the planned " + what + "; it is a member arriving at the column top, not an existing plate, so it does not block the build, but the plate will clash with it: fit or cut it (obdedor_add_fitting).");
        }

        // The plate's own contact with the member (the last box: the bearing plate when there is one,
        // since the member bears on it).
        var bearingBox = boxes[boxes.Count - 1].Box;
        // The last box is the bearing plate when there is one, otherwise the cap plate; this is
        // the plate the member sits on.
        var bearingWhat = boxes[boxes.Count - 1].What;
        Solid? memberSolid = null;
        // An unreadable solid leaves memberSolid null, which the probe treats as no contact.
        try { memberSolid = j.Member.Part.GetSolid(); } catch { } // unreadable solid: no contact found
        // The search reaches 1000 mm, and contact is accepted within 2 mm.
        var contact = SolidProbe.NearestContact(bearingBox, memberSolid, 1000.0);
        if (contact is { } c && c.Distance <= 2.0)
            j.Checks.Add("The planned " + bearingWhat + " touches the " + j.Member.Profile + " (checked against the model), so the member bears on it.");
        else
            j.Warnings.Add(contact is { } miss
                ? Invariant($"WARNING: the planned {bearingWhat} would not touch the {j.Member.Profile}: its nearest surface is {miss.Distance:0.#} mm away on the plate's {miss.Side} side. Check the member's level.")
                : "WARNING: the planned " + bearingWhat + " would not touch the " + j.Member.Profile + " (nothing within 1000 mm). Check the member's level.");

        // When the column top is at least 0.05 mm from the plate underside, the current solid
        // cannot show contact. The fitting will move the top end, so the method returns here and
        // skips the column probe.
        if (Math.Abs(plan.FitDistance) >= 0.05)
        {
            j.Checks.Add(Invariant($"The column's top end is {Math.Abs(plan.FitDistance):0.#} mm from the plate underside now; the fitting puts it on the plate, which gives the weld its contact."));
            return;
        }
        Solid? columnSolid = null;
        try { columnSolid = j.Column.Part.GetSolid(); } catch { }
        // The column contact probe is only reached when the top end already lies at the plate
        // underside.
        var colContact = SolidProbe.NearestContact(plateBox, columnSolid, 1000.0);
        if (colContact is { } cc && cc.Distance <= 2.0)
            j.Checks.Add("The planned cap plate touches the " + j.Column.Profile + " (checked against the model), so its weld has contact.");
        else
            j.Warnings.Add("WARNING: the planned cap plate would not touch the " + j.Column.Profile + "; check the column's top end before building.");
    }

    // --- Apply ---------------------------------------------------------------------------------

    private static string? Apply(Model model, Joint j, CapPlateConnectionSpec spec, CreatedObjects created, ILogger logger)
    {
        // Order matters. The fitting comes first, then the cap plate and its weld, then the
        // bearing plate and its weld, and the bolts last, because they need both plate GUIDs. Each
        // object goes into created right after its insert succeeds, so a later failure deletes it
        // again.
        var plan = j.Plan!;

        // 1. The fitting on the column at the plate's underside: its plane is through the joint origin,
        //    spanned by the column's web direction and the direction across it.
        var fitting = new Tekla.Structures.Model.Fitting();
        fitting.Father = j.Column.Part;
        // A horizontal plane through the joint origin, spanned by E1 and E2, so the column is
        // fitted at the cap plate's underside.
        fitting.Plane = new Tekla.Structures.Model.Plane
        {
            Origin = new Point(j.Origin.X, j.Origin.Y, j.Origin.Z),
            AxisX = new Vector(j.E1.X, j.E1.Y, j.E1.Z),
            AxisY = new Vector(j.E2.X, j.E2.Y, j.E2.Z),
        };
        if (!fitting.Insert())
            return "Tekla rejected the fitting on the column " + j.Column.Guid + ".";
        created.Add(fitting);
        j.FittingGuid = fitting.Identifier.GUID.ToString();
        logger.LogInformation("MUTATION cap plate connection: fitting {Fitting} on column {Column}.", j.FittingGuid, j.Column.Guid);

        // 2. The cap plate and its bearing plate, each with its weld.
        var plate = PartFactory.Create("plate", j.PlateOutline.Select(v => new PointDto(v.X, v.Y, v.Z)).ToList(), null);
        PartFactory.Apply(plate, j.Profile, j.Material, j.Column.Class, "CAP PLATE", null, new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0));
        if (!plate.Insert())
            return "Tekla rejected the cap plate.";
        created.Add(plate);
        j.PlateGuid = plate.Identifier.GUID.ToString();
        j.PlateId = plate.Identifier.ID;
        logger.LogInformation("MUTATION cap plate connection: cap plate {Guid}.", j.PlateGuid);

        // Weld returns an error text or null; it also records the weld in created and j.Welds.
        var err = EndPlateConnectionOperations.Weld(model, j.Column.Guid, j.PlateGuid, plan.WeldSize,
            "column to cap plate", j.Warnings, created, logger, j.Welds);
        if (err is not null) return err;

        Part? bearingPlate = null;
        if (spec.Bearing is not null)
        {
            bearingPlate = PartFactory.Create("plate", j.BearingOutline.Select(v => new PointDto(v.X, v.Y, v.Z)).ToList(), null);
            // The bearing plate takes the member's class, and CheckAssembly later expects it in
            // the member's assembly.
            PartFactory.Apply(bearingPlate, j.BearingProfile!, j.BearingMaterial, j.Member.Class, "BEARING PLATE", null, new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0));
            if (!bearingPlate.Insert())
                return "Tekla rejected the bearing plate.";
            created.Add(bearingPlate);
            j.BearingGuid = bearingPlate.Identifier.GUID.ToString();
            j.BearingId = bearingPlate.Identifier.ID;
            logger.LogInformation("MUTATION cap plate connection: bearing plate {Guid}.", j.BearingGuid);
            err = EndPlateConnectionOperations.Weld(model, j.Member.Guid, j.BearingGuid, plan.BearingWeldSize,
                "member to bearing plate", j.Warnings, created, logger, j.Welds);
            if (err is not null) return err;
        }

        // 3. The bolts: one group from the cap plate to the bearing plate or the member, in global mm.
        var first = j.G(plan.BoltFirst);
        var second = j.G(plan.BoltSecond);
        var axis = j.D(plan.BoltAxis);
        var normal = axis.Normalized();
        var bs = plan.BoltSettings;
        var bp = spec.Bolts;
        // The cap plate is bolted to the bearing plate when there is one, otherwise directly to
        // the member.
        var boltSpec = new BoltSpec(
            PartToBeBolted: j.PlateGuid, PartToBoltTo: j.BearingGuid ?? j.Member.Guid, OtherParts: Array.Empty<string>(),
            FirstPoint: new LocationDto(first.X, first.Y, first.Z), SecondPoint: new LocationDto(second.X, second.Y, second.Z),
            Standard: bp.Standard, Size: bp.Size, SpacingX: plan.SpacingX, SpacingY: plan.SpacingY,
            BoltType: bp.BoltType, Tolerance: bs.Tolerance, CutLength: bs.CutLength, ExtraLength: bs.ExtraLength,
            Bolt: true, Nut1: bs.Nut1, Nut2: bs.Nut2, Washer1: bs.Washer1, Washer2: bs.Washer2, Washer3: bs.Washer3,
            Position: new PartPositionDto("MIDDLE", 0, "FRONT", 0, "MIDDLE", 0), BoltDirection: normal.ToVector(), ThreadInMaterial: bs.ThreadInMaterial);
        // Created without its own commit; the single commit happens at the end of Build after
        // every step.
        var bolts = DetailOperations.CreateBoltGroup(model, boltSpec, dryRun: false, commit: false, string.Empty, logger);
        if (!bolts.Success || bolts.Guid is null)
            return "Bolt group failed: " + bolts.Message;
        // Tracked by GUID so that rollback can delete the bolt group too.
        EndPlateConnectionOperations.TrackByGuid(model, bolts.Guid, bolts.Id, created);
        j.BoltGroupGuid = bolts.Guid;
        j.BoltGroups.Add(new BuiltObjectDto(Invariant($"bolts ({plan.Bolts.Count} M{bp.Size:0.#})"), bolts.Guid, bolts.Id));
        // Only warnings are copied, and those mentioning "miss part" are dropped; CheckBoltsPass
        // below reports for each part which bolts pass or miss.
        j.Warnings.AddRange((bolts.Checks ?? Array.Empty<string>()).Where(c => c.StartsWith("WARNING", StringComparison.Ordinal) && c.IndexOf("miss part", StringComparison.Ordinal) < 0));
        EndPlateConnectionOperations.CheckBoltPattern(model, bolts.Guid, j.Origin, j.D(plan.MemberDirection), j.D(plan.AcrossMember), plan.ExpectedBolts, j.Warnings);
        // These checks only add checks or warnings; they never fail the build, so built objects
        // stay in the model.
        CheckBoltsPass(model, j, plate, bearingPlate, axis);
        CheckAssembly(model, j, plate, j.Column, "cap plate");
        if (bearingPlate is not null)
            CheckAssembly(model, j, bearingPlate, j.Member, "bearing plate");
        return null;
    }

    // Checks the bolt length Tekla built against the planned grip, and which parts the bolts pass
    // through: the plates (and the member without a bearing plate) must be passed, the column (and the
    // member under a bearing plate) must be missed.
    private static void CheckBoltsPass(Model model, Joint j, Part plate, Part? bearingPlate, Vec3 axis)
    {
        // Any exception becomes a warning, so this check cannot trigger a rollback.
        try
        {
            var bolts = ModelEditOperations.Resolve(model, j.BoltGroupGuid!, out _) as BoltGroup;
            if (bolts is null)
            {
                j.Warnings.Add("Which parts the bolts pass was not checked: the bolt group could not be re-read."); return;
            }
            // Reads the group's current values from the model before its length and positions are
            // examined.
            bolts.Select();
            var grip = j.Plan!.Grip;
            var cutLength = BoltGroupReadOperations.ReadBoltLength(bolts);
            if (cutLength is { } cut)
            {
                var lengthNow = Invariant($"Tekla built the bolts {cut:0.#} mm long for a {grip:0.#} mm grip ")
                    + (bearingPlate is null ? Invariant($"(the plate and the {j.Member.Profile}'s material).") : "(the cap plate and the bearing plate).");
                // A 0.5 mm tolerance: a 60 mm bolt for a 60.4 mm grip passes (60.5 >= 60.4), while
                // a 61 mm grip gives a warning.
                if (cut + 0.5 < grip)
                    j.Warnings.Add("WARNING: " + lengthNow + " That is shorter than the grip: check cutLength (boltOptions) and the bolt catalog's lengths.");
                else
                    j.Checks.Add(lengthNow);
            }
            var positions = bolts.BoltPositions as System.Collections.ArrayList;
            var pts = (positions?.OfType<Point>() ?? Enumerable.Empty<Point>()).ToList();
            if (pts.Count == 0)
            {
                j.Warnings.Add("Which parts the bolts pass was not checked: the bolt positions could not be read."); return;
            }
            var direction = new Tekla.Structures.Geometry3d.Vector(axis.X, axis.Y, axis.Z);
            // The parts probed are the plates, then the member, then the column, each along the
            // bolt axis up to 5000 mm.
            var parts = new List<Part> { plate };
            if (bearingPlate is not null) parts.Add(bearingPlate);
            parts.Add(j.Member.Part);
            parts.Add(j.Column.Part);
            foreach (var hit in DetailOperations.BoltHitsPerPart(pts, parts, direction, 5000.0))
            {
                var id = hit.Part.Identifier.ID;
                var isColumn = id == j.Column.Id;
                var isMember = id == j.Member.Id;
                var what = isColumn ? "the " + j.Column.Profile + " column"
                    : isMember ? "the " + j.Member.Profile
                    : bearingPlate is not null && id == bearingPlate.Identifier.ID ? "the bearing plate"
                    : "the cap plate";
                // Bolts through the column, or through the member when a bearing plate carries it, are
                // the bad cases.
                var bad = isColumn || (isMember && bearingPlate is not null);
                if (hit.Unknown)
                    j.Warnings.Add("The bolts were not checked against " + what + ": its geometry could not be read.");
                else if (bad)
                {
                    // Bolts passing a part that must be missed: for example, 4 bolts with 1
                    // missing the column means 3 pass through it, which is a warning.
                    var hits = pts.Count - hit.Missed.Count;
                    if (hits == 0)
                        j.Checks.Add(string.Format(CultureInfo.InvariantCulture, "All {0} bolts miss {1} (checked in the model).", pts.Count, what));
                    else
                        j.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                            "WARNING: {0} of {1} bolts pass THROUGH {2}; they must pass the ", hits, pts.Count, what)
                            + (bearingPlate is null ? "plate and the member" : "two plates") + " only. Check the pattern against the section.");
                }
                else if (hit.Missed.Count == 0)
                    j.Checks.Add((pts.Count == 1 ? "The bolt passes" : "All " + pts.Count + " bolts pass") + " through " + what + " (checked in the model).");
                else
                    j.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                        "WARNING: {0} of {1} bolt{2} {3} {4}, e.g. at ", hit.Missed.Count, pts.Count,
                        pts.Count == 1 ? string.Empty : "s", hit.Missed.Count == 1 ? "misses" : "miss", what)
                        + string.Join(", ", hit.Missed.Take(3).Select(p => Invariant($"({p.X:0.#}, {p.Y:0.#}, {p.Z:0.#})"))) + ".");
            }
        }
        catch (Exception ex)
        {
            j.Warnings.Add("Which parts the bolts pass was not checked: " + ex.Message);
        }
    }

    // Checks that a built plate is in its owner's assembly (the owner's main part is its main part).
    private static void CheckAssembly(Model model, Joint j, Part built, MemberFrame owner, string what)
    {
        // Any exception becomes a warning rather than a failure.
        try
        {
            var guid = built.Identifier.GUID.ToString();
            if (ModelEditOperations.Resolve(model, guid, out _) is not Part part)
            {
                j.Warnings.Add("The " + what + "'s assembly was not checked: the plate could not be re-read."); return;
            }
            var main = part.GetAssembly()?.GetMainPart() as ModelObject;
            // Compared with the owner's assembly main part, or with the owner's own id when its
            // assembly cannot be read.
            var mainId = owner.Part.GetAssembly()?.GetMainPart() is ModelObject m ? m.Identifier.ID : owner.Id;
            if (main is not null && main.Identifier.ID == mainId)
                j.Checks.Add("The " + what + " is in the " + owner.Profile + "'s assembly (shop weld).");
            else
                j.Warnings.Add("WARNING: the " + what + " is not in the " + owner.Profile + "'s assembly (its main part is "
                    + (main is null ? "unknown" : main.Identifier.ID.ToString(CultureInfo.InvariantCulture)) + "). Check with obdedor_get_assembly; obdedor_add_to_assembly can fix it.");
        }
        catch (Exception ex)
        {
            j.Warnings.Add("The " + what + "'s assembly was not checked: " + ex.Message);
        }
    }

    // The planned plates and bolts (global mm) for a dry run's planned geometry and its model preview.
    private static PlannedConnectionGeometry PlanGeometry(Joint j, CapPlateConnectionSpec spec)
    {
        // Bolt points are placed on the cap plate mid-plane: local (A, C, PlateMidZ), converted to
        // global with G.
        var plan = j.Plan!;
        var parts = new List<PlannedPlate>
        {
            PlannedGeometryBuilder.Plate("cap_plate", j.PlateOutline, spec.PlateThickness),
        };
        if (spec.Bearing is not null)
            parts.Add(PlannedGeometryBuilder.Plate("bearing_plate", j.BearingOutline, spec.Bearing.Thickness));
        var bolts = new List<PlannedBoltGroup>
        {
            PlannedGeometryBuilder.Bolts("bolts",
                plan.Bolts.Select(b => j.G(new Vec3(b.A, b.C, plan.PlateMidZ))), spec.Bolts.Size),
        };
        return new PlannedConnectionGeometry(parts, bolts);
    }

    private static ConnectionSketchInput SketchInputFor(Joint j, CapPlateConnectionSpec spec)
    {
        var plate = spec.PlateThickness;
        var bolt = spec.Bolts.Size;
        var bearing = j.Bearing!;
        var memberShape = bearing.Shape == "RHS" ? "RHS" : "I";
        var memberInput = ConnectionSketchInputs.Member(j.Member, "member", null, memberShape);
        // An RHS wall taken from the profile name or the catalog replaces the sketch member's
        // default wall when it is positive.
        if (bearing.Shape == "RHS" && bearing.Wall > 0) memberInput.Wall = bearing.Wall;
        var members = new List<ConnectionSketchMember>
        {
            ConnectionSketchInputs.Member(j.Column, "column", j.Origin, "I"),
            memberInput,
        };
        var frame = ConnectionSketchInputs.Frame(j.Origin, j.E1, j.E3, j.E2);
        var subtitle = "Cap plate: " + ConnectionSketchInputs.Name("column", j.Column) + " under " + ConnectionSketchInputs.Name("member", j.Member)
            + ", plate " + Invariant($"{j.Plan!.PlateLength:0.#} x {j.Plan.PlateWidth:0.#} x {plate:0.#}")
            + (spec.Bearing is null ? string.Empty : Invariant($" + bearing plate {j.Plan.BearingLength:0.#} x {j.Plan.BearingWidth:0.#} x {spec.Bearing.Thickness:0.#}"))
            + Invariant($", {j.Plan.Bolts.Count} M{bolt:0.#}");
        // The bolt hint spans along E3 from -(plate/2 + 0.7·bolt) to grip - plate/2 + 0.9·bolt.
        // For a 20 mm plate, M20 and a 40 mm grip, that is -24 to 48.
        return new ConnectionSketchInput(members, frame, subtitle)
        {
            Layout = "capPlate",
            BoltHints = new[] { ConnectionSketchInputs.Hint("bolts", j.E3, -(plate / 2 + 0.7 * bolt), j.Plan.Grip - plate / 2 + 0.9 * bolt) },
            Caption = "Planned cap plate (dry run): elevation, section A-A below the plate looking up with the bolt pattern, side elevation",
        };
    }

    // The global axes a direction mainly points along, e.g. "global +X-Y".
    private static string Direction(Vec3 v)
    {
        // Each component of at least 0.38 names an axis with its sign: (0.7, -0.7, 0) gives
        // "global +X-Y". A unit vector always has a component of at least 1/√3, so at least one
        // axis is named.
        var parts = new List<string>();
        foreach (var (value, name) in new[] { (v.X, "X"), (v.Y, "Y"), (v.Z, "Z") })
            if (Math.Abs(value) >= 0.38) parts.Add((value > 0 ? "+" : "-") + name);
        return "global " + string.Join(string.Empty, parts);
    }

    /// <summary>
    /// Builds the response from the joint. Plate parts and bolts appear only when a plan exists.
    /// GUIDs and ids are filled only on success. Plate levels fall back to the origin Z when there
    /// is no plan.
    /// </summary>
    private static CapPlateConnectionResultDto Result(Joint j, EditSummaryDto summary, bool success, bool rolledBack, string? message,
        PlannedConnectionGeometry? plannedGeometry = null, IReadOnlyList<int>? previewGraphicIds = null)
    {
        var plan = j.Plan;
        var parts = new List<PlannedConnectionPartDto>();
        var bolts = new List<CapPlateBoltDto>();
        if (plan is not null)
        {
            parts.Add(new PlannedConnectionPartDto("cap_plate", j.Profile, j.Material,
                j.PlateOutline.Select(v => v.ToPoint()).ToList(), success ? j.PlateGuid : null,
                PlateFacePlanes.Describe(j.PlateOutline, ConnectionSiteCheck.Thickness(j.Profile)),
                success ? j.PlateId : null));
            // The bearing plate is listed only when the plan produced a bearing outline.
            if (plan.BearingOutline.Count > 0)
                parts.Add(new PlannedConnectionPartDto("bearing_plate", j.BearingProfile!, j.BearingMaterial!,
                    j.BearingOutline.Select(v => v.ToPoint()).ToList(), success ? j.BearingGuid : null,
                    PlateFacePlanes.Describe(j.BearingOutline, ConnectionSiteCheck.Thickness(j.BearingProfile!)),
                    success ? j.BearingId : null));
            bolts.AddRange(plan.Bolts.Select(b => new CapPlateBoltDto(
                b.Row, b.Column, b.MemberAlong, b.MemberAcross,
                j.G(new Vec3(b.A, b.C, plan.PlateMidZ)).ToPoint(), b.Edge, b.MemberEdge, b.Clearance, b.Relative)));
        }
        var result = new CapPlateConnectionResultDto(summary, success,
            j.Column.Guid, j.Column.Id, j.Column.Profile, j.Member.Guid, j.Member.Id, j.Member.Profile,
            Math.Round(plan?.PlateBottomZ ?? j.Origin.Z, 3), Math.Round(plan?.PlateTopZ ?? j.Origin.Z, 3),
            Math.Round(plan?.FitDistance ?? 0, 3),
            j.Bearing?.Axis ?? string.Empty, Math.Round(j.Bearing?.Offset ?? 0, 1),
            plan is null ? string.Empty : Direction(j.E1), plan is null ? string.Empty : Direction(j.E2),
            parts, bolts, j.BoltGroupGuid, j.FittingGuid,
            j.Checks, j.Warnings, j.Problems, rolledBack, message, plannedGeometry, previewGraphicIds);
        // Optional fields are added with a record copy; welds and bolt groups are reported only
        // for a successful build that created some.
        return result with
        {
            BearingPlateTopLevel = plan is not null && plan.BearingOutline.Count > 0 ? Math.Round(plan.BearingTopZ, 3) : (double?)null,
            Welds = success && j.Welds.Count > 0 ? j.Welds : null,
            BoltGroups = success && j.BoltGroups.Count > 0 ? j.BoltGroups : null,
        };
    }

    /// <summary>
    /// Per-call state shared by the planning, check, build and result methods. It is filled step by
    /// step, so members such as Plan, the GUIDs and Bearing stay null until their step has run.
    /// </summary>
    private sealed class Joint
    {
        /// <summary>
        /// Profile and material strings start empty and are set only once PlanJoint reaches its
        /// end.
        /// </summary>
        public Joint(MemberFrame column, MemberFrame member)
        {
            Column = column;
            Member = member;
            Checks = new List<string>();
            Warnings = new List<string>();
            Problems = new List<string>();
            Profile = string.Empty;
            Material = string.Empty;
            BearingProfile = string.Empty;
            BearingMaterial = string.Empty;
            Welds = new List<BuiltObjectDto>();
            BoltGroups = new List<BuiltObjectDto>();
        }
        public MemberFrame Column { get; }
        public MemberFrame Member { get; }
        public CapPlateMember? Bearing { get; set; }
        public Vec3 Origin { get; set; } // the plate's underside at the column's top-end centre
        public Vec3 E1 { get; set; }   // along (the column's web direction in plan)
        public Vec3 E2 { get; set; }   // across (the column's flange direction in plan)
        public Vec3 E3 { get; set; }   // up
        public CapPlatePlan? Plan { get; set; }
        public string Profile { get; set; }
        public string Material { get; set; }
        public string? PlateGuid { get; set; }
        public int? PlateId { get; set; }
        public string? BearingProfile { get; set; }
        public string? BearingMaterial { get; set; }
        public string? BearingGuid { get; set; }
        public int? BearingId { get; set; }
        public string? FittingGuid { get; set; }
        public string? BoltGroupGuid { get; set; }
        public List<BuiltObjectDto> Welds { get; }
        public List<BuiltObjectDto> BoltGroups { get; }
        public List<string> Checks { get; }
        public List<string> Warnings { get; }
        public List<string> Problems { get; }

        /// <summary>
        /// G and D turn joint-frame coordinates into global ones: for origin (1000, 0, 2815), E1 =
        /// +X, E2 = +Y, E3 = +Z, the local point (50, 0, 10) maps to (1050, 0, 2825).
        /// </summary>
        public Vec3 G(Vec3 local) => Origin + E1 * local.X + E2 * local.Y + E3 * local.Z;
        public Vec3 D(Vec3 local) => E1 * local.X + E2 * local.Y + E3 * local.Z;
        /// <summary>
        /// The outlines are rebuilt from the plan on every read; without a plan they are empty.
        /// </summary>
        public IReadOnlyList<Vec3> PlateOutline => Plan is null ? (IReadOnlyList<Vec3>)new List<Vec3>() : Plan.PlateOutline.Select(G).ToList();
        public IReadOnlyList<Vec3> BearingOutline => Plan is null ? (IReadOnlyList<Vec3>)new List<Vec3>() : Plan.BearingOutline.Select(G).ToList();
    }

    // Formats an interpolated string with the invariant culture.
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
