using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.SavedTools
{
    /// <summary>
    /// Decides whether a saved tool may run as part of this AI's tool list.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The record lives in <c>saved-tool-approvals.json</c> beside the other per-machine files,
    /// deliberately <i>outside</i> every tools folder: a tool does not own its own consent.</para>
    /// <para>
    /// A record stands for one tool at one path and carries the content hash of the content that
    /// was approved. If the tool later appears at the same path with different content, the hashes
    /// differ and the tool is reported as changed until a person approves it again.</para>
    /// <para>
    /// The company pack is always allowed.</para>
    /// </remarks>
    public static class SavedToolApprovals
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current logon session, so processes run by
        /// this user in this session share it and other sessions do not.
        /// </summary>
        private const string MutexName = @"Local\TeklaMcpServerSavedToolApprovals";

        // Serializes every reload-then-save through an OS-wide named mutex. The monitor revokes
        // from another process while the server auto-approves on the next tool call, so a lock in
        // this process alone would still let one overwrite the other.
        private static T Exclusive<T>(Func<T> action)
        {
            // The in-process lock comes first so threads of this server queue here and do not all
            // wait on the OS mutex at once. The mutex is created per call and disposed afterwards,
            // and it is released only when it was acquired.
            lock (Sync)
            {
                using (var gate = new System.Threading.Mutex(false, MutexName))
                {
                    var owned = false;
                    try
                    {
                        try
                        {
                            // Waits at most ten seconds. After that the caller gets a
                            // TimeoutException instead of blocking a tool call indefinitely.
                            owned = gate.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (System.Threading.AbandonedMutexException)
                        {
                            // An abandoned mutex still passes ownership to this thread, so it must
                            // be released in the finally block like a normal acquisition.
                            owned = true;   // a previous holder died; the file is still intact
                        }
                        if (!owned)
                            throw new TimeoutException(
                                "The saved-tool approvals file is busy (another server or the monitor is changing it); try again.");
                        return action();
                    }
                    finally
                    {
                        if (owned) gate.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>This AI's approval file, under the user's profile on this machine.</summary>
        public static string FilePath { get { return Path.Combine(ServerPaths.Home, "saved-tool-approvals.json"); } }

        /// <summary>Whether a listed tool may be invoked on this machine.</summary>
        /// <remarks>
        /// An entry the <c>auto</c> rule allows (<see cref="AutoAllowed"/>) is approved on the spot
        /// unless a removal has been recorded for it.</remarks>
        public static SavedToolApprovalState State(SavedToolEntry entry)
        {
            // An entry without a definition has an empty content hash, so no record could match
            // it. It is reported as pending without touching the file.
            if (entry.Definition == null) return SavedToolApprovalState.Pending;   // unreadable: never approvable
            if (entry.Location.IsCompany) return SavedToolApprovalState.Approved;  // curated

            // Load runs the one-time recheck first, so the record found here has already survived
            // it.
            var record = Find(Load(), entry);
            if (record != null && !record.Revoked && SameContent(record, entry)) return SavedToolApprovalState.Approved;

            // Self-heal: a tool the auto rule allows is approved now even if an earlier auto-approval
            // did not complete its write.
            if ((record == null || !record.Revoked) && AutoAllowed(entry))
            {
                // AutoApprove skips revoked and already-matching records and swallows every
                // failure. The reload afterwards shows whether the record actually reached disk.
                AutoApprove(new[] { entry });
                var approved = Find(Load(), entry);
                if (approved != null && !approved.Revoked && SameContent(approved, entry))
                    return SavedToolApprovalState.Approved;
            }

            // A live record whose hash no longer matches means the content changed after approval.
            // A revoked record, or no record at all, both count as pending.
            return record != null && !record.Revoked
                ? SavedToolApprovalState.Changed
                : SavedToolApprovalState.Pending;
        }

        /// <summary>The record that makes a tool available on this machine, or null.</summary>
        /// <remarks>
        /// Ignores <see cref="SavedToolApproval.AuthorCheck"/>, which is kept for display only.</remarks>
        public static SavedToolApproval Get(SavedToolEntry entry)
        {
            var record = Find(Load(), entry);
            // A revoked record is treated the same as no record, so callers never see a removal
            // marker as an approval.
            return record == null || record.Revoked ? null : record;
        }

        /// <summary>True when a removal has been recorded and the tool was not re-approved since.</summary>
        public static bool IsRevoked(SavedToolEntry entry)
        {
            var record = Find(Load(), entry);
            return record != null && record.Revoked;
        }

        /// <summary>
        /// Approves listed entries under the <c>auto</c> rule. Returns the new approvals, or null when
        /// nothing was approved or the file could not be changed.
        /// </summary>
        public static List<SavedToolApproval> AutoApprove(IReadOnlyList<SavedToolEntry> entries)
        {
            try
            {
                return Exclusive(() =>
                {
                    // The file is read again inside the mutex rather than reusing an earlier Load,
                    // so a revocation written by another process in the meantime is respected.
                    var all = LoadFileOrThrow();
                    var created = new List<SavedToolApproval>();
                    var sources = new List<SavedToolEntry>();
                    foreach (var entry in entries.Where(e => e.Definition != null && !e.Location.IsCompany))
                    {
                        var existing = Find(all, entry);
                        // A revoked record blocks auto approval permanently. Only Approve, which
                        // removes every matching record, can clear it.
                        if (existing != null && existing.Revoked) continue;          // never resurrect
                        if (existing != null && SameContent(existing, entry)) continue; // already approved
                        // This replaces a stale record for the same name, scope and folder whose
                        // content has changed, so Find never sees two records for one location.
                        all.RemoveAll(a => Matches(a, entry));
                        var approval = NewApproval(entry, ApprovalPolicy.AutoApprovedBy, true);
                        all.Add(approval);
                        created.Add(approval);
                        sources.Add(entry);
                    }
                    // When nothing was created, the file is left unwritten. This avoids a
                    // pointless write that would compete with other processes.
                    if (created.Count == 0) return null;
                    Save(all);
                    // Copies are written only after the save succeeds, and unused ones are dropped
                    // against the list that was just saved.
                    foreach (var entry in sources) KeepApprovedCopy(entry);
                    DropUnusedCopies(all);
                    return created;
                });
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Approves the visible saved tools that <see cref="AutoAllowed"/> accepts when the <c>auto</c>
        /// rule is on. Never for the <c>company</c> pack. Best-effort.
        /// </summary>
        public static void AutoApproveIfOn(IReadOnlyList<SavedToolEntry> entries)
        {
            // Checks the rule before filtering, so that when auto is off no author checks run for
            // any entry.
            if (!ApprovalPolicy.IsAuto(ApprovalArea.SavedTools) || entries.Count == 0) return;
            var visible = entries.Where(AutoAllowed).ToList();
            if (visible.Count > 0) AutoApprove(visible);
        }

        /// <summary>
        /// Whether the <c>auto</c> rule approves this entry without asking. Code inside the model
        /// folder never is; the rest is decided by the rule for code, by ownership and author.
        /// </summary>
        public static bool AutoAllowed(SavedToolEntry entry)
        {
            if (entry.Definition == null || !ApprovalPolicy.IsAuto(ApprovalArea.SavedTools)) return false;
            // Code inside the model folder is refused before any ownership or author lookup.
            if (AuthorCheck.InModelFolder(entry.Location.IsProject, entry.Path)) return false;
            var own = SavedToolStore.IsOwn(entry);
            // The author is checked only for code that is not the user's own. For the user's own
            // code, Unknown is passed in place of the check result.
            return ApprovalPolicy.IsAutoForCode(ApprovalArea.SavedTools, own, SavedToolStore.AuthorOf(entry),
                own ? AuthorCheckResult.Unknown : SavedToolStore.CheckAuthor(entry));
        }

        /// <summary>
        /// Whether this entry is someone else's code: neither the company pack nor the user's own.
        /// </summary>
        public static bool IsSomeoneElses(SavedToolEntry entry)
        {
            return !entry.Location.IsCompany && !SavedToolStore.IsOwn(entry);
        }

        /// <summary>
        /// A record for what is in the definition right now. The author-check result rides along for
        /// display (<see cref="SavedToolApproval.AuthorCheck"/>) and takes no part in the match.
        /// </summary>
        private static SavedToolApproval NewApproval(SavedToolEntry entry, string approvedBy, bool auto)
        {
            // Folder is stored normalized so that Matches and SameRecord compare like with like.
            // Revision is stored for display only; SameContent compares only the hash.
            return new SavedToolApproval
            {
                Scope = entry.Location.Scope,
                Folder = Normalize(entry.Location.Folder),
                Name = entry.Name,
                ContentHash = entry.ContentHash,
                Revision = entry.Definition?.Revision ?? 0,
                ApprovedUtc = DateTime.UtcNow,
                ApprovedBy = approvedBy,
                Auto = auto,
                Owner = SavedToolStore.OwnerOf(entry).Item1,
                Author = SavedToolStore.AuthorOf(entry),
                AuthorCheck = AuthorCheck.Word(SavedToolStore.CheckAuthor(entry))
            };
        }

        private static bool SameContent(SavedToolApproval approval, SavedToolEntry entry)
        {
            // The comparison ignores case, because hashes may be written in either case. CopyPath
            // lower-cases them for the same reason.
            return string.Equals(approval.ContentHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Approves one entry: replaces any earlier record for that location, keeps its revision,
        /// and stores a copy of the approved definition.
        /// </summary>
        public static SavedToolApproval Approve(SavedToolEntry entry)
        {
            // Both refusals happen before the mutex is taken, so an entry that is bad or needs no
            // approval never blocks other writers.
            if (entry.Definition == null)
                throw new InvalidOperationException(entry.Path + " could not be read (" + entry.LoadError + "); it cannot be approved.");
            if (entry.Location.IsCompany)
                throw new InvalidOperationException(
                    "The company tool '" + entry.Name + "' needs no approval: it comes with " + CompanyPack.EditionWords + ".");

            return Exclusive(() =>
            {
                var all = LoadFileOrThrow();
                // Removing every matching record also clears a revoked marker. A manual approval
                // is therefore the one way to undo a recorded removal.
                all.RemoveAll(a => Matches(a, entry));
                // A manual approval is recorded with Auto set to false, so the recheck never drops
                // it.
                var approval = NewApproval(entry, Environment.UserDomainName + "\\" + Environment.UserName, false);
                all.Add(approval);
                Save(all);
                KeepApprovedCopy(entry);
                DropUnusedCopies(all);
                return approval;
            });
        }

        /// <summary>Removes the approval. Returns false if there was none to remove.</summary>
        /// <remarks>
        /// When <paramref name="keepRevoked"/> is set and the enforcement rule is <c>auto</c>
        /// (<see cref="ApprovalArea.SavedTools"/>), a record that says <em>removed</em> is
        /// written instead of simply deleting, so the tool is not approved again automatically.
        /// <para>
        /// Under any other rule <em>Remove</em> really does remove.</para>
        /// </remarks>
        public static bool Revoke(SavedToolEntry entry, bool keepRevoked = false)
        {
            return Exclusive(() =>
            {
                // Only a removal marker can be saved over a file that did not read; without one,
                // nothing is found and nothing is saved.
                var all = keepRevoked ? LoadFileOrThrow() : LoadFile();
                var existing = Find(all, entry);
                // The value returned reports whether there was a live approval. Removing only a
                // revoked marker returns false.
                var had = existing != null && !existing.Revoked;
                // Asking about something already recorded as removed must not erase that record:
                // it is the only thing that stops the next copy from putting the code back.
                if (!keepRevoked && existing != null && existing.Revoked) return had;
                all.RemoveAll(a => Matches(a, entry));
                // A removal marker is written only while the auto rule is on and the definition is
                // readable. Otherwise the record is simply deleted.
                var write = keepRevoked
                            && entry.Definition != null
                            && ApprovalPolicy.IsAuto(ApprovalArea.SavedTools);
                if (write)
                {
                    var record = NewApproval(entry, Environment.UserDomainName + "\\" + Environment.UserName, false);
                    record.Revoked = true;
                    all.Add(record);
                }
                // When there was no record to remove and nothing new to write, the file is left
                // untouched.
                if (existing != null || write)
                {
                    Save(all);
                    // After the save, never before: a crash must not leave a record pointing at a file that is gone.
                    DropUnusedCopies(all);
                }
                return had;
            });
        }

        /// <summary>
        /// Where the code that <em>was</em> approved is kept: the definition itself, never a
        /// pointer back to the place it was installed from. Lives under
        /// <see cref="ServerPaths.Home"/>, same as the approvals file itself.
        /// </summary>
        public static string ApprovedCopiesFolder
        {
            get { return Path.Combine(ServerPaths.Home, "approved-tools"); }
        }

        /// <summary>
        /// The approved definition held on this machine, read from
        /// <see cref="ApprovedCopiesFolder"/>, where it is named for its content hash. Returns null
        /// when there is no copy or it cannot be read.
        /// </summary>
        public static SavedToolDefinition GetApprovedCopy(SavedToolApproval approval)
        {
            try
            {
                var path = CopyPath(approval.ContentHash);
                return path != null && File.Exists(path)
                    ? JsonSerializer.Deserialize<SavedToolDefinition>(File.ReadAllText(path), SavedToolStore.Json)
                    : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Every approval record, after the one-time recheck of automatic approvals has run.
        /// </summary>
        public static List<SavedToolApproval> Load()
        {
            // EnsureRan decides whether the recheck is still due. RecheckAutoApprovals checks
            // IsCurrent again under the mutex, so two processes cannot both run it.
            ApprovalRecheck.EnsureRan(FilePath, "saved tool", RecheckAutoApprovals);
            return LoadFile();
        }

        /// <summary>
        /// Re-judges every automatic approval (<see cref="Judge"/>) and drops those that should go
        /// back to pending, backing up the file first.
        /// </summary>
        internal static void RecheckAutoApprovals()
        {
            // Judging happens outside the mutex, because it can probe shared folders and read
            // files. Only removal of the records found here happens inside it.
            var verdicts = LoadFile().Where(a => a.Auto && !a.Revoked)
                                     .Select(a => (record: a, verdict: Judge(a),
                                             name: SavedToolStore.McpToolName(a.Scope, a.Name)))
                                     .ToList();
            Exclusive(() =>
            {
                if (ApprovalRecheck.IsCurrent(FilePath)) return 0;
                var all = LoadFile();
                var changed = new List<string>();
                foreach (var verdict in verdicts.Where(v => v.verdict == RecheckVerdict.ToPending))
                {
                    // Only a record that is still automatic, not revoked, and holds the same hash
                    // is removed. A record approved or revoked meanwhile by another process is
                    // left alone.
                    if (all.RemoveAll(r => r.Auto && !r.Revoked && SameRecord(r, verdict.record)) > 0)
                        changed.Add(verdict.name);
                }
                if (changed.Count > 0)
                {
                    // The backup is taken only when something is about to be removed, before the
                    // save.
                    ApprovalRecheck.Backup(FilePath);
                    Save(all);
                    DropUnusedCopies(all);
                }
                ApprovalRecheck.Finish(FilePath, "saved tool",
                    verdicts.Count(v => v.verdict == RecheckVerdict.Keep),
                    verdicts.Count(v => v.verdict == RecheckVerdict.NothingToJudge), changed);
                return 0;
            });
        }

        /// <summary>
        /// Whether an automatic approval still holds under the rule in force. A shared folder that
        /// cannot be reached, code inside the model folder and any failure give
        /// <see cref="RecheckVerdict.ToPending"/>; a record whose file is gone or whose content has
        /// changed gives <see cref="RecheckVerdict.NothingToJudge"/>.
        /// </summary>
        private static RecheckVerdict Judge(SavedToolApproval record)
        {
            try
            {
                // These two cases cannot be judged from the record alone. They are left as they
                // are rather than sent back to pending.
                if (record.Scope == "company" || string.IsNullOrWhiteSpace(record.Folder))
                    return RecheckVerdict.NothingToJudge;        // company code, or never recorded a folder
                // A name outside the pattern is never combined into a path below.
                if (!SavedToolValidation.NamePattern.IsMatch(record.Name))
                    return RecheckVerdict.NothingToJudge;        // not a tool name this server could have written
                var shared = !AuthorCheck.InUserDataFolder(record.Folder);
                // A shared folder that cannot be reached sends the record back to pending instead
                // of trusting the old verdict.
                if (shared && !SharedFolderProbe.IsReachable(record.Folder))
                    return RecheckVerdict.ToPending;             // cannot know whether someone else owns the code
                var path = Path.Combine(record.Folder, record.Name + ".json");
                if (!File.Exists(path)) return RecheckVerdict.NothingToJudge;
                var entry = SavedToolStore.Read(new SavedToolLocation(record.Scope, null, record.Folder), path);
                // Changed content is already reported as changed by State. Dropping the record
                // here would make it look new instead.
                if (entry.Definition == null || !SameContent(record, entry))
                    return RecheckVerdict.NothingToJudge;        // no longer this content: changed, not revoked
                // Code inside the model folder is never kept automatically.
                if (AuthorCheck.InModelFolder(entry.Location.IsProject, entry.Path)) return RecheckVerdict.ToPending;
                var own = SavedToolStore.IsOwn(entry);
                // The user's own code is always kept. Anything else must still pass the rule for
                // code.
                return own || ApprovalRecheck.CodeRuleAllows(ApprovalArea.SavedTools, own, SavedToolStore.AuthorOf(entry), SavedToolStore.CheckAuthor(entry))
                       ? RecheckVerdict.Keep : RecheckVerdict.ToPending;
            }
            catch (Exception) { return RecheckVerdict.ToPending; }
        }

        /// <summary>
        /// Whether two records are about the same saved-tool definition: the same tuple
        /// <see cref="Matches"/> uses, plus the content hash.
        /// </summary>
        private static bool SameRecord(SavedToolApproval a, SavedToolApproval b)
        {
            return string.Equals(a.Name, b.Name, StringComparison.Ordinal)
                   && string.Equals(a.Scope, b.Scope, StringComparison.Ordinal)
                   && string.Equals(Normalize(a.Folder), Normalize(b.Folder), StringComparison.OrdinalIgnoreCase)
                   && string.Equals(a.ContentHash, b.ContentHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing file, unreadable JSON or a JSON null all read as an empty list. Writers read
        /// through <see cref="LoadFileOrThrow"/>, so they never save over a file that did not read.
        /// </summary>
        private static List<SavedToolApproval> LoadFile()
        {
            try
            {
                return LoadFileOrThrow();
            }
            catch (Exception) { return new List<SavedToolApproval>(); }
        }

        /// <summary>
        /// Like <see cref="LoadFile"/>, but a read or parse failure is thrown rather than read as
        /// an empty list, so a save made after it cannot replace what the file held.
        /// </summary>
        private static List<SavedToolApproval> LoadFileOrThrow()
        {
            if (!File.Exists(FilePath)) return new List<SavedToolApproval>();
            try
            {
                return JsonSerializer.Deserialize<List<SavedToolApproval>>(File.ReadAllText(FilePath), SavedToolStore.Json)
                       ?? new List<SavedToolApproval>();
            }
            catch (Exception e)
            {
                throw new IOException("The saved-tool approvals file " + FilePath + " could not be read (" + e.Message
                                      + "); nothing was changed. Try again, or repair or remove the file.", e);
            }
        }

        private static void Save(List<SavedToolApproval> all)
        {
            Directory.CreateDirectory(ServerPaths.Home);
            // A fresh name per process and per write, not one fixed .tmp: this file can be written
            // from more than one process at once, and a second writer's File.Replace would take a
            // temporary file out from under the first one in the middle of its replace.
            var temp = FilePath + "."
                       + System.Diagnostics.Process.GetCurrentProcess().Id + "."
                       + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            // The JSON is written without a BOM.
            File.WriteAllText(temp, JsonSerializer.Serialize(all, SavedToolStore.Json), new System.Text.UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, null); else File.Move(temp, FilePath);
        }

        /// <summary>
        /// The approved copy's path for a content hash. The value came off disk and is about to be
        /// used as a file name, so one of the wrong length, or that is not hexadecimal, names no
        /// file at all and nothing derived from it can point outside <see cref="ApprovedCopiesFolder"/>.
        /// </summary>
        private static string CopyPath(string contentHash)
        {
            // Hexadecimal in either case, between 8 and 128 characters.
            var length = contentHash.Length;
            // Example: a 64-character hex hash gives "<hash in lower case>.json". An empty hash,
            // such as the one an unreadable entry has, is too short and gives null.
            if (length < 8 || length > 128 || !contentHash.All(Uri.IsHexDigit)) return null;
            return Path.Combine(ApprovedCopiesFolder, contentHash.ToLowerInvariant() + ".json");
        }

        /// <summary>Stores the definition that the record about to be written approves.</summary>
        private static void KeepApprovedCopy(SavedToolEntry entry)
        {
            try
            {
                // This is checked again here because AutoApprove and Approve call it after the
                // save, and any error is swallowed so the approval itself stands.
                if (entry.Definition == null) return;                       // nothing readable to approve
                var path = CopyPath(entry.ContentHash);
                if (path == null) return;                                   // not a usable hash: nothing to store under that name
                Directory.CreateDirectory(ApprovedCopiesFolder);
                // The definition as JSON, not a copy of the source file.
                File.WriteAllText(path, JsonSerializer.Serialize(entry.Definition, SavedToolStore.Json),
                                  new System.Text.UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Removes the copies no record in the list needs. A copy alone never makes its content
        /// available (<see cref="SavedToolApprovals.Get"/> answers nothing without the record).
        /// Best-effort, like the copying itself.
        /// </summary>
        private static void DropUnusedCopies(List<SavedToolApproval> remaining)
        {
            try
            {
                if (!Directory.Exists(ApprovedCopiesFolder)) return;
                // Copies are kept only for live records. Revoked records keep none, even though
                // they store a hash.
                var kept = new HashSet<string>(
                    remaining.Where(a => !a.Revoked).Select(a => a.ContentHash.ToLowerInvariant()),
                    StringComparer.Ordinal);
                // Matched against the names on disk, lower-cased the same way CopyPath writes them;
                // nothing here reaches outside this folder.
                foreach (var file in Directory.GetFiles(ApprovedCopiesFolder, "*.json"))
                {
                    // Any .json file in the folder whose name matches no live hash is deleted,
                    // including files not written by this class.
                    if (!kept.Contains(Path.GetFileNameWithoutExtension(file).ToLowerInvariant()))
                        File.Delete(file);
                }
            }
            catch (Exception) { }
        }

        private static SavedToolApproval Find(List<SavedToolApproval> all, SavedToolEntry entry)
        {
            return all.FirstOrDefault(a => Matches(a, entry));
        }

        private static bool Matches(SavedToolApproval a, SavedToolEntry entry)
        {
            // The content hash is not part of the match. A single location therefore maps to
            // exactly one record, whatever its content.
            return string.Equals(a.Name, entry.Name, StringComparison.Ordinal)
                   && string.Equals(a.Scope, entry.Location.Scope, StringComparison.Ordinal)
                   && string.Equals(Normalize(a.Folder), Normalize(entry.Location.Folder), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Paths compared as absolute, so a trailing backslash cannot split one folder in two.</summary>
        private static string Normalize(string folder)
        {
            // If the path cannot be resolved, the raw string is compared instead, so a bad folder
            // still matches only itself.
            try { return Path.GetFullPath(folder).TrimEnd('\\', '/'); } catch (Exception) { return folder; }
        }

        private static readonly object Sync = new object();
    }
}
