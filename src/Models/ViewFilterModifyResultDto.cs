/*
 * Two immutable result records: one holds a single view's outcome, and the other is a summary that
 * nests a list of them.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record ViewFilterModifyResultDto(string ViewGuid, string ViewName, bool Success, string Message);

    /// <summary>
    /// ViewsModified is stored as given and is not computed from Views.
    /// </summary>
    public sealed record ApplyViewFilterResultDto(
        string FilterName,
        string Scope,
        IReadOnlyList<ViewFilterModifyResultDto> Views,
        int ViewsModified);
}
