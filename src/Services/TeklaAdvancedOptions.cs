using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TeklaMcpServer.Services
{
    // The one way every read of a setting the user keeps in Tekla's advanced options reaches those options.
    // Once the settings channel is seen to fail, reads stop and callers are told why instead of answering wrong.
    internal static class TeklaAdvancedOptions
    {
        private static string _unavailable;
        private static bool _opened;
        // Set once per process by `MarkUnavailable`: says what happened about the restart this failure requested.
        private static string _restartOutcome;
        // A failure that says nothing about the connection itself; dropped again once a read succeeds.
        private static volatile string _transient;

        public const string TestFailVariable = "TEKLA_MCP_TEST_SETTINGS_CHANNEL_FAILED";

        internal static bool TestFailActive(string setting, string relayRestarts)
        {
            // A setting that is empty or starts with "0" turns the test switch off, so "0;always"
            // stays off.
            if (string.IsNullOrWhiteSpace(setting) || setting.Trim().StartsWith("0", StringComparison.Ordinal))
                return false;
            // Any later ";always" part keeps the failure on every run; otherwise it applies only
            // while the restart count is missing or "0", so a restarted process can show the
            // recovery.
            return setting.Split(';').Skip(1).Any(p => p.Trim().Equals("always", StringComparison.OrdinalIgnoreCase))
                || string.IsNullOrWhiteSpace(relayRestarts) || relayRestarts.Trim() == "0";
        }

        // True once Tekla's settings were read successfully by this process.
        public static bool Opened { get { return _opened; } }

        // The reason the settings channel is unavailable, or null while it has not been seen to fail.
        public static string Unavailable { get { return _unavailable; } }

        public static bool CanUse()
        {
            // Both the remembered failure and the live channel state must allow it; either blocks
            // use.
            return _unavailable == null && TeklaSettingsChannel.CanOpen();
        }

        public static void MarkOpened()
        {
            _opened = true;
            _transient = null;
            TeklaSettingsChannel.MarkOpened();
        }

        // What an answer should say when a lookup could not search Tekla's settings, or null when nothing was skipped.
        public static string SkippedNote(string what)
        {
            if (_unavailable != null)
            {
                // A null outcome counts as empty, so a restart is only announced once one was
                // actually requested and is under way.
                if (!TeklaSelfRestart.IsRestarting(_restartOutcome ?? string.Empty))
                {
                    return "Tekla's settings connection is not available to this server process (" + _unavailable
                        + "), so " + what + " were not searched; restart the server (the monitor's Restart servers) to try again.";
                }
                return "Tekla's settings connection is not available to this server process (" + _unavailable
                    + "), so " + what + " were not searched. The server is restarting itself to"
                    + " reconnect Tekla's settings channel; repeat the call in a few seconds.";
            }
            // The channel can be opened but a read failed for another reason; a later successful
            // read clears this note.
            if (TeklaSettingsChannel.CanOpen())
            {
                var transient = _transient;
                if (transient == null)
                    return null;
                return "Tekla's settings could not be read (" + transient + "), so " + what + " were not searched;"
                    + " the next call tries again.";
            }
            // Reached when the channel cannot be opened, which callers are told means Tekla
            // Structures is not running yet.
            return "Tekla Structures is not running (its settings are not available yet), so " + what + " were not searched;"
                + " the next call tries again once Tekla Structures runs.";
        }

        public static string RestartOutcome { get { return _restartOutcome; } }

        // Tries to read an advanced option from Tekla's settings, remembering once the read shows
        // the settings channel is defective.
        public static bool TryGet(string name, out string value)
        {
            value = string.Empty;
            if (_unavailable != null)
                return false;
            // Nothing to open once the settings channel is known to be down (CanOpen).
            if (!TeklaSettingsChannel.CanOpen())
                return false;
            try
            {
                // The simulated failure is thrown only before the first successful read, so a
                // process that already opened the settings keeps working; the type-initialization
                // wrapper goes through the same classification in MarkUnavailable as a real
                // binding failure.
                if (!_opened && TestFailActive(EnvVars.Get(TestFailVariable), EnvVars.Get("TEKLA_MCP_RELAY_RESTARTS")))
                    throw new TypeInitializationException("TeklaStructuresInternal.DelegateProxy", new System.IO.IOException(
                        "Remote connection to Tekla Structures channel (test hook " + TestFailVariable + ") failed:"
                        + " the channel does not exist."));
                var ok = Read(name, out var found);
                // Reached even when the option is missing or empty, because a completed call
                // proves the channel works and clears any transient failure.
                MarkOpened();
                if (!ok || string.IsNullOrWhiteSpace(found))
                    return false;
                value = found;
                return true;
            }
            catch (Exception ex)
            {
                MarkUnavailable(ex);
                return false;
            }
        }

        // NoInlining keeps a failure to bind the Tekla type inside TryGet's catch.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Read(string name, out string value)
        {
            var found = string.Empty;
            var ok = Tekla.Structures.TeklaStructuresSettings.GetAdvancedOption(name, ref found);
            value = found;
            return ok;
        }

        // The caller's failure, classified. Transient reads let the next call try again — see `_transient`.
        public static void MarkUnavailable(Exception ex)
        {
            // Failures not about the channel only note a reason for SkippedNote; the next read
            // tries again.
            if (!TeklaRuntimeDiagnostics.IsSettingsChannelFailure(ex))
            {
                _transient = Explain(ex);
                return;
            }
            // The first channel failure wins; later ones keep its reason and never request a
            // second restart.
            if (_unavailable == null)
                _unavailable = Explain(ex);
            if (_restartOutcome == null)
                _restartOutcome = TeklaSelfRestart.RequestSettingsChannelRestart(_unavailable);
        }

        // The message in the exception chain that mentions the channel, else the innermost one, without its final period.
        internal static string Explain(Exception ex)
        {
            var chain = new System.Collections.Generic.List<Exception>();
            for (var e = ex; e != null; e = e.InnerException)
                chain.Add(e);
            // Prefers the message naming the channel, since wrapper exceptions carry generic text;
            // with none, the innermost one is the root cause. A message "Channel down." becomes
            // "Channel down".
            return (chain.FirstOrDefault(e => e.Message.IndexOf("channel", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? chain[chain.Count - 1])
                .Message.Trim().TrimEnd('.');
        }
    }
}
