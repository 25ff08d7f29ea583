using System;
using System.Collections.Generic;
using TeklaMcpServer.Services;
 
 
namespace TeklaMcpServer.Semantic;
 
/// <summary>
/// A semantic match: what it is, and how alike it is to the query (higher is nearer).
/// </summary>
public readonly record struct SemanticHit<TPayload>(TPayload Item, float Score);
 
/// <summary>
/// An in-memory vector index over an arbitrary set of entries.
///
/// Each entry contributes one or more texts ("views"). A search scores every view and keeps the BEST
/// view per entry, so an entry is never reported twice for being described twice.
///
/// Rebuild by constructing a new instance; the type is immutable and safe to share across threads.
/// </summary>
public sealed class SemanticIndex<TPayload>
{
    private readonly IReadOnlyList<TPayload> _payloads;
    private readonly float[][] _vectors;
    private readonly int[] _owners;
 
    private SemanticIndex(IReadOnlyList<TPayload> payloads, float[][] vectors, int[] owners)
    {
        _payloads = payloads;
        _vectors = vectors;
        _owners = owners;
    }
 
    /// <summary>Number of indexed entries (not vectors).</summary>
    public int Count => _payloads.Count;
 
    /// <summary>
    /// Builds the index. <paramref name="describe"/> returns every text that should be findable for
    /// an entry, individually.
    /// </summary>
    public static SemanticIndex<TPayload> Build(
        IReadOnlyList<TPayload> entries,
        Func<TPayload, IReadOnlyList<string>> describe,
        TextEmbedder embedder)
    {
        if (entries == null) throw new ArgumentNullException(nameof(entries));
 
        // An empty catalogue gives an empty index without calling the embedder.
        if (entries.Count == 0)
            return new SemanticIndex<TPayload>(Array.Empty<TPayload>(), Array.Empty<float[]>(), Array.Empty<int>());
 
        // The capacity assumes about two views per entry; it is only a sizing hint.
        var texts = new List<string>(entries.Count * 2);
        var owners = new List<int>(entries.Count * 2);
 
        for (int i = 0; i < entries.Count; i++)
        {
            foreach (var raw in describe(entries[i]))
            {
                // Blank views are skipped, so an entry whose views are all blank has no vector and
                // can never be returned.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                texts.Add(raw);
                // owners[k] is the entry index for texts[k], and later for vectors[k], because the
                // embedder returns one vector per text in order.
                owners.Add(i);
            }
        }
 
        var vectors = embedder.Embed(texts);
        return new SemanticIndex<TPayload>(entries, vectors, owners.ToArray());
    }
 
    /// <summary>
    /// Ranks every entry by its most similar view and returns the best <paramref name="limit"/>.
    /// </summary>
    public IReadOnlyList<SemanticHit<TPayload>> Search(string query, TextEmbedder embedder, int limit, float minimumScore = 0f)
    {
        if (string.IsNullOrWhiteSpace(query))
            throw new ArgumentException("A search query is required.", nameof(query));
        if (_payloads.Count == 0)
            return Array.Empty<SemanticHit<TPayload>>();
 
        var query_vector = embedder.EmbedOne(query);
        // Starts at negative infinity so any real score replaces it, and entries with no vector
        // can be told apart afterwards.
        var best = new float[_payloads.Count];
        for (int i = 0; i < best.Length; i++)
            best[i] = float.NegativeInfinity;
 
        for (int v = 0; v < _vectors.Length; v++)
        {
            float score = TextEmbedder.Similarity(query_vector, _vectors[v]);
            // Keeps only the best view per entry: an entry with views scoring 0.4 and 0.7 ranks at
            // 0.7.
            if (score > best[_owners[v]])
                best[_owners[v]] = score;
        }
 
        var hits = new List<SemanticHit<TPayload>>(_payloads.Count);
        for (int i = 0; i < _payloads.Count; i++)
        {
            // Entries without any view are always left out; the others are dropped only below
            // minimumScore, which defaults to 0.
            if (float.IsNegativeInfinity(best[i]) || best[i] < minimumScore) continue;
            hits.Add(new SemanticHit<TPayload>(_payloads[i], best[i]));
        }
 
        hits.Sort((a, b) => b.Score.CompareTo(a.Score));
        // A limit at or above the hit count returns every hit.
        return hits.Count > limit ? hits.GetRange(0, limit) : hits;
    }
}
