using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// The same member framing the same host → one rule. A joint list says "4 795 welds,
    /// fillet fillet 5 mm"; what a detailer reaches for on the next job is "when a beam
    /// goes through a column, it ends flush on the web, the weld is 5 fillet, the anti-slip
    /// angle is 80". The events are collected over the part pairs ordinary framing actually
    /// produces, grouped, and the recipe the group keeps is stated as such: how many of the
    /// group it covers and the exceptions the rest carry.
    /// </summary>
    public sealed class MemberPatternsSection
    {
        public int MembersExamined { get; set; }
        public int FramingEvents { get; set; }
        public List<MemberPattern> Patterns { get; set; } = new List<MemberPattern>();
        public List<string> Notes { get; set; } = new List<string>();

        /// <summary>Two sections summed — the two scans are the model's own parts, partitioned.</summary>
        public static MemberPatternsSection Merge(MemberPatternsSection a, MemberPatternsSection b)
        {
            // A missing section leaves the other one as it is; two nulls give null.
            if (a == null || b == null) return a ?? b;
            MemberPatternsSection r = new MemberPatternsSection {
                MembersExamined = a.MembersExamined + b.MembersExamined,
                FramingEvents = a.FramingEvents + b.FramingEvents,
                Notes = a.Notes.Concat(b.Notes).Distinct(StringComparer.Ordinal).Take(20).ToList()
            };
            Dictionary<string, MemberPattern> bykey = new Dictionary<string, MemberPattern>(StringComparer.Ordinal);
            foreach (MemberPattern p in a.Patterns.Concat(b.Patterns))
            {
                MemberPattern into;
                // The first pattern for a key is copied, so merging the second scan never writes
                // into either input.
                if (!bykey.TryGetValue(p.Key, out into)) { bykey[p.Key] = MemberPattern.Copy(p); continue; }
                into.Events += p.Events;
                // Members are simply added. The two scans see disjoint parts, so no framing member
                // is counted twice.
                into.Members += p.Members;
                // The full merged list, before it is cut to eight, decides the top variant, so a
                // variant beyond the eighth still counts.
                List<ValueCount> merged = JointRecipesSection.MergeCounts(into.Variants, p.Variants);
                into.Variants = merged.Take(8).ToList();
                ValueCount top = merged.FirstOrDefault();
                // Matching is taken from the most common variant, not summed from the two scans,
                // because the typical recipe can change once the counts are combined.
                into.Matching = top?.Count ?? 0;
                // The rule text is rebuilt only when the typical recipe changes. Otherwise the
                // existing wording is kept even though the counts moved.
                if (top != null && !string.Equals(top.Value, into.Typical, StringComparison.Ordinal))
                {
                    into.Typical = top.Value;
                    into.Rule = MemberPatternBuilder.RuleText(into);
                }
                // Share equals matching over events. For example, 30 of 40 gives 0.75, and a
                // pattern with no events gets 0.
                into.Share = into.Events > 0 ? DesignRules.Round((double)into.Matching / into.Events, 2) : 0.0;
                // Exceptions are kept in arrival order, a's first, up to ten, and are not
                // deduplicated.
                into.Exceptions = into.Exceptions.Concat(p.Exceptions).Take(10).ToList();
            }
            // Sorted by event count, with ties broken by key, so the output order does not depend
            // on which scan came first.
            r.Patterns = bykey.Values.OrderByDescending(p => p.Events)
                .ThenBy(p => p.Key, StringComparer.Ordinal).ToList();
            return r;
        }
    }

    public sealed class MemberPattern
    {
        /// <summary>The host and the framing member, as roles with their profiles — the key.</summary>
        public string Key { get; set; } = string.Empty;
        public string HostRole { get; set; } = string.Empty;
        public string HostProfile { get; set; } = string.Empty;
        /// <summary>"web", "flange" or "blank" — where the framing member came to.</summary>
        public string Face { get; set; } = string.Empty;
        public string FramingRole { get; set; } = string.Empty;
        public string FramingProfile { get; set; } = string.Empty;
        public int Events { get; set; }
        /// <summary>Distinct framing members the pattern was seen on.</summary>
        public int Members { get; set; }
        /// <summary>The recipe the firm uses, and in how many of the events — the recipe being
        /// the one event kind several exist for.</summary>
        public string Typical { get; set; } = string.Empty;
        public int Matching { get; set; }
        public double Share { get; set; }
        /// <summary>The rule, in the words the book uses.</summary>
        public string Rule { get; set; } = string.Empty;
        /// <summary>The events that keep none of the recipe's fixings — plates, clip angles and
        /// reinforcement — with the weld each one settled for, when there is one.</summary>
        public List<ValueCount> Variants { get; set; } = new List<ValueCount>();
        public List<PatternException> Exceptions { get; set; } = new List<PatternException>();

        internal static MemberPattern Copy(MemberPattern p)
        {
            return new MemberPattern {
                Key = p.Key, HostRole = p.HostRole, HostProfile = p.HostProfile, Face = p.Face,
                FramingRole = p.FramingRole, FramingProfile = p.FramingProfile,
                Events = p.Events, Members = p.Members, Typical = p.Typical, Matching = p.Matching,
                Share = p.Share, Rule = p.Rule, Variants = new List<ValueCount>(p.Variants),
                Exceptions = new List<PatternException>(p.Exceptions)
            };
        }
    }

    public sealed class PatternException
    {
        public string Where { get; set; } = string.Empty;
        public string Has { get; set; } = string.Empty;
        /// <summary>The instances that carry it — a fix opens exactly these and none of the others.</summary>
        public int HostId { get; set; }
        public int FramingId { get; set; }
        /// <summary>The details that carry it — the fix opens exactly these, and not the welds the rule keeps.</summary>
        public List<int> DetailIds { get; set; } = new List<int>();
    }

    /// <summary>
    /// One kind of assembly a second time over: the main part with the detail work wrapped
    /// round it — stiffeners, web plates, wall posts, coupling plates. Grouped by the part
    /// that carries them, so "a UC with its flange and web plates and its flange posts,
    /// which is how every column comes" is one line instead of a thousand lists.
    /// </summary>
    public sealed class AssemblyPatternsSection
    {
        public int Assemblies { get; set; }
        public List<AssemblyPattern> Patterns { get; set; } = new List<AssemblyPattern>();
        public List<string> Notes { get; set; } = new List<string>();

        public static AssemblyPatternsSection Merge(AssemblyPatternsSection a, AssemblyPatternsSection b)
        {
            if (a == null || b == null) return a ?? b;
            AssemblyPatternsSection r = new AssemblyPatternsSection {
                Assemblies = a.Assemblies + b.Assemblies,
                Notes = a.Notes.Concat(b.Notes).Distinct(StringComparer.Ordinal).Take(20).ToList()
            };
            Dictionary<string, AssemblyPattern> bykey = new Dictionary<string, AssemblyPattern>(StringComparer.Ordinal);
            foreach (AssemblyPattern p in a.Patterns.Concat(b.Patterns))
            {
                // Unlike the other sections, the key is built here from the role and the squashed,
                // upper-cased profile. Profiles that differ only in spelling or case therefore
                // fall into one pattern, and the first pattern's MainProfile text is the one kept.
                string key = p.MainRole + "|" + DesignRules.Squash(p.MainProfile).ToUpperInvariant();
                AssemblyPattern into;
                if (!bykey.TryGetValue(key, out into)) { bykey[key] = AssemblyPattern.Copy(p); continue; }
                // The sum is held until the end because the weighted medians below need each
                // side's own count.
                int n = into.Count + p.Count;
                // The median of the merged set is only approximated, by a count-weighted mean of
                // the two medians. For example, 100 mm over 3 assemblies and 200 mm over 1 gives
                // 125.
                into.LengthMedianMm = Weighted(into.LengthMedianMm, into.Count, p.LengthMedianMm, p.Count);
                into.WeightMedianKg = Weighted(into.WeightMedianKg, into.Count, p.WeightMedianKg, p.Count);
                into.LengthMaxMm = Max(into.LengthMaxMm, p.LengthMaxMm);
                into.WeightMaxKg = Max(into.WeightMaxKg, p.WeightMaxKg);
                into.ShopWeldsMedian = Weighted(into.ShopWeldsMedian, into.Count, p.ShopWeldsMedian, p.Count);
                into.SiteBoltGroupsMedian = Weighted(into.SiteBoltGroupsMedian, into.Count, p.SiteBoltGroupsMedian, p.Count);
                Dictionary<string, AssemblyRoleCount> roles = new Dictionary<string, AssemblyRoleCount>(StringComparer.Ordinal);
                foreach (AssemblyRoleCount rc in into.Roles.Concat(p.Roles))
                {
                    // Each role is kept apart by its thickness; a null thickness forms its own key
                    // of role plus "|".
                    string k = rc.Role + "|" + rc.Thickness?.ToString(CultureInfo.InvariantCulture);
                    AssemblyRoleCount t;
                    // Present counts add up and the min/max range widens to cover both sides,
                    // while Typical keeps the first-seen value.
                    if (roles.TryGetValue(k, out t)) { t.Present += rc.Present; t.Min = Math.Min(t.Min, rc.Min); t.Max = Math.Max(t.Max, rc.Max); }
                    else roles[k] = new AssemblyRoleCount { Role = rc.Role, Thickness = rc.Thickness, Typical = rc.Typical, Present = rc.Present, Min = rc.Min, Max = rc.Max };
                }
                // The variable is named r2 because r already holds the section being built.
                into.Roles = roles.Values.OrderByDescending(r2 => r2.Present).ThenBy(r2 => r2.Role, StringComparer.Ordinal).ToList();
                into.Variants = JointRecipesSection.MergeCounts(into.Variants, p.Variants).Take(8).ToList();
                into.ExampleIds = into.ExampleIds.Concat(p.ExampleIds).Take(5).ToList();
                into.Count = n;
                ValueCount top = into.Variants.FirstOrDefault();
                // When the merged variant list is empty, the existing typical composition is left
                // as it is.
                if (top != null) into.TypicalComposition = top.Value;
            }
            r.Patterns = bykey.Values.OrderByDescending(p => p.Count).ThenBy(p => p.MainProfile, StringComparer.Ordinal).ToList();
            return r;
        }

        /// <summary>
        /// A missing value on one side yields the other side unchanged. When both are present they
        /// are weighted by count, and the denominator is at least 1, so zero counts cannot divide
        /// by zero.
        /// </summary>
        private static double? Weighted(double? a, int na, double? b, int nb)
        {
            if (a == null) return b;
            if (b == null) return a;
            return DesignRules.Round((a.Value * na + b.Value * nb) / Math.Max(1, na + nb), 1);
        }

        /// <summary>
        /// A null side is ignored, and the result is null only if both sides are null.
        /// </summary>
        private static double? Max(double? a, double? b)
        {
            if (a == null) return b;
            if (b == null) return a;
            return Math.Max(a.Value, b.Value);
        }
    }
}
