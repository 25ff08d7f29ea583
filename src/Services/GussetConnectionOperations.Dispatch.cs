/*
 * Holds the site-check refinement used by every build kind, the retry that moves a single gusset
 * clear of a member, and the two other builds: one gusset shared by several braces, and two braces
 * crossing with lap plates. Both builds follow the single build's path. They resolve the members
 * and plan, refuse when there are problems, and on a dry run return planned welds, assemblies,
 * geometry and an optional preview. Otherwise they require confirmation, check for a running
 * macro, apply with one CreatedObjects list, roll back on a failure message or exception, and
 * commit only if asked. The shared build keeps one Joint per brace; the first, the lead, carries
 * the shared checks, problems and gusset GUIDs, and the other joints reuse those GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;
using Model = Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

public static partial class GussetConnectionOperations
{
    /// <summary>
    /// Drops a member whose bounding box meets the plate's box but whose measured member box stays
    /// clear of the plate. Connection material is always kept. A member box is measured once per
    /// site check and cached in the boxes dictionary. A member that cannot be measured is cached as
    /// null and kept as in the way.
    /// </summary>
    private static List<SiteOccupant> RefineMembers(Model.Model model, List<SiteOccupant> found, IReadOnlyList<Vec3> outline, double thickness, string plate, Dictionary<int, OrientedBox?> boxes, List<string> checks)
    {
        var kept = new List<SiteOccupant>();
        foreach (var occupant in found)
        {
            if (occupant.IsConnectionMaterial) { kept.Add(occupant); continue; }
            if (!boxes.TryGetValue(occupant.Id, out var box))
            {
                box = MemberBox(model, occupant.Id);
                boxes[occupant.Id] = box;
            }
            if (box != null && outline.Count >= 3)
            {
                var depth = PlateBoxOverlap.Depth(outline, thickness, box.Value);
                // Any overlap under 1 mm counts as clear. A depth of -12.3 reports "12.3 mm
                // clear", and a depth of 0.5 reports 0.
                if (depth < 1)
                {
                    checks.Add(Invariant($"{occupant.Description}: its box reaches into the planned {plate}, but its solid does not (checked on its member frame: {Math.Max(0, -depth):0.#} mm clear), so it is not in the way.")); continue;
                }
            }
            kept.Add(occupant);
        }
        return kept;
    }

    private static OrientedBox? MemberBox(Model.Model model, int id)
    {
        try
        {
            // Only beams get a box; any other object or any exception returns null, which
            // RefineMembers treats as in the way.
            if (model.SelectModelObject(new Identifier(id)) is not Beam beam) return null;
            var frame = MemberFrameOperations.Measure(model, beam, $"member {id.ToString(CultureInfo.InvariantCulture)}");
            return OrientedBox.FromFrame(frame.StartFace, frame.Along, frame.Up, frame.Side, frame.Length,
                frame.MeasuredHeight, frame.MeasuredWidth);
        }
        catch { return null; }
    }

    // Lifts gussetEdge just enough to keep the gusset clear of the nearest member found in the
    // model.
    private static GussetConnectionSpec ClearOfMembers(Model.Model model, Joint j, GussetConnectionSpec spec)
    {
        // Asks the planner for an edge that clears each member the site check recorded. Without
        // one, a problem is added and the spec is returned unchanged.
        var (edge, note) = GussetPlanner.EdgeClearOf(j.Plan, j.MembersInTheWay);
        if (edge is not { } set) { j.Problems.Add("No gussetEdge clears it: " + note + "."); return spec; }
        var next = spec with { GussetEdge = set };
        var plan = GussetPlanner.Plan(ToMember(j.Primary), ToMember(j.Brace), next);
        // If the replanned joint has problems, the old spec stays and only the first of those
        // problems is reported.
        if (plan.Problems.Count > 0)
        {
            j.Problems.Add(Invariant($"gussetEdge {set:0} would keep the gusset clear of it, but then: {plan.Problems[0]}")); return spec;
        }
        // Everything derived from the old plan is discarded before the new plan is assigned,
        // including the WeldTo plates. Otherwise the old member problem and its checks would
        // remain next to the new ones.
        j.Checks.Clear(); j.Warnings.Clear(); j.Problems.Clear(); j.WeldTo.Clear();
        AssignPlan(j, plan, next);
        j.Checks.Add(Invariant($"gussetEdge {set:0} mm from the work point, found in the model: {5.0:0.#} mm past {note}. The gusset is welded to the {j.Primary.Profile} only and stays clear of it (a corner gusset welded to both members is not built)."));
        j.Checks.AddRange(plan.Checks);
        j.Warnings.AddRange(plan.Warnings);
        j.Checks.Add("Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's facePlanes gives its two faces.");
        j.Checks.Add(SimplificationsFor(plan, next));
        // The site is checked again with the new edge, and any new problem reaches the caller as a
        // refusal.
        CheckSite(model, j, next);
        return next;
    }

    // ---- a gusset shared by several braces at one node (braces, 2 to 4) ----
    // One gusset (two for I/H braces) welded to the primary; per brace one fitting, one slot and
    // its welds, and with a knife plate its bolts. The braces are given, not selected.

    public static GussetConnectionResultDto BuildShared(
        Model.Model model,
        GussetConnectionSpec spec,
        bool dryRun, bool confirm, bool commit, string? commitMessage, ILogger logger
    )
    {
        // Same flow as the single build, with one Joint per given brace.
        return GlobalPlane.Run(model, () =>
        {
            var (primary, braces) = ResolveShared(model, spec);
            var joints = braces.Select(b => new Joint(primary, b)).ToList();
            // ResolveShared rejects an empty brace list, so index 0 exists.
            var lead = joints[0];
            var shared = GussetSharedPlanner.Plan(ToMember(primary), braces.Select(ToMember).ToList(), spec);
            // Only as many joints as the planner returned plans receive one.
            for (var i = 0; i < joints.Count && i < shared.Plans.Count; i++) AssignPlan(joints[i], shared.Plans[i], spec);
            lead.Checks.AddRange(shared.Checks);
            lead.Warnings.AddRange(shared.Warnings);
            lead.Problems.AddRange(shared.Problems);
            lead.Checks.Add("Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's facePlanes gives its two faces.");
            // The single-brace simplification texts are reworded for a shared gusset rather than
            // written a second time.
            lead.Checks.Add(lead.Plan.IhBrace ? IhSimplifications.Replace("between TWO equal gussets", "between TWO equal gussets shared by the braces") : (spec.KnifePlate is null ? Simplifications : Simplifications + KnifeSimplifications)
                    .Replace("ONE gusset on ONE face", "ONE gusset, shared by the braces, on ONE face")
                    .Replace("for ONE hollow-section brace", "for each hollow-section brace"));
            if (spec.GussetEdge is null && shared.Plans.Any(p => p.Face == "web"))
                lead.Checks.Add("A shared gusset does not look for gussetEdge in the model (a single web gusset does); give gussetEdge to clear a base plate, its stiffeners or a cap plate.");

            // The catalog check runs only on a joint without problems, and only the lead's plate
            // profiles and material are checked.
            if (lead.Problems.Count == 0)
            {
                string[] frames = spec.KnifePlate is null
                    ? [lead.Profile]
                    : [lead.Profile, lead.KnifeProfile];
                var advice = CatalogChecks.Refusal(CatalogChecks.Run(frames, [lead.Material]));
                if (advice is not null) lead.Problems.Add(advice);
            }
            if (lead.Problems.Count == 0) CheckSharedSite(model, joints, shared, spec);

            var isIh = lead.Plan.IhBrace;
            // The fixed part is the shared plates and their welds to the primary: 2, or 4 for an
            // I/H brace. Each brace adds 6 objects, or 8 with a knife plate. Three hollow braces
            // with knife plates give 2 + 3 x 8 = 26.
            var planned = (isIh ? 4 : 2) + joints.Count * (spec.KnifePlate is null ? 6 : 8);
            // The summary counts 1 planned and 0 created, and the result says nothing was changed.
            if (lead.Problems.Count > 0)
                return SharedResult(joints, shared, spec, ModelEditValidation.Summarize(1, 0, dryRun, commit, null, false, null), false, false,
                    "Refused: fix every item in problems and call again; nothing was changed.");

            var description = (isIh
                ? Invariant($"2 shared gussets (PL{GussetPlanner.Format(spec.GussetThickness)}, {GussetPlanner.Format(spec.KnifePlate!.Thickness)} apart) on the {lead.Plan.Face} of the {primary.Profile} for {joints.Count} braces, ")
                : Invariant($"1 shared gusset (PL{GussetPlanner.Format(spec.GussetThickness)}) on the {lead.Plan.Face} of the {primary.Profile} for {joints.Count} braces, "))
                + (spec.KnifePlate is not null
                    ? Invariant($"per brace a fitting, a slot, a knife plate PL{GussetPlanner.Format(spec.KnifePlate.Thickness)} with {spec.KnifePlate.BoltCount} M{GussetPlanner.Format(spec.KnifePlate.BoltSize)} bolts and 4 knife plate welds")
                    : "per brace a fitting, a slot and 4 brace-to-gusset welds")
                + (isIh ? ", and 2 gusset-to-primary welds" : ", and 1 gusset-to-primary weld");

            if (dryRun)
            {
                for (var i = 0; i < joints.Count; i++)
                {
                    // The gusset-to-primary welds and the gussets' assemblies are listed only on
                    // the lead, matching how Apply treats the first brace.
                    PlannedWelds(joints[i], spec, gussetWeld: i == 0);
                    PlannedAssemblies(joints[i], spec, gusset: i == 0);
                }
                var geometry = SharedGeometry(joints, shared, spec);
                var message = "DRY RUN: " + description + " planned. Check the work points, the shared gusset outline and " + (spec.KnifePlate is null ? "the slots" : "the bolts") + " with the user, then run again with dryRun=false and confirm=true.";
                IReadOnlyList<int>? previewIds = null;
                if (spec.Preview)
                {
                    var preview = ConnectionPreview.Draw(geometry, logger);
                    previewIds = preview.Ids;
                    lead.Warnings.AddRange(preview.Failures.Select(f => "WARNING: preview: " + f));
                    message += ConnectionPreview.Describe(preview);
                }
                var drySummary = SharedResult(joints, shared, spec,
                    ModelEditValidation.Summarize(planned, planned, true, commit, null, true, null), true, false, message, geometry, previewIds);
                return spec.Sketch ? drySummary with { SketchInput = SharedSketchInput(joints, shared, spec) } : drySummary;
            }

            // Refuses unless the caller confirmed. The confirmation names every brace and is
            // placed at the lead's work point.
            ConnectionBuildConfirm.Require(model, confirm, ConfirmKind, "Build shared gusset connection", ConfirmRefusal,
                "Build ONE gusset shared by the braces " + string.Join(", ", braces.Select(ConnectionBuildConfirm.Member)) + " on the " + ConnectionBuildConfirm.Member(primary),
                lead.Plan.WorkPoint,
                "Creates " + description + "; the braces are fitted and slotted");
            MacroGuard.ThrowIfMacroRunning();

            var created = new CreatedObjects();
            string? failure = null;
            try
            {
                // Stops at the first failure. Brace 1 creates the shared plates from the shared
                // outlines; every later brace receives the lead's GUIDs, so Apply skips inserting
                // and welding the plates. The second outline is passed only when it has points.
                for (var i = 0; i < joints.Count && failure is null; i++)
                {
                    failure = Apply(model, joints[i], spec, created, logger,
                        gussetOutline: i == 0 ? shared.Outline : null,
                        existingGusset: i == 0 ? null : lead.GussetGuid,
                        gussetOutline2: i == 0 && shared.Outline2.Count > 0 ? shared.Outline2 : null,
                        existingGusset2: i == 0 ? null : lead.Gusset2Guid);
                    // Failures from braces after the first are labelled with the brace, so the
                    // message shows which one failed.
                    if (failure is not null && i > 0) failure = Label(i, joints[i]) + ": " + failure;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "build shared gusset connection threw.");
                failure = "The build threw: " + ex.Message;
            }

            if (failure is not null)
            {
                // The returned count is the number of objects that could not be deleted. The
                // result counts as rolled back only when that number is 0.
                var deleted = EndPlateConnectionOperations.Rollback(created, logger, "shared gusset connection");
                lead.Problems.Add(failure);
                if (deleted > 0) lead.Problems.Add(
                    Invariant($"WARNING: {deleted} object(s) created before the failure could not be deleted; check the model.")
                    + (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join(", ", created.Untracked) + "." : string.Empty));
                return SharedResult(joints, shared, spec, EndPlateConnectionOperations.FailureSummary(planned, commit, deleted), false, deleted == 0,
                    "Failed; everything this call created was deleted again" + (deleted > 0 ? " except what is listed in problems." : "."));
            }

            var committed = ModelEditOperations.CommitIfRequested(model, false, commit, true, commitMessage, "build_gusset_connection", logger, out var message2);
            // Welds merged into one plain weld are subtracted from the planned count, so the
            // summary compares like with like.
            return SharedResult(joints, shared, spec, ModelEditValidation.Summarize(planned - joints.Sum(j => j.MergedObjects), created.Count, false, commit, committed, true, message2), true, false,
                Invariant($"Built: {created.Count} object(s) created. Read the warnings (the slot volumes, the welds{(spec.KnifePlate is null ? string.Empty : ", the bolts")} and the assemblies were checked in the model)."));
        });
    }

    // ---- shared gusset helpers ----

    // The braces are given like the primary: no selection is read for a shared gusset.
    private static (MemberFrame Primary, List<MemberFrame> Braces) ResolveShared(Model.Model model, GussetConnectionSpec spec)
    {
        // Only the presence of braces is checked here; the number of braces is left to the
        // planner.
        if (spec.Primary is null || spec.Braces is not { Count: > 0 })
            throw new ModelEditValidationException("A shared gusset needs primary and braces (2 to 4 GUIDs or IDs); it does not read the selection.");
        var primary = Measure(model, spec.Primary, "primary");
        var braces = spec.Braces.Select((id, i) => Measure(model, id, "brace " + (i + 1).ToString(CultureInfo.InvariantCulture))).ToList();
        // A repeated member would be measured and fitted twice, so the primary may not appear
        // among the braces and no brace may be listed twice.
        if (braces.Any(b => b.Id == primary.Id)) throw new ModelEditValidationException("The primary is also listed in braces.");
        if (braces.Select(b => b.Id).Distinct().Count() != braces.Count) throw new ModelEditValidationException("A brace is listed twice in braces.");
        return (primary, braces);
    }

    // The site checks of a shared gusset: nothing but the braces and the primary may sit in the
    // space of its plates, and a member crossing it is refused.
    private static void CheckSharedSite(Model.Model model, List<Joint> joints, GussetSharedPlan shared, GussetConnectionSpec spec)
    {
        // All braces and the primary are excluded from the search. The second gusset's space and
        // each knife plate's space add only members not already found, and tag each one with the
        // space where it was found.
        var lead = joints[0];
        var excluded = new HashSet<int>(joints.Select(j => j.Brace.Id)) { lead.Primary.Id };
        var boxes = new Dictionary<int, OrientedBox?>();
        var box = ConnectionSiteCheck.PlateBox(shared.Outline, spec.GussetThickness);
        var found = RefineMembers(model, ConnectionSiteCheck.Find(model, box, excluded), shared.Outline, spec.GussetThickness, "shared gusset", boxes, lead.Checks);
        if (shared.Outline2.Count > 0)
        {
            var inFirst = new HashSet<int>(found.Select(o => o.Id));
            found.AddRange(RefineMembers(model, ConnectionSiteCheck.Find(model, ConnectionSiteCheck.PlateBox(shared.Outline2, spec.GussetThickness), excluded), shared.Outline2, spec.GussetThickness, "second shared gusset", boxes, lead.Checks)
                .Where(o => !inFirst.Contains(o.Id))
                .Select(o => o with { Description = o.Description + " (in the second gusset's space)" }));
        }
        // One knife plate per brace: each is checked where it will be.
        if (spec.KnifePlate is not null)
            foreach (var j in joints.Where(j => j.Plan.KnifeOutline.Count > 0))
            {
                var seen = new HashSet<int>(found.Select(o => o.Id));
                found.AddRange(RefineMembers(model, ConnectionSiteCheck.Find(model, ConnectionSiteCheck.PlateBox(j.Plan.KnifeOutline, spec.KnifePlate.Thickness), excluded), j.Plan.KnifeOutline, spec.KnifePlate.Thickness, "knife plate", boxes, lead.Checks)
                    .Where(o => !seen.Contains(o.Id))
                    .Select(o => o with { Description = o.Description + " (in a knife plate's space)" }));
            }
        // An old connection, or a member crossing the shared gusset, is a problem unless
        // allowExisting turns it into a warning. Here no gussetEdge retry follows, unlike for a
        // single gusset.
        var (existing, others) = ExistingConnectionSignal.Split(found);
        if (existing.Count > 0)
            (spec.AllowExisting ? lead.Warnings : lead.Problems).Add(ExistingConnectionSignal.Note(
                "existing " + string.Join("; ", existing)
                + " already in the space of the planned shared gusset: this node looks connected already. Delete the old connection first"
                + (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway."), spec.AllowExisting));
        if (others.Count > 0)
        {
            var note = string.Join("; ", found.Where(o => !o.IsConnectionMaterial)
                .Select(o => boxes.TryGetValue(o.Id, out var b) && b is { } m
                        ? Invariant($"{o.Description} (from {PlateBoxOverlap.Extent(m, lead.Plan.WorkPoint, lead.Plan.Ex).Min:0.#} to {PlateBoxOverlap.Extent(m, lead.Plan.WorkPoint, lead.Plan.Ex).Max:0.#} mm along the {lead.Primary.Profile} from brace 1's work point)")
                        : o.Description))
                + " crosses the planned shared gusset: a shared gusset cannot cross a member (a beam at the node splits it). Build one gusset per brace (brace instead of braces): each is then clipped clear of it"
                + (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway.");
            (spec.AllowExisting ? lead.Warnings : lead.Problems).Add(note);
        }
        Solid? primarySolid;
        // When the primary's solid cannot be read, no contact is found and the result is the
        // warning below.
        try { primarySolid = lead.Primary.Part.GetSolid(); }
        catch { primarySolid = null; }
        var contact = SolidProbe.NearestContact(box, primarySolid, 1000);
        // Within 2 mm counts as touching; the search itself reaches 1000 mm.
        if (contact is { } c && c.Distance <= 2)
        {
            lead.Checks.Add("The planned shared gusset touches the " + lead.Primary.Profile + " (checked against the model), so its weld has contact.");
            return;
        }
        lead.Warnings.Add("WARNING: the planned shared gusset would not touch the " + lead.Primary.Profile + ". Check the joint before building.");
    }

    /// <summary>
    /// For example "brace 2 (&lt;profile&gt; 4711)". The number is 1-based and formatted in the
    /// invariant culture.
    /// </summary>
    private static string Label(int index, Joint j)
        => "brace " + (index + 1).ToString(CultureInfo.InvariantCulture) + " (" + j.Brace.Profile + " " + j.Brace.Id.ToString(CultureInfo.InvariantCulture) + ")";

    /// <summary>
    /// The preview draws the shared plates and, with a knife plate, each brace's knife plate and
    /// bolts, numbered from 1.
    /// </summary>
    private static PlannedConnectionGeometry SharedGeometry(List<Joint> joints, GussetSharedPlan shared, GussetConnectionSpec spec)
    {
        var plates = new List<PlannedPlate>
        {
            PlannedGeometryBuilder.Plate("shared gusset", shared.Outline, spec.GussetThickness),
        };
        if (shared.Outline2.Count > 0)
            plates.Add(PlannedGeometryBuilder.Plate("second shared gusset", shared.Outline2, spec.GussetThickness));
        var bolts = new List<PlannedBoltGroup>();
        for (var i = 0; i < joints.Count; i++)
        {
            var plan = joints[i].Plan;
            if (spec.KnifePlate is { } knife && plan.KnifeOutline.Count > 0)
            {
                plates.Add(PlannedGeometryBuilder.Plate($"knife plate {i + 1}", plan.KnifeOutline, knife.Thickness));
                bolts.Add(PlannedGeometryBuilder.Bolts($"knife plate {i + 1} to gusset", plan.BoltPoints, knife.BoltSize));
            }
        }
        return new PlannedConnectionGeometry(plates, bolts);
    }

    private static ConnectionSketchInput SharedSketchInput(List<Joint> joints, GussetSharedPlan shared, GussetConnectionSpec spec)
    {
        // The elevation frame, the caption's section A-A and the section point all come from brace
        // 1's plan.
        var lead = joints[0];
        var plan = lead.Plan;
        var members = new List<ConnectionSketchMember>
        {
            ConnectionSketchInputs.Member(lead.Primary, "primary", null, "I"),
        };
        var cutouts = new List<ConnectionSketchCutout>();
        for (var i = 0; i < joints.Count; i++)
        {
            var jp = joints[i].Plan;
            members.Add(ConnectionSketchInputs.Member(joints[i].Brace, "brace " + (i + 1).ToString(CultureInfo.InvariantCulture),
                jp.Origin + jp.BraceDirection * jp.EndStation,
                jp.IhBrace ? "I" : jp.BraceRound ? "CHS" : "RHS"));
            // A slot is drawn only with a cutter of three or more points and a positive thickness.
            if (jp.SlotCutter.Count >= 3 && jp.SlotThickness > 0)
                cutouts.Add(new ConnectionSketchCutout("slot " + (i + 1).ToString(CultureInfo.InvariantCulture), jp.SlotCutter.Select(v => v.ToPoint()).ToList(), jp.SlotThickness)
                { SizeText = Invariant($"{jp.SlotLength:0.#} x {jp.SlotThickness:0.#}") });
        }
        // Section A-A sits on brace 1.
        var sectionPoint = plan.Origin + plan.BraceDirection * ((plan.EndStation + plan.SlotEndStation) / 2);
        return new ConnectionSketchInput(members,
            ConnectionSketchInputs.Frame(plan.WorkPoint, plan.Normal, plan.Ey, plan.Normal.Cross(plan.Ey)),
            "Shared gusset: " + joints.Count + " braces to " + ConnectionSketchInputs.Name("primary", lead.Primary))
        {
            Layout = "gusset", SectionPoint = sectionPoint.ToPoint(), SectionToward = plan.BraceDirection.ToPoint(),
            Notes = [Invariant($"The slots are drawn dashed (their cutters); the welds are not drawn; section A-A is across brace 1.")], Cutouts = cutouts,
            Caption = "Planned shared gusset (dry run): elevation in the gusset plane, section A-A across brace 1, section B-B across the primary",
        };
    }

    // A shared gusset's result: the lead joint carries the checks, the gusset, the slots and the
    // first brace's welds; whatever the other braces added follows, prefixed with their brace.
    private static GussetConnectionResultDto SharedResult(
        List<Joint> joints, GussetSharedPlan shared, GussetConnectionSpec spec,
        EditSummaryDto summary, bool success, bool rolledBack, string message,
        PlannedConnectionGeometry? plannedGeometry = null, IReadOnlyList<int>? previewGraphicIds = null)
    {
        // The single-joint Result builds the common fields from the lead, and the fields below
        // replace its parts, welds, assemblies and lists.
        var lead = joints[0];
        var geometry = Result(lead, spec, summary, success, rolledBack, message, plannedGeometry, previewGraphicIds);
        var parts = new List<PlannedConnectionPartDto>();
        if (shared.Outline.Count > 0)
            parts.Add(new PlannedConnectionPartDto("shared gusset", lead.Profile, lead.Material,
                [.. shared.Outline.Select(v => v.ToPoint())], lead.GussetGuid, PlateFacePlanes.Describe(shared.Outline, spec.GussetThickness)));
        if (shared.Outline2.Count > 0)
            parts.Add(new PlannedConnectionPartDto("second shared gusset", lead.Profile, lead.Material,
                [.. shared.Outline2.Select(v => v.ToPoint())], lead.Gusset2Guid, PlateFacePlanes.Describe(shared.Outline2, spec.GussetThickness)));
        var welds = new List<GussetWeldDto>();
        var braces = new List<GussetBraceDto>();
        var checks = new List<string>(lead.Checks);
        var warnings = new List<string>(lead.Warnings);
        var errors = new List<string>(lead.Problems);
        var assemblies = new List<string>();
        for (var i = 0; i < joints.Count; i++)
        {
            var j = joints[i];
            var prefix = i == 0 ? string.Empty : Label(i, j) + ": ";
            // Welds after the first brace are renamed, for example "brace 2 (...), brace to
            // gusset", so names stay unique in the combined list.
            welds.AddRange(i == 0 ? j.Welds : j.Welds.Select(w => w with { Name = Label(i, j) + ", " + w.Name }));
            assemblies.AddRange(j.Assemblies.Select(a => prefix + a));
            if (i > 0)
            {
                checks.AddRange(j.Checks.Select(c => prefix + c));
                warnings.AddRange(j.Warnings.Select(w => prefix + w));
                errors.AddRange(j.Problems.Select(p => prefix + p));
            }
            if (spec.KnifePlate is { } knife && j.Plan is { KnifeOutline.Count: > 0 } kp)
                parts.Add(new PlannedConnectionPartDto("knife plate " + (i + 1), j.KnifeProfile, j.Material,
                    [.. kp.KnifeOutline.Select(v => v.ToPoint())], j.KnifeGuid, PlateFacePlanes.Describe(kp.KnifeOutline, knife.Thickness)));
        }
        // Work point and angle are reported only for a joint whose plan has a brace end.
        braces = [.. joints.Select(j => new GussetBraceDto(j.Brace.Guid, j.Brace.Profile,
            j.Plan?.BraceEnd ?? string.Empty, j.Plan is { BraceEnd.Length: > 0 } jp ? jp.WorkPoint.ToPoint() : null,
            j.Plan is { BraceEnd.Length: > 0 } jpp ? jpp.BraceAngleDegrees : null,
            SlotDto(j), KnifeDto(j, spec), j.FittingGuid))];
        return geometry with
        {
            Parts = parts, Welds = welds, Assemblies = assemblies, Checks = checks,
            Warnings = warnings, Problems = errors, Detail = "shared gusset", Braces = braces,
        };
    }
    // ---- a crossing: one brace continuous through the node, the other cut at its side walls ----

    public const string CrossingConfirmRefusal =
        "Refused: dryRun=false needs confirm=true - each half is fitted (changed) and lap plates and welds are created. Run with dryRun=true first and check the fitted ends and the lap plates with the user.";

    private const string CrossingSimplifications =
        "Simplifications: RHS/SHS braces only, in one plane (within 1 degree), faces out of the plane flush on both members (within 1 mm); one brace runs through, each half ends at one of its side walls and is fitted parallel to that wall; each lap plate is a flat rectangle along the half on a flush face; the welds are plain fillet welds all round (Tekla places them on the contact edges); no check of the weld, plate or member strength.";

    /// <summary>
    /// The result's primary fields carry the continuous brace, and its brace fields carry the first
    /// half. Every half is listed under Braces.
    /// </summary>
    private static GussetConnectionResultDto CrossingResult(
        CrossingBuild x, GussetConnectionSpec spec,
        EditSummaryDto summary, bool success, bool rolledBack, string message,
        PlannedConnectionGeometry? plannedGeometry = null, IReadOnlyList<int>? previewGraphicIds = null)
    {
        var plan = x.Plan;
        var half = plan.Halves.FirstOrDefault();
        // Each lap plate's GUID is found by the plate's name, so names must differ between plates.
        var parts = plan.Halves.SelectMany(h => h.Plates).Select(p => new PlannedConnectionPartDto(p.Name, x.Profile, x.Material,
            [.. p.Outline.Select(v => v.ToPoint())],
            x.PlateGuids.TryGetValue(p.Name, out var g) ? g : null,
            PlateFacePlanes.Describe(p.Outline, spec.GussetThickness))).ToList();
        var halves = x.Halves.Select((h, i) =>
        {
            var planned = i < plan.Halves.Count ? plan.Halves[i] : null;
            return new GussetBraceDto(h.Guid, h.Profile, planned?.BraceEnd ?? string.Empty,
                planned?.Crossing.ToPoint(), planned?.AngleDegrees, null, null,
                x.FittingGuids.TryGetValue(i, out var fg) ? fg : null);
        }).ToList();
        return new GussetConnectionResultDto(summary, success, x.Continuous.Guid, x.Continuous.Profile,
            "side walls (X crossing)", x.Halves[0].Guid, x.Halves[0].Profile, half?.BraceEnd ?? string.Empty,
            half?.Crossing.ToPoint(), null, half is null ? null : plan.Normal.ToVector(), half?.AngleDegrees,
            Parts: parts, Slot: null, Welds: x.Welds,
            FittingGuid: x.FittingGuids.TryGetValue(0, out var fg0) ? fg0 : null,
            Assemblies: x.Assemblies, Checks: x.Checks, Warnings: x.Warnings, Problems: x.Problems,
            RolledBack: rolledBack, Message: message, PlannedGeometry: plannedGeometry, PreviewGraphicIds: previewGraphicIds,
            Detail: "crossing", Braces: halves);
    }

    /// <summary>
    /// The selection cannot tell which brace runs through, so primary is required. The halves are
    /// taken from braces, or from the single brace.
    /// </summary>
    public static GussetConnectionResultDto BuildCrossing(
        Model.Model model, GussetConnectionSpec spec,
        bool dryRun, bool confirm, bool commit, string? commitMessage, ILogger logger)
    {
        return GlobalPlane.Run(model, () =>
        {
            if (spec.Primary is null)
                throw new ModelEditValidationException("A crossing needs primary (the continuous brace) and brace or braces (its halves): the selection cannot tell which brace runs through.");
            var continuous = Measure(model, spec.Primary, "primary (the continuous brace)");
            var halves = (spec.Braces ?? [spec.Brace]).Select((id, i) => Measure(model, id, "half " + (i + 1).ToString(CultureInfo.InvariantCulture))).ToList();
            if (halves.Any(h => h.Id == continuous.Id) || halves.Select(h => h.Id).Distinct().Count() != halves.Count)
                throw new ModelEditValidationException("The continuous brace and its halves must be different members, each given once.");
            // The continuous brace and each half are converted to planner members before planning.
            var plan = GussetCrossingPlanner.Plan(ToMember(continuous), halves.Select(ToMember).ToList(), spec);
            var x = new CrossingBuild(continuous, halves, plan)
            {
                Profile = "PL" + MemberFrameOperations.Format(spec.GussetThickness),
                Material = spec.PlateMaterial ?? continuous.Material,
            };
            x.Checks.AddRange(plan.Checks);
            x.Warnings.AddRange(plan.Warnings);
            x.Problems.AddRange(plan.Problems);
            x.Checks.Add(CrossingSimplifications);
            if (spec.Sketch) x.Checks.Add("No sketch is drawn for a crossing yet; plannedGeometry (and preview=true) show the lap plates.");
            if (x.Problems.Count == 0)
            {
                var advice = CatalogChecks.Refusal(CatalogChecks.Run([x.Profile], [x.Material]));
                if (advice is not null) x.Problems.Add(advice);
            }
            if (x.Problems.Count == 0) CheckCrossingSite(model, x, spec);

            // Each half gets 7 objects: a fitting, 2 lap plates and 4 welds. Two halves give 14.
            var planned = plan.Halves.Count * 7;
            // An empty plan is refused too, because the confirmation below reads the first half's
            // crossing point.
            if (x.Problems.Count > 0 || plan.Halves.Count == 0)
                return CrossingResult(x, spec, ModelEditValidation.Summarize(1, 0, dryRun, commit, null, false, null), false, false,
                    "Refused: fix every item in problems and call again; nothing was changed.");

            var description = Invariant($"per half a fitting, 2 lap plates PL{GussetPlanner.Format(spec.GussetThickness)} and 4 welds ({plan.Halves.Count} half/halves, {planned} objects)");
            if (dryRun)
            {
                // Each lap plate gets two welds: a shop weld to its half and a site weld to the
                // continuous brace.
                foreach (var (h, i) in plan.Halves.Select((h, i) => (h, i)))
                    foreach (var plate in h.Plates)
                    {
                        x.Welds.Add(new GussetWeldDto("half " + (i + 1) + " to " + plate.Name, "plain", spec.WeldSize, true, null,
                            "fillet all round the lap plate on the half (shop)", null));
                        x.Welds.Add(new GussetWeldDto("continuous brace to " + plate.Name, "plain", spec.WeldSize, false, null,
                            "fillet all round the lap plate on the continuous brace (site)", null));
                    }
                x.Assemblies.Add("planned: the lap plates join each half's assembly (shop weld); the halves stay apart from the continuous brace (site welds).");
                var geometry = CrossingGeometry(x, spec);
                var message = "DRY RUN: " + description + " planned. Check the fitted ends and the lap plates with the user, then run again with dryRun=false and confirm=true.";
                IReadOnlyList<int>? previewIds = null;
                if (spec.Preview)
                {
                    var preview = ConnectionPreview.Draw(geometry, logger);
                    previewIds = preview.Ids;
                    x.Warnings.AddRange(preview.Failures.Select(f => "WARNING: preview: " + f));
                    message += ConnectionPreview.Describe(preview);
                }
                return CrossingResult(x, spec, ModelEditValidation.Summarize(planned, planned, true, commit, null, true, null), true, false, message, geometry, previewIds);
            }

            // Refuses unless the caller confirmed, naming the halves and the continuous brace.
            ConnectionBuildConfirm.Require(model, confirm, ConfirmKind, "Build brace crossing", CrossingConfirmRefusal,
                "Build the crossing of " + string.Join(", ", halves.Select(ConnectionBuildConfirm.Member)) + " on the continuous " + ConnectionBuildConfirm.Member(continuous),
                plan.Halves[0].Crossing, "Creates " + description + "; the halves are fitted");
            MacroGuard.ThrowIfMacroRunning();
            var created = new CreatedObjects();
            string? failure;
            // Any exception is caught like a returned failure, so both lead to the same rollback.
            try { failure = ApplyCrossing(model, x, spec, created, logger); }
            catch (Exception ex) { logger.LogWarning(ex, "build brace crossing threw."); failure = "The build threw: " + ex.Message; }
            if (failure is not null)
            {
                // As in the other builds, the count is of objects that could not be deleted.
                var deleted = EndPlateConnectionOperations.Rollback(created, logger, "brace crossing");
                x.Problems.Add(failure);
                if (deleted > 0) x.Problems.Add(Invariant($"WARNING: {deleted} object(s) created before the failure could not be deleted; check the model.")
                    + (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join(", ", created.Untracked) + "." : string.Empty));
                return CrossingResult(x, spec, EndPlateConnectionOperations.FailureSummary(planned, commit, deleted), false, deleted == 0,
                    "Failed; everything this call created was deleted again" + (deleted > 0 ? " except what is listed in problems." : "."));
            }
            var committed = ModelEditOperations.CommitIfRequested(model, false, commit, true, commitMessage, "build_gusset_connection", logger, out var message2);
            return CrossingResult(x, spec, ModelEditValidation.Summarize(planned, created.Count, false, commit, committed, true, message2), true, false,
                Invariant($"Built: {created.Count} object(s) created. Read the warnings (the welds and the assemblies were checked in the model)."));
        });
    }

    // The space of every lap plate must be free of an old connection and of other members.
    private static void CheckCrossingSite(Model.Model model, CrossingBuild x, GussetConnectionSpec spec)
    {
        // The halves and the continuous brace are excluded. Each lap plate's space adds only
        // members not already found.
        var excluded = new HashSet<int>(x.Halves.Select(h => h.Id)) { x.Continuous.Id };
        var boxes = new Dictionary<int, OrientedBox?>();
        var kept = new List<SiteOccupant>();
        foreach (var plate in x.Plan.Halves.SelectMany(h => h.Plates))
        {
            var seen = new HashSet<int>(kept.Select(o => o.Id));
            kept.AddRange(RefineMembers(model, ConnectionSiteCheck.Find(model, ConnectionSiteCheck.PlateBox(plate.Outline, spec.GussetThickness), excluded),
                plate.Outline, spec.GussetThickness, plate.Name, boxes, x.Checks)
                .Where(o => !seen.Contains(o.Id)));
        }
        var (existing, others) = ExistingConnectionSignal.Split(kept);
        if (existing.Count > 0)
            (spec.AllowExisting ? x.Warnings : x.Problems).Add(ExistingConnectionSignal.Note("existing " + string.Join("; ", existing)
                + " already where the lap plates go: this crossing looks connected already. Delete the old plates first"
                + (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway."), spec.AllowExisting));
        // Here any other member is a problem or, with allowExisting, a warning. No retry looks for
        // a clear position.
        if (others.Count > 0)
            (spec.AllowExisting ? x.Warnings : x.Problems).Add(string.Join("; ", others)
                + " already where the lap plates go: another member meets the crossing there"
                + (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ". Pass allowExisting=true to build anyway."));
    }

    /// <summary>
    /// For each half: fit the half, insert its lap plates, and weld each plate to the half (shop)
    /// and to the continuous brace (site). The first refusal returns at once, and everything made
    /// until then stays in created for the rollback.
    /// </summary>
    private static string? ApplyCrossing(
        Model.Model model, CrossingBuild x, GussetConnectionSpec spec, CreatedObjects created, ILogger logger)
    {
        var weldType = DetailValidation.ParseWeldType("fillet", "fillet", "weld type");
        var none = DetailValidation.ParseWeldType("none", "none", "weld type");
        for (var i = 0; i < x.Plan.Halves.Count; i++)
        {
            var half = x.Plan.Halves[i];
            var frame = x.Halves[i];
            var fitting = new Fitting { Father = frame.Part, Plane = new Plane { Origin = new Point(half.FitOrigin.X, half.FitOrigin.Y, half.FitOrigin.Z), AxisX = new Vector(half.FitAxisX.X, half.FitAxisX.Y, half.FitAxisX.Z), AxisY = new Vector(half.FitAxisY.X, half.FitAxisY.Y, half.FitAxisY.Z) } };
            if (!fitting.Insert()) return "Tekla rejected the fitting on half " + (i + 1) + " (" + frame.Guid + ").";
            created.Add(fitting);
            x.FittingGuids[i] = fitting.Identifier.GUID.ToString();
            logger.LogInformation("MUTATION brace crossing: fitting {Fitting} on {Half}.", x.FittingGuids[i], frame.Guid);
            foreach (var lapPlate in half.Plates)
            {
                var part = PartFactory.Create("plate", [.. lapPlate.Outline.Select(v => new PointDto(v.X, v.Y, v.Z))], chamfers: null);
                // Lap plates take the half's class and the shared plate profile and material set
                // in BuildCrossing.
                PartFactory.Apply(part, x.Profile, x.Material, frame.Class, "LAP PLATE", null, new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0));
                if (!part.Insert()) return "Tekla rejected " + lapPlate.Name + ".";
                created.Add(part);
                var guid = part.Identifier.GUID.ToString();
                // Keyed by plate name; a repeated name would overwrite the earlier GUID.
                x.PlateGuids[lapPlate.Name] = guid;
                logger.LogInformation("MUTATION brace crossing: {Plate} {Guid}.", lapPlate.Name, guid);
                foreach (var (secondary, shop, label) in new[]
                {
                    (frame.Guid, true, "half " + (i + 1) + " to " + lapPlate.Name),
                    (x.Continuous.Guid, false, "continuous brace to " + lapPlate.Name),
                })
                {
                    // The plate is always the secondary part. The weld is single-sided, with
                    // nothing below.
                    var weld = DetailOperations.CreateWeld(model, new WeldSpec(
                        MainPart: secondary, SecondaryPart: guid, TypeAbove: weldType,
                        SizeAbove: spec.WeldSize, TypeBelow: none, SizeBelow: 0, ShopWeld: shop, true), false, false, string.Empty, logger);
                    if (!weld.Success || weld.Guid is null)
                        return "weld " + label + " failed: " + weld.Message;
                    EndPlateConnectionOperations.TrackByGuid(model, weld.Guid, weld.Id, created);
                    x.Welds.Add(new GussetWeldDto(label, "plain", spec.WeldSize, shop, null,
                        Describe(weld, "fillet all round; Tekla places it on the contact edges"), weld.Guid));
                    x.Warnings.AddRange(Warnings(weld, label));
                }
                // Each plate should join its half's assembly. Each half should not join the
                // continuous brace's assembly, because its connection to that brace is site
                // welded.
                x.Assemblies.Add(Assembly(model, guid, lapPlate.Name, frame, expectedWithOwner: true));
            }
            x.Assemblies.Add(Assembly(model, frame.Guid, "half " + (i + 1), x.Continuous, expectedWithOwner: false));
        }
        // Assembly notes that start with WARNING are also reported as warnings.
        x.Warnings.AddRange(x.Assemblies.Where(a => a.StartsWith("WARNING", StringComparison.Ordinal)));
        return null;
    }

    // ---- planned geometry for the preview ----

    private static PlannedConnectionGeometry CrossingGeometry(CrossingBuild x, GussetConnectionSpec spec)
        => new(x.Plan.Halves.SelectMany(h => h.Plates)
            .Select(p => PlannedGeometryBuilder.Plate(p.Name, p.Outline, spec.GussetThickness)).ToList(), []);
}
