using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Solid;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What is already in the space a new connection needs. Connections placed one at a time
    /// never see what an earlier one put in the pocket, so this lists the parts and bolts that
    /// occupy the planned volume before a new one goes in.
    ///
    /// PLATES AND BOLTS are recorded as soon as they reach into the space. Any other part is
    /// recorded only when its solid actually enters it.
    ///
    /// OVERLAP, NOT CONTAINMENT. This asks whether ANY of a part is in the space, not whether
    /// its centre lies inside it, and reports what it is.
    /// </summary>
    internal static class ConnectionSiteCheck
    {
        /// <summary>
        /// A part only reaching a soft boundary is NOT in the way: bolts set against a wall,
        /// a stiffener whose corner sits on the box corner. Against a face this small it is taken
        /// as outside.
        /// </summary>
        private const double Inset = 1.0;

        /// <summary>The planned plate's axis-aligned box, padded by half its thickness either side.
        /// The axis comes from the contour shoelace area vector, which survives rotation.</summary>
        public static Box PlateBox(IReadOnlyList<Vec3> points, double thickness)
        {
            // Sum of cross products of consecutive points, giving twice the polygon's area vector;
            // its direction is the plate normal whatever the winding or rotation.
            double ax = 0, ay = 0, az = 0;
            for (int i = 0; i < points.Count; i++)
            {
                // The modulo closes the ring, so the last point pairs with the first.
                Vec3 a = points[i], b = points[(i + 1) % points.Count];
                ax += (a.Y - b.Y) * (a.Z + b.Z);
                ay += (a.Z - b.Z) * (a.X + b.X);
                az += (a.X - b.X) * (a.Y + b.Y);
            }
            double len = Math.Sqrt(ax * ax + ay * ay + az * az);
            double sx = 0, sy = 0, sz = 0;
            // Collinear or coincident points give a near-zero vector; then no padding is added and
            // the box is the bare point extents.
            if (len > 1e-9)
            {
                // Each axis is padded by its share of the normal, so a plate in the XY plane with
                // thickness 12 gets sz = 6 and sx = sy = 0.
                sx = Math.Abs(ax / len) * thickness / 2.0;
                sy = Math.Abs(ay / len) * thickness / 2.0;
                sz = Math.Abs(az / len) * thickness / 2.0;
            }
            return new Box(
                points.Min(p => p.X) - sx, points.Min(p => p.Y) - sy, points.Min(p => p.Z) - sz,
                points.Max(p => p.X) + sx, points.Max(p => p.Y) + sy, points.Max(p => p.Z) + sz);
        }

        /// <summary>"PL12" → 12. The number is the plate's thickness in millimetres by convention.</summary>
        public static double Thickness(string profile)
        {
            // Anything not starting with "PL" or not parsing as an invariant-culture number gives
            // 0, so "PL12.5" is 12.5 and "FL10" is 0.
            return profile.StartsWith("PL", StringComparison.OrdinalIgnoreCase)
                && double.TryParse(profile.Substring(2), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double t) ? t : 0;
        }

        /// <summary>
        /// Returns at most ten occupants; parts whose IDs are in exclude are skipped, and bolt
        /// groups are never checked against it.
        /// </summary>
        public static List<SiteOccupant> Find(Model model, Box planned, ISet<int> exclude)
        {
            var inner = new Box(
                planned.MinX + Inset, planned.MinY + Inset, planned.MinZ + Inset,
                planned.MaxX - Inset, planned.MaxY - Inset, planned.MaxZ - Inset);
            // A box thinner than twice the inset on any axis has no inner space, so nothing can
            // occupy it and the list is empty.
            if (inner.MinX >= inner.MaxX || inner.MinY >= inner.MaxY || inner.MinZ >= inner.MaxZ)
                return new List<SiteOccupant>();

            var found = new List<SiteOccupant>();
            // Over-select, then filter here: the spatial index also returns objects that only
            // come near the box.
            var enumerator = model.GetModelObjectSelector().GetObjectsByBoundingBox(
                new Point(inner.MinX, inner.MinY, inner.MinZ),
                new Point(inner.MaxX, inner.MaxY, inner.MaxZ));
            // The cap of ten stops the scan early, so a crowded site reports only the first ten
            // found.
            while (enumerator.MoveNext() && found.Count < 10)
            {
                var obj = enumerator.Current;

                if (obj is Part part)
                {
                    if (exclude.Contains(part.Identifier.ID)) continue;

                    var solid = SolidOf(part);
                    var bounds = SolidProbe.BoxOf(solid);
                    // A part with no readable solid bounds is skipped rather than reported.
                    if (!bounds.HasValue) continue;
                    if (!Overlaps(bounds.Value, inner)) continue;

                    // A plate counts once its box overlaps; anything else only when its solid
                    // enters. A plate is recognised by class or by its profile.
                    string profile = part.Profile?.ProfileString ?? string.Empty;
                    bool isPlate = part is ContourPlate || IsPlateProfile(profile);
                    // Non-plates need their faces to enter the space; a solid with unreadable
                    // faces counts as entering.
                    if (!isPlate && !SolidEnters(solid, inner)) continue;

                    found.Add(new SiteOccupant(
                        $"{part.GetType().Name} {part.Identifier.ID} {profile} {part.Name}"
                            .TrimEnd(),
                        part.Identifier.ID,
                        part.GetType().Name,
                        profile,
                        part.Name ?? string.Empty,
                        isPlate));
                    // A part is never also treated as a bolt group.
                    continue;
                }

                if (obj is BoltGroup bolts)
                {
                    // Select refreshes the group from the model before its positions are read.
                    bolts.Select();
                    // Positions must lie strictly inside the inset box, so a bolt exactly on a
                    // boundary does not count.
                    int inside = bolts.BoltPositions?.OfType<Point>().Count(p =>
                        p.X > inner.MinX && p.X < inner.MaxX
                        && p.Y > inner.MinY && p.Y < inner.MaxY
                        && p.Z > inner.MinZ && p.Z < inner.MaxZ) ?? 0;
                    if (inside > 0)
                        found.Add(new SiteOccupant(
                            $"BoltGroup {bolts.Identifier.ID} ({inside} bolt(s) inside)",
                            bolts.Identifier.ID, "BoltGroup", string.Empty, string.Empty, true));
                }
            }
            return found;
        }

        /// <summary>A plate, by what it is written as, for a part the model does not report as one.</summary>
        public static bool IsPlateProfile(string profile)
        {
            // At least three characters are needed for the two-letter prefix plus a digit.
            if (string.IsNullOrEmpty(profile) || profile.Length < 3) return false;
            string prefix = profile.Substring(0, 2).ToUpperInvariant();
            // The third character must be a digit, so "PLATE" is not a plate but "pl8" is.
            return (prefix == "PL" || prefix == "FL" || prefix == "BL") && char.IsDigit(profile[2]);
        }

        private static Solid SolidOf(Part part)
        {
            // Any failure reading the solid yields null, which the caller treats as having no
            // bounds.
            try { return part.GetSolid(); } catch { return null; }
        }

        /// <summary>Whether any part of the solid is inside the box. A solid whose faces cannot
        /// be read is taken as entering.</summary>
        private static bool SolidEnters(Solid solid, Box inner)
        {
            var faces = FacesOf(solid);
            return faces == null || SolidBoxOverlap.Enters(faces,
                new Vec3(inner.MinX, inner.MinY, inner.MinZ),
                new Vec3(inner.MaxX, inner.MaxY, inner.MaxZ));
        }

        private static List<Vec3[][]> FacesOf(Solid solid)
        {
            try
            {
                // A null or invalid solid returns null, which callers read as unknown rather than
                // clear.
                if (solid == null || !solid.IsValid()) return null;
                var faces = new List<Vec3[][]>();
                var faceEnum = solid.GetFaceEnumerator();
                while (faceEnum.MoveNext())
                {
                    if (!(faceEnum.Current is Face face)) continue;
                    var loops = new List<Vec3[]>();
                    var loopEnum = face.GetLoopEnumerator();
                    while (loopEnum.MoveNext())
                    {
                        if (!(loopEnum.Current is Loop loop)) continue;
                        var ring = new List<Vec3>();
                        var vertexEnum = loop.GetVertexEnumerator();
                        while (vertexEnum.MoveNext())
                        {
                            if (vertexEnum.Current is Point p) ring.Add(new Vec3(p.X, p.Y, p.Z));
                        }
                        // Loops with fewer than three vertices enclose no area and are dropped.
                        if (ring.Count >= 3) loops.Add(ring.ToArray());
                    }
                    if (loops.Count > 0) faces.Add(loops.ToArray());
                }
                // No faces tells us nothing either way — not proof it is clear.
                return faces.Count > 0 ? faces : null;
            }
            catch { return null; }
        }

        /// <summary>Touching does not count as overlapping.</summary>
        private static bool Overlaps(Box a, Box b)
        {
            // Strict comparisons, so boxes sharing only a face are not overlapping.
            return a.MinX < b.MaxX && a.MaxX > b.MinX
                && a.MinY < b.MaxY && a.MaxY > b.MinY
                && a.MinZ < b.MaxZ && a.MaxZ > b.MinZ;
        }
    }
}
