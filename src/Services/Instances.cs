using System;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The binding a session was given: auto, or one of model:, path:, pid:, version:,
    /// session:.
    /// </summary>
    public sealed record InstanceSelectorSpec(string Kind, string Value)
    {
        public const string Auto = "auto";
        public const string Model = "model";
        public const string Path = "path";
        public const string Pid = "pid";
        public const string Version = "version";
        public const string Session = "session";

        /// <summary>
        /// Value is null for auto; Matches and Text handle that without reading it.
        /// </summary>
        public static readonly InstanceSelectorSpec AutoSpec = new(Auto, null!);

        public bool IsAuto => Kind == Auto;

        public bool NamesModel => Kind is Model or Path;

        public string Text => IsAuto ? Auto : Kind + ":" + Value;

        /// <summary>
        /// Pids match as whole numbers. A model matches the verified or the resolved model
        /// name, or the last folder of the model path, compared equal across letter case; a
        /// path matches either folder; a version matches as a leading part of the channel or
        /// executable version.
        /// </summary>
        public bool Matches(TeklaInstance instance)
        {
            var value = Value ?? string.Empty;
            switch (Kind)
            {
                case Auto:
                    return true;

                case Pid:
                    // A non-numeric pid value matches no instance.
                    return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid) && instance.Pid == pid;

                case Model:
                {
                    // The wanted name is normalized once here; Same normalizes only the instance
                    // side, and an empty wanted name matches nothing.
                    var wanted = TeklaInstances.NormalizeModelName(value);
                    return Same(instance.VerifiedModelName, wanted)
                        || Same(instance.ModelName, wanted)
                        || Same(LastSegment(instance.ModelPath), wanted);
                }

                case Path:
                    return TeklaInstances.SamePath(instance.VerifiedModelPath, value) || TeklaInstances.SamePath(instance.ModelPath, value);

                case Version:
                {
                    var wanted = TeklaVersionBinding.Parse(value);
                    // The channel version is preferred; the executable version is used only when
                    // the channel reports none.
                    var have = TeklaVersionBinding.Parse(instance.ChannelVersion ?? instance.ExeVersion);
                    // A version matches as a prefix of parts, e.g. wanted 2023 matches 2023.0.1,
                    // but 2023.0.1 does not match 2023.
                    return wanted is not null && have is not null && wanted.Length <= have.Length && wanted.Select((part, index) => part == have[index]).All(match => match);
                }

                case Session:
                    // Sessions compare with exact letter case, unlike models and channels.
                    return string.Equals(instance.ChannelSession, value, StringComparison.Ordinal);
            }
            // An unknown kind matches nothing.
            return false;
        }

        internal static bool Same(string? a, string b) => a is not null && b.Length > 0 && string.Equals(TeklaInstances.NormalizeModelName(a), b, StringComparison.OrdinalIgnoreCase);

        private static string? LastSegment(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            var trimmed = path!.TrimEnd('\\', '/');
            var split = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            return split < 0 ? trimmed : trimmed.Substring(split + 1);
        }
    }

    public sealed record InstanceResolution(TeklaInstance? Instance, System.Collections.Generic.IReadOnlyList<TeklaInstance> Candidates, string Problem)
    {
        public bool Found => Instance is not null;
    }

    /// <summary>
    /// How a session chose its Tekla Structures: the selector and where it came from, the
    /// reason, the chosen instance, and any refusal.
    /// </summary>
    public sealed class InstanceChoice
    {
        public InstanceSelectorSpec Selector { get; set; } = InstanceSelectorSpec.AutoSpec;
        public string Source { get; set; } = "auto";
        public string Reason { get; set; } = string.Empty;
        public TeklaInstance? Instance { get; set; }
        public bool Explicit { get; set; }
        public string? Refusal { get; set; }
        public int LiveCount { get; set; }
        public bool NeedsChoice { get; set; }

        /// <summary>
        /// The source is shown only when the selector did not come from auto.
        /// </summary>
        public string SelectorText => Selector.Text + (Source == "auto" ? string.Empty : " (" + Source + ")");
    }

    /// <summary>The verdict on a closed instance: none, a rebind to a named instance, or a refusal.</summary>
    public sealed class ClosedVerdict
    {
        public bool Closed { get; set; }
        public const string None = "none";
        public const string Rebind = "rebind";
        public const string Refuse = "refuse";
        public string Action { get; set; } = None;
        public TeklaInstance? Target { get; set; }
        public string? Message { get; set; }
    }
}
