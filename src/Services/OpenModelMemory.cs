namespace TeklaMcpServer.Services;

/// <summary>
/// The open model as this server last saw it, from the connection state the model reads keep
/// (<see cref="TeklaConnectionState"/>): nothing here calls Tekla.
/// </summary>
public static class OpenModelMemory
{
    private static readonly object Sync = new();
    private static (string ModelName, string ModelPath)? _last;

    /// <summary>The model last reported open (kept after the connection is lost); null before any model was read.</summary>
    public static (string ModelName, string ModelPath)? Known()
    {
        var state = TeklaConnectionState.Current;
        lock (Sync)
        {
            if (!string.IsNullOrWhiteSpace(state.ModelPath))
                _last = (state.ModelName ?? string.Empty, state.ModelPath!);
            return _last;
        }
    }

    /// <summary>The model reported open, only while that report still stands: the connection is not known
    /// dead and the model was read since; else null.</summary>
    public static (string ModelName, string ModelPath)? Fresh()
    {
        var known = Known();
        var state = TeklaConnectionState.Current;
        return state.Connected != false && TeklaConnectionState.ModelReadUtc != default
               && !string.IsNullOrWhiteSpace(state.ModelPath)
            ? known
            : null;
    }
}
