using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Dxf;

/// <summary>The PDFs already plotted for a drawing — the PDF sitting beside the drawing.</summary>
internal static class SheetPdfs
{
    // A PDF is filed a short way up the share from the drawing: beside it, a few folders further up,
    // or in a pdf folder at one of those levels. Those few levels only.
    private const int LevelsUp = 4;
    /// <summary>
    /// At most this many PDFs are returned, the first in case-insensitive path order.
    /// </summary>
    private const int MaxListed = 5;
    // A folder with more PDFs than this is read no further.
    private const int MaxFilesPerFolder = 2000;

    // Greek capitals that look like Latin ones, folded to Latin so a name typed in either script matches.
    private const string GreekLookAlikes = "ΑΒΕΖΗΙΚΜΝΟΡΤΥΧ";
    /// <summary>
    /// Must stay the same length and order as GreekLookAlikes: each Greek capital maps to the Latin
    /// letter at the same index.
    /// </summary>
    private const string LatinLookAlikes = "ABEZHIKMNOPTYX";

    public static IReadOnlyList<string> Find(string drawingPath)
    {
        try
        {
            // The drawing name is folded the same way as each PDF name, so a Greek "Α" on either
            // side compares equal to a Latin "A".
            string baseName = Fold(Path.GetFileNameWithoutExtension(drawingPath));
            // Null when the name does not start with a code; then only an exact name match counts.
            string? code = SheetCode(baseName);

            var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            string? dir = Path.GetDirectoryName(drawingPath);
            // up runs 0..LevelsUp, so the drawing's own folder and four parents are searched,
            // stopping early at a drive root where the parent is null.
            for (int up = 0; up <= LevelsUp && !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir), up++)
            {
                foreach (string folder in Folders(dir!))
                {
                    // Take stops the enumeration itself, so a huge folder is not listed to the
                    // end.
                    foreach (string pdf in Directory.EnumerateFiles(folder, "*.pdf").Take(MaxFilesPerFolder))
                    {
                        string name = Fold(Path.GetFileNameWithoutExtension(pdf));
                        // A PDF matches on the whole folded name or on a shared leading code:
                        // "4610-250.pdf" matches drawing "4610-B".
                        if (string.Equals(name, baseName, StringComparison.OrdinalIgnoreCase)
                            || (code != null && string.Equals(SheetCode(name), code, StringComparison.OrdinalIgnoreCase)))
                            found.Add(pdf);
                    }
                }
                // Lower levels are not searched once a level yields a match, so a nearer folder's
                // PDFs hide farther ones.
                if (found.Count > 0) break;   // the nearest folder that has them wins
            }
            return found.Take(MaxListed).ToList();
        }
        catch (Exception ex) when (IsFileSystemFailure(ex))
        {
            // Any unreadable folder anywhere in the walk discards matches already found in nearer
            // ones.
            return [];   // a share this machine can't read is the same as one with no PDFs
        }
    }

    // The folder itself first, then any "pdf" or "pdfs" folder in it.
    private static IEnumerable<string> Folders(string dir)
    {
        yield return dir;
        // Enumerated lazily, so listing errors arise inside Find's loop and are caught there.
        foreach (string sub in Directory.EnumerateDirectories(dir))
        {
            string name = Path.GetFileName(sub);
            if (string.Equals(name, "pdf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "pdfs", StringComparison.OrdinalIgnoreCase))
                yield return sub;
        }
    }

    private static string Fold(string name)
    {
        char[] chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            int look = GreekLookAlikes.IndexOf(chars[i]);
            if (look >= 0) chars[i] = LatinLookAlikes[look];
        }
        return new string(chars);
    }

    private static string? SheetCode(string name)
    {
        // The name is trimmed so leading spaces do not stop the start-anchored match.
        Match match = Code.Match(name.Trim());
        return match.Success ? match.Value : null;
    }

    // The failures a share this account can't read produces. Everything else propagates.
    private static bool IsFileSystemFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException      // a share this account can't open or list
           or ArgumentException                               // a malformed path
           or NotSupportedException                           // a path format the platform refuses outright
           or System.Security.SecurityException;

    // The drawing code at the start of the name: "4610" of "4610-250", "SE-005" of "SE-005-A".
    // The digits must end the code, so "270020" doesn't match "2700" and hand back another drawing's PDFs.
    private static readonly Regex Code = new(
        @"^(?:[A-Za-z]+-)?[A-Za-z]*\d+(?![0-9A-Za-z])", RegexOptions.CultureInvariant);
}
