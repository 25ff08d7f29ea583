using System;

namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>A terminal answer from the server (online-ended.json).</summary>
    public sealed record OnlineEnded(string Code, string Message, DateTimeOffset Utc);

    /// <summary>Record of the last refresh attempts (online-refresh.json).</summary>
    public sealed record RefreshState(
        DateTimeOffset? LastAttemptUtc, DateTimeOffset? LastSuccessUtc, string LastProblem);
}
