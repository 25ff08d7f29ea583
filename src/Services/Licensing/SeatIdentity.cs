using Microsoft.Win32;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>
    /// Which machine and which Windows user this server is running for.
    /// <para>
    /// The plugin pack is licensed per seat, and the same Windows user is the same seat wherever
    /// the server is started, so nothing here depends on a transport or a launch variable: the MCP
    /// server, the editor bridge and the CLI all read the same account the same way. Identification
    /// therefore comes from the operating system, not from the environment, and cannot fail to appear
    /// when one launcher forgets to pass it along.
    /// </para>
    /// <para>
    /// The Windows <c>MachineGuid</c> and the account's SID leave this class only as digests -
    /// issued licences carry these same digests and the server recomputes them, so a leaked digest
    /// identifies a seat no more than the licence already does.
    /// </para>
    /// </summary>
    public sealed class SeatIdentity
    {
        private static readonly System.Lazy<SeatIdentity> Read =
            new System.Lazy<SeatIdentity>(ReadNow);

        /// <summary>
        /// Environment variable a dev build can set to <c>1</c> or <c>true</c> to pretend the seat
        /// could not be read, so the dev cockpit's 'Start here' and the not-identified message can
        /// be seen without a profile where it actually fails. Nothing sets it in production.
        /// </summary>
        public const string NoSeatTestVariable = "TEKLA_MCP_TEST_NO_SEAT";

        private SeatIdentity(string machine, string seat, string pcName, string windowsUser,
            string problem)
        {
            Machine = machine;
            Seat = seat;
            PcName = pcName;
            WindowsUser = windowsUser;
            Problem = problem;
        }

        /// <summary>
        /// This process's identity, read once: it cannot change without the process restarting, and
        /// the plugin-scan asks for it once per connection, where even an indirect registry read
        /// shows up.
        /// </summary>
        public static SeatIdentity Current
        {
            get
            {
                // Checked on every call, not cached, so the hook can be set or cleared without a
                // restart; only "1" and "true" exactly, after trimming, switch it on.
                string f = EnvVars.Get(NoSeatTestVariable)?.Trim();
                if (f == "1" || f == "true")
                {
                    // The real read still happens, so the report keeps the true PC name and user
                    // even while the seat is withheld.
                    var real = Read.Value;
                    return new SeatIdentity(null, null, real.PcName, real.WindowsUser,
                        "the seat test hook is set (" + NoSeatTestVariable + ")");
                }
                return Read.Value;
            }
        }

        /// <summary>The SHA-256 of the machine's <c>MachineGuid</c>, or null when Windows has none.</summary>
        public string Machine { get; }

        /// <summary>
        /// The SHA-256 of the machine's <c>MachineGuid</c> and the account's SID together, or null
        /// when either could not be read.
        /// </summary>
        public string Seat { get; }

        /// <summary>The machine's name, for the Start here report only.</summary>
        public string PcName { get; }

        /// <summary>The account in <c>DOMAIN\User</c> form, for the Start here report only.</summary>
        public string WindowsUser { get; }

        /// <summary>Why the seat could not be read, or null when this process has one.</summary>
        public string Problem { get; }

        /// <summary>
        /// The SHA-256 of a Windows <c>MachineGuid</c>, the same way the licence and its renewals
        /// name the machine.
        /// </summary>
        public static string MachineHash(string machineGuid)
        {
            // The prefix and the trimmed lower-case GUID must stay byte for byte as issued
            // licences computed them; any change makes every existing licence name a different
            // machine.
            return Sha256Hex("obdedor-machine-v1|" + machineGuid.Trim().ToLowerInvariant());
        }

        /// <summary>
        /// The SHA-256 of a machine's <c>MachineGuid</c> and an account's SID, the same way the
        /// licence and its renewals name a seat.
        /// </summary>
        public static string SeatHash(string machineGuid, string sid)
        {
            // The GUID is lower-cased and the SID upper-cased before hashing, so the same seat
            // hashes the same however Windows cases either; changing either rule breaks all issued
            // seats.
            return Sha256Hex("obdedor-seat-v1|" + machineGuid.Trim().ToLowerInvariant()
                + "|" + sid.Trim().ToUpperInvariant());
        }

        /// <summary>
        /// The SHA-256 of UTF-8 <paramref name="text"/>, as the 64 lower-case hex characters used in
        /// the licence and its renewals.
        /// </summary>
        internal static string Sha256Hex(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest)
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        private static SeatIdentity ReadNow()
        {
            // Name and user are for display only, so a failure shows "?" instead of stopping the
            // seat read.
            string pc = Safe(() => Environment.MachineName) ?? "?";
            string user = Safe(() => Environment.UserDomainName + "\\" + Environment.UserName) ?? "?";
            string guid = null;
            string sid = null;
            string problem = null;

            try
            {
                // The 64-bit view is asked for explicitly so a 32-bit process reads the same
                // MachineGuid as a 64-bit one, rather than a redirected key.
                using (var hive = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    guid = (key?.GetValue("MachineGuid") as string)?.Trim().ToLowerInvariant();
                    if (string.IsNullOrEmpty(guid))
                    {
                        problem = "Windows has no MachineGuid in HKLM\\SOFTWARE\\Microsoft\\Cryptography";
                        // An empty GUID is reset to null so the hashes below treat it as unread
                        // rather than hashing an empty value.
                        guid = null;
                    }
                }
            }
            catch (Exception e)
            {
                problem = "the Windows MachineGuid could not be read (" + e.GetType().Name + ": " + e.Message + ")";
            }

            try
            {
                // GetCurrent() reads the Windows token (GetTokenInformation), not LookupAccountName,
                // which walks the domain tree and can stop answering.
                using (WindowsIdentity me = WindowsIdentity.GetCurrent())
                {
                    sid = me.User?.Value?.Trim().ToUpperInvariant();
                    if (string.IsNullOrEmpty(sid))
                    {
                        // The machine problem, when there is one, is kept, so the report names the
                        // first thing that failed.
                        if (problem == null) problem = "the Windows user's SID could not be read";
                        sid = null;
                    }
                }
            }
            catch (Exception e)
            {
                if (problem == null)
                    problem = "the Windows user's SID could not be read (" + e.GetType().Name + ": " + e.Message + ")";
            }

            var machine = guid == null ? null : MachineHash(guid);
            // A seat needs both values; with only the GUID the machine hash is still given but the
            // seat is null.
            var seat = guid == null || sid == null ? null : SeatHash(guid, sid);
            return new SeatIdentity(machine, seat, pc, user,
                seat != null ? null : problem ?? "the seat could not be read");
        }

        private static string Safe(Func<string> read)
        {
            try { return read(); } catch (Exception) { return null; }
        }
    }
}
