using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Builds a hanger fin plate connection: the hollow hanger gets an end cap and a tab,
/// and the tab is bolted along the hanger axis to a fin welded on the top flange of a
/// beam (planned by <see cref="HangerFinPlanner"/>). Three plates, a fitting, the bolt
/// group and three welds.
/// </summary>
/// <remarks>
/// Every position comes from measuring the two members in the live model.
/// </remarks>
public static class HangerFinConnectionOperations
{
    /// <summary>The connection kind reported in the result.</summary>
    public const string Kind = "beam-top";

    /// <summary>
    /// Validates the two members and plans the joint. A dry run only reports the plan
    /// (and may draw a preview); otherwise, once <paramref name="confirm"/> is given, it
    /// inserts the fitting, the three plates, the bolt group and the three welds.
    /// </summary>
    public static FinPlateConnectionResultDto Build(
        Model model,
        FinPlateConnectionSpec spec,
        bool dryRun,
        bool confirm,
        bool commit,
        string? commitMessage,
        ILogger logger)
    {
        // Work in the global plane for this call; the caller's plane comes back afterwards.
        return GlobalPlane.Run(model, () =>
        {
        var j = ResolveMembers(model, spec);
        PlanJoint(j, spec);
        // This uses the same bolt defaults (2, 100) as Apply, so the described settings match the
        // bolts that are built.
        j.Checks.Add(BoltSettings.Resolve(spec.BoltOptions, 2, 100).Describe(null));
        j.Checks.Add("Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's facePlanes gives its two faces.");

        if (j.Problems.Count == 0)
        {
            // The catalog check also waits for a clean plan, since the profiles and the material
            // are only filled once planning gets that far. Distinct keeps one entry when the cap
            // and the tab share a profile.
            var catalogProblem = CatalogChecks.Refusal(CatalogChecks.Run(
                new[] { j.Profile, j.CapProfile }.Distinct().ToList(), new[] { j.Material }));
            if (catalogProblem != null) j.Problems.Add(catalogProblem);
        }
        // The site check runs only when nothing is refused so far, because it reads the planned
        // plate outlines, and a joint refused in planning (for example a support that is not an
        // I-section) has no plan.
        if (j.Problems.Count == 0) CheckSite(model, j, spec);

        if (j.Problems.Count > 0)
        {
            // On refusal the summary reports one object and zero impacted, and success and
            // rolledBack are both false, because nothing was inserted.
            return Result(j, spec,
                ModelEditValidation.Summarize(1, 0, dryRun, commit, null, false),
                false, false,
                "Refused: fix every item in problems and call again; nothing was changed.");
        }

        var plan = j.Plan!;
        var afterSummary = string.Format(CultureInfo.InvariantCulture,
            "1 cap plate, 1 tab, 1 fin, 1 bolt group ({0} bolt(s) along the hanger axis), 1 fitting and 3 welds",
            plan.BoltA.Count);
        if (dryRun)
        {
            var geometry = Geometry(j, spec);
            var dryMessage = "DRY RUN: " + afterSummary + " planned. Check the bolt positions along the hanger, the tab clearance and the fin on the flange against the drawing, then run again with dryRun=false and confirm=true.";
            IReadOnlyList<int>? dryPreview = null;
            if (spec.Preview)
            {
                var drawing = ConnectionPreview.Draw(geometry, logger);
                dryPreview = drawing.Ids;
                j.Warnings.AddRange(drawing.Failures.Select(f => "WARNING: preview: " + f));
                dryMessage += ConnectionPreview.Describe(drawing);
            }
            // Eight objects are expected, one fitting, three plates, one bolt group and three
            // welds. A dry run returns here, before the confirm gate, so it never needs
            // confirm=true.
            return Result(j, spec,
                ModelEditValidation.Summarize(8, 8, true, commit, null, true),
                    true, false,
                    dryMessage,
                    geometry, dryPreview);
        }

        // This confirmation gate sits after the dry-run return and before any insert, so the
        // objects below are only reached on a confirmed real run.
        ConnectionBuildConfirm.Require(model, confirm, "buildFinPlate",
            "Build hanger fin plate connection",
            "Refused: dryRun=false needs confirm=true - the secondary is fitted (changed), possibly coped, and a plate, bolts and a weld created. Run with dryRun=true first and check the bolt rows and lines with the user.",
            "Build the hanger end of the " + ConnectionBuildConfirm.Member(j.Hanger) + " on the top of the " + ConnectionBuildConfirm.Member(j.Support),
            j.Plan!.Origin,
            "Creates " + afterSummary + "; the hanger is fitted",
            1);

        // This check runs before the first insert, so a refusal here leaves nothing to roll back.
        MacroGuard.ThrowIfMacroRunning();
        // Every object is tracked here as soon as it is inserted, so the rollback below can delete
        // it again if a later step fails or throws.
        var created = new CreatedObjects();
        string? problem;
        try
        {
            // Apply reports a failure by returning text rather than throwing, so both a refusal
            // from Tekla and an exception end in the same rollback.
            problem = Apply(model, j, spec, created, logger);
        }
        catch (Exception ex)
        {
            // Whatever was created before the throw is rolled back below.
            logger.LogWarning(ex, "build hanger fin plate connection threw.");
            problem = "The build threw: " + ex.Message;
        }

        if (problem != null)
        {
            // The rollback returns how many tracked objects it could not delete. The count is used
            // below to decide on the warning and on rolledBack.
            var left = EndPlateConnectionOperations.Rollback(created, logger, "hanger fin plate connection");
            j.Problems.Add(problem);
            // The GUIDs are cleared so the result never lists plates, a fitting or a bolt group
            // that the rollback has just deleted.
            j.PlateGuids.Clear();
            j.FittingGuid = null;
            j.BoltGroupGuid = null;
            if (left > 0)
            {
                j.Problems.Add(string.Format(CultureInfo.InvariantCulture,
                    "WARNING: {0} object(s) created before the failure could not be deleted; check the model.", left)
                    + (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join(", ", created.Untracked) + "." : string.Empty));
            }

            return Result(j, spec,
                EndPlateConnectionOperations.FailureSummary(8, commit, left),
                    false, left == 0,
                    "Failed; everything this call created was deleted again" + (left > 0 ? " except what is listed in problems." : "."));
        }

        // This commit happens only after the whole joint is built. The weld and bolt calls in
        // Apply pass commit: false, so a partial joint is never committed.
        var commitSkipped = ModelEditOperations.CommitIfRequested(
            model, dryRun: false, commit: commit, anyChanged: true,
            message: commitMessage, operation: "build_fin_plate_connection",
            logger: logger, commitError: out var commitError);
        return Result(j, spec,
            ModelEditValidation.Summarize(8, created.Count, false, commit, commitSkipped, true, commitError),
                true, false,
                string.Format(CultureInfo.InvariantCulture,
                    "Built: {0} object(s) created. Read the warnings (the bolt positions and the assemblies were checked in the model).",
                    created.Count)) with
        { WeldGuids = created.WeldGuidsOrNull };
        });
    }

    // The two members: passed as primary (the beam) and secondary (the hanger), or
    // taken from the two beams selected in Tekla.
    private static Joint ResolveMembers(Model model, FinPlateConnectionSpec spec)
    {
        if (spec.Primary != null && spec.Secondary != null)
        {
            var s = Measure(model, spec.Primary, "primary");
            var f = Measure(model, spec.Secondary, "secondary");
            // A member connected to itself is refused before any planning.
            if (s.Id == f.Id) throw new ModelEditValidationException("primary and secondary are the same part.");
            return new Joint(s, f);
        }

        // No members passed: the hollow one of the two selected beams is the hanger.
        var selected = new List<string>();
        var selector = new Tekla.Structures.Model.UI.ModelObjectSelector();
        var enumerator = selector.GetSelectedObjects();
        // The loop stops at three beams, which is enough for the count check to refuse a selection
        // of more than two.
        while (enumerator.MoveNext() && selected.Count < 3)
        {
            // Only Beam objects count, so other selected objects are ignored rather than refused.
            if (enumerator.Current is Beam beam) selected.Add(beam.Identifier.GUID.ToString());
        }

        if (selected.Count != 2)
            throw new ModelEditValidationException(string.Format(CultureInfo.InvariantCulture,
                "Select exactly the two members in Tekla: the hanger and the beam it lands on ({0} beam(s)/column(s) selected), or pass primary and secondary.", selected.Count));

        var a = Measure(model, selected[0], "selected member " + selected[0]);
        var b = Measure(model, selected[1], "selected member " + selected[1]);
        var aHollow = IsHollow(a);
        var bHollow = IsHollow(b);
        // The call is refused when both selected beams are hollow or when neither is, because the
        // hanger cannot be told apart from the support.
        if (aHollow == bHollow)
            throw new ModelEditValidationException("Of the two selected members ("
                + a.Profile + ", " + b.Profile + ") exactly one must be the hollow hanger; pass primary (the beam) and secondary (the hanger).");
        // Joint takes the support first and then the hanger, so the hollow member always ends up
        // second.
        return aHollow ? new Joint(b, a) : new Joint(a, b);
    }

    private static bool IsHollow(MemberFrame m)
    {
        var shape = ShapeOf(m);
        return shape == "rectangular" || shape == "round";
    }

    /// <summary>The shape word the planner takes, from the measured profile.</summary>
    private static string ShapeOf(MemberFrame m)
    {
        return GussetPlanner.Classify(m.ProfileType, m.Profile);
    }

    private static MemberFrame Measure(Model model, string guid, string role) =>
        MemberFrameOperations.Measure(model,
            ModelEditOperations.Resolve(model, guid, out var resolveProblem)
                ?? throw new ModelEditValidationException(role + ": " + resolveProblem), role);

    /// <summary>
    /// Runs the planner on the measured members and fills the plate profiles and the
    /// material the plates take. The plan's checks, warnings and problems join the call's.
    /// </summary>
    private static void PlanJoint(Joint j, FinPlateConnectionSpec spec)
    {
        var support = j.Support;
        var hanger = j.Hanger;
        if (!support.IsISection)
        {
            j.Problems.Add("The primary (" + support.Profile + ") cannot carry the hanger: "
                + support.MissingForISection() + ". The hanger mode lands on the top flange of an I/H beam.");
            return;
        }

        // The nominal profile size is used when it is known, otherwise the measured size.
        var height = hanger.Height ?? hanger.MeasuredHeight;
        var width = hanger.Width ?? hanger.MeasuredWidth;
        var shape = ShapeOf(hanger);
        // A round tube passes for square of its outside diameter.
        if (shape == "round") width = height = Math.Max(height, width);
        var plan = HangerFinPlanner.Plan(new HangerFinJoint(
            hanger.Profile, shape, height, width,
            HangerFinPlanner.WallOf(hanger.Profile, height, width, hanger.WebThickness, hanger.FlangeThickness),
            hanger.StartFace, hanger.EndFace, hanger.Up,
            support.Profile, support.Height!.Value, support.Width!.Value,
            support.FlangeThickness!.Value, support.WebThickness!.Value, support.RootRadius ?? 0.0,
            support.StartFace, support.Along, support.Up, support.Length), spec);
        j.Plan = plan;

        j.Checks.AddRange(plan.Checks);
        j.Warnings.AddRange(plan.Warnings);
        j.Problems.AddRange(plan.Problems);

        // The plate profiles: the thickness in the spec, or for the cap the plan's cap
        // thickness when it has one. The material is the spec's, else the beam's.
        j.Profile = "PL" + MemberFrameOperations.Format(spec.PlateThickness);
        // The cap uses the plan's thickness when the plan gives one (above 0), otherwise the
        // spec's. For example, with a plan cap of 20 and a spec of 10, the cap is PL20 and the tab
        // and fin are PL10.
        j.CapProfile = "PL" + MemberFrameOperations.Format(plan.CapThickness > 0 ? plan.CapThickness : spec.PlateThickness);
        // A plate material in the spec overrides the beam's material for all three plates.
        j.Material = spec.PlateMaterial ?? support.Material;
    }

    /// <summary>The three plates, in the order they are inserted.</summary>
    private static List<(string Name, string Descriptor, IReadOnlyList<Vec3> Outline, string Profile, double Thickness)> Plates(
        Joint j, FinPlateConnectionSpec spec)
    {
        var plan = j.Plan!;
        // The order here is the insert order, and the GUID lookups and the weld sequence in Apply
        // depend on these names.
        return new List<(string, string, IReadOnlyList<Vec3>, string, double)>
        {
            // Cap first, then the tab, then the fin.
            ("cap_plate", "END CAP", plan.CapOutline, j.CapProfile, plan.CapThickness),
            ("tab_plate", "HANGER TAB", plan.TabOutline, j.Profile, spec.PlateThickness),
            ("fin_plate", "FIN PLATE", plan.FinOutline, j.Profile, spec.PlateThickness),
        };
    }

    /// <summary>
    /// What is already in the space the plates are about to fill. Another connection's
    /// objects or cuts there refuse the build unless allowExisting; a hanger already
    /// ending at the fit, or a fin that would not touch the beam, is warned about.
    /// </summary>
    private static void CheckSite(Model model, Joint j, FinPlateConnectionSpec spec)
    {
        // The two members themselves are excluded, so they are never reported as objects already
        // in the plate space.
        var own = new HashSet<int> { j.Support.Id, j.Hanger.Id };
        var existing = new List<string>();
        var cuts = new List<string>();
        foreach (var (_, name, outline, _, thickness) in Plates(j, spec))
        {
            var candidates = ConnectionSiteCheck.Find(model, ConnectionSiteCheck.PlateBox(outline, thickness), own);
            // Objects from another connection are kept apart from the members' own cuts, because
            // the two are reported in different wording.
            var (other, ours) = ExistingConnectionSignal.Split(candidates);
            existing.AddRange(other.Select(c => c + " (in the " + name.ToLowerInvariant() + ")"));
            cuts.AddRange(ours);
        }

        // With allowExisting the same finding becomes a warning instead of a refusal.
        if (existing.Count > 0)
            (spec.AllowExisting ? j.Warnings : j.Problems).Add(ExistingConnectionSignal.Note(
                "existing " + string.Join("; ", existing.Distinct()) + " already in the space of the planned hanger plates: this joint looks connected already. Delete the old connection first"
                + (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway."),
                spec.AllowExisting));
        if (cuts.Count > 0)
            (spec.AllowExisting ? j.Warnings : j.Problems).Add(ExistingConnectionSignal.MemberLine(
                cuts.Distinct().ToList(), "hanger plates", spec.AllowExisting));
        // A fit distance under 0.5 mm means the hanger end already sits at the planned fitting
        // plane.
        if (Math.Abs(j.Plan!.FitDistance) < 0.5)
            j.Warnings.Add("The " + j.Hanger.Profile + " already ends where this connection fits it: it may have been connected before.");

        Solid? supportSolid;
        // If the support solid cannot be read, the probe gets null, and the "nothing within 1000
        // mm" warning path may follow.
        try { supportSolid = j.Support.Part.GetSolid(); }
        catch { supportSolid = null; }
        var contact = SolidProbe.NearestContact(ConnectionSiteCheck.PlateBox(j.Plan!.FinOutline, spec.PlateThickness), supportSolid, 1000);
        // A gap of up to 2 mm counts as contact for the fin-to-beam weld.
        if (contact is { } gap && gap.Item2 <= 2)
            j.Checks.Add("The planned fin touches the " + j.Support.Profile + " (checked against the model), so its weld has contact.");
        else
            j.Warnings.Add(contact is { } g
                ? Invariant($"WARNING: the planned fin would not touch the {j.Support.Profile}: its nearest surface is {g.Item2:0.#} mm away on the plate's {g.Item1} side. Check the joint before building.")
                : "WARNING: the planned fin would not touch the " + j.Support.Profile + " (nothing within 1000 mm). Check the joint before building.");
    }

    private static string? Apply(Model model, Joint j, FinPlateConnectionSpec spec, CreatedObjects created, ILogger logger)
    {
        var plan = j.Plan!;

        // The fitting first: it cuts the hanger end at the plan's fitting plane.
        var fitting = new Tekla.Structures.Model.Fitting { Father = j.Hanger.Part, Plane = new Tekla.Structures.Model.Plane
        {
            Origin = new Point(plan.FitOrigin.X, plan.FitOrigin.Y, plan.FitOrigin.Z),
            AxisX = new Vector(plan.FitAxisX.X, plan.FitAxisX.Y, plan.FitAxisX.Z),
            AxisY = new Vector(plan.FitAxisY.X, plan.FitAxisY.Y, plan.FitAxisY.Z),
        } };
        // The fitting is inserted first so the hanger end is cut at the planned plane before any
        // plates or welds are attached to it.
        if (!fitting.Insert()) return "Tekla rejected the fitting on the hanger " + j.Hanger.Guid + ".";
        // The fitting is tracked right after a successful insert, so a later failure still rolls
        // it back.
        created.Add(fitting);
        j.FittingGuid = fitting.Identifier.GUID.ToString();
        logger.LogInformation("MUTATION hanger fin plate connection: fitting {Fitting} on {Beam}.", j.FittingGuid, j.Hanger.Guid);

        // Then the plates, from the planned outlines: cap, tab, fin.
        foreach (var (name, descriptor, outline, profile, _) in Plates(j, spec))
        {
            var plate = PartFactory.Create("plate", outline.Select(v => new PointDto(v.X, v.Y, v.Z)).ToList(), null);
            PartFactory.Apply(plate, profile, j.Material,
                // The fin takes the beam's class, the cap and the tab the hanger's.
                name == "fin_plate" ? j.Support.Class : j.Hanger.Class, descriptor,
                null, new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0));
            // Returning on the first refused plate leaves the plates inserted so far in created,
            // so they are rolled back.
            if (!plate.Insert()) return "Tekla rejected the " + descriptor.ToLowerInvariant() + ".";
            created.Add(plate);
            j.PlateGuids[name] = plate.Identifier.GUID.ToString();
            logger.LogInformation("MUTATION hanger fin plate connection: {Name} {Guid}.", descriptor, j.PlateGuids[name]);
        }

        // Welds, by GUID: the fin to the beam (both sides unless the spec says
        // otherwise), the cap around the hanger, and the tab to the cap on both sides.
        var leg1 = spec.Hanger?.BothSides ?? true;
        // The ?? chain stops at the first weld that fails and returns its message. The welds after
        // it are not created.
        var problem =
            Weld(model, j.Support.Guid, j.PlateGuids["fin_plate"], spec.WeldSize, bothSides: leg1,
                 around: false, "beam to fin", j, created, logger)
            ?? Weld(model, j.Hanger.Guid, j.PlateGuids["cap_plate"], spec.WeldSize, bothSides: false,
                 around: true, "hanger to cap", j, created, logger)
            ?? Weld(model, j.PlateGuids["cap_plate"], j.PlateGuids["tab_plate"], spec.WeldSize, bothSides: true,
                 around: false, "cap to tab", j, created, logger);
        if (problem != null) return problem;

        // The bolt group along the hanger axis, through the fin and the tab.
        var bolts = BoltSettings.Resolve(spec.BoltOptions, 2, 100);
        var spec0 = new BoltSpec(
            PartToBoltTo: j.PlateGuids["fin_plate"],
            PartToBeBolted: j.PlateGuids["tab_plate"],
            OtherParts: Array.Empty<string>(),
            FirstPoint: new LocationDto(plan.BoltFirst.X, plan.BoltFirst.Y, plan.BoltFirst.Z),
            SecondPoint: new LocationDto(plan.BoltSecond.X, plan.BoltSecond.Y, plan.BoltSecond.Z),
            Standard: spec.BoltStandard, Size: spec.BoltSize,
            SpacingX: plan.SpacingX, SpacingY: new List<double> { 0 }, BoltType: spec.BoltType,
            Tolerance: bolts.Tolerance, CutLength: bolts.CutLength, ExtraLength: bolts.ExtraLength,
            Bolt: true, Nut1: bolts.Nut1, Nut2: bolts.Nut2, Washer1: bolts.Washer1, Washer2: bolts.Washer2,
            Washer3: bolts.Washer3,
            Position: new PartPositionDto("MIDDLE", 0, "FRONT", 0, "MIDDLE", 0),
            BoltDirection: plan.BoltAxis.ToVector(),
            ThreadInMaterial: bolts.ThreadInMaterial);
        // commit is false here; the commit is left to Build, after the whole joint has succeeded.
        var bolt = DetailOperations.CreateBoltGroup(model, spec0, dryRun: false, commit: false, commitMessage: string.Empty, logger);
        // A missing GUID counts as a failure even when Success is reported, because the bolt group
        // could not be tracked for rollback.
        if (!bolt.Success || bolt.Guid == null) return "Bolt group failed: " + bolt.Message;

        EndPlateConnectionOperations.TrackByGuid(model, bolt.Guid, bolt.Id, created);
        j.BoltGroupGuid = bolt.Guid;
        // Only checks starting with "WARNING" are passed on to the call's warnings.
        j.Warnings.AddRange((bolt.Checks ?? Array.Empty<string>()).Where(c => c.StartsWith("WARNING", StringComparison.Ordinal)));

        // The bolts as built, checked against the planned positions along the hanger axis.
        EndPlateConnectionOperations.CheckBoltPattern(model, bolt.Guid, plan.Origin, plan.D, plan.Q,
            plan.BoltA.Select(a => (a, 0.0)).ToList(), j.Warnings);
        // The assemblies are checked and only warned about; a mismatch does not fail the build or
        // trigger a rollback.
        CheckAssemblies(model, j);
        return null;
    }

    /// <summary>One weld, with any per-weld warning carried into the call's warnings.</summary>
    private static string? Weld(Model model, string main, string secondary, double size,
        bool bothSides, bool around, string what, Joint j, CreatedObjects created, ILogger logger)
    {
        var fillet = DetailValidation.ParseWeldType("fillet", "fillet", "weld type");
        var none = DetailValidation.ParseWeldType("none", "none", "weld type");
        var result = DetailOperations.CreateWeld(model, new WeldSpec(
            MainPart: main, SecondaryPart: secondary,
            TypeAbove: fillet, SizeAbove: size,
            TypeBelow: bothSides ? fillet : none, SizeBelow: bothSides ? size : 0,
            ShopWeld: true, AroundWeld: around, Position: null,
            Along: null, NearPoint: null, MaxDistance: 5, ListContactFaces: false),
            dryRun: false, commit: false, commitMessage: string.Empty, logger);
        if (!result.Success || result.Guid == null) return "weld " + what + " failed: " + result.Message;
        EndPlateConnectionOperations.TrackByGuid(model, result.Guid, result.Id, created);
        // The weld GUID is used when it is present and not the empty GUID, otherwise the numeric
        // ID when it is above 0. If neither is usable, the weld is still tracked for rollback but
        // not listed in WeldGuids.
        var weldGuid = !string.IsNullOrWhiteSpace(result.Guid)
            && result.Guid != Guid.Empty.ToString()
            ? result.Guid
            : result.Id is > 0
                ? result.Id.Value.ToString(CultureInfo.InvariantCulture)
                : null;

        if (weldGuid != null) created.WeldGuids.Add(weldGuid);
        j.Warnings.AddRange((result.Checks ?? Array.Empty<string>())
            .Where(c => c.StartsWith("WARNING", StringComparison.Ordinal))
            .Select(c => "Weld " + what + ": " + c));
        return null;
    }

    /// <summary>
    /// The plates must be in the right assemblies, or the drawing and the part counts
    /// show them as loose plates. Checked, not repaired silently.
    /// </summary>
    private static void CheckAssemblies(Model model, Joint j)
    {
        // The fin is expected in the beam's assembly, and the cap and the tab in the hanger's
        // assembly.
        foreach (var (name, main) in new[] { ("fin_plate", j.Support), ("cap_plate", j.Hanger), ("tab_plate", j.Hanger) })
        {
            try
            {
                var plate = ModelEditOperations.Resolve(model, j.PlateGuids[name], out _) as Part;
                // A plate that cannot be re-read only adds a note and does not stop the checks of
                // the other plates.
                if (plate == null) { j.Warnings.Add("The " + name.Replace('_', ' ') + "'s assembly was not checked: the plate could not be re-read."); continue; }
                var assembly = plate.GetAssembly()?.GetMainPart();
                if (assembly == null || assembly.Identifier.ID != main.Id)
                    j.Warnings.Add("WARNING: the " + name.Replace('_', ' ') + " is not in the " + main.Profile + "'s assembly (its main part is "
                        + (assembly == null ? "unknown" : assembly.Identifier.ID.ToString(CultureInfo.InvariantCulture))
                        + "). Check with obdedor_get_assembly; obdedor_add_to_assembly can fix it.");
            }
            catch (Exception ex)
            {
                j.Warnings.Add("The " + name.Replace('_', ' ') + "'s assembly was not checked: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The planned plates and the bolt group, for the preview and the dry-run result.
    /// </summary>
    private static PlannedConnectionGeometry Geometry(Joint j, FinPlateConnectionSpec spec)
    {
        var plates = Plates(j, spec)
            .Select(p => PlannedGeometryBuilder.Plate(p.Name, p.Outline, p.Thickness))
            .ToList();
        var bolts = new List<PlannedBoltGroup>
        {
            PlannedGeometryBuilder.Bolts("bolts", j.Plan!.BoltCentres, spec.BoltSize),
        };
        return new PlannedConnectionGeometry(plates, bolts);
    }

    private static FinPlateConnectionResultDto Result(Joint j, FinPlateConnectionSpec spec, EditSummaryDto summary,
        bool success, bool rolledBack, string message,
        PlannedConnectionGeometry? plannedGeometry = null,
        IReadOnlyList<int>? previewGraphicIds = null)
    {
        var plan = j.Plan!;
        // Parts and bolt rows are only filled when the plan has a tab outline. A joint refused
        // before planning returns empty lists here.
        var planned = plan != null && plan.TabOutline.Count > 0;
        var parts = !planned
            ? new List<PlannedConnectionPartDto>()
            : Plates(j, spec).Select(p => new PlannedConnectionPartDto(p.Name, p.Profile, j.Material,
                p.Outline.Select(v => v.ToPoint()).ToList(),
                j.PlateGuids.TryGetValue(p.Name, out var planGuid) ? planGuid : null,
                PlateFacePlanes.Describe(p.Outline, p.Thickness))).ToList();
        var rows = !planned
            ? new List<PlannedBoltRowDto>()
            : plan.BoltA.Select((a, i) => new PlannedBoltRowDto(i + 1, Math.Round(a, 1),
                Math.Round(plan.BoltHeight.Count > i ? plan.BoltHeight[i] : 0, 1),
                Invariant($"{a:0.#} along the hanger axis from the {j.Support.Profile} top, {(plan.BoltHeight.Count > i ? plan.BoltHeight[i] : 0):0.#} above it; {a - plan.TabEnd:0.#} from the tab end, {plan.CapBottom - a:0.#} from the cap"))).ToList();
        var hanger = plan == null ? string.Empty
            : (plan.SideSign > 0 ? "left" : "right") + " (the fin beside the tab, looking down the hanger)";
        var result = new FinPlateConnectionResultDto(
            summary, success,
            j.Support.Guid, j.Support.Profile, Kind,
            j.Hanger.Guid, j.Hanger.Profile, plan?.HangerEnd ?? string.Empty, hanger,
            parts, rows,
            Array.Empty<FinPlateBoltLineDto>(),
            Array.Empty<FinPlateCopeDto>(),
            j.BoltGroupGuid, j.FittingGuid,
            j.Checks, j.Warnings, j.Problems, rolledBack, message, plannedGeometry, previewGraphicIds);

        // The hanger summary is added only for a joint that was planned, because every value in it
        // comes from the plan.
        if (!planned) return result;
        return result with
        {
            Hanger = new HangerFinSummaryDto(
                AngleDegrees: Math.Round(plan!.AngleDegrees, 2), PlanAngleDegrees: plan.PlanAngleDegrees is { } pa ? Math.Round(pa, 2) : null,
                LandingAlong: Math.Round(plan.LandingAlong, 1), LandingAcross: Math.Round(plan.LandingAcross, 1),
                HangerEnd: plan.HangerEnd,
                BoltsFromTop: plan.BoltA.Select(a => Math.Round(a, 1)).ToList(),
                TabEnd: Math.Round(plan.TabEnd, 1), CapBottom: Math.Round(plan.CapBottom, 1), CapTop: Math.Round(plan.CapTop, 1),
                FinTop: Math.Round(plan.FinTop, 1), FitDistance: Math.Round(plan.FitDistance, 1),
                TabClearance: Math.Round(plan.TabClearance, 1),
                FinFootAcross: Math.Round(plan.FootAcrossMax - plan.FootAcrossMin, 1),
                FinWeldBothSides: spec.Hanger?.BothSides ?? true),
        };
    }

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    // The joint's members: the support that gets the hanger, the hanger itself, and the
    // record the check and the build both refer to.
    private sealed class Joint
    {
        public Joint(MemberFrame support, MemberFrame hanger)
        {
            Support = support;
            Hanger = hanger;
            Profile = string.Empty;
            CapProfile = string.Empty;
            Material = string.Empty;
            // Ordinal comparison suits these lookups, because the keys are the fixed names used in
            // Plates.
            PlateGuids = new Dictionary<string, string>(StringComparer.Ordinal);
            Checks = new List<string>();
            Warnings = new List<string>();
            Problems = new List<string>();
        }

        public MemberFrame Support { get; }
        public MemberFrame Hanger { get; }
        public HangerFinPlan? Plan { get; set; }
        /// <summary>The tab and fin profile, from the thickness in the call. Filled by <see cref="PlanJoint"/>.</summary>
        public string Profile { get; set; }
        /// <summary>The end cap's own profile. Filled by <see cref="PlanJoint"/>.</summary>
        public string CapProfile { get; set; }
        public string Material { get; set; }
        /// <summary>part name → GUID, in the cap, tab, fin order.</summary>
        public Dictionary<string, string> PlateGuids { get; }
        public string? FittingGuid { get; set; }
        public string? BoltGroupGuid { get; set; }
        public List<string> Checks { get; }
        public List<string> Warnings { get; }
        public List<string> Problems { get; }
    }
}
