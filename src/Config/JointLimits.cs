using System;
using System.Globalization;

namespace TeklaMcpServer.Config
{
    public static class JointLimits
    {
        public const int MaxApplyJoints = 50000;

        /// <summary>The wall-clock allowance for one obdedor_apply_connection call: a per-call deadline, never a limit on the
        /// number of joints a run may build.</summary>
        public const int DefaultApplySecondsPerCall = 45;

        /// <summary>The hard ceiling for the per-call allowance: one hour.</summary>
        public const int HardMaxApplySecondsPerCall = 3600;

        /// <summary>How long an apply run's search result is kept.</summary>
        public const int DefaultApplySearchCacheMinutes = 30;
        public const int HardMaxApplySearchCacheMinutes = 240;

        public const int DefaultFindMaxMembers = 100000;
        public const int HardMaxFindMembers = 2000000;
        public const int DefaultFindListedJoints = 100;
        /// <summary>The hard ceiling for the listed joints.</summary>
        public const int HardMaxFindListedJoints = 5000;
        /// <summary>Half of the listed sample, and always at least one.</summary>
        public static int FindListedOtherRows => Math.Max(1, FindListedJoints / 2);
        /// <summary>The highest limit a caller may ask find_joints for: the listing sample size, never below FindLimitFloor.</summary>
        public static int FindMaxLimit => Math.Max(FindListedJoints, FindLimitFloor);
        /// <summary>The floor under the find_joints caller limit (FindMaxLimit).</summary>
        public const int FindLimitFloor = 300;
        /// <summary>The wall-clock allowance for measuring the members and finding which ends meet.</summary>
        public const int DefaultFindMeasureSeconds = 40;

        /// <summary>The wall-clock allowance for the detail components' measuring and matching.</summary>
        public const int DefaultFindComponentSeconds = 15;

        /// <summary>The wall-clock allowance for the through members found from the measured members.</summary>
        public const int DefaultFindThroughSeconds = 30;

        public const int DefaultApplyLinkSeconds = 30;
        /// <summary>The most the second-based allowances accept.</summary>
        public const int HardMaxSeconds = 600;
        public const int DefaultSuggestMaxJoints = 200;
        public const int HardMaxSuggestJoints = 2000;
        public const int DefaultSuggestSeconds = 30;
        public const int DefaultLearnMaxMeasuredMembers = 100000;
        public const int HardMaxLearnMeasuredMembers = 1000000;
        public const int DefaultLearnMaxDetailParts = 400000;
        public const int HardMaxLearnDetailParts = 4000000;

        /// <summary>The retired per-call building ceiling's environment variable: only whether it is set is read.</summary>
        public const string RetiredApplyMaxJointsVariable = "TEKLA_MCP_APPLY_MAX_JOINTS";
        public const string ApplySecondsPerCallVariable = "TEKLA_MCP_APPLY_SECONDS_PER_CALL";
        public const string ApplySearchCacheMinutesVariable = "TEKLA_MCP_APPLY_SEARCH_CACHE_MINUTES";
        public const string ApplyLinkSecondsVariable = "TEKLA_MCP_APPLY_LINK_SECONDS";
        public const string FindMaxMembersVariable = "TEKLA_MCP_FIND_MAX_MEMBERS";
        public const string FindListedJointsVariable = "TEKLA_MCP_FIND_LISTED_JOINTS";
        public const string FindMeasureSecondsVariable = "TEKLA_MCP_FIND_MEASURE_SECONDS";
        public const string FindComponentSecondsVariable = "TEKLA_MCP_FIND_COMPONENT_SECONDS";
        public const string FindThroughSecondsVariable = "TEKLA_MCP_FIND_THROUGH_SECONDS";
        public const string SuggestMaxJointsVariable = "TEKLA_MCP_SUGGEST_MAX_JOINTS";
        public const string SuggestSecondsVariable = "TEKLA_MCP_SUGGEST_SECONDS";
        public const string LearnJointsPerGroupVariable = "TEKLA_MCP_LEARN_JOINTS_PER_GROUP";
        public const string LearnJointsMaxVariable = "TEKLA_MCP_LEARN_JOINTS_MAX";
        public const string LearnMaxMeasuredMembersVariable = "TEKLA_MCP_LEARN_MAX_MEASURED_MEMBERS";
        public const string LearnMaxDetailPartsVariable = "TEKLA_MCP_LEARN_MAX_DETAIL_PARTS";

        public static int ApplySecondsPerCall { get; private set; } = DefaultApplySecondsPerCall;
        public static int ApplySearchCacheMinutes { get; private set; } = DefaultApplySearchCacheMinutes;
        public static int ApplyLinkSeconds { get; private set; } = DefaultApplyLinkSeconds;
        public static int FindMaxMembers { get; private set; } = DefaultFindMaxMembers;
        public static int FindListedJoints { get; private set; } = DefaultFindListedJoints;
        public static int FindMeasureSeconds { get; private set; } = DefaultFindMeasureSeconds;
        public static int FindComponentSeconds { get; private set; } = DefaultFindComponentSeconds;
        public static int FindThroughSeconds { get; private set; } = DefaultFindThroughSeconds;
        public static int SuggestMaxJoints { get; private set; } = DefaultSuggestMaxJoints;
        public static int SuggestSeconds { get; private set; } = DefaultSuggestSeconds;
        public static int LearnMaxMeasuredMembers { get; private set; } = DefaultLearnMaxMeasuredMembers;
        public static int LearnMaxDetailParts { get; private set; } = DefaultLearnMaxDetailParts;

        /// <summary>True when something set the retired per-call ceiling (a config.json key, or the legacy environment variable).</summary>
        public static bool RetiredApplyMaxJointsSet { get; private set; }

        public static void Configure(TeklaMcpServerConfig config)
        {
            Configure(config, EnvVars.Get);
        }

        public static void Configure(TeklaMcpServerConfig config, Func<string, string> environment)
        {
            // A missing section counts as an empty one, so its fields fall back to their defaults.
            var connections = config.Connections ?? new TeklaMcpServerConfig.ConnectionsConfig();
            var learn = config.Learn ?? new TeklaMcpServerConfig.LearnConfig();
            ApplySecondsPerCall = Resolve(environment(ApplySecondsPerCallVariable), connections.ApplySecondsPerCall, DefaultApplySecondsPerCall, HardMaxApplySecondsPerCall);
            ApplySearchCacheMinutes = ResolveMinutes(environment(ApplySearchCacheMinutesVariable), connections.ApplySearchCacheMinutes, DefaultApplySearchCacheMinutes, HardMaxApplySearchCacheMinutes);
            // Only whether the retired setting is present is recorded; its value is never used as
            // a limit.
            RetiredApplyMaxJointsSet = connections.ApplyMaxJoints.HasValue || !string.IsNullOrWhiteSpace(environment(RetiredApplyMaxJointsVariable));
            ApplyLinkSeconds = Resolve(environment(ApplyLinkSecondsVariable), connections.ApplyLinkSeconds, DefaultApplyLinkSeconds, HardMaxSeconds);
            FindMaxMembers = Resolve(environment(FindMaxMembersVariable), connections.FindMaxMembers, DefaultFindMaxMembers, HardMaxFindMembers);
            FindListedJoints = Resolve(environment(FindListedJointsVariable), connections.FindListedJoints, DefaultFindListedJoints, HardMaxFindListedJoints);
            FindMeasureSeconds = Resolve(environment(FindMeasureSecondsVariable), connections.FindMeasureSeconds, DefaultFindMeasureSeconds, HardMaxSeconds);
            FindComponentSeconds = Resolve(environment(FindComponentSecondsVariable), connections.FindComponentSeconds, DefaultFindComponentSeconds, HardMaxSeconds);
            FindThroughSeconds = Resolve(environment(FindThroughSecondsVariable), connections.FindThroughSeconds, DefaultFindThroughSeconds, HardMaxSeconds);
            SuggestMaxJoints = Resolve(environment(SuggestMaxJointsVariable), connections.SuggestMaxJoints, DefaultSuggestMaxJoints, HardMaxSuggestJoints);
            SuggestSeconds = Resolve(environment(SuggestSecondsVariable), connections.SuggestSeconds, DefaultSuggestSeconds, HardMaxSeconds);
            LearnMaxMeasuredMembers = Resolve(environment(LearnMaxMeasuredMembersVariable), learn.MaxMeasuredMembers, DefaultLearnMaxMeasuredMembers, HardMaxLearnMeasuredMembers);
            LearnMaxDetailParts = Resolve(environment(LearnMaxDetailPartsVariable), learn.MaxDetailParts, DefaultLearnMaxDetailParts, HardMaxLearnDetailParts);
        }

        /// <summary>A one-line note for the retired limit set through config.json or the legacy environment variable, or null
        /// when nothing retired is set.</summary>
        public static string RetiredSettingWarning()
        {
            if (!RetiredApplyMaxJointsSet) return null;
            return "connections.applyMaxJoints (" + RetiredApplyMaxJointsVariable + ") is no longer used: "
                + "obdedor_apply_connection builds every matching joint, in calls of at most connections.applySecondsPerCall seconds (" + ApplySecondsPerCall.ToString(CultureInfo.InvariantCulture) + " now), "
                + "each saying how many are left. Remove it from config.json.";
        }

        public static void Reset()
        {
            // A fresh config and an environment that returns null for every name restore every
            // default.
            Configure(new TeklaMcpServerConfig(), _ => null);
        }

        /// <summary>The learn allowances: the environment variables take precedence over config.json.</summary>
        public static (int PerGroup, int Total) LearnJoints(TeklaMcpServerConfig config, Func<string, string> environment)
        {
            // Here a parsable environment value is taken as it is, with no positive check, no
            // default and no clamp.
            var secondsPerGroup = FromEnvironment(environment(LearnJointsPerGroupVariable));
            var seconds = secondsPerGroup ?? config.Learn.JointsPerGroup;
            var seconds2 = FromEnvironment(environment(LearnJointsMaxVariable));
            var seconds3 = seconds2 ?? config.Learn.JointsMax;
            return (seconds, seconds3);
        }

        public static (int PerGroup, int Total) LearnJoints(TeklaMcpServerConfig config)
        {
            return LearnJoints(config, EnvVars.Get);
        }

        // Positive values only; anything else falls back to the default.
        public static int Resolve(string environment, int configured, int defaultValue, int hardMax)
        {
            // A parsable environment value always wins over config.json, even when it is zero or
            // negative, and it then resolves to the default rather than to the configured value.
            var seconds = FromEnvironment(environment) ?? configured;
            // The result is clamped to hardMax; zero, negatives and unparsable text that leaves a
            // non-positive configured value fall to the default. For example "7200" against a hard
            // max of 3600 gives 3600.
            if (seconds > 0) return Math.Min(seconds, hardMax);
            return defaultValue;
        }

        /// <summary>Like Resolve, but zero is a real setting here (no caching); a negative or unusable environment value falls
        /// back to the configured one, and a negative configured value to the default.</summary>
        public static int ResolveMinutes(string environment, int configured, int defaultValue, int hardMax)
        {
            var fromEnvironment = FromEnvironment(environment);
            // A lifted comparison with null is false, so a missing or unparsable environment value
            // falls through to the configured one.
            var minutes = fromEnvironment >= 0 ? fromEnvironment.Value : configured;
            // Zero is kept as zero; for example an environment value "-5" with 20 configured gives
            // 20, and with -1 configured gives the default of 30.
            return minutes >= 0 ? Math.Min(minutes, hardMax) : defaultValue;
        }

        private static int? FromEnvironment(string text)
        {
            // Leading and trailing whitespace is ignored and parsing is culture-invariant, so " 60
            // " reads as 60; a null text gives null.
            return int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                ? number
                : (int?)null;
        }
    }
}
