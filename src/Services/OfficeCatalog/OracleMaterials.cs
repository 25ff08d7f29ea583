using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services.OfficeCatalog
{
    /// <summary>
    /// Materials are stored in matdb.bin files in the environment folders.
    /// The file may be GZip-compressed. Its payload has a 12-byte header, with the
    /// record count at offset 4, and 181-byte records: a type byte, a kind byte, three
    /// reserved zero bytes, then a nul terminated name in the remaining 176 bytes.
    /// When the records do not match that layout, names are matched loosely.
    /// </summary>
    public static class EnvironmentMaterials
    {
        public const int RecordLength = 181;

        public static List<string> Files(string? teklaRoot, IEnumerable<string> folders)
        {
            List<string> roots = [];
            try
            {
                string? environments = teklaRoot == null ? null : Path.Combine(teklaRoot, "Environments");
                if (environments != null && Directory.Exists(environments))
                    roots.AddRange(Directory.GetFiles(environments, "matdb.bin", SearchOption.AllDirectories));
            }
            catch (Exception)
            {
            }
            // A null folder list is treated as empty. A bad entry only skips that entry.
            foreach (string folder in folders ?? [])
            {
                try
                {
                    // Each folder entry may hold several paths separated by semicolons. Blank
                    // pieces are skipped, and environment variables are expanded before matdb.bin
                    // is added.
                    foreach (string path in folder.Split([';'], StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Trim()).Where(p => p.Length > 0))
                    {
                        string candidate = Path.Combine(Environment.ExpandEnvironmentVariables(path), "matdb.bin");
                        if (File.Exists(candidate)) roots.Add(Path.GetFullPath(candidate));
                    }
                }
                catch (Exception)
                {
                }
            }
            // Paths are normalised before the duplicates are removed, without regard to case. A
            // file found under Environments and also through a user folder is listed once.
            return roots.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<(string name, int kind)> Read(string file)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(file);
                // Compressed input is recognised by the GZip magic bytes 0x1f 0x8b. Anything else
                // is parsed as raw bytes.
                byte[] packed = bytes.Length >= 2 && bytes[0] == 0x1f && bytes[1] == 0x8b
                    ? Decompress(bytes) : bytes;
                return Parse(packed);
            }
            catch (Exception)
            {
                return [];
            }
        }

        /// <summary>
        /// Names from all files are merged without regard to case, so the same name in two files
        /// appears once.
        /// </summary>
        public static HashSet<string> Names(IEnumerable<string> files) =>
            files.SelectMany(Read).Select(m => m.name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        public static byte[] Decompress(byte[] bytes)
        {
            if (bytes.Length < 2 || bytes[0] != 0x1f || bytes[1] != 0x8b) return bytes;
            using MemoryStream input = new MemoryStream(bytes);
            using GZipStream gzip = new GZipStream(input, CompressionMode.Decompress);
            using MemoryStream output = new MemoryStream();
            gzip.CopyTo(output);
            return output.ToArray();
        }

        public static List<(string name, int kind)> Parse(byte[] data)
        {
            List<(string name, int kind)> exact = [];
            if (data.Length >= 12)
            {
                int count = BitConverter.ToInt32(data, 4);
                // Rejects a count of zero, a negative count and any count of 100000 or more before
                // any record is read. The long cast keeps the size check from overflowing, so 3
                // records need 12 + 3*181 = 555 bytes at least.
                if (count > 0 && count < 100000 && 12 + (long)count * RecordLength <= data.Length)
                {
                    bool valid = true;
                    for (int i = 0; i < count && valid; i++)
                    {
                        int record = 12 + i * RecordLength;
                        // A record is accepted only with type byte 4, a kind from 1 to 6 and three
                        // zero bytes. One bad record drops the whole exact parse rather than
                        // keeping a partial list.
                        if (data[record] != 4 || data[record + 1] is < 1 or > 6 || data[record + 2] != 0 || data[record + 3] != 0 || data[record + 4] != 0)
                        {
                            valid = false;
                            break;
                        }
                        // The name must end with a nul inside its 176 bytes, otherwise the layout
                        // is treated as not matching.
                        int nameEnd = Array.IndexOf(data, (byte)0, record + 5, 176);
                        if (nameEnd < 0) { valid = false; break; }
                        exact.Add((Encoding.GetEncoding(1252).GetString(data, record + 5, nameEnd - record - 5), data[record + 1]));
                    }
                    if (valid) return exact;
                    // Clears the partial results so the loose scan does not return rows twice.
                    exact.Clear();
                }
            }

            // Code page 28591 maps each byte to one char, so a match index in the text is also its
            // byte offset. That is why text[m.Index + 1] reads the kind byte.
            string text = Encoding.GetEncoding(28591).GetString(data);
            return LooseRecord.Matches(text).Cast<Match>().Select(m => (m.Groups[1].Value, (int)text[m.Index + 1])).ToList();
        }

        /// <summary>
        /// Loose names start with a letter or digit and hold at most 80 printable ASCII chars. The
        /// lazy quantifier stops at the first nul.
        /// </summary>
        private static readonly Regex LooseRecord = new(@"\x04[\x01-\x06]\0\0\0([A-Za-z0-9][ -~]{0,79}?)\0", RegexOptions.CultureInvariant);
    }
    /// <summary>One row of a bolt head-shape table, with its length range, partial-thread
    /// threshold and optional fixed and short thread values.</summary>
    public sealed record BoltHeadRow(
        double D, double Pitch, double S, double K, double E, double P6,
        double From, double To, double PartialFrom,
        double FixedThread = 0, double ShortLength = 0, double ShortThread = 0);

    /// <summary>A standard fastener part table with its key, standard, code and rows.</summary>
    public sealed class BoltPartTable<T>
    {
        public string Key { get; init; } = "";
        public string Standard { get; init; } = "";
        public string Code { get; init; } = "";
        public IReadOnlyList<T> Rows { get; init; } = [];
    }

    public sealed record NutRow(double D, double M, double S, double E);

    public sealed record WasherRow(double D, double D1, double D2, double H);

    public sealed class BoltGeometry
    {
        public string Key { get; init; } = "";
        public string Standard { get; init; } = "";
        public IReadOnlyList<BoltHeadRow> Rows { get; init; } = [];

        /// <summary>The selected standard's nominal length increment.</summary>
        public double LengthStep { get; init; }
        /// <summary>
        /// Sizes are compared with a tolerance of 1e-6. The first matching row wins, and null means
        /// no row for that size.
        /// </summary>
        public BoltHeadRow? Row(double d) => Rows.FirstOrDefault(r => Math.Abs(r.D - d) < 1e-6);

        /// <summary>The thread-size name rule for the nut and washer names.</summary>
        public string ThreadRule { get; init; } = "";

        /// <summary>The default nut name.</summary>
        public string DefaultNut { get; init; } = "";

        /// <summary>The default washer name.</summary>
        public string DefaultWasher { get; init; } = "";
    }
}
