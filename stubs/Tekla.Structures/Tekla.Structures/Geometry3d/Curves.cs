// Stand-in for the CAD host's Open API (Tekla.Structures.Geometry3d): written from the callers in src,
// not the host's own code. Curves, boxes and distances, computed for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Tekla.Structures.Geometry3d
{
    /// <summary>A curve with a start and an end.</summary>
    public interface ICurve
    {
        Point StartPoint { get; }
        Point EndPoint { get; }
    }

    /// <summary>A straight piece between two points.</summary>
    public class LineSegment : ICurve
    {
        public LineSegment(Point startPoint, Point endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Point StartPoint { get; }
        public Point EndPoint { get; }
    }

    /// <summary>A circular arc through its start, a middle point and its end.</summary>
    public class Arc : ICurve
    {
        public Arc(Point startPoint, Point endPoint, Point pointOnArc)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
            ArcMiddlePoint = pointOnArc;
        }

        public Point StartPoint { get; }
        public Point EndPoint { get; }
        public Point ArcMiddlePoint { get; }
    }

    /// <summary>Curves joined end to end.</summary>
    public class Polycurve : ICurve, IEnumerable
    {
        private readonly List<ICurve> curves;

        public Polycurve(IEnumerable<ICurve> curves) { this.curves = curves.ToList(); }

        public Point StartPoint => curves.Count == 0 ? null : curves[0].StartPoint;
        public Point EndPoint => curves.Count == 0 ? null : curves[curves.Count - 1].EndPoint;

        public IEnumerator GetEnumerator() => curves.GetEnumerator();
    }

    /// <summary>Straight lines through a list of points.</summary>
    public class PolyLine
    {
        public PolyLine(IEnumerable<Point> points) { Points = points.ToList(); }

        public List<Point> Points { get; }
    }

    /// <summary>An axis-aligned box between a minimum and a maximum point.</summary>
    public class AABB
    {
        public AABB(Point minPoint, Point maxPoint)
        {
            MinPoint = minPoint;
            MaxPoint = maxPoint;
        }

        public Point MinPoint { get; set; }
        public Point MaxPoint { get; set; }
    }

    /// <summary>Distances between geometric objects.</summary>
    public static class Distance
    {
        public static double PointToPoint(Point a, Point b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
