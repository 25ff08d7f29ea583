namespace TeklaMcpServer.SavedTools
{
    public enum SavedToolApprovalState
    {
        /// <summary>
        /// Pending is the zero value. This public enum has no Unreadable state.
        /// </summary>
        Pending,
        Approved,
        Changed,
    }
}
