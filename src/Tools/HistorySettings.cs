namespace TeklaMcpServer.Tools;

/// <summary>Whether ordinary model-changing calls are recorded in the change history.</summary>
public sealed record HistorySettings(bool RecordCalls)
{
    /// <summary>The environment variable that switches call recording.</summary>
    public const string RecordCallsVariable = "TEKLA_MCP_HISTORY_CALLS";
}
