using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TeklaMcpServer.Services;

/// <summary>
/// Counts model changes made by people or other software, so a tool that reads the model can say "this changed since
/// the last time" without reading the model again every time.
/// </summary>
/// <remarks>
/// <para>
/// One Tekla fact makes a filter necessary: when <b>we</b> change something, the server reports the software's
/// <i>own</i> change back like any other. This watcher therefore <b>drops</b> a notification reported while one of
/// our own committed writes is running, or within <see cref="OwnCommitWindow"/> after the last one settled.
/// </para>
/// <para>
/// The counts are split by what a change could have touched (structure, grids, components, site), so a reader of one
/// kind need not refresh for a change of another kind.
/// </para>
/// <para>Enabled by default. Set <c>TEKLA_MCP_WATCH_MODEL_CHANGES=false</c> (or <c>0</c>/<c>off</c>/<c>no</c>) before the
/// server starts to turn it off; unrecognised values fall back to the configured setting.</para>
/// </remarks>
public static class ModelChangeWatcher
{
    /// <summary>
    /// How long after the server's own commit a changes event is still treated as our own send-back.
    /// A short time is ample for the send-back to be delivered; far longer and a later human edit would be missed.
    /// </summary>
    public static readonly TimeSpan OwnCommitWindow = TimeSpan.FromSeconds(2);

    /// <summary>Turns the watch off, for one server start, when set to a false-like value.</summary>
    public const string EnvironmentVariable = "TEKLA_MCP_WATCH_MODEL_CHANGES";

    // Tekla ChangeInfo type names that are grids. These are listed as strings so this classification is independent
    // of the Tekla assembly that happens to be loaded for the current model.
    static readonly HashSet<string> GridTypes = new(StringComparer.Ordinal)
    {
        "Grid", "GridPlane", "GridCylindricalSurface", "GridSurface", "RadialGrid",
    };

    // A newly created Tekla component is counted separately so component readers can refresh while ordinary
    // member/grid reads remain stable.
    static readonly HashSet<string> ComponentTypes = new(StringComparer.Ordinal)
    {
        "Component", "Connection", "Detail", "Seam", "CustomPart", "BaseComponent",
    };

    /// <summary>What kind of model content a changes event may have touched.</summary>
    [Flags]
    public enum Touches
    {
        None = 0,
        Structure = 1,
        Grid = 2,
        Components = 4,
        Site = 8,
        All = Structure | Grid | Components | Site,
    }

    /// <summary>
    /// Flags are ints rather than bools so Volatile and Interlocked can be used on them.
    /// </summary>
    static int _enabled;                  // 1 = counting
    static int _active;                   // 1 = the registration is open and events arrive
    static long _structure;               // Interlocked counter
    static long _grid;
    static long _components;
    static long _site;
    static long _recorded;                // events we counted
    static long _ignoredOwn;              // events we dropped because our own commit caused them
    /// <summary>
    /// Zero is reserved for none; LastChangeUtc maps it to null.
    /// </summary>
    static long _lastChangeTicks;         // DateTime.UtcNow.Ticks of the last external change (0 = none yet)
    static int _ownWritesRunning;         // Interlocked: committed writes currently running
    static int _ownWritesWaiting;         // Interlocked: commit calls still waiting for their write turn
    static long _ownWriteEndedTicks;      // UtcNow ticks when the most recent committed write settled
    static Action<TimeSpan> _release;     // disposes the live registration
    static string _lastSummary;           // one line, goes into tool footers
    static long _opens;                   // Interlocked: connection opens seen, to catch a reconnect

    /// <summary>
    /// Lists longer than this are not classified entry by entry and count as every kind.
    /// </summary>
    public const int MaxInspected = 5000;

    /// <summary>Whether the watch is on.</summary>
    public static bool Enabled => Volatile.Read(ref _enabled) == 1;

    /// <summary>True only while the server is holding the registration, so the counts mean something.</summary>
    public static bool Active => Enabled && Volatile.Read(ref _active) == 1;

    /// <summary>External structural changes seen.</summary>
    public static long StructureChanges => Interlocked.Read(ref _structure);

    /// <summary>External grid changes seen.</summary>
    public static long GridChanges => Interlocked.Read(ref _grid);

    /// <summary>External component changes seen.</summary>
    public static long ComponentChanges => Interlocked.Read(ref _components);

    /// <summary>External site changes seen.</summary>
    public static long SiteChanges => Interlocked.Read(ref _site);

    /// <summary>Recorded/ignored totals, for the status line.</summary>
    public static (long Recorded, long IgnoredOwn) Counts =>
        (Interlocked.Read(ref _recorded), Interlocked.Read(ref _ignoredOwn));

    /// <summary>When the last external change was seen, or null when none has been seen yet.</summary>
    public static DateTime? LastChangeUtc
    {
        get
        {
            var t = Interlocked.Read(ref _lastChangeTicks);
            return t == 0 ? null : new DateTime(t, DateTimeKind.Utc);
        }
    }

    /// <summary>A one-line summary of the last recorded change, for diagnostics.</summary>
    public static string? LastSummary => Volatile.Read(ref _lastSummary);

    /// <summary>How many times a Tekla connection has been handed to us.</summary>
    public static long ModelOpens => Interlocked.Read(ref _opens);

    /// <summary>Called once per connection open the server learns about (even when the watch is off), so the
    /// status line can tell "connected, watch off" from "connected, watch on".</summary>
    public static void NoteConnection() => Interlocked.Increment(ref _opens);

    /// <summary>
    /// Decides, before the connection arrives, whether the watcher runs this server's life. The configured value
    /// comes from the server configuration (<c>watchModelChanges</c>, default on); the environment switch, when set
    /// to a recognised value, overrides it just for this start.
    /// </summary>
    /// <param name="configured">The configured setting, or null when none is configured.</param>
    /// <param name="environment">
    /// The value of <see cref="EnvironmentVariable"/>. <c>false</c>, <c>0</c>, <c>off</c> or <c>no</c> turns the watch
    /// off; <c>true</c>, <c>1</c>, <c>on</c> or <c>yes</c> turns it on; an unrecognised value is reported and ignored.
    /// </param>
    /// <param name="problem">Set to a note when the environment value could not be read.</param>
    /// <returns>Whether the watch is on.</returns>
    public static bool Configure(bool? configured, string? environment, out string? problem)
    {
        problem = null;
        bool? fromEnvironment = null;
        var e = (environment ?? string.Empty).Trim().ToLowerInvariant();
        if (e.Length > 0)
        {
            fromEnvironment = e switch
            {
                "1" or "true" or "on" or "yes" => true,
                "0" or "false" or "off" or "no" => false,
                _ => null,
            };
            if (fromEnvironment is null)
            {
                problem = EnvironmentVariable + ": '" + environment
                    + "' is not true or false; using calls.watchModelChanges.";
            }
        }

        // Environment wins over configuration, and nothing set means on; an unrecognised
        // environment value falls through to the configured one.
        bool on = fromEnvironment ?? configured ?? true;
        Volatile.Write(ref _enabled, on ? 1 : 0);
        return on;
    }

    /// <summary>Stops watching for the rest of this server's life. Changes already seen stay seen.</summary>
    public static void Disable()
    {
        Volatile.Write(ref _enabled, 0);
        Volatile.Write(ref _active, 0);
    }

    /// <summary>Called when the registration is opened successfully.</summary>
    /// <remarks>
    /// Anything that happened before this moment was not watched, so the model is counted as changed rather than as
    /// unchanged, and the first tool call reads cold.
    /// </remarks>
    public static void OnRegistered(Action<TimeSpan> release)
    {
        // Bumping every kind first means any cached read from before registration compares as
        // stale.
        Bump(Touches.All);   // nothing held before this moment is trusted; the first tool call reads cold
        Interlocked.Increment(ref _opens);   // one connection having been established is what the status line counts
        Volatile.Write(ref _release, release);
        Volatile.Write(ref _active, 1);
    }

    /// <summary>Called when the registration is gone or could not be opened. Nothing is counted: the tools behave as
    /// they did before.</summary>
    public static void OnRegistrationLost()
    {
        Volatile.Write(ref _active, 0);
        Volatile.Write(ref _release, null);
    }

    /// <summary>
    /// Marks the start of one of our own committed model writes; <see cref="Record(Touches, DateTime, string)"/> drops
    /// reported changes while it runs.
    /// </summary>
    public static void OwnWriteStarted() => Interlocked.Increment(ref _ownWritesRunning);

    /// <summary>Marks the moment a committed model write has finished.</summary>
    public static void OwnWriteEnded(DateTime? now = null)
    {
        // The end time is stamped before the running count drops, so a reader that sees the count
        // fall already sees the new window start.
        Interlocked.Exchange(ref _ownWriteEndedTicks, (now ?? DateTime.UtcNow).Ticks);
        // Decrements only while the count is above zero, so an unmatched end never drives it
        // negative; a lost race retries with the value actually found.
        for (var observed = Volatile.Read(ref _ownWritesRunning); observed > 0;)
        {
            var before = Interlocked.CompareExchange(ref _ownWritesRunning, observed - 1, observed);
            if (before == observed) break;
            observed = before;
        }
    }

    /// <summary>Marks a commit that can cause Tekla callbacks although its update batch is still closing.</summary>
    public static void OwnWriteWaitStarted(DateTime? now = null)
    {
        // Stamping here opens the quiet window at once, because the wait itself offsets one
        // running write and the window must cover the gap.
        Interlocked.Exchange(ref _ownWriteEndedTicks, (now ?? DateTime.UtcNow).Ticks);
        // A waiting commit cancels one running write in IsOwnCommitTime, so callbacks during its
        // wait are judged by the window alone.
        Interlocked.Increment(ref _ownWritesWaiting);
    }

    /// <summary>
    /// Ends one wait begun by OwnWriteWaitStarted; after it, a still-running write again suppresses
    /// events by itself.
    /// </summary>
    public static void OwnWriteWaitEnded()
    {
        // Same floor-at-zero decrement as OwnWriteEnded: a stray extra call leaves the count at
        // zero.
        for (var observed = Volatile.Read(ref _ownWritesWaiting); observed > 0;)
        {
            var before = Interlocked.CompareExchange(ref _ownWritesWaiting, observed - 1, observed);
            if (before == observed) break;
            observed = before;
        }
    }

    /// <summary>True while reported changes can be the echo of our own commit: more of our writes are running than
    /// waiting, or the last one settled inside the two-second quiet window.</summary>
    public static bool IsOwnCommitTime(DateTime now) =>
        Volatile.Read(ref _ownWritesRunning) > Volatile.Read(ref _ownWritesWaiting)
        || Interlocked.Read(ref _ownWriteEndedTicks) is var ended and not 0
        && now.Ticks - ended >= 0 && now.Ticks - ended <= OwnCommitWindow.Ticks;

    /// <summary>
    /// Reads Tekla's reported changes and works out which model content they <b>could</b> have changed.
    /// Structural and grid reads are kept separate, so a member-only read need not wait for a grid-only change.
    /// </summary>
    public static Touches Classify(IReadOnlyList<(string Type, string Operation)>? changes)
    {
        // No list means the content is unknown, so every kind is counted as changed.
        if (changes is null) return Touches.All;

        // A person or tool could fire thousands of ChangeInfo entries, such as copying objects in an enormous
        // model; do not spend time classifying each of them. One decision is enough.
        if (changes.Count > MaxInspected) return Touches.All;

        var touches = Touches.None;
        foreach (var (rawType, rawOperation) in changes)
        {
            var type = (rawType ?? string.Empty).Trim();
            var operation = (rawOperation ?? string.Empty).Trim().ToUpperInvariant();
            // Checked before the type, so a property-only change on a grid or component counts as
            // nothing.
            if (operation == "USERPROPERTY_CHANGED")
            {
                // User property changes are not counted.
                continue;
            }

            if (GridTypes.Contains(type))
            {
                // A grid change also moves members placed on it, so structure and site are bumped
                // too.
                touches |= Touches.Structure | Touches.Grid | Touches.Site;
                continue;
            }

            // Any other object counts as structure and site; an inserted component also touches components.
            touches |= Touches.Structure | Touches.Site;
            // Only an insert counts for components; a modified or deleted component touches
            // structure and site alone.
            if (ComponentTypes.Contains(type) && operation == "OBJECT_INSERT")
            {
                touches |= Touches.Components;
            }
        }

        return touches;
    }

    /// <summary>
    /// Classifies and records a reported change list. Returns what it touched, or <see cref="Touches.None"/> when
    /// nothing was counted: nothing relevant changed, the watch is off, or the change fell in our own commit time.
    /// </summary>
    public static Touches RecordObjects(IReadOnlyList<(string Type, string Operation)>? changes, DateTime? now = null)
    {
        var touches = Classify(changes);
        // Classify runs before Record, so a list that is all property changes returns None without
        // counting an ignore.
        return touches != Touches.None && Record(touches, now ?? DateTime.UtcNow, Summarize(changes))
            ? touches
            : Touches.None;
    }

    /// <summary>A model-changed notification without an object list. Ignored during our own commit time, as above.</summary>
    public static Touches RecordModelChanged(string what, DateTime? now = null) =>
        Record(Touches.Structure | Touches.Site, now ?? DateTime.UtcNow, what)
            ? Touches.Structure | Touches.Site : Touches.None;

    /// <summary>
    /// A model finished opening. The <b>next</b> read cannot be checked against anything we held, so every kind is
    /// counted as changed. The connection is counted even while the watch is off, and the switch is never taken
    /// for our own change.
    /// </summary>
    public static void RecordModelSwitch(string what, DateTime? now = null)
    {
        // Counted before the Enabled check, so opens keep rising while the watch is off.
        Interlocked.Increment(ref _opens);   // counted even while the watch is off
        if (!Enabled) return;
        Bump(Touches.All);
        Interlocked.Increment(ref _recorded);
        Interlocked.Exchange(ref _lastChangeTicks, (now ?? DateTime.UtcNow).Ticks);
        Volatile.Write(ref _lastSummary, what);
    }

    /// <summary>Records one reported change, or decides it is our own, at the time picked by the caller (a
    /// notification's arrival time for the real handler; a test's clock in between). Bump and ignore are
    /// Interlocked, so the handler, a running tool and the model-switch path need no lock between them.</summary>
    public static bool Record(Touches touches, DateTime now, string? summary = null)
    {
        // A None touch is not an event at all, so it never raises the ignored-own count.
        if (!Enabled || touches == Touches.None) return false;

        // Checked before any counter moves: a dropped echo leaves every kind count unchanged.
        if (IsOwnCommitTime(now))
        {
            Interlocked.Increment(ref _ignoredOwn);
            return false;
        }

        Bump(touches);
        Interlocked.Increment(ref _recorded);
        Interlocked.Exchange(ref _lastChangeTicks, now.Ticks);
        Volatile.Write(ref _lastSummary, summary);
        return true;
    }

    /// <summary>
    /// Releases the live registration within <paramref name="timeout"/> and counts nothing further. Idempotent;
    /// shutdown path.
    /// </summary>
    public static void Stop(TimeSpan timeout)
    {
        // Enabled drops first, so events arriving while the release runs are not counted.
        Volatile.Write(ref _enabled, 0);
        // The exchange hands the release to one caller only, which makes repeated Stop calls
        // harmless.
        var release = Interlocked.Exchange(ref _release, null);
        Volatile.Write(ref _active, 0);
        if (release is null) return;
        try { release(timeout); }
        catch { /* never let wind-down throw */ }
    }

    /// <summary>One short line for diagnostics: what kinds changed and how many of each kind.</summary>
    public static string Summarize(IReadOnlyList<(string Type, string Operation)>? changes)
    {
        if (changes is null) return "objects not listed";
        // Blank types group under "?"; only the six largest groups are named, with a count when
        // above one.
        var byType = changes
            .GroupBy(c => string.IsNullOrWhiteSpace(c.Type) ? "?" : c.Type, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .Take(6)
            .Select(g => g.Count() > 1 ? g.Key + " x" + g.Count().ToString(System.Globalization.CultureInfo.InvariantCulture) : g.Key);
        // At most four distinct operations are listed, in first-seen order.
        var actions = changes.Select(c => c.Operation).Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct(StringComparer.Ordinal).Take(4);
        return changes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " object(s): "
            + string.Join(", ", byType) + " (" + string.Join(", ", actions) + ")";
    }

    static void Bump(Touches touches)
    {
        if ((touches & Touches.Structure) != 0)
            Interlocked.Increment(ref _structure);
        if ((touches & Touches.Grid) != 0)
            Interlocked.Increment(ref _grid);
        if ((touches & Touches.Components) != 0)
            Interlocked.Increment(ref _components);
        if ((touches & Touches.Site) != 0)
            Interlocked.Increment(ref _site);
    }
}
