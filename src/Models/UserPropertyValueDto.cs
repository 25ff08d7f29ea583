using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// A user property value with its value kind. The optional label fields
    /// (caption, declared type, note) are omitted from JSON when null.
    /// </summary>
    public sealed record UserPropertyValueDto(
        string Name,
        string Type,
        string StringValue,
        double? DoubleValue,
        int? IntValue,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Caption = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string DeclaredType = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Note = null);
}
