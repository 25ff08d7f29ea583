/*
 * Runs the joint code of a connection or component plug-in that is not yet approved or installed
 * against the open model, as a preview. Preview checks the inputs according to the plug-in's kind
 * and types any override values. It then compiles through CompilePreview into a scratch folder and
 * stops there on dryRun or a failed compile. Otherwise it demands confirmation, writes an audit
 * record before anything runs, executes the compiled assembly in a separate script host via
 * RunHost under the gate, and writes a final audit record with the outcome. The scratch folder is
 * deleted once it is no longer needed, including when the run is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;

namespace TeklaMcpServer.Tools
{
    public sealed partial class ConnectionPluginTools
    {
        #region preview

        private ImageToolResult Preview(PluginEntry entry, string primary, IReadOnlyList<string> secondaries, JsonElement? inputs,
            JsonElement? values, bool cleanup, bool dryRun, bool confirm, CancellationToken cancellationToken)
        {
            // The definition must be readable and pass the own-or-approved check before any input
            // is looked at.
            PluginDefinition definition = Readable(entry);
            RequireOwnOrApproved(entry, definition, "preview");
            // A dryRun never executes anything, so the scripts requirement applies only to real
            // runs.
            if (!dryRun)
                RequireScripts("preview");

            var input = new ConnectionPreviewInput { PluginName = definition.Name, Kind = definition.Kind, Cleanup = cleanup };
            string members;
            // Any kind other than "component" takes the connection path, with a primary and
            // secondaries.
            if (definition.Kind == "component")
            {
                if (primary != null || secondaries != null)
                    throw new ArgumentException(definition.Name + " is a component: give inputs (one per input, in pick order), not primary and secondaries.");
                input.Picks = PickInput.Parse(definition, inputs);
                // Builds the members text used in the prompt and the log. Each pick shows its
                // GUID, else its point with one decimal place, else its point count. For example,
                // a point at (1200, 0, 350.24) shows as "point (1200, 0, 350.2)".
                members = string.Join(", ", input.Picks.Select(p => p.Guid ?? (p.Point != null
                    ? string.Format("point ({0:0.#}, {1:0.#}, {2:0.#})", p.Point.X, p.Point.Y, p.Point.Z)
                    : p.Points?.Count + " points")));
            }
            else
            {
                // Inputs are rejected for connections so that the two calling styles are never
                // mixed.
                if (Given(inputs))
                    throw new ArgumentException(definition.Name + " is a connection: give primary and secondaries, not inputs.");
                input.Primary = ModelEditValidation.RequireIdentifier(primary, nameof(primary));
                // A connection needs between 1 and 20 secondaries.
                if (secondaries == null || secondaries.Count == 0)
                    throw new ArgumentException("preview needs secondaries (at least one member joining the primary).");
                if (secondaries.Count > 20)
                    throw new ArgumentException(secondaries.Count + " secondaries; at most " + 20 + ".");
                // A definition that declares exactly one secondary refuses lists with more. For
                // example, giving three secondaries reports "takes one secondary (…); 3 were
                // given."
                if (definition.Secondaries.Count == 1 && secondaries.Count > 1)
                    throw new ArgumentException(definition.Name + " takes one secondary (" + definition.Secondaries[0]
                        + "); " + secondaries.Count + " were given.");
                // Each secondary is validated under an indexed name such as "secondaries[2]", so
                // an error points at the bad entry.
                input.Secondaries = secondaries
                    .Select((s, i) => ModelEditValidation.RequireIdentifier(s, "secondaries[" + i.ToString(CultureInfo.InvariantCulture) + "]"))
                    .ToList();
                members = "member " + input.Primary + " and " + string.Join(", ", input.Secondaries);
            }
            // Both kinds type their override values the same way. An absent values argument yields
            // an empty list, so the definition's defaults apply.
            input.Values = PreviewValues(definition, values, "values");

            // Compile (and the review) anyway, so a dryRun reports whether it would run.
            (PluginCompileResult compiled, string scratch) = CompilePreview(entry, definition, dryRun);
            ConnectionPluginResultDto result = Describe("preview", entry);
            result.Compile = ConnectionPluginCompileDto.From(compiled);
            // Both a failed compile and a dryRun end here with nothing run. Success then simply
            // mirrors the compile result.
            if (!compiled.Success || dryRun)
            {
                TryDeleteFolder(scratch);
                result.Success = compiled.Success;
                result.Message = compiled.Success
                    ? "The preview compiles and passes the review; nothing was run (dryRun). Run it with dryRun=false and confirm=true."
                    : "Not run: " + compiled.Message;
                return new ImageToolResult(result, Array.Empty<ToolImage>());
            }

            // Either the confirm flag or a user confirmation covering one run of PreviewKind lets
            // the run go ahead. The exception carries the question shown to the user, naming the
            // members, the revision, what happens to the built objects and any catalog needs.
            if (!confirm && !ConfirmedByUser.Covers(PreviewKind, 1))
            {
                TryDeleteFolder(scratch);
                throw new ConfirmRequiredException(
                    "preview needs confirm=true: it runs the joint code against the open model and builds plain objects there"
                    + (cleanup ? " (deleted again afterwards)." : "."),
                    PreviewKind, 1, "Preview a connection plug-in",
                    "Run the joint code of " + definition.Name + " (revision " + definition.Revision.ToString(CultureInfo.InvariantCulture)
                    + ", not yet approved or installed) on " + members + " in the open model? It builds plain objects there"
                    + (cleanup ? " and deletes them again when done." : " and leaves them (not committed).")
                    + " It compiled and passed the review."
                    + (PluginGenerator.HasNeeds(definition) ? " It first adds the catalog needs Tekla lacks (" + NeedsText(definition) + ")." : string.Empty));
            }

            // The audit path is derived from the audit folder and the plug-in's content hash.
            string auditPath = ScriptAudit.PathFor(scripts.AuditFolder, entry.ContentHash);
            var workingRecord = new
            {
                startedUtc = DateTime.UtcNow, tool = ToolName, action = "preview", plugin = entry.Name, folder = entry.Folder,
                revision = definition.Revision, contentHash = entry.ContentHash, input, code = entry.Code
            };
            // If this write fails, the scratch folder is removed and the run is refused, so no
            // preview executes without an audit record.
            WriteAuditOrRefuse(auditPath, workingRecord, scratch, "preview");
            logger.LogInformation("{Tool} preview: {Name} revision {Revision} on {Members}, cleanup={Cleanup}, audit {Audit}.",
                ToolName, entry.Name, definition.Revision, members, input.Cleanup, auditPath);

            var notes = new List<string>();
            // Catalog needs are added before the run. The returned note goes to Notes, while the
            // notes list collects warnings.
            string needsNote = EnsureNeeds(definition, notes);
            (ConnectionPreviewOutcome outcome, ScriptHostOutcome host) = gate.Run(() =>
                RunHost(entry, definition, input, compiled, cancellationToken));
            // The compiled assembly has been used by now, so the scratch folder can go.
            TryDeleteFolder(scratch);

            ScriptHostResult hostResult = host.Result;
            result.Preview = outcome;
            result.AuditFile = auditPath;
            result.WorkPlane = hostResult?.WorkPlane;
            // Timings are reported only when the host returned at least one.
            result.TimingsMs = hostResult?.TimingsMs is { Count: > 0 } timings ? timings : null;
            // Success needs a successful outcome, no host error and a host that was not killed.
            result.Success = outcome?.Success == true && hostResult?.Error == null && !host.Killed;
            if (!result.Success)
                result.HostDiagnostics = string.IsNullOrWhiteSpace(host.StderrTail) ? null : host.StderrTail.Trim();
            result.Notes = needsNote == null ? null : new List<string> { needsNote };
            if (host.JobNote != null)
                notes.Add(host.JobNote);
            // Objects left behind get a warning. For example, with cleanup on, 5 created and 3
            // deleted gives "Only 3 of the 5 object(s)…".
            if (outcome != null && !input.Cleanup && outcome.Created.Count > 0)
                notes.Add("cleanup=false: the " + outcome.Created.Count + " object(s) the preview built are in the model, NOT committed."
                    + " Delete them with obdedor_delete_objects when done (their GUIDs are listed).");
            else if (outcome != null && input.Cleanup && outcome.Deleted < outcome.Created.Count)
                notes.Add("Only " + outcome.Deleted + " of the " + outcome.Created.Count + " object(s) the preview built were deleted again;"
                    + " the rest are listed and still in the model (not committed).");
            result.Warnings = notes.Count == 0 ? null : notes;

            // The message is chosen in order of precedence: killed host, then missing outcome,
            // then failed outcome, then success with the cleanup result.
            result.Message = host.Killed
                ? "The preview host was KILLED: " + host.KillReason + ". Objects it built before may remain in the model (not committed)."
                : outcome == null
                    ? "The preview host ended without a result (" + (hostResult?.Error ?? ("exit code " + (host.ExitCode.HasValue ? host.ExitCode.Value.ToString(CultureInfo.InvariantCulture) : "unknown"))) + "); see hostDiagnostics."
                    : !outcome.Success
                        ? outcome.Message
                        : outcome.Message + " " + (input.Cleanup
                            ? "Deleted again: " + outcome.Deleted.ToString(CultureInfo.InvariantCulture) + "."
                            : "Left in the model (not committed).");

            // The run has already happened, so a failure to write the final record only adds a
            // warning instead of failing the tool.
            try
            {
                // The final record repeats the working record's fields and adds the end time, the
                // outcome, the kill flag and the stderr tail.
                ScriptAudit.Write(auditPath, new
                {
                    startedUtc = workingRecord.startedUtc, endedUtc = DateTime.UtcNow, tool = workingRecord.tool, action = workingRecord.action,
                    plugin = workingRecord.plugin, revision = workingRecord.revision, contentHash = workingRecord.contentHash, input, outcome,
                    host.Killed, stderrTail = host.StderrTail
                });
            }
            catch (Exception ex)
            {
                (result.Warnings ??= new List<string>()).Add("The audit record could not be updated (" + ex.Message + ").");
            }
            return new ImageToolResult(result, Array.Empty<ToolImage>());
        }

        /// <summary>
        /// Builds a scratch folder name under the temp path from a UTC timestamp plus the first 8
        /// hex digits of a new GUID. On dryRun the output folder passed to the compiler is null,
        /// yet the path is still returned, so the callers' deletion of a folder that does not exist
        /// does nothing. Picture warnings are not used.
        /// </summary>
        private static (PluginCompileResult compiled, string scratch) CompilePreview(PluginEntry entry, PluginDefinition definition, bool dryRun)
        {
            string scratch = Path.Combine(Path.GetTempPath(), "TeklaMcpServer", "connection-preview",
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            List<string> pictureWarnings;
            PluginCompileResult compiled = PluginCompiler.Compile(definition, entry.Code ?? string.Empty,
                ConnectionPluginService.PictureOf(entry, out pictureWarnings), entry.ContentHash,
                "BelveVio.ConnPreview." + definition.Name, dryRun ? null : scratch, preview: true);
            return (compiled, scratch);
        }

        /// <summary>The working audit, written up front or the run is refused: an unaudited script never runs.</summary>
        private static void WriteAuditOrRefuse(string auditPath, object record, string folder, string what)
        {
            try { ScriptAudit.Write(auditPath, record); }
            catch (Exception ex)
            {
                TryDeleteFolder(folder);
                // The write exception is kept as the inner exception of the refusal.
                throw new InvalidOperationException("The " + what + " was NOT run: its audit record could not be written to '" + auditPath + "' (" + ex.Message + ").", ex);
            }
        }

        /// <summary>
        /// Runs the compiled preview in the script host: writes are allowed but never committed,
        /// and the plug-in input travels as JSON arguments. The entry type is the definition's
        /// namespace plus ".PreviewEntry".
        /// </summary>
        private (ConnectionPreviewOutcome outcome, ScriptHostOutcome host) RunHost(PluginEntry entry, PluginDefinition definition,
            ConnectionPreviewInput input, PluginCompileResult compiled, CancellationToken cancellationToken)
        {
            InstanceGuard.NoteServed();
            var request = new ScriptHostRequest
            {
                Script = string.Empty, AllowWrites = true, Commit = false,
                TimeoutSeconds = PreviewTimeoutSeconds, MaxOutputChars = 20000,
                PreviewAssemblyPath = compiled.DllPath,
                PreviewTypeName = PluginGenerator.NamespaceOf(definition) + ".PreviewEntry",
                ArgumentsJson = JsonSerializer.Serialize(input, ToolJson.Options)
            };
            // The host is started from this assembly's location with the connection-preview
            // switch.
            ScriptHostOutcome host = ScriptRunner.Run(request, typeof(ConnectionPluginTools).Assembly.Location, entry.ContentHash,
                cancellationToken, logger, "--run-connection-preview=");
            ConnectionPreviewOutcome outcome = null;
            string wire = host.Result?.ResultJson;
            // A missing or malformed result JSON leaves the outcome null, which Preview reports as
            // a host that ended without a result.
            if (wire != null)
                try { outcome = JsonSerializer.Deserialize<ConnectionPreviewOutcome>(wire, ScriptWire.Options); }
                catch (JsonException) { outcome = null; }
            return (outcome, host);
        }

        /// <summary>
        /// Only names that the definition declares, with values the runner's own typing honours
        /// (<see cref="PluginDefinitionRules.TypedValues"/>); nothing else can override a
        /// joint's behaviour.
        /// </summary>
        internal static List<ConnectionPreviewValue> PreviewValues(PluginDefinition definition, JsonElement? values, string what)
        {
            // Absent values yield an empty list, so the definition's defaults apply.
            if (!Given(values))
                return new List<ConnectionPreviewValue>();
            var errors = new List<string>();
            List<(string Name, string Kind, double? Number, string Text)> typed =
                PluginDefinitionRules.TypedValues(definition, values.Value, errors, what);
            // All typing errors are reported together in one ArgumentException.
            if (errors.Count > 0)
                throw new ArgumentException(string.Join(" ", errors));
            return typed.Select(v => new ConnectionPreviewValue { Name = v.Name, Kind = v.Kind, Number = v.Number, Text = v.Text }).ToList();
        }

        /// <summary>A declared test case's values, typed; a case without values previews with the definition's own defaults.</summary>
        private static List<ConnectionPreviewValue> CaseValues(PluginDefinition definition, PluginTestCase test)
        {
            JsonElement? values = test.Values;
            // A test case whose values are missing, JSON null or undefined previews with the
            // definition's defaults instead of going through the typing rules.
            if (values == null || values.Value.ValueKind == JsonValueKind.Null || values.Value.ValueKind == JsonValueKind.Undefined)
                return new List<ConnectionPreviewValue>();
            return PreviewValues(definition, values, "tests values");
        }

        private static void TryDeleteFolder(string folder)
        {
            // Errors are swallowed. A folder that was never created, as on a dryRun, is skipped.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); } catch (Exception) { /* best effort */ }
        }
        #endregion
    }
}
