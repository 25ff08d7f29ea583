using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Logging;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sharing;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Config
{
    /// <summary>
    /// The one-time re-check of automatic approvals by the current trust rule. A file that has been re-checked carries a
    /// marker next to it; a copy of the file as it was can be kept beside it before the re-check.
    /// </summary>
    public static class ApprovalRecheck
    {
        public const int RuleVersion = 1;

        /// <summary>
        /// Longest a caller waits for the re-check to end before it continues, reading the approvals as they are.
        /// </summary>
        public static readonly TimeSpan CallerWait = TimeSpan.FromSeconds(30);

        // A failed re-check is tried again once this much time has passed since it started.
        private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(60);

        private static readonly object Sync = new object();
        private static volatile bool _enabled;
        private static volatile bool _inlineForTest;

        // Keyed by the approvals file, so each file has its own run.
        private static readonly Dictionary<string, (Task Task, DateTime StartedUtc)> Runs
            = new Dictionary<string, (Task, DateTime)>(StringComparer.OrdinalIgnoreCase);

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        /// <summary>Where the re-check writes its messages; null writes them nowhere.</summary>
        public static ILogger Logger { get; set; }

        public static bool Enabled => _enabled;

        /// <summary>The server host: start the checking and where its messages go.</summary>
        public static void EnableForServer(ILogger logger)
        {
            Logger = logger;
            _enabled = true;
        }

        /// <summary>Tests only.</summary>
        internal static void ResetForTest(bool enabled, bool inline)
        {
            lock (Sync) Runs.Clear();
            _inlineForTest = inline;
            _enabled = enabled;
        }

        public static string MarkerPath(string approvalsFile)
        {
            // ChangeExtension replaces the last extension, so "approvals.json" gets the marker
            // "approvals.recheck.json".
            return Path.ChangeExtension(approvalsFile, ".recheck.json");
        }

        public static string BackupPath(string approvalsFile)
        {
            // Appended rather than replacing the extension, so the backup keeps the whole original
            // file name.
            return approvalsFile + ".bak-recheck";
        }

        public static bool IsCurrent(string approvalsFile)
        {
            var marker = ReadMarker(approvalsFile);
            // A marker from a newer rule version also counts as current, so only a lower version
            // or a missing or unreadable marker brings the re-check back.
            return marker != null && marker.Version >= RuleVersion;
        }

        public static ApprovalRecheckMarker ReadMarker(string approvalsFile)
        {
            try
            {
                var file = MarkerPath(approvalsFile);
                return File.Exists(file)
                    ? JsonSerializer.Deserialize<ApprovalRecheckMarker>(File.ReadAllText(file), Json)
                    : null;
            }
            catch (Exception)
            {
                // An unreadable or malformed marker reads as absent, which makes the re-check run
                // again.
                return null;
            }
        }

        /// <summary>
        /// Runs the one-time re-check for this file, held for no longer than CallerWait. A run already under way for the
        /// same file is joined; a failed run is started again once RetryAfter has passed. store names the approvals in the log.
        /// </summary>
        public static void EnsureRan(string approvalsFile, string store, Action pass)
        {
            if (!_enabled) return;

            Task task;
            lock (Sync)
            {
                // A run is reused while it has not faulted, and a faulted run is reused until
                // RetryAfter has passed since it started; only after that is a fresh run started.
                if (Runs.TryGetValue(approvalsFile, out var existing)
                    && (!existing.Task.IsFaulted || DateTime.UtcNow - existing.StartedUtc <= RetryAfter))
                {
                    task = existing.Task;
                }
                else if (IsCurrent(approvalsFile))
                {
                    // The completed placeholder makes later calls for this file return at once
                    // without reading the marker again.
                    Runs[approvalsFile] = (Task.FromResult(0), DateTime.UtcNow);
                    return;
                }
                else if (_inlineForTest)
                {
                    // The test path runs the pass on the calling thread while Sync is held, so it
                    // completes before EnsureRan returns and a failure is stored like a faulted
                    // pooled run.
                    var completion = new TaskCompletionSource<int>();
                    try
                    {
                        RunLogged(store, pass);
                        completion.SetResult(0);
                    }
                    catch (Exception e)
                    {
                        completion.SetException(e);
                    }
                    task = completion.Task;
                    Runs[approvalsFile] = (task, DateTime.UtcNow);
                }
                else
                {
                    // The work runs on the pool without the caller's execution context, not inside the call that triggered it.
                    using (ExecutionContext.SuppressFlow()) task = Task.Run(() => RunLogged(store, pass));
                    Runs[approvalsFile] = (task, DateTime.UtcNow);
                }
            }

            // A finished run, whether it succeeded or failed, costs the caller nothing more.
            if (task.IsCompleted) return;
            try
            {
                // Wait rethrows a faulted run as an AggregateException; the catch below swallows
                // it because RunLogged has already logged it.
                if (!task.Wait(CallerWait))
                {
                    Log(LogLevel.Warning, "The one-time re-check of automatic " + store + " approvals is still running after "
                        + CallerWait.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " s; the approvals are read as they are until it ends.");
                }
            }
            catch (Exception)
            {
                // A failed re-check has already been logged; the caller goes on.
            }
        }

        /// <summary>
        /// Whether the current policy, with every automatic area switched on, approves this code automatically.
        /// </summary>
        public static bool CodeRuleAllows(ApprovalArea area, bool own, string author, AuthorCheckResult check)
        {
            // The policy is copied with a with-expression; the current policy itself is not
            // changed.
            var policy = ApprovalPolicy.Current with
            {
                Global = true,
                ConnectionPlugins = true,
                SavedTools = true,
                PluginsRequireApproval = true
            };
            return policy.IsAutoForCode(area, own, author, check);
        }

        /// <summary>Only when the file exists.</summary>
        public static void Backup(string approvalsFile)
        {
            if (!File.Exists(approvalsFile)) return;
            File.Copy(approvalsFile, BackupPath(approvalsFile), true);
        }

        public static void Finish(string approvalsFile, string store, int kept, int notJudged, IReadOnlyList<string> moved)
        {
            var marker = new ApprovalRecheckMarker
            {
                Version = RuleVersion,
                RecheckedUtc = DateTime.UtcNow,
                Kept = kept,
                MovedToPending = moved.Count,
                NotJudged = notJudged,
                Moved = moved.ToList()
            };
            var file = MarkerPath(approvalsFile);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Written to a temporary file unique per process and call, then swapped in.
            var temp = file + "." + Process.GetCurrentProcess().Id.ToString()
                + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(marker, Json), new UTF8Encoding(false));
            // File.Replace needs the destination to exist, so the first marker is moved into place
            // instead.
            if (File.Exists(file)) File.Replace(temp, file, null);
            else File.Move(temp, file);
            var kind = moved.Count > 0 ? LogLevel.Warning : LogLevel.Information;
            var text = "Approvals re-checked once by the current trust rule (version " + RuleVersion + ") for " + store + ": "
                + kept + " automatic approval(s) kept, " + moved.Count + " moved back to pending"
                + (moved.Count > 0 ? " (a person approves them in the monitor; the file as it was is " + BackupPath(approvalsFile) + "): " + string.Join(", ", moved) : string.Empty)
                + (notJudged > 0 ? "; " + notJudged + " left as they were (the approved content is no longer on disk)" : string.Empty) + ".";
            Log(kind, text);
        }

        private static void RunLogged(string store, Action pass)
        {
            try
            {
                pass();
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "The one-time re-check of automatic " + store + " approvals failed (" + e.Message + "); it is tried again in a minute.");
                // Rethrown so the stored task becomes faulted, which is what lets EnsureRan retry
                // after RetryAfter.
                throw;
            }
        }

        private static void Log(LogLevel level, string message)
        {
            var logger = Logger;
            // The logger is read once into a local so a concurrent change to Logger cannot swap it
            // between the null check and the call.
            QuietLog.Try(() => logger?.Log(level, "{Message}", message));
        }
    }
}
