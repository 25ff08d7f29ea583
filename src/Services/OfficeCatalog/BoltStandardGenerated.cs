namespace TeklaMcpServer.Services.OfficeCatalog;

using System.Collections.Generic;

// The result of a generated bolt standard: the catalog text, the preview table per size and the notes.
public sealed class BoltStandardGenerated
{
    /// <summary>
    /// The count of type 1 rows only; nut and washer rows are not counted, so it is at most
    /// MaxBolts.
    /// </summary>
    public int Bolts { get; set; }

    /// <summary>
    /// Null when the request said washer none; NutStandard is always set.
    /// </summary>
    public string? WasherStandard { get; set; }

    public string Text { get; set; } = string.Empty;

    public List<BoltSizeRowDto> Table { get; set; } = new List<BoltSizeRowDto>();

    public List<string> Notes { get; set; } = new List<string>();

    public string NutStandard { get; set; } = string.Empty;

    public string ShortName { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;
}
