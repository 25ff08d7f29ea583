using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The usable contact surfaces of a joint's two members. For the primary: its web centre, both web faces, the flange
    /// tips on either side and the outer and inner flange faces. For the secondary: its web centre and its two outer
    /// flange faces.
    /// </summary>
    internal static class JointPlanes
    {
        // A normal counts as aligned with a global axis when it lies within about one degree of it.
        private const double Aligned = 0.9998;

        /// <summary>The contact surfaces of the supporting member at <paramref name="centre"/>, its cross-section axes given in the
        /// primary's own terms: <paramref name="towards"/> toward the secondary, <paramref name="up"/> roughly vertical (all unit).</summary>
        public static List<JointPlaneDto> Primary(string profile, Vec3 centre, Vec3 up, Vec3 towards, double height, double width,
            double? flangeThickness, double? webThickness)
        {
            string member = "primary " + profile;
            var list = new List<JointPlaneDto>();
            // Flips a downward up so the "top"/"+up side" surfaces always face upward; the caller
            // may pass either sense of the section axis.
            up = Upward(up);
            list.Add(Plane(member, "web centre", centre, towards));
            // Web faces are only listed when the web thickness is known; without it only the web
            // centre stands for the web.
            if (webThickness is double tw)
            {
                list.Add(Plane(member, "web face (secondary's side)", centre + towards * (tw / 2), towards));
                list.Add(Plane(member, "web face (far side)", centre - towards * (tw / 2), -towards));
            }
            // Flange tips lie half the section width from the centre, measured across the web, so
            // they share the web's normal.
            list.Add(Plane(member, "flange tips (secondary's side)", centre + towards * (width / 2), towards));
            list.Add(Plane(member, "flange tips (far side)", centre - towards * (width / 2), -towards));
            AddFlanges(list, member, centre, up, height, flangeThickness);
            return list;
        }

        /// <summary>The contact surfaces of the connected member at <paramref name="centre"/>: <paramref name="side"/> is its
        /// web's normal and <paramref name="up"/> its flanges' (both unit; <paramref name="up"/> roughly vertical).</summary>
        public static List<JointPlaneDto> Secondary(string profile, Vec3 centre, Vec3 up, Vec3 side, double height)
        {
            string member = "secondary " + profile;
            var list = new List<JointPlaneDto>();
            up = Upward(up);
            list.Add(Plane(member, "web centre", centre, side));
            AddFlanges(list, member, centre, up, height, null);
            return list;
        }

        /// <summary>The constant Tekla coordinate this point lies on, or null when the normal isn't parallel to a global axis
        /// (within about a degree).</summary>
        public static string Coordinate(Vec3 point, Vec3 normal)
        {
            // Checks X, then Y, then Z; a unit normal can pass the threshold on one axis only, so
            // the order never picks between two.
            if (Math.Abs(normal.X) >= Aligned) return Invariant($"x = {point.X:0.#}");
            if (Math.Abs(normal.Y) >= Aligned) return Invariant($"y = {point.Y:0.#}");
            if (Math.Abs(normal.Z) >= Aligned) return Invariant($"z = {point.Z:0.#}");
            return null;
        }

        private static void AddFlanges(List<JointPlaneDto> planes, string member, Vec3 centre, Vec3 up,
            double height, double? flangeThickness)
        {
            // Above 0.9 (about 25 degrees from vertical) the flanges are named top and bottom;
            // otherwise by the sign of up.
            bool horizontal = Math.Abs(up.Z) > 0.9; // an H/I/channel beam is laid flanges-flat: its faces are global XY planes
            string upSide = horizontal ? "top" : "+up side";
            string downSide = horizontal ? "bottom" : "-up side";
            planes.Add(Plane(member, horizontal ? "top face" : "flange outer face (+up side)", centre + up * (height / 2), up));
            if (flangeThickness is double tf)
            {
                // Inner faces point back toward the centre, so each normal is the opposite of its
                // own flange's outer face: 300 high with 10 flanges gives inner faces at ±140.
                planes.Add(Plane(member, upSide + " flange inner face", centre + up * (height / 2 - tf), -up));
                planes.Add(Plane(member, downSide + " flange inner face", centre - up * (height / 2 - tf), up));
            }
            planes.Add(Plane(member, horizontal ? "bottom face" : "flange outer face (-up side)", centre - up * (height / 2), -up));
        }

        private static Vec3 Upward(Vec3 up) => up.Z < 0 ? -up : up;

        private static JointPlaneDto Plane(string member, string name, Vec3 point, Vec3 normal)
        {
            // Normalized before Coordinate so the alignment threshold is compared against a unit
            // component.
            var n = normal.Normalized();
            return new JointPlaneDto(member, name, point.ToPoint(), n.ToVector(), Coordinate(point, n));
        }

        private static string Invariant(System.FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

        /// <summary>The surfaces aligned with a global axis as one line: "name x = …; name z = …". Null when none is
        /// aligned with a global axis.</summary>
        public static string Summary(IReadOnlyList<JointPlaneDto> planes)
        {
            // Surfaces at an angle to every global axis have no Global coordinate and are left
            // out.
            var names = planes.Where(p => p.Global != null).Select(p => p.Name + " " + p.Global).ToList();
            return names.Count == 0 ? null : string.Join("; ", names);
        }
    }
}
