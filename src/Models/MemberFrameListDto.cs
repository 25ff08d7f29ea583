/*
 * Immutable result record holding frame objects, a count, a failure count and a message.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record MemberFrameListDto(
        int Count,
        int Failed,
        IReadOnlyList<object> Frames,
        string Message);
}
