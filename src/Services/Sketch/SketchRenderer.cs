using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.Sketch
{
    /// <summary>
    /// The rendering half of the sketch tool, free of Tekla types so it can be
    /// tested as plain data: a <see cref="SketchScene"/> (what to draw), a
    /// <see cref="SketchView"/> (how to project it) and <see cref="SketchOptions"/>
    /// -> a PNG and its legend.
    /// </summary>
    public static class SketchRenderer
    {
        public const int MinWidthPx = 300;
        public const int MaxWidthPx = 1600;

        /// <summary>The frame margin of a section's fit: a fixed 300 mm floor plus three quarters of the largest projected extent of the parts the section keeps.</summary>
        public const double SectionFrameMinMargin = 300d;
        public const double SectionFrameMarginFactor = 0.75d;

        /// <summary>
        /// A part a section shows lengthwise keeps a window of this factor times its
        /// extent, and at least this many millimetres, outside the cut plane.
        /// </summary>
        public const double SectionLengthwiseDepthFactor = 4d;
        public const double SectionLengthwiseMinWindow = 1000d;

        public const string OutsideFrameReason = "outside the section frame";

        /// <summary>Render <paramref name="scene"/> projected through <paramref name="view"/>; the PNG and its legend are returned.</summary>
        public static SketchImage Render(SketchScene scene, SketchView view, SketchOptions options = null)
        {
            var stopwatch = Stopwatch.StartNew();
            options = options ?? new SketchOptions();
            var job = new SketchJob(scene, view, options);
            job.Prepare();

            // The width is clamped to 300..1600 px here too, so callers that skip validation still
            // get a bounded bitmap.
            var width = Math.Max(MinWidthPx, Math.Min(MaxWidthPx, options.WidthPx));
            // The height limit is clamped to 200..1600 px.
            var maxHeight = Math.Max(200, Math.Min(MaxWidthPx, options.MaxHeightPx));
            // A positive fixed scale wins over fitting; zero, negative or null falls back to
            // fitting the parts into the width and height.
            var scale = options.PxPerMm is double fixedScale && fixedScale > 0
                ? fixedScale
                : job.FitScale(width, maxHeight);
            // The width is only forced when the scale was fitted; with a fixed scale the picture
            // is sized to the content.
            var (pictureWidth, pictureHeight) = job.Size(scale, options.PxPerMm == null ? (int?)width : null, maxHeight);

            using (var bitmap = new Bitmap(pictureWidth, pictureHeight, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    SketchJob.Setup(graphics);
                    // Cleared before drawing, because a fresh 24-bit bitmap starts black.
                    graphics.Clear(Color.White);
                    job.Draw(graphics, new Rectangle(0, 0, pictureWidth, pictureHeight), scale, options.Decorations);
                }

                var png = Encode(bitmap);
                // The legend is built after drawing, and timing and byte size are stamped in after
                // encoding so they cover the whole render.
                var legend = job.Legend(pictureWidth, pictureHeight, scale);
                legend.RenderMs = stopwatch.ElapsedMilliseconds;
                legend.ImageBytes = png.Length;
                return new SketchImage { Png = png, Legend = legend };
            }
        }

        internal static byte[] Encode(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The picture's scale as a drawing states it (1:n), for
        /// <paramref name="pxPerMm"/> pixels per model millimetre on a 96 px/inch
        /// display; 0 when the scale is not positive.
        /// </summary>
        public static int ScaleOneTo(double pxPerMm)
        {
            if (pxPerMm <= 0)
            {
                return 0;
            }

            // At 96 px per inch, 25.4 mm per inch: 0.0378 px/mm gives 96 / (25.4 × 0.0378) ≈ 100,
            // so 1:100.
            return (int)Math.Round(96d / (25.4d * pxPerMm));
        }

        /// <summary>"+3.600" / "±0.000" for a level's height given in millimetres, written in metres.</summary>
        public static string LevelText(double zMm)
        {
            var metres = Math.Round(zMm / 1000d, 3);
            // Rounding can leave -0.000; any value under half a millimetre-of-metre is written as
            // ±0.000 instead.
            if (Math.Abs(metres) < 0.0005)
            {
                return "±0.000";
            }
            return (metres > 0 ? "+" : "-") + Math.Abs(metres).ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>"15800" / "16100.5" for a millimetre value.</summary>
        public static string MmText(double mm)
        {
            var rounded = Math.Round(mm, 1);
            // One decimal is shown only when it is not zero: 15800.04 gives "15800", 16100.46
            // gives "16100.5".
            return Math.Abs(rounded - Math.Round(rounded)) < 0.05 ? Math.Round(rounded).ToString("0", CultureInfo.InvariantCulture) : rounded.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}
