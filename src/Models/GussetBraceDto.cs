#nullable enable

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One end of one brace after gusset deployment.
    /// </summary>
    public sealed record GussetBraceDto(
        string Guid,
        string Profile,
        string End,                              // "Start" or "End"
        PointDto WorkPoint,
        double? AngleDegrees,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        GussetSlotDto? Slot,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        GussetKnifePlateResultDto? KnifePlate,
        string? FittingGuid);
}
