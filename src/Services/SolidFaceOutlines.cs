using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Solid;
using Solid = Tekla.Structures.Model.Solid;

namespace TeklaMcpServer.Services
{
    /// <summary>A solid's faces as outlines: each face's largest loop as its outer loop, the others as its holes.</summary>
    internal static class SolidFaceOutlines
    {
        /// <summary>At most this many faces are read; a solid with more reads as incomplete.</summary>
        private const int MaxFaces = 5000;

        /// <summary>The faces' loops; null without a solid. Not complete when the read stopped part way.</summary>
        public static FaceLoops? ReadLoops(Solid? solid)
        {
            if (solid == null) return null;
            var faces = new List<FaceLoops.Face>();
            try
            {
                FaceEnumerator faceEnumerator = solid.GetFaceEnumerator();
                while (faceEnumerator.MoveNext())
                {
                    if (faces.Count >= MaxFaces) return new FaceLoops(faces, false);
                    if (faceEnumerator.Current is not Face face) continue;
                    var loops = new List<Vec3[]>();
                    LoopEnumerator loopEnumerator = face.GetLoopEnumerator();
                    while (loopEnumerator.MoveNext())
                    {
                        if (loopEnumerator.Current is not Loop loop) continue;
                        var points = new List<Vec3>();
                        VertexEnumerator vertices = loop.GetVertexEnumerator();
                        while (vertices.MoveNext())
                            if (vertices.Current is Point p) points.Add(SolidProbe.ToVec3(p));
                        points = SectionGeometry.Clean(points);
                        if (points.Count >= 3) loops.Add(points.ToArray());
                    }
                    if (loops.Count == 0) continue;
                    Vec3[] outer = loops.OrderByDescending(l => SectionGeometry.Newell(l).Length).First();
                    faces.Add(new FaceLoops.Face(outer, loops.Where(l => !ReferenceEquals(l, outer)).ToList()));
                }
            }
            catch (Exception)
            {
                return new FaceLoops(faces, false);
            }
            return new FaceLoops(faces, true);
        }

        /// <summary>The faces' outer loops as a face set for distances; null when nothing usable was read.</summary>
        public static FaceSet? ReadSet(Solid? solid) => SetOf(ReadLoops(solid));

        /// <summary>The loops' outer outlines as a face set; null without loops or when none is usable.</summary>
        public static FaceSet? SetOf(FaceLoops? loops)
            => loops is null ? null : FaceSet.From(loops.Faces.Select(f => f.Outer).ToList());

        /// <summary>
        /// The flush contact of the first solid with the second, from both solids' face outlines: of the face pairs
        /// no more than <paramref name="maxGap"/> apart, the one with the smallest gap, then the largest shared area;
        /// null when the solids cannot be read or no faces touch.
        /// </summary>
        public static FaceContact.Result? Contact(Solid? first, Solid? second, double maxGap)
        {
            if (ReadSet(first) is not { } a || ReadSet(second) is not { } b) return null;
            var touches = SolidDistance.Touching(a, b, maxGap);
            if (touches.Count == 0) return null;
            FaceTouch best = touches.OrderBy(t => t.Gap).ThenByDescending(t => t.Area).First();
            return new FaceContact.Result(best.Side, best.Gap, best.Area);
        }
    }
}
