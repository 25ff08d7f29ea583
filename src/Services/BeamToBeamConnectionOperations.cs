using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;
using TeklaMcpServer.Structure;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;

namespace TeklaMcpServer.Services;

/// <summary>
/// The end plate joint between two beams that are not collinear: a secondary beam
/// that frames into the side of a primary beam at right angles to its web and stops
/// against it, bolted to a plate welded to the secondary's end.
///
/// Two geometries of the same joint are supported:
///  - seat = "web": the plate sits against the primary's web, between its flanges,
///    and is bolted to it.
///  - seat = "side-plate": a plate lying across the primary's flange tips, welded to
///    the primary; the end plate is bolted to it.
///
/// One call creates the fitting, every plate, the bolt group, and the welds. On any
/// failure everything already built is deleted again.
/// </summary>
public static class BeamToBeamConnectionOperations
{
    public const int MaxBoltRows = 20;

    public const string ConfirmRefusal =
        "Refused: dryRun=false needs confirm=true - the secondary is fitted (changed) and plates, bolts and welds created. Run with dryRun=true first and check the bolt rows with the user.";

    /// <summary>The kind of confirmation this tool asks for.</summary>
    public const string ConfirmKind = "buildBeamToBeam";

    /// <summary>Two directions whose dot product is at least this count as parallel.</summary>
    private const double Square = 0.9998;

    /// <summary>The largest vertical component of a member's axis that still counts as horizontal.</summary>
    private const double Level = 0.0175;

    /// <summary>The most the two beams' ends may be apart and still count as meeting. A real detail has them close; this only has to reject obvious mistakes.</summary>
    private const double MaxEndDistance = 50.0;

    /// <summary>Records the secondary's channel section, and checks a channel primary:
    /// the secondary must not come from its toe side, and no side plate may be asked for.
    /// True if the joint can go on.</summary>
    private static bool ChannelFrames(Plan j, double sidePlateThickness)
    {
        var p = j.Primary;
        var s = j.Secondary;

        // Channel is recorded for any channel secondary, even when the primary is an I/H section,
        // so the channel's end-plate plan is used later.
        if (s.IsChannel) j.Channel = s.ChannelIn(j.E3);
        if (!p.IsChannel) return true;
        // ToeSide picks the primary's toe direction along Side. A positive dot product means the
        // secondary arrives from the toe side, and that case is refused. ToeSide is expected to be
        // set whenever IsChannel holds.
        if (j.E1.Dot(p.Side * (double)p.ToeSide!.Value) > 0)
        {
            j.Problems.Add(ChannelEndPlate.ToeSideRefusal(p.Profile, s.Profile));
            return false;
        }
        // A channel primary takes its bolts through the back of its web, so asking for a side
        // plate across its flange tips is refused.
        if (sidePlateThickness > 0)
        {
            j.Problems.Add(ChannelEndPlate.WebBackSidePlateRefusal(p.Profile));
            return false;
        }
        j.WebBack = p.ChannelIn(j.E3);
        return true;
    }

    /// <summary>Plans a channel secondary's end plate, the seat stiffener and the
    /// channel primary's back bolts, whichever applies; called after the bolt rows
    /// are known.</summary>
    private static void PlanChannelAndSeat(Plan j, BeamToBeamConnectionSpec spec,
        double hs, double primaryTop, double hole)
    {
        // Bolt depths below the secondary's top.
        var depths = spec.BoltRows.Select(r => spec.ExtensionAbove - r).ToList();
        SeatStiffenerPlan? seat = null;
        if (j.Channel is { } ch)
        {
            var plan = ChannelEndPlate.Plan(ch, spec.PlateWidth, spec.PlateThickness,
                j.SeatThickness, spec.ExtensionAbove, spec.ExtensionBelow,
                spec.BoltGauge, spec.BoltRows, spec.BoltSize, hole, spec.SeatStiffener);
            j.Problems.AddRange(plan.Problems);
            j.Checks.AddRange(plan.Checks);
            j.Warnings.AddRange(plan.Warnings);
            seat = plan.Seat;
        }
        else if (spec.SeatStiffener is { } ss)
        {
            // I/H secondary: the stiffener sits against the end plate's outer face.
            seat = ChannelEndPlate.SeatStiffener(ss, j.Secondary.Profile, hs,
                j.SeatThickness + spec.PlateThickness, -(hs + spec.ExtensionBelow));
            j.Problems.AddRange(seat.Problems);
            j.Checks.AddRange(seat.Checks);
            j.Problems.AddRange(
                ChannelEndPlate.SeatBoltProblems(seat,
                    j.Secondary.Profile, spec.BoltGauge, depths, spec.BoltSize));
        }
        ChannelSection? back = j.WebBack;
        if (back is not null)
        {
            var (backProblems, backWarnings, backChecks) =
                ChannelEndPlate.WebBackBolts(back,
                    depths.Select(v => v - primaryTop).ToList(), spec.BoltSize, hole);
            j.Problems.AddRange(backProblems);
            j.Warnings.AddRange(backWarnings);
            j.Checks.AddRange(backChecks);
        }
        // A stiffener part and its welds are added only when one was both planned and requested.
        if (seat is null || spec.SeatStiffener is not { } stiff) return;
        j.Parts.Add(new PlannedPart(
            "seat_stiffener", "PL" + MemberFrameOperations.Format(stiff.Thickness),
            spec.PlateMaterial ?? j.Secondary.Material, j.Secondary.Class,
            "STIFFENER", seat.Outline.Select(q => j.G(q.A, q.V, q.S)).ToList()));
        j.Welds.Add(new PlannedWeld("secondary", "seat_stiffener", stiff.WeldSize));
        j.Welds.Add(new PlannedWeld("end_plate", "seat_stiffener", stiff.WeldSize));
    }

    public static BeamToBeamConnectionResultDto Build(Model model,
        BeamToBeamConnectionSpec spec, bool dryRun, bool confirm, bool commit,
        string? commitMessage, ILogger logger)
        => GlobalPlane.Run(model, () =>
        {
            var j = ResolveMembers(model, spec);
            PlanJoint(j, spec);
            // The 2 and 100 passed here match the two bolts per row and the 100 mm step of the
            // bolt group's second point used in Apply.
            j.Checks.Add(BoltSettings.Resolve(spec.BoltOptions, 2, 100).Describe(null));
            j.Checks.Add("Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's facePlanes gives its two faces.");

            // Plate sections and materials the catalogue does not have are refused.
            if (j.Problems.Count == 0)
            {
                // The catalogue is queried only for a plan with no problems so far, because an
                // earlier refusal already stops the call.
                var refusal = CatalogChecks.Refusal(CatalogChecks.Run(
                    j.Parts.Select(p => p.Profile), j.Parts.Select(p => p.Material)));
                if (refusal is not null) j.Problems.Add(refusal);
            }
            // Parts already in the space the joint would fill.
            if (j.Problems.Count == 0) CheckSite(model, j, spec);

            // The count covers each plate, plus the fitting and the bolt group (the 2), plus each
            // weld. The same total is reported for a dry run and for a real build.
            var planned = j.Parts.Count + 2 + j.Welds.Count;
            if (j.Problems.Count > 0)
                return Result(j,
                    ModelEditValidation.Summarize(1, 0, dryRun, commit, null, false), false, false,
                    "Refused: fix every item in problems and call again; nothing was changed.");

            var summary = string.Format(CultureInfo.InvariantCulture,
                "{0} plate(s), 1 bolt group ({1} row(s) x 2), 1 fitting and {2} weld(s)",
                j.Parts.Count, j.Rows.Count, j.Welds.Count);

            if (dryRun)
            {
                // The drawn plan uses the same numbers the build does, so it shows what would be built.
                var plannedGeometry = PlanGeometry(j, spec);
                var note = $"DRY RUN: {summary} planned. Check every bolt row's position against the drawing, then run again with dryRun=false and confirm=true.";
                IReadOnlyList<int>? previewGraphicIds = null;
                if (spec.Preview)
                {
                    var preview = ConnectionPreview.Draw(plannedGeometry, logger);
                    previewGraphicIds = preview.Ids;
                    j.Warnings.AddRange(preview.Failures.Select(f => "WARNING: preview: " + f));
                    note += ConnectionPreview.Describe(preview);
                }
                var dry = Result(j,
                    ModelEditValidation.Summarize(planned, planned, true, commit, null, true), true, false, note,
                    plannedGeometry, previewGraphicIds);
                // The sketch is attached only to a dry run, and only when it is asked for.
                return spec.Sketch ? dry with { SketchInput = SketchInputFor(j, spec) } : dry;
            }
            // Require is expected to throw when confirm is not given. It sits after the dry-run
            // return, so a dry run never needs confirmation.
            ConnectionBuildConfirm.Require(model, confirm, ConfirmKind,
                "Build beam-to-beam connection", ConfirmRefusal,
                "Build the end plate connection (PL" + MemberFrameOperations.Format(spec.PlateThickness) +
                    ", bolted to " + (j.SeatThickness > 0 ? "a side plate" : "the web") + ") of the " +
                    ConnectionBuildConfirm.Member(j.Secondary) + " into the " +
                    ConnectionBuildConfirm.Member(j.Primary),
                ConnectionBuildConfirm.EndOf(j.Secondary, j.End),
                "Creates " + summary + "; the secondary is fitted",
                1);

            // The check happens before any object is created, so there is nothing to roll back if
            // a macro is running.
            MacroGuard.ThrowIfMacroRunning();

            var created = new CreatedObjects();
            string? failure;
            // Exceptions are turned into a failure message so that the rollback below always runs.
            try { failure = Apply(model, j, spec, created, logger); }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "build beam to beam connection threw.");
                failure = "The build threw: " + ex.Message;
            }
            if (failure is not null)
            {
                // A half-made connection must not survive.
                var remaining = EndPlateConnectionOperations.Rollback(created, logger, "beam to beam connection");
                j.Problems.Add(failure);
                if (remaining > 0)
                {
                    j.Problems.Add(string.Format(CultureInfo.InvariantCulture,
                        "WARNING: {0} object(s) created before the failure could not be deleted; check the model.", remaining)
                        + (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join(", ", created.Untracked) + "." : string.Empty));
                }
                // rolledBack is true only when every created object was deleted again.
                return Result(j, EndPlateConnectionOperations.FailureSummary(planned, commit, remaining), false, remaining == 0,
                    "Failed; everything this call created was deleted again" + (remaining > 0 ? " except what is listed in problems." : "."));
            }
            // The commit happens only after a fully successful build, so a failed build is never
            // committed.
            var committed = ModelEditOperations.CommitIfRequested(model, false, commit, true,
                commitMessage, "build_beam_to_beam_connection", logger, out var commitError);
            return Result(j, ModelEditValidation.Summarize(planned, created.Count, false, commit, committed, true, commitError), true, false,
                string.Format(CultureInfo.InvariantCulture,
                    "Built: {0} object(s) created. Read the warnings (bolt positions and welds were checked in the model).",
                    created.Count)) with { WeldGuids = created.WeldGuidsOrNull };
        });

    // --- Resolving the members --------------------------------------------------

    /// <summary>Reads the two members by GUID ([primary] and [secondary]) or from the two
    /// selected beams. Either way the secondary's end must be at the other member, which
    /// also says which end is which.</summary>
    private static Plan ResolveMembers(Model model, BeamToBeamConnectionSpec spec)
    {
        MemberFrame primary, secondary;
        if (spec.Primary is not null && spec.Secondary is not null)
        {
            primary = Measure(model, spec.Primary, "primary");
            secondary = Measure(model, spec.Secondary, "secondary");
            if (primary.Id == secondary.Id)
                throw new ModelEditValidationException("primary and secondary are the same part.");
            // With both GUIDs given, the roles are fixed. The only thing to find is which end of
            // the secondary is at the primary.
            var (dp, de) = NearestEnd(secondary, primary);
            if (dp > MaxEndDistance)
                throw new ModelEditValidationException(Invariant(
                    $"Neither end of the secondary ({secondary.Profile}) is at the primary ({primary.Profile}): the nearest, its {de}, is {dp:0.#} mm away. Check which member is which (obdedor_describe_joint)."));
            return new Plan(primary, secondary, de);
        }

        var selected = new List<string>();
        var sel = new ModelObjectSelector().GetSelectedObjects();
        // The loop stops after three beams. Knowing that there are more than two is enough to
        // refuse.
        while (sel.MoveNext() && selected.Count < 3)
            if (sel.Current is Beam b) selected.Add(b.Identifier.GUID.ToString());
        if (selected.Count != 2)
            throw new ModelEditValidationException(
                $"Select exactly the two beams in Tekla ({selected.Count} beam(s) selected), or pass primary and secondary.");
        primary = Measure(model, selected[0], "selected beam " + selected[0]);
        secondary = Measure(model, selected[1], "selected beam " + selected[1]);
        // With a selection, the roles come from geometry. Whichever beam has an end nearer the
        // other beam's solid becomes the secondary, and a tie goes to the first selected beam as
        // secondary.
        var (d0, e0) = NearestEnd(primary, secondary);
        var (d1, e1) = NearestEnd(secondary, primary);
        Plan j;
        double dMin;
        if (d0 <= d1)
        {
            j = new Plan(secondary, primary, e0);
            dMin = d0;
        }
        else
        {
            j = new Plan(primary, secondary, e1);
            dMin = d1;
        }
        if (dMin > MaxEndDistance)
            throw new ModelEditValidationException(Invariant(
                $"Neither selected beam's end is at the other (nearest: {dMin:0.#} mm). Select the two beams that meet."));
        return j;
    }

    private static MemberFrame Measure(Model model, string guid, string role)
    {
        var obj = ModelEditOperations.Resolve(model, guid, out var resolveError)
                  ?? throw new ModelEditValidationException(role + ": " + resolveError);
        return MemberFrameOperations.Measure(model, obj, role);
    }

    /// <summary>The end of <paramref name="member"/> nearer <paramref name="other"/> and the distance to it.</summary>
    private static (double Distance, string End) NearestEnd(MemberFrame member, MemberFrame other)
    {
        // The distance is measured from each end face to the other member's solid box, not to its
        // axis. An end touching a flange therefore measures close to zero.
        var solid = SolidProbe.BoxOf(other.Part);
        if (solid is null) throw new ModelEditValidationException(other.Guid + " has no solid.");
        var o = solid.Value;
        var dStart = MemberFrameOperations.DistanceToBox(member.StartFace, o);
        var dEnd = MemberFrameOperations.DistanceToBox(member.EndFace, o);
        return dStart <= dEnd ? (dStart, "start") : (dEnd, "end");
    }

    // --- Planning the joint -----------------------------------------------------

    private static void PlanJoint(Plan j, BeamToBeamConnectionSpec spec)
    {
        var p = j.Primary;
        var s = j.Secondary;

        // Both members must be horizontal I/H sections or channels with vertical webs.
        foreach (var (m, role) in new[] { (p, "primary"), (s, "secondary") })
            if (!m.IsISection && !m.IsChannel)
                j.Problems.Add(m.IsChannelType
                    ? "The " + role + " (" + m.Profile + ") is a channel that cannot be used: " + m.MissingForChannel() + "."
                    : "The " + role + " (" + m.Profile + ") cannot be used: " + m.MissingForISection() + ". This tool supports I/H sections (IPE, HEA, UB, ...) and channels (UPN, UPE, PFC).");
            else if (Math.Abs(m.Along.Z) > Level)
                j.Problems.Add("The " + role + " (" + m.Profile + ") is sloped; this tool builds joints between horizontal beams only.");
            else if (m.Up.Z < Square)
                j.Problems.Add("The " + role + "'s web (" + m.Profile + ") is not vertical (the beam is rotated about its axis); not supported.");
        if (j.Problems.Count > 0) return;

        // E1 points out of the primary's face toward the secondary: the secondary's axis reversed
        // at the meeting end. At its end the axis runs toward the primary, so the minus sign turns
        // it around.
        j.E1 = -(j.End == "start" ? -s.Along : s.Along);
        j.E2 = s.Up;
        // E3 = E1 x E2 completes a right-handed frame. E2 is the secondary's Up, which PlanJoint
        // has already checked is vertical (Up.Z >= Square), so the cross product has unit length
        // and the normalisation only removes rounding error.
        j.E3 = j.E1.Cross(j.E2).Normalized();

        // The secondary must run along the primary's Side, square to its web. If |E1.Side| is
        // below Square, the joint is either end to end (E1 parallel to the primary's axis) or
        // skewed. Neither case is built.
        if (Math.Abs(j.E1.Dot(p.Side)) < Square)
        {
            j.Problems.Add(Math.Abs(j.E1.Dot(p.Along)) >= Square
                ? "The " + s.Profile + " meets the " + p.Profile + " end to end; this tool builds a beam framing into the SIDE of another."
                : "The " + s.Profile + " is not square to the " + p.Profile + "'s web (skewed joint); not supported.");
            return;
        }

        // --- The layout, in the joint's axes: E1 out of the primary's face, E2 up, E3 across.
        // The origin is on the face the plates sit against, level with the secondary's top.
        var hp = p.Height!.Value; var bp = p.Width!.Value; var tfp = p.FlangeThickness!.Value;
        // A missing root radius counts as 0. The other section values were already required by the
        // IsISection/IsChannel checks above.
        var twp = p.WebThickness!.Value; var rp = p.RootRadius ?? 0;
        var hs = s.Height!.Value; var bs = s.Width!.Value; var tfs = s.FlangeThickness!.Value;
        var tws = s.WebThickness!.Value; var rs = s.RootRadius ?? 0;
        var t = spec.PlateThickness;
        var tSide = spec.SidePlateThickness;
        var d = spec.BoltSize;
        j.SeatThickness = tSide;
        // Channel members: record their sections, or refuse.
        if (!ChannelFrames(j, tSide)) return;

        // The point on the secondary's web line level with the primary's web line.
        var pw = p.StartFace + p.Side * p.WebLineOffset;
        // This is the distance along the secondary's axis from its StartFace to the primary's web
        // line, measured along E1. E1 is parallel to Along, so Along.Dot(E1) is +1 or -1 and the
        // division never divides by zero.
        var dist = (pw - s.StartFace).Dot(j.E1) / s.Along.Dot(j.E1);
        var atWeb = s.StartFace + s.Along * dist + s.Side * s.WebLineOffset;
        // The face: the flange-tip plane with a side plate, else the web face.
        var face = tSide > 0 ? bp / 2 : twp / 2;
        // The origin is raised by hs/2 so that v = 0 is the secondary's top. This takes StartFace
        // to be at mid-depth on the web line. Every later level (bolt rows, plate edges) is
        // measured from this top.
        j.Origin = atWeb + j.E1 * face + j.E2 * (hs / 2);
        // vTop is the primary's top measured from the secondary's top: positive above, negative
        // below. vTop = 0 means the tops are flush.
        var vTop = (p.StartFace + p.Up * (hp / 2) - j.Origin).Dot(j.E2);
        var vBottom = vTop - hp;
        // clearTop and clearBottom bound the clear web between the primary's flanges. A bolt row
        // or an unstiffened end plate must stay inside them.
        var clearTop = vTop - tfp;
        var clearBottom = vBottom + tfp;
        // a is the joint's position along the primary from its start. PrimarySpan uses it to find
        // how far the primary runs on each side of the joint.
        var a = (atWeb - p.StartFace).Dot(p.Along);
        var endAt = (j.End == "start" ? s.StartFace : s.EndFace) - j.Origin;
        var extent = endAt.Dot(j.E1);

        j.Checks.Add(Invariant($"The {s.Profile}'s {StructureWording.EndPhrase(j.End)} frames into the side of the {p.Profile}, {a:0.#} mm along it from its start."));
        j.Checks.Add(Math.Abs(vTop) < 1
            ? Invariant($"Tops are flush (the {p.Profile}'s top is level with the {s.Profile}'s).")
            : Invariant($"The {p.Profile}'s top is {Math.Abs(vTop):0.#} mm {(vTop > 0 ? "above" : "below")} the {s.Profile}'s top."));
        j.Checks.Add(Invariant($"The {s.Profile}'s end is now {extent:0.#} mm from the {(tSide > 0 ? "primary's flange-tip plane" : "primary's web face")} (negative = past it); a fitting will put it {tSide + t:0.#} mm from that plane, against the end plate."));

        var pVTop = spec.ExtensionAbove;
        // The end plate runs from ExtensionAbove above the secondary's top down to ExtensionBelow
        // below its bottom. For example, hs = 300 with 20 above and 30 below gives a plate 350 mm
        // high.
        var pVBottom = -(hs + spec.ExtensionBelow);
        var pHeight = pVTop - pVBottom;
        // A plateHeight that disagrees with the height derived from the extensions by more than
        // 0.5 mm is refused. The two values describe the same plate, so a mismatch points to a
        // misread drawing.
        if (spec.PlateHeight is { } ph && Math.Abs(ph - pHeight) > 0.5)
            j.Problems.Add(string.Format(CultureInfo.InvariantCulture,
                "plateHeight {0:0.#} does not match extensionAbove {1:0.#} + {2} depth {3:0.#} + extensionBelow {4:0.#} = {5:0.#}. Re-read the drawing.",
                ph, spec.ExtensionAbove, s.Profile, hs, spec.ExtensionBelow, pHeight));
        var pHalf = spec.PlateWidth / 2;
        var material = spec.PlateMaterial;
        j.Parts.Add(new PlannedPart("end_plate", "PL" + MemberFrameOperations.Format(t), material ?? s.Material, s.Class, "END PLATE",
            new[] { j.G(tSide + t / 2, pVTop, -pHalf), j.G(tSide + t / 2, pVTop, pHalf), j.G(tSide + t / 2, pVBottom, pHalf), j.G(tSide + t / 2, pVBottom, -pHalf) }));
        j.Welds.Add(new PlannedWeld("secondary", "end_plate", spec.EndPlateWeldSize));
        if (spec.PlateWidth < bs - 0.5)
            j.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                "The end plate ({0:0.#} wide) is narrower than the {1}'s flanges ({2:0.#}); the flange-to-plate welds will not run the full flange width.",
                spec.PlateWidth, s.Profile, bs));

        var sideTop = vTop; var sideBottom = vTop;
        var sideHalf = 0.0;
        double sbLo = 0, sbHi = 0;
        var sideTrimmed = false;
        // Where the primary runs on either side of the joint.
        var (primaryFrom, primaryTo) = SidePlateAtPrimaryEnd.PrimarySpan(a, p.Length, p.Along.Dot(j.E3) >= 0 ? 1 : -1);
        // The hole is the bolt diameter plus the tolerance ([BoltSettings]).
        var hole = BoltEdgeDistance.Hole(d, BoltSettings.Resolve(spec.BoltOptions, 2, 100).Tolerance);
        var minEdge = BoltEdgeDistance.Minimum(hole);

        if (tSide > 0)
        {
            // A plate lying across the primary's flange tips, its top level with the primary's top.
            var sideHeight = spec.SidePlateHeight ?? hp;
            sideBottom = vTop - sideHeight;
            sideHalf = spec.SidePlateLength / 2;
            var sideBasis = BoltEdgeDistance.Basis(minEdge, hole, d);
            // Centred on the secondary's web, or trimmed where the primary ends.
            var sr = SidePlateAtPrimaryEnd.Plan(sideHalf, primaryFrom, primaryTo,
                spec.AtPrimaryEnd, p.Profile, s.Profile, spec.BoltGauge, hole, minEdge,
                sideBasis);
            var lo = sr.Lo; var hi = sr.Hi;
            sideTrimmed = sr.Trimmed;
            sbLo = lo; sbHi = hi;
            j.Problems.AddRange(sr.Problems);
            j.Warnings.AddRange(sr.Warnings);
            j.Parts.Add(new PlannedPart("side_plate", "PL" + MemberFrameOperations.Format(tSide), material ?? p.Material, p.Class, "SIDE PLATE",
                new[] { j.G(tSide / 2, sideTop, sbLo), j.G(tSide / 2, sideTop, sbHi), j.G(tSide / 2, sideBottom, sbHi), j.G(tSide / 2, sideBottom, sbLo) }));
            j.Welds.Add(new PlannedWeld("primary", "side_plate", spec.SidePlateWeldSize));
            j.Checks.Add(string.Format(CultureInfo.InvariantCulture,
                "Side plate {0:0.#} x {1:0.#} x {2:0.#} across the {3}'s flange tips, top level with its top, {4}; shop-welded to the {5}.",
                sideHeight, sbHi - sbLo, tSide, p.Profile,
                sideTrimmed ? "cut flush with its end" : "centred on the " + s.Profile + "'s web", p.Profile));
            j.Checks.AddRange(sr.Checks);
            if (sideHeight > hp + 0.5)
                j.Warnings.Add(Invariant($"The side plate ({sideHeight:0.#} high) runs {sideHeight - hp:0.#} mm below the {p.Profile} ({hp:0.#} deep)."));
            // These are warnings only: the end plate may overhang the side plate. The bolt rows
            // themselves are checked against the side plate's edges in PlanBolts.
            if (pVTop > sideTop + 0.5 || pVBottom < sideBottom - 0.5)
                j.Warnings.Add(Invariant($"The end plate (from {pVTop:0.#} to {pVBottom:0.#} relative to the {s.Profile}'s top) runs past the side plate (from {sideTop:0.#} to {sideBottom:0.#})."));
            if (spec.PlateWidth > sbHi - sbLo + 0.5)
                j.Warnings.Add(Invariant($"The end plate ({spec.PlateWidth:0.#} wide) is wider than the side plate ({sbHi - sbLo:0.#} long{(sideTrimmed ? " after the trim" : string.Empty)})."));
        }
        else
        {
            // No side plate: the bolts go through the primary's web.
            j.Problems.AddRange(SidePlateAtPrimaryEnd.WebBoltProblems(primaryFrom, primaryTo,
                spec.BoltGauge, hole, p.Profile, s.Profile));
            // This check is skipped for a channel primary; its back bolts are checked in
            // PlanChannelAndSeat instead.
            if (j.WebBack is null)
            {
                // The end plate must fit between the primary's flanges and root radii.
                if (pVTop > clearTop - rp + 0.5 || pVBottom < clearBottom + rp - 0.5)
                    j.Problems.Add(string.Format(CultureInfo.InvariantCulture,
                        "the end plate (from {0:0.#} to {1:0.#} relative to the {2}'s top) does not fit between the {3}'s flanges and root radii (from {4:0.#} to {5:0.#}). Use a side plate across the flange tips (sidePlateThickness), or a shorter plate.",
                        pVTop, pVBottom, s.Profile, p.Profile,
                        clearTop - rp, clearBottom + rp));
                // The secondary itself must fit between the primary's flanges.
                if (0 > clearTop + 0.5 || -hs < clearBottom - 0.5)
                    j.Problems.Add($"the {s.Profile} would clash with the {p.Profile}'s flanges on its way to the web and needs a cope, which this tool does not cut. Use a side plate across the flange tips (sidePlateThickness).");
            }
        }
        // When the side plate is trimmed at the primary's end, 0 is passed as its half length,
        // which makes PlanBolts skip the side-plate gauge checks. SidePlateAtPrimaryEnd.Plan has
        // already checked the trimmed plate.
        PlanBolts(j, spec, hs, bs, tfs, tws, rs, clearTop, clearBottom, rp, pVTop, pVBottom,
            sideTop, sideBottom, sideTrimmed ? 0 : sideHalf, pHalf, d);
        // Channel end plate, seat stiffener and channel back bolts, where they apply.
        PlanChannelAndSeat(j, spec, hs, vTop, hole);
    }

    /// <summary>Checks each bolt row against the end plate's edges, the side plate's edges and the
    /// primary's flanges, says where it falls in the secondary's section, and records the rows and
    /// the expected bolt positions. Levels are relative to the secondary's top.</summary>
    private static void PlanBolts(Plan j, BeamToBeamConnectionSpec spec, double hs, double bs, double tfs, double tws, double rs,
        double clearTop, double clearBottom, double rp, double vTop, double vBottom,
        double sideTop, double sideBottom, double sideHalf, double w, double d)
    {
        // The hole, its clear-to-edge limit, and what the limit is based on.
        var hole = BoltEdgeDistance.Hole(d, BoltSettings.Resolve(spec.BoltOptions, 2, 100).Tolerance);
        var minEdge = BoltEdgeDistance.Minimum(hole);
        var basis = BoltEdgeDistance.Basis(minEdge, hole, d);
        var gap = spec.BoltGauge / 2;
        // Only a side-plate joint has a side plate whose edges limit the bolts. "tightens" marks
        // that case.
        var tightens = j.SeatThickness > 0;
        var sec = j.Secondary.Profile;
        var pri = j.Primary.Profile;

        // The hole's outer edge is at gauge/2 + hole/2 across the centreline. Past the plate's
        // half width w it lies outside the plate. Within the plate but closer than minEdge, it
        // only warns.
        if (gap + hole / 2 > w)
            j.Problems.Add(string.Format(CultureInfo.InvariantCulture,
                "boltGauge {0:0.#} puts the holes outside the {1:0.#} wide end plate.", spec.BoltGauge, spec.PlateWidth));
        else if (w - gap < minEdge)
        {
            // The shortfall applies on each side, so the plate must be twice as wide. For example,
            // a shortfall of 3 mm gives 6 mm.
            var short_ = BoltEdgeDistance.Mm(2 * BoltEdgeDistance.Shortfall(minEdge, w - gap));
            j.Warnings.Add(BoltEdgeDistance.Message("The bolts", w - gap, "the end plate's side edges", basis,
                "widen the plate (plateWidth) by " + short_ + " or reduce boltGauge by " + short_));
        }

        if (tightens && sideHalf > 0)
        {
            if (gap + hole / 2 > sideHalf)
                j.Problems.Add(string.Format(CultureInfo.InvariantCulture,
                    "boltGauge {0:0.#} puts the holes outside the {1:0.#} long side plate.", spec.BoltGauge, spec.SidePlateLength));
            else if (sideHalf - gap < minEdge)
            {
                var short_ = BoltEdgeDistance.Mm(2 * BoltEdgeDistance.Shortfall(minEdge, sideHalf - gap));
                j.Warnings.Add(BoltEdgeDistance.Message("The bolts", sideHalf - gap, "the side plate's ends", basis,
                    "lengthen the side plate (sidePlateLength) by " + short_ + " or reduce boltGauge by " + short_));
            }
        }

        // The bolt heads and nuts sit between the secondary's flanges, beside its web.
        if (gap - tws / 2 - rs < 0.8 * d)
            j.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                "At gauge {0:0.#} the bolt heads/nuts between the {1}'s flanges come within {2:0.#} mm of its web root; check they fit.",
                spec.BoltGauge, sec, gap - tws / 2 - rs));

        // Without a side plate, the nut sits on the primary's web next to its flange, so the root
        // radius is added to the room it needs.
        var bnut = 0.8 * d + (tightens ? 0 : rp); // the room a nut needs from the primary's flange's inner face
        for (var i = 0; i < spec.BoltRows.Count; i++)
        {
            var depth = spec.BoltRows[i];
            // Rows are given from the end plate's top. vTop here is the end plate's top (pVTop),
            // so atPlate is the row's level relative to the secondary's top.
            var atPlate = vTop - depth;          // relative to the secondary's top
            var pheight = vTop - vBottom;        // the end plate's own height
            // A row at 0, at the plate height, or beyond it is refused. A row inside the plate but
            // nearer an edge than minEdge only warns.
            if (depth <= 0 || depth >= pheight)
                j.Problems.Add(string.Format(CultureInfo.InvariantCulture,
                    "bolt row {0} ({1:0.#} from the plate top) is outside the {2:0.#} high end plate.", i + 1, depth, pheight));
            else if (depth < minEdge || pheight - depth < minEdge)
            {
                // Only the nearer edge is reported. On a tie it counts as the bottom edge.
                var fromTop = depth < pheight - depth;
                var end = fromTop ? depth : pheight - depth;
                var short_ = BoltEdgeDistance.Mm(BoltEdgeDistance.Shortfall(minEdge, end));
                j.Warnings.Add(BoltEdgeDistance.Message(Row(i, depth), end, "the end plate's " + (fromTop ? "top" : "bottom") + " edge", basis,
                    (fromTop ? "move the row down by " + short_ : "move the row up by " + short_) + " or extend the plate " + short_ + " further " + (fromTop ? "above (extensionAbove)" : "below (extensionBelow)")));
            }
            if (tightens)
            {
                // With a side plate, the whole hole must lie on the side plate. Edge distance
                // short of minEdge is only a warning.
                if (atPlate > sideTop - hole / 2 || atPlate < sideBottom + hole / 2)
                {
                    j.Problems.Add(string.Format(CultureInfo.InvariantCulture,
                        "bolt row {0} ({1:0.#} from the end plate top) is outside the side plate (from {2:0.#} to {3:0.#} relative to the {4}'s top; the row is at {5:0.#}).",
                        i + 1, depth, sideTop, sideBottom, sec, atPlate));
                }
                else if (sideTop - atPlate < minEdge || atPlate - sideBottom < minEdge)
                {
                    var fromTop = sideTop - atPlate < atPlate - sideBottom;
                    var end = fromTop ? sideTop - atPlate : atPlate - sideBottom;
                    var short_ = BoltEdgeDistance.Mm(BoltEdgeDistance.Shortfall(minEdge, end));
                    j.Warnings.Add(BoltEdgeDistance.Message(Invariant($"Bolt row {i + 1} ({depth:0.#} from the end plate top)"), end, "the side plate's " + (fromTop ? "top" : "bottom") + " edge", basis,
                        fromTop ? "move the row down by " + short_ + " (the side plate's top is level with the " + pri + "'s top)"
                                : "move the row up by " + short_ + " or make the side plate " + short_ + " deeper (sidePlateHeight)"));
                }
            }
            // A bolt must clear the primary's flanges.
            if (atPlate > clearTop - hole / 2 || atPlate < clearBottom + hole / 2)
            {
                j.Problems.Add(string.Format(CultureInfo.InvariantCulture,
                    "bolt row {0} ({1:0.#} relative to the {2}'s top) is level with a flange of the {3} (clear between its flanges: {4:0.#} to {5:0.#}); the bolt cannot pass there. Re-read the drawing.",
                    i + 1, atPlate, sec, pri, clearTop, clearBottom));
            }
            else if (clearTop - atPlate < bnut || atPlate - clearBottom < bnut)
                j.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Bolt row {0} is {1:0.#} mm from a {2} flange's inner face; check the nut fits there.",
                    i + 1, Math.Min(clearTop - atPlate, atPlate - clearBottom), pri));

            // Where the row falls in the secondary's section.
            string where;
            if (atPlate > 0)
                where = Invariant($"{atPlate:0.#} mm above the {sec}'s top flange");
            else if (atPlate >= -tfs)
            {
                where = "INSIDE the " + sec + "'s top flange";
                j.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Bolt row {0} lines up with the {1}'s top flange; check the drawing (a dimension there is often measured from the flange's inner face).",
                    i + 1, sec));
            }
            else if (atPlate > -hs + tfs)
                where = Invariant($"{-tfs - atPlate:0.#} mm below the {sec}'s top flange inner face, {atPlate + hs - tfs:0.#} mm above its bottom flange inner face");
            else if (atPlate >= -hs)
            {
                where = "INSIDE the " + sec + "'s bottom flange";
                j.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Bolt row {0} lines up with the {1}'s bottom flange; check the drawing.", i + 1, sec));
            }
            else
                where = Invariant($"{-hs - atPlate:0.#} mm below the {sec}'s bottom face");
            // A row at flange level passes through that flange only when the hole overlaps the
            // flange width. At a wide gauge it passes beside the flange.
            if (atPlate <= 0 && atPlate >= -hs && gap - hole / 2 < bs / 2)
                if (atPlate >= -tfs || atPlate <= -hs + tfs)
                    where += " (the bolt would pass through that flange)";

            var dist = Math.Round(atPlate, 1);
            j.Rows.Add(new PlannedBoltRowDto(i + 1, depth, dist, where));
            // Each row gives two bolts, at -gap and +gap across E3. CheckBoltPattern and the
            // dry-run drawing use these (U, V) pairs.
            j.ExpectedBolts.Add((atPlate, -gap));
            j.ExpectedBolts.Add((atPlate, gap));
        }
        return;

        static string Row(int i, double depth)
            => Invariant($"Bolt row {i + 1} ({depth:0.#} from the plate top)");
    }

    /// <summary>What is already in the space the joint would fill: the same parts built
    /// before, other objects in a planned plate's space, a secondary already ending where
    /// the fitting would put it, and a side plate that would not touch the primary.</summary>
    private static void CheckSite(Model model, Plan j, BeamToBeamConnectionSpec spec)
    {
        // The two members are always excluded from the searches, since the joint touches them on
        // purpose.
        var made = new HashSet<int> { j.Primary.Id, j.Secondary.Id };
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var p in j.Parts)
        {
            var hit = ExistingEqualParts.Find(model, p.Points, p.Profile, p.Material, made);
            if (hit is not null) found[p.Role] = hit;
        }
        // This finds whether every planned plate already exists, identical, which means the joint
        // was built before. That case is always refused, whatever AllowExisting says.
        if (DuplicatePartTest.JointBuiltAlready(j.Parts.Select(p => p.Role).ToList(), found))
        {
            j.Problems.Add(ExistingConnectionSignal.Note(DuplicatePartTest.BuiltAlreadyLine(found), allowExisting: false));
            return;
        }

        foreach (var p in j.Parts)
        {
            var box = ConnectionSiteCheck.PlateBox(p.Points, ConnectionSiteCheck.Thickness(p.Profile));
            var (existing, same) = ExistingConnectionSignal.Split(ConnectionSiteCheck.Find(model, box, made));
            if (existing.Count > 0)
                (spec.AllowExisting ? j.Warnings : j.Problems).Add(ExistingConnectionSignal.Note(
                    "existing " + string.Join("; ", existing) + " already in the space of the planned " + p.Role.Replace('_', ' ') +
                    ": this joint looks connected already. Delete the old connection first" +
                    (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway."), spec.AllowExisting));
            if (same.Count > 0)
                (spec.AllowExisting ? j.Warnings : j.Problems).Add(ExistingConnectionSignal.MemberLine(same, p.Role.Replace('_', ' '), spec.AllowExisting));
        }

        // A secondary that already ends exactly where the fitting would put it
        // may have been connected before.
        var endFace = j.End == "start" ? j.Secondary.StartFace : j.Secondary.EndFace;
        var expected = j.SeatThickness + spec.PlateThickness;
        // The secondary's end is compared with where the fitting would put it, at tSide + t from
        // the face, with a 1 mm tolerance.
        if (Math.Abs((endFace - j.Origin).Dot(j.E1) - expected) < 1)
            j.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                "The {0} already ends {1:0.#} mm from the face, exactly where this connection fits it: it may have been connected before.",
                j.Secondary.Profile, expected));

        // The side plate is welded to the primary, so it must touch it.
        if (j.SeatThickness > 0)
        {
            var side = j.Parts.FirstOrDefault(p => p.Role == "side_plate");
            if (side is not null)
            {
                Solid? primarySolid;
                // If the solid cannot be read, it counts as missing, and the warning "nothing
                // within 1000 mm" follows.
                try { primarySolid = j.Primary.Part.GetSolid(); }
                catch { primarySolid = null; }
                var nearest = SolidProbe.NearestContact(ConnectionSiteCheck.PlateBox(side.Points, j.SeatThickness), primarySolid, 1000);
                // Contact within 2 mm counts as touching for the weld. 1000 mm is the furthest the
                // search looks.
                if (nearest is { } hit && hit.Distance <= 2)
                    j.Checks.Add("The planned side plate touches the " + j.Primary.Profile + " (checked against the model), so its weld has contact.");
                else
                    j.Warnings.Add(nearest is { } n
                        ? Invariant($"WARNING: the planned side plate would not touch the {j.Primary.Profile}: its nearest surface is {n.Distance:0.#} mm away on the plate's {n.Side} side. Check the joint before building.")
                        : "WARNING: the planned side plate would not touch the " + j.Primary.Profile + " (nothing within 1000 mm). Check the joint before building.");
            }
        }
    }

    /// <summary>Creates the fitting, the plates, the bolt group and the welds. Returns the failure, or
    /// null.</summary>
    private static string? Apply(Model model, Plan j, BeamToBeamConnectionSpec spec, CreatedObjects created, ILogger logger)
    {
        var t = spec.PlateThickness;
        var tSide = j.SeatThickness;

        // --- The fitting, on the plane square to the secondary at the end plate's outer face.
        var densA = j.G(tSide + t, 0, 0);

        var fitting = new Fitting
        {
            Father = j.Secondary.Part,
            Plane = new Plane
            {
                Origin = new Point(densA.X, densA.Y, densA.Z),
                AxisX = new Vector(j.E2.X, j.E2.Y, j.E2.Z),
                AxisY = new Vector(j.E3.X, j.E3.Y, j.E3.Z)
            }
        };
        // The fitting comes first: if it fails, nothing has been created yet. Each object is added
        // to created straight after Insert, so a later failure rolls it back.
        if (!fitting.Insert()) return "Tekla rejected the fitting on the secondary " + j.Secondary.Guid + ".";
        created.Add(fitting);
        j.FittingGuid = fitting.Identifier.GUID.ToString();
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "MUTATION beam to beam connection: fitting {Fitting} on {Beam}.", j.FittingGuid, j.Secondary.Guid);

        // --- The plates.
        foreach (var p in j.Parts)
        {
            var rib = PartFactory.Create("plate", p.Points.Select(pt => new PointDto(pt.X, pt.Y, pt.Z)).ToList());
            PartFactory.Apply(rib, p.Profile, p.Material, p.Class, p.Name, null, new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0), null);
            if (!rib.Insert()) return "Tekla rejected the " + p.Role + " plate.";
            created.Add(rib);
            p.Guid = rib.Identifier.GUID.ToString();
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "MUTATION beam to beam connection: {Role} {Guid}.", p.Role, p.Guid);
        }

        // Role names are also the keys for welds, so a planned part whose role matches "primary"
        // or "secondary" would be overwritten here. Parts use end_plate, side_plate and
        // seat_stiffener.
        var guidFor = j.Parts.ToDictionary(p => p.Role, p => p.Guid);
        guidFor["primary"] = j.Primary.Guid;
        guidFor["secondary"] = j.Secondary.Guid;

        // --- The bolt group, through the end plate and the side plate (or the primary's web).
        // Its two points lie at the top row on the plate's mid-plane, the second 100 mm below
        // the first; the rows follow at their spacings.
        var firstOffsetU = spec.ExtensionAbove - spec.BoltRows[0];
        var workPoint = j.G(tSide + t / 2, firstOffsetU, 0);
        // The second point is 100 mm below the first, which puts the group's x direction down E2.
        // That matches the 100 passed to BoltSettings.Resolve.
        var firstBolt = j.G(tSide + t / 2, firstOffsetU - 100, 0);
        // Spacings are the differences between consecutive depths. For example, rows 50, 120, 200
        // give spacings 70 and 80. A single row gives one spacing of 0. BoltRows is expected to be
        // non-empty here.
        var rowSpacings = spec.BoltRows.Count == 1
            ? new List<double> { 0 }
            : spec.BoltRows.Skip(1).Select((r, i) => r - spec.BoltRows[i]).ToList();
        var bolt = BoltSettings.Resolve(spec.BoltOptions, 2, 100);
        var target = guidFor["end_plate"];
        // With a side plate, the end plate bolts through it. Without one, it bolts through the
        // primary's web.
        var through = tSide > 0 ? guidFor["side_plate"] : j.Primary.Guid;
        var second = new string[0];
        var firstAxis = new LocationDto(workPoint.X, workPoint.Y, workPoint.Z, null, null);
        var firstPoint = new LocationDto(firstBolt.X, firstBolt.Y, firstBolt.Z, null, null);
        var bspec = new BoltSpec(
            PartToBeBolted: target,
            through,
            OtherParts: second,
            FirstPoint: firstAxis,
            SecondPoint: firstPoint,
            Standard: spec.BoltStandard,
            Size: spec.BoltSize,
            SpacingX: rowSpacings,
            SpacingY: new[] { spec.BoltGauge },
            BoltType: spec.BoltType,
            Tolerance: bolt.Tolerance,
            CutLength: bolt.CutLength,
            ExtraLength: bolt.ExtraLength,
            Bolt: true,
            Nut1: bolt.Nut1,
            Nut2: bolt.Nut2,
            Washer1: bolt.Washer1,
            Washer2: bolt.Washer2,
            Washer3: bolt.Washer3,
            Position: new PartPositionDto("MIDDLE", 0, "FRONT", 0, "MIDDLE", 0),
            BoltDirection: j.E1.ToVector(),
            ThreadInMaterial: bolt.ThreadInMaterial,
            RowsFromFirstPoint: false);
        var bolts = DetailOperations.CreateBoltGroup(model, bspec, false, false, "", logger);
        if (!bolts.Success || bolts.Guid is null)
            return "Bolt group failed: " + bolts.Message;
        // The group is tracked by GUID, so a rollback also deletes it.
        EndPlateConnectionOperations.TrackByGuid(model, bolts.Guid, bolts.Id, created);
        j.BoltGroupGuid = bolts.Guid;
        j.Warnings.AddRange((bolts.Checks ?? System.Array.Empty<string>()).Where(c => c.StartsWith("WARNING", System.StringComparison.Ordinal)));

        // Reads the bolts back and compares them with the planned positions; it warns
        // instead of failing.
        EndPlateConnectionOperations.CheckBoltPattern(model, bolts.Guid, j.Origin, j.E2, j.E3,
            j.ExpectedBolts, j.Warnings);

        // --- The welds.
        foreach (var w in j.Welds)
        {
            // A weld failure returns immediately, and the caller rolls back everything created so
            // far.
            var err = EndPlateConnectionOperations.Weld(model, guidFor[w.MainRole], guidFor[w.SecondaryRole], w.Size, w.MainRole + " to " + w.SecondaryRole, j.Warnings, created, logger);
            if (err is not null) return err;
        }
        return null;
    }

    /// <summary>The plate outlines and bolts this joint would build, from the same points
    /// <see cref="Apply"/> uses. Used to draw the dry run.</summary>
    private static PlannedConnectionGeometry PlanGeometry(Plan j, BeamToBeamConnectionSpec spec)
    {
        var plates = j.Parts
            .Select(p => PlannedGeometryBuilder.Plate(p.Role, p.Points, ConnectionSiteCheck.Thickness(p.Profile)))
            .ToList();
        var t = spec.PlateThickness;
        var groups = new List<PlannedBoltGroup>
        {
            PlannedGeometryBuilder.Bolts("bolts",
                j.ExpectedBolts.Select(b => j.G(j.SeatThickness + t / 2, b.U, b.V)), spec.BoltSize)
        };
        return new PlannedConnectionGeometry(plates, groups);
    }

    /// <summary>The input for the dry run's sketch: both members, the secondary placed against
    /// the end plate, in the joint's frame.</summary>
    private static ConnectionSketchInput SketchInputFor(Plan j, BeamToBeamConnectionSpec spec)
    {
        var atCheek = j.Origin + j.E1 * (j.SeatThickness + spec.PlateThickness);
        var up = j.E2;
        // The secondary's centre is drawn half its depth below the plate top, moved back to its
        // section centre from the web line. The measured height is used when no catalogue height
        // exists.
        var center = atCheek - up * ((j.Secondary.Height ?? j.Secondary.MeasuredHeight) / 2) - j.Secondary.Side * j.Secondary.WebLineOffset;
        var members = new List<ConnectionSketchMember>
        {
            ConnectionSketchInputs.Member(j.Primary, "primary", null, "I"),
            ConnectionSketchInputs.Member(j.Secondary, "secondary", center, "I"),
        };
        var caption = "Beam-to-beam connection: " + ConnectionSketchInputs.Name("secondary", j.Secondary) + " into " + ConnectionSketchInputs.Name("primary", j.Primary) + (j.SeatThickness > 0 ? ", side plate on the flange tips" : ", bolted to the web");
        return new ConnectionSketchInput(members, ConnectionSketchInputs.Frame(j.Origin, j.E1, j.E2, j.E3), caption)
        {
            Layout = "endPlate",
            Caption = "Planned beam-to-beam connection (dry run): side elevation, section A-A at the end plate, plan",
        };
    }

    private static BeamToBeamConnectionResultDto Result(Plan j, EditSummaryDto summary, bool success, bool rolledBack, string message,
        PlannedConnectionGeometry? plannedGeometry = null, IReadOnlyList<int>? previewGraphicIds = null)
        => new(summary, success, j.Primary.Guid, j.Primary.Profile,
            j.Secondary.Guid, j.Secondary.Profile, j.End, j.Seat,
            j.Parts.Select(p => new PlannedConnectionPartDto(p.Role, p.Profile, p.Material,
                p.Points.Select(v => v.ToPoint()).ToList(), p.Guid,
                PlateFacePlanes.Describe(p.Points, ConnectionSiteCheck.Thickness(p.Profile)))).ToList(),
            j.Rows, j.BoltGroupGuid, j.FittingGuid, j.Checks, j.Warnings, j.Problems,
            rolledBack, message, PlannedGeometry: plannedGeometry, PreviewGraphicIds: previewGraphicIds);

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    /// <summary>The joint as planned: the members, the joint's frame, and the parts, welds
    /// and bolts that <see cref="Apply"/> builds from it.</summary>
    private sealed class Plan
    {
        public Plan(MemberFrame primary, MemberFrame secondary, string end)
        {
            Primary = primary;
            Secondary = secondary;
            End = end;
            Parts = new List<PlannedPart>();
            Welds = new List<PlannedWeld>();
            Rows = new List<PlannedBoltRowDto>();
            ExpectedBolts = new List<(double U, double V)>();
            Checks = new List<string>();
            Warnings = new List<string>();
            Problems = new List<string>();
        }

        public MemberFrame Primary { get; }
        public MemberFrame Secondary { get; }
        public string End { get; }

        public Vec3 Origin { get; set; }
        public Vec3 E1 { get; set; }
        public Vec3 E2 { get; set; }
        public Vec3 E3 { get; set; }
        public double SeatThickness { get; set; }
        /// <summary>The secondary's channel (null for an I/H secondary).</summary>
        public ChannelSection? Channel { get; set; }
        /// <summary>The primary's channel face (null for an I/H primary).</summary>
        public ChannelSection? WebBack { get; set; }
        public List<PlannedPart> Parts { get; }
        public List<PlannedWeld> Welds { get; }
        public List<PlannedBoltRowDto> Rows { get; }
        public List<(double U, double V)> ExpectedBolts { get; }
        public List<string> Checks { get; }
        public List<string> Warnings { get; }
        public List<string> Problems { get; }

        public string? FittingGuid { get; set; }
        public string? BoltGroupGuid { get; set; }

        /// <summary>"web" for a direct bolt to the primary's web, "side-plate" for a plate across its
        /// flange tips.</summary>
        public string Seat => SeatThickness > 0 ? "side-plate" : "web";

        /// <summary>The point <paramref name="a"/> along E1 (out of the face), <paramref name="v"/>
        /// along E2 (up) and <paramref name="s"/> along E3 (across) from the origin.</summary>
        public Vec3 G(double a, double v, double s) => Origin + E1 * a + E2 * v + E3 * s;
    }

    /// <param name="Role">end_plate, side_plate or seat_stiffener.</param>
    private sealed record PlannedPart(string Role, string Profile, string Material, string Class, string Name, IReadOnlyList<Vec3> Points)
    {
        public string? Guid { get; set; }
    };

    private sealed record PlannedWeld(string MainRole, string SecondaryRole, double Size);
}
