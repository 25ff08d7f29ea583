namespace TeklaMcpServer.Models;

/// <summary>
/// Boolean flags describing which numbering attributes participate in
/// numbering-series comparison.
/// </summary>
/// <param name="Holes">Whether hole attributes participate in comparison.</param>
/// <param name="PartName">Whether part names participate in comparison.</param>
/// <param name="BeamOrientation">Whether beam orientation participates in comparison.</param>
/// <param name="ColumnOrientation">Whether column orientation participates in comparison.</param>
/// <param name="AssemblyName">Whether assembly names participate in comparison.</param>
/// <param name="AssemblyPhase">Whether assembly phases participate in comparison.</param>
/// <param name="ReinforcingBars">Whether reinforcing bar attributes participate
/// in comparison.</param>
/// <param name="EmbeddedObjects">Whether embedded object attributes participate
/// in comparison.</param>
/// <param name="SurfaceTreatment">Whether surface treatment attributes participate
/// in comparison.</param>
/// <param name="Welds">Whether weld attributes participate in comparison.</param>
public sealed record NumberingCompareDto(
    bool? Holes,
    bool? PartName,
    bool? BeamOrientation,
    bool? ColumnOrientation,
    bool? AssemblyName,
    bool? AssemblyPhase,
    bool? ReinforcingBars,
    bool? EmbeddedObjects,
    bool? SurfaceTreatment,
    bool? Welds);
