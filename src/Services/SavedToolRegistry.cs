/*
 * Offers each approved saved tool as its own MCP tool and keeps that set in step with the open
 * model, the saved-tool folders and the approvals file. Start runs a forced Refresh and then a
 * timer repeats it every PollInterval. Each refresh works out the locations (project through the
 * tracker, then user, office and company) and fingerprints their files. Only when the fingerprint
 * changes does it rebuild: it filters every listed entry through AddIfOffered, hands the result to
 * ToolGroupRegistry and replaces _tools, all under _sync. A SavedMcpTool passes its call to
 * SavedToolService.Run and then asks the registry to refresh; RunsWritingTool and IsRegistered
 * read the same dictionary under the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.SavedTools;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Which saved-tool folder belongs to the open model: found from the model's name and its folder.
    /// </summary>
    internal static class SavedToolProjectLocator
    {
        public static SavedToolLocation FromModel(Tekla.Structures.Model.Model model, ConnectionLibrarySettings settings)
        {
            // A missing model info gives an empty name rather than an exception, so the location
            // lookup always receives a string.
            string name = model.GetInfo()?.ModelName ?? string.Empty;
            string path = ModelOutputOperations.GetModelPath(model);
            ProjectScopeOperations.ProjectNumberFor(model, path);
            return SavedToolService.ProjectLocationFor(settings, name, path);
        }
    }

    /// <summary>
    /// Offers every saved tool that is approved as its own MCP tool, and keeps that set in step with
    /// the open model, the approval file and the folders.
    ///
    /// A saved tool's name is part of its MCP name (<see cref="SavedToolStore.McpToolName"/>), so the
    /// set changes at run time and is handed to <see cref="ToolGroupRegistry"/>.
    ///
    /// Refreshed on a timer and after every run of one of these tools. A model switch is seen within
    /// the poll interval.
    /// </summary>
    public sealed class SavedToolRegistry : IDisposable
    {
        /// <summary>
        /// Used as both the timer's first delay and its period, and quoted in the failure warning.
        /// </summary>
        public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

        private readonly SavedToolService _service;
        private readonly ToolGroupRegistry _groups;
        private readonly UserQuestions _questions;
        private readonly ILogger<SavedToolRegistry> _logger;
        /// <summary>
        /// Held for the whole rebuild in Refresh, including the disk reads, so IsRegistered and
        /// RunsWritingTool wait while a refresh is scanning.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Keyed by MCP tool name without regard to case, the same comparer as the set built in
        /// Refresh, so two names that differ only in case occupy one slot.
        /// </summary>
        private readonly Dictionary<string, SavedMcpTool> _tools =
            new Dictionary<string, SavedMcpTool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Touched only from CurrentProjectLocation, which runs inside Refresh under _sync.
        /// </summary>
        private readonly SavedToolProjectTracker _projectTracker = new SavedToolProjectTracker();
        /// <summary>
        /// Never cleared, so each over-long name is warned about at most once for the life of this
        /// registry, although it is skipped on every rebuild.
        /// </summary>
        private readonly HashSet<string> _warnedLongNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Timer _timer;
        /// <summary>
        /// Summary of the folders and the approvals file at the last successful rebuild; it stays
        /// unchanged when a rebuild fails, so the next tick tries again.
        /// </summary>
        private string _fingerprint;
        /// <summary>
        /// Message of the last failure that was warned about; a success resets it to null, so the
        /// same error coming back after a recovery is warned about again.
        /// </summary>
        private string _lastFailure;
        /// <summary>
        /// Set only when scripts are enabled, so with scripts disabled no refresh ever runs and
        /// _tools stays empty.
        /// </summary>
        private bool _started;

        public SavedToolRegistry(SavedToolService service, ToolGroupRegistry groups, UserQuestions questions, ILogger<SavedToolRegistry> logger)
        {
            _service = service;
            _groups = groups;
            _questions = questions;
            _logger = logger;
        }

        /// <summary>
        /// Scans the folders and starts the poll.
        /// </summary>
        public void Start()
        {
            // Returning here leaves _timer null; Dispose allows for that.
            if (!_service.Settings.Enabled)
            {
                _logger.LogInformation("Saved tools: scripts are disabled, so no saved tool is offered as its own MCP tool.");
                return;
            }

            _started = true;
            // The first rebuild runs on the caller's thread, so the set is registered before Start
            // returns; force makes it rebuild whatever the fingerprint.
            Refresh(true);
            // Overlapping ticks are serialised by the lock inside Refresh.
            _timer = new Timer(_ => QuietLog.Try(() => Refresh(false)), null, PollInterval, PollInterval);
        }

        /// <summary>Refreshes the offered set now, once the poll has started.</summary>
        public void RequestRefresh()
        {
            // Before Start, or with scripts disabled, a request is ignored.
            if (_started)
            {
                // Runs on the caller's thread; when nothing on disk changed it returns once the
                // fingerprint matches.
                Refresh(false);
            }
        }

        public bool IsRegistered(string mcpToolName)
        {
            lock (_sync)
            {
                // Matching ignores case, like the dictionary's comparer.
                return _tools.ContainsKey(mcpToolName);
            }
        }

        /// <summary>
        /// Whether a call runs a saved tool that writes to the model.
        ///
        /// For <c>obdedor_run_saved_tool</c> the flag of the saved tool it names decides. A call that does
        /// not resolve to an offered saved tool is answered as not writing.
        /// </summary>
        public bool RunsWritingTool(string toolName, IDictionary<string, JsonElement> arguments)
        {
            if (toolName == null)
            {
                // A null name cannot match any key, so it is answered as not writing.
                return false;
            }

            lock (_sync)
            {
                // A call made directly to an offered saved tool uses that tool's own flag.
                if (_tools.TryGetValue(toolName, out SavedMcpTool own))
                {
                    return own.Writes;
                }

                // Only obdedor_run_saved_tool runs a saved tool by name.
                if (toolName != "obdedor_run_saved_tool" || arguments == null
                    || !arguments.TryGetValue("name", out JsonElement nameElement)
                    || nameElement.ValueKind != JsonValueKind.String)
                {
                    // Any other tool, or a run call with no string "name", is answered as not
                    // writing.
                    return false;
                }

                // The same name can be offered under two scopes. Prefer the scope the call names; with
                // none, prefer the nearest one (project first).
                string name = nameElement.GetString() ?? string.Empty;
                // A scope that is missing or not a string is null, which lets every candidate
                // scope below match.
                string scope = arguments.TryGetValue("scope", out JsonElement s) && s.ValueKind == JsonValueKind.String
                    ? s.GetString() : null;
                // Candidates are tried nearest first and the first offered one wins. For example,
                // "beams" offered as both a user and a company tool with no scope given returns
                // the user tool's flag; with scope "company" only the company key is checked; an
                // unknown scope matches no candidate and gives false.
                foreach (string candidate in new[] { "project", "user", "office", "company" })
                {
                    if (!string.IsNullOrEmpty(scope) && !string.Equals(scope, candidate, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (_tools.TryGetValue(SavedToolStore.McpToolName(candidate, name), out SavedMcpTool found))
                    {
                        return found.Writes;
                    }
                }
                return false;
            }
        }

        private void Refresh(bool force)
        {
            try
            {
                lock (_sync)
                {
                    // The location is worked out on every tick, even when nothing changes, because
                    // it advances the tracker's no-model grace period.
                    List<SavedToolLocation> locations = PollLocations(CurrentProjectLocation());
                    string fingerprint = Fingerprint(locations);
                    // An unchanged fingerprint keeps the current set: nothing is listed and
                    // ToolGroupRegistry is not called.
                    if (!force && fingerprint == _fingerprint)
                    {
                        return;
                    }

                    Dictionary<string, SavedMcpTool> wanted = new Dictionary<string, SavedMcpTool>(StringComparer.OrdinalIgnoreCase);
                    // Names of project tools that shadow a same-named tool, compared
                    // case-sensitively. It fills while the project location is processed, which
                    // PollLocations places first, so it is complete before the user location is
                    // reached.
                    HashSet<string> shadowing = new HashSet<string>(StringComparer.Ordinal);
                    foreach (SavedToolLocation location in locations)
                    {
                        List<SavedToolEntry> entries;
                        try
                        {
                            // A location that cannot be listed is skipped and the rest are still
                            // offered; its tools drop out of the set for this rebuild.
                            entries = SavedToolStore.List(location);
                        }
                        catch (Exception error)
                        {
                            _logger.LogDebug(error, "Saved tools in {Folder} could not be listed.", location.ListFolder);
                            continue;
                        }

                        foreach (SavedToolEntry entry in entries)
                        {
                            try
                            {
                                // Each entry is checked alone, so one exception affects only that
                                // entry.
                                AddIfOffered(entry, location, shadowing, wanted);
                            }
                            catch (Exception error)
                            {
                                // One unreadable tool must not decide the offered set for every other one.
                                _logger.LogWarning(error,
                                    "Saved tool {Path} could not be offered as its own MCP tool; the other saved tools are unaffected.",
                                    entry.Path);
                            }
                        }
                    }

                    (IReadOnlyList<string> added, IReadOnlyList<string> removed) = _groups.SetSavedTools(wanted.Values.Cast<McpServerTool>().ToList());

                    // _tools is replaced only after ToolGroupRegistry has taken the new set; if
                    // that call throws, the outer catch leaves both _tools and _fingerprint as
                    // they were.
                    _tools.Clear();
                    foreach (KeyValuePair<string, SavedMcpTool> pair in wanted)
                    {
                        _tools[pair.Key] = pair.Value;
                    }

                    // Storing the fingerprint only here makes a failed rebuild repeat on the next
                    // tick rather than be treated as done.
                    _fingerprint = fingerprint;
                    _lastFailure = null;
                    // Logged only when ToolGroupRegistry reports an addition, update or removal,
                    // not on every rebuild.
                    if (added.Count > 0 || removed.Count > 0)
                    {
                        _logger.LogInformation("Saved tools registered: {Count} ({Added}{Removed}).",
                            _tools.Count,
                            added.Count == 0 ? "none added" : "added/updated " + string.Join(", ", added),
                            removed.Count == 0 ? string.Empty : "; removed " + string.Join(", ", removed));
                    }
                }
            }
            catch (Exception error)
            {
                // Warn about the same failure once, not every 5 seconds.
                if (_lastFailure != error.Message)
                {
                    // Failures are compared by message only, so a different error with the same
                    // text is logged at debug level.
                    _lastFailure = error.Message;
                    _logger.LogWarning(error,
                        "Refreshing the saved tools failed; the registered set is unchanged and the refresh is retried every {Seconds} s.",
                        PollInterval.TotalSeconds);
                }
                else
                {
                    _logger.LogDebug(error, "Refreshing the saved tools failed again.");
                }
            }
        }

        /// <summary>
        /// The checks run in this order: name length, scope shadowing, approval, validity, reserved
        /// input names, then reuse of an unchanged tool. Any failed check leaves the entry out of
        /// wanted.
        /// </summary>
        private void AddIfOffered(SavedToolEntry entry, SavedToolLocation location,
            HashSet<string> shadowing, Dictionary<string, SavedMcpTool> wanted)
        {
            // A long name is warned about once; otherwise the tool is just missing from the offered
            // set with nothing in the log to say why.
            if (entry.McpToolName.Length > 39)
            {
                // Add returns false for a name already warned about, which keeps the warning to
                // one per name.
                if (_warnedLongNames.Add(entry.McpToolName))
                {
                    _logger.LogWarning(
                        "Saved tool {Path}: its tool name {Tool} is {Length} characters, over the {Max}-character limit some clients enforce, so it is not offered as its own MCP tool; obdedor_run_saved_tool still runs it. Save it again under a name of at most {Cap} characters.",
                        entry.Path, entry.McpToolName, entry.McpToolName.Length,
                        39, 31);
                }
                return;
            }

            // A project tool is still offered itself; it only records its name when it shadows.
            if (location.IsProject)
            {
                if (SavedToolService.Shadows(entry))
                {
                    shadowing.Add(entry.Name);
                }
            }
            else if (location.IsCompany)
            {
                // A tool a nearer scope also offers is not offered again as a company tool.
                if (new[] { "project", "user", "office" }
                    .Any(scope => wanted.ContainsKey(SavedToolStore.McpToolName(scope, entry.Name))))
                {
                    // The company location comes last in PollLocations, so the nearer scopes are
                    // already in wanted. Only tools that passed every check are in wanted, so a
                    // nearer tool that was rejected, for example as unapproved, does not hide the
                    // company one.
                    return;
                }
            }
            else if (!location.IsOffice && shadowing.Contains(entry.Name))
            {
                // In practice this is the user location: a user tool whose name a project tool
                // shadows is left out. Office tools are never hidden by shadowing.
                return;
            }

            SavedToolDefinition definition = entry.Definition;
            // An entry that could not be read, or that is not approved, is left out without a log
            // line.
            if (definition == null || SavedToolApprovals.State(entry) != SavedToolApprovalState.Approved)
            {
                return;
            }
            // These checks come after approval, so only approved tools produce this warning.
            if (definition.Parameters == null || definition.Parameters.Any(p => p == null) || string.IsNullOrWhiteSpace(definition.Script))
            {
                // Approved, but not a runnable tool: a missing or null input, or no script.
                _logger.LogWarning(
                    "Saved tool {Path} is approved but not a valid saved tool (no script, or a missing or null input); it is not offered as its own MCP tool.",
                    entry.Path);
                return;
            }

            // An input named like a control argument would clash with it, so such a tool is not
            // offered as its own tool; obdedor_run_saved_tool still runs it.
            SavedToolParameter reserved = definition.Parameters.FirstOrDefault(p => SavedToolService.ReservedInputNames.Contains(p.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase));
            // A null input name counts as empty, and the comparison with the reserved names
            // ignores case.
            if (reserved != null)
            {
                _logger.LogWarning(
                    "Saved tool {Path}: input '{Input}' has the name of a control argument; it is not offered as its own MCP tool (obdedor_run_saved_tool still runs it).",
                    entry.Path, reserved.Name);
                return;
            }

            SavedToolApproval approval = SavedToolApprovals.Get(entry);
            string signature = Signature(entry, approval);
            // While this runs, _tools still holds the previous set. An unchanged tool keeps its
            // object, so its Tool description and schema are not built again.
            if (_tools.TryGetValue(entry.McpToolName, out SavedMcpTool existing) && existing.Signature == signature)
            {
                wanted[entry.McpToolName] = existing;
                return;
            }

            // Definition is known to be non-null here, so the constructor's throw for an
            // unreadable entry does not fire on this path.
            wanted[entry.McpToolName] = new SavedMcpTool(entry, approval, signature, _service, this, _questions,
                _logger);
        }

        /// <summary>
        /// Which project folder the registry offers: the one the service's state names, carried by the
        /// tracker while Tekla only briefly reports no open model.
        /// </summary>
        private SavedToolLocation CurrentProjectLocation()
        {
            SavedToolLocation offline = _service.ProjectLocationFromState();
            TeklaConnectionState.Snapshot controller = TeklaConnectionState.Current;
            // Counts as "no model" only when the service state names no project, the controller is
            // connected, a model read has happened at least once and the reported model path is
            // blank. In any other case the tracker keeps its location and resets its timer.
            bool controllerHasNoModel = offline == null && controller.Connected == true
                                        && TeklaConnectionState.ModelReadUtc != default
                                        && string.IsNullOrWhiteSpace(controller.ModelPath);
            // Captured before Next so a drop or a folder change can be logged.
            SavedToolLocation before = _projectTracker.Current;
            SavedToolLocation live = _projectTracker.Next(offline, controllerHasNoModel, DateTime.UtcNow);
            // The tracker has just dropped the project after its grace period.
            if (before != null && live == null)
            {
                _logger.LogInformation(
                    "Saved tools: Tekla has reported no open model for {Seconds} s; the project tools of '{Project}' are no longer offered.",
                    SavedToolProjectTracker.NoModelGrace.TotalSeconds, before.Project);
            }
            else if (before != null && live != null && !SavedToolService.SameFolder(before.Folder, live.Folder))
            {
                // SameFolder decides whether the folder changed; a new location in the same folder
                // is not logged.
                _logger.LogInformation(
                    "Saved tools: the open model changed ('{Old}' -> '{New}'); project tools now come from {Folder}.",
                    before.Project, live.Project, live.Folder);
            }
            return live;
        }

        /// <summary>
        /// The order is project, user, office, company. AddIfOffered depends on it for shadowing
        /// and for the company check. The user location is always present; the others only when
        /// they resolve to non-null.
        /// </summary>
        internal static List<SavedToolLocation> PollLocations(SavedToolLocation project)
        {
            List<SavedToolLocation> result = new List<SavedToolLocation>();
            if (project != null)
            {
                result.Add(project);
            }

            result.Add(SavedToolStore.UserLocation);
            SavedToolLocation office = SavedToolStore.OfficeLocation();
            if (office != null)
            {
                result.Add(office);
            }
            SavedToolLocation company = SavedToolStore.CompanyLocation();
            if (company != null)
            {
                result.Add(company);
            }
            return result;
        }

        /// <summary>
        /// Builds one line per location (scope, folder, offline or online), then one line for each
        /// top-level *.json file sorted by name ignoring case, for example
        /// "a.json|120|&lt;ticks&gt;", and finally the approvals file's size and write time or
        /// "none". Adding, removing, resizing or rewriting a file changes the string.
        /// </summary>
        internal static string Fingerprint(IEnumerable<SavedToolLocation> locations)
        {
            StringBuilder summary = new StringBuilder();
            foreach (SavedToolLocation location in locations)
            {
                summary.Append(location.Scope).Append('|').Append(location.Folder)
                    .Append('|').Append(location.Offline ? "offline" : "online").Append('\n');
                try
                {
                    string folder = location.ListFolder;
                    if (folder != null && Directory.Exists(folder))
                    {
                        // Only the folder itself is read, not its subfolders.
                        foreach (FileInfo file in new DirectoryInfo(folder).GetFiles("*.json").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            summary.Append(file.Name).Append('|').Append(file.Length).Append('|')
                                .Append(file.LastWriteTimeUtc.Ticks).Append('\n');
                        }
                    }
                }
                catch (Exception error)
                {
                    // The error text becomes part of the fingerprint, so an error that keeps
                    // recurring unchanged does not trigger a rebuild every tick.
                    summary.Append("error:").Append(error.Message).Append('\n');
                }
            }

            try
            {
                // Approvals decide which tools are offered, so a change to this file must also
                // trigger a rebuild.
                FileInfo approvals = new FileInfo(SavedToolApprovals.FilePath);
                summary.Append("approvals|").Append(approvals.Exists
                    ? $"{approvals.Length}|{approvals.LastWriteTimeUtc.Ticks}" : "none");
            }
            catch (Exception error)
            {
                summary.Append("approvals error:").Append(error.Message);
            }
            return summary.ToString();
        }

        private static string Signature(SavedToolEntry entry, SavedToolApproval approval)
        {
            // Null parts, such as a missing approval, join as empty strings. A change in any part
            // means a new SavedMcpTool is built instead of the old one being reused.
            return string.Join("|",
                entry.Path,
                entry.ContentHash,
                entry.Definition.Revision,
                entry.Definition.Title,
                entry.Definition.Description,
                entry.Definition.Category,
                approval?.ApprovedUtc.Ticks,
                approval?.ApprovedBy);
        }

        public void Dispose()
        {
            // _timer is null when Start returned early or was never called.
            _timer?.Dispose();
        }
    }

    /// <summary>
    /// Carries the open model's project location across a gap. While the service state names no
    /// project and Tekla reports no open model, the last location is kept; it is dropped only once
    /// Tekla has said so continuously for <see cref="NoModelGrace"/>, so a brief refresh does not
    /// unoffer the project's tools.
    /// </summary>
    public sealed class SavedToolProjectTracker
    {
        /// <summary>Tekla must report no model this long before the project's tools are unoffered.</summary>
        public static readonly TimeSpan NoModelGrace = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Start of the current continuous stretch in which Tekla reports no model; null whenever
        /// no such stretch is running.
        /// </summary>
        private DateTime? _noModelSinceUtc;

        public SavedToolLocation Current { get; private set; }

        /// <summary>
        /// A live location always wins and ends any stretch. Traced with Current = P: no model at
        /// t=0 starts the stretch and P is returned; at t=30 P is still returned; at t=60 the
        /// difference is 60 s, which reaches NoModelGrace, and null is returned. A call at t=40
        /// without knownNoModel would reset the stretch and keep P.
        /// </summary>
        public SavedToolLocation Next(SavedToolLocation live, bool knownNoModel, DateTime nowUtc)
        {
            if (live != null)
            {
                Current = live;
                _noModelSinceUtc = null;
                return Current;
            }

            // When the state is uncertain, or there is nothing to keep, the stretch is cleared and
            // Current is returned unchanged.
            if (!knownNoModel || Current == null)
            {
                _noModelSinceUtc = null;
                return Current;
            }

            // The first call in a stretch records now as its start; later calls reuse that start.
            DateTime since = _noModelSinceUtc ?? (_noModelSinceUtc = nowUtc).Value;
            if (nowUtc - since >= NoModelGrace)
            {
                // The project's tools are no longer offered once Tekla has reported no model
                // continuously for the whole grace period.
                Current = null;
                _noModelSinceUtc = null;
            }
            return Current;
        }
    }

    /// <summary>
    /// One saved tool as its own MCP tool: a pass-through to SavedToolService.Run.
    /// </summary>
    internal sealed class SavedMcpTool : McpServerTool
    {
        private readonly SavedToolService _service;
        private readonly SavedToolRegistry _registry;
        private readonly UserQuestions _questions;
        private readonly ILogger _logger;
        private readonly Tool _tool;
        private readonly string _name;
        private readonly string _scope;
        /// <summary>
        /// Folder, content hash and project are fixed when the tool is offered and go along with
        /// every run, even if the files change later.
        /// </summary>
        private readonly string _folder;
        private readonly string _contentHash;
        private readonly string _project;

        public SavedMcpTool(SavedToolEntry entry, SavedToolApproval approval, string signature,
            SavedToolService service, SavedToolRegistry registry, UserQuestions questions, ILogger logger)
        {
            _questions = questions;
            // The registry only builds this class for entries with a definition, so this throw
            // guards other callers.
            SavedToolDefinition definition = entry.Definition ?? throw new InvalidOperationException(
                $"{entry.Path} could not be read ({entry.LoadError}).");
            _name = entry.Name;
            _scope = entry.Location.Scope;
            _folder = entry.Location.Folder;
            _contentHash = entry.ContentHash;
            _project = entry.Location.Project;
            // Decides which control arguments InvokeAsync accepts, which ones the schema lists,
            // and the annotation hints.
            Writes = definition.Writes;
            Signature = signature;
            _service = service;
            _registry = registry;
            _logger = logger;

            // Built once per instance; its Name is the same key the registry uses in _tools.
            _tool = new Tool
            {
                Name = entry.McpToolName,
                Title = definition.Title,
                Description = BuildDescription(entry, approval),
                InputSchema = ToolInputSchemas.Final(BuildSchema(definition)),
                Annotations = new ToolAnnotations
                {
                    // The hints follow the tool's own writes flag.
                    ReadOnlyHint = !definition.Writes,
                    DestructiveHint = definition.Writes,
                    IdempotentHint = !definition.Writes,
                    OpenWorldHint = true
                }
            };
        }

        public bool Writes { get; }
        public string Signature { get; }

        public override Tool ProtocolTool => _tool;

        /// <summary>
        /// No metadata is attached to these tools.
        /// </summary>
        public override IReadOnlyList<object> Metadata => Array.Empty<object>();

        /// <summary>
        /// Runs synchronously on the caller's thread and returns an already-completed ValueTask.
        /// </summary>
        public override ValueTask<CallToolResult> InvokeAsync(
            RequestContext<CallToolRequestParams> request,
            CancellationToken cancellationToken = default)
        {
            string toolName = _tool.Name;
            ScriptRunResultDto model = ConfirmQuestion.Run(_questions, _logger, toolName, () =>
                OutputToolRunner.Run(_logger, toolName, () =>
                {
                    // Holds only the tool's own inputs, with case-sensitive keys, after the
                    // control arguments are taken out.
                    Dictionary<string, JsonElement> arguments = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                    bool dryRun = false;
                    bool confirm = false;
                    bool commit = false;
                    string commitMessage = null;
                    // A request without params or arguments is treated as an empty argument set.
                    foreach (KeyValuePair<string, JsonElement> pair in request.Params?.Arguments ?? new Dictionary<string, JsonElement>())
                    {
                        switch (pair.Key)
                        {
                            // dryRun is a control argument for every saved tool.
                            case "dryRun":
                                dryRun = Flag(pair.Value, pair.Key);
                                break;
                            // For a read-only tool, confirm, commit and commitMessage are not
                            // control arguments: they fall through to the default branch and reach
                            // the script as ordinary inputs.
                            case "confirm" when Writes:
                                confirm = Flag(pair.Value, pair.Key);
                                break;
                            case "commit" when Writes:
                                commit = Flag(pair.Value, pair.Key);
                                break;
                            case "commitMessage" when Writes:
                                // A string or null is accepted; any other JSON kind stops the call
                                // before Run.
                                commitMessage = pair.Value.ValueKind switch
                                {
                                    JsonValueKind.String => pair.Value.GetString(),
                                    JsonValueKind.Null => null,
                                    _ => throw new ModelEditValidationException("commitMessage must be text.")
                                };
                                break;
                            default:
                                // Anything else is the tool's own input and goes through untouched.
                                arguments[pair.Key] = pair.Value;
                                break;
                        }
                    }

                    try
                    {
                        // The captured folder, hash and project travel with every call.
                        return _service.Run(toolName, _name, _scope, arguments, dryRun, confirm, commit, commitMessage, 30, 20000, cancellationToken,
                            // The folder, hash and project this tool was offered with go along with the call.
                            (_folder, _contentHash, _project));
                    }
                    finally
                    {
                        // Runs even when Run throws, so the offered set catches up with any change
                        // a run made; it takes the registry's lock on this thread.
                        _registry.RequestRefresh();
                    }
                }), null, null);

            // The result model is serialised as compact single-line JSON in one text block.
            return new ValueTask<CallToolResult>(new CallToolResult
            {
                Content = new List<ContentBlock>
                {
                    new TextContentBlock { Text = JsonSerializer.Serialize(model, ResultOptions) }
                }
            });
        }

        /// <summary>
        /// Null counts as false; any other kind, including the string "true", is rejected.
        /// </summary>
        private static bool Flag(JsonElement value, string name)
        {
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => false,
                _ => throw new ModelEditValidationException(name + " must be true or false.")
            };
        }

        private static string BuildDescription(SavedToolEntry entry, SavedToolApproval approval)
        {
            SavedToolDefinition definition = entry.Definition;
            // The phrase follows the location: a project named X gives "project tool of model
            // 'X'"; an office tool adds " of" and its owner only when OwnerOf yields one; a
            // company tool names the current pack, or "the company pack" when there is none;
            // anything else is "user tool".
            string scope = entry.Location.IsProject
                ? "project tool of model '" + entry.Location.Project + "'"
                : entry.Location.IsOffice
                    ? "office tool" + (SavedToolStore.OwnerOf(entry).Item1 is { } owner
                        ? " of " + TeklaMcpServer.Services.Sharing.SharingIdentity.Describe(owner, definition.OwnerName)
                        : string.Empty)
                    : entry.Location.IsCompany
                        ? "company tool of " + (CompanyPack.Current?.DisplayName ?? "the company pack")
                        : "user tool";
            string note = string.Format(
                "[Saved tool '{0}', {1}, category {2}, revision {3}; ",
                entry.Name, scope, definition.Category ?? "unknown", definition.Revision)
                + (definition.Writes ? "WRITES the model: needs confirm=true and the user's scripts.allowWrites" : "read-only")
                + (approval == null ? string.Empty : $"; approved by {approval.ApprovedBy} {approval.ApprovedUtc:yyyy-MM-dd}")
                + ". dryRun=true checks the arguments and compiles it without running. "
                + "Runs as a C# script in a separate process; every other tool waits meanwhile. "
                + "obdedor_list_saved_tools name=... shows its script.]";
            string description = (definition.Description ?? string.Empty).TrimEnd();
            // A blank description leaves only the bracketed note; otherwise the note follows the
            // description after a blank line.
            return description.Length == 0 ? note : description + "\n\n" + note;
        }

        /// <summary>
        /// Starts from the schema SavedToolArguments builds from the inputs and adds the same
        /// control arguments InvokeAsync recognises: dryRun always, and confirm, commit and
        /// commitMessage only for a writing tool.
        /// </summary>
        private static JsonElement BuildSchema(SavedToolDefinition definition)
        {
            JsonElement raw = SavedToolArguments.InputSchema(definition);
            JsonObject schema = JsonNode.Parse(raw.GetRawText()).AsObject();
            // A missing "properties" entry, or one that is not an object, is replaced with an
            // empty object before the controls are added.
            JsonObject properties = schema["properties"] as JsonObject;
            if (properties == null)
            {
                properties = new JsonObject();
                schema["properties"] = properties;
            }
            properties["dryRun"] = Property("boolean", "Check the arguments and compile and review the script only; nothing runs.", false);
            if (definition.Writes)
            {
                properties["confirm"] = Property("boolean", "Required for a real run: this tool writes to the model and Tekla has no rollback.", false);
                properties["commit"] = Property("boolean", "Commit at the end (one undo step). Only after the script finished without an exception.", false);
                properties["commitMessage"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Commit message (with commit=true)."
                };
            }
            using JsonDocument document = JsonDocument.Parse(schema.ToJsonString());
            // Clone is needed because the document is disposed when the method returns, and the
            // returned element must outlive it.
            return document.RootElement.Clone();
        }

        /// <summary>
        /// Used for the boolean control arguments, each of which defaults to false.
        /// </summary>
        private static JsonObject Property(string type, string description, bool defaultValue)
        {
            return new JsonObject
            {
                ["type"] = type,
                ["description"] = description,
                ["default"] = defaultValue
            };
        }

        /// <summary>
        /// A copy of the shared tool options with indentation turned off, so results are written on
        /// one line.
        /// </summary>
        private static readonly JsonSerializerOptions ResultOptions = new JsonSerializerOptions(ToolJson.Options)
        {
            WriteIndented = false
        };
    }
}
