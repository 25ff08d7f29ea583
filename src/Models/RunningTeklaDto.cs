namespace TeklaMcpServer.Models
{
    /// <summary>One row in a running-Tekla enumeration (tekla_list_running).</summary>
    public sealed record RunningTeklaDto(
        int Pid,
        int SessionId,
        bool SameSession,
        string Version,
        string Path
    );
}
