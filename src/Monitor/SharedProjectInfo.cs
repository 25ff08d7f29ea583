using System;
using System.Collections.Generic;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Monitor
{
    /// <summary>An attached project as the manage window shows it.</summary>
    internal sealed record SharedProjectInfo(string Key, string ProjectName, IReadOnlyList<string> ModelNames,
        string Folder, string ReadFolder, bool Offline, string CreatedByName, DateTime? UpdatedUtc)
    {
        /// <summary>The name asked when opening or refreshing one.</summary>
        public string Label => "shared project " + Key;
    }
}
