/*
 * Runs a plug-in's test cases in the open model in slices: Test validates and compiles them, then
 * either returns a plan (dry run or failed compile) or runs the cases one by one through RunCase
 * until the time budget is spent. Progress lives in a TestRun kept by ResumableRuns under a key
 * built from the plug-in's content hash and the serialized cases, and report.Run is the cursor a
 * later call continues from. RunCase runs the host inside the gate, judges the outcome, draws it
 * through DrawCase and removes it through DeleteCase. PlanLine and ExpectText only produce the
 * dry-run notes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Tools
{
    public sealed partial class ConnectionPluginTools
    {
        // obdedor_connection_plugin's "test" operation. Every case builds temporary members in the open model, runs the plug-in's
        // joint code on them, judges the outcome against what the case expects, draws what was built and deletes it again;
        // nothing is committed.
        //
        // The cases are split by the per-call time budget: a call with the same arguments continues where the last one stopped,
        // and the run's report file beside the plug-in is rewritten after every call.

        private ImageToolResult Test(PluginEntry entry, JsonElement? testsJson, bool dryRun, bool confirm, CancellationToken cancellationToken)
        {
            PluginDefinition definition = Readable(entry);
            RequireOwnOrApproved(entry, definition, "test");

            // Cases given in the call replace the definition's own; with neither, the list is
            // empty and the next line refuses.
            List<PluginTestCase> tests = Given(testsJson) ? TestInput.Parse(testsJson!.Value) : definition.Tests ?? new List<PluginTestCase>();
            if (tests.Count == 0) throw new ArgumentException(definition.Name + " has no test cases: give tests, or add them to the definition (update definition.tests). See tekla://knowledge/connection-plugins, Testing.");

            List<string> problems = new List<string>();
            // Every case is checked before anything runs, so one call reports all invalid cases
            // together rather than stopping at the first.
            for (int i = 0; i < tests.Count; i++) PluginDefinitionRules.CheckTestCase(problems, definition, tests[i], "tests[" + i + "]");
            const int maxTests = 50;
            // The count limit is added as one more problem rather than thrown, so it is reported
            // alongside any invalid cases.
            if (tests.Count > maxTests) problems.Add(tests.Count + " cases; at most " + maxTests + ".");
            // The message gives the full problem count but lists at most the first 20 problems.
            if (problems.Count > 0) throw new ArgumentException("The test cases are not valid (" + problems.Count + " problem(s)); nothing was run: " + string.Join(" ", problems.Take(20)));
            // Values are worked out once per case, and caseValues[i] belongs to tests[i], which
            // the loop relies on.
            List<List<ConnectionPreviewValue>> caseValues = tests.Select(test => CaseValues(definition, test)).ToList();

            // Scripts are required only for a real run; a dry run still compiles so that it can
            // report compile errors.
            if (!dryRun) RequireScripts("test");
            (PluginCompileResult compiled, string folder) = CompilePreview(entry, definition, dryRun);
            ConnectionPluginResultDto result = Describe("test", entry);
            result.Compile = ConnectionPluginCompileDto.From(compiled);

            // On a failed compile or a dry run, Success reflects only the compile and the notes
            // are one plan line per case.
            if (!compiled.Success || dryRun)
            {
                TryDeleteFolder(folder);
                result.Success = compiled.Success;
                result.Notes = tests.Select(PlanLine).ToList();
                result.Message = compiled.Success
                    ? tests.Count + " case(s) planned (notes); nothing was run (dryRun). Each builds temporary members at an empty place beyond the model's parts, runs the joint code, measures and draws what it built and deletes everything; nothing is committed. Run with dryRun=false and confirm=true."
                    : "Not run: " + compiled.Message;
                return new ImageToolResult(result, Array.Empty<ToolImage>());
            }

            // The key covers the content hash and the exact serialized cases, so editing the
            // plug-in or any case yields a new key and a fresh run from case 1.
            string caseJson = JsonSerializer.Serialize(tests, PluginDefinitionRules.Json);
            string key = ResumableRuns.KeyOf(ToolName, entry.Folder, new[] { "test", entry.ContentHash, caseJson });
            // A missing value counts as false; the same flag is passed both to TryGet and to
            // Store.
            bool ownCall = ParallelCalls.CurrentCallChangesModel.GetValueOrDefault();
            ResumableRuns.Entry? resumed = ResumableRuns.TryGet(key, ownCall, out string? runWarning);
            TestRun? run = resumed?.State as TestRun;
            bool freshRun = run == null;
            // Confirmation is asked only when starting a run; a call that continues a stored run
            // needs no confirm=true again.
            if (freshRun && !confirm && !ConfirmedByUser.Covers(TestKind, tests.Count))
            {
                TryDeleteFolder(folder); // the compile's output is ours; the refusal leaves no other trace
                throw new ConfirmRequiredException("test needs confirm=true: each of the " + tests.Count + " case(s) builds temporary members and the joint in the open model, then deletes them (never committed).", TestKind, tests.Count, "Test a connection plug-in", "Run the " + tests.Count + " test case(s) of " + definition.Name + " (revision " + definition.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", not yet approved or installed) in the open model? " + "Each builds temporary members at an empty place beyond the model's parts, runs the joint code on them, measures and draws the result, and deletes everything again; nothing is committed." + (PluginGenerator.HasNeeds(definition) ? " It first adds the catalog needs Tekla lacks (" + NeedsText(definition) + ")." : ""));
            }
            // The stamp is used only when a new run is stored below.
            ResumableRuns.Stamp stamp = ResumableRuns.Take();
            // The stamp (UTC to the second) names the report file and the pictures, so every
            // continuing call of a run writes to the same files.
            if (run == null) run = new TestRun { Stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture), Report = new ConnectionPluginTestReportDto { Name = entry.Name, Scope = entry.Location.Scope, Revision = definition.Revision, ContentHash = entry.ContentHash, StartedUtc = DateTime.UtcNow, Cases = tests.Count } };

            string testsFolder = PluginStore.TestsFolderFor(entry);
            Directory.CreateDirectory(testsFolder);
            string reportFile = Path.Combine(testsFolder, run!.Stamp + ".json");
            ConnectionPluginTestReportDto report = run.Report!;
            report.ReportFile = reportFile;
            string auditPath = ScriptAudit.PathFor(scripts.AuditFolder, entry.ContentHash);
            // The audit is written on every call, before any case runs; FromCase records where
            // this call starts, so continuations leave their own record.
            WriteAuditOrRefuse(auditPath, new { Utc = DateTime.UtcNow, Tool = ToolName, Operation = "test", Plugin = entry.Name, Folder = entry.Folder, Revision = definition.Revision, ContentHash = entry.ContentHash, FromCase = report.Run, Tests = tests, Code = entry.Code }, folder, "test");

            Stopwatch timer = Stopwatch.StartNew();
            int budget = BulkBatch.SecondsPerCall();
            int done = 0;
            List<string> warnings = new List<string>();
            // Catalog needs are ensured on every call, continuations included, and any note is
            // returned with the result.
            string? needsNote = EnsureNeeds(definition, warnings);
            try
            {
                // The budget and cancellation are checked only between cases; a case that has
                // started always runs to its end.
                while (report!.Run < tests.Count)
                {
                    if (BulkBatch.IsSpent(timer.Elapsed.TotalSeconds, done, budget)) break;
                    if (cancellationToken.IsCancellationRequested) break;
                    // report.Run is the resume cursor: the index of the first case not yet run.
                    int index = report.Run;
                    PluginTestCase test = tests[index];
                    // For example, index 2 of 8 cases reports 25 percent with the label "Test case
                    // 3 of 8".
                    ToolProgress.Percent((int)(100.0 * index / tests.Count), "Test case " + (index + 1) + " of " + tests.Count + ": " + test.Name);
                    ConnectionPluginTestCaseDto caseResult = RunCase(entry, definition, test, caseValues[index], compiled, testsFolder, run, index, cancellationToken);
                    report.Results.Add(caseResult);
                    // The cursor moves only after the result is stored, so a break leaves it on
                    // the next unrun case.
                    report.Run++;
                    if (caseResult.Passed) report.Passed++; else report.Failed++;
                    List<string>? left = caseResult.Left;
                    // At most ten GUIDs are named per case; the count still covers all of them.
                    if (left is { Count: > 0 }) warnings.Add("Case " + test.Name + ": " + left.Count + " object(s) could not be deleted again and are still in the model (not committed): " + string.Join(", ", left.Take(10)) + ". Delete them with obdedor_delete_objects.");
                    done++;
                }
            }
            finally { TryDeleteFolder(folder); } // the compile's output is deleted with every call

            // FinishedUtc stays null until the last case has run in some call.
            report.Complete = report.Run >= tests.Count;
            report.FinishedUtc = report.Complete ? DateTime.UtcNow : (DateTime?)null;
            // The report is rewritten in full after every call; a failed write becomes a warning
            // and does not fail the call.
            try { PluginStore.WriteText(reportFile, JsonSerializer.Serialize(report, PluginDefinitionRules.Json)); }
            catch (Exception ex) { warnings.Add("The report could not be written to " + reportFile + " (" + ex.Message + ")."); }
            if (report.Complete)
            {
                // A finished run is dropped, so calling again with the same arguments starts over
                // from case 1.
                ResumableRuns.Remove(key);
                ToolProgress.Percent(100, report.Passed + " of " + tests.Count + " case(s) passed");
            }
            else if (resumed == null && ResumableRuns.Store(key, stamp, ownCall, run) == null) warnings.Add("Continuing is off (TEKLA_MCP_RESUME_MINUTES=0): a call with the same arguments starts the cases again.");
            if (runWarning != null) warnings.Add("The earlier run of these cases was not continued (" + runWarning + "); this run started from the first case.");

            // Success needs both completion and zero failures; a partial slice is never successful
            // even when nothing has failed yet.
            result.Success = report.Complete && report.Failed == 0;
            result.Notes = needsNote != null ? new List<string> { needsNote } : null;
            result.Test = report;
            result.Written = new List<string> { reportFile };
            result.AuditFile = auditPath;
            result.Warnings = warnings.Count == 0 ? null : warnings;
            // At most five failures are named in the message, with a pointer to test.results when
            // there are more.
            result.Message = report.Complete
                ? report.Passed + " of " + tests.Count + " case(s) passed" + (report!.Failed > 0 ? ", " + report.Failed + " FAILED: " + string.Join("; ", report.Results.Where(r => !r.Passed).Take(5).Select(r => "'" + r.Name + "' " + r.Outcome)) + (report.Failed > 5 ? "; ... (see test.results)." : ".") : ".") + " Report: " + reportFile + ". Everything the test built was deleted again" + (warnings.Any(w => w.Contains("could not be deleted")) ? " except what the warnings list." : ".")
                : report.Run + " of " + tests.Count + " case(s) run in this time budget (" + report.Failed + " failed so far); call again with the SAME arguments to continue.";
            // Pictures collect in run.Images across calls and are returned only on completion, at
            // most nine.
            return new ImageToolResult(result, report.Complete ? run!.Images.Take(9).ToList() : new List<ToolImage>());
        }

        private static string PlanLine(PluginTestCase test)
        {
            // Values are shown only when they are a JSON array, as raw JSON text.
            string values = test.Values is { ValueKind: JsonValueKind.Array } v ? " values " + v.GetRawText() : "";
            List<PluginTestInput>? inputs = test.Inputs;
            // Cases with inputs are described input by input (part, point or point count); the
            // others are described by layout, primary and secondaries.
            if (inputs != null) return test.Name + ": " + inputs.Count + " input(s): " + string.Join("; ", inputs.Select(i => i.Profile != null ? ("part " + i.Profile + " " + i.Material).TrimEnd()
                : i.PointGiven != null ? "point"
                : (i.Points?.Count) + " points")) + values + ExpectText(test);
            // A missing layout is shown as "flange", and angle, slope and roll appear only when
            // set and non-zero.
            return test.Name + ": " + (test.Layout ?? "flange") + ", primary " + test.Primary + ", secondaries " + string.Join(", ", test.Secondaries ?? new List<string>())
                + (test.Angle is { } angle && angle != 0 ? ", angle " + angle : "") + (test.Slope is { } slope && slope != 0 ? ", slope " + slope : "") + (test.Roll is { } roll && roll != 0 ? ", roll " + roll : "")
                + values + ExpectText(test);
        }

        /// <summary>
        /// For example, Expect "refused" with ExpectMessage ["too thin"] gives " (must be refused,
        /// saying 'too thin')", while an unset Expect with messages gives " (must be built, saying
        /// ...)" and neither gives "".
        /// </summary>
        private static string ExpectText(PluginTestCase test) =>
            (test.Expect == "refused" ? " (must be refused" : test.ExpectMessage is { Count: > 0 } ? " (must be built" : "")
            + (test.ExpectMessage is { Count: > 0 } said ? ", saying " + string.Join(" and ", said.Select(t => "'" + t + "'")) : "")
            + (test.Expect == "refused" || test.ExpectMessage is { Count: > 0 } ? ")" : "");

        private ConnectionPluginTestCaseDto RunCase(PluginEntry entry, PluginDefinition definition, PluginTestCase test, List<ConnectionPreviewValue> values, PluginCompileResult compiled, string testsFolder, TestRun run, int index, CancellationToken cancellationToken)
        {
            Stopwatch timer = Stopwatch.StartNew();
            // A case with no Expect is recorded as expecting "built".
            ConnectionPluginTestCaseDto dto = new ConnectionPluginTestCaseDto { Name = test.Name, Expect = test.Expect ?? "built" };
            // Cleanup is off, so the host leaves what it made for this method to draw and then
            // delete below.
            ConnectionPreviewInput input = new ConnectionPreviewInput { PluginName = definition.Name, Kind = definition.Kind, Rig = test, Values = values, Cleanup = false, Measure = true };
            // The whole case, from the host run through the drawing to the deletion, runs inside
            // the gate; the 0 it returns carries no meaning.
            gate.Run(() =>
            {
                (ConnectionPreviewOutcome? outcome, ScriptHostOutcome host) = RunHost(entry, definition, input, compiled, cancellationToken);
                List<ConnectionPreviewObject> created = outcome?.Created ?? new List<ConnectionPreviewObject>();
                List<ConnectionPreviewObject> rig = outcome?.Rig ?? new List<ConnectionPreviewObject>();
                // A killed host never counts as built, even when an outcome arrived.
                dto.Built = outcome?.Success == true && !host.Killed;
                // The message is chosen in order: the kill reason, then the outcome's message,
                // then the host error or exit code ("unknown" when there is none).
                dto.Message = host.Killed ? "The host was killed: " + host.KillReason + "." : outcome != null ? outcome.Message : "The host ended without a result (" + (host.Result?.Error ?? "exit code " + (host.ExitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown")) + ").";
                dto.Notes = outcome?.Notes is { Count: > 0 } n ? n : null;
                // The skipped objects are only counted in a note, since they are no longer in the
                // model.
                if (outcome?.Skipped is int skipped && skipped > 0) dto.Notes = (dto.Notes ?? new List<string>()).Concat(new[] { skipped + " object(s) the run made and deleted again (a cut's cutter) are not listed." }).ToList();
                // The verdict compares what was expected (built or refused, and the message texts)
                // against what happened, including whether the rig itself was built.
                ConnectionTestVerdict verdict = ConnectionTestJudge.Judge(test.Expect, test.ExpectMessage, dto.Built, outcome?.RigBuilt == true, host.Killed, outcome?.Refused, outcome?.Reason, dto.Message, outcome?.Notes, definition.Name);
                dto.Passed = verdict.Passed;
                dto.Outcome = verdict.Outcome;
                dto.Reason = verdict.Reason;
                dto.ExpectMessage = test.ExpectMessage;
                dto.Objects = created.Count == 0 ? null : created;
                dto.Rig = rig.Count == 0 ? null : rig;
                dto.Origin = outcome?.Origin;
                dto.RigNotes = outcome?.RigNotes;

                // Draw the case before its members go, framing what the plug-in built.
                List<string> builtGuids = created.Concat(rig).Where(o => o.Guid != null).Select(o => o.Guid!).ToList();
                // Only objects with a profile are drawn, and the framing uses only what the
                // plug-in created; without any profiled object there is no picture, but deletion
                // still runs.
                List<string> pictureGuids = created.Concat(rig).Where(o => o.Guid != null && o.Profile != null).Select(o => o.Guid!).ToList();
                if (pictureGuids.Count > 0)
                {
                    // A drawing failure becomes a note and does not change whether the case
                    // passed.
                    try
                    {
                        (byte[] picture, string? reason) = DrawCase(pictureGuids, created.Where(o => o.Guid != null).Select(o => o.Guid!).ToList());
                        if (reason != null) dto.PictureNote = reason;
                        // Case index 2 writes "<stamp>-03.png" beside the report.
                        string file = Path.Combine(testsFolder, run.Stamp + "-" + (index + 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ".png");
                        File.WriteAllBytes(file, picture);
                        dto.Picture = file;
                        run.Images.Add(ToolImages.FromPng(picture, "Test " + (index + 1) + ": " + test.Name + " (" + (dto.Passed ? "passed" : "FAILED") + ": " + dto.Outcome + ")"));
                    }
                    catch (Exception ex) { (dto.Notes ?? (dto.Notes = new List<string>())).Add("No picture: " + ex.Message); }
                }

                // Delete what the run made, the test members included.
                if (builtGuids.Count > 0)
                {
                    // Deletion covers both the plug-in's objects and the rig members with a GUID.
                    try
                    {
                        // DeleteCase returns the GUIDs still left in the model; an empty list is
                        // stored as null.
                        List<string> left = DeleteCase(builtGuids);
                        dto.Left = left.Count == 0 ? null : left;
                    }
                    catch (Exception ex) { dto.Left = builtGuids; (dto.Notes ?? (dto.Notes = new List<string>())).Add("The delete failed: " + ex.Message); }
                }
                return 0;
            });
            // The time covers the host run, the drawing and the deletion, rounded to one decimal.
            dto.Seconds = Math.Round(timer.Elapsed.TotalSeconds, 1);
            return dto;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private (byte[] Png, string? Reason) DrawCase(List<string> guids, List<string> builtGuids)
        {
            // Builds an isometric sketch request for the given GUIDs; the remaining arguments are
            // left unset.
            SketchRequest request = SketchValidation.Validate(guids, null, null, null, "iso", null, null, null, null, null, null, null, null, 900, null);
            // The geometry is read through modelService, so the sketch shows the model's current
            // state before the cleanup.
            SketchRead read = modelService.Execute("obdedor_connection_plugin test sketch", model => SketchGeometryReader.Read(model, request, logger));
            (SketchScene scene, string? reason) = ConnectionTestPicture.Frame(read.Scene, builtGuids, 400.0);
            return (SketchRenderer.Render(scene, read.View, request.Options).Png, reason);
        }

        /// <summary>
        /// Deletes the given GUIDs through modelService and returns those that could not be
        /// deleted, which RunCase reports as left.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private List<string> DeleteCase(List<string> guids) =>
            modelService.Execute("obdedor_connection_plugin test cleanup", model => ConnectionTestCleanup.Delete(model, guids));
    }
}
