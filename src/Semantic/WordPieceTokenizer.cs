using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TeklaMcpServer.Semantic;

/// <summary>
/// A BERT WordPiece tokenizer — the tokenisation <c>bge-small-en-v1.5</c> was
/// trained with.<br />
/// The model's input is token ids that index its vocabulary; produce
/// those ids wrongly and the ONNX session still runs, returning a
/// perfectly confident vector for input the model never saw.<br />
/// The algorithm is the standard BERT one, and it is small enough to own outright, so there is
/// no tokeniser package to keep in step with the model: whitespace and punctuation split
/// the text, each piece is lower-cased and stripped of accents, then a greedy longest-match
/// from the left finds it in the vocab, with <c>##</c> marking a piece that continues the
/// previous one. A piece with no match anywhere is the whole word replaced by <c>[UNK]</c>.
/// </summary>
public sealed class WordPieceTokenizer
{
    /// <summary>Characters in one word, beyond which greedy matching becomes quadratic in something the caller chose.</summary>
    private const int MaxCharsPerWord = 100;

    /// <summary>
    /// The most ids one encoded text may hold, <c>[CLS]</c> and <c>[SEP]</c> included.
    /// bge-small-en-v1.5's position table is 512 long, so 512 ids is the most it can be fed;
    /// this cap stays below that.
    /// </summary>
    public const int MaxTokens = 256;

    /// <summary>
    /// Ordinal keys: the vocabulary is already lower-cased, and case-folding here would alter which
    /// pieces match.
    /// </summary>
    private readonly Dictionary<string, int> _vocab;

    /// <summary><c>[UNK]</c>'s id, looked up once: every missing piece yields it.</summary>
    private readonly int _unknown;

    /// <summary><c>[CLS]</c>'s id.</summary>
    private readonly int _classify;

    /// <summary><c>[SEP]</c>'s id.</summary>
    private readonly int _separate;

    private WordPieceTokenizer(Dictionary<string, int> vocab)
    {
        this._vocab = vocab;
        // All three special tokens are looked up at construction, so a non-BERT vocabulary fails
        // here rather than at the first Encode.
        this._unknown = Lookup(vocab, "[UNK]");
        this._classify = Lookup(vocab, "[CLS]");
        this._separate = Lookup(vocab, "[SEP]");
    }

    /// <summary>
    /// Read a BERT <c>vocab.txt</c>: one token per line, and a token's id is its line number —
    /// blank lines are therefore entries, not padding.
    /// </summary>
    /// <param name="path">The <c>vocab.txt</c> that ships next to the model.</param>
    /// <exception cref="T:System.IO.FileNotFoundException">
    /// When there is no vocabulary at that path.
    /// </exception>
    public static WordPieceTokenizer FromVocabFile(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                "The embedding model's vocabulary file was not found at '" + path + "'. "
                    + "It ships next to the model in the embedding folder; run scripts/fetch-model.ps1 to download both. "
                    + "See docs/semantic-search-design.md.",
                path);
        }

        Dictionary<string, int> vocab = new Dictionary<string, int>(StringComparer.Ordinal);
        // The id counts every line, blank and duplicate lines included, so ids stay aligned with
        // line numbers.
        int id = 0;

        foreach (string line in File.ReadLines(path, Encoding.UTF8))
        {
            // A token must not carry its file's line endings.
            string token = line.TrimEnd('\r', '\n');

            // First occurrence wins, so which id a word gets does not depend on later duplicates.
            if (!vocab.ContainsKey(token))
            {
                vocab[token] = id;
            }

            // Incremented even for a skipped duplicate; skipping would shift every later token's
            // id by one.
            id++;
        }

        return new WordPieceTokenizer(vocab);
    }

    /// <summary>A required token's id, refusing a vocabulary that is not a BERT one.</summary>
    /// <param name="vocab">The token → id table.</param>
    /// <param name="token">The token that must be present.</param>
    private static int Lookup(Dictionary<string, int> vocab, string token)
    {
        if (!vocab.TryGetValue(token, out int id))
        {
            throw new InvalidDataException(
                "The vocabulary file is missing the required special token '" + token + "'.");
        }

        return id;
    }

    /// <summary>
    /// Tokenise text into the exact sequence the model is fed, <c>[CLS]</c> first and
    /// <c>[SEP]</c> last — and at most <see cref="F:TeklaMcpServer.Semantic.WordPieceTokenizer.MaxTokens" />, the end of that
    /// sequence included. Text past the cap is not embedded at all.
    /// </summary>
    /// <param name="text">Anything at all; an empty string yields just the two special tokens.</param>
    public long[] Encode(string? text)
    {
        List<long> tokens = new List<long>(32) { this._classify };

        foreach (string word in BasicTokenize(text ?? string.Empty))
        {
            // Leaves room for [SEP]; once the list reaches MaxTokens - 1, no further word is even
            // split.
            if (tokens.Count >= MaxTokens - 1)
            {
                break;
            }

            if (word.Length > MaxCharsPerWord)
            {
                // An over-long word costs one [UNK] rather than a greedy search that grows with
                // its length squared.
                tokens.Add(this._unknown);
                continue;
            }

            this.AppendWordPieces(word, tokens);
        }

        // Reserve the final slot for [SEP]; a word's pieces being indivisible means the loop
        // above can overshoot, and this is the single place the cap is enforced.
        if (tokens.Count > MaxTokens - 1)
        {
            // For example, 260 ids before [SEP] become 255, and [SEP] makes 256; a word cut here
            // loses its trailing pieces.
            tokens.RemoveRange(MaxTokens - 1, tokens.Count - (MaxTokens - 1));
        }

        tokens.Add(this._separate);
        return tokens.ToArray();
    }

    /// <summary>
    /// Split one basic token into its WordPieces, appending them to <paramref name="tokens" />;
    /// a piece with no vocab entry at all means the whole word is <c>[UNK]</c>, and a word is
    /// never only partly <c>[UNK]</c>.
    /// </summary>
    /// <param name="word">A whitespace/punctuation-free run of the input.</param>
    /// <param name="tokens">The sequence being built.</param>
    private void AppendWordPieces(string word, List<long> tokens)
    {
        // Pieces are gathered apart from tokens so that a failure midway adds one [UNK] and
        // nothing of the word.
        List<long> pieces = new List<long>(4);
        int start = 0;

        while (start < word.Length)
        {
            int end = word.Length;
            int matched = -1;

            while (start < end)
            {
                // Only a piece after the first carries "##", matching how the vocabulary marks
                // continuations.
                string piece = start == 0 ? word.Substring(start, end - start) : "##" + word.Substring(start, end - start);

                if (this._vocab.TryGetValue(piece, out int id))
                {
                    matched = id;
                    break;
                }

                // This shrinks from the right, so the longest prefix found in the vocabulary wins,
                // e.g. "svets" before "sv".
                end -= 1;
            }

            if (matched < 0)
            {
                tokens.Add(this._unknown);
                return;
            }

            pieces.Add(matched);
            // The next piece starts exactly where this one matched, so pieces never overlap or
            // skip characters.
            start = end;
        }

        tokens.AddRange(pieces);
    }

    /// <summary>
    /// BERT's BasicTokenizer: whitespace splits, and every punctuation character is a token of
    /// its own — which is how a field named <c>PREFIX_NO</c> arrives as <c>prefix</c>,
    /// <c>_</c>, <c>no</c> rather than one word the vocab has never heard of.
    /// </summary>
    /// <param name="text">The raw input.</param>
    private static IEnumerable<string> BasicTokenize(string text)
    {
        // Lower-casing precedes accent stripping, as in BERT's uncased pipeline this vocabulary
        // expects.
        string cleaned = StripAccents(text.ToLowerInvariant());
        StringBuilder current = new StringBuilder();

        foreach (char ch in cleaned)
        {
            // Control characters separate words like whitespace does, and are themselves dropped.
            if (char.IsWhiteSpace(ch) || char.IsControl(ch))
            {
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }
            }
            else if (IsPunctuation(ch))
            {
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }

                // Each punctuation character becomes its own token even when characters of this
                // kind stand side by side.
                yield return ch.ToString();
            }
            else
            {
                current.Append(ch);
            }
        }

        if (current.Length > 0)
        {
            yield return current.ToString();
        }
    }

    /// <summary>
    /// BERT's accent stripping: decompose, then drop the combining marks, so e.g.
    /// <c>svetsstålrör</c> matches <c>svetsstalror</c>.
    /// </summary>
    /// <param name="text">The lower-cased input.</param>
    private static string StripAccents(string text)
    {
        string decomposed = text.Normalize(NormalizationForm.FormD);
        StringBuilder builder = new StringBuilder(decomposed.Length);

        foreach (char ch in decomposed)
        {
            // Only non-spacing marks are dropped; spacing marks and letters with no decomposition
            // survive unchanged.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(ch);
            }
        }

        // Recomposing gives whatever letters remain their canonical form before vocabulary lookup.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// BERT's punctuation test — ASCII is treated as punctuation wherever Unicode does not,
    /// so <c>+</c> and <c>#</c> and <c>_</c> split just like <c>;</c> does.
    /// </summary>
    /// <param name="ch">The character in question.</param>
    private static bool IsPunctuation(char ch)
    {
        // These ranges are the ASCII non-alphanumeric characters between space and DEL: 33-47,
        // 58-64, 91-96 and 123-126.
        if ((ch >= 33 && ch <= 47) || (ch >= 58 && ch <= 64) || (ch >= 91 && ch <= 96) || (ch >= 123 && ch <= 126))
        {
            return true;
        }

        // Symbols count too, so characters such as "€" split off like punctuation.
        return char.IsPunctuation(ch) || char.IsSymbol(ch);
    }
}
