using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Logging;
using TeklaMcpServer.Semantic;

namespace TeklaMcpServer.Services;

/// <summary>
/// Builds the search indexes that would otherwise wait for the first search, on a background
/// thread at <see cref="ThreadPriority.BelowNormal"/>. A search that arrives before this finishes
/// still builds what it needs itself. The warm-up thread only reads the bundled data: it does not
/// open a Tekla document and never writes anything. The last step is a single compilation of an
/// empty script, so the first <c>run_script</c> does not pay for the compiler's one-off setup.
/// </summary>
public sealed class Warmup
{
    private readonly ToolSearchService _toolSearch;
    private readonly AttributeSearchService _attributeSearch;
    private readonly ComponentTypeSearchService _componentSearch;
    private readonly ScriptSettings _scripts;
    private readonly ILogger<Warmup> _logger;

    /// <summary><c>TEKLA_MCP_WARMUP=false</c> turns it off for tests and timing runs.</summary>
    public const string EnabledVariable = "TEKLA_MCP_WARMUP";

    /// <summary>
    /// What starts the build. <c>call</c> (default) waits for the first request that needs one, so
    /// sessions that never search never pay; <c>list</c> waits for tools/list; <c>start</c> builds
    /// straight after startup (and still waits for a signal for at most
    /// <see cref="StartAfterAtMost"/>).
    /// </summary>
    public const string TriggerVariable = "TEKLA_MCP_WARMUP_TRIGGER";

    /// <summary>How long <c>start</c> waits for a signal before it builds anyway.</summary>
    public static readonly TimeSpan StartAfterAtMost = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Released by Signal, or left unset so the thread waits until stopping is signalled; with the
    /// start trigger it waits only up to StartAfterAtMost.
    /// </summary>
    private readonly ManualResetEventSlim _go = new(false);
    /// <summary>
    /// 0 until the first enabled Start call swaps it to 1, so a second call never creates another
    /// thread.
    /// </summary>
    private int _started;
    /// <summary>
    /// Static so the static CallerWaits and CurrentPriority can reach the thread without an
    /// instance; it keeps the last thread started.
    /// </summary>
    private static Thread? s_thread;

    public Warmup(ToolSearchService toolSearch, AttributeSearchService attributeSearch,
        ComponentTypeSearchService componentSearch, ScriptSettings scripts, ILogger<Warmup> logger)
    {
        _toolSearch = toolSearch;
        _attributeSearch = attributeSearch;
        _componentSearch = componentSearch;
        _scripts = scripts;
        _logger = logger;
    }

    public string? Summary { get; private set; }

    /// <summary>
    /// Read afresh from the environment on each access; anything other than list or start,
    /// including unset or misspelt values, counts as call.
    /// </summary>
    public static string Trigger
    {
        get
        {
            var value = EnvVars.Get(TriggerVariable)?.Trim().ToLowerInvariant();
            return value is "list" or "start" ? value : "call";
        }
    }

    /// <summary>
    /// The priority the build thread currently has, without touching it. Null if there is no
    /// thread or it has exited.
    /// </summary>
    public static ThreadPriority? CurrentPriority
    {
        get
        {
            // Reading Priority can throw if the thread ends between the IsAlive check and the
            // read, hence the catch returning null.
            try
            {
                var thread = s_thread;
                return thread is { IsAlive: true } ? thread.Priority : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Called by handlers that are about to do interop on the caller's thread. If the build thread
    /// is still running below normal priority, it is raised to <see cref="ThreadPriority.Normal"/>
    /// so it finishes sooner. It never throws and never starts the build.
    /// </summary>
    public static void CallerWaits()
    {
        try
        {
            var thread = s_thread;
            // Raising its own priority from the warm-up thread would be pointless, and a thread
            // already at Normal or above is never lowered.
            if (thread is not { IsAlive: true } || ReferenceEquals(thread, Thread.CurrentThread)
                || thread.Priority >= ThreadPriority.Normal)
            {
                return;
            }
            thread.Priority = ThreadPriority.Normal;
        }
        catch (Exception)
        {
            // thread exited between the check and the set
        }
    }

    public void Start(bool enabled, CancellationToken stopping)
    {
        if (!enabled)
        {
            _logger.LogInformation(
                "Warm-up of the search indexes is off ({Variable}=false): the first search builds its index.", EnabledVariable);
            return;
        }

        // Only the first enabled call gets past this; a disabled call leaves _started at 0, so a
        // later enabled call can still start the build.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        // The empty catch keeps an exception from ending the process, since an unhandled exception
        // on a raw thread would; Run already catches its own failures.
        var thread = new Thread(() => { try { Run(stopping); } catch { } })
        {
            // Background, so a build still running never keeps the process alive at exit.
            IsBackground = true,
            Name = "warm-up",
            Priority = ThreadPriority.BelowNormal
        };
        s_thread = thread;
        thread.Start();
    }

    /// <summary>
    /// Called when a request arrives, and by the list handler. A call always releases the build;
    /// otherwise it is released only when the trigger is not <c>call</c>.
    /// </summary>
    public void Signal(bool fromCall = false)
    {
        // Under the call trigger only a real call releases the build, so tools/list alone does not
        // start it.
        if (fromCall || Trigger != "call")
        {
            _go.Set();
        }
    }

    /// <summary>Does the work. A failure anywhere leaves the lazy build in place for that one.</summary>
    public string Run(CancellationToken stopping)
    {
        try
        {
            // Waking on the stopping handle too means a shutdown before any signal falls through
            // to the steps, which then record themselves as skipped.
            WaitHandle.WaitAny(new[] { _go.WaitHandle, stopping.WaitHandle },
                Trigger == "start" ? StartAfterAtMost : Timeout.InfiniteTimeSpan);
        }
        catch (Exception)
        {
        }

        var steps = new System.Collections.Generic.List<string>();
        var clock = Stopwatch.StartNew();
        try
        {
            // Order matters only for the log: each step reads the catalog once to force its build,
            // and the count is recorded as the size.
            Step("tool index", () => _toolSearch.CatalogSize, stopping, steps);
            Step("component types", () => _componentSearch.CatalogSize, stopping, steps);
            Step("attribute index", () => _attributeSearch.Catalog.Attributes.Count, stopping, steps);
            // The compiler step runs only when scripts are enabled, so a server with scripting off
            // never loads the compiler.
            if (_scripts.Enabled)
            {
                Step("script compiler", CompileNothing, stopping, steps);
            }
        }
        catch (Exception exception)
        {
            // Step catches its own failures, so this records only failures outside a step.
            steps.Add($"stopped ({exception.GetType().Name})");
        }

        // Invariant culture keeps the summary stable across locales, for example "tool index 120
        // ms (42), ...; 1.3 s in all".
        Summary = string.Join(", ", steps) + $"; {clock.Elapsed.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} s in all";
        // Logging is skipped during shutdown, when the logger may already be disposed.
        if (!stopping.IsCancellationRequested)
        {
            var summary = Summary;
            QuietLog.Try(() => _logger.LogInformation("Warm-up (background, no Tekla): {Steps}.", summary));
        }

        return Summary;
    }

    private void Step(string name, Func<int> build, CancellationToken stopping, System.Collections.Generic.List<string> steps)
    {
        if (stopping.IsCancellationRequested)
        {
            steps.Add($"{name} skipped (stopping)");
            return;
        }

        var clock = Stopwatch.StartNew();
        try
        {
            var size = build();
            steps.Add($"{name} {clock.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} ms ({size.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
        }
        catch (Exception exception)
        {
            // A disposal seen during shutdown is recorded as skipped, not as a failure, and is not
            // logged.
            if (IsDisposedAfterShutdown(exception, stopping))
            {
                // Something the step relied on was disposed while the host was shutting down.
                steps.Add($"{name} skipped (stopping)");
                return;
            }

            // A partial index is still lazy later - the catalogs fill their own cache entries.
            steps.Add($"{name} not built ({exception.GetType().Name})");
            QuietLog.Try(() => _logger.LogDebug("Warm-up step {Step} failed: {Message}", name, exception.Message));
        }
    }

    internal static bool IsDisposedAfterShutdown(Exception exception, CancellationToken stopping)
    {
        if (!stopping.IsCancellationRequested)
        {
            return false;
        }

        // Inner exceptions are searched up to 8 levels deep, so a disposal wrapped in another
        // exception still counts.
        for (var depth = 0; exception is not null && depth < 8; depth++, exception = exception.InnerException!)
        {
            if (exception is ObjectDisposedException)
            {
                return true;
            }
        }

        return false;
    }

    private static int CompileNothing()
    {
        // An empty script exercises the compiler's one-off setup and the policy review. Nothing
        // is executed.
        var compilation = ScriptCompiler.Compile("return 0;", ScriptCompiler.InstalledTeklaFiles(), typeof(ScriptGlobals),
            ScriptCompiler.ReferenceFolders(), true);
        if (compilation.Success)
        {
            ScriptPolicy.Review(compilation.Compilation, typeof(ScriptGlobals).Assembly.GetName().Name, typeof(ScriptGlobals).FullName);
        }

        // The count of diagnostics serves as the step's size; the review runs only when
        // compilation succeeded.
        return compilation.Diagnostics.Count;
    }
}
