using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Learn
{
    // What DrawingReadOperations reads off one drawing, and the drawing practice DrawingProfileBuilder
    // learns from many (saved by DrawingProfileStore, told by DrawingKnowledge).

    /// <summary>One drawing as read: what it is, its sheet, status and title, its main part, every
    /// object on it by type, and its views.</summary>
    public sealed class DrawingReadout
    {
        public string Guid { get; set; } = string.Empty;
        public string Handle { get; set; }
        public string Mark { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>The drawing type letter: A, W, G, C or M.</summary>
        public string Type { get; set; } = string.Empty;
        public double SheetWidth { get; set; }
        public double SheetHeight { get; set; }
        /// <summary>The sheet's size name (A1, A3, ...).</summary>
        public string Sheet { get; set; } = string.Empty;
        public string Title1 { get; set; }
        public string Title2 { get; set; }
        public string Title3 { get; set; }
        /// <summary>Its up-to-date status as Tekla names it.</summary>
        public string Status { get; set; } = string.Empty;
        public bool Issued { get; set; }
        public bool ReadyForIssue { get; set; }
        public string ModifiedUtc { get; set; }
        public string CreatedUtc { get; set; }
        public bool EditedAfterCreate { get; set; }
        /// <summary>Read with its marks, dimensions and texts, not only its views.</summary>
        public bool Deep { get; set; }
        /// <summary>The read stopped at its time box: it does not count as read in full.</summary>
        public bool Partial { get; set; }
        /// <summary>Read deep and to the end.</summary>
        [JsonIgnore]
        public bool ReadInFull => Deep && !Partial;
        public DrawingMainPart Main { get; set; }
        /// <summary>Every object on the sheet and in its views, by type name.</summary>
        public Dictionary<string, int> Counts { get; set; } = new Dictionary<string, int>();
        public List<DrawingViewReadout> Views { get; set; } = new List<DrawingViewReadout>();
        public List<string> Texts { get; set; }
        /// <summary>How many saved versions of the drawing's file there are, and who made it.</summary>
        public int? FileVersions { get; set; }
        public string Author { get; set; }
        /// <summary>The view settings files the drawing's file names.</summary>
        public List<string> ViewSettingsSeen { get; set; }
        public List<string> Notes { get; set; }
    }

    /// <summary>One view of a drawing: what it is, its scale, where it stands on the paper, which way it looks,
    /// whether it prints on the sheet, and (read deep) what it shows.</summary>
    public sealed class DrawingViewReadout
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string ViewType { get; set; }
        public double? Scale { get; set; }
        public bool Shortened { get; set; }
        /// <summary>The view's box on the paper: min x, min y, max x, max y (mm).</summary>
        public double[] PaperBox { get; set; }
        /// <summary>plan, elevation or other.</summary>
        public string Facing { get; set; }
        /// <summary>The heights a plan looks between.</summary>
        public double? FromZ { get; set; }
        public double? ToZ { get; set; }
        /// <summary>Whether the view prints on the sheet; null when that could not be told.</summary>
        public bool? OnSheet { get; set; }
        public string OnSheetBy { get; set; }
        public DrawingViewContent Content { get; set; }
    }

    /// <summary>What one view shows, counted: its parts, bolts, marks (by content and what they point at),
    /// dimensions and the marks of levels, sections, details and welds.</summary>
    public sealed class DrawingViewContent
    {
        public int Parts { get; set; }
        public int Bolts { get; set; }
        public int Grids { get; set; }
        public int LevelMarks { get; set; }
        public int SectionMarks { get; set; }
        public int DetailMarks { get; set; }
        public int? WeldMarks { get; set; }
        public int MarksReal { get; set; }
        public int MarksEmpty { get; set; }
        public int MarksHidden { get; set; }
        public List<DrawingMarkKind> Marks { get; set; }
        /// <summary>The members the view's marks point at, counted by assembly, name, role and profile.</summary>
        public List<DrawingMemberCount> MarkedMembers { get; set; }
        public DrawingDimensions Dimensions { get; set; }
    }

    /// <summary>The object a drawing is of: its part (or the main part of its assembly).</summary>
    public sealed class DrawingMainPart
    {
        public int? ModelId { get; set; }
        public string Name { get; set; }
        public string Assembly { get; set; }
        /// <summary>The parts of the assembly, for an assembly drawing.</summary>
        public int? AssemblyParts { get; set; }
        public string Role { get; set; }
        public string Profile { get; set; }
        public string Material { get; set; }
        public double? LengthMm { get; set; }
    }

    /// <summary>The drawing practice of a model: its drawing families, the GA sheets and scales, and the
    /// settings files saved under it.</summary>
    public sealed class DrawingProfile
    {
        public string Model { get; set; } = string.Empty;
        public string LearnedUtc { get; set; } = string.Empty;
        public int DrawingsInModel { get; set; }
        public int DrawingsRead { get; set; }
        public int DrawingsReadDeep { get; set; }
        public List<DrawingFamily> Families { get; set; } = new List<DrawingFamily>();
        public List<DrawingGaSheet> GaSheets { get; set; } = new List<DrawingGaSheet>();
        public List<DrawingNamedCount> GaScales { get; set; } = new List<DrawingNamedCount>();
        public List<DrawingSettingsFile> Settings { get; set; } = new List<DrawingSettingsFile>();
        /// <summary>Drawings that were not read, and why.</summary>
        public List<string> LeftOut { get; set; } = new List<string>();
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>The drawings of one type and name: how they are usually done (sheet, scale, view set), how
    /// many sections, details, marks and dimension sets they carry, and the ones that differ.</summary>
    public sealed class DrawingFamily
    {
        public string Type { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Count { get; set; }
        public int DeepRead { get; set; }
        public int Issued { get; set; }
        public int EditedAfterCreate { get; set; }
        public int ViewsOffSheet { get; set; }
        public List<DrawingNamedCount> Sheets { get; set; } = new List<DrawingNamedCount>();
        public List<DrawingNamedCount> Scales { get; set; } = new List<DrawingNamedCount>();
        public List<DrawingNamedCount> ViewSets { get; set; } = new List<DrawingNamedCount>();
        public DrawingRange Sections { get; set; }
        public DrawingRange Details { get; set; }
        public DrawingRange Marks { get; set; }
        public DrawingRange DimensionSets { get; set; }
        public List<DrawingNamedCount> Roles { get; set; } = new List<DrawingNamedCount>();
        public List<DrawingNamedCount> Profiles { get; set; } = new List<DrawingNamedCount>();
        public List<DrawingNamedCount> ViewSettingsSeen { get; set; } = new List<DrawingNamedCount>();
        public List<DrawingNamedCount> MarkContents { get; set; } = new List<DrawingNamedCount>();
        public List<DrawingNamedCount> Texts { get; set; } = new List<DrawingNamedCount>();
        public List<DrawingSheetLength> LengthBySheet { get; set; } = new List<DrawingSheetLength>();
        public List<string> SettingsFiles { get; set; } = new List<string>();
        public List<string> Outliers { get; set; } = new List<string>();
        public List<string> Examples { get; set; } = new List<string>();
    }

    /// <summary>One GA sheet: its mark, name and sheet, its printed views and texts.</summary>
    public sealed class DrawingGaSheet
    {
        public string Mark { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Sheet { get; set; } = string.Empty;
        public int ViewsOffSheet { get; set; }
        public List<DrawingViewReadout> Views { get; set; } = new List<DrawingViewReadout>();
        public List<string> Texts { get; set; }
    }

    /// <summary>A value and how many drawings (or views, marks) have it.</summary>
    public sealed class DrawingNamedCount
    {
        public string Name { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    /// <summary>The least, median and most of a count over drawings.</summary>
    public sealed class DrawingRange
    {
        public double Min { get; set; }
        public double Median { get; set; }
        public double Max { get; set; }
    }

    /// <summary>The main parts' lengths drawn on one sheet size.</summary>
    public sealed class DrawingSheetLength
    {
        public string Sheet { get; set; } = string.Empty;
        public int Count { get; set; }
        public double MinMm { get; set; }
        public double MedianMm { get; set; }
        public double MaxMm { get; set; }
    }

    /// <summary>A drawing or view settings file saved under the model, as DrawingSettingsFiles reads it;
    /// a setting that is not in the file stays unset.</summary>
    public sealed class DrawingSettingsFile
    {
        public string File { get; set; } = string.Empty;
        /// <summary>assembly, part, GA, castUnit, multi or view.</summary>
        public string Kind { get; set; } = string.Empty;
        public string Description { get; set; }
        /// <summary>Why the file gives no settings; null when it is read.</summary>
        public string Problem { get; set; }
        public double? ViewScale { get; set; }
        public double? SectionMinDistance { get; set; }
        public string Layout { get; set; }
        public double? SheetWidth { get; set; }
        public double? SheetHeight { get; set; }
        public bool? AutoSize { get; set; }
        public bool? AutoScale { get; set; }
        public string ViewScales { get; set; }
        public string SectionScales { get; set; }
        public List<string> Views { get; set; }
    }
}
