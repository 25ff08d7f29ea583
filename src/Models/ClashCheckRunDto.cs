/*
 * Immutable record of one run's timings and counts; its nullable members can be left unset.
 */
namespace TeklaMcpServer.Models
{
    public sealed record ClashCheckRunDto(
        double SecondsToStart,
        double? SecondsToDone,
        double SecondsTotal,
        int LateEventsIgnored,
        bool? StopAccepted,
        bool? SelectionRestored,
        string Options);
}
