/*
 * Record holding a description, id, type name, profile, name and connection-material flag.
 */
namespace TeklaMcpServer.Services;

internal sealed record SiteOccupant(string Description, int Id, string TypeName, string Profile, string Name, bool IsConnectionMaterial);
