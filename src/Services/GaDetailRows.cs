using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The pure policy of obdedor_create_ga_drawing's detail step:
    /// time budgets, which places a sheet's views show, where a detail's
    /// title goes, and what the result says about each detail. No Tekla types.
    /// </summary>
    internal static class GaDetailRows
    {
        /// <summary>The time allowed per sheet, in seconds.</summary>
        public const int SecondsPerSheet = 90;

        /// <summary>The most seconds one graph render may take.</summary>
        public const int GraphSeconds = 60;

        /// <summary>What must stay free after the graph render for the drawing
        /// itself: the writer, the verify pass and the marks write.</summary>
        public const int ReserveSeconds = 30;

        /// <summary>How far past a basic view's measured extent a place still
        /// counts as shown by that view.</summary>
        public const double BasicViewMarginMm = 300.0;

        /// <summary>The room a detail's title needs beside the detail's box.</summary>
        public const double TextRoomMm = 10.0;

        /// <summary>The longest detail mark text written.</summary>
        public const int MaxTextChars = 240;

        /// <summary>How far a member may stick out of a slice frustum's profile
        /// and still count as shown.</summary>
        public const double ContainMarginMm = 50.0;

        /// <summary>The seconds a graph render may take with
        /// <paramref name="secondsLeft"/> of the call left: what remains after the
        /// reserve, at most GraphSeconds and at least 5.</summary>
        public static int GraphBudget(double secondsLeft) =>
            (int)Math.Max(5.0, Math.Min(GraphSeconds, Math.Floor(secondsLeft - ReserveSeconds)));

        /// <summary>True when some 2D view of the over-all placement shows
        /// <paramref name="point"/>. Slice frusta answer with their contain
        /// margin; basic views get a 300 mm stretch on a measured extent, and a
        /// view whose extent is unknown counts as showing.</summary>
        public static bool ShownOnSheet(IReadOnlyList<GaViewPlan> views, double[] extent, double[] point)
        {
            // Any single 2D view that shows the point is enough; 3D views never decide.
            foreach (GaViewPlan view in views)
            {
                if (string.Equals(view.Kind, "3d", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                GaSliceView slice = view.Slice;
                if (slice != null)
                {
                    if (InSlice(slice, point, ContainMarginMm))
                    {
                        return true;
                    }

                    // A slice view that misses the point does not fall through to the extent
                    // check.
                    continue;
                }

                // With no usable extent a basic view counts as showing everything, so the method
                // returns true at the first basic view.
                if (extent == null || extent.Length != 6)
                {
                    return true;
                }

                // extent is min X,Y,Z followed by max X,Y,Z. With a max X of 5000, a point at X
                // 5250 is still shown and one at 5400 is not.
                if (point[0] >= extent[0] - BasicViewMarginMm && point[0] <= extent[3] + BasicViewMarginMm &&
                    point[1] >= extent[1] - BasicViewMarginMm && point[1] <= extent[4] + BasicViewMarginMm &&
                    point[2] >= extent[2] - BasicViewMarginMm && point[2] <= extent[5] + BasicViewMarginMm)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool InSlice(GaSliceView slice, double[] p, double margin)
        {
            double[] axisX = slice.AxisX, axisY = slice.AxisY;
            // Cross product of the view axes gives the depth axis of the slice.
            var axisZ = new[]
            {
                axisX[1] * axisY[2] - axisX[2] * axisY[1],
                axisX[2] * axisY[0] - axisX[0] * axisY[2],
                axisX[0] * axisY[1] - axisX[1] * axisY[0],
            };
            var profile = new[] { Dot(p, axisX), Dot(p, axisY), Dot(p, axisZ) };
            for (int index = 0; index < 3; index++)
            {
                // Min and max are ordered per axis, so a slice stored with its bounds reversed
                // still tests correctly.
                double low = Math.Min(slice.Min[index], slice.Max[index]);
                double high = Math.Max(slice.Min[index], slice.Max[index]);
                if (profile[index] < low - margin || profile[index] > high + margin)
                {
                    return false;
                }
            }

            return true;
        }

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        /// <summary>Where a detail's title goes, in the sheet frame (Y up): just
        /// below its bottom edge when there is room there, else just above its
        /// top edge - unless that would run past a known sheet height, in which
        /// case it stays below.</summary>
        public static (double x, double y) TextAnchor(double minX, double minY, double maxY, double? sheetHeight)
        {
            // The title goes below when there are 10 mm after the 6 mm gap, for example a minY of
            // 16; it also stays below if going above would pass the sheet height, even when there
            // is no room below.
            if (minY - 6.0 >= TextRoomMm
                || (sheetHeight != null && maxY + 4.0 + TextRoomMm > sheetHeight.Value))
            {
                return (minX, minY - 6.0);
            }

            return (minX, maxY + 4.0);
        }

        /// <summary>The result's detail note for a detail the call's time budget
        /// did not reach.</summary>
        public static string NotReachedNote(int budgetSeconds, bool split) =>
            "Not reached: the call's time budget of " + budgetSeconds.ToString(CultureInfo.InvariantCulture)
            + " s ran out before this detail; obdedor_edit_drawing_views action=addDetail adds it to this drawing"
            + (split ? " (calling again with the SAME arguments makes the sheets not created yet, not the details of made ones)." : ".");

        /// <summary>A group's p12-shaped row with its call-specific result state.</summary>
        public static GaDetailRowDto Row(
            ErectionDetailGroup group,
            string note = null)
        {
            // Places are rounded to 0.1 mm; TypicalFor is reported only when the group has more
            // than one place.
            return new GaDetailRowDto(
                group.Kind,
                group.Title,
                group.Drawn.At,
                group.Drawn.Why,
                group.Drawn.Point.Select(v => Math.Round(v, 1)).ToArray(),
                group.Drawn.Members,
                group.Places.Count > 1 ? group.TypicalFor : null,
                null,
                null,
                null,
                null,
                false,
                note,
                null);
        }

        public static List<GaDetailRowDto> DryRows(
            IReadOnlyList<ErectionDetailGroup> groups) =>
            groups?.Select(group => Row(
                    group,
                    "would add a detail view at 1:" + ErectionDetailRules.ScaleOf(group.Kind).ToString("0", CultureInfo.InvariantCulture) + " cut from the GA view that shows the place best"))
                .ToList();

        /// <summary>A group's detail mark: its title (cut at 80 characters) and
        /// place, then the places it is typical for, cut to MaxTextChars with an
        /// "and N more" tail.</summary>
        public static string Text(ErectionDetailGroup group)
        {
            // Titles longer than 80 characters are cut to 77 plus "..." so the result is exactly
            // 80.
            string title = group.Title.Length <= 80 ? group.Title : group.Title.Substring(0, 77) + "...";
            string text = "Detail: " + title + " at " + group.Drawn.At;
            List<string> duplicates = group.TypicalFor;
            if (duplicates.Count == 0)
            {
                return text;
            }

            text += "; typical for ";
            for (int index = 0; index < duplicates.Count; index++)
            {
                // The tail is reserved before each piece is added, so an early stop always fits
                // the "and N more" count. With 5 duplicates, stopping at the third gives "and 3
                // more".
                int remaining = duplicates.Count - index;
                string piece = (index == 0 ? string.Empty : ", ") + duplicates[index];
                string tail = remaining > 1
                    ? FormattableString.Invariant($" and {remaining - 1} more")
                    : string.Empty;
                if (text.Length + piece.Length + tail.Length > MaxTextChars)
                {
                    // Counts the current piece too, since it was not added.
                    return text + FormattableString.Invariant($" and {remaining} more");
                }

                text += piece;
            }

            return text;
        }

        /// <summary>The result with a note appended to Message and, for a real
        /// write, a recount of the rows that made a view.</summary>
        public static CreateGaDrawingResultDto WithDetailNote(this CreateGaDrawingResultDto result, string note)
        {
            if (note == null)
            {
                return result;
            }

            IReadOnlyList<GaDetailRowDto> rows = result.Details;
            // Dry runs make no views, so no "made" count is added to them.
            string recount = result.DryRun || rows == null
                ? string.Empty
                : " " + rows.Count(d => d.Created).ToString(CultureInfo.InvariantCulture) + " of " + rows.Count.ToString(CultureInfo.InvariantCulture) + " detail view(s) made (see details).";
            return result with { Message = result.Message + " " + note + recount };
        }

        /// <summary>The detail block's trailing note: what the places were read
        /// from and, when there were more than were chosen, how the cap
        /// narrowed them.</summary>
        public static string Note(string source, int found, int chosen, int max) => Note(source, found, chosen, max, 0);

        /// <summary>As above, and naming how many places of the sheet's members
        /// no 2D view of that sheet showed.</summary>
        public static string Note(string source, int found, int chosen, int max, int notShown)
        {
            string narrowed = found > chosen
                ? "; the first " + chosen.ToString(CultureInfo.InvariantCulture) + ", one kind at a time, are drawn (maxDetails " + max.ToString(CultureInfo.InvariantCulture) + ")."
                : ".";
            string shown = notShown > 0
                ? " " + notShown.ToString(CultureInfo.InvariantCulture) + " place(s) of the sheet's members that no 2D view of this sheet shows were left out (another sheet or a view of them shows them)."
                : string.Empty;
            return "Detail places from " + source + ": " + found.ToString(CultureInfo.InvariantCulture)
                   + " group(s) of places that look alike" + narrowed + shown;
        }
    }
}
