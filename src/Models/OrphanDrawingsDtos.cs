/*
 * Immutable records describe drawings flagged as orphans and summarise one search for them.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>One drawing flagged as an orphan.</summary>
public sealed record OrphanDrawingDto(
    string DrawingHandle,
    string Mark,
    string Name,
    string DrawingType,
    string UpToDateStatus,
    bool IsIssued,
    bool IsLocked,
    int ModelObjectCount,
    int MissingCount,
    string Reason);

/// <summary>
/// Holds the flagged drawings with their count, the number of drawings examined, a truncation flag
/// and a message.
/// </summary>
public sealed record OrphanDrawingsResultDto(
    IReadOnlyList<OrphanDrawingDto> Drawings,
    int OrphanCount,
    int Examined,
    bool Truncated,
    string Message);
