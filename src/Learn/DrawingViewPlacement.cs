using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Learn;

/// <summary>
/// Where views sit on a drawing sheet, in paper millimetres, and what those figures say.
/// No Tekla API: the caller reads the figures, these methods only judge them.
/// </summary>
public static class DrawingViewPlacement
{
    /// <summary>A box more than this times the sheet, in either height or width, says nothing about placement.</summary>
    public const double BoxTooBigFactor = 1.2;

    /// <summary>A view box (xmin ymin xmax ymax, paper mm), or null if the scale is not positive.</summary>
    public static double[]? PaperBox(double originX, double originY, double scale,
                                     double minX, double minY, double maxX, double maxY)
    {
        // Model extents are divided by the scale, so a scale of 0 or less gives no box rather than
        // infinite or flipped figures.
        if (scale <= 0)
        {
            return null;
        }
        return new[]
        {
            Math.Round(originX + minX / scale, 1),
            Math.Round(originY + minY / scale, 1),
            Math.Round(originX + maxX / scale, 1),
            Math.Round(originY + maxY / scale, 1),
        };
    }

    /// <summary>Whether a box lies clear of the sheet: no overlap at all.</summary>
    public static bool BoxIsOutside(double[]? box, double sheetWidth, double sheetHeight)
        => box is not null
           && (box[2] <= 0 || box[0] >= sheetWidth || box[3] <= 0 || box[1] >= sheetHeight);

    /// <summary>
    /// Whether the box says nothing about placement: no box, or one more than
    /// <see cref="BoxTooBigFactor"/> times the sheet in either direction.
    /// </summary>
    public static bool BoxSaysNothing(double[]? box, double sheetWidth, double sheetHeight)
        => box is null || box[2] - box[0] > sheetWidth * BoxTooBigFactor || box[3] - box[1] > sheetHeight * BoxTooBigFactor;

    /// <summary>
    /// Decides whether a view is on the sheet, by the strongest signal that applies.
    /// 'box': a box clear of the sheet is off it. 'marks': for a view that is not shortened,
    /// on when at least half of its marks lie on the sheet. 'box' again: a shortened view, or
    /// one whose box says something, is on. 'unknown' if no signal applies; never a guess.
    /// </summary>
    public static (bool? on, string signal) Decide(double[]? box, double sheetWidth, double sheetHeight,
                                                    bool shortened, IReadOnlyList<(double x, double y)>? marks)
    {
        // An off-sheet box wins over marks, so a view whose box lies clear of the sheet is off
        // even if marks say otherwise.
        if (BoxIsOutside(box, sheetWidth, sheetHeight))
        {
            return (false, "box");
        }
        if (!shortened && marks is { Count: > 0 })
        {
            // Marks on the sheet edge count as on. The view is on when at least half are on, so 2
            // of 4 gives true and 1 of 3 gives false.
            return (marks.Count(m => m.x >= 0 && m.x <= sheetWidth
                                     && m.y >= 0 && m.y <= sheetHeight) * 2 >= marks.Count, "marks");
        }
        if (box is null)
        {
            return (null, "unknown");
        }
        // A shortened view is trusted on its box even when the box is oversized, presumably
        // because its box covers the unshortened extent. A large box on an unshortened view with
        // no marks stays unknown.
        if (shortened || !BoxSaysNothing(box, sheetWidth, sheetHeight))
        {
            return (true, "box");
        }
        return (null, "unknown");
    }

    /// <summary>
    /// Whether a view is shown in the drawing, by its frame: no frame means a zero frame
    /// and false; a frame clear of a known sheet is off it; any other frame is shown.
    /// </summary>
    public static (bool on, string signal) DecideOpen(double[]? frame, double sheetWidth, double sheetHeight)
    {
        if (frame is null)
        {
            return (false, "zeroFrame");
        }
        // A sheet size of zero or less cannot place a frame, so then any frame counts as shown.
        return sheetWidth > 0 && sheetHeight > 0 && BoxIsOutside(frame, sheetWidth, sheetHeight)
            ? (false, "frameOffSheet")
            : (true, "frame");
    }

    /// <summary>
    /// Nullable form of <see cref="DecideOpen(double[], double, double)"/>: a missing frame when every
    /// frame read is zero means the frames say nothing - null (unknown).
    /// </summary>
    public static (bool? on, string signal) DecideOpen(double[]? frame, double sheetWidth, double sheetHeight, bool everyFrameZero)
        => frame is null && everyFrameZero ? (null, "unknown") : DecideOpen(frame, sheetWidth, sheetHeight);

    /// <summary>True when frames were read (more than none) and every one of them was zero.</summary>
    public static bool EveryFrameZero(IReadOnlyList<double[]?> frames)
        => frames.Count > 0 && frames.All(f => f is null);

    /// <summary>
    /// For each row whose value is not true, the pass of the first row with value true that
    /// shares its label, or failing that its sheet tag; null when there is none or when it is
    /// the row's own pass. Rows with value true get null.
    /// </summary>
    /// <param name="rows">pass, label, sheet tag, resolved value - in collection order.</param>
    /// <returns>per row the pass number the value belongs to, or null if none did.</returns>
    public static int?[] SameLabelAs(IReadOnlyList<(int? pass, string? label, string? sheetTag, bool? value)> rows)
    {
        // There are two passes: the first records the first true row per label and per sheet tag,
        // and the second resolves the other rows against those records. Order of rows therefore
        // decides which pass wins.
        var resolution = new int?[rows.Count];
        var byLabel = new Dictionary<string, int>(StringComparer.Ordinal);
        var bySheet = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Rows with no pass number never supply a resolution, even when their value is true.
            if (row.value != true || row.pass is not { } pass)
            {
                continue;
            }
            var label = Key(row.label);
            if (label is not null && !byLabel.ContainsKey(label))
            {
                byLabel[label] = pass;
            }
            var sheet = Key(row.sheetTag);
            if (sheet is not null && !bySheet.ContainsKey(sheet))
            {
                bySheet[sheet] = pass;
            }
        }
        for (var index = 0; index < rows.Count; index++)
        {
            var (pass, label, sheetTag, value) = rows[index];
            if (value == true)
            {
                continue;
            }
            // A label match is tried first. The sheet tag is tried only when the label is empty or
            // has no true row; a label with no match does not block the sheet lookup.
            int? same = Key(label) is { } l && byLabel.TryGetValue(l, out var p) ? p
                : Key(sheetTag) is { } s && bySheet.TryGetValue(s, out var q) ? q : null;
            resolution[index] = same == pass ? null : same;
        }
        return resolution;
    }

    /// <summary>The whitespace-free, upper-cased text, or null if there is nothing of it.</summary>
    private static string? Key(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? null
            : new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant() is { Length: > 0 } key
                ? key
                : null;

    /// <summary>
    /// The common paper sheet a size matches: A0 to A4, either orientation, within 2 mm;
    /// otherwise the size as given, rounded.
    /// </summary>
    public static string SheetName(double width, double height)
    {
        // Orientation is normalised first, so 420x297 and 297x420 both match A3.
        double longer = width >= height ? width : height, shorter = width >= height ? height : width;
        foreach (var (name, l, s) in new[]
            { ("A0", 1189, 841), ("A1", 841, 594), ("A2", 594, 420), ("A3", 420, 297), ("A4", 297, 210) })
        {
            if (Math.Abs(longer - l) <= 2 && Math.Abs(shorter - s) <= 2)
            {
                return name;
            }
        }
        // Invariant culture keeps the separator and digits the same on every machine, for example
        // "1000x707".
        return FormattableString.Invariant($"{Math.Round(width)}x{Math.Round(height)}");
    }

    /// <summary>Which way a view faces, from its normal: plan, elevation or other.</summary>
    public static string Facing(double normalX, double normalY, double normalZ)
    {
        var length = Math.Sqrt(normalX * normalX + normalY * normalY + normalZ * normalZ);
        if (length < 1e-9)
        {
            return "other";
        }
        // The share of the normal on Z, after normalising. Above 0.999 (within about 2.6 degrees
        // of vertical) the view is plan, and below 0.001 it is elevation.
        var upright = Math.Abs(normalZ) / length;
        return upright > 0.999 ? "plan" : upright < 0.001 ? "elevation" : "other";
    }
}
