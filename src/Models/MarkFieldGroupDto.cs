using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// A group of assembly mark fields, grouped by placement zone.
/// </summary>
/// <param name="MarkKind">Zone token.</param>
/// <param name="Description">One-line human-readable meaning of the zone.</param>
/// <param name="Fields">Mark tokens in this zone.</param>
public sealed record MarkFieldGroupDto(
  string MarkKind,
  string Description,
  IReadOnlyList<string> Fields);
