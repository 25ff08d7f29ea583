using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services.Sharing;
using System.Security.Cryptography;
using System.Text;
namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// The three-layer store: project -> user -> office, a name is taken by the first existing one.
    /// The whole path is always one revision: plugin.json, Joint.cs plus the optional picture.json.
    /// Revisions are folders inside the definition itself (revisions/{n}); builds go to the
    /// definition's builds folder when it lies in the user's own data folder, otherwise to the
    /// content cache.
    /// </summary>
    public static class PluginStore
    {
        public const string DefinitionFile = "plugin.json";
        public const string CodeFile = "Joint.cs";
        public const string PictureFile = "picture.json";
        public const string RevisionsFolder = "revisions";
        public const string BuildsFolder = "builds";
        public const string ProjectSubfolder = "connection-plugins";

        public const int MaxCodeLength = 200_000;

        /// <summary>The upper bound of the drawing picture file.</summary>
        public const int MaxPictureLength = 200_000;

        /// <summary>Source files live in the definition's own sources folder (revision scope).</summary>
        public const string SourcesFolder = "sources";

        /// <summary>Local test reports land here, inside the definition folder when it is neither
        /// shared nor part of the company library.</summary>
        public const string TestsFolder = "tests";

        /// <summary>
        /// The project library: <paramref name="projectFolder"/>\connection-plugins
        /// (inside the project folder, next to the Excel documents).
        /// </summary>
        public static PluginLocation ProjectLocation(string projectFolder, string projectName)
        {
            return Located("project", Path.Combine(projectFolder, ProjectSubfolder), projectName);
        }

        /// <summary>
        /// Puts a physical folder on the logical tree every agent agrees on: the office library and
        /// any path inside the shared folder are turned into the mirror's folder and marked shared,
        /// so the writers, the claims and the refusals apply. Other paths pass through unchanged.
        /// </summary>
        public static PluginLocation Located(string scope, string folder, string projectName = null)
        {
            // Only office scope or a path under the shared folder or its mirror is redirected to
            // the mirror root; everything else keeps its folder.
            if (scope != "office" && !IsInSharedFolder(folder))
                return new PluginLocation(scope, folder, projectName);

            var root = SharedMirror.ReadRoot(folder);
            return new PluginLocation(scope, root.Folder, projectName)
            {
                Shared = true,
                Offline = root.Offline,
                OfflineNote = root.OfflineNote,
            };
        }

        /// <summary>True for anything inside the chosen shared folder or its mirror - the mirror is the
        /// same library spelled for the sharing status page, so it counts as shared too.</summary>
        public static bool IsInSharedFolder(string folder)
        {
            var chosen = SharingSettings.Current.Folder;
            return chosen != null
                && (SharedMirror.RelativeTo(chosen, folder) != null
                    || SharedMirror.RelativeTo(SharedMirror.MirrorFolderFor(chosen), folder) != null);
        }

        /// <summary>The chosen shared folder's canonical spelling of a path inside its mirror; any other
        /// path is returned unchanged.</summary>
        public static string CanonicalFolder(string folder)
        {
            var chosen = SharingSettings.Current.Folder;
            if (chosen != null)
            {
                var relative = SharedMirror.RelativeTo(SharedMirror.MirrorFolderFor(chosen), folder);
                if (relative != null)
                    return relative.Length == 0 ? chosen : Path.Combine(chosen, relative);
            }

            return folder;
        }

        /// <summary>The logical owner of a definition: its own marker wins, then the author recorded
        /// in its earliest revision (a plugin that predates the marker belongs to its first author),
        /// then the current author.</summary>
        public static string OwnerOf(PluginEntry entry)
        {
            var definition = entry.Definition;
            if (definition == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(definition.Owner))
            {
                return definition.Owner.Trim();
            }

            // This is the earliest revision that still parses and names an author. Revisions gone
            // from disk or broken are skipped.
            var revisionOwner = Revisions(entry)
                .OrderBy(r => r)
                .Select(r => ReadRevision(entry, r)?.Definition?.Author)
                .FirstOrDefault(a => !string.IsNullOrEmpty(a));
            return SharedOwnership.EffectiveOwner(null, revisionOwner ?? definition.Author);
        }

        /// <summary>The owner's display account, when one is recorded.</summary>
        public static string OwnerNameOf(PluginEntry entry)
        {
            return string.IsNullOrWhiteSpace(entry.Definition?.Owner) ? null : entry.Definition.OwnerName;
        }

        /// <summary>The author of the current content: the recorded one, else the current account when
        /// the content is not shared and lies in the user's own data folder.</summary>
        public static string AuthorOf(PluginEntry entry)
        {
            var author = entry.Definition?.Author;
            if (!string.IsNullOrEmpty(author))
            {
                return author.Trim();
            }

            return !entry.Location.Shared && AuthorCheck.InUserDataFolder(entry.Folder)
                ? SharingIdentity.Current.Account
                : null;
        }

        /// <summary>Every file that carries the definition's content (signed per it).</summary>
        public static List<string> ContentFiles(PluginEntry entry)
        {
            var files = new List<string>
            {
                Path.Combine(entry.Folder, DefinitionFile),
                Path.Combine(entry.Folder, CodeFile),
            };
            var picture = Path.Combine(entry.Folder, PictureFile);
            if (File.Exists(picture))
            {
                files.Add(picture);
            }

            foreach (var source in entry.Definition?.Sources ?? new List<PluginSource>())
            {
                var relative = source?.File;
                if (string.IsNullOrEmpty(relative))
                {
                    continue;
                }

                var full = SourcePath(entry.Folder, relative);
                if (full != null && File.Exists(full))
                {
                    files.Add(full);
                }
            }

            return files;
        }

        /// <summary>The per-file provenance of the entry's content, against the recorded author;
        /// Unknown when there is nothing to check it against (an unauthored definition), while
        /// the shared folder is unreachable, or for a project definition in the model folder.</summary>
        public static AuthorCheckResult CheckAuthor(PluginEntry entry)
        {
            // A project definition in the model folder cannot be verified against file creators,
            // so it reports Unknown rather than a failure.
            if (entry.Location.Offline || AuthorCheck.InModelFolder(entry.Location.Scope == "project", entry.Folder))
            {
                return AuthorCheckResult.Unknown;
            }

            var author = AuthorOf(entry);
            return author == null
                ? AuthorCheckResult.Unknown
                : AuthorCheck.VerifyAll(ContentFiles(entry), author);
        }

        /// <summary>Mine and trusted: the content (and the recorded author) are the current login's.</summary>
        public static bool IsOwn(PluginEntry entry)
        {
            if (entry.Definition == null
                || IsCompany(entry.Location)
                || entry.Location.Offline
                || AuthorCheck.InModelFolder(entry.Location.Scope == "project", entry.Folder))
            {
                return false;
            }

            var inOwnData = AuthorCheck.InUserDataFolder(entry.Folder);
            // An unauthored definition counts as one's own only in the user's own data folder, and
            // only when it is local or sharing is off.
            return string.IsNullOrWhiteSpace(entry.Definition.Author)
                ? inOwnData && (!entry.Location.Shared || !SharingSettings.Current.Enabled) // the sharing-off migration adopts its own unauthored copies
                : SharingIdentity.IsMe(entry.Definition.Author)
                  && (inOwnData || AuthorCheck.AllCreatedByThisLogin(ContentFiles(entry)));
        }

        private static string What(string name) => $"The connection plug-in {name}";

        public static bool IsCompany(PluginLocation location) =>
            location.Scope == "company";

        /// <summary>The company library is read-only here: a plugin of your own is a USER, PROJECT or
        /// OFFICE copy made by duplicate - the refusal names that path.</summary>
        public static string CompanyRefusal(string name) => CompanyPack.ReadOnlyRefusal(
            name == null ? "The company plug-in library" : $"The company plug-in {name}",
            $"Make your own copy with action=duplicate name={name ?? "<name>"} scope=company newName=<new name> (into the user, project or office library); a user, project or office definition of the same name is used instead of the company's.");

        private static void RequireWritable(PluginLocation location, string name = null)
        {
            if (IsCompany(location))
            {
                throw new ArgumentException(CompanyRefusal(name));
            }

            if (location.Offline)
            {
                throw new SharedWriteRefusedException(SharedRefusal.Offline,
                    "The shared folder is offline; save to your user scope and share it later.");
            }

            // A path handed in raw can be inside the chosen folder even when the caller believed it
            // local: refuse while offline rather than writing through the dead path.
            if (location.Shared && IsInSharedFolder(location.Folder))
            {
                // RequireOnline is checked here too, because Offline on the location may be stale
                // from when it was built.
                SharedMirror.RequireOnline();
            }
        }

        /// <summary>
        /// Every write to an existing definition: the stale-read check plus the ownership check for
        /// shared content; the body runs on a fresh re-read under the claim, so two writers can never
        /// both pass while only one is applied (their revision numbers stay distinct).
        /// </summary>
        private static T Guarded<T>(PluginEntry entry, int? baseRevision, Func<PluginDefinition, T> body)
        {
            RequireWritable(entry.Location, entry.Name);
            var current = entry.Definition
                ?? throw new InvalidOperationException($"{entry.Folder} cannot be read ({entry.LoadError}); fix or delete it by hand.");

            var what = What(entry.Name);
            if (!entry.Location.Shared)
            {
                // A definition that is not shared gets the stale check without a claim, so two
                // local writers are not serialized here.
                SharedWrite.CheckRevision(what, baseRevision, null,
                    current.Revision, entry.ContentHash, current.Author, null, current.UpdatedUtc);
                return body(current);
            }

            SharedOwnership.RequireOwner(what, OwnerOf(entry), OwnerNameOf(entry));
            var result = SharedWrite.WithClaim(SharedWrite.ClaimPathForEntry(entry.Folder), what, () =>
            {
                var fresh = Read(entry.Location, entry.Folder);
                // The body works on the re-read definition, not on the caller's copy, so the
                // revision it increments is the one on disk under the claim.
                var definition = fresh.Definition
                    ?? throw new InvalidOperationException($"{entry.Folder} cannot be read ({fresh.LoadError}); fix or delete it by hand.");
                var owner = string.Equals(definition.Author, definition.Owner, StringComparison.OrdinalIgnoreCase) ? definition.OwnerName : null;
                // This compares the caller's base revision against the fresh state.
                SharedWrite.CheckRevision(what, baseRevision, null, definition.Revision, fresh.ContentHash, definition.Author, owner, definition.UpdatedUtc);
                // This compares the state the entry was read at against the fresh state, so a
                // write made by someone else between the read and the claim is refused even when
                // no base revision was given.
                SharedWrite.CheckRevision(what, current.Revision, entry.ContentHash,
                    definition.Revision, fresh.ContentHash, definition.Author, owner, definition.UpdatedUtc);
                // Ownership is checked again on the fresh read, because the owner may have changed
                // between the first check and taking the claim.
                SharedOwnership.RequireOwner(what, OwnerOf(fresh), OwnerNameOf(fresh));
                return body(definition);
            });
            // The mirror sync is requested only after the claim is released and the body
            // succeeded; an exception skips it.
            SharedMirror.RequestSync();
            return result;
        }

        /// <summary>
        /// The provenance of any write: the author is the current login's (only after the
        /// ownership check admitted it), the owner is the recorded one or the author.
        /// </summary>
        private static void Stamp(PluginDefinition definition, PluginEntry existing)
        {
            var owner = existing == null ? null : OwnerOf(existing);
            var logical = SharedOwnership.ForWrite(
                owner == null ? null : new SharedOwner { Owner = owner, OwnerName = OwnerNameOf(existing) ?? SharingIdentity.UserOf(owner) });
            definition.Owner = logical.Owner;
            definition.OwnerName = logical.OwnerName;
            definition.Author = logical.Author;
        }

        public static string FolderOf(PluginLocation location, string name) =>
            Path.Combine(location.Folder, name);

        public static List<PluginEntry> List(PluginLocation location)
        {
            var entries = new List<PluginEntry>();
            if (!Directory.Exists(location.Folder))
            {
                return entries;
            }

            foreach (var dir in Directory.GetDirectories(location.Folder)
                         .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (File.Exists(Path.Combine(dir, DefinitionFile)))
                {
                    entries.Add(Read(location, dir));
                }
            }

            return entries;
        }

        /// <summary>The first existing definition of a name in <paramref name="locations"/> order (project -> user -> office).</summary>
        public static PluginEntry Find(IEnumerable<PluginLocation> locations, string name)
        {
            foreach (var location in locations)
            {
                var folder = FolderOf(location, name);
                if (File.Exists(Path.Combine(folder, DefinitionFile)))
                {
                    return Read(location, folder);
                }
            }

            return null;
        }

        /// <summary>
        /// Never throws for a broken content: a plugin.json that does not parse keeps its folder for
        /// repairing and still reports its name; missing Joint.cs and a name/folder mismatch are errors too.
        /// </summary>
        public static PluginEntry Read(PluginLocation location, string folder)
        {
            // Trailing separators are trimmed first; otherwise GetFileName would return an empty
            // name for a path like "x\".
            var name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            string code = null;
            string picture = null;
            var definitionBytes = Array.Empty<byte>();
            var codeBytes = Array.Empty<byte>();
            var pictureBytes = Array.Empty<byte>();
            try
            {
                definitionBytes = File.ReadAllBytes(Path.Combine(folder, DefinitionFile));
                var codePath = Path.Combine(folder, CodeFile);
                if (File.Exists(codePath))
                {
                    codeBytes = File.ReadAllBytes(codePath);
                    code = Decode(codeBytes);
                }

                var picturePath = Path.Combine(folder, PictureFile);
                if (File.Exists(picturePath))
                {
                    pictureBytes = File.ReadAllBytes(picturePath);
                    picture = Decode(pictureBytes);
                }

                var definition = JsonSerializer.Deserialize<PluginDefinition>(
                                     Decode(definitionBytes), PluginDefinitionRules.Json)
                                 ?? throw new InvalidDataException("plugin.json is empty.");
                var contentHash = ContentHash(definitionBytes, codeBytes, pictureBytes,
                    SourceHashes(folder, definition.Sources));

                // A name mismatch returns the entry without a definition. Like every other error
                // path, it still carries the content hash.
                if (!string.Equals(definition.Name, name, StringComparison.Ordinal))
                {
                    return new PluginEntry(location, name, folder, null, code, picture, contentHash,
                        $"plugin.json names '{definition.Name}', the folder is '{name}'.");
                }

                var errors = PluginDefinitionRules.Validate(definition);
                if (code == null)
                {
                    errors.Add("Joint.cs is missing.");
                }

                return errors.Count > 0
                    ? new PluginEntry(location, name, folder, null, code, picture, contentHash,
                        "not a valid definition: " + string.Join(" ", errors))
                    : new PluginEntry(location, name, folder, definition, code, picture, contentHash);
            }
            catch (Exception ex)
            {
                return new PluginEntry(location, name, folder, null, code, picture,
                    ContentHash(definitionBytes, codeBytes, pictureBytes), ex.Message);
            }
        }

        /// <summary>
        /// The content hash seals the WHOLE selected revision: the definition bytes, Joint.cs and
        /// the drawing picture, plus every source file's relative path and content hash in the
        /// given order (the definition's source list - rename or reorder a source and the build
        /// key changes). With no sources it is the plain three-file hash.
        /// </summary>
        public static string ContentHash(
            byte[] definition, byte[] code, byte[] picture,
            IReadOnlyList<(string File, string Sha)> sources = null)
        {
            using var sha = SHA256.Create();
            using var stream = new MemoryStream();
            (string Name, byte[] Bytes)[] parts =
            [
                (DefinitionFile, definition), (CodeFile, code), (PictureFile, picture),
            ];
            foreach (var (name, bytes) in parts)
            {
                // Each part is framed by its name and its byte length, so bytes cannot slide from
                // one file into the next without changing the hash. For example, an empty picture
                // still adds "picture.json\n0\n", so a missing picture and an empty one hash
                // alike, but a byte moved from Joint.cs into the picture does not.
                var header = Encoding.UTF8.GetBytes($"{name}\n{bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)}\n");
                stream.Write(header, 0, header.Length);
                stream.Write(bytes, 0, bytes.Length);
            }

            // Sources contribute only their relative path and their own SHA-256, in list order,
            // never their bytes. A renamed, reordered or changed source changes the hash; a
            // missing one hashes as the literal "missing".
            foreach (var (file, sha256) in sources ?? [])
            {
                var header = Encoding.UTF8.GetBytes($"{file}\n{sha256}\n");
                stream.Write(header, 0, header.Length);
            }

            // The result is 64 lowercase hex characters; BuildFolder takes its first 16 as the
            // build folder name.
            return string.Concat(sha.ComputeHash(stream.ToArray()).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>(relative path, content hash) of every source in declaration order; a missing
        /// file is reported as "missing".</summary>
        public static List<(string File, string Sha)> SourceHashes(string folder, IReadOnlyList<PluginSource> sources)
        {
            var list = new List<(string, string)>();
            foreach (var source in sources ?? [])
            {
                var relative = source?.File;
                if (string.IsNullOrEmpty(relative))
                {
                    continue;
                }

                var full = SourcePath(folder, relative);
                list.Add((relative, (full == null ? null : FileSha(full)) ?? "missing"));
            }

            return list;
        }

        /// <summary>The full path of a source recorded relative to <paramref name="folder"/>, or null
        /// when it does not resolve to a location inside that folder.</summary>
        private static string? SourcePath(string folder, string relative)
        {
            try
            {
                var root = Path.GetFullPath(folder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar)));
                // The trailing separator on the root stops a sibling folder like "abc2" from
                // passing as inside "abc". Paths that climb out with ".." resolve outside the
                // folder and give null.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Content hash of a file on disk, memoized by (path, length, last write time): the
        /// content hash is computed on every read of a definition, and would otherwise read and
        /// hash every source file each time; the key trio changes when the bytes do.
        /// Returns null for a missing or unreadable file.
        /// </summary>
        public static string FileSha(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return null;
                // The cache key is the full path, ignoring case. A file rewritten with the same
                // length and the same timestamp would return its old hash.
                if (ShaCache.TryGetValue(info.FullName, out var cached)
                    && cached.Length == info.Length && cached.Time == info.LastWriteTimeUtc)
                {
                    return cached.Sha;
                }

                using var sha = SHA256.Create();
                using var stream = File.OpenRead(info.FullName);
                var sha256 = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
                ShaCache[info.FullName] = (info.Length, info.LastWriteTimeUtc, sha256);
                return sha256;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static readonly ConcurrentDictionary<string, (long Length, DateTime Time, string Sha)> ShaCache
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The source files handed to Create/Update (validated existing absolute files);
        /// Kind+Note describe; the store computes bytes+sha and stamps added.</summary>
        public sealed record SourceFile(string Path, string FileName, string Kind, string Note);

        public static PluginEntry Create(PluginLocation location, PluginDefinition definition, string code,
            string picture, IReadOnlyList<SourceFile> add = null)
        {
            RequireWritable(location, definition.Name);
            var folder = FolderOf(location, definition.Name);
            var dupMessage = $"A definition named {definition.Name} already exists in the {location.Scope} library ({folder}); use action=update, or another name.";
            if (location.Shared)
            {
                // Claim BEFORE building: a shared folder must never receive the plain non-atomic
                // directory creation.
                var claim = SharedWrite.ClaimName(folder, create: true, displayName: definition.Name);
                // ExistsUnowned means someone else's name. AlreadyMine with plugin.json present
                // means a finished definition of our own. Both are duplicates. AlreadyMine without
                // plugin.json is a half-made creation of ours and may be built over.
                if (claim == NameClaimOutcome.ExistsUnowned || claim == NameClaimOutcome.AlreadyMine && File.Exists(Path.Combine(folder, DefinitionFile)))
                {
                    throw new ArgumentException(dupMessage);
                }
            }
            else if (Directory.Exists(folder))
            {
                throw new ArgumentException(dupMessage);
            }

            var now = DateTime.UtcNow;
            // A new definition always starts at revision 1, whatever revision the caller's or the
            // duplicated definition carried.
            definition.Revision = 1;
            definition.CreatedUtc = now;
            definition.UpdatedUtc = now;
            // Stamp with no existing entry lets SharedOwnership.ForWrite decide the owner from the
            // author alone.
            Stamp(definition, null);
            Action build = () =>
            {
                Directory.CreateDirectory(folder);
                // Sources first: a bad source refuses the creation whole, and any write error
                // removes the half-built folder.
                try
                {
                    definition.Sources = ApplySources(folder, definition.Sources, add, null, null);
                    WriteFiles(folder, definition, code, picture);
                }
                catch (Exception)
                {
                    // Any failure after the directory exists removes the whole folder, so a later
                    // Create of the same name is not refused as a duplicate.
                    TryDelete(folder);
                    throw;
                }
            };
            if (location.Shared)
            {
                SharedWrite.WithClaim(SharedWrite.ClaimPathForEntry(folder), What(definition.Name), build);
                SharedMirror.RequestSync();
            }
            else
            {
                build();
            }

            return Read(location, folder);
        }

        /// <summary>
        /// A write: the current files move to revisions\{current} and the new ones take the
        /// current folder. baseRevision must be the displayed revision (null = unconditional).
        /// </summary>
        public static PluginEntry Update(PluginEntry entry, PluginDefinition definition, string code,
            string picture, IReadOnlyList<SourceFile> add = null, IReadOnlyList<string> remove = null,
            int? baseRevision = null, SharedOwner handOver = null)
        {
            return Guarded(entry, baseRevision, current =>
            {
                Stamp(definition, entry);
                // An explicit takeover rides on the write; without one the owner stays untouched
                // (Guarded + RequireOwner admitted every other write).
                if (handOver != null && !string.IsNullOrEmpty(handOver.Owner))
                {
                    definition.Owner = handOver.Owner.Trim();
                    definition.OwnerName = string.IsNullOrWhiteSpace(handOver.OwnerName)
                        ? SharingIdentity.UserOf(handOver.Owner)
                        : handOver.OwnerName.Trim();
                }

                // The rename history is server state, not editable input: it carries forward.
                // Every revision keeps its own files INCLUDING its source files, so a build of
                // revision N can still be replayed: NEW sources (add) belong to the new content,
                // REMOVED ones stay in this revision's folder and remain readable by path.
                var revisionFolder = KeepRevision(entry.Folder, current.Revision);
                // The name, creation time, rename history and basedOn always come from the stored
                // definition; the caller cannot change them through Update.
                definition.Name = current.Name;
                // For example, a stored revision 4 is kept as revisions\4 and the new content
                // becomes revision 5.
                definition.Revision = current.Revision + 1;
                definition.CreatedUtc = current.CreatedUtc;
                definition.UpdatedUtc = DateTime.UtcNow;
                definition.RenamedFrom = current.RenamedFrom ?? new List<string>();
                definition.BasedOn = current.BasedOn;
                definition.Sources = ApplySources(entry.Folder, definition.Sources, add, remove,
                    Path.Combine(revisionFolder, SourcesFolder));

                WriteFiles(entry.Folder, definition, code, picture);
                // The owner marker is rewritten only for a shared entry with an explicit
                // hand-over; a hand-over on a local entry changes only plugin.json.
                if (entry.Location.Shared && handOver != null)
                {
                    SharedWrite.WriteFileAtomic(Path.Combine(entry.Folder, ".owner.json"),
                        JsonSerializer.Serialize(new SharedNameMarker
                        {
                            Owner = definition.Owner,
                            OwnerName = definition.OwnerName,
                            ClaimedUtc = DateTime.UtcNow,
                        }, SharedWrite.Json));
                }

                return Read(entry.Location, entry.Folder);
            });
        }

        /// <summary>
        /// Copies the sources into the definition's sources folder (Kind+Note onto the manifest
        /// entry; size+sha and added stamped from the imported bytes) and removes the named ones
        /// (removed content goes to the revision folder about to be kept, so a replay of this
        /// revision still finds it). Returns the new list, or null when it is empty.
        /// </summary>
        private static List<PluginSource> ApplySources(string folder, List<PluginSource> sources,
            IReadOnlyList<SourceFile> add, IReadOnlyList<string> remove, string keepIn)
        {
            var list = (sources ?? new List<PluginSource>()).Where(s => s != null).ToList();
            var sourcesFolder = Path.Combine(folder, SourcesFolder);

            // Validate first, touch nothing: an unknown source or an add that repeats an existing
            // name are mistakes, not replaces, and they fail like every other refusal here.
            var removed = new List<PluginSource>();
            foreach (var target in remove ?? [])
            {
                // Both "sources/x" and a bare "x" name the same entry. Matching ignores case, like
                // the file system.
                var file = target.StartsWith($"{SourcesFolder}/", StringComparison.OrdinalIgnoreCase)
                    ? target.Substring(SourcesFolder.Length + 1) : target;
                var entry = list.FirstOrDefault(s =>
                    string.Equals(s.File, $"{SourcesFolder}/{file}", StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    throw new ArgumentException($"removeSources: {target} is not one of the sources ({(list.Count == 0 ? "none" : string.Join(", ", list.Select(s => s.File)))}).");
                }

                list.Remove(entry);
                removed.Add(entry);
            }

            // A name is refused only when it is still in the list after the removals, so
            // remove-then-add of the same name in one call replaces it.
            foreach (var source in add ?? [])
            {
                var relative = $"{SourcesFolder}/{source.FileName}";
                if (list.Any(s => string.Equals(s.File, relative, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ArgumentException($"addSources: {source.FileName} is already a source; remove it in the same call (removeSources) to replace it, or rename the file.");
                }
            }

            // Removed files are copied into the kept revision before any deletion, so revision N's
            // sources stay readable even if a later step fails.
            foreach (var entry in removed)
            {
                var full = SourcePath(folder, entry.File);
                if (full != null && File.Exists(full) && keepIn != null)
                {
                    Directory.CreateDirectory(keepIn);
                    File.Copy(full, Path.Combine(keepIn, Path.GetFileName(full)), overwrite: true);
                }
            }

            foreach (var entry in removed)
            {
                var full = SourcePath(folder, entry.File);
                // A removed file that is being re-added under the same name is not deleted here;
                // the add below replaces it in place.
                if (full != null && File.Exists(full) && !(add ?? []).Any(
                        a => string.Equals(a.FileName, Path.GetFileName(full), StringComparison.OrdinalIgnoreCase)))
                {
                    File.Delete(full);
                }
            }

            foreach (var source in add ?? [])
            {
                Directory.CreateDirectory(sourcesFolder);
                var destination = Path.Combine(sourcesFolder, source.FileName);
                // The copy goes to a temp of its own first, then replaces the destination.
                var temp = $"{destination}.{Guid.NewGuid():N}".Substring(0, destination.Length + 9) + ".tmp";
                File.Copy(source.Path, temp, overwrite: true);
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }

                File.Move(temp, destination);

                list.Add(new PluginSource
                {
                    File = $"{SourcesFolder}/{source.FileName}",
                    Kind = source.Kind,
                    Note = string.IsNullOrWhiteSpace(source.Note) ? null : source.Note.Trim(),
                    Bytes = new FileInfo(destination).Length,
                    Sha256 = FileSha(destination),
                    AddedUtc = DateTime.UtcNow,
                });
            }

            // An empty list becomes null, so plugin.json carries no empty sources array.
            return list.Count == 0 ? null : list;
        }

        /// <summary>Creates an independent copy in another library; the name is decided by the target scope.</summary>
        public static PluginEntry Duplicate(PluginEntry source, PluginLocation target, string newName,
            bool recordBasedOn = true)
        {
            var definition = source.Definition
                ?? throw new ArgumentException($"{source.Folder} cannot be read ({source.LoadError}).");

            // A JSON round trip gives a deep copy, so changes to the copy never reach the source
            // entry's definition.
            var copy = JsonSerializer.Deserialize<PluginDefinition>(
                           JsonSerializer.Serialize(definition, PluginDefinitionRules.Json), PluginDefinitionRules.Json)!;
            copy.Name = newName;
            copy.RenamedFrom = new List<string>();
            copy.BasedOn = !recordBasedOn ? null : new PluginBasedOn
            {
                Name = definition.Name, Scope = source.Location.Scope,
                Revision = definition.Revision, Owner = OwnerOf(source), Hash = source.ContentHash,
            };
            // Sources are COPIED as files from the source folder; a source that is gone fails the
            // duplicate before anything is created. The source list is taken off the copy and passed
            // separately, so the create's own rules decide the new entries.
            var sourceList = copy.Sources;
            // Sources are cleared and passed as added files, so Create copies the bytes and
            // re-stamps size, hash and added time for the new folder.
            copy.Sources = null;
            var sources = (sourceList ?? new List<PluginSource>())
                .Select(s => new SourceFile(
                    SourcePath(source.Folder, s.File),
                    Path.GetFileName(s.File), s.Kind, s.Note))
                .ToList();
            // Every source is checked before Create is called, so a missing file leaves nothing
            // behind in the target library.
            var missing = sources.FirstOrDefault(s => s.Path == null || !File.Exists(s.Path));
            if (missing != null)
            {
                throw new ArgumentException(
                    $"The source file {missing.Path ?? missing.FileName} of {definition.Name} is missing; restore it or remove it (update removeSources) before duplicating.");
            }
            return Create(target, copy, source.Code ?? string.Empty, source.PictureJson, sources);
        }

        /// <summary>Renames in place (folder and the identity inside plugin.json); the old name joins renamedFrom.</summary>
        public static PluginEntry Rename(PluginEntry entry, string newName, int? baseRevision = null)
        {
            return Guarded(entry, baseRevision, current =>
            {
                var target = FolderOf(entry.Location, newName);
                if (Directory.Exists(target))
                {
                    if (entry.Location.Shared)
                    {
                        var owner = SharedWrite.ReadOwner(Path.Combine(target, ".owner.json"));
                        if (owner != null && !string.IsNullOrEmpty(owner.Owner) && !SharingIdentity.IsMe(owner.Owner))
                        {
                            throw new SharedWriteRefusedException(SharedRefusal.NameTaken,
                                $"The name {newName} belongs to {SharingIdentity.Describe(owner.Owner, owner.OwnerName)}; choose another name.");
                        }
                    }

                    throw new ArgumentException($"A definition named {newName} already exists in the {entry.Location.Scope} library ({target}).");
                }

                // The current state is kept in revisions before the move, so it travels with the
                // folder into the new name.
                KeepRevision(entry.Folder, current.Revision); // the record stays retrievable under the old name too
                // The owner is read from the revisions while they still lie at the old path.
                Stamp(current, entry);
                Directory.Move(entry.Folder, target);
                if (entry.Location.Shared)
                {
                    // The claim was taken for the old folder path; deleting the one at the new
                    // path lets the freed target not keep a stale claim.
                    SharedWrite.TryDelete(SharedWrite.ClaimPathForEntry(target)); // the claim shelters the freed name, not the next holder
                }

                var renamedFrom = current.RenamedFrom ?? new List<string>();
                // Renaming back and forth never lists a name twice.
                if (!renamedFrom.Contains(current.Name, StringComparer.Ordinal))
                {
                    renamedFrom.Add(current.Name);
                }

                current.Name = newName;
                // A rename is a revision of its own: plugin.json changes, Joint.cs and the picture
                // do not.
                current.Revision += 1;
                current.UpdatedUtc = DateTime.UtcNow;
                current.RenamedFrom = renamedFrom;
                SharedWrite.WriteFileAtomic(Path.Combine(target, DefinitionFile),
                    JsonSerializer.Serialize(current, PluginDefinitionRules.Json));
                return Read(entry.Location, target);
            });
        }

        public static void Delete(PluginEntry entry, int? baseRevision = null)
        {
            Guarded(entry, baseRevision, _ =>
            {
                // The folder is deleted inside the claim, so the revisions and sources go with it.
                Directory.Delete(entry.Folder, recursive: true);
                return true;
            });
        }

        /// <summary>Retrievable past revisions, newest first: the ones kept under revisions\{n}, copied there at write time.</summary>
        public static List<int> Revisions(PluginEntry entry)
        {
            var folder = Path.Combine(entry.Folder, RevisionsFolder);
            if (!Directory.Exists(folder))
            {
                return new List<int>();
            }

            return Directory.GetDirectories(folder)
                .Select(d => int.TryParse(Path.GetFileName(d), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : -1)
                .Where(n => n > 0)
                .OrderByDescending(n => n)
                .ToList();
        }

        public sealed record RevisionFiles(int Revision, string DefinitionJson, string Code, string Picture,
            PluginDefinition? Definition, string Folder, bool Current);

        /// <summary>A past revision's three files as they were stored then (missing = the revision is gone).</summary>
        public static RevisionFiles ReadRevision(PluginEntry entry, int revision)
        {
            // The current revision is read from the live folder, because it is kept under
            // revisions only once the next write happens.
            var folder = entry.Definition?.Revision == revision
                ? entry.Folder
                : Path.Combine(entry.Folder, RevisionsFolder,
                    revision.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!File.Exists(Path.Combine(folder, DefinitionFile)))
            {
                return null;
            }

            string? Load(string file) => File.Exists(Path.Combine(folder, file))
                ? Decode(File.ReadAllBytes(Path.Combine(folder, file))) : null;
            var json = Load(DefinitionFile);
            PluginDefinition? definition = null;
            try { definition = json == null ? null : JsonSerializer.Deserialize<PluginDefinition>(json, PluginDefinitionRules.Json); }
            catch (JsonException) { definition = null; }
            return new RevisionFiles(
                revision,
                json,
                Load(CodeFile),
                Load(PictureFile),
                definition,                                  // null = a past revision that no longer parses
                folder,
                entry.Definition?.Revision == revision);
        }

        /// <summary>
        /// The path of a source FILE as the given revision recorded it: that revision's sources
        /// folder when kept (still on disk), else the plugin root\sources (current folder).
        /// </summary>
        public static string? SourcePathOf(PluginEntry entry, int revision, string file)
        {
            var name = Path.GetFileName(file.Replace('/', Path.DirectorySeparatorChar));
            if (entry.Definition?.Revision != revision)
            {
                // A source removed at revision N is copied into the folder of the revision that
                // was kept when it was removed, which is N or later. The first such folder at or
                // after N that still holds the file is taken.
                foreach (var r in Revisions(entry).Where(r => r >= revision).OrderBy(r => r))
                {
                    var candidate = Path.Combine(entry.Folder, RevisionsFolder,
                        r.ToString(System.Globalization.CultureInfo.InvariantCulture), SourcesFolder, name);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }

            // This falls back to the live sources folder even when the file is not there; the
            // caller must check that it exists.
            return Path.Combine(entry.Folder, SourcesFolder, name);
        }

        // --- test history: local output of the server's test harness runs ---

        /// <summary>The reports folder of a plugin: its own tests folder, or the cache store when
        /// the plugin is shared or part of the company library.</summary>
        public static string TestsFolderFor(PluginEntry entry)
        {
            // This uses the physical path, not Location.Shared, so anything under the shared
            // folder or its mirror keeps its reports out of that folder.
            return !IsInSharedFolder(entry.Folder) && !IsCompany(entry.Location)
                ? Path.Combine(entry.Folder, TestsFolder)
                : Path.Combine(ServerPaths.Cache, "connection-plugin-tests", entry.Name);
        }

        public static List<string> TestReports(PluginEntry entry)
        {
            var folder = TestsFolderFor(entry);
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.json")
                    .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).ToList()
                : new List<string>();
        }

        private static void TryDelete(string folder)
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, recursive: true);
                }
            }
            catch (Exception)
            {
                // best-effort cleanup
            }
        }

        /// <summary>The stored DLL file name of a definition (BelveVio.Conn. + name + .dll).</summary>
        public static string DllFileName(string name) => "BelveVio.Conn." + name + ".dll";
        /// <summary>The stored body text of a definition (BelveVio.Conn. + name + .body).</summary>
        public static string BodyFileName(string name) => "BelveVio.Conn." + name + ".body";

        /// <summary>Builds are local: a definition in the user's own data folder keeps them in its builds
        /// folder; everything else (the office folder, the company library - nothing is written into it)
        /// gets them in the content cache.</summary>
        public static string BuildFolder(PluginEntry entry, string contentHash)
        {
            // Build folders are keyed by the first 16 hex characters of the content hash, so any
            // change to the content hash gives a new build folder.
            return AuthorCheck.InUserDataFolder(entry.Folder) && !IsCompany(entry.Location)
                ? Path.Combine(entry.Folder, BuildsFolder, contentHash.Substring(0, 16))
                : Path.Combine(ServerPaths.Cache, "connection-plugin-builds", entry.Name, contentHash.Substring(0, 16));
        }

        /// <summary>
        /// Copies the current definition, code and picture files into revisions\{revision} and
        /// returns that folder.
        /// </summary>
        private static string KeepRevision(string folder, int revision)
        {
            var folderPath = Path.Combine(folder, RevisionsFolder, revision.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Directory.CreateDirectory(folderPath);
            foreach (var file in new[] { DefinitionFile, CodeFile, PictureFile })
            {
                var current = Path.Combine(folder, file);
                if (File.Exists(current))
                {
                    File.Copy(current, Path.Combine(folderPath, file), overwrite: true);
                }
            }

            return folderPath;
        }

        private static void WriteFiles(string folder, PluginDefinition definition, string code, string picture)
        {
            // plugin.json is written last, so an interrupted write leaves the old definition
            // describing partly new files rather than a new definition before its code.
            SharedWrite.WriteFileAtomic(Path.Combine(folder, CodeFile), code);
            var picturePath = Path.Combine(folder, PictureFile);
            if (picture == null)
            {
                if (File.Exists(picturePath))
                {
                    // A null picture deletes the file; an empty string writes an empty picture
                    // file.
                    File.Delete(picturePath);
                }
            }
            else
            {
                SharedWrite.WriteFileAtomic(picturePath, picture);
            }

            SharedWrite.WriteFileAtomic(Path.Combine(folder, DefinitionFile), JsonSerializer.Serialize(definition, PluginDefinitionRules.Json));
        }

        /// <summary>
        /// Writes text atomically (same folder temp + replace): every definition file of the store,
        /// including the generic plugin's panel catalog.
        /// </summary>
        internal static void WriteText(string path, string text)
        {
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // The temp file is in the same folder, so File.Replace and File.Move stay on one
            // volume.
            var tmp = $"{path}.{Guid.NewGuid():N}".Substring(0, path.Length + 9) + ".tmp";
            File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }

        /// <summary>
        /// TrimStart drops a byte-order mark that GetString keeps as U+FEFF, so both BOM and
        /// BOM-less files parse.
        /// </summary>
        private static string Decode(byte[] bytes) => new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
    }
}
