/*
 * Describes one joint as plain data: the primary member, an optional secondary member, the end it
 * sits at, an optional component, a point, a grouping key and flags set as the joint is handled.
 */
namespace TeklaMcpServer.Learn;

using System;
using System.Text.Json;
using Tekla.Structures;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Structure;

public sealed class ScanJoint
{
    /// <summary>
    /// The default is "member", the same string JointRecipeRoles.ScanMember holds.
    /// </summary>
    public string Kind { get; set; } = "member";
    public int PrimaryId { get; set; }
    /// <summary>
    /// Null when no second member is recorded.
    /// </summary>
    public int? SecondaryId { get; set; }
    public string PrimaryEnd { get; set; }
    public string End { get; set; } = "end";
    public int? ComponentId { get; set; }
    public double[] Point { get; set; }
    public string GroupKey { get; set; } = "";
    public string Type { get; set; }
    public bool Analysed { get; set; }
    public bool JoinedAcrossColumn { get; set; }
    public bool AddedAtNode { get; set; }
    public double? PrimaryRunsOn { get; set; }
}
