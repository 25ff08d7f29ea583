using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Whether bolt positions lie on a rod's axis near its ends. Pure geometry: the
    /// caller supplies the end-points, the section and the bolt positions.
    /// </summary>
    public static class RodEndFixing
    {
        /// <summary>A section a rod is never built bigger than.</summary>
        public const double MaxSection = 80;
        /// <summary>Least reach past either end of the axis that still counts as the end.</summary>
        public const double MinEndReach = 150;
        /// <summary>Tolerance added to the allowed distance from the axis.</summary>
        public const double AxisSlack = 2;

        /// <summary>The member's section: a round bar's diameter, else the larger of height
        /// and width, else the leading number of the profile name.</summary>
        public static double? SectionOf(string profile, double? height = null, double? width = null)
        {
            // A round bar's profile IS its section -- width/height may disagree with it.
            double? dia = PartRoles.RoundBarDiameter(profile);
            // A positive round-bar diameter wins over height and width.
            if (dia.HasValue && dia.Value > 0) return dia.Value;
            // A missing height or width counts as 0, so the larger known one is used.
            double axis = Math.Max(height ?? 0, width ?? 0);
            if (axis > 0) return axis;
            // Fallback is the profile's leading number after optional letters, Ø or ⌀. "D20" gives
            // 20, and "RD12,5" gives 12.5 because the comma is read as a decimal point.
            var m = LeadingSize.Match((profile ?? string.Empty).Trim());
            return m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'),
                       NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0
                ? (double?)v : null;
        }

        /// <summary>True when the bolt lies within the rod's length (plus an end reach of at
        /// least <see cref="MinEndReach"/> or three sections) and no farther from its axis
        /// than the section or hole, plus <see cref="AxisSlack"/>.</summary>
        public static bool Fixes(double[] start, double[] end, double section, double[] bolt, double hole)
        {
            // Malformed points, a non-positive section or one above MaxSection never count as
            // fixing.
            if (start == null || start.Length != 3 || end == null || end.Length != 3
                || bolt == null || bolt.Length != 3 || section <= 0 || section > MaxSection) return false;
            double dx = end[0] - start[0], dy = end[1] - start[1], dz = end[2] - start[2];
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Ends under 1 mm apart give no usable axis direction.
            if (len < 1) return false;
            double ax = dx / len, ay = dy / len, az = dz / len;
            double px = bolt[0] - start[0], py = bolt[1] - start[1], pz = bolt[2] - start[2];
            // Signed distance of the bolt along the axis from start. Negative values lie beyond
            // the start end.
            double along = px * ax + py * ay + pz * az;
            // For example, section 40 gives max(150, 120) = 150 mm of reach, and section 60 gives
            // 180 mm.
            double slack = Math.Max(MinEndReach, 3 * section);
            if (along < -slack || along > len + slack) return false;
            // The bolt's offset perpendicular to the axis.
            double rx = px - along * ax, ry = py - along * ay, rz = pz - along * az;
            // A negative hole is clamped to 0. For example, section 20 and hole 22 allow 22 + 2 =
            // 24 mm from the axis.
            return Math.Sqrt(rx * rx + ry * ry + rz * rz) <= Math.Max(section, Math.Max(0, hole)) + AxisSlack;
        }

        /// <summary>Any of a fixing's bolts on the rod, judged by <see cref="Fixes">Fixes</see>.</summary>
        public static bool FixesAny(double[] start, double[] end, double section, IEnumerable<double[]> bolts, double hole)
            => bolts != null && bolts.Any(b => Fixes(start, end, section, b, hole));

        /// <summary>A bolt group that belongs to the host alone and passes through the axis
        /// of a member that can be a rod end. <paramref name="rodChecked"/> skips the
        /// <see cref="CanBeRodEnd"/> test when the caller has already made it.</summary>
        public static bool OnRodAxis(LearnPart rod, string role, LearnBolt group, int hostId, bool rodChecked = false)
        {
            var positions = group.Positions;
            // Rejects empty groups and groups that also join any part other than the host.
            if (positions == null || positions.Count <= 0 || !group.PartIds.All(id => id == hostId)
                || (!rodChecked && !CanBeRodEnd(rod, role))) return false;
            // An unknown section becomes 0, which Fixes rejects. The hole allowance is bolt size
            // plus tolerance.
            return FixesAny(rod.Start, rod.End, SectionOf(rod.Profile, rod.Height, rod.Width).GetValueOrDefault(),
                group.Positions, group.Size + group.Tolerance);
        }

        /// <summary>A holes-only group lying on a rod's axis.</summary>
        public static bool PassesHole(LearnPart rod, string role, LearnBolt group, int hostId)
            => group.HolesOnly && OnRodAxis(rod, role, group, hostId, false);

        /// <summary>Non-steel and oversized shapes describe wall features, not bolted
        /// member ends. A rod stays eligible, and so does a slender member whose role
        /// names a rod or brace.</summary>
        public static bool CanBeRodEnd(LearnPart p, string structureRole = null)
        {
            // Non-steel parts are excluded before anything else, even when they are rods.
            if (MaterialKinds.IsNonSteel(p)) return false;
            if (PartRoles.IsRod(p)) return true;
            // An unknown section is treated as oversized, so it is excluded unless the part is a
            // rod.
            if (SectionOf(p.Profile, p.Height, p.Width).GetValueOrDefault(double.MaxValue) > MaxSection) return false;
            string role = structureRole ?? string.Empty;
            // "rod" and "fly brace" may appear anywhere in the role, but "brace" must be the whole
            // role.
            return role.IndexOf("rod", StringComparison.OrdinalIgnoreCase) >= 0
                || role.IndexOf("fly brace", StringComparison.OrdinalIgnoreCase) >= 0
                || string.Equals(role, "brace", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only a number at the start of the name is read, after optional letters and diameter
        /// signs.
        /// </summary>
        private static readonly Regex LeadingSize = new Regex(
            @"^[A-Za-zØ⌀]*\s*(\d+(?:[.,]\d+)?)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
