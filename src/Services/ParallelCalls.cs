using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TeklaMcpServer.Services;

/// <summary>Tool calls on the Tekla thread. `queue` (the default) runs them one at a time.
/// `reads` lets read-only tool calls share that thread together. A call that may change the
/// model always runs alone. See <see cref="BeginCall"/>.</summary>
public static class ParallelCalls
{
    /// <summary>
    /// Default mode. Every call runs alone on the Tekla thread, one at a time.
    /// </summary>
    public const string Queue = "queue";

    /// <summary>
    /// Lets calls hinted read-only share the Tekla thread, unless their tool or group is listed as
    /// exclusive.
    /// </summary>
    public const string Reads = "reads";

    /// <summary>
    /// Read by the caller of Configure. A recognised value here overrides the configured one.
    /// </summary>
    public const string EnvironmentVariable = "TEKLA_MCP_PARALLEL_CALLS";

    /// <summary>The per-call record on <see cref="CurrentCallKind"/>. <c>mayChangeModel ?? !readOnlyHint</c>
    /// decides the kind, so a tool that names neither is assumed to write.</summary>
    private const int CallLeavesModel = 1;

    /// <summary>
    /// Zero is left for "no call begun", so both kinds are non-zero.
    /// </summary>
    private const int CallChangesModel = 2;

    /// <summary>Read-only tools that still run alone on the Tekla thread, by name.</summary>
    public static readonly IReadOnlyCollection<string> ExclusiveReadTools =
        new HashSet<string>(StringComparer.Ordinal) { "obdedor_run_clash_check", "obdedor_snapshot_view", "obdedor_pick_point_in_model", "obdedor_pick_point_in_drawing", "obdedor_bind_instance", "obdedor_list_phases" };

    /// <summary>Tool groups whose calls always run alone, whatever their hints say.</summary>
    public static readonly IReadOnlyCollection<string> ExclusiveGroups =
        new HashSet<string>(StringComparer.Ordinal) { "drawings", "drawingedit" };

    public static string Mode { get; private set; } = Queue;

    /// <summary>
    /// AsyncLocal, so each call's flow sees only its own answer from BeginCall.
    /// </summary>
    private static readonly AsyncLocal<bool> CurrentMayShare = new();

    /// <summary>Whether this call holds its own <see cref="ModelChangeWatcher.OwnWriteStarted"/>.
    /// A nested write made on the call's behalf does not start another one.</summary>
    private static readonly AsyncLocal<bool> CurrentOwnWrite = new();

    /// <summary>What the current call was declared as: 0 when no call was begun,
    /// otherwise <see cref="CallLeavesModel"/> or <see cref="CallChangesModel"/>.
    /// See <see cref="CurrentCallChangesModel"/>.</summary>
    private static readonly AsyncLocal<int> CurrentCallKind = new();

    /// <summary>
    /// Sharing needs this mode and also a read-only hint on the call itself.
    /// </summary>
    public static bool Enabled => Mode == Reads;

    /// <summary>True while the current call was declared as one that leaves the model unchanged.</summary>
    public static bool CurrentCallLeavesModelUnchanged => CurrentCallKind.Value == CallLeavesModel;

    public static bool CurrentCallMayShare => CurrentMayShare.Value;

    /// <summary>Null when no call has been begun; otherwise whether the current call was
    /// declared as one that may change the model.</summary>
    public static bool? CurrentCallChangesModel =>
        CurrentCallKind.Value == CallLeavesModel ? false :
        CurrentCallKind.Value == CallChangesModel ? true :
        null;

    /// <summary>Sets <see cref="Mode"/> from the environment value, then the configured value,
    /// then <see cref="Queue"/>. <paramref name="problem"/> names a value that was not understood.</summary>
    public static string Configure(string? configured, string? environment, out string? problem)
    {
        // Cleared first, so a good value never comes back with an old message.
        problem = null;
        // The environment variable wins over the config key, config over default. An
        // unrecognised value in *either* falls through to the next, so a misspelt env var
        // does not silently disable a valid config setting (and vice versa). An empty value
        // is "not set".
        string? fromEnvironment = Normalize(environment);
        string? fromConfiguration = Normalize(configured);
        string result = !string.IsNullOrEmpty(fromEnvironment) ? fromEnvironment! :
                        !string.IsNullOrEmpty(fromConfiguration) ? fromConfiguration! :
                        Queue;
        // Empty string from Normalize marks a rejected value. Null means unset and is not a
        // problem.
        if (fromEnvironment == string.Empty || fromConfiguration == string.Empty)
        {
            // report the value that was *rejected*, not the one that was accepted
            problem = "calls.parallel / TEKLA_MCP_PARALLEL_CALLS: '" +
                (fromEnvironment == string.Empty ? environment : configured) +
                "' is not queue or reads; using " + result + ".";
        }
        Mode = result;
        return result;
    }

    /// <summary>Called by the Tekla worker as a tool call starts. Records whether the call may
    /// change the model, starts the watcher's own-write window for such a call, and returns
    /// whether the call may share the Tekla thread with other reads.</summary>
    public static bool BeginCall(string? toolName, bool? readOnlyHint, string? ownerGroup, bool? mayChangeModel = null)
    {
        // A tool that names neither gets the old answer: assumed to write.
        bool mayChange = mayChangeModel ?? !(readOnlyHint ?? false);
        // The cache is noted here and again in EndCall, so a write turns the clock both before and
        // after it runs.
        if (mayChange)
        {
            // the change clock turns once per write call
            TeklaMcpServer.Structure.StructureGraphCache.NoteWriteCall();
        }
        // The flag is set before OwnWriteStarted, so a nested BeginCall in the same flow sees it
        // and skips a second start.
        if (mayChange && !CurrentOwnWrite.Value)
        {
            // a nested write under this call does not start a second window
            CurrentOwnWrite.Value = true;
            ModelChangeWatcher.OwnWriteStarted();
        }
        // Record the declaration before any exclusivity interacts with it: a call whose own
        // hint said read and whose group forced it onto the Tekla thread is still not a write.
        CurrentCallKind.Value = mayChange ? CallChangesModel : CallLeavesModel;
        // Only an explicit true hint shares. A null hint, or a call with a null tool name, runs
        // alone.
        bool mayRun = Enabled &&
                      readOnlyHint == true &&
                      toolName is not null &&
                      !ExclusiveReadTools.Contains(toolName, StringComparer.Ordinal) &&
                      (ownerGroup is null || !ExclusiveGroups.Contains(ownerGroup, StringComparer.Ordinal));
        // Stored for CurrentCallMayShare and for code later in the same flow.
        CurrentMayShare.Value = mayRun;
        return mayRun;
    }

    /// <summary>Called by the Tekla worker after a tool call, in every branch.</summary>
    public static void EndCall(bool mayChangeModel)
    {
        // Caller passes the same answer BeginCall worked out, so the cache is noted once more
        // after the write.
        if (mayChangeModel)
        {
            TeklaMcpServer.Structure.StructureGraphCache.NoteWriteCall();
        }
        // The flag is checked, not mayChangeModel, so a call that never started the window cannot
        // end it.
        if (CurrentOwnWrite.Value)
        {
            // only the call that started the own-write window ends it
            CurrentOwnWrite.Value = false;
            ModelChangeWatcher.OwnWriteEnded();
        }
    }

    /// <summary>Called around a pause that waits on the user. The caller disposes the result
    /// after the dialog returns. Only a write's own window is paused; a read gets a no-op.</summary>
    public static IDisposable WaitingForUser()
    {
        if (!CurrentOwnWrite.Value)
        {
            // a read paused on user input is not a write
            return NoUserWait.Instance;
        }

        // The window stays open, and only the part spent waiting on the user is marked as a wait.
        ModelChangeWatcher.OwnWriteWaitStarted();
        return new UserWait();
    }

    /// <summary>Null for an empty value, <see cref="Queue"/> or <see cref="Reads"/> for a
    /// recognised one, and <see cref="string.Empty"/> for anything else.</summary>
    internal static string? Normalize(string? value)
        => (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "" => null,
            Queue or "false" or "off" or "no" or "0" => Queue,
            Reads or "yes" or "on" or "true" or "1" => Reads,
            _ => string.Empty,
        };

    /// <summary>
    /// Disposing twice ends the wait only once, because Interlocked.Exchange lets one caller see 0.
    /// </summary>
    private sealed class UserWait : IDisposable
    {
        private int _ended;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _ended, 1) == 0) ModelChangeWatcher.OwnWriteWaitEnded();
        }
    }
    
    /// <summary>
    /// Shared instance, since disposing it does nothing.
    /// </summary>
    private sealed class NoUserWait : IDisposable
    {
        internal static readonly NoUserWait Instance = new();

        public void Dispose()
        {
        }
    }
}
