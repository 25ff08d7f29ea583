using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

using M = Tekla.Structures.Model;

namespace TeklaMcpServer.Tools;

/// <summary>
/// The connection library: save a connection once, then apply it again later by
/// its name.
/// </summary>
public sealed partial class ConnectionLibraryTools
{
    /// <summary>One member-selection search for an apply call. A matching search
    /// of an earlier call is reused without measuring again while the model has
    /// not changed; otherwise the joints are searched and the result is stored
    /// under the call's search key.</summary>
    private static JointSearch SearchOrReuse(M.Model model, ConnectionLibraryEntry entry, bool allJoints,
        List<string> members, List<(string primary, string secondary)> pairs, bool ignoreProfiles,
        bool includeAlreadyConnected, double tolerance, string side,
        IReadOnlyList<AttributeOverrideDto> overrides,
        IReadOnlyList<List<AttributeOverrideDto>> pairOverrides,
        ApplyTimeBox box, bool dryRun, string? ambiguousMain)
    {
        return GlobalPlane.Run<JointSearch>(model, delegate
        {
            bool? changes = ParallelCalls.CurrentCallChangesModel;
            bool spliceEntry = ConnectionLibrary.RuleFor(entry).Tool == "obdedor_build_splice_connection";
            bool gussetEntry = ConnectionLibrary.RuleFor(entry).Tool == "obdedor_build_gusset_connection";
            // The stamp is taken before any measuring, and the stored entry carries that stamp
            // rather than one taken after the search.
            ApplySearchCache.Stamp stamp = ApplySearchCache.Take();
            List<M.ModelObject>? selection = null;
            string? key = null, blocked = null;
            // Caching needs a known changes flag and a model key. Inside a plan step the search is
            // never cached, and the search below always runs.
            if (ApplySearchCache.Enabled
                && !box.InPlanStep
                && changes.HasValue
                && ModelKey.Of(model) is { } modelKey)
            {
                // Only a selection-based search reads the selection here. Its object ids go into
                // the key, so a different selection gives a different key, and the same list is
                // passed to Find as preloaded.
                if (allJoints && members is null)
                {
                    // The selection is in the key.
                    selection = JointFinderOperations.ReadSelection();
                }
                key = ApplySearchCache.KeyOf(modelKey, entry.Name,
                    SearchKeyParts(entry, allJoints, members, selection?.Select(o => o.Identifier.ID), pairs,
                        ignoreProfiles, tolerance, side, overrides, pairOverrides, ambiguousMain));
                // TryGet reports blocked and the built count even when it returns no entry, and
                // the refusal below relies on that count.
                ApplySearchCache.Entry? reused = ApplySearchCache.TryGet(key, changes.GetValueOrDefault(), out blocked, out int built);
                // This refusal happens even when a search is reused. A dry run builds nothing, so
                // it never needs to refuse.
                if (includeAlreadyConnected && !dryRun && built > 0)
                {
                    // allowExisting left these joints built above, and with
                    // includeAlreadyConnected=true this search would analyze
                    // them again and build the secondaries onto them: refuse,
                    // so the caller passes the joints that are left.
                    return new(null, null, false, blocked,
                        IncludeConnectedStaleRefusal(blocked ?? "the joint list was searched again after those joints were built: a dry run or another call in between", built), null);
                }

                // Only a FoundJoints payload is reused. A stored entry of any other kind leads to
                // a fresh search.
                if (reused is { Payload: FoundJoints hit })
                {
                    return new(hit, reused, true, null, null, null);
                }
            }

            // The clock starts after the cache lookup, so the seconds stored count the search
            // alone.
            DateTime started = ApplyTimeBox.Clock();
            FoundJoints found;
            if (allJoints)
            {
                // An apply plan step gets the measuring floor as its budget; a
                // top-level call gets what is left of its own budget.
                bool components = ConnectionLibrary.RuleFor(entry).Tool != "obdedor_run_plan";
                // Outside a plan step, a budget of 60 with 10 seconds of planning leaves 45
                // seconds. When that is less than 5, it is raised to 5.
                JointFinderOperations.FindBudget budget = box.InPlanStep
                    ? JointFinderOperations.FindBudget.ForApply(
                        Math.Max(JointLimits.FindMeasureSeconds, JointLimits.FindComponentSeconds), components)
                    : JointFinderOperations.FindBudget.ForApply(
                        SearchSeconds(box.BudgetSeconds, box.PlanningSeconds), components);
                int searchBase = components ? 50 : 40;
                FindJointsResultDto scan;
                // The scan reports progress in the range 0 to searchBase. The steps that follow
                // start from there.
                using (ToolProgress.Within(0, searchBase))
                {
                    // A null in a using statement is allowed, so each decision scope applies only
                    // to its own entry kind.
                    using (spliceEntry ? DecisionScope.Use(DecisionScope.ForCall("ambiguousMain", "ambiguous")) : null)
                    using (gussetEntry ? DecisionScope.Use(DecisionScope.ForCall("ambiguousMain", GussetScopeRule(ambiguousMain))) : null)
                    {
                        // The time box is set only outside a plan step, where the plan has a
                        // budget of its own.
                        scan = JointFinderOperations.Find(model, members,
                            tolerance: tolerance, preloaded: selection, budget: budget, budgeted: !box.InPlanStep);
                    }
                }
                box.ProgressBase = searchBase;

                JointMeasuringDto? part = scan.Measuring;
                // A kept, incomplete measurement is handed back so the next call can continue it.
                // An incomplete one that was not kept is caught as truncated below.
                if (part is not null && !part.Complete && part.Kept)
                {
                    return new(null, null, false, blocked, null, part);
                }

                if (scan.Truncated)
                {
                    // A best effort scan would build the joints it found and silently
                    // skip the rest, with no way to tell which joints are missing or
                    // how many there are in total. Binding search: nothing is built.
                    return new(null, null, false, blocked,
                        "Not every member could be examined (" + scan.TruncatedReason + "), so joints may be missing and the total is not known. Nothing was done: " +
                        (box.InPlanStep
                            ? "inside a plan step the measurements are not kept, so call obdedor_apply_connection (or obdedor_find_joints) on the same members outside the plan first, or pass guids for one part of the model at a time."
                            : $"pass guids for one part of the model at a time (e.g. one floor or one grid area: {scan.MembersExamined} members were measured in time), " +
                              "or set connections.applySearchCacheMinutes above 0 so the measurements are kept and the next call continues them."),
                        null);
                }

                // For other entries, every scanned joint counts as found and nothing is counted as
                // kept out.
                found = spliceEntry ? SpliceJoints(entry, scan, ignoreProfiles)
                    : gussetEntry ? GussetJoints(scan, GussetJointShape.TakesIhBrace(entry))
                    : new FoundJoints(scan.Joints, System.Array.Empty<BulkSkippedJointDto>(), scan.Ambiguous, scan.Ignored,
                        scan.Joints.Count, 0, 0, 0);
            }
            else
            {
                // Named joints are analyzed pair by pair.
                var preanalyzed = new List<FoundJointDto>();
                var skipped = new List<BulkSkippedJointDto>();
                // The pairs are analyzed in the order given, and the joints keep that order.
                foreach (PairOutcome outcome in JointFinderOperations.AnalyzePairs(model, pairs, tolerance))
                {
                    if (outcome.Joint is null)
                    {
                        // A pair with no joint is skipped, never dropped, and "Not a joint." is
                        // used when no problem is given.
                        skipped.Add(new BulkSkippedJointDto(Applied(outcome.Primary), Applied(outcome.Secondary), null,
                            "notAJoint", outcome.Problem ?? "Not a joint."));
                    }
                    else if (!gussetEntry || ConnectionLibraryTools.GussetNotAJoint(entry.Name, outcome.Joint, GussetJointShape.TakesIhBrace(entry)) is not { } gNotGusset)
                    {
                        preanalyzed.Add(outcome.Joint);
                    }
                    else
                    {
                        skipped.Add(gNotGusset);
                    }
                }

                found = new FoundJoints(preanalyzed, skipped, System.Array.Empty<AmbiguousJointDto>(),
                    System.Array.Empty<IgnoredObjectDto>(), pairs.Count, 0, 0, 0);
            }

            // The result is stored only when a key was made, together with how long the search
            // took.
            ApplySearchCache.Entry? stored = key is null ? null : ApplySearchCache.Store(key, stamp, changes.GetValueOrDefault(), found,
                (ApplyTimeBox.Clock() - started).TotalSeconds);
            return new(found, stored, false, blocked, null, null);
        });
    }

    /// <summary>
    /// The seconds a search keeps of <paramref name="budgetSeconds"/> once 5 seconds
    /// have been held back for the reply and <paramref name="planningSeconds"/> have
    /// been spent; never less than five.
    /// </summary>
    internal static double SearchSeconds(int budgetSeconds, double planningSeconds) =>
        Math.Max(5d, budgetSeconds - 5d - planningSeconds);

    /// <summary>
    /// Why an apply that asked to build on already-connected joints refuses to
    /// analyze again: <c>includeAlreadyConnected=true</c> would analyze the joints
    /// earlier calls built and build the secondaries onto them.
    /// <paramref name="why"/> tells why the list is not kept.
    /// </summary>
    internal static string IncludeConnectedStaleRefusal(string why, int built) =>
        "The joint list of the earlier calls of this apply is no longer kept (" + why + "), and with includeAlreadyConnected=true a new search cannot tell " +
        $"the {built} joint(s) those calls built from the others, so it would build on them again. Nothing was done: pass the joints that are left as " +
        "joints=[{primary, secondary}] (obdedor_find_joints lists them in the same order), or call without includeAlreadyConnected (the joints that already carry the connection are then skipped).";

    /// <summary>
    /// The parts of an apply call's search key: the entry's tool, when it was saved
    /// and its arguments, the member selection, the pairs and their overrides, the
    /// profiles switch, the tolerance, the side, the overrides, the ambiguous-main
    /// choice and the run's primary end.
    /// </summary>
    internal static IEnumerable<string> SearchKeyParts(ConnectionLibraryEntry entry, bool allJoints,
        IEnumerable<string>? members, IEnumerable<int>? selectedIds, IEnumerable<(string primary, string secondary)>? pairs,
        bool ignoreProfiles, double tolerance, string side, IEnumerable<AttributeOverrideDto>? overrides,
        IEnumerable<IEnumerable<AttributeOverrideDto>>? pairOverrides) =>
        SearchKeyParts(entry, allJoints, members, selectedIds, pairs, ignoreProfiles, tolerance, side,
            overrides, pairOverrides, null);

    /// <summary>
    /// The overrides' part of the search key: each name (lowercased), type and value in the order given; null without overrides.
    /// </summary>
    private static string? OverridesPart(IEnumerable<AttributeOverrideDto>? overrides) =>
        overrides is null ? null : string.Join(";", overrides.Select(o => (o.Name ?? string.Empty).ToLowerInvariant() + ":" + o.Type + "=" + o.Value));

    /// <summary>
    /// The order of the parts is part of the key. The null parts keep each later part at the same
    /// position, so two calls differ only where their arguments differ.
    /// </summary>
    internal static IEnumerable<string> SearchKeyParts(ConnectionLibraryEntry entry, bool allJoints,
        IEnumerable<string>? members, IEnumerable<int>? selectedIds, IEnumerable<(string primary, string secondary)>? pairs,
        bool ignoreProfiles, double tolerance, string side, IEnumerable<AttributeOverrideDto>? overrides,
        IEnumerable<IEnumerable<AttributeOverrideDto>>? pairOverrides, string? ambiguousMain)
    {
        yield return entry.Tool;
        // SavedUtc ticks are in the key, so saving an entry again under the same name never reuses
        // a search made for the earlier save.
        yield return entry.SavedUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The arguments are sorted by ordinal key order, so the order they were saved in does not
        // change the key.
        yield return string.Join(",", entry.Arguments.OrderBy(a => a.Key, System.StringComparer.Ordinal)
            .Select(a => a.Key + "=" + a.Value.GetRawText()));
        yield return allJoints ? "allJoints" : "joints";
        yield return allJoints ? ApplySearchCache.MembersPart(members, selectedIds)
            : null;
        // Pair names are lowercased, but their order is kept: the same pairs given in another
        // order make a different key.
        yield return pairs is null ? null : string.Join(",", pairs.Select(p => (p.primary + ">" + p.secondary).ToLowerInvariant()));
        yield return pairOverrides is null ? null : string.Join("|", pairOverrides.Select(OverridesPart));
        yield return ignoreProfiles ? "ignoreProfiles" : "checkProfiles";
        // The "R" format round-trips the double, so tolerances that differ in any digit make
        // different keys.
        yield return tolerance.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        yield return side;
        yield return OverridesPart(overrides);
        // This part is added only when a choice is given, so a call without one makes the same key
        // as the shorter overload.
        if (ambiguousMain is not null)
        {
            yield return "ambiguousMain=" + ambiguousMain;
        }
        // AtPrimaryEnd is read from the run options rather than from the arguments, but it still
        // makes different searches for different runs.
        string? opt = ApplyRunOptions.AtPrimaryEnd;
        if (opt != null) { yield return "atPrimaryEnd=" + opt; }
    }

    /// <summary>true when an apply may skip the joints that already carry the connection.</summary>
    internal static bool SkipsBuiltBefore(bool planEntry, bool componentEntry, bool includeAlreadyConnected, bool allowExisting) =>
        !planEntry && !componentEntry && !includeAlreadyConnected && !allowExisting;

    /// <summary>
    /// The key a run's approval is recorded under: the search key, marked when the
    /// run uses allowExisting; null when there is no search key.
    /// </summary>
    internal static string? ApprovalKey(string? searchKey, bool allowExisting) =>
        searchKey is null ? null : allowExisting ? searchKey + "|allowExisting" : searchKey;

    /// <summary>
    /// The largest angle in degrees at which two members still count as a splice:
    /// 1 for an entry with flange or web plates, otherwise the entry's positive
    /// maxAngle capped at 60, otherwise 60.
    /// </summary>
    internal static double SpliceAngleLimit(ConnectionLibraryEntry entry)
    {
        // Argument names are matched without regard to case.
        static bool Has(ConnectionLibraryEntry e, string key) => e.Arguments.Keys.Any(k => string.Equals(k, key, System.StringComparison.OrdinalIgnoreCase));
        if (Has(entry, "flangePlates") || Has(entry, "webPlates")) return 1;
        var value = entry.Arguments.FirstOrDefault(a => string.Equals(a.Key, "maxAngle", StringComparison.OrdinalIgnoreCase)).Value;
        // A maxAngle of 90 gives 60. A value of 0, a negative value or a non-number falls back to
        // 60.
        return value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetDouble(out double a) && a > 0
            ? Math.Min(a, 60) : 60;
    }

    /// <summary>
    /// A candidate is a splice when both ends are known, the pair is neither one
    /// column nor a column-top joint, and the angle between the members is within
    /// the limit.
    /// </summary>
    internal static bool IsSpliceCandidate(AmbiguousJointDto pair, double maxAngle) =>
        pair.EndOfA is not null && pair.EndOfB is not null &&
        pair.OneColumn != true && pair.Kind != "column-top" &&
        pair.AngleDegrees is double a && a <= maxAngle + 0.05;

    // ---- building ----

    /// <summary>
    /// The splice joints of a scan: every end pair that is a splice candidate
    /// becomes an axial end-to-end joint; the others are counted as kept out.
    /// </summary>
    private static FoundJoints SpliceJoints(ConnectionLibraryEntry entry, FindJointsResultDto scan, bool ignoreProfiles)
    {
        var built = new List<FoundJointDto>();
        // Kept starts at the plain joint count, because those joints are never splices. Each end
        // pair that is not a candidate adds one.
        int kept = scan.Joints.Count;
        double maxAngle = SpliceAngleLimit(entry);
        // End pairs are used when the scan gives them; otherwise the ambiguous pairs are used.
        IEnumerable<AmbiguousJointDto> ties = scan.EndPairs ?? scan.Ambiguous;
        foreach (AmbiguousJointDto pair in ties)
        {
            if (!IsSpliceCandidate(pair, maxAngle))
            {
                kept++;
                continue;
            }

            // The first member is the primary unless only it fails the entry's
            // profiles; with ignoreProfiles it always is.
            (JointMemberRefDto primary, JointMemberRefDto secondary, string? secondaryEnd) = !ignoreProfiles && ProfileProblems(entry, pair.A.Profile, pair.A.Id, [(pair.B.Profile, pair.B.Id)]).Count > 0 &&
                ProfileProblems(entry, pair.B.Profile, pair.B.Id, [(pair.A.Profile, pair.A.Id)]).Count == 0
                ? (pair.B, pair.A, pair.EndOfA)
                : (pair.A, pair.B, pair.EndOfB);
            built.Add(new FoundJointDto(primary, secondary, secondaryEnd, "axial", "end", 0,
                pair.AngleDegrees ?? 0, false, null, null, null,
                $"{secondary.Profile} ({secondary.Id}) end to end with {primary.Profile} ({primary.Id})"));
        }

        // Sorting by primary, then secondary, then end gives the same order on every call for the
        // same joints.
        built = built.OrderBy(j => j.Primary.Id).ThenBy(j => j.Secondary.Id).ThenBy(j => j.End, System.StringComparer.Ordinal).ToList();
        return new FoundJoints(built, System.Array.Empty<BulkSkippedJointDto>(), System.Array.Empty<AmbiguousJointDto>(), scan.Ignored, built.Count, kept, 0, 0);
    }

    /// <summary>
    /// The decision rule a gusset's search runs under: "ambiguous" when the call
    /// asks which candidate is the main member, otherwise "gussetBrace".
    /// </summary>
    internal static string GussetScopeRule(string? ambiguousMain) =>
        ambiguousMain == "ambiguous" ? "ambiguous" : "gussetBrace";

    /// <summary>The gusset joints of a scan, for a hollow-section brace.</summary>
    private static FoundJoints GussetJoints(FindJointsResultDto scan) => GussetJoints(scan, false);

    /// <summary>
    /// The gusset joints of a scan: each joint with its in-plane primary taken
    /// over where that fits, kept when it is a gusset joint for the brace kind
    /// <paramref name="ih"/>; the ambiguous pairs that are gusset pairs stay
    /// ambiguous.
    /// </summary>
    private static FoundJoints GussetJoints(FindJointsResultDto scan, bool ih)
    {
        // This counts the joints whose primary was swapped for the in-plane member.
        int otherCandidate = 0;
        var built = new List<FoundJointDto>();
        foreach (FoundJointDto found in scan.Joints)
        {
            FoundJointDto placed = GussetPrimaryInPlane(found, ih);
            if (GussetJointShape.ProblemFor(placed, ih) == null)
            {
                otherCandidate += placed != found ? 1 : 0;
                built.Add(placed);
            }
        }

        built = built.OrderBy(j => j.Primary.Id).ThenBy(j => j.Secondary.Id).ThenBy(j => j.End, System.StringComparer.Ordinal).ToList();
        var skipped = scan.Ambiguous.Where(a => GussetJointShape.IsPairFor(a.A, a.B, ih)).ToList();
        // With 10 joints, 7 built, 4 ambiguous pairs and 3 gusset pairs, kept is 3 + 1 = 4.
        int kept = scan.Joints.Count - built.Count + scan.Ambiguous.Count - skipped.Count;
        return new FoundJoints(built, System.Array.Empty<BulkSkippedJointDto>(), skipped, scan.Ignored, built.Count, 0, kept, otherCandidate);
    }

    /// <summary>
    /// The joint with its in-plane member as the primary, when it has one that
    /// differs from the primary and still makes a gusset joint; the former primary
    /// joins the other candidate primaries. Every other joint is returned as it is.
    /// </summary>
    internal static FoundJointDto GussetPrimaryInPlane(FoundJointDto joint) => GussetPrimaryInPlane(joint, false);

    internal static FoundJointDto GussetPrimaryInPlane(FoundJointDto joint, bool ih)
    {
        JointMemberRefDto? inPlane = joint.InPlanePrimary;
        // The joint is returned unchanged when there is no in-plane member, when that member is
        // already the primary, or when making it the primary would not form a gusset.
        if (inPlane is null || inPlane.Id == joint.Primary.Id
            || GussetJointShape.ProblemFor(joint with { Primary = inPlane }, ih) is not null)
        {
            return joint;
        }

        // The in-plane id leaves the candidate list and the former primary joins it, sorted so the
        // list is the same on every call.
        var owned = (joint.OtherCandidatePrimaries ?? System.Array.Empty<int>()).Where(id => id != inPlane.Id).Append(joint.Primary.Id).OrderBy(id => id).ToList();
        return joint with
        {
            Primary = inPlane,
            OtherCandidatePrimaries = owned,
            Name = string.Equals(inPlane.Profile, joint.Primary.Profile, StringComparison.OrdinalIgnoreCase) ? joint.Name : null,
            InPlanePrimary = null
        };
    }

    /// <summary>Why a measured joint is not a gusset for this member at its joint end, and a skip entry; null when it is.</summary>
    internal static BulkSkippedJointDto? GussetNotAJoint(string entryName, FoundJointDto joint) => GussetNotAJoint(entryName, joint, false);

    internal static BulkSkippedJointDto? GussetNotAJoint(string entryName, FoundJointDto joint, bool ih)
    {
        // A null problem means the joint is a gusset, and no skip entry is made.
        string? problem = GussetJointShape.ProblemFor(joint, ih);
        if (problem is null)
        {
            return null;
        }

        return new BulkSkippedJointDto(Applied(joint.Primary), Applied(joint.Secondary), joint.End, "notGusset",
            $"'{entryName}' is a gusset for {(ih ? "an I/H" : "a hollow-section")} brace END at an I/H member: {problem}.");
    }

    /// <summary>
    /// The refusal for an entry saved with one member that was applied in a way
    /// that needs a joint; <paramref name="why"/> tells what was asked.
    /// </summary>
    internal static string MembersModeRefusal(string name, string what, string why) =>
        $"'{name}' is a {what} entry with ONE member, and {why}. Give it to many members with allJoints=true and guids (the members, e.g. the columns) or with them selected; each gets it at the saved end. Or apply it to one member with primary.";
}
