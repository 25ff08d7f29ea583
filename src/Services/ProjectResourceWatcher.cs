using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Config;
using TeklaMcpServer.Logging;

namespace TeklaMcpServer.Services;

// Keeps the MCP client informed about the project resources:
// on a timer it recomputes the resource snapshot and diffs it against the last poll.
// When the set of resources changes it sends notifications/resources/list_changed; when a subscribed
// resource's value changes it sends notifications/resources/updated. Nothing is sent when nothing changed.
// Sending fails soft: with no session attached yet the polling still keeps the snapshot current.
// Start() runs the first poll synchronously, so that baseline never produces a notification.
public sealed class ProjectResourceWatcher : IDisposable
{
    // How often the resource snapshot is recomputed and compared.
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    // Upper bound on the number of subscribed resource URIs.
    public const int MaxSubscriptions = 200;

    private readonly ConnectionLibrarySettings settings;
    private readonly ILogger<ProjectResourceWatcher> logger;
    private readonly object _sync = new();
    /// <summary>
    /// Compared case-insensitively, so the same URI in different letter case counts as one
    /// subscription and as one slot of the cap.
    /// </summary>
    private readonly HashSet<string> _subscribed = new(StringComparer.OrdinalIgnoreCase);    // the resource URIs clients asked about

    private System.Threading.Timer? _timer;
    /// <summary>
    /// Starts as the default value; the first Poll in Start diffs against it and overwrites it
    /// before any session can be attached.
    /// </summary>
    private ProjectResourceSnapshot.Snapshot _snapshot;
    private McpServer? _server;

    public ProjectResourceWatcher(ConnectionLibrarySettings settings, ILogger<ProjectResourceWatcher> logger)
    {
        this.settings = settings;
        this.logger = logger;
    }

    public void Start()
    {
        Poll();     // establish the silent baseline before the first notification can fire
        // The first timer tick waits a full interval, since the baseline was just taken;
        // QuietLog.Try keeps a tick's exception from escaping onto the timer thread.
        _timer = new System.Threading.Timer(_ => QuietLog.Try(Poll), null, PollInterval, PollInterval);
    }

    // The session arrives after the handlers are built, so the handlers hold this watcher and learn the session later.
    public void Attach(McpServer server)
    {
        if (server == null)
            return;
        lock (_sync)
        {
            _server = server;
        }
    }

    // resources/subscribe: remember the URI (a bounded set) so changes to it are reported. Nothing is read or validated beyond the URI shape —
    // a URI that names no existing resource simply never changes and is never reported.
    public void Subscribe(string uri)
    {
        // Trimmed so the stored key matches the trimmed form Unsubscribe removes.
        var target = (uri ?? string.Empty).Trim();
        if (!target.StartsWith("tekla://", StringComparison.OrdinalIgnoreCase))
            throw new McpProtocolException($"'{uri}' is not a resource of this server (tekla://...).", McpErrorCode.InvalidParams);
        lock (_sync)
        {
            // Re-subscribing a URI already held is allowed even when the set is full; only a new
            // URI is refused at the cap.
            if (!_subscribed.Contains(target) && _subscribed.Count >= MaxSubscriptions)
                throw new McpProtocolException($"At most {MaxSubscriptions} resources can be subscribed to.", McpErrorCode.InvalidParams);
            _subscribed.Add(target);
        }
    }

    public void Unsubscribe(string uri)
    {
        lock (_sync)
        {
            _subscribed.Remove((uri ?? string.Empty).Trim());
        }
    }

    // The subscribed URIs, sorted.
    public IReadOnlyList<string> Subscriptions
    {
        // A sorted copy made under the lock, so callers never enumerate the live set while
        // Subscribe or Unsubscribe changes it.
        get { lock (_sync) { return _subscribed.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList(); } }
    }

    // One check: recompute, compare, and notify on what changed.
    internal void Poll()
    {
        try
        {
            // Computed outside the lock so the slow snapshot work never blocks Subscribe or
            // Attach.
            var contract = ProjectResourceSnapshot.Compute(settings, OpenModelMemory.Known(), ServerPaths.KnowledgeFolder, KnowledgeBase.ShippedFolder);
            bool projectChanged;
            IReadOnlyList<string> updated;
            McpServer? sentOn;
            lock (_sync)
            {
                (projectChanged, updated) = ProjectResourceSnapshot.Diff(_snapshot, contract, _subscribed);
                // The snapshot advances even with no session attached, so changes made before
                // Attach are never reported later.
                _snapshot = contract;
                sentOn = _server;
            }

            // Nothing to send without a session or without a change.
            if (sentOn == null || (!projectChanged && updated.Count == 0))
                return;

            var log = new StringBuilder();
            if (projectChanged)
            {
                log.Append("resources/list_changed");
                // list_changed goes out before any per-resource updated notification of the same
                // poll.
                Send(sentOn, "notifications/resources/list_changed", null);
            }
            foreach (var uri in updated)
            {
                log.Append(log.Length == 0 ? string.Empty : ", ").Append("updated ").Append(uri);
                Send(sentOn, "notifications/resources/updated", uri);
            }
            logger.LogInformation("Project resources changed: {Changes}.", log);
        }
        catch (Exception ex)
        {
            // Never throws past here: a failed tick just tries again next interval.
            QuietLog.Try(() => logger.LogDebug(ex, "Checking the project resources for changes failed; the next poll tries again."));
        }
    }

    // uri == null → the broadcast list_changed (no params, per spec); otherwise resources/updated for that one resource. Fails soft.
    private void Send(McpServer server, string method, string? uri)
    {
        try
        {
            var sent = uri == null
                ? server.SendNotificationAsync(method)
                : server.SendNotificationAsync(method, new ResourceUpdatedNotificationParams { Uri = uri });
            // Discarded on purpose: a failed send only logs; cancellation is not logged, and a
            // successful send runs no continuation.
            _ = sent.ContinueWith(
                t => QuietLog.Try(() => logger.LogDebug(t.Exception, "Sending {Method} failed.", method)),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            // Catches a synchronous throw from SendNotificationAsync before any task exists.
            QuietLog.Try(() => logger.LogDebug(ex, "Sending {Method} failed.", method));
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
    }
}
