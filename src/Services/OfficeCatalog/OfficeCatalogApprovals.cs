using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services.OfficeCatalog;

/// <summary>
/// Which office catalog entries are approved to be inserted into a model. Stored in
/// office-catalog-approvals.json under the server home folder. Approve removes any approval for
/// that kind+name+scope in the folder first, whatever its content hash, so re-approving an edited
/// file replaces the stored record rather than stacking duplicates.
/// </summary>
public static class OfficeCatalogApprovals
{
    /// <summary>
    /// The name is shared by every process of this user session, so two servers or the monitor
    /// never write the list at once.
    /// </summary>
    private const string MutexName = @"Local\TeklaMcpServerOfficeCatalogApprovals";
    /// <summary>
    /// Serializes callers in this process before they touch the named mutex, which tracks ownership
    /// per thread.
    /// </summary>
    private static readonly object Sync = new object();

    /// <summary>File path of the approvals list (in the server home folder).</summary>
    public static string FilePath => Path.Combine(TeklaMcpServer.Config.ServerPaths.Home, "office-catalog-approvals.json");

    /// <summary>
    /// The approval state of an office entry under the current approval policy. requireApproval off or
    /// not an office entry: NotNeeded. A file that did not read: Pending. Otherwise: Approved when a live
    /// approval matches the entry and its ContentHash is still the entry's; a trusted writer's entry
    /// whose content was not refused is auto-approved here; Changed when there is a live approval but
    /// the ContentHash differs; Pending otherwise.
    /// </summary>
    public static OfficeCatalogApprovalState State(OfficeCatalogEntry entry, bool requireApproval)
    {
        if (!requireApproval || entry.Scope != "office")
        {
            return OfficeCatalogApprovalState.NotNeeded;
        }
        if (entry.File == null)
        {
            return OfficeCatalogApprovalState.Pending;
        }
        var approval = Find(Load(), entry);
        if (approval != null && !approval.Revoked && SameContent(approval, entry))
        {
            return OfficeCatalogApprovalState.Approved;
        }

        // A refused content tag is never auto-approved again; otherwise a trusted writer's entry is
        // recorded now and read back.
        var refused = approval != null && approval.Revoked && SameContent(approval, entry);
        // Without the refused check, a revoked record kept for a trusted writer would be
        // overwritten here and the refusal lost.
        if (!refused && AutoFor(entry))
        {
            // This writes to the list from inside a read; a write that fails leaves the entry as
            // Pending or Changed.
            AutoApprove(new[] { entry });
            // Read back instead of trusting the returned records, because another process may have
            // changed the list in between.
            var recorded = Find(Load(), entry);
            if (recorded != null && !recorded.Revoked && SameContent(recorded, entry))
            {
                return OfficeCatalogApprovalState.Approved;
            }
        }
        // A live approval whose hash no longer matches means the file was edited after approval.
        return approval != null && !approval.Revoked
            ? OfficeCatalogApprovalState.Changed
            : OfficeCatalogApprovalState.Pending;
    }

    /// <summary>
    /// Record an automatic approval of the entries' current content. One read, one write, one locked
    /// section for all the entries; an entry already approved with the same content, or one that did
    /// not read, is skipped.
    /// </summary>
    /// <param name="entries">The office entries to approve</param>
    /// <returns>The written records, or null when none was made</returns>
    public static List<OfficeCatalogApproval>? AutoApprove(IReadOnlyList<OfficeCatalogEntry> entries)
    {
        return AutoApprove(entries, allow: null);
    }

    /// <summary>
    /// AutoApprove with one more condition per entry: allow can veto an entry.
    /// </summary>
    /// <param name="entries">The office entries to approve</param>
    /// <param name="allow">Extra condition per entry, null for none</param>
    /// <returns>The written records, or null when none was made</returns>
    private static List<OfficeCatalogApproval>? AutoApprove(
        IReadOnlyList<OfficeCatalogEntry> entries, Func<OfficeCatalogEntry, bool>? allow)
    {
        // Best-effort: a list that cannot be written leaves the entries as they were.
        try
        {
            return Exclusive(() =>
            {
                var all = LoadForWrite();
                var recorded = new List<OfficeCatalogApproval>();
                foreach (var entry in entries.Where(e => e.File != null && e.Scope == "office"))
                {
                    var existing = Find(all, entry);
                    // A refused record with the same hash is skipped here too, so a revocation is
                    // never replaced by an automatic approval.
                    if (existing is null || !SameContent(existing, entry))
                    {
                        if (allow is null || allow(entry))
                        {
                            // Removes every record for this kind, name, scope and folder,
                            // including one with an older hash, so at most one record is left.
                            all.RemoveAll(a => Matches(a, entry));
                            var record = NewApproval(
                                entry, ApprovalPolicy.AutoApprovedBy, auto: true);
                            all.Add(record);
                            recorded.Add(record);
                        }
                    }
                }
                // Nothing is written when nothing changed, which keeps the file's timestamp and
                // avoids needless replace calls.
                if (recorded.Count > 0)
                {
                    Save(all);
                }
                return recorded.Count > 0 ? recorded : null;
            });
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Record auto-approvals for the entries whose writer is trusted, when the call asked for approval
    /// (requireApproval) and the approval policy for the office catalog is auto.
    /// </summary>
    public static void AutoApproveIfOn(
        IReadOnlyList<OfficeCatalogEntry> entries, bool requireApproval)
    {
        if (requireApproval
            && TeklaMcpServer.Config.ApprovalPolicy.IsAuto(ApprovalArea.OfficeCatalog)
            && entries.Count > 0)
        {
            // AutoFor acts as the veto, so only entries by trusted writers are recorded.
            AutoApprove(entries, AutoFor);
        }
    }

    /// <summary>
    /// Per-writer trust for the auto-approval: a file that read, whose author the approval policy
    /// trusts for the office catalog given the attestation check.
    /// </summary>
    /// <param name="entry">The entry to consider</param>
    /// <returns>Whether this entry may be auto-approved</returns>
    internal static bool AutoFor(OfficeCatalogEntry entry)
    {
        return entry.File != null
            && TeklaMcpServer.Config.ApprovalPolicy
                .IsAutoFor(ApprovalArea.OfficeCatalog, entry.File.Author, CheckOf(entry));
    }

    /// <summary>
    /// The entry folder's attestation check: Unknown for an offline folder or a file that did not
    /// read, the author verification of the folder's entry.json otherwise.
    /// </summary>
    /// <param name="entry">The entry to check</param>
    /// <returns>The check result</returns>
    public static TeklaMcpServer.Services.Sharing.AuthorCheckResult CheckOf(OfficeCatalogEntry entry)
    {
        // An offline folder is not verified at all, so a trusted-writer rule that needs a verified
        // attestation will not approve it.
        return entry.File != null && !entry.Location.Offline
            ? TeklaMcpServer.Services.Sharing.AuthorCheck.Verify(
                System.IO.Path.Combine(entry.Folder, "entry.json"), entry.File.Author)
            : TeklaMcpServer.Services.Sharing.AuthorCheckResult.Unknown;
    }

    private static OfficeCatalogApproval NewApproval(OfficeCatalogEntry entry, string approvedBy, bool auto)
    {
        return new OfficeCatalogApproval
        {
            Scope = entry.Scope,
            Kind = entry.Kind,
            Name = entry.Name,
            Folder = Normalize(entry.ApprovalFolder),
            ContentHash = entry.ContentHash,
            Revision = entry.File?.Revision ?? 0,
            ApprovedUtc = DateTime.UtcNow,
            ApprovedBy = approvedBy,
            Auto = auto,
            Owner = OfficeCatalogStore.OwnerOf(entry).Item1,
            Author = entry.File?.Author, // the declared identity, shown on approve/list
            AuthorCheck = AuthorCheck.Word(CheckOf(entry)),
        };
    }

    /// <summary>True when the approval still names exactly this content (the content hash).</summary>
    private static bool SameContent(OfficeCatalogApproval approval, OfficeCatalogEntry entry)
    {
        // The comparison ignores case, so the same hash written in upper or lower case hex still
        // counts as a match.
        return string.Equals(approval.ContentHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Text for an entry's approval state, as a model step, list or preview shows it. An auto-made
    /// approval says so.
    /// </summary>
    public static string Describe(OfficeCatalogEntry entry, bool requireApproval)
    {
        var state = State(entry, requireApproval);
        // Get reads the list a second time, so the auto flag comes from the record as it stands
        // right after State.
        return state == OfficeCatalogApprovalState.Approved && Get(entry) is { Auto: true }
            ? "approved (auto)"
            : Text(state);
    }

    /// <summary>Text for an approval state, as a model step or a list shows it.</summary>
    public static string Text(OfficeCatalogApprovalState state)
    {
        return state switch
        {
            OfficeCatalogApprovalState.Approved => "approved",
            OfficeCatalogApprovalState.Changed => "changed (not approved)",
            OfficeCatalogApprovalState.Pending => "pending",
            _ => "not needed",
        };
    }

    /// <summary>
    /// True when this office entry may be inserted into a model under the approval policy: the file
    /// must read and its state must be NotNeeded or Approved.
    /// </summary>
    public static bool Usable(OfficeCatalogEntry entry, bool requireApproval)
    {
        // The File check comes first because State returns NotNeeded for an unread file when
        // approval is off, and that file must still not be used.
        return entry.File != null
            && State(entry, requireApproval) is OfficeCatalogApprovalState.NotNeeded
                or OfficeCatalogApprovalState.Approved;
    }

    /// <summary>The live approval for this office entry, or null.</summary>
    public static OfficeCatalogApproval? Get(OfficeCatalogEntry entry)
    {
        var approval = Find(Load(), entry);
        return approval is null || approval.Revoked ? null : approval;
    }

    /// <summary>True when this entry's current ContentHash is the one behind the stored revocation.</summary>
    public static bool IsRevoked(OfficeCatalogEntry entry)
    {
        var approval = Find(Load(), entry);
        return approval != null && approval.Revoked && SameContent(approval, entry);
    }

    /// <summary>
    /// Approve this office entry's current file content, replacing any earlier approval of the same
    /// name, kind and scope under the same folder. Throws when the entry's file could not be read.
    /// </summary>
    public static OfficeCatalogApproval Approve(OfficeCatalogEntry entry)
    {
        if (entry.File is null)
        {
            throw new InvalidOperationException(
                entry.Folder + " could not be read (" + entry.LoadError + "); it cannot be approved.");
        }
        return Exclusive(() =>
        {
            var all = LoadForWrite();
            all.RemoveAll(a => Matches(a, entry));
            var approval = NewApproval(entry, Environment.UserDomainName + "\\" + Environment.UserName, auto: false);
            all.Add(approval);
            Save(all);
            return approval;
        });
    }

    /// <summary>
    /// Revoke the approval of this office entry. With keepRevoked, an entry that would otherwise be
    /// auto-approved keeps a revoked record so it is not auto-approved again. True only when a live
    /// approval actually went away.
    /// </summary>
    public static bool Revoke(OfficeCatalogEntry entry, bool keepRevoked = false)
    {
        return Exclusive(() =>
        {
            // Only a tombstone can be saved over a list that did not read; without one, nothing is
            // found and nothing is saved.
            var all = keepRevoked ? LoadForWrite() : Load();
            var existing = Find(all, entry);
            // True only for a live approval; removing one that was already revoked does not count
            // as a change.
            var changed = existing != null && !existing.Revoked;
            all.RemoveAll(a => Matches(a, entry));
            // A tombstone is kept only where auto-approval would otherwise bring the entry back
            // straight away.
            var keepTombstone = keepRevoked && entry.File != null
                && entry.Scope == "office" && AutoFor(entry);
            if (keepTombstone)
            {
                var record = NewApproval(
                    entry, Environment.UserDomainName + "\\" + Environment.UserName, auto: false);
                // The revoked record holds the current hash, so the refusal stops applying once
                // the content changes.
                record.Revoked = true;
                all.Add(record);
            }
            // If there was no record and no tombstone is added, the file is left as it is.
            if (existing != null || keepTombstone)
            {
                Save(all);
            }
            return changed;
        });
    }

    // ---- file I/O ---------------------------------------------------------

    /// <summary>Read the approvals list (empty when the file is missing or unreadable).</summary>
    public static List<OfficeCatalogApproval> Load()
    {
        try
        {
            return LoadForWrite();
        }
        catch (Exception)
        {
            // A corrupt file counts as an empty list, so every office entry goes back to Pending
            // until the file is written again.
            return new List<OfficeCatalogApproval>(); // unreadable list: nothing approved
        }
    }

    /// <summary>
    /// Read the approvals list for a read/modify/write section: empty when the file is missing, but a
    /// file that cannot be read or parsed throws, so it is never overwritten.
    /// </summary>
    private static List<OfficeCatalogApproval> LoadForWrite()
    {
        if (!System.IO.File.Exists(FilePath))
        {
            return new List<OfficeCatalogApproval>();
        }
        try
        {
            return System.Text.Json.JsonSerializer
                .Deserialize<List<OfficeCatalogApproval>>(
                    System.IO.File.ReadAllText(FilePath), OfficeCatalogJson.Options)
                ?? new List<OfficeCatalogApproval>();
        }
        catch (Exception e)
        {
            throw new IOException(
                "The office catalog approvals file " + FilePath + " could not be read (" + e.Message
                + "); nothing was changed. Try again, or repair or remove the file.", e);
        }
    }

    /// <summary>Run one read/modify/write section, locked within the process and across processes.</summary>
    /// <typeparam name="T">The section's result type</typeparam>
    /// <param name="action">The section</param>
    /// <returns>The section's result</returns>
    private static T Exclusive<T>(Func<T> action)
    {
        lock (Sync)
        {
            using var mutex = new System.Threading.Mutex(initiallyOwned: false, MutexName);
            var owned = false;
            try
            {
                try
                {
                    // The wait is 10 seconds; after that the caller gets a TimeoutException rather
                    // than waiting forever.
                    owned = mutex.WaitOne(TimeSpan.FromSeconds(10));
                }
                catch (System.Threading.AbandonedMutexException)
                {
                    // An abandoned mutex is still acquired, so the section runs even though the
                    // list may have been left halfway through a write.
                    owned = true; // prior owner died while holding it
                }
                if (!owned)
                {
                    throw new TimeoutException(
                        "The office catalog approvals file is busy (another server or the "
                        + "monitor is changing it); try again.");
                }
                return action();
            }
            finally
            {
                // ReleaseMutex throws if the thread does not own the mutex, so it is called only
                // after a successful wait.
                if (owned)
                {
                    mutex.ReleaseMutex();
                }
            }
        }
    }

    /// <summary>Atomic save: same-directory temp file, then move/replace.</summary>
    private static void Save(List<OfficeCatalogApproval> all)
    {
        Directory.CreateDirectory(ServerPaths.Home);
        // The process id plus a random suffix keeps temp files from different writers apart, for
        // example office-catalog-approvals.json.1234.ab12cd34.tmp.
        var tmp = FilePath + "." + System.Diagnostics.Process.GetCurrentProcess().Id + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(all, OfficeCatalogJson.Options),
            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        if (File.Exists(FilePath))
        {
            // File.Replace swaps the file in a single step, so a reader never sees a half-written
            // list.
            File.Replace(tmp, FilePath, null);
        }
        else
        {
            File.Move(tmp, FilePath);
        }
    }

    /// <summary>Find the approval matching this entry: kind+name+scope+folder.</summary>
    private static OfficeCatalogApproval? Find(List<OfficeCatalogApproval> all, OfficeCatalogEntry entry)
    {
        return all.FirstOrDefault(a => Matches(a, entry));
    }

    /// <summary>Match kind+name+scope+folder (folder normalized, case-insensitive).</summary>
    private static bool Matches(OfficeCatalogApproval a, OfficeCatalogEntry entry)
    {
        return string.Equals(a.Name, entry.Name, StringComparison.Ordinal)
            && string.Equals(a.Kind, entry.Kind, StringComparison.Ordinal)
            && string.Equals(a.Scope, entry.Scope, StringComparison.Ordinal)
            && string.Equals(Normalize(a.Folder), Normalize(entry.ApprovalFolder), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Normalize the folder for stable comparison: full path, no trailing slash.</summary>
    private static string Normalize(string folder)
    {
        try
        {
            // GetFullPath resolves relative paths and dot segments, so C:\a\..\b\ and C:\b count
            // as the same folder.
            return Path.GetFullPath(folder).TrimEnd('\\', '/');
        }
        catch (Exception)
        {
            // A path that cannot be resolved is compared as it was given.
            return folder;
        }
    }
}
