using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Monitor
{
    /// <summary>Which part of the open model the scan reads.</summary>
    internal sealed record LearnScopeChoice(
        LearnScopeKind Kind,
        IReadOnlyList<string> PhaseNumbers,
        string Filter,
        string GridFrom,
        string GridTo)
    {
        public static LearnScopeChoice WholeModel => new(LearnScopeKind.Whole, Array.Empty<string>(), null, null, null);

        /// <summary>The value for the scan's scope argument.</summary>
        public string ToArgument() => Kind switch
        {
            LearnScopeKind.Selection => "selection",
            LearnScopeKind.Phases => "phases:" + string.Join(",", PhaseNumbers),
            LearnScopeKind.Filter => "filter:" + Filter,
            LearnScopeKind.Grid => "grid:" + GridFrom + ":" + GridTo,
            _ => "whole"
        };

        /// <summary>Why the current choice cannot run, or null when it can.</summary>
        public string Problem()
        {
            switch (Kind)
            {
                // The first matching case wins, so the blank check for grid ends runs before the
                // ':' check and Contains is never called on null.
                case LearnScopeKind.Phases when PhaseNumbers.Count == 0: return "Tick at least one phase.";
                case LearnScopeKind.Filter when string.IsNullOrWhiteSpace(Filter): return "Choose a saved selection filter.";
                case LearnScopeKind.Grid when string.IsNullOrWhiteSpace(GridFrom) || string.IsNullOrWhiteSpace(GridTo):
                    return "Give both ends of the grid range (for example A/1 and F/8).";
                // A ':' inside a reference would mix with the separator in "grid:from:to".
                case LearnScopeKind.Grid when GridFrom.Contains(':') || GridTo.Contains(':'):
                    return "A grid reference has no ':' (write A/1, not A:1).";
                default: return null;
            }
        }
    }

    /// <summary>
    /// What the Monitor sends to the scan: a count, or a scan of a scope.
    /// </summary>
    internal sealed class LearnRequest
    {
        public bool CountOnly { get; init; }
        /// <summary>
        /// With no scope given, a request reads the whole model.
        /// </summary>
        public LearnScopeChoice Scope { get; init; } = LearnScopeChoice.WholeModel;
        public string Library { get; init; }
        public string Part { get; init; }
        public bool Replace { get; init; }
        /// <summary>
        /// Null leaves the cap to the scan's own defaults.
        /// </summary>
        public int? MaxParts { get; init; }
        public int? TimeBudgetSeconds { get; init; }

        /// <summary>True: read drawings (open model) rather than the model.</summary>
        public bool Drawings { get; init; }
        /// <summary>Drawings only: a drawing type to restrict to, or null.</summary>
        public string DrawingType { get; init; }
        /// <summary>Drawings only.</summary>
        public int? DeepPerFamily { get; init; }
        public bool Refresh { get; init; }
    }

    /// <summary>One phase in the chooser: number, name and how many parts keep it.</summary>
    internal sealed record LearnPhaseInfo(string Number, string Name, int Parts);
}
