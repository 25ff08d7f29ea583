// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: the print settings and a plain printer that draws the sheet (view frames, the
// outlines of the objects and the texts of labels) into a PDF or a PNG file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    public enum DotPrintOutputType { PDF, Image, PNGFile, Printer }
    public enum DotPrintPaperSize { Automatic, A0, A1, A2, A3, A4, A5 }
    public enum DotPrintScalingType { Auto, Scale }
    public enum DotPrintColor { Color, BlackAndWhite, GrayScale }
    public enum DotPrintOrientationType { Auto, Landscape, Portrait }

    public class DPMPrinterAttributes
    {
        public DotPrintOutputType OutputType { get; set; } = DotPrintOutputType.PDF;
        public DotPrintPaperSize PaperSize { get; set; } = DotPrintPaperSize.Automatic;
        public DotPrintScalingType ScalingMethod { get; set; } = DotPrintScalingType.Scale;
        public double ScaleFactor { get; set; } = 1.0;
        public DotPrintColor ColorMode { get; set; } = DotPrintColor.Color;
        public DotPrintOrientationType Orientation { get; set; } = DotPrintOrientationType.Auto;
    }

    internal static class DrawingPrinter
    {
        private static readonly Dictionary<DotPrintPaperSize, (double W, double H)> Papers = new Dictionary<DotPrintPaperSize, (double, double)>
        {
            { DotPrintPaperSize.A0, (1189, 841) }, { DotPrintPaperSize.A1, (841, 594) }, { DotPrintPaperSize.A2, (594, 420) },
            { DotPrintPaperSize.A3, (420, 297) }, { DotPrintPaperSize.A4, (297, 210) }, { DotPrintPaperSize.A5, (210, 148) },
        };

        /// <summary>A polyline or a text on the sheet, in sheet millimetres.</summary>
        private sealed class Stroke
        {
            public List<Point> Points = new List<Point>();
            public string Text;
            public bool Closed;
        }

        internal static void Print(Drawing drawing, DPMPrinterAttributes attributes, string outputFile)
        {
            double sheetW = drawing.Layout.SheetSize.Width, sheetH = drawing.Layout.SheetSize.Height;
            double scale = attributes.ScaleFactor > 0 ? attributes.ScaleFactor : 1.0;
            double paperW = sheetW * scale, paperH = sheetH * scale;
            if (attributes.PaperSize != DotPrintPaperSize.Automatic && Papers.TryGetValue(attributes.PaperSize, out var paper))
            {
                bool portrait = attributes.Orientation == DotPrintOrientationType.Portrait;
                paperW = portrait ? paper.H : paper.W;
                paperH = portrait ? paper.W : paper.H;
                if (attributes.ScalingMethod == DotPrintScalingType.Auto) scale = Math.Min(paperW / sheetW, paperH / sheetH);
            }
            var strokes = Strokes(drawing).ToList();
            string folder = Path.GetDirectoryName(Path.GetFullPath(outputFile));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // Printer output is written to the named file as a PDF in this stub. The host sends it
            // to a printer.
            if (attributes.OutputType == DotPrintOutputType.PDF || attributes.OutputType == DotPrintOutputType.Printer)
                WritePdf(outputFile, strokes, paperW, paperH, scale);
            else if (attributes.OutputType == DotPrintOutputType.Image)
                // The image route writes each page beside the name given, as <name>-<page>-gdi.png; a sheet is one page.
                WritePng(Path.Combine(folder ?? string.Empty, Path.GetFileNameWithoutExtension(outputFile) + "-0-gdi" + Path.GetExtension(outputFile)),
                    strokes, paperW, paperH, scale, attributes.ColorMode == DotPrintColor.Color);
            else
                WritePng(outputFile, strokes, paperW, paperH, scale, attributes.ColorMode == DotPrintColor.Color);
        }

        private static IEnumerable<Stroke> Strokes(Drawing drawing)
        {
            var sheet = drawing.GetSheet();
            yield return Box(new Point(0, 0, 0), new Point(sheet.Width, sheet.Height, 0));
            foreach (var obj in sheet.AllDescendants())
            {
                if (obj.Hideable.IsHidden) continue;
                Func<Point, Point> toSheet = ToSheet(obj);
                if (obj is ViewBase view)
                {
                    var frame = view.GetAxisAlignedBoundingBox();
                    yield return Box(frame.MinPoint, frame.MaxPoint);
                    if (view is View named && !string.IsNullOrEmpty(named.Name))
                        yield return new Stroke { Text = named.Name, Points = { new Point(frame.MinPoint.X, frame.MinPoint.Y - 5, 0) } };
                    continue;
                }
                var outline = obj.Outline().Where(p => p != null).Select(toSheet).ToList();
                if (outline.Count == 0) continue;
                string label = obj is Text text ? text.TextString : obj is MarkBase mark ? mark.Label() : null;
                if (!string.IsNullOrEmpty(label))
                    yield return new Stroke { Text = label.Replace('\n', ' '), Points = { outline[0] } };
                else if (obj is ModelObject || obj is Rectangle)
                {
                    var box = RectangleBoundingBox.Around(outline);
                    yield return Box(box.MinPoint, box.MaxPoint);
                }
                else
                    foreach (var line in obj.Lines())
                        yield return new Stroke { Points = line.Where(p => p != null).Select(toSheet).ToList(), Closed = obj is ClosedGraphicObject };
            }
        }

        /// <summary>Maps an object's view coordinates onto the sheet: view origin plus point over scale.</summary>
        private static Func<Point, Point> ToSheet(DrawingObject obj)
        {
            var view = obj.OwnerView;
            if (view == null || view.IsSheet) return p => p;
            double s = view.PaperScale;
            return p => new Point(view.Origin.X + p.X / s, view.Origin.Y + p.Y / s, 0);
        }

        private static Stroke Box(Point min, Point max) => new Stroke
        {
            Closed = true,
            Points = { new Point(min.X, min.Y, 0), new Point(max.X, min.Y, 0), new Point(max.X, max.Y, 0), new Point(min.X, max.Y, 0) },
        };

        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        private static void WritePdf(string file, List<Stroke> strokes, double paperW, double paperH, double scale)
        {
            const double pt = 72.0 / 25.4;
            var content = new StringBuilder("0.2 w\n");
            foreach (var s in strokes)
            {
                var p = s.Points.Select(q => (X: q.X * scale * pt, Y: q.Y * scale * pt)).ToList();
                if (s.Text != null)
                {
                    string escaped = s.Text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                    content.Append("BT /F1 " + F(2.5 * scale * pt) + " Tf " + F(p[0].X) + " " + F(p[0].Y) + " Td (" + escaped + ") Tj ET\n");
                    continue;
                }
                content.Append(F(p[0].X) + " " + F(p[0].Y) + " m\n");
                foreach (var q in p.Skip(1)) content.Append(F(q.X) + " " + F(q.Y) + " l\n");
                content.Append(s.Closed ? "s\n" : "S\n");
            }
            string stream = content.ToString();
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(paperW * pt) + " " + F(paperH * pt) + "] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + Encoding.ASCII.GetByteCount(stream) + " >>\nstream\n" + stream + "endstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        private static void WritePng(string file, List<Stroke> strokes, double paperW, double paperH, double scale, bool colour)
        {
            const double pxPerMm = 2.0;
            int w = Math.Max(1, (int)Math.Ceiling(paperW * pxPerMm)), h = Math.Max(1, (int)Math.Ceiling(paperH * pxPerMm));
            using (var bitmap = new System.Drawing.Bitmap(w, h))
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
            using (var pen = new System.Drawing.Pen(colour ? System.Drawing.Color.DarkBlue : System.Drawing.Color.Black, 1f))
            using (var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, (float)(2.5 * scale * pxPerMm), System.Drawing.GraphicsUnit.Pixel))
            {
                g.Clear(System.Drawing.Color.White);
                System.Drawing.PointF P(Point p) => new System.Drawing.PointF((float)(p.X * scale * pxPerMm), (float)(h - p.Y * scale * pxPerMm));
                foreach (var s in strokes)
                {
                    if (s.Text != null) { g.DrawString(s.Text, font, System.Drawing.Brushes.Black, P(s.Points[0])); continue; }
                    var points = s.Points.Select(P).ToArray();
                    if (points.Length < 2) continue;
                    if (s.Closed) g.DrawPolygon(pen, points); else g.DrawLines(pen, points);
                }
                bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
