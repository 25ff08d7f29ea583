using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Grid rotation arithmetic, out of the wire handler. It rotates about the vertical through the
    /// grid origin: a level position Z and a point's Z are the same globally, only the horizontal
    /// plane turns.
    /// </summary>
    public static class GridRotation
    {
        /// <summary>|cos| between a line's normal and a grid axis above which the line counts as that axis.</summary>
        public const double AxisAlignment = 0.9999;

        /// <summary>
        /// The grid's angle in degrees from global X toward global Y, after normalizing: null when
        /// the request names no rotation, and null when it names one of exactly 0 degrees - an
        /// unrotated grid is indistinguishable from one that was never asked to turn, and the wire
        /// should read the same either way.
        /// </summary>
        public static double? Validate(double? rotationDegrees, PlanDirectionDto xDirection)
        {
            if (rotationDegrees.HasValue && xDirection != null)
            {
                throw new ModelEditValidationException("Give either rotationDegrees or xDirection to rotate the grid, not both (xDirection {x, y} is the direction of the grid's X axis).");
            }

            double angle;
            if (rotationDegrees.HasValue)
            {
                var degrees = rotationDegrees.Value;
                ModelEditValidation.RequireFinite(degrees, "rotationDegrees");
                if (Math.Abs(degrees) > 360) throw new ModelEditValidationException($"rotationDegrees must be between -360 and 360 (got {degrees}).");
                angle = degrees;
            }
            else if (xDirection != null)
            {
                ModelEditValidation.RejectUnknownKeys(xDirection.UnknownKeys, "xDirection", "x, y (a horizontal direction; the grid rotates about the vertical)");
                if (!xDirection.X.HasValue || !xDirection.Y.HasValue) throw new ModelEditValidationException("xDirection needs both x and y, e.g. {\"x\": 0.99987, \"y\": 0.01614}.");
                ModelEditValidation.RequireFinite(xDirection.X.Value, "xDirection.x");
                ModelEditValidation.RequireFinite(xDirection.Y.Value, "xDirection.y");
                if (Math.Sqrt(xDirection.X.Value * xDirection.X.Value + xDirection.Y.Value * xDirection.Y.Value) < 1e-9)
                {
                    throw new ModelEditValidationException("xDirection must not be the zero vector.");
                }

                // Atan2 gives the angle in degrees from -180 to 180, so the direction's length
                // does not matter once it is non-zero.
                angle = Math.Atan2(xDirection.Y.Value, xDirection.X.Value) * 180.0 / Math.PI;
            }
            else
            {
                return null;
            }

            // A whole turn such as 360 or -360 reduces to 0 and reads the same as no rotation;
            // anything else keeps its sign and size as given.
            return Math.Abs(angle % 360.0) < 1e-9 ? (double?)null : angle;
        }

        /// <summary>The grid's X axis in global X/Y at an angle. Z is left out: planning is horizontal.</summary>
        public static (double X, double Y) AxisX(double angleDegrees)
        {
            var radians = angleDegrees * Math.PI / 180.0;
            return (Math.Cos(radians), Math.Sin(radians));
        }

        public static (double X, double Y) AxisY(double angleDegrees)
        {
            var (x, y) = AxisX(angleDegrees);
            // The Y axis is X turned a quarter turn counterclockwise, which keeps the frame
            // right-handed: at 90 degrees X is (0, 1) and Y is (-1, 0).
            return (-y, x);
        }

        public static GridFrameDto Frame(PointDto origin, double angleDegrees)
        {
            var (xx, xy) = AxisX(angleDegrees);
            var (yx, yy) = AxisY(angleDegrees);
            return new GridFrameDto(
                Origin: origin,
                AxisX: new VectorDto(R6(xx), R6(xy), 0.0),
                AxisY: new VectorDto(R6(yx), R6(yy), 0.0),
                RotationDegrees: angleDegrees,
                Note: "The grid is rotated about the vertical through its origin. x-line and y-line positions are distances from the origin along the grid's own X and Y axes (as coordinateX and coordinateY run); level positions are global Z. Each vertical line also gives 'through' (the point of the line nearest the origin, global) and 'along' (its direction in plan, global). Grid references such as \"A/1\" resolve against the lines Tekla built, so they work on the rotated grid as on any other.");
        }

        /// <summary>
        /// The same lines the planner reported unrotated, in the turned frame. A level is still the
        /// plane z = origin.z + coordinate: turning a horizontal grid about a vertical axis moves
        /// its verticals, not where its planes are.
        /// </summary>
        public static List<GridLineDto> PlannedLines(
            PointDto origin, double angleDegrees,
            List<double> xs, List<string> xLabels,
            List<double> ys, List<string> yLabels,
            List<double> zs, List<string> zLabels)
        {
            var (xx, xy) = AxisX(angleDegrees);
            var (yx, yy) = AxisY(angleDegrees);

            var lines = new List<GridLineDto>(xs.Count + ys.Count + zs.Count);
            lines.AddRange(xs.Select((x, i) => new GridLineDto(
                Label: xLabels[i], Direction: "x-line", Position: R3(x),
                Through: Point(origin.X + x * xx, origin.Y + x * xy, origin.Z),
                Along: new VectorDto(R6(yx), R6(yy), 0.0))));
            lines.AddRange(ys.Select((y, i) => new GridLineDto(
                Label: yLabels[i], Direction: "y-line", Position: R3(y),
                Through: Point(origin.X + y * yx, origin.Y + y * yy, origin.Z),
                Along: new VectorDto(R6(xx), R6(xy), 0.0))));
            lines.AddRange(zs.Select((z, i) => new GridLineDto(
                Label: zLabels[i], Direction: "level", Position: R3(origin.Z + z))));
            return lines;
        }

        /// <summary>
        /// One model line, given as a plane (normal and distance), named as the rotated grid's lines
        /// are. A line the grid lays down is one of three things: a level plane, an x-line, or a
        /// y-line. Everything else is <c>other</c> - a line that is not along either grid axis.
        ///
        /// A line's direction on the wire is two parts: <c>through</c>, its point nearest the
        /// origin, and <c>along</c>, its running direction in plan.
        /// </summary>
        public static GridLineDto Classify(
            string label, double nx, double ny, double nz, double d,
            PointDto origin, double angleDegrees)
        {
            var magnitude = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (magnitude < 1e-12) return new GridLineDto(Label: label, Direction: "other", Position: null);
            // Scaling d with the normal keeps the plane unchanged while making q and the level
            // height true distances in millimetres.
            nx /= magnitude; ny /= magnitude; nz /= magnitude; d /= magnitude;

            if (Math.Abs(nz) > AxisAlignment)
            {
                // With a near-vertical normal the plane is a level, and d / nz is its global Z.
                return new GridLineDto(Label: label, Direction: "level", Position: R3(d / nz));
            }

            // nearest point of the line to the origin, and its running direction in plan
            var q = d - (nx * origin.X + ny * origin.Y + nz * origin.Z);
            var through = Point(origin.X + q * nx, origin.Y + q * ny, origin.Z + q * nz);
            var horizontalNormal = Math.Sqrt(nx * nx + ny * ny);
            // A line with no horizontal normal has no running direction in plan, so along is left
            // null.
            var along = horizontalNormal < 1e-12 ? null
                : new VectorDto(R6(-ny / horizontalNormal), R6(nx / horizontalNormal), 0.0);

            var (xx, xy) = AxisX(angleDegrees);
            var (yx, yy) = AxisY(angleDegrees);
            double dotX = nx * xx + ny * xy;
            double dotY = nx * yx + ny * yy;
            // The normal of an x-line lies along the grid's X axis; dividing by the dot keeps the
            // position signed when the stored normal points the opposite way, e.g. q = -6000 with
            // dotX = -1 gives +6000.
            if (Math.Abs(dotX) > AxisAlignment)
                return new GridLineDto(Label: label, Direction: "x-line",
                    Position: R3(q / dotX), Through: through, Along: along);
            if (Math.Abs(dotY) > AxisAlignment)
                return new GridLineDto(Label: label, Direction: "y-line",
                    Position: R3(q / dotY), Through: through, Along: along);
            // A line turned away from both axes by more than the alignment tolerance is reported
            // without a position.
            return new GridLineDto(Label: label, Direction: "other", Position: null, Through: through, Along: along);
        }

        private static PointDto Point(double x, double y, double z)
            => new PointDto(R3(x), R3(y), R3(z));

        private static double R3(double v)
        {
            var r = Math.Round(v, 3);
            // Rounding can leave -0.0, which would be written as "-0" on the wire; adding it back
            // as 0.0 keeps the output the same for both zeros.
            return r == 0.0 ? 0.0 : r;
        }

        private static double R6(double v)
        {
            var r = Math.Round(v, 6);
            return r == 0.0 ? 0.0 : r;
        }
    }
}
