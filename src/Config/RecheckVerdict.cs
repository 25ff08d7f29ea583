namespace TeklaMcpServer.Config
{
    /// <summary>What a recheck of an automatic approval decides for one record (see ApprovalRecheck):
    /// keep it, send it back to pending, or nothing to judge (the entry is gone or its content changed).</summary>
    public enum RecheckVerdict
    {
        Keep,
        ToPending,
        NothingToJudge,
    }
}
