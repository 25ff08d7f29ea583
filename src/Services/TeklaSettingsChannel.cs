using System;
using System.IO.MemoryMappedFiles;

namespace TeklaMcpServer.Services;

internal static class TeklaSettingsChannel
{
    /// <summary>Test-only switch (not a user setting): when set to a non-zero value, the probe
    /// behaves as though the settings channel does not exist.</summary>
    public const string TestNoChannelVariable = "TEKLA_MCP_TEST_NO_SETTINGS_CHANNEL";
    public const string NotRunningMessage = "Tekla Structures is not running (its settings are not available yet)";
    const string PipeSuffix = "$P";

    static volatile bool _opened;
    /// <summary>True once this process has found Tekla's settings channel openable.</summary>
    public static bool Opened => _opened;
    /// <summary>Records that the channel was openable.</summary>
    public static void MarkOpened() => _opened = true;

    /// <summary>The non-destructive test of whether Tekla's settings channel exists. Opens and
    /// closes the memory-mapped object; writes nothing.</summary>
    public static bool CanOpen()
        => CanOpen(TeklaVersionBinding.Bound.Channel, EnvVars.Get(TestNoChannelVariable));

    /// <summary><paramref name="channel"/> is the bound channel when there is one.
    /// <paramref name="testNoChannel"/> is <see cref="TestNoChannelVariable"/>'s value,
    /// supplied by the caller so the decision needs no process-global state to test.</summary>
    internal static bool CanOpen(string? channel, string? testNoChannel)
    {
        // The test switch is checked first, so it can force "no channel" even after the channel
        // was opened.
        if (TestHookActive(testNoChannel)) return false;
        // Once the channel has been opened in this process, or with no bound channel to
        // check, the channel is taken as available.
        if (_opened || string.IsNullOrWhiteSpace(channel)) return true;
        return Exists(channel);
    }

    /// <summary>An explicit test switch, so unset and zero both mean off.</summary>
    internal static bool TestHookActive(string? setting)
        => !string.IsNullOrWhiteSpace(setting) && !setting.Trim().StartsWith("0", StringComparison.Ordinal);

    internal static bool Exists(string channel)
    {
        try
        {
            // A failing discovery check counts as no channel.
            if (!TeklaChannelDiscovery.ChannelExists(channel)) return false;
        }
        catch (Exception) { return false; }

        try
        {
            // Only read-permission rights are asked for, so the probe needs no write access to the
            // object.
            using (var file = MemoryMappedFile.OpenExisting(channel + PipeSuffix, MemoryMappedFileRights.ReadPermissions))
            {
                return true;
            }
        }
        catch (System.IO.FileNotFoundException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // The object exists but refuses this client.
            return true;
        }
        catch (Exception)
        {
            // Any error other than "not found" is taken to mean the object exists, so only a clear
            // absence reports the channel as missing.
            return true;
        }
    }

}
