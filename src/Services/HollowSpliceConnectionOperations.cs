/*
 * Builds a bolted end-plate splice between two beams or polybeams in a Tekla model, or reports
 * what it would build without changing anything. Build finds the two members from explicit ids or
 * the current selection and describes them for HollowSplicePlanner. It collects the plan's checks,
 * warnings and problems in one Joint object that every later step reads and adds to. Any problem
 * stops the call before the model is touched; a dry run returns the planned geometry and an
 * optional preview. A real run needs confirmation, then Apply inserts fittings, plates, welds and
 * bolt groups in that order, each step using plate GUIDs saved by the one before. If Apply fails,
 * everything tracked in CreatedObjects is deleted again; if it succeeds, the result is committed
 * when asked and the built bolts and assemblies are checked in the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Models;
using static TeklaMcpServer.Services.DetailOperations;
using static TeklaMcpServer.Services.EndPlateConnectionOperations;
using TeklaBeam = Tekla.Structures.Model.Beam;

namespace TeklaMcpServer.Services;

public static class HollowSpliceConnectionOperations
{
    /// <summary>
    /// The selection must hold exactly this many beams or polybeams; ResolveMembers throws as soon
    /// as it reads a third one.
    /// </summary>
    private const int MaxSelected = 2;

    /// <summary>
    /// Kind name handed to ConnectionBuildConfirm.Require for this build, together with
    /// ConfirmRefusal as its refusal text.
    /// </summary>
    public const string ConfirmKind = "buildHollowSplice";

    public const string ConfirmRefusal =
        "Refused: dryRun=false needs confirm=true - both members are fitted (changed) and end plates, haunches, welds and " +
        "bolts are created. Run with dryRun=true first and check the plates and the bolt positions with the user.";

    /// <summary>
    /// The steps run in a fixed order: resolve the members, plan, validate, then refuse, dry-run or
    /// build. A problem found at any validation step skips the validations after it.
    /// </summary>
    public static HollowSpliceConnectionResultDto Build(
        Model model, HollowSpliceSpec spec, bool dryRun, bool confirm, bool commit, string? commitMessage,
        ILogger logger) =>
        GlobalPlane.Run(model, () =>
        {
            var joint = ResolveMembers(model, spec);
            var member1 = Member(joint.First, "first");
            var member2 = Member(joint.Second, "second");
            // A and B keep the planner's description of the members, which the dry run reuses for
            // the sketch input.
            joint.A = member1;
            joint.B = member2;
            // The plan holds every derived value the later steps read: the member ends and fits,
            // the plates, bolt groups, weld size, grip and the joint axes E1 to E3.
            var plan = HollowSplicePlanner.Plan(member1, member2, spec);
            joint.Plan = plan;
            joint.Checks.AddRange(plan.Checks);
            joint.Warnings.AddRange(plan.Warnings);
            joint.Problems.AddRange(plan.Problems);
            if (plan.Problems.Count == 0)
            {
                // Runs only with a clean plan: the end the plan chose on each member gets a
                // further check, and any non-null text becomes a problem.
                foreach (var (member, end, role) in new[] { (joint.First, plan.FirstEnd, "first"), (joint.Second, plan.SecondEnd, "second") })
                {
                    var trouble = MemberFrameOperations.PolyEndProblem(member, end, role);
                    if (trouble != null) joint.Problems.Add(trouble);
                }
            }
            // Plates use the spec's material when one is given, else the first member's material;
            // the catalog check below and every created plate read this value.
            joint.Material = spec.PlateMaterial ?? joint.First.Material;
            joint.Checks.Add(
                "Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's " +
                "facePlanes gives its two faces.");
            if (joint.Problems.Count == 0)
            {
                // Each distinct thickness gives one plate profile name, so two end plates of one
                // thickness and two haunches of another give two names to look up. Anything
                // missing from the catalog refuses the build.
                var plates = plan.Plates.Select(p => Profile(p.Thickness)).Distinct().ToList();
                var missing = CatalogChecks.Refusal(CatalogChecks.Run(plates, [joint.Material]));
                if (missing != null) joint.Problems.Add(missing);
            }
            // The site check is the last validation and searches the space of the planned plates,
            // so it runs only when every earlier step passed.
            if (joint.Problems.Count == 0) CheckSite(model, joint, spec);

            // Fills joint.Objects with entries that carry no GUID, in the order Apply will create
            // them, so refusals and dry runs still list the planned objects.
            PlannedObjects(joint, spec);
            // Counts every planned object, not only bolts: two end plates, two haunches and one
            // bolt group give 2 fittings + 4 plates + 6 welds + 1 group = 13.
            var boltsPlanned = joint.Objects.Count;
            // A refusal returns before any model change, with the planned object list still
            // attached.
            if (joint.Problems.Count > 0)
                return Result(joint, spec, ModelEditValidation.Summarize(1, 0, dryRun, commit, null, false), false, false,
                    "Refused: fix every item in problems and call again; nothing was changed.");

            if (dryRun)
            {
                // The geometry comes from the plan and the bolt size; it goes into the dry-run
                // result and feeds the preview.
                var geometry = HollowSplicePlanner.Geometry(plan, spec.Bolts.Size);
                // The haunch count takes the first two plates as the end plates and counts every
                // further plate as a haunch.
                var message =
                    $"DRY RUN: 2 fittings, {plan.Plates.Count} plate(s) ({plan.Plates.Count - 2} haunch(es)), {plan.WeldCount} welds and " +
                    $"{plan.BoltGroups.Count} bolt group(s) ({plan.Bolts.Count} bolts) planned. Check the plates, the bolt positions and the haunches against the " +
                    "drawing, then run again with dryRun=false and confirm=true.";
                IReadOnlyList<int>? previewIds = null;
                // Preview failures only become warnings, so the dry run still succeeds without its
                // drawing.
                if (spec.Preview)
                {
                    var preview = ConnectionPreview.Draw(geometry, logger);
                    previewIds = preview.Ids;
                    joint.Warnings.AddRange(preview.Failures.Select(f => "WARNING: preview: " + f));
                    message += ConnectionPreview.Describe(preview);
                }
                var dryResult = Result(joint, spec,
                    ModelEditValidation.Summarize(boltsPlanned, boltsPlanned, true, commit, null, true),
                    true, false, message, geometry, previewIds);
                // The sketch input is added only when the spec asks for it, built from the plan
                // and the member descriptions A and B.
                return spec.Sketch
                    ? dryResult with { SketchInput = HollowSplicePlanner.SketchInput(plan, joint.A, joint.B, spec) }
                    : dryResult;
            }

            // The confirmation text names both members, the end of the first member, each member's
            // length change from its fit, and the counts of plates, haunches, welds and bolts.
            ConnectionBuildConfirm.Require(model, confirm, ConfirmKind, "Build end-plate splice", ConfirmRefusal,
                Invariant($"Build the end-plate splice of the {joint.First.Profile} {joint.First.Id} and the {joint.Second.Profile} {joint.Second.Id}"),
                ConnectionBuildConfirm.EndOf(joint.First, plan.FirstEnd),
                Invariant($"Both members are fitted ({Fit(plan.FirstFit)} and {Fit(plan.SecondFit)}), and 2 end plates PL{spec.PlateThickness:0.#} {plan.PlateWidth:0.#} x {plan.PlateHeight:0.#}, ") +
                Invariant($"{plan.Plates.Count - 2} haunch(es), {plan.WeldCount} welds and {plan.Bolts.Count} M{spec.Bolts.Size:0.#} bolts are created"),
                1);

            // This check comes after all planning and confirmation and right before the first
            // model change.
            MacroGuard.ThrowIfMacroRunning();

            var created = new CreatedObjects();
            // The planned entries are dropped so that Apply can list the objects it really
            // creates, each with its GUID and model id.
            joint.Objects.Clear();
            string? failure;
            // Apply returns null on success or else a failure text. An exception also becomes a
            // failure text, so both cases take the same rollback path.
            try { failure = Apply(model, joint, spec, created, logger); }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "build hollow splice connection threw.");
                failure = "The build threw: " + exception.Message;
            }
            if (failure != null)
            {
                // Rollback deletes what created tracked and returns the number of objects it could
                // not delete.
                var undeleted = Rollback(created, logger, "hollow splice connection", null);
                joint.Problems.Add(failure);
                joint.Objects.Clear();
                // PlateIds is cleared so that the result does not report GUIDs of plates that were
                // deleted again.
                joint.PlateIds.Clear();
                PlannedObjects(joint, spec);   // what WOULD have been created, for the agent
                if (undeleted > 0)
                    joint.Problems.Add($"WARNING: {undeleted} object(s) created before the failure could not be deleted; check the model." +
                        (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join(", ", created.Untracked) + "." : string.Empty));
                // rolledBack is reported true only when every created object was deleted.
                return Result(joint, spec, FailureSummary(boltsPlanned, commit, undeleted), false, undeleted == 0,
                    "Failed; everything this call created was deleted again" + (undeleted > 0 ? " except what is listed in problems." : "."));
            }

            // The commit runs only when Apply reported no failure; any commit error text goes into
            // the summary instead.
            var committed = ModelEditOperations.CommitIfRequested(model, false, commit, true, commitMessage,
                "build_hollow_splice_connection", logger, out var commitError);
            return Result(joint, spec,
                ModelEditValidation.Summarize(boltsPlanned, created.Count, false, commit, committed, true, commitError),
                true, false,
                $"Built: {created.Count} object(s) created. Read the warnings (bolt positions, which parts the bolts pass, the welds and the assemblies were checked in the model).");
        });

    /// <summary>
    /// Resolves the two members: both from spec.first/spec.second, or else exactly two beams or
    /// polybeams selected in Tekla, in selection order.
    /// </summary>
    private static Joint ResolveMembers(Model model, HollowSpliceSpec spec)
    {
        string id1;
        string id2;
        // The spec is used only when both ids are given; with one or none, the Tekla selection
        // decides both members.
        if (spec.First != null && spec.Second != null)
        {
            id1 = spec.First;
            id2 = spec.Second;
        }
        else
        {
            var selected = new List<string>();
            var selection = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
            while (selection.MoveNext())
            {
                var current = selection.Current;
                // Only beams and polybeams count, and other selected objects are skipped. The GUID
                // string is the id that Resolve looks up below.
                if (current is TeklaBeam or PolyBeam)
                {
                    selected.Add(current.Identifier.GUID.ToString());
                    if (selected.Count > MaxSelected)
                        throw new ModelEditValidationException(
                            $"More than {MaxSelected} beams are selected; select exactly the two members to splice, or pass first and second.");
                }
            }
            // Selection order decides which member is first: a beam picked before a polybeam
            // becomes the first member.
            if (selected.Count != MaxSelected)
                throw new ModelEditValidationException(
                    $"Select exactly the two members to splice in Tekla ({selected.Count} beam(s)/column(s)/polybeam(s) selected), or pass first and second.");
            (id1, id2) = (selected[0], selected[1]);
        }
        var object1 = Resolve(model, id1, "first");
        var object2 = Resolve(model, id2, "second");
        // Two plain beams are measured one by one; when either one is a polybeam, both are
        // measured together, end to end.
        if (object1 is not PolyBeam && object2 is not PolyBeam)
        {
            var first = MemberFrameOperations.Measure(model, object1, "first");
            var second = MemberFrameOperations.Measure(model, object2, "second");
            if (first.Id == second.Id) throw new ModelEditValidationException("first and second are the same member.");
            return new Joint(first, second);
        }
        // With a polybeam involved, the same-member test uses the model ids before any measuring.
        if (object1.Identifier.ID == object2.Identifier.ID)
            throw new ModelEditValidationException("first and second are the same member.");
        // Only the first and third values of the tuple are used, as the frames of the first and
        // second member.
        var (first1, _, first2, _) = MemberFrameOperations.MeasureEndToEnd(model, object1, "first", object2, "second");
        return new Joint(first1, first2);
    }

    /// <summary>
    /// Turns a failed lookup into a validation exception whose text names the role, first or
    /// second.
    /// </summary>
    private static ModelObject Resolve(Model model, string id, string role) =>
        ModelEditOperations.Resolve(model, id, out var problem) ??
        throw new ModelEditValidationException($"{role}: {problem}");

    /// <summary>
    /// Describes a member for the planner: its profile size (a round section takes its larger size
    /// both ways) and its wall, or for an I-section its flange and web thicknesses.
    /// </summary>
    private static HollowSpliceMember Member(MemberFrame member, string role)
    {
        // Sizes read from the profile take priority; the measured sizes fill in when the profile
        // gives none.
        var height = member.Height ?? member.MeasuredHeight;
        var width = member.Width ?? member.MeasuredWidth;
        if (GussetPlanner.Classify(member.ProfileType, member.Profile) == "round")
        {
            // A round section measured 219.1 by 219.0 becomes 219.1 in both directions.
            height = width = Math.Max(height, width);
        }
        // For an I-section the wall argument is the web thickness and the flange and web
        // thicknesses are set as well; a missing value becomes 0.
        return member.IsISection
            ? new HollowSpliceMember(role, member.Id, member.Profile, member.ProfileType, height, width,
                member.WebThickness.GetValueOrDefault(), member.StartFace, member.EndFace, member.Up, member.Guid)
                { FlangeThickness = member.FlangeThickness.GetValueOrDefault(), WebThickness = member.WebThickness.GetValueOrDefault() }
            : new HollowSpliceMember(role, member.Id, member.Profile, member.ProfileType, height, width,
                HollowWall(member), member.StartFace, member.EndFace, member.Up, member.Guid);
    }

    /// <summary>
    /// The wall thickness from the last number of the profile name when it is less than half the
    /// section's smaller size; otherwise the web thickness, or else the flange thickness.
    /// </summary>
    private static double HollowWall(MemberFrame member)
    {
        // A profile RHS200*100*8 with height 200 and width 100 splits into RHS200, 100 and 8; 8 is
        // below half of 100, so the wall is 8.
        var parts = member.Profile.ToUpperInvariant().Split(['*', 'X', '/'], StringSplitOptions.RemoveEmptyEntries);
        // The half-size limit stops a trailing size from being read as a wall: for SHS100*100 the
        // last number is 100, which is not below 50, so the fallback applies. A missing height or
        // width plays no part in the limit.
        if (parts.Length >= 2 && double.TryParse(parts[parts.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var suffix) && suffix > 0 &&
            suffix < Math.Min(member.Height ?? double.MaxValue, member.Width ?? double.MaxValue) / 2)
            return suffix;
        // Fallback when the name gives no usable wall: the web thickness, else the flange
        // thickness, else 0.
        return member.WebThickness ?? member.FlangeThickness.GetValueOrDefault();
    }

    /// <summary>
    /// What already occupies the space of the planned plates: existing plates or bolts block the
    /// build unless allowExisting is set; other members reaching into a plate are warnings.
    /// </summary>
    private static void CheckSite(Model model, Joint j, HollowSpliceSpec spec)
    {
        var m = j.Plan;
        var existing = new List<string>();
        var members = new List<string>();
        // The two spliced members are left out of the search so that their own bodies are not
        // reported.
        var skip = new HashSet<int> { j.First.Id, j.Second.Id };
        // Each plate's corners and thickness give the box to search. A part reaching into two
        // plates is listed once per plate, and Distinct below drops exact repeats.
        foreach (var plate in m.Plates)
        foreach (var hit in ConnectionSiteCheck.Find(model, ConnectionSiteCheck.PlateBox(plate.Corners, plate.Thickness), skip))
        {
            var who = string.IsNullOrEmpty(hit.Profile) ? hit.Description : $"the {hit.Profile} ({hit.TypeName} {hit.Id})";
            (hit.IsConnectionMaterial ? existing : members).Add(hit.IsConnectionMaterial
                ? hit.Description + " (in the " + plate.Name + ")" : who + " (in the " + plate.Name + ")");
        }
        if (existing.Count > 0)
        {
            var summary = "existing " + string.Join("; ", existing.Distinct()) + " already in the space of the planned splice plates: this joint looks spliced already. Delete the old plates and bolts first" +
                (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway.");
            (spec.AllowExisting ? j.Warnings : j.Problems).Add(
                spec.AllowExisting ? "WARNING: " + summary : ExistingConnectionSignal.Note(summary, false));
        }
        foreach (var member in members.Distinct())
            j.Warnings.Add("WARNING: " + member + " reaches into the space of a planned plate; it is a member, not an existing plate, so it does not block the build, but the plate will clash with it: fit or cut it (obdedor_add_fitting).");
        // Fits under 0.5 mm on both sides mean neither end moves; for example, fits of 0.3 and
        // -0.2 mm give this warning.
        if (Math.Abs(m.FirstFit) < 0.5 && Math.Abs(m.SecondFit) < 0.5)
            j.Warnings.Add("Both ends are already where the fittings put them: the joint may have been spliced before (look for old end plates and bolts).");
    }

    private static void PlannedObjects(Joint j, HollowSpliceSpec spec)
    {
        var m = j.Plan;
        // With no plan or no plates, the list stays as it is.
        if (m == null || m.Plates.Count == 0) return;
        j.Objects.Add(new HollowSpliceObjectDto("fitting", "first member to its end plate", null, null));
        j.Objects.Add(new HollowSpliceObjectDto("fitting", "second member to its end plate", null, null));
        // Kinds other than haunch are listed as end plates.
        foreach (var plate in m.Plates)
            j.Objects.Add(new HollowSpliceObjectDto(plate.Kind == "haunch" ? "haunch" : "end plate", plate.Name, null, null));
        foreach (var plate in m.Plates)
        {
            // An end plate gets one weld, to its member; a haunch gets two, to its member and to
            // that member's end plate.
            if (plate.Kind == "endPlate")
                j.Objects.Add(new HollowSpliceObjectDto("weld", plate.Member + " member to its end plate", null, null));
            else
            {
                j.Objects.Add(new HollowSpliceObjectDto("weld", plate.Member + " member to the " + plate.Name, null, null));
                j.Objects.Add(new HollowSpliceObjectDto("weld", plate.Member + " end plate to the " + plate.Name, null, null));
            }
        }
        foreach (var group in m.BoltGroups)
            j.Objects.Add(new HollowSpliceObjectDto("bolt group",
                $"{group.Name} ({group.Positions.Count} x M{spec.Bolts.Size.ToString("0.#", CultureInfo.InvariantCulture)})", null, null));
    }

    private static string? Apply(Model model, Joint j, HollowSpliceSpec spec, CreatedObjects created, ILogger logger)
    {
        // Build sets Plan before Apply runs.
        var plan = j.Plan!;
        // Plan entries name their member as first or second; this map turns that name into the
        // measured frame.
        var frames = new Dictionary<string, MemberFrame>(StringComparer.Ordinal) { ["first"] = j.First, ["second"] = j.Second };
        foreach (var fitting in plan.Fittings)
        {
            var frame = frames[fitting.Member];
            // Each fitting cuts or extends its member to the plane built from the plan's origin
            // and its X and Y axes.
            var fittingObject = new Fitting { Father = frame.Part, Plane = new Plane
            {
                Origin = new Point(fitting.Origin.X, fitting.Origin.Y, fitting.Origin.Z),
                AxisX = new Vector(fitting.AxisX.X, fitting.AxisX.Y, fitting.AxisX.Z),
                AxisY = new Vector(fitting.AxisY.X, fitting.AxisY.Y, fitting.AxisY.Z),
            }};
            if (!fittingObject.Insert())
                return "Tekla rejected the fitting on the " + fitting.Member + " member " + frame.Profile + " " + frame.Guid + ".";
            // Each object is tracked right after its insert so that a later failure can delete it
            // again.
            created.Add(fittingObject);
            j.Objects.Add(new HollowSpliceObjectDto("fitting", fitting.Member + " member to its end plate", fittingObject.Identifier.GUID.ToString(), fittingObject.Identifier.ID));
            logger.LogInformation("MUTATION hollow splice connection: fitting {Fitting} on {Beam}.", fittingObject.Identifier.GUID, frame.Guid);
            // The plane normal is AxisX cross AxisY. A returned text starting with WARNING is kept
            // as a warning, and any other text stops the build.
            var layoutProblem = MemberFrameOperations.CheckPolyBeamFit(model, frame, fitting.Origin, fitting.AxisX.Cross(fitting.AxisY));
            if (layoutProblem != null)
            {
                if (!layoutProblem.StartsWith("WARNING", StringComparison.Ordinal))
                    return "The fitting on the " + fitting.Member + " member " + frame.Profile + " " + frame.Guid + ": " + layoutProblem;
                j.Warnings.Add(layoutProblem);
            }
        }
        foreach (var plate in plan.Plates)
        {
            var frame = frames[plate.Member];
            // The corners come straight from the plan and lie on the plate's mid-plane, as the
            // check text in Build states.
            var plateObject = PartFactory.Create("plate", plate.Corners.Select(v => v.ToPoint()).ToList());
            // Each plate takes the class of the member it belongs to.
            var haunch = plate.Kind == "haunch";
            // Haunches default to the name HAUNCH and end plates to END PLATE when the spec gives
            // no names.
            PartFactory.Apply(plateObject, Profile(plate.Thickness), j.Material, frame.Class,
                haunch ? spec.HaunchName ?? "HAUNCH" : spec.PlateName ?? "END PLATE",
                null, new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0), null, null);
            if (!plateObject.Insert()) return "Tekla rejected the " + plate.Name + ".";
            created.Add(plateObject);
            // PlateIds is keyed by plate name. The weld and bolt steps read it and expect entries
            // named end plate (first) and end plate (second).
            j.PlateIds[plate.Name] = (plateObject.Identifier.GUID.ToString(), plateObject.Identifier.ID);
            j.Objects.Add(new HollowSpliceObjectDto(haunch ? "haunch" : "end plate", plate.Name, plateObject.Identifier.GUID.ToString(), plateObject.Identifier.ID));
            logger.LogInformation("MUTATION hollow splice connection: {Name} {Guid}.", plate.Name, plateObject.Identifier.GUID);
        }
        // Each end plate is welded all around to its member; each haunch to its member and to that
        // member's end plate.
        foreach (var plate in plan.Plates)
        {
            var frame = frames[plate.Member];
            // Holds the GUID of the plate being welded, which for a haunch is the haunch itself.
            var endPlateGuid = j.PlateIds[plate.Name].Guid;
            string? problem;
            // End-plate welds go all around on one side; haunch welds are not all around but on
            // both sides. The second haunch weld runs only when the first one succeeded.
            if (plate.Kind == "endPlate")
                problem = Weld(model, j, frame.Guid, endPlateGuid, plan.WeldSize, true, false, plate.Member + " member to its end plate", created, logger);
            else
            {
                problem = Weld(model, j, frame.Guid, endPlateGuid, plan.WeldSize, false, true, plate.Member + " member to the " + plate.Name, created, logger)
                    ?? Weld(model, j, j.PlateIds["end plate (" + plate.Member + ")"].Guid, endPlateGuid, plan.WeldSize, false, true, plate.Member + " end plate to the " + plate.Name, created, logger);
            }
            if (problem != null) return problem;
        }
        var boltSettings = plan.BoltSettings;
        var bolts = spec.Bolts;
        var origin = plan.Origin;
        var e2 = plan.E2;
        var e3 = plan.E3;
        // Every bolt group joins the first end plate to the second; haunches are not bolted.
        var first = j.PlateIds["end plate (first)"].Guid;
        var second = j.PlateIds["end plate (second)"].Guid;
        foreach (var group in plan.BoltGroups)
        {
            // Each group spans from group.First to group.Second with its own spacings. Standard,
            // size and bolt type come from the spec, the tolerance, lengths, nuts and washers from
            // the plan's bolt settings, and the plan's E1 axis goes in as a vector.
            var groupResult = CreateBoltGroup(model,
                new BoltSpec(first, second, Array.Empty<string>(), new LocationDto(group.First.X, group.First.Y, group.First.Z),
                    new LocationDto(group.Second.X, group.Second.Y, group.Second.Z), bolts.Standard, bolts.Size,
                    group.SpacingX, group.SpacingY, bolts.BoltType, boltSettings.Tolerance, boltSettings.CutLength,
                    boltSettings.ExtraLength, true, boltSettings.Nut1, boltSettings.Nut2,
                    boltSettings.Washer1, boltSettings.Washer2, boltSettings.Washer3,
                    new PartPositionDto("MIDDLE", 0, "FRONT", 0, "MIDDLE", 0), plan.E1.ToVector(),
                    boltSettings.ThreadInMaterial),
                false, false, string.Empty, logger);
            if (!groupResult.Success || groupResult.Guid == null)
                return "Bolt group " + group.Name + " failed: " + groupResult.Message;
            TrackByGuid(model, groupResult.Guid, groupResult.Id, created);
            j.Objects.Add(new HollowSpliceObjectDto("bolt group",
                $"{group.Name} ({group.Positions.Count} x M{bolts.Size.ToString("0.#", CultureInfo.InvariantCulture)})", groupResult.Guid, groupResult.Id));
            // Warnings about missed parts are left out here because CheckBoltsPass tests which
            // parts the bolts pass and reports that for this joint.
            j.Warnings.AddRange((groupResult.Checks ?? []).Where(c => c.StartsWith("WARNING", StringComparison.Ordinal) && c.IndexOf("miss part", StringComparison.Ordinal) < 0)
                .Select(c => "Bolts " + group.Name + ": " + c));
            // Compares the built bolt positions with the group's expected positions, using the
            // plan's origin and the E2 and E3 axes.
            EndPlateConnectionOperations.CheckBoltPattern(model, groupResult.Guid, origin, e2, e3, group.Expected, j.Warnings);
            CheckBoltsPass(model, j, groupResult.Guid, group.Name, bolts.Size);
        }
        // Runs once, after all groups are built, when every plate exists.
        CheckAssemblies(model, j);
        return null;
    }

    private static string? Weld(Model model, Joint j, string main, string secondary, double size, bool around, bool bothSides, string what, CreatedObjects created, ILogger logger)
    {
        // The main side is always a fillet of the given size. The other side is a fillet of the
        // same size when bothSides is set, else none with size 0.
        const string none = "none";
        var weldType = DetailValidation.ParseWeldType("fillet", "fillet", "weld type");
        var weldOff = DetailValidation.ParseWeldType(none, none, "weld type");
        var groupResult = CreateWeld(model,
            new WeldSpec(main, secondary, weldType, size, bothSides ? weldType : weldOff, bothSides ? size : 0,
                true, around, null, null, null, 5.0, false),
            false, false, string.Empty, logger);
        if (!groupResult.Success || groupResult.Guid == null)
            return "weld " + what + " failed: " + groupResult.Message;
        // The weld is tracked for rollback before it is listed among the created objects.
        TrackByGuid(model, groupResult.Guid, groupResult.Id, created);
        j.Objects.Add(new HollowSpliceObjectDto("weld", what, groupResult.Guid, groupResult.Id));
        j.Warnings.AddRange((groupResult.Checks ?? []).Where(c => c.StartsWith("WARNING", StringComparison.Ordinal)).Select(c => "Weld " + what + ": " + c));
        return null;
    }

    /// <summary>
    /// Checks the bolt length Tekla built against the grip, and which parts the bolts pass: they
    /// must pass both end plates and stay clear of the two members. Problems are warnings.
    /// </summary>
    private static void CheckBoltsPass(Model model, Joint j, string guid, string name, double boltSize)
    {
        // Everything here is a check: an exception ends in one warning and never fails the build.
        try
        {
            if (ModelEditOperations.Resolve(model, guid, out _) is not BoltGroup group)
            {
                j.Warnings.Add("Which parts the " + name + " pass was not checked: the bolt group could not be re-read.");
                return;
            }
            // Select loads the group's current state from the model before its length and
            // positions are read.
            group.Select();
            var grip = j.Plan!.Grip;
            var readLength = BoltGroupReadOperations.ReadBoltLength(group);
            if (readLength.HasValue)
            {
                var overBuilt = Invariant($"Tekla built the {name} {readLength.Value:0.#} mm long for a {grip:0.#} mm grip (both end plates and the gap).");
                // A 0.5 mm tolerance applies: for a 40 mm grip, a built length of 39.6 mm is
                // recorded as a check and 39.4 mm as a warning.
                if (readLength.Value + 0.5 < grip)
                    j.Warnings.Add("WARNING: " + overBuilt + " That is shorter than the grip: check cutLength (boltOptions) and the bolt catalog's lengths.");
                else
                    j.Checks.Add(overBuilt);
            }
            var positions = (group.BoltPositions?.OfType<Point>().ToList() ?? []);
            if (positions.Count == 0)
            {
                j.Warnings.Add("Which parts the " + name + " pass was not checked: the bolt positions could not be read.");
                return;
            }
            var plates = new List<Part>();
            // An end plate that cannot be re-read is left out of the list and so goes unchecked.
            foreach (var role in new[] { "end plate (first)", "end plate (second)" })
                if (ModelEditOperations.Resolve(model, j.PlateIds[role].Guid, out _) is Part p) plates.Add(p);
            // The bolt lines are followed along E1, the axis from the first member to the second.
            var direction = new Vector(j.Plan!.E1.X, j.Plan.E1.Y, j.Plan.E1.Z);
            // The end plates are checked along the whole bolt line, the members only within the
            // bolt's reach from the joint.
            foreach (var part in BoltHitsPerPart(positions, plates, direction, 5000)
                .Concat(BoltHitsPerPart(positions, new[] { j.First.Part, j.Second.Part }, direction, grip / 2 + 1.5 * boltSize)))
            {
                var id = part.Part.Identifier.ID;
                // Parts are told apart by model id; any part other than the two members is named
                // as an end plate by its id.
                var frame = id == j.First.Id ? j.First : id == j.Second.Id ? j.Second : null;
                var target = frame == null ? "the end plate " + id.ToString(CultureInfo.InvariantCulture) : $"the {frame.Profile} {frame.Id}";
                if (part.Unknown)
                    j.Warnings.Add("The " + name + " were not checked against " + target + ": its geometry could not be read.");
                else if (frame != null)
                {
                    // For a member, missing it is the wanted result.
                    var threaded = positions.Count - part.Missed.Count;
                    if (threaded == 0)
                        j.Checks.Add($"All {positions.Count} {name} miss {target} (checked in the model).");
                    else
                        j.Warnings.Add($"WARNING: {threaded} of {positions.Count} {name} pass THROUGH {target}; they must pass the end plates only, clear of the member.");
                }
                else if (part.Missed.Count == 0)
                    j.Checks.Add($"All {positions.Count} {name} pass through {target} (checked in the model).");
                else
                    j.Warnings.Add($"WARNING: {part.Missed.Count} of {positions.Count} {name} miss {target}, e.g. at " +
                        string.Join(", ", part.Missed.Take(3).Select(p => Invariant($"({p.X:0.#}, {p.Y:0.#}, {p.Z:0.#})"))) + ".");
            }
        }
        catch (Exception exception) { j.Warnings.Add("Which parts the " + name + " pass was not checked: " + exception.Message); }
    }

    private static void CheckAssemblies(Model model, Joint j)
    {
        var wrong = new List<string>();
        foreach (var plate in j.Plan!.Plates)
        {
            try
            {
                // Each plate belongs to the member its plan entry names, and its assembly's main
                // part must be that member.
                var frame = plate.Member == "first" ? j.First.Id : j.Second.Id;
                if (ModelEditOperations.Resolve(model, j.PlateIds[plate.Name].Guid, out _) is not Part read) { wrong.Add(plate.Name + " (not re-read)"); continue; }
                var main = read.GetAssembly()?.GetMainPart();
                if (main == null || main.Identifier.ID != frame)
                    wrong.Add(plate.Name + " (main part " + (main == null ? "unknown" : main.Identifier.ID.ToString(CultureInfo.InvariantCulture)) + ")");
            }
            catch (Exception exception) { wrong.Add(plate.Name + " (" + exception.Message + ")"); }
        }
        if (wrong.Count == 0)
            j.Checks.Add("Every end plate and haunch is in its own member's assembly (shop welds); the two assemblies meet only at the site bolts.");
        else
            j.Warnings.Add("WARNING: not in their member's assembly: " + string.Join("; ", wrong) + ". Check with obdedor_get_assembly; obdedor_add_to_assembly can fix it.");
    }

    /// <summary>
    /// Below 0.05 mm the fit reads as unchanged; otherwise 2.34 gives 2.3 mm longer and -1 gives 1
    /// mm shorter.
    /// </summary>
    private static string Fit(double fit) =>
        Math.Abs(fit) < 0.05 ? "unchanged" : Invariant($"{Math.Abs(fit):0.#} mm {(fit > 0 ? "longer" : "shorter")}");

    /// <summary>
    /// The same name is used for the catalog check, the created plates and the result.
    /// </summary>
    private static string Profile(double thickness) => "PL" + MemberFrameOperations.Format(thickness);

    private static HollowSpliceConnectionResultDto Result(
        Joint j, HollowSpliceSpec spec, EditSummaryDto summary, bool success, bool rolledBack, string message,
        PlannedConnectionGeometry? plannedGeometry = null, IReadOnlyList<int>? previewGraphicIds = null)
    {
        var m = j.Plan;
        // A plate's GUID is reported only when PlateIds holds it, so only after a successful
        // build.
        var plates = (m?.Plates ?? []).Select(p => new PlannedConnectionPartDto(
            p.Name, Profile(p.Thickness), j.Material,
            p.Corners.Select(v => v.ToPoint()).ToList(),
            j.PlateIds.TryGetValue(p.Name, out var id) ? id.Guid : null,
            PlateFacePlanes.Describe(p.Corners, p.Thickness))).ToList();
        var bolts = (m?.Bolts ?? []).Select(b => new HollowSpliceBoltDto(b.Line, b.Index, b.C, b.V, b.Point.ToPoint(), b.Edge, b.TubeClearance)).ToList();
        // The angle is rounded to 2 decimals and the gap and fits to 1; with no plan, the ends and
        // axis text are empty and the numbers are 0.
        return new HollowSpliceConnectionResultDto(summary, success,
            j.First.Guid, j.First.Id, j.First.Profile, m?.FirstEnd ?? string.Empty,
            j.Second.Guid, j.Second.Id, j.Second.Profile, m?.SecondEnd ?? string.Empty,
            spec.JointPlane, Math.Round(m?.AngleDegrees ?? 0, 2), Math.Round(m?.CurrentGap ?? 0, 1), spec.Gap,
            Math.Round(m?.FirstFit ?? 0, 1), Math.Round(m?.SecondFit ?? 0, 1),
            m == null ? string.Empty : "along (first to second) = " + HollowSplicePlanner.Direction(m.E1) + ", up = " + HollowSplicePlanner.Direction(m.E2) + ", across = " + HollowSplicePlanner.Direction(m.E3),
            plates, bolts, j.Objects, j.Checks, j.Warnings, j.Problems, rolledBack, message, plannedGeometry, previewGraphicIds);
    }

    /// <summary>
    /// Formats numbers with the invariant culture so that the decimal separator does not follow the
    /// machine's locale.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Mutable state of one call, shared by Build, CheckSite, Apply and the checks: the measured
    /// frames, the plan, the plate material, the ids of created plates and the four output lists.
    /// </summary>
    private sealed class Joint(MemberFrame first, MemberFrame second)
    {
        public MemberFrame First { get; } = first;
        public MemberFrame Second { get; } = second;
        public HollowSpliceMember? A { get; set; }
        public HollowSpliceMember? B { get; set; }
        public HollowSplicePlan? Plan { get; set; }
        public string Material { get; set; } = string.Empty;
        /// <summary>
        /// Maps a plate name to the GUID and model id of the created plate; Apply fills it, and a
        /// failed build clears it.
        /// </summary>
        public Dictionary<string, (string Guid, int Id)> PlateIds { get; } = new(StringComparer.Ordinal);
        public List<HollowSpliceObjectDto> Objects { get; } = [];
        public List<string> Checks { get; } = [];
        public List<string> Warnings { get; } = [];
        public List<string> Problems { get; } = [];
    }
}
