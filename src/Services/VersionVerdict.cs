/*
 * Kind holds one of six string constants and starts as Unknown; the other properties carry the
 * running instance, the probe details, the bound instance and the evidence text behind that kind.
 */
namespace TeklaMcpServer.Services
{
    public sealed class VersionVerdict
    {
        /// <summary>
        /// Kind values are compared as plain strings, so any other string leaves both IsMismatch
        /// and StopsCalls false.
        /// </summary>
        public const string Match           = "match";
        public const string Mismatch        = "mismatch";
        public const string NotRunning      = "not-running";
        public const string OtherSessionOnly= "other-session";
        public const string Unknown         = "unknown";
        public const string InstanceClosed = "instance-closed";

        public string Kind { get; set; } = Unknown;
        public RunningTekla? Running { get; set; }
        public string RunningVersion { get; set; }
        public bool RestartWouldHelp { get; set; }

        // Which probe produced RunningVersion and how.
        public string SettingSource { get; set; }
        public string SettingPath { get; set; }
        public string SettingVersion { get; set; }

        // Which instance the MCP is bound to.
        public BoundTekla Bound { get; set; } = new(null, null, null, null, null);

        // The full reasoning, in order.
        public string Evidence { get; set; } = string.Empty;
        public string Lead { get; set; }

        public bool IsMismatch => Kind == Mismatch;
        /// <summary>
        /// Only mismatch and instance-closed stop calls; not-running, other-session and unknown let
        /// them through.
        /// </summary>
        public bool StopsCalls => Kind is Mismatch or InstanceClosed;
    }
}
