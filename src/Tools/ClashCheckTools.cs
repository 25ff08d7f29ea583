/*
 * Runs a read-only clash check over chosen objects, the current selection or the whole model, and
 * returns the clashing pairs. The public tool method validates every argument into one request
 * before anything touches the model. It then runs the check inside the model service, logs a
 * one-line summary and passes the finished result through a character budget. The budget step
 * shortens only the detailed clash list and the objects it mentions, so the totals computed by the
 * check reach the caller unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
#pragma warning disable CS1591

namespace TeklaMcpServer.Tools;

/// <summary>
/// Marks the class so the MCP server library finds its tool methods; the constructor's services are
/// supplied by dependency injection.
/// </summary>
[McpServerToolType]
public sealed class ClashCheckTools
{
    /// <summary>
    /// Gives access to the model only through Execute, which hands the callback a model object;
    /// every clash run goes through it.
    /// </summary>
    private readonly TeklaModelService _modelService;
    private readonly ILogger<ClashCheckTools> _logger;

    public ClashCheckTools(TeklaModelService modelService, ILogger<ClashCheckTools> logger)
    {
        _modelService = modelService;
        _logger = logger;
    }

    [ToolSearchTerms("clash check, find clashes, collisions between parts, do parts overlap, interference check, clash detection, parts intersecting, hard clash")]
    [McpServerTool(Name = "obdedor_run_clash_check", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Runs Tekla's own clash check and returns the clashes: on guids (compared only with each other; your selection is restored afterwards), on the current selection when guids is omitted, or wholeModel=true for every part, bolt group and rebar (up to 20,000). It BLOCKS every other tool until Tekla finishes or timeoutSeconds passes (default 40), then stops the check and returns what was found (status=timedOut). Commit new parts first: uncommitted objects may not be checked. countsByType and clashingObjectIds (up to 1,000) are always complete; clashes lists the maxClashes worst pairs with both objects' ids and the centre and box of the clashing volume (global mm). method=pairwise measures volumes pair by pair (slower, no clash types, no selection change, up to 2,000 objects). Clashes that look intended (a holes-only bolt group, anchor rods through a base plate) carry likelyExpected + reason and are listed only with includeExpected=true. Does not change the model. Details: tekla://knowledge/structure-tools.")]
    public ClashCheckResultDto RunClashCheck(
        [Description("Objects to check, as GUIDs or Tekla object ids. Omit to check the current selection; an empty list is refused. Up to 20,000 (method=pairwise: 2,000).")] IReadOnlyList<string>? guids = null,
        [Description("Check every part, bolt group and reinforcement (up to 20,000). Not with guids; method=tekla only.")] bool wholeModel = false,
        [Description("tekla (default): Tekla's clash check, with clash types. pairwise: volumes measured pair by pair.")] string method = "tekla",
        [Description("Minimum distance for MINDISTANCE clashes, mm, 0-50. method=tekla only. Live (2026-10-09) it produced no MINDISTANCE result for a 5 mm gap at 0.01, 10 or 50, so do not rely on it to find near misses. Omit all five options to use Tekla's own settings; when any is given, the others default to betweenParts=true, minDistance=0, reference-model flags false.")] double? minDistance = null,
        [Description("Check between native parts. method=tekla only.")] bool? betweenParts = null,
        [Description("Check between reference models. method=tekla only.")] bool? betweenReferenceModels = null,
        [Description("Check objects inside reference models. method=tekla only.")] bool? objectsInsideReferenceModels = null,
        [Description("Check between reference models and components. method=tekla only.")] bool? betweenReferenceModelsAndComponents = null,
        [Description("How long to wait for Tekla, 5-600 s. The whole call can take about timeoutSeconds + 16 s: keep that under your client's request timeout.")] int timeoutSeconds = 40,
        [Description("How many clashing pairs to list in detail, worst first, 1-500. The counts always cover everything.")] int maxClashes = 50,
        [Description("Add each listed clash's location (one Tekla call per clash).")] bool includeLocation = true,
        [Description("Also list the clashes that look intended (likelyExpected). Default false: they are only counted by reason (expectedByReason) with a short expectedSample.")] bool includeExpected = false,
        [Description("Cap on the answer's length, characters (2,000-400,000, default 20,000): whole clash entries are left out from the end, and the message says how many.")] int maxChars = 20_000,
        CancellationToken cancellationToken = default)
    {
        // The tool name passed here matches the McpServerTool Name, so the runner and the log
        // refer to the same tool.
        return OutputToolRunner.Run(_logger, "obdedor_run_clash_check", () =>
        {
            // Range checks, defaults and the rule that guids and wholeModel cannot be combined all
            // live in this validation; ExecuteRun only ever sees the normalized request.
            var request = ClashCheckValidation.Validate(guids, wholeModel, method, minDistance, betweenParts, betweenReferenceModels, objectsInsideReferenceModels, betweenReferenceModelsAndComponents, timeoutSeconds, maxClashes, includeLocation, includeExpected, maxChars);
            // Trimming runs after the model call, on the complete result, so countsByType and the
            // clashing id list are built before any clash entry is dropped.
            return FitToMaxChars(ExecuteRun(request, cancellationToken), request.MaxChars);
        });
    }

    /// <summary>
    /// Cuts the clash list from the end until the serialized result fits maxChars, but never below
    /// one clash, so a single oversized clash can still exceed the cap.
    /// </summary>
    internal static ClashCheckResultDto FitToMaxChars(ClashCheckResultDto result, int maxChars)
    {
        // Measured as the length of the JSON produced with the shared tool options, which is the
        // size the caller receives.
        var size = Size(result);
        if (size <= maxChars || result.Clashes.Count <= 1)
            return result;
        // Each pass takes a prefix of the original list and rebuilds from the original result, so
        // notes and message edits never pile up across passes.
        var clashes = result.Clashes;
        var keep = clashes.Count;
        var trimmed = result;
        while (size > maxChars && keep > 1)
        {
            // Size is roughly linear in the list length, so jump close to the cap.
            var perClash = Math.Max(1.0, (double)size / clashes.Count);
            // Example: 60 clashes at 30,000 characters with maxChars 20,000 gives 500 per clash,
            // an excess of 20 clashes, and keep = min(59, 40) = 40; the Min guarantees at least
            // one clash is dropped per pass, so the loop always ends.
            keep = Math.Max(1, Math.Min(keep - 1, keep - (int)Math.Ceiling((size - maxChars) / perClash)));
            var kept = clashes.Take(keep).ToList();
            // Ids from both sides of every kept clash; Objects is filtered to these so that no
            // object entry is left over from a dropped pair.
            var ids = new HashSet<int>(kept.SelectMany(c => new[] { c.Object1Id, c.Object2Id }));
            var dropped = clashes.Count - keep;
            var note = $"maxChars ({keep} of {clashes.Count} listed clashes kept)";
            // The with-copy replaces only the listed fields; counts, status and run timings come
            // through from the original result.
            trimmed = result with
            {
                Clashes = kept,
                Objects = result.Objects.Where(o => ids.Contains(o.Id)).ToList(),
                Truncated = true,
                TruncatedReason = result.TruncatedReason is null ? note : result.TruncatedReason + "; " + note,
                Message = ShownSentence.Replace(result.Message, keep == 1 ? "showing the worst" : $"showing the {keep} worst")
                          + $" To stay under maxChars {maxChars} the list was cut to the {(keep == 1 ? "worst clash" : keep.ToString(System.Globalization.CultureInfo.InvariantCulture) + " worst clashes")} ({dropped} left out); raise maxChars or lower maxClashes.",
            };
            // Re-measured after each cut, because the estimate per clash can be off and one pass
            // may not be enough.
            size = Size(trimmed);
        }
        return trimmed;
    }

    /// <summary>
    /// Serializes the whole result on every call, so each pass of the trimming loop costs one full
    /// serialization.
    /// </summary>
    private static int Size(ClashCheckResultDto result) => JsonSerializer.Serialize(result, ToolJson.Options).Length;
    /// <summary>
    /// The optional number group matches both "showing the worst" and "showing the 40 worst"; if
    /// the message contains neither phrase, Replace leaves it as is and only the appended sentence
    /// reports the cut.
    /// </summary>
    private static readonly Regex ShownSentence = new(@"showing the (\d+ )?worst", RegexOptions.Compiled);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ClashCheckResultDto ExecuteRun(ClashCheckRequest request, CancellationToken cancellationToken) =>
        _modelService.Execute("obdedor_run_clash_check", model =>
        {
            // The cancellation token and logger are passed into the run, which takes care of the
            // timeout and the stopping of the check.
            var result = ClashCheckOperations.Run(model, request, cancellationToken, _logger);
            // Logs three different counts: pairs received, pairs the checker reported, and pairs
            // listed before any maxChars trimming.
            _logger.LogInformation(
                "obdedor_run_clash_check ({Method}, {Scope}) -> {Status}: {Received} received, {Reported} reported, {Listed} listed in {Seconds} s.",
                result.Method, result.Scope, result.Status, result.ClashesReceived, result.ClashesReportedByTekla,
                result.Clashes.Count, result.Run.SecondsTotal);
            return result;
        });
}
