/*
 * Registers the DVX Detailer program as the MCP server "dvx" in Claude Code's user settings by
 * running the claude CLI, and reads ~/.claude.json to check the result. Detect, Connect and
 * Disconnect each find the CLI with FindCli, read the file with ClaudeCodeConfig.Read, and sort
 * the entry with Compare into None, Right, Wrong or Foreign. Every CLI call goes through Exec,
 * which in a dry run only records commands that would write. Connect can first clear an old plugin
 * install with RemoveOldInstalls, then removes a wrong entry, adds a new one, reads the file back
 * and updates the script rules through UpdateSettings. Finish sets Ok and Changed and appends the
 * restart sentence to the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeklaMcpServer.Services.ClientRegistration;

// Claude Code. Its user settings are the ~/.claude.json file (not ~/.claude/settings.json):
// the servers of the user scope live under mcpServers in the file's root. The entry is added with
// "claude mcp add-json dvx <json> --scope user", or "claude mcp add --scope user dvx -- <exe>"
// when the claude CLI refuses the JSON argument (a ".cmd" script cannot be given one).
// The CLI writes the file; DVX Detailer also edits the CLI's own settings file for its script
// rules, and removes the old plugin-based install. No DryRun flag is passed to the claude CLI,
// so dry runs only describe.
//
// Detection reads the user file and looks "dvx" up in the settings file itself. Writes re-read
// the user file afterwards and insist the entry is there, because claude may have added it under
// "projects.<folder>" instead of "mcpServers".
public sealed class ClaudeCodeClient : IClientRegistrar
{
    /// <summary>
    /// Used as the key for RegistrationRecord (Get, NoteConnected, NoteDisconnected) and as the
    /// Name of every result, so changing it loses the record of earlier connections.
    /// </summary>
    public string Name => "claude-code";

    public string DisplayName => "Claude Code";

    /// <summary>
    /// Never throws: any exception from DetectCore, of any type, becomes the state Unknown with its
    /// message as a problem.
    /// </summary>
    public ClientStatus Detect(RegistrationContext context)
    {
        var status = new ClientStatus { Name = Name, DisplayName = DisplayName };
        try
        {
            DetectCore(context, status);
        }
        catch (Exception ex)
        {
            status.State = ClientState.Unknown;
            status.Problems.Add("Claude Code could not be checked: " + ex.Message);
        }
        return status;
    }

    /// <summary>
    /// The settings file is read before the CLI check so EntryPath is filled even when the CLI is
    /// missing; a file that cannot be parsed is reported only once the CLI has been found.
    /// </summary>
    private void DetectCore(RegistrationContext context, ClientStatus status)
    {
        var cli = FindCli(context);
        var config = ClaudeCodeConfig.Read(context.UserProfile);
        status.EntryPath = config.Path;
        // RecordedConnected later separates LostConnection (connected before, entry now gone) from
        // Missing (never connected).
        status.RecordedConnected = RegistrationRecord.Get(context.DataHome, Name) != null;
        if (cli == null)
        {
            status.Found = false;
            status.State = ClientState.NotFound;
            if (config.FileExists) status.Notes.Add("Claude Code's settings are here but its claude CLI was not found.");
            return;
        }
        status.Found = true;
        status.FoundBy = cli;
        if (config.Error != null)
        {
            status.State = ClientState.Unknown;
            status.Problems.Add(config.Error);
            return;
        }

        // Null when the root mcpServers has no "dvx" object.
        status.EntryCommand = config.UserEntry?.Command;
        var state = config.Compare(context.ExePath);
        switch (state)
        {
            case ClaudeCodeEntryState.Right:
                status.State = ClientState.Connected;
                break;
            case ClaudeCodeEntryState.Wrong:
                status.State = ClientState.NeedsRepair;
                // With environment variables and a .cmd CLI, ConnectCore refuses the repair for
                // the same reason, so the message points to a manual repair instead of Connect.
                status.Problems.Add(config.WhyWrong(context.ExePath) +
                    (config.UserEntry.Env.Count > 0 && CliRunner.IsCommandScript(cli)
                        ? " It sets environment variables, which the claude command script cannot carry into a new entry, so repair it by hand (or install Claude Code's own claude.exe)."
                        : " Connect repairs it" + (config.UserEntry.Env.Count > 0 ? ", keeping its environment variables." : ".")));
                break;
            case ClaudeCodeEntryState.Foreign:
                status.State = ClientState.Unknown;
                status.Problems.Add("An entry named \"dvx\" exists and starts " + config.UserEntry.Command + ", which is not DVX Detailer. Connect will not replace it: remove it first (claude mcp remove dvx --scope user).");
                break;
            default:
                // Reached for None. Only a recorded earlier connection turns a missing entry into
                // a problem; otherwise the state alone says so.
                status.State = status.RecordedConnected ? ClientState.LostConnection : ClientState.Missing;
                if (status.RecordedConnected)
                    status.Problems.Add("DVX Detailer was connected to Claude Code before, but its entry is gone. Connect adds it again.");
                break;
        }

        // Project entries are only reported; neither ConnectCore nor DisconnectCore removes them.
        foreach (var project in config.ProjectEntries)
            status.Problems.Add("An entry named \"dvx\" is also stored under the project " + project + " in the Claude Code settings (some versions of the claude CLI wrote the user scope there). Connect leaves it; remove it from that project with claude mcp remove dvx --scope local if it is not wanted.");

        if (context.ExePath == null)
            status.Notes.Add("The program path is not known to this run (DVX Detailer is not installed at its fixed place and no --exe was given), so the entry could not be compared with it.");
        // The plugin and marketplace lists below come from running the CLI (read-only runs still
        // start a process), so this quick check stops here and does only file reads.
        if (context.SkipOldInstallChecks)
        {
            status.Notes.Add("Old plugin installs were not looked for in this quick check (it reads files only); Settings > Connect assistants... checks them.");
            return;
        }

        // A throwaway result collects failures to read the lists; they are copied into Notes
        // rather than Problems, and its Steps are dropped.
        var scratch = new ClientActionResult();
        var marketplaces = ReadMarketplaces(context, cli, scratch);
        var plugins = ReadPlugins(context, cli, scratch);
        status.Notes.AddRange(scratch.Problems);
        if (plugins != null)
        {
            // If the marketplace list failed, an empty list is passed so the plugins can still be
            // matched.
            var belvevio = ClaudeCodePlugins.OurMarketplaces(context, marketplaces ?? new List<ClaudeCodeMarketplaceItem>());
            var ours = ClaudeCodePlugins.OurPlugins(plugins, belvevio);
            foreach (var plugin in ours)
                status.OldInstalls.Add("the Claude Code plugin " + plugin.Id + " is installed (scope " + plugin.Scope + "): Connect removes it");
            foreach (var marketplace in belvevio)
                status.OldInstalls.Add("the Claude Code marketplace " + marketplace.Name + " (added from " + marketplace.Path + ") is registered: Connect removes it");
        }
    }

    /// <summary>
    /// Only JSON, IO and access exceptions become a failed result; any other exception propagates
    /// to the caller.
    /// </summary>
    public ClientActionResult Connect(RegistrationContext context, ConnectOptions options)
    {
        var result = new ClientActionResult { Name = Name, Action = "connect" };
        try
        {
            return ConnectCore(context, options, result);
        }
        catch (Exception ex) when (ex is JsonConfigException || ex is IOException || ex is UnauthorizedAccessException)
        {
            result.Ok = false;
            result.Problems.Add(ex.Message);
            result.Message = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Every refusal comes before the first change, so a refused connect leaves the file, the
    /// plugins and the record as they were.
    /// </summary>
    private ClientActionResult ConnectCore(RegistrationContext context, ConnectOptions options, ClientActionResult result)
    {
        if (context.ExePath == null)
            return ClientActionResult.Refused(Name, "connect",
                "The program's path is not known: DVX Detailer is not installed at its fixed place and no --exe was given. Nothing was changed.");
        var exe = context.ExePath;
        var cli = FindCli(context);
        if (cli == null)
            return ClientActionResult.Refused(Name, "connect",
                "Claude Code was not found on this PC (its claude CLI is not on the PATH or in the usual places). Nothing was changed.");

        var config = ClaudeCodeConfig.Read(context.UserProfile);
        if (config.Error != null)
            return ClientActionResult.Refused(Name, "connect", config.Error);
        var state = config.Compare(exe);
        if (state == ClaudeCodeEntryState.Foreign)
            return ClientActionResult.Refused(Name, "connect",
                "An entry named \"dvx\" already exists in Claude Code and starts " + config.UserEntry!.Command + ", which is not DVX Detailer. Nothing was changed. Remove it (claude mcp remove dvx --scope user), then connect again.");
        // Environment variables are carried over only when a Wrong entry is repaired; a new entry
        // (None) gets an empty set, so AddEntry writes no env.
        IReadOnlyDictionary<string, string> wrongEnv = state == ClaudeCodeEntryState.Wrong ? config.UserEntry!.Env : new Dictionary<string, string>();
        // A .cmd CLI cannot take the JSON argument, and AddEntry's fallback cannot carry env, so
        // going on would remove the old entry and then fail to add it back.
        if (state == ClaudeCodeEntryState.Wrong && wrongEnv.Count > 0 && CliRunner.IsCommandScript(cli))
            return ClientActionResult.Refused(Name, "connect",
                "The entry \"dvx\" needs a repair (" + config.WhyWrong(exe) + "), and it sets environment variables (" + string.Join(", ", wrongEnv.Keys) + ") that the claude command script (" + Path.GetFileName(cli) + ") cannot carry into a new entry. Nothing was changed. Repair it by hand (claude mcp remove dvx --scope user, then claude mcp add-json with the same env), or install Claude Code's own claude.exe.");
        // A program file that does not exist yet is only noted; the entry is still written.
        if (!File.Exists(exe))
            result.Problems.Add(exe + " does not exist yet; the entry is added anyway.");

        var changed = false;
        var pluginRemoveFailed = false;
        if (options.RemoveOldInstalls)
        {
            // abortOnFailure is true, so the first failed plugin uninstall stops the cleanup
            // before its marketplace or disk copies are touched.
            var outcome = RemoveOldInstalls(context, cli, result, abortOnFailure: true);
            changed |= outcome.Changed;
            // Holds outcome.Changed; it is used only to add the sentence saying the old plugin
            // install was removed.
            pluginRemoveFailed = outcome.Changed;
            // PluginMayRemain is set when an uninstall failed or the plugin list was unreadable
            // while an install may exist; adding the entry now could leave two servers.
            if (outcome.PluginMayRemain)
                return Finish(result, context, changed, false,
                    "An old DVX Detailer plugin could not be removed (or the plugin list could not be read), so the new entry was not added (both would start a server). " + FirstProblem(result));
        }

        var wroteEntry = false;
        // A repair is a remove followed by an add. changed is set after the remove, so a later add
        // failure still reports that the file was changed.
        if (state == ClaudeCodeEntryState.Wrong)
        {
            result.Problems.Add(config.WhyWrong(exe));
            // The refused flag is ignored here because this command has no JSON argument.
            var removed = Exec(context, cli, new List<string> { "mcp", "remove", "dvx", "--scope", "user" }, false, result, out _);
            if (!removed.Ok)
            {
                result.Problems.Add(CliProblem(removed));
                return Finish(result, context, changed, false, "The wrong entry could not be removed, so nothing was added. " + FirstProblem(result));
            }
            wroteEntry = true;
            changed = true;
        }
        // A Right entry is left alone; None and Wrong both go through AddEntry.
        if (state != ClaudeCodeEntryState.Right)
        {
            if (!AddEntry(context, cli, exe, wrongEnv, result))
                return Finish(result, context, changed, false, FirstProblem(result));
            wroteEntry = true;
            changed = true;
        }
        else
            result.Steps.Add("The entry \"dvx\" in " + config.Path + " is already right; not touched.");

        // Read-back is skipped in a dry run because Exec did not run the write commands. Otherwise
        // the entry must compare as Right, or the connect fails even though the CLI exited
        // cleanly.
        if (wroteEntry && !context.DryRun)
        {
            var after = ClaudeCodeConfig.Read(context.UserProfile);
            if (after.Error != null || after.Compare(exe) != ClaudeCodeEntryState.Right)
            {
                // The hint is given only when the root holds no entry but some project does; it
                // names the first such project.
                var hint = after.UserEntry == null && after.ProjectEntries.Count > 0
                    ? " The claude CLI stored it under the project " + after.ProjectEntries[0] + " instead of the user settings."
                    : "";
                result.Problems.Add("The claude CLI reported success, but " + config.Path + " does not hold the entry \"dvx\" for " + exe + "." + hint);
                return Finish(result, context, changed, false, FirstProblem(result));
            }
            result.Steps.Add("Read " + config.Path + " back: the entry \"dvx\" is there.");
        }

        var settingsOk = true;
        // With only RemoveOldInstalls set, failureIsProblem is false, so a settings failure
        // becomes a warning and settingsOk stays true.
        if (options.AllowScripts || options.RemoveOldInstalls)
            settingsOk = UpdateSettings(context, result, addOurs: options.AllowScripts, removeOurs: false,
                removeLegacy: options.RemoveOldInstalls, failureIsProblem: options.AllowScripts, ref changed);
        // Recorded before the settings outcome is checked, because the entry itself is in place
        // even if the script rules failed; it is also recorded when the entry was already Right.
        if (!context.DryRun) RegistrationRecord.NoteConnected(context.DataHome, Name, exe);
        if (!settingsOk)
            return Finish(result, context, changed, false, "Connected, but the script rules were not added: " + FirstProblem(result));
        // Example: a real run that added the entry gives "Connected Claude Code: the server "dvx"
        // starts <exe>.", and Finish then appends the restart sentence because changed is true.
        var message = context.DryRun
            ? (changed ? "Dry run: Claude Code would be connected (" + result.Steps.Count + " steps). Nothing was changed."
                : "Dry run: Claude Code is already connected. Nothing would change.")
            : (changed ? "Connected Claude Code: the server \"dvx\" starts " + exe + "." + (pluginRemoveFailed ? " The old DVX Detailer plugin install was removed." : "")
                : "Claude Code is already connected. Nothing changed.");
        return Finish(result, context, changed, true, message);
    }

    /// <summary>
    /// Tries "claude mcp add-json" first. Exec sets refused when CliRunner rejects the argument,
    /// and only then is "claude mcp add ... -- &lt;exe&gt;" tried, which can carry no env or type.
    /// </summary>
    private static bool AddEntry(RegistrationContext context, string cli, string exe, IReadOnlyDictionary<string, string> env, ClientActionResult result)
    {
        // Produces {"type":"stdio","command":<exe>,"args":[]}, plus an "env" object when variables
        // are kept; Compare checks exactly these parts.
        var json = new JsonObject { ["type"] = "stdio", ["command"] = exe, ["args"] = new JsonArray() };
        if (env.Count > 0)
        {
            var envJson = new JsonObject();
            foreach (var entry in env) envJson[entry.Key] = entry.Value;
            json["env"] = envJson;
            result.Steps.Add("Kept the environment variables of the entry: " + string.Join(", ", env.Keys) + ".");
        }
        var jsonText = json.ToJsonString(JsonArgOptions);
        var run = Exec(context, cli, new List<string> { "mcp", "add-json", "dvx", jsonText, "--scope", "user" }, false, result, out var refused);
        if (run.Ok) return true;
        // A normal CLI failure is not retried with the other form.
        if (!refused)
        {
            result.Problems.Add(CliProblem(run));
            return false;
        }
        // Env must not be silently dropped, so the fallback is not used when variables are
        // present.
        if (env.Count > 0)
        {
            result.Problems.Add(run.Output + " The entry's environment variables (" + string.Join(", ", env.Keys) + ") cannot be passed this way; add the entry by hand.");
            return false;
        }
        result.Steps.Add("The claude command is a script (" + Path.GetFileName(cli) + ") that cannot be given JSON; using claude mcp add instead.");
        var alt = Exec(context, cli, new List<string> { "mcp", "add", "--scope", "user", "dvx", "--", exe }, false, result, out var refused2);
        if (alt.Ok) return true;
        // If the fallback is also refused, the message gives the exact command to run by hand with
        // the path quoted.
        result.Problems.Add(refused2
            ? alt.Output + " Add it by hand in a command prompt: claude mcp add --scope user dvx -- \"" + exe + "\""
            : CliProblem(alt));
        return false;
    }

    public ClientActionResult Disconnect(RegistrationContext context, DisconnectOptions options)
    {
        var result = new ClientActionResult { Name = Name, Action = "disconnect" };
        try
        {
            return DisconnectCore(context, options, result);
        }
        catch (Exception ex) when (ex is JsonConfigException || ex is IOException || ex is UnauthorizedAccessException)
        {
            result.Ok = false;
            result.Problems.Add(ex.Message);
            result.Message = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// The entry is removed only through the CLI. When the CLI is missing and the entry is None or
    /// Foreign, the run goes on and only the settings file is cleaned.
    /// </summary>
    private ClientActionResult DisconnectCore(RegistrationContext context, DisconnectOptions options, ClientActionResult result)
    {
        var cli = FindCli(context);
        var config = ClaudeCodeConfig.Read(context.UserProfile);
        if (config.Error != null)
            return ClientActionResult.Refused(Name, "disconnect", config.Error);
        var state = config.Compare(context.ExePath);
        if (cli == null && (state == ClaudeCodeEntryState.Right || state == ClaudeCodeEntryState.Wrong))
            return ClientActionResult.Refused(Name, "disconnect",
                "The entry \"dvx\" is in " + config.Path + ", but Claude Code's claude CLI was not found, and the CLI is the only safe way to remove it. Nothing was changed.");

        var changed = false;
        var anyFailure = false;
        if (cli != null && options.RemoveOldInstalls)
        {
            // abortOnFailure is false, so every plugin is tried; failures mark the disconnect
            // incomplete but do not stop it.
            var outcome = RemoveOldInstalls(context, cli, result, abortOnFailure: false);
            changed |= outcome.Changed;
            if (outcome.Failed) anyFailure = true;
        }

        var claudeTouched = false;
        // A Foreign entry is reported as a problem but does not set anyFailure, so the disconnect
        // can still succeed.
        if (state == ClaudeCodeEntryState.Foreign)
            result.Problems.Add("An entry named \"dvx\" starts " + config.UserEntry!.Command + ", which is not DVX Detailer; it was left.");
        else if (state != ClaudeCodeEntryState.None && cli != null)
        {
            var run = Exec(context, cli, new List<string> { "mcp", "remove", "dvx", "--scope", "user" }, false, result, out _);
            if (!run.Ok)
            {
                result.Problems.Add(CliProblem(run));
                anyFailure = true;
            }
            else
            {
                claudeTouched = true;
                changed = true;
                if (!context.DryRun)
                {
                    // Read-back checks only that the root entry is gone, whatever program it
                    // named; a dry run skips it.
                    if (ClaudeCodeConfig.Read(context.UserProfile).UserEntry != null)
                    {
                        result.Problems.Add("The claude CLI reported success, but " + config.Path + " still holds the entry \"dvx\".");
                        anyFailure = true;
                    }
                    else
                        result.Steps.Add("Read " + config.Path + " back: the entry \"dvx\" is gone.");
                }
            }
        }
        foreach (var project in config.ProjectEntries)
            result.Problems.Add("An entry named \"dvx\" under the project " + project + " was left (remove it there with claude mcp remove dvx --scope local).");

        // Always run, removing DVX Detailer's script rules (and the legacy ones when asked);
        // failureIsProblem is true, so a failure makes the disconnect incomplete.
        if (!UpdateSettings(context, result, addOurs: false, removeOurs: true, removeLegacy: options.RemoveOldInstalls, failureIsProblem: true, ref changed))
            anyFailure = true;

        // The record is cleared only after a complete, real disconnect, so a partial one keeps it.
        if (!context.DryRun && !anyFailure) RegistrationRecord.NoteDisconnected(context.DataHome, Name);
        if (anyFailure)
            return Finish(result, context, changed, false, "Claude Code could not be disconnected completely: " + FirstProblem(result));
        // Example: a real run that removed only old plugin parts, with no entry, sets changed but
        // not claudeTouched and reports "Removed what DVX Detailer had left in Claude Code."
        var message = context.DryRun
            ? (changed ? "Dry run: Claude Code would be disconnected (" + result.Steps.Count + " steps). Nothing was changed." : "Dry run: nothing to remove.")
            : (changed
                ? (claudeTouched ? "Disconnected Claude Code: the server \"dvx\" was removed." : "Removed what DVX Detailer had left in Claude Code.")
                : (cli == null ? "Claude Code was not found on this PC; nothing to remove." : "Claude Code had no DVX Detailer entry. Nothing changed."));
        return Finish(result, context, changed, true, message);
    }

    // Removes the old DVX Detailer plugin install (marketplace "belvevio") and any plugin copies on disk.
    // Fail-safe: if the plugin or marketplace step fails (and abortOnFailure), the copies stay and
    // PluginMayRemain is set, because deleting them while Claude might still load them would leave
    // a connection without a server behind. Copies that cannot be deleted are reported, never failures.
    // A plugin list that cannot be read counts as a failure when an old install may still be there.
    private static OldInstallOutcome RemoveOldInstalls(RegistrationContext context, string cli, ClientActionResult result, bool abortOnFailure)
    {
        // The CLI steps below record their failures in result.Problems; the outcome flags tell the
        // caller whether to go on.
        var outcome = new OldInstallOutcome();
        var markets = ReadMarketplaces(context, cli, result) ?? new List<ClaudeCodeMarketplaceItem>();
        var plugins = ReadPlugins(context, cli, result);
        var belvevio = ClaudeCodePlugins.OurMarketplaces(context, markets);
        if (plugins == null)
        {
            // the plugin list could not be read, so neither can be removed that way
            var copiesThere = ClaudeCodePlugins.CopyRoots(context).Any(Directory.Exists);
            // A "belvevio" marketplace is treated as registered by its name alone, even when
            // OurMarketplaces did not match it to this PC's copy.
            var registered = belvevio.Count > 0 || markets.Any(m => string.Equals(m.Name, "belvevio", StringComparison.OrdinalIgnoreCase));
            if (copiesThere || registered)
            {
                result.Problems.Add("An old DVX Detailer plugin install may still be there (" +
                    (registered ? "the marketplace belvevio is registered" : "its marketplace copy is on this PC") +
                    "), and the plugin list could not be read to remove it. Nothing of it was removed; try again, or remove it in Claude Code (/plugin).");
                outcome.Failed = true;
                outcome.PluginMayRemain = true;
            }
            return outcome;
        }
        // Each matched plugin is uninstalled with its own scope, as reported by the list.
        foreach (var plugin in ClaudeCodePlugins.OurPlugins(plugins, belvevio))
        {
            var run = Exec(context, cli, new List<string> { "plugin", "uninstall", plugin.Id, "--scope", plugin.Scope }, false, result, out _);
            if (run.Ok) outcome.Changed = true;
            else
            {
                result.Problems.Add(CliProblem(run));
                outcome.Failed = true;
                outcome.PluginMayRemain = true;
                if (abortOnFailure) return outcome;
            }
        }
        // Reached with a remaining plugin only when abortOnFailure is false; marketplaces and
        // copies are kept then, so nothing that plugin needs is removed.
        if (outcome.PluginMayRemain) return outcome;
        // A marketplace that cannot be removed sets Failed but not PluginMayRemain, since the
        // plugins are already gone.
        foreach (var marketplace in belvevio)
        {
            var run = Exec(context, cli, new List<string> { "plugin", "marketplace", "remove", marketplace.Name }, false, result, out _);
            if (run.Ok) outcome.Changed = true;
            else
            {
                result.Problems.Add(CliProblem(run) + " The plugin itself was removed; remove the marketplace in Claude Code (/plugin) when convenient.");
                outcome.Failed = true;
            }
        }
        if (outcome.Failed)
        {
            result.Steps.Add("Kept the old plugin copies, since their marketplace is still registered.");
            return outcome;
        }
        foreach (var root in ClaudeCodePlugins.CopyRoots(context))
        {
            if (!Directory.Exists(root)) continue;
            // In a dry run each existing folder counts as a change without being deleted.
            if (context.DryRun)
            {
                result.Steps.Add("Would delete the old plugin copies in " + root);
                outcome.Changed = true;
                continue;
            }
            try
            {
                Directory.Delete(root, recursive: true);
                result.Steps.Add("Deleted the old plugin copies in " + root);
                outcome.Changed = true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A copy that cannot be deleted is only a step, not a failure, because nothing
                // refers to it any more.
                result.Steps.Add("Could not delete the old plugin copies in " + root + " yet (" + ex.Message + "); they are no longer used.");
            }
        }
        return outcome;
    }

    /// <summary>
    /// Runs read-only, so it runs even in a dry run. Returns null when the CLI fails or the output
    /// cannot be parsed, with the reason added to the given result.
    /// </summary>
    private static List<ClaudeCodePluginItem>? ReadPlugins(RegistrationContext context, string cli, ClientActionResult result)
    {
        var run = Exec(context, cli, new List<string> { "plugin", "list", "--json" }, true, result, out _);
        if (!run.Ok)
        {
            result.Problems.Add("The plugin list could not be read, so old plugin installs were not looked for. " + CliProblem(run));
            return null;
        }
        try { return ClaudeCodePlugins.ParsePlugins(run.Output); }
        catch (FormatException ex)
        {
            result.Problems.Add("The plugin list could not be read, so old plugin installs were not looked for: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Same contract as ReadPlugins; a null here is read as an empty list by its callers.
    /// </summary>
    private static List<ClaudeCodeMarketplaceItem>? ReadMarketplaces(RegistrationContext context, string cli, ClientActionResult result)
    {
        var run = Exec(context, cli, new List<string> { "plugin", "marketplace", "list", "--json" }, true, result, out _);
        if (!run.Ok)
        {
            result.Problems.Add("The marketplace list could not be read. " + CliProblem(run));
            return null;
        }
        try { return ClaudeCodePlugins.ParseMarketplaces(run.Output); }
        catch (FormatException ex)
        {
            result.Problems.Add("The marketplace list could not be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Plan returns null NewText when the file already matches. Otherwise the new text is written
    /// atomically and the first backup path is kept in BackupPath. Returns false only when a write
    /// failure counts as a problem; a plain failure is stored as a "Warning:" line and returns
    /// true.
    /// </summary>
    private static bool UpdateSettings(RegistrationContext context, ClientActionResult result, bool addOurs, bool removeOurs, bool removeLegacy, bool failureIsProblem, ref bool changed)
    {
        var path = ClaudeCodeSettings.PathFor(context.UserProfile);
        try
        {
            var plan = ClaudeCodeSettings.Plan(path, addOurs, removeOurs, removeLegacy);
            if (plan.NewText == null)
            {
                if (addOurs) result.Steps.Add("Script rules: " + path + " already as wanted.");
                return true;
            }
            var summary = string.Join("; ", plan.Changes);
            if (context.DryRun)
            {
                result.Steps.Add("Would change " + path + ": " + summary);
                changed = true;
                return true;
            }
            var backup = SafeConfigFile.WriteAtomically(plan.Original, plan.NewText);
            result.BackupPath ??= backup;
            result.Steps.Add("Changed " + path + ": " + summary + (backup == null ? "" : " (the original is kept as " + backup + ")"));
            changed = true;
            return true;
        }
        catch (Exception ex) when (ex is JsonConfigException || ex is IOException || ex is UnauthorizedAccessException)
        {
            var message = ex.Message + (addOurs ? " Add the rules by hand (docs/plugins.md, Scripts in auto mode)." : "");
            if (failureIsProblem) result.Problems.Add(message);
            else result.Problems.Add("Warning: " + message);
            return !failureIsProblem;
        }
    }

    /// <summary>
    /// Adds the usual install folders to the search. The Program Files nodejs folder is searched
    /// only when the variable TEKLA_MCP_TEST_CLIENT_PROFILE is blank.
    /// </summary>
    private static string? FindCli(RegistrationContext context)
    {
        var extra = new List<string>
        {
            Path.Combine(context.UserProfile, ".local", "bin"),
            Path.Combine(context.UserProfile, ".claude", "local"),
            Path.Combine(context.AppData, "npm"),
        };
        if (string.IsNullOrWhiteSpace(EnvVars.Get("TEKLA_MCP_TEST_CLIENT_PROFILE")))
        {
            var progFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            if (!string.IsNullOrWhiteSpace(progFiles)) extra.Add(Path.Combine(progFiles, "nodejs"));
        }
        return context.FindCli(CliNames, extra);
    }

    /// <summary>
    /// Write commands in a dry run are only recorded and return exit code 0 without starting a
    /// process; read-only commands always run. Exit code -2 marks an argument refused by CliRunner
    /// (refusedArgument is true), -3 a process that could not be started.
    /// </summary>
    private static CliResult Exec(RegistrationContext context, string cli, List<string> args, bool readOnly, ClientActionResult result, out bool refusedArgument)
    {
        refusedArgument = false;
        var display = CliRunner.Display(cli, args);
        if (context.DryRun && !readOnly)
        {
            result.Steps.Add("Would run: " + display);
            return new CliResult { ExitCode = 0, Display = display };
        }
        context.Log(display);
        CliResult run;
        try
        {
            run = CliRunner.Run(cli, args, null, context.CliEnvironment);
        }
        catch (CliArgumentException ex)
        {
            refusedArgument = true;
            run = new CliResult { ExitCode = -2, Output = ex.Message, Display = display };
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is IOException)
        {
            run = new CliResult { ExitCode = -3, Output = "could not start " + Path.GetFileName(cli) + ": " + ex.Message, Display = display };
        }
        // Each run adds one step, labelled Read, Ran or Failed.
        result.Steps.Add((readOnly ? "Read: " : run.Ok ? "Ran: " : "Failed: ") + display);
        return run;
    }

    /// <summary>
    /// Example: exit code 1 with blank output gives "&lt;display&gt; failed (1)."; with output, the
    /// output follows a colon. A timeout gives the timeout text instead.
    /// </summary>
    private static string CliProblem(CliResult run)
    {
        if (run.TimedOut) return run.Display + " did not finish in time.";
        return string.Format("{0} failed ({1})", run.Display, run.ExitCode) + (string.IsNullOrWhiteSpace(run.Output) ? "." : ": " + run.Output);
    }

    /// <summary>
    /// Returns the most recently added problem, or an empty string when there is none.
    /// </summary>
    private static string FirstProblem(ClientActionResult result)
        => result.Problems.Count > 0 ? result.Problems[result.Problems.Count - 1] : "";

    /// <summary>
    /// Changed is false in every dry run. The restart sentence is added once, and only when
    /// something changed or would change, so an unchanged run gets no restart advice.
    /// </summary>
    private static ClientActionResult Finish(ClientActionResult result, RegistrationContext context, bool changed, bool ok, string message)
    {
        result.Ok = ok;
        result.Changed = changed && !context.DryRun;
        result.Message = changed && !message.EndsWith(RestartSentence, StringComparison.Ordinal)
            ? message + " " + RestartSentence : message;
        return result;
    }

    /// <summary>
    /// Changed: a step was done or would be done. Failed: any CLI step failed. PluginMayRemain: an
    /// uninstall failed, or the list was unreadable while an install may exist.
    /// </summary>
    private sealed class OldInstallOutcome
    {
        public bool Changed { get; set; }
        public bool Failed { get; set; }
        public bool PluginMayRemain { get; set; }
    }

    private const string RestartSentence = "Restart Claude Code (a running session keeps its servers).";
    /// <summary>
    /// IsCommandScript decides from the found path whether JSON can be passed; see AddEntry.
    /// </summary>
    private static readonly string[] CliNames = { "claude.exe", "claude.cmd" };
    /// <summary>
    /// Used only to serialize the add-json argument.
    /// </summary>
    private static readonly JsonSerializerOptions JsonArgOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}

/// <summary>
/// A read-only snapshot of ~/.claude.json. Parse errors become Error instead of an exception, and
/// Compare and WhyWrong judge the "dvx" entry in the root mcpServers.
/// </summary>
internal sealed class ClaudeCodeConfig
{
    /// <summary>
    /// Always set by Read, even when the file is missing.
    /// </summary>
    public string Path { get; init; } = "";

    public bool FileExists { get; init; }

    public string? Error { get; init; }

    public ServerEntry? UserEntry { get; init; }

    /// <summary>
    /// Null when "type" is missing or not a string; Compare counts null as stdio.
    /// </summary>
    public string? UserType { get; init; }

    /// <summary>
    /// Keys of the "projects" objects whose own mcpServers hold a "dvx" object.
    /// </summary>
    public List<string> ProjectEntries { get; init; } = new();

    public static string PathFor(string userProfile) => System.IO.Path.Combine(userProfile, ".claude.json");

    public static ClaudeCodeConfig Read(string userProfile)
    {
        var path = PathFor(userProfile);
        // A missing file gives no entry and no error, so Compare returns None.
        if (!File.Exists(path)) return new ClaudeCodeConfig { Path = path };
        JsonObject? root;
        try
        {
            root = McpServersJsonFile.Load(path);
        }
        catch (JsonConfigException ex)
        {
            return new ClaudeCodeConfig { Path = path, FileExists = true, Error = ex.Message };
        }
        // A file that loads as null counts as existing, with no entries.
        if (root == null) return new ClaudeCodeConfig { Path = path, FileExists = true };
        ServerEntry? entry = null;
        string? type = null;
        // Only the root mcpServers counts as the user entry; a non-object "dvx" value is treated
        // as absent.
        if (root["mcpServers"] is JsonObject servers && servers["dvx"] is JsonObject dvx)
        {
            entry = ServerEntry.FromJson(dvx);
            type = dvx["type"] is JsonValue t && t.TryGetValue<string>(out var text) ? text : null;
        }
        var projects = new List<string>();
        if (root["projects"] is JsonObject all)
        {
            foreach (var project in all)
            {
                if (project.Value is not JsonObject projectSettings) continue;
                if (projectSettings["mcpServers"] is JsonObject local && local["dvx"] is JsonObject) projects.Add(project.Key);
            }
        }
        return new ClaudeCodeConfig { Path = path, FileExists = true, UserEntry = entry, UserType = type, ProjectEntries = projects };
    }

    /// <summary>
    /// The order is: absent gives None, an unrecognised program gives Foreign, then type, arguments
    /// and path decide Right or Wrong. Example: a "type" of "http" gives Wrong whatever the path.
    /// With no known exePath, the entry is Right only if its command file exists.
    /// </summary>
    public ClaudeCodeEntryState Compare(string? exePath)
    {
        if (UserEntry == null) return ClaudeCodeEntryState.None;
        if (!IsOurProgram(UserEntry.Command)) return ClaudeCodeEntryState.Foreign;
        var typeOk = UserType == null || string.Equals(UserType, "stdio", StringComparison.OrdinalIgnoreCase);
        var noArgs = UserEntry.Args.Count == 0;
        if (exePath == null)
            return typeOk && noArgs && File.Exists(UserEntry.Command) ? ClaudeCodeEntryState.Right : ClaudeCodeEntryState.Wrong;
        return typeOk && noArgs && RegistrationContext.SamePath(UserEntry.Command, exePath) ? ClaudeCodeEntryState.Right : ClaudeCodeEntryState.Wrong;
    }

    /// <summary>
    /// Callable only when UserEntry is set. It checks in the same order as Compare and returns the
    /// first reason; the last case is an unknown exePath and a missing command file.
    /// </summary>
    public string WhyWrong(string? exePath)
    {
        var entry = UserEntry!;
        if (!string.IsNullOrEmpty(UserType) && !string.Equals(UserType, "stdio", StringComparison.OrdinalIgnoreCase))
            return "The entry \"dvx\" has type \"" + UserType + "\", not stdio.";
        if (exePath != null && !RegistrationContext.SamePath(entry.Command, exePath))
            return "The entry \"dvx\" starts " + entry.Command + ", not " + exePath + ".";
        if (entry.Args.Count > 0) return "The entry \"dvx\" has arguments (" + string.Join(" ", entry.Args) + "); it should have none.";
        return "The entry \"dvx\" starts " + entry.Command + ", which is not there.";
    }

    // A program named like this server that is not the running one still counts as ours.
    internal static bool IsOurProgram(string command)
    {
        try { return ProgramNames.IsProgramExe(command); }
        catch (Exception ex) when (IsBadPath(ex)) { return false; }
    }

    private static bool IsBadPath(Exception ex) => ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException;
}

/// <summary>
/// One installed plugin as parsed from "claude plugin list --json".
/// </summary>
internal sealed class ClaudeCodePluginItem
{
    public string Id { get; init; } = "";

    /// <summary>
    /// Passed as --scope to "claude plugin uninstall"; "user" when the list gave none.
    /// </summary>
    public string Scope { get; init; } = "user";

    /// <summary>
    /// Not read by the code in this file.
    /// </summary>
    public string? Version { get; init; }
}
