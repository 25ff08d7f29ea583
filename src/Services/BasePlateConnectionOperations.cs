using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Services;

/// <summary>
/// Base plate connection (column base plate + anchor rod pattern). A single I/H column (the
/// selected column, or `column`) is fitted onto a base plate, the anchor rods that bolt it to the
/// slab are arranged from its section, the column is welded to the plate and any planned gussets
/// are created and welded to the column and the plate. Columns that are tilted from vertical are
/// refused.
///
/// Joint frame: `along` is the column's WEB direction in plan, `across` its FLANGE direction and
/// up = global +Z. The origin is the column's bottom-end centre on the plate top; `plateTopLevel`
/// overrides the plate top, otherwise it is the column's bottom-end elevation plus the offset.
///
/// The plan itself is `BasePlatePlanner.Plan`. A dry run returns the planned parts and rods, an
/// optional preview and, on request, a `ConnectionSketchInput` (`layout=basePlate`); a build needs
/// confirm=true and deletes everything it created again when a step fails.
/// </summary>
public static class BasePlateConnectionOperations
{
    /// <summary>
    /// The refusal for a build without confirm=true: run with dryRun=true first.
    /// </summary>
    public const string ConfirmRefusal =
        "Refused: dryRun=false needs confirm=true - the column is fitted (changed) and a plate, anchor rods, welds and gussets are created. Run with dryRun=true first and check the plate and the rod positions with the user.";

    /// <summary>
    /// The confirmation kind a base plate build is recorded under.
    /// </summary>
    public const string ConfirmKind = "buildBasePlate";

    /// <summary>
    /// Minimum |Z| of the column's unit axis for the column to count as vertical (about 1.1 degrees
    /// off vertical at most).
    /// </summary>
    private const double Vertical = 0.9998;

    /// <summary>
    /// Above this many selected members the selection path bails out.
    /// </summary>
    private const int MaxSelected = 10;

    public static BasePlateConnectionResultDto Build(Model model, BasePlateConnectionSpec spec, bool dryRun, bool confirm, bool commit, string? commitMessage, ILogger logger)
    {
        return GlobalPlane.Run(model, () => {
            var j = new Joint(ResolveColumn(model, spec.Column));
            PlanJoint(j, spec);
            j.Checks.Add("Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's facePlanes gives its two faces.");
            // Catalog checks run only after planning raised no problems, so Plan is set here. The
            // plate and gusset profiles are checked together against the one material.
            if (j.Problems.Count == 0)
            {
                var profiles = new List<string> { j.Profile };
                // Gusset profiles are formed from their planned thickness in the same way as the
                // plate's.
                profiles.AddRange(j.Plan!.Gussets.Select(g => "PL" + MemberFrameOperations.Format(g.Thickness)));
                string? matProblem = CatalogChecks.Refusal(CatalogChecks.Run(profiles, [j.Material]));
                if (matProblem != null)
                {
                    j.Problems.Add(matProblem);
                }
            }
            if (j.Problems.Count == 0)
            {
                CheckSite(model, j, spec);
            }

            int gussetCount = j.Plan?.Gussets.Count ?? 0;
            // Counts the objects the summaries expect, with at least one rod group counted even
            // when the plan has none; each gusset is a plate and its two welds. For example, 2 rod
            // groups and 2 gussets give 3 + 2 + 3*2 = 11.
            int plateParts = 3 + Math.Max(1, j.Plan?.RodGroups.Count ?? 1) + 3 * gussetCount;
            if (j.Problems.Count > 0)
            {
                // The refusal counts one object (the column) with nothing created. No model change
                // has happened at this point.
                return Result(j, ModelEditValidation.Summarize(1, 0, dryRun, commit, null, false), false, false, "Refused: fix every item in problems and call again; nothing was changed.");
            }

            string what = $"1 base plate, {j.Plan!.RodGroups.Count} anchor rod group(s) ({j.Plan!.Rods.Count} rod(s)), 1 fitting, 1 weld"
                + (gussetCount > 0 ? $" and {gussetCount} gusset(s) with their welds" : string.Empty);
            if (dryRun)
            {
                // The preview is built once from the planned geometry; the result carries the same geometry.
                var dryGeometry = PlanGeometry(j, spec);
                // Before the build only the planned rod length is known; the built length is added
                // after the rods are inserted.
                AddRodLengthLine(j, afterBuild: false, built: null);
                string dryMessage = "DRY RUN: " + what + " planned. Check the plate size, the rod positions and the plate top level against the drawing, then run again with dryRun=false and confirm=true.";
                IReadOnlyList<int>? graphicIds = null;
                if (spec.Preview)
                {
                    var preview = ConnectionPreview.Draw(dryGeometry, logger);
                    graphicIds = preview.Ids;
                    j.Warnings.AddRange(preview.Failures.Select(f => "WARNING: preview: " + f));
                    dryMessage += ConnectionPreview.Describe(preview);
                }

                var result = Result(j, ModelEditValidation.Summarize(plateParts, plateParts, true, commit, null, true), true, false,
                    dryMessage, dryGeometry, graphicIds);
                // Only a dry run can carry a sketch input; a build result never has one.
                return spec.Sketch ? result with { SketchInput = SketchInputFor(j, spec) } : result;
            }

            // Require stops the call when confirmation is missing, so nothing below runs without
            // confirm=true.
            ConnectionBuildConfirm.Require(model, confirm, ConfirmKind, "Build base plate", ConfirmRefusal,
                "Build the base plate (PL" + MemberFrameOperations.Format(spec.PlateThickness) + " " + MemberFrameOperations.Format(spec.PlateLength) + " x " + MemberFrameOperations.Format(spec.PlateWidth) + ") under the column " + ConnectionBuildConfirm.Member(j.Column),
                ConnectionBuildConfirm.BottomOf(j.Column), "Creates " + what + "; the column is fitted", 1);
            // Checked after the confirmation and before the first insert, so a running macro stops
            // the build before any object exists.
            MacroGuard.ThrowIfMacroRunning();
            var created = new CreatedObjects();
            string? applyError;
            try
            {
                applyError = Apply(model, j, spec, created, logger);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "build base plate connection threw.");
                applyError = "The build threw: " + e.Message;
            }
            if (applyError != null)
            {
                // Everything tracked in created is deleted. Objects that could not be deleted are
                // counted, and the result marks rolledBack only when that count is 0.
                int undeleted = EndPlateConnectionOperations.Rollback(created, logger, "base plate connection");
                j.Problems.Add(applyError);
                if (undeleted > 0)
                {
                    j.Problems.Add($"WARNING: {undeleted} object(s) created before the failure could not be deleted; check the model." + (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join(", ", created.Untracked) + "." : string.Empty));
                }

                return Result(j, EndPlateConnectionOperations.FailureSummary(plateParts, commit, undeleted), false, undeleted == 0, "Failed; everything this call created was deleted again" + (undeleted > 0 ? " except what is listed in problems." : "."));
            }

            bool? committed = ModelEditOperations.CommitIfRequested(model, false, commit, true, commitMessage, "build_base_plate_connection", logger, out string? commitDetail);
            return Result(j, ModelEditValidation.Summarize(plateParts, created.Count, false, commit, committed, true, commitDetail), true, false, $"Built: {created.Count} object(s) created. Read the warnings (rod positions, which parts the rods pass, the weld and the assembly were checked in the model).");
        });
    }

    /// <summary>
    /// The one-column selection path: among the selected beams and columns the column is the only
    /// VERTICAL member; a vertical member of part type COLUMN wins over other vertical members.
    /// </summary>
    internal static MemberFrame ResolveColumn(Model model, string? column)
    {
        if (column != null)
        {
            return Measure(model, column, "column");
        }

        var identifiers = new List<string>();
        var selector = new ModelObjectSelector();
        ModelObjectEnumerator selection = selector.GetSelectedObjects();
        while (selection.MoveNext())
        {
            if (selection.Current is Beam beam)
            {
                identifiers.Add(beam.Identifier.GUID.ToString());
                if (identifiers.Count > MaxSelected)
                {
                    throw new ModelEditValidationException($"More than {MaxSelected} members are selected; select the one column (or the column with its beams), or pass column.");
                }
            }
        }

        if (identifiers.Count == 0)
        {
            throw new ModelEditValidationException("Select the column in Tekla (no beam or column is selected), or pass column.");
        }

        var frames = identifiers.Select(g => Measure(model, g, "selected member " + g)).ToList();
        // Only members within about 1.1 degrees of vertical count, judged by |Z| of the unit axis,
        // so either end can be the bottom. Braces and beams in the selection drop out here.
        var verticals = frames.Where(f => Math.Abs(f.Along.Z) >= Vertical).ToList();
        var columns = verticals.Where(f => string.Equals(f.PartType, "COLUMN", StringComparison.OrdinalIgnoreCase)).ToList();
        // A COLUMN part type wins when one of the verticals is one (braces can be columns too);
        // otherwise any single vertical member is the thing meant.
        var pool = columns.Count > 0 ? columns : verticals;
        if (pool.Count != 1)
        {
            throw new ModelEditValidationException($"The selection must hold exactly one vertical column ({verticals.Count} vertical member(s) among {frames.Count} beam(s)/column(s) selected). " +
                                                   "Select only the column, or pass column.");
        }

        return pool[0];
    }

    private static MemberFrame Measure(Model model, string guid, string role)
    {
        ModelObject obj = ModelEditOperations.Resolve(model, guid, out string message) ?? throw new ModelEditValidationException(role + ": " + message);
        return MemberFrameOperations.Measure(model, obj, role);
    }

    /// <summary>
    /// The joint frame (origin, e1 along = web, e2 across = flanges, e3 up), the pure plan
    /// (BasePlatePlanner) and the anchor rod length assessment.
    /// </summary>
    private static void PlanJoint(Joint j, BasePlateConnectionSpec spec)
    {
        MemberFrame column = j.Column;
        if (!column.IsISection)
        {
            j.Problems.Add($"The column ({column.Profile}) cannot be used: {column.MissingForISection()}. This tool supports I/H sections (HEA, HEB, IPE, UB, UC, ...).");
            return;
        }

        Vec3 along = column.Along;
        if (Math.Abs(along.Z) < Vertical)
        {
            // Reports the angle from |Z|. For example, |Z| = 0.999 gives acos(0.999), which is
            // about 2.6 degrees. Min(1.0, ...) keeps rounding above 1 from making Acos return NaN.
            double tilt = Math.Acos(Math.Min(1.0, Math.Abs(column.Along.Z))) * 180.0 / Math.PI;
            j.Problems.Add(I($"The column ({column.Profile}) is tilted {tilt:0.#} degrees from vertical; this tool builds base plates for vertical columns only."));
            return;
        }

        // The bottom end is the lower face. A column drawn top-down has its axis pointing -Z, so
        // its end face is the bottom.
        Vec3 bottomEnd = along.Z > 0 ? column.StartFace : column.EndFace;
        j.E3 = new Vec3(0, 0, 1);
        // The profile up-axis projected into plan gives the web direction. A length under 0.5
        // means the up-axis is mostly vertical, and no usable plan direction can be read from it.
        Vec3 webInPlan = new Vec3(column.Up.X, column.Up.Y, 0);
        if (webInPlan.Length < 0.5)
        {
            j.Problems.Add($"The column's web direction could not be read in plan (its profile up-axis is {Direction(column.Up)}).");
            return;
        }

        j.E1 = webInPlan.Normalized();
        // Up x along gives a right-handed frame (along, across, up). With along = +X, across comes
        // out as +Y.
        j.E2 = j.E3.Cross(j.E1).Normalized();
        // plateTopLevel wins outright; otherwise the offset is added to the bottom-end elevation.
        // A missing offset counts as 0. For example, a bottom end at z = 0 with an offset of -30
        // puts the plate top at -30.
        double plateTopZ = spec.PlateTopLevel ?? (bottomEnd.Z + (spec.PlateTopOffset ?? 0));
        j.Origin = new Vec3(bottomEnd.X, bottomEnd.Y, plateTopZ);
        if (spec.PlateTopLevel is { } topLevel)
        {
            // The column's top end.
            var other = along.Z > 0 ? column.EndFace : column.StartFace;
            // A 1 mm margin: a plate top within 1 mm of the top end is refused as well. Otherwise
            // the fitting would leave a column of almost no length.
            if (topLevel >= other.Z - 1)
            {
                j.Problems.Add(I($"plateTopLevel {topLevel:0.#} is at or above the column's top end (z = {other.Z:0.#})."));
                return;
            }
        }

        // Height, Width and the thicknesses are read with ! because IsISection passed above. A
        // missing root radius is planned as 0, and a warning says so below.
        var inputs = new BasePlateColumn(column.Profile, column.Height!.Value, column.Width!.Value, column.FlangeThickness!.Value, column.WebThickness!.Value, column.RootRadius ?? 0, bottomEnd.Z);
        BasePlatePlan plan = BasePlatePlanner.Plan(inputs, spec);
        j.Plan = plan;
        j.Checks.Add("Joint frame: along (the " + column.Profile + "'s web direction) = " + Direction(j.E1) + ", across (its flanges) = " + Direction(j.E2) + ", up = global +Z; " + I($"origin at the column's bottom-end centre ({bottomEnd.X:0.#}, {bottomEnd.Y:0.#}) on the plate top."));
        j.Checks.AddRange(plan.Checks);
        j.Warnings.AddRange(plan.Warnings);
        j.Problems.AddRange(plan.Problems);
        // The rod length is assessed only for a clean plan with a rod standard given. Without a
        // standard, RodLength stays null and no length line is written anywhere.
        if (plan.Problems.Count == 0 && string.IsNullOrEmpty(spec.Rods.Standard) == false)
        {
            var rodCatalog = BoltCatalogOperations.TryRead();
            j.RodLength = AnchorRodLength.Assess(spec.PlateThickness, plan.BoltSettings, spec.Rods.Size, spec.Rods.Standard!, AnchorRodLength.LongestOf(rodCatalog, spec.Rods.Standard!, spec.Rods.Size));
            if (j.RodLength.Fits == false)
            {
                j.Problems.Add(AnchorRodLength.Refusal(j.RodLength, AnchorRodLength.Alternatives(rodCatalog, spec.Rods.Size, j.RodLength.Wanted, spec.Rods.Standard!, 3), AnchorRodLength.LongestAny(rodCatalog, spec.Rods.Size)));
            }
        }

        j.Profile = "PL" + MemberFrameOperations.Format(spec.PlateThickness);
        j.Material = spec.PlateMaterial ?? column.Material;
        if (column.RootRadius == null && plan.Problems.Count == 0)
        {
            j.Warnings.Add("A root radius could not be read from the catalog and was taken as 0; the clearances between the flanges are optimistic.");
        }
    }

    /// <summary>
    /// What is already where the connection is being built. Connection material (plates, bolt
    /// groups) in the space of the base plate or a gusset means the column looks connected
    /// already and is refused unless the user passes allowExisting; so are anchor rods modelled as
    /// round-bar parts. Any other member reaching into the space is named as a warning only.
    /// Finally the planned plate is checked for contact with the column's end.
    /// </summary>
    private static void CheckSite(Model model, Joint j, BasePlateConnectionSpec spec)
    {
        BasePlatePlan plan = j.Plan!;
        var column = new HashSet<int> { j.Column.Id };
        var groups = new List<(string What, IReadOnlyList<Vec3> Footprint, double Thickness)>
        {
            ("base plate", j.PlateOutline, spec.PlateThickness),
        };
        groups.AddRange(plan.Gussets.Select(g => (g.Role.Replace('_', ' '), j.GussetOutline(g), g.Thickness)));
        var warnedMembers = new HashSet<int>();
        foreach (var (what, footprint, thickness) in groups)
        {
            List<SiteOccupant> occupants = ConnectionSiteCheck.Find(model, ConnectionSiteCheck.PlateBox(footprint, thickness), column);
            var connectionMaterial = occupants.Where(o => o.IsConnectionMaterial).Select(o => o.Description).ToList();
            if (connectionMaterial.Count > 0)
            {
                string problem = "existing " + string.Join("; ", connectionMaterial) + " already in the space of the planned " + what + ": this column looks connected already. Delete the old base plate first" + (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway.");
                (spec.AllowExisting ? j.Warnings : j.Problems).Add(spec.AllowExisting ? "WARNING: " + problem : ExistingConnectionSignal.Note(problem, false));
            }

            // The Add inside the filter records each id once across the plate and all gussets.
            // Round bars claim their ids here first, so the member loop below does not name them
            // again. A part reaching into several spaces is reported only for the first one.
            var strayRods = occupants.Where(o => !o.IsConnectionMaterial && IsRoundBar(o.Profile) && warnedMembers.Add(o.Id)).ToList();
            if (strayRods.Count > 0)
            {
                // Anchor rods modelled as round-bar parts are an existing anchor set: refused like
                // an existing plate or bolt group, with the same allowExisting escape.
                string problem = $"existing anchor rods modelled as parts ({strayRods.Count} x {strayRods[0].Profile}:"
                    + " " + string.Join(", ", strayRods.Take(8).Select(r => r.Id)) + (strayRods.Count > 8 ? ", ..." : string.Empty)
                    + ") stand in the space of the planned " + what + ": this column looks connected already. Delete them with the old base first" + (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway.");
                (spec.AllowExisting ? j.Warnings : j.Problems).Add(spec.AllowExisting ? "WARNING: " + problem : ExistingConnectionSignal.Note(problem, false));
            }

            // Runs after the round-bar filter and relies on it. Moving it above that filter would
            // report the rods as ordinary members and drop them from the refusal.
            foreach (SiteOccupant o in occupants.Where(o => !o.IsConnectionMaterial && warnedMembers.Add(o.Id)))
            {
                string who = string.IsNullOrEmpty(o.Profile) ? o.Description : $"the {o.Profile} ({o.TypeName} {o.Id}{(string.IsNullOrEmpty(o.Name) ? string.Empty : " " + o.Name)})";
                j.Warnings.Add($"WARNING: {who} reaches into the space of the planned {what}; it is a member arriving at the column base (a brace, say), not an existing base plate, so it does not block the build, but the plate will clash with it: fit or cut it (obdedor_add_fitting) before or after building.");
            }
        }

        // The column's bottom end against the plate top: a column that does not end at the plate
        // top yet is put there by the fitting.
        if (Math.Abs(plan.FitDistance) >= 0.05)
        {
            j.Checks.Add(I($"The column's end is {Math.Abs(plan.FitDistance):0.#} mm from the plate top now; the fitting puts it on the plate, which gives the weld its contact."));
        }
        else
        {
            Solid? reachable;
            try
            {
                // A solid that cannot be read counts as no solid. The probe then finds nothing and
                // the warning below says "nothing within 1000 mm".
                reachable = j.Column.Part.GetSolid();
            }
            catch
            {
                reachable = null;
            }

            // The probe reaches 1000 mm on each face of the plate.
            var contact = SolidProbe.NearestContact(ConnectionSiteCheck.PlateBox(j.PlateOutline, spec.PlateThickness), reachable, 1000);
            // Up to 2 mm between the planned plate and the column's solid still counts as
            // touching.
            if (contact is var (side, distance) && distance <= 2)
            {
                j.Checks.Add("The planned base plate touches the " + j.Column.Profile + " (checked against the model), so its weld has contact.");
            }
            else
            {
                j.Warnings.Add(contact is var (s, d)
                    ? I($"WARNING: the planned base plate would not touch the {j.Column.Profile}: its nearest surface is {d:0.#} mm away on the plate's {s} side. Check the column's end before building.")
                    : "WARNING: the planned base plate would not touch the " + j.Column.Profile + " (nothing within 1000 mm). Check the column's end before building.");
            }
        }
    }

    /// <summary>
    /// Fits the column's bottom end to the plate top and builds the base plate, one anchor rod
    /// group per planned rod group, the column-to-plate weld and the gussets with their welds.
    /// </summary>
    /// <returns>The reason the build failed, or null when everything was built.</returns>
    private static string? Apply(Model model, Joint j, BasePlateConnectionSpec spec, CreatedObjects created, ILogger logger)
    {
        // Apply runs only when planning and the site check raised no problems, so Plan is set.
        BasePlatePlan plan = j.Plan!;
        // 1. The fitting at the column's bottom end, on the plate top.
        var fitting = new Fitting
        {
            Father = j.Column.Part,
            Plane = new Tekla.Structures.Model.Plane
            {
                Origin = new Tekla.Structures.Geometry3d.Point(j.Origin.X, j.Origin.Y, j.Origin.Z),
                AxisX = new Tekla.Structures.Geometry3d.Vector(j.E1.X, j.E1.Y, j.E1.Z),
                AxisY = new Tekla.Structures.Geometry3d.Vector(j.E2.X, j.E2.Y, j.E2.Z),
            },
        };
        // The fitting goes in first. Its plane lies on the plate top with axes along and across,
        // and it cuts or extends the column's bottom end to that level.
        if (!fitting.Insert())
        {
            return "Tekla rejected the fitting on the column " + j.Column.Guid + ".";
        }

        // Each object is tracked right after its insert succeeds, so a later failure rolls it
        // back. An insert that fails has nothing to track.
        created.Add(fitting);
        j.FittingGuid = fitting.Identifier.GUID.ToString();
        logger.LogInformation("MUTATION base plate connection: fitting {Fitting} on column {Column}.", j.FittingGuid, j.Column.Guid);

        // 2. The base plate.
        var plate = PartFactory.Create("plate", j.PlateOutline.Select(v => new PointDto(v.X, v.Y, v.Z)).ToList());
        PartFactory.Apply(plate, j.Profile, j.Material, j.Column.Class, "BASE PLATE", null, new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0), null, null);
        if (!plate.Insert())
        {
            return "Tekla rejected the base plate.";
        }

        created.Add(plate);
        j.PlateGuid = plate.Identifier.GUID.ToString();
        j.PlateId = plate.Identifier.ID;
        logger.LogInformation("MUTATION base plate connection: base plate {Guid}.", j.PlateGuid);
        // 3. The anchor rods: one bolt group per planned rod group, along the planned bolt axis.
        Vec3 rodAlong = j.E1 * plan.BoltAxis.X + j.E2 * plan.BoltAxis.Y + j.E3 * plan.BoltAxis.Z;
        var axis = rodAlong.Normalized();
        BoltSettings settings = plan.BoltSettings;
        BasePlateRodPattern rods = spec.Rods;

        BoltSpec Spec(PlannedRodGroup group, string boltTo)
        {
            Vec3 first = j.G(group.First);
            Vec3 second = j.G(group.Second);
            return new BoltSpec(j.PlateGuid!, boltTo, Array.Empty<string>(),
                new LocationDto(first.X, first.Y, first.Z, null, null, null, null, null, null),
                new LocationDto(second.X, second.Y, second.Z, null, null, null, null, null, null),
                rods.Standard!, rods.Size, group.SpacingX, group.SpacingY, rods.BoltType, settings.Tolerance, settings.CutLength, settings.ExtraLength, true, settings.Nut1, settings.Nut2, settings.Washer1, settings.Washer2, settings.Washer3, new PartPositionDto("MIDDLE", 0, "FRONT", 0, "MIDDLE", 0), axis.ToVector(), settings.ThreadInMaterial, false);
        }

        // When Tekla refuses a group bolting the plate to itself, the column is used as
        // partToBoltTo instead, for this group and the ones after it.
        string boltTo = j.PlateGuid;
        var groupGuids = new List<string>();
        for (int g = 0; g < plan.RodGroups.Count; g++)
        {
            PlannedRodGroup group = plan.RodGroups[g];
            // The first try bolts the plate to itself (plate GUID on both sides).
            CreateDetailResultDto bolts = DetailOperations.CreateBoltGroup(model, Spec(group, boltTo), false, false, string.Empty, logger);
            if (!bolts.Success || bolts.Guid == null)
            {
                if (boltTo == j.PlateGuid)
                {
                    string plateCode = bolts.Message;
                    boltTo = j.Column.Guid;
                    bolts = DetailOperations.CreateBoltGroup(model, Spec(group, boltTo), false, false, string.Empty, logger);
                    if (!bolts.Success || bolts.Guid == null)
                    {
                        return $"Anchor rod group failed: {plateCode} (plate to plate); with the column as partToBoltTo: {bolts.Message}";
                    }

                    j.Warnings.Add($"WARNING: Tekla refused a bolt group bolting the base plate to itself ({plateCode}); the anchor rods were inserted with the column as partToBoltTo instead. They do not pass through the column (checked below), but check Tekla made no hole in it.");
                }
                else
                {
                    return $"Anchor rod group {g + 1} of {plan.RodGroups.Count} failed: {bolts.Message}";
                }
            }

            EndPlateConnectionOperations.TrackByGuid(model, bolts.Guid!, bolts.Id, created);
            groupGuids.Add(bolts.Guid!);
            // Only the first successful group's GUID is reported as BoltGroupGuid; all of them go
            // into groupGuids.
            j.BoltGroupGuid ??= bolts.Guid;
            // The listed rod length is the assessed need when there is one. Otherwise it is the
            // plate thickness plus the extra length.
            j.BoltGroups.Add(new(plan.RodGroups.Count == 1 ? I($"anchor rods ({group.Expected.Count})") : I($"anchor rods {g + 1} of {plan.RodGroups.Count} ({group.Expected.Count})"), bolts.Guid!, bolts.Id, j.RodLength?.Needed ?? spec.PlateThickness + settings.ExtraLength));
            // The group's own warnings are carried over, except the "miss part" ones: which parts
            // the rods pass is judged by CheckRodsPass below.
            j.Warnings.AddRange((bolts.Checks ?? Array.Empty<string>()).Where(c => c.StartsWith("WARNING", StringComparison.Ordinal)
                && c.IndexOf("miss part", StringComparison.Ordinal) < 0));
            // Compares the inserted positions with the planned ones, in the joint's along/across
            // frame.
            EndPlateConnectionOperations.CheckBoltPattern(model, bolts.Guid!, j.Origin, j.E1, j.E2, group.Expected, j.Warnings);
        }

        // Which parts the rods pass: the base plate only, clear of the column.
        CheckRodsPass(model, j, plate, axis, groupGuids);

        string? columnWeldError = EndPlateConnectionOperations.Weld(model, j.Column.Guid, j.PlateGuid!, spec.WeldSize, "column to base plate", j.Warnings, created, logger, j.Welds);
        if (columnWeldError != null)
        {
            return columnWeldError;
        }

        // 4. The gussets, each welded to the column (or to the gusset it is planned against) and
        //    to the base plate.
        foreach (PlannedGusset g in plan.Gussets)
        {
            var pts = j.GussetOutline(g).Select(v => new PointDto(v.X, v.Y, v.Z)).ToList();
            Tekla.Structures.Model.Part gusset = PartFactory.Create("plate", pts);
            PartFactory.Apply(gusset, I($"PL{MemberFrameOperations.Format(g.Thickness)}"), j.Material, j.Column.Class, "GUSSET", null, new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0), null, null);
            if (!gusset.Insert())
            {
                return "Tekla rejected the " + g.Role.Replace('_', ' ') + " plate.";
            }
            created.Add(gusset);
            var gssGuid = gusset.Identifier.GUID.ToString();
            j.GussetGuids[g.Role] = gssGuid;
            j.GussetIds[g.Role] = gusset.Identifier.ID;
            logger.LogInformation("MUTATION base plate connection: {Role} {Guid}.", g.Role, gssGuid);
            // The gusset named by WeldToRole is only found if it was created earlier in this loop.
            // The order of plan.Gussets therefore matters: if a gusset is listed before the one it
            // is planned against, it is welded to the column instead.
            var webTo = g.WeldToRole != null && j.GussetGuids.TryGetValue(g.WeldToRole, out var webToGuid) ? webToGuid
                : null;
            string? weldError = EndPlateConnectionOperations.Weld(model, webTo ?? j.Column.Guid, gssGuid, spec.WeldSize, (webTo == null ? "column" : g.WeldToRole!.Replace('_', ' ')) + " to " + g.Role.Replace('_', ' '), j.Warnings, created, logger, j.Welds);
            if (weldError != null)
            {
                return weldError;
            }

            weldError = EndPlateConnectionOperations.Weld(model, j.PlateGuid!, gssGuid, spec.WeldSize, "base plate to " + g.Role.Replace('_', ' '), j.Warnings, created, logger, j.Welds);
            if (weldError != null)
            {
                return weldError;
            }
        }

        CheckAssembly(model, j);
        return null;
    }

    /// <summary>
    /// Adds the anchor rod length assessment as a check, or as a warning when it says so; before
    /// the build from the plan, after it with the length Tekla reads back.
    /// </summary>
    private static void AddRodLengthLine(Joint j, bool afterBuild, double? built)
    {
        if (j.RodLength == null)
        {
            return;
        }

        (string line, bool warn) = j.RodLength.Describe(afterBuild, built);
        (warn ? j.Warnings : j.Checks).Add(line);
    }

    /// <summary>
    /// Re-reads the inserted anchor rod groups: reports the shortest bolt length read back and
    /// checks in the model that the rods pass through the base plate and miss the column.
    /// </summary>
    private static void CheckRodsPass(Model model, Joint j, Tekla.Structures.Model.Part plate, Vec3 axis, IReadOnlyList<string> groupGuids)
    {
        try
        {
            var rodPositions = new List<Tekla.Structures.Geometry3d.Point>();
            double? boltLength = null;
            foreach (string guid in groupGuids)
            {
                if (ModelEditOperations.Resolve(model, guid, out _) is not BoltGroup bolts)
                {
                    j.Warnings.Add("Which parts the rods pass was not checked: a bolt group could not be re-read.");
                    // One group that cannot be re-read stops the whole rod check. No length line
                    // or hit check is added then.
                    return;
                }

                // Select refreshes the group from the model before its length and positions are
                // read.
                bolts.Select();
                double? groupLength = BoltGroupReadOperations.ReadBoltLength(bolts);
                if (groupLength is { } g)
                {
                    // With several groups, the shortest length read back is the one reported.
                    boltLength = boltLength is { } b ? Math.Min(b, g) : g;
                }

                rodPositions.AddRange(bolts.BoltPositions?.OfType<Tekla.Structures.Geometry3d.Point>() ?? Enumerable.Empty<Tekla.Structures.Geometry3d.Point>());
            }

            AddRodLengthLine(j, boltLength != null, boltLength);
            if (rodPositions.Count == 0)
            {
                j.Warnings.Add("Which parts the rods pass was not checked: the rod positions could not be read.");
                return;
            }

            var along = new Tekla.Structures.Geometry3d.Vector(axis.X, axis.Y, axis.Z);
            // Each rod is traced 5000 mm along the rod axis against only the plate and the column.
            foreach (DetailOperations.BoltPartHits hits in DetailOperations.BoltHitsPerPart(rodPositions, [plate, j.Column.Part], along, 5000))
            {
                // The column hit set is the one whose id matches the column; the other one is the
                // plate.
                bool flange = hits.Part.Identifier.ID == j.Column.Id;
                string whose = flange ? "the " + j.Column.Profile + " column" : "the base plate";
                if (hits.Unknown)
                {
                    j.Warnings.Add($"The rods were not checked against {whose}: its geometry could not be read.");
                }
                else if (flange)
                {
                    // For the column the wanted result is the opposite of the plate's: every rod
                    // should miss it.
                    int passes = rodPositions.Count - hits.Missed.Count;
                    if (passes == 0)
                    {
                        j.Checks.Add($"All {rodPositions.Count} rods miss {whose} (checked in the model).");
                    }
                    else
                    {
                        j.Warnings.Add($"WARNING: {passes} of {rodPositions.Count} rods pass THROUGH {whose}; the rods must pass the plate only. Check the pattern against the section.");
                    }
                }
                else if (hits.Missed.Count == 0)
                {
                    j.Checks.Add((rodPositions.Count == 1 ? "The rod passes" : "All " + rodPositions.Count + " rods pass") + " through " + whose + " (checked in the model).");
                }
                else
                {
                    j.Warnings.Add($"WARNING: {hits.Missed.Count} of {rodPositions.Count} rod{(rodPositions.Count == 1 ? string.Empty : "s")} {(hits.Missed.Count == 1 ? "misses" : "miss")} {whose}, e.g. at "
                        + string.Join(", ", hits.Missed.Take(3).Select(m => I($"({m.X:0.#}, {m.Y:0.#}, {m.Z:0.#})")))
                        + ".");
                }
            }
        }
        catch (Exception e)
        {
            // A failure while checking becomes a warning only. The rods are already inserted and
            // stay in place.
            j.Warnings.Add("Which parts the rods pass was not checked: " + e.Message);
        }
    }

    /// <summary>
    /// Checks that the base plate ended up in the column's assembly (the column as main part),
    /// re-reading the plate from the model.
    /// </summary>
    private static void CheckAssembly(Model model, Joint j)
    {
        try
        {
            var plateAssemblyPart = ModelEditOperations.Resolve(model, j.PlateGuid!, out _) as Tekla.Structures.Model.Part;
            if (plateAssemblyPart == null)
            {
                j.Warnings.Add("The base plate's assembly was not checked: the plate could not be re-read.");
                return;
            }

            // Having the column as main part means the plate joined the column's assembly through
            // the shop weld.
            var main = plateAssemblyPart.GetAssembly()?.GetMainPart();
            if (main != null && main.Identifier.ID == j.Column.Id)
            {
                j.Checks.Add("The base plate is in the " + j.Column.Profile + "'s assembly (shop weld).");
            }
            else
            {
                j.Warnings.Add("WARNING: the base plate is not in the " + j.Column.Profile + "'s assembly (its main part is " + (main == null ? "unknown" : main.Identifier.ID.ToString(CultureInfo.InvariantCulture)) + "). Check with obdedor_get_assembly; obdedor_add_to_assembly can fix it.");
            }
        }
        catch (Exception e)
        {
            j.Warnings.Add("The base plate's assembly was not checked: " + e.Message);
        }
    }

    /// <summary>
    /// The planned geometry of a dry run: the base plate, the gussets and one anchor rod group at
    /// the plate's mid-plane.
    /// </summary>
    private static PlannedConnectionGeometry PlanGeometry(Joint j, BasePlateConnectionSpec spec)
    {
        BasePlatePlan plan = j.Plan!;
        var parts = new List<PlannedPlate>
        {
            PlannedGeometryBuilder.Plate("base_plate", j.PlateOutline, spec.PlateThickness),
        };
        parts.AddRange(plan.Gussets.Select(g => PlannedGeometryBuilder.Plate(g.Role, j.GussetOutline(g), g.Thickness)));
        // The dry run shows all rods as one group at the plate mid-plane, whatever the number of
        // planned groups.
        var rodGroups = new List<PlannedBoltGroup> { PlannedGeometryBuilder.Bolts("anchor_rods", plan.Rods.Select(r => j.G(new Vec3(r.A, r.C, plan.PlateMidZ))), spec.Rods.Size) };
        return new(parts, rodGroups);
    }

    /// <summary>
    /// Round-bar profiles (D24, RD24, ROD24, Ø24) as anchor rods modelled as parts.
    /// </summary>
    private static bool IsRoundBar(string? profile) => profile != null && profile.Length > 1 && Regex.IsMatch(profile.Trim(), @"^(D|RD|ROD|Ø)\s*\d", RegexOptions.IgnoreCase);

    /// <summary>
    /// The sketch input for a dry run: the column, the joint frame, the caption, the anchor rod
    /// hint and the notes.
    /// </summary>
    private static ConnectionSketchInput SketchInputFor(Joint j, BasePlateConnectionSpec spec)
    {
        double thickness = spec.PlateThickness;
        double rodSize = spec.Rods.Size;
        var members = new List<ConnectionSketchMember>
        {
            ConnectionSketchInputs.Member(j.Column, "column", j.Origin, "I"),
        };
        var notes = new List<string>();
        if (spec.Rods.ProjectionAbove > 0)
        {
            // Reported because the sketch shows the projection above the plate, which Tekla does
            // not draw.
            notes.Add(I($"The rods are drawn {spec.Rods.ProjectionAbove:0.#} mm above the plate top as designed; Tekla draws a bolt's extra length below the plate only (see checks)."));
        }

        return new ConnectionSketchInput([.. members], ConnectionSketchInputs.Frame(j.Origin, j.E1, j.E3, j.E2),
            "Base plate: " + ConnectionSketchInputs.Name("column", j.Column) + ", plate " + I($"{spec.PlateLength:0.#} x {spec.PlateWidth:0.#} x {thickness:0.#}") + ", " + I($"{spec.Rods.Count} M{rodSize:0.#} anchor rods"))
        {
            Layout = "basePlate",
            Caption = "Planned base plate (dry run): elevation, section A-A above the plate with the rod pattern, side elevation",
            BoltHints =
            [
                ConnectionSketchInputs.Hint("anchor_rods", j.E3, -(thickness / 2 + spec.Rods.Length), thickness / 2 + Math.Max(spec.Rods.ProjectionAbove, 0.8 * rodSize)),
            ],
            Notes = notes,
        };
    }

    private static string Direction(Vec3 v)
    {
        var parts = new List<string>();
        foreach ((double comp, string axis) in new[] { (v.X, "X"), (v.Y, "Y"), (v.Z, "Z") })
        {
            // Components under 0.38 are dropped, so the text names only the main axes. (0.71,
            // -0.71, 0) reads "global +X-Y", and (0.2, 0.98, 0) reads "global +Y".
            if (Math.Abs(comp) >= 0.38)
            {
                parts.Add(comp > 0 ? "+" + axis : "-" + axis);
            }
        }

        return "global " + string.Join(string.Empty, parts);
    }

    private static BasePlateConnectionResultDto Result(Joint j, EditSummaryDto summary, bool success, bool rolledBack, string message, PlannedConnectionGeometry? plannedGeometry = null, IReadOnlyList<int>? previewGraphicIds = null)
    {
        BasePlatePlan? plan = j.Plan;
        var planned = new List<PlannedConnectionPartDto>();
        var rods = new List<BasePlateRodDto>();
        if (plan != null)
        {
            // The plate's face planes take their thickness from the profile string, not from the
            // spec.
            planned.Add(new("base_plate", j.Profile, j.Material, [.. j.PlateOutline.Select(v => v.ToPoint())], success ? j.PlateGuid : null, PlateFacePlanes.Describe(j.PlateOutline, ConnectionSiteCheck.Thickness(j.Profile)), success ? j.PlateId : null));
            foreach (PlannedGusset g in plan.Gussets)
            {
                IReadOnlyList<Vec3> footprint = j.GussetOutline(g);
                planned.Add(new(g.Role, "PL" + MemberFrameOperations.Format(g.Thickness), j.Material, [.. footprint.Select(v => v.ToPoint())], success && j.GussetGuids.TryGetValue(g.Role, out var gg) ? gg : null, PlateFacePlanes.Describe(footprint, g.Thickness), success && j.GussetIds.TryGetValue(g.Role, out var gi) ? gi : null));
            }

            rods.AddRange(plan.Rods.Select(r => new BasePlateRodDto(r.Row, r.Column, r.A, r.C, j.G(new Vec3(r.A, r.C, plan.PlateMidZ)).ToPoint(), r.EdgeAlong, r.EdgeAcross, r.Clearance, r.Relative)));
        }

        return new BasePlateConnectionResultDto(summary, success, j.Column.Guid, j.Column.Id, j.Column.Profile, Math.Round(plan?.PlateTopZ ?? j.Origin.Z, 3), Math.Round(plan?.FitDistance ?? 0, 3), plan == null ? string.Empty : Direction(j.E1), plan == null ? string.Empty : Direction(j.E2), planned, rods, j.BoltGroupGuid, j.FittingGuid, j.Checks, j.Warnings, j.Problems, rolledBack, message, plannedGeometry, previewGraphicIds)
        {
            // Only a successful build reports what it created.
            PlateGuid = success ? j.PlateGuid : null,
            PlateId = success ? j.PlateId : null,
            Welds = success && j.Welds.Count > 0 ? j.Welds : null,
            BoltGroups = success && j.BoltGroups.Count > 0 ? j.BoltGroups : null,
        };
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in every message, whatever the machine's
    /// locale.
    /// </summary>
    private static string I(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The joint the dry run and the build share: the column, the joint frame, the plan, what was
    /// built and the checks, warnings and problems collected on the way.
    /// </summary>
    private sealed class Joint
    {
        public Joint(MemberFrame column)
        {
            Column = column;
            Profile = string.Empty;
            Material = string.Empty;
            GussetGuids = new(StringComparer.Ordinal);
            GussetIds = new(StringComparer.Ordinal);
            Welds = new();
            BoltGroups = new();
            Checks = new();
            Warnings = new();
            Problems = new();
        }

        public MemberFrame Column { get; }

        public Vec3 Origin { get; set; }

        /// <summary>Along: the column's web direction in plan.</summary>
        public Vec3 E1 { get; set; }

        /// <summary>Across: the column's flange direction in plan.</summary>
        public Vec3 E2 { get; set; }

        public Vec3 E3 { get; set; }

        public BasePlatePlan? Plan { get; set; }

        public string Profile { get; set; }

        public string Material { get; set; }

        public string? PlateGuid { get; set; }

        public string? FittingGuid { get; set; }

        public string? BoltGroupGuid { get; set; }

        public Dictionary<string, string> GussetGuids { get; }

        public Dictionary<string, int> GussetIds { get; }

        public int? PlateId { get; set; }

        public List<BuiltObjectDto> Welds { get; }

        public List<BuiltObjectDto> BoltGroups { get; }

        public RodLengthAssessment? RodLength { get; set; }

        public List<string> Checks { get; }

        public List<string> Warnings { get; }

        public List<string> Problems { get; }

        /// <summary>The local joint coordinates (location.X = web, location.Y = flange) onto global mm.</summary>
        public Vec3 G(Vec3 local) => Origin + (E1 * local.X) + (E2 * local.Y) + (E3 * local.Z);

        /// <summary>The planned base plate outline in global mm (empty without a plan).</summary>
        public IReadOnlyList<Vec3> PlateOutline => Plan == null ? new List<Vec3>() : [.. Plan.PlateOutline.Select(G)];

        /// <summary>
        /// Gusset outlines are planned in joint coordinates and mapped through G in the same way as
        /// the plate.
        /// </summary>
        public IReadOnlyList<Vec3> GussetOutline(PlannedGusset g) => [.. g.Outline.Select(G)];
    }
}
