/*
 * Exposes the Tekla model tools for numbering, phases, user-defined attributes and object
 * comparison as MCP tools. Each public tool method runs its body through OutputToolRunner.Run, and
 * the numbering, phase-management and UDA-writing tools also wrap that in ConfirmQuestion.Run.
 * Inside, arguments are checked first, before any model access, and then a private method marked
 * NoInlining passes a lambda to TeklaModelService.Execute, which calls the matching operations
 * class with the model. The injected services are stored once in readonly fields and shared by
 * every tool call. Some reads, such as numbering log files, happen after Execute returns and work
 * only on the folder and data it handed back.
 */
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TeklaMcpServer.Models;
using TeklaMcpServer.Semantic;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// McpServerToolType lets the ModelContextProtocol server library find the McpServerTool
    /// methods of this class and publish them as tools.
    /// </summary>
    [McpServerToolType]
    public sealed class PropertyExtTools
    {
        /// <summary>
        /// These four fields are assigned only in the constructor; the UDA catalog is used by the
        /// UDA read and write paths, and the questions service only by ConfirmQuestion.Run.
        /// </summary>
        private readonly TeklaModelService modelService;
        private readonly UdaCatalog udaCatalog;
        private readonly UserQuestions questions;
        private readonly Microsoft.Extensions.Logging.ILogger<PropertyExtTools> logger;
        /// <summary>
        /// Only stores the services it receives; no model work happens at construction.
        /// </summary>
        public PropertyExtTools(TeklaModelService modelService, UdaCatalog udaCatalog, UserQuestions questions, Microsoft.Extensions.Logging.ILogger<PropertyExtTools> logger)
        {
            this.modelService = modelService;
            this.udaCatalog = udaCatalog;
            this.questions = questions;
            this.logger = logger;
        }

        /// <summary>
        /// These description texts are shared by the parameter attributes of several tools, so the
        /// same parameter reads the same way in each tool.
        /// </summary>
        private const string DryRunDescription = "Only report what would change.";
        private const string CommitDescription = "Commit at the end (one undo step).";
        private const string CommitMessageDescription = "Commit message (with commit=true).";
        /// <summary>
        /// Only the read path caps at 1000; the write text allows 2000000 and relies on the time
        /// box.
        /// </summary>
        private const string GuidsReadDescription = "GUIDs or IDs to read (max 1000). Omit to use the current Tekla selection; an empty list is refused. A larger selection is cut to 1000 and Truncated is set.";
        private const string GuidsWriteDescription = "GUIDs or IDs (max 2000000; the call is time-boxed). Omit to use the current Tekla selection; an empty list is refused.";
        /// <summary>
        /// Caps the explicit guids list of action=history; it is passed to NormalizeGuids below.
        /// </summary>
        private const int MaxNumberingHistoryObjects = 100;

        /// <summary>
        /// Public and const so that it can serve as the attribute's tool name and also as the name
        /// given to ConfirmQuestion, OutputToolRunner and Execute.
        /// </summary>
        public const string SetUdasToolName = "obdedor_set_user_properties";

        /// <summary>
        /// NumberingAction first checks and normalises the arguments, and the switch then sends the
        /// call to one of four Execute methods. The third argument of ConfirmQuestion.Run turns a
        /// NumberingResultDto that has NeedsConfirmation set into a ConfirmPending, using
        /// RenumberedCount (0 when null) as the count. The fourth argument returns a copy of such a
        /// result with the given reason appended to Message and with AskUser cleared and
        /// NeedsConfirmation false; any other result passes through unchanged.
        /// </summary>
        [ToolSearchTerms("run numbering, perform numbering on the model, number modified objects, renumber parts and assemblies, update position marks, numbering command, numbering settings, numbering setup, numbering tolerance, compare to old, keep number if possible, numbering series, prefix and start number overview, gaps in numbering, overlapping series, numbering history, why did this part get a new mark, numbering log")]
        [McpServerTool(Name = "obdedor_run_numbering", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        [Description("RUNS Tekla numbering (position marks of parts and assemblies) or reads about it; action picks which, and parameters of another action are refused. action=run (default): numbers MODIFIED objects over the whole model; full=true renumbers everything. Numbering must be up to date before assembly and cast unit drawings; obdedor_modify_parts only sets the series. dryRun computes the numbering and discards it. ASKS BEFORE RENUMBERING: a real run that gives objects that have a mark a different one, and every real full run, is NOT applied without confirm=true; it returns renumbered, outlook and askUser instead: ask the user, never pass confirm=true on your own. action=settings: the Numbering Setup values named as in the dialog, from Tekla and the model log of the last run (no run). action=series: every prefix and start number with counts, range, gaps and overlaps. action=history: the last runs from the model log; with guids, those objects mark changes. The API cannot change the settings. Uses an UNDOCUMENTED Tekla entry point. Details: tekla://knowledge/modelling-tools.")]
        public object RunNumbering(
            [Description("run (default), settings, series or history.")] string? action = null,
            [Description("run: renumber everything (default: modified objects only).")] bool full = false,
            [Description("run: number only the series of the selected objects.")] bool selectedSeriesOnly = false,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description("run: apply a renumbering, only after the USER agreed.")] bool confirm = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null,
            [Description("history: how many runs, newest first (1-50, default 3).")] int? last = null,
            [Description("history: objects (max 100) whose mark changes to list; not the selection.")] IReadOnlyList<string>? guids = null) =>
            ConfirmQuestion.Run(this.questions, this.logger, "obdedor_run_numbering", () => OutputToolRunner.Run(this.logger, "obdedor_run_numbering", () =>
            {
                // Throws ArgumentException on a bad action or on a parameter that belongs to
                // another action, so nothing below runs for such a call.
                string numbering = NumberingAction(action, full, selectedSeriesOnly, dryRun, confirm, commit, commitMessage, last, guids);
                // NumberingAction returns only run, settings, series or history, already trimmed
                // and lower-cased, so these literals match every value it can return.
                switch (numbering)
                {
                    // The casts to object give all switch branches one type for the lambda's
                    // return value.
                    case "settings":
                        return (object)ExecuteNumberingSettings();
                    case "series":
                        return (object)ExecuteNumberingSeries();
                    case "history":
                        // last has already been checked to be 1 to 50 when it is given; if it is
                        // omitted, the three newest runs are used.
                        int runs = last ?? 3;
                        // A null guids stays null, which means history without per-object mark
                        // changes; a list is normalised and capped at MaxNumberingHistoryObjects
                        // (100).
                        List<string>? objects = guids == null ? null : ModelEditValidation.NormalizeGuids(guids, MaxNumberingHistoryObjects);
                        return ExecuteNumberingHistory(runs, objects);
                    // Only "run" reaches the default branch, because every other value was refused
                    // in NumberingAction.
                    default:
                        return ExecuteRunNumbering(full, selectedSeriesOnly, dryRun, confirm, commit, commitMessage);
                }
            }),
            r => r is NumberingResultDto d && d.NeedsConfirmation
                ? new ConfirmPending(
                    NumberingOperations.QuestionKind(d.Full, d.SelectedSeriesOnly),
                    d.RenumberedCount ?? 0,
                    "Run numbering",
                    NumberingOperations.QuestionText(d))
                : null,
            (r, why) => r is NumberingResultDto d
                ? (object)(d with { Message = d.Message + " " + why, AskUser = null, NeedsConfirmation = false })
                : r);

        /// <summary>
        /// This is internal static and needs no model, so the whole argument check can run before
        /// anything touches Tekla. It returns the normalised action or throws ArgumentException
        /// with a message saying nothing was numbered or read.
        /// </summary>
        internal static string NumberingAction(
            string? action, bool full, bool selectedSeriesOnly, bool dryRun, bool confirm,
            bool commit, string? commitMessage, int? last, IReadOnlyList<string>? guids)
        {
            // A null action means run, and " Settings " becomes "settings"; the error message
            // below still quotes the original text.
            string numbering = (action ?? "run").Trim().ToLowerInvariant();
            if (numbering != "run" && numbering != "settings"
                && numbering != "series" && numbering != "history")
                throw new ArgumentException(
                    $"action must be run, settings, series or history (got '{action}'). Nothing was numbered.");
            // Each tuple gives a parameter name, whether it was given, and the actions it belongs
            // to. A bool counts as given only when it is true, so an explicit full=false with
            // action=settings passes, while full=true with action=settings is refused.
            // commitMessage counts as given when it is not null, even if it is empty, and last
            // counts as given when it has a value.
            string? refusal = ModelOutputTools.RefuseOtherKinds(new[] {
                ("full", full, new[] { "run" }),
                ("selectedSeriesOnly", selectedSeriesOnly, new[] { "run" }),
                ("dryRun", dryRun, new[] { "run" }),
                ("confirm", confirm, new[] { "run" }),
                ("commit", commit, new[] { "run" }),
                ("commitMessage", commitMessage != null, new[] { "run" }),
                ("last", last.HasValue, new[] { "history" }),
                ("guids", guids != null, new[] { "history" }) },
                numbering, action ?? "run");
            // The refusal text comes from a helper shared with another tool, so its wording is
            // rewritten to use this tool's parameter name and outcome.
            if (refusal != null)
                throw new ArgumentException(refusal.Replace("kind=", "action=").Replace("Nothing was written.", "Nothing was numbered or read."));
            // The range check runs after the action check, so last=99 with action=run is reported
            // as belonging to the wrong action rather than out of range. last=0 and last=51 are
            // both refused here.
            if (last.HasValue && (last.Value < 1 || last.Value > 50))
                throw new ArgumentException($"last must be 1 to 50 (got {last}). Nothing was read.");
            // An empty list is refused rather than treated as omitted, because null is the only
            // way to ask for history without objects.
            if (guids != null && guids.Count == 0)
                throw new ArgumentException("guids is empty: give the objects whose mark changes to list, or leave it out. Nothing was read.");
            // From here the caller can rely on the action value and on the parameters given for
            // it.
            return numbering;
        }

        /// <summary>
        /// The numbering run happens entirely inside Execute; NumberingOperations.Run gets every
        /// flag, including confirm, and sets Applied and NeedsConfirmation in the returned DTO.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private NumberingResultDto ExecuteRunNumbering(bool full, bool selectedSeriesOnly, bool dryRun, bool confirm, bool commit, string commitMessage)
        {
            // Execute receives the tool name along with the lambda that does the model work.
            NumberingResultDto result = this.modelService.Execute("obdedor_run_numbering",
                model => NumberingOperations.Run(model, full, selectedSeriesOnly, dryRun, confirm, commit, commitMessage, logger));
            // This log line is also written for dry runs and for runs that wait for confirmation;
            // the applied value tells these apart from runs that changed marks.
            logger.LogInformation(
                "MUTATION run numbering full={Full} selectedSeriesOnly={Series} dryRun={DryRun} applied={Applied} upToDateAfter={UpToDate}.",
                full, selectedSeriesOnly, dryRun, result.Applied, result.IsUpToDate);
            return result;
        }

        /// <summary>
        /// Execute only reads the model folder and the raw settings from Tekla, and the numbering
        /// log is read from that folder after the model call has returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private NumberingSettingsResultDto ExecuteNumberingSettings()
        {
            (string folder, NumberingSettingsRaw raw) report =
                this.modelService.Execute("obdedor_run_numbering", model => NumberingOperations.FolderAndSettings(model, logger));
            (NumberingLogBlock? block, string? file, string logNote) = NumberingLogFiles.LastBlock(report.folder);
            // The log block and its file may be null, and logNote carries any remark about the log
            // read, which is only shown when no settings were found.
            return NumberingSettingsAnswer(report.raw, block, file, logNote);
        }

        /// <summary>
        /// This takes plain data and no model, so the wording of the answer can be produced for
        /// each settings source without Tekla.
        /// </summary>
        internal static NumberingSettingsResultDto NumberingSettingsAnswer(NumberingSettingsRaw raw, NumberingLogBlock? block, string? file, string logNote)
        {
            // Build merges the Tekla values with the log block and reports through Source where
            // they came from: "none", "log", "api+log" or another value.
            NumberingSettingsDto settings = NumberingSettingsView.Build(raw, block, true, file);
            // With no source at all, the result carries null settings and puts the reason in the
            // message instead.
            if (settings.Source == "none")
            {
                // The notes from Build come first and the log note is appended after them, and the
                // message suffix is added only when at least one note exists.
                System.Collections.Generic.List<string> notes = (settings.Notes ?? Array.Empty<string>()).ToList();
                // A blank or whitespace log note is left out, so it never adds an empty sentence
                // to the message.
                if (!string.IsNullOrWhiteSpace(logNote)) notes.Add(logNote);
                return new NumberingSettingsResultDto("settings",
                    null,
                    "No numbering has run in this model yet (no numbering log, and Tekla hands out its settings only after a run); " +
                    "run obdedor_run_numbering dryRun=true to see them. Nothing was numbered." +
                    (notes.Count == 0 ? string.Empty : " " + string.Join(" ", notes)));
            }
            // For example, Source "log" with AsOf set gives a message naming the log run's AsOf
            // text; any source other than "log" or "api+log" means Tekla alone supplied the
            // values.
            string message = settings.Source switch
            {
                "log" => "Numbering settings of the last numbering run the model log records (" + settings.AsOf + "); Tekla gave none without a run. Nothing was numbered.",
                "api+log" => "Numbering settings read from Tekla now, with the model log of the last recorded run (" + settings.AsOf + ") beside them; valueSources says where each value came from. Nothing was numbered.",
                _ => "Numbering settings read from Tekla; the model has no numbering log. Nothing was numbered.",
            };
            // The settings object is returned in full, whatever the source, with the message as a
            // summary.
            return new NumberingSettingsResultDto("settings", settings, message);
        }

        /// <summary>
        /// NumberingOperations.Series is passed as a method group, so the whole series report is
        /// produced within the single Execute call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private NumberingSeriesResultDto ExecuteNumberingSeries() =>
            this.modelService.Execute("obdedor_run_numbering", NumberingOperations.Series);

        /// <summary>
        /// The model is only used to find the folder and to resolve the given guids; the history
        /// itself comes from the log files.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private NumberingHistoryResultDto ExecuteNumberingHistory(int last, IReadOnlyList<string>? guids)
        {
            (string folder, Dictionary<string, string> labels, List<string> unreadable) =
                this.modelService.Execute("obdedor_run_numbering", model => NumberingOperations.FolderAndGuids(model, guids, logger));
            // labels maps each resolved object to its label, and unreadable lists the ids that
            // could not be resolved, so History can report both kinds alongside the runs.
            return NumberingLogFiles.History(folder, last, labels, unreadable);
        }

        /// <summary>
        /// This tool is read-only, and it takes no confirmation or commit parameters.
        /// </summary>
        [ModelContextProtocol.Server.McpServerTool(Name = "obdedor_list_phases", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Lists the model phases (number, name, comment, current or not). lots=true also reads the lots from the assemblies (count and kg per lot); lots cannot be made through the Open API.")]
        public PhaseListResultDto ListPhases(
            [Description("Also read the lots (time boxed).")] bool lots = false) =>
            OutputToolRunner.Run(this.logger, "obdedor_list_phases", () => this.RunListPhases(lots));

        /// <summary>
        /// The phases and, when asked for, the lots are read in the same Execute call, so both come
        /// from the same model state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PhaseListResultDto RunListPhases(bool lots) =>
            this.modelService.Execute("obdedor_list_phases", model =>
            {
                // ListPhases returns a record; the lots are added to it below only when requested.
                PhaseListResultDto phases = PropertyExtOperations.ListPhases(model);
                // The with expression copies the record with Lots replaced; when lots is false,
                // Lots stays exactly as ListPhases returned it.
                return lots ? phases with { Lots = LotReader.Read(model, null) } : phases;
            });

        /// <summary>
        /// PhaseValidation.Validate turns the loose arguments into a PhaseRequest or throws, before
        /// the model is opened. ConfirmQuestion.Run gets no mapping functions here, so this tool
        /// never turns a result into a question through them.
        /// </summary>
        [ToolSearchTerms("create a new phase, add a phase, define a construction phase, new phase number and name, rename a phase, change a phase name, delete a phase, remove a phase, move a phase into another phase and delete it, set the current phase, make a phase current")]
        [McpServerTool(Name = "obdedor_manage_phases", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        [Description("Manages phases by action: create (name; number optional), rename (number, name and/or comment), delete (number; refused for the current phase and for one holding parts unless moveTo gives the phase that takes them; asks first), setCurrent (number). obdedor_set_phase assigns objects. delete and setCurrent are not yet verified live.")]
        public ManagePhasesResultDto ManagePhases(
            [Description("create, rename, delete or setCurrent.")] string action,
            [Description("Phase number (1 or more). Create: omit for the next free one. Other actions: the phase.")] int? number = null,
            [Description("Phase name. Required for create; for rename the new name (omit to keep).")] string? name = null,
            [Description("Phase comment. Optional; for rename an empty text clears it, omit to keep.")] string? comment = null,
            [Description("delete: the phase that takes its parts first.")] int? moveTo = null,
            [Description("delete: only after the user agreed.")] bool confirm = false,
            [Description("Only report what would change.")] bool dryRun = false,
            [Description("Commit at the end (one undo step).")] bool commit = false,
            [Description("Commit message (with commit=true).")] string? commitMessage = null) =>
            ConfirmQuestion.Run(questions, logger, "obdedor_manage_phases", () =>
                OutputToolRunner.Run(logger, "obdedor_manage_phases", () =>
                {
                    // confirm goes into the request itself, so PhaseOperations.Manage decides what
                    // an unconfirmed delete returns.
                    PhaseRequest request = PhaseValidation.Validate(action, number, name, comment, moveTo, confirm);
                    // A missing commit message gets a fixed default, so the operations layer
                    // always receives text.
                    return RunManagePhases(request, dryRun, commit, commitMessage ?? "MCP: manage phases");
                }), null, null);

        /// <summary>
        /// dryRun and commit go unchanged to PhaseOperations.Manage, which carries out the action
        /// on the model.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ManagePhasesResultDto RunManagePhases(PhaseRequest request, bool dryRun, bool commit, string commitMessage) =>
            modelService.Execute("obdedor_manage_phases", model =>
                PhaseOperations.Manage(model, request, dryRun, commit, commitMessage, logger));

        /// <summary>
        /// The id cap is checked before Execute, so a request that is too large fails without
        /// reading the model. The catalog instance is handed to the operations call, which uses it
        /// to add captions and declared types.
        /// </summary>
        [ModelContextProtocol.Server.McpServerTool(Name = "obdedor_get_user_properties", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Reads user-defined attributes (UDAs) for objects, with their original Tekla type preserved (string/int/double), via ModelObject.GetAllUserProperties. Unlike obdedor_get_object_properties (which stringifies every UDA), this keeps int and double values numeric. names filters to specific UDA names (case-insensitive); omit to return every UDA set on each object. A requested name that is not set on a given object is simply absent from its Properties list (not reported as an error). Each value is joined with the model's UDA catalog (the one obdedor_find_udas searches): caption (Tekla's dialog label) and declaredType when the catalog defines the name, and a note when the stored type differs from the declared one; a catalog that cannot be read only adds catalogNote, never fails the read.")]
        public UserPropertiesResultDto GetUserProperties(
            [Description(GuidsReadDescription)] IReadOnlyList<string>? guids = null,
            [Description("UDA names to read. Omit to return every UDA set on each object.")] IReadOnlyList<string>? names = null) =>
            OutputToolRunner.Run(logger, "obdedor_get_user_properties", () =>
            {
                // Only the count of an explicit list is checked here; a null guids passes through
                // to the operations, which then read the selection.
                PropertyExtValidation.ValidateReadGuidCap(guids);
                return RunGetUserProperties(guids, names);
            });

        /// <summary>
        /// names is passed as given: null means every UDA on each object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private UserPropertiesResultDto RunGetUserProperties(IReadOnlyList<string>? guids, IReadOnlyList<string>? names) =>
            modelService.Execute("obdedor_get_user_properties", model => PropertyExtOperations.GetUserProperties(model, guids, names, udaCatalog, logger));

        /// <summary>
        /// tolerance is checked before Execute, and the comparison itself, including the numbering
        /// check, runs in ObjectComparison.Compare.
        /// </summary>
        [ModelContextProtocol.Server.McpServerTool(Name = "obdedor_compare_objects", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Compares two parts or assemblies and reports the differences: name, profile, material, class, finish, key report properties, position mark, UDAs, cut parts, welds, bolt holes and reinforcements, and for assemblies the main part, secondaries and sub-assemblies. Positions are relative to each object's own local coordinate system, so identical elements in different places or orientations compare as identical; lists are matched by content, not order or ID. Refused (status=\"refused\") when numbering is not up to date for either object: renumber or pass ignoreNumbering=true. Give guidA and guidB, or neither to compare the current selection (exactly two objects). truncated=true names the cap that cut the comparison. identical is null (unknown, NOT true) when a read failed or part of the objects was not read. When the content compares identical but the marks differ, numberingNote explains why. Details: tekla://knowledge/modelling-tools.")]
        public CompareResultDto CompareObjects(
            [Description("GUID of the first object. Omit together with guidB to compare the current model-view selection (must be exactly two objects).")] string? guidA = null,
            [Description("GUID of the second object. Omit together with guidA to compare the current model-view selection.")] string? guidB = null,
            [Description("If true, compare even when numbering is not up to date. Default false.")] bool ignoreNumbering = false,
            [Description("Numbers count as equal when they differ by at most this (model units, e.g. mm). Default 0.01; must be > 0.")] double tolerance = 0.01) =>
            OutputToolRunner.Run(logger, "obdedor_compare_objects", () =>
            {
                // The IsNaN test is needed because NaN <= 0.0 is false and would otherwise slip
                // past the check. For example, 0 and -1 are refused, while 0.01 and 5 are
                // accepted.
                if (double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance <= 0.0)
                    throw new ArgumentException($"tolerance must be a finite number greater than 0 (got {tolerance}).");
                return RunCompareObjects(guidA, guidB, ignoreNumbering, tolerance);
            });

        /// <summary>
        /// Both guids may be null, and in that case Compare works from the selection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private CompareResultDto RunCompareObjects(string? guidA, string? guidB, bool ignoreNumbering, double tolerance) =>
            this.modelService.Execute("obdedor_compare_objects",
                model => ObjectComparison.Compare(model, guidA, guidB, ignoreNumbering, tolerance, this.logger));

        /// <summary>
        /// The ids are normalised before the model call, so a malformed list or an empty list fails
        /// before anything is written.
        /// </summary>
        [ToolSearchTerms("put parts into a construction phase, assign a phase, move objects to another phase, change phasing")]
        [McpServerTool(Name = "obdedor_set_phase", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
        [Description("Sets the phase of parts, assemblies, and other model objects (ModelObject.SetPhase). phaseNumber must already exist in the model (call obdedor_list_phases first; create one with obdedor_manage_phases); the call is refused otherwise, before anything is changed. Returns per-object before/after phase number and a summary. Supports dryRun; does not commit unless commit=true. A large job is time-boxed: the call stops between objects after about 45 s and batch says how many are done and left; call again with the SAME arguments to continue (each call commits its own part). Over 200 objects, results lists only the failures and a few examples.")]
        public SetPhaseResultDto SetPhase(
            [Description("Target phase number. Must already exist in the model (see obdedor_list_phases).")] int phaseNumber,
            [Description(GuidsWriteDescription)] IReadOnlyList<string>? guids = null,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null) =>
            OutputToolRunner.Run(this.logger, "obdedor_set_phase", () =>
            {
                // A null guids is resolved from the current selection, and up to 2000000 ids are
                // accepted, since the run is time-boxed rather than capped lower.
                List<string>? validatedGuids = ModelEditValidation.NormalizeGuidsOrSelection(guids, 2000000);
                // If no commit message is given, the fixed default text is used.
                return RunSetPhase(validatedGuids, phaseNumber, dryRun, commit, commitMessage ?? "MCP: set phase");
            });

        /// <summary>
        /// The checks that the phase exists, the dry run, the time box and the commit all happen
        /// inside PropertyExtOperations.SetPhase.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SetPhaseResultDto RunSetPhase(List<string> guids, int phaseNumber, bool dryRun, bool commit, string commitMessage) =>
            this.modelService.Execute("obdedor_set_phase", model =>
                PropertyExtOperations.SetPhase(model, guids, phaseNumber, dryRun, commit, commitMessage, this.logger));

        /// <summary>
        /// One tool both sets and clears, and the two paths return different DTO types, so the
        /// method returns object and uses OutputToolRunner.Run&lt;object&gt;. ConfirmQuestion.Run
        /// again gets no mapping functions.
        /// </summary>
        [ToolSearchTerms("set a user defined attribute, change a UDA on parts, fill in a custom field, set the fabricator or comment or status field on selected objects, write user field 1, update an inspection status, set a custom property by description, set a UDA value, write a user-defined attribute, fill in a custom property on an object, clear a user defined attribute, remove a UDA value, empty a custom field, clear all UDAs of the selected parts")]
        [McpServerTool(Name = SetUdasToolName, ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
        [Description("Sets or clears user-defined attributes (UDAs) on objects, checked against THIS model's own UDA catalog before anything is written. Give each property as {name, value}: the stored type comes from the catalog (type is optional; one that disagrees is refused). A name the model does not define is refused with suggestions (find it with obdedor_find_udas) unless allowUndefined=true, which also needs an explicit type. A read-only UDA is refused. A list field takes its stored value or caption ('Approved'). Not sure of the name: {query, value} with dryRun=true reports which UDA it resolved to (resolved); the real write then uses name. value is always text, parsed as the UDA's type; a value that does not parse or an unknown key refuses the whole call. CLEAR with clear (names) or clearAll=true (every UDA set; needs confirm=true): a string becomes \"\", a number Tekla's no-value number, and each row lists the value it held before. Per-object, per-property results. A large job is time-boxed: the call stops between objects after about 45 s and batch says how many are done and left; call again with the SAME arguments to continue (each call commits its own part). Over 200 objects, results lists only the failures and a few examples. Details: tekla://knowledge/modelling-tools.")]
        public object SetUserProperties(
            [Description("UDAs to set: [{name, value}] (exact name) or [{query, value}] with dryRun=true. value is text (\"42\" for an int UDA); type (string, int, double) is optional. Give this, clear or clearAll.")] IReadOnlyList<UdaPropertyInputDto>? properties = null,
            [Description(GuidsWriteDescription)] IReadOnlyList<string>? guids = null,
            [Description("If true, a name the model UDA catalog does not define is written anyway, with the explicit type given, and NOT checked.")] bool allowUndefined = false,
            [Description("UDA names to clear instead of setting (an empty list is refused).")] IReadOnlyList<string>? clear = null,
            [Description("Clear EVERY UDA set on each object.")] bool clearAll = false,
            [Description("clearAll: must be true outside a dry run (a client that can ask is asked).")] bool confirm = false,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null) =>
            ConfirmQuestion.Run(this.questions, this.logger, SetUdasToolName, () =>
                OutputToolRunner.Run<object>(this.logger, SetUdasToolName, () =>
                {
                    // Validation decides between setting and clearing before the ids are
                    // normalised, so a call that mixes properties with clear fails without reading
                    // the selection; clearAll's confirm is checked when clearing (a dry run needs none).
                    bool clearing = PropertyExtValidation.ValidateSetOrClear(properties, clear, clearAll, allowUndefined, confirm);
                    // This runs after the set-or-clear decision, so a null guids reads the
                    // selection only when the call is valid.
                    List<string>? validatedGuids = ModelEditValidation.NormalizeGuidsOrSelection(guids, 2000000);
                    // clearAll passes null names, which tells ClearUserProperties to clear every
                    // UDA set; otherwise only the names listed in clear are cleared.
                    if (clearing)
                        return this.RunClearUserProperties(validatedGuids, clearAll ? null : clear, confirm, dryRun, commit, commitMessage ?? "MCP: clear user properties");
                    // The property list is validated only on the set path, and dryRun is passed
                    // in, so its check depends on whether this is a dry run.
                    List<UdaWriteRequest> requests = PropertyExtValidation.ValidateUdaProperties(properties, dryRun);
                    return this.RunSetUserProperties(validatedGuids, requests, allowUndefined, dryRun, commit, commitMessage ?? "MCP: set user properties");
                }), null, null);

        /// <summary>
        /// The set path is given the catalog and allowUndefined, so each name and value is checked
        /// against this model's UDA definitions inside the operations call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SetUserPropertiesResultDto RunSetUserProperties(List<string> guids, List<UdaWriteRequest> requests, bool allowUndefined, bool dryRun, bool commit, string commitMessage) =>
            this.modelService.Execute(SetUdasToolName, model =>
                PropertyExtOperations.SetUserProperties(model, guids, requests, allowUndefined, dryRun, commit, commitMessage, this.udaCatalog, this.logger));

        /// <summary>
        /// The clear path gets no catalog and no allowUndefined, only the names, confirm and the
        /// write flags.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ClearUserPropertiesResultDto RunClearUserProperties(List<string> guids, IReadOnlyList<string>? names, bool confirm, bool dryRun, bool commit, string commitMessage) =>
            this.modelService.Execute(SetUdasToolName, model =>
                PropertyExtOperations.ClearUserProperties(model, guids, names, confirm, dryRun, commit, commitMessage, this.logger));
    }
}
