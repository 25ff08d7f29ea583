using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeklaMcpServer.Models;
using TeklaMcpServer.Monitor;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services
{
    // The read model over every connection a user has, wherever it is: the projects on this PC (the
    // local index, which keeps its cache), the Office library, the Company library, and the projects
    // other users have shared.
    //
    // The shelf, the apply and the copy between libraries all read through this, so a connection is
    // found the same way no matter which scope the user is looking at.
    internal sealed record IndexedConnection(
        ConnectionLibraryEntry Entry,   // the saved connection: tool, arguments, name
        string Project,                 // Office library / Company library / a project's name
        ConnectionStoreLocation Location, // the library it sits in, for writing it back
        string ModelFolder);            // where that project's model sits, when it is known

    internal static class ConnectionLibraryIndex
    {
        public const string OfficeLabel = "Office library";
        public const string CompanyLabel = "Company library";

        /// <summary>
        /// Every saved connection the user can reach: the projects on this PC, the Office and
        /// Company libraries, and the shared projects, labelled by where they are.
        /// </summary>
        public static List<IndexedConnection> ReadAll(ConnectionLibrarySettings settings, List<string>? notes = null)
        {
            var found = new List<IndexedConnection>();
            foreach (var (file, project, folder) in LocalLibraries(settings))
            {
                // Local project libraries are read-only here, and the read and write paths are
                // both the file itself.
                var scope = new ConnectionStoreLocation("project", PerEntry: false, file, file, ReadPerEntry: false, Offline: false);
                try
                {
                    foreach (var entry in LoadCached(file))
                    {
                        found.Add(new IndexedConnection(entry, project, scope, folder));
                    }
                }
                catch (Exception ex)
                {
                    notes?.Add($"The library of {project} could not be read: {ex.Message}");
                }
            }

            // The Office library: connections standardised across everything at the office.
            AddScope(found, notes, () => ConnectionStore.Office(), OfficeLabel);
            AddScope(found, notes, ConnectionStore.Company, CompanyLabel);

            // What other people at the office have shared - the same projects the picker reads, the
            // freshest copy of each (the PC's own, where it has one).
            try
            {
                foreach (SharedProjectInfo shared in SharedCatalog.SharedProjects())
                {
                    var scope = new ConnectionStoreLocation("project", PerEntry: true, Path.Combine(shared.Folder, "connections"),
                        Path.Combine(shared.ReadFolder, "connections"), ReadPerEntry: true, Offline: shared.Offline);
                    // A shared project without a name falls back to its key; the suffix keeps it
                    // apart from a local project of the same name.
                    string label = (string.IsNullOrWhiteSpace(shared.ProjectName) ? shared.Key : shared.ProjectName) + " (shared)";
                    AddScope(found, notes, () => scope, label);
                }
            }
            catch (Exception ex)
            {
                notes?.Add($"The shared projects could not be read: {ex.Message}");
            }

            // Sorted by project, then name, case-insensitively, so every caller sees the same
            // order.
            return found
                .OrderBy(c => c.Project, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.Entry.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// What the libraries look like right now: one token that changes whenever any of them is
        /// saved, so the open connection dialog is rebuilt when a connection arrives from another
        /// user, and is left alone when nothing did.
        /// </summary>
        public static string Fingerprint(ConnectionLibrarySettings settings)
        {
            var parts = new List<string>();
            foreach (var (file, _, _) in LocalLibraries(settings))
            {
                // Stamp gives "-" for a missing file and "?" for an unreadable one, so the token
                // still changes when a file appears or becomes readable.
                parts.Add(Stamp(file));
                // The pictures ride with the library: one added from another PC arrives as a file,
                // so the counter has to notice the folder changing.
                string pictures = Path.Combine(Path.GetDirectoryName(file) ?? string.Empty, "connection-pictures");
                parts.Add(Directory.Exists(pictures) ? Directory.GetLastWriteTimeUtc(pictures).Ticks.ToString(CultureInfo.InvariantCulture) : "-");
            }

            // The Office and Company libraries are folders: writing one stamps its folder.
            foreach (string? server in new[]
            {
                ConnectionStore.Office()?.ReadPath,
                ConnectionStore.Company()?.ReadPath,
            })
            {
                // Shared projects are not part of the token; only local files, their picture
                // folders and the two server folders are.
                if (server != null && Directory.Exists(server))
                    parts.Add(Directory.GetLastWriteTimeUtc(server).Ticks.ToString(CultureInfo.InvariantCulture));
            }

            // Joined in a fixed order, so the same state always gives the same token.
            return string.Join("|", parts);
        }

        /// <summary>
        /// Find a connection the way the picker and the apply tool do: by name, the bare form when
        /// it is unambiguous, and Project:Name when several projects hold the same name.
        /// </summary>
        public static IndexedConnection Find(IReadOnlyList<IndexedConnection> all, string reference)
        {
            // Both readings are tried: the whole text as a bare name, and every split at a colon
            // as Project:Name, so a name that itself holds a colon is still found. "A:B:C" is read
            // as name "A:B:C", project "A" with name "B:C", and project "A:B" with name "C".
            string req = reference.Trim();
            var found = new List<IndexedConnection>();

            void Add(List<IndexedConnection> matches)
            {
                foreach (var match in matches)
                {
                    // The same connection can match under more than one reading; it is counted
                    // once, by reference, so it does not look ambiguous against itself.
                    if (!found.Any(f => ReferenceEquals(f, match)))
                        found.Add(match);
                }
            }

            Add(MatchReading(all, null, req));
            int colon = req.IndexOf(':');
            while (colon >= 0)
            {
                string project = req.Substring(0, colon).Trim();
                if (project.Length > 0)
                    Add(MatchReading(all, project, req.Substring(colon + 1).Trim()));

                colon = req.IndexOf(':', colon + 1);
            }

            // One match is the answer; none or several are reported to the caller as an argument
            // error naming what to type next.
            if (found.Count == 1)
                return found[0];
            if (found.Count == 0)
            {
                throw new ArgumentException(
                    $"No saved connection '{req}' on this PC. obdedor_list_connections scope=everywhere lists them, with the project each belongs to.");
            }

            throw new ArgumentException($"'{req}' is in {found.Count} libraries: {string.Join(", ", found.Select(c => c.Project + ":" + c.Entry.Name))}. Name one of them as Project:Name.");
        }

        /// <summary>
        /// The connections with the given name, narrowed to a project when one is named: the
        /// project spelled exactly, or else every project whose label starts with it.
        /// </summary>
        private static List<IndexedConnection> MatchReading(IReadOnlyList<IndexedConnection> all, string? project, string name)
        {
            var reading = all.Where(c => string.Equals(c.Entry.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (project != null)
            {
                // The spelled one, then a shortening of it - the shelf writes the shared one's
                // title raw, so "My Model (shared)" and "My Model" both reach it.
                var exact = reading.Where(c => string.Equals(c.Project, project, StringComparison.OrdinalIgnoreCase)).ToList();
                // An exact project label wins outright, so "My Model" does not also pick up "My
                // Model 2 (shared)" when "My Model" exists; only without an exact hit does a
                // prefix match widen the search.
                reading = exact.Count > 0
                    ? exact
                    : reading.Where(c => c.Project.StartsWith(project, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            return reading;
        }


        /// <summary>
        /// Write a connection found in one library into another: a copy, under the given name or
        /// its own, in the target library. The pictures ride with it.
        /// </summary>
        public static StoredConnection CopyEntry(
            IndexedConnection source,
            ConnectionStoreLocation target,
            string? name,
            bool overwrite,
            int? baseRevision,
            List<string>? filled = null)
        {
            ConnectionLibraryEntry copy = ConnectionLibraryEdit.Clone(source.Entry);
            // The standards of the source's project fill whatever the copy leaves unset.
            foreach (string copied in FillFromStandards(source, copy))
                filled?.Add(copied);

            // A blank name keeps the source's name as it stands; a given one is normalized like
            // any other saved name.
            copy.Name = string.IsNullOrWhiteSpace(name) ? source.Entry.Name : ConnectionLibrary.NormalizeName(name!);
            copy.Scope = target.Scope;
            // A copy of a copy keeps the first source it was taken from.
            copy.Source ??= source.Project;
            copy.SavedUtc = DateTime.UtcNow;
            // Ownership, revision and update time belong to the library that writes the copy, so
            // they start empty and the save sets them.
            copy.Owner = null;
            copy.OwnerName = null;
            copy.Author = null;
            copy.Revision = null;
            copy.UpdatedUtc = null;
            // The row it copies, so the writing library keeps track of what the copy is based on
            // and can tell whether the source has moved on since.
            copy.BasedOn = new SharedBasedOn
            {
                Scope = source.Location.Scope == "project" ? source.Project : source.Location.Scope,
                Name = source.Entry.Name,
                Owner = SharedOwnership.EffectiveOwner(source.Entry.Owner, source.Entry.Author),
                Revision = source.Entry.Revision ?? 0,
                Hash = ConnectionStore.ContentHash(source.Entry),
            };

            // The save may refuse on a name clash or a stale baseRevision; pictures are copied
            // only once it has succeeded.
            StoredConnection stored = ConnectionStore.Save(target, copy, overwrite, baseRevision);
            // Pictures are written under the saved entry, whose name may differ from the source's.
            ConnectionPictures.CopyAlong(source.Location, source.Entry, target, stored.Entry, sameBuild: true);
            return stored;
        }

        /// <summary>
        /// The top-level arguments of a tool that the project's standards can fill when a copy
        /// leaves them unset.
        /// </summary>
        internal static IReadOnlyList<string> StandardParameters(string tool) => tool switch
        {
            "obdedor_build_plate_connection" => new string[] { "plateMaterial" },
            "obdedor_build_end_plate_connection" or "obdedor_build_beam_to_beam_connection" => new[] { "boltStandard", "boltSize", "plateMaterial" },
            "obdedor_build_fin_plate_connection" => new[] { "boltStandard", "boltSize", "gap", "weldSize", "plateMaterial" },
            "obdedor_build_splice_connection" => new[] { "gap", "weldSize", "plateMaterial" },
            "obdedor_build_gusset_connection" or "obdedor_build_base_plate_connection" => new[] { "weldSize", "plateMaterial" },
            _ => Array.Empty<string>(),
        };

        /// <summary>
        /// Standards that live on a nested row of a list argument. Kept off <see cref="StandardParameters"/>:
        /// its names reach the place tools as top-level parameters of the same name, so adding
        /// boltStandard to the gusset tool would put a standard on the connection as well as its bolts.
        /// </summary>
        internal static IReadOnlyList<(string List, string Key, string Standard)> NestedStandardParameters(string tool) => tool switch
        {
            "obdedor_build_base_plate_connection" => new[]
            {
                ("anchorRods", "standard", "boltStandard"),
            },
            "obdedor_build_splice_connection" => new[]
            {
                ("flangePlates", "standard", "boltStandard"),
                ("webPlates", "standard", "boltStandard"),
                ("bolts", "standard", "boltStandard"),
                ("bolts", "size", "boltSize"),
            },
            "obdedor_build_cap_plate_connection" => new[]
            {
                ("bolts", "standard", "boltStandard"),
                ("bolts", "size", "boltSize"),
            },
            "obdedor_build_gusset_connection" => new[] { ("knifePlate", "boltStandard", "boltStandard") },
            "obdedor_build_plate_connection" => new[]
            {
                ("bolts", "standard", "boltStandard"),
                ("cleat", "standard", "boltStandard"),
                ("cleat", "weldSize", "weldSize"),
            },
            _ => Array.Empty<(string, string, string)>(),
        };

        /// <summary>
        /// Fill the arguments the copy leaves unset from the standards of the source's project (and
        /// the company's). A set key is never overwritten - the copy's own values are part of the
        /// connection.
        /// </summary>
        private static List<string> FillFromStandards(IndexedConnection source, ConnectionLibraryEntry copy)
        {
            var filled = new List<string>();
            try
            {
                // A splice with flange or web plates carries its welds on those plates, so the
                // top-level weldSize is not filled for it.
                bool coverSplice = copy.Tool == "obdedor_build_splice_connection"
                    && (copy.Arguments.ContainsKey("flangePlates") || copy.Arguments.ContainsKey("webPlates"));
                var keys = StandardParameters(copy.Tool).Where(k => !copy.Arguments.ContainsKey(k)
                    && (!coverSplice || k != "weldSize")).ToList();
                var nested = NestedStandardParameters(copy.Tool)
                    .Where(n => copy.Arguments.ContainsKey(n.List)).ToList();
                // Nothing to fill means the standards file is never opened.
                if (keys.Count == 0 && nested.Count == 0)
                    return filled;

                // The standards are looked up beside the source library's read path, so a copy
                // takes the standards of the project it came from, not of the target.
                ProjectStandardsDto? standards = ProjectStandards.LoadWithCompany(
                    ProjectStandards.PathIn(Path.GetDirectoryName(source.Location.ReadPath) ?? string.Empty), out List<string> _);
                if (standards == null)
                    return filled;

                // Serialized with the library's own options, so the property names here match the
                // argument names the tools use.
                var standardsObject = JsonSerializer.SerializeToElement(standards, ConnectionLibrary.Options);
                foreach (string key in keys)
                {
                    // A standard that is absent or null leaves the argument unset rather than
                    // writing a null into the copy.
                    if (standardsObject.TryGetProperty(key, out JsonElement value)
                        && value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
                    {
                        // Cloned so the value outlives the element it was read from.
                        copy.Arguments[key] = value.Clone();
                        filled.Add(key + "=" + (value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()));
                    }
                }

                foreach (var group in nested.GroupBy(n => n.List))
                {
                    // The list argument is edited as a mutable node tree and written back whole;
                    // an argument that is a single object is treated as a one-item list, and
                    // anything else gives no items.
                    var node = JsonNode.Parse(copy.Arguments[group.Key].GetRawText());
                    List<JsonObject> items = node is JsonArray array ? array.OfType<JsonObject>().ToList()
                        : node is JsonObject single ? new List<JsonObject> { single }
                        : new List<JsonObject>();
                    bool changed = false;
                    foreach (var (_, key, standardKey) in group)
                    {
                        if (!standardsObject.TryGetProperty(standardKey, out JsonElement value)
                            || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                            continue;

                        // Only rows without a value of their own get the standard; rows that
                        // already have one keep it.
                        var missing = items.Where(i => !HasValue(i, key)).ToList();
                        foreach (JsonObject item in missing)
                            item[key] = JsonNode.Parse(value.GetRawText());
                        if (missing.Count > 0)
                        {
                            changed = true;
                            filled.Add(group.Key + "." + key + "=" + (value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()));
                        }
                    }

                    // The argument is replaced only when some row changed, so an untouched list
                    // keeps its original text.
                    if (changed)
                        copy.Arguments[group.Key] = JsonSerializer.SerializeToElement(node);
                }
            }
            catch (Exception)
            {
                // A missing or unreadable standards file is not a reason to not copy the connection.
            }

            return filled;
        }

        /// <summary>
        /// Whether the item has a value of its own for the key: anything but a missing, null or
        /// blank string. Such a value is never overwritten.
        /// </summary>
        private static bool HasValue(JsonObject item, string key)
            => item.TryGetPropertyValue(key, out JsonNode? node) && node != null
               && (node is not JsonValue jv || !jv.TryGetValue<string>(out string? text) || !string.IsNullOrWhiteSpace(text));

        /// <summary>The user's own libraries on this PC: the ones a connection can be copied to.</summary>
        public static List<(string Label, ConnectionStoreLocation Location)> WritableLibraries(ConnectionLibrarySettings settings)
        {
            var writable = new List<(string Label, ConnectionStoreLocation Location)>();
            try
            {
                if (Directory.Exists(settings.ProjectsFolder))
                {
                    foreach (string folder in Directory.GetDirectories(settings.ProjectsFolder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    {
                        string file = Path.Combine(folder, "connections.json");
                        string label = LabelOf(folder, out _);
                        // Listed for every project folder, whether or not it already holds a
                        // connections.json, since a copy may create it.
                        writable.Add((label, new ConnectionStoreLocation("project", PerEntry: false, file, file, ReadPerEntry: false, Offline: false)));
                    }
                }

                var office = ConnectionStore.Office();
                // An offline Office library is left out, since it cannot be written to now.
                if (office != null && !office.Offline)
                    writable.Add((OfficeLabel, office));
            }
            catch (Exception)
            {
                // What could be listed is returned.
            }

            return writable;
        }

        /// <summary>The model's name without its extension - the connection prefix, as it is shown.</summary>
        public static string ModelWords(string? model)
            => (model ?? string.Empty).Trim() is string name && name.EndsWith(".db1", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - 4)
                : (model ?? string.Empty).Trim();

        /// <summary>
        /// The separate model a project stands for, from the identity the server writes next to the
        /// library when it makes it. out's modelFolder is the model's folder, where the identity
        /// names one; where there is no identity, the label is the project folder's own name up to
        /// the last separator.
        /// </summary>
        internal static string LabelOf(string folder, out string? modelFolder)
        {
            modelFolder = null;
            string token = Path.GetFileName(folder.TrimEnd('\\', '/'));
            try
            {
                string mark = Path.Combine(folder, "model-identity.json");
                if (File.Exists(mark))
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(mark));
                    if (doc.RootElement.TryGetProperty("modelPath", out JsonElement path) && path.ValueKind == JsonValueKind.String)
                        modelFolder = path.GetString();

                    // A blank modelName is ignored, and the label falls back to the folder name.
                    if (doc.RootElement.TryGetProperty("modelName", out JsonElement name) && name.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(name.GetString()))
                        return name.GetString()!;
                }
            }
            catch (Exception)
            {
                // No identity, no model folder: the label is the folder name alone.
            }

            // "Bridge__7f" gives "Bridge"; a folder starting with "__" keeps its whole name, since
            // split must be above zero.
            int split = token.LastIndexOf("__", StringComparison.Ordinal);
            return split > 0 ? token.Substring(0, split) : token;
        }

        private static List<(string File, string Project, string ModelFolder)> LocalLibraries(ConnectionLibrarySettings settings)
        {
            var found = new List<(string, string, string)>();
            // Files already listed are skipped, so a model-folder copy that resolves to the same
            // path is not read twice.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] folders;
            try
            {
                // A missing or unreadable projects folder means no local libraries, not a failure
                // of the whole read.
                folders = Directory.Exists(settings.ProjectsFolder) ? Directory.GetDirectories(settings.ProjectsFolder) : Array.Empty<string>();
            }
            catch (Exception)
            {
                return found;
            }

            foreach (string folder in folders)
            {
                string name = LabelOf(folder, out string? modelFolder);
                string file = Path.Combine(folder, "connections.json");
                if (File.Exists(file) && seen.Add(file))
                    found.Add((file, name, modelFolder));

                // The model's own copy, where connections are allowed in the model folder; a model
                // on a network path is left out.
                if (settings.InModelFolder && !string.IsNullOrWhiteSpace(modelFolder) && !modelFolder!.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    string inModel = Path.Combine(modelFolder!, "TeklaMcpServer", "connections.json");
                    if (File.Exists(inModel) && seen.Add(inModel))
                        found.Add((inModel, name, modelFolder!));
                }
            }

            return found;
        }

        private static void AddScope(List<IndexedConnection> found, List<string>? notes, Func<ConnectionStoreLocation?> location, string label)
        {
            try
            {
                var scope = location();
                // A library whose folder is not there is skipped quietly, without a note.
                if (scope == null || !Directory.Exists(scope.ReadPath))
                    return;

                foreach (var entry in ConnectionStore.Load(scope, notes))
                    found.Add(new IndexedConnection(entry, label, scope, null!));
            }
            catch (Exception ex)
            {
                notes?.Add($"The {label} could not be read: {ex.Message}");
            }
        }

        // The local libraries by the file's stamp: a file is read again only when its time or
        // length changes.
        private static readonly object CacheSync = new();
        private static readonly Dictionary<string, (DateTime Stamp, long Length, List<ConnectionLibraryEntry> Entries)> Cache = new(StringComparer.OrdinalIgnoreCase);

        private static List<ConnectionLibraryEntry> LoadCached(string file)
        {
            // The stamp is taken before the read, so a write during the read leaves an older stamp
            // and the next call reads again.
            var info = new FileInfo(file);
            lock (CacheSync)
            {
                // A hit needs both the write time and the length unchanged; either one moving
                // causes a reread.
                if (Cache.TryGetValue(file, out var cached) && cached.Stamp == info.LastWriteTimeUtc && cached.Length == info.Length)
                    return cached.Entries;
            }

            // Loaded outside the lock, so a slow read does not block other lookups; two callers
            // may both load the same file, and the last one to finish fills the cache.
            var entries = ConnectionLibrary.Load(file);
            foreach (var entry in entries)
            {
                // A project's connections carry that project's scope, whatever the file said back
                // when it was written.
                entry.Scope = "project";
                entry.StoredPath = file;
            }

            lock (CacheSync)
            {
                Cache[file] = (info.LastWriteTimeUtc, info.Length, entries);
            }

            return entries;
        }

        private static string Stamp(string file)
        {
            try
            {
                var info = new FileInfo(file);
                return info.Exists
                    ? info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + ":" + info.Length.ToString(CultureInfo.InvariantCulture)
                    : "-";
            }
            catch (Exception)
            {
                return "?";
            }
        }
    }
}
