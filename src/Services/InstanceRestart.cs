using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// When the Tekla Structures a session is bound to has closed, is the same model open
    /// again under a new process id? A server cannot re-bind to a new Tekla Structures
    /// process through its old connection, so the only way to keep the same model is a
    /// fresh server. This decides whether one restarts or refuses.
    ///
    /// Every observation is taken by the caller, so the decision itself is the same code
    /// everywhere. The channel read comes first; when it says nothing, the only other live
    /// instance on the channel in the process list decides it instead.
    /// </summary>
    public static class InstanceRestart
    {
        public const string VerdictKind = "instance-restarted";

        /// <summary>
        /// Settles the verdict from the channel's host when the bound process is gone and
        /// another one answers, otherwise from the candidates in the process list.
        /// </summary>
        public static RestartVerdict Decide(RestartFacts facts)
        {
            var verdict = new RestartVerdict { BoundPid = facts.BoundPid, HostPid = facts.HostPid, HostStartUtc = facts.HostStartUtc, BoundModel = ModelText(facts.BoundModelName, facts.BoundModelPath), HostModel = ModelText(facts.HostModelName, facts.HostModelPath), HostModelPath = facts.HostModelPath };
            if (facts.BoundPid is not int boundPid)
            {
                verdict.Exit = "this server is bound to no host pid";
                return verdict;
            }

            // The same pid alone is not enough: a pid can be reused by a new process, so the start
            // time must also match before the host counts as the bound process.
            var sameProcess = facts.HostPid == boundPid && InstanceSelector.SameStart(facts.HostStartUtc, facts.BoundStartUtc);
            // The channel read is taken only when it names a different, live host and the bound
            // process is gone; every other case falls through to the exits or to the process list.
            if (!sameProcess && !facts.BoundAlive && facts.HostAlive && facts.HostPid is int hostPid)
            {
                return DecideFor(facts, verdict, boundPid, hostPid);
            }

            if (facts.BoundAlive)
            {
                // While the bound process runs there is nothing to restart, whatever the channel
                // says; the exit only records why.
                verdict.Exit = sameProcess ? "the bound host answers on its channel" : facts.HostPid is null ? "the channel's host cannot be read and the bound process still runs" : "the bound process still runs while pid " + facts.HostPid.Value.ToString(CultureInfo.InvariantCulture) + " hosts a family of its channel";
                return verdict;
            }

            var channelProblem = facts.HostPid is null
                ? "the channel's host cannot be read"
                : sameProcess ? "the channel still names the closed host"
                    : "the channel's host pid " + facts.HostPid.Value.ToString(CultureInfo.InvariantCulture) + " is not running";
            // A dead bound process with an unreadable, stale or dead channel host still gets one
            // more chance from the process list.
            return DecideFromList(facts, verdict, channelProblem, boundPid);
        }

        /// <summary>
        /// The bound process is gone. When exactly one other live candidate is on the bound
        /// channel, the verdict is settled against it; none or several leave the verdict
        /// with an exit reason.
        /// </summary>
        private static RestartVerdict DecideFromList(RestartFacts facts, RestartVerdict channelVerdict, string channelProblem, int boundPid)
        {
            // Pids of zero or less and the bound pid itself never count as candidates; a null list
            // is treated as empty.
            var others = (facts.ChannelCandidates ?? new List<RestartCandidate>())
                .Where(c => c.Pid > 0 && c.Pid != boundPid).ToList();
            // Only a single candidate is taken; with two or more the list cannot say which one is
            // the bound process restarted, so none is picked.
            if (others.Count == 1)
            {
                var only = others[0];
                // Facts are rebuilt as if the channel had named this candidate, so DecideFor
                // settles it with the same rules as a channel read; BoundAlive is false and
                // HostAlive true by construction.
                var inList = new RestartFacts
                {
                    BoundPid = facts.BoundPid,
                    BoundStartUtc = facts.BoundStartUtc,
                    BoundAlive = false,
                    BoundModelName = facts.BoundModelName,
                    BoundModelPath = facts.BoundModelPath,
                    Selector = facts.Selector,
                    PidPinned = facts.PidPinned,
                    PinnedSource = facts.PinnedSource,
                    Channel = facts.Channel,
                    HostPid = only.Pid,
                    HostStartUtc = only.StartUtc,
                    HostAlive = true,
                    HostModelName = only.ModelName,
                    HostModelPath = only.ModelPath,
                    HostModelVerified = only.ModelVerified,
                };
                var verdict = new RestartVerdict { BoundPid = channelVerdict.BoundPid, HostPid = only.Pid, HostStartUtc = only.StartUtc, BoundModel = channelVerdict.BoundModel, HostModel = ModelText(only.ModelName, only.ModelPath), HostModelPath = only.ModelPath, FromProcessList = true };
                // The return value is dropped because DecideFor fills the verdict passed in and
                // returns that same object.
                DecideFor(inList, verdict, boundPid, only.Pid);
                // The channel problem is appended so the reason shows the verdict came from the
                // process list and not from the channel.
                verdict.Reason = (verdict.Reason ?? string.Empty) + " (" + channelProblem + "; pid " + only.Pid.ToString(CultureInfo.InvariantCulture) + " is the one live instance on it in the process list)";
                return verdict;
            }

            // Second instances are reported only to explain the exit; they never become candidates
            // here.
            var beside = (facts.SecondInstancePids ?? new List<int>())
                .Where(p => p > 0 && p != boundPid).Distinct().ToList();
            channelVerdict.Exit = channelProblem + ", the bound process is gone, and " + (others.Count == 0 ? "no other live instance is on its channel" : others.Count.ToString(CultureInfo.InvariantCulture) + " live instances are on its channel (" + string.Join(", ", others.Select(c => "pid " + c.Pid.ToString(CultureInfo.InvariantCulture))) + "), so none is taken") + (beside.Count == 0 ? string.Empty : " (" + string.Join(", ", beside.Select(p => "pid " + p.ToString(CultureInfo.InvariantCulture))) + (beside.Count == 1 ? " ran beside the bound process on a channel session of its own: a second instance" : " ran beside the bound process on channel sessions of their own: second instances") + ", not the bound one restarted)");
            return channelVerdict;
        }

        /// <summary>Settles the verdict against the host pid: a pinned pid refuses, the same model restarts, another or an unknown model refuses.</summary>
        private static RestartVerdict DecideFor(RestartFacts facts, RestartVerdict verdict, int boundPid, int hostPid)
        {
            var boundPidText = boundPid.ToString(CultureInfo.InvariantCulture);
            var hostPidText = hostPid.ToString(CultureInfo.InvariantCulture);
            var restart = "The Tekla Structures this server was bound to (pid " + boundPidText + (verdict.BoundModel is null ? string.Empty : ", model " + verdict.BoundModel) + ") has closed; pid " + hostPidText + " now answers on the same channel";
            var hostModelKnown = !string.IsNullOrWhiteSpace(facts.HostModelName) || !string.IsNullOrWhiteSpace(facts.HostModelPath);
            var hostModelPhrase = hostModelKnown ? " with model " + verdict.HostModel : facts.HostModelVerified ? " with no model open" : " (its model is not known)";

            // A pid pin refuses before any model check, even when the new process has the same
            // model open.
            if (facts.Selector.Kind == "pid" && facts.PidPinned)
            {
                verdict.Kind = "refuse";
                verdict.Reason = "pinned to " + facts.Selector.Text;
                verdict.Message = restart + hostModelPhrase + ". This server is pinned to " + facts.Selector.Text + (facts.PinnedSource is null ? string.Empty : " (" + facts.PinnedSource + ")") + ", so it does not follow another process. Nothing was read or changed. Call obdedor_bind_instance(pid=" + hostPidText + ") to work in it, or change teklaInstance.";
                return verdict;
            }

            // The anchor is the model the restart must match: the selector's model or path when it
            // names one, otherwise the model seen in the bound process.
            string? anchorModel, anchorPath;
            if (facts.Selector.Kind == "model")
            {
                anchorModel = facts.Selector.Value; anchorPath = null;
            }
            else if (facts.Selector.Kind == "path")
            {
                anchorModel = null; anchorPath = facts.Selector.Value;
            }
            else
            {
                // Auto binding follows the model that was bound: a restart is only a restart
                // when that same model is the one open in the new process.
                anchorModel = facts.BoundModelName; anchorPath = facts.BoundModelPath;
            }
            var anchor = ModelText(anchorModel, anchorPath);
            // With no anchor there is nothing to compare, so any live host on the channel is
            // accepted as the restart.
            if (anchor is null)
            {
                verdict.Kind = "restart";
                verdict.Reason = "no model was seen in pid " + boundPidText;
                verdict.Message = RestartLine(boundPidText, hostPidText, facts.Channel, verdict.HostModel, false);
                return verdict;
            }
            // An anchor exists but the host's model is unknown or none is open: refused rather
            // than guessed, since the anchor cannot be confirmed.
            if (!hostModelKnown)
            {
                verdict.Kind = "refuse";
                verdict.Reason = facts.HostModelVerified ? "no model open in pid " + hostPidText : "the model of pid " + hostPidText + " is not known";
                verdict.Message = restart + hostModelPhrase + ". Nothing was read or changed. Open " + anchor + " in it again, or call obdedor_bind_instance(pid=" + hostPidText + ") to work in it.";
                return verdict;
            }
            if (SameModel(anchorModel, anchorPath, facts.HostModelName, facts.HostModelPath))
            {
                verdict.Kind = "restart";
                verdict.SameModel = true;
                // The reason says whether folders or only names matched, and marks a match taken
                // from the window title when the host's model was not verified.
                verdict.Reason = "the same model" + (!string.IsNullOrWhiteSpace(anchorPath) && !string.IsNullOrWhiteSpace(facts.HostModelPath) ? " folder" : " name") + (facts.HostModelVerified ? string.Empty : " (window title)");
                verdict.Message = RestartLine(boundPidText, hostPidText, facts.Channel, verdict.HostModel, true);
                return verdict;
            }
            verdict.Kind = "refuse";
            verdict.Reason = "another model" + (facts.HostModelVerified ? string.Empty : " (window title)");
            // The pin sentence appears only for model: or path: selectors; for auto binding the
            // refusal just offers both ways forward.
            verdict.Message = restart + hostModelPhrase + "." + (facts.Selector.NamesModel ? " This server is pinned to " + facts.Selector.Text + "." : string.Empty) + " Nothing was read or changed. Call obdedor_bind_instance(pid=" + hostPidText + ") to work in " + verdict.HostModel + ", or open " + anchor + " again.";
            return verdict;
        }

        /// <summary>
        /// The sentence that tells a restarted session which pid closed, which pid now hosts
        /// its channel and with which model.
        /// </summary>
        public static string RestartLine(string closedPid, string hostPid, string? channel, string? model, bool sameModel)
        {
            // A null model with sameModel false leaves the model clause out; with sameModel true a
            // missing model shows as "?".
            return "Tekla Structures restarted: pid " + closedPid + " closed; pid " + hostPid + " now hosts " + (channel ?? "this server's channel")
                + (sameModel ? " with the same model " + (model ?? "?") : model is null ? string.Empty : " with model " + model + " (no model was seen in pid " + closedPid + ")")
                + "; a server cannot reach a new Tekla Structures process through its old connection, so this server restarts bound to pid " + hostPid + ".";
        }

        /// <summary>The channel session name with its owning pid suffix removed.</summary>
        public static string? SessionBase(string? session, int? pid)
        {
            // The suffix is "-" plus the pid, e.g. session "Tekla-4120" with pid 4120 gives
            // "Tekla". The length check keeps a session that is only the suffix from becoming
            // empty.
            var suffix = pid is int value ? "-" + value.ToString(CultureInfo.InvariantCulture) : null;
            return suffix is not null && session is not null && session.Length > suffix.Length && session.EndsWith(suffix, StringComparison.Ordinal) ? session.Substring(0, session.Length - suffix.Length) : session;
        }

        /// <summary>
        /// Candidate sessions match the bound one exactly, its base, or its base with the
        /// candidate's own pid, e.g. "Tekla-4120" bound matches "Tekla-5336" from pid 5336.
        /// </summary>
        public static bool SameChannelBase(string? boundSession, int? boundPid, string? candidateSession, int? candidatePid)
        {
            // An empty session on either side never matches, so unnamed sessions are not grouped
            // together.
            if (string.IsNullOrEmpty(boundSession) || string.IsNullOrEmpty(candidateSession)) return false;
            if (string.Equals(boundSession, candidateSession, StringComparison.OrdinalIgnoreCase)) return true;
            var boundBase = SessionBase(boundSession, boundPid);
            return string.Equals(candidateSession, boundBase, StringComparison.OrdinalIgnoreCase)
                || candidatePid is int candidateValue && string.Equals(candidateSession, boundBase + "-" + candidateValue.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The live instances a restart is settled from: every bindable pid but the bound one,
        /// the instances a seen-set marks as running beside the bound process taken out, and
        /// either the bound channel or the bound version and session base with a later start.
        /// When that finds none and a wide search is asked, every instance of the bound version
        /// that started later in the same Windows session.
        /// </summary>
        public static List<RestartCandidate> ChannelCandidates(IReadOnlyList<TeklaInstance> instances, string? boundChannel, string? boundChannelVersion, string? boundSession, int boundPid, DateTime? boundStartUtc, bool wide, int? windowsSession, SeenBesideBound? seen, out List<int> leftOut)
        {
            var others = instances.Where(i => i.Bindable && i.Pid is int pid && pid != boundPid).ToList();
            var excluded = new List<int>();
            // Records each pid the seen-set rules out so the caller can report it through leftOut;
            // a pid is listed at most once even when both passes test it.
            bool Unusable(TeklaInstance i)
            {
                if (seen is null || !seen.Contains(i.Pid!.Value, i.ProcessStartUtc)) return false;
                if (!excluded.Contains(i.Pid!.Value)) excluded.Add(i.Pid!.Value);
                return true;
            }
            // A candidate joins either by the exact bound channel, or by same version, same
            // session base and a later start.
            var live = others
                .Where(i => (boundChannel is not null && string.Equals(i.Channel, boundChannel, StringComparison.OrdinalIgnoreCase))
                    || (SameVersion(i.ChannelVersion, boundChannelVersion)
                        && SameChannelBase(boundSession, boundPid, i.ChannelSession, i.Pid)
                        && StartedAfter(i.ProcessStartUtc, boundStartUtc)))
                .Where(i => !Unusable(i)).ToList();
            // The wide fallback is tried only when the narrow pass found nothing.
            if (live.Count == 0 && wide)
            {
                // The channel is quiet in the instance list: fall back to every instance of the
                // bound version that started later, in the same Windows session when both are known.
                live = others.Where(i => SameVersion(i.ChannelVersion, boundChannelVersion) && StartedAfter(i.ProcessStartUtc, boundStartUtc))
                    .Where(i => windowsSession is null || i.WindowsSession is null || i.WindowsSession == windowsSession)
                    .Where(i => !Unusable(i)).ToList();
            }
            leftOut = excluded;
            return live.Select(i =>
            {
                // Verified name and path are taken together when either is present, so a verified
                // name is never mixed with a guessed path.
                var verified = i.VerifiedModelName is not null || i.VerifiedModelPath is not null;
                return new RestartCandidate { Pid = i.Pid!.Value, StartUtc = i.ProcessStartUtc, ModelName = verified ? i.VerifiedModelName : i.ModelName, ModelPath = verified ? i.VerifiedModelPath : i.ModelPath, ModelVerified = verified };
            }).ToList();
        }

        /// <summary>
        /// An empty candidate version never matches, even against an empty bound version.
        /// </summary>
        private static bool SameVersion(string? a, string? b) => !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A missing start time on either side counts as started after, so unknown times never
        /// exclude a candidate.
        /// </summary>
        public static bool StartedAfter(DateTime? candidateStartUtc, DateTime? boundStartUtc) => candidateStartUtc is not { } candidate || boundStartUtc is not { } bound || candidate.ToUniversalTime() > bound.ToUniversalTime();

        /// <summary>Folder first, name as the fallback when a side carries no folder.</summary>
        public static bool SameModel(string? nameA, string? pathA, string? nameB, string? pathB)
        {
            // When both sides carry a folder, only the folders decide; a name match cannot
            // override different folders.
            if (!string.IsNullOrWhiteSpace(pathA) && !string.IsNullOrWhiteSpace(pathB)) return TeklaInstances.SamePath(pathA, pathB);
            var a = TeklaInstances.NormalizeModelName(Blank(nameA) ?? LastSegment(pathA));
            var b = TeklaInstances.NormalizeModelName(Blank(nameB) ?? LastSegment(pathB));
            // Two empty names never count as the same model.
            return a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string? ModelText(string? name, string? path)
        {
            var normalized = TeklaInstances.NormalizeModelName(name);
            if (normalized.Length > 0) return normalized;
            // The name wins over the path; with neither, the result is null, which callers read as
            // no model seen.
            return string.IsNullOrWhiteSpace(path) ? null : path!.Trim();
        }

        private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

        private static string? LastSegment(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            var trimmed = path!.TrimEnd('\\', '/');
            var split = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            return split < 0 ? trimmed : trimmed.Substring(split + 1);
        }
    }
}
