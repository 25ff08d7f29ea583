using System.Collections.Generic;
using System.Text.Json;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>An action the undo will reverse.</summary>
public sealed record UndoAction(
    string Kind,                             // the kind of change
    string Tool,                              // the tool that made it
    string What,                              // what was done, for the listing
    List<string> Objects,                     // the objects it touched
    Dictionary<string, JsonElement> Args);    // everything needed to reverse it

/// <summary>
/// The resolved plan for undoing the last change: what will be reversed, what is skipped and
/// why, and what cannot be undone. Kept a plain CLR type (no Tekla dependency) so it is
/// unit-testable.
/// </summary>
public sealed record UndoPlan(
    List<UndoAction> Actions,                 // the actions to reverse
    List<PlanUndoSkipDto> Skipped,            // not undoable, with a reason
    List<string> NotUndoable,                 // what cannot be undone
    int ObjectCount,                          // how many objects are involved
    int AlreadyGone)                          // records whose objects no longer exist
{
    /// <summary>Problems that block the undo; empty until something is added.</summary>
    public List<string> Blockers { get; init; } = new();
}
