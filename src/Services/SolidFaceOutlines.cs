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
        public static FaceSet? ReadSet(Solid? solid)
            => ReadLoops(solid) is { } loops ? FaceSet.From(loops.Faces.Select(f => f.Outer).ToList()) : null;
    }
}
