/*
 * Holds one model audit's settings: target GUIDs or the whole model, checks to run, tolerances and
 * limits.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    internal sealed record ModelAuditRequest(List<string> Guids, bool WholeModel,
      IReadOnlyList<string> Checks, double DuplicateTolerance, double MinMemberLength,
      double WeldGapTolerance, int MaxFindingsPerCheck, int TimeBudgetSeconds);
}
