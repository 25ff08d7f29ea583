using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace TeklaMcpServer.Semantic;

/// <summary>
/// Turns text into embedding vectors with an ONNX sentence-transformer: tokenize with
/// <see cref="WordPieceTokenizer"/>, run BERT, take the attention-mask-weighted mean of the token
/// states and L2-normalize. The ORT session loads lazily on first use, so the server pays nothing
/// at startup and costs nothing until someone searches.
/// </summary>
public sealed class TextEmbedder : IDisposable
{
    private readonly SemanticConfigSnapshot _config;
    private readonly ILogger<TextEmbedder> _logger;

    private readonly object _loadLock = new();

    // Inference takes the read side; Dispose takes the write side, so a running batch can never
    // have its session yanked out from under it.
    private readonly System.Threading.ReaderWriterLockSlim _runGuard =
        new(System.Threading.LockRecursionPolicy.NoRecursion);

    private InferenceSession? _session;
    private WordPieceTokenizer? _tokenizer;
    private bool _needsTokenTypeIds;
    private string? _outputName;
    private bool _disposed;

    /// <summary>Vector width, known only once the model has loaded.</summary>
    public int Dimensions { get; private set; }

    /// <summary>Whether the ONNX session has been loaded. False until the first search or pool build.</summary>
    public bool IsLoaded => System.Threading.Volatile.Read(ref _session) is not null;

    private const int BatchSize = 64;

    public TextEmbedder(SemanticConfigSnapshot config, ILogger<TextEmbedder> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Embeds a batch of texts, bucketing them by length so a short text never pads out to its
    /// batch's longest. Each result is a unit-length vector.
    /// </summary>
    public float[][] Embed(IReadOnlyList<string> texts)
    {
        if (texts is null)
        {
            throw new ArgumentNullException(nameof(texts));
        }
        if (texts.Count == 0)
        {
            return [];
        }

        EnsureLoaded();
        var tokenizer = _tokenizer!;

        // Tokenizing first also gives each text its true length (incl. [CLS]/[SEP]), which is what
        // the length bucketing below sorts on.
        var encoded = new long[texts.Count][];
        for (var i = 0; i < texts.Count; i++)
        {
            encoded[i] = tokenizer.Encode(texts[i]);
        }

        // Sorting by token count puts texts of similar length in the same batch of 64, so padding
        // stays small. Each batch writes its vectors back by original index, so results keep the
        // input order. For example, 130 texts run as batches of 64, 64 and 2.
        var order = Enumerable.Range(0, texts.Count).OrderBy(i => encoded[i].Length).ToArray();
        var results = new float[texts.Count][];
        for (var start = 0; start < order.Length; start += BatchSize)
        {
            var size = Math.Min(BatchSize, order.Length - start);
            var indices = new int[size];
            Array.Copy(order, start, indices, 0, size);
            RunBatch(indices, encoded, results);
        }
        return results;
    }

    private void RunBatch(int[] indices, long[][] encoded, float[][] results)
    {
        _runGuard.EnterReadLock();
        try
        {
            // The session is read while the read lock is held, so Dispose cannot free it between
            // this check and the run.
            var session = System.Threading.Volatile.Read(ref _session)
                ?? throw new ObjectDisposedException(nameof(TextEmbedder));
            RunBatchGuarded(session, indices, encoded, results);
        }
        finally
        {
            _runGuard.ExitReadLock();
        }
    }

    private void RunBatchGuarded(InferenceSession session, int[] indices, long[][] encoded, float[][] results)
    {
        var batch = indices.Length;
        // Longest sequence in this batch; everything shorter is padded with attention-mask 0, which
        // the model both ignores (in attention) and excludes (in the mean pool below).
        var width = 1;
        // Width starts at 1, so a batch tensor always has at least one column.
        foreach (var i in indices)
        {
            if (encoded[i].Length > width)
            {
                width = encoded[i].Length;
            }
        }

        var ids = new DenseTensor<long>([batch, width]);
        var mask = new DenseTensor<long>([batch, width]);
        // Token types are left all zero because every text is a single segment.
        var types = new DenseTensor<long>([batch, width]);

        for (var b = 0; b < batch; b++)
        {
            var tokens = encoded[indices[b]];
            for (var t = 0; t < tokens.Length; t++)
            {
                ids[b, t] = tokens[t];
                mask[b, t] = 1;
            }
        }

        var inputs = new List<NamedOnnxValue>(3)
        {
            NamedOnnxValue.CreateFromTensor("input_ids", ids),
            NamedOnnxValue.CreateFromTensor("attention_mask", mask),
        };
        // Token types are fed only when the loaded model declares that input. Models without it
        // get just ids and mask.
        if (_needsTokenTypeIds)
        {
            inputs.Add(NamedOnnxValue.CreateFromTensor("token_type_ids", types));
        }

        using var run = session.Run(inputs);
        // This is the output name recorded at load, taken as the per-token hidden states [batch,
        // tokens, hidden].
        var output = run.First(r => r.Name == _outputName).AsTensor<float>();
        var vectors = MeanPool(
            output,
            indices.Select(i => encoded[i]).ToArray());

        for (var b = 0; b < batch; b++)
        {
            results[indices[b]] = vectors[b];
        }
    }

    /// <summary>Embeds one text and returns its unit-length vector.</summary>
    public float[] EmbedOne(string text) => Embed([text])[0];

    /// <summary>
    /// Mean of the non-padding token states per row, then L2-normalize so cosine similarity is a
    /// plain dot product. Done row by row because each row has a different number of real tokens.
    /// </summary>
    private static float[][] MeanPool(Tensor<float> hidden, long[][] encoded)
    {
        var batch = hidden.Dimensions[0];
        var dims = hidden.Dimensions[2];
        var results = new float[batch][];

        for (var b = 0; b < batch; b++)
        {
            var vector = new float[dims];
            // Only the first `real` positions hold tokens; the rest are padding and are skipped.
            // This relies on row b of `encoded` matching row b of the batch, which RunBatchGuarded
            // keeps by passing rows in `indices` order.
            var real = encoded[b].Length;
            for (var t = 0; t < real; t++)
            {
                for (var d = 0; d < dims; d++)
                {
                    vector[d] += hidden[b, t, d];
                }
            }
            var norm = 0d;
            for (var d = 0; d < dims; d++)
            {
                vector[d] /= real;
                norm += vector[d] * (double)vector[d];
            }
            norm = Math.Sqrt(norm);
            // A zero vector is left as it is and scores 0 against everything.
            if (norm > 0)
            {
                for (var d = 0; d < dims; d++)
                {
                    vector[d] = (float)(vector[d] / norm);
                }
            }
            results[b] = vector;
        }
        return results;
    }

    /// <summary>
    /// Cosine similarity of two unit-length vectors: just the dot product.
    /// <para>
    /// This relies on <see cref="Embed"/> having normalized the vectors. If it ever stops doing
    /// that, this silently returns a dot product instead of a cosine.
    /// </para>
    /// </summary>
    public static float Similarity(float[] a, float[] b)
    {
        // Vectors of different widths come from different models, so they are rejected rather than
        // compared over a prefix.
        if (a.Length != b.Length)
        {
            throw new ArgumentException($"Vectors have different widths ({a.Length} and {b.Length}); they came from different models.");
        }
        var sum = 0f;
        for (var i = 0; i < a.Length; i++)
        {
            sum += a[i] * b[i];
        }
        return sum;
    }

    private void EnsureLoaded()
    {
        // This is the lock-free fast path once loaded. The session reference is the last thing
        // published, so seeing it means the rest of the load is visible.
        if (System.Threading.Volatile.Read(ref _session) is not null)
        {
            return;
        }
        lock (_loadLock)
        {
            // Dispose sets this flag under the same lock, so no session is loaded after disposal
            // has begun.
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(TextEmbedder));
            }
            if (_session is not null)
            {
                return;
            }

            var modelPath = _config.ModelPath;
            var vocabPath = _config.VocabPath;
            if (!File.Exists(modelPath))
            {
                throw new FileNotFoundException(
                    $"The embedding model was not found at '{modelPath}'. Semantic search needs it; either set semantic.modelPath in config.json or run scripts/fetch-model.ps1 to download it. See docs/semantic-search-design.md.",
                    modelPath);
            }

            var sw = Stopwatch.StartNew();
            var tokenizer = WordPieceTokenizer.FromVocabFile(vocabPath);

            // At most four intra-op threads, and no inter-op parallelism.
            var options = new SessionOptions
            {
                IntraOpNumThreads = Math.Max(1, Math.Min(4, Environment.ProcessorCount)),
                InterOpNumThreads = 1,
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            };

            var session = new InferenceSession(modelPath, options);
            sw.Stop();

            _needsTokenTypeIds = session.InputMetadata.ContainsKey("token_type_ids");
            // The first declared output is used. A width is read only when its shape has rank 3 or
            // more; otherwise Dimensions stays 0.
            _outputName = session.OutputMetadata.Keys.First();
            var outputShape = session.OutputMetadata[_outputName].Dimensions;
            // Last dim is the hidden width; a dynamic dimension reports as -1.
            Dimensions = outputShape.Length >= 3 ? outputShape[2] : 0;
            _tokenizer = tokenizer;
            // Publish last: EnsureLoaded checks _session up top, so a thread that sees it non-null
            // also sees the tokenizer/outputs above (the reference write is the release barrier).
            System.Threading.Volatile.Write(ref _session, session);

            _logger.LogInformation(
                "Embedding model loaded in {ElapsedMs} ms from {ModelPath} (output {Output}, {Dimensions} dims, inputs: {Inputs}).",
                sw.ElapsedMilliseconds,
                modelPath,
                _outputName,
                Dimensions,
                string.Join(", ", session.InputMetadata.Keys));
        }
    }

    public void Dispose()
    {
        // The flag is set under the load lock, so a concurrent EnsureLoaded either finishes its
        // load first or throws ObjectDisposedException.
        lock (_loadLock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
        }
        // Wait out any in-flight batch (read holders), then release the session. Readers that run
        // after this see a null session and throw ObjectDisposedException instead of touching freed
        // native memory.
        if (!_runGuard.TryEnterWriteLock(TimeSpan.FromSeconds(10)))
        {
            // If a batch holds the read side beyond 10 seconds, Dispose returns without touching
            // the session. `_disposed` stays true, so no new load starts.
            return;
        }
        try
        {
            _session?.Dispose();
            // Clearing the reference makes later RunBatch calls throw ObjectDisposedException.
            System.Threading.Volatile.Write(ref _session, null);
        }
        finally
        {
            _runGuard.ExitWriteLock();
        }
    }
}
