using System.Collections.Generic;

namespace TeklaMcpServer.Dxf;

/// <summary>A `.dxfedit read` ask: which entities to dump (by kind, layer, spatial region,
/// or block), the Origin and Scale to interpret them in, and the report cap.</summary>
/// <param name="Path">The DXF file to read.</param>
/// <param name="What">Entity kind names, or empty for every kind.</param>
/// <param name="Origin">The Origin read values are expressed in (the `origin` clause), or
/// (0, 0) to keep the drawing frame unshifted.</param>
/// <param name="Scale">Multiplies read coordinates (the `scale` clause).</param>
/// <param name="Region">An XY rectangle to filter entities into or out of, or null for no
/// spatial filter.</param>
/// <param name="RegionInside">When <paramref name="Region"/> is present: true keeps entities
/// inside it, false keeps entities outside it (the CLI's `inside`/`outside` keyword).</param>
/// <param name="Layers">Layer filter, or empty for no layer filter (the CLI's `layer A,B`
/// clause).</param>
/// <param name="Blocks">Block-name filter for INSERT, or empty for no block filter.</param>
/// <param name="ExpandBlocks">When reading INSERT, whether block references are expanded into
/// their nested entities.</param>
/// <param name="Limit">The report cap.</param>
/// <param name="Widths">Optional width values; null or empty means none.</param>
/// <param name="MergeGap">If set, the gap used to merge entities into chains (`merge_gap`).</param>
/// <param name="Offset">How many records to skip before reporting (CLI `offset`).</param>
internal sealed record DxfReadRequest(
    string Path,
    IReadOnlyCollection<string> What,
    DxfVec Origin,
    double Scale,
    Box2? Region,
    bool RegionInside,
    IReadOnlyList<string> Layers,
    IReadOnlyList<string> Blocks,
    bool ExpandBlocks,
    int Limit,
    IReadOnlyList<double>? Widths = null,
    double? MergeGap = null,
    int Offset = 0);
