/*
 * Holds one path segment as a positional record, compared by value, with a nullable index.
 */
namespace TeklaMcpServer.Tools
{
    internal sealed record PlanPathSegment(string Name, int? Index, bool All);
}
