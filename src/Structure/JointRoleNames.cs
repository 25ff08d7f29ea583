namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// The role names for the two ends of a joint: the primary and secondary end, the
    /// source, and the role of the source at each end.
    /// </summary>
    public sealed record JointRoleNames(
        string Primary, string Secondary, string Source, string PrimarySource, string SecondarySource);
}
