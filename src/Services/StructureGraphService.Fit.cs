/*
 * Chooses which nodes, edges and steps of a structure graph query result to return so that the
 * JSON stays near the request's MaxChars. Fit handles ordinary queries: it keeps steps up to a
 * third of the budget, adds edges in query order together with the in-scope nodes they touch, and
 * then fills the remaining room with edgeless nodes. A full-model page, meaning "all" mode with a
 * known total, goes to FitPage, which keeps whole nodes with their outgoing edges and sets the
 * result's NextOffset. Both paths blank recipe signatures, drop recipe text unless it was asked
 * for, and build a note describing what was left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services
{
    // Result fitting for structure graph queries.
    internal static class StructureGraphFit
    {
        public static (Dictionary<string, JsonGraphNodeDto> nodes, List<JsonGraphEdgeDto> edges, List<string> steps, string note)
            Fit(StructureGraph graph, GraphQueryResult result, StructureGraphQueryRequest query)
        {
            // The payload size is estimated as the sum of the sizes of the serialized pieces plus
            // small fixed extras.
            int Size(object by) => JsonSerializer.Serialize(by, ToolJson.Options).Length;

            // A full-model page is cut by whole nodes, each with the edges that start at it.
            if (result.Mode == "all" && result.TotalNodes != null)
                return FitPage(graph, result, query, Size);

            int budget = query.MaxChars;

            // Steps first: they are the answer, kept whole up to a third of the budget.
            var steps = new List<string>();
            int stepChars = 0;
            foreach (var step in result.Steps)
            {
                int size = Size(step) + 1;
                // The first step is always kept, even if it exceeds a third of the budget.
                // Example: with a budget of 9000 and steps of 2000 characters, the first step
                // costs 2001; adding the second would reach 4002, which is more than 3000, so the
                // loop stops.
                if (steps.Count > 0 && stepChars + size > budget / 3) break;
                steps.Add(step); stepChars += size;
            }
            // A fixed 1500 is taken off, in addition to what the steps used.
            budget -= stepChars + 1500;

            // Then edges in query order, each with the nodes it needs, until one does not fit.
            var nodes = new Dictionary<string, JsonGraphNodeDto>(StringComparer.Ordinal);
            var edges = new List<JsonGraphEdgeDto>();
            var inScope = new HashSet<int>(result.NodeIds);
            foreach (var source in result.Edges)
            {
                var edge0 = source;
                // Edits go to the copy from ShallowCopy instead of source. The signature is
                // blanked whenever recipe data is present.
                if (source.Recipe != null || source.RecipeSignature != null)
                {
                    var copy = source.ShallowCopy();
                    copy.RecipeSignature = null;
                    if (!query.IncludeRecipes) copy.Recipe = null;
                    edge0 = copy;
                }
                // Endpoints are written as node keys, and the fifth argument is true only for the
                // bearsOn and fixedTo relations.
                var edge = new JsonGraphEdgeDto(edge0.Key, StructureGraphQuery.NodeKey(edge0.Source),
                    StructureGraphQuery.NodeKey(edge0.Target), edge0.Relation,
                    edge0.Relation is "bearsOn" or "fixedTo", edge0.Name, edge0);

            var toAdd = new List<(string key, JsonGraphNodeDto node)>();
            int setup = Size(edge);
                // Only endpoints in the query's node set that have not yet been emitted get a node
                // entry. The toAdd check stops an edge whose source and target are the same from
                // adding that node twice.
                foreach (int id in new[] { edge0.Source, edge0.Target })
                {
                    var key = StructureGraphQuery.NodeKey(id);
                    if (!nodes.ContainsKey(key) && !toAdd.Any(a => a.key == key)
                        && inScope.Contains(id))
                    {
                        var dto = Node(id);
                        if (dto != null)
                        {
                            toAdd.Add((key, dto));
                            // The key length plus 4 covers the key as written in the node object.
                            setup += Size(dto) + key.Length + 4;
                        }
                    }
                }
                // The first edge is always taken. After that, the first edge that does not fit
                // ends the loop, so no later edge is tried, even a smaller one.
                if (edges.Count > 0 && setup > budget) break;
                edges.Add(edge); budget -= setup;
                // Nodes are committed only once their edge is accepted, so a rejected edge leaves
                // no nodes behind.
                foreach (var (key, dto) in toAdd) nodes[key] = dto;
            }

            // A local function can be called before its declaration. It returns null for ids that
            // are not in graph.Nodes.
            JsonGraphNodeDto Node(int id)
            {
                if (!graph.Nodes.TryGetValue(id, out var node)) return null;
                return new JsonGraphNodeDto(node.Description, node);
            }

            // Connected nodes have edges; an edgeless node rides along while room remains.
            foreach (int id in result.NodeIds.Where(graph.Nodes.ContainsKey))
            {
                var key = StructureGraphQuery.NodeKey(id);
                if (nodes.ContainsKey(key)) continue;
                var dto = Node(id);
                int cost = Size(dto) + key.Length + 4;
                // An oversize node is skipped rather than ending the loop, so smaller nodes later
                // in the list can still fit.
                if (nodes.Count > 0 && cost > budget) continue;
                nodes[key] = dto; budget -= cost;
            }

            var omitted = new List<string>();
            if (result.Edges.Count > edges.Count) omitted.Add(result.Edges.Count - edges.Count + " of " + result.Edges.Count + " edge(s)");
            // Only ids present in the graph can become entries, so they alone are counted here;
            // the message's total uses the full NodeIds count.
            int omittedNodes = result.NodeIds.Count(graph.Nodes.ContainsKey) - nodes.Count;
            if (omittedNodes > 0) omitted.Add(omittedNodes + " of " + result.NodeIds.Count + " node(s)");
            if (result.Steps.Count > steps.Count) omitted.Add((result.Steps.Count - steps.Count) + " of " + result.Steps.Count + " step(s)");
            string note = omitted.Count == 0 ? null
                : "Left out to stay under maxChars " + query.MaxChars + ": " + string.Join(", ", omitted) +
                  " (whole entries; nodeCount/edgeCount are the totals). " +
                  "Raise maxChars (up to " + 400000 + "), use mode neighbours/path" +
                  (query.IncludeDetails ? ", a narrower scope or includeDetails=false." : " or a narrower scope.");
            // This part is added whenever recipe text was withheld, even if nothing else was cut.
            if (!query.IncludeRecipes && result.Edges.Any(e => e.Recipe != null))
                note = (note == null ? string.Empty : note + " ") + "Edge recipe text is left out (includeRecipes=true adds it); the recipe signature is never sent.";

            return (nodes, edges, steps, note);
        }

        private static (Dictionary<string, JsonGraphNodeDto> nodes, List<JsonGraphEdgeDto> edges, List<string> steps, string note)
            FitPage(StructureGraph graph, GraphQueryResult result, StructureGraphQueryRequest query, Func<object, int> size)
        {
            // A page keeps no steps, so the whole budget minus 1500 goes to nodes and edges.
            int budget = query.MaxChars - 1500;
            var nodes = new Dictionary<string, JsonGraphNodeDto>(StringComparer.Ordinal);
            var edges = new List<JsonGraphEdgeDto>();
            // An edge whose source is not in NodeIds is never sent on this path.
            var byEdge = result.Edges.GroupBy(e => e.Source).ToDictionary(g => g.Key, g => g.ToList());
            int kept = 0;
            foreach (int id in result.NodeIds)
            {
                // Ids missing from the graph count as kept at no cost, so paging moves past them.
                if (!graph.Nodes.TryGetValue(id, out var node)) { kept++; continue; }
                string key = StructureGraphQuery.NodeKey(id);
                var nodeDto = new JsonGraphNodeDto(node.Description, node);
                int cost = size(nodeDto) + key.Length + 4;
                var perNode = new List<JsonGraphEdgeDto>();
                foreach (var source in byEdge.TryGetValue(id, out var list) ? list : new List<StructureEdge>())
                {
                    var edge0 = source;
                    if (source.Recipe != null || source.RecipeSignature != null)
                    {
                        var copy = source.ShallowCopy();
                        copy.RecipeSignature = null;
                        if (!query.IncludeRecipes) copy.Recipe = null;
                        edge0 = copy;
                    }
                    var edge = new JsonGraphEdgeDto(edge0.Key, StructureGraphQuery.NodeKey(edge0.Source),
                        StructureGraphQuery.NodeKey(edge0.Target), edge0.Relation,
                        edge0.Relation is "bearsOn" or "fixedTo", edge0.Name, edge0);
                    cost += size(edge) + 1;
                    perNode.Add(edge);
                }
                // The first node's block is always taken, and the first block that does not fit
                // ends the page.
                if (kept > 0 && cost > budget) break;
                nodes[key] = nodeDto; edges.AddRange(perNode); budget -= cost; kept++;
            }
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            int offset = result.Offset ?? 0;
            int total = result.TotalNodes ?? result.NodeIds.Count;
            // Example: offset 100, kept 40 and total 500 give next 140, while offset 480, kept 20
            // and total 500 give null.
            int? next = offset + kept >= total ? (int?)null : offset + kept;
            // Written back into the caller's result object.
            result.NextOffset = next;

            // The page reports its own stretch by position in the whole node list.
            string note = null;
            // The first branch covers a page cut short by the budget, the second a page that fit
            // but has more nodes after it, and the third the final page.
            if (kept < result.NodeIds.Count)
                note = "Nodes " + (offset + 1).ToString(inv) + "-" + (offset + kept).ToString(inv) + " of "
                    + total.ToString(inv) + ": this page holds " + kept.ToString(inv) + " of the "
                    + result.NodeIds.Count.ToString(inv) + " node(s) asked for (limit)"
                    + ", to stay under maxChars " + query.MaxChars.ToString(inv)
                    + " (whole nodes with the edges that start at them). Next page: offset=" + (next ?? total).ToString(inv)
                    + " (or raise maxChars, up to " + 400000.ToString(inv)
                    + (query.IncludeDetails ? ", or includeDetails=false).": ").");
            else if (next != null)
                note = "Nodes " + (offset + 1).ToString(inv) + "-" + (offset + kept).ToString(inv) + " of "
                    + total.ToString(inv) + "; next page: offset=" + next.Value.ToString(inv) + ".";
            else if (kept > 0)
                note = "Nodes " + (offset + 1).ToString(inv) + "-" + (offset + kept).ToString(inv) + " of "
                    + total.ToString(inv) + ": the last page.";
            if (!query.IncludeRecipes && result.Edges.Any(e => e.Recipe != null))
                note = (note == null ? string.Empty : note + " ") + "Edge recipe text is left out (includeRecipes=true adds it); the recipe signature is never sent.";

            return (nodes, edges, new List<string>(), note);
        }
    }
}
