/*
 * Record grouping two library entries, changed paths, deleted and copied flags, a note and an
 * entry list.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Copied is false when callers omit it; Entries is a mutable List, while ChangedPaths is
    /// read-only.
    /// </summary>
    internal sealed record ConnectionEditPlan(
        ConnectionLibraryEntry Before,
        ConnectionLibraryEntry After,
        IReadOnlyList<string> ChangedPaths,
        bool Deleted,
        string Note,
        List<ConnectionLibraryEntry> Entries,
        bool Copied = false);
}
