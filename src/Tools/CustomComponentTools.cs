/*
 * Runs one tool with three actions on custom component definitions: define builds a new one from
 * modelled objects through a generated wizard macro, export writes one to a .uel file, and import
 * loads a .uel into the open model's catalog. CustomComponent normalizes the action and refuses
 * parameters that belong to another action. It then hands off to Define, Export or Import, filling
 * in defaults that differ per action. Define checks its input before it runs under the gate, in
 * four steps: plan, optional confirmation, macro run, then verification. Once verification has
 * run, the macro is deleted only when the component is verified and kept otherwise; if the run
 * itself throws, it is deleted before the exception goes on. Import checks a given file early, and
 * when only a name is given it builds the export path inside the model call, because that path
 * depends on the open model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Defines, exports and imports Tekla custom connections (components with component number -1): one tool,
/// <c>obdedor_custom_component</c>, whose <c>action</c> picks what to do.
/// </summary>
/// <remarks>
/// <para><c>define</c> makes a NEW definition through Tekla's Define custom component wizard, driven by a macro
/// the server writes and the model runs (<see cref="CustomComponentDefineMacro"/>).
/// The members are the <c>primary</c> (the main part) and the <c>secondaries</c> (the parts the others join, in
/// the order an insert asks for them); the objects are either named (<c>objects</c>, GUIDs or IDs) or collected
/// from the joint of those members (<c>fromJoint</c>), or taken from the Tekla selection when neither is given.
/// The objects BECOME its first instance, and the definition is FIXED.
/// </para>
/// <para><c>export</c> writes a definition as a <c>.uel</c> with its dialog file (.inp).
/// </para>
/// <para><c>import</c> puts an exported definition into the open model's catalog.
/// Never replaces: an existing component of the same name is imported as <c>&lt;name&gt;_import</c>
/// (<c>importedAs</c>). Save the model in Tekla to keep a define or import.
/// </para></remarks>
[McpServerToolType]
public sealed class CustomComponentTools
{
    /// <summary>
    /// Injected once and shared by every call: _settings feeds the export folder and verification,
    /// and _defineSettings supplies AllowDefine and the Source named in its messages.
    /// </summary>
    private readonly TeklaModelService _modelService;
    private readonly TeklaGate _gate;
    private readonly ConnectionLibrarySettings _settings;
    private readonly CustomComponentDefineSettings _defineSettings;
    private readonly UserQuestions _questions;
    private readonly ILogger<CustomComponentTools> _logger;

    public CustomComponentTools(
        TeklaModelService modelService,
        TeklaGate gate,
        ConnectionLibrarySettings settings,
        CustomComponentDefineSettings defineSettings,
        UserQuestions questions,
        ILogger<CustomComponentTools> logger)
    {
        _modelService = modelService;
        _gate = gate;
        _settings = settings;
        _defineSettings = defineSettings;
        _questions = questions;
        _logger = logger;
    }

    /// <summary>One file, a generous one (a UEL with a whole connection in it is tens of KB): larger is not an export.</summary>
    public const long MaxUelBytes = 50L * 1024 * 1024;

    /// <summary>The tool's registered name, so tests and clients do not hard-code the string.</summary>
    public const string ToolName = "obdedor_custom_component";

    /// <summary>The operation name the define run is executed under.</summary>
    private const string DefineTool = "obdedor_custom_component";

    /// <summary>
    /// The name here is a literal and must stay equal to ToolName and DefineTool, which the runners
    /// and logs use.
    /// </summary>
    [McpServerTool(Name = "obdedor_custom_component", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = true)]
    [ToolSearchTerms(
        "create a custom component from the model, define a custom component, make a custom connection from these plates, turn this joint into a custom component, save the modelled joint as a custom component, custom component wizard, export a custom component, copy a custom component to another model, save the custom component definition, back up a custom component, uel file, import a custom component, bring a custom component into this model, load a uel file, add a custom component to the catalog")]
    [Description(
        "Defines, exports or imports a custom component DEFINITION (number -1) in the open model catalog; "
        + "action picks which, and parameters of another action are refused. "
        + "action=define: a NEW connection from objects already modelled, through Tekla's Define custom component "
        + "wizard driven by a macro the server generates: primary and secondaries (insertion order) are the "
        + "members; it is made of objects (plates, bolt groups, welds, cuts; omitted: the Tekla selection) or, "
        + "with fromJoint=true, of what joins them. The objects BECOME its first instance, and the definition is "
        + "FIXED (plate sizes do not follow other profiles). dryRun defaults to true; a real run needs confirm=true; "
        + "exportUel also writes the .uel. "
        + "action=export: name's definition to ~/.mibetia/projects/<model>/components/<name>.uel with its "
        + "dialog file (.inp); an existing export is refused unless overwrite=true. "
        + "action=import: a .uel (file, or name = an export, from fromModel's folder) into the "
        + "catalog; never replaces: an existing name comes in as <name>_import (importedAs); a real run needs confirm=true. "
        + "Save the model in Tekla to keep a define or import.")]
    public object CustomComponent(
        [Description("define, export or import.")]
            string action,
        [Description(
            "define: the new name (at most 28 plain ASCII characters, none of \" < > & \\ / : * ? |, not yet in the catalog). "
            + "export: the component's name (obdedor_find_component_types query '*' lists them). "
            + "import: an exported component's name (give this or file).")]
        string? name = null,
        [Description("define (required): the main part (GUID or ID), the member the others join.")]
            string? primary = null,
        [Description("define (required): the secondary members (1-30, GUIDs or IDs) in the order an insert asks for them.")]
        IReadOnlyList<string>? secondaries = null,
        [Description("define: the plates, bolt groups, welds and cuts it is made of (GUIDs or IDs, max 300). "
            + "Omitted, without fromJoint: the Tekla selection.")]
        IReadOnlyList<string>? objects = null,
        [Description("define: collect the objects from the joint of primary and secondaries instead. Default false.")]
            bool? fromJoint = null,
        [Description("define: also take objects that already belong to a component (not verified live). Default false: refused.")]
            bool? includeComponentObjects = null,
        [Description("define: connection, the only type so far.")]
            string? type = null,
        [Description("define: description in the catalog, one line, max 80 characters.")]
            string? description = null,
        [Description("define: component identifier (connection code), max 20 characters.")]
            string? identifier = null,
        [Description("define: also export the definition as a .uel (as action=export). Default true.")]
            bool? exportUel = null,
        [Description("export: replace an earlier export of the same name. Default false.")]
            bool? overwrite = null,
        [Description("import: absolute path of the .uel file (give this or name).")]
            string? file = null,
        [Description("import with name: the model whose export folder holds it. Default: the open model.")]
            string? fromModel = null,
        [Description("Only plan and report; nothing is changed. Default: true for define, false for export and import.")]
            bool? dryRun = null,
        [Description("define, import: must be true for a real run (a client that can ask is asked).")]
            bool confirm = false) =>
        ConfirmQuestion.Run(_questions, _logger, ToolName, () => OutputToolRunner.Run(_logger, ToolName, () =>
        {
            // A null action becomes empty, so it fails the known-action check below instead of
            // throwing a null reference; trimming and lowercasing make " Define " mean define.
            string mode = (action ?? string.Empty).Trim().ToLowerInvariant();
            // Each action-specific parameter, whether it was supplied and which actions accept it.
            // An explicit false for a nullable flag still counts as supplied, because HasValue is
            // tested. name, dryRun and confirm are absent because every action takes them.
            var given = new (string Param, bool Supplied, string[] WantedBy)[]
            {
                ("primary", primary != null, new[] { "define" }),
                ("secondaries", secondaries != null, new[] { "define" }),
                ("objects", objects != null, new[] { "define" }),
                ("fromJoint", fromJoint.HasValue, new[] { "define" }),
                ("includeComponentObjects", includeComponentObjects.HasValue, new[] { "define" }),
                ("type", type != null, new[] { "define" }),
                ("description", description != null, new[] { "define" }),
                ("identifier", identifier != null, new[] { "define" }),
                ("exportUel", exportUel.HasValue, new[] { "define" }),
                ("overwrite", overwrite.HasValue, new[] { "export" }),
                ("file", file != null, new[] { "import" }),
                ("fromModel", fromModel != null, new[] { "import" })
            };
            // The action is checked first, so an unknown action reports that problem rather than a
            // list of stray parameters.
            bool known = mode is "define" or "export" or "import";
            if (!known)
            {
                throw new ArgumentException($"action must be define, export or import (got '{action}'). Nothing was changed.");
            }

            // Refused here with a message specific to import, before the general check of other
            // actions' parameters.
            if (mode == "import" && overwrite.HasValue)
            {
                throw new ArgumentException("overwrite does not apply to action=import: the import never replaces a component; an existing name is imported as <name>_import. Nothing was imported.");
            }
            // A non-null result is the refusal message; it is worded with kind=, so the next throw
            // rewrites that to action= for this tool.
            var strayed = ModelOutputTools.RefuseOtherKinds(
                given.Select(g => (g.Param, g.Supplied, g.WantedBy)), mode, action);
            if (strayed != null)
            {
                throw new ArgumentException(strayed.Replace("kind=", "action="));
            }

            // Defaults are chosen per action: dryRun is true for define but false for export and
            // import, type falls back to connection, and exportUel to true. The object cast gives
            // the three result types of the switch one common type.
            return mode switch
            {
                "define" => (object)Define(
                    name, primary, secondaries, objects, fromJoint ?? false, includeComponentObjects ?? false,
                    type ?? "connection", description, identifier,
                    exportUel ?? true, dryRun ?? true, confirm),
                "export" => Export(name, overwrite ?? false, dryRun ?? false),
                _ => Import(file, name, fromModel, confirm, dryRun ?? false)
            };
        }));

    /// <summary>
    /// Validates a define request and, unless real runs are turned off, runs it.
    /// </summary>
    private DefineCustomComponentResultDto Define(
        string? name, string? primary, IReadOnlyList<string>? secondaries, IReadOnlyList<string>? objects,
        bool fromJoint, bool includeComponentObjects, string type, string? description, string? identifier,
        bool exportUel, bool dryRun, bool confirm)
    {
        // Validation comes before the AllowDefine check, so a bad request is refused even when
        // real runs are off. A dry run is allowed either way.
        var input = ValidateDefine(name, primary, secondaries, objects, fromJoint, includeComponentObjects, type, description, identifier);
        if (!dryRun && !_defineSettings.AllowDefine)
        {
            throw new ModelEditValidationException(
                $"Defining custom components is turned off ({_defineSettings.Source} is false); only the user can turn it on. dryRun=true still plans.");
        }

        return RunDefine(input, dryRun, confirm, exportUel);
    }

    /// <summary>Input check of a define request, for tests: same order and text as the tool.</summary>
    internal static DefineInput ValidateDefine(
        string? name, string? primary, IReadOnlyList<string>? secondaries, IReadOnlyList<string>? objects,
        bool fromJoint, bool includeComponentObjects, string type, string? description, string? identifier)
    {
        // The Problem helpers return null when the value is acceptable and a reason otherwise; the
        // throw expression turns that reason into the exception.
        string definitionName = CustomComponentDefine.NameProblem(name)
            is { } badName ? throw new ModelEditValidationException($"name '{name}' cannot name a new custom component: {badName}.") : name!;

        string componentType = CustomComponentDefine.TypeProblem(type)
            is { } badType ? throw new ModelEditValidationException(badType) : type;

        string primaryId = ModelEditValidation.RequireIdentifier(primary, "primary");
        // Between 1 and 30 secondaries are accepted; a null list and an empty list get the same
        // message.
        if (secondaries == null || secondaries.Count == 0)
        {
            throw new ModelEditValidationException(
                "secondaries needs at least one member: a connection joins secondaries to the primary.");
        }

        if (secondaries.Count > 30)
        {
            throw new ModelEditValidationException(
                $"{secondaries.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} secondaries is more than the 30 the wizard takes.");
        }

        // Each entry is checked with its index in the label, so a bad third entry is reported as
        // secondaries[2].
        var secondaryIds = secondaries
            .Select((s, i) => ModelEditValidation.RequireIdentifier(s, $"secondaries[{i.ToString(System.Globalization.CultureInfo.InvariantCulture)}]"))
            .ToList();

        // objectIds stays null when objects was omitted; the plan then reads the objects from the
        // joint or the Tekla selection, depending on fromJoint.
        List<string>? objectIds = null;
        if (objects != null)
        {
            // objects and fromJoint together are refused, but fromJoint alone, without objects,
            // passes.
            if (fromJoint)
            {
                throw new ModelEditValidationException("Give objects or fromJoint=true, not both: fromJoint collects the objects from the joint itself.");
            }

            // An empty list is refused rather than falling back to the selection, so passing []
            // cannot silently define from whatever happens to be selected.
            if (objects.Count == 0)
            {
                throw new ModelEditValidationException(
                    "objects was given as an empty list. Omit it to use the Tekla selection, or pass fromJoint=true; an empty list is never read as the selection.");
            }

            if (objects.Count > 300)
            {
                throw new ModelEditValidationException(
                    $"{objects.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} objects is more than the 300 this tool puts into one definition.");
            }

            objectIds = objects
                .Select((o, i) => ModelEditValidation.RequireIdentifier(o, $"objects[{i.ToString(System.Globalization.CultureInfo.InvariantCulture)}]"))
                .ToList();
        }

        // Description and identifier are trimmed, and null becomes empty before the length checks
        // of 80 and 20 characters.
        string definitionDescription = description?.Trim() ?? string.Empty;
        string definitionIdentifier = identifier?.Trim() ?? string.Empty;
        if (CustomComponentDefine.TextProblem(definitionDescription, "description", 80)
            is { } badDescription)
        {
            throw new ModelEditValidationException(badDescription + ".");
        }

        if (CustomComponentDefine.TextProblem(definitionIdentifier, "identifier", 20)
            is { } badIdentifier)
        {
            throw new ModelEditValidationException(badIdentifier + ".");
        }

        return new DefineInput(definitionName, definitionDescription, definitionIdentifier, primaryId,
            secondaryIds, objectIds, fromJoint, includeComponentObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private DefineCustomComponentResultDto RunDefine(
        DefineInput input, bool dryRun, bool confirm, bool exportUel) => _gate.Run(() =>
    {
        // Progress is reported at 5, 15, 30 and 85 percent along the run; the remainder ends with
        // the returned result.
        ToolProgress.Percent(5, "Reading the members and the objects");
        // The plan resolves the members and objects against the open model and carries the dry-run
        // result, the object list, the model name and the macro option that the later steps reuse.
        var plan = _modelService.Execute("obdedor_custom_component.plan",
            model => CustomComponentDefineOperations.Plan(model, input));

        if (dryRun)
        {
            // When real runs are off, a dry run still returns the plan but adds a warning, so the
            // caller knows that confirming will not help.
            return _defineSettings.AllowDefine
                ? plan.Result
                : plan.Result with
                {
                    Warnings = [.. plan.Result.Warnings, $"Real runs are turned off ({_defineSettings.Source} is false)."]
                };
        }

        // The object count goes into the confirmation. An earlier user confirmation under the key
        // defineCustomComponent that covers this count passes without confirm=true.
        int count = plan.Objects.Count;
        if (!confirm && !ConfirmedByUser.Covers("defineCustomComponent", count))
        {
            // The exception carries the same key and count, a title and the question text, so a
            // caller that can ask the user has what it needs to do so.
            throw new ConfirmRequiredException(
                $"Refusing to define '{input.Name}' without confirm=true: Tekla's wizard adds it to model {plan.ModelName}'s catalog and turns the {count.ToString(System.Globalization.CultureInfo.InvariantCulture)} object(s) into its first instance. Review with dryRun=true, then call again with dryRun=false and confirm=true.",
                "defineCustomComponent",
                count,
                "Define custom component",
                CustomComponentDefineText.Question(input.Name, plan.ModelName, count, plan.Result.Primary, plan.Result.Secondaries));
        }

        // A fresh run id names the result folder, so the logs of different runs stay apart.
        string runId = CustomComponentDefine.NewRunId();
        var request = new CustomComponentDefineRequest(
            runId, input.Name, input.Description, input.Identifier, 0,
            plan.Objects, plan.Primary, plan.Secondaries, CustomComponentDefine.ResultFolder(runId),
            700);

        ToolProgress.Percent(15, "Writing and compiling the define macro");
        // The macro file is written before the run; from this point it must be deleted on every
        // path except an unverified result.
        var macro = CustomComponentDefineMacro.Prepare(plan.MacroOption, request);

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        DefineMacroOutcome outcome;

        // If the run throws, the macro is deleted and the exception rethrown. On success, deletion
        // waits until verification decides whether to keep it.
        try
        {
            ToolProgress.Percent(30, "Running Tekla's custom component wizard (about 10 s)");

            outcome = _modelService.Execute($"{DefineTool}",
                model => CustomComponentDefineOperations.Run(model, plan, macro, _logger));
        }
        catch
        {
            CustomComponentDefineMacro.Cleanup(macro);
            throw;
        }

        // The stopwatch started just before the run, so this is the time for the wizard call
        // alone, rounded to one decimal: 9.96 s becomes 10.0.
        double elapsed = Math.Round(stopwatch.Elapsed.TotalSeconds, 1);
        ToolProgress.Percent(85, "Checking the new component");

        // Verification checks the model after the run and also does the .uel export when exportUel
        // is set; with copies the result and adds MacroSeconds.
        var verified = _modelService.Execute("obdedor_custom_component.verify",
            model => CustomComponentDefineOperations.Verify(model, plan, outcome, exportUel, _settings, _logger))
            with { MacroSeconds = elapsed };

        // Only a verified result deletes the macro and returns unchanged.
        if (verified.Success)
        {
            CustomComponentDefineMacro.Cleanup(macro);
            return verified;
        }

        // An unverified define keeps the macro and its result folder; the log names both so the
        // run can be inspected.
        _logger.LogWarning(
            "obdedor_custom_component define: {Name} not verified; macro kept at {Macro}, its log in {Folder}.",
            input.Name,
            macro.Path,
            macro.ResultFolder);

        // Not verified: keep the macro and its log and point the result at them.
        return verified with
        {
            MacroFile = macro.Path,
            MacroResultFolder = macro.ResultFolder,
            MacroLog = outcome.Log,
            Message = verified.Message
                      + $" The macro is kept at {macro.Path} and its log in {macro.ResultFolder}"
                      + (outcome.Run.Accepted ? "." : $" ({outcome.Run.Message}).")
        };
    });

    private ExportCustomComponentResultDto Export(string? name, bool overwrite, bool dryRun)
    {
        // Export needs only a name; overwrite and dryRun both default to false.
        string definitionName = ModelEditValidation.RequireText(name, "name");

        return RunExport(definitionName, overwrite, dryRun);
    }

    private ImportCustomComponentResultDto Import(string? file, string? name, string? fromModel, bool confirm, bool dryRun)
    {
        // byFile == byName refuses both the case where both are given and the case where neither
        // is, with one message.
        bool byFile = !string.IsNullOrWhiteSpace(file);
        bool byName = !string.IsNullOrWhiteSpace(name);
        if (byFile == byName)
        {
            throw new ArgumentException("Give file (the absolute path of a .uel) or name (an exported custom component), not both and not neither.");
        }

        // fromModel only picks an export folder for a name, so it is refused together with file.
        if (byFile && !string.IsNullOrWhiteSpace(fromModel))
        {
            throw new ArgumentException("fromModel goes with name: it says whose export folder holds <name>.uel. With file, the path says it.");
        }

        string? path = byFile ? RequireUelFile(file!) : null;
        if (path != null)
        {
            // The export is read before touching the model, so a bad file is refused early.
            _ = CustomComponentPackage.ReadExport(path);
        }

        // A whitespace-only fromModel counts as not given, so the open model's own export folder
        // is used.
        string? definitionName = byName ? ModelEditValidation.RequireText(name, "name") : null;
        string? fromModelName = string.IsNullOrWhiteSpace(fromModel) ? null : fromModel!.Trim();

        return RunImport(path, definitionName, fromModelName, dryRun, confirm);
    }

    /// <summary>Input check of an import file, for tests: absolute, a .uel, and not an enormous file by accident.</summary>
    internal static string RequireUelFile(string path)
    {
        // The path is cleaned before the absolute check: trimmed, one layer of surrounding quotes
        // removed, trimmed again, and forward slashes turned into backslashes. So "C:/jobs/a.uel"
        // in quotes becomes C:\jobs\a.uel.
        string full = OutputPathValidation.RequireAbsolute((path ?? string.Empty).Trim().Trim('"').Trim().Replace('/', '\\'), "file");
        // The extension comparison ignores case, so .UEL is accepted.
        if (!string.Equals(System.IO.Path.GetExtension(full), ".uel", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"file must be a .uel (an exported custom component); got '{System.IO.Path.GetExtension(full)}'.");
        }

        if (!System.IO.File.Exists(full))
        {
            throw new ArgumentException($"There is no file at '{full}'.");
        }

        // The limit is 50 MiB (52,428,800 bytes); the message divides by 1024*1024 and prints 50.
        if (new System.IO.FileInfo(full).Length > MaxUelBytes)
        {
            throw new ArgumentException($"'{System.IO.Path.GetFileName(full)}' is larger than {MaxUelBytes / (1024 * 1024)} MB; that is not a custom component export.");
        }

        return full;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ExportCustomComponentResultDto RunExport(string name, bool overwrite, bool dryRun) => _modelService.Execute("obdedor_custom_component.export",
        model => CustomComponentOperations.Export(model, name, _settings, overwrite, _logger, dryRun));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ImportCustomComponentResultDto RunImport(string? file, string? name, string? fromModel, bool dryRun, bool confirm) => _modelService.Execute("obdedor_custom_component.import",
        model =>
        {
            // A checked file path is used as given; otherwise the path of the named export is
            // built here, because it needs the open model's name and folder.
            string? path = file;
            if (path == null)
            {
                // The open model's folder is passed only when fromModel is null; for another model
                // an empty string is passed and the model name alone locates its folder.
                var (modelName, folder) = CustomComponentOperations.ModelNameAndFolder(model);
                path = System.IO.Path.Combine(
                    CustomComponentFiles.ExportFolder(_settings, fromModel ?? modelName, fromModel == null ? folder : string.Empty),
                    CustomComponentFiles.SafeFileName(name!) + ".uel");
                // A missing export is refused before the import starts; the hint differs depending
                // on whether fromModel was given.
                if (!System.IO.File.Exists(path))
                {
                    throw new ModelEditValidationException(
                        $"No export of '{name}' at {path}. Export it first with obdedor_custom_component(action=export) in the model that has it"
                        + (fromModel == null ? ", and pass that model's name as fromModel." : ", or check the model name."));
                }
            }

            // dryRun and confirm are passed through, so the import itself decides whether a real
            // run may proceed.
            return CustomComponentOperations.Import(model, path, dryRun, confirm, _logger);
        });
}

/// <summary>
/// Holds the outcome of a decision question with its answer, answer text, stored records and an
/// optional note.
/// </summary>
internal sealed record DecisionAsk(DecisionOutcome Outcome, string? Answer, string? AnswerText, IReadOnlyList<DecisionRecord> Stored, string? Note) {
	/// <summary>
	/// A shared NotAsked value with an empty stored list and null fields, to use where no question
	/// was put.
	/// </summary>
	public static readonly DecisionAsk None = new DecisionAsk(DecisionOutcome.NotAsked, null, null, Array.Empty<DecisionRecord>(), null);
}
