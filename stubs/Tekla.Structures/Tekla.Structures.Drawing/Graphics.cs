// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: lines, arcs, closed shapes and symbols drawn in a view.
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    public enum DrawingColors
    {
        Invisible, Black, Red, Green, Blue, Cyan, Yellow, Magenta, Gray30, Gray50, Gray70, Gray90,
        NewLine1, NewLine2, NewLine3, NewLine4, NewLine5, NewLine6,
    }

    public enum DrawingHatchColors { Black, Red, Green, Blue, Cyan, Yellow, Magenta, White, Gray30, Gray50, Gray70, Gray90, Background }

    public enum LineTypes { SolidLine, DashedLine, SlashedLine, DashDot, DottedLine, DashDoubleDot, SlashDash }

    public class LineTypeAttributes
    {
        public LineTypeAttributes() { }
        public LineTypeAttributes(LineTypes type, DrawingColors color) { Type = type; Color = color; }
        public LineTypes Type { get; set; } = LineTypes.SolidLine;
        public DrawingColors Color { get; set; } = DrawingColors.Black;
    }

    public class GraphicObjectHatchAttributes
    {
        public string Name { get; set; } = "None";
        public DrawingHatchColors Color { get; set; } = DrawingHatchColors.Black;
    }

    public abstract class GraphicObject : DrawingObject, IAxisAlignedBoundingBox, IObjectAlignedBoundingBox, IHideable
    {
        public class GraphicObjectAttributes : LoadableAttributes
        {
            public LineTypeAttributes Line { get; set; } = new LineTypeAttributes();
        }

        internal GraphicObject(ViewBase view, IEnumerable<Point> points) : base(view)
        {
            Points = points.Where(p => p != null).Select(p => new Point(p)).ToList();
        }

        internal List<Point> Points;
        internal override IEnumerable<Point> Outline() => Points;
        internal override void Translate(Vector vector) => Points = Points.Select(p => new Point(p.X + vector.X, p.Y + vector.Y, p.Z)).ToList();
    }

    public abstract class ClosedGraphicObject : GraphicObject
    {
        public class ClosedGraphicObjectAttributes : GraphicObjectAttributes
        {
            public GraphicObjectHatchAttributes Hatch { get; set; } = new GraphicObjectHatchAttributes();
        }

        internal ClosedGraphicObject(ViewBase view, IEnumerable<Point> points) : base(view, points) { }
    }

    public class Line : GraphicObject
    {
        public class LineAttributes : GraphicObjectAttributes { }
        public Line(ViewBase view, Point startPoint, Point endPoint, LineAttributes attributes) : base(view, new[] { startPoint, endPoint })
        { Attributes = attributes ?? new LineAttributes(); }
        public LineAttributes Attributes { get; set; }
        public Point StartPoint => Points.FirstOrDefault();
        public Point EndPoint => Points.LastOrDefault();
    }

    public class Polyline : GraphicObject
    {
        public class PolylineAttributes : GraphicObjectAttributes { }
        public Polyline(ViewBase view, PointList points, PolylineAttributes attributes) : base(view, points ?? new PointList())
        { Attributes = attributes ?? new PolylineAttributes(); }
        public PolylineAttributes Attributes { get; set; }
    }

    public class Arc : GraphicObject
    {
        public class ArcAttributes : GraphicObjectAttributes { }
        public Arc(ViewBase view, Point startPoint, Point endPoint, Point arcPoint, ArcAttributes attributes)
            : base(view, new[] { startPoint, arcPoint, endPoint }) { Attributes = attributes ?? new ArcAttributes(); }
        public ArcAttributes Attributes { get; set; }
    }

    public class Circle : ClosedGraphicObject
    {
        public class CircleAttributes : ClosedGraphicObjectAttributes { }
        public Circle(ViewBase view, Point centerPoint, double radius, CircleAttributes attributes)
            : base(view, new[] { new Point(centerPoint.X - radius, centerPoint.Y - radius, 0), new Point(centerPoint.X + radius, centerPoint.Y + radius, 0) })
        { Attributes = attributes ?? new CircleAttributes(); }
        public CircleAttributes Attributes { get; set; }

        internal override IEnumerable<List<Point>> Lines()
        {
            double cx = (Points[0].X + Points[1].X) / 2, cy = (Points[0].Y + Points[1].Y) / 2, r = (Points[1].X - Points[0].X) / 2;
            // The plot draws the circle as 36 straight chords of 10°, point 36 closing on point 0;
            // the host draws a true circle.
            return new[] { Enumerable.Range(0, 37).Select(i => new Point(cx + r * Math.Cos(i * Math.PI / 18), cy + r * Math.Sin(i * Math.PI / 18), 0)).ToList() };
        }
    }

    public class Rectangle : ClosedGraphicObject
    {
        public class RectangleAttributes : ClosedGraphicObjectAttributes { }
        /// <summary>
        /// Only the two corners are kept, so the plot draws the diagonal between them; the host
        /// draws the four sides.
        /// </summary>
        public Rectangle(ViewBase view, Point startPoint, Point endPoint, RectangleAttributes attributes) : base(view, new[] { startPoint, endPoint })
        { Attributes = attributes ?? new RectangleAttributes(); }
        public RectangleAttributes Attributes { get; set; }
    }

    public class Polygon : ClosedGraphicObject
    {
        public class PolygonAttributes : ClosedGraphicObjectAttributes { }
        /// <summary>
        /// The plot joins the points as given and does not close them, so the last side is missing;
        /// the host draws a closed outline.
        /// </summary>
        public Polygon(ViewBase view, PointList points, PolygonAttributes attributes) : base(view, points ?? new PointList())
        { Attributes = attributes ?? new PolygonAttributes(); }
        public PolygonAttributes Attributes { get; set; }
    }

    public class Cloud : ClosedGraphicObject
    {
        public class CloudAttributes : ClosedGraphicObjectAttributes { }
        public Cloud(ViewBase view, PointList points, CloudAttributes attributes) : base(view, points ?? new PointList())
        { Attributes = attributes ?? new CloudAttributes(); }
        public CloudAttributes Attributes { get; set; }
    }

    /// <summary>A symbol of a symbol file, by its index in the file.</summary>
    public class SymbolInfo
    {
        public SymbolInfo(string symbolFile, int symbolIndex) { SymbolFile = symbolFile; SymbolIndex = symbolIndex; }
        public string SymbolFile { get; set; }
        public int SymbolIndex { get; set; }
    }

    public class Symbol : DrawingObject, IAxisAlignedBoundingBox, IObjectAlignedBoundingBox, IHideable
    {
        public class SymbolAttributes : LoadableAttributes
        {
            public DrawingColors Color { get; set; } = DrawingColors.Black;
            public double Height { get; set; } = 5.0;
            public double Angle { get; set; }
        }

        public Symbol(ViewBase view, Point insertionPoint, SymbolInfo symbolInfo, SymbolAttributes attributes) : base(view)
        {
            InsertionPoint = insertionPoint != null ? new Point(insertionPoint) : new Point();
            SymbolInfo = symbolInfo;
            Attributes = attributes ?? new SymbolAttributes();
        }

        public Point InsertionPoint { get; set; }
        public SymbolInfo SymbolInfo { get; set; }
        public SymbolAttributes Attributes { get; set; }

        internal override IEnumerable<Point> Outline()
        {
            double half = Attributes.Height * (OwnerView?.PaperScale ?? 1.0) / 2;
            return new[] { new Point(InsertionPoint.X - half, InsertionPoint.Y - half, 0), new Point(InsertionPoint.X + half, InsertionPoint.Y + half, 0) };
        }

        internal override void Translate(Vector vector) =>
            InsertionPoint = new Point(InsertionPoint.X + vector.X, InsertionPoint.Y + vector.Y, InsertionPoint.Z);
    }
}
