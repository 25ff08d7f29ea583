/*
 * Holds learned connection groups and drafts the tool calls that rebuild one. Merge joins two
 * learned lists by Signature, sums their counts, trims examples and recipes, recomputes Share and
 * keeps the 40 most frequent groups. JointGroupRebuild.Plan first takes the main joint's steps
 * from JointRebuild.Plan, then adds one parts step that creates every stay. After that it adds
 * bolt and weld steps for each stay, and notes for stay ends that another joint makes. Stay points
 * go through Loc into the secondary's frame, and Part turns stay names into references to the
 * parts step's output ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    // A learned connection group: a main joint between a primary and a secondary profile, with the stays its
    // examples carry between the joint's two members.
    public sealed class JointGroup
    {
        public string Signature { get; set; } = string.Empty;
        public string Name { get; set; } = "connection";
        public string Description { get; set; } = string.Empty;

        public string JointType { get; set; } = string.Empty;
        public string PrimaryRole { get; set; } = string.Empty;
        public string PrimaryProfile { get; set; } = string.Empty;
        public string SecondaryRole { get; set; } = string.Empty;

        public string SecondaryProfile { get; set; } = string.Empty;
        public string Method { get; set; } = string.Empty;
        public List<string> MainRecipes { get; set; } = new List<string>();
        public List<GroupStay> Stays { get; set; } = new List<GroupStay>();
        public int Count { get; set; }
        public int PairJoints { get; set; }
        public int PairWithStays { get; set; }
        public double Share { get; set; }
        public List<JointGroupExample> Examples { get; set; } = new List<JointGroupExample>();

        // where the main joint sits between the two members in the example; none for an end-to-end pair
        public RecipeJointFrame Frame { get; set; }

        // the stays were inferred from the recipes only, not recorded from an example
        public bool Inferred { get; set; }
        /// <summary>
        /// Groups with the same Signature become one entry. That entry keeps the non-count fields
        /// of its first occurrence, and entries from a come before those from b.
        /// </summary>
        public static List<JointGroup> Merge(List<JointGroup> a, List<JointGroup> b)
        {
            // If either list is null, the other one is returned as it is, or null if both are
            // null, with no sorting, capping or Share recompute.
            if (a == null || b == null) { return a ?? b; }
            var byKey = new Dictionary<string, JointGroup>(StringComparer.Ordinal);
            foreach (var g in a.Concat(b))
            {
                if (!byKey.TryGetValue(g.Signature, out var e))
                {
                    // The first occurrence is copied so that the sums below never change a group
                    // the caller still holds.
                    byKey[g.Signature] = Copy(g);
                    continue;
                }
                e.Count += g.Count;
                e.PairJoints += g.PairJoints;
                e.PairWithStays += g.PairWithStays;
                // Only the first five examples survive, so a's examples push out b's once five are
                // present.
                e.Examples = e.Examples.Concat(g.Examples).Take(5).ToList();
                // Recipe names are de-duplicated by ordinal comparison and capped at six, in
                // first-seen order.
                e.MainRecipes = e.MainRecipes.Concat(g.MainRecipes).Distinct(StringComparer.Ordinal).Take(6).ToList();
            }

            foreach (var g in byKey.Values)
            {
                // Share is recomputed for every kept group, single ones included, as Count /
                // PairJoints. For example, Count 5 and PairJoints 8 give 0.625, which
                // DesignRules.Round then rounds to two places. Zero pair joints give 0 instead of
                // a division by zero.
                g.Share = g.PairJoints > 0 ? DesignRules.Round((double)g.Count / g.PairJoints, 2) : 0;
            }

            // Most frequent groups come first, and ties are ordered by Signature so the result is
            // stable. Anything past 40 groups is dropped.
            return byKey.Values.OrderByDescending(g => g.Count).ThenBy(g => g.Signature, StringComparer.Ordinal).Take(40).ToList();
        }

        /// <summary>
        /// The lists are new, but their elements (stays, examples) and Frame are the same objects
        /// as in g, so changing a stay through the copy also changes it in g.
        /// </summary>
        internal static JointGroup Copy(JointGroup g) => new JointGroup
        {
            Signature = g.Signature,
            Name = g.Name,
            Description = g.Description,
            JointType = g.JointType,
            PrimaryRole = g.PrimaryRole,
            PrimaryProfile = g.PrimaryProfile,
            SecondaryRole = g.SecondaryRole,
            SecondaryProfile = g.SecondaryProfile,
            Method = g.Method,
            MainRecipes = g.MainRecipes.ToList(),
            Stays = g.Stays.ToList(),
            Count = g.Count,
            PairJoints = g.PairJoints,
            PairWithStays = g.PairWithStays,
            Share = g.Share,
            Examples = g.Examples.ToList(),
            Frame = g.Frame,
            Inferred = g.Inferred,
        };
    }

    public sealed class GroupStay
    {
        /// <summary>
        /// Plan finds a stay by this name with FindIndex to build its "$sN.ids[i]" reference, so
        /// two stays with the same Part name would both point at the first one.
        /// </summary>
        public string Part { get; set; } = "stay1";
        public string Name { get; set; } = "stay";
        public string Role { get; set; } = string.Empty;
        public string Profile { get; set; } = string.Empty;
        /// <summary>
        /// When this is null, the parts step falls back to S235JR.
        /// </summary>
        public string? Material { get; set; }

        public double? LengthMm { get; set; }

        /// <summary>
        /// "primary" and "secondary" refer to the joint's two members. Any other name is resolved
        /// through ToProfile when the check notes are written.
        /// </summary>
        public string From { get; set; } = "primary";
        public string To { get; set; } = "secondary";

        public string ToProfile { get; set; } = string.Empty;
        /// <summary>
        /// Plan treats text starting with "bolted directly" or "welded directly", or the exact text
        /// "nothing found", as needing no other joint. Any other text makes a check note telling
        /// the user to draft that end's joint.
        /// </summary>
        public string AtFrom { get; set; } = string.Empty;
        public string AtTo { get; set; } = string.Empty;
        /// <summary>
        /// Loc reads index 0 as along, 1 as up and 2 as side. If any stay lacks either point, Plan
        /// places none of the stays.
        /// </summary>
        public double[]? FromPoint { get; set; }

        public double[]? ToPoint { get; set; }
        public List<GroupStayBolt>? Bolts { get; set; }
        public List<string> EndRecipes { get; set; } = new List<string>();
        public List<RecipeWeld>? Welds { get; set; }
    }

    public sealed class GroupStayBolt
    {
        public string Text { get; set; } = string.Empty;
        public double Size { get; set; }
        public int Bolts { get; set; }
        public bool Site { get; set; }
        public string Standard { get; set; } = string.Empty;
        public double? Tolerance { get; set; }
        /// <summary>
        /// Only direct bolts are drafted. Indirect ones are listed as not rebuilt.
        /// </summary>
        public bool Direct { get; set; }

        /// <summary>
        /// If any name here starts with "other", the bolt is not drafted. The first name that is
        /// not the stay itself becomes partToBoltTo, and "primary" is used when there is none.
        /// </summary>
        public List<string> Through { get; set; } = new List<string>();

        /// <summary>
        /// Components along the reference joint frame's out, up and across axes. BoltStep drafts
        /// nothing unless there are exactly three.
        /// </summary>
        public double[]? Axis { get; set; }

        /// <summary>
        /// An empty list means BoltStep returns null, and the bolt is listed as not rebuilt.
        /// </summary>
        public List<double[]> Positions { get; set; } = new List<double[]>();
        public List<double> Pitch { get; set; } = new List<double>();
        public double? EndDistance { get; set; }
    }

    public sealed class JointGroupExample
    {
        public int PrimaryId { get; set; }
        public int? SecondaryId { get; set; }
        public string? Level { get; set; }

        public double[]? Centre { get; set; }
        public double? Half { get; set; }
        public List<int> StayIds { get; set; } = new List<int>();
        public List<int> DetailIds { get; set; } = new List<int>();
    }

    // Drafts the tool calls that rebuild a group: its main joint's steps, then the stays, their bolts and welds.
    public static class JointGroupRebuild
    {
        /// <summary>
        /// Steps are numbered in order as they are added, so a stay bolt or weld step's number
        /// depends on how many main-joint steps came before it. Anything that cannot be drafted
        /// goes to notRebuilt, and anything the user must do by hand goes to check. Finish turns
        /// all three lists into the plan.
        /// </summary>
        public static RebuildPlanDto Plan(JointGroup g, JointRecipe mainRecipe, RebuildTarget target, double? undesignedWeldSize = null)
        {
            var steps = new List<BuildDraftDto>();
            var notRebuilt = new List<string>();
            var check = new List<string>();

            if (mainRecipe != null)
            {
                var joint = JointRebuild.Plan(mainRecipe, target, undesignedWeldSize);
                steps.AddRange(joint.Steps);
                notRebuilt.AddRange(joint.NotRebuilt);
                check.AddRange(joint.CheckFirst);
                if (joint.Steps.Count == 0)
                {
                    // A main joint that yields no steps still leaves its summary in the check
                    // list, so the reason is not lost.
                    check.Add("The main joint (" + mainRecipe.Component + "): " + joint.Summary);
                }
            }
            else
            {
                check.Add("The main joint's recipe is not in the profile; obdedor_design_profile suggest kind=joint primaryProfile=" + g.PrimaryProfile + " secondaryProfile=" + g.SecondaryProfile + " lists it.");
            }

            var frame = g.Frame;
            // Stays can only be placed with a joint frame and recorded end points. Otherwise only
            // the main joint's steps are returned.
            if (g.Inferred || frame == null || g.Stays.Any(s => s.FromPoint == null || s.ToPoint == null))
            {
                notRebuilt.Add(g.Inferred
                    ? "The stays were inferred from the recipes only (a profile learned before connection groups): learn the reference again to place them."
                    : "The stays' positions were not recorded (the main joint has no joint frame: an end-to-end pair): model them from the example.");
                return Finish(steps, notRebuilt, check);
            }

            // Without a target, placeholder text stands in for the references, and the joint is
            // assumed to be at the secondary's end.
            var primaryRef = target?.Primary ?? "<primary GUID or ID>";
            var secondaryRef = target?.Secondary ?? "<secondary GUID or ID>";
            var end = target?.SecondaryEnd ?? "end";

            // At the start end the side coordinate is mirrored. For example, side 30 becomes -30.
            int sideSign = end == "start" ? -1 : 1;
            // This is the number the parts step will have, so later steps can refer to its output.
            // After three main-joint steps it is 4, and the first stay becomes "$s4.ids[0]".
            int partsStep = steps.Count + 1;
            var parts = g.Stays.Select(s => (object)new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["type"] = "beam",
                ["points"] = new List<object>
                {
                    Loc(s.FromPoint!),
                    Loc(s.ToPoint!),
                },
                ["profile"] = s.Profile,
                ["material"] = s.Material ?? "S235JR",
                ["name"] = s.Name.ToUpperInvariant(),
                ["position"] = new Dictionary<string, object?> { ["plane"] = "MIDDLE", ["depth"] = "MIDDLE" },
            }).ToList();
            steps.Add(new BuildDraftDto(
                "obdedor_create_parts",
                new Dictionary<string, object?>(StringComparer.Ordinal) { ["parts"] = parts },
                "Step " + partsStep + ": " + string.Join(", ", g.Stays.Select(s => s.Part + " (" + s.Profile + " " + s.Name + ", " + F(s.LengthMm.GetValueOrDefault()) + " mm)")) + ", between the points they had on the reference's example.",
                new[]
                {
                    "Points are in the secondary's own frame (obdedor_get_member_frame), from its " + end + " face, as the main joint's rebuild places its parts; " + (target?.SecondaryEnd == null ? "they assume the joint is at the secondary's END." : "the joint end was read from the model."),
                    "An angle's rotation about its axis (which way its legs point) was not recorded: compare it with the example and turn it with obdedor_modify_parts if needed.",
                }));

            // Turns a recorded point into the secondary's frame: along = q[0] - SecondaryEndOut,
            // up = q[1] + SecondaryHeight / 2, side = sideSign * q[2], each rounded to 0.1. For
            // example, q = [120, -50, 30] with SecondaryEndOut 20 and SecondaryHeight 300 gives
            // along 100, up 100, side 30.
            Dictionary<string, object?> Loc(double[] q) => new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["frame"] = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["part"] = secondaryRef,
                    ["from"] = end,
                    ["along"] = R1(q[0] - frame.SecondaryEndOut),
                    ["up"] = R1(q[1] + frame.SecondaryHeight / 2),
                    ["side"] = R1(sideSign * q[2]),
                },
            };
            // "primary" and "secondary" map to the target references, and a known stay maps to its
            // index in the parts step's ids. An unknown name is left as "<name>" for the user to
            // fill in.
            string Part(string name) => name == "primary" ? primaryRef : name == "secondary" ? secondaryRef : g.Stays.FindIndex(s => s.Part == name) is int i and >= 0 ? "$s" + partsStep + ".ids[" + i + "]" : "<" + name + ">";

            foreach (var s in g.Stays)
            {
                foreach (var b in s.Bolts ?? new List<GroupStayBolt>())
                {
                    if (!b.Direct || b.Through.Any(t => t.StartsWith("other", StringComparison.Ordinal)))
                    {
                        notRebuilt.Add(s.Part + ": " + b.Text + " - through a part of the joint at its end; build that joint after step " + partsStep + " (see checkFirst).");
                        continue;
                    }

                    // The step number is decided here because the bolt step is only added if
                    // BoltStep returns one.
                    var step = BoltStep(b, s, target, Loc, Part, steps.Count + 1);
                    if (step != null)
                    {
                        steps.Add(step);
                    }
                    else
                    {
                        notRebuilt.Add(s.Part + ": " + b.Text + " - the bolt direction needs the target joint: give primary and secondary to get this obdedor_create_bolt_group step.");
                    }
                }

                foreach (var w in s.Welds ?? new List<RecipeWeld>())
                {
                    // The first pair in Between is used when there is one. Otherwise From and To
                    // form the pair.
                    var pair = w.Between?.FirstOrDefault() ?? new List<string> { w.From, w.To };
                    // A weld is skipped if its pair does not have exactly two names or touches an
                    // "other" part, since it belongs to the joint at that end.
                    if (pair.Count != 2 || pair.Any(n => n.StartsWith("other", StringComparison.Ordinal)))
                    {
                        notRebuilt.Add(s.Part + ": weld " + w.From + " to " + w.To + " (" + w.Type + " " + F(w.Size) + ") - a part of the joint at its end; weld it with that joint.");
                        continue;
                    }

                    object size = w.Size;
                    // A size within 0.01 mm of the undesigned default is replaced by a prompt. The
                    // matching note is added to check only once, however many welds hit it.
                    if (undesignedWeldSize is > 0 && System.Math.Abs(w.Size - undesignedWeldSize.Value) < 0.01)
                    {
                        size = "<set the weld size, mm: the reference's is its environment default>";
                        var note = JointRebuild.UndesignedWeldNote(undesignedWeldSize.Value);
                        if (!check.Contains(note))
                        {
                            check.Add(note);
                        }
                    }

                    var args = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["mainPart"] = Part(pair[0]),
                        ["secondaryPart"] = Part(pair[1]),
                        ["sizeAbove"] = size,
                        ["typeAbove"] = "fillet",
                        ["shopWeld"] = w.Shop,
                    };
                    // Welds on both sides repeat the same fillet size below.
                    if (w.BothSides)
                    {
                        args["sizeBelow"] = size;
                        args["typeBelow"] = "fillet";
                    }

                    steps.Add(new BuildDraftDto("obdedor_create_weld", args, "Step " + (steps.Count + 1) + ": weld " + pair[0] + " to " + pair[1] + " (" + w.Type + ").", Array.Empty<string>()));
                }

                // a stay end made by another joint in the reference is left to that joint's own draft
                foreach (var (member, at, profile) in new[]
                {
                    (s.From, s.AtFrom, Profile(g, s.From, s)),
                    (s.To, s.AtTo, Profile(g, s.To, s)),
                })
                {
                    // These cases need no joint of their own, so no check note is written.
                    if (at.StartsWith("bolted directly", StringComparison.Ordinal) || at.StartsWith("welded directly", StringComparison.Ordinal) || at == "nothing found")
                    {
                        continue;
                    }

                    check.Add(s.Part + "'s end at the " + profile + " is made by " + at + " in the reference: after step " + partsStep + ", " +
                        "obdedor_design_profile suggest kind=joint primaryProfile=" + profile + " secondaryProfile=" + s.Profile + " primary=<the " + profile + "> secondary=<" + s.Part + " from step " + partsStep + "> drafts it.");
                }
            }

            return Finish(steps, notRebuilt, check);
        }

        /// <summary>
        /// For a member name that is neither "primary" nor "secondary", the stay's own ToProfile is
        /// used.
        /// </summary>
        private static string Profile(JointGroup g, string member, GroupStay s) => member == "primary" ? g.PrimaryProfile : member == "secondary" ? g.SecondaryProfile : s.ToProfile;

        private static RebuildPlanDto Finish(List<BuildDraftDto> steps, List<string> notRebuilt, List<string> check)
        {
            // "ready" only when at least one step was drafted and nothing was left out. Every
            // other case is "partial".
            var verdict = steps.Count == 0 ? "partial" : notRebuilt.Count == 0 ? "ready" : "partial";
            // When there are no steps, the summary quotes at most the first three not-rebuilt
            // reasons.
            var summary = steps.Count == 0
                ? "No step could be drafted: " + string.Join(" ", notRebuilt.Take(3))
                : "Rebuild the group in " + steps.Count + " call(s): " + string.Join("; ", steps.Select((s, i) => (i + 1) + ") " + s.Tool)) + "." + (notRebuilt.Count > 0 ? " Not rebuilt: " + notRebuilt.Count + " item(s) (see notRebuilt)." : string.Empty);
            return JointRebuild.Assemble(verdict, summary, steps, notRebuilt, check);
        }

        // one stay bolt group, turned from the reference's joint frame into the target's
        private static BuildDraftDto BoltStep(GroupStayBolt b, GroupStay s, RebuildTarget target, Func<double[], Dictionary<string, object?>> loc, Func<string, string> refOf, int step)
        {
            var out3 = target?.Out;
            var up = target?.Up;
            var across = target?.Across;
            if (out3 == null || up == null || across == null || b.Axis == null || b.Axis.Length != 3 || b.Positions.Count == 0)
            {
                return null;
            }

            // The recorded axis components weight the target's out, up and across vectors. For
            // example, axis [0, 0, 1] gives the target's across direction.
            var axisJ = JointGeometry.V(out3) * b.Axis[0] + JointGeometry.V(up) * b.Axis[1] + JointGeometry.V(across) * b.Axis[2];
            var direction = axisJ.Normalized();
            var points = b.Positions.Select(JointGeometry.V).ToList();
            var axisS = JointGeometry.V(b.Axis).Normalized();
            // Finds the bolt position farthest from the first one, to set the row direction.
            var first = points.OrderByDescending(p => (p - points[0]).Length).First();
            // If every position lies within 1 mm of the first, there is no row to measure. The row
            // then comes from axis × Z, or from X when the axis is nearly parallel to Z.
            var row = (first - points[0]).Length <= 1
                ? (axisS.Cross(new Vec3(0, 0, 1)).Length > 0.1 ? axisS.Cross(new Vec3(0, 0, 1)).Normalized() : new Vec3(1, 0, 0))
                : (first - points[0]).Normalized();
            var along = axisS.Cross(row).Normalized();
            // Row and along coordinates are each passed to JointGeometry.Cluster with 2. Their
            // count and spread give the columns and the spacing.
            var xs = JointGeometry.Cluster(points.Select(p => p.Dot(row)).ToList(), 2);
            var ys = JointGeometry.Cluster(points.Select(p => p.Dot(along)).ToList(), 2);
            // The line runs midway across the along values, which matches the note that the Y
            // spacings are centred on it.
            var centreY = (ys.Min() + ys.Max()) / 2;
            // All the points share one depth, the mean of their positions along the axis.
            var depth = points.Average(p => p.Dot(axisS));
            Vec3 P(double x) => row * x + along * centreY + axisS * depth;

            var p1 = P(xs.Min());
            // With a single column, the second point is put 100 mm down the row so that the line
            // has a direction.
            var p2 = xs.Count > 1 ? P(xs.Max()) : p1 + row * 100;
            var through = b.Through.Where(t => t != s.Part).ToList();
            // Fewer than two values give a spacing of "0". Otherwise the steps from
            // JointGeometry.Steps are written out with F.
            var spacingX = xs.Count >= 2 ? string.Join(" ", JointGeometry.Steps(xs).Select(F)) : "0";
            var spacingY = ys.Count >= 2 ? string.Join(" ", JointGeometry.Steps(ys).Select(F)) : "0";
            var args = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["partToBeBolted"] = refOf(s.Part),
                ["partToBoltTo"] = refOf(through.FirstOrDefault() ?? "primary"),
                ["firstPoint"] = loc(JointGeometry.A(p1)),
                ["secondPoint"] = loc(JointGeometry.A(p2)),
                ["boltSize"] = b.Size,
                ["spacingX"] = spacingX,
                ["spacingY"] = spacingY,
                ["boltDirection"] = new Dictionary<string, object?> { ["x"] = System.Math.Round(direction.X, 6), ["y"] = System.Math.Round(direction.Y, 6), ["z"] = System.Math.Round(direction.Z, 6) },
                ["boltType"] = b.Site ? "site" : "workshop",
            };
            if (b.Standard.Length > 0)
            {
                args["boltStandard"] = b.Standard;
            }

            // The tolerance is passed only when it differs from 2 by more than 0.01, so 2 itself
            // is left out.
            if (b.Tolerance is var t2 && t2 != null && System.Math.Abs(t2.Value - 2) > 0.01)
            {
                args["tolerance"] = t2;
            }

            return new BuildDraftDto(
                "obdedor_create_bolt_group",
                args,
                "Step " + step + ": " + b.Text + (b.EndDistance is { } d ? ", " + F(d) + " mm from the " + s.Profile + "'s end" : string.Empty) + ".",
                new[] { "The bolt direction was turned from the reference's joint frame into the target's; the group's Y spacings are centred on the line through firstPoint." });
        }

        /// <summary>
        /// Rounds to one decimal with midpoints away from zero. For example, 2.25 becomes 2.3 and
        /// -2.25 becomes -2.3.
        /// </summary>
        private static double R1(double v) => System.Math.Round(v, 1, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Writes at most one decimal with a period as separator. For example, 12.0 becomes "12"
        /// and 12.34 becomes "12.3".
        /// </summary>
        private static string F(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }
}
