using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TeklaMcpServer.Weld
{
    /// <summary>
    /// Where an empty WeldingParameterName lands: Tekla builds the weld from the
    /// standard.wld settings file found on its attribute folders, and this reads
    /// the weld size that file sets.
    /// </summary>
    public static class WeldDefaults
    {
        /// <summary>Tekla's default weld settings file.</summary>
        public const string FileName = "standard.wld";

        /// <summary>The first folder with a standard.wld that carries the size
        /// record, the file's own path named so a report says which settings it read.</summary>
        public static (double? sizeMillimetres, string file) Find(IEnumerable<string> folders)
        {
            foreach (string folder in folders)
            {
                try
                {
                    string file = Path.Combine(folder, FileName);
                    // A folder without the file moves on to the next, so folder order sets
                    // precedence.
                    if (!File.Exists(file)) { continue; }
                    double? size = ParseSize(File.ReadAllLines(file));
                    // A file that exists but has no valid size record does not stop the search;
                    // later folders are still tried.
                    if (size != null) { return (size.Value, file); }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
                {
                    // an unreadable folder is skipped
                }
            }
            // Null for both means no folder gave a size; callers must not take it as zero.
            return (null, null);
        }

        /// <summary>standard.wld's size record: a line of exactly the key w_Size (case
        /// as written) and one non-negative millimetre figure with a point as decimal
        /// separator. Anything else is not the record.</summary>
        public static double? ParseSize(IEnumerable<string> lines)
        {
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // The ordinal prefix test is only a fast filter; the exact key check below rejects
                // longer keys such as w_SizeX.
                if (!line.StartsWith("w_Size", StringComparison.Ordinal)) { continue; }
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != 2 || words[0] != "w_Size") { continue; }
                // The invariant culture keeps "6.5" read as 6.5 on machines whose decimal
                // separator is a comma. A negative figure is passed over, and a later record in
                // the file is tried.
                if (double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double size) && size >= 0) { return size; }
            }
            return null;
        }
    }
}
