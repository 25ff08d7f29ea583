using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// The validated cut locations for one member: where to cut, whether they come from grid
/// lines or levels, the grid lines used, the tolerance and the margin kept from the
/// member's ends.
/// </summary>
internal sealed record ValidatedSplit(
    IReadOnlyList<LocationDto> At,
    bool AtGrid,
    bool AtLevels,
    IReadOnlyList<string> GridLines,
    double Tolerance,
    double EndMargin);

/// <summary>
/// The combine counterpart of ValidatedSplit, carrying the pairs, the tolerance and the Force flag
/// together once validated.
/// </summary>
internal sealed record ValidatedCombine(
    IReadOnlyList<(string a, string b)> Pairs,
    double Tolerance,
    bool Force);
