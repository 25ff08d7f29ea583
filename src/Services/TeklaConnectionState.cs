using System;

namespace TeklaMcpServer.Services;

/// <summary>
/// The connection state of the bound Tekla Structures, for resources too.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Current"/> is updated by <see cref="Report"/> and <see cref="ReportModel"/>.
/// Before the first report <see cref="Snapshot.Connected"/> is <c>null</c>, meaning no
/// liveness evidence rather than one way or the other.
/// </para>
/// </remarks>
public static class TeklaConnectionState
{
    private static readonly object Sync = new();
    /// <summary>
    /// All fields start null. This is the "no evidence yet" state until the first report.
    /// </summary>
    private static Snapshot _current = new(null, null, null, null, null);

    /// <summary>What is known about the connection.</summary>
    /// <param name="Connected">True or false once a ping has run; null before the first ping - an unknown is not an answer.</param>
    /// <param name="CheckedUtc">When the ping ran, in UTC.</param>
    /// <param name="Problem">The human-readable problem the ping reported, or null.</param>
    /// <param name="ModelName">The model name last reported.</param>
    /// <param name="ModelPath">The model path, as for <paramref name="ModelName"/>.</param>
    public sealed record Snapshot(
        bool? Connected, DateTime? CheckedUtc, string? Problem, string? ModelName, string? ModelPath);

    /// <summary>The current snapshot.</summary>
    public static Snapshot Current
    {
        get { lock (Sync) return _current; }
    }

    /// <summary>
    /// Directory <c>tekla_save_model_image</c> resolves a relative file name
    /// against.
    /// </summary>
    public static string? MacroDirectory { get; set; }

    /// <summary>
    /// When the model behind the cached model name was last read, or
    /// <c>default</c> when it never has been (or the connection is known dead).
    /// <see cref="ReportModel"/> stamps it. Deliberately outside
    /// <see cref="Snapshot"/>, so equality of the snapshot is undisturbed.
    /// </summary>
    public static DateTime ModelReadUtc { get; private set; }

    /// <summary>
    /// Records the connection verdict from a ping. On success the model name and
    /// path are left alone; on failure they are cleared.
    /// </summary>
    public static void Report(bool connected, string? problem)
    {
        lock (Sync)
        {
            // A failed ping gives a fresh snapshot with the model name and path cleared. A
            // successful ping keeps them and clears only the problem text.
            _current = connected
                ? _current with { Connected = true, CheckedUtc = DateTime.UtcNow, Problem = null }
                : new Snapshot(false, DateTime.UtcNow, problem, null, null);
            // A connection known dead must not keep vouching for a model name.
            if (!connected) ModelReadUtc = default;
        }
    }

    /// <summary>Clears the stamp that says a model read succeeded, without touching the model name itself.</summary>
    public static void ForgetModelRead()
    {
        lock (Sync) { ModelReadUtc = default; }
    }

    /// <summary>
    /// Records the model a read observed. The connection verdict is left alone:
    /// a successful read is not a liveness ping.
    /// </summary>
    public static void ReportModel(string? modelName, string? modelPath)
    {
        // The model name and stamp are written under the same lock as Report, so a concurrent
        // failure cannot leave a dead snapshot with a fresh stamp.
        lock (Sync)
        {
            // Tekla returns the name WITH the ".db1" suffix; strip it.
            if (modelName is not null
                && modelName.EndsWith(".db1", StringComparison.OrdinalIgnoreCase))
                modelName = modelName[..^4];
            // Connected, CheckedUtc and Problem are left as they were. A null name or path
            // overwrites the stored value.
            _current = _current with { ModelName = modelName, ModelPath = modelPath };
            ModelReadUtc = DateTime.UtcNow;
        }
    }
}
