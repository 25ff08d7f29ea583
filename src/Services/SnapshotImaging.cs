using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace TeklaMcpServer.Services;

/// <summary>
/// Shared by the drawing and model snapshot services: where a snapshot's PNG is staged, how it is sized
/// and cropped, and how much ink it holds.
/// </summary>
internal static class SnapshotImaging
{
    /// <summary>
    /// Target encoded size, not naive resolution. <see cref="Process"/> keeps shrinking until the PNG is at
    /// or under this.
    /// </summary>
    public const int MaxPngBytes = 400 * 1024;

    /// <summary>
    /// The tallest any processed snapshot is ever rendered at; the requested width is capped separately.
    /// </summary>
    public const int MaxHeightPx = 1600;

    /// <summary>
    /// Ink fraction below which a snapshot is treated as nearly empty.
    /// </summary>
    public const double NearlyEmptyInk = 0.005;

    /// <summary>
    /// Temp folder for staging snapshot files; created if missing.
    /// </summary>
    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "TeklaMcpServer", "snapshots");
        // CreateDirectory does nothing when the folder already exists, so every call can safely
        // make sure the folder is there.
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A fresh, not-yet-existing path inside <see cref="TempFolder"/>.</summary>
    public static string NewTempPath(string prefix, string extension)
        => Path.Combine(TempFolder(), $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}{extension}");

    /// <summary>
    /// Read a staged file and best-effort delete it in one step.
    /// </summary>
    public static byte[] ReadAndDelete(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // If the read throws, the delete is never reached and the file stays for CleanOld.
        TryDelete(path);
        return bytes;
    }

    /// <summary>Best-effort delete.</summary>
    public static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception)
        {
            // A locked or vanished staging file is nobody's failure - the next cleanup pass takes it.
        }
    }

    /// <summary>
    /// Sweep staging files older than an hour that earlier calls left behind.
    /// </summary>
    public static void CleanOld()
    {
        try
        {
            // Any failure while listing the folder is swallowed, so cleanup never fails the
            // snapshot that triggered it.
            foreach (var file in new DirectoryInfo(TempFolder()).GetFiles())
            {
                // Both sides are UTC, so a change of local clock offset does not shift the
                // one-hour cutoff.
                if (file.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1))
                    TryDelete(file.FullName);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Fraction of pixels that differ between two same-sized PNGs: 0.0 identical, 1.0 nothing in common.
    /// A different-sized or empty pair counts as 1.0, so a caller reading
    /// this as corroboration never mistakes "could not compare" for agreement.
    /// </summary>
    public static double ChangedFraction(byte[] a, byte[] b)
    {
        using var first = new MemoryStream(a);
        using var second = new MemoryStream(b);
        using var bitmapA = new Bitmap(first);
        using var bitmapB = new Bitmap(second);
        // Any size mismatch returns 1.0 before pixels are read, because both arrays must have the
        // same length for the index-by-index comparison.
        if (bitmapA.Width != bitmapB.Width || bitmapA.Height != bitmapB.Height ||
            bitmapA.Width == 0 || bitmapA.Height == 0) return 1.0;
        var pixelsA = Pixels(bitmapA);
        var pixelsB = Pixels(bitmapB);
        int changed = 0;
        for (int i = 0; i < pixelsA.Length; i++)
            if (pixelsA[i] != pixelsB[i]) changed++;
        // The comparison is exact ARGB equality, with no tolerance, unlike InkFraction.
        return (double)changed / pixelsA.Length;
    }

    /// <summary>
    /// Fraction of pixels that differ noticeably from their row's most common color - 0.0 for a uniform
    /// image (solid fill, or an all-white drawing page).
    /// </summary>
    public static double InkFraction(byte[] png)
    {
        using var stream = new MemoryStream(png);
        using var image = new Bitmap(stream);
        if (image.Width == 0 || image.Height == 0) return 0;
        var pixels = Pixels(image);
        int offDominant = 0;
        // Reused across rows rather than allocated once per row.
        var counts = new Dictionary<int, int>();
        for (int y = 0; y < image.Height; y++)
        {
            counts.Clear();
            int row = y * image.Width;
            // Seed the scan from the row's own first pixel so the dominant candidate is always a real pixel.
            int dominant = pixels[row];
            int dominantCount = 0;
            for (int x = row; x < row + image.Width; x++)
            {
                counts.TryGetValue(pixels[x], out int existing);
                counts[pixels[x]] = ++existing;
                // On a tie, the color that first reached the highest count stays dominant, because
                // the comparison is strictly greater.
                if (existing > dominantCount) { dominantCount = existing; dominant = pixels[x]; }
            }

            for (int x = row; x < row + image.Width; x++)
            {
                // Tolerant of small color noise rather than exact bit-equality.
                if (Differs(pixels[x], dominant, 24)) offDominant++;
            }
        }
        // The denominator is every pixel in the image, so a single fully inked row in a 100-row
        // image gives 0.01.
        return (double)offDominant / pixels.Length;
    }

    private static bool Differs(int a, int b, int tolerance)
        => Math.Abs(((a >> 16) & 0xff) - ((b >> 16) & 0xff)) > tolerance
            || Math.Abs(((a >> 8) & 0xff) - ((b >> 8) & 0xff)) > tolerance
            || Math.Abs((a & 0xff) - (b & 0xff)) > tolerance;

    /// <summary>Raw ARGB, row-major. Reads the pixel buffer once instead of a GetPixel call per pixel.</summary>
    private static int[] Pixels(Bitmap image)
    {
        var rect = new Rectangle(0, 0, image.Width, image.Height);
        // Locking as 32bppArgb converts any source format to the layout that Differs and the
        // equality checks in ChangedFraction expect.
        var data = image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var pixels = new int[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * image.Width, image.Width);
            return pixels;
        }
        finally { image.UnlockBits(data); }
    }

    public sealed record ImageSize(int Width, int Height);

    /// <summary>Pixel dimensions of a PNG.</summary>
    public static ImageSize SizeOf(byte[] png)
    {
        using var stream = new MemoryStream(png);
        // validateImageData=false: header-only, never decodes pixels.
        using var image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
        return new ImageSize(image.Width, image.Height);
    }

    /// <summary>
    /// Maps a region in sheet millimetres (y up) onto a raster holding the whole sheet at an
    /// aspect-preserving, centered fit (scale = min(W/w, H/h)).
    /// Rounds outward so the crop never cuts a part that is visible on the sheet. Null
    /// when the sheet size is unusable or the region is under 2 px, which makes the caller keep the uncropped image.
    /// </summary>
    public static Rectangle? SheetRegionToPixels(
        double minX, double minY, double maxX, double maxY,
        double sheetWidthMm, double sheetHeightMm, int imageWidth, int imageHeight)
    {
        if (sheetWidthMm <= 0 || sheetHeightMm <= 0) return null;
        // For a 1000x800 image of a 420x297 mm sheet, scale = min(2.381, 2.694) = 2.381 px/mm. The
        // sheet then fills the width, and emptyY = (800 - 707.1) / 2 ≈ 46.4 px of margin above and
        // below.
        double scale = Math.Min(imageWidth / sheetWidthMm, imageHeight / sheetHeightMm);
        double emptyX = (imageWidth - sheetWidthMm * scale) / 2.0;
        double emptyY = (imageHeight - sheetHeightMm * scale) / 2.0;

        // Min and Max accept the region's corners in either order.
        double pixelMinX = emptyX + Math.Min(minX, maxX) * scale;
        double pixelMaxX = emptyX + Math.Max(minX, maxX) * scale;
        // Sheet Y points up and raster Y points down. The region's larger Y therefore gives the
        // smaller pixel row, which becomes the top.
        double pixelMinY = imageHeight - emptyY - Math.Max(minY, maxY) * scale;
        double pixelMaxY = imageHeight - emptyY - Math.Min(minY, maxY) * scale;

        // Floor on the low edge and Ceiling on the high edge round outward. The result is then
        // clamped to the raster, so a region partly off the sheet is trimmed.
        int left = (int)Math.Max(0, Math.Floor(pixelMinX));
        int right = (int)Math.Min(imageWidth, Math.Ceiling(pixelMaxX));
        int top = (int)Math.Max(0, Math.Floor(pixelMinY));
        int bottom = (int)Math.Min(imageHeight, Math.Ceiling(pixelMaxY));
        // A region thinner than 2 px in either direction yields null.
        return right - left >= 2 && bottom - top >= 2
            ? new Rectangle(left, top, right - left, bottom - top)
            : null;
    }

    /// <summary>
    /// Downscale and crop, then keep shrinking until the encoded PNG fits the target size. The
    /// encoded size is what actually reaches the model, and it does not scale linearly with pixel
    /// count, so one pass cannot be trusted to land under the limit - it is measured instead.
    /// </summary>
    /// <param name="source">PNG bytes as produced by the host.</param>
    /// <param name="crop">Region in source pixels, or null for the whole image.</param>
    /// <param name="maxWidth">Cap on the output's width.</param>
    /// <param name="maxBytes">Cap on the encoded output.</param>
    public static Processed Process(byte[] source, Rectangle? crop, int maxWidth, int maxBytes = MaxPngBytes)
    {
        using var stream = new MemoryStream(source);
        using var bitmap = new Bitmap(stream);
        var region = crop ?? new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        // A crop that sticks out of the image is trimmed to the image bounds. Only a crop with no
        // overlap at all throws.
        region.Intersect(new Rectangle(0, 0, bitmap.Width, bitmap.Height));
        if (region.Width < 1 || region.Height < 1)
            throw new InvalidOperationException("The crop region lies outside the image.");

        // The scale never goes above 1.0, so a small region is never upscaled. For example, a
        // 3000x2000 region with maxWidth 1200 gives min(0.4, 0.8) = 0.4, which renders at
        // 1200x800.
        double scale = Math.Min(1.0, Math.Min(maxWidth / (double)region.Width, MaxHeightPx / (double)region.Height));

        int passes = 0;
        while (true)
        {
            passes++;
            // Max(1, ...) keeps both dimensions positive after rounding at small scales.
            int outWidth = Math.Max(1, (int)Math.Round(region.Width * scale));
            int outHeight = Math.Max(1, (int)Math.Round(region.Height * scale));
            var encoded = Render(bitmap, region, outWidth, outHeight);
            // Three exits: under the byte cap, a 12th pass, or an output narrower than 64 px. Only
            // the first guarantees the size, so a returned PNG can still exceed maxBytes. Callers
            // can see this by comparing Png.Length with the cap.
            if (encoded.Length <= maxBytes || passes >= 12 || outWidth < 64)
                return new Processed(encoded, outWidth, outHeight, bitmap.Width, bitmap.Height,
                    crop.HasValue ? region : null, scale, passes);
            // Each retry renders 80% of the previous width and height, about 64% of the pixels. By
            // the 12th pass the scale is 0.8^11, roughly 0.086 of the starting scale.
            scale *= 0.8;
        }
    }

    private static byte[] Render(Bitmap source, Rectangle region, int width, int height)
    {
        // The output is 24bpp on a white background, so any transparency in the source is
        // flattened to white.
        using var output = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(output))
        {
            graphics.Clear(Color.White);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            // Extend the edge past the crop rather than reaching outside it: without
            // this, the filter's window at the crop border blends in whatever the source holds
            // beyond the region.
            using var attributes = new ImageAttributes();
            attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
            graphics.DrawImage(source,
                new Rectangle(0, 0, width, height),
                region.X, region.Y, region.Width, region.Height,
                GraphicsUnit.Pixel, attributes);
        }

        using var buffer = new MemoryStream();
        output.Save(buffer, ImageFormat.Png);
        return buffer.ToArray();
    }

    /// <summary>The outcome of decoding, resizing and cropping one PNG.</summary>
    public sealed record Processed(byte[] Png, int Width, int Height, int SourceWidth, int SourceHeight,
        Rectangle? Crop, double Scale, int Passes);
}

/// <summary>
/// What a snapshot produced, plus every reason part of it could not be.
/// </summary>
internal sealed class SnapshotPayload<TInfo>
{
    public SnapshotPayload(byte[] png, TInfo info, List<string> warnings)
    {
        Png = png;
        Info = info;
        Warnings = warnings;
    }

    public byte[] Png { get; }
    public TInfo Info { get; }

    /// <summary>Human-readable notes on anything that grounds less than it appears to. Empty = all clean.</summary>
    public List<string> Warnings { get; }
}

/// <summary>Sheet millimetres, Y up.</summary>
internal sealed record SheetRegion(double X1, double Y1, double X2, double Y2);
