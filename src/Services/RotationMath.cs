using System;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Pure geometry for the copy tools' optional rotation: validation of the request block plus
    /// the math the copier applies to each copy, kept free of Tekla API objects.
    ///
    /// SIGN CONVENTIONS:
    ///   <list type="bullet">
    ///     <item>Axis is normalized for the transform; it defaults to +Z when omitted.</item>
    ///     <item>Angle follows the right-hand rule about that unit axis: positive angles rotate
    ///     counter-clockwise when looking down the +axis direction.</item>
    ///     <item>The rotation is applied first, then the translation.</item>
    ///   </list>
    /// </summary>
    internal static class RotationMath
    {
        /// <summary>Structural validation of a RAW (unresolved) rotation block: about grammar,
        /// finite non-zero angle, non-degenerate axis.</summary>
        public static ValidatedRotation Validate(RotationInputDto rotation, string name = "rotation")
        {
            if (rotation == null)
            {
                throw new ModelEditValidationException(name + " is required.");
            }

            ModelEditValidation.RejectUnknownKeys(
                rotation.UnknownKeys, name, "about, axis, angleDegrees");

            if (rotation.About == null)
            {
                throw new ModelEditValidationException(name +
                    ".about is required: the point the rotation axis passes through " +
                    "({x, y, z}, {grid: \"A/1\", z} or {frame: {...}}).");
            }

            // The about location is checked only for syntax here; it is resolved later into a
            // point.
            GridSyntax.ValidateLocation(rotation.About, name + ".about");

            if (!rotation.AngleDegrees.HasValue)
            {
                throw new ModelEditValidationException(name +
                    ".angleDegrees is required (degrees; positive is counter-clockwise looking " +
                    "down the axis).");
            }

            double angle = rotation.AngleDegrees.Value;
            // Infinite and NaN angles are rejected before the zero test, since NaN fails every
            // comparison and would get through.
            ModelEditValidation.RequireFinite(angle, name + ".angleDegrees");
            // Very small nonzero angles are treated as zero, because a rotation that near zero
            // would leave copies almost unchanged; the message points to translation-only copying.
            if (Math.Abs(angle) < 1e-06)
            {
                throw new ModelEditValidationException(name +
                    ".angleDegrees must not be zero (got " + angle.ToString() +
                    "); omit rotation to only translate.");
            }

            // The axis defaults to +Z when omitted.
            Vec3 unit = new Vec3(0.0, 0.0, 1.0);
            if (rotation.Axis != null)
            {
                ModelEditValidation.RejectUnknownKeys(rotation.Axis.UnknownKeys, name + ".axis", "x, y, z");
                ModelEditValidation.RequireFinite(rotation.Axis.X, name + ".axis.x");
                ModelEditValidation.RequireFinite(rotation.Axis.Y, name + ".axis.y");
                ModelEditValidation.RequireFinite(rotation.Axis.Z, name + ".axis.z");
                Vec3 raw = new Vec3(rotation.Axis.X, rotation.Axis.Y, rotation.Axis.Z);
                // The axis length is checked before normalizing, since normalizing a zero or
                // near-zero vector would divide by about zero.
                if (raw.Length < 1e-09)
                {
                    throw new ModelEditValidationException(name +
                        ".axis must not be the zero vector.");
                }
                unit = raw.Normalized();
            }

            return new ValidatedRotation(rotation.About, unit, angle);
        }

        /// <summary>
        /// Refuses a copy request that would place a copy EXACTLY on top of the source: a cumulative
        /// angle that is a whole number of turns with no translation is rejected.
        /// </summary>
        public static void RejectCopyOntoSource(double angleDegrees, int copies, bool hasTranslation)
        {
            // Any translation skips the check entirely, so the caller decides what counts as a
            // translation.
            if (hasTranslation)
            {
                return;   // A translation could still separate the copies.
            }
            // Copy n is rotated by n times the angle, so every copy up to the count is checked.
            // Example: 120 degrees with 3 copies gives 360 degrees on copy 3, which is rejected; 2
            // copies pass. Zero or negative copies skip the loop.
            for (int n = 1; n <= copies; n++)
            {
                double turns = angleDegrees * n / 360.0;
                // A tolerance is used because angleDegrees * n / 360 rarely lands exactly on an
                // integer in floating point. Negative whole turns such as -360 are caught too,
                // since Math.Round handles negatives.
                if (Math.Abs(turns - Math.Round(turns)) < 1e-09)
                {
                    throw new ModelEditValidationException(
                        "Copy " + n.ToString() +
                        " would be rotated " + (angleDegrees * n).ToString() +
                        " degrees (a whole number of turns) with no translation, so it would lie " +
                        "exactly on top of the source. Reduce copies or change the angle (the " +
                        "rotation accumulates per copy).");
                }
            }
        }

        /// <summary>Rotate DIRECTION vector <paramref name="v"/> about the unit axis <paramref name="axis"/>
        /// by <paramref name="radians"/> (right-hand rule). Rodrigues' formula; pure vector math (no
        /// translation).</summary>
        public static Vec3 RotateVector(Vec3 v, Vec3 axis, double radians)
        {
            double c = Math.Cos(radians);
            double s = Math.Sin(radians);
            // Rodrigues' formula only gives a pure rotation when axis has unit length; with a
            // longer axis the cross and dot terms scale the result. Validate supplies a normalized
            // axis for this reason.
            return v * c + axis.Cross(v) * s + axis * (axis.Dot(v) * (1.0 - c));
        }

        /// <summary>Rotate POINT <paramref name="p"/> about the line through <paramref name="about"/>
        /// parallel to the unit axis <paramref name="axis"/> by <paramref name="radians"/>.</summary>
        public static Vec3 RotatePoint(Vec3 p, Vec3 about, Vec3 axis, double radians)
        {
            // Shifting to the pivot, rotating, and shifting back turns a rotation about the origin
            // into one about the line through about.
            return about + RotateVector(p - about, axis, radians);
        }

        /// <summary>
        /// Applies the resolved rotation to one point of a copy: a rotation by the given
        /// angle, then the translation. A point on the rotation axis only gets translated.
        /// </summary>
        public static Vec3 Apply(Vec3 p, ResolvedRotation rotation, double angleDegrees, Vec3 translation)
        {
            double radians = angleDegrees * Math.PI / 180.0;
            // The rotation is applied before the translation, so the translation is in world
            // directions and is not itself rotated.
            return RotatePoint(p, rotation.About, rotation.Axis, radians) + translation;
        }

        /// <summary>
        /// The rotated frame the world axes transform to: origin RotatePoint(WorldO, about, axis, radians) +
        /// translation, X = Normalize(RotateVector(WorldX, axis, radians)), Y likewise.
        /// </summary>
        public static RotationFrame TargetFrame(ResolvedRotation rotation, double angleDegrees, Vec3 translation)
        {
            double radians = angleDegrees * Math.PI / 180.0;
            // The world origin is rotated as a point, so a pivot away from the origin moves the
            // frame origin.
            Vec3 origin = RotatePoint(new Vec3(0.0, 0.0, 0.0), rotation.About, rotation.Axis, radians) + translation;
            // RotateVector keeps length up to rounding; normalizing stops drift so the frame axes
            // stay unit vectors.
            Vec3 xAxis = RotateVector(new Vec3(1.0, 0.0, 0.0), rotation.Axis, radians).Normalized();
            Vec3 yAxis = RotateVector(new Vec3(0.0, 1.0, 0.0), rotation.Axis, radians).Normalized();
            return new RotationFrame(origin, xAxis, yAxis);
        }
    }
}
