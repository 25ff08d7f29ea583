namespace TeklaMcpServer.Services;

using System;
using System.Threading;

/// <summary>
/// Ambient marker for "this call runs inside a drawing-plan apply".
///
/// Several write tools (delete, move, set-attributes on annotations) exist both
/// bare, against the drawing that is open in the editor, and inside an edit plan,
/// against the drawing the plan named. The plan path must stay single-drawing even
/// though the tool can also be invoked directly, so the two cannot be told apart by
/// the tool's own arguments: omitting drawingId means "the open drawing". The
/// scope carries the fact across the call: the plan applier opens it around the
/// awaited apply, and AsyncLocal flows with the async flow of the awaited step.
/// </summary>
public static class DrawingPlanScope
{
    /// <summary>
    /// AsyncLocal rather than a static field, so two concurrent calls never see each other's plan;
    /// a value set inside an awaited call does not flow back out to its caller.
    /// </summary>
    private static readonly AsyncLocal<State?> Current = new AsyncLocal<State?>();

    /// <summary>True while a drawing-plan step is applying.</summary>
    public static bool Active => Current.Value is not null;

    /// <summary>The drawing the active plan named, or null outside a plan step.</summary>
    public static int? DrawingId => Current.Value?.DrawingId;

    /// <summary>Marks the current async flow as applying a plan on this drawing until disposed.</summary>
    public static IDisposable Begin(int drawingId)
    {
        // Kept so nested Begin calls unwind to the outer plan's drawing instead of clearing the
        // marker outright.
        var previous = Current.Value;
        Current.Value = new State(drawingId);
        return new Restore(previous);
    }

    private sealed class State
    {
        public State(int drawingId) => DrawingId = drawingId;

        public int DrawingId { get; }
    }

    private sealed class Restore : IDisposable
    {
        private readonly State? _previous;
        private bool _done;

        public Restore(State? previous) => _previous = previous;

        public void Dispose()
        {
            // Dispose is idempotent: a second call must not overwrite a value set by a later,
            // still-open Begin.
            if (_done)
            {
                return;
            }

            _done = true;
            // Restores the saved state, which may be null, ending the plan scope for this flow.
            Current.Value = _previous;
        }
    }
}
