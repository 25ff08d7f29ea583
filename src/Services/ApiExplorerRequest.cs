using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A validated tekla_api_explorer request.
    /// </summary>
    /// <param name="Type">Type name to look up, or null.</param>
    /// <param name="Search">Search query, or null (exactly one of Type / Search is set).</param>
    /// <param name="Member">Member filter, or null. Type mode only.</param>
    /// <param name="Kinds">Section names to include (member sections and nestedTypes). Type mode only.</param>
    /// <param name="KindsGiven">false = the default (all sections); true = exactly the caller's list.</param>
    /// <param name="IncludeInherited">Also list inherited members.</param>
    /// <param name="IncludeObsolete">Also list [Obsolete] members.</param>
    /// <param name="MaxMembers">Cap on members written out per type.</param>
    internal sealed record ApiExplorerRequest(
        string Type,
        string Search,
        string Member,
        ISet<string> Kinds,
        bool KindsGiven,
        bool IncludeInherited,
        bool IncludeObsolete,
        int MaxMembers);
}
