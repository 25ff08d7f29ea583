/*
 * Bundles one read of UdaDefinition entries with its elapsed milliseconds, a truncation flag and
 * warnings.
 */
using System.Collections.Generic;
using TeklaMcpServer.Semantic;

namespace TeklaMcpServer.Services
{
    public sealed record UdaCatalogRead(
        IReadOnlyList<UdaDefinition> Definitions,
        long ElapsedMs,
        bool Truncated,
        IReadOnlyList<string> Warnings);
}
