using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Services;
 
 
namespace TeklaMcpServer.Semantic;
 
/// <summary>
/// Finds the most likely Tekla connection components for natural-language search terms. This is a
/// recall tool, not a final selector: always compare the top candidates before choosing for the job.
/// </summary>
public sealed class ComponentTypeSearchService
{
    private TextEmbedder _embedder;
    private ILogger<ComponentTypeSearchService> _logger;
    private readonly object _buildLock = new();
    private SemanticIndex<ComponentTypeEntry>? _index;
    private IReadOnlyList<ComponentTypeEntry> _entries = Array.Empty<ComponentTypeEntry>();
    private string? _builtRoot;
 
    public ComponentTypeSearchService(TextEmbedder embedder, ILogger<ComponentTypeSearchService> logger)
    {
        _embedder = embedder;
        _logger = logger;
    }
 
    /// <summary>
    /// Number of insertable definitions in the catalogue (excludes macros).
    /// Builds the index on first call — including the one-off embed — so call it lazily.
    /// </summary>
    public int CatalogSize => EnsureBuilt().Count;
 
    /// <summary>
    /// Searches the component catalogue for the best candidates.
    /// </summary>
    public IReadOnlyList<SemanticHit<ComponentTypeEntry>> Search(
        string query, int limit,
        string? insertKind = null, bool shortlistOnly = false)
    {
        // Builds or reuses the index before anything else, so _entries is filled for the
        // exact-match scan below.
        var index = EnsureBuilt();
        // The query is trimmed once here and the same text is used for both exact matching and
        // embedding.
        var text = query.Trim();
        // The definition's own number/code/name always outranks anything the semantic search could score.
        IEnumerable<ComponentTypeEntry> Scoped()
        {
            foreach (var e in _entries)
            {
                if (!string.IsNullOrWhiteSpace(insertKind)
                    && !string.Equals(e.Definition.InsertKind, insertKind.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                if (shortlistOnly && e.Guide == null)
                    continue;
                yield return e;
            }
        }
 
        var exact = Scoped().Where(e => IsExactMatch(e, text))
            .Select(e => new SemanticHit<ComponentTypeEntry>(e, 1f)).ToList();
        // When exact matches alone fill the limit, embedding the query is skipped entirely.
        if (exact.Count >= limit)
            return exact.GetRange(0, limit);
 
        // Over-fetches because filtering and reranking happen after the index search; limit 5 asks
        // for 100 candidates, limit 20 asks for 200, capped at the catalogue size.
        int candidates = Math.Min(index.Count, Math.Max(limit * 10, 100));
        var semantic = index.Search(text, _embedder, candidates)
            .Where(h =>
            {
                if (!string.IsNullOrWhiteSpace(insertKind)
                    && !string.Equals(h.Item.Definition.InsertKind, insertKind.Trim(), StringComparison.OrdinalIgnoreCase))
                    return false;
                if (shortlistOnly && h.Item.Guide == null)
                    return false;
                // Drops semantic hits already reported as exact, so no definition appears twice in
                // the result.
                return !exact.Any(x => Same(x.Item, h.Item));
            })
            .Select(h => new SemanticHit<ComponentTypeEntry>(
                h.Item,
                ComponentSearchRerank.Rerank(h.Score, text, h.Item.Definition.Name, h.Item.Definition.Key, h.Item.Guide?.Joint)))
            .OrderByDescending(h => h.Score)
            .ToList();
        // Exact hits keep score 1 and always come first; reranked semantic hits only fill the
        // remaining places.
        return exact.Concat(semantic).Take(limit).ToList();
    }
 
    /// <summary>
    /// The written guidance for a component, looked up by its number and key.
    /// </summary>
    public ConnectionGuideEntry? GuideFor(int number, string key) => ConnectionGuide.For(number, key);
 
    /// <summary>Every insertable definition in the catalogue.</summary>
    public IReadOnlyList<ComponentTypeEntry> Entries
    {
        get { EnsureBuilt(); return _entries; }
    }
 
    /// <summary>
    /// Two entries are the same definition when both the number and the code agree.
    /// </summary>
    private static bool Same(ComponentTypeEntry a, ComponentTypeEntry b)
        => a.Definition.Number == b.Definition.Number
        && string.Equals(a.Definition.Key, b.Definition.Key, StringComparison.OrdinalIgnoreCase);
 
    /// <summary>
    /// Whether a component's own identity is what was asked for: the plugin number, the code, or
    /// the name exactly as Tekla spells it.
    /// </summary>
    private static bool IsExactMatch(ComponentTypeEntry entry, string query)
    {
        // A numeric query matches by plugin number; "0012" parses to 12 and matches number 12.
        if (int.TryParse(query, out int number) && entry.Definition.Number == number)
            return true;
        return string.Equals(entry.Definition.Name, query, StringComparison.OrdinalIgnoreCase)
            || string.Equals(entry.Definition.Key, query, StringComparison.OrdinalIgnoreCase);
    }
 
    private SemanticIndex<ComponentTypeEntry> EnsureBuilt()
    {
        // An unresolved bin path becomes an empty root, which the build step refuses below.
        var root = ComponentDialogCatalog.RootFromBinPath(TeklaRuntimeDiagnostics.TeklaBinPath) ?? "";
 
        // Fast path guarded by the root it was built from: switching Tekla versions without
        // restarting must rebuild, not keep serving the first root's index forever.
        var existing = Volatile.Read(ref _index);
        // The index and the root are read separately, so a concurrent rebuild may be seen half
        // done; the locked check below settles it.
        if (existing != null && string.Equals(_builtRoot, root, StringComparison.OrdinalIgnoreCase))
            return existing;
        // Waits for warmup only on the slow path, before taking the build lock.
        Warmup.CallerWaits();
 
        // One build at a time.
        lock (_buildLock)
        {
            // Another thread may have finished the same build while this one waited for the lock.
            var built = _index;
            if (built != null && string.Equals(_builtRoot, root, StringComparison.OrdinalIgnoreCase))
                return built;
 
            // An unknown or missing root cannot be read, so refuse instead of building from it.
            if (root.Length == 0 || !Directory.Exists(root))
                throw new ArgumentException(
                    "The Tekla installation folder is unknown, so the component catalog cannot be read. " +
                    "Set teklaBinPath in config.json (or TEKLA_MCP_TEKLA_BIN_PATH) to the Tekla Structures 'bin' folder on this machine.");
 
            // Macros are left out: only insertable definitions are indexed.
            var sw = Stopwatch.StartNew();
            // The insert-kind comparison here is case-sensitive, unlike the filter in Search.
            var entries = ComponentDialogCatalog.Definitions(root)
                .Where(d => d.InsertKind != "macro")
                .Select(d => new ComponentTypeEntry(d, ConnectionGuide.For(d.Number, d.Key)))
                .ToList();
            // The parse time is taken before embedding so the log can report the two phases
            // separately.
            var parsedMs = sw.ElapsedMilliseconds;
            var index = SemanticIndex<ComponentTypeEntry>.Build(entries, e => e.ToEmbeddingFields(), _embedder);
            sw.Stop();
 
            _logger.LogInformation(
                "Component type index built: {Count} insertable definition(s) ({Shortlisted} with a written note) from {Root} in {ParsedMs} ms, embedded in {EmbedMs} ms.",
                entries.Count, entries.Count(e => e.Guide != null), root, parsedMs, sw.ElapsedMilliseconds - parsedMs);
 
            // _entries and _builtRoot are set before the index is published, so a reader that sees
            // the new index through the fast path also sees its entries.
            _entries = entries;
            _builtRoot = root;
            Volatile.Write(ref _index, index);
            return index;
        }
    }
}
