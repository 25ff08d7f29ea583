using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    // A grid as read back from a drawing: its identity, origin, per-axis coordinates and labels,
    // extensions, name, magnetism, font size and the grid lines built for it.
    internal sealed record GridFacts(
        string Id,
        string Guid,
        PointDto Origin,
        string CoordinateX,
        string CoordinateY,
        string CoordinateZ,
        string LabelX,
        string LabelY,
        string LabelZ,
        IReadOnlyList<double> Extensions,
        string Name,
        bool? IsMagnetic,
        double? FontSize,
        IReadOnlyList<GridLineDto> Built);

    // The single grid a connection build reads, with where it was taken from (`Source`), its
    // per-axis coordinates and labels kept as strings, the extensions past the outermost lines,
    // its origin, name, magnetism and font size.
    internal sealed record GridDefault(
        string Source,
        string CoordinateX,
        string CoordinateY,
        string? CoordinateZ,
        string LabelX,
        string LabelY,
        string LabelZ,
        IReadOnlyList<double> Extensions,
        PointDto Origin,
        string? Name,
        bool Magnetic,
        double? FontSize);
}
