using System;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The arithmetic of a detail's placement on a part's path, taken apart from the model so it can be tested
    /// without Tekla: where a placement stands against the axis, the end chosen to measure from and
    /// the distances along, up and sideways (rounded to one decimal); and back again, from those
    /// distances to a point in space.
    /// </summary>
    public static class DetailPlacementMath
    {
        /// <summary>How close to the vertical a detail's direction has to be (cosine) before its ends are named bottom and top.</summary>
        private const double VerticalCosine = 0.9;

        /// <summary>
        /// The placement of a point against a path: measured from the nearer end, named start or end
        /// for a horizontal path and bottom or top for a vertical one.
        /// </summary>
        internal static LibraryDetailPlacement From(
            Vec3 startFace, Vec3 along, Vec3 up, Vec3 side, double length,
            Vec3 reference, string detailType)
        {
            var offset = reference - startFace;
            double d = offset.Dot(along);
            double fromEnd = length - d;
            string end;
            double distance;
            // A cosine of at least 0.9, about 26 degrees from the vertical, names the ends bottom
            // and top; a direction tilted further is treated as horizontal.
            if (Math.Abs(along.Z) >= VerticalCosine)
            {
                // When the direction points up, the start is the bottom end.
                bool bottomAtStart = along.Z > 0;
                // A tie goes to the start. For example, with length 1000 and d 300 the placement
                // is measured 300 from the start; with d 800 it is measured 200 from the end.
                bool nearStart = Math.Abs(d) <= Math.Abs(fromEnd);
                end = nearStart ? (bottomAtStart ? "bottom" : "top") : (bottomAtStart ? "top" : "bottom");
                distance = nearStart ? d : fromEnd;
            }
            else
            {
                bool nearStart = Math.Abs(d) <= Math.Abs(fromEnd);
                end = nearStart ? "start" : "end";
                distance = nearStart ? d : fromEnd;
            }

            return new LibraryDetailPlacement
            {
                End = end,
                Along = Math.Round(distance, 1),
                Up = Math.Round(offset.Dot(up), 1),
                Side = Math.Round(offset.Dot(side), 1),
                DetailType = detailType
            };
        }

        /// <summary>
        /// Which point of a path a placement stands on, the inverse of <see cref="From"/> along the
        /// same axis.
        /// </summary>
        internal static Vec3 PointOn(
            LibraryDetailPlacement placement, Vec3 startFace, Vec3 along, Vec3 up, Vec3 side, double length)
        {
            // This has to follow the same rule as From so that bottom and top map back to the same
            // end; here a direction with Z of exactly zero counts as top at the start.
            bool bottomAtStart = along.Z > 0;
            // Any end it does not recognise, "start" included, is measured from the start face.
            double measured = placement.End switch
            {
                "end" => length - placement.Along,
                "bottom" => bottomAtStart ? placement.Along : length - placement.Along,
                "top" => bottomAtStart ? length - placement.Along : placement.Along,
                _ => placement.Along
            };
            return startFace + along * measured + up * placement.Up + side * placement.Side;
        }
    }
}
