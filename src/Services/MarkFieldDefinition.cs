/*
 * Record pairing a mark kind with a field name and its description.
 */
namespace TeklaMcpServer.Services
{
    public sealed record MarkFieldDefinition(string MarkKind, string Description, string Field);
}
