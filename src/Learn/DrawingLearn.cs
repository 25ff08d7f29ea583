/*
 * Plain data holders for learned drawing setups: a DrawingChoice keeps one setting with its
 * counts, strength and alternatives, a DrawingSuggestion gathers such choices with ranges and
 * lists for a new drawing, and a DrawingFinding records one problem on one drawing. They hold
 * values only and contain no logic.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Learn
{
    /// <summary>One learned drawing setting and the evidence behind it.</summary>
    public sealed class DrawingChoice
    {
        /// <summary>
        /// String properties here start empty rather than null, so readers can use them without a
        /// null check.
        /// </summary>
        public string Value { get; set; } = string.Empty;  public string Strength { get; set; } = string.Empty;
        public int Count { get; set; }  public int Of { get; set; }
        /// <summary>
        /// No default, so Others stays null until a caller sets it.
        /// </summary>
        public List<string> Others { get; set; }
    }

    /// <summary>A suggested setup for a new drawing, learned from earlier drawings.</summary>
    public sealed class DrawingSuggestion
    {
        public int BasedOn { get; set; }
        public string Type { get; set; } = string.Empty;    public string Family { get; set; } = string.Empty;
        public string MatchedBy { get; set; } = string.Empty;
        /// <summary>
        /// Notes is the only list created up front; every other list and choice here stays null
        /// unless assigned.
        /// </summary>
        public List<string> Notes { get; set; } = new List<string>();
        public DrawingChoice Sheet { get; set; }
        public DrawingChoice Scale { get; set; }
        public DrawingChoice Views { get; set; }
        public string SheetForLength { get; set; }
        public DrawingRange Sections { get; set; }  public DrawingRange Details { get; set; }  public DrawingRange Marks { get; set; }
        public DrawingRange DimensionSets { get; set; }     public int ReadInFull { get; set; }
        public List<string> MarkContents { get; set; }      public List<string> SettingsFiles { get; set; }  public List<string> ViewSettingsSeen { get; set; }
        public List<string> Examples { get; set; }
        public List<string> GaSheets { get; set; } public List<string> GaScales { get; set; }
    }
    /// <summary>One problem found on one drawing.</summary>
    public sealed class DrawingFinding
    {
        /// <summary>
        /// Name has no default and may be null, unlike the other strings in this class.
        /// </summary>
        public string Name { get; set; }
        public string Drawing { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
