using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// Walks the learned material one joint point at a time, and puts into each one the rebar it
    /// carries (the analysed joint carries its own
    /// reinforcement; steel put where a member meets a foundation or a masonry wall does not count).
    ///
    /// Three jobs it cannot do with a level of confidence, and so must not do silently: an anchor
    /// bolt is a type of bolt, but it runs in the concrete, not through a joint - the assembly's
    /// primary and the other member's main-part start are where it is rather than where the main part's
    /// start is, and that makes the nearest joint read as one at an end the bars do not come to; the
    /// detail left without a joint is offered to one at the other end of the same member; and a detail
    /// stuck on the stub a splice was cut back to (the bar stops on the joint, its support is on the
    /// stub) is reported rather than had its host moved onto a member that is not there.
    /// </summary>
    public static partial class JointRecipeBuilder
    {
        /// <summary>
        /// Offers every detail to the analysed joints whose members it is welded or bolted to (up to
        /// three hops through other details), and keeps it at the nearest ones unless a joint that was
        /// only counted lies clearly closer. A detail made by a component goes to that component's
        /// joint; one made by a component whose joint was only counted is left out.
        /// </summary>
        private static void AssignDetails(JointRecipeContext ctx)
        {
            var offers = new Dictionary<int, Dictionary<JointWork, double>>();
            var chosen = new Dictionary<int, (JointWork Work, double Distance)>();
            var forced = new HashSet<int>();
            var worksOfComponent = new Dictionary<int, List<JointWork>>();
            foreach (var w in ctx.Works)
                foreach (var c in w.ComponentIds)
                    AddTo(worksOfComponent, c, w);

            void Offer(int id, JointWork work, double distance)
            {
                if (!offers.TryGetValue(id, out var byWork))
                    offers[id] = byWork = new Dictionary<JointWork, double>();
                if (!byWork.TryGetValue(work, out var known) || distance < known)
                    byWork[work] = distance;
            }

            // a component with no analysed joint of its own is given the analysed joint in its
            // detail's box that joins one of its inputs and whose members the detail is fixed to
            var owned = new HashSet<int>();
            // Details are taken in Id order so that adopting a joint into a component happens the
            // same way on every run.
            foreach (var d in ctx.Scan.Details.Where(x => x.ComponentId.HasValue).OrderBy(x => x.Id))
            {
                int c = d.ComponentId.Value;
                // A component that already has an analysed joint, is unknown, or whose inputs were
                // not read is skipped. The same goes for one with no primary input below.
                if (worksOfComponent.ContainsKey(c) || !ctx.Components.TryGetValue(c, out var component) || !component.InputsRead)
                    continue;
                if (!component.PrimaryId.HasValue) continue;
                var inputs = new HashSet<int>(component.SecondaryIds) { component.PrimaryId.Value };
                var fixedTo = ChainedMembers(ctx, d.Id, true);
                var centre = JointGeometry.V(d.Centre);
                // An adopted joint must be paired, hold the detail's centre in its box, involve
                // one of the component's inputs, and have both members reachable from the detail
                // through welds and bolts.
                var work = ctx.Works.Where(w => w.S != null && InBox(w, d)
                        && (inputs.Contains(w.P.Id) || inputs.Contains(w.S.Id))
                        && fixedTo.Contains(w.P.Id) && fixedTo.Contains(w.S.Id))
                    .OrderBy(w => (w.Point - centre).Length).FirstOrDefault();
                if (work == null)
                    owned.Add(d.Id);
                else
                {
                    // Adding the component here also lets its other details reach this joint
                    // through worksOfComponent in the next loop.
                    work.ComponentIds.Add(c);
                    AddTo(worksOfComponent, c, work);
                }
            }

            // a component's details go to the nearest joint of that component
            foreach (var d in ctx.Scan.Details.Where(x => x.ComponentId.HasValue && worksOfComponent.ContainsKey(x.ComponentId.Value)))
            {
                var centre = JointGeometry.V(d.Centre);
                var work = worksOfComponent[d.ComponentId.Value].OrderBy(x => (x.Point - centre).Length).First();
                // A distance of -1 marks a detail placed by its component rather than by the
                // distance offers. The offer pass leaves it in place, and the forced loop below
                // adds the detail to that joint.
                chosen[d.Id] = (work, -1.0);
                forced.Add(d.Id);
                // A detail that joins a joint through its own component is no longer left out,
                // even if it was put into owned in the loop above.
                owned.Remove(d.Id);
            }
            if (owned.Count > 0)
                ctx.Scan.Notes.Add(string.Format("{0} detail part(s) made by components whose joints were only counted (the cap) are left out of the analysed joints beside them.", owned.Count));

            foreach (var w in ctx.Works)
            {
                var members = w.S == null ? new[] { w.P.Id } : new[] { w.P.Id, w.S.Id };
                var visited = new HashSet<int>(members);
                var frontier = new List<int>();
                foreach (int m in members)
                {
                    // Assembly secondaries, welded parts and bolted parts of each member are all
                    // starting points. Only ids that are details are walked, so the members
                    // themselves are never offered.
                    var around = (ctx.AssemblySecondaries.TryGetValue(m, out var secondaries) ? secondaries : new List<int>())
                        .Concat(ctx.WeldedTo(m)).Concat(ctx.BoltedTo(m));
                    foreach (int x in around.Where(y => ctx.Details.ContainsKey(y) && !visited.Contains(y)))
                    {
                        visited.Add(x);
                        frontier.Add(x);
                    }
                }
                // This is a breadth-first walk over details only. Hop 0 offers the details
                // touching the members, and each hop adds details welded or bolted to the previous
                // ones.
                for (int hop = 0; hop < 3 && frontier.Count > 0; hop++)
                {
                    var next = new List<int>();
                    foreach (int x in frontier)
                    {
                        Offer(x, w, (JointGeometry.V(ctx.Details[x].Centre) - w.Point).Length);
                        foreach (int y in ctx.WeldedTo(x).Concat(ctx.BoltedTo(x)).Where(z => ctx.Details.ContainsKey(z) && !visited.Contains(z)))
                        {
                            visited.Add(y);
                            next.Add(y);
                        }
                    }
                    frontier = next;
                }
                // The details found on the third hop are offered but not walked further, so reach
                // is four rings of details away from the joint's members.
                foreach (int x in frontier)
                    Offer(x, w, (JointGeometry.V(ctx.Details[x].Centre) - w.Point).Length);
            }

            // the points of the joints that were only counted, by member
            var counted = new Dictionary<int, List<Vec3>>();
            foreach (var j in ctx.Scan.Joints.Where(x => !x.Analysed))
            {
                var point = ApproximatePoint(ctx, j);
                if (!point.HasValue) continue;
                // For a joint with no secondary, Distinct collapses the pair so the point is
                // stored once, under its primary.
                foreach (int m in new[] { j.PrimaryId, j.SecondaryId ?? j.PrimaryId }.Distinct())
                {
                    if (!counted.TryGetValue(m, out var points))
                        counted[m] = points = new List<Vec3>();
                    points.Add(point.Value);
                }
            }

            foreach (var kv in offers.OrderBy(kv => kv.Key))
            {
                int id = kv.Key;
                var centre = JointGeometry.V(ctx.Details[id].Centre);
                double nearest = kv.Value.Values.Min();
                // The detail's own main part, or the detail itself when it has none, and every
                // member it is welded or bolted to are searched for counted points. With none
                // found the value is MaxValue, which never wins.
                double countedNearest = new[] { ctx.MainOf(id) ?? id }
                    .Concat(ctx.WeldedTo(id)).Concat(ctx.BoltedTo(id))
                    .Where(m => ctx.Scan.MemberIds.Contains(m)).Distinct()
                    .SelectMany(m => counted.TryGetValue(m, out var points) ? points : Enumerable.Empty<Vec3>())
                    .Select(p => (p - centre).Length)
                    .DefaultIfEmpty(double.MaxValue).Min();
                // When a joint that was only counted lies more than ShareTolerance nearer than
                // every offer, the detail is kept out of the analysed joints altogether, so chosen
                // and WorkOf stay without an entry for it.
                if (countedNearest < nearest - ShareTolerance)
                    continue; // a counted joint is clearly closer
                // Every offer within ShareTolerance of the nearest is taken, so one detail can end
                // up in several joints. chosen keeps whichever of them is met last (unless its
                // component placed it), and WorkOf is only written where the detail was actually added.
                foreach (var o in kv.Value.Where(o => o.Value <= nearest + ShareTolerance))
                {
                    if (!forced.Contains(id)) chosen[id] = (o.Key, o.Value);
                    // A joint that already holds MaxDetailsPerJoint details takes no more. A
                    // detail turned away here is not offered to another joint and may be held by
                    // none.
                    if (o.Key.DetailIds.Count < MaxDetailsPerJoint && !o.Key.DetailIds.Contains(id))
                    {
                        o.Key.DetailIds.Add(id);
                        ctx.WorkOf[id] = o.Key;
                    }
                }
            }

            // This runs after the offer pass, so a component's detail reaches its component's
            // joint even when the offer pass kept it elsewhere or skipped it for a nearer counted
            // joint. The same joint cap still applies.
            foreach (int id in forced)
            {
                var work = chosen[id].Work;
                if (work.DetailIds.Count < MaxDetailsPerJoint && !work.DetailIds.Contains(id))
                {
                    work.DetailIds.Add(id);
                    ctx.WorkOf[id] = work;
                }
            }
            ShareDetails(ctx, owned);
        }

        /// <summary>
        /// A detail fixed to two members is added to every joint between that same pair of members.
        /// </summary>
        private static void ShareDetails(JointRecipeContext ctx, HashSet<int> owned)
        {
            var pairs = new Dictionary<(int, int), List<JointWork>>();
            foreach (var w in ctx.Works.Where(x => x.S != null))
            {
                // The key is ordered smallest id first, which matches the sorted member list used
                // for lookups below.
                var key = w.P.Id < w.S.Id ? (w.P.Id, w.S.Id) : (w.S.Id, w.P.Id);
                if (!pairs.TryGetValue(key, out var list))
                    pairs[key] = list = new List<JointWork>();
                list.Add(w);
            }
            // This runs after the joint cap in AssignDetails, so sharing can push a joint past
            // MaxDetailsPerJoint.
            foreach (var d in ctx.Details.Values.Where(x => !owned.Contains(x.Id)))
            {
                var members = new[] { ctx.MainOf(d.Id) ?? d.Id }
                    .Concat(ctx.WeldedTo(d.Id)).Concat(ctx.BoltedTo(d.Id))
                    .Where(m => ctx.Scan.MemberIds.Contains(m)).Distinct()
                    .OrderBy(m => m).ToList();
                // Each unordered pair of the detail's members is tried, so a detail fixed to three
                // members joins the joints of all three pairs.
                for (int a = 0; a < members.Count; a++)
                    for (int b = a + 1; b < members.Count; b++)
                        if (pairs.TryGetValue((members[a], members[b]), out var works))
                            foreach (var w in works.Where(x => !x.DetailIds.Contains(d.Id)))
                                w.DetailIds.Add(d.Id);
            }
        }

        /// <summary>
        /// With a foundation (or wall) next to it, the learned beam/column pairs attract the membrane
        /// and the baseplate bars of a connection that has its own joint record: the beam/column
        /// record owns the details between the two members (Owns is host-based, and a connector has
        /// no host of its own, so nothing else owns them). The same details with the foundation or
        /// the wall at the other end are in no such pair, and are left out. Each Work still keeps
        /// what it carries. When a bolted plate sticks up into the span between the two members (a
        /// shear splice on a cap or trimmer that ends on the member's end), the learned pair may be
        /// the cap against that small member rather than the cap against the one the bars are
        /// fixed to - a joint between the cap and a third member the plate also bolts down to is
        /// then made, and it owns those bars. The plate's own record (the cap-to-plate splice the
        /// learn cut off) is what is about them, and where it was matched it takes them over from
        /// such a joint.
        ///
        /// But kept in a joint is also the whole of a different connection to the same plate: a
        /// splice against the plate (the plate cut back to a shorter member that meets it
        /// end-to-end) is among the details every plate bar stops at, so a pair made for that
        /// splice carries the bars - and those are the bars of the plate's own record, which cut
        /// them off when it was made. The joint record and the plate record both keep a learned
        /// detail, and the bars are about the one at the plate - overlapped in the same sweep, the
        /// two reinforce different places and each detail detailed is what the recipe calls for.
        /// </summary>
        private static void KeepPairDetailsExclusive(JointRecipeContext ctx)
        {
            var owners = new Dictionary<int, List<JointWork>>();
            foreach (var w in ctx.Works)
                foreach (var d in w.DetailIds)
                    AddTo(owners, d, w);

            foreach (var kv in owners.OrderBy(kv => kv.Key))
            {
                int id = kv.Key;
                if (ctx.Details.TryGetValue(id, out var det) && det.ComponentId.HasValue)
                {
                    int c = det.ComponentId.Value;
                    if (kv.Value.Any(w => w.ComponentIds.Contains(c)))
                        continue; // made by the pair's own connection
                }
                var assembly = ChainedMembers(ctx, id, false);
                // With fewer than two members reached by welds and bolts alone, the assembly's
                // main part is added back. When that still yields no pair, the detail is left
                // where it is.
                if (assembly.Count < 2)
                {
                    assembly = ChainedMembers(ctx, id, true);
                    if (!AnyPair(assembly))
                        continue; // at a foundation or a wall, not in the pair
                }
                // A joint keeps the detail only if its members include every member in the chain.
                // That is never true for a chain of three or more members against a two-member
                // joint.
                Func<JointWork, bool> joinsBoth = w => assembly.IsSubsetOf(w.MemberIds);
                JointWork record = kv.Value.FirstOrDefault(joinsBoth);
                if (record == null && ctx.Details.TryGetValue(id, out var det0))
                {
                    // no joint holding the detail joins its members: the nearest paired joint
                    // whose box the detail is in takes it
                    record = ctx.Works.Where(w => w.S != null && InBox(w, det0))
                        .OrderBy(w => (JointGeometry.V(det0.Centre) - w.Point).Length).FirstOrDefault();
                    // A fallback joint found by box takes the detail, but WorkOf is only moved to
                    // it further down, when an earlier holder is dropped.
                    record?.DetailIds.Add(id);
                }
                // a detail bolted to a plate belongs to the splice joint that holds the plate
                var splice = SpliceOfBoltedPlate(ctx, id, kv.Value.Where(joinsBoth).ToList(), joinsBoth);
                if (splice != null)
                {
                    // Holders that do not join both members give the detail up. A holder that does
                    // join both keeps it together with the splice.
                    foreach (var w in kv.Value.Where(w => !joinsBoth(w)))
                        w.DetailIds.Remove(id);
                    if (!splice.DetailIds.Contains(id))
                        splice.DetailIds.Add(id);
                    if (!ctx.WorkOf.TryGetValue(id, out var oldRecord) || oldRecord != splice)
                        ctx.WorkOf[id] = splice;
                    continue;
                }
                foreach (var w in kv.Value.Where(w => !joinsBoth(w)))
                {
                    w.DetailIds.Remove(id);
                    if (ctx.WorkOf.TryGetValue(id, out var kept) && kept == w)
                    {
                        // When no holder joins both members and the box fallback found none, the
                        // detail loses its WorkOf entry. It is still classified later, against its
                        // host alone.
                        if (record == null) ctx.WorkOf.Remove(id);
                        else ctx.WorkOf[id] = record;
                    }
                }
            }
        }

        /// <summary>
        /// A bolt run by the plate's points beyond what the drawn members reach and the detail
        /// under it. With the plate's record and a joint record the learned pairs both keep it,
        /// is a connection of its own the learned joints found none of, detailed at that
        /// record's joint.
        /// </summary>
        private static JointWork SpliceOfBoltedPlate(JointRecipeContext ctx, int id, List<JointWork> joining, Func<JointWork, bool> joinsBoth)
        {
            if (!ctx.Details.TryGetValue(id, out var detail)) return null;
            // Only a bolt to another detail counts here. A bolt straight into a member does not
            // make this a plate splice.
            bool bolted = ctx.BoltedTo(id).Any(p => ctx.Details.ContainsKey(p) && !ctx.Members.ContainsKey(p));
            if (!bolted) return null;
            // Only splice-type joints that hold both chained members qualify; one the detail
            // already sits in is taken without the box test, and any other must have the detail's
            // centre inside its box.
            return ctx.Works.Where(w => w.S != null && JointRecipeRoles.IsSplice(w.Type)
                    && joinsBoth(w)
                    && (joining.Contains(w) || InBox(w, detail)))
                .OrderBy(w => (JointGeometry.V(detail.Centre) - w.Point).Length).FirstOrDefault();
        }

        /// <summary>
        /// The members stuck together around one of them by welds and bolts, and the install
        /// details on the way (a mesh rests on a plate and a plate is bolted to a member, so the
        /// mesh's members are all on record); the main part is taken in when an assembly is being
        /// looked through, since an assembly joint's chain reaches a bolted detail under the main
        /// part's face the way the record's own does. Three hops follow.
        /// </summary>
        /// <summary>Whether a chain reaches at least two members, a pair the detail may join.</summary>
        private static bool AnyPair(HashSet<int> members) => members.Count >= 2;

        private static HashSet<int> ChainedMembers(JointRecipeContext ctx, int id, bool withAssembly)
        {
            var set = new HashSet<int>();
            if (withAssembly)
            {
                int? main = ctx.MainOf(id);
                // The main part is added only when it is itself a member, not when it is another
                // detail.
                if (main != null && ctx.Members.ContainsKey(main.Value)) set.Add(main.Value);
            }
            var seen = new HashSet<int> { id };
            var frontier = new List<int> { id };
            for (int hop = 0; hop < 3 && frontier.Count > 0; hop++)
            {
                var next = new List<int>();
                foreach (var x in frontier)
                    foreach (int y in ctx.WeldedTo(x).Concat(ctx.BoltedTo(x)))
                    {
                        // Members end the walk; only details are expanded further. The seen set
                        // stops the walk from going round in loops.
                        if (ctx.Members.ContainsKey(y)) set.Add(y);
                        else if (ctx.Details.ContainsKey(y) && seen.Add(y)) next.Add(y);
                    }
                frontier = next;
            }
            return set;
        }

        /// <summary>
        /// Where a connection is, from the record (the temporary joint point is used until then) -
        /// of a beam/column joint the member's end point, since the bolts run through the beam's
        /// connection plate rather than the centreline and the centre of the group is short of the
        /// column's face by the plate's half thickness (the detail's centre is at the bolt), and of a
        /// free joint one of its details' centres: the connector is not in the model under the
        /// makeup's number (a plate is), and when the drawing's members are discontiguous the mean
        /// of the members' nearest points is between them.
        /// </summary>
        private static Vec3? ApproximatePoint(JointRecipeContext ctx, ScanJoint j)
        {
            Vec3? End(int id, string end)
            {
                // Axes are preferred to raw part coordinates. A part point that does not have
                // exactly three values gives null.
                if (ctx.Axes.TryGetValue(id, out var axes)) return axes.EndPoint(end);
                if (ctx.Parts.TryGetValue(id, out var part))
                {
                    var p = end == "start" ? part.Start : part.End;
                    if (p != null && p.Length == 3) return JointGeometry.V(p);
                }
                return null;
            }
            var jobPoint = j.Point;
            // A stored three-value point wins; anything else falls through to the member ends.
            if (jobPoint != null && jobPoint.Length == 3) return JointGeometry.V(jobPoint);
            int other;
            if (j.SecondaryId.HasValue) other = j.SecondaryId.Value;
            else if (j.Kind == "free") return End(j.PrimaryId, j.End);
            else return null;
            var a = End(other, j.End);
            // For an end-to-end joint the point is the midpoint of the two members' ends. Where
            // the primary's end is missing, only the other member's end is used.
            if (j.Kind == "endToEnd" && a != null)
            {
                // When the joint records no end for the primary, "end" is used.
                var b = End(j.PrimaryId, j.PrimaryEnd ?? "end");
                if (b != null) return (a.Value + b.Value) * 0.5;
            }
            return a;
        }

        /// <summary>
        /// Inside a walked connection's box around its point - a bolt that sits on the point (the
        /// detail's centre) rather than on one of the members it joins, and a bolted plate drawn
        /// decades below the connections of the members it holds against the foundation.
        /// </summary>
        private static bool InBox(JointWork w, ScanDetail d)
        {
            var c = JointGeometry.V(d.Centre);
            // This is an axis-aligned cube with half-width Half, so the reach along diagonals is
            // longer than along the axes.
            return Math.Abs(c.X - w.Point.X) <= w.Half
                && Math.Abs(c.Y - w.Point.Y) <= w.Half
                && Math.Abs(c.Z - w.Point.Z) <= w.Half;
        }

        private static void ClassifyAll(JointRecipeContext ctx)
        {
            foreach (var w in ctx.Works)
                foreach (var id in w.DetailIds.ToList())
                {
                    var host = HostIn(ctx, w, id);
                    // When the host is neither member of the joint, it is compared by id and falls
                    // to the primary branch. The other member is then S, and the host's end is the
                    // primary's end.
                    var other = w.S == null ? null : (host.Id == w.P.Id ? w.S : w.P);
                    string hostEnd = host.Id == w.P.Id ? w.PrimaryEnd : w.SecondaryEnd;
                    string otherEnd = other == null ? null : (other.Id == w.P.Id ? w.PrimaryEnd : w.SecondaryEnd);
                    Classify(ctx, id, host, hostEnd, other, otherEnd, w.Type);
                    // a detail that lies away from the joint leaves it, unless the joint's own
                    // connection made it
                    if (ctx.Class[id].AwayFromJoint)
                    {
                        int? c = ctx.Details[id].ComponentId;
                        if (c.HasValue && w.ComponentIds.Contains(c.Value)) continue;
                        w.DetailIds.Remove(id);
                        if (ctx.WorkOf.TryGetValue(id, out var w0) && w0 == w) ctx.WorkOf.Remove(id);
                        // Dropping the class here lets the detail be classified again against its
                        // host alone in the loop below. If another joint also holds the detail and
                        // classifies it later, that joint's class replaces the earlier one.
                        ctx.Class.Remove(id);
                        ctx.HostOf.Remove(id);
                    }
                }
            // details no joint kept, classified against the member that hosts them alone
            foreach (var d in ctx.Scan.Details.Where(d => !ctx.Class.ContainsKey(d.Id)))
            {
                var host = HostAlone(ctx, d.Id);
                if (host != null) Classify(ctx, d.Id, host, null, null, null, null);
            }
        }

        private static void Classify(JointRecipeContext ctx, int id, ScanMember host, string hostEnd, ScanMember other, string otherEnd, string type)
        {
            // A detail with no bolts classifies as bolted nowhere.
            var bolts = ctx.BoltsOf.TryGetValue(id, out var bl) ? bl : new List<LearnBolt>();
            var dc = new DetailContext
            {
                Detail = ctx.Details[id],
                Host = host,
                HostEnd = hostEnd,
                Other = other,
                OtherEnd = otherEnd,
                JointType = type,
                WeldedToHost = ctx.IsWelded(id, host.Id),
                WeldedToOther = other != null && ctx.IsWelded(id, other.Id),
                Welded = ctx.WeldsOf.ContainsKey(id),
                BoltedToOther = other != null && ctx.IsBolted(id, other.Id),
                BoltedToOtherSide = bolts.Any(b => other != null && ctx.Scan.OtherSideOf(other, b.Centre)),
                BoltedToHost = ctx.IsBolted(id, host.Id),
                Bolted = bolts.Any(b => ctx.Scan.OtherSideOf(host, b.Centre) == false),
                AnchorBolts = bolts.Any(b => b.TypeCode == 100),
                AnchorHoles = bolts.Any(b => b.TypeCode == 101),
                WeldedToOtherSide = other != null && ctx.WeldedTo(id).Any(p => ctx.Details.TryGetValue(p, out var pd) && ctx.Scan.OtherSideOf(other, pd.Centre)),
                HostName = ctx.Scan.DisplayRoles.TryGetValue(host.Id, out var hn) ? hn : null,
                OtherName = other != null && ctx.Scan.DisplayRoles.TryGetValue(other.Id, out var on) ? on : null,
            };
            ctx.Class[id] = JointDetailClassifier.Classify(dc);
            ctx.HostOf[id] = host.Id;
        }
    }
}
