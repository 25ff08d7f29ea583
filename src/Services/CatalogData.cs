using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    /// <summary>A catalog profile entry as shown to the AI fallback and persisted in its cache.</summary>
    public sealed record CatalogProfileEntry(string Name, string TeklaType, string SubType);

    /// <summary>
    /// A catalog profile entry prepared for deterministic matching: parsed prefix/numbers/suffix
    /// and the detected physical family.
    /// </summary>
    public sealed record PreparedProfileEntry(
        string Name,
        string TeklaType,
        string SubType,
        string PrefixKey,
        IReadOnlyList<double> Numbers,
        string Suffix,
        string Family);
}
