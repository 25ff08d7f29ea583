/*
 * Plans and builds a bolted and welded plate joint between two steel members, either from two
 * GUIDs or from exactly two selected beams. Build runs entirely under GlobalPlane. It resolves and
 * measures both members and turns each into a JointMember. It then plans the joint, checks plate
 * catalogs and the existing model, and either returns the dry-run plan or builds the fitting,
 * plates, bolt groups and welds in that order. Objects are collected in one CreatedObjects so a
 * failing step can roll them back, and each bolt group is read back and compared with its planned
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;
using TS = Tekla.Structures.Model;
using TSD = Tekla.Structures.Drawing;
using TSG = Tekla.Structures.Geometry3d;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// tekla_build_plate_connection: the plates, bolts, welds and optional fitting of a joint
    /// between two members, built as one operation. Before anything is created the plates'
    /// profiles and grades are checked against the catalog and the site against existing parts;
    /// after the build every bolt pattern Tekla actually placed is read back and compared with
    /// the plan, and those checks are returned with the object GUIDs. A failed step deletes
    /// what this call created.
    /// </summary>
    internal static class PlateConnectionOperations
    {
        /// <summary>How far the secondary's nearer end may be from the primary for this tool's
        /// frame to mean anything.</summary>
        private const double MaxEndDistance = 50;

        /// <summary>
        /// Text handed to ConnectionBuildConfirm.Require as its refusal when a real build arrives
        /// without confirmation.
        /// </summary>
        public const string ConfirmRefusal = "Refused: dryRun=false needs confirm=true - plates, bolts and welds are created and the secondary may be fitted (changed). Run with dryRun=true first and check every plate and bolt row with the user.";

        /// <summary>
        /// Key identifying this kind of build to ConnectionBuildConfirm.Require.
        /// </summary>
        public const string ConfirmKind = "buildPlateConnection";

        // ----- build -----

        public static PlateConnectionResultDto Build(TS.Model model, PlateConnectionSpec spec, bool dryRun,
            bool confirm, bool commit, string? commitMessage, ILogger logger)
        {
            // A connection is guid-addressed and computed from several members: the current
            // plane would move the coordinates between the frame reads and the build.
            return GlobalPlane.Run(model, () =>
            {
            // Throws ModelEditValidationException before anything is planned when the members
            // cannot be resolved, are the same part, or do not meet within MaxEndDistance.
            var (primary, secondary, end) = ResolveMembers(model, spec);
            var problems = new List<string>();
            var notes = new List<string>();
            // Keyed by role; reaching the planner without problems means both "primary" and
            // "secondary" are present, because ToMember returns null only after adding a problem.
            var frames = new Dictionary<string, JointMember>(StringComparer.Ordinal);
            foreach (var (frame, role) in new[] { (primary, "primary"), (secondary, "secondary") })
            {
                var member = ToMember(frame, role, problems, notes);
                if (member != null)
                {
                    frames[role] = member;
                }
            }
            if (problems.Count > 0)
            {
                // No plan exists yet, so the refusal carries only the member identities and the
                // problems.
                return Refused(primary, secondary, end, problems, dryRun, commit);
            }

            var plan = PlateConnectionPlanner.Plan(frames["primary"], frames["secondary"], end, spec);
            // Section notes from ToMember, such as the hollow-section or channel approximations,
            // travel with the plan's checks.
            plan.Checks.AddRange(notes);
            if (plan.Plates.Count > 0)
            {
                plan.Checks.Add("Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's facePlanes gives its two faces.");
            }

            // Catalog projection, asked before anything is created: an unlisted plate profile or
            // grade would otherwise come back as a 'WARNING' after the plate was already built.
            if (plan.Problems.Count == 0)
            {
                // Runs only on a plan without problems, so a geometry refusal is not buried under
                // catalog messages.
                var refusal = CatalogChecks.Refusal(CatalogChecks.Run(plan.Plates.Select(p => p.Profile), plan.Plates.Select(p => p.Material)));
                if (refusal != null)
                {
                    plan.Problems.Add(refusal);
                }
            }
            if (plan.Problems.Count == 0)
            {
                // The site check reads the model and is skipped once any problem exists, since the
                // plan will be refused anyway.
                CheckSite(model, plan, spec, primary, secondary);
            }

            // The fitting counts as one operation; bolt groups count once each, not per bolt.
            var operationCount = plan.Plates.Count + plan.Bolts.Count + plan.Welds.Count
                + (plan.HasFitting ? 1 : 0);
            if (plan.Problems.Count > 0)
            {
                // A refused plan reports one attempted operation and none done.
                return Result(plan, ModelEditValidation.Summarize(1, 0, dryRun, commit, null, false, null),
                    false, false, "Refused: fix every item in problems and call again; nothing was changed.");
            }

            // Reads, for example, "2 plate(s), 1 bolt group(s) (6 bolts), 2 weld(s) and 1
            // fitting".
            var summary = $"{plan.Plates.Count} plate(s), {plan.Bolts.Count} bolt group(s) "
                + $"({plan.Bolts.Sum(b => b.Points.Count)} bolts), "
                + $"{plan.Welds.Count} weld(s){(plan.HasFitting ? " and 1 fitting" : string.Empty)}";

            if (dryRun)
            {
                // The geometry is computed once and used both for the preview and in the result.
                var geometry = plan.Geometry();
                var message = $"DRY RUN: {summary} planned. Check every plate's size and position and "
                    + "every bolt row against the drawing, then run again with dryRun=false and confirm=true.";
                IReadOnlyList<int>? previewIds = null;
                if (spec.Preview)
                {
                    // Drawn after the plan is fully checked (ConnectionPreview).
                    var preview = ConnectionPreview.Draw(geometry, logger);
                    previewIds = preview.Ids;
                    // A preview that came up short is reported with the result instead of being
                    // dropped.
                    plan.Warnings.AddRange(preview.Failures.Select(f => "WARNING: preview: " + f));
                    message += ConnectionPreview.Describe(preview);
                }
                // In a dry run every planned operation is reported as valid, and nothing has been
                // created.
                var result = Result(plan, ModelEditValidation.Summarize(operationCount, operationCount, true, commit, null, true, null),
                    true, false, message, geometry, previewIds);
                // Sketch input is attached only on a dry run, and only when the spec asks for a
                // sketch.
                return spec.Sketch ? result with { SketchInput = SketchInputFor(plan, primary, secondary) } : result;
            }

            // Everything up to here writes nothing to the model; this is the gate between the dry
            // run and a real build.
            ConnectionBuildConfirm.Require(model, confirm, ConfirmKind,
                "Build plate connection", ConfirmRefusal,
                "Build the plate connection of the " + ConnectionBuildConfirm.Member(secondary)
                    + " into the " + ConnectionBuildConfirm.Member(primary),
                ConnectionBuildConfirm.EndOf(secondary, end),
                "Creates " + summary + (plan.HasFitting ? "; the secondary is fitted" : string.Empty));

            // It sits outside the try below, so whatever it throws reaches the caller before any
            // object exists and no rollback is needed.
            MacroGuard.ThrowIfMacroRunning();
            // Every object inserted by Apply, CreateBolts or a weld is added here; the rollback
            // deletes from this list.
            var created = new CreatedObjects();
            string? failure;
            try
            {
                // Apply returns a sentence on a rejected insert; an exception is turned into a
                // sentence too, so both paths end in the same rollback.
                failure = Apply(model, plan, secondary, logger, created);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "build plate connection threw.");
                failure = "The build threw: " + ex.Message;
            }
            if (failure != null)
            {
                // The returned count is treated as objects left behind: zero means the rollback
                // was complete, and rolledBack is reported only then.
                var removed = EndPlateConnectionOperations.Rollback(created, logger, "plate connection");
                plan.Problems.Add(failure);
                if (removed > 0)
                {
                    plan.Problems.Add($"WARNING: {removed} object(s) created before the failure could not be deleted; check the model."
                        + (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join(", ", created.Untracked) + "." : string.Empty));
                }
                return Result(plan, EndPlateConnectionOperations.FailureSummary(operationCount, commit, removed),
                    false, removed == 0, "Failed; everything this call created was deleted again" +
                    (removed > 0 ? " except what is listed in problems." : "."));
            }

            // Committing is reached only after every step succeeded, so a rolled-back build is
            // never committed.
            var committed = ModelEditOperations.CommitIfRequested(model, false, commit, true, commitMessage,
                "build_plate_connection", logger, out var revision);
            return Result(plan, ModelEditValidation.Summarize(operationCount, created.Count, false, commit, committed, true, revision),
                true, false, $"Built: {created.Count} object(s) created. Read the warnings: the bolt pattern, which parts the bolts pass through and "
                + "where each weld went were checked in the model.");
            });
        }

        /// <summary>primary + secondary by GUID, else the two selected beams/columns.</summary>
        private static (MemberFrame Primary, MemberFrame Secondary, string End) ResolveMembers(TS.Model model, PlateConnectionSpec spec)
        {
            // Both GUIDs must be given to use them; if only one is passed, the selection is used
            // instead.
            if (spec.Primary != null && spec.Secondary != null)
            {
                var primary = Measure(model, spec.Primary, "primary");
                var secondary = Measure(model, spec.Secondary, "secondary");
                if (primary.Id == secondary.Id)
                {
                    throw new ModelEditValidationException("primary and secondary are the same part.");
                }
                // Only the secondary's ends are tested against the primary's solid box; the
                // primary may be touched anywhere along its length.
                var (nearType, near) = NearestEnd(secondary, primary);
                if (nearType > MaxEndDistance)
                {
                    throw new ModelEditValidationException(Invariant(
                        $"Neither end of the secondary ({secondary.Profile}) is at the primary ({primary.Profile}): the nearest, its {near}, is {nearType:0.#} mm away. Check which member is which (obdedor_describe_joint)."));
                }
                // The end returned is the secondary's "start" or "end", whichever face is nearer
                // the primary.
                return (primary, secondary, near);
            }

            // Otherwise the two selected members; selection order is not used: the member whose
            // end is nearer the other becomes the secondary.
            var selected = new List<string>();
            var selection = new TS.UI.ModelObjectSelector().GetSelectedObjects();
            // Stops after three beams, so the count in the error message never exceeds 3; only
            // TS.Beam objects are counted, and other selected objects are ignored.
            while (selection.MoveNext() && selected.Count < 3)
            {
                if (selection.Current is TS.Beam beam)
                {
                    selected.Add(beam.Identifier.GUID.ToString());
                }
            }
            if (selected.Count != 2)
            {
                throw new ModelEditValidationException($"Select exactly the two members in Tekla ({selected.Count} beam(s)/column(s) selected), or pass primary and secondary.");
            }
            var first = Measure(model, selected[0], $"selected member {selected[0]}");
            var second = Measure(model, selected[1], $"selected member {selected[1]}");
            var (distA, endA) = NearestEnd(first, second);
            var (distB, endB) = NearestEnd(second, first);
            // The member with the nearer end becomes the secondary; on a tie the first selected
            // one does. For example, distA 3 and distB 40 makes the first member the secondary at
            // endA.
            var (sec, prim, near2, dist) = distA <= distB ? (first, second, endA, distA) : (second, first, endB, distB);
            if (dist > MaxEndDistance)
            {
                throw new ModelEditValidationException(Invariant($"Neither selected member's end is at the other (nearest: {dist:0.#} mm). Select the two members that meet."));
            }
            return (prim, sec, near2);
        }

        private static MemberFrame Measure(TS.Model model, string guid, string role)
        {
            // A GUID that does not resolve becomes a validation error prefixed with the role, such
            // as "primary: …".
            var obj = ModelEditOperations.Resolve(model, guid, out var reason)
                ?? throw new ModelEditValidationException($"{role}: {reason}");
            return MemberFrameOperations.Measure(model, obj, role);
        }

        /// <summary>Distance from a member's end plane to the other member's envelope, and which end.</summary>
        private static (double Distance, string End) NearestEnd(MemberFrame member, MemberFrame other)
        {
            // The other member's solid box is the envelope; a part without a solid stops the whole
            // request.
            var box = SolidProbe.BoxOf(other.Part) ?? throw new ModelEditValidationException($"{other.Guid} has no solid.");
            var start = MemberFrameOperations.DistanceToBox(member.StartFace, box);
            var end = MemberFrameOperations.DistanceToBox(member.EndFace, box);
            // Each end face is measured against the box and the smaller distance wins, with ties
            // going to "start".
            return start <= end ? (start, "start") : (end, "end");
        }

        private static ConnectionSketchInput SketchInputFor(PlateConnectionPlan plan, MemberFrame primary, MemberFrame secondary)
        {
            var width = secondary.Height ?? secondary.MeasuredHeight;
            // Point on the secondary's fitted end, offset along -E2 by half its section height:
            // Origin + E1·FittedEnd − E2·(height/2).
            var outSketch = plan.Origin + plan.E1 * plan.FittedEnd - plan.E2 * (width / 2);
            var input = new ConnectionSketchInput(new List<ConnectionSketchMember>
            {
                ConnectionSketchInputs.Member(primary, "primary", null, plan.Primary.IsBox ? "RHS" : "I"),
                ConnectionSketchInputs.Member(secondary, "secondary", outSketch, plan.Secondary.IsBox ? "RHS" : "I"),
            }, ConnectionSketchInputs.Frame(plan.Origin, plan.E1, plan.E2, plan.E1.Cross(plan.E2)),
                "Plate connection: " + ConnectionSketchInputs.Name("secondary", secondary)
                + " to " + ConnectionSketchInputs.Name("primary", primary)
                + ", " + $"{plan.Plates.Count} plate(s), {plan.Bolts.Count} bolt group(s)");
            input.Layout = "auto";
            input.Caption = "Planned plate connection (dry run): three views of the joint with the main plate's bolt pattern dimensioned";
            return input;
        }

        /// <summary>I/H sections, rectangular hollow sections and channels become a JointMember;
        /// anything else, or a section whose sizes cannot be read, is added to problems.</summary>
        private static JointMember? ToMember(MemberFrame f, string role, List<string> problems, List<string> notes)
        {
            // Classification comes from GussetPlanner; channels are detected separately, from
            // profile type "U" or, when no type is given, from the parsed profile string.
            var shape = GussetPlanner.Classify(f.ProfileType, f.Profile);
            var isChannel = string.Equals(f.ProfileType?.Trim(), "U", StringComparison.OrdinalIgnoreCase)
                || (string.IsNullOrWhiteSpace(f.ProfileType) && Learn.SectionShape.Parse(f.Profile).Shape == "channel");

            if (shape == "I" || (!isChannel && shape != "rectangular"))
            {
                if (!f.IsISection)
                {
                    problems.Add($"The {role} ({f.Profile}) cannot be used: {f.MissingForISection()}. This tool supports I/H sections (IPE, HEA, UB, ...), rectangular hollow sections (RHS, SHS) and channels (UPN, UPE, PFC) whose dimensions can be read.");
                    return null;
                }
                return new JointMember(f.Guid, f.Id, f.Profile, f.Material, f.Class, f.StartFace,
                    f.Along, f.Up, f.Side, f.Length, f.Height!.Value, f.Width!.Value,
                    f.FlangeThickness!.Value, f.WebThickness!.Value, f.RootRadius ?? 0);
            }

            // A declared size is preferred when it is positive; otherwise the size measured from
            // the solid is used.
            var height = f.Height is > 0 ? f.Height.Value : f.MeasuredHeight;
            var width = f.Width is > 0 ? f.Width.Value : f.MeasuredWidth;

            if (shape == "rectangular")
            {
                // The planner treats a hollow section as four walls of uniform thickness, with no
                // web face.
                var dims = Learn.SectionShape.Parse(f.Profile);
                // The wall is the web thickness, else the flange thickness, else the third number
                // of an RHS profile string, else 0. For example, "200x100x8" with no thicknesses
                // gives a wall of 8.
                var wall = f.WebThickness is > 0 ? f.WebThickness.Value
                    : f.FlangeThickness is > 0 ? f.FlangeThickness.Value
                    : dims.Shape == "RHS" && dims.Dims.Length >= 3 ? dims.Dims[2] : 0;
                // Rejects walls that would meet in the middle. A wall of 8 in a 200 by 100 box
                // passes, because 16 is less than 100; a wall of 50 fails.
                if (height <= 0 || width <= 0 || wall <= 0 || wall * 2 >= Math.Min(height, width))
                {
                    problems.Add($"The {role} ({f.Profile}) is a hollow section whose height, width and wall could not be read (height {F(height)}, width {F(width)}, wall {F(wall)}).");
                    return null;
                }
                notes.Add($"The {role} {f.Profile} is a rectangular hollow section: planned as four walls {F(wall)} mm thick; "
                    + (role == "secondary"
                        ? "secondary.webRight/webLeft are its side walls' outer faces."
                        : "it has no web face (primary.web is refused)."));
                // A box is passed with its flange thickness, or the wall when none is declared,
                // and with the wall as the web thickness, zero root radius and the "box" kind.
                return new JointMember(f.Guid, f.Id, f.Profile, f.Material, f.Class, f.StartFace, f.Along, f.Up,
                    f.Side, f.Length, height, width, f.FlangeThickness is > 0 ? f.FlangeThickness.Value : wall,
                    wall, 0, "box");
            }

            // A channel needs both of its thicknesses from the profile; measured height and width
            // may stand in for the declared ones.
            if (height <= 0 || width <= 0 || f.FlangeThickness is not > 0 || f.WebThickness is not > 0)
            {
                problems.Add($"The {role} ({f.Profile}) is a channel whose sizes could not be read: {f.MissingForISection()}.");
                return null;
            }
            notes.Add($"The {role} {f.Profile} is a channel: planned as an I-section of its height, width and thicknesses with "
                + "the web on its centre line, so the clash and bolt pass-through checks near its web are approximate; "
                + "compare the dry run (and sketch) with the real section.");
            return new JointMember(f.Guid, f.Id, f.Profile, f.Material, f.Class, f.StartFace, f.Along, f.Up,
                f.Side, f.Length, height, width, f.FlangeThickness!.Value, f.WebThickness!.Value, f.RootRadius ?? 0);
        }

        /// <summary>
        /// One decimal at most, invariant culture: 12.34 becomes "12.3" and 8 becomes "8".
        /// </summary>
        private static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        // ----- the model, read once against what the build will create -----

        private static void CheckSite(TS.Model model, PlateConnectionPlan plan, PlateConnectionSpec spec, MemberFrame primary, MemberFrame secondary)
        {
            // Existing parts in the space of a planned plate: other plates mean the joint looks
            // connected already, members mean the plate would sit in their space. Both are
            // refused unless allowExisting turns them into warnings.
            var skip = new HashSet<int> { plan.Primary.Id, plan.Secondary.Id };
            // The two joined members are excluded from the search, because every plate is expected
            // to sit against them.
            foreach (var plate in plan.Plates)
            {
                // The search volume is the planned plate's box, built from its mid-plane outline
                // and thickness.
                var near = ConnectionSiteCheck.Find(model, ConnectionSiteCheck.PlateBox(plate.MidOutline, plate.Spec.Thickness), skip);
                var (closePlates, closeMembers) = ExistingConnectionSignal.Split(near);
                if (closePlates.Count > 0)
                {
                    (spec.AllowExisting ? plan.Warnings : plan.Problems).Add(ExistingConnectionSignal.Note(
                        "existing " + string.Join("; ", closePlates) + " already in the space of the planned plate "
                        + plate.Name + ": this joint looks connected already. Delete the old connection first"
                        + (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway."),
                        spec.AllowExisting));
                }
                if (closeMembers.Count > 0)
                {
                    (spec.AllowExisting ? plan.Warnings : plan.Problems).Add(ExistingConnectionSignal.MemberLine(closeMembers, "plate " + plate.Name, spec.AllowExisting));
                }
            }
            // A secondary already ending within 1 mm of the fitted position hints at an earlier
            // connection; this is only a warning, never a refusal.
            if (plan.HasFitting && Math.Abs(plan.CurrentEnd - plan.FittedEnd) < 1)
            {
                plan.Warnings.Add(Invariant($"The {plan.Secondary.Profile} already ends at out = {plan.CurrentEnd:0.#}, exactly where the fitting puts it: it may have been connected before."));
            }

            // Where a weld's member would touch its plate once the plate exists, measured from the
            // plate's mid-plane outline and thickness. A fitted secondary is skipped: its position
            // is still proposed at this point. More than 2 mm away earns the warning.
            foreach (var weld in plan.Welds)
            {
                var s = weld.Spec;
                // The weld's member is whichever of its two ends names "primary" or "secondary",
                // and the plate is the other end; a plate-to-plate weld has no member and is
                // skipped.
                var main = s.Main is "primary" or "secondary" ? s.Main
                    : (s.Secondary is "primary" or "secondary" ? s.Secondary : null);
                if (main == null) continue;
                var plate = plan.Plate(main == s.Main ? s.Secondary : s.Main);
                if (plate == null) continue;
                // A fitted secondary's model solid does not yet have its final end, so a contact
                // measured now would mean nothing.
                if (main == "secondary" && plan.HasFitting) continue;
                var other = main == "primary" ? primary : secondary;
                (string Side, double Gap)? hit;
                // The search reaches up to 1000 mm; a probe that throws is treated like finding
                // nothing, and gets the "nothing within 1000 mm" warning.
                try { hit = SolidProbe.NearestContact(ConnectionSiteCheck.PlateBox(plate.MidOutline, plate.Spec.Thickness), other.Part.GetSolid(), 1000); }
                catch { hit = null; }
                var label = main == "primary" ? plan.Primary.Profile : plan.Secondary.Profile;
                // A gap of 2 mm or less counts as touching; for example, a gap of 1.5 marks the
                // weld as touching, while 2.5 adds a warning.
                if (hit is { } h && h.Gap <= 2)
                {
                    weld.Contact = $"touching the {label} (checked against the model)";
                    continue;
                }
                plan.Warnings.Add(hit == null
                    ? $"WARNING: the planned plate {plate.Name} would not touch the {label} in the model (nothing within 1000 mm). Check the joint before building."
                    : Invariant($"WARNING: the planned plate {plate.Name} would not touch the {label} in the model: its nearest surface is {hit.Value.Gap:0.#} mm away on the plate's {hit.Value.Side} side. Check the joint before building."));
            }
        }

        // ----- the build -----

        /// <summary>Returns null on success, else the failure sentence (the caller rolls back).</summary>
        private static string? Apply(TS.Model model, PlateConnectionPlan plan, MemberFrame secondary, ILogger logger, CreatedObjects created)
        {
            // The fitting first: it is a cut on the secondary.
            if (plan.HasFitting)
            {
                // Local coordinates (out, 0, 0) mapped to global: the point on the joint axis at
                // the fitted end.
                var origin = plan.G(plan.FittedEnd, 0, 0);
                // The cutting plane is spanned by E2 and E1×E2, so it contains the joint's second
                // axis and the normal of the E1–E2 plane.
                var normal = (plan.E1.Cross(plan.E2)).Normalized();
                var fitting = new TS.Fitting
                {
                    Father = secondary.Part,
                    Plane = new TS.Plane
                    {
                        Origin = new TSG.Point(origin.X, origin.Y, origin.Z),
                        AxisX = new TSG.Vector(plan.E2.X, plan.E2.Y, plan.E2.Z),
                        AxisY = new TSG.Vector(normal.X, normal.Y, normal.Z),
                    },
                };
                if (!fitting.Insert())
                {
                    return $"Tekla rejected the fitting on the secondary {plan.Secondary.Guid}.";
                }
                // Tracked immediately after insert, so a later failure also rolls back the cut on
                // the secondary.
                created.Add(fitting);
                plan.FittingGuid = fitting.Identifier.GUID.ToString();
                logger.LogInformation("MUTATION plate connection: fitting {Fitting} on {Beam}.", plan.FittingGuid, plan.Secondary.Guid);
            }

            foreach (var plateItem in plan.Plates)
            {
                // The plate's contour is its mid-plane outline, the same points reported in the
                // result.
                var plate = PartFactory.Create("plate", plateItem.MidOutline.Select(p => new PointDto(p.X, p.Y, p.Z)).ToList(), null);
                PartFactory.Apply(plate, plateItem.Profile, plateItem.Material, plateItem.Class, plateItem.Spec.PartName, null,
                    new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0));
                if (!plate.Insert())
                {
                    return $"Tekla rejected plate {plateItem.Name}.";
                }
                created.Add(plate);
                // The GUID must be set here, because AnchorGuid resolves plate names to these
                // GUIDs for the bolts and welds that follow.
                plateItem.Guid = plate.Identifier.GUID.ToString();
                logger.LogInformation("MUTATION plate connection: plate {Name} {Guid}.", plateItem.Name, plateItem.Guid);
            }

            // Bolts next (they need their plates); members already exist.
            foreach (var bolt in plan.Bolts)
            {
                // A failing group returns at once, leaving later groups and all welds unbuilt, and
                // the caller rolls back what exists.
                var failure = CreateBolts(model, plan, bolt, AnchorGuid, created, logger);
                if (failure != null) return failure;
            }

            foreach (var weldItem in plan.Welds)
            {
                var spec = weldItem.Spec;
                var label = spec.Main + " to " + spec.Secondary;
                // A one-sided weld sends WELD_TYPE_NONE with size 0 for the second side; a
                // both-sided weld repeats the same type and size.
                var result = DetailOperations.CreateWeld(model, new WeldSpec(
                    AnchorGuid(spec.Main), AnchorGuid(spec.Secondary),
                    spec.Type, spec.Size, spec.BothSides ? spec.Type : "WELD_TYPE_NONE", spec.BothSides ? spec.Size : 0,
                    spec.Shop),
                    dryRun: false, commit: false, commitMessage: string.Empty, logger: logger);
                if (!result.Success || result.Guid == null)
                {
                    return $"weld {label} failed: {result.Message}";
                }
                // Only the weld's GUID and id come back, so it is looked up and added to created
                // for a possible rollback.
                EndPlateConnectionOperations.TrackByGuid(model, result.Guid, result.Id, created);
                weldItem.Guid = result.Guid;
                foreach (var check in result.Checks ?? Array.Empty<string>())
                {
                    (check.StartsWith("WARNING", StringComparison.Ordinal) ? plan.Warnings : plan.Checks).Add("Weld " + label + ": " + check);
                }
            }
            return null;

            // Maps a through-part or weld-end name to a GUID; any name other than the two members
            // is looked up as a planned plate.
            string AnchorGuid(string name) => name switch
            {
                "primary" => plan.Primary.Guid,
                "secondary" => plan.Secondary.Guid,
                _ => plan.Plate(name).Guid,
            };
        }

        /// <summary>
        /// One BoltGroup for all rows. Its frame is the layout plane the plate was built in; the
        /// steel is supplied explicitly (the members by GUID, the plates by the GUIDs just
        /// created).
        /// </summary>
        private static string? CreateBolts(TS.Model model, PlateConnectionPlan plan, PlannedBoltItem bolt, Func<string, string> guidOf, CreatedObjects created, ILogger logger)
        {
            var layout = bolt.Layout;
            // iu and iv are the two global-axis indices that lie in the plate, the pair that
            // remains once the plate's normal axis is left out.
            var (iu, iv) = PlateConnectionGeometry.InPlane(layout.Axis);

            // One representative point, backed off along the first row direction, anchors the
            // group on a real plate; BoltXList/BoltYList carry the dimensions between bolts.
            var u0 = (bolt.ColumnU.Min() + bolt.ColumnU.Max()) / 2;
            // The anchor point sits at the middle of the columns on the first row; for columns at
            // −40 and 40, u0 is 0.
            var v0 = bolt.RowV[0];
            var first = plan.G(Point(layout, iu, iv, u0, v0));
            // A second point 100 mm lower in v sets the group's direction, so the rows run towards
            // decreasing v.
            var second = plan.G(Point(layout, iu, iv, u0, v0 - 100));
            var dy = bolt.RowV.Count == 1 ? new List<double> { 0 }
                : bolt.RowV.Skip(1).Select((v, i) => bolt.RowV[i] - v).ToList();
            var dx = bolt.ColumnU.Count == 1 ? new List<double> { 0 }
                : bolt.ColumnU.Skip(1).Select((u, i) => u - bolt.ColumnU[i]).ToList();

            // A stack (main + packing, or two splice plates) bolts through more than two parts:
            // the first two are the group's main and secondary part, the rest are added.
            var through = bolt.Spec.Through.Select(guidOf).ToList();
            // The third argument is at least 100; for example, a pack of 30 gives max(100, 80) =
            // 100, and a pack of 70 gives 120.
            var options = BoltSettings.Resolve(bolt.Spec.Options, 2, Math.Max(100, bolt.Pack + MaxEndDistance));
            var spec = new BoltSpec(through[0], through[1], through.Skip(2).ToList(),
                new LocationDto(first.X, first.Y, first.Z), new LocationDto(second.X, second.Y, second.Z),
                bolt.Spec.Standard, bolt.Spec.Size, dy, dx, bolt.Spec.Type, options.Tolerance, options.CutLength, options.ExtraLength, true, options.Nut1,
                options.Nut2, options.Washer1, options.Washer2, options.Washer3, new PartPositionDto("MIDDLE", 0, "FRONT", 0, "MIDDLE", 0),
                bolt.Axis.ToVector(), options.ThreadInMaterial);
            var result = DetailOperations.CreateBoltGroup(model, spec, dryRun: false, commit: false, commitMessage: string.Empty, logger: logger);
            if (!result.Success || result.Guid == null)
            {
                return $"Bolt group {bolt.Spec.Name} failed: {result.Message}";
            }
            EndPlateConnectionOperations.TrackByGuid(model, result.Guid, result.Id, created);
            // The GUID is stored before CheckPattern runs, because the check re-reads the group by
            // this GUID.
            bolt.Guid = result.Guid;
            foreach (var check in result.Checks ?? Array.Empty<string>())
            {
                (check.StartsWith("WARNING", StringComparison.Ordinal) ? plan.Warnings : plan.Checks).Add("Bolt group " + bolt.Spec.Name + ": " + check);
            }

            // Runs only after a successful insert; it adds checks or warnings and never fails the
            // build.
            CheckPattern(model, plan, bolt, iu, iv);
            return null;
        }

        private static double[] Point(PlannedPlateItem layout, int iu, int iv, double u, double v)
        {
            // The point lies on the plate's mid-plane.
            var p = new double[3];
            // The plate's normal axis takes the mid-plane coordinate, and the two in-plane axes
            // take u and v; the result is a local coordinate triple for plan.G.
            p[(int)layout.Axis] = layout.Mid;
            p[iu] = u;
            p[iv] = v;
            return p;
        }

        /// <summary>Reads the BoltGroup back and compares its bolt points with the plan: the
        /// pattern Tekla actually placed, not the pattern that was asked for.</summary>
        private static void CheckPattern(TS.Model model, PlateConnectionPlan plan, PlannedBoltItem bolt, int iu, int iv)
        {
            // Index 0, 1 and 2 select E1, E2 and W respectively, so placed bolts are projected
            // onto the same local axes as the plan.
            var uAxis = iu == 0 ? plan.E1 : iu == 1 ? plan.E2 : plan.W;
            var vAxis = iv == 0 ? plan.E1 : iv == 1 ? plan.E2 : plan.W;
            try
            {
                if (ModelEditOperations.Resolve(model, bolt.Guid, out _) is not TS.BoltGroup made)
                {
                    plan.Warnings.Add($"Bolt group {bolt.Spec.Name}: the pattern was not checked (the group could not be read again).");
                    return;
                }
                // The group is read from the model again so that BoltPositions reflects what was
                // actually placed.
                made.Select();
                var actual = (made.BoltPositions?.OfType<TSG.Point>()
                    .Select(p => new Vec3(p.X, p.Y, p.Z) - plan.Origin)
                    .Select(v => (U: v.Dot(uAxis), V: v.Dot(vAxis))).ToList())
                    ?? new List<(double U, double V)>();
                // A planned bolt counts as found when some placed bolt lies within 1 mm of it in
                // both u and v.
                var missing = bolt.Points.Count(e => !actual.Any(a => Math.Abs(a.U - e.U) < 1 && Math.Abs(a.V - e.V) < 1));
                // A differing count is reported even when every planned bolt has a match, such as
                // an extra bolt placed.
                if (actual.Count != bolt.Points.Count || missing > 0)
                {
                    plan.Warnings.Add($"WARNING: bolt group {bolt.Spec.Name}: the bolts Tekla placed do not match the planned pattern. Planned (u, v): "
                        + string.Join(" ", bolt.Points.Select(e => FormattableString.Invariant($"({e.U:0.#}, {e.V:0.#})")))
                        + ". Placed: " + string.Join(" ", actual.Select(a => FormattableString.Invariant($"({a.U:0.#}, {a.V:0.#})"))) + ".");
                }
                else
                {
                    plan.Checks.Add($"Bolt group {bolt.Spec.Name}: all {actual.Count} bolts are where they were planned (checked in the model).");
                }
            }
            catch (Exception ex)
            {
                // A failed read-back becomes a warning; the built objects are kept.
                plan.Warnings.Add($"Bolt group {bolt.Spec.Name}: the pattern was not checked: {ex.Message}");
            }
        }

        // ----- results -----

        private static PlateConnectionResultDto Refused(MemberFrame primary, MemberFrame secondary, string end,
            List<string> problems, bool dryRun, bool commit) =>
            new(ModelEditValidation.Summarize(1, 0, dryRun, commit, null, false, null), false,
                primary.Guid, primary.Profile, secondary.Guid, secondary.Profile, end, null, null,
                Array.Empty<string>(), Array.Empty<PlateConnectionPlateResultDto>(), Array.Empty<PlateConnectionBoltResultDto>(),
                Array.Empty<PlateConnectionWeldResultDto>(), null, null,
                Array.Empty<string>(), Array.Empty<string>(), problems, false,
                "Refused: fix every item in problems and call again; nothing was changed.");

        /// <summary>
        /// The joint frame is reported only once the planner set FrameReady; each plate also
        /// carries its two face planes, derived from the mid-plane outline and thickness.
        /// </summary>
        private static PlateConnectionResultDto Result(PlateConnectionPlan plan, EditSummaryDto summary, bool success, bool rolledBack, string message,
            PlannedConnectionGeometry? geometry = null, IReadOnlyList<int>? previewIds = null) =>
            new(summary, success, plan.Primary.Guid, plan.Primary.Profile, plan.Secondary.Guid, plan.Secondary.Profile,
                plan.End, plan.JointType,
                plan.FrameReady ? new PlateJointFrameDto(plan.Origin.ToPoint(), plan.E1.ToVector(), plan.E2.ToVector(), plan.W.ToVector()) : null,
                plan.Faces,
                plan.Plates.Select(p => new PlateConnectionPlateResultDto(p.Name, p.Profile, p.Material, p.Spec.Anchor, p.Description,
                    p.MidOutline.Select(v => v.ToPoint()).ToList(), p.Guid, PlateFacePlanes.Describe(p.MidOutline, p.Spec.Thickness))).ToList(),
                plan.Bolts.Select(b => new PlateConnectionBoltResultDto(b.Spec.Name, b.Spec.Through, b.Spec.Standard, b.Spec.Size,
                    b.Spec.Type, b.Rows, b.Columns, b.Description, b.Guid)).ToList(),
                plan.Welds.Select(w => new PlateConnectionWeldResultDto(w.Spec.Main, w.Spec.Secondary, w.Spec.TypeName, w.Spec.Size, w.Spec.Shop, w.Contact, w.Guid)).ToList(),
                plan.FittingText, plan.FittingGuid, plan.Checks, plan.Warnings, plan.Problems, rolledBack, message, geometry, previewIds);

        /// <summary>
        /// Formats interpolated numbers with invariant culture, so decimals always print with a
        /// point.
        /// </summary>
        private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    }
}
