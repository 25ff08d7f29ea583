using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>The facts step's words, in English.</summary>
    public static partial class StructureNarrator
    {
        /// <summary>The connections the model uses, most common first: named components, recipes on component-free pairs (asserted,
        /// or inferred from the other pairs on their axis), and connected pairs that were never analysed.</summary>
        private static List<ConnectionUse> Connections(StructureGraph graph, LearnInput input)
        {
            var connections = new List<ConnectionUse>();

            foreach (var named in input.Components.GroupBy(c => DesignRules.ComponentKey(c.Name, c.Number), StringComparer.Ordinal).ToList())
            {
                // The commonest trimmed spelling among components sharing a key names the group;
                // ties go to the ordinally smallest, so the label is the same on every run.
                var spelling = named.GroupBy(c => c.Name.Trim(), StringComparer.Ordinal)
                    .OrderByDescending(n => n.Count())
                    .ThenBy(n => n.Key, StringComparer.Ordinal)
                    .First().Key;
                var label = DesignRules.ComponentLabel(spelling, named.First().Number);
                connections.Add(new ConnectionUse
                {
                    Label = label,
                    Kind = "component",
                    Count = named.Count(),
                    JointTypes = graph.Edges.Where(e => e.Components.Contains(label))
                        .Select(e => e.Type).Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).Take(5).ToList()
                });
            }

            // Connected component-free pairs, grouped by axis: where every pair on an axis is verbatim and they all agree on one
            // connection, that connection is the axis's recipe. Unconnected pairs on such an axis take the same recipe.
            var sameRecipe = graph.Edges
                .Where(e => e.Analysed && e.Components.Count == 0 && e.Connected && e.Kind != "free")
                .GroupBy(AxisKey, StringComparer.Ordinal)
                .Where(g => g.All(IsByHandOnly) && g.Select(e => e.Connection).Distinct(StringComparer.Ordinal).Count() == 1)
                .ToDictionary(g => g.Key, g => g.First().Connection, StringComparer.Ordinal);
            var inferred = new Dictionary<StructureEdge, string>();
            // Only unconnected, component-free, non-free pairs on an axis that has a recipe get
            // one. Pairs on axes whose connected pairs disagree, or include a non-verbatim pair,
            // stay unconnected.
            foreach (var pair in graph.Edges.Where(e => e.Analysed && e.Components.Count == 0 && e.Kind != "free" && !e.Connected
                                                        && sameRecipe.ContainsKey(AxisKey(e))))
            {
                inferred[pair] = sameRecipe[AxisKey(pair)];
            }

            // Pooled by recipe, asserted and inferred alike; when some were inferred, Analysed says how many were asserted.
            foreach (var recipe in graph.Edges.Where(IsByHandOnly).Select(e => (Edge: e, Connection: e.Connection, Asserted: true))
                .Concat(inferred.Select(kv => (Edge: kv.Key, Connection: kv.Value, Asserted: false)))
                .GroupBy(x => x.Connection, StringComparer.Ordinal))
            {
                var assertedCount = recipe.Count(x => x.Asserted);
                connections.Add(new ConnectionUse
                {
                    Label = recipe.Key.Substring("by hand: ".Length),
                    Kind = "by hand",
                    Count = recipe.Count(),
                    Analysed = assertedCount >= recipe.Count() ? (int?)null : assertedCount,
                    JointTypes = recipe.Select(x => x.Edge.Type).Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).Take(5).ToList()
                });
            }

            // Pairs whose joint never got analysed - they still touch, but the bolts are unknown, so the agent needs to be
            // told, not silently see nothing.
            foreach (var notAnalysed in graph.Edges.Where(e => !e.Analysed && e.Connected && e.Kind != "free")
                .GroupBy(e => e.Connection, StringComparer.Ordinal))
            {
                connections.Add(new ConnectionUse
                {
                    Label = notAnalysed.Key,
                    Kind = "not analysed",
                    Count = notAnalysed.Count(),
                    JointTypes = notAnalysed.Select(e => e.Type).Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).Take(5).ToList()
                });
            }

            // Most common first, then ordinally by label, so equal counts keep a fixed order.
            return connections.OrderByDescending(c => c.Count).ThenBy(c => c.Label, StringComparer.Ordinal).ToList();
        }

        /// <summary>Members named on any pair that is not free ("listed"), and those named on a connected pair ("joined").</summary>
        private static (HashSet<int> Listed, HashSet<int> Joined) MembersTouchingOthers(StructureGraph graph)
        {
            var listed = new HashSet<int>();
            var joined = new HashSet<int>();
            foreach (var p in graph.Edges.Where(e => e.Kind != "free"))
            {
                // The secondary id is added only when present, so a pair may name two, three or
                // four members, and some of them may repeat.
                foreach (var id in new[] { p.PrimaryId, p.Source, p.Target }.Concat(p.SecondaryId is int s ? new[] { s } : new int[0]))
                {
                    listed.Add(id);
                    if (p.Connected)
                    {
                        joined.Add(id);
                    }
                }
            }

            // Members sitting on concrete count as listed.
            listed.UnionWith(graph.OnConcrete);
            return (listed, joined);
        }

        /// <summary>What is left to do: column feet with no base detail, pairs with nothing joining them, member ends that meet
        /// nothing, and members never referenced at all - one item per such member, counting its points.</summary>
        private static List<UnfinishedItem> Unfinished(StructureGraph graph)
        {
            var found = MembersTouchingOthers(graph);
            // Members with an end outside scope are treated as referenced, so they are never
            // reported as isolated.
            found.Listed.UnionWith(graph.EndsOutsideScope.Select(x => x.Node));

            var items = new List<UnfinishedItem>();
            var isolated = new SortedDictionary<int, UnfinishedItem>();

            void AddIsolatedPoint(int id)
            {
                if (!isolated.TryGetValue(id, out var item))
                {
                    isolated[id] = item = new UnfinishedItem
                    {
                        Kind = "isolated",
                        Text = $"member {id} is never referenced at all - check nothing was left out",
                        Ids = new List<int> { id },
                        Line = FormatLine(graph, id)
                    };
                }

                // A member reached through several feet or free ends stays one item; only its
                // point count grows.
                item.IsolatedPointCount++;
            }

            // Non-free pairs come before column feet, and both run in member order, so the item
            // order is stable. Crossing pairs are never reported as unconnected.
            foreach (var pair in graph.Edges.Where(e => !e.Connected && e.Type != "crossing").OrderBy(e => e.Kind == "free" ? 1 : 0).ThenBy(e => e.SecondaryId ?? e.PrimaryId))
            {
                // A free pair is a column foot: isolated when the member is listed nowhere, otherwise a missing base.
                if (pair.Kind == "free")
                {
                    // A column foot counts as isolated only when the member sits on no other
                    // non-free pair, on no concrete and on no end outside scope.
                    if (!found.Listed.Contains(pair.PrimaryId))
                    {
                        AddIsolatedPoint(pair.PrimaryId);
                    }
                    else
                    {
                        items.Add(new UnfinishedItem
                        {
                            Kind = "noBase",
                            Text = $"{pair.Name}: no base plate, component, bolt or weld at the column foot",
                            Ids = new List<int> { pair.PrimaryId },
                            Line = FormatLine(graph, pair.PrimaryId),
                            At = pair.At
                        });
                    }

                    continue;
                }

                var member = pair.SecondaryId ?? pair.PrimaryId;
                var names = (pair.SecondaryId is int ? FormatLine(graph, member) + " to " + FormatLine(graph, pair.PrimaryId) : FormatLine(graph, pair.PrimaryId));
                items.Add(new UnfinishedItem
                {
                    Kind = "noConnection", Text = $"{pair.Name}: nothing joins them (no component, bolt, weld or shared assembly)",
                    Ids = new[] { member, pair.PrimaryId }.Distinct().ToList(), Line = names,
                    At = pair.At,
                    MembersConnectElsewhere = found.Joined.Contains(pair.PrimaryId) && found.Joined.Contains(member)
                });
            }

            // Chord-split free ends are skipped on members with a hip-lean role; all other free
            // ends are reported.
            foreach (var end in graph.FreeEnds.Where(f => f.At != IntersectionFacts.ChordSplit || !IsHipLean(graph, f.MemberId)).OrderBy(f => f.MemberId))
            {
                if (!found.Listed.Contains(end.MemberId))
                {
                    AddIsolatedPoint(end.MemberId);
                }
                else
                {
                    items.Add(new UnfinishedItem
                    {
                        Kind = end.Type == "free brace end" ? "freeBraceEnd" : "freeBeamEnd",
                        Text = $"{end.Name}: the end meets no other member", Ids = new List<int> { end.MemberId },
                        Line = FormatLine(graph, end.MemberId), At = end.At
                    });
                }
            }

            static bool IsHipLean(StructureGraph graph, int memberId) => HipLeanRole(graph, memberId) != null;
            // Isolated items go last, in ascending member id because the dictionary is sorted.
            items.AddRange(isolated.Values);
            return items;
        }

        /// <summary>Up to max items, taken round-robin across the kinds so no one kind fills the list on its own. A list that
        /// already fits comes back whole.</summary>
        internal static List<UnfinishedItem> FairShare(List<UnfinishedItem> items, int max)
        {
            if (items.Count <= max)
            {
                // A copy is returned even when nothing is dropped, so the caller may change the
                // list without touching the input.
                return items.ToList();
            }

            var queues = items.GroupBy(x => x.Kind, StringComparer.Ordinal).Select(g => new Queue<UnfinishedItem>(g)).ToList();
            var picked = new List<UnfinishedItem>();
            // Each pass takes at most one item from every kind that still has items, in first-seen
            // kind order. With max 5 and kinds A (4 items), B (1) and C (3), the picks are A, B,
            // C, A, C.
            while (picked.Count < max && queues.Any(q => q.Count > 0))
            {
                foreach (var q in queues.Where(q => q.Count > 0))
                {
                    // Stops partway through a pass, so the kinds seen first get the spare places
                    // when max is not a multiple of the kind count.
                    if (picked.Count >= max)
                    {
                        break;
                    }

                    picked.Add(q.Dequeue());
                }
            }

            return picked;
        }

        /// <summary>The noun for a group's count, singular when the group holds one item (the per-kind nouns, so "freeBeamEnd" reads
        /// as "free beam end" the way the agent writes it, not as a camelCase key).</summary>
        private static string UnfinishedNoun(string kind, int count)
        {
            var one = count == 1;
            switch (kind)
            {
                case "noConnection":
                    return one ? "joint with nothing joining the pair" : "joints with nothing joining the pair";
                case "noBase":
                    return one ? "column base with no base detail" : "column bases with no base detail";
                case "freeBeamEnd":
                    return one ? "free beam end" : "free beam ends";
                case "freeBraceEnd":
                    return one ? "free brace end" : "free brace ends";
                // Any kind with no case of its own, including "isolated", gets the isolated-part
                // wording.
                default:
                    return one ? "isolated part touching nothing (probably a test or reference part, not an unfinished joint)"
                        : "isolated parts touching nothing (probably test or reference parts, not unfinished joints)";
            }
        }

        /// <summary>The unfinished items in groups - one per kind, in the agent's priority order. Each group carries the count, the line
        /// most of its items sit on, up to two example places, and the member ids so the lot can be worked on at once.</summary>
        internal static List<UnfinishedGroup> GroupUnfinished(List<UnfinishedItem> items)
        {
            var inv = CultureInfo.InvariantCulture;
            var groups = new List<UnfinishedGroup>();
            // Kinds missing from UnfinishedKindOrder are never grouped, so any new item kind must
            // be added there too.
            foreach (var kind in UnfinishedKindOrder)
            {
                var inKind = items.Where(i => i.Kind == kind).ToList();
                if (inKind.Count == 0)
                {
                    continue;
                }

                // The commonest line leads; ties go to the ordinally smallest line, so the summary
                // is the same on every run.
                var byLine = inKind.GroupBy(i => i.Line, StringComparer.Ordinal)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key, StringComparer.Ordinal)
                    .ToList();

                // Examples come from the commonest line, items whose members connect elsewhere first.
                var examples = byLine[0].OrderByDescending(i => i.MembersConnectElsewhere ? 1 : 0)
                    .Where(i => i.At.Length > 0)
                    .Select(i => i.At)
                    .Distinct(StringComparer.Ordinal).Take(2).ToList();
                var text = inKind.Count.ToString(inv) + " " + UnfinishedNoun(kind, inKind.Count);
                var parts = new List<string>();
                if (byLine[0].Key.Length > 0)
                {
                    // "mostly" is added only when the group's items sit on more than one line.
                    parts.Add((byLine.Count > 1 ? "mostly " : string.Empty) + byLine[0].Key);
                }

                if (examples.Count > 0)
                {
                    parts.Add("e.g. " + string.Join(", ", examples));
                }

                if (parts.Count > 0)
                {
                    text += " (" + string.Join(", ", parts) + ")";
                }

                groups.Add(new UnfinishedGroup
                {
                    Kind = kind, Count = inKind.Count, Text = text, Examples = examples,
                    Ids = inKind.SelectMany(i => i.Ids).Distinct().Take(MaxUnfinishedListed).ToList()
                });
            }

            return groups;
        }

        /// <summary>The model's main systems in one sentence, from the member counts. Null for a small model or when there is nothing
        /// of the kind there - only the kinds the model has are named.</summary>
        private static string SystemsText(StructureFacts f)
        {
            // A model with eight member lines or fewer has no systems worth naming.
            if (f.MemberLines.Count <= 8)
            {
                return null;
            }

            var inv = CultureInfo.InvariantCulture;
            var counts = f.Counts;
            var found = new List<string>();
            if (counts.Columns > 0)
            {
                var frame = "frames of " + V(counts.Columns, "column", "columns") + " (" + Lay("column") + ")";
                var with = new List<string>();
                if (counts.PrimaryBeams > 0)
                {
                    with.Add(V(counts.PrimaryBeams, "primary beam", "primary beams") + " (" + Lay("primary beam") + ")");
                }

                if (counts.Rafters > 0)
                {
                    with.Add(V(counts.Rafters, "rafter", "rafters") + " (" + Lay("rafter") + ")");
                }

                found.Add(frame + (with.Count > 0 ? " with " + string.Join(" and ", with) : string.Empty));
            }

            if (counts.CraneGirders > 0)
            {
                var girder = f.MemberLines.Where(l => l.Role == "crane girder" && l.Kind == null).OrderByDescending(l => l.Count).FirstOrDefault();
                // The level is taken only from the most numerous crane girder line with no Kind,
                // and only when it has non-empty Levels.
                found.Add(V(counts.CraneGirders, "crane girder", "crane girders") + " (" + Lay("crane girder") + (girder is { Levels.Length: > 0 } ? " at " + girder.Levels : string.Empty) + ")");
            }

            if (counts.Trusses > 0)
            {
                var families = f.Trusses.OrderByDescending(t => t.Count).Take(2).Select(Family).ToList();
                // Only the two largest truss families are named, and "; ..." shows that more
                // exist.
                found.Add(V(counts.Trusses, "truss", "trusses") + " (" + string.Join("; ", families) + (f.Trusses.Count > 2 ? "; ..." : string.Empty) + ")");
            }

            if (counts.Purlins > 0)
            {
                found.Add(V(counts.Purlins, "purlin", "purlins") + " (" + Lay("purlin") + ")");
            }

            var bracing = new List<string>();
            if (counts.Braces > 0)
            {
                bracing.Add(V(counts.Braces, "brace", "braces") + " (" + Lay("brace") + ")");
            }

            if (counts.RodBraces > 0)
            {
                bracing.Add(V(counts.RodBraces, "rod brace", "rod braces") + " (" + Lay("rod brace") + ")");
            }

            if (counts.FlyBraces > 0)
            {
                bracing.Add(V(counts.FlyBraces, "fly brace", "fly braces") + " (" + Lay("fly brace") + ")");
            }

            if (bracing.Count > 0)
            {
                found.Add("bracing: " + string.Join(", ", bracing));
            }

            if (counts.SecondaryBeams > 0)
            {
                found.Add(V(counts.SecondaryBeams, "secondary beam", "secondary beams") + " (" + Lay("secondary beam") + ")");
            }

            // Beams not counted under any role above.
            var otherBeam = counts.Beams - counts.PrimaryBeams - counts.SecondaryBeams - counts.Purlins - counts.Rafters - counts.CraneGirders;
            if (otherBeam > 0)
            {
                found.Add(V(otherBeam, "other beam", "other beams") + " (" + Lay("beam") + ")");
            }

            // Concrete is named by its count only, as left out.
            if (f.Concrete is ConcreteFacts c)
            {
                found.Add("concrete: " + V(c.Total, "part", "parts") + " (left out)");
            }

            if (found.Count == 0)
            {
                return null;
            }

            return "Main systems: " + string.Join("; ", found) + ".";

            string V(int n, string one, string many) => n.ToString(inv) + " " + (n == 1 ? one : many);
            // The sections of a role's member lines, the most numerous first.
            string Lay(string role)
            {
                var lines = f.MemberLines.Where(l => l.Role == role).OrderByDescending(l => l.Count).ToList();
                return lines.Count == 0 ? "sections not listed" : string.Join(", ", lines.Take(3).Select(l => l.Profile)) + (lines.Count > 3 ? ", ..." : string.Empty);
            }
        }

    }
}
