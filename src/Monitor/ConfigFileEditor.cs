using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Reads and writes the JSON configuration file against the raw JSON tree (JsonNode) rather than
    /// through the strongly typed model, so that unknown keys survive a save untouched.
    /// </summary>
    internal static class ConfigFileEditor
    {
        // The file is read leniently: comments are skipped and trailing commas are allowed.
        private static readonly JsonDocumentOptions ReadOptions = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>The file the save endpoint will write to.</summary>
        public static string TargetPath(string resolvedConfigPath)
        {
            // A missing configured path falls back to the default location, so a first save
            // creates the file there.
            return File.Exists(resolvedConfigPath)
                ? resolvedConfigPath
                : ServerPaths.ConfigFile;
        }

        /// <summary>The settings as they currently stand.</summary>
        public static TeklaMcpServerConfig Load(string path, out string error)
        {
            error = null;
            return TeklaMcpServerConfig.Load(path, out error);
        }

        public static bool HasComments(string path)
        {
            if (!File.Exists(path))
                return false;
            var text = File.ReadAllText(path);

            // Crude but sufficient: the only risk is copying a file that contains no comment
            // to a sibling, which is harmless.
            return text.Contains("//") || text.Contains("/*");
        }

        /// <summary>
        /// Applies <paramref name="changes"/> (dotted keys → values) to the file and writes it back pretty-printed.
        /// The original, with all of its comments, is kept alongside as a <c>.bak</c> copy.
        /// </summary>
        public static string Save(string path, IReadOnlyDictionary<string, object> changes)
        {
            JsonObject root;
            string backup = null;

            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path);
                // An empty or whitespace-only file is treated as an empty object rather than
                // failing to parse.
                var text = string.IsNullOrWhiteSpace(existing) ? "{}" : existing;
                root = JsonNode.Parse(text, documentOptions: ReadOptions) as JsonObject
                    ?? throw new InvalidOperationException(path + " does not hold a JSON object.");

                // The first backup is kept as written; after that the file stops carrying comments
                // and each save gets its own copy instead of overwriting the previous one.
                backup = path + ".bak";
                // A comment-carrying .bak is the untouched original, so it is never overwritten; a
                // later backup goes to a timestamped name instead.
                if (HasComments(backup))
                    backup = path + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".bak";

                File.Copy(path, backup, overwrite: true);
            }
            else
            {
                root = new JsonObject();
            }

            foreach (var change in changes)
                Set(root, change.Key.Split('.'), change.Value);

            var output = root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });

            // Validate before the original is overwritten, so a bug in the writer cannot corrupt the file.
            using (JsonDocument.Parse(output, ReadOptions))
            {
            }

            // Needed when the file is created for the first time under a directory that does not
            // exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            var temp = path + ".tmp";
            // UTF-8 without a byte-order mark, ending in a newline.
            File.WriteAllText(temp, output + Environment.NewLine, new UTF8Encoding(false));

            // File.Replace swaps the finished temp file in, so the target is never left
            // half-written; it needs an existing destination, hence the Move for a new file.
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);

            return backup;
        }

        private static void Set(JsonObject parent, string[] keys, object value)
        {
            var node = parent;

            for (int i = 0; i < keys.Length - 1; i++)
            {
                var child = Find(node, keys[i]);

                if (child.Value is JsonObject existing)
                {
                    node = existing;
                    continue;
                }

                // A non-object value in the way (number, string, array, null) is dropped so the
                // path can continue; the rebuilt object takes the spelling given in the change,
                // not the old one.
                if (child.Key != null)
                    node.Remove(child.Key);

                var created = new JsonObject();
                node[keys[i]] = created;
                node = created;
            }

            var leaf = keys[keys.Length - 1];
            var found = Find(node, leaf);
            // Reusing the stored spelling keeps "Port" from gaining a sibling "port" when the
            // change says "port".
            var name = found.Key ?? leaf;

            // A null value deletes the key if present and is a no-op otherwise; parent objects
            // created above are left in place even when empty.
            if (value == null)
            {
                if (found.Key != null)
                    node.Remove(found.Key);
                return;
            }

            // Only bool, int, double, string and string sequences are written; any other type
            // throws before the temp file is written, so the original stays in place.
            node[name] =
                value is bool b ? JsonValue.Create(b)
                : value is int n ? JsonValue.Create(n)
                : value is double d ? JsonValue.Create(d)
                : value is string s ? JsonValue.Create(s)
                : value is IEnumerable<string> list
                    ? (JsonNode)new JsonArray(list.Select(item => (JsonNode)JsonValue.Create(item)).ToArray())
                    : throw new ArgumentException("Unsupported setting value type " + value.GetType().Name + " for " + string.Join(".", keys) + ".");
        }

        /// <summary>Case-insensitive lookup that reports the key's existing spelling, so edits do not duplicate keys.</summary>
        private static KeyValuePair<string, JsonNode> Find(JsonObject node, string key)
        {
            foreach (var pair in node)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                    return new KeyValuePair<string, JsonNode>(pair.Key, pair.Value);
            }

            // A null key means no match under any casing.
            return new KeyValuePair<string, JsonNode>(null, null);
        }
    }
}
