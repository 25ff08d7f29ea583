using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One per-edge weld on a stiffener plate: the edge, the created
    /// weld's guid and id, and the list of checks made on it.
    /// </summary>
    public sealed record StiffenerWeldDto(
        string Edge,
        string Guid,
        int? Id,
        IReadOnlyList<string> Checks);
}
