/*
 * Holds the joint plan as plain data: the two members, axis-aligned boxes for clash and gap
 * checks, and planned plates, bolt groups and welds, all in a joint frame defined by Origin and
 * the E1, E2 and W axes. The plan owns the lists of plates, bolts and welds, and each bolt group
 * points at the plate instance it is laid out on. Origin and the three axes must be set before G,
 * ToJoint or AxisVector return meaningful points. Geometry turns the plates' mid outlines and the
 * bolts' global points into the planned geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>One beam as the joint sees it: its own axes and size.</summary>
    internal sealed record JointMember(
        string Guid, int Id, string Profile, string Material, string Class,
        Vec3 StartFace, Vec3 Along, Vec3 Up, Vec3 Side,
        double Length, double Height, double Width,
        double FlangeThickness, double WebThickness, double RootRadius,
        // "I" for an H/I section, or "box" for a tube or hollow section.
        string Shape = "I")
    {
        /// <summary>
        /// The comparison ignores case, so "Box" counts as a box, and any other text, including the
        /// default "I", counts as an open section.
        /// </summary>
        public bool IsBox => string.Equals(Shape, "box", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>An axis-aligned box.</summary>
    internal sealed class JBox
    {
        public JBox(string label)
        {
            Label = label;
            // Both corners start at zero on every axis, and callers fill them in through the array
            // getters.
            Lo = new double[3];
            Hi = new double[3];
        }

        public string Label { get; }
        public double[] Lo { get; }
        public double[] Hi { get; }
        /// <summary>
        /// This goes negative if Hi is below Lo on that axis.
        /// </summary>
        public double Extent(int axis) => Hi[axis] - Lo[axis];

        /// <summary>
        /// Returns the thinnest per-axis overlap. A positive value is the interpenetration depth,
        /// zero means touching, and a negative value means apart. For example, x ranges 0..10 and
        /// 8..20 with wider overlaps on y and z give 2.
        /// </summary>
        public static double Overlap(JBox a, JBox b)
        {
            double smallest = double.MaxValue;
            for (int i = 0; i < 3; i++)
                smallest = Math.Min(smallest, Math.Min(a.Hi[i], b.Hi[i]) - Math.Max(a.Lo[i], b.Lo[i]));
            return smallest;
        }

        /// <summary>
        /// Per-axis separations add as a Euclidean distance, so boxes that overlap or touch on
        /// every axis give 0. For example, separations of 3 on x and 4 on y give 5.
        /// </summary>
        public static double Gap(JBox a, JBox b)
        {
            double distance = 0;
            for (int i = 0; i < 3; i++)
            {
                double separation = Math.Max(0, Math.Max(a.Lo[i] - b.Hi[i], b.Lo[i] - a.Hi[i]));
                distance += separation * separation;
            }
            return Math.Sqrt(distance);
        }

        /// <summary>True if p runs through this box along axis with at least margin of it to spare in the other two directions.</summary>
        public bool Pierced(int axis, double[] p, double margin)
        {
            // The run axis itself is skipped. On the other two axes, p must sit at least margin
            // inside both faces; with Lo 0, Hi 100 and margin 5, a coordinate of 4 fails.
            for (int i = 0; i < 3; i++)
                if (i != axis && (p[i] < Lo[i] + margin || p[i] > Hi[i] - margin))
                    return false;
            return true;
        }
    }

    /// <summary>
    /// One planned plate item: its offsets along its axis, its outline in the plate plane
    /// and the part it becomes in the model.
    /// </summary>
    internal sealed class PlannedPlateItem
    {
        public PlannedPlateItem(PlateItemSpec spec)
        {
            Spec = spec;
        }

        public PlateItemSpec Spec { get; }
        public string Name => Spec.Name;
        public JointAxis Axis => Spec.Axis;
        public int Dir { get; set; }
        public double N0 { get; set; }
        public double N1 { get; set; }
        /// <summary>
        /// A Dir of zero or less picks N0, and a positive Dir picks N1. For example, Dir -1 with N0
        /// 10 and N1 20 gives 10.
        /// </summary>
        public double Front => Dir <= 0 ? N0 : N1;
        public double Mid => (N0 + N1) / 2;
        public List<(double U, double V)> Polygon { get; } = new List<(double U, double V)>();
        /// <summary>
        /// These bounds scan the polygon on each call, and Enumerable.Min and Max throw on an empty
        /// polygon, so they need the outline filled first.
        /// </summary>
        public double UMin => Polygon.Min(p => p.U);
        public double UMax => Polygon.Max(p => p.U);
        public double VMin => Polygon.Min(p => p.V);
        public double VMax => Polygon.Max(p => p.V);
        public JBox Box { get; set; } = new JBox("plate");
        public List<Vec3> MidOutline { get; } = new List<Vec3>();
        public string Owner { get; set; } = "primary";
        public string Profile { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string Class { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string? Guid { get; set; }
    }

    internal sealed class PlannedBoltItem
    {
        public PlannedBoltItem(BoltGroupItemSpec spec, PlannedPlateItem layout)
        {
            Spec = spec;
            // This keeps a reference to the plate instance itself, so later changes to that plate
            // show through Layout.
            Layout = layout;
        }

        public BoltGroupItemSpec Spec { get; }
        public PlannedPlateItem Layout { get; }
        public string Description { get; set; } = string.Empty;
        public Vec3 Axis { get; set; }
        public List<double> RowV { get; } = new List<double>();
        public List<double> ColumnU { get; } = new List<double>();
        public List<(double U, double V)> Points { get; } = new List<(double U, double V)>();
        public List<Vec3> Global { get; } = new List<Vec3>();
        public List<PlannedBoltRowDto> Rows { get; } = new List<PlannedBoltRowDto>();
        public double Pack { get; set; }
        public List<double> Columns { get; } = new List<double>();
        public string? Guid { get; set; }
    }

    internal sealed class PlannedWeldItem
    {
        public PlannedWeldItem(WeldItemSpec spec)
        {
            Spec = spec;
        }

        public WeldItemSpec Spec { get; }
        public string Contact { get; set; } = string.Empty;
        public string? Guid { get; set; }
    }

    /// <summary>
    /// Everything the joint decided, in the joint's own frame, before anything is
    /// written to the model. Nothing here depends on the Tekla API.
    /// </summary>
    internal sealed class PlateConnectionPlan
    {
        public PlateConnectionPlan(JointMember primary, JointMember secondary, string end)
        {
            Primary = primary;
            Secondary = secondary;
            End = end;
        }

        public JointMember Primary { get; }
        public JointMember Secondary { get; }
        public string End { get; }
        public string JointType { get; set; } = string.Empty;

        public Vec3 Origin { get; set; }
        public Vec3 E1 { get; set; }
        public Vec3 E2 { get; set; }
        public Vec3 W { get; set; }

        public bool PrimaryLevel { get; set; }
        public bool FrameReady { get; set; }

        public List<JBox> PrimaryBoxes { get; } = new List<JBox>();
        public List<JBox> SecondaryBoxes { get; } = new List<JBox>();
        public List<PlannedPlateItem> Plates { get; } = new List<PlannedPlateItem>();
        public List<PlannedBoltItem> Bolts { get; } = new List<PlannedBoltItem>();
        public List<PlannedWeldItem> Welds { get; } = new List<PlannedWeldItem>();
        public List<string> Faces { get; } = new List<string>();
        public List<string> Checks { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Problems { get; } = new List<string>();

        public double CurrentEnd { get; set; }
        public double FittedEnd { get; set; }
        public bool HasFitting { get; set; }
        public string? FittingText { get; set; }
        public string? FittingGuid { get; set; }

        /// <summary>A point in the joint's own frame, in global coordinates.</summary>
        public Vec3 G(double a, double v, double w) => Origin + E1 * a + E2 * v + W * w;
        /// <summary>
        /// Reads entries in out, up, across order, matching what ToJoint returns, and needs at
        /// least three entries.
        /// </summary>
        public Vec3 G(double[] p) => G(p[0], p[1], p[2]);

        /// <summary>The global direction of a joint axis.</summary>
        public Vec3 AxisVector(JointAxis axis) => axis == JointAxis.Out ? E1 : axis == JointAxis.Up ? E2 : W;

        /// <summary>A global point in the joint's coordinates: out (a), up (v), across (w).</summary>
        public double[] ToJoint(Vec3 global)
        {
            // Each coordinate is the dot product of the offset with one axis. This inverts G only
            // when E1, E2 and W are unit length and mutually perpendicular.
            Vec3 d = global - Origin;
            return new[] { d.Dot(E1), d.Dot(E2), d.Dot(W) };
        }

        /// <summary>
        /// The name match ignores case, takes the first plate found, and returns null if no plate
        /// matches.
        /// </summary>
        public PlannedPlateItem? Plate(string name) =>
            Plates.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The boxes a name stands for: the primary's, the secondary's or a plate's.</summary>
        public IReadOnlyList<JBox> BoxesOf(string name)
        {
            // "primary" and "secondary" are matched with exact case ahead of plate names. For
            // these two, the live box lists are returned, while a plate yields a new one-item list
            // and an unknown name a new empty list.
            if (name == "primary") return PrimaryBoxes;
            if (name == "secondary") return SecondaryBoxes;
            var plate = Plate(name);
            return plate != null ? new List<JBox> { plate.Box } : new List<JBox>();
        }

        /// <summary>
        /// Builds one plate geometry per plate from its mid outline and thickness, and one bolt
        /// geometry per group from its global points and size, both in list order.
        /// </summary>
        public PlannedConnectionGeometry Geometry() => new PlannedConnectionGeometry(
            Plates.Select(p => PlannedGeometryBuilder.Plate(p.Name, p.MidOutline, p.Spec.Thickness)).ToList(),
            Bolts.Select(b => PlannedGeometryBuilder.Bolts(b.Spec.Name, b.Global, b.Spec.Size)).ToList());
    }
}
