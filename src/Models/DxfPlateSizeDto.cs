/*
 * Immutable record pairing a size text and shape label with an integer count.
 */
namespace TeklaMcpServer.Models;

public sealed record DxfPlateSizeDto(
    string Size,
    string Shape,
    int Count);
