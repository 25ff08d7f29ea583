using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TeklaMcpServer.Logging;

namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>
    /// What a pasted-text inspection found, for the licence window and the --licence-install command:
    /// whether it is a genuine BelveVio licence and, for a genuine one, the printed licence read on
    /// this installation, this computer, and this Windows user. Immutable, so the window can read it
    /// on its own thread.
    /// </summary>
    public sealed record LicenceInspection(string Source, string EnvelopeJson, LicenceRead Read,
        string Problem, LicenceStatus Here, string Target, string Override)
    {
        /// <summary>Whether the text is a printed licence file or key that reads as genuine.</summary>
        public bool Genuine => Read?.Payload != null;

        /// <summary>Whether this installation creates a genuine licence here and now.</summary>
        public bool ValidHere => Genuine && (Here?.Valid ?? false);

        /// <summary>The licence it read, or null when not genuine.</summary>
        public LicencePayload Payload => Read?.Payload;
    }

    /// <summary>The outcome of writing pasted text into the licence file.</summary>
    public sealed record LicenceInstallResult(bool Installed, int ExitCode, string Message,
        string Target, string Backup, LicenceInspection Inspection)
    {
        /// <summary>
        /// These are the process exit codes of the --licence-install command. Exit code 2 covers
        /// both a licence not valid here and an online licence.
        /// </summary>
        public const int ExitInstalled = 0;
        public const int ExitNotGenuine = 1;
        public const int ExitNotValidHere = 2;
        public const int ExitWriteFailed = 3;
    }

    /// <summary>
    /// Checks a pasted licence - a whole printed licence file, or the compact key made of it - and
    /// writes it into the file the server reads its licence from, so the server does not have to be
    /// run on the command line.
    /// </summary>
    /// <remarks>
    /// Signature check (LicenceFile.Verify), then kind / company / account / release date / pack / users
    /// (LicenceRules.Evaluate, against the pasted text), as the server would. Installs of a genuine
    /// licence that is not valid here are refused without force. Whatever file was there is kept as a
    /// time-stamped backup; only the five newest backups are kept. If the server was started with
    /// OBDEDOR_LICENCE_FILE set, it keeps reading that file whatever is installed here; the result message
    /// says so.
    /// </remarks>
    public static class LicenceInstall
    {
        /// <summary>The newest <c>licence.json.bak-*</c> files kept next to a replaced licence.</summary>
        public const int KeepBackups = 5;

        /// <summary>The prefix of the file name each backup is kept under.</summary>
        public const string BackupPrefix = "licence.json.bak-";

        /// <summary>Inspects the pasted text against the built-in keys, this installation, account, pack,
        /// Windows user, and the executable's release date.</summary>
        public static LicenceInspection Inspect(string text)
        {
            return Inspect(text, Licence.Keys, Licence.Account, PackIdentity.Current, BuildInfo.ReleaseDate,
                Licence.Today(DateTime.UtcNow), Licence.UserLicenceFile, Licence.ConfiguredFile);
        }

        /// <summary>Inspects the text against the given keys, account, pack identity, release date, and
        /// defaults and overrides (for the tests).</summary>
        internal static LicenceInspection Inspect(string text, IReadOnlyDictionary<string, LicencePublicKey> keys,
            string account, PackIdentity pack, DateTime? releaseDate, DateTime nowUtc,
            string target, string configuredFile)
        {
            // When the override variable is set, every result message carries this note, because
            // an installed file is then ignored by servers started with it.
            string? note = configuredFile == null ? null
                : "OBDEDOR_LICENCE_FILE is set to " + configuredFile + ": servers started with it keep using that file, whatever is installed here.";
            try
            {
                // TryParse accepts either a whole envelope or a compact key. wasKey picks the
                // wording of later messages and the Source value, "key" or "file".
                if (!LicenceKey.TryParse(text, out string? json, out string? problem, out bool wasKey))
                {
                    return new LicenceInspection("none", null, null, problem!, null, target, note);
                }
                string source = wasKey ? "key" : "file";
                // The signature is checked before any rule. A payload that is not genuine is never
                // evaluated against account, pack or dates, so Here stays null.
                LicenceRead read = LicenceFile.Verify(wasKey ? "the pasted licence key" : "the licence file", json!, keys);
                if (read.Payload == null)
                {
                    return new LicenceInspection(source, json, read, NotGenuineText(wasKey, read.Problem), null, target, note);
                }
                LicenceStatus here = LicenceRules.Evaluate(read, "the pasted text", account, pack, releaseDate, nowUtc);
                return new LicenceInspection(source, json, read, null, here, target, note);
            }
            catch (Exception ex)
            {
                return new LicenceInspection("none", null, null,
                    "The text could not be read (" + ex.GetType().Name + ": " + ex.Message + ").", null, target, note);
            }
        }

        /// <summary>Installs the pasted text where the server reads its licence (with force: a genuine
        /// licence that is not valid here), recording the change in the server's log; the source (the
        /// file name, drag-drop, or the text box) is named in that record.</summary>
        public static LicenceInstallResult Install(string text, bool allowNotValidHere, string? source = null)
        {
            LicenceInstallResult result = Install(Inspect(text), allowNotValidHere);
            if (result.Installed)
            {
                // The running process reloads its licence only after a real install (including
                // "already installed"). Refused attempts are not logged.
                Licence.Refresh();
                FileLoggerProvider.AppendNote(Microsoft.Extensions.Logging.LogLevel.Information, "Licence",
                    "Licence installed: " + Summary(result.Inspection.Payload!) + "; source: " + (source ?? "pasted text")
                    + "; file: " + result.Target + ".");
            }
            return result;
        }

        /// <summary>Writes the inspected envelope to its target path (internal so tests can force the file).</summary>
        internal static LicenceInstallResult Install(LicenceInspection inspection, bool allowNotValidHere)
        {
            // Only a genuine inspection's envelope is written. A file or key that failed the
            // signature check leaves json null, which gives exit code 1.
            string? json = inspection.Genuine ? inspection.EnvelopeJson : null;
            if (json == null)
            {
                return new LicenceInstallResult(false, LicenceInstallResult.ExitNotGenuine,
                    "Not installed: " + inspection.Problem, null, null, inspection);
            }
            LicencePayload? lic = inspection.Payload;
            // Online and seat-bound licences are refused even with force, because the exit code
            // reads "not valid here" and no flag gets past this check.
            if (lic != null && (lic.IsOnline || !string.IsNullOrEmpty(lic.Seat)))
            {
                return new LicenceInstallResult(false, LicenceInstallResult.ExitNotValidHere,
                    "Not installed: this is an online licence (for one computer and Windows user of an account), "
                    + "which MibeTia fetches and renews itself. Enter the account key from the BelveVio "
                    + "email in the licence window (Account key) instead.", null, null, inspection);
            }
            // Force only goes past the "not valid here" check. A licence that is not genuine was
            // already turned away above, whatever the flag.
            if (!inspection.ValidHere && !allowNotValidHere)
            {
                return new LicenceInstallResult(false, LicenceInstallResult.ExitNotValidHere,
                    "Not installed: this licence is genuine but does not work on this computer: "
                    + PlainReason(inspection.Here) + " Install it anyway with --force.", null, null, inspection);
            }
            string target = inspection.Target;
            try
            {
                string folder = Path.GetDirectoryName(target)!;
                Directory.CreateDirectory(folder);
                byte[] bytes = new UTF8Encoding(false).GetBytes(json); // no byte-order mark
                // Two envelopes count as the same when their compact keys match, so whitespace or
                // layout differences do not cause a reinstall. A repeat then reports success
                // without making a backup that would push an older one out of the five kept.
                if (File.Exists(target) && SameLicence(File.ReadAllText(target), json))
                {
                    return new LicenceInstallResult(true, LicenceInstallResult.ExitInstalled,
                        "This licence is already installed in " + target + "." + (inspection.Override != null ? " " + inspection.Override : string.Empty),
                        target, null, inspection);
                }
                // The new text is written to a uniquely named temporary file beside the target
                // first, so a failed write never touches the installed licence, and the rename
                // stays on the same volume.
                string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temp, bytes);
                string? backup = null;
                try
                {
                    if (File.Exists(target))
                    {
                        backup = BackupName(folder);
                        // File.Replace swaps the new file in and moves the old one to the backup
                        // name in one step, so a reader never sees a half-written licence. It
                        // needs the target to exist, which is why a first install takes the Move
                        // branch instead.
                        File.Replace(temp, target, backup); // atomic, keeps the old one as the backup
                    }
                    else
                    {
                        File.Move(temp, target);
                    }
                }
                finally
                {
                    // Once Replace or Move has succeeded, the temporary file is gone. It is still
                    // there only when one of them threw, and then it is removed so failed attempts
                    // leave no .tmp files behind.
                    if (File.Exists(temp)) File.Delete(temp);
                }
                // Pruning runs only after a successful write. It never throws, so a leftover
                // backup cannot turn a finished install into a failure.
                PruneBackups(folder);
                string message = "Installed: " + Summary(inspection.Payload!) + ", to " + target + "."
                               + (backup == null ? string.Empty : " The previous licence is kept as " + backup + ".")
                               + (inspection.Override != null ? " " + inspection.Override : string.Empty);
                return new LicenceInstallResult(true, LicenceInstallResult.ExitInstalled, message, target, backup, inspection);
            }
            catch (Exception ex)
            {
                return new LicenceInstallResult(false, LicenceInstallResult.ExitWriteFailed,
                    "Not installed: " + target + " could not be written (" + ex.GetType().Name + ": " + ex.Message + ").",
                    target, null, inspection);
            }
        }

        /// <summary>The licence in words for a confirmation message.</summary>
        public static string Summary(LicencePayload licence)
        {
            var builder = new StringBuilder(licence.KindText + " for " + licence.CompanyName);
            // The company code is shown only when it differs from the display name by more than
            // letter case.
            if (!string.Equals(licence.CompanyName, licence.Company, StringComparison.OrdinalIgnoreCase))
            {
                builder.Append(" (").Append(licence.Company).Append(')');
            }
            if (licence.ExpiresUtc is DateTimeOffset expires)
                builder.Append(", expires ").Append(expires.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.Append(", updates until ").Append(LicenceDates.Text(licence.UpdatesUntil)).Append(licence.Perpetual ? " (perpetual)" : string.Empty);
            // A seat-bound licence is described by its seat, compared case-insensitively with this
            // user and PC. Otherwise an empty user list reads as any Windows user.
            builder.Append(!string.IsNullOrEmpty(licence.Seat)
                ? (string.Equals(licence.Seat, SeatIdentity.Current.Seat, StringComparison.OrdinalIgnoreCase)
                    ? ", this Windows user on this PC (seat bound)" : ", another Windows user or PC (seat bound)")
                : licence.Users.Count == 0 ? ", any Windows user" : ", users " + string.Join(", ", licence.Users));
            return builder.ToString();
        }

        /// <summary>The window's plain reason text for a licence status that does not work here.</summary>
        public static string PlainReason(LicenceStatus? status)
        {
            // A null or valid status gives an empty string, so callers can append it without
            // checking.
            if (status == null || status.Valid) return string.Empty;
            LicencePayload? lic = status.Payload;
            string updates = lic == null ? "?" : LicenceDates.Text(lic.UpdatesUntil);
            switch (status.Code)
            {
                case "trialExpired":
                    // When the payload or its expiry is absent, the date is left out and the
                    // sentence still ends with a full stop.
                    return "the trial ended on " + lic?.ExpiresUtc?.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";
                case "userNotListed":
                    return "it names its users, and this Windows account (" + Licence.Account + ") is not one of them.";
                case "packDamaged":
                    return "this installation carries a damaged company pack file (" + status.Pack?.File + "); reinstall the build delivered to your company.";
                case "packMismatch":
                    return "it is for " + lic?.CompanyName + " ('" + lic?.Company + "'), but this installation is the edition made for '" + status.Pack?.Company + "'.";
                case "updatesEnded":
                    return "its update term ended on " + updates + ", before this build was released (" + BuildInfo.ReleaseDateText + "); it runs builds released up to then.";
                case "termEnded":
                    return "its term ended on " + updates + ".";
                case "missing":
                    return "no licence file was found.";
                case "expired":
                    return "the subscription licence ran out on " + lic?.ExpiresUtc?.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                           + " (it was not refreshed in time).";
                case "seatMismatch":
                    return "This licence is for another computer or Windows user.";
                case "clockBehind":
                    return "the computer's clock is set before a time already seen; set the clock right.";
                default:
                    return status.Reason ?? status.Code;
            }
        }

        /// <summary>Whether two envelopes are one and the same signed licence.</summary>
        private static bool SameLicence(string a, string b)
        {
            // ToKey throwing ArgumentException on the installed file makes it count as different,
            // so a damaged installed licence is overwritten, with a backup.
            try { return string.Equals(LicenceKey.ToKey(a), LicenceKey.ToKey(b), StringComparison.Ordinal); }
            catch (ArgumentException) { return false; } // unreadable: it gets replaced
        }

        private static string NotGenuineText(bool wasKey, string problem)
        {
            return (wasKey ? "This licence key is not genuine or is damaged: " : "This licence file is not genuine or is damaged: ")
                + problem + (wasKey
                    ? ". Copy the whole key from the email from BelveVio again."
                    : ". Ask BelveVio LLC for a new licence.");
        }

        /// <summary>The next free name for the licence just replaced (a second in the same second gets -2).</summary>
        private static string BackupName(string folder)
        {
            // The stamp uses local time, so the backup names match the clock the user sees.
            string stamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            string candidate = Path.Combine(folder, BackupPrefix + stamp);
            // The backup name is taken free: a second replace in the same second gets -2, then -3
            // and so on, so an earlier backup is never overwritten.
            for (int n = 2; File.Exists(candidate); n++)
            {
                candidate = Path.Combine(folder, BackupPrefix + stamp + "-" + n.ToString(CultureInfo.InvariantCulture));
            }
            return candidate;
        }

        /// <summary>Deletes the oldest backups beyond <see cref="KeepBackups"/>.</summary>
        private static void PruneBackups(string folder)
        {
            try
            {
                var backups = new DirectoryInfo(folder).GetFiles(BackupPrefix + "*")
                    .OrderByDescending(f => f.Name, StringComparer.Ordinal).ToList(); // names carry the stamp
                foreach (FileInfo old in backups.Skip(KeepBackups))
                {
                    try { old.Delete(); } catch (Exception) { /* A locked old backup stays behind for next time. */ }
                }
            }
            catch (Exception)
            {
                // Pruning old backups is housekeeping; the new licence is already in place.
            }
        }
    }
}
