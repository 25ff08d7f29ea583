/*
 * Exposes the model-editing MCP tools: creating parts, checking catalog names, modifying part
 * properties, and moving, copying and deleting objects. Each public tool method does its checks
 * inside Run. Those checks turn raw arguments into validated values (part specs, property changes,
 * rotations, GUID lists) and refuse malformed input before the model service is called. The method
 * then calls a private Execute method, which hands a lambda to TeklaModelService.Execute, where
 * the operations classes do the model work; move and copy also run inside GlobalPlane.Run. Run
 * resets GlobalPlaneLog before each body, attaches its restore warning to the result, and turns
 * every exception into an McpException that names the tool.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Semantic;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// MCP tools that create, edit, move, copy or delete model objects. Every call validates
    /// up front and runs through <see cref="TeklaModelService.Execute{T}"/>. The real work
    /// lives in the services layer.
    /// </summary>
    [McpServerToolType]
    public sealed class ModelEditTools
    {
        /// <summary>
        /// Parameter description texts shared by several tools below. They are constants because
        /// attribute arguments must be compile-time constants, and some are concatenated into
        /// longer constant descriptions.
        /// </summary>
        private const string DryRunDescription = "Only report what would change.";
        private const string CommitDescription = "Commit at the end (one undo step).";
        private const string CommitMessageDescription = "Commit message (with commit=true).";
        /// <summary>
        /// The 10000 quoted here is MaxWriteGuids, so the text and the constant have to change
        /// together.
        /// </summary>
        private const string WriteGuidsDescription =
            "GUIDs or IDs (max 10000). Omit to use the current Tekla selection; an empty list is refused.";
        private const string SkipCatalogDescription =
            "If true, do not check profile and material against the catalog. Default false. Use only when " +
            "a name is known to be right but the lookup rejects it (e.g. an unusual parametric profile string).";
        /// <summary>
        /// Rotation text shared by move and copy. CopyObjects appends a sentence to it saying that
        /// the angle is per copy.
        /// </summary>
        private const string RotationParameterDescription =
            "Optional rotation {about, axis, angleDegrees}. about: the pivot point the axis passes through, " +
            "any location form ({x,y,z}, {grid:\"A/1\", z|level}, {frame:{...}}). axis: global direction {x,y,z}, " +
            "any non-zero length, default {0,0,1} (vertical). angleDegrees: non-zero; POSITIVE is counter-clockwise " +
            "looking down the axis towards the pivot (right-hand rule): +90 about {0,0,1} turns +X into +Y. " +
            "Unknown keys are refused.";
        /// <summary>
        /// Ends with a space because CopyObjects concatenates it directly before "Up to 10000
        /// source"; without the space the two sentences would run together.
        /// </summary>
        private const string RotationOrderDescription =
            "ORDER: each object is rotated about the pivot FIRST, then translated by (dx, dy, dz) in global " +
            "directions; any object, components included, rotates, and the result gives each object's reference " +
            "point before, expected and after (more than 1 mm off is a warning). ";

        /// <summary>
        /// Largest combined number of profile and material names CheckCatalog accepts. Blank and
        /// null entries are dropped before counting, but duplicates are kept and counted.
        /// </summary>
        private const int MaxCatalogNames = 500;
        /// <summary>
        /// GUID cap for ModifyParts only, far above MaxWriteGuids. Its tool description says a
        /// large job is time-boxed and continued by repeating the call.
        /// </summary>
        private const int MaxModifyGuids = 2000000;
        /// <summary>
        /// GUID cap shared by move, copy and delete, each passing it to NormalizeGuidsOrSelection.
        /// </summary>
        private const int MaxWriteGuids = 10000;
        /// <summary>
        /// Translation length in mm at or above which a copy step counts as a real shift.
        /// CopyObjects passes the result of this comparison to RotationMath.RejectCopyOntoSource.
        /// </summary>
        private const double MinCopyTranslationMillimetres = 0.001;

        /// <summary>
        /// Injected by the constructor. udaCatalog is used only by ExecuteModify, questions only by
        /// the confirmation wrapper in DeleteObjects, and logger by Run and every operation.
        /// </summary>
        private readonly TeklaModelService modelService;
        private readonly UdaCatalog udaCatalog;
        private readonly UserQuestions questions;
        private readonly ILogger<ModelEditTools> logger;

        public ModelEditTools(TeklaModelService modelService, UdaCatalog udaCatalog,
            UserQuestions questions, ILogger<ModelEditTools> logger)
        {
            this.modelService = modelService;
            this.udaCatalog = udaCatalog;
            this.questions = questions;
            this.logger = logger;
        }

        /// <summary>
        /// These flags are the MCP tool annotations. Creating parts adds objects and removes none,
        /// so it is not destructive, but repeating a call creates a second set, so it is not
        /// idempotent either.
        /// </summary>
        [McpServerTool(Destructive = false, Idempotent = false,
            OpenWorld = false, ReadOnly = false, Name = "obdedor_create_parts")]
        [ToolSearchTerms("model a steel frame, build a structure from instructions, portal frame, " +
            "create many beams and columns at once, place columns at grid intersections, " +
            "create footings, pad footing, strip footing, concrete wall panel, slab, " +
            "polybeam, curved or bent beam, model the building, add a steel member between two points, " +
            "place a beam, rafter, purlin, girder, brace, add an IPE or HEA profile, " +
            "create a single beam, create a beam, place a column, add a vertical member, " +
            "post, stanchion, create a single column, create a column, " +
            "create a slab, concrete slab, floor slab, plate, base plate, gusset, " +
            "wall plate, sheet, flat part with an outline, contour plate, create a plate")]
        [Description("Creates MANY parts in one call with one commit - the tool for modelling a structure " +
            "from instructions. Types: beam, column, pad_footing, strip_footing, panel, plate, slab, " +
            "polybeam. Points: global {x, y, z} OR {grid: \"A/1\", z: 3000} or {grid: \"A/1\", " +
            "level: \"+3000\"}, optional dx/dy/dz; obdedor_get_grids lists the labels. grid also takes " +
            "\"B+3000/3\" (mm off a line), \"x 83000, y 31000\" and \"B/3 +4.000\" (level in metres; then no z). " +
            "Point counts: beam, strip_footing, panel 2 (start, end); column and pad_footing 1 base " +
            "point plus height, or 2; plate and slab 3+ outline points in order; polybeam 2+. A plate's " +
            "profile is its thickness (PL16), its points its mid-plane; a slab's points are its TOP surface. " +
            "Radii are point chamfers (rounding, arc_point), never short segments or a cutter part. " +
            "ALL-OR-NOTHING: everything is checked before anything is inserted; 'problems' lists every " +
            "issue with the closest real names. Run dryRun=true first to see the resolved global points. " +
            "Global coordinates whatever the work plane. End plate from a beam into a column flange " +
            "or web: obdedor_build_end_plate_connection. Details: tekla://knowledge/modelling-tools.")]
        public CreatePartsResultDto CreateParts(
            [Description("The parts to create: [{type, points: [{x,y,z} or {grid, z|level} or " +
                "{frame: {part, from, along, up, side}}, each with " +
                "optional chamfer {type, x?, y?} on plate/slab/polybeam points], profile, material, height?, partClass?, name?, finish?, " +
                "position?: {plane?, planeOffset?, rotation?, rotationOffset?, depth?, depthOffset?}, " +
                "orient?: {up?: {x,y,z}, leg?, face?, gauge?, toes?, toesToward?, webAlong?, webAngle?}, " +
                "startOffset?: {dx?, dy?, dz?}, endOffset?: {dx?, dy?, dz?}}]. Max 200. " +
                "chamfer.type is none, line, rounding, arc, arc_point, square, square_parallel or line_and_arc; " +
                "x (mm; the radius for rounding and arc) is required except for none and arc_point (which take " +
                "none: arc_point puts the point on an arc through its neighbours); y only for " +
                "line/square/square_parallel/line_and_arc (default x); not on a polybeam's first or last point. " +
                "startOffset/endOffset (mm) are the Start/End offset of a beam, column, footing or panel " +
                "(refused for plate, slab, polybeam). A frame point is in a beam's or column's own frame " +
                "(obdedor_get_member_frame). Defaults: class beam 1, column 2, " +
                "plate 99 (others Tekla's); name = the type in capitals; position beam MIDDLE/TOP/BEHIND, " +
                "column and pad_footing MIDDLE/FRONT/MIDDLE (centred on the base point), plate " +
                "MIDDLE/TOP/MIDDLE (plane/rotation/depth; offsets 0). " +
                "Plane MIDDLE|LEFT|RIGHT, rotation FRONT|TOP|BACK|BELOW, depth MIDDLE|FRONT|BEHIND. " +
                "orient (beam, polybeam; NOT verified live as one call) lays the profile with its up " +
                "toward up (e.g. a sloped roof's normal): the server computes rotationOffset; for an " +
                "equal angle (L70*7) also leg down|up (BELOW|TOP), face centre|top|bottom (the face on " +
                "the reference line) and gauge (mm from the heel: that bolt line on the line); do not " +
                "set position.rotationOffset with it, nor rotation for an angle. For a channel " +
                "(UNP160) add toes left|right|up|down (or toesToward {x,y,z}): which way the flange " +
                "tips point, so a pitched roof's two slopes mirror (e.g. toes down = both down-slope); " +
                "worked out for rotation TOP (default) or BELOW, NOT verified live. A column takes " +
                "orient {webAlong: x|y} or {webAngle: degrees from global X in plan} instead of up " +
                "(vertical members only; rotation FRONT + the angle, NOT verified live).")]
            IReadOnlyList<PartItemDto> parts,
            [Description(SkipCatalogDescription)] bool skipCatalogCheck = false,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            // Validation runs inside Run so that a ModelEditValidationException thrown by
            // PartKinds.Validate reaches the client as an McpException prefixed
            // "obdedor_create_parts: ".
            return Run("obdedor_create_parts", () =>
            {
                // Turns the DTOs into BatchPartSpec values, throwing on a bad batch before the
                // model service is touched. The catalog check is not done here: skipCatalogCheck
                // is handed on to PartBatchOperations.CreateParts.
                var specs = PartKinds.Validate(parts);

                // The default message counts validated specs, so a batch of 3 parts gets "MCP:
                // create 3 part(s)".
                return ExecuteCreateParts(specs, skipCatalogCheck, dryRun, commit,
                    commitMessage ?? $"MCP: create {specs.Count} part(s)");
            });
        }

        /// <summary>
        /// Marked read-only and idempotent: the body only looks names up, and ExecuteCheckCatalog
        /// ignores the model argument that Execute supplies.
        /// </summary>
        [McpServerTool(Destructive = false, Idempotent = true,
            OpenWorld = false, ReadOnly = true, Name = "obdedor_check_catalog")]
        [ToolSearchTerms("is this profile valid, does this material exist, check profile name, " +
            "check steel grade, look up catalog, which profiles exist, verify HEA IPE size")]
        [Description("Checks profile and material names against the running Tekla catalog without " +
            "changing anything. Returns found / not-found / unverified per name, and for a name that " +
            "does not exist, the closest names that do (e.g. IPE310 -> IPE300, IPE330). Profiles are matched " +
            "as library profiles (HEA300, IPE240) and as parametric profile strings (PL20*300, RHS200*100*8). " +
            "Names are case-sensitive. Use it before obdedor_modify_parts, or to settle names before building a " +
            "batch for obdedor_create_parts (which checks them itself anyway).")]
        public CheckCatalogResultDto CheckCatalog(
            [Description("Profile names to check, e.g. [\"HEA300\", \"PL20*300\"]. Optional.")]
            IReadOnlyList<string>? profiles = null,
            [Description("Material names to check, e.g. [\"S355J2\"]. Optional.")]
            IReadOnlyList<string>? materials = null)
        {
            return Run("obdedor_check_catalog", () =>
            {
                // Each name is trimmed, and null or whitespace entries become empty and are
                // dropped, so [" HEA300 ", null, ""] leaves just "HEA300". Case is not changed.
                var profileNames = (profiles ?? Array.Empty<string>())
                    .Select(n => n?.Trim() ?? string.Empty).Where(n => n.Length > 0).ToList();

                var materialNames = (materials ?? Array.Empty<string>())
                    .Select(n => n?.Trim() ?? string.Empty).Where(n => n.Length > 0).ToList();

                // Counts after filtering, so a call whose names are all blank is refused the same
                // way as one with no lists at all.
                if (profileNames.Count + materialNames.Count == 0)
                {
                    throw new ModelEditValidationException(
                        "Give at least one name in profiles or materials.");
                }

                // The cap applies to both lists together: 300 profiles plus 201 materials makes
                // 501 and is refused.
                if (profileNames.Count + materialNames.Count > MaxCatalogNames)
                {
                    throw new ModelEditValidationException(
                        $"At most {MaxCatalogNames} names per call.");
                }

                // Only reached with 1 to MaxCatalogNames non-blank names.
                return ExecuteCheckCatalog(profileNames, materialNames);
            });
        }

        /// <summary>
        /// Idempotent because setting the same fields to the same values again leaves the parts as
        /// they were. Destructive because existing properties are overwritten.
        /// </summary>
        [McpServerTool(Destructive = true, Idempotent = true,
            OpenWorld = false, ReadOnly = false, Name = "obdedor_modify_parts")]
        [ToolSearchTerms("change the profile of a beam, change material, change the steel grade, " +
            "rename parts, change part class, change part prefix or start number, " +
            "change position or rotation of a part, edit part properties, " +
            "set the numbering series, assembly prefix and start number of an assembly, " +
            "part and assembly numbering series")]
        [Description("Edits the properties of existing parts as in Tekla's part dialog: profile, material, " +
            "class, name, finish, numbering series, position, beam/column start and end offsets and UDAs. Only " +
            "the fields given change; all changes to a part are applied with one Modify, then read back from a " +
            "fresh select. Returns per-part before/after/readBack per field. UDAs are checked against the model's " +
            "UDA catalog as in obdedor_set_user_properties. Profile and material are NOT checked against the catalog " +
            "(obdedor_check_catalog first). An ASSEMBLY takes only assemblyPrefix/assemblyStartNumber (its numbering " +
            "series; part fields alone are 'Not applicable'). Series only: obdedor_run_numbering numbers. A large job " +
            "is time-boxed: the call stops between objects after about 45 s and batch says how many are done and left; " +
            "call again with the SAME arguments to continue (each call commits its own part). Over 200 objects, " +
            "results lists only the failures and a few examples.")]
        public ModifyPartsResultDto ModifyParts(
            [Description("GUIDs or IDs (max 2000000; the call is time-boxed). Omit to use the current Tekla " +
                "selection; an empty list is refused.")]
            IReadOnlyList<string>? guids = null,
            [Description("New profile string. Omit to leave unchanged.")] string? profile = null,
            [Description("New material string. Omit to leave unchanged.")] string? material = null,
            [Description("New part class. Omit to leave unchanged.")] string? partClass = null,
            [Description("New part name. Omit to leave unchanged.")] string? name = null,
            [Description("New finish. Omit to leave unchanged.")] string? finish = null,
            [Description("Part numbering prefix, \"\" clears it. Omit to leave unchanged.")]
            string? partPrefix = null,
            [Description("Part numbering start number (0 or more). Omit to leave unchanged.")]
            int? partStartNumber = null,
            [Description("Assembly numbering prefix, \"\" clears it. Omit to leave unchanged.")]
            string? assemblyPrefix = null,
            [Description("Assembly numbering start number (0 or more). Omit to leave unchanged.")]
            int? assemblyStartNumber = null,
            [Description("Position change {plane?, planeOffset?, rotation?, rotationOffset?, depth?, depthOffset?}; only the keys given change. " +
                "Plane MIDDLE|LEFT|RIGHT, rotation FRONT|TOP|BACK|BELOW, depth MIDDLE|FRONT|BEHIND; offsets in mm, rotation offset in degrees.")]
            PositionInputDto? position = null,
            [Description("Start-point offset {dx?, dy?, dz?} mm; only the keys given change. Beams and columns only (the Start/End offset of the part dialog's position tab, in the part's own local frame, dx along its axis; not verified live). Unknown keys are refused.")]
            PointOffsetInputDto? startOffset = null,
            [Description("End-point offset {dx?, dy?, dz?} mm; only the keys given change. Beams and columns only (the Start/End offset of the part dialog's position tab, in the part's own local frame, dx along its axis; not verified live). Unknown keys are refused.")]
            PointOffsetInputDto? endOffset = null,
            [Description("UDAs to set: [{name, value, type?}] as in obdedor_set_user_properties (exact name from " +
                "obdedor_find_udas; type only with allowUndefined).")]
            IReadOnlyList<UdaPropertyInputDto>? udas = null,
            [Description("If true, a name the model UDA catalog does not define is written anyway, with the " +
                "explicit type given, and NOT checked.")]
            bool allowUndefined = false,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            return Run("obdedor_modify_parts", () =>
            {
                // Caps the list at MaxModifyGuids. The result goes on to ExecuteModify even when
                // it is null, the case the parameter description ties to using the current
                // selection.
                var compactedGuids = ModelEditValidation.NormalizeGuidsOrSelection(guids, MaxModifyGuids);

                // Each plain text field goes through OptionalText. Numbering, position and offsets
                // have their own validators, which throw on bad input. The names "startOffset" and
                // "endOffset" are passed so that an error says which parameter was wrong.
                var changes = new PartPropertyChanges(
                    ModelEditValidation.OptionalText(profile),
                    ModelEditValidation.OptionalText(material),
                    ModelEditValidation.OptionalText(partClass),
                    ModelEditValidation.OptionalText(name),
                    ModelEditValidation.OptionalText(finish),
                    PartPropertyValidation.ValidateNumbering(
                        partPrefix, partStartNumber, assemblyPrefix, assemblyStartNumber),
                    PartPropertyValidation.ValidatePosition(position),
                    PartPropertyValidation.ValidateOffset(startOffset, "startOffset"),
                    PartPropertyValidation.ValidateOffset(endOffset, "endOffset"));

                // Stays null when udas was omitted. The emptiness check below uses that null to
                // tell "no UDA change" apart from a given list.
                List<UdaWriteRequest>? udaRequests;

                try
                {
                    // Shares the validator of obdedor_set_user_properties and passes dryRun on to
                    // it.
                    udaRequests = udas == null
                        ? null
                        : PropertyExtValidation.ValidateUdaProperties(udas, dryRun);
                }
                catch (ArgumentException ex)
                {
                    // That validator reports problems in terms of its own parameter name. The two
                    // replacements rename them for this tool, so a message starting
                    // "properties[2]" becomes "udas[2]", and "properties must" becomes "udas
                    // must".
                    throw new ModelEditValidationException(
                        ex.Message.Replace("properties[", "udas[").Replace("properties must", "udas must"));
                }

                // Refuses a call that would change nothing: every field omitted or validated to no
                // change, and udas omitted.
                if (changes.IsEmpty && udaRequests == null)
                {
                    throw new ModelEditValidationException(
                        "Provide at least one of profile, material, partClass, name, finish, " +
                        "partPrefix, partStartNumber, assemblyPrefix, assemblyStartNumber, position, " +
                        "startOffset, endOffset or udas to change.");
                }

                // Defaults the commit message. allowUndefined and the UDA catalog are used only
                // inside PartModifyOperations.
                return ExecuteModify(compactedGuids, changes, udaRequests, allowUndefined, dryRun, commit,
                    commitMessage ?? "MCP: modify parts");
            });
        }

        /// <summary>
        /// Not idempotent: calling again with the same vector moves the objects a second time.
        /// </summary>
        [McpServerTool(Destructive = true, Idempotent = false,
            OpenWorld = false, ReadOnly = false, Name = "obdedor_move_objects")]
        [Description("Moves model objects by a translation vector (global millimetres, whatever work plane " +
            "is active), optionally also rotating them about a point and axis (rotation). Up to 10000 GUIDs per call. The " +
            "translation may be zero only when a rotation is given. ORDER: each object is rotated about the pivot FIRST, then translated " +
            "by (dx, dy, dz) in global directions; any object, components included, rotates, and the result gives each object's reference point before, expected and after (more than 1 mm off is a warning). Pass parent " +
            "parts only. Tekla does NOT move a bolt group with its parts: this tool moves each bolt group whose bolted parts ALL move " +
            "(boltGroupsMovedWithParts); one whose parts only partly move stays and is named in warnings (list its id to move it anyway). Welds are neither moved nor checked; a cut or fitting " +
            "that did not follow is a warning. dryRun reports where each object's reference point would go and how many bolt groups go with the parts. Details: tekla://knowledge/modelling-tools.")]
        public MoveObjectsResultDto MoveObjects(
            [Description("Translation along X, mm. Default 0.")] double dx = 0,
            [Description("Translation along Y, mm. Default 0.")] double dy = 0,
            [Description("Translation along Z, mm. Default 0.")] double dz = 0,
            [Description(WriteGuidsDescription)] IReadOnlyList<string>? guids = null,
            [Description(RotationParameterDescription)]
            RotationInputDto? rotation = null,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            return Run("obdedor_move_objects", () =>
            {
                // GUIDs are normalised and capped before the vector is checked, so a call that
                // fails both checks reports the GUID problem.
                var compactedGuids = ModelEditValidation.NormalizeGuidsOrSelection(guids, MaxWriteGuids);

                // Null when no rotation was given. Otherwise it carries the checked pivot, axis
                // and angle into the operation.
                var validatedRotation =
                    ValidateMoveInput(dx, dy, dz, rotation);
                // The translation is applied after the rotation, as RotationOrderDescription
                // states.
                var translation = new TranslationDto(dx, dy, dz);

                return ExecuteMove(compactedGuids, translation, validatedRotation, dryRun, commit,
                    commitMessage ?? "MCP: move objects");
            });
        }

        /// <summary>
        /// Not destructive, because copying leaves the sources in place. Not idempotent, because
        /// each repeat adds another set of copies.
        /// </summary>
        [McpServerTool(Destructive = false, Idempotent = false,
            OpenWorld = false, ReadOnly = false, Name = "obdedor_copy_objects")]
        [Description("Copies model objects: copy n (1..copies) is offset by n x (dx, dy, dz) global millimetres " +
            "from the source and, with a rotation, ALSO rotated by n x angleDegrees about the pivot, so copies fan out around a point (45 degrees x 7 copies makes eight objects round a circle with the source). " +
            "The translation may be zero only when a rotation is given. " + RotationOrderDescription + "Up to 10000 source " +
            "GUIDs, 1 to 50 copies, and at most 5000 new objects per call. Pass parent parts only: attached bolts, welds and cuts copy " +
            "with their part, so listing them as well can duplicate them. A weld Tekla copied twice is deleted (duplicateWeldsRemoved, with a warning). Answers " +
            "with counts, the failures and 5 examples (createdCount, createdSample); listCopies=true lists every row and new GUID, and a plan step reads every " +
            "new id as $step.ids. dryRun reports where each copy's reference point would go. Details: tekla://knowledge/modelling-tools.")]
        public CopyObjectsResultDto CopyObjects(
            [Description("Translation step along X, mm. Default 0.")] double dx = 0,
            [Description("Translation step along Y, mm. Default 0.")] double dy = 0,
            [Description("Translation step along Z, mm. Default 0.")] double dz = 0,
            [Description(WriteGuidsDescription)] IReadOnlyList<string>? guids = null,
            [Description("Number of copies per object, 1 to 50. Default 1.")] int copies = 1,
            [Description(RotationParameterDescription +
                " For copies this is the angle PER COPY (copy n is rotated n x angleDegrees).")]
            RotationInputDto? rotation = null,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null,
            [Description("List every source row and new GUID in the answer. Default false: counts, failures and 5 examples.")]
            bool listCopies = false)
        {
            return Run("obdedor_copy_objects", () =>
            {
                // Same GUID normalisation and cap as move.
                var compactedGuids = ModelEditValidation.NormalizeGuidsOrSelection(guids, MaxWriteGuids);

                // Checks the single step. The lines below check the largest multiple of it, which
                // the last copy uses.
                var validatedRotation = ValidateMoveInput(dx, dy, dz, rotation);

                // Copy n is offset by n times the step, so the product for n = copies must also be
                // finite. For example, dx = 1e308 with copies = 2 overflows to infinity and is
                // refused even though dx alone passes.
                ModelEditValidation.RequireFinite(dx * copies, "dx * copies");
                ModelEditValidation.RequireFinite(dy * copies, "dy * copies");
                ModelEditValidation.RequireFinite(dz * copies, "dz * copies");

                // Enforces 1 to 50 copies. It runs after the finiteness checks, so those products
                // are computed on the raw count.
                ModelEditValidation.ValidateCopiesRange(copies);

                if (validatedRotation != null)
                {
                    // Copy n turns by n times the angle, so the total for the last copy must also
                    // be finite: 45 degrees with 7 copies gives 315.
                    ModelEditValidation.RequireFinite(
                        validatedRotation.AngleDegrees * copies, "rotation.angleDegrees * copies");

                    // The third argument says whether the step is at least
                    // MinCopyTranslationMillimetres long. A step of (0, 0, 0) gives false; (0.001,
                    // 0, 0) gives sqrt(0.000001) = 0.001, which gives true. RotationMath decides
                    // from the angle, the count and this flag whether to refuse.
                    RotationMath.RejectCopyOntoSource(validatedRotation.AngleDegrees, copies,
                        Math.Sqrt(dx * dx + dy * dy + dz * dz) >= MinCopyTranslationMillimetres);
                }

                // The total of new objects can only be checked here when GUIDs were listed. A null
                // list means no count is known yet, so the check is skipped.
                if (compactedGuids != null)
                {
                    ModelEditValidation.ValidateCopiesTotal(copies, compactedGuids.Count);
                }

                // The per-copy step; ExecuteCopy receives the count separately.
                var translation = new TranslationDto(dx, dy, dz);

                return ExecuteCopy(compactedGuids, translation, validatedRotation, copies, dryRun, commit,
                    commitMessage ?? "MCP: copy objects");
            });
        }

        /// <summary>
        /// Validates a move/copy's translation and rotation. The translation may be zero only
        /// when a rotation is given.
        /// </summary>
        private static ValidatedRotation? ValidateMoveInput(double dx, double dy, double dz,
            RotationInputDto? rotation)
        {
            // Without a rotation, the whole vector goes through ValidateTranslation, which the
            // summary relies on to refuse a zero move.
            if (rotation == null)
            {
                ModelEditValidation.ValidateTranslation(dx, dy, dz);
                return null;
            }

            // With a rotation, only finiteness is required, so (0, 0, 0) passes and the call
            // becomes a pure rotation.
            ModelEditValidation.RequireFinite(dx, "dx");
            ModelEditValidation.RequireFinite(dy, "dy");
            ModelEditValidation.RequireFinite(dz, "dz");

            // The "rotation" label is the path used in any error message RotationMath raises.
            return RotationMath.Validate(rotation, "rotation");
        }

        [McpServerTool(Destructive = true, Idempotent = false,
            OpenWorld = false, ReadOnly = false, Name = "obdedor_delete_objects")]
        [Description("DELETES model objects. Requires confirm=true (not needed for dryRun). Up to 10000 GUIDs per call. " +
            "Captures and returns what was deleted (GUID, ID, type, name, profile, material). Deleting a part can also delete objects attached to it: " +
            "the dry run lists each part's bolt groups, welds, cuts and fittings, surface treatments and rebar under 'attached' (may be deleted with it) - show them to the user - and after a delete every attached object is re-read and 'alsoDeleted' lists the ones that went with it. " +
            "A listed object Tekla already removed with an earlier one is deleted, not failed (alreadyDeleted). Run with dryRun=true first to review. " +
            "Uncommitted changes are not yet drawn in model views and are not a separate undo step; commit to make them visible and undoable as one step.")]
        public DeleteObjectsResultDto DeleteObjects(
            [Description(WriteGuidsDescription)] IReadOnlyList<string>? guids = null,
            [Description("Must be true to actually delete; the call is refused otherwise. Not required when dryRun=true.")]
            bool confirm = false,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            // The whole Run call is the body given to ConfirmQuestion.Run, so Run's exception
            // translation happens inside that wrapper, not around it.
            return ConfirmQuestion.Run(questions, logger, "obdedor_delete_objects", () =>
                Run("obdedor_delete_objects", () =>
            {
                // Same normalisation and cap as move and copy.
                var compactedGuids = ModelEditValidation.NormalizeGuidsOrSelection(guids, MaxWriteGuids);

                // confirm is not checked here; it is passed through to
                // ModelEditOperations.DeleteObjects along with dryRun.
                return ExecuteDelete(compactedGuids, confirm, dryRun, commit,
                    commitMessage ?? "MCP: delete objects");
            }), null, null);
        }

        // -- Model-Core boundary ------------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        private CreatePartsResultDto ExecuteCreateParts(List<BatchPartSpec> specs,
            bool skipCatalogCheck, bool dryRun, bool commit, string commitMessage)
        {
            // TeklaModelService.Execute supplies the model to the lambda. The tool name is passed
            // again so the service can label its own work.
            return modelService.Execute("obdedor_create_parts", Model =>
                PartBatchOperations.CreateParts(Model, specs, skipCatalogCheck, dryRun, commit,
                    commitMessage, logger));
        }

        /// <summary>
        /// NoInlining keeps each Execute method a separate call. Its body is compiled and entered
        /// only when a tool invokes it, inside Run's try block, so a failure to load the types it
        /// touches is raised there and handled by the assembly-load catch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private CheckCatalogResultDto ExecuteCheckCatalog(List<string> profiles, List<string> materials)
        {
            // The model argument is ignored; the lookup goes through CatalogChecks alone.
            return modelService.Execute("obdedor_check_catalog", _ =>
            {
                var checks = CatalogChecks.Run(profiles, materials);

                // Only "not-found" counts as a problem. "unverified" names are counted separately,
                // and both must be zero for the result to report success.
                var problems = checks.Count(c => c.Status == "not-found");
                var unverified = checks.Count(c => c.Status == "unverified");

                // For 2 not-found names and 1 unverified name this gives "2 name(s) not found, 1
                // could not be checked; see suggestions.". When one of the not-found names is a
                // profile, the obdedor_find_profiles hint is added. With 0 not found and 1
                // unverified, the text begins "0 name(s) not found".
                var summary = problems == 0 && unverified == 0
                    ? "Every name exists in the catalog."
                    : $"{problems} name(s) not found" +
                      (unverified > 0 ? $", {unverified} could not be checked" : string.Empty) +
                      "; see suggestions." +
                      (checks.Any(c => c.Status == "not-found" && c.What == "profile")
                          ? " Find the real name with obdedor_find_profiles (family and sizes in words, e.g. " +
                            "\"lipped channel 200 x 75 x 2.5\", \"round bar 30\") instead of guessing " +
                            "spellings; if the family is not in the catalog, ask the engineer before " +
                            "substituting another one."
                          : string.Empty);

                // The first argument is the overall pass flag built from the same two counts as
                // the summary.
                return new CheckCatalogResultDto(problems == 0 && unverified == 0, checks, summary);
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ModifyPartsResultDto ExecuteModify(List<string> guids, PartPropertyChanges changes,
            List<UdaWriteRequest>? udaRequests, bool allowUndefined, bool dryRun, bool commit,
            string commitMessage)
        {
            // The `!` only silences the nullable warning. A null GUID list, meaning GUIDs were
            // omitted, reaches PartModifyOperations unchanged.
            return modelService.Execute("obdedor_modify_parts", Model =>
                PartModifyOperations.ModifyParts(Model, guids!, changes, udaRequests, allowUndefined,
                    udaCatalog, dryRun, commit, commitMessage, logger));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private MoveObjectsResultDto ExecuteMove(List<string> guids, TranslationDto translation,
            ValidatedRotation? rotation, bool dryRun, bool commit, string commitMessage)
        {
            // Move runs inside GlobalPlane.Run, matching its description's promise of global
            // millimetres whatever work plane is active.
            return modelService.Execute("obdedor_move_objects", Model =>
                GlobalPlane.Run(Model, () =>
                    ModelEditOperations.MoveObjects(Model, guids!, translation, rotation, dryRun,
                        commit, commitMessage, logger)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private CopyObjectsResultDto ExecuteCopy(List<string> guids, TranslationDto translation,
            ValidatedRotation? rotation, int copies, bool dryRun, bool commit, string commitMessage)
        {
            // Same global-plane wrapping as move, with the copy count passed on.
            return modelService.Execute("obdedor_copy_objects", Model =>
                GlobalPlane.Run(Model, () =>
                    ModelEditOperations.CopyObjects(Model, guids!, translation, rotation, copies, dryRun,
                        commit, commitMessage, logger)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private DeleteObjectsResultDto ExecuteDelete(List<string> guids, bool confirm, bool dryRun,
            bool commit, string commitMessage)
        {
            // Delete takes no coordinates, so it is not wrapped in GlobalPlane.Run.
            return modelService.Execute("obdedor_delete_objects", Model =>
                ModelEditOperations.DeleteObjects(Model, guids!, confirm, dryRun, commit, commitMessage, logger));
        }

        /// <summary>
        /// Wraps a model-edit tool body: a validation problem becomes an MCP error, anything
        /// else is logged and reported with its message.
        /// </summary>
        private T Run<T>(string operation, Func<T> body)
        {
            try
            {
                // Cleared first, so a restore warning recorded during an earlier call is not
                // attached to this call's result.
                GlobalPlaneLog.Reset();
                // The warning is attached only when the body returns. If the body throws, the
                // result is never built, and the exception goes to the catches below.
                return GlobalPlaneLog.AttachRestoreWarning(body());
            }
            catch (McpException)
            {
                // An McpException from the body already has its final message, so it is rethrown
                // as it is rather than prefixed a second time.
                throw;
            }
            catch (ModelEditValidationException ex)
            {
                // A refusal is logged as a warning only. The client gets the message prefixed with
                // the tool name, such as "obdedor_check_catalog: At most 500 names per call.".
                logger.LogWarning("{Operation} refused: {Message}", operation, ex.Message);
                throw new McpException($"{operation}: " + ex.Message, ex);
            }
            catch (Exception ex) when (TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(ex))
            {
                // Matches exceptions that TeklaRuntimeDiagnostics recognises as an assembly load
                // failure. The log line points to the teklaBinPath setting, and Describe builds
                // the text the client sees.
                logger.LogError(ex, "{Operation} failed: Tekla assemblies could not be loaded (teklaBinPath).",
                    operation);
                throw new McpException($"{operation} failed: {TeklaRuntimeDiagnostics.Describe(ex)}", ex);
            }
            catch (Exception ex)
            {
                // Any other exception is logged with its stack trace. The client gets the tool
                // name plus the text from TeklaRuntimeDiagnostics.Message.
                logger.LogError(ex, "{Operation} failed.", operation);
                throw new McpException($"{operation} failed: {TeklaRuntimeDiagnostics.Message(ex)}", ex);
            }
        }
    }
}
