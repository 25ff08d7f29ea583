using System;
using System.Collections.Generic;

// The references a $-link may bind to, written as stepId.field, stepId.created[1] or stepId.cascade[2].id.

namespace TeklaMcpServer.Tools {
    /// <summary>A reference as written and what it points at: which step produced it, whether it is that step's own
    /// <c>id</c> (<see cref="Ids"/>) or sits at <see cref="Index"/> of that step's <c>created[]</c>
    /// (<c>$step.created[N]</c>) or at <see cref="Path"/> through that step's <c>cascade[]</c>
    /// (<c>$step.cascade[1].location.y</c>).</summary>
    internal sealed record PlanReference(string Text, string Step, bool Ids, int? Index, IReadOnlyList<PlanPathSegment> Path);
}
