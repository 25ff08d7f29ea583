/*
 * Part of Program, holding the startup helpers that the host wiring calls back into. ProbeFlags
 * matches command-line switches by case-insensitive prefix. The cc class holds state the callbacks
 * share: it resolves assemblies from the Tekla bin folder, builds the memory service, logs the
 * client and unhandled errors, and handles a vanished parent process. For the parent case it first
 * asks the host to stop, then forcibly terminates after a grace period. ListToolsFilter records
 * the client before tool listing and signals warmup after it, while CallToolFilter routes every
 * tool call through a state machine that holds the shared cc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Memory;
using TeklaMcpServer.Models;
using TeklaMcpServer.Semantic;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer;

internal partial class Program
{
    private sealed partial class ProbeFlags
    {
        /// <summary>
        /// Each predicate in ProbeFlags is a prefix test, so a value such as "--probe-solid=5"
        /// still matches; the argument must not be null, because StartsWith is called on it.
        /// </summary>
        internal bool IsSolid(string a)
        {
            return a.StartsWith("--probe-solid", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsSolidArgument(string a)
        {
            return a.StartsWith("--probe-solid", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsAnalysis(string a)
        {
            return a.StartsWith("--probe-analysis", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsAnalysisArgument(string a)
        {
            return a.StartsWith("--probe-analysis", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsLots(string a)
        {
            return a.StartsWith("--probe-lots", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsLotsArgument(string a)
        {
            return a.StartsWith("--probe-lots", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsPartHandles(string a)
        {
            return a.StartsWith("--probe-part-handles", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsPartHandlesArgument(string a)
        {
            return a.StartsWith("--probe-part-handles", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsCustomComponent(string a)
        {
            return a.StartsWith("--probe-custom-component", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsCustomComponentArgument(string a)
        {
            return a.StartsWith("--probe-custom-component", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsUdas(string a)
        {
            return a.StartsWith("--probe-udas", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsUdasArgument(string a)
        {
            return a.StartsWith("--probe-udas", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsUdaWrite(string a)
        {
            return a.StartsWith("--probe-uda-write", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsUdaWriteArgument(string a)
        {
            return a.StartsWith("--probe-uda-write", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingUdas(string a)
        {
            return a.StartsWith("--probe-drawing-udas", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingUdasArgument(string a)
        {
            return a.StartsWith("--probe-drawing-udas", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingSelection(string a)
        {
            return a.StartsWith("--probe-drawing-selection", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both "--probe-drawing-content-edit" and "--probe-drawing-mark-edit" are full prefixes of
        /// their own, so neither switch matches the other's predicate.
        /// </summary>
        internal bool IsDrawingContentEdit(string a)
        {
            return a.StartsWith("--probe-drawing-content-edit", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingGeometry(string a)
        {
            return a.StartsWith("--probe-drawing-geometry", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingMarkEdit(string a)
        {
            return a.StartsWith("--probe-drawing-mark-edit", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingMarkMove(string a)
        {
            return a.StartsWith("--probe-drawing-mark-move", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingCoordinates(string a)
        {
            return a.StartsWith("--probe-drawing-coordinates", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingCoordinatesArgument(string a)
        {
            return a.StartsWith("--probe-drawing-coordinates", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingCommit(string a)
        {
            return a.StartsWith("--probe-drawing-commit", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingCreate(string a)
        {
            return a.StartsWith("--probe-drawing-create", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingCreateArgument(string a)
        {
            return a.StartsWith("--probe-drawing-create", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsGaDrawing(string a)
        {
            return a.StartsWith("--probe-ga-drawing", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsGaDrawingArgument(string a)
        {
            return a.StartsWith("--probe-ga-drawing", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsPointPick(string a)
        {
            return a.StartsWith("--probe-point-pick", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsClashCheck(string a)
        {
            return a.StartsWith("--probe-clash-check", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsClashCheckArgument(string a)
        {
            return a.StartsWith("--probe-clash-check", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsTempGraphics(string a)
        {
            return a.StartsWith("--probe-temp-graphics", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsTempGraphicsArgument(string a)
        {
            return a.StartsWith("--probe-temp-graphics", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsViewSnapshot(string a)
        {
            return a.StartsWith("--probe-view-snapshot", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsViewSnapshotArgument(string a)
        {
            return a.StartsWith("--probe-view-snapshot", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsParallelCalls(string a)
        {
            return a.StartsWith("--probe-parallel-calls", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsParallelCallsArgument(string a)
        {
            return a.StartsWith("--probe-parallel-calls", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingImage(string a)
        {
            return a.StartsWith("--probe-drawing-image", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsDrawingImageArgument(string a)
        {
            return a.StartsWith("--probe-drawing-image", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Holds the values that the startup callbacks below share, so a single instance can serve as
    /// the target of event handlers, filters and thread starts.
    /// </summary>
    internal sealed class cc
    {
        /// <summary>
        /// Read by ChannelNamed, which searches its Channels list.
        /// </summary>
        public ChannelDiscoveryResult channelDiscovery;

        /// <summary>
        /// Folder that ResolveAssembly probes for "&lt;simple name&gt;.dll" when an assembly is not
        /// already loaded.
        /// </summary>
        public string teklaBinPath;

        /// <summary>
        /// Threshold used by IsLogged.
        /// </summary>
        public LogLevel logLevel;

        public MemorySettings memorySettings;

        public DebugRecorder debugRecorder;

        public ErrorLogWriter errorLogWriter;

        /// <summary>
        /// Target of the exception, client-feature and parent-gone log messages.
        /// </summary>
        public ILogger startupLogger;

        /// <summary>
        /// Compared by IsServerOfOtherBuild; while it is null, no other server counts as a
        /// different build.
        /// </summary>
        public string boundChannelVersion;

        public ClientFeatures clientFeatures;

        /// <summary>
        /// May be null: most uses go through "?.", but DisposeInstanceStatus calls it directly.
        /// </summary>
        public InstanceStatus instanceStatus;

        /// <summary>
        /// When null, LogClientFeatures never emits the small-context warning.
        /// </summary>
        public string contextLengthAdvice;

        /// <summary>
        /// 0 until the small-context warning has been logged, and then 1; it is changed only
        /// through Interlocked.Exchange.
        /// </summary>
        public int contextLengthWarned;

        public IHost host;

        public ParentProcessWatch parentWatch;

        /// <summary>
        /// Caches the delegate built from wrapCallTool, so repeated registrations pass the same
        /// delegate instance.
        /// </summary>
        public McpRequestFilter<CallToolRequestParams, CallToolResult> callToolFilter;

        /// <summary>
        /// Caches the exitAfterGracePeriod delegate used by StopOnParentGone.
        /// </summary>
        public ThreadStart exitThreadStart;

        public cc()
        {
        }

        /// <summary>
        /// The name match uses ordinal, case-sensitive string equality, and First throws
        /// InvalidOperationException when no channel has that name.
        /// </summary>
        internal DiscoveredChannel ChannelNamed(string name)
        {
            return channelDiscovery.Channels.First((DiscoveredChannel c) => c.ChannelName == name);
        }

        /// <summary>
        /// The AssemblyResolve handler: returning null tells the runtime that this handler could
        /// not find the assembly.
        /// </summary>
        internal Assembly ResolveAssembly(object a, ResolveEventArgs args)
        {
            try
            {
                AssemblyName requested = new AssemblyName(args.Name);
                string name = requested.Name;
                // Any assembly already loaded with the same simple name is returned, whatever its
                // version or public key token.
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault((Assembly b) => b.GetName().Name == name);
                if (assembly != null)
                {
                    return assembly;
                }

                string path = Path.Combine(teklaBinPath, name + ".dll");
                if (!File.Exists(path))
                {
                    return null;
                }

                // The file is loaded even when its version or token differ from the request; the
                // block below only reports the difference.
                Assembly loadedAssembly = Assembly.LoadFrom(path);
                try
                {
                    AssemblyName loaded = loadedAssembly.GetName();
                    byte[] requestedToken = requested.GetPublicKeyToken();
                    byte[] loadedToken = loaded.GetPublicKeyToken();
                    // The version counts as different only when the request names one, and the
                    // token only when the request carries a non-empty one and the loaded assembly
                    // has one as well.
                    bool versionDiffers = requested.Version != null && !requested.Version.Equals(loaded.Version);
                    bool tokenDiffers = requestedToken != null && requestedToken.Length > 0 && loadedToken != null && !requestedToken.SequenceEqual(loadedToken);
                    string message = $"AssemblyResolve: '{args.Name}' -> '{path}' (version {loaded.Version})";
                    if (versionDiffers || tokenDiffers)
                    {
                        // The tokens are shown as hex without dashes: BitConverter.ToString gives
                        // "B7-7A-5C" and the Replace turns it into "B77A5C".
                        message = message + " WARNING: differs from the requested " + (versionDiffers ? $"version {requested.Version}" : "") + ((versionDiffers && tokenDiffers) ? " and " : "") + (tokenDiffers ? "public key token " + BitConverter.ToString(requestedToken).Replace("-", "") + " (loaded " + BitConverter.ToString(loadedToken).Replace("-", "") + ")" : "");
                    }

                    // The message goes to standard error; any failure while composing or writing
                    // it is ignored, so the loaded assembly is still returned.
                    Console.Error.WriteLine(message);
                }
                catch (Exception)
                {
                }

                return loadedAssembly;
            }
            catch (Exception)
            {
                // Errors such as an unparsable name or a failed LoadFrom end the resolution with
                // null, and no exception escapes the handler.
                return null;
            }
        }

        internal bool IsLogged(LogLevel level)
        {
            // LogLevel rises from Trace to Critical, so with logLevel set to Warning, Warning and
            // Error pass but Information does not.
            return level >= logLevel;
        }

        internal MemoryService CreateMemoryService(IServiceProvider services)
        {
            // The factory pairs the captured memorySettings with the embedder and logger taken
            // from the container; both must be registered, or GetRequiredService throws.
            return new MemoryService(memorySettings, services.GetRequiredService<TextEmbedder>(), services.GetRequiredService<ILogger<MemoryService>>());
        }

        internal void AddCallToolFilter(IMcpRequestFilterBuilder filters)
        {
            // The "??=" pattern builds the wrapper delegate only on the first call and reuses it
            // afterwards.
            filters.AddCallToolFilter(callToolFilter ?? (callToolFilter = wrapCallTool));
        }

        /// <summary>
        /// Wraps the next call-tool handler in a CallToolFilter that holds this state, so each tool call runs
        /// through CallToolFilter.HandleCallTool before reaching next.
        /// </summary>
        internal McpRequestHandler<CallToolRequestParams, CallToolResult> wrapCallTool(McpRequestHandler<CallToolRequestParams, CallToolResult> next)
        {
            CallToolFilter wrapper = new CallToolFilter();
            wrapper.state = this;
            wrapper.next = next;
            return wrapper.HandleCallTool;
        }

        internal void LogUnhandledException(object a, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case "as" yields null and the
            // message is logged without an exception.
            startupLogger.LogCritical(e.ExceptionObject as Exception, "Unhandled exception on a background thread (IsTerminating={IsTerminating}).", e.IsTerminating);
        }

        internal void LogUnobservedTaskException(object a, UnobservedTaskExceptionEventArgs e)
        {
            startupLogger.LogError(e.Exception, "Unobserved task exception.");
        }

        internal bool IsServerOfOtherBuild(OtherServerDto o)
        {
            // The check is true only for an entry with role "server" when both versions are known
            // and TeklaVersionBinding.SameBuild says they differ; if either version is missing,
            // the answer is false.
            return o.Role == "server" && o.BoundTeklaVersion != null && boundChannelVersion != null && !TeklaVersionBinding.SameBuild(o.BoundTeklaVersion, boundChannelVersion);
        }

        internal void LogClientFeatures(ClientFeatures.Snapshot snapshot)
        {
            // Trim drops the trailing space when the version is empty, and a missing protocol
            // version is shown as "?".
            startupLogger.LogInformation("Client {Client} (protocol {Protocol}) declared: {Capabilities}. Questions go {Questions}; pictures go {Pictures}.", (snapshot.ClientName + " " + snapshot.ClientVersion).Trim(), snapshot.ProtocolVersion ?? "?", ClientFeatures.Describe(snapshot), clientFeatures.CanElicit ? "through elicitation" : "into the result (askUser/confirm)", clientFeatures.Images ? "as image blocks" : "as links (output.images off)");
            instanceStatus?.SetClientCapabilities(ClientFeatures.Describe(snapshot));
            // The small-context warning is logged at most once per process: Interlocked.Exchange
            // sets the flag to 1, and only the caller that saw 0 logs. It is skipped when there is
            // no advice, when IsLargeContextClient accepts the client name, or when this process runs in the
            // "model" hub role.
            if (contextLengthAdvice != null && !Program.IsLargeContextClient(snapshot.ClientName) && HubChildMode.Role != "model" && Interlocked.Exchange(ref contextLengthWarned, 1) == 0)
            {
                startupLogger.LogWarning("Client {Client} may be a model with a small context. {Advice}", snapshot.ClientName ?? "(unknown)", contextLengthAdvice);
            }
        }

        internal string DescribeModelAnswer()
        {
            // Needs host to be built already; the model info is written through its string form.
            ModelInfoDto modelInfo = host.Services.GetRequiredService<TeklaModelService>().GetModelInfo();
            return $"Tekla assemblies loaded and answered: {modelInfo}";
        }

        internal void DisposeInstanceStatus(object a, EventArgs b)
        {
            // Its signature fits an EventHandler, and instanceStatus is called without a null
            // check here.
            instanceStatus.Dispose();
        }

        /// <summary>
        /// Asks the host to stop gracefully first, and then starts a thread that will end the
        /// process regardless, in case the graceful stop hangs or throws.
        /// </summary>
        internal void StopOnParentGone()
        {
            try
            {
                startupLogger.LogWarning("The process that started this server, {Parent}, has ended; the server stops.", parentWatch.ParentDescription);
                // Failures here, for example a host that is already disposed, are ignored so the
                // fallback exit thread still starts.
                host.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
            }
            catch (Exception)
            {
            }
            new Thread(exitThreadStart ?? (exitThreadStart = exitAfterGracePeriod))
            {
                // A background thread does not keep the process alive, so a graceful shutdown that
                // finishes first is not held up by it.
                IsBackground = true,
                Name = "parent gone: exit"
            }.Start();
        }

        internal void exitAfterGracePeriod()
        {
            // Gives the host 20 seconds to stop on its own before the forced exit.
            Thread.Sleep(TimeSpan.FromSeconds(20.0));
            try
            {
                instanceStatus?.Dispose();
            }
            catch
            {
            }
            // Waits up to 2 seconds for the model change watcher to stop.
            ModelChangeWatcher.Stop(TimeSpan.FromSeconds(2.0));
            try
            {
                // Flushes standard error so pending log text is written out before the process
                // terminates.
                Console.Error.Flush();
            }
            catch
            {
            }
            // Ends the process with exit code 0 through NativeExit rather than through the host.
            NativeExit.TerminateSelf(0);
        }
    }

    /// <summary>
    /// Wraps the list-tools handler: it records who the client is before the tools are listed, and
    /// it signals warmup once the listing has been produced.
    /// </summary>
    private sealed class ListToolsFilter
    {
        public McpRequestHandler<ListToolsRequestParams, ListToolsResult> next;

        public ListToolsFilter()
        {
        }

        /// <summary>
        /// The client bookkeeping runs before next, so ClientFeatures and ToolGroupRegistry have
        /// already seen the client when the tool list is built.
        /// </summary>
        internal async ValueTask<ListToolsResult> HandleListTools(RequestContext<ListToolsRequestParams> context, CancellationToken cancellationToken)
        {
            try
            {
                InstanceStatus status = context.Services?.GetService<ActivityJournal>()?.Status;
                if (status != null)
                {
                    Implementation clientInfo = context.Server?.ClientInfo;
                    if (clientInfo != null)
                    {
                        status.SetClient((clientInfo.Name + " " + clientInfo.Version).Trim());
                    }
                }
                // Each service is optional; a missing service, server or client info just skips
                // that step.
                context.Services?.GetService<ClientFeatures>()?.Observe(context.Server);
                context.Services?.GetService<ToolGroupRegistry>()?.AdoptClient(context.Server?.ClientInfo?.Name);
            }
            catch (Exception)
            {
            }
            // Any exception from the bookkeeping above has already been swallowed, so the listing
            // always reaches next.
            ListToolsResult result = await next(context, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // Warmup is signaled only after next returns successfully; if next throws, this line
            // is not reached.
            context.Services?.GetService<Warmup>()?.Signal(false);
            return result;
        }
    }

    private sealed partial class CallToolFilter
    {
        /// <summary>
        /// The downstream handler that receives each tool call after this filter.
        /// </summary>
        public McpRequestHandler<CallToolRequestParams, CallToolResult> next;

        /// <summary>
        /// The shared cc instance, set by wrapCallTool.
        /// </summary>
        public cc state;

        public CallToolFilter()
        {
        }

        /// <summary>
        /// machineState -1 marks the machine as not yet started; builder.Start runs MoveNext at
        /// once on the caller's thread until the first await that does not complete, and the
        /// returned task finishes when MoveNext completes the builder.
        /// </summary>
        [AsyncStateMachine(typeof(HandleCallToolStateMachine))]
        internal ValueTask<CallToolResult> HandleCallTool(RequestContext<CallToolRequestParams> context, CancellationToken cancellationToken)
        {
            // Starts the call-tool wrapper's state machine; the actual per-call work is in
            // HandleCallToolStateMachine.MoveNext.
            HandleCallToolStateMachine stateMachine = default;
            stateMachine.builder = AsyncValueTaskMethodBuilder<CallToolResult>.Create();
            stateMachine.filter = this;
            stateMachine.context = context;
            stateMachine.cancellationToken = cancellationToken;
            stateMachine.machineState = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        [StructLayout(LayoutKind.Auto)]
        internal partial struct HandleCallToolStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// The resume point of MoveNext, with -1 meaning it has not started or is running.
            /// </summary>
            public int machineState;

            public AsyncValueTaskMethodBuilder<CallToolResult> builder;

            public RequestContext<CallToolRequestParams> context;

            /// <summary>
            /// Gives MoveNext access to next and to the shared state.
            /// </summary>
            public CallToolFilter filter;

            public CancellationToken cancellationToken;

            /// <summary>
            /// Holds the awaiter of the downstream call while the machine is suspended, so MoveNext
            /// can read its result when it resumes.
            /// </summary>
            private ConfiguredValueTaskAwaitable<CallToolResult>.ConfiguredValueTaskAwaiter callAwaiter;
        }
    }
}
