/*
 * Runs a Tekla macro described by a MacroRunPlan and reports what can be known about the run.
 * Before running, it refuses if the XS_MACRO_DIRECTORY value read now differs from the one stored
 * in the plan, or if Tekla already has a macro running. It then calls
 * MacroCatalog.VerifyBeforeRun, whose result supplies a SHA-256 value, a pin flag and an optional
 * content lock; that lock is held across Operation.RunMacro and released in finally. When
 * numbering use is passed, the outcome text gains the caller's warning and, for an accepted run, a
 * report built from the numbering state and the numbering log.
 */
using System;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    public static class MacroOperations
    {
        public const string MacroDirectoryOption = "XS_MACRO_DIRECTORY";

        /// <summary>
        /// Returns null when the advanced option is not set, because TryGet then reports false.
        /// </summary>
        public static string ReadMacroDirectoryOption(Model model)
        {
            string value;
            return TeklaAdvancedOptions.TryGet(MacroDirectoryOption, out value) ? value : null;
        }

        public static RunMacroResultDto RunMacro(Model model, MacroRunPlan plan, ILogger logger,
                                                 MacroNumberingUse numbering = null, string numberingWarning = null)
        {
            // Taken before the run so NumberingAfterMacro can pick out the log block written by
            // this macro rather than an earlier pass.
            var startedLocal = DateTime.Now;

            // Ordinal comparison, so any change in case or spelling counts as a change; an unset
            // option matches only a plan whose Option is also null.
            if (!string.Equals(ReadMacroDirectoryOption(model), plan.Option, StringComparison.Ordinal))
                throw new ModelEditValidationException("Refusing to run macro '" + plan.File.MacroName +
                                                       "': XS_MACRO_DIRECTORY changed while the macro was being resolved. Call again.");

            if (Operation.IsMacroRunning())
                throw new ModelEditValidationException("Refusing to run macro '" + plan.File.MacroName +
                                                       "': another macro is already running in Tekla Structures.");

            // Runs after both refusals, so a refused call returns before this check and never
            // takes the content lock.
            var check = MacroCatalog.VerifyBeforeRun(plan);

            bool accepted;
            string outcome;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                accepted = Operation.RunMacro(plan.Argument);
                var seconds = watch.Elapsed.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                outcome = accepted
                    ? "Tekla ran the macro; RunMacro returned after " + seconds +
                      " s, when the macro had finished. Tekla does not report the macro's own result: check the model " +
                      "(and any file the macro writes) before assuming it succeeded."
                    : "Tekla did not accept the macro (RunMacro returned false).";
            }
            catch (Exception ex)
            {
                // An exception from Tekla becomes a not-accepted result with the message in the
                // outcome, not an error thrown to the caller.
                accepted = false;
                outcome = "RunMacro threw: " + ex.Message;
            }
            finally
            {
                // In finally so the lock is released on success, on false and on an exception; the
                // null-conditional covers a check that returned no lock.
                check.ContentLock?.Dispose();
            }

            // The warning is appended whether or not Tekla accepted the macro; the numbering state
            // and log are read only for an accepted run.
            if (numbering != null && numbering.Any)
                outcome = outcome + (numberingWarning ?? string.Empty) +
                          (accepted ? NumberingAfterMacro(model, startedLocal, logger) : string.Empty);

            logger.LogInformation("MUTATION run macro {MacroName} path={Path} argument={Argument} sha256={Sha256} -> accepted={Accepted}.",
                plan.File.MacroName, plan.File.FullPath, plan.Argument, check.Sha256, accepted);

            return new RunMacroResultDto(plan.File.MacroName, plan.File.RootIndex, plan.Argument, check.Sha256,
                                         check.PinVerified, accepted, outcome);
        }

        // RunMacro's return value is whether Tekla accepted the request, never what the macro did,
        // so the numbering state and the numbering log are read after the run. The log block found
        // by the start time is the macro's own pass; when the up-to-date state cannot be read, only
        // the log evidence is reported.
        private static string NumberingAfterMacro(Model model, DateTime startedLocal, ILogger logger)
        {
            bool? upToDate;
            // Any exception leaves the state unknown (null), and the method then reports only the
            // log evidence.
            try { upToDate = Operation.IsNumberingUpToDateAll(); }
            catch (Exception) { upToDate = null; }

            var folder = NumberingOperations.ModelFolder(model, logger);
            var log = NumberingLogFiles.LastBlock(folder);
            // Item1 of the last log block is searched for a pass started at or after startedLocal;
            // null means the log shows no such run.
            var pass = NumberingNoMarks.RunsBlock(log.Item1, startedLocal);

            // For example, a pass with 0 transitions yields "...with 0 mark change(s): it assigned
            // no mark."
            var evidence = pass == null
                ? " The numbering log records no run of the macro."
                : $" The numbering log records the macro's run ({NumberingLog.Show(pass)}) with {pass.Transitions} mark change(s)" +
                  (pass.Transitions == 0 ? ": it assigned no mark." : ".");

            if (!upToDate.HasValue)
                return evidence;

            return upToDate.Value
                ? " Numbering is up to date after the macro." + evidence
                : " Numbering is NOT up to date after the macro: objects may be left without a mark (obdedor_run_numbering action=series shows them)." + evidence;
        }
    }
}
