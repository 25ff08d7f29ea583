/*
 * Adds, checks and removes a "mibetia" server entry in Claude Desktop's JSON settings files, and
 * finds installed extensions that would duplicate it. ClaudeDesktopLayout.Read probes the local
 * and roaming app data folders and returns three things: the files the entry must go into, every
 * file it may ever have been written to, and any matching extension folders, plus notes for the
 * user. Detect, Connect and Disconnect each call Read first, then work file by file through
 * McpServersJsonFile and SafeConfigFile. Connect reads and builds every file's new text before it
 * writes any. Disconnect handles each file on its own and carries on after a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>
    /// Connect MibeTia to Claude Desktop.
    ///
    /// The installer build keeps configuration and extensions under
    /// %APPDATA%\Claude. The Microsoft Store build keeps the same files
    /// redirected into its package: %LOCALAPPDATA%\Packages\
    /// Claude_pzs8sxrjxfjjc\LocalCache\Roaming\Claude. Claude-Data folders
    /// under %LOCALAPPDATA% may hold them too. On one PC both builds can be
    /// installed at once, so the same entry goes into every file in use.
    /// </summary>
    public sealed class ClaudeDesktopClient : IClientRegistrar
    {
        /// <summary>
        /// Package folder name of the Store build under %LOCALAPPDATA%\Packages; Read derives both
        /// the Store install folder and its redirected settings folder from it.
        /// </summary>
        public const string MsixPackageFamily = "Claude_pzs8sxrjxfjjc";
        public const string ConfigFileName = "claude_desktop_config.json";
        public const string ExtensionsFolderName = "Claude Extensions";
        /// <summary>
        /// Key under "mcpServers" that Connect writes, Detect reads and Disconnect removes; key
        /// comparisons against it are ordinal, so case matters.
        /// </summary>
        public const string ExtensionName = "mibetia";
        /// <summary>
        /// Matched against manifest names case-insensitively, and only counted together with author
        /// or entry-point evidence in FindOurExtensions.
        /// </summary>
        public const string OldExtensionName = "tekla-structures";
        private const string Restart = "Quit Claude Desktop from the tray icon and start it again.";

        public string Name { get { return "claude-desktop"; } }
        public string DisplayName { get { return "Claude Desktop"; } }

        // ---------------------------------------------------------------------
        // Detect
        // ---------------------------------------------------------------------
        public ClientStatus Detect(RegistrationContext context)
        {
            // Name and DisplayName are set before the try, so even the catch-all path returns a
            // status the caller can attribute.
            ClientStatus status = new ClientStatus { Name = Name, DisplayName = DisplayName };
            try
            {
                ClaudeDesktopLayout layout = ClaudeDesktopLayout.Read(context);
                status.Found = layout.Found;
                status.FoundBy = layout.FoundBy;
                // Read always puts at least one file into FilesInUse when Found is true, so
                // FilesInUse[0] below exists once this early return is passed.
                if (!layout.Found) { status.State = ClientState.NotFound; return status; }

                status.Notes.AddRange(layout.Notes);
                // Reports the first file in use, even when the entry is only present in a later
                // one.
                status.EntryPath = layout.FilesInUse[0];
                foreach (ClaudeDesktopExtension extension in layout.Extensions)
                    status.OldInstalls.Add(ExtensionAdvice(extension));

                // fits counts files whose entry passes WhatIsWrong, present counts files holding
                // any entry, and unreadable is set by any file that fails to parse.
                bool unreadable = false;
                int fits = 0, present = 0;
                foreach (string file in layout.FilesInUse)
                {
                    ServerEntry entry;
                    try
                    {
                        entry = McpServersJsonFile.ReadEntry(file, ExtensionName);
                        // AddRange enumerates the iterator here, inside the try; its
                        // duplicate-entry warnings go into OldInstalls rather than Problems.
                        status.OldInstalls.AddRange(OtherEntriesStartingUs(file));
                    }
                    catch (JsonConfigException e)
                    {
                        unreadable = true;
                        status.Problems.Add(e.Message);
                        continue;
                    }
                    if (entry == null)
                    {
                        // With a single file, a missing entry just means not connected and is not
                        // listed; with several files it marks a partial connection.
                        if (layout.FilesInUse.Count > 1)
                            status.Problems.Add(file + " has no entry \"mibetia\".");
                        continue;
                    }
                    present++;
                    // Takes the command from the first file that has an entry.
                    if (status.EntryCommand == null) status.EntryCommand = entry.Command;

                    string wrong = WhatIsWrong(entry, context.ExePath);
                    if (wrong == null) fits++;
                    else status.Problems.Add(file + ": " + wrong);
                }

                // An unreadable file outranks everything. For example, with two files where one
                // fits and the other lacks the entry, fits is 1 and present is 1 against a count
                // of 2, which gives NeedsRepair with a "has no entry" problem.
                if (unreadable) status.State = ClientState.Unknown;
                else if (fits == layout.FilesInUse.Count)
                {
                    status.State = ClientState.Connected;
                    // When every file fits, no per-file problem was recorded; clearing still drops
                    // anything collected earlier so Connected carries no problems.
                    status.Problems.Clear();
                }
                else if (present == 0)
                {
                    status.State = ClientState.NotConnected;
                    // Drops the "has no entry" lines, since no file being connected is a plain
                    // state, not a fault.
                    status.Problems.Clear();
                }
                else status.State = ClientState.NeedsRepair;
            }
            catch (Exception e)
            {
                // Anything could throw reading these files; a status must
                // answer, not crash.
                status.State = ClientState.Unknown;
                status.Problems.Add("Claude Desktop could not be checked: " + e.Message);
            }
            return status;
        }

        // ---------------------------------------------------------------------
        // Connect
        // ---------------------------------------------------------------------
        public ClientActionResult Connect(RegistrationContext context, ConnectOptions options)
        {
            ClaudeDesktopLayout layout = ClaudeDesktopLayout.Read(context);
            // Refuses before any file is read or written.
            if (!layout.Found)
                return ClientActionResult.Refused(Name, "connect",
                    "Claude Desktop was not found on this PC; nothing was changed.");
            // ExePath is needed because ServerEntry.For builds the wanted command from it.
            if (string.IsNullOrWhiteSpace(context.ExePath))
                return ClientActionResult.Refused(Name, "connect",
                    ClientRegistrationService.NotInstalledSentence(context));

            ClientActionResult result = new ClientActionResult { Name = Name, Action = "connect" };

            // Extensions cannot be removed here, so when old installs are to be removed Connect
            // refuses outright; otherwise it goes on and warns about duplicated tools.
            if (layout.Extensions.Count > 0)
            {
                string advice = string.Join(" ",
                    layout.Extensions.Select(
                        ClaudeDesktopClient.ExtensionAdvice));
                if (options.RemoveOldInstalls)
                    return ClientActionResult.Refused(Name, "connect",
                        advice + " Two servers would show every tool twice, so nothing was changed. " +
                        "Remove the extension, then connect again.");
            result.Problems.Add(advice + " It was kept on request, so Claude Desktop may show every tool twice.");
            }

            // Reading and building everything first means a file that
            // refuses its text stops the whole change before the first write.
            List<(ConfigSnapshot File, string Text, IReadOnlyList<string> Others)> plan =
                new List<(ConfigSnapshot, string, IReadOnlyList<string>)>();
            foreach (string file in layout.FilesInUse)
            {
                try
                {
                    ConfigSnapshot snapshot = McpServersJsonFile.Snapshot(file);
                    ServerEntry current = McpServersJsonFile.ReadEntry(snapshot, ExtensionName);
                    // The existing entry's Env is carried into the new entry, so environment
                    // values already in the file survive the rewrite while the command is
                    // replaced.
                    ServerEntry wanted = ServerEntry.For(context.ExePath, current == null ? null : current.Env);
                    // A null text is treated below as the file already holding the wanted entry,
                    // and nothing is written to it.
                    string text = McpServersJsonFile.WithEntry(snapshot, ExtensionName, wanted);
                    // Names of the other servers, shown in the step messages so the user sees they
                    // were left in place.
                    List<string> others = McpServersJsonFile.Keys(snapshot)
                        .Where(k => !string.Equals(k, ExtensionName, StringComparison.Ordinal)).ToList();
                    // Only files that will be written are checked; a refusal lands in the catch
                    // below and stops Connect before the write loop starts.
                    if (text != null) SafeConfigFile.ThrowIfLink(file);
                    plan.Add((snapshot, text, others));
                }
                catch (Exception e) when (e is JsonConfigException || e is ConfigFileRefusedException)
                {
                    // Because writing happens only in the next loop, refusing here leaves every
                    // file untouched.
                    return ClientActionResult.Refused(Name, "connect", e.Message);
                }
            }

            // Files are written in FilesInUse order, and the loop stops at the first write that
            // fails.
            foreach ((ConfigSnapshot snapshot, string text, IReadOnlyList<string> others) in plan)
            {
                string file = snapshot.Path;
                if (text == null)
                {
                    result.Steps.Add(file + " already holds the entry \"mibetia\".");
                    continue;
                }
                string kept = others.Count == 0 ? ""
                    : "; other servers kept: " + string.Join(", ", others);
                // A dry run records the intended write and never touches the file, so Changed
                // stays false.
                if (context.DryRun)
                {
                    result.Steps.Add("Would write the entry \"mibetia\" to " + file + kept + ".");
                    continue;
                }
                try
                {
                    // WriteAtomically works from the snapshot taken in the planning loop;
                    // BackupPath keeps only the first backup it returns.
                    string backup = SafeConfigFile.WriteAtomically(snapshot, text);
                    if (result.BackupPath == null) result.BackupPath = backup;
                    result.Changed = true;
                    result.Steps.Add("Wrote the entry \"mibetia\" to " + file + kept +
                        (backup == null ? "." : " (first backup " + backup + ")."));
                    context.Log("Claude Desktop: wrote " + file);
                }
                catch (Exception ex) when (IsFileError(ex))
                {
                    // Files earlier in the plan stay written. For example, with two files where
                    // the first is written and the second is locked, Changed is true and the
                    // message starts "Partly connected:".
                    result.Problems.Add(file + " could not be written (" + ex.Message + ").");
                    result.Ok = false;
                    // A ConfigFileRefusedException keeps its own message; any other write error
                    // gets the close-Claude-Desktop advice.
                    result.Message = (result.Changed ? "Partly connected: " : "Not connected: ") +
                        (ex is ConfigFileRefusedException ? ex.Message
                        : file + " could not be written. Close Claude Desktop and try again.");
                    return result;
                }
            }

            result.Ok = true;
            // The decision comes from the plan rather than Changed, because a dry run never sets
            // Changed.
            bool anyChange = plan.Any(p => p.Text != null);
            result.Message = context.DryRun
                ? (anyChange ? "Would connect Claude Desktop (dry run, nothing written)."
                             : "Already connected; nothing would change.")
                : (result.Changed ? "Connected. Quit Claude Desktop from the tray icon and start it again."
                                  : "Already connected; nothing changed. If MibeTia does not show in Claude Desktop, " +
                                    "quit it from the tray icon and start it again.");
            return result;
        }

        // ---------------------------------------------------------------------
        // Disconnect
        // ---------------------------------------------------------------------
        public ClientActionResult Disconnect(RegistrationContext context, DisconnectOptions options)
        {
            // Read fills AllConfigFiles before its Found check, so stale entries are removed even
            // when Claude Desktop itself is gone.
            ClaudeDesktopLayout layout = ClaudeDesktopLayout.Read(context);
            ClientActionResult result = new ClientActionResult { Name = Name, Action = "disconnect", Ok = true };
            // Every existing candidate file is visited, including ones not in use now, so an entry
            // written by an earlier layout is also found.
            foreach (string file in layout.AllConfigFiles.Where(File.Exists))
            {
                string text;
                ConfigSnapshot snapshot;
                try
                {
                    snapshot = McpServersJsonFile.Snapshot(file);
                    // Null text means this file has no entry "mibetia", so there is nothing to
                    // write.
                    text = McpServersJsonFile.WithoutEntry(snapshot, ExtensionName);
                }
                catch (JsonConfigException e)
                {
                    // Unlike Connect, a file that fails to parse only marks the result as failed,
                    // and the remaining files are still processed.
                    result.Ok = false;
                    result.Problems.Add(e.Message);
                    continue;
                }
                if (text == null) continue;
                if (context.DryRun)
                {
                    result.Steps.Add("Would remove the entry \"mibetia\" from " + file + ".");
                    continue;
                }
                try
                {
                    string backup = SafeConfigFile.WriteAtomically(snapshot, text);
                    if (result.BackupPath == null) result.BackupPath = backup;
                    result.Changed = true;
                    result.Steps.Add("Removed the entry \"mibetia\" from " + file +
                        (backup == null ? "." : " (first backup " + backup + ")."));
                    context.Log("Claude Desktop: removed our entry from " + file);
                }
                catch (Exception ex) when (IsFileError(ex))
                {
                    // A failed write is recorded and the loop continues with the next file.
                    result.Ok = false;
                    result.Problems.Add(file + " could not be written (" + ex.Message + ").");
                }
            }

            // An installed extension is not removed here; the user is told
            // to remove it in Claude Desktop.
            if (options.RemoveOldInstalls)
                foreach (ClaudeDesktopExtension extension in layout.Extensions)
                    result.Problems.Add(ExtensionAdvice(extension));

            // Steps starting "Would remove" are only added under DryRun, so this tells whether a
            // dry run found anything to remove.
            bool anyWould = result.Steps.Any(s => s.StartsWith("Would remove", StringComparison.Ordinal));
            // Every path that sets Ok to false adds a problem first, and extension advice is
            // appended only after the loop, so Problems[0] is a file problem here; extension
            // advice alone leaves Ok true.
            result.Message = !result.Ok
                ? "Not fully disconnected: " + result.Problems[0]
                : context.DryRun
                ? (anyWould ? "Would disconnect Claude Desktop (dry run, nothing written)."
                            : "Not connected; nothing would change.")
                : (result.Changed ? "Disconnected. Quit Claude Desktop from the tray icon and start it again."
                   : !layout.Found ? "Claude Desktop was not found on this PC; nothing to remove."
                                   : "Not connected; nothing changed.");
            return result;
        }

        // ---------------------------------------------------------------------
        // Judging one entry against this installation
        // ---------------------------------------------------------------------
        /// <summary>
        /// What is wrong with this entry, or null when it fits.
        ///
        /// The command's file name decides first, then whether it exists,
        /// its location and its arguments.
        /// </summary>
        internal static string WhatIsWrong(ServerEntry entry, string exePath)
        {
            // Checks run in a fixed order and the first failing one is returned. For example,
            // "C:\Tools\Other.exe" fails the name check before existence is even tested.
            if (string.IsNullOrWhiteSpace(entry.Command))
                return "the entry \"mibetia\" names no program.";
            // Surrounding quotes and spaces are stripped first, so "\"C:\\x\\MibeTia.exe\"" gives
            // MibeTia.exe.
            string fileName = SafeFileName(entry.Command);
            if (!OurExeNames.Any(n => string.Equals(n, fileName, StringComparison.OrdinalIgnoreCase)))
                return "the entry \"mibetia\" starts another program (" + entry.Command + ").";
            if (!SafeExists(entry.Command))
                return "the entry \"mibetia\" names " + entry.Command + ", which does not exist.";
            // With a known ExePath the entry must name that exact program, compared through
            // RegistrationContext.SamePath.
            if (exePath != null && !RegistrationContext.SamePath(entry.Command, exePath))
                return "the entry \"mibetia\" names " + entry.Command + ", not " + exePath + ".";
            // Without an ExePath only the name can be judged, so an existing TeklaMcpServer.exe is
            // reported as the old program.
            if (exePath == null && !string.Equals(fileName, "MibeTia.exe", StringComparison.OrdinalIgnoreCase))
                return "the entry \"mibetia\" names the old program " + entry.Command + ".";
            // Any arguments at all make the entry wrong, even when the program is right.
            if (entry.Args.Count > 0)
                return "the entry \"mibetia\" passes arguments (" + string.Join(" ", entry.Args) +
                    ") that MibeTia does not take.";
            return null;
        }

        /// <summary>
        /// Gives the user the folder and the place in Claude Desktop to remove the extension,
        /// because nothing here deletes it.
        /// </summary>
        private static string ExtensionAdvice(ClaudeDesktopExtension extension)
        {
            return "The Claude Desktop extension " + extension.DisplayName + " is installed (" +
                extension.Folder + "): remove it in Claude Desktop, Settings > Extensions.";
        }

        /// <summary>
        /// Other keys whose commands start this program. The own entry is
        /// checked elsewhere; a second entry for the same program is what
        /// gives every tool twice.
        /// </summary>
        private static IEnumerable<string> OtherEntriesStartingUs(string file)
        {
            // A missing "mcpServers" object, or one that is not an object, yields nothing; the
            // body runs only when the caller enumerates the result.
            JsonObject servers = McpServersJsonFile.Load(file)?["mcpServers"] as JsonObject;
            if (servers == null) yield break;
            foreach (KeyValuePair<string, JsonNode> pair in servers)
            {
                // The own key is skipped, and values that are not objects are ignored.
                if (string.Equals(pair.Key, ExtensionName, StringComparison.Ordinal)) continue;
                if (!(pair.Value is JsonObject entry)) continue;
                var server = ServerEntry.FromJson(entry);
                string command = server.Command;
                // Matching is by file name only, so an entry pointing at a copy of either program
                // in another folder still counts as a duplicate.
                if (OurExeNames.Any(n => string.Equals(n, SafeFileName(command), StringComparison.OrdinalIgnoreCase)))
                    yield return "The entry \"" + pair.Key + "\" in " + file + " also starts MibeTia (" +
                        command + "): remove it by hand, or Claude Desktop shows every tool twice.";
            }
        }

        /// <summary>
        /// The current program name and the old one; both count as this program when judging
        /// entries.
        /// </summary>
        static readonly string[] OurExeNames =
            { "MibeTia.exe", "TeklaMcpServer.exe" };

        private static string SafeFileName(string path)
        {
            // A path that Path.GetFileName rejects gives "", which matches no name in OurExeNames.
            try { return Path.GetFileName(path.Trim().Trim('"')); }
            catch (ArgumentException) { return ""; }
        }

        private static bool SafeExists(string path)
        {
            // Malformed or unreachable paths count as missing instead of throwing.
            try { return File.Exists(path.Trim().Trim('"')); }
            catch (Exception e) when (e is ArgumentException
                                   || e is NotSupportedException
                                   || e is IOException) { return false; }
        }

        /// <summary>
        /// Used as an exception filter, so any other exception type passes through the write
        /// catches unhandled.
        /// </summary>
        private static bool IsFileError(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException;
        }
    }

    /// <summary>
    /// Holds only what ExtensionAdvice prints: where the extension is and what to call it.
    /// </summary>
    sealed class ClaudeDesktopExtension
    {
        public string Folder { get; init; } = "";
        public string DisplayName { get; init; } = "";
    }

    // ---------------------------------------------------------------------
    // Where this installation of Claude Desktop keeps its files.
    // ---------------------------------------------------------------------
    sealed class ClaudeDesktopLayout
    {
        internal const string DataRootName = "Claude-Data";

        public bool Found { get; private set; }
        public string FoundBy { get; private set; }

        /// <summary>
        /// The files the Claude Desktop on this PC may read; the entry goes
        /// into each of them.
        /// </summary>
        public List<string> FilesInUse { get; } = new List<string>();

        /// <summary>
        /// Every file an entry may be in, so disconnecting finds it wherever
        /// it was written.
        /// </summary>
        public List<string> AllConfigFiles { get; } = new List<string>();

        public List<string> Notes { get; } = new List<string>();

        /// <summary>
        /// Extension folders that look like MibeTia or its earlier
        /// Tekla Structures extension.
        /// </summary>
        public List<ClaudeDesktopExtension> Extensions { get; } = new List<ClaudeDesktopExtension>();

        public static ClaudeDesktopLayout Read(RegistrationContext context)
        {
            ClaudeDesktopLayout layout = new ClaudeDesktopLayout();
            // The program folders of the installer and Store builds, the roaming settings folder,
            // and the Store build's redirected copy of it.
            string installerHouse = Path.Combine(context.LocalAppData, "AnthropicClaude");
            string storeHouse = Path.Combine(context.LocalAppData, "Packages", ClaudeDesktopClient.MsixPackageFamily);
            string appdataHouse = Path.Combine(context.AppData, "Claude");
            string storeRedirect = Path.Combine(storeHouse, "LocalCache", "Roaming", "Claude");
            string installerFile = Path.Combine(appdataHouse, ClaudeDesktopClient.ConfigFileName);
            string storeFile = Path.Combine(storeRedirect, ClaudeDesktopClient.ConfigFileName);
            // Both standard files are always listed, even when absent, so Disconnect checks them;
            // it skips the ones that do not exist.
            layout.AllConfigFiles.Add(installerFile);
            layout.AllConfigFiles.Add(storeFile);

            // Claude-Data folders under %LOCALAPPDATA% hold configuration and
            // extensions too, so an entry goes into every file there is, and
            // extensions are looked for in every folder.
            List<string> dataFolders = DataFolders(context.LocalAppData);
            foreach (string dataFolder in dataFolders)
                layout.AllConfigFiles.Add(Path.Combine(dataFolder, ClaudeDesktopClient.ConfigFileName));

            bool installer = Directory.Exists(installerHouse);
            bool store = Directory.Exists(storeHouse);
            bool appdata = Directory.Exists(appdataHouse);
            layout.Found = installer || store || appdata || dataFolders.Count > 0;
            // FoundBy prefers the first data folder, then the installer, Store and settings
            // folders, in that order.
            layout.FoundBy = dataFolders.Count > 0 ? dataFolders[0] : installer ? installerHouse : store ? storeHouse : appdata ? appdataHouse : null;

            // When nothing is found, FilesInUse stays empty while AllConfigFiles is already
            // filled.
            if (!layout.Found) return layout;

            // When Claude-Data folders exist, their files are used and the Store file is not
            // added; the installer file joins only if the installer folder exists. For example,
            // data folders a and b plus an installer give three files.
            if (dataFolders.Count > 0)
            {
                foreach (string dataFolder in dataFolders)
                {
                    layout.FilesInUse.Add(Path.Combine(dataFolder, ClaudeDesktopClient.ConfigFileName));
                    layout.Extensions.AddRange(FindOurExtensions(Path.Combine(dataFolder, "Claude Extensions")));
                }
                if (installer)
                {
                    // Both builds installed: the entry goes into both.
                    layout.FilesInUse.Add(installerFile);
                    layout.Notes.Add("Both the installer build and the Microsoft Store build " +
                        "of Claude Desktop are on this PC, so MibeTia keeps its entry in " +
                        "both: " + string.Join(" and ", layout.FilesInUse) + ".");
                }
                else layout.Notes.Add("Settings file: " + layout.FilesInUse[0] +
                    " (this Claude Desktop keeps its settings in Claude-Data).");
                // The other folders are scanned too: an extension installed
                // there still counts as something for the user to remove.
                foreach (string extensions in new[] { appdataHouse, storeRedirect })
                    layout.Extensions.AddRange(FindOurExtensions(Path.Combine(extensions, "Claude Extensions")));
                return layout;
            }

            // Only the roaming settings folder was seen; the entry still goes into it below.
            if (!installer && !store)
                layout.Notes.Add("Only Claude Desktop's settings folder (" + appdataHouse +
                    ") was seen, not the program itself.");
            if (installer && store)
                layout.Notes.Add("Both the installer build and the Microsoft Store build of Claude Desktop are on this PC.");

            // files in use: the installer build and a lone settings folder
            // read the file under %APPDATA%; the Store build adds its own.
            if (installer || appdata || !store) layout.FilesInUse.Add(installerFile);
            if (store) layout.FilesInUse.Add(storeFile);

            if (layout.FilesInUse.Count > 1)
                layout.Notes.Add("Claude Desktop from the Microsoft Store may read either of two settings files, " +
                    "so MibeTia keeps its entry in both: " + string.Join(" and ", layout.FilesInUse) + ".");
            else layout.Notes.Add("Settings file: " + layout.FilesInUse[0] + ".");

            // Reached only when no Claude-Data folder exists; that branch scans its own extension
            // folders and returns earlier.
            foreach (string extensions in new[] { appdataHouse, storeRedirect })
                layout.Extensions.AddRange(FindOurExtensions(Path.Combine(extensions, "Claude Extensions")));
            return layout;
        }

        /// <summary>
        /// The claude_* folders under %LOCALAPPDATA%\Claude-Data, ordered by
        /// name; only those holding a settings file when any do.
        /// </summary>
        internal static List<string> DataFolders(string localAppData)
        {
            // Sorting makes FoundBy and FilesInUse[0] stable between runs. For example, claude_a
            // without a settings file and claude_b with one give only claude_b, and if neither has
            // one, both are returned.
            try
            {
                string root = Path.Combine(localAppData, DataRootName);
                if (!Directory.Exists(root)) return new List<string>();
                List<string> all = Directory.GetDirectories(root, "claude_*")
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                List<string> holding = all.Where(
                    f => File.Exists(Path.Combine(f, ClaudeDesktopClient.ConfigFileName))).ToList();
                return holding.Count > 0 ? holding : all;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // An IO or access error reads as no data folders, which can leave Found false when
                // nothing else is present.
                return new List<string>();
            }
        }

        private static IEnumerable<ClaudeDesktopExtension> FindOurExtensions(string extensionsFolder)
        {
            string[] dirs;
            try
            {
                // A missing or unreadable extensions folder gives no extensions rather than an
                // error.
                if (!Directory.Exists(extensionsFolder)) return Array.Empty<ClaudeDesktopExtension>();
                dirs = Directory.GetDirectories(extensionsFolder);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return Array.Empty<ClaudeDesktopExtension>();
            }

            var found = new List<ClaudeDesktopExtension>();
            foreach (string folder in dirs)
            {
                (string name, string display, string author, string entry) manifest = ReadManifest(Path.Combine(folder, "manifest.json"));
                string name = manifest.name;
                string display = manifest.display;
                string author = manifest.author;
                string entry = manifest.entry;
                string folderName = Path.GetFileName(folder);

                // An extension named "tekla-structures" counts only when its
                // author or entry point shows it is ours.
                bool isObdedorExtension = string.Equals(name, "mibetia", StringComparison.OrdinalIgnoreCase)
                    || folderName.IndexOf("mibetia", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isOldTeklaExtension = string.Equals(name, ClaudeDesktopClient.OldExtensionName, StringComparison.OrdinalIgnoreCase)
                    && ((author ?? "").IndexOf("BelveVio", StringComparison.OrdinalIgnoreCase) >= 0
                        || string.Equals(Path.GetFileName(entry ?? ""), "MibeTia.exe", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Path.GetFileName(entry ?? ""), "TeklaMcpServer.exe", StringComparison.OrdinalIgnoreCase));
                if (isObdedorExtension || isOldTeklaExtension)
                    found.Add(new ClaudeDesktopExtension
                    {
                        Folder = folder,
                        DisplayName = display ?? (isOldTeklaExtension ? "Tekla Structures" : "MibeTia"),
                    });
            }
            return found;
        }

        private static (string name, string display, string author, string entry) ReadManifest(string path)
        {
            try
            {
                if (!File.Exists(path)) return (null, null, null, null);
                string text = File.ReadAllText(path);
                // Trailing commas and comments are accepted, so a loosely written manifest still
                // parses.
                var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
                if (!(JsonNode.Parse(text, documentOptions: options) is JsonObject root)) return (null, null, null, null);
                // A non-object "author" or "server" makes the indexer throw
                // InvalidOperationException, which the catch turns into all nulls.
                return (Text(root["name"]), Text(root["display_name"]),
                    Text(root["author"]?["name"]), Text(root["server"]?["entry_point"]));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                   || e is JsonException || e is InvalidOperationException
                                   || e is ArgumentException)
            {
                return (null, null, null, null);
            }
        }

        private static string Text(JsonNode node)
        {
            string value;
            // Only non-blank string values count. A number, an object or whitespace gives null,
            // and so does a missing node.
            return node is JsonValue v && v.TryGetValue(out value) && !string.IsNullOrWhiteSpace(value)
                ? value : null;
        }
    }
}
