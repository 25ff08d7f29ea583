/*
 * Immutable record; its value equality compares Symbols by list reference, not contents.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    public sealed record ParametricPrefixInfo(
        string Prefix,
        string TeklaType,
        string SubType,
        IReadOnlyList<string> Symbols,
        string ParameterString);
}
