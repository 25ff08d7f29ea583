namespace TeklaMcpServer.Services;

/// <summary>
/// Result of fitting a bolt layout.
/// <see cref="First"/> and <see cref="Second"/> are the layout's placement points;
/// <see cref="SpacingX"/> / <see cref="SpacingY"/> are the spacing strings.
/// </summary>
internal sealed record BoltLayoutFit(Vec3 First, Vec3 Second, string SpacingX, string SpacingY);
