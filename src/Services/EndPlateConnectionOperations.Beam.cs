using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Services;

/// <summary>
/// <see cref="EndPlateConnectionOperations"/>: the beam-side parts of a joint (the end plate, side
/// plate and bolt rows, a channel's end plate and the seat stiffener), and the haunch under a level beam.
/// </summary>
public static partial class EndPlateConnectionOperations
{
    /// <summary>
    /// One beam's joint: the end at the column, the face it meets (flange, web, or skew: refused), the
    /// joint frame (E1 level away from the column, E2 up the beam, or global up for a sloped beam, E3
    /// across), the origin on that face at the beam's top on its web line, then the side plate, the end
    /// plate and bolt rows, the channel and seat, the haunch and the column stiffener levels.
    /// </summary>
    private static JointPlan PlanJoint(MemberFrame column, MemberFrame beam, EndPlateConnectionSpec spec)
    {
        // The end nearer the column axis meets it; away runs from there into the beam.
        bool atStart = AxisDistance(column, beam.StartFace) <= AxisDistance(column, beam.EndFace);
        Vec3 away = atStart ? beam.Along : -beam.Along;
        bool sloped = SlopedEndPlate.IsSloped(away.Z);
        Vec3 e1, e2;
        if (sloped) (e1, e2) = LevelFrame(away);
        else { e1 = new Vec3(away.X, away.Y, 0).Normalized(); e2 = beam.Up; }
        Vec3 e3 = e1.Cross(e2).Normalized();
        EndPlateFace face = EndPlateColumnFace.Classify(e1.Dot(column.Up), e1.Dot(column.Side), Square);
        double hb = beam.Height ?? beam.MeasuredHeight, bb = beam.Width ?? beam.MeasuredWidth;
        double tfb = beam.FlangeThickness ?? 0, twb = beam.WebThickness ?? 0;
        bool sided = spec.SidePlate != null && face.Kind == EndPlateColumnFace.Web;
        // The plane the first plate bears on: the flange's outer face, the web face, or with a side
        // plate the flange tips; its distance out from the column axis.
        Vec3 normal = face.Kind == EndPlateColumnFace.Flange ? column.Up * face.Sign : column.Side * face.Sign;
        double reach = face.Kind == EndPlateColumnFace.Flange ? column.Height!.Value / 2
            : sided ? column.Width!.Value / 2 : column.WebThickness!.Value / 2;
        Vec3 web = beam.StartFace + beam.Side * beam.WebLineOffset;
        double along = beam.Along.Dot(normal);
        double t = Math.Abs(along) < 1e-9 ? 0 : (reach - (web - column.StartFace).Dot(normal)) / along;
        Vec3 atFace = web + beam.Along * t;
        // v = 0 is the beam's top measured in E2 at the plate (vertically for a sloped beam).
        double top = hb / 2 / Math.Max(Math.Abs(beam.Up.Dot(e2)), 1e-9);
        var j = new JointPlan(beam, atFace + e2 * top, e1, e2, e3)
        {
            Channel = beam.IsChannel ? beam.ChannelIn(e3) : null,
        };
        j.FaceKind = face.Kind;
        j.FaceSign = face.Sign;
        j.Face = EndPlateColumnFace.Name(face.Kind, face.Sign);
        j.Place = atFace;
        j.EndOffset = ((atStart ? beam.StartFace : beam.EndFace) - j.Origin).Dot(e1);
        if (face.Kind == EndPlateColumnFace.Skew)
        {
            j.Problems.Add($"the {beam.Profile} meets the column {column.Profile} neither square to a flange nor square to the web (skewed joint); not supported.");
            return j;
        }

        if (!sloped && Math.Abs(beam.Up.Z) < Square)
        {
            j.Problems.Add($"the {beam.Profile}'s web is not vertical (the beam is rotated about its axis); not supported.");
            return j;
        }

        if (spec.SidePlate != null && face.Kind == EndPlateColumnFace.Flange) j.Problems.Add(EndPlateSidePlate.FlangeRefusal);
        if (spec.SidePlate != null && spec.WebPlateWidth.HasValue) j.Problems.Add(EndPlateSidePlate.WebPlateWidthRefusal);
        if (j.Problems.Count > 0) return j;

        j.PlateWidth = j.OnWeb && !sided && spec.WebPlateWidth.HasValue ? spec.WebPlateWidth.Value : spec.PlateWidth;
        j.Warnings.Add(Invariant($"The {beam.Profile}'s {(atStart ? "start" : "end")} meets the {j.Face}; its end is now {j.EndOffset:0.#} mm from it (negative = past it); a fitting puts it {(sided ? spec.SidePlate!.Thickness : 0) + spec.PlateThickness:0.#} mm from it, against the end plate."));
        // The beam web's offset from the column centre, across the joint.
        double lateral = (web - column.StartFace).Dot(e3);
        SlopedEndPlatePlan? slopedPlan = sloped ? SlopedPlan(beam, away, e3, spec, sided) : null;
        if (slopedPlan != null)
        {
            j.Problems.AddRange(SlopedOnlyRefusals(beam, spec));
            j.Problems.AddRange(slopedPlan.Problems);
            j.Warnings.AddRange(slopedPlan.Warnings);
            j.Warnings.AddRange(slopedPlan.Checks);
        }

        double depth = slopedPlan?.VerticalDepth ?? hb;
        double flange = slopedPlan?.VerticalFlange ?? tfb;
        if (j.OnWeb && !sided)
        {
            double centre = (beam.StartFace - column.StartFace).Dot(e3);
            EndPlateColumnFace.WebFit fit = EndPlateColumnFace.CheckWebWithEdge(column.Profile, column.Height!.Value,
                column.FlangeThickness!.Value, column.RootRadius, lateral, j.PlateWidth, spec.WebPlateWidth.HasValue,
                beam.Profile, bb, spec.PlateThickness, spec.BoltGauge, spec.BoltSize,
                j.Channel != null ? Math.Abs(centre) + bb / 2 : null);
            j.Problems.AddRange(fit.Problems);
            j.Warnings.AddRange(fit.Notes);
        }
        else if (sided)
        {
            double hole = BoltEdgeDistance.Hole(spec.BoltSize, BoltSettings.Resolve(spec.BoltOptions, 2, 100).Tolerance);
            double haunch = spec.HaunchDepth > 0 ? spec.HaunchDepth : 0;
            j.Side = EndPlateSidePlate.Plan(column.Profile, column.Height!.Value, column.Width!.Value,
                column.FlangeThickness!.Value, column.WebThickness!.Value, lateral, spec.ExtensionAbove,
                -(depth + haunch + spec.ExtensionBelow), j.PlateWidth, spec.PlateThickness, spec.SidePlate!,
                spec.BoltSize, hole, spec.BoltGauge, spec.BoltRows.Select(r => spec.ExtensionAbove - r).ToList());
            j.Problems.AddRange(j.Side.Problems);
            j.Warnings.AddRange(j.Side.Warnings);
            j.Warnings.AddRange(j.Side.Checks);
        }

        PlanPlateAndBolts(j, column, spec, depth, flange, slopedPlan is { HasHaunch: true } ? slopedPlan.HaunchFlangeSpan : null);
        PlanChannelAndSeat(j, spec, hb);
        // The column stiffeners go level with the beam's flanges (the bottom one at the haunch flange
        // when there is a haunch, which the haunch adds).
        if (slopedPlan != null)
        {
            j.StiffenerLevels.Add(slopedPlan.StiffenerLevels[0]);
            if (!slopedPlan.HasHaunch) j.StiffenerLevels.Add(slopedPlan.StiffenerLevels[1]);
            PlanSlopedHaunch(j, slopedPlan, spec, bb, tfb, twb);
        }
        else
        {
            j.StiffenerLevels.Add(-tfb / 2);
            if (spec.HaunchDepth > 0 && spec.HaunchLength > 0 && j.Channel != null) j.Problems.Add(ChannelEndPlate.HaunchRefusal(beam.Profile));
            else if (spec.HaunchDepth > 0 && spec.HaunchLength > 0) PlanHaunch(j, spec, hb, bb, tfb, twb);
            else j.StiffenerLevels.Add(-hb + tfb / 2);
        }

        return j;
    }

    /// <summary>
    /// The channel end plate and its seat stiffener, or the seat stiffener under an I/H beam, with the
    /// welds that attach it.
    /// </summary>
    private static void PlanChannelAndSeat(JointPlan j, EndPlateConnectionSpec spec, double hb)
    {
        double hole = BoltEdgeDistance.Hole(spec.BoltSize, BoltSettings.Resolve(spec.BoltOptions, 2, 100).Tolerance);
        // This is the plate's bottom edge level below the joint origin: beam depth plus
        // extensionBelow, negative downward.
        double bottom = -(hb + spec.ExtensionBelow);
        SeatStiffenerPlan? seat;
        if (j.Channel is { } channel)
        {
            ChannelPlatePlan plan = ChannelEndPlate.Plan(channel, j.PlateWidth, spec.PlateThickness, j.Seat,
                spec.ExtensionAbove, spec.ExtensionBelow, spec.BoltGauge, spec.BoltRows, spec.BoltSize, hole,
                spec.SeatStiffener);
            j.Problems.AddRange(plan.Problems);
            j.Warnings.AddRange(plan.Checks);
            j.Warnings.AddRange(plan.Warnings);
            seat = plan.Seat;
        }
        else if (spec.SeatStiffener is { } seatSpec)
        {
            seat = ChannelEndPlate.SeatStiffener(seatSpec, j.Beam.Profile, hb, j.Seat + spec.PlateThickness, bottom);
            j.Problems.AddRange(seat.Problems);
            j.Warnings.AddRange(seat.Checks);
            j.Problems.AddRange(ChannelEndPlate.SeatBoltProblems(seat, j.Beam.Profile, spec.BoltGauge,
                spec.BoltRows.Select(r => spec.ExtensionAbove - r).ToList(), spec.BoltSize));
        }
        else
        {
            return;
        }

        // A channel plan without a seat stiffener, or no seatStiffener in the spec, adds no part.
        if (seat == null || spec.SeatStiffener is not { } stiffener)
        {
            return;
        }

        // The seat stiffener is welded to both the beam and the end plate.
        j.Parts.Add(new PlannedPart(
            "seat_stiffener", "PL" + MemberFrameOperations.Format(stiffener.Thickness), spec.PlateMaterial ?? j.Beam.Material,
            j.Beam.Class, "STIFFENER",
            seat.Outline.Select(p => j.G(p.A, p.V, p.S)).ToList()));
        j.Welds.Add(new PlannedWeld("beam", "seat_stiffener", stiffener.WeldSize));
        j.Welds.Add(new PlannedWeld("end_plate", "seat_stiffener", stiffener.WeldSize));
    }

    private static void PlanPlateAndBolts(JointPlan j, MemberFrame column, EndPlateConnectionSpec spec,
        double hb, double tfb, double? haunchFlangeSpan = null)
    {
        // Levels are measured up from the joint origin at the beam's top. eA is the plate top and
        // eB is its bottom. For example, extensionAbove 100, depth 300, no haunch and
        // extensionBelow 50 give eB = -350 and a height of 450.
        double tp = spec.PlateThickness;
        double haunch = spec.HaunchDepth > 0 ? spec.HaunchDepth : 0;
        double eA = spec.ExtensionAbove;
        double eB = -(hb + haunch + spec.ExtensionBelow);
        double height = eA - eB;
        // The 0.5 mm tolerance allows for rounding in a plateHeight read off a drawing.
        if (spec.PlateHeight.HasValue && Math.Abs(spec.PlateHeight.Value - height) > 0.5)
        {
            j.Problems.Add(Invariant(
                $"plateHeight {spec.PlateHeight.Value:0.#} does not match extensionAbove ",
                $"{spec.ExtensionAbove:0.#} + beam depth {hb:0.#} + haunchDepth {haunch:0.#} + extensionBelow ",
                $"{spec.ExtensionBelow:0.#} = {height:0.#}. Re-read the drawing."));
        }

        double plateHalf = j.PlateWidth / 2;

        // The spec field the plate's width comes from, for the advice below.
        string whichWidth = j.BoltsThroughWeb && spec.WebPlateWidth.HasValue ? "webPlateWidth" : "plateWidth";
        // The corners are on the plate's mid-plane, Seat + tp / 2 out from the origin, so a side
        // plate's thickness pushes the end plate off the column.
        j.Parts.Add(new PlannedPart(
            "end_plate", "PL" + MemberFrameOperations.Format(tp), spec.PlateMaterial ?? j.Beam.Material, j.Beam.Class, "END PLATE",
            [
                j.G(j.Seat + tp / 2, eA, -plateHalf), j.G(j.Seat + tp / 2, eA, plateHalf),
                j.G(j.Seat + tp / 2, eB, plateHalf), j.G(j.Seat + tp / 2, eB, -plateHalf)
            ]));
        j.Welds.Add(new PlannedWeld("beam", "end_plate", spec.EndPlateWeldSize));

        SidePlatePlan? side = j.Side;
        if (side != null)
        {
            j.Parts.Add(new PlannedPart(
                "side_plate", "PL" + MemberFrameOperations.Format(side.Seat), spec.PlateMaterial ?? column.Material, column.Class, "SIDE PLATE",
                side.TipPlate.Select(p => j.G(p.A, p.V, p.S)).ToList()));
            foreach (IReadOnlyList<SidePoint> weld in side.FlangeWelds)
            {
                j.Welds.Add(new PlannedWeld("column", "side_plate", spec.SidePlate!.WeldSize,
                    weld.Select(p => j.G(p.A, p.V, p.S)).ToList()));
            }
        }

        var bolt = BoltSettings.Resolve(spec.BoltOptions, 2, 100);
        double hole = BoltEdgeDistance.Hole(spec.BoltSize, bolt.Tolerance);
        double minimumEdge = BoltEdgeDistance.Minimum(hole);
        string edgeBasis = BoltEdgeDistance.Basis(minimumEdge, hole, spec.BoltSize);
        // For example, gauge 100 and hole 22 need a plate half-width of at least 61, so the holes
        // stay on the plate.
        if (spec.BoltGauge / 2 + hole / 2 > plateHalf)
        {
            j.Problems.Add(Invariant($"boltGauge {spec.BoltGauge:0.#} puts the holes outside the {j.PlateWidth:0.#} wide end plate."));
        }
        else if (plateHalf - spec.BoltGauge / 2 < minimumEdge)
        {
            string need = BoltEdgeDistance.Mm(2 * BoltEdgeDistance.Shortfall(minimumEdge, plateHalf - spec.BoltGauge / 2));
            j.Warnings.Add(BoltEdgeDistance.Message("The bolts", plateHalf - spec.BoltGauge / 2,
                "the end plate's side edges", edgeBasis,
                $"widen the plate ({whichWidth}) by {need} or reduce boltGauge by {need}"));
        }

        // This is the joint origin's offset across E3 from the column axis. On a flange it shifts
        // the bolt lines relative to the column web.
        double sideHalf = (j.Origin - column.StartFace).Dot(j.E3);
        if (!j.OnWeb)
        {
            // The bolts must land on the column flange, clear of its web and root radius.
            double outer = column.Width!.Value / 2;
            if (Math.Abs(sideHalf) + spec.BoltGauge / 2 + hole / 2 > outer)
            {
                j.Problems.Add(Invariant($"the outer bolts fall outside the column flange ({column.Width:0.#} wide)."));
            }

            // The nut must clear the web half-thickness plus the root radius by one bolt diameter.
            double reach = column.WebThickness!.Value / 2 + (column.RootRadius ?? 0);
            if (spec.BoltGauge / 2 - Math.Abs(sideHalf) < reach + spec.BoltSize)
            {
                j.Warnings.Add(Invariant($"At gauge {spec.BoltGauge:0.#} the nuts may clash with the column web and its root radius ({reach:0.#} mm from the web centre)."));
            }
        }

        // Each row is placed against the beam's flanges and, with a haunch, the haunch flange at the plate.
        bool hauncheHere = spec.HaunchDepth > 0 && spec.HaunchLength > 0;
        double flangeThickness = tfb;
        // The haunch flange's vertical span at the plate is tf divided by the cosine of the haunch
        // angle; without a haunch the divisor is 1.
        double sinHaunch = hauncheHere ? Math.Cos(Math.Atan2(spec.HaunchDepth, spec.HaunchLength)) : 1;
        // Level of the haunch flange's upper face at the plate; rows above it and below the beam
        // are in the haunch web zone.
        double haunchFlatLevel = -hb - haunch + (haunchFlangeSpan ?? flangeThickness / sinHaunch);
        for (int r = 0; r < spec.BoltRows.Count; r++)
        {
            double offset = spec.BoltRows[r];
            // The row's level relative to the beam top: positive above the beam, negative below
            // it.
            double centre = eA - offset;
            if (offset <= 0 || offset >= height)
            {
                j.Problems.Add(Invariant($"bolt row {r + 1} ({offset:0.#} from the plate top) is outside the {height:0.#} high end plate."));
            }
            else if (offset < minimumEdge || height - offset < minimumEdge)
            {
                bool nearTop = offset < height - offset;
                double near = nearTop ? offset : height - offset;
                string need = BoltEdgeDistance.Mm(BoltEdgeDistance.Shortfall(minimumEdge, near));
                j.Warnings.Add(BoltEdgeDistance.Message(Invariant($"bolt row {r + 1} ({offset:0.#} from the plate top)"), near,
                    $"the end plate's {(nearTop ? "top" : "bottom")} edge", edgeBasis,
                    nearTop
                        ? $"move the row down by {need} or extend the plate {need} further above (extensionAbove)"
                        : $"move the row up by {need} or extend the plate {need} further below (extensionBelow)"));
            }

            // Against the beam's flanges (their inner faces, the side the bolts sit on).
            string where;
            // The branches run top down: above the beam, top flange, between the flanges, bottom
            // flange, haunch web zone, haunch flange, below everything.
            if (centre > 0)
            {
                where = Invariant($"{centre:0.#} mm above the beam's top flange");
            }
            else if (centre >= -tfb)
            {
                where = "INSIDE the beam's top flange";
                j.Warnings.Add(Invariant(
                    $"Bolt row {r + 1} lines up with the beam's top flange; check the drawing (a dimension there is often measured from the flange's inner face)."));
            }
            else if (centre > -hb + tfb)
            {
                where = Invariant($"{-tfb - centre:0.#} mm below the top flange's inner face, {centre + hb - tfb:0.#} mm above the bottom flange's inner face");
            }
            else if (centre >= -hb)
            {
                where = "INSIDE the beam's bottom flange";
                j.Warnings.Add(Invariant($"Bolt row {r + 1} lines up with the beam's bottom flange; check the drawing."));
            }
            else if (hauncheHere && centre > haunchFlatLevel)
            {
                where = Invariant($"{-hb - centre:0.#} mm below the beam, {centre - haunchFlatLevel:0.#} mm above the haunch flange (at the plate)");
            }
            else if (hauncheHere && centre >= -hb - haunch)
            {
                where = "INSIDE the haunch flange (at the plate)";
                j.Warnings.Add(Invariant($"Bolt row {r + 1} lines up with the haunch flange; check the drawing."));
            }
            else
            {
                where = Invariant($"{-(hb + haunch) - centre:0.#} mm below the {(hauncheHere ? "haunch" : "beam")}'s bottom face");
            }

            j.Rows.Add(new PlannedBoltRowDto(r + 1, offset, Math.Round(centre, 1), where));
            // Each row gives two bolts at plus and minus half the gauge. CheckBoltPattern compares
            // these against the bolts Tekla places.
            j.ExpectedBolts.Add((centre, -spec.BoltGauge / 2));
            j.ExpectedBolts.Add((centre, spec.BoltGauge / 2));
        }
    }

    /// <summary>
    /// The haunch under a level beam: a triangular haunch web and a haunch flange strip, welded to the
    /// beam, to each other and to the end plate, and, when wanted, a pair of beam stiffeners between the
    /// beam's flanges at the haunch's far end.
    /// </summary>
    private static void PlanHaunch(JointPlan j, EndPlateConnectionSpec spec, double hb, double bb, double tfb, double twb)
    {
        double hTop = hb;
        double tp = j.Seat + spec.PlateThickness;
        double d = spec.HaunchDepth;
        double L = spec.HaunchLength;
        double tf = tfb;
        // For example, d 300 and L 1000 give an angle of atan(0.3), about 16.7 degrees, with cos
        // 0.958 and sin 0.287.
        double angle = Math.Atan2(d, L);
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        double tan = Math.Tan(angle);
        // The flange's vertical span is tf / cos, and at least 5 mm of haunch web must remain
        // above it.
        if (d <= tf / cos + 5)
        {
            j.Problems.Add(Invariant($"haunchDepth {d:0.#} is too small for a haunch flange {tf:0.#} thick."));
            return;
        }

        // Where the haunch web ends along the beam's underside, from the beam end.
        double x0 = tp + L - tf / sin;
        if (x0 <= tp + 5)
        {
            j.Problems.Add(Invariant($"haunchLength {L:0.#} is too short for a haunch {d:0.#} deep with a {tf:0.#} flange."));
            return;
        }

        // The haunch web, a right triangle in the beam's web plane against the plate and the beam's underside.
        j.Parts.Add(new PlannedPart("haunch_web", "PL" + MemberFrameOperations.Format(twb), spec.PlateMaterial ?? j.Beam.Material, j.Beam.Class, "HAUNCH",
            [j.G(tp, -hTop, 0), j.G(x0, -hTop, 0), j.G(tp, -hTop - d + tf / cos, 0)]));

        // The haunch flange, a strip the beam's flange width along the web's sloped edge.
        double indent = tf * tan;
        // The length along the sloped line from the plate to where the flange meets the beam
        // underside.
        double smallY = (d - tf * cos) / sin;
        (double x1, double y1) = Ify(indent);
        (double x2, double y2) = Ify(smallY);
        double half = bb / 2;
        j.Parts.Add(new PlannedPart("haunch_flange", "PL" + MemberFrameOperations.Format(tf), spec.PlateMaterial ?? j.Beam.Material, j.Beam.Class, "HAUNCH",
            [j.G(x1, y1, -half), j.G(x2, y2, -half), j.G(x2, y2, half), j.G(x1, y1, half)]));

        j.Welds.Add(new PlannedWeld("beam", "haunch_web", spec.HaunchWeldSize));
        j.Welds.Add(new PlannedWeld("haunch_web", "haunch_flange", spec.HaunchWeldSize));
        j.Welds.Add(new PlannedWeld("end_plate", "haunch_web", spec.HaunchWeldSize));
        j.Welds.Add(new PlannedWeld("end_plate", "haunch_flange", spec.HaunchWeldSize));
        // The column stiffener goes at the haunch flange's mid-thickness level at the plate.
        j.StiffenerLevels.Add(-hb - d + tf / (2 * cos));
        if (spec.BeamStiffenerThickness > 0)
        {
            // The snip is limited by the beam's outstand (bb - twb) / 2 and its clear web depth hb
            // - 2 tfb.
            double snip = SnipFor(spec, j.Beam, (bb - twb) / 2, hb - 2 * tfb);
            // Beam stiffeners stand at the haunch's far end, tp + L from the beam end.
            double at = tp + L;
            foreach (double sign in new[] { 1.0, -1.0 })
            {
                string role = sign > 0 ? "beam_stiffener_plus" : "beam_stiffener_minus";
                double webHalf = twb / 2;
                double flangeHalf = bb / 2;
                double top = -tfb;
                double bottom = -(hb - tfb);
                j.Parts.Add(new PlannedPart(
                    role, "PL" + MemberFrameOperations.Format(spec.BeamStiffenerThickness), spec.PlateMaterial ?? j.Beam.Material, j.Beam.Class, "STIFFENER",
                    [
                        j.G(at, top, sign * flangeHalf), j.G(at, bottom, sign * flangeHalf),
                        j.G(at, bottom, sign * (webHalf + snip)), j.G(at, bottom + snip, sign * webHalf),
                        j.G(at, top - snip, sign * webHalf), j.G(at, top, sign * (webHalf + snip))
                    ]));
                j.Welds.Add(new PlannedWeld("beam", role, spec.StiffenerWeldSize));
            }
        }

        // The point a distance s along the haunch flange's line, at the flange's mid-thickness.
        (double X, double Y) Ify(double s) =>
            (tp + s * cos - sin * tf / 2, -hb - d + s * sin + cos * tf / 2);
    }
}
