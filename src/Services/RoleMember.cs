using System;

namespace TeklaMcpServer.Services
{
    /// <summary>A structural member as the joint role readers see it: its centre line, section axes, section size and the direction role of its line.</summary>
    internal sealed record RoleMember(int Id, Vec3 Start, Vec3 Along, Vec3 Up, Vec3 Side, double Length, double Height, double Width,
        double? TopZ, string ProfileType, string Direction, string Profile)
    {
        /// <summary>The far end of the centre line.</summary>
        public Vec3 End => Start + Along * Length;

        /// <summary>
        /// The lowest point of the member's box; FromLine sets it, and PartOf uses it only where no
        /// box is passed.
        /// </summary>
        public double? BottomZ { get; init; }

        public double? CurveRadius { get; init; }

        public double? Camber { get; init; }

        public bool Warped { get; init; }

        /// <summary>A member from its end points, centred on its bounding box; null for a line shorter than a millimetre.</summary>
        public static RoleMember? FromLine(int id, Vec3 start, Vec3 end, Box box, double? height, double? width, string profileType, string profile)
        {
            var span = end - start;
            double length = span.Length;
            // Below a millimetre the direction cannot be found; dividing by the length would blow
            // up.
            if (length < 1)
                return null;
            var along = span * (1 / length);
            var worldUp = new Vec3(0, 0, 1);
            // Up is world Z with the part along the line removed, so it stays square to the line.
            var up = worldUp - along * along.Dot(worldUp);
            // A vertical line leaves nothing of world Z, so model X is taken as up instead.
            up = up.Length < 1e-6 ? new Vec3(1, 0, 0) : up.Normalized();
            var side = along.Cross(up).Normalized();
            // The centre line is placed through the middle of the box, not through the given end
            // points; only its direction and length come from them.
            var centre = new Vec3((box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2, (box.MinZ + box.MaxZ) / 2);
            return new RoleMember(id, centre - along * (length / 2), along, up, side, length,
                height ?? 0, width ?? 0, box.MaxZ, profileType,
                TeklaMcpServer.Structure.StructureWording.RoleOfDirection(along.X, along.Y, along.Z), profile)
            {
                BottomZ = box.MinZ
            };
        }

        /// <summary>The angle of the line above the horizontal, in degrees.</summary>
        public double Slope => Math.Asin(Math.Min(1, Math.Abs(Along.Z))) * 180 / Math.PI;

        /// <summary>The point of the centre line nearest to p.</summary>
        public Vec3 Nearest(Vec3 p)
            => Start + Along * Math.Max(0, Math.Min(Length, (p - Start).Dot(Along)));
    }
}
