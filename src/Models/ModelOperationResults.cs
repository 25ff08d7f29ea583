/*
 * Data shapes for running a script and reporting on it. ScriptHostRequest carries the script text
 * with its write, commit, timeout and output-limit options, and ScriptHostResult holds what a run
 * produced. ScriptRunResultDto is the outward reply, carrying violations, diagnostics, output, a
 * result value, an exception and a change summary in ScriptRecordDto. Most optional reply members
 * use System.Text.Json's WhenWritingNull, so a value left unset is dropped from the JSON instead
 * of being written as null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Positional record for one reported rule violation: the symbol it concerns, where it sits
    /// (Line, Column), a message and a flag named AllowedWithWrites.
    /// </summary>
    public sealed record ScriptViolationDto(string Rule, string Symbol, int Line, int Column, bool AllowedWithWrites, string Message);

    /// <summary>
    /// The three trailing parameters default to null and, through the property-targeted attribute,
    /// are omitted from the JSON when null; Type and Message carry no such attribute.
    /// </summary>
    public sealed record ScriptExceptionDto(
        string Type,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Line = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string ThrownIn = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string> ScriptStack = null);

    /// <summary>
    /// The non-nullable members (Success, Message, Mode, the flags, length, hash, Compiled,
    /// Warnings) have no ignore condition and are written on every reply. The rest are nullable and
    /// disappear when unset, so a reply that fails early stays small.
    /// </summary>
    public sealed class ScriptRunResultDto
    {
        public bool Success { get; set; }
        /// <summary>
        /// Starts as an empty string, so the message serializes as "" unless something explicitly
        /// assigns null.
        /// </summary>
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "run" when no other mode is assigned.
        /// </summary>
        public string Mode { get; set; } = "run";
        public bool AllowWrites { get; set; }
        public bool Commit { get; set; }
        public int ScriptLength { get; set; }
        /// <summary>
        /// Starts empty rather than null, so the field is written even before any hash is set.
        /// </summary>
        public string ScriptSha256 { get; set; } = string.Empty;
        public bool Compiled { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<ScriptDiagnosticDto> Diagnostics { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<ScriptViolationDto> Violations { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string> ReadOnlyGuards { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Output { get; set; }
        /// <summary>
        /// A nullable bool lets the flag vanish from the JSON when unset instead of being written
        /// as false; the other bool? members below work the same way.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? OutputTruncated { get; set; }
        /// <summary>
        /// When it holds a value, the JsonElement is embedded as raw JSON (an object, array or
        /// number), not as a quoted string; null omits the field.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public System.Text.Json.JsonElement? Result { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string ResultSource { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string ResultType { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string ResultText { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? ResultTruncated { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string ResultError { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ScriptExceptionDto Exception { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? TimedOut { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Killed { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Committed { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string WorkPlane { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string CompiledAgainst { get; set; }
        /// <summary>
        /// Millisecond timings keyed by name; null drops the whole map from the reply.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, long> TimingsMs { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? HostExitCode { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string HostDiagnostics { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string TempFolder { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string AuditFile { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Offline { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public SavedToolRunInfoDto SavedTool { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ScriptRecordDto Record { get; set; }
        /// <summary>
        /// A plain JsonIgnore with no condition keeps this list out of every serialized reply
        /// whatever it holds, so only in-process code can read it.
        /// </summary>
        [JsonIgnore] public List<ScriptViolationDto> WriteCalls { get; set; }
        /// <summary>
        /// Initialized empty and never conditionally ignored, so the reply always has a warnings
        /// array, even when it is empty.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// Summary of the objects a run created, modified and deleted, with optional GUID lists and
    /// per-type counts.
    /// </summary>
    public sealed class ScriptRecordDto
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Id { get; set; }
        public bool Recorded { get; set; }
        public bool Undoable { get; set; }
        public int Created { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string> CreatedGuids { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, int> CreatedByType { get; set; }
        public int Modified { get; set; }
        public int ModifiedRestorable { get; set; }
        public int Deleted { get; set; }
        /// <summary>
        /// WhenWritingDefault omits this count when it is 0. Created, Modified and Deleted have no
        /// condition, so they are written even at 0.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int CreatedThenDeleted { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string> NotUndoable { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string> NotRecorded { get; set; }
        public string Note { get; set; } = string.Empty;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Events { get; set; }
    }

    /// <summary>
    /// Run options for a script: the text, write and commit switches, a timeout in seconds, an
    /// output character limit, a parent process id, JSON arguments and a launch token.
    /// </summary>
    public sealed class ScriptHostRequest
    {
        public string Script { get; set; } = string.Empty;
        public bool AllowWrites { get; set; }
        public bool Commit { get; set; }
        public string CommitMessage { get; set; }
        public int TimeoutSeconds { get; set; }
        public int MaxOutputChars { get; set; }
        public int ParentProcessId { get; set; }
        public string ArgumentsJson { get; set; }
        public string PreviewAssemblyPath { get; set; }
        public string PreviewTypeName { get; set; }
        public bool RecordWrites { get; set; }
        /// <summary>
        /// ResultPath and OutputPath default to empty strings rather than null.
        /// </summary>
        public string ResultPath { get; set; } = string.Empty;
        public string OutputPath { get; set; } = string.Empty;
        public string LaunchToken { get; set; }
    }

    public sealed class ScriptHostResult
    {
        /// <summary>
        /// A fresh instance reports "start" until the phase is reassigned.
        /// </summary>
        public string Phase { get; set; } = "start";
        public bool Compiled { get; set; }
        public List<ScriptDiagnosticDto> Diagnostics { get; set; }
        public List<ScriptViolationDto> Violations { get; set; }
        public string Output { get; set; }
        public bool OutputTruncated { get; set; }
        public string ResultJson { get; set; }
        public string ResultSource { get; set; }
        public string ResultType { get; set; }
        public string ResultText { get; set; }
        public bool ResultTruncated { get; set; }
        public string ResultError { get; set; }
        public ScriptExceptionDto Exception { get; set; }
        public bool ScriptStarted { get; set; }
        public bool TimedOut { get; set; }
        /// <summary>
        /// Nullable, giving three states (unset, true, false), unlike the plain bools around it.
        /// </summary>
        public bool? Committed { get; set; }
        public string CommitError { get; set; }
        public string WorkPlane { get; set; }
        public string CompiledAgainst { get; set; }
        public bool Offline { get; set; }
        /// <summary>
        /// Initialized empty, unlike the reply's nullable TimingsMs, so entries can be added
        /// without a null check.
        /// </summary>
        public Dictionary<string, long> TimingsMs { get; set; } = new Dictionary<string, long>();
        public string Error { get; set; }
        /// <summary>
        /// Holds the services-layer change record type, not ScriptRecordDto.
        /// </summary>
        public TeklaMcpServer.Services.ScriptChangeRecord Record { get; set; }
        /// <summary>
        /// Starts as an empty list, so warnings can be appended directly.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
