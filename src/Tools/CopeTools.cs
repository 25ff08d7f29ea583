/*
 * Exposes two model tools to the MCP client: one cuts end copes into I-section members and the
 * other reads the fittings, cut planes and boolean cuts already on parts. Each public tool checks
 * its arguments inside Run, which turns any failure into an McpException. It then calls a private
 * Execute method that hands an operation name and a model callback to TeklaModelService.Execute,
 * so the shared service runs every access to the model. Run clears GlobalPlaneLog before the body
 * runs and attaches its restore warning to the body's result afterwards.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using static TeklaMcpServer.Services.TeklaRuntimeDiagnostics;

namespace TeklaMcpServer.Tools;

[McpServerToolType]
public sealed class CopeTools
{
    private readonly TeklaModelService _modelService;
    /// <summary>
    /// Used only by AddCope, which passes it to ConfirmQuestion.Run; the read-only tool never asks
    /// the user anything.
    /// </summary>
    private readonly UserQuestions _questions;
    private readonly ILogger<CopeTools> _logger;

    public CopeTools(TeklaModelService modelService, UserQuestions questions, ILogger<CopeTools> logger)
    {
        _modelService = modelService;
        _questions = questions;
        _logger = logger;
    }

    /// <summary>
    /// Idempotent is false because each real run adds new cuts, so repeating a call copes the same
    /// end again.
    /// </summary>
    [McpServerTool(Name = "obdedor_add_cope", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [ToolSearchTerms(
        "cope a beam, cope the top flange, cope the bottom flange, notch a beam end, " +
        "cut the flange back at the end, block out the flange, coped beam end, " +
        "cope so the beam fits between the flanges, top cope 30 x 65, double cope, " +
        "cope both flanges, flange cut at a beam-to-beam joint, " +
        "remove the flange at the end of a secondary beam")]
    [Description("Copes the top and/or bottom FLANGE of I-section beams or columns at one " +
                 "end (a rectangular notch, as at a beam framing into another beam's web), cut " +
                 "with a temporary cutter plate and a verified boolean; the cutter is deleted. " +
                 "Each entry: member, end (start|end), flange (top|bottom|both; top = the " +
                 "profile's up side, the result names its global direction), depth (mm from " +
                 "the flange's OUTER face; refused below the flange thickness), length (mm " +
                 "along the member from its AS-BUILT end, after fittings and cuts) and radius " +
                 "(optional rounded re-entrant corner, at most half the smaller of depth and " +
                 "length). Every member is measured and planned before anything is cut: a non-I " +
                 "profile, a non-beam, too deep or too long refuses the whole call. Any failed " +
                 "cut rolls back every cut of the call. dryRun defaults to TRUE (the plan: " +
                 "cutter corners in global mm, area and volume removed); a real run of more " +
                 "than 3 cuts (both counts twice) needs confirm=true. Global mm whatever the " +
                 "work plane. Details: tekla://knowledge/bolt-and-weld-tools.")]
    public AddCopeResultDto AddCope(
        [Description("1-20 copes, each {member: GUID or ID, end: \"start\"|\"end\", flange: " +
                     "\"top\"|\"bottom\"|\"both\", depth, length, radius?} in mm, e.g. " +
                     "[{\"member\": \"12345\", \"end\": \"end\", \"flange\": \"top\", " +
                     "\"depth\": 30, \"length\": 65}]. Unknown keys are refused.")]
        IReadOnlyList<CopeMemberDto> members,
        [Description("If true (the DEFAULT), only plan and report each cut; the model is not modified. Pass false to cut.")]
        bool dryRun = true,
        [Description("Required for a real run (dryRun=false) of more than 3 cuts.")]
        bool confirm = false,
        [Description("Commit at the end (one undo step).")]
        bool commit = false,
        [Description("Commit message (with commit=true).")]
        string commitMessage = null)
    {
        return ConfirmQuestion.Run(_questions, _logger, "obdedor_add_cope",
            () => Run("obdedor_add_cope", () =>
            {
                // Every entry is validated before the confirm check and before the model is
                // touched, so one bad entry refuses the whole call with nothing cut.
                var validated = CopeValidation.Validate(members);
                // The confirm rule needs the validated list because the count is of cuts, not
                // entries; a flange of "both" counts as two cuts.
                CopeValidation.RequireConfirm(validated, dryRun, confirm);
                // A null commit message falls back to a fixed default; the message is only used
                // when commit is true.
                return ExecuteAddCope(validated, dryRun, commit, commitMessage ?? "MCP: add cope");
            }));
    }

    /// <summary>
    /// Kept out of line so the Tekla types this method needs are resolved when it is called inside
    /// Run's try block, where an assembly load failure can be caught and reported, rather than when
    /// the caller is compiled.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private AddCopeResultDto ExecuteAddCope(
        List<ValidatedCope> entries, bool dryRun, bool commit, string commitMessage)
    {
        return _modelService.Execute("obdedor_add_cope", model =>
            CopeOperations.AddCopes(model, entries, dryRun, commit, commitMessage, _logger));
    }

    [McpServerTool(Name = "obdedor_get_part_cuts", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [ToolSearchTerms(
        "what fittings does this part have, list the cuts on a beam, which end is trimmed, " +
        "why is the brace shorter than its reference line, find the fitting on a member, " +
        "cut planes on a part, boolean cuts attached to a part, how far is the end cut back, " +
        "mitre cut on a brace, copy a member with its fittings, where is the fitting plane, " +
        "what cuts this plate, summarize the cuts of an assembly, " +
        "count boolean cuts by cutter profile, cut parts summary")]
    [Description("Lists what is cut or fitted on parts: every Fitting, CutPlane and boolean " +
                 "cut (BooleanPart) attached, so a copy or a drawing does not miss the trim " +
                 "that makes a member shorter than its modelled line. A fitting or cut plane " +
                 "gives its plane (origin and normal), which end of the member it trims (start " +
                 "or end, from where the plane crosses the reference line), trimsBy (mm inside " +
                 "the reference end the plane crosses; negative = the end is extended) and " +
                 "angleToAxis (0 = a square cut); a boolean gives its type, cutter profile " +
                 "and part ID, the box of the cutter and where along the member it sits. Per " +
                 "beam: the reference start and end, the as-built end faces and startShift/" +
                 "endShift (signed outward, negative = shortened). Add one with " +
                 "obdedor_add_fitting, obdedor_add_fitting mode=cut or obdedor_add_boolean_cut. Global mm " +
                 "whatever the work plane. Read-only. summary=true: counts per part or " +
                 "assembly (max 1000) of cuts by cutter profile, adds, weld-preps, cut planes " +
                 "and fittings; stops at 10,000 parts or 60 s (Truncated).")]
    public object GetPartCuts(
        [Description("GUIDs or IDs of the parts (max 200). Omit to use the current Tekla " +
                     "selection; an empty list is refused.")]
        IReadOnlyList<string> guids = null,
        [Description("Counts per object instead of rows.")]
        bool summary = false)
    {
        return Run<object>("obdedor_get_part_cuts", () =>
        {
            // Null and empty mean different things: null falls back to the Tekla selection, but an
            // empty list is refused so that a query that matched nothing is not answered from the
            // selection.
            if (guids != null && guids.Count == 0)
            {
                throw new ModelEditValidationException(
                    "guids was given as an empty list. Omit it to use the parts selected in " +
                    "Tekla; an empty list is refused so a query that matched nothing is " +
                    "never answered from an unrelated selection.");
            }

            // The summary path has its own limit of 1000 and skips NormalizeGuidsOrSelection,
            // passing the raw list, or null, straight to the summary operation. For example, 500
            // GUIDs are accepted with summary=true but go to the row listing's limit of 200
            // without it.
            if (summary)
            {
                if (guids != null && guids.Count > 1000)
                {
                    throw new ModelEditValidationException(
                        $"{guids.Count} GUIDs exceeds the limit of {1000} " +
                        "per call with summary=true; split the request into smaller batches.");
                }
                return ExecuteGetCutPartsSummary(guids);
            }

            // The row listing resolves GUIDs or IDs, or the current selection when guids is null,
            // and caps the result at 200.
            var validated = ModelEditValidation.NormalizeGuidsOrSelection(
                guids, 200);
            return ExecuteGetPartCuts(validated);
        });
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private PartCutsResultDto ExecuteGetPartCuts(List<string> guids)
    {
        return _modelService.Execute("obdedor_get_part_cuts", model =>
            PartCutReadOperations.Read(model, guids, _logger));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private CutPartsSummaryResultDto ExecuteGetCutPartsSummary(IReadOnlyList<string> guids)
    {
        return _modelService.Execute("obdedor_get_part_cuts(summary)", model =>
            PropertyExtOperations.GetCutPartsSummary(model, guids));
    }

    /// <summary>
    /// Shared by both tools. Every failure leaves this method as an McpException whose message
    /// starts with the operation name.
    /// </summary>
    private T Run<T>(string operation, System.Func<T> body)
    {
        try
        {
            // Reset before the body runs, so the warning attached afterwards reflects only this
            // call's work-plane changes.
            GlobalPlaneLog.Reset();
            return GlobalPlaneLog.AttachRestoreWarning(body());
        }
        catch (McpException)
        {
            // An McpException raised inside the body is rethrown as it is, so it is not wrapped
            // and prefixed a second time.
            throw;
        }
        catch (ModelEditValidationException ex)
        {
            // A validation refusal is the caller's input error, so it is logged as a warning and
            // its message is passed on unchanged apart from the prefix.
            _logger.LogWarning("{Operation} refused: {Message}", operation, ex.Message);
            throw new McpException($"{operation}: {ex.Message}", ex);
        }
        catch (System.Exception ex) when (IsAssemblyLoadFailure(ex))
        {
            _logger.LogError(ex, "{Operation} failed: Tekla assemblies could not be loaded (teklaBinPath).", operation);
            throw new McpException($"{operation} failed: {Describe(ex)}", ex);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "{Operation} failed.", operation);
            // Any other exception is logged with its stack and reported by message only.
            throw new McpException($"{operation} failed: {ex.Message}", ex);
        }
    }
}
