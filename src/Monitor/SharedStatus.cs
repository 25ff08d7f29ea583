using System;
using System.Collections.Generic;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Monitor
{
    /// <summary>What the sharing window shows: the copy, and the settings.</summary>
    internal sealed record SharedStatus(bool Enabled, string Folder, bool Reachable,
        DateTime? CopyUtc, string OfflineNote, string YouAccount, string YouName,
        bool AutoApproveOthers, IReadOnlyList<string> TrustedAuthors, bool Projects,
        int MirrorSeconds, string Problem, string ConfigFile);
}
