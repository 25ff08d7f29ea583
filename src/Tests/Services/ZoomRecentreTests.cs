using System;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.Services
{
    /// <summary>
    /// Did a view change via zoom actually happen?
    ///
    /// Tekla's ZoomToBoundingBox may return `true` even when the view's window
    /// stays unchanged; the check then reports the doubt instead of trusting
    /// the answer.  The criterion: the camera location moved more than 1 mm,
    /// a direction drifted more than 1e-6 in (1 − cos), or the zoom factor
    /// changed by more than 0.0001 relative.
    /// </summary>
    public class ZoomRecentreTests
    {
        /// <summary>The camera before a zoom: looking diagonally at a node at the origin.</summary>
        private static CameraState Before()
        {
            // The directions are rounded to four places, so they are not exactly unit length.
            // Moved uses the cosine, so that does not matter.
            return new CameraState(
                Lx: 8000, Ly: 5000, Lz: 9000,
                Dx: 0.5774, Dy: 0.5774, Dz: 0.5774,
                Ux: -0.5774, Uy: -0.5774, Uz: 0.4226,
                ZoomFactor: 0.002);
        }

        /// <summary>Tekla moves the camera with the zoom: a visible change.</summary>
        [Fact]
        public void Zoom_that_reframes_is_seen_as_moved()
        {
            // Only the location changes: 4000 mm in y and 2000 mm in z, about 4472 mm, far past
            // the 1 mm limit.
            CameraState after = new CameraState(8000, 9000, 7000, 0.5774, 0.5774, 0.5774, -0.5774, -0.5774, 0.4226, 0.002);
            Assert.True(ZoomCheck.Moved(Before(), after));
        }

        /// <summary>
        /// Tekla answered `true` and the window stayed where it was.  Nothing
        /// about the camera changed, so the check must say so.
        /// </summary>
        [Fact]
        public void Zoom_answered_but_camera_unchanged_is_not_moved()
        {
            // The same values on both sides give zero on every measure, so the result must be
            // false and not null.
            Assert.False(ZoomCheck.Moved(Before(), Before()));
        }

        /// <summary>
        /// Half a millimetre of pan and a thousandth of a percent of zoom are not
        /// a zoom: the check only speaks once the window visibly changed.
        /// </summary>
        [Fact]
        public void Well_below_the_echo_check_tolerances_is_not_moved()
        {
            // Pan 0.5 mm; zoom 0.00200002 is 1e-5 relative, under 1e-4; the direction and up
            // nudges of 1e-5 per component give a 1 − cos far under 1e-6.
            CameraState almost = new CameraState(8000.5, 5000, 9000, 0.57741, 0.5774, 0.5774, -0.5774, -0.5774, 0.42261, 0.00200002);
            Assert.False(ZoomCheck.Moved(Before(), almost));
        }

        /// <summary>
        /// A shift of half a millimetre on each axis (0.87 mm in all) is inside
        /// the 1 mm location tolerance, so it is NOT moved.
        /// </summary>
        [Fact]
        public void A_shift_inside_that_tolerance_is_not_moved()
        {
            // sqrt(3 × 0.5²) ≈ 0.87 mm stays below 1 mm, which shows the test uses total distance
            // rather than the largest single axis.
            CameraState stillLooking = new CameraState(8000.5, 5000.5, 9000.5, 0.5774, 0.5774, 0.5774, -0.5774, -0.5774, 0.4226, 0.002);
            Assert.False(ZoomCheck.Moved(Before(), stillLooking));
        }

        /// <summary>
        /// Without a snapshot on either side the check has nothing to compare
        /// and must not invent an answer: it returns `null`, not "unchanged".
        /// </summary>
        [Fact]
        public void Missing_snapshot_is_unknown_not_unchanged()
        {
            CameraState after = new CameraState(8000, 9000, 7000, 0.5774, 0.5774, 0.5774, -0.5774, -0.5774, 0.4226, 0.002);
            // Both sides are checked, because either one being null must give null.
            Assert.Null(ZoomCheck.Moved(null, after));
            Assert.Null(ZoomCheck.Moved(Before(), null));
        }

        /// The note names the view, so the user knows which window the answer
        /// is about; and it is silent when Tekla said the zoom happened, the
        /// camera confirms it and the view is the active one.
        [Fact]
        public void Note_names_the_view_and_is_silent_when_all_is_well()
        {
            // Silent only when the zoom is confirmed and the view is the active one.
            Assert.Null(ZoomCheck.Note(zoomed: true, moved: true, view: "First view", activeView: "First view"));

            // With a named view and no active view, the "no active view" note is added after the
            // refusal note.
            string refused = ZoomCheck.Note(zoomed: false, moved: null, view: "First view", activeView: null);
            Assert.Contains("First view", refused);
            Assert.Contains("refused", refused);

            // The camera being unchanged is what adds the hints naming the other tools.
            string unchanged = ZoomCheck.Note(zoomed: true, moved: false, view: "First view", activeView: "First view");
            Assert.Contains("First view", unchanged);
            Assert.Contains("obdedor_snapshot_view", unchanged);
            Assert.Contains("obdedor_fit_work_area", unchanged);
        }

        /// <summary>
        /// When the zoomed view is not the one Tekla calls active, the answer
        /// may concern a window the user is not looking at, and the note says so.
        /// </summary>
        [Fact]
        public void Note_flags_a_zoom_into_a_view_that_is_not_the_active_one()
        {
            // The camera moved, so the only note is the active-view mismatch.
            string note = ZoomCheck.Note(zoomed: true, moved: true, view: "First view", activeView: "2D");
            Assert.Contains("First view", note);
            Assert.Contains("2D", note);
            Assert.Contains("active view", note);
        }
    }
}
