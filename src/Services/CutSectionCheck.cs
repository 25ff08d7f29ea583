using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// Whether a cut reached the cross-section of the thing it cuts, on a plane through the cutter's own centre.
///
/// The section of each target is taken before the cut and again after it, on the same plane, and the two are compared
/// by net area, number of holes and number of separate pieces. A change in area smaller than <see cref="AreaNoiseMm2"/>
/// counts as no change.
/// </summary>
sealed class CutSectionCheck
{
    /// <summary>
    /// Together with the per-call count, this bounds how long one call can spend on section checks;
    /// targets past either limit get a "not checked" line and no probe.
    /// </summary>
    public static readonly TimeSpan TimeBudget = TimeSpan.FromSeconds(60);
    public const int MaxChecksPerCall = 20;

    /// <summary>Less than this in mm2 is not an area change worth a word.</summary>
    private const double AreaNoiseMm2 = 0.5;

    private readonly Model model;
    private readonly string cutterGuid;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private int _started;
    private Vec3? _cutterCentre;
    private string? _cutterProblem;

    public CutSectionCheck(Model model, string cutterGuid)
    {
        this.model = model;
        this.cutterGuid = cutterGuid;
    }

    /// <summary>
    /// The section of one target's solid, before the cut, on a plane through the cutter's centre. Null carries the
    /// reason it could not be taken in <paramref name="notChecked"/>.
    /// </summary>
    public CutSectionProbe? Begin(string targetGuid, out CutSectionCheckDto? notChecked)
    {
        notChecked = null;
        // The count is checked before the clock, so a call with more than twenty targets reports
        // the count limit even when time is left.
        if (_started >= MaxChecksPerCall)
        {
            notChecked = NotChecked($"only the first {MaxChecksPerCall} targets of a call get a section check.");
            return null;
        }
        if (_clock.Elapsed >= TimeBudget)
        {
            notChecked = NotChecked($"the section checks' {TimeBudget.TotalSeconds:0} s budget for this call is spent.");
            return null;
        }
        // Counted before the probe runs, so a target whose probe throws or returns null still uses
        // up one of the twenty checks.
        _started++;
        try
        {
            CutSectionCheckDto? note = null;
            // The lambda can't assign the out parameter directly, so it writes to a local that is
            // copied out after Run returns.
            var probe = GlobalPlane.Run(model, () => BeginInGlobalPlane(targetGuid, out note));
            notChecked = note;
            return probe;
        }
        catch (Exception ex)
        {
            notChecked = NotChecked("the section before the cut threw: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Runs on the global plane, which is where the cutter's box and the target's solid agree on what coordinates mean.
    /// </summary>
    private CutSectionProbe? BeginInGlobalPlane(string targetGuid, out CutSectionCheckDto? notChecked)
    {
        notChecked = null;
        var centre = CutterCentre();
        if (centre == null)
        {
            notChecked = NotChecked(_cutterProblem ?? "the cutter's position could not be read.");
            return null;
        }
        // The target is resolved again by its guid, not passed in as an object, so the solid read
        // reflects the model as it is now.
        var target = ModelEditOperations.Resolve(model, targetGuid, out _) as Part;
        if (target == null)
        {
            notChecked = NotChecked("the target could not be re-resolved as a part.");
            return null;
        }
        var probe = Probe(target, centre.Value, out var whyNot);
        if (probe == null)
            notChecked = NotChecked(whyNot ?? "no section plane.");
        return probe;
    }

    /// <summary>
    /// The plane the cut's effect is read on, and why: parallel to a plate's faces, through the cutter's centre when
    /// that lies in the material and at mid-thickness otherwise; square to a beam's axis through the cutter's centre.
    /// </summary>
    public static CutSectionProbe? Probe(Part part, Vec3 cutterCentre, out string? whyNot)
    {
        whyNot = null;
        var solid = part.GetSolid(Solid.SolidCreationTypeEnum.HIGH_ACCURACY);
        if (solid == null || !solid.IsValid())
        { whyNot = "the target has no valid solid."; return null; }

        var plate = part as ContourPlate;
        var beam = part as Beam;
        SectionPlane plane; string why;
        if (plate != null)
        {
            var faces = PartSectionOperations.MeasurePlate(plate, solid);
            if (faces == null)
            { whyNot = "the plate's thickness could not be measured (no line along its normal hit the solid)."; return null; }
            // Through the cutter's centre when it lies between the faces, at mid-thickness otherwise.
            var offset = (cutterCentre - faces.OutlineOrigin).Dot(faces.OutlineNormal);
            // The 0.5 mm margin keeps a centre lying on a face from counting as inside. For faces
            // at 0 and 10, an offset of 0.3 falls back to mid-thickness.
            var between = offset > faces.From + 0.5 && offset < faces.To - 0.5;
            var atHeight = between ? offset : faces.MidOffset;
            // The plate's plane is measured from the outline origin along its normal, so atHeight
            // is a distance from that origin and not from the lower face.
            plane = SectionGeometry.PlaneFromNormal(faces.OutlineOrigin + faces.OutlineNormal * atHeight, faces.OutlineNormal);
            why = string.Format(CultureInfo.InvariantCulture,
                "plate section parallel to its faces, {0} ({1:0.0} of {2:0.0} mm thickness from the outline plane)",
                between ? "through the cutter's centre" : "at mid-thickness (the cutter's centre is outside the material)",
                atHeight - faces.From, faces.Thickness);
        }
        else if (beam != null)
        {
            var axis = SolidProbe.ToVec3(beam.GetCoordinateSystem().AxisX).Normalized();
            // A zero axis stays near zero length after Normalized(), so a length under 0.5 marks
            // an axis that could not be read.
            if (axis.Length < 0.5)
            { whyNot = "the beam's axis could not be read."; return null; }
            plane = SectionGeometry.PlaneFromNormal(cutterCentre, axis);
            why = "beam section square to its axis, through the cutter's centre";
        }
        else
        {
            whyNot = "the section check covers contour plates and beams/columns; the target is a " + part.GetType().Name + ".";
            return null;
        }

        var cut = PartSectionOperations.Cut(solid, plane);
        // Completeness is stored with the probe because Resection only compares areas when the
        // sections before and after the cut were both complete.
        return new CutSectionProbe(plane, why, CutVerification.Summarize(cut.Loops), cut.Complete);
    }

    /// <summary>
    /// The section of the re-resolved target, on the same plane as the probe. When no comparison can be made, the result
    /// carries the reason in its Unavailable text.
    /// </summary>
    public static SectionAreaChange Resection(Model model, string targetGuid, CutSectionProbe probe)
    {
        try
        {
            var target = ModelEditOperations.Resolve(model, targetGuid, out _) as Part;
            if (target == null)
                return new SectionAreaChange(null, null, "the target could not be read after the cut", null, null);
            var solid = target.GetSolid(Solid.SolidCreationTypeEnum.HIGH_ACCURACY);
            if (solid == null || !solid.IsValid())
                return new SectionAreaChange(null, null, "the target has no valid solid after the cut", null, null);
            var cut = PartSectionOperations.Cut(solid, probe.Plane);
            var after = CutVerification.Summarize(cut.Loops);
            // When a section is incomplete, After and the cut are still returned but both areas
            // stay null. Finish then reports the section without comparing it.
            if (!probe.BeforeComplete || !cut.Complete)
                return new SectionAreaChange(null, null, "a section was not confirmed complete " + (probe.BeforeComplete ? "after" : "before") + " the cut, so its area is not trusted" + cut.Warning, after, cut);
            return new SectionAreaChange(probe.Before.NetArea, after.NetArea, null, after, cut);
        }
        catch (Exception ex)
        {
            return new SectionAreaChange(null, null, "the section after the cut threw: " + ex.Message, null, null);
        }
    }

    /// <summary>
    /// Re-reads the target's section after its cut and compares it with the probe. <paramref name="notChecked"/> is the
    /// reason the probe could not be taken; it is returned unchanged when there is no probe.
    /// </summary>
    public CutSectionCheckDto? Finish(string targetGuid, CutSectionProbe? probe, CutSectionCheckDto? notChecked,
        out SectionAreaChange? change)
    {
        change = null;
        if (probe == null)
            return notChecked;

        SectionAreaChange result;
        try
        {
            result = GlobalPlane.Run(model, () => Resection(model, targetGuid, probe));
        }
        catch (Exception ex)
        {
            result = new SectionAreaChange(null, null, "the section after the cut threw: " + ex.Message, null, null);
        }
        change = result;

        // A null After means the target or its solid could not be read after the cut, so only the
        // section from before the cut is reported.
        if (result.After == null)
            return Report(probe, null, null, "not checked: " + result.Unavailable + ".");
        if (!result.Usable)
            return Report(probe, result.After, result.Cut, "not compared: " + result.Unavailable + ".");

        var before = probe.Before;
        var after = result.After;
        var deltaArea = after.NetArea - before.NetArea;
        string verdict;
        // The area change, hole count and piece count must all stay the same to call the section
        // unchanged. A cut that only splits a piece, or opens a hole of about the same area, is
        // still reported.
        if (Math.Abs(deltaArea) < AreaNoiseMm2 && before.Holes == after.Holes && before.Regions == after.Regions)
        {
            // Zero pieces on both sides means the plane misses the part entirely, which is a
            // different case from a plane that crosses the part but loses nothing.
            verdict = before.Regions == 0 && after.Regions == 0
                ? "the plane does not cut the part, before or after: the cutter's effect is not on this plane."
                : "the section is unchanged on this plane: the cut does not reach it, or it removed nothing here.";
        }
        else
        {
            verdict = string.Format(CultureInfo.InvariantCulture,
                "section area {0:0} -> {1:0} mm2 ({2:+0.0;-0.0} mm2), holes {3} -> {4}, separate pieces {5} -> {6}.",
                before.NetArea, after.NetArea, deltaArea, before.Holes, after.Holes, before.Regions, after.Regions);
        }
        return Report(probe, after, result.Cut, verdict);
    }

    private static CutSectionCheckDto Report(CutSectionProbe probe, SectionSummary? after, SectionCut? cut, string message)
    {
        var b = probe.Before;
        return new CutSectionCheckDto(
            probe.Description,
            Math.Round(b.NetArea, 1),
            after == null ? null : Math.Round(after.NetArea, 1),
            b.Holes, after?.Holes,
            b.Regions, after?.Regions,
            message + (cut != null && !cut.Complete ? cut.Warning : string.Empty));
    }

    private static CutSectionCheckDto NotChecked(string why) =>
        new CutSectionCheckDto("none", null, null, null, null, null, null, "not checked: " + why);

    /// <summary>Centre of the cutter's bounding box, cached. Read from the re-resolved cutter, which a prior edit in
    /// this call may have changed.</summary>
    private Vec3? CutterCentre()
    {
        // Success and failure are both cached, so the cutter is read at most once per instance. A
        // cutter that failed once is never read again in this call.
        if (_cutterCentre != null || _cutterProblem != null)
            return _cutterCentre;
        try
        {
            var cutter = ModelEditOperations.Resolve(model, cutterGuid, out var reason) as Part;
            if (cutter == null)
            { _cutterProblem = "the cutter could not be re-resolved as a part" + (string.IsNullOrEmpty(reason) ? "." : ": " + reason); return null; }
            var box = SolidProbe.BoxOf(cutter.GetSolid(Solid.SolidCreationTypeEnum.HIGH_ACCURACY));
            if (box == null)
            { _cutterProblem = "the cutter has no valid solid."; return null; }
            _cutterCentre = SolidProbe.ToVec3(box.Value.Centre);
            return _cutterCentre;
        }
        catch (Exception ex)
        {
            _cutterProblem = "reading the cutter threw: " + ex.Message;
            return null;
        }
    }
}
