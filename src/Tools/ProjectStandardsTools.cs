/*
 * Exposes one MCP tool that reads, merges or deletes the open project's standards. Arguments are
 * checked and normalised first, then every action goes through ExecuteRun, which hands the model,
 * the settings, the action, an optional patch and a base revision to
 * ProjectStandardsOperations.Run inside TeklaModelService.Execute. After a get, the result may be
 * extended by asking the user through UserQuestions to pick an execution standard, and a choice is
 * written back with a second set run. Expected failures of that follow-up are folded into the
 * returned message, so the standards already read still reach the caller.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Tools {
    [McpServerToolType]
    public sealed class ProjectStandardsTools {
        /// <summary>
        /// Accepted actions after trimming and lower-casing; anything else, including a null
        /// action, is refused with an ArgumentException.
        /// </summary>
        private static readonly string[] Actions = { "get", "set", "clear" };

        /// <summary>
        /// modelService runs every operation against the open model, settings is passed through to
        /// ProjectStandardsOperations.Run, questions is used only for the execution standard
        /// choice, and logger serves the runner and the informational logs.
        /// </summary>
        private TeklaModelService modelService;
        private ConnectionLibrarySettings settings;
        private UserQuestions questions;
        private ILogger<ProjectStandardsTools> logger;

        public ProjectStandardsTools(TeklaModelService modelService, ConnectionLibrarySettings settings, UserQuestions questions, ILogger<ProjectStandardsTools> logger) {
            this.modelService = modelService;
            this.settings = settings;
            this.questions = questions;
            this.logger = logger;
        }

        [ToolSearchTerms("project standards, office standards, what bolt standard does this project use, default bolt size, default weld size, default gap, plate material for this project, project conventions and notes, remember the bolt standard, set the bolt standard once, company standards")]
        [McpServerTool(Name = "obdedor_project_standards", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
        [Description("Reads or changes the project standards of the OPEN MODEL: what a detailer applies without thinking. Call action=get ONCE at the start of a modelling session and follow what it returns (notes are office conventions in plain words). Keys: boltStandard (the bolt standard, used by obdedor_create_bolt_group and the connection builders when their boltStandard is omitted), boltTolerance (hole = bolt plus this, 0-20 mm, used the same way when a call gives no tolerance; not for anchor rods), boltSize, gap, weldSize, plateMaterial, plateClass (the model passes these explicitly), executionStandard and executionClass (recorded: tekla://knowledge/execution-standards) and notes (up to 50 lines). action=set merges standards: only the keys given change, null removes a key, notes replaces the whole list. action=clear deletes the file and needs confirm=true. Only standards.json of the project is written; the model is not changed. With no standards set, get says so (not an error). In a shared project (sharing.folder) everyone on it reads the same standards; only their owner changes them.")]
        public ProjectStandardsResultDto ProjectStandardsTool(
            [Description("get (default use), set or clear.")] string action,
            [Description("For set: {boltStandard?: 7990, boltSize?: 20, boltTolerance?: 4, gap?: 10, weldSize?: 6, plateMaterial?: S355, plateClass?: 10, executionStandard?: en1090-2, executionClass?: EXC2, notes?: [one office convention per line]}; null removes a key. Unknown keys are refused. Not with get or clear.")] JsonElement? standards = null,
            [Description("Must be true with action=clear.")] bool confirm = false,
            [Description("Shared project, set or clear: the revision you read (get shows it); refused when someone changed them since.")] int? baseRevision = null) {
            // The checks and the run execute as a delegate handed to OutputToolRunner.Run together
            // with the logger and tool name.
            return OutputToolRunner.Run(logger, "obdedor_project_standards", () => {
                // Null becomes an empty string and so fails the next check; " Get " becomes "get".
                var normalizedAction = (action ?? string.Empty).Trim().ToLowerInvariant();
                if (!Actions.Contains(normalizedAction)) throw new ArgumentException("action must be get, set or clear.");

                // && binds tighter than ||, so this reads (a revision given with get) or (a
                // revision below 1). baseRevision=0 with get gets the get message, 0 with set gets
                // "1 or more", and a null revision never matches the right side.
                if (baseRevision is not null && normalizedAction == "get" || baseRevision is < 1)
                    throw new ArgumentException(normalizedAction == "get"
                        ? "baseRevision applies to set and clear."
                        : "baseRevision is the revision you read (1 or more).");

                // A JSON null counts as no standards, so set with standards=null is refused, while
                // get or clear with standards=null is accepted.
                var hasStandards = standards is not null && standards.Value.ValueKind != JsonValueKind.Undefined &&
                                   standards.Value.ValueKind != JsonValueKind.Null;
                if (normalizedAction == "set") {
                    if (!hasStandards) throw new ArgumentException("action=set needs standards, e.g. {\"boltStandard\": \"7990\", \"boltSize\": 20, \"notes\": [\"Plates S355 unless stated\"]}.");
                    // ParseSet runs before ExecuteRun, so any exception it throws happens before
                    // the model service is reached.
                    return ExecuteRun(normalizedAction, ProjectStandards.ParseSet(standards.Value), baseRevision);
                }

                // Standards given with get or clear are refused rather than ignored.
                if (hasStandards) throw new ArgumentException($"standards applies only to action=set; action={normalizedAction} takes no standards.");
                if (normalizedAction == "clear" && !confirm) throw new ArgumentException("action=clear deletes all of this project's standards (the file standards.json); pass confirm=true.");

                // get and clear share this call with no patch.
                var result = ExecuteRun(normalizedAction, null, baseRevision);
                // Only get can lead to the execution standard question; clear returns its result
                // unchanged.
                return normalizedAction == "get" ? OfferExecutionStandard(result) : result;
            });
        }

        // A UI bridge with no dialog window, a cancelled question or a failed set must not
        // cost the standards themselves: the caller still gets them, with the reason
        // instead of the offer.
        private ProjectStandardsResultDto OfferExecutionStandard(ProjectStandardsResultDto result) {
            try {
                // Worth decides from the suggestion and the standard already recorded; when it
                // returns false the get result is returned untouched.
                if (!ExecutionStandardQuestion.Worth(result.ExecutionStandardSuggested, result.Standards?.ExecutionStandard))
                    return result;

                // The asynchronous question is awaited by blocking. The callback receives the
                // question and title and offers the first item of OptionsFor for the suggestion as
                // the choices.
                var (execClass, reason) = ExecutionStandardQuestion.RunAsync(
                    (question, title) => questions.AskChoiceAsync(question, ExecutionStandardQuestion.OptionsFor(result.ExecutionStandardSuggested!.Suggestion).Item1, null, title),
                    logger, result.ExecutionStandardSuggested).GetAwaiter().GetResult();
                // With no class chosen, the reason is appended to the message when one is given;
                // otherwise the result is returned as it was.
                if (execClass is null) {
                    return reason is null ? result : result with { Message = $"{result.Message} {reason}" };
                }

                ProjectStandardsResultDto recorded;
                try {
                    // Passes no baseRevision, so this write does not carry a revision for the
                    // operation to check.
                    recorded = ExecuteRun("set", ExecutionStandardQuestion.PatchFor(execClass), null);
                } catch (Exception ex) when (IsExpectedFailure(ex)) {
                    logger.LogInformation("obdedor_project_standards: the chosen execution standard could not be recorded: {Message}", ex.Message);
                    return result with {
                        Message = $"{result.Message} You chose {execClass}, but it could NOT be recorded in the project standards: {ex.Message} Nothing was written; record it with action=set once that is resolved."
                    };
                }

                // Standards and changes come from the write; the suggestion is cleared; the
                // message starts from MessageBeforeSuggestion when set, otherwise from the
                // original message.
                return result with {
                    Standards = recorded.Standards,
                    Changes = recorded.Changes,
                    Exists = true,
                    ExecutionStandardSuggested = null,
                    Message = $"{result.MessageBeforeSuggestion ?? result.Message} You chose {execClass}: recorded in the project standards (executionStandard). Set executionClass too if the engineer has decided one."
                };
            } catch (Exception ex) when (IsExpectedFailure(ex)) {
                // The outer catch covers Worth, the question and the inner handling; exceptions
                // that are not expected failures propagate.
                logger.LogInformation("obdedor_project_standards: the execution standard question did not complete: {Message}", ex.Message);
                return result with { Message = $"{result.Message} The execution standard question did not complete: {ex.Message}" };
            }
        }

        /// <summary>
        /// Pattern matching also accepts derived types, so ArgumentNullException or
        /// FileNotFoundException count as expected too.
        /// </summary>
        internal static bool IsExpectedFailure(Exception ex) =>
            ex is ArgumentException or InvalidOperationException or IOException;

        /// <summary>
        /// The only path from this class to the model service, shared by the tool's actions and the
        /// recording of a chosen execution standard.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ProjectStandardsResultDto ExecuteRun(string action, StandardsPatch? patch, int? baseRevision) =>
            modelService.Execute("obdedor_project_standards", model => ProjectStandardsOperations.Run(model, settings, action, patch, baseRevision));
    }
}
