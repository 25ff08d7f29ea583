using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Drawing;
using System.ComponentModel;

namespace TeklaMcpServer.Services.Sketch {
    /// <summary>Draws several views side by side as one titled, scaled PNG.</summary>
    public static class MultiViewSketch {
        /// <summary>One labelled panel of the page (scene = null uses the page's scene).</summary>
        public sealed record Panel(string Title, SketchView View, SketchScene? Scene = null);
        /// <summary>Render <paramref name="panels"/> into one page, all at one scaling factor, fitted to the width and height caps, each panel with its own title over it.</summary>
        public static SketchImage Render(SketchScene scene, IReadOnlyList<Panel> panels, string title, SketchOptions? baseOptions = null, IReadOnlyList<string>? notes = null) {
            if (panels.Count == 0) throw new ArgumentException("At least one panel is needed.");
            var sw = Stopwatch.StartNew();
            baseOptions ??= new SketchOptions();
            var options = new SketchOptions {
                Decorations = false, HiddenLines = baseOptions.HiddenLines, Grids = false, Levels = false,   // panels never carry their own frame
                Bolts = baseOptions.Bolts, Welds = baseOptions.Welds, WeldSymbols = baseOptions.WeldSymbols, Labels = baseOptions.Labels,
                LabelEachOnce = true, MaxLabels = baseOptions.MaxLabels   // each part gets one label, on its first panel only
            };
            // Every job is prepared before any layout, because margins and content sizes feed the
            // shared scale.
            var jobs = panels.Select(p => { var job = new SketchJob(p.Scene ?? scene, p.View, options); job.Prepare(); return job; }).ToList();
            int shown = jobs.Count;
            // Column count steps by panel count: 1 panel uses 1 column, 2 to 4 panels use 2, and 5
            // or more use 3. For example, 5 panels give cols 3 and rows (5+2)/3 = 2.
            int cols = shown <= 1 ? 1 : shown <= 4 ? 2 : 3, rows = (shown + cols - 1) / cols;
            // Both caps are clamped to 300..1600px. With the 14px gutters, one column is then at
            // least 272px wide.
            int maxWidth = Math.Max(300, Math.Min(1600, baseOptions.WidthPx)), maxHeight = Math.Max(300, Math.Min(1600, baseOptions.MaxHeightPx));
            // With maxWidth 1600 and 2 columns: (1600 - 3*14) / 2 = 779px per panel.
            double panelWidth = (maxWidth - (cols + 1) * 14) / (double)cols;   // 14px gutters between and around the panels
            // The 64px key band, 34px title and a 34px gap per row mirror the page height sum
            // below. If these constants change, both places must change together.
            double panelHeight = (maxHeight - 64 - 34 - rows * 34) / (double)rows;   // title, key and per-row label gaps taken off the height cap
            double scale = double.MaxValue;
            foreach (var j in jobs) {
                var (left, top, right, bottom) = j.MarginPx(false);   // one factor for all panels
                scale = Math.Min(scale, (panelWidth - left - right) / Math.Max(j.ContentWidthMm, 1));
                // A height floor of 60px stops many rows from driving the scale negative before
                // margins are taken off. Content sizes are floored at 1mm, so an empty job cannot
                // divide by zero.
                scale = Math.Min(scale, (Math.Max(60, panelHeight) - top - bottom) / Math.Max(j.ContentHeightMm, 1));
            }
            scale = Math.Max(scale, 0.0001);   // never zero or negative
            // Row heights come from the shared scale rather than the panel height cap. With 5
            // panels on 3 columns, row 1 holds only indices 3 and 4, so Take never yields an empty
            // row.
            var rowHeights = Enumerable.Range(0, rows).Select(r => Enumerable.Max(jobs.Skip(r * cols).Take(cols), job => { var (left, top, right, bottom) = job.MarginPx(false); return (int)Math.Ceiling(job.ContentHeightMm * scale + top + bottom); })).ToList();   // tallest panel of each row
            string noteText = string.Join("\n", (notes ?? Array.Empty<string>()).Where(l => !string.IsNullOrWhiteSpace(l)));
            // Notes go beside the panels only when there are exactly three panels on two columns,
            // which leaves the second cell of the second row empty.
            bool notesBeside = noteText.Length > 0 && shown == 3 && cols == 2;   // three panels on two columns leave an empty cell for the notes
            int notesHeight = 0;
            // The notes are measured before the bitmap exists, because the page height depends on
            // them. The wrap width must match the width used at draw time, or the text can
            // overflow its box. Beside the panels, the notes also set the minimum height of row 1.
            if (noteText.Length > 0) { using var probe = new Bitmap(1, 1); using var g = Graphics.FromImage(probe); SketchJob.Setup(g); using var f = new Font("Segoe UI", 11.5f, FontStyle.Regular, GraphicsUnit.Pixel); notesHeight = (int)Math.Ceiling(g.MeasureString(noteText, f, notesBeside ? (int)(panelWidth - 8) : maxWidth - 28).Height) + 10; if (notesBeside) rowHeights[1] = Math.Max(rowHeights[1], notesHeight); }
            int height = 34 + rowHeights.Sum() + rows * 34 + 64 + (noteText.Length > 0 && !notesBeside ? notesHeight + 14 : 0);   // title, rows with their label gap and gutter, key, notes below
            var legend = new SketchLegend { WidthPx = maxWidth, HeightPx = height, PxPerMm = Math.Round(scale, 6), ScaleOneTo = SketchRenderer.ScaleOneTo(scale) };
            using var bitmap = new Bitmap(maxWidth, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bitmap)) {
                SketchJob.Setup(g); g.Clear(Color.White);
                using var title14 = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Pixel);
                using var title125 = new Font("Segoe UI", 12.5f, FontStyle.Bold, GraphicsUnit.Pixel);
                using var note = new Font("Segoe UI", 11.5f, FontStyle.Regular, GraphicsUnit.Pixel);
                using var brush = new SolidBrush(Color.FromArgb(20, 20, 20));
                using var pen = new Pen(Color.FromArgb(200, 200, 200), 1);
                g.DrawString($"{title}   |   {shown} views   |   1:{legend.ScaleOneTo} at 96 dpi", title14, brush, new RectangleF(10, 8, maxWidth - 20, 28));
                int y = 34;
                for (var row = 0; row < rows; row++) {
                    // The 20px label band plus the 14px gutter added after each row make up the
                    // 34px per row counted in the page height.
                    y += 20;   // label clear of it
                    for (var col = 0; col < cols && row * cols + col < shown; col++) {
                        var idx = row * cols + col;
                        var r = new Rectangle((int)(14 + col * (panelWidth + 14)), y, (int)panelWidth, rowHeights[row]);
                        g.DrawString(panels[idx].Title, title125, brush, new RectangleF(r.X, r.Y - 20 + 2, r.Width, 20));   // title above the panel
                        g.DrawRectangle(pen, r.X - 4, r.Y - 2, r.Width + 8, r.Height + 4);
                        jobs[idx].Draw(g, r, scale, false);
                        foreach (var item in jobs[idx].Items) { item.View = panels[idx].Title; legend.Items.Add(item); }
                        var frame = jobs[idx].FrameInfo(); frame.Description = panels[idx].Title; legend.Views.Add(frame);
                        // A part can be omitted in several panels. The same Id and Reason pair is
                        // recorded only once.
                        legend.Omitted.AddRange(jobs[idx].OmittedList.Where(o => !legend.Omitted.Any(x => x.Id == o.Id && x.Reason == o.Reason)));
                    }
                    if (notesBeside && row == 1) {   // the empty second cell of the last row
                        var notesR = new Rectangle((int)(14 + 1 * (panelWidth + 14)), y, (int)panelWidth, rowHeights[row]);
                        g.DrawString("joint schedule", title125, brush, new RectangleF(notesR.X, notesR.Y - 20 + 2, notesR.Width, 20));
                        g.DrawRectangle(pen, notesR.X - 4, notesR.Y - 2, notesR.Width + 8, notesR.Height + 4);
                        g.DrawString(noteText, note, brush, new RectangleF(notesR.X + 2, notesR.Y + 2, notesR.Width - 4, notesR.Height - 4));
                    }
                    y += rowHeights[row] + 14;
                }
                // Notes - each entry on its own line
                if (noteText.Length > 0 && !notesBeside) g.DrawString(noteText, note, brush, new RectangleF(14, y, maxWidth - 28, notesHeight));
                // Key + scale bar
                int keyeY = height - 64 + 12;
                using var divider = new Pen(Color.FromArgb(200, 200, 200), 1);
                g.DrawLine(divider, 8, keyeY - 8, maxWidth - 8, keyeY - 8);
                SketchJob.ScaleBar(g, note, 14, keyeY + 22, maxWidth, scale);
                // Bolt and weld key entries show only when the page scene has them and the options
                // enable them. Per-panel scenes are not consulted here.
                legend.Key = SketchJob.Key(g, note, 260, keyeY + 12, new SketchJob.KeyFlags(false, false, false, scene.Bolts.Count > 0 && options.Bolts, scene.Welds.Count > 0 && options.Welds, false, false, false));
            }
            var png = SketchRenderer.Encode(bitmap);
            // Notes come from the page scene only, not from per-panel scenes.
            legend.Notes.AddRange(scene.Notes); legend.RenderMs = sw.ElapsedMilliseconds; legend.ImageBytes = png.Length;
            return new SketchImage { Png = png, Legend = legend };
        }
    }

    internal sealed record SketchRead(SketchScene Scene, SketchView View, int Parts, int BoltGroups, int Welds, long ReadMs, List<string> Warnings);
}
