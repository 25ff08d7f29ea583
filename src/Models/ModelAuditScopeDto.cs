/*
 * Records what an audit covered: checked counts, a source and not-found names.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

public sealed record ModelAuditScopeDto(
    int PartsChecked,
    string Source,
    int BoltGroupsChecked,
    int WeldsChecked,
    IReadOnlyList<string> NotFound);
