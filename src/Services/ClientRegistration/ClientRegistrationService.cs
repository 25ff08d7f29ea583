using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>
    /// One client's answer to "are you there?", and where its entry is.
    /// </summary>
    public sealed class ClientStatus
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = "";

        [JsonPropertyName("found")]
        public bool Found { get; set; }

        [JsonPropertyName("foundBy")]
        public string FoundBy { get; set; }

        [JsonPropertyName("state")]
        public ClientState State { get; set; }

        [JsonPropertyName("entryPath")]
        public string EntryPath { get; set; }

        [JsonPropertyName("entryCommand")]
        public string EntryCommand { get; set; }

        [JsonPropertyName("recordedConnected")]
        public bool RecordedConnected { get; set; }

        [JsonPropertyName("oldInstalls")]
        public List<string> OldInstalls { get; set; } = new List<string>();

        [JsonPropertyName("problems")]
        public List<string> Problems { get; set; } = new List<string>();

        [JsonPropertyName("notes")]
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>
    /// What connecting or disconnecting did for one client.
    /// </summary>
    public sealed class ClientActionResult
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("action")]
        public string Action { get; set; } = "";

        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; } = "";

        [JsonPropertyName("changed")]
        public bool Changed { get; set; }

        [JsonPropertyName("backupPath")]
        public string BackupPath { get; set; }

        [JsonPropertyName("steps")]
        public List<string> Steps { get; set; } = new List<string>();

        /// <remarks>
        /// Problems may be noted while the change still went through, so they are kept apart from <c>Ok</c>.
        /// </remarks>
        [JsonPropertyName("problems")]
        public List<string> Problems { get; set; } = new List<string>();

        /// <summary>A failed result whose message is also its one problem.</summary>
        public static ClientActionResult Refused(string name, string action, string message)
        {
            return new ClientActionResult { Name = name, Action = action, Ok = false, Message = message, Problems = { message } };
        }
    }

    public sealed class ConnectOptions
    {
        public bool AllowScripts { get; set; }

        public bool RemoveOldInstalls { get; set; } = true;
    }

    public sealed class DisconnectOptions
    {
        public bool RemoveOldInstalls { get; set; }
    }

    public static class ClientRegistrationService
    {
        /// <summary>The category the diagnostic log writes connection facts under.</summary>
        private const string LogCategory = "Client registration";

        /// <summary>What one client knows about itself; a client that throws is reported as unknown.</summary>
        public static ClientStatus Detect(IClientRegistrar client, RegistrationContext context)
        {
            ClientStatus result;
            try
            {
                // A client that returns null or throws still yields a status, so one failing check
                // never stops a listing.
                result = client.Detect(context) ?? new ClientStatus { State = ClientState.Unknown, Problems = { "The check returned nothing." } };
            }
            catch (Exception ex)
            {
                result = new ClientStatus { State = ClientState.Unknown, Problems = { client.DisplayName + " could not be checked: " + ex.Message } };
            }

            // The registry's name always overrides what the client returned, so results match
            // registry lookups.
            result.Name = client.Name;
            if (string.IsNullOrEmpty(result.DisplayName)) { result.DisplayName = client.DisplayName; }

            RegistrationRecord.Entry record = SafeRecord(context, client.Name);
            result.RecordedConnected = record != null;
            // Only a client that is found and reports NotConnected is upgraded. Other states keep
            // their value, and so does a NotConnected client that is not found.
            if (record != null && result.Found && result.State == ClientState.NotConnected)
            {
                // Recorded as connected, slot present, but the entry is gone: a repair, not a
                // fresh install.
                result.State = ClientState.NeedsRepair;
                string when = string.IsNullOrEmpty(record.ConnectedUtc) ? "" : " on " + record.ConnectedUtc;
                result.Problems.Add(client.DisplayName + " was connected" + when + ", and its entry is gone. Repair connects it again.");
            }

            return result;
        }

        /// <summary>
        /// Connects one client to the program, logs a change and records the connection.
        /// </summary>
        public static ClientActionResult Connect(IClientRegistrar client, RegistrationContext context, ConnectOptions options)
        {
            // Both checks run before the client is touched, so a missing program never leads to a
            // half-written entry.
            if (string.IsNullOrWhiteSpace(context.ExePath))
            {
                return ClientActionResult.Refused(client.Name, "connect", NotInstalledSentence(context));
            }

            if (!System.IO.File.Exists(context.ExePath))
            {
                return ClientActionResult.Refused(client.Name, "connect", "The program " + context.ExePath + " does not exist; nothing was changed.");
            }

            ClientActionResult result;
            try
            {
                // A null or throwing connect becomes a refusal, so the caller always gets a result
                // to print.
                result = client.Connect(context, options) ?? ClientActionResult.Refused(client.Name, "connect", "The connect returned nothing.");
            }
            catch (Exception ex)
            {
                result = ClientActionResult.Refused(client.Name, "connect", client.DisplayName + " could not be connected: " + ex.Message);
            }

            result.Name = client.Name;
            result.Action = "connect";
            // A dry run returns before the log and the record, so nothing is written.
            if (context.DryRun)
            {
                return result;
            }

            if (result.Changed)
            {
                Note(client, result);
            }

            // Recorded whenever the registration is in place, also when nothing changed,
            // unless the record already names this program.
            if (result.Ok)
            {
                RegistrationRecord.Entry already = SafeRecord(context, client.Name);
                // The record is rewritten when something changed, when there is no record, or when
                // it names another program. A connect that changes nothing to the same program
                // leaves it as it is.
                if (result.Changed || already == null || !RegistrationContext.SamePath(already.ExePath, context.ExePath))
                {
                    RegistrationRecord.NoteConnected(context.DataHome, client.Name, context.ExePath);
                }
            }
            return result;
        }

        public static ClientActionResult Disconnect(IClientRegistrar client, RegistrationContext context, DisconnectOptions options)
        {
            ClientActionResult result;
            try
            {
                // A null or throwing disconnect becomes a refusal in the same way as connect.
                result = client.Disconnect(context, options) ?? ClientActionResult.Refused(client.Name, "disconnect", "The disconnect returned nothing.");
            }
            catch (Exception ex)
            {
                result = ClientActionResult.Refused(client.Name, "disconnect", client.DisplayName + " could not be disconnected: " + ex.Message);
            }

            result.Name = client.Name;
            result.Action = "disconnect";
            if (context.DryRun)
            {
                return result;
            }

            if (result.Changed)
            {
                Note(client, result);
            }

            // A refused removal keeps the record.
            if (result.Ok)
            {
                RegistrationRecord.NoteDisconnected(context.DataHome, client.Name);
            }
            return result;
        }

        /// <summary>
        /// The one answer for "the program is not installed".
        /// </summary>
        public static string NotInstalledSentence(RegistrationContext context)
        {
            return "MibeTia is not installed at " + InstallLocation.ExePath(context.LocalAppData) +
                   ", so nothing was connected: install it with the setup, or name the program with --exe <path>.";
        }

        /// <summary>The client's record, or null when there is none or it cannot be read.</summary>
        private static RegistrationRecord.Entry SafeRecord(RegistrationContext context, string client)
        {
            try
            {
                return string.IsNullOrEmpty(context.DataHome) ? null : RegistrationRecord.Get(context.DataHome, client);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes one finished client action to the diagnostic log: which client, the action, and
        /// the text that said so. Skipped when a test client profile is set without its own data home.
        /// </summary>
        private static void Note(IClientRegistrar client, ClientActionResult result)
        {
            // A test profile without its own data home skips logging, so test runs do not write to
            // the user's diagnostic log.
            if (!string.IsNullOrWhiteSpace(EnvVars.Get("TEKLA_MCP_TEST_CLIENT_PROFILE")) &&
                string.IsNullOrWhiteSpace(EnvVars.Get("TEKLA_MCP_HOME")))
            {
                return;
            }

            // Steps are appended after the message, separated by spaces, so the log entry is one
            // line.
            string text = result.Steps.Count > 0 ? " " + string.Join(" ", result.Steps) : "";
            TeklaMcpServer.Logging.FileLoggerProvider.AppendNote(
                result.Ok ? Microsoft.Extensions.Logging.LogLevel.Information : Microsoft.Extensions.Logging.LogLevel.Warning,
                LogCategory,
                client.Name + " " + result.Action + ": " + result.Message + text);
        }
    }

    /// <summary>
    /// The assistants that can be connected, by name, and the two requests that are not one
    /// client: <c>other</c> and <c>all</c>.
    /// </summary>
    public static class ClientRegistry
    {
        /// <summary>Connect or disconnect every client that is there.</summary>
        public const string AllName = "all";

        /// <summary>The assistant that connects nothing; the settings to point it at are printed instead.</summary>
        public const string OtherName = "other";

        /// <summary>
        /// The client with that name, tolerating different casing and surrounding spaces.
        /// </summary>
        public static IClientRegistrar Find(string name)
        {
            // A null name trims to null and matches no client, so Find returns null.
            return All.FirstOrDefault(c => string.Equals(c.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// What one comma-separated argument asks for: the clients (each once, in the registry's
        /// order), <c>other</c>, and the names that are none of these. <c>all</c> or no name
        /// means every client.
        /// </summary>
        public static IReadOnlyList<IClientRegistrar> Parse(string list, out IReadOnlyList<string> unknown, out bool wantsOther)
        {
            var bad = new List<string>();
            bool other = false;
            // Both "," and ";" separate names, and empty entries after trimming are dropped; "a,
            // ,b" gives two names.
            var promised = (list ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
            var chosen = new HashSet<IClientRegistrar>();
            // An empty list or any "all" selects every client. Other names in the same list are
            // still checked, so "all,bogus" reports bogus as unknown.
            if (promised.Count == 0 || promised.Any(n => string.Equals(n, AllName, StringComparison.OrdinalIgnoreCase)))
            {
                chosen.UnionWith(All);
            }

            foreach (string name in promised)
            {
                if (string.Equals(name, AllName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.Equals(name, OtherName, StringComparison.OrdinalIgnoreCase))
                {
                    other = true;
                    continue;
                }

                IClientRegistrar found = Find(name);
                if (found != null)
                {
                    chosen.Add(found);
                }
                else
                {
                    bad.Add(name);
                }
            }

            unknown = bad;
            wantsOther = other;
            // Duplicates collapse through the set.
            return All.Where(chosen.Contains).ToList(); // the registry order, not the order the arguments were given in
        }

        public static IReadOnlyList<IClientRegistrar> All { get; } = new IClientRegistrar[]
        {
            new ClaudeDesktopClient(), new ClaudeCodeClient(), new CodexClient(), new LmStudioClient()
        };
    }

    /// <summary>
    /// What running a program printed, its exit code and whether it timed out.
    /// </summary>
    public sealed class CliResult
    {
        public string Output { get; init; } = "";

        public int ExitCode { get; init; }

        public bool TimedOut { get; init; }

        public string Display { get; init; } = "";

        /// <summary>
        /// A timed-out run counts as failed whatever its exit code.
        /// </summary>
        public bool Ok { get { return !TimedOut && ExitCode == 0; } }
    }
}
