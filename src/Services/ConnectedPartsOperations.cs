/*
 * Finds the parts whose solids touch or run into one given part and describes each contact: the
 * side, gap or overlap, which face of the target it meets, and where along the part it lies.
 * FindConnectedParts resolves the target inside GlobalPlane.Run and selects candidates by an
 * enlarged bounding box. It screens each candidate by box, probes contact with
 * SolidProbe.ContactOrOverlap, and falls back to exact face outlines when the box probe finds
 * nothing within tolerance. Describe then classifies each hit, using a TargetShape built once per
 * call. The scan stops at MaxParts results or when the candidate and time budget is spent, and
 * then the result is marked as truncated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Touching/notching relations between parts: find every part whose solid
    /// touches a part's solid, classified by the FACE of the target it meets
    /// (outer face, a recessed face such as between the flanges of an I/H
    /// section, or an end face) and by where along the part the contact is.
    /// </summary>
    public static class ConnectedPartsOperations
    {
        /// <summary>
        /// Results are capped at this count. Once this many are collected, the next qualifying
        /// candidate stops the scan and marks the result truncated. If exactly this many are found
        /// and no further candidate arrives, nothing is marked.
        /// </summary>
        public const int MaxParts = 200;
        /// <summary>
        /// The wall-clock limit passed to ItemTimeBudget, shared with MaxCandidates.
        /// </summary>
        private static readonly TimeSpan MaxDuration = TimeSpan.FromSeconds(60);
        /// <summary>
        /// The count limit passed to ItemTimeBudget. Only candidates that pass the Part and self
        /// checks use it up.
        /// </summary>
        private const int MaxCandidates = 5000;

        public static ConnectedPartsResultDto FindConnectedParts(Model model, string guid, double tolerance)
        {
            return GlobalPlane.Run(model, delegate
            {
                // Receives the resolver's error text, used when the guid resolves to nothing.
                string NotAPart;
                ModelObject target = ModelEditOperations.Resolve(model, guid, out NotAPart);
                Part part = target as Part;
                if (part == null)
                {
                    // A null target reports the resolver's message. A non-part object gets a
                    // message naming what kind of object it is.
                    throw new ModelEditValidationException(target == null
                        ? NotAPart
                        : "Object " + guid + " is " + ModelEditOperations.NotAPart(target) + ".");
                }

                Box? targetBox = SolidProbe.BoxOf(part);
                Solid solid;
                if (!targetBox.HasValue)
                {
                    throw new ModelEditValidationException("The part's geometry could not be read.");
                }
                Box box = targetBox.Value;
                solid = part.GetSolid();
                // The search box is the target box grown by tolerance plus 1.0 on every side. For
                // example, a tolerance of 5 grows it by 6 mm.
                Box near = box.Expand(tolerance + 1.0);
                TargetShape shape = TargetShape.Of(part);

                List<ConnectedPartDto> connected = new List<ConnectedPartDto>();
                ItemTimeBudget budget = new ItemTimeBudget(MaxCandidates, MaxDuration);
                string stoppedEarly = null;
                // The selector only narrows the set of candidates; each one is filtered again
                // below.
                ModelObjectEnumerator candidates = model.GetModelObjectSelector()
                    .GetObjectsByBoundingBox(
                        new Point(near.MinX, near.MinY, near.MinZ),
                        new Point(near.MaxX, near.MaxY, near.MaxZ));
                while (candidates.MoveNext())
                {
                    // Skips non-part objects and the target itself, matched by identifier ID.
                    Part other = candidates.Current as Part;
                    if (other == null
                        || other.Identifier.ID == part.Identifier.ID)
                    {
                        continue;
                    }
                    // This check runs before the budget is taken, so hitting the limit costs no
                    // budget.
                    if (connected.Count >= MaxParts)
                    {
                        stoppedEarly = string.Format("the {0}-part limit was reached", MaxParts);
                        break;
                    }
                    if (!budget.TryTakeItem())
                    {
                        // DescribeExceeded may return null, in which case a generic reason is
                        // used.
                        stoppedEarly = budget.DescribeExceeded("candidate parts examined")
                            ?? "the search budget was spent";
                        break;
                    }
                    // Skips a candidate whose box cannot be read or does not reach the enlarged
                    // target box.
                    Box? otherBox = SolidProbe.BoxOf(other);
                    if (!otherBox.HasValue
                        || !otherBox.Value.Intersect(near).HasValue)
                    {
                        continue;
                    }
                    (string, double, double)? contact = SolidProbe.ContactOrOverlap(otherBox.Value, solid, 1000.0);
                    string side = null;
                    double axisGap = 0.0;
                    double axisOverlap = 0.0;
                    // The tuple holds the contact side, the gap along that axis and the overlap
                    // past the face.
                    if (contact.HasValue)
                    {
                        side = contact.Value.Item1;
                        axisGap = contact.Value.Item2;
                        axisOverlap = contact.Value.Item3;
                    }
                    // A box contact is kept when it has positive overlap even if its gap exceeds
                    // the tolerance. The fallback runs only when there is no contact, or when the
                    // gap exceeds tolerance with no overlap.
                    if (!contact.HasValue
                        || (axisGap > tolerance && axisOverlap <= 0.0))
                    {
                        // The box probe found no contact within tolerance: fall
                        // back to the exact face outlines of both solids.
                        FaceContact.Result? faceContact = SolidFaceOutlines.Contact(other.GetSolid(), solid, Math.Min(tolerance, 2.0));
                        // The face test uses at most 2 mm. With tolerance 10, for example, the
                        // exact outlines must come within 2. A candidate with no face contact is
                        // dropped.
                        if (!faceContact.HasValue)
                        {
                            continue;
                        }
                        side = faceContact.Value.Side;
                        axisGap = faceContact.Value.Gap;
                        // A contact found by the face outlines is reported as a gap with zero
                        // overlap.
                        axisOverlap = 0.0;
                    }

                    connected.Add(Describe(other, otherBox.Value, side, axisGap, axisOverlap,
                        box, solid, tolerance, shape));
                }

                // Contacts at a beam's start or end sort first, then "along" and "touches". Within
                // each group they sort by smallest gap, then by name.
                List<ConnectedPartDto> ordered = connected
                    .OrderBy(p => p.Relation == "along" || p.Relation == "touches" ? 1 : 0)
                    .ThenBy(p => p.Gap)
                    .ThenBy(p => p.Name)
                    .ToList();
                // The note is appended to the summary only when the scan stopped early, and the
                // same condition sets the truncated flag.
                string truncationNote = stoppedEarly == null
                    ? string.Empty
                    : " TRUNCATED: the search stopped early (" + stoppedEarly
                      + "), so more parts may touch this one than are listed.";
                return new ConnectedPartsResultDto(
                    guid,
                    part.Name,
                    part.Profile.ProfileString,
                    ordered,
                    (ordered.Count == 0
                        ? string.Format("No part touches this one within {0:0.#} mm.", tolerance)
                        : string.Format(
                              "{0} part(s) touch or run into this one within {1:0.#} mm (overlap = how far a part runs past ",
                              ordered.Count,
                              tolerance)
                          + "the face it enters, e.g. a beam modelled to the column's centre line). "
                          + "TargetFace outer = the full-width face (for an I/H section a flange face or the flange tips); "
                          + "recessed = a face set back from the outline (the web between the flanges); "
                          + "end = the target's END face (a column's foot or top, a beam's end). "
                          + "Parts that stop short of a face are not listed; raise tolerance to see near misses.")
                      + truncationNote,
                    stoppedEarly != null);
            });
        }

        private static ConnectedPartDto Describe(
            Part part,
            Box box,
            string side,
            double gap,
            double overlap,
            Box targetBox,
            Solid targetSolid,
            double tolerance,
            TargetShape targetShape)
        {
            // The side name comes from the probe. LINQ's First throws if no entry of
            // SolidProbe.Directions has that name.
            Vector direction = SolidProbe.Directions.First(d => d.Item1 == side).Item2;

            double Clamp(double v, double min, double max)
            {
                return Math.Max(min, Math.Min(max, v));
            }

            // A contact direction along the target's axis meets its end face;
            // any other direction meets a lateral face.
            bool framedIn = targetShape.Axis != null && Math.Abs(direction.Dot(targetShape.Axis)) > 0.9;

            // A point through the target's box along the contact direction and
            // into the part, for locating the targeted face.
            Point centre = targetBox.Centre;
            // Along each axis the direction uses, the ray passes through the target centre. On the
            // other axes the part's centre is clamped into the target box. For direction (1,0,0),
            // the ray runs along X at the part's Y and Z, kept within the target.
            Point through = new Point(
                direction.X != 0 ? centre.X : Clamp(box.Centre.X, targetBox.MinX, targetBox.MaxX),
                direction.Y != 0 ? centre.Y : Clamp(box.Centre.Y, targetBox.MinY, targetBox.MaxY),
                direction.Z != 0 ? centre.Z : Clamp(box.Centre.Z, targetBox.MinZ, targetBox.MaxZ));
            // This is half the target box's size along the direction. For an axis-aligned
            // direction (0,0,1) on a box 300 tall, it is 150.
            double halfExtent =
                Math.Abs(direction.X) * (targetBox.MaxX - targetBox.MinX) / 2.0 +
                Math.Abs(direction.Y) * (targetBox.MaxY - targetBox.MinY) / 2.0 +
                Math.Abs(direction.Z) * (targetBox.MaxZ - targetBox.MinZ) / 2.0;

            string targetFace = null;
            double? depth = null;
            // A skewed target gets no ray cast, because its axis-aligned box misplaces the faces.
            // The 100000 offsets make the segment run well past both sides of the target.
            List<Point> hits = targetShape.Skewed ? null : SolidProbe.Hits(targetSolid,
                new Point(
                    through.X - direction.X * 100000.0,
                    through.Y - direction.Y * 100000.0,
                    through.Z - direction.Z * 100000.0),
                new Point(
                    through.X + direction.X * 100000.0,
                    through.Y + direction.Y * 100000.0,
                    through.Z + direction.Z * 100000.0));
            if (hits != null && hits.Count > 0)
            {
                // Takes the hit lying furthest against the direction, measured from the ray's
                // start point. Its negated projection becomes the reported depth, rounded to 0.1.
                double inwardDepth = hits.Min(
                    h => (h.X - through.X) * direction.X
                        + (h.Y - through.Y) * direction.Y
                        + (h.Z - through.Z) * direction.Z);
                depth = Math.Round(-inwardDepth, 1);

                // An axial contact is labelled "end" whatever its depth, but only when the ray hit
                // something. Otherwise targetFace stays null.
                if (framedIn)
                {
                    targetFace = "end";
                }
                else
                {
                    // A depth beyond 90% of the face-to-face extent along the
                    // contact direction is taken as the full-width outer face.
                    targetFace = -inwardDepth >= 0.9 * halfExtent ? "outer" : "recessed";
                }
            }

            // When targetFace is null, the text says whether skew or a missed ray prevented the
            // classification.
            string meetsText =
                targetFace == "end"
                    ? EndFaceText(direction, targetShape, depth)
                    : (targetFace == "outer"
                        ? string.Format(
                              CultureInfo.InvariantCulture,
                              "meets the target's outer face {0:0.#} mm from its centre",
                              depth)
                          + (targetShape.IsIH ? " (a flange face or the flange tips of this I/H section)" : string.Empty)
                        : (targetFace == "recessed"
                            ? string.Format(
                                  CultureInfo.InvariantCulture,
                                  "meets a recessed face {0:0.#} mm from the target's centre",
                                  depth)
                              + (targetShape.IsIH ? " (the web between the flanges)" : " (set back from the outline)")
                            : (targetShape.Skewed
                                ? "which face of the target it meets is not classified: the target is skewed to the"
                                  + " global axes, so its axis-aligned box is larger than the part (use"
                                  + " obdedor_get_part_geometry or obdedor_describe_joint for its faces)"
                                : "which face it meets could not be measured")));

            string pieceRelation;
            // The target box grows by at least 25 for this test, so beam ends stopping near the
            // target still count as at it.
            Box near = targetBox.Expand(Math.Max(tolerance, 25.0));
            Func<Point, bool> inside = p =>
                p.X >= near.MinX && p.X <= near.MaxX &&
                p.Y >= near.MinY && p.Y <= near.MaxY &&
                p.Z >= near.MinZ && p.Z <= near.MaxZ;
            {
                Beam beam = part as Beam;
                if (beam != null)
                {
                    // The start is tested first, so a beam with both ends near the target is
                    // reported as "start-at". A beam with neither end near is "along". Parts that
                    // are not beams are always "touches".
                    pieceRelation = inside(beam.StartPoint)
                        ? "start-at"
                        : (inside(beam.EndPoint) ? "end-at" : "along");
                }
                else
                {
                    pieceRelation = "touches";
                }
            }

            string relationText =
                (pieceRelation == "start-at" ? "Its start is at the target" :
                    (pieceRelation == "end-at" ? "Its end is at the target" :
                        (pieceRelation == "along" ? "It touches the target along its length" : "It touches the target")));
            // An overlap is described as how far the part runs past the face; otherwise the gap is
            // given.
            string sideText = overlap > 0
                ? string.Format(
                      CultureInfo.InvariantCulture,
                      "on its {0} side, running {1:0.#} mm into the target past the face it enters",
                      side,
                      overlap)
                : string.Format(CultureInfo.InvariantCulture, "on its {0} side (gap {1:0.#} mm)", side, gap);

            // The beam type is filled only for beams. The gap and overlap are rounded to 0.1, and
            // the sentence joins the relation, side and face texts.
            return new ConnectedPartDto(
                part.Identifier.GUID.ToString(),
                part.GetType().Name,
                part is Beam ? ((Beam)part).Type.ToString() : null,
                part.Name,
                part.Profile.ProfileString,
                part.Material.MaterialString,
                side,
                Math.Round(gap, 1),
                pieceRelation,
                targetFace,
                depth,
                relationText + ", " + sideText + ", and " + meetsText + ".",
                Math.Round(overlap, 1));
        }

        /// <summary>What "meets the target's end face" means for a part of this
        /// shape, stated as its role (on top of, under, or at the start or end
        /// of the target).</summary>
        private static string EndFaceText(Vector direction, TargetShape shape, double? depth)
        {
            // The depth clause is added only when a depth was measured.
            string part = depth.HasValue
                ? string.Format(CultureInfo.InvariantCulture, ", {0:0.#} mm from its centre", depth.Value)
                : string.Empty;
            // This falls back to the generic wording when the target is not a beam or has a
            // degenerate length.
            if (shape.Axis == null || shape.Start == null || shape.End == null)
            {
                return "meets the target's end face" + part;
            }
            // The contact is at the end point when the direction opposes the start-to-end axis.
            // For a column from z=0 up to z=3000, the axis is (0,0,1). A direction of (0,0,-1)
            // gives atEnd true, and with End.Z higher the text says the part sits on the top.
            bool atEnd = -direction.Dot(shape.Axis) > 0.0;
            if (shape.Vertical)
            {
                bool highEnd = shape.End.Z > shape.Start.Z;
                // Comparing with highEnd makes the wording independent of whether the column was
                // modelled bottom-up or top-down.
                return atEnd == highEnd
                    ? "sits on the target's top (its end face" + part + ")"
                    : "bears under the target's foot (its end face" + part + "): the target stands on this part";
            }
            return "meets the target's " + (atEnd ? "end" : "start") + " end face" + part;
        }

        /// <summary>The target's shape, for reading which face a part meets.
        /// Parts that are not beams get no axis, start or end.</summary>
        private sealed record TargetShape(Vector Axis, bool Vertical, bool IsIH, Point Start, Point End,
            bool Skewed = false)
        {
            /// <summary>Whether the target's own coordinate system is turned
            /// away from the global axes, so its axis-aligned bounding box is
            /// larger than the part. The part's coordinate system is used when
            /// it can be read, and otherwise the part's own axis.</summary>
            private static bool IsSkewed(Part target, Vector axis)
            {
                try
                {
                    CoordinateSystem system = target.GetCoordinateSystem();
                    if (system != null)
                    {
                        // The part's X, Y and X×Y axes are compared with the global axes. A
                        // deviation of at least 0.5, as measured by MaxAxisDeviationDegrees,
                        // counts as skewed.
                        return BoxHints.MaxAxisDeviationDegrees(
                            SolidProbe.ToVec3(system.AxisX),
                            SolidProbe.ToVec3(system.AxisY),
                            SolidProbe.ToVec3(system.AxisX.Cross(system.AxisY))) >= 0.5;
                    }
                }
                catch (Exception)
                {
                    // Unreadable: fall through to the part's own axis test.
                }
                if (axis != null)
                {
                    Vec3 dir = SolidProbe.ToVec3(axis);
                    // The same axis is passed for all three arguments, so only the beam axis is
                    // tested. A target with neither a coordinate system nor an axis is treated as
                    // not skewed.
                    return BoxHints.MaxAxisDeviationDegrees(dir, dir, dir) >= 0.5;
                }
                return false;
            }

            public static TargetShape Of(Part target)
            {
                Vector axis = null;
                Point start = null;
                Point end = null;
                Beam beam = target as Beam;
                if (beam != null)
                {
                    Vector run = new Vector(beam.EndPoint - beam.StartPoint);
                    // Beams shorter than 1.0 get no axis, start or end, so they are never vertical
                    // or framed in.
                    if (run.GetLength() > 1.0)
                    {
                        run.Normalize();
                        axis = run;
                        start = beam.StartPoint;
                        end = beam.EndPoint;
                    }
                }

                bool isIH = false;
                try
                {
                    string profileType = string.Empty;
                    // Only a PROFILE_TYPE that reads "I", ignoring case and surrounding
                    // whitespace, marks an I/H section. A failed read or a thrown exception leaves
                    // it false.
                    isIH = target.GetReportProperty("PROFILE_TYPE", ref profileType)
                        && string.Equals(profileType?.Trim(), "I", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    // Leave false.
                }

                return new TargetShape(axis, axis != null && Math.Abs(axis.Z) > 0.8, isIH,
                    start, end, IsSkewed(target, axis));
            }
        }
    }
}
