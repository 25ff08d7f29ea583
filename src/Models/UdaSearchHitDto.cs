using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>A single known option of an enumeration-type UDA.</summary>
/// <param name="Value">The option's underlying value as a string.</param>
/// <param name="Label">The option's human-readable label.</param>
public sealed record UdaOptionDto(string Value, string Label);

/// <summary>
///     A single hit from the UDA catalogue, as returned by <c>tm_find_udas</c>.
/// </summary>
/// <param name="Name">The UDA's internal name — the value you set, get, and pass to presets.</param>
/// <param name="Type">The Tekla property type: String, Int, Double, Enumeration, Boolean, VectorDecimal3.</param>
/// <param name="Label">The human-readable UDA label, or null when Tekla has none.</param>
/// <param name="FieldType">The format constructor used to build the looked-up UDA.</param>
/// <param name="Level">The provenance of the entry: system, xml catalogue, discovered, or synthetic.</param>
/// <param name="ReadOnly">True for computed / protected UDAs that cannot be set.</param>
/// <param name="Hidden">True for UDAs flagged hidden in the catalogue.</param>
/// <param name="ObjectTypes">
///     Object types the UDA is known to apply to. <c>"Any"</c> means generic / all objects.
/// </param>
/// <param name="OptionCount">The number of enumeration options, for ranking without expanding the list.</param>
/// <param name="Options">The enumeration options, or an empty array for non-enumeration UDAs.</param>
/// <param name="Default">The catalogue default value, or null when the entry declares none.</param>
/// <param name="Score">The hybrid-search relevance score, present only for a keyword query.</param>
public sealed record UdaSearchHitDto(
    string Name,
    string Type,
    string Label,
    string FieldType,
    string Level,
    bool ReadOnly,
    bool Hidden,
    IReadOnlyList<string> ObjectTypes,
    int OptionCount,
    IReadOnlyList<UdaOptionDto> Options,
    string Default,
    double? Score);
