// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. Bolt groups, welds and assemblies: what joins parts, kept in the in-memory model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public abstract class BoltGroup : ModelObject
    {
        public enum BoltTypeEnum { BOLT_TYPE_SITE = 0, BOLT_TYPE_WORKSHOP = 1, BOLT_WORKSHOP = 1 }
        public enum BoltHoleTypeEnum { HOLE_TYPE_NONE, HOLE_TYPE_OVERSIZED, HOLE_TYPE_SLOTTED, HOLE_TYPE_TAPPED, HOLE_TYPE_TAP, HOLE_TYPE_NO_HOLE }
        public enum BoltRotateSlotsEnum { ROTATE_SLOTS_ODD, ROTATE_SLOTS_EVEN, ROTATE_SLOTS_PARALLEL, ROTATE_SLOTS_OFF }
        public enum BoltThreadInMaterialEnum { THREAD_IN_MATERIAL_YES = 0, THREAD_IN_MATERIAL_NO = 1, BOLT_THREAD_IN_MATERIAL_YES = 0, BOLT_THREAD_IN_MATERIAL_NO = 1 }

        public Point FirstPosition { get; set; } = new Point();
        public Point SecondPosition { get; set; } = new Point();
        public Offset StartPointOffset { get; set; } = new Offset();
        public Offset EndPointOffset { get; set; } = new Offset();
        public Position Position { get; set; } = new Position();
        public Part PartToBeBolted { get; set; }
        public Part PartToBoltTo { get; set; }
        public ArrayList OtherPartsToBolt { get; set; } = new ArrayList();
        // The Z axis of the work plane the group was made in: its rotation turns from it, as the host's does. A group
        // modified in another plane than it was read in takes that plane's, as a new one would.
        [Stored] private Vector planeUp = new Vector(0, 0, 1);
        [NotStored] private Matrix readIn;

        internal override void AfterRead() => readIn = ModelStore.CurrentPlane.TransformationMatrixToGlobal;

        public override bool Modify()
        {
            Matrix now = ModelStore.CurrentPlane.TransformationMatrixToGlobal;
            if (readIn != null && new[] { new Point(), new Point(1000, 0, 0), new Point(0, 1000, 0) }
                    .Any(p => Distance.PointToPoint(readIn.Transform(p), now.Transform(p)) > 1e-6))
                planeUp = new Vector(0, 0, 1);
            return base.Modify();
        }

        public double BoltSize { get; set; } = 20;
        public string BoltStandard { get; set; } = string.Empty;
        public BoltTypeEnum BoltType { get; set; }
        /// <summary>
        /// The bolt's length: the grip through the bolted parts at the first bolt, with the extra length, washers (0.15 d
        /// each) and nuts (0.8 d each), taken up to the next length the standard comes in.
        /// </summary>
        public double Length
        {
            get
            {
                var group = (BoltGroup)ModelStore.Copy(this);
                group.ToGlobal();
                Point at = group.BoltPositions.OfType<Point>().FirstOrDefault() ?? new Point(group.FirstPosition);
                // the bolts run square to the group's line and its across direction
                CoordinateSystem cs = group.GetCoordinateSystem();
                Vector axis = cs.AxisX.Cross(cs.AxisY).GetNormal();
                // each part is gripped where its material along the bolt lies nearest to the bolt's point
                var along = new List<double>();
                foreach (Part part in new[] { PartToBeBolted, PartToBoltTo }.Concat(OtherPartsToBolt.OfType<Part>()).Where(p => p != null))
                {
                    if (!(ModelStore.Get(part.Identifier) is Part stored)) continue;
                    stored.ToGlobal();
                    Solid solid = Solid.Of(stored);
                    double reach = Distance.PointToPoint(at, solid.MinimumPoint) + Distance.PointToPoint(at, solid.MaximumPoint);
                    var hits = solid.Intersect(new LineSegment(at + axis * -reach, at + axis * reach)).OfType<Point>().Select(p => axis.Dot(new Vector(p - at))).OrderBy(t => t).ToList();
                    var material = Enumerable.Range(0, hits.Count / 2).Select(i => (In: hits[2 * i], Out: hits[2 * i + 1]))
                        .OrderBy(m => m.In <= 0 && m.Out >= 0 ? 0 : Math.Min(Math.Abs(m.In), Math.Abs(m.Out))).Take(1);
                    foreach (var (entry, exit) in material) along.AddRange(new[] { entry, exit });
                }
                double grip = along.Count == 0 ? 0 : along.Max() - along.Min();
                double needed = grip + ExtraLength + BoltSize * (0.15 * new[] { Washer1, Washer2, Washer3 }.Count(w => w) + 0.8 * new[] { Nut1, Nut2 }.Count(n => n));
                return Tekla.Structures.Catalogs.BoltCatalog.List().Where(b => b.Standard == BoltStandard && Math.Abs(b.Size - BoltSize) < 0.01)
                    .SelectMany(b => b.Lengths.Cast<object>().Select(l => Convert.ToDouble(l, CultureInfo.InvariantCulture))).Where(l => l >= needed - 1e-6)
                    .DefaultIfEmpty(Math.Ceiling(needed / 5) * 5).Min();
            }
        }
        public double ExtraLength { get; set; }
        public double CutLength { get; set; } = 100;
        public double Tolerance { get; set; } = 2;
        public BoltThreadInMaterialEnum ThreadInMaterial { get; set; }
        public BoltHoleTypeEnum HoleType { get; set; }
        public BoltRotateSlotsEnum RotateSlots { get; set; }
        public double SlottedHoleX { get; set; }
        public double SlottedHoleY { get; set; }
        public double SlotOffsetX { get; set; }
        public double SlotOffsetY { get; set; }
        public bool Bolt { get; set; } = true;
        public bool Washer1 { get; set; }
        public bool Washer2 { get; set; } = true;
        public bool Washer3 { get; set; }
        public bool Nut1 { get; set; } = true;
        public bool Nut2 { get; set; }
        public bool Hole1 { get; set; } = true;
        public bool Hole2 { get; set; } = true;
        public bool Hole3 { get; set; } = true;
        public bool Hole4 { get; set; } = true;
        public bool Hole5 { get; set; } = true;

        /// <summary>The centre point of each bolt, worked out from the group's line and its spacings.</summary>
        [NotStored]
        public ArrayList BoltPositions
        {
            get
            {
                CoordinateSystem cs = GetCoordinateSystem();
                Vector x = cs.AxisX.GetNormal(), y = cs.AxisY.GetNormal();
                var list = new ArrayList();
                foreach (var (dx, dy) in LocalPositions())
                    list.Add(new Point(cs.Origin.X + x.X * dx + y.X * dy, cs.Origin.Y + x.Y * dx + y.Y * dy, cs.Origin.Z + x.Z * dx + y.Z * dy));
                return list;
            }
        }

        /// <summary>Positions in the group's own system: x along the group's line from its start, y across it.</summary>
        internal abstract IEnumerable<(double X, double Y)> LocalPositions();

        /// <summary>Origin at the first position moved by the start offset; x towards the second position.</summary>
        public override CoordinateSystem GetCoordinateSystem()
        {
            var axis = new Vector(SecondPosition - FirstPosition);
            if (axis.GetLength() < 1e-9) axis = new Vector(1, 0, 0);
            axis.Normalize();
            Vector across = PartGeometry.Across(axis, Position, planeUp);
            Point origin = new Point(FirstPosition.X + axis.X * StartPointOffset.Dx, FirstPosition.Y + axis.Y * StartPointOffset.Dx, FirstPosition.Z + axis.Z * StartPointOffset.Dx);
            origin = new Point(origin.X + across.X * StartPointOffset.Dy, origin.Y + across.Y * StartPointOffset.Dy, origin.Z + across.Z * StartPointOffset.Dy);
            return new CoordinateSystem(origin, axis, across);
        }

        public bool AddOtherPartToBolt(Part part)
        {
            if (part == null) return false;
            OtherPartsToBolt.Add(part);
            return true;
        }

        public ArrayList GetOtherPartsToBolt() => new ArrayList(OtherPartsToBolt);

        public bool RemoveOtherPartToBolt(Part part)
        {
            int at = OtherPartsToBolt.OfType<Part>().ToList().FindIndex(p => p.Identifier.Equals(part?.Identifier));
            if (at < 0) return false;
            OtherPartsToBolt.RemoveAt(at);
            return true;
        }

        internal bool Binds(int partId) =>
            partId != 0 && (PartToBeBolted?.Identifier.ID == partId || PartToBoltTo?.Identifier.ID == partId
                || OtherPartsToBolt.OfType<Part>().Any(p => p.Identifier.ID == partId));
    }

    /// <summary>Bolts on a grid: the x list gives the distances along the line, the y list across it.</summary>
    public class BoltArray : BoltGroup
    {
        [Stored] private List<double> distX = new List<double>();
        [Stored] private List<double> distY = new List<double>();

        public bool AddBoltDistX(double distance) { distX.Add(distance); return true; }
        public bool AddBoltDistY(double distance) { distY.Add(distance); return true; }
        public double GetBoltDistX(int index) => distX[index];
        public double GetBoltDistY(int index) => distY[index];
        public int GetBoltDistXCount() => distX.Count;
        public int GetBoltDistYCount() => distY.Count;
        public bool RemoveBoltDistX(int index) { if (index < 0 || index >= distX.Count) return false; distX.RemoveAt(index); return true; }
        public bool RemoveBoltDistY(int index) { if (index < 0 || index >= distY.Count) return false; distY.RemoveAt(index); return true; }

        internal override IEnumerable<(double X, double Y)> LocalPositions()
        {
            var xs = Running(distX, false);
            var ys = Running(distY, true);
            foreach (double x in xs)
                foreach (double y in ys)
                    yield return (x, y);
        }

        // The first bolt at 0 and each next one a distance further; across the line the rows are centred.
        private static List<double> Running(List<double> distances, bool centred)
        {
            var at = new List<double> { 0 };
            foreach (double d in distances.Where(d => d != 0)) at.Add(at[at.Count - 1] + d);
            if (centred)
            {
                double mid = at[at.Count - 1] / 2;
                at = at.Select(v => v - mid).ToList();
            }
            return at;
        }
    }

    /// <summary>Bolts at listed coordinates: x along the line, y across it, pair by pair.</summary>
    public class BoltXYList : BoltGroup
    {
        [Stored] private List<double> xs = new List<double>();
        [Stored] private List<double> ys = new List<double>();

        public bool AddBoltDistX(double x) { xs.Add(x); return true; }
        public bool AddBoltDistY(double y) { ys.Add(y); return true; }
        public double GetBoltDistX(int index) => xs[index];
        public double GetBoltDistY(int index) => ys[index];
        public int GetBoltDistXCount() => xs.Count;
        public int GetBoltDistYCount() => ys.Count;

        internal override IEnumerable<(double X, double Y)> LocalPositions()
        {
            for (int i = 0; i < Math.Min(xs.Count, ys.Count); i++) yield return (xs[i], ys[i]);
        }
    }

    /// <summary>Bolts evenly spaced on a circle about the first position.</summary>
    public class BoltCircle : BoltGroup
    {
        public double NumberOfBolts { get; set; } = 4;
        public double Diameter { get; set; } = 100;

        internal override IEnumerable<(double X, double Y)> LocalPositions()
        {
            int n = (int)Math.Round(NumberOfBolts);
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * i / n;
                yield return (Diameter / 2 * Math.Cos(a), Diameter / 2 * Math.Sin(a));
            }
        }
    }

    public abstract class BaseWeld : ModelObject
    {
        public enum WeldTypeEnum
        {
            WELD_TYPE_NONE, WELD_TYPE_EDGE_FLANGE, WELD_TYPE_SQUARE_GROOVE_SQUARE_BUTT, WELD_TYPE_BEVEL_GROOVE_SINGLE_V_BUTT,
            WELD_TYPE_BEVEL_GROOVE_SINGLE_BEVEL_BUTT, WELD_TYPE_SINGLE_V_BUTT_WITH_BROAD_ROOT_FACE, WELD_TYPE_SINGLE_BEVEL_BUTT_WITH_BROAD_ROOT_FACE,
            WELD_TYPE_U_GROOVE_SINGLE_U_BUTT, WELD_TYPE_J_GROOVE_J_BUTT, WELD_TYPE_BEVEL_BACKING, WELD_TYPE_FILLET, WELD_TYPE_PLUG,
            WELD_TYPE_SPOT, WELD_TYPE_SEAM, WELD_TYPE_SLOT, WELD_TYPE_FLARE_BEVEL_GROOVE, WELD_TYPE_FLARE_V_GROOVE, WELD_TYPE_CORNER_FLANGE,
            WELD_TYPE_PARTIAL_PENETRATION_SINGLE_BEVEL_BUTT_PLUS_FILLET, WELD_TYPE_PARTIAL_PENETRATION_SQUARE_GROOVE_PLUS_FILLET,
            WELD_TYPE_MELT_THROUGH, WELD_TYPE_STEEP_FLANKED_BEVEL_GROOVE_SINGLE_V_BUTT, WELD_TYPE_STEEP_FLANKED_BEVEL_GROOVE_SINGLE_BEVEL_BUTT,
            WELD_TYPE_EDGE, WELD_TYPE_ISO_SURFACING, WELD_TYPE_FOLD, WELD_TYPE_INCLINED, WELD_TYPE_BEVEL_GROOVE
        }
        public enum WeldContourEnum { WELD_CONTOUR_NONE, WELD_CONTOUR_FLUSH, WELD_CONTOUR_CONVEX, WELD_CONTOUR_CONCAVE }
        public enum WeldFinishEnum { WELD_FINISH_NONE, WELD_FINISH_GRIND, WELD_FINISH_MACHINE, WELD_FINISH_CHIP }
        public enum WeldPreparationTypeEnum { PREPARATION_NONE, PREPARATION_AUTO, PREPARATION_MAIN, PREPARATION_SECONDARY }

        public ModelObject MainObject { get; set; }
        public ModelObject SecondaryObject { get; set; }
        public double SizeAbove { get; set; }
        public double SizeBelow { get; set; }
        public WeldTypeEnum TypeAbove { get; set; }
        public WeldTypeEnum TypeBelow { get; set; }
        public double AngleAbove { get; set; }
        public double AngleBelow { get; set; }
        public WeldContourEnum ContourAbove { get; set; }
        public WeldContourEnum ContourBelow { get; set; }
        public WeldFinishEnum FinishAbove { get; set; }
        public WeldFinishEnum FinishBelow { get; set; }
        public string PrefixAboveLine { get; set; } = string.Empty;
        public WeldPreparationTypeEnum Preparation { get; set; }
        public string ReferenceText { get; set; } = string.Empty;
        public bool ShopWeld { get; set; } = true;
        public bool AroundWeld { get; set; }
        public int WeldNumber { get; internal set; }
        public string WeldNumberPrefix { get; set; } = string.Empty;

        public override bool Insert()
        {
            WeldNumber = ModelStore.Where(t => typeof(BaseWeld).IsAssignableFrom(t)).Count() + 1;
            if (!base.Insert()) return false;
            JoinAssembly();
            return true;
        }

        public override bool Modify()
        {
            if (!base.Modify()) return false;
            JoinAssembly();
            return true;
        }

        public override bool Delete()
        {
            if (!base.Delete()) return false;
            ShopWeld = false;
            JoinAssembly();
            return true;
        }

        // a shop weld takes the secondary part into the main part's assembly; a site weld, or a deleted one, takes it out
        // into an assembly of its own, and another shop weld of the part takes it into that weld's main part's assembly
        private void JoinAssembly()
        {
            if (!((MainObject as Part)?.GetAssembly() is Assembly assembly) || !(ModelStore.Get(SecondaryObject?.Identifier) is Part secondary)) return;
            int id = secondary.Identifier.ID;
            if (ShopWeld)
            {
                if (!assembly.Contains(id) && assembly.Add(secondary)) assembly.Modify();
                return;
            }
            if (assembly.GetMainPart()?.Identifier.ID == id || !assembly.Remove(secondary)) return;
            assembly.Modify();
            secondary.OwnAssembly();
            foreach (BaseWeld other in ModelStore.Where(t => typeof(BaseWeld).IsAssignableFrom(t)).OfType<BaseWeld>())
                if (other.ShopWeld && other.SecondaryObject?.Identifier.ID == id) other.JoinAssembly();
        }

        /// <summary>The weld's seam as a solid: the line where the two objects meet, as thick as the weld.</summary>
        public Solid GetSolid() => Solid.OfWeld(this);

        internal bool Joins(int partId) => partId != 0 && (MainObject?.Identifier.ID == partId || SecondaryObject?.Identifier.ID == partId);
    }

    public class Weld : BaseWeld
    {
        public enum WeldPositionEnum { WELD_POSITION_PLUS_X, WELD_POSITION_MINUS_X, WELD_POSITION_PLUS_Y, WELD_POSITION_MINUS_Y, WELD_POSITION_PLUS_Z, WELD_POSITION_MINUS_Z }

        public WeldPositionEnum Position { get; set; } = WeldPositionEnum.WELD_POSITION_PLUS_Z;

        /// <summary>The direction the weld runs, as given; when not given, the longest side of its box.</summary>
        public Vector Direction { get; set; } = new Vector();

        /// <summary>The weld's line, as one segment along its direction through its box.</summary>
        public ArrayList GetWeldGeometries()
        {
            Solid s = GetSolid();
            var list = new ArrayList();
            if (!s.IsValid()) return list;
            Point a = s.MinimumPoint, b = s.MaximumPoint;
            var size = new Vector(b - a);
            Vector d = Direction.GetLength() > 1e-9 ? Direction.GetNormal()
                : size.X >= size.Y && size.X >= size.Z ? new Vector(1, 0, 0) : size.Y >= size.Z ? new Vector(0, 1, 0) : new Vector(0, 0, 1);
            var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
            double half = Math.Abs(new Vector(b - a).Dot(d)) / 2;
            list.Add(new LineSegment(mid - d * half, mid + d * half));
            return list;
        }
    }

    public class PolygonWeld : BaseWeld
    {
        public Polygon Polygon { get; set; } = new Polygon();
    }

    /// <summary>A main part with the parts and sub-assemblies that belong to it.</summary>
    public class Assembly : ModelObject, IAssemblable
    {
        public enum AssemblyTypeEnum { STEEL_ASSEMBLY, PRECAST_ASSEMBLY, IN_SITU_ASSEMBLY, TIMBER_ASSEMBLY, UNKNOWN_ASSEMBLY }

        public string Name { get; set; } = string.Empty;
        public NumberingSeries AssemblyNumber { get; set; } = new NumberingSeries();

        // the main part is stored as the assembly's owner, so deleting it deletes the assembly
        [Stored] internal ModelObject MainPartId;
        [Stored] private string secondaryIds = string.Empty;
        [Stored] private string subAssemblyIds = string.Empty;

        private static List<int> Ids(string text) => text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToList();
        private static string Text(IEnumerable<int> ids) => string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));

        internal bool Contains(int partId) => partId != 0 && (MainPartId?.Identifier.ID == partId || Ids(secondaryIds).Contains(partId));

        /// <summary>An assembly is numbered in its main part's assembly series: a change of it reaches the main part.</summary>
        public override bool Modify() => base.Modify() && (!(GetMainPart() is Part main) || Part.Share(AssemblyNumber, main, main.AssemblyNumber));

        public ModelObject GetMainPart() => MainPartId == null ? null : ModelStore.Get(MainPartId.Identifier);
        public ModelObject GetMainObject() => GetMainPart();

        public bool SetMainPart(Part part)
        {
            if (part == null) return false;
            int old = MainPartId?.Identifier.ID ?? 0;
            var secondaries = Ids(secondaryIds).Where(i => i != part.Identifier.ID).ToList();
            if (old != 0 && old != part.Identifier.ID) secondaries.Add(old);
            secondaryIds = Text(secondaries);
            MainPartId = part;
            (AssemblyNumber.Prefix, AssemblyNumber.StartNumber) = (part.AssemblyNumber.Prefix, part.AssemblyNumber.StartNumber);
            return true;
        }

        public ArrayList GetSecondaries() => new ArrayList(Ids(secondaryIds).Select(id => ModelStore.Get(id, 0)).Where(o => o != null).ToArray());

        public ArrayList GetSubAssemblies() => new ArrayList(Ids(subAssemblyIds).Select(id => ModelStore.Get(id, 0)).Where(o => o != null).ToArray());

        /// <summary>The assembly this one is a sub-assembly of, or null.</summary>
        public Assembly GetAssembly()
        {
            int id = ModelStore.Resolve(Identifier);
            return ModelStore.Where(t => t == typeof(Assembly)).OfType<Assembly>().FirstOrDefault(a => Ids(a.subAssemblyIds).Contains(id));
        }

        public AssemblyTypeEnum GetAssemblyType()
        {
            string material = (GetMainPart() as Part)?.Material.MaterialString ?? string.Empty;
            return ProfileShape.IsConcrete(material) ? AssemblyTypeEnum.PRECAST_ASSEMBLY
                : ProfileShape.IsTimber(material) ? AssemblyTypeEnum.TIMBER_ASSEMBLY : AssemblyTypeEnum.STEEL_ASSEMBLY;
        }

        /// <summary>Adds a part (it leaves its own assembly) or an assembly (as a sub-assembly); Modify keeps it.</summary>
        public bool Add(ModelObject obj)
        {
            if (obj is Assembly sub)
            {
                int subId = ModelStore.Resolve(sub.Identifier);
                if (subId == 0) return false;
                subAssemblyIds = Text(Ids(subAssemblyIds).Append(subId).Distinct());
                return true;
            }
            if (!(obj is Part part)) return false;
            int id = ModelStore.Resolve(part.Identifier);
            if (id == 0) return false;
            foreach (Assembly other in ModelStore.Where(t => t == typeof(Assembly)).OfType<Assembly>())
            {
                if (other.Identifier.ID == Identifier.ID || !other.Contains(id)) continue;
                if (other.MainPartId?.Identifier.ID == id) ModelStore.Delete(other.Identifier);
                else { other.secondaryIds = Text(Ids(other.secondaryIds).Where(i => i != id)); ModelStore.Modify(other); }
            }
            if (MainPartId?.Identifier.ID != id) secondaryIds = Text(Ids(secondaryIds).Append(id).Distinct());
            return true;
        }

        public bool Remove(ModelObject obj)
        {
            int id = ModelStore.Resolve(obj?.Identifier);
            int before = secondaryIds.Length + subAssemblyIds.Length;
            secondaryIds = Text(Ids(secondaryIds).Where(i => i != id));
            subAssemblyIds = Text(Ids(subAssemblyIds).Where(i => i != id));
            return before != secondaryIds.Length + subAssemblyIds.Length;
        }

        public override ModelObjectEnumerator GetChildren() =>
            new ModelObjectEnumerator(new[] { GetMainPart() }.Concat(GetSecondaries().OfType<ModelObject>()));
    }
}
