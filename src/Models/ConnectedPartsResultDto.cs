/*
 * Immutable record reporting the parts connected to one object; Truncated defaults to false when
 * omitted.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record ConnectedPartsResultDto(
        string Guid,
        string Name,
        string Profile,
        IReadOnlyList<ConnectedPartDto> Parts,
        string Message,
        bool Truncated = false);
}
