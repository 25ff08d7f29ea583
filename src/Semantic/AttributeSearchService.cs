namespace TeklaMcpServer.Semantic;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using System.Diagnostics;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Services;

/// <summary>
/// Builds the attribute index lazily, on the first search, rather than at start-up.
/// </summary>
public sealed class AttributeSearchService
{
    private readonly AttributeCatalog _reader;
    private readonly SemanticConfigSnapshot _config;
    private readonly TextEmbedder _embedder;
    private readonly ILogger<AttributeSearchService> _logger;
    private readonly object _buildLock = new();
    private SemanticIndex<TeklaAttribute>? _index;
    private AttributeCatalogResult? _catalog;

    public AttributeSearchService(
        AttributeCatalog catalog,
        SemanticConfigSnapshot config,
        TextEmbedder embedder,
        ILogger<AttributeSearchService> logger)
    {
        _reader = catalog;
        _config = config;
        _embedder = embedder;
        _logger = logger;
    }

    /// <summary>The catalogue the index was built from, with its per-attribute source files.</summary>
    public AttributeCatalogResult Catalog => EnsureBuilt().Catalog;

    /// <summary>
    /// Attributes ranked by relevance. Passing <paramref name="objectType" /> keeps only
    /// attributes applicable to that object type.
    /// </summary>
    public IReadOnlyList<SemanticHit<TeklaAttribute>> Search(string query, int limit, string? objectType = null)
    {
        var (index, _) = EnsureBuilt();

        if (string.IsNullOrWhiteSpace(objectType))
        {
            return index.Search(query, _embedder, limit);
        }

        var wanted = objectType.Trim();

        // The filter is applied after ranking, so the index is searched for more hits than
        // the caller asked for; otherwise a limit of five can come back with nothing left
        // once the other object types are removed.
        var pool = Math.Min(index.Count, Math.Max(limit * 10, 100));
        var ranked = index.Search(query, _embedder, pool);

        // Two tiers, exact object type first. An attribute with no object type recorded
        // applies to everything, so it is kept, ranked below the exact matches.
        var exact = new List<SemanticHit<TeklaAttribute>>(limit);
        var universal = new List<SemanticHit<TeklaAttribute>>();
        foreach (var hit in ranked)
        {
            // Object types match ignoring case, and the wanted type has been trimmed, so " beam "
            // matches "BEAM".
            if (hit.Item.ObjectTypes.Contains(wanted, StringComparer.OrdinalIgnoreCase))
            {
                exact.Add(hit);
            }
            else if (hit.Item.ObjectTypes.Count == 0)
            {
                universal.Add(hit);
            }
        }

        // Exact matches always come first, even when a universal hit scored higher.
        return exact.Concat(universal).Take(limit).ToList();
    }

    /// <summary>
    /// Every object type the loaded catalogue knows. Taken from the catalogue rather than a
    /// hard-coded list, so a caller-supplied attribute file's object types are included too.
    /// </summary>
    public IReadOnlyList<string> ObjectTypes => EnsureBuilt().Catalog.ObjectTypes;

    private (SemanticIndex<TeklaAttribute> Index, AttributeCatalogResult Catalog) EnsureBuilt()
    {
        // Read with Volatile so that a non-null index guarantees the catalog written before it is
        // visible too.
        var index = Volatile.Read(ref _index);
        var catalog = _catalog;

        // Both are published together and never reset, so seeing both non-null is the whole check.
        if (index is not null && catalog is not null)
        {
            return (index, catalog);
        }

        // Only reached before the first build completes; once both fields are set the fast path
        // above returns without waiting.
        TeklaMcpServer.Services.Warmup.CallerWaits();

        lock (_buildLock)
        {
            // Re-checked under the lock: another caller may have finished the build while this one
            // waited, and building twice would embed everything again.
            if (_index is not null && _catalog is not null)
            {
                return (_index, _catalog);
            }

            // With no Tekla bin path known, an empty path is passed and the catalogue is built
            // from whatever else the reader can find.
            var built = _reader.Build(TeklaRuntimeDiagnostics.TeklaBinPath ?? string.Empty, _config.AttributeFiles);
            var watch = Stopwatch.StartNew();
            var idx = SemanticIndex<TeklaAttribute>.Build(
                built.Attributes,
                static item => item.ToEmbeddingFields(),
                _embedder);
            watch.Stop();
            _logger.LogInformation(
                "Attribute index built: {Count} attribute(s) embedded in {ElapsedMs} ms ({PerItem:F2} ms each).",
                idx.Count,
                watch.ElapsedMilliseconds,
                idx.Count == 0 ? 0 : (double)watch.ElapsedMilliseconds / idx.Count);

            _catalog = built;

            // Published last: a caller that takes this index also sees the catalog it was built from.
            Volatile.Write(ref _index, idx);
            return (idx, built);
        }
    }
}
