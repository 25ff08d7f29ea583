using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Reads the Markdown topics behind the server's <c>tekla://knowledge/{topic}</c>
    /// resources.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Folders are read in priority order, a topic name staying with the first folder that
    /// has it:
    /// </para>
    /// <list type="number">
    /// <item><description><b>user</b> - <c>ServerPaths.KnowledgeFolder</c>, the job-specific override;</description></item>
    /// <item><description><b>company</b> - <c>CompanyPack.KnowledgeFolder</c>;</description></item>
    /// <item><description><b>shipped</b> - the install's own <c>knowledge</c> folder, the
    /// default supplied with the server.</description></item>
    /// </list>
    /// <para>
    /// Topics are <b>listed from disk, never baked into the DLL</b>: dropping a markdown
    /// file into a folder makes it a resource with no rebuild, and a missing folder is an
    /// empty list rather than an error. Read-only throughout.
    /// </para>
    /// </remarks>
    public static class KnowledgeBase
    {
        /// <summary>The scheme every knowledge resource uri starts with.</summary>
        public const string UriPrefix = "tekla://knowledge/";

        /// <summary>The media type of a topic - plain text markdown.</summary>
        public const string MimeType = "text/markdown";

        /// <summary>
        /// The largest topic read, in bytes. A knowledge file is prose; a larger file is
        /// skipped.
        /// </summary>
        public const int MaxFileBytes = 262144;

        /// <summary>
        /// Must start with a letter or digit, then up to 63 more, so 64 at most. No dot, slash or
        /// backslash is allowed, so a name cannot point outside a folder.
        /// </summary>
        private static readonly Regex TopicName =
            new Regex(@"^[A-Za-z0-9][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// A knowledge topic as listed.
        /// </summary>
        /// <param name="Name">The file name without its <c>.md</c> - also the resource uri tail.</param>
        /// <param name="Title">The <c>title</c> front-matter value, or the name when absent.</param>
        /// <param name="Description">The <c>description</c> front-matter value.</param>
        /// <param name="ReviewedBy">Who reviewed it, or <c>null</c> when nobody has.</param>
        /// <param name="ReviewedOn">The review date exactly as written, or <c>null</c>.</param>
        /// <param name="Path">The file read, for the diagnostics.</param>
        /// <param name="Source"><c>user</c>, <c>company</c> or <c>shipped</c>.</param>
        /// <param name="Bytes">The file size.</param>
        public sealed record Topic(
            string Name,
            string Title,
            string? Description,
            string? ReviewedBy,
            string? ReviewedOn,
            string Path,
            string Source,
            long Bytes)
        {
            /// <summary>The resource uri - <c>tekla://knowledge/</c> plus the name.</summary>
            public string Uri => UriPrefix + Name;

            /// <summary>
            /// Whether a named human has reviewed the topic - what a caller checks before
            /// treating it as settled rather than a draft.
            /// </summary>
            public bool Reviewed => !string.IsNullOrWhiteSpace(ReviewedBy);
        }

        /// <summary>
        /// A topic name as a resource name is spelled - letters, digits, dash and
        /// underscore, 64 characters at most. False for null.
        /// </summary>
        public static bool IsTopicName(string? name) =>
            name is not null && TopicName.IsMatch(name);

        /// <summary>
        /// The shipped folder - <c>knowledge</c> in the install folder.
        /// </summary>
        public static string ShippedFolder =>
            Path.Combine(ServerPaths.InstallFolder, "knowledge");

        /// <summary>
        /// Every readable topic, in priority order with the first occurrence of a name
        /// kept. User topics shadow shipped ones, so a job can replace a default without
        /// touching the install folder.
        /// </summary>
        public static IReadOnlyList<Topic> List() =>
            List(ServerPaths.KnowledgeFolder, ShippedFolder);

        /// <summary>
        /// The two-folder form, with the company folder in between.
        /// </summary>
        public static IReadOnlyList<Topic> List(string? userFolder, string? shippedFolder) =>
            List(userFolder, CompanyPack.KnowledgeFolder, shippedFolder);

        /// <summary>
        /// The three-folder form, in priority order user &gt; company &gt; shipped.
        /// </summary>
        public static IReadOnlyList<Topic> List(
            string? userFolder, string? companyFolder, string? shippedFolder)
        {
            // Case-insensitive, so a user "Bolts.md" shadows a shipped "bolts.md".
            var seen = new Dictionary<string, Topic>(StringComparer.OrdinalIgnoreCase);

            // The array order is the priority. The first folder to add a name wins, because later
            // files with that name are skipped by ContainsKey.
            foreach (var (folder, source) in new[]
                     {
                         (userFolder, "user"),
                         (companyFolder, "company"),
                         (shippedFolder, "shipped"),
                     })
            {
                // A null or missing folder adds nothing and is not an error.
                if (folder is null || !Directory.Exists(folder))
                    continue;

                string[] files;
                try
                {
                    // Only the folder's top level is searched; subfolders are not.
                    files = Directory.GetFiles(folder, "*.md");
                }
                catch (Exception)
                {
                    // A folder that cannot be enumerated is skipped like a missing one.
                    continue;
                }

                foreach (var path in files)
                {
                    var name = System.IO.Path.GetFileNameWithoutExtension(path);
                    // Invalid names and names already taken by a higher-priority folder are
                    // skipped silently.
                    if (!TopicName.IsMatch(name) || seen.ContainsKey(name))
                        continue;

                    // README.md is how the folder explains itself, not a topic.
                    if (name.Equals("README", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // An oversized or unreadable file claims no name, so a lower-priority file
                    // with the same name can still supply the topic.
                    if (!TryRead(path, out var text, out var bytes))
                        continue;

                    var front = ParseFrontMatter(text);
                    seen[name] = new Topic(
                        Name: name,
                        Title: Value(front, "title") ?? name,
                        Description: Value(front, "description"),
                        ReviewedBy: Value(front, "reviewedBy"),
                        ReviewedOn: Value(front, "reviewedOn"),
                        Path: path,
                        Source: source,
                        Bytes: bytes);
                }
            }

            // Sorted by name, case-insensitively, whatever folder each topic came from.
            return seen.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Reads one topic by name, or <c>null</c> when there is none to read.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// The name is not a valid topic name - a resource containment stop, not a miss.
        /// </exception>
        public static (Topic Topic, string Text)? Read(string? topic)
        {
            // Trims and strips one trailing ".md", so "bolts.md" and " bolts " read the same
            // topic.
            var name = (topic ?? string.Empty).Trim();
            if (name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 3);

            // The name is validated before any path is built from it. An invalid name throws
            // rather than returning null.
            if (!TopicName.IsMatch(name))
                throw new ArgumentException(
                    $"'{topic}' is not a knowledge topic name (letters, digits, '-' and '_').");

            // Lists the folders again on every read, so a newly dropped file is found with no
            // restart.
            var found = List().FirstOrDefault(
                t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            // The file is read a second time. It may have gone or grown past MaxFileBytes since
            // listing, which gives null.
            if (found is null || !TryRead(found.Path, out var text, out _))
                return null;

            return (found, text);
        }

        /// <summary>
        /// The leading <c>---</c> block of a markdown file as key/value pairs, read over
        /// at most 40 lines. A file without one is still a topic, named by its file.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ParseFrontMatter(string? text)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using var reader = new StringReader(text ?? string.Empty);

            // Front matter counts only when the very first line is "---".
            if (reader.ReadLine()?.Trim() != "---")
                return result;

            // Reads at most 40 lines after the opener. An unterminated block ends there, and the
            // lines read so far still count.
            for (var count = 0; count < 40; count++)
            {
                var line = reader.ReadLine();
                if (line is null || line.Trim() == "---")
                    break;

                var colon = line.IndexOf(':');
                // Lines with no colon, or one at position 0 (an empty key), are ignored.
                if (colon <= 0)
                    continue;

                var key = line.Substring(0, colon).Trim();
                var value = line.Substring(colon + 1).Trim();
                // One matching pair of outer quotes is removed: "Bolts" or 'Bolts' becomes Bolts.
                if (value.Length >= 2
                    && ((value[0] == '"' && value[value.Length - 1] == '"')
                        || (value[0] == '\'' && value[value.Length - 1] == '\'')))
                    value = value.Substring(1, value.Length - 2);

                // A repeated key keeps its last value.
                result[key] = value;
            }

            return result;
        }

        private static string? Value(IReadOnlyDictionary<string, string> front, string key)
        {
            // Blank values count as absent, so an empty title falls back to the file name.
            return front.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)
                ? v
                : null;
        }

        internal static bool TryRead(string path, out string text, out long bytes)
        {
            text = string.Empty;
            bytes = 0;
            try
            {
                var info = new FileInfo(path);
                // Files over 262144 bytes return false with bytes left at 0.
                if (!info.Exists || info.Length > MaxFileBytes)
                    return false;

                bytes = info.Length;
                text = File.ReadAllText(path, Encoding.UTF8);
                return true;
            }
            catch (Exception)
            {
                // Locked or vanished between enumeration and read - skip the file.
                return false;
            }
        }
    }
}
