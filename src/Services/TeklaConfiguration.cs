using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Tekla.Structures;

namespace TeklaMcpServer.Services;

/// <summary>
/// Reads the Tekla Structures edition and decides which operations an edition does
/// not offer.
/// </summary>
/// <remarks>
/// <para>
/// The edition is read from <c>ModuleManager.Configuration</c> of the official API
/// when the bound session can be used.
/// </para>
/// <para>
/// When the API gives no answer, or answers Viewer, the edition is taken from the
/// bound host's session log through <see cref="TeklaSessionLog"/>.
/// </para>
/// </remarks>
internal static class TeklaConfiguration
{
    // Cached per bound host, keyed by its PID and start time.
    private static TeklaConfigurationInfo? _known;
    private static string? _knownFor;
    private static readonly object Sync = new();

    /// <summary>Reads the edition of the Tekla Structures session actually bound to this server process.</summary>
    public static TeklaConfigurationInfo? Read(ILogger? logger = null)
    {
        // When this test variable is set, every real read is bypassed and nothing is cached.
        var test = EnvVars.Get("TEKLA_MCP_TEST_TEKLA_CONFIGURATION");
        if (!string.IsNullOrWhiteSpace(test))
            return TeklaEditions.From(test!, "test");

        var bound = TeklaVersionBinding.Bound;
        // The bound host's START TIME is part of the key. A recycled host PID
        // with an unchanged version would otherwise keep the previous host's
        // edition.
        var key = (bound.HostPid?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?")
                  + "|" + (bound.HostStartUtc?.Ticks ?? 0);
        // A cache hit is valid only for the same host PID and start time. An unknown PID gives the
        // key "?|0", which all unknown hosts share.
        lock (Sync)
            if (_known is not null && _knownFor == key)
                return _known;

        TeklaConfigurationInfo? config = null;
        string? programVersion = null;
        if (!string.IsNullOrWhiteSpace(bound.Channel) && TeklaAdvancedOptions.CanUse())
        {
            try
            {
                var (editionText, probedProgramVersion) = ReadFromApi();
                // The API is marked opened only after a successful read. Any exception marks it
                // unavailable, and the code then falls back to the session log.
                TeklaAdvancedOptions.MarkOpened();
                programVersion = probedProgramVersion;
                config = TeklaEditions.From(editionText, "api");
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "The Tekla edition (ModuleManager.Configuration) could not be read.");
                TeklaAdvancedOptions.MarkUnavailable(ex);
            }
        }

        // No API answer, or a Viewer answer, falls back to the host's session log.
        if (config is null || config.EnumName == "CONFIGURATION_VIEWER")
            config = TeklaSessionLog.Edition(bound.HostPid, bound.ChannelVersion ?? bound.BinVersion, bound.HostStartUtc) ?? config;
        if (config is null)
            return null;
        // The program version comes only from the API. When the edition came from the log, this
        // sets it to null.
        config = config with { ProgramVersion = programVersion };
        lock (Sync)
        {
            _known = config;
            _knownFor = key;
        }
        return config;
    }

    /// <summary>The edition already decoded for the bound host, without reading the API again; otherwise the edition from the host's session log.</summary>
    public static TeklaConfigurationInfo? Known()
    {
        var test = EnvVars.Get("TEKLA_MCP_TEST_TEKLA_CONFIGURATION");
        if (!string.IsNullOrWhiteSpace(test))
            return TeklaEditions.From(test!, "test");
        var bound = TeklaVersionBinding.Bound;
        var key = (bound.HostPid?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?")
                  + "|" + (bound.HostStartUtc?.Ticks ?? 0);
        // A cached entry is used only when its key matches the bound host. Otherwise the log is
        // read and nothing is cached.
        lock (Sync)
            if (_known is not null && _knownFor == key)
                return _known;
        // Never a STALE entry from another host: with none known, read the
        // bound host's CURRENT edition from its own session log.
        return TeklaSessionLog.Edition(bound.HostPid, bound.ChannelVersion ?? bound.BinVersion, bound.HostStartUtc);
    }

    /// <summary>Product-version evidence from the bound client family. Diagnostics only; edition support still comes from <see cref="Read"/>.</summary>
    public static string? FileVersion =>
        TeklaVersionBinding.Bound.ChannelVersion ?? TeklaVersionBinding.Bound.BinVersion;

    /// <summary>Evidence payload for tool catalogs and capability diagnostics.</summary>
    public static TeklaConfigurationDto Dto(TeklaConfigurationInfo? config) =>
        TeklaEditions.ToDto(config, FileVersion);

    /// <summary>The refusal text when <paramref name="tool"/> is not supported by the bound edition; otherwise null. <paramref name="arguments"/> is forwarded because some gates are per call.</summary>
    public static string? Refusal(string tool, IDictionary<string, JsonElement>? arguments, ILogger? logger = null)
    {
        // Tools without a gate return before any edition read, so they never touch the API.
        if (!TeklaEditions.AnyGate(tool, arguments))
            return null;
        // Without a known edition nothing is refused.
        var config = Read(logger);
        // When the edition cannot be determined, the tool is allowed rather than refused.
        if (config is null)
            return null;
        return TeklaEditions.Refusal(config.Name, tool, arguments);
    }

    /// <summary>The note a successful response carries when the allowed operation still behaves in a weakened fashion on the bound edition.</summary>
    public static string? LimitedNote(string tool, IDictionary<string, JsonElement>? arguments, ILogger? logger = null)
    {
        if (!TeklaEditions.AnyGate(tool, arguments))
            return null;
        var config = Read(logger);
        if (config is null)
            return null;
        return TeklaEditions.LimitedNote(config.Name, tool, arguments);
    }

    /// <summary>
    /// Reads the edition and program version through the Tekla API.
    /// NoInlining so the Tekla assembly is resolved here and nowhere earlier.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (string Edition, string? ProgramVersion) ReadFromApi()
    {
        // Any exception from the edition read goes to the caller. A failure of the program-version
        // read only leaves that version null.
        var edition = ModuleManager.Configuration.ToString();
        string? programVersion = null;
        try { programVersion = TeklaStructuresInfo.GetCurrentProgramVersion(); } catch { }
        return (edition, programVersion);
    }
}
