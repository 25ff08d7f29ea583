using System.Globalization;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One pose of a secondary member in a joint variant: a number of quarter turns about
    /// the secondary's own axis, and whether the pose is mirrored first.
    /// </summary>
    internal sealed record JointVariant(int Quarter, bool Mirror)
    {
        public static readonly JointVariant AsSaved = new JointVariant(0, false);

        public bool IsAsSaved => Quarter == 0 && !Mirror;

        /// <summary>The cosine and sine of the quarter turn.</summary>
        private (double Cos, double Sin) Turn
        {
            get
            {
                // Quarter may be any integer; the remainder picks the turn, so 4 and 8 act as 0. A
                // negative Quarter gives a negative remainder and falls to the default, the
                // unturned pose.
                switch (Quarter % 4)
                {
                    case 1: return (0, 1);
                    case 2: return (-1, 0);
                    case 3: return (0, -1);
                    default: return (1, 0);
                }
            }
        }

        /// <summary>Maps a vector in the secondary's frame (X along its axis) into this pose.</summary>
        public Vec3 Map(Vec3 v)
        {
            var (up, side) = Map(v.Y, v.Z);
            return new Vec3(v.X, up, side);
        }

        /// <summary>
        /// Maps an up and a side offset into this pose: mirrored first, then turned. The
        /// added zero turns a negative zero into a plain one.
        /// </summary>
        public (double Up, double Side) Map(double up, double side)
        {
            if (Mirror)
            {
                // Mirroring flips the side offset before turning, so mirror-then-turn differs from
                // turn-then-mirror for odd quarters.
                side = -side;
            }
            var (cos, sin) = Turn;
            // Example: Quarter 1 maps up 10, side 0 to up 0, side 10; with Mirror set, up 0, side
            // 10 maps to up 10, side 0.
            return (up * cos - side * sin + 0.0, up * sin + side * cos + 0.0);
        }

        public string Words()
        {
            // Uses the same remainder as the turn, so a pose of 4 quarters reads as saved.
            int quarter = Quarter % 4;
            string? turn = quarter == 0
                ? null
                : string.Format(CultureInfo.InvariantCulture, "turned {0} degrees about the secondary's axis", quarter * 90);
            if (Mirror)
            {
                return turn == null ? "mirrored" : "mirrored, " + turn;
            }
            return turn ?? "as saved";
        }
    }
}
