using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One property's before/after pair inside an <see cref="ObjectPropertyAuditDto"/> set-level
    /// summary.
    /// </summary>
    public sealed record MemberChangeDto(
        string Member,
        JsonElement? Before,
        JsonElement? After);
}
