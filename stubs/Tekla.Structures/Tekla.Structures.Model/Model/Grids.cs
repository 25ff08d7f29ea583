// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. Grids: coordinate strings ("0 4*6000 3000", each value a spacing from the one before)
// and labels, with the grid planes worked out from them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class Grid : ModelObject
    {
        public string Name { get; set; } = string.Empty;
        public Point Origin { get; set; } = new Point();
        public string CoordinateX { get; set; } = "0.00";
        public string CoordinateY { get; set; } = "0.00";
        public string CoordinateZ { get; set; } = "0.00";
        public string LabelX { get; set; } = string.Empty;
        public string LabelY { get; set; } = string.Empty;
        public string LabelZ { get; set; } = string.Empty;
        public double ExtensionLeftX { get; set; } = 2000;
        public double ExtensionLeftY { get; set; } = 2000;
        public double ExtensionLeftZ { get; set; } = 2000;
        public double ExtensionRightX { get; set; } = 2000;
        public double ExtensionRightY { get; set; } = 2000;
        public double ExtensionRightZ { get; set; } = 2000;
        public bool IsMagnetic { get; set; } = true;
        public double FontSize { get; set; } = 2.5;

        // the axes of the work plane the grid was inserted in: kept in global coordinates, as the origin is
        [Stored] private Vector axisX = new Vector(1, 0, 0);
        [Stored] private Vector axisY = new Vector(0, 1, 0);

        /// <summary>The absolute positions a coordinate string gives: spacings summed, "n*d" for n spacings of d.</summary>
        internal static List<double> Positions(string coordinates)
        {
            var at = new List<double>();
            double current = 0;
            foreach (string token in (coordinates ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = token.Split('*');
                int count = 1;
                double step;
                if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out step)) { }
                else if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out step)) continue;
                for (int i = 0; i < Math.Max(1, count); i++)
                {
                    current = at.Count == 0 ? step : current + step;
                    at.Add(current);
                }
            }
            return at;
        }

        internal static string[] Labels(string labels) => (labels ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>One grid plane a coordinate: x lines, y lines and levels.</summary>
        public override ModelObjectEnumerator GetChildren() => (ModelStore.Get(Identifier) as Grid ?? this).Planes();

        // a grid in the model gives its planes as the model holds them, in the current work plane
        private ModelObjectEnumerator Planes()
        {
            var planes = new List<ModelObject>();
            void Add(string coordinates, string labels, Func<double, Point> origin, Vector x, Vector y)
            {
                var positions = Positions(coordinates);
                var names = Labels(labels);
                for (int i = 0; i < positions.Count; i++)
                {
                    Point o = origin(positions[i]);
                    planes.Add(new GridPlane
                    {
                        Identifier = new Identifier(Identifier.ID) { GUID = Identifier.GUID },
                        Label = i < names.Length ? names[i] : string.Empty,
                        Plane = new Plane { Origin = new Point(Origin.X + o.X, Origin.Y + o.Y, Origin.Z + o.Z), AxisX = x, AxisY = y }
                    });
                }
            }
            Vector ax = axisX, ay = axisY, az = axisX.Cross(axisY);
            Add(CoordinateX, LabelX, v => ax * v, ay, az);
            Add(CoordinateY, LabelY, v => ay * v, ax, az);
            Add(CoordinateZ, LabelZ, v => az * v, ax, ay);
            return new ModelObjectEnumerator(planes);
        }
    }

    /// <summary>One plane of a grid.</summary>
    public class GridPlane : ModelObject
    {
        public string Label { get; set; } = string.Empty;
        public Plane Plane { get; set; } = new Plane();
    }

    /// <summary>A circle of a radial grid: the arc it draws in plan.</summary>
    public class GridCylindricalSurface : ModelObject
    {
        public string Label { get; set; } = string.Empty;
        public CylinderArc CylinderBase { get; set; }
    }

    /// <summary>An arc through three points, with its circle worked out: centre, radius, plane and sweep (radians).</summary>
    public class CylinderArc : Arc
    {
        public CylinderArc(Point startPoint, Point endPoint, Point pointOnArc) : base(startPoint, endPoint, pointOnArc)
        {
            Vector a = new Vector(pointOnArc - startPoint), b = new Vector(endPoint - startPoint);
            Vector n = a.Cross(b);
            double nn = n.Dot(n);
            Normal = n.GetNormal();
            // the circumcentre of the three points
            Vector toCentre = (b.Cross(n) * a.Dot(a) + n.Cross(a) * b.Dot(b)) * (1.0 / (2 * nn));
            CenterPoint = startPoint + toCentre;
            Radius = toCentre.GetLength();
            StartDirection = new Vector(startPoint - CenterPoint).GetNormal();
            StartTangent = Normal.Cross(StartDirection);
            Vector e = new Vector(endPoint - CenterPoint);
            double angle = Math.Atan2(e.Dot(StartTangent), e.Dot(StartDirection));
            Angle = angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public Vector Normal { get; }
        public Point CenterPoint { get; }
        public double Radius { get; }
        public Vector StartDirection { get; }
        public Vector StartTangent { get; }
        public double Angle { get; }
    }

    /// <summary>A radial grid: radii and angles about an origin, and levels.</summary>
    public class RadialGrid : ModelObject
    {
        public Point Origin { get; set; } = new Point();
        public string RadialCoordinates { get; set; } = string.Empty;
        public string AngularCoordinates { get; set; } = string.Empty;
        public string CoordinateZ { get; set; } = "0.00";
        public string RadialLabels { get; set; } = string.Empty;
        public string AngularLabels { get; set; } = string.Empty;
        public string LabelZ { get; set; } = string.Empty;

        /// <summary>The angular lines as vertical planes through the origin, the circles as arcs over the angles, and the levels.</summary>
        public override ModelObjectEnumerator GetChildren()
        {
            var planes = new List<ModelObject>();
            var angles = Grid.Positions(AngularCoordinates);
            var names = Grid.Labels(AngularLabels);
            for (int i = 0; i < angles.Count; i++)
            {
                double a = angles[i] * Math.PI / 180;
                planes.Add(new GridPlane
                {
                    Identifier = new Identifier(Identifier.ID) { GUID = Identifier.GUID },
                    Label = i < names.Length ? names[i] : string.Empty,
                    Plane = new Plane { Origin = new Point(Origin), AxisX = new Vector(Math.Cos(a), Math.Sin(a), 0), AxisY = new Vector(0, 0, 1) }
                });
            }
            var radii = Grid.Positions(RadialCoordinates);
            var radiusNames = Grid.Labels(RadialLabels);
            double first = angles.Count > 0 ? angles[0] * Math.PI / 180 : 0, last = angles.Count > 1 ? angles[angles.Count - 1] * Math.PI / 180 : first + Math.PI;
            Point At(double r, double a) => new Point(Origin.X + r * Math.Cos(a), Origin.Y + r * Math.Sin(a), Origin.Z);
            for (int i = 0; i < radii.Count; i++)
            {
                if (radii[i] <= 0) continue;
                planes.Add(new GridCylindricalSurface
                {
                    Identifier = new Identifier(Identifier.ID) { GUID = Identifier.GUID },
                    Label = i < radiusNames.Length ? radiusNames[i] : string.Empty,
                    CylinderBase = new CylinderArc(At(radii[i], first), At(radii[i], last), At(radii[i], (first + last) / 2))
                });
            }
            var levels = Grid.Positions(CoordinateZ);
            var levelNames = Grid.Labels(LabelZ);
            for (int i = 0; i < levels.Count; i++)
                planes.Add(new GridPlane
                {
                    Identifier = new Identifier(Identifier.ID) { GUID = Identifier.GUID },
                    Label = i < levelNames.Length ? levelNames[i] : string.Empty,
                    Plane = new Plane { Origin = new Point(Origin.X, Origin.Y, Origin.Z + levels[i]), AxisX = new Vector(1, 0, 0), AxisY = new Vector(0, 1, 0) }
                });
            return new ModelObjectEnumerator(planes);
        }
    }
}
