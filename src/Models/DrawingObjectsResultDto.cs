using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Result of <c>GetDrawingObjects</c>: a page of drawing objects plus how many objects matched
/// the filter, an explicit truncation flag, per-type counts and a human-readable message.
/// </summary>
public sealed record DrawingObjectsResultDto(
  string DrawingHandle,
  string Mark,
  string ObjectType,
  int MatchedCount,
  bool Truncated,
  IReadOnlyList<DrawingObjectTypeCountDto> CountsByType,
  IReadOnlyList<DrawingObjectDto> Objects,
  string Message,
  // Pagination: which page this is.
  int Offset = 0,
  // Offset of the next page, or null when there are no further objects to return.
  int? NextOffset = null);
