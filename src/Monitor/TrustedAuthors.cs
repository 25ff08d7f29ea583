/*
 * Adds an account to the approvals.trustedAuthors list in the config file, and checks trust
 * against ApprovalPolicy.Current. Add loads the target file, normalizes the existing entries and
 * writes the list back. It then calls ApprovalPolicy.Follow on the file and polls for up to about
 * 1.5 s until IsTrusted sees the account. Question builds the confirmation text naming that file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Keeps authors trusted in approvals.trustedAuthors of the config file:
    /// their connection plug-ins and saved tools are approved automatically.
    /// </summary>
    internal static class TrustedAuthors
    {
        /// <summary>Adds the account; null on success, an error text otherwise.</summary>
        public static string? Add(string? configFile, string account)
        {
            try
            {
                string file = ConfigFileEditor.TargetPath(configFile);
                TeklaMcpServerConfig config = ConfigFileEditor.Load(file, out string? problem);
                // Nothing is written when the file could not be read.
                if (problem != null)
                    return file + " cannot be read (" + problem + "); trust was not saved.";
                // A missing list counts as empty. Blank entries are dropped and the rest trimmed,
                // so the saved list is also cleaned of these.
                var entries = (config.Approvals?.TrustedAuthors ?? new List<string>())
                    .Where(entry => !string.IsNullOrWhiteSpace(entry))
                    .Select(entry => entry.Trim())
                    .ToList();
                // The duplicate check is trimmed and case-insensitive; an existing entry returns
                // success without writing.
                if (entries.Contains(account.Trim(), StringComparer.OrdinalIgnoreCase))
                    return null;
                entries.Add(account.Trim());
                // Only the dotted approvals.trustedAuthors key is passed to Save.
                ConfigFileEditor.Save(file, new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["approvals.trustedAuthors"] = entries,
                });
                ApprovalPolicy.Follow(file);
                // Sleeps in 100 ms steps, at most 15 times, until the policy reports the account
                // as trusted. Success is returned even if that never happens within the wait.
                for (int waited = 0; waited < 1500 && !IsTrusted(account); waited += 100)
                    Thread.Sleep(100);
                return null;
            }
            catch (Exception error)
            {
                return "Trust could not be saved: " + error.Message;
            }
        }

        /// <summary>True when this account is trusted on this PC.</summary>
        public static bool IsTrusted(string account) => !string.IsNullOrWhiteSpace(account)
            && ApprovalPolicy.Current.TrustedAuthors.Contains(account.Trim(), StringComparer.OrdinalIgnoreCase);

        /// <summary>The confirmation text for trusting this account.</summary>
        public static string Question(string who, string account, string authorCheck, string configFile) =>
            "Trust " + who + " (" + account + ")?\r\n\r\n"
            + "Their connection plug-ins and saved tools will then be approved automatically on this PC, whenever the author check of the file is verified (this one: "
            + authorCheck + "), and they run on this PC (plug-ins inside Tekla Structures). This adds " + account
            + " to approvals.trustedAuthors in " + ConfigFileEditor.TargetPath(configFile) + "; remove it there (Settings > Sharing) to stop.";
    }
}
