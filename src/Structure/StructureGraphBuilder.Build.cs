using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// One model into one <see cref="StructureGraph"/>, reusing the crawl the
    /// learn pipeline has walked: the member identifications ride on the learn
    /// input, the joints on the learn's JointScan (the very joints OBDEDOR-Learn re-
    /// walks), their positions to a nearest grid label, their forms to
    /// <see cref="JointRecipeBuilder"/>'s outcomes. Members, joints, bases, the
    /// concrete footings and the model's duty (cladding, rods) are grouped here.
    /// </summary>
    public static partial class StructureGraphBuilder
    {
        /// <summary>
        /// Builds the graph in a fixed order: members left out, joints found, concrete gathered,
        /// joints refined and analysed, edges and bases made, fixity inferred, then roles and
        /// names; later steps read what earlier ones set, so the order matters.
        /// </summary>
        public static StructureGraph Build(LearnInput input, GridLocator grid, StructureBuildOptions options = null)
        {
            options = options ?? new StructureBuildOptions();
            StructureGraph graph = new StructureGraph();
            PhaseClock clock = graph.BuildPhases;

            // Parts with a repeated Id keep only the first; every later lookup by id sees that one
            // part.
            Dictionary<int, LearnPart> parts = input.Parts
                .GroupBy(p => p.Id)
                .ToDictionary(g => g.Key, g => g.First());

            // The joint scan is the shared scan; fill it from the walk when the
            // learn's crawl left it empty.
            JointScan scan = input.JointScan ?? (input.JointScan = new JointScan
            {
                CapPerGroup = options.JointsPerGroup,
                CapTotal = options.JointsMax
            });
            // Runs before the left-out sets are made, since those sets are drawn from the scan's
            // member list.
            EnsureMembers(scan, parts);

            // The members left out: rods, cladding panels and decking, and
            // members of an envelope material.
            JointsLeftOut audit = graph.LeftOut;
            MembersLeftOutSets left = LeaveOutMembers(scan, parts, audit);
            HashSet<int> cladding = left.Cladding;
            HashSet<int> verticalRods = left.VerticalRods;
            HashSet<int> leftOut = left.All;
            // Only Beam and PolyBeam parts count as cladding members; other kinds in the cladding
            // set are left out but not counted here.
            graph.CladdingMembers = parts.Values.Count(p => cladding.Contains(p.Id) && (p.Kind == "Beam" || p.Kind == "PolyBeam"));
            // A deck sheet is a cladding-set part that reads as a deck and does not itself say
            // cladding, so no part is counted both ways.
            graph.DeckSheets = parts.Values.Count(p => cladding.Contains(p.Id) && PartRoles.IsDeck(p) && !PartRoles.SaysCladding(p));
            if (left.Envelope.Count > 0)
                graph.Notes.Add(left.Envelope.Count +
                    " member(s) of an envelope material (insulation, glass, plastic, cladding: not steel, carrying nothing) were left out of the members and joints.");
            clock.Lap("members left out (cladding, rods, envelope)");

            // Joints are found here only when the shared scan holds none; a scan filled by the
            // learn's crawl is reused as it stands.
            if (scan.Joints.Count == 0)
            {
                // Ids the scan lists but with no part are skipped, so the search only sees members
                // it can read.
                List<LearnPart> steel = scan.MemberIds.Where(parts.ContainsKey).Select(id => parts[id]).ToList();
                bool reachedSpan;
                scan.Joints = JointEnumerator.Find(steel, null, out reachedSpan);
                string span = JointEnumerator.RunOnNote(scan.Joints);
                if (span != null) scan.Notes.Add(span);
                scan.JointsFound = scan.Joints.Count;
                // Marks which joints get the full analysis, capped per group and in total by the
                // options.
                scan.JointsAnalysed = JointEnumerator.SelectAnalysed(scan.Joints, options.JointsPerGroup, options.JointsMax);
                clock.Lap("find joints");
            }

            // Where each steel member's end (and each lower support) meets
            // concrete - a base, a sill, a footing - gathered before anything
            // else.
            List<ConcreteSupport> onConcrete = new List<ConcreteSupport>();
            // Also fills onConcrete and the audit; the concrete members it returns are kept out of
            // the steel graph and counted at the end.
            HashSet<int> concreteMembers = LeaveOutConcrete(parts, scan, leftOut, onConcrete, audit);
            clock.Lap("concrete left out");
            List<string> notes = new List<string>();

            // What joins the members at each joint: the bolts, welds and
            // components the scan found.
            Links links = new Links(input, scan);
            clock.Lap("links");

            // A continuous beam's two ends at one column would be checked as a
            // joint of two parts; a connection at a column is the members' ends
            // meeting there, so such pairs are taken out of the scan.
            HashSet<ScanJoint> acrossColumn = AcrossColumn(scan, parts, links);
            // Component joints are taken out of the scan with the rest but are not counted in the
            // audit's across-column figure.
            audit.AcrossColumn = acrossColumn.Count(j => j.Kind != "component");
            if (acrossColumn.Count > 0)
            {
                scan.Joints.RemoveAll(acrossColumn.Contains);
                notes.Add(acrossColumn.Count + " end-to-end pair(s) of beams meeting across a column (each end already at that column) were taken as two joints " +
                    "with the column, not as a splice.");
            }
            clock.Lap("beams across a column");

            // The scan is refined once, BEFORE the analysis, so the analysis and
            // the graph both read from the one refined result.
            if (!scan.Refined)
            {
                // Refines only a scan not already refined; a refined scan still has its crossings
                // analysed so the analysis sees them either way.
                Refine(input, scan, links, parts, options, notes);
            }
            else
            {
                AnalyseAllCrossings(scan, options);
            }
            clock.Lap("refine joints");

            // The numbers passed to Progress (10, 60, 80, 95) are rough percentages of the whole
            // build.
            options.Progress?.Invoke(10, "describing " + scan.Joints.Count(j => j.Analysed) + " of " + scan.Joints.Count + " joints in full");
            List<JointOutcome> outcomes = JointRecipeBuilder.Analyse(input, scan, notes, true, false);
            clock.Lap("joint analysis");
            options.Progress?.Invoke(60, scan.MemberIds.Count + " members: joining them by their joints");
            graph.Outcomes = outcomes;
            graph.Notes.AddRange(notes);

            // Members, paired into a structure by their joints.
            // Level clusters of beam tops, local to this run, for naming each
            // member's elevation.
            LevelClusters levels = LevelClusters.OfBeamTops(scan.MemberIds.Where(parts.ContainsKey).Select(id => parts[id]));
            // Ordered by id so nodes, and the edge keys made from them, come out the same on every
            // run.
            foreach (int id in scan.MemberIds.Where(parts.ContainsKey).OrderBy(i => i))
                graph.Nodes[id] = MemberNode(parts[id], grid, levels);
            foreach (int id in verticalRods.OrderBy(i => i))
                graph.Nodes[id] = MemberNode(parts[id], grid, null);
            graph.VerticalRods = verticalRods.Count;
            clock.Lap("member nodes");

            // Ordinal keys of kind, both ids and end; a later outcome with the same key replaces
            // an earlier one.
            Dictionary<string, JointOutcome> outcomeAt = new Dictionary<string, JointOutcome>(StringComparer.Ordinal);
            foreach (JointOutcome o in outcomes)
                outcomeAt[Key(o.Kind, o.PrimaryId, o.SecondaryId, o.End)] = o;

            // One edge per joint, decided once from the model's connection
            // evidence, then described member by member from there.
            Dictionary<(int a, int b), StructureEdge> edgeBetween = new Dictionary<(int, int), StructureEdge>();
            // The other end of a vertical member meeting a horizontal member:
            // a bearing made for it after the joints.
            List<(StructureNode column, string end, StructureEdge edge, JointOutcome outcome)> bearings =
                new List<(StructureNode, string, StructureEdge, JointOutcome)>();
            // Made on first use only, as a model with no column base never needs it.
            BaseContext baseContext = null;   // built once, only if some base asks
            int keySeed = 0;
            // Components last, so a component on a member pair joins the edge
            // the pair's joint already built.
            foreach (ScanJoint joint in scan.Joints
                .OrderBy(j => j.Kind == "component" ? 1 : 0)
                .ThenBy(j => j.PrimaryId).ThenBy(j => j.SecondaryId ?? 0).ThenBy(j => j.End, StringComparer.Ordinal))
            {
                // A joint whose member is not a node (left out, concrete, or absent) gives no
                // edge.
                if (!graph.Nodes.TryGetValue(joint.PrimaryId, out StructureNode a)) continue;
                StructureNode b = null;
                if (joint.SecondaryId.HasValue && !graph.Nodes.TryGetValue(joint.SecondaryId.Value, out b)) continue;
                outcomeAt.TryGetValue(Key(joint.Kind, joint.PrimaryId, joint.SecondaryId, joint.End), out JointOutcome outcome);

                if (joint.Kind == "component")
                {
                    // A component on one member only has no pair to join and is dropped here.
                    if (b == null) continue;
                    var pair = (Math.Min(a.Id, b.Id), Math.Max(a.Id, b.Id));
                    if (edgeBetween.TryGetValue(pair, out StructureEdge alongside))
                    {
                        // The component as facts on the pair's edge.
                        if (outcome == null) continue;
                        // Labels are merged without repeats, so a component met twice on one pair
                        // shows once.
                        alongside.Components = alongside.Components.Concat(outcome.ComponentLabels).Distinct(StringComparer.Ordinal).ToList();
                        alongside.Connected = true;
                        alongside.Connection = ConnectionText(alongside, null);
                        continue;
                    }
                }

                // A free end that is not a column base only becomes a FreeEnd record, not an edge.
                if (joint.Kind == "free")
                {
                    string type = outcome?.Type ?? FreeType(a, joint.End);
                    double[] point = outcome?.Point ?? EndPoint(a, joint.End);
                    // 300 is the reach passed to the grid lookup for the nearest label; the same
                    // reach is used for every joint and base below.
                    string near = grid.Where(point, 300);
                    if (type != "column base")
                        graph.FreeEnds.Add(new FreeEnd { MemberId = a.Id, End = joint.End, Type = type, At = near,
                            Name = StructureWording.JointName(type, null, a, near) });
                    else
                    {
                        // The column's base is built here, with its joint's
                        // component names as its connection evidence.
                        StructureEdge bare = new StructureEdge
                        {
                            Key = "j" + (++keySeed),
                            Kind = joint.Kind, Type = type, Relation = "bearsOn",
                            Source = a.Id, Target = 0, PrimaryId = a.Id, PrimaryEnd = joint.End,
                            At = near, Name = StructureWording.JointName(type, null, a, near),
                            Point = point, Analysed = outcome != null
                        };
                        Fill(bare, outcome, links, a.Id);
                        // A base built from its own free joint is judged on the same context as
                        // bases made later.
                        if (baseContext == null) baseContext = NewBaseContext(input, scan, parts, verticalRods, links);
                        JudgeBase(bare, baseContext);
                        graph.Edges.Add(bare);
                    }
                    continue;
                }

                // A component with no existing edge for its pair falls through here and becomes an
                // edge of its own.
                if (b == null) continue;
                StructureEdge edge = new StructureEdge
                {
                    Key = "j" + (++keySeed),
                    Kind = joint.Kind,
                    Type = outcome?.Type ?? CoarseType(joint, a, b),
                    PrimaryId = a.Id, SecondaryId = b.Id,
                    SecondaryEnd = joint.End,
                    PrimaryEnd = joint.Kind == "endToEnd" ? joint.PrimaryEnd : null,
                    Ambiguous = joint.Kind == "endToEnd",
                    Analysed = outcome != null,
                    Point = outcome?.Point ?? JointPoint(joint, a, b),
                    AddedAtNode = joint.AddedAtNode,
                    PrimaryRunsOnMm = joint.Kind == "member" ? joint.PrimaryRunsOn : null
                };
                edge.At = grid.Where(edge.Point, 300);
                // Sets the edge's direction and relation before the fill and naming read them.
                Direct(edge, a, b);
                Fill(edge, outcome, links, a.Id, b.Id);
                NamePlateJoint(edge, a, b, links);
                graph.Edges.Add(edge);
                // Keyed by the smaller id first, so a component later finds the edge whichever
                // member it names first.
                edgeBetween[(Math.Min(a.Id, b.Id), Math.Max(a.Id, b.Id))] = edge;

                // The column end of a vertical-meets-horizontal pair, remembered
                // for the bearing made at the column's other end.
                if (FootOfRisingMember(edge, a, b) is (StructureNode column, string columnEnd))
                    bearings.Add((column, columnEnd, edge, outcome));
                // Each column of a shared-base pair remembered likewise.
                if (edge.Relation == "sharedBase")
                {
                    // An end that is not given is taken as the start.
                    bearings.Add((a, edge.PrimaryEnd ?? "start", edge, outcome));
                    bearings.Add((b, edge.SecondaryEnd ?? "start", edge, outcome));
                }
            }
            clock.Lap("joint edges");
            // These notes report counts the Links object gathered while the edges were filled.
            if (links.AssemblyJoins > 0)
                graph.Notes.Add(links.AssemblyJoins + " joint(s) with nothing between the two members themselves were taken as joined through the other " +
                    "parts of one member's assembly (a part of it welded or bolted to the other member near the joint, directly or through one detail part: a fly brace whose second angle and plate are fixed to the purlin).");
            if (links.RodEndsFixed > 0)
                graph.Notes.Add(links.RodEndsFixed + " rod or small brace end(s) fixed by a nut (a bolt group on the member they end at, listing only that " +
                    "member, with the bolt on the rod's axis) were taken as joined to that member.");
            graph.RodEndsThroughHoles = links.RodEndsThroughHoles;
            if (links.RodEndsThroughHoles > 0)
                graph.Notes.Add(links.RodEndsThroughHoles + " rod end(s) pass a hole with no nut modelled (a holes-only group on the member they end at, " +
                    "on the rod's axis): taken as joined, but check that the nut is not missing.");

            // Each remembered column end: a base of its own, one per column,
            // unless the column already bears on something.
            foreach (var bearing in bearings)
            {
                StructureNode column = bearing.column;
                string end = bearing.end;
                // One base per column: a column already bearing on something, from a free joint or
                // an earlier bearing, is skipped.
                if (graph.Edges.Any(e => e.Relation == "bearsOn" && e.Source == column.Id)) continue;
                double[] point = EndPoint(column, end);
                string near = grid.Where(point, 300);
                StructureEdge edge = new StructureEdge
                {
                    Key = "j" + (++keySeed), Kind = "free", Type = "column base", Relation = "bearsOn",
                    Source = column.Id, Target = 0, PrimaryId = column.Id, PrimaryEnd = end,
                    At = near, Point = point, Analysed = bearing.edge.Analysed
                };
                Fill(edge, bearing.outcome, links, column.Id);
                // With no components of its own, the base takes the joint's.
                if (edge.Components.Count == 0 && bearing.edge.Components.Count > 0)
                {
                    edge.Components = bearing.edge.Components.ToList();
                    edge.Connected = true;
                    edge.Connection = ConnectionText(edge, bearing.outcome?.Recipe);
                }
                if (baseContext == null) baseContext = NewBaseContext(input, scan, parts, verticalRods, links);
                JudgeBase(edge, baseContext);
                graph.Edges.Add(edge);
            }

            // Supports on concrete, one per member end (or point): a column's
            // lower end is its base, anything else bears on the concrete.
            int protectedEnds = 0;
            HashSet<(int, string)> seenSupport = new HashSet<(int, string)>();
            foreach (ConcreteSupport support in onConcrete.OrderBy(c => c.Member).ThenBy(c => c.End, StringComparer.Ordinal))
            {
                if (!graph.Nodes.TryGetValue(support.Member, out StructureNode node)) continue;
                // One support per member end, or one per member for a point support, however many
                // concrete parts it meets.
                if (!seenSupport.Add((support.Member, support.AtPoint ? "point" : support.End))) continue;
                protectedEnds++;
                graph.OnConcrete.Add(node.Id);
                double[] point = support.Point ?? EndPoint(node, support.End);
                string near = grid.Where(point, 300);
                // Only a column's lower end becomes a column base; upper ends, point supports and
                // other members bear on the concrete.
                if (!support.AtPoint && node.BaseRole == "column" && IsLowerEnd(node, support.End))
                {
                    // Nothing is joined here, but the column's end is there:
                    // the column's connection record is the base this end is.
                    if (!graph.Edges.Any(e => e.Relation == "bearsOn" && e.Source == node.Id && e.Target == 0))
                    {
                        StructureEdge bare = new StructureEdge
                        {
                            Key = "j" + (++keySeed), Kind = "free", Type = "column base", Relation = "bearsOn",
                            Source = node.Id, Target = 0, PrimaryId = node.Id, PrimaryEnd = support.End,
                            At = near, Point = point
                        };
                        Fill(bare, null, links, node.Id);
                        if (baseContext == null) baseContext = NewBaseContext(input, scan, parts, verticalRods, links);
                        JudgeBase(bare, baseContext);
                        graph.Edges.Add(bare);
                    }
                }
                else
                    graph.Edges.Add(new StructureEdge
                    {
                        Key = "j" + (++keySeed), Kind = "free", Type = "on concrete", Relation = "bearsOn",
                        Source = node.Id, Target = 0, PrimaryId = node.Id,
                        PrimaryEnd = support.AtPoint ? null : support.End,
                        At = near, Point = point, Connected = true, Connection = "on concrete"
                    });
            }
            clock.Lap("bases and concrete supports");

            // Fixity, analysis ends and the scope mark all run before node 0 is added and the
            // graph indexed.
            InferFixity(graph);
            ApplyAnalysisEnds(graph, options.AnalysisEnds);
            // What the model leaves out of scope, marked after fixity so
            // nothing downstream reads it as inferred structure.
            MarkOutsideScope(graph, parts, options);
            // The foundation node exists only when some edge targets 0, so every such edge has a
            // node to point at.
            if (graph.Edges.Any(e => e.Target == 0))
                graph.Nodes[0] = new StructureNode { Id = 0, Kind = "foundation", Role = "foundation", BaseRole = "foundation", Description = "foundation (what the free column bases stand on; not modelled as members)" };
            // Index is built before the role passes, which read the graph's relations.
            graph.Index();
            clock.Lap("fixity");

            // The name pass: member roles by their line and their part, end
            // facts from the edges.
            options.Progress?.Invoke(80, "naming the roles: frames, purlins, bracing, trusses");
            MarkPlanDiagonals(graph, grid, parts);
            PromoteRafters(graph, parts);
            CarryAtCorners(graph, links);
            RefineRoles(graph, parts);
            clock.Lap("roles");
            // Trusses before hangers and bracing.
            TrussDetector.Detect(graph, scan, parts, grid, (a, b, near) => links.PlateToPlate(a, b, near, JoinerReach));
            clock.Lap("trusses");
            MarkHangers(graph, parts);
            CarryBracing(graph, parts);
            MarkFlyBraces(graph, parts);
            MarkCraneGirders(graph, parts, links);
            // Braces crossing two members each crossing something else (a pair
            // of X's apart); last, after every other member's role.
            SetApartBracingCrossings(graph, parts);
            MarkCantilevers(graph, links);
            clock.Lap("hangers, bracing, crane girders");

            // Returns null when there is no concrete, in which case no note is added.
            graph.Concrete = ConcreteCounts(parts, concreteMembers, leftOut, graph, protectedEnds);
            if (graph.Concrete != null)
                graph.Notes.Add(graph.Concrete.Total + " concrete part(s) (by their material: a concrete grade or class, or a misc material with a bare rectangular section) were left out of the steel members and joints and counted apart" +
                    (protectedEnds > 0 ? "; " + protectedEnds + " steel member end(s) or support(s) met a concrete member and bear on it." : "."));

            int sharedBaseCount = graph.Edges.Count(e => e.Relation == "sharedBase");
            if (sharedBaseCount > 0)
                graph.Notes.Add(sharedBaseCount + " pair(s) of columns standing side by side on one base (a crane leg and a roof leg) were taken as one support: each stands on the foundation, and supports and affectedBy follow the pair both ways.");

            // Names last: they follow the final relationships.
            foreach (StructureEdge edge in graph.Edges)
            {
                // Names are made only here, after all roles and relations are final.
                StructureNode secondary = edge.SecondaryId.HasValue ? graph.Nodes[edge.SecondaryId.Value] : null;
                edge.Name = StructureWording.JointName(edge.Type, secondary, graph.Nodes[edge.PrimaryId], edge.At);
                // A connected beam or purlin carries what it runs on and at
                // which face.
                if (secondary != null && edge.PrimaryRunsOnMm is double dist)
                {
                    double[] pa = graph.Nodes[edge.PrimaryId].Start, pb = graph.Nodes[edge.PrimaryId].End;
                    // Only a member with full 3D start and end points gets the face it runs on.
                    if (pa != null && pa.Length == 3 && pb != null && pb.Length == 3)
                        edge.Name += ", " + StructureWording.RunsOn(graph.Nodes[edge.PrimaryId], dist, Learn.EndAtFace.RunsOnUpwards(edge.Point, pa, pb));
                }
            }
            foreach (FreeEnd free in graph.FreeEnds)
                free.Name = StructureWording.JointName(free.Type, null, graph.Nodes[free.MemberId], free.At);
            foreach (StructureNode member in graph.Members)
                member.Description = MemberDescription(member);
            clock.Lap("names");

            options.Progress?.Invoke(95, "the joints' detail parts");
            AddDetails(graph, outcomes, parts, scan, grid);
            clock.Lap("detail parts");

            // Component joints are left out of both counts, so found and analysed compare like
            // with like.
            graph.JointsFound = scan.Joints.Count(j => j.Kind != "component");
            graph.JointsAnalysed = outcomes.Count(o => o.Kind != "component");
            if (graph.JointsAnalysed < graph.JointsFound)
                graph.Notes.Add(graph.JointsAnalysed + " of " + graph.JointsFound + " joints were analysed in full (detail parts and recipe; the learn caps " +
                    scan.CapPerGroup + " per kind and " + scan.CapTotal + " in all); the others carry their bolts, welds and components but no recipe.");
            // The scan's notes come after the graph's own, including the run-on note from a fresh
            // joint search.
            graph.Notes.AddRange(scan.Notes);
            graph.ApartPairs = scan.ApartPairs;
            audit.Components = scan.Joints.Count(j => j.Kind == "component");
            // The audit's member count explains joints a learn would count but this graph does
            // not.
            if (audit.Members > 0)
                graph.Notes.Add(audit.Members + " joint(s) the joint search found are not joints here (" +
                    audit.MemberReasons() + "); a learn (obdedor_design_profile action=learn) counts them" +
                    (audit.Components > 0 ? ", and also each of the " + audit.Components + " component(s) no member pair holds (on one member, or on members no other joint pairs) as a joint, which the joints counted here leave out." : "."));
            else if (audit.Components > 0)
                graph.Notes.Add("A learn (obdedor_design_profile action=learn) also counts each of the " + audit.Components +
                    " component(s) no member pair holds (on one member, or on members no other joint pairs) as a joint; the joints counted here leave them out.");
            return graph;
        }
    }
}
