namespace TeklaMcpServer.Services.OfficeCatalog;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

// Tekla's own bolt catalog rows, read from the screwdb.db files under <teklaRoot>\Environments. A file can be
// gzip-compressed.
//   header   12 bytes: int count at 4, int recordSize (116) at 8
//   record  117 bytes: byte deleted, string name (44), float diameter, float length, string din (28),
//                      int type at 81, then p1..p6 as floats at 93..116
public static class EnvironmentBolts
{
    /// <summary>
    /// One record is the deleted byte plus the header's recordSize of 116, so 117; TryRead rejects
    /// any other recordSize.
    /// </summary>
    public const int Stride = 117;

    // The screwdb.db files under <teklaRoot>\Environments; none when the folder is missing or cannot be listed.
    public static List<string> Files(string? teklaRoot)
    {
        try
        {
            string? dir = teklaRoot == null ? null : Path.Combine(teklaRoot, "Environments");
            // Distinct on the full path, ignoring case, so one file reached by two spellings is
            // read once.
            return dir != null && Directory.Exists(dir)
                ? Directory.GetFiles(dir, "screwdb.db", SearchOption.AllDirectories).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
        }
        catch (Exception) { return new List<string>(); }
    }

    // The rows of one environment file, in order; an empty list when the file is missing or not in this layout.
    // Callers that must tell "missing" from "empty" use TryRead, which says why a file was rejected.
    public static List<BassRow> Read(string file)
        => TryRead(file, out List<BassRow> rows, out _) ? rows : new List<BassRow>();

    // A file that is there but not read (an error while reading, or an unrecognised layout) is a failure for the
    // caller to report; gzip is undone on the whole buffer.
    public static bool TryRead(string file, out List<BassRow> rows, out string? reason)
    {
        rows = new List<BassRow>();
        reason = null;
        byte[] data;
        try
        {
            data = SharedFileRead.ReadAllBytes(file);
            // The two gzip magic bytes; a file without them is read as the raw layout.
            if (data.Length > 2 && data[0] == 0x1F && data[1] == 0x8B)
            {
                using var zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
                using var u = new MemoryStream();
                zip.CopyTo(u);
                data = u.ToArray();
            }
        }
        catch (Exception error) { reason = file + " exists but could not be read: " + error.Message; return false; }
        // The count is at offset 4 and the record size at offset 8, so fewer than 12 bytes has no
        // full header.
        if (data.Length < 12)
        {
            reason = file + " exists but is too short to be a bolt catalog (" + data.Length.ToString(CultureInfo.InvariantCulture) + " bytes).";
            return false;
        }
        int count = BitConverter.ToInt32(data, 4);
        int recordSize = BitConverter.ToInt32(data, 8);
        // The size test is done in long, so a huge count cannot overflow; e.g. 10 records need 12
        // + 10 × 117 = 1182 bytes.
        if (recordSize + 1 != Stride || count < 0 || 12L + count * (long)Stride > data.Length)
        {
            reason = file + " exists but its layout is not the one this server reads (record size " + recordSize.ToString(CultureInfo.InvariantCulture)
                + ", expected " + (Stride - 1).ToString(CultureInfo.InvariantCulture) + "; " + count.ToString(CultureInfo.InvariantCulture)
                + " records in " + data.Length.ToString(CultureInfo.InvariantCulture) + " bytes).";
            return false;
        }
        // The deleted byte is not read, so deleted records are returned as well.
        for (int i = 0; i < count; i++)
        {
            int at = 12 + i * Stride;   // the record, starting with the deleted flag
            var row = new BassRow
            {
                Name = Text(data, at + 1, 44),
                Diameter = BitConverter.ToSingle(data, at + 45),
                Length = BitConverter.ToSingle(data, at + 49),
                Din = Text(data, at + 53, 28),
                Type = BitConverter.ToInt32(data, at + 81),
            };
            for (int i3 = 0; i3 < 6; i3++)
            {
                // The floats are rounded to 4 decimals, so single-precision noise does not spoil
                // exact comparisons later.
                row.P[i3] = Math.Round(BitConverter.ToSingle(data, at + 93 + 4 * i3), 4);
            }
            row.Diameter = Math.Round(row.Diameter, 4);
            row.Length = Math.Round(row.Length, 4);
            rows.Add(row);
        }
        return true;
    }

    // The bolt rows of the standard `from` in Tekla's environment files, compared with the heads of `geometry`;
    // empty when the geometry is unknown.
    public static List<string> CheckFrom(string? teklaRoot, string from, string geometryKey)
    {
        BoltGeometry? geometry = IsoBoltTables.Geometry(geometryKey);
        if (geometry == null)
        {
            return new List<string>();
        }
        var rows = new List<string>();
        bool inEnvironment = false;
        foreach (string file in Files(teklaRoot))
        {
            // Din is matched case-sensitively, and only bolt rows are compared with the geometry.
            List<BassRow> found = Read(file).Where(r => r.IsBolt && string.Equals(r.Din, from, StringComparison.Ordinal)).ToList();
            if (found.Count == 0)
            {
                continue;
            }
            inEnvironment = true;
            // Each environment holding the standard adds its own comparison, labelled by its path
            // under Environments.
            rows.AddRange(BoltStandardCompare.AgainstGeometry(found, from, geometry, from + " in " + EnvironmentName(teklaRoot, file)));
        }
        if (!inEnvironment)
        {
            rows.Add(from + " is in none of Tekla's environment files, so its heads are compared with " + geometry.Standard + " only at ensure (the model's own copy).");
        }
        else
        {
            rows.Add("Tekla's environment files were compared; the model's own copy of " + from + " is compared with " + geometry.Standard + " again at ensure, and that is the one copied.");
        }
        return rows;
    }

    private static string EnvironmentName(string? teklaRoot, string file)
    {
        string? dir = teklaRoot == null ? null : Path.Combine(teklaRoot, "Environments");
        // A file outside the Environments folder is named by its full path.
        return dir != null && file.StartsWith(dir, StringComparison.OrdinalIgnoreCase) ? "the environment " + file.Substring(dir.Length).TrimStart('\\') : file;
    }

    // The NUL-padded ANSI (CP1252) text at file offsets [at, at + max).
    private static string Text(byte[] data, int at, int max)
    {
        int end = at;
        // Stops at the first NUL, at the field width or at the end of the data, whichever comes
        // first.
        while (end < at + max && end < data.Length && data[end] != 0) { end++; }
        return Encoding.GetEncoding(1252).GetString(data, at, end - at);
    }
}
