using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>How the user entry "dvx" of Claude Code compares with this program.</summary>
    internal enum ClaudeCodeEntryState
    {
        None,
        Right,
        Wrong,
        /// <summary>The entry starts a program that is not this one.</summary>
        Foreign
    }

    /// <summary>One marketplace that claude plugin marketplace list names, and the folder it was added from.</summary>
    internal sealed class ClaudeCodeMarketplaceItem
    {
        public string Name { get; init; } = "";

        public string Path { get; init; }
    }

    /// <summary>
    /// The old plugin-based install: the plugin mibetia of the marketplace belvevio, added from a
    /// copy of the plugin in the data folder.
    /// </summary>
    internal static class ClaudeCodePlugins
    {
        public const string MarketplaceName = "belvevio";

        /// <summary>The folders the old install copied its marketplace to.</summary>
        public static IEnumerable<string> CopyRoots(RegistrationContext context)
        {
            return new[] { System.IO.Path.Combine(context.DataHome, "claude-plugin") };
        }

        /// <summary>The marketplaces added from this PC's copy of the old plugin.</summary>
        public static List<ClaudeCodeMarketplaceItem> OurMarketplaces(RegistrationContext context, List<ClaudeCodeMarketplaceItem> marketplaces)
        {
            List<string> roots = CopyRoots(context).ToList();
            return marketplaces.Where(m => m.Path != null && roots.Any(r => IsUnder(m.Path, r))).ToList();
        }

        /// <summary>The installed plugins (id name@marketplace) that come from those marketplaces.</summary>
        public static IEnumerable<ClaudeCodePluginItem> OurPlugins(List<ClaudeCodePluginItem> plugins, List<ClaudeCodeMarketplaceItem> marketplaces)
        {
            return plugins.Where(p => marketplaces.Any(m => p.Id.EndsWith("@" + m.Name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>claude plugin list --json: an array of plugins (or an object holding it under "plugins").</summary>
        public static List<ClaudeCodePluginItem> ParsePlugins(string json)
        {
            return Items(json, "plugins").Select(o => new ClaudeCodePluginItem
            {
                Id = ServerEntry.Text(o["id"]) ?? (ServerEntry.Text(o["name"]) + "@" + ServerEntry.Text(o["marketplace"])),
                Scope = ServerEntry.Text(o["scope"]) ?? "user",
                Version = ServerEntry.Text(o["version"])
            }).ToList();
        }

        /// <summary>claude plugin marketplace list --json: an array of marketplaces (or an object holding it under "marketplaces").</summary>
        public static List<ClaudeCodeMarketplaceItem> ParseMarketplaces(string json)
        {
            return Items(json, "marketplaces").Select(o => new ClaudeCodeMarketplaceItem
            {
                Name = ServerEntry.Text(o["name"]) ?? "",
                Path = ServerEntry.Text(o["path"]) ?? ServerEntry.Text(o["source"]?["path"]) ?? ServerEntry.Text(o["installLocation"])
            }).ToList();
        }

        private static IEnumerable<JsonObject> Items(string json, string key)
        {
            JsonNode root;
            try
            {
                root = JsonNode.Parse(json);
            }
            catch (JsonException ex)
            {
                throw new FormatException("the list is not JSON (" + ex.Message + ").", ex);
            }

            JsonArray items = root as JsonArray ?? (root as JsonObject)?[key] as JsonArray;
            if (items == null) throw new FormatException("the list holds no array of " + key + ".");
            return items.OfType<JsonObject>().ToList();
        }

        private static bool IsUnder(string path, string folder)
        {
            try
            {
                string full = System.IO.Path.GetFullPath(path.Trim().Trim('"')).TrimEnd('\\', '/');
                string root = System.IO.Path.GetFullPath(folder).TrimEnd('\\', '/');
                return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(root + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Claude Code's own settings file (~/.claude/settings.json): the rule that lets the script
    /// tool run in auto mode, and what the old plugin install left there.
    /// </summary>
    internal static class ClaudeCodeSettings
    {
        public static readonly string[] OurRules = { "mcp__dvx__obdedor_run_script" };

        /// <summary>The old plugin's tools were named under this prefix.</summary>
        private const string LegacyRulePrefix = "mcp__plugin_mibetia_";

        private const string LegacyPluginId = "mibetia@" + ClaudeCodePlugins.MarketplaceName;

        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public sealed class SettingsPlan
        {
            public ConfigSnapshot Original { get; init; }

            /// <summary>Null when the file already is as asked.</summary>
            public string NewText { get; init; }

            public List<string> Changes { get; init; } = new List<string>();
        }

        public static string PathFor(string userProfile)
        {
            return Path.Combine(userProfile, ".claude", "settings.json");
        }

        public static SettingsPlan Plan(string path, bool addOurs, bool removeOurs, bool removeLegacy)
        {
            ConfigSnapshot original = McpServersJsonFile.Snapshot(path);
            JsonObject root = McpServersJsonFile.Parse(original) ?? new JsonObject();
            if (root["permissions"] != null && !(root["permissions"] is JsonObject))
                throw new JsonConfigException(path + ": \"permissions\" is not a JSON object, so MibeTia leaves the file alone.");
            var permissions = (JsonObject)root["permissions"];
            if (permissions?["allow"] != null && !(permissions["allow"] is JsonArray))
                throw new JsonConfigException(path + ": \"permissions.allow\" is not a list, so MibeTia leaves the file alone.");
            var allow = (JsonArray)permissions?["allow"];
            var changes = new List<string>();

            if (allow != null)
            {
                foreach (JsonNode rule in allow.ToList())
                {
                    string text = ServerEntry.Text(rule);
                    if (text == null) continue;
                    if (removeOurs && OurRules.Contains(text))
                    {
                        allow.Remove(rule);
                        changes.Add("removed the rule " + text);
                    }
                    else if (removeLegacy && text.StartsWith(LegacyRulePrefix, StringComparison.Ordinal))
                    {
                        allow.Remove(rule);
                        changes.Add("removed the old plugin's rule " + text);
                    }
                }
            }

            if (removeLegacy && root["enabledPlugins"] is JsonObject enabled && enabled.Remove(LegacyPluginId))
                changes.Add("removed the old plugin " + LegacyPluginId + " from enabledPlugins");

            if (addOurs)
            {
                foreach (string rule in OurRules)
                {
                    if (allow != null && allow.Any(r => ServerEntry.Text(r) == rule)) continue;
                    if (permissions == null) root["permissions"] = permissions = new JsonObject();
                    if (allow == null) permissions["allow"] = allow = new JsonArray();
                    allow.Add(rule);
                    changes.Add("allowed " + rule);
                }
            }

            return new SettingsPlan { Original = original, NewText = changes.Count == 0 ? null : root.ToJsonString(WriteOptions), Changes = changes };
        }
    }
}
