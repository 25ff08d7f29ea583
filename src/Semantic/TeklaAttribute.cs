using System;
using System.Collections.Generic;
using System.Linq;


namespace TeklaMcpServer.Semantic;

/// <summary>
/// One row from the Tekla attribute catalogue: its name, data type and unit, the object types it
/// applies to, its authored label and description, and where it comes from.
/// </summary>
public sealed record TeklaAttribute(
    string Name,
    string DataType,
    string UnitType,
    string Unit,
    IReadOnlyList<string> ObjectTypes,
    string Label,
    string Description,
    string Source,
    IReadOnlyList<string> DirectObjectTypes = null,
    IReadOnlyList<string> Traversals = null)
{
    /// <summary>
    /// Whether this attribute can be put on an object of the given object type.
    /// An attribute with no object types at all is returned for every object type rather than hidden.
    /// </summary>
    public bool AppliesTo(string objectType)
        => ObjectTypes.Count == 0
           || ObjectTypes.Contains(objectType, StringComparer.OrdinalIgnoreCase);
 
    /// <summary>
    /// The text that gets embedded for retrieval: the humanised name, the Label when it adds something
    /// to the name, the Description, and the unit type with its unit.
    /// </summary>
    public string ToEmbeddingText()
    {
        // Name is never dropped: the Label sits next to it rather than replacing it, so neither
        // vocabulary is lost.
        string text = Humanise(Name);
        // Label is compared against the raw Name, which SaysTheSameAs splits into words itself.
        if (!string.IsNullOrWhiteSpace(Label) && !SaysTheSameAs(Label, Name))
            text += ". " + Label;
        if (!string.IsNullOrWhiteSpace(Description))
            text += ". " + Description;
 
        // The unit type and unit, so that a query can find an attribute by its dimension.
        if (!string.IsNullOrWhiteSpace(UnitType))
        {
            // For example, a unit type of "LENGTH" with unit "mm" adds ". length, in mm". The unit
            // is only added when a unit type is present.
            text += ". " + UnitType.ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(Unit))
                text += ", in " + Unit;
        }
 
        return text;
    }
 
    /// <summary>
    /// The retrieval text as separate views: the humanised name with its unit, the Label, the
    /// Description, and the joined text when there is more than the name.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> ToEmbeddingFields()
    {
        string name = Humanise(Name);
        // The unit is attached to the name view so a query about a dimension can match the name
        // alone.
        if (!string.IsNullOrWhiteSpace(UnitType))
        {
            name += ". " + UnitType.ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(Unit))
                name += ", in " + Unit;
        }

        var fields = new System.Collections.Generic.List<string>(3) { name };
        if (!string.IsNullOrWhiteSpace(Label) && !SaysTheSameAs(Label, Name))
            fields.Add(Label);
        if (!string.IsNullOrWhiteSpace(Description))
            fields.Add(Description);
        // The joined text is added only when a Label or Description is present; otherwise it would
        // repeat the name view with nothing new.
        if (fields.Count > 1)
            fields.Add(ToEmbeddingText());
        return fields;
    }
 
    /// <summary>parallel_distance_to_primary → "parallel distance to primary"</summary>
    public static string Humanise(string name)
        => name.Replace('_', ' ').Replace('.', ' ').ToLowerInvariant();

    /// <summary>
    /// Whether the Label merely restates the attribute's own name rather than adding a description.
    /// Compares the sets of case-insensitive words, split on spaces, underscores, dots, dashes and
    /// slashes, so "PARALLEL DISTANCE TO PRIMARY" restates PARALLEL_DISTANCE_TO_PRIMARY.
    /// </summary>
    internal static bool SaysTheSameAs(string label, string name)
    {
        var label_words = Words(label);
        var name_words = Words(name);
        // An empty label never counts as restating, even against an empty name; word order and
        // repeats are ignored, so "PRIMARY TO DISTANCE PARALLEL" still restates the name.
        return label_words.Count > 0 && label_words.SetEquals(name_words);
    }

    private static HashSet<string> Words(string text)
    {
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var w in text.Split(new[] { ' ', '_', '.', '-', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            words.Add(w);
        }
        return words;
    }
}
