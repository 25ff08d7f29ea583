/*
 * Exposes Tekla model-component operations as MCP tools. Each public tool method checks and
 * normalizes its arguments, picks a mode, and passes the work to a private Run method. That Run
 * method calls modelService.Execute with the tool name and a lambda that calls ComponentOperations
 * or ComponentEditOperations. Every tool body runs inside OutputToolRunner.Run with the logger.
 * The removal and boolean-cut tools also wrap that call in ConfirmQuestion.Run with the shared
 * UserQuestions. Argument errors are thrown as ModelEditValidationException before
 * modelService.Execute is reached, and the class itself keeps no per-call state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// MCP tools for the components attached to model parts (connections, details, seams):
    /// listing, reading and editing their parameters, inserting new ones, removing
    /// components by identifier or by name/number match, and boolean cuts with a cutter part.
    /// </summary>
    [McpServerToolType]
    public sealed class ComponentTools
    {
        /// <summary>
        /// Every private Run method sends its work through this service as a lambda over the model,
        /// so no tool here reaches the model any other way.
        /// </summary>
        private readonly TeklaModelService modelService;
        /// <summary>
        /// Passed to ConfirmQuestion.Run for the two confirming tools, and checked through CanAsk
        /// before an unconfirmed boolean cut is refused.
        /// </summary>
        private readonly UserQuestions questions;
        /// <summary>
        /// Passed to OutputToolRunner.Run and ConfirmQuestion.Run, and on to the operations that
        /// edit the model (modify, insert, remove, cut).
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<ComponentTools> logger;

        /// <summary>
        /// These three texts are shared by the dryRun, commit and commitMessage parameters of every
        /// editing tool, so all the tools describe those flags the same way.
        /// </summary>
        private const string DryRunDescription =
            "Only report what would change.";
        private const string CommitDescription =
            "Commit at the end (one undo step). Only if something changed.";
        private const string CommitMessageDescription = "Commit message (with commit=true).";

        /// <summary>
        /// All three dependencies are stored as given and are used only when a tool is called; the
        /// constructor does no work.
        /// </summary>
        public ComponentTools(
            TeklaModelService modelService,
            UserQuestions questions,
            Microsoft.Extensions.Logging.ILogger<ComponentTools> logger)
        {
            this.modelService = modelService;
            this.questions = questions;
            this.logger = logger;
        }

        /// <summary>
        /// The tool runs in one of two modes: a per-part listing (RunList) or a whole-model
        /// inventory grouped by type (RunInventory). The choice depends on wholeModel, name and
        /// whether any part identifiers were given.
        /// </summary>
        [ToolSearchTerms(
            "which custom components are in the model, component inventory, count the connections by type, " +
            "list every connection in the model, how many end plate connections, where is this custom component used, " +
            "find all instances of a component")]
        [McpServerTool(Name = "obdedor_list_components",
            ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description(
            "Lists the components, connections, details and seams attached to parts (Part.GetComponents): " +
            "GUID, ID, type, name, number and status, for guids or the selection (only read; an empty guids list is " +
            "refused); a GUID that is itself a component is its own entry. wholeModel=true, or name without guids: " +
            "EVERY component in the model grouped by name+number: kind, custom (-1) / plug-in / system, count, " +
            "example ids, member profile pairs, a custom component's exposed parameters. name filters by contains, any case. " +
            "Caps: 500 objects, 200 per object, 2000 listed; whole model 20000 components, 200 types. Read-only.")]
        public ListComponentsResultDto ListComponents(
            [Description("GUIDs or IDs of the parts to inspect (max 500). Omit to use the current Tekla selection; " +
                         "an empty list is refused.")]
            IReadOnlyList<string>? guids = null,
            [Description("One part's GUID, as a convenience for the common case. Same as passing a single item in " +
                         "guids; do not pass both.")]
            string? guid = null,
            [Description("List every component in the model, grouped by type (not with guids/guid). Default false.")]
            bool wholeModel = false,
            [Description("Only components whose name contains this, e.g. HEA260-IPE270. Without guids it searches " +
                         "the whole model.")]
            string? name = null)
        {
            return OutputToolRunner.Run(logger, "obdedor_list_components", () =>
            {
                // guid is a shortcut for a one-item guids list. It may not be combined with a
                // non-empty guids list, but an empty guids list is simply replaced by it.
                if (guid != null)
                {
                    if (guids != null && guids.Count > 0)
                        throw new ModelEditValidationException("Pass either guids or guid, not both.");
                    guids = new[] { guid };
                }

                // A name that is empty or only whitespace counts as no filter, so a call with name
                // "  " behaves as if name were omitted.
                string? nameFilter = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
                // This check runs after guid has been folded into guids, so wholeModel=true is
                // refused whether the parts came from guid or from guids.
                if (wholeModel && guids != null)
                    throw new ModelEditValidationException(
                        "wholeModel lists every component of the model; do not pass guids or guid with it.");

                // A null list stays null and is passed on as null; a given list is normalized with
                // a cap of 500 entries.
                List<string>? normalized = guids == null
                    ? null
                    : ModelEditValidation.NormalizeGuids(guids, 500);

                // Trace of the cases: wholeModel=false and no name gives RunList (with null
                // meaning the selection). wholeModel=false with a name and guids gives RunList
                // filtered by name. wholeModel=false with a name but no guids gives
                // RunInventory(name). wholeModel=true always gives RunInventory, because guids
                // were refused above.
                return !wholeModel && (nameFilter is null || normalized is not null)
                    ? RunList(normalized, nameFilter)
                    : RunInventory(nameFilter);
            });
        }

        /// <summary>
        /// The tool reads a single component. Its identifier is normalized here, and the filter and
        /// folder flag pass through unchanged to ComponentEditOperations.GetComponent.
        /// </summary>
        [ToolSearchTerms(
            "read connection parameters, show component settings, what are the attributes of this connection, " +
            "end plate thickness of a connection, which plates did the connection create")]
        [McpServerTool(Name = "obdedor_get_component",
            ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description(
            "Shows one component, connection or detail as it is in the model: name, number, status, its input parts " +
            "(primary and secondaries; a plain component's inputs: objects or points), its stored ATTRIBUTES with the " +
            "type Tekla holds each as (string, int or double), and everything it CREATED: parts (plates, stiffeners) " +
            "with profiles, bolt groups (size, standard, bolts), welds (type, size), cuts and nested components, " +
            "grouped. Attribute names are internal (e.g. tpl1); dialogFields maps the dialog's labels (e.g. " +
            "\"End plate t\") to those names and types, read from the component's dialog definition in the installation, " +
            "with the stored value (null = still at the default) and, for list fields, the entries in dialog order. " +
            "attributeFilter narrows both lists by attribute name or label (e.g. \"tpl\" or \"end plate\"). " +
            "Get component GUIDs from obdedor_list_components (on a part, or wholeModel). Read-only.")]
        public ComponentDetailDto GetComponent(
            [Description("GUID of the component, connection or detail (from obdedor_list_components or obdedor_insert_component).")]
            string guid,
            [Description("Only list attributes whose name or dialog label contains this text, case-insensitive. " +
                         "Optional.")]
            string? attributeFilter = null,
            [Description("For a custom component whose dialog file is not found: list EVERY folder searched " +
                         "(can be ~100) instead of a count and the first 5. Default false.")]
            bool includeSearchedFolders = false)
        {
            return OutputToolRunner.Run(logger, "obdedor_get_component", () =>
            {
                // Normalizing a one-element array with a cap of 1 reuses the list rules for a
                // single identifier. Element [0] is the normalized form of guid.
                string normalized = ModelEditValidation.NormalizeGuids(new[] { guid }, 1)[0];
                return RunGetComponent(normalized, attributeFilter, includeSearchedFolders);
            });
        }

        /// <summary>
        /// The tool edits one existing component. It parses and caps the attributes, checks the
        /// optional attribute file name, and passes both permission flags and the dry-run and
        /// commit flags on to ComponentEditOperations.ModifyComponent.
        /// </summary>
        [ToolSearchTerms(
            "change connection parameters, edit component attributes, set end plate thickness, modify a connection, " +
            "change bolt size in a connection, update component settings")]
        [McpServerTool(Name = "obdedor_modify_component",
            ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
        [Description(
            "Changes parameters of an EXISTING component, connection or detail - what its dialog edits - and " +
            "regenerates it. Each attribute is {name, type, value}; name is the attribute name (tpl1) or its " +
            "dialog label (\"End plate t\", see obdedor_get_component dialogFields). Type must match the attribute " +
            "(distances and thicknesses are double). A number stored as text (a thickness that shows 0 in the " +
            "dialog) is repaired to the given numeric type automatically; other type mismatches are refused unless " +
            "allowTypeChange=true. A name that is neither stored, in the dialog, nor known to Tekla is refused unless " +
            "allowUnlisted=true. Optionally loads an attribute file first. The result lists each attribute before and " +
            "after (read back from Tekla), the connection status, and the parts the component created before and " +
            "after, so you can see e.g. PL15*150 -> PL20*150. Do NOT use obdedor_set_user_properties on components: it " +
            "does not change them.")]
        public ModifyComponentResultDto ModifyComponent(
            [Description("GUID of the component, connection or detail.")]
            string guid,
            [Description("Attributes to set: [{name, type: double|int|string, value}], name = attribute or dialog " +
                         "label, e.g. [{\"name\": \"tpl1\", \"type\": \"double\", \"value\": \"20\"}]. Max 200.")]
            IReadOnlyList<ComponentAttributeDto> attributes,
            [Description("Attribute file to load before applying the attributes, e.g. \"standard\". A plain file name " +
                         "only -- no path separators. Optional.")]
            string? attributesFile = null,
            [Description("If true, allow names that are not stored, not in the component's dialog and unknown to " +
                         "Tekla. Rarely needed. Default false.")]
            bool allowUnlisted = false,
            [Description("If true, allow changing an attribute's stored type when it is not a number stored as text " +
                         "(that case is repaired automatically). Default false.")]
            bool allowTypeChange = false,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            return OutputToolRunner.Run(logger, "obdedor_modify_component", () =>
            {
                string normalized = ModelEditValidation.NormalizeGuids(new[] { guid }, 1)[0];
                // Attributes are parsed into typed entries up front, with at most 200 allowed. A
                // malformed list therefore fails before the model is opened.
                List<ParsedComponentAttribute> parsed =
                    ComponentValidation.ParseAttributes(attributes, 200);
                // OptionalText turns the file argument into either a usable text or null. The null
                // result is what the following checks rely on to mean that no file was given.
                string? file = ModelEditValidation.OptionalText(attributesFile);
                // Either source of change is enough on its own. A call with only
                // attributesFile="standard" passes, while a call with no attributes and no file is
                // refused.
                if (parsed.Count == 0 && file is null)
                    throw new ModelEditValidationException("Give at least one attribute or an attributesFile.");
                // The name is checked only when a file was given, because the tool description
                // restricts it to a plain file name without path separators.
                if (file is not null)
                    OutputPathValidation.RequireSimpleFileName(file, "attributesFile");

                // When no commit message is given, the fixed text "MCP: modify component" is used.
                return RunModifyComponent(normalized, parsed, file, allowUnlisted, allowTypeChange,
                    dryRun, commit, commitMessage ?? "MCP: modify component");
            });
        }

        /// <summary>
        /// The tool inserts components. All arguments are validated together into one
        /// ComponentInsertSpec, and only that spec reaches the model through RunInsert.
        /// </summary>
        [ToolSearchTerms(
            "add a connection between beams, apply a joint, create a base plate or end plate connection, " +
            "insert a detail or seating, apply connection number to parts, place a haunch or end plate connection on a column and beam")]
        [McpServerTool(Name = "obdedor_insert_component",
            ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description(
            "Inserts a component, detail or connection into the model. kind=component: inputs, 1-10 items in " +
            "exactly the order the component expects, each {\"guid\": \"...\"} or {\"points\": [{x, y, z}, ...]} " +
            "(1, 2, or 3-99 as a polygon, global mm); a GUID may repeat. kind=detail: primaryGuid plus optional " +
            "referencePoint. kind=connection: primaryGuid plus secondaryGuids (1-10). primaryGuids instead inserts one " +
            "detail/connection per primary (max 100). number: > 0 for a system component, -1 custom, -100000 plug-in " +
            "(identified by name). attributes are applied after attributesFile. All inputs are resolved before " +
            "anything is inserted; dryRun reports them. Returns per insert the new component's GUID/ID and Tekla's " +
            "status.")]
        public InsertComponentResultDto InsertComponent(
            [Description("component, detail or connection.")]
            string kind,
            [Description("Component name, e.g. \"End plate\" or a plug-in/custom component name.")]
            string name,
            [Description("Component number: > 0 system, -1 custom, -100000 plug-in.")]
            int number,
            [Description("Attribute file (saved dialog settings) loaded before attributes; a plain file name, no " +
                         "path. Default \"standard\".")]
            string? attributesFile = "standard",
            [Description("Attributes to set: [{name, value, type}], type string, int or double (required). '.' as " +
                         "decimal separator. Max 1000.")]
            IReadOnlyList<ComponentAttributeDto>? attributes = null,
            [Description("kind=component only: ordered input items (1-10), each {\"guid\": \"<GUID or Tekla ID>\"} or " +
                         "{\"points\": [{x, y, z}, ...]} in mm.")]
            IReadOnlyList<ComponentInputDto>? inputs = null,
            [Description("kind=detail/connection: GUID of the primary part (or use primaryGuids).")]
            string? primaryGuid = null,
            [Description("kind=detail/connection: primary part GUIDs, one insert per primary (max 100).")]
            IReadOnlyList<string>? primaryGuids = null,
            [Description("kind=connection only: secondary part GUIDs or IDs (1-10), shared by every inserted " +
                         "connection.")]
            IReadOnlyList<string>? secondaryGuids = null,
            [Description("kind=detail only, single primary: reference point {x, y, z} in global mm. Default: the " +
                         "primary's coordinate system origin.")]
            PointDto? referencePoint = null,
            [Description("kind=detail/connection: MIDDLE_PLANE, BOX_PLANE, COLLISION_PLANE, END_END_PLANE or " +
                         "GUSSET_PLANE. Omit for the default.")]
            string? positionType = null,
            [Description("kind=detail/connection: AUTODIR_NA, AUTODIR_BASIC, AUTODIR_DIAGONAL, AUTODIR_SPLICE, " +
                         "AUTODIR_DETAIL, AUTODIR_GLOBAL_Z, AUTODIR_SEATING, AUTODIR_PRIMARY_X or " +
                         "AUTODIR_FROM_ATTRIBUTE_FILE. Omit for the default (BASIC for connections, DETAIL for details).")]
            string? autoDirectionType = null,
            [Description("kind=detail only: END, INTERMEDIATE (default) or INTERMEDIATE_REVERSE.")]
            string? detailType = null,
            [Description("kind=detail/connection: up vector {x, y, z}, used with AUTODIR_NA. Omit for the default.")]
            PointDto? upVector = null,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            return OutputToolRunner.Run(logger, "obdedor_insert_component", () =>
            {
                // BuildInsertSpec takes every kind-specific argument at once. Checks that depend
                // on kind, such as inputs only for components or secondaries only for connections,
                // are therefore made in one place before anything runs.
                ComponentInsertSpec spec = ComponentValidation.BuildInsertSpec(
                    kind, name, number, attributesFile, attributes, inputs,
                    primaryGuid, primaryGuids, secondaryGuids, referencePoint,
                    positionType, autoDirectionType, detailType, upVector);
                // The default commit message uses the validated spec rather than the raw
                // arguments. It is "MCP: insert " followed by spec.Kind, a space and spec.Name.
                return RunInsert(spec, dryRun, commit,
                    commitMessage ?? "MCP: insert " + spec.Kind + " " + spec.Name);
            });
        }

        /// <summary>
        /// Removal runs in one of two modes. In the first, components are named directly by their
        /// identifiers. In the second, parts are given together with a name and an optional number,
        /// and the components on those parts that match are removed.
        /// </summary>
        [McpServerTool(Name = "obdedor_remove_components",
            ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        [Description(
            "REMOVES components, connections, details or seams. Requires confirm=true (not needed for dryRun). " +
            "Either pass componentIdentifiers (component GUIDs from obdedor_list_components, max 10,000), or guids (parts, " +
            "max 10,000) plus name and optional number to remove the matching components attached to those parts " +
            "(exact, case-sensitive name match after trimming leading/trailing whitespace off name; a connection shared by several of the parts is removed once; more than 10,000 matches refuses the " +
            "whole call). Deleting a component also deletes the parts, bolts and welds it created. Returns " +
            "per-component results and the part GUIDs with no match.")]
        public RemoveComponentsResultDto RemoveComponents(
            [Description("GUIDs of the components to remove (max 10000). Do not combine with guids/name/number.")]
            IReadOnlyList<string>? componentIdentifiers = null,
            [Description("GUIDs of parts whose matching components are removed (max 10000); requires name.")]
            IReadOnlyList<string>? guids = null,
            [Description("With guids: component name to match exactly (leading/trailing whitespace is trimmed before matching).")]
            string? name = null,
            [Description("With guids: component number to match as well. Omit to match any number.")]
            int? number = null,
            [Description("Must be true to actually remove; the call is refused otherwise. Not required when dryRun=true.")]
            bool confirm = false,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            // The inner OutputToolRunner.Run lambda holds all validation and dispatch.
            // ConfirmQuestion.Run receives that whole call and wraps it.
            return ConfirmQuestion.Run(questions, logger, "obdedor_remove_components", () => OutputToolRunner.Run(logger, "obdedor_remove_components", () =>
            {
                // An empty componentIdentifiers list counts as absent, so an empty list cannot
                // select the identifier mode.
                bool byIdentifiers = componentIdentifiers is not null && componentIdentifiers.Count > 0;
                // Any one of guids, a non-blank name or number selects the match mode. For
                // example, number=5 alone sets byMatch, and the call then fails the guids check
                // below.
                bool byMatch = (guids is not null && guids.Count > 0) || !string.IsNullOrWhiteSpace(name) || number.HasValue;
                // Exactly one mode must be chosen. If both flags are true (identifiers plus any
                // match argument) or both are false (nothing given), the call is refused.
                if (byIdentifiers == byMatch)
                    throw new ModelEditValidationException(
                        "Pass either componentIdentifiers, or guids together with name (and optionally number) — exactly one of the two modes.");

                List<string> normalizedGuids;
                string? matchName = null;
                if (byIdentifiers)
                {
                    // The identifier mode accepts up to 10,000 component identifiers. The
                    // null-forgiving operator is valid because byIdentifiers already proved the
                    // list is non-null and non-empty.
                    normalizedGuids =
                        ModelEditValidation.NormalizeGuids(componentIdentifiers!, 10000);
                }
                else
                {
                    // Match mode can be entered through name or number alone, so the presence of
                    // part identifiers has to be checked again here.
                    if (guids is null || guids.Count == 0)
                        throw new ModelEditValidationException("guids is required when matching components by name/number.");
                    normalizedGuids =
                        ModelEditValidation.NormalizeGuids(guids, 10000);
                    // Parts given without a usable name are not thrown out as an error here. They
                    // go to RefuseGuidsWithoutName, which runs through the model and returns a
                    // result object.
                    if (string.IsNullOrWhiteSpace(name))
                        return RunRefuseGuidsWithoutName(normalizedGuids);
                    // Reaching this line means name was not blank. RequireText produces the form
                    // that is matched against component names.
                    matchName = ModelEditValidation.RequireText(name!, "name");
                }

                string message = commitMessage ?? "MCP: remove components";
                // On the match path matchName was assigned at the line above, so the
                // null-forgiving operator holds. The number filter is passed on as given, with
                // null meaning any number.
                return byIdentifiers
                    ? RunRemoveByIdentifiers(normalizedGuids, dryRun, confirm, commit, message)
                    : RunRemoveByMatch(normalizedGuids, matchName!, number, dryRun, confirm, commit, message);
            }));
        }

        /// <summary>
        /// The tool performs boolean cuts. It normalizes the targets, checks that the cutter
        /// identifier is a GUID or a Tekla ID, and decides whether an unconfirmed real run has to
        /// be refused before anything is cut.
        /// </summary>
        [ToolSearchTerms(
            "boolean cut with a cutting part, subtract one part from another, make an opening using a part, " +
            "notch with an object")]
        [McpServerTool(Name = "obdedor_add_boolean_cut",
            ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description(
            "Cuts target parts with a cutter part (BooleanPart, type cut); the cutter itself is not modified. " +
            "targetGuids may be parts or assemblies (expanded to their parts, max 500). A real run needs confirm=true: the cuts " +
            "PERMANENTLY remove material, and commit=false does not undo them. A target that is the cutter or does not " +
            "overlap it is skipped. verify=true (default) keeps a cut only if it removed material (the real section of " +
            "the target through the cutter centre lost area, or its VOLUME dropped; verifiedBy says which), else " +
            "deletes it again (no_effective_cut). deleteCutter=true deletes the cutter afterwards, only if a cut was " +
            "kept; it is refused up front when the cutter has components, bolts, welds or rebar attached, was created " +
            "by a component, or is the main part of a multi-part assembly. Returns per-target " +
            "outcomes and, for the first 20 plates or beams, the section before and after. For a plate corner use " +
            "obdedor_set_plate_corner_chamfers. Review with dryRun=true first. Details: tekla://knowledge/bolt-and-weld-tools.")]
        public BooleanCutResultDto AddBooleanCut(
            [Description("GUID of the cutting part.")]
            string cutterGuid,
            [Description("GUIDs or IDs of the parts or assemblies to cut (max 500). Omit to use the current " +
                         "Tekla selection; an empty list is refused. The cutter, if selected too, is skipped.")]
            IReadOnlyList<string>? targetGuids = null,
            [Description("If true, delete the cutter after all targets (only when at least one cut was kept). " +
                         "Default false.")]
            bool deleteCutter = false,
            [Description("Must be true when dryRun=false (the cuts, and deleteCutter, are permanent).")]
            bool confirm = false,
            [Description("Default true: keep a cut only if the target solid section through the cutter lost " +
                         "area or its VOLUME dropped. false skips the check and never rolls back (less safe; " +
                         "only when both the section and VOLUME are unusable, e.g. a part type without a " +
                         "section plane whose VOLUME Tekla does not update).")]
            bool verify = true,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            return ConfirmQuestion.Run(questions, logger, "obdedor_add_boolean_cut", () => OutputToolRunner.Run(logger, "obdedor_add_boolean_cut", () =>
            {
                // When targetGuids is null the current selection is used. Up to 500 targets are
                // accepted before any assembly expansion takes place.
                List<string> normalizedTargets =
                    ModelEditValidation.NormalizeGuidsOrSelection(targetGuids, 500);
                string normalizedCutter = ModelEditValidation.RequireText(cutterGuid, "cutterGuid");
                // The cutter must be a well-formed GUID or a positive Tekla object ID. Anything
                // else fails here with both accepted forms named in the message.
                if (!ModelEditValidation.IsWellFormedIdentifier(normalizedCutter))
                    throw new ModelEditValidationException(
                        "cutterGuid '" + normalizedCutter + "' is neither a well-formed GUID nor a Tekla object ID " +
                        "(a positive number, as Inquire shows).");
                // Only a GUID is rewritten, into the "D" format: hyphenated groups of lowercase
                // hex digits without braces, so "{0A1B...}" becomes "0a1b...". A numeric ID passes
                // through unchanged.
                if (ModelEditValidation.IsWellFormedGuid(normalizedCutter))
                    normalizedCutter = Guid.Parse(normalizedCutter).ToString("D");
                // The up-front refusal applies only to a real, unconfirmed run when
                // questions.CanAsk is false. When the user can be asked, the run continues with
                // confirm=false, and dry runs are never refused here.
                if (!dryRun && !confirm && !questions.CanAsk)
                    throw new ModelEditValidationException(ComponentValidation.BooleanCutRefusal(deleteCutter));

                // The default commit message is "MCP: boolean cut". The verify and deleteCutter
                // flags are passed through without being checked here.
                return RunBooleanCut(normalizedTargets, normalizedCutter, deleteCutter, verify,
                    dryRun, confirm, commit, commitMessage ?? "MCP: boolean cut");
            }));
        }

        /// <summary>
        /// This method and every other private Run method carry NoInlining. Each stays a separate
        /// method that the JIT compiles when it is first called, not merged into the public tool
        /// method that calls it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ComponentDetailDto RunGetComponent(string guid, string? attributeFilter, bool includeSearchedFolders)
        {
            // The tool name is passed to Execute along with the lambda, and the lambda is what
            // runs against the model.
            return modelService.Execute("obdedor_get_component",
                model => ComponentEditOperations.GetComponent(model, guid, attributeFilter, includeSearchedFolders));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ModifyComponentResultDto RunModifyComponent(string guid, List<ParsedComponentAttribute> attributes,
            string? attributesFile, bool allowUnlisted, bool allowTypeChange,
            bool dryRun, bool commit, string commitMessage)
        {
            // The logger is passed only to the editing operations. ModifyComponent receives it,
            // while GetComponent does not.
            return modelService.Execute("obdedor_modify_component",
                model => ComponentEditOperations.ModifyComponent(model, guid, attributes, attributesFile,
                    allowUnlisted, allowTypeChange, dryRun, commit, commitMessage, logger));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ListComponentsResultDto RunList(List<string>? guids, string? name)
        {
            // guids can be null at this point, which asks ComponentOperations.ListComponents to
            // work on the current selection.
            return modelService.Execute("obdedor_list_components",
                model => ComponentOperations.ListComponents(model, guids, name));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ListComponentsResultDto RunInventory(string? name)
        {
            // No part identifiers are passed here, because the inventory covers the whole model; a
            // null name means every type is listed.
            return modelService.Execute("obdedor_list_components",
                model => ComponentOperations.InventoryComponents(model, name));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private InsertComponentResultDto RunInsert(ComponentInsertSpec spec, bool dryRun, bool commit, string commitMessage)
        {
            // Only the insert runs inside GlobalPlane.Run; the other tools call their operations
            // directly. The given points are in global mm, as the tool description says.
            return modelService.Execute("obdedor_insert_component",
                model => GlobalPlane.Run(model, () => ComponentOperations.InsertComponents(
                    model, spec, dryRun, commit, commitMessage, logger)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RemoveComponentsResultDto RunRemoveByIdentifiers(List<string> guids, bool dryRun,
            bool confirm, bool commit, string commitMessage)
        {
            // The confirm flag is not checked in this class for removal. It travels with dryRun
            // and commit to RemoveByIdentifiers.
            return modelService.Execute("obdedor_remove_components", model =>
                ComponentOperations.RemoveByIdentifiers(model, guids, dryRun, confirm, commit, commitMessage, logger));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RemoveComponentsResultDto RunRefuseGuidsWithoutName(List<string> guids)
        {
            // Dry-run, confirm and commit flags are not passed. This path returns a refusal result
            // built from the parts alone.
            return modelService.Execute("obdedor_remove_components",
                model => ComponentOperations.RefuseGuidsWithoutName(model, guids));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RemoveComponentsResultDto RunRemoveByMatch(List<string> guids, string name, int? number,
            bool dryRun, bool confirm, bool commit, string commitMessage)
        {
            // The trimmed name and the optional number are both passed to RemoveByMatch, which
            // matches them against the components on the given parts.
            return modelService.Execute("obdedor_remove_components", model =>
                ComponentOperations.RemoveByMatch(model, guids, name, number, dryRun, confirm, commit, commitMessage, logger));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private BooleanCutResultDto RunBooleanCut(List<string> targets, string cutterGuid, bool deleteCutter,
            bool verify, bool dryRun, bool confirm, bool commit, string commitMessage)
        {
            // The normalized target list and the canonical cutter identifier are handed to
            // AddBooleanCut, along with verify and deleteCutter and the confirm, dry-run and
            // commit flags.
            return modelService.Execute("obdedor_add_boolean_cut",
                model => ComponentOperations.AddBooleanCut(model, targets, cutterGuid, deleteCutter,
                    verify, dryRun, confirm, commit, commitMessage, logger));
        }
    }
}
