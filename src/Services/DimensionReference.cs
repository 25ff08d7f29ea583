/*
 * Holds a labelled number and a flag as an immutable record.
 */
namespace TeklaMcpServer.Services;

/// <summary>
/// Instances with equal fields compare equal.
/// </summary>
internal sealed record DimensionReference(string Label, double Value, bool Locates);
