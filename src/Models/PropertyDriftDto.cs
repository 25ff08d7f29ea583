using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One path that STILL differs from its stored plan. <c>Planned</c> is the value that was
    /// planned; <c>Now</c> is the value a fresh read returns.
    /// </summary>
    public sealed record PropertyDriftDto(
        string Path,
        JsonElement? Planned,
        JsonElement? Now);
}
