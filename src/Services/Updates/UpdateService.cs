using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services.Licensing;

namespace TeklaMcpServer.Services.Updates
{
    /// <summary>
    /// The update commands: <c>--check-updates</c> reads the published release list and records what it
    /// found, <c>--install-update</c> starts the setup of the version found, <c>--update-status</c> tells the
    /// last result (each with <c>--json</c> for one JSON line). The release list's address is the
    /// <see cref="UrlVariable"/> setting; the setup of version V sits beside it as <c>MibeTia-V-setup.exe</c>.
    /// </summary>
    public static class UpdateService
    {
        public const string CheckFlag = "--check-updates";
        public const string InstallFlag = "--install-update";
        public const string StatusFlag = "--update-status";

        /// <summary>The address (http(s) or file) of the release list.</summary>
        public const string UrlVariable = "TEKLA_MCP_UPDATE_URL";

        /// <summary>The interval the config sets, weekly when it sets none.</summary>
        public static UpdateInterval Interval(TeklaMcpServerConfig config, out string problem)
            => UpdatePolicy.ParseInterval(config?.Updates?.Check, out problem);

        /// <summary>Runs the update command the arguments name; returns the exit code.</summary>
        public static int Run(string[] args)
        {
            // "--json" may appear anywhere among the arguments.
            bool json = args.Contains("--json", StringComparer.OrdinalIgnoreCase);
            bool Has(string flag) => args.Contains(flag, StringComparer.OrdinalIgnoreCase);
            // Install takes precedence over check, and either over the status report.
            var (code, answer) = Has(InstallFlag) ? Install()
                : Has(CheckFlag) ? Check(Has("--scheduled"))
                : (0, Answer(UpdateState.Load(ServerPaths.Home)));
            Console.WriteLine(json ? JsonSerializer.Serialize(answer) : answer["message"]);
            return code;
        }

        /// <summary>Reads the release list and records what it found; a scheduled check only when one is due.</summary>
        public static (int Code, Dictionary<string, string> Answer) Check(bool scheduled)
        {
            UpdateStateFile state = UpdateState.Load(ServerPaths.Home);
            if (scheduled)
            {
                // The config is read at each scheduled run, so a changed interval applies at once.
                // Never turns scheduled checks off.
                TimeSpan? period = UpdatePolicy.Period(Interval(TeklaMcpServerConfig.Load(TeklaMcpServerConfig.ResolveConfigFilePath(), out _), out _));
                // A check that has never run is always due.
                if (period == null || state.LastCheckUtc is DateTime last && DateTime.UtcNow - last < period)
                    return (0, Answer(state, period == null ? "Update checks are off." : "No check is due yet. " + state.Message));
            }

            string current = BuildInfo.CoreVersion;
            ReleaseManifestRead read = ReadReleases(EnvVars.Get(UrlVariable));
            // The state starts afresh, so a version found earlier is dropped when this check finds
            // none. The time is recorded even when the read fails, so a failed scheduled check
            // waits a full period.
            state = new UpdateStateFile { LastCheckUtc = DateTime.UtcNow };
            // Versions that do not read are skipped. An empty list gives null, and among equal
            // versions the first is kept.
            ReleaseInfo newest = read.Ok
                ? read.Releases.Where(r => UpdatePolicy.TryParse(r.Version, out _)).Aggregate((ReleaseInfo)null, (a, r) => a == null || UpdatePolicy.IsNewer(r.Version, a.Version) ? r : a)
                : null;
            if (!read.Ok)
            {
                state.Result = "failed";
                state.Message = "The release list could not be read: " + read.Problem;
            }
            else if (newest == null || !UpdatePolicy.IsNewer(newest.Version, current))
            {
                state.Result = "current";
                state.Message = "MibeTia " + current + " is the newest version.";
            }
            else
            {
                state.AvailableVersion = newest.Version;
                state.AvailableReleaseDate = newest.ReleaseDate.ToString("yyyy-MM-dd");
                state.AvailableNotes = newest.Notes;
                LicencePayload payload = Licence.Current.Payload;
                // A release without a date reads as DateTime.MinValue, so it is always inside the
                // update term.
                if (payload == null || newest.ReleaseDate.Date > payload.UpdatesUntil.Date)
                {
                    state.Result = "notCovered";
                    state.Message = "MibeTia " + newest.Version + " is out (released " + state.AvailableReleaseDate + "), but "
                        + (payload == null ? "no licence is installed to cover it." : "your update term ended on " + LicenceDates.Text(payload.UpdatesUntil) + ".");
                }
                else
                {
                    state.Result = "available";
                    state.Message = "MibeTia " + newest.Version + " is available (you have " + current + ").";
                }
            }
            UpdateState.Save(ServerPaths.Home, state);
            // Only a failed read gives exit code 1; "current" and "notCovered" give 0.
            return (state.Result == "failed" ? 1 : 0, Answer(state));
        }

        /// <summary>Downloads the setup of the version the last check found and starts it.</summary>
        public static (int Code, Dictionary<string, string> Answer) Install()
        {
            // A fresh check is made first and saved; the state is then read back from disk.
            var (code, answer) = Check(false);
            UpdateStateFile state = UpdateState.Load(ServerPaths.Home);
            // Anything but an available version, including "notCovered", exits with 1.
            if (code != 0 || state.Result != "available")
                return (1, Answer(state, state.Result == "current" ? state.Message + " Nothing to install." : state.Message));
            // Only a copy whose install folder is named "current" is updated. Trailing separators
            // are trimmed first, so a path ending in a slash still matches.
            if (!string.Equals(Path.GetFileName(ServerPaths.InstallFolder.TrimEnd('\\', '/')), "current", StringComparison.OrdinalIgnoreCase))
                return (2, Answer(state, "This copy was not installed by the MibeTia setup, so it is not updated here."));
            try
            {
                string name = "MibeTia-" + state.AvailableVersion + "-setup.exe";
                string folder = Path.Combine(ServerPaths.Home, "updates");
                Directory.CreateDirectory(folder);
                string setup = Path.Combine(folder, name);
                using (var client = new WebClient())
                    client.DownloadFile(new Uri(new Uri(EnvVars.Get(UrlVariable)), name), setup);
                // The setup is started and its process handle released at once; its outcome is not
                // awaited.
                Process.Start(new ProcessStartInfo(setup, "/SILENT") { UseShellExecute = false })?.Dispose();
                return (0, Answer(state, "Installing MibeTia " + state.AvailableVersion + "."));
            }
            catch (Exception ex)
            {
                return (1, Answer(state, "The setup of MibeTia " + state.AvailableVersion + " could not be started: " + ex.Message));
            }
        }

        /// <summary>The release list at the address, or the reason it could not be read.</summary>
        public static ReleaseManifestRead ReadReleases(string url)
        {
            // A blank address reads as a failed list, so the check records "failed".
            if (string.IsNullOrWhiteSpace(url))
                return new ReleaseManifestRead(Array.Empty<ReleaseInfo>(), "no release list address is set (" + EnvVars.Prefix + "UPDATE_URL).");
            try
            {
                string text;
                using (var client = new WebClient()) text = client.DownloadString(new Uri(url.Trim()));
                using JsonDocument doc = JsonDocument.Parse(text);
                // The root may be the array itself or an object holding it under "releases".
                JsonElement list = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement : doc.RootElement.GetProperty("releases");
                // "version" is required; a release without it fails the whole read. The date and
                // notes are optional.
                var releases = list.EnumerateArray().Select(r => new ReleaseInfo(
                    r.GetProperty("version").GetString(),
                    r.TryGetProperty("releaseDate", out JsonElement d) ? d.GetDateTime() : DateTime.MinValue,
                    r.TryGetProperty("notes", out JsonElement n) ? n.GetString() : null)).ToList();
                return new ReleaseManifestRead(releases, null);
            }
            catch (Exception ex)
            {
                // Any failure, from download to parsing, is reported with its exception type.
                return new ReleaseManifestRead(Array.Empty<ReleaseInfo>(), ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// An empty result stands for no check made yet; a given message overrides the stored one.
        /// </summary>
        private static Dictionary<string, string> Answer(UpdateStateFile state, string message = null) => new Dictionary<string, string>
        {
            ["result"] = state.Result,
            ["message"] = message ?? (state.Result.Length == 0 ? "No update check has been made yet." : state.Message),
            ["availableVersion"] = state.AvailableVersion,
            ["lastCheckUtc"] = state.LastCheckUtc?.ToString("o"),
        };
    }
}
