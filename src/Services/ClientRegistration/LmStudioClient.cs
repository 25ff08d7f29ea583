using System;
using System.IO;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>
    /// Connect MibeTia to LM Studio: its servers are under mcpServers in ~/.lmstudio/mcp.json,
    /// which LM Studio reads again when the file changes.
    /// </summary>
    public sealed class LmStudioClient : IClientRegistrar
    {
        public const string ConfigFileName = "mcp.json";

        public string Name { get { return "lm-studio"; } }

        public string DisplayName { get { return "LM Studio"; } }

        private static string Home(RegistrationContext context)
        {
            return Path.Combine(context.UserProfile, ".lmstudio");
        }

        private static string ConfigPath(RegistrationContext context)
        {
            return Path.Combine(Home(context), ConfigFileName);
        }

        public ClientStatus Detect(RegistrationContext context)
        {
            var status = new ClientStatus { Name = Name, DisplayName = DisplayName, EntryPath = ConfigPath(context) };
            // Without the .lmstudio folder LM Studio counts as not installed; with the folder but
            // no entry it counts as not connected.
            if (!Directory.Exists(Home(context)))
            {
                status.State = ClientState.NotFound;
                return status;
            }

            status.Found = true;
            status.FoundBy = Home(context);
            ServerEntry entry;
            try
            {
                // The entry is looked up under the same name the Claude Desktop client uses.
                entry = McpServersJsonFile.ReadEntry(status.EntryPath, ClaudeDesktopClient.ExtensionName);
            }
            catch (JsonConfigException e)
            {
                // A file that cannot be read or parsed gives Unknown, so a broken file is never
                // taken for a missing entry.
                status.State = ClientState.Unknown;
                status.Problems.Add(e.Message);
                return status;
            }

            if (entry == null)
            {
                status.State = ClientState.NotConnected;
                // The add link is offered only when the program's path is known.
                if (context.ExePath != null)
                    status.Notes.Add("LM Studio also adds the entry from this link: " + LmStudioAddLink.For(ClaudeDesktopClient.ExtensionName, ServerEntry.For(context.ExePath, null)));
                return status;
            }

            status.EntryCommand = entry.Command;
            string wrong = ClaudeDesktopClient.WhatIsWrong(entry, context.ExePath);
            status.State = wrong == null ? ClientState.Connected : ClientState.NeedsRepair;
            if (wrong != null) status.Problems.Add(status.EntryPath + ": " + wrong);
            return status;
        }

        public ClientActionResult Connect(RegistrationContext context, ConnectOptions options)
        {
            // Refuses rather than creating LM Studio's folder.
            if (!Directory.Exists(Home(context)))
                return ClientActionResult.Refused(Name, "connect", "LM Studio was not found on this PC; nothing was changed.");
            if (string.IsNullOrWhiteSpace(context.ExePath))
                return ClientActionResult.Refused(Name, "connect", ClientRegistrationService.NotInstalledSentence(context));

            string file = ConfigPath(context);
            var result = new ClientActionResult { Name = Name, Action = "connect", Ok = true };
            try
            {
                ConfigSnapshot snapshot = McpServersJsonFile.Snapshot(file);
                ServerEntry current = McpServersJsonFile.ReadEntry(snapshot, ClaudeDesktopClient.ExtensionName);
                // The existing entry's environment is kept; the command is reset to the program
                // with no arguments.
                string text = McpServersJsonFile.WithEntry(snapshot, ClaudeDesktopClient.ExtensionName, ServerEntry.For(context.ExePath, current?.Env));
                if (text == null)
                {
                    result.Message = "Already connected; nothing changed.";
                    return result;
                }

                // The dry run comes after the comparison, so an entry that is already right still
                // reports "Already connected".
                if (context.DryRun)
                {
                    result.Steps.Add("Would write the entry \"mibetia\" to " + file + ".");
                    result.Message = "Would connect LM Studio (dry run, nothing written).";
                    return result;
                }

                result.BackupPath = SafeConfigFile.WriteAtomically(snapshot, text);
                result.Changed = true;
                result.Steps.Add("Wrote the entry \"mibetia\" to " + file + (result.BackupPath == null ? "." : " (first backup " + result.BackupPath + ")."));
                result.Message = "Connected. LM Studio loads the entry from " + file + ".";
                return result;
            }
            catch (Exception e) when (e is JsonConfigException || e is IOException || e is UnauthorizedAccessException)
            {
                return ClientActionResult.Refused(Name, "connect", e.Message);
            }
        }

        public ClientActionResult Disconnect(RegistrationContext context, DisconnectOptions options)
        {
            string file = ConfigPath(context);
            var result = new ClientActionResult { Name = Name, Action = "disconnect", Ok = true };
            try
            {
                ConfigSnapshot snapshot = McpServersJsonFile.Snapshot(file);
                string text = McpServersJsonFile.WithoutEntry(snapshot, ClaudeDesktopClient.ExtensionName);
                if (text == null)
                {
                    result.Message = "Not connected; nothing changed.";
                    return result;
                }

                if (context.DryRun)
                {
                    result.Steps.Add("Would remove the entry \"mibetia\" from " + file + ".");
                    result.Message = "Would disconnect LM Studio (dry run, nothing written).";
                    return result;
                }

                result.BackupPath = SafeConfigFile.WriteAtomically(snapshot, text);
                result.Changed = true;
                result.Steps.Add("Removed the entry \"mibetia\" from " + file + ".");
                result.Message = "Disconnected.";
                return result;
            }
            catch (Exception e) when (e is JsonConfigException || e is IOException || e is UnauthorizedAccessException)
            {
                return ClientActionResult.Refused(Name, "disconnect", e.Message);
            }
        }
    }
}
