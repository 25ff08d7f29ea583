using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TeklaMcpServer.Services;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// Which of a model's parts are members, among which the joints are found,
    /// and which are details of those joints.
    /// </summary>
    public static class JointMembers
    {
        /// <summary>A part this long or shorter is a detail.</summary>
        public const double DetailMaxLength = 1000.0;

        /// <summary>
        /// An angle or flat section this long or shorter is a detail, not a member.
        /// </summary>
        public const double SecondaryAngleMaxLength = 2000.0;

        /// <summary>
        /// A short part at least this long, and at least this many times its height
        /// or width, is kept as a member when its section is an I, a channel or a
        /// tube and it is a component's input or is bolted to another assembly.
        /// </summary>
        public const double KeptSecondaryMinLength = 300.0;
        /// <summary>
        /// Together with KeptSecondaryMinLength this sets the shortest kept length as max(300, 3 ×
        /// the larger of height and width). A 150-high section needs 450; an 80-high one needs 300.
        /// </summary>
        public const double KeptSecondaryMinSlenderness = 3.0;

        /// <summary>
        /// Splits the parts into the members the joints are found among and the
        /// parts that are candidates for a joint's details.
        /// </summary>
        public static JointMemberSplit Classify(LearnInput input, JointScan scan, IEnumerable<LearnPart> parts)
        {
            var split = new JointMemberSplit();

            // What a component points at is an input.
            var inputs = new HashSet<int>(input.Components.Where(c => c.PrimaryId.HasValue)
                .SelectMany(c => new[] { c.PrimaryId.Value }.Concat(c.SecondaryIds)));

            // Welds and bolts between parts, to tell whether a short section is
            // bolted to another assembly.
            var links = new PartLinks(input);

            foreach (var p in parts)
            {
                var role = DesignRules.RoleOf(p);
                // A part with no material type is taken as steel.
                var steel = p.MaterialType == null
                    || p.MaterialType.Equals("STEEL", StringComparison.OrdinalIgnoreCase);
                // The member role comes from DesignRules, while cladding, plate and anchor tests
                // use PartRoles; the two may disagree.
                var topColumn = role == "column";

                // Cladding is neither a member nor a detail.
                if (PartRoles.RoleOf(p) == "cladding") continue;

                // An anchor rod is counted among the member ids, but not analysed
                // as a member.
                if (steel && PartRoles.IsAnchorRod(p) && p.Start != null && p.End != null)
                {
                    // An anchor rod goes into MemberIds but not into Members, so it is never
                    // searched for joints.
                    scan.MemberIds.Add(p.Id);
                    continue;
                }

                // A column, beam or brace with both ends is a member unless it is
                // a joint's detail.
                if ((topColumn || role == "beam" || role == "brace") && PartRoles.RoleOf(p) != "plate"
                    && p.Start != null && p.End != null && !IsJointDetail(p, scan, inputs, links, split))
                {
                    split.Members.Add(p);
                    scan.MemberIds.Add(p.Id);
                }
                else if (steel && (role == "plate" || topColumn || role == "beam" || role == "brace")
                    && (p.Kind == "ContourPlate" || p.Kind == "Beam"))
                {
                    // A plate, or a section that was not taken as a member.
                    split.DetailCandidates.Add(p.Id);
                }
                else if (steel
                    // A bent or lofted plate, or a bent plate modelled as a PolyBeam.
                    && (p.Kind == "BentPlate" || p.Kind == "LoftedPlate" || IsBentPlatePolyBeam(p)))
                {
                    split.DetailCandidates.Add(p.Id);
                }
            }

            // The note is added only when at least one short section was kept.
            if (split.KeptSecondaries.Count > 0)
            {
                scan.Notes.Add(split.KeptSecondaries.Count + " short secondary part(s) of an assembly "
                    + "(I, channel or tube sections, such as a balcony cantilever "
                    + "shop-welded to its edge beam) were taken as members, not detail parts: "
                    + "each is a component's input or is bolted to another assembly.");
            }

            return split;
        }

        /// <summary>
        /// Finds the joints among the members, settles their crossings and selects
        /// those to analyse. Returns false when the time ran out.
        /// </summary>
        public static bool FindJoints(LearnInput input, JointScan scan, IReadOnlyList<LearnPart> members,
            IReadOnlyDictionary<int, LearnPart> byId, Func<bool> timedOut, int perGroup, int max,
            Action<Exception> refineFailed = null)
        {
            var clock = Stopwatch.StartNew();
            // finished is false when timedOut cut the search short; the joints found so far are
            // still kept.
            scan.Joints = JointEnumerator.Find(members, timedOut, out var finished);
            scan.SearchPhases.Add("find joints", clock.Elapsed.TotalSeconds);

            var note = JointEnumerator.RunOnNote(scan.Joints);
            if (note != null) scan.Notes.Add(note);

            clock.Restart();
            // Beams running across a column are settled before the refinement, which works on the
            // joints this leaves.
            JointAcrossColumn.Apply(scan, input, byId);
            scan.SearchPhases.Add("beams across a column", clock.Elapsed.TotalSeconds);

            try
            {
                StructureGraphBuilder.RefineJoints(input, scan, null);
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                scan.Notes.Add("The crossings and nodes among the joints could not be settled ("
                    + e.GetType().Name + ": " + e.Message + "); the joints are the reference-line rule's alone.");
                refineFailed?.Invoke(e);
            }

            // Counted after refinement, because it can change the list.
            scan.JointsFound = scan.Joints.Count;
            scan.JointsAnalysed = JointEnumerator.SelectAnalysed(scan.Joints, perGroup, max);

            // The caller gets the same flag, so a partial search is both noted and returned.
            if (!finished)
            {
                scan.Complete = false;
                scan.Notes.Add("The time ran out while the joints were being found; only part of the model's joints are listed.");
            }
            return finished;
        }

        /// <summary>The model's parts a joint bolts together or welds to another member.</summary>
        private sealed class PartLinks
        {
            private readonly Dictionary<int, List<int>> _welded = new Dictionary<int, List<int>>();
            private readonly Dictionary<int, List<LearnBolt>> _bolts = new Dictionary<int, List<LearnBolt>>();

            public PartLinks(LearnInput input)
            {
                foreach (var w in input.Welds)
                {
                    // Welds missing a side, or joining a part to itself, link nothing. Each weld
                    // is stored in both directions so it can be found from either part.
                    if (!w.MainId.HasValue || !w.SecondaryId.HasValue || w.MainId == w.SecondaryId) continue;
                    Add(_welded, w.MainId.Value, w.SecondaryId.Value);
                    Add(_welded, w.SecondaryId.Value, w.MainId.Value);
                }
                foreach (var b in input.Bolts)
                    foreach (var id in b.PartIds.Distinct()) Add(_bolts, id, b);
            }

            /// <summary>
            /// Unknown ids give an empty sequence, so callers need no null check.
            /// </summary>
            public IEnumerable<int> WeldedTo(int id) => _welded.TryGetValue(id, out var l) ? l : new List<int>();
            public IEnumerable<LearnBolt> BoltsOf(int id) => _bolts.TryGetValue(id, out var l) ? l : new List<LearnBolt>();

            private static void Add<T>(Dictionary<int, List<T>> map, int key, T value)
            {
                if (!map.TryGetValue(key, out var l)) map[key] = l = new List<T>();
                l.Add(value);
            }
        }

        private static bool IsJointDetail(LearnPart p, JointScan scan, HashSet<int> inputs, PartLinks links, JointMemberSplit split)
        {
            // A missing length reads as 0. Every length test requires more than 0, so a part
            // without a length is never a detail by its length alone.
            var length = p.Length.GetValueOrDefault();
            var angleType = string.Equals(p.ProfileType?.Trim(), "L", StringComparison.OrdinalIgnoreCase);

            // This check comes before the main-part test, so an angle of 1000 or less is a detail
            // even when it is its assembly's main part.
            if (angleType && length > 0 && length <= DetailMaxLength) return true;

            var shape = SectionShape.Parse(p.Profile).Shape;
            var secondAngle = angleType || shape == "angle" || shape == "flat";

            // An assembly's main part is not a detail of it.
            if (IsATopColumn(p, scan)) return false;

            // Any part belonging to a component is a detail here, whatever its length, unless it
            // is its assembly's main part.
            if (p.ComponentId.HasValue
                || (secondAngle && length > 0 && length <= SecondaryAngleMaxLength)) return true;

            return length > 0 && length <= DetailMaxLength
                && !IsMemberSecondary(p, length, scan, inputs, links, split);
        }

        /// <summary>
        /// Whether a short section is an assembly's member rather than its
        /// detail: a component's input, or a part bolted to another assembly.
        /// </summary>
        private static bool IsMemberSecondary(LearnPart p, double length, JointScan scan, HashSet<int> inputs,
            PartLinks links, JointMemberSplit split)
        {
            if (!IsMemberSection(p)) return false;
            // A missing height or width counts as 0, so only the 300 floor applies then.
            if (length < Math.Max(KeptSecondaryMinLength, KeptSecondaryMinSlenderness
                * Math.Max(p.Height.GetValueOrDefault(), p.Width.GetValueOrDefault()))) return false;
            if (inputs.Contains(p.Id) || BoltedToAnotherAssembly(p.Id, scan, links))
            {
                split.KeptSecondaries.Add(p.Id);
                return true;
            }
            return false;
        }

        /// <summary>
        /// An I, a channel, a rectangular or a circular tube.
        /// </summary>
        private static bool IsMemberSection(LearnPart p)
        {
            var shape = SectionShape.Parse(p.Profile).Shape;
            if (shape == "I-section" || shape == "channel" || shape == "RHS" || shape == "CHS") return true;

            // The section did not parse, but the profile type still tells it.
            if (shape.Length == 0)
            {
                var type = (p.ProfileType ?? string.Empty).Trim().ToUpperInvariant();
                if (type == "I" || type == "U" || type == "M" || type == "RO") return true;
            }
            return false;
        }

        private static bool BoltedToAnotherAssembly(int id, JointScan scan, PartLinks links)
        {
            var own = Own(id);

            // The parts welded to it within its own assembly count with it: whether
            // it is bolted is asked of each of them.
            var sides = new List<int> { id };
            // The main part itself is left out, so bolts on the main alone do not make this part
            // bolted to another assembly.
            sides.AddRange(links.WeldedTo(id).Where(q => Own(q) == own && q != own));

            foreach (var side in sides)
                foreach (var b in links.BoltsOf(side))
                    if (b.PartIds.Any(r => Own(r) != own)) return true;
            return false;
            // A part with no entry in AssemblyMain is its own assembly's main part.
            int Own(int part) => scan.AssemblyMain.TryGetValue(part, out var main) ? main : part;
        }

        /// <summary>
        /// A part missing from AssemblyMain counts as a main part, so it is never turned into a
        /// detail by the later length rules.
        /// </summary>
        private static bool IsATopColumn(LearnPart p, JointScan scan)
            => !scan.AssemblyMain.TryGetValue(p.Id, out var main) || main == p.Id;

        /// <summary>
        /// A bent plate modelled as a PolyBeam: a flat profile along a polyline,
        /// at least 3 mm thick.
        /// </summary>
        public static bool IsBentPlatePolyBeam(LearnPart p)
            => string.Equals(p.Kind, "PolyBeam", StringComparison.Ordinal)
                && SectionShape.Parse(p.Profile).Shape == "flat"
                && DesignRules.PlateThickness(p) is double t && t >= 3.0;
    }

    /// <summary>One member a joint carries: its profile and its run into the joint.</summary>
    public sealed class JointOutcomeStay
    {
        public int Id { get; set; }
        public string Profile { get; set; } = string.Empty;
        public string From { get; set; } = string.Empty;
        public string To { get; set; } = string.Empty;
    }

    public sealed class JointOutcome
    {
        public string Kind { get; set; } = "member";
        public string Type { get; set; } = string.Empty;
        public string End { get; set; } = "end";
        /// <summary>Position of the connection, in the building's own
        /// coordinates.</summary>
        public double[] Point { get; set; } = new double[3];
        /// <summary>What the analysis makes of the joint; empty when it cannot
        /// be known.</summary>
        public string Level { get; set; }
        /// <summary>A named connection recipe learned for this joint, or null.</summary>
        public JointRecipe Recipe { get; set; }
        /// <summary>Which member of the assembly the request was about.</summary>
        public int PrimaryId { get; set; }
        /// <summary>The other member of the joint, when there is one.</summary>
        public int? SecondaryId { get; set; }
        /// <summary>Which end of the primary the connection is at.</summary>
        public string PrimaryEnd { get; set; }
        public List<int> ComponentIds { get; set; } = new List<int>();
        public List<string> ComponentLabels { get; set; } = new List<string>();

        /// <summary>What each detail part is at this joint, by part id.</summary>
        public Dictionary<int, string> DetailRoles { get; set; } = new Dictionary<int, string>();

        /// <summary>Detail part id -> the member it is a detail of.</summary>
        public Dictionary<int, int> DetailHosts { get; set; } = new Dictionary<int, int>();

        /// <summary>Every member the connection carries.</summary>
        public List<JointOutcomeStay> Stays { get; set; } = new List<JointOutcomeStay>();
    }

    internal sealed class JointFrameGeo
    {
        public JointFrameGeo(Vec3 origin, Vec3 outAxis, Vec3 up, Vec3 across)
        {
            Origin = origin; Out = outAxis; Up = up; Across = across;
        }

        public Vec3 Origin { get; }
        public Vec3 Out { get; }
        public Vec3 Up { get; }
        public Vec3 Across { get; }

        public double[] ToJoint(Vec3 p)
        {
            var d = p - Origin;
            // Coordinates are relative to Origin along Out, Up and Across. A point 5400 along Out
            // from the origin gives [5400, 0, 0].
            return new[] { R1(d.Dot(Out)), R1(d.Dot(Up)), R1(d.Dot(Across)) };
        }

        public string AxisOf(Vec3 direction)
        {
            var n = direction.Normalized();
            var o = Math.Abs(n.Dot(Out));
            var u = Math.Abs(n.Dot(Up));
            var w = Math.Abs(n.Dot(Across));
            // 0.999 allows a direction about 2.6 degrees off an axis; either sense of the axis
            // matches. A zero direction would not normalise to a unit vector.
            return o >= 0.999 ? "out" : u >= 0.999 ? "up" : w >= 0.999 ? "across" : "skew";
        }

        // Measurements are mm to one decimal. Projection onto the axes returns
        // floating noise (5399.999999999999 for a member at 5400), which would
        // change the record of the connection while changing none of its meaning.
        private static double R1(double v) => Math.Round(v, 1, MidpointRounding.AwayFromZero);
    }
}
