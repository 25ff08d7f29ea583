namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>Where a plug-in revision stands with the user's approval.</summary>
    public enum PluginApprovalState
    {
        /// <summary>Not approved yet, or it has no definition to approve.</summary>
        Pending,
        /// <summary>This revision is approved.</summary>
        Approved,
        /// <summary>An earlier revision was approved, this one is not.</summary>
        Changed
    }
}
