/*
 * Immutable record gathering numbering settings as strings, nullable flags and nested records,
 * plus lists of unreadable items and notes. Under record equality, the list and dictionary members
 * compare by reference, not by their contents.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Nullable booleans can carry an unknown value as null instead of false; ValueSources and
    /// LogRun default to null, so callers may omit them.
    /// </summary>
    public sealed record NumberingSettingsDto(
        string Source,
        string AsOf,
        string RunBy,
        string Scope,
        bool? ReuseOldNumbers,
        bool? CheckForStandardParts,
        string New,
        string Modified,
        NumberingModifiedFlagsDto ModifiedRaw,
        NumberingCompareDto Compare,
        NumberingTolerancesDto Tolerances,
        bool? AutomaticCloning,
        bool? SynchronizeWithMasterModel,
        bool? SaveBeforeNumbering,
        bool? SaveAfterNumbering,
        bool? SwitchMultiNumber,
        bool? NumberRebarSetTaperedGroups,
        string UiNote,
        IReadOnlyList<string> NotReadable,
        IReadOnlyList<string> Notes,
        string LogFile,
        IReadOnlyDictionary<string, string> ValueSources = null,
        string LogRun = null);
}
