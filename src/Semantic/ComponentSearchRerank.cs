namespace TeklaMcpServer.Semantic;

using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;

/// <summary>
/// A lexical correction applied on top of the embedding similarity when ranking catalogue
/// components.
/// </summary>
/// <remarks>
/// <para>
/// Embedding scores sit in a narrow band, so a component whose name literally matches the query
/// can come out below one that does not. Three bonuses and one penalty, each bounded:
/// </para>
/// <list type="bullet">
/// <item><description>
/// <b>Name in the query</b> +<see cref="NameInQueryBonus" />, or the same for the humanised key
/// when the name does not match.
/// </description></item>
/// <item><description>
/// <b>Note</b> +<see cref="NoteBonus" />, plus <see cref="QueryInNoteBonus" /> when the query is at
/// most four words and the note states it outright.
/// </description></item>
/// <item><description>
/// <b>Qualifier penalty</b> −<see cref="QualifierPenalty" /> for each qualifier the name carries
/// ("two sided", "stiffened", "tube", "welded", a joint site, a material, ...) that the query does
/// not ask for.
/// </description></item>
/// </list>
/// </remarks>
public static class ComponentSearchRerank
{
    /// <summary>
    /// Added when the component name, or failing that its humanised key, appears in the query.
    /// </summary>
    public const float NameInQueryBonus = 0.10f;

    /// <summary>Added when the component carries a note at all.</summary>
    public const float NoteBonus = 0.05f;

    /// <summary>Added when a short query is stated outright in the note.</summary>
    public const float QueryInNoteBonus = 0.15f;

    /// <summary>
    /// Subtracted for each qualifier the name carries that the query did not ask for.
    /// </summary>
    public const float QualifierPenalty = 0.08f;

    /// <summary>Ceiling for the adjusted score.</summary>
    public const float MaxAdjustedScore = 0.99f;

    /// <summary>
    /// The largest number of whitespace-separated query words for the short-query note rule.
    /// "circular tubes" counts, "two sided angle between beam and beam" does not: a long query
    /// would match any note by accident.
    /// </summary>
    private const int MaxQueryWordsForNoteMatch = 4;

    /// <summary>
    /// A qualifier: the label reported in the reasons, the spellings that mark it in a component
    /// name, and the spellings by which a query asks for it.
    /// </summary>
    private sealed record Qualifier(
        string Label,
        string[] NameForms,
        string[] QueryForms);

    /// <summary>
    /// The qualifier patterns. Written out rather than derived, because the useful part is the
    /// set of spellings a person gives a shape.
    /// </summary>
    private static readonly Qualifier[] Qualifiers =
    [
        new(
            "two sided",
            NameForms: ["two sided", "2 sided", "double"],
            QueryForms: ["two sided", "2 sided", "double", "both sides", "opposite sides", "twosided"]),
        new(
            "stiffened",
            NameForms: ["stiffened"],
            QueryForms: ["stiffened", "stiffener", "stiffeners", "stiffen", "gusset", "gussets"]),
        new(
            "tube",
            NameForms: ["tube", "tubes", "tubular"],
            QueryForms: ["tube", "tubes", "tubular", "hollow", "rhs", "chs", "shs", "hss", "pipe"]),
        new(
            "circular",
            NameForms: ["circular", "round"],
            QueryForms: ["circular", "round", "tube", "pipe", "chs"]),
        new(
            "welded",
            NameForms: ["welded"],
            QueryForms: ["welded", "weld", "welds", "welding"]),
        new(
            "bolted",
            NameForms: ["bolted"],
            QueryForms: ["bolted", "bolt", "bolts", "bolting"]),
        new(
            "sloped",
            NameForms: ["sloped", "skewed", "tapered", "taper"],
            QueryForms: ["slope", "sloped", "sloping", "skew", "skewed", "taper", "tapered"]),
        // Where along the rafter the joint sits, which changes what has to be connected:
        // at the eaves the rafter meets a portal column, at the apex it meets the opposite
        // rafter.
        new(
            Label: "eaves",
            NameForms: ["eaves"],
            QueryForms: ["eaves", "eave", "portal"]),
        new(
            Label: "apex",
            NameForms: ["apex"],
            QueryForms: ["apex", "ridge"]),
        new(
            Label: "us",
            NameForms: ["us", "u s"],
            QueryForms: ["us", "u s", "american", "aisc"]),
        new(
            Label: "curved",
            NameForms: ["curved"],
            QueryForms: ["curved", "curve", "arc"]),
        new(
            Label: "concrete",
            NameForms: ["concrete"],
            QueryForms: ["concrete", "precast", "cast"]),
        new(
            Label: "timber",
            NameForms: ["timber", "wood"],
            QueryForms: ["timber", "wood", "wooden"]),
    ];

    /// <summary>
    /// The score adjustment for one component, without the reasons.
    /// </summary>
    public static float Adjustment(string query, string name, string key, string note)
        => Adjustment(query, name, key, note, out _);

    /// <summary>
    /// The score adjustment for one component, with a readable reason for every term applied.
    /// Matching ignores case and punctuation, and only counts at word boundaries, so "rhs" does
    /// not match inside an unrelated word.
    /// </summary>
    public static float Adjustment(
        string query,
        string name,
        string key,
        string note,
        out IReadOnlyList<string> reasons)
    {
        var normalisedQuery = Normalise(query);
        var normalisedName = Normalise(name);
        var humanised = HumaniseKey(key);

        var applied = new List<string>(4);
        var score = 0f;

        // An empty name would match nothing, so the key is tried instead; the key bonus never
        // stacks with the name bonus.
        if (normalisedName.Length > 0 && ContainsPhrase(normalisedQuery, normalisedName))
        {
            score += NameInQueryBonus;
            applied.Add($"name '{name}' is in the query (+{NameInQueryBonus:0.00})");
        }
        else if (humanised.Length > 0 && ContainsPhrase(normalisedQuery, humanised))
        {
            score += NameInQueryBonus;
            applied.Add($"key '{key}' ({humanised}) is in the query (+{NameInQueryBonus:0.00})");
        }

        // Any non-null note earns the bonus, even an empty one; the short-query rule below then
        // finds nothing, because normalising an empty note gives an empty string.
        if (note is not null)
        {
            score += NoteBonus;
            applied.Add($"has a note (+{NoteBonus:0.00})");

            // Only a few words of it: a long query would match any note by accident.
            var queryWords = normalisedQuery.Length == 0 ? 0 : normalisedQuery.Split(' ').Length;

            if (queryWords is >= 1 and <= MaxQueryWordsForNoteMatch
                && ContainsPhrase(Normalise(note), normalisedQuery))
            {
                score += QueryInNoteBonus;
                applied.Add($"the note names the query (+{QueryInNoteBonus:0.00})");
            }
        }

        // Each qualifier costs at most one penalty, however many of its name forms appear.
        // Example: "two sided stiffened end plate" against the query "end plate" scores +0.10 for
        // the name being in the query... only if the whole name is there, so here it is 0 - 0.08 -
        // 0.08 = -0.16.
        foreach (var qualifier in Qualifiers)
        {
            var inName = qualifier.NameForms.Any(form => ContainsPhrase(normalisedName, form));
            if (!inName)
            {
                continue;
            }

            // Query forms are wider than name forms, so "pipe" in the query satisfies both "tube"
            // and "circular" in the name.
            var inQuery = qualifier.QueryForms.Any(form => ContainsPhrase(normalisedQuery, form));
            if (inQuery)
            {
                continue;
            }

            score -= QualifierPenalty;
            applied.Add($"name says '{qualifier.Label}' and the query does not (-{QualifierPenalty:0.00})");
        }

        reasons = applied;
        return score;
    }

    /// <summary>
    /// Only the ceiling is applied; penalties can take the result below zero. Example: 0.92 + 0.10
    /// + 0.05 gives 0.99, not 1.07.
    /// </summary>
    public static float Rerank(
        float semanticScore,
        string query,
        string name,
        string key,
        string note)
        => Math.Min(MaxAdjustedScore, semanticScore + Adjustment(query, name, key, note));

    /// <summary>
    /// Turns a catalogue key into the words a query would use, e.g. <c>YPI_008b</c> becomes
    /// <c>ypi 008b</c>.
    /// </summary>
    internal static string HumaniseKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        var trimmed = key.Trim();

        // A prefix of at most two characters before an underscore is dropped, so a key that
        // simply starts with a longer word is not mangled.
        var prefixLength = trimmed.IndexOf('_');
        // Example: "YP_Base" loses "YP_", but "Base_plate" keeps its first word because the
        // underscore sits at index 4.
        if (prefixLength > 0 && prefixLength <= 2)
        {
            trimmed = trimmed.Substring(prefixLength + 1);
        }

        // Split letter case boundaries so "JbS372" tokenises on its own.
        var spaced = new StringBuilder(trimmed.Length + 8);
        for (var i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];
            // A break goes before an upper-case letter that follows a lower-case one ("JbS"
            // becomes "Jb S"), or that starts a new word after a run of capitals ("ABCdef" becomes
            // "AB Cdef"); digits never cause a break.
            if (i > 0 && char.IsUpper(ch) && (char.IsLower(trimmed[i - 1]) || (i + 1 < trimmed.Length && char.IsLower(trimmed[i + 1]) && char.IsLetter(trimmed[i - 1]))))
            {
                spaced.Append(' ');
            }

            spaced.Append(ch);
        }

        return Normalise(spaced.ToString());
    }

    /// <summary>
    /// Lower-cases letters and digits, turns whitespace, '-', '.', '/' and '_' into single word
    /// breaks, and drops all other characters.
    /// </summary>
    internal static string Normalise(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        var pendingSpace = false;

        foreach (var raw in text)
        {
            if (!char.IsLetterOrDigit(raw))
            {
                if (char.IsWhiteSpace(raw) || raw is '-' or '.' or '/' or '_')
                {
                    // Separators before the first kept character are dropped, so the result never
                    // starts with a space.
                    if (builder.Length > 0)
                    {
                        pendingSpace = true;
                    }
                }

                continue;
            }

            var ch = char.ToLowerInvariant(raw);

            // The space is written only when another word follows, so the result never ends with a
            // space and runs of separators collapse to one.
            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Word-bounded containment, so "rhs" does not match inside an unrelated word.
    /// </summary>
    internal static bool ContainsPhrase(string text, string phrase)
    {
        // An empty phrase is never contained, so an empty name or key can never earn a bonus.
        if (phrase.Length == 0 || text.Length < phrase.Length)
        {
            return false;
        }

        var searchFrom = 0;
        while (true)
        {
            var index = text.IndexOf(phrase, searchFrom, StringComparison.Ordinal);
            if (index < 0)
            {
                return false;
            }

            var end = index + phrase.Length;
            // Word boundaries can be a single space only because both strings are expected in
            // Normalise form.
            var leftOk = index == 0 || text[index - 1] == ' ';
            var rightOk = end == text.Length || text[end] == ' ';

            if (leftOk && rightOk)
            {
                return true;
            }

            // Moves on by one character, not past the match, so a valid occurrence overlapping a
            // rejected one is still found.
            searchFrom = index + 1;
        }
    }
}
