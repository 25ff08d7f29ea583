namespace TeklaMcpServer.Services;

/// <summary>A running Tekla Structures process: its id, its session, whether it shares this
/// server's session, and its version and path.</summary>
public sealed record RunningTekla(int Pid, int SessionId, bool SameSession, string Version, string Path);
