/*
 * Builds ASCII DXF (R12) text from a plate drawing. The outer and inner contours, the holes, the
 * slots and the mark text are first written to a separate entity buffer, and the layer list grows
 * as they are added. After that come the HEADER section, with extents from the outer contour and
 * the text, and the LAYER table. The buffered entities are appended at the end. Every value is
 * written as a group-code/value pair, ending in CRLF, with invariant-culture numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TeklaMcpServer.Services
{
    /// <summary>Serialises a PlateDxfDrawing to ASCII DXF (AutoCAD R12).</summary>
    internal static class PlateDxfWriter
    {
        public const string OuterLayer = "CONTOUR_OUTER";
        public const string InnerLayer = "CONTOUR_INNER";
        public const string TextLayer = "MARK_TEXT";
        public const string SlotLayer = "SLOT";

        /// <summary>One layer per hole class (bolt diameter family), so a cutter can run a
        /// separate drill / tool setup per diameter.</summary>
        public static string HoleLayer(double diameter) =>
            "HOLE_" + Math.Round(diameter, 2).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// textHeight sets both the TEXT height and the spacing between mark lines.
        /// </summary>
        public static string Write(PlateDxfDrawing drawing, double textHeight = 5.0)
        {
            StringBuilder entities = new StringBuilder();
            // The outer layer is always declared with colour 7. Inner contours use 4 and hole or
            // slot layers use 2.
            List<(string Name, int Aci)> layers = new List<(string, int)>
            {
                (OuterLayer, 7)
            };
            if (drawing.Inner.Count > 0) layers.Add((InnerLayer, 4));

            Polyline(entities, OuterLayer, drawing.Outer);
            foreach (List<BulgeVertex> loop in drawing.Inner)
                Polyline(entities, InnerLayer, loop);

            foreach (DxfHole h in drawing.Holes)
            {
                // Any hole with a nonzero SlotExtra goes to the single slot layer, whatever its
                // diameter.
                bool slot = h.SlotExtra > 1e-6;
                string layer = slot ? SlotLayer : HoleLayer(h.Diameter);
                // This skips duplicate names, so the count written to the LAYER table matches its
                // entries.
                if (!layers.Any(l => l.Name == layer)) layers.Add((layer, 2));
                if (slot)
                {
                    Polyline(entities, layer, BulgePolyline.Obround(h.Centre, h.SlotAxis, h.Diameter, h.SlotExtra));
                }
                else
                {
                    // A CIRCLE takes a radius, so a 20 mm hole is written with 10.0.
                    Pairs(entities,
                        (0, "CIRCLE"), (8, layer),
                        (10, Num(h.Centre.X)), (20, Num(h.Centre.Y)), (30, "0.0"),
                        (40, Num(h.Diameter / 2)));
                }
            }

            (double xmin, double ymin, double xmax, double ymax) = BulgePolyline.Bounds(drawing.Outer);
            if (drawing.Text.Count > 0)
            {
                layers.Add((TextLayer, 7));
                double y = ymin;
                for (int i = 0; i < drawing.Text.Count; i++)
                {
                    // Each line sits 1.6 text heights below the previous one. With height 5, the
                    // lines go at ymin-8, ymin-16, and so on.
                    double ty = y - (i + 1) * textHeight * 1.6;
                    Pairs(entities,
                        (0, "TEXT"), (8, TextLayer),
                        (10, Num(xmin)), (20, Num(ty)), (30, "0.0"),
                        (40, Num(textHeight)), (1, Clean(drawing.Text[i])));
                    ymin = Math.Min(ymin, ty);
                }
                // Text is left-aligned at xmin, so only the lower extent grows. A further margin
                // of 0.6 text heights covers the last line.
                ymin -= textHeight * 0.6;
            }

            StringBuilder sb = new StringBuilder();
            // AC1009 marks the file as R12. The extents use the contour bounds, lowered to include
            // the text.
            Pairs(sb,
                (0, "SECTION"), (2, "HEADER"),
                (9, "$ACADVER"), (1, "AC1009"),
                (9, "$EXTMIN"), (10, Num(xmin)), (20, Num(ymin)), (30, "0.0"),
                (9, "$EXTMAX"), (10, Num(xmax)), (20, Num(ymax)), (30, "0.0"),
                (0, "ENDSEC"));
            Pairs(sb,
                (0, "SECTION"), (2, "TABLES"),
                (0, "TABLE"), (2, "LAYER"), (70, layers.Count.ToString(CultureInfo.InvariantCulture)));
            foreach ((string name, int aci) in layers)
            {
                Pairs(sb,
                    (0, "LAYER"), (2, name), (70, "0"),
                    (62, aci.ToString(CultureInfo.InvariantCulture)), (6, "CONTINUOUS"));
            }
            Pairs(sb, (0, "ENDTAB"), (0, "ENDSEC"));
            Pairs(sb, (0, "SECTION"), (2, "ENTITIES"));
            sb.Append(entities);
            Pairs(sb, (0, "ENDSEC"), (0, "EOF"));
            return sb.ToString();
        }

        /// <summary>
        /// Group 66=1 says vertices follow and 70=1 closes the loop. Group 42 (bulge) is omitted
        /// when it is zero, which gives a straight segment.
        /// </summary>
        private static void Polyline(StringBuilder sb, string layer, IReadOnlyList<BulgeVertex> loop)
        {
            Pairs(sb,
                (0, "POLYLINE"), (8, layer), (66, "1"),
                (10, "0.0"), (20, "0.0"), (30, "0.0"), (70, "1"));
            foreach (BulgeVertex v in loop)
            {
                Pairs(sb, (0, "VERTEX"), (8, layer), (10, Num(v.P.X)), (20, Num(v.P.Y)), (30, "0.0"));
                if (Math.Abs(v.Bulge) > 1e-12)
                    Pairs(sb, (42, v.Bulge.ToString("0.##########", CultureInfo.InvariantCulture)));
            }
            Pairs(sb, (0, "SEQEND"), (8, layer));
        }

        private static void Pairs(StringBuilder sb, params (int Code, string Value)[] pairs)
        {
            foreach ((int code, string value) in pairs)
                sb.Append(code.ToString(CultureInfo.InvariantCulture)).Append("\r\n").Append(value).Append("\r\n");
        }

        /// <summary>
        /// Values within 5e-7 of zero print as "0.0", so no "-0.0" appears. Other values keep at
        /// least one decimal, for example 3 becomes "3.0".
        /// </summary>
        private static string Num(double value) =>
            Math.Abs(value) < 5e-7 ? "0.0" : value.ToString("0.0#####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Control characters are removed because an embedded newline would break the code/value
        /// line structure.
        /// </summary>
        private static string Clean(string text) =>
            new string(text.Where(c => !char.IsControl(c)).ToArray());
    }
}
