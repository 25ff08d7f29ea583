using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A part's solid boxed in an orthonormal frame (Origin, AxisX, AxisY, AxisZ, global mm): LocalMin and
    /// LocalMax are the solid's extremes in that frame.
    /// </summary>
    public sealed record OrientedBoxResult(Vec3 Origin, Vec3 AxisX, Vec3 AxisY, Vec3 AxisZ, Vec3 LocalMin, Vec3 LocalMax)
    {
        /// <summary>The box's extent along each of its axes.</summary>
        public Vec3 Lengths => LocalMax - LocalMin;

        public double Volume => Lengths.X * Lengths.Y * Lengths.Z;

        /// <summary>The box's centre, global.</summary>
        public Vec3 Centre => ToGlobal((LocalMin + LocalMax) / 2);

        /// <summary>The eight corners, global.</summary>
        public List<Vec3> Corners()
        {
            var corners = new List<Vec3>(8);
            foreach (double x in new[] { LocalMin.X, LocalMax.X })
                foreach (double y in new[] { LocalMin.Y, LocalMax.Y })
                    foreach (double z in new[] { LocalMin.Z, LocalMax.Z })
                        corners.Add(ToGlobal(new Vec3(x, y, z)));
            return corners;
        }

        /// <summary>A point given in the box's frame, global.</summary>
        public Vec3 ToGlobal(Vec3 local) => Origin + AxisX * local.X + AxisY * local.Y + AxisZ * local.Z;
    }
}
