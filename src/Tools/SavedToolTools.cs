/*
 * Exposes four MCP tools that save, list, run and delete C# scripts kept as named tools with typed
 * inputs. Saving turns the request into a definition, validates it, compiles and reviews the
 * script, picks a target folder, looks for a copy of the tool in the other folders, stores it and
 * reports its approval state. Listing either gathers the folders of the chosen scope into a table
 * or, given a name, returns one tool in full with its shadowing notes. Running and deleting check
 * their inputs before handing off to the service and store. Saving, deleting and every run attempt
 * ask the registry to refresh, so the per-tool project_/user_ entries follow the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using ModelContextProtocol.Protocol;
using TeklaMcpServer.Models;
using TeklaMcpServer.SavedTools;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// The class keeps no mutable state of its own: each call goes to the injected service, store,
/// approvals and registry, so concurrent calls share only what those objects share.
/// </summary>
[McpServerToolType]
public sealed class SavedToolTools
{
    /// <summary>
    /// These names appear in the tool attributes, and they are also passed to the service as the
    /// calling tool's name, so its errors and log lines name the right tool.
    /// </summary>
    public const string SaveToolName = "obdedor_save_tool";
    public const string ListToolName = "obdedor_list_saved_tools";
    public const string RunToolName = "obdedor_run_saved_tool";
    public const string DeleteToolName = "obdedor_delete_saved_tool";

    // The keys of a parameter definition, in the error messages the AI sees.
    private const string ParameterKeys = "name, type, description, required, default, minimum, maximum, enum, unit";

    /// <summary>
    /// Everything except the static store, validation and approval helpers arrives through the
    /// constructor; the registry is refreshed after changes, and the question helper is used only
    /// to confirm a run.
    /// </summary>
    private readonly SavedToolService _service;
    private readonly SavedToolRegistry _registry;
    private readonly UserQuestions _questions;
    private readonly ILogger<SavedToolTools> _logger;

    public SavedToolTools(
        SavedToolService service,
        SavedToolRegistry registry,
        UserQuestions questions,
        ILogger<SavedToolTools> logger)
    {
        _service = service;
        _registry = registry;
        _questions = questions;
        _logger = logger;
    }

    /// <summary>
    /// Input errors throw, but a script that fails review returns Success=false with the review
    /// attached, so the caller sees the compiler or gate details and nothing is stored. The order
    /// of steps is: enabled check, scope, validation, review, warnings, target folder, copy source,
    /// store, approval state, registry refresh.
    /// </summary>
    [McpServerTool(Name = SaveToolName, ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [ToolSearchTerms("save this script as a tool, keep a calculation for later, make a reusable tool, store a script with inputs, save a report script, create a custom tool, turn the script into a command")]
    [Description("Saves a C# script that WORKED (test it first with obdedor_run_script, passing its inputs as arguments) as a named tool with typed inputs, so later sessions can run it without rewriting it. The script reads its inputs with Args.Number(\"x\"), Args.Integer, Args.Text, Args.Flag, Args.Objects (GUID/id list), Args.List, Args.Has; everything else is obdedor_run_script syntax. It is compiled and source-reviewed now (writes=false refuses any model write). Saving does not approve it by hand: it is approved automatically unless approvals.autoApprove is off, and then it cannot run until the USER approves exactly this content in the monitor window (Saved tools tab); you cannot approve it, and a later change is approved again the same way. Approved, it runs with obdedor_run_saved_tool or as its own tool project_<name> / user_<name>. scope=project (default) keeps it with the open model's project (next to connections.json), scope=user in the user's folder for every model, scope=office in the shared office folder (office_ tools; only the owner updates it, others copy it). Needs scripts enabled by the user. Describe the inputs with units, and for a calculation give the formulas, standard and edition in references.")]
    public SaveToolResultDto SaveTool(
        RequestContext<CallToolRequestParams> context,
        [Description("3-31 characters of a-z, 0-9 and _, starting with a letter, e.g. 'plate_weight'.")]
        string name,
        [Description("Short human title, at most 80 characters.")]
        string title,
        [Description("What it does, what each input means and what it returns (shown to the model as the tool's description), at most 2,000 characters.")]
        string description,
        [Description("calculation (no model access), report (reads the model), model (writes the model; needs writes=true) or drawing.")]
        string category,
        [Description("The C# script (obdedor_run_script syntax, max 20,000 characters); inputs via Args.")]
        string script,
        [Description("True when the script writes to the model or drawings: it then needs the user's scripts.allowWrites and confirm=true on every run.")]
        bool writes = false,
        [Description("Inputs, max 30: [{name, type (number|integer|string|boolean|objects|strings), description (with unit), required, default, minimum, maximum (numbers), enum (string values), unit}]. Unknown keys are refused.")]
        IReadOnlyList<SavedToolParameterInputDto>? parameters = null,
        [Description("For a calculation: the formulas, the standard and edition, and the limits, so an engineer can check it (max 4,000 characters).")]
        string? references = null,
        [Description("project (default: the open model's project folder), user (every model) or office (shared folder).")]
        string? scope = "project",
        [Description("Overwrite an existing tool of that name (its approval then no longer matches unless the content is identical).")]
        bool replace = false,
        [Description("The revision you read; refused if the tool changed since.")]
        int? baseRevision = null)
        => OutputToolRunner.Run(_logger, SaveToolName, () =>
        {
            // The enabled check comes ahead of validation, review and storage.
            _service.RequireEnabled(SaveToolName);

            // allowAll is false, so "all" is not a valid scope here. A scope that normalizes to
            // null falls back to project, which makes project the save target when nothing usable
            // is given.
            string scopeValue = SavedToolService.NormalizeScope(scope, allowAll: false) ?? "project";
            // The company scope can be listed and run from but not saved to. The refusal uses the
            // trimmed name, or an empty string when the name is null.
            if (scopeValue == "company")
                throw new ModelEditValidationException(SavedToolStore.CompanyRefusal(name?.Trim() ?? string.Empty));

            // BuildDefinition already throws for null or unknown-key parameters; the remaining
            // field checks are collected as a list so they can be reported together.
            SavedToolDefinition definition = BuildDefinition(name, title, description, category, script, writes, parameters, references);
            List<string> problems = SavedToolValidation.Validate(definition);
            // The match ignores letter case, so a parameter whose name differs from a reserved
            // name only in case is still refused. This keeps tool inputs from colliding with the
            // run's own control arguments.
            problems.AddRange(
                from parameter in definition.Parameters
                where SavedToolService.ReservedInputNames.Contains(parameter.Name, StringComparer.OrdinalIgnoreCase)
                select "parameter '" + parameter.Name + "': " + string.Join(", ", SavedToolService.ReservedInputNames)
                    + " are reserved for the tool's own control arguments; rename it.");
            // All problems are joined into a single exception, so the caller can correct every
            // field in one retry instead of one failure at a time.
            if (problems.Count > 0)
                throw new ModelEditValidationException("The tool was not saved: " + string.Join(" ", problems));

            // The MCP name is worked out before the review so that the failed-review result can
            // also report it.
            string mcpName = SavedToolStore.McpToolName(scopeValue, definition.Name);

            // Review it now, not at run time: the user approves what they can see, and a failing compile is a mistake to correct, not to file.
            ScriptRunResultDto review = ScriptTools.Review(new ScriptHostRequest
            {
                Script = definition.Script,
                AllowWrites = definition.Writes,
                TimeoutSeconds = 30,
                MaxOutputChars = 20000,
            }, stdin: true);
            // Nothing has been written yet at this point, so returning early leaves the target
            // folder untouched.
            if (!review.Success)
            {
                // A script the write gate refuses only because it is not allowed to write says how to state it.
                bool writeRelated = !definition.Writes && review.Violations != null && review.Violations.Any(v => v.AllowedWithWrites);
                _logger.LogWarning("{Tool} refused '{Name}': {Message}", SaveToolName, definition.Name, review.Message);
                return new SaveToolResultDto
                {
                    Success = false,
                    Name = definition.Name,
                    McpToolName = mcpName,
                    Message = "The tool was NOT saved: " + review.Message
                        + (writeRelated ? " The script writes to the model: if that is intended, save it with writes=true (category model or drawing)." : string.Empty),
                    Review = review,
                };
            }

            // Warnings never block the save. Args-usage findings, review warnings and the
            // configuration note all travel back in the result.
            List<string> toolWarnings = SavedToolService.CheckArgsUse(definition);
            toolWarnings.AddRange(review.Warnings);
            // A writing tool is still saved when the server forbids script writes; the caller only
            // learns that it cannot run yet.
            if (definition.Writes && !_service.Settings.AllowWrites)
                toolWarnings.Add("The tool writes, and model writes from scripts are off in this server's configuration (scripts.allowWrites): it cannot run until the user enables them.");

            // The first location returned for the scope is the save target. The location note from
            // the out parameter is discarded.
            SavedToolLocation target = _service.Locations(scopeValue, SaveToolName, out _)[0];
            // The client name and version are joined and trimmed, so an empty version leaves just
            // the name. Without client info, CreatedBy stays null.
            definition.CreatedBy = context.Server?.ClientInfo is { } client ? (client.Name + " " + client.Version).Trim() : null;
            // The copy search covers only folders other than the target, as OtherLocations builds
            // them.
            definition.BasedOn = SavedToolService.FindCopySource(OtherLocations(target), definition);
            // replace and baseRevision are passed through, so refusing an existing name or a stale
            // revision is left to the store. The approval state is read from the stored entry
            // afterwards.
            SavedToolEntry entry = SavedToolStore.Save(target, definition, replace, baseRevision);
            SavedToolApprovalState approval = SavedToolApprovals.State(entry);
            // Refreshing after the save lets the tool's own project_/user_ entry reflect the new
            // file and its approval.
            _registry.RequestRefresh();
            _logger.LogInformation(
                "{Tool}: saved {Scope} tool '{Name}' revision {Revision} hash {Hash} at {Path} ({State}).",
                SaveToolName, target.Scope, entry.Name, entry.Definition?.Revision, entry.ContentHash, entry.Path, approval);

            return new SaveToolResultDto
            {
                Success = true,
                Name = entry.Name,
                McpToolName = entry.McpToolName,
                Location = SavedToolService.LocationDto(target, entry.Path),
                Revision = entry.Definition?.Revision,
                ContentHash = entry.ContentHash,
                Approval = SavedToolService.StateText(approval),
                Owner = entry.Definition?.Owner,
                BasedOn = entry.Definition?.BasedOn,
                Warnings = toolWarnings,
                Message = approval != SavedToolApprovalState.Approved
                    ? $"Saved {target.Describe()} tool '{entry.Name}' (revision {entry.Definition?.Revision}). It is PENDING: it cannot run until the user reviews and approves it in the "
                        + $"monitor window (MibeTia.exe --monitor, \"Saved tools\" tab). Tell the user; you cannot approve it. Once approved it runs with {RunToolName} and appears as its own tool {entry.McpToolName}."
                    : (SavedToolApprovals.Get(entry) is { Auto: true }
                        ? $"Saved {target.Describe()} tool '{entry.Name}' (revision {entry.Definition?.Revision}) and approved it automatically (approvals.autoApprove; the user can revoke it in the monitor): run it with {RunToolName} or as {entry.McpToolName}."
                        : $"Saved {target.Describe()} tool '{entry.Name}' (revision {entry.Definition?.Revision}). Its content is identical to the approved one, so it stays approved: run it with {RunToolName} or as {entry.McpToolName}."),
            };
        });

    /// <summary>
    /// With a name, this returns one tool in full. Otherwise it collects the folders for the scope
    /// and builds a table; a null normalized scope means all folders.
    /// </summary>
    [McpServerTool(Name = ListToolName, ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [ToolSearchTerms("list saved tools, which custom tools exist, my saved scripts, project tools, user tools, approved tools, show a saved tool, read the script of a saved tool, saved tool details, inputs of a saved tool")]
    [Description("Lists the saved tools (C# scripts saved with typed inputs): the project tools of the open model and those of the user, with name, the MCP tool name they get (project_name or user_name), title, category, whether they write, approval (pending, approved or changed; only approved ones run), revision, inputs and file. An approved project tool shadows a user tool of the same name. Run one with obdedor_run_saved_tool. name: one tool in full (script, inputs, approval, input schema). Rows carry scope, owner, state and authorCheck; office tools by others wait for your approval.")]
    public object ListSavedTools(
        [Description("all (default), project, user, office or company.")]
        string? scope = "all",
        [Description("Only tools of this owner: account, user or display name, or me.")]
        string? owner = null,
        [Description("One tool by name, no prefix; project first.")]
        string? name = null)
        => OutputToolRunner.Run(_logger, ListToolName, () =>
        {
            string? scopeValue = SavedToolService.NormalizeScope(scope, allowAll: true);
            if (name != null)
            {
                // owner only filters the table, so combining it with name is refused before
                // anything is read.
                if (owner != null)
                    throw new ArgumentException("owner does not apply with name. Nothing was read.");
                // The cast gives the lambda a single return type, since the two branches return
                // different result types.
                return (object)GetSavedTool(name, scopeValue);
            }

            List<SavedToolLocation> locations = new List<SavedToolLocation>();
            string? projectNote = null;
            // A project folder that cannot be resolved becomes a note instead of an error, so
            // user, office and company tools are still listed.
            if (scopeValue is null or "project")
            {
                SavedToolLocation? project = _service.TryProjectLocation(ListToolName, out string reason);
                if (project == null)
                    projectNote = "Project tools could not be listed: the open model could not be read (" + reason + ").";
                else
                    locations.Add(project);
            }
            if (scopeValue is null or "user")
                locations.Add(SavedToolStore.UserLocation);
            // required is true only when office was asked for explicitly. An all-scope listing
            // passes false, and the company folders below are handled the same way.
            if (scopeValue is null or "office")
                locations.AddRange(SavedToolService.OfficeLocations(required: scopeValue == "office"));
            if (scopeValue is null or "company")
                locations.AddRange(SavedToolService.CompanyLocations(required: scopeValue == "company"));

            // The owner filter and the registry's IsRegistered check are applied per tool inside
            // BuildList.
            ListSavedToolsResultDto result = SavedToolService.BuildList(locations, owner, _registry.IsRegistered);
            result.ProjectNote = projectNote;
            // The empty-folder message appears only for a single named scope with no owner filter.
            // An empty all-scope or owner-filtered list has no message at this point.
            if (result.Tools.Count == 0 && scopeValue != null && string.IsNullOrWhiteSpace(owner))
                result.Message = "No saved tools in the " + scopeValue + " folder. Save a working script with obdedor_save_tool."
                    + (result.Notes == null ? string.Empty : " " + string.Join(" ", result.Notes));
            // When Message is still null, the concatenation yields just this sentence, including
            // its leading space.
            if (!_service.Settings.Enabled)
                result.Message += " Scripts are disabled in this server's configuration, so none of them can run until the user enables scripts.";
            return result;
        });

    /// <summary>
    /// Resolves a name across the scope's folders, with Choose picking the entry and reporting any
    /// shadowing. The result joins the definition, input schema, approval record and notes on how
    /// to reach the tool unambiguously.
    /// </summary>
    private GetSavedToolResultDto GetSavedTool(string name, string? scopeValue)
    {
        // RequireName checks the name before any folder is read.
        string wanted = SavedToolService.RequireName(name);
        List<SavedToolLocation> locations = _service.Locations(scopeValue, ListToolName, out string? locationNote);
        SavedToolEntry? entry = SavedToolService.Choose(locations, wanted, out string? shadowNote);
        // The not-found message adds the scope when one was given and the location note when one
        // exists, so the caller can tell a missing tool from an unreadable folder.
        if (entry == null)
            throw new ModelEditValidationException("No saved tool named '" + wanted + "'" + (scopeValue == null ? string.Empty : $" in the {scopeValue} tools") + ". " + (locationNote == null ? string.Empty : locationNote + " ") + $"{ListToolName} lists them.");

        SavedToolApprovalState state = SavedToolApprovals.State(entry);
        SavedToolApproval? record = SavedToolApprovals.Get(entry);
        // The approval record's last value compares the approved hash with the current hash,
        // ignoring case. False means the file changed after approval.
        GetSavedToolResultDto result = new GetSavedToolResultDto
        {
            Name = entry.Name,
            McpToolName = entry.McpToolName,
            Location = SavedToolService.LocationDto(entry.Location, entry.Path),
            Approval = SavedToolService.StateText(state),
            ApprovalRecord = record == null
                ? null
                : new SavedToolApprovalDto(
                    record.ContentHash, record.Revision, record.ApprovedUtc, record.ApprovedBy,
                    string.Equals(record.ContentHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase)),
            ContentHash = entry.ContentHash,
            Definition = entry.Definition,
            InputSchema = entry.Definition == null ? (JsonElement?)null : SavedToolArguments.InputSchema(entry.Definition),
            LoadError = entry.LoadError,
        };
        // Location notes, such as a project folder that could not be read, go into the warnings
        // rather than failing the lookup.
        if (locationNote != null)
            result.Warnings.Add(locationNote);

        // The names an AI must use to refer to it unambiguously.
        if (shadowNote != null)
            result.Warnings.Add(shadowNote);
        else if (entry.Location.IsProject && File.Exists(SavedToolStore.PathOf(SavedToolStore.UserLocation, entry.Name)))
            result.Warnings.Add(SavedToolService.Shadows(entry)
                ? "A user tool named '" + entry.Name + "' exists too; this approved project tool shadows it (scope=user reaches it)."
                : "A user tool named '" + entry.Name + "' exists too; this project tool is not approved, so it does NOT shadow it: a call by name runs " + SavedToolStore.McpToolName("user", entry.Name) + ".");
        else if (!entry.Location.IsProject)
        {
            // For a user, office or company tool, the project folder among the searched locations
            // is checked for a tool of the same name. ShadowedBy is set only when that project
            // tool actually shadows it, which the list tool describes as being approved.
            SavedToolLocation? project = locations.FirstOrDefault(l => l.IsProject);
            // If no project folder is among the searched locations, ShadowedBy stays unset.
            if (project != null)
            {
                // The search is limited to the project folder, so tools of the same name elsewhere
                // do not count here.
                SavedToolEntry? shadow = SavedToolStore.Find(new[] { project }, entry.Name);
                if (shadow != null && SavedToolService.Shadows(shadow))
                    result.ShadowedBy = shadow.McpToolName;
            }
        }

        // An unreadable file has no definition, so the message reports the load error instead of a
        // revision. Any state other than approved adds the note that the user must approve it.
        result.Message = entry.Definition == null
            ? $"The tool file {entry.Path} could not be read: {entry.LoadError}"
            : $"Saved {entry.Location.Describe()} tool '{entry.Name}', revision {entry.Definition.Revision}{SavedToolService.WrittenBy(entry)}: {result.Approval}."
                + (state == SavedToolApprovalState.Approved ? string.Empty : " It cannot run until the user approves it in the monitor (\"Saved tools\" tab).");

        // A tool read from a local copy says so.
        if (entry.FromCopy)
        {
            // The offline note is added only for an entry read from a local copy, and only when
            // the location supplies one.
            string? offlineNote = entry.Location.OfflineNote;
            if (offlineNote != null)
                result.Warnings.Add(offlineNote);
        }
        // A lookup that reaches this point always returns a result, even for a tool file that
        // failed to load.
        return result;
    }

    /// <summary>
    /// The run is wrapped first by the confirm-question helper and then by the output runner. The
    /// method itself only prepares inputs; the checks on arguments, approval, confirm and commit
    /// are made by the service's Run.
    /// </summary>
    [McpServerTool(Name = RunToolName, ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = true)]
    [ToolSearchTerms("run a saved tool, use a saved calculation, run my tool, execute saved script, call a project tool")]
    [Description("Runs a saved tool by name with its inputs in arguments (an object, checked against its inputs: unknown, missing, wrong-typed or out-of-range values are refused together). Only approved tools run (automatic unless approvals.autoApprove is off, then the USER approves in the monitor); a pending or changed one is refused and you cannot approve it. The script runs like obdedor_run_script (separate process, global work plane, every other tool waits). A tool that writes needs confirm=true and the user's scripts.allowWrites; commit=true commits after a clean run. dryRun=true checks the arguments and compiles only. Without scope the open model's approved project tool is found before a user tool of the same name. Approved tools are also offered as their own tools (project_<name> / user_<name>). The result is obdedor_run_script's plus savedTool (name, revision, hash, approval, the arguments used).")]
    public ScriptRunResultDto RunSavedTool(
        [Description("The saved tool's name (without project_/user_).")]
        string name,
        [Description("The tool's inputs as an object, e.g. {\"thickness\": 20}. Omitted inputs take their defaults.")]
        JsonElement? arguments = null,
        [Description("project, user, office or company; omitted: project, then user, office, company.")]
        string? scope = null,
        [Description("Check the arguments and compile and review the script only; nothing runs.")]
        bool dryRun = false,
        [Description("Required for a real run of a tool that writes.")]
        bool confirm = false,
        [Description("Commit at the end (one undo step). Only for a tool that writes; only after a clean run.")]
        bool commit = false,
        [Description("Commit message (with commit=true).")]
        string? commitMessage = null,
        [Description("Time limit for the script itself, 1-120 s.")]
        int timeoutSeconds = 30,
        [Description("Cap on Print output and on the result JSON, each, 100-100,000 characters.")]
        int maxOutputChars = 20000,
        CancellationToken cancellationToken = default)
        => ConfirmQuestion.Run(_questions, _logger, RunToolName,
            () => OutputToolRunner.Run(_logger, RunToolName, () =>
            {
                // These three steps sit outside the try, so a bad name, scope or arguments shape
                // throws before any run and without the registry refresh in finally. A null scope
                // is kept as null, which leaves the search order described in the scope parameter
                // to the service.
                string wanted = SavedToolService.RequireName(name);
                string? scopeValue = SavedToolService.NormalizeScope(scope, allowAll: false);
                Dictionary<string, JsonElement>? argumentsValue = ToDictionary(arguments);
                try
                {
                    return _service.Run(RunToolName, wanted, scopeValue, argumentsValue,
                        dryRun: dryRun, confirm: confirm, commit: commit, commitMessage: commitMessage,
                        timeoutSeconds: timeoutSeconds, maxOutputChars: maxOutputChars,
                        cancellationToken: cancellationToken);
                }
                finally
                {
                    // The refresh runs whether Run returned a result or threw.
                    _registry.RequestRefresh();
                }
            }));

    /// <summary>
    /// Unlike save, the scope has no default, and confirm must be true. The file is read first,
    /// then deleted, then its approval revoked, and the registry refreshed last.
    /// </summary>
    [McpServerTool(Name = DeleteToolName, ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [ToolSearchTerms("delete a saved tool, remove a saved script, drop a custom tool")]
    [Description("Deletes a saved tool file and its approval (re-saving the same content later needs approving again). Needs scope and confirm=true. Its project_/user_ tool disappears from the tool list. Only the owner deletes an office or project tool.")]
    public DeleteSavedToolResultDto DeleteSavedTool(
        [Description("The saved tool's name (without project_/user_).")]
        string name,
        [Description("project, user or office.")]
        string scope,
        [Description("Must be true: the file is deleted.")]
        bool confirm = false)
        => OutputToolRunner.Run(_logger, DeleteToolName, () =>
        {
            string wanted = SavedToolService.RequireName(name);
            // A missing or unrecognized scope is an error here; there is no fallback to project.
            string scopeValue = SavedToolService.NormalizeScope(scope, allowAll: false)
                ?? throw new ModelEditValidationException("scope is required: project, user or office.");
            // confirm is checked before the company refusal, so a company delete without confirm
            // reports the missing confirm first.
            if (!confirm)
                throw new ModelEditValidationException($"Deleting saved tool '{wanted}' needs confirm=true.");
            if (scopeValue == "company")
                throw new ModelEditValidationException(SavedToolStore.CompanyRefusal(wanted));

            // As with saving, the first location for the scope is the target.
            SavedToolLocation target = _service.Locations(scopeValue, DeleteToolName, out _)[0];
            // Only shared folders are checked for reachability. Project and user folders go
            // straight to the existence check.
            if (SavedToolStore.IsSharedScope(target))
                SavedToolStore.RequireReachable(target);
            // The error includes the full path, so the caller can see which folder was searched.
            string path = SavedToolStore.PathOf(target, wanted);
            if (!File.Exists(path))
                throw new ModelEditValidationException($"There is no {target.Describe()} tool named '{wanted}' ({path}).");

            // Read before deleting: the entry is needed to revoke its approval.
            SavedToolEntry entry = SavedToolStore.Read(target, path);
            // The entry was already read, so the approval can still be revoked after the file is
            // gone.
            SavedToolStore.Delete(target, wanted);
            // The revoke result goes into both the log line and the reply, so the caller knows
            // whether an approval existed.
            bool revoked = SavedToolApprovals.Revoke(entry, keepRevoked: false);
            _registry.RequestRefresh();
            _logger.LogInformation("{Tool}: deleted {Scope} tool '{Name}' ({Path}); approval revoked={Revoked}.", DeleteToolName, target.Scope, wanted, path, revoked);
            return new DeleteSavedToolResultDto(
                true,
                $"Deleted {target.Describe()} tool '{wanted}'" + (revoked ? " and its approval." : "."),
                wanted,
                SavedToolService.LocationDto(target, path),
                revoked);
        });

    /// <summary>The folders to look for a copy of the tool being saved in: the open project's when saving elsewhere, the office folders when not saving to office, and the user's when saving to project or office; the target folder itself is left out.</summary>
    private List<SavedToolLocation> OtherLocations(SavedToolLocation target)
    {
        // For example, a user target yields the project folder (if a model is open) plus the
        // office folders. A project target yields the office folders plus the user folder. An
        // office target yields the project folder plus the user folder.
        List<SavedToolLocation> result = new List<SavedToolLocation>();
        if (!target.IsProject)
        {
            // When no project location can be derived, the project folder is simply left out of
            // the copy search.
            SavedToolLocation? project = _service.ProjectLocationFromState();
            if (project != null)
                result.Add(project);
        }
        if (!target.IsOffice)
            result.AddRange(SavedToolService.OfficeLocations(required: false));
        if (target.IsProject || target.IsOffice)
            result.Add(SavedToolStore.UserLocation);
        // The filter drops any folder that is the same as the target. This matters when two scopes
        // resolve to one folder, so a tool is never reported as a copy of itself.
        return result.Where(l => !SavedToolService.SameFolder(l.Folder, target.Folder)).ToList();
    }

    /// <summary>The tool's fields from the request, trimmed, with the input definitions taken over and unknown keys in them refused.</summary>
    private static SavedToolDefinition BuildDefinition(
        string name, string title, string description, string category, string script,
        bool writes, IReadOnlyList<SavedToolParameterInputDto>? parameters, string? references)
    {
        // index counts parameters only to name the failing one in errors. For example, a null
        // third entry reports "parameters[2] is null."
        List<SavedToolParameter> definitions = new List<SavedToolParameter>();
        int index = 0;
        foreach (SavedToolParameterInputDto dto in parameters ?? Array.Empty<SavedToolParameterInputDto>())
        {
            // A null entry stops the whole save; it is not skipped.
            if (dto == null)
                throw new ModelEditValidationException($"parameters[{index}] is null.");
            // Unknown keys are refused per parameter, and the allowed list is quoted in the error.
            ModelEditValidation.RejectUnknownKeys(dto.UnknownKeys, $"parameters[{index}]", ParameterKeys);
            // Name, description and unit are trimmed, and type is also lowercased, so " Number "
            // is stored as "number". A blank unit becomes null. Default is cloned only when it is
            // not JSON null or undefined, so the stored element does not depend on the request's
            // JSON document.
            definitions.Add(new SavedToolParameter
            {
                Name = dto.Name?.Trim() ?? string.Empty,
                Type = dto.Type?.Trim().ToLowerInvariant() ?? string.Empty,
                Description = dto.Description?.Trim() ?? string.Empty,
                Required = dto.Required,
                Default = dto.Default is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } d ? d.Clone() : (JsonElement?)null,
                Minimum = dto.Minimum,
                Maximum = dto.Maximum,
                Enum = dto.Enum is { } names ? names.ToList() : null,
                Unit = string.IsNullOrWhiteSpace(dto.Unit) ? null : dto.Unit.Trim(),
            });
            // The index is advanced only after the entry is added, so it stays in step with the
            // list position.
            index++;
        }
        // Every text field is trimmed, and category is also lowercased. The script is kept exactly
        // as sent, with null becoming empty. Blank references become null.
        return new SavedToolDefinition
        {
            Name = name?.Trim() ?? string.Empty,
            Title = title?.Trim() ?? string.Empty,
            Description = description?.Trim() ?? string.Empty,
            Category = category?.Trim().ToLowerInvariant() ?? string.Empty,
            Writes = writes,
            Parameters = definitions,
            Script = script ?? string.Empty,
            References = string.IsNullOrWhiteSpace(references) ? null : references.Trim(),
        };
    }

    /// <summary>The arguments object as a dictionary, or null when none was given (or the JSON value is null); any other shape is refused.</summary>
    private static Dictionary<string, JsonElement>? ToDictionary(JsonElement? arguments)
    {
        // An omitted argument, or a JSON null, means no arguments; the service then decides
        // whether missing inputs take defaults.
        if (arguments is not { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } value)
            return null;
        // An array or number is refused here with its JSON kind named, for example "not Array".
        if (value.ValueKind != JsonValueKind.Object)
            throw new ModelEditValidationException($"arguments must be a JSON object of input names to values, not {value.ValueKind}.");
        // Keys are compared ordinally, so "Thickness" and "thickness" are different inputs. If a
        // key repeats, the later value overwrites the earlier one.
        Dictionary<string, JsonElement> result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (JsonProperty property in value.EnumerateObject())
            result[property.Name] = property.Value.Clone();
        return result;
    }
}
