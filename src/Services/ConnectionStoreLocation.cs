using System;

namespace TeklaMcpServer.Services
{

    /// <summary>
    /// Outcome of storing a connection drawing: the entry, whether it replaced an earlier one,
    /// where it was written, its size in bytes and when it was written.
    /// </summary>
    internal sealed record StoredConnection(ConnectionLibraryEntry Entry, bool Replaced, string Path, long Bytes, DateTime WrittenUtc);

    /// <summary>
    /// One store's whereabouts: its scope, its own path and layout, where its drawings are
    /// actually read from and in which layout, whether it is offline, and an optional note
    /// on what that location means.
    /// </summary>
    internal sealed record ConnectionStoreLocation(string Scope, bool PerEntry, string Path, string ReadPath, bool ReadPerEntry, bool Offline, string Note = null);
}

namespace TeklaMcpServer.Services
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using TeklaMcpServer.Services.Sharing;

    /// <summary>
    /// Where saved connections are kept and how they are read and written: a model's own project
    /// library is one connections.json file; a shared project's, the office's and the company
    /// pack's libraries are folders with one file per entry, each entry owned by whoever saved it
    /// first and changed only by them, with a revision that guards against overwriting a change
    /// made since it was read. The company library is read-only.
    /// </summary>
    internal static class ConnectionStore
    {
        public const string ProjectScope = "project";
        public const string OfficeScope = "office";
        public const string CompanyScope = "company";
        public const string AllScopes = "all";

        private static readonly string[] Scopes = { ProjectScope, OfficeScope, CompanyScope };
        private static readonly HashSet<string> CopiedUp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ---------------------------------------------------------------- locations

        /// <summary>The project library: the shared project's connections folder when the project is shared, else the model's connections.json.</summary>
        public static ConnectionStoreLocation Project(ProjectFolders folders)
        {
            if (!folders.IsShared)
            {
                string file = Path.Combine(folders.LocalFolder, "connections.json");
                return new ConnectionStoreLocation(ProjectScope, false, file, file, false, false);
            }

            string folder = Path.Combine(folders.Shared.Folder, "connections");
            SharedReadRoot read = SharedMirror.ReadRoot(folder);
            return new ConnectionStoreLocation(ProjectScope, true, folder, read.Folder, true, read.Offline, read.Offline ? read.OfflineNote : null);
        }

        /// <summary>The office library (sharing.folder or connections.officeFolder); null when none is set.</summary>
        public static ConnectionStoreLocation Office(List<string> notes = null)
        {
            SharingSettings settings;
            try
            {
                settings = SharingSettings.Current;
            }
            catch (Exception ex)
            {
                notes?.Add("The sharing settings could not be read, so the office connections are left out: " + ex.Message);
                return null;
            }

            string folder = settings.ConnectionsOfficeFolder;
            if (folder == null) return null;
            SharedReadRoot read = SharedMirror.ReadRoot(folder, settings, notes);
            if (read.Offline)
                return new ConnectionStoreLocation(OfficeScope, true, folder, read.Folder, true, true, read.OfflineNote);
            return SharedFolderProbe.IsReachable(folder)
                ? new ConnectionStoreLocation(OfficeScope, true, folder, folder, true, false)
                : new ConnectionStoreLocation(OfficeScope, true, folder, folder, true, true,
                    "The office connections folder " + folder + " cannot be reached; its connections cannot be read or saved until it is back.");
        }

        /// <summary>The company pack's connections, read-only; null without a company pack that carries any.</summary>
        public static ConnectionStoreLocation Company()
        {
            if (CompanyPack.Current is null) return null;
            string folder = Path.Combine(CompanyPack.Folder, "connections");
            return Directory.Exists(folder) ? new ConnectionStoreLocation(CompanyScope, true, folder, folder, true, false) : null;
        }

        /// <summary>The scope a caller named, lower-cased; null or blank gives the default. "all" only with allowDefault.</summary>
        public static string NormalizeScope(string scope, string defaultScope = ProjectScope, bool allowDefault = false)
        {
            string value = string.IsNullOrWhiteSpace(scope) ? defaultScope : scope.Trim().ToLowerInvariant();
            if (Scopes.Contains(value) || (allowDefault && value == AllScopes)) return value;
            throw new ArgumentException("scope must be " + string.Join(", ", Scopes) + (allowDefault ? " or " + AllScopes : string.Empty) + "; got '" + scope + "'.");
        }

        /// <summary>The order the libraries are read and listed in: project, office, company.</summary>
        public static int ScopeRank(string scope)
        {
            int rank = Array.IndexOf(Scopes, scope);
            return rank < 0 ? Scopes.Length : rank;
        }

        public static string CompanyRefusal(string name)
        {
            return CompanyPack.ReadOnlyRefusal("The company connection '" + name + "'",
                "Save your own copy with obdedor_save_connection scope=project (or office) under the same name to use it instead of the company's, or under another name.");
        }

        public static void RequireNotCompany(ConnectionStoreLocation location, string name)
        {
            if (location?.Scope == CompanyScope) throw new ArgumentException(CompanyRefusal(name));
        }

        public static bool Exists(ConnectionStoreLocation location)
        {
            return location != null && (location.PerEntry ? Directory.Exists(location.Path) : File.Exists(location.Path));
        }

        /// <summary>The file one entry is kept in within a per-entry library.</summary>
        public static string EntryFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            string safe = new string((name ?? string.Empty).Trim().Select(c => invalid.Contains(c) || c == '\\' || c == '/' ? '_' : c).ToArray());
            return (safe.Length == 0 ? "_unnamed" : safe) + ".json";
        }

        // ---------------------------------------------------------------- ownership

        /// <summary>Who an entry belongs to, for a message: empty for an entry nobody owns.</summary>
        public static string Owned(ConnectionLibraryEntry entry)
        {
            string owner = SharedOwnership.EffectiveOwner(entry?.Owner, entry?.Author);
            if (owner == null) return string.Empty;
            return SharingIdentity.IsMe(owner) ? "it is yours" : "it belongs to " + SharingIdentity.Describe(owner, entry.OwnerName);
        }

        public static bool CanWrite(ConnectionLibraryEntry entry)
        {
            return SharedOwnership.CanWrite(SharedOwnership.EffectiveOwner(entry?.Owner, entry?.Author));
        }

        /// <summary>A hash of what the entry builds (tool, arguments, profiles, component and plan), not of who saved it or when.</summary>
        public static string ContentHash(ConnectionLibraryEntry entry)
        {
            var content = new
            {
                entry.Tool,
                Arguments = entry.Arguments.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value.GetRawText()).ToList(),
                entry.Description,
                entry.PrimaryProfile,
                entry.SecondaryProfile,
                entry.Component,
                entry.Plan,
            };
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(content, ConnectionLibrary.Options)));
                return string.Concat(hash.Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        // ---------------------------------------------------------------- reading

        /// <summary>The library's entries, each marked with the scope and file it came from; a missing library is empty.</summary>
        public static List<ConnectionLibraryEntry> Load(ConnectionStoreLocation location, List<string> notes = null)
        {
            if (location == null) return new List<ConnectionLibraryEntry>();
            List<ConnectionLibraryEntry> entries = location.ReadPerEntry ? LoadFolder(location.ReadPath, notes) : ConnectionLibrary.Load(location.ReadPath);
            foreach (var entry in entries)
            {
                entry.Scope = location.Scope;
                if (!location.ReadPerEntry) entry.StoredPath = location.ReadPath;
            }

            if (location.Offline && location.Note != null) notes?.Add(location.Note);
            return entries;
        }

        /// <summary>Every entry file of a per-entry library; a file that cannot be read is left out with a note.</summary>
        public static List<ConnectionLibraryEntry> LoadFolder(string folder, List<string> notes)
        {
            var entries = new List<ConnectionLibraryEntry>();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return entries;
            foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (SharedWrite.IsHousekeeping(Path.GetFileName(file))) continue;
                try
                {
                    var entry = JsonSerializer.Deserialize<ConnectionLibraryEntry>(SharedWrite.ReadShared(file), ConnectionLibrary.Options);
                    if (entry == null || string.IsNullOrWhiteSpace(entry.Name)) continue;
                    entry.Tool = ConnectionLibrary.CurrentTool(entry.Tool);
                    entry.StoredPath = file;
                    entries.Add(entry);
                }
                catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    notes?.Add("The saved connection " + file + " could not be read (" + ex.Message + "); it is left out.");
                }
            }

            return entries;
        }

        /// <summary>The first entry of that name, in the order given, and the library it is in.</summary>
        public static ConnectionLibraryEntry FindInOrder(List<KeyValuePair<ConnectionStoreLocation, List<ConnectionLibraryEntry>>> all, string name, out ConnectionStoreLocation foundIn)
        {
            foreach (var library in all)
            {
                var entry = ConnectionLibrary.Find(library.Value, name);
                if (entry != null)
                {
                    foundIn = library.Key;
                    return entry;
                }
            }

            foundIn = null;
            return null;
        }

        /// <summary>What the library holds now, to tell whether it changed since it was read; null when it does not exist.</summary>
        public static string Fingerprint(ConnectionStoreLocation location)
        {
            if (location == null || !Exists(location)) return null;
            var files = location.PerEntry
                ? Directory.GetFiles(location.Path, "*.json").Where(f => !SharedWrite.IsHousekeeping(Path.GetFileName(f))).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                : new[] { location.Path }.AsEnumerable();
            return string.Join("|", files.Select(f => Path.GetFileName(f) + ":" + new FileInfo(f).Length + ":" + File.GetLastWriteTimeUtc(f).Ticks));
        }

        // ---------------------------------------------------------------- writing

        /// <summary>Saves one entry; an entry of that name is replaced only with overwrite, and only by its owner.</summary>
        public static StoredConnection Save(ConnectionStoreLocation location, ConnectionLibraryEntry entry, bool overwrite = false, int? baseRevision = null)
        {
            RequireWritable(location, entry.Name);
            entry.SavedUtc = DateTime.UtcNow;
            if (!location.PerEntry)
            {
                var entries = ConnectionLibrary.Load(location.Path);
                var existing = ConnectionLibrary.Find(entries, entry.Name);
                if (existing != null && !overwrite)
                    throw new ArgumentException($"A connection named '{existing.Name}' is already saved in the {location.Scope} library; pass overwrite=true to replace it.");
                if (existing == null && entries.Count >= ConnectionLibrary.MaxEntries)
                    throw new ArgumentException($"The {location.Scope} library already holds {ConnectionLibrary.MaxEntries} connections; delete some first.");
                if (existing != null) entries[entries.IndexOf(existing)] = entry;
                else entries.Add(entry);
                ConnectionLibrary.Save(location.Path, entries);
                entry.Scope = location.Scope;
                entry.StoredPath = location.Path;
                return new StoredConnection(entry, existing != null, location.Path, new FileInfo(location.Path).Length, entry.SavedUtc);
            }

            string path = Path.Combine(location.Path, EntryFileName(entry.Name));
            string what = "The " + location.Scope + " connection '" + entry.Name + "'";
            var stored = SharedWrite.WithClaim(SharedWrite.ClaimPathForFile(path), what, () =>
            {
                var existing = ReadEntry(path);
                if (existing != null && !overwrite)
                    throw new ArgumentException($"A connection named '{existing.Name}' is already saved in the {location.Scope} library ({Owned(existing)}); pass overwrite=true to replace it.");
                if (existing != null)
                {
                    SharedOwnership.RequireOwner(what, SharedOwnership.EffectiveOwner(existing.Owner, existing.Author), existing.OwnerName);
                    SharedWrite.CheckRevision(what, baseRevision, null, existing.Revision ?? 0, ContentHash(existing), existing.Author, existing.OwnerName, existing.UpdatedUtc);
                }

                long bytes = WriteEntry(path, entry, existing);
                return new StoredConnection(entry, existing != null, path, bytes, entry.SavedUtc);
            });
            SharedMirror.RequestSync();
            entry.Scope = location.Scope;
            return stored;
        }

        /// <summary>
        /// Writes what an edit planned: the whole file of a project library, or the one entry of a
        /// per-entry library (deleted, renamed or rewritten). Refused when the library changed since
        /// <paramref name="replaceFingerprint"/> was taken or the entry's revision is not <paramref name="expectedLastChanged"/>.
        /// </summary>
        public static void WriteEdit(ConnectionStoreLocation location, ConnectionEditPlan plan, int? expectedLastChanged, string replaceFingerprint)
        {
            RequireWritable(location, plan.Before.Name);
            if (replaceFingerprint != null && !string.Equals(Fingerprint(location), replaceFingerprint, StringComparison.Ordinal))
                throw new InvalidOperationException($"The {location.Scope} library {location.Path} changed since it was read; nothing was written. Read it again and redo the change.");
            if (!location.PerEntry)
            {
                ConnectionLibrary.Save(location.Path, plan.Entries);
                return;
            }

            string oldPath = Path.Combine(location.Path, EntryFileName(plan.Before.Name));
            string what = "The " + location.Scope + " connection '" + plan.Before.Name + "'";
            SharedWrite.WithClaim(SharedWrite.ClaimPathForFile(oldPath), what, () =>
            {
                var existing = ReadEntry(oldPath) ?? throw new InvalidOperationException(what + " is no longer in " + location.Path + "; nothing was written.");
                SharedOwnership.RequireOwner(what, SharedOwnership.EffectiveOwner(existing.Owner, existing.Author), existing.OwnerName);
                SharedWrite.CheckRevision(what, expectedLastChanged, null, existing.Revision ?? 0, ContentHash(existing), existing.Author, existing.OwnerName, existing.UpdatedUtc);
                if (plan.Deleted)
                {
                    File.Delete(oldPath);
                    return;
                }

                string newPath = Path.Combine(location.Path, EntryFileName(plan.After.Name));
                if (!string.Equals(newPath, oldPath, StringComparison.OrdinalIgnoreCase) && File.Exists(newPath))
                    throw new ArgumentException($"A connection named '{plan.After.Name}' is already saved in the {location.Scope} library; nothing was written.");
                WriteEntry(newPath, plan.After, existing);
                if (!string.Equals(newPath, oldPath, StringComparison.OrdinalIgnoreCase)) File.Delete(oldPath);
            });
            SharedMirror.RequestSync();
        }

        /// <summary>
        /// Once a model's project is shared, its own connections.json entries are copied into the
        /// shared project library (those not there yet, as this login's). Returns a note of the copy,
        /// or null when there was nothing to copy.
        /// </summary>
        public static string CopyUpOnce(ProjectFolders folders)
        {
            if (!folders.IsShared) return null;
            string local = Path.Combine(folders.LocalFolder, "connections.json");
            lock (CopiedUp)
            {
                if (!CopiedUp.Add(local + "|" + folders.Shared.Folder) || !File.Exists(local)) return null;
            }

            var target = Project(folders);
            if (target.Offline) return null;
            var copied = new List<string>();
            foreach (var entry in ConnectionLibrary.Load(local))
            {
                if (File.Exists(Path.Combine(target.Path, EntryFileName(entry.Name)))) continue;
                Save(target, entry);
                copied.Add(entry.Name);
            }

            return copied.Count == 0 ? null
                : $"Copied {copied.Count} saved connection(s) of this model into the shared project library {target.Path}: {string.Join(", ", copied)}.";
        }

        private static void RequireWritable(ConnectionStoreLocation location, string name)
        {
            RequireNotCompany(location, name);
            if (location.Offline)
                throw new SharedWriteRefusedException(SharedRefusal.Offline, location.Note ?? ("The " + location.Scope + " library " + location.Path + " is offline; nothing was written. Save to the project library and share it later."));
        }

        private static ConnectionLibraryEntry ReadEntry(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                return JsonSerializer.Deserialize<ConnectionLibraryEntry>(SharedWrite.ReadShared(path), ConnectionLibrary.Options);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"The saved connection {path} is not valid JSON ({ex.Message}); nothing was written. Fix or remove the file.", ex);
            }
        }

        /// <summary>Writes an entry as its owner records it: the owner kept, this login the author, the revision one up.</summary>
        private static long WriteEntry(string path, ConnectionLibraryEntry entry, ConnectionLibraryEntry existing)
        {
            var owner = SharedOwnership.ForWrite(existing == null ? null : new SharedOwner { Owner = SharedOwnership.EffectiveOwner(existing.Owner, existing.Author), OwnerName = existing.OwnerName });
            entry.Owner = owner.Owner;
            entry.OwnerName = owner.OwnerName;
            entry.Author = owner.Author;
            entry.Revision = (existing?.Revision ?? 0) + 1;
            entry.UpdatedUtc = DateTime.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] bytes = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(entry, ConnectionLibrary.Options));
            SharedWrite.WriteFileAtomic(path, bytes);
            entry.StoredPath = path;
            return bytes.Length;
        }
    }
}
