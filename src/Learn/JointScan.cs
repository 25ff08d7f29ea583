namespace TeklaMcpServer.Learn;

using System;
using System.Collections.Generic;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Structure;

// What only the model can answer about a joint, found once on the model's own thread —
// the worker holds solids, not the connection/assembly/bolt containers.
public sealed class JointScan
{
    public List<ScanMember> Members { get; set; } = new List<ScanMember>();
    public List<ScanDetail> Details { get; set; } = new List<ScanDetail>();
    public List<ScanBolt> Bolts { get; set; } = new List<ScanBolt>();
    public List<ScanJoint> Joints { get; set; } = new List<ScanJoint>();
    /// <summary>
    /// Stage flags for the scan; Complete starts true and is cleared when the scan stops short.
    /// </summary>
    public bool RolesAssigned { get; set; }
    public bool Refined { get; set; }
    /// <summary>
    /// Keyed by assembly identifier: its main part, and a key string for grouping like assemblies.
    /// </summary>
    public Dictionary<int, int> AssemblyMain { get; set; } = new Dictionary<int, int>();
    public Dictionary<int, string> AssemblyKey { get; set; } = new Dictionary<int, string>();
    public Dictionary<int, double> WeldLengths { get; set; } = new Dictionary<int, double>();
    public int ApartPairs { get; set; }
    public int JointsFound { get; set; }
    public int JointsAnalysed { get; set; }
    public HashSet<int> MemberIds { get; set; } = new HashSet<int>();
    /// <summary>
    /// Limits on joints taken per group and overall, so JointsAnalysed can fall below JointsFound.
    /// </summary>
    public int CapPerGroup { get; set; }
    public int CapTotal { get; set; }
    public Dictionary<int, string> DisplayRoles { get; set; } = new Dictionary<int, string>();
    public HashSet<int> PatternMemberIds { get; set; } = new HashSet<int>();
    /// <summary>
    /// Timings and call counts per named step; ordinal keys, so names are case sensitive.
    /// </summary>
    public Dictionary<string, double> Seconds { get; set; } = new Dictionary<string, double>(StringComparer.Ordinal);
    public Dictionary<string, int> Calls { get; set; } = new Dictionary<string, int>(StringComparer.Ordinal);
    public PhaseClock SearchPhases { get; } = new PhaseClock();
    public List<string> Notes { get; set; } = new List<string>();
    public bool Complete { get; set; } = true;

    /// <summary>Whether a point lies outside a member's section, more than 1 mm past its faces:
    /// a part or bolt there is on the member's other side, not in or against its section.</summary>
    public bool OtherSideOf(ScanMember member, double[] point)
    {
        var (_, up, side) = new MemberAxes(member).ToFrame(JointGeometry.V(point));
        return Math.Abs(up) > member.Height / 2 + 1 || Math.Abs(side) > member.Width / 2 + 1;
    }
}
