/*
 * One clash: its type name, optional overlap in millimetres, two object ids and a location.
 */
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

internal sealed record ClashRecord(string Type, double? OverlapMm, int Id1, int Id2, ClashLocationDto Location)
{
}
