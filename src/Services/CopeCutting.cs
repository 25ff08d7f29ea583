/*
 * Cuts a cope into a Tekla part with a temporary contour-plate cutter and checks that the cut
 * actually changed the part. Cut first reads the part's VOLUME and probes its solid section near
 * the cutter's centroid. It then builds and inserts the cutter and hands it to CutWithCutter,
 * which applies it as a BooleanPart and asks CutEffectVerdict whether volume or section area
 * changed. Deletion of the cutter is attempted in a finally block. A cutter that cannot be
 * deleted, and any boolean that got an identifier, are added to the created objects so a rollback
 * can remove them.
 */
namespace TeklaMcpServer.Services;

using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Model;
using Tekla.Structures.Geometry3d;

/// <summary>
/// A null Failure means the cut ran and was judged effective; only then are BooleanGuid and
/// BooleanId set.
/// </summary>
internal sealed record CopeCutOutcome(
    string? Failure,
    string? BooleanGuid,
    int? BooleanId,
    double? VolumeBefore,
    double? VolumeAfter,
    string? VerifiedBy = null,
    double? AreaBefore = null,
    double? AreaAfter = null,
    string? SectionPlane = null,
    string? Verification = null);

internal static class CopeCutting
{
    public const string CutterName = "MCP_COPE_CUTTER";

    /// <summary>
    /// The default roundedCorner of -1 matches no corner index, so no corner is rounded unless the
    /// caller names one and gives a positive radius.
    /// </summary>
    public static CopeCutOutcome Cut(
        Tekla.Structures.Model.Model model,
        Part target,
        IReadOnlyList<Vec3> cutterCorners,
        double cutterThickness,
        string material,
        CreatedObjects created,
        ILogger logger,
        string where,
        string targetRole,
        string logContext,
        int roundedCorner = -1,
        double radius = 0)
    {
        double volumeBefore = 0;
        // A failed VOLUME read leaves before null rather than zero, so the verdict cannot mistake
        // it for an empty part.
        double? before = target.GetReportProperty("VOLUME", ref volumeBefore) ? volumeBefore : null;
        Vec3 cutterCentroid = Centroid(cutterCorners);
        CutSectionProbe? probe = null;
        string sectionUnavailable;
        try
        {
            // A null probe comes with a reason in sectionUnavailable, which the catch also fills
            // when probing throws.
            probe = CutSectionCheck.Probe(target, cutterCentroid, out sectionUnavailable);
        }
        catch (Exception ex)
        {
            sectionUnavailable = "the section before the cut threw: " + ex.Message;
            logger.LogWarning(ex, "{Context}: the {Where} cope's section before the cut threw.", logContext, where);
        }
        // At least one before-measurement is needed, because without it no change could be proven
        // after cutting.
        if (before is null && probe is null)
        {
            return new CopeCutOutcome(
                "the " + where + " cope: neither the " + targetRole + "'s solid section (" + sectionUnavailable +
                ") nor its VOLUME could be read before cutting, so the cut could not be verified.",
                null, null, null, null);
        }

        var cutter = new ContourPlate { Name = CutterName };
        for (int i = 0; i < cutterCorners.Count; i++)
        {
            Vec3 c = cutterCorners[i];
            // Only the corner whose index equals roundedCorner gets a rounding chamfer, for
            // example index 2 with radius 15 rounds the third corner by 15.
            Chamfer? chamfer = i == roundedCorner && radius > 0
                ? new Chamfer { Type = Chamfer.ChamferTypeEnum.CHAMFER_ROUNDING, X = radius, Y = 0 }
                : null;
            cutter.AddContourPoint(new ContourPoint(new Point(c.X, c.Y, c.Z), chamfer));
        }
        cutter.Profile.ProfileString = "PL" + MemberFrameOperations.Format(cutterThickness);
        cutter.Material.MaterialString = material;
        // MIDDLE depth centres the plate thickness on the plane of the corner points.
        cutter.Position.Depth = Position.DepthEnum.MIDDLE;
        if (!cutter.Insert())
        {
            return new CopeCutOutcome("Tekla rejected the temporary cutter for the " + where + " cope.",
                null, null, before, null);
        }

        CopeCutOutcome outcome;
        bool cutterDeleted = false;
        try
        {
            outcome = CutWithCutter(model, target, cutter, before, probe, sectionUnavailable,
                created, logger, where, logContext);
        }
        finally
        {
            // Deletion runs even if CutWithCutter throws, so the cutter is not left behind
            // silently.
            cutterDeleted = DeleteCutter(model, cutter, logger, logContext);
            if (!cutterDeleted) created.Add(cutter);
        }

        if (!cutterDeleted)
        {
            // The deletion message is appended to any existing failure text; on a successful cut
            // it becomes the only failure text.
            return outcome with
            {
                Failure = (outcome.Failure == null ? string.Empty : outcome.Failure + " ") +
                          "The temporary cutter for the " + where + " cope (" + CutterName +
                          ") could not be deleted, so the build is rolled back."
            };
        }
        return outcome;
    }

    private static CopeCutOutcome CutWithCutter(
        Tekla.Structures.Model.Model model,
        Part target,
        ContourPlate cutter,
        double? before,
        CutSectionProbe? probe,
        string sectionUnavailable,
        CreatedObjects created,
        ILogger logger,
        string where,
        string logContext)
    {
        // Re-selecting by ID and comparing GUIDs confirms that the object read back is the cutter
        // just inserted, not another object with that ID.
        var count = model.SelectModelObject(new Identifier(cutter.Identifier.ID)) as Part;
        if (count is null || count.Identifier.GUID != cutter.Identifier.GUID)
        {
            return new CopeCutOutcome(
                "the " + where + " cope: the just-created cutter could not be re-read.", null, null, before, null);
        }
        count.Class = "BlOpCl";

        var boolean = new BooleanPart { Father = target, Type = BooleanPart.BooleanTypeEnum.BOOLEAN_CUT };
        boolean.SetOperativePart(count);
        bool cut;
        string? exception = null;
        try
        {
            cut = boolean.Insert();
        }
        catch (Exception ex)
        {
            cut = false;
            exception = ex.Message;
        }
        // Insert may fail or throw after giving the boolean an identifier. Checking the identifier
        // rather than the result makes sure any cut that did run is registered for rollback.
        if (boolean.Identifier.IsValid())
        {
            created.Add(boolean); // a cut that did run must be undone by rollback
        }
        if (!cut)
        {
            return new CopeCutOutcome(
                "Tekla rejected the " + where + " cope cut" + (exception is null ? " (BooleanPart.Insert returned false)." : ": " + exception + "."),
                null, null, before, null);
        }

        double volumeAfter = 0;
        double? after = target.GetReportProperty("VOLUME", ref volumeAfter) ? volumeAfter : null;
        string beamGuid = target.Identifier.GUID.ToString("D");
        // The section is re-measured only when a before-probe exists; otherwise the verdict rests
        // on VOLUME alone.
        SectionAreaChange? sectionChange = probe is null
            ? null
            : CutSectionCheck.Resection(model, beamGuid, probe);

        // An unavailability reason from the re-section replaces the earlier one, because it
        // describes the later attempt.
        CutEffect effect = CutEffectVerdict.Decide(before, after,
            sectionChange?.AreaBefore, sectionChange?.AreaAfter,
            sectionChange?.Unavailable ?? sectionUnavailable);
        if (!effect.Effective)
        {
            return new CopeCutOutcome(
                "the " + where + " cope had no effect. " + effect.Sentence, null, null, before, after,
                null, effect.AreaBefore, effect.AreaAfter, probe?.Description, effect.Sentence);
        }

        string guid = boolean.Identifier.GUID.ToString();
        logger.LogInformation(
            "MUTATION {Context}: {Where} cope {Boolean} on {Beam}, verified by {VerifiedBy}: {Sentence}",
            logContext, where, guid, target.Identifier.GUID.ToString(), effect.VerifiedBy, effect.Sentence);
        return new CopeCutOutcome(null, guid, boolean.Identifier.ID, before, after,
            effect.VerifiedBy, effect.AreaBefore, effect.AreaAfter, probe?.Description, effect.Sentence);
    }

    /// <summary>
    /// Averages the corner coordinates. For example, (0,0,0), (100,0,0), (100,50,0) and (0,50,0)
    /// give (50,25,0). An empty list gives NaN coordinates, since 0.0/0 is NaN for doubles.
    /// </summary>
    private static Vec3 Centroid(IReadOnlyList<Vec3> corners)
    {
        double x = 0, y = 0, z = 0;
        foreach (Vec3 c in corners)
        {
            x += c.X; y += c.Y; z += c.Z;
        }
        int n = corners.Count;
        return new Vec3(x / n, y / n, z / n);
    }

    /// <summary>
    /// Returns true when there is nothing left to delete: either the cutter never got a valid
    /// identifier or it cannot be found. Returns false only when Delete fails or throws.
    /// </summary>
    private static bool DeleteCutter(Tekla.Structures.Model.Model model, ContourPlate cutter, ILogger logger, string logContext)
    {
        try
        {
            if (!cutter.Identifier.IsValid()) return true;
            var count = model.SelectModelObject(new Identifier(cutter.Identifier.ID)) as Part;
            if (count is null || count.Identifier.GUID != cutter.Identifier.GUID)
                count = ModelEditOperations.Resolve(model, cutter.Identifier.GUID.ToString("D"), out _) as Part;
            if (count is null) return true;
            bool deleted = count.Delete();
            if (!deleted)
                logger.LogWarning("{Context}: the temporary cope cutter {Guid} could not be deleted.", logContext, cutter.Identifier.GUID);
            return deleted;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "{Context}: deleting the temporary cope cutter threw.", logContext);
            return false;
        }
    }
}
