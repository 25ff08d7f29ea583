/*
 * Runs one script request in its own host process. Run reads the JSON request file, sets the
 * output-path policy from environment variables, picks offline or online mode, bars the process
 * from starting children, and then hands off to RunCore. RunCore moves through the phases compile,
 * review, connect, emit, run, commit and done, and writes each name to result.Phase before that
 * step starts. The HostSession holds the state every step shares: the request, the result, the
 * cancellation token, the write recorder and the work-plane restore. Tekla is reached only after
 * the script has compiled and passed review. The watchdog starts only just before the script
 * itself runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.CodeAnalysis.Scripting;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The obdedor_run_script host entry, run as a second instance of the server with
    /// <code>--run-script="&lt;request file&gt;"</code>
    ///
    /// <para>The host reads the request file, compiles the script against the installed Tekla
    /// assemblies, reviews it, connects to Tekla, runs it under the time limit in the global
    /// work plane, optionally commits the changes and completes the session with the result.</para>
    /// </summary>
    public static partial class ScriptHost
    {
        /// <summary>The request-file argument prefix.</summary>
        public const string Flag = "--run-script=";

        /// <summary>Offline test variable: "1" = offline test mode (no Tekla connection); "nowatchdog" = the same without watching the parent.</summary>
        public const string OfflineVariable = "TEKLA_MCP_SCRIPT_HOST_OFFLINE";

        /// <summary>The base-assembly environment variable.</summary>
        public const string BaseAssemblyVariable = "TEKLA_MCP_SCRIPT_HOST_BASE_ASSEMBLY";

        /// <summary>Written right before the user script runs.</summary>
        public const string RunningMarker = "TEKLA-MCP-SCRIPT-HOST: running";

        /// <summary>Written when the user script has returned and wrap-up work begins.</summary>
        public const string FinishingMarker = "TEKLA-MCP-SCRIPT-HOST: finishing";

        /// <summary>Exit code: the request file could not be read.</summary>
        public const int ExitBadRequest = 2;

        /// <summary>Exit code: the time limit tripped.</summary>
        public const int ExitTimedOut = 3;

        /// <summary>Exit code: the parent's connection was gone, so the host wound itself down.</summary>
        public const int ExitServerGone = 4;

        /// <summary>The host's whole job; returns the process exit code.</summary>
        public static int Run(string argument)
        {
            // The argument begins with Flag. This strips that prefix, then whitespace, then any
            // surrounding quotes, so `--run-script= "req.json"` yields req.json.
            string requestPath = argument.Substring(Flag.Length).Trim().Trim('"');
            ScriptHostRequest request;
            try
            {
                string json = File.ReadAllText(requestPath);
                // A file holding the JSON literal null deserializes to null and becomes an
                // InvalidDataException here. Any read or parse failure is caught below and returns
                // ExitBadRequest without completing a session.
                request = JsonSerializer.Deserialize<ScriptHostRequest>(json, ScriptWire.Options)
                    ?? throw new InvalidDataException("the request file is empty.");
                // Without a result path the session has nowhere to report to, so the request is
                // treated as unreadable.
                if (string.IsNullOrEmpty(request.ResultPath)) throw new InvalidDataException("the request names no result file.");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Script host: cannot read the request file '" + requestPath + "': " + ex.Message);
                return ExitBadRequest;
            }

            // The shares list is split on semicolons, empty entries are dropped and each entry is
            // trimmed, so "\\a\s; ;\\b\t" gives two shares. Any UNC path is allowed only when the
            // second variable equals "true", ignoring case.
            OutputPathPolicy.Configure(
                (EnvVars.Get("TEKLA_MCP_OUTPUT_ALLOWED_SHARES") ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Trim()),
                string.Equals(EnvVars.Get("TEKLA_MCP_OUTPUT_ALLOW_ANY_UNC"), "true", StringComparison.OrdinalIgnoreCase));

            string offline = (EnvVars.Get(OfflineVariable) ?? string.Empty).Trim();
            // "1" means offline with the parent watched, "nowatchdog" means offline without
            // watching, and any other value, including none, means a normal connected run that
            // watches the parent.
            bool offlineTest = offline == "1" || offline == "nowatchdog";
            using (var session = new HostSession(request, offlineTest, offline != "nowatchdog"))
            {
                if (offline != "nowatchdog") session.WatchParent();

                // Scripts run only once the host is barred from starting other processes.
                string containment = ProcessJob.ForbidChildProcesses();
                // A non-null value is the reason containment failed. The refusal goes into the
                // result file, and the exit code stays 0 because the outcome travels in that file.
                if (containment != null)
                {
                    session.Result.Phase = "contain";
                    session.Result.Error = "The script was NOT run: the script host could not be barred from starting other processes (" + containment + "), and scripts run only with that limit in place. Nothing was compiled or run.";
                    Console.Error.WriteLine("Script host: " + session.Result.Error);
                    session.Complete();
                    return 0;
                }

                try
                {
                    RunCore(session);
                }
                catch (Exception ex)
                {
                    // An error already set by a step is kept, because it is more specific than
                    // this generic text. Phase still holds the step that was running when the
                    // exception was thrown.
                    if (session.Result.Error == null)
                        session.Result.Error = "The script host failed in phase '" + session.Result.Phase + "': " + ex.GetType().Name + ": " + ex.Message;
                    Console.Error.WriteLine(ex.ToString());
                }
                // Complete runs whether RunCore returned or threw. Failures are reported through
                // the result, so the exit code is 0 either way.
                session.Complete();
                return 0;
            }
        }

        /// <summary>The pipeline itself.</summary>
        private static void RunCore(HostSession session)
        {
            ScriptHostRequest request = session.Request;
            ScriptHostResult result = session.Result;
            result.Offline = session.Offline;
            // Each phase name is set before its step, so an exception caught in Run reports where
            // the pipeline stopped.
            result.Phase = "compile";
            var sw = Stopwatch.StartNew();

            // The script compiles against the installed Tekla's assemblies.
            string teklaBin = TeklaRuntimeDiagnostics.TeklaBinPathValid ? TeklaRuntimeDiagnostics.TeklaBinPath : null;
            string binFolder = TeklaInstalledAssemblies.BinFolder();
            List<string> teklaBinFolders = TeklaInstalledAssemblies.Folders(binFolder).ToList();
            // Starts from the assembly files found on disk, keyed by assembly name. Online runs
            // may replace entries below.
            var metadata = TeklaInstalledAssemblies.FindAll(binFolder, ScriptCompiler.TeklaAssemblyNames);
            string source;
            if (session.Offline)
            {
                source = "the installed Tekla's files, read as metadata (offline test mode)";
            }
            else
            {
                // The assemblies this process actually loaded take precedence over the files found on disk.
                var loaded = LoadInstalledTeklaFiles(teklaBin, out string filesNote);
                int preferred = 0;
                // Each loaded assembly replaces the disk file of the same name, and preferred
                // counts these replacements. If listing failed, loaded is empty and the source
                // text carries the note.
                foreach (KeyValuePair<string, string> assembly in loaded)
                {
                    metadata[assembly.Key] = assembly.Value;
                    preferred++;
                }
                source = preferred > 0
                    ? "the installed Tekla assemblies (" + string.Join(", ", loaded.Keys) + ")"
                    : "the installed Tekla's files read as metadata: the loaded Tekla assemblies could not be listed" + (filesNote == null ? string.Empty : " (" + filesNote + ")");
            }

            var compiled = ScriptCompiler.Compile(request.Script, metadata, typeof(ScriptGlobals), teklaBinFolders, false);
            result.CompiledAgainst = source;
            result.Compiled = compiled.Success;
            // Left null rather than an empty list when the compiler reported nothing.
            result.Diagnostics = compiled.Diagnostics.Count > 0 ? compiled.Diagnostics : null;
            result.TimingsMs["compile"] = sw.ElapsedMilliseconds;
            // On failure the phase stays "compile" and Compiled is false. Nothing has connected to
            // Tekla yet.
            if (!compiled.Success) return;

            result.Phase = "review";
            string globalsType = typeof(ScriptGlobals).Assembly.GetName().Name;
            // The recorded-write review is used only when writes are both allowed and recorded.
            // Blocking then keeps the violations that refuse this run, given AllowWrites.
            List<ScriptViolationDto> review = ScriptPolicy.Blocking(
                request.AllowWrites && request.RecordWrites
                    ? ScriptPolicy.ReviewRecorded(compiled.Compilation, globalsType, typeof(ScriptGlobals).FullName)
                    : ScriptPolicy.Review(compiled.Compilation, globalsType, typeof(ScriptGlobals).FullName),
                request.AllowWrites);
            if (review.Count > 0)
            {
                // Cap trims the stored list, while the error text still counts every blocking
                // violation.
                result.Violations = ScriptPolicy.Cap(review);
                result.Error = "The source review in the script host refused the script (" + ScriptPolicy.CountText(review.Count) + "); nothing was run.";
                return;
            }

            // Connect only once the script has compiled and passed review.
            object model = null;
            // In offline mode model stays null, and every later step branches on that.
            if (!session.Offline)
            {
                result.Phase = "connect";
                sw.Restart();
                model = TeklaSide.Connect();
                result.TimingsMs["connect"] = sw.ElapsedMilliseconds;
                // The macro check applies only to writing runs and is repeated right before the
                // commit.
                if (request.AllowWrites) TeklaSide.ThrowIfMacroRunning();
                // The original plane is captured now and handed to the session. Its restore
                // messages speak of the time-limit watchdog, which can restore the plane outside
                // the normal run path.
                session.SetPlaneRestore(TeklaSide.CapturePlaneRestore(model));
            }

            result.Phase = "emit";
            sw.Restart();
            ScriptRunner<object> runner;
            try
            {
                // Emitting can still fail after a successful compile. The errors are then turned
                // into at most 20 diagnostics.
                runner = compiled.Script.CreateDelegate();
            }
            catch (CompilationErrorException error)
            {
                result.Compiled = false;
                result.Diagnostics = error.Diagnostics.Where(d => d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error).Take(20)
                    .Select(d =>
                    {
                        string severity = "error", code = d.Id, message = d.GetMessage(System.Globalization.CultureInfo.InvariantCulture);
                        int? line = d.Location.IsInSource ? d.Location.GetLineSpan().StartLinePosition.Line + 1 : (int?)null;
                        int? column = d.Location.IsInSource ? d.Location.GetLineSpan().StartLinePosition.Character + 1 : (int?)null;
                        return new ScriptDiagnosticDto(severity, code, message, line, column);
                    }).ToList();
                result.Error = "The script did not emit (" + error.Message + "); nothing was run.";
                return;
            }
            result.TimingsMs["emit"] = sw.ElapsedMilliseconds;

            result.Phase = "run";
            if (request.AllowWrites && request.RecordWrites)
            {
                // The recorder needs a live model. An offline recorded run still gets an empty
                // Record, built from null, so the result shape matches.
                if (model != null) session.Recorder = new ScriptWriteRecorder(model);
                else result.Record = new ScriptChangeLog().Build(null); // offline: an empty record
            }

            var globals = new ScriptGlobals(session, model, session.Offline);
            sw.Restart();
            // Model is null only offline, because Connect either returns a model or throws.
            if (model == null)
            {
                RunScript(session, runner, globals);
                result.WorkPlane = "not touched (offline test mode: no Tekla connection)";
            }
            else
            {
                // RunInGlobalPlane attaches a warning to the result when Tekla did not restore the work plane.
                TeklaSide.RunInGlobalPlane(model, () => RunScript(session, runner, globals), result);
                // An existing WorkPlane value is kept. Otherwise the outcome is read by matching
                // the exact warning text that RunInGlobalPlane attaches, so the two texts must
                // stay identical.
                result.WorkPlane ??= result.Warnings.Contains("WARNING: Tekla did not restore your work plane after this call, which forced the global plane; Tekla may now be on the global work plane. Check it in Tekla (the action itself was done as reported).")
                    ? "NOT restored: Tekla refused to restore your work plane; it may now be the global plane"
                    : "restored (the script ran in the global plane)";
            }
            session.ScriptFinished();
            result.TimingsMs["run"] = sw.ElapsedMilliseconds;
            // The marker is flushed at once so a reader of the error stream sees the wrap-up start
            // promptly.
            Console.Error.WriteLine(FinishingMarker);
            Console.Error.Flush();

            // Commit after the run, and only when the script finished cleanly.
            if (request.Commit && request.AllowWrites)
            {
                result.Phase = "commit";
                // A script that threw or timed out is never committed, even if it made changes
                // before failing.
                if (result.Exception != null || result.TimedOut)
                {
                    result.Committed = false;
                    result.CommitError = "not committed: the script did not finish cleanly.";
                }
                else if (model == null)
                {
                    result.Committed = false;
                    result.CommitError = "not committed: offline test mode has no model.";
                }
                else
                {
                    sw.Restart();
                    try
                    {
                        // A macro started during the run blocks the commit. The throw lands in the
                        // catch below as a CommitError.
                        TeklaSide.ThrowIfMacroRunning();
                        result.Committed = TeklaSide.Commit(model,
                            string.IsNullOrWhiteSpace(request.CommitMessage) ? "MCP: obdedor_run_script" : request.CommitMessage);
                        // Any result other than true is recorded as a refusal.
                        if (result.Committed != true)
                            result.CommitError = "Model.CommitChanges returned false.";
                    }
                    catch (Exception ex)
                    {
                        result.Committed = false;
                        result.CommitError = ex.GetType().Name + ": " + ex.Message;
                    }
                    result.TimingsMs["commit"] = sw.ElapsedMilliseconds;
                }
            }

            // Reached only when no earlier step returned early or threw.
            result.Phase = "done";
        }

        /// <summary>Runs the compiled script under the tool's budget and takes its result.</summary>
        private static int RunScript(HostSession session, ScriptRunner<object> runner, ScriptGlobals globals)
        {
            ScriptHostResult result = session.Result;
            // Set before the running marker is written.
            result.ScriptStarted = true;
            // Tells whoever reads the output that the script is about to run.
            Console.Error.WriteLine(RunningMarker);
            Console.Error.Flush();
            // The watchdog starts after the marker, so the time limit counts only the script's own
            // run, not compile, review or connect.
            session.StartWatchdog();

            object resultValue = null;
            string resultSource = null;
            try
            {
                // Blocks until the script finishes. GetResult rethrows the script's own exception
                // rather than an aggregate wrapper.
                object returned = runner(globals, session.Token).GetAwaiter().GetResult();
                if (!globals.ResultSet && returned != null) { resultValue = returned; resultSource = "returnValue"; }
            }
            catch (OperationCanceledException) when (session.Token.IsCancellationRequested)
            {
                // The run's token was cancelled.
                result.Exception = new ScriptExceptionDto(typeof(OperationCanceledException).FullName, "The script was cancelled at the time limit.", null, null, null);
            }
            catch (Exception ex)
            {
                // Cancellations not caused by the run's token come here as ordinary exceptions.
                result.Exception = ScriptExceptions.Describe(ex);
            }
            if (globals.ResultSet) { resultValue = globals.Result; resultSource = "Result"; }

            // The record is finished even after an exception, so the writes made before the
            // failure are still reported.
            ScriptWriteRecorder recorder = session.Recorder;
            if (recorder != null) result.Record = recorder.Finish();

            // With no source, for example a script that returns null and never sets Result, no
            // result fields are written. Serialization is bounded by the request's MaxOutputChars.
            if (resultSource != null)
            {
                ScriptResultSerializer.Serialized serialized = ScriptResultSerializer.Serialize(resultValue, session.Request.MaxOutputChars);
                result.ResultSource = resultSource;
                result.ResultType = serialized.TypeName;
                result.ResultJson = serialized.Json;
                result.ResultText = serialized.Text;
                result.ResultTruncated = serialized.Truncated;
                result.ResultError = serialized.Error;
            }
            // The int return lets this method serve as the Func<int> body that RunInGlobalPlane
            // takes.
            return 0;
        }

        /// <summary>Reads the installed Tekla's assembly files; the note (when any) names why the list is short.</summary>
        private static Dictionary<string, string> LoadInstalledTeklaFiles(string teklaBin, out string note)
        {
            // Any failure becomes the note and an empty map, so RunCore falls back to the files
            // found on disk.
            note = null;
            try { return TeklaSide.InstalledTeklaFiles(teklaBin); }
            catch (Exception ex) { note = ex.GetType().Name + ": " + ex.Message; return new Dictionary<string, string>(); }
        }

    }

}
