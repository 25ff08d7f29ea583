using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Records an ordinary tool call that committed a model change in the change history,
/// so the change can be undone like a plan run.
/// </summary>
public static class DirectCallHistory
{
    /// <summary>The step identifier and entry kind of a recorded call.</summary>
    public const string StepId = "call";

    /// <summary>
    /// Tools that are never recorded by this path: the plan operations keep their own
    /// history records.
    /// </summary>
    public static readonly IReadOnlyCollection<string> Excluded = new HashSet<string>(StringComparer.Ordinal)
    {
        "obdedor_run_plan", "obdedor_undo_plan",
        "obdedor_call_tool", "obdedor_commit_changes",
    };

    /// <summary>
    /// Whether a call is recorded: a model-changing tool outside the exclusion, run with
    /// <c>commit: true</c> and not as a dry run.
    /// </summary>
    public static bool Records(McpServerTool? tool,
        IDictionary<string, JsonElement> arguments, bool mayChangeModel)
    {
        if (tool is null || !mayChangeModel || Excluded.Contains(tool.ProtocolTool.Name)) return false;
        // Only an explicit commit makes a call recordable; a missing or false commit returns false
        // before dryRun is read, and a commit that is also a dry run is not recorded either.
        if (ModelChangingCalls.EffectiveBool(tool, arguments, "commit").GetValueOrDefault())
            return !ModelChangingCalls.EffectiveBool(tool, arguments, "dryRun").GetValueOrDefault();
        return false;
    }

    /// <summary>
    /// Starts capturing a call that will be recorded; <c>null</c> when recording is off or
    /// the call is not recorded.
    /// </summary>
    public static Scope? Begin(IServiceProvider? services, McpServerTool? tool,
        IDictionary<string, JsonElement>? arguments, bool mayChangeModel)
    {
        HistorySettings? settings = services?.GetService<HistorySettings>();
        if (settings is null || !settings.RecordCalls || !Records(tool, arguments!, mayChangeModel)) return null;
        // The arguments are cloned so the scope keeps its own copies after the caller's JSON
        // document is released, since the entry is built only once the call has finished.
        Dictionary<string, JsonElement> copy = (arguments ?? new Dictionary<string, JsonElement>())
            .ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal);
        return new Scope(tool!.ProtocolTool.Name, copy, HistoryCapture.Begin());
    }

    /// <summary>
    /// Writes the history entry of a finished call and returns its run identifier, or
    /// <c>null</c> when nothing was recorded.
    /// </summary>
    public static string? End(IServiceProvider? services, Scope scope, CallToolResult? result, string? callId, string? client)
    {
        ILogger? logger = services?.GetService<ILoggerFactory>()?.CreateLogger("ChangeHistory");
        try
        {
            // A capture that already recorded a run, such as a plan run inside the call, is not
            // recorded a second time; a missing result leaves nothing to classify.
            if (result is null || scope.Capture.RunRecorded) return null;
            TeklaModelService? modelService = services?.GetService<TeklaModelService>();
            if (modelService is null) return null;
            ConnectionLibrarySettings? library = services!.GetService<ConnectionLibrarySettings>();
            if (library is null) return null;

            PlanHistoryEntry? entry = BuildEntry(scope, result, callId, client);
            if (entry is null) return null;

            (List<string> ids, Dictionary<string, List<string>> udas) = PlanHistory.FingerprintTargets(entry);
            (string modelName, string modelPath, Dictionary<string, Dictionary<string, string>> fingerprints, string? fingerprintError)
                = ExecuteFingerprints(modelService, ids, udas);
            PlanHistory.ApplyFingerprints(entry, fingerprints, fingerprintError);
            entry.ModelName = modelName;
            entry.ModelPath = modelPath;
            string file = PlanHistory.Write(PlanHistory.Folder(library, modelName, modelPath), entry);
            logger?.LogInformation("{Tool}: recorded for undo as run {RunId} in {File} ({Summary}).",
                scope.Tool, entry.RunId, file, entry.Summary);
            return entry.RunId;
        }
        catch (Exception ex)
        {
            // Recording must never fail the tool call itself, so any error here is logged and the
            // call simply goes unrecorded.
            logger?.LogWarning(ex, "{Tool}: the call could not be recorded in the change history.", scope.Tool);
            return null;
        }
    }

    /// <summary>
    /// Records a write made by a nested call whose answer is an object rather than a tool
    /// result.
    /// </summary>
    public static string? RecordNested(IServiceProvider? services, string tool,
        IReadOnlyDictionary<string, JsonElement> arguments, object answer, string? client)
    {
        HistorySettings? settings = services?.GetService<HistorySettings>();
        if (settings is null || !settings.RecordCalls) return null;

        var scope = new Scope(tool,
            arguments.ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal),
            HistoryCapture.Begin());
        CallToolResult result;
        try
        {
            result = new CallToolResult
            {
                Content = new List<ContentBlock>(1)
                {
                    new TextContentBlock { Text = JsonSerializer.Serialize(answer, answer.GetType(), ToolJson.Options) },
                },
            };
        }
        catch (Exception ex)
        {
            services!.GetService<ILoggerFactory>()?.CreateLogger("ChangeHistory")
                .LogWarning(ex, "{Tool}: the nested write could not be recorded.", tool);
            // On a serialization failure the capture is still disposed, so no collector stays open
            // after the method returns.
            scope.Dispose();
            return null;
        }
        // The capture is closed before End runs, so End sees the completed collector and the
        // nested write is not captured further.
        scope.Dispose();
        return End(services, scope, result, null, client);
    }

    /// <summary>
    /// Builds the history entry of a call that answered ok or failed; <c>null</c> for any
    /// other outcome or when nothing was captured.
    /// </summary>
    internal static PlanHistoryEntry? BuildEntry(Scope scope, CallToolResult result, string? callId, string? client)
    {
        string? text = result.Content?
            .OfType<TextContentBlock>()
            .Select(block => block.Text)
            .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
        JsonObject? answer = PlanDispatch.FirstObject(result);

        string outcome = PlanSteps.Classify(result.IsError.GetValueOrDefault(), text, answer).Item1;
        if (outcome is not ("ok" or "failed")) return null;
        // obdedor_run_script gives its commit at the answer's top, with no summary, and leaves it out when its script never
        // reached the commit; only committed writes go into the change history, so a run that did not commit leaves no entry.
        if (scope.Tool == ScriptTools.ToolName && PlanHistory.Bool(answer, "committed") != true) return null;

        List<string> ids = PlanSteps.Ids(answer);
        bool creating = PlanSteps.CreatingTools.Contains(scope.Tool);
        List<string> created = creating
            ? PlanSteps.CreatedByStep([(scope.Tool, (IReadOnlyList<string>)ids, scope.Arguments)])[0]
            : new List<string>();
        // A caller-supplied call id becomes the run id only when it is well formed and can be
        // claimed; otherwise a fresh id is drawn, so a reused or malformed id never names a second
        // entry.
        string runId = callId is not null && PlanHistory.IsValidRunId(callId) && PlanHistory.ClaimRunId(callId)
            ? callId
            : PlanHistory.NewRunId();

        JsonObject? summary = PlanHistory.Prop(answer, "summary") as JsonObject;
        // With no summary object the call counts as committed, and a summary lacking a committed
        // flag also defaults to true; only an explicit false marks it uncommitted.
        bool committed = summary is null || PlanHistory.Bool(summary, "committed").GetValueOrDefault(true);
        string? commitMessage = scope.Arguments.TryGetValue("commitMessage", out JsonElement message)
            && message.ValueKind == JsonValueKind.String
                ? message.GetString()
                : null;

        var step = new PlanHistoryStepInput(StepId, scope.Tool, outcome, true, creating, scope.Arguments, answer, created)
        {
            Captured = scope.Capture,
        };
        PlanHistoryEntry entry = PlanHistory.BuildRun(runId, DateTime.UtcNow, [step], committed, commitMessage,
            null, null, null, client);
        // An entry with nothing to undo is dropped, so calls that touched no objects leave no
        // history record.
        if (PlanHistory.IsEmpty(entry)) return null;

        entry.Kind = StepId;
        entry.Tool = scope.Tool;
        // The answer's message is preferred; the raw text is used only when the answer is not a
        // JSON object, and the summary is trimmed and cut to 160 characters.
        string? said = PlanHistory.Str(answer, "message") ?? (answer is null ? text : null);
        entry.Summary = string.IsNullOrWhiteSpace(said) ? entry.Summary : PlanSteps.Cut(said!.Trim(), 160);
        return entry;
    }

    /// <summary>
    /// Kept out of line so the closure over the model is compiled only when fingerprints are
    /// actually read.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (string, string, Dictionary<string, Dictionary<string, string>>, string?) ExecuteFingerprints(
        TeklaModelService modelService, List<string> ids, Dictionary<string, List<string>> udas)
    {
        return modelService.Execute<(string, string, Dictionary<string, Dictionary<string, string>>, string?)>(
            "change history",
            (Model model) =>
            {
                (string name, string path) = PlanHistoryOperations.Identify(model);
                try
                {
                    return (name, path,
                        PlanHistoryOperations.Fingerprints(model, ids, udas, 20000, TimeSpan.FromSeconds(30)),
                        null);
                }
                catch (Exception ex)
                {
                    // A fingerprint failure does not fail the record: the entry keeps the model
                    // name and path, gets no fingerprints, and carries the error text instead.
                    return (name, path, new Dictionary<string, Dictionary<string, string>>(),
                        "the fingerprints could not be read: " + ex.Message);
                }
            });
    }

    /// <summary>A call being captured for the change history.</summary>
    public sealed class Scope : IDisposable
    {
        public Scope(string tool, IReadOnlyDictionary<string, JsonElement> arguments, HistoryCapture.Collector capture)
        {
            Tool = tool;
            Arguments = arguments;
            Capture = capture;
        }

        public string Tool { get; }

        public IReadOnlyDictionary<string, JsonElement> Arguments { get; }

        public HistoryCapture.Collector Capture { get; }

        public void Dispose()
        {
            Capture.Dispose();
        }
    }
}
