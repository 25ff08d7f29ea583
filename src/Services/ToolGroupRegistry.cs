/*
 * Keeps a registry of which server tools belong to which named groups, and adds tools to or
 * removes them from the live MCP tool collection as groups are loaded or unloaded. Initialize must
 * run first. It indexes the collection into group lists, per-tool group sets and always-on tools,
 * applies the startup groups and fixes the static or dynamic mode. In dynamic mode, Enable,
 * Disable and Reset change the enabled set, resync the affected tools and record the set per
 * client in a JSON file shared between processes through a named mutex and a temp-file replace.
 * AdoptClient fixes the client key once and may restore that client's saved groups. SetSavedTools
 * keeps a separate set of user tools that groups never touch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Public methods take _gate before touching any collection below, so the private helpers
    /// assume the lock is already held.
    /// </summary>
    public sealed class ToolGroupRegistry
    {
        /// <summary>
        /// Key used when the client name is blank or AdoptClient has not run yet, so persistence
        /// still has an entry to read and write.
        /// </summary>
        public const string UnknownClient = "(unknown)";
        public const string SavedToolsGroupLabel = "(saved tools)";
        /// <summary>
        /// Upper bound on client entries kept in the state file; WriteStateFile drops the entries
        /// with the oldest Utc until the count fits.
        /// </summary>
        private const int MaxClientEntries = 20;

        /// <summary>
        /// Saved groups older than this are neither restored nor kept when the file is rewritten.
        /// </summary>
        public static readonly TimeSpan DefaultRestoreMaxAge = TimeSpan.FromHours(12d);

        private readonly ILogger<ToolGroupRegistry> _logger;
        private readonly object _gate = new object();
        /// <summary>
        /// Group name to member tools, covering owner and extra groups, so one tool instance can
        /// sit in several lists.
        /// </summary>
        private readonly Dictionary<string, List<McpServerTool>> _byGroup = new Dictionary<string, List<McpServerTool>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tool name to its primary group from toolNameToGroup; TryGetTool reports it, and
        /// SetSavedTools uses it to refuse saved tools that clash with built-in names.
        /// </summary>
        private readonly Dictionary<string, string> _ownerOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tool name to its owner plus extra groups; a tool is advertised while any one of these is
        /// in _enabled.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _groupsOf = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Loaded groups. Initialize copies the startup list in unchecked, so this set can hold
        /// names that no tool belongs to.
        /// </summary>
        private readonly HashSet<string> _enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tools with no group mapping. SyncTool never sees them, so they stay in the collection
        /// for the whole run.
        /// </summary>
        private readonly List<McpServerTool> _alwaysOn = new List<McpServerTool>();
        /// <summary>
        /// User-approved tools by name. Initialize does not clear this, and re-adds these tools
        /// after rebuilding the group indexes.
        /// </summary>
        private readonly Dictionary<string, McpServerTool> _saved = new Dictionary<string, McpServerTool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until Initialize; every method that touches the advertised list goes through it.
        /// </summary>
        private McpServerPrimitiveCollection<McpServerTool> _collection;
        /// <summary>
        /// Reset returns _enabled to this list.
        /// </summary>
        private IReadOnlyList<string> _startupGroups = Array.Empty<string>();
        private TimeSpan _restoreMaxAge = DefaultRestoreMaxAge;
        /// <summary>
        /// Null turns persistence off; RestorePersisted and UpdateStateFile then return at once.
        /// </summary>
        private string _statePath;
        /// <summary>
        /// Set only once, by the first AdoptClient call.
        /// </summary>
        private string _clientKey;

        public ToolGroupRegistry(ILogger<ToolGroupRegistry> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Set at the end of Initialize; while false, Enable, Disable and Reset throw through
        /// RequireDynamic.
        /// </summary>
        public bool IsDynamic { get; private set; }

        /// <summary>
        /// A zero or negative maxAge turns persistence off by clearing the path. For example,
        /// maxAge 0 gives a null _statePath whatever path is passed; a positive maxAge with a null
        /// path falls back to the default location.
        /// </summary>
        public void ConfigurePersistence(TimeSpan maxAge, string path = null)
        {
            lock (_gate)
            {
                _restoreMaxAge = maxAge;
                _statePath = maxAge <= TimeSpan.Zero ? null : path ?? DefaultStatePath();
            }
        }

        private static string DefaultStatePath()
        {
            return ServerPaths.ToolGroupsState;
        }

        /// <summary>
        /// Normalizes a client name into a state-file key by trimming it and cutting it to 100
        /// characters. For example, "  Foo  " becomes "Foo", and null or whitespace becomes
        /// UnknownClient.
        /// </summary>
        public static string ClientKey(string clientName)
        {
            string key = (clientName ?? string.Empty).Trim();
            if (key.Length > 100)
            {
                key = key.Substring(0, 100);
            }
            return key.Length == 0 ? UnknownClient : key;
        }

        /// <summary>
        /// Returns an empty client map when persistence is off or no file exists. Read and parse
        /// errors propagate to the callers, which catch them.
        /// </summary>
        private StateFile ReadStateFile()
        {
            if (_statePath == null || !File.Exists(_statePath))
            {
                return new StateFile { Clients = new Dictionary<string, ClientState>(StringComparer.OrdinalIgnoreCase) };
            }
            // A file containing only JSON null deserializes to null, so an empty StateFile stands
            // in for it.
            StateFile state = JsonSerializer.Deserialize<StateFile>(File.ReadAllText(_statePath)) ?? new StateFile();
            // The deserializer builds Clients with the default ordinal comparer, so the map is
            // copied into a case-insensitive one to match ClientKey lookups.
            state.Clients = state.Clients == null
                ? new Dictionary<string, ClientState>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, ClientState>(state.Clients, StringComparer.OrdinalIgnoreCase);
            return state;
        }

        /// <summary>
        /// Serializes state-file writers on this machine session through a named mutex. The wait
        /// lasts up to three seconds. If the mutex is not obtained, cannot be created, or the wait
        /// times out, the action still runs, only without the lock.
        /// </summary>
        private static void WithStateLock(Action action)
        {
            Mutex mutex = null;
            bool owned = false;
            try
            {
                try
                {
                    mutex = new Mutex(false, "Local\\TeklaMcpServerToolGroupsState");
                    owned = mutex.WaitOne(3000);
                }
                catch (AbandonedMutexException)
                {
                    // WaitOne throws this when a previous owner exited without releasing the
                    // mutex; this thread then holds it, so it must still be released below.
                    owned = true;
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
                // Runs whether or not the mutex was obtained.
                action();
            }
            finally
            {
                if (owned)
                {
                    try
                    {
                        // Release is attempted only when ownership was recorded; the
                        // ApplicationException it raises when this thread does not hold the mutex
                        // is ignored.
                        mutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                    }
                }
                mutex?.Dispose();
            }
        }

        /// <summary>
        /// Only the first call counts; later calls return at once, even with another name.
        /// Restoring needs dynamic mode, a state path and a prior Initialize. RestorePersisted only
        /// adds to _enabled, so the tools are resynced here. No save follows the restore.
        /// </summary>
        public void AdoptClient(string clientName)
        {
            lock (_gate)
            {
                if (_clientKey != null)
                {
                    return;
                }
                _clientKey = ClientKey(clientName);
                if (!IsDynamic || _statePath == null || _collection == null)
                {
                    return;
                }
                // An empty result means nothing new was enabled, so the collection is already
                // correct and the resync is skipped.
                if (RestorePersisted().Count == 0)
                {
                    return;
                }
                // Change events are held back until the block ends, so the whole resync reaches
                // the client as one change.
                using (_collection.DeferChangedEvents())
                {
                    foreach (McpServerTool tool in _byGroup.Values.SelectMany(t => t).Distinct())
                    {
                        SyncTool(tool);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the saved groups of the current client to _enabled and returns the newly added
        /// ones. It prefers the client's own entry and falls back to the top-level Groups/SavedUtc
        /// pair only when that entry is missing or has no groups. Any failure is logged, and the
        /// startup groups stay in effect.
        /// </summary>
        private List<string> RestorePersisted()
        {
            var restored = new List<string>();
            if (_statePath == null)
            {
                return restored;
            }
            string key = _clientKey ?? UnknownClient;
            try
            {
                StateFile state = ReadStateFile();
                List<string> groups = null;
                DateTime savedUtc = default(DateTime);
                string source = "its entry";
                ClientState entry;
                if (state.Clients.TryGetValue(key, out entry) && entry.Groups != null)
                {
                    groups = entry.Groups;
                    savedUtc = entry.Utc;
                }
                else if (state.Groups != null && state.SavedUtc.HasValue)
                {
                    groups = state.Groups;
                    savedUtc = state.SavedUtc.Value;
                    source = "the old single set";
                }
                if (groups == null)
                {
                    return restored;
                }
                // The age is measured in UTC. With a 12 h limit, a set saved 13 h ago is refused.
                // A timestamp 10 minutes in the future gives an age of -10 min, which is below the
                // -5 min allowance, so that set is refused too.
                TimeSpan age = DateTime.UtcNow - savedUtc.ToUniversalTime();
                if (age > _restoreMaxAge || age < TimeSpan.FromMinutes(-5d))
                {
                    _logger.LogInformation("Saved tool groups of client {Client} in {Path} are {Age:N1} h old (limit {Limit:N1} h); not restored.",
                        key, _statePath, age.TotalHours, _restoreMaxAge.TotalHours);
                    return restored;
                }
                var unknown = new List<string>();
                foreach (string raw in groups)
                {
                    string group = raw?.Trim() ?? string.Empty;
                    // Matching against the existing keys stores the registry's own spelling of the
                    // group, not the spelling in the file.
                    string known = _byGroup.Keys.FirstOrDefault(k => string.Equals(k, group, StringComparison.OrdinalIgnoreCase));
                    if (known == null)
                    {
                        // Names of groups that no longer exist are collected for the log and do
                        // not stop the restore.
                        unknown.Add(group);
                    }
                    else if (_enabled.Add(known))
                    {
                        restored.Add(known);
                    }
                }
                _logger.LogInformation("Restored tool groups of client {Client} from {Path} ({Source}, saved {Age:N1} h ago): added {Restored}{Unknown}.",
                    key, _statePath, source, age.TotalHours,
                    restored.Count == 0 ? "(nothing new)" : string.Join(", ", restored),
                    unknown.Count == 0 ? string.Empty : "; ignored unknown: " + string.Join(", ", unknown));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not restore the saved tool groups from {Path}; starting with the configured groups.", _statePath);
            }
            return restored;
        }

        private void SavePersisted()
        {
            UpdateStateFile(false);
        }

        private void ClearPersisted()
        {
            UpdateStateFile(true);
        }

        /// <summary>
        /// Writes or removes the current client's entry. Path, key and a sorted copy of _enabled
        /// are captured before the cross-process lock. Failures are only logged, so Enable, Disable
        /// and Reset still succeed when the file cannot be written.
        /// </summary>
        private void UpdateStateFile(bool clear)
        {
            if (_statePath == null)
            {
                return;
            }
            string path = _statePath;
            string key = _clientKey ?? UnknownClient;
            List<string> groups = _enabled.OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();
            // The process id in the temp name keeps concurrent servers from writing the same temp
            // file.
            string temp = path + "." + Process.GetCurrentProcess().Id.ToString() + ".tmp";
            try
            {
                WithStateLock(() => WriteStateFile(path, temp, key, groups, clear));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not update the saved tool groups of client {Client} in {Path}; a reconnect will start from the configured groups.", key, path);
            }
            finally
            {
                // Removes any temp file that Replace or Move did not consume, including the one
                // left by a failed final attempt.
                try
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Does a read-modify-write under the mutex. A file that cannot be read or parsed is
        /// treated as empty and overwritten. Before this client's entry is changed, the entries of
        /// all clients are pruned when they have no groups or are older than the restore limit.
        /// </summary>
        private void WriteStateFile(string path, string temp, string key, List<string> groups, bool clear)
        {
            StateFile state;
            try
            {
                state = ReadStateFile();
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "The tool group state file {Path} could not be read; it is replaced.", path);
                state = new StateFile { Clients = new Dictionary<string, ClientState>(StringComparer.OrdinalIgnoreCase) };
            }
            Dictionary<string, ClientState> clients = state.Clients;
            DateTime now = DateTime.UtcNow;
            // ToList materializes the keys first, because removing entries while enumerating the
            // dictionary itself would throw.
            foreach (string stale in clients
                .Where(c => c.Value.Groups == null || now - c.Value.Utc.ToUniversalTime() > _restoreMaxAge)
                .Select(c => c.Key)
                .ToList())
            {
                clients.Remove(stale);
            }
            if (clear)
            {
                clients.Remove(key);
            }
            else
            {
                clients[key] = new ClientState { Groups = groups, Utc = now };
            }
            // With 21 entries after the update, the one with the earliest Utc is dropped, leaving
            // 20.
            while (clients.Count > MaxClientEntries)
            {
                clients.Remove(clients.OrderBy(c => c.Value.Utc).First().Key);
            }
            // A file with no clients left is deleted rather than written empty.
            if (clients.Count == 0)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only Clients is set, so the top-level Groups and SavedUtc stay null and are left
            // out; the first write therefore removes the fallback set.
            File.WriteAllText(temp, JsonSerializer.Serialize(new StateFile { Clients = clients }, new JsonSerializerOptions { WriteIndented = true }));
            // Replace swaps the file in one step when it exists, and Move is used otherwise. IO
            // and access errors are retried with sleeps of 20, 40, 60 and 80 ms; a failure on the
            // fifth attempt reaches UpdateStateFile's catch.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Replace(temp, path, null);
                    }
                    else
                    {
                        File.Move(temp, path);
                    }
                    break;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(20 * attempt);
                }
                catch (UnauthorizedAccessException) when (attempt < 5)
                {
                    Thread.Sleep(20 * attempt);
                }
            }
        }

        /// <summary>
        /// Rebuilds every index from the collection's current tools, except _saved. Tools missing
        /// from toolNameToGroup become always-on. The startup groups are enabled without checking
        /// that they exist. Each grouped tool is then added or removed to match, and the saved
        /// tools are added back. This sets neither the client key nor any restored groups;
        /// AdoptClient does that later.
        /// </summary>
        public void Initialize(McpServerPrimitiveCollection<McpServerTool> collection, IReadOnlyDictionary<string, string> toolNameToGroup, IReadOnlyList<string> enabledGroups, bool @dynamic, IReadOnlyDictionary<string, IReadOnlyList<string>> toolNameToExtraGroups = null)
        {
            lock (_gate)
            {
                _collection = collection;
                _startupGroups = enabledGroups;
                _byGroup.Clear();
                _ownerOf.Clear();
                _groupsOf.Clear();
                _alwaysOn.Clear();
                _enabled.Clear();
                foreach (McpServerTool tool in collection.ToArray())
                {
                    string name = tool.ProtocolTool.Name;
                    McpServerTool saved;
                    // Only the very same saved instance is skipped; a different tool that happens
                    // to share a saved name is classified like any other.
                    if (_saved.TryGetValue(name, out saved) && ReferenceEquals(saved, tool))
                    {
                        continue;
                    }
                    // The tool's schemas are changed in place before the tool can be advertised.
                    FixBooleanSchemas(tool.ProtocolTool);
                    string owner;
                    if (!toolNameToGroup.TryGetValue(name, out owner))
                    {
                        _alwaysOn.Add(tool);
                        continue;
                    }
                    _ownerOf[name] = owner;
                    // Owner and extra groups go into one set, so a group named twice still adds
                    // the tool to that group's list only once.
                    var memberOf = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { owner };
                    IReadOnlyList<string> extra;
                    if (toolNameToExtraGroups != null && toolNameToExtraGroups.TryGetValue(name, out extra))
                    {
                        memberOf.UnionWith(extra);
                    }
                    _groupsOf[name] = memberOf;
                    foreach (string group in memberOf)
                    {
                        List<McpServerTool> list;
                        if (!_byGroup.TryGetValue(group, out list))
                        {
                            list = new List<McpServerTool>();
                            _byGroup[group] = list;
                        }
                        list.Add(tool);
                    }
                }
                foreach (string group in enabledGroups)
                {
                    _enabled.Add(group);
                }
                // Distinct keeps a tool listed under several groups from being synced more than
                // once.
                foreach (McpServerTool tool in _byGroup.Values.SelectMany(t => t).Distinct())
                {
                    SyncTool(tool);
                }
                foreach (McpServerTool tool in _saved.Values)
                {
                    collection.TryAdd(tool);
                }
                IsDynamic = @dynamic;
                _logger.LogInformation(@dynamic
                        ? "Dynamic tool groups active: {Enabled} advertised at startup, {Available} group(s) loadable on request by obdedor_tool_groups."
                        : "Static tool groups: {Enabled} advertised, fixed for this run; all {Available} group(s) remain callable through obdedor_call_tool.",
                    _enabled.Count == 0 ? "(none)" : string.Join(", ", _enabled), _byGroup.Count);
            }
        }

        /// <summary>
        /// True when any group of the tool is enabled. For example, a tool in {A, B} with _enabled
        /// {B} is advertised. Always-on, saved and unknown names give false here.
        /// </summary>
        private bool IsAdvertised(string toolName)
        {
            HashSet<string> groups;
            return _groupsOf.TryGetValue(toolName, out groups) && groups.Overlaps(_enabled);
        }

        /// <summary>
        /// Makes the tool's presence in the collection match IsAdvertised; TryAdd avoids a
        /// duplicate entry when the tool is already present.
        /// </summary>
        private void SyncTool(McpServerTool tool)
        {
            if (IsAdvertised(tool.ProtocolTool.Name))
            {
                _collection.TryAdd(tool);
                return;
            }
            _collection.Remove(tool);
        }

        /// <summary>
        /// Rewrites the input schema, and the output schema when there is one, with
        /// ConvertBooleanSchemas, which replaces true/false subschemas with equivalent object
        /// schemas.
        /// </summary>
        private static void FixBooleanSchemas(Tool tool)
        {
            var options = new AIJsonSchemaTransformOptions { ConvertBooleanSchemas = true };
            tool.InputSchema = AIJsonUtilities.TransformSchema(tool.InputSchema, options);
            if (tool.OutputSchema.HasValue)
            {
                tool.OutputSchema = AIJsonUtilities.TransformSchema(tool.OutputSchema.Value, options);
            }
        }

        /// <summary>
        /// Looks in the grouped tools first, then always-on, then saved tools, matching names
        /// case-insensitively. The group reported for a grouped tool is its owner, not the list
        /// where it was found. For example, a tool owned by A with extra group B, while only B is
        /// enabled, returns A and advertised true.
        /// </summary>
        public bool TryGetTool(string name, out McpServerTool tool, out string group, out bool advertised)
        {
            lock (_gate)
            {
                foreach (KeyValuePair<string, List<McpServerTool>> pair in _byGroup)
                {
                    foreach (McpServerTool candidate in pair.Value)
                    {
                        if (string.Equals(candidate.ProtocolTool.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            tool = candidate;
                            string owner;
                            group = _ownerOf.TryGetValue(candidate.ProtocolTool.Name, out owner) ? owner : pair.Key;
                            advertised = IsAdvertised(candidate.ProtocolTool.Name);
                            return true;
                        }
                    }
                }
                foreach (McpServerTool candidate in _alwaysOn)
                {
                    if (string.Equals(candidate.ProtocolTool.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        tool = candidate;
                        group = "(always on)";
                        advertised = true;
                        return true;
                    }
                }
                McpServerTool saved;
                if (_saved.TryGetValue(name, out saved))
                {
                    tool = saved;
                    group = SavedToolsGroupLabel;
                    // For a saved tool, advertised comes from actual membership in the collection,
                    // which is false before Initialize.
                    advertised = _collection?.Contains(saved) ?? false;
                    return true;
                }
                tool = null;
                group = string.Empty;
                advertised = false;
                return false;
            }
        }

        /// <summary>
        /// Distinct and the sort use ordinal comparison, so two names that differ only in case both
        /// appear.
        /// </summary>
        public IReadOnlyList<string> AllToolNames()
        {
            lock (_gate)
            {
                return _byGroup.Values.SelectMany(t => t)
                    .Concat(_alwaysOn)
                    .Concat(_saved.Values)
                    .Select(t => t.ProtocolTool.Name)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(n => n, StringComparer.Ordinal)
                    .ToList();
            }
        }

        /// <summary>
        /// Always-on and saved tools count as advertised without checking the collection.
        /// </summary>
        public bool IsToolAdvertised(string toolName)
        {
            lock (_gate)
            {
                return IsAdvertised(toolName)
                    || _alwaysOn.Any(t => string.Equals(t.ProtocolTool.Name, toolName, StringComparison.OrdinalIgnoreCase))
                    || _saved.ContainsKey(toolName);
            }
        }

        public bool IsGroupLoaded(string group)
        {
            lock (_gate)
            {
                return _enabled.Contains(group);
            }
        }

        /// <summary>
        /// Makes _saved equal to the given tools, skipping any whose name belongs to a grouped or
        /// always-on tool; for duplicate names, the last one wins. The diff uses reference
        /// identity. Example: _saved {a:A1, b:B1} and input {a:A2, c:C1} remove a and b, add a and
        /// c, and return added [a, c] and removed [b].
        /// </summary>
        public (IReadOnlyList<string>, IReadOnlyList<string>) SetSavedTools(IReadOnlyCollection<McpServerTool> tools)
        {
            lock (_gate)
            {
                var wanted = new Dictionary<string, McpServerTool>(StringComparer.OrdinalIgnoreCase);
                foreach (McpServerTool tool in tools)
                {
                    string name = tool.ProtocolTool.Name;
                    if (_ownerOf.ContainsKey(name) || _alwaysOn.Any(t => string.Equals(t.ProtocolTool.Name, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        _logger.LogWarning("Saved tool {Tool} has the name of a built-in tool and was not registered.", name);
                    }
                    else
                    {
                        wanted[name] = tool;
                    }
                }
                List<KeyValuePair<string, McpServerTool>> toRemove = _saved
                    .Where(p => { McpServerTool other; return !wanted.TryGetValue(p.Key, out other) || !ReferenceEquals(other, p.Value); })
                    .ToList();
                List<KeyValuePair<string, McpServerTool>> toAdd = wanted
                    .Where(p => { McpServerTool other; return !_saved.TryGetValue(p.Key, out other) || !ReferenceEquals(other, p.Value); })
                    .ToList();
                if (toRemove.Count == 0 && toAdd.Count == 0)
                {
                    return (Array.Empty<string>(), Array.Empty<string>());
                }
                // With no collection yet, only _saved changes, and Initialize adds those tools
                // later.
                IDisposable deferred = _collection?.DeferChangedEvents();
                try
                {
                    foreach (KeyValuePair<string, McpServerTool> pair in toRemove)
                    {
                        _collection?.Remove(pair.Value);
                        _saved.Remove(pair.Key);
                    }
                    foreach (KeyValuePair<string, McpServerTool> pair in toAdd)
                    {
                        _saved[pair.Key] = pair.Value;
                        _collection?.TryAdd(pair.Value);
                    }
                }
                finally
                {
                    deferred?.Dispose();
                }
                // A replaced tool is reported only as added; the removed list holds names that are
                // now absent entirely.
                return (toAdd.Select(p => p.Key).ToList(),
                        toRemove.Where(p => !wanted.ContainsKey(p.Key)).Select(p => p.Key).ToList());
            }
        }

        public IReadOnlyList<string> SavedToolNames()
        {
            lock (_gate)
            {
                return _saved.Keys.OrderBy(n => n, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>
        /// Needs no mode check, so it also works in static mode.
        /// </summary>
        public ToolGroupStateDto Describe()
        {
            return WithState("Current tool groups.");
        }

        public ToolGroupStateDto Enable(IReadOnlyList<string> groups)
        {
            return Apply(groups, true);
        }

        public ToolGroupStateDto Disable(IReadOnlyList<string> groups)
        {
            return Apply(groups, false);
        }

        /// <summary>
        /// Each group that has tools is set to its startup state; startup names without tools stay
        /// as they are. The state-file entry of this client alone is removed, so the next
        /// AdoptClient for it restores nothing.
        /// </summary>
        public ToolGroupStateDto Reset()
        {
            lock (_gate)
            {
                RequireDynamic();
                foreach (string group in _byGroup.Keys)
                {
                    if (_startupGroups.Contains(group, StringComparer.OrdinalIgnoreCase))
                    {
                        _enabled.Add(group);
                    }
                    else
                    {
                        _enabled.Remove(group);
                    }
                }
                using (_collection.DeferChangedEvents())
                {
                    foreach (McpServerTool tool in _byGroup.Values.SelectMany(t => t).Distinct())
                    {
                        SyncTool(tool);
                    }
                }
                ClearPersisted();
                _logger.LogInformation("obdedor_tool_groups reset -> {Enabled}.", string.Join(", ", _enabled));
                return BuildState("Reset to the groups configured at startup: " + Describe(_startupGroups) + ".");
            }
        }

        /// <summary>
        /// All names are checked before anything changes, so one bad name leaves every group
        /// untouched. A null name trims to "" and is rejected as unknown, which keeps raw.Trim()
        /// below from failing. A repeated name is a no-op the second time. For example, disabling A
        /// hides a tool in {A, B} only while B is also disabled.
        /// </summary>
        private ToolGroupStateDto Apply(IReadOnlyList<string> groups, bool enable)
        {
            if (groups == null || groups.Count == 0)
            {
                throw new ArgumentException("groups must name at least one tool group; call action='list' to see them.");
            }
            lock (_gate)
            {
                RequireDynamic();
                List<string> unknown = groups.Where(g => !_byGroup.ContainsKey(g?.Trim() ?? string.Empty)).ToList();
                if (unknown.Count > 0)
                {
                    throw new ArgumentException("Unknown tool group(s): " + string.Join(", ", unknown) + ". Known groups: " + string.Join(", ", ToolGroups.Names) + ".");
                }
                var changed = new List<string>();
                using (_collection.DeferChangedEvents())
                {
                    foreach (string raw in groups)
                    {
                        string group = raw.Trim();
                        List<McpServerTool> tools = _byGroup[group];
                        bool isEnabled = _enabled.Contains(group);
                        if (enable == isEnabled)
                        {
                            continue;
                        }
                        if (enable)
                        {
                            _enabled.Add(group);
                        }
                        else
                        {
                            _enabled.Remove(group);
                        }
                        foreach (McpServerTool tool in tools)
                        {
                            SyncTool(tool);
                        }
                        changed.Add(group);
                    }
                    // The file is written only when some group really changed, and this happens
                    // while _gate is still held.
                    if (changed.Count > 0)
                    {
                        SavePersisted();
                    }
                    string verb = enable ? "Enabled" : "Disabled";
                    string message = changed.Count == 0
                        ? "No change: those group(s) were already " + (enable ? "enabled" : "disabled") + "."
                        : verb + " " + string.Join(", ", changed) + ". The tool list has changed; re-read it if your client does not refresh automatically.";
                    _logger.LogInformation("obdedor_tool_groups {Verb} {Groups} -> now {Enabled}.", verb, string.Join(", ", changed), string.Join(", ", _enabled));
                    return BuildState(message);
                }
            }
        }

        private void RequireDynamic()
        {
            if (!IsDynamic)
            {
                throw new InvalidOperationException("Tool groups are fixed for this server (static mode). Set \"tools\": { \"dynamic\": true } in config.json, or TEKLA_MCP_TOOL_DYNAMIC=true, and restart the server to switch groups from a tool call.");
            }
        }

        /// <summary>
        /// Takes the lock for callers that do not hold it yet; BuildState itself expects the lock.
        /// </summary>
        private ToolGroupStateDto WithState(string message)
        {
            lock (_gate)
            {
                return BuildState(message);
            }
        }

        /// <summary>
        /// Group entries come from the ToolGroups catalog and extra-tool lists, not from _byGroup;
        /// only the enabled flag comes from the live state. The payload length counts the
        /// characters of the advertised tools' serialized protocol JSON, and stays 0 if measuring
        /// fails.
        /// </summary>
        private ToolGroupStateDto BuildState(string message)
        {
            McpServerTool[] advertised = _collection?.ToArray() ?? Array.Empty<McpServerTool>();
            int payloadLength = 0;
            try
            {
                payloadLength = JsonSerializer.Serialize(advertised.Select(t => t.ProtocolTool)).Length;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not measure the advertised tool payload.");
            }
            Dictionary<string, List<string>> catalogByGroup = ToolGroups.Catalog()
                .GroupBy(entry => entry.Group, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal).ToList(),
                    StringComparer.OrdinalIgnoreCase);
            List<ToolGroupInfoDto> infos = ToolGroups.Names.Select(name =>
            {
                List<string> catalogTools;
                List<string> own = catalogByGroup.TryGetValue(name, out catalogTools) ? catalogTools : new List<string>();
                IReadOnlyList<string> extra = ToolGroups.ExtraToolsOf(name);
                List<string> all = extra.Count == 0
                    ? own
                    : own.Concat(extra).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
                return new ToolGroupInfoDto(name, ToolGroups.SummaryOf(name), all.Count, all, _enabled.Contains(name), false, extra.Count == 0 ? null : extra);
            }).ToList();
            if (_alwaysOn.Count > 0)
            {
                infos.Add(new ToolGroupInfoDto("(always on)", "belong to no group and can never be unloaded", _alwaysOn.Count, NamesOf(_alwaysOn), true, true, null));
            }
            if (_saved.Count > 0)
            {
                infos.Add(new ToolGroupInfoDto(SavedToolsGroupLabel, "one tool per saved tool the user approved (project_/user_/office_ names); added and removed as tools are approved, changed or deleted, never by obdedor_tool_groups", _saved.Count, NamesOf(_saved.Values), true, true, null));
            }
            // Enabled groups are ordered by their position in ToolGroups.Names; names not found
            // there get index -1 and sort first.
            return new ToolGroupStateDto(
                IsDynamic ? "dynamic" : "static",
                _enabled.OrderBy(g => ToolGroups.Names.ToList().IndexOf(g)).ToList(),
                infos,
                advertised.Length,
                payloadLength,
                message);
        }

        private static string Describe(IReadOnlyList<string> groups)
        {
            return groups.Count == 0 ? "(none)" : string.Join(", ", groups);
        }

        private static IReadOnlyList<string> NamesOf(IEnumerable<McpServerTool> tools)
        {
            return tools.Select(t => t.ProtocolTool.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Per-client entry in the state file: the enabled groups and the UTC time they were
        /// written.
        /// </summary>
        internal sealed class ClientState {
            [JsonPropertyName("groups")] public List<string> Groups { get; set; }
            [JsonPropertyName("utc")] public DateTime Utc { get; set; }
        }
        /// <summary>
        /// Clients holds the per-client entries. SavedUtc and Groups are read only as
        /// RestorePersisted's fallback, and they are left out when null, so they never appear in a
        /// file this class writes.
        /// </summary>
        internal sealed class StateFile {
            [JsonPropertyName("clients")] public Dictionary<string, ClientState> Clients { get; set; }
            [JsonPropertyName("SavedUtc"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTime? SavedUtc { get; set; }
            [JsonPropertyName("Groups"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string> Groups { get; set; }
        }
    }
}
