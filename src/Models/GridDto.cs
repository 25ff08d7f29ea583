namespace TeklaMcpServer.Models;

/// <summary>
/// Result of a single <c>tekla_resolve_locations</c> input. When
/// <see cref="Point"/> is null the input could not be resolved to a point.
/// </summary>
public sealed record ResolvedLocationDto(
    string Input,
    PointDto? Point
);

/// <summary>
/// One axis line. Union-typed by nullability: <see cref="Position"/> is
/// set for orthogonal lines, <see cref="Through"/> plus
/// <see cref="Along"/> are set for angled ones.
/// </summary>
public sealed record GridLineDto(
    string Label,
    string Direction,
    double? Position,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        PointDto? Through = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        VectorDto? Along = null);

/// <summary>
/// Which way to scan a grid for plan placements. Both components may be
/// null. Keys that are not recognised are kept in <see cref="UnknownKeys"/>.
/// </summary>
public sealed record PlanDirectionDto(
    double? X = null,
    double? Y = null)
{
    /// <summary>
    /// System.Text.Json puts any property that does not bind to X or Y into this dictionary, so
    /// misspelled keys survive deserialization instead of being silently dropped, and callers can
    /// inspect them. It stays null when every key binds. On serialization its entries are written
    /// back as ordinary properties beside X and Y, not as a nested object.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; init; }
}

/// <summary>
/// Frame with origin + two axis directions and a rotation angle.
/// </summary>
public sealed record GridFrameDto(
    PointDto Origin,
    VectorDto AxisX,
    VectorDto AxisY,
    double RotationDegrees,
    string Note);

/// <summary>
/// Grid envelope. Uses the shared <see cref="GridLineDto"/> union: axis
/// lines or angled lines fill only the fields that apply.
/// </summary>
public sealed record GridDto(
    string Guid,
    PointDto Origin,
    string CoordinateX,
    string CoordinateY,
    string CoordinateZ,
    string LabelX,
    string LabelY,
    string LabelZ,
    System.Collections.Generic.IReadOnlyList<GridLineDto> Lines,
    System.Collections.Generic.IReadOnlyList<GridLineDto>? NotBuiltLines = null);
