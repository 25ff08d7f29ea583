/*
 * Immutable record pairing a reason label with a count, used in ExpectedByReason lists.
 */
namespace TeklaMcpServer.Models
{
    public sealed record ClashReasonCountDto(
        string Reason,
        int Count);
}
