using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    /// <summary>The settings a numbering run used, as the log writes them. Lines the reader does
    /// not model are kept in OtherLines.</summary>
    public sealed record NumberingLogSettings(
        IReadOnlyDictionary<string, bool>? Compare,
        string? New,
        string? Modified,
        bool? AutomaticCloning,
        bool? SynchronizeWithMasterModel,
        double? Tolerance,
        double? SteelTolerance,
        double? ConcreteTolerance,
        double? RebarTolerance,
        double? WeldSeamPropertyTolerance,
        string? Scope,
        IReadOnlyList<string> OtherLines);

    /// <summary>A part or assembly whose mark a numbering run took from one value to another.</summary>
    public sealed record NumberingLogTransition(string Kind, string Guid, string Series, string From, string To)
    {
        /// <summary>The number part of a mark in the Prefix/N form (PSH/1). Null when there is no
        /// slash, or when the part after the last slash is not a number.</summary>
        public static int? NumberOf(string? mark)
        {
            // A null mark searches the empty string and finds no slash, so the Substring below
            // never runs on null.
            int i = (mark ?? string.Empty).LastIndexOf('/');
            // NumberStyles.None rejects signs, spaces and separators, so "PSH/-1" and "PSH/ 1"
            // give null; a mark ending in a slash gives null too.
            return i >= 0 && int.TryParse(mark!.Substring(i + 1),
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture,
                out int n) ? n : null;
        }

        /// <summary>The mark the object came from has the number nought.</summary>
        public bool IsFirstMark => NumberOf(From) == 0;

        /// <summary>The mark already had a number above nought, and the run gave the object a
        /// different mark.</summary>
        public bool IsRenumber =>
            NumberOf(From) is int n && n > 0 && !string.Equals(From, To, StringComparison.Ordinal);
    }

    /// <summary>One numbering run's entry in the log: its header, the settings, the counts, and
    /// the objects it numbered.</summary>
    public sealed class NumberingLogBlock
    {
        public DateTime? Started { get; set; }
        /// <summary>
        /// Holds the header date as the log wrote it, so it remains shown when Started could not be
        /// parsed.
        /// </summary>
        public string StartedText { get; set; } = string.Empty;
        public string? RunBy { get; set; }
        public string? FinishedText { get; set; }
        public NumberingLogSettings? Settings { get; set; }
        public int? Parts { get; set; }
        public int? ReinforcingBars { get; set; }
        public int? Assemblies { get; set; }
        public int Transitions { get; set; }
        /// <summary>
        /// Counts transitions whose From mark carries number nought, such as PSH/0.
        /// </summary>
        public int FirstMarks { get; set; }
        /// <summary>Transitions in which the object already carried a number and got another mark.</summary>
        public int Renumbered { get; set; }
        /// <summary>
        /// IsFirstMark and IsRenumber can both be false, as when a numbered mark stays the same.
        /// </summary>
        public int Kept { get; set; }
        /// <summary>Whether the run reported its result as applied; null when the log that was read
        /// does not say.</summary>
        public bool? Applied { get; set; }
        /// <summary>
        /// These are examples only, so their count need not match Renumbered.
        /// </summary>
        public List<NumberingLogTransition> RenumberedExamples { get; } = new();
        /// <summary>The settings rows as written.</summary>
        internal List<string> SettingLines { get; } = new();
    }

    /// <summary>
    /// What the numbering logs say: how many runs were read, the most recent runs, and every
    /// transition found.
    /// </summary>
    public sealed class NumberingLogRead
    {
        /// <summary>
        /// Counts every run read, which can exceed the runs kept in Last.
        /// </summary>
        public int Blocks { get; set; }
        public List<NumberingLogBlock> Last { get; } = new();
        /// <summary>Every transition, tagged with the run it was written in.</summary>
        public List<(NumberingLogBlock Run, NumberingLogTransition Tran)> ObjectTransitions { get; } = new();
    }
}
