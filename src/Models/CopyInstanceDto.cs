/*
 * Result record for one copy; both reference points default to null.
 */
namespace TeklaMcpServer.Models;

public sealed record CopyInstanceDto(
    int CopyIndex,
    bool Success,
    string NewGuid,
    int? NewId,
    string Message,
    PointDto? ReferenceExpected = null,
    PointDto? ReferenceAfter = null);
