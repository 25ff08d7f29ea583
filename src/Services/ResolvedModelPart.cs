/*
 * Immutable record pairing an optional input string with a nullable model id and error.
 */
namespace TeklaMcpServer.Services;

public sealed record ResolvedModelPart(
    string? Input,
    int? ModelId,
    string? Error);
