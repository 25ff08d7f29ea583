/*
 * Picks which Tekla instance this server serves, and decides what happens when the bound one has
 * closed. Choose tries its sources in a fixed priority: a relay binding file, then a non-auto
 * selector, then the configured session, then the process's own session, and finally the top of
 * Rank. It refuses when several processes run and that top candidate is not live. A refusal sets
 * Refusal and leaves Instance on the top-ranked candidate, which may be null. EvaluateClosed
 * compares the bound pid and start time with the current instances and returns either a rebind
 * target or a refusal message, using SameStart to absorb small differences in start times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services;

public static partial class InstanceSelector
{
    /// <summary>
    /// Returns from the first step that decides, so the relay binding outranks every setting and
    /// the configured session outranks the process's own session.
    /// </summary>
    public static InstanceChoice Choose(ChooseInputs inputs)
    {
        var instances = inputs.Instances;
        // Only bindable instances can be targets of the relay and session checks below, while
        // newest comes from Rank over all instances and so may be unread or stale rather than
        // bindable.
        var bindable = instances.Where(i => i.Bindable).ToList();
        var newest = Rank(instances).FirstOrDefault();
        var liveCount = RunningCount(instances);
        // LiveCount takes the larger of two counts: two bindable instances on one pid give 2, and
        // three distinct pids with one bindable instance give 3.
        var choice = new InstanceChoice { LiveCount = Math.Max(bindable.Count, liveCount) };
        if (inputs.RelayBinding is { } relayBinding)
        {
            // A binding file left by the restart relay names the process to
            // serve; it is found again by pid and start time.
            var restartedSelector = Parse(relayBinding.Selector, out _)
                ?? new InstanceSelectorSpec("pid", relayBinding.TargetPid.ToString(CultureInfo.InvariantCulture));
            // If the recorded selector text is blank or fails to parse, Parse returns null and the
            // selector falls back to pid:<target pid>.
            choice.Selector = restartedSelector;
            // Source reads 'relay binding' alone when RequestedBy is null or empty, and otherwise
            // 'relay binding: ' followed by it.
            choice.Source = "relay binding" + (string.IsNullOrEmpty(relayBinding.RequestedBy) ? string.Empty : ": " + relayBinding.RequestedBy);
            choice.Explicit = true;
            // SameStart treats a missing start time on either side as a match, so a binding
            // without one matches any bindable process with that pid; with both times present, a
            // reused pid started seconds later does not match.
            var target = bindable.FirstOrDefault(i =>
                i.Pid == relayBinding.TargetPid && SameStart(i.ProcessStartUtc, relayBinding.TargetStartUtc));
            // This check must come before the next one: a session change backed by a host read or
            // by the pid in the session name is followed, while the next branch refuses every
            // other session change.
            if (target is not null && !string.IsNullOrEmpty(relayBinding.ChannelSession)
                && target.ChannelSession != relayBinding.ChannelSession
                && target.HostMatchedBy is "host" or "pid in session name")
            {
                // The process now sits behind another channel, matched by its
                // host or by the pid in its session name.
                choice.Instance = target;
                choice.Reason = "the relay's binding file names it" + ((relayBinding.Reason?.Length ?? 0) > 0 ? " (" + relayBinding.Reason + ")" : string.Empty)
                                + "; its channel session is now " + target.ChannelSession + " (matched by " + (target.HostMatchedBy == "host" ? "its host" : "the pid in its session name") + "), not " + relayBinding.ChannelSession + " as the binding was made for";
                return choice;
            }

            // Reached when the session changed and HostMatchedBy is neither host nor pid in
            // session name.
            if (target is not null && !string.IsNullOrEmpty(relayBinding.ChannelSession)
                && target.ChannelSession != relayBinding.ChannelSession)
            {
                // The process is matched to another channel only by deduction:
                // refuse until the caller chooses again.
                choice.Instance = newest;
                choice.Reason = $"the relay's binding names channel session {relayBinding.ChannelSession}, but pid {relayBinding.TargetPid.ToString(CultureInfo.InvariantCulture)} is now matched to {target.ChannelSession}";
                choice.Refusal = $"This server was bound (by {choice.Source}) to {relayBinding.Describe()} on channel session {relayBinding.ChannelSession}, but that process is now matched to channel session {target.ChannelSession} (its channel host cannot be read, so the match is a deduction). Nothing was read or changed." +
                                 Running(instances) + " Call obdedor_bind_instance to choose again.";
                return choice;
            }

            // The process is still there, and either the binding recorded no channel session or
            // that session is unchanged.
            if (target is not null)
            {
                choice.Instance = target;
                choice.Reason = "the relay's binding file names it" + ((relayBinding.Reason?.Length ?? 0) > 0 ? " (" + relayBinding.Reason + ")" : string.Empty);
                return choice;
            }

            // The exact process is gone. A selector that names a model follows
            // that model to the instance where it is open now.
            if (restartedSelector.NamesModel)
            {
                // Resolve gives no instance when the model is open in several bindable instances,
                // so that case also ends in the refusal below.
                var resolution = Resolve(restartedSelector, instances);
                if (resolution.Found)
                {
                    choice.Instance = resolution.Instance;
                    choice.Reason = "the relay's binding names " + restartedSelector.Text + "; pid " + relayBinding.TargetPid.ToString(CultureInfo.InvariantCulture) + " has closed and that model is open in this instance";
                    return choice;
                }
            }

            // The same refusal also for a selector that resolves elsewhere, so the
            // restarted server does not quietly bind somewhere else.
            choice.Instance = newest;
            // As in the other refusals here, Instance keeps the top-ranked candidate while Refusal
            // blocks its use.
            choice.Reason = "the relay's binding names an instance that is not running; nothing else is used until it is chosen again";
            choice.Refusal =
                $"This server was bound (by {choice.Source}) to {relayBinding.Describe()}, which is not running now." +
                Running(instances) + " Call obdedor_bind_instance to choose one of them.";
            return choice;
        }

        // The property pattern skips both a null selector and an auto one, so auto settings fall
        // through to the session checks and the ranking.
        if (inputs.Selector is { IsAuto: false } userSelector)
        {
            choice.Selector = userSelector;
            choice.Source = inputs.SelectorSource;
            choice.Explicit = true;
            // Resolve applies the rules of the selector's kind, such as taking the first ranked of
            // several instances of one version, or a lone unread channel for a session.
            var resolution = Resolve(userSelector, instances);
            if (resolution.Found)
            {
                choice.Instance = resolution.Instance;
                choice.Reason = userSelector.Text + " names it";
                return choice;
            }

            choice.Instance = newest;
            choice.Reason = userSelector.Text + " names no running instance";
            // The refusal embeds Resolve's problem text, which already ends with the list of
            // running instances.
            choice.Refusal = "teklaInstance " + userSelector.Text + " (" + inputs.SelectorSource + "): " + resolution.Problem + " Open it, call obdedor_bind_instance, or change the setting.";
            return choice;
        }

        if (!string.IsNullOrEmpty(inputs.ConfiguredSession))
        {
            // A configured session is looked up only among bindable instances; when none carries
            // it, the choice falls through without a refusal to the process's own session and the
            // ranking.
            var configured = bindable.FirstOrDefault(i => i.ChannelSession == inputs.ConfiguredSession);
            if (configured is not null)
            {
                choice.Instance = configured;
                choice.Selector = new InstanceSelectorSpec("session", inputs.ConfiguredSession);
                choice.Source = "sessionName";
                choice.Explicit = true;
                choice.Reason = "the configured sessionName equals its channel session";
                return choice;
            }
        }

        // The session this process runs in; taken when it names a bindable
        // instance other than the newest one.
        if (!string.IsNullOrEmpty(inputs.NaturalSession))
        {
            var self = bindable.FirstOrDefault(i => i.ChannelSession == inputs.NaturalSession);
            // When the own session is already the newest, this branch is skipped and the default
            // below picks the same instance, but with Explicit left false and a ranking reason.
            if (self is not null && !ReferenceEquals(self, newest))
            {
                choice.Instance = self;
                choice.Selector = new InstanceSelectorSpec("session", inputs.NaturalSession);
                choice.Source = "SESSIONNAME";
                choice.Explicit = true;
                choice.Reason = "this process's SESSIONNAME equals its channel session";
                return choice;
            }
        }

        choice.Instance = newest;
        // Example: two Tekla processes run and the only channel's host could not be read. Rank
        // puts that unread channel first, newest is not Live and liveCount is 2, so nothing is
        // bound and the caller must choose. With one process the unread channel is taken.
        if (newest is { Live: false } && liveCount >= 2)
        {
            choice.NeedsChoice = true;
            choice.Reason = $"{liveCount.ToString(CultureInfo.InvariantCulture)} Tekla Structures processes run and no channel could be matched to one of them; none is chosen silently";
            choice.Refusal = NeedsChoiceRefusal(instances);
            return choice;
        }

        // The reason follows the ranking's buckets: no candidate; a live one (the sole instance,
        // the sole bindable one among more processes, or the first by ranking); or a non-live one
        // that is either stale or has an unread host.
        choice.Reason = newest is null
            ? "no Tekla Structures 2026 channel is published in this session"
            : newest.Live
                ? instances.Count(i => i.Bindable) == 1 && liveCount <= 1 ? "the only Tekla Structures 2026 instance in this session"
                : bindable.Count == 1 ? $"the only one of {liveCount.ToString(CultureInfo.InvariantCulture)} Tekla Structures 2026 processes with a channel a server can bind to"
                : $"the first of {bindable.Count.ToString(CultureInfo.InvariantCulture)} by the ranking ({(newest.PidSuffixed ? "pid-suffixed" : "plain")} channel name, version {newest.ChannelVersion}, started first)"
            : newest.Stale ? "a stale channel (its Tekla has closed); no live instance runs" : "its channel's host could not be read";
        // With two or more processes, a live pick whose host is unknown gets a note saying how it
        // was matched to its process.
        if (newest is { Live: true, HostUnknown: true } && liveCount >= 2)
        {
            choice.Reason += "; its channel's host could not be read (matched to the process by " + (newest.HostMatchedBy == "pid in session name" ? "the pid in its name" : "elimination") + ")";
        }

        return choice;
    }

    /// <summary>Whether the bound instance has closed, and whether the server rebinds to another one or refuses.</summary>
    public static ClosedVerdict EvaluateClosed(int? boundPid, DateTime? boundStartUtc, string? boundModel,
        InstanceSelectorSpec selector, IReadOnlyList<TeklaInstance> instances, bool hasRelay)
    {
        // A fresh verdict stands for "not closed": Closed stays false and no Action is set.
        var verdict = new ClosedVerdict();
        // Nothing was bound when boundPid is null. Otherwise the binding still holds only if a
        // Live instance has the same pid and, per SameStart, the same start time, so a pid reused
        // by a later process counts as closed.
        if (boundPid is null || instances.Any(i => i.Pid == boundPid && i.Live && SameStart(i.ProcessStartUtc, boundStartUtc)))
        {
            return verdict;
        }

        verdict.Closed = true;
        var closed = "The Tekla Structures instance this server was bound to (pid " + boundPid.Value.ToString(CultureInfo.InvariantCulture)
                     + (string.IsNullOrEmpty(boundModel) ? string.Empty : ", model " + boundModel) + ") has closed.";
        var bindable = instances.Where(i => i.Bindable).ToList();
        TeklaInstance? target = null;
        string? problem = null;
        // Selectors that name a model follow the model through Resolve, and a pid selector never
        // switches. Every other kind takes the single bindable candidate it matches, with auto
        // matching them all.
        if (selector.NamesModel)
        {
            var resolution = Resolve(selector, instances);
            target = resolution.Instance;
            problem = resolution.Problem;
        }
        else if (selector.Kind == "pid")
        {
            problem = "It was chosen by pid (" + selector.Text + "), so the server does not switch to another instance by itself." + Running(instances);
        }
        else
        {
            // Example: with an auto selector and one bindable instance left, that instance is the
            // target; with two, the result is a problem listing the running instances; with none,
            // a hint to start Tekla Structures.
            var candidates = selector.IsAuto ? bindable : bindable.Where(selector.Matches).ToList();
            if (candidates.Count == 1)
            {
                target = candidates[0];
            }
            else
            {
                problem = candidates.Count == 0
                    ? "No other Tekla Structures 2026 instance runs" + (selector.IsAuto ? string.Empty : " that " + selector.Text + " names") + ": start Tekla Structures and open a model, then call again."
                    : candidates.Count.ToString(CultureInfo.InvariantCulture) + " other instances run, so the server does not choose one by itself." + Running(instances);
            }
        }

        if (target is not null)
        {
            verdict.Target = target;
            // Only with the restart relay can the server switch; without it, a found target still
            // ends in a refusal that names it.
            if (hasRelay)
            {
                verdict.Action = "rebind";
                verdict.Message = closed + " The server restarts now bound to " + target.Describe() + "; call again in a few seconds.";
            }
            else
            {
                verdict.Action = "refuse";
                verdict.Message = closed + " " + target.Describe() + " runs, but this server runs without the restart relay and cannot switch: restart the MCP client.";
            }

            return verdict;
        }

        verdict.Action = "refuse";
        // The choose-one hint is added only when some instance is bindable.
        verdict.Message = closed + " " + problem + (bindable.Count > 0 ? " Call obdedor_bind_instance to choose one." : string.Empty);
        return verdict;
    }

    /// <summary>Whether two start times are the same process start (within two seconds); an unknown start matches.</summary>
    public static bool SameStart(DateTime? first, DateTime? second) =>
        first is null || second is null
        || Math.Abs((first.Value.ToUniversalTime() - second.Value.ToUniversalTime()).TotalSeconds) < 2;
}
