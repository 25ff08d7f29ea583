/*
 * Exposes an MCP tool that plans (dry run) or builds a fin plate or hanger connection in the Tekla
 * model, plus a helper that asks for and remembers a project's execution standard. A tool call
 * passes outside-in through ConfirmQuestion.Run, BoltStandardQuestion.Run, SketchResult and
 * OutputToolRunner.Run before the innermost lambda runs. That lambda turns the wire arguments into
 * a FinPlateConnectionSpec through Validate and ValidateHanger without touching the model. Execute
 * then runs inside the model service: it resolves the bolt standard and tolerance, picks the fin
 * plate or hanger builder, and puts its notes ahead of the builder's checks.
 * ExecutionStandardQuestion stands apart; its RunAsync and RememberedNotNow read the same
 * decision, kept under Key in a DecisionScope.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    // The execution standard's question and memory. The choice decides defaults and advice
    // only; it never changes what is built. When the model does not determine it, the project
    // standards record answers it; otherwise the question is asked once per model (skipping is
    // remembered for the model).
    internal static class ExecutionStandardQuestion
    {
        /// <summary>
        /// RunAsync and RememberedNotNow both look up the remembered decision under this key, so it
        /// must stay the same in both for a stored "not now" to be found.
        /// </summary>
        public const string Key = "project";
        /// <summary>
        /// This is the third option value, and AskCoreAsync is given a test for it. RunAsync checks
        /// for it separately, because a skip comes back as an Answered outcome like any other
        /// choice.
        /// </summary>
        public const string Skip = "none";

        // Ask only when the model does not determine it, and the suggestion is a real signal
        // (medium or high confidence): a truly unmarked model gets one question, not a
        // suggestion nobody endorsed.
        public static bool Worth(ExecutionSuggestion suggestion, string recorded) =>
            string.IsNullOrWhiteSpace(recorded) && suggestion?.Suggestion != null
                && (suggestion.Confidence == "medium" || suggestion.Confidence == "high");

        // The suggestion first, the other one second, then the skip option.
        public static (IReadOnlyList<string> Values, IReadOnlyList<string> Labels) OptionsFor(string suggested)
        {
            // Any suggestion other than "en1090-2" makes "en1090-2" the alternative. For example,
            // "aisc303" gives the values [aisc303, en1090-2, none].
            var other = suggested == "en1090-2" ? "aisc303" : "en1090-2";
            // The values and labels arrays are index-aligned (label i describes value i), so
            // reordering one means reordering the other.
            return (new[] { suggested, other, Skip },
                new[]
                {
                    Short(suggested) + " (what the model suggests): record it in the project standards",
                    Short(other) + ": record it in the project standards",
                    "Not now: do not ask again for this model",
                });
        }

        /// <summary>
        /// Evidence lines that start with "No " are dropped, and at most three of the rest are
        /// joined with spaces. A null suggestion or Evidence list makes this throw, and Worth only
        /// checks Suggestion.
        /// </summary>
        public static string Question(ExecutionSuggestion suggestion) =>
            "The project standards do not say which execution standard this project follows. The "
            + "model suggests " + Short(suggestion.Suggestion) + " (" + suggestion.Confidence
            + " confidence: " + string.Join(" ", suggestion.Evidence.Where(e => !e.StartsWith("No ", StringComparison.Ordinal)).Take(3))
            + "). Which should be recorded? You decide; the server only uses it to choose defaults and advice.";

        /// <summary>
        /// Only "en1090-2" gets its own display text; every other value, null included, is shown as
        /// "AISC 303".
        /// </summary>
        private static string Short(string standard) => standard == "en1090-2" ? "EN 1090-2" : "AISC 303";

        // Ask once (nothing when the user once said not to be asked about this model).
        // Returns (answer, reason): a recorded answer proceeds; a skip or any other outcome
        // returns no answer with the reason.
        internal static async System.Threading.Tasks.Task<(string Answer, string Reason)> RunAsync(
            Func<string, string, System.Threading.Tasks.Task<QuestionAnswer<string>>> ask, ILogger logger, ExecutionSuggestion suggestion, DecisionScope scope = null)
        {
            scope = scope ?? DecisionScope.ForCall("executionStandard");
            // A non-null Answer means the scope already holds a decision under Key, so nothing is
            // asked. When that decision has no remembered record, both the answer and the reason
            // come back null.
            if (scope.Answer(Key, out var remembered) != null)
            {
                return (null, remembered == null
                    ? null
                    : "You said on " + remembered.Date + " not to be asked about the execution standard again "
                        + "(obdedor_memory action=forgetDecision " + remembered.Id + " to be asked).");
            }

            // The question is registered as pending before asking, and scope.Pending is what
            // AskCoreAsync receives alongside the scope.
            scope.AddPending(Key, "execution standard of the project");
            // The options come from the suggestion, so the suggested standard is always the first
            // value and label offered.
            var (values, labels) = OptionsFor(suggestion.Suggestion);
            // ConfigureAwait(false) lets the rest of the method continue without returning to any
            // captured synchronization context.
            var ask_result = await DecisionQuestions.AskCoreAsync(
                ask, logger, "obdedor_project_standards", scope, scope.Pending, Question(suggestion), values, labels,
                "Execution standard", value => value == Skip).ConfigureAwait(false);
            // Every outcome other than Answered returns no answer and passes AskCoreAsync's note
            // through as the reason.
            if (ask_result.Outcome != DecisionOutcome.Answered)
            {
                return (null, ask_result.Note);
            }

            // A skip records nothing. Its reason adds KeptText of the ask result to the fixed
            // text, so the caller can relay both.
            if (ask_result.Answer == Skip)
            {
                return (null, "No execution standard recorded; you will not be asked again for this model. "
                    + DecisionQuestions.KeptText(ask_result));
            }

            // Only this path returns a standard, always with a null reason, so callers can treat a
            // non-null Answer as success.
            return (ask_result.Answer, null);
        }

        // The reason to give when the user once said not to be asked: null otherwise, so the
        // agent gets a reason that tells it not to keep asking.
        internal static string RememberedNotNow(DecisionScope scope = null)
        {
            // With no scope given, a fresh DecisionScope is built here directly, whereas RunAsync
            // uses DecisionScope.ForCall.
            scope = scope ?? new DecisionScope("executionStandard", null);
            // A null answer under Key means no decision is held, so no reason applies and the
            // caller may go on to ask.
            if (scope.Answer(Key, out var remembered) == null)
            {
                return null;
            }

            // A remembered record gives a dated reason with the forgetDecision id. A decision
            // without a record counts as one made earlier in the same call.
            return remembered != null
                ? "You said on " + remembered.Date + " not to be asked about the execution standard "
                    + "(obdedor_memory action=forgetDecision " + remembered.Id + " to be asked again)."
                : "You said not to be asked about it in this call.";
        }

        // The project standards with only the execution standard set.
        public static StandardsPatch PatchFor(string standard)
        {
            // A one-entry dictionary is serialized to JSON and parsed back, so the patch goes
            // through ProjectStandards.ParseSet. For example, "en1090-2" becomes
            // {"executionStandard":"en1090-2"}.
            using (var document = System.Text.Json.JsonDocument
                .Parse(System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string> { ["executionStandard"] = standard })))
            {
                // Clone copies the root element so it stays usable after the using block disposes
                // the JsonDocument on return.
                return ProjectStandards.ParseSet(document.RootElement.Clone());
            }
        }
    }

    /// <summary>
    /// This attribute lets the MCP server find the class and register its tool methods.
    /// </summary>
    [McpServerToolType]
    public sealed class FinPlateConnectionTools
    {
        /// <summary>
        /// Execute runs the whole planning and build inside this service's Execute, handing it the
        /// model.
        /// </summary>
        private readonly TeklaModelService _modelService;
        /// <summary>
        /// These settings go to bolt standard resolution and to the tolerance lookup, both inside
        /// Execute.
        /// </summary>
        private readonly ConnectionLibrarySettings _librarySettings;
        /// <summary>
        /// The client features and the sketch store are used only by SketchResult, when it turns a
        /// planned result into the tool output.
        /// </summary>
        private readonly ClientFeatures _features;
        private readonly SketchStore _sketches;
        /// <summary>
        /// CanAsk decides whether a real build without confirm=true is refused; the same object is
        /// also handed to the confirm and bolt standard wrappers.
        /// </summary>
        private readonly UserQuestions _questions;
        private readonly ILogger<FinPlateConnectionTools> _logger;

        /// <summary>
        /// This must equal the Name in the McpServerTool attribute. It also labels the wrappers,
        /// the runner, the model service call and the sketch builder.
        /// </summary>
        public const string ToolName = "obdedor_build_fin_plate_connection";

        public FinPlateConnectionTools(TeklaModelService modelService, ConnectionLibrarySettings librarySettings, ClientFeatures features, SketchStore sketches, UserQuestions questions, ILogger<FinPlateConnectionTools> logger)
        {
            _modelService = modelService;
            _librarySettings = librarySettings;
            _features = features;
            _sketches = sketches;
            _questions = questions;
            _logger = logger;
        }

        /// <summary>
        /// The expression body nests four wrappers, outermost first: ConfirmQuestion.Run,
        /// BoltStandardQuestion.Run (given boltSize), SketchResult and OutputToolRunner.Run. Only
        /// the innermost lambda reads the arguments.
        /// </summary>
        [ToolSearchTerms("fin plate connection, shear tab, single plate shear connection, beam web bolted to a plate welded to the column, fin plate to column flange, fin plate to column web, fin plate beam to beam with cope, coped secondary beam, simple shear connection from a drawing, build the fin plate from basic parts without a Tekla component")]
        [McpServerTool(Name = "obdedor_build_fin_plate_connection", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false), Description("Builds a FIN PLATE (shear tab) connection from the drawing's numbers out of basic parts (a plate, a bolt group, a weld, a fitting and, when needed, a cope; no Tekla component). The plate is shop-welded (fillet, both sides) to the PRIMARY (a vertical I/H column's FLANGE or WEB, or the WEB of a horizontal I-beam) and site-bolted to the web of a horizontal I-section SECONDARY, whose end is cut back square to 'gap' from the face. boltRows are measured below the FIN PLATE's TOP edge; topOffset is the plate's top below the secondary's TOP. Secondary flanges that hit a primary beam's need the drawing's cope (topCopeDepth/Length; the refusal states the minimum); bolts nearer than minEdgeDistance, skewed or sloped members and an existing plate or bolt group (allowExisting) are refused. With hanger, a hollow HANGER landing at an angle on a beam TOP gets a cap, a tab on it and a fin on the flange, bolted along its axis (that end only). ALWAYS dryRun=true first and show the user the bolt rows and lines. Building needs dryRun=false and confirm=true (or the user's yes); any failure deletes what the call created. Every rule and refusal: tekla://knowledge/connection-builders.")]
        public CallToolResult BuildFinPlateConnection(
            // Plate
            [Description("Fin plate thickness, mm (e.g. 10). Hanger: tab, fin and cap.")] double plateThickness, [Description("Fin plate height, mm (e.g. 230). Hanger: the tab length along the hanger axis.")] double plateHeight,
            [Description("Fin plate width = its projection from the primary's face, mm (e.g. 100). Hanger: tab and fin width.")] double plateWidth,
            // Bolts
            [Description("Each bolt row's distance below the FIN PLATE's TOP edge, mm, top to bottom, e.g. [40, 110, 180]. Hanger: each bolt along the hanger axis from the beam top, e.g. [47.4, 97.4].")] IReadOnlyList<double> boltRows, [Description("Bolt diameter, mm (20 for M20).")] double boltSize,
            // Welds
            [Description("Fillet weld size, fin plate to primary, mm, on BOTH sides of the plate (e.g. 8). Hanger: every weld.")] double weldSize,
            // Vertical placement
            [Description("Distance from the secondary's TOP down to the fin plate's top edge, mm (e.g. 50). It must clear the top flange and root radius. Required without hanger.")] double? topOffset = null,
            [Description("Distance from the primary's face (the plate's welded edge) to the nearest vertical bolt line, mm (e.g. 50). Required without hanger.")] double? firstBoltLineFromFace = null,
            // Bolt standard (the drawing's family, with its grade): omitted -> the project standards
            // boltStandard, else the user is asked or the call refused.
            [Description("From the bolt catalog of THIS model, with its grade (4017-8.8, not 4017). Omitted: the project standards, else the user is asked or the call refused (never guessed).")] string boltStandard = null,
            // References
            [Description("GUID/ID of the primary (the column, or the beam framed into). Give together with secondary, or omit both to use the selection.")] string primary = null, [Description("GUID/ID of the secondary beam (whose end is at the joint).")] string secondary = null,
            // Optional
            [Description("Number of vertical bolt lines: 1 or 2.")] int boltColumns = 1, [Description("With boltColumns=2: the distance between the two vertical bolt lines, mm (e.g. 60).")] double? boltGauge = null,
            [Description("Gap between the primary's face and the secondary's cut end, mm. Hanger: the fin top below the cap.")] double gap = 10.0,
            [Description("left or right (default) web face, looking along the secondary TOWARDS the primary; the dry run names its global direction. Hanger: the fin side of the tab.")] string plateSide = null, [Description("Plate material. Default: the primary's.")] string plateMaterial = null,
            [Description("site (default) or workshop.")] string boltType = null,
            // Advanced
            [Description("Optional {tolerance (the project standards' boltTolerance, else 2), cutLength, extraLength, threadInMaterial, nut1 (true), nut2, washer1 (head side), washer2, washer3 (true; nut side)}; omitted fields keep the builder's defaults.")] BoltOptionsDto boltOptions = null,
            [Description("Minimum distance from a bolt centre to a plate edge, the cut end or a cope edge, mm. Default 1.2 x hole.")] double? minEdgeDistance = null, [Description("Top cope depth from the secondary's top, mm (e.g. 35); 0 = none. Needed when its top flange would hit a primary beam's.")] double topCopeDepth = 0.0,
            [Description("Top cope length from the secondary's cut end, mm (e.g. 110). Required with topCopeDepth.")] double topCopeLength = 0.0, [Description("Bottom cope depth from the secondary's bottom, mm; 0 = none.")] double bottomCopeDepth = 0.0,
            [Description("Bottom cope length from the cut end, mm. Required with bottomCopeDepth.")] double bottomCopeLength = 0.0,
            [Description("Hanger mode (an SHS, RHS or CHS secondary on the primary TOP): {capSize, capThickness, capToBolt, bothSides (fin welds, default true)}; {} for the defaults.")] HangerOptionsDto hanger = null,
            [Description("Build even over an existing plate or bolt group.")] bool allowExisting = false, [Description("Only report what would be created.")] bool dryRun = false,
            [Description("dryRun only: temporary graphics of the plan (obdedor_visualize_objects action=clear).")] bool preview = false, [Description("dryRun only: a PNG sketch of the plan.")] bool sketch = false,
            [Description("Commit at the end (one undo step).")] bool commit = false, [Description("Required when dryRun=false (members are fitted, parts created) unless the client can ask.")] bool confirm = false,
            [Description("Commit message (with commit=true).")] string commitMessage = null)
            => ConfirmQuestion.Run(_questions, _logger, ToolName, () =>
                BoltStandardQuestion.Run(_questions, _logger, ToolName, boltSize, () => SketchResult(
                OutputToolRunner.Run(_logger, ToolName, () =>
                {
                    // A sketch is refused on a real build before any validation or model access,
                    // so such a call fails at once and changes nothing.
                    if (sketch && !dryRun)
                    {
                        throw new ModelEditValidationException("sketch=true is a dry-run picture of the planned joint: use it with dryRun=true (nothing is built then).");
                    }

                    // Validate throws ModelEditValidationException on bad wire input. It receives
                    // dryRun && preview, so preview only counts in a dry run, while sketch is
                    // passed raw so that hanger mode can refuse it.
                    var spec = Validate(primary, secondary, plateThickness, plateHeight, plateWidth, topOffset,
                        boltRows, firstBoltLineFromFace, boltStandard, boltSize, weldSize,
                        boltColumns, boltGauge, gap, plateSide, plateMaterial, boltType, minEdgeDistance,
                        topCopeDepth, topCopeLength, bottomCopeDepth, bottomCopeLength, allowExisting, dryRun && preview, boltOptions, hanger, sketch);
                    // A real build without confirm is refused here only when the client cannot be
                    // asked. When CanAsk is true, this call goes on to Execute.
                    if (!dryRun && !confirm && !_questions.CanAsk)
                    {
                        throw new ModelEditValidationException("Refused: dryRun=false needs confirm=true - the secondary is fitted (changed), possibly coped, and a plate, bolts and a weld created. Run with dryRun=true first and check the bolt rows and lines with the user.");
                    }

                    // The spec's Sketch flag is set here, overriding what Validate stored, and is
                    // true only for a dry run with sketch=true. A missing commit message gets the
                    // default text.
                    return Execute(spec with { Sketch = dryRun && sketch }, dryRun, confirm, commit,
                        commitMessage ?? "MCP: build fin plate connection");
                }))));

        /// <summary>
        /// Both callbacks build new records with `with`. One adds the sketch note to Checks and
        /// sets SketchLegend; the other adds a warning to Warnings. The input result is left as it
        /// was.
        /// </summary>
        private CallToolResult SketchResult(FinPlateConnectionResultDto result) =>
            ConnectionSketchResults.Build(result, result.PlannedGeometry, result.SketchInput,
                (r, note, legend) => r with { Checks = r.Checks.Concat(new[] { note }).ToArray(), SketchLegend = legend },
                (r, warning) => r with { Warnings = r.Warnings.Concat(new[] { warning }).ToArray() }, ToolName, _features, _sketches, _logger);

        // Wire-level checks only (missing fields, non-finite/non-positive dimensions, bad vocabulary, the cope depth/length pairs); no model access. Every geometric rule is a refusal stated in the plan.
        internal static FinPlateConnectionSpec Validate(string primary, string secondary, double plateThickness, double plateHeight,
            double plateWidth, double? topOffset, IReadOnlyList<double> boltRows, double? firstBoltLineFromFace, string boltStandard, double boltSize, double weldSize,
            int boltColumns, double? boltGauge, double gap, string plateSide, string plateMaterial, string boltType,
            double? minEdgeDistance, double topCopeDepth, double topCopeLength, double bottomCopeDepth, double bottomCopeLength,
            bool allowExisting, bool preview, BoltOptionsDto boltOptions = null, HangerOptionsDto hanger = null, bool sketch = false)
        {
            // The bolt options are checked first, so an error in them is reported before any
            // missing or out-of-range dimension.
            BoltSettings.Validate(boltOptions, "boltOptions");
            // ValidateHanger returns null exactly when hanger is null. A non-null value switches
            // the required fields and is carried into the spec, where Execute uses it to choose
            // the builder.
            var hangerOptions = ValidateHanger(hanger, topOffset, firstBoltLineFromFace, boltColumns, boltGauge,
                topCopeDepth, topCopeLength, bottomCopeDepth, bottomCopeLength, sketch);
            if (hangerOptions == null)
            {
                // In ordinary mode topOffset and firstBoltLineFromFace are mandatory. In hanger
                // mode ValidateHanger has already refused both.
                if (!topOffset.HasValue)
                {
                    throw new ModelEditValidationException("topOffset is required (the fin plate top below the secondary top), unless hanger is given.");
                }

                if (!firstBoltLineFromFace.HasValue)
                {
                    throw new ModelEditValidationException("firstBoltLineFromFace is required (the primary face to the nearest bolt line), unless hanger is given.");
                }
            }

            // Giving exactly one reference is refused; leaving both null hands member choice to
            // the Tekla selection.
            if ((primary == null) != (secondary == null))
            {
                throw new ModelEditValidationException("Give both primary and secondary, or omit both to use the two members selected in Tekla.");
            }

            // Each given reference is normalized as a one-item list and its single result taken,
            // so a malformed GUID or ID fails here.
            var primaryId = primary == null ? null : ModelEditValidation.NormalizeGuids(new[] { primary }, 1)[0];
            var secondaryId = secondary == null ? null : ModelEditValidation.NormalizeGuids(new[] { secondary }, 1)[0];

            DetailValidation.RequirePositive(plateThickness, "plateThickness");
            DetailValidation.RequirePositive(plateHeight, "plateHeight");
            DetailValidation.RequirePositive(plateWidth, "plateWidth");
            // A missing topOffset (hanger mode) is checked as 0, which passes; in ordinary mode 0
            // is also allowed.
            DetailValidation.RequireNonNegative(topOffset ?? 0.0, "topOffset");
            if (hangerOptions == null)
            {
                // The value is present here, because in ordinary mode the earlier check has
                // already thrown when it was missing.
                DetailValidation.RequirePositive(firstBoltLineFromFace!.Value, "firstBoltLineFromFace");
            }

            // A blank or missing bolt standard is kept as an empty string. It is resolved only in
            // Execute, from the model and the project standards.
            var boltStandardValue = ModelEditValidation.OptionalText(boltStandard) ?? string.Empty;
            DetailValidation.RequirePositive(boltSize, "boltSize");
            DetailValidation.RequirePositive(weldSize, "weldSize");
            DetailValidation.RequireNonNegative(gap, "gap");
            // These upper limits catch values in the wrong units. For example, a plateHeight of
            // 230 passes, but 23000 is refused.
            if (plateThickness > 100.0 || plateHeight > 3000.0 || plateWidth > 1000.0 || gap > 200.0)
            {
                throw new ModelEditValidationException("plateThickness (max 100), plateHeight (max 3000), plateWidth (max 1000) or gap (max 200) is out of range for a fin plate; check the units are mm.");
            }

            // Between 1 and 20 rows are accepted; a null or empty list is refused with the same
            // message as 21 rows.
            if (boltRows == null || boltRows.Count == 0 || boltRows.Count > 20)
            {
                throw new ModelEditValidationException("boltRows needs 1 to " + 20 + " row positions (distances below the fin plate's top edge).");
            }

            // Each row must be positive and strictly greater than the one before. [40, 110, 180]
            // passes, while [40, 40] and [180, 110] fail at index 1.
            for (var index = 0; index < boltRows.Count; index++)
            {
                DetailValidation.RequirePositive(boltRows[index], "boltRows[" + index + "]");
                if (index > 0 && boltRows[index] <= boltRows[index - 1])
                {
                    throw new ModelEditValidationException("boltRows must be distances from the fin plate's TOP edge, increasing from top to bottom.");
                }
            }

            // The pattern accepts only 1 and 2, so 0 and negative counts are refused too.
            if (boltColumns is not (1 or 2))
            {
                throw new ModelEditValidationException("boltColumns must be 1 or 2 (vertical bolt lines).");
            }

            // With a single bolt line the gauge stays 0, and that is what goes into the spec.
            var gaugeValue = 0.0;
            if (boltColumns == 2)
            {
                if (!boltGauge.HasValue)
                {
                    throw new ModelEditValidationException("boltColumns=2 needs boltGauge: the distance between the two vertical bolt lines.");
                }

                DetailValidation.RequirePositive(boltGauge.Value, "boltGauge");
                gaugeValue = boltGauge.Value;
            }
            else if (boltGauge.HasValue && boltGauge.Value != 0.0)
            {
                // A gauge of exactly 0 with one bolt line is accepted as "no gauge"; any other
                // value is refused.
                throw new ModelEditValidationException("boltGauge is the distance between TWO bolt lines; give boltColumns=2 with it, or omit it for one line.");
            }

            // The side defaults to "right" and the bolt type to "site"; ParseEnum is given the
            // allowed words and the parameter name.
            var sideValue = ModelEditValidation.ParseEnum(plateSide, new[] { "left", "right" }, "right", "plateSide");
            var boltTypeValue = ModelEditValidation.ParseEnum(boltType, DetailValidation.BoltTypes, "site", "boltType");
            if (minEdgeDistance.HasValue)
            {
                DetailValidation.RequirePositive(minEdgeDistance.Value, "minEdgeDistance");
            }

            // Each cope's depth and length must both be zero or both positive. For example,
            // topCopeDepth 35 with topCopeLength 0 is refused as "top".
            foreach (var (depth, length, label) in new[] { (topCopeDepth, topCopeLength, "top"), (bottomCopeDepth, bottomCopeLength, "bottom") })
            {
                DetailValidation.RequireNonNegative(depth, label + "CopeDepth");
                DetailValidation.RequireNonNegative(length, label + "CopeLength");
                if ((depth > 0) != (length > 0))
                {
                    throw new ModelEditValidationException("Give " + label + "CopeDepth and " + label + "CopeLength together (both 0 for no " + label + " cope).");
                }
            }

            // Null hanger-mode values become 0. The default minimum edge comes from
            // FinPlatePlanner.DefaultMinEdge with the boltOptions tolerance or 2.0, and is fixed
            // here, before Execute applies the project standards' tolerance.
            return new FinPlateConnectionSpec(primaryId, secondaryId, plateThickness, plateHeight, plateWidth, topOffset ?? 0.0,
                boltRows.ToList(), boltColumns, gaugeValue, firstBoltLineFromFace ?? 0.0, boltStandardValue, boltSize, boltTypeValue, weldSize,
                gap, sideValue, ModelEditValidation.OptionalText(plateMaterial),
                minEdgeDistance ?? FinPlatePlanner.DefaultMinEdge(boltSize, boltOptions?.Tolerance ?? 2.0),
                topCopeDepth, topCopeLength, bottomCopeDepth, bottomCopeLength, allowExisting, preview, boltOptions, false, hangerOptions);
        }

        // The hanger mode's wire checks (topOffset, firstBoltLineFromFace, a second bolt
        // line, copes and the sketch are refused: one bolt line, from the beam top);
        // null without hanger. Geometric rules are refusals in the plan.
        internal static HangerFinOptions ValidateHanger(HangerOptionsDto hanger, double? topOffset,
            double? firstBoltLineFromFace, int boltColumns, double? boltGauge, double topCopeDepth,
            double topCopeLength, double bottomCopeDepth, double bottomCopeLength, bool sketch)
        {
            // No hanger means ordinary fin plate mode, which Validate recognises from the null
            // return.
            if (hanger == null)
            {
                return null;
            }

            // Keys outside the four accepted names are refused, and the message lists those names.
            ModelEditValidation.RejectUnknownKeys(hanger.UnknownKeys, "hanger", "capSize, capThickness, capToBolt, bothSides");
            // Every conflicting argument is collected first, so a single error names them all
            // instead of only the first one found.
            var leftOver = new List<string>();
            if (topOffset.HasValue)
            {
                leftOver.Add(nameof(topOffset));
            }

            if (firstBoltLineFromFace.HasValue)
            {
                leftOver.Add(nameof(firstBoltLineFromFace));
            }

            // boltColumns defaults to 1, so only an explicit 2 (or any other value) counts as a
            // conflict.
            if (boltColumns != 1)
            {
                leftOver.Add(nameof(boltColumns));
            }

            // A gauge of 0 is tolerated here, matching the one-line rule in Validate.
            if (boltGauge.HasValue && boltGauge.Value != 0.0)
            {
                leftOver.Add(nameof(boltGauge));
            }

            if (topCopeDepth != 0.0 || topCopeLength != 0.0 || bottomCopeDepth != 0.0 || bottomCopeLength != 0.0)
            {
                leftOver.Add("the copes");
            }

            if (sketch)
            {
                leftOver.Add("sketch (use preview=true)");
            }

            if (leftOver.Count > 0)
            {
                throw new ModelEditValidationException("With hanger, leave out " + string.Join(", ", leftOver) + ": the hanger has one bolt line on its axis, boltRows give each bolt along it from the beam top.");
            }

            // Each cap value is optional. When given, it must be positive and not over its limit:
            // capThickness 100 passes, while 120 is refused.
            foreach (var (value, name, max) in new (double? Value, string Name, double Max)[] { (hanger.CapSize, "hanger.capSize", 1000.0), (hanger.CapThickness, "hanger.capThickness", 100.0), (hanger.CapToBolt, "hanger.capToBolt", 1000.0) })
            {
                if (value.HasValue)
                {
                    DetailValidation.RequirePositive(value.Value, name);
                    if (value.Value > max)
                    {
                        throw new ModelEditValidationException(FormattableString.Invariant($"{name} {value.Value} is over {max} mm; check the units are mm."));
                    }
                }
            }

            // bothSides defaults to true; unset cap values stay null for the hanger builder to
            // handle.
            return new HangerFinOptions(hanger.CapSize, hanger.CapThickness, hanger.CapToBolt,
                hanger.BothSides ?? true);
        }

        /// <summary>
        /// NoInlining keeps Execute as its own frame instead of letting the JIT merge it into its
        /// caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private FinPlateConnectionResultDto Execute(FinPlateConnectionSpec spec, bool dryRun, bool confirm, bool commit, string commitMessage) =>
            _modelService.Execute(ToolName, model =>
            {
                // The spec's bolt standard, possibly an empty string, is resolved against this
                // model and the library settings. Any resulting note is added to the output
                // further down.
                var resolved = ProjectStandardsOperations.ResolveBoltStandard(model, _librarySettings, spec.BoltStandard, "boltStandard");
                var toleranceNotes = new List<string>();
                // WithBoltTolerance returns the bolt options to use and appends any notes it has
                // to toleranceNotes.
                var boltOptions = ProjectStandardsOperations.WithBoltTolerance(model, _librarySettings, spec.BoltOptions, toleranceNotes, "boltOptions.tolerance");
                // The planned spec carries the resolved values. spec.Hanger is still read from the
                // original spec to choose the builder, and both builders receive the same
                // arguments.
                var planned = spec with { BoltStandard = resolved.Value, BoltOptions = boltOptions };
                var result = spec.Hanger == null
                    ? FinPlateConnectionOperations.Build(model, planned, dryRun, confirm, commit, commitMessage, _logger)
                    : HangerFinConnectionOperations.Build(model, planned, dryRun, confirm, commit, commitMessage, _logger);
                // The bolt standard note is inserted at index 0, ahead of any tolerance notes,
                // even though it was produced earlier.
                if (resolved.Note != null)
                {
                    toleranceNotes.Insert(0, resolved.Note);
                }

                // A new result is built only when notes exist, and they come before the builder's
                // own checks; otherwise the builder's result is returned as it is.
                return toleranceNotes.Count == 0
                    ? result
                    : result with { Checks = toleranceNotes.Concat(result.Checks).ToList() };
            });
    }
}
