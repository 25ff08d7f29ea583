using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// What the shared_library tool returns: a status header plus a list of
/// rows (the team's plugins or the shared tool catalog).
///
/// The same shape serves every action - a "pull" sets State and Copy
/// per row; "who" sets People and keeps Rows null.
/// </summary>
public sealed class SharedLibraryResultDto
{
    /// <summary>
    /// Defaults to empty rather than null so the field always serializes as a string.
    /// </summary>
    public string Action { get; set; } = string.Empty;
    public bool Sharing { get; set; }
    /// <summary>Human hints about the overall state ("run pull", "sync to compare").</summary>
    public List<string>? Notes { get; set; }
    public SharedLibraryStatusDto? Status { get; set; }
    public List<SharedLibraryPersonDto>? People { get; set; }
    /// <summary>
    /// Null (not empty) when the action returns people instead of rows, as "who" does.
    /// </summary>
    public List<SharedLibraryRowDto>? Rows { get; set; }

    /// <summary>Rows that passed the filters (0 when none did).</summary>
    public int? Matched { get; set; }
    /// <summary>Entries examined to find the match.</summary>
    public int? Searched { get; set; }
    public SharedLibrarySyncDto? Sync { get; set; }
    /// <summary>The friendly direction message for the response wrapper to own.</summary>
    public string Message { get; set; } = string.Empty;
}

/// <summary>The share folder as seen from this machine.</summary>
public sealed class SharedLibraryStatusDto
{
    /// <summary>
    /// Null when no source produced a key; ProjectFolder is then also unset.
    /// </summary>
    public string? ProjectKey { get; set; }
    /// <summary>Which of the tried sources produced the key - the value
    /// is machine-specific, so seeing where it came from is what lets a
    /// remote caller diagnose "the same project on another machine"
    /// instead of guessing.</summary>
    public string? ProjectKeySource { get; set; }
    /// <summary>This project's folder under the share, when keyed.</summary>
    public string? ProjectFolder { get; set; }
    public string? Folder { get; set; }
    /// <summary>
    /// Reachable can be false while Folder is set: the path is known but could not be read from
    /// this machine.
    /// </summary>
    public bool Reachable { get; set; }
    /// <summary>From shared_library.json's mirror liveness record (newest
    /// per-project mirror line, this machine included).</summary>
    public DateTime? CopyUtc { get; set; }

    // Echoed from the folder's shared_library.json - the whole
    // agreement in one file, so a remote teammate verifies the handshake
    // (same folder?) without a second URI.
    public string? Account { get; set; }
    public string? DisplayName { get; set; }
    public string? Machine { get; set; }
    public bool AutoApproveOthers { get; set; }
    /// <summary>
    /// Authors whose entries may be approved without asking; null when the shared file lists none.
    /// </summary>
    public List<string>? TrustedAuthors { get; set; }
    /// <summary>The folder's approvals file (path or URI) - the one bit of
    /// the agreement that is local to this install rather than echoed from
    /// the shared file.</summary>
    public string? Approvals { get; set; }
    /// <summary>
    /// Keyed map taken from the shared file; null when the file gave none.
    /// </summary>
    public Dictionary<string, string>? Folders { get; set; }
    /// <summary>The open Tekla model's name (Tekla.Structures.Model.Model.GetInfo().ModelName)
    /// when Tekla is running and a model is open; null otherwise. Read here
    /// on every share_status response purely for the calling client/LLM to
    /// confirm which model the MCP is currently pointed at - a shared_library
    /// concept in no other sense (ProjectKey stays keyed off the folder
    /// tree, unrelated to which Tekla model happens to be open).</summary>
    public string? Model { get; set; }
}

/// <summary>A teammate's machine as recorded in the share folder.
/// Someone else's account is opaque (a hash), so only Account is
/// guaranteed.</summary>
public sealed class SharedLibraryPersonDto
{
    public string Account { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    /// <summary>
    /// Nullable so it can be left unset on teammates' entries rather than written as false.
    /// </summary>
    public bool? You { get; set; }
    public List<string>? Machines { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    /// <summary>
    /// Per-person counts of what this person has in the share; zero when none.
    /// </summary>
    public int Plugins { get; set; }
    public int Catalog { get; set; }
    public int SavedTools { get; set; }
    public int Connections { get; set; }
}

/// <summary>One team entry: a plugin or a shared tool, with provenance.</summary>
public sealed class SharedLibraryRowDto
{
    /// <summary>
    /// Kind separates plugins from tools; Type is only meaningful for tools.
    /// </summary>
    public string Kind { get; set; } = string.Empty;
    /// <summary>Tools only: "saved" = a private saved tool (ours or a
    /// peer's, discovered from a folder's <c>store/</c> manifest - Pulled
    /// tells them apart), "query" = a Tekla query (catalog or a peer's).</summary>
    public string? Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Title { get; set; }
    /// <summary>The posted description: one line: purpose, when-to-use, examples.
    /// Lets the teammate's AI decide WHETHER to pull before pulling anything.</summary>
    public string? Description { get; set; }
    public string Scope { get; set; } = string.Empty;
    public string? Owner { get; set; }
    public string? OwnerName { get; set; }
    /// <summary>
    /// Null when the entry carries no revision number.
    /// </summary>
    public int? Revision { get; set; }
    /// <summary>Set for plugins (an interface name); null for tools.</summary>
    public string? AuthorCheck { get; set; }
    /// <summary>
    /// Kept off the serialized output, so a row's error text never reaches the caller; it stays for
    /// server-side use only.
    /// </summary>
    [JsonIgnore]
    public string? Error { get; set; }

    // Populated by pull (direction "item").
    /// <summary>"current", "pulled", "refreshed", "duplicate", "mine",
    /// "blocked", "canceled", "failed", or the transient "available" while
    /// previewing what a pull would copy - see Use for whether the copy
    /// itself is still pending a person's decision.</summary>
    public string? State { get; set; }
    /// <summary>Whether this item was actually put into the project
    /// folder - false while "blocked" waiting on a person's approval,
    /// or when it turned out not to apply here at all.</summary>
    public string? Use { get; set; }
    /// <summary>Where the copy went (project folder or private folder).</summary>
    public string? Copy { get; set; }
}
