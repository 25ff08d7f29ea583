/*
 * Answers questions about a structure held as a graph of member nodes joined by joint edges, with
 * node 0 standing for the foundation and detail parts linked to their members by separate detail
 * edges. Find and Member turn a caller's identifier into a starting member. All pages through the
 * whole graph, Neighbours widens out by joint hops, Path finds the chain with the fewest joints
 * between two members, and Supports and AffectedBy follow load relations down or up through Chain.
 * Each query returns a GraphQueryResult with node ids, edges, notes and a one-line summary, and
 * Step turns one edge into a line of text. Neighbours and Chain throw rather than trim when the
 * set they gather exceeds MaxNodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Walks the joint graph.
    /// </summary>
    public static class StructureGraphQuery
    {
        // depth counts joints crossed. The cap exists because the send must fit the context window, not to save the program work.
        public const int MaxNodes = 2000;   //=== exempt: cap
        public const int MaxDepth = 6;   //=== exempt: cap
        /// <summary>
        /// Page size used by All when the caller gives no limit.
        /// </summary>
        public const int DefaultPageNodes = 500;   //=== exempt: default page size
        public const int MaxPageNodes = 5000;   //=== exempt: cap

        /// <summary>
        /// Id 0 is the foundation, so it gets a word key instead of a number; any other id prints
        /// in invariant culture, e.g. 42 gives "42".
        /// </summary>
        public static string NodeKey(int id)
        {
            return id == 0 ? "foundation" : id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Resolves a name or guid to a model member, or null when it is not found.</summary>
        public static StructureNode Find(StructureGraph graph, string identifier)
        {
            string text = (identifier ?? string.Empty).Trim();

            // A numeric text is tried as a node id first, but 0 is refused so the foundation can
            // never be picked this way; if that fails the text is matched against guids instead.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)
                && graph.Nodes.TryGetValue(id, out StructureNode byId) && id != 0)
            {
                return byId;
            }

            // Guids match with surrounding braces and letter case ignored, so "{a1b2}" finds a
            // node stored as "A1B2"; the first match wins, and null means nothing matched.
            return graph.Nodes.Values.FirstOrDefault(n => n.Guid != null
                && string.Equals(n.Guid.Trim('{', '}'), text.Trim('{', '}'), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A detail part is fixed to a member, so the query starts from that member and says so in a note.
        /// </summary>
        private static (int id, string note) Member(StructureGraph graph, StructureNode node)
        {
            // Only a detail whose host id is present in the graph is redirected; a detail with no
            // host, or with a host missing from the graph, starts the query itself with no note.
            if (node.Kind == "detail" && node.HostId != null && graph.Nodes.TryGetValue(node.HostId.Value, out StructureNode host))
            {
                return (node.HostId.Value, node.Description + " is a detail part; the query starts from the member it is fixed to (" + host.Description + ").");
            }

            return (node.Id, null);
        }

        private static void Cap(int count, string what, bool detailsIncluded = false)
        {
            // Exactly MaxNodes passes and one more throws. The hint about includeDetails is added
            // only when the query gathered detail parts.
            if (count <= MaxNodes)
            {
                return;
            }

            throw new ArgumentException(what + " has " + count.ToString(CultureInfo.InvariantCulture) + " nodes; the limit is "
                + MaxNodes.ToString(CultureInfo.InvariantCulture) + " per answer and the graph is never cut. Narrow the scope (guids, selection, phases, filter or gridBox)"
                + (detailsIncluded ? ", set includeDetails=false" : string.Empty) + ", lower depth, or page the whole graph with mode all (offset, limit)."); //=== exempt: limit and defaults in message
        }

        public static GraphQueryResult All(StructureGraph graph, bool includeDetails, int offset = 0, int limit = DefaultPageNodes)
        {
            // Detail nodes are dropped unless requested, and ids are sorted so that pages line up
            // between calls on the same graph.
            List<int> ids = graph.Nodes.Values.Where(n => includeDetails || n.Kind != "detail").Select(n => n.Id).OrderBy(i => i).ToList();
            // A negative offset is read as 0 and a limit below 1 as 1; the page is still empty
            // when the offset is past the last node.
            List<int> page = ids.Skip(Math.Max(0, offset)).Take(Math.Max(1, limit)).ToList();
            HashSet<int> onPage = new HashSet<int>(page);

            // Candidates are all joint edges plus, when details are included, the detail edges;
            // TotalEdges counts this whole list, not only the page.
            List<StructureEdge> candidates = graph.Edges.Concat(includeDetails ? graph.DetailEdges : new List<StructureEdge>()).ToList();
            // Position of each id on the page, used to sort the edges in node order.
            Dictionary<int, int> order = page.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);

            CultureInfo culture = CultureInfo.InvariantCulture;
            // The next page starts right after this one. Example: 1200 nodes, offset 1000, limit
            // 500 gives a page of 200 and a next start of 1200, which equals the total, so
            // NextOffset is null and paging ends.
            int nextEdgeStart = Math.Max(0, offset) + page.Count;

            // An edge is sent only on the page holding its source node, even when its target lies
            // on another page. Offset keeps the value as passed, not the clamped one.
            GraphQueryResult result = new GraphQueryResult
            {
                Mode = "all",
                NodeIds = page,
                Edges = candidates.Where(e => onPage.Contains(e.Source)).OrderBy(e => order[e.Source]).ThenBy(e => e.Key, StringComparer.Ordinal).ToList(),
                TotalNodes = ids.Count,
                TotalEdges = candidates.Count,
                Offset = offset,
                NextOffset = nextEdgeStart >= ids.Count ? (int?)null : nextEdgeStart
            };

            // The member, detail and joint-edge figures count the whole graph, while the node
            // total follows the includeDetails filter.
            result.Summary = graph.Members.Count().ToString(culture) + " member(s), " + (includeDetails ? graph.Details.Count().ToString(culture) : "0") + " detail part(s), " + graph.Edges.Count.ToString(culture) + " joint edge(s): "
                + ids.Count.ToString(culture) + " node(s) in all, sent in pages (offset, limit) in id order, each node with the edges that start at it"
                + (page.Count == 0 ? "; offset " + offset.ToString(culture) + " is past the last node." : "."); //=== exempt: offset
            return result;
        }

        public static GraphQueryResult Neighbours(StructureGraph graph, StructureNode start, int depth, bool includeDetails)
        {
            (int from, string note) = Member(graph, start);
            // seen holds every node reached so far, the start included, and becomes the result
            // set.
            HashSet<int> seen = new HashSet<int> { from };
            List<int> current = new List<int> { from };

            // One pass per hop: depth 0 returns only the start, and the loop ends early once a hop
            // adds nothing new.
            for (int hop = 0; hop < depth && current.Count > 0; hop++)
            {
                List<int> next = new List<int>();
                // The foundation is kept as a reached node but never expanded, so members that
                // stand on it are not linked to each other through it.
                foreach (int id in current.Where(i => i != 0))
                {
                    foreach (StructureEdge edge in graph.EdgesOf.TryGetValue(id, out List<StructureEdge> list) ? list : new List<StructureEdge>())
                    {
                        // Edges count both ways here: whichever end is not the current node is the
                        // neighbour.
                        int other = edge.Source == id ? edge.Target : edge.Source;
                        if (seen.Add(other))
                        {
                            next.Add(other);
                        }
                    }
                }
                current = next;
            }

            // Only joint edges with both ends reached are returned, so edges leading out from the
            // last hop are left out.
            List<StructureEdge> edges = graph.Edges.Where(e => seen.Contains(e.Source) && seen.Contains(e.Target)).ToList();
            List<int> ids = seen.ToList();

            if (includeDetails)
            {
                // Detail edges run from the detail part to its member, so matching on Target finds
                // the parts fixed to reached members.
                List<StructureEdge> plates = graph.DetailEdges.Where(e => seen.Contains(e.Target)).ToList();
                HashSet<string> keys = new HashSet<string>(edges.Select(e => e.Key), StringComparer.Ordinal);
                // A part is kept only when its Joint names a joint edge already in the result, so
                // parts on joints that lead out of the neighbourhood are dropped.
                plates = plates.Where(e => graph.Nodes.TryGetValue(e.Source, out StructureNode joint) && joint.Joint != null && keys.Contains(joint.Joint)).ToList();
                // Detail ids are appended unsorted and may repeat; the Distinct calls below remove
                // the repeats for the count and the result.
                ids.AddRange(plates.Select(e => e.Source));
                edges.AddRange(plates);
            }

            // Checked after detail parts are added, so a neighbourhood under the limit on members
            // alone can still fail once its parts are counted.
            Cap(ids.Count, "The neighbourhood", includeDetails);

            // Members leave out the start and the foundation, and skip any reached id with no node
            // entry.
            List<StructureNode> members = seen.Where(i => i != from && i != 0 && graph.Nodes.ContainsKey(i)).Select(i => graph.Nodes[i]).ToList();
            // Roles are tallied largest first, ties by role name, and made plural by adding s;
            // e.g. roles beam, beam, column give "2 beams, 1 column".
            List<string> count = members.GroupBy(n => n.Role).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Count().ToString(CultureInfo.InvariantCulture) + " " + (g.Count() == 1 ? g.Key : g.Key + "s")).ToList();
            int details = ids.Distinct().Count(i => graph.Nodes.TryGetValue(i, out StructureNode n) && n.Kind == "detail");

            // The summary states the depth asked for, not how many hops actually found members.
            string summary = members.Count.ToString(CultureInfo.InvariantCulture) + " other member(s) within " + depth + " joint(s) of " + graph.Nodes[from].Description
                + (count.Count > 0 ? " (" + string.Join(", ", count) + ")" : string.Empty)
                + (seen.Contains(0) && from != 0 ? ", and the foundation" : string.Empty)
                + (details > 0 ? "; " + details.ToString(CultureInfo.InvariantCulture) + " detail part(s) of those joints included" : string.Empty) + ".";

            return new GraphQueryResult
            {
                Mode = "neighbours",
                NodeIds = ids.Distinct().OrderBy(i => i).ToList(),
                Edges = edges,
                Notes = note == null ? new List<string>() : new List<string> { note },
                Summary = summary
            };
        }

        public static GraphQueryResult Path(StructureGraph graph, StructureNode fromNode, StructureNode toNode)
        {
            (int from, string fromNote) = Member(graph, fromNode);
            (int to, string toNote) = Member(graph, toNode);
            // Notes come only from endpoints that were detail parts redirected to their members.
            List<string> notes = new[] { fromNote, toNote }.Where(n => n != null).Select(n => n).ToList();

            // Breadth first, foundation not traversed: a column and the two beams it connects would otherwise all meet at it.
            Dictionary<int, StructureEdge> cameFrom = new Dictionary<int, StructureEdge> { [from] = null };
            // cameFrom maps each reached node to the edge it was first reached by; the start maps
            // to null, which marks where the walk back stops.
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(from);

            // The search stops as soon as the target is reached, which in breadth-first order
            // gives a chain with the fewest joints.
            while (queue.Count > 0 && !cameFrom.ContainsKey(to))
            {
                int id = queue.Dequeue();
                // Edges are tried in ordinal key order, so among equally short chains the same one
                // is found on every run. The foundation is skipped as a neighbour.
                foreach (StructureEdge edge in (graph.EdgesOf.TryGetValue(id, out List<StructureEdge> list) ? list : new List<StructureEdge>()).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    int other = edge.Source == id ? edge.Target : edge.Source;
                    if (other != 0 && !cameFrom.ContainsKey(other))
                    {
                        cameFrom[other] = edge;
                        queue.Enqueue(other);
                    }
                }
            }

            // Unreachable, for example when the only link runs through the foundation: the result
            // keeps both endpoints and no edges.
            if (!cameFrom.ContainsKey(to))
            {
                return new GraphQueryResult { Mode = "path", NodeIds = new[] { from, to }.Distinct().ToList(), Notes = notes,
                    Summary = "No chain of joints joins " + graph.Nodes[from].Description + " and " + graph.Nodes[to].Description + " in this scope." };
            }

            List<StructureEdge> chain = new List<StructureEdge>();
            List<int> ids = new List<int> { to };
            // Walks back from the target along cameFrom, stepping to the far end of each edge
            // until the start's null entry; the reversals then make both lists run from start to
            // target. When start and target are the same member the loop never runs and the chain
            // has 0 joints.
            for (int id = to; cameFrom[id] != null; )
            {
                StructureEdge edge = cameFrom[id];
                chain.Add(edge);
                id = edge.Source == id ? edge.Target : edge.Source;
                ids.Add(id);
            }
            chain.Reverse();
            ids.Reverse();

            return new GraphQueryResult
            {
                Mode = "path",
                NodeIds = ids,
                Edges = chain,
                Steps = chain.Select(Step).ToList(),
                Notes = notes,
                Summary = chain.Count + " joint(s) from " + graph.Nodes[from].Description + " to " + graph.Nodes[to].Description + "."
            };
        }

        /// <summary>
        /// Follows what carries the member, the way loads go down. It crosses a joint only where the relation
        /// carries a direction or joins members that act as one, so it may stop where a person would continue.
        /// </summary>
        public static GraphQueryResult Supports(StructureGraph graph, StructureNode start)
        {
            return Chain(graph, start, true);
        }

        /// <summary>What bears on the member, directly or through others: what is affected if it moves or changes.</summary>
        public static GraphQueryResult AffectedBy(StructureGraph graph, StructureNode start)
        {
            return Chain(graph, start, false);
        }

        /// <summary>
        /// Only reached for edges of relation connected: crossing members get their own reason and
        /// every other connected pair gets the gravity one.
        /// </summary>
        private static string NotFollowedWhy(StructureEdge e)
        {
            return e.Type == "crossing" ? "members crossing each other: no load direction" : "ambiguous pair with no gravity rule: neither is a column under the other";
        }

        private static GraphQueryResult Chain(StructureGraph graph, StructureNode start, bool forward)
        {
            (int from, string note) = Member(graph, start);

            // visited holds the start and every node the walk enters; chain holds each followed
            // edge once.
            HashSet<int> visited = new HashSet<int> { from };
            List<StructureEdge> chain = new List<StructureEdge>();
            List<StructureEdge> notFollowed = new List<StructureEdge>();
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(from);

            while (queue.Count > 0)
            {
                int id = queue.Dequeue();
                foreach (StructureEdge edge in (graph.EdgesOf.TryGetValue(id, out List<StructureEdge> list) ? list : new List<StructureEdge>()).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    int? next;
                    // bearsOn is directed: forward goes from the member that bears to the one
                    // carrying it, backward the reverse. The three relations below join members
                    // that act as one and are crossed either way.
                    switch (edge.Relation)
                    {
                        case "bearsOn":
                            next = forward && edge.Source == id ? (int?)edge.Target
                                : !forward && edge.Target == id ? (int?)edge.Source : null;
                            break;

                        case "spliced":
                        case "withinTruss":
                        case "sharedBase":
                            next = edge.Source == id ? edge.Target : edge.Source;
                            break;

                        default:
                            next = null;
                            break;
                    }

                    // Any other relation stops the walk there; connected edges are kept so the
                    // notes can say why they were not followed.
                    if (next == null)
                    {
                        if (edge.Relation == "connected")
                        {
                            notFollowed.Add(edge);
                        }
                        continue;
                    }

                    // A followed edge joins the chain even when its far end was reached before, so
                    // converging routes all show; the check only stops an edge crossed both ways
                    // from being added again from its other end.
                    if (!chain.Contains(edge))
                    {
                        chain.Add(edge);
                    }

                    // Each node is queued once, which ends the walk on cycles.
                    if (visited.Add(next.Value))
                    {
                        queue.Enqueue(next.Value);
                    }
                }
            }

            // Checked after the full walk, so the set is never trimmed; the detail hint is never
            // shown for these chains.
            Cap(visited.Count, forward ? "The support chain" : "The set of members bearing on it", false);

            List<string> notes = new List<string>();
            if (note != null)
            {
                notes.Add(note);
            }
            // At most 10 unfollowed joints are listed, repeats removed.
            notes.AddRange(notFollowed.Distinct().Take(10).Select(e => "Not followed: " + e.Name + " (" + NotFollowedWhy(e) + ")."));

            // A sharedBase edge is two columns side by side on one base; it is followed both ways, so say so explicitly.
            int twins = chain.Count(e => e.Relation == "sharedBase");
            if (twins > 0)
            {
                notes.Add("Followed both ways: " + twins.ToString(CultureInfo.InvariantCulture) + " pair(s) of twin columns side by side on one base (ambiguous as a pair, but one support: what one carries reaches the base through either).");
            }

            // Name each truss the chain passes through: the joints inside a truss are followed both ways.
            foreach (string truss in visited.Select(g => graph.Nodes.TryGetValue(g, out StructureNode n) ? n.Truss : null).Where(t => t != null).Distinct(StringComparer.Ordinal).Take(10))
            {
                // Truss names are compared ordinally, up to 10 of them; shape and span are added
                // only when a TrussInfo with that name exists.
                TrussInfo supergirder = graph.Trusses.FirstOrDefault(t => t.Name == truss);
                notes.Add("Through truss " + truss + (supergirder == null ? string.Empty : " (" + supergirder.Shape + ", span " + GridLocator.Span(supergirder.SpanMm) + " m)")
                    + ": the joints inside a truss are followed both ways, so all its members are in the chain.");
            }

            string description = graph.Nodes[from].Description;
            // The foundation counts as reached when the walk entered node 0.
            bool reaches = visited.Contains(0);
            // ends counts reached members that the graph marks as continuing beyond the scope that
            // was read.
            int ends = visited.Count(g => graph.ContinuesOutside(g));
            // Appended only when the chain is not empty; an empty chain gets its own wording for
            // supports outside the scope.
            string weakest = ends > 0 ? "; it continues outside the scope at " + ends.ToString(CultureInfo.InvariantCulture) + " member(s) (not read)" : string.Empty;

            GraphQueryResult result = new GraphQueryResult
            {
                Mode = forward ? "supports" : "affectedBy",
                NodeIds = visited.ToList(),
                Edges = chain,
                Steps = chain.Select(e => Step(e)).ToList(),
                ReachesFoundation = forward ? (bool?)reaches : null,
                Notes = notes
            };

            // The member count leaves out the start and, when reached, the foundation. Example: a
            // beam bears on a column that bears on the foundation, so visited is 3 and the chain
            // is 2, giving "carried through 2 joint(s) by 1 member(s), down to the foundation".
            result.Summary = forward
                ? chain.Count == 0
                    ? (ends > 0
                        ? "Nothing in the scope carries " + description + ": its supports are outside the scope (not read)."
                        : "Nothing found that carries " + description + ": no joint where it bears on another member, and no column base under it.")
                    : description + " is carried through " + chain.Count + " joint(s) by " + (visited.Count - 1 - (reaches ? 1 : 0)) + " member(s)" + (reaches ? ", down to the foundation" + weakest + "." : "; the chain does NOT reach a column base on the foundation in this scope" + weakest + ".")
                : chain.Count == 0 ? "Nothing bears on " + description + "."
                : (visited.Count - 1) + " member(s) bear on " + description + ", directly or through others (" + chain.Count + " joint(s)); they are affected if it moves or changes.";
            return result;
        }

        /// <summary>One joint as a line: its key and name, what it joins, and how it is connected.</summary>
        public static string Step(StructureEdge e)
        {
            // A joint without a connection is flagged in capitals in place of its connection text.
            string connection = e.Connected ? e.Connection : "NOT CONNECTED";
            string what;
            switch (e.Relation)
            {
                case "bearsOn":
                    // Target 0 is named as the foundation; the other relations print both ids as
                    // they are.
                    what = e.Source.ToString(CultureInfo.InvariantCulture) + " bears on " + (e.Target == 0 ? "the foundation" : e.Target.ToString(CultureInfo.InvariantCulture));
                    break;
                case "spliced":
                    what = e.Source.ToString(CultureInfo.InvariantCulture) + " spliced to " + e.Target.ToString(CultureInfo.InvariantCulture);
                    break;
                case "withinTruss":
                    what = e.Source.ToString(CultureInfo.InvariantCulture) + " and " + e.Target.ToString(CultureInfo.InvariantCulture) + " in one truss";
                    break;
                case "sharedBase":
                    what = e.Source.ToString(CultureInfo.InvariantCulture) + " and " + e.Target.ToString(CultureInfo.InvariantCulture) + " stand on one base";
                    break;
                default:
                    what = e.Source.ToString(CultureInfo.InvariantCulture) + " meets " + e.Target.ToString(CultureInfo.InvariantCulture);
                    break;
            }

            // Ambiguous edges get a suffix; for sharedBase it says the twin columns are taken as
            // one support, matching how Chain crosses them both ways.
            return e.Key + ": " + e.Name + " (" + what + "; " + connection
                + (!e.Ambiguous ? string.Empty : (e.Relation == "sharedBase" ? "; ambiguous pair: twin columns on one base, taken as one support" : "; ambiguous pair")) + ")";
        }
    }
}
