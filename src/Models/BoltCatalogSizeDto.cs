/*
 * Describes one bolt size with its available lengths, their count and range.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record BoltCatalogSizeDto(
        double Size,
        int LengthCount,
        double? MinLength,
        double? MaxLength,
        IReadOnlyList<double> Lengths);
}
