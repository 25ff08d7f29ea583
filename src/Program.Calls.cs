/*
 * Wraps each tool call in a pipeline: before the handler it resolves which tool the call really
 * targets and whether that call may change the model, then gates it on terms, licence and the
 * Tekla instance state. After the handler returns, the answer passes through post-write checks,
 * the connection repeat offer, instance annotations and client adaptations. State is carried
 * between stages in locals declared ahead of the setup block, so the finally block can close
 * scopes, end parallel-call tracking and write the journal, error log and debug record whatever
 * happened. A separate factory builds the attribute probe context lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TeklaMcpServer.Monitor;
using TeklaMcpServer.Semantic;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Licensing;
using TeklaMcpServer.Services.OfficeCatalog;
using TeklaMcpServer.Tools;
using ModelContextProtocol.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace TeklaMcpServer
{
    internal partial class Program
    {
        /// <summary>
        /// Runs one tool call: works out which tool it really targets and whether it may change
        /// the model, checks terms, licence and the Tekla instance, then calls the handler and
        /// passes the answer through the post-write check, the connection repeat offer and the
        /// client adaptations. Every call is journalled, timed and recorded.
        /// </summary>
        static async ValueTask<CallToolResult> RecordCall(
            RequestContext<CallToolRequestParams> context,
            Func<RequestContext<CallToolRequestParams>, CancellationToken, ValueTask<CallToolResult>> next,
            DebugRecorder debugRecorder,
            ErrorLogWriter errorLogWriter,
            CancellationToken cancellationToken)
        {
            // The journal is optional; without it record stays null and the whole recording block
            // in finally is skipped.
            var activity = context.Services?.GetService<ActivityJournal>();
            var record = (ActivityRecord)null;
            var consoleLine = (string)null;
            var sw = (CallTiming)null;
            // Starts true, so a call whose setup throws is treated as one that may change the
            // model.
            var mayChange = true;
            var tool = context.Params?.Name;
            var directScope = (DirectCallHistory.Scope)null;
            var postWriteScope = (PostWriteScope)null;
            var routed = (McpServerTool)null;
            var decisionArgs = (IDictionary<string, JsonElement>)null;
            var connectionRepeatScope = (ConnectionRepeatOffer.Scope)null;
            // Setup failures are swallowed by the empty catch below so bookkeeping never blocks
            // the call; whatever was not reached keeps its default, such as a null scope, which
            // later stages check for.
            try
            {
                if (activity != null)
                {
                    var clientInfo = context.Server?.ClientInfo;
                    // Trim drops the trailing space when the version is empty, so Name "x" with
                    // Version "" gives "x".
                    var client = clientInfo != null
                        ? $"{clientInfo.Name} {clientInfo.Version}".Trim()
                        : null;
                    activity.Status?.SetClient(client);
                    record = activity.Begin(context.Params?.Name, context.Params?.Arguments, client);
                }
                if (debugRecorder != null)
                {
                    consoleLine = DebugRecorder.SummarizeArguments(context.Params?.Arguments);
                }
                sw = CallTiming.Begin();
                context.Services?.GetService<Warmup>()?.Signal(true);     // any answered call also warms Tekla
                MonitorStartup.NoteToolCall();
                context.Services?.GetService<ClientFeatures>()?.Observe(context.Server);
                context.Services?.GetService<ToolGroupRegistry>()?.AdoptClient(context.Server?.ClientInfo?.Name);
                // Target can point a wrapper call at another tool with its own arguments, and can
                // declare the call read-only outright.
                var (targetName, targetArgs, readOnly) = ModelChangingCalls.Target(context.Params?.Name, context.Params?.Arguments);
                // The matched primitive is reused only when the call targets itself; otherwise the
                // target comes from the registry lookup, or stays null if the lookup fails.
                var target = targetName == context.Params?.Name ? context.MatchedPrimitive as McpServerTool : null;
                string routedGroup = null;
                if (targetName is { } routedName)
                {
                    var registry = context.Services?.GetService<ToolGroupRegistry>();
                    if (registry != null && registry.TryGetTool(routedName, out var routedTool, out var catalogueGroup, out _))
                    {
                        target = routedTool;
                        routedGroup = catalogueGroup;
                    }
                }

                // The coerced arguments, not the raw ones, drive every later decision and scope.
                var coercedArgs = ModelChangingCalls.CoercedForDecisions(target, targetArgs);
                mayChange = !readOnly && ModelChangingCalls.MayChangeModel(target, routedGroup, coercedArgs);
                // True when the call was declared read-only, otherwise the tool's own annotation,
                // or null when no target tool was found.
                bool? readOnlyHint = readOnly ? true : target?.ProtocolTool.Annotations?.ReadOnlyHint;
                ParallelCalls.BeginCall(targetName, readOnlyHint, routedGroup, mayChange);
                InstanceGuard.BeginCall(readOnlyHint, HubRouting.IsRoutedByModel(context.Params?.Meta), targetName, routedGroup);
                // Read-only calls clear tool, so the instance question, the Tekla-free check, the
                // annotation and client adaptations all see null for them.
                tool = readOnly ? null : targetName;
                directScope = DirectCallHistory.Begin(context.Services, readOnly ? null : target, coercedArgs, mayChange);
                routed = readOnly ? null : target;
                decisionArgs = coercedArgs;
                postWriteScope = PostWriteCheck.Begin(context.Services, routed, decisionArgs, mayChange, record?.Id);
                connectionRepeatScope = ConnectionRepeatOffer.Begin(context.Services, routed?.ProtocolTool.Name, decisionArgs);
            }
            catch (Exception)
            {
            }

            CallToolResult result = null;
            CallToolResult recorded = null;
            Exception failure = null;
            // The using declaration spans the whole method body, so the call context is disposed
            // only after the finally block has run.
            using var calling = ToolCallContext.Enter(context.Server,
                context.Params?.ProgressToken,
                record, context.Params?.Name);
            try
            {
                // Terms are checked first and the licence only if terms pass; within the licence,
                // a general refusal wins over a feature refusal.
                if (context.MatchedPrimitive is McpServerTool)
                {
                    var refused = TermsAcceptance.Refusal(context.Params?.Name);
                    if (refused == null)
                    {
                        refused = Licence.Refusal(context.Params?.Name) ?? Licence.FeatureRefusal(context.Params?.Name);
                    }
                    if (refused != null)
                    {
                        // A refusal is returned as an error result rather than thrown, so the
                        // finally block still records it.
                        result = new CallToolResult() { IsError = true };
                        result.Content = new List<ContentBlock> { new TextContentBlock { Text = refused } };
                        return result;
                    }
                }
                UserQuestions questions = null;
                // The user is asked only when the guard wants to and a question service is
                // registered.
                if (context.MatchedPrimitive is McpServerTool && InstanceGuard.ShouldAsk(tool))
                {
                    questions = context.Services?.GetService<UserQuestions>();
                }
                if (questions != null)
                {
                    // A non-null reply means the user declined; its text becomes the error answer.
                    var reply = await InstanceGuard.AskAsync(questions).ConfigureAwait(false);
                    if (reply != null)
                    {
                        result = new CallToolResult() { IsError = true };
                        result.Content = new List<ContentBlock> { new TextContentBlock { Text = reply } };
                        return result;
                    }
                }
                // Calls that need Tekla hit the guard's refusal, which is turned into an error
                // answer and marked for replay when the guard says this call will be repeated
                // after a restart.
                if (context.MatchedPrimitive is McpServerTool && !InstanceGuard.IsTeklaFree(tool))
                {
                    try
                    {
                        InstanceGuard.ThrowIfRefused();
                    }
                    catch (InstanceRefusedException ex)
                    {
                        result = new CallToolResult() { IsError = true };
                        result.Content = new List<ContentBlock> { new TextContentBlock { Text = "An error occurred invoking '" + context.Params?.Name + "': " + ex.Message } };
                        if (InstanceGuard.CurrentCallReplaysAfterRestart)
                        {
                            result = ReplayAfterRestart.Mark(result);
                            if (record != null) { record.Replayed = true; }
                        }
                        return result;
                    }
                }

                // Runs the actual handler.
                result = await next(context, cancellationToken).ConfigureAwait(false);

                if (postWriteScope != null)
                {
                    // Skipped when setup failed before the scope was created.
                    result = PostWriteCheck.AfterCall(context.Services, postWriteScope, routed, decisionArgs, result);
                }
                // Needs routed, which is null for read-only calls.
                if (connectionRepeatScope != null && routed != null)
                {
                    result = await ConnectionRepeatOffer.AfterCallAsync(context.Services, connectionRepeatScope, routed.ProtocolTool.Name, routed, decisionArgs, result).ConfigureAwait(false);
                }

                result = InstanceGuard.Annotate(result, tool, mayChange);
                // Only error answers get the replay mark, which is also noted on the journal
                // record.
                if (result.IsError == true && InstanceGuard.CurrentCallReplaysAfterRestart)
                {
                    result = ReplayAfterRestart.Mark(result);
                    if (record != null) { record.Replayed = true; }
                }

                // Kept before the client adaptations, so the direct call history receives the
                // answer as the server produced it.
                recorded = result;
                // The objects the call refused, failed or left unconfirmed go to the server's log.
                var log = context.Services?.GetService<ILoggerFactory>()?.CreateLogger("Program");
                // Only the first text block is scanned for refusal lines.
                foreach (string line in ToolRefusalLog.Lines(context.Params?.Name, result.Content?.OfType<TextContentBlock>().FirstOrDefault()?.Text))
                    log?.LogInformation("{Refusal}", line);
                // The copy adaptation runs before the long-answer adaptation, so the latter sees
                // the former's output.
                result = CopyAnswerForClient.ForClient(tool, decisionArgs, result);
                result = LongAnswerForClient.ForClient(tool, result);
                return result;
            }
            catch (Exception ex)
            {
                // The exception is kept for the journal and error log; a stale remote object also
                // tells the guard the connection is gone before it is rethrown.
                failure = ex;
                if (TeklaRuntimeDiagnostics.IsStaleRemoteObject(ex))
                {
                    InstanceGuard.OnStaleConnection("a Tekla call failed: " + TeklaRuntimeDiagnostics.Unwrap(ex).GetType().Name);
                }
                throw;
            }
            finally
            {
                // Scopes are closed whether the call returned, refused or threw.
                connectionRepeatScope?.Dispose();
                postWriteScope?.Dispose();
                if (directScope != null)
                {
                    // The history scope is disposed before End; End receives the pre-adaptation
                    // answer, or on a throw whatever result held by then, possibly null.
                    directScope.Dispose();
                    DirectCallHistory.End(context.Services, directScope, recorded ?? result, record?.Id,
                        context.Server?.ClientInfo is { } clientInfo
                            ? $"{clientInfo.Name} {clientInfo.Version}".Trim()
                            : null);
                }
                // Pairs with the BeginCall in setup, using the same mayChange value.
                ParallelCalls.EndCall(mayChange);
                // The office catalogue hook runs after every call; its errors are swallowed so
                // they cannot replace the call's outcome.
                try { context.Services?.GetService<OfficeCatalogAutoEnsure>()?.AfterCall(); }
                catch (Exception) { }
                if (record != null)
                {
                    try
                    {
                        var blocks = result?.Content;
                        // All text blocks are collected: the journal gets the first, the debug
                        // record gets them joined with newlines.
                        var text = blocks == null ? null : blocks.OfType<TextContentBlock>().Select(b => b.Text).ToList();
                        var (images, imageBytes) = ToolImages.Measure(result);
                        // Image counts are written only when the answer carried images.
                        if (images > 0) { record.Images = images; record.ImageBytes = imageBytes; }
                        // Whether the request was cancelled is passed along.
                        activity.End(record, result?.IsError == true, text?.FirstOrDefault(), failure, cancellationToken.IsCancellationRequested);
                        errorLogWriter?.Record(record, failure);
                        var debug = debugRecorder;
                        if (debug != null)
                        {
                            debug.Record(record, consoleLine, text == null ? null : string.Join("\n", text), result?.IsError == true, sw);
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Builds the attribute probe context on demand from the attribute search and its
        /// evaluation pairs.
        /// </summary>
        static Func<SemanticProbe.AttributeProbeContext> AttributeProbeFactory(
            AttributeSearchService attributeSearch,
            (string, string)[] evaluation)
        {
            // Nothing is built until the returned delegate is invoked, and each invocation creates
            // a new context around the same search service and evaluation pairs.
            return () => new SemanticProbe.AttributeProbeContext(
                attributeSearch.Catalog,
                (query, limit) => attributeSearch.Search(query, limit, null),
                evaluation);
        }
    }
}
