namespace TeklaMcpServer.Monitor;

using TeklaMcpServer.Services;

/// <summary>
/// An instance, as claimed in its presence record AND as observed: whether its
/// process is alive, whether its heartbeat is late.
/// </summary>
internal sealed record InstanceView(InstanceStatusDto Status, bool Alive, bool HeartbeatLate);
