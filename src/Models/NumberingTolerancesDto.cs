namespace TeklaMcpServer.Models;

/// <summary>
/// Numbering tolerance values.
/// </summary>
/// <param name="Steel">Steel-object tolerance.</param>
/// <param name="Concrete">Concrete-object tolerance.</param>
/// <param name="Rebar">Reinforcing-bar tolerance.</param>
/// <param name="Other">Tolerance for other object types.</param>
/// <param name="LegacyTolerance">Legacy tolerance value.</param>
/// <param name="WeldSeamProperty">Weld-seam property value.</param>
public sealed record NumberingTolerancesDto(
    double? Steel,
    double? Concrete,
    double? Rebar,
    double? Other,
    double? LegacyTolerance,
    double? WeldSeamProperty);
