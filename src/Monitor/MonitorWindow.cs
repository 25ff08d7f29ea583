/*
 * Holds one project's state in init-only properties and turns it into display text. The *Text
 * properties show "unreadable" whenever the matching problem string is set, whatever the count
 * holds. Local counts come first, with shared ones appended as "+N shared". ProjectFile records
 * each file under the project with its area, path, size and modification time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// One project the monitor knows about: a model data folder or just a
    /// design-memory folder.
    /// </summary>
    internal sealed class ProjectRow
    {
        public string Key { get; init; } = string.Empty;

        public string Name { get; init; } = string.Empty;

        public string ProjectFolder { get; init; } = string.Empty;

        public string MemoryFolder { get; init; } = string.Empty;

        public string ModelDataFolder { get; init; }

        public string ModelPath { get; init; }

        public List<string> OpenIn { get; init; } = new();

        /// <summary>
        /// True only when OpenIn holds at least one entry.
        /// </summary>
        public bool OpenNow => OpenIn.Count > 0;

        public bool HasProjectFolder { get; init; }

        public bool HasMemoryFolder { get; init; }

        public int? Notes { get; init; }

        public string NotesProblem { get; init; }

        /// <summary>
        /// A null Notes with no problem gives empty text rather than "0".
        /// </summary>
        public string NotesText => NotesProblem is null ? Notes?.ToString(CultureInfo.InvariantCulture) ?? string.Empty : "unreadable";

        public bool HasProfile { get; init; }

        public string ProfileLearnedUtc { get; init; }

        public int? ProfileParts { get; init; }

        public string ProfileProblem { get; init; }

        /// <summary>The learned design profile file.</summary>
        public string ProfilePath => Path.Combine(MemoryFolder, "design-profile.json");

        /// <summary>
        /// With no problem and no profile this is empty; otherwise it is the learned time, with ",
        /// 40 parts" appended only when ProfileParts is set.
        /// </summary>
        public string ProfileText => ProfileProblem is null
            ? (HasProfile ? MemoryCatalog.LearnedTime(ProfileLearnedUtc) + (ProfileParts is int p
                ? ", " + p.ToString(CultureInfo.InvariantCulture) + " parts" : string.Empty) : string.Empty)
            : "unreadable";

        public int? Connections { get; init; }

        public string ConnectionsProblem { get; init; }

        public bool HasStandards { get; init; }

        public string StandardsProblem { get; init; }

        public int Tools { get; init; }

        public int ToolsApproved { get; init; }

        public long TotalSize { get; init; }

        public DateTime LastChangedUtc { get; init; }

        public SharedProjectInfo SharedProject { get; init; }

        public string SharedSource { get; init; }

        public string SharedLabel => SharedProject is null ? string.Empty : SharedProject.Label;

        public int SharedConnections { get; init; }

        public bool SharedStandards { get; init; }

        public int SharedTools { get; init; }

        public int SharedToolsApproved { get; init; }

        public int SharedPlugins { get; init; }

        /// <summary>
        /// For example, Connections 5 with SharedConnections 3 gives "5 +3 shared". A null
        /// Connections gives just "+3 shared", because Combine drops the empty local side.
        /// </summary>
        public string ConnectionsText => Combine(ConnectionsProblem is null
            ? Connections?.ToString(CultureInfo.InvariantCulture) ?? string.Empty : "unreadable",
            SharedConnections == 0 ? string.Empty : "+" + SharedConnections.ToString(CultureInfo.InvariantCulture) + " shared");

        /// <summary>
        /// A local standards setting outranks a shared one, so "set (shared)" appears only when
        /// HasStandards is false.
        /// </summary>
        public string StandardsText => StandardsProblem is null
            ? (HasStandards ? "set" : SharedStandards ? "set (shared)" : "not set") : "unreadable";

        /// <summary>
        /// Tools 0 hides the local part even if ToolsApproved is nonzero. For example, 4 tools with
        /// 2 approved and 1 shared gives "4 (2 approved) +1 shared".
        /// </summary>
        public string ToolsText => Combine(Tools == 0 ? string.Empty
            : Tools.ToString(CultureInfo.InvariantCulture) + " (" + ToolsApproved.ToString(CultureInfo.InvariantCulture) + " approved)",
            SharedTools == 0 ? string.Empty : "+" + SharedTools.ToString(CultureInfo.InvariantCulture) + " shared");

        public List<ProjectFile> Files { get; init; } = new();

        /// <summary>
        /// Adds a single space only when both sides are non-empty, so the result never starts or
        /// ends with a space.
        /// </summary>
        private static string Combine(string local, string shared) =>
            local.Length == 0 ? shared : shared.Length == 0 ? local : local + " " + shared;
    }

    /// <summary>A file under a project folder; Area names the folder inside the project.</summary>
    internal sealed record ProjectFile(string Area, string Path, string Relative, long Size, DateTime ModifiedUtc);
}
