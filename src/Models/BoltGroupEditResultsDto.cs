using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>Batch envelope: aggregated counters + per-GUID results.</summary>
public sealed record BoltGroupEditResultsDto(
    EditSummaryDto Summary,
    IReadOnlyList<BoltGroupEditResultDto> Results,
    string? Message);
