// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. A faceted solid given by its vertices and its faces' outer and inner loops, and the check
// that it is a closed, well-formed solid.
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class FacetedBrep
    {
        public IList<Vector> Vertices { get; }
        public int[][] OuterWires { get; }
        public IDictionary<int, int[][]> InnerWires { get; }

        public FacetedBrep(Vector[] vertices, int[][] outerWires, IDictionary<int, int[][]> innerWires)
        {
            Vertices = vertices;
            OuterWires = outerWires;
            InnerWires = innerWires ?? new Dictionary<int, int[][]>();
        }
    }

    public static class Polymesh
    {
        public enum PolymeshHealthCheckEnum { PolymeshHealthy, TooFewVertices, VertexOutOfRange, RepeatedVertex, ZeroArea, OpenEdge }

        [System.Flags]
        public enum PolymeshCheckerFlags { None = 0, PolymeshCheckFaces = 1, PolymeshCheckClosed = 2, PolymeshCheckAll = 3 }

        /// <summary>
        /// Checks every face (three or more vertices in range, none repeated next to each other, an area), and that
        /// the solid is closed: each edge of the loops is met once in each direction. Faults are listed by face index.
        /// </summary>
        public static bool Validate(FacetedBrep brep, PolymeshCheckerFlags flags, ref List<KeyValuePair<int, PolymeshHealthCheckEnum>> faults)
        {
            faults ??= new List<KeyValuePair<int, PolymeshHealthCheckEnum>>();
            var edges = new Dictionary<(int, int), int>();
            for (int face = 0; face < brep.OuterWires.Length; face++)
            {
                var loops = new[] { brep.OuterWires[face] }.Concat(brep.InnerWires.TryGetValue(face, out int[][] inner) ? inner : new int[0][]);
                foreach (int[] loop in loops)
                {
                    PolymeshHealthCheckEnum? fault =
                        loop == null || loop.Length < 3 ? PolymeshHealthCheckEnum.TooFewVertices
                        : loop.Any(i => i < 0 || i >= brep.Vertices.Count) ? PolymeshHealthCheckEnum.VertexOutOfRange
                        : loop.Where((v, i) => v == loop[(i + 1) % loop.Length]).Any() ? PolymeshHealthCheckEnum.RepeatedVertex
                        : Area(brep, loop) < 1e-9 ? PolymeshHealthCheckEnum.ZeroArea
                        : (PolymeshHealthCheckEnum?)null;
                    if (fault != null)
                    {
                        if ((flags & PolymeshCheckerFlags.PolymeshCheckFaces) != 0) faults.Add(new KeyValuePair<int, PolymeshHealthCheckEnum>(face, fault.Value));
                        continue;
                    }
                    for (int i = 0; i < loop.Length; i++)
                    {
                        var edge = (loop[i], loop[(i + 1) % loop.Length]);
                        edges[edge] = edges.TryGetValue(edge, out int n) ? n + 1 : 1;
                    }
                }
            }
            if ((flags & PolymeshCheckerFlags.PolymeshCheckClosed) != 0)
                foreach (var edge in edges.Where(e => !edges.TryGetValue((e.Key.Item2, e.Key.Item1), out int back) || back != e.Value))
                    faults.Add(new KeyValuePair<int, PolymeshHealthCheckEnum>(FaceOf(brep, edge.Key), PolymeshHealthCheckEnum.OpenEdge));
            return faults.Count == 0;
        }

        private static double Area(FacetedBrep brep, int[] loop)
        {
            var sum = new Vector();
            for (int i = 0; i < loop.Length; i++) sum = sum + brep.Vertices[loop[i]].Cross(brep.Vertices[loop[(i + 1) % loop.Length]]);
            return sum.GetLength() / 2;
        }

        private static int FaceOf(FacetedBrep brep, (int, int) edge)
        {
            for (int face = 0; face < brep.OuterWires.Length; face++)
            {
                int[] loop = brep.OuterWires[face] ?? new int[0];
                for (int i = 0; i < loop.Length; i++)
                    if (loop[i] == edge.Item1 && loop[(i + 1) % loop.Length] == edge.Item2) return face;
            }
            return -1;
        }
    }
}
