using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Semantic;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;
using TeklaModel = Tekla.Structures.Model.Model;

namespace TeklaMcpServer.Tools;

/// <summary>
/// After-write verification of model-changing tool calls. Every object a call created is tagged with an
/// origin UDA naming the call, the tool, the plan step and the time; the created objects are read back and
/// compared with what was asked for, and any drift comes back in the same answer as a verification, next to
/// a 3D picture of the new parts.
///
/// <para>Everything here is best effort: a read-back, tag or picture failure is logged and never turns a
/// finished write into an error.</para>
/// </summary>
public static class PostWriteCheck
{
    /// <summary>Answer key of the report: the schema's own name for verification results.</summary>
    public const string ResultKey = "verification";

    /// <summary>Key used when the answer already carries a "verification" key of its own; the existing
    /// result keeps its place and the new one gets this name.</summary>
    public const string FallbackKey = "postWriteVerification";

    /// <summary>Answer key of the before/after delta attached to an answer that drew a picture.</summary>
    public const string DeltaKey = "delta";

    /// <summary>Most objects named in the call's arguments that are drawn around the new parts.</summary>
    public const int MaxContextObjects = 60;

    /// <summary>Most created objects drawn in the picture; the rest are still counted in the delta.</summary>
    public const int MaxPictureObjects = 150;

    /// <summary>Width in pixels of the post-write 3D picture.</summary>
    public const int PictureWidthPx = 900;

    /// <summary>Tools whose answer gets a post-write picture of what they made.</summary>
    public static readonly IReadOnlyCollection<string> PictureTools =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "obdedor_create_parts",
            "obdedor_apply_connection",
            "obdedor_run_plan",
            "obdedor_add_stiffeners",
            "obdedor_build_end_plate_connection",
            "obdedor_build_beam_to_beam_connection",
            "obdedor_build_fin_plate_connection",
            "obdedor_build_plate_connection",
            "obdedor_build_splice_connection",
            "obdedor_build_gusset_connection",
            "obdedor_build_base_plate_connection",
            "obdedor_build_cap_plate_connection"
        };

    /// <summary>Tools whose created objects are read back and compared with what was asked for.</summary>
    public static readonly IReadOnlyCollection<string> ReadBackTools =
        new HashSet<string>(PictureTools.Concat(new[] { "obdedor_create_bolt_group", "obdedor_create_weld", "obdedor_add_fitting" }), StringComparer.Ordinal);

    /// <summary>Argument keys whose string or numeric values are treated as model object references.</summary>
    private static readonly HashSet<string> MemberKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "primary", "secondary", "column", "beam", "beams", "brace", "braces", "first", "second",
        "main", "members", "guid", "guids", "parts", "joints", "targets"
    };

    /// <summary>Tools whose read-back also checks the gaps between the new parts.</summary>
    public static readonly IReadOnlyCollection<string> GapCheckTools =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "obdedor_create_parts"
        };

    private static readonly HashSet<string> LoggedTagSkips = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Opens the post-write scope of a model-changing call, or returns null when there is nothing to check
    /// or tag (a dry run, or both verification and origin tags switched off).
    /// </summary>
    public static PostWriteScope? Begin(IServiceProvider? services, McpServerTool tool, IDictionary<string, JsonElement>? arguments, bool mayChangeModel, string callId)
    {
        try
        {
            // The scope is opened only when verification or origin tagging is switched on and the
            // tool may change the model.
            if (tool is null || !mayChangeModel || (services?.GetService<PostWriteSettings>() is not { } settings) || (!settings.Verify && !settings.OriginTag ))
            {
                return null;
            }

            // A dry run changes nothing, so there is nothing to tag or read back.
            if (ModelChangingCalls.EffectiveBool(tool, arguments, "dryRun") == true)
            {
                return null; // dryRun: nothing changes and no scope is opened
            }

            return PostWriteScope.Begin(tool.ProtocolTool.Name, callId);
        }
        catch (Exception)
        {
            // Opening a scope must never fail the call; any error simply means the call runs
            // without post-write checks.
            return null;
        }
    }

    /// <summary>
    /// Checks one step of a plan or a script: tags what it created and reads it back. A script's answer has
    /// no "created" field, so its created ids come from the script's change record.
    /// </summary>
    public static WriteVerificationDto? AfterStep(IServiceProvider services, string tool,
        IReadOnlyDictionary<string, JsonElement>? arguments, JsonObject answer, string? planStep, bool trial)
    {
        if (tool == "obdedor_run_script")
        {
            var created = ScriptCreated(answer);
            if (created.Count == 0)
            {
                return null;
            }

            // A trial step is read back but not tagged; tag is the negation of trial.
            return Process(services, tool, arguments, answer, planStep,
                OriginTag.Format(tool, null, planStep, DateTime.UtcNow), !trial, false, record: true, createdOverride: created);
        }

        // run_plan is never checked as a step here, only the creating tools it dispatches.
        if (!PlanSteps.CreatingTools.Contains(tool) || tool == "obdedor_run_plan")
        {
            return null;
        }

        return Process(services, tool, arguments, answer, planStep,
            OriginTag.Format(tool, null, planStep, DateTime.UtcNow), !trial, false, record: true);
    }

    /// <summary>
    /// Checks a model-changing tool called inside another tool's scope: the inner call's objects are tagged
    /// and read back, and the result is added to the open scope's checks.
    /// </summary>
    public static void AfterInner(IServiceProvider? services, string tool, IReadOnlyDictionary<string, JsonElement>? arguments,
        CallToolResult result, string label)
    {
        try
        {
            // Inner checks need an open scope to record into; without one, or on a dry run, the
            // inner call is left alone.
            if (tool == "obdedor_run_plan" || !PlanSteps.CreatingTools.Contains(tool) || IsTrue(arguments, "dryRun") || PostWriteScope.Current is not { } scope)
            {
                return;
            }

            var innerAnswer = PlanDispatch.FirstObject(result);
            // The inner call counts as committed only when its commit argument is JSON true.
            var innerCommitted = IsTrue(arguments, "commit");
            // The inner tag carries the outer call's id, so nested objects trace back to the call
            // the user made.
            Process(services, tool, arguments, innerAnswer, label, OriginTag.Format(tool, scope.CallId, null, DateTime.UtcNow), true, innerCommitted);
        }
        catch (Exception ex)
        {
            var logger = Log(services);
            // Logged only; an inner check failure never reaches the outer tool's result.
            logger?.LogWarning(ex, "Post-write check of {Tool} inside {Outer} failed; the build is unaffected.", tool,
                PostWriteScope.Current?.Tool);
        }
    }

    /// <summary>
    /// The outermost funnel's last step: merges the scope's checks (or the call's own check when the scope
    /// holds none) into the answer, commits pending origin tags, and adds a picture of what was made. A
    /// "verification" key the answer already carries keeps its place and the new one goes under
    /// "postWriteVerification". The answer is returned unchanged when nothing was checked or created.
    /// Never fatal.
    /// </summary>
    public static CallToolResult AfterCall(IServiceProvider? services, PostWriteScope? scope, McpServerTool? tool,
        IDictionary<string, JsonElement>? arguments, CallToolResult result)
    {
        try
        {
            if (tool is null || (services?.GetService<PostWriteSettings>() is not { } settings))
            {
                return result;
            }

            string name = tool.ProtocolTool.Name;
            var obj = PlanDispatch.FirstObject(result);
            if (obj is null)
            {
                return result;
            }

            // The first non-blank text block is passed to Classify together with the error flag to
            // derive the status.
            string? first = result.Content?.OfType<TextContentBlock>().Select(t => t.Text).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
            (string status, _) = PlanSteps.Classify(result.IsError == true, first, obj);
            bool isPlan = name == "obdedor_run_plan";
            string? mode = isPlan ? (Prop(obj, "mode") as JsonValue)?.ToString() : null;
            JsonNode? verification = null;
            List<string> created = new();

            // Collects the verdict and the created ids: the scope's accumulated checks when it holds any,
            // otherwise the call's own check, then commits the origin tags when the answer was committed.
            void Merge()
            {
                // Checks recorded during the call take precedence. Only when none were recorded is
                // the call's own answer checked, so a step is never counted twice.
                if (scope!.Checks.Count > 0)
                {
                    if (settings.Verify) verification = ToNode(WriteVerification.Summarize(scope.Checks, settings.ToleranceMm));
                    created.AddRange(scope.Created);
                }
                else
                {
                    bool scriptChecked = false;

                    // A script has no "created" field: its created ids come from the script's change record.
                    if (name == "obdedor_run_script" && status is "ok" or "failed")
                    {
                        var scriptCreated = ScriptCreated(obj);
                        if (scriptCreated.Count > 0)
                        {
                            scriptChecked = true;
                            // The arguments are copied into an ordinal read-only dictionary
                            // because Process takes that type.
                            var scriptArgs = arguments is null ? null : new Dictionary<string, JsonElement>(arguments, StringComparer.Ordinal);
                            // The commit argument is used only when the answer says nothing about
                            // committing.
                            var scriptCommitted = AnswerCommitted(obj, ModelChangingCalls.EffectiveBool(tool, arguments, "commit") == true);
                            var scriptVerification = Process(services, name, scriptArgs, obj, null, OriginTag.Format(name, scope.CallId, null, DateTime.UtcNow),
                                true, scriptCommitted, record: false, createdOverride: scriptCreated);
                            if (scriptVerification is not null && settings.Verify)
                            {
                                verification = ToNode(scriptVerification);
                            }
                        }
                    }

                    if (!scriptChecked && !isPlan && status is "ok" or "failed" && PlanSteps.CreatingTools.Contains(name))
                    {
                        var innerArgs = arguments is null ? null : new Dictionary<string, JsonElement>(arguments, StringComparer.Ordinal);
                        var innerCommitted = AnswerCommitted(obj, ModelChangingCalls.EffectiveBool(tool, arguments, "commit") == true);
                        var innerVerification = Process(services, name, innerArgs, obj, null, OriginTag.Format(name, scope.CallId, null, DateTime.UtcNow), true, innerCommitted, record: false);
                        if (innerVerification is not null && settings.Verify)
                        {
                            // For non-picture tools the verification is attached only on drift, so
                            // a matching read-back adds nothing to the answer.
                            if (PictureTools.Contains(name) || innerVerification.Status == "drifted")
                            {
                                verification = ToNode(innerVerification);
                            }
                        }

                        created.AddRange(CreatedBy(name, innerArgs, obj));
                    }
                }

                // Tags written after the call's own commit would stay pending. They are committed
                // only when the answer itself reports a commit; a silent answer counts as not
                // committed here.
                if (scope.TagsNeedCommit && AnswerCommitted(obj, false))
                {
                    CommitTags(services, name);
                }
            }

            // Merge reads and tags through the model, so it runs inside the gate when one is
            // registered. Without a gate it runs directly on this thread.
            if (services.GetService<TeklaGate>() is { } gate)
            {
                gate.Run(() => { Merge(); return 0; });
            }
            else
            {
                Merge();
            }

            if (verification is null && created.Count == 0)
            {
                return result;
            }

            // The fallback name is used only when a new verification is being written and the
            // answer already has a "verification" key of its own. Otherwise the answer's own key
            // is never overwritten.
            string key = obj.ContainsKey(ResultKey) && verification is not null ? FallbackKey : ResultKey;
            if (verification is not null)
            {
                obj[key] = verification;
                string? st_ = (Prop(verification as JsonObject, "status") as JsonValue)?.ToString();
                if (st_ == "drifted")
                {
                    // On drift a sentence with the maximum offset and tolerance is appended to the
                    // message. This happens only when the message is a readable string.
                    if (Prop(obj, "message") is JsonValue mv_ && mv_.TryGetValue<string>(out string? m_))
                    {
                        // maxOffsetMm is optional; a missing or non-numeric value passes null to
                        // the sentence.
                        double? max = Prop(verification as JsonObject, "maxOffsetMm") is JsonValue xv_ && xv_.TryGetValue<double>(out double x_) ? x_ : null;
                        obj["message"] = m_ + WriteVerification.Sentence(st_, max, settings.ToleranceMm);
                    }
                }
            }

            // The picture is drawn only for a finished call that did not roll back, and for a plan only
            // when it actually ran.
            bool rolledBack = Prop(obj, "rolledBack") is JsonValue rv_ && rv_.TryGetValue<bool>(out bool rb_) && rb_;
            // Plans are pictured only in "run" mode. Nothing is pictured after a rollback, an
            // error result, or a status other than ok or failed.
            bool allowed = (!isPlan || mode == "run") && !rolledBack && status is "ok" or "failed" && result.IsError != true;

            // Verification being non-null tells WithPicture that the answer text must be rewritten
            // even when no picture is drawn.
            return WithPicture(services, settings, name, obj, result, created, ContextIds(arguments), allowed, verification is not null);
        }
        catch (Exception ex)
        {
            var logger = Log(services);
            logger?.LogWarning(ex, "Post-write check of {Tool} failed; the tool's own result is unaffected.", tool?.ProtocolTool.Name);
            return result;
        }
    }

    /// <summary>Whether the answer reports a commit (in its summary or at the top); when it says nothing
    /// about committing, <paramref name="whenSilent"/>.</summary>
    internal static bool AnswerCommitted(JsonObject? answer, bool whenSilent)
    {
        if (Prop(answer, "summary") is JsonObject summary && Prop(summary, "committed") is JsonValue inner && inner.TryGetValue<bool>(out bool innerCommitted))
        {
            return innerCommitted;
        }

        if (Prop(answer, "committed") is JsonValue top && top.TryGetValue<bool>(out bool committed))
        {
            return committed;
        }

        // A "committed" key that is not a boolean at either level counts as not committed. Only an
        // answer with no such key at all falls back to whenSilent.
        if (answer is null || !answer.Any(p => string.Equals(p.Key, "committed", StringComparison.OrdinalIgnoreCase)))
        {
            return whenSilent;
        }

        // Reached only when some case variant of "committed" exists but holds no readable boolean.
        return false;
    }

    /// <summary>The ids a script created, from its change record; empty when it has none.</summary>
    internal static List<string> ScriptCreated(JsonObject answer) =>
        PlanHistory.ScriptRecordOf(answer)?.Created.ToList() ?? new List<string>();

    /// <summary>The ids of the objects a creating tool made, as its answer reports them.</summary>
    internal static List<string> CreatedBy(string tool, IReadOnlyDictionary<string, JsonElement>? arguments, JsonObject? answer)
    {
        if (!PlanSteps.CreatingTools.Contains(tool) || answer is null)
        {
            return new List<string>();
        }

        var ids = PlanSteps.CreationIds(tool, PlanSteps.Ids(answer), answer);
        // CreatedBy takes a single step and returns the list for that step only.
        return PlanSteps.CreatedByStep([(tool, ids, arguments)])[0];
    }

    /// <summary>
    /// Tags the created objects with their origin and, for the tools that are read back, compares them
    /// with what the answer says was planned. The result is added to the open scope when
    /// <paramref name="record"/> is set.
    /// </summary>
    private static WriteVerificationDto? Process(IServiceProvider? services, string tool, IReadOnlyDictionary<string, JsonElement>? arguments,
        JsonObject? answer, string? label, string tagValue, bool tag, bool committed, bool record = true, IReadOnlyList<string>? createdOverride = null)
    {
        var logger = Log(services);
        try
        {
            if (services?.GetService<PostWriteSettings>() is not { } settings || services.GetService<TeklaModelService>() is not { } modelService)
            {
                return null;
            }

            var created = createdOverride?.ToList() ?? CreatedBy(tool, arguments, answer);
            if (created.Count == 0)
            {
                return null;
            }

            var scope = PostWriteScope.Current;
            // Objects the open scope already tagged are skipped, so nested calls never write the
            // same origin tag twice.
            var toTag = settings.OriginTag && tag
                ? created.Where(id => scope?.WasTagged(id) != true).ToList()
                : new List<string>();
            bool scripted = createdOverride is not null;
            // Script output is always read back when verification is on, even though run_script is
            // not in ReadBackTools.
            bool verify = settings.Verify && (ReadBackTools.Contains(tool) || scripted);
            string? spent = scope?.BudgetSpent;
            // Read-back only happens when the scope's budget is not spent. It is limited to the
            // objects the scope has left, or 2000 when no scope is open. Objects past the limit
            // stay unread, and the comparison then says the budget was spent.
            var toRead = verify && spent is null ? created.Take(scope?.ObjectsLeft ?? 2000).ToList() : new List<string>();
            if (toRead.Count == 0 && toTag.Count == 0)
            {
                // Nothing to read or tag: a "not checked" verdict is still recorded when
                // verification applies, so the answer explains why it is missing.
                return verify ? Record(scope, label, WriteVerification.NotCheckedBecause(spent ?? "nothing to read", settings.ToleranceMm), created, record) : null;
            }

            // Tagging needs the UDA catalog; without it the tag list passed on is empty and only
            // the read-back runs.
            var catalog = toTag.Count > 0 ? services.GetService<UdaCatalog>() : null;
            // Gap checks run for the gap-check tools and for scripts. Contact checks run only for
            // scripts.
            var outcome = Execute(modelService, toRead, verify && (GapCheckTools.Contains(tool) || scripted),
                scope?.TimeLeft ?? PostWriteScope.Budget, catalog is null ? new List<string>() : toTag, tagValue,
                settings.OriginUda, catalog, logger, verify && scripted);
            scope?.NoteRead(outcome.Read?.Count ?? 0);
            if (outcome.Tagged.Count > 0)
            {
                scope?.NoteTagged(outcome.Tagged);
                // Tags written by a committed inner call are committed once, at the end of the
                // outer call, through CommitTags.
                if (committed && scope is not null)
                {
                    scope.TagsNeedCommit = true; // the tag writes are committed at the end of the call
                }
            }

            if (outcome.TagReason is { } reason)
            {
                // The tag-skip reason is logged only the first time for each UDA and reason pair,
                // to keep repeated calls from flooding the log.
                LogTagSkipOnce(logger, settings.OriginUda, reason);
            }

            if (!verify)
            {
                return null;
            }

            if (outcome.Read is not { } read)
            {
                return Record(scope, label, WriteVerification.NotCheckedBecause(outcome.ReadError ?? spent ?? "the objects could not be read back", settings.ToleranceMm), created, record);
            }

            // Planned geometry is taken from the answer itself, limited to the ids that were
            // created.
            var planned = WriteVerification.PlannedFromAnswer(answer, new HashSet<string>(created, StringComparer.OrdinalIgnoreCase));
            var check = WriteVerification.WithContacts(
                WriteVerification.Compare(created, planned, read.Shapes, read.Gaps, settings.ToleranceMm,
                    read.StoppedReason ?? spent ?? (toRead.Count < created.Count ? "the read-back budget of this call was spent" : null)),
                read.ContactsChecked);
            if (check.Status == "drifted")
            {
                logger?.LogWarning("Post-write check of {Tool}{Label}: drifted, up to {Max} mm: {Details}", tool,
                    label is null ? string.Empty : " " + label, check.MaxOffsetMm, string.Join(" | ", check.Details ?? Array.Empty<string>()));
            }

            return Record(scope, label, check, created, record);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Post-write check of {Tool} failed; the write is unaffected.", tool);
            return null;
        }
    }

    /// <summary>Adds the check to the open scope when asked to, and passes it on.</summary>
    private static WriteVerificationDto Record(PostWriteScope? scope, string? label, WriteVerificationDto check, IReadOnlyList<string> created, bool record)
    {
        if (record && scope is not null)
        {
            scope.AddCheck(label ?? "write", check, created);
        }

        return check;
    }

    /// <summary>Reads back and tags the objects on the model thread; each half fails on its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Outcome Execute(TeklaModelService modelService, List<string> readIds, bool gapCheck, TimeSpan budget,
        List<string> toTag, string tagValue, string udaName, UdaCatalog? catalog, ILogger? logger, bool contactCheck = false) =>
        modelService.Execute<Outcome>("post-write check", (TeklaModel model) =>
        {
            PostWriteRead? read = null;
            string? readError = null;
            if (readIds.Count > 0)
            {
                try
                {
                    // A read failure is kept as a reason string so tagging below still runs in the
                    // same pass.
                    read = PostWriteReader.Read(model, readIds, gapCheck, readIds.Count, budget, contactCheck);
                }
                catch (Exception ex)
                {
                    readError = "the read-back failed: " + ex.Message;
                }
            }

            var tagged = new List<string>();
            string? tagReason = null;
            if (toTag.Count > 0 && catalog is not null)
            {
                try
                {
                    (tagged, _, tagReason) = PostWriteReader.Tag(model, toTag, tagValue, udaName, catalog, logger ?? NullLogger.Instance);
                }
                catch (Exception ex)
                {
                    // A tagging failure becomes a reason and is logged once; the read-back result
                    // is kept.
                    tagReason = "tagging failed: " + ex.Message;
                }
            }

            return new Outcome(read, readError, tagged, tagReason);
        });

    /// <summary>Commits the pending origin tags of a call whose own commit came before them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CommitTags(IServiceProvider services, string tool)
    {
        try
        {
            var modelService = services.GetService<TeklaModelService>();
            if (modelService is null)
            {
                return;
            }

            ILogger logger = Log(services) ?? NullLogger.Instance;
            // The commit message names the tool so the origin-tag commit can be told apart in the
            // model history.
            modelService.Execute("post-write commit", (TeklaModel model) =>
                ModelEditOperations.TryCommit(model, "MCP: origin tags of " + tool, "origin tags", logger));
        }
        catch (Exception ex)
        {
            // A failed commit leaves the tags pending in the model; the tool's result is
            // untouched.
            Log(services)?.LogWarning(ex, "The origin tags of {Tool} could not be committed; they are pending in the model.", tool);
        }
    }

    /// <summary>Logs once per UDA and reason why the origin tag could not be written.</summary>
    private static void LogTagSkipOnce(ILogger? logger, string uda, string reason)
    {
        lock (LoggedTagSkips)
        {
            // The key joins the UDA and the reason with "|", so the same reason for a different
            // UDA is still logged. The set lives for the whole process.
            if (!LoggedTagSkips.Add(uda + "|" + reason))
            {
                return;
            }
        }

        logger?.LogInformation("Origin tag {Uda} not written: {Reason}. Define it as a string UDA for parts, bolts and welds to have every object the server creates tagged (writes.originTag=false turns this off).", uda, reason);
    }

    /// <summary>
    /// The model objects the call's arguments refer to: GUIDs anywhere, and ids (up to 10 digits, or
    /// positive numbers) under the member keys; at most <see cref="MaxContextObjects"/>, 8 levels deep.
    /// </summary>
    internal static List<string> ContextIds(IDictionary<string, JsonElement>? arguments)
    {
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string id)
        {
            if (found.Count < MaxContextObjects && seen.Add(id))
            {
                found.Add(id);
            }
        }

        void Walk(JsonElement value, bool memberKey, int depth)
        {
            // The walk stops below depth 8 or once 60 ids are found, whichever comes first.
            if (depth > 8 || found.Count >= MaxContextObjects)
            {
                return;
            }

            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    var text = value.GetString()?.Trim() ?? string.Empty;
                    // A GUID is accepted under any key. A digit string of 1 to 10 characters is
                    // accepted only under a member key.
                    if (Guid.TryParse(text, out _) || (memberKey && text.Length is > 0 and <= 10 && text.All(char.IsDigit)))
                    {
                        Add(text);
                    }
                    break;
                case JsonValueKind.Number:
                    // A number counts only under a member key and only when it is a positive
                    // 64-bit integer. For example, 0, -3 and 2.5 are ignored.
                    if (memberKey && value.TryGetInt64(out long number) && number > 0)
                    {
                        Add(number.ToString(CultureInfo.InvariantCulture));
                    }
                    break;
                case JsonValueKind.Array:
                    foreach (var item in value.EnumerateArray())
                    {
                        Walk(item, memberKey, depth + 1);
                    }
                    break;
                case JsonValueKind.Object:
                    foreach (var property in value.EnumerateObject())
                    {
                        // Member-key status is decided again at every object level. Array items
                        // inherit it from their parent key.
                        Walk(property.Value, MemberKeys.Contains(property.Name), depth + 1);
                    }
                    break;
            }
        }

        foreach (var pair in arguments ?? new Dictionary<string, JsonElement>())
        {
            Walk(pair.Value, MemberKeys.Contains(pair.Key), 0);
        }

        return found;
    }

    /// <summary>
    /// Draws the new parts in orange among the members the call named, when the picture is switched on
    /// (or on auto and the client shows images) and the answer carries no image of its own. Otherwise the
    /// changed answer is written back as it is.
    /// </summary>
    private static CallToolResult WithPicture(IServiceProvider services, PostWriteSettings settings, string tool, JsonObject obj,
        CallToolResult result, List<string> created, List<string> context, bool allowed, bool changed)
    {
        var features = services.GetService<ClientFeatures>();
        var sketches = services.GetService<SketchStore>();
        // The picture is drawn only when the tool is a picture tool and objects were created. It
        // also needs the picture on, or on auto with a client that shows images. An answer that
        // already carries an image or resource link is never given a second one.
        bool draw = allowed && PictureTools.Contains(tool) && created.Count > 0 && features is not null && sketches is not null
            && (settings.Picture == "on" || settings.Picture == "auto" && features.Images)
            && !(result.Content ?? new List<ContentBlock>()).Any(b => b is ImageContentBlock or ResourceLinkBlock);
        if (!draw)
        {
            return changed ? Replace(result, obj) : result;
        }

        var logger = Log(services);
        try
        {
            var drawn = created.Take(MaxPictureObjects).ToList();
            var request = SketchValidation.Validate(
                drawn.Concat(context.Where(c => !created.Contains(c, StringComparer.OrdinalIgnoreCase))).ToList(),
                null, null, null, "iso", null, null, null, null, null, null, null, null, PictureWidthPx, null);
            var read = ExecuteSketch(services.GetRequiredService<TeklaModelService>(), request, logger);
            var createdSet = new HashSet<string>(created, StringComparer.OrdinalIgnoreCase);
            foreach (var part in read.Scene.Parts)
            {
                // A part is highlighted when either its id or its GUID is among the created ids,
                // ignoring case.
                if (createdSet.Contains(part.Id) || part.Guid is { } guid && createdSet.Contains(guid))
                {
                    part.Highlight = true;
                    part.LabelPriority = 0;
                }
                else
                {
                    // Context parts keep any label priority they already have; new parts always
                    // get the top priority 0.
                    part.LabelPriority ??= 2;
                }
            }

            // The delta is built from the unframed scene, so framing does not shrink the reported
            // boxes.
            obj[DeltaKey] = ToNode(Delta(read.Scene, created.Count, drawn.Count));

            var scene = read.Scene;
            string? framed = null;
            if (WritePictureFrame.FramesJoint(tool))
            {
                (scene, framed) = WritePictureFrame.Frame(read.Scene, drawn, 1000d);
            }

            var image = SketchRenderer.Render(scene, read.View, request.Options);
            // At most two smaller redraws when the PNG is over 409600 bytes, each at three
            // quarters of the width with a floor of 300 px. For example, 900 px becomes 675 and
            // then 506; a picture still too large after the second pass is sent as it is.
            for (int pass = 0; pass < 2 && image.Png.Length > 409600; pass++)
            {
                request.Options.WidthPx = Math.Max(300, (int)(request.Options.WidthPx * 0.75));
                image = SketchRenderer.Render(scene, read.View, request.Options);
            }

            // The caption counts the highlighted parts left after framing, not the objects
            // created.
            int highlighted = scene.Parts.Count(p => p.Highlight);
            string caption = string.Format(CultureInfo.InvariantCulture, "After {0}: {1} new part(s) in orange{2}, 3D at 1:{3}{4}",
                tool, highlighted,
                drawn.Count < created.Count ? string.Format(" (the first {0} of {1} objects made)", drawn.Count, created.Count) : string.Empty,
                image.Legend.ScaleOneTo,
                framed is null ? string.Empty : ", framed on the joint (members cut 1 m beyond the new parts)");
            return ToolImages.ToResult(new ImageToolResult(obj, [ToolImages.FromPng(image.Png, caption)]), features, sketches, tool);
        }
        catch (Exception ex)
        {
            logger?.LogInformation("Post-write picture of {Tool} not drawn: {Message}", tool, ex.Message);
            // A failed picture leaves a note of at most 200 characters in the answer instead of
            // failing the call.
            obj["pictureNote"] = "No picture of what was made: " + PlanSteps.Cut(ex.Message, 200);
            return Replace(result, obj);
        }
    }

    /// <summary>Reads the picture's geometry on the model thread.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static SketchRead ExecuteSketch(TeklaModelService modelService, SketchRequest request, ILogger? logger) =>
        modelService.Execute<SketchRead>("post-write picture", (TeklaModel model) =>
            SketchGeometryReader.Read(model, request, logger ?? NullLogger.Instance));

    /// <summary>
    /// Adds a before/after delta to an answer that drew a post-write picture: how many objects were made,
    /// how many new and existing parts are drawn, the bolt groups and welds, the millimetre box of the new
    /// parts and its size, and how far the new parts reach beyond the existing ones on each side (sides
    /// within 0.5 mm are left out). The drawn count is given only when fewer objects were drawn than made.
    /// </summary>
    internal static WriteDeltaDto Delta(SketchScene scene, int createdCount, int pictured)
    {
        var drawnParts = scene.Parts.Where(p => p.Highlight).ToList();
        var untouched = scene.Parts.Where(p => !p.Highlight).ToList();
        var newBox = BoxOf(drawnParts);
        var contextBox = BoxOf(untouched);

        Dictionary<string, double>? grows = null;
        void Side(string name, double by)
        {
            // Sides where the new parts reach 0.5 mm or less beyond the existing parts are left
            // out. For example, new parts spanning x -120 to 400 around existing parts spanning x
            // 0 to 400 give "-x": 120 and no "+x".
            if (by > 0.5)
            {
                grows![name] = Math.Round(by, 1);
            }
        }

        // Growth is reported only when both new and existing parts have geometry; otherwise it
        // stays null.
        if (newBox is { } made && contextBox is { } around)
        {
            grows = new Dictionary<string, double>(StringComparer.Ordinal);
            Side("-x", around.Item1.X - made.Item1.X);
            Side("+x", made.Item2.X - around.Item2.X);
            Side("-y", around.Item1.Y - made.Item1.Y);
            Side("+y", made.Item2.Y - around.Item2.Y);
            Side("-z", around.Item1.Z - made.Item1.Z);
            Side("+z", made.Item2.Z - around.Item2.Z);
        }

        int highlighted = drawnParts.Count;
        int nodes = untouched.Count;
        // Bolts are counted by distinct group id, so several bolts of one group count once.
        int boltGroups = scene.Bolts.Select(b => b.GroupId).Distinct(StringComparer.Ordinal).Count();
        int welds = scene.Welds.Count;
        var bounds_ = newBox is { } box ? new BoundingBoxDto(box.Item1, box.Item2) : null;
        var depth_ = newBox is { } span ? new PointDto(Math.Round(span.Item2.X - span.Item1.X, 1),
            Math.Round(span.Item2.Y - span.Item1.Y, 1), Math.Round(span.Item2.Z - span.Item1.Z, 1)) : null;

        var grows_ = grows is not null && grows.Count > 0 ? grows : null;
        // The drawn count is sent only when the picture was cut short. For example, 200 created
        // and 150 drawn gives 150, while 40 of 40 gives null.
        var pictured_ = pictured >= createdCount ? (int?)null : pictured;

        return new WriteDeltaDto(createdCount, highlighted, nodes, boltGroups, welds, bounds_, depth_, grows_, pictured_);
    }

    /// <summary>The millimetre box spanning drawn parts, rounded to 0.1 for a compact answer.</summary>
    private static (PointDto, PointDto)? BoxOf(IEnumerable<TeklaMcpServer.Services.Sketch.SketchPart> parts)
    {
        double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
        double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;
        var any = false;
        // The box spans only the outer loops of the faces; a part without faces does not widen it.
        foreach (var point in parts.SelectMany(p => p.Faces).SelectMany(f => f.Outer))
        {
            any = true;
            xMin = Math.Min(xMin, point.X);
            yMin = Math.Min(yMin, point.Y);
            zMin = Math.Min(zMin, point.Z);
            xMax = Math.Max(xMax, point.X);
            yMax = Math.Max(yMax, point.Y);
            zMax = Math.Max(zMax, point.Z);
        }

        // Parts with no points give null, not a box of infinities.
        return any ? (
            new PointDto(Math.Round(xMin, 1), Math.Round(yMin, 1), Math.Round(zMin, 1)),
            new PointDto(Math.Round(xMax, 1), Math.Round(yMax, 1), Math.Round(zMax, 1))) : null;
    }

    /// <summary>Writes the changed answer object back into the result's JSON text block.</summary>
    internal static CallToolResult ReplaceAnswer(CallToolResult result, JsonObject obj) => Replace(result, obj);

    /// <summary>Swaps the first JSON text block for the changed answer; the result is unchanged when it has none.</summary>
    private static CallToolResult Replace(CallToolResult result, JsonObject obj)
    {
        var blocks = (result.Content ?? new List<ContentBlock>()).ToList();
        for (var i = 0; i < blocks.Count; i++)
        {
            // Only the first text block whose trimmed text starts with "{" is replaced. Structured
            // content and metadata are carried over as they were.
            if (blocks[i] is TextContentBlock text && text.Text.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                blocks[i] = new TextContentBlock { Text = obj.ToJsonString(ToolJson.Options) };
                return new CallToolResult
                {
                    Content = blocks,
                    IsError = result.IsError,
                    StructuredContent = result.StructuredContent,
                    Meta = result.Meta
                };
            }
        }

        return result;
    }

    /// <summary>Converts a serialisable DTO into a JSON node with the shared serializer options.</summary>
    private static JsonNode? ToNode(object value) =>
        JsonSerializer.SerializeToNode(value, value.GetType(), ToolJson.Options);

    /// <summary>Property lookup ignoring case, matching the read-JSON conventions.</summary>
    private static JsonNode? Prop(JsonObject? obj, string key) =>
        obj?.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Whether an arguments dictionary carries the key with the JSON value <c>true</c>.</summary>
    private static bool IsTrue(IReadOnlyDictionary<string, JsonElement>? arguments, string key) =>
        arguments != null && arguments.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.True;

    private static ILogger? Log(IServiceProvider? services) =>
        services?.GetService<ILoggerFactory>()?.CreateLogger("PostWriteCheck");

    /// <summary>What one read-back and tagging pass produced.</summary>
    private sealed record Outcome(PostWriteRead? Read, string? ReadError, List<string> Tagged, string? TagReason);
}
