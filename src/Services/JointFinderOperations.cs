using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Model;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The joints among a set of members, measured from their solids: each place where a
    /// secondary member's END (its end-face centre on the axis) is at a primary member. The
    /// primary is the member none of whose ends is at the other; pairs that each have an end at
    /// the other are ambiguous, and the ambiguousMain decision of the call (the rule, or keep
    /// them listed) settles them. Plates, bolts, welds and component parts are ignored.
    /// Pairs joined only through plates are read when the components are (ThroughPlates; null otherwise).
    /// </summary>
    internal static class JointFinderOperations
    {
        /// <summary>Most members one search takes (connections.findMaxMembers).</summary>
        public static int MaxMembers => JointLimits.FindMaxMembers;

        /// <summary>Most explicit joint pairs one apply call takes.</summary>
        public const int MaxPairs = JointLimits.MaxApplyJoints;

        /// <summary>How far apart (mm, beyond the tolerance) two members may be and still be joined through a plate between them.</summary>
        private const double ThroughReach = 500.0;

        /// <summary>Most components read on one member when naming what already joins a pair.</summary>
        private const int MaxComponentsPerMember = 200;

        /// <summary>How long a search may measure, and whether it reads the components already at each joint.</summary>
        public sealed record FindBudget(double MeasureSeconds, bool Components)
        {
            /// <summary>The budget of a find_joints call: connections.findMeasureSeconds, components read.</summary>
            public static FindBudget Default => new FindBudget(JointLimits.FindMeasureSeconds + JointLimits.FindComponentSeconds, true);

            /// <summary>The budget of an apply's search: the seconds it has left, and whether it needs the components.</summary>
            public static FindBudget ForApply(double seconds, bool components) => new FindBudget(seconds, components);
        }

        /// <summary>The objects selected in the model view.</summary>
        public static List<ModelObject> ReadSelection()
        {
            var list = new List<ModelObject>();
            ModelObjectEnumerator selected = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
            while (selected.MoveNext())
            {
                if (selected.Current != null) list.Add(selected.Current);
            }
            return list;
        }

        /// <summary>
        /// Finds the joints among <paramref name="guids"/> (or <paramref name="preloaded"/>, or the
        /// selection when both are null). Joints come sorted by primary id, secondary id and end;
        /// the components already at a joint are read for the page [firstJoint, firstJoint +
        /// pageJoints) first (every joint when pageJoints is 0), then for the rest while the budget lasts.
        /// </summary>
        public static FindJointsResultDto Find(Model model, IReadOnlyList<string>? guids, string? primaryProfile = null,
            string? secondaryProfile = null, double tolerance = 50.0, IReadOnlyList<ModelObject>? preloaded = null,
            bool withIgnored = true, bool budgeted = true, int firstJoint = 0, int pageJoints = 0, FindBudget? budget = null)
        {
            budget ??= FindBudget.Default;
            return GlobalPlane.Run(model, () =>
            {
                var clock = Stopwatch.StartNew();
                var ignored = new Dictionary<string, (int Count, string Reason)>(StringComparer.Ordinal);
                var notFound = new List<IgnoredObjectDto>();
                var objects = new List<ModelObject>();
                if (preloaded != null || guids == null)
                {
                    objects.AddRange(preloaded ?? ReadSelection());
                }
                else
                {
                    foreach (var guid in guids)
                    {
                        var found = ModelEditOperations.Resolve(model, guid, out var error);
                        if (found == null) notFound.Add(new IgnoredObjectDto(guid, "not found", 1, error));
                        else objects.Add(found);
                    }
                }

                var candidates = new List<Beam>();
                var seen = new HashSet<int>();
                foreach (var obj in objects)
                {
                    if (!seen.Add(obj.Identifier.ID)) continue;
                    if (IsMember(obj, out var why)) { candidates.Add((Beam)obj); continue; }
                    string type = obj.GetType().Name;
                    ignored[type] = ignored.TryGetValue(type, out var had) ? (had.Count + 1, had.Reason) : (1, why!);
                }
                candidates = candidates.OrderBy(b => b.Identifier.ID).ToList();

                // The members are measured in a time box; the measurements of a member set too big
                // for one call are kept (JointMeasureCache) and the next call with the same members
                // continues them.
                string? modelKey = ModelKey.Of(model);
                var kept = JointMeasureCache.Open(
                    modelKey == null ? null : JointMeasureCache.KeyOf(modelKey, string.Join(",", candidates.Select(b => b.Identifier.ID))),
                    ParallelCalls.CurrentCallChangesModel, out _, out _);
                List<Member> members;
                int unreadable;
                string? truncated = null;
                lock (kept.Lock)
                {
                    var state = kept.State as MeasureState ?? new MeasureState();
                    kept.State = state;
                    if (kept.Total < 0) kept.Total = candidates.Count;
                    var step = JointMeasureCache.Measure(kept, i =>
                        {
                            if (Member.Read(model, candidates[i]) is { } member) state.Members.Add(member);
                            else state.Unreadable++;
                        },
                        () => clock.Elapsed.TotalSeconds, budgeted ? budget.MeasureSeconds : double.MaxValue);
                    if (!step.Complete && kept.Kept)
                    {
                        return new FindJointsResultDto
                        {
                            Message = JointMeasureCache.MeasuringText(step, budget.MeasureSeconds, null, false, false, ModelChangeWatcher.Active, ApplySearchCache.Minutes()),
                            MembersExamined = step.Examined,
                            Measuring = new JointMeasuringDto(step.Examined, step.Total, false, step.ThisCall, step.Seconds, kept.Calls,
                                JointMeasureCache.CallsLeft(step.Total - step.Examined, step.ThisCall, step.Seconds, budget.MeasureSeconds), true),
                        };
                    }
                    if (!step.Complete)
                    {
                        truncated = string.Format(CultureInfo.InvariantCulture,
                            "the {0:0}-second measuring budget was spent after {1} of the {2} members", budget.MeasureSeconds, step.Examined, step.Total);
                    }
                    members = state.Members.ToList();
                    unreadable = state.Unreadable;
                }
                if (unreadable > 0) ignored["unreadable"] = (unreadable, "its solid could not be read");

                // Every member end that is at another member, with the member it is at.
                var ends = new Dictionary<(int Id, string End), List<(Member Other, EndContact Contact)>>();
                var grid = new Grid(members);
                foreach (var a in members)
                {
                    foreach (var end in new[] { "start", "end" })
                    {
                        var at = new List<(Member, EndContact)>();
                        foreach (var b in grid.Around(a, tolerance))
                        {
                            if (b.Id == a.Id) continue;
                            if (Contact(a, end, b, tolerance) is { } contact) at.Add((b, contact));
                        }
                        if (at.Count > 0) ends[(a.Id, end)] = at.OrderBy(c => Math.Abs(c.Item2.Gap)).ThenBy(c => c.Item1.Id).ToList();
                    }
                }

                var joints = new List<FoundJointDto>();
                var ambiguous = new List<AmbiguousJointDto>();
                var endPairs = new List<AmbiguousJointDto>();
                var pairsDone = new HashSet<(int, int)>();
                var scope = DecisionScope.For("ambiguousMain");
                foreach (var entry in ends.OrderBy(e => e.Key.Id).ThenBy(e => e.Key.End, StringComparer.Ordinal))
                {
                    Member a = members.First(m => m.Id == entry.Key.Id);
                    var (b, contact) = entry.Value[0];
                    string? otherEnd = EndAt(ends, b.Id, a.Id);
                    if (otherEnd == null)
                    {
                        joints.Add(Joint(b, a, entry.Key.End, contact, entry.Value, ends));
                        continue;
                    }
                    // Both have an end at the other: one ambiguous pair, settled by the call's decision.
                    if (!pairsDone.Add((Math.Min(a.Id, b.Id), Math.Max(a.Id, b.Id)))) continue;
                    var pair = Ambiguous(a, entry.Key.End, b, otherEnd);
                    endPairs.Add(pair);
                    string key = AmbiguousMainRule.SituationKey(a.Ref.Profile, b.Ref.Profile, pair.Kind);
                    string? answer = scope?.Answer(key, out _);
                    if (answer == null)
                    {
                        scope?.AddPending(key, AmbiguousMainRule.Label(a.Ref.Profile, b.Ref.Profile, pair.Kind));
                    }
                    if (answer == AmbiguousMainRule.Rule && pair.RuleMainId is int mainId)
                    {
                        var (main, secondary, secondaryEnd) = mainId == a.Id ? (a, b, otherEnd) : (b, a, entry.Key.End);
                        var secondaryContact = Contact(secondary, secondaryEnd, main, tolerance)!;
                        joints.Add(Joint(main, secondary, secondaryEnd, secondaryContact, ends[(secondary.Id, secondaryEnd)], ends)
                            with { MainBy = "rule: " + pair.Reason.Substring(pair.Reason.IndexOf(": ", StringComparison.Ordinal) + 2) });
                    }
                    else
                    {
                        ambiguous.Add(pair);
                    }
                }

                int all = joints.Count;
                // A member of a joint the profile filter leaves out is still joined.
                var joined = new HashSet<int>(joints.SelectMany(j => new[] { j.Primary.Id, j.Secondary.Id })
                    .Concat(ambiguous.SelectMany(p => new[] { p.A.Id, p.B.Id })));
                joints = joints
                    .Where(j => Matches(j.Primary.Profile, primaryProfile) && Matches(j.Secondary.Profile, secondaryProfile))
                    .OrderBy(j => j.Primary.Id).ThenBy(j => j.Secondary.Id).ThenBy(j => j.End, StringComparer.Ordinal)
                    .ToList();
                int filteredOut = all - joints.Count;

                if (budget.Components)
                {
                    joints = ReadComponents(joints, members, firstJoint, pageJoints,
                        budgeted ? budget.MeasureSeconds : double.MaxValue, clock);
                }

                // Members with no end at each other but joined through plates (a gusset, a cleat):
                // the rule's main member (the column, else the deeper section) first.
                List<ThroughJointDto>? through = null;
                bool throughComplete = true;
                if (budget.Components)
                {
                    through = new List<ThroughJointDto>();
                    var links = new JointLinks(TimeSpan.FromSeconds(JointLimits.FindThroughSeconds));
                    var pairs = new HashSet<(int, int)>(joints.Select(j => (Math.Min(j.Primary.Id, j.Secondary.Id), Math.Max(j.Primary.Id, j.Secondary.Id)))
                        .Concat(endPairs.Select(p => (Math.Min(p.A.Id, p.B.Id), Math.Max(p.A.Id, p.B.Id)))));
                    foreach (var a in members)
                    {
                        foreach (var b in grid.Around(a, tolerance + ThroughReach).Where(m => m.Id > a.Id && !pairs.Contains((a.Id, m.Id))))
                        {
                            if (links.OutOfTime) { throughComplete = false; break; }
                            if (links.Between(a.Part, b.Part) is not { Plates.Count: > 0 }) continue;
                            bool bIsMain = AmbiguousMainRule.Choose(a.IsColumn, a.Depth, b.IsColumn, b.Depth).Index == 1;
                            through.Add(bIsMain ? new ThroughJointDto(b.Ref, a.Ref) : new ThroughJointDto(a.Ref, b.Ref));
                            joined.Add(a.Id);
                            joined.Add(b.Id);
                        }
                    }
                }

                var unjoined = members.Where(m => !joined.Contains(m.Id)).Select(m => m.Ref).ToList();
                var ignoredRows = withIgnored
                    ? notFound.Concat(ignored.Select(i => new IgnoredObjectDto(null, i.Key, i.Value.Count, i.Value.Reason))).ToList()
                    : new List<IgnoredObjectDto>();

                string message = string.Format(CultureInfo.InvariantCulture,
                    "{0} joint(s) among {1} member(s) (tolerance {2:0.#} mm){3}; {4} ambiguous pair(s), {5} member(s) with no joint{6}.",
                    joints.Count, members.Count, tolerance,
                    filteredOut > 0 ? ", " + filteredOut + " more left out by the profile filter" : string.Empty,
                    ambiguous.Count, unjoined.Count,
                    through == null ? string.Empty : ", " + through.Count + " pair(s) joined only through plates" + (throughComplete ? string.Empty : " (not all pairs were read in time: connections.findThroughSeconds)"))
                    + (truncated == null ? string.Empty : " TRUNCATED: " + truncated + ", so joints may be missing.");
                return new FindJointsResultDto
                {
                    Message = message,
                    JointCount = joints.Count,
                    FilteredOut = filteredOut,
                    MembersExamined = members.Count,
                    Joints = joints,
                    ThroughPlates = through,
                    Counts = through == null ? null : new JointCountsDto(joints.Count, filteredOut, through.Count, ambiguous.Count, unjoined.Count,
                        ignoredRows.Sum(i => i.Count),
                        joints.Count(j => j.ExistingComponents is null), joints.Count(j => j.ExistingComponents is { Count: > 0 }), throughComplete),
                    Ambiguous = ambiguous,
                    Unjoined = unjoined,
                    Ignored = ignoredRows,
                    EndPairs = endPairs,
                    Truncated = truncated != null,
                    TruncatedReason = truncated,
                };
            });
        }

        /// <summary>
        /// Each named pair measured on its own, in the order given: the joint when an end of the
        /// secondary is at the primary, else why it is not a joint.
        /// </summary>
        public static IEnumerable<PairOutcome> AnalyzePairs(Model model, IReadOnlyList<(string Primary, string Secondary)> pairs, double tolerance)
        {
            return GlobalPlane.Run(model, () =>
            {
                var outcomes = new List<PairOutcome>();
                for (int i = 0; i < pairs.Count; i++)
                {
                    var (primary, pRef, pProblem) = ReadNamed(model, pairs[i].Primary);
                    var (secondary, sRef, sProblem) = ReadNamed(model, pairs[i].Secondary);
                    string? problem = pProblem ?? sProblem;
                    FoundJointDto? joint = null;
                    if (problem == null && primary!.Id == secondary!.Id)
                    {
                        problem = "The primary and the secondary are the same member.";
                    }
                    else if (problem == null)
                    {
                        var at = new[] { "start", "end" }
                            .Select(end => (End: end, Contact: Contact(secondary!, end, primary!, tolerance)))
                            .Where(c => c.Contact != null)
                            .OrderBy(c => Math.Abs(c.Contact!.Gap))
                            .FirstOrDefault();
                        if (at.Contact == null)
                        {
                            problem = string.Format(CultureInfo.InvariantCulture,
                                "Neither end of the {0} ({1}) is within {2:0.#} mm of the {3} ({4}).",
                                sRef.Profile, sRef.Id, tolerance, pRef.Profile, pRef.Id);
                        }
                        else
                        {
                            var ends = new Dictionary<(int, string), List<(Member, EndContact)>>();
                            joint = Joint(primary!, secondary!, at.End, at.Contact, new List<(Member, EndContact)> { (primary!, at.Contact) }, ends);
                            joint = ReadComponents(new List<FoundJointDto> { joint }, new List<Member> { primary!, secondary! }, 0, 0, double.MaxValue, Stopwatch.StartNew())[0];
                        }
                    }
                    outcomes.Add(new PairOutcome(i, pRef, sRef, joint, problem));
                }
                return outcomes;
            });
        }

        private static (Member? Member, JointMemberRefDto Ref, string? Problem) ReadNamed(Model model, string id)
        {
            var obj = ModelEditOperations.Resolve(model, id, out var error);
            if (obj == null) return (null, new JointMemberRefDto(id, 0, string.Empty), error);
            if (!IsMember(obj, out var why) || Member.Read(model, (Beam)obj) is not { } member)
            {
                return (null, new JointMemberRefDto(obj.Identifier.GUID.ToString(), obj.Identifier.ID, (obj as Part)?.Profile.ProfileString ?? string.Empty),
                    "'" + id + "' is not a member: " + (why ?? "its solid could not be read") + ".");
            }
            return (member, member.Ref, null);
        }

        /// <summary>A beam or column that is not a plate; why another object is ignored.</summary>
        private static bool IsMember(ModelObject obj, out string? why)
        {
            why = obj switch
            {
                Beam beam when ConnectionSiteCheck.IsPlateProfile(beam.Profile?.ProfileString) => "a plate profile, not a member",
                Beam => null,
                Part => "a plate or other part, not a member",
                BoltGroup => "bolts are not members",
                BaseWeld => "welds are not members",
                BaseComponent => "components are not members",
                _ => "not a member",
            };
            return why == null;
        }

        private static bool Matches(string profile, string? filter) =>
            filter == null || string.Equals(profile.Trim(), filter.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>The end of member <paramref name="id"/> that is at <paramref name="other"/>, or null.</summary>
        private static string? EndAt(Dictionary<(int Id, string End), List<(Member Other, EndContact Contact)>> ends, int id, int other)
        {
            foreach (var end in new[] { "start", "end" })
            {
                if (ends.TryGetValue((id, end), out var at) && at.Any(c => c.Other.Id == other)) return end;
            }
            return null;
        }

        private static FoundJointDto Joint(Member primary, Member secondary, string end, EndContact contact,
            List<(Member Other, EndContact Contact)> candidates,
            Dictionary<(int Id, string End), List<(Member Other, EndContact Contact)>> ends)
        {
            string otherEnd = end == "start" ? "end" : "start";
            int? otherPrimary = ends.TryGetValue((secondary.Id, otherEnd), out var far)
                ? far.Select(c => (int?)c.Other.Id).FirstOrDefault(id => id != primary.Id)
                : null;
            var others = candidates.Select(c => c.Other.Id).Where(id => id != primary.Id).Distinct().OrderBy(id => id).ToList();
            double angle = Angle(primary.Along, secondary.Along);
            return new FoundJointDto(primary.Ref, secondary.Ref, end, contact.Approach, contact.TargetFace,
                Math.Round(contact.Gap, 1), Math.Round(angle, 1), otherPrimary != null, otherPrimary, others, null,
                string.Format(CultureInfo.InvariantCulture, "{0} ({1}) {2} {3} {4} ({5})",
                    secondary.Ref.Profile, secondary.Ref.Id, end, Wording(contact.Approach), primary.Ref.Profile, primary.Ref.Id));
        }

        private static string Wording(string approach) => approach switch
        {
            "web-side" => "into the side of",
            "flange-face" => "onto the flange of",
            "axial" => "end to end with",
            "resting-on" => "resting on",
            _ => "at",
        };

        /// <summary>
        /// The pair as ambiguous: its kind (column-top, end-to-end, corner) and the member the
        /// rule takes as main (the column, else the deeper section, at a corner the one running
        /// on, else the longer), or none when the rule cannot say.
        /// </summary>
        private static AmbiguousJointDto Ambiguous(Member a, string endOfA, Member b, string endOfB)
        {
            double angle = Angle(a.Along, b.Along);
            bool columnUpperEnd = a.IsColumn != b.IsColumn && (a.IsColumn ? a.IsUpper(endOfA) : b.IsUpper(endOfB));
            string kind = AmbiguousMainRule.Kind(angle, a.IsColumn, b.IsColumn, columnUpperEnd);
            var (index, rule) = AmbiguousMainRule.Choose(a.IsColumn, a.Depth, b.IsColumn, b.Depth);
            if (index < 0 && kind == "corner")
            {
                (index, rule) = AmbiguousMainRule.ChooseCorner(
                    AmbiguousMainRule.RunOnPast(a.EndPoint(endOfA), a.EndPoint(Other(endOfA)), b.Start, b.Along), a.Width / 2, a.Length,
                    AmbiguousMainRule.RunOnPast(b.EndPoint(endOfB), b.EndPoint(Other(endOfB)), a.Start, a.Along), b.Width / 2, b.Length);
            }
            return new AmbiguousJointDto(a.Ref, b.Ref,
                "each has an end at the other (" + kind + ")" + (rule == null ? string.Empty : "; the rule takes: " + rule))
            {
                Kind = kind,
                RuleMainId = index < 0 ? null : index == 0 ? a.Id : b.Id,
                EndOfA = endOfA,
                EndOfB = endOfB,
                AngleDegrees = Math.Round(angle, 1),
                OneColumn = a.IsColumn != b.IsColumn,
            };
        }

        private static string Other(string end) => end == "start" ? "end" : "start";

        /// <summary>The angle between two axes, 0 to 90 degrees.</summary>
        private static double Angle(Vec3 a, Vec3 b) => Math.Acos(Math.Min(1, Math.Abs(a.Dot(b)))) * 180 / Math.PI;

        /// <summary>The components already joining each joint's pair; null on a joint whose components were not read.</summary>
        private static List<FoundJointDto> ReadComponents(List<FoundJointDto> joints, List<Member> members, int firstJoint, int pageJoints,
            double seconds, Stopwatch clock)
        {
            var byId = members.ToDictionary(m => m.Id);
            var placed = new Dictionary<int, List<JointComponentReader.Placed>?>();
            List<JointComponentReader.Placed>? On(int id)
            {
                if (!placed.TryGetValue(id, out var list))
                {
                    placed[id] = list = byId.TryGetValue(id, out var m) ? JointComponentReader.OnMember(m.Part, MaxComponentsPerMember) : null;
                }
                return list;
            }

            var order = Enumerable.Range(0, joints.Count)
                .OrderBy(i => pageJoints <= 0 || (i >= firstJoint && i < firstJoint + pageJoints) ? 0 : 1).ThenBy(i => i);
            var result = joints.ToArray();
            foreach (int i in order)
            {
                if (clock.Elapsed.TotalSeconds > seconds) break;
                var joint = joints[i];
                var onPrimary = On(joint.Primary.Id);
                var onSecondary = On(joint.Secondary.Id);
                result[i] = onPrimary == null || onSecondary == null
                    ? joint
                    : joint with { ExistingComponents = JointComponentReader.Joining(onPrimary.Concat(onSecondary), joint.Primary.Id, joint.Secondary.Id) };
            }
            return result.ToList();
        }

        /// <summary>The members measured so far of one kept member set.</summary>
        private sealed class MeasureState
        {
            public readonly List<Member> Members = new List<Member>();
            public int Unreadable;
        }

        /// <summary>How a member's end meets another member: the signed gap (negative = runs into it), approach and face.</summary>
        private sealed record EndContact(double Gap, string Approach, string TargetFace);

        /// <summary>
        /// Whether the end-face centre of <paramref name="a"/>'s <paramref name="end"/> is at
        /// <paramref name="b"/>: within <paramref name="tolerance"/> of b's box, or, for an end
        /// lying along a face of b, its section within tolerance of that face (resting on it).
        /// </summary>
        private static EndContact? Contact(Member a, string end, Member b, double tolerance)
        {
            Vec3 p = a.EndPoint(end);
            Vec3 run = end == "start" ? -a.Along : a.Along;
            Vec3 local = b.ToLocal(p);
            Vec3 runLocal = new Vec3(run.Dot(b.Box.AxisX), run.Dot(b.Box.AxisY), run.Dot(b.Box.AxisZ));
            double[] l = { local.X, local.Y, local.Z };
            double[] min = { b.Box.LocalMin.X, b.Box.LocalMin.Y, b.Box.LocalMin.Z };
            double[] max = { b.Box.LocalMax.X, b.Box.LocalMax.Y, b.Box.LocalMax.Z };
            double[] r = { runLocal.X, runLocal.Y, runLocal.Z };
            double[] outside = new double[3];
            for (int k = 0; k < 3; k++) outside[k] = Math.Max(0, Math.Max(min[k] - l[k], l[k] - max[k]));
            double distance = Math.Sqrt(outside.Sum(o => o * o));

            int face;
            double gap;
            if (distance > 0)
            {
                face = Array.IndexOf(outside, outside.Max());
                gap = distance;
            }
            else
            {
                // Inside: how far the end runs in, back along its own run to the face it entered by.
                face = -1;
                gap = double.MaxValue;
                for (int k = 0; k < 3; k++)
                {
                    if (Math.Abs(r[k]) < 1e-9) continue;
                    double back = r[k] > 0 ? l[k] - min[k] : max[k] - l[k];
                    double t = back / Math.Abs(r[k]);
                    if (t < gap) { gap = t; face = k; }
                }
                if (face < 0) return null;
                gap = -gap;
            }

            double runsInto = Math.Abs(r[face]);
            if (gap <= tolerance)
            {
                if (face == 0) return new EndContact(gap, Math.Abs(r[0]) >= 0.9 ? "axial" : "resting-on", "end");
                if (runsInto >= 0.5)
                {
                    return face == 2
                        ? new EndContact(gap, "web-side", b.IsOpenSection ? "recessed" : "outer")
                        : new EndContact(gap, "flange-face", "outer");
                }
            }
            if (face == 0 || runsInto >= 0.5) return null;

            // The end lies along a side face of b: its own section rests on that face.
            Vec3 normal = face == 1 ? b.Box.AxisY : b.Box.AxisZ;
            double reach = 0.5 * (Math.Abs(normal.Dot(a.Box.AxisY)) * a.Depth + Math.Abs(normal.Dot(a.Box.AxisZ)) * a.Width);
            double resting = distance - reach;
            if (distance <= 0 || resting > tolerance || resting < -tolerance) return null;
            for (int k = 0; k < 3; k++)
            {
                if (k != face && outside[k] > tolerance) return null;
            }
            return new EndContact(resting, "resting-on", Math.Abs(normal.Z) >= 0.7 ? "top" : "side");
        }

        /// <summary>The members by the cells of a coarse grid their global boxes cover, so a member is only compared with those near it.</summary>
        private sealed class Grid
        {
            private const double Cell = 2000.0;
            private readonly Dictionary<(long, long, long), List<Member>> _cells = new Dictionary<(long, long, long), List<Member>>();
            private readonly double _largest;

            public Grid(IEnumerable<Member> members)
            {
                foreach (var m in members)
                {
                    _largest = Math.Max(_largest, Math.Max(m.Depth, m.Width));
                    foreach (var key in Keys(m.Min, m.Max, 0))
                    {
                        if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<Member>();
                        list.Add(m);
                    }
                }
            }

            /// <summary>The members whose boxes, grown by the tolerance and both sections, overlap this one's (Member.Near).</summary>
            public IEnumerable<Member> Around(Member a, double tolerance)
            {
                var seen = new HashSet<int>();
                foreach (var key in Keys(a.Min, a.Max, tolerance + Math.Max(a.Depth, a.Width) + _largest))
                {
                    if (!_cells.TryGetValue(key, out var list)) continue;
                    foreach (var b in list)
                    {
                        if (seen.Add(b.Id) && a.Near(b, tolerance)) yield return b;
                    }
                }
            }

            private static IEnumerable<(long, long, long)> Keys(Vec3 min, Vec3 max, double grow)
            {
                long C(double v) => (long)Math.Floor(v / Cell);
                for (long x = C(min.X - grow); x <= C(max.X + grow); x++)
                    for (long y = C(min.Y - grow); y <= C(max.Y + grow); y++)
                        for (long z = C(min.Z - grow); z <= C(max.Z + grow); z++)
                            yield return (x, y, z);
            }
        }

        /// <summary>One member as measured: its axis, its box in its own frame and its section sizes.</summary>
        private sealed class Member
        {
            public Part Part = null!;
            public JointMemberRefDto Ref = null!;
            public int Id;
            public Vec3 Start, End, Along;
            public double Length, Depth, Width;
            public bool IsColumn, IsOpenSection;
            public OrientedBoxResult Box = null!;
            private Vec3 _min, _max;
            public Vec3 Min => _min;
            public Vec3 Max => _max;

            public Vec3 EndPoint(string end) => end == "start" ? Start : End;

            public bool IsUpper(string end) => EndPoint(end).Z >= EndPoint(Other(end)).Z;

            public Vec3 ToLocal(Vec3 p)
            {
                Vec3 d = p - Box.Origin;
                return new Vec3(d.Dot(Box.AxisX), d.Dot(Box.AxisY), d.Dot(Box.AxisZ));
            }

            /// <summary>Whether the two global boxes, grown by the tolerance and the larger section, overlap.</summary>
            public bool Near(Member other, double tolerance)
            {
                double grow = tolerance + Math.Max(Depth, Width) + Math.Max(other.Depth, other.Width);
                return _min.X - grow <= other._max.X && other._min.X <= _max.X + grow
                    && _min.Y - grow <= other._max.Y && other._min.Y <= _max.Y + grow
                    && _min.Z - grow <= other._max.Z && other._min.Z <= _max.Z + grow;
            }

            /// <summary>The member measured on the global plane: its solid's vertices projected on its own axes give its box.</summary>
            public static Member? Read(Model model, Beam beam)
            {
                Vec3 start = Vec3.From(beam.StartPoint), end = Vec3.From(beam.EndPoint);
                Vec3 run = end - start;
                var solid = beam.GetSolid();
                if (run.Length < 1e-6 || solid == null || !solid.IsValid()) return null;
                var system = beam.GetCoordinateSystem();
                Vec3 x = SolidProbe.ToVec3(system.AxisX).Normalized();
                Vec3 z = x.Cross(SolidProbe.ToVec3(system.AxisY)).Normalized();
                Vec3 y = z.Cross(x), origin = SolidProbe.ToVec3(system.Origin);
                var local = MemberFrameOperations.SolidVertices(solid).Select(v => v - origin).Select(d => new Vec3(d.Dot(x), d.Dot(y), d.Dot(z))).ToList();
                if (local.Count == 0) return null;
                var box = new OrientedBoxResult(origin, x, y, z,
                    new Vec3(local.Min(v => v.X), local.Min(v => v.Y), local.Min(v => v.Z)),
                    new Vec3(local.Max(v => v.X), local.Max(v => v.Y), local.Max(v => v.Z)));
                var corners = box.Corners();
                string profileType = string.Empty;
                try { beam.GetReportProperty("PROFILE_TYPE", ref profileType); } catch (Exception) { profileType = string.Empty; }
                var along = run.Normalized();
                return new Member
                {
                    Part = beam,
                    Id = beam.Identifier.ID,
                    Ref = new JointMemberRefDto(beam.Identifier.GUID.ToString(), beam.Identifier.ID, beam.Profile?.ProfileString ?? string.Empty)
                    {
                        ProfileType = string.IsNullOrWhiteSpace(profileType) ? null : profileType.Trim(),
                    },
                    Start = start,
                    End = end,
                    Along = along,
                    Length = run.Length,
                    Depth = box.Lengths.Y,
                    Width = box.Lengths.Z,
                    IsColumn = beam.Type == Beam.BeamTypeEnum.COLUMN || Math.Abs(along.Z) >= AmbiguousMainRule.ColumnCos,
                    IsOpenSection = profileType.Trim() is "I" or "U" or "i" or "u",
                    Box = box,
                    _min = new Vec3(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
                    _max = new Vec3(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z)),
                };
            }
        }
    }
}
