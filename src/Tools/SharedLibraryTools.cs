/*
 * Answers questions about the office sharing folder through one read-only tool with four actions:
 * status, people, search and sync. The public method normalizes the action and rejects any
 * argument the action does not use, along with a bad kind or limit. If sharing is off it stops
 * there with a setup message. Otherwise it wraps the three injected settings in a
 * SharedLibrarySources and hands off to one private handler, which fills the result DTO and its
 * Message. Handlers add non-fatal problems to a shared notes list, which is attached to the result
 * only when it is not empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.OfficeCatalog;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Tools
{
    /// <summary>The office shared library: one read-only tool over the office sharing folder.</summary>
    [McpServerToolType]
    public sealed class SharedLibraryTools
    {
        /// <summary>
        /// The three settings objects are bundled into a new SharedLibrarySources on each call;
        /// _library is also passed straight to CurrentProject by Status and People.
        /// </summary>
        private readonly ConnectionPluginSettings _plugins;
        private readonly OfficeCatalogSettings _catalog;
        private readonly ConnectionLibrarySettings _library;
        private readonly ILogger<SharedLibraryTools> _logger;

        /// <summary>
        /// Used both as the registered tool name and as the name given to OutputToolRunner.Run, so
        /// the two always match.
        /// </summary>
        public const string ToolName = "obdedor_shared_library";

        public SharedLibraryTools(ConnectionPluginSettings plugins, OfficeCatalogSettings catalog, ConnectionLibrarySettings library,
            ILogger<SharedLibraryTools> logger)
        {
            _plugins = plugins;
            _catalog = catalog;
            _library = library;
            _logger = logger;
        }

        [ToolSearchTerms("find a colleague's plugin, who has a connection for this joint, shared office library, what did Robin share, office network folder, shared connection plug-ins saved tools catalog, is the shared folder offline, refresh the shared copy, who shares what, search the office library, a plug-in someone else wrote, shared project key")]
        [McpServerTool(Name = ToolName, ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description(
            "Shows what colleagues share in the office network folder (the shared library, sharing.folder) and how to use it. " +
            "action: status (folder, reachable, time of the offline copy, you, approval trust, the project key of the open model), people (who shares, with counts of plug-ins, catalog entries, saved tools and connections, last seen), search (query words over name, title, description, profiles and kind; kind and owner narrow; office scopes and the shared project of the open model; each row: owner, revision, authorCheck, state usable, waiting for approval or offline copy, use = the call that uses it, copy = the call that copies it to your scope), sync (refresh the local copy now). Reads files only; offline it reads the copy and says so.")]
        public SharedLibraryResultDto SharedLibrary(
            [Description("status, people, search or sync.")] string action,
            [Description("search: the words to match, e.g. fin plate IPE300.")] string query = null,
            [Description("search: plugins, catalog, savedtools, connections, project or all (default).")] string kind = null,
            [Description("people, search: only this owner (me, account, user or display name).")] string owner = null,
            [Description("search: most rows, 1-200.")] int limit = 20)
        {
            return OutputToolRunner.Run<SharedLibraryResultDto>(_logger, ToolName, () =>
            {
                // A null action becomes the empty string, which fails the membership check, so a
                // missing action gets the same error as an unknown one; " Search " is accepted as
                // "search".
                var act = (action ?? string.Empty).Trim().ToLowerInvariant();
                if (!Actions.Contains(act))
                {
                    throw new ArgumentException($"action must be one of {string.Join(", ", Actions)} (got '{action}').");
                }

                // Each tuple is (argument name, whether it was supplied, the actions that use it),
                // where supplied means non-null, or for limit, different from 20. An explicit
                // limit=20 therefore cannot be told apart from the default. Example: action=status
                // with owner "me" and limit 5 fails with "owner, limit do not apply to
                // action=status."
                var stray = new[]
                {
                    ("query", query != null, new[] { "search" }),
                    ("kind", kind != null, new[] { "search" }),
                    ("owner", owner != null, new[] { "people", "search" }),
                    ("limit", limit != 20, new[] { "search" }),
                }.Where(g => g.Item2 && !g.Item3.Contains(act)).Select(g => g.Item1).ToList();
                if (stray.Count > 0)
                {
                    throw new ArgumentException($"{string.Join(", ", stray)} {(stray.Count == 1 ? "does" : "do")} not apply to action={act}.");
                }

                // This runs for every action after the stray check, so kind is still null here for
                // status, people and sync; any null return from NormalizeKind is reported as an
                // unrecognized kind.
                var kindFilter = SharedLibrarySearch.NormalizeKind(kind) ?? throw new ArgumentException(
                    $"kind must be one of {string.Join(", ", SharedLibrarySearch.KindFilters)} (got '{kind}').");
                // Checked for every action; the default 20 lies inside 1 to 200, so actions that
                // ignore limit pass.
                if (limit < 1 || limit > 200)
                {
                    throw new ArgumentException($"limit must be 1 to {200} (got {limit}).");
                }

                // A blank owner means no owner filter, though a non-null blank owner on status or
                // sync has already been rejected as stray.
                var ownerFilter = string.IsNullOrWhiteSpace(owner) ? (string)null : owner.Trim();
                // Sharing settings are read fresh on each call through the static Current rather
                // than injected.
                var sharing = SharingSettings.Current;
                var result = new SharedLibraryResultDto { Action = act, Sharing = sharing.Enabled };
                // When sharing is disabled, no handler runs and the result carries only Action,
                // Sharing = false and this Message, plus the settings' Problem text when there is
                // one.
                if (!sharing.Enabled)
                {
                    result.Message = "Sharing is off on this PC: set sharing.folder in config.json (or TEKLA_MCP_SHARING_FOLDER) to the office folder every detailer can reach, then restart the server. See docs/sharing.md." +
                        (sharing.Problem == null ? string.Empty : " " + sharing.Problem);
                    return result;
                }

                var sources = new SharedLibrarySources(_plugins, _catalog, _library);
                var notes = new List<string>();
                switch (act)
                {
                    case "status":
                        Status(result, sources, notes);
                        break;
                    case "people":
                        People(result, sources, ownerFilter, notes);
                        break;
                    case "search":
                        Search(result, sources, query, kindFilter, ownerFilter, limit, notes);
                        break;
                    // Only "sync" can reach this branch, because the action was already limited to
                    // the four values in Actions.
                    default:
                        Sync(result, sharing);
                        break;
                }

                // Notes stays unset on the result when no handler recorded a problem.
                if (notes.Count > 0)
                {
                    result.Notes = notes;
                }
                return result;
            });
        }

        /// <summary>
        /// Reads the open model's project key, then the folder status and whether it is reachable.
        /// An offline folder adds a note naming the time of the local copy, followed by any project
        /// error. The message names the sharing identity, machine and folder, the reachability, the
        /// project key when one exists, and which approval rule applies to code shared by others.
        /// </summary>
        private void Status(SharedLibraryResultDto result, SharedLibrarySources sources, List<string> notes)
        {
            var project = SharedLibrarySearch.CurrentProject(_library, out var projectError);
            var status = SharedLibrarySearch.Status(sources, project, out var reachable);
            result.Status = status;
            if (!reachable)
            {
                notes.Add(SharedMirror.OfflineNote(status.CopyUtc));
            }
            if (projectError != null)
            {
                notes.Add(projectError);
            }
            result.Message =
                $"Sharing as {SharingIdentity.Describe(status.Account, status.DisplayName)} on {status.Machine} in {status.Folder}{(reachable ? " (reachable)." : " (offline).")}" +
                (status.ProjectKey != null ? $" The open model {status.Model} is shared as project {status.ProjectKey}." : string.Empty) +
                (status.AutoApproveOthers
                    ? " Code others share approves itself (approvals.autoApproveOthers)."
                    : " Code others share waits for your approval in the monitor unless its author is trusted.");
        }

        /// <summary>
        /// Lists the known persons, then collects every shared entry of every kind with no owner
        /// filter, and leaves it to SharedLibrarySearch.People to combine the two and apply
        /// ownerFilter. Errors from the person list and the project lookup become notes rather than
        /// failures.
        /// </summary>
        private void People(SharedLibraryResultDto result, SharedLibrarySources sources, string ownerFilter, List<string> notes)
        {
            var persons = SharingPeople.List(out var personsError, null);
            if (personsError != null)
            {
                notes.Add(personsError);
            }
            var project = SharedLibrarySearch.CurrentProject(_library, out var projectError);
            if (projectError != null)
            {
                notes.Add(projectError);
            }
            var all = SharedLibrarySearch.Collect(sources, project, "all", null, notes);
            var people = SharedLibrarySearch.People(persons, all, ownerFilter);
            result.People = people;
            // The empty case tells "nobody shares" apart from "nobody matches this owner", so a
            // filtered miss is not read as an empty folder.
            result.Message = people.Count == 0
                ? (ownerFilter == null ? "Nobody shares anything yet." : $"Nobody matches owner {ownerFilter}.")
                : $"{people.Count} {(people.Count == 1 ? "person shares" : "people share")} in this folder; action=search with owner set to a name lists what one of them shares.";
        }

        /// <summary>
        /// Static, so it reads the library settings through sources.Library instead of the field. A
        /// project lookup error is noted only when the kind filter can include project entries,
        /// which means "all" or "project".
        /// </summary>
        private static void Search(SharedLibraryResultDto result, SharedLibrarySources sources, string query,
            string kindFilter, string ownerFilter, int limit, List<string> notes)
        {
            var project = SharedLibrarySearch.CurrentProject(sources.Library, out var projectError);
            if (projectError != null && (kindFilter == "all" || kindFilter == "project"))
            {
                notes.Add(projectError);
            }
            var candidates = SharedLibrarySearch.Collect(sources, project, kindFilter, ownerFilter, notes);
            // Searched counts the entries collected before the query is applied and Matched counts
            // those Rank kept; only the first limit kept rows go through Finish into Rows.
            var kept = SharedLibrarySearch.Rank(candidates, query);

            result.Searched = candidates.Count;
            result.Matched = kept.Count;
            result.Rows = SharedLibrarySearch.Finish(kept.Take(limit), notes);

            // Builds the filter phrase from whichever filters were applied. Example: query " fin
            // plate " with kind plugins and no owner gives "matching fin plate, kind plugins".
            var narrowed = string.Join(", ", new[]
            {
                string.IsNullOrWhiteSpace(query) ? null : $"matching {query.Trim()}",
                kindFilter == "all" ? null : $"kind {kindFilter}",
                ownerFilter == null ? null : $"owned by {ownerFilter}",
            }.Where(t => t != null));
            // The ", the best N listed" clause appears only when more entries matched than limit
            // allowed into Rows.
            result.Message = kept.Count == 0
                ? $"Nothing shared{(narrowed.Length == 0 ? string.Empty : " " + narrowed)} among {candidates.Count} entries."
                : $"{kept.Count} shared entr{(kept.Count == 1 ? "y" : "ies")}{(narrowed.Length == 0 ? string.Empty : " " + narrowed)}" +
                  (kept.Count > limit ? $", the best {limit} listed" : string.Empty) +
                  ". Each row says how to use it (use) or copy it to your own scope (copy); a row waiting for approval is offered once you approve it in the monitor.";
        }

        /// <summary>
        /// Chooses the message in this order: unreachable folder (offline note, nothing refreshed),
        /// then a sync error, then a refresh that did not run because another was already running,
        /// then nothing copied or removed, and finally the copied, removed and unchanged counts.
        /// </summary>
        private static void Sync(SharedLibraryResultDto result, SharingSettings sharing)
        {
            var sync = SharedLibrarySearch.Sync(sharing);
            result.Sync = sync;
            result.Message = sync.Reachable
                ? (sync.Error != null
                    ? "The copy could not be refreshed: " + sync.Error
                    : !sync.Ran
                        ? "Another refresh of the copy was running; it is up to date when it ends."
                        : sync.Copied == 0 && sync.Removed == 0
                            ? $"The copy was already up to date ({sync.Unchanged} files)."
                            : $"The copy was refreshed: {sync.Copied} file(s) copied, {sync.Removed} removed, {sync.Unchanged} unchanged.")
                : SharedMirror.OfflineNote(sync.CopyUtc) + " Nothing was refreshed.";
        }

        /// <summary>
        /// Serves both as the allowed set for the action check and, in this order, as the list
        /// shown in its error message.
        /// </summary>
        private static readonly string[] Actions = { "status", "people", "search", "sync" };
    }
}
