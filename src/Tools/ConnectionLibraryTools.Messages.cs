using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    public sealed partial class ConnectionLibraryTools
    {
        /// <summary>
        /// Shortens the repeated hints in an object's message and in its summary's status.
        /// </summary>
        private static void StripRepeatedHints(JsonObject obj)
        {
            if (obj == null) return;
            if (Prop(obj, "message") is JsonValue messageValue
                && messageValue.TryGetValue<string>(out string message))
                obj["message"] = StripHintSentences(message);
            if (Prop(obj, "summary") is JsonObject summaryObj
                && Prop(summaryObj, "status") is JsonValue statusValue
                && statusValue.TryGetValue<string>(out string status))
                summaryObj["status"] = StripHintSentences(status);
        }

        /// <summary>
        /// What this call's work is estimated at, and where the estimate comes
        /// from: the previous call's search when it was not measured in a dry run,
        /// and the dry run's own measurement of this call.
        /// </summary>
        private static (double Seconds, string Source) BuildSeconds(BulkPlan plan, double? dryRunSeconds)
        {
            LibraryToolRule rule = plan.Rule;
            double? previousSearch = null;
            ApplySearchCache.Entry search = plan.Search;
            // Only a search measured in a real call counts as the previous search; a search whose
            // seconds come from a dry run is left out here, because the dry run's own time reaches
            // BuildEstimate as dryRunSeconds.
            if (search != null && ApplySearchCache.Done(search).Item3 is double searched
                && !search.SecondsFromDryRun)
                previousSearch = searched;
            return ApplyTimeBox.BuildEstimate(
                ApplyTimeBox.BuildKey(rule.Tool, plan.Entry?.Name), rule.Tool,
                PlanStepCount(plan.Entry),
                previousSearch,
                dryRunSeconds);
        }

        /// <summary>
        /// The number of steps a plan links: the length of its steps array.
        /// An entry without a steps array counts as empty.
        /// </summary>
        private static int PlanStepCount(ConnectionLibraryEntry entry)
        {
            if (entry == null || !entry.Arguments.TryGetValue("steps", out JsonElement steps)
                || steps.ValueKind != JsonValueKind.Array)
                return 0;
            return steps.GetArrayLength();
        }

        /// <summary>
        /// Record one apply, dry run or not, with the search cache and time box:
        /// a real build's time per joint, the joints found already connected, the
        /// joints that succeeded and failed, and the time per joint of the run.
        /// </summary>
        private static void NoteSearchRun(BulkPlan plan,
            IReadOnlyList<BulkJointResultDto> rows, bool dryRun, ApplyTimeBox box)
        {
            int attempted = Attempted(rows);
            if (!dryRun && attempted > 0 && plan.Rule != null)
                ApplyTimeBox.NoteRealBuild(
                    ApplyTimeBox.BuildKey(plan.Rule.Tool, plan.Entry?.Name),
                    box.SecondsPerJoint(attempted));
            ApplySearchCache.Entry searchEntry = plan.Search;
            // Searches over given members (plan.Members set) and plans without a search entry
            // record nothing in the cache beyond the real build's time per joint.
            if (searchEntry == null || plan.Members != null) return;
            // Each joint that was already connected is remembered as checked.
            foreach (BulkJointResultDto row in rows.Where(r => r.Status == ConnectedStatus))
            {
                string key = RowKey(row);
                // A row without a key cannot be matched to a cached joint, so it is not recorded
                // as checked.
                if (key != null && key.Length > 0)
                    ApplySearchCache.NoteCheck(searchEntry, key,
                        new ApplySearchCache.JointCheck(null, true, row.Message, null));
            }
            // Built rows go in as succeeded; failed rows go in as failed except the
            // already-connected ones, which were recorded above as checked rather than as
            // failures.
            ApplySearchCache.NoteRun(searchEntry,
                rows.Where(r => r.Success).Select(RowKey).Where(k => k.Length > 0),
                rows.Where(r => !r.Success && r.Status != ConnectedStatus)
                    .Select(RowKey).Where(k => k.Length > 0),
                box.SecondsPerJoint(attempted), dryRun);
            // Runs after NoteRun so this run's outcome is stored first. A dry run or a call that
            // attempted nothing leaves the model unchanged and keeps the measured search.
            if (!dryRun && attempted > 0)
                // a real run changed the model, so its measured search is dropped
                ApplySearchCache.ForgetMeasured(searchEntry);
        }

        /// <summary>A row's joint as the search cache keys it (<see cref="ApplySearchCache.JointKey"/>); empty without a secondary.</summary>
        private static string RowKey(BulkJointResultDto row)
            => row.Secondary == null ? string.Empty : ApplySearchCache.JointKey(row.Primary.Id, row.Secondary.Id, row.End);

        /// <summary>
        /// The sentence on the joint list: reused from the previous call, not
        /// reused with the reason, or empty when there is nothing to say.
        /// </summary>
        private static string SearchNote(BulkPlan plan)
        {
            // Reuse is reported only when the age is known; a reused plan without an age falls
            // through to the miss sentence or to nothing.
            if (plan.SearchReused && plan.SearchAgeSeconds is double age)
                return " " + ReusedText(
                    age, plan.Search.SearchSeconds,
                    ModelChangeWatcher.Active && plan.Search.WatcherActiveAtSearch,
                    ApplySearchCache.Minutes());
            return plan.SearchMiss == null
                ? string.Empty
                : " The joint list of the previous call was not reused (" + plan.SearchMiss + "), so this call searched again.";
        }

        /// <summary>
        /// The sentence for a joint list reused from the previous call.
        /// </summary>
        internal static string ReusedText(double ageSeconds, double searchSeconds,
            bool watcherActive, int minutes)
        {
            return "The joint list from the previous call (searched "
                + (ageSeconds < 120
                    ? ageSeconds.ToString("0", CultureInfo.InvariantCulture) + " s"
                    : Math.Round(ageSeconds / 60).ToString("0", CultureInfo.InvariantCulture) + " min")
                + " ago) was reused: no new search"
                + (searchSeconds >= 1
                    ? string.Format(CultureInfo.InvariantCulture, " (it took {0:0} s)", searchSeconds)
                    : string.Empty)
                + ", and a joint connected since is not built twice"
                + " (each one is checked before it is built). It is kept while nothing is"
                + " committed in Tekla and no other tool changes the model, at most "
                + (watcherActive
                    ? minutes
                    : Math.Min(minutes, (int)ApplySearchCache.NoWatcherLifetime.TotalMinutes))
                    .ToString(CultureInfo.InvariantCulture)
                + " min (connections.applySearchCacheMinutes)."
                + (watcherActive ? string.Empty
                    : " The model change watcher is off (calls.watchModelChanges), so a change"
                      + " made by hand in Tekla since then is not seen in the reused list (it is"
                      + " kept at most " + ApplySearchCache.NoWatcherLifetime.TotalMinutes.ToString("0", CultureInfo.InvariantCulture) + " min).");
        }

        /// <summary>
        /// The read part of a pass's messages (checked against what already joins
        /// each joint). With known null the sentence names only the members'
        /// connections and gives no count.
        /// </summary>
        internal static string ReadingText(int? known, int waiting) =>
            " What already joins each joint ("
            + (known == null ? "the connections on its members" : "welds, bolt groups, plates")
            + ") is read before it is checked or built, and what was read is kept with"
            + " the joint list"
            + (known == null ? string.Empty
                : string.Format(CultureInfo.InvariantCulture, ": {0} joint(s) are known so far",
                    known.Value))
            + (waiting > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0} {1} wait to be read",
                    known == null ? ":" : ",", waiting)
                : string.Empty)
            + ". Call again with the same arguments: the next call goes on where this one"
            + " stopped (what joins the joints read so far is not read again, and no joint"
            + " is skipped as unchecked for good).";

        private static string BulkMessage(BulkPlan plan, int run, int built, int failed,
            bool dryRun, bool commit, bool? committed, string commitError, int notRun,
            ApplyTimeBox box, bool includeAlreadyConnected)
        {
            // One entry per skip reason with its count, such as "3 unchecked", in the order the
            // reasons first appear.
            List<string> counts = plan.Skipped
                .GroupBy(s => s.Reason).Select(g => $"{g.Count()} {g.Key}").ToList();
            // The word after the count says where the joints or objects came from: selected or
            // given members, joints found by a search, or joints given directly.
            string skipped = plan.Mode == "members"
                ? (plan.FromSelection ? "selected" : "given")
                : plan.Mode == "allJoints" ? "found" : "given";
            string message = (dryRun ? "DRY RUN: " : string.Empty)
                + $"'{plan.Entry.Name}' ({plan.Rule.Tool}) on {plan.JointsFound} {(plan.Members == null ? "joint(s)" : "object(s)")} {skipped}: "
                + $"{run} {plan.Unit} run, {built} {(dryRun ? "checked OK" : "built")}, {failed} failed or refused"
                + (counts.Count > 0 ? ", skipped " + string.Join(", ", counts) + " (see skippedJoints)" : string.Empty)
                + ".";
            if (plan.Members != null)
            {
                LibraryDetailPlacement daPlacement = plan.Entry.Component?.Detail;
                if (daPlacement != null)
                    message += " Each member gets it " + daPlacement.Describe() + ", as saved"
                        + (plan.Skipped.Any(s => s.Reason == ConnectedStatus)
                            ? "; members already carrying it there were skipped (includeAlreadyConnected builds anyway)."
                            : ".");
            }
            message += SearchNote(plan);
            // What is left in this pass counts both the plan's leftovers and the rows stopped
            // before they ran.
            int leftInPass = plan.Left + notRun;
            double? wavgPerJoint = box.SecondsPerJoint(run);
            bool searchMeasured = plan.Search != null && !plan.SearchReused;
            // The continuation text, the includeAlreadyConnected advice and the reading note are
            // added only when something is left to do.
            if (leftInPass > 0)
            {
                // Leftovers mean a time-out when rows were stopped or when the plan itself was cut
                // short by time.
                bool timedOut = notRun > 0 || plan.LeftByTime;
                // the box's sentence on what is left and how to go on
                message += " " + ApplyTimeBox.LeftText(run, leftInPass, plan.Unit, dryRun, timedOut,
                    box.BudgetSeconds, box.PlanningSeconds,
                    !dryRun ? wavgPerJoint : null, box.InPlanStep,
                    plan.Search != null ? 1 : (double?)null,
                    box.ElapsedSeconds,
                    plan.LeftByTime && notRun == 0,
                    notRun == 0 ? plan.SizedSecondsPerJoint : (double?)null,
                    box.SearchOnlySeconds,
                    plan.SearchReused);
                // With includeAlreadyConnected a repeat call cannot rely on the connected check to
                // skip this call's joints, so it continues safely only while the joint list is
                // kept.
                if (includeAlreadyConnected && !dryRun)
                    message += plan.Search != null
                        ? " includeAlreadyConnected=true builds on connected joints too: calling again with the same arguments continues while this joint list is kept"
                          + " (the joints this apply built are skipped; connections.applySearchCacheMinutes). If it is no longer kept by then, the call refuses rather"
                          + " than build them twice: then pass the joints that are left as joints=[{primary, secondary}] (obdedor_find_joints lists them in the same order)."
                        : " includeAlreadyConnected=true builds on connected joints too, and this joint list is not kept, so calling again would start at the first joint"
                          + " again: pass the joints that are left as joints=[{primary, secondary}] instead (obdedor_find_joints lists them in the same order).";
                // what already joins each joint is read and kept with the joint list
                if (plan.Search != null && plan.Members == null
                    && (plan.Waiting > 0 || plan.LeftByTime))
                    message += ReadingText(
                        plan.Rule.Tool == "obdedor_run_plan"
                            ? ApplySearchCache.ChecksKnown(plan.Search) : (int?)null,
                        plan.Waiting);
            }
            // The estimate is given only for a dry run that checked something and is not a plan
            // step.
            if (dryRun && run > 0 && !box.InPlanStep)
            {
                // what the apply would take, and what a repeat call that reuses
                // the joint list would take
                (double seconds, string basis) = BuildSeconds(plan, wavgPerJoint);
                message += " " + ApplyTimeBox.EstimateText(run + leftInPass, plan.Unit,
                    seconds, box.BudgetSeconds,
                    plan.Search == null ? box.PlanningSeconds : 1, basis,
                    plan.Search != null)
                    + (searchMeasured
                        ? ApplyTimeBox.ReuseText(run + leftInPass, seconds,
                            box.BudgetSeconds, box.SearchOnlySeconds, false)
                        : string.Empty);
            }
            int uncheckedCount = plan.Skipped.Count(s => s.Reason == "unchecked");
            // Unchecked joints get read again on the next call only through a kept joint list from
            // a search, not over given members, and not with obdedor_run_plan; everywhere else
            // they are skipped again.
            if (uncheckedCount > 0)
                message += plan.Search != null && plan.Members == null
                    && plan.Rule.Tool != "obdedor_run_plan"
                    ? $" {uncheckedCount} {plan.Unit} were skipped as unchecked (what already joins"
                      + " them could not be read in time): the calls that continue with the"
                      + " same arguments read them again before they build (the joint list is kept)."
                    : $" {uncheckedCount} {plan.Unit} were skipped as unchecked (what already joins"
                      + $" them could not be read in time), and calling again skips them again: pass them as joints=[{{primary, secondary}}]"
                      + $" (or fewer members), or raise connections.findComponentSeconds"
                      + (plan.Rule.Tool == "obdedor_run_plan" ? " / connections.applyLinkSeconds." : ".");
            // Gusset joints are counted apart so AmbiguousText counts only the other ruled joints,
            // and DecidedText reports the gussets on their own.
            int gussets = plan.ToRun.Count(j => j.MainBy == "a gusset: the I/H member is the main member, the hollow section the brace");
            // A pair with a Kind but no main member from the rule is one the rule could not
            // decide.
            List<AmbiguousJointDto> undecidedGussets = plan.Ambiguous
                .Where(a => a.Kind != null && a.RuleMainId == null).ToList();
            message += AmbiguousText(plan.Ambiguous.Count,
                    plan.ToRun.Count(j => j.MainBy != null) - gussets, plan.NotSplices,
                    undecidedGussets.Count,
                    undecidedGussets.Count(a => string.Equals(
                        a.A.Profile?.Trim(), a.B.Profile?.Trim(), StringComparison.OrdinalIgnoreCase)))
                + GussetJointShape.DecidedText(gussets)
                + GussetJointShape.NotGussetsText(plan.NotGussets)
                + GussetJointShape.InPlaneText(plan.InPlaneTaken);
            if (plan.Rule.Tool != "obdedor_build_gusset_connection" && plan.ToRun.Any(j => j.SpansTwoPrimaries))
                message += " Some secondaries get a connection at BOTH ends (spansTwoPrimaries): check that is wanted.";
            if (failed > 0)
                message += " A " + (plan.Members == null ? "joint" : "member")
                    + " that failed did not stop the others; its row says why.";
            // The closing sentence depends on dry run, on whether anything was built, and on
            // whether a commit was asked for and went through.
            if (dryRun)
                message += run > 0 ? " Show the user, then call again with dryRun=false and confirm=true." : string.Empty;
            else if (built == 0)
                message += " Nothing was built; nothing to commit.";
            else if (!commit)
                message += " NOT committed yet: the " + (plan.Members == null ? "joints" : "members' connections")
                    + " are built but pending in the model. Call obdedor_commit_changes to commit them as one undo step"
                    + " (or pass commit=true on the apply)."
                    + (leftInPass > 0 ? " With more left, pass commit=true on the next calls: each then commits its own batch." : string.Empty);
            else
                message += committed == true
                    ? (leftInPass > 0
                        ? " Committed as one undo step (what this call built, so stopping here loses nothing)."
                        : " Committed as one undo step.")
                    : " The commit failed: " + (commitError ?? "CommitChanges returned false") + ".";
            return message;
        }

        /// <summary>
        /// How the ambiguous joints were taken, as plain sentences for the bulk
        /// message. The arguments are counts: the ambiguous pairs, the ruled joints
        /// among the ones taken, and the pairs whose members do not meet end to end.
        /// Pure: nothing here touches Tekla.
        /// </summary>
        internal static string AmbiguousText(int ambiguous, int ruled, int notSplices)
        {
            // With no undecided pairs every ambiguous pair counts as one the rule could decide.
            return AmbiguousText(ambiguous, ruled, notSplices, 0, 0);
        }

        /// <summary>
        /// The message with the ambiguous pairs the rule cannot decide counted on
        /// their own: undecided, and of those the ones with the same profile on
        /// both members.
        /// </summary>
        internal static string AmbiguousText(int ambiguous, int ruled, int notSplices,
            int undecided, int sameProfile)
        {
            string message = ruled > 0
                ? $" {ruled} of the joints are pairs where each member has an end at the other: the rule took the column, else the deeper section (at a corner of two equal sections: the one that runs on past the other, else the longer), as the main member (mainBy)."
                : string.Empty;
            // the undecided pairs never count above the ambiguous ones
            undecided = Math.Max(0, Math.Min(undecided, ambiguous));
            // The ambiguous pairs the rule could decide but that were not applied, because
            // ambiguousMain=rule was not passed.
            int nested = ambiguous - undecided;
            if (nested > 0)
                message += $" {nested} ambiguous pair(s) were not applied: pass ambiguousMain=rule to take the column, else the deeper section (at a corner of two equal sections: the one that runs on past the other, else the longer), as the main member "
                    + "(ruleMainId; a pair the rule cannot tell stays ambiguous), or ask the user which member is the main one and pass them as joints.";
            if (undecided > 0)
            {
                // how many of the undecided pairs have the same profile on both members
                string openBays = sameProfile <= 0 ? string.Empty
                    : sameProfile >= undecided ? ", all of the same profile, such as two equal braces"
                    : $", {sameProfile} of them of the same profile, such as two equal braces";
                message += $" {undecided} ambiguous pair(s) the rule cannot decide were not applied (ambiguousMain=rule does not decide them): neither member is the only "
                    + "column and both sections have the same depth" + openBays + " (at a corner: neither, or both, run on past the other, and both are as long). Pass them as joints=[{primary, secondary}] with the main member as primary, or ask the user which member is the main one.";
            }
            if (notSplices > 0)
                message += $" {notSplices} other joint(s) and pair(s) among the members do not meet end to end, so they are no splices and were left alone.";
            return message;
        }

        private static BulkApplyResultDto BulkResult(BulkPlan plan, bool dryRun,
            IReadOnlyList<BulkJointResultDto> rows, bool? committed, string commitError, string message,
            ApplyTimeBox box = null, int notRun = 0, int rowsListed = int.MaxValue)
        {
            // built and failed come from all rows, not only from the rows listed.
            int built = rows.Count(r => r.Success);
            // the skipped, ambiguous and ignored lists are capped at half of
            // rowsListed, at MaxListedSkipped when it is not given, and at none
            // when it is zero
            int listCap = rowsListed == int.MaxValue ? MaxListedSkipped
                : rowsListed == 0 ? 0
                : Math.Max(1, rowsListed / 2);
            (IReadOnlyList<BulkJointResultDto> shown, string countsNote) =
                ListedRows(rows, rowsListed, plan.Unit);
            IReadOnlyList<BulkJointResultDto> shownRows = ShortenRepeatedMessages(shown);
            IReadOnlyList<BulkSkippedJointDto> skippedShown =
                CapByGroup(plan.Skipped, listCap, s => s.Reason);
            IReadOnlyList<AmbiguousJointDto> ambiguousShown =
                CapByGroup(plan.Ambiguous, listCap, a => a.Reason);
            IReadOnlyList<IgnoredObjectDto> ignoredShown =
                CapByGroup(plan.Ignored, listCap, i => i.Reason);
            IReadOnlyDictionary<string, int> truncatedLists = TruncatedLists(
                rows.Count, shownRows.Count,
                plan.Skipped.Count, skippedShown.Count,
                plan.Ambiguous.Count, ambiguousShown.Count,
                plan.Ignored.Count, ignoredShown.Count);
            // the two notes: the right count of what the lists carry, then the
            // advice for whatever the cap left out
            message += countsNote + OtherListsNote(truncatedLists,
                shownRows.Count < rows.Count,
                skippedShown.Count, ambiguousShown.Count, ignoredShown.Count);
            AppliedConnectionDto top = new AppliedConnectionDto(
                plan.Refusal == null && built == rows.Count && (rows.Count > 0 || plan.Skipped.Count > 0),
                plan.Entry?.Name, plan.Rule?.Tool, dryRun,
                plan.LibraryPath,
                null, null, plan.FromSelection,
                plan.Refusal == null ? null : plan.Saved, message,
                null, null, Origin(plan.Entry));
            return new BulkApplyResultDto(top.Success, plan.Mode, dryRun,
                plan.JointsFound, rows.Count, built, rows.Count - built,
                plan.Skipped.Count, committed, commitError,
                shownRows, skippedShown, skippedShown.Count < plan.Skipped.Count,
                ambiguousShown, ignoredShown, top, message,
                plan.Left + notRun > 0 ? plan.Left + notRun : (int?)null,
                plan.Refusal == null && box != null ? plan.RunCount - plan.Connected + plan.Left : (int?)null,
                plan.Refusal == null && box != null ? notRun > 0 || plan.LeftByTime : (bool?)null,
                plan.Refusal == null && box != null && !box.InPlanStep ? box.BudgetSeconds : (int?)null,
                box?.SecondsPerJoint(rows.Count) is double perJoint
                    ? Math.Round(perJoint, 2) : (double?)null,
                plan.Refusal == null && box != null
                    ? Math.Round(box.SearchOnlySeconds, 1) : (double?)null,
                plan.Refusal == null && plan.SearchReused ? true : (bool?)null,
                plan.Refusal == null && plan.SearchAgeSeconds is double age
                    ? Math.Round(age, 1) : (double?)null,
                plan.Measuring,
                shownRows.Count < rows.Count ? true : (bool?)null,
                plan.Refusal == null && box != null
                    ? Math.Round(box.PlanningOnlySeconds, 1) : (double?)null,
                truncatedLists)
            {
                FailureReasons = ApplyFailureReasons.Count(rows.Where(r => !r.Success)
                    .Select(r => (r.Index, r.Reason ?? r.Message)))
            };
        }
    }
}
