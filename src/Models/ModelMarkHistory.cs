using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One recorded numbering run — across the model as a whole or narrowed to one component
    /// (<paramref name="Scope"/>): when it happened, who did it, how many objects it touched,
    /// and what changed.
    /// </summary>
    public sealed record NumberingRunDto(
        string Started,
        string RunBy,
        string Finished,
        string Scope,
        int? Parts,
        int? ReinforcingBars,
        int? Assemblies,
        int Transitions,
        int FirstMarks,
        int Renumbered,
        int Kept,
        IReadOnlyList<string> RenumberedExamples,
        IReadOnlyList<string> SettingsChanged,
        string Recorded = null);

    /// <summary>One part, assembly or reinforcing bar's numbering trail.</summary>
    public sealed record NumberingObjectHistoryDto(
        string Guid,
        string Asked,
        string Kind,
        IReadOnlyList<NumberingTransitionDto> Transitions);

    /// <summary>
    /// One change of number, on one numbering series: <paramref name="From"/> / <paramref name="To"/> are
    /// entire mark strings.
    /// </summary>
    public sealed record NumberingTransitionDto(string Run, string Series, string From, string To);
}
