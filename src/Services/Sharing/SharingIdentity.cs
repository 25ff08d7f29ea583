using System;
using TeklaMcpServer.Services.Licensing;

namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>
    /// Works out who this session is and matches or describes people by account, user name or shown
    /// name, always ignoring case and surrounding spaces.
    /// </summary>
    public static class SharingIdentity
    {
        /// <summary>The variable a unit test sets, so the suite can answer as a different person.</summary>
        public const string TestAccountVariable = "TEKLA_MCP_TEST_ACCOUNT";

        public static SharingPerson Current
        {
            get
            {
                string account = Account();
                string user = UserOf(account);
                string display = SharingSettings.Current.DisplayName;
                // A blank shown name in the settings falls back to the user name, so DisplayName
                // is never empty while the account has a user part.
                string name = string.IsNullOrWhiteSpace(display) ? user : display.Trim();
                return new SharingPerson(account, user, name, MachineName());
            }
        }

        /// <summary>
        /// DOMAIN\user of this Windows session: one Windows session is one builder.  A test can set
        /// another account through the test variable.
        /// </summary>
        private static string Account()
        {
            string test = TestAccount();
            // A set test account replaces the Windows account everywhere Account() is used,
            // including IsMe and "me" filters.
            if (test != null) return test;
            return Environment.UserDomainName + "\\" + Environment.UserName;
        }

        private static string TestAccount()
        {
            string account = LooseningTestHooks.Get(TestAccountVariable);
            return string.IsNullOrWhiteSpace(account) ? null : account.Trim();
        }

        /// <summary>This session's Windows account, as DOMAIN\user.</summary>
        public static string WindowsAccount => Environment.UserDomainName + "\\" + Environment.UserName;

        /// <summary>
        /// A blank account is never this session, even when the test account is set.
        /// </summary>
        public static bool IsMe(string account) =>
            !string.IsNullOrWhiteSpace(account) && string.Equals(account.Trim(), Account(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Does caused_by/assignee/"who" mean this record?  An account matches whole or by user name;
        /// "me" (assignee="me" is the documented way to ask for yours) matches this session.
        /// </summary>
        public static bool Matches(string account, string displayName, string filter)
        {
            // An empty filter matches every record.
            if (string.IsNullOrWhiteSpace(filter)) return true;
            string query = filter.Trim();
            if (string.Equals(query, "me", StringComparison.OrdinalIgnoreCase)) return IsMe(account);

            // "DOMAIN\ann" matches the filter "ann" by user name; a filter "DOMAIN\ann" also
            // matches the account whole.
            return (!string.IsNullOrWhiteSpace(account) && (Same(account, query) || Same(UserOf(account), query)))
                || (!string.IsNullOrWhiteSpace(displayName) && Same(displayName, query));
        }

        /// <summary>The user part of DOMAIN\user.</summary>
        public static string UserOf(string account)
        {
            // Only the last backslash splits, so "a\b\c" gives "c"; an account with no backslash
            // is its own user name.
            string trimmed = account.Trim();
            int slash = trimmed.LastIndexOf('\\');
            return slash < 0 ? trimmed : trimmed.Substring(slash + 1);
        }

        /// <summary>What people are shown: "Name (ACCT\user)", with a name we know of, else the account.</summary>
        public static string Describe(string account, string displayName)
        {
            if (string.IsNullOrWhiteSpace(account)) return string.IsNullOrWhiteSpace(displayName) ? "someone" : displayName;
            // A shown name equal to the account is not repeated, so "ann" with account "ann" shows
            // just "ann".
            return string.IsNullOrWhiteSpace(displayName) || Same(displayName, account)
                ? account
                : displayName + " (" + account + ")";
        }

        private static string MachineName()
        {
            // A failure reading the machine name gives "unknown" rather than breaking the
            // identity.
            try { return Environment.MachineName; } catch (Exception) { return "unknown"; }
        }

        private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
