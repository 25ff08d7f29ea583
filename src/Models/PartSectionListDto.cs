/*
 * Immutable result record holding section objects, a count, a failure count and a message.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record PartSectionListDto(
        int Count,
        int Failed,
        IReadOnlyList<object> Sections,
        string Message);
}
