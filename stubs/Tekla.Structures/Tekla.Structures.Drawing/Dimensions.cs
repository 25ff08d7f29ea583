// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: straight and curved dimension sets with their segments, angle and radius
// dimensions. A set measures its points along the up direction's normal at the given distance.
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    public enum ArrowheadTypes { NoArrow, FilledArrow, LineArrow, CircleArrow, FilledCircleArrow }

    public enum AngleTypes { AngleOnSide, Triangle, AngleAtVertex, TriangleWithDegrees, AngleOnSideGradian, AngleAtVertexGradian, TriangleWithGradians }

    public class ArrowheadAttributes
    {
        public ArrowheadTypes Head { get; set; } = ArrowheadTypes.FilledArrow;
        public double Height { get; set; } = 1.0;
        public double Width { get; set; } = 2.0;
    }

    public class DimensionSetBaseAttributes : LoadableAttributes
    {
        public enum DimensionTypes { Relative, Absolute, RelativeAndAbsolute }
        public enum CurvedDimensionTypes { Distance, Angle }
        public enum PlacingTypes { Free, Fixed }

        public class DimensionPlacingAttributes
        {
            public PlacingTypes Placing { get; set; } = PlacingTypes.Free;
        }

        public DimensionSetBaseAttributes() { }
        public DimensionSetBaseAttributes(string attributesFile) { LoadAttributes(attributesFile); }

        public DimensionTypes DimensionType { get; set; } = DimensionTypes.Relative;
        public CurvedDimensionTypes CurvedDimensionType { get; set; } = CurvedDimensionTypes.Distance;
        public ArrowheadAttributes Arrowhead { get; set; } = new ArrowheadAttributes();
        public DimensionPlacingAttributes Placing { get; set; } = new DimensionPlacingAttributes();
    }

    /// <summary>One measured segment of a dimension set.</summary>
    public abstract class DimensionBase : DrawingObject, IAxisAlignedBoundingBox
    {
        internal DimensionSetBase Set;
        internal DimensionBase(ViewBase view, DimensionSetBase set) : base(view) { Set = set; }
        public DimensionSetBase GetDimensionSet() => Set;
    }

    public class StraightDimension : DimensionBase
    {
        internal StraightDimension(ViewBase view, DimensionSetBase set, Point start, Point end, Vector up, double distance) : base(view, set)
        {
            StartPoint = start; EndPoint = end; UpDirection = up; Distance = distance;
        }
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
        public Vector UpDirection { get; set; }
        public double Distance { get; set; }

        internal override IEnumerable<Point> Outline() => Lines().SelectMany(l => l);

        /// <summary>The two extension lines and the dimension line between them, Distance along the up direction.</summary>
        internal override IEnumerable<List<Point>> Lines()
        {
            var up = new Vector(UpDirection);
            double length = Math.Sqrt(up.X * up.X + up.Y * up.Y + up.Z * up.Z);
            if (length > 0) up = new Vector(up.X / length * Distance, up.Y / length * Distance, up.Z / length * Distance);
            var a = new Point(StartPoint.X + up.X, StartPoint.Y + up.Y, 0);
            var b = new Point(EndPoint.X + up.X, EndPoint.Y + up.Y, 0);
            return new[] { new List<Point> { StartPoint, a }, new List<Point> { a, b }, new List<Point> { b, EndPoint } };
        }
    }

    public class CurvedDimensionBase : DimensionBase
    {
        internal CurvedDimensionBase(ViewBase view, DimensionSetBase set, Point start, Point end) : base(view, set) { StartPoint = start; EndPoint = end; }
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
        internal override IEnumerable<Point> Outline() => new[] { StartPoint, EndPoint };
    }

    public abstract class DimensionSetBase : DrawingObject, IAxisAlignedBoundingBox, IHideable
    {
        internal DimensionSetBase(ViewBase view) : base(view) { }

        /// <summary>The segments of the set.</summary>
        public DrawingObjectEnumerator GetObjects() => new DrawingObjectEnumerator(Children.Where(c => c.IsStored).ToList());

        internal override IEnumerable<Point> Outline() => Children.Where(c => c.IsStored).SelectMany(c => c.Outline());

        /// <summary>Inserts the set into its view and its segments into the set.</summary>
        internal bool InsertWithSegments(IEnumerable<DimensionBase> segments)
        {
            if (!Insert()) return false;
            foreach (var segment in segments)
            {
                segment.Container = this;
                segment.Insert();
            }
            return true;
        }
    }

    public class StraightDimensionSet : DimensionSetBase
    {
        public class StraightDimensionSetAttributes : DimensionSetBaseAttributes
        {
            /// <summary>
            /// Despite the "standard" settings name, the set keeps default values, because loading
            /// here only checks that the settings exist.
            /// </summary>
            public StraightDimensionSetAttributes(ModelObject modelObject) : this(modelObject, "standard") { }
            public StraightDimensionSetAttributes(ModelObject modelObject, string attributesFile) : base(attributesFile) { ModelObject = modelObject; }
            internal ModelObject ModelObject { get; }
        }

        internal StraightDimensionSet(ViewBase view, StraightDimensionSetAttributes attributes, double distance) : base(view)
        {
            Attributes = attributes; Distance = distance;
        }

        public StraightDimensionSetAttributes Attributes { get; set; }
        public double Distance { get; set; }
    }

    public abstract class CurvedDimensionSetBase : DimensionSetBase
    {
        internal CurvedDimensionSetBase(ViewBase view, Point arc1, Point arc2, Point arc3, PointList points, double distance) : base(view)
        {
            ArcPoint1 = arc1; ArcPoint2 = arc2; ArcPoint3 = arc3; DimensionPoints = points ?? new PointList(); Distance = distance;
        }
        public Point ArcPoint1 { get; set; }
        public Point ArcPoint2 { get; set; }
        public Point ArcPoint3 { get; set; }
        public PointList DimensionPoints { get; set; }
        public double Distance { get; set; }

        internal IEnumerable<DimensionBase> Segments() =>
            DimensionPoints.Zip(DimensionPoints.Skip(1), (a, b) => (DimensionBase)new CurvedDimensionBase(OwnerView, this, a, b)).ToList();
    }

    public class CurvedDimensionSetRadial : CurvedDimensionSetBase
    {
        public class CurvedDimensionSetRadialAttributes : DimensionSetBaseAttributes
        {
            public CurvedDimensionSetRadialAttributes() { }
            public CurvedDimensionSetRadialAttributes(string attributesFile) : base(attributesFile) { }
        }
        internal CurvedDimensionSetRadial(ViewBase view, Point a, Point b, Point c, PointList points, double distance, CurvedDimensionSetRadialAttributes attributes)
            : base(view, a, b, c, points, distance) { Attributes = attributes; }
        public CurvedDimensionSetRadialAttributes Attributes { get; set; }
    }

    public class CurvedDimensionSetOrthogonal : CurvedDimensionSetBase
    {
        public class CurvedDimensionSetOrthogonalAttributes : DimensionSetBaseAttributes
        {
            public CurvedDimensionSetOrthogonalAttributes() { }
            public CurvedDimensionSetOrthogonalAttributes(string attributesFile) : base(attributesFile) { }
        }
        internal CurvedDimensionSetOrthogonal(ViewBase view, Point a, Point b, Point c, PointList points, double distance, CurvedDimensionSetOrthogonalAttributes attributes)
            : base(view, a, b, c, points, distance) { Attributes = attributes; }
        public CurvedDimensionSetOrthogonalAttributes Attributes { get; set; }
    }

    public class StraightDimensionSetHandler
    {
        /// <summary>Makes a set of segments between consecutive points; null when the points or view cannot take one.</summary>
        public StraightDimensionSet CreateDimensionSet(ViewBase view, PointList pointList, Vector upDirection, double distance,
            StraightDimensionSet.StraightDimensionSetAttributes attributes)
        {
            if (view == null || pointList == null || pointList.Count < 2 || upDirection == null) return null;
            var set = new StraightDimensionSet(view, attributes ?? new StraightDimensionSet.StraightDimensionSetAttributes(null), distance);
            var segments = pointList.Zip(pointList.Skip(1), (a, b) =>
                (DimensionBase)new StraightDimension(view, set, new Point(a), new Point(b), new Vector(upDirection), distance)).ToList();
            if (!set.InsertWithSegments(segments)) return null;
            if (set.Attributes.ModelObject != null) DrawingObject.Relate(set, set.Attributes.ModelObject);
            return set;
        }
    }

    public class CurvedDimensionSetHandler
    {
        public CurvedDimensionSetRadial CreateCurvedDimensionSetRadial(ViewBase view, Point arcPoint1, Point arcPoint2, Point arcPoint3,
            PointList pointList, double distance, CurvedDimensionSetRadial.CurvedDimensionSetRadialAttributes attributes)
        {
            if (view == null || pointList == null || pointList.Count < 2) return null;
            var set = new CurvedDimensionSetRadial(view, arcPoint1, arcPoint2, arcPoint3, pointList, distance, attributes);
            return set.InsertWithSegments(set.Segments()) ? set : null;
        }

        public CurvedDimensionSetOrthogonal CreateCurvedDimensionSetOrthogonal(ViewBase view, Point arcPoint1, Point arcPoint2, Point arcPoint3,
            PointList pointList, double distance, CurvedDimensionSetOrthogonal.CurvedDimensionSetOrthogonalAttributes attributes)
        {
            if (view == null || pointList == null || pointList.Count < 2) return null;
            var set = new CurvedDimensionSetOrthogonal(view, arcPoint1, arcPoint2, arcPoint3, pointList, distance, attributes);
            return set.InsertWithSegments(set.Segments()) ? set : null;
        }
    }

    public class AngleDimensionAttributes : LoadableAttributes
    {
        public AngleDimensionAttributes() { }
        public AngleDimensionAttributes(string attributesFile) { LoadAttributes(attributesFile); }
        public AngleTypes Type { get; set; } = AngleTypes.AngleOnSide;
        public ArrowheadAttributes Arrowhead { get; set; } = new ArrowheadAttributes();
    }

    public class AngleDimension : DrawingObject, IAxisAlignedBoundingBox, IHideable
    {
        public AngleDimension(ViewBase view, Point origin, Point point1, Point point2, double distance, AngleDimensionAttributes attributes) : base(view)
        {
            Origin = origin; Point1 = point1; Point2 = point2; Distance = distance; Attributes = attributes ?? new AngleDimensionAttributes();
        }

        public AngleDimension(ViewBase view, Point origin, Vector direction1, Vector direction2, double distance, AngleDimensionAttributes attributes)
            : this(view, origin, origin + direction1, origin + direction2, distance, attributes) { }

        public Point Origin { get; set; }
        public Point Point1 { get; set; }
        public Point Point2 { get; set; }
        public double Distance { get; set; }
        public AngleDimensionAttributes Attributes { get; set; }

        /// <summary>The angle between the two legs, in degrees.</summary>
        public double GetAngle()
        {
            double ax = Point1.X - Origin.X, ay = Point1.Y - Origin.Y, bx = Point2.X - Origin.X, by = Point2.Y - Origin.Y;
            return Math.Abs(Math.Atan2(ax * by - ay * bx, ax * bx + ay * by)) * 180.0 / Math.PI;
        }

        internal override IEnumerable<Point> Outline() => new[] { Origin, Point1, Point2 };
    }

    public class RadiusDimensionAttributes : LoadableAttributes
    {
        public RadiusDimensionAttributes() { }
        public RadiusDimensionAttributes(string attributesFile) { LoadAttributes(attributesFile); }
        public ArrowheadAttributes Arrowhead { get; set; } = new ArrowheadAttributes();
    }

    public class RadiusDimension : DrawingObject, IAxisAlignedBoundingBox, IHideable
    {
        public RadiusDimension(ViewBase view, Point arcPoint1, Point arcPoint2, Point arcPoint3, double distance, RadiusDimensionAttributes attributes) : base(view)
        {
            ArcPoint1 = arcPoint1; ArcPoint2 = arcPoint2; ArcPoint3 = arcPoint3; Distance = distance; Attributes = attributes ?? new RadiusDimensionAttributes();
        }

        public Point ArcPoint1 { get; set; }
        public Point ArcPoint2 { get; set; }
        public Point ArcPoint3 { get; set; }
        public double Distance { get; set; }
        public RadiusDimensionAttributes Attributes { get; set; }

        internal override IEnumerable<Point> Outline() => new[] { ArcPoint1, ArcPoint2, ArcPoint3 };
    }
}
