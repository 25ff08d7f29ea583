using System.Collections.Generic;
namespace TeklaMcpServer.Services;

/// <summary>
/// Result of reading Tekla's profile library and parametric-profile prefixes.
/// </summary>
/// <param name="Complete"><c>false</c> when the read did not finish.</param>
/// <param name="Reused">Entries carried over rather than read.</param>
/// <param name="Added">Entries new in the library.</param>
/// <param name="Removed">Entries no longer in the library.</param>
public sealed record ProfileCatalogSnapshot(
    IReadOnlyList<PreparedProfileEntry> Library,
    IReadOnlyList<ParametricPrefixInfo> Parametric,
    bool Complete,
    double Seconds,
    bool FromCache,
    string Problem,
    int Reused = 0,
    int Added = 0,
    int Removed = 0);
