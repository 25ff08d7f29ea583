using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// obdedor_run_script: a C# script checked here (limits, compile, source review) and run in a
/// second instance of this program (<see cref="ScriptHost"/>), inside the Tekla gate. The saved
/// tools (<see cref="SavedToolService"/>) run through the same steps.
/// </summary>
[McpServerToolType]
public sealed class ScriptTools
{
    public const string ToolName = "obdedor_run_script";

    /// <summary>The longest script accepted, in characters.</summary>
    public const int MaxScriptChars = 20000;

    private readonly ScriptSettings _settings;
    private readonly TeklaGate _gate;
    private readonly UserQuestions _questions;
    private readonly ILogger<ScriptTools> _logger;

    public ScriptTools(ScriptSettings settings, TeklaGate gate, UserQuestions questions, ILogger<ScriptTools> logger)
    {
        _settings = settings;
        _gate = gate;
        _questions = questions;
        _logger = logger;
    }

    [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [ToolSearchTerms("run C# code, script the Tekla Open API, custom calculation, loop over model objects, anything no tool does")]
    [Description("Runs a C# script against the Tekla Open API in a separate process (global work plane, every other tool waits). Globals: Model, Drawings (drawing handler), Args (the arguments), Result, CancellationToken, Print(value), Selected() (the selected objects), Resolve(guidOrId). The script is compiled and source-reviewed first; writes need the user's scripts.allowWrites and confirm=true, commit=true commits after a clean run. dryRun=true compiles and reviews only. Needs scripts enabled by the user.")]
    public ScriptRunResultDto RunScript(
        [Description("The C# script (max 20,000 characters).")] string script,
        [Description("Compile and review only; nothing runs.")] bool dryRun = false,
        [Description("The script writes to the model: needs scripts.allowWrites and confirm=true.")] bool allowWrites = false,
        [Description("Confirms a run that writes.")] bool confirm = false,
        [Description("Commit the model after a clean run (writes only).")] bool commit = false,
        [Description("Commit message (with commit=true).")] string? commitMessage = null,
        [Description("Time limit of the script, 1-120 s. Default 30.")] int timeoutSeconds = 30,
        [Description("Output and result cap, 100-100000 characters. Default 20000.")] int maxOutputChars = 20000,
        [Description("Arguments the script reads with Args (a JSON object).")] JsonElement? arguments = null,
        CancellationToken cancellationToken = default)
        => ConfirmQuestion.Run(_questions, _logger, ToolName, () => OutputToolRunner.Run(_logger, ToolName, () =>
        {
            var request = Validate(_settings, script, dryRun, allowWrites, confirm || dryRun, commit, commitMessage, timeoutSeconds, maxOutputChars, true);
            if (arguments is { ValueKind: JsonValueKind.Object } given) request.ArgumentsJson = given.GetRawText();
            else if (arguments is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined })
                throw new ModelEditValidationException("arguments must be a JSON object.");
            var reviewed = Review(request, dryRun);
            if (dryRun || !reviewed.Success) return reviewed;
            // A write is confirmed by confirm=true or by the user's answer (ConfirmQuestion asks and runs the call again).
            if (allowWrites && !confirm && !ConfirmedByUser.Covers("runScriptWrites", 1))
                throw new ConfirmRequiredException(
                    "The script writes to the model: run it with confirm=true (Tekla has no rollback; what it writes before a failure stays in the model). dryRun=true compiles and reviews it without running.",
                    "runScriptWrites", 1, "Run a script that writes",
                    "Run a C# script that WRITES to the Tekla model" + (commit ? " and COMMITS it afterwards" : ", without a commit") + "? " + WriteQuestionDetail(reviewed, script));
            return RunInHost(_settings, _gate, _logger, request, reviewed, ToolName, null, cancellationToken, null);
        }));

    /// <summary>The request for a script, or a refusal: scripts enabled, sizes and limits, and the write and commit rules. An unconfirmed write is the caller's to ask about (ConfirmRequiredException).</summary>
    public static ScriptHostRequest Validate(ScriptSettings settings, string script, bool dryRun, bool allowWrites, bool confirm,
        bool commit, string? commitMessage, int timeoutSeconds, int maxOutputChars, bool recordWrites)
    {
        if (!settings.Enabled)
            throw new ModelEditValidationException("C# scripts are disabled in this server's configuration (scripts.enabled is false in " + settings.ConfigFilePath + "). Only the user can enable them (TEKLA_MCP_SCRIPTS_ENABLED=true, then a restart).");
        if (string.IsNullOrWhiteSpace(script))
            throw new ModelEditValidationException("script is empty.");
        if (script.Length > MaxScriptChars)
            throw new ModelEditValidationException(string.Format("script has {0} characters; at most {1}.", script.Length, MaxScriptChars));
        if (timeoutSeconds < 1 || timeoutSeconds > 120)
            throw new ModelEditValidationException(string.Format("timeoutSeconds must be 1-{0}, not {1}.", 120, timeoutSeconds));
        if (maxOutputChars < 100 || maxOutputChars > 100000)
            throw new ModelEditValidationException(string.Format("maxOutputChars must be 100-{0:N0}, not {1}.", 100000, maxOutputChars));
        if (allowWrites && !settings.AllowWrites)
            throw new ModelEditValidationException("Model writes from scripts are disabled in this server's configuration (scripts.allowWrites is false in " + settings.ConfigFilePath + "). Only the user can enable them (TEKLA_MCP_SCRIPTS_ALLOW_WRITES=true, then a restart).");
        if (commit && !allowWrites)
            throw new ModelEditValidationException("commit=true is only accepted for a script that writes (allowWrites=true).");
        if (commitMessage != null && !commit)
            throw new ModelEditValidationException("commitMessage is only accepted with commit=true.");
        return new ScriptHostRequest
        {
            Script = script,
            AllowWrites = allowWrites,
            Commit = commit,
            CommitMessage = commitMessage,
            TimeoutSeconds = timeoutSeconds,
            MaxOutputChars = maxOutputChars,
            RecordWrites = recordWrites,
        };
    }

    /// <summary>
    /// Compiles the script here and reviews its source, as the host does again before it runs:
    /// a compile error or a blocking finding fails the result; nothing runs. <paramref name="stdin"/>
    /// marks a review with no run after it (mode "dryRun").
    /// </summary>
    public static ScriptRunResultDto Review(ScriptHostRequest request, bool stdin)
    {
        var result = new ScriptRunResultDto
        {
            Mode = stdin ? "dryRun" : "run",
            AllowWrites = request.AllowWrites,
            Commit = request.Commit,
            ScriptLength = request.Script.Length,
            ScriptSha256 = TeklaMcpServer.Services.Licensing.SeatIdentity.Sha256Hex(request.Script),
        };
        var teklaFiles = ScriptCompiler.InstalledTeklaFiles();
        if (teklaFiles.Count == 0) result.Warnings.Add(ScriptCompiler.NoInstallationWarning);
        var compiled = ScriptCompiler.Compile(request.Script, teklaFiles, typeof(ScriptGlobals), ScriptCompiler.ReferenceFolders(), true);
        result.Compiled = compiled.Success;
        result.Diagnostics = compiled.Diagnostics.Count > 0 ? compiled.Diagnostics : null;
        if (!compiled.Success)
        {
            result.Message = "The script does not compile (" + compiled.Diagnostics.Count(d => d.Severity == "error") + " error(s), see diagnostics); nothing was run.";
            return result;
        }
        var findings = ScriptPolicy.Review(compiled.Compilation, typeof(ScriptGlobals).Assembly.GetName().Name, typeof(ScriptGlobals).FullName);
        result.WriteCalls = findings.Where(v => v.AllowedWithWrites).ToList();
        var blocking = ScriptPolicy.Blocking(findings, request.AllowWrites);
        if (blocking.Count > 0)
        {
            result.Violations = ScriptPolicy.Cap(blocking);
            result.Message = "The source review refused the script (" + ScriptPolicy.CountText(blocking.Count) + "); nothing was run.";
            return result;
        }
        if (request.AllowWrites && request.RecordWrites) Record(request, result, compiled, teklaFiles, stdin);
        result.Success = true;
        result.Message = stdin ? "The script compiles and passes the source review; nothing was run (dryRun)." : "The script compiles and passes the source review.";
        return result;
    }

    /// <summary>
    /// A writing run's model writes rewritten into the recorder's calls (the script the host reviews and
    /// runs), and what the record will hold: the recorded calls and, from the second review, those it cannot record.
    /// </summary>
    private static void Record(ScriptHostRequest request, ScriptRunResultDto result, ScriptCompilation compiled,
        IReadOnlyDictionary<string, string> teklaFiles, bool stdin)
    {
        var rewritten = ScriptRecordRewriter.Apply(compiled.Compilation, request.Script);
        var again = rewritten == null ? null : ScriptCompiler.Compile(rewritten.Script, teklaFiles, typeof(ScriptGlobals), ScriptCompiler.ReferenceFolders(), true);
        if (again is { Success: true }) { request.Script = rewritten!.Script; compiled = again; }
        var recorded = ScriptPolicy.ReviewRecorded(compiled.Compilation, typeof(ScriptGlobals).Assembly.GetName().Name, typeof(ScriptGlobals).FullName);
        result.Record = ScriptRecordSummary.Preview(again is { Success: true }, rewritten?.Recorded.Count ?? 0, ScriptRecordRewriter.NotRecorded(recorded),
            again is { Success: false } ? "its writes do not compile as recorded calls" : null, stdin);
    }

    /// <summary>
    /// The commit's model change events checked against what the record saw: the check's wording on the record (Events)
    /// and, where the events name objects the record did not see, that observation among what is not undoable.
    /// </summary>
    public static void CheckEvents(ScriptChangeRecord record, bool committed, ModelChangeTap.Tap? tap, bool arrived)
    {
        var (summary, observation) = ScriptEventCheck.Describe(committed, ModelChangeWatcher.Active, arrived, tap?.Batches ?? 0,
            tap == null ? null : ScriptEventCheck.Unseen(tap.Items, record.Seen), tap?.Dropped ?? 0);
        record.Events = summary;
        if (observation != null) record.NotUndoable.Add(observation);
    }

    /// <summary>
    /// The run's record over its preview, from what the host reported: what it recorded, or, when it reported no record,
    /// that the script did not run or that the host stopped before it reported. The run is in the change history while a
    /// history capture is open for it (the call filter's for a committing call, a plan run's) and its commit did not fail.
    /// </summary>
    public static ScriptRecordDto? RecordAfter(ScriptRunResultDto reviewed, ScriptHostOutcome host, bool commitAsked, ModelChangeTap.Tap? tap, bool arrived)
    {
        var record = host.Result?.Record;
        if (record == null && reviewed.Record == null) return null;
        if (record != null) CheckEvents(record, host.Result!.Committed == true, tap, arrived);
        return ScriptRecordSummary.After(reviewed.Record, record, record == null ? null : ScriptChangeRecords.Keep(record), host.ScriptStarted, HistoryCapture.Active && host.Result?.Committed != false, host.Result?.Committed, commitAsked);
    }

    /// <summary>The write calls the review found, for the question that asks the user to confirm a writing run.</summary>
    public static string WriteQuestionDetail(ScriptRunResultDto reviewed, string script)
    {
        var calls = reviewed.WriteCalls ?? new List<ScriptViolationDto>();
        if (calls.Count == 0) return "The review found no write call in the script (" + script.Length + " characters).";
        return "Its write calls: " + string.Join(", ", calls.Take(10).Select(c => c.Symbol + " (line " + c.Line + ")"))
            + (calls.Count > 10 ? ", and " + (calls.Count - 10) + " more" : string.Empty) + ".";
    }

    /// <summary>
    /// Runs a reviewed request in the script host inside the Tekla gate and folds what the host
    /// reported into <paramref name="reviewed"/>. The audit record is written first, or nothing runs.
    /// <paramref name="recheck"/>, when given, runs once the gate is held: a reason it returns stops the run.
    /// </summary>
    public static ScriptRunResultDto RunInHost(ScriptSettings settings, TeklaGate gate, ILogger logger, ScriptHostRequest request,
        ScriptRunResultDto reviewed, string toolLabel,
        (string Name, string Scope, string Project, string Path, int Revision, string Hash, DateTime ApprovedUtc, string ApprovedBy)? identity,
        CancellationToken cancellationToken, Func<string>? recheck)
    {
        if (settings.RequireUndoRecord && request.AllowWrites && reviewed.Record?.Undoable != true)
        {
            reviewed.Success = false;
            reviewed.Message = "The script was NOT run: this server runs only writes it records for an undo (" + ScriptSettings.RequireUndoRecordVariable + "). " + reviewed.Record?.Note;
            return reviewed;
        }
        string auditPath = ScriptAudit.PathFor(settings.AuditFolder, reviewed.ScriptSha256);
        var started = DateTime.UtcNow;
        try
        {
            ScriptAudit.Write(auditPath, new { startedUtc = started, tool = toolLabel, savedTool = identity?.Name, revision = identity?.Revision, contentHash = identity?.Hash, request.AllowWrites, request.Commit, arguments = request.ArgumentsJson, script = request.Script });
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("The script was NOT run: its audit record could not be written to '" + auditPath + "' (" + ex.Message + ").", ex);
        }
        reviewed.AuditFile = auditPath;

        string? refused = null;
        ModelChangeTap.Tap? tap = null;
        bool arrived = false;
        ScriptHostOutcome? host = gate.Run(() =>
        {
            refused = recheck?.Invoke();
            if (refused != null) return null;
            // A commit's change events are taken from here on and waited for inside the gate, so no other tool's commit joins them.
            using (tap = request.Commit ? ModelChangeTap.Begin() : null)
            {
                var outcome = ScriptRunner.Run(request, typeof(ScriptTools).Assembly.Location, reviewed.ScriptSha256, cancellationToken, logger);
                arrived = tap != null && outcome.Result?.Committed == true && tap.WaitForBatch(ScriptEventCheck.Wait);
                return outcome;
            }
        });
        if (refused != null)
        {
            reviewed.Success = false;
            reviewed.Message = refused;
            return reviewed;
        }

        ScriptHostResult? r = host!.Result;
        reviewed.Killed = host.Killed ? true : null;
        reviewed.HostExitCode = host.ExitCode;
        if (r != null)
        {
            reviewed.Compiled = r.Compiled;
            if (r.Diagnostics != null) reviewed.Diagnostics = r.Diagnostics;
            if (r.Violations != null) reviewed.Violations = r.Violations;
            reviewed.Output = r.Output;
            reviewed.OutputTruncated = r.OutputTruncated ? true : null;
            if (r.ResultJson != null)
                try { using (var doc = JsonDocument.Parse(r.ResultJson)) reviewed.Result = doc.RootElement.Clone(); }
                catch (JsonException) { reviewed.ResultText ??= r.ResultJson; }
            reviewed.ResultSource = r.ResultSource;
            reviewed.ResultType = r.ResultType;
            reviewed.ResultText ??= r.ResultText;
            reviewed.ResultTruncated = r.ResultTruncated ? true : null;
            reviewed.ResultError = r.ResultError;
            reviewed.Exception = r.Exception;
            reviewed.TimedOut = r.TimedOut ? true : null;
            reviewed.Committed = r.Committed;
            reviewed.WorkPlane = r.WorkPlane;
            reviewed.CompiledAgainst = r.CompiledAgainst;
            reviewed.TimingsMs = r.TimingsMs.Count > 0 ? r.TimingsMs : null;
            reviewed.Offline = r.Offline ? true : null;
            reviewed.Warnings.AddRange(r.Warnings);
            if (r.CommitError != null) reviewed.Warnings.Add("Commit: " + r.CommitError);
        }
        else
        {
            reviewed.Output = host.PartialOutput;
            reviewed.OutputTruncated = host.PartialOutputTruncated ? true : null;
        }
        reviewed.Record = RecordAfter(reviewed, host, request.Commit, tap, arrived);
        reviewed.Success = r != null && r.Error == null && r.Exception == null && !host.Killed && !r.TimedOut;
        if (!reviewed.Success) reviewed.HostDiagnostics = string.IsNullOrWhiteSpace(host.StderrTail) ? null : host.StderrTail.Trim();
        if (host.FolderKept) reviewed.TempFolder = host.Folder;
        reviewed.Message = host.Killed ? "The script host was KILLED: " + host.KillReason + (host.ScriptStarted ? ". What the script wrote before stays in the model." : "; the script had not started.")
            : r == null ? "The script host ended without a result (exit code " + (host.ExitCode?.ToString() ?? "unknown") + "); see hostDiagnostics."
            : r.Error ?? (r.Exception != null ? "The script threw " + r.Exception.Type + ": " + r.Exception.Message
            : r.TimedOut ? "The script was stopped at its time limit."
            : "The script ran" + (r.Committed == true ? " and the model was committed." : "."));
        try
        {
            ScriptAudit.Write(auditPath, new { startedUtc = started, endedUtc = DateTime.UtcNow, tool = toolLabel, savedTool = identity?.Name, revision = identity?.Revision, contentHash = identity?.Hash, request.AllowWrites, request.Commit, arguments = request.ArgumentsJson, script = request.Script, reviewed.Success, reviewed.Message, host.Killed, stderrTail = host.StderrTail });
        }
        catch (Exception ex)
        {
            reviewed.Warnings.Add("The audit record could not be updated (" + ex.Message + ").");
        }
        logger.LogInformation("{Tool}: script {Hash} ran in the host -> {Success}: {Message}", toolLabel, reviewed.ScriptSha256, reviewed.Success, reviewed.Message);
        return reviewed;
    }
}
