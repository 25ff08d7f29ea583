using System.Collections.Generic;
using System.Windows.Forms;
using System;
using System.Linq;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services.ClientRegistration;
using TeklaMcpServer.Services.Licensing;
using TeklaMcpServer.Services.Updates;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One line in the setup progress list: a task, whether it is done, and what
    /// that means right now.
    /// </summary>
    public sealed record SetupStep(
        SetupStepKind Kind,
        string Title,
        bool Done,
        string Status,
        string Button,
        string LinkText = null,
        string LinkUrl = null);

    /// <summary>
    /// The current state of the things setup checks.
    /// Read from the real files when the window opens, and read again right
    /// after the window does something, so the list never shows stale answers.
    /// </summary>
    public sealed record SetupFacts(
        string TermsVersion,
        string TermsProblem,
        bool TermsAccepted,
        bool LicenceValid,
        string LicenceText,
        bool LicenceFromVariable,
        IReadOnlyList<string> ConnectedAssistants,
        IReadOnlyList<string> AssistantsNeedingRepair,
        bool ProgramInstalled,
        string UpdatesText = null,
        string LicenceStanding = null,
        bool AccountKeyOffered = false);

    /// <summary>
    /// What setup still has to do, after the product is installed: read and
    /// accept the terms, enter a licence, connect the AI assistants. Updates
    /// are kept in the same list because they are the same kind of
    /// while-the-program-is-running upkeep as the licence.
    ///
    /// This class works out what each one is, in words. It never changes
    /// anything.
    /// </summary>
    public static class SetupProgress
    {
        /// <summary>The command line that opens this window instead of the monitor.</summary>
        public const string WindowFlag = "--setup";

        /// <summary>The window's title.</summary>
        public const string WindowTitle = "MibeTia: Get started";

        /// <summary>The link line, so the window and the terminal messages say it the same way.</summary>
        public const string TrialLinkText = "No account key yet? Start a free 5-day trial on the BelveVio website";

        /// <summary>
        /// The steps, with their current state, in the order a new user should
        /// do them.
        /// </summary>
        public static IReadOnlyList<SetupStep> Steps(SetupFacts facts)
        {
            // A null version means the terms could not be loaded at all, so reinstalling is the
            // only advice; a blank problem text falls back to a generic sentence.
            var termsStatus = facts.TermsVersion == null
                ? ((facts.TermsProblem == null || facts.TermsProblem.Trim().Length == 0
                        ? "The terms could not be read."
                        : facts.TermsProblem.Trim().TrimEnd('.') + ".") + " Install MibeTia again.")
                : facts.TermsAccepted
                    ? "Accepted (version " + facts.TermsVersion + ")."
                    : "Not accepted yet (version " + facts.TermsVersion
                        + "). Read the terms and accept them to use MibeTia.";

            // The licence's standing is added on to the licence text, never asked to replace it. When the text
            // already says the standing in its own words, it is not said twice.
            var standing = facts.LicenceStanding;
            // The standing is only added when it is non-blank and the licence text does not
            // already contain it, ignoring case; a trailing full stop is dropped so the sentence
            // below can add its own.
            var standingDistinct = standing != null && standing.Trim().Length > 0
                && facts.LicenceText.IndexOf(standing.Trim(), StringComparison.OrdinalIgnoreCase) < 0
                ? standing.Trim().TrimEnd('.')
                : null;
            // A valid licence reads "Valid: <text>; <standing>." and an invalid one "No valid
            // licence yet (<standing>): <text>." followed by what to do, so both carry the same
            // two parts in a different order.
            var licenceStatus = facts.LicenceValid
                ? "Valid: " + facts.LicenceText.TrimEnd('.') + (standingDistinct == null ? "." : "; " + standingDistinct + ".")
                : "No valid licence yet" + (standingDistinct == null ? string.Empty : " (" + standingDistinct + ")")
                    + ": " + facts.LicenceText.Trim().TrimEnd('.') + ". "
                    + (facts.AccountKeyOffered
                        ? "Enter the account key from your email (or paste a licence key)."
                        : "Paste the licence key from your email, or open the licence file.");

            // Appended after either wording, because a configured file changes where servers look
            // whatever the licence state is.
            if (facts.LicenceFromVariable)
                licenceStatus += " OBDEDOR_LICENCE_FILE is set, so servers read only that file.";

            var licenceButton = facts.LicenceValid ? "Licence..." : (facts.AccountKeyOffered ? "Enter the account key..." : "Install a licence...");
            // The trial link only appears while there is no valid licence and an account key can
            // be entered; the link URL below is set from this, so both are null together.
            var licenceLinkText = !facts.LicenceValid && facts.AccountKeyOffered ? TrialLinkText : null;

            var assistantsStatus = facts.ConnectedAssistants.Count == 0
                ? (facts.ProgramInstalled
                    ? "None connected yet. Connect the AI assistants you use."
                    : "None connected yet. Connecting needs MibeTia installed with its setup.")
                : "Connected: " + string.Join(", ", facts.ConnectedAssistants) + ".";
            // Repair is added after the connected list, so an assistant can be listed as needing
            // repair while others are connected.
            if (facts.AssistantsNeedingRepair.Count > 0)
                assistantsStatus += " Needs repair: " + string.Join(", ", facts.AssistantsNeedingRepair) + ".";

            // Updates is always marked done, so Next and Summary never point at it; the order here
            // is the order a new user works through.
            return new[]
            {
                new SetupStep(SetupStepKind.Terms, "Terms of use",
                    facts.TermsVersion != null && facts.TermsAccepted,
                    termsStatus, "Read the terms..."),
                new SetupStep(SetupStepKind.Licence, "Licence",
                    facts.LicenceValid,
                    licenceStatus, licenceButton, licenceLinkText, licenceLinkText == null ? null : "https://vendor.example/#trial"),
                new SetupStep(SetupStepKind.Assistants, "AI assistants",
                    facts.ConnectedAssistants.Count > 0 && facts.AssistantsNeedingRepair.Count == 0,
                    assistantsStatus, "Connect assistants..."),
                new SetupStep(SetupStepKind.Updates, "Updates", true,
                    facts.UpdatesText ?? "MibeTia looks for a new version once a week while the monitor is open and shows it at the top of the monitor. Nothing is installed until you click Install.",
                    "Updates..."),
            };
        }

        /// <summary>The first step that still needs doing, or null when everything is done.</summary>
        public static SetupStep Next(IReadOnlyList<SetupStep> steps)
            => steps.FirstOrDefault(s => !s.Done);

        /// <summary>A short summary line under the list.</summary>
        public static string Summary(IReadOnlyList<SetupStep> steps)
        {
            // Titles are listed in step order, so the summary names outstanding work in the same
            // order as the list.
            var outstanding = steps.Where(s => !s.Done).Select(s => s.Title).ToList();

            if (outstanding.Count == 0)
                return "Everything is set. Restart your AI assistant, start a new chat, and ask it to work with Tekla Structures.";

            return "Still to do: " + string.Join(", ", outstanding)
                + ". You can close this window and come back later: monitor window, Settings > Get started..., or run MibeTia.exe --setup.";
        }

        /// <summary>
        /// Reads the real state: the terms file, the licence, every known AI
        /// assistant's registration and the update setting. Cheap, so the
        /// window re-reads it after each thing it does.
        /// </summary>
        public static SetupFacts Read()
        {
            string termsVersion = null;
            string termsProblem = null;
            var accepted = false;
            try
            {
                // A failed load leaves the version null and may leave a problem text; an exception
                // is caught so the other steps are still read.
                var terms = TermsAcceptance.Load(out termsProblem);
                termsVersion = terms?.Version;
                // Acceptance is only checked when terms were loaded, so a missing file counts as
                // not accepted.
                accepted = terms != null && TermsAcceptance.IsAccepted(terms);
            }
            catch (Exception ex)
            {
                termsProblem = ex.Message;
            }

            var licenceValid = false;
            string licenceText;
            var fromVariable = false;
            string licenceStanding = null;
            var accountKeyOffered = false;
            try
            {
                // Refreshed first so the window reflects a licence installed a moment ago.
                Licence.Refresh();
                var status = Licence.Current;
                licenceValid = status.Valid;
                // A valid licence with a payload is described from its payload, anything else from the plain
                // reason, and a blank description never appears as the status line.
                licenceText = status.Valid && status.Payload != null
                    ? LicenceInstall.Summary(status.Payload)
                    : LicenceInstall.PlainReason(status);
                // A blank reason would leave "Valid: ." or ": ." in the status line, so an empty
                // description is replaced.
                if (licenceText.Trim().Length == 0)
                    licenceText = "no licence file was found";
                fromVariable = Licence.ConfiguredFile != null;
                // A missing licence has no standing worth stating, so only other codes get one.
                if (status.Code != "missing")
                    licenceStanding = LicenceStanding.Of(status, DateTime.UtcNow).Text;
                accountKeyOffered = LicenceService.Available && Licence.HandIssuedWins() == null;
            }
            catch (Exception ex)
            {
                // Any failure leaves the licence invalid with this text; standing and the
                // account-key offer keep their defaults.
                licenceText = "the licence could not be checked (" + ex.Message + ")";
            }

            var connected = new List<string>();
            var repair = new List<string>();
            var registered = false;
            try
            {
                var registerContext = RegistrationContext.FromEnvironment().QuickCheck();
                // A null exe path means the program is not installed with its setup, which changes
                // the assistants hint.
                registered = registerContext.ExePath != null;
                foreach (var registrar in ClientRegistry.All)
                {
                    // No record means this program has never been wired into that
                    // client by MibeTia, so we should not guess about it.
                    if (RegistrationRecord.Get(registerContext.DataHome, registrar.Name) == null) continue;
                    // Assistants in any other state are left out of both lists.
                    var status = ClientRegistrationService.Detect(registrar, registerContext);
                    if (status.State == ClientState.Connected) connected.Add(status.DisplayName);
                    else if (status.State == ClientState.NeedsRepair) repair.Add(status.DisplayName);
                }
            }
            catch (Exception)
            {
                // An unexpected failure never empties the window.
            }

            // How often the monitor looks for a new version, so setup says the true thing instead of promising a
            // check the customer switched off.
            string updatesText = null;
            // Any failure here leaves the text null, so the step falls back to the weekly default
            // wording.
            try
            {
                var cfg = TeklaMcpServerConfig.Load(TeklaMcpServerConfig.ResolveConfigFilePath(), out _);
                var interval = UpdateService.Interval(cfg, out _);
                updatesText = interval == UpdateInterval.Never
                    ? "Update checks are off. Choose how often to look for a new version in the Updates window."
                    : "MibeTia looks for a new version " + UpdatePolicy.Words(interval)
                        + " while the monitor is open and shows it at the top of the monitor. Nothing is installed until you click Install.";
            }
            catch (Exception)
            {
                // The default wording stands.
            }

            // Positional arguments must match the record's parameter order; swapping two bools
            // here would not fail to compile.
            return new SetupFacts(termsVersion, termsProblem, accepted, licenceValid, licenceText, fromVariable,
                connected, repair, registered, updatesText, licenceStanding, accountKeyOffered);
        }
    }
}
