using System;
using System.Collections.Generic;
using System.Globalization;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services;

/// <summary>
/// What the configuration and the environment together mean for how the hub runs models, and each part's limits.
/// </summary>
public sealed record HubSettings(bool Enabled, int IdleMinutes, int MaxModelServers, IReadOnlyList<string> Problems)
{
    /// <summary>The variable that switches serving each model by its own server on or off.</summary>
    public const string ServerPerModelVariable = "TEKLA_MCP_SERVER_PER_MODEL";
    /// <summary>Sets <see cref="IdleMinutes"/>.</summary>
    public const string IdleMinutesVariable = "TEKLA_MCP_MODEL_SERVER_IDLE_MINUTES";
    /// <summary>Sets <see cref="MaxModelServers"/>.</summary>
    public const string MaxModelServersVariable = "TEKLA_MCP_MAX_MODEL_SERVERS";

    /// <summary>Sitting for half an hour with nothing asked of a model server lets it go.</summary>
    public const int DefaultIdleMinutes = 30;
    /// <summary>The most minutes any reading of the settings accepts; a number above it is taken as this.</summary>
    public const int MaxIdleMinutes = 1440;
    /// <summary>How many model servers one hub keeps unless told otherwise.</summary>
    public const int DefaultMaxModelServers = 8;
    /// <summary>The most model servers any reading of the settings accepts; a number above it is taken as this.</summary>
    public const int MaxMaxModelServers = 32;

    /// <summary>
    /// Reads the settings from the configuration's instances section and the three environment values, and notes
    /// each one it had to ignore or pull back rather than changing the behaviour silently.
    /// </summary>
    /// <remarks>
    /// An environment value that will not parse is ignored in favour of the configured one, and a number outside its
    /// range is clamped to the limit; each case adds a line to <see cref="Problems"/>.
    /// </remarks>
    public static HubSettings Read(TeklaMcpServerConfig.InstancesConfig config, string environmentEnabled, string environmentIdle, string environmentMax)
    {
        var problems = new List<string>();

        // The configuration value is the base; with no instances section, serving each model by
        // its own server is on.
        var enabled = config?.ServerPerModel ?? true;
        // A blank environment value counts as unset and leaves the configured choice alone, not as
        // a request to turn it off.
        if (!string.IsNullOrWhiteSpace(environmentEnabled))
        {
            var trimmed = environmentEnabled.Trim();
            // Only these spellings count; "yes", "no" or "2" land in the else branch and are
            // reported, not guessed at.
            if (trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("on", StringComparison.OrdinalIgnoreCase) || trimmed == "1")
            {
                enabled = true;
            }
            else if (trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("off", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
            {
                enabled = false;
            }
            else
            {
                problems.Add(ServerPerModelVariable + " '" + trimmed + "' is not true or false; ignored.");
            }
        }

        // The environment overrides the configuration, which in turn overrides the default, and
        // the range check runs on whichever value won.
        var idle = Number(environmentIdle, IdleMinutesVariable, config?.IdleMinutes ?? DefaultIdleMinutes, problems);
        // Zero is accepted here, since the lower bound is 0; for example 2000 is reported and
        // becomes 1440, and -5 becomes 0.
        if (idle < 0 || idle > MaxIdleMinutes)
        {
            problems.Add("instances.idleMinutes " + idle.ToString(CultureInfo.InvariantCulture) + " is outside 0.." + MaxIdleMinutes.ToString(CultureInfo.InvariantCulture) + "; clamped.");
            idle = Math.Max(0, Math.Min(MaxIdleMinutes, idle));
        }

        var max = Number(environmentMax, MaxModelServersVariable, config?.MaxModelServers ?? DefaultMaxModelServers, problems);
        // The floor is 1, because a hub allowed no model server at all would have nothing to run;
        // 0 becomes 1 and 40 becomes 32.
        if (max < 1 || max > MaxMaxModelServers)
        {
            problems.Add("instances.maxModelServers " + max.ToString(CultureInfo.InvariantCulture) + " is outside 1.." + MaxMaxModelServers.ToString(CultureInfo.InvariantCulture) + "; clamped.");
            max = Math.Max(1, Math.Min(MaxMaxModelServers, max));
        }

        return new HubSettings(enabled, idle, max, problems);
    }

    /// <summary>
    /// The server's hub settings as the configuration and the process's environment carry them now, read once.
    /// </summary>
    public static HubSettings FromEnvironment(TeklaMcpServerConfig config) =>
        Read(config.Instances, EnvVars.Get(ServerPerModelVariable), EnvVars.Get(IdleMinutesVariable), EnvVars.Get(MaxModelServersVariable));

    private static int Number(string environment, string variable, int fallback, List<string> problems)
    {
        // A missing value is not a problem; only a present value that fails to parse is reported.
        if (string.IsNullOrWhiteSpace(environment)) return fallback;
        // Parsing in the invariant culture, with leading and trailing space trimmed, means "1,000"
        // or "1.5" fail and fall back to the configured value.
        if (int.TryParse(environment.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        problems.Add(variable + " '" + environment.Trim() + "' is not a whole number; ignored.");
        return fallback;
    }
}
