namespace TeklaMcpServer.Monitor
{
    internal enum SavedToolStatus
    {
        /// <summary>
        /// Unlike SavedToolApprovalState, this adds Unreadable and names its first state ToApprove.
        /// </summary>
        ToApprove,
        Approved,
        Changed,
        Unreadable,
    }
}
