namespace TeklaMcpServer.Services;

/// <summary>
/// A progress percent that only ever holds or climbs: the checks each restart the same 10..100
/// span inside <see cref="ModelChecks"/>, and what that span is spent on is measured rather than
/// declared, which means a check can come back up short of the work its span was given; the bar
/// then holds where it is rather than stepping backwards.
/// </summary>
internal sealed class MonotonicPercent
{
    /// <summary>The reported percent so far (-1 until the first report).</summary>
    public int Last { get; private set; } = -1;

    /// <summary>
    /// Values outside 0..100 are clamped first, and a lower percent than the last one reported
    /// returns the last one unchanged.
    /// </summary>
    public int Next(int percent)
    {
        var clamped = System.Math.Max(0, System.Math.Min(100, percent));
        // Strictly greater, so a repeat of the same percent leaves Last as it is.
        if (clamped > Last)
        {
            Last = clamped;
        }
        return Last;
    }
}
