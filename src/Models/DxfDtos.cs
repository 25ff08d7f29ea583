/*
 * Records for a DXF drawing summary: the top-level summary nests per-layer rollups and block
 * records, and all of them reuse the shared extents and point records. Records are immutable, and
 * optional members default to null or zero when the caller leaves them out.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>Per-layer rollup.</summary>
    public sealed record DxfLayerDto(
        string Name,
        int Total,
        IReadOnlyDictionary<string, int> Counts,
        DxfExtentsDto Extents,
        int? Color = null,
        bool? Off = null,
        bool? Frozen = null);

    /// <summary>
    /// Every optional member defaults to null, and only ResultScale is serialized through
    /// DxfNumberJsonConverter.
    /// </summary>
    public sealed record DxfBlockDto(
        string Name,
        int EntityCount,
        IReadOnlyDictionary<string, int> Counts,
        int InsertCount,
        DxfXYDto BasePoint,
        DxfExtentsDto Extents,
        IReadOnlyList<string>? Nested = null,
        IReadOnlyList<DxfItemDto>? Entities = null,
        bool? Used = null,
        bool? FarFromBase = null,
        DxfExtentsDto? Placement = null,
        [property: JsonConverter(typeof(DxfNumberJsonConverter))]
        double? ResultScale = null);
    /// <summary>
    /// BlocksDefined is an integer held apart from the Blocks list, so the two need not agree;
    /// UnusedBlocks defaults to zero.
    /// </summary>
    public sealed record DxfSummaryDto(
        IReadOnlyDictionary<string, int> EntityCounts,
        DxfExtentsDto Extents,
        IReadOnlyList<DxfLayerDto> Layers,
        IReadOnlyDictionary<string, int> InsertCounts,
        int BlocksDefined,
        IReadOnlyList<DxfBlockDto> Blocks,
        bool BlocksTruncated,
        int UnusedBlocks = 0);
}
