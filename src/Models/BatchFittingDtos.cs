namespace TeklaMcpServer.Models;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// One fitting in a <c>create_fitting[]</c> batch. <c>Guids</c> carries one
/// or more part GUIDs to bundle into a single fitting. <c>Origin</c> is an
/// optional origin for the fitting. <c>AxisX</c> / <c>AxisY</c> give the
/// tool-local frame.
/// </summary>
public sealed record FittingItemDto(
    IReadOnlyList<string>? Guids = null,
    LocationDto? Origin = null,
    VectorDto? AxisX = null,
    VectorDto? AxisY = null) : IBatchItem
{
    /// <summary>Forward-compat sink for keys not in the schema.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>
/// One row of the per-item results array. Fields are sparse on failure.
/// </summary>
/// <param name="Index">0-based position in the input array.</param>
/// <param name="Ok">True when the item committed cleanly.</param>
/// <param name="Guid">Tekla GUID.</param>
/// <param name="Id">Tekla integer model id.</param>
/// <param name="Parts">Parts connected by this item.</param>
/// <param name="What">Feature identifier for the item.</param>
/// <param name="Check">Human-readable check string for the item.</param>
/// <param name="Warnings">Warnings raised while processing the item.</param>
/// <param name="Checks">Per-element one-line receipts.</param>
/// <param name="Error">Failure reason. Null on success.</param>
public sealed record BatchItemResultDto(
    int Index,
    bool Ok,
    string? Guid = null,
    int? Id = null,
    IReadOnlyList<string>? Parts = null,
    string? What = null,
    string? Check = null,
    IReadOnlyList<string>? Warnings = null,
    IReadOnlyList<string>? Checks = null,
    string? Error = null);

/// <summary>
/// Structured result for a batch create dispatch. Items is the positional
/// <see cref="BatchItemResultDto"/> per input slot.
/// </summary>
public sealed record BatchCreateResultDto(
    EditSummaryDto Summary,
    [property: JsonPropertyOrder(-1)] string? Message,
    IReadOnlyList<BatchItemResultDto> Items);

/// <summary>One row of <see cref="FittingBatchResultDto.Fittings"/>.</summary>
/// <param name="Item">0-based position in the input <c>create_fitting[]</c> array.</param>
/// <param name="Part">Part the batch grouped this fitting under.</param>
/// <param name="Ok">True when the item committed cleanly.</param>
/// <param name="Guid">Tekla GUID. Null on total item failure.</param>
/// <param name="End">Which face/end was fit.</param>
/// <param name="LengthChange">Length change made by the fitting.</param>
/// <param name="Error">Failure reason. Null on success.</param>
public sealed record FittingBatchRowDto(
    int Item,
    string Part,
    bool Ok,
    string? Guid = null,
    string? End = null,
    double? LengthChange = null,
    string? Error = null);

/// <summary>
/// Structured result for the <c>create_fitting[]</c> batch job. Per-item
/// outcomes are listed under <see cref="Fittings"/>.
/// </summary>
public sealed record FittingBatchResultDto(
    EditSummaryDto Summary,
    [property: JsonPropertyOrder(-1)] string? Message,
    IReadOnlyList<FittingBatchRowDto> Fittings);
