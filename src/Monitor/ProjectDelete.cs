/*
 * Two records: one holds a delete plan's kind, targets, lines and refusal text, the other its
 * success, deleted entries and error.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Monitor
{
    internal sealed record ProjectDeletePlan(ProjectDeleteKind Kind, List<string> Targets, List<string> Lines, string Refusal);

    internal sealed record ProjectDeleteResult(bool Success, List<string> Deleted, string Error);
}
