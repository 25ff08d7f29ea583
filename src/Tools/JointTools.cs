/*
 * Exposes three MCP tools over a Tekla model: describing how two members meet (optionally with a
 * rendered picture), checking dimensions transcribed from a drawing, and finding joints among a
 * set of members. DescribeJoint runs inside OutputToolRunner.RunWithImages; the other two run
 * inside Run, which resets GlobalPlaneLog and turns failures into McpException. Every model read
 * goes through one of the Execute* methods, each a single _teklaModel.Execute call named after its
 * tool. Questions to the user go through a DecisionScope: it is reset and put in use around each
 * measurement, its Pending entries become questions, and after a relevant answer the measurement
 * is run again so the result reflects it. FindJoints results are then paged by Trim or reduced to
 * totals by CountsOnly, both working only on the in-memory result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Tools;

/// <summary>Tools that measure how members are made (connections), read about a joint, and check drawing dimensions.</summary>
[McpServerToolType]
public sealed class JointTools
{
    /// <summary>
    /// All Tekla access goes through this service's Execute, which is given the tool name and a
    /// function of the model.
    /// </summary>
    private readonly TeklaModelService _teklaModel;
    /// <summary>
    /// Images sets the default for DescribeJoint's picture flag; the whole object is also handed to
    /// RunWithImages.
    /// </summary>
    private readonly ClientFeatures _features;
    /// <summary>
    /// Only handed on to OutputToolRunner.RunWithImages; this class does not read it.
    /// </summary>
    private readonly SketchStore _sketches;
    /// <summary>
    /// CanAsk decides whether any question is put to the user; the object itself is passed to
    /// DecisionQuestions.Ask.
    /// </summary>
    private readonly UserQuestions _questions;
    private readonly ILogger<JointTools> _logger;

    public JointTools(
        TeklaModelService modelService,
        ClientFeatures features,
        SketchStore sketches,
        UserQuestions questions,
        ILogger<JointTools> logger)
    {
        _teklaModel = modelService;
        _features = features;
        _sketches = sketches;
        _questions = questions;
        _logger = logger;
    }

    /// <summary>
    /// Parameter text for DescribeJoint; CheckDrawingDimensions writes its own, because there an
    /// empty list has a separate meaning.
    /// </summary>
    private const string MembersDescription =
        "GUIDs or Tekla IDs of the two members (beams/columns). Omit to use the two members selected in Tekla.";

    /// <summary>Most bolt lines a read-back may ask about: each question is a pause in a conversation.</summary>
    internal const int MaxBoltQuestions = 3;

    /// <summary>
    /// DescribeJoint: up to two member ids (or none) are measured in one Tekla step, and the joint
    /// is optionally drawn from that same step's output.
    /// </summary>
    [ToolSearchTerms(
        "how do these two beams meet, which beam is the main one, beam to beam connection, joint geometry, read a connection " +
        "drawing, which view is the side view, which end of the beam is at the column")]
    [McpServerTool(Name = "obdedor_describe_joint", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Describes a joint: how two members meet, measured from the model, in words to check a connection drawing against. CALL " +
        "THIS FIRST when building a connection from a drawing, before interpreting the image. Says which member is the PRIMARY (the " +
        "one framed into) and which end of the SECONDARY is at the joint; which face it meets (web-side, flange-face, end-to-end); " +
        "how far it runs past or stops short of that face; whether the tops are flush; what each drawing VIEW shows; the member " +
        "dimensions a drawing's numbers often equal; and each member's web centre, web faces, flange tips and flange faces as GLOBAL " +
        "planes (e.g. 'web centre y = 7500'). With picture (default: true when " +
        "the client takes images) also returns a PNG of the EXISTING joint from its real solids (members cut to a window plus every " +
        "detail part, bolt group and weld at it), in three views, labelled; the schedule is in picture. Members joined only by plates " +
        "read joined-by-plates with throughPlates; a member lying on another (also a steep rafter) is resting-on. components names the " +
        "joining connections or seams; details lists the parts they made and the plates found, with role and size. Read-only. Details: " +
        "tekla://knowledge/structure-tools.")]
    public CallToolResult DescribeJoint(
        [Description(MembersDescription)] IReadOnlyList<string>? members = null,
        [Description(
            "Draw the picture of the existing joint. Default: true when the client takes images (output.images), else false.")]
        bool? picture = null)
    {
        // The work is wrapped by RunWithImages, which receives the ImageToolResult that DrawJoint
        // builds.
        return OutputToolRunner.RunWithImages(_logger, "obdedor_describe_joint", _features, _sketches, () =>
        {
            // A null list stays null instead of becoming an empty list, so the next step gets no
            // ids at all; a given list is normalized with a cap of two ids.
            var ids = members is null ? null : ModelEditValidation.NormalizeGuids(members, cap: 2);
            // The picture flag falls back to whether the client takes images. The Tekla step
            // returns the description plus the picture input, and that input may be null.
            var (description, input) = ExecuteDescribe(ids, picture ?? _features.Images);
            return DrawJoint(description, input);
        });
    }

    /// <summary>Draws the existing joint's picture, or says why no drawing came out.</summary>
    private ImageToolResult DrawJoint(JointDescriptionDto description, JointPictureInput? input)
    {
        // No picture input means nothing to draw: the description is returned with an empty image
        // list.
        if (input is null)
        {
            return new ImageToolResult(description, Array.Empty<ToolImage>());
        }

        // A rendering failure does not fail the tool. The catch below still returns the measured
        // description and puts the exception message into PictureNote.
        try
        {
            var pictured = JointPicture.Render(input);
            var image = ToolImages.FromPng(pictured.Png, pictured.Caption);
            var dto = new JointPictureDto(pictured.Caption, pictured.Views, pictured.Schedule, pictured.Notes);
            // `with` sets Picture on the description, and the single PNG is the only image
            // returned.
            return new ImageToolResult(description with { Picture = dto }, new[] { image });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "obdedor_describe_joint: the picture could not be drawn.");
            return new ImageToolResult(
                description with { PictureNote = "No picture: it could not be drawn (" + ex.Message + ")." },
                Array.Empty<ToolImage>());
        }
    }

    /// <summary>
    /// CheckDrawingDimensions: validates the transcribed chains and callouts, then analyses them
    /// either without member data (empty members list) or with member dimensions read from Tekla.
    /// It may ask the user which bolt-line reading is meant.
    /// </summary>
    [ToolSearchTerms(
        "check the drawing dimensions, add up the dimension line, bolt rows from the drawing, bolt gauge from the drawing, read " +
        "plate size callout, what does this dimension mean, verify my reading of the image")]
    [McpServerTool(Name = "obdedor_check_drawing_dimensions", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Checks the dimensions read off a connection drawing: does the arithmetic so you do not have to. TRANSCRIBE, do not " +
        "interpret: for every dimension line give its numbers in order exactly as printed (values), an overall dimension drawn next " +
        "to it (total), and how many bolt rows or columns it positions (boltLines, counted on the drawing); give every text callout " +
        "verbatim (e.g. '270 x 160 x 18 plate', 'Weld size : 4 mm', 'bolts M16'). The server adds each chain up and checks it " +
        "against its total, matches runs of values to the members' real dimensions (e.g. 27+86+27 = 140 = IPE140 depth) and to the " +
        "plate callouts, tells bolt lines apart from member faces and edges, reads a symmetric chain (12 50 12 = a 50 gauge centred " +
        "on the web, measured to a 74 wide flange; 43 11 50 11 43 with boltLines 2 = bolts at 54/104), asks when a chain total " +
        "misses a plate callout (158 vs 160), and reads callouts (the smallest number is the thickness). " +
        "Returns bolt line " +
        "positions from each chain's start, findings, and QUESTIONS to ask the user where the numbers do not fit together. Uses " +
        "the members' dimensions (members, or the Tekla selection) when given. Read-only; changes nothing.")]
    public DrawingDimensionsResultDto CheckDrawingDimensions(
        [Description(
            "Each dimension line: {values: [numbers in order as printed], name?: 'front view, right, vertical', total?: overall " +
            "dimension drawn beside it, boltLines?: how many bolt rows/columns it positions}.")]
        IReadOnlyList<DimensionChainInputDto>? chains = null,
        [Description(
            "Every text callout exactly as printed, e.g. ['270 x 160 x 18 plate', '190 x 160 x 18 end plate', 'bolts M16'].")]
        IReadOnlyList<string>? callouts = null,
        [Description(
            "GUIDs or Tekla IDs of the two members (beams/columns). Omit to use the two members selected in Tekla. " +
            "An empty list checks the numbers without member dimensions (no Tekla needed).")]
        IReadOnlyList<string>? members = null)
    {
        return Run("obdedor_check_drawing_dimensions", () =>
        {
            // Validation runs before callouts are cleaned and before any member lookup, so
            // malformed input is refused without touching Tekla.
            DrawingDimensionAnalyzer.Validate(chains, callouts);
            // A null callout list becomes empty, and blank callouts are dropped. The rest are
            // trimmed, so '  bolts M16 ' reaches the analyzer as 'bolts M16'.
            var cleanCallouts = (callouts ?? Array.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).ToList();
            // Both null and an empty list give null ids here, but the two are told apart again
            // below: only an explicit empty list skips Tekla.
            var memberIds = members is null || members.Count == 0
                ? null
                : ModelEditValidation.NormalizeGuids(members, cap: 4);
            // Scope for this call's bolt-line decisions; the analysis fills its Pending list while
            // the scope is in use.
            var scope = DecisionScope.ForCall("boltLines");
            // AskBoltLines gets the check as a function so it can run it again after an answer. It
            // also gets the scope, a function that asks through DecisionQuestions under the
            // heading 'Bolt lines', and whether asking is possible at all.
            return AskBoltLines(
                () =>
                {
                    // The scope is reset inside the check, because AskBoltLines may run it twice;
                    // without the reset, the second run would still carry the first run's pending
                    // decisions.
                    scope.Reset();
                    using var _ = DecisionScope.Use(scope);
                    // An explicit empty list analyses the numbers against no references and never
                    // calls Tekla. Otherwise ExecuteCheck reads the given members, or null ids,
                    // for their dimensions.
                    return members is not null && members.Count == 0
                        ? DrawingDimensionAnalyzer.Analyze(
                            chains ?? Array.Empty<DimensionChainInputDto>(),
                            cleanCallouts,
                            Array.Empty<DimensionReference>())
                        : ExecuteCheck(memberIds, chains ?? Array.Empty<DimensionChainInputDto>(), cleanCallouts);
                },
                scope,
                (pending, question, options, labels) => DecisionQuestions.Ask(
                    _questions, _logger, "obdedor_check_drawing_dimensions", scope, new[] { pending },
                    question, options, labels, "Bolt lines", answer => answer != "none"),
                _questions.CanAsk);
        });
    }

    /// <summary>
    /// Re-checks with a measured bolt line for each of the read-back's open gaps, asking only when more than one reading fits.
    /// The no-question path is the plain check, so the dimension tools stay usable where no one is asked.
    /// </summary>
    internal static DrawingDimensionsResultDto AskBoltLines(
        Func<DrawingDimensionsResultDto> check,
        DecisionScope scope,
        Func<PendingDecision, string, IReadOnlyList<string>, IReadOnlyList<string>, DecisionAsk> ask,
        bool canAsk)
    {
        // The first check fills scope.Pending with any bolt-line readings it could not choose
        // between.
        var result = check();
        var notes = new List<string>();
        // When asking is impossible or nothing is pending, the first result is returned as it is,
        // apart from NoteUses.
        if (canAsk && scope.Pending.Count > 0)
        {
            var asked = false;
            // At most MaxBoltQuestions pending entries are considered, and they are copied to a
            // list before asking. With five pending entries, only the first three can be asked.
            foreach (var pending in scope.Pending.Take(MaxBoltQuestions).ToList())
            {
                var optionsForPendingQuestion = pending.Options ?? Array.Empty<string>();
                // A single option, or none, leaves nothing to choose, so that entry is skipped
                // silently.
                if (optionsForPendingQuestion.Count < 2)
                {
                    continue;
                }

                var options = optionsForPendingQuestion.Concat(new[] { "none" }).ToList();
                var labels = optionsForPendingQuestion
                    .Select(o => "bolts at " + o + " from the chain's start")
                    .Concat(new[] { "none of these: I will check the drawing" })
                    .ToList();
                var asking = ask(
                    pending,
                    "obdedor_check_drawing_dimensions: '" + pending.Label +
                    "': several bolt-line readings fit the printed numbers equally well. Which points are the bolt lines?",
                    options,
                    labels);
                // Any answer, including 'none', marks the check to be run again; each answer adds
                // a note for the message.
                if (asking.Outcome == DecisionOutcome.Answered)
                {
                    asked = true;
                    notes.Add(asking.Answer == "none"
                        ? "'" + pending.Label + "': the user said none of the readings is right, so its question stays: read the chain again."
                        : "'" + pending.Label + "': the user chose bolts at " + asking.Answer + ". " + DecisionQuestions.KeptText(asking));
                }
                else if (asking.Note is not null)
                {
                    // Not answered: a note from the asking step, if there is one, is still passed
                    // on to the caller.
                    notes.Add("'" + pending.Label + "': " + asking.Note);
                }
            }

            // A chosen reading is checked again, so the result reflects the answer.
            if (asked)
            {
                // The second check resets the scope first (see the check lambda), so its result
                // reflects the answers now applied.
                result = check();
            }
        }

        // NoteUses runs on every path, whether or not a question was asked.
        scope.NoteUses();
        // Notes are appended to the result's message, separated by spaces; with no notes the
        // result is returned unchanged.
        return notes.Count == 0 ? result : result with { Message = result.Message + " " + string.Join(" ", notes) };
    }

    /// <summary>
    /// Most joints a <b>page lists</b> is <c>connections.findListedJoints</c>, read per call: the result keeps the measurements
    /// (a model too big for one call answers "MEASURING" until every member is measured, then continues), so a page call is a read
    /// over an in-memory list, not a second Tekla pass.
    /// </summary>
    private static int MaxListedJoints => TeklaMcpServer.Config.JointLimits.FindListedJoints;

    /// <summary>
    /// FindJoints: checks the inputs, measures joints among the given or selected members, may ask
    /// once how ambiguous pairs are resolved, then returns one page (Trim) or only totals
    /// (CountsOnly).
    /// </summary>
    [ToolSearchTerms(
        "find all joints, which beams frame into which, list the connections to make, pair main beams and secondary beams, where " +
        "do the secondary beams meet the main beams, joints without a connection, roll out a connection to many joints, how many " +
        "joints are there, count the joints per profile")]
    [McpServerTool(Name = "obdedor_find_joints", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Finds every JOINT among the given members (or the members selected in Tekla): each place where a secondary member's END is at " +
        "a primary member, measured from the solids. The primary is the member none of whose ends is at the other (a main beam, a " +
        "column). Only the given members are considered, never the rest of the model; plates, bolts and component parts are ignored. " +
        "Each joint gives primary and secondary (guid, id, profile), the secondary's end (start/end), approach (web-side, flange-face, " +
        "axial, resting-on), targetFace (recessed, outer, end, top, side), gap (negative = runs into the primary) and the connections " +
        "already joining the pair. An end resting on another member (a purlin on a rafter, a rail on a column) is a joint, " +
        "the member under it primary. Pairs that each have an end at the other are " +
        "listed as ambiguous, not as joints; members joined only through plates come in throughPlates. Filter with primaryProfile/" +
        "secondaryProfile. Then build a saved connection on all of them with obdedor_apply_connection(name, allJoints: true). " +
        "Every list is paged: a page lists 100 joints and 50 rows of each other list (throughPlates, ambiguous, unjoined, ignored; " +
        "findListedJoints), limit=N lists N of each (at most 300); offset=nextOffset gives the next page of every list; jointCount " +
        "is always the total, and counts gives every list's total. " +
        "countsOnly=true returns the totals and the joints per profile pair, no lists: start there on a big model. " +
        "A whole model can be searched: the measurements are kept per member set, so a model too big for one call (about 40 s, " +
        "findMeasureSeconds) answers 'MEASURING: N of M members so far' and the next call with the same members continues; once all are measured the list is fixed and pages are slices of it. " +
        "Read-only. Details: tekla://knowledge/structure-tools.")]
    public FindJointsResultDto FindJoints(
        [Description(
            "GUIDs or IDs of the members to search (the whole model is fine). Omit to use the current Tekla selection; " +
            "an empty list is refused. Non-members in the selection are ignored.")]
        IReadOnlyList<string>? guids = null,
        [Description("Only joints whose primary has this profile, e.g. IPE270. Optional.")]
        string? primaryProfile = null,
        [Description("Only joints whose secondary has this profile, e.g. IPE140. Optional.")]
        string? secondaryProfile = null,
        [Description("How far, mm, a member's end-face centre may be from the other member and still count as at it. Default 50.")]
        double tolerance = 50.0,
        [Description(
            "Start every list at this row (0 = first). Joints are in a fixed order (primary id, secondary id, end), so the offset the answer names is the next page.")]
        int offset = 0,
        [Description(
            "Rows of EACH list (at most 300). Default: 100 joints and 50 rows of each other list (connections.findListedJoints).")]
        int? limit = null,
        [Description(
            "Only the totals (counts, with the joints per profile pair, at most limit pairs): no lists. Default false.")]
        bool countsOnly = false,
        [Description(
            "Pairs with an end at each other (knee, column top): rule = column, else deeper, at a corner the one running on, else longer, is main (mainBy); ambiguous = list them. Default: remembered, else ask.")]
        string? ambiguousMain = null)
    {
        return Run("obdedor_find_joints", () =>
        {
            // The ambiguousMain text is normalized first, so the rule for this call is known
            // before any measuring.
            var rule = AmbiguousMainRule.Normalize(ambiguousMain);
            // tolerance must be finite and between 0 and 500 mm inclusive; anything else is
            // refused as a request error.
            ModelEditValidation.RequireFinite(tolerance, nameof(tolerance));
            if (tolerance < 0 || tolerance > 500)
            {
                throw new ModelEditValidationException("tolerance must be between 0 and 500 mm.");
            }

            // The page is a request error in ANY mode: countsOnly answers totals, and a bad offset is still a mistake to report.
            var page = PageRequest(offset, limit);
            // Ids are taken from guids or from the Tekla selection, capped at
            // JointFinderOperations.MaxMembers.
            var list = ModelEditValidation.NormalizeGuidsOrSelection(guids, JointFinderOperations.MaxMembers);

            // The main member of an ambiguous pair is asked once and remembered; mainBy names who decided each joint.
            var scope = DecisionScope.ForCall("ambiguousMain", rule);
            // First measurement; while the scope is in use it collects ambiguous pairs that still
            // need a decision.
            var result = Measure();
            var notes = new List<string>();
            // Asking waits until measuring is complete, since a progress-only result has no final
            // list of pairs. All pending pairs go into one question.
            if (!StillMeasuring(result) && scope.Pending.Count > 0 && _questions.CanAsk)
            {
                var asking = DecisionQuestions.Ask(
                    _questions, _logger, "obdedor_find_joints", scope, scope.Pending, AmbiguousMainRule.Question(scope.Pending),
                    AmbiguousMainRule.Options, AmbiguousMainRule.Labels, "Main member");
                if (asking.Outcome == DecisionOutcome.Answered)
                {
                    notes.Add(AmbiguousAnswerText(asking.Answer) + " " + DecisionQuestions.KeptText(asking));
                    // Only 'rule' changes which pairs count as joints, so only that answer
                    // measures again; the other answers add a note and keep the current result.
                    if (asking.Answer == "rule")
                    {
                        result = Measure();
                    }
                }
                else if (asking.Note is not null)
                {
                    notes.Add(asking.Note);
                }
            }

            // When any decision was applied during measuring, the message names it. If one of them
            // was 'perPair', the instruction for choosing per pair is added once.
            if (scope.Used.Count > 0)
            {
                var used = scope.Used.Select(d => d.Answer).Distinct(StringComparer.Ordinal).ToList();
                notes.Add("Ambiguous pairs: " + DecisionMemory.UsedText(scope.Used) + "." +
                          (used.Contains("perPair") ? " " + AmbiguousAnswerText("perPair") : string.Empty));
                scope.NoteUses();
            }

            if (notes.Count > 0)
            {
                result = result with { Message = result.Message + " " + string.Join(" ", notes) };
            }

            // Paging or counting works on the finished in-memory result. The offset and limit
            // checked above are used only here and in Measure.
            return countsOnly ? CountsOnly(result, limit) : Trim(result, page.Item1, page.Item2);

            // Measure resets the scope and runs the find with it in use. countsOnly asks for no
            // joint page (0, 0). Otherwise the page's first row and joint page size are passed
            // down: offset 200 with no limit gives firstJoint 200 and pageJoints equal to the
            // default joint page size.
            FindJointsResultDto Measure()
            {
                scope.Reset();
                using var _ = DecisionScope.Use(scope);
                return ExecuteFindJoints(
                    list, Optional(primaryProfile), Optional(secondaryProfile), tolerance,
                    firstJoint: countsOnly ? 0 : page.Item1, pageJoints: countsOnly ? 0 : PageSizes(page.Item2).Item1);
            }
        });
    }

    /// <summary>What answering one question of an ambiguous pair (the main member of its joint) changes.</summary>
    internal static string AmbiguousAnswerText(string answer) => answer switch
    {
        "rule" => "You chose the rule: the column, else the deeper section (at a corner of two equal sections: the one that runs on past the other,"
                  + " else the longer), is the main member of those pairs (they are joints now, mainBy says so).",
        "perPair" => "The user wants to choose the main member per pair: show the ambiguous pairs (ruleMainId is the member the rule would take),"
                     + " ask which is the main one, then pass them as joints=[{primary, secondary}] to obdedor_apply_connection.",
        _ => "You chose to keep those pairs ambiguous: they are listed, not treated as joints.",
    };

    /// <summary>The page request <c>obdedor_find_joints</c> was asked for, validated: a bad page is a request error.</summary>
    internal static (int Offset, int? Limit) PageRequest(int offset, int? limit)
    {
        // A negative offset is refused in every mode, including countsOnly.
        if (offset < 0)
        {
            throw new ModelEditValidationException("offset must be 0 or more.");
        }

        // A given limit must be between 1 and FindMaxLimit; null keeps the default page sizes.
        var max = TeklaMcpServer.Config.JointLimits.FindMaxLimit;
        if (limit is { } asked && (asked < 1 || asked > max))
        {
            throw new ModelEditValidationException($"limit must be between 1 and {max} (rows of each list); page with offset.");
        }

        return (offset, limit);
    }

    /// <summary>
    /// The page sizes every list is paged at. A page is a slice of the measured list (already a bounded count), not a second
    /// Tekla pass with a bounded search budget; limit is one number for every list, and without it a page is 100
    /// joints and 50 rows of each other list.
    /// </summary>
    internal static (int JointRows, int OtherRows) PageSizes(int? limit) =>
        limit is { } asked
            ? (Math.Max(1, asked), Math.Max(1, asked))
            : (Math.Max(1, MaxListedJoints), TeklaMcpServer.Config.JointLimits.FindListedOtherRows);

    /// <summary>
    /// Where the other lists stand when the joints' list stands at <paramref name="offset"/> (they are shorter): the fraction behind
    /// the joints page, so a page never starts an empty list. Offset 0 never skips a row.
    /// </summary>
    internal static int OtherOffset(int offset, int jointRows, int otherRows)
    {
        // When the joint and other page sizes differ, the other lists' offset is scaled by
        // otherRows/jointRows: offset 200 with pages of 100 and 50 gives 100. The long product
        // avoids overflow, and the result is capped at int.MaxValue. With equal sizes or offset 0,
        // the offset is used as it is (never below 0).
        return jointRows != otherRows && offset > 0
            ? (int)Math.Min(int.MaxValue, (long)offset * otherRows / Math.Max(1, jointRows))
            : Math.Max(0, offset);
    }

    /// <summary>
    /// Blank or whitespace filters count as no filter; others are trimmed.
    /// </summary>
    private static string? Optional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Every list's true total, for the counts block.</summary>
    internal static JointCountsDto Totals(FindJointsResultDto result)
    {
        // Totals come from the unsliced result, so they stay the same on every page. jointCount is
        // the result's own JointCount rather than the length of the joints list.
        var jointCount = result.JointCount;
        var filteredOut = result.FilteredOut;
        var through = result.ThroughPlates?.Count ?? 0;
        var ambiguous = result.Ambiguous.Count;
        var unjoined = result.Unjoined.Count;
        // Ignored is counted by summing each row's Count, so one row can stand for several
        // objects.
        var ignored = result.Ignored.Sum(i => i.Count);
        // A joint with null ExistingComponents counts as unrecognized and one with a non-empty
        // list as recognized; an empty list counts as neither.
        var unrecognized = result.Joints.Count(j => j.ExistingComponents is null);
        var recognized = result.Joints.Count(j => j.ExistingComponents is { Count: > 0 });
        var completeness = result.Counts?.ThroughPlatesComplete;
        var apart = result.Counts?.Apart;
        // The per-profile-pair fields are left null here; only CountsOnly fills them.
        return new JointCountsDto(
            jointCount, filteredOut, through, ambiguous, unjoined, ignored,
            unrecognized, recognized, completeness, ByProfilePair: null, Apart: apart, ProfilePairs: null);
    }

    /// <summary>
    /// Whether the result is only the pass's progress: the measurements are kept for the next call to continue, so a page offset
    /// is meaningless until every member is measured (the list is fixed then).
    /// </summary>
    private static bool StillMeasuring(FindJointsResultDto result) =>
        result.Measuring is { Complete: false, Kept: true } && result.Counts is null;

    /// <summary>
    /// One page of a large result (jointsListTruncated + nextOffset): joints in fixed pages; with offset or more joints
    /// than a page also page: the other lists page too, at a share of the same size.
    /// </summary>
    internal static FindJointsResultDto Trim(FindJointsResultDto result, int offset = 0, int? limit = null)
    {
        // While measuring is unfinished there is nothing to page: offset 0 returns the result
        // unchanged, and any other offset only adds a note that it applies later.
        if (StillMeasuring(result))
        {
            // The same members keep continuing (and the kept list is fixed once they all are, after which pages slice it): the offset is not meaningful until then.
            return offset <= 0
                ? result
                : result with { Message = result.Message + string.Format(
                    CultureInfo.InvariantCulture,
                    " (offset {0} applies once every member is measured.)",
                    offset) };
        }

        // Page sizes, the other lists' offset and the totals are all worked out before any list is
        // sliced.
        var (jointRows, otherRows) = PageSizes(limit);
        var otherOffset = OtherOffset(offset, jointRows, otherRows);
        var totals = Totals(result);

        var through = result.ThroughPlates?.Count ?? 0;
        // The longest of the other lists sets how far paging can go. Here Ignored counts rows, not
        // the summed Count used in the totals.
        var longest = new[] { through, result.Ambiguous.Count, result.Unjoined.Count, result.Ignored.Count }.Max();
        // The largest useful offset, counted in joint-page units. With 120 joints, longest 80 and
        // pages of 100 and 50, it is max(120, ceil(80·100/50)) = 160.
        var totalPages = Math.Max(result.Joints.Count, (int)Math.Min(int.MaxValue, Math.Ceiling(longest * (double)jointRows / otherRows)));
        // Used in the past-the-end message as the length of the longest list of all.
        var totalRows = Math.Max(result.Joints.Count, longest);

        // Past every list: empty lists, and the message says the page is past the end.
        if (offset > 0 && offset >= result.Joints.Count && otherOffset >= longest && totalRows > 0)
        {
            return result with
            {
                Joints = Array.Empty<FoundJointDto>(), JointsListTruncated = false, NextOffset = null,
                Unjoined = Array.Empty<JointMemberRefDto>(),
                ThroughPlates = result.ThroughPlates is null ? null : Array.Empty<ThroughJointDto>(),
                Ambiguous = Array.Empty<AmbiguousJointDto>(), Ignored = Array.Empty<IgnoredObjectDto>(),
                Counts = totals,
                Message = result.Message + string.Format(
                    CultureInfo.InvariantCulture,
                    " offset {0} is past the end: only {1} joint(s) were found and no list reaches this page (the longest has {2} rows), so this page is empty. Use an offset below {3}.",
                    offset,
                    result.Joints.Count,
                    totalRows,
                    totalPages),
            };
        }

        var notes = new List<string>();

        var joints = result.Joints;
        var jointsTruncated = false;
        // The joints are sliced only when the offset is above 0 or there are more joints than one
        // page; otherwise the whole list stays.
        if (joints.Count > 0 && (offset > 0 || joints.Count > jointRows))
        {
            // The joints are exhausted, but the check above means some other list still has rows
            // at this page.
            if (offset >= joints.Count)
            {
                notes.Add(string.Format(
                    "All {0} joints are on earlier pages (offsets below {1}); this page lists the longer lists only.",
                    joints.Count,
                    joints.Count));
                joints = Array.Empty<FoundJointDto>();
            }
            else
            {
                // Paging.Slice supplies the start, count, truncation flag and next offset, which
                // the note below quotes.
                var slice = Paging.Slice(joints.Count, offset, jointRows);
                joints = joints.Skip(slice.Start).Take(slice.Count).ToList();
                jointsTruncated = slice.Truncated;
                notes.Add(slice.Truncated
                    ? $"Joints {slice.Start} to {slice.Start + slice.Count - 1} of {result.JointCount} are listed (jointsListTruncated); call again with offset {slice.NextOffset} for the next page, or filter by profile."
                    : $"Joints {slice.Start} to {slice.Start + slice.Count - 1} of {result.JointCount} are listed (the last page).");
            }
        }

        // The other lists page by the same offset (scaled to their shorter length); each lists its next rows.
        var through1 = PageOf(result.ThroughPlates, "throughPlates joints", otherOffset, otherRows, notes);
        var ambiguous = PageOf(result.Ambiguous, "ambiguous pairs", otherOffset, otherRows, notes);
        var unjoined = PageOf(result.Unjoined, "unjoined members", otherOffset, otherRows, notes);
        var ignored = PageOf(result.Ignored, "ignored-object rows", otherOffset, otherRows, notes);

        // The next offset always advances by the joint page size, because the other lists' offset
        // is derived from it. With offset 0, pages of 100 and 50 and longest 80, rows remain,
        // nextOffset is 100, and OtherOffset then gives 50.
        var otherRemaining = longest > otherOffset + otherRows;
        int? nextOffset = result.Joints.Count > offset + jointRows || otherRemaining ? offset + jointRows : null;
        // The default page sizes are explained only when the other lists still continue and their
        // page is smaller than the joints' page.
        if (otherRemaining && otherRows != jointRows)
        {
            notes.Add(string.Format(
                CultureInfo.InvariantCulture,
                "Without limit a page lists {0} joints and {1} rows of each other list (connections.findListedJoints); limit=N lists N of each.",
                jointRows,
                otherRows));
        }

        // When the joint note already names the next offset, this second hint is skipped.
        if (nextOffset is not null && !jointsTruncated)
        {
            notes.Add($"Call again with offset {nextOffset} for the next page of the longer lists.");
        }

        // Counts always carries the unsliced totals, whatever the page shows.
        return result with
        {
            Joints = joints,
            JointsListTruncated = jointsTruncated,
            NextOffset = nextOffset,
            Unjoined = unjoined,
            ThroughPlates = through1,
            Ambiguous = ambiguous,
            Ignored = ignored,
            Counts = totals,
            Message = notes.Count == 0 ? result.Message : result.Message + " " + string.Join(" ", notes),
        };
    }

    /// <summary>A page of any other list, at offset (a share of it, when the joints' page ended): null without the list, an empty list past its end.</summary>
    private static IReadOnlyList<T>? PageOf<T>(IReadOnlyList<T>? list, string what, int offset, int pageSize, List<string> notes)
    {
        // Returned as it is when null (the list stays absent), when empty, or when it is the first
        // page and fits in one page.
        if (list is null || list.Count == 0 || (offset == 0 && list.Count <= pageSize))
        {
            return list;
        }

        // The scaled offset is beyond this list: an empty list, plus a note that all its rows were
        // on earlier pages.
        if (offset >= list.Count)
        {
            notes.Add(string.Format("All {0} {1} are on earlier pages.", list.Count, what));
            return Array.Empty<T>();
        }

        // Each sliced list adds a note giving its row range and whether later rows remain.
        var slice = Paging.Slice(list.Count, offset, pageSize);
        notes.Add(
            string.Format(
                "{0} {1} to {2} of {3} are listed",
                what,
                slice.Start,
                slice.Start + slice.Count - 1,
                list.Count) + (slice.Truncated ? " (the next offset pages them)." : "."));
        return list.Skip(slice.Start).Take(slice.Count).ToList();
    }

    /// <summary>
    /// Totals only: the counts block plus the joints per profile pair, no lists; the pair list still caps at
    /// <c>findListedJoints</c> pairs (a very large model's bare pair lines would not fit any context).
    /// </summary>
    internal static FindJointsResultDto CountsOnly(FindJointsResultDto result, int? limit = null)
    {
        // Nothing is known yet about a pass still measuring (no counts to give): the message already says how it continues.
        if (StillMeasuring(result))
        {
            // Nothing is counted while measuring is unfinished; only the CountsOnly flag is set.
            return result with { CountsOnly = true };
        }

        // Keyed by trimmed primary and secondary profile. TryGetValue leaves (0, 0, 0) for a new
        // key, so the first joint of a pair stores (1, r, 0).
        var pairs = new Dictionary<(string Primary, string Secondary), (int Joints, int Recognized, int ThroughPlates)>();
        foreach (var joint in result.Joints)
        {
            var key = (Norm(joint.Primary.Profile), Norm(joint.Secondary.Profile));
            pairs.TryGetValue(key, out var pair);
            // A joint counts as recognized only when it has at least one existing component, as in
            // Totals.
            pairs[key] = (pair.Joints + 1, pair.Recognized + (joint.ExistingComponents is { Count: > 0 } ? 1 : 0), pair.ThroughPlates);
        }

        // Through-plates pairs are counted separately and can add profile pairs that have no
        // direct joints.
        foreach (var through in result.ThroughPlates ?? Array.Empty<ThroughJointDto>())
        {
            var key = (Norm(through.Primary.Profile), Norm(through.Secondary.Profile));
            pairs.TryGetValue(key, out var pair);
            pairs[key] = (pair.Joints, pair.Recognized, pair.ThroughPlates + 1);
        }

        // Pairs with the most joints plus through-plates come first; ties are ordered by primary
        // and then secondary profile, compared ordinally.
        var byPair = pairs
            .Select(p => new ProfilePairCountDto(p.Key.Item1, p.Key.Item2, p.Value.Joints, p.Value.Recognized, p.Value.ThroughPlates))
            .OrderByDescending(p => p.Joints + p.ThroughPlates)
            .ThenBy(p => p.PrimaryProfile, StringComparer.Ordinal)
            .ThenBy(p => p.SecondaryProfile, StringComparer.Ordinal)
            .ToList();
        // Only the first page of pairs is returned (no offset applies here), sized by limit or the
        // default joint page, with at least 1. ProfilePairs still gives the full number of pairs.
        var pageSize = Math.Max(1, limit ?? MaxListedJoints);
        var page = byPair.Take(pageSize).ToList();
        // Every list is emptied, and ThroughPlates becomes null rather than empty; the figures
        // live only in Counts.
        return result with
        {
            Joints = Array.Empty<FoundJointDto>(),
            JointsListTruncated = false,
            NextOffset = null,
            Ambiguous = Array.Empty<AmbiguousJointDto>(),
            Unjoined = Array.Empty<JointMemberRefDto>(),
            Ignored = Array.Empty<IgnoredObjectDto>(),
            ThroughPlates = null,
            CountsOnly = true,
            Counts = Totals(result) with { ByProfilePair = page, ProfilePairs = byPair.Count },
            Message = result.Message + string.Format(
                CultureInfo.InvariantCulture,
                " COUNTS ONLY (no lists): counts gives every total, and byProfilePair the joints of {0} of {1} profile pair(s), most first. List them with offset/limit without countsOnly, or filter with primaryProfile/secondaryProfile.",
                page.Count,
                byPair.Count),
        };
    }

    /// <summary>Every step <c>obdedor_find_joints</c> takes; the scan time the result names is spent in exactly these.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private FindJointsResultDto ExecuteFindJoints(
        List<string> guids,
        string? primaryProfile,
        string? secondaryProfile,
        double tolerance,
        int firstJoint,
        int pageJoints) =>
        _teklaModel.Execute("obdedor_find_joints", model => JointFinderOperations.Find(
            model,
            guids,
            primaryProfile,
            secondaryProfile,
            tolerance,
            null,
            withIgnored: true,
            budgeted: !StepDeadline.InStep,
            firstJoint: firstJoint,
            pageJoints: pageJoints));

    /// <summary>The one Tekla step <c>obdedor_describe_joint</c> takes; the picture reads the same model state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private (JointDescriptionDto Description, JointPictureInput? Picture) ExecuteDescribe(
        IReadOnlyList<string>? members,
        bool picture) =>
        _teklaModel.Execute("obdedor_describe_joint", model => JointOperations.DescribeWithPicture(model, members, picture));

    /// <summary>The one Tekla step <c>obdedor_check_drawing_dimensions</c> takes (the member dimensions, when given).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private DrawingDimensionsResultDto ExecuteCheck(
        IReadOnlyList<string>? members,
        IReadOnlyList<DimensionChainInputDto> chains,
        IReadOnlyList<string> callouts) =>
        _teklaModel.Execute("obdedor_check_drawing_dimensions", model => JointOperations.CheckDimensions(model, members, chains, callouts));

    /// <summary>
    /// Shared wrapper for the two tools that do not return images. GlobalPlaneLog is reset before
    /// the body runs, and the body's result passes through AttachRestoreWarning.
    /// </summary>
    private T Run<T>(string operation, Func<T> body)
    {
        try
        {
            GlobalPlaneLog.Reset();
            return GlobalPlaneLog.AttachRestoreWarning(body());
        }
        catch (McpException)
        {
            // An McpException from the body is rethrown unchanged, so it is not wrapped a second
            // time.
            throw;
        }
        catch (ModelEditValidationException ex)
        {
            // A validation refusal is logged as a warning and reported with the operation name in
            // front of its message.
            _logger.LogWarning("{Operation} refused: {Message}", operation, ex.Message);
            throw new McpException($"{operation}: {ex.Message}", ex);
        }
        catch (Exception ex) when (TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(ex))
        {
            // A Tekla assembly load failure is logged as an error and reported with the
            // TeklaRuntimeDiagnostics description instead of the raw exception message.
            _logger.LogError(ex, "{Operation} failed: Tekla assemblies could not be loaded (teklaBinPath).", operation);
            throw new McpException($"{operation} failed: {TeklaRuntimeDiagnostics.Describe(ex)}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Operation} failed.", operation);
            throw new McpException($"{operation} failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Key used for profile pairs: null becomes empty and spaces are trimmed, so 'IPE270 ' and
    /// 'IPE270' share a pair, while case still matters.
    /// </summary>
    internal static string Norm(string? profile) => (profile ?? string.Empty).Trim();
}
