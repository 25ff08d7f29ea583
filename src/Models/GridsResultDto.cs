namespace TeklaMcpServer.Models
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Result shape for grid enumeration.
    /// </summary>
    /// <param name="Count">Number of grids returned.</param>
    /// <param name="Grids">Enumerated grids.</param>
    /// <param name="RadialGrids">
    /// Optional radial grids.
    /// Null is omitted from the wire payload.
    /// </param>
    /// <param name="Message">Optional user-facing message.</param>
    public sealed record GridsResultDto(
        int Count,
        IReadOnlyList<GridDto> Grids,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<RadialGridDto>? RadialGrids,
        string? Message);
}
