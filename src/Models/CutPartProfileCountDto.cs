namespace TeklaMcpServer.Models
{
    /// <summary>
    /// A single profile bucket in the per-profile count breakdown.
    /// </summary>
    /// <param name="Profile">The BaseProfile string (e.g. "CFN153x6x845").</param>
    /// <param name="Count">Number of cut parts sharing this profile.</param>
    public sealed record CutPartProfileCountDto(string Profile, int Count);
}
