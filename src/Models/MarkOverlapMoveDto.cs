/*
 * Immutable record reporting one mark moved off an overlap: the offset applied, plus optional box
 * corners before, right after and on read-back.
 */
namespace TeklaMcpServer.Models
{
    public sealed record MarkOverlapMoveDto(
        int? Id,
        int? OverlappingWithId,
        bool Success,
        double MoveX,
        double MoveY,
        string Message,
        double? BoxMinXBefore = null,
        double? BoxMinYBefore = null,
        double? BoxMinXAfterImmediate = null,
        double? BoxMinYAfterImmediate = null,
        int? ViewId = null,
        double? BoxMinXReadBack = null,
        double? BoxMinYReadBack = null);
}
