using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Semantic;

/// <summary>
/// An immutable description of one user-defined attribute, with everything the model needs
/// to find it and use it: what it is called, what <em>kind</em> of value it holds, and
/// whether it applies where you are looking.<br /><br />
/// Most consumers read <see cref="P:TeklaMcpServer.Semantic.UdaDefinition.Name" />, <see cref="P:TeklaMcpServer.Semantic.UdaDefinition.DataType" /> and
/// <see cref="P:TeklaMcpServer.Semantic.UdaDefinition.ObjectTypes" />.<br />A few read the rest:
/// <see cref="P:TeklaMcpServer.Semantic.UdaDefinition.FieldType" /> says whether the value is a plain value, a
/// drop-down (<c>userdefined</c>), or something stored as text whose <em>shape</em> the client
/// still has to understand; <see cref="P:TeklaMcpServer.Semantic.UdaDefinition.Unique" /> is the one that tells
/// a model an attribute cannot be repeated on an object;
/// <see cref="P:TeklaMcpServer.Semantic.UdaDefinition.Visibility" /> warns that the Tekla interface will
/// overwrite the value the moment anyone opens that object's properties.<br /><br />
/// A <em>user-defined option list</em> is all of a kind, read from the file: a <c>userdefined</c>
/// field with options is a drop-down, and a field typed <c>listdouble</c>, <c>listint</c> or
/// <c>liststring</c> is a <c>list of …</c> — a <em>set</em> the same drop-down forms, whose
/// several values are stored in one string. Saying <c>list of material grades</c> flattens the
/// difference between the two; keeping their <em>values</em> flat instead would let a set's
/// several values be mistaken for the one value of a drop-down, so that is the difference the
/// options keep and the vocabulary does not erase.
/// </summary>
public sealed record UdaDefinition(
    string Name,
    string DataType,
    string FieldType,
    string Level,
    string Visibility,
    bool AffectsNumbering,
    bool Unique,
    string Label,
    IReadOnlyList<string> ObjectTypes,
    IReadOnlyList<UdaOption> Options,
    string DefaultValue)
{
    /// <summary>
    /// How few of an option list's values are worth embedding. The dropdown's own size is a
    /// fine limit for a match ranker — a list of five hundred properties becomes an answer to
    /// every question — but it is the wrong limit here, where each value extends the only text a
    /// short, vaguely-phrased query can be embedded against and dilutes it. Twelve is enough to
    /// SAY what the list is for; an attribute this could not name still answers by meaning,
    /// because its own name is embedded too.
    /// </summary>
    private const int MaxOptionsEmbedded = 12;

    /// <summary>True when the Tekla interface overwrites the value. A model can still write it; the result will not stick.</summary>
    public bool IsReadOnly
    {
        // Ordinal comparison, so only the exact lower-case "readonly" counts; "ReadOnly" or a null
        // Visibility reads as writable.
        get => string.Equals(Visibility, "readonly", StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether this attribute applies to an object of the named type (an enumeration
    /// member's name, not Tekla's internal type name). The match is case-insensitive.
    /// </summary>
    /// <param name="objectType">The wanted object's kind.</param>
    public bool AppliesTo(string objectType)
    {
        // A null or empty ObjectTypes list would make this throw or answer false; an attribute
        // applies only where a type is listed.
        return this.ObjectTypes.Contains(objectType, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What to embed for searching by <i>meaning</i>. Up to four texts, because a real definition can
    /// be entirely unreadable as a name — <c>COW_UDA_FIELDS_MATERIAL_GANGLIKE</c> — and the name
    /// alone will not find such a field for someone asking about its Label: embedding several
    /// phrasings is what makes it findable.
    /// </summary>
    public IReadOnlyList<string> ToEmbeddingFields()
    {
        // The name, humanised, followed by its kind when that says anything.
        string? described = TeklaAttribute.Humanise(this.Name);
        // Empty for plain values and drop-downs, so "text" or "userdefined" never lands in the
        // embedded sentence.
        string kind = KindWords();
        if (kind.Length > 0)
        {
            described = described + ". " + kind;
        }

        // The first values anyone could choose, capped so a large list does not drown the name.
        List<string> options = this.Options
            .Select(o => string.IsNullOrWhiteSpace(o.Label) ? o.Value : o.Label)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Take(MaxOptionsEmbedded)
            .ToList();

        // The Label is embedded on its own only when it says something the name does not.
        bool bothSayful = !string.IsNullOrWhiteSpace(this.Label) && !TeklaAttribute.SaysTheSameAs(this.Label, this.Name);
        // The humanised name always comes first, so even a bare attribute with no Label or options
        // yields exactly one text.
        List<string> fields = new List<string>(4) { described };

        // A Label that only restates the name would embed the same words twice and weigh the name
        // double against the query.
        if (bothSayful)
        {
            fields.Add(this.Label);
        }

        string vocabulary = options.Count == 0
            ? string.Empty
            // A list of permitted values is how somebody describes an enumerated attribute unprompted:
            // "Part position", "Drill", "Front", "Rear"…
            : string.Join(", ", options);
        if (vocabulary.Length > 0)
        {
            // The options are prefixed with whichever phrase is most readable, the Label when it
            // adds something, otherwise the humanised name.
            fields.Add((bothSayful ? this.Label : TeklaAttribute.Humanise(this.Name)!) + ": " + vocabulary);
        }

        // The attribute in one breath, for the query that says it the same way.
        if (fields.Count > 1)
        {
            // This combined line repeats what the earlier texts hold; with a name alone there is
            // nothing to combine, so at most four texts result.
            string line = described;
            if (bothSayful)
            {
                line = line + ". " + this.Label;
            }

            if (options.Count > 0)
            {
                // The same capped option list as the vocabulary text, so both stay within twelve
                // values.
                line = line + ". " + string.Join(", ", options);
            }

            fields.Add(line);
        }

        return fields;
    }

    /// <summary>The field type as words; empty for plain values and drop-downs.</summary>
    private string KindWords()
    {
        switch (this.FieldType)
        {
            // An empty FieldType means a plain value, the same as text or number.
            case "":
            case "text":
            case "number":
            case "undefined":
            case "userdefined":
                return string.Empty;
            default:
                // Unknown field types become words, e.g. "list_of_grades" turns into "list of
                // grades".
                return this.FieldType.Replace('_', ' ');
        }
    }

    /// <summary>
    /// Resolve text as a model would state it — a label, or a raw stored value — against this
    /// attribute's <see cref="P:TeklaMcpServer.Semantic.UdaDefinition.Options" />: exact first, then any <i>one</i> label that says it
    /// without caring about case. Null on no match, and on <i>more than one</i> — handing back
    /// the first of several is this helper choosing for the model by a rule nobody wrote.
    /// </summary>
    public UdaOption? MatchOption(string text)
    {
        // A value match wins outright even if some other option's label would also match the text.
        foreach (UdaOption candidate in this.Options)
        {
            if (this.ValueEquals(candidate.Value, text))
            {
                return candidate;
            }
        }

        UdaOption? labelled = null;
        foreach (UdaOption candidate in this.Options)
        {
            // An option without a label can only ever match by value.
            if (candidate.Label.Length == 0)
            {
                continue;
            }

            // Only the given text is trimmed; a stored label with surrounding spaces never
            // matches.
            if (!string.Equals(candidate.Label, text.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (labelled is not null)
            {
                // Two labels equal up to case make the text ambiguous, so no option is chosen
                // instead of the first.
                return null;
            }

            labelled = candidate;
        }

        return labelled;
    }

    /// <summary>Value equality the way an attribute's <see cref="P:TeklaMcpServer.Semantic.UdaDefinition.DataType" /> means it: numbers as numbers.</summary>
    private bool ValueEquals(string stored, string given)
    {
        switch (this.DataType)
        {
            case "int":
                // Invariant culture, so "1,5" or a thousands separator fails to parse and the
                // values are never equal.
                if (int.TryParse(stored, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int storedInt)
                    && int.TryParse(given, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int givenInt))
                {
                    return storedInt == givenInt;
                }

                // If either side fails to parse, the int and double cases fall through to false,
                // never to a string comparison.
                break;
            case "double":
                if (double.TryParse(stored, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double storedDouble)
                    && double.TryParse(given, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double givenDouble))
                {
                    // The dropdown is read as a string, and a model types what it was shown —
                    // "450" against a stored "450.0". A tolerance because the stored value comes
                    // through formatting, not a round-trip parse.
                    return Math.Abs(storedDouble - givenDouble) < 1e-9;
                }

                break;
            case "string":
                // An unrecognised DataType also ends as false, so only labels can match for it.
                return string.Equals(stored, given, StringComparison.Ordinal);
        }

        return false;
    }
}
