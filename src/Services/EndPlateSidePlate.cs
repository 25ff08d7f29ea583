using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The WITH sidePlate solve, split out of EndPlateConnection: a side plate
    /// spanning ACROSS both column flange tips, the end plate bolted to it.
    /// Pure geometry, the checks and the spec validation live here.
    /// </summary>
    internal static class EndPlateSidePlate
    {
        /// <summary>The overhang past each column flange used in the suggested
        /// width when the weld needs less room.</summary>
        public const double DefaultOverhang = 10;
        /// <summary>The shortest piece a split stiffener or plate is kept at.</summary>
        public const double MinPiece = 20;

        /// <summary>The sidePlate keys the argument accepts.</summary>
        public const string Keys = "thickness, width, height, weldSize, stiffenerThickness, stiffenerWidth";

        public const string WebPlateWidthRefusal = "webPlateWidth is the width of an end plate BETWEEN the column flanges; with sidePlate the end plate sits outside them and is plateWidth wide. Leave out webPlateWidth.";
        public const string FlangeRefusal = "sidePlate is for a beam into the column WEB (a plate across the flange tips); this beam meets a column flange: build it without sidePlate.";

        /// <summary>
        /// The WITH sidePlate solve: builds the plan (geometry, problems,
        /// warnings and checks). The side plate spans across both column
        /// flange tips, centred on the column, top level with the end plate;
        /// web-line stiffeners are added when sidePlate.stiffenerThickness is
        /// given. The bolts pass between the flanges with their heads inside
        /// the column and the nuts on the end plate.
        /// </summary>
        public static SidePlatePlan Plan(
            string columnProfile, double h, double b, double tf, double tw,
            double lateral, double endTop, double endBottom,
            double plateWidth, double plateThickness,
            EndPlateSidePlateSpec spec,
            double boltSize, double hole, double gauge,
            IReadOnlyList<double> rows)
        {
            var ps = spec.Thickness;
            // The beam's assembly s runs from the beam centre, so the column centre sits at minus
            // the lateral offset.
            var cS = -lateral;                                   // column centre in assembly s

            // The side plate: its width across the column (default the column
            // depth plus MinPiece), its height down from the end plate's top
            // (default the end plate's depth).
            double pw = spec.Width ?? (h + MinPiece);
            double ph = spec.Height ?? (endTop - endBottom);
            double ptop = endTop, pbot = endTop - ph;
            // innerE runs from the column centre to a flange's inner face; halfW is the clear room
            // from the web face to the flange tips on one side.
            double innerE = h / 2 - tf, halfW = b / 2 - tw / 2;
            var stiffT = spec.StiffenerThickness;
            var tips = new List<SideStiffener>();
            if (stiffT > 0)
            {
                double stiffW = spec.StiffenerWidth ?? halfW;
                // A stiffener within 0.5 mm of the full half-width counts as reaching the tips.
                bool wide = stiffW >= halfW - 0.5;
                // The near stiffener starts at -halfW and runs toward the web by stiffW; the far
                // one mirrors it past the web's thickness.
                tips.Add(new SideStiffener(true, -halfW, -halfW + stiffW, ptop, pbot, wide));
                tips.Add(new SideStiffener(false, -halfW - tw, -halfW - tw - stiffW, ptop, pbot, wide));
            }

            // The bolts run through the side plate and the end plate; their
            // heads sit inside the column, their nuts on the end plate.
            var boltLength = Math.Ceiling((ps + plateThickness + 1.3 * boltSize) / 5 - 1e-9) * 5;
            var headHeight = Math.Round(0.65 * boltSize, 1);   // bolt head height
            var insertRoom = halfW;                            // web to side plate's inner face

            var plan = new SidePlatePlan
            {
                Seat = ps,
                TipPlate = new List<SidePoint>
                {
                    new SidePoint(ps / 2, ptop, cS - pw / 2),    // across both tips, top level
                    new SidePoint(ps / 2, ptop, cS + pw / 2),
                    new SidePoint(ps / 2, pbot, cS + pw / 2),
                    new SidePoint(ps / 2, pbot, cS - pw / 2),
                },
                TipTop = ptop, TipBottom = pbot, TipWidth = pw, TipHeight = ph,
                ColumnCentreS = cS,
                FlangeWelds = new List<IReadOnlyList<SidePoint>>
                {
                    new List<SidePoint> { new SidePoint(0, ptop, cS - (h / 2 - tf / 2)), new SidePoint(0, pbot, cS - (h / 2 - tf / 2)) },
                    new List<SidePoint> { new SidePoint(0, ptop, cS + (h / 2 - tf / 2)), new SidePoint(0, pbot, cS + (h / 2 - tf / 2)) },
                },
                Stiffeners = tips,
                BoltLength = boltLength,
                HeadHeight = headHeight,
                InsertRoom = insertRoom,
            };

            // The plate must reach at least to each flange tip; 1e-6 absorbs rounding so an exact
            // fit passes.
            if (pw / 2 < h / 2 - 1e-6)
                plan.Problems.Add(I($"the {pw:0.#} wide side plate does not reach across both flange tips of the {columnProfile} ({h:0.#} deep): give sidePlate.width {h + MinPiece:0.#} or more."));
            else if (pw / 2 - h / 2 < spec.WeldSize - 1e-6)
                plan.Warnings.Add(I($"The side plate stands out {pw / 2 - h / 2:0.#} mm past each column flange, less than the {spec.WeldSize:0.#} mm fillet weld on the flange's outer face needs; a wider plate (sidePlate.width {h + 2 * Math.Max(DefaultOverhang, spec.WeldSize):0.#}) gives it room."));

            // A 0.5 mm tolerance keeps rounding in the inputs from raising the warning.
            if (endTop > ptop + 0.5 || endBottom < pbot - 0.5)
                plan.Warnings.Add(I($"The end plate (from {endTop:0.#} to {endBottom:0.#} relative to the beam top) runs past the side plate (from {ptop:0.#} to {pbot:0.#})."));
            // The end plate is centred on the beam (s = 0) and the side plate on the column, so
            // both edges are compared in assembly s.
            if (-plateWidth / 2 < cS - pw / 2 - 0.5 || plateWidth / 2 > cS + pw / 2 + 0.5)
                plan.Warnings.Add(I($"The end plate ({plateWidth:0.#} wide) runs past the side plate ({pw:0.#} wide, centred on the column)."));

            // The bolts: each hole must stay inside the side plate and pass
            // between the column flanges, heads and washers included.
            double gauge0 = Math.Max(Math.Abs(-gauge / 2 - cS), Math.Abs(gauge / 2 - cS));
            var gaugeMinEdge = BoltEdgeDistance.Minimum(hole);
            var basis = BoltEdgeDistance.Basis(gaugeMinEdge, hole, boltSize);
            // How far a bolt head with its washer reaches from the bolt's axis.
            double nutReach = EndPlateColumnFace.WasherReach(boltSize);
            if (gauge0 + hole / 2 > pw / 2 + 1e-6)
                plan.Problems.Add(I($"boltGauge {gauge:0.#} puts a hole outside the {pw:0.#} wide side plate."));
            else if (pw / 2 - gauge0 < gaugeMinEdge)
            {
                // The width shortfall counts twice because the plate widens on both sides to give
                // one side the extra edge distance.
                var wider = BoltEdgeDistance.Mm(2 * BoltEdgeDistance.Shortfall(gaugeMinEdge, pw / 2 - gauge0));
                plan.Warnings.Add(BoltEdgeDistance.Message("The bolts", pw / 2 - gauge0, "the side plate's side edges", basis, $"widen the side plate (sidePlate.width) by {wider} or reduce boltGauge by {wider}"));
            }
            // A hole that crosses the flange's inner face blocks the bolt, which must pass between
            // the flanges.
            if (gauge0 + hole / 2 > innerE - 1e-6)
                plan.Problems.Add(I($"at gauge {gauge:0.#} a bolt hole ({gauge0:0.#} mm from the column centre) meets a {columnProfile} flange tip ({innerE:0.#} mm to its inner face): the bolts must pass the side plate between the flanges. Reduce boltGauge."));
            else if (gauge0 + nutReach > innerE + 1e-6)
                plan.Problems.Add(I($"at gauge {gauge:0.#} the bolt heads and washers inside the column ({gauge0:0.#} mm from the column centre, {nutReach:0.#} mm reach) run into a {columnProfile} flange ({innerE:0.#} mm to its inner face). Reduce boltGauge."));
            // The bolts sit at plus and minus gauge/2 around the web-line stiffener, so each
            // head's reach must clear half its thickness.
            if (stiffT > 0 && gauge / 2 - nutReach < stiffT / 2 + 1e-6)
                plan.Problems.Add(I($"at gauge {gauge:0.#} the bolt heads ({nutReach:0.#} mm reach from each bolt) run into the {spec.StiffenerThickness:0.#} mm web-line stiffener in the beam web's plane. Widen boltGauge or leave out sidePlate.stiffenerThickness."));

            foreach (var (yRow, k) in rows.Select((v, i) => (v, i)))
            {
                // The whole hole must lie inside the plate, so a row closer than half a hole to an
                // edge is a problem, not only a warning.
                if (yRow > ptop - hole / 2 || yRow < pbot + hole / 2)
                    plan.Problems.Add(I($"bolt row {k + 1} (at {yRow:0.#} relative to the beam top) is outside the side plate (from {ptop:0.#} to {pbot:0.#})."));
                else if (ptop - yRow < gaugeMinEdge
                    || yRow - pbot < gaugeMinEdge)
                {
                    // Only the closer edge is reported; on a tie it counts as the bottom edge.
                    var nearTop = ptop - yRow < yRow - pbot;
                    var d = nearTop ? ptop - yRow : yRow - pbot;
                    var extra = BoltEdgeDistance.Mm(BoltEdgeDistance.Shortfall(gaugeMinEdge, d));
                    plan.Warnings.Add(BoltEdgeDistance.Message(I($"Bolt row {k + 1}"), d, $"the side plate's {(nearTop ? "top" : "bottom")} edge", basis,
                        nearTop ? $"move the row down by {extra}" : $"move the row up by {extra} or make the side plate {extra} higher (sidePlate.height)"));
                }
            }

            // The head test: the bolt with its head must fit between the
            // column web and the side plate to be put in from inside.
            if (boltLength + headHeight > insertRoom + 1e-6)
                plan.Problems.Add(I($"a bolt about {boltLength:0} mm long (grip {ps + plateThickness:0.#}: side plate {ps:0.#} and end plate {plateThickness:0.#}) with its {headHeight:0.#} mm head does not fit the {insertRoom:0.#} mm between the {columnProfile} web and the side plate, so it cannot be put in from inside the column. Use thinner plates or a smaller bolt."));
            else
                plan.Checks.Add(I($"Bolt heads inside the column: a bolt about {boltLength:0} mm long with its {headHeight:0.#} mm head fits the {insertRoom:0.#} mm between the {columnProfile} web and the side plate (put in from inside); the nuts are on the end plate."));

            // Each near web-line stiffener must fit between the column web and
            // the flange tips.
            foreach (var sd in tips.Where(st => st.Near))
            {
                var stiffWidth = Math.Abs(sd.OuterEdge - sd.WebEdge);
                // Only the near stiffeners are checked; the far one has the same width.
                if (stiffWidth > halfW + 0.5)
                    plan.Problems.Add(I($"sidePlate.stiffenerWidth {stiffWidth:0.#} is more than the {halfW:0.#} mm from the {columnProfile} web to its flange tips: the stiffener would run into the side plate."));
            }

            plan.Checks.Add(I($"Side plate {ph:0.#} x {pw:0.#} x {ps:0.#} across the {columnProfile} flange tips, centred on the column, top level with the end plate's; shop-welded to both flange tips (fillet {spec.WeldSize:0.#} both sides). The end plate is bolted to it, its inner face {ps:0.#} mm out from the flange tips."));
            if (tips.Count > 0)
                plan.Checks.Add(I($"Web-line stiffeners {ph:0.#} x {Math.Abs(tips[0].OuterEdge - tips[0].WebEdge):0.#} x {spec.StiffenerThickness:0.#} in the beam web's plane, one each side of the column web, welded to the web (fillet {spec.StiffenerWeldSize:0.#}) and to a side plate where one is on that side."));
            return plan;
        }

        /// <summary>
        /// Splits the span from high down to low around the gaps (each gap as
        /// top, bottom): the pieces left, each as top, bottom, from the top
        /// down. A piece shorter than minPiece is dropped.
        /// </summary>
        public static List<(double, double)> SplitSpan(double high, double low, IEnumerable<(double, double)> gaps, double minPiece)
        {
            var pieces = new List<(double, double)>();
            double top = high;
            // Only gaps overlapping the span count, taken from the highest down; a gap that
            // overlaps an earlier one only lowers the running top.
            foreach (var (gapTop, gapBottom) in gaps.Where(g => g.Item1 > low && g.Item2 < high).OrderByDescending(g => g.Item1))
            {
                // A gap starting at or above the running top leaves no piece above it. Example:
                // span 100 to 0, gap (60, 40), minPiece 20 gives (100, 60) and (40, 0).
                if (gapTop < top && top - gapTop >= minPiece)
                    pieces.Add((top, Math.Max(gapTop, low)));
                top = Math.Min(top, gapBottom);
            }
            if (top - low >= minPiece)
                pieces.Add((top, low));
            return pieces;
        }

        /// <summary>
        /// The outlines of a column stiffener split around the gaps along its
        /// length (u from -halfLength to halfLength, w from w0 to w1). The
        /// corners at the stiffener's own ends take the snip at w0.
        /// </summary>
        public static List<IReadOnlyList<(double, double)>> ColumnStiffenerPieces(double halfLength, double w0, double w1, double snip, IEnumerable<(double, double)> gapsU, double minPiece)
        {
            var outlines = new List<IReadOnlyList<(double, double)>>();
            foreach (var (top, bottom) in SplitSpan(halfLength, -halfLength, gapsU, minPiece))
            {
                var outline = new List<(double, double)> { (bottom, w1), (top, w1) };
                // Only a piece that ends at the stiffener's own end gets the snipped corner; a
                // piece cut by a gap keeps a square corner.
                if (top >= halfLength - 1e-6)
                {
                    outline.Add((top, w0 + snip));
                    outline.Add((top - snip, w0));
                }
                else
                {
                    outline.Add((top, w0));
                }
                if (bottom <= -halfLength + 1e-6)
                {
                    outline.Add((bottom + snip, w0));
                    outline.Add((bottom, w0 + snip));
                }
                else
                {
                    outline.Add((bottom, w0));
                }
                outlines.Add(outline);
            }
            return outlines;
        }

        /// <summary>
        /// Translates the sidePlate argument into the spec: unknown keys and
        /// values outside their ranges are rejected, an omitted weld size takes
        /// the end plate's. Null when there is no sidePlate.
        /// </summary>
        public static EndPlateSidePlateSpec Validate(EndPlateSidePlateDto dto, double endPlateWeldSize, double stiffenerWeldSize)
        {
            if (dto == null) return null;
            ModelEditValidation.RejectUnknownKeys(dto.UnknownKeys, "sidePlate", Keys);
            Range(dto.Thickness, "sidePlate.thickness", 1, 100);
            if (dto.Width is { } pw) Range(pw, "sidePlate.width", 1, 3000);
            if (dto.Height is { } ph) Range(ph, "sidePlate.height", 1, 3000);
            if (dto.WeldSize is { } psw) Range(psw, "sidePlate.weldSize", 1, 30);
            // Zero means no stiffeners, so only a non-zero thickness is range-checked.
            if (dto.StiffenerThickness != 0) Range(dto.StiffenerThickness, "sidePlate.stiffenerThickness", 1, 50);
            if (dto.StiffenerWidth is { } sw)
            {
                // A width without a thickness would be dropped silently, so it is refused.
                if (dto.StiffenerThickness == 0)
                    throw new ModelEditValidationException("sidePlate.stiffenerWidth describes the web-line stiffeners; give sidePlate.stiffenerThickness too.");
                Range(sw, "sidePlate.stiffenerWidth", 1, 1000);
            }
            return new EndPlateSidePlateSpec(
                dto.Thickness, dto.Width, dto.Height, dto.WeldSize ?? endPlateWeldSize,
                dto.StiffenerThickness, dto.StiffenerWidth, stiffenerWeldSize);
        }

        /// <summary>Options for reading a saved sidePlate object: property
        /// names match case-insensitively.</summary>
        private static readonly JsonSerializerOptions SavedJson =
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Checks a saved argument set's sidePlate object: absent or null is
        /// fine; anything else must be an object that validates, and it must
        /// not come with webPlateWidth.
        /// </summary>
        public static void CheckSaved(System.Collections.Generic.IReadOnlyDictionary<string, System.Text.Json.JsonElement> arguments)
        {
            if (!arguments.TryGetValue("sidePlate", out var sp) || sp.ValueKind == JsonValueKind.Null) return;
            if (sp.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("sidePlate must be an object {thickness, width?, height?, weldSize?, stiffenerThickness?, stiffenerWidth?}.");
            EndPlateSidePlateDto dto;
            try
            {
                // Property names match case-insensitively, so a saved object in a different casing
                // reads the same.
                dto = JsonSerializer.Deserialize<EndPlateSidePlateDto>(sp.GetRawText(), SavedJson);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("sidePlate: " + e.Message);
            }
            // The weld sizes passed here only fill in omitted values; the
            // check does not use the spec.
            Validate(dto, 1, 1);
            // sidePlate and webPlateWidth exclude each other.
            if (arguments.ContainsKey("webPlateWidth"))
                throw new ArgumentException(WebPlateWidthRefusal);
        }

        /// <summary>
        /// Rejects a mm value that is not a finite number from min to max.
        /// </summary>
        private static void Range(double value, string name, double min, double max)
        {
            // NaN fails every comparison, so it has to be tested on its own to be rejected.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max)
                throw new ModelEditValidationException(I($"{name} must be {min:0.#} to {max:0.#} mm (got {value:0.###})."));
        }

        // Invariant rendering for rule messages: they travel through MCP and
        // JSON-RPC, where a comma-decimal host locale (sv-SE, de-DE) should not
        // leak into message text.
        private static string I(FormattableString text)
            => text.ToString(CultureInfo.InvariantCulture);
    }
}
