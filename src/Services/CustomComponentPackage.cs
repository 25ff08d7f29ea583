using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace TeklaMcpServer.Services;

/// <summary>
/// A custom component package — the file Tekla writes to Export a custom component (a .uel, gzip
/// underneath, or the bare container). This is the one place this server reads the format; everything
/// else treats it as an opaque attachment.
///
/// The container:
///   repeated: "&lt;FileInfo&gt;&lt;Name&gt;" {name} "&lt;/Name&gt;&lt;Size&gt;" {bytes} "&lt;/Size&gt;"
///             "&lt;Compressed&gt;" {digits} "&lt;/Compressed&gt;&lt;/FileInfo&gt;" "\n" {file bytes}
/// The files are {name}.inp (the dialog, plain text), {name}.uel_temp (the definition, binary),
/// {name}_ec_uel.xml (the catalog item, UTF-8) and uel_name.txt.
///
/// A rename rewrites the name everywhere it is stored, with the inner hash (<see cref="StringHash"/>)
/// recomputed and the dialog header checked; any other occurrence of the name is reported, not guessed at.
/// </summary>
public sealed class CustomComponentPackage
{
    /// <summary>The longest component name the definition holds: 28 characters.</summary>
    public const int MaxNameLength = 28;

    /// <summary>
    /// Code page 28591 is Latin-1. It maps all 256 byte values one-to-one to chars, which lets text
    /// edits keep the other bytes intact.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    private static readonly byte[] FrameStart = Encoding.ASCII.GetBytes("<FileInfo><Name>");
    private static readonly byte[] NameEnd = Encoding.ASCII.GetBytes("</Name><Size>");
    private static readonly byte[] SizeEnd = Encoding.ASCII.GetBytes("</Size><Compressed>");
    private static readonly byte[] FrameEnd = Encoding.ASCII.GetBytes("</Compressed></FileInfo>\n");
    private const int RecordLength = 46;
    private const int RecordStringOffset = 17;
    private const int RecordHashOffset = 9;
    private const string DefinitionSuffix = ".uel_temp";
    private const string DialogSuffix = ".inp";
    private const string CatalogSuffix = "_ec_uel.xml";
    private const string UelNameFile = "uel_name.txt";

    private CustomComponentPackage(bool gzipped, IReadOnlyList<UelFrame> frames)
    {
        Gzipped = gzipped;
        Frames = frames;
    }

    /// <summary>Whether the file was gzip-wrapped (an Export file) rather than the bare container (an
    /// XS_UEL_FILE_PATH source path). The written bytes follow the read bytes.</summary>
    public bool Gzipped { get; }

    public IReadOnlyList<UelFrame> Frames { get; }

    /// <summary>The name(s) the package defines, from its file names.</summary>
    public IReadOnlyList<string> ComponentNames => Frames
        .Where(f => f.Name.Length > DefinitionSuffix.Length && f.Name.EndsWith(DefinitionSuffix, StringComparison.Ordinal))
        .Select(f => f.Name.Substring(0, f.Name.Length - DefinitionSuffix.Length))
        .ToList();

    // ------------------------------------------------------------------
    // Reading
    // ------------------------------------------------------------------

    public static CustomComponentPackage ReadFile(string path) => Read(SharedFileRead.ReadAllBytes(path));

    /// <summary>
    /// Reads the file at <paramref name="file"/> as a custom component export an import may replace
    /// something with. Unlike <see cref="ReadFile"/> a decode failure does not escape as a bare
    /// exception: a file that is not a custom component export (an object catalog .uel is a plain zip
    /// underneath; a damaged one fails its gzip CRC) becomes a
    /// <see cref="ModelEditValidationException"/>, so the import tool refuses it.
    /// </summary>
    public static CustomComponentPackage ReadExport(string file)
    {
        try { return ReadFile(file); }
        catch (CustomComponentPackageException e) { throw new ModelEditValidationException(file + " could not be read as a custom component export: " + e.Message + ". Without its component name the import cannot be checked against the catalog (Tekla replaces a component of the same name without a warning), so it is not imported."); }
    }

    public static CustomComponentPackage Read(byte[] file)
    {
        // 0x1f 0x8b is the gzip magic number. Without it, the bytes are read as a bare container.
        var gzipped = file.Length >= 2 && file[0] == 0x1f && file[1] == 0x8b;
        byte[] container;
        try { container = gzipped ? Gunzip(file) : file; }
        catch (InvalidDataException e) { throw new CustomComponentPackageException("it starts like a gzip but does not decompress (" + e.Message + ")"); }
        return new CustomComponentPackage(gzipped, ParseContainer(container));
    }

    /// <summary>Parses the uncompressed container into its frames. Exactly the format above; anything
    /// else — a missing marker, a short body, a header this server does not know — is a hard error, not
    /// a guess: a package that does not parse is never handed back to Tekla.</summary>
    public static IReadOnlyList<UelFrame> ParseContainer(byte[] data)
    {
        var frames = new List<UelFrame>();
        var at = 0;
        while (at < data.Length)
        {
            if (!StartsWith(data, at, FrameStart)) throw new CustomComponentPackageException(string.Format(CultureInfo.InvariantCulture, "no <FileInfo> frame at byte {0} of the container (frame {1}); this is not the custom component export format this server knows", at, frames.Count + 1));
            var nameAt = at + FrameStart.Length;
            var nameEnd = IndexOf(data, NameEnd, nameAt);
            var sizeAt = nameEnd < 0 ? -1 : nameEnd + NameEnd.Length;
            var sizeEnd = sizeAt < 0 ? -1 : IndexOf(data, SizeEnd, sizeAt);
            var compAt = sizeEnd < 0 ? -1 : sizeEnd + SizeEnd.Length;
            var bodyAt = compAt < 0 ? -1 : IndexOf(data, FrameEnd, compAt);
            if (bodyAt < 0) throw new CustomComponentPackageException(string.Format(CultureInfo.InvariantCulture, "frame {0} at byte {1} has an incomplete <FileInfo> header", frames.Count + 1, at));
            // Names are decoded as UTF-8 because ToContainer writes them back as UTF-8.
            var name = Encoding.UTF8.GetString(data, nameAt, nameEnd - nameAt);
            var size = Encoding.ASCII.GetString(data, sizeAt, sizeEnd - sizeAt);
            var compressed = Encoding.ASCII.GetString(data, compAt, bodyAt - compAt);
            // The name must be non-empty and free of '<'. Size and compressed must be plain
            // digits, and size must fit in an int; an overflowing size fails TryParse here.
            if (name.Length == 0 || name.IndexOf('<') >= 0 || size.Length == 0 || !size.All(char.IsDigit) || compressed.Length == 0 || !compressed.All(char.IsDigit) || !int.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out var bytes))
                throw new CustomComponentPackageException(string.Format(CultureInfo.InvariantCulture, "frame {0} at byte {1} has a header this server does not know ('{2}', size '{3}', compressed '{4}')", frames.Count + 1, at, name, size, compressed));
            var bodyStart = bodyAt + FrameEnd.Length;
            // The frame's body must lie within the container; otherwise this throws.
            if (bodyStart + bytes > data.Length) throw new CustomComponentPackageException(string.Format(CultureInfo.InvariantCulture, "frame '{0}' says {1} bytes but only {2} follow", name, bytes, data.Length - bodyStart));
            var body = new byte[bytes];
            Buffer.BlockCopy(data, bodyStart, body, 0, bytes);
            frames.Add(new UelFrame(name, compressed, body));
            at = bodyStart + bytes;
        }
        // A zero-length container has no frames, and it is refused.
        if (frames.Count == 0) throw new CustomComponentPackageException("the container is empty");
        return frames;
    }

    // ------------------------------------------------------------------
    // Writing
    // ------------------------------------------------------------------

    /// <summary>The container, uncompressed (the form a XS_UEL_FILE_PATH source file holds).</summary>
    public byte[] ToContainer()
    {
        using var stream = new MemoryStream();
        foreach (var frame in Frames)
        {
            // Size is written from the current body length, so a renamed body that changed length
            // still gets a matching header. Compressed is copied through unchanged.
            var header = "<FileInfo><Name>" + frame.Name + "</Name><Size>" + frame.Body.Length.ToString(CultureInfo.InvariantCulture) + "</Size><Compressed>" + frame.Compressed + "</Compressed></FileInfo>\n";
            var bytes = Encoding.UTF8.GetBytes(header);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(frame.Body, 0, frame.Body.Length);
        }
        return stream.ToArray();
    }

    /// <summary>The file as it was read: gzip again when read gzipped, the container as is otherwise.</summary>
    public byte[] ToFile()
    {
        var container = ToContainer();
        if (!Gzipped) return container;
        using var stream = new MemoryStream();
        // The gzip stream must be disposed before ToArray so the trailer is flushed. leaveOpen
        // keeps the MemoryStream usable after that.
        using (var gzip = new GZipStream(stream, CompressionMode.Compress, leaveOpen: true))
            gzip.Write(container, 0, container.Length);
        return stream.ToArray();
    }

    // ------------------------------------------------------------------
    // The definition's name record
    // ------------------------------------------------------------------

    /// <summary>The hash Tekla stores next to every string in the definition: per ASCII byte an xor,
    /// a multiply by 69069 and an add of 1, then <c>%</c> 2147483646.</summary>
    public static uint StringHash(byte[] text)
    {
        var hash = 0u;
        // The arithmetic wraps modulo 2^32 in uint, and the final modulus is applied only once, at
        // the end. For the one byte 0x41 the hash is 0x41 * 69069 + 1 = 4489486.
        foreach (var b in text) hash = (hash ^ b) * 69069u + 1u;
        return hash % 2147483646u;
    }

    /// <summary>
    /// A free name for an import: the old name, trimmed and cut short to leave room within
    /// <paramref name="maxLength"/> for <c>_import</c> (then <c>_import2</c> up to <c>_import99</c>),
    /// the first that <paramref name="taken"/> does not claim. <c>null</c> if all 99 names are taken,
    /// or the suffix leaves no room for a letter: report it, not pick a third.
    /// </summary>
    public static string? FreeImportName(string? name, Func<string, bool> taken, int maxLength = MaxNameLength)
    {
        var old = (name ?? string.Empty).Trim();
        for (var index = 1; index <= 99; index++)
        {
            var suffix = index == 1 ? "_import" : "_import" + index.ToString(CultureInfo.InvariantCulture);
            var room = maxLength - suffix.Length;
            // Room shrinks as the suffix grows, so once the suffix fills maxLength no later index
            // can fit either. For maxLength 28, "_import" leaves 21 characters for the stem.
            if (room < 1) return null;
            // The stem is trimmed at its end after cutting, so the name never has a space before
            // the suffix.
            var stem = old.Length > room ? old.Substring(0, room).TrimEnd() : old;
            if (stem.Length == 0) return null;
            var candidate = stem + suffix;
            if (!taken(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>Why a component name cannot be carried through the definition unchanged, or null: the
    /// name is written straight into XML, so anything XML would have to escape is refused rather than
    /// escaped one file at a time.</summary>
    public static string? NameProblem(string? name)
    {
        if (string.IsNullOrEmpty(name) || name.Trim() != name) return "it is empty or starts or ends with a space";
        if (name.Length > MaxNameLength) return string.Format(CultureInfo.InvariantCulture, "it has {0} characters; the definition holds at most {1}", name.Length, MaxNameLength);
        if (name.Any(c => c < ' ' || c > '~' || c == '"' || c == '&' || c == '<' || c == '>')) return "it holds a character this server does not rewrite (only plain ASCII without \" < > &)";
        return null;
    }

    // ------------------------------------------------------------------
    // Rename
    // ------------------------------------------------------------------

    /// <summary>
    /// Renames the component this package defines to <paramref name="newName"/>, rewriting every
    /// stored name with its hash recomputed (the record layout is unchanged). The dialog header is
    /// rewritten where it names the component, and any other occurrence of the name is reported, not
    /// guessed at.
    /// </summary>
    public CustomComponentRename Rename(string oldName, string newName)
    {
        var fromProblem = NameProblem(oldName);
        if (fromProblem != null) throw new CustomComponentPackageException("the name '" + oldName + "' cannot be rewritten: " + fromProblem);
        var toProblem = NameProblem(newName);
        if (toProblem != null) throw new CustomComponentPackageException("the new name '" + newName + "' cannot be used: " + toProblem);
        var defined = ComponentNames;
        // Only a package that defines exactly one component, and defines it under oldName, can be
        // renamed.
        if (defined.Count != 1 || defined[0] != oldName)
            throw new CustomComponentPackageException(defined.Count == 1 ? "the .uel defines '" + defined[0] + "', not '" + oldName + "'" : string.Format(CultureInfo.InvariantCulture, "the .uel defines {0} components ({1}); a rename works on a .uel that defines one", defined.Count, string.Join(", ", defined)));
        // The check is a case-insensitive prefix test, so any file whose name begins with the new
        // name is refused, apart from the three files that are about to be renamed. This keeps two
        // frames from ending up with the same name.
        if (Frames.Any(f => f.Name.StartsWith(newName, StringComparison.OrdinalIgnoreCase) && f.Name != oldName + DialogSuffix && f.Name != oldName + CatalogSuffix && f.Name != oldName + DefinitionSuffix))
            throw new CustomComponentPackageException("the .uel already holds a file named after '" + newName + "'");

        var done = new List<string>();
        var other = new List<string>();
        var frames = new List<UelFrame>();
        var oldUS = Encoding.ASCII.GetBytes(oldName);
        var sawDefinition = false; var sawCatalog = false;
        foreach (var frame in Frames)
        {
            if (frame.Name == oldName + DefinitionSuffix)
            {
                var renamed = RenameDefinition(frame.Body, oldName, newName, out var containing);
                frames.Add(frame with { Name = newName + DefinitionSuffix, Body = renamed });
                done.Add(frame.Name + ": file name, and the definition's name record (hash recomputed, same length)");
                if (containing > 0) other.Add(string.Format(CultureInfo.InvariantCulture, "{0}: {1} other string(s) that contain the name", frame.Name, containing));
                sawDefinition = true;
            }
            else if (frame.Name == oldName + CatalogSuffix)
            {
                var renamed = RenameCatalogItem(frame.Body, oldName, newName, out var displayName, out var others);
                frames.Add(frame with { Name = newName + CatalogSuffix, Body = renamed });
                done.Add(frame.Name + ": file name, ComponentId" + (displayName ? " and DisplayName" : string.Empty));
                if (others > 0) other.Add(string.Format(CultureInfo.InvariantCulture, "{0}: {1} other occurrence(s) of the name", frame.Name, others));
                sawCatalog = true;
            }
            else if (frame.Name == oldName + DialogSuffix)
            {
                var renamed = RenameDialog(frame.Body, oldName, newName, out var headers);
                frames.Add(frame with { Name = newName + DialogSuffix, Body = renamed });
                done.Add(frame.Name + ": file name" + (headers > 0 ? ", and the dialog header" : string.Empty));
                var leftover = CountOutside(renamed, oldUS, Encoding.ASCII.GetBytes(newName));
                if (leftover > 0) other.Add(string.Format(CultureInfo.InvariantCulture, "{0}: {1} other occurrence(s) of the name (not a dialog header)", frame.Name, leftover));
            }
            else if (frame.Name == UelNameFile)
            {
                // This is rewritten only on an exact byte match of "{old}.uel". Any other content
                // is kept as it is and reported.
                if (frame.Body.SequenceEqual(Encoding.ASCII.GetBytes(oldName + ".uel"))) { frames.Add(frame with { Body = Encoding.ASCII.GetBytes(newName + ".uel") }); done.Add("uel_name.txt: " + oldName + ".uel -> " + newName + ".uel"); }
                else { frames.Add(frame); other.Add("uel_name.txt: '" + Latin1.GetString(frame.Body) + "' (not " + oldName + ".uel)"); }
            }
            else
            {
                // An unknown file named after the component would keep the old name once the rest
                // is renamed, so the whole rename is refused.
                if (frame.Name.IndexOf(oldName, StringComparison.OrdinalIgnoreCase) >= 0) throw new CustomComponentPackageException("the .uel holds a file '" + frame.Name + "' named after the component that this server does not know how to rename");
                frames.Add(frame);
                if (Count(frame.Body, oldUS) > 0) other.Add(frame.Name + ": occurrences of the name in a file this server does not rewrite");
            }
        }
        // The definition and the catalog item are both required. The dialog and uel_name.txt are
        // optional.
        if (!sawDefinition || !sawCatalog) throw new CustomComponentPackageException("the .uel lacks " + (sawDefinition ? oldName + CatalogSuffix : oldName + DefinitionSuffix));
        return new CustomComponentRename(new CustomComponentPackage(Gzipped, frames), done, other);
    }

    /// <summary>The dialog's header line (<c>joint( -50, "name" )</c> and its kin): the quoted name
    /// after the number is rewritten.</summary>
    public static byte[] RenameDialog(byte[] dialog, string oldName, string newName, out int headers)
    {
        // Latin-1 maps each byte to one char and back, so bytes outside the header pass through
        // unchanged.
        var text = Latin1.GetString(dialog);
        // The old name is escaped as a regex literal. The new name passes NameProblem, so it holds
        // no quote and can be spliced into the output unescaped.
        var header = new System.Text.RegularExpressions.Regex("(?<head>\\b(?:joint|component|detail|seam|connection|macro|plugin|custom_part)\\s*\\(\\s*-?\\d+\\s*,\\s*)\"" + System.Text.RegularExpressions.Regex.Escape(oldName) + "\"", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        var count = 0;
        var renamed = header.Replace(text, m => { count++; return m.Groups["head"].Value + "\"" + newName + "\""; });
        headers = count;
        // When no header matched, the original bytes are returned untouched, which avoids a
        // Latin-1 round trip.
        return count == 0 ? dialog : Latin1.GetBytes(renamed);
    }

    private static byte[] RenameCatalogItem(byte[] xml, string oldName, string newName, out bool displayName, out int others)
    {
        // A byte edit on exact element values: the name may also occur elsewhere in the item (in
        // paths, for one), and those occurrences are counted, not rewritten.
        var idOpen = "<ComponentId>"; var idClose = "</ComponentId>";
        var nameOpen = "<DisplayName>"; var nameClose = "</DisplayName>";
        var oldId = Encoding.ASCII.GetBytes(idOpen + oldName + idClose);
        var oldDisplay = Encoding.ASCII.GetBytes(nameOpen + oldName + nameClose);
        var hits = Count(xml, oldId);
        // The catalog item must hold exactly one exact ComponentId element. DisplayName is
        // optional and is rewritten only when it equals the old name.
        if (hits != 1) throw new CustomComponentPackageException(string.Format(CultureInfo.InvariantCulture, "the catalog item holds <ComponentId>{0}</ComponentId> {1} times, expected once", oldName, hits));
        var itemXml = Replace(xml, oldId, Encoding.ASCII.GetBytes(idOpen + newName + idClose));
        displayName = Count(itemXml, oldDisplay) > 0;
        if (displayName) itemXml = Replace(itemXml, oldDisplay, Encoding.ASCII.GetBytes(nameOpen + newName + nameClose));
        others = CountOutside(itemXml, Encoding.ASCII.GetBytes(oldName), Encoding.ASCII.GetBytes(newName));
        return itemXml;
    }

    private static byte[] RenameDefinition(byte[] body, string oldName, string newName, out int containing)
    {
        var oldBytes = Encoding.ASCII.GetBytes(oldName);
        var records = StringRecords(body);
        // Records are matched on their whole text, so a longer string that only contains the name
        // is not renamed. Exactly one record is required.
        var matching = records.Where(r => r.Text == oldName).ToList();
        if (matching.Count != 1) throw new CustomComponentPackageException(matching.Count == 0 ? "the definition holds no string record of exactly '" + oldName + "' (the format may differ from the Tekla 2026 exports this server knows)" : string.Format(CultureInfo.InvariantCulture, "the definition holds {0} string records of '{1}', expected one", matching.Count, oldName));
        containing = 0;
        var textAt = matching[0].Offset + RecordStringOffset;
        foreach (var at in IndexesOf(body, oldBytes))
        {
            // Skips only the one record being renamed. Every other hit must lie inside some string
            // record, and is then counted as a string that contains the name.
            if (at == textAt) continue;
            // A hit that no record covers is refused rather than rewritten or left alone, because
            // its meaning in the definition is unknown.
            if (records.FirstOrDefault(r => at >= r.Offset + RecordStringOffset && at + oldBytes.Length <= r.Offset + RecordStringOffset + r.Text.Length) == null)
                throw new CustomComponentPackageException(string.Format(CultureInfo.InvariantCulture, "the definition holds '{0}' at byte {1}, outside its string records: the server cannot tell what that is", oldName, at));
            containing++;
        }
        var renamed = (byte[])body.Clone();
        // The field is 29 zero bytes, written from offset 17 and running to the record's last byte
        // at 45. The new name goes first and the zeros clear any longer tail of the old name, so
        // StringRecords still finds the record padded.
        var field = new byte[29];
        var newBytes = Encoding.ASCII.GetBytes(newName);
        Buffer.BlockCopy(newBytes, 0, field, 0, newBytes.Length);
        Buffer.BlockCopy(field, 0, renamed, textAt, field.Length);
        // Writes the 4-byte hash of the new name in the machine's byte order, the same order
        // StringRecords reads it back in. The record layout and length stay as they were.
        Buffer.BlockCopy(BitConverter.GetBytes(StringHash(newBytes)), 0, renamed, matching[0].Offset + RecordHashOffset, 4);
        return renamed;
    }

    /// <summary>The definition's string records: offset of the record, and the string in it. A record
    /// is 46 bytes: a 0x04 byte, zero bytes at offsets 5 to 8, the string's hash at offset 9, and at
    /// offset 17 up to 28 printable characters padded with zeros to the record's end. A candidate whose
    /// hash does not check out is not a record.</summary>
    public sealed record StringRecord(int Offset, string Text);

    public static IReadOnlyList<StringRecord> StringRecords(byte[] body)
    {
        var found = new List<StringRecord>();
        // This scans every byte offset rather than stepping by the record length, because records
        // are not aligned to a grid. A candidate only counts once its marker byte, its zero bytes,
        // its zero padding and its hash all check out.
        for (var at = 0; at + RecordLength <= body.Length; at++)
        {
            if (body[at] != 0x04 || body[at + 5] != 0 || body[at + 6] != 0 || body[at + 7] != 0 || body[at + 8] != 0) continue;
            var start = at + RecordStringOffset;
            var end = start;
            while (end < at + RecordLength && body[end] >= 32 && body[end] <= 126) end++;
            // Refuses an empty string. It also refuses printable text that fills the record to its
            // end, since then the text has no zero terminator and cannot be a record.
            if (end == start || end == at + RecordLength) continue;
            var padded = true;
            for (var pad = end; pad < at + RecordLength; pad++) if (body[pad] != 0) { padded = false; break; }
            if (!padded) continue;
            var text = new byte[end - start];
            Buffer.BlockCopy(body, start, text, 0, text.Length);
            if (StringHash(text) != BitConverter.ToUInt32(body, at + RecordHashOffset)) continue;
            found.Add(new StringRecord(at, Encoding.ASCII.GetString(text)));
        }
        return found;
    }

    // ------------------------------------------------------------------
    // Bytes
    // ------------------------------------------------------------------

    private static byte[] Gunzip(byte[] file)
    {
        using var input = new MemoryStream(file);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        gzip.CopyTo(output);
        return output.ToArray();
    }

    private static bool StartsWith(byte[] data, int at, byte[] prefix)
    {
        if (at + prefix.Length > data.Length) return false;
        for (var i = 0; i < prefix.Length; i++) if (data[at + i] != prefix[i]) return false;
        return true;
    }

    private static int IndexOf(byte[] data, byte[] needle, int from)
    {
        for (var at = from; at + needle.Length <= data.Length; at++) if (StartsWith(data, at, needle)) return at;
        return -1;
    }

    private static IEnumerable<int> IndexesOf(byte[] data, byte[] needle)
    {
        for (var at = IndexOf(data, needle, 0); at >= 0; at = IndexOf(data, needle, at + 1)) yield return at;
    }

    /// <summary>
    /// An empty needle would match at every offset, so its count is defined as 0.
    /// </summary>
    private static int Count(byte[] data, byte[] needle) => needle.Length == 0 ? 0 : IndexesOf(data, needle).Count();

    /// <summary>
    /// Hits of the old name that lie inside the new name are taken off the count. For old "Beam"
    /// and new "Beam_import", each "Beam_import" holds one "Beam", so only hits outside it are
    /// reported.
    /// </summary>
    private static int CountOutside(byte[] data, byte[] oldName, byte[] newName) =>
        Math.Max(0, Count(data, oldName) - (Count(data, newName) * Count(newName, oldName)));

    private static byte[] Replace(byte[] data, byte[] from, byte[] to)
    {
        using var stream = new MemoryStream();
        var copied = 0;
        foreach (var at in IndexesOf(data, from).ToList())
        {
            // Skips matches that overlap the part already replaced, so each byte is replaced at
            // most once.
            if (at < copied) continue;
            stream.Write(data, copied, at - copied);
            stream.Write(to, 0, to.Length);
            copied = at + from.Length;
        }
        stream.Write(data, copied, data.Length - copied);
        return stream.ToArray();
    }
}
