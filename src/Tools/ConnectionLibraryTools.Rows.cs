using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    public sealed partial class ConnectionLibraryTools
    {
        /// <summary>
        /// Cuts a list down to at most cap items while keeping every kind represented, and keeps
        /// the original order of what is left. Null kinds share one group with the empty kind.
        /// </summary>
        internal static IReadOnlyList<T> CapByGroup<T>(IReadOnlyList<T> list, int cap, Func<T, string?> kind)
        {
            if (list.Count <= cap)
                return list;
            if (cap <= 0)
                return [];
            // Groups are taken smallest first, so small kinds get their whole count and their
            // unused share passes on to the larger ones. Example: cap 10 with kinds of 2, 3 and 20
            // gives quotas 2, 3 and 5.
            var groups = list.GroupBy(x => kind(x) ?? string.Empty, StringComparer.Ordinal).Select(g => (kind: g.Key, count: g.Count())).OrderBy(g => g.count).ToList();
            var quota = new Dictionary<string, int>(StringComparer.Ordinal);
            var remaining = cap;
            for (var i = 0; i < groups.Count; i++)
            {
                // An even split of what remains among the groups not yet served, and never more
                // than the group holds. remaining / (groups.Count - i) rounds down, and the
                // leftover goes to the fill pass below.
                var q = Math.Min(groups[i].count, remaining / (groups.Count - i));
                quota[groups[i].kind] = q;
                remaining -= q;
            }
            // The scarce kinds first, then what was left over: every kind heard from, not just the commonest.
            var taken = new Dictionary<string, int>(StringComparer.Ordinal);
            var pick = new bool[list.Count];
            for (var i = 0; i < list.Count; i++)
            {
                var key = kind(list[i]) ?? string.Empty;
                taken.TryGetValue(key, out var n);
                // Every key was given a quota above, so this lookup always finds one. Within a
                // kind, the earliest items fill its quota.
                if (n < quota[key])
                {
                    taken[key] = n + 1;
                    pick[i] = true;
                }
            }
            // The integer division can leave a few slots unused. These are filled with the
            // earliest rows not yet picked, whatever their kind, so the result holds exactly cap
            // items.
            for (var i = 0; i < list.Count && remaining > 0; i++)
                if (!pick[i])
                {
                    pick[i] = true;
                    remaining--;
                }

            return list.Where((_, i) => pick[i]).ToList();
        }

        /// <summary>
        /// Which tallies lost rows to rows=N: a list is cut when the full run has more entries than the reply carries. Null when
        /// nothing is cut, so the reply stays as it is.
        /// </summary>
        internal static IReadOnlyDictionary<string, int>? TruncatedLists(int joints, int jointsListed, int skipped, int skippedListed, int ambiguous, int ambiguousListed,
            int ignored, int ignoredListed)
        {
            var cut = new Dictionary<string, int>(StringComparer.Ordinal);
            // An entry is added only when the list shown is shorter than the full count. The full
            // count is stored, not the listed one.
            if (jointsListed < joints)
                cut["joints"] = joints;
            if (skippedListed < skipped)
                cut["skippedJoints"] = skipped;
            if (ambiguousListed < ambiguous)
                cut["ambiguous"] = ambiguous;
            if (ignoredListed < ignored)
                cut["ignored"] = ignored;
            return cut.Count > 0 ? cut : null;
        }
        internal static string OtherListsNote(IReadOnlyDictionary<string, int>? cut, bool jointsCut, int skippedListed, int ambiguousListed, int ignoredListed)
        {
            if (cut == null)
                return string.Empty;
            var parts = new List<string>();
            // Joints are left out on purpose, because the caller reports a cut in the joint list
            // separately. When only joints were cut, the note is empty.
            if (cut.TryGetValue("skippedJoints", out var sk))
                parts.Add($"skippedJoints lists {skippedListed} of {sk} (examples of each reason)");
            if (cut.TryGetValue("ambiguous", out var am))
                parts.Add($"ambiguous {ambiguousListed} of {am}");
            if (cut.TryGetValue("ignored", out var ig))
                parts.Add($"ignored {ignoredListed} of {ig}");
            if (parts.Count == 0)
                return string.Empty;
            return " Also cut by rows: "
                + string.Join(", ", parts)
                + (jointsCut ? string.Empty : $" (rows=N lists up to {JointLimits.FindMaxLimit.ToString(System.Globalization.CultureInfo.InvariantCulture)} of each)")
                + "; the complete count of each cut list is in rowsTruncated.";
        }

        /// <summary>
        /// What a run reply lists of its rows (plus how many that is and, when it is not all of them, the note explaining it): every row
        /// while they fit the cap, otherwise the rows that failed first, with their reason, and after them the first rows that passed, so
        /// asking for more rows shows more of the run and never less.
        /// </summary>
        internal static (IReadOnlyList<BulkJointResultDto> shown, string note) ListedRows(IReadOnlyList<BulkJointResultDto> rows, int cap, string unit)
        {
            // Nothing is cut, so no note is added and the reply carries all rows.
            if (rows.Count <= cap)
                return (rows, string.Empty);
            var failed = rows.Where(r => !r.Success).ToList();
            // The failures first (at least five of them; those past the cap only with their reason), then as many passes as the cap
            // leaves room for.
            var failBudget = Math.Max(cap, 5);
            // Failures at index cap or later lose their Result, and their Message is replaced by
            // the Reason (the original message is used when Reason is null), so extra failures
            // stay brief.
            var failShown = failed.Take(failBudget).Select((r, i) => i < cap ? r : r with { Result = null, Message = r.Reason ?? r.Message }).ToList();
            // Passes fill only the room the failures leave. When failures fill cap or more, no
            // pass is listed. Because passes are taken from the start, a larger cap lists
            // everything a smaller one listed.
            var shown = failShown.Concat(rows.Where(r => r.Success).Take(Math.Max(0, cap - failed.Count))).ToList();
            // The wording of the note follows which case applies: no failures, failures cut, only
            // failures shown, or failures followed by passes.
            var coverage = failed.Count == 0
                ? "the first ones"
                : failShown.Count < failed.Count
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} of the {1} that failed or were refused, with their reason; failureReasons counts every failure by reason", failShown.Count, failed.Count)
                    : failShown.Count == shown.Count
                        ? "every one that failed or was refused, with its reason"
                        : "every one that failed or was refused first, with its reason, then the first that passed";
            return (shown, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                " The answer lists {0} of the {1} {2} run ({3}; jointRowsTruncated; rows=N lists up to {4}); the counts are complete.", shown.Count, rows.Count, unit, coverage,
                JointLimits.FindMaxLimit));
        }

        /// <summary>
        /// A passing row whose message repeats the message of an earlier passing row shortens it to a reference to that row. Failed
        /// rows and short messages (under 40 characters) keep their own wording.
        /// </summary>
        internal static IReadOnlyList<BulkJointResultDto> ShortenRepeatedMessages(IReadOnlyList<BulkJointResultDto> rows)
        {
            var seen = new Dictionary<string, BulkJointResultDto>(StringComparer.Ordinal);
            var shortened = new List<BulkJointResultDto>(rows.Count);
            foreach (var r in rows)
            {
                // Failed rows keep their own text, and so do messages under 40 characters, where a
                // reference would be no shorter.
                if (!r.Success || r.Message.Length < 40)
                    shortened.Add(r);
                else if (seen.TryGetValue(r.Message, out var first))
                    shortened.Add(r with { Message = SameAs(first) });
                else
                {
                    // Only the first passing row with a given message is recorded. Later copies
                    // point back to that row rather than to another copy.
                    seen[r.Message] = r;
                    shortened.Add(r);
                }
            }
            return shortened;
        }

        /// <summary>
        /// The secondary id is included when there is one, because the index alone may not tell
        /// apart rows that share a primary.
        /// </summary>
        private static string SameAs(BulkJointResultDto first) => string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "Same as the row with index {0}{1}.", first.Index, first.Secondary != null ? $" (secondary {first.Secondary.Id})" : string.Empty);

        internal static void CheckRows(int rows)
        {
            // 0 is allowed and lists failures only. The upper bound is the same FindMaxLimit that
            // the notes quote.
            if (rows < 0 || rows > JointLimits.FindMaxLimit)
                throw new ArgumentException(
                    $"rows must be between 0 and {JointLimits.FindMaxLimit} (rows listed per list of the answer, 0 for the failures only; the counts stay complete).");
        }

        /// <summary>
        /// What run_joint_connection says while it still has the joints to go through, carrying where it has got to and what the cache
        /// said about the earlier calls, so it never reads as a hang and never as the answer.
        /// </summary>
        private static string MeasuringMessage(BulkPlan plan, JointMeasuringDto measuring, bool dryRun, ApplyTimeBox box)
        {
            // How long this call measures before it answers with what it has: the time box's budget, capped by FindMeasureSeconds.
            var step = new JointMeasureCache.MeasureStep(measuring.Measured, measuring.Total, measuring.MeasuredThisCall, measuring.SecondsThisCall, measuring.Complete, 0d);
            // The wait is whichever is shorter: FindMeasureSeconds, or the time box's search
            // budget.
            var wait = Math.Min((double)JointLimits.FindMeasureSeconds, SearchSeconds(box.BudgetSeconds, 1d));
            // A guid back-fill that is still running is reported as such rather than as measuring joints.
            var done = measuring.GuidsTotal is { } total && measuring.GuidsResolved is { } resolved && measuring.GuidsThisCall is { } thisCall
                ? JointMeasureCache.CollectingText(resolved, total, thisCall, measuring.SecondsThisCall, wait, forApply: true, dryRun,
                    ModelChangeWatcher.Active, ApplySearchCache.Minutes())
                : JointMeasureCache.MeasuringText(step, wait, measuring.JointsSoFar, forApply: true, dryRun, ModelChangeWatcher.Active, ApplySearchCache.Minutes());
            var prefix = plan.SearchMiss != null ? $" (The joint list of an earlier call was not reused: {plan.SearchMiss}.)" : string.Empty;
            return (dryRun ? "DRY RUN: " : string.Empty) + $"'{plan.Entry.Name}' ({plan.Rule.Tool}) on every joint among the {(plan.FromSelection ? "selected" : "given")} members: {done}{prefix}";
        }

        /// <summary>The overrides written with this pair, so the reply can list what changed without matching names against the profiles.</summary>
        private static List<AttributeOverrideDto>? OwnOverrides(FoundJointDto joint, IReadOnlyList<(string Primary, string Secondary)> pairs,
            IReadOnlyList<List<AttributeOverrideDto>> pairOverrides)
        {
            // A guid matches regardless of case. A numeric id must match its invariant-culture
            // text exactly.
            static bool Same(string given, JointMemberRefDto member) =>
                string.Equals(given, member.Guid, StringComparison.OrdinalIgnoreCase)
                || string.Equals(given, member.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
            // Pairs are matched by index against their overrides, with the loop bounded by the
            // shorter of the two lists. A pair with no overrides is skipped, so a later matching
            // pair that has overrides can still be found.
            for (var i = 0; i < pairs.Count && i < pairOverrides.Count; i++)
                if (pairOverrides[i].Count > 0 && Same(pairs[i].Primary, joint.Primary) && Same(pairs[i].Secondary, joint.Secondary))
                    return pairOverrides[i];
            return null;
        }

        private static List<(string Primary, string Secondary)> NormalizePairs(IReadOnlyList<JointPairDto?> joints)
        {
            if (joints.Count == 0)
                throw new ArgumentException("joints is empty. Give at least one {primary, secondary}, or use allJoints=true.");
            // The whole request is refused before any pair is checked, so a request that is too
            // large writes nothing.
            if (joints.Count > JointFinderOperations.MaxPairs)
                throw new ArgumentException($"{joints.Count} joints given; the limit is {JointFinderOperations.MaxPairs} per call. Nothing was done: split them into batches.");
            var result = new List<(string, string)>(joints.Count);
            for (var i = 0; i < joints.Count; i++)
            {
                var joint = joints[i] ?? throw new ArgumentException($"joints[{i}] is null.");
                ModelEditValidation.RejectUnknownKeys(joint.UnknownKeys, $"joints[{i}]", "primary, secondary, attributes");
                var primary = ModelEditValidation.NormalizeGuids([ModelEditValidation.RequireIdentifier(joint.Primary, $"joints[{i}].primary")])[0];
                var secondary = ModelEditValidation.NormalizeGuids([ModelEditValidation.RequireIdentifier(joint.Secondary, $"joints[{i}].secondary")])[0];
                // The identifiers are compared after normalization and without case, so the same
                // guid written in different case still counts as the same member.
                if (string.Equals(primary, secondary, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException($"joints[{i}]: primary and secondary are the same member.");
                result.Add((primary, secondary));
            }
            return result;
        }

        private static void RequireConfirm(bool dryRun, bool confirm)
        {
            // Writes need explicit confirmation. A dry run goes ahead without it.
            if (!dryRun && !confirm)
                throw new ArgumentException(ApplyConfirmRefusal);
        }

        private static LibraryMember Member(JointMemberRefDto m) => new(m.Guid, m.Id, m.Profile);

        private static AppliedMemberDto Applied(JointMemberRefDto m) => new(m.Guid, m.Id, m.Profile);

        /// <summary>
        /// Runs the inner tool under this request, with the picture taken before and after it and the post-write check on its result.
        /// </summary>
        private static async Task<CallToolResult> Invoke(RequestContext<CallToolRequestParams> context, McpServerTool target,
            Dictionary<string, JsonElement> arguments, CancellationToken cancellationToken)
        {
            // The before picture is taken before the inner tool runs, so the after picture and the
            // post-write check have something to compare against.
            await PictureBeforeBuild(context, target, arguments, cancellationToken).ConfigureAwait(false);
            // The call is forwarded under the same server and JSON-RPC request, with only the tool
            // name and arguments replaced.
            var forwarded = new RequestContext<CallToolRequestParams>(context.Server, context.JsonRpcRequest,
                new CallToolRequestParams { Name = target.ProtocolTool.Name, Arguments = arguments });
            // The result comes back as returned, errors included.
            var result = await target.InvokeAsync(forwarded, cancellationToken).ConfigureAwait(false);
            // The check runs on every result, errors included, because the result is passed on
            // unchanged.
            PostWriteCheck.AfterInner(context.Services, target.ProtocolTool.Name, arguments, result, JointLabel(arguments));
            PictureAfterBuild(context, arguments, result);
            return result;
        }

        /// <summary>The joint's names for the two parts, taken from the arguments the tool was called with.</summary>
        private static string JointLabel(Dictionary<string, JsonElement> arguments)
        {
            // Each tool names its two members differently. The first string argument found in this
            // order is used.
            var primary = Arg("primary") ?? Arg("column") ?? Arg("first");
            var secondary = Arg("secondary") ?? Arg("brace") ?? Arg("beams") ?? Arg("second");
            // Falls back to "joint" when there is no primary. A secondary on its own is never
            // shown.
            return primary == null ? "joint"
                : secondary == null ? $"joint at {primary}"
                : $"joint {primary}/{secondary}";
            string? Arg(string name) =>
                arguments.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        /// <summary>The message of the first <see cref="McpException"/> in the exception's chain, or null when there is none.</summary>
        private static string? Explained(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
                if (e is McpException protocolError)
                    return protocolError.Message;
            return null;
        }

        /// <summary>The result's own JSON object: the first text block that parses as one, the structured content otherwise.</summary>
        private static JsonObject? FirstObject(CallToolResult result)
        {
            foreach (var block in result.Content)
                if (block is TextContentBlock text && TryObject(text.Text) is { } obj)
                    return obj;
            // Structured content is used only when no text block parses as an object.
            return result.StructuredContent is { ValueKind: JsonValueKind.Object } s ? TryObject(s.GetRawText()) : null;
        }

        /// <summary>The reply's own text: the first non-blank <see cref="TextContentBlock"/>.</summary>
        private static string? TextOf(CallToolResult result) =>
            result.Content.OfType<TextContentBlock>().Select(t => t.Text).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));

        private static JsonNode? Prop(JsonObject? obj, string name) => obj is null ? null : obj.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

        /// <summary>
        /// What the result says about success: its own `success` first, otherwise `summary.failed` being 0 while `summary.succeeded`
        /// is not 0; null when it says neither.
        /// </summary>
        private static bool? InnerSuccess(JsonObject? obj)
        {
            // An explicit success flag takes precedence over the summary counts.
            if (Prop(obj, "success") is JsonValue sv && sv.TryGetValue<bool>(out var text))
                return text;
            if (Prop(obj, "summary") is JsonObject summary && Prop(summary, "failed") is JsonValue failed && failed.TryGetValue<int>(out var n))
                return n == 0 && !(Prop(summary, "succeeded") is JsonValue ok && ok.TryGetValue<int>(out var s) && s == 0);
            return null;
        }

        private static string? InnerMessage(JsonObject? obj)
        {
            if (Prop(obj, "message") is JsonValue val && val.TryGetValue<string>(out var msg) && !string.IsNullOrWhiteSpace(msg))
                return msg;
            // When there is no top-level message, the first result's message is used, then the
            // summary status.
            if (Prop(obj, "results") is JsonArray results && results.Count > 0 && results[0] is JsonObject first
                && Prop(first, "message") is JsonValue fv && fv.TryGetValue<string>(out var fm))
                return fm;
            return Prop(obj, "summary") is JsonObject summary && Prop(summary, "status") is JsonValue sv && sv.TryGetValue<string>(out var status) ? status : null;
        }

        /// <summary>Whether the reply carries any warnings or problems.</summary>
        internal static bool HasNotes(JsonObject? obj)
        {
            if (obj is null)
                return false;
            return Prop(obj, "warnings") is JsonArray w && w.Count > 0 || Prop(obj, "problems") is JsonArray p && p.Count > 0;
        }

        /// <summary>Keeps only the keys listed in ReducedResultKeys, compared without case.</summary>
        private static JsonObject? Reduce(JsonObject? obj)
        {
            if (obj is null)
                return null;
            var kept = new JsonObject();
            // Values are deep-cloned, because a JsonNode can belong to only one parent.
            foreach (var p in obj)
                if (ReducedResultKeys.Contains(p.Key, System.StringComparer.OrdinalIgnoreCase))
                    kept[p.Key] = p.Value?.DeepClone();
            return kept;
        }

        private static AppliedConnectionDto Info(ApplyPlan plan, bool dryRun, bool success, string? message) => new(
            Success: success,
            Name: plan.Entry?.Name,
            Tool: plan.Rule?.Tool,
            DryRun: dryRun,
            LibraryPath: plan.LibraryPath,
            Primary: plan.Joint is { } j ? new AppliedMemberDto(j.Primary.Guid, j.Primary.Id, j.Primary.Profile) : null,
            Secondaries: plan.Joint?.Secondaries.Select(m => new AppliedMemberDto(m.Guid, m.Id, m.Profile)).ToList(),
            FromSelection: plan.Joint?.FromSelection ?? false,
            SavedConnections: plan.Refusal is null ? null : plan.Saved,
            Message: message,
            AttributeOverrides: plan.Overrides?.Overrides,
            null,
            Origin(plan.Entry));

        private static CallToolResult Structured<T>(T info, bool isError)
        {
            // The same serialized element is used as both the text content and the structured
            // content, so the two always agree.
            var element = JsonSerializer.SerializeToElement(info, ResultJson);
            return new CallToolResult
            {
                Content = [new TextContentBlock { Text = element.GetRawText() }],
                StructuredContent = element,
                IsError = isError,
            };
        }
    }
}
