using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>One read of the Tekla instances on this machine. Passed down whole rather than
/// re-read per caller, so that every consumer looks at the same set.</summary>
public sealed record InstanceSnapshot(
    IReadOnlyList<TeklaInstance> Instances,
    string? Error,
    bool FromTestHook,
    DateTime ReadUtc)
{
    /// <summary>The instances that can be bound.</summary>
    public IReadOnlyList<TeklaInstance> Bindable => Instances.Where(i => i.Bindable).ToList();

    /// <summary>
    /// Counts the same instances as Bindable: live, supported and channel-matched.
    /// </summary>
    public int LiveSupportedCount => Instances.Count(i => i.Bindable);

    /// <summary>
    /// Looks at every instance, not only the bindable ones.
    /// </summary>
    public bool Several => InstanceSelector.Several(Instances);
}
