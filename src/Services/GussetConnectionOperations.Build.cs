/*
 * Applies a planned joint to the model in a fixed order: the fitting on the brace, the gusset
 * plate or plates, the slot, the knife plate, the gusset welds, the brace or knife plate welds,
 * the bolts, and last a read-back of the assemblies. Each object goes into the CreatedObjects list
 * as soon as Tekla accepts it, so when a step returns a failure message the caller can delete
 * everything made so far. Each step stores its GUID on the Joint, and later steps read those
 * GUIDs: the welds need the gusset's GUID and the bolts need the knife plate's. The steps
 * therefore cannot be reordered freely. Checks, warnings, weld descriptions and assembly notes
 * build up on the Joint for the result.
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
using Model = Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

// What one build does in the model and what the result says about it.
public static partial class GussetConnectionOperations
{
    // Creates the fitting, gusset plates, slot, knife plate, welds and bolts of a planned joint.
    private static string? Apply(
        Model.Model model,
        Joint j,
        GussetConnectionSpec spec,
        CreatedObjects created,
        ILogger logger,
        IReadOnlyList<Vec3>? gussetOutline = null,
        string? existingGusset = null,
        IReadOnlyList<Vec3>? gussetOutline2 = null,
        string? existingGusset2 = null
    )
    {
        // Returns null on success, else the first failure message; anything inserted before that
        // failure stays in created for the rollback. The optional outlines and GUIDs serve the
        // shared build: the first brace passes the shared outlines, and each later brace passes
        // the lead's GUIDs, so no further gusset is inserted or welded.
        var p = j.Plan;

        // The plane is placed at the planned fit point and spanned by the in-plane normal to the
        // brace and the gusset plane's normal, so both of its axes lie across the brace.
        var fitting = new Fitting { Father = j.Brace.Part, Plane = new Plane { Origin = new Point(p.FitPoint.X, p.FitPoint.Y, p.FitPoint.Z), AxisX = new Vector(p.BraceNormalInPlane.X, p.BraceNormalInPlane.Y, p.BraceNormalInPlane.Z), AxisY = new Vector(p.Normal.X, p.Normal.Y, p.Normal.Z) } };
        if (!fitting.Insert()) return "Tekla rejected the fitting on the brace " + j.Brace.Guid + ".";
        created.Add(fitting);
        // The identifier is read after Insert, once Tekla has assigned it.
        j.FittingGuid = fitting.Identifier.GUID.ToString();
        logger.LogInformation("MUTATION gusset connection: fitting {Fitting} on {Brace}.", j.FittingGuid, j.Brace.Guid);

        // A given GUID means the plate already exists: none is inserted here, and the weld to the
        // primary further down is skipped as well.
        if (existingGusset is not null) j.GussetGuid = existingGusset; // a gusset shared by several braces
        else
        {
            // A passed outline (the shared one) replaces the plan's outline. The MIDDLE depth
            // position centres the thickness on the outline, which the result describes as the
            // plate's mid-plane.
            var gusset = PartFactory.Create("plate", [.. (gussetOutline ?? p.GussetOutline).Select(v => new PointDto(v.X, v.Y, v.Z))], chamfers: null);
            PartFactory.Apply(gusset, j.Profile, j.Material, j.Primary.Class, "GUSSET", null, new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0));
            if (!gusset.Insert()) return "Tekla rejected the gusset plate.";
            created.Add(gusset);
            j.GussetGuid = gusset.Identifier.GUID.ToString();
            logger.LogInformation("MUTATION gusset connection: gusset {Guid}.", j.GussetGuid);
        }

        // A second gusset is used only for an I/H brace. It follows the same rule as the first:
        // reuse the given one, otherwise insert it from the passed or planned second outline.
        if (p.IhBrace && existingGusset2 is not null) j.Gusset2Guid = existingGusset2; // the I/H brace's second gusset, shared too
        else if (p.IhBrace)
        {
            var gusset2 = PartFactory.Create("plate", [.. (gussetOutline2 ?? p.GussetOutline2).Select(v => new PointDto(v.X, v.Y, v.Z))], chamfers: null);
            PartFactory.Apply(gusset2, j.Profile, j.Material, j.Primary.Class, "GUSSET", null, new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0));
            if (!gusset2.Insert()) return "Tekla rejected the second gusset plate.";
            created.Add(gusset2);
            j.Gusset2Guid = gusset2.Identifier.GUID.ToString();
            logger.LogInformation("MUTATION gusset connection: second gusset {Guid}.", j.Gusset2Guid);
        }

        // The slot in the brace (for an I/H brace the flange slots and the web cut).
        var cut = CopeCutting.Cut(model, j.Brace.Part, p.SlotCutter, p.SlotThickness, j.Brace.Material, created, logger,
            where: "slot", targetRole: "brace", logContext: "gusset connection");
        // A failed cut ends the build here, before any slot GUID or check is recorded.
        if (cut.Failure is not null) return cut.Failure;
        j.SlotGuid = cut.BooleanGuid;
        // The volumes are in mm3 and are shown in cm3. For example, 5,000,000 before and 4,820,000
        // after reads "removed 180 cm3 (VOLUME 5000 -> 4820 cm3)". The line is added only when
        // both volumes exist and the volume was part of the verification.
        if (cut.VolumeBefore is { } before && cut.VolumeAfter is { } after && cut.VerifiedBy is "volume" or "both")
            j.Checks.Add(Invariant($"The slot removed {(before - after) / 1000:0.#} cm3 from the brace (VOLUME {before / 1000:0.#} -> {after / 1000:0.#} cm3, checked in the model)."));
        if (cut.Verification is not null) j.Checks.Add("Slot verified by " + cut.VerifiedBy + ": " + cut.Verification);

        // The knife plate takes the brace's class, while the gussets take the primary's.
        if (spec.KnifePlate is not null)
        {
            var knife = PartFactory.Create("plate", [.. p.KnifeOutline.Select(v => new PointDto(v.X, v.Y, v.Z))], chamfers: null);
            PartFactory.Apply(knife, j.KnifeProfile, j.Material, j.Brace.Class, "KNIFE PLATE", null, new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0));
            if (!knife.Insert()) return "Tekla rejected the knife plate.";
            created.Add(knife);
            j.KnifeGuid = knife.Identifier.GUID.ToString();
            logger.LogInformation("MUTATION gusset connection: knife plate {Guid}.", j.KnifeGuid);
        }

        // This weld is made only by the call that created the gusset, so a shared gusset gets a
        // single weld to the primary.
        if (existingGusset is null)
        {
            var weldType = DetailValidation.ParseWeldType("fillet", "fillet", "weld type");
            var weld = DetailOperations.CreateWeld(model, new WeldSpec(
                // Welded to the plate the gussets stand on when there is one, else to the primary.
                MainPart: j.FacePlate?.Guid ?? j.Primary.Guid, SecondaryPart: j.GussetGuid, TypeAbove: weldType,
                SizeAbove: spec.WeldSize, TypeBelow: weldType, SizeBelow: spec.WeldSize,
                ShopWeld: true
            ), false, false, string.Empty, logger);
            // Both a success flag and a GUID are required, because without the GUID the weld could
            // not be tracked for rollback.
            if (!weld.Success || weld.Guid is null) return "weld primary to gusset failed: " + weld.Message;
            // Registers the weld in created by its GUID so that a rollback can also delete it.
            EndPlateConnectionOperations.TrackByGuid(model, weld.Guid, weld.Id, created);
            j.Welds.Add(new GussetWeldDto("primary to gusset", "plain", spec.WeldSize, true, null,
                Describe(weld, "base edge on the " + p.Face + " face; Tekla chooses the face"), weld.Guid));
            j.Warnings.AddRange(Warnings(weld, "primary to gusset"));
        }

        // The flags limit the I/H welds to the gussets this call created, so a shared pair is
        // welded only once.
        if (p.IhBrace)
        {
            var problem = IhGussetWelds(model, j, spec, created, logger, first: existingGusset is null, second: existingGusset2 is null);
            if (problem is not null) return problem;
        }

        // Without a knife plate, the gusset is the main part and the brace the secondary part, and
        // the shop flag comes from the spec. With a knife plate, the brace is the main part, the
        // knife plate the secondary part, and the weld is always a shop weld.
        var braceProblem = spec.KnifePlate is null
            ? BraceWeld(model, j, spec, created, logger, j.GussetGuid!, j.Brace.Guid, spec.BraceWeldShop, "brace to gusset")
            : BraceWeld(model, j, spec, created, logger, j.Brace.Guid, j.KnifeGuid!, true, p.IhBrace ? "brace flanges to knife plate" : "brace to knife plate");
        if (braceProblem is not null) return braceProblem;
        // Bolts are made only with a knife plate; they join it to the gusset or gussets.
        if (spec.KnifePlate is { } knifePlate)
        {
            var boltProblem = Bolts(model, j, spec, knifePlate, created, logger);
            if (boltProblem is not null) return boltProblem;
        }
        // The gussets' assemblies are checked only by the call that created them.
        CheckAssemblies(model, j, spec, gusset: existingGusset is null);
        return null;
    }

    // The second gusset's weld to the primary and each gusset's weld to the plates of the
    // primary's assembly it ends at: one plain shop fillet each.
    private static string? IhGussetWelds(Model.Model model, Joint j, GussetConnectionSpec spec, CreatedObjects created, ILogger logger, bool first, bool second)
    {
        // The welds are listed first and made in list order, so a refusal stops at that weld with
        // the earlier ones already tracked. With both gussets new and two end plates in WeldTo,
        // the list is 1 + 2 x 2 = 5 welds. Apply has already made the first gusset's weld to the
        // primary.
        var p = j.Plan;
        var weldType = DetailValidation.ParseWeldType("fillet", "fillet", "weld type");
        var welds = new List<(string Main, string Secondary, string Text, string Face)>();
        if (second)
            welds.Add((j.FacePlate?.Guid ?? j.Primary.Guid, j.Gusset2Guid!, "primary to second gusset", "base edge on the " + p.Face + " face; Tekla chooses the face"));
        foreach (var end in j.WeldTo)
        {
            if (first) welds.Add((end.Guid, j.GussetGuid!, end.Description + " to gusset", "the gusset's square edge at the plate; Tekla chooses the face"));
            if (second) welds.Add((end.Guid, j.Gusset2Guid!, end.Description + " to second gusset", "the gusset's square edge at the plate; Tekla chooses the face"));
        }
        foreach (var (main, secondary, text, face) in welds)
        {
            var weld = DetailOperations.CreateWeld(model, new WeldSpec(
                MainPart: main, SecondaryPart: secondary, TypeAbove: weldType,
                SizeAbove: spec.WeldSize, TypeBelow: weldType, SizeBelow: spec.WeldSize,
                ShopWeld: true), false, false, string.Empty, logger);
            if (!weld.Success || weld.Guid is null) return "weld " + text + " failed: " + weld.Message;
            EndPlateConnectionOperations.TrackByGuid(model, weld.Guid, weld.Id, created);
            j.Welds.Add(new GussetWeldDto(text, "plain", spec.WeldSize, true, null, Describe(weld, face), weld.Guid));
            j.Warnings.AddRange(Warnings(weld, text));
        }
        return null;
    }

    /// <summary>
    /// Makes one single-sided fillet polygon weld per planned weld, each between its two points
    /// with no weld below. The clearance passed with each weld is 5 + half the slot clearance; a
    /// slotClearance of 2 gives 6.
    /// </summary>
    private static string? BraceWeld(Model.Model model, Joint j, GussetConnectionSpec spec, CreatedObjects created, ILogger logger, string mainGuid, string secondaryGuid, bool shop, string what)
    {
        var weldType = DetailValidation.ParseWeldType("fillet", "fillet", "weld type");
        var none = DetailValidation.ParseWeldType("none", "none", "weld type");
        var clearance = 5 + spec.SlotClearance / 2;
        // The plain-weld fallback applies only while no polygon weld exists yet. A validation
        // refusal on a later weld is not caught here and goes up to the caller's rollback.
        var first = true;
        foreach (var w in j.Plan.Welds)
        {
            CreateDetailResultDto weld;
            try
            {
                weld = DetailOperations.CreateWeld(model, new WeldSpec(
                    MainPart: mainGuid, SecondaryPart: secondaryGuid, TypeAbove: weldType,
                    SizeAbove: spec.WeldSize, TypeBelow: none, SizeBelow: 0,
                    ShopWeld: shop, null, null, [Location(w.A), Location(w.B)], null, clearance
                ), false, false, string.Empty, logger);
            }
            catch (ModelEditValidationException ex) when (first)
            {
                // The first polygon weld refused: the welds go in as one plain weld instead.
                logger.LogWarning("gusset connection: the {What} polygon weld was refused ({Message}); using one plain weld.", what, ex.Message);
                return PlainBraceWeld(model, j, spec, created, logger, ex.Message, mainGuid, secondaryGuid, shop, what);
            }
            // Cleared once the first call returns. From here a refusal can no longer fall back,
            // because a polygon weld may already be in the model.
            first = false;
            if (!weld.Success || weld.Guid is null) return "weld " + w.Name + " failed: " + weld.Message;
            EndPlateConnectionOperations.TrackByGuid(model, weld.Guid, weld.Id, created);
            j.Welds.Add(new GussetWeldDto(w.Name, "polygon", spec.WeldSize, shop,
                [w.A.ToPoint(), w.B.ToPoint()], Describe(weld, w.Description), weld.Guid));
            j.Warnings.AddRange(Warnings(weld, w.Name));
        }
        return null;
    }

    // One plain fillet weld between the two parts in place of the refused polygon welds;
    // Tekla chooses the face.
    private static string? PlainBraceWeld(Model.Model model, Joint j, GussetConnectionSpec spec, CreatedObjects created, ILogger logger, string why, string mainGuid, string secondaryGuid, bool shop, string what)
    {
        // A double-sided plain fillet weld replaces all the planned polygon welds. Tekla places
        // it.
        var weldType = DetailValidation.ParseWeldType("fillet", "fillet", "weld type");
        var weld = DetailOperations.CreateWeld(model, new WeldSpec(
            MainPart: mainGuid, SecondaryPart: secondaryGuid, TypeAbove: weldType,
            SizeAbove: spec.WeldSize, TypeBelow: weldType, SizeBelow: spec.WeldSize,
            ShopWeld: shop
        ), false, false, string.Empty, logger);
        if (!weld.Success || weld.Guid is null) return "weld " + what + " failed: " + weld.Message;
        EndPlateConnectionOperations.TrackByGuid(model, weld.Guid, weld.Id, created);
        // The planned polygon welds are merged into this one.
        j.MergedObjects = Math.Max(0, j.Plan.Welds.Count - 1);
        j.Welds.Add(new GussetWeldDto(what + " (one plain weld)", "plain", spec.WeldSize, shop, null,
            Describe(weld, "Tekla chooses the face"), weld.Guid));
        // Passes the refusal reason on so the caller can see why the polygon welds were not used.
        j.Warnings.Add("WARNING: the four " + what + " polygon welds were refused by the point check (" + why
            + "), so ONE plain fillet weld (both sides) was made instead and Tekla chose where it runs. Check it, or add the welds with obdedor_create_weld along.");
        j.Warnings.AddRange(Warnings(weld, what));
        return null;
    }

    private static LocationDto Location(Vec3 v) => new(v.X, v.Y, v.Z);

    // The planned description, followed by the weld's own check line when there is one.
    private static string Describe(CreateDetailResultDto result, string planned)
        => result.Checks?.FirstOrDefault(c => c.StartsWith("The weld ", StringComparison.Ordinal)) is { } local
            ? planned + ". " + local
            : planned;

    /// <summary>
    /// Keeps only the weld's WARNING checks and prefixes each with the weld's name, so each warning
    /// can be traced to its weld in the combined list.
    /// </summary>
    private static IEnumerable<string> Warnings(CreateDetailResultDto result, string what)
        => (result.Checks ?? []).Where(c => c.StartsWith("WARNING", StringComparison.Ordinal)).Select(c => "Weld " + what + ": " + c);

    /// <summary>
    /// Builds one bolt group through the knife plate and the gusset, plus the second gusset for an
    /// I/H brace.
    /// </summary>
    private static string? Bolts(Model.Model model, Joint j, GussetConnectionSpec spec, GussetKnifePlateSpec knife, CreatedObjects created, ILogger logger)
    {
        var p = j.Plan;
        // An I/H brace's line starts on the brace axis at the first bolt station. A hollow brace
        // starts at the first planned bolt point.
        var startPoint = p.IhBrace ? p.Origin + p.BraceDirection * p.BoltStations[0] : p.BoltPoints[0];
        // The second point only sets the group's direction along the brace: one pitch beyond the
        // start, or 100 mm when there is a single bolt.
        var end = startPoint + p.BraceDirection * (knife.BoltCount > 1 ? knife.Pitch : 100);
        // The bolts grip the gusset(s) and the knife plate.
        var grip = p.IhBrace ? 2 * spec.GussetThickness + knife.Thickness : spec.GussetThickness + knife.Thickness;
        var bolts = BoltSettings.Resolve(knife.BoltOptions, 2, grip + 40);
        // I/H braces: rows across the brace axis; hollow braces: one line on the brace axis.
        var along = !p.IhBrace || knife.Rows <= 1 ? [0.0d] : Enumerable.Repeat(knife.Gauge, knife.Rows - 1).ToList();
        var spec2 = new BoltSpec(
            PartToBeBolted: j.KnifeGuid,
            PartToBoltTo: j.GussetGuid,
            OtherParts: !p.IhBrace ? [] : [j.Gusset2Guid!], // the second gusset on the other side of an I/H brace's knife plate
            FirstPoint: new LocationDto(startPoint.X, startPoint.Y, startPoint.Z),
            SecondPoint: new LocationDto(end.X, end.Y, end.Z),
            Standard: knife.BoltStandard,
            Size: knife.BoltSize,
            SpacingX: knife.BoltCount != 1 ? [.. Enumerable.Repeat(knife.Pitch, knife.BoltCount - 1)] : [0.0d],
            SpacingY: along,
            BoltType: knife.BoltType,
            Tolerance: bolts.Tolerance,
            CutLength: bolts.CutLength,
            ExtraLength: bolts.ExtraLength,
            Bolt: true,
            Nut1: bolts.Nut1, Nut2: bolts.Nut2, Washer1: bolts.Washer1, Washer2: bolts.Washer2, Washer3: bolts.Washer3,
            new PartPositionDto("MIDDLE", 0, "FRONT", 0, "MIDDLE", 0), p.BoltAxis.ToVector(), bolts.ThreadInMaterial, false, null
        );
        // Runs with no dry run and no commit; the build commits once at the end.
        var result = DetailOperations.CreateBoltGroup(model, spec2, dryRun: false, commit: false, commitMessage: string.Empty, logger: logger);
        if (!result.Success || result.Guid is null) return "Bolt group failed: " + result.Message;
        EndPlateConnectionOperations.TrackByGuid(model, result.Guid, result.Id, created);
        j.BoltGroupGuid = result.Guid;
        j.Warnings.AddRange((result.Checks ?? []).Where(c => c.StartsWith("WARNING", StringComparison.Ordinal)));
        // The bolts as built are checked against the planned pattern on the brace axis.
        EndPlateConnectionOperations.CheckBoltPattern(model, result.Guid, p.Origin, p.BraceDirection, p.BraceNormalInPlane,
            p.BoltGrid.Count > 0 ? [.. p.BoltGrid] : [.. p.BoltStations.Select(s => (s, 0.0))], j.Warnings);
        return null;
    }

    /// <summary>
    /// Expected placements: each gusset is in the primary's assembly; with a knife plate, the knife
    /// plate is in the brace's assembly and the brace stays apart from the primary; without one,
    /// the brace joins the primary only when braceWeldShop is set. Notes that start with WARNING
    /// are also copied into the warnings.
    /// </summary>
    private static void CheckAssemblies(Model.Model model, Joint j, GussetConnectionSpec spec, bool gusset = true)
    {
        if (gusset)
        {
            j.Assemblies.Add(Assembly(model, j.GussetGuid!, "gusset", j.Primary, expectedWithOwner: true));
            if (j.Plan is { IhBrace: true } && j.Gusset2Guid is not null)
                j.Assemblies.Add(Assembly(model, j.Gusset2Guid, "second gusset", j.Primary, expectedWithOwner: true));
        }
        if (spec.KnifePlate is null)
            j.Assemblies.Add(Assembly(model, j.Brace.Guid, "brace", j.Primary, spec.BraceWeldShop));
        else
        {
            j.Assemblies.Add(Assembly(model, j.KnifeGuid!, "knife plate", j.Brace, expectedWithOwner: true));
            j.Assemblies.Add(Assembly(model, j.Brace.Guid, "brace", j.Primary, expectedWithOwner: false));
        }
        j.Warnings.AddRange(j.Assemblies.Where(a => a.StartsWith("WARNING", StringComparison.Ordinal)));
    }

    // Whether the part ended up in the owner's assembly (shop) or its own (site), read back from the model.
    private static string Assembly(Model.Model model, string guid, string role, MemberFrame owner, bool expectedWithOwner)
    {
        // The assembly's main part ID is compared with the owner's ID. Any exception becomes a
        // note rather than a failure, because the objects are already built by the time this runs.
        try
        {
            if (ModelEditOperations.Resolve(model, guid, out _) is not Part part)
                return "The " + role + "'s assembly was not checked: it could not be re-read.";
            var main = part.GetAssembly()?.GetMainPart();
            var withOwner = main is not null && main.Identifier.ID == owner.Id;
            return (withOwner, expectedWithOwner) switch
            {
                (true, true) => "The " + role + " is in the " + owner.Profile + "'s assembly (shop weld; checked in the model).",
                (false, false) => "The " + role + " is in its own assembly (site connection; checked in the model).",
                (true, false) => "WARNING: the " + role + " is in the " + owner.Profile + "'s assembly although it is site connected. Check with obdedor_get_assembly.",
                _ => "WARNING: the " + role + " is NOT in the " + owner.Profile + "'s assembly (its main part is "
                    + (main is null ? "unknown" : main.Identifier.ID.ToString(CultureInfo.InvariantCulture)) + "). obdedor_add_to_assembly can fix it.",
            };
        }
        catch (Exception ex)
        {
            return "The " + role + "'s assembly was not checked: " + ex.Message;
        }
    }
}
