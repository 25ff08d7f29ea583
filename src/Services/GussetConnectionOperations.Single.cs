/*
 * Builds a gusset connection for one brace. Build resolves the members and plans the joint. It
 * then adjusts the plan to the model: a face plate for an I/H web gusset, an edge search, or the
 * plates to weld to at a given edge. Next come the catalog and site checks, an optional retry
 * clear of a member in the way, and the refusal, dry run or confirmed build with rollback and
 * commit. The helpers supply what a dry run reports (planned welds, assemblies, preview geometry
 * and sketch input), the planned object count, the plates to weld to at a given edge, and the site
 * check that the retry reads from MembersInTheWay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;
using Model = Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

// A gusset connection of one single brace: the build, what a dry run plans and the checks of
// its site in the model.
public static partial class GussetConnectionOperations
{
    public static GussetConnectionResultDto Build(
        Model.Model model,
        GussetConnectionSpec spec,
        bool dryRun,
        bool confirm,
        bool commit,
        string? commitMessage,
        ILogger logger
    )
    {
        return GlobalPlane.Run(model, () =>
        {
            var j = ResolveMembers(model, spec);
            PlanJoint(j, spec);
            // A face plate is searched for only for an I/H brace on the web, when faceAt was not
            // given and there is an outline to search around.
            if (j.Plan.IhBrace && j.Plan.Face == "web" && spec.FaceAt is null && j.Plan.GussetOutline.Count > 0)
                spec = FindFace(model, j, spec);
            // With an edge search needed, FindEdge sets the edge and the plates to weld to.
            // Otherwise, a given edge on an I/H brace only looks for the plates the gussets end
            // at.
            if (GussetPlanner.NeedsEdgeSearch(j.Plan, spec))
                spec = FindEdge(model, j, spec);
            else if (j.Plan.IhBrace && spec.GussetEdge is not null && j.Problems.Count == 0)
                WeldToAtEdge(model, j, spec);
            j.Checks.Add("Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's facePlanes gives its two faces.");
            j.Checks.Add(SimplificationsFor(j.Plan, spec));

            // The catalog check runs only when nothing else has failed yet.
            if (j.Problems.Count == 0)
            {
                string[] frames = spec.KnifePlate is null
                    ? [j.Profile]
                    : [j.Profile, j.KnifeProfile];
                var advice = CatalogChecks.Refusal(CatalogChecks.Run(frames, [j.Material]));
                if (advice is not null) j.Problems.Add(advice);
            }
            // CheckSite sets MemberProblem when another member is in the way. The retry that
            // follows runs only when no gussetEdge was given and that note is the only problem.
            if (j.Problems.Count == 0) CheckSite(model, j, spec);
            // When a member in the way is the only problem, look for a gussetEdge that clears it.
            if (spec.GussetEdge is null && j.MemberProblem is not null && j.Problems.Count == 1 && j.Problems[0] == j.MemberProblem)
                spec = ClearOfMembers(model, j, spec);
            // Counted after the retry, because WeldTo may have changed. A hollow brace without a
            // knife plate needs 8 objects: a fitting, a gusset, a slot, 1 gusset weld and 4 brace
            // welds. A knife plate and a bolt group make 10. An I/H brace needs 11, plus 2 per
            // WeldTo plate.
            var planned = PlannedCount(j, spec);
            if (j.Problems.Count > 0)
                return Result(j, spec, ModelEditValidation.Summarize(1, 0, dryRun, commit, null, false, null), false, false,
                    "Refused: fix every item in problems and call again; nothing was changed.");
            // For an I/H brace the gusset welds are 2 plus 2 per WeldTo plate: one plate gives 4.
            var description = j.Plan.IhBrace && spec.KnifePlate is { } ihKnife
                ? Invariant($"2 gussets (PL{GussetPlanner.Format(spec.GussetThickness)}, {GussetPlanner.Format(ihKnife.Thickness)} apart) on the {j.Plan.Face} of the {j.Primary.Profile}, a fitting and a ")
                  + Invariant($"{j.Plan.SlotLength:0.#} mm cut (flange slots, web removed) on the brace, a knife plate PL{GussetPlanner.Format(ihKnife.Thickness)} x {j.Plan.KnifeWidth:0.#} with ")
                  + Invariant($"{j.Plan.BoltPoints.Count} M{GussetPlanner.Format(ihKnife.BoltSize)} bolts through both gussets, {2 + 2 * j.WeldTo.Count} gusset welds and 4 knife plate welds")
                : spec.KnifePlate is null
                    ? Invariant($"1 gusset (PL{GussetPlanner.Format(spec.GussetThickness)}) on the {j.Plan.Face} of the {j.Primary.Profile}, a fitting and a {j.Plan.SlotLength:0.#} mm slot ")
                      + Invariant($"on the brace, 1 gusset-to-primary weld and 4 brace-to-gusset welds")
                    : Invariant($"1 gusset (PL{GussetPlanner.Format(spec.GussetThickness)}) on the {j.Plan.Face} of the {j.Primary.Profile}, a fitting and a ")
                      + Invariant($"{j.Plan.SlotLength:0.#} mm slot on the brace, a knife plate PL{GussetPlanner.Format(spec.KnifePlate.Thickness)} with {spec.KnifePlate.BoltCount} M{GussetPlanner.Format(spec.KnifePlate.BoltSize)} ")
                      + Invariant($"bolts to the gusset, 1 gusset weld and 4 knife plate welds");
            if (dryRun)
            {
                PlannedWelds(j, spec);
                PlannedAssemblies(j, spec);
                var geometry = Geometry(j, spec);
                var message = "DRY RUN: " + description + " planned. Check the work point, the gusset outline and "
                    + (spec.KnifePlate is null ? "the slot" : "the bolts") + " with the user, then run again with dryRun=false and confirm=true.";
                IReadOnlyList<int>? previewIds = null;
                if (spec.Preview)
                {
                    var preview = ConnectionPreview.Draw(geometry, logger);
                    previewIds = preview.Ids;
                    j.Warnings.AddRange(preview.Failures.Select(f => "WARNING: preview: " + f));
                    message += ConnectionPreview.Describe(preview);
                }
                var drySummary = Result(j, spec, ModelEditValidation.Summarize(planned, planned, true, commit, null, true, null), true, false, message, geometry, previewIds);
                return spec.Sketch ? drySummary with { SketchInput = SketchInputFor(j, spec) } : drySummary;
            }
            // The confirmation is placed at the brace end nearer the work point.
            ConnectionBuildConfirm.Require(model, confirm, ConfirmKind, "Build gusset connection", ConfirmRefusal,
                "Build the gusset connection of the brace " + ConnectionBuildConfirm.Member(j.Brace) + " to the " + ConnectionBuildConfirm.Member(j.Primary),
                ConnectionBuildConfirm.NearerEnd(j.Brace, j.Plan.WorkPoint),
                "Creates " + description + "; the brace is fitted and slotted");
            MacroGuard.ThrowIfMacroRunning();

            var created = new CreatedObjects();
            string? failure;
            // No shared outlines or GUIDs are passed, so Apply creates every plate itself.
            try { failure = Apply(model, j, spec, created, logger); }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "build gusset connection threw.");
                failure = "The build threw: " + ex.Message;
            }

            if (failure is not null)
            {
                // The count is of objects that could not be deleted. The result is marked rolled
                // back only when it is 0.
                var deleted = EndPlateConnectionOperations.Rollback(created, logger, "gusset connection");
                j.Problems.Add(failure);
                if (deleted > 0) j.Problems.Add(
                    Invariant($"WARNING: {deleted} object(s) created before the failure could not be deleted; check the model.")
                    + (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join(", ", created.Untracked) + "." : string.Empty));
                return Result(j, spec, EndPlateConnectionOperations.FailureSummary(planned, commit, deleted), false, deleted == 0,
                    "Failed; everything this call created was deleted again" + (deleted > 0 ? " except what is listed in problems." : "."));
            }

            var committed = ModelEditOperations.CommitIfRequested(model, false, commit, true, commitMessage, "build_gusset_connection", logger, out var message2);
            // Objects merged into one plain brace weld are subtracted from the planned count.
            return Result(j, spec, ModelEditValidation.Summarize(planned - j.MergedObjects, created.Count, false, commit, committed, true, message2), true, false,
                Invariant($"Built: {created.Count} object(s) created. Read the warnings (the slot volume, the welds{(spec.KnifePlate is null ? string.Empty : ", the bolts")} and the assemblies were checked in the model)."));
        });
    }

    private static string SimplificationsFor(GussetPlan plan, GussetConnectionSpec spec)
        => plan.IhBrace ? IhSimplifications : spec.KnifePlate is null ? Simplifications : Simplifications + KnifeSimplifications;

    // The objects a build creates: fitting, gusset(s), slot, welds and (knife plate) bolts.
    private static int PlannedCount(Joint j, GussetConnectionSpec spec)
        => j.Plan is { IhBrace: true } ? 11 + 2 * j.WeldTo.Count : spec.KnifePlate is null ? 8 : 10;

    /// <summary>
    /// Lists the same welds that Apply would make. The brace welds are shop welds whenever there is
    /// a knife plate, and otherwise follow braceWeldShop.
    /// </summary>
    private static void PlannedWelds(Joint j, GussetConnectionSpec spec, bool gussetWeld = true)
    {
        if (gussetWeld)
        {
            j.Welds.Add(new GussetWeldDto("primary to gusset", "plain", spec.WeldSize, true, null,
                "fillet both sides along the gusset's base edge on the " + j.Plan.Face + " face; a plain weld, Tekla chooses the face (the base is the only contact)", null));
            if (j.Plan.IhBrace)
            {
                j.Welds.Add(new GussetWeldDto("primary to second gusset", "plain", spec.WeldSize, true, null,
                    "the same on the second gusset (the other side of the knife plate)", null));
                foreach (var end in j.WeldTo)
                    j.Welds.Add(new GussetWeldDto(end.Description + " to both gussets", "plain", spec.WeldSize, true, null,
                        "2 welds: each gusset's square edge at the plate of the primary's assembly it ends at; Tekla chooses the face", null));
            }
        }
        var shop = spec.KnifePlate is not null || spec.BraceWeldShop;
        foreach (var w in j.Plan.Welds)
            j.Welds.Add(new GussetWeldDto(w.Name, "polygon", spec.WeldSize, shop, [w.A.ToPoint(), w.B.ToPoint()], w.Description, null));
    }

    /// <summary>
    /// States the assembly placements that CheckAssemblies later verifies after a real build.
    /// </summary>
    private static void PlannedAssemblies(Joint j, GussetConnectionSpec spec, bool gusset = true)
    {
        if (gusset)
            j.Assemblies.Add(j.Plan is { IhBrace: true }
                ? "planned: both gussets join the " + j.Primary.Profile + "'s assembly (shop welds)."
                : "planned: the gusset joins the " + j.Primary.Profile + "'s assembly (shop weld).");
        if (spec.KnifePlate is not null)
        {
            j.Assemblies.Add("planned: the knife plate joins the " + j.Brace.Profile + "'s (the brace's) assembly (shop weld); the brace is site bolted to the gusset.");
            return;
        }
        j.Assemblies.Add(spec.BraceWeldShop
            ? "planned: the brace joins the " + j.Primary.Profile + "'s assembly (braceWeldShop=true)."
            : "planned: the brace stays its own assembly (site welded to the gusset; braceWeldShop=false).");
    }

    /// <summary>
    /// Preview plates and bolts only; there is no slot and no weld in the geometry.
    /// </summary>
    private static PlannedConnectionGeometry Geometry(Joint j, GussetConnectionSpec spec)
    {
        var p = j.Plan;
        var plates = new List<PlannedPlate>
        {
            PlannedGeometryBuilder.Plate("gusset", p.GussetOutline, spec.GussetThickness),
        };
        if (p.IhBrace && p.GussetOutline2.Count > 0)
            plates.Add(PlannedGeometryBuilder.Plate("second gusset", p.GussetOutline2, spec.GussetThickness));
        var bolts = new List<PlannedBoltGroup>();
        if (spec.KnifePlate is { } knife && p.KnifeOutline.Count > 0)
        {
            plates.Add(PlannedGeometryBuilder.Plate("knife plate", p.KnifeOutline, knife.Thickness));
            bolts.Add(PlannedGeometryBuilder.Bolts(p.IhBrace ? "gusset, knife plate and gusset" : "knife plate to gusset", p.BoltPoints, knife.BoltSize));
        }
        return new PlannedConnectionGeometry(plates, bolts);
    }

    private static ConnectionSketchInput SketchInputFor(Joint j, GussetConnectionSpec spec)
    {
        var p = j.Plan;
        var braceEnd = p.Origin + p.BraceDirection * p.EndStation;
        var members = new List<ConnectionSketchMember>
        {
            ConnectionSketchInputs.Member(j.Primary, "primary", null, "I"),
            ConnectionSketchInputs.Member(j.Brace, "brace", braceEnd, p.IhBrace ? "I" : p.BraceRound ? "CHS" : "RHS"),
        };
        // Halfway between the brace end and the slot end: stations 40 and 240 give 140.
        var sectionPoint = p.Origin + p.BraceDirection * ((p.EndStation + p.SlotEndStation) / 2);
        // The negated comparison also drops a thickness that is not a number.
        var cutouts = p.SlotCutter.Count < 3 || !(p.SlotThickness > 0)
            ? new List<ConnectionSketchCutout>()
            : new List<ConnectionSketchCutout>
            {
                new("slot", p.SlotCutter.Select(v => v.ToPoint()).ToList(), p.SlotThickness)
                { SizeText = Invariant($"{p.SlotLength:0.#} x {p.SlotThickness:0.#}") },
            };
        var slotDrawn = cutouts.Count > 0 ? "drawn dashed (its cutter)" : "not drawn";
        var note = p.IhBrace
            ? Invariant($"The first gusset, the knife plate and its bolts are drawn (the second gusset lies {Math.Abs(p.Gusset2Offset - p.GussetOffset):0.#} mm across, behind the knife plate); the cut ({p.SlotLength:0.#} long, {p.SlotThickness:0.#} wide) is {slotDrawn}; the welds are not drawn.")
            : spec.KnifePlate is null
                ? Invariant($"The slot ({p.SlotLength:0.#} long, {p.SlotThickness:0.#} wide) is {slotDrawn}; the welds are not drawn; the gusset inside the brace shows dashed.")
                : Invariant($"The knife plate and its bolts are drawn; the slot ({p.SlotLength:0.#} long, {p.SlotThickness:0.#} wide) is {slotDrawn}; the welds are not drawn.");
        // Keeps the face text before its bracket: "top flange (outer face, facing up)" becomes
        // "top flange".
        var face = p.Face == "web" ? "web" : j.Face.Split('(')[0].Trim();
        return new ConnectionSketchInput(members,
            ConnectionSketchInputs.Frame(p.WorkPoint, p.Normal, p.Ey, p.Normal.Cross(p.Ey)),
            "Gusset connection: " + ConnectionSketchInputs.Name("brace", j.Brace) + " to the " + face + " of " + ConnectionSketchInputs.Name("primary", j.Primary)
            + (p.IhBrace ? " (knife plate between two gussets)" : spec.KnifePlate is null ? string.Empty : " (bolted knife plate)"))
        {
            Layout = "gusset", SectionPoint = sectionPoint.ToPoint(), SectionToward = p.BraceDirection.ToPoint(),
            Notes = [note], Cutouts = cutouts,
            Caption = "Planned gusset connection (dry run): elevation in the gusset plane, section A-A across the brace, section B-B across the primary",
        };
    }

    // gussetEdge given for an I/H brace: the plates of the primary's assembly the gussets end at
    // are welded to them too.
    private static void WeldToAtEdge(Model.Model model, Joint j, GussetConnectionSpec spec)
    {
        // Searches the gussets' box widened by 50 mm and examines at most 500 objects. Only plates
        // of the primary's own assembly that the planner says the gussets end at are kept.
        var p = j.Plan;
        var (lo, hi) = GussetPlanner.OutlineBox(p, spec.GussetThickness);
        // Cleared first, so a repeated call does not list a plate twice.
        j.WeldTo.Clear();
        var found = model.GetModelObjectSelector().GetObjectsByBoundingBox(
            new Point(lo.X - 50, lo.Y - 50, lo.Z - 50), new Point(hi.X + 50, hi.Y + 50, hi.Z + 50));
        var n = 0;
        while (found.MoveNext() && n++ < 500)
        {
            if (found.Current is not Part part) continue;
            if (part.Identifier.ID == j.Primary.Id || part.Identifier.ID == j.Brace.Id) continue;
            var profile = part.Profile?.ProfileString ?? string.Empty;
            if (part is not ContourPlate && !ConnectionSiteCheck.IsPlateProfile(profile)) continue;
            if (!InAssemblyOf(part, j.Primary.Id)) continue; // only the primary's own plates
            var solid = SolidProbe.BoxOf(part);
            if (solid is null) continue;
            var b = solid.Value;
            var obstacle = new GussetObstacle(
                $"{part.GetType().Name} {part.Identifier.ID} {profile} {part.Name}".TrimEnd(),
                new Vec3(b.MinX, b.MinY, b.MinZ), new Vec3(b.MaxX, b.MaxY, b.MaxZ)) { OwnAssembly = true, Id = part.Identifier.ID };
            if (!GussetPlanner.EndsAtEdge(p, spec, obstacle)) continue;
            j.WeldTo.Add((part.Identifier.ID, part.Identifier.GUID.ToString(), obstacle.Description));
        }
        if (j.WeldTo.Count > 0)
            j.Checks.Add(Invariant($"At gussetEdge {spec.GussetEdge:0.#} the gussets meet {string.Join("; ", j.WeldTo.Select(w => w.Description))} of the {j.Primary.Profile}'s assembly: they are welded to it too (shop)."));
    }
    /// <summary>
    /// Looks for members in the space of each planned plate, then checks that the gusset touches
    /// the primary. MembersInTheWay is rebuilt on every call, with the cached boxes, for
    /// ClearOfMembers.
    /// </summary>
    private static void CheckSite(Model.Model model, Joint j, GussetConnectionSpec spec)
    {
        var p = j.Plan;
        // Reset, so the retry in Build reads only this run's result.
        j.MemberProblem = null;
        var excluded = new HashSet<int> { j.Primary.Id, j.Brace.Id };
        var box = ConnectionSiteCheck.PlateBox(p.GussetOutline, spec.GussetThickness);
        var boxes = new Dictionary<int, OrientedBox?>();
        var found = RefineMembers(model, ConnectionSiteCheck.Find(model, box, excluded), p.GussetOutline, spec.GussetThickness, "gusset", boxes, j.Checks);
        if (p.IhBrace && p.GussetOutline2.Count > 0)
        {
            var inFirst = new HashSet<int>(found.Select(o => o.Id));
            found.AddRange(RefineMembers(model, ConnectionSiteCheck.Find(model, ConnectionSiteCheck.PlateBox(p.GussetOutline2, spec.GussetThickness), excluded), p.GussetOutline2, spec.GussetThickness, "second gusset", boxes, j.Checks)
                .Where(o => !inFirst.Contains(o.Id))
                .Select(o => o with { Description = o.Description + " (in the second gusset's space)" }));
        }
        if (spec.KnifePlate is { } knifePlate && p.KnifeOutline.Count > 0)
        {
            var inGusset = new HashSet<int>(found.Select(o => o.Id));
            found.AddRange(RefineMembers(model, ConnectionSiteCheck.Find(model, ConnectionSiteCheck.PlateBox(p.KnifeOutline, knifePlate.Thickness), excluded), p.KnifeOutline, knifePlate.Thickness, "knife plate", boxes, j.Checks)
                .Where(o => !inGusset.Contains(o.Id))
                .Select(o => o with { Description = o.Description + " (in the knife plate's space)" }));
        }
        var (existing, others) = ExistingConnectionSignal.Split(found);
        j.MembersInTheWay.Clear();
        j.MembersInTheWay.AddRange(found.Where(o => !o.IsConnectionMaterial)
            .Select(o => (o.Description, boxes.TryGetValue(o.Id, out var b) ? b : null)));

        if (existing.Count > 0)
            (spec.AllowExisting ? j.Warnings : j.Problems).Add(ExistingConnectionSignal.Note(
                "existing " + string.Join("; ", existing) + " already in the space of the planned gusset: this joint looks connected already"
                + (p.Face == "web" ? "; give gussetEdge to keep the gusset clear of a stiffener or cap plate" : string.Empty) + ". Delete the old connection first"
                + (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway."), spec.AllowExisting));
        if (others.Count > 0)
        {
            // A hollow section among the members in the way gets a hint to build a shared gusset
            // instead.
            var anotherBrace = found.Any(o => !o.IsConnectionMaterial && GussetPlanner.Classify(null, o.Profile) is "round" or "rectangular")
                ? " If it is another brace ending at this node in the same plane, pass braces (this brace and it) for ONE shared gusset."
                : string.Empty;
            var note = string.Join("; ", others)
                + " already in the space of the planned gusset: another member meets the joint there (a gusset welded to two members is not supported), or an unfitted end runs through it; it is a member, not an old connection; give gussetEdge to keep the gusset clear of it"
                + (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ". Pass allowExisting=true to build anyway.")
                + anotherBrace;
            (spec.AllowExisting ? j.Warnings : j.Problems).Add(note);
            // Set only when the note is a problem. With allowExisting it is a warning, and no
            // retry follows.
            j.MemberProblem = spec.AllowExisting ? null : note;
        }

        Solid? primarySolid;
        try { primarySolid = j.Primary.Part.GetSolid(); }
        catch { primarySolid = null; }
        var contact = SolidProbe.NearestContact(box, primarySolid, 1000);
        // Gussets that stand on a face plate are welded to that plate, so contact with the primary
        // does not matter.
        if (j.FacePlate is { } plate)
        {
            j.Checks.Add("The planned gussets stand on " + plate.Description + " (the welded face), not on the " + j.Primary.Profile + ".");
            return;
        }
        // Within 2 mm counts as touching. Beyond that, the warning gives the distance and side, or
        // says nothing lies within the 1000 mm search.
        if (contact is { } c && c.Distance <= 2)
        {
            j.Checks.Add("The planned gusset touches the " + j.Primary.Profile + " (checked against the model), so its weld has contact.");
            return;
        }
        j.Warnings.Add(contact is { } c2
            ? Invariant($"WARNING: the planned gusset would not touch the {j.Primary.Profile}: its nearest surface is {c2.Distance:0.#} mm away on the plate's {c2.Side} side. Check the joint before building.")
            : "WARNING: the planned gusset would not touch the " + j.Primary.Profile + " (nothing within 1000 mm). Check the joint before building.");
    }
}
