using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// Compares a model's joints with the joints of a learned reference model and
    /// returns consistency findings: joints without any connection, joints done
    /// differently than the reference's usual method, joints of the reference's
    /// connection groups that are missing the group's stay, and joints whose plate
    /// for a compared role differs from every plate the reference used there.
    /// A finding always names the reference model.
    /// </summary>
    public static class JointCheck
    {
        /// <summary>
        /// What the method of a joint is: its recipe's component, else "by hand" with
        /// its main plate role (else its first detail's role), else "bolted directly"
        /// or "welded directly", else the nothing sentinel.
        /// </summary>
        public static string Method(JointRecipe r)
        {
            // A component whose name starts with "none" (ordinal, so case-sensitive) counts as no
            // component, and the joint falls through to its details, bolts or welds.
            if (r.Component.Length > 0 && !r.Component.StartsWith("none", System.StringComparison.Ordinal))
                return r.Component;
            if (r.Details.Count > 0)
            {
                // Prefer a role a model connection places on a member (the role sets
                // below): a splice with both a counted connector plate and, say, a
                // cosmetic stringer must take its method from the connector, not from
                // whichever detail happens to come first.
                string primary = MainRoles.FirstOrDefault(m => r.Details.Any(d => d.Role == m)) ?? r.Details[0].Role;
                return "by hand (" + primary + ")";
            }
            if (r.Bolts.Count > 0)
                return "bolted directly";
            if (r.Welds.Count > 0)
                return "welded directly";
            return Nothing;
        }
        /// <summary>The method given to a joint with no connection at all (no component, detail, bolt or weld).</summary>
        public const string Nothing = "nothing";

        /// <summary>
        /// The key of a joint kind: joint type plus both member roles and families
        /// (the secondary family is empty when there is no secondary member).
        /// </summary>
        public static string KindKey(string type,
                                     string primaryRole, string primaryProfile,
                                     string secondaryRole, string secondaryProfile)
        {
            // Fields are joined with "|", so a role or family that itself contains "|" could make
            // two different kinds share one key. With no secondary member at all, the last field
            // stays empty and FamilyOf is never asked about an empty profile.
            return string.Join("|", new[] {
                type,
                primaryRole,
                SectionShape.FamilyOf(primaryProfile),
                secondaryRole,
                secondaryRole.Length == 0 && secondaryProfile.Length == 0
                    ? string.Empty
                    : SectionShape.FamilyOf(secondaryProfile)
            });
        }

        private static string LooseKey(string type, string primaryRole, string secondaryRole)
        {
            return string.Join("|", new[] { type, primaryRole, secondaryRole });
        }

        internal static string KindKey(JointRecipe r)
        {
            return KindKey(r.JointType, r.PrimaryRole, r.PrimaryProfile,
                           r.SecondaryRole, r.SecondaryProfile);
        }

        /// <summary>A listed joint gets at most this many examples.</summary>
        private const int MaxExamples = 3;
        /// <summary>At most this many findings are returned; the largest first.</summary>
        private const int MaxFindings = 40;

        /// <summary>Finding kind: the joint has nothing connecting its members.</summary>
        public const string NotConnectedKind = "jointNotConnected";
        /// <summary>Finding kind: the joint is connected, by a method other than the reference model's.</summary>
        public const string DetailedDifferentlyKind = "jointDetailedDifferently";
        /// <summary>Finding kind: a joint of a reference group misses the group's stay.</summary>
        public const string MissingStayKind = "jointMissingStay";
        /// <summary>Finding kind: a joint's plate for a compared role differs from the reference's plates.</summary>
        public const string DetailDiffersKind = "jointDetailDiffers";

        /// <summary>Unconnected joints are reported only when the reference connects at least this share of the kind's joints.</summary>
        public const double ConnectedShare = 0.5;

        /// <summary>
        /// The plate roles whose details are compared, in this order.
        /// </summary>
        private static readonly string[] ComparedRoles = new[] {
            "cleat", "end plate", "fin plate", "gusset",
            "base plate", "cap plate", "side plate", "seat plate" };

        /// <summary>
        /// The plate roles a model connection places on a member: a joint made by hand
        /// takes its method from one of these before any other drawn detail, so a
        /// cosmetic extra never hides its method.
        /// </summary>
        private static readonly string[] MainRoles = new[] {
            "end plate", "fin plate", "base plate", "cap plate",
            "flange splice plate (outer)", "flange splice plate (inner)",
            "web splice plate", "gusset", "side plate", "seat plate", "cleat", "haunch" };

        public static List<ConsistencyFinding> Compare(
            IReadOnlyList<JointRecipe> reference, IReadOnlyList<JointOutcome> joints,
            string referenceName, List<string> notes,
            System.Func<string, string> componentFlag = null)
        {
            var findings = new List<ConsistencyFinding>();
            // Reference recipes are grouped by their exact kind key. A recipe stands for Count
            // joints, so the sums below weigh each one by its Count rather than counting it once.
            var byKind = reference
                .GroupBy(KindKey, System.StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), System.StringComparer.Ordinal);
            // Looser match for a joint whose member families the reference lacks:
            // same type, same member roles, any profiles.
            var byLoose = reference
                .GroupBy(r => LooseKey(r.JointType, r.PrimaryRole, r.SecondaryRole),
                         System.StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), System.StringComparer.Ordinal);
            var notCompared = new List<(string Kind, int Count)>();
            // Stable order: ties are broken by the kind key, so a repeated run over an
            // unchanged model writes the same reports.
            foreach (var group in joints.Where(j => j.Recipe != null)
                         .GroupBy(j => KindKey(j.Recipe), System.StringComparer.Ordinal)
                         .OrderByDescending(g => g.Count())
                         .ThenBy(g => g.Key, System.StringComparer.Ordinal))
            {
                var list = group.ToList();
                var first = list[0].Recipe;
                var kindName = Label(list);
                bool loose = false;
                List<JointRecipe> refs;
                // The exact kind is tried first. Only when the reference has no joint with these
                // member families does the looser match by type and roles apply, and it marks the
                // finding text with "other sections".
                if (!byKind.TryGetValue(group.Key, out refs))
                {
                    if (!byLoose.TryGetValue(LooseKey(first.JointType, first.PrimaryRole, first.SecondaryRole), out refs))
                    {
                        notCompared.Add((kindName, list.Count));
                        continue;
                    }
                    loose = true;
                }
                int refN = refs.Sum(r => r.Count);
                // The reference's methods for this kind (by hand plate details normalized
                // to "by hand (<role>)").
                var refByMethod = refs
                    .Select(r => (Method(r), r.Count))
                    .Where(m => m.Item1 != Nothing)
                    .GroupBy(m => m.Item1, System.StringComparer.OrdinalIgnoreCase)
                    .Select(g => (Method: g.First().Item1, Count: g.Sum(m => m.Item2)))
                    .OrderByDescending(m => m.Count)
                    .ThenBy(m => m.Method, System.StringComparer.Ordinal)
                    .ToList();
                int refConnected = refByMethod.Sum(m => m.Count);
                // A kind that is connected nowhere in the reference carries no "standard way".
                if (refConnected == 0)
                    continue;
                string refDesc = string.Format(CultureInfo.InvariantCulture,
                    "{0} connected {1} of its {2} such joint(s)", referenceName,
                    refConnected, refN) + (loose ? " (members of other sections)" : string.Empty)
                    + ", " + MethodsText(refByMethod);

                var bare = group.Where(j => Method(j.Recipe) == Nothing).ToList();
                // With ConnectedShare 0.5, a reference that connected 3 of 6 such joints still
                // reports bare joints (3 >= 3.0), while one that connected 2 of 5 does not (2 <
                // 2.5). refN counts bare reference joints too, so the share is taken of all of
                // them.
                if (bare.Count > 0 && refConnected >= ConnectedShare * refN)
                {
                    findings.Add(Finding(NotConnectedKind,
                        string.Format(CultureInfo.InvariantCulture, "{0} {1} joint(s) have no connection (no component, detail part, bolt or weld); {2}. ",
                            bare.Count, kindName, refDesc) +
                        "Examples: " + Examples(bare) + ". Not detailed yet?" +
                        RebuildHint(refByMethod, bare, componentFlag),
                        bare));
                }

                // Diverging joints, one finding per distinct method.
                foreach (var d in group.Select(j => (Method: Method(j.Recipe), Joint: j))
                             .Where(x => x.Method != Nothing)
                             .GroupBy(x => x.Method, System.StringComparer.OrdinalIgnoreCase)
                             .OrderByDescending(g => g.Count()))
                {
                    // A method the reference also uses is no divergence.
                    if (refByMethod.Any(m => string.Equals(m.Method, d.Key, System.StringComparison.OrdinalIgnoreCase)))
                        continue;
                    var idsOf = d.Select(x => x.Joint).ToList();
                    findings.Add(Finding(DetailedDifferentlyKind,
                        string.Format(CultureInfo.InvariantCulture, "{0} {1} joint(s) are detailed with {2} where {3} used {4}",
                            idsOf.Count, kindName, d.First().Method, referenceName,
                            MethodsText(refByMethod, string.Empty))
                        + (loose ? " (on members of other sections)" : string.Empty)
                        + ". Examples: " + Examples(idsOf) + ". Intended?",
                        idsOf));
                }
            }

            if (notCompared.Count > 0)
                notes.Add(string.Format(CultureInfo.InvariantCulture, "{0} joint(s) of {1} kind(s) {2} has no joint of (by type and member roles), so they were ",
                    notCompared.Sum(k => k.Count), notCompared.Count, referenceName) +
                    "not compared: " +
                    string.Join("; ", notCompared.Take(5).Select(k => string.Format(CultureInfo.InvariantCulture, "{0} ({1})", k.Kind, k.Count))) +
                    (notCompared.Count > 5 ? "; ..." : string.Empty) + ".");

            // Every kind's findings are ranked together by joint count. The sort is stable, so
            // equal counts keep the kind order, and only the first 40 are returned.
            return findings.OrderByDescending(f => f.Count).Take(MaxFindings).ToList();
        }

        // Reference connection groups whose joints are mostly stayed: a compared joint
        // of the same kind that lacks the stay of the kind's largest group is a finding.
        public static List<ConsistencyFinding> CompareGroups(
            JointRecipesSection reference, IReadOnlyList<JointOutcome> joints,
            string referenceName, List<string> notes)
        {
            var findings = new List<ConsistencyFinding>();
            // Groups that are null mean the reference was learned before groups were recorded. An
            // empty list means none were found, and nothing is reported in that case.
            if (reference.Groups == null)
            {
                var inferred = JointGroupBuilder.Infer(reference).FirstOrDefault();
                if (inferred != null)
                    notes.Add(referenceName + " was learned before connection groups were recorded, "
                        + "so missing stays were not looked for; its recipes suggest "
                        + inferred.Description + " Learn " + referenceName + " again "
                        + "(obdedor_design_profile action=learn with saveAs and replace=true) to compare them.");
                return findings;
            }
            // Inferred groups come from recipes and not from the model, so they never drive a
            // missing-stay finding.
            var modelGroups = reference.Groups.Where(g => !g.Inferred).ToList();
            var compared = joints.Where(j => j.Recipe != null).ToList();
            foreach (var kind in modelGroups.GroupBy(
                         g => KindKey(g.JointType, g.PrimaryRole, g.PrimaryProfile, g.SecondaryRole, g.SecondaryProfile),
                         System.StringComparer.Ordinal))
            {
                // One group per joint type and section pair, so a pair is counted once.
                var pairs = kind
                    .GroupBy(g => (g.JointType,
                                   DesignRules.Squash(g.PrimaryProfile).ToUpperInvariant(),
                                   DesignRules.Squash(g.SecondaryProfile).ToUpperInvariant()))
                    .Select(p => p.First())
                    .ToList();
                int pair = pairs.Sum(p => p.PairJoints);
                int withStay = pairs.Sum(p => p.PairWithStays);
                // At least half the pair joints must be stayed: 10 pair joints with 5 stayed pass
                // (5 >= 5.0), with 4 they do not. A kind with no pair joints is skipped rather
                // than treated as zero of zero.
                if (pair == 0 || withStay < 0.5 * pair)
                    continue;
                // The stay is taken from the group with the most joints, counting all groups of
                // the kind and not just the deduplicated pairs. A tie goes to the group that comes
                // first.
                var biggest = kind.OrderByDescending(g => g.Count).First();
                var stay = biggest.Stays.FirstOrDefault();
                string stayShape = stay == null ? string.Empty : SectionShape.FamilyOf(stay.Profile);
                var candidates = compared.Where(j => KindKey(j.Recipe) == kind.Key).ToList();
                // A joint that already has the stay's shape is left alone.
                var missing = candidates
                    .Where(j => !j.Stays.Any(s => SectionShape.FamilyOf(s.Profile) == stayShape || stayShape.Length == 0))
                    .ToList();
                if (missing.Count == 0)
                    continue;
                var first = missing[0].Recipe;
                string suggest = "obdedor_design_profile suggest kind=joint primaryProfile="
                    + first.PrimaryProfile + " secondaryProfile=" + first.SecondaryProfile
                    + " primary=" + missing[0].PrimaryId.ToString(CultureInfo.InvariantCulture)
                    + (missing[0].SecondaryId == null ? string.Empty
                       : " secondary=" + ((int)missing[0].SecondaryId).ToString(CultureInfo.InvariantCulture));
                findings.Add(Finding(MissingStayKind,
                    string.Format(CultureInfo.InvariantCulture,
                        "{0} {1} joint(s) {2} have no {3} {4}; {5} stayed {6} of its {7} such joints ",
                        missing.Count, biggest.Name, Label(missing), stay?.Profile, stay?.Name ?? "stay", referenceName, withStay, pair)
                    + string.Format(CultureInfo.InvariantCulture,
                        "({0}, {1} joint(s)). Examples: {2}. Not detailed yet? {3} drafts the whole group, its stays included.",
                        biggest.Description.TrimEnd('.'), biggest.Count, Examples(missing), suggest),
                    missing));
            }
            return findings;
        }

        /// <summary>
        /// Joints whose plate for a compared role (cleat, end plate...) matches none of
        /// the reference's plates for that role and joint kind; the reference's usual
        /// plate, the one on the most joints, is named for comparison.
        /// </summary>
        public static List<ConsistencyFinding> CompareDetails(
            IReadOnlyList<JointRecipe> reference, IReadOnlyList<JointOutcome> joints, string referenceName)
        {
            var findings = new List<ConsistencyFinding>();
            var byKind = reference
                .GroupBy(KindKey, System.StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), System.StringComparer.Ordinal);
            foreach (var kind in joints.Where(j => j.Recipe != null).GroupBy(j => KindKey(j.Recipe), System.StringComparer.Ordinal))
            {
                List<JointRecipe> refs;
                if (!byKind.TryGetValue(kind.Key, out refs))
                    continue;
                foreach (string role in ComparedRoles)
                {
                    var candidates = refs.SelectMany(rc => rc.Details.Where(d => d.Role == role).Select(d => (Detail: d, Recipe: rc))).ToList();
                    if (candidates.Count == 0)
                        continue;
                    // A joint's plate matches when it equals any reference plate for the role, not
                    // just the usual one. The usual plate only serves as the named comparison.
                    var refKeys = new HashSet<string>(candidates.Select(x => DetailKey(x.Detail)), System.StringComparer.Ordinal);
                    // The reference's usual detail for the role (most counted joints).
                    var usual = candidates.GroupBy(x => DetailKey(x.Detail), System.StringComparer.Ordinal).OrderByDescending(g => g.Sum(x => x.Recipe.Count)).First();
                    string refDetail = JointRecipeBuilder.DetailText(usual.First().Detail, usual.First().Recipe);
                    int refJoints = usual.Sum(x => x.Recipe.Count);
                    var diverged = kind
                        .Select(j => (Joint: j, Detail: j.Recipe.Details.FirstOrDefault(d => d.Role == role)))
                        .Where(x => x.Detail != null && !refKeys.Contains(DetailKey(x.Detail)))
                        .GroupBy(x => DetailKey(x.Detail), System.StringComparer.Ordinal)
                        .OrderByDescending(g => g.Count());
                    foreach (var g in diverged)
                    {
                        var idsOf = g.Select(x => x.Joint).ToList();
                        string detail = JointRecipeBuilder.DetailText(g.First().Detail, g.First().Joint.Recipe);
                        findings.Add(Finding(DetailDiffersKind,
                            string.Format(CultureInfo.InvariantCulture, "{0} {1} joint(s) have {2}; {3}'s usual {4} for that joint is {5} ",
                                idsOf.Count, Label(idsOf), detail, referenceName, role, refDetail) +
                            string.Format(CultureInfo.InvariantCulture, "({0} joint(s), {1}). Examples: {2}. Intended?",
                                refJoints, usual.First().Recipe.Component, Examples(idsOf)),
                            idsOf));
                    }
                }
            }
            return findings.OrderByDescending(f => f.Count).Take(MaxFindings).ToList();
        }

        /// <summary>
        /// Role, edge, thickness, size, section and relation make up a detail's identity.
        /// </summary>
        internal static string DetailKey(RecipeDetail d)
        {
            // The "-" placeholders keep a missing value distinct from an empty one and hold every
            // field in its place. Thickness goes through F, so equal thicknesses give the same
            // text.
            return string.Join("|", new[] { d.Role, d.On, d.Thickness == null ? "-" : JointRecipeBuilder.F((double)d.Thickness),
                d.Size ?? "-", d.Profile ?? "-", d.RelationKey ?? "-" });
        }

        /// <summary>
        /// The hint after a not-connected finding: the flags of the reference's
        /// components, when any, and the suggest call that drafts the reference's joint
        /// for the first bare joint. Empty when the reference connects the kind by no component.
        /// </summary>
        private static string RebuildHint(List<(string Method, int Count)> methods, List<JointOutcome> bare,
                                          System.Func<string, string> componentFlag)
        {
            // Only real components go into the hint. Methods made by hand, and bolts or welds
            // placed directly, have nothing a flag could describe.
            var counted = methods
                .Where(m => !m.Method.StartsWith("by hand", System.StringComparison.Ordinal)
                         && m.Method != "bolted directly" && m.Method != "welded directly").ToList();
            if (counted.Count == 0)
                return string.Empty;
            // A null componentFlag, or a null result for a component, simply adds no flag.
            // Duplicate flags are written once.
            var flags = componentFlag == null ? new List<string>()
                : counted.Select(m => componentFlag(m.Method)).Where(f => f != null)
                         .Distinct(System.StringComparer.Ordinal).ToList();
            // The lowest primary id, then the lowest secondary id (a missing one counts as 0),
            // picks the example, so the same bare joints always yield the same suggest call. bare
            // is never empty here, because the caller adds a finding only when it has at least one
            // joint.
            var example = bare.OrderBy(j => j.PrimaryId).ThenBy(j => j.SecondaryId ?? 0).First();
            var r = example.Recipe;
            string suggest = "obdedor_design_profile suggest kind=joint primaryProfile=" + r.PrimaryProfile
                + (r.SecondaryProfile.Length > 0 ? " secondaryProfile=" + r.SecondaryProfile : string.Empty)
                + (example.SecondaryId is int sec
                    ? " primary=" + example.PrimaryId.ToString(CultureInfo.InvariantCulture)
                      + " secondary=" + sec.ToString(CultureInfo.InvariantCulture)
                    : string.Empty);
            return (flags.Count > 0
                ? " " + string.Join("; ", flags) + ": not insertable where it does not exist."
                : string.Empty)
                + " The reference's joint can be rebuilt with this server's builders: " + suggest + " drafts the calls (dry run first).";
        }

        private static ConsistencyFinding Finding(string kind, string sentence, List<JointOutcome> joints)
        {
            return new ConsistencyFinding {
                Kind = kind,
                Sentence = sentence,
                ObjectIds = joints.SelectMany(j => j.SecondaryId is int s ? new[] { s, j.PrimaryId } : new[] { j.PrimaryId })
                                  .Distinct().Take(50).ToList(),
                Count = joints.Count
            };
        }

        private static string MethodsText(List<(string Method, int Count)> methods, string with = "with ")
        {
            // Only the three most used methods are named, but "mostly" appears whenever there is
            // more than one.
            return (methods.Count == 1 ? with : "mostly " + with) + string.Join(", ",
                methods.Take(3).Select(m => m.Method + " (" + m.Count.ToString(CultureInfo.InvariantCulture) + ")"));
        }

        private static string Label(List<JointOutcome> list)
        {
            var first = list[0].Recipe;
            string kind = JointRecipeBuilder.JointLabel(first.JointType, first.PrimaryRole,
                SectionShape.FamilyOf(first.PrimaryProfile), first.SecondaryRole,
                first.SecondaryRole.Length == 0 ? string.Empty : SectionShape.FamilyOf(first.SecondaryProfile));
            // The most common concrete section pair of these joints.
            string pair = list.GroupBy(j => Pair(j.Recipe), System.StringComparer.OrdinalIgnoreCase)
                              .OrderByDescending(g => g.Count()).First().Key;
            return kind + " (" + pair + ")";
        }

        // A splice or corner names its section once when both sides agree; other joints
        // name the secondary member at the primary one.
        private static string Pair(JointRecipe r)
        {
            if (r.SecondaryRole.Length == 0)
                return r.PrimaryProfile;
            // For a splice or a corner, both sides are peers, so matching sections are named once.
            if (JointRecipeRoles.IsSplice(r.JointType) || r.JointType == "corner")
                return DesignRules.SameProfile(r.PrimaryProfile, r.SecondaryProfile)
                    ? r.PrimaryProfile : r.PrimaryProfile + "/" + r.SecondaryProfile;
            return r.SecondaryProfile + " at " + r.PrimaryProfile;
        }

        private static string Examples(List<JointOutcome> joints)
        {
            // Examples are ordered by id, so the same joints are always shown. For example, five
            // joints print three ids followed by "and 2 more".
            return string.Join("; ", joints.OrderBy(j => j.PrimaryId).ThenBy(j => j.SecondaryId ?? 0)
                .Take(MaxExamples)
                .Select(j => (j.SecondaryId is int sec ? "ids " + sec.ToString(CultureInfo.InvariantCulture) + "/" +
                              j.PrimaryId.ToString(CultureInfo.InvariantCulture) : "id " + j.PrimaryId.ToString(CultureInfo.InvariantCulture))
                             + (string.IsNullOrWhiteSpace(j.Level) ? string.Empty : " at " + j.Level)))
                + (joints.Count > MaxExamples ? " and " + (joints.Count - MaxExamples).ToString(CultureInfo.InvariantCulture) + " more" : string.Empty);
        }
    }
}
