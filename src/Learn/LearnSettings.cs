using System;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// The learn tools' switch and resource limits. The user turns the tools on by editing
    /// config.json and restarting the server.
    /// </summary>
    public sealed record LearnSettings(bool Enabled, int MaxParts, int TimeBudgetSeconds, string ConfigFilePath)
    {
        /// <summary>The environment knob: <c>TEKLA_MCP_LEARN=false</c> turns the learn tools off.</summary>
        public const string EnabledVariable = "TEKLA_MCP_LEARN";

        /// <summary>Never learn from more parts than this in one call, whatever a limit is set to.</summary>
        public const int HardMaxParts = 5000000;

        /// <summary>Never scan for more seconds than this in one call, whatever a budget is set to.</summary>
        public const int HardMaxTimeBudgetSeconds = 1800;

        /// <summary>The default connection cap per grouping key.</summary>
        public const int DefaultJointsPerGroup = 40;

        /// <summary>The default cap on the connections a whole scan keeps.</summary>
        public const int DefaultJointsMax = 30000;

        /// <summary>The ceiling a config file may raise the per-group cap to.</summary>
        public const int HardMaxJointsPerGroup = 500;

        /// <summary>The ceiling a config file may raise the scan-wide stop to.</summary>
        public const int HardMaxJoints = 500000;

        /// <summary>Settings from the config values: a limit of 0 or less takes its default (50,000 parts, 120 s), a larger one is clamped at its ceiling.</summary>
        public static LearnSettings From(bool enabled, int maxParts, int timeBudgetSeconds, string configFilePath) =>
            new(enabled, maxParts <= 0 ? 50000 : Math.Min(maxParts, HardMaxParts),
                timeBudgetSeconds <= 0 ? 120 : Math.Min(timeBudgetSeconds, HardMaxTimeBudgetSeconds), configFilePath);

        /// <summary>
        /// These default even when the record is built through From. WithJoints is the only clamped
        /// way to change them.
        /// </summary>
        public int JointsPerGroup {get; init;} = DefaultJointsPerGroup;
        public int JointsMax {get; init;} = DefaultJointsMax;

        /// <summary>
        /// A value of 0 or less falls back to the default, and a larger one is capped at its
        /// ceiling. For example, (0, 900000) becomes 40 per group and 500,000 in total.
        /// </summary>
        public LearnSettings WithJoints(int perGroup, int max) => this with
        {
            JointsPerGroup = perGroup <= 0 ? DefaultJointsPerGroup : Math.Min(perGroup, HardMaxJointsPerGroup),
            JointsMax = max <= 0 ? DefaultJointsMax : Math.Min(max, HardMaxJoints)
        };

        /// <summary>
        /// The Tekla Analysis releases a scan asks for, by their Tekla key; null when none is set.
        /// </summary>
        public string AnalysisReleases {get; init;}

        /// <summary>What a call returns while the learn tools are off.</summary>
        public string DisabledMessage =>
            "The design learn tools are turned off (learn.enabled is false in " + ConfigFilePath +
            ", or TEKLA_MCP_LEARN=false). The user can turn them on in config.json " +
            "(\"learn\": {\"enabled\": true}) and restart the server.";
    }
}
