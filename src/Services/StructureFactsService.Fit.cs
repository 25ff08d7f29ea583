/*
 * Shrinks a StructureFacts object in place until its JSON form fits a character budget, then
 * reports what was dropped. Fit measures the serialized size and, if it is too large, runs a fixed
 * ladder of trimming steps from mild to severe, measuring again after each step and stopping at
 * the first one that fits. The local helpers share a dictionary of kept and original counts per
 * list, plus a flag for shortened id lists, and both feed the closing note. FamilyFirst supplies
 * the order used when member lines are cut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Structure;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services
{
    internal static class StructureFactsFit
    {
        /// <summary>
        /// A fixed allowance taken off maxChars in Fit, in addition to otherChars.
        /// </summary>
        public const int Overhead = 2500;

        // Orders the lines so that the first line of each role comes before any of its
        // siblings; the lines keep their original order within each group.
        internal static List<MemberLineFacts> FamilyFirst(IReadOnlyList<MemberLineFacts> lines)
        {
            var firsts   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pioneers = new List<MemberLineFacts>();
            var followers = new List<MemberLineFacts>();
            foreach (var line in lines)
                (firsts.Add(line.Role ?? string.Empty) ? pioneers : followers).Add(line);
            return pioneers.Concat(followers).ToList();
        }

        // Trims the facts toward the given structure-text budget. Returns null when the
        // facts fit or nothing was cut, else a one-line note naming what was cut.
        public static string Fit(StructureFacts facts, int maxChars, int otherChars)
        {
            // Serializes the whole object on every call, so each check reflects all trims made so
            // far.
            int Size() => JsonSerializer.Serialize(facts, ToolJson.Options).Length;

            // Example: maxChars 20000 and otherChars 3000 leave 14500 characters for the facts. If
            // the budget is negative, no step can meet it and all steps run.
            int budget = maxChars - otherChars - Overhead;
            if (Size() <= budget) return null;

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Keyed by the name shown in the note. The value holds the count kept after the latest
            // trim and the count before the first trim.
            var cut = new Dictionary<string, (int kept, int total)>(StringComparer.Ordinal);

            void Trim<T>(string name, List<T> list, int keep)
            {
                if (list.Count <= keep) return;
                // A list that a milder step already trimmed keeps its first total. For example,
                // connections cut from 40 to 25 record (25, 40), and a later cut to 10 records
                // (10, 40), not (10, 25).
                int total = cut.TryGetValue(name, out var o) ? o.total : list.Count;
                list.RemoveRange(keep, list.Count - keep);
                cut[name] = (keep, total);
            }

            // Lines keep the family blocks: the first line of each role is kept before
            // any sibling, then siblings while room remains.
            void TrimLines(int keep)
            {
                var lines = facts.MemberLines;
                if (lines.Count <= keep) return;
                // Pioneers come first, so when there are more roles than keep, some roles lose
                // every line. Removing from the live list keeps the survivors in their original
                // order.
                var chosen = new HashSet<MemberLineFacts>(StructureFactsFit.FamilyFirst(lines).Take(keep));
                int total = cut.TryGetValue("structure.memberLines", out var o) ? o.total : lines.Count;
                lines.RemoveAll(l => !chosen.Contains(l));
                cut["structure.memberLines"] = (lines.Count, total);
            }

            bool idsShortened = false;
            // Shortens the id lists of the member lines and of the other groups.
            void TrimIds(int members, int others)
            {
                // These cuts go into no cut entry; only the idsShortened flag records them.
                foreach (var line in facts.MemberLines.Where(l => l.Ids.Count > members))
                {
                    line.Ids.RemoveRange(members, line.Ids.Count - members);
                    idsShortened = true;
                }
                // Gathers every non-member id list into one sequence. A missing Concrete or Roof
                // adds a throwaway empty list, and a null Storeys adds nothing.
                var lists = facts.Trusses.Select(t => t.Ids)
                    .Concat(facts.PlanBracing.Select(p => p.Ids))
                    .Concat(facts.UnfinishedGroups.Select(g => g.Ids))
                    .Concat(new[] { facts.EndsOutsideScopeIds })
                    .Append(facts.Concrete?.Ids ?? new List<int>())
                    .Concat(facts.Storeys == null ? Array.Empty<List<int>>()
                        : facts.Storeys.MinorLevels.Select(m => m.Ids).Concat(facts.Storeys.Stairs.Select(x => x.Ids))
                            .Append(facts.Storeys.Roof?.Ids ?? new List<int>()));
                foreach (var list in lists.Where(l => l.Count > others))
                {
                    list.RemoveRange(others, list.Count - others);
                    idsShortened = true;
                }
            }

            // Each framing group keeps its first primary and secondary entries.
            void TrimFraming(int keep)
            {
                foreach (var group in facts.Framing)
                {
                    // Groups already within the limit get no entry in cut.
                    if (group.Primary.Count <= keep && group.Secondary.Count <= keep) continue;
                    int total = group.Primary.Count + group.Secondary.Count;
                    if (group.Primary.Count > keep)
                        group.Primary.RemoveRange(keep, group.Primary.Count - keep);
                    if (group.Secondary.Count > keep)
                        group.Secondary.RemoveRange(keep, group.Secondary.Count - keep);
                    var key = "structure.framing (" + group.Direction + ")";
                    // Kept and total count primary and secondary entries together, and the key
                    // carries the group's direction.
                    cut[key] = (group.Primary.Count + group.Secondary.Count,
                        cut.TryGetValue(key, out var o) ? o.total : total);
                }
            }

            // Later steps trim the same lists again to smaller limits. For example, member lines
            // go to 25, then 12, then 6, and unfinished goes to 10, then 0.
            var steps = new List<Action>
            {
                () => Trim("structure.unfinished", facts.Unfinished, 10),
                () => { TrimIds(5, 20); },
                () => { Trim("structure.connections", facts.Connections, 25); Trim("structure.levels", facts.Levels, 12); },
                () => { TrimFraming(8); Trim("structure.notes", facts.Notes, 10); },
                () => { Trim("structure.trusses", facts.Trusses, 8); TrimLines(25); Trim("structure.planBracing", facts.PlanBracing, 6); },
                () => { Trim("structure.unfinished", facts.Unfinished, 0); TrimIds(0, 5); },
                () => { Trim("structure.connections", facts.Connections, 10); Trim("structure.levels", facts.Levels, 6); TrimFraming(4);
                    if (facts.Storeys != null) Trim("structure.storeys.minorLevels", facts.Storeys.MinorLevels, 8); },
                () => { Trim("structure.trusses", facts.Trusses, 3); TrimLines(12); Trim("structure.planBracing", facts.PlanBracing, 3); },
                () => { Trim("structure.notes", facts.Notes, 3); TrimIds(0, 0);
                    foreach (var s in facts.Stability) Trim("structure.stability.bracedBays", s.BracedBays, 4); },
                () => { TrimLines(6); Trim("structure.trusses", facts.Trusses, 1); Trim("structure.connections", facts.Connections, 5);
                    TrimFraming(2); Trim("structure.levels", facts.Levels, 3); }
            };
            foreach (var step in steps)
            {
                step();
                // If no step reaches the budget, all steps run and the result can still exceed it.
                if (Size() <= budget) break;
            }

            var parts = cut.Select(kv => $"{kv.Key}: {kv.Value.kept.ToString(inv)} of {kv.Value.total.ToString(inv)} kept").ToList();
            if (idsShortened) parts.Add("id lists shortened");
            // The result is null when no list was recorded and no id list was shortened, even if
            // the size is still over the budget.
            return parts.Count == 0 ? null
                : "Left out to stay under maxChars " + maxChars.ToString(inv) + ": " + string.Join(", ", parts) +
                  ". The text, counts, grid, stability and the unfinished groups are whole; " +
                  "raise maxChars (up to 400000), describe a narrower scope, or ask obdedor_get_structure_graph " +
                  "for the members.";
        }
    }
}
