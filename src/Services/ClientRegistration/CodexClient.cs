/*
 * Reads, writes and removes this server's MCP entry in the config.toml that Codex reads, and
 * reports how that entry stands. Inspect gathers everything the three public actions need in one
 * pass: the config path (CODEX_HOME or the profile's .codex folder), whether the client is
 * present, the codex CLI with an environment pointed at the same home, and an analysis of the
 * file's text. Detect turns that into a ClientStatus. Connect and Disconnect run the same checks
 * and refuse before changing anything. They remove a clashing plugin through the CLI only when
 * asked, inspect again after such a removal, and only then write the whole file from the snapshot
 * they read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>
    /// One client, one file: %USERPROFILE%\.codex\config.toml (or the one in the folder CODEX_HOME
    /// names) holds its servers under [mcp_servers.&lt;name&gt;]. The ChatGPT desktop app shares
    /// that home with its Codex agent, which is why this panel names both: one entry serves both.
    /// An older block written by install-chatgpt.ps1 is rewritten as MibeTia's own block.
    ///
    /// The Codex plugin mibetia@belvevio registers a server of the same name. Detect reports
    /// it; Connect and Disconnect remove it through the codex CLI when asked to remove old
    /// installs, and otherwise name it as something to remove in Codex (/plugins).
    /// </summary>
    public sealed class CodexClient : IClientRegistrar
    {
        /// <summary>
        /// What to do after any change. Codex reads config.toml by itself, so nothing here claims
        /// the client reloads.
        /// </summary>
        public const string RestartAdvice = "Restart the ChatGPT desktop app, or start a new Codex session.";

        /// <summary>
        /// Also the key looked up in the registration record under DataHome, so a different value
        /// would make earlier connections look unrecorded.
        /// </summary>
        public string Name => "codex";

        public string DisplayName => "ChatGPT desktop app and Codex";

        /// <summary>
        /// The file Codex reads: config.toml in CODEX_HOME when that names an existing folder,
        /// otherwise .codex\config.toml under the user profile. Under a test profile a CODEX_HOME
        /// that lies outside it is ignored, so a test never sees this PC's value.
        /// </summary>
        internal static string ConfigPath(RegistrationContext context, List<string> notes,
            out bool usesCodexHome)
        {
            // Stays false on every path that falls back to the profile folder; only the branch
            // that returns the CODEX_HOME file sets it.
            usesCodexHome = false;
            string codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
            if (!string.IsNullOrWhiteSpace(codexHome))
            {
                // Whitespace is trimmed first and the surrounding double quotes second. For
                // example, a value of two spaces, then "D:\codex" in quotes, then two spaces
                // becomes D:\codex. A relative value is resolved against the current directory by
                // GetFullPath.
                string trimmed = codexHome.Trim().Trim('"');
                string full;
                try
                {
                    full = Path.GetFullPath(trimmed);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
                {
                    notes.Add("CODEX_HOME is not a valid path (" + codexHome + "), so ~/.codex is used.");
                    // An empty result marks the failed value, so the checks below are skipped and
                    // the profile path is returned.
                    full = "";
                }

                if (full.Length > 0)
                {
                    // Only under a test profile: CODEX_HOME must then lie inside
                    // context.UserProfile. With a profile of C:\t\p, a CODEX_HOME of
                    // C:\Users\x\.codex is ignored, while C:\t\p\codex is used if it exists.
                    if (!string.IsNullOrWhiteSpace(EnvVars.Get("TEKLA_MCP_TEST_CLIENT_PROFILE"))
                        && !IsInside(full, context.UserProfile))
                    {
                        notes.Add("CODEX_HOME lies outside the test profile and is ignored.");
                    }
                    else if (!Directory.Exists(full))
                    {
                        // A named folder that is missing is not created here; the default path is
                        // used instead.
                        notes.Add("CODEX_HOME names a folder that does not exist (" + full + "), so ~/.codex is used (Codex itself needs the folder to exist).");
                    }
                    else
                    {
                        usesCodexHome = true;
                        // The folder must exist, but config.toml in it need not; a missing file is
                        // handled by the read in Inspect.
                        return Path.Combine(full, "config.toml");
                    }
                }
            }

            // Reached when CODEX_HOME is unset, blank, invalid, outside a test profile or names a
            // missing folder.
            return Path.Combine(context.UserProfile, ".codex", "config.toml");
        }

        private static bool IsInside(string path, string folder)
        {
            // A separator is appended to both paths so that the prefix test compares whole folder
            // names. C:\p\ is not a prefix of C:\p2\, while C:\p itself counts as inside C:\p. The
            // comparison ignores case.
            string parent = Path.GetFullPath(folder).TrimEnd('\\', '/') + "\\";
            string full = Path.GetFullPath(path).TrimEnd('\\', '/') + "\\";
            return full.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a readable reason the client counts as present, or null, which callers treat as
        /// not found. The signs are tried in order: the config folder, then the CLI path, then a
        /// packaged app data folder. The first one that matches decides the text.
        /// </summary>
        private static string FindClient(RegistrationContext context, string configPath, bool usesCodexHome, string cli)
        {
            string dir = Path.GetDirectoryName(configPath);
            if (Directory.Exists(dir))
            {
                // The folder existing is enough here; config.toml inside it may still be missing.
                return (usesCodexHome ? "the folder CODEX_HOME names, " : "the folder ") + dir;
            }

            if (cli != null)
            {
                return "the codex CLI at " + cli;
            }

            try
            {
                // Only the first folder that GetDirectories returns for the pattern is named. An
                // access or IO error while searching gives the same null as finding nothing.
                string packages = Path.Combine(context.LocalAppData, "Packages");
                if (Directory.Exists(packages))
                {
                    string package = Directory.GetDirectories(packages, "OpenAI.Codex_*").FirstOrDefault();
                    if (package != null)
                    {
                        return "the ChatGPT desktop app's data folder " + package;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Not looking is the same answer as finding nothing.
            }

            return null;
        }

        /// <summary>
        /// One read of the client's state. The init-only members are fixed when Inspect creates it,
        /// and the rest are filled in afterwards. Analysis starts as the analysis of empty text, so
        /// after a failed read callers see no blocks, signs or entries.
        /// </summary>
        private sealed class Inspection
        {
            public string ConfigPath { get; init; } = "";
            public string FoundBy { get; init; }
            public string Cli { get; init; }
            public string Text { get; set; }
            public ConfigSnapshot Snapshot { get; set; }
            public CodexConfigToml.Analysis Analysis { get; set; } = CodexConfigToml.Analyze("");
            public IReadOnlyDictionary<string, string> CliEnvironment { get; set; }
            public List<string> Notes { get; } = new List<string>();
            public string ReadError { get; set; }
        }

        /// <summary>
        /// Read errors of the IO and access kinds become ReadError instead of exceptions; any other
        /// exception reaches the caller. Connect, Disconnect and Detect all start here, and Connect
        /// and Disconnect call it again after a plugin removal, so each call reads the file afresh.
        /// </summary>
        private static Inspection Inspect(RegistrationContext context)
        {
            var notes = new List<string>();
            string path = ConfigPath(context, notes, out bool usesCodexHome);
            // The CLI is looked up before FindClient, because its path is one of the signs that
            // the client is present.
            string cli = CodexPlugin.FindCli(context);
            var inspection = new Inspection
            {
                ConfigPath = path,
                Cli = cli,
                FoundBy = FindClient(context, path, usesCodexHome, cli)
            };
            inspection.Notes.AddRange(notes);

            // Built only when the context supplies a CLI environment; otherwise CliEnvironment
            // stays null. The copy ignores case in its keys, so the CODEX_HOME set below replaces
            // a context key spelled in another case.
            if (context.CliEnvironment != null)
            {
                // The CLI is pointed at the same home the config was read from.
                inspection.CliEnvironment = new Dictionary<string, string>(
                    context.CliEnvironment.ToDictionary(p => p.Key, p => p.Value),
                    StringComparer.OrdinalIgnoreCase)
                {
                    ["CODEX_HOME"] = Path.GetDirectoryName(path)
                };
            }

            try
            {
                // The snapshot is kept for WriteAtomically later. Text can be null, and it is
                // analysed as empty text.
                inspection.Snapshot = SafeConfigFile.Read(path);
                inspection.Text = inspection.Snapshot.Text;
                inspection.Analysis = CodexConfigToml.Analyze(inspection.Text ?? "");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Analysis and Snapshot keep their defaults here; every action checks ReadError
                // before it uses them.
                inspection.ReadError = "config.toml cannot be read: " + ex.Message;
            }

            return inspection;
        }

        /// <summary>
        /// Never throws: any exception from the inspection becomes the Unknown state with its
        /// message as a problem.
        /// </summary>
        public ClientStatus Detect(RegistrationContext context)
        {
            var status = new ClientStatus { Name = Name, DisplayName = DisplayName };
            try
            {
                DetectInto(context, status);
            }
            catch (Exception ex)
            {
                status.State = ClientState.Unknown;
                status.Problems.Add("The state could not be read: " + ex.Message);
            }

            return status;
        }

        private void DetectInto(RegistrationContext context, ClientStatus status)
        {
            Inspection inspection = Inspect(context);
            status.EntryPath = inspection.ConfigPath;
            status.Notes.AddRange(inspection.Notes);
            // Comes from the record under DataHome, not from the file. It turns a missing block
            // into NeedsRepair instead of NotConnected.
            status.RecordedConnected = RegistrationRecord.Get(context.DataHome, Name) != null;
            status.Found = inspection.FoundBy != null;
            status.FoundBy = inspection.FoundBy;
            // A client that is not found stops here, with EntryPath already set; the read error
            // and the blocks are not looked at.
            if (!status.Found)
            {
                status.State = ClientState.NotFound;
                return;
            }

            if (inspection.ReadError != null)
            {
                status.State = ClientState.Unknown;
                status.Problems.Add(inspection.ReadError);
                return;
            }

            CodexConfigToml.Analysis analysis = inspection.Analysis;
            // The quick check runs no CLI, so only the signs of the plugin in the file are
            // reported.
            if (context.SkipOldInstallChecks)
            {
                // Nothing is run for a read-only check: the file is all there is to look at.
                status.Notes.Add("Old plugin installs were not looked for in this quick check (it reads files only); Settings > Connect assistants... checks them.");
                AddPluginSigns(inspection, status.OldInstalls);
            }
            else
            {
                // AddPluginState's return value is not needed for a status and is dropped.
                AddPluginState(inspection, status.OldInstalls, status.Notes);
            }

            // A copy install-chatgpt.ps1 once made into the data folder; it is only reported.
            string legacy = Path.Combine(context.DataHome, "server", "MibeTia.exe");
            if (File.Exists(legacy))
            {
                status.Notes.Add("A server copy made by install-chatgpt.ps1 is at " + legacy + ". It is no longer used and can be deleted once nothing runs from it.");
            }

            // The refusal is checked before outside entries and blocks, so an unclosed or unsafe
            // block is the only problem shown.
            string refusal = BlockRefusal(inspection);
            if (refusal != null)
            {
                // What Connect would also refuse: shown once, not as a state to fix in two places.
                status.State = ClientState.Unknown;
                status.Problems.Add(refusal);
                return;
            }

            if (analysis.OutsideEntries.Count > 0)
            {
                // A second, hand-written entry under the same table key is not ours.
                status.State = ClientState.Unknown;
                status.Problems.Add("config.toml defines [mcp_servers.mibetia] outside MibeTia's markers ("
                    + string.Join("; ", analysis.OutsideEntries) + "). MibeTia leaves it alone and will not connect until it is removed or renamed.");
                return;
            }

            // With no block at all, the record decides between NeedsRepair and NotConnected.
            if (analysis.Blocks.Count == 0)
            {
                status.State = status.RecordedConnected ? ClientState.NeedsRepair : ClientState.NotConnected;
                if (status.RecordedConnected)
                {
                    status.Problems.Add("You connected this assistant before, and the MibeTia entry is gone from config.toml. Connect writes it again.");
                }

                return;
            }

            // Legacy blocks are skipped. When only legacy blocks exist, the state is NotConnected
            // with a note. When several other blocks exist, only the first is read, and the count
            // adds its own problem below.
            CodexConfigToml.Block block = analysis.Blocks.FirstOrDefault(b => b.Kind != CodexConfigToml.BlockKind.Legacy);
            if (block == null)
            {
                status.State = ClientState.NotConnected;
                status.Notes.Add("config.toml still has the older entry [mcp_servers.tekla] that install-chatgpt.ps1 wrote; Connect replaces it.");
                return;
            }

            CodexConfigToml.BlockEntry entry = CodexConfigToml.ReadBlock(analysis, block);
            status.EntryCommand = entry.Command;
            var problems = new List<string>();
            if (analysis.Blocks.Count > 1)
            {
                problems.Add("config.toml has more than one block written by MibeTia or install-chatgpt.ps1.");
            }

            if (!entry.HeaderOk)
            {
                problems.Add("The block does not hold exactly [mcp_servers.mibetia].");
            }

            // Only the first of these three applies: an unreadable command, a different program
            // than context.ExePath, or a missing file. When ExePath is null the comparison is
            // skipped and only existence is checked.
            if (entry.Command == null)
            {
                problems.Add("The block's command line cannot be read.");
            }
            else if (context.ExePath != null && !RegistrationContext.SamePath(entry.Command, context.ExePath))
            {
                problems.Add("The entry names " + entry.Command + ", not " + context.ExePath + ".");
            }
            else if (!File.Exists(entry.Command))
            {
                problems.Add("The entry names " + entry.Command + ", which is not there.");
            }

            if (!entry.ArgsEmpty)
            {
                problems.Add("The entry has arguments; MibeTia starts without any.");
            }

            // At most three foreign tables are named in the problem.
            if (analysis.ForeignTables.Any())
            {
                problems.Add("The MibeTia block in config.toml also holds tables it did not write ("
                    + string.Join("; ", analysis.ForeignTables.Take(3)) + "). Connect moves them out of the block, unchanged.");
            }

            // Connected only when no problem was found. A block written by the older script still
            // counts as connected and gets a note.
            if (problems.Count == 0)
            {
                status.State = ClientState.Connected;
                if (block.Kind == CodexConfigToml.BlockKind.Script)
                {
                    status.Notes.Add("The entry was written by install-chatgpt.ps1; Connect would rewrite it with MibeTia's own markers.");
                }
            }
            else
            {
                status.State = ClientState.NeedsRepair;
                status.Problems.AddRange(problems);
            }
        }

        /// <summary>
        /// A reason the file cannot safely be changed, or null. Connect writes and Disconnect
        /// removes exactly one block of lines between its own markers; without a closing marker
        /// there is no block, and some lines inside it could not be moved out unchanged. Both are
        /// shown as something to put right rather than a state to repair.
        /// </summary>
        private static string BlockRefusal(Inspection inspection)
        {
            CodexConfigToml.Analysis analysis = inspection.Analysis;
            if (analysis.UnclosedBegins.Count > 0)
            {
                string lines = string.Join(", ", analysis.UnclosedBegins.Select(n => n.ToString(CultureInfo.InvariantCulture)));
                return inspection.ConfigPath + ": line " + lines + " starts a MibeTia block (a # BEGIN line) that has no # END line of its own, so MibeTia cannot tell where its entry ends and leaves the file alone. Add the matching # END line where the block ends, or delete the block, then try again.";
            }

            // At most three unsafe lines are quoted, with "; ..." when there are more. Five lines
            // give the first three followed by "; ...".
            List<string> unsafeLines = analysis.UnsafeLines.ToList();
            if (unsafeLines.Count > 0)
            {
                return inspection.ConfigPath + ": the MibeTia block holds lines it did not write and cannot move out without changing what they mean ("
                    + string.Join("; ", unsafeLines.Take(3)) + (unsafeLines.Count > 3 ? "; ..." : "")
                    + "). MibeTia leaves the file alone: move those lines out of the block (or delete them), then try again.";
            }

            return null;
        }

        private static void AddPluginSigns(Inspection inspection, List<string> oldInstalls)
        {
            // Only the first sign is quoted, however many the analysis holds.
            if (inspection.Analysis.PluginSigns.Count > 0)
            {
                oldInstalls.Add("config.toml shows the Codex plugin MibeTia (" + inspection.Analysis.PluginSigns[0]
                    + "): remove the plugin MibeTia in Codex (/plugins), since two servers named mibetia would clash.");
            }
        }

        /// <summary>
        /// The installed plugin (codex CLI), or, when the CLI is not there or cannot answer, the
        /// signs of it in config.toml.
        /// </summary>
        private static bool AddPluginState(Inspection inspection, List<string> oldInstalls, List<string> notes)
        {
            // Returns true only when the CLI reports the plugin installed. A definite "not
            // installed" returns false without looking at the file. An unknown answer adds a note
            // and falls through to the signs in the file.
            if (inspection.Cli != null)
            {
                bool? installed = CodexPlugin.IsInstalled(inspection.Cli, inspection.CliEnvironment, out string reason);
                if (installed == true)
                {
                    oldInstalls.Add("The Codex plugin mibetia@belvevio is installed: Connect removes it (two servers named mibetia would clash).");
                    return true;
                }

                if (installed == false)
                {
                    return false;
                }

                notes.Add("Could not ask codex which plugins are installed (" + reason + "); looked in config.toml instead.");
            }

            AddPluginSigns(inspection, oldInstalls);
            return false;
        }

        /// <summary>
        /// Only IO and access exceptions become a failed result; any other exception from the steps
        /// below reaches the caller.
        /// </summary>
        public ClientActionResult Connect(RegistrationContext context, ConnectOptions options)
        {
            var result = new ClientActionResult { Name = Name, Action = "connect" };
            try
            {
                ConnectInto(context, options, result);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                result.Ok = false;
                result.Message = "config.toml could not be written: " + ex.Message;
                result.Problems.Add(result.Message);
            }

            return result;
        }

        private void ConnectInto(RegistrationContext context, ConnectOptions options, ClientActionResult result)
        {
            // Both program checks come before the inspection, so a missing program never leads to
            // a CLI run.
            if (string.IsNullOrWhiteSpace(context.ExePath))
            {
                Refuse(result, "The MibeTia program was not found at its install path, so there is nothing to connect. Install it first, or name it with --exe.");
                return;
            }

            if (!File.Exists(context.ExePath))
            {
                Refuse(result, "The program " + context.ExePath + " does not exist, so no entry was written.");
                return;
            }

            Inspection inspection = Inspect(context);
            if (inspection.FoundBy == null)
            {
                Refuse(result, "Not found on this PC (no Codex folder, codex command or ChatGPT desktop app).");
                return;
            }

            if (inspection.ReadError != null)
            {
                Refuse(result, inspection.ReadError + " Nothing was changed.");
                return;
            }

            CodexConfigToml.Analysis analysis = inspection.Analysis;
            // Unlike Detect, an outside entry is reported here before a block refusal.
            if (analysis.OutsideEntries.Count > 0)
            {
                Refuse(result, inspection.ConfigPath + " already defines [mcp_servers.mibetia] outside MibeTia's markers ("
                    + string.Join("; ", analysis.OutsideEntries) + "). Remove or rename that entry, then connect again. Nothing was changed.");
                return;
            }

            string refusal = BlockRefusal(inspection);
            if (refusal != null)
            {
                Refuse(result, refusal + " Nothing was changed.");
                return;
            }

            // The plugin removal is a CLI action, not a file edit; it runs only once the checks
            // above have passed, so a refused rewrite never leaves the plugin removed.
            bool removedPlugin = false;
            if (options.RemoveOldInstalls)
            {
                // In a dry run RemovePlugin only records the command and returns false, so the
                // file is not inspected again.
                removedPlugin |= RemovePlugin(inspection, context.DryRun, result);
            }

            if (removedPlugin)
            {
                // Removing the plugin may have changed the file: it is read and checked again
                // before the write.
                inspection = Inspect(context);
                analysis = inspection.Analysis;
                // Picks the first reason that applies, in this order: a read error, a block
                // refusal, then an outside entry. The result is null when all three are clear.
                string after = inspection.ReadError ?? BlockRefusal(inspection)
                    ?? (analysis.OutsideEntries.Count > 0
                        ? inspection.ConfigPath + " now defines [mcp_servers.mibetia] outside MibeTia's markers (" + string.Join("; ", analysis.OutsideEntries) + ")."
                        : null);
                if (after != null)
                {
                    Refuse(result, "The Codex plugin was removed, but " + after + " The entry was not written.");
                    // Set after Refuse, which clears it, because the plugin removal has already
                    // happened even though the result is not Ok.
                    result.Changed = true;
                    return;
                }
            }

            // The whole new text is built from the analysis. It counts as already connected only
            // when a file was actually read and nothing would change; a null Text never matches.
            string updated = CodexConfigToml.WithBlock(analysis, context.ExePath);
            var kept = analysis.ForeignTables.ToList();
            if (string.Equals(updated, inspection.Text ?? "", StringComparison.Ordinal) && inspection.Text != null)
            {
                result.Ok = true;
                result.Changed = removedPlugin;
                result.Message = "Already connected: " + inspection.ConfigPath + " has the entry. " + (removedPlugin ? RestartAdvice : "Nothing was changed.");
                return;
            }

            // True when any block exists, legacy and script-written ones included, since WithBlock
            // rewrites them.
            bool replacing = analysis.Blocks.Count > 0;
            string keepNote = kept.Count > 0
                ? "the tables MibeTia did not write that stood inside its block (" + string.Join("; ", kept) + "), unchanged, right after the block"
                : null;

            // A dry run returns before the write with Changed false; only the steps describe what
            // would happen.
            if (context.DryRun)
            {
                result.Steps.Add("[dry run] " + (replacing ? "replace" : "add") + " the block [mcp_servers.mibetia] in " + inspection.ConfigPath + " (command " + context.ExePath + ")");
                if (keepNote != null)
                {
                    result.Steps.Add("[dry run] keep " + keepNote);
                }

                result.Ok = true;
                result.Changed = false;
                result.Message = "Dry run: would connect. Nothing was changed.";
                return;
            }

            // Writes from the snapshot of the latest inspection, which is the re-read one after a
            // plugin removal. A backup step is added only when a path comes back.
            result.BackupPath = SafeConfigFile.WriteAtomically(inspection.Snapshot, updated);
            result.Steps.Add((replacing ? "Replaced" : "Added") + " the block [mcp_servers.mibetia] in " + inspection.ConfigPath);
            if (keepNote != null)
            {
                result.Steps.Add("Kept " + keepNote + ".");
            }

            if (result.BackupPath != null)
            {
                result.Steps.Add("The first original is kept as " + result.BackupPath);
            }

            // The old server copy is only named, never deleted.
            AddOldServerNote(context, result);
            result.Ok = true;
            result.Changed = true;
            result.Message = "Connected: the entry is in " + inspection.ConfigPath + ". " + RestartAdvice;
        }

        public ClientActionResult Disconnect(RegistrationContext context, DisconnectOptions options)
        {
            var result = new ClientActionResult { Name = Name, Action = "disconnect" };
            try
            {
                DisconnectInto(context, options, result);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                result.Ok = false;
                result.Message = "config.toml could not be written: " + ex.Message;
                result.Problems.Add(result.Message);
            }

            return result;
        }

        private void DisconnectInto(RegistrationContext context, DisconnectOptions options, ClientActionResult result)
        {
            // Needs no program path. A client that is not found counts as success, because there
            // is nothing to remove.
            Inspection inspection = Inspect(context);
            if (inspection.FoundBy == null)
            {
                result.Ok = true;
                result.Message = "Not found on this PC. Nothing to remove.";
                return;
            }

            if (inspection.ReadError != null)
            {
                Refuse(result, inspection.ReadError + " Nothing was changed.");
                return;
            }

            string refusal = BlockRefusal(inspection);
            if (refusal != null)
            {
                Refuse(result, refusal + " Nothing was changed.");
                return;
            }

            CodexConfigToml.Analysis analysis = inspection.Analysis;
            bool changed = false;
            // The short circuit means RemovePlugin runs only when the option is set.
            if (options.RemoveOldInstalls && RemovePlugin(inspection, context.DryRun, result))
            {
                changed = true;

                // Removing the plugin may have changed the file: read and check it again.
                inspection = Inspect(context);
                analysis = inspection.Analysis;
                // Outside entries are left out of this check, because they do not stop the removal
                // of our own block.
                string after = inspection.ReadError ?? BlockRefusal(inspection);
                if (after != null)
                {
                    Refuse(result, "The Codex plugin was removed, but " + after + " The entry was not removed.");
                    result.Changed = true;
                    return;
                }
            }

            // An outside entry does not stop the removal of MibeTia's own block; it is reported
            // and left.
            if (analysis.OutsideEntries.Count > 0)
            {
                result.Problems.Add(inspection.ConfigPath + " also defines [mcp_servers.mibetia] outside MibeTia's markers ("
                    + string.Join("; ", analysis.OutsideEntries) + "). It is not ours and was left as it is.");
            }

            // Blocks include legacy ones, and WithoutBlocks removes them all in one write.
            if (analysis.Blocks.Count > 0)
            {
                if (context.DryRun)
                {
                    result.Steps.Add("[dry run] remove the MibeTia block from " + inspection.ConfigPath);
                }
                else
                {
                    // Every MibeTia and legacy block is removed, and foreign tables inside them
                    // stay where the block was.
                    result.BackupPath = SafeConfigFile.WriteAtomically(inspection.Snapshot, CodexConfigToml.WithoutBlocks(analysis));
                    result.Steps.Add("Removed the MibeTia block from " + inspection.ConfigPath);
                    if (analysis.ForeignTables.Any())
                    {
                        result.Steps.Add("Kept the tables MibeTia did not write that stood inside its block ("
                            + string.Join("; ", analysis.ForeignTables) + "), unchanged, where the block was.");
                    }

                    if (result.BackupPath != null)
                    {
                        result.Steps.Add("The first original is kept as " + result.BackupPath);
                    }

                    changed = true;
                }
            }

            result.Ok = true;
            // Never true in a dry run, even though RemovePlugin already returns false there and so
            // leaves changed false.
            result.Changed = changed && !context.DryRun;
            if (context.DryRun)
            {
                result.Message = "Dry run: would disconnect. Nothing was changed.";
            }
            else if (changed)
            {
                result.Message = "Disconnected: the MibeTia entry is removed from " + inspection.ConfigPath + ". " + RestartAdvice;
            }
            else
            {
                result.Message = "Nothing to remove: " + inspection.ConfigPath + " has no MibeTia entry.";
            }
        }

        /// <summary>
        /// Clears Changed, so callers that already removed the plugin set it back to true after
        /// calling this.
        /// </summary>
        private static void Refuse(ClientActionResult result, string message)
        {
            result.Ok = false;
            result.Changed = false;
            result.Message = message;
            result.Problems.Add(message);
        }

        /// <summary>
        /// The Codex plugin mibetia@belvevio, removed through the codex CLI. When the CLI is
        /// not there or cannot say whether the plugin is installed, signs of the plugin in
        /// config.toml are reported as something to remove in Codex (/plugins).
        /// </summary>
        private static bool RemovePlugin(Inspection inspection, bool dryRun, ClientActionResult result)
        {
            // Marks a plugin the CLI confirmed, so the signs in the file are not reported a second
            // time for it.
            bool found = false;
            if (inspection.Cli != null)
            {
                bool? installed = CodexPlugin.IsInstalled(inspection.Cli, inspection.CliEnvironment, out string reason);
                if (installed == true)
                {
                    found = true;
                    if (dryRun)
                    {
                        result.Steps.Add("[dry run] run: " + CodexPlugin.RemoveCommand(inspection.Cli));
                        // Returns false in a dry run, so callers skip the re-read that follows a
                        // real removal.
                        return false;
                    }

                    string error = CodexPlugin.Remove(inspection.Cli, inspection.CliEnvironment);
                    if (error == null)
                    {
                        result.Steps.Add("Ran: " + CodexPlugin.RemoveCommand(inspection.Cli));
                        return true;
                    }

                    // A failed removal keeps found true, so the same plugin is not reported again
                    // from the file signs, and the method returns false.
                    result.Problems.Add("The Codex plugin mibetia@belvevio could not be removed (" + error + "). Remove the plugin MibeTia in Codex (/plugins); until then two servers named mibetia clash.");
                    return false;
                }

                // The CLI's "not installed" is taken as final; the signs in the file are not
                // consulted.
                if (installed == false)
                {
                    return false;
                }

                // An unknown answer is recorded as a step, and the signs in the file are used
                // instead.
                result.Steps.Add("Could not ask codex which plugins are installed (" + reason + "); looked in config.toml instead.");
            }

            if (!found && inspection.Analysis.PluginSigns.Count > 0)
            {
                result.Problems.Add("config.toml shows the Codex plugin MibeTia ("
                    + inspection.Analysis.PluginSigns[0] + "). Remove the plugin MibeTia in Codex (/plugins); until then two servers named mibetia clash.");
            }

            return false;
        }

        /// <summary>
        /// The server copy install-chatgpt.ps1 once made is left in place and named, so it can be
        /// deleted by hand.
        /// </summary>
        private static void AddOldServerNote(RegistrationContext context, ClientActionResult result)
        {
            // The same path that DetectInto reports, so the two messages name the same file.
            string legacy = Path.Combine(context.DataHome, "server", "MibeTia.exe");
            if (File.Exists(legacy))
            {
                result.Steps.Add("Left the server copy install-chatgpt.ps1 made at " + legacy
                    + " in place. It is no longer used and can be deleted once nothing runs from it.");
            }
        }
    }
}
