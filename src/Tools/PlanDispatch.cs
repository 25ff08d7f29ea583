/*
 * Invokes one tool on behalf of a plan step and reduces the outcome to a PlanCall. The PlanCall
 * holds a status, a message, the first JSON object the tool returned and the elapsed milliseconds.
 * Each call is written to the activity journal through BeginRecord and EndRecord, which swallow
 * journal errors so bookkeeping cannot break the step. Exceptions other than cancellation become
 * statuses instead of propagating. A normal result is classified from its error flag, its first
 * non-blank text and its first JSON object.
 */
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TeklaMcpServer.Services;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Result holds the parsed object when there is one, otherwise the text or error message as a
    /// JSON string. NeedsConfirm is true only when an McpException wraps a
    /// ConfirmRequiredException.
    /// </summary>
    internal sealed record PlanCall(
        string Status,
        string Message,
        JsonObject? Object,
        JsonNode? Result,
        long Ms,
        bool NeedsConfirm = false);

    internal static class PlanDispatch
    {
        public static async Task<PlanCall> InvokeAsync(
            RequestContext<CallToolRequestParams> context,
            McpServerTool target,
            JsonElement inputSchema,
            Dictionary<string, JsonElement> arguments,
            string planStep,
            bool writes,
            ActivityJournal journal,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            var name = target.ProtocolTool.Name;
            var clock = Stopwatch.StartNew();
            if (writes)
            {
                // The write is noted before the call runs, so it counts even when the call then
                // throws.
                StructureGraphCache.NoteWriteCall();
            }

            // The record is null when the journal fails; the call still runs, just unrecorded.
            ActivityRecord? record = BeginRecord(journal, context, name, arguments, planStep);

            CallToolResult? result = null;
            Exception? thrown = null;
            try
            {
                // The nested call is attributed to this step's record, or to the current call when
                // journaling failed. The scope ends when the try block exits, before the result is
                // inspected.
                using var _ = ToolCallContext.Enter(context.Server, null, record ?? ToolCallContext.Current?.Call, name);
                // A fresh request context carries the plan's arguments and tool name while keeping
                // the outer server and JSON-RPC request.
                var nested = new RequestContext<CallToolRequestParams>(context.Server, context.JsonRpcRequest,
                    new CallToolRequestParams
                    {
                        Name = name,
                        Arguments = arguments,
                    });
                result = await target.InvokeAsync(nested, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                thrown = exception;
            }

            if (thrown is not null)
            {
                // A type error is permanent, so it is "refused" - never "failed", which steers a
                // planner into retrying the very call it must not repeat
                var (status, message) = thrown is JsonException jsonException
                    ? ("refused",
                      $"{name}: " + string.Join(" ", ToolArgumentAliases.DescribeTypeMismatches(inputSchema, arguments)
                          .DefaultIfEmpty($"an argument has the wrong JSON type ({jsonException.Message}).")))
                    : PlanSteps.FromException(thrown);
                logger.LogWarning("{PlanStep} ({Tool}) {Status}: {Message}", planStep, name, status, message);
                // McpException and JsonException already have worded messages, so only other
                // exceptions are passed to the journal as exception objects.
                EndRecord(journal, record, true, $"An error occurred invoking '{name}': {message}",
                    thrown is McpException or JsonException ? null : thrown);
                return new PlanCall(status, message, null,
                    JsonValue.Create(message), clock.ElapsedMilliseconds,
                    NeedsConfirm: thrown is McpException { InnerException: ConfirmRequiredException });
            }

            // Only the first text block that is not blank is kept, so a leading empty block does
            // not hide the real message.
            var text = result!.Content.OfType<TextContentBlock>()
                .Select(t => t.Text).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
            var obj = FirstObject(result);
            // A missing IsError is treated as success.
            var (callStatus, callMessage) = PlanSteps.Classify(result.IsError ?? false, text, obj);
            if (callStatus != "ok")
            {
                logger.LogWarning("{PlanStep} ({Tool}) {Status}: {Message}", planStep, name, callStatus, callMessage);
            }

            EndRecord(journal, record, result.IsError ?? false, text, null);
            // The object is preferred as the result. Without one, the text becomes a JSON string,
            // and with neither the result is null.
            return new PlanCall(callStatus, callMessage, obj,
                (JsonNode?)obj ?? (text is null ? null : JsonValue.Create(text)),
                clock.ElapsedMilliseconds);
        }

        private static ActivityRecord? BeginRecord(
            ActivityJournal journal, RequestContext<CallToolRequestParams> context,
            string tool, IReadOnlyDictionary<string, JsonElement> arguments, string planStep)
        {
            try
            {
                var info = context.Server?.ClientInfo;
                // Trimming removes the trailing space left when the version is empty.
                string? client = info is null ? null : $"{info.Name} {info.Version}".Trim();
                var record = journal.Begin(tool, arguments, client);
                record.PlanStep = planStep;
                return record;
            }
            catch (Exception)
            {
                // A journal failure only loses the record; the step itself still runs.
                return null;
            }
        }

        private static void EndRecord(
            ActivityJournal journal, ActivityRecord? record, bool isError, string? text, Exception? exception)
        {
            if (record is null)
            {
                return;
            }
            try
            {
                // An error while closing the record is swallowed, so the step's outcome is
                // returned regardless.
                journal.End(record, isError, text, exception);
            }
            catch (Exception)
            {
            }
        }

        internal static JsonObject? FirstObject(CallToolResult result)
        {
            // IO lists and records return the object the plan reads as the FIRST content
            // item; the structuredContent duplicate comes after it.
            foreach (var block in result.Content)
            {
                if (block is TextContentBlock text && TryObject(text.Text) is { } parsed)
                {
                    return parsed;
                }
            }

            // structuredContent is used only when no text block parsed and it is a JSON object.
            // Its raw text is reparsed into a mutable JsonObject.
            return result.StructuredContent is { ValueKind: JsonValueKind.Object } s
                ? TryObject(s.GetRawText())
                : null;
        }

        private static JsonObject? TryObject(string? text)
        {
            // This is a cheap pre-check: only text whose first non-space character is '{' gets
            // parsed, so "done" or "[1]" return null without throwing. Whitespace-only text is
            // excluded first, so the index is always valid.
            if (string.IsNullOrWhiteSpace(text) || text!.TrimStart()[0] != '{')
            {
                return null;
            }

            try
            {
                // Valid JSON that is not an object, for example after a leading object with
                // trailing text, yields null through the cast or the catch.
                return JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    internal sealed record PlanResumeStep(string Id, string Tool, string Args, IReadOnlyList<string> Ids,
        JsonNode? Result, JsonObject? ResultObject);
}
