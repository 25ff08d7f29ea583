using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using TeklaMcpServer.Services.ClientRegistration;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesAC
{
    /// <summary>
    /// The --register-clients, --list-clients and --unregister-clients runs, in a client profile
    /// made in a temporary folder (TEKLA_MCP_TEST_CLIENT_PROFILE), never in this PC's settings.
    /// </summary>
    [Collection("process environment")]
    public sealed class ClientRegistrationTests : IDisposable
    {
        /// <summary>
        /// These variables are cleared for each test and restored after it: the test profile
        /// variable and the data home under both names.
        /// </summary>
        private static readonly string[] Variables = { RegistrationContext.TestProfileVariable, "OBDEDOR_TEST_CLIENT_PROFILE", "TEKLA_MCP_HOME", "OBDEDOR_HOME" };
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "sac-clients-" + Guid.NewGuid().ToString("N"));
        private readonly string _exe;
        private readonly string _claudeConfig;
        /// <summary>
        /// The runner override in place before the test. Dispose puts it back because one test
        /// replaces it.
        /// </summary>
        private readonly Func<string, IReadOnlyList<string>, TimeSpan, IReadOnlyDictionary<string, string>, CliResult> _run = CliRunner.RunOverride;

        public ClientRegistrationTests()
        {
            Directory.CreateDirectory(_root);
            _exe = Path.Combine(_root, "bin", "MibeTia.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(_exe));
            // An empty file is enough for the --exe path to exist.
            File.WriteAllText(_exe, "");
            string profile = Path.Combine(_root, "profile");
            Directory.CreateDirectory(Path.Combine(profile, "AppData", "Roaming", "Claude"));
            _claudeConfig = Path.Combine(profile, "AppData", "Roaming", "Claude", "claude_desktop_config.json");
            // Without a data home of its own, the run keeps its record inside the profile.
            foreach (string name in Variables)
            {
                // Values are saved before clearing, nulls included, so Dispose leaves a variable
                // that was unset unset again.
                _saved[name] = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, null);
            }

            // Set after the loop, because this variable is also in Variables and the loop would
            // clear it.
            Environment.SetEnvironmentVariable(RegistrationContext.TestProfileVariable, profile);
        }

        public void Dispose()
        {
            CliRunner.RunOverride = _run;
            foreach (string name in Variables) Environment.SetEnvironmentVariable(name, _saved[name]);
            // A folder left in the temp directory does not fail the test.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private ClientStatus ClaudeDesktop()
        {
            return ClientRegistrationService.Detect(ClientRegistry.Find("claude-desktop"), RegistrationContext.FromEnvironment(_exe));
        }

        [Fact]
        public void RegisterWritesTheEntryBesideOtherServersAndUnregisterTakesItOut()
        {
            // Another server and an unrelated key are present, to show that registering touches
            // only its own entry.
            File.WriteAllText(_claudeConfig, "{ \"mcpServers\": { \"other\": { \"command\": \"x.exe\" } }, \"theme\": \"dark\" }");
            Assert.Equal(ClientState.NotConnected, ClaudeDesktop().State);

            Assert.Equal(ClientRegistrationCli.ExitOk, ClientRegistrationCli.Run(new[] { "--register-clients", "claude-desktop", "--exe", _exe }));
            JsonObject root = JsonNode.Parse(File.ReadAllText(_claudeConfig)).AsObject();
            Assert.Equal(_exe, (string)root["mcpServers"]["mibetia"]["command"]);
            Assert.Equal("x.exe", (string)root["mcpServers"]["other"]["command"]);
            Assert.Equal("dark", (string)root["theme"]);
            ClientStatus connected = ClaudeDesktop();
            Assert.Equal(ClientState.Connected, connected.State);
            Assert.True(connected.RecordedConnected);
            // Listing only has to finish with ExitOk.
            Assert.Equal(ClientRegistrationCli.ExitOk, ClientRegistrationCli.Run(new[] { "--list-clients", "--lines", "--exe", _exe }));

            // No --exe is needed to unregister.
            Assert.Equal(ClientRegistrationCli.ExitOk, ClientRegistrationCli.Run(new[] { "--unregister-clients", "claude-desktop" }));
            root = JsonNode.Parse(File.ReadAllText(_claudeConfig)).AsObject();
            Assert.Null(root["mcpServers"]["mibetia"]);
            Assert.NotNull(root["mcpServers"]["other"]);
            // After unregistering, the record no longer shows the client as connected.
            Assert.False(ClaudeDesktop().RecordedConnected);
        }

        [Fact]
        public void AnEntryThatWasConnectedAndIsGoneNeedsRepair()
        {
            Assert.Equal(ClientRegistrationCli.ExitOk, ClientRegistrationCli.Run(new[] { "--register-clients", "claude-desktop", "--exe", _exe }));
            // The entry is removed by hand after a successful register. Because the record still
            // says connected, the state is NeedsRepair, not NotConnected.
            File.WriteAllText(_claudeConfig, "{ \"mcpServers\": {} }");
            Assert.Equal(ClientState.NeedsRepair, ClaudeDesktop().State);
        }

        [Fact]
        public void ADamagedSettingsFileIsLeftAloneAndTheRunFails()
        {
            // Truncated JSON. The run fails without rewriting the file, and Detect reports
            // Unknown.
            File.WriteAllText(_claudeConfig, "{ \"mcpServers\": ");
            Assert.Equal(ClientRegistrationCli.ExitFailed, ClientRegistrationCli.Run(new[] { "--register-clients", "claude-desktop", "--exe", _exe }));
            Assert.Equal("{ \"mcpServers\": ", File.ReadAllText(_claudeConfig));
            Assert.Equal(ClientState.Unknown, ClaudeDesktop().State);
        }

        [Fact]
        public void MisusedCommandLinesEndWithTheUsageExitCode()
        {
            // The cases are an unknown client, an unregister of a name that is not a client, and
            // two modes on one line. None of them writes the config file.
            Assert.Equal(ClientRegistrationCli.ExitUsage, ClientRegistrationCli.Run(new[] { "--register-clients", "nobody", "--exe", _exe }));
            Assert.Equal(ClientRegistrationCli.ExitUsage, ClientRegistrationCli.Run(new[] { "--unregister-clients", "other" }));
            Assert.Equal(ClientRegistrationCli.ExitUsage, ClientRegistrationCli.Run(new[] { "--list-clients", "--register-clients" }));
            Assert.False(File.Exists(_claudeConfig));
        }

        [Fact]
        public void CodexGetsItsBlockInConfigToml()
        {
            string codex = Path.Combine(_root, "profile", ".codex");
            Directory.CreateDirectory(codex);
            // An existing key, which has to survive the added block.
            File.WriteAllText(Path.Combine(codex, "config.toml"), "model = \"x\"\n");
            Assert.Equal(ClientRegistrationCli.ExitOk, ClientRegistrationCli.Run(new[] { "--register-clients", "codex", "--exe", _exe }));
            string text = File.ReadAllText(Path.Combine(codex, "config.toml"));
            Assert.Contains("[mcp_servers.mibetia]", text);
            Assert.Contains("model = \"x\"", text);
            Assert.Equal(ClientState.Connected, ClientRegistrationService.Detect(ClientRegistry.Find("codex"), RegistrationContext.FromEnvironment(_exe)).State);
        }
    
        [Fact]
        public void ClaudeCodeIsConnectedThroughItsCliAndReadBack()
        {
            string profile = Path.Combine(_root, "profile");
            Directory.CreateDirectory(Path.Combine(profile, ".local", "bin"));
            // An empty claude.exe where the run looks for the CLI. The override below answers in
            // its place.
            File.WriteAllText(Path.Combine(profile, ".local", "bin", "claude.exe"), "");
            var ran = new List<string>();
            // The claude CLI is played here: it answers the lists and writes ~/.claude.json.
            CliRunner.RunOverride = (exe, args, timeout, env) =>
            {
                ran.Add(string.Join(" ", args));
                // For "mcp add-json dvx <json>", args[3] is the entry's JSON. It is written into
                // .claude.json the way the CLI would.
                if (args[0] == "mcp" && args[1] == "add-json")
                    File.WriteAllText(Path.Combine(profile, ".claude.json"), "{ \"mcpServers\": { \"dvx\": " + args[3] + " } }");
                // Plugin commands get an empty JSON array. Every other command gets empty output.
                return new CliResult { ExitCode = 0, Output = args[0] == "plugin" ? "[]" : "" };
            };

            Assert.Equal(ClientRegistrationCli.ExitOk, ClientRegistrationCli.Run(new[] { "--register-clients", "claude-code", "--exe", _exe }));
            Assert.Contains(ran, r => r.StartsWith("mcp add-json dvx ", StringComparison.Ordinal));
            // The state is read back from the .claude.json the override wrote.
            Assert.Equal(ClientState.Connected, ClientRegistrationService.Detect(ClientRegistry.Find("claude-code"), RegistrationContext.FromEnvironment(_exe)).State);
        }
    }
}
