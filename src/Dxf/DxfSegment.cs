namespace TeklaMcpServer.Dxf;

/// <summary>
/// A single straight boundary segment from <c>A</c> to <c>B</c>, tagged with
/// the layer it lies on and the id of the entity it came from.
/// </summary>
internal sealed record DxfSegment(DxfVec A, DxfVec B, string Layer, string Id);
