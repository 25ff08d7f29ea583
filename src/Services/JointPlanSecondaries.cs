using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using static TeklaMcpServer.Services.JointPlans;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What a saved joint draws for a primary's MORE THAN ONE secondary: every secondary is a stored
    /// member (profile, end, frame in the primary's joint frame). Each is fitted against the host's
    /// arrangement BY WHERE IT MEETS THE PRIMARY (within 5 mm of its work line, its end within 100 mm
    /// of the saved joint's), so the same saved joint applied to another primary draws on every
    /// secondary there is. A secondary fits when there is exactly one candidate among those at the
    /// joint; two that fit a saved secondary are a refusal naming both.
    /// </summary>
    internal static class JointPlanSecondaries
    {
        public const int MaxSecondaries = 6;

        public const double LineTolerance = 5.0;

        public const double EndReach = 100.0;

        public const string BothRefusal =
            "side=both builds the saved joint and its mirror image on the same two members; a joint saved with several " +
            "secondaries is built with side=same or side=mirror (its mirror image has its own members).";

        public const double SearchReach = 200.0;

        public const string AmbiguousMark = "two members fit";

        /// <summary>The end of a member a saved joint drew that is the one NEAR TO THE PICKED WORK POINT, with
        /// the outward unit run and the drawn top direction in the member's own frame (`into` and `up` of
        /// the shared frame patterns): nearest end rather than whichever section end the library wrote; a
        /// member whose ends lie equally far from the work point keeps its `start`.</summary>
        internal static (string End, Vec3 EndPoint, Vec3 Into, Vec3 Up) EndAt(JointFrameInput input, Vec3 workPoint)
        {
            var start = V(input.StartFace);
            var into = V(input.Along).Normalized();
            var up = V(input.Up).Normalized();
            var end = start + into * input.Length;
            // Ties go to start (<=), so a member whose ends are equally far from the work point
            // always reports "start". At the end, the outward run is reversed so that into still
            // points away from the work point.
            return (start - workPoint).Length <= (end - workPoint).Length
                ? ("start", start, into, up)
                : ("end", end, -into, up);
        }

        /// <summary>The drawn near end, whichever drawn end it is: the reference's `drawnEnd` and the
        /// offered member's `drawnStart` are the same drawn physical face in the shared joint frame at
        /// either entry sign.</summary>
        internal static Vec3? DrawnEndAt(JointFrameInput input, Vec3 workPoint)
        {
            var start = input.DrawnStart;
            var end = input.DrawnEnd;
            // A missing, short or non-finite drawn end gives null rather than an exception, so
            // callers fall back to the section end instead of failing.
            if (start == null || start.Length != 3 || end == null || end.Length != 3
                || System.Linq.Enumerable.Concat(start, end).Any(d => double.IsNaN(d) || double.IsInfinity(d)))
                return null;
            var a = new Vec3(start[0], start[1], start[2]);
            var b = new Vec3(end[0], end[1], end[2]);
            // The same nearest-end rule as EndAt, with ties again going to the start.
            return (a - workPoint).Length <= (b - workPoint).Length ? a : b;
        }

        /// <summary>Where the offered member ends along the primary's axis minus where the reference's did —
        /// the drawn-face comparison when both have one (the section end, whichever point it is, is not the
        /// drawn plane), the drawn end rule's section-overhang shift otherwise.</summary>
        private static double EndAlong(PlanSecondaryInfo reference, JointVariant variant, JointFrame target,
            JointFrameInput input, Vec3 into, Vec3 face, Vec3 endPoint)
        {
            var drawnReference = reference.DrawnEnd;
            // The drawn faces are compared only when the saved reference and the offered member
            // both have one. Otherwise the section end is compared, which can differ from the
            // drawn plane by the section's overhang.
            if (drawnReference?.Count == 3 && DrawnEndAt(input, target.WorkPoint) is { } drawn)
                return (target.ToJoint(drawn - target.WorkPoint) - variant.Map(L(drawnReference))).Dot(into);
            return (target.ToJoint(face - target.WorkPoint) - endPoint).Dot(into);
        }

        public static PlanSecondaryInfo Describe(JointFrame frame, PlanExtra extra)
        {
            var input = extra.Input
                ?? throw new System.ArgumentException("the " + extra.Profile + " (" + extra.NumericId.ToString(CultureInfo.InvariantCulture) + ") was not measured.");
            var (end, endPoint, into, up) = EndAt(input, frame.WorkPoint);
            var along = frame.ToJoint(endPoint - frame.WorkPoint);
            var drawn = DrawnEndAt(input, frame.WorkPoint);
            // A member with no usable drawn end is stored with DrawnEnd null; CheckInfo accepts
            // that, and EndAlong then uses the section end.
            var drawnAlong = drawn is { } face ? frame.ToJoint(face - frame.WorkPoint) : (Vec3?)null;
            return new PlanSecondaryInfo
            {
                Profile = extra.Profile, End = end,
                Into = List6(frame.ToJoint(into)),
                Up = List6(frame.ToJoint(up)),
                EndPoint = new List<double> { R3(along.X), R3(along.Y), R3(along.Z) },
                DrawnEnd = drawnAlong is { } d ? new List<double> { R3(d.X), R3(d.Y), R3(d.Z) } : null,
                Symmetry = input.SecondarySymmetry,
                ReferenceId = extra.NumericId,
            };
        }

        /// <summary>Problems with the plan's secondary list: plan-level ones come before the entries'
        /// fields.</summary>
        public static List<string> CheckInfo(LibraryPlanInfo info)
        {
            var problems = new List<string>();
            var others = info.OtherSecondaries;
            if (others == null) return problems;
            // The +1 counts the first secondary, which is not in this list; with MaxSecondaries 6
            // the list may hold at most 5.
            if (others.Count + 1 > MaxSecondaries)
                problems.Add("plan.otherSecondaries has " + others.Count.ToString(CultureInfo.InvariantCulture) + " members; a saved joint has at most " + MaxSecondaries.ToString(CultureInfo.InvariantCulture) + " secondaries.");
            for (var i = 0; i < others.Count; i++)
            {
                var path = "plan.otherSecondaries[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                var member = others[i];
                // A null entry skips its field checks, so only one problem is reported for it.
                if (member == null) { problems.Add(path + " is null."); continue; }
                if (member.End != "start" && member.End != "end")
                    problems.Add(path + ".end is '" + member.End + "', not start or end.");
                foreach (var (field, list) in new[] { ("into", member.Into), ("up", member.Up), ("endPoint", member.EndPoint) })
                    if (list == null || list.Count != 3 || list.Any(d => double.IsNaN(d) || double.IsInfinity(d)))
                        problems.Add(path + "." + field + " must be three numbers (the joint frame: into, up, side).");
                var drawnEnd = member.DrawnEnd;
                if (drawnEnd != null && (drawnEnd.Count != 3 || drawnEnd.Any(d => double.IsNaN(d) || double.IsInfinity(d))))
                    problems.Add(path + ".drawnEnd must be three numbers (the joint frame: into, up, side) or absent.");
            }
            return problems;
        }

        public static List<string> ExtraProblems(LibraryPlanInfo info, JointFrame target, JointVariant variant,
            int index, PlanExtra candidate, bool ignoreProfiles)
        {
            var problems = new List<string>();
            var others = info.OtherSecondaries ?? new List<PlanSecondaryInfo>();
            if (index < 0 || index >= others.Count)
            {
                problems.Add("the saved joint has no such secondary");
                return problems;
            }
            var reference = others[index];
            // Profiles are compared only when the reference has one; a reference with no profile
            // accepts any profile.
            if (!ignoreProfiles && reference.Profile is { } profile && !ConnectionLibrary.SameProfile(profile, candidate.Profile))
            {
                problems.Add("it is " + candidate.Profile + ", not " + profile);
                return problems;
            }
            // A member that was not measured has no geometry to compare, so it passes on profile
            // alone.
            if (candidate.Input == null) return problems;
            var mapped = Mapped(reference, variant);
            var input = candidate.Input;
            var (end, face, into, up) = EndAt(input, target.WorkPoint);
            var axis = target.ToJoint(into).Normalized();
            // The vectors are unit length, so a difference of 0.035 is a chord of about 2 degrees
            // (2·sin(θ/2) = 0.035 gives θ ≈ 2.0°). The same bound is passed to UpFits below for
            // the turn about the axis.
            if ((axis - mapped.Into).Length > 0.035)
            {
                problems.Add("it meets at another angle (" + Angle(axis, mapped.Into).ToString("0.#", CultureInfo.InvariantCulture) + " degrees off the reference's axis)");
                return problems;
            }
            // This is the offered member's near end, relative to the reference's mapped end, in
            // the joint frame.
            var line = target.ToJoint(face - target.WorkPoint) - mapped.EndPoint;
            // Perpendicular distance between this member's work line and the reference's (both parallel),
            // measured from its face.
            var offLine = (line - mapped.Into * line.Dot(mapped.Into)).Length;
            // This is measured along the mapped axis, so a positive value means the member stops
            // further out from the joint than the reference did; the message and BindNotes use
            // that sign for "further from" versus "nearer to".
            var alongOnPrimary = EndAlong(reference, variant, target, input, mapped.Into, face, mapped.EndPoint);
            if (offLine > LineTolerance)
                problems.Add("its axis lies " + offLine.ToString("0.#", CultureInfo.InvariantCulture) + " mm off the reference's (the check allows " + LineTolerance.ToString("0", CultureInfo.InvariantCulture) + ")");
            if (System.Math.Abs(alongOnPrimary) > EndReach)
                problems.Add("it ends " + System.Math.Abs(alongOnPrimary).ToString("0", CultureInfo.InvariantCulture) + " mm " + (alongOnPrimary > 0 ? "further from" : "nearer to") + " the joint than the reference's" + (reference.DrawnEnd is { Count: 3 } && input.DrawnStart != null ? " as drawn" : string.Empty) + " (the check allows " + EndReach.ToString("0", CultureInfo.InvariantCulture) + ")");
            // The offered member's own symmetry wins, and the saved one is used only when the
            // member carries none.
            var symmetry = input.SecondarySymmetry ?? reference.Symmetry;
            if (!JointPlanVariants.UpFits(symmetry, target.ToJoint(up).Normalized(), mapped.Up, mapped.Into, 0.035))
                problems.Add("it is turned another way about its axis than in the reference (" + JointPlanVariants.SectionWords(symmetry) + " does not allow that turn)");
            return problems;
        }

        public static List<string> AssignedProblems(LibraryPlanInfo info, JointFrame target, JointVariant variant,
            IReadOnlyList<PlanExtra> others)
        {
            var problems = new List<string>();
            for (var i = 0; others != null && i < others.Count; i++)
                problems.AddRange(ExtraProblems(info, target, variant, i, others[i], true).Select(p => Name(info, i) + ": " + p));
            return problems;
        }

        /// <summary>The members fitted to the hand-made joint's other secondaries, with the accepted
        /// variant, or why there is none.</summary>
        public static ExtrasFit Fit(LibraryPlanInfo info, JointFrame target, string side,
            IReadOnlyList<PlanExtra> candidates, bool ignoreProfiles)
        {
            side = NormalizeSide(side);
            var others = info.OtherSecondaries ?? new List<PlanSecondaryInfo>();
            // With no other secondaries nothing is matched; if no variant is chosen, a variant
            // with index 0 is used, mirrored only for side=mirror.
            if (others.Count == 0)
                return new ExtrasFit(
                    ChooseVariant(info, target.WithRule(info.WorkPointRule), side) ?? new JointVariant(0, side == "mirror"),
                    new PlanExtra[0], null, false);
            // Checked after the empty case, so a single-secondary joint still accepts side=both.
            if (side == "both") return new ExtrasFit(null, null, BothRefusal, false);
            // Geometry problems are taken before the work-point rule is applied to target, and
            // they are reported only when no variant passes.
            var geometry = GeometryProblems(info, target, side);
            target = target.WithRule(info.WorkPointRule);
            string miss = null;
            bool accepted = false;
            using (var variants = Candidates(info, target, side).GetEnumerator())
                while (variants.MoveNext())
                {
                    var variant = variants.Current;
                    // A variant with problems is skipped without counting as accepted; the reason
                    // for a miss comes only from variants that passed.
                    if (VariantProblems(info, target, variant).Count > 0)
                        continue;
                    accepted = true;
                    var fits = new List<List<int>>();
                    for (var i = 0; i < others.Count; i++)
                    {
                        // The index is copied so the lambda captures this iteration's value rather
                        // than the loop variable.
                        var reference = i;
                        fits.Add(System.Linq.Enumerable.Range(0, candidates.Count)
                            .Where(c => ExtraProblems(info, target, variant, reference, candidates[c], ignoreProfiles).Count == 0)
                            .ToList());
                    }
                    // Each member of the hand-made joint fills one saved secondary; more than one way
                    // to fill them is reported as not clear rather than guessed.
                    var solutions = new List<int[]>();
                    Assign(fits, 0, new int[others.Count], new HashSet<int>(), solutions);
                    if (solutions.Count == 1)
                        return new ExtrasFit(variant, solutions[0].Select(c => candidates[c]).ToList(), null, false);
                    if (solutions.Count > 1)
                    {
                        // With two solutions there is at least one saved secondary whose chosen
                        // candidate differs between them; the first such index is the one named in
                        // the refusal.
                        var contested = System.Linq.Enumerable.Range(0, others.Count).First(c => solutions.Select(s => s[c]).Distinct().Count() > 1);
                        // Take(2) matches the message, which names exactly two members even if
                        // more could fit.
                        var named = solutions.Select(s => s[contested]).Distinct().Take(2).Select(c => Named(candidates[c])).ToList();
                        return new ExtrasFit(variant, null, AmbiguousMark + " " + Name(info, contested) + " of the saved joint: " + named[0] + " and " + named[1] + ", so which one is part of the joint is not clear; give the joint's members explicitly (primary and secondaries)", true);
                    }
                    // Only the first variant's miss is kept; later variants that also miss do not
                    // replace its explanation.
                    miss ??= Miss(info, target, variant, candidates, fits, ignoreProfiles);
                }
            // If no variant was accepted, the geometry problems explain the failure; otherwise it
            // is the member-fitting miss.
            return !accepted
                ? new ExtrasFit(null, null, string.Join("; ", geometry), false)
                : new ExtrasFit(null, null, miss, false);
        }

        private static void Assign(List<List<int>> fits, int k, int[] current, HashSet<int> used, List<int[]> solutions)
        {
            // Stops once a second assignment is found: Fit only needs to tell one solution from
            // more than one, so a search with many candidates never lists every permutation.
            if (solutions.Count > 1) return;
            if (k == fits.Count)
            {
                // The array is cloned because current is overwritten by later branches; storing it
                // directly would leave every solution showing the last state.
                solutions.Add((int[])current.Clone());
                return;
            }
            foreach (var c in fits[k])
            {
                // The used set makes each candidate fill at most one saved secondary; a candidate
                // already placed higher in the recursion is skipped, and it is removed again on
                // the way back so sibling branches can use it.
                if (used.Add(c))
                {
                    current[k] = c;
                    Assign(fits, k + 1, current, used, solutions);
                    used.Remove(c);
                }
            }
        }

        private static string Miss(LibraryPlanInfo info, JointFrame target, JointVariant variant,
            IReadOnlyList<PlanExtra> candidates, List<List<int>> fits, bool ignoreProfiles)
        {
            var others = info.OtherSecondaries;
            // FirstOrDefault yields 0 when no list is empty, so the next line checks that index's
            // list again. A non-empty list there means every saved secondary had some fit and only
            // the one-each rule failed.
            var starved = System.Linq.Enumerable.Range(0, others.Count).FirstOrDefault(i => fits[i].Count == 0);
            if (fits[starved].Count > 0)
                return "the members do not fill the saved joint's " + (others.Count + 1).ToString(CultureInfo.InvariantCulture) + " secondaries one each (one member fits more than one of them)";
            var mapped = Mapped(others[starved], variant);
            var at = "no member here lies as " + Name(info, starved) + " of the saved joint did (its end " + mapped.EndPoint.Length.ToString("0", CultureInfo.InvariantCulture) + " mm from the work point)";
            // The nearest measured member is ranked by end-point distance alone; its problems are
            // listed, or it counts as taken when it fits but was assigned elsewhere.
            var nearest = candidates.Where(c => c.Input != null)
                .Select(c =>
                {
                    var end = EndAt(c.Input!, target.WorkPoint).EndPoint;
                    return (Candidate: c, Distance: (target.ToJoint(end - target.WorkPoint) - mapped.EndPoint).Length);
                }).OrderBy(x => x.Distance).FirstOrDefault();
            if (nearest.Candidate != null)
            {
                var why = ExtraProblems(info, target, variant, starved, nearest.Candidate, ignoreProfiles);
                at += "; nearest: " + Named(nearest.Candidate) + ", " + (why.Count > 0 ? string.Join(", ", why) : "taken by another saved secondary");
            }
            else if (candidates.Count == 0)
                at += "; no other member meets the primary there";
            return at;
        }

        /// <summary>The material's end point (global) for each of the joint's extras, across the
        /// settled variants. Deduplicated.</summary>
        public static List<Vec3> PredictedEnds(LibraryPlanInfo info, JointFrame target, string side)
        {
            var predicted = new List<Vec3>();
            var others = info.OtherSecondaries;
            // side=both is refused by Fit for several secondaries, so it predicts nothing here
            // either.
            if (others == null || others.Count == 0 || NormalizeSide(side) == "both") return predicted;
            target = target.WithRule(info.WorkPointRule);
            foreach (var v in Candidates(info, target, side).Where(v => VariantProblems(info, target, v).Count == 0))
                foreach (var o in others)
                {
                    // The drawn end is where the member IS; otherwise the mapped axis end.
                    var end = o.DrawnEnd is { Count: 3 } d ? v.Map(L(d)) : Mapped(o, v).EndPoint;
                    // This turns joint-frame coordinates (into, up, side) back into global
                    // coordinates from the work point.
                    var global = target.WorkPoint + target.Into * end.X + target.Up * end.Y + target.JointSide * end.Z;
                    // Ends within 1 mm of one already kept are treated as the same point, so
                    // variants that agree yield each end once.
                    if (predicted.All(p => (p - global).Length > 1.0)) predicted.Add(global);
                }
            return predicted;
        }

        /// <summary>Everything the extras leave open: one line naming the members bound to the other
        /// secondaries, and one note for each secondary that ends more than 2 mm off its reference
        /// while the steps trim nothing.</summary>
        public static List<string> BindNotes(LibraryPlanInfo info, JointFrame target, JointVariant variant,
            IReadOnlyList<PlanExtra> others, JsonArray steps)
        {
            // Members are numbered from 1 in SecondaryRef because 0 is the first secondary; Name
            // shows the same index as index+2 for people.
            var notes = new List<string> { "The other secondaries: " + string.Join(", ", others.Select((o, i) => Named(o) + " as " + SecondaryRef(i + 1))) + "." };
            var references = info.OtherSecondaries ?? new List<PlanSecondaryInfo>();
            for (var i = 0; i < others.Count && i < references.Count; i++)
            {
                var input = others[i].Input;
                if (input == null) continue;
                var mapped = Mapped(references[i], variant);
                var (_, face, _, _) = EndAt(input, target.WorkPoint);
                var along = EndAlong(references[i], variant, target, input, mapped.Into, face, mapped.EndPoint);
                // Above 2 mm a gap or overlap is noted, but only when no fitting or cut plane step
                // names this member's placeholder.
                if (System.Math.Abs(along) > 2.0 && !HasMemberCut(steps, SecondaryRef(i + 1)))
                    notes.Add("The " + Named(others[i]) + " ends " + System.Math.Abs(along).ToString("0.#", CultureInfo.InvariantCulture) + " mm " + (along > 0 ? "further from" : "nearer to") + " the joint than the reference's did, and the saved joint has no fitting to trim it: check that it meets the plates.");
            }
            return notes;
        }

        private static bool HasMemberCut(JsonArray steps, string placeholder)
            => steps.OfType<JsonObject>().Where(s => ToolOf(s) is "obdedor_add_fitting" or "obdedor_add_cut_plane")
                .Select(s => s["args"] as JsonObject ?? s["arguments"] as JsonObject)
                .Any(args => (args?["guids"] as JsonArray ?? new JsonArray()).Select(Text)
                    .Concat((args?["fittings"] as JsonArray ?? new JsonArray())
                        .OfType<JsonObject>().SelectMany(f => (f["guids"] as JsonArray ?? new JsonArray()).Select(Text)))
                    .Any(t => t == placeholder));

        // === the placeholder resolution ===

        /// <summary>True when the entry's saved joint has other secondaries, its first secondary is not
        /// of the given profile and one of the others is.</summary>
        public static bool IsOtherOnly(ConnectionLibraryEntry entry, string secondaryProfile, bool ignoreProfiles)
        {
            // When profiles are ignored, no member is singled out by profile.
            if (ignoreProfiles) return false;
            var others = entry.Plan?.OtherSecondaries;
            return others is { Count: > 0 } && entry.SecondaryProfile is { } first
                && !ConnectionLibrary.SameProfile(first, secondaryProfile)
                && others.Any(o => ConnectionLibrary.SameProfile(o.Profile, secondaryProfile));
        }

        /// <summary>"'X' is built from its Y secondary; this Z is one of its other secondaries and ..."</summary>
        public static string OtherSecondaryText(string name, string? firstProfile, string profile)
            => "'" + name + "' is built from its " + (firstProfile ?? "first") + " secondary; this " + profile + " is one of its other secondaries" +
               " and no " + (firstProfile ?? "first secondary") + " joint at this primary took it in this call (built already, skipped, not checked yet, or not at one).";

        /// <summary>The count refusal: the joint's secondaries in order, and the three ways to say them.</summary>
        public static string CountRefusal(string name, string? firstProfile, LibraryPlanInfo info, int given)
            => "'" + name + "' is a hand-made joint of " + ((info.OtherSecondaries?.Count ?? 0) + 1).ToString(CultureInfo.InvariantCulture) + " secondaries (" +
               string.Join(", ", new[] { firstProfile ?? "any" }.Concat((info.OtherSecondaries ?? new List<PlanSecondaryInfo>()).Select(o => o.Profile ?? "any"))) +
               ") into one primary; " + given.ToString(CultureInfo.InvariantCulture) + " given. Give primary and all " + ((info.OtherSecondaries?.Count ?? 0) + 1).ToString(CultureInfo.InvariantCulture) +
               " secondaries (any order: the fit tells which is which), or select them; for many joints use joints=[{primary, secondary}, ...] listing every member of each joint, or allJoints=true.";

        /// <summary>The hint for an entry that joins more than one secondary: per joint it is
        /// obdedor_apply_connection(name:..., primary, secondaries:[all N]) or joints=[{primary, secondary}] / allJoints.</summary>
        public static string ApplyHint(string name, int secondaries)
            => "It joins " + secondaries.ToString(CultureInfo.InvariantCulture) + " secondaries: apply it to one joint with obdedor_apply_connection(name: '" + name + "', primary, secondaries: [all " + secondaries.ToString(CultureInfo.InvariantCulture) +
               "]), or to many with joints=[{primary, secondary}, ...] listing every member of each joint, or allJoints=true: each joint is found from its first secondary, the others by where they meet it (two that fit one saved secondary are skipped, never guessed).";

        public static string Named(PlanExtra member) => "the " + member.Profile + " (" + member.NumericId.ToString(CultureInfo.InvariantCulture) + ")";

        public static string Name(LibraryPlanInfo info, int index)
            => "secondary " + (index + 2).ToString(CultureInfo.InvariantCulture) + " (" + ((info.OtherSecondaries is { } o && index < o.Count ? o[index].Profile : null) is { } p ? p + ", " : string.Empty) + SecondaryRef(index + 1) + ")";

        private static (Vec3 Into, Vec3 Up, Vec3 EndPoint) Mapped(PlanSecondaryInfo reference, JointVariant variant)
            => (variant.Map(L(reference.Into)).Normalized(), variant.Map(L(reference.Up)).Normalized(), variant.Map(L(reference.EndPoint)));

        private static double Angle(Vec3 a, Vec3 b)
            => System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, a.Normalized().Dot(b.Normalized())))) * 180.0 / System.Math.PI;

        private static Vec3 L(List<double>? list)
            => list == null || list.Count != 3 ? new Vec3(0, 0, 0) : new Vec3(list[0], list[1], list[2]);

        private static Vec3 V(double[]? a)
        {
            // Unlike L, this throws, so an unmeasured or malformed member frame stops Describe and
            // EndAt.
            if (a == null || a.Length != 3 || !a.All(d => !double.IsNaN(d) && !double.IsInfinity(d)))
                throw new System.ArgumentException("a member's frame must have three finite numbers per point and direction.");
            return new Vec3(a[0], a[1], a[2]);
        }
    }
}
