/*
 * Immutable record holding selected drawing objects with their drawing handle, mark, a count, a
 * truncation flag and a message.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

public sealed record SelectedDrawingObjectsResultDto(
  string DrawingHandle,
  string Mark,
  int Count,
  bool Truncated,
  IReadOnlyList<DrawingObjectDto> Objects,
  string Message);
