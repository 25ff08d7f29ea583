/*
 * Parses an optional width from the flag, then runs two capture experiments against a running
 * Tekla Structures session and records every outcome as a line in a report. Run gathers lines
 * through Say, which also echoes each one to standard error, and hands them to Emit, which writes
 * a UTF-8 text file under the probes folder. The Open API part runs inside the model service's
 * Execute call and tries CreateSnapshot settings variants on up to three views, then checks where
 * a relative file name lands. The Win32 part finds the main window and its large child windows and
 * saves PrintWindow and screen captures through Capture. One timestamp string is shared by the
 * report and every image, so a run's files group together by name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The probe behind the read-only `view.screenshot` tool (`--probe-view-snapshot`, B4).
    ///
    /// It writes one report under probes/ with two parts:
    ///
    /// 1. `View.CreateSnapshot` on the active view and up to two more visible views, with
    ///    several snapshot settings, plus a snapshot under a relative file name to see where
    ///    it lands.
    ///
    /// 2. Win32 captures of the Tekla main window and its large leaf child windows (up to
    ///    depth 6): PrintWindow with PW_RENDERFULLCONTENT (2) and without (0), and for the
    ///    main window also CopyFromScreen of whatever is on top.
    /// </summary>
    public static class ViewSnapshotProbe
    {
        public const string Flag = "--probe-view-snapshot";

        public static int Run(TeklaModelService modelService, string argument)
        {
            // Everything after the first '=' is the width, so "--probe-view-snapshot=2400" gives
            // 2400, while the bare flag leaves the value empty and keeps the default of 1600.
            var equals = argument.IndexOf('=');
            var value = equals < 0 ? string.Empty : argument.Substring(equals + 1).Trim();
            var width = 1600;

            // An empty value keeps 1600. A non-integer value or one outside 100 to 8000 prints
            // usage and returns 2 before any model or window is touched.
            if (value.Length > 0
                && (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out width)
                    || width < 100 || width > 8000))
            {
                Console.Error.WriteLine("Usage: MibeTia.exe " + Flag + "[=<widthPx 100-8000>]");
                return 2;
            }

            // Local time at second resolution. It becomes part of the report name and of every
            // image name written in this run.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var report = new List<string>();

            // An exception from either part is logged as one line and the report is still emitted
            // with what was gathered. If the API part throws, the window part is not run.
            try
            {
                Say(report, "View snapshot probe (B4). Read-only. DPI awareness: " + WindowCapture.MakeDpiAware());
                Say(report, "Foreground window at start: " + WindowCapture.ForegroundDescription());
                Say(report, string.Empty);

                Say(report, "--- 1: Open API View.CreateSnapshot ---");
                foreach (var line in ApiSnapshots(modelService, stamp, width))
                {
                    Say(report, line);
                }

                Say(report, string.Empty);
                Say(report, "--- 2: Win32 window capture ---");
                foreach (var line in WindowCaptures(stamp, "view-snapshot"))
                {
                    Say(report, line);
                }
            }
            catch (Exception ex)
            {
                Say(report, "Probe failed: " + ex);
            }

            // Emit returns 0 even when the report file cannot be written, so exit code 2 means
            // only a bad argument.
            return Emit(report, "view-snapshot-" + stamp + ".txt");
        }

        /// <summary>
        /// Runs the Open API part through the model service. Never inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<string> ApiSnapshots(TeklaModelService modelService, string stamp, int width)
        {
            // The Model is used only inside the lambda that Execute receives. Its line list comes
            // back as the result of Execute.
            return modelService.Execute("probe-view-snapshot.api", model => ApiSnapshotsCore(model, stamp, width));
        }

        /// <summary>
        /// CreateSnapshot is tried with every settings variant on the active view (or the first
        /// visible one) and with the first two variants on up to two more visible views.
        /// </summary>
        private static List<string> ApiSnapshotsCore(Model model, string stamp, int width)
        {
            var lines = new List<string>();
            var modelPath = model.GetInfo().ModelPath;
            lines.Add(string.Format("Model: {0} in {1}", model.GetInfo().ModelName, modelPath));

            View active = null;
            // If GetActiveView throws, the error is logged and active stays null, so only visible
            // views supply targets.
            try
            {
                active = ViewHandler.GetActiveView();
                lines.Add("Active view: " + (active == null ? "none" : string.Format("'{0}' id {1}", active.Name, active.Identifier.ID)));
            }
            catch (Exception ex)
            {
                lines.Add("GetActiveView threw " + ex.GetType().Name + ": " + ex.Message);
            }

            var visibleViews = new List<View>();
            // Unlike GetActiveView, this enumeration is not guarded here. A failure escapes to
            // Run's catch and skips the window part.
            var enumerator = ViewHandler.GetVisibleViews();
            while (enumerator.MoveNext())
            {
                var view = enumerator.Current;
                if (view != null)
                {
                    visibleViews.Add(view);
                }
            }
            lines.Add(string.Format("Visible views: {0}: ", visibleViews.Count)
                + string.Join("; ", visibleViews.Select(v => string.Format("'{0}' id {1} {2} {3} {4}",
                    v.Name, v.Identifier.ID, v.DisplayType, v.ViewProjection, v.ViewRendering))));

            var targets = new List<View>();
            if (active != null)
            {
                targets.Add(active);
            }

            // The active view is filtered out by ID so it is not snapshotted twice. For example,
            // with visible IDs 3, 5 and 8 and active 5, the targets are 5, 3 and 8. With no active
            // view, the targets are only the first two visible views.
            targets.AddRange(visibleViews.Where(v => active == null || v.Identifier.ID != active.Identifier.ID).Take(2));
            if (targets.Count == 0)
            {
                lines.Add("No view to snapshot: open a model view first.");
                return lines;
            }

            var trials = BuildTrials(width);
            // A null model path turns this into the relative folder "screenshots", because
            // Path.Combine with an empty first part returns the second.
            var modelScreenshots = Path.Combine(modelPath ?? string.Empty, "screenshots");

            // The first target gets all seven variants and each later target gets "default" and
            // "w<width>". That makes at most 7 + 2 + 2 = 11 calls.
            for (var index = 0; index < targets.Count; index++)
            {
                var view = targets[index];
                // Every settings variant on the primary view, the first two on the others.
                foreach (var trial in (index == 0 ? trials : trials.Take(2).ToArray()))
                {
                    var name = trial.Item1;
                    var settingsFactory = trial.Item2;
                    // The view ID and variant name make each file distinct, e.g.
                    // view-snapshot-<stamp>-api-v3-w1600.png for view 3 at the default width.
                    var target = ServerPaths.ProbeFile(string.Format("view-snapshot-{0}-api-v{1}-{2}.png", stamp, view.Identifier.ID, name));
                    // Taken before the call so that the later scan lists only files written from
                    // this moment on.
                    var before = DateTime.UtcNow;
                    var stopwatch = Stopwatch.StartNew();
                    try
                    {
                        // The returned value is only logged. Whether an image exists is judged
                        // separately by checking the target path.
                        var created = view.CreateSnapshot(target, settingsFactory(), true);
                        stopwatch.Stop();
                        lines.Add(string.Format("CreateSnapshot view '{0}' [{1}] -> {2} in {3} ms; {4}: {5}",
                            view.Name, name, created, stopwatch.ElapsedMilliseconds, target,
                            WindowCapture.DescribeImageFile(target)));

                        // When nothing appears at the requested path, both the probes folder and
                        // the model's screenshots folder are scanned for new non-.txt files, to
                        // show where the image went instead.
                        if (!File.Exists(target))
                        {
                            var meanwhile = WindowCapture.FilesWrittenSince(Path.GetDirectoryName(target), before)
                                .Concat(WindowCapture.FilesWrittenSince(modelScreenshots, before))
                                .Where(f => !f.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                                .ToList();
                            lines.Add("   files written meanwhile (probes folder, model screenshots folder): "
                                + (meanwhile.Count == 0 ? "none" : string.Join(", ", meanwhile.Select(f => f.FullName))));
                        }
                    }
                    catch (Exception ex)
                    {
                        // The stopwatch is not stopped on failure, so the reported time runs up to
                        // the moment the exception is handled.
                        lines.Add(string.Format("CreateSnapshot view '{0}' [{1}] THREW {2}: {3} after {4} ms",
                            view.Name, name, ex.GetType().Name, ex.Message, stopwatch.ElapsedMilliseconds));
                    }
                }
            }

            // Where does a relative name go? Save the first target under that name and look for it.
            try
            {
                // Only the first target is used, with default settings. Its stamped name lets the
                // search below match files from this run.
                var relativeName = "mcp-probe-relative-" + stamp + ".png";
                var before = DateTime.UtcNow;
                var created = targets[0].CreateSnapshot(relativeName, new SnapshotSettings(), true);
                // With a null model path, the second search looks in the working directory ".".
                var found = WindowCapture.FilesWrittenSince(modelScreenshots, before)
                    .Concat(WindowCapture.FilesWrittenSince(modelPath ?? ".", before))
                    .Where(f => f.Name.IndexOf("mcp-probe-relative", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
                lines.Add(string.Format("CreateSnapshot with a RELATIVE name '{0}' -> {1}; found: ", relativeName, created)
                    + (found.Count == 0 ? "nowhere in the model or its screenshots folder" : string.Join(", ", found.Select(f => f.FullName))));
                // Matching files are deleted so the experiment leaves nothing in the model
                // folders. A failed delete is logged and the loop continues.
                foreach (var file in found)
                {
                    try { file.Delete(); lines.Add("   deleted " + file.FullName); }
                    catch (Exception ex) { lines.Add("   could not delete " + file.FullName + ": " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                lines.Add("CreateSnapshot with a relative name THREW " + ex.GetType().Name + ": " + ex.Message);
            }

            return lines;
        }

        /// <summary>
        /// The settings variants tried per view, each with the name used in its file name.
        /// </summary>
        private static (string Name, Func<SnapshotSettings> Settings)[] BuildTrials(int width)
        {
            // Order matters: the first two entries are the only ones tried on secondary views.
            // Each entry holds a factory, so every call gets a fresh settings object. In the px
            // entry, width 1600 gives Math.Round(1600 × 25.4 / 72) = Math.Round(564.44) = 564.
            return new (string, Func<SnapshotSettings>)[]
            {
                ("default", () => new SnapshotSettings()),
                ("w" + width, () => new SnapshotSettings { Width = width }),
                ("w" + width + "-white-smooth-lw2", () => new SnapshotSettings { Width = width, WhiteBG = 1, UseSmoothLines = 1, LineWidth = 2 }),
                ("dpi150", () => new SnapshotSettings { DPI = 150 }),
                ("dpi150-w300", () => new SnapshotSettings { DPI = 150, Width = 300 }),
                ("px" + width, () => new SnapshotSettings { Width = (int)Math.Round(width * 25.4 / 72.0) }),
                ("h900", () => new SnapshotSettings { Height = 900 }),
            };
        }

        /// <summary>
        /// The prefix starts every image file name. The stamp keeps the names apart between runs.
        /// </summary>
        internal static List<string> WindowCaptures(string stamp, string prefix)
        {
            var lines = new List<string>();
            var main = WindowCapture.TeklaMainWindow();

            // Without a main window handle, no child search or capture is attempted and only this
            // line is returned.
            if (main == IntPtr.Zero)
            {
                lines.Add("TeklaStructures.exe has no main window handle (not running?).");
                return lines;
            }

            lines.Add("Tekla top-level windows:");
            foreach (var window in WindowCapture.TeklaTopLevelWindows().Where(w => w.Visible))
            {
                lines.Add("  " + window.Describe());
            }

            var mainInfo = WindowCapture.Describe(main);
            lines.Add(string.Format("Main window: {0}; minimised {1}; in front {2}",
                mainInfo.Describe(), WindowCapture.IsMinimised(main), WindowCapture.IsForeground(main)));
            lines.Add("Foreground now: " + WindowCapture.ForegroundDescription());
            var children = WindowCapture.Children(main, 6);
            // Only visible children of at least 300 by 200 pixels are listed and considered for
            // leaf capture. The full count and visible count are still reported.
            var large = children.Where(c => c.Visible && c.Rect.Width >= 300 && c.Rect.Height >= 200).ToList();
            lines.Add(string.Format("Child windows: {0} ({1} visible); visible and at least 300x200:",
                children.Count, children.Count(c => c.Visible)));
            foreach (var child in large)
            {
                lines.Add("  " + child.Describe());
            }

            // No SetForegroundWindow or SetWindowPos here: PrintWindow must grab the window
            // wherever it is, without putting it in front.
            Capture(lines, main, prefix + "-" + stamp + "-win-main-pw0.png", h => WindowCapture.PrintWindowCapture(h, 0), "main PrintWindow(0)");
            // PrintWindow is called with flag 0 and then with flag 2, so the two images can be
            // compared. The screen copy shows whatever covers the window's rectangle.
            Capture(lines, main, prefix + "-" + stamp + "-win-main-pw2.png", h => WindowCapture.PrintWindowCapture(h, 2), "main PrintWindow(PW_RENDERFULLCONTENT)");
            Capture(lines, main, prefix + "-" + stamp + "-win-main-screen.png", WindowCapture.ScreenCapture, "main CopyFromScreen (whatever is on top)");

            // The window area is computed in double for the 95% test below. For example, a
            // 1920×1040 main window has an area of 1,996,800, so a child of 1,896,960 or more is
            // dropped unless the main window is minimised. A 1200×800 child at depth 2 that
            // contains a 1180×780 child at depth 3 is itself dropped as a non-leaf.
            var mainArea = (double)mainInfo.Rect.Width * mainInfo.Rect.Height;

            // Large children with no deeper large child inside them that do not cover most of
            // the main window (unless it is minimised), largest first, at most four.
            var leaves = large
                .Where(c => !large.Any(o => (IntPtr)o.Handle != c.Handle && o.Depth > c.Depth && c.Rect.Contains(o.Rect)))
                .Where(c => WindowCapture.IsMinimised(main) || (double)c.Rect.Width * c.Rect.Height < mainArea * 0.95)
                .OrderByDescending(c => (double)c.Rect.Width * c.Rect.Height)
                .Take(4)
                .ToList();

            // Leaves are numbered from 1 in descending size, and the number goes into both the log
            // label and the file name.
            var n = 0;
            foreach (var child in leaves)
            {
                n++;
                lines.Add("Leaf window " + n + ": " + child.Describe().Trim());
                Capture(lines, child.Handle, string.Format("{0}-{1}-win-child{2}-pw0.png", prefix, stamp, n), h => WindowCapture.PrintWindowCapture(h, 0), string.Format("child {0} PrintWindow(0)", n));
                Capture(lines, child.Handle, string.Format("{0}-{1}-win-child{2}-pw2.png", prefix, stamp, n), h => WindowCapture.PrintWindowCapture(h, 2), string.Format("child {0} PrintWindow(PW_RENDERFULLCONTENT)", n));
            }

            return lines;
        }

        /// <summary>
        /// The capture delegate returns a bitmap and a message. A null bitmap means failure and the
        /// message explains why. The using block disposes the bitmap on every path, and the catch
        /// covers both capturing and saving.
        /// </summary>
        private static void Capture(List<string> lines, IntPtr hwnd, string fileName,
            Func<IntPtr, (Bitmap, string)> capture, string label)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var result = capture(hwnd);
                using (var image = result.Item1)
                {
                    if (image == null)
                    {
                        lines.Add(label + ": FAILED, " + result.Item2);
                        return;
                    }

                    // Stopped before saving, so the elapsed time passed to SavePng covers only the
                    // capture.
                    stopwatch.Stop();
                    lines.Add(label + ": " + result.Item2 + "; " + WindowCapture.SavePng(image, ServerPaths.ProbeFile(fileName), stopwatch));
                }
            }
            catch (Exception ex)
            {
                lines.Add(label + ": THREW " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Lines are kept for the report file and also echoed to standard error at once, so
        /// progress is visible even if the file is never written.
        /// </summary>
        internal static void Say(List<string> lines, string line)
        {
            lines.Add(line);
            Console.Error.WriteLine(line);
        }

        /// <summary>
        /// The report is written only once, after all lines are collected, as UTF-8 without a byte
        /// order mark. A write failure is printed to standard error instead of being thrown.
        /// </summary>
        internal static int Emit(List<string> lines, string fileName)
        {
            try
            {
                var target = ServerPaths.ProbeFile(fileName);
                File.WriteAllLines(target, lines, new UTF8Encoding(false));
                Console.Error.WriteLine();
                Console.Error.WriteLine("Also written to " + target);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("(could not write the report file: " + ex.Message + ")");
            }

            return 0;
        }
    }
}
