using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
  /// <summary>
  /// The fixity of the joints, judged from what was read at each and inferred from agreeing analysed joints, and the
  /// free beam ends read as cantilevers.
  /// </summary>
  public static partial class StructureGraphBuilder
  {
    private static void MarkCantilevers(StructureGraph graph, Links links)
    {
      // every free beam end the joints did not take a support for, in a fixed order
      var ends = graph.FreeEnds.Where(f => f.SupportId == null)
        .OrderBy(f => f.MemberId).ThenBy(f => f.End, StringComparer.Ordinal).ToList();
      if (ends.Count == 0) return;

      // a column, or a member carried into one through its joints
      var carried = CarriedMembers(graph);

      // the free beam and brace ends as found, to tell whether a member's other end is free as well
      var freeOwn = new HashSet<(int member, string end)>(graph.FreeEnds
        .Where(f => f.Type == "free beam end" || f.Type == "free brace end")
        .Select(f => (f.MemberId, f.End)));
      // every support a member with a free end is taken at, as the joints read it
      var supportsOf = new Dictionary<int, List<(StructureEdge edge, StructureNode other)>>();
      var freeIds = new HashSet<int>(ends.Select(f => f.MemberId));
      foreach (var e in graph.Edges)
      {
        (int member, int other)[] orders = { (e.PrimaryId, e.SecondaryId ?? e.Target), (e.SecondaryId ?? -1, e.PrimaryId) };
        foreach (var (member, other) in orders)
        {
          // A member is never its own support.
          if (!freeIds.Contains(member) || other == member) continue;
          if (!graph.Nodes.TryGetValue(other, out var otherNode)) continue;
          // Other nodes of the edge that are not supports are skipped here, so only supports reach
          // the candidate list.
          if (!IsSupport(e, member, otherNode, carried, links)) continue;
          if (!supportsOf.TryGetValue(member, out var list)) supportsOf[member] = list = new List<(StructureEdge, StructureNode)>();
          list.Add((e, otherNode));
        }
      }

      var marked = new List<(FreeEnd free, StructureNode member, StructureEdge support, StructureNode supportMember, double span, double backSpan)>();
      foreach (var free in ends)
      {
        if (!graph.Nodes.TryGetValue(free.MemberId, out var member) || member.Start == null || member.Start.Length != 3) continue;
        if (member.End == null || member.End.Length != 3 || !supportsOf.TryGetValue(member.Id, out var sups)) continue;
        var axis = new[] { member.End[0] - member.Start[0], member.End[1] - member.Start[1], member.End[2] - member.Start[2] };
        var length = Math.Sqrt(axis[0] * axis[0] + axis[1] * axis[1] + axis[2] * axis[2]);
        // Members shorter than 1 mm have no usable axis to measure along.
        if (length < 1.0) continue;

        // each support by its distance back from the free end along the member, nearest first (lowest id on a tie)
        var cands = sups.Select(x => (edge: x.edge, other: x.other, along: LoadPath(x.edge, x.other, member.Start, axis, length, free.End))).Where(x => x.along > 1.0)
          .OrderBy(x => x.along).ThenBy(x => x.other.Id).ToList();
        // Supports at or within 1 mm of the free end itself are dropped, so a member whose only
        // support sits at the free end is not a cantilever.
        if (cands.Count == 0) continue;

        // the last support before the free end
        var best = cands[0];

        // the back-span: to the next support beyond it, or else to the member's other end, unless that end is free too
        // or lies too close to the support to carry it
        var reach = cands.FirstOrDefault(x => x.along - best.along > 1.0);
        // The back-span is the distance to the next support more than 1 mm further back; with
        // none, it runs to the member's other end, and is dropped when that end is itself a free
        // beam or brace end or lies 300 mm or less behind the support. E.g. length 6000, support
        // at 1500 from the free end: back-span 4500.
        var proven = reach.edge != null ? reach.along - best.along : (freeOwn.Contains((member.Id, free.End == "start" ? "end" : "start")) || length - best.along <= 300.0 ? (double?)null : length - best.along);
        if (proven == null) continue;

        // a free length over half the back-span is not taken as a cantilever
        var run = proven.Value;
        // The free length may be at most half the back-span: 1500 against 4500 passes, 2500
        // against 4500 does not.
        if (best.along > 0.5 * run) continue;
        marked.Add((free, member, best.edge, best.other, best.along, run));
      }
      // Ends are marked only after every end has been judged, so no result depends on another end
      // already being retyped.
      foreach (var m in marked)
      {
        m.free.Type = "cantilever end";
        m.free.SupportId = m.supportMember.Id;
        m.free.FreeLengthMm = Math.Round(m.span);
        m.free.BackSpanMm = Math.Round(m.backSpan);
        var at = string.IsNullOrWhiteSpace(m.support.At) ? string.Empty : " at " + m.support.At;
        m.free.Text = "cantilever " + GridLocator.Span(m.span) + " m beyond " + m.supportMember.Role + " " + m.supportMember.Profile + at + " (back-span " + GridLocator.Span(m.backSpan) + " m)";
        // A member with both ends cantilevered keeps both texts, joined by a semicolon.
        m.member.Cantilever = m.member.Cantilever == null ? m.free.Text : m.member.Cantilever + "; " + m.free.Text;
      }

      if (marked.Count > 0)
        graph.Notes.Add(marked.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " free beam end(s) beyond their last support (a column, or a member they are joined to and bear on) by at most " + 50.0.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " % of the back-span were taken as cantilevers, not unfinished; a longer free end, or one of a member on one support only, stays unfinished.");
    }

    // whether the edge holds the member up: concrete under it, a column it does not bear down on, or a carried member it
    // bears on and is joined to
    private static bool IsSupport(StructureEdge e, int member, StructureNode other, HashSet<int> carried, Links links)
    {
      if (e.Kind == "free") return e.Type == "on concrete" && e.Source == member;
      if (other.Kind != "member") return false;
      // A column supports the member unless the column is the one bearing on it.
      if (other.BaseRole == "column") return !(e.Relation == "bearsOn" && e.Source == other.Id);
      // Another beam supports only when the member bears on it and is joined to it, the edge was
      // not added at a node or carried at a corner, and the beam reaches a column through joints.
      return e.Connected && e.Relation == "bearsOn" && e.Source == member && e.Target == other.Id && !e.AddedAtNode && !e.CarriedAtCorner
        && carried.Contains(other.Id)
        // in one assembly, or joined to it near the point where they meet
        && (e.SameAssembly || links.JoinedAt(member, other.Id, e.Point, JoinerReach));
    }

    // the columns, and every member connected to one through a chain of joints
    private static HashSet<int> CarriedMembers(StructureGraph graph)
    {
      var carried = new HashSet<int>(graph.Members.Where(n => n.BaseRole == "column").Select(n => n.Id));
      // Members that pass through another count as carried alongside the columns.
      carried.UnionWith(graph.Edges.Where(e => e.Relation == "passesThrough").Select(e => e.Source));
      var joined = new Dictionary<int, List<int>>();
      // Edges added at a node do not join members here, so they cannot carry support into a chain.
      foreach (var e in graph.Edges.Where(e => e.Connected && e.SecondaryId != null && !e.AddedAtNode))
      {
        (joined.TryGetValue(e.PrimaryId, out var a) ? a : joined[e.PrimaryId] = new List<int>()).Add(e.SecondaryId.Value);
        (joined.TryGetValue(e.SecondaryId.Value, out var b) ? b : joined[e.SecondaryId.Value] = new List<int>()).Add(e.PrimaryId);
      }
      // Breadth-first from the columns in id order; each member enters the queue once, because Add
      // returns false on a repeat.
      var queue = new Queue<int>(carried.OrderBy(i => i));
      while (queue.Count > 0)
        foreach (var other in joined.TryGetValue(queue.Dequeue(), out var l) ? l : new List<int>())
          if (carried.Add(other)) queue.Enqueue(other);
      return carried;
    }

    // a joint left unknown because it was not read takes the fixity the analysed joints of the same recipe object agree on
    private static void InferFixity(StructureGraph graph)
    {
      static bool Inferable(StructureEdge e)
      {
        // Only joints still unknown because they were not read, or their end plate was not
        // measured, are filled in; an analysed or already judged joint is left as it stands.
        if (e.Analysed || e.Fixity != FixityUnknown) return false;
        var reason = e.FixityReason;
        return reason != null && (reason.StartsWith(NotAnalysedReason, StringComparison.Ordinal) || reason.StartsWith(UnmeasuredEndPlateReason, StringComparison.Ordinal));
      }

      // the recipe object's own identity: the same object met at another joint is the same detail
      static string Object(StructureEdge e) => e.RecipeObject?.Signature ?? string.Empty;

      // the analysed joints grouped by their recipe object, scanned once up front
      var analysedLinear = graph.Edges.Where(e => e.Analysed && e.RecipeObject != null && e.Kind != "free" && e.Fixity != null).GroupBy(Object, StringComparer.Ordinal)
        .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

      foreach (var edge in graph.Edges.Where(Inferable))
      {
        // A recipe object with no analysed joint gives nothing to infer from, and the joint stays
        // unknown.
        if (!analysedLinear.TryGetValue(Object(edge), out var agreed) || agreed.Count == 0) continue;
        // The most common fixity wins; a tie goes to the ordinally lowest fixity string so the
        // result does not depend on edge order.
        var best = agreed.GroupBy(x => x.Fixity, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).First();

        // with components, nine in ten of the analysed joints must agree; without, every one of them must
        var plated = edge.Components.Count > 0;
        // With components, the winning fixity needs at least InferAgreement of the analysed
        // joints, e.g. 9 of 10; without, it must be all of them, so a single dissenting joint
        // blocks the inference.
        if (plated ? best.Count() < InferAgreement * agreed.Count : best.Count() < agreed.Count) continue;
        edge.Fixity = best.Key;
        // The reason copied is the most common reason among the agreeing joints, ties broken
        // ordinally.
        edge.FixityReason = best.GroupBy(x => x.FixityReason ?? string.Empty, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).First().Key;

        // named, so the inferred judgement can be traced back to the joints it was taken from
        edge.FixityFrom = best.Count().ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " + agreed.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " analysed joints "
          + (plated ? "with " + string.Join(" + ", edge.Components) : "of the same type between the same profiles");
        edge.MomentLike = edge.Fixity == FixityMoment;
      }
    }

    // the fixity of a joint from its plates, bolts and welds, with a haunch taken into account: a haunch alone does not
    // decide it, and a moment joint with a haunch is named as haunched
    internal static (string fixity, string reason) JudgeFixity(StructureEdge e, JointRecipe recipe)
    {
      var fromPlates = JudgeFixityByPlates(e, recipe);

      // twin columns on one base and two beams on one web are no frame joint
      var notBearing = e.Connected && e.Kind != "free" && e.Type is not "beam to beam web" and not "twin columns on one base";
      // Only a connected frame joint that the plates left undecided is told about a haunch here;
      // beam-on-web and twin-column joints are excluded.
      if (fromPlates.fixity == null && notBearing && recipe != null && recipe.Details.Any(d => d.Role is "haunch" or "haunch flange"))
        return (FixityUnknown, "haunch present, but a haunch alone does not decide it: what joins it (the end plate and its bolt rows, or a butt weld to the column flange) was not read");

      // a judged joint with a haunch: moment stays moment, unknown says the haunch was seen
      if (fromPlates.fixity != null && recipe != null && recipe.Details.Any(d => d.Role is "haunch" or "haunch flange"))
      {
        // Pinned from plates is returned unchanged even with a haunch present.
        if (fromPlates.fixity == FixityMoment) return (FixityMoment, fromPlates.reason + " (haunched)");
        if (fromPlates.fixity == FixityUnknown) return (FixityUnknown, "haunch present, but a haunch alone does not decide it: the end plate and its bolt rows, or a butt weld to the column flange, were not read (" + fromPlates.reason + ")");
      }
      return fromPlates;
    }

    // the fixity from what joins the parts: end plate, fin plate, cleats, seat or cap plate, direct welds or bolts
    private static (string fixity, string reason) JudgeFixityByPlates(StructureEdge e, JointRecipe recipe)
    {
      // a free end, two beams crossing on one web, and twin columns on one base are no frame joint to judge
      if (e.Kind == "free" || e.Type is "beam to beam web" or "twin columns on one base")
        return (null, null);

      var atWeb = e.Type == "beam to column web" ? " (into the column web)" : string.Empty;
      var hint = NameHint(e.Components);
      var nameComponents = string.Join(" ", e.Components).ToLowerInvariant();
      var namesEndPlate = nameComponents.Contains("end plate") || nameComponents.Contains("endplate");

      // nothing read at this joint: it stays unknown, with the reason why
      if (recipe == null && !e.Analysed)
      {
        // An unconnected joint that was never read gets no judgement at all rather than unknown.
        if (!e.Connected) return (null, null);
        // A direct weld is named only when no bolts and no detail were found, since otherwise the
        // weld may belong to a plate.
        if (IsBeamToColumn(e.Type) && e.Welds > 0 && e.BoltGroups == 0 && e.DetailIds.Count == 0)
          return (FixityUnknown, "welded straight to the column, welds not read (outside the learn caps): butt-welded flanges would resist moment, a web weld alone would not" + atWeb + hint);
        return (FixityUnknown, (namesEndPlate ? UnmeasuredEndPlateReason : NotAnalysedReason) + hint);
      }

      var endPlate = recipe?.Details.FirstOrDefault(d => d.Role == "end plate");
      if (endPlate != null)
      {
        var (fixity, judged) = JudgeEndPlate(recipe, endPlate);
        // A moment judgement from an end plate omits the name hint, which only matters when the
        // reading leaves room for doubt.
        return (fixity, judged + atWeb + (fixity == FixityMoment ? string.Empty : hint));
      }
      // a component named as an end plate whose plate was never measured
      if (namesEndPlate)
        return (FixityUnknown, UnmeasuredEndPlateReason + hint);

      // Only the first matching plate is used; a joint with both a fin plate and cleats takes
      // whichever comes first in the details.
      var cleats = recipe?.Details.FirstOrDefault(d => d.Role is "fin plate" or "cleat" or "seat plate" or "cap plate");
      if (cleats != null)
        return ("pinned", cleats.Role switch {
          "fin plate" => "fin plate: a simple (shear) joint",
          "cleat" => "cleats: a simple joint",
          "seat plate" => "seated on a seat plate: a simple joint",
          _ => "on a cap plate: a simple bearing"} + atWeb + hint);

      // no plate read: a beam welded straight to the column is judged from its welds
      if (!e.Connected) return (null, null);

      if (IsBeamToColumn(e.Type) && e.Welds > 0 && e.BoltGroups == 0)
        return JudgeDirectWeld(recipe, atWeb, hint);

      // bolts with no plate read: a brace end is taken as pinned (an axial member), anything else stays unknown
      if (e.BoltGroups > 0)
      {
        // Bolts without a plate leave a non-brace joint unknown, since the bolts alone do not show
        // what they join.
        if (!IsBrace(e.Type)) return (FixityUnknown, "bolted, but no end plate, fin plate or cleat was read: what the bolts join decides" + atWeb + hint);
        return ("pinned", "bolted brace end: taken as pinned (an axial member)" + hint);
      }

      return (null, null);
    }

    // a beam joined to a column flange, web or at a skew
    internal static bool IsBeamToColumn(string type) => type is "beam to column flange" or "beam to column web" or "beam to column (skewed)";

    private static bool IsBrace(string type) => type is "brace end" or "brace splice";

    // a name, not a reading: the hint a component's name gives when nothing else was read
    private static string NameHint(IReadOnlyCollection<string> components)
    {
      var names = string.Join(" ", components).ToLowerInvariant();
      // A moment word in a name only adds a hint to the reason; it never changes the fixity.
      var word = MomentWords.FirstOrDefault(names.Contains);
      return word == null ? string.Empty : "; a component named '" + word + "' suggests a moment joint (a name only, not evidence)";
    }

    // a beam welded straight to the column: a butt weld resists moment by itself; fillet welds, or welds of an unread kind,
    // leave it unknown
    private static (string fixity, string reason) JudgeDirectWeld(JointRecipe recipe, string web, string hint)
    {
      var detailRoles = recipe?.Details.Select(d => d.Role).ToList() ?? new List<string>();
      var welds = recipe?.Welds.Where(w => (w.From + "|" + w.To).Contains("column") && (w.From + "|" + w.To).Contains("beam")).ToList() ?? new List<RecipeWeld> { };
      // One butt weld among the beam-to-column welds is enough for moment, whatever the other
      // welds are.
      if (welds.Any(w => IsButtWeld(w.Type)))
        return (FixityMoment, "butt-welded straight to the column" + web);
      // Welds of another kind are taken as fillets; their faces are not known, so the joint stays
      // unknown.
      if (welds.Count > 0)
        return (FixityUnknown, "fillet-welded straight to the column: which faces are welded was not read (flanges and web all round would resist moment, the web alone would not)" + web + hint);
      return (FixityUnknown, "welded straight to the column, the welds' kind not read" + web + hint);
    }

    // a butt weld is told by the kind the model wrote for it: butt, groove or penetration
    private static bool IsButtWeld(string type) =>
      type.IndexOf("butt", StringComparison.OrdinalIgnoreCase) >= 0
      || type.IndexOf("groove", StringComparison.OrdinalIgnoreCase) >= 0
      || type.IndexOf("penetration", StringComparison.OrdinalIgnoreCase) >= 0;
  }
}
