using System;
using System.Collections.Generic;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services.OfficeCatalog
{
    /// <summary>
    /// An entry's entry.json: what it is, its revision and dates, who holds and who wrote it, where
    /// its properties came from, its properties, what it was copied from, and its native files.
    /// </summary>
    public sealed class OfficeCatalogEntryFile
    {
        public string Name { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public int Revision { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public string? Owner { get; set; }
        public string? OwnerName { get; set; }
        public string? Author { get; set; }
        public string? Source { get; set; }
        public string? RecordedBy { get; set; }
        public OfficeCatalogProperties? Properties { get; set; }
        public SharedBasedOn? BasedOn { get; set; }
        /// <summary>The native files beside entry.json, by file name.</summary>
        public List<string>? Files { get; set; }
    }

    /// <summary>
    /// The properties of an entry; each kind uses its own: a material its type, densities, modulus,
    /// Poisson's ratio, thermal dilatation, design code, aliases and lamella values; a shape its
    /// solid or source; a profile its source and parameter values; a bolt standard its source,
    /// sizes, lengths, grade, material, short name, head geometry, nut, washer and length range.
    /// </summary>
    public sealed class OfficeCatalogProperties
    {
        public string? Type { get; set; }
        public double? ProfileDensity { get; set; }
        public double? PlateDensity { get; set; }
        public double? Modulus { get; set; }
        public double? Poisson { get; set; }
        public double? Thermal { get; set; }
        public int? DesignCode { get; set; }
        public List<string>? Aliases { get; set; }
        public string? LamellaDirection { get; set; }
        public string? LamellaThickness { get; set; }
        public PluginShapeSolid? Solid { get; set; }
        public string? From { get; set; }
        public Dictionary<string, double>? Values { get; set; }
        public List<double>? Sizes { get; set; }
        public List<double>? Lengths { get; set; }
        public string? Grade { get; set; }
        public string? Material { get; set; }
        public string? ShortName { get; set; }
        public string? Geometry { get; set; }
        public string? Nut { get; set; }
        public string? Washer { get; set; }
        public double? MinLength { get; set; }
        public double? MaxLength { get; set; }
        public string? NutName { get; set; }
        public string? WasherName { get; set; }
    }

    /// <summary>What adding entries to a model did: a line each, the notes, the entries left for
    /// the next call's time box, the import folder used and the bolt standards replaced.</summary>
    public sealed class OfficeCatalogEnsureOutcome
    {
        public List<CatalogLineDto> Lines { get; } = new();
        public List<string> Notes { get; } = new();
        public int NotRun { get; set; }
        public string? ImportFolder { get; set; }
        public List<BoltReplacementDto> Replacements { get; } = new();
    }

    /// <summary>What a capture of the materials made by hand in a model found.</summary>
    public sealed class OfficeCatalogCaptureOutcome
    {
        public List<OfficeCatalogCapturedDto> Captured { get; } = new();
        public List<string> EnvironmentFiles { get; } = new();
        public int InEnvironment { get; set; }
        public int InLibrary { get; set; }
        public int ModelMaterials { get; set; }
        public string? ModelName { get; set; }
        public List<string> Notes { get; } = new();
        /// <summary>Why nothing could be captured, or null.</summary>
        public string? Refusal { get; set; }
    }

    /// <summary>One material captured from a model: its name and properties, the file it was
    /// exported to, a note, and whether saving it went through.</summary>
    public sealed class OfficeCatalogCapturedDto
    {
        public string Name { get; set; } = string.Empty;
        public OfficeCatalogProperties? Properties { get; set; }
        public string? ExportFile { get; set; }
        public string? Note { get; set; }
        public string? Saved { get; set; }
    }
}
