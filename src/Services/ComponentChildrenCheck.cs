using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What a built join holds: the counts of its children by kind, and the profiles of its parts.
    /// </summary>
    public sealed class ComponentChildrenSignature
    {
        public int Total { get; set; }
        public int Parts { get; set; }
        public int BoltGroups { get; set; }
        public int Welds { get; set; }
        public int Cuts { get; set; }
        public int Components { get; set; }
        public int Other { get; set; }

        /// <summary>The other child objects, by Tekla type, when any were read.</summary>
        public List<TypeCount> OtherTypes { get; set; }
        public List<ProfileCount> Profiles { get; set; } = new List<ProfileCount>();

        public string Describe()
        {
            string otherNote = Other > 0
                ? ", " + Other.ToString(CultureInfo.InvariantCulture) + " other"
                    + (OtherTypes != null && OtherTypes.Count > 0
                        ? " (" + string.Join(", ", OtherTypes.Select(t => t.Type + " " + t.Count)) + ")" : string.Empty)
                : string.Empty;
            return Total.ToString(CultureInfo.InvariantCulture) + " children ("
                + Parts.ToString(CultureInfo.InvariantCulture) + " parts, "
                + BoltGroups.ToString(CultureInfo.InvariantCulture) + " bolt groups, "
                + Welds.ToString(CultureInfo.InvariantCulture) + " welds, "
                + Cuts.ToString(CultureInfo.InvariantCulture) + " cuts, "
                + Components.ToString(CultureInfo.InvariantCulture) + " components" + otherNote + ")";
        }
    }

    /// <summary>One type among a joint's other children, and how many children have it.</summary>
    public sealed class TypeCount
    {
        public int Count { get; set; }

        public string Type { get; set; } = string.Empty;
    }

    /// <summary>One distinct profile among a joint's parts, and how many parts it makes.</summary>
    public sealed class ProfileCount
    {
        public int Count { get; set; }

        public string Profile { get; set; } = string.Empty;
    }

    /// <summary>
    /// Whether a built joint matches its reference instance: any difference in children or profiles
    /// is listed. No match is a warning to look in the model, not a failure, and not
    /// proof anything is broken: a connection may legitimately branch on a part's size or position,
    /// and the reference and the target really can differ.
    /// </summary>
    public static class ComponentChildrenCheck
    {

        /// <summary>The most differences named in one answer; the rest are counted, not listed.</summary>
        private const int MaxDifferences = 12;

        /// <summary>
        /// Compares a built join against the reference instance: the same counts of children,
        /// the same profiles. Also false when the build itself reported a
        /// failure's status, or the model's children could not be read to check.
        /// </summary>
        public static (bool Matches, List<string> Differences) Compare(
            ComponentChildrenSignature reference,
            ComponentChildrenSignature actual,
            string status,
            string targetProfiles,
            string referenceProfiles)
        {
            return Compare(reference, actual, status, targetProfiles, referenceProfiles, null);
        }

        /// <summary>
        /// Compares a built join against the reference instance, and for a difference in the children
        /// count also names the attribute overrides (<paramref name="attributeOverrides"/>)
        /// and a profile difference as a plausible cause, where it has any; otherwise it
        /// advises checking the joint in the model.
        /// </summary>
        public static (bool Matches, List<string> Differences) Compare(
            ComponentChildrenSignature reference,
            ComponentChildrenSignature actual,
            string status,
            string targetProfiles,
            string referenceProfiles,
            IReadOnlyList<string> attributeOverrides)
        {
            var differences = new List<string>();

            // A blank status counts as a clean build, so a caller with no status to report is
            // judged on the children alone.
            bool statusOk = string.IsNullOrWhiteSpace(status)
                || string.Equals(status, "STATUS_OK", StringComparison.OrdinalIgnoreCase);
            if (!statusOk)
            {
                differences.Add("built " + status);
            }

            // Unread children cannot be compared, so this is always a mismatch, even with no
            // reference and a clean status.
            if (actual == null)
            {
                differences.Add("its children could not be read");
                return (false, differences);
            }
            // With no reference there is nothing to compare against; the answer rests on the
            // status alone, so a clean build matches with no differences.
            if (reference == null)
            {
                return (statusOk, differences);
            }

            // Profiles count as different only when both strings are given; a missing one is never
            // read as a difference.
            bool profilesDiffer = !string.IsNullOrWhiteSpace(targetProfiles)
                && !string.IsNullOrWhiteSpace(referenceProfiles)
                && !ConnectionLibrary.SameProfile(targetProfiles, referenceProfiles);

            // The cause suggested for a change in the total is chosen in this order: the overrides
            // (with the profiles, where they also differ), then the profiles alone, then a plain
            // request to look in the model.
            if (actual.Total != reference.Total)
            {
                differences.Add(
                    actual.Total.ToString(CultureInfo.InvariantCulture) + " children vs "
                    + reference.Total.ToString(CultureInfo.InvariantCulture) + " in the reference"
                    + (attributeOverrides != null && attributeOverrides.Count > 0
                            ? "; differs from the reference; the attribute overrides ("
                                + string.Join(", ", attributeOverrides) + ")"
                                + (profilesDiffer
                                        ? " and/or the different profiles (" + targetProfiles + " vs "
                                            + referenceProfiles + ")"
                                        : string.Empty)
                                + " may explain it"
                            : profilesDiffer
                                ? ": the definition may not adapt to " + targetProfiles
                                    + " (the reference joins " + referenceProfiles + ")"
                                : ": check the joint in the model"));
            }

            // The kinds that separate one connection from another: how many of each kind were built.
            differences.AddRange(KindLines(actual, reference, (word, got, want) =>
                word + " " + got.ToString(CultureInfo.InvariantCulture) + " vs " + want.ToString(CultureInfo.InvariantCulture)));

            // Whether it matches is decided before the list is cut, so the trailing "more" line
            // never turns a match into a mismatch.
            bool matches = differences.Count == 0;
            if (differences.Count > MaxDifferences)
            {
                // For example, 15 differences give the first 12 and "... 3 more", 13 lines in all.
                int extra = differences.Count - MaxDifferences;
                differences = differences.Take(MaxDifferences).ToList();
                differences.Add("... " + extra.ToString(CultureInfo.InvariantCulture) + " more");
            }
            return (matches, differences);
        }

        /// <summary>How a join differs after it was changed, for an edit's receipt: the counts and the parts.</summary>
        public static List<string> Changes(ComponentChildrenSignature before, ComponentChildrenSignature after)
        {
            var changes = new List<string>();
            // Both signatures are read without a null check, so the caller has to supply both.
            if (before.Total != after.Total)
            {
                changes.Add("children " + before.Total.ToString(CultureInfo.InvariantCulture) + " -> "
                    + after.Total.ToString(CultureInfo.InvariantCulture));
            }
            // The after and before are passed in the order KindLines takes actual and reference,
            // so each line reads old -> new.
            changes.AddRange(KindLines(after, before, (word, now, was) =>
                word + " " + was.ToString(CultureInfo.InvariantCulture) + " -> " + now.ToString(CultureInfo.InvariantCulture)));
            // The same cap as in Compare: at most 12 changes listed, then one line counting the
            // rest.
            return changes.Count <= MaxDifferences
                ? changes
                : changes.Take(MaxDifferences).Concat(new[] { "... " + (changes.Count - MaxDifferences).ToString(CultureInfo.InvariantCulture) + " more" }).ToList();
        }

        /// <summary>The parts, bolt groups, welds and so on whose counts differ; other children, by type; and parts by profile.</summary>
        private static List<string> KindLines(
            ComponentChildrenSignature actual,
            ComponentChildrenSignature reference,
            Func<string, int, int, string> line)
        {
            var lines = new List<string>();
            void Kind(string word, int got, int want)
            {
                // Only kinds whose counts differ get a line, so equal signatures give an empty
                // list.
                if (got != want)
                {
                    lines.Add(line(word, got, want));
                }
            }

            Kind("parts", actual.Parts, reference.Parts);
            Kind("bolt groups", actual.BoltGroups, reference.BoltGroups);
            Kind("welds", actual.Welds, reference.Welds);
            Kind("cuts", actual.Cuts, reference.Cuts);
            Kind("nested components", actual.Components, reference.Components);
            if (actual.Other != reference.Other)
            {
                // Name the other children's types where both sides were read, so a difference in
                // them reads as what it is rather than as an unexplained number.
                string note = line("other children", actual.Other, reference.Other);
                // Types are compared one by one only when both sides carry a list; otherwise the
                // plain number stands.
                if (actual.OtherTypes != null && reference.OtherTypes != null)
                {
                    var gotTypes = Counts(actual.OtherTypes.Select(t => (t.Type, t.Count)));
                    var wantTypes = Counts(reference.OtherTypes.Select(t => (t.Type, t.Count)));
                    var typeDetail = new List<string>();
                    // The union of both sides' names lets a type missing from one side count as
                    // zero there, and the sort keeps the lines in a stable order from run to run.
                    foreach (var type in wantTypes.Keys.Union(gotTypes.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                    {
                        gotTypes.TryGetValue(type, out int g);
                        wantTypes.TryGetValue(type, out int w);
                        if (g != w)
                        {
                            typeDetail.Add(line.Invoke(type, g, w));
                        }
                    }
                    note += typeDetail.Count > 0 ? " (" + string.Join(", ", typeDetail) + ")" : string.Empty;
                }
                else if (actual.OtherTypes != null && actual.OtherTypes.Count > 0)
                {
                    // An older reference carries no types; name what the build holds so the
                    // number can be read against it rather than left an unexplained difference.
                    note += " (now " + string.Join(", ", actual.OtherTypes.Select(t => t.Type + " " + t.Count.ToString(CultureInfo.InvariantCulture))) + "; the reference recorded no types)";
                }
                lines.Add(note);
            }

            // The parts' profiles, where both sides have them; a change to the joint that builds different profiles shows up here even where the counts agree.
            var got = Counts((actual.Profiles ?? new List<ProfileCount>()).Select(p => (p.Profile, p.Count)));
            var want = Counts((reference.Profiles ?? new List<ProfileCount>()).Select(p => (p.Profile, p.Count)));
            // A profile found on one side only is read as 0 parts on the other, for example
            // "HEA200 parts 2 vs 0".
            foreach (string profile in want.Keys.Union(got.Keys, StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                got.TryGetValue(profile, out int g);
                want.TryGetValue(profile, out int w);
                if (g != w)
                {
                    // A part with no profile is trimmed to the empty key, which would otherwise
                    // print as a blank name.
                    lines.Add(line(
                        (profile.Length == 0 ? "(no profile)" : profile) + " parts",
                        g,
                        w));
                }
            }
            return lines;
        }

        /// <summary>The human-readable answer for a comparison. <paramref name="hasReference"/> says
        /// whether there is a reference instance to have compared against; otherwise the build has
        /// nothing to check against, and says so rather than claiming a match it never tested.</summary>
        public static string Summary(
            bool matches,
            IReadOnlyList<string> differences,
            ComponentChildrenSignature actual,
            bool hasReference)
        {
            // Without a reference, the matching branch names the build's own contents rather than
            // claiming a likeness it never checked.
            return matches
                ? (hasReference
                    ? "Built like the reference instance (" + (actual?.Total.ToString(CultureInfo.InvariantCulture) ?? "?") + " children, same parts and profiles)."
                    : "Built (" + (actual?.Describe() ?? "children not read") + "); no reference instance was recorded to compare with.")
                : "CHECK IT (built vs the reference): " + string.Join("; ", differences) + ".";
        }

        /// <summary>Tallies a named list, folding any case quirk into one key, so two sides can be compared name by name.</summary>
        private static Dictionary<string, int> Counts(IEnumerable<(string Name, int Count)> items)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach ((string name, int count) in items)
            {
                // Null and padded names fold into the same trimmed key, and names that differ only
                // in case add up together.
                string key = (name ?? string.Empty).Trim();
                counts[key] = counts.TryGetValue(key, out int seen) ? seen + count : count;
            }
            return counts;
        }

        /// <summary>Builds a signature from raw counts of a built join (the profile of its parts).</summary>
        public static ComponentChildrenSignature Build(
            IEnumerable<string> partProfiles, int boltGroups, int welds, int cuts, int components, int other)
        {
            return Build(partProfiles, boltGroups, welds, cuts, components, other, null);
        }

        /// <summary>As <see cref="Build"/>, and names the other children's Tekla types when they were read.</summary>
        public static ComponentChildrenSignature Build(
            IEnumerable<string> partProfiles, int boltGroups, int welds, int cuts, int components, int other,
            IEnumerable<string> otherTypes)
        {
            // Null profiles become empty ones so the grouping below never meets a null key.
            var profiles = partProfiles.Select(p => (p ?? string.Empty).Trim()).ToList();
            return new ComponentChildrenSignature
            {
                Parts = profiles.Count,
                BoltGroups = boltGroups,
                Welds = welds,
                Cuts = cuts,
                Components = components,
                Other = other,
                Total = profiles.Count + boltGroups + welds + cuts + components + other,
                Profiles = profiles
                    .GroupBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new ProfileCount { Profile = g.Key, Count = g.Count() })
                    .OrderByDescending(p => p.Count)
                    .ThenBy(p => p.Profile, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                OtherTypes = otherTypes == null ? null : otherTypes
                    .Select(t => (t ?? string.Empty).Trim())
                    .GroupBy(t => t, StringComparer.Ordinal)
                    .Select(g => new TypeCount { Type = g.Key, Count = g.Count() })
                    .OrderByDescending(t => t.Count)
                    .ThenBy(t => t.Type, StringComparer.Ordinal)
                    .ToList()
            };
        }
    }
}
