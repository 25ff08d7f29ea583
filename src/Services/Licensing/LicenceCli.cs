using System;
using System.IO;
using System.Linq;
using System.Text;

namespace TeklaMcpServer.Services.Licensing
{
    // The licence switches of the MCP server itself, which opens no window, and exits when they are done:
    //   MibeTia.exe --licence-status                 says what Read-Licence found, and why each file did not count
    //   MibeTia.exe --install-licence <file>          checks the file, then copies it to the per-user folder
    //   MibeTia.exe --install-licence <file> --force   installs it even though it does not work on this computer
    public static class LicenceCli
    {
        public const string InstallFlag = "--install-licence";
        public const string StatusFlag  = "--licence-status";
        public const string ForceFlag   = "--force";

        /// <summary>Whether the command line asks for one of the licence switches.</summary>
        public static bool Handles(string[] args)
        {
            // The three other switches count as well, so any of the four sends the process here
            // rather than into the server.
            return args.Any(a => string.Equals(a, InstallFlag, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(a, StatusFlag,  StringComparison.OrdinalIgnoreCase)
                              || string.Equals(a, ActivateFlag, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(a, RefreshFlag,  StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>--activate, which takes over a device account on this computer: MibeTia.exe --activate &lt;account key&gt;.</summary>
        public const string ActivateFlag = "--activate";

        /// <summary>--refresh-licence, which renews the stored device account licence: MibeTia.exe --refresh-licence.</summary>
        public const string RefreshFlag = "--refresh-licence";

        // A BOM the editor may have put at the start of the key or the file.
        private const char ByteOrderMark = '\uFEFF';

        /// <summary>Does what the switch asks and returns the exit code.</summary>
        public static int Run(string[] args)
        {
            // Standard output as UTF-8.
            StreamWriter writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            // The writer is disposed at the end of Run, which also closes the standard output
            // stream it wraps.
            using (writer)
            {
                try
                {
                    // Order decides which switch wins when several are given: --activate first,
                    // then --refresh-licence, then --install-licence, and the status report only
                    // when none of those is present.
                    int activate = Array.FindIndex(args, a => string.Equals(a, ActivateFlag, StringComparison.OrdinalIgnoreCase));
                    if (activate >= 0) return Activate(args, activate, writer);
                    if (args.Any(a => string.Equals(a, RefreshFlag, StringComparison.OrdinalIgnoreCase))) return RefreshNow(writer);
                    int install = Array.FindIndex(args, a => string.Equals(a, InstallFlag, StringComparison.OrdinalIgnoreCase));
                    return install >= 0 ? Install(args, install, writer) : Status(writer);
                }
                catch (Exception ex)
                {
                    // Any exception becomes exit code 1 with its type and message, so a failure
                    // prints a line instead of a stack trace.
                    writer.WriteLine("Failed: " + ex.GetType().Name + ": " + ex.Message);
                    return 1;
                }
            }
        }

        private static int Install(string[] args, int at, TextWriter output)
        {
            bool force = args.Any(a => string.Equals(a, ForceFlag, StringComparison.OrdinalIgnoreCase));

            // A missing argument, or --force directly after the switch, counts as no licence
            // given, so "--install-licence --force" prints the usage.
            string argument = at + 1 < args.Length && !string.Equals(args[at + 1], ForceFlag, StringComparison.OrdinalIgnoreCase)
                ? args[at + 1] : null;
            if (argument == null)
            {
                output.WriteLine("Usage: MibeTia.exe --install-licence <licence.json | a file holding the key | the key | -> [--force]");
                output.WriteLine("  -        read the key or the licence.json text from standard input");
                output.WriteLine("  --force  install a genuine licence even when it does not work on this computer");
                return 1;
            }

            // Three ways to get the licence: standard input, an argument that is a path to a file, and the argument text itself.
            string text, source;
            // "-" is checked first, so a file literally named "-" is never read as a file.
            if (argument == "-")
            {
                text = ReadStandardInput();
                source = "standard input";
            }
            else if (LooksLikeFile(argument) && File.Exists(argument))
            {
                text = File.ReadAllText(argument);
                source = Path.GetFullPath(argument);
            }
            else
            {
                text = argument;
                source = "the argument";
            }

            LicenceInstallResult result = LicenceInstall.Install(text, force, source);
            // Only when nothing was recognised and the argument has the shape of a path that does
            // not exist is the answer "no such file", instead of the generic message from the
            // install.
            if (!result.Installed && result.Inspection.Source == "none" && argument != "-" && LooksLikePath(argument) && !File.Exists(argument))
            {
                output.WriteLine("Not installed: there is no file " + argument + ", and the text is not a licence key.");
                return 1;
            }

            output.WriteLine("Read from " + source + (result.Inspection.Payload != null ? ": " + LicenceInstall.Summary(result.Inspection.Payload) : "."));
            output.WriteLine(result.Message);
            if (result.Installed) output.WriteLine("Licence now: " + Licence.Describe(Licence.Current));
            return result.ExitCode;
        }

        /// <summary>Takes a seat of the account for this computer and downloads its licence.</summary>
        private static int Activate(string[] args, int at, TextWriter output)
        {
            string argument = at + 1 < args.Length ? args[at + 1] : null;
            if (argument == null || argument.StartsWith("--", StringComparison.Ordinal))
            {
                output.WriteLine("Usage: MibeTia.exe --activate <account key | ->");
                output.WriteLine("  The account key from the BelveVio email (OBDEDOR-XXXXX-XXXXX-XXXXX-XXXXX); - reads it from standard input.");
                output.WriteLine("  Takes a seat of the account for this computer and this Windows user and downloads its licence.");
                return 1;
            }
            string key = argument == "-" ? ReadStandardInput() : argument;
            string problem;
            // The key is checked offline first, so a malformed key never reaches the service.
            if (AccountKey.Normalise(key, out problem) == null)
            {
                output.WriteLine("Not activated: " + problem);
                return 1;
            }

            LicenceCallResult result = LicenceService.Activate(key);
            output.WriteLine(result.Message);
            if (result.Ok) { output.WriteLine("Licence now: " + Licence.Describe(Licence.Current)); return 0; }
            // Exit 3 means the service could not be reached or the licence could not be stored, 2
            // means the service refused, 1 means the key was rejected locally before any call.
            return result.Unreachable || result.Code is "notAvailable" or "writeFailed" ? 3 : 2;
        }

        /// <summary>--refresh-licence: refreshes the online licence now, whether or not it is due.</summary>
        private static int RefreshNow(TextWriter output)
        {
            RefreshOutcome outcome = LicenceRefresher.RunIfDue(force: true);
            // With force the refresher skips the due check, but it can still decline to run, and
            // the reason is printed.
            if (!outcome.Ran) { output.WriteLine("Not refreshed: " + outcome.Why + "."); return 1; }
            LicenceCallResult result = outcome.Result;
            output.WriteLine(result.Message);
            output.WriteLine("Licence now: " + Licence.Describe(Licence.Current));
            return result.Ok ? 0 : result.Unreachable ? 3 : 2;
        }

        /// <summary>What this copy is, and what Read-Licence found and why each file did not count.</summary>
        private static int Status(TextWriter output)
        {
            LicenceStatus status = Licence.Current;

            output.WriteLine("MibeTia " + status.Stamp + ", released " + BuildInfo.ReleaseDateText);
            output.WriteLine("Licence: " + Licence.Describe(status));
            output.WriteLine("File: " + (status.Read?.File ?? "none"));
            if (status.Payload is { } payload) output.WriteLine("Details: " + LicenceInstall.Summary(payload));

            // Whether it runs, or why it cannot, and by when to react.
            LicenceStanding standing = LicenceStanding.Of(status, DateTime.UtcNow);
            if (standing.Text.Length > 0)
            {
                string note = standing.DaysLeft is int days ? $" ({days} days left)" : string.Empty;
                output.WriteLine("Standing: " + standing.Text + note);
            }

            // The seat of this computer and this Windows user.
            SeatIdentity identity = SeatIdentity.Current;
            // Only the first 12 characters of the seat are shown; this assumes a seat string of at
            // least 12 characters, or Substring throws.
            output.WriteLine("Seat: " + (identity.Seat is { } seat ? seat.Substring(0, 12) + "... (" + identity.WindowsUser + " on " + identity.PcName + ")" : "cannot be read: " + identity.Problem));

            // The device account, the account licence it holds, and how its last refresh went.
            AccountInfo account = OnlineLicence.ReadAccount();
            if (account != null)
                output.WriteLine("Account: " + account.AccountId + ", " + account.CompanyName + ", " + account.State
                    + (account.Interval != null ? ", " + account.Interval + "ly" : string.Empty)
                    + $", seats {account.SeatsInUse} of {account.SeatsTotal} in use");
            RefreshState refresh = OnlineLicence.ReadRefreshState();
            if (OnlineLicence.HasSecret)
                output.WriteLine("Online licence: " + OnlineLicence.LicenceFile + "; last refresh " + (OnlineJson.InstantText(refresh.LastSuccessUtc) ?? "never")
                    + (refresh.LastProblem != null ? "; last attempt failed: " + refresh.LastProblem : string.Empty));
            else if (OnlineLicence.ReadEnded() is { } ended)
                output.WriteLine("Online licence: removed " + OnlineJson.InstantText(ended.Utc) + " (" + ended.Code + "): " + ended.Message);

            // Whether account keys can be used here, and the places that are looked in.
            if (Licence.HandIssuedWins() is { } why) output.WriteLine("Account keys: not needed here. " + why);
            else if (LicenceService.BackendBase(out string problem) is null) output.WriteLine("Account keys: " + problem);
            if (Licence.ConfiguredFile is { } configured) output.WriteLine("OBDEDOR_LICENCE_FILE: " + configured + " (only this file is used)");
            else output.WriteLine("Looked in: " + Licence.UserLicenceFile + " (installed for this user, used first when valid), then " + Licence.OnlineLicenceFile + " (fetched with an account key), then " + Licence.InstallLicenceFile);

            // Exit 0 only when the current licence is valid, so scripts can test the status
            // without parsing text.
            return status.Valid ? 0 : 1;
        }

        private static string ReadStandardInput()
        {
            using StreamReader reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
            // The reader already detects a BOM at the start of the stream; the trim also removes
            // one that survives as text.
            return reader.ReadToEnd().TrimStart(ByteOrderMark);
        }

        private static bool LooksLikeFile(string argument)
        {
            string trimmed = argument.TrimStart();
            // Text starting with "obdedor1." or "{" is taken as a key or licence JSON and never
            // looked up as a file, even when a file of that name exists.
            return !trimmed.StartsWith("obdedor1.", StringComparison.OrdinalIgnoreCase) && !trimmed.StartsWith("{", StringComparison.Ordinal);
        }

        private static bool LooksLikePath(string argument)
        {
            // A separator, a drive colon, or a .json or .txt ending marks the argument as meant to
            // be a path.
            return argument.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, ':' }) >= 0
                || argument.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                || argument.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
        }
    }
}
