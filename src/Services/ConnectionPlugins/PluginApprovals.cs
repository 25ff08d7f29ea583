using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// The trust ledger for the chat-built plug-ins. A plug-in cannot change connections
    /// until it is approved here.
    ///
    /// A plug-in from the company file is approved wherever it is. Where the policy
    /// allows it, a plug-in may also be approved automatically.
    ///
    /// The approval is stored with the plug-in's name and the folder it is in, and
    /// with the hash of its files - change a plug-in and its old approval no longer
    /// applies, so the change has to be approved again. The file holds every plug-in's
    /// approvals, one list. It lives with the server (ServerPaths.Home), not in the
    /// plug-in's folder. Written last-wins across processes.
    /// </summary>
    public static class PluginApprovals
    {
        /// <summary>
        /// Named in the Local\ namespace, so it serialises writers in this user session only, and
        /// the in-process lock is still needed beside it.
        /// </summary>
        private const string MutexName = "Local\\TeklaMcpServerConnectionPluginApprovals";

        /// <summary>The file the decisions live in.</summary>
        public static string FilePath
        {
            get { return Path.Combine(ServerPaths.Home, "connection-plugin-approvals.json"); }
        }

        // One lock per process for the read-modify-write of the file. The mutex in
        // Exclusive is still needed beside it for other processes.
        private static readonly object Sync = new object();

        /// <summary>Where the operator stands on a plug-in.</summary>
        public static PluginApprovalState State(PluginEntry entry)
        {
            // A plug-in whose definition could not be read is never approved, not even
            // automatically.
            if (entry.Definition == null) return PluginApprovalState.Pending;

            if (PluginStore.IsCompany(entry.Location)) return PluginApprovalState.Approved;

            // Load runs the policy recheck first, so a stale automatic approval is gone before it
            // is looked up here.
            var approval = Find(Load(), entry);
            // An approval for other content does not count: any edit to the files changes the hash
            // and drops the plug-in out of Approved.
            if (approval != null && !approval.Revoked && SameContent(approval, entry))
                return PluginApprovalState.Approved;

            // Policy in force and the answer is yes: approve it, then read the
            // approval again.
            if ((approval == null || !approval.Revoked) && IsAutoFor(entry))
            {
                AutoApprove(new[] { entry });
                // Read again rather than trusting AutoApprove's result: it returns null when the
                // write fails, and another process may have written meanwhile.
                var after = Find(Load(), entry);
                if (after != null && !after.Revoked && SameContent(after, entry))
                    return PluginApprovalState.Approved;
            }

            // Changed means an approval exists for this name and folder but for other content;
            // Pending means there is none or it was revoked.
            return approval != null && !approval.Revoked
                ? PluginApprovalState.Changed
                : PluginApprovalState.Pending;
        }

        /// <summary>
        /// Would this plug-in pass a pre-approval with the current policy - own, or by
        /// an approved author where required?
        /// </summary>
        public static bool IsAutoFor(PluginEntry entry)
        {
            if (!ApprovalPolicy.IsAuto(ApprovalArea.ConnectionPlugins)) return false;
            // A plug-in in the model folder never passes automatically, whatever the policy.
            if (AuthorCheck.InModelFolder(entry.Location.Scope == "project", entry.Folder)) return false;

            var own = PluginStore.IsOwn(entry);
            // The author is only checked for plug-ins that are not the operator's own; own ones
            // pass Unknown.
            return ApprovalPolicy.IsAutoForCode(ApprovalArea.ConnectionPlugins, own, PluginStore.AuthorOf(entry),
                own ? AuthorCheckResult.Unknown : PluginStore.CheckAuthor(entry));
        }

        /// <summary>True when somebody has to decide about this plug-in.</summary>
        public static bool WaitsForYou(PluginEntry entry)
        {
            // The operator's own plug-ins are left out even when not approved, so they never show
            // as waiting.
            return entry.Definition != null
                && !PluginStore.IsCompany(entry.Location)
                && State(entry) != PluginApprovalState.Approved
                && !PluginStore.IsOwn(entry);
        }

        /// <summary>The current approval of a plug-in, or null.</summary>
        public static PluginApproval Get(PluginEntry entry)
        {
            var approval = Find(Load(), entry);
            return approval != null && !approval.Revoked ? approval : null;
        }

        /// <summary>True when the plug-in's approval has been revoked.</summary>
        public static bool IsRevoked(PluginEntry entry)
        {
            var approval = Find(Load(), entry);
            return approval != null && approval.Revoked;
        }

        /// <summary>
        /// Approves the given plug-ins under the policy's automatic approver name.
        /// Only plug-ins that are neither already approved as they are nor revoked.
        /// Read and write inside one lock: otherwise two callers could both add what
        /// they each read as missing and one would lose the other's. Returns what was
        /// added, or null - also when nothing was added or the file could not be
        /// written. The caller decides what to report.
        /// </summary>
        public static List<PluginApproval> AutoApprove(IReadOnlyList<PluginEntry> entries)
        {
            try
            {
                return Exclusive(() =>
                {
                    var all = ReadFile();
                    var added = new List<PluginApproval>();
                    // Company plug-ins are approved by location and unreadable ones cannot be
                    // approved, so neither gets a record.
                    foreach (var entry in entries.Where(e => e.Definition != null && !PluginStore.IsCompany(e.Location)))
                    {
                        var existing = Find(all, entry);
                        // A revoked entry is the operator's word and is never overwritten here.
                        if (existing != null && existing.Revoked) continue;
                        if (existing != null && SameContent(existing, entry)) continue;

                        // Drops the older approval for the same name, scope and folder, so the
                        // file keeps one record per plug-in.
                        all.RemoveAll(a => Matches(a, entry));
                        var approval = NewApproval(entry, ApprovalPolicy.AutoApprovedBy, true);
                        all.Add(approval);
                        added.Add(approval);
                    }
                    // Nothing is written when nothing was added, so a pass that finds everything
                    // approved leaves the file untouched.
                    if (added.Count > 0) Save(all);
                    return added.Count > 0 ? added : null;
                });
            }
            catch (Exception)
            {
                // Timeouts and write failures end up here too; the caller sees null, the same as
                // nothing added.
                return null;
            }
        }

        private static PluginApproval NewApproval(PluginEntry entry, string approvedBy, bool auto)
        {
            return new PluginApproval
            {
                Scope = entry.Location.Scope,
                Folder = Normalize(entry.Folder),
                Name = entry.Name,
                ContentHash = entry.ContentHash,
                Revision = entry.Definition?.Revision ?? 0,
                ApprovedUtc = DateTime.UtcNow,
                ApprovedBy = approvedBy,
                Auto = auto,
                // What PluginStore.IsOwn and the policy gates decide by.
                Owner = PluginStore.OwnerOf(entry),
                Author = PluginStore.AuthorOf(entry),
                AuthorCheck = AuthorCheck.Word(PluginStore.CheckAuthor(entry)),
            };
        }

        /// <summary>
        /// The point of the hash: only the plug-in as it was approved counts.
        /// </summary>
        private static bool SameContent(PluginApproval approval, PluginEntry entry)
        {
            // Case is ignored, so the same hash written in upper or lower case hex still matches.
            return string.Equals(approval.ContentHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Approves the plug-in as it is now.</summary>
        public static PluginApproval Approve(PluginEntry entry)
        {
            if (entry.Definition == null)
                throw new InvalidOperationException(entry.Folder + " could not be read (" + entry.LoadError + "); it cannot be approved.");
            if (PluginStore.IsCompany(entry.Location))
                throw new InvalidOperationException("The company plug-in " + entry.Name + " needs no approval: it comes with " + CompanyPack.EditionWords + ".");

            return Exclusive(() =>
            {
                var all = ReadFile();
                // Replaces any earlier record, revoked or not, so a manual approval also lifts a
                // revocation.
                all.RemoveAll(a => Matches(a, entry));

                var approval = NewApproval(entry, Environment.UserDomainName + @"\" + Environment.UserName, false);

                all.Add(approval);
                Save(all);
                return approval;
            });
        }

        /// <summary>
        /// Turns the approval off. By default the whole record goes; keepRevoked leaves
        /// a `Revoked` entry in its place where the policy would otherwise approve the
        /// plug-in by itself, so it is not approved again on the next read.
        /// Returns true when an approval was in force; writes nothing when there was
        /// nothing to remove.
        /// </summary>
        public static bool Revoke(PluginEntry entry, bool keepRevoked = false)
        {
            return Exclusive(() =>
            {
                // Only a revoked marker can be saved over a ledger that did not read; without one,
                // nothing is found and nothing is saved.
                var all = keepRevoked ? ReadFile() : LoadFile();
                var existing = Find(all, entry);
                var existed = existing != null && !existing.Revoked;

                // Already revoked and no revoked marker wanted: returns false and writes nothing,
                // leaving the marker in place.
                if (!keepRevoked && existing != null && existing.Revoked) return existed;

                all.RemoveAll(a => Matches(a, entry));

                // Only where the policy approves by itself does a revoked entry need
                // to stay as a bar against the next automatic approval.
                var keep = keepRevoked
                    && entry.Definition != null
                    && ApprovalPolicy.IsAuto(ApprovalArea.ConnectionPlugins);
                // The revoked marker is rebuilt from the plug-in as it is now, so it carries the
                // current hash.
                if (keep)
                {
                    var revoked = NewApproval(entry, Environment.UserDomainName + @"\" + Environment.UserName, false);
                    revoked.Revoked = true;
                    all.Add(revoked);
                }

                // Saves only when a record was removed or a marker added.
                if (existing != null || keep) Save(all);
                return existed;
            });
        }

        /// <summary>
        /// Reads the ledger, after making sure the automatic approvals were rechecked
        /// against the current policy.
        /// </summary>
        public static List<PluginApproval> Load()
        {
            // The recheck runs before the read, so every caller of Load sees the ledger as the
            // current policy judges it.
            ApprovalRecheck.EnsureRan(FilePath, "connection plug-in", RecheckAutoApprovals);
            return LoadFile();
        }

        /// <summary>
        /// The deferred half of the policy-change self-heal - see ApprovalRecheck. An
        /// automatic approval the current policy no longer passes goes back to pending
        /// (a revoked entry is the operator's word and stays).
        /// </summary>
        internal static void RecheckAutoApprovals()
        {
            // Each judgement reads files, so it is done once, up front, outside the lock.
            var judged = LoadFile().Where(a => a.Auto && !a.Revoked)
                .Select(a => (approval: a, verdict: Judge(a), display: a.Name + " (" + a.Scope + ")"))
                .ToList();

            // Returns a dummy 0 only because Exclusive needs a result.
            Exclusive(() =>
            {
                // Another process may have finished the recheck meanwhile.
                if (ApprovalRecheck.IsCurrent(FilePath)) return 0;

                // Reloaded under the lock: the file may have changed since the judgements were
                // made.
                var all = LoadFile();
                var backedOut = new List<string>();

                foreach (var (approval, _, display) in judged.Where(v => v.verdict == RecheckVerdict.ToPending))
                {
                    // Removes a record only when it is still the same automatic, unrevoked record
                    // that was judged, so a newer approval written in between survives.
                    int removed = all.RemoveAll(r => r.Auto
                        && !r.Revoked
                        && SameRecord(r, approval));
                    if (removed > 0) backedOut.Add(display);
                }

                if (backedOut.Count > 0)
                {
                    // The old file is copied aside before any automatic approval is backed out.
                    ApprovalRecheck.Backup(FilePath);
                    Save(all);
                }

                // Finish is called even when nothing was backed out, which marks the recheck done
                // for this policy.
                ApprovalRecheck.Finish(
                    FilePath,
                    "connection plug-in",
                    judged.Count(v => v.verdict == RecheckVerdict.Keep),
                    judged.Count(v => v.verdict == RecheckVerdict.NothingToJudge),
                    backedOut);
                return 0;
            });
        }

        /// <summary>Whether a plug-in still satisfies its automatic approval under the current policy.</summary>
        private static RecheckVerdict Judge(PluginApproval record)
        {
            try
            {
                // Company plug-ins and records with no folder cannot be rechecked and keep their
                // approval.
                if (record.Scope == "company" || string.IsNullOrWhiteSpace(record.Folder))
                    return RecheckVerdict.NothingToJudge;

                var folder = record.Folder.TrimEnd('\\', '/');
                var parent = Path.GetDirectoryName(folder);
                if (string.IsNullOrEmpty(parent))
                    return RecheckVerdict.NothingToJudge;

                // A folder outside the user's data that cannot be reached is sent back to pending
                // rather than kept unseen.
                if (!AuthorCheck.InUserDataFolder(folder) && !SharedFolderProbe.IsReachable(folder))
                    return RecheckVerdict.ToPending;

                // A plug-in no longer on disk is left alone rather than backed out.
                if (!File.Exists(Path.Combine(folder, "plugin.json")))
                    return RecheckVerdict.NothingToJudge;

                var location = PluginStore.Located(record.Scope, parent, null);
                var entry = PluginStore.Read(location, PluginStore.FolderOf(location, Path.GetFileName(folder)));
                // Content that changed already lost its approval through the hash, so there is
                // nothing to judge.
                if (entry.Definition == null || !SameContent(record, entry))
                    return RecheckVerdict.NothingToJudge;

                if (location.Offline || AuthorCheck.InModelFolder(record.Scope == "project", entry.Folder))
                    return RecheckVerdict.ToPending;

                var own = PluginStore.IsOwn(entry);
                return own || ApprovalRecheck.CodeRuleAllows(ApprovalArea.ConnectionPlugins, own, PluginStore.AuthorOf(entry), PluginStore.CheckAuthor(entry))
                    ? RecheckVerdict.Keep
                    : RecheckVerdict.ToPending;
            }
            catch (Exception)
            {
                // Any failure while judging counts against the approval.
                return RecheckVerdict.ToPending;
            }
        }

        private static bool SameRecord(PluginApproval a, PluginApproval b)
        {
            // Every field - a plug-in elsewhere with the same name doesn't match.
            return string.Equals(a.Name, b.Name, StringComparison.Ordinal)
                && string.Equals(a.Scope, b.Scope, StringComparison.Ordinal)
                && string.Equals(Normalize(a.Folder), Normalize(b.Folder), StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.ContentHash, b.ContentHash, StringComparison.OrdinalIgnoreCase);
        }

        private static List<PluginApproval> LoadFile()
        {
            try
            {
                return ReadFile();
            }
            catch (Exception)
            {
                // An unreadable or corrupt file reads as an empty ledger here; writers read
                // through ReadFile, which throws instead, so they do not overwrite it.
                return new List<PluginApproval>();
            }
        }

        private static List<PluginApproval> ReadFile()
        {
            try
            {
                var all = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<List<PluginApproval>>(File.ReadAllText(FilePath),
                        PluginDefinitionRules.Json)
                    : new List<PluginApproval>();
                return all ?? new List<PluginApproval>();
            }
            catch (Exception e)
            {
                throw new IOException("The connection plug-in approvals file " + FilePath + " could not be read ("
                    + e.Message + "); nothing was changed. Try again, or repair or remove the file.", e);
            }
        }

        /// <summary>
        /// Everything read-modify-write happens inside this, under a mutex shared by
        /// processes, and under the in-process lock.
        /// </summary>
        private static T Exclusive<T>(Func<T> action)
        {
            lock (Sync)
            {
                using (var mutex = new Mutex(false, MutexName))
                {
                    var owned = false;
                    try
                    {
                        try
                        {
                            // Waits at most 10 seconds, then gives up with a TimeoutException.
                            owned = mutex.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (AbandonedMutexException)
                        {
                            // A mutex left by a process that died is taken over; the file is then
                            // read as it is.
                            owned = true;
                        }

                        if (!owned)
                            throw new TimeoutException("The connection plug-in approvals file is busy (another server or the monitor is changing it); try again.");

                        return action();
                    }
                    finally
                    {
                        // Released only when owned: ReleaseMutex throws for a thread that does not
                        // hold the mutex.
                        if (owned) mutex.ReleaseMutex();
                    }
                }
            }
        }

        private static void Save(List<PluginApproval> all)
        {
            Directory.CreateDirectory(ServerPaths.Home);

            var temp = FilePath + "." + Process.GetCurrentProcess().Id + "."
                       + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            // Written to a unique temp file first and then swapped in, so readers never see a
            // half-written file; UTF-8 without a byte order mark.
            File.WriteAllText(temp, JsonSerializer.Serialize(all, PluginDefinitionRules.Json), new UTF8Encoding(false));

            // File.Replace needs an existing target, so the first save moves the temp file into
            // place instead.
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
            else File.Move(temp, FilePath);
        }

        private static PluginApproval Find(List<PluginApproval> all, PluginEntry entry)
        {
            return all.FirstOrDefault(a => Matches(a, entry));
        }

        /// <summary>By name, scope and folder.</summary>
        private static bool Matches(PluginApproval a, PluginEntry entry)
        {
            return string.Equals(a.Name, entry.Name, StringComparison.Ordinal)
                   && string.Equals(a.Scope, entry.Location.Scope, StringComparison.Ordinal)
                   && string.Equals(Normalize(a.Folder), Normalize(entry.Folder), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string folder)
        {
            // Through the same canonicalisation as the plug-in store, so a different
            // spelling of the folder adds no second entry.
            try { return Path.GetFullPath(PluginStore.CanonicalFolder(folder)).TrimEnd('\\', '/'); }
            catch (Exception) { return folder; }
        }
    }
}
