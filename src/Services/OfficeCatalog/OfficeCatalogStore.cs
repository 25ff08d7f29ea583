using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services.OfficeCatalog
{
    /// <summary>
    /// Folder-based catalog stores: one folder per entry, an entry.json with the record, the
    /// native file next to it, and revisions kept in folders under revisions/. Used for bolt
    /// standards, materials and fitting presets. Writes to a shared folder check the revision
    /// and the owner under a claim and queue a mirror sync. The company folder is read-only.
    /// </summary>
    public static class OfficeCatalogStore
    {
        /// <summary>The per-entry file name.</summary>
        public const string EntryFile = "entry.json";

        /// <summary>The folder kept under the entry folder for old revisions.</summary>
        public const string RevisionsFolder = "revisions";

        /// <summary>The largest entry.json that is read (to the byte). A bigger file is not read:
        /// the entry is listed with a load error giving its size.</summary>
        public const long MaxEntryJsonBytes = 1L << 20; // 1 MB

        /// <summary>The largest native file that is read (to the byte); an entry with a bigger
        /// file is marked bad rather than read whole.</summary>
        public const long MaxNativeFileBytes = 25L << 20;

        /// <summary>The folder of an entity's entries within a location.</summary>
        public static string KindFolder(OfficeCatalogLocation location, string kind) =>
            Path.Combine(location.Folder, kind);

        /// <summary>Every entry in the location (one kind, or all of them). An entry whose
        /// entry.json cannot be read comes back with loadError set and is left where it is.</summary>
        public static List<OfficeCatalogEntry> List(OfficeCatalogLocation location, string? kind = null)
        {
            var result = new List<OfficeCatalogEntry>();
            // A null kind walks every kind in OfficeCatalogKinds.All; a given kind is used as it
            // is.
            var kinds = kind is null ? OfficeCatalogKinds.All : new[] { kind };
            foreach (var k in kinds)
            {
                var folder = KindFolder(location, k);
                if (!Directory.Exists(folder)) continue;
                // Sorted case-insensitively so the order does not depend on how the filesystem
                // enumerates folders.
                foreach (var dir in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    // A folder without entry.json is not listed at all, not even with a load
                    // error.
                    if (File.Exists(Path.Combine(dir, EntryFile)))
                        result.Add(Read(location, k, dir));
                }
            }
            return result;
        }

        /// <summary>The entry with the given name of a kind, in the first of the locations that
        /// has it (an unreadable entry in that folder is returned as it is); null when none does.</summary>
        public static OfficeCatalogEntry? Find(IEnumerable<OfficeCatalogLocation> locations, string kind, string name)
        {
            foreach (var location in locations)
            {
                var folder = Path.Combine(KindFolder(location, kind), OfficeCatalogNames.FolderName(name));
                if (File.Exists(Path.Combine(folder, EntryFile)))
                {
                    var e = Read(location, kind, folder);
                    // An entry whose recorded name differs (ordinal) from the one asked for is
                    // passed over for the next location. An unreadable one is returned, so it
                    // hides that name in every later location.
                    if (e.File is null || string.Equals(e.Name, name, StringComparison.Ordinal))
                        return e;
                }
            }
            return null;
        }

        /// <summary>Read the entry in a folder; any problem comes back as LoadError, never a throw.</summary>
        public static OfficeCatalogEntry Read(OfficeCatalogLocation location, string kind, string folder)
        {
            // Starts empty so the catch can still fingerprint the entry when entry.json itself
            // could not be read.
            byte[] json = Array.Empty<byte>();
            try
            {
                json = ReadCapped(Path.Combine(folder, EntryFile), MaxEntryJsonBytes);
                // The JSON text "null" deserializes to null and is turned into a load error here.
                var file = JsonSerializer.Deserialize<OfficeCatalogEntryFile>(Decode(json), OfficeCatalogJson.Options)
                           ?? throw new InvalidDataException("entry.json is empty.");
                // A file name that does not point inside the entry folder (an absolute path or "..")
                // marks the entry bad rather than reading (and hashing) the path it names.
                if (FileNamesProblem(file.Files, folder) is string fileProblem)
                    return new OfficeCatalogEntry(location, kind, folder, null, ContentHash(json, folder, null),
                        "entry.json lists " + fileProblem + "; the entry is skipped.");
                var hash = ContentHash(json, folder, file.Files);
                var problems = new List<string>();
                if (!string.Equals(file.Kind, kind, StringComparison.Ordinal))
                    problems.Add("entry.json says kind '" + file.Kind + "', the folder is under " + kind + ".");
                // The folder name is compared only when the name itself is acceptable; a bad name
                // yields just the name problem.
                if (OfficeCatalogNames.Problem(file.Name, kind) is string badName)
                    problems.Add(badName + ".");
                else if (!string.Equals(OfficeCatalogNames.FolderName(file.Name), Path.GetFileName(folder), StringComparison.Ordinal))
                    problems.Add("entry.json names '" + file.Name + "', the folder is '" + Path.GetFileName(folder) + "'.");
                foreach (var f in (file.Files ?? new List<string>()).Where(f => !File.Exists(Path.Combine(folder, f))))
                    problems.Add("the file " + f + " is missing.");
                // SizeOf gives -1 for a missing file, so it is reported once, as missing, and not
                // also as too large.
                foreach (var f in (file.Files ?? new List<string>()).Where(f =>
                             SizeOf(Path.Combine(folder, f)) > MaxNativeFileBytes))
                    problems.Add("the file " + f + " is larger than " +
                                 (MaxNativeFileBytes >> 20) + " MB.");
                if (problems.Count > 0)
                    return new OfficeCatalogEntry(location, kind, folder, null, hash, string.Join(" ", problems));
                var good = new OfficeCatalogEntry(location, kind, folder, file, hash, null);
                // The content check runs only for an entry with no load problem.
                good.Content = OfficeCatalogContent.Check(kind, file, folder);
                return good;
            }
            catch (Exception ex)
            {
                // If the read failed, json is still empty here, so the hash covers an empty
                // entry.json and no native files.
                return new OfficeCatalogEntry(location, kind, folder, null, ContentHash(json, folder, null), ex.Message);
            }
        }

        /// <summary>SHA256 of what is on disk for one entry: "entry.json\n<bytes>\n" + the text,
        /// then per native file "<name>\n<sha-of-file-or-note>\n". Every reader hashes the same way,
        /// so a fingerprint compares with one reading of each.</summary>
        public static string ContentHash(byte[] entryJson, string folder, IReadOnlyList<string>? files)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            using (var stream = new MemoryStream())
            {
                // The length prefix fixes where the JSON bytes end. A 42-byte entry.json starts
                // the stream with "entry.json\n42\n".
                var prefix = Encoding.UTF8.GetBytes("entry.json\n" + entryJson.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
                stream.Write(prefix, 0, prefix.Length);
                stream.Write(entryJson, 0, entryJson.Length);
                foreach (var native in files ?? Array.Empty<string>())
                {
                    var path = Path.Combine(folder, native);
                    var size = SizeOf(path);
                    // A native file over the limit is part of what is on disk too: its size goes
                    // into the fingerprint rather than its content.
                    var part = size > MaxNativeFileBytes
                        ? "too large " + size.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : PluginStore.FileSha(path) ?? "missing";
                    // A 30000000-byte "a.bass" adds "a.bass\ntoo large 30000000\n"; a null file
                    // hash is written as "missing".
                    var b = Encoding.UTF8.GetBytes(native + "\n" + part + "\n");
                    stream.Write(b, 0, b.Length);
                }
                // The 32 hash bytes become 64 lowercase hex digits, independent of culture.
                return string.Concat(sha.ComputeHash(stream.ToArray()).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>The byte size of a file, -1 when it is gone or cannot be looked at.</summary>
        private static long SizeOf(string path)
        {
            try
            {
                var info = new FileInfo(path);
                return info.Exists ? info.Length : -1;
            }
            catch (Exception ex) when (IsIoProblem(ex)) { return -1; }
        }

        /// <summary>True for the exceptions a filesystem call raises when it cannot read the
        /// path: an IO problem, an access problem, a path that cannot be looked at.</summary>
        private static bool IsIoProblem(Exception ex) =>
            ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException ||
            ex is NotSupportedException;

        /// <summary>The first problem in a list of native file names, formatted for the message;
        /// null when every name points inside the entry folder.</summary>
        public static string? FileNamesProblem(IReadOnlyList<string>? files, string folder)
        {
            foreach (var f in files ?? Array.Empty<string>())
            {
                if (OfficeCatalogNames.FileProblem(f, folder) is string p) return p;
            }
            return null;
        }

        /// <summary>Read a file but refuse one over the cap.</summary>
        private static byte[] ReadCapped(string path, long max)
        {
            var length = new FileInfo(path).Length;
            // The cap is inclusive: a file of exactly max bytes is still read (1048576 bytes for
            // entry.json).
            if (length > max)
                throw new InvalidDataException(Path.GetFileName(path) + " is " +
                    length.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " bytes, more than the " + max.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " read; it is skipped.");
            return File.ReadAllBytes(path);
        }

        /// <summary>The person doing the write.</summary>
        public static string CurrentUser => SharingIdentity.Current.Account;

        /// <summary>The refusal text shared by the tools when a company catalog entry is edited.</summary>
        public static string CompanyRefusal => CompanyPack.ReadOnlyRefusal(
            "The company catalog entry",
            "Make your own copy with action=duplicate (scope=company, toScope user or office) and change that; a personal or office entry of the same kind and name is used instead of the company's.");

        /// <summary>
        /// Only the office scope is shared; other locations skip claims, revision checks and the
        /// mirror sync.
        /// </summary>
        private static bool IsShared(OfficeCatalogLocation location) => location.Scope == "office";

        /// <summary>Refuse a write to a location that cannot take one (the company catalog), or to
        /// a shared folder while it is offline.</summary>
        public static void RequireWritable(OfficeCatalogLocation location)
        {
            // Checked first, so a company location gets the read-only refusal even when it is
            // offline.
            if (location.Scope == "company")
                throw new ArgumentException(CompanyRefusal);
            // && binds before ||. Any offline location is refused, and a shared one is also
            // refused when its mirror root reads offline.
            if (location.Offline || IsShared(location) && SharedMirror.ReadRoot(location.Folder).Offline)
                throw new SharedWriteRefusedException(SharedRefusal.Offline,
                    "The shared folder is offline; save to your user scope and share it later.");
        }

        /// <summary>The owner of a listed entry: the owner recorded in entry.json; for entries
        /// without one, the effective owner worked out from who created the entry (the first
        /// revision's author; the current one's when there is none).</summary>
        public static (string? Owner, string? OwnerName) OwnerOf(OfficeCatalogEntry entry)
        {
            var file = entry.File;
            if (file is null) return (null, null);
            // Only the owner account is trimmed; the display name is returned as recorded.
            if (!string.IsNullOrWhiteSpace(file.Owner)) return (file.Owner!.Trim(), file.OwnerName);
            return (SharedOwnership.EffectiveOwner(null, FirstAuthor(entry, file)), null);
        }

        private static string? FirstAuthor(OfficeCatalogEntry entry, OfficeCatalogEntryFile file)
        {
            // At revision 1 or below there is no older record, so the current author is the
            // creator.
            if (file.Revision <= 1) return file.Author;
            // Revision 1 may be gone, unreadable or over the size cap; in each case the current
            // author is used.
            try { return ReadRevision(entry, 1)?.File?.Author ?? file.Author; }
            catch (Exception) { return file.Author; } // a bad revision; the current author decides
        }

        private static string Describe(OfficeCatalogEntry entry) => OfficeCatalogKinds.Singular(entry.Kind) + " " + entry.Name;
        private static void RequireOwner(OfficeCatalogEntry entry)
        {
            var owner = OwnerOf(entry);
            SharedOwnership.RequireOwner(Describe(entry), owner.Owner, owner.OwnerName);
        }

        /// <summary>The native file an entry of the kind has: a materials LIS is generated from the
        /// properties, a bolt standard is generated when its geometry is given (and no From or
        /// file), otherwise a given file is taken as it is.</summary>
        public static OfficeCatalogNativeFile? NativeFor(string kind, string name, OfficeCatalogProperties properties, string? givenFile)
        {
            var fileName = OfficeCatalogNames.FolderName(name);
            // A materials entry never uses givenFile; its LIS is always written from the
            // properties.
            if (kind == "materials")
            {
                var lis = new OfficeCatalogNativeFile(fileName + ".lis",
                    null, MaterialLisFile.Write(name, properties));
                return lis;
            }
            if (kind == "boltStandards" && givenFile is null
                && properties.From is null && properties.Geometry is not null)
            {
                var problems = new List<string>();
                var generated = BoltStandardGenerator.Generate(name, properties, problems)
                    ?? throw new ArgumentException("The bolt standard cannot be generated: " + string.Join(" ", problems));
                return new OfficeCatalogNativeFile(fileName + ".bass", null, generated.Text);
            }
            if (givenFile is not null)
                return new OfficeCatalogNativeFile(fileName + Path.GetExtension(givenFile).ToLowerInvariant(), givenFile, null);
            return null;
        }

        /// <summary>Create an entry (revision 1). native is the file to write (generated text or a
        /// full path); null writes entry.json alone.
        ///
        /// In a shared folder the entry name is claimed first; a name that already has an entry is
        /// refused rather than replaced.</summary>
        public static OfficeCatalogEntry Create(OfficeCatalogLocation location, string kind, string name,
            OfficeCatalogProperties properties, string? source, OfficeCatalogNativeFile? native, string? recordedBy,
            SharedBasedOn? basedOn = null)
        {
            RequireWritable(location);
            var folder = Path.Combine(KindFolder(location, kind), OfficeCatalogNames.FolderName(name));
            var shared = IsShared(location);
            var exists = "The " + location.Scope + " catalog already has a " + OfficeCatalogKinds.Singular(kind) +
                         " named " + name + " (" + folder + "); use action=update, or another name.";
            bool folderCreated = false;
            if (shared)
            {
                // Only a folder this call claimed is removed if the write fails. A name that
                // exists without an owner, or whose folder already holds entry.json, is refused.
                var claim = SharedWrite.ClaimName(folder, true, name);
                folderCreated = claim == NameClaimOutcome.Claimed;
                if (claim == NameClaimOutcome.ExistsUnowned || File.Exists(Path.Combine(folder, EntryFile)))
                    throw new ArgumentException(exists);
            }
            else if (Directory.Exists(folder))
                throw new ArgumentException(exists);
            // Both timestamps share one instant for revision 1.
            var now = DateTime.UtcNow;
            var owner = SharedOwnership.ForWrite(null);
            var file = new OfficeCatalogEntryFile
            {
                Name = name, Kind = kind, Revision = 1, CreatedUtc = now, UpdatedUtc = now,
                Owner = owner.Owner, OwnerName = owner.OwnerName, Author = owner.Author,
                Source = source, RecordedBy = recordedBy, Properties = properties, BasedOn = basedOn
            };
            try
            {
                if (shared)
                    SharedWrite.WithClaim(SharedWrite.ClaimPathForEntry(folder), OfficeCatalogKinds.Singular(kind) + " " + name,
                        () => WriteEntry(folder, file, native, null));
                else
                {
                    Directory.CreateDirectory(folder);
                    WriteEntry(folder, file, native, null);
                }
            }
            catch (Exception)
            {
                // only a folder claimed by this call, or anything on an unshared catalog,
                // is removed when the write did not go through
                if (folderCreated || !shared) TryDelete(folder);
                throw;
            }
            // Reached only after a write that went through; a failed one has rethrown above.
            if (shared) SharedMirror.RequestSync();
            // Read back from disk so the result carries the on-disk hash and the content check.
            return Read(location, kind, folder);
        }

        /// <summary>Update an entry in place: the current revision is kept under revisions/ and the
        /// new one is written with revision+1. native null keeps the current native files when
        /// keepNative is set (a materials LIS is always regenerated).</summary>
        public static OfficeCatalogEntry Update(OfficeCatalogEntry entry, OfficeCatalogProperties properties,
            string? source, OfficeCatalogNativeFile? native, string? recordedBy, bool keepNative = true)
            => UpdateChecked(entry, properties, source, native, recordedBy, keepNative, null, null, null);

        /// <summary>Update with a revision check and an optional ownership transfer. A shared entry
        /// is read again under the claim; a change since the caller's read (or since baseRevision)
        /// is refused, and ownership is checked against that fresh read. newOwnerAccount, when
        /// given, becomes the recorded owner with newOwnerName.</summary>
        public static OfficeCatalogEntry UpdateChecked(OfficeCatalogEntry entry, OfficeCatalogProperties properties,
            string? source, OfficeCatalogNativeFile? native, string? recordedBy, bool keepNative,
            int? baseRevision, string? newOwnerAccount, string? newOwnerName)
        {
            var current = entry.File ?? throw new InvalidOperationException(entry.Folder + " cannot be read (" + entry.LoadError + "); fix or remove it by hand.");
            RequireWritable(entry.Location);
            var shared = IsShared(entry.Location);
            // This first owner check uses the caller's copy and refuses before any claim is taken.
            if (shared) RequireOwner(entry);

            OfficeCatalogEntry Write()
            {
                // Only a shared entry is read again under the claim; an unshared update uses the
                // caller's record as it stands.
                var fresh = shared ? Read(entry.Location, entry.Kind, entry.Folder) : entry;
                var lockedCurrent = fresh.File ?? throw new InvalidOperationException(entry.Folder + " cannot be read (" + fresh.LoadError + "); fix or remove it by hand.");
                if (shared)
                {
                    // baseRevision, when given, takes the place of the revision the caller read.
                    // The caller's content hash is passed along with the revision numbers.
                    SharedWrite.CheckRevision(Describe(entry), baseRevision ?? current.Revision,
                        entry.ContentHash, lockedCurrent.Revision, fresh.ContentHash, lockedCurrent.Author, null, lockedCurrent.UpdatedUtc);
                    // Ownership is checked a second time against the record read under the claim,
                    // not only against the caller's copy.
                    RequireOwner(fresh);
                }
                var recorded = OwnerOf(fresh);
                // The recorded owner carries into the new record. newOwnerAccount, trimmed,
                // replaces it together with newOwnerName as given.
                var owner = SharedOwnership.ForWrite(new SharedOwner { Owner = recorded.Owner, OwnerName = recorded.OwnerName });
                if (!string.IsNullOrWhiteSpace(newOwnerAccount))
                {
                    owner.Owner = newOwnerAccount!.Trim();
                    owner.OwnerName = newOwnerName;
                }
                // The current revision is copied to revisions/<its number> before the entry is
                // rewritten, so a write that fails after this still leaves that revision kept. If
                // keeping it fails, nothing of the entry is changed.
                KeepRevision(fresh.Folder, lockedCurrent);
                var file = new OfficeCatalogEntryFile
                {
                    Name = lockedCurrent.Name, Kind = lockedCurrent.Kind, Revision = lockedCurrent.Revision + 1,
                    CreatedUtc = lockedCurrent.CreatedUtc, UpdatedUtc = DateTime.UtcNow,
                    Owner = owner.Owner, OwnerName = owner.OwnerName, Author = owner.Author,
                    Source = source, RecordedBy = recordedBy, Properties = properties, BasedOn = lockedCurrent.BasedOn
                };
                var nativeFile = native;
                // a materials edit without a given file rewrites the LIS from the properties
                if (nativeFile is null && entry.Kind == "materials")
                    nativeFile = NativeFor(entry.Kind, lockedCurrent.Name, properties, null);
                if (nativeFile is null && keepNative)
                {
                    file.Files = lockedCurrent.Files; // the native files unchanged; entry.json rewritten
                    // previousFiles is null, so no native file is deleted.
                    WriteEntry(entry.Folder, file, null, null);
                }
                else
                    WriteEntry(entry.Folder, file, nativeFile, lockedCurrent.Files);
                return Read(entry.Location, entry.Kind, entry.Folder);
            }

            // For a shared entry the whole read, check and write runs inside the entry's claim.
            var result = shared
                ? SharedWrite.WithClaim<OfficeCatalogEntry>(SharedWrite.ClaimPathForEntry(entry.Folder), Describe(entry), Write)
                : Write();
            if (shared) SharedMirror.RequestSync();
            return result;
        }

        /// <summary>Duplicate an entry under a new name into another location. The name must be
        /// free in that location; the copy records the source it is based on.</summary>
        public static OfficeCatalogEntry Duplicate(OfficeCatalogEntry source, OfficeCatalogLocation target, string newName)
        {
            var file = source.File ?? throw new ArgumentException(source.Folder + " cannot be read (" + source.LoadError + ").");
            // The JSON round trip gives a separate copy, so clearing part names below leaves the
            // source entry's properties unchanged.
            var properties = JsonSerializer.Deserialize<OfficeCatalogProperties>(
                JsonSerializer.Serialize(file.Properties, OfficeCatalogJson.Options), OfficeCatalogJson.Options)!;
            // Only the first native file of the source carries over to the copy.
            var native = source.NativeFiles().FirstOrDefault();
            // A generated native file is generated again under the new name; a generated bolt
            // standard's copy clears its nut and washer names first.
            var generated = source.Kind == "materials" ||
                            (source.Kind == "boltStandards" &&
                             properties.From is null && properties.Geometry is not null);
            if (generated && source.Kind == "boltStandards")
                ClearPartNames(properties);
            // A non-generated file is copied from the source path under the new folder name, with
            // its extension lowercased.
            var nativeFile = generated ? NativeFor(source.Kind, newName, properties, null)
                : native is null ? null : NativeFor(source.Kind, newName, properties, native);
            // Create checks the target, so a company target is refused, and so is a name already
            // used there.
            return Create(target, source.Kind, newName, properties, file.Source,
                nativeFile, "duplicate",
                new SharedBasedOn { Name = file.Name, Scope = source.Scope, Revision = file.Revision, Owner = OwnerOf(source).Owner, Hash = source.ContentHash });
        }

        /// <summary>Clear a bolt standard's nut and washer names: true when there was something
        /// to clear.</summary>
        public static bool ClearPartNames(OfficeCatalogProperties properties)
        {
            // Taken before clearing, so the result says whether anything was cleared.
            var changed = properties.NutName is not null || properties.WasherName is not null;
            properties.NutName = null;
            properties.WasherName = null;
            return changed;
        }

        /// <summary>Delete an entry folder with all its revisions. A shared one is removable only
        /// by its owner; the revision and ownership are checked again under the claim.</summary>
        public static void Remove(OfficeCatalogEntry entry)
        {
            RequireWritable(entry.Location);
            // An unshared entry is deleted with no owner or revision check.
            if (!IsShared(entry.Location))
            {
                Directory.Delete(entry.Folder, recursive: true);
                return;
            }
            RequireOwner(entry);
            SharedWrite.WithClaim(SharedWrite.ClaimPathForEntry(entry.Folder), Describe(entry), () =>
            {
                var fresh = Read(entry.Location, entry.Kind, entry.Folder);
                // When either the fresh read or the caller's copy has no record, the folder is
                // deleted under the claim with only the owner check made before it.
                if (fresh.File is { } cur && entry.File is { } expected)
                {
                    SharedWrite.CheckRevision(Describe(entry), expected.Revision, entry.ContentHash,
                        cur.Revision, fresh.ContentHash, cur.Author, null, cur.UpdatedUtc);
                    RequireOwner(fresh);
                }
                // Recursive, so every kept revision goes with the entry.
                Directory.Delete(entry.Folder, recursive: true);
            });
            SharedMirror.RequestSync();
        }

        /// <summary>The kept revision numbers of an entry, newest first.</summary>
        public static List<int> Revisions(OfficeCatalogEntry entry)
        {
            var folder = Path.Combine(entry.Folder, RevisionsFolder);
            if (!Directory.Exists(folder)) return new List<int>();
            // NumberStyles.None accepts plain digits only. "12" is revision 12; "+3", " 3" and
            // "abc" become -1 and, like "0", are dropped.
            return Directory.GetDirectories(folder)
                .Select(d => int.TryParse(Path.GetFileName(d), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : -1)
                .Where(n => n > 0)
                .OrderByDescending(n => n)
                .ToList();
        }

        /// <summary>One revision's record and files on disk: the revision number, the entry.json
        /// text, its record (null when unreadable), the full paths of the native files it lists,
        /// the folder and whether it is the current revision.</summary>
        public sealed record RevisionFiles(int Revision, string EntryJson, OfficeCatalogEntryFile? File,
            List<string> NativeFiles, string Folder, bool Current);

        /// <summary>One revision's files from disk; null when the revision is not kept. The current
        /// revision's files are the entry folder itself, every other revision is its numbered
        /// folder under revisions/. A record that cannot be read, or whose file list points
        /// outside the folder, comes back as File null; the native files listed are the ones that
        /// exist within the size cap.</summary>
        public static RevisionFiles? ReadRevision(OfficeCatalogEntry entry, int revision)
        {
            var current = entry.File?.Revision;
            // current is null for an unreadable entry. Every revision is then looked for under
            // revisions/, even one whose number matches the current record.
            var folder = revision == current
                ? entry.Folder
                : Path.Combine(entry.Folder, RevisionsFolder, revision.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var jsonFile = Path.Combine(folder, EntryFile);
            if (!File.Exists(jsonFile)) return null;
            // An entry.json over the cap throws here rather than coming back as File null.
            var json = Decode(ReadCapped(jsonFile, MaxEntryJsonBytes));
            OfficeCatalogEntryFile? file;
            try { file = JsonSerializer.Deserialize<OfficeCatalogEntryFile>(json, OfficeCatalogJson.Options); }
            catch (JsonException) { file = null; // a bad revision shows up in Diff/Restore as unreadable content
            }
            // a bad file list names paths the caller later reads and copies, outside the entry folder
            if (file is not null && FileNamesProblem(file.Files, folder) is not null) file = null;
            var natives = (file?.Files ?? new List<string>())
                .Select(f => Path.Combine(folder, f)).Where(File.Exists)
                .Where(f => SizeOf(f) <= MaxNativeFileBytes)
                .ToList();
            return new RevisionFiles(revision, json, file, natives, folder, revision == current);
        }

        /// <summary>Restore a kept revision as a new one: that revision's record and native file
        /// become the new current revision (+1), the current one is kept as a revision like any
        /// update. Ownership is checked like an update (shared entries).</summary>
        public static OfficeCatalogEntry Restore(OfficeCatalogEntry entry, int revision)
            => RestoreChecked(entry, revision, null);

        /// <summary>Restore with a revision check against baseRevision, as an update does.</summary>
        public static OfficeCatalogEntry RestoreChecked(OfficeCatalogEntry entry, int revision, int? baseRevision)
        {
            var current = entry.File ?? throw new InvalidOperationException(entry.Folder + " cannot be read (" + entry.LoadError + ").");
            if (revision == current.Revision)
                throw new ArgumentException("revision " + revision + " is the current one; nothing to restore.");
            var old = ReadRevision(entry, revision)
                     ?? throw new ArgumentException("revision " + revision + " of " + entry.Name + " is not kept (kept: " +
                                                    string.Join(", ", Revisions(entry)) + ").");
            if (old.File is null) throw new ArgumentException("revision " + revision + " of " + entry.Name + " cannot be read.");
            string? tempNative = null;
            var oldNative = old.NativeFiles.FirstOrDefault();
            // Materials need no copy because the update regenerates the LIS from the restored
            // properties.
            if (oldNative is not null && entry.Kind != "materials")
            {
                // the update's native source must not live in the folder being rewritten
                tempNative = Path.Combine(Path.GetTempPath(),
                    "office-catalog-" + Guid.NewGuid().ToString("N").Substring(0, 8) + Path.GetExtension(oldNative));
                // File.Copy does not overwrite: a name already taken throws, and the update never
                // runs.
                File.Copy(oldNative, tempNative);
            }
            try
            {
                var native = entry.Kind == "materials" ? null
                    : tempNative is null ? null : new OfficeCatalogNativeFile(Path.GetFileName(old.NativeFiles[0]), tempNative, null);
                return UpdateChecked(entry, old.File.Properties, old.File.Source, native,
                    "restore of revision " + revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    keepNative: entry.Kind == "materials" || (old.File.Files?.Count ?? 0) > 0,
                    baseRevision, null, null);
            }
            finally
            {
                // The temporary copy is removed whether the update succeeded or threw.
                if (tempNative is not null) TryDeleteFile(tempNative);
            }
        }

        /// <summary>Text diff of two revisions of an entry (entry.json and the native files); a
        /// file kept in only one has an empty side. Binary files are only compared by hash.</summary>
        public static Dictionary<string, string> Diff(OfficeCatalogEntry entry, int from, int to)
        {
            var a = ReadRevision(entry, from) ?? throw new ArgumentException("revision " + from + " of " + entry.Name + " is not kept.");
            var b = ReadRevision(entry, to) ?? throw new ArgumentException("revision " + to + " of " + entry.Name + " is not kept.");
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // A null or empty diff is reported as "(the same)".
            result[EntryFile] = TextDiff.Unified(a.EntryJson, b.EntryJson,
                EntryFile + " revision " + from, EntryFile + " revision " + to) is string d && d.Length > 0 ? d : "(the same)";
            // Native files are paired by file name, ignoring case, because their full paths differ
            // between revisions.
            foreach (var name in a.NativeFiles.Concat(b.NativeFiles).Select(Path.GetFileName).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var fa = a.NativeFiles.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
                var fb = b.NativeFiles.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
                // Only .lis, .bass, .json and .txt files are diffed as text; a missing side is
                // passed as null.
                if (IsText(name))
                {
                    var text = TextDiff.Unified(fa is null ? null : ReadText(fa), fb is null ? null : ReadText(fb),
                        name + " revision " + from, name + " revision " + to);
                    result[name] = text.Length > 0 ? text : "(the same)";
                }
                else
                    result[name] = fa is null ? "(only in revision " + to + ")"
                        : fb is null ? "(only in revision " + from + ")"
                        : PluginStore.FileSha(fa) == PluginStore.FileSha(fb) ? "(the same)" : "(a binary file; changed)";
            }
            return result;
        }

        private static bool IsText(string name) => Path.GetExtension(name).ToLowerInvariant() is ".lis" or ".bass" or ".json" or ".txt";

        /// <summary>Read a file as the store writes text (UTF-8, BOM dropped) below the native size
        /// cap.</summary>
        public static string ReadText(string path) => Decode(ReadCapped(path, MaxNativeFileBytes));

        private static void KeepRevision(string folder, OfficeCatalogEntryFile current)
        {
            var revisionFolder = Path.Combine(folder, RevisionsFolder,
                current.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Every file is read into memory first so the revision folder is written in one atomic
            // step. A listed file that is missing is left out.
            var staged = new List<KeyValuePair<string, byte[]>>();
            foreach (var f in (current.Files ?? new List<string>()).Concat(new[] { EntryFile }))
            {
                var path = Path.Combine(folder, f);
                if (File.Exists(path)) staged.Add(new KeyValuePair<string, byte[]>(f, File.ReadAllBytes(path)));
            }
            SharedWrite.WriteFilesAtomic(revisionFolder, staged);
        }

        /// <summary>Write the entry folder: the native file (when given) and entry.json are written
        /// atomically, then the old native files no longer among the new ones are removed.</summary>
        private static void WriteEntry(string folder, OfficeCatalogEntryFile file, OfficeCatalogNativeFile? native,
            IReadOnlyList<string>? previousFiles)
        {
            var staged = new List<KeyValuePair<string, byte[]>>();
            if (native is not null)
            {
                // Text is written as UTF-8 without a BOM, the form Decode reads back.
                var bytes = native.Text is not null ? new UTF8Encoding(false).GetBytes(native.Text) : File.ReadAllBytes(native.SourcePath!);
                staged.Add(new KeyValuePair<string, byte[]>(native.FileName, bytes));
                // A given native file replaces the whole file list with its single name.
                file.Files = new List<string> { native.FileName };
            }
            staged.Add(new KeyValuePair<string, byte[]>(EntryFile,
                new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(file, OfficeCatalogJson.Options))));
            SharedWrite.WriteFilesAtomic(folder, staged);
            // Old files are deleted only after the atomic write, and a failed delete is ignored.
            // The case-insensitive comparison keeps a file renamed only in case from being deleted
            // along with its replacement.
            foreach (var old in (previousFiles ?? Array.Empty<string>()).Where(f => native is null || !string.Equals(f, native.FileName, StringComparison.OrdinalIgnoreCase)))
                TryDeleteFile(Path.Combine(folder, old));
        }

        private static void TryDelete(string folder)
        {
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
            catch (Exception) { /* a leftover folder is left in place */ }
        }

        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception) { /* a leftover file is left in place */ }
        }

        /// <summary>
        /// GetString keeps a leading BOM as U+FEFF; TrimStart drops it, and any repeats.
        /// </summary>
        private static string Decode(byte[] bytes) => new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
    }
}
