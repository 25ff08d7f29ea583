/*
 * Exposes two model-editing MCP tools, one that splits beams, columns and polybeams into pieces
 * and one that joins two members end to end. Each tool method validates and normalises its
 * arguments first, then hands a validated request to a NoInlining Execute method that runs
 * MemberSplitOperations through TeklaModelService.Execute. Calls are layered: ConfirmQuestion.Run
 * is outermost, Run sits inside it, and the tool body runs innermost. Run clears GlobalPlaneLog
 * before the body and attaches its restore warning to the result afterwards. It also turns every
 * failure into an McpException prefixed with the tool name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    [McpServerToolType]
    public sealed class MemberSplitTools
    {
        private readonly TeklaModelService _modelService;
        /// <summary>
        /// Handed to ConfirmQuestion.Run together with the logger for both tools.
        /// </summary>
        private readonly UserQuestions _questions;
        private readonly ILogger<MemberSplitTools> _logger;

        /// <summary>
        /// A const, so it can be concatenated into the at parameter's Description attribute, which
        /// accepts only compile-time constants.
        /// </summary>
        private const string LocationDescription =
            "{x, y, z} (global), {grid: \"A/1\", z | level} or {frame: {part, from: start|end, along, up, side}} (obdedor_get_member_frame), with optional global dx/dy/dz. grid also takes \"B+3000/3\" (mm off a line), \"x 83000, y 31000\" and \"B/3 +4.000\" (level in metres; then no z).";

        public MemberSplitTools(TeklaModelService modelService, UserQuestions questions, ILogger<MemberSplitTools> logger)
        {
            _modelService = modelService;
            _questions = questions;
            _logger = logger;
        }

        [ToolSearchTerms("split beam at grid lines, cut a beam at a point, split a column at a level, break a beam into pieces, divide a member at gridlines, split beams where they cross a grid line, cut a column at floor levels, split a continuous beam at the columns, make a beam into two beams, shorten a beam by splitting it, split the selected beam at this point, split a long column into storeys")]
        [McpServerTool(
            Name = "obdedor_split_members",
            ReadOnly = false,
            Destructive = true,
            Idempotent = false,
            OpenWorld = false)]
        [Description("Splits BEAMS, COLUMNS and POLYBEAMS (straight segments) into pieces with the Tekla split, instead of deleting and recreating them (new GUIDs; bolts, welds and cuts at risk). Say where with at (up to 50 locations, each PROJECTED onto the member's reference line) OR atGrid=true (where each member crosses the vertical grid lines) / atLevels=true (where it crosses grid levels, e.g. a column at each floor); gridLines limits them to those labels. Every member and point is planned before ANY split: one refusal (a curved polybeam, a non-beam, an unusable point) splits nothing. The result lists each piece and counts what is attached across the pieces: one attached to no piece is a WARNING; a polybeam puts each weld and bolt group on the piece it lies on (reassigned), a beam does not, so check them. dryRun defaults to TRUE; a real run on more than 3 members needs confirm=true. Global mm whatever the work plane. Up to 100 members. To join beams again use obdedor_combine_members. Details: tekla://knowledge/modelling-tools.")]
        public SplitMembersResultDto SplitMembers(
            [Description("GUIDs or IDs of the beams and columns (max 100). Omit to use the current Tekla selection; an empty list is refused.")]
            IReadOnlyList<string>? guids = null,
            [Description("Explicit split locations (max 50), each projected onto the member's reference line: " + LocationDescription + " Exclusive with atGrid and atLevels.")]
            IReadOnlyList<LocationDto>? at = null,
            [Description("If true, split each member where it crosses a vertical grid line of the model (diagonal grids included). Exclusive with at.")]
            bool atGrid = false,
            [Description("If true, split each member where it crosses a grid level (for columns and other non-horizontal members). Exclusive with at. May be combined with atGrid.")]
            bool atLevels = false,
            [Description("With atGrid / atLevels: only use these grid line or level labels, e.g. [\"B\", \"3\", \"+3000\"]. Default all. A label that matches nothing is refused.")]
            IReadOnlyList<string>? gridLines = null,
            [Description("How far an at point may be from the member's reference line, mm (0-500). Default 5.")]
            double tolerance = 5.0,
            [Description("Minimum length of every resulting piece, and how close to an end a split may be, mm (1-1000). Default 10.")]
            double endMargin = 10.0,
            [Description("If true (the DEFAULT), only plan: report each member's split points, the pieces it would give and what is attached; the model is not modified. Pass false to split.")]
            bool dryRun = true,
            [Description("Required for a real run (dryRun=false) that splits more than 3 members.")]
            bool confirm = false,
            [Description("Commit at the end (one undo step).")]
            bool commit = false,
            [Description("Commit message (with commit=true).")]
            string? commitMessage = null)
        {
            // Any ModelEditValidationException thrown while normalising or validating reaches Run,
            // which logs it as a refusal rather than a failure.
            return ConfirmQuestion.Run(_questions, _logger, "obdedor_split_members", () => Run("obdedor_split_members", () =>
            {
                // Normalise and validate the request BEFORE touching Tekla, so a refused call
                // splits and projects nothing.
                List<string> guidList = ModelEditValidation.NormalizeGuidsOrSelection(guids, 100);
                // Built before the member list reaches Tekla, so a bad location, tolerance or
                // endMargin is rejected without planning or splitting anything.
                ValidatedSplit request = MemberSplitValidation.ValidateSplit(at, atGrid, atLevels, gridLines, tolerance, endMargin);
                // A null commitMessage falls back to "MCP: split members"; it only matters when
                // commit is true.
                return ExecuteSplit(guidList, request, confirm, dryRun, commit, commitMessage ?? "MCP: split members");
            }));
        }

        /// <summary>
        /// NoInlining keeps this a separate method, so the JIT compiles its body, and resolves the
        /// types it names, only when it is called inside Run's try block, where assembly load
        /// failures are caught.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SplitMembersResultDto ExecuteSplit(List<string> guids, ValidatedSplit request, bool confirm, bool dryRun, bool commit, string commitMessage)
        {
            // The tool name goes to the model service, and the lambda receives the model object
            // from it; confirm, dryRun and commit are passed through unchanged.
            return _modelService.Execute("obdedor_split_members", model =>
                MemberSplitOperations.SplitMembers(model, guids, request, confirm, dryRun, commit, commitMessage, _logger));
        }

        [ToolSearchTerms("join two beams, combine two beams into one, merge two collinear beams, merge beams end to end, undo a beam split, make two beams one beam, join split beams, combine two columns, merge a split column")]
        [McpServerTool(
            Name = "obdedor_combine_members",
            ReadOnly = false,
            Destructive = true,
            Idempotent = false,
            OpenWorld = false)]
        [Description("Combines two collinear BEAMS or COLUMNS that meet end to end into one with Tekla's own combine; the reverse of obdedor_split_members. Give exactly two in guids (or omit it to use the two selected beams), or several joins as pairs. REFUSED unless both are straight beams or columns (never polybeams) with the same profile, material, class, type and position, the closest ends are within tolerance, each far end lies within tolerance of the other's reference line and the lines bend no more than 1 degree; force=true overrides these checks (reported as forced). A combine DELETES one beam: the result names survivorGuid and deletedGuid and reads back the combined beam's ends. The dry run lists what is attached to EACH beam (bolt groups, welds, cuts, fittings, treatments, rebar, components); a real run lists in lost any no longer on the combined beam (a WARNING). Every pair is checked before any is combined; one refusal changes nothing. dryRun defaults to TRUE; a real run on more than one pair needs confirm=true. Global mm whatever the work plane.")]
        public CombineMembersResultDto CombineMembers(
            [Description("GUIDs or Tekla IDs of exactly two beams to combine. OMIT the parameter (and pairs) to use the two beams currently selected in the Tekla model view. Exclusive with pairs.")]
            IReadOnlyList<string>? guids = null,
            [Description("Several joins at once: [{\"first\": \"<guid or id>\", \"second\": \"<guid or id>\"}, ...] (max 50). A beam may appear in one pair only. Exclusive with guids.")]
            IReadOnlyList<CombinePairDto>? pairs = null,
            [Description("How far the meeting ends may be apart, and how far a far end may lie off the other beam's reference line, mm (0-500). Default 5.")]
            double tolerance = 5.0,
            [Description("If true, combine even when the profile, material, class, position or geometry checks fail (reported as forced). Default false.")]
            bool force = false,
            [Description("If true (the DEFAULT), only check and report: the pairs, what is attached to each beam and the combined beam planned; the model is not modified. Pass false to combine.")]
            bool dryRun = true,
            [Description("Required for a real run (dryRun=false) on more than one pair: each combine deletes a beam.")]
            bool confirm = false,
            [Description("Commit at the end (one undo step).")]
            bool commit = false,
            [Description("Commit message (with commit=true).")]
            string? commitMessage = null)
        {
            return ConfirmQuestion.Run(_questions, _logger, "obdedor_combine_members", () => Run("obdedor_combine_members", () =>
            {
                // Validate and normalise BEFORE touching Tekla.
                if (pairs != null && guids != null)
                {
                    throw new ModelEditValidationException(
                        "Give EITHER guids (exactly two beams) OR pairs, not both.");
                }
                // Checked before normalisation so that three or more GUIDs get a message pointing
                // to pairs, instead of whatever NormalizeGuidsOrSelection reports for its limit of
                // 2.
                if (guids != null && guids.Count > 2)
                {
                    throw new ModelEditValidationException(string.Format(
                        "guids has {0} entries; a combine takes exactly two. For several joins use pairs: [{{\"first\": ..., \"second\": ...}}].",
                        guids.Count));
                }
                // Runs in both modes; pairs may be null here, since the tolerance and force values
                // apply either way.
                ValidatedCombine request = MemberSplitValidation.ValidateCombine(pairs, tolerance, force);
                // With pairs given, guidList stays null and the pairs in request drive the
                // combine; otherwise the GUIDs, or the current selection when guids is omitted,
                // are normalised with a limit of 2.
                List<string>? guidList = pairs == null ? ModelEditValidation.NormalizeGuidsOrSelection(guids, 2) : null;
                // For example, a single GUID or a selection of one beam gives Count 1 and is
                // refused here, before Tekla is touched.
                if (guidList != null && guidList.Count != 2)
                {
                    throw new ModelEditValidationException("guids must hold two different beams (first and second); a combine joins exactly two.");
                }
                // guidList is null in pairs mode, which is why ExecuteCombine takes a nullable
                // list.
                return ExecuteCombine(guidList, request, confirm, dryRun, commit, commitMessage ?? "MCP: combine members");
            }));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private CombineMembersResultDto ExecuteCombine(List<string>? guids, ValidatedCombine request, bool confirm, bool dryRun, bool commit, string commitMessage)
        {
            // Same pattern as ExecuteSplit: the member-combining logic runs inside the model
            // service's Execute under the tool name.
            return _modelService.Execute("obdedor_combine_members", model =>
                MemberSplitOperations.CombineMembers(model, guids, request, confirm, dryRun, commit, commitMessage, _logger));
        }

        /// <summary>
        /// Maps every outcome of a tool body to either its result or an McpException whose message
        /// starts with the operation name.
        /// </summary>
        private T Run<T>(string operation, Func<T> body)
        {
            try
            {
                // Reset first so that the warning attached afterwards reflects only this call.
                GlobalPlaneLog.Reset();
                // The warning is attached only when the body returns normally; if the body throws,
                // the exception handlers below take over and nothing is attached.
                return GlobalPlaneLog.AttachRestoreWarning(body());
            }
            catch (McpException)
            {
                // Already in MCP form, e.g. one raised by an inner layer, so it is rethrown
                // unchanged rather than wrapped a second time.
                throw;
            }
            catch (ModelEditValidationException exception)
            {
                // A refusal is logged as a warning, and the caller sees e.g.
                // "obdedor_combine_members: Give EITHER guids (exactly two beams) OR pairs, not
                // both."
                _logger.LogWarning("{Operation} refused: {Message}", operation, exception.Message);
                throw new McpException(operation + ": " + exception.Message, exception);
            }
            catch (Exception exception) when (TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(exception))
            {
                // The when filter picks out failures to load the Tekla assemblies, and the log
                // names teklaBinPath as the setting involved; the caller gets
                // TeklaRuntimeDiagnostics.Describe's text instead of the raw exception message.
                _logger.LogError(exception, "{Operation} failed: Tekla assemblies could not be loaded (teklaBinPath).", operation);
                throw new McpException(operation + " failed: " + TeklaRuntimeDiagnostics.Describe(exception), exception);
            }
            catch (Exception exception)
            {
                // Any other exception is logged with its stack trace and passed on as an
                // McpException with its own message, with the original kept as the inner
                // exception.
                _logger.LogError(exception, "{Operation} failed.", operation);
                throw new McpException(operation + " failed: " + exception.Message, exception);
            }
        }
    }
}
