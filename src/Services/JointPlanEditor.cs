using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>The geometry read back from a library connection component: its workpoint, the primary's axes, the offsets,
    /// the reference children and their ids, what could not be read, and any further secondaries.</summary>
    public sealed class LibraryPlanInfo
    {
        public double WorkPointAlong { get; set; }
        public List<double> PrimaryAxis { get; set; }
        public List<double> PrimaryUp { get; set; }
        public List<double> Offset { get; set; }
        /// <summary>
        /// The children and member ids of the reference component the geometry was read from.
        /// </summary>
        public ComponentChildrenSignature ReferenceChildren { get; set; }
        public int? ReferencePrimaryId { get; set; }
        public int? ReferenceSecondaryId { get; set; }
        /// <summary>How far the primary runs before and beyond the workpoint.</summary>
        public List<double> PrimaryRunOn { get; set; }
        /// <summary>Whatever this component couldn't be read from.</summary>
        public List<string> NotCaptured { get; set; }
        /// <summary>Other secondaries in the same component.</summary>
        public List<PlanSecondaryInfo> OtherSecondaries { get; set; }
        /// <summary>
        /// Which end of the secondary meets the primary, "start" or "end".
        /// </summary>
        public string SecondaryEnd { get; set; } = "end";
        /// <summary>How the workpoint is placed relative to the primary.</summary>
        public string WorkPointRule { get; set; }
        /// <summary>The vertical offset between the two cross-sections.</summary>
        public List<double> Vertical { get; set; }
    }

    /// <summary>The secondary's start face and axes and the primary's start and axes, in global coordinates, that
    /// <see cref="JointFrame.From"/> builds a frame from.</summary>
    public sealed class JointFrameInput
    {
        /// <summary>
        /// Must be "start" or "end" in any case and spacing; JointFrame.From rejects anything else.
        /// </summary>
        public string End { get; set; } = "end";
        /// <summary>
        /// The secondary's start point; with End "end" the end face lies Length along Along from
        /// here.
        /// </summary>
        public double[] StartFace { get; set; } = new double[3];
        public double[] Along { get; set; } = new double[] { 1, 0, 0 };
        public double[] Up { get; set; } = new double[] { 0, 0, 1 };
        /// <summary>
        /// Along, Up and Side need not be unit; JointFrame.From normalizes them, but a zero vector
        /// is not rejected there.
        /// </summary>
        public double[] Side { get; set; } = new double[] { 0, -1, 0 };
        public double Length { get; set; }
        /// <summary>The supporting member's own length; zero when it isn't known.</summary>
        public double PrimaryLength { get; set; }
        public string SecondarySymmetry { get; set; }
        public string PrimarySymmetry { get; set; }
        /// <summary>
        /// The drawn points are carried here but JointFrame.From does not read them.
        /// </summary>
        public double[] DrawnStart { get; set; }
        public double[] DrawnEnd { get; set; }
        public double[] PrimaryStart { get; set; } = new double[3];
        /// <summary>
        /// The defaults give a vertical primary with its up along global X, matching a column.
        /// </summary>
        public double[] PrimaryAlong { get; set; } = new double[] { 0, 0, 1 };
        public double[] PrimaryUp { get; set; } = new double[] { 1, 0, 0 };
    }

    /// <summary>What could be read off a joint: its parts, bolt groups, welds, cuts and boolean cutters.</summary>
    public sealed class CapturedJoint
    {
        public List<CapturedPart> Parts { get; set; } = new List<CapturedPart>();
        public List<CapturedBoltGroup> BoltGroups { get; set; } = new List<CapturedBoltGroup>();
        public List<CapturedWeld> Welds { get; set; } = new List<CapturedWeld>();
        public List<CapturedCut> Cuts { get; set; } = new List<CapturedCut>();
        /// <summary>The boolean cutters, in order. Empty when there are none.</summary>
        public List<CapturedBoolean> Booleans { get; set; } = new List<CapturedBoolean>();
    }

    /// <summary>One part of a <see cref="CapturedJoint"/>.</summary>
    public sealed class CapturedPart
    {
        public string Name { get; set; }
        public string Class { get; set; }
        public string Finish { get; set; }
        public PositionInputDto Position { get; set; }
        public PointOffsetInputDto StartOffset { get; set; }
        public PointOffsetInputDto EndOffset { get; set; }
        public string Type { get; set; } = "plate";
        public List<CapturedPoint> Points { get; set; } = new List<CapturedPoint>();
        public string Profile { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
    }

    /// <summary>One point of a part, optionally with a <see cref="Chamfer"/>.</summary>
    public sealed class CapturedPoint
    {
        public double[] At { get; set; } = new double[3];
        public string Chamfer { get; set; }
        public double? X { get; set; }
        public double? Y { get; set; }
    }

    /// <summary>One bolt group between <see cref="PartToBeBolted"/> and <see cref="PartToBoltTo"/>, laid out from
    /// <see cref="First"/> to <see cref="Second"/>.</summary>
    public sealed class CapturedBoltGroup
    {
        /// <summary>
        /// Shallow copy: the coordinate arrays, OtherParts and Holes stay shared with the original,
        /// so edit them only after replacing them.
        /// </summary>
        public CapturedBoltGroup Clone() => (CapturedBoltGroup)MemberwiseClone();
        public string PartToBeBolted { get; set; } = string.Empty;
        public string PartToBoltTo { get; set; } = string.Empty;
        public double[] First { get; set; } = new double[3];
        public double[] Second { get; set; } = new double[3];
        /// <summary>Unit vector along the bolt's axis.</summary>
        public double[] Axis { get; set; } = new double[] { 0, 0, 1 };
        public List<string> OtherParts { get; set; }
        /// <summary>The nominal diameter.</summary>
        public double Size { get; set; }
        public double ExtraLength { get; set; }
        /// <summary>
        /// Spacings are kept as text so a list of spacings can be held as written.
        /// </summary>
        public string SpacingX { get; set; } = "0";
        public string SpacingY { get; set; } = "0";
        public bool Nut2 { get; set; }
        public bool Washer1 { get; set; }
        public bool Washer2 { get; set; }
        public string Standard { get; set; } = string.Empty;
        public string BoltType { get; set; } = "site";
        /// <summary>
        /// Hole tolerance added to the bolt diameter.
        /// </summary>
        public double Tolerance { get; set; } = 2;
        public double CutLength { get; set; } = 100;
        public BoltHolesDto Holes { get; set; }
        public bool Bolt { get; set; } = true;
        public bool Nut1 { get; set; } = true;
        public bool Washer3 { get; set; } = true;
    }

    /// <summary>One weld between <see cref="MainPart"/> and <see cref="SecondaryPart"/>.</summary>
    public sealed class CapturedWeld
    {
        public string MainPart { get; set; } = string.Empty;
        public string SecondaryPart { get; set; } = string.Empty;
        public string TypeAbove { get; set; } = "WELD_TYPE_FILLET";
        public string TypeBelow { get; set; } = "WELD_TYPE_NONE";
        public bool ShopWeld { get; set; } = true;
        /// <summary>Whether the weld runs all around; null when it wasn't read.</summary>
        public bool? AroundWeld { get; set; }
        public double SizeAbove { get; set; }
        public double SizeBelow { get; set; }
        /// <summary>The run's points in global coordinates.</summary>
        public List<double[]> Along { get; set; }
        public double[] Position { get; set; }
    }

    /// <summary>One cut on a part.</summary>
    public sealed class CapturedCut
    {
        public string Kind { get; set; } = "fitting";
        /// <summary>
        /// Names the part rather than an id, matching how bolts and welds refer to parts.
        /// </summary>
        public string Part { get; set; } = string.Empty; // the part this cut removes material from
        public double[] Origin { get; set; } = new double[3];
        public double[] AxisX { get; set; } = new double[] { 1, 0, 0 };
        public double[] AxisY { get; set; } = new double[] { 0, 1, 0 };
    }

    /// <summary>One boolean cut: the part it removes material from and the <see cref="Cutter"/> part that does so.</summary>
    public sealed class CapturedBoolean
    {
        public string Part { get; set; } = string.Empty;
        public CapturedPart Cutter { get; set; } = new CapturedPart();
    }
}
