using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Config;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Logging;
using TeklaMcpServer.Memory;
using TeklaMcpServer.Monitor;
using TeklaMcpServer.Resources;
using TeklaMcpServer.Prompts;
using TeklaMcpServer.Semantic;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ClientRegistration;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.Licensing;
using TeklaMcpServer.Services.OfficeCatalog;
using TeklaMcpServer.Services.Sharing;
using TeklaMcpServer.Services.Updates;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer
{
    internal partial class Program
    {
        /// <summary>
        /// The start: reads the configuration, finds the CAD host's bin folder and resolves its
        /// assemblies from there; a mode flag hands the arguments to the class that owns it,
        /// otherwise the MCP server runs over stdio.
        /// </summary>
        static int Main(string[] args)
        {
            var state = new cc();
            string configPath = TeklaMcpServerConfig.ResolveConfigFilePath();
            var config = TeklaMcpServerConfig.Load(configPath, out string configError);
            var bin = TeklaInstallLocator.Resolve(EnvVars.Get("TEKLA_MCP_TEKLA_BIN_PATH"), config.TeklaBinPath);
            state.teklaBinPath = bin.Path;
            // Bind runs before the assembly resolver is hooked and before any mode starts, so the
            // instance choice and the base-assembly patch are settled before the first host type
            // is resolved.
            Bind(args, state, config, bin);
            AppDomain.CurrentDomain.AssemblyResolve += state.ResolveAssembly;
            StartupTimings.Mark("resolver");
            // Parsing ignores case, and a missing or unknown level falls back to Debug; "warning"
            // gives Warning, and Enum.TryParse also takes a numeric string, so "2" gives
            // Information.
            state.logLevel = Enum.TryParse(config.Logging.Level, true, out LogLevel level) ? level : LogLevel.Debug;
            // With no mode flag, the process the client starts is the restart relay, which runs the server as its child.
            return RunMode(args, state, config, configPath)
                ?? (RestartRelay.ShouldRun(config) ? RestartRelay.Run(args, HubSettings.FromEnvironment(config)) : RunServer(args, state, config, configPath, configError, bin));
        }

        /// <summary>
        /// Binds this process to one host instance before anything loads a host type: the hand-off a parent gave
        /// (its variable, else the instance probe's argument), else the instance InstanceGuard chooses. Loads the
        /// base assembly for that channel and records both; with no instance the process starts unbound.
        /// </summary>
        internal static void Bind(string[] args, cc state, TeklaMcpServerConfig config, TeklaInstallLocator.Result bin)
        {
            state.channelDiscovery = TeklaChannelDiscovery.Discover();
            // The variable wins over the argument. The argument's value is the text after the flag
            // with surrounding quotes trimmed, so a quoted "s:v" after the flag gives s:v.
            var handOff = BoundChannelHandOff.TryParse(EnvVars.Get(BoundChannelHandOff.Variable))
                ?? BoundChannelHandOff.FromArgument(Starting(args, InstanceProbe.ChildFlag)?.Substring(InstanceProbe.ChildFlag.Length).Trim('"'));
            // The choice is only made without a hand-off, so choice is null after one and the
            // recorded Selector and SelectorReason are null too.
            InstanceChoice choice = handOff == null ? InstanceGuard.Choice() : null;
            // A refused choice leaves instance null, and the process then starts unbound with no
            // channel.
            TeklaInstance instance = handOff == null ? (choice.Refusal == null ? choice.Instance : null) : new TeklaInstance
            {
                ChannelSession = handOff.Session, ChannelVersion = handOff.Version, ProductName = handOff.Product, Pid = handOff.HostPid, ProcessStartUtc = handOff.HostStartUtc,
            };
            // Only a handed-off instance is completed; one from InstanceGuard.Choice is used as it
            // comes.
            if (handOff != null) TeklaInstances.Complete(instance);
            string channel = instance?.Channel;
            // The published channel is used only when discovery lists that exact name.
            DiscoveredChannel published = state.channelDiscovery.Channels.Any(c => c.ChannelName == channel) ? state.ChannelNamed(channel) : null;
            // Precedence: the test variable's version, then the published version, then the
            // instance's own. A non-null channel implies a non-null instance, so
            // instance.ChannelVersion is reached only with one.
            state.boundChannelVersion = channel == null ? null : TeklaVersionBinding.StaleBindingTestVersion(EnvVars.Get(TeklaVersionBinding.StaleBindingTestVariable),
                EnvVars.Get(RestartRelay.RestartsVariable)) ?? published?.Version ?? instance.ChannelVersion;
            // Without a bin folder no patch is tried, and the diagnostics record a null
            // description and patched path.
            var patch = bin.Path == null ? null
                : TeklaBaseAssemblyPatcher.Apply(bin.Path, state.boundChannelVersion, published?.ProductName ?? instance?.ProductName, EnvVars.Get(ScriptHost.BaseAssemblyVariable));
            TeklaRuntimeDiagnostics.Record(bin.Path, bin.Path != null, patch?.Description, patch?.PatchedAssemblyPath);
            // Recorded even when unbound, with null host fields; the verified model name and path
            // win over the plain ones.
            TeklaVersionBinding.Record(new BoundTekla(channel, state.boundChannelVersion, bin.Path, bin.Source, TeklaVersionBinding.BinFolderVersion(bin.Path))
            {
                HostPid = instance?.Pid,
                HostStartUtc = instance?.ProcessStartUtc,
                ChannelSession = instance?.ChannelSession,
                HostMatchedBy = instance?.HostMatchedBy,
                Selector = choice?.Selector.Text,
                SelectorReason = choice?.Reason,
                ModelAtStart = instance?.VerifiedModelName ?? instance?.ModelName,
                ModelPathAtStart = instance?.VerifiedModelPath ?? instance?.ModelPath,
            }, EnvVars.Get("TEKLA_MCP_TEKLA_BIN_PATH"), config.TeklaBinPath);
        }

        /// <summary>
        /// Matches the whole argument, ignoring case.
        /// </summary>
        private static bool Has(string[] args, string flag) => args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));

        /// <summary>An on/off environment variable: true, false, or null when it is unset or says neither.</summary>
        private static bool? Switch(string variable) => ClientFeatures.ParseSwitch(EnvVars.Get(variable));

        /// <summary>
        /// Matches by prefix, ignoring case, and returns only the first such argument; callers cut
        /// off the flag's length to get the value.
        /// </summary>
        private static string Starting(string[] args, string flag) => args.FirstOrDefault(a => a.StartsWith(flag, StringComparison.OrdinalIgnoreCase));

        /// <summary>Runs the mode a flag names, or null when the arguments name none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int? RunMode(string[] args, cc state, TeklaMcpServerConfig config, string configPath)
        {
            // The log path is resolved for every mode, but only the monitor uses it.
            string logFile = config.ResolveLogFilePath(EnvVars.Get("TEKLA_MCP_LOG_FILE_PATH"));
            // The checks run in this order and the first match wins, so the monitor goes before
            // any other flag in the same arguments.
            if (MonitorApp.ShouldRun(args)) return MonitorApp.Run(logFile, configPath, args, config.Logging.Enabled);
            if (Has(args, LicenceWindowOpener.WindowFlag)) return LicenceWindow.RunProcess();
            if (Has(args, TermsAcceptance.WindowFlag)) return TermsWindow.RunProcess();
            if (Has(args, UpdatesWindow.WindowFlag))
            {
                // The copy an installed window starts is told its installation, as the monitor's is.
                MonitorCopy.ApplyInstallDirArgument(args);
                return UpdatesWindow.RunProcess(configPath);
            }
            if (Has(args, SetupProgress.WindowFlag)) return SetupWindow.RunProcess(configPath);
            if (ClientRegistrationCli.Handles(args)) return ClientRegistrationCli.Run(args);
            if (LicenceCli.Handles(args)) return LicenceCli.Run(args);
            if (Has(args, UpdateService.CheckFlag) || Has(args, UpdateService.InstallFlag) || Has(args, UpdateService.StatusFlag)) return UpdateService.Run(args);
            // A switched process runs only on a running server's hand-off, behind the terms and licence gate.
            if (Starting(args, ScriptHost.Flag) is { } script) return Refused(script) ?? ScriptHost.Run(script);
            if (Starting(args, ConnectionPreviewHost.Flag) is { } preview) return Refused(preview) ?? ConnectionPreviewHost.Run(preview, state.teklaBinPath);
            if (Starting(args, InstanceProbe.ListFlag) is { } listing) return InstanceProbe.RunListing(listing, state.teklaBinPath);
            if (Starting(args, InstanceProbe.ChildFlag) is { } child)
            {
                // The probe child needs a session and version after the flag; anything else prints
                // the usage line and exits with 2.
                if (BoundChannelHandOff.FromArgument(child.Substring(InstanceProbe.ChildFlag.Length).Trim('"')) is { } channel) return InstanceProbeChild.Run(channel.Session, channel.Version);
                Console.Error.WriteLine("Usage: " + ProgramNames.ExeFileName + " " + InstanceProbe.ChildFlag + "<session>:<version>  (the channel the probe reaches; " + child + " names none)");
                return 2;
            }
            var probes = new ProbeFlags();
            // The parallel-calls probe runs here, outside RunWithModel, so no service provider is
            // built for it.
            if (args.Any(probes.IsParallelCalls)) return ParallelCallsProbe.Run(args.First(probes.IsParallelCallsArgument));

            // Any argument starting with "--probe-" counts, not only the probes RunWithModel
            // knows; one it does not match builds the services, returns null, and Main goes on to
            // the relay or the server.
            bool withModel = DesignLearnCli.ShouldRun(args) || DrawingLearnCli.ShouldRun(args)
                || args.Any(a => a.StartsWith("--probe-", StringComparison.OrdinalIgnoreCase) || a.StartsWith(WorkPlaneSetter.Flag, StringComparison.OrdinalIgnoreCase));
            if (!withModel)
            {
                return null;
            }
            return RunWithModel(args, state, config, configPath, probes);
        }

        /// <summary>The modes that read the model; kept apart so that the other modes start without the host's assemblies.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int? RunWithModel(string[] args, cc state, TeklaMcpServerConfig config, string configPath, ProbeFlags probes)
        {
            // With NoInlining this method is compiled only when called, so the host types it names
            // are loaded only for the model modes.
            var services = new ServiceCollection();
            // Every level goes to stderr, as in the server.
            services.AddLogging(b => b.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace).AddFilter(state.IsLogged));
            AddServices(services, state, config, configPath);
            // Disposing the provider when the mode returns also disposes the disposable singletons
            // it built.
            using (var provider = services.BuildServiceProvider())
            {
                var logger = provider.GetRequiredService<ILoggerFactory>().CreateLogger("Program");
                var model = provider.GetRequiredService<TeklaModelService>();
                var drawings = provider.GetRequiredService<TeklaDrawingService>();
                var udas = provider.GetRequiredService<UdaCatalog>();
                // The learn modes are tested before the probes, and the first match wins.
                if (DesignLearnCli.ShouldRun(args)) return DesignLearnCli.Run(args, provider.GetRequiredService<LearnSettings>(), model, logger);
                if (DrawingLearnCli.ShouldRun(args)) return DrawingLearnCli.Run(args, provider, logger);
                if (Starting(args, WorkPlaneSetter.Flag) is { } plane) return WorkPlaneSetter.Run(model, plane);
                if (args.Any(probes.IsSolid)) return SolidGeometryProbe.Run(model, args.First(probes.IsSolidArgument));
                if (args.Any(probes.IsAnalysis)) return AnalysisProbe.Run(model, args.First(probes.IsAnalysisArgument));
                if (args.Any(probes.IsLots)) return LotsProbe.Run(model, args.First(probes.IsLotsArgument));
                if (args.Any(probes.IsPartHandles)) return PartHandlesProbe.Run(model, args.First(probes.IsPartHandlesArgument));
                if (args.Any(probes.IsCustomComponent)) return CustomComponentProbe.Run(model, args.First(probes.IsCustomComponentArgument));
                if (args.Any(probes.IsUdas)) return UdaProbe.RunCatalog(model, udas, args.First(probes.IsUdasArgument));
                if (args.Any(probes.IsUdaWrite)) return UdaProbe.RunWrite(model, udas, args.First(probes.IsUdaWriteArgument));
                if (args.Any(probes.IsDrawingUdas)) return DrawingProbe.RunUdas(model, drawings, udas, args.First(probes.IsDrawingUdasArgument));
                if (args.Any(probes.IsDrawingSelection)) return DrawingProbe.RunSelection(drawings);
                if (args.Any(probes.IsDrawingContentEdit)) return DrawingProbe.RunContentEdit(drawings);
                if (args.Any(probes.IsDrawingGeometry)) return DrawingProbe.RunGeometry(drawings);
                if (args.Any(probes.IsDrawingMarkEdit)) return DrawingProbe.RunMarkEdit(drawings);
                if (args.Any(probes.IsDrawingMarkMove)) return DrawingProbe.RunMarkMove(drawings);
                if (args.Any(probes.IsDrawingCoordinates)) return DrawingFoundationProbe.RunCoordinates(model, drawings, args.First(probes.IsDrawingCoordinatesArgument));
                if (args.Any(probes.IsDrawingCommit)) return DrawingFoundationProbe.RunCommit(drawings);
                if (args.Any(probes.IsDrawingCreate)) return DrawingCreateProbe.Run(model, drawings, args.First(probes.IsDrawingCreateArgument));
                if (args.Any(probes.IsGaDrawing)) return GaDrawingProbe.Run(model, drawings, args.First(probes.IsGaDrawingArgument));
                if (args.Any(probes.IsPointPick)) return PointPickProbe.Run(model, drawings);
                if (args.Any(probes.IsClashCheck)) return ClashCheckProbe.Run(model, args.First(probes.IsClashCheckArgument));
                if (args.Any(probes.IsTempGraphics)) return TemporaryGraphicsProbe.Run(model, args.First(probes.IsTempGraphicsArgument));
                if (args.Any(probes.IsViewSnapshot)) return ViewSnapshotProbe.Run(model, args.First(probes.IsViewSnapshotArgument));
                if (args.Any(probes.IsDrawingImage)) return DrawingImageProbe.Run(drawings, args.First(probes.IsDrawingImageArgument));
                if (Starting(args, WeldProbe.Flag) is { } weld) return WeldProbe.Run(model, weld);
                if (Starting(args, SemanticProbe.AttributeFlag) is { } attributes)
                {
                    var search = provider.GetRequiredService<AttributeSearchService>();
                    // The evaluation pairs are empty here. The value starts one character past the
                    // flag: with a flag of length n, an argument of n+1 characters or fewer gives
                    // null, and with a flag "--a" the argument "--a=b" gives "b".
                    return SemanticProbe.RunAttributes(state.teklaBinPath, AttributeProbeFactory(search, Array.Empty<(string, string)>()),
                        attributes.Length > SemanticProbe.AttributeFlag.Length + 1 ? attributes.Substring(SemanticProbe.AttributeFlag.Length + 1) : null);
                }
                if (Has(args, SemanticProbe.Flag))
                {
                    // The second argument tells whether a host bin folder was found; the model
                    // info is read only when the probe calls the lambda.
                    return SemanticProbe.Run(true, state.teklaBinPath != null, provider.GetRequiredService<SemanticConfigSnapshot>(),
                        () => "Tekla assemblies loaded and answered: " + model.GetModelInfo());
                }
            }
            return null;
        }

        private static int? Refused(string argument)
        {
            // A null refusal lets the caller run the mode; otherwise the refusal goes to stderr
            // and the exit code is HostLaunch.ExitRefused.
            string refusal = HostLaunch.Refusal(argument);
            if (refusal == null)
            {
                return null;
            }
            Console.Error.WriteLine(refusal);
            return HostLaunch.ExitRefused;
        }

        /// <summary>The services that the tools, resources, prompts and modes take in their constructors.</summary>
        internal static void AddServices(IServiceCollection services, cc state, TeklaMcpServerConfig config, string configPath, List<string> problems = null)
        {
            // Callers that pass no list get a throwaway one, so these warnings are lost for them.
            problems ??= new List<string>();
            // The approvals (and with them the sharing settings) follow config.json, as the monitor's panels do.
            ApprovalPolicy.Follow(configPath);
            // A non-blank variable replaces the configured shares: it is split on ';' and each
            // part trimmed, so two shares separated by "; " give two entries. Each rejected prefix
            // comes back and is turned into a warning.
            string shares = EnvVars.Get(OutputPathPolicy.AllowedSharesEnvironmentVariable);
            problems.AddRange(OutputPathPolicy.Configure(string.IsNullOrWhiteSpace(shares) ? config.Output.AllowedShares : shares.Split(';').Select(s => s.Trim()),
                Switch(OutputPathPolicy.AllowAnyUncEnvironmentVariable) ?? config.Output.AllowAnyUncPath).Select(d => "output.allowedShares '" + d + "' is not a \\\\server\\share prefix; ignored."));
            string projects = config.ResolveProjectsFolder();
            services.AddSingleton(config);
            services.AddSingleton<TeklaGate>();
            services.AddSingleton<TeklaModelService>();
            services.AddSingleton<TeklaDrawingService>();
            services.AddSingleton<ToolGroupRegistry>();
            services.AddSingleton<UserQuestions>();
            // ??= reuses an existing instance, so a second call registers the same object, and
            // state.clientFeatures is set by the time RunServer subscribes to its Changed event.
            services.AddSingleton(state.clientFeatures ??= new ClientFeatures(config.Output.Images, EnvVars.Get(ClientFeatures.ImagesVariable)));
            services.AddSingleton(new SketchStore(config.Output.Folder));
            services.AddSingleton(new ConnectionLibrarySettings(config.Connections.Location, projects));
            var learnJoints = JointLimits.LearnJoints(config);
            // A set variable wins over config.Learn.Enabled; AnalysisReleases likewise takes the
            // variable before the configured value.
            services.AddSingleton(LearnSettings.From(Switch(LearnSettings.EnabledVariable) ?? config.Learn.Enabled,
                config.Learn.MaxParts, config.Learn.TimeBudgetSeconds, configPath).WithJoints(learnJoints.PerGroup, learnJoints.Total)
                with { AnalysisReleases = EnvVars.Get(AnalysisEndReader.Variable) ?? config.Learn.AnalysisReleases });
            services.AddSingleton(new ScriptSettings(Switch(ScriptSettings.EnabledVariable) ?? config.Scripts.Enabled,
                Switch(ScriptSettings.AllowWritesVariable) ?? config.Scripts.AllowWrites, Path.Combine(ServerPaths.Home, "scripts"), configPath)
                { RequireUndoRecord = Switch(ScriptSettings.RequireUndoRecordVariable) == true });
            // Defining is likewise allowed only when its variable reads true.
            services.AddSingleton(new CustomComponentDefineSettings(Switch(CustomComponentDefineSettings.AllowDefineVariable) == true, CustomComponentDefineSettings.AllowDefineVariable));
            // Auto-fit is on unless the variable, or the config when the variable is unset, says
            // "off" in any case; with both null it is on.
            services.AddSingleton(new ViewAutoFitSettings(!string.Equals(EnvVars.Get(ViewAutoFitSettings.ModeVariable) ?? config.Views.AutoFitWorkArea, "off", StringComparison.OrdinalIgnoreCase), config.Views.AutoFitMargin));
            services.AddSingleton<ViewAutoFit>();
            services.AddSingleton(new HistorySettings(Switch(HistorySettings.RecordCallsVariable) ?? config.History.RecordCalls));
            services.AddSingleton(OfficeCatalogSettings.Resolve(config.OfficeCatalog, state.teklaBinPath, configPath, EnvVars.Get));
            services.AddSingleton(ConnectionPluginSettings.Resolve(config.ConnectionPlugins, state.teklaBinPath, configPath, EnvVars.Get));
            services.AddSingleton<OfficeCatalogAutoEnsure>();
            services.AddSingleton<SharedLibrarySources>();
            services.AddSingleton<OpenModelResolver>();
            services.AddSingleton(new SemanticConfigSnapshot(
                Path.Combine(ServerPaths.InstallFolder, "models", "model.onnx"),
                Path.Combine(ServerPaths.InstallFolder, "models", "vocab.txt"),
                Array.Empty<string>()));
            services.AddSingleton<TextEmbedder>();
            services.AddSingleton<AttributeCatalog>();
            services.AddSingleton<AttributeSearchService>();
            services.AddSingleton<ToolSearchService>();
            services.AddSingleton<ComponentTypeSearchService>();
            services.AddSingleton<UdaCatalog>();
            services.AddSingleton<Warmup>();
            // The method is registered as a factory, so the memory service is built on first
            // request.
            services.AddSingleton(state.CreateMemoryService);
            services.AddSingleton<SavedToolService>();
            services.AddSingleton<SavedToolRegistry>();
            var writes = config.Writes;
            // Settings problems are appended to the list; RunServer logs them once the host is
            // built.
            services.AddSingleton(PostWriteSettings.From(writes.Verify, writes.ToleranceMm, writes.Picture, writes.OriginTag, writes.OriginUda, EnvVars.Get, problems));
            services.AddSingleton(ConnectionReuseSettings.From(config.Connections.RepeatSave, config.Connections.RepeatSaveAfter,
                config.Connections.RepeatSaveScope, config.Connections.Pictures, EnvVars.Get, problems));
        }

        /// <summary>
        /// NoInlining keeps this method's types out of Main's compilation, so nothing it names is
        /// loaded before Bind and the resolver are in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunServer(string[] args, cc state, TeklaMcpServerConfig config, string configPath, string configError, TeklaInstallLocator.Result bin)
        {
            StartupTimings.Mark("server starting");
            var builder = Host.CreateApplicationBuilder(args);
            // Removes the builder's default providers, whose console logger writes to stdout.
            builder.Logging.ClearProviders();
            // stdout carries the protocol, so every log line goes to stderr and the file log.
            builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
            builder.Logging.AddFilter(state.IsLogged);
            FileLoggerProvider fileLog = null;
            if (config.Logging.Enabled)
            {
                string logFile = config.ResolveLogFilePath(EnvVars.Get("TEKLA_MCP_LOG_FILE_PATH"));
                // Set before the instance status below reads it as LogFile.
                FileLoggerProvider.NoteFile = logFile;
                // Megabytes to bytes: 10 gives 10,485,760 and 0.5 gives 524,288; any fraction left
                // after the cast is dropped.
                fileLog = new FileLoggerProvider(logFile, (long)(config.Logging.MaxFileSizeMb * 1048576), state.logLevel, config.Logging.RetainDays);
                builder.Logging.AddProvider(fileLog);
            }
            // The error log is created even when file logging is off, and then gets a null
            // provider.
            state.errorLogWriter = config.Logging.ErrorLog ? new ErrorLogWriter(fileLog) : null;
            if (config.Logging.DebugMode)
            {
                // Old records are removed before the new recorder starts in the same folder.
                DebugRecorder.DeleteOld(ServerPaths.Debug);
                state.debugRecorder = new DebugRecorder(ServerPaths.Debug);
            }
            // These problems are held until the host is built, as no logger exists yet; the loop
            // after Build logs them.
            state.memorySettings = MemorySettings.From(config.Memory, EnvVars.Get("TEKLA_MCP_MEMORY"), EnvVars.Get("TEKLA_MCP_MEMORY_LESSONS"), out string memoryWarning);
            ParallelCalls.Configure(config.Calls.Parallel, EnvVars.Get(ParallelCalls.EnvironmentVariable), out string parallelProblem);
            ModelChangeWatcher.Configure(config.Calls.WatchModelChanges, EnvVars.Get(ModelChangeWatcher.EnvironmentVariable), out string watchProblem);
            JointLimits.Configure(config);
            LicenceWindowOpener.EnableForServer();
            TeklaSelfRestart.Configure(InstanceGuard.RelayPid, EnvVars.Get(RestartRelay.LastRestartVariable));
            // The using keeps the process object until RunServer returns, which is after the host
            // stops.
            using var self = Process.GetCurrentProcess();
            state.instanceStatus = new InstanceStatus(ServerPaths.Instances, new InstanceStatusDto
            {
                Pid = self.Id,
                ProcessStartUtc = self.StartTime.ToUniversalTime(),
                HeartbeatUtc = DateTime.UtcNow,
                Version = BuildInfo.Stamp,
                ExePath = ProgramNames.CurrentExePath,
                Home = ServerPaths.Home,
                ConfigFile = configPath,
                LogFile = FileLoggerProvider.NoteFile,
                ErrorLog = ServerPaths.ErrorLogFile,
                DebugMode = config.Logging.DebugMode,
                RelayPid = InstanceGuard.RelayPid,
                Restarts = int.TryParse(EnvVars.Get(RestartRelay.RestartsVariable), out int restarts) ? restarts : 0,
                HubRole = HubChildMode.Role,
                TeklaBinPath = state.teklaBinPath,
                Channel = TeklaVersionBinding.Bound.Channel,
                BoundTeklaVersion = state.boundChannelVersion,
                BoundChannelSession = TeklaVersionBinding.Bound.ChannelSession,
            }, TeklaChannelDiscovery.ChannelExists);

            var serviceProblems = new List<string>();
            AddServices(builder.Services, state, config, configPath, serviceProblems);
            builder.Services.AddSingleton(state.instanceStatus);
            builder.Services.AddSingleton<ProjectResourceWatcher>();
            var journal = new ActivityJournal(ServerPaths.Activity, Switch(ActivityJournal.EnabledVariable) ?? config.Activity.Enabled, state.instanceStatus);
            journal.DeleteOld(config.Activity.KeepDays);
            builder.Services.AddSingleton(journal);

            var mcp = builder.Services.AddMcpServer(o => o.ServerInfo = new Implementation { Name = ProgramNames.ProcessName, Version = BuildInfo.Stamp })
                .WithStdioServerTransport()
                .WithRequestFilters(state.AddCallToolFilter)
                .WithRequestFilters(f => f.AddListToolsFilter(next => new ListToolsFilter { next = next }.HandleListTools));
            var grouped = ToolGroups.All();
            foreach (var register in grouped.Registrations)
            {
                register(mcp);
            }
            // resources/list names every listed resource (knowledge topics, project files, rules, pictures), not only the fixed ones.
            mcp.WithListResourcesHandler((request, token) => new ValueTask<ListResourcesResult>(new ListResourcesResult
            {
                Resources = ServerResourceListing.Entries(request.Services.GetRequiredService<SketchStore>(), request.Services.GetRequiredService<ConnectionLibrarySettings>()).ToList(),
            }));
            // resources/subscribe: the watcher reports a subscribed resource's changes (resources/updated).
            mcp.WithSubscribeToResourcesHandler((request, token) => { request.Services.GetRequiredService<ProjectResourceWatcher>().Subscribe(request.Params?.Uri); return new ValueTask<EmptyResult>(new EmptyResult()); })
                .WithUnsubscribeFromResourcesHandler((request, token) => { request.Services.GetRequiredService<ProjectResourceWatcher>().Unsubscribe(request.Params?.Uri); return new ValueTask<EmptyResult>(new EmptyResult()); });
            foreach (var type in ToolInputSchemas.LoadableTypes())
            {
                // The tools of no group (the tool groups, find and call tool, client features, run plan, report gap) are always there.
                if (type.IsDefined(typeof(McpServerToolTypeAttribute), false) && !grouped.ToolTypes.Contains(type)) mcp.WithTools(toolTypes: new[] { type });
                if (type.IsDefined(typeof(McpServerResourceTypeAttribute), false)) mcp.WithResources(resourceTemplateTypes: new[] { type });
            }
            // The prompts are the .md files of the knowledge folders.
            mcp.WithPrompts(FilePrompts.Create(FilePrompts.Load(out IReadOnlyList<string> promptProblems)));
            // Installed after all registrations and before Build, so the built host takes it.
            RefusalQuietLoggerFactory.Install(builder.Services);
            StartupTimings.Mark("registration");

            state.host = builder.Build();
            // Not awaited: startup goes on while the tools are prebuilt.
            _ = ToolRegistration.PrebuildAsync(state.host.Services);
            state.startupLogger = state.host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Program");
            // Null entries are skipped, so each source reports only what went wrong.
            foreach (string problem in new[] { configError, memoryWarning, parallelProblem, watchProblem, JointLimits.RetiredSettingWarning(), ServerPaths.OldHomeNote }.Concat(serviceProblems).Concat(bin.Notes).Concat(promptProblems))
            {
                if (problem != null) state.startupLogger.LogWarning("{Problem}", problem);
            }
            state.startupLogger.LogInformation("{Licence}", Licence.StartupLine());
            state.startupLogger.LogInformation("CAD host bin folder: {Bin} ({Source}).", state.teklaBinPath ?? "(none)", bin.Source);
            TeklaSelfRestart.Logger = state.startupLogger;
            var otherBuilds = ServerInstances.Others(ServerPaths.Instances, InstanceGuard.RelayPid).Where(state.IsServerOfOtherBuild).ToList();
            if (otherBuilds.Count > 0)
                state.startupLogger.LogWarning("Other servers run bound to another Tekla Structures build than this one ({Version}): {Servers}.", state.boundChannelVersion,
                    string.Join(", ", otherBuilds.Select(o => "pid " + o.Pid + " (" + o.BoundTeklaVersion + ")")));
            AppDomain.CurrentDomain.UnhandledException += state.LogUnhandledException;
            TaskScheduler.UnobservedTaskException += state.LogUnobservedTaskException;
            AppDomain.CurrentDomain.ProcessExit += state.DisposeInstanceStatus;

            var tools = state.host.Services.GetRequiredService<IOptions<McpServerOptions>>().Value.ToolCollection;
            StartupTimings.Mark("tools built");
            foreach (string warning in ToolListBudget.Warnings(ToolListBudget.Measure(tools.Select(t => t.ProtocolTool)), config.Tools.ListBudgetKb))
                state.startupLogger.LogWarning("{Budget}", warning);
            FeatureGates.Initialize(tools);
            ToolLoadHints.Apply(tools);
            var registry = state.host.Services.GetRequiredService<ToolGroupRegistry>();
            registry.ConfigurePersistence(TimeSpan.FromHours(config.Tools.RestoreMaxAgeHours));
            // The variable wins over the config setting; the same dynamic flag decides both the
            // group selection and the registry.
            bool dynamic = Switch(ToolGroups.DynamicVariable) ?? config.Tools.Dynamic;
            var selection = ToolGroups.Resolve(config.Tools.Groups, EnvVars.Get(ToolGroups.EnvironmentVariable), dynamic);
            registry.Initialize(tools, ToolGroups.ToolNameToGroup(), selection.EnabledGroups, dynamic, ToolGroups.ToolNameToExtraGroups());
            // Each approved saved tool becomes its own tool: the folders are scanned now, then polled. With no
            // host bin folder the registry's model service does not load, and no saved tool could run.
            if (state.teklaBinPath != null) state.host.Services.GetRequiredService<SavedToolRegistry>().Start();
            // state.clientFeatures was set by AddServices above, so this is the instance the
            // services hold.
            state.clientFeatures.Changed += state.LogClientFeatures;
            state.instanceStatus.Start();
            ApprovalRecheck.EnableForServer(state.startupLogger);
            // Project files added or changed are told to the client (resources/list_changed, resources/updated).
            var resourceWatcher = state.host.Services.GetRequiredService<ProjectResourceWatcher>();
            resourceWatcher.Start();
            resourceWatcher.Attach(state.host.Services.GetRequiredService<McpServer>());
            // The search indexes warm up off the request thread, and the activity history is mined for lessons once the server is up.
            state.host.Services.GetRequiredService<Warmup>().Start(Switch(Warmup.EnabledVariable) ?? true,
                state.host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
            state.host.Services.GetRequiredService<MemoryService>().StartBackgroundMining(Warmup.StartAfterAtMost);
            LicenceRefresher.StartInBackground();
            state.parentWatch = ParentProcessWatch.Start(m => state.startupLogger.LogWarning("{Watch}", m));
            // Without a watchable parent, only a note is logged and the server keeps running.
            if (state.parentWatch.Watching) state.parentWatch.OnGone(state.StopOnParentGone);
            else state.startupLogger.LogInformation("{Watch}", state.parentWatch.Note);
            MonitorStartup.Start(Switch(MonitorStartup.OpenVariable) ?? config.Monitor.OpenOnServerStart, Switch(MonitorStartup.ShortcutVariable) ?? config.Monitor.Shortcuts,
                state.startupLogger, MonitorStartup.ParseOpenAt(EnvVars.Get(MonitorStartup.OpenAtVariable) ?? config.Monitor.OpenAt) == MonitorStartup.OpenAtFirstCall);
            StartupTimings.Mark("background parts");
            state.startupLogger.LogInformation("[startup] {Timings}", StartupTimings.Describe());
            // Blocks until the host shuts down; the exit code is always 0 here.
            state.host.Run();
            return 0;
        }

        /// <summary>
        /// Clients of the hosted assistants run models with a large context, so the small-context
        /// advice is not given to them.
        /// </summary>
        internal static bool IsLargeContextClient(string clientName)
        {
            // Any client name containing "claude" or "codex" in any case counts; a null name does
            // not.
            return clientName != null && (clientName.IndexOf("claude", StringComparison.OrdinalIgnoreCase) >= 0 || clientName.IndexOf("codex", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private sealed partial class CallToolFilter
        {
            internal partial struct HandleCallToolStateMachine
            {
                /// <summary>The call-tool filter: runs RecordCall around the next handler.</summary>
                public void MoveNext()
                {
                    CallToolResult result;
                    try
                    {
                        ConfiguredValueTaskAwaitable<CallToolResult>.ConfiguredValueTaskAwaiter awaiter;
                        // A state of 0 means MoveNext is resuming after RecordCall completed
                        // asynchronously; any other value is the first entry.
                        if (machineState != 0)
                        {
                            awaiter = RecordCall(context, filter.next.Invoke, filter.state.debugRecorder, filter.state.errorLogWriter, cancellationToken).ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                // The awaiter is stored and this machine registered as its
                                // continuation; the builder calls MoveNext again with state 0.
                                machineState = 0;
                                callAwaiter = awaiter;
                                builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = callAwaiter;
                            // Cleared so the finished awaiter is not kept in the field after
                            // resuming.
                            callAwaiter = default;
                            machineState = -1;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex)
                    {
                        // -2 marks the machine finished, whether it ended with a result or an
                        // exception.
                        machineState = -2;
                        builder.SetException(ex);
                        return;
                    }
                    machineState = -2;
                    builder.SetResult(result);
                }

                public void SetStateMachine(IAsyncStateMachine stateMachine)
                {
                    builder.SetStateMachine(stateMachine);
                }
            }
        }
    }
}
