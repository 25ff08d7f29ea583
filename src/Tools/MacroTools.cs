/*
 * Serves two MCP tools over Tekla macros: one lists them, the other runs a chosen macro. Both load
 * the allow-list on each call and read the macro directory option through the model service before
 * handing them to MacroCatalog. A run follows a fixed order: validate the request, prepare a run
 * plan, scan the macro's text for numbering use, and possibly read the Tekla configuration to
 * refuse or warn. It then requires confirmation and only after that starts the macro. Each step
 * that touches the model goes through the model service's Execute, named after the calling tool.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Lists the Tekla macros under the XS_MACRO_DIRECTORY folders and runs the ones the allow-list
    /// permits, once the call is confirmed.
    /// </summary>
    [McpServerToolType]
    public sealed class MacroTools
    {
        /// <summary>
        /// Runs each model access; the three private helpers pass their work through it.
        /// </summary>
        private readonly TeklaModelService _modelService;
        /// <summary>
        /// Supplies CanAsk to request validation and is handed to ConfirmQuestion.Run.
        /// </summary>
        private readonly UserQuestions _questions;
        private readonly ILogger<MacroTools> _logger;

        public MacroTools(TeklaModelService modelService, UserQuestions questions, ILogger<MacroTools> logger)
        {
            _modelService = modelService;
            _questions = questions;
            _logger = logger;
        }

        [McpServerTool(Name = "obdedor_list_macros", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Lists Tekla macros: every *.cs file found recursively under the XS_MACRO_DIRECTORY folder(s) " +
                     "(';'-separated, in order; rootIndex 0 is the first folder). Each entry has name (file name), " +
                     "subfolder (e.g. modeling, drawings; empty for the folder root), macroName (the path relative to " +
                     "its folder, e.g. \"modeling/MyMacro.cs\": the identifier for obdedor_run_macro and the allow-list), " +
                     "rootIndex, allowed (the allow-list matches it), runnable (allowed and passes the location rules " +
                     "of obdedor_run_macro) and a note explaining why not. The result gives allow-list COUNTS " +
                     "(allowListCount, pinnedCount); the allow-list entries themselves and each macro's hashPinned " +
                     "flag are returned only with includeFullPaths=true, which also returns absolute paths (otherwise " +
                     "paths are relative). Warnings report ignored allow-list entries, unreadable or skipped " +
                     "(junction) folders and caps. runningEnabled is false when the allow-list has no valid entries. " +
                     "Max 2000 entries returned. Read-only.")]
        public ListMacrosResultDto ListMacros(
            [Description("If true, also return absolute paths (macro directories and each file), the allow-list " +
                         "entries and each macro's hashPinned flag. Default false: counts only.")]
            bool includeFullPaths = false)
        {
            // The listing is built inside OutputToolRunner.Run, which is given the logger and the
            // tool name.
            return OutputToolRunner.Run(_logger, "obdedor_list_macros", () =>
            {
                // Loaded on each call rather than kept in a field.
                MacroAllowList allowList = MacroCatalog.LoadAllowList();
                // The macro directory option is read from the model, so this is the step that
                // needs Tekla.
                string option = ReadOption("obdedor_list_macros");
                // includeFullPaths decides whether absolute paths, allow-list entries and
                // hashPinned flags appear in the result.
                return MacroCatalog.BuildListing(option, allowList, includeFullPaths);
            });
        }

        [McpServerTool(Name = "obdedor_run_macro", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = true)]
        [Description("Starts a Tekla macro. Macros are arbitrary C# code run by Tekla Structures. Requires confirm=true " +
                     "and an allow-list entry (\"macros\": {\"allowed\": [...]} in config.json, or the " +
                     "TEKLA_MCP_ALLOWED_MACROS environment variable, ';'-separated): \"subfolder/name.cs\" exactly as " +
                     "macroName in obdedor_list_macros, optionally pinned to the file content with " +
                     "\"#sha256=<64 hex digits>\" (a mismatch is refused); a single exact \"*\" allows any macro. The " +
                     "default empty allow-list disables this tool. Only macros under the FIRST XS_MACRO_DIRECTORY " +
                     "folder can be run; the call is refused if a file of the same name exists in another macro folder " +
                     "or another macro is running. Returns once the macro has FINISHED: a macro that opens a dialog " +
                     "keeps this call, and every other tool, busy until the user closes it, possibly beyond the " +
                     "client's time limit. Tekla does not report the macro's own result. A macro that clears or runs " +
                     "numbering is refused when this Tekla numbers no steel (Graphite, Carbon) and warned about " +
                     "otherwise. Details: tekla://knowledge/modelling-tools.")]
        public RunMacroResultDto RunMacro(
            [Description("Macro to run: macroName as returned by obdedor_list_macros, including its subfolder, " +
                         "e.g. \"modeling/MyMacro.cs\" or \"drawings/Export.cs\".")]
            string macroName,
            [Description("Must be true to run the macro; the call is refused otherwise.")]
            bool confirm = false)
        {
            // OutputToolRunner.Run is nested inside ConfirmQuestion.Run, so the whole run,
            // including the confirmation exception thrown below, happens within the confirmation
            // wrapper.
            return ConfirmQuestion.Run(_questions, _logger, "obdedor_run_macro", () => OutputToolRunner.Run(_logger, "obdedor_run_macro", () =>
            {
                MacroAllowList allowList = MacroCatalog.LoadAllowList();
                // Validation happens before the model is touched, using the name, confirm, the
                // allow-list and whether the user can be asked.
                MacroRequest request = MacroCatalog.ValidateRunRequest(macroName, confirm, allowList, _questions.CanAsk);

                string option = ReadOption("obdedor_run_macro");
                // The plan fixes the file to run; its FullPath is both scanned for numbering and
                // shown in the confirmation question.
                MacroRunPlan plan = MacroCatalog.PrepareRun(option, request, allowList);

                // The source text is scanned before confirmation, so a numbering refusal comes
                // before the user is asked anything.
                MacroNumberingUse numbering = MacroNumberingScan.Find(MacroNumberingScan.ReadText(plan.File.FullPath));
                // Stays null when the macro uses no numbering, and Warning then receives null.
                TeklaConfigurationInfo setup = null;
                if (numbering.Any)
                {
                    // A model whose settings cannot be read gets the warning, not the refusal.
                    setup = ReadConfiguration();
                    // Only an explicit false refuses; a null configuration, or NumbersSteel being
                    // anything but false, lets the run go on with the warning.
                    if (setup != null && setup.NumbersSteel == false)
                        throw new ModelEditValidationException(MacroNumberingScan.Refusal(request.MacroName, numbering, setup));
                }

                // Built before both the confirmation message and the run, since each appends or
                // receives it.
                string numberingWarning = MacroNumberingScan.Warning(numbering, setup);

                // An earlier user confirmation that covers one runMacro action stands in for
                // confirm=true. The exception carries that same action key and count, plus a title
                // and the question text.
                if (!confirm && !ConfirmedByUser.Covers("runMacro", 1))
                    throw new ConfirmRequiredException(
                        "Refusing to run macro '" + request.MacroName + "' without confirm=true. " +
                        "Macros are arbitrary code that can change the model; call again with confirm=true." + numberingWarning,
                        "runMacro", 1,
                        "Run Tekla macro",
                        "Run the Tekla macro '" + request.MacroName + "' (" + plan.File.FullPath + ")? " +
                        "Macros are arbitrary code and can change the model. Tekla waits until the macro has finished, " +
                        "so a macro that opens a dialog keeps every other tool busy until it is closed. Tekla does not " +
                        "report what the macro did." + numberingWarning);

                // Reached only after validation, the numbering check and confirmation.
                return RunMacroInTekla(plan, numbering, numberingWarning);
            }));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ReadOption(string operation)
        {
            // Reads the macro directory option under the calling tool's name.
            return _modelService.Execute(operation, model => MacroOperations.ReadMacroDirectoryOption(model));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private TeklaConfigurationInfo ReadConfiguration()
        {
            // Runs the configuration read through the model service under the run tool's name.
            return _modelService.Execute("obdedor_run_macro", model => TeklaConfiguration.Read(_logger));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RunMacroResultDto RunMacroInTekla(MacroRunPlan plan, MacroNumberingUse numbering, string numberingWarning)
        {
            // Hands the plan, the numbering use and the warning to MacroOperations.RunMacro inside
            // the model service.
            return _modelService.Execute("obdedor_run_macro", model => MacroOperations.RunMacro(model, plan, _logger, numbering, numberingWarning));
        }
    }
}
