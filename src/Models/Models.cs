/*
 * Defines immutable records for the outcome of a plate corner chamfer/fillet edit, with per-plate
 * results nested inside one overall result. Optional area figures and notes are dropped from the
 * serialized JSON when they are null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models {
/// <summary>
/// Result envelope for plate corner chamfer/fillet.
/// Each plate carries an array of <see cref="PlateCornerChangeDto"/> so a plate
/// can carry chamfers AND fillets together in a single call.
/// </summary>
public sealed record PlateCornerPlateDto(
    string Guid,
    int Id,
    string PartType,
    string Outcome,
    string Message,
    IReadOnlyList<PlateCornerChangeDto> Changes,
    IReadOnlyList<PlateCornerDto> Corners,
    double? OutlineAreaBefore = null,
    double? OutlineAreaAfter = null,
    double? SectionAreaBefore = null,
    double? SectionAreaAfter = null,
    double? ExpectedAreaDrop = null,
    string AreaCheck = null) {
    /// <summary>
    /// Each optional positional parameter is redeclared as an explicit property and initialized
    /// from that parameter, so the WhenWritingNull attribute can sit on it. A null value is then
    /// left out of the JSON rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? OutlineAreaBefore { get; init; } = OutlineAreaBefore;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? OutlineAreaAfter { get; init; } = OutlineAreaAfter;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SectionAreaBefore { get; init; } = SectionAreaBefore;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SectionAreaAfter { get; init; } = SectionAreaAfter;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ExpectedAreaDrop { get; init; } = ExpectedAreaDrop;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string AreaCheck { get; init; } = AreaCheck;
    /// <summary>
    /// Notes is not a constructor parameter. It stays null, and out of the JSON, unless set with an
    /// object initializer or a with expression.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string> Notes { get; init; }
}

/// <summary>
/// Wraps the per-plate results with an overall summary and message; these members carry no ignore
/// attribute of their own.
/// </summary>
public sealed record PlateCornerChamferResultDto(
    EditSummaryDto Summary,
    IReadOnlyList<PlateCornerPlateDto> Plates,
    string Message);
}
