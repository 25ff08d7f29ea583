namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A member end (1 start, 2 other) floating clear above the part below it, or (end 0) a joiner that
    /// touches nothing on one side: the gap in mm, the other part and the sentence that says so.
    /// </summary>
    public sealed record SupportGapFinding(string MemberId, int End, double GapMm, string Other, string Message);
}
