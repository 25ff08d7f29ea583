using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Semantic;

/// <summary>
/// The semantic tool search: find the MCP tools that fit what someone is trying to do,
/// from a natural-language question or statement.
///
/// <para>
/// Keyword search cannot match a <em>question</em> to a capability, since no tool is named after
/// any sentence anyone will think of. Embeddings fit that shape: the text is short (a name, a
/// summary and search terms), the catalog is static between restarts, and paraphrase matters.
/// </para>
/// <para>
/// The index is built lazily on the first query, not at startup, and is not rebuilt afterwards;
/// a restart picks up a changed catalog.
/// </para>
/// </summary>
public sealed class ToolSearchService
{
    private readonly TextEmbedder _embedder;
    private readonly ILogger<ToolSearchService> _logger;
    private readonly object _buildLock = new();

    private SemanticIndex<ToolCatalogEntry>? _index;

    public ToolSearchService(TextEmbedder embedder, ILogger<ToolSearchService> logger)
    {
        _embedder = embedder;
        _logger = logger;
    }

    /// <summary>
    /// Ranks tools against a free-text question, most relevant first. The first call builds the
    /// index, which is what makes every later call fast.
    /// </summary>
    public IReadOnlyList<SemanticHit<ToolCatalogEntry>> Search(string query, int limit)
        => EnsureIndex().Search(query, _embedder, limit);

    /// <summary>How many tools are indexed, building the index if it is not built yet.</summary>
    public int CatalogSize => EnsureIndex().Count;

    private SemanticIndex<ToolCatalogEntry> EnsureIndex()
    {
        // The index is published only after it is fully built, so a non-null read is safe to
        // search without the lock.
        var current = System.Threading.Volatile.Read(ref _index);
        if (current is not null)
        {
            return current;
        }

        // A cold query first waits on the shared warmup. No-op once it has settled.
        Warmup.CallerWaits();

        lock (_buildLock)
        {
            // A thread that waited on the lock finds the index another thread just built. This way
            // the catalog is embedded once, however many first queries arrive together.
            if (_index is not null)
            {
                return _index;
            }

            var sw = Stopwatch.StartNew();
            var catalog = ToolGroups.Catalog();
            var index = SemanticIndex<ToolCatalogEntry>.Build(catalog, DescribeForEmbedding, _embedder);
            sw.Stop();

            _logger.LogInformation(
                "Tool catalog indexed for semantic search: {Count} tool(s) embedded in {ElapsedMs} ms.",
                index.Count,
                sw.ElapsedMilliseconds);

            System.Threading.Volatile.Write(ref _index, index);
            return index;
        }
    }

    private static IReadOnlyList<string> DescribeForEmbedding(ToolCatalogEntry entry)
    {
        // "obdedor_get_manufacturing_status" -> "get manufacturing status". The service prefix is dropped
        // because it is identical on every entry, and a prefix shared by every item is a bias
        // toward nothing rather than a signal.
        var spaced = entry.Name.StartsWith("obdedor_", StringComparison.Ordinal)
            ? entry.Name.Substring("obdedor_".Length)
            : entry.Name;

        // Each field is a separate text handed to the index: the spaced name first, then the
        // summary, then each comma-separated search term. Blank summaries and terms add nothing,
        // so "steel, beam,, " yields "steel" and "beam".
        var fields = new List<string>(3) { spaced.Replace('_', ' ') };
        if (!string.IsNullOrWhiteSpace(entry.Summary))
        {
            fields.Add(entry.Summary);
        }
        if (!string.IsNullOrWhiteSpace(entry.SearchTerms))
        {
            fields.AddRange(
                entry.SearchTerms.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(term => term.Trim())
                    .Where(term => term.Length > 0));
        }
        return fields;
    }
}
