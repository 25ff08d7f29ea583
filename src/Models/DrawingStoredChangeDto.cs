/*
 * Immutable record holding one property's name with its before and after string values.
 */
namespace TeklaMcpServer.Models
{
    public sealed record DrawingStoredChangeDto(string Property, string Before, string After);
}
