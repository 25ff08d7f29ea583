using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    // DTO for single pick-point result
    public sealed record PickPointResultDto(
        bool Cancelled,
        double? X,
        double? Y,
        double? Z,
        string ViewType,
        string Message,
        int? ViewId = null,
        string ViewName = null,
        double? ViewScale = null,
        DrawingSpacePointDto Point = null,
        DrawingSpacePointDto SheetPoint = null,
        DrawingObjectDto PickedObject = null);

    // DTO: profile parameter
    public sealed record ProfileParameterDto(
        string Property,
        string Symbol,
        double? Value,
        string Text,
        string Unit,
        string Group);

    // DTO: simple value with source
    public sealed record ProfileValueDto(
        double Value,
        string Source,
        string Unit = null);

    // DTO: aggregated profile dimensions
    public sealed record ProfileDimensionSetDto(
        ProfileValueDto Height,
        ProfileValueDto Width,
        ProfileValueDto WebThickness,
        ProfileValueDto FlangeThickness,
        ProfileValueDto RootRadius,
        ProfileValueDto WallThickness,
        ProfileValueDto Thickness,
        ProfileValueDto Diameter);
}
