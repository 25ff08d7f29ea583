using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Learn
{
    /// <summary>One entry in a profile library folder: a learned profile read back from its .json file,
    /// or one whose file could not be read (<see cref="Error"/>) so that a single bad file cannot hide
    /// the rest of the library.</summary>
    public sealed record LibraryEntry(
        string Name,                    // the library name, e.g. "apartments_2026" (the file name without .json)
        string Path,                    // the full path of the stored file
        string Model,                   // null when Error != null
        string LearnedUtc,              // when the profile was learned; null when Error != null too
        int? PartsScanned,
        long SizeBytes,
        string Error,
        IReadOnlyList<LibraryEntry> Parts = null,
        int Pictures = 0);              // the pictures found for the file (LearnPictures.Resolve); 0 when Error != null

    /// <summary>Stores learned design profiles as JSON files, one per library, in a library folder.</summary>
    public static class DesignProfileStore
    {
        /// <summary>A library name with no path in it that is safe as a file name: 3-40 characters of
        /// lower-case letters, digits, '_' and '-' (e.g. 'apartments_2026'). The name picks the file.</summary>
        static readonly Regex LibraryName = new Regex("^[a-z0-9_-]{3,40}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>Checks a library name and returns it trimmed. The parameter names the caller's
        /// parameter in the error.</summary>
        public static string ValidateLibraryName(string name, string parameter)
        {
            // A null name is treated as empty so it fails the pattern below with the usual message
            // instead of a NullReferenceException; the error still quotes the name as the caller
            // gave it.
            string n = (name ?? string.Empty).Trim();
            if (!LibraryName.IsMatch(n))
                throw new ArgumentException(
                    parameter + " '" + name + "' is not a valid library name: use 3-40 characters of lower-case "
                    + "letters, digits, '_' and '-' (e.g. 'apartments_2026').");
            // The trimmed form is what callers must use, so " apartments_2026 " and
            // "apartments_2026" pick the same file.
            return n;
        }

        /// <summary>
        /// The name is not checked here; pass it through ValidateLibraryName first so no path
        /// separators or ".." can reach Path.Combine.
        /// </summary>
        public static string LibraryPath(string libraryFolder, string name) =>
            Path.Combine(libraryFolder, name + ".json");

        // The file is UTF‑8 JSON, indented: camelCase fields, no nulls, relaxed escaping so '<' and '>'
        // in field values are written as themselves. Doubles are written in their round-trip form.
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new ShortDoubleJsonConverter() },
        };

        /// <summary>The JSON form, exactly as it is written to a library file.</summary>
        public static string Serialize(DesignProfile profile) => JsonSerializer.Serialize(profile, Options);

        /// <summary>Writes the profile atomically (a sibling temp file, then a move/replace) and returns the
        /// number of bytes written. Creates the folder the first time. The file is then read back and
        /// compared; a mismatch is an error, never a reported success.</summary>
        public static long Save(string path, DesignProfile profile)
        {
            string folder = Path.GetDirectoryName(path);
            Directory.CreateDirectory(folder);
            string json = Serialize(profile);
            // The temp file sits in the same folder so the move or replace stays on one volume,
            // and the random suffix keeps two concurrent saves of one library from sharing a temp
            // name.
            string temp = Path.Combine(
                folder,
                Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            // Deliberately no BOM: a .json file should be plain UTF-8.
            File.WriteAllText(temp, json, new System.Text.UTF8Encoding(false));
            try
            {
                // File.Replace needs an existing destination and File.Move fails if one exists,
                // hence the split; a file created between the check and the move makes the move
                // throw.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                // Reached only when the replace or move failed, so a failed save leaves no stray
                // .tmp file beside the library.
                if (File.Exists(temp)) File.Delete(temp);
            }
            // Load can also throw InvalidOperationException for a bad file; that surfaces as is
            // rather than as this IOException.
            DesignProfile read = Load(path)
                ?? throw new IOException("The design profile written to " + path + " could not be read back.");
            // Only the scanned count and the number of summary lines are compared, a cheap check
            // that the whole document round-tripped, not a field-by-field comparison.
            if (read.PartsScanned != profile.PartsScanned || read.Summary.Count != profile.Summary.Count)
                throw new IOException(
                    "The design profile read back from " + path + " differs from what was written.");
            return new FileInfo(path).Length;
        }

        /// <summary>The stored profile, or null if the file does not exist. Throws InvalidOperationException
        /// for a malformed file or one this server does not understand.</summary>
        public static DesignProfile Load(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                DesignProfile p = JsonSerializer.Deserialize<DesignProfile>(File.ReadAllText(path), Options)
                    ?? throw new InvalidOperationException(path + " is empty.");
                // Format 1 is the newest this code reads; a higher version is refused instead of
                // being half-read with unknown fields dropped.
                if (p.FormatVersion > 1)
                    throw new InvalidOperationException(string.Format(
                        "{0} has formatVersion {1}, newer than this server reads ({2}). Update the server.",
                        path, p.FormatVersion, 1));
                // Refined in memory only; the file is not written back.
                DesignProfileBuilder.RefineRoles(p);
                return p;
            }
            catch (JsonException ex)
            {
                // Only JSON errors are wrapped; IO and access errors pass through to the caller
                // unchanged.
                throw new InvalidOperationException(
                    "The design profile " + path + " is not valid JSON (" + ex.Message
                    + "). Learn the model again or remove the file.", ex);
            }
        }

        /// <summary>The profiles in a library folder, newest first. A file that cannot be read is still
        /// listed (<see cref="LibraryEntry.Error"/> set) so one bad file does not hide the rest.</summary>
        public static List<LibraryEntry> List(string libraryFolder)
        {
            List<LibraryEntry> list = new List<LibraryEntry>();
            if (!Directory.Exists(libraryFolder)) return list;
            foreach (string file in Directory.GetFiles(libraryFolder, "*.json"))
            {
                string library = Path.GetFileNameWithoutExtension(file);
                // The size is read before Load so an entry with Error set still reports it; a file
                // removed in between throws here, outside the catch.
                long size = new FileInfo(file).Length;
                try
                {
                    DesignProfile p = Load(file);
                    list.Add(new LibraryEntry(
                        library, file, p?.Model, p?.LearnedUtc, p?.PartsScanned, size, null, null,
                        LearnPictures.Resolve(file, p).Count));
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is IOException
                    || ex is UnauthorizedAccessException)
                {
                    list.Add(new LibraryEntry(library, file, null, null, null, size, ex.Message));
                }
            }
            // LearnedUtc is compared as an ordinal string, so newest first holds only while it is
            // an ISO-style sortable timestamp. Failed entries have no timestamp and sort last, in
            // name order.
            return list.OrderByDescending(e => e.LearnedUtc ?? string.Empty, StringComparer.Ordinal)
                       .ThenBy(e => e.Name, StringComparer.Ordinal)
                       .ToList();
        }
    }
}
