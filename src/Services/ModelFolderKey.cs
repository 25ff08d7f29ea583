using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TeklaMcpServer.Logging;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Names the per-model folders under the app root, so two models that share a name no longer overwrite each other's
    /// history, listings and configuration.
    ///
    /// A folder is named after the model AND its folder, "{safe name}__{8-hex hash of the folder}": two models called
    /// "Plant.db1" in two folders get two folders. The name stays first and human-readable; the hash only tells two
    /// folders apart. The same model folder always gets the same key, across sessions and machines.
    ///
    /// Moving a model folder changes the key, so the data does not follow. When a model is resolved:
    /// 1) the model's own hashed folder, when it exists, wins;
    /// 2) otherwise a name-only folder left by an older version is MOVED under the new key once - unless its change
    ///    history names other model folders and not this one, in which case it is left as it is;
    /// 3) a folder that cannot be moved is used in place until the move succeeds;
    /// 4) when another model of the same name already has a hashed folder, this model starts its own.
    /// </summary>
    public static class ModelFolderKey
    {
        /// <summary>The file inside a model's folder that records the model's name and model folder.</summary>
        public const string IdentityFileName = "model-identity.json";

        /// <summary>
        /// Where the notes about the data folders are written. It stays on <see cref="NullLogger"/> (which discards)
        /// until the host sets it.
        /// </summary>
        public static ILogger Logger { get; set; } = NullLogger.Instance;

        /// <summary>
        /// The name group is greedy, so "A__B__1234abcd" splits into name "A__B" and the last eight
        /// hex digits; upper-case hex does not match, which is what Hash writes anyway.
        /// </summary>
        private static readonly Regex Hashed = new Regex("^(?<name>.+)__(?<hash>[0-9a-f]{8})$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Guards Resolve's check-then-move-or-create sequence and the clearing of Said, so two
        /// threads resolving the same model cannot both move the legacy folder.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Keys already logged by Say; ignoring case keeps a note from repeating when only the case
        /// of a folder path differs.
        /// </summary>
        private static readonly HashSet<string> Said = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Points the folder notes at the given logger.</summary>
        public static bool UseLogger(ILogger logger)
        {
            Logger = logger;
            return true;
        }

        /// <summary>Human-readable model label: prefers the model's own ModelName, else the legacy name-only folder name.</summary>
        public static string SafeName(string modelName, string modelFolder)
        {
            // A trailing separator would make GetFileName return an empty string, so it is trimmed
            // first; with no name and no folder this gives an empty name.
            string name = string.IsNullOrWhiteSpace(modelName)
                ? Path.GetFileName((modelFolder ?? string.Empty).TrimEnd('\\', '/'))
                : modelName.Trim();
            // "Plant.db1" and "Plant" must give the same label, so the extension is dropped before
            // the characters are checked.
            if (name.EndsWith(".db1", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);

            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name) sb.Append(invalid.Contains(c) ? '_' : c);
            // An empty result would make the folder the root itself, so it gets a fixed
            // placeholder name instead.
            return sb.Length == 0 ? "_unnamed" : sb.ToString();
        }

        /// <summary>
        /// Case-insensitive, separator-insensitive textual key for a model FOLDER path: lower-cased, with <c>/</c>
        /// normalised to <c>\</c> and any trailing separator removed.
        ///
        /// Falls back to the plain trimmed string when the path cannot be resolved, so a folder that does not exist yet
        /// still gets a stable key rather than failing.
        /// </summary>
        public static string NormalisePath(string modelFolder)
        {
            string full = (modelFolder ?? string.Empty).Trim();
            if (full.Length == 0) return string.Empty;
            // Normalising separators before GetFullPath makes "C:/m/x" and "C:\m\x\" produce the
            // same key, so their hashes match too.
            full = full.Replace('/', '\\');
            try
            {
                full = Path.GetFullPath(full);
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException
                                      || e is SecurityException) { /* keep the textual form */ }
            // Lower-casing after resolution makes keys equal for paths that differ only in case,
            // in line with Windows file-system matching.
            return full.TrimEnd('\\').ToLowerInvariant();
        }

        /// <summary>FNV-1a 32-bit in hex of the normalised folder path. Deterministic; no salt, so a model's folder is stable across sessions and machines.</summary>
        public static string Hash(string modelFolder)
        {
            // These are the standard 32-bit FNV offset basis and prime; the uint product wraps
            // modulo 2^32 because the build does not check overflow.
            const uint offset = 2166136261u, prime = 16777619u;
            uint hash = offset;
            foreach (byte b in Encoding.UTF8.GetBytes(NormalisePath(modelFolder)))
            {
                hash = (hash ^ b) * prime;
            }
            // "x8" pads with zeros to exactly eight lower-case digits, which is the only form the
            // Hashed pattern accepts.
            return hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The bare folder NAME {name}__{hash}, without a root; the name alone when the model folder is unknown.
        /// </summary>
        public static string FolderName(string modelName, string modelFolder)
        {
            string name = SafeName(modelName, modelFolder);
            // With no known model folder there is nothing to hash, so the bare name is used, which
            // is the legacy name-only form.
            return NormalisePath(modelFolder).Length == 0 ? name : name + "__" + Hash(modelFolder);
        }

        /// <summary>
        /// The cache key of a model: its normalised model folder and its trimmed name without ".db1", joined by "|".
        /// </summary>
        public static string CacheKey(string modelName, string modelFolder)
        {
            string name = (modelName ?? string.Empty).Trim();
            if (name.EndsWith(".db1", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            // The folder comes first and "|" cannot appear in a Windows path, so the key splits
            // unambiguously; for example "c:\m\plant|Plant".
            return NormalisePath(modelFolder) + "|" + name;
        }

        /// <summary>
        /// The bare model NAME of a folder - "Plant__a1b2c3d4" reads as "Plant"; a folder without a hash suffix reads as itself.
        /// </summary>
        public static string ReadableName(string folderName)
        {
            Match m = Hashed.Match(folderName ?? string.Empty);
            string result;
            if (!m.Success)
            {
                result = folderName;
                // A null name gives an empty string, not null, so callers can always use the
                // result as text.
                if (folderName == null) return string.Empty;
            }
            else
            {
                result = m.Groups["name"].Value;
            }

            return result;
        }

        /// <summary>Whether a folder name carries the "__{8 hex}" suffix.</summary>
        public static bool IsHashed(string folderName)
        {
            return Hashed.IsMatch(folderName ?? string.Empty);
        }

        /// <summary>The hashed folders under <paramref name="root"/> whose name part is exactly <paramref name="safeName"/>, sorted; empty when the root cannot be read.</summary>
        public static List<string> HashedFoldersOf(string root, string safeName)
        {
            try
            {
                if (!Directory.Exists(root)) return new List<string>();
                // The wildcard also matches names like "Plant__x__12345678" or "Plant__old"; the
                // filter below keeps only names whose whole name part equals safeName.
                return Directory.GetDirectories(root, safeName + "__*")
                                .Where(d =>
                                {
                                    Match m = Hashed.Match(Path.GetFileName(d));
                                    return m != null && m.Success &&
                                           string.Equals(m.Groups["name"].Value, safeName, StringComparison.OrdinalIgnoreCase);
                                })
                                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                                .ToList();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// The folder that holds one model's data under <paramref name="root"/>. Without a model folder, the name-only
        /// folder, the only hashed folder of that name, or the most recently written one. With a model folder, its own
        /// hashed folder; a legacy name-only folder is moved there once when <paramref name="migrate"/> is set (see the
        /// class notes). Reading (migrate = false) never moves or creates anything.
        /// </summary>
        public static string Resolve(string root, string modelName, string modelFolder, bool migrate = true)
        {
            string safe = SafeName(modelName, modelFolder);
            if (NormalisePath(modelFolder).Length == 0)
            {
                List<string> byName = HashedFoldersOf(root, safe);
                switch (byName.Count)
                {
                    // The path is returned without being created, so it reads as empty until
                    // something writes there.
                    case 0: return Path.Combine(root, safe);                      // its first use names the folder
                    case 1: return byName[0];                                     // the only model that ever used this name
                    default:
                        // Several models share the name and no folder settles which is meant: the most recently written one.
                        return byName.OrderByDescending(folder => LastWriteUtc(folder)).First();
                }
            }

            // The hashed folder is checked inside the lock below, so another thread's move into it
            // is seen before any attempt to move or create.
            string current = Path.Combine(root, safe + "__" + Hash(modelFolder));
            string legacy = Path.Combine(root, safe);
            lock (Sync)
            {
                if (Directory.Exists(current))
                {
                    if (migrate) EnsureIdentity(current, modelName, modelFolder, null);
                    return current;
                }

                List<string> others = HashedFoldersOf(root, safe);
                bool legacyUsed = Directory.Exists(legacy);
                HashSet<string> historyPaths = legacyUsed ? HistoryModelPaths(legacy) : new HashSet<string>();
                // History that names only other folders shows the legacy data belongs elsewhere;
                // empty history gives no evidence, so a move is still allowed.
                bool elsewhere = historyPaths.Count > 0 && !historyPaths.Contains(NormalisePath(modelFolder));

                if (!migrate)
                {
                    // Read-only callers get the legacy folder only when it is unambiguous, meaning
                    // no other model of this name has a hashed folder and it does not belong
                    // elsewhere; otherwise they get the key that does not exist yet.
                    return legacyUsed && others.Count == 0 && !elsewhere ? legacy : current;
                }

                if (legacyUsed && others.Count == 0 && elsewhere)
                {
                    Say(current + "|foreign", LogLevel.Information, "The old folder " + legacy + " holds the change history of model '" + safe + "' in " + string.Join(", ", historyPaths) + ", not of this one (" + modelFolder + "); it is left as it is and this model starts its own folder " + current + ".");
                    return current;
                }

                if (legacyUsed && others.Count == 0)
                {
                    try
                    {
                        Directory.Move(legacy, current);
                        EnsureIdentity(current, modelName, modelFolder, legacy);
                        Say(current, LogLevel.Information, "Moved the data kept for model '" + safe + "' from " + legacy + " to " + current + ": folders are now named by model name and model folder, so another model of the same name keeps its own.");
                        return current;
                    }
                    catch (Exception e) when (IsFileFailure(e))
                    {
                        // Another process may have done the same move first; in that case the
                        // target already exists and is used.
                        if (Directory.Exists(current)) return current;
                        Say(current + "|busy", LogLevel.Warning, "Could not move " + legacy + " to " + current + " yet (" + e.Message + "); this model keeps using the old folder until the move succeeds.");
                        // The result depends on this call: a later Resolve retries the move and,
                        // once it succeeds, returns the new folder.
                        return legacy;
                    }
                }

                // When a hashed sibling exists, the legacy folder might be that sibling's, so it
                // is never moved here.
                if (others.Count > 0)
                {
                    Say(current, LogLevel.Information, "Another model named '" + safe + "' already has its data in " + string.Join(", ", others) +
                        "; this model (" + modelFolder + ") starts its own folder " + current +
                        (legacyUsed ? ". The older name-only folder " + legacy + " is left as it is, since it could belong to either model." : "."));
                }
                return CreateWithIdentity(current, modelName, modelFolder);
            }
        }

        /// <summary>Creates the folder and its identity file; a failure leaves the path to be created by its first write.</summary>
        private static string CreateWithIdentity(string folder, string modelName, string modelFolder)
        {
            try
            {
                // CreateDirectory succeeds when the folder already exists, so a race with another
                // creator is harmless.
                Directory.CreateDirectory(folder);
                EnsureIdentity(folder, modelName, modelFolder, null);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException
                                      || e is NotSupportedException) { }
            return folder;
        }

        /// <summary>The name and model folder a folder's IDENTITY file records; null when there is no such file, it is
        /// unreadable, or it records neither. A missing name reads from the folder name, a missing path as empty.</summary>
        public static (string, string)? Identity(string folder)
        {
            try
            {
                string file = Path.Combine(folder, IdentityFileName);
                // Identity is optional; older or partly written folders have none.
                if (!File.Exists(file)) return null;
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(file)))
                {
                    string recorded = document.RootElement.TryGetProperty("modelName", out JsonElement name)
                                      && name.ValueKind == JsonValueKind.String
                        ? name.GetString()
                        : null;
                    string recordedPath = document.RootElement.TryGetProperty("modelPath", out JsonElement path)
                                          && path.ValueKind == JsonValueKind.String
                        ? path.GetString()
                        : null;
                    // A file holding neither field tells nothing, so it counts as absent and is
                    // not treated as an identity with empty values.
                    if (recorded == null && recordedPath == null) return null;
                    return (recorded ?? ReadableName(Path.GetFileName(folder)), recordedPath ?? string.Empty);
                }
            }
            catch (Exception e) when (IsReadOrArgumentFailure(e)) { return null; }
        }

        /// <summary>The folder's model name and model folder. Without the identity file, the hashed suffix is taken off
        /// for the name, and the model folder is unknown (null).</summary>
        public static (string, string) Describe(string folder)
        {
            (string, string)? identity = Identity(folder);
            string name = identity.HasValue ? identity.Value.Item1 : null;
            string path = identity.HasValue ? identity.Value.Item2 : null;
            // An empty recorded name or path counts as unknown, so Describe never returns an empty
            // label or "()".
            return (name != null && name.Length > 0 ? name : ReadableName(Path.GetFileName(folder)),
                    path != null && path.Length > 0 ? path : null);
        }

        /// <summary>The display name of a folder, with its model folder when it is known.</summary>
        public static string Label(string folder)
        {
            (string name, string path) = Describe(folder);
            return path != null ? name + " (" + path + ")" : name;
        }

        /// <summary>Records a folder's identity - the model's name and model folder, when it was recorded, and the folder
        /// it was moved from - in a file inside it, unless one is already there.</summary>
        private static void EnsureIdentity(string folder, string modelName, string modelFolder, string movedFrom)
        {
            string file = Path.Combine(folder, IdentityFileName);
            try
            {
                // Only the first identity is kept, so the movedFrom written during a move is not
                // lost on later calls.
                if (File.Exists(file)) return;
                Dictionary<string, string> identity = new Dictionary<string, string>();
                string name = StripDb1((modelName ?? string.Empty).Trim());
                identity["modelName"] = name != null && name.Length > 0 ? name : SafeName(modelName, modelFolder);
                identity["modelPath"] = (modelFolder ?? string.Empty).Trim().TrimEnd('\\', '/');
                identity["recordedUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                // A null value is written as JSON null, which marks a folder created directly and
                // not moved.
                identity["movedFrom"] = movedFrom;
                string json = JsonSerializer.Serialize(identity, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(file, json, new UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        /// <summary>The normalised model folders named by the newest (up to 20) change-history files in a folder.</summary>
        private static HashSet<string> HistoryModelPaths(string folder)
        {
            HashSet<string> paths = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                string history = Path.Combine(folder, "history");
                if (!Directory.Exists(history)) return paths;
                // The names are compared as text and the newest twenty taken; this assumes the
                // file names sort by time, and it keeps the check quick in large histories.
                foreach (FileInfo file in new DirectoryInfo(history).GetFiles("*.json")
                                                                    .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                                                                    .Take(20))
                {
                    try
                    {
                        using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file.FullName)))
                        {
                            if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                            foreach (JsonProperty property in doc.RootElement.EnumerateObject())
                            {
                                if (!string.Equals(property.Name, "modelPath", StringComparison.OrdinalIgnoreCase)) continue;
                                if (property.Value.ValueKind != JsonValueKind.String) continue;
                                string path = NormalisePath(property.Value.GetString());
                                if (path != null && path.Length > 0) paths.Add(path);
                            }
                        }
                    }
                    catch (Exception e) when (IsReadFailure(e)) { }
                }
            }
            catch (Exception e) when (IsFileFailure(e)) { }
            return paths;
        }

        private static string StripDb1(string name)
        {
            return name.EndsWith(".db1", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
        }

        private static DateTime LastWriteUtc(string folder)
        {
            try
            {
                return Directory.GetLastWriteTimeUtc(folder);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>Logs a note once per key.</summary>
        private static void Say(string key, LogLevel level, string message)
        {
            // HashSet.Add returns false for a key already seen, which logs each note only once per
            // process until ResetNotes clears it.
            if (!Said.Add(key)) return;
            // Read once, so a logger swapped from another thread cannot change between the check
            // and the call.
            ILogger logger = Logger;
            QuietLog.Try(() => logger.Log(level, "{Message}", message));
        }

        internal static void ResetNotes()
        {
            lock (Sync)
            {
                Said.Clear();
            }
        }

        private static bool IsFileFailure(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException;
        }

        private static bool IsReadFailure(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException || ex is JsonException;
        }

        private static bool IsReadOrArgumentFailure(Exception ex)
        {
            return IsReadFailure(ex) || ex is ArgumentException;
        }
    }
}
