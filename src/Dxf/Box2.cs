namespace TeklaMcpServer.Dxf;

/// <summary>An axis-aligned rectangle, two opposite corners.</summary>
/// <param name="A">First corner.</param>
/// <param name="B">The opposite corner.</param>
internal readonly record struct Box2(DxfVec A, DxfVec B);
