/*
 * Exposes the project connection library to MCP clients as three tools: listing saved connection
 * types, saving a new one, and applying a saved one to members in the open Tekla model. Each
 * public tool method does little itself. It wraps a core routine in a runner that logs under the
 * tool's name (OutputToolRunner for list and save, ConfirmQuestion for apply) and pulls
 * per-request services from the call context. Saving goes through SaveCore, which picks exactly
 * one source: another project's library, a hand-made joint, a placed component, or a tool with its
 * arguments. It refuses any mix of these. Applying sends the call to a many-joint or a one-joint
 * path and holds a picture run open for the whole call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Model = Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
namespace TeklaMcpServer.Tools
{
    [McpServerToolType]
    public sealed partial class ConnectionLibraryTools
    {
        /// <summary>
        /// Services handed in once through the constructor and never reassigned, so every tool call
        /// on one instance shares the same model service, registry, settings, question channel and
        /// logger.
        /// </summary>
        private readonly TeklaModelService _modelService;
        private readonly ToolGroupRegistry _registry;
        private readonly ConnectionLibrarySettings _settings;
        private readonly UserQuestions _questions;
        private readonly ILogger<ConnectionLibraryTools> _logger;
        public ConnectionLibraryTools(
            TeklaModelService modelService,
            ToolGroupRegistry registry,
            ConnectionLibrarySettings settings,
            UserQuestions questions,
            ILogger<ConnectionLibraryTools> logger)
        {
            _modelService = modelService;
            _registry = registry;
            _settings = settings;
            _questions = questions;
            _logger = logger;
        }
        /// <summary>More joints than this is refused: the report runs as one script, so the size of the answer is bounded here.</summary>
        public static int MaxBulkJoints { get { return 50000; } }
        /// <summary>What obdedor_apply_connection needs asking of the user before writing anything.</summary>
        private const string ApplyConfirmKind = "applyConnection";
        /// <summary>What they see instead of the stage's note when the user declined (the stage's note describes the same decline to another client).</summary>
        private const string ApplyConfirmRefusal = "Refused: dryRun=false needs confirm=true - members are fitted and parts created. Run with dryRun=true first and show the user the result.";
        /// <summary>How many joints a single-joint entry names when no joint matched: a list too long to read is a wrong target, not a modelling rule.</summary>
        private const int MaxNamedJoints = 6;
        /// <summary>How many skipped or ignored joints the answer lists when nothing was built or the call comes back partial: enough to see why, small enough for a bulk plan.</summary>
        private const int MaxListedSkipped = 200;
        /// <summary>
        /// Internal rather than private, so other code in the same assembly can read this limit
        /// directly.
        /// </summary>
        internal const int MaxRoundsPerCall = 20;
        /// <summary>The JointVerificationDto.Status of a joint that already has the entry's connection: its plate subtrees compare EXACTLY to the entry's frozen member, copy by copy (each side its copy and the other's mirror across the primary's symmetry planes), the same bolt groups, welds and fittings too, and the joint was read as it is (only the component's own attribute POINTS aside: cut plane points and positions are exempt, obdedor_save_connection says why). No other part is part of it: its rebuild would only recreate what is already there.</summary>
        internal const string ConnectedStatus = "alreadyConnected";
        /// <summary>
        /// The one scope word ListConnections handles before ConnectionStore.NormalizeScope sees
        /// the input; a trimmed, case-insensitive match such as " Everywhere " becomes this exact
        /// value.
        /// </summary>
        internal const string EverywhereScope = "everywhere";
        internal const double CoverPlateInLineDegrees = 1d;
        private const int MaxPictureAttempts = 3;
        /// <summary>
        /// Read-only listing tool: it returns a CallToolResult rather than a DTO because
        /// RunWithImages can attach a picture to the text result.
        /// </summary>
        [McpServerToolAttribute(Name = "obdedor_list_connections", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Lists the connection types saved for the OPEN MODEL's project (its connection library) and, with sharing on, the office library: each entry's name, what it is, the profiles it was worked out for, the tool that builds it and that tool's saved numbers (shared entries also scope, owner and revision). Apply one to selected members with obdedor_apply_connection - no drawing to read; change one with obdedor_edit_connection. Filter with query (matches name, description, profiles, source). scope=everywhere also searches every other project on this PC (rows carry project); bring one here with obdedor_save_connection fromLibrary. When one entry is listed its sketch comes too. Read-only.")]
        [ToolSearchTerms("saved connections for this project, connection library, list connection types, which custom connections exist, project connection types, what connections have been saved")]
        public CallToolResult ListConnections(
            RequestContext<CallToolRequestParams> context,
            [Description("Optional text to filter by, e.g. 'IPE140' or 'side plate'.")] string query = null,
            [Description("project, office, company, all (default: those three) or everywhere (all, plus every other project on this PC).")] string scope = null,
            [Description("Only entries of this owner: account, user name, display name, or me.")] string owner = null,
            [Description("Show the full plan steps of hand-made joints when several entries are listed (one line each otherwise).")] bool details = false)
        {
            // ClientFeatures and SketchStore are resolved from this request's service provider,
            // not from fields; GetRequiredService throws if either is not registered.
            return OutputToolRunner.RunWithImages(
                _logger,
                "obdedor_list_connections",
                context.Services.GetRequiredService<ClientFeatures>(),
                context.Services.GetRequiredService<SketchStore>(),
                delegate
                {
                    // "everywhere" is checked first and passed through as is; any other value,
                    // including null or blank, goes to NormalizeScope with "all" as its default.
                    var what = string.Equals(scope?.Trim(), EverywhereScope, StringComparison.OrdinalIgnoreCase)
                        ? EverywhereScope
                        : ConnectionStore.NormalizeScope(scope, "all", true);
                    // Blank query and owner are passed as null rather than as empty or whitespace
                    // text, and non-blank ones are trimmed, so " IPE140 " filters the same as
                    // "IPE140".
                    var result = ExecuteList(
                        string.IsNullOrWhiteSpace(query) ? null : query.Trim(),
                        what,
                        string.IsNullOrWhiteSpace(owner) ? null : owner.Trim(),
                        details);
                    // The list result is returned together with whatever OnePicture derives from
                    // that same result.
                    return new ImageToolResult(result, OnePicture(result));
                });
        }
        /// <summary>
        /// Writes only the library file, never the model; the work is done by SaveCore inside
        /// OutputToolRunner.Run, and this wrapper handles bookkeeping of refused attempts.
        /// </summary>
        [McpServerToolAttribute(Name = "obdedor_save_connection", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        [Description("Saves a connection type to the open model's project library under a name, to apply it to other members later with obdedor_apply_connection instead of reading the drawing again. THREE WAYS: (1) fromComponent = the GUID or ID of a connection already placed and checked in the model: its name, number, stored attributes, orientation and member profiles are saved. (2) fromJoint={primary, secondary} of a joint made BY HAND (plates, bolt groups, welds, fittings, cut planes, boolean cuts): saved as obdedor_run_plan steps in the secondary's frame, rebuilt at each joint it is applied to (side=mirror for a mirror image). (3) tool + arguments, AFTER a clean dry run the user has checked: the SAME tool and arguments, WITHOUT the members and run flags (primary/secondary, primary/brace, column/beams, first/second, primaryGuid/secondaryGuids, dryRun, commit, confirm, commitMessage; for obdedor_insert_component also kind). The profiles come from primaryProfile/secondaryProfile, else the component's members, else the selection; apply refuses other profiles. An existing name is refused unless overwrite=true. Only the library file is written; the model is not changed. To change a saved entry later use obdedor_edit_connection. scope=office saves it in the office library for every project; a shared entry is yours, only you change it. fromLibrary=Project:Name copies an entry of another project on this PC here (obdedor_list_connections scope=everywhere finds them). Its sketch is drawn for the monitor's Saved connections tab.")]
        [ToolSearchTerms("save this connection, remember this connection type, add to the connection library, store connection for the project, reuse this connection on other beams, save the component I placed, save custom component as connection type, save this hand-made joint, do it like that one, copy the plates bolts and welds of this joint to other joints")]
        public SaveConnectionResultDto SaveConnection(
            RequestContext<CallToolRequestParams> context,
            [Description("Name to apply it by, e.g. 'IPE270-IPE140-A'.")] string name,
            [Description("The tool that builds it: obdedor_build_beam_to_beam_connection, obdedor_build_end_plate_connection, obdedor_build_fin_plate_connection, obdedor_build_plate_connection, obdedor_build_splice_connection (I/H or hollow), obdedor_build_gusset_connection, obdedor_build_base_plate_connection (one member: the column) or obdedor_insert_component. Omit when fromComponent is given.")] string tool = null,
            [Description("That tool's arguments exactly as dry-run, minus the members and run flags, e.g. {plateThickness: 18, plateWidth: 160, ...}. Omit when fromComponent is given.")] JsonElement? arguments = null,
            [Description("GUID or Tekla ID of a CONNECTION, DETAIL (e.g. a base plate: its place on the member is saved) or COMPONENT placed in the model, saved as it is (name, number, all stored attributes, what it built). Give this INSTEAD of tool and arguments.")] string fromComponent = null,
            [Description("{primary, secondary} (GUIDs or IDs) of a hand-made joint: its plates, bolt groups, welds, fittings, cut planes and boolean cuts are saved as steps. A joint of several members: secondaries=[...] instead of secondary. INSTEAD of tool/arguments/fromComponent.")] JointRefDto fromJoint = null,
            [Description("What it is, in words, e.g. 'IPE140 into IPE270 web side: 190x160x18 end plate, 270x160x18 side plate, 6 M16'.")] string description = null,
            [Description("Profile of the main member it is for, e.g. IPE270. Default: from fromComponent's primary, else the Tekla selection.")] string primaryProfile = null,
            [Description("Profile of the member(s) framing in, e.g. IPE140. Default: from fromComponent's secondary, else the Tekla selection.")] string secondaryProfile = null,
            [Description("Where the numbers came from, e.g. the drawing name. Default with fromComponent: the component.")] string source = null,
            [Description("Replace an entry with the same name. Default false.")] bool overwrite = false,
            [Description("project (default) or office: the office library shared by everyone.")] string scope = null,
            [Description("With overwrite, a shared entry: the revision you read; refused when someone changed it since.")] int? baseRevision = null,
            [Description("Project:Name of an entry saved in another project on this PC, copied here under name. INSTEAD of tool/arguments/fromComponent/fromJoint.")] string fromLibrary = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return OutputToolRunner.Run(
                _logger,
                "obdedor_save_connection",
                delegate
                {
                    // The try covers only SaveCore and the bookkeeping after it, so the filter
                    // below judges exceptions raised while validating and saving.
                    try
                    {
                        // After a successful save, any refusals recorded earlier under the stored
                        // entry's name are dropped through SaveRefusals.Forget.
                        var result = SaveCore(name, tool, arguments, fromComponent, fromJoint, description, primaryProfile, secondaryProfile, source, overwrite, scope, baseRevision, fromLibrary, context, cancellationToken);
                        SaveRefusals.Forget(result.Connection.Name);
                        return result;
                    }
                    catch (ArgumentException e) when (e is ModelEditValidationException || !TeklaRuntimeDiagnostics.IsThrownByTekla(e))
                    {
                        // Records the refusal under the name as given, stamped in UTC, before
                        // rethrowing with SaveRefusals.Refusal's wording; the original exception
                        // is kept as the inner exception.
                        SaveRefusals.Note(name, e.Message, DateTime.UtcNow);
                        throw new ArgumentException(SaveRefusals.Refusal(e.Message), e);
                    }
                });
        }
        /// <summary>
        /// Checks run in a fixed order: scope and base revision, then fromLibrary, then fromJoint,
        /// then fromComponent, then tool with arguments. Each branch returns, so at most one source
        /// is ever saved.
        /// </summary>
        private SaveConnectionResultDto SaveCore(
            string name,
            string tool,
            JsonElement? arguments,
            string fromComponent,
            JointRefDto fromJoint,
            string description,
            string primaryProfile,
            string secondaryProfile,
            string source,
            bool overwrite,
            string scope,
            int? baseRevision,
            string fromLibrary,
            RequestContext<CallToolRequestParams> context,
            CancellationToken cancellationToken)
        {
            // Scope defaults to "project"; CheckBaseRevision sees overwrite alongside
            // baseRevision, and both travel together in one SaveTarget to whichever save routine
            // runs.
            var target = new SaveTarget(ConnectionStore.NormalizeScope(scope, "project", false), CheckBaseRevision(baseRevision, overwrite));
            // A "company" scope that gets through NormalizeScope is still refused here, with a
            // message built from the normalized entry name.
            if (target.Scope == "company")
            {
                throw new ArgumentException(ConnectionStore.CompanyRefusal(ConnectionLibrary.NormalizeName(name)));
            }
            if (!string.IsNullOrWhiteSpace(fromLibrary))
            {
                // Arguments count as given only when they hold a JSON value other than null or
                // undefined, so an explicit "arguments": null does not block a fromLibrary copy.
                if (!string.IsNullOrWhiteSpace(tool)
                    || (arguments.HasValue && arguments.Value.ValueKind != JsonValueKind.Undefined && arguments.Value.ValueKind != JsonValueKind.Null)
                    || !string.IsNullOrWhiteSpace(fromComponent)
                    || fromJoint != null)
                {
                    throw new ArgumentException("Give fromLibrary alone, without tool, arguments, fromComponent or fromJoint: it copies a saved entry as it is.");
                }
                // The copy goes straight to ExecuteCopyFromLibrary with the trimmed source
                // reference; no entry is built and no picture is drawn in this branch.
                return ExecuteCopyFromLibrary(fromLibrary.Trim(), ConnectionLibrary.NormalizeName(name), overwrite, target);
            }
            // Description, profiles and source go through Optional; the timestamp is UTC. Tool,
            // Component and Arguments are filled in by whichever branch follows.
            var entry = new ConnectionLibraryEntry
            {
                Name = ConnectionLibrary.NormalizeName(name),
                Description = Optional(description),
                PrimaryProfile = Optional(primaryProfile),
                SecondaryProfile = Optional(secondaryProfile),
                Source = Optional(source),
                SavedUtc = DateTime.UtcNow
            };
            // Despite its name, hasTool is about the arguments only: true when they carry a JSON
            // value other than null or undefined. The tool text is tested separately wherever it
            // matters.
            var hasTool = arguments.HasValue
                && arguments.Value.ValueKind != JsonValueKind.Undefined
                && arguments.Value.ValueKind != JsonValueKind.Null;
            if (fromJoint != null)
            {
                // The joint alone says what it saves: a tool or a component next to it would take the other branch, silently.
                if (!string.IsNullOrWhiteSpace(tool) || hasTool || !string.IsNullOrWhiteSpace(fromComponent))
                {
                    throw new ArgumentException("Give fromJoint alone, without tool, arguments or fromComponent: it reads the joint's objects and saves them as steps.");
                }
                // Any key in fromJoint other than primary, secondary or secondaries is rejected,
                // and the message lists the accepted keys.
                ModelEditValidation.RejectUnknownKeys(fromJoint.UnknownKeys, "fromJoint", "primary, secondary, secondaries");
                // The primary is required, then normalized as a one-item list; index 0 takes the
                // single GUID back out.
                var primary = ModelEditValidation.NormalizeGuids(new[] { ModelEditValidation.RequireIdentifier(fromJoint.Primary, "fromJoint.primary") }, 1)[0];
                var secondaries = JointSecondaries(fromJoint);
                // Members are compared case-insensitively, so a GUID given in upper case in one
                // place and lower case in the other still counts as the same member; the message
                // then depends on whether one or several secondaries were given.
                if (secondaries.Any(x => string.Equals(primary, x, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ArgumentException(secondaries.Count == 1
                        ? "fromJoint: primary and secondary are the same member."
                        : "fromJoint: the primary is also listed as a secondary.");
                }
                // The picture for a multi-member joint is drawn from the primary and the first
                // secondary only.
                return WithSavedPicture(context, SaveFromJoint(entry, primary, secondaries, overwrite, target), target.Scope, primary, secondaries[0], cancellationToken);
            }
            if (!string.IsNullOrWhiteSpace(fromComponent))
            {
                if (!string.IsNullOrWhiteSpace(tool) || hasTool)
                {
                    throw new ArgumentException("Give either fromComponent, or tool and arguments - not both: fromComponent reads the tool (obdedor_insert_component) and its arguments from the placed connection.");
                }
                // The identifier may be a GUID or a Tekla ID. It is normalized before the
                // component is read, so the snapshot always comes from one resolved object.
                var componentId = ModelEditValidation.RequireIdentifier(fromComponent, "fromComponent");
                var snapshot = ExecuteReadComponent(ModelEditValidation.NormalizeGuids(new[] { componentId }, 1)[0]);
                // A new list is made so that ArgumentsFrom can add notes without changing the
                // snapshot's own list; the same list is then reported back in the result.
                var notes = new List<string>(snapshot.Notes);
                // A placed component is always saved as a obdedor_insert_component entry,
                // whatever built it. That is why a tool or arguments given beside it are refused
                // above.
                entry.Tool = "obdedor_insert_component";
                entry.Component = snapshot.Component;
                // Arguments derived from the snapshot are checked against the rule for this entry,
                // the same way the tool branch checks caller-supplied arguments.
                entry.Arguments = CheckArguments(ConnectionLibrary.RuleFor(entry), ArgumentsFrom(snapshot, entry, notes));
                // Reports what was read from the model: identity, name and number, the number of
                // stored attributes, member profiles, placement settings and the notes. Component
                // kind, detail and reference children are null-safe because the snapshot's
                // Component may be null.
                var from = new SavedFromComponentDto(
                    snapshot.Guid,
                    snapshot.Id,
                    snapshot.Type,
                    snapshot.Name,
                    snapshot.Number,
                    snapshot.Attributes.Count,
                    snapshot.PrimaryProfile,
                    snapshot.SecondaryProfiles,
                    snapshot.PositionType,
                    snapshot.AutoDirectionType,
                    snapshot.UpVector,
                    notes,
                    snapshot.Component?.Kind,
                    snapshot.Component?.Detail?.Describe(),
                    snapshot.Component?.ReferenceChildren?.Describe());
                // Unlike the tool branch, this saves with false as ExecuteSave's third argument
                // and no portable form; the picture uses the component's primary (empty text when
                // unknown) and its first secondary, or null when it has none.
                return WithSavedPicture(context, ExecuteSave(entry, overwrite, false, from, null, null, target), target.Scope, snapshot.PrimaryGuid ?? string.Empty, snapshot.SecondaryGuids.FirstOrDefault(), cancellationToken);
            }
            // Reached only when no other source was given: both a tool name and non-null arguments
            // are then required.
            if (string.IsNullOrWhiteSpace(tool) || !hasTool)
            {
                throw new ArgumentException(
                    "Give tool and arguments (the tool and arguments of a checked dry run), or fromComponent (the GUID or ID of a connection placed in the model).");
            }
            // The tool name is mapped by CurrentTool before the run_plan check. An alias that maps
            // to obdedor_run_plan is refused as well.
            entry.Tool = ConnectionLibrary.CurrentTool(tool.Trim());
            if (entry.Tool == "obdedor_run_plan")
            {
                throw new ArgumentException(
                    "A obdedor_run_plan entry is saved from a joint built in the model: obdedor_save_connection fromJoint={primary, secondary}.");
            }
            // The rule is looked up by the mapped tool name, so an alias is validated under the
            // same rule as the current name.
            var rule = ConnectionLibrary.RuleFor(entry.Tool);
            entry.Arguments = CheckArguments(rule, arguments.Value);
            // This is the only branch that passes true and a MakePortable form to ExecuteSave; no
            // members are involved, so the picture gets null for both member GUIDs.
            return WithSavedPicture(context, ExecuteSave(entry, overwrite, true, null, MakePortable(entry), null, target), target.Scope, null, null, cancellationToken);
        }
        /// <summary>
        /// Dry run by default; ConfirmQuestion.RunAsync wraps the work with the user question
        /// channel, and the body only dispatches to the one-joint or many-joint path.
        /// </summary>
        [McpServerToolAttribute(Name = "obdedor_apply_connection", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description("Builds a SAVED connection type (see obdedor_list_connections) on members: the most reliable way to build a project's custom connection, with no drawing to read. ONE JOINT: pass primary and secondaries, or omit both to use the selected members (the server tells the main member from those whose end is at it). MANY JOINTS: allJoints=true finds every joint among guids or the selection, or joints=[{primary, secondary}] lists them. No joint cap: the call counts every matching joint, builds them in a fixed order until its time budget (connections.applySecondsPerCall, 45 s) is spent and says how many were built, skipped and are LEFT; call again with the same arguments to continue (it reuses the joint list and skips the joints already built). A member set too big to measure in one call is measured over several ('MEASURING: N of M members', nothing built yet; the same arguments continue). With commit=true each call commits what it built (one undo step per call: a stopped client loses nothing). limit=N builds at most N. Progress per joint. Members with other profiles than the entry was saved for are refused or skipped (ignoreProfiles=true overrides; the numbers may then be wrong). A one-member entry (a detail such as a base plate) takes primary alone, or allJoints=true for every member among guids or the selection. A splice entry takes the end-to-end pairs. A hand-made joint saved fromJoint runs its steps (obdedor_run_plan) at each joint, placed where the members meet; a failed joint is rolled back. Each built joint is compared with the saved reference (verification). Each joint runs the entry's own tool with its saved numbers and checks; one failing joint does not stop the others. DRY RUN BY DEFAULT: show the user the result, then call again with dryRun=false and confirm=true (without confirm, a client that can ask gets ONE question stating the total and how long they take; a yes also covers the calls that continue with the same arguments, up to 2 h). Details: tekla://knowledge/connection-builders.")]
        [ToolSearchTerms("apply a saved connection, build the project connection on the selected beams, use connection type from the library, apply IPE270-IPE140-A to these beams, repeat this connection on other members, apply connection to all joints, roll out the connection to every beam, connect all selected beams, build the same joint as that one, mirror the joint on the opposite wall")]
        public async Task<CallToolResult> ApplyConnection(
            RequestContext<CallToolRequestParams> context,
            [Description("The saved connection's name, e.g. 'IPE270-IPE140-A'.")] string name,
            [Description("GUID/ID of the main member. Give together with secondaries, or omit both to use the selection. A base plate entry (obdedor_build_base_plate_connection) or a detail entry takes primary alone: the column.")] string primary = null,
            [Description("GUIDs/IDs of the member(s) framing into it. Give together with primary, or omit both to use the selection.")] IReadOnlyList<string> secondaries = null,
            [Description("Default TRUE: only plan and check. false builds (needs confirm=true).")] bool dryRun = true,
            [Description("Must be true when dryRun=false: members are fitted and plates, bolts, welds or a component created.")] bool confirm = false,
            [Description("Commit at the end (one undo step).")] bool commit = false,
            [Description("Apply even though the members' profiles differ from the ones the entry was saved for. Default false.")] bool ignoreProfiles = false,
            [Description("Commit message (with commit=true).")] string commitMessage = null,
            [Description("Build even when an existing plate or bolt group sits where a planned plate goes. Default false.")] bool allowExisting = false,
            [Description("Only with dryRun=true, builders only (not obdedor_insert_component): draw the plan as temporary graphics; remove each joint's previewGraphicIds with obdedor_visualize_objects action=clear. Default false.")] bool preview = false,
            [Description("Apply to EVERY joint among guids (or the selection). Not with primary/secondaries or joints. Default false.")] bool allJoints = false,
            [Description("allJoints only: GUIDs/IDs of the members to search (a one-member entry: the members to get it). Omit to use the selection.")] IReadOnlyList<string> guids = null,
            [Description("Explicit joints, each {primary, secondary} (GUIDs or IDs), e.g. from obdedor_find_joints. Not with primary/secondaries or allJoints.")] IReadOnlyList<JointPairDto> joints = null,
            [Description("allJoints/joints: also build on joints already connected. Default false (skipped and listed).")] bool includeAlreadyConnected = false,
            [Description("allJoints/joints: how far, mm, a member's end may be from the other member and still count as a joint. Default 50.")] double tolerance = 50d,
            [Description("Component entries only: [{name, value, type?}] over the saved attributes, e.g. [{name: 'P1', value: '0'}]. A name or dialog label of a parameter the component's dialog EXPOSES (others are refused, listing the allowed ones); type defaults to the dialog's. Each joints[] item may carry its own attributes, which win.")] IReadOnlyList<AttributeOverrideDto> attributes = null,
            [Description("Hand-made joint entries (fromJoint) only: same (default); mirror = its mirror image across the secondary's axis and up (the joint on the opposite wall); both = the saved layout and its mirror at each joint.")] string side = "same",
            [Description("allJoints/joints: build at most this many joints in this call (an explicit chunk; without it the time budget decides), in a fixed order (primary id, secondary id, end); the answer says how many are left. Call again to continue: joints already built are skipped. Not with includeAlreadyConnected.")] int? limit = null,
            [Description("allJoints/joints: joint rows listed in the answer, half as many of each other list (skipped, ambiguous, ignored; default 100, connections.findListedJoints; at most 300; 0 = only failures). Failures first; the counts stay complete.")] int? rows = null,
            [Description("allJoints only. Pairs with an end at each other (knee, column top): rule = column, else deeper, at a corner the one running on, else longer, is main (mainBy); ambiguous = list them. Default: remembered, else ask.")] string ambiguousMain = null,
            [Description("Beam to beam entries with a side plate: trim or past at a primary end. Default: refused.")] string atPrimaryEnd = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var result = await ConfirmQuestion.RunAsync(
                _questions,
                _logger,
                "obdedor_apply_connection",
                async delegate
                {
                    // The picture run starts before any building; BeginPictureRun may hand back
                    // null, so disposal is guarded below.
                    var pictures = BeginPictureRun(context, name);
                    try
                    {
                        // Any non-null joints list, even an empty one, takes the many-joint path.
                        // ApplyOne receives neither allJoints nor joints, since choosing it
                        // already implies both are unset.
                        return allJoints || joints != null
                            ? await ApplyMany(context, name, primary, secondaries, dryRun, confirm, commit, ignoreProfiles, commitMessage, allowExisting, preview, allJoints, guids, joints, includeAlreadyConnected, tolerance, attributes, side, limit, rows, ambiguousMain, atPrimaryEnd, cancellationToken).ConfigureAwait(false)
                            : await ApplyOne(context, name, primary, secondaries, dryRun, confirm, commit, ignoreProfiles, commitMessage, allowExisting, preview, guids, includeAlreadyConnected, tolerance, attributes, side, limit, rows, ambiguousMain, atPrimaryEnd, cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Disposal runs in finally, so the picture run is closed whether the apply
                        // completes, throws or is cancelled.
                        if (pictures != null)
                        {
                            pictures.Dispose();
                        }
                    }
                }).ConfigureAwait(false);
            // The result is whatever ConfirmQuestion.RunAsync produced, which may differ from the
            // body's own return value, for example when the user is asked first.
            return result;
        }
    }
}
