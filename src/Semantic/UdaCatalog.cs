using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Semantic;

/// <summary>
/// An immutable snapshot of one model's User-Defined Attribute catalog with its semantic index.
/// Replaced wholesale on reload, so a search can never mix definitions from before and after a
/// reload.
/// </summary>
public sealed class UdaCatalogView
{
    private readonly Dictionary<string, UdaDefinition> _byName;
    private readonly Func<SemanticIndex<UdaDefinition>> _buildIndex;
    private SemanticIndex<UdaDefinition>? _indexValue;
    private readonly object _indexGate = new();

    internal UdaCatalogView(
        string modelKey,
        IReadOnlyList<UdaDefinition> definitions,
        Func<SemanticIndex<UdaDefinition>> buildIndex,
        long readMs,
        bool truncated,
        IReadOnlyList<string> warnings)
    {
        ModelKey = modelKey;
        Definitions = definitions;
        ReadMs = readMs;
        Truncated = truncated;
        Warnings = warnings;
        LoadedUtc = DateTime.UtcNow;
        // Names are compared ignoring case, and the first definition with a given name wins. Find
        // therefore returns that first one, while Definitions still lists every entry.
        _byName = new Dictionary<string, UdaDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in definitions)
        {
            if (!_byName.ContainsKey(definition.Name))
            {
                _byName.Add(definition.Name, definition);
            }
        }
        _buildIndex = buildIndex;
        // Type names that differ only in case collapse to their first spelling, then are sorted
        // ordinally.
        ObjectTypes = definitions.SelectMany(d => d.ObjectTypes)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.Ordinal)
            .ToList();
    }

    public string ModelKey { get; }
    public IReadOnlyList<UdaDefinition> Definitions { get; }
    public DateTime LoadedUtc { get; }
    public long ReadMs { get; }
    public bool Truncated { get; }
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>Object types the catalog mentions.</summary>
    public IReadOnlyList<string> ObjectTypes { get; }

    /// <summary>
    /// This is the lock-free fast path. A cold view builds under `_indexGate`, so concurrent first
    /// queries embed the catalog once.
    /// </summary>
    internal SemanticIndex<UdaDefinition> Index => System.Threading.Volatile.Read(ref _indexValue) ?? BuildIndexIfNeeded();

    private SemanticIndex<UdaDefinition> BuildIndexIfNeeded()
    {
        lock (_indexGate)
        {
            // If the build throws, nothing is stored and the next access tries again.
            return _indexValue ??= _buildIndex();
        }
    }

    /// <summary>Exact name match, ignoring case; names are what templates carry.</summary>
    public UdaDefinition? Find(string name) => _byName.TryGetValue(name.Trim(), out var definition) ? definition : null;
}

/// <summary>
/// The User-Defined Attribute definition catalog of the most recently read model: names, labels,
/// value kinds and the object types each definition applies to.
///
/// The catalog holds its semantic index: rebuilt only when the catalog is re-read, embedded once
/// even if several queries wait on it, and built lazily on the first query that needs it. Indexes
/// are never shared between two models' catalogs.
/// </summary>
public sealed class UdaCatalog
{
    private readonly TextEmbedder _embedder;
    private readonly ILogger<UdaCatalog> _logger;
    private readonly object _gate = new();
    private UdaCatalogView? _current;

    public UdaCatalog(TextEmbedder embedder, ILogger<UdaCatalog> logger)
    {
        _embedder = embedder;
        _logger = logger;
    }

    /// <summary>Minimum spacing between automatic reloads for one model.</summary>
    public static readonly TimeSpan MinReloadInterval = TimeSpan.FromSeconds(5);

    /// <summary>The cached catalog for <paramref name="modelKey"/>, or null when it has not been read.</summary>
    public UdaCatalogView? Cached(string modelKey)
    {
        lock (_gate)
        {
            // Only one model's catalog is held. Asking with another key returns null rather than a
            // catalog of a different model.
            return _current is not null && string.Equals(_current.ModelKey, modelKey, StringComparison.OrdinalIgnoreCase)
                ? _current
                : null;
        }
    }

    /// <summary>
    /// Replaces <paramref name="modelKey"/>'s catalog, discarding its index. The new index is built
    /// lazily on the first query that needs it.
    /// </summary>
    public UdaCatalogView Store(string modelKey, IReadOnlyList<UdaDefinition> definitions, long readMs, bool truncated, IReadOnlyList<string> warnings)
    {
        // The factory captures this definition list and the shared embedder. Nothing is embedded
        // until Index is first read.
        var view = new UdaCatalogView(
            modelKey,
            definitions,
            () => SemanticIndex<UdaDefinition>.Build(definitions, d => d.ToEmbeddingFields(), _embedder),
            readMs,
            truncated,
            warnings);

        lock (_gate)
        {
            // Only the reference is swapped. Views already handed out stay usable with their own
            // index.
            _current = view;
        }

        _logger.LogInformation(
            "UDA catalog read: {Count} definition(s) for model '{Model}' in {ReadMs} ms{Truncated}; {Warnings} warning(s).",
            definitions.Count,
            modelKey,
            readMs,
            truncated ? " (INCOMPLETE: a read limit was reached)" : string.Empty,
            warnings.Count);
        return view;
    }

    /// <summary>
    /// Ranks definitions against a free-text query. An exact name or label match always wins,
    /// followed by the semantic ranking of the rest.
    /// </summary>
    /// <param name="objectType">Only definitions that apply to this object type (Tekla type name).</param>
    public IReadOnlyList<SemanticHit<UdaDefinition>> Search(UdaCatalogView view, string query, int limit, string? objectType = null)
    {
        var trimmed = query.Trim();
        // A null or whitespace-only object type means no filter.
        var wanted = string.IsNullOrWhiteSpace(objectType) ? null : objectType!.Trim();
        bool AppliesFilter(UdaDefinition d) => wanted is null || d.AppliesTo(wanted);
        var exact = new Dictionary<string, SemanticHit<UdaDefinition>>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in view.Definitions.Where(AppliesFilter))
        {
            if (string.Equals(d.Name, trimmed, StringComparison.OrdinalIgnoreCase)
                || (d.Label.Length > 0 && string.Equals(d.Label, trimmed, StringComparison.OrdinalIgnoreCase)))
            {
                // Hits are keyed by Name, so a definition matching by both name and label appears
                // once, at the top score of 1.
                exact[d.Name] = new SemanticHit<UdaDefinition>(d, 1f);
            }
        }

        // The semantic step is skipped when exact matches already fill the limit, or when the
        // catalog is empty. Skipping it means those cases never load the model or build the index.
        if (exact.Count < limit && view.Definitions.Count > 0)
        {
            // The pool oversamples because filtered and exact hits are dropped after ranking.
            // Limit 5 gives 100, limit 20 gives 200, and both are capped at the index size.
            var pool = Math.Min(view.Index.Count, Math.Max(limit * 10, 100));
            // A single-word query found literally in a definition's name lifts that hit to a fixed
            // score, which stays below an exact match handled above.
            var substringBonus = trimmed.Length >= 3 && trimmed.IndexOf(' ') < 0 ? 0.85f : 0f;
            foreach (var hit in view.Index.Search(trimmed, _embedder, pool))
            {
                if (!AppliesFilter(hit.Item) || exact.ContainsKey(hit.Item.Name))
                {
                    continue;
                }
                var score = hit.Score;
                // The bonus only raises a lower score and never lowers one.
                if (substringBonus > 0f && hit.Item.Name.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0
                    && score < substringBonus)
                {
                    score = substringBonus;
                }
                exact[hit.Item.Name] = new SemanticHit<UdaDefinition>(hit.Item, score);
            }
        }

        // Equal scores are ordered by ordinal name, so results come out in a stable order.
        return exact.Values
            .OrderByDescending(h => h.Score)
            .ThenBy(h => h.Item.Name, StringComparer.Ordinal)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Definition names similar to free text (an entered value or name), most similar first, for
    /// "did you mean" guidance. Semantic when the index is available, substring matching otherwise.
    /// </summary>
    public IReadOnlyList<string> Suggest(UdaCatalogView view, string text, int count)
    {
        // Any failure here, such as a missing model file or a disposed embedder, falls through to
        // substring matching. An empty result also falls through.
        try
        {
            var hits = Search(view, text, count);
            if (hits.Count > 0)
            {
                return hits.Select(h => h.Item.Name).ToList();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Semantic suggestions were unavailable; falling back to substring matching.");
        }

        var needle = text.Trim();
        // Matches work in both directions: the name contains the text, or the text contains the
        // name. A label containing the text also counts. Definitions keep catalog order.
        return view.Definitions
            .Where(d => d.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                || needle.IndexOf(d.Name, StringComparison.OrdinalIgnoreCase) >= 0
                || (d.Label.Length > 0 && d.Label.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0))
            .Select(d => d.Name)
            .Take(count)
            .ToList();
    }
}

/// <summary>One option of an enumerated field.</summary>
public sealed record UdaOption(string Value, string Label);
