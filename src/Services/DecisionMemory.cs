using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using TeklaMcpServer.Memory;

namespace TeklaMcpServer.Services;

/// <summary>
/// Answers the user gave to a question the server asked, remembered across calls and sessions inside
/// the model's memory folder as decisions.json.
///
/// A later situation is looked up by its decision kind and its normalized key - what makes it the same
/// question - so an answer given to one situation is only reused for that same situation.
/// </summary>
public static class DecisionMemory
{
    /// <summary>The file's name inside the model's memory folder.</summary>
    public const string FileName = "decisions.json";

    /// <summary>The format version this server writes. Any other format is refused rather than rewritten.</summary>
    public const int CurrentFormat = 1;

    /// <summary>records a project accumulates before the least recently remembered are dropped.</summary>
    public const int MaxPerProject = 500;

    /// <summary>the longest key a decision may name (the normalized form is stored, not the raw question).</summary>
    public const int MaxKeyChars = 300;

    /// <summary>the longest answer a client may remember.</summary>
    public const int MaxAnswerChars = 600;

    /// <summary>the longest question text kept with a record (display only, truncated).</summary>
    public const int MaxQuestionChars = 1000;

    /// <summary>Where an answer came from: a question the server asked.</summary>
    public const string SourceAsked = "asked";

    /// <summary>Where an answer came from: the client's own choice.</summary>
    public const string SourceClient = "client";

    /// <summary>Points memory at a throwaway model in tests.</summary>
    public const string TestModelVariable = "TEKLA_MCP_TEST_DECISION_MODEL";

    /// <summary>Turns remembering off outright: no file is read or written and nothing is recorded.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>Finds the opened model, injectable so tests run without a model.</summary>
    internal static Func<(string name, string folder)?> CurrentProject { get; set; } = DefaultProject;

    private static readonly JsonSerializerOptions Json = MemoryStore.Json;

    /// <summary>Memory's own knowledge of the open model, else the test variable.</summary>
    private static (string name, string folder)? DefaultProject()
    {
        if (OpenModelMemory.Known() is var known && known.HasValue) return (known.Value.ModelName, known.Value.ModelPath);
        var test = EnvVars.Get(TestModelVariable);
        // A test model has no folder, so the memory path is built from its name alone.
        return string.IsNullOrWhiteSpace(test) ? null : (test.Trim(), string.Empty);
    }

    /// <summary>Exposed for tests: the decisions file of a known model.</summary>
    public static string FileFor(string modelName, string modelFolder) =>
        Path.Combine(MemoryPaths.ProjectFolder(modelName, modelFolder), FileName);

    /// <summary>The open model's decisions file, or null when there is none (no model, memory off).</summary>
    public static string? CurrentFile(out string? modelName)
    {
        modelName = null;
        // With remembering off, no file path is produced, so lookups see no saved answers.
        if (!Enabled) return null;
        var known = CurrentProject();
        if (known == null) return null;
        modelName = known.Value.name;
        return FileFor(known.Value.name, known.Value.folder);
    }

    /// <summary>The canonical form of a question recorded or looked up: single-spaced, capped.</summary>
    public static string NormalizeKey(string? key)
    {
        // Any run of spaces, tabs or line breaks becomes one space, and the ends are trimmed.
        // Example: "  a\t\nb " becomes "a b".
        var text = string.Join(" ", (key ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        // The cut applies after collapsing, so two questions that differ only beyond character 300
        // share one key.
        return text.Length <= MaxKeyChars ? text : text.Substring(0, MaxKeyChars);
    }

    /// <summary>
    /// Reads a decisions file without creating or repairing it, newest first. Records of unknown kind,
    /// without a key or whose id is not well-formed are left out of the list. A file whose format is not
    /// CurrentFormat, or that cannot be read, gives an empty list with an error message.
    /// </summary>
    public static List<DecisionRecord> Load(string path, out string? error)
    {
        error = null;
        if (!File.Exists(path)) return new List<DecisionRecord>();
        try
        {
            var file = JsonSerializer.Deserialize<DecisionFile>(MemoryStore.ReadShared(path), Json);
            if (file == null) { error = "is empty"; return new List<DecisionRecord>(); }
            // Both older and newer formats are refused, so only exactly CurrentFormat is ever read
            // or rewritten.
            if (file.FormatVersion > CurrentFormat || file.FormatVersion < CurrentFormat)
            {
                error = $"has formatVersion {file.FormatVersion}, which this server does not know (it writes {CurrentFormat}); it was left untouched";
                return new List<DecisionRecord>();
            }
            return (file.Decisions ?? new List<DecisionRecord>())
                .Where(d => d != null && DecisionKinds.IsRememberable(d.Kind) && d.Key.Length > 0 && MemoryValidation.IsWellFormedId(d.Id))
                .OrderByDescending(d => d.DateUtc)
                .ToList();
        }
        catch (Exception ex)
        {
            error = $"is not a valid decisions file ({ex.Message}); it was left untouched";
            return new List<DecisionRecord>();
        }
    }

    /// <summary>The saved answer for a decision kind and question, null when none was recorded.</summary>
    public static DecisionRecord? Find(string path, string kind, string key)
    {
        var wanted = NormalizeKey(key);
        // Load sorts newest first, so if duplicates exist the newest answer wins.
        return Load(path, out _).FirstOrDefault(d => d.Kind == kind && string.Equals(d.Key, wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Records the answer given for a decision, replacing what was saved for the same kind and question
    /// (one dated answer per situation) and resetting its use count. answerText is the readable option
    /// label; it is stored only when it differs from the trimmed answer. Beyond MaxPerProject records the
    /// least recently used others are dropped.
    /// </summary>
    public static DecisionRecord Remember(string path, string kind, string key, string answer, string? answerText,
                                          string question, string source, string tool)
    {
        if (!DecisionKinds.IsRememberable(kind))
            throw new ArgumentException($"'{kind}' is not a decision that can be remembered: only {string.Join(", ", DecisionKinds.All)}. A confirm gate (delete, numbering, a build...) asks every time.");
        var k = NormalizeKey(key);
        if (k.Length == 0) throw new ArgumentException("A decision needs a key: what makes a later situation the same question.");
        var a = (answer ?? string.Empty).Trim();
        if (a.Length == 0 || a.Length > MaxAnswerChars) throw new ArgumentException($"A decision's answer is 1-{MaxAnswerChars} characters.");
        var q = (question ?? string.Empty).Trim();
        // The cut keeps the total at MaxQuestionChars: 997 characters plus "..." makes 1000.
        if (q.Length > MaxQuestionChars) q = q.Substring(0, MaxQuestionChars - 3) + "...";
        var text = answerText?.Trim();
        return Modify(path, list =>
        {
            var now = DateTime.UtcNow;
            var existing = list.FirstOrDefault(d => d.Kind == kind && string.Equals(d.Key, k, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                // A key is matched without regard to case, so "Beam A" and "beam a" share one
                // record, stored with the casing of its first save.
                existing = new DecisionRecord { Id = NewId(list), Kind = kind, Key = k };
                list.Add(existing);
            }
            existing.Answer = a;
            // AnswerText is stored only when it adds something. Example: answer "yes" with text
            // "yes" stores null, and display falls back to Answer.
            existing.AnswerText = string.IsNullOrEmpty(text) || string.Equals(text, a, StringComparison.Ordinal) ? null : text;
            existing.Question = q;
            existing.DateUtc = now;
            existing.Source = source;
            existing.Tool = tool;
            // A replaced answer starts its usage statistics afresh, so its eviction rank follows
            // the new answer date.
            existing.Uses = 0;
            existing.LastUsedUtc = null;
            while (list.Count > MaxPerProject) list.Remove(list.Where(d => d != existing).OrderBy(d => d.LastUsedUtc ?? d.DateUtc).First());
            return existing.Clone();
        });
    }

    /// <summary>
    /// Counts uses against the given decisions. This is best-effort: a failed or locked write loses a
    /// count, never an answer.
    /// </summary>
    public static void NoteUsed(string path, IEnumerable<string> ids)
    {
        var wanted = new HashSet<string>(ids, StringComparer.Ordinal);
        // Counting never creates the file. With no ids or no file, nothing is done.
        if (wanted.Count == 0 || !File.Exists(path)) return;
        try
        {
            Modify(path, list =>
            {
                var now = DateTime.UtcNow;
                foreach (var d in list.Where(d => wanted.Contains(d.Id))) { d.Uses++; d.LastUsedUtc = now; }
                return 0;
            });
        }
        catch (Exception) { /* a lost count is the trade-off for never failing a call a decision already changed */ }
    }

    /// <summary>
    /// Forgets decisions by id (obdedor_memory action=forgetDecision); the next call asks again. Ids are
    /// trimmed, lower-cased and de-duplicated; notFound lists those that matched nothing.
    /// </summary>
    public static List<string> Forget(string path, IEnumerable<string?> ids, out List<string> notFound)
    {
        // Ids are lower-cased because the comparison below is ordinal.
        var wanted = ids.Select(i => (i ?? string.Empty).Trim().ToLowerInvariant()).Where(i => i.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // With no file, every requested id is reported as not found.
        if (!File.Exists(path) || wanted.Count == 0) { notFound = wanted; return new List<string>(); }
        var removed = Modify(path, list =>
        {
            var gone = list.Where(d => wanted.Contains(d.Id)).Select(d => d.Id).ToList();
            list.RemoveAll(d => wanted.Contains(d.Id));
            return gone;
        });
        // removed only holds ids that matched, so notFound is exactly the rest.
        notFound = wanted.Except(removed, StringComparer.Ordinal).ToList();
        return removed;
    }

    /// <summary>One decision used by a call: what it recalled and how to forget it.</summary>
    public static string UsedText(DecisionRecord d) =>
        $"using your answer of {d.Date} ('{Short(d.AnswerText ?? d.Answer)}'); obdedor_memory action=forgetDecision ids=['{d.Id}'] to ask again";

    /// <summary>The line for several remembered answers, grouped by answer.</summary>
    public static string UsedText(IReadOnlyCollection<DecisionRecord> used)
    {
        // The same record can appear more than once, so it is deduplicated by id before counting
        // situations.
        var distinct = used.GroupBy(d => d.Id, StringComparer.Ordinal).Select(g => g.First()).ToList();
        if (distinct.Count == 1) return UsedText(distinct[0]);
        var groups = distinct.GroupBy(d => d.AnswerText ?? d.Answer, StringComparer.Ordinal)
            .Select(g => string.Format("'{0}' ({1} situation(s), {2})", Short(g.Key), g.Count(),
                g.Max(d => d.DateUtc).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        // At most three ids are listed. Example: five records list three, then ", ...".
        var ids = distinct.Take(3).Select(d => $"'{d.Id}'").ToList();
        return $"using your answers {string.Join(", ", groups)}; obdedor_memory action=forgetDecision ids=[{string.Join(", ", ids)}{(distinct.Count > 3 ? ", ...]" : "]")} to ask again (action=decisions lists them)";
    }

    /// <summary>
    /// Similarly, 77 characters plus "..." keeps shown answers at 80.
    /// </summary>
    private static string Short(string text) => text.Length <= 80 ? text : text.Substring(0, 77) + "...";

    /// <summary>Load, change, save under the memory store's exclusive lock.</summary>
    private static T Modify<T>(string path, Func<List<DecisionRecord>, T> change) => MemoryStore.Exclusive(() =>
    {
        var list = Load(path, out var error);
        // An unreadable file or one with a foreign format is never overwritten. The whole change
        // is abandoned before anything is written.
        if (error != null) throw new MemoryFileException($"The decisions file {path} {error}. Nothing was written; fix or delete the file.");
        var result = change(list);
        // The whole file is rewritten at CurrentFormat from the filtered list. Records that Load
        // left out (unknown kind, empty key, malformed id) are therefore gone after any save.
        MemoryStore.WriteAtomically(path, JsonSerializer.Serialize(new DecisionFile { FormatVersion = CurrentFormat, Decisions = list }, Json));
        return result;
    });

    /// <summary>A fresh opaque id unique within this file.</summary>
    private static string NewId(IEnumerable<DecisionRecord> existing)
    {
        var taken = new HashSet<string>(existing.Select(d => d.Id), StringComparer.Ordinal);
        string id;
        // Uniqueness is checked here against this file's ids, since the store's generator is given
        // no existing entries.
        do id = MemoryStore.NewId(Array.Empty<MemoryEntry>()); while (taken.Contains(id));
        return id;
    }

    private sealed class DecisionFile { public int FormatVersion { get; set; } = CurrentFormat; public List<DecisionRecord>? Decisions { get; set; } }
}

/// <summary>A question the server asked, gathered while a call ran so the client can show the options it offered.</summary>
/// <param name="Key">The remembered-answer key (a normalized question).</param>
/// <param name="Label">The client-facing option label; may be multi-line.</param>
/// <param name="Count">In-call occurrences with this key: their answer also applies to the rest of the call.</param>
/// <param name="Options">What the client must answer with, in order; null for a free-text answer.</param>
public sealed record PendingDecision(string Key, string Label, int Count, IReadOnlyList<string>? Options = null);

/// <summary>
/// One tool call's remembered answers, flowing with the async context. Lookups read the decisions file
/// once per scope, and the client's own answer settles every occurrence of the same key in the call.
/// </summary>
public sealed class DecisionScope
{
    private readonly object _sync = new object();

    private static readonly AsyncLocal<Node?> CurrentScope = new AsyncLocal<Node?>();

    private readonly Dictionary<string, PendingDecision> _pending = new Dictionary<string, PendingDecision>(StringComparer.OrdinalIgnoreCase);

    /// <summary>kind + key to the answer this call has already settled.</summary>
    private readonly Dictionary<string, string> _inCall;

    private List<DecisionRecord>? _loaded;
    private string? _file;

    private bool _fileRead;

    /// <summary>The saved decisions whose answer a gate of this call used, by id.</summary>
    private readonly Dictionary<string, DecisionRecord> _used = new Dictionary<string, DecisionRecord>(StringComparer.Ordinal);

    public DecisionScope(string kind, Dictionary<string, string>? inCall = null, IReadOnlyList<DecisionRecord>? remembered = null)
    {
        Kind = kind;
        // A supplied dictionary is used by reference, not copied, so settled answers flow back to
        // whoever passed it.
        _inCall = inCall ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (remembered != null)
        {
            _loaded = remembered.ToList();
            // With a preloaded list, the file is never located, so _file stays null and NoteUses
            // counts nothing for this scope.
            _fileRead = true;
        }
    }

    public string Kind { get; }
    public string? Forced { get; private set; }

    /// <summary>The innermost scope of a kind on the ambient chain.</summary>
    public static DecisionScope? For(string kind)
    {
        for (var node = CurrentScope.Value; node != null; node = node.Next)
            if (node.Scope.Kind == kind) return node.Scope;
        return null;
    }

    /// <summary>The scope a tool's own call runs under: answers shared across the call, the open model's file.</summary>
    public static DecisionScope ForCall(string kind)
    {
        var context = ToolCallContext.Current;
        // Every scope created during the same tool call shares one dictionary, so an answer
        // settled under one scope applies to the others of that call. Without a call context, each
        // scope gets its own.
        var inCall = context == null ? null : PerCall.GetValue(context, _ => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        return new DecisionScope(kind, inCall);
    }

    /// <summary>A scope whose answer is given outright, never consulting the decision store.</summary>
    public static DecisionScope ForCall(string kind, string? forced)
    {
        var scope = ForCall(kind);
        // A blank forced answer counts as none, and the scope falls back to normal resolution.
        scope.Forced = string.IsNullOrWhiteSpace(forced) ? null : forced.Trim();
        return scope;
    }

    /// <summary>Binds a scope to the ambient async context. Dispose once to restore the previous one.</summary>
    public static IDisposable Use(DecisionScope scope)
    {
        var previous = CurrentScope.Value;
        // Scopes form a chain that For walks from innermost outwards. The value set here is
        // visible to async work started after it, not to the caller's context.
        CurrentScope.Value = new Node(scope, previous);
        return new Restore(previous);
    }

    /// <summary>
    /// The answer to reuse for a gate, in resolution order: the forced answer, the client's own answer for
    /// this key in this call, a remembered answer of this kind from this project (newest first), else null
    /// (ask now). remembered is set for a remembered answer.
    /// </summary>
    public string? Answer(string? key, out DecisionRecord? remembered)
    {
        remembered = null;
        // A forced answer skips the key, the call's answers and the store alike, and it is never
        // recorded as used.
        if (Forced is { } forced) return forced;
        var k = DecisionMemory.NormalizeKey(key);
        lock (_sync)
        {
            // The unit separator joins kind and key so that different kind/key pairs cannot
            // produce the same dictionary key. Answered builds the same composite.
            lock (_inCall) { if (_inCall.TryGetValue(Kind + "\u001F" + k, out var answered)) return answered; }
            if (!_fileRead)
            {
                // This is set before reading, so a failed read is not retried. The scope then
                // answers from an empty list for the rest of its life.
                _fileRead = true;
                // The file is read at most once per scope. Later answers written by other callers
                // are not seen until a new scope is made.
                try { _file = DecisionMemory.CurrentFile(out _); _loaded = _file == null ? new List<DecisionRecord>() : DecisionMemory.Load(_file, out _); }
                catch (Exception) { _loaded = new List<DecisionRecord>(); }  // a decisions read failure must never take the gate down
            }
            remembered = _loaded?.FirstOrDefault(d => d.Kind == Kind && string.Equals(d.Key, k, StringComparison.OrdinalIgnoreCase));
            // _used is keyed by id, so a record reused by many gates in one call counts as one
            // use.
            if (remembered != null) { _used[remembered.Id] = remembered; return remembered.Answer; }
            return null;
        }
    }

    /// <summary>Records an ask the client's follow-up could settle; a repeat of the same key counts its occurrences.</summary>
    public void AddPending(string key, string label, int count = 1, IReadOnlyList<string>? options = null)
    {
        var k = DecisionMemory.NormalizeKey(key);
        // A repeated key keeps the first ask's label and options and only adds to the count.
        lock (_sync) _pending[k] = _pending.TryGetValue(k, out var existing) ? existing with { Count = existing.Count + count } : new PendingDecision(k, label, count, options);
    }

    /// <summary>Asks this call produced.</summary>
    public IReadOnlyList<PendingDecision> Pending { get { lock (_sync) return _pending.Values.ToList(); } }

    /// <summary>Saved answers a gate of this call used.</summary>
    public IReadOnlyList<DecisionRecord> Used { get { lock (_sync) return _used.Values.ToList(); } }

    /// <summary>
    /// The client answered: the answer applies to these keys for the rest of the call and their asks
    /// stop being pending.
    /// </summary>
    public void Answered(IEnumerable<string> keys, string answer)
    {
        lock (_sync)
            foreach (var key in keys)
            {
                var k = DecisionMemory.NormalizeKey(key);
                lock (_inCall) _inCall[Kind + "\u001F" + k] = answer;
                // Pending asks are keyed by normalized key alone, because a scope holds one kind.
                _pending.Remove(k);
            }
    }

    /// <summary>
    /// Clears the call's pending asks and used answers; answers settled earlier in the call stay.
    /// </summary>
    public void Reset()
    {
        // _inCall is deliberately untouched, so answers the client gave earlier in the call still
        // apply after a reset.
        lock (_sync) { _pending.Clear(); _used.Clear(); }
    }

    /// <summary>Counts the call's remembered-answer uses (best-effort; a memory failure drops a statistic, never a result).</summary>
    public void NoteUses()
    {
        string? file;
        List<string> ids;
        // The file and ids are copied under the lock and written outside it, so the file lock is
        // never taken while _sync is held.
        lock (_sync) { file = _file; ids = _used.Keys.ToList(); }
        if (file != null && ids.Count > 0) DecisionMemory.NoteUsed(file, ids);
    }

    /// <summary>One link of the ambient scope chain.</summary>
    private sealed record Node(DecisionScope Scope, Node? Next);

    private sealed class Restore : IDisposable
    {
        private Node? _previous;

        public Restore(Node? previous) => _previous = previous;

        /// <summary>Restores the previous node.</summary>
        public void Dispose() => CurrentScope.Value = _previous;
    }

    /// <summary>Each tool call's settled answers, released with the call context.</summary>
    private static readonly ConditionalWeakTable<ToolCallContext, Dictionary<string, string>> PerCall = new ConditionalWeakTable<ToolCallContext, Dictionary<string, string>>();
}
