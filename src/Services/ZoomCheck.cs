/*
 * Decides whether a zoom really changed a view by comparing two camera snapshots read back from
 * Tekla, and turns that verdict into a note for the user. Moved measures the location shift in mm,
 * the drift of the view and up directions as 1 − cosine, and the relative change in zoom factor,
 * and returns true once any of them passes its tolerance. Note combines Tekla's own zoom answer,
 * that nullable verdict and the active view name into at most two sentences. Describe formats one
 * snapshot as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A view's camera as read back from Tekla: location, view direction, up
    /// direction and zoom factor.
    /// </summary>
    internal sealed record CameraState(
        double Lx,
        double Ly,
        double Lz,
        double Dx,
        double Dy,
        double Dz,
        double Ux,
        double Uy,
        double Uz,
        double ZoomFactor);

    /// <summary>
    /// Did a zoom actually change the view?  Compares the camera before and
    /// after, and words a note when the answer is not a plain yes.
    /// </summary>
    internal static class ZoomCheck
    {
        /// <summary>
        /// The shift is a straight-line distance, so 0.5 mm on each axis gives about 0.87 mm, still
        /// inside this tolerance.
        /// </summary>
        public const double LocationToleranceMm = 1.0;
        /// <summary>
        /// Compared with 1 − cos of the angle between the old and new directions, not with the
        /// angle itself.
        /// </summary>
        public const double DirectionTolerance = 1e-6;
        /// <summary>
        /// Relative change: 0.002 becoming 0.00200002 is 1e-5, which is below this tolerance.
        /// </summary>
        public const double ZoomTolerance = 0.0001;

        /// <summary>
        /// <c>true</c> when the camera moved beyond the tolerances, <c>false</c>
        /// when it did not, <c>null</c> when either snapshot is missing.
        /// </summary>
        public static bool? Moved(CameraState before, CameraState after)
        {
            if (before is null || after is null)
            {
                return null;
            }

            double shift = Math.Sqrt(Sq(after.Lx - before.Lx) + Sq(after.Ly - before.Ly) + Sq(after.Lz - before.Lz));
            // Abs is needed because rounding can push the cosine slightly above 1; a fully
            // reversed direction gives a drift of 2.
            double directionDrift = Math.Abs(1.0 - Cos(before.Dx, before.Dy, before.Dz, after.Dx, after.Dy, after.Dz));
            double upDrift = Math.Abs(1.0 - Cos(before.Ux, before.Uy, before.Uz, after.Ux, after.Uy, after.Uz));
            // The floor keeps a zero zoom factor from dividing by zero.
            double zoomBase = Math.Max(Math.Abs(before.ZoomFactor), 1e-12);
            double zoomDrift = Math.Abs(after.ZoomFactor - before.ZoomFactor) / zoomBase;
            return shift > LocationToleranceMm || directionDrift > DirectionTolerance || upDrift > DirectionTolerance || zoomDrift > ZoomTolerance;
        }

        /// <summary>
        /// The note for a zoom's answer, or <c>null</c> when there is nothing to say.
        /// </summary>
        public static string Note(bool zoomed, bool? moved, string view, string activeView)
        {
            string target = view == null ? "Tekla's current view" : "the view '" + view + "'";
            var notes = new List<string>();
            // These three cases are exclusive; when Tekla zoomed and the camera moved, none of
            // them adds a sentence.
            if (!zoomed)
            {
                notes.Add("Tekla refused to zoom " + target + " (ZoomToBoundingBox returned false).");
            }
            else if (moved == false)
            {
                notes.Add("Tekla answered that it zoomed " + target + ", but its camera reads back unchanged, so the window most likely did not change. To get a picture of the parts use obdedor_snapshot_view with guids; to make them fill a view, obdedor_fit_work_area with guids.");
            }
            else if (!moved.HasValue)
            {
                notes.Add("Tekla answered that it zoomed " + target + "; whether the window changed could not be confirmed (its camera could not be read).");
            }

            // Checked independently of the zoom result. The ordinal comparison treats names that
            // differ only in case as different views.
            if (view != null && activeView != null && !string.Equals(view, activeView, StringComparison.Ordinal))
            {
                notes.Add("The zoomed view '" + view + "' is not the active view ('" + activeView + "'): the user may be looking at another window.");
            }
            else if (view != null && activeView == null)
            {
                notes.Add("Tekla reported no active view, so the zoomed view may not be the one the user sees.");
            }

            // Returns null instead of an empty string when there is nothing to say.
            return notes.Count != 0 ? string.Join(" ", notes) : null;
        }

        public static string Describe(CameraState c)
        {
            // The up vector is left out; location is rounded to whole mm and direction to three
            // decimals.
            return string.Format(
                CultureInfo.InvariantCulture,
                "at ({0:0}, {1:0}, {2:0}) looking ({3:0.###}, {4:0.###}, {5:0.###}), zoom {6:0.######} m/px",
                c.Lx,
                c.Ly,
                c.Lz,
                c.Dx,
                c.Dy,
                c.Dz,
                c.ZoomFactor);
        }

        private static double Sq(double v)
        {
            return v * v;
        }

        private static double Cos(double ax, double ay, double az, double bx, double by, double bz)
        {
            double lengthA = Math.Sqrt(ax * ax + ay * ay + az * az);
            double lengthB = Math.Sqrt(bx * bx + by * by + bz * bz);
            // Two zero-length vectors count as the same direction. A single zero-length vector
            // counts as perpendicular, giving a drift of 1, which is well over tolerance.
            if (lengthA < 1e-12 && lengthB < 1e-12)
            {
                return 1.0;
            }

            if (lengthA < 1e-12 || lengthB < 1e-12)
            {
                return 0.0;
            }

            return (ax * bx + ay * by + az * bz) / (lengthA * lengthB);
        }
    }
}
