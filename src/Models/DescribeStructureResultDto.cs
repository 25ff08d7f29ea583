using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of <c>describe_structure</c>: a deterministic, minimal reading of the open Tekla
    /// model. <see cref="Text"/> is the condensed text the tool returns (Tekla's own Type names,
    /// never recomputed); <see cref="Structure"/> is the full machine form the aggregate was
    /// derived from. <see cref="Notes"/> records every honest gap (a facet that returned 0, a
    /// facet that errored, a <c>where</c> filter that drops parts with an empty field) so
    /// silence is never mistaken for absence.
    /// </summary>
    public sealed record DescribeStructureResultDto(
        bool Success,
        string Message,
        string Model,
        string Scope,
        int PartsRead,
        double Seconds,
        bool Truncated,
        IReadOnlyList<string> SectionsSkipped,
        string Text,
        StructureFacts Structure,
        IReadOnlyList<string> Notes,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyDictionary<string, double> Timings = null);
}
