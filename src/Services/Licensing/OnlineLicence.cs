using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>
    /// Online licence file and stored activation, kept in the licence folder:
    ///   online.json               the last accepted envelope from the server
    ///   online.secret             the long-lived secret, encrypted with DPAPI (CurrentUser)
    ///   online-account.json       the account data
    ///   online-ended.json         the terminal state of the last server answer
    ///   online-refresh.json       record of the last refresh attempts (diagnostics)
    /// </summary>
    public static class OnlineLicence
    {
        // DPAPI entropy for the stored secret.
        private static readonly byte[] SecretEntropy =
            Encoding.UTF8.GetBytes("obdedor-online-secret-v1");

        /// <summary>
        /// The licence folder under ServerPaths.Home.
        /// </summary>
        public static string Folder
        {
            get { return Path.Combine(ServerPaths.Home, "licence"); }
        }

        public static string LicenceFile { get { return Path.Combine(Folder, "online.json"); } }
        public static string SecretFile { get { return Path.Combine(Folder, "online.secret"); } }
        public static string AccountFile { get { return Path.Combine(Folder, "online-account.json"); } }
        public static string EndedFile { get { return Path.Combine(Folder, "online-ended.json"); } }
        public static string RefreshStateFile { get { return Path.Combine(Folder, "online-refresh.json"); } }

        /// <summary>True once there is a stored secret for this Windows user.</summary>
        public static bool HasSecret { get { return File.Exists(SecretFile); } }

        /// <summary>Reads the stored secret (DPAPI blob → UTF-8 text). Null when there is none or it
        /// can't be read (another Windows user's blob, damaged).</summary>
        public static string ReadSecret()
        {
            try
            {
                if (!File.Exists(SecretFile)) return null;
                // The entropy must match the bytes used in SaveActivation; a blob written with
                // other entropy or by another Windows user fails to unprotect and lands in the
                // catch as null.
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(SecretFile), SecretEntropy,
                    DataProtectionScope.CurrentUser);
                // Trim strips whitespace around the stored text, so a blob holding only blanks
                // reads as no secret, like a missing file.
                var text = Encoding.UTF8.GetString(plain).Trim();
                return text.Length == 0 ? null : text;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Saves an activation: the secret is written FIRST, then the envelope, then the account data;
        /// a new activation removes an old terminal line. Returns false when anything fails.
        /// </summary>
        public static bool SaveActivation(string envelopeJson, string secret, AccountInfo account)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var protectedSecret = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), SecretEntropy,
                    DataProtectionScope.CurrentUser);
                // The secret goes first: if a later write fails, no envelope is left on disk
                // without the secret that belongs to it, and the method returns false.
                WriteAtomic(SecretFile, protectedSecret);
                // UTF8Encoding(false) writes no byte order mark, so the file holds exactly the
                // envelope text.
                WriteAtomic(LicenceFile, new UTF8Encoding(false).GetBytes(envelopeJson));
                if (account != null) SaveAccount(account);
                // Runs only after every earlier write has succeeded, so a failed activation leaves
                // any previous terminal line in place.
                TryDelete(EndedFile); // a new activation replaces an old terminal line
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Saves a new envelope WITHOUT a new secret (refresh). Removes the terminal line
        /// like SaveActivation. Returns true when the envelope is written.</summary>
        public static bool SaveLicence(string envelopeJson, AccountInfo account)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // The stored secret is left as it is; a refresh changes only the envelope, the
                // account data and the terminal line.
                WriteAtomic(LicenceFile, new UTF8Encoding(false).GetBytes(envelopeJson));
                if (account != null) SaveAccount(account);
                TryDelete(EndedFile);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Writes the account data (online-account.json).</summary>
        public static void SaveAccount(AccountInfo account)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // A null account throws here and is swallowed by the catch, so callers test for
                // null first.
                WriteAtomic(AccountFile, new UTF8Encoding(false).GetBytes(account.ToJson()));
            }
            catch (Exception) { /* the account data simply goes away */ }
        }

        public static AccountInfo ReadAccount()
        {
            try
            {
                if (!File.Exists(AccountFile)) return null;
                using (var doc = JsonDocument.Parse(File.ReadAllText(AccountFile)))
                    return AccountInfo.From(doc.RootElement);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A TERMINAL answer from the server: the envelope and the account data are removed; unless
        /// the code is accountEnded, the secret and the refresh record are removed too. The code,
        /// message and time are saved in online-ended.json, then the licence state is refreshed.
        /// </summary>
        public static void Remove(string code, string message)
        {
            TryDelete(LicenceFile);
            TryDelete(AccountFile);
            // accountEnded keeps the secret and the refresh record, so HasSecret stays true; every
            // other code clears both.
            if (code != "accountEnded")
            {
                TryDelete(SecretFile);
                TryDelete(RefreshStateFile);
            }
            // The deletes above run before this block, so a failure in writing the line still
            // leaves the activation removed.
            try
            {
                Directory.CreateDirectory(Folder);
                using (var ms = new MemoryStream())
                {
                    using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                    {
                        writer.WriteStartObject();
                        writer.WriteString("code", code);
                        writer.WriteString("message", message);
                        writer.WriteString("utc", OnlineJson.InstantText(DateTimeOffset.UtcNow));
                        writer.WriteEndObject();
                    }
                    WriteAtomic(EndedFile, ms.ToArray());
                }
            }
            catch (Exception) { /* the activation is gone anyway; only the saved line is lost */ }
            // Called after the file changes so the refreshed state reflects them, whether or not
            // the terminal line was saved.
            Licence.Refresh();
        }

        /// <summary>True when the last recorded refresh problem starts with "secretUnknown".</summary>
        public static bool SecretUnknown
        {
            get
            {
                // ReadRefreshState never returns null, so there is no null check on refresh
                // itself.
                var refresh = ReadRefreshState();
                // Ordinal prefix match: "secretUnknown" followed by any detail still counts.
                return refresh.LastProblem != null && refresh.LastProblem.StartsWith("secretUnknown", StringComparison.Ordinal);
            }
        }

        /// <summary>The saved terminal line, or null (none saved, or unreadable).</summary>
        public static OnlineEnded ReadEnded()
        {
            try
            {
                if (!File.Exists(EndedFile)) return null;
                using (var doc = JsonDocument.Parse(File.ReadAllText(EndedFile)))
                {
                    var root = doc.RootElement;
                    return new OnlineEnded(
                        OnlineJson.Text(root, "code") ?? "released",
                        OnlineJson.Text(root, "message") ?? string.Empty,
                        OnlineJson.Instant(root, "utc") ?? DateTimeOffset.MinValue);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>Reads the refresh record. A broken file = an empty record — and is overwritten
        /// with the next attempt.</summary>
        public static RefreshState ReadRefreshState()
        {
            try
            {
                if (!File.Exists(RefreshStateFile)) return new RefreshState(null, null, null);
                using (var doc = JsonDocument.Parse(File.ReadAllText(RefreshStateFile)))
                {
                    var root = doc.RootElement;
                    return new RefreshState(
                        OnlineJson.Instant(root, "lastAttemptUtc"),
                        OnlineJson.Instant(root, "lastSuccessUtc"),
                        OnlineJson.Text(root, "lastProblem"));
                }
            }
            catch (Exception) { return new RefreshState(null, null, null); }
        }

        public static void WriteRefreshState(RefreshState state)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                using (var ms = new MemoryStream())
                {
                    using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                    {
                        writer.WriteStartObject();
                        OnlineJson.WriteNullable(writer, "lastAttemptUtc", OnlineJson.InstantText(state.LastAttemptUtc));
                        OnlineJson.WriteNullable(writer, "lastSuccessUtc", OnlineJson.InstantText(state.LastSuccessUtc));
                        OnlineJson.WriteNullable(writer, "lastProblem", state.LastProblem);
                        writer.WriteEndObject();
                    }
                    WriteAtomic(RefreshStateFile, ms.ToArray());
                }
            }
            catch (Exception) { /* a diagnostics record; the licence is otherwise unaffected */ }
        }

        /// <summary>Writes to a temporary file beside the target, then replaces or moves it into place.</summary>
        internal static void WriteAtomic(string file, byte[] bytes)
        {
            // A fresh GUID per call keeps concurrent writers of the same target from sharing a
            // temp file.
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, bytes);
            try
            {
                // File.Replace needs an existing target and File.Move fails if the target exists,
                // so the branch picks whichever fits.
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
            }
            finally
            {
                // Clears the temp file if the replace or move threw; on success it is already
                // gone.
                if (File.Exists(temp)) TryDelete(temp);
            }
        }

        internal static void TryDelete(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); }
            catch (Exception) { /* no leftovers, no drama */ }
        }
    }
}
