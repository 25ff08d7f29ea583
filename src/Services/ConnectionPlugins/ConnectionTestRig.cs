using System;
using System.Globalization;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// Works out which way a test beam lies and what its up vector should be, from the
    /// member's direction alone.
    /// </summary>
    public static class ConnectionTestRig
    {
        /// <summary>The rotation word for a lie: FRONT for a vertical run, TOP otherwise.</summary>
        public static string Rotation(double dx, double dy, double dz)
        {
            var l = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            var horizontal = Math.Sqrt(dx * dx + dy * dy);
            // Vertical means the horizontal part is at most a thousandth of the length; a
            // zero-length direction gives TOP.
            return l > 0 && horizontal <= 0.001 * l
                ? "FRONT" : "TOP";
        }

        /// <summary>
        /// Global up projected square to the member's direction and normalised, or <c>null</c>
        /// for a vertical run.
        /// </summary>
        public static (double X, double Y, double Z)? IntendedUp(double dx, double dy, double dz)
        {
            // Vertical runs return before the division, so lsq is non-zero below.
            if (Rotation(dx, dy, dz) == "FRONT") return null;

            var lsq = dx * dx + dy * dy + dz * dz;
            // Removes from global Z its component along the direction: for (1, 0, 1), k is 0.5 and
            // up becomes (-0.5, 0, 0.5), normalised to about (-0.707, 0, 0.707).
            var k = dz / lsq;
            var x = -dx * k;
            var y = -dy * k;
            var z = 1.0 - dz * k;
            var l = Math.Sqrt(x * x + y * y + z * z);
            return (x / l, y / l, z / l);
        }

        /// <summary>What one line of the report says.</summary>
        /// <param name="roll">
        /// Degrees of roll stated for the member; the upright check is made only when it is zero.
        /// </param>
        public static string Note(
            string name,
            string profile,
            double dx,
            double dy,
            double dz,
            double upX,
            double upY,
            double upZ,
            double roll)
        {
            var l = Math.Sqrt(upX * upX + upY * upY + upZ * upZ);
            // A zero up vector is left as is and printed as zeros.
            if (l > 0) { upX /= l; upY /= l; upZ /= l; }

            var text = name + " " + profile + ": rotation " + Rotation(dx, dy, dz) + ", up (" +
                F(upX) + ", " + F(upY) + ", " + F(upZ) + ")";

            var up = IntendedUp(dx, dy, dz);
            if (up != null && Math.Abs(roll) < 1e-9)
            {
                var d = up.Value;
                // The absolute value treats an up flipped by 180 degrees as upright; the dot
                // product is clamped so rounding cannot take Acos outside its range.
                var angle = Math.Acos(Math.Abs((l > 0 ? Math.Max(-1, Math.Min(1, upX * d.X + upY * d.Y + upZ * d.Z)) : 1)))
                    * 180.0 / Math.PI;
                // Tilts of one degree or less are not reported.
                if (angle > 1.0)
                    text += "; NOT upright: " + F(angle) + " degrees from the intended (" +
                        F(d.X) + ", " + F(d.Y) + ", " + F(d.Z) + ")";
            }
            return text + ".";
        }

        private static string F(double value) =>
            (Math.Round(value, 3) + 0.0).ToString("0.###", CultureInfo.InvariantCulture);
    }
}
