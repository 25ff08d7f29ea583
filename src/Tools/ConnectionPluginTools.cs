/*
 * Exposes one MCP tool that manages connection and component plug-in definitions stored as folders
 * in office, user, project or company libraries, choosing its work from an action string. Each
 * call runs inside ConfirmQuestion.Run and OutputToolRunner.RunWithImages. It then normalises the
 * action, refuses parameters that belong to other actions, checks that the feature is enabled,
 * normalises the scope and switches to a private handler. Most handlers first resolve the
 * definition through Find, which uses SearchLocations: one scope when given, otherwise the
 * project, user, office and company libraries in that order. Create and Update build the
 * definition, Joint.cs and picture text, run CheckAll on them, and only then write through
 * PluginStore.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.OfficeCatalog;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Tools
{
    // obdedor_connection_plugin. A connection plug-in (a primary plus secondaries) or a component
    // plug-in (picked parts, points or a route) is a folder in the office, user or project library:
    // plugin.json, Joint.cs and picture.json.
    [McpServerToolType]
    public sealed partial class ConnectionPluginTools
    {
        public const string ToolName = "obdedor_connection_plugin";
        public const int PreviewTimeoutSeconds = 90;

        private const string PreviewKind = "connectionPluginPreview";
        private const string TestKind = "connectionPluginTest";
        private const string DeleteKind = "deleteConnectionPlugin";
        private const string UninstallKind = "uninstallConnectionPlugin";

        /// <summary>
        /// 25 × 1024 × 1024 = 26,214,400 bytes; the L suffix makes the multiplication run in long
        /// arithmetic.
        /// </summary>
        public const long MaxSourceBytes = 25L * 1024 * 1024;

        /// <summary>
        /// Only quoted in the error for an unknown action; the actual test is against Actions, so
        /// adding an action means keeping this text, Actions, the RefuseOtherKinds table and the
        /// switch in step.
        /// </summary>
        private const string ActionList =
            "create, update, get, list, rename, delete, importExample, duplicate, build, " +
            "preview, test, install, uninstall, status, revisions, revision, diff, restore, kinds, catalog, check";

        /// <summary>
        /// Set once by the constructor and shared by every call on this instance; all are readonly,
        /// so no handler can swap a dependency mid-call.
        /// </summary>
        private readonly ConnectionPluginSettings settings;
        private readonly ScriptSettings scripts;
        private readonly ConnectionLibrarySettings library;
        private readonly OpenModelResolver resolver;
        private readonly TeklaGate gate;
        private readonly TeklaModelService modelService;
        private readonly UserQuestions questions;
        private readonly ClientFeatures features;
        private readonly SketchStore sketches;
        private readonly OfficeCatalogSettings officeCatalog;
        private readonly ILogger<ConnectionPluginTools> logger;

        /// <summary>
        /// Stores each dependency exactly as given, with no null checks and no other work.
        /// </summary>
        public ConnectionPluginTools(
            ConnectionPluginSettings settings, ScriptSettings scripts, ConnectionLibrarySettings library,
            OpenModelResolver resolver, TeklaGate gate, TeklaModelService modelService,
            UserQuestions questions, ClientFeatures features, SketchStore sketches,
            OfficeCatalogSettings officeCatalog, ILogger<ConnectionPluginTools> logger)
        {
            this.settings = settings;
            this.scripts = scripts;
            this.library = library;
            this.resolver = resolver;
            this.gate = gate;
            this.modelService = modelService;
            this.questions = questions;
            this.features = features;
            this.sketches = sketches;
            this.officeCatalog = officeCatalog;
            this.logger = logger;
        }

        /// <summary>
        /// These flags are hints to MCP clients: calls can delete and change things, and repeating
        /// one can write another revision, so it is neither read-only nor idempotent.
        /// </summary>
        [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = true)]
        [Description(
            "Writes, builds and installs connection plug-ins into Tekla: a connection (primary and secondaries) or a component " +
            "(picked parts, points or a route), rebuilt by Tekla when its members change, with a Tekla dialog. A folder per " +
            "definition (plugin.json, Joint.cs, picture.json, sources) in a library: scope office, user or project. You write " +
            "Joint.cs against the engine; the server generates the class, dialog and sketch. action: create, update (a new " +
            "revision each), get, list, rename, delete, duplicate, importExample, revisions, revision, diff, restore, kinds, build, preview " +
            "(runs Joint.Build in the open model), test (the cases on temporary members far from the model: built, measured, " +
            "drawn, deleted), install (only an approved revision, automatic unless approvals.autoApprove is off; live at the next run, a dialog change needs a Tekla restart), uninstall, status, " +
            "catalog (check or add materials, shapes, profiles; bolt standards only checked), check (a placed joint or the selection: values against their ranges, last run; dryRun=false runs its checks, writing nothing). preview and test need scripts.enabled and scripts.allowWrites and confirm. Parameters of another " +
            "action are refused. Workflow: tekla://knowledge/connection-plugins; engine: tekla://knowledge/connection-plugin-engine.")]
        [ToolSearchTerms(
            "write a connection plug-in, parametric connection, make a Tekla connection that follows profile changes, connection with a dialog, " +
            "ConnectionBase plug-in, build and install a plug-in, plug-in dialog picture, preview the connection code, office connection library, " +
            "change the joint code, approve and install a connection, custom connection that rebuilds itself, test the connection on members, " +
            "timber or glass connection plug-in, component plug-in picked points, cable tray route plug-in, MEP route, duplicate a connection as a base, earlier revision of the connection, " +
            "diff two revisions, engineer drawing for the connection, add a custom material or shape to the catalog")]
        public CallToolResult ConnectionPlugin(
            [Description("The action (see above).")] string action,
            [Description("The definition (catalog name); importExample: the example.")] string? name = null,
            [Description("office, user, project or company (read-only); default: project, user, office, company in turn (create: office).")] string? scope = null,
            [Description("create, update: plugin.json fields.")] JsonElement? definition = null,
            [Description("create, update: the whole Joint.cs.")] string? code = null,
            [Description("update: [{find, replace}] on Joint.cs, each find once.")] JsonElement? codeEdits = null,
            [Description("create, update: the dialog sketch {width, height, items}.")] JsonElement? picture = null,
            [Description("update: [{find, replace}] on picture.json.")] JsonElement? pictureEdits = null,
            [Description("create, update: [{path, kind, note}] files the engineer gave, copied in.")] JsonElement? addSources = null,
            [Description("update: source file names to drop.")] IReadOnlyList<string>? removeSources = null,
            [Description("rename, importExample, duplicate: the new name.")] string? newName = null,
            [Description("duplicate: the target scope.")] string? toScope = null,
            [Description("preview: the primary (GUID or ID).")] string? primary = null,
            [Description("preview: the secondaries.")] IReadOnlyList<string>? secondaries = null,
            [Description("preview, component: [{guid} | {point} | {points}] in pick order.")] JsonElement? inputs = null,
            [Description("preview, check: parameter values by name.")] JsonElement? values = null,
            [Description("test: cases instead of the definition tests.")] JsonElement? tests = null,
            [Description("revision, diff (from), restore.")] int? revision = null,
            [Description("diff: to (default the current).")] int? toRevision = null,
            [Description("catalog: check, ensure (the needs of name), addMaterial, addShape, addProfile or importShapes.")] string? catalog = null,
            [Description("catalog: the entry.")] JsonElement? item = null,
            [Description("catalog add*: record it in the office catalog, office or user (default user).")] string? catalogScope = null,
            [Description("preview: delete what it built. Default true.")] bool? cleanup = null,
            [Description("preview, test, catalog, check: plan only.")] bool? dryRun = null,
            [Description("delete, uninstall, preview, test, catalog writes.")] bool confirm = false,
            [Description("check: the joint (GUID or ID); default the selection.")] string? joint = null,
            [Description("list: only this owner (account, user, name or me); update: hand it over to this person.")] string? owner = null,
            [Description("update, rename, delete, restore: the revision you read; refused when it moved on.")] int? baseRevision = null,
            CancellationToken cancellationToken = default)
        {
            // Outermost is ConfirmQuestion.Run with the questions service, and inside it
            // RunWithImages; every exception thrown in the lambda below therefore surfaces through
            // these two wrappers rather than directly to the caller.
            return ConfirmQuestion.Run(questions, logger, ToolName, () =>
                OutputToolRunner.RunWithImages(logger, ToolName, features, sketches, () =>
                {
                    // Trimmed and lower-cased, so " Preview " becomes "preview"; a null action
                    // becomes empty and fails the Actions test. This is why every action name in
                    // the table below is written in lower case, such as "importexample".
                    string act = (action ?? string.Empty).Trim().ToLowerInvariant();
                    if (!Actions.Contains(act))
                        throw new ArgumentException("action must be one of " + ActionList + " (got '" + action + "'). Nothing was changed.");
                    // Each tuple is (parameter, whether the caller gave it, actions that accept
                    // it); for example newName with action=update is refused. JsonElement
                    // parameters use Given, so a JSON null counts as absent, and confirm counts
                    // only when true, so confirm=false passes with any action.
                    string? refused = ModelOutputTools.RefuseOtherKinds(new[]
                    {
                        ("name", name != null, new[] { "create", "update", "get", "rename", "delete", "importexample", "duplicate", "build", "preview", "test", "install", "uninstall", "status", "revisions", "revision", "diff", "restore", "catalog", "check" }),
                        ("scope", scope != null, new[] { "create", "update", "get", "list", "rename", "delete", "importexample", "duplicate", "build", "preview", "test", "install", "status", "revisions", "revision", "diff", "restore", "catalog", "check" }),
                        ("definition", Given(definition), new[] { "create", "update" }),
                        ("code", code != null, new[] { "create", "update" }),
                        ("codeEdits", Given(codeEdits), new[] { "update" }),
                        ("picture", Given(picture), new[] { "create", "update" }),
                        ("pictureEdits", Given(pictureEdits), new[] { "update" }),
                        ("addSources", Given(addSources), new[] { "create", "update" }),
                        ("removeSources", removeSources != null, new[] { "update" }),
                        ("newName", newName != null, new[] { "rename", "importexample", "duplicate" }),
                        ("toScope", toScope != null, new[] { "duplicate" }),
                        ("primary", primary != null, new[] { "preview" }),
                        ("secondaries", secondaries != null, new[] { "preview" }),
                        ("inputs", Given(inputs), new[] { "preview" }),
                        ("values", Given(values), new[] { "preview", "check" }),
                        ("joint", joint != null, new[] { "check" }),
                        ("tests", Given(tests), new[] { "test" }),
                        ("revision", revision.HasValue, new[] { "revision", "diff", "restore" }),
                        ("toRevision", toRevision.HasValue, new[] { "diff" }),
                        ("catalog", catalog != null, new[] { "catalog" }),
                        ("item", Given(item), new[] { "catalog" }),
                        ("catalogScope", catalogScope != null, new[] { "catalog" }),
                        ("cleanup", cleanup.HasValue, new[] { "preview" }),
                        ("dryRun", dryRun.HasValue, new[] { "preview", "test", "catalog", "check" }),
                        ("confirm", confirm, new[] { "delete", "uninstall", "preview", "test", "catalog" }),
                        ("owner", owner != null, new[] { "list", "update" }),
                        ("baseRevision", baseRevision.HasValue, new[] { "update", "rename", "delete", "restore" })
                    }, act, action);
                    // The shared helper's message is reworded for this tool: "kind=" becomes
                    // "action=" and its closing sentence matches the other errors here.
                    if (refused != null)
                        throw new ArgumentException(refused.Replace("kind=", "action=").Replace("Nothing was written.", "Nothing was changed."));
                    // This runs after the argument checks, so a malformed call gets its argument
                    // error even while the tool is turned off.
                    if (!settings.Enabled)
                        throw new ArgumentException("obdedor_connection_plugin is turned off (connectionPlugins.enabled is false in " + settings.ConfigFilePath + ", or TEKLA_MCP_CONNECTION_PLUGINS_ENABLED=false); only the user can turn it on.");
                    // Normalised once here for every branch; null is kept, and means "search all
                    // libraries" for lookups, or the configured default scope for create and
                    // importExample.
                    string? scopeName = NormalizeScope(scope, "scope");
                    switch (act)
                    {
                        case "create":
                            return Create(name, scopeName ?? settings.DefaultScope, definition, code, picture, addSources);
                        case "update":
                            // Find runs before Update, so an unknown name is reported before the
                            // update inputs are examined.
                            return Update(Find(name, scopeName), definition, code, codeEdits, picture, pictureEdits, addSources, removeSources, baseRevision, owner);
                        case "get":
                            return Get(Find(name, scopeName));
                        case "list":
                            return List(scopeName, owner);
                        case "rename":
                            return Rename(Find(name, scopeName), newName, baseRevision);
                        case "delete":
                            return Delete(Find(name, scopeName), confirm, baseRevision);
                        case "importexample":
                            // The name is not looked up with Find, because here it names an
                            // example rather than a stored definition.
                            return ImportExample(name, newName, scopeName ?? settings.DefaultScope);
                        case "duplicate":
                            // The source definition may come from any library; toScope gets its
                            // own normalisation so its error names toScope, and it may stay null.
                            return Duplicate(Find(name, scopeName), newName, NormalizeScope(toScope, "toScope"));
                        case "build":
                            return BuildAction(Find(name, scopeName));
                        case "preview":
                            return Preview(Find(name, scopeName), primary, secondaries, inputs, values,
                                cleanup.GetValueOrDefault(true), dryRun.GetValueOrDefault(false), confirm, cancellationToken);
                        case "test":
                            return Test(Find(name, scopeName), tests, dryRun.GetValueOrDefault(false), confirm, cancellationToken);
                        case "install":
                            return Install(Find(name, scopeName));
                        case "uninstall":
                            // Only the raw name is passed, and scope is refused for uninstall, so
                            // scopeName is always null on this branch.
                            return Uninstall(name, confirm);
                        case "revisions":
                            return RevisionsAction(Find(name, scopeName));
                        case "revision":
                            return RevisionAction(Find(name, scopeName), revision);
                        case "diff":
                            return DiffAction(Find(name, scopeName), revision, toRevision);
                        case "restore":
                            return Restore(Find(name, scopeName), revision, baseRevision);
                        // Answered inline with no definition or library lookup; name and scope are
                        // both refused for kinds, so nothing is resolved.
                        case "kinds":
                            return new ImageToolResult(new ConnectionPluginResultDto
                            {
                                Action = "kinds",
                                Success = true,
                                Kinds = ConnectionPluginService.Kinds(),
                                Message = "The plug-in kinds, the input types of a component, the test layouts and the engine's public members (read from the engine the server ships).",
                            }, Array.Empty<ToolImage>());
                        case "catalog":
                            // dryRun is passed as nullable, so Catalog chooses its own default.
                            return Catalog(name, scopeName, catalog, item, dryRun, confirm, catalogScope);
                        case "check":
                            // Unlike preview and test, check defaults to dryRun true, so it writes
                            // nothing unless dryRun=false is given.
                            return CheckAction(name, scopeName, joint, values, dryRun.GetValueOrDefault(true), cancellationToken);
                        // Any action without its own case, such as status, ends up here.
                        default:
                            return Status(name, scopeName);
                    }
                }), null, null);
        }

        /// <summary>
        /// A parameter left out (null Nullable), a default JsonElement (Undefined) and an explicit
        /// JSON null all count as not given; an empty object {} or an empty string counts as given.
        /// </summary>
        private static bool Given(JsonElement? element)
        {
            JsonValueKind kind = element?.ValueKind ?? JsonValueKind.Undefined;
            return kind != JsonValueKind.Undefined && kind != JsonValueKind.Null;
        }

        /// <summary>
        /// Returns null for null so callers can tell "no scope" apart from a chosen one. " Office "
        /// becomes "office", and "company" is accepted on top of ConnectionPluginSettings.Scopes.
        /// The what argument names the parameter in the error.
        /// </summary>
        private static string? NormalizeScope(string? scope, string what)
        {
            if (scope == null) return null;
            string s = scope.Trim().ToLowerInvariant();
            if (!ConnectionPluginSettings.Scopes.Contains(s) && s != "company")
                throw new ArgumentException(what + " must be office, user, project or company (got '" + scope + "').");
            return s;
        }

        /// <summary>
        /// With allowTeklaCall true only the resolver is asked. With false, the resolver is asked
        /// without calling Tekla and, failing that, the remembered open model from OpenModelMemory
        /// is used. Because of operator precedence, that fallback applies only in the no-call case.
        /// Null means no model is known.
        /// </summary>
        private PluginLocation? ProjectLocation(bool allowTeklaCall)
        {
            (string Model, string Folder)? open = resolver.Open(allowTeklaCall) ?? (allowTeklaCall ? null : OpenModelMemory.Known());
            if (open == null) return null;
            return ProjectFolders.PluginsLocation(library, open.Value.Model, open.Value.Folder);
        }

        /// <summary>
        /// Expects an already normalised scope: anything other than office, user or company is
        /// treated as project.
        /// </summary>
        private PluginLocation ScopeLocation(string scope)
        {
            switch (scope)
            {
                case "office":
                    return ConnectionPluginService.Office(settings);
                case "user":
                    return ConnectionPluginService.User(settings);
                case "company":
                {
                    PluginLocation? company = ConnectionPluginService.Company();
                    // The company library may not exist at all, so asking for it explicitly is an
                    // error rather than an empty result.
                    return company ?? throw new ArgumentException("There is no company plug-in library: this build carries no company pack with connection plug-ins (docs/company-packs.md).");
                }
                default:
                {
                    // An explicit project scope may call into Tekla to find the open model, unlike
                    // the scope-less search.
                    PluginLocation? project = ProjectLocation(allowTeklaCall: true);
                    return project ?? throw new ArgumentException("scope=project needs a model open in Tekla Structures (its project folder holds the project library); none was found.");
                }
            }
        }

        // Where a definition with this name may live: the scope's folder, or, without one, every
        // library the engine can see (project first, then user, office, company).
        private List<PluginLocation> SearchLocations(string? scope)
        {
            // An explicit scope gives exactly one location and may throw there, for example
            // project with no open model.
            if (scope != null) return new List<PluginLocation> { ScopeLocation(scope) };
            var all = new List<PluginLocation>();
            // The scope-less search never calls Tekla for the project, so a lookup without scope
            // still works while Tekla is busy, using the remembered model if there is one.
            PluginLocation? project = ProjectLocation(allowTeklaCall: false);
            if (project != null) all.Add(project);
            all.Add(ConnectionPluginService.User(settings));
            all.Add(ConnectionPluginService.Office(settings));
            PluginLocation? company = ConnectionPluginService.Company();
            if (company != null) all.Add(company);
            return all;
        }

        /// <summary>
        /// Validates the name before any library is touched. The error lists every location
        /// searched, for example "user (folder), office (folder)", so the caller can see where it
        /// looked.
        /// </summary>
        private PluginEntry Find(string? name, string? scope)
        {
            string n = RequireName(name, "name");
            List<PluginLocation> searched = SearchLocations(scope);
            PluginEntry? entry = PluginStore.Find(searched, n);
            if (entry == null)
                throw new ArgumentException("No definition named " + n + " in " + string.Join(", ", searched.Select(l => l.Scope + " (" + l.Folder + ")")) + ". action=list shows them.");
            return entry;
        }

        /// <summary>
        /// Null becomes empty and is trimmed before PluginDefinitionRules.NameProblem judges it;
        /// what prefixes the message, for example "name: ...".
        /// </summary>
        private static string RequireName(string? name, string what)
        {
            string n = (name ?? string.Empty).Trim();
            string? problem = PluginDefinitionRules.NameProblem(n);
            if (problem != null)
                throw new ArgumentException(what + ": " + problem + ".");
            return n;
        }

        /// <summary>
        /// A folder can be found but still fail to load its definition; then Definition is null and
        /// the error carries LoadError, since no action here can repair it.
        /// </summary>
        private static PluginDefinition Readable(PluginEntry entry)
        {
            return entry.Definition ?? throw new ArgumentException(entry.Folder + " cannot be read (" + entry.LoadError + "); fix or delete it by hand.");
        }

        // Own work and approved revisions pass; nothing else runs: building it is running it.
        private void RequireOwnOrApproved(PluginEntry entry, PluginDefinition definition, string what)
        {
            // Returns at once when approval is off in settings or the entry is the caller's own.
            // Otherwise only the Approved state passes, and the message states that confirm=true
            // cannot stand in for approval.
            if (!settings.RequireApproval || PluginStore.IsOwn(entry)) return;
            PluginApprovalState state = PluginApprovals.State(entry);
            if (state != PluginApprovalState.Approved)
                throw new ArgumentException(what + " was refused, nothing was compiled or run: " + definition.Name + " revision " + definition.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " in the " + entry.Location.Scope + " library is not your own definition and is not approved ("
                    + ConnectionPluginService.ApprovalText(state) + "). " + what + " runs its code with your Windows rights, so the user must first read and approve it in the monitor (Connection plug-ins tab); confirm=true does not replace that. "
                    + ConnectionPluginService.ApprovalSentence(entry, settings));
        }

        // create

        private ImageToolResult Create(string? name, string scope, JsonElement? definitionJson, string? code, JsonElement? pictureJson, JsonElement? addSources)
        {
            if (!Given(definitionJson))
                throw new ArgumentException("create needs definition (title, kind, primary and secondaries or inputs, parameters, tabs; see tekla://knowledge/connection-plugins).");
            PluginDefinition definition = DefinitionInput.Parse(definitionJson!.Value, null);
            // The name may come from the name parameter or, when that is null, from
            // definition.name.
            string n = RequireName(name ?? definition.Name, "name");
            // When both are given they must match exactly (ordinal). name "A" with definition.name
            // "B" is refused, while an empty definition.name is simply filled from name.
            if (name != null && definition.Name.Length > 0 && !string.Equals(definition.Name, n, StringComparison.Ordinal))
                throw new ArgumentException("name " + n + " and definition.name " + definition.Name + " differ; give one.");
            definition.Name = n;
            string source = RequireCode(code);
            // The sketch is re-serialised through Pretty rather than stored as sent; without a
            // picture, null is stored.
            string? picture = Given(pictureJson) ? ConnectionPluginService.Pretty(pictureJson!.Value) : null;
            // A new definition has no existing files, so an empty list is passed as the second
            // argument.
            List<PluginStore.SourceFile> sources = SourceInput.Parse(addSources, Array.Empty<string>());
            List<string> findings = CheckAll(definition, source, picture);
            // ScopeLocation is resolved only here, so scope=project with no open model fails after
            // all inputs have passed their checks.
            PluginEntry entry = PluginStore.Create(ScopeLocation(scope), definition, source, picture, sources);
            logger.LogInformation("{Tool} create: {Name} in the {Scope} library ({Folder}), content {Hash}.", ToolName, n, scope, entry.Folder, entry.ContentHash);
            // The message always reports revision 1 for a new definition; the findings travel with
            // the saved result.
            return Saved("create", entry, findings, "Created " + n + " revision 1 in the " + scope + " library (" + entry.Folder + ")" + SourcesSentence(sources.Count, 0) + ".");
        }

        // update

        private ImageToolResult Update(PluginEntry entry, JsonElement? definitionJson, string? code, JsonElement? codeEdits,
            JsonElement? pictureJson, JsonElement? pictureEdits, JsonElement? addSources, IReadOnlyList<string>? removeSources, int? baseRevision, string? owner)
        {
            // An unreadable definition stops the update before any input is examined.
            PluginDefinition current = Readable(entry);
            // owner alone is a valid update, so a hand-over without content changes still writes a
            // revision.
            if (!Given(definitionJson) && code == null && !Given(codeEdits) && !Given(pictureJson) && !Given(pictureEdits) && !Given(addSources) && removeSources == null && owner == null)
                throw new ArgumentException("update needs at least one of definition, code, codeEdits, picture, pictureEdits, addSources, removeSources or owner.");
            // The hand-over target is worked out before the content checks, so a bad owner is
            // reported first.
            SharedOwner? ownerTarget = owner == null ? null : HandOverTarget(entry, owner);
            if (code != null && Given(codeEdits))
                throw new ArgumentException("Give code (the whole Joint.cs) or codeEdits, not both.");
            if (Given(pictureJson) && Given(pictureEdits))
                throw new ArgumentException("Give picture (the whole sketch) or pictureEdits, not both.");
            // A given definition is parsed on top of the current one; otherwise the current one is
            // copied, so the edits below never change the loaded entry's definition object.
            PluginDefinition merged = Given(definitionJson) ? DefinitionInput.Parse(definitionJson!.Value, current) : DefinitionInput.Copy(current);
            // definition.name may repeat the current name but not change it; renaming has its own
            // action.
            if (merged.Name.Length > 0 && !string.Equals(merged.Name, current.Name, StringComparison.Ordinal))
                throw new ArgumentException("definition.name cannot change the name (" + current.Name + "); use action=rename.");
            merged.Name = current.Name;
            // The sources list always comes from the current definition, so a sources field in
            // definition cannot replace it; files change only through addSources and
            // removeSources.
            merged.Sources = current.Sources;
            string newCode = code != null ? RequireCode(code)
                : Given(codeEdits) ? RequireCode(Edits.Apply(entry.Code ?? string.Empty, codeEdits!.Value, "codeEdits", "Joint.cs"))
                : entry.Code ?? string.Empty;
            // pictureEdits need an existing picture.json, while a whole picture is pretty-printed;
            // with neither, the stored picture is kept.
            string? picture = Given(pictureJson) ? ConnectionPluginService.Pretty(pictureJson!.Value)
                : Given(pictureEdits) ? (entry.PictureJson != null ? Edits.Apply(entry.PictureJson, pictureEdits!.Value, "pictureEdits", "picture.json")
                    : throw new ArgumentException(entry.Name + " has no picture to edit; give picture instead.")) : entry.PictureJson;
            // Names are trimmed and blank entries dropped, so [" a.pdf ", ""] removes only
            // "a.pdf".
            List<string> drop = (removeSources ?? Array.Empty<string>()).Select(s => (s ?? string.Empty).Trim()).Where(s => s.Length > 0).ToList();
            // Unlike create, the drop list is handed to the parser along with the additions.
            List<PluginStore.SourceFile> addition = SourceInput.Parse(addSources, drop);
            // The source count after the change, for example 3 current − 1 dropped + 2 added = 4,
            // is given to CheckAll so its checks judge the result rather than the old state.
            int afterSources = (current.Sources?.Count ?? 0) - drop.Count + addition.Count;
            List<string> findings = CheckAll(merged, newCode, picture, afterSources);
            // baseRevision and the hand-over target go to the store together with the content, and
            // the store performs the write.
            PluginEntry saved = PluginStore.Update(entry, merged, newCode, picture, addition, drop, baseRevision, ownerTarget);
            logger.LogInformation("{Tool} update: {Name} revision {Revision} ({Folder}), content {Hash}.", ToolName, saved.Name, saved.Definition?.Revision, saved.Folder, saved.ContentHash);
            // The message names the previous revision's folder, for example revision 4 under the
            // definition folder's revisions\4, and adds the hand-over sentence only when an owner
            // was given.
            return Saved("update", saved, findings, "Updated " + saved.Name + " to revision " + saved.Definition?.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + SourcesSentence(addition.Count, drop.Count) + (ownerTarget == null ? string.Empty : ", handed over to " + SharingIdentity.Describe(ownerTarget.Owner, ownerTarget.OwnerName) + " (only the new owner changes it from now on)")
                + " (revision " + current.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture) + " kept in " + Path.Combine(saved.Folder, "revisions", current.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ").");
        }
    }
}
