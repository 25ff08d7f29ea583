// Stand-in for the CAD host's Open API (Tekla.Structures.Solid): written from the callers in src, not
// the host's own code. The faces of a solid, their loops and the loops' vertices, walked by enumerators.
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Solid
{
    /// <summary>One planar face of a solid: its outward normal and its loops (the first is the outer one).</summary>
    public class Face
    {
        private readonly List<Loop> loops;

        public Face(Vector normal, IEnumerable<Loop> loops, Identifier originPartId = null)
        {
            Normal = normal;
            this.loops = loops.ToList();
            OriginPartId = originPartId;
        }

        public Vector Normal { get; }

        /// <summary>The part whose geometry gave this face.</summary>
        public Identifier OriginPartId { get; }

        public LoopEnumerator GetLoopEnumerator() => new LoopEnumerator(loops);
    }

    /// <summary>A closed ring of vertices on a face.</summary>
    public class Loop
    {
        private readonly List<Point> vertices;

        public Loop(IEnumerable<Point> vertices) { this.vertices = vertices.ToList(); }

        public VertexEnumerator GetVertexEnumerator() => new VertexEnumerator(vertices);
    }

    /// <summary>Walks a list: MoveNext first, then Current.</summary>
    public abstract class ListEnumerator<T> where T : class
    {
        private readonly IList<T> items;
        private int index = -1;

        protected ListEnumerator(IEnumerable<T> items) { this.items = items.ToList(); }

        public T Current => index >= 0 && index < items.Count ? items[index] : null;

        public bool MoveNext() => ++index < items.Count;
    }

    public class FaceEnumerator : ListEnumerator<Face>
    {
        public FaceEnumerator(IEnumerable<Face> faces) : base(faces) { }
    }

    public class LoopEnumerator : ListEnumerator<Loop>
    {
        public LoopEnumerator(IEnumerable<Loop> loops) : base(loops) { }
    }

    public class VertexEnumerator : ListEnumerator<Point>
    {
        public VertexEnumerator(IEnumerable<Point> vertices) : base(vertices) { }
    }
}
