/*
 * Carries one face of a solid as plain data: its outer boundary points, a normal that starts as
 * +Z, and an area.
 */
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Solid;

namespace TeklaMcpServer.Learn
{
    public sealed class SolidFace
    {
        public List<double[]> Outer { get; set; } = new List<double[]>();
        public double[] Normal { get; set; } = new[] { 0.0, 0.0, 1.0 };
        public double Area { get; set; }
    }
}
