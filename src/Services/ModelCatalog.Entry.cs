/*
 * Defines a record that holds two names, a number and a type string, compared by value.
 */
namespace TeklaMcpServer.Services;

internal sealed record ModelCatalogEntry(string Name, string UiName, int Number, string TeklaType);
