namespace TeklaMcpServer.Models
{
    /// <summary>
    /// A profile pair's joint count, together with how many of those joints are
    /// already connected and how many go through plates.
    /// </summary>
    public sealed record ProfilePairCountDto(string PrimaryProfile, string SecondaryProfile,
        int Joints, int AlreadyConnected, int ThroughPlates);
}
