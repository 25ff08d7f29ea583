using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>Rich result for one vendor-lowered <c>cope_cut</c>. <b>Field-name authority:</b> named
/// verbatim by the <c>cope_cut</c> contract, which reuses the <c>add_*</c>
/// result shape. <see cref="Summary"/> is for a single op, echoed so per-op provenance survives batch serialisation;
/// <see cref="Problems"/> is the clash/refusal list; <see cref="Cuts"/> is the per-cut lowered realized targets.</summary>
public sealed record AddCopeResultDto(
    EditSummaryDto Summary,
    bool Success,
    bool RolledBack,
    IReadOnlyList<CopeCutResultDto> Cuts,
    List<string> Warnings,
    IReadOnlyList<string> Problems,
    string Message);
