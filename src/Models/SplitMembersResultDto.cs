/*
 * Reports a member split as an edit summary, per-member results, a message, and a warnings list
 * that starts empty, not null.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

public sealed record SplitMembersResultDto(
    EditSummaryDto Summary,
    IReadOnlyList<SplitMemberDto> Members,
    string Message)
{
    public List<string> Warnings { get; init; } = new();
}
