using System.Collections.Generic;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    /// <summary>One joint while its recipe is worked out: the scanned joint, its members, where it
    /// is, how far a detail may reach from it, the details and components it takes and the recipe
    /// it comes to.</summary>
    internal sealed class JointWork
    {
        public JointWork(ScanJoint joint, string type, ScanMember p, ScanMember s, Vec3 point, double half)
        {
            Joint = joint;
            Type = type;
            P = p;
            S = s;
            Point = point;
            Half = half;
            // With a second member the joint's End is that member's end; alone, it is the primary's.
            PrimaryEnd = s == null ? joint.End : joint.PrimaryEnd;
            SecondaryEnd = s == null ? null : joint.End;
            MemberIds = new HashSet<int> { p.Id };
            if (s != null) MemberIds.Add(s.Id);
        }

        public ScanJoint Joint { get; }
        public string Type { get; }
        public ScanMember P { get; }
        public ScanMember S { get; }
        public Vec3 Point { get; }
        public double Half { get; }
        public string PrimaryEnd { get; }
        public string SecondaryEnd { get; }
        public HashSet<int> MemberIds { get; }
        public string Level { get; set; } = string.Empty;
        public string PrimaryName { get; set; } = string.Empty;
        public string SecondaryName { get; set; } = string.Empty;
        public List<int> DetailIds { get; } = new List<int>();
        public List<int> ComponentIds { get; } = new List<int>();
        public JointRecipe Instance { get; set; }
        public Dictionary<string, string> VariationItems { get; } = new Dictionary<string, string>();

        public bool Has(int id) => MemberIds.Contains(id);
    }

    /// <summary>A stay (a brace or strut) of a joint: its id, the joint, which member its one end
    /// bears on (From: "primary" or "secondary") and which its other end reaches (To), with the
    /// ids of those members and both end points.</summary>
    internal sealed record StayLink(int Id, JointWork Main, string From, int FromMember, string To, int ToMember, Vec3 FromEnd, Vec3 ToEnd);
}
