namespace TeklaMcpServer.Services;

using System;
using System.Text.Json;

/// <summary>
/// Record of an instance restart: the action taken, the closed and host processes, the models they
/// carried, and the reason and message, stamped in UTC.
/// </summary>
public sealed record InstanceRestartDto(
    string Action,
    int? ClosedPid,
    int? HostPid,
    string? BoundModel,
    string? HostModel,
    string? Reason,
    string? Message,
    DateTime Utc);
