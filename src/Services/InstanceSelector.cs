/*
 * Parses the teklaInstance and teklaInstanceWhenSeveral settings, and turns the discovered Tekla
 * instances into a ranked list, a resolved target or the text of a problem. ReadSettings reads
 * each setting from the environment first and the config second, through Parse and
 * ParseWhenSeveral, and collects problems instead of failing. Rank orders the candidates. Resolve,
 * NeedsChoiceRefusal and WhyNotBindable build on Rank and on Running to produce the messages that
 * Choose and EvaluateClosed embed, and ChooseInputs carries everything Choose reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// The teklaInstance setting and the bind choice.
/// </summary>
public static partial class InstanceSelector
{
    /// <summary>
    /// These are the environment variables ReadSettings consults before config.json, for the
    /// selector and for the when-several policy.
    /// </summary>
    public const string EnvironmentVariable = "TEKLA_MCP_TEKLA_INSTANCE";
    public const string WhenSeveralVariable = "TEKLA_MCP_TEKLA_INSTANCE_WHEN_SEVERAL";
    /// <summary>
    /// Ask, First and RefuseWrites are the when-several values; ReadSettings falls back to Ask when
    /// neither source gives a valid one.
    /// </summary>
    public const string Ask = "ask";
    public const string First = "first";
    public const string RefuseWrites = "refuseWrites";
    /// <summary>
    /// WhyNotBindable reports a process younger than this many seconds, with no model path, as
    /// still starting.
    /// </summary>
    public const int StartingSeconds = 90;
    /// <summary>
    /// ParseWhenSeveral returns the entry from this list, so input in any casing comes back in this
    /// spelling.
    /// </summary>
    public static readonly IReadOnlyList<string> WhenSeveralValues = ["ask", "first", "refuseWrites"];

    /// <summary>
    /// Returns null with no problem for blank text, null with a problem for invalid text, and
    /// otherwise a selector whose kind is lower-cased.
    /// </summary>
    public static InstanceSelectorSpec? Parse(string? text, out string? problem)
    {
        problem = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var cleaned = text.Trim();
        if (cleaned.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            return InstanceSelectorSpec.AutoSpec;
        }

        var colon = cleaned.IndexOf(':');
        // Kind is the text before the first colon, and value is everything after it, trimmed and
        // stripped of surrounding quotes. Example: ' Model: "Bridge A" ' gives kind model and
        // value Bridge A, while a bare 'model' gives an empty value.
        var kind = colon < 0 ? cleaned.ToLowerInvariant() : cleaned.Substring(0, colon).Trim().ToLowerInvariant();
        var value = colon < 0 ? string.Empty : cleaned.Substring(colon + 1).Trim().Trim('"');
        switch (kind)
        {
            // These kinds need only a non-empty value, which is checked after the switch.
            case "model" or "path" or "session":
                break;
            case "pid":
                // Only positive integers in invariant culture pass; 'pid:0' or a bare 'pid' is
                // refused here with the pid hint, before the generic empty-value check is reached.
                if (!int.TryParse(value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var pid) || pid <= 0)
                {
                    problem = $"teklaInstance '{cleaned}': pid: needs a process id (pid:4711).";
                    return null;
                }

                break;
            case "version":
                // Version text is accepted only when TeklaVersionBinding.Parse returns a value.
                if (TeklaVersionBinding.Parse(value) is null)
                {
                    problem = $"teklaInstance '{cleaned}': version: needs a version (version:2026.0.64612).";
                    return null;
                }

                break;
            default:
                problem = $"teklaInstance '{cleaned}' is not auto, model:<name>, path:<model folder>, pid:<n>, version:<a.b.c> or session:<channel session>.";
                return null;
        }

        // Example: 'session:' passes the switch with an empty value and is refused here.
        if (value.Length == 0)
        {
            problem = $"teklaInstance '{cleaned}': {kind}: needs a value.";
            return null;
        }

        return new InstanceSelectorSpec(kind, value);
    }

    public static string? ParseWhenSeveral(string? text, out string? problem)
    {
        problem = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Matching ignores case and surrounding spaces; unknown text gives null plus a problem,
        // and blank text gives null alone.
        var value = WhenSeveralValues.FirstOrDefault(
            candidate => candidate.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (value is null)
        {
            problem = $"teklaInstanceWhenSeveral '{text.Trim()}' is not ask, first or refuseWrites.";
        }

        return value;
    }

    public static Settings ReadSettings(string? environmentSelector, string? configSelector,
        string? environmentWhenSeveral, string? configWhenSeveral)
    {
        var problems = new List<string>();
        InstanceSelectorSpec? selector = null;
        var source = "auto";
        // The environment variable is tried before config.json, and the first one that parses
        // wins; an invalid environment value is recorded as a problem and the config value is then
        // tried. Example: environment 'pid:abc' and config 'model:A' give the model selector,
        // source 'teklaInstance in config.json' and one problem.
        foreach (var (text, origin) in new[] { (environmentSelector, EnvironmentVariable), (configSelector, "teklaInstance in config.json") })
        {
            var parsed = Parse(text, out var problem);
            if (problem is not null)
            {
                problems.Add($"{problem} ({origin}; ignored)");
            }

            if (parsed is not null)
            {
                selector = parsed;
                source = origin;
                break;
            }
        }

        string? when = null;
        // The loop reassigns when on each pass and stops at the first valid value, so a later
        // source cannot override an earlier valid one.
        foreach (var (text, origin) in new[] { (environmentWhenSeveral, WhenSeveralVariable), (configWhenSeveral, "teklaInstanceWhenSeveral in config.json") })
        {
            when = ParseWhenSeveral(text, out var problem);
            if (problem is not null)
            {
                problems.Add($"{problem} ({origin}; ignored)");
            }

            if (when is not null)
            {
                break;
            }
        }

        // A null selector keeps the source 'auto', and the policy defaults to Ask.
        return new Settings(selector, source, when ?? Ask, problems);
    }

    public sealed record Settings(InstanceSelectorSpec? Selector, string SelectorSource, string WhenSeveral, IReadOnlyList<string> Problems);

    /// <summary>Supported instances with a channel: live ones first, then unread ones, then stale ones; plain channel names before pid-suffixed live ones, then the newest version, the process that started first and the lowest pid.</summary>
    public static List<TeklaInstance> Rank(IEnumerable<TeklaInstance> instances) =>
        instances.Where(i => i.ChannelSession is not null && i.Supported)
            .OrderBy(i => i.Live ? 0 : i.Stale ? 2 : 1)
            .ThenBy(i => i.Live && i.PidSuffixed)
            .ThenByDescending(i => i.ChannelVersion, Comparer<string>.Create(TeklaVersionBinding.Compare))
            .ThenBy(i => i.ProcessStartUtc ?? DateTime.MaxValue)
            .ThenBy(i => i.Pid ?? int.MaxValue)
            .ToList();

    /// <summary>The number of distinct process ids among the instances.</summary>
    public static int RunningCount(IReadOnlyList<TeklaInstance> instances) =>
        instances.Where(i => i.Pid is not null).Select(i => i.Pid!.Value).Distinct().Count();

    /// <summary>Whether two or more processes run or two or more instances can be bound.</summary>
    public static bool Several(IReadOnlyList<TeklaInstance> instances) =>
        RunningCount(instances) >= 2 || instances.Count(i => i.Bindable) >= 2;

    /// <summary>The refusal text when several 2026 processes run and no channel could be matched to any of them.</summary>
    public static string NeedsChoiceRefusal(IReadOnlyList<TeklaInstance> instances)
    {
        // Every instance with a model path is listed, whatever its binding state.
        var models = instances.Where(i => i.ModelPath is not null).ToList();
        // These are supported, non-stale channels that no process was matched to; the text names
        // them as channels whose host could not be read.
        var sessions = instances.Where(i => i.Pid is null && !i.Stale && i.Supported && i.ChannelSession is not null)
            .Select(i => i.ChannelSession!)
            .ToList();
        // Bindable candidates in rank order: when there are any, the text offers their pids, and
        // otherwise it offers session selectors for the unmatched channels.
        var candidates = Rank(instances).Where(i => i.Bindable).ToList();
        return $"{RunningCount(instances).ToString(System.Globalization.CultureInfo.InvariantCulture)} Tekla Structures 2026 processes run ({string.Join("; ", models.Select(i => i.Describe()))}" +
            $"){(sessions.Count == 0 ? string.Empty : $" and the host of channel session {string.Join(", ", sessions)} could not be read")}, so this server cannot tell which instance a channel reaches and did not choose one by itself. Every Tekla call is refused until one is chosen; nothing was read or changed. " +
            (candidates.Count > 0
                ? $"Call obdedor_bind_instance(pid={string.Join(" or ", candidates.Select(i => i.Pid!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)))})"
                : $"Set teklaInstance to session:<channel session>{(sessions.Count == 0 ? string.Empty : $" ({string.Join(" or ", sessions.Select(s => "session:" + s))})")} in config.json (or TEKLA_MCP_TEKLA_INSTANCE) and restart the MCP server") +
            ", or close the Tekla Structures you do not work in.";
    }

    /// <summary>Why an instance cannot be bound, as a short reason and an explanation; null when it can.</summary>
    public static (string Reason, string Explanation)? WhyNotBindable(TeklaInstance instance, IReadOnlyList<TeklaInstance> instances, DateTime nowUtc)
    {
        // The checks run in a fixed order and the first reason that fits wins: stale, unsupported,
        // no matched process, still starting, then no channel matched.
        if (instance.Bindable)
        {
            return null;
        }

        if (instance.Stale)
        {
            return ("closed (stale channel)", "its Tekla Structures has closed (a stale channel)");
        }

        if (!instance.Supported)
        {
            return ("not supported", "it is not Tekla Structures 2026, which this server binds to");
        }

        if (instance.Pid is null)
        {
            return ("channel host unread, no process matched",
                $"its channel's host process could not be read{(instance.HostReadFailure is null ? string.Empty : " (" + instance.HostReadFailure + ")")} and no running Tekla Structures could be matched to it");
        }

        // Example: with StartingSeconds at 90, a process started 30 s ago with no model path is
        // reported as starting; at 120 s, or with a model open, it falls through to the no-channel
        // reason.
        if (instance.ProcessStartUtc is { } started && (nowUtc - started).TotalSeconds < StartingSeconds && instance.ModelPath is null)
        {
            return ("starting (no channel yet)", $"it has published no remoting channel yet (it started {((int)(nowUtc - started).TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture)} s ago; call again in a moment)");
        }

        // The unread, unmatched channels decide which hint follows: a session selector when some
        // exist, and otherwise a note that no channel of its version was seen.
        var unmatched = instances.Where(i => i.Pid is null && !i.Stale && i.ChannelSession is not null).Select(i => i.ChannelSession!).ToList()!;
        return ("no channel matched", $"no remoting channel could be matched to it{(unmatched.Count > 0 ? " (channels whose host could not be read and that no process was matched to: " + string.Join(", ", unmatched) + "; set teklaInstance to session:<name> in config.json, or TEKLA_MCP_TEKLA_INSTANCE, and restart the MCP server to choose one)" : " (no channel of its version is published: it may have no model open; MibeTia.exe --probe-instances lists what was seen)")}");
    }

    public static InstanceResolution Resolve(InstanceSelectorSpec selector, IReadOnlyList<TeklaInstance> instances)
    {
        // named holds every instance the selector matches; only the bindable ones can be returned,
        // except by the session fallback below.
        var named = instances.Where(selector.Matches).ToList();
        var namedBindable = named.Where(i => i.Bindable).ToList();
        // Auto ignores matching and takes the top-ranked bindable instance.
        if (selector.IsAuto)
        {
            var all = Rank(instances).FirstOrDefault(i => i.Bindable);
            return new InstanceResolution(all, namedBindable, all is null
                ? "No Tekla Structures 2026 instance runs in this session." + Running(instances)
                : null);
        }

        // A session selector may name a channel whose host could not be read;
        // exactly one such channel is taken.
        if (namedBindable.Count == 0 && selector.Kind == "session")
        {
            // Example: session:X names one supported, non-stale channel with no pid and has no
            // bindable match, so that channel is returned even though it is not bindable.
            var residual = named.Where(i => i.Supported && !i.Stale && i.Pid is null && i.ChannelSession is not null).ToList();
            if (residual is { Count: 1 })
            {
                return new InstanceResolution(residual[0], residual, null);
            }
        }
        if (namedBindable.Count > 1)
        {
            if (selector.Kind == "version")
            {
                // Several instances of one version: the first by the ranking is taken.
                return new InstanceResolution(Rank(namedBindable)[0], namedBindable, null);
            }

            // For kinds other than version, several matches are ambiguous and return no instance;
            // the text asks for pid:<n>, and for model selectors also path:<model folder>.
            return new InstanceResolution(null, namedBindable,
                $"{What(selector)} is open in {namedBindable.Count} Tekla Structures instances (" +
                string.Join("; ", namedBindable.Select(i => i.Describe() + (i.ModelPath is null ? string.Empty : " at " + i.ModelPath))) +
                $"); name one by pid:<n>{(selector.Kind == "model" ? " or path:<model folder>" : string.Empty)}.");
        }

        if (namedBindable.Count == 1)
        {
            return new InstanceResolution(namedBindable[0], namedBindable, null);
        }

        // Something matched but nothing is bindable, so the explanation comes from WhyNotBindable
        // on the first match, with the current time deciding whether it still counts as starting.
        if (named.Count > 0)
        {
            var why = WhyNotBindable(named[0], instances, DateTime.UtcNow)?.Explanation ?? "it cannot be bound";
            return new InstanceResolution(null, [], What(selector) + $" names {named[0].Describe()}, but {why}." + Running(instances));
        }

        // Nothing matched at all; the message depends on the kind, and model and path share the
        // 'is not open' wording.
        var problem = selector.Kind switch
        {
            "pid" => $"Tekla Structures process {selector.Value} is not running.",
            "version" => $"No Tekla Structures {selector.Value} instance runs.",
            "session" => $"No Tekla Structures instance publishes channel session {selector.Value}.",
            _ => $"{What(selector)} is not open in any Tekla Structures instance.",
        };
        return new InstanceResolution(null, [], problem + Running(instances));
    }

    /// <summary>
    /// Gives a label that starts a sentence for a selector; unknown kinds fall back to the
    /// selector's Text.
    /// </summary>
    private static string What(InstanceSelectorSpec selector) =>
        selector.Kind switch
        {
            "model" => "Model " + selector.Value,
            "path" => "The model at " + selector.Value,
            "pid" => "Process " + selector.Value,
            "version" => "Tekla Structures " + selector.Value,
            "session" => "Channel session " + selector.Value,
            _ => selector.Text,
        };

    /// <summary>
    /// The text starts with a space because callers append it directly to a sentence.
    /// </summary>
    public static string Running(IReadOnlyList<TeklaInstance> instances)
    {
        var live = instances.Where(i => i.Live).ToList();
        return live.Count == 0 ? " No Tekla Structures instance runs in this session."
            : " Running: " + string.Join("; ", live.Select(i => i.Describe())) + ".";
    }

    /// <summary>
    /// Choose reads these in priority order: RelayBinding, then a non-auto Selector, then
    /// ConfiguredSession, then NaturalSession.
    /// </summary>
    public sealed class ChooseInputs
    {
        /// <summary>
        /// With this default empty list and no other inputs, Choose returns no instance and the
        /// reason that no channel is published.
        /// </summary>
        public IReadOnlyList<TeklaInstance> Instances { get; set; } = Array.Empty<TeklaInstance>();
        /// <summary>
        /// Copied into the choice and its refusal only when Selector is used.
        /// </summary>
        public string SelectorSource { get; set; } = "auto";
        public InstanceSelectorSpec? Selector { get; set; }
        public InstanceBindingRequest? RelayBinding { get; set; }
        public string? ConfiguredSession { get; set; }
        /// <summary>
        /// Compared with each bindable instance's ChannelSession; Choose labels a match as
        /// SESSIONNAME and skips it when it is already the newest.
        /// </summary>
        public string? NaturalSession { get; set; }
    }
}
