namespace TeklaMcpServer.Models;

/// <summary>Wire shape of one chunk for the generic bulk apply.</summary>
/// <param name="Total">Objects in the collection.</param>
/// <param name="From">First 0-based index covered.</param>
/// <param name="Done">Objects completed so far, including this chunk.</param>
/// <param name="Left">Objects still to do; 0 when <see cref="Complete"/>.</param>
/// <param name="Complete">True once the whole collection is covered.</param>
/// <param name="Call">1-based call number.</param>
/// <param name="Seconds">Wall-clock seconds this call spent.</param>
/// <param name="SecondsPerCall">Seconds per call over the run so far; <c>null</c> before the first completes.</param>
/// <param name="MsPerObject">Measured cost in ms/object; <c>null</c> for an empty chunk.</param>
/// <param name="CallsLeft">Estimated calls remaining; <c>0</c> once complete, <c>null</c> with no estimate.</param>
/// <param name="Succeeded">Rows that ended acted-on.</param>
/// <param name="Failed">Rows that could not act or whose modify/commit failed.</param>
/// <param name="Message">Instruction to pass back verbatim; empty otherwise.</param>
/// <param name="StartedOver">Set when the run started over; omitted from the output when <c>null</c>.</param>
public sealed record BulkBatchDto(
    int Total,
    int From,
    int Done,
    int Left,
    bool Complete,
    int Call,
    double Seconds,
    int? SecondsPerCall,
    double? MsPerObject,
    int? CallsLeft,
    int Succeeded,
    int Failed,
    string Message,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? StartedOver = null);
