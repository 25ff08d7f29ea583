/*
 * Immutable record pairing a drawing object type with its object count.
 */
namespace TeklaMcpServer.Models;

public sealed record DrawingObjectTypeCountDto(string Type, int Count);
