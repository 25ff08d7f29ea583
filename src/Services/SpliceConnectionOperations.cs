/*
 * Turns a splice request into model edits in stages. Build resolves the two members, PlanJoint
 * checks their geometry and gets plates and bolts from the planner, and catalog and site checks
 * follow; the call then returns either a dry-run report or a confirmed build done by Apply. Every
 * stage writes into one Joint, and its Problems list gates all later stages: any problem ends the
 * call with a refusal before anything changes. Apply inserts fittings, then plates, then bolt
 * groups, because each bolt group looks up plate GUIDs that the plate step records. Each inserted
 * object is tracked in CreatedObjects so a failure can roll it back, and Result builds the same
 * answer shape for every outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;
using TeklaMcpServer.Models;
namespace TeklaMcpServer.Services;

/// <summary>
/// Builds the cover plate SPLICE of two beams or columns in line: flange and web plates lying flat
/// against both members, one end fitting per member and one bolt group per planned group.
/// <para>The numbers come from <see cref="SplicePlanner"/>; this file resolves the two members,
/// checks that they lie in line, applies the plan (fittings, plates, bolt groups), checks the planned
/// plates against parts already in the space of the joint and against both members, and reports the
/// result. A dry run only plans (optionally with a preview and a sketch input).</para>
/// <para>The two members must lie in line (axes at most 5 mm apart, webs parallel). What cannot be
/// built is reported in problems and nothing is created.</para></summary>
public static class SpliceConnectionOperations
{
    /// <summary>The answer for an unconfirmed build.</summary>
    public const string ConfirmRefusal = "Refused: dryRun=false needs confirm=true - both members are fitted (changed) and plates and bolts created. Run with dryRun=true first and check the plates, bolts and edge distances with the user.";

    /// <summary>The confirm flow's label for this action.</summary>
    public const string ConfirmKind = "buildSplice";

    /// <summary>Smallest direction cosine between the member axes (and between their webs) that counts
    /// as parallel: cos(1 degree) = 0.99985. Also the limit for a vertical (column) joint.</summary>
    private const double Parallel = 0.99985;

    /// <summary>Largest vertical component of the joint direction that still counts as horizontal:
    /// sin(1 degree) = 0.0175.</summary>
    private const double Level = 0.0175;

    /// <summary>Largest axis offset (mm) to count as one line.</summary>
    private const double MaxLateral = 5;

    /// <summary>Create the splice, or (dryRun) only report the plan.</summary>
    public static SpliceConnectionResultDto Build(
        Model model, SpliceConnectionSpec spec, bool dryRun, bool confirm, bool commit, string commitMessage, ILogger logger)
        => GlobalPlane.Run(model, () =>
    {
        // ResolveMembers throws ModelEditValidationException for a wrong selection, an id that
        // does not resolve, or the same member given twice; these leave Build as exceptions rather
        // than as problems.
        var j = ResolveMembers(model, spec);
        // PlanJoint reports unsupported geometry as problems and returns early without setting
        // Plan, so later steps test Problems.Count before they use the plan.
        PlanJoint(j, spec);
        var flangeSpec = spec.Flange;
        // The resolved bolt settings are described whenever the spec has flange or web bolts, even
        // after a planning problem. The 100 is only the cut length shown here; Apply resolves each
        // group with max(100, pack + 50), so a 40 mm pack gives 100 and a 70 mm pack gives 120.
        if (flangeSpec != null)
            j.Checks.Add(BoltSettings.Resolve(flangeSpec.BoltOptions, 2, 100).Describe("flange bolts; cutLength default = pack + 50, at least 100"));
        var webSpec = spec.Web;
        if (webSpec != null)
            j.Checks.Add(BoltSettings.Resolve(webSpec.BoltOptions, 2, 100).Describe("web bolts; cutLength default = pack + 50, at least 100"));

        j.Checks.Add("Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's facePlanes gives its two faces.");

        // Plan can be set while the planner still reported problems, so both conditions are
        // needed. Each distinct plate thickness becomes one profile name: two 12 mm plates and one
        // 10 mm plate give two names, checked with the one plate material.
        if (j.Problems.Count == 0 && j.Plan != null)
        {
            var material = CatalogChecks.Run(j.Plan.Plates.Select(p => Profile(p.Thickness)).Distinct().ToList(), new[] { j.Material });
            var refusal = CatalogChecks.Refusal(material);
            if (refusal != null)
                j.Problems.Add(refusal);
        }

        // CheckSite dereferences the plan and queries the model, so it runs only when planning and
        // the catalog check left no problems.
        if (j.Problems.Count == 0)
            CheckSite(model, j, spec);

        // Two fittings plus one object per plate and per bolt group. For example, four plates and
        // four groups give 10, the expected count in the edit summary.
        var partCount = 2 + (j.Plan?.Plates.Count ?? 0) + (j.Plan?.Bolts.Count ?? 0);
        // Any problem ends the call here with success false and rolledBack false, because nothing
        // has been created yet.
        if (j.Problems.Count > 0)
            return Result(j,
                ModelEditValidation.Summarize(1, 0, dryRun, commit, null, false, null), false, false,
                "Refused: fix every item in problems and call again; nothing was changed.");

        // With no problems, Plan is always set, because each early return in PlanJoint adds a
        // problem. The bolt total sums every group's positions; for example, two groups of 8 and
        // two of 6 give 28.
        var summary = $"2 fittings, {j.Plan!.Plates.Count} plate(s) and {j.Plan.Bolts.Count} bolt group(s) " +
                      $"({j.Plan.Bolts.Sum(b => b.Positions.Count)} bolts)";
        if (dryRun)
        {
            // The planned geometry is returned in every dry run, whether or not it is also drawn
            // as a preview.
            var planned = PlanGeometry(j);
            var dryMessage = "DRY RUN: " + summary +
                             " planned. Check the plates, bolt rows and edge distances against the drawing, then run again with dryRun=false and confirm=true.";
            IReadOnlyList<int>? ids = null;
            // Preview drawing failures become warnings only, so the dry run still reports success.
            if (spec.Preview)
            {
                var preview = ConnectionPreview.Draw(planned, logger);
                ids = preview.Ids;
                j.Warnings.AddRange(preview.Failures.Select(f => "WARNING: preview: " + f));
                dryMessage += ConnectionPreview.Describe(preview);
            }
            var result = Result(j,
                ModelEditValidation.Summarize(partCount, partCount, true, commit, null, true, null),
                true, false, dryMessage, planned, ids);
            // The sketch input is attached only on request, through a non-destructive record copy
            // of the result.
            return spec.Sketch ? result with { SketchInput = SketchInputFor(j) } : result;
        }

        // The confirmation gate comes after every check and before the macro check and any insert,
        // so a refused confirmation leaves the model untouched.
        ConnectionBuildConfirm.Require(model, confirm, ConfirmKind, "Build splice", ConfirmRefusal,
            "Build the cover plate splice of the " + ConnectionBuildConfirm.Member(j.First) + " and the " +
            ConnectionBuildConfirm.Member(j.Second),
            ConnectionBuildConfirm.EndOf(j.First, j.FirstEnd),
            "Creates " + summary + "; both members are fitted", 1);

        MacroGuard.ThrowIfMacroRunning();
        var created = new CreatedObjects();
        string? failure;
        try
        {
            // An exception from Apply is turned into a failure message, so a rejected insert and a
            // throw take the same rollback path.
            failure = Apply(model, j, created, logger);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "build splice connection threw.");
            failure = "The build threw: " + e.Message;
        }
        if (failure != null)
        {
            // Rollback deletes what was tracked in created and returns how many objects it could
            // not delete. rolledBack is true only when that count is zero.
            var notDeleted = EndPlateConnectionOperations.Rollback(created, logger, "splice connection");
            j.Problems.Add(failure);
            if (notDeleted > 0)
                j.Problems.Add($"WARNING: {notDeleted} object(s) created before the failure could not be deleted; check the model." +
                               (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join(", ", created.Untracked) + "." : string.Empty));
            return Result(j,
                EndPlateConnectionOperations.FailureSummary(partCount, commit, notDeleted), false, notDeleted == 0,
                "Failed; everything this call created was deleted again" + (notDeleted > 0 ? " except what is listed in problems." : "."));
        }

        // The commit runs once, only after every fitting, plate and bolt group was created; the
        // bolt groups themselves are created without commit.
        var committed = ModelEditOperations.CommitIfRequested(model, dryRun: false, commit, true,
            commitMessage, "build_splice_connection", logger, out var commitNote);
        return Result(j,
            ModelEditValidation.Summarize(partCount, created.Count, false, commit, committed, true, commitNote), true, false,
            $"Built: {created.Count} object(s) created. Read the warnings (bolt positions and which parts each group passes through were checked in the model).");
    });

    // ------------------------------------------------------------------ resolving and planning

    private static Joint ResolveMembers(Model model, SpliceConnectionSpec spec)
    {
        string firstId, secondId;
        // Explicit ids are used only when both are given; if either is missing, the current Tekla
        // selection is used instead.
        if (spec.First != null && spec.Second != null)
        {
            firstId = spec.First;
            secondId = spec.Second;
        }
        else
        {
            var picked = new List<string>();
            var selector = new ModelObjectSelector();
            var enumerator = selector.GetSelectedObjects();
            // Reading stops at three members, which is enough to tell exactly two apart from too
            // many, so the count in the message never exceeds 3. Selected objects that are not
            // beams or polybeams are skipped, and selection order decides which member is first.
            while (enumerator.MoveNext() && picked.Count < 3)
            {
                if (enumerator.Current is Beam or PolyBeam)
                    picked.Add(enumerator.Current.Identifier.GUID.ToString());
            }
            if (picked.Count != 2)
                throw new ModelEditValidationException(
                    $"Select exactly the two members to splice in Tekla ({picked.Count} beam(s)/column(s)/polybeam(s) selected), or pass first and second.");
            firstId = picked[0];
            secondId = picked[1];
        }
        var a = Resolve(model, firstId, "first");
        var b = Resolve(model, secondId, "second");
        // The comparison uses the model ID, so the same member reached by two different id strings
        // is still caught.
        if (a.Identifier.ID == b.Identifier.ID)
            throw new ModelEditValidationException("first and second are the same member.");
        // MeasureEndToEnd returns both frames and which end of each ("start" or "end") faces the
        // other; PlanJoint depends on these two strings.
        var (first, firstEnd, second, secondEnd) = MemberFrameOperations.MeasureEndToEnd(model, a, "first", b, "second");
        return new Joint(first, second, firstEnd, secondEnd);
    }

    /// <summary>
    /// The resolver's problem text is prefixed with the role, so the user can tell which of the two
    /// ids failed.
    /// </summary>
    private static ModelObject Resolve(Model model, string id, string role)
        => ModelEditOperations.Resolve(model, id, out var problem) ?? throw new ModelEditValidationException($"{role}: {problem}");

    private static void PlanJoint(Joint j, SpliceConnectionSpec spec)
    {
        // Perpendicular distance of a point from the first member's axis through its start face:
        // the along-axis part of the offset is removed. A point 500 mm along and 3 mm sideways
        // gives 3.
        double Off(Vec3 p) { var d = p - j.First.StartFace; return (d - j.First.Along * d.Dot(j.First.Along)).Length; }

        // Both members are checked before returning, so one answer reports every non-I-section
        // member.
        foreach (var (m, role) in new[] { (j.First, "first"), (j.Second, "second") })
        {
            if (!m.IsISection)
            {
                var hollow = GussetPlanner.Classify(m.ProfileType, m.Profile) is "rectangular" or "round";
                j.Problems.Add(
                    $"The {role} member ({m.Profile}) cannot be spliced here: {m.MissingForISection()}. " +
                    "This tool supports I/H sections (IPE, HEA, HEB, UB, UC, ...)." +
                    (hollow
                        ? " A hollow section (RHS, SHS, CHS) is spliced with end plates: give plateThickness and bolts instead of flangePlates/webPlates."
                        : string.Empty));
            }
        }
        if (j.Problems.Count > 0)
            return;

        // The absolute value accepts members drawn in opposite directions. Math.Min keeps Acos
        // defined when rounding pushes the dot product just above 1. For example, axes 12.3
        // degrees apart fail the 1-degree test and suggest maxAngle=13.
        if (System.Math.Abs(j.First.Along.Dot(j.Second.Along)) < Parallel)
        {
            var angle = System.Math.Acos(System.Math.Min(1, System.Math.Abs(j.First.Along.Dot(j.Second.Along)))) * 180 / System.Math.PI;
            j.Problems.Add(Invariant($"The members are not in line: their axes are {angle:0.##} degrees apart (at most 1 for cover plates). ") +
                           (angle <= 60
                               ? Invariant($"For an apex (ridge) or another kink, splice with END PLATES on the bisector plane: plateThickness and bolts with maxAngle={System.Math.Ceiling(angle)} instead of flangePlates/webPlates.")
                               : "A kink this sharp is a knee, not a splice: obdedor_build_plate_connection."));
            return;
        }
        // The absolute value accepts a web whose Up direction is reversed (rotated 180 degrees),
        // since its plates still lie in the same planes.
        if (System.Math.Abs(j.First.Up.Dot(j.Second.Up)) < Parallel)
        {
            j.Problems.Add("The members' webs are not parallel (one is rotated about its axis); the cover plates cannot lie on both. Not supported.");
            return;
        }
        // Both end faces of the second member are measured, so a small angle within the parallel
        // limit still counts through its worst end.
        var lateral = System.Math.Max(Off(j.Second.StartFace), Off(j.Second.EndFace));
        if (lateral > MaxLateral)
        {
            j.Problems.Add(Invariant($"The members are not in line: the second member's axis is {lateral:0.#} mm off the first's (at most {MaxLateral:0} mm). A splice joins collinear members."));
            return;
        }
        var firstEnd = j.FirstEnd == "start" ? j.First.StartFace : j.First.EndFace;
        var firstAway = j.FirstEnd == "start" ? j.First.EndFace : j.First.StartFace;
        var secondEnd = j.SecondEnd == "start" ? j.Second.StartFace : j.Second.EndFace;
        var secondAway = j.SecondEnd == "start" ? j.Second.EndFace : j.Second.StartFace;
        // along points from the first member's far end to its joint end, toward the second member.
        // The second member must continue further along, or the two overlap instead of meeting.
        var along = (firstEnd - firstAway).Normalized();
        if ((secondAway - secondEnd).Dot(along) <= 0)
        {
            j.Problems.Add("The members overlap along their whole length rather than meeting end to end; a splice is not possible.");
            return;
        }
        // The first member's Up has its along component removed and is renormalized, and across
        // completes a right-handed frame, so the planner gets three orthogonal unit axes.
        var up = (j.First.Up - along * j.First.Up.Dot(along)).Normalized();
        var across = along.Cross(up).Normalized();
        // The gap is signed: ends at 1000 and 1010 along the axis give 10, and overlapping ends
        // give a negative value.
        j.CurrentGap = (secondEnd - firstEnd).Dot(along);
        var origin = ((firstEnd + secondEnd) * 0.5);
        // The midpoint of the two joint ends is projected onto the first member's axis, so a
        // lateral offset of up to 5 mm does not shift the plates sideways.
        origin = j.First.StartFace + j.First.Along * (origin - j.First.StartFace).Dot(j.First.Along); // on the members' line
        // The vertical component of the unit direction decides: 0.99985 or more is a column,
        // 0.0175 or less is a beam. A 5-degree slope gives about 0.087, which counts as sloped.
        j.Orientation = System.Math.Abs(along.Z) >= Parallel ? "column" : System.Math.Abs(along.Z) <= Level ? "beam" : "sloped";
        if (j.Orientation == "sloped")
            j.Warnings.Add("The members are neither horizontal nor vertical; the splice is planned in their own frame (not yet verified live for sloped members).");
        j.Directions = "along (first to second) = " + Direction(along) + ", up (the web direction; the 'top' flange is on this side) = " + Direction(up) + ", across = " + Direction(across);
        var planned = SplicePlanner.Plan(new SpliceJoint(Section(j.First), Section(j.Second), j.CurrentGap, origin, along, up, across, j.Orientation), spec);
        j.Plan = planned;
        j.Checks.Add(Invariant($"The {j.First.Profile}'s {j.FirstEnd} end meets the {j.Second.Profile}'s {j.SecondEnd} end ({j.Orientation}); axes {lateral:0.#} mm apart. ") + j.Directions + ".");
        j.Checks.AddRange(planned.Checks);
        j.Warnings.AddRange(planned.Warnings);
        j.Problems.AddRange(planned.Problems);
        // Without a given plate material, the plates take the first member's material. This is
        // also the material the catalog check tests.
        j.Material = spec.PlateMaterial ?? j.First.Material;
        if (j.First.RootRadius == null || j.Second.RootRadius == null)
        {
            // The root-radius warning is only added when the plan itself has no problems, so it
            // does not clutter a refusal.
            if (planned.Problems.Count == 0)
                j.Warnings.Add("A root radius could not be read from the catalog and was taken as 0; the clearances near the web are optimistic.");
        }
    }

    /// <summary>
    /// Used only after both members passed the I-section check; the null-forgiving reads rely on
    /// that. A missing root radius becomes 0, which matches the warning PlanJoint gives.
    /// </summary>
    private static SpliceSection Section(MemberFrame f)
        => new(f.Profile, f.Height!.Value, f.Width!.Value, f.FlangeThickness!.Value, f.WebThickness!.Value, f.RootRadius ?? 0);

    // ------------------------------------------------------------------ the existing site and fit

    private static void CheckSite(Model model, Joint j, SpliceConnectionSpec spec)
    {
        var planned = j.Plan!;
        // The two members are excluded, so only third parts in a plate's space are reported.
        var itsOwn = new HashSet<int> { j.First.Id, j.Second.Id };
        var existing = new List<string>();
        var memberLine = new List<string>(); // other parts that are not connection material
        foreach (var plate in planned.Plates)
        {
            // Each occupant is sorted by whether it is connection material and tagged with the
            // plate it is in. Distinct later removes identical lines, but the same part inside two
            // plates still appears once per plate.
            var box = ConnectionSiteCheck.PlateBox(planned.GlobalOutline(plate), plate.Thickness);
            foreach (var occupant in ConnectionSiteCheck.Find(model, box, itsOwn))
                (occupant.IsConnectionMaterial ? existing : memberLine).Add(occupant.Description + " (in " + plate.Name + ")");
        }
        if (existing.Count > 0)
        {
            (spec.AllowExisting ? j.Warnings : j.Problems).Add(
                ExistingConnectionSignal.Note("existing " + string.Join("; ", existing.Distinct()) +
                    " already in the space of the planned splice plates: this joint looks spliced already. " +
                    "Delete the old connection first" + (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway."),
                    spec.AllowExisting));
        }
        if (memberLine.Count > 0)
        {
            (spec.AllowExisting ? j.Warnings : j.Problems).Add(
                ExistingConnectionSignal.MemberLine(memberLine.Distinct().ToList(), "splice plates", spec.AllowExisting));
        }
        // Current ends already within 1 mm of the requested gap are only warned about, because
        // fittings at that gap would change little.
        if (System.Math.Abs(j.CurrentGap - spec.Gap) < 1.0)
        {
            j.Warnings.Add(Invariant($"The ends are already {spec.Gap:0.#} mm apart, where the fittings put them: the joint may have been spliced before."));
        }

        // Every planned plate against both members it should touch.
        var solids = new List<(MemberFrame Member, Solid? Solid)>();
        foreach (var member in new[] { j.First, j.Second })
        {
            Solid? solid;
            // A solid that cannot be read becomes null, and that member is then reported for each
            // plate as having nothing within 1000 mm.
            try { solid = member.Part.GetSolid(); } catch { solid = null; }
            solids.Add((member, solid));
        }
        foreach (var plate in planned.Plates)
        {
            var box = ConnectionSiteCheck.PlateBox(planned.GlobalOutline(plate), plate.Thickness);
            var offenders = new List<string>();
            foreach (var (member, solid) in solids)
            {
                // A plate counts as touching a member when the nearest contact lies within 2 mm,
                // searched up to 1000 mm. For example, a plate 1.5 mm from the first member and 30
                // mm from the second names only the second. This gives a warning, not a problem.
                var contact = SolidProbe.NearestContact(box, solid, 1000);
                if (contact != null && contact.Value.Distance <= 2)
                    continue;

                offenders.Add(Invariant($"the {member.Profile} ({member.Id}): {(contact == null ? "nothing within 1000 mm" : $"nearest {contact.Value.Distance:0.#} mm on its {contact.Value.Side} side")}"));
            }
            if (offenders.Count == 0)
                j.Checks.Add($"The planned {plate.Name} plate touches both members (checked against the model).");
            else
                j.Warnings.Add($"WARNING: the planned {plate.Name} plate would not touch {string.Join("; ", offenders)}. Check the joint before building.");
        }
    }

    // ------------------------------------------------------------------ the model edits

    private static string? Apply(Model model, Joint j, CreatedObjects created, ILogger logger)
    {
        var plan = j.Plan!;
        // The first member's fitting lies at -gap/2 along the joint axis and the second's at
        // +gap/2; a 10 mm gap puts them at -5 and +5 from the origin. The plane axes are swapped
        // between the two, so normal×opposite points opposite ways for the two members.
        var worldNormal = plan.Joint.E2;
        var oppositeNormal = plan.Joint.E3;
        // one end fitting per member; together they open the planned gap.
        foreach (var (m, offset, normal, opposite) in new[]
                 {
                     (j.First, -plan.Gap / 2, oppositeNormal, worldNormal),
                     (j.Second, plan.Gap / 2, worldNormal, oppositeNormal),
                 })
        {
            // plan.G maps joint-frame coordinates (along, up, across) to global millimetres.
            var at = plan.G(new Vec3(offset, 0, 0));
            var fitting = new Fitting
            {
                Father = m.Part,
                Plane = new Plane
                {
                    Origin = new Tekla.Structures.Geometry3d.Point(at.X, at.Y, at.Z),
                    AxisX = new Tekla.Structures.Geometry3d.Vector(normal.X, normal.Y, normal.Z),
                    AxisY = new Tekla.Structures.Geometry3d.Vector(opposite.X, opposite.Y, opposite.Z),
                },
            };
            if (!fitting.Insert())
                return "Tekla rejected the fitting on " + m.Profile + " " + m.Guid + ".";
            // The fitting is tracked right after insertion and before the polybeam check, so a
            // fault found there still rolls it back.
            created.Add(fitting);
            j.FittingGuids.Add(fitting.Identifier.GUID.ToString());
            logger.LogInformation("MUTATION splice connection: fitting {Fitting} on {Beam}.", j.FittingGuids[^1], m.Guid);
            var fault = MemberFrameOperations.CheckPolyBeamFit(model, m, at, normal.Cross(opposite));
            if (fault != null)
            {
                // A fault starting with WARNING is kept as a warning; any other fault aborts the
                // build and triggers the rollback.
                if (!fault.StartsWith("WARNING", StringComparison.Ordinal))
                    return "The fitting on " + m.Profile + " " + m.Guid + ": " + fault;
                j.Warnings.Add(fault);
            }
        }

        foreach (var plate in plan.Plates)
        {
            var corners = plan.GlobalOutline(plate);
            // The corners lie on the plate's mid-plane, which is why the position is centred in
            // depth.
            var part = PartFactory.Create("plate", corners.Select(v => new Models.PointDto(v.X, v.Y, v.Z)).ToList(), null);
            // The plate name follows its role: outer flange, inner flange, or web for every other
            // role.
            var facing = plate.Role == "flange-outer" ? "FLANGE PLATE" : plate.Role == "flange-inner" ? "INNER FLANGE PLATE" : "WEB PLATE";
            PartFactory.Apply(part, Profile(plate.Thickness), j.Material, j.First.Class, facing, null, new Models.PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0));
            if (!part.Insert())
                return "Tekla rejected the " + plate.Name + " plate.";
            created.Add(part);
            // Bolt groups look plate GUIDs up by plate name, so every plate must be inserted
            // before any bolt group.
            j.PlateGuids[plate.Name] = part.Identifier.GUID.ToString();
            logger.LogInformation("MUTATION splice connection: {Name} plate {Guid}.", plate.Name, j.PlateGuids[plate.Name]);
        }

        foreach (var g in plan.Bolts)
        {
            // The group's first plate is passed as the main part and the host member second,
            // followed by the other plates. The default cut length is max(100, pack + 50).
            var host = g.Member == "first" ? j.First : j.Second;
            var parts = g.Plates.Select(p => j.PlateGuids[p]).ToList();
            var origin = plan.G(g.First);
            var end = plan.G(g.Second);
            var along = plan.Direction(g.Axis);
            var options = BoltSettings.Resolve(g.Options, 2, System.Math.Max(100, g.Pack + 50));
            var geometry = new BoltSpec(
                parts[0], host.Guid, parts.Skip(1).ToList(),
                new Models.LocationDto(origin.X, origin.Y, origin.Z),
                new Models.LocationDto(end.X, end.Y, end.Z),
                g.Standard, g.Size,
                g.SpacingX, g.SpacingY,
                "site",
                options.Tolerance, options.CutLength,
                options.ExtraLength, true,
                options.Nut1, options.Nut2, options.Washer1, options.Washer2, options.Washer3,
                new Models.PartPositionDto("MIDDLE", 0, "FRONT", 0, "MIDDLE", 0), along.ToVector(),
                options.ThreadInMaterial, false, null);
            // Each group is created without its own commit; the single commit comes at the end of
            // Build.
            var created_ = DetailOperations.CreateBoltGroup(model, geometry, dryRun: false, commit: false, string.Empty, logger);
            if (!created_.Success || created_.Guid == null)
                return "Bolt group " + g.Name + " failed: " + created_.Message;
            // The bolt group is tracked by GUID and id, so a later failure rolls it back with the
            // plates and fittings.
            EndPlateConnectionOperations.TrackByGuid(model, created_.Guid, created_.Id, created);
            j.BoltGuids[g.Name] = created_.Guid;
            // Of the creation checks, only WARNING lines and "Part " lines are kept, each prefixed
            // with the group name.
            j.Warnings.AddRange((created_.Checks ?? Array.Empty<string>()).Where(c => c.StartsWith("WARNING", StringComparison.Ordinal)).Select(c => "Bolts " + g.Name + ": " + c));
            j.Checks.AddRange((created_.Checks ?? Array.Empty<string>()).Where(c => c.StartsWith("Part ", StringComparison.Ordinal)).Select(c => "Bolts " + g.Name + ": " + c));
            // The created bolt positions are measured against the planned pattern in the joint
            // frame, and any difference is added to the warnings.
            EndPlateConnectionOperations.CheckBoltPattern(model, created_.Guid, plan.Joint.Origin, plan.Direction(g.CheckV), plan.Direction(g.CheckS), g.Expected, j.Warnings);
        }
        return null;
    }

    // ------------------------------------------------------------------ the preview and the answer

    /// <summary>The plates and bolt groups exactly as planned, for the dry-run preview.</summary>
    private static PlannedConnectionGeometry PlanGeometry(Joint j)
    {
        var plan = j.Plan!;
        // Plates and bolt positions are mapped to global coordinates with the same GlobalOutline
        // and G calls the build uses.
        var plates = plan.Plates.Select(p => PlannedGeometryBuilder.Plate(p.Name, plan.GlobalOutline(p), p.Thickness)).ToList();
        var bolts = plan.Bolts.Select(b => PlannedGeometryBuilder.Bolts(b.Name, b.Positions.Select(plan.G), b.Size)).ToList();
        return new PlannedConnectionGeometry(plates, bolts);
    }

    /// <summary>
    /// What sketchConnection needs to draw the planned splice: both members on either side of the
    /// gap, the joint frame, a hint per bolt group, the title and the caption.
    /// </summary>
    private static Services.Sketch.ConnectionSketchInput SketchInputFor(Joint j)
    {
        var plan = j.Plan!;
        var join = plan.Joint;
        var members = new List<Services.Sketch.ConnectionSketchMember>
        {
            ConnectionSketchInputs.Member(j.First, "first", join.Origin - join.E1 * (plan.Gap / 2), "I"),
            ConnectionSketchInputs.Member(j.Second, "second", join.Origin + join.E1 * (plan.Gap / 2), "I"),
        };
        // Each hint spans from -(pack/2 + 0.7 × size) to pack/2 + 0.9 × size along the bolt axis;
        // a 40 mm pack with size 20 gives -34 to 38.
        var hints = plan.Bolts.Select(b => ConnectionSketchInputs.Hint(
            b.Name, plan.Direction(b.Axis), -(b.Pack / 2 + 0.7 * b.Size), b.Pack / 2 + 0.9 * b.Size)).ToList();
        var frame = ConnectionSketchInputs.Frame(join.Origin, join.E1, join.E2, join.E3);
        return new Services.Sketch.ConnectionSketchInput(members, frame, (j.Orientation == "column" ? "Column" : "Beam") + " splice: " + ConnectionSketchInputs.Name("first", j.First) + " to " + ConnectionSketchInputs.Name("second", j.Second))
        {
            Layout = "splice",
            BoltHints = hints,
            Caption = "Planned splice (dry run): web plates, flange plates, section A-A across the second member",
        };
    }

    /// <summary>
    /// A plate profile is "PL" followed by the formatted thickness; the same name is used for the
    /// catalog check, the created plates and the answer.
    /// </summary>
    private static string Profile(double thickness) => "PL" + MemberFrameOperations.Format(thickness);

    /// <summary>
    /// Lists each global axis whose component is at least 0.38 in size, with its sign. For example,
    /// (0.7, -0.7, 0) gives "global +X-Y" and (0, 0, 1) gives "global +Z". A unit vector always has
    /// one component of at least 0.577, so the list is never empty.
    /// </summary>
    private static string Direction(Vec3 v)
    {
        var parts = new List<string>();
        foreach (var (x, label) in new[] { (v.X, "X"), (v.Y, "Y"), (v.Z, "Z") })
        {
            if (System.Math.Abs(x) >= 0.38)
                parts.Add((x > 0 ? "+" : "-") + label);
        }
        return "global " + string.Join(string.Empty, parts);
    }

    /// <summary>
    /// Serves every outcome. When planning stopped early, Plan is null, the gap and fit are 0 and
    /// the lists are empty. GUIDs are filled only for objects that were actually created.
    /// </summary>
    private static SpliceConnectionResultDto Result(Joint j, EditSummaryDto summary, bool success, bool rolledBack, string message,
        PlannedConnectionGeometry? plannedGeometry = null, IReadOnlyList<int>? previewGraphicIds = null)
    {
        var plan = j.Plan;
        return new SpliceConnectionResultDto(
            summary, success,
            j.First.Guid, j.First.Profile, j.FirstEnd, j.Second.Guid, j.Second.Profile, j.SecondEnd,
            j.Orientation,
            System.Math.Round(j.CurrentGap, 1), plan?.Gap ?? 0,
            System.Math.Round(plan?.Fit ?? 0, 1), System.Math.Round(plan?.Fit ?? 0, 1),
            j.Directions,
            (plan?.Plates ?? new List<SplicePlannedPlate>()).Select(p =>
            {
                var o = plan!.GlobalOutline(p);
                return new PlannedConnectionPartDto(p.Name, Profile(p.Thickness), j.Material, o.Select(v => v.ToPoint()).ToList(), j.PlateGuids.TryGetValue(p.Name, out var g) ? g : null,
                    PlateFacePlanes.Describe(o, p.Thickness), null);
            }).ToList(),
            (plan?.Bolts ?? new List<SplicePlannedBolts>()).Select(b =>
                new SpliceBoltGroupDto(b.Name, b.Member, b.Plates.Concat(new[] { (b.Member == "first" ? j.First : j.Second).Profile + " (" + b.Member + ")" }).ToList(),
                    b.Positions.Count, b.Size, b.Standard, b.Along, b.Across, j.BoltGuids.TryGetValue(b.Name, out var g) ? g : null)).ToList(),
            plan?.Edges ?? new List<SpliceEdgeDistanceDto>(),
            j.FittingGuids, j.Checks, j.Warnings, j.Problems, rolledBack, message, plannedGeometry, previewGraphicIds);
    }

    /// <summary>
    /// Formats with the invariant culture, so decimals in messages always use a point.
    /// </summary>
    private static string Invariant(System.FormattableString text) => text.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Both member frames, the plan and everything collected while planning and building.</summary>
    private sealed class Joint
    {
        /// <summary>
        /// Built once the members are resolved; the planning properties stay empty until PlanJoint
        /// sets them.
        /// </summary>
        public Joint(MemberFrame first, MemberFrame second, string firstEnd, string secondEnd)
        {
            First = first; Second = second; FirstEnd = firstEnd; SecondEnd = secondEnd;
        }

        public MemberFrame First { get; }
        public MemberFrame Second { get; }
        public string FirstEnd { get; }
        public string SecondEnd { get; }
        /// <summary>
        /// "column", "beam" or "sloped" once planned; empty when planning stopped before the
        /// direction test.
        /// </summary>
        public string Orientation { get; set; } = string.Empty;
        /// <summary>
        /// Signed distance along the joint axis between the two joint ends before fitting; negative
        /// when they overlap.
        /// </summary>
        public double CurrentGap { get; set; }
        public string Directions { get; set; } = string.Empty;
        public SplicePlan? Plan { get; set; }
        public string Material { get; set; } = string.Empty;
        /// <summary>
        /// GUIDs of inserted plates by plate name (ordinal). Apply fills it before the bolt groups
        /// read it, and Result reads it for the answer.
        /// </summary>
        public Dictionary<string, string> PlateGuids { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> BoltGuids { get; } = new(StringComparer.Ordinal);
        public List<string> FittingGuids { get; } = new();
        public List<string> Checks { get; } = new();
        public List<string> Warnings { get; } = new();
        /// <summary>
        /// Any entry here refuses the build, or after a failed build explains the failure; Build
        /// tests its count between stages.
        /// </summary>
        public List<string> Problems { get; } = new();
    }
}
