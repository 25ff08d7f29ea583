/*
 * Checks whether a drawing can be turned into an image without a GUI, and writes a text log of
 * every step. Run holds the order. It picks a drawing, prints it through the DPM printer while it
 * is closed, then opens it in the editor and reads each view's frame on the sheet. Next it crops
 * the earlier default image to those frames, captures the desktop windows, prints the now active
 * drawing, and finally closes it unsaved. Each Tekla step goes through drawingService.Execute with
 * its own name, and each step returns log lines that Run adds to one list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;
using Drawing = Tekla.Structures.Drawing.Drawing;
using DrawingHandler = Tekla.Structures.Drawing.DrawingHandler;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Read-only probe checking whether a Tekla drawing can be captured as an image without a GUI.
    ///
    /// Three routes are tried:
    /// <list type="number">
    ///   <item><description><b>DPM printer, Image (PNG)</b> — <c>DrawingHandler.PrintDrawing</c> with
    ///         <c>OutputType = DotPrintOutputType.Image</c>, in several variants (default, A1 paper,
    ///         scale factor 2, black and white).</description></item>
    ///   <item><description><b>DPM PDF</b> — same call with <c>OutputType.PDF</c>.</description></item>
    ///   <item><description><b>Tekla's own window</b> — the drawing is opened in the editor and the
    ///         windows are captured from the desktop.</description></item>
    /// </list>
    /// A view's place on the sheet comes straight from the model,
    /// converted with <c>px = mm × (image width px / sheet width mm)</c>.
    ///
    /// Changes nothing: the drawing is closed without saving at the end.
    /// </summary>
    public static class DrawingImageProbe
    {
        /// <summary>
        /// Run reads any text after the first '=' in its argument as the drawing fragment to look
        /// for.
        /// </summary>
        public const string Flag = "--probe-drawing-image";

        /// <summary>
        /// One view's rectangle on the sheet, in paper millimetres with y pointing up, as
        /// DrawingViews.SheetFrame gives it, plus the label used in the log and in crop messages.
        /// </summary>
        private sealed record ViewFrame(string Label, double MinX, double MinY, double MaxX, double MaxY);

        public static int Run(TeklaDrawingService drawingService, string argument)
        {
            // With no '=' the fragment is empty, so Choose falls back to a general arrangement
            // drawing. For example, "--probe-drawing-image= B-12 " gives "B-12".
            int eq = argument.IndexOf('=');
            string wanted = eq < 0 ? string.Empty : argument.Substring(eq + 1).Trim();
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var lines = new List<string>();
            // Set only once Pick has accepted a drawing, so the finally block tries to close the
            // editor only on runs that got past the guard. Close copes with having nothing open.
            bool opened = false;
            try
            {
                ViewSnapshotProbe.Say(lines, "Drawing image probe (B3). Changes nothing in the model. DPI awareness: "
                    + WindowCapture.MakeDpiAware());
                (List<string> picked, bool any) = Pick(drawingService, wanted);
                foreach (string line in picked) ViewSnapshotProbe.Say(lines, line);
                // Pick refused, either because a drawing is already open or because none matches.
                // The log is written at once and nothing is printed or opened; the finally block
                // still runs, but opened is false.
                if (!any) return ViewSnapshotProbe.Emit(lines, "drawing-image-" + stamp + ".txt");
                opened = true;

                ViewSnapshotProbe.Say(lines, string.Empty);
                ViewSnapshotProbe.Say(lines, "--- 1 and 2: DPM printer, Image (PNG) and PDF, drawing not open ---");
                // This closed-drawing printing must come before step 3b, because CropViews reads a
                // PNG whose name is built from the image-default route's path here.
                foreach (string line in Print(drawingService, wanted, stamp, active: false))
                    ViewSnapshotProbe.Say(lines, line);

                ViewSnapshotProbe.Say(lines, string.Empty);
                ViewSnapshotProbe.Say(lines, "--- 3: open the drawing in the editor and capture Tekla's window ---");
                (List<string> openNote, List<ViewFrame> frames, (double WidthMm, double HeightMm) sheet) = Open(drawingService, wanted);
                foreach (string line in openNote) ViewSnapshotProbe.Say(lines, line);
                ViewSnapshotProbe.Say(lines, string.Empty);
                ViewSnapshotProbe.Say(lines, "--- 3b: crop the DPM image to each view's sheet frame "
                    + "(paper mm -> px = width px / sheet width mm) ---");
                // An empty frame list or a zero sheet width (from Open finding no drawing) makes
                // CropViews log that there is nothing to crop instead of failing.
                foreach (string line in CropViews(stamp, frames, sheet)) ViewSnapshotProbe.Say(lines, line);
                // Matches the 4 s wait that Open announces. The editor gets time to draw before
                // its windows are captured.
                Thread.Sleep(4000);
                foreach (string line in ViewSnapshotProbe.WindowCaptures(stamp, "drawing-image"))
                    ViewSnapshotProbe.Say(lines, line);

                ViewSnapshotProbe.Say(lines, string.Empty);
                ViewSnapshotProbe.Say(lines, "--- 4: DPM Image print of the ACTIVE (open) drawing ---");
                // Print(active: true) prints the drawing opened in step 3, with one image route.
                // It logs a skip if nothing is active.
                foreach (string line in Print(drawingService, wanted, stamp, active: true))
                    ViewSnapshotProbe.Say(lines, line);
            }
            catch (Exception exception)
            {
                // Any failure ends the remaining steps, but the lines gathered so far are kept and
                // written out below.
                ViewSnapshotProbe.Say(lines, "Probe failed: " + exception);
            }
            finally
            {
                // Closing has its own try, so an error while closing is logged next to, not
                // instead of, an earlier failure.
                try
                {
                    if (opened)
                        foreach (string line in Close(drawingService))
                            ViewSnapshotProbe.Say(lines, line);
                }
                catch (Exception exception)
                {
                    ViewSnapshotProbe.Say(lines, "Closing the drawing THREW " + exception.GetType().Name + ": " + exception.Message);
                }
            }
            // Every path through Run that gets past the guard reaches this one Emit, with the same
            // stamped log file name as the early return.
            return ViewSnapshotProbe.Emit(lines, "drawing-image-" + stamp + ".txt");
        }

        /// <summary>Read-only: says what is open and what can be printed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static (List<string> Lines, bool Any) Pick(TeklaDrawingService drawingService, string wanted)
        {
            // The guard runs first. It lists the drawings and confirms a target exists before
            // anything prints or opens.
            return drawingService.Execute("probe-drawing-image.pick", handler =>
            {
                var lines = new List<string>();
                Drawing active = handler.GetActiveDrawing();
                // An open drawing stops the probe, because the log message warns that DPM printing
                // closes the editor without saving.
                if (active != null)
                {
                    lines.Add("A drawing ('" + active.Mark + "' " + active.Name + ") is open in the editor. "
                        + "Save and close it first: DPM printing closes the editor without saving.");
                    return (lines, false);
                }
                List<Drawing> all = AllDrawings(handler);
                lines.Add(string.Format("Drawings in the model: {0}", all.Count));
                // Only the first 25 drawings are listed, to keep the log short. The count above is
                // still the full total.
                foreach (Drawing d in all.Take(25))
                    lines.Add(string.Format("  {0} mark '{1}' name '{2}' up to date {3} size {4}x{5}",
                        d.GetType().Name, d.Mark, d.Name, d.UpToDateStatus,
                        d.Layout.SheetSize.Width, d.Layout.SheetSize.Height));
                // Choose is given the same full list here as in Print and Open, so all three calls
                // settle on the same drawing as long as the model's drawings stay unchanged.
                Drawing chosen = Choose(all, wanted);
                if (chosen == null)
                {
                    lines.Add("No drawing to print" + (wanted.Length > 0 ? " matching '" + wanted + "'" : string.Empty)
                        + ". Create one (obdedor_create_ga_drawing) first.");
                    return (lines, false);
                }
                lines.Add(string.Format("Chosen: {0} '{1}' '{2}', sheet {3} x {4} mm",
                    chosen.GetType().Name, chosen.Mark, chosen.Name,
                    chosen.Layout.SheetSize.Width, chosen.Layout.SheetSize.Height));
                return (lines, true);
            });
        }

        private static List<Drawing> AllDrawings(DrawingHandler handler)
        {
            var all = new List<Drawing>();
            // Walks the handler's enumerator into a list so Choose can search it more than once.
            // Null entries are dropped.
            var enumerator = handler.GetDrawings();
            while (enumerator.MoveNext())
            {
                Drawing drawing = enumerator.Current;
                if (drawing != null) all.Add(drawing);
            }
            return all;
        }

        /// <summary>A name or mark fragment if one was given; otherwise a general arrangement drawing,
        /// then any drawing at all. Nothing is created by this probe.</summary>
        private static Drawing Choose(List<Drawing> all, string wanted)
        {
            // An exact mark match, ignoring case, wins before any substring match. With marks
            // "A10" then "A1" and fragment "a1", "A1" is chosen even though "A10" comes first. A
            // null mark or name counts as empty.
            if (wanted.Length > 0)
                return all.FirstOrDefault(d => string.Equals(d.Mark, wanted, StringComparison.OrdinalIgnoreCase))
                    ?? all.FirstOrDefault(d => (d.Mark ?? string.Empty).IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0
                        || (d.Name ?? string.Empty).IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
            // With no fragment, the first GADrawing is taken, then the first drawing of any kind.
            // An empty list gives null.
            return all.FirstOrDefault(d => d is Tekla.Structures.Drawing.GADrawing) ?? all.FirstOrDefault();
        }

        /// <summary>
        /// DPM printing of the chosen drawing (not opened: several image variants and a PDF) or of the
        /// active drawing (one image). Written files are listed with their description.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<string> Print(TeklaDrawingService drawingService, string wanted, string stamp, bool active)
        {
            // With active set, only the drawing open in the editor is printed. Otherwise the
            // drawing is chosen again from the model, because this runs as a separate Execute call
            // from Pick.
            return drawingService.Execute("probe-drawing-image.print", handler =>
            {
                var lines = new List<string>();
                Drawing drawing;
                if (active)
                {
                    drawing = handler.GetActiveDrawing();
                    if (drawing == null) { lines.Add("No drawing is active; skipped."); return lines; }
                }
                else
                {
                    drawing = Choose(AllDrawings(handler), wanted);
                    if (drawing == null) { lines.Add("The drawing is gone."); return lines; }
                }

                // (label, attributes factory, extension to inspect)
                var routes = active
                    ? new (string Label, Func<Tekla.Structures.Drawing.DPMPrinterAttributes> Make, string Extension)[]
                    {
                        ("active-image", () => new Tekla.Structures.Drawing.DPMPrinterAttributes
                        { OutputType = Tekla.Structures.Drawing.DotPrintOutputType.Image }, ".png"),
                    }
                    : new (string Label, Func<Tekla.Structures.Drawing.DPMPrinterAttributes> Make, string Extension)[]
                    {
                        ("image-default", () => new Tekla.Structures.Drawing.DPMPrinterAttributes
                        { OutputType = Tekla.Structures.Drawing.DotPrintOutputType.Image }, ".png"),
                        ("image-a1", () => new Tekla.Structures.Drawing.DPMPrinterAttributes
                        { OutputType = Tekla.Structures.Drawing.DotPrintOutputType.Image,
                          PaperSize = Tekla.Structures.Drawing.DotPrintPaperSize.A1 }, ".png"),
                        ("image-scale2", () => new Tekla.Structures.Drawing.DPMPrinterAttributes
                        { OutputType = Tekla.Structures.Drawing.DotPrintOutputType.Image,
                          ScalingMethod = Tekla.Structures.Drawing.DotPrintScalingType.Scale, ScaleFactor = 2d }, ".png"),
                        ("image-bw", () => new Tekla.Structures.Drawing.DPMPrinterAttributes
                        { OutputType = Tekla.Structures.Drawing.DotPrintOutputType.Image,
                          ColorMode = Tekla.Structures.Drawing.DotPrintColor.BlackAndWhite }, ".png"),
                        ("pdf", () => new Tekla.Structures.Drawing.DPMPrinterAttributes
                        { OutputType = Tekla.Structures.Drawing.DotPrintOutputType.PDF }, ".pdf"),
                    };
                // Every route builds fresh attributes from its factory. The routes share the
                // drawing and the stamp but nothing else.
                foreach ((string label, var make, string extension) in routes)
                {
                    // Each file name carries the stamp, "-dpm-" and the route label, so routes
                    // never overwrite each other. CropViews relies on the image-default name.
                    string path = ServerPaths.ProbeFile("drawing-image-" + stamp + "-dpm-" + label + extension);
                    string folder = Path.GetDirectoryName(path);
                    // The UTC time is taken before printing. FilesWrittenSince can then find files
                    // the printer wrote on its own beside the requested path.
                    DateTime mark = DateTime.UtcNow;
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        // The return value is logged as it is. DescribeImageFile then reports what
                        // actually landed at the path, which may differ from what the flag says.
                        bool printed = handler.PrintDrawing(drawing, make(), path);
                        clock.Stop();
                        lines.Add(string.Format("PrintDrawing [{0}] -> {1} in {2} ms; {3}: {4}",
                            label, printed, clock.ElapsedMilliseconds, Path.GetFileName(path),
                            WindowCapture.DescribeImageFile(path)));
                        // Only other files whose names begin with the requested base name are
                        // listed. This catches derived outputs such as a suffixed PNG without
                        // listing the path itself twice.
                        foreach (var extra in WindowCapture.FilesWrittenSince(folder, mark)
                            .Where(f => !string.Equals(f.FullName, path, StringComparison.OrdinalIgnoreCase)
                                && f.Name.StartsWith(Path.GetFileNameWithoutExtension(path), StringComparison.OrdinalIgnoreCase))
                            .ToList())
                            lines.Add("   also written: " + extra.Name + ": " + WindowCapture.DescribeImageFile(extra.FullName));
                        // Shows whether this print left a drawing open in the editor or closed it.
                        Drawing afterwards = handler.GetActiveDrawing();
                        lines.Add("   active drawing afterwards: " + (afterwards == null ? "none" : "'" + afterwards.Mark + "'"));
                    }
                    catch (Exception exception)
                    {
                        // The error is logged with the elapsed time and the loop goes on, so one
                        // failing variant does not hide the others.
                        lines.Add(string.Format("PrintDrawing [{0}] THREW {1}: {2} after {3} ms",
                            label, exception.GetType().Name, exception.Message, clock.ElapsedMilliseconds));
                    }
                }
                return lines;
            });
        }

        /// <summary>Opens the drawing in the editor so Tekla's own window can be captured; reads each
        /// view's place on the sheet from the model.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static (List<string> Lines, List<ViewFrame> Frames, (double WidthMm, double HeightMm) Sheet) Open(
            TeklaDrawingService drawingService, string wanted)
        {
            return drawingService.Execute("probe-drawing-image.open", handler =>
            {
                var lines = new List<string>();
                var frames = new List<ViewFrame>();
                Drawing drawing = Choose(AllDrawings(handler), wanted);
                // A missing drawing returns a (0, 0) sheet. CropViews treats that as nothing to
                // crop.
                if (drawing == null) { lines.Add("The drawing is gone."); return (lines, frames, (0d, 0d)); }
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // Opens the drawing with the editor visible, so step 3 has a window to capture.
                // The call time is logged.
                bool opened = handler.SetActiveDrawing(drawing, true);
                lines.Add(string.Format("SetActiveDrawing('{0}', visible) -> {1} in {2} ms; waiting 4 s for the editor to draw",
                    drawing.Mark, opened, clock.ElapsedMilliseconds));
                // If the editor reports nothing active, the views are read from the chosen drawing
                // instead.
                Drawing active = handler.GetActiveDrawing() ?? drawing;
                foreach (var view in DrawingViews.GetViews(active, out _))
                {
                    // The sheet view itself is skipped. It would span the whole page rather than
                    // one view.
                    if (DrawingViews.IsSheet(view)) continue;
                    DrawingBoxDto frame = DrawingViews.SheetFrame(view);
                    string label = string.Format("view {0} '{1}' scale 1:{2}",
                        DrawingViews.TryGetId(view), DrawingViews.TryGetName(view), DrawingViews.TryGetScale(view));
                    // A view without a known frame is logged but is not added to the list, so it
                    // gets no crop.
                    if (frame == null) { lines.Add("  " + label + ": frame unknown"); continue; }
                    frames.Add(new ViewFrame(label, frame.MinX, frame.MinY, frame.MaxX, frame.MaxY));
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "  {0}: sheet frame x {1:0.#}..{2:0.#}, y {3:0.#}..{4:0.#} mm",
                        label, frame.MinX, frame.MaxX, frame.MinY, frame.MaxY));
                }
                // The sheet size comes from the drawing that was actually read. CropViews scales
                // by its width.
                Tekla.Structures.Drawing.Size sheet = active.Layout.SheetSize;
                return (lines, frames, (sheet.Width, sheet.Height));
            });
        }

        /// <summary>
        /// Crops the DPM image to each view's sheet frame. Sheet mm -> image px is
        /// <c>px = mm × (image width px / sheet width mm)</c>, with sheet y up (origin bottom-left) and image y down.
        /// </summary>
        private static List<string> CropViews(string stamp, List<ViewFrame> frames, (double WidthMm, double HeightMm) sheet)
        {
            var lines = new List<string>();
            // This file is the image-default route's name with "-0-gdi" added. If the printer
            // wrote nothing under that name, cropping is skipped.
            string png = ServerPaths.ProbeFile("drawing-image-" + stamp + "-dpm-image-default-0-gdi.png");
            if (!File.Exists(png) || frames.Count == 0 || sheet.WidthMm <= 0d)
            { lines.Add("Nothing to crop (no DPM image, no view frames or no sheet size)."); return lines; }
            using var image = new Bitmap(png);
            // One factor is used for both axes, taken from the width only. For example, an 8410 px
            // wide image of an 841 mm sheet gives 10 px/mm, which is 254 dpi.
            double pxPerMm = image.Width / sheet.WidthMm;
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "Image {0}x{1} px for a {2} x {3} mm sheet: {4:0.###} px/mm ({5:0} dpi); y is flipped (sheet y up, image y down).",
                image.Width, image.Height, sheet.WidthMm, sheet.HeightMm, pxPerMm, pxPerMm * 25.4));
            int index = 0;
            foreach (ViewFrame frame in frames.Take(6))
            {
                index++;
                // A 10 mm margin is added on every side and the result is clamped to the image. At
                // 10 px/mm, a frame with x from 100 to 300 mm gives left = floor(90 × 10) = 900
                // and right = ceil(310 × 10) = 3100.
                int left = (int)Math.Max(0d, Math.Floor((frame.MinX - 10d) * pxPerMm));
                int right = (int)Math.Min(image.Width, Math.Ceiling((frame.MaxX + 10d) * pxPerMm));
                int top = (int)Math.Max(0d, Math.Floor(image.Height - (frame.MaxY + 10d) * pxPerMm));
                // The y values are flipped from the sheet's upward axis to the image's downward
                // one. With height 5940 px and y from 50 to 250 mm, top = floor(5940 − 2600) =
                // 3340 and bottom = ceil(5940 − 400) = 5540.
                int bottom = (int)Math.Min(image.Height, Math.Ceiling(image.Height - (frame.MinY - 10d) * pxPerMm));
                // A frame that lies wholly outside the image collapses to zero width or height
                // after clamping and is skipped.
                if (right <= left || bottom <= top) { lines.Add(frame.Label + ": empty crop"); continue; }
                var rect = new Rectangle(left, top, right - left, bottom - top);
                // The copy keeps the source pixel format. Both the copy and the source bitmap are
                // disposed by their using declarations.
                using var crop = image.Clone(rect, image.PixelFormat);
                // The crops are numbered 1 to 6 in frame order, matching the Take(6) limit above.
                string cropPath = ServerPaths.ProbeFile(string.Format("drawing-image-{0}-crop-view{1}.png", stamp, index));
                lines.Add(string.Format("{0}: crop {1}x{2} px at {3},{4}; ", frame.Label, rect.Width, rect.Height, rect.X, rect.Y)
                    + WindowCapture.SavePng(crop, cropPath, null));
            }
            return lines;
        }

        /// <summary>Leaves the model exactly as it was: the editor is closed with save = false.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<string> Close(TeklaDrawingService drawingService)
        {
            return drawingService.Execute("probe-drawing-image.close", handler =>
            {
                var lines = new List<string>();
                Drawing drawing = handler.GetActiveDrawing();
                // Nothing may be open here, for example when Open failed before opening. That case
                // is only logged.
                if (drawing == null) { lines.Add("No drawing open at the end."); return lines; }
                // Closing with false discards any editor state, so the model's saved drawing is
                // left as it was.
                lines.Add(string.Format("CloseActiveDrawing('{0}', save: false) -> {1} (nothing was changed)",
                    drawing.Mark, handler.CloseActiveDrawing(false)));
                return lines;
            });
        }
    }
}
