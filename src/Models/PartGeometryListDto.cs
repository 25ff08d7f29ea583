/*
 * Immutable result record holding part geometry objects, a count, failures and a message.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record PartGeometryListDto(
        int Count,
        int Failed,
        IReadOnlyList<object> Parts,
        string Message);
}
