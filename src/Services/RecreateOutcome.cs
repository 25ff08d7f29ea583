using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>Result of recreating plan rows: the map from old to new ids, the rows that could not be recreated, and notes.</summary>
public sealed record RecreateOutcome(
    Dictionary<string, string> Map,
    List<PlanUndoSkipDto> Failed,
    List<string> Notes);
