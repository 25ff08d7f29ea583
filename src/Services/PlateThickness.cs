using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Datatype;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Thickness of a single plate part.
    /// </summary>
    /// <remarks>
    /// All offsets are signed distances along <see cref="OutlineNormal"/>, measured from the plane of the part's
    /// outline contour (<see cref="OutlineOrigin"/>). <see cref="From"/> is the offset of one material face and
    /// <see cref="To"/> the offset of the other; values are not assumed ordered, so a negative thickness means the
    /// outline normal points out of the material.
    /// </remarks>
    internal sealed record PlateThickness(Vec3 OutlineOrigin, Vec3 OutlineNormal, double From, double To, List<Vec3> Outline)
    {
        /// <summary>Material thickness. Can be negative if the outline normal points out of the material.</summary>
        public double Thickness => To - From;

        /// <summary>Offset of the middle of the material from the outline plane.</summary>
        public double MidOffset => (From + To) / 2d;

        /// <summary>Plane through the middle of the material. The safest cut plane: it never lands on a material face.</summary>
        public SectionPlane MidPlane => SectionGeometry.PlaneFromNormal(OutlineOrigin + (OutlineNormal * MidOffset), OutlineNormal);

        /// <summary>Describes where the material lies relative to the outline plane.</summary>
        public string Describe()
        {
            // Checks run in order with a 0.5 mm tolerance, so the first match wins: when From is
            // near zero the back-face text is used even if To or MidOffset is also near zero. With
            // From = 0 and To = 10 the outline is on the back face; with From = -5 and To = 5 only
            // the mid-thickness test matches.
            var where = Math.Abs(From) < 0.5 ? "the outline is on the back face, material on the +normal side"
                : Math.Abs(To) < 0.5 ? "the outline is on the front face, material on the -normal side"
                : Math.Abs(MidOffset) < 0.5 ? "the outline is at mid-thickness"
                : "the outline plane is offset from the material";
            // Invariant culture keeps the decimal point a dot whatever the server locale, so the
            // numbers stay machine-readable. The offsets are rounded to one decimal and the normal
            // to four.
            return string.Format(CultureInfo.InvariantCulture,
                "material from {0:0.0} to {1:0.0} mm along the outline normal ({2:0.####}, {3:0.####}, {4:0.####}): {5}",
                From,
                To,
                OutlineNormal.X,
                OutlineNormal.Y,
                OutlineNormal.Z,
                where);
        }
    }
}
