using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The facts a restart is judged on. One restart must never end up on a different Tekla than the one the
    /// model client asked for.
    /// </summary>
    public sealed class RestartFacts
    {
        /// <summary>The selector the restart binds to.</summary>
        public InstanceSelectorSpec Selector { get; set; } = InstanceSelectorSpec.AutoSpec;
        /// <summary>The instance the failed channel was bound to (null if it has gone).</summary>
        public int? BoundPid { get; set; }
        /// <summary>The start time of <see cref="BoundPid" />, for the pid-reuse check (UTC).</summary>
        public DateTime? BoundStartUtc { get; set; }
        /// <summary>Whether <see cref="BoundPid" /> is still the same process as when the call failed.</summary>
        public bool BoundAlive { get; set; }
        /// <summary>The model the bound instance had open when the call failed.</summary>
        public string BoundModelName { get; set; }
        /// <summary>The model path <see cref="BoundModelName" /> had.</summary>
        public string BoundModelPath { get; set; }
        /// <summary>True when <see cref="BoundPid" /> was pinned by a selection.</summary>
        public bool PidPinned { get; set; }
        /// <summary>Where <see cref="BoundPid" /> was pinned, for the refusal text.</summary>
        public string PinnedSource { get; set; }
        /// <summary>The channel the failed call was made on.</summary>
        public string Channel { get; set; }
        /// <summary>The pid the channel's host reports (null if unanswered).</summary>
        public int? HostPid { get; set; }
        /// <summary>The start time of <see cref="HostPid" /> (UTC).</summary>
        public DateTime? HostStartUtc { get; set; }
        /// <summary>Whether the channel still had a host.</summary>
        public bool HostAlive { get; set; }
        /// <summary>The model the channel's host currently has open (null if the host cannot say).</summary>
        public string HostModelName { get; set; }
        /// <summary>The model path <see cref="HostModelName" /> has.</summary>
        public string HostModelPath { get; set; }
        /// <summary>True when the host's own model path was read, so two models can be told apart.</summary>
        public bool HostModelVerified { get; set; }
        /// <summary>The instances a restart could bind to.</summary>
        public List<RestartCandidate> ChannelCandidates { get; set; }
        /// <summary>Pids of other Tekla processes, for the elimination refusal.</summary>
        public List<int> SecondInstancePids { get; set; }
    }

    /// <summary>
    /// The Tekla instances that were live beside the bound one (another pid and another channel session),
    /// remembered by pid and start time.
    /// </summary>
    public sealed class SeenBesideBound
    {
        /// <summary>
        /// Oldest entries are dropped once there are more than 64, so the list stays bounded over a
        /// long session.
        /// </summary>
        public const int MaxEntries = 64;

        private readonly object _sync = new object();
        private readonly List<RestartCandidate> _seen = new List<RestartCandidate>();

        public int Count { get { lock (_sync) return _seen.Count; } }

        /// <summary>Remembers the live instances beside the bound one; returns how many new entries were added.</summary>
        public int Note(IReadOnlyList<TeklaInstance> instances, int? boundPid, DateTime? boundStartUtc, string boundSession)
        {
            // Nothing is recorded unless the bound pid is itself live with the same start time;
            // otherwise "beside" would be measured against a reused or dead pid.
            if (instances == null || boundPid is null || string.IsNullOrEmpty(boundSession)
                || !instances.Any(i => i.Pid == boundPid && i.Live && InstanceSelector.SameStart(i.ProcessStartUtc, boundStartUtc)))
            {
                return 0;
            }
            int added = 0;
            lock (_sync)
            {
                foreach (TeklaInstance other in instances.Where(i =>
                    i.Live && i.Pid is int pid && pid != boundPid.Value && !string.IsNullOrEmpty(i.ChannelSession) && !string.Equals(i.ChannelSession, boundSession, StringComparison.OrdinalIgnoreCase)))
                {
                    // Pid plus start time identify a process; the same pid with a start 2 s or
                    // more apart is a reused pid and is added as a new entry.
                    if (_seen.Any(s => s.Pid == other.Pid.Value && SameStartExact(s.StartUtc, other.ProcessStartUtc)))
                    {
                        continue;
                    }
                    _seen.Add(new RestartCandidate { Pid = other.Pid.Value, StartUtc = other.ProcessStartUtc });
                    added++;
                }
                // Entries are kept in insertion order, so RemoveRange(0, …) drops the oldest.
                if (_seen.Count > MaxEntries)
                    _seen.RemoveRange(0, _seen.Count - MaxEntries);
            }
            return added;
        }

        /// <summary>True when a pid/start pair was recorded here.</summary>
        public bool Contains(int pid, DateTime? startUtc)
        {
            lock (_sync)
                return _seen.Any(s => s.Pid == pid && InstanceSelector.SameStart(s.StartUtc, startUtc));
        }

        /// <summary>Clears the record (tests, and a fresh start).</summary>
        public void Clear() { lock (_sync) _seen.Clear(); }

        /// <summary>True when both start times are missing, or both are within two seconds of each other (UTC).</summary>
        static private bool SameStartExact(DateTime? a, DateTime? b)
        {
            if (a == null && b == null)
                return true;
            // A pair where only one side is missing never matches. For example, 10:00:00.0 and
            // 10:00:01.9 match, while 10:00:00.0 and 10:00:02.0 do not.
            return a != null && b != null && Math.Abs((a.Value.ToUniversalTime() - b.Value.ToUniversalTime()).TotalSeconds) < 2;
        }
    }

    /// <summary>One Tekla process, known by pid and start time.</summary>
    public sealed class RestartCandidate
    {
        /// <summary>The process id.</summary>
        public int Pid { get; set; }
        /// <summary>Its start time.</summary>
        public DateTime? StartUtc { get; set; }
        /// <summary>The model it had open when it was seen.</summary>
        public string ModelName { get; set; }
        /// <summary>Its model path.</summary>
        public string ModelPath { get; set; }
        /// <summary>Whether that model path came from the process itself, or only the window title.</summary>
        public bool ModelVerified { get; set; }
    }

    /// <summary>
    /// The outcome of a restart decision: <b>none</b>, <b>restart</b> or <b>refuse</b>, with
    /// <see cref="Message" /> for the caller.
    /// </summary>
    public sealed class RestartVerdict
    {
        public const string None = "none";
        public const string Restart = "restart";
        public const string Refuse = "refuse";

        /// <summary>
        /// A new verdict starts as None, so Restarted is false until a restart or refuse is set.
        /// </summary>
        public string Kind { get; set; } = None;
        /// <summary>True when a verdict was reached (restart or refuse).</summary>
        public bool Restarted { get { return Kind != None; } }
        public int? BoundPid { get; set; }
        public int? HostPid { get; set; }
        public DateTime? HostStartUtc { get; set; }
        public string BoundModel { get; set; }
        public string HostModel { get; set; }
        public string HostModelPath { get; set; }
        public bool SameModel { get; set; }
        /// <summary>The complete user-facing <c>error</c> text, on both outcomes.</summary>
        public string Message { get; set; }
        /// <summary>The selector reason the restarted server was bound with (restart only).</summary>
        public string Reason { get; set; }
        /// <summary>True when the instance was taken from the process list.</summary>
        public bool FromProcessList { get; set; }
        /// <summary>How the Tekla process was taken down, for the tool result.</summary>
        public string Exit { get; set; }
    }
}
