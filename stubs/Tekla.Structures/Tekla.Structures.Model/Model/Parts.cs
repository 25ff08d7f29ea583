// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. Parts (beams, poly beams, plates), their placement, profile and material, and the
// cuts and fittings that hang on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class Profile
    {
        public string ProfileString { get; set; } = string.Empty;
    }

    public class Material
    {
        public string MaterialString { get; set; } = string.Empty;
    }

    /// <summary>Where a part lies about its reference line.</summary>
    public class Position
    {
        public enum PlaneEnum { MIDDLE, LEFT, RIGHT }
        public enum RotationEnum { FRONT, TOP, BACK, BELOW }
        public enum DepthEnum { MIDDLE, FRONT, BEHIND }

        public PlaneEnum Plane { get; set; }
        public double PlaneOffset { get; set; }
        public RotationEnum Rotation { get; set; }
        public double RotationOffset { get; set; }
        public DepthEnum Depth { get; set; }
        public double DepthOffset { get; set; }
    }

    public class Offset
    {
        public double Dx { get; set; }
        public double Dy { get; set; }
        public double Dz { get; set; }

        public Offset() { }
        public Offset(double dx, double dy, double dz) { Dx = dx; Dy = dy; Dz = dz; }
    }

    /// <summary>The prefix and first number that numbering gives a part or an assembly.</summary>
    public class NumberingSeries
    {
        public string Prefix { get; set; } = string.Empty;
        public int StartNumber { get; set; } = 1;
    }

    public class DeformingData
    {
        public double Angle { get; set; }
        public double Angle2 { get; set; }
        public double Cambering { get; set; }
        public double Shortening { get; set; }
    }

    public class Chamfer
    {
        public enum ChamferTypeEnum { CHAMFER_NONE, CHAMFER_LINE, CHAMFER_ROUNDING, CHAMFER_ARC, CHAMFER_ARC_POINT, CHAMFER_SQUARE, CHAMFER_SQUARE_PARALLEL, CHAMFER_LINE_AND_ARC }

        public ChamferTypeEnum Type { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double DZ1 { get; set; }
        public double DZ2 { get; set; }

        public Chamfer() { }
        public Chamfer(double x, double y, ChamferTypeEnum type) { X = x; Y = y; Type = type; }
    }

    public class ContourPoint : Point
    {
        public Chamfer Chamfer { get; set; } = new Chamfer();

        public ContourPoint() { }
        public ContourPoint(Point point, Chamfer chamfer) : base(point) { Chamfer = chamfer ?? new Chamfer(); }
    }

    public class Contour
    {
        public ArrayList ContourPoints { get; set; } = new ArrayList();

        public void AddContourPoint(ContourPoint point) => ContourPoints.Add(point);

        /// <summary>The corner points of the contour (chamfers are not rounded out).</summary>
        public bool CalculatePolygon(out Polygon polygon)
        {
            polygon = new Polygon();
            foreach (object p in ContourPoints)
                if (p is Point point) polygon.Points.Add(new Point(point));
            return polygon.Points.Count > 0;
        }
    }

    public class Polygon
    {
        public ArrayList Points { get; set; } = new ArrayList();
    }

    /// <summary>A part: a profile along a line or a contour.</summary>
    public abstract class Part : ModelObject, IAssemblable
    {
        public string Name { get; set; } = string.Empty;
        public Profile Profile { get; set; } = new Profile();
        public Material Material { get; set; } = new Material();
        public string Finish { get; set; } = string.Empty;
        public string Class { get; set; } = "1";
        public Position Position { get; set; } = new Position();
        public NumberingSeries PartNumber { get; set; } = new NumberingSeries();
        public NumberingSeries AssemblyNumber { get; set; } = new NumberingSeries();
        public DeformingData DeformingData { get; set; } = new DeformingData();

        /// <summary>Each part is inserted as the main part of its own assembly.</summary>
        public override bool Insert()
        {
            base.Insert();
            return OwnAssembly();
        }

        /// <summary>A main part's assembly series is its assembly's: a change of it reaches the assembly.</summary>
        public override bool Modify() => base.Modify() && (!(GetAssembly() is Assembly a) || a.MainPartId?.Identifier.ID != Identifier.ID || Share(AssemblyNumber, a, a.AssemblyNumber));

        /// <summary>Gives the other side of an assembly and its main part the series, and keeps it, when it differs.</summary>
        internal static bool Share(NumberingSeries series, ModelObject other, NumberingSeries its)
        {
            if (its.Prefix == series.Prefix && its.StartNumber == series.StartNumber) return true;
            (its.Prefix, its.StartNumber) = (series.Prefix, series.StartNumber);
            return other.Modify();
        }

        /// <summary>Makes the part the main part of an assembly of its own.</summary>
        internal bool OwnAssembly()
        {
            var assembly = new Assembly { Name = Name, MainPartId = this };
            assembly.AssemblyNumber.Prefix = AssemblyNumber.Prefix;
            assembly.AssemblyNumber.StartNumber = AssemblyNumber.StartNumber;
            assembly.Insert();
            return true;
        }

        /// <summary>Deletes the part with what hangs on it; its assembly goes too, unless another part of it becomes the main part.</summary>
        public override bool Delete()
        {
            if (GetAssembly() is Assembly assembly && assembly.GetMainPart()?.Identifier.ID == ModelStore.Resolve(Identifier)
                && assembly.GetSecondaries().OfType<Part>().FirstOrDefault() is Part next)
            {
                assembly.SetMainPart(next);
                assembly.Remove(this);
                assembly.Modify();
            }
            return base.Delete();
        }

        public Assembly GetAssembly()
        {
            int id = ModelStore.Resolve(Identifier);
            string text = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (int candidate in ModelStore.WithLine(typeof(Assembly), l => l == "MainPartId@=" + text
                || l.StartsWith("secondaryIds=", StringComparison.Ordinal) && l.Substring(13).Split(',').Contains(text)))
                if (ModelStore.Get(candidate, 0) is Assembly a && a.Contains(id)) return a;
            return null;
        }

        /// <summary>The part's position mark, as numbering gives it.</summary>
        public string GetPartMark() => Numbering.PartPosition(this);

        public Solid GetSolid() => GetSolid(Solid.SolidCreationTypeEnum.NORMAL);
        /// <summary>The solid in the current work plane, whatever plane the part was read in; a part not in the model as it stands.</summary>
        public Solid GetSolid(Solid.SolidCreationTypeEnum type)
        {
            if (!(ModelStore.Get(Identifier) is Part stored)) return Solid.Of(this);
            stored.ToGlobal();
            return Solid.Of(stored).TransformedBy(ModelStore.CurrentPlane.TransformationMatrixToLocal);
        }

        /// <summary>The points of the part's axis, after its placement.</summary>
        public ArrayList GetCenterLine(bool withCutsFittings) => new ArrayList(PartGeometry.CenterLine(this).ToArray());

        /// <summary>The points of the part's reference line, as given.</summary>
        public ArrayList GetReferenceLine(bool withCutsFittings) => new ArrayList(PartGeometry.ReferenceLine(this).ToArray());

        public ModelObjectEnumerator GetBolts() => Related(o => o is BoltGroup b && b.Binds(ModelStore.Resolve(Identifier)));
        public ModelObjectEnumerator GetWelds() => Related(o => o is BaseWeld w && w.Joins(ModelStore.Resolve(Identifier)));
        public ModelObjectEnumerator GetBooleans() => Related(o => o is Boolean b && b.Father?.Identifier.ID == ModelStore.Resolve(Identifier));
        public ModelObjectEnumerator GetComponents() => Related(o => o is BaseComponent c && c.Uses(ModelStore.Resolve(Identifier)));
        public ModelObjectEnumerator GetReinforcements() => Related(o => o is Reinforcement r && r.Father?.Identifier.ID == ModelStore.Resolve(Identifier));
        public ModelObjectEnumerator GetSurfaceTreatments() => Related(o => o is SurfaceTreatment t && t.Father?.Identifier.ID == ModelStore.Resolve(Identifier));

        private static ModelObjectEnumerator Related(Func<ModelObject, bool> match) => new ModelObjectEnumerator(ModelStore.All().Where(match));

        public override CoordinateSystem GetCoordinateSystem() => PartGeometry.PartSystem(this);
    }

    public class Beam : Part
    {
        public enum BeamTypeEnum { BEAM, PANEL, STRIP_FOOTING, PAD_FOOTING, COLUMN }

        public Point StartPoint { get; set; } = new Point();
        public Point EndPoint { get; set; } = new Point();
        public Offset StartPointOffset { get; set; } = new Offset();
        public Offset EndPointOffset { get; set; } = new Offset();
        public BeamTypeEnum Type { get; set; }

        public Beam() { }
        public Beam(BeamTypeEnum type) { Type = type; }
        public Beam(Point startPoint, Point endPoint) { StartPoint = startPoint; EndPoint = endPoint; }
    }

    public class PolyBeam : Part
    {
        public enum PolyBeamTypeEnum { BEAM, COLUMN, PANEL, STRIP_FOOTING }

        public Contour Contour { get; set; } = new Contour();
        public PolyBeamTypeEnum Type { get; set; }

        public PolyBeam() { }
        public PolyBeam(PolyBeamTypeEnum type) { Type = type; }

        public void AddContourPoint(ContourPoint point) => Contour.AddContourPoint(point);

        /// <summary>One coordinate system a straight segment: origin at its start, x along it.</summary>
        public ArrayList GetPolybeamCoordinateSystems()
        {
            var systems = new ArrayList();
            var points = Contour.ContourPoints.OfType<Point>().ToList();
            for (int i = 0; i + 1 < points.Count; i++)
                systems.Add(PartGeometry.AxisSystem(points[i], points[i + 1]));
            return systems;
        }
    }

    public class ContourPlate : Part
    {
        public Contour Contour { get; set; } = new Contour();

        public void AddContourPoint(ContourPoint point) => Contour.AddContourPoint(point);
    }

    public class LoftedPlate : Part
    {
        public List<ICurve> BaseCurves { get; set; } = new List<ICurve>();
    }

    public class BentPlate : Part
    {
        public ConnectiveGeometry Geometry { get; set; } = new ConnectiveGeometry();
    }

    /// <summary>Something that changes the shape of the part it hangs on.</summary>
    public abstract class Boolean : ModelObject
    {
        public ModelObject Father { get; set; }
    }

    public class BooleanPart : Boolean
    {
        public enum BooleanTypeEnum { BOOLEAN_ADD, BOOLEAN_CUT, BOOLEAN_WELDPREP }

        /// <summary>The cutting part: the boolean keeps its own copy of it.</summary>
        [NotStored] public Part OperativePart { get; set; }
        public BooleanTypeEnum Type { get; set; } = BooleanTypeEnum.BOOLEAN_CUT;

        [Stored] private string operativeType;
        [Stored] private string operativeLines;

        public void SetOperativePart(Part part) => OperativePart = part == null ? null : (Part)ModelStore.Copy(part);

        internal override void BeforeWrite()
        {
            operativeType = OperativePart?.GetType().FullName;
            operativeLines = OperativePart == null ? null : string.Join("\n", ModelStore.Write(OperativePart));
        }

        internal override void AfterRead()
        {
            if (operativeType == null || operativeLines == null) return;
            var part = (Part)Activator.CreateInstance(ModelStore.FindType(operativeType), true);
            ModelStore.Read(operativeLines.Split('\n').ToList(), part, 3);
            OperativePart = part;
        }

        internal override void TransformBy(Matrix matrix)
        {
            base.TransformBy(matrix);
            OperativePart?.TransformBy(matrix);
        }
    }

    public class Fitting : Boolean
    {
        public Plane Plane { get; set; } = new Plane();
    }

    public class CutPlane : Boolean
    {
        public Plane Plane { get; set; } = new Plane();
    }

    /// <summary>A finish on a face of a part: an outline on the face, a thickness and a kind.</summary>
    public class SurfaceTreatment : ModelObject
    {
        public enum SurfaceTypeEnum { CONCRETE_FINISH, SPECIAL_MIX, TILE_SURFACE, STEEL_FINISH }
        public enum SurfaceColorEnum { WHITE, RED, GREEN, BLUE, CYAN, YELLOW, MAGENTA }

        public Part Father { get; set; }
        public Contour Polygon { get; set; } = new Contour();
        public Point StartPoint { get; set; } = new Point();
        public Point EndPoint { get; set; } = new Point();
        public double Thickness { get; set; }
        public bool CutByFatherBooleans { get; set; }
        public SurfaceTypeEnum Type { get; set; } = SurfaceTypeEnum.STEEL_FINISH;
        public SurfaceColorEnum Color { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Class { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public Material Material { get; set; } = new Material();
        public Position Position { get; set; } = new Position();
    }

    /// <summary>A plane given by an origin and two axes.</summary>
    public class Plane
    {
        public Point Origin { get; set; } = new Point();
        public Vector AxisX { get; set; } = new Vector(1, 0, 0);
        public Vector AxisY { get; set; } = new Vector(0, 1, 0);
    }
}
