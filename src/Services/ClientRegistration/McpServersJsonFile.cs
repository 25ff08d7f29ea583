using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>One server under a client's mcpServers: the program, its arguments and environment.</summary>
    public sealed class ServerEntry
    {
        public string Command { get; init; } = "";

        public IReadOnlyList<string> Args { get; init; } = new List<string>();

        public IReadOnlyDictionary<string, string> Env { get; init; } = new Dictionary<string, string>();

        /// <summary>The entry that starts the program with no arguments, keeping the given environment.</summary>
        public static ServerEntry For(string exePath, IReadOnlyDictionary<string, string> env)
        {
            // A null environment becomes empty, so ToJson then leaves env out.
            return new ServerEntry { Command = exePath, Env = env ?? new Dictionary<string, string>() };
        }

        public static ServerEntry FromJson(JsonObject entry)
        {
            return new ServerEntry
            {
                Command = Text(entry["command"]) ?? "",
                Args = entry["args"] is JsonArray args ? args.Select(Text).Where(a => a != null).ToList() : new List<string>(),
                Env = entry["env"] is JsonObject env
                    ? env.Where(p => Text(p.Value) != null).ToDictionary(p => p.Key, p => Text(p.Value))
                    : new Dictionary<string, string>()
            };
        }

        /// <summary>The {command, args, env?} object.</summary>
        public JsonObject ToJson()
        {
            // args is always written, even when empty; env only when it holds something.
            var json = new JsonObject { ["command"] = Command, ["args"] = new JsonArray(Args.Select(a => (JsonNode)JsonValue.Create(a)).ToArray()) };
            if (Env.Count > 0)
            {
                var env = new JsonObject();
                foreach (KeyValuePair<string, string> pair in Env) env[pair.Key] = pair.Value;
                json["env"] = env;
            }

            return json;
        }

        internal static string Text(JsonNode node)
        {
            // Null for anything that is not a JSON string: numbers, objects, arrays and null.
            return node is JsonValue value && value.TryGetValue(out string text) ? text : null;
        }
    }

    /// <summary>
    /// A JSON settings file whose root holds the servers under "mcpServers" (Claude Desktop,
    /// Claude Code, LM Studio). Everything else in the file is kept as it is.
    /// </summary>
    public static class McpServersJsonFile
    {
        /// <summary>
        /// Comments and trailing commas are accepted on reading, but a rewritten file loses the
        /// comments because the parsed nodes do not hold them.
        /// </summary>
        private static readonly JsonDocumentOptions ReadOptions = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        /// <summary>
        /// Relaxed escaping keeps non-ASCII and characters such as '+' unescaped, so paths stay
        /// readable in the file.
        /// </summary>
        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static ConfigSnapshot Snapshot(string path)
        {
            try
            {
                return SafeConfigFile.Read(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new JsonConfigException(path + " cannot be read (" + ex.Message + ").", ex);
            }
        }

        /// <summary>The file's root object; null when the file is missing or empty.</summary>
        public static JsonObject Load(string path)
        {
            return Parse(Snapshot(path));
        }

        internal static JsonObject Parse(ConfigSnapshot snapshot)
        {
            // A whitespace-only file counts as having no settings.
            if (string.IsNullOrWhiteSpace(snapshot.Text)) return null;
            JsonNode root;
            try
            {
                root = JsonNode.Parse(snapshot.Text, null, ReadOptions);
            }
            catch (JsonException ex)
            {
                throw new JsonConfigException(snapshot.Path + " is not valid JSON (" + ex.Message + "), so MibeTia leaves it alone. Fix the file, then try again.", ex);
            }

            if (root is JsonObject json) return json;
            throw new JsonConfigException(snapshot.Path + " does not hold a JSON object, so MibeTia leaves it alone.");
        }

        private static JsonObject Servers(JsonObject root, string path)
        {
            JsonNode servers = root?["mcpServers"];
            // A missing mcpServers gives null; any other non-object value is refused rather than
            // overwritten.
            if (servers == null || servers is JsonObject) return (JsonObject)servers;
            throw new JsonConfigException(path + ": \"mcpServers\" is not a JSON object, so MibeTia leaves the file alone.");
        }

        public static ServerEntry ReadEntry(string path, string name)
        {
            return ReadEntry(Snapshot(path), name);
        }

        /// <summary>The named entry, or null when there is none.</summary>
        public static ServerEntry ReadEntry(ConfigSnapshot snapshot, string name)
        {
            // An entry that is not a JSON object reads as absent, and WithEntry then replaces it.
            return Servers(Parse(snapshot), snapshot.Path)?[name] is JsonObject entry ? ServerEntry.FromJson(entry) : null;
        }

        public static IReadOnlyList<string> Keys(ConfigSnapshot snapshot)
        {
            return Servers(Parse(snapshot), snapshot.Path)?.Select(p => p.Key).ToList() ?? new List<string>();
        }

        /// <summary>The file's new text with the entry in place, or null when it already holds exactly that entry.</summary>
        public static string WithEntry(ConfigSnapshot snapshot, string name, ServerEntry entry)
        {
            JsonObject root = Parse(snapshot) ?? new JsonObject();
            JsonObject servers = Servers(root, snapshot.Path);
            if (servers == null)
            {
                servers = new JsonObject();
                root["mcpServers"] = servers;
            }

            JsonObject wanted = entry.ToJson();
            // Compared as compact JSON text, so the same entry with keys in a different order
            // counts as different and is rewritten.
            if (servers[name] is JsonObject current && current.ToJsonString() == wanted.ToJsonString()) return null;
            servers[name] = wanted;
            return root.ToJsonString(WriteOptions);
        }

        /// <summary>The file's new text without the entry, or null when it holds none.</summary>
        public static string WithoutEntry(ConfigSnapshot snapshot, string name)
        {
            JsonObject root = Parse(snapshot);
            JsonObject servers = Servers(root, snapshot.Path);
            // No root or no mcpServers means nothing to remove, and no new text.
            if (servers == null || !servers.Remove(name)) return null;
            return root.ToJsonString(WriteOptions);
        }
    }
}
