using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Learn;

/// <summary>
/// A read of the drawings folder alone: what the metadata beside each drawing file says
/// (a plain text file, no Tekla API) and whether given names occur in a .dg file.
/// Nothing is written.
/// </summary>
public sealed class DrawingFileIndex
{
    /// <summary>One drawing's figures, as the drawings folder alone says them.</summary>
    public sealed record Entry(int Versions, string? Author, string? LatestFile);

    /// <summary>
    /// The backreference \1 makes each tag close with its own name. Singleline lets a value run
    /// across line breaks, and the value's surrounding whitespace is left outside the group.
    /// </summary>
    private static readonly Regex Field = new(
        @"<(DrawingGuid|Author|ModifyDate)>\s*(.*?)\s*</\1>",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private readonly Dictionary<string, Entry> _byGuid =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads every .dg.metadata file in a model's drawings folder.
    /// A folder that is not there yields an empty index; a file that cannot be read is skipped.
    /// </summary>
    public static DrawingFileIndex Read(string modelFolder)
    {
        var index = new DrawingFileIndex();
        var folder = Path.Combine(modelFolder, "drawings");
        if (!Directory.Exists(folder))
        {
            return index;
        }

        var savedAt = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var metadata in Directory.GetFiles(folder, "*.dg.metadata"))
        {
            try
            {
                string? drawingGuid = null, author = null;
                long stamp = 0;
                // Any tag other than DrawingGuid or Author is ModifyDate. A stamp that fails to
                // parse becomes 0, the oldest, because TryParse sets 0 on failure.
                foreach (Match field in Field.Matches(File.ReadAllText(metadata, Encoding.GetEncoding(1252))))
                {
                    switch (field.Groups[1].Value)
                    {
                        case "DrawingGuid": drawingGuid = field.Groups[2].Value; break;
                        case "Author": author = field.Groups[2].Value; break;
                        default: long.TryParse(field.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out stamp); break;
                    }
                }
                if (string.IsNullOrWhiteSpace(drawingGuid))
                {
                    continue;
                }
                // The drawing file path is the metadata path less ".metadata", for example
                // "x.dg.metadata" gives "x.dg". It is not checked to exist.
                var file = metadata.Substring(0, metadata.Length - ".metadata".Length);
                index._byGuid.TryGetValue(drawingGuid, out var previous);
                // savedAt always holds a key once _byGuid does, so the indexer is safe when
                // previous is set. On equal stamps the file read later wins, and file order is
                // whatever GetFiles returns.
                var newest = previous is null || stamp >= savedAt[drawingGuid];
                // Versions counts every metadata file with that guid, not only the newest. Author
                // and LatestFile come from the newest by stamp.
                index._byGuid[drawingGuid] = new Entry(
                    (previous?.Versions ?? 0) + 1,
                    newest ? author : previous.Author,
                    newest ? file : previous.LatestFile);
                if (newest)
                {
                    savedAt[drawingGuid] = stamp;
                }
            }
            catch (Exception ex) when (DrawingSettingsFiles.IsFileProblem(ex))
            {
            }
        }
        return index;
    }

    /// <summary>What the drawings folder says of a drawing's file; null when it says nothing.</summary>
    public Entry? For(string drawingGuid)
        => _byGuid.TryGetValue(drawingGuid, out var entry) ? entry : null;

    /// <summary>
    /// The given names that occur as whole words in a .dg file. The file is gzip-compressed
    /// and its bytes are read as ISO-8859-1; the result is empty when it cannot be read.
    /// </summary>
    public static List<string> NamesIn(string? dgFile, IEnumerable<string> names)
    {
        var found = new List<string>();
        if (dgFile is null || !File.Exists(dgFile))
        {
            return found;
        }
        try
        {
            using var input = File.OpenRead(dgFile);
            using var gz = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            gz.CopyTo(output);
            // Code page 28591 maps each byte to one char, so any byte sequence decodes without
            // loss or replacement.
            var text = Encoding.GetEncoding(28591).GetString(output.ToArray());
            foreach (var name in names)
            {
                if (HasWholeWord(text, name))
                {
                    found.Add(name);
                }
            }
        }
        catch (Exception ex) when (DrawingSettingsFiles.IsFileProblem(ex))
        {
            // A failure partway through, such as a corrupt gzip stream (InvalidDataException),
            // clears any matches made so far, so the result is all or nothing.
            found.Clear();
        }
        return found;
    }

    /// <summary>Whether the text holds the word, on its own between characters that cannot be part of one.</summary>
    public static bool HasWholeWord(string text, string word)
    {
        // The search restarts one character past each hit, so overlapping occurrences are also
        // tried. An empty word would match at every position.
        for (var index = text.IndexOf(word, StringComparison.Ordinal); index >= 0;
             index = text.IndexOf(word, index + 1, StringComparison.Ordinal))
        {
            // The ends of the text count as non-word characters, so a word at the very start or
            // end can still match.
            var before = index == 0 ? ' ' : text[index - 1];
            var after = index + word.Length >= text.Length ? ' ' : text[index + word.Length];
            if (!IsWordChar(before) && !IsWordChar(after))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only ASCII letters, digits and '_' bind a word. Accented Latin-1 letters next to a name do
    /// not stop a match.
    /// </summary>
    private static bool IsWordChar(char c) => c == '_' || (c < 128 && char.IsLetterOrDigit(c));
}
