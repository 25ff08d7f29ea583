/*
 * Holds one immutable entry of id, kind, prefix, start number and mark, compared by value.
 */
namespace TeklaMcpServer.Services
{
    public sealed record MarkEntry(int Id, string Kind, string Prefix, int StartNumber, string Mark);
}
