/*
 * Carries the results of connection plugin operations as plain property bags: one result object
 * whose optional members are filled by the action that builds it, plus nested shapes for the
 * compile outcome, plugin status, list rows, revision entries and test reports. Only the compile
 * shape holds logic. Its From mapping copies a PluginCompileResult and turns empty collections and
 * an empty compile target into null, so those members read as absent. The other shapes hold only
 * settable properties with defaults, and nothing in them checks values or ties one member to
 * another.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;

namespace TeklaMcpServer.Models
{
    /// <summary>The one answer every plugin tool gives.</summary>
    public sealed class ConnectionPluginResultDto
    {
        /// <summary>
        /// Success defaults to false, and Action and Message default to empty strings rather than
        /// null, so these three are always set even when every nullable member below is left
        /// unassigned.
        /// </summary>
        public bool Success { get; set; }
        public string Action { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;

        public string? Name { get; set; }
        public string? Scope { get; set; }
        public string? Folder { get; set; }
        public int? Revision { get; set; }
        public string? ContentHash { get; set; }
        public string? Approval { get; set; }
        public string? Owner { get; set; }
        public string? OwnerName { get; set; }
        public string? Author { get; set; }
        public string? AuthorCheck { get; set; }
        public string? State { get; set; }

        /// <summary>
        /// None of the members from here down has a default, so each stays null unless the building
        /// action assigns it.
        /// </summary>
        public PluginDefinition? Definition { get; set; }
        public string? Code { get; set; }
        public JsonElement? Picture { get; set; }
        public string? Dialog { get; set; }
        public List<int>? Revisions { get; set; }
        public List<ConnectionPluginRevisionDto>? RevisionList { get; set; }
        public Dictionary<string, string>? Diff { get; set; }
        public List<string>? SourceFiles { get; set; }
        public string? LastTest { get; set; }
        public ConnectionPluginTestReportDto? Test { get; set; }

        public ConnectionPluginKindsDto? Kinds { get; set; }
        public ConnectionPluginCatalogDto? Catalog { get; set; }
        public ConnectionPluginStatusDto? Status { get; set; }
        public ConnectionPluginCompileDto? Compile { get; set; }
        public List<ConnectionPluginRowDto>? Plugins { get; set; }

        public List<ConnectionPluginExampleDto>? Examples { get; set; }
        public ConnectionPreviewOutcome? Preview { get; set; }
        public ConnectionPluginCheckDto? Check { get; set; }
        public PluginInstallOutcome? Install { get; set; }
        public List<string>? Written { get; set; }
        public List<string>? Notes { get; set; }
        public List<string>? Warnings { get; set; }

        public string? WorkPlane { get; set; }
        public string? HostDiagnostics { get; set; }
        public string? AuditFile { get; set; }
        public Dictionary<string, long>? TimingsMs { get; set; }
    }

    /// <summary>Roslyn's verdict, plus where the DLL went.</summary>
    public sealed class ConnectionPluginCompileDto
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? CompiledAgainst { get; set; }
        public List<PluginDiagnosticDto>? Diagnostics { get; set; }
        public List<ScriptViolationDto>? Violations { get; set; }
        public List<string>? Writes { get; set; }
        public string? Dll { get; set; }
        public string? Body { get; set; }
        public string? ShimSignature { get; set; }
        public long Milliseconds { get; set; }

        /// <summary>
        /// Builds the transfer form field by field. CompiledAgainst, Diagnostics, Violations and
        /// Writes become null when empty, so an empty string or list looks the same to a reader as
        /// a missing one; DllPath, BodyPath, ShimSignature and Milliseconds pass through unchanged.
        /// </summary>
        public static ConnectionPluginCompileDto From(PluginCompileResult result)
        {
            return new ConnectionPluginCompileDto
            {
                Success = result.Success,
                Message = result.Message,
                CompiledAgainst = result.CompiledAgainst.Length == 0 ? null : result.CompiledAgainst,
                Diagnostics = result.Diagnostics.Count == 0 ? null : result.Diagnostics,
                Violations = result.Violations.Count == 0 ? null : result.Violations,
                Writes = result.Writes.Count == 0 ? null : result.Writes.Select(w => $"{w.Symbol} (line {w.Line})").Distinct().Take(20).ToList(),
                Dll = result.DllPath,
                Body = result.BodyPath,
                ShimSignature = result.ShimSignature,
                Milliseconds = result.Milliseconds,
            };
        }
    }

    /// <summary>Approval, build and install state of one plugin.</summary>
    public sealed class ConnectionPluginStatusDto
    {
        /// <summary>
        /// Approval is the only member that starts non-null. The members Built and Installed are
        /// plain bools defaulting to false, while InstalledIsCurrent, TeklaRestartNeeded, HotReload
        /// and ShimCurrent are nullable, so an unset value (null) stays distinct from a definite
        /// false.
        /// </summary>
        public string Approval { get; set; } = string.Empty;
        public int? ApprovedRevision { get; set; }
        public string? ApprovedBy { get; set; }
        public DateTime? ApprovedUtc { get; set; }
        public string? BuiltDll { get; set; }
        public bool Built { get; set; }
        public bool Installed { get; set; }
        public string? InstalledDll { get; set; }
        public int? InstalledRevision { get; set; }
        public string? InstalledHash { get; set; }
        public bool? InstalledIsCurrent { get; set; }
        public DateTime? InstalledUtc { get; set; }
        public bool? TeklaRestartNeeded { get; set; }
        public bool? HotReload { get; set; }
        public bool? ShimCurrent { get; set; }
        /// <summary>The plugin body currently loaded, or null when none is known.</summary>
        public string? LiveBody { get; set; }
        public int? LiveBodyRevision { get; set; }
        public string? InstallFolder { get; set; }
        public string? BitmapsFolder { get; set; }
        public List<string>? Conflicts { get; set; }
    }

    /// <summary>
    /// Only Scope and Name start non-null and Built defaults to false; every other member, Error
    /// included, is null unless assigned.
    /// </summary>
    public sealed class ConnectionPluginRowDto
    {
        public string Scope { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Title { get; set; }
        public string? Kind { get; set; }
        public int? Revision { get; set; }
        public string? Approval { get; set; }
        public string? Owner { get; set; }
        public string? OwnerName { get; set; }
        public string? AuthorCheck { get; set; }
        public string? State { get; set; }
        public bool Built { get; set; }
        public string? LastTest { get; set; }
        public string? CatalogNeeds { get; set; }
        public string? Installed { get; set; }
        public string? ShadowedBy { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Revision and Current are value types, so every entry carries a number and a flag (0 and
    /// false unless set), while the date, title and change text may be null.
    /// </summary>
    public sealed class ConnectionPluginRevisionDto
    {
        public int Revision { get; set; }
        public bool Current { get; set; }
        public DateTime? UpdatedUtc { get; set; }
        public string? Title { get; set; }
        public string? CodeChange { get; set; }
    }

    /// <summary>
    /// Cases, Run, Passed and Failed are independent counters, and nothing here checks Passed plus
    /// Failed against Run, or Run against Cases. Results starts as an empty list rather than null,
    /// and FinishedUtc is nullable while StartedUtc is not.
    /// </summary>
    public sealed class ConnectionPluginTestReportDto
    {
        public string Name { get; set; } = string.Empty;
        public string Scope { get; set; } = string.Empty;
        public int Revision { get; set; }
        public string ContentHash { get; set; } = string.Empty;
        public DateTime StartedUtc { get; set; }
        public DateTime? FinishedUtc { get; set; }
        public bool Complete { get; set; }
        public int Cases { get; set; }
        public int Run { get; set; }
        public int Passed { get; set; }
        public int Failed { get; set; }
        public List<ConnectionPluginTestCaseDto> Results { get; set; } = new();
        public string? ReportFile { get; set; }
    }
}
