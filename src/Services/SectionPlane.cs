using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A cut plane: an origin, two in-plane axes and a normal, with the mapping between 3D
    /// points and the plane's own 2D coordinates.
    /// </summary>
    internal readonly record struct SectionPlane(Vec3 Origin, Vec3 U, Vec3 V, Vec3 Normal)
    {
        /// <summary>3D point → (u, v) in the plane's 2D coordinates.</summary>
        public (double u, double v) To2D(Vec3 p)
        {
            // The dot products give true in-plane coordinates only when U and V are unit length
            // and at right angles.
            var d = p - Origin;
            return (d.Dot(U), d.Dot(V));
        }

        /// <summary>(u, v) in the plane's 2D coordinates → 3D point.</summary>
        public Vec3 To3D(double u, double v) => Origin + U * u + V * v;

        /// <summary>A three-point representation of the plane: the origin plus a point 1000
        /// along U and one 1000 along V.</summary>
        public (Vec3 p1, Vec3 p2, Vec3 p3) ThreePoints()
        {
            // 1000 only spaces the points; any three points that are not collinear define the same
            // plane.
            return (Origin, Origin + U * 1000, Origin + V * 1000);
        }
    }

    /// <summary>
    /// One loop of a section. Holds the loop's points twice over: 3D and the cut plane's 2D
    /// coordinates, with its area, perimeter and extents in the plane.
    /// </summary>
    internal sealed class SectionLoop
    {
        public SectionLoop(List<Vec3> points3, List<(double u, double v)> points2)
        {
            Points3 = points3;
            Points2 = points2;
            // The sign of the shoelace area depends on which way the loop runs, so the absolute
            // value is stored; a square of side 10 gives 100 either way.
            Area = Math.Abs(SectionGeometry.SignedArea(points2));
            Perimeter = SectionGeometry.Perimeter(points2);
            Role = "outer";
        }

        public List<Vec3> Points3 { get; }
        public List<(double u, double v)> Points2 { get; }

        /// <summary>|signed area| in the cut plane's 2D coordinates.</summary>
        public double Area { get; }

        /// <summary>Perimeter in the cut plane's 2D coordinates.</summary>
        public double Perimeter { get; }
        /// <summary>
        /// Min and Max throw on an empty Points2, so the extents require a loop with at least one
        /// point.
        /// </summary>
        public double UMin => Points2.Min(p => p.u);
        public double UMax => Points2.Max(p => p.u);
        public double VMin => Points2.Min(p => p.v);
        public double VMax => Points2.Max(p => p.v);

        /// <summary>The loop's role in the section; "outer" until set.</summary>
        public string Role { get; set; }

        /// <summary>The region the loop belongs to.</summary>
        public int Region { get; set; }
    }
}
