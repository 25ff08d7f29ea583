using System;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One named attribute change in a ModifyComponentAttributesAsync edit.
    /// </summary>
    public sealed record ComponentAttributeChangeDto(
        string Name,
        string Type,
        string Before,
        string BeforeType,
        string After,
        bool Success,
        string Message);
}
