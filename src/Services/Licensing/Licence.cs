using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services.Licensing;

/// <summary>
/// Client-side licences (<see cref="LicenceFile"/> explains what is signed and how): the file named by
/// the environment variable, else <code>licence.json</code> in the user's profile, the online licence and
/// <code>licence.json</code> in the install folder. Every tool call is refused without a valid licence
/// (<code>PackLicenceGateFilter</code>), bar the tools that stay open.
///
/// <para>The state is re-checked at most once a second; a licence file is read again only when its stamp
/// changed.</para>
/// </summary>
public static class Licence
{
    /// <summary>File to read the licence from instead of the install folder and the user's profile.</summary>
    public const string FileVariable = "TEKLA_MCP_LICENCE_FILE";

    /// <summary>
    /// Today, "yyyyMMdd" or "yyyy-MM-dd": lets the integration tests check the expiry without waiting for
    /// it (the day may only move time forward; a date before the computer's own UTC clock is ignored).
    /// </summary>
    public const string TestTodayVariable = "TEKLA_MCP_TEST_LICENCE_TODAY";

    /// <summary>The one name a licence entitles to every feature.</summary>
    public const string AllFeatures = "*";

    // (re-checked at most once a second, so a fresh licence reaches a running server without a restart)
    private static readonly object Sync = new();
    /// <summary>
    /// A licence installed while the server runs is picked up within a second, without a restart.
    /// </summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(1);

    private static readonly Lazy<string> AccountName =
        new(() => Environment.UserDomainName + "\\" + Environment.UserName);

    private static IReadOnlyDictionary<string, LicencePublicKey> _keys = LicenceKeys.Public;
    private static LicenceStatus? _status;
    private static DateTime _checkedUtc = DateTime.MinValue;
    private static bool _developerFound;  // a valid developer licence is among the licence files checked

    // (the reads per file and key set, kept while the file's stamp is unchanged)
    private static readonly Dictionary<string, (FileStamp Stamp, LicenceRead Read)> Reads =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary><code>DOMAIN\user</code>, as the licence file and its request form name the account.</summary>
    public static string Account => AccountName.Value;

    /// <summary>The licence in the install folder, which an IT administrator can update in place.</summary>
    public static string InstallLicenceFile => Path.Combine(ServerPaths.InstallFolder, "licence", "licence.json");

    public static string UserLicenceFile => Path.Combine(ServerPaths.Home, "licence", "licence.json");

    /// <summary>
    /// The seat-bearing online licence the licence window writes after the account key is entered
    /// (<see cref="OnlineLicence.LicenceFile"/>, already a full path).
    /// </summary>
    public static string OnlineLicenceFile => OnlineLicence.LicenceFile;

    /// <summary>The file named by the environment variable, null when none is named.</summary>
    public static string? ConfiguredFile
    {
        get
        {
            string? configured = EnvVars.Get(FileVariable);
            return string.IsNullOrWhiteSpace(configured) ? null : ServerPaths.ExpandUser(configured.Trim());
        }
    }

    /// <summary>True when a valid <i>developer</i> licence is among the licence files checked.</summary>
    public static bool DeveloperLicenceFound
    {
        get
        {
            // Reading Current runs Check when it is due, and Check sets the field read here.
            _ = Current;  // the check that decides it
            lock (Sync) return _developerFound;
        }
    }

    /// <summary>
    /// The keys the signature is checked against. Normally the ones compiled into the server
    /// (<see cref="LicenceKeys.Public"/>); the integration tests may bring others in
    /// <code>TEKLA_MCP_LICENCE_TEST_KEYS</code>, honoured as <code>LooseningTestHooks</code> decides from
    /// whether a developer licence was found.
    /// </summary>
    internal static IReadOnlyDictionary<string, LicencePublicKey> Keys
    {
        get
        {
            // Current may replace _keys through Check, so it is read first and then taken under
            // the lock.
            _ = Current;  // the check that (re)reads the files above
            lock (Sync) return _keys;
        }
    }

    /// <summary>
    /// When a hand-issued licence is standing in the way of the account key: the file named by
    /// <code>OBDEDOR_LICENCE_FILE</code>, else a valid hand-issued licence in the user's profile. Null when
    /// nothing is; states the cause only (the licence window explains the order it is used in).
    /// </summary>
    public static string? HandIssuedWins()
    {
        string? configured = ConfiguredFile;
        if (configured is not null)
            return $"OBDEDOR_LICENCE_FILE names {configured}, so only that file is used and an online licence " +
                "never would be: whoever set the variable (the user or IT) removes it first.";
        LicenceStatus status = Current;
        // An invalid or online licence is never reported as standing in the way.
        if (!status.Valid || status.Payload?.IsOnline == true) return null;
        string? file = status.Read?.File;
        // Only the user profile's file counts here; a valid licence from the install folder
        // returns null.
        bool is_installed = string.Equals(file, UserLicenceFile, StringComparison.OrdinalIgnoreCase);
        return is_installed
            ? $"A valid {status.Payload!.KindText} for {status.Payload.CompanyName} is installed on this " +
              $"computer ({file}) and is used first, so no online licence is needed (it would not be used)."
            : null;
    }

    /// <summary>Forgets the cached state and reads, so the next check reads the files again.</summary>
    public static void Refresh()
    {
        lock (Sync)
        {
            _status = null;
            _checkedUtc = DateTime.MinValue;
            // The reads are cleared too, so even files with unchanged stamps are verified again.
            Reads.Clear();
        }
    }

    /// <summary>The current licence state, re-checked at most once a second.</summary>
    public static LicenceStatus Current
    {
        get
        {
            lock (Sync)
            {
                DateTime now = DateTime.UtcNow;
                if (_status is not null && now - _checkedUtc < CheckEvery) return _status;
                // The time is set before Check, so a check that throws is also kept for a second
                // instead of retried on every call.
                _checkedUtc = now;
                try { _status = Check(now); }
                catch (Exception ex)
                {
                    // (a licence check bug must not turn into a crash)
                    _status = new LicenceStatus(false, "invalid",
                        $"The licence could not be checked ({ex.GetType().Name}: {ex.Message}).",
                        null, null, BuildInfo.CoreVersion);
                }
                return _status;
            }
        }
    }

    /// <summary>Why the tools may not be used (null when they may be): the message a refused call returns.</summary>
    /// <param name="what">The tool name, for the tools that stay open (the tool that records acceptance among them).</param>
    public static string? Refusal(string? what)
    {
        // Open tools pass even without a licence, and they skip the licence check.
        if (what is not null && TermsAcceptance.OpenTools.Contains(what, StringComparer.Ordinal)) return null;
        LicenceStatus status = Current;
        if (status.Valid) return null;
        string standing = LicenceStanding.Of(status, DateTime.UtcNow).Text;
        var reason = "MibeTia has no valid licence on this computer" +
            (standing.Length > 0 ? $" ({standing})" : string.Empty) +
            ", so it does not work with Tekla Structures: " + status.Reason + " ";
        // (the licence window is opened unless a named file is the one to fix)
        string cause;
        // A named file comes first, because opening the window would not help; only that file is
        // ever used.
        if (ConfiguredFile is not null)
            cause = $"The variable OBDEDOR_LICENCE_FILE names that file ({ConfiguredFile}), so only that file " +
                "is used: whoever set it (the user or IT) replaces the file or removes the variable. ";
        else if (LicenceWindowOpener.Open())
            cause = "A window titled 'MibeTia licence' opened on the user's desktop (it may be " +
                "behind other windows; it is in the taskbar). Ask the user to enter the account key " +
                "from the BelveVio email there (or paste a licence key, or open the licence.json " +
                "file), then repeat this request. ";
        else
            cause = "Ask the user to open the MibeTia licence window (the monitor's Settings > " +
                "Licence..., or Get started) and enter the account key from the BelveVio email there, or " +
                "install a licence key or file; the window alone opens with \"" +
                (LicenceWindowOpener.ExePath() ?? "MibeTia.exe") + "\" --licence. ";
        return reason + cause + "Tell the user; only obdedor_tool_groups, obdedor_find_tools and " +
            "obdedor_client_features answer until then.";
    }

    /// <summary>Whether the valid licence entitles the named feature ("*" is every feature).</summary>
    public static bool HasFeature(string key)
    {
        LicenceStatus status = Current;
        // "*" must match exactly, while other feature keys match regardless of case.
        return status.Valid && status.Payload is { } payload
            && (payload.Features.Contains(AllFeatures, StringComparer.Ordinal)
                || payload.Features.Contains(key, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Why one tool may not be used (null when it may): the tool belongs to a feature the licence does not
    /// include. A restriction on the <i>tool</i>, not the server: the licence stays valid for everything
    /// else.
    /// </summary>
    public static string? FeatureRefusal(string? toolName)
    {
        string? key = FeatureGates.KeyOf(toolName);
        // Tools without a gate, and gated tools the licence includes, return null.
        if (key is null || HasFeature(key)) return null;
        string? company = Current.Payload?.CompanyName;
        return $"{toolName} is part of {key}, not in your company's licence" +
            (company is null ? string.Empty : $" ({company})") +
            ". Nothing was done. Tell the user: BelveVio LLC adds a feature to the company's contract.";
    }

    /// <summary>One-line description of a read or absent licence, for the file log and the status tool.</summary>
    public static string Describe(LicenceStatus status)
    {
        if (status.Valid && status.Payload is { } payload)
            return $"{payload.Kind} for {payload.CompanyName}, updates until " +
                $"{LicenceDates.Text(payload.UpdatesUntil)}{(payload.Perpetual ? " (perpetual)" : string.Empty)}" +
                $"{(payload.ExpiresUtc is { } expires ? ", expires " + expires.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : string.Empty)}" +
                $"{(payload.Account is { } account ? ", account " + account : string.Empty)}";
        return "NOT VALID - " + status.Reason;
    }

    /// <summary>
    /// One line for the startup log, built from the same computation the monitor uses
    /// (<see cref="LicenceStanding"/>): release date, which kind of licence, until when, and how much
    /// time it has left or has been over.
    /// </summary>
    public static string StartupLine()
    {
        LicenceStatus status = Current;
        string standing = LicenceStanding.Of(status, DateTime.UtcNow).Text;
        return $"MibeTia {status.Stamp}, released {BuildInfo.ReleaseDateText}; " +
            $"licence: {Describe(status)}{(standing.Length > 0 ? " (" + standing + ")" : string.Empty)}" +
            $"{(status.Read?.File is { Length: > 0 } file ? " (file: " + file + ")" : string.Empty)}";
    }

    // (files are read again only when their stamps changed)
    private static LicenceStatus Check(DateTime nowUtc)
    {
        var account = Account;
        string seat = SeatIdentity.Current.Seat;
        PackIdentity? pack = PackIdentity.Current;
        DateTime? released = BuildInfo.ReleaseDate;
        DateTime today = Today(nowUtc);

        string? configured = ConfiguredFile;
        string[] files = configured is not null
            ? new[] { configured }
            : new[] { UserLicenceFile, OnlineLicenceFile, InstallLicenceFile };

        // (the developer test uses the compiled-in keys, whatever test keys are injected)
        _developerFound = files.Select(f => ReadKept(f, LicenceKeys.Public, string.Empty))
            .Any(r => r is { Payload.Kind: "developer" } && LicenceRules.EvaluateFor(
                r, string.Empty, account, seat, pack, released, today).Valid);

        // This is reset on every check, so once the variable is gone the test keys stop counting
        // at the next check.
        _keys = LicenceKeys.Public;
        string keysTag = string.Empty;
        // (test keys, when the test hooks allow them given whether a developer licence was found)
        string? injected = LooseningTestHooks.GetWhen("TEKLA_MCP_LICENCE_TEST_KEYS", _developerFound);
        if (injected is not null)
        {
            IReadOnlyDictionary<string, LicencePublicKey> test_keys =
                LicenceKeys.ParseTestKeys(injected, out _);
            if (test_keys.Count > 0)
            {
                _keys = LicenceKeys.With(test_keys);
                // The tag comes from a hash of the injected text, so each set of keys has its own
                // cache entries and changing the keys forces a new read.
                keysTag = "test:" + SeatIdentity.Sha256Hex(injected);
            }
        }

        LicenceStatus chosen;
        if (configured is not null)
        {
            // only the file it names counts, whatever it says: IT must be able to withdraw the WHOLE
            // software by removing the variable, so the user's own file must not answer for it
            LicenceStatus named = LicenceRules.EvaluateFor(
                ReadKept(configured, _keys, keysTag),
                $"OBDEDOR_LICENCE_FILE names {configured}, which does not exist", account, seat, pack, released, today);
            chosen = ClockRule(named, nowUtc);
        }
        else
        {
            string user = UserLicenceFile;
            string online = OnlineLicenceFile;
            string install = InstallLicenceFile;
            // The order is user profile, then online, then install folder; the clock rule judges
            // each one before it is chosen.
            chosen = ChooseJudged(
                ReadKept(user, _keys, keysTag), ReadKept(online, _keys, keysTag),
                ReadKept(install, _keys, keysTag),
                $"looked in {user}, {online} and {install}; OBDEDOR_LICENCE_FILE is not set",
                account, seat, pack, released, today, status => ClockRule(status, nowUtc));
            // This applies only when no file was found at all, and a record of the server ending
            // the online licence exists.
            if (chosen is { Valid: false, Code: "missing" } && OnlineLicence.ReadEnded() is { } ended)
            {
                // (the online licence was removed: say why, from the record the licence server's answer left)
                chosen = chosen with
                {
                    Code = ended.Code == "accountEnded" ? "accountEnded" : "seatReleased",
                    Reason = ended.Code == "accountEnded"
                        ? "The MibeTia account of this computer has ended (the subscription was cancelled or the trial ran out), so its online licence was removed. " +
                            (ended.Message.Length > 0 ? "The licence server said: " + ended.Message.TrimEnd('.') + ". " : string.Empty) +
                            "In the MibeTia licence window, Buy a subscription (or renew it with Manage subscription); this computer keeps its place in the account, so the licence comes back at the next refresh (Refresh now there, or the daily refresh)."
                        : "This computer's seat was released, so its online licence was removed. " +
                            (ended.Message.Length > 0 ? "The licence server said: " + ended.Message.TrimEnd('.') + ". " : string.Empty) +
                            "Enter the account key in the MibeTia licence window to take a seat again."
                };
            }
        }
        // This applies only to an expired online licence, and it adds to the reason rather than
        // replacing it.
        if (chosen is { Payload.IsOnline: true, Valid: false, Code: "expired" } && OnlineLicence.SecretUnknown)
            // (the licence server no longer knows this installation, so the account key must be entered again)
            chosen = chosen with
            {
                Reason = chosen.Reason + " The licence server no longer knows this installation: enter the " +
                    "account key again in the licence window."
            };
        return chosen;
    }

    /// <summary>
    /// A valid <i>online</i> licence is refused while the computer's clock is set before a time already
    /// seen on this computer (<see cref="ClockMark"/>); other licences, and ones not valid anyway, pass
    /// unchanged.
    /// </summary>
    private static LicenceStatus ClockRule(LicenceStatus status, DateTime nowUtc)
    {
        // Licences that are not online, and ones already invalid, pass unchanged.
        if (!status.Valid || status.Payload is not { IsOnline: true }) return status;
        // A null mark means the clock is not behind any time seen before.
        if (ClockMark.Behind(nowUtc, status.Payload.IssuedUtc?.UtcDateTime) is not { } mark) return status;
        return status with
        {
            Valid = false,
            Code = "clockBehind",
            Reason = "The computer's clock is set before " +
                mark.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) +
                " UTC, a time MibeTia " +
                $"has already seen on this computer, so the {status.Payload.KindText} cannot be checked. " +
                "Set the clock to the right date and time; if it is right already, click Refresh now in " +
                "the licence window (or wait for the daily refresh): when the licence server confirms the " +
                "time, the mark is reset."
        };
    }

    /// <summary>
    /// The user's licence when valid, else the install folder's; when neither is, the user's reason with
    /// the install folder's noted.
    /// </summary>
    internal static LicenceStatus Choose(
        LicenceRead? user, LicenceRead? install, string searched,
        string account, PackIdentity? pack, DateTime? releaseDate, DateTime nowUtc) =>
        ChooseTwo(user, install, searched, account, SeatIdentity.Current.Seat, pack, releaseDate, nowUtc);

    internal static LicenceStatus ChooseOnline(
        LicenceRead? user, LicenceRead? online, LicenceRead? install, string searched,
        string account, string seat, PackIdentity? pack, DateTime? releaseDate, DateTime nowUtc) =>
        ChooseJudged(user, online, install, searched, account, seat, pack, releaseDate, nowUtc, null);

    private static LicenceStatus ChooseJudged(
        LicenceRead? user, LicenceRead? online, LicenceRead? install, string searched,
        string account, string seat, PackIdentity? pack, DateTime? releaseDate, DateTime nowUtc,
        Func<LicenceStatus, LicenceStatus>? judge)
    {
        LicenceStatus? userJudged = Judge(user, searched, account, seat, pack, releaseDate, nowUtc, judge);
        if (userJudged is { Valid: true }) return userJudged;
        LicenceStatus? onlineJudged = Judge(online, searched, account, seat, pack, releaseDate, nowUtc, judge);
        if (onlineJudged is { Valid: true }) return onlineJudged;
        LicenceStatus hand = ChooseTwo(user, install, searched, account, seat, pack, releaseDate, nowUtc, judge);
        // When the user and install files both fail but an online file was read, the online file's
        // reason is reported.
        return hand.Valid || onlineJudged is null ? hand : onlineJudged;
    }

    private static LicenceStatus? Judge(
        LicenceRead? read, string searched, string account, string seat, PackIdentity? pack,
        DateTime? releaseDate, DateTime nowUtc, Func<LicenceStatus, LicenceStatus>? judge)
    {
        if (read is null) return null;
        LicenceStatus status = LicenceRules.EvaluateFor(read, searched, account, seat, pack, releaseDate,
            nowUtc);
        return judge is null ? status : judge(status);
    }

    private static LicenceStatus ChooseTwo(
        LicenceRead? user, LicenceRead? install, string searched, string account, string seat,
        PackIdentity? pack, DateTime? releaseDate, DateTime nowUtc, Func<LicenceStatus, LicenceStatus>? judge = null)
    {
        LicenceStatus? userJudged = Judge(user, searched, account, seat, pack, releaseDate, nowUtc, judge);
        if (userJudged is { Valid: true }) return userJudged;
        LicenceStatus? installJudged = Judge(install, searched, account, seat, pack, releaseDate, nowUtc, judge);
        if (installJudged is { Valid: true }) return installJudged;
        // If both failed, the user file's reason is kept and the install file's reason is appended
        // to it.
        if (userJudged is not null)
            return installJudged is null
                ? userJudged
                : userJudged with
                {
                    Reason = userJudged.Reason + $" (The licence bundled in {install!.File} does not apply " +
                        $"here either: {LicenceInstall.PlainReason(installJudged)})"
                };
        // When neither file exists, evaluating a null read gives the "searched" text as the
        // reason.
        return installJudged ?? LicenceRules.EvaluateFor(null, searched, account, seat, pack, releaseDate, nowUtc);
    }

    // (the stamp is taken before the read so a file replaced while reading is re-read next second rather
    // than keeping a stale result alive)
    private static LicenceRead? ReadKept(string file, IReadOnlyDictionary<string, LicencePublicKey> keys,
        string keysTag)
    {
        FileStamp stamp = FileStamp.Of(file);
        // The same file read with a different key set gets its own entry.
        string key = keysTag.Length == 0 ? file : file + "|" + keysTag;
        if (!stamp.Exists)
        {
            // A file that has been deleted drops its cached read.
            Reads.Remove(key);
            return null;
        }
        if (Reads.TryGetValue(key, out var cached) && cached.Stamp.Equals(stamp)) return cached.Read;
        // (a file that cannot be opened just now (being rewritten, say) is read again next time rather
        // than remembered as unreadable)
        try
        {
            var read = LicenceFile.Verify(file, File.ReadAllText(file), keys);
            Reads[key] = (stamp, read);
            return read;
        }
        catch (Exception ex) when (IsFileAccess(ex))
        {
            // A failure to open the file is not cached, so it is retried at the next check.
            Reads.Remove(key);
            return new LicenceRead(file, null,
                $"it cannot be read just now ({ex.GetType().Name}: {ex.Message})");
        }
        catch (Exception ex)
        {
            var read = new LicenceRead(file, null, $"it cannot be read ({ex.GetType().Name}: {ex.Message})");
            // Other failures, such as content that cannot be parsed, are cached until the file's
            // stamp changes.
            Reads[key] = (stamp, read);
            return read;
        }
    }

    private static bool IsFileAccess(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or SecurityException;

    // (the test day, at noon UTC, counts only when it lies after now: the hook can bring an expiry
    // forward, never put one off)
    internal static DateTime Today(DateTime nowUtc)
    {
        DateTime? test = LicenceDates.TryParseDate(EnvVars.Get(TestTodayVariable), out DateTime parsed)
            ? parsed
            : null;
        DateTime testDay = test is null ? default : DateTime.SpecifyKind(test.Value.AddHours(12),
            DateTimeKind.Utc);
        // For example, a test day of "20300101" gives noon UTC that day, but only if that is later
        // than now; otherwise the real time is used.
        return test is not null && testDay > nowUtc ? testDay : nowUtc;
    }
}
