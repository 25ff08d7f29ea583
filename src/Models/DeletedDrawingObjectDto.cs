using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Outcome for one removed drawing object. The last four optional properties are omitted from JSON
/// when null, so consumers must treat their absence as unknown. Handle, Kind and Outcome are the
/// selector-style row (mirrors <c>ReplacedDrawingObjectOutcome</c>) and are omitted when null too.
/// </summary>
public sealed record DeletedDrawingObjectDto(int? Id, string Type, int? ViewId, bool? CreatedByMcp, string Action, bool Success, bool? GoneAfterRescan, string Message, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Name = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Contents = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? RelatedId = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? RelatedGone = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Handle = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Kind = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Outcome = null, [property: JsonIgnore] int? Layer = null);
