namespace TeklaMcpServer.Services;

using System.Collections.Generic;
using TeklaMcpServer.Models;

/// <summary>
/// One-component-insert recipe, shaped to match the per-component
/// <c>insert_*_component</c> tools so the batch tool can share a single
/// execution path. Catalog-attribute
/// tools (Connection / Detail etc.) inject the GUID-keyed attribute pairs
/// directly into <see cref="Attributes"/>; spatial tools resolve names +
/// dimensions server-side and push synthetic PX/PY/PZ/Angle pairs.
///
/// Single-view tools (current <c>insert_detail_component</c>) are normalized
/// through <see cref="PrimaryGuids"/> at construction time; the per-tool
/// PrimaryViewFamily allow-list still applies via the existing validator.
/// </summary>
public sealed record ComponentInsertSpec(
    string Kind,
    string Name,
    int Number,
    string AttributesFile,
    IReadOnlyList<ParsedComponentAttribute> Attributes,
    IReadOnlyList<ComponentInputDto> Inputs,
    IReadOnlyList<string> PrimaryGuids,
    IReadOnlyList<string> SecondaryGuids,
    PointDto? ReferencePoint,
    string PositionType,
    string AutoDirectionType,
    string DetailType,
    PointDto? UpVector);
