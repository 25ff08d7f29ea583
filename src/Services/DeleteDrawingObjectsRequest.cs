/*
 * Immutable record of the options for deleting drawing objects, with a label for where the targets
 * come from.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Services;

public sealed record DeleteDrawingObjectsRequest(
    bool OnlySelected,
    bool CreatedByMcp,
    IReadOnlyList<string> Types,
    int MaxObjects,
    bool DryRun,
    bool Save,
    bool Confirm = false,
    IReadOnlyList<int>? Ids = null)
{
    /// <summary>
    /// A non-null Ids list wins even when empty; otherwise OnlySelected chooses "selection" over
    /// "wholeDrawing".
    /// </summary>
    public string Source => Ids != null ? "ids" : OnlySelected ? "selection" : "wholeDrawing";
}
