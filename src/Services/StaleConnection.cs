namespace TeklaMcpServer.Services;

using System;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Record that a comparison reached this server's channel host after that host's channel was named stale.
/// </summary>
public sealed record StaleConnectionDto(
    string Action,
    int? HostPid,
    string? Message,
    DateTime Utc);

/// <summary>
/// Record of a start at which no bind was established, listing the Tekla Structures instances seen and
/// the one most likely meant.
/// </summary>
public sealed record UnboundStartDto(
    string Action,
    IReadOnlyList<int> InstancePids,
    int? LikelyPid,
    string? Reason,
    string? Message,
    DateTime Utc);
