using System;
using System.Reflection;
using Tekla.Structures.Model;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Reads the Tekla member-SHAPE attributes that the generic PROPERTIES surface omits:
    /// curved-member curve radius, and camber / warped-plate deviation.
    ///
    /// The values are read straight off the API ModelObject: <c>Beam.Radius</c> (curve
    /// radius) and <c>Part.DeformingData.Cambering</c> (camber), with the warped-plate flag
    /// derived from <c>DeformingData.Angle</c> / <c>.Angle2</c> differing (an unwarped plate
    /// has equal angles).
    /// </summary>
    internal static class MemberShapeReader
    {
        internal static (double? curveRadius, double? camber, bool warped) Of(Part part)
        {
            // A null part gives no radius, no camber and not warped, the same defaults a failed
            // read leaves.
            if (part == null) return (null, null, false);

            double? curveRadius = null;
            try
            {
                // Beam.Radius: the curved-member radius, reached by reflection.
                if (part is Beam)
                {
                    // RadiusField is null when the field lookup failed, and the null-conditional
                    // then yields null, which fails the double pattern below.
                    var value = RadiusField?.GetValue(part);
                    if (value is double d && !double.IsNaN(d) && !double.IsInfinity(d))
                        curveRadius = d;
                }
            }
            catch (Exception) { /* best-effort: a failed read leaves the value unset */ }

            double? camber = null;
            bool warped = false;
            try
            {
                // Camber and the warp flag share one try: if reading DeformingData throws, both
                // keep their defaults (null camber, not warped), even when the radius read
                // succeeded.
                var deforming = part.DeformingData;
                if (deforming != null)
                {
                    // NaN and infinity become null, so a stored camber is always a finite number.
                    camber = double.IsNaN(deforming.Cambering) || double.IsInfinity(deforming.Cambering)
                        ? (double?)null : deforming.Cambering;
                    // An unwarped plate reports the same angle for both faces; a warped
                    // plate reports two different angles.
                    warped = Math.Abs(deforming.Angle2 - deforming.Angle) > WarpTolerance;
                }
            }
            catch (Exception) { /* best-effort, see above */ }

            return (curveRadius, camber, warped);
        }

        /// <summary>Copies the three shape knobs onto a <see cref="LearnPart"/>.</summary>
        internal static void Fill(LearnPart p, Part part)
        {
            // All three properties are overwritten, so earlier values on the record are replaced
            // by null or false when a read fails.
            var (curveRadius, camber, warped) = Of(part);
            p.CurveRadius = curveRadius;
            p.Camber = camber;
            p.Warped = warped;
        }

        /// <summary>Two DeformingData angles differing by no more than this are treated
        /// as equal; anything above marks the plate as warped.</summary>
        private const double WarpTolerance = 0.01;

        /// <summary>
        /// The <c>Radius</c> field of <see cref="Beam"/>, reached by reflection: resolved
        /// once, null if it is missing or not a double.
        /// </summary>
        private static readonly FieldInfo RadiusField = FindRadiusField();

        private static FieldInfo FindRadiusField()
        {
            try
            {
                var field = typeof(Beam).GetField(
                    "Radius",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // A field that exists but is not a double resolves to null, so the caller's cast
                // to double never sees another type and the radius stays unset.
                return field != null && field.FieldType == typeof(double) ? field : null;
            }
            catch (Exception) { return null; }
        }
    }
}
