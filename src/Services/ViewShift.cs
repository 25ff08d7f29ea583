using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// ImageX, ImageY and ImageZ are where the original unit axes land; Unturn takes dot products,
    /// so it undoes Turn only while these stay orthonormal.
    /// </summary>
    internal sealed record ViewShift(Vec3 ImageX, Vec3 ImageY, Vec3 ImageZ, Vec3 Move,
        bool Rigid, double Mismatch)
    {
        /// <summary>Turn an original-frame vector into the new frame's axes.</summary>
        public Vec3 Turn(Vec3 v)
        => ImageX * v.X + ImageY * v.Y + ImageZ * v.Z;

        /// <summary>Turn a new-frame vector back into original axes.</summary>
        public Vec3 Unturn(Vec3 v) => new Vec3(
            ImageX.Dot(v), ImageY.Dot(v), ImageZ.Dot(v));

        /// <summary>Carry an original-frame point through the complete move.</summary>
        public Vec3 Apply(Vec3 p) => Turn(p) + Move;

        /// <summary>Take a new-frame point back to its original place.</summary>
        public Vec3 Undo(Vec3 p) => Unturn(p - Move);

        /// <summary>True when the frames share their axes, so there is no turn.</summary>
        public bool Unturned => ImageX.X > 0.9999 && ImageY.Y > 0.9999 && ImageZ.Z > 0.9999;

        /// <summary>True when there is no turn and the move is within the tolerance.</summary>
        public bool IsNone(double tolerance = 1.0)
        => Unturned && Move.Length <= tolerance;

    }
}
