using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One object of a delete call, by the guid it was asked for: whether it was (or on a dry run would be)
    /// deleted, the message, what it was, and the attached objects deleted with it.
    /// </summary>
    public sealed record DeleteObjectResultDto(
        string Guid,
        bool Success,
        string Message,
        int? Id,
        string Type,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Name,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Profile,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Material,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<AttachedObjectDto> Attached)
    {
        /// <summary>The listed part this object is attached to, when that part is in the same call.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? AttachedToListed { get; init; }

        /// <summary>True when Tekla had already removed it together with an object deleted earlier in the call.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool AlreadyDeleted { get; init; }
    }
}
