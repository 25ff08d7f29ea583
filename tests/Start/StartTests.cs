using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.Start
{
    /// <summary>The program as its clients start it: MibeTia.exe over stdio, with its own home and stand-in model.</summary>
    [Collection("process environment")]
    public sealed class StartTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own folder, so servers from different tests never share a home or
        /// model.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N"));

        public StartTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            // A folder that is still in use is left behind rather than failing the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private StdioClientTransport Transport(IDictionary<string, string?>? extra = null, Action<string>? errorLines = null, string? exe = null)
        {
            // The runner may shadow-copy the assemblies: the exe with its config stands in the test folder.
            exe ??= Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MibeTia.exe");
            // On Mono the exe cannot be started directly. The mono runtime is the command, and the
            // exe becomes its argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            return new StdioClientTransport(new StdioClientTransportOptions
            {
                Name = "MibeTia",
                Command = mono ? "mono" : exe,
                Arguments = mono ? new[] { exe } : Array.Empty<string>(),
                EnvironmentVariables = new Dictionary<string, string?>
                {
                    // The host stand-in's assemblies lie beside the tests, where the server's resolver finds them.
                    ["TEKLA_MCP_TEKLA_BIN_PATH"] = Path.GetDirectoryName(exe),
                    ["TEKLA_MCP_HOME"] = Path.Combine(_dir, "home"),
                    ["OBDEDOR_STANDIN_MODEL"] = Path.Combine(_dir, "model"),
                    ["TEKLA_MCP_TERMS_WINDOW"] = "off",
                    ["TEKLA_MCP_LICENCE_WINDOW"] = "off",
                }.Concat(extra ?? new Dictionary<string, string?>()).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value),
                StandardErrorLines = errorLines,
            });
        }

        [Fact]
        public async Task TheServerListsItsToolsAndRefusesThemBehindTheTermsAndLicence()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await using var client = await McpClient.CreateAsync(Transport(), cancellationToken: cts.Token);

            var tools = await client.ListToolsAsync(cancellationToken: cts.Token);
            // Tools are listed even before the terms are accepted. Only calls are refused.
            Assert.Contains(tools, t => t.Name == "obdedor_get_model_info");

            // An open tool answers from its own code before the terms are accepted.
            CallToolResult groups = await client.CallToolAsync("obdedor_tool_groups", cancellationToken: cts.Token);
            Assert.NotEqual(true, groups.IsError);
            Assert.Contains("drawings", ((TextContentBlock)groups.Content[0]).Text);

            CallToolResult refused = await client.CallToolAsync("obdedor_get_model_info", cancellationToken: cts.Token);
            Assert.True(refused.IsError);
            Assert.Contains("terms", ((TextContentBlock)refused.Content[0]).Text, StringComparison.OrdinalIgnoreCase);
            // The hint names this exe, not the runtime that runs it.
            Assert.Contains(ProgramNames.ExeFileName + "\" --accept-terms", ((TextContentBlock)refused.Content[0]).Text);
        }
    

        /// <summary>The live heartbeat of the server the relay runs, once <paramref name="ready"/> holds for it.</summary>
        private InstanceStatusDto Server(Func<InstanceStatusDto, bool> ready, TimeSpan? wait = null, bool gone = false, string? instances = null)
        {
            // This polls every 200 ms until the deadline, which is one minute unless a wait is
            // given.
            for (var until = DateTime.UtcNow + (wait ?? TimeSpan.FromMinutes(1)); DateTime.UtcNow < until; Thread.Sleep(200))
            {
                var server = ServerInstances.ReadStatuses(instances ?? Path.Combine(_dir, "home", "instances")).Values.FirstOrDefault(ready);
                // When waiting for presence, this returns the first matching heartbeat. When
                // waiting for absence (gone), it returns null once none matches.
                if ((server != null) != gone) return server;
            }
            throw new TimeoutException(gone ? "a server still runs" : "no server heartbeat");
        }

        [Fact]
        public async Task TheRelayRestartsItsServerOnItsRequestFileWhileTheClientStaysConnected()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            var info = new McpClientOptions { ClientInfo = new Implementation { Name = "relay-test", Version = "1" } };
            // With one server rather than one per model, the relay runs a single server that has
            // no hub role.
            await using var client = await McpClient.CreateAsync(Transport(new Dictionary<string, string?> { ["TEKLA_MCP_SERVER_PER_MODEL"] = "false" }), info, cancellationToken: cts.Token);
            var first = Server(s => s.RelayPid != null);
            Assert.Null(first.HubRole);

            // What ServerRelay.RequestSelfRestart writes: the asking server's pid.
            File.WriteAllText(Path.Combine(_dir, "home", "instances", "relay-" + first.RelayPid + ".restart"), first.Pid.ToString());
            // Restarts counts restarts within one relay, so 1 means exactly the restart asked for.
            var second = Server(s => s.Restarts == 1);
            // The restart keeps the relay process and replaces only the server under it.
            Assert.Equal(first.RelayPid, second.RelayPid);
            Assert.NotEqual(first.Pid, second.Pid);

            // The new server got the client's initialize again.
            CallToolResult features = await client.CallToolAsync("obdedor_client_features", cancellationToken: cts.Token);
            Assert.Contains("relay-test 1", ((TextContentBlock)features.Content[0]).Text);
            // Closing stdin ends the relay and its server.
            await client.DisposeAsync();
            // With gone set, success is a null result once no heartbeat remains within 20 seconds.
            Assert.Null(Server(s => true, TimeSpan.FromSeconds(20), gone: true));
        }

        [Fact]
        public async Task TheHubOffersTeklaModelRefusesAnUnknownModelAndRemovesItsStatusAtTheEnd()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await using var client = await McpClient.CreateAsync(Transport(), cancellationToken: cts.Token);
            var tools = await client.ListToolsAsync(cancellationToken: cts.Token);
            // Without the per-model setting, the hub adds a teklaModel parameter to the model
            // tools' schemas.
            Assert.Contains("teklaModel", tools.Single(t => t.Name == "obdedor_get_model_info").JsonSchema.GetRawText());

            // The hub answers before any server or licence check sees the call.
            CallToolResult refused = await client.CallToolAsync("obdedor_get_model_info", new Dictionary<string, object?> { ["teklaModel"] = "Depot" }, cancellationToken: cts.Token);
            Assert.Contains("teklaModel 'Depot' is not open in any Tekla Structures instance", ((TextContentBlock)refused.Content[0]).Text);

            var primary = Server(s => s.HubRole == HubControl.RolePrimary);
            string hubs = Path.Combine(_dir, "home", "instances", "hubs");
            // The hub's status file lists its children, and the primary child is the server whose
            // heartbeat carries the primary role.
            Assert.Equal(primary.Pid, HubControl.Read(primary.RelayPid.Value, hubs)?.Children.Single(c => c.Role == HubControl.RolePrimary).ChildPid);
            await client.DisposeAsync();
            // The hub's status file must not outlive the hub once stdin closes.
            Assert.False(File.Exists(HubControl.StatusPath(primary.RelayPid.Value, hubs)));
        }

        [Fact]
        public async Task TheHubRestartsItsPrimaryForABindingRequestAndLeavesItTheBinding()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // The hub works in this run's home, where the request is written and read as the program does it.
            await using var client = await McpClient.CreateAsync(Transport(new Dictionary<string, string?> { ["OBDEDOR_HOME"] = ServerPaths.Home }), cancellationToken: cts.Token);
            // This reads the relay pid from heartbeats under ServerPaths.Instances, not under the
            // test folder.
            int relay = Server(s => s.HubRole == HubControl.RolePrimary, instances: ServerPaths.Instances).RelayPid!.Value;

            // A stale server's hand-off: the hub restarts its primary for it.
            Assert.True(InstanceBindingRequest.HandOff(relay, "pid:4242", 4242, null, "Console", "House", null, out string error), error);
            Assert.Equal(HubControl.RolePrimary, Server(s => s.RelayPid == relay && s.Restarts == 1, instances: ServerPaths.Instances).HubRole);
            // What the restarted primary's start binds by (InstanceGuard.Choice): the request it was restarted for.
            Assert.True(SpinWait.SpinUntil(() => InstanceBindingRequest.TryRead(relay)?.TargetPid == 4242, 5000));
        }

        [Fact]
        public async Task TheToolListCarriesTheLoadHintAndABadPostWriteVariableIsLogged()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var log = new List<string>();
            // "maybe" is not a boolean. The server still starts and reports the value on stderr.
            await using var client = await McpClient.CreateAsync(Transport(new Dictionary<string, string?> { ["TEKLA_MCP_VERIFY_WRITES"] = "maybe" },
                line => { lock (log) log.Add(line); }), cancellationToken: cts.Token);

            var tools = await client.ListToolsAsync(cancellationToken: cts.Token);
            // Only the tool finder carries the alwaysLoad flag. Other tools have no such entry at
            // all.
            Assert.True(tools.Single(t => t.Name == "obdedor_find_tools").ProtocolTool.Meta?["anthropic/alwaysLoad"]?.GetValue<bool>());
            Assert.Null(tools.Single(t => t.Name == "obdedor_get_model_info").ProtocolTool.Meta?["anthropic/alwaysLoad"]);
            lock (log) Assert.Contains(log, l => l.Contains("TEKLA_MCP_VERIFY_WRITES=maybe is not true or false"));
        }

        [Fact]
        public async Task WithNoHostInstalledTheServerStartsAndItsLogSaysSo()
        {
            // The exe without the host's assemblies beside it, and a bin path that does not exist: a machine with no install.
            string install = Path.Combine(_dir, "install");
            Directory.CreateDirectory(install);
            // Every file except the Tekla.Structures assemblies is copied, so the copied exe finds
            // no host assemblies beside it.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.*").Where(f => !Path.GetFileName(f).StartsWith("Tekla.Structures", StringComparison.Ordinal)))
                File.Copy(file, Path.Combine(install, Path.GetFileName(file)));
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var log = new List<string>();
            // This replaces the default bin path with one that does not exist, and starts the
            // copied exe instead of the one in the test folder.
            await using var client = await McpClient.CreateAsync(Transport(new Dictionary<string, string?> { ["TEKLA_MCP_TEKLA_BIN_PATH"] = Path.Combine(_dir, "no-bin") },
                line => { lock (log) log.Add(line); }, Path.Combine(install, "MibeTia.exe")), cancellationToken: cts.Token);

            Assert.Contains(await client.ListToolsAsync(cancellationToken: cts.Token), t => t.Name == "obdedor_get_model_info");
            lock (log) Assert.Contains(log, l => l.Contains("No Tekla Structures 2026 installation was detected"));
            // With no install, the log line names "(none)" for both parts.
            lock (log) Assert.Contains(log, l => l.Contains("CAD host bin folder: (none) (none)."));
        }

        [Fact]
        public async Task AnApprovedSavedToolIsItsOwnToolAndItsCallMeetsTheTerms()
        {
            // A user tool saved (and approved: approvals are on) by obdedor_save_tool, moved into the server's home; its
            // review compiles it against the host's assemblies.
            Environment.SetEnvironmentVariable("TEKLA_MCP_TEKLA_BIN_PATH", AppDomain.CurrentDomain.BaseDirectory);
            using (var host = new ToolHost("{\"scripts\": {\"enabled\": true}}"))
            {
                var server = ModelContextProtocol.Server.McpServer.Create(new ModelContextProtocol.Server.StreamServerTransport(Stream.Null, Stream.Null), new ModelContextProtocol.Server.McpServerOptions());
                // SaveTool is given a request context for a tools/call of its own name, as if a
                // client had called it.
                var call = new ModelContextProtocol.Server.RequestContext<CallToolRequestParams>(server, new JsonRpcRequest { Method = "tools/call" }, new CallToolRequestParams { Name = Tools.SavedToolTools.SaveToolName });
                var saved = host.Tool<Tools.SavedToolTools>().SaveTool(call, "bay_area", "Bay area", "Area of a bay in m2.", "calculation", "return 6.0 * 8.0;", scope: "user");
                Assert.True(saved.Success, saved.Message);
                Directory.CreateDirectory(Path.Combine(_dir, "home", "tools"));
                // The saved file is moved into the home that the child server reads user tools
                // from. There, the tool is listed under a "user_" prefix.
                File.Move(saved.Location!.Path!, Path.Combine(_dir, "home", "tools", "bay_area.json"));
            }
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            // Scripts are enabled through the environment, so the child loads the saved tool
            // without a config file.
            await using var client = await McpClient.CreateAsync(Transport(new Dictionary<string, string?> { [ScriptSettings.EnabledVariable] = "true" }), cancellationToken: cts.Token);

            Assert.Contains(await client.ListToolsAsync(cancellationToken: cts.Token), t => t.Name == "user_bay_area");
            CallToolResult refused = await client.CallToolAsync("user_bay_area", cancellationToken: cts.Token);
            // The saved tool sits behind the same terms check as built-in tools, and no terms were
            // accepted in this home.
            Assert.Contains("terms", ((TextContentBlock)refused.Content[0]).Text, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public async Task TheStartLogNamesARetiredSettingTheOldDataFolderAndWhereTheStartTookItsTime()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var log = new List<string>();
            // The default data folder's place, with the old folder beside it.
            Directory.CreateDirectory(Path.Combine(_dir, ServerPaths.OldHomeFolderName));
            await using var client = await McpClient.CreateAsync(Transport(new Dictionary<string, string?>
            {
                [Config.JointLimits.RetiredApplyMaxJointsVariable] = "50", ["TEKLA_MCP_HOME"] = null, ["OBDEDOR_HOME"] = null, ["USERPROFILE"] = _dir,
            }, line => { lock (log) log.Add(line); }), cancellationToken: cts.Token);

            await client.ListToolsAsync(cancellationToken: cts.Token);
            lock (log) Assert.Contains(log, l => l.Contains("connections.applyMaxJoints (TEKLA_MCP_APPLY_MAX_JOINTS) is no longer used"));
            lock (log) Assert.Contains(log, l => l.Contains("Found the old data folder " + Path.Combine(_dir, ServerPaths.OldHomeFolderName) + "; rename it to "));
            // The startup line records timings for both the tool build and readiness.
            lock (log) Assert.Contains(log, l => l.Contains("[startup] ") && l.Contains("tools built") && l.Contains("; ready "));
        }

        [Fact]
        public async Task TheHistoryAndToolListBudgetSettingsOfConfigJsonAreRead()
        {
            // The same config is read in-process and by the child, so both readers of these
            // settings are covered.
            const string config = "{\"history\": {\"recordCalls\": false}, \"tools\": {\"listBudgetKb\": 100}}";
            using (var host = new ToolHost(config)) Assert.False(host.Service<Tools.HistorySettings>().RecordCalls);
            Directory.CreateDirectory(Path.Combine(_dir, "home"));
            File.WriteAllText(Path.Combine(_dir, "home", "config.json"), config);
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var log = new List<string>();
            await using var client = await McpClient.CreateAsync(Transport(errorLines: line => { lock (log) log.Add(line); }), cancellationToken: cts.Token);

            await client.ListToolsAsync(cancellationToken: cts.Token);
            // A 100 KB budget is set here so that the full tool list goes over it and gets logged.
            lock (log) Assert.Contains(log, l => l.Contains("over the budget of 100 KB (tools.listBudgetKb)"));
        }

        [Fact]
        public async Task AKnowledgeFileAddedToTheHomeFolderSendsResourcesListChanged()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await using var client = await McpClient.CreateAsync(Transport(), cancellationToken: cts.Token);
            // TrySetResult lets repeated notifications arrive without throwing.
            var changed = new TaskCompletionSource<bool>();
            await using var handler = client.RegisterNotificationHandler(NotificationMethods.ResourceListChangedNotification, (_, _) =>
            {
                changed.TrySetResult(true);
                return default;
            });
            // The resources are listed once before the file exists, so the later listing must
            // reflect the change.
            await client.ListResourcesAsync(cancellationToken: cts.Token);

            string folder = Path.Combine(_dir, "home", "knowledge");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "site-notes.md"), "---\ntitle: Site notes\n---\nCrane access from the north.\n");
            // WhenAny with a 30 second delay fails the test rather than hanging it when no
            // notification arrives.
            Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(TimeSpan.FromSeconds(30))));
            // The resource URI uses the file name without its extension.
            Assert.Contains(await client.ListResourcesAsync(cancellationToken: cts.Token), r => r.Uri == "tekla://knowledge/site-notes");
        }
    }
}
