using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Config;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Reads the recipe target of the joint two named members form: which of them is the
    /// primary, which is the secondary, at which end the secondary meets it, and the
    /// secondary's frame, from the members themselves.
    /// </summary>
    internal static class JointRebuildTargetReader
    {
        /// <summary>How far (mm) the nearer end of the secondary may lie from the primary's line before a note asks whether the two members form the joint.</summary>
        const double MeetDistance = 500;

        /// <summary>How close (mm) the two reference lines must come, away from the secondary's ends, for the pair to count as crossing.</summary>
        const double CrossDistance = 300;

        /// <summary>The primary is the member whose line the other's end is nearer to, except where the two cross each other away from their ends: there the lower one is the carrier.</summary>
        public static RebuildTarget Read(Model model, string primary, string secondary, ILogger logger) =>
            GlobalPlane.Run(model, () =>
            {
                // Both members must resolve to beams; either failure throws before anything is
                // read.
                Beam a = Member(model, primary, "primary");
                Beam b = Member(model, secondary, "secondary");
                if (a.Identifier.ID == b.Identifier.ID)
                {
                    throw new ModelEditValidationException("primary and secondary are the same part.");
                }

                ((ModelObject)a).Select();
                ((ModelObject)b).Select();
                Vec3 a0 = V(a.StartPoint), a1 = V(a.EndPoint), b0 = V(b.StartPoint), b1 = V(b.EndPoint);
                double aMeets = Math.Min(Distance(a0, b0, b1), Distance(a1, b0, b1));
                double bMeets = Math.Min(Distance(b0, a0, a1), Distance(b1, a0, a1));
                // The member whose end lies nearer the other's line is taken as the secondary; on
                // equal distances the order given is kept.
                bool swapped = aMeets < bMeets;
                // A crossing needs each line to lap the other away from its ends, so a T-joint
                // where one end touches is never treated as a crossing.
                bool cross = Crossing(b0, b1, a0, a1).Lapped && Crossing(a0, a1, b0, b1).Lapped;
                if (cross)
                {
                    var (a2, b2) = Nearest(a0, a1, b0, b1);
                    // In a crossing the lower member carries; the 1 mm margin keeps the given
                    // order when the two are about level.
                    swapped = a2.Z > b2.Z + 1;
                }
                Beam primaryBeam = swapped ? b : a, secondaryBeam = swapped ? a : b;

                var target = new RebuildTarget
                {
                    Primary = swapped ? secondary : primary,
                    Secondary = swapped ? primary : secondary,
                    PrimaryProfile = primaryBeam.Profile?.ProfileString ?? string.Empty,
                    SecondaryProfile = secondaryBeam.Profile?.ProfileString ?? string.Empty,
                    Swapped = swapped,
                };

                Vec3 s0 = V(secondaryBeam.StartPoint), s1 = V(secondaryBeam.EndPoint), pa = V(primaryBeam.StartPoint), pb = V(primaryBeam.EndPoint);
                TargetJointKind.Classify(target, FacePart(primaryBeam, pa, pb), FacePart(secondaryBeam, s0, s1));
                double atStart = Distance(s0, pa, pb), atEnd = Distance(s1, pa, pb);
                // On a tie the start end is taken.
                string end = atStart <= atEnd ? "start" : "end";
                target.SecondaryEnd = end;
                if (swapped && cross)
                {
                    target.Notes.Add("The " + target.PrimaryProfile + " (" + target.Primary + ") is the primary: it is the carrier, below the " + target.SecondaryProfile + " where they cross (primary and secondary were given the other way round).");
                }
                else if (swapped)
                {
                    // Here end is always "start" or "end", so the conditional only repeats it.
                    target.Notes.Add("The " + target.SecondaryProfile + " (" + target.Secondary + ") is the secondary: its " + (end == "start" ? "start" : "end") + " is at the " + target.PrimaryProfile + " (primary and secondary were given the other way round).");
                }
                // This is tested on the final secondary/primary pair, so it can note a lap even
                // when the pair was not swapped.
                var (distance, lapped) = Crossing(s0, s1, pa, pb);
                if (lapped)
                {
                    target.Notes.Add(string.Format(CultureInfo.InvariantCulture, "The {0} and the {1} cross ({2:0} mm between their reference lines): this is a member lying on or across another, whose recipe is a \"resting on\" or \"crossing\" joint; the {1} is the carrier (the lower one), and the rebuild places the recipe's parts in its frame at the crossing.", target.SecondaryProfile, target.PrimaryProfile, distance));
                }
                else if (Math.Min(atStart, atEnd) > MeetDistance)
                {
                    target.Notes.Add(string.Format(CultureInfo.InvariantCulture, "Neither end of the {0} is within {1} mm of the {2}'s line (nearest {3:0} mm): check that these two members form the joint.", target.SecondaryProfile, MeetDistance, target.PrimaryProfile, Math.Min(atStart, atEnd)));
                }

                // The frame: out along the secondary's line, away from the end that meets
                // the primary; up from the secondary's own Y axis, made perpendicular to
                // the line and turned upward where it is mostly vertical; across the
                // product of the two.
                Vec3 axis = (s1 - s0).Normalized();
                Vec3 from = end == "start" ? axis : -axis;
                CoordinateSystem? frame = ((ModelObject)secondaryBeam).GetCoordinateSystem();
                Vec3 up = frame == null ? new Vec3(0, 0, 1) : V(frame.AxisY);
                // The Y axis is stripped of its component along the line. If Y lies along the line
                // the remainder is near zero and its normalised value depends on Vec3.
                up = (up - axis * up.Dot(axis)).Normalized();
                // Only an up tilted more than 0.1 from level is flipped upward; a nearly level up
                // keeps its sign, as a horizontal up has no upward side.
                if (Math.Abs(up.Z) > 0.1 && up.Z < 0)
                {
                    up = -up;
                }
                // Across is up × out, so with out along +X and up along +Z, across is +Y.
                Vec3 across = up.Cross(from).Normalized();
                target.Out = Array(from);
                target.Up = Array(up);
                target.Across = Array(across);

                if (target.Relation == "crossing")
                {
                    // A crossing joint's frame comes from the two members' centrelines where
                    // they cross; the secondary's offset from that origin is kept in the
                    // crossing frame.
                    var (p2, p3) = CentreLine(primaryBeam) ?? (pa, pb);
                    var (s2, s3) = CentreLine(secondaryBeam) ?? (s0, s1);
                    CoordinateSystem? primaryFrame = ((ModelObject)primaryBeam).GetCoordinateSystem();
                    Vec3 primaryUp = primaryFrame == null ? new Vec3(0, 0, 1) : V(primaryFrame.AxisY);
                    var (origin, out3, up3, across3, parameters) = JointPlacement.CrossingAxes(p2, p3 - p2, primaryUp, s2, s3 - s2);
                    target.Origin = Array(origin);
                    target.Out = Array(out3);
                    target.Up = Array(up3);
                    target.Across = Array(across3);
                    // CrossingSecondary holds the secondary's crossing point relative to the
                    // origin, in the crossing frame, to 0.1 mm.
                    var meeting = parameters - origin;
                    target.CrossingSecondary = new[]
                    {
                        Math.Round(meeting.Dot(out3), 1),
                        Math.Round(meeting.Dot(up3), 1),
                        Math.Round(meeting.Dot(across3), 1),
                    };
                    // A crossing has no meeting end, so the end found above is dropped.
                    target.SecondaryEnd = null;
                    // A Z component under 0.0017 is about a tenth of a degree off level.
                    if (Math.Abs(out3.Z) < 0.0017)
                    {
                        target.Notes.Add("The " + target.PrimaryProfile + " is level: the crossing frame runs from its start to its end, so a cleat on the other side of the " + target.SecondaryProfile + " than in the reference is mirrored; compare the dry run with the example joint.");
                    }
                }

                // Reading the catalog is optional: any failure is logged and noted, and the target
                // is still returned.
                try
                {
                    target.CatalogComponents = new HashSet<string>(
                        ModelComponentCatalogReader.Read()
                            .Where(e => e.Number <= 0 && e.Name.Length > 0)
                            .Select(e => e.Name.Trim()),
                        StringComparer.OrdinalIgnoreCase);
                }
                catch (Exception error)
                {
                    logger.LogDebug(error, "obdedor_design_profile: the open model's component catalog could not be read.");
                    target.Notes.Add("The open model's component catalog could not be read, so whether it has the reference's custom component is unknown.");
                }

                return target;
            });

        private static Beam Member(Model model, string reference, string role)
        {
            ModelObject? item = ModelEditOperations.Resolve(model, reference, out string reason)
                ?? throw new ModelEditValidationException(role + ": " + reason);
            // Anything resolved that is not a Beam is rejected, with its type named.
            return item as Beam ?? throw new ModelEditValidationException(role + " (" + reference + ") is a " + item.GetType().Name + "; give the beam, column or brace of the joint.");
        }

        /// <summary>
        /// The member as the joint-kind classification reads it: its id, the profile the
        /// model names, its end points, the report height and width, and its top of steel.
        /// </summary>
        static LearnPart FacePart(Beam beam, Vec3 start, Vec3 end) => new()
        {
            Id = beam.Identifier.ID,
            Profile = beam.Profile?.ProfileString ?? string.Empty,
            Start = new[] { start.X, start.Y, start.Z },
            End = new[] { end.X, end.Y, end.Z },
            Height = Report(beam, "HEIGHT"),
            Width = Report(beam, "WIDTH"),
            TopZ = TopOfSteel(beam),
        };

        private static double? Report(Beam beam, string name)
        {
            double value = 0;
            // Zero, negative, NaN or infinite report values become null, so a missing height or
            // width reads as unknown, never zero.
            return ((ModelObject)beam).GetReportProperty(name, ref value) && value > 0
                    && !double.IsNaN(value) && !double.IsInfinity(value)
                ? value
                : null;
        }

        private static double? TopOfSteel(Beam beam)
        {
            double value = 0;
            // Unlike height and width, a zero or negative top level is kept, since a level can be
            // below zero.
            if (((ModelObject)beam).GetReportProperty("TOP_LEVEL_GLOBAL_UNFORMATTED", ref value) && !double.IsNaN(value)
                    && !double.IsInfinity(value))
            {
                return value;
            }
            // When the report property fails, the top of the solid's bounding box is used, and it
            // may itself be null.
            return SolidProbe.BoxOf(beam)?.MaxZ;
        }

        /// <summary>
        /// How close the secondary's reference line comes to the other's, sampled along the
        /// secondary, and whether that is a lap: within <see cref="CrossDistance"/> and at
        /// least 600 mm clear of either end of the secondary.
        /// </summary>
        private static (double Distance, bool Lapped) Crossing(Vec3 s0, Vec3 s1, Vec3 p0, Vec3 p1)
        {
            double closest = double.MaxValue, alongS = 0;
            double keep = (s1 - s0).Length;
            // The line is sampled at 129 points, so on a 12.8 m member the lap point is found to
            // within 100 mm.
            for (int i = 0; i <= 128; i++)
            {
                double t = i / 128.0;
                double d = Distance(s0 + (s1 - s0) * t, p0, p1);
                if (d < closest)
                {
                    alongS = t * keep;
                    closest = d;
                }
            }
            // A lap needs the nearest point at least 600 mm from both ends, so a member shorter
            // than 1200 mm can never lap.
            return (closest, closest <= CrossDistance && alongS >= 600 && keep - alongS >= 600);
        }

        /// <summary>
        /// The member's centreline as Tekla computes it, from its first point to its last,
        /// or null where computing it fails or gives fewer than two points.
        /// </summary>
        private static (Vec3 Start, Vec3 End)? CentreLine(Beam beam)
        {
            List<Point>? line;
            try
            {
                line = ((Part)beam).GetCenterLine(true)?.OfType<Point>().ToList();
            }
            catch (Exception error) when (error is not WorkPlaneRestoreException)
            {
                return null;
            }
            return line != null && line.Count >= 2 ? (V(line[0]), V(line[^1])) : null;
        }

        /// <summary>
        /// The two reference segments' closest points, sampled along the first like
        /// <see cref="Crossing"/>: where the two members cross, the lower one there is the
        /// primary.
        /// </summary>
        private static (Vec3 OnS, Vec3 OnOther) Nearest(Vec3 s0, Vec3 s1, Vec3 p0, Vec3 p1)
        {
            const int Steps = 256;
            double closest = double.MaxValue;
            (Vec3 OnS, Vec3 OnOther) best = (s0, p0);
            for (int i = 0; i <= Steps; i++)
            {
                Vec3 s = s0 + (s1 - s0) * (i / (double)Steps);
                Vec3 d = p1 - p0;
                double keep = d.Dot(d);
                // The parameter is clamped to the segment, so the closest point is never past the
                // other member's ends; a zero-length segment uses its start.
                double t = keep < 1e-9 ? 0 : Math.Max(0, Math.Min(1, (s - p0).Dot(d) / keep));
                Vec3 on = p0 + d * t;
                double distance = (s - on).Length;
                if (distance < closest)
                {
                    best = (s, on);
                    closest = distance;
                }
            }
            return best;
        }

        private static double Distance(Vec3 point, Vec3 a, Vec3 b)
        {
            Vec3 d = b - a;
            double keep = d.Dot(d);
            // Same clamped projection as Nearest; a degenerate segment gives the distance to its
            // start point.
            double t = keep < 1e-9 ? 0 : Math.Max(0, Math.Min(1, (point - a).Dot(d) / keep));
            return (a + d * t - point).Length;
        }

        private static Vec3 V(Point p) => new(p.X, p.Y, p.Z);

        private static Vec3 V(Vector v) => new(v.X, v.Y, v.Z);

        /// <summary>
        /// Rounding to six places keeps frame output short; a unit vector keeps about a micro-unit
        /// of precision.
        /// </summary>
        private static double[] Array(Vec3 v) => new[] { Math.Round(v.X, 6), Math.Round(v.Y, 6), Math.Round(v.Z, 6) };
    }
}
