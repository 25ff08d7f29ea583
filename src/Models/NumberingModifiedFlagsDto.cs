/*
 * Immutable value record holding two integer flags, ModifiedCompareToOld and KeepNumberIfPossible.
 */
namespace TeklaMcpServer.Models
{
    public sealed record NumberingModifiedFlagsDto(int ModifiedCompareToOld, int KeepNumberIfPossible);
}
