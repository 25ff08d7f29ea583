using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Result of <c>GetAssemblyMarkFields</c>: assembly mark
/// fields grouped by placement zone, plus a human-readable message.
/// </summary>
public sealed record MarkFieldsResultDto(
  IReadOnlyList<MarkFieldGroupDto> Groups,
  string Message);
