/*
 * Renders one view of a steel-model scene into a GDI+ drawing and gathers the data that describes
 * it. Prepare must run first. It builds the view frame, projects every part, bolt and weld into
 * view coordinates (u right, v up, d toward the viewer) and sorts parts against the section plane.
 * It may narrow the drawing to a cut frame by preparing everything a second time, then indexes the
 * faces in an occlusion grid. FitScale and Size turn the millimetre bounds into a scale and a
 * pixel size, and Draw paints in a fixed order; drawing fills an ink map and a list of occupied
 * boxes that label and weld symbol placement read afterwards, and Legend, FrameInfo and the list
 * properties report what Prepare and Draw recorded.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.Sketch
{
    /// <summary>
    /// Draws one scene through one view. It projects the parts' faces onto the view plane and sorts each part against an
    /// optional section plane (cut, beyond, in front). It then draws fills, hatched sections, visible and hidden edges, bolts,
    /// welds, grid lines, level marks, dimension chains and decorations with GDI+.
    ///
    /// Visibility is sampled along each edge, with more samples for a longer on-screen edge. Each sample is tested against the
    /// faces nearer the viewer, found through a grid of face bounds. This is not an exact hidden-line algorithm, so the dashed
    /// lines are an approximation.
    /// </summary>
    internal sealed partial class SketchJob
    {
        // normals within 1° count as flat; within 25° as a smooth turn when both face the same way vertically
        private static readonly double Coplanar = Math.Cos(1.0 * Math.PI / 180.0);
        /// <summary>
        /// cos 1° is about 0.99985 and cos 25° about 0.906; BuildEdges compares the absolute dot
        /// product of two unit normals with these, so two faces meeting at 10° (0.985) pass Smooth
        /// but not Coplanar.
        /// </summary>
        private static readonly double Smooth = Math.Cos(25.0 * Math.PI / 180.0);
        /// <summary>
        /// Every Font that Draw creates uses this family, sized in pixels (GraphicsUnit.Pixel), so
        /// text size does not follow the Graphics resolution.
        /// </summary>
        private const string FontName = "Segoe UI";
        private const double CutTolerance = 1.0;

        // colours
        private static readonly Color Ink = Color.FromArgb(20, 20, 20);
        /// <summary>
        /// Hidden edges are drawn with this grey and a 4-3 dash; the key swatch in Key builds the
        /// same pen, so the two must be changed together.
        /// </summary>
        private static readonly Color HiddenInk = Color.FromArgb(125, 125, 125);
        /// <summary>
        /// BeyondInk draws the visible edges of parts classed "beyond" the cut and BeyondHiddenInk
        /// their hidden edges; both are lighter than Ink, so parts at the cut stand out against
        /// them.
        /// </summary>
        private static readonly Color BeyondInk = Color.FromArgb(150, 150, 150);
        private static readonly Color BeyondHiddenInk = Color.FromArgb(200, 200, 200);
        private static readonly Color MemberFill = Color.FromArgb(218, 228, 240);   // light blue steel
        private static readonly Color PlateFill = Color.FromArgb(243, 230, 200);    // light tan plate
        private static readonly Color OtherFill = Color.FromArgb(228, 228, 228);
        /// <summary>
        /// Used for a part whose source has Highlight set, unless that part lies beyond the cut,
        /// where BeyondFill takes precedence (see DrawFills).
        /// </summary>
        private static readonly Color HighlightFill = Color.FromArgb(255, 178, 92);
        private static readonly Color BeyondFill = Color.FromArgb(244, 244, 244);
        /// <summary>
        /// Bolts use alpha variants of this green for hidden shanks, the centre line and the body
        /// fill; a bolt beyond the cut uses a separate grey-green pen instead.
        /// </summary>
        private static readonly Color BoltInk = Color.FromArgb(20, 120, 60);
        /// <summary>
        /// Visible weld runs use this red at alpha 220 and 3.2 px, hidden runs at alpha 140 dashed,
        /// and the weld symbol box, leader and text use it solid.
        /// </summary>
        private static readonly Color WeldInk = Color.FromArgb(190, 30, 30);
        /// <summary>
        /// Shared by the dash-dot grid lines and the outline of their label bubbles.
        /// </summary>
        private static readonly Color GridInk = Color.FromArgb(95, 95, 95);
        private static readonly Color LevelInk = Color.FromArgb(40, 70, 140);
        private static readonly Color LabelInk = Color.FromArgb(10, 50, 140);
        /// <summary>
        /// Dimension chains, their value text and the key's dimension swatch all take this brown;
        /// extension lines use it at alpha 150.
        /// </summary>
        private static readonly Color DimInk = Color.FromArgb(150, 60, 0);

        /// <summary>
        /// InkReset sizes the map as area / 4 + 1 cells on each axis, e.g. 800 x 600 px gives 201 x
        /// 151 cells, each holding the heaviest ink weight drawn into it.
        /// </summary>
        private const int InkCell = 4; // px; the ink map cell

        /// <summary>
        /// Counts edge samples, not edges, that DrawEdges found visible or hidden for one part;
        /// DrawLabels reports a part as "hidden" when Visible is 0 and Hidden is above 0.
        /// </summary>
        private sealed class EdgeStats { public int Visible; public int Hidden; }

        private readonly SketchScene _scene;
        private readonly SketchView _view;
        private readonly SketchOptions _options;

        // view frame (global): origin o, unit x (right), y (up), z = x × y (toward the viewer for a standard view)
        private Vec3 _o, _x, _y, _z;
        // content bounds in view coordinates (u right, v up, both mm), over everything drawn
        private double _uMin, _uMax, _vMin, _vMax;
        // global bounds of the drawn content, for placing level lines and clipping infinite grid lines
        private Vec3 _gMin, _gMax;
        /// <summary>
        /// Set by Include as soon as any point widens the bounds; when it stays false, Prepare
        /// falls back to a 2000 x 2000 mm box around the view origin and adds a note.
        /// </summary>
        private bool _hasContent;
        /// <summary>
        /// _planLike: the line of sight is within about 11.5° of vertical (|z.Z| &gt; 0.98).
        /// _elevationLike: the line of sight is nearly horizontal and the view's up axis nearly
        /// global Z. Grids, levels and margins pick their layout from these two; a view that is
        /// neither is laid out as 3D.
        /// </summary>
        private bool _planLike, _elevationLike;

        /// <summary>The clamped cut frame on the section plane (view mm), or null when everything drawn fits inside it.</summary>
        private Rect2? _frame;

        // occlusion grid: each occluding face is registered in the cells its view bounds cover, so a depth test reads only
        // the faces near the point instead of all of them
        private List<int>[] _cells = Array.Empty<List<int>>();
        /// <summary>
        /// BuildCells fixes _gridN at 64; _cellU and _cellV are the cell sizes in mm, kept at least
        /// 1e-6 so a zero-width content never divides by zero in Cell.
        /// </summary>
        private int _gridN;
        private double _cellU, _cellV;

        // margins in px, and the world->screen mapping (set per draw)
        private int _left, _top, _right, _bottom;
        /// <summary>
        /// _ox, _oy: pixel position of the content's top-left corner (u = _uMin, v = _vMax); _s:
        /// pixels per millimetre. Draw sets them, so PX, PY and FrameInfo read the values from the
        /// last Draw.
        /// </summary>
        private double _ox, _oy, _s;

        /// <summary>
        /// Only parts that pass the depth, cut and frame tests are added, and each PartState.Index
        /// equals its position here, so VFace.Part and the EdgeStats keys can index this list
        /// directly.
        /// </summary>
        private readonly List<PartState> _parts = new List<PartState>();
        /// <summary>
        /// The faces of all parts in one list; PartState.FaceIndices, EdgeRec.F1/F2 and the
        /// occlusion grid cells all store positions in it.
        /// </summary>
        private readonly List<VFace> _faces = new List<VFace>();
        private readonly List<BoltState> _bolts = new List<BoltState>();
        private readonly List<WeldState> _welds = new List<WeldState>();
        /// <summary>
        /// Starts with the scene's own omissions; PreparePart and PrepareWelds add parts and welds
        /// dropped for geometry, depth or the frame.
        /// </summary>
        private readonly List<SketchOmitted> _omitted = new List<SketchOmitted>();
        private readonly List<string> _notes = new List<string>();
        /// <summary>
        /// Rebuilt on each Draw: one entry per drawn part, plus one per weld that has a visible
        /// piece and an anchor.
        /// </summary>
        private readonly List<SketchLegendItem> _items = new List<SketchLegendItem>();
        private readonly List<Rect2> _cutBoxes = new List<Rect2>(); // the windows the cut frame is built on; anchors keep 20 mm clear of them
        /// <summary>
        /// Pixel boxes of grid bubbles, level texts, dimension texts, labels and weld symbols
        /// already placed in this Draw; label and symbol placement rejects any candidate that
        /// overlaps one.
        /// </summary>
        private readonly List<RectangleF> _occupied = new List<RectangleF>();
        /// <summary>
        /// The key's text, set by DrawKey only when decorations are drawn; it stays empty
        /// otherwise.
        /// </summary>
        private string _key = string.Empty;

        /// <summary>
        /// Stores the inputs only; Prepare builds everything else and must be called before
        /// FitScale, Size, Draw or Legend.
        /// </summary>
        public SketchJob(SketchScene scene, SketchView view, SketchOptions options)
        {
            _scene = scene;
            _view = view;
            _options = options;
        }

        // ---------------------------------------------------------------- preparation

        public void Prepare()
        {
            // The frame is built by Gram-Schmidt: X is normalised, Y loses its component along X
            // and is normalised, and Z is their cross product. E.g. X = (1,0,0) and Y = (1,0,1)
            // give Y = (0,0,1) and Z = (0,-1,0).
            _o = Vec3.From(_view.Origin);
            _x = Vec3.From(_view.AxisX).Normalized();
            Vec3 y = Vec3.From(_view.AxisY);
            _y = (y - _x * y.Dot(_x)).Normalized();
            if (_x.Length < 0.5 || _y.Length < 0.5)
                throw new ArgumentException("The view's axes are degenerate (X and Y must be non-zero and not parallel).");
            _z = _x.Cross(_y).Normalized();
            // For an elevation the line of sight must be within about 3° of horizontal (|z.Z| <
            // 0.05) and Y within about 11.5° of straight up (y.Z > 0.98).
            _planLike = Math.Abs(_z.Z) > 0.98;
            _elevationLike = Math.Abs(_z.Z) < 0.05 && _y.Z > 0.98;

            // PrepareContent runs before the cut framing because FrameOnCutParts reads the parts
            // it classified and the full bounds it measured.
            PrepareContent();
            if (_view.Cut && string.Equals(_view.Frame, "cut", StringComparison.OrdinalIgnoreCase))
                FrameOnCutParts();

            if (!_hasContent)
            {
                _uMin = _vMin = -1000; _uMax = _vMax = 1000;
                _notes.Add("Nothing to draw in this view: every object was left out (see omitted).");
            }

            // pad and square-ish margins so a one-axis view still gets a sensible box
            double maxExtent = Math.Max(_uMax - _uMin, _vMax - _vMin);
            Grow(ref _uMin, ref _uMax, Math.Max(maxExtent * 0.02, 50));
            Grow(ref _vMin, ref _vMax, Math.Max(maxExtent * 0.02, 50));
            // BuildCells must run after the bounds are final, since the cell size and the clamping
            // in Cell are taken from them.
            BuildCells();
        }

        /// <summary>
        /// Prepare everything drawable once, measuring its view footprint; nothing is drawn.
        /// </summary>
        private void PrepareContent()
        {
            // Every list is cleared so that FrameOnCutParts can call this a second time with
            // _frame set; the scene's own omissions and notes are copied back in on each call.
            _parts.Clear(); _faces.Clear(); _bolts.Clear(); _welds.Clear();
            _omitted.Clear(); _notes.Clear();
            _hasContent = false;
            _omitted.AddRange(_scene.Omitted);
            _notes.AddRange(_scene.Notes);

            // Bounds start inverted (max below min) so the first Include or IncludeGlobal sets
            // them; ClipPlan takes a still-inverted global box to mean nothing was prepared.
            _uMin = _vMin = double.MaxValue; _uMax = _vMax = double.MinValue;
            _gMin = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
            _gMax = new Vec3(double.MinValue, double.MinValue, double.MinValue);

            foreach (var part in _scene.Parts)
                PreparePart(part);
            PrepareBolts();
            PrepareWelds();

            // in a 3D view the grid lines drawn at the base level widen the content
            if (_hasContent && !_planLike && !_elevationLike && _options.Grids)
            {
                // GridBaseZ reads _gMin, so it needs the parts' global bounds gathered above; plan
                // and elevation views place grid lines from the drawn content instead and skip
                // this widening.
                double baseZ = GridBaseZ();
                foreach (var g in _scene.GridLines)
                {
                    Vec3 a = Vec3.From(g.A), b = Vec3.From(g.B);
                    Vec3 t = new Vec3(b.X - a.X, b.Y - a.Y, 0);
                    if (t.Length < 1e-6) continue;
                    if (ClipPlan(a, t.Normalized(), out Vec3 p0, out Vec3 p1))
                    {
                        Include(Project(new Vec3(p0.X, p0.Y, baseZ)));
                        Include(Project(new Vec3(p1.X, p1.Y, baseZ)));
                    }
                }
            }
        }

        /// <summary>
        /// The cut frame that frame="cut" adds. It is built on the parts the plane cuts, or on a window along a member the plane
        /// runs along. It is grown by 15% of their extent (at least 50 mm), and by up to 75% of it (at least 300 mm) towards what
        /// is drawn, but no further than what is drawn plus 5% of that margin (at least 20 mm). When everything drawn fits
        /// inside it, nothing changes. Otherwise the content is prepared again and clipped at the frame, and the notes say so.
        /// </summary>
        private void FrameOnCutParts()
        {
            // The running union of windows is gathered by the local paint function. A cut part
            // contributes its section points or, with no section, its face points with D > -2; its
            // faces were clipped to D <= 0, so these are the points within 2 mm of the plane.
            if (!_hasContent) return;
            double fuMin = double.MaxValue, fuMax = double.MinValue, fvMin = double.MaxValue, fvMax = double.MinValue;
            var windows = new List<Rect2>();
            var lengthwise = new List<string>();
            var before = new List<(Rect2 Frame, double BeyondEnd, string Name)>();
            foreach (var ps in _parts.Where(p => p.State == "cut"))
            {
                var points = ps.Section.Count > 0 ? ps.Section.SelectMany(l => l)
                                                  : ps.FaceIndices.SelectMany(fi => _faces[fi].Loops).SelectMany(l => l)
                                                                  .Where(p => p.D > -2);
                var list = points.ToList();
                if (list.Count == 0) continue;
                Rect2 window = Extent2(list);
                if (LengthwiseWindow(ps, list) is { } lengthwiseWindow)
                {
                    // E.g. a 1200 mm window (half 600) on a run whose nearest point to the view
                    // origin lies 2000 mm away goes to the kept-back list instead of framing the
                    // view.
                    if (lengthwiseWindow.BeyondEnd > lengthwiseWindow.Half)
                    {
                        // the run passes the view origin farther off than half a window: kept back in case nothing else frames the view
                        before.Add((lengthwiseWindow.Window, lengthwiseWindow.BeyondEnd, Name(ps.Source)));
                        continue;
                    }
                    window = lengthwiseWindow.Window;
                    lengthwise.Add(Name(ps.Source));
                }
                windows.Add(window);
                paint(window);
            }

            // nothing else framed: frame on the kept-back run nearest the view origin
            if (windows.Count == 0 && before.Count > 0)
            {
                var (window, depth, name) = before.OrderBy(f => f.BeyondEnd).First();
                windows.Add(window);
                lengthwise.Add(name);
                paint(window);
            }

            int windowCount = windows.Count;
            if (windowCount == 0)
            {
                _notes.Add("Nothing crosses the section plane, so the view is framed on every part drawn (frame=cut frames a section on the parts it cuts).");
                return;
            }

            // E.g. windows spanning 400 x 600 mm give extrusion = max(300, 450) = 450, headroom =
            // max(50, 90) = 90 and keep = max(20, 22.5) = 22.5. With content reaching 2000 mm left
            // of the windows the frame's left edge sits 450 mm out; with content only 30 mm out it
            // sits at the 90 mm headroom, because the outer Min keeps the headroom even past what
            // is drawn.
            double U = fuMax - fuMin, V = fvMax - fvMin;
            double extrusion = Math.Max(300, 0.75 * Math.Max(U, V));
            double headroom = Math.Max(50, 0.15 * Math.Max(U, V));
            double keep = Math.Max(20, 0.05 * extrusion);
            var frame = new Rect2(
                Math.Min(fuMin - headroom, Math.Max(fuMin - extrusion, _uMin - keep)),
                Math.Min(fvMin - headroom, Math.Max(fvMin - extrusion, _vMin - keep)),
                Math.Max(fuMax + headroom, Math.Min(fuMax + extrusion, _uMax + keep)),
                Math.Max(fvMax + headroom, Math.Min(fvMax + extrusion, _vMax + keep)));
            string how = string.Format(CultureInfo.InvariantCulture,
                "Framed on the {0} part(s) the plane cuts ({1} x {2} mm) plus up to {3} mm (no further than what is drawn)",
                windowCount, SketchRenderer.MmText(U), SketchRenderer.MmText(V), SketchRenderer.MmText(extrusion));
            string? lengthwiseNote = lengthwise.Count == 0 ? null
                : "The plane runs along " + string.Join(", ", lengthwise.Take(10))
                    + (lengthwise.Count > 10 ? string.Format(CultureInfo.InvariantCulture, " and {0} more", lengthwise.Count - 10) : string.Empty)
                    + ", so " + (lengthwise.Count == 1 ? "it is" : "they are") + " framed on a window of "
                    + 4.0.ToString("0", CultureInfo.InvariantCulture) + " x the member depth (at least "
                    + SketchRenderer.MmText(1000) + " mm) around the cut point, not on the full length; put 'through' at the joint to frame it there, or use frame=all for the whole member.";
            // Rect2.Contains allows 0.5 mm of slack, so content grazing the frame still counts as
            // inside; the view then stays unclipped and no second preparation runs.
            if (frame.Contains(new Rect2(_uMin, _vMin, _uMax, _vMax)))
            {
                _notes.Add(how + "; everything drawn fits inside it, so nothing is clipped.");
                if (lengthwiseNote != null) _notes.Add(lengthwiseNote);
                return;
            }
            // _frame and _cutBoxes must be set before the second PrepareContent: PreparePart,
            // PrepareBolts and PrepareWelds read _frame to drop or clip objects, and FramedAnchor
            // reads _cutBoxes. PrepareContent clears _notes, so the frame notes are added only
            // after it.
            _frame = frame;
            _cutBoxes.AddRange(windows);
            PrepareContent(); // again, now clipping at the frame
            // Parts whose face extent is not wholly inside the frame (with 0.5 mm of slack); these
            // are drawn clipped, while parts wholly outside were already dropped and listed in
            // omitted.
            var notDrawn = _parts.Where(ps => !frame.Contains(Extent2(ps))).Select(ps => Name(ps.Source)).ToList();
            // The bounds become exactly the frame, replacing what PrepareContent measured, so the
            // scale fits the frame and Draw's clip rectangle matches it.
            _uMin = frame.U0; _vMin = frame.V0; _uMax = frame.U1; _vMax = frame.V1;
            _hasContent = true;
            int clippedOut = _omitted.Count(o => o.Reason == "outside the section frame");
            _notes.Add(how + ". Parts, bolts, welds and grid lines beyond are clipped at the frame (thin grey border)"
                       + (clippedOut > 0 ? string.Format(CultureInfo.InvariantCulture, "; {0} object(s) wholly outside it are listed in omitted", clippedOut) : string.Empty)
                       + "; frame=all draws everything behind the cut, at a smaller scale.");
            if (notDrawn.Count > 0)
                _notes.Add("Drawn clipped at the frame: " + string.Join(", ", notDrawn.Take(20)) + (notDrawn.Count > 20 ? string.Format(CultureInfo.InvariantCulture, " and {0} more", notDrawn.Count - 20) : string.Empty) + ".");
            if (lengthwiseNote != null) _notes.Add(lengthwiseNote);

            // Widens the running union of cut windows held in the enclosing method's fuMin to
            // fvMax.
            void paint(Rect2 cut)
            {
                fuMin = Math.Min(fuMin, cut.U0); fuMax = Math.Max(fuMax, cut.U1);
                fvMin = Math.Min(fvMin, cut.V0); fvMax = Math.Max(fvMax, cut.V1);
            }
        }

        /// <summary>
        /// The window along a member the plane runs along. It is 4 member depths long (at least 1000 mm) and spans the member's
        /// projected depth. It is centred where the run passes nearest the view origin and is kept on the run. Null when the part
        /// is not a member with a reference line, when an end of the line lies more than a depth (at least 50 mm) from the plane,
        /// or when the run is no longer than the window. BeyondEnd is the distance from the view origin to that nearest point of
        /// the run; Half is half the window's length.
        /// </summary>
        private (Rect2 Window, double BeyondEnd, double Half)? LengthwiseWindow(PartState ps, List<VP> points)
        {
            // Works in a 2D frame along the projected reference line: 'along' is the distance from
            // end a in the line's direction and 'across' the signed distance to its left. E.g. a =
            // (0,0) and b = (3000,0) give cu = 1, cv = 0, so the point (1500, 120) is 1500 along
            // and 120 across.
            var line = ps.Source.ReferenceLine;
            if (!string.Equals(ps.Source.Kind, "member", StringComparison.OrdinalIgnoreCase) || line == null || line.Count < 2) return null;
            VP a = Project(line[0]), b = Project(line[line.Count - 1]);
            double du = b.U - a.U, dv = b.V - a.V, seg = Math.Sqrt(du * du + dv * dv);
            if (seg < 1.0) return null;
            double cu = du / seg, cv = dv / seg;
            double longitudinalMin = double.MaxValue, longitudinalMax = double.MinValue, transverseMin = double.MaxValue, transverseMax = double.MinValue;
            foreach (var p in points)
            {
                double along = (p.U - a.U) * cu + (p.V - a.V) * cv, across = -(p.U - a.U) * cv + (p.V - a.V) * cu;
                longitudinalMin = Math.Min(longitudinalMin, along);
                longitudinalMax = Math.Max(longitudinalMax, along);
                transverseMin = Math.Min(transverseMin, across);
                transverseMax = Math.Max(transverseMax, across);
            }
            // E.g. a member 300 mm deep on screen gets depth 300 and a window 1200 mm long; one
            // 150 mm deep gets depth 150 and the 1000 mm minimum.
            double transverse = transverseMax - transverseMin;
            double depth = Math.Max(transverse, 50);
            double width = Math.Max(4 * transverse, 1000);
            // the run lies along the plane and is longer than the window
            bool crosses = Math.Abs(a.D) <= depth && Math.Abs(b.D) <= depth && longitudinalMax - longitudinalMin > width;
            if (!crosses) return null;
            // runCrossing is the along-coordinate of the view origin (u = v = 0) projected onto
            // the line. cross clamps it to the run for the distance, and halfAlong clamps it so
            // the whole window stays on the run: a run from 0 to 5000 with width 1200 and the
            // origin at -2000 gives cross = 0 and a window centred at 600.
            double runCrossing = -a.U * cu - a.V * cv;
            double cross = Math.Max(longitudinalMin, Math.Min(longitudinalMax, runCrossing));
            double beyondEnd = Math.Sqrt(Math.Pow(a.U + cross * cu, 2) + Math.Pow(a.V + cross * cv, 2));
            double halfAlong = Math.Max(longitudinalMin + width / 2, Math.Min(longitudinalMax - width / 2, runCrossing));
            double uLo = double.MaxValue, uHi = double.MinValue, vLo = double.MaxValue, vHi = double.MinValue;
            // The window's four corners are mapped back to (u, v) and their bounds taken, so a run
            // slanted on screen yields an axis-aligned box that encloses the slanted window.
            foreach (double along in new[] { halfAlong - width / 2, halfAlong + width / 2 })
                foreach (double across in new[] { transverseMin, transverseMax })
                {
                    double u = a.U + along * cu - across * cv, v = a.V + along * cv + across * cu;
                    uLo = Math.Min(uLo, u); uHi = Math.Max(uHi, u);
                    vLo = Math.Min(vLo, v); vHi = Math.Max(vHi, v);
                }
            return (new Rect2(uLo, vLo, uHi, vHi), beyondEnd, width / 2);
        }

        /// <summary>
        /// The part's anchor moved inside the frame and at least 20 mm clear of the cut windows. It stays where it is if it
        /// already is there. Otherwise it goes to the free point nearest the middle of the part's framed extent, taken from the
        /// reference line or from a grid over that extent, or to the middle itself.
        /// </summary>
        private (double U, double V) FramedAnchor(PartState ps, Rect2 frame)
        {
            // PreparePart calls this only for parts that are not cut, so cut parts keep their
            // section centroid. A flag point inside the frame but within 20 mm of any cut window
            // is moved as well.
            if (frame.Contains(ps.Anchor.U, ps.Anchor.V)
                && !_cutBoxes.Any(b => b.Grown(20).Contains(ps.Anchor.U, ps.Anchor.V)))
                return ps.Anchor;
            Rect2 remains = frame.Intersect(Extent2(ps));
            var centre = ((remains.U0 + remains.U1) / 2, (remains.V0 + remains.V1) / 2);
            // candidates on the reference line inside the frame, then a grid over the framed extent
            var candidates = new List<(double U, double V)>();
            if (ps.Source.ReferenceLine is { Count: >= 2 } line)
            {
                var polyline = line.Select(Project).ToList();
                for (int i = 1; i < polyline.Count; i++)
                    if (ClipToRect(polyline[i - 1], polyline[i], frame, out VP p0, out VP p1))
                        for (int t = 1; t < 20; t++)
                        {
                            VP point = Lerp(p0, p1, t / 20.0);
                            candidates.Add((point.U, point.V));
                        }
            }
            // The candidates are 19 points per framed piece of the reference line (t = 1/20 to
            // 19/20) and a 5 x 5 grid at sixths of the framed extent. The survivors are sorted by
            // squared distance to the extent's centre; when none is left, the centre itself is
            // returned, even inside a window.
            for (int i = 1; i < 6; i++) for (int j = 1; j < 6; j++) candidates.Add((remains.U0 + (remains.U1 - remains.U0) * i / 6, remains.V0 + (remains.V1 - remains.V0) * j / 6));
            return candidates.Where(c => frame.Contains(c.Item1, c.Item2) && !_cutBoxes.Any(b => b.Grown(20).Contains(c.Item1, c.Item2)))
                             .OrderBy(c => (c.Item1 - centre.Item1) * (c.Item1 - centre.Item1) + (c.Item2 - centre.Item2) * (c.Item2 - centre.Item2))
                             .Select(c => ((double U, double V)?)c)
                             .FirstOrDefault() ?? centre;
        }

        /// <summary>
        /// Bounds over every kept face of the part, caps included; for a cut part these are the
        /// faces clipped behind the plane and its section.
        /// </summary>
        private Rect2 Extent2(PartState ps) => Extent2(ps.FaceIndices.SelectMany(fi => _faces[fi].Loops).SelectMany(l => l));

        /// <summary>
        /// With no points the result stays inverted (u0 = MaxValue, u1 = MinValue), which
        /// Rect2.Intersects matches with nothing, so a part with no kept faces fails the frame test
        /// in PreparePart.
        /// </summary>
        private static Rect2 Extent2(IEnumerable<VP> points)
        {
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            foreach (var p in points)
            {
                u0 = Math.Min(u0, p.U); u1 = Math.Max(u1, p.U);
                v0 = Math.Min(v0, p.V); v1 = Math.Max(v1, p.V);
            }
            return new Rect2(u0, v0, u1, v1);
        }

        /// <summary>Slab clip of a segment to an axis-aligned rectangle; false when nothing of the segment lies inside it.</summary>
        private static bool ClipToRect(VP a, VP b, Rect2 r, out VP p0, out VP p1)
        {
            // Each axis narrows the parameter range [t0, t1] of a to b. E.g. a = (-10, 5), b =
            // (10, 5) against the box 0..20 x 0..20 gives t0 = 0.5, t1 = 1, so p0 = (0, 5) and p1
            // = b; depth is interpolated along with u and v.
            double t0 = 0, t1 = 1;
            p0 = a; p1 = b;
            if (!Slab(a.U, b.U - a.U, r.U0, r.U1, ref t0, ref t1) || !Slab(a.V, b.V - a.V, r.V0, r.V1, ref t0, ref t1))
                return false;
            p0 = Lerp(a, b, t0); p1 = Lerp(a, b, t1);
            return true;
        }

        /// <summary>
        /// Interpolates all three view coordinates, so a clipped point keeps the depth it has along
        /// the segment, which the occlusion tests in DrawEdges and PrepareWelds' anchor rely on.
        /// </summary>
        private static VP Lerp(VP a, VP b, double t) => new VP(a.U + (b.U - a.U) * t, a.V + (b.V - a.V) * t, a.D + (b.D - a.D) * t);

        private static void Grow(ref double min, ref double max, double atLeast)
        {
            if (max - min < atLeast) { double c = (min + max) / 2; min = c - atLeast / 2; max = c + atLeast / 2; }
        }

        /// <summary>
        /// U along _x, V along _y and D along _z, all measured from the view origin; D &gt; 0 lies
        /// on the viewer's side of the view plane, which is the cut plane when the view cuts.
        /// </summary>
        private VP Project(Vec3 p)
        {
            Vec3 d = p - _o;
            return new VP(d.Dot(_x), d.Dot(_y), d.Dot(_z));
        }
        private VP Project(PointDto p) => Project(Vec3.From(p));

        /// <summary>
        /// Widens the view-space bounds only; depth is ignored, and any call marks the view as
        /// having content.
        /// </summary>
        private void Include(VP p)
        {
            _hasContent = true;
            if (p.U < _uMin) _uMin = p.U;
            if (p.U > _uMax) _uMax = p.U;
            if (p.V < _vMin) _vMin = p.V;
            if (p.V > _vMax) _vMax = p.V;
        }

        /// <summary>
        /// The global bounds feed GridBaseZ (the lowest Z) and ClipPlan (the plan extent for grid
        /// lines).
        /// </summary>
        private void IncludeGlobal(Vec3 p)
        {
            _gMin = new Vec3(Math.Min(_gMin.X, p.X), Math.Min(_gMin.Y, p.Y), Math.Min(_gMin.Z, p.Z));
            _gMax = new Vec3(Math.Max(_gMax.X, p.X), Math.Max(_gMax.Y, p.Y), Math.Max(_gMax.Z, p.Z));
        }

        private void PreparePart(SketchPart part)
        {
            // project every face; the depth range decides the part's fate
            var projectedFaces = new List<List<VP[]>>(); // every face as its projected loops, outer loop first
            // minD and maxD span every projected vertex of every loop, holes included, and drive
            // the depth and cut tests below.
            double minD = double.MaxValue, maxD = double.MinValue;
            var globals = new List<Vec3>();
            // A face whose outer loop has fewer than 3 points is skipped; a hole with fewer than 3
            // points is skipped without dropping its face.
            foreach (var f in part.Faces ?? new List<SketchFace>())
            {
                var loops = f?.Outer;
                if (loops == null || loops.Count < 3) continue;
                var f2d = new List<VP[]>();
                foreach (var loop in new[] { f!.Outer }.Concat(f.Holes ?? new List<List<PointDto>>()))
                {
                    if (loop == null || loop.Count < 3) continue;
                    var projected = loop.Select(p => { Vec3 g = Vec3.From(p); globals.Add(g); return Project(g); }).ToArray();
                    foreach (var p in projected) { minD = Math.Min(minD, p.D); maxD = Math.Max(maxD, p.D); }
                    f2d.Add(projected);
                }
                if (f2d.Count > 0) projectedFaces.Add(f2d);
            }
            if (projectedFaces.Count == 0)
            {
                _omitted.Add(new SketchOmitted { Id = part.Id, Label = part.Label, Reason = "no geometry (no faces)" });
                return;
            }

            // part entirely in front of the view (nearer the viewer) or beyond its depth: omitted wholly
            if (_view.DepthFront is double front && minD > front + 1)
            {
                _omitted.Add(new SketchOmitted { Id = part.Id, Label = part.Label, Reason = "wholly in front of the view (nearer the viewer than " + SketchRenderer.MmText(front) + " mm from the view plane)" });
                return;
            }
            if (_view.DepthBehind is double back && maxD < -back - 1)
            {
                _omitted.Add(new SketchOmitted { Id = part.Id, Label = part.Label, Reason = "beyond the view depth (more than " + SketchRenderer.MmText(back) + " mm behind the view plane)" });
                return;
            }

            // cut plane: classify
            string state = "visible";
            // With a cut: a part reaching more than 1 mm past both sides is cut (one of kind
            // cutter is drawn as visible instead); one reaching more than 1 mm in front but not 1
            // mm behind is dropped; the rest lie behind or within 1 mm of the plane and become
            // beyond when BeyondLighter is on. E.g. D from -400 to +0.5 is beyond.
            if (_view.Cut)
            {
                if (minD < -1 && maxD > 1) state = string.Equals(part.Kind, "cutter", StringComparison.OrdinalIgnoreCase) ? "visible" : "cut";
                else if (minD > -1 && maxD > 1) { _omitted.Add(new SketchOmitted { Id = part.Id, Label = part.Label, Reason = "wholly in front of the cut plane" }); return; }
                else if (_view.BeyondLighter) state = "beyond";
            }

            // Index is taken before the part is known to pass the frame test; a part dropped there
            // is never added, so the next part reuses the index and indices stay equal to list
            // positions.
            var ps = new PartState(part, _parts.Count, state);
            int faceStart = _faces.Count;

            // faces, clipped to behind the plane for a cut part
            double csuX = 0, csuY = 0, csuZ = 0; int csc = 0;
            // The centroid is the plain mean of the outer-loop vertices of all faces in view
            // coordinates (u, v, d stored as X, Y, Z), taken before any clipping; Orient uses it
            // to turn each face normal outward.
            foreach (var f2 in projectedFaces) foreach (var poly in f2[0]) { csuX += poly.U; csuY += poly.V; csuZ += poly.D; csc++; }
            ps.Centroid = csc == 0 ? new Vec3(0, 0, 0) : new Vec3(csuX / csc, csuY / csc, csuZ / csc);
            foreach (var loopsRaw in projectedFaces)
            {
                var loops = loopsRaw;
                if (state == "cut")
                {
                    // Each loop is clipped on its own, so holes stay holes; loops reduced below 3
                    // points vanish, and a face with no loop left is dropped.
                    loops = loops.Select(ClipBehind).Where(l => l.Length >= 3).ToList();
                    if (loops.Count == 0) continue;
                }
                var face = VFace.Create(ps.Index, loops, false);
                // Create returns null for an outer loop that fits no plane; such a face is neither
                // drawn nor occludes.
                if (face == null) continue;
                face.Orient(ps.Centroid);
                ps.FaceIndices.Add(_faces.Count);
                _faces.Add(face);
            }

            // cut faces: the section polygon on the plane
            if (state == "cut")
            {
                // Section loops from the scene are preferred and flattened onto D = 0; without
                // them the section is traced from where the unclipped faces cross the plane.
                var section = part.SectionLoops != null && part.SectionLoops.Count > 0
                    ? part.SectionLoops.Where(l => l != null && l.Count >= 3).Select(l => l.Select(Project).Select(p => new VP(p.U, p.V, 0)).ToArray()).ToList()
                    : SliceAtPlane(projectedFaces);
                ps.Section = section.Where(l => l.Length >= 3).ToList();
                if (ps.Section.Count == 0)
                    _notes.Add(Name(part) + ": crosses the cut plane but its section could not be traced; drawn without hatching.");
                else
                {
                    // The cap is a flat face at D = 0 facing the viewer: it hides edges behind the
                    // section, while DrawFills skips it and BuildEdges takes none of its edges,
                    // since DrawSections outlines the section.
                    var cap = VFace.Create(ps.Index, ps.Section, true);
                    if (cap != null) { ps.FaceIndices.Add(_faces.Count); _faces.Add(cap); }
                }
            }

            // Only in the second preparation, with a frame set: a part whose kept faces miss the
            // frame loses the faces it just appended, which RemoveRange can cut off because they
            // are the last ones in _faces.
            if (_frame is { } keptFrame && !keptFrame.Intersects(Extent2(ps)))
            {
                _faces.RemoveRange(faceStart, _faces.Count - faceStart);
                _omitted.Add(new SketchOmitted { Id = part.Id, Label = part.Label, Reason = "outside the section frame" });
                return;
            }

            // content bounds over the kept faces
            foreach (int fi in ps.FaceIndices)
                foreach (var loop in _faces[fi].Loops)
                    foreach (var p in loop) Include(p);
            foreach (var g in globals) IncludeGlobal(g);

            // outline / crease edges
            BuildEdges(ps);

            // anchor for the leader
            ps.Anchor = AnchorOf(ps);
            // Cut parts keep their section centroid as flag point even under a frame; other parts
            // are moved into the frame by FramedAnchor.
            if (_frame is { } frame && ps.State != "cut") ps.Anchor = FramedAnchor(ps, frame);

            _parts.Add(ps);
        }

        /// <summary>
        /// Gives "label (id)" for notes, or the id alone when the part has no label.
        /// </summary>
        private static string Name(SketchPart part) => string.IsNullOrEmpty(part.Label) ? part.Id : part.Label + " (" + part.Id + ")";

        /// <summary>Keep the half-space behind the plane (depth <= 0), intersecting the edges that cross it — the cut shape of one face loop.</summary>
        private static VP[] ClipBehind(VP[] loop)
        {
            // One pass of polygon clipping against the plane D = 0: inside vertices are kept, and
            // each edge that crosses adds its crossing point. E.g. a at D = 2 and b at D = -2 give
            // t = 0.5, so the point halfway between them is added at D = 0, and b follows on the
            // next step.
            var result = new List<VP>();
            for (int i = 0; i < loop.Length; i++)
            {
                VP a = loop[i], b = loop[(i + 1) % loop.Length];
                bool ina = a.D <= 0, inb = b.D <= 0;
                if (ina) result.Add(a);
                if (ina != inb)
                {
                    double t = a.D / (a.D - b.D);
                    result.Add(new VP(a.U + (b.U - a.U) * t, a.V + (b.V - a.V) * t, 0));
                }
            }
            return result.ToArray();
        }

        /// <summary>The section of a solid with the view plane (depth 0), as closed polygons chained from the segments where its faces cross it.</summary>
        private static List<VP[]> SliceAtPlane(List<List<VP[]>> faces)
        {
            // segments of the intersection: each face's crossing points, sorted along their longer spread and paired
            var segs = new List<(VP A, VP B)>();
            foreach (var loopsRaw in faces)
            {
                var pts = new List<VP>();
                foreach (var loop in loopsRaw)
                    for (int i = 0; i < loop.Length; i++)
                    {
                        VP a = loop[i], b = loop[(i + 1) % loop.Length];
                        bool inA = a.D > 0, inB = b.D > 0;
                        if (inA != inB)
                        {
                            double t = a.D / (a.D - b.D);
                            pts.Add(new VP(a.U + (b.U - a.U) * t, a.V + (b.V - a.V) * t, 0));
                        }
                    }
                if (pts.Count < 2) continue;
                if (pts.Max(c => c.U) - pts.Min(c => c.U) >= pts.Max(c => c.V) - pts.Min(c => c.V))
                    pts = pts.OrderBy(c => c.U).ThenBy(c => c.V).ToList();
                else
                    pts = pts.OrderBy(c => c.V).ThenBy(c => c.U).ToList();
                for (int i = 0; i + 1 < pts.Count; i += 2)
                    if (Dist(pts[i], pts[i + 1]) > 1e-6) segs.Add((pts[i], pts[i + 1]));
            }

            // chain the segments end to end into polygons
            var loops = new List<VP[]>();
            var used = new bool[segs.Count];
            for (int start = 0; start < segs.Count; start++)
            {
                if (used[start]) continue;
                used[start] = true;
                var chain = new List<VP> { segs[start].A, segs[start].B };
                for (int guard = 0; guard < segs.Count + 2; guard++)
                {
                    VP tail = chain[chain.Count - 1];
                    if (chain.Count > 2 && Dist(tail, chain[0]) < 5e-2)
                    {
                        chain.RemoveAt(chain.Count - 1);
                        break;
                    }
                    bool extended = false;
                    for (int i = 0; i < segs.Count && !extended; i++)
                    {
                        if (used[i]) continue;
                        if (Dist(segs[i].A, tail) < 5e-2) { chain.Add(segs[i].B); used[i] = true; extended = true; }
                        else if (Dist(segs[i].B, tail) < 5e-2) { chain.Add(segs[i].A); used[i] = true; extended = true; }
                    }
                    if (!extended) break;
                }
                if (chain.Count >= 3) loops.Add(chain.ToArray());
            }
            return loops;
        }

        /// <summary>
        /// Distance in the view plane only; depth is ignored.
        /// </summary>
        private static double Dist(VP a, VP b) => Math.Sqrt((a.U - b.U) * (a.U - b.U) + (a.V - b.V) * (a.V - b.V));

        /// <summary>Outline and crease edges of a part, keyed by their rounded endpoints; edges lying in the cut plane are dropped.</summary>
        private void BuildEdges(PartState ps)
        {
            // Each loop edge is keyed by its endpoints rounded to 0.01 mm, ordered by Compare so
            // a-to-b and b-to-a share a key. The first face to use an edge is F1, a second
            // different face becomes F2, and any later faces are ignored.
            var map = new Dictionary<(long, long, long, long, long, long), EdgeRec>();
            foreach (int fi in ps.FaceIndices)
            {
                var face = _faces[fi];
                if (face.Cap) continue;
                foreach (var loop in face.Loops)
                    for (int i = 0; i < loop.Length; i++)
                    {
                        VP a = loop[i], b = loop[(i + 1) % loop.Length];
                        if (ps.State == "cut" && Math.Abs(a.D) < 1e-6 && Math.Abs(b.D) < 1e-6) continue; // in the cut plane: the section outline draws it
                        var ka = Key(a);
                        var kb = Key(b);
                        if (ka.Item1 == kb.Item1 && ka.Item2 == kb.Item2 && ka.Item3 == kb.Item3) continue;
                        var key = Compare(ka, kb) <= 0 ? (ka.Item1, ka.Item2, ka.Item3, kb.Item1, kb.Item2, kb.Item3)
                                                       : (kb.Item1, kb.Item2, kb.Item3, ka.Item1, ka.Item2, ka.Item3);
                        if (map.TryGetValue(key, out var e))
                        {
                            if (e.F2 < 0 && e.F1 != fi) e.F2 = fi;
                        }
                        else map[key] = new EdgeRec(a, b, fi);
                    }
            }
            // An edge with one face is always kept as an outline, such as the rim a cut leaves. An
            // edge between two faces is dropped when they are within 1°, or within 25° with both
            // normals on the same side in depth. E.g. facets 10° apart that both face the viewer
            // merge, while a gentle turn from a facet facing the viewer to one facing away is
            // kept, which draws a curved surface's silhouette.
            foreach (var e in map.Values)
            {
                if (e.F2 >= 0)
                {
                    Vec3 n1 = _faces[e.F1].Outward, n2 = _faces[e.F2].Outward;
                    double c = Math.Abs(n1.Dot(n2));
                    if (c > Coplanar || (c > Smooth && Math.Sign(Math.Round(n1.Z, 6)) == Math.Sign(Math.Round(n2.Z, 6)))) continue; // flat or a gentle turn: not a crease
                }
                ps.Edges.Add(e);
            }
        }

        /// <summary>
        /// E.g. (10.004, 5, 0) becomes (1000, 500, 0), so endpoints that differ only by float noise
        /// below 0.005 mm usually share a key.
        /// </summary>
        private static (long, long, long) Key(VP p) => ((long)Math.Round(p.U * 100), (long)Math.Round(p.V * 100), (long)Math.Round(p.D * 100));
        private static int Compare((long, long, long) a, (long, long, long) b)
        {
            int c = a.Item1.CompareTo(b.Item1); if (c != 0) return c;
            c = a.Item2.CompareTo(b.Item2); return c != 0 ? c : a.Item3.CompareTo(b.Item3);
        }

        /// <summary>A flag point of the part: the centroid of a cut part's largest section loop, a reference line's mid-length point, or the centre of the part's outline bounds.</summary>
        private (double U, double V) AnchorOf(PartState ps)
        {
            // The absolute area picks the largest section loop whatever its winding.
            if (ps.State == "cut" && ps.Section.Count > 0)
                return Centroid(ps.Section.OrderByDescending(l => Math.Abs(Area(l))).First());
            var line = ps.Source.ReferenceLine;
            if (line != null && line.Count >= 2)
            {
                var polyline = line.Select(Project).ToList();
                double total = 0;
                for (int i = 1; i < polyline.Count; i++) total += Dist(polyline[i - 1], polyline[i]);
                if (total > 1.0)
                {
                    // E.g. a reference line of two legs, 300 and 700 mm on screen: remaining 500
                    // passes the first leg, leaving 200, so the point lies 200/700 of the way
                    // along the second leg.
                    double remaining = total / 2;
                    for (int i = 1; i < polyline.Count; i++)
                    {
                        double d = Dist(polyline[i - 1], polyline[i]);
                        if (remaining <= d)
                        {
                            double t = d < 1e-9 ? 0 : remaining / d;
                            return (polyline[i - 1].U + (polyline[i].U - polyline[i - 1].U) * t, polyline[i - 1].V + (polyline[i].V - polyline[i - 1].V) * t);
                        }
                        remaining -= d;
                    }
                }
            }
            // bounds centre over the part's outline
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            foreach (int fi in ps.FaceIndices) foreach (var loop in _faces[fi].Loops) foreach (var p in loop)
                {
                    u0 = Math.Min(u0, p.U); u1 = Math.Max(u1, p.U); v0 = Math.Min(v0, p.V); v1 = Math.Max(v1, p.V);
                }
            return ((u0 + u1) / 2, (v0 + v1) / 2);
        }

        /// <summary>
        /// Shoelace formula: positive for a counter-clockwise loop in (u, v), negative for
        /// clockwise; e.g. the square (0,0), (10,0), (10,10), (0,10) gives 100.
        /// </summary>
        private static double Area(VP[] loop)
        {
            double s = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                VP a = loop[i], b = loop[(i + 1) % loop.Length];
                s += a.U * b.V - b.U * a.V;
            }
            return s / 2;
        }

        /// <summary>
        /// Polygon centroid weighting each edge by its cross term; dividing by 6 times the signed
        /// area makes the winding cancel. A loop of near-zero area falls back to the mean of its
        /// vertices.
        /// </summary>
        private static (double U, double V) Centroid(VP[] loop)
        {
            double a = Area(loop);
            if (Math.Abs(a) < 1e-9) return (loop.Average(p => p.U), loop.Average(p => p.V));
            double cu = 0, cv = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                VP p = loop[i], q = loop[(i + 1) % loop.Length];
                double w = p.U * q.V - q.U * p.V;
                cu += (p.U + q.U) * w;
                cv += (p.V + q.V) * w;
            }
            return (cu / (6 * a), cv / (6 * a));
        }

        // ----------------------------------------------------------------- bolts / welds

        internal sealed class BoltState
        {
            /// <summary>
            /// P is the bolt centre in view coordinates and Axis its unit axis in the view frame
            /// (u, v, d as X, Y, Z) or null; Length is the shank length used for drawing. Beyond
            /// selects the grey-green pen, and DrawBolts writes Hidden.
            /// </summary>
            public BoltState(SketchBolt bolt, VP p, Vec3? axis, double length, bool beyond)
            { Bolt = bolt; P = p; Axis = axis; Length = length; Beyond = beyond; }
            public SketchBolt Bolt { get; }
            public VP P { get; }
            public Vec3? Axis { get; }
            public double Length { get; }
            public bool Beyond { get; }
            public bool Hidden { get; set; }
        }

        internal sealed class WeldState
        {
            /// <summary>
            /// DrawWelds sets AnyVisible when any piece's midpoint is unoccluded; PrepareWelds sets
            /// Anchor only when a frame is kept. DrawLabels lists a weld only when both are set.
            /// </summary>
            public WeldState(SketchWeld weld, VP[] points) { Weld = weld; Points = points; }
            public SketchWeld Weld { get; }
            public VP[] Points { get; }
            public bool AnyVisible { get; set; }
            public VP? Anchor { get; set; }
        }

        private void PrepareBolts()
        {
            if (!_options.Bolts)
            {
                if (_scene.Bolts.Count > 0) _notes.Add(string.Format(CultureInfo.InvariantCulture, "{0} bolt(s) not drawn (show.bolts=false).", _scene.Bolts.Count));
                return;
            }
            int depthOut = 0, outsideFrame = 0;
            foreach (var b in _scene.Bolts)
            {
                VP p = Project(b.Position);
                // The axis is re-expressed in the view frame by dotting it with the three view
                // axes and normalising, so its Z tells how nearly it points along the line of
                // sight.
                Vec3? axis = b.Axis == null ? (Vec3?)null : new Vec3(Vec3.From(b.Axis).Dot(_x), Vec3.From(b.Axis).Dot(_y), Vec3.From(b.Axis).Dot(_z)).Normalized();
                // Without a positive length the shank is drawn 3 diameters long, e.g. 60 mm for
                // diameter 20; a diameter below 1 counts as 1 here.
                double length = b.Length is { } l && l > 0 ? l : 3.0 * Math.Max(b.Diameter, 1);
                // Only the bolt centre is tested: a bolt is dropped when it lies more than 1 mm in
                // front of the cut plane or past either depth limit.
                if (_view.Cut && p.D > 1) { depthOut++; continue; }
                if (_view.DepthFront is double front2 && p.D > front2 + 1) { depthOut++; continue; }
                if (_view.DepthBehind is double back3 && p.D < -back3 - 1) { depthOut++; continue; }
                if (_frame is { } frame)
                {
                    // the diameter plus half the shank as seen bounds what the bolt covers in the drawing
                    double diameter = Math.Max(b.Diameter, 1), spanU = axis is { } v ? length / 2 * Math.Sqrt(v.X * v.X + v.Y * v.Y) : 0;
                    // E.g. diameter 20 and length 60 with an axis whose in-plane part is 0.8:
                    // footprint = 20 + 30 x 0.8 = 44 mm on each side of the centre.
                    double footprint = diameter + spanU;
                    if (!frame.Intersects(new Rect2(p.U - footprint, p.V - footprint, p.U + footprint, p.V + footprint))) { outsideFrame++; continue; }
                }
                _bolts.Add(new BoltState(b, p, axis, length, _view.Cut && p.D < -1 && _view.BeyondLighter));
                // bounds: both ends of the shank, grown by the diameter
                foreach (double t in new[] { -0.5, 0.5 })
                {
                    Vec3 e = axis is { } v ? new Vec3(p.U, p.V, p.D) + v * (length * t) : new Vec3(p.U, p.V, p.D);
                    // Both shank ends are grown by the full diameter, not the radius, in u and v.
                    Include(new VP(e.X - b.Diameter, e.Y - b.Diameter, e.Z));
                    Include(new VP(e.X + b.Diameter, e.Y + b.Diameter, e.Z));
                }
            }
            if (depthOut > 0) _notes.Add(string.Format(CultureInfo.InvariantCulture, "{0} bolt(s) lie outside the view's depth (or in front of the cut plane) and are not drawn.", depthOut));
            if (outsideFrame > 0) _notes.Add(string.Format(CultureInfo.InvariantCulture, "{0} bolt(s) lie outside the section frame and are not drawn.", outsideFrame));
        }

        private void PrepareWelds()
        {
            if (!_options.Welds)
            {
                if (_scene.Welds.Count > 0) _notes.Add(string.Format(CultureInfo.InvariantCulture, "{0} weld(s) not drawn (show.welds=false).", _scene.Welds.Count));
                return;
            }
            foreach (var w in _scene.Welds)
            {
                // A weld needs at least two points to form a piece.
                if (w.Points == null || w.Points.Count < 2) { _omitted.Add(new SketchOmitted { Id = w.Id, Label = w.Label, Reason = "weld without geometry" }); continue; }
                VP[] pts = w.Points.Select(Project).ToArray();
                double minD = pts.Min(p => p.D), maxD = pts.Max(p => p.D);
                // Only the weld's own points are tested: it is dropped when all of them lie more
                // than 1 mm in front of the cut plane or past DepthFront, or all lie more than 1
                // mm past DepthBehind.
                if ((_view.Cut && minD > 1) || (_view.DepthFront is double f && minD > f + 1) || (_view.DepthBehind is double bk && maxD < -bk - 1))
                { _omitted.Add(new SketchOmitted { Id = w.Id, Label = w.Label, Reason = "outside the view's depth" }); continue; }
                var state = new WeldState(w, pts);
                if (_frame is { } frame)
                {
                    // the longest piece inside the frame anchors the symbol; a weld wholly outside it is left out
                    double best = -1;
                    // Each piece is clipped to the frame, and the midpoint of the longest clipped
                    // piece becomes the anchor; best starts at -1 so even a zero-length piece
                    // inside the frame keeps the weld.
                    for (int i = 0; i + 1 < pts.Length; i++)
                    {
                        if (!ClipToRect(pts[i], pts[i + 1], frame, out var q0, out var q1)) continue;
                        if (Dist(q0, q1) > best) { best = Dist(q0, q1); state.Anchor = Lerp(q0, q1, 0.5); }
                    }
                    if (best < 0) { _omitted.Add(new SketchOmitted { Id = w.Id, Label = w.Label, Reason = "outside the section frame" }); continue; }
                }
                _welds.Add(state);
                // Every point widens the bounds, including points outside a frame; FrameOnCutParts
                // then resets the bounds to the frame.
                foreach (var p in pts) Include(p);
            }
        }

        // ------------------------------------------------------------- depth test / cells

        internal sealed class VFace
        {
            /// <summary>
            /// Loops in view coordinates, outer loop first; Contains applies the even-odd rule over
            /// all of them, so holes need no special winding.
            /// </summary>
            public List<VP[]> Loops { get; private set; } = new List<VP[]>();
            public int Part { get; private set; }
            /// <summary>Plane fit: A, B, C = unit normal components, K = the normal dotted with the face's mean point; depth = (K - A*u - B*v) / C.</summary>
            public double A { get; private set; }
            public double B { get; private set; }
            public double C { get; private set; }
            public double K { get; private set; }
            /// <summary>View-coordinate bounds over all the face's loops: occlusion tests read only faces the point can be in.</summary>
            public double UMin { get; private set; }
            public double UMax { get; private set; }
            public double VMin { get; private set; }
            public double VMax { get; private set; }
            /// <summary>Depth range over the face's loops, for the early reject.</summary>
            public double DMin { get; private set; }
            public double DMax { get; private set; }
            public double MeanD { get; private set; }
            public bool Cap { get; private set; }
            public Vec3 Outward { get; private set; }
            public bool Occludes => Math.Abs(C) > 1e-4; // a face seen edge-on hides nothing

            /// <summary>
            /// The normal comes from Newell's method over the outer loop, with components in (u, v,
            /// d), so C is its part along the line of sight. K is taken at the mean of all loop
            /// points, holes included.
            /// </summary>
            public static VFace? Create(int part, List<VP[]> loops, bool cap)
            {
                if (loops.Count == 0 || loops[0].Length < 3) return null;
                double nx = 0, ny = 0, nz = 0;
                VP[] outer = loops[0];
                for (int i = 0; i < outer.Length; i++)
                {
                    VP a = outer[i], b = outer[(i + 1) % outer.Length];
                    nx += (a.V - b.V) * (a.D + b.D);
                    ny += (a.D - b.D) * (a.U + b.U);
                    nz += (a.U - b.U) * (a.V + b.V);
                }
                // A cap's plane is forced to face the viewer: A = B = 0, C = 1, and K = 0 because
                // its points lie at D = 0.
                Vec3 n = cap ? new Vec3(0, 0, 1) : new Vec3(nx, ny, nz);
                if (!cap && n.Length < 1e-9) return null; // a sliver or collinear loop fits no plane
                n = n.Normalized();
                var allLoops = loops.SelectMany(l => l).ToList();
                double cu = allLoops.Average(p => p.U), cv = allLoops.Average(p => p.V), cd = allLoops.Average(p => p.D);
                var c = new VP[allLoops.Count];
                for (int i = 0; i < allLoops.Count; i++) c[i] = allLoops[i];
                var centroid = new Vec3(cu, cv, cd);
                return new VFace
                {
                    Part = part, Loops = loops,
                    A = n.X, B = n.Y, C = n.Z, K = n.Dot(centroid),
                    UMin = c.Min(p => p.U), UMax = c.Max(p => p.U), VMin = c.Min(p => p.V), VMax = c.Max(p => p.V),
                    DMin = c.Min(p => p.D), DMax = c.Max(p => p.D), MeanD = cd,
                    Cap = cap, Outward = n
                };
            }

            /// <summary>
            /// Only Outward flips; A, B, C and K stay as fitted, so DepthAt is unchanged. E.g. with
            /// the part centroid at d = -50, a face centred at d = 0 and Outward (0,0,-1) gives
            /// (0,0,50)·(0,0,-1) &lt; 0, so Outward becomes (0,0,1).
            /// </summary>
            public void Orient(Vec3 partCentroid)
            {
                // point the normal away from the part's centroid
                VP[] loop = Loops[0];
                Vec3 c = new Vec3(loop.Average(p => p.U), loop.Average(p => p.V), loop.Average(p => p.D));
                if ((c - partCentroid).Dot(Outward) < 0) Outward = -Outward;
            }

            /// <summary>
            /// Solves A·u + B·v + C·d = K for d; only faces with |C| &gt; 1e-4 reach it, since only
            /// those are registered in the grid. E.g. normal (0, 0.6, 0.8) and K = 8 give d = (8 -
            /// 6) / 0.8 = 2.5 at v = 10.
            /// </summary>
            public double DepthAt(double u, double v) => (K - A * u - B * v) / C;

            /// <summary>Even-odd containment of (u,v) in the loops (holes included), clear of the edges by <paramref name="tol"/> (so a point on an edge or a vertex does not count as covered).</summary>
            public bool Contains(double u, double v, double tol)
            {
                // Ray casting toward +u: each edge that straddles v and crosses to the right of u
                // flips the state, over outer loop and holes alike, so a point in a hole ends
                // outside. The edge-distance pass runs only for points found inside.
                bool inside = false;
                foreach (var loop in Loops)
                {
                    int j = loop.Length - 1;
                    for (int i = 0; i < loop.Length; i++)
                    {
                        VP a = loop[i], b = loop[j];
                        if ((a.V > v) != (b.V > v) && u < (b.U - a.U) * (v - a.V) / (b.V - a.V) + a.U) inside = !inside;
                        j = i;
                    }
                }
                if (!inside) return false;
                foreach (var loop in Loops)
                {
                    int j = loop.Length - 1;
                    for (int i = 0; i < loop.Length; i++) { if (SegmentDistance(u, v, loop[j], loop[i]) < tol) return false; j = i; }
                }
                return true;
            }

            /// <summary>
            /// Projects the point onto the segment, clamps the parameter to [0, 1] and measures to
            /// that point; a zero-length segment measures to its start.
            /// </summary>
            private static double SegmentDistance(double u, double v, VP a, VP b)
            {
                double du = b.U - a.U, dv = b.V - a.V;
                double len2 = du * du + dv * dv;
                double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((u - a.U) * du + (v - a.V) * dv) / len2));
                double cu = a.U + du * t - u, cv = a.V + dv * t - v;
                return Math.Sqrt(cu * cu + cv * cv);
            }
        }

        /// <summary>Register each occluding face in the grid cells its view bounds cover.</summary>
        private void BuildCells()
        {
            // E.g. content 6400 mm wide gives 100 mm cells, so a face spanning u = 250..420 is
            // registered in cells 2 to 4 along u, for each v cell its range covers. Cells no face
            // touches stay null.
            _gridN = 64;
            _cells = new List<int>[_gridN * _gridN];
            _cellU = Math.Max((_uMax - _uMin) / _gridN, 1e-6);
            _cellV = Math.Max((_vMax - _vMin) / _gridN, 1e-6);
            for (int fi = 0; fi < _faces.Count; fi++)
            {
                var face = _faces[fi];
                if (!face.Occludes) continue; // seen edge-on: blocks nothing behind it
                var (u0, v0) = Cell(face.UMin, face.VMin);
                var (u1, v1) = Cell(face.UMax, face.VMax);
                for (int u = u0; u <= u1; u++) for (int v = v0; v <= v1; v++)
                    {
                        int idx = u * _gridN + v;
                        (_cells[idx] ?? (_cells[idx] = new List<int>())).Add(fi);
                    }
            }
        }

        /// <summary>
        /// Points outside the bounds clamp to the border cells, so a face reaching past the content
        /// is still registered at the edge.
        /// </summary>
        private (int U, int V) Cell(double u, double v)
        {
            int cu = (int)Math.Floor((u - _uMin) / _cellU), cv = (int)Math.Floor((v - _vMin) / _cellV);
            return (Math.Max(0, Math.Min(_gridN - 1, cu)), Math.Max(0, Math.Min(_gridN - 1, cv)));
        }

        /// <summary>
        /// True when a face other than <paramref name="exA"/> and <paramref name="exB"/> lies more than <paramref name="eps"/>
        /// nearer the viewer than the point (u,v,d) and covers (u,v) clear of its edges by <paramref name="insideTol"/>.
        /// </summary>
        private bool Occluded(double u, double v, double d, int exA, int exB, double insideTol, double eps)
        {
            // Nearer means larger depth, since D grows toward the viewer. Cheap checks run first:
            // the face's whole depth range, then its bounds, then its plane depth at (u, v), and
            // only then the polygon test.
            if (u < _uMin || u > _uMax || v < _vMin || v > _vMax) return false;
            var (cu, cv) = Cell(u, v);
            var list = _cells[cu * _gridN + cv];
            if (list == null) return false;
            foreach (int fi in list)
            {
                // exA and exB are the tested edge's own faces; bolts and welds pass -1, so any
                // face may hide them.
                if (fi == exA || fi == exB) continue;
                var f = _faces[fi];
                if (f.DMax <= d + eps) continue; // no part of the face is nearer than the point
                if (u < f.UMin || u > f.UMax || v < f.VMin || v > f.VMax) continue;
                if (f.DepthAt(u, v) <= d + eps) continue;
                if (f.Contains(u, v, insideTol)) return true;
            }
            return false;
        }

        // --------------------------------------------------------------- layout / fit

        private int DimTiers(string side) => _scene.Dimensions.Where(d => string.Equals(
                                                                string.Equals(d.Direction, "vertical", StringComparison.OrdinalIgnoreCase)
                                                                    ? (string.Equals(d.Side, "left", StringComparison.OrdinalIgnoreCase) ? "left" : "right")
                                                                    : (string.Equals(d.Side, "top", StringComparison.OrdinalIgnoreCase) ? "top" : "bottom"),
                                                                side, StringComparison.OrdinalIgnoreCase))
                                                            .Select(d => d.Tier + 1).DefaultIfEmpty(0).Max();

        /// <summary>Left/top/right/bottom margins in px: room for the title and footer, grid bubbles, level marks and each side's dimension tiers.</summary>
        private void Margins(bool decorations)
        {
            // Grids reserve a top band for bubbles in every view and side bands except in
            // elevations, where grid lines run vertically with one bubble on top. Levels reserve
            // 150 px on the left only in elevations.
            bool grids = _options.Grids && _scene.GridLines.Count > 0;
            bool levels = _options.Levels && _scene.Levels.Count > 0 && _elevationLike;
            bool topBubbles = grids, sideBubbles = grids && !_elevationLike;
            int titleBand = decorations ? 34 : 22;
            int bottomBand = decorations ? 74 : 8;
            int leftBand = 14 + (levels ? 150 : 0) + (sideBubbles ? 34 : 0);
            int rightBand = 14 + (sideBubbles ? 34 : 0);
            // DimTiers gives 1 + the highest tier on a side; vertical chains count as right unless
            // their side is left, horizontal ones as bottom unless top. E.g. tiers 0 and 2 on the
            // left reserve 3 x 44 = 132 px, matching the spacing DrawDimensions uses.
            _top = titleBand + (topBubbles ? 34 : 0) + DimTiers("top") * 28;
            _bottom = bottomBand + (sideBubbles ? 34 : 0) + DimTiers("bottom") * 28;
            _left = leftBand + DimTiers("left") * 44;
            _right = rightBand + DimTiers("right") * 44;
        }

        /// <summary>
        /// Pixels per millimetre that fit the content on both axes; e.g. a 1200 px width with 28 px
        /// of side margins leaves 1172 px, so 5000 mm of content gives 0.2344 px/mm unless the
        /// height is tighter. Each available size is at least 50 px.
        /// </summary>
        public double FitScale(int width, int maxHeight)
        {
            Margins(_options.Decorations);
            double cw = Math.Max(_uMax - _uMin, 1), ch = Math.Max(_vMax - _vMin, 1);
            double availW = Math.Max(50, width - _left - _right), availH = Math.Max(50, maxHeight - _top - _bottom);
            return Math.Min(availW / cw, availH / ch);
        }

        /// <summary>
        /// The width is the fixed one or the scaled content plus margins. Both sizes are clamped:
        /// width to 640..3200 px with decorations (160..3200 without), height to at least 320 px
        /// (120 without) and at most maxHeight.
        /// </summary>
        public (int W, int H) Size(double scale, int? fixedWidth, int maxHeight)
        {
            Margins(_options.Decorations);
            double cw = (_uMax - _uMin) * scale, ch = (_vMax - _vMin) * scale;
            int w = fixedWidth ?? (int)Math.Ceiling(cw + _left + _right);
            int minWidth = _options.Decorations ? 640 : 160, minHeight = _options.Decorations ? 320 : 120;
            int h = (int)Math.Ceiling(ch + _top + _bottom);
            return (Math.Max(minWidth, Math.Min(3200, w)), Math.Max(minHeight, Math.Min(Math.Max(maxHeight, minHeight), h)));
        }

        // world->screen mapping (set per draw): view-mm u right, v up, origin at (_ox,_oy), scale _s
        private float PX(double u) => (float)(_ox + (u - _uMin) * _s);
        /// <summary>
        /// Screen y grows downward, so v is measured down from _vMax; PX and PY map u = _uMin, v =
        /// _vMax to (_ox, _oy).
        /// </summary>
        private float PY(double v) => (float)(_oy + (_vMax - v) * _s);
        private PointF P(double u, double v) => new PointF(PX(u), PY(v));
        private PointF P(VP p) => new PointF(PX(p.U), PY(p.V));

        // ------------------------------------------------------------------- pixel

        public static void Setup(Graphics g)
        {
            // Turns on anti-aliased shapes, grid-fitted anti-aliased text, half-pixel offsets and
            // bicubic image scaling for this Graphics.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        }

        /// <summary>Draws everything onto <paramref name="g"/> (background and outputs are the caller's); records legend entries, ink cost and omissions along the way.</summary>
        public void Draw(Graphics g, Rectangle area, double scale, bool decorations)
        {
            // Margins are recomputed because decorations may differ from the FitScale call; the
            // content is centred in the space left over and is never shifted left or up when it is
            // larger than that space.
            Margins(decorations);
            _s = scale;
            double cw = (_uMax - _uMin) * scale, ch = (_vMax - _vMin) * scale;
            int availW = area.Width - _left - _right, availH = area.Height - _top - _bottom;
            _ox = area.X + _left + Math.Max(0, (availW - cw) / 2);
            _oy = area.Y + _top + Math.Max(0, (availH - ch) / 2);
            // _occupied, _items and the ink map are reset here, so each Draw starts placement on
            // an empty page.
            _occupied.Clear(); _items.Clear();
            InkReset(area);

            using (var footnote = new Font(FontName, 12, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var label = new Font(FontName, 11, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var bubble = new Font(FontName, 12, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var title = new Font(FontName, 14, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                var state = g.Save();
                g.SetClip(area);
                var content = new RectangleF((float)_ox, (float)_oy, (float)cw, (float)ch);

                // Levels and grids come first so parts paint over them, and their ink is recorded
                // before labels are placed.
                DrawLevels(g, label, content, area);
                DrawGrids(g, bubble, content, area);

                // the objects, clipped to the frame when there is one
                var restore = g.Save();
                // Only the objects are clipped to the frame, grown by 1 px; levels, grids and
                // dimensions may reach into the margins.
                if (_frame != null) g.SetClip(RectangleF.Inflate(content, 1, 1), CombineMode.Intersect);
                DrawFills(g);
                DrawSections(g);
                var stats = DrawEdges(g);
                DrawBolts(g);
                DrawWelds(g);
                g.Restore(restore);
                if (_frame != null) using (var border = new Pen(Color.FromArgb(185, 185, 185), 1)) g.DrawRectangle(border, content.X - 1, content.Y - 1, content.Width + 2, content.Height + 2);

                // Dimensions and labels come after the objects because label placement reads the
                // ink map and occupied boxes that every earlier step filled; the stats from
                // DrawEdges set each legend item's DrawnAs.
                DrawDimensions(g, label, content);
                DrawLabels(g, footnote, label, area, stats);
                if (decorations) DrawDecorations(g, title, label, area);

                g.Restore(state);
            }
        }

        /// <summary>Face fills from the farthest to the nearest, behind the edges; cut parts are hatched by DrawSections.</summary>
        private void DrawFills(Graphics g)
        {
            // Caps and faces within about 1° of edge-on (|C| ≤ 0.02) are skipped; the rest are
            // sorted by mean depth, most negative first, so nearer faces paint over farther ones.
            foreach (int fi in Enumerable.Range(0, _faces.Count).Where(i => !_faces[i].Cap && Math.Abs(_faces[i].C) > 0.02).OrderBy(i => _faces[i].MeanD).ToList())
            {
                var face = _faces[fi];
                var ps = _parts[face.Part];
                if (string.Equals(ps.Source.Kind, "cutter", StringComparison.OrdinalIgnoreCase)) continue;
                // The fill is chosen in this order: beyond, highlight, plate, member, then any
                // other kind.
                Color fill = ps.State == "beyond" ? BeyondFill : ps.Source.Highlight ? HighlightFill
                    : string.Equals(ps.Source.Kind, "plate", StringComparison.OrdinalIgnoreCase) ? PlateFill
                    : string.Equals(ps.Source.Kind, "member", StringComparison.OrdinalIgnoreCase) ? MemberFill : OtherFill;
                using (var path = PathOf(face.Loops))
                using (var brush = new SolidBrush(fill))
                    g.FillPath(brush, path);
            }
        }

        /// <summary>
        /// Loops under 3 points are left out of the path, and the caller disposes the returned
        /// path.
        /// </summary>
        private GraphicsPath PathOf(IEnumerable<VP[]> loops)
        {
            var path = new GraphicsPath(FillMode.Alternate); // even-odd, so holes are cut out
            foreach (var loop in loops)
                if (loop.Length >= 3) path.AddPolygon(loop.Select(P).ToArray());
            return path;
        }

        /// <summary>
        /// Runs after the fills so the hatched section covers the faces behind it; its outline is 2
        /// px wide and enters the ink map at full weight 10.
        /// </summary>
        private void DrawSections(Graphics g)
        {
            foreach (var ps in _parts.Where(p => p.State == "cut" && p.Section.Count > 0))
            {
                using (var path = PathOf(ps.Section))
                {
                    using (var fill = new SolidBrush(Color.White)) // white under the hatch
                        g.FillPath(fill, path);
                    using (var hatch = new HatchBrush(HatchStyle.WideUpwardDiagonal, Color.FromArgb(70, 70, 70), Color.FromArgb(235, 235, 235)))
                        g.FillPath(hatch, path);
                    using (var line = new Pen(Ink, 2) { LineJoin = LineJoin.Round })
                    {
                        g.DrawPath(line, path);
                        foreach (var loop in ps.Section)
                            for (int i = 0; i < loop.Length; i++) InkLine(P(loop[i]), P(loop[(i + 1) % loop.Length]), 10);
                    }
                }
            }
        }

        /// <summary>Edges sampled along their length: visible (solid) or behind a nearer face (dashed). Returns per-part sample counts for the legend.</summary>
        private Dictionary<int, EdgeStats> DrawEdges(Graphics g)
        {
            var stats = new Dictionary<int, EdgeStats>();
            double insideTol = 0.6 / _s; // 0.6 px in mm: a point that close to a face's edge does not count as covered
            // depth tolerance: half a millimetre, more on a very large extent
            double eps = Math.Max(0.5, Math.Max(_uMax - _uMin, _vMax - _vMin) * 1e-7);
            var visible = new List<(PartState, PointF, PointF)>();
            var hidden = new List<(PartState, PointF, PointF)>();
            foreach (var ps in _parts)
            {
                var st = new EdgeStats(); stats[ps.Index] = st;
                foreach (var e in ps.Edges)
                {
                    VP a = e.A, b = e.B;
                    // Under a frame the edge is clipped to it first, and a and b then hold the
                    // clipped ends with interpolated depth.
                    if (_frame != null && !ClipToRect(e.A, e.B, _frame.Value, out a, out b)) continue; // nothing of it inside the frame, nothing drawn
                    double screenLen = Dist(a, b) * _s;
                    if (screenLen < 0.5) continue;
                    // One sample per 3 px of screen length, from 1 to 300: a 100 px edge gets 34
                    // samples at t = 0.5/34, 1.5/34 and so on. At 0.2 px/mm insideTol is 3 mm, and
                    // eps stays 0.5 mm until the extent passes 5,000,000 mm.
                    int n = Math.Max(1, Math.Min(300, (int)Math.Ceiling(screenLen / 3)));
                    // sample the edge, then draw each run of equal visibility
                    var occ = new bool[n];
                    for (int i = 0; i < n; i++)
                    {
                        double t = (i + 0.5) / n;
                        double u = a.U + (b.U - a.U) * t, v = a.V + (b.V - a.V) * t, d = a.D + (b.D - a.D) * t;
                        occ[i] = Occluded(u, v, d, e.F1, e.F2, insideTol, eps);
                        if (occ[i]) st.Hidden++; else st.Visible++;
                    }
                    // Consecutive samples with the same state merge into one run from start/n to
                    // i/n; e.g. visible, visible, hidden with n = 3 give a solid run over [0, 2/3]
                    // and a dashed run over [2/3, 1].
                    for (int i = 0, start = 0; i <= n; i++)
                    {
                        if (i == n || occ[i] != occ[start])
                        {
                            double t0 = (double)start / n, t1 = (double)i / n;
                            var A = P(a.U + (b.U - a.U) * t0, a.V + (b.V - a.V) * t0);
                            var B = P(a.U + (b.U - a.U) * t1, a.V + (b.V - a.V) * t1);
                            (occ[start] ? hidden : visible).Add((ps, A, B));
                            start = i;
                        }
                    }
                }
            }
            // All hidden runs are drawn before any visible run, so solid lines lie on top where
            // they overlap; hidden runs enter the ink map at weight 1, and only when hidden lines
            // are shown.
            if (_options.HiddenLines)
            {
                using (var dashPen = new Pen(HiddenInk, 1) { DashPattern = new[] { 4f, 3f } })
                using (var beyondDashPen = new Pen(BeyondHiddenInk, 1) { DashPattern = new[] { 4f, 3f } })
                    foreach (var (ps, A, B) in hidden)
                    {
                        g.DrawLine(ps.State == "beyond" ? beyondDashPen : dashPen, A, B);
                        InkLine(A, B, 1);
                    }
            }
            using (var ink = new Pen(Ink, 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var beyondInk = new Pen(BeyondInk, 1.1f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var cutLine = new Pen(Color.FromArgb(170, 0, 170), 1.2f) { DashPattern = new[] { 6f, 2f, 1.5f, 2f } }) // cutting parts
                foreach (var (ps, A, B) in visible)
                {
                    // Edges of cutter parts use the magenta dash-dot pen in place of the normal
                    // ink.
                    Pen pen = string.Equals(ps.Source.Kind, "cutter", StringComparison.OrdinalIgnoreCase) ? cutLine
                              : ps.State == "beyond" ? beyondInk : ink;
                    g.DrawLine(pen, A, B);
                    InkLine(A, B, ps.State == "beyond" ? (byte)5 : (byte)10);
                }

            return stats;
        }

        private void DrawBolts(Graphics g)
        {
            if (_bolts.Count == 0) return;
            double insideTol = 0.6 / _s;
            using (var ink = new Pen(BoltInk, 1.4f))
            using (var hidden = new Pen(Color.FromArgb(130, BoltInk), 1) { DashPattern = new[] { 3f, 2f } })
            using (var shadow = new Pen(Color.FromArgb(140, 170, 150), 1)) // beyond the cut: grey-green where the green would say 'here'
            using (var centerline = new Pen(Color.FromArgb(150, BoltInk), 0.8f) { DashPattern = new[] { 8f, 2f, 2f, 2f } })
            using (var fill = new SolidBrush(Color.FromArgb(70, BoltInk)))
                foreach (var b in _bolts)
                {
                    // seen along its axis (or with no axis): a circle with a cross; otherwise the shank side-on
                    Vec3? axis = b.Axis;
                    // The radius is at least 2.5 px, e.g. diameter 20 at 0.1 px/mm would be 1 px
                    // and is drawn at 2.5 px.
                    float r = (float)Math.Max(2.5, b.Bolt.Diameter / 2.0 * _s);
                    PointF O = P(b.P);
                    // |Z| > 0.7 means the axis is within about 46° of the line of sight.
                    if (axis == null || Math.Abs(axis.Value.Z) > 0.7)
                    {
                        // The tested point is the shank end facing the viewer plus 2 mm; with no
                        // axis d is zero and the bolt centre itself is tested. The bolt counts as
                        // hidden when a face covers that point.
                        Vec3 d = axis == null ? new Vec3(0, 0, 0) : (axis.Value.Z >= 0 ? axis.Value : -axis.Value);
                        Vec3 tip = new Vec3(b.P.U, b.P.V, b.P.D) + d * (b.Length / 2 + 2);
                        b.Hidden = Occluded(tip.X, tip.Y, tip.Z, -1, -1, insideTol, 0.5);
                        bool hid = b.Hidden;
                        Pen p = b.Beyond ? shadow : hid ? hidden : ink;
                        if (!hid && !b.Beyond) g.FillEllipse(fill, O.X - r, O.Y - r, 2 * r, 2 * r);
                        g.DrawEllipse(p, O.X - r, O.Y - r, 2 * r, 2 * r);
                        float cross = r + 2.5f;
                        g.DrawLine(p, O.X - cross, O.Y, O.X + cross, O.Y);
                        g.DrawLine(p, O.X, O.Y - cross, O.X, O.Y + cross);
                        InkRect(new RectangleF(O.X - cross, O.Y - cross, 2 * cross, 2 * cross), 10);
                    }
                    else
                    {
                        // w and perp are unit vectors in the view plane, but Q steps along the
                        // unnormalised a.X and a.Y, so the shank is foreshortened by its tilt: a
                        // 100 mm bolt with a.Z = 0.6 spans 80 mm on screen.
                        Vec3 a = axis!.Value; Vec3 w = new Vec3(a.X, a.Y, 0).Normalized(); Vec3 perp = new Vec3(-w.Y, w.X, 0);
                        double half = b.Length / 2, radius = b.Bolt.Diameter / 2;
                        PointF Q(double along, double across) => P(b.P.U + a.X * along + perp.X * across, b.P.V + a.Y * along + perp.Y * across);
                        bool HiddenAt(double along)
                        {
                            // The depth is raised by radius x sqrt(1 - a.Z²), the offset toward
                            // the viewer of the nearest point on the shank's round surface.
                            double u = b.P.U + a.X * along, v = b.P.V + a.Y * along, d = b.P.D + a.Z * along + radius * Math.Sqrt(Math.Max(0, 1 - a.Z * a.Z));
                            return Occluded(u, v, d, -1, -1, insideTol, 0.5);
                        }
                        double onScreen = b.Length * _s * Math.Sqrt(a.X * a.X + a.Y * a.Y);
                        // One sample per 3 px of screen length, from 2 to 80; the whole bolt
                        // counts as hidden only when every sample is.
                        int runs = Math.Max(2, Math.Min(80, (int)Math.Ceiling(onScreen / 3)));
                        var occ = new bool[runs]; int hidCount = 0;
                        for (int i = 0; i < runs; i++) { occ[i] = HiddenAt(-half + b.Length * (i + 0.5) / runs); if (occ[i]) hidCount++; }
                        b.Hidden = hidCount == runs;
                        for (int i = 0, start = 0; i <= runs; i++)
                        {
                            if (i >= runs || occ[i] != occ[start])
                            {
                                double a0 = -half + b.Length * start / runs, a1 = -half + b.Length * i / runs;
                                PointF[] body = { Q(a0, -radius), Q(a1, -radius), Q(a1, radius), Q(a0, radius) };
                                bool runHidden = occ[start];
                                if (!runHidden && !b.Beyond) g.FillPolygon(fill, body);
                                Pen p = b.Beyond ? shadow : runHidden ? hidden : ink;
                                g.DrawLine(p, body[0], body[1]); g.DrawLine(p, body[2], body[3]);
                                if (!runHidden) { InkLine(body[0], body[1], 10); InkLine(body[2], body[3], 10); }
                                start = i;
                            }
                        }
                        // Head and nut are boxes 0.6 diameters long and 1.7 diameters across past
                        // each end, e.g. 12 x 34 mm for diameter 20; each is dashed when the
                        // sample at its end is hidden.
                        double headLen = 0.6 * b.Bolt.Diameter, headAcross = 0.85 * b.Bolt.Diameter;
                        // head and nut: a box at each end, dashed when that end of the shank is hidden
                        foreach (double edge in new[] { -half, half })
                        {
                            int sign = Math.Sign(edge);
                            bool endHidden = occ[sign < 0 ? 0 : runs - 1];
                            PointF[] bolt = { Q(edge, -headAcross), Q(edge + sign * headLen, -headAcross), Q(edge + sign * headLen, headAcross), Q(edge, headAcross) };
                            g.DrawPolygon(b.Beyond ? shadow : endHidden ? hidden : ink, bolt);
                        }
                        // centre line along the shank
                        g.DrawLine(centerline, Q(-half - headLen - 6 / _s, 0), Q(half + headLen + 6 / _s, 0));
                    }
                }
        }

        /// <summary>
        /// The ink map: one byte per 4 x 4 px cell over the draw area, holding the heaviest weight
        /// drawn there (1 to 10 in the calls here); InkCost sums it so labels settle where little
        /// is drawn.
        /// </summary>
        private int _inkW, _inkH; private Rectangle _inkArea;
        private byte[] _ink = Array.Empty<byte>();
        private void InkReset(Rectangle area) { _inkArea = area; _inkW = Math.Max(1, area.Width / InkCell + 1); _inkH = Math.Max(1, area.Height / InkCell + 1); _ink = new byte[_inkW * _inkH]; }
        /// <summary>
        /// Points off the map are ignored; a cell keeps its maximum, so drawing over a cell again
        /// never raises its cost beyond the heaviest weight.
        /// </summary>
        private void InkPoint(float x, float y, byte weight)
        {
            int cx = (int)((x - _inkArea.X) / InkCell), cy = (int)((y - _inkArea.Y) / InkCell);
            if (cx < 0 || cy < 0 || cx >= _inkW || cy >= _inkH) return;
            int i = cy * _inkW + cx;
            if (_ink[i] < weight) _ink[i] = weight;
        }
        /// <summary>
        /// Marks a point every 2 px, half a cell, so no cell along the line is skipped, with at
        /// most 5001 points; e.g. a 100 px line marks 51 points.
        /// </summary>
        private void InkLine(PointF a, PointF b, byte weight)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            int steps = Math.Max(1, (int)(Math.Sqrt(dx * dx + dy * dy) / (InkCell / 2.0)));
            if (steps > 5000) steps = 5000;
            for (int i = 0; i <= steps; i++) InkPoint(a.X + dx * i / steps, a.Y + dy * i / steps, weight);
        }
        /// <summary>
        /// Marks a lattice of points 2 px apart over the whole rectangle, so every cell it touches
        /// takes the weight.
        /// </summary>
        private void InkRect(RectangleF r, byte weight)
        {
            for (float y = r.Top; y <= r.Bottom; y += InkCell / 2.0f) for (float x = r.Left; x <= r.Right; x += InkCell / 2.0f) InkPoint(x, y, weight);
        }
        /// <summary>
        /// Sums the weights of the cells under a pixel rectangle, clamped to the map; e.g. a label
        /// box lying along 10 cells of a visible edge costs 100 more than over blank paper.
        /// </summary>
        private int InkCost(RectangleF r)
        {
            int x1 = Math.Max(0, (int)((r.Left - _inkArea.X) / InkCell)), x2 = Math.Min(_inkW - 1, (int)((r.Right - _inkArea.X) / InkCell));
            int y1 = Math.Max(0, (int)((r.Top - _inkArea.Y) / InkCell)), y2 = Math.Min(_inkH - 1, (int)((r.Bottom - _inkArea.Y) / InkCell));
            int total = 0;
            for (int y = y1; y <= y2; y++) for (int x = x1; x <= x2; x++) total += _ink[y * _inkW + x];
            return total;
        }

        /// <summary>
        /// Each piece is tested at its midpoint lifted 2 mm toward the viewer with a 1 mm
        /// tolerance, so a weld lying on a face's surface is not hidden by that face; a piece
        /// shorter than 1.5 px on screen becomes a 5 px dot.
        /// </summary>
        private void DrawWelds(Graphics g)
        {
            if (_welds.Count == 0) return;
            double insideTol = 0.6 / _s, eps = 1;
            using (var ink = new Pen(Color.FromArgb(220, WeldInk), 3.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var hidden = new Pen(Color.FromArgb(140, WeldInk), 1.6f) { DashPattern = new[] { 3f, 2f } })
            using (var fill = new SolidBrush(WeldInk))
                foreach (var w in _welds)
                    for (int i = 0; i + 1 < w.Points.Length; i++)
                    {
                        VP a = w.Points[i], b = w.Points[i + 1];
                        VP m = new VP((a.U + b.U) / 2, (a.V + b.V) / 2, (a.D + b.D) / 2 + 2);
                        bool hid = Occluded(m.U, m.V, m.D, -1, -1, insideTol, eps);
                        w.AnyVisible |= !hid;
                        var A = P(a); var B = P(b);
                        if (Math.Abs(A.X - B.X) + Math.Abs(A.Y - B.Y) < 1.5) g.FillEllipse(fill, A.X - 2.5f, A.Y - 2.5f, 5, 5);
                        else { g.DrawLine(hid ? hidden : ink, A, B); InkLine(A, B, hid ? (byte)3 : (byte)9); }
                    }
        }

        private void DrawGrids(Graphics g, Font font, RectangleF content, Rectangle area)
        {
            if (!_options.Grids || _scene.GridLines.Count == 0) return;
            using var line = new Pen(GridInk, 0.9f) { DashPattern = new[] { 14f, 3f, 2f, 3f } };
            int drawn = 0; var clipped = new List<string>(); var edge = new List<string>();
            foreach (var g2 in _scene.GridLines)
            {
                Vec3 a = Vec3.From(g2.A), b = Vec3.From(g2.B);
                Vec3 t = new Vec3(b.X - a.X, b.Y - a.Y, 0);
                if (t.Length < 1e-6) continue;
                t = t.Normalized();
                // In plan the infinite line through a along t is drawn across the content grown by
                // 16 px, with a bubble at each end pointing outward.
                if (_planLike)
                {
                    // Both points are placed at the view origin's height, so the line is projected
                    // as a horizontal line at that height.
                    VP da = Project(new Vec3(a.X, a.Y, _o.Z)), db = Project(new Vec3(a.X + t.X, a.Y + t.Y, _o.Z));
                    if (!ClipInfinite(da, db, content, 16, out var l0, out var l1)) { clipped.Add(g2.Label); continue; }
                    g.DrawLine(line, l0, l1); InkLine(l0, l1, 2);
                    Bubble(g, font, l0, Away(l0, l1), g2.Label); Bubble(g, font, l1, Away(l1, l0), g2.Label);
                    drawn++;
                }
                else if (_elevationLike)
                {
                    Vec3 n = new Vec3(-t.Y, t.X, 0); double proj = n.Dot(_z);
                    if (Math.Abs(proj) > 0.9) { edge.Add(g2.Label); continue; } // parallel to the view plane: the elevation runs along it
                    if (Math.Abs(proj) > 0.1) { clipped.Add(g2.Label); continue; } // oblique: ambiguous; say so
                    // the point of the line nearest the view origin in plan
                    Vec3 anchor = a + t * new Vec3(_o.X - a.X, _o.Y - a.Y, 0).Dot(t);
                    double uu = Project(new Vec3(anchor.X, anchor.Y, _o.Z)).U;
                    float sx = PX(uu);
                    if (sx < content.Left - 30 || sx > content.Right + 30) { clipped.Add(g2.Label); continue; }
                    var top = new PointF(sx, content.Top - 14);
                    g.DrawLine(line, top, new PointF(sx, content.Bottom + 10));
                    InkLine(top, new PointF(sx, content.Bottom + 10), 2); Bubble(g, font, top, new PointF(0, -1), g2.Label);
                    drawn++;
                }
                else
                {
                    // In other views the line is clipped to the model's plan extent grown by
                    // ClipPlan's margin and drawn at GridBaseZ, with a bubble only at its first
                    // end.
                    double baseZ = GridBaseZ();
                    if (!ClipPlan(a, t, out Vec3 p0, out Vec3 p1)) { clipped.Add(g2.Label); continue; }
                    var s0 = P(Project(new Vec3(p0.X, p0.Y, baseZ)));
                    var s1 = P(Project(new Vec3(p1.X, p1.Y, baseZ)));
                    if (_frame is { } frame)
                    {
                        // the part of the line crossing the frame rectangle, by the slab method
                        var bounds = RectangleF.Inflate(content, 16, 16);
                        double t0 = 0, t1 = 1;
                        if (!Slab(s0.X, s1.X - s0.X, bounds.Left, bounds.Right, ref t0, ref t1)
                            || !Slab(s0.Y, s1.Y - s0.Y, bounds.Top, bounds.Bottom, ref t0, ref t1)
                            || t1 - t0 < 1e-6) { clipped.Add(g2.Label); continue; }
                        var e0 = new PointF((float)(s0.X + (s1.X - s0.X) * t0), (float)(s0.Y + (s1.Y - s0.Y) * t0));
                        var e1 = new PointF((float)(s0.X + (s1.X - s0.X) * t1), (float)(s0.Y + (s1.Y - s0.Y) * t1));
                        s0 = e0; s1 = e1;
                    }
                    g.DrawLine(line, s0, s1); InkLine(s0, s1, 2);
                    Bubble(g, font, s0, Away(s0, s1), g2.Label);
                    drawn++;
                }
            }
            // Distinct keeps a label that failed in several ways from being named twice.
            if (clipped.Count > 0) _notes.Add("Grid line(s) " + string.Join(", ", clipped.Distinct()) + " are outside the drawn area (or oblique to it) and are not drawn.");
            if (edge.Count > 0) _notes.Add("Grid line(s) " + string.Join(", ", edge.Distinct()) + " lie parallel to the view plane (the elevation is on or along them).");
        }

        /// <summary>
        /// The highest level at or below the model's lowest point (with 1 mm slack), or that lowest
        /// point when no level qualifies; e.g. levels 0, 3500 and 7000 with the lowest steel at 150
        /// give 0. With levels off it is the lowest point.
        /// </summary>
        private double GridBaseZ()
        {
            double top = _scene.Levels.Where(l => l.Z <= _gMin.Z + 1).Select(l => l.Z).DefaultIfEmpty(_gMin.Z).Max();
            return _options.Levels ? top : _gMin.Z;
        }

        /// <summary>
        /// Unit direction from other toward from, used to push a bubble off the line's end;
        /// coincident points give straight up.
        /// </summary>
        private static PointF Away(PointF from, PointF other)
        {
            float dx = from.X - other.X, dy = from.Y - other.Y, len = (float)Math.Sqrt(dx * dx + dy * dy);
            return len < 1e-3 ? new PointF(0, -1) : new PointF(dx / len, dy / len);
        }

        /// <summary>
        /// The bubble is centred 11 px beyond the line end along dir, with a radius of at least 11
        /// px that grows with the text; the box recorded in _occupied has 2 px of padding. Bubbles
        /// are not written to the ink map.
        /// </summary>
        private void Bubble(Graphics g, Font font, PointF end, PointF dir, string label)
        {
            var c = new PointF(end.X + dir.X * 11, end.Y + dir.Y * 11);
            using var fill = new SolidBrush(Color.White);
            using var outline = new Pen(GridInk, 1.2f);
            var size = g.MeasureString(label, font);
            float r = Math.Max(11, size.Width / 2 + 3);
            g.FillEllipse(fill, c.X - r, c.Y - r, 2 * r, 2 * r);
            g.DrawEllipse(outline, c.X - r, c.Y - r, 2 * r, 2 * r);
            using var ink = new SolidBrush(Ink);
            g.DrawString(label, font, ink, c.X - size.Width / 2, c.Y - size.Height / 2);
            _occupied.Add(new RectangleF(c.X - r - 2, c.Y - r - 2, 2 * r + 4, 2 * r + 4));
        }

        /// <summary>Intersect the screen line through a/b (view mm) with the (grown) content rectangle; false when they do not meet or the line misses the content itself.</summary>
        private bool ClipInfinite(VP a, VP b, RectangleF content, float grow, out PointF p0, out PointF p1)
        {
            // t runs over the whole line (MinValue to MaxValue), so the result spans the grown
            // rectangle from side to side; the second check against the content grown by only 2 px
            // rejects a line that passes through the 16 px halo alone.
            var A = P(a); var B = P(b);
            float dx = B.X - A.X, dy = B.Y - A.Y;
            p0 = p1 = default;
            var r = RectangleF.Inflate(content, grow, grow);
            double t0 = double.MinValue, t1 = double.MaxValue;
            if (!Slab(A.X, dx, r.Left, r.Right, ref t0, ref t1) || !Slab(A.Y, dy, r.Top, r.Bottom, ref t0, ref t1) || t1 - t0 < 1e-6) return false;
            // the line must also cross the content itself (grown by 2 px)
            double s0 = double.MinValue, s1 = double.MaxValue;
            var inner = RectangleF.Inflate(content, 2, 2);
            if (!Slab(A.X, dx, inner.Left, inner.Right, ref s0, ref s1) || !Slab(A.Y, dy, inner.Top, inner.Bottom, ref s0, ref s1)) return false;
            p0 = new PointF(A.X + (float)(dx * t0), A.Y + (float)(dy * t0));
            p1 = new PointF(A.X + (float)(dx * t1), A.Y + (float)(dy * t1));
            return true;
        }

        /// <summary>
        /// One axis of a parametric clip of origin + t·dir: [t0, t1] is narrowed to where the
        /// coordinate lies in [lo, hi]. E.g. origin 0, dir 10, lo 2, hi 5 narrow [0, 1] to [0.2,
        /// 0.5]. A direction near zero leaves the range alone and only tests whether the origin is
        /// inside.
        /// </summary>
        private static bool Slab(double origin, double dir, double lo, double hi, ref double t0, ref double t1)
        {
            if (Math.Abs(dir) < 1e-12) return origin >= lo && origin <= hi;
            double a = (lo - origin) / dir, b = (hi - origin) / dir;
            (a, b) = a < b ? (a, b) : (b, a);
            t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
            return t0 <= t1;
        }

        /// <summary>
        /// ext is 30% of the larger plan extent, between 300 and 1000 mm; e.g. a 10 x 4 m model
        /// gives 1000 mm. An inverted global box, meaning nothing was prepared, returns false. Z is
        /// not clipped; callers replace it with GridBaseZ.
        /// </summary>
        private bool ClipPlan(Vec3 a, Vec3 t, out Vec3 p0, out Vec3 p1)
        {
            p1 = p0 = default;
            if (_gMin.X > _gMax.X) return false;
            double t0 = double.MinValue, t1 = double.MaxValue;
            double ext = Math.Max(300, Math.Min(1000, 0.3 * Math.Max(_gMax.X - _gMin.X, _gMax.Y - _gMin.Y)));
            if (!Slab(a.X, t.X, _gMin.X - ext, _gMax.X + ext, ref t0, ref t1) || !Slab(a.Y, t.Y, _gMin.Y - ext, _gMax.Y + ext, ref t0, ref t1)) return false;
            p0 = a + t * t0; p1 = a + t * t1;
            return true;
        }

        private void DrawLevels(Graphics g, Font font, RectangleF content, Rectangle area)
        {
            if (!_options.Levels || _scene.Levels.Count == 0) return;
            // A plan view skips levels without a note; any other view that is not an elevation
            // gets one.
            if (!_elevationLike) { if (!_planLike) _notes.Add("Levels are written only in elevations and vertical sections."); return; }
            using var line = new Pen(Color.FromArgb(170, LevelInk), 0.8f) { DashPattern = new[] { 10f, 4f } };
            using var tri = new SolidBrush(LevelInk);
            using var bg = new SolidBrush(Color.White);
            double span = _vMax - _vMin;
            var outside = new List<string>();
            foreach (var lv in _scene.Levels.OrderBy(l => l.Z))
            {
                // Uses only Y's vertical part to place the height, an approximation that
                // elevations (y.Z > 0.98) keep close.
                double v = (lv.Z - _o.Z) * _y.Z;
                // Levels within 15% of the content height plus 300 mm beyond it are still drawn;
                // e.g. content 10000 mm tall shows levels up to 1800 mm above or below it.
                if (v < _vMin - span * 0.15 - 300 || v > _vMax + span * 0.15 + 300) { outside.Add(lv.Label ?? string.Empty); continue; }
                float y = PY(v);
                float left = area.X + 10;
                g.DrawLine(line, left + 22, y, content.Right + 6, y);
                InkLine(new PointF(left + 22, y), new PointF(content.Right + 6, y), 2);
                var tri3 = new[] { new PointF(left + 30, y), new PointF(left + 23, y - 9), new PointF(left + 37, y - 9) };
                g.FillPolygon(bg, tri3);
                using (var pen = new Pen(LevelInk, 1.2f)) g.DrawPolygon(pen, tri3);
                g.FillPolygon(tri, new[] { new PointF(left + 30, y), new PointF(left + 23, y - 9), new PointF(left + 30, y - 9) });
                string text = SketchRenderer.LevelText(lv.Z);
                // The label is appended to the height text only when it does not parse to a number
                // within 1 mm of the level and differs from that text.
                bool labelledAsZ = double.TryParse(lv.Label?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) && Math.Abs(n - lv.Z) < 1.0;
                if (!string.IsNullOrWhiteSpace(lv.Label) && !labelledAsZ && !string.Equals(lv.Label!.Trim(), text, StringComparison.Ordinal)) text += "  " + lv.Label.Trim();
                var size = g.MeasureString(text, font);
                g.DrawString(text, font, tri, left + 40, y - size.Height - 1);
                _occupied.Add(new RectangleF(left + 20, y - size.Height - 2, size.Width + 24, size.Height + 3));
            }
            if (outside.Count > 0) _notes.Add("Level(s) " + string.Join(", ", outside) + " are outside the drawn height and are not shown.");
        }

        private void DrawDimensions(Graphics g, Font font, RectangleF content)
        {
            if (_scene.Dimensions.Count == 0) return;
            using var ink = new Pen(DimInk, 0.9f);
            using var tick = new Pen(Color.FromArgb(150, DimInk), 0.6f);
            using var brush = new SolidBrush(DimInk);
            using var bg = new SolidBrush(Color.FromArgb(235, Color.White));
            foreach (var dm in _scene.Dimensions)
            {
                if (dm.Points == null || dm.Points.Count < 2) continue;
                bool vertical = string.Equals(dm.Direction, "vertical", StringComparison.OrdinalIgnoreCase);
                var pts = dm.Points.Select(Project).ToList();
                var stations = new List<double>(); // projected coordinate, ascending, merged within 0.5 mm
                // Each coordinate is compared with the last kept station; e.g. points at u = 0,
                // 0.3, 1200 and 2400 give stations 0, 1200 and 2400 and two 1200 mm spans.
                foreach (double c in pts.Select(p => vertical ? p.V : p.U).OrderBy(x => x))
                    if (stations.Count == 0 || c - stations[stations.Count - 1] > 0.5) stations.Add(c);
                if (stations.Count < 2) continue;
                string side = (dm.Side ?? "right").ToLowerInvariant();
                // Chains sit 22 px out plus 44 px per tier when vertical, 18 px plus 28 px per
                // tier when horizontal, matching the bands Margins reserves.
                int tier = Math.Max(0, dm.Tier);
                if (vertical)
                {
                    float tx = side == "left" ? content.Left - 22 - tier * 44 : content.Right + 22 + tier * 44;
                    float y0 = PY(stations[0]), y1 = PY(stations[stations.Count - 1]);
                    g.DrawLine(ink, tx, y0, tx, y1); InkLine(new PointF(tx, y0), new PointF(tx, y1), 6);
                    foreach (var v in stations)
                    {
                        float yy = PY(v);
                        // Each extension line starts 3 px from the measured point at that station
                        // nearest the chain (leftmost for a left chain, rightmost for a right
                        // one), or at the chain itself when no point lies within 0.6 mm.
                        var on = pts.Where(p => Math.Abs(p.V - v) < 0.6).Select(p => PX(p.U)).DefaultIfEmpty(tx).ToList();
                        float reach = side == "left" ? on.Min() : on.Max();
                        g.DrawLine(tick, reach + (side == "left" ? -3 : 3), yy, tx + (side == "left" ? -4 : 4), yy);
                        g.DrawLine(ink, tx - 4, yy + 4, tx + 4, yy - 4);
                    }
                    for (int i = 0; i + 1 < stations.Count; i++)
                    {
                        string t2 = SketchRenderer.MmText(stations[i + 1] - stations[i]);
                        var size = g.MeasureString(t2, font);
                        float ty = (PY(stations[i]) + PY(stations[i + 1])) / 2 - size.Height / 2;
                        float px = side == "left" ? tx - size.Width - 3 : tx + 3;
                        g.FillRectangle(bg, px, ty, size.Width, size.Height);
                        g.DrawString(t2, font, brush, px, ty);
                        _occupied.Add(new RectangleF(px, ty, size.Width, size.Height));
                    }
                }
                else
                {
                    // A horizontal chain sits above or below the content; its extension lines
                    // reach from the topmost or bottommost point at each station.
                    float ty = side == "top" ? content.Top - 18 - tier * 28 : content.Bottom + 18 + tier * 28;
                    float x0 = PX(stations[0]), x1 = PX(stations[stations.Count - 1]);
                    g.DrawLine(ink, x0, ty, x1, ty); InkLine(new PointF(x0, ty), new PointF(x1, ty), 6);
                    foreach (var u in stations)
                    {
                        float xx = PX(u);
                        var on = pts.Where(p => Math.Abs(p.U - u) < 0.6).Select(p => PY(p.V)).DefaultIfEmpty(ty).ToList();
                        float reach = side == "top" ? on.Min() : on.Max();
                        g.DrawLine(tick, xx, reach + (side == "top" ? -3 : 3), xx, ty + (side == "top" ? -4 : 4));
                        g.DrawLine(ink, xx - 4, ty + 4, xx + 4, ty - 4);
                    }
                    for (int i = 0; i + 1 < stations.Count; i++)
                    {
                        string t2 = SketchRenderer.MmText(stations[i + 1] - stations[i]);
                        var size = g.MeasureString(t2, font);
                        float tx = (PX(stations[i]) + PX(stations[i + 1])) / 2 - size.Width / 2;
                        float px = side == "top" ? ty - size.Height - 1 : ty + 1;
                        g.FillRectangle(bg, tx, px, size.Width, size.Height);
                        g.DrawString(t2, font, brush, tx, px);
                        _occupied.Add(new RectangleF(tx, px, size.Width, size.Height));
                    }
                }
            }
        }

        // -------------------------------------------------------------- flags and leaders

        internal readonly record struct WeldSymbolSide(bool Fillet, string Text);

        /// <summary>
        /// Null when neither side has a type, which tells DrawLabels not to attempt a symbol.
        /// </summary>
        internal static (WeldSymbolSide? Above, WeldSymbolSide? Below)? WeldSymbolSides(SketchWeld weld)
        {
            WeldSymbolSide? a = WeldSide(weld.TypeAbove, weld.SizeAbove), b = WeldSide(weld.TypeBelow, weld.SizeBelow);
            return a == null && b == null ? null : (a, b);
        }

        /// <summary>
        /// The size is written with at most one decimal: 6 gives "6", 4.5 stays "4.5", and 0 or
        /// less gives none. A fillet keeps only the size because PlaceWeldSymbol draws its
        /// triangle; other types get their short name, e.g. "bevel" with 8 gives "bevel 8".
        /// </summary>
        private static WeldSymbolSide? WeldSide(string? type, double size)
        {
            if (string.IsNullOrWhiteSpace(type)) return null;
            string s = size > 0 ? size.ToString("0.#", CultureInfo.InvariantCulture) : string.Empty;
            bool fillet = type!.IndexOf("fillet", StringComparison.OrdinalIgnoreCase) >= 0;
            return new WeldSymbolSide(fillet, fillet ? s : (WeldTypeShort(type) + " " + s).Trim());
        }

        /// <summary>
        /// A boxed weld symbol placed near <paramref name="anchor"/> where it covers the least ink and nothing already placed.
        /// It has a leader with an arrowhead, a reference line, the above-side value over the line and the below-side value
        /// under it, with a triangle for a fillet. False when no free spot is found.
        /// </summary>
        private bool PlaceWeldSymbol(Graphics g, Font font, SketchWeld weld, PointF anchor, RectangleF content, float topLimit, float bottomLimit, SketchLegendItem item)
        {
            // Callers check WeldSymbolSides first, so Value is present. ly, r and ink are filled
            // in only once a spot is found, and the local Side reads them, so it must be called
            // inside the using block below.
            var sides = WeldSymbolSides(weld)!.Value;
            float ly = 0;
            RectangleF r = default;
            SolidBrush? ink = null;
            float TextW(WeldSymbolSide? v) => v == null ? 0 : Math.Max(0, g.MeasureString(v.Value.Text, font).Width - 4);
            float SideW(WeldSymbolSide? v) => v == null ? 0 : v.Value.Fillet ? TextW(v) + 3 + 10 : TextW(v) + 2;
            void Side(WeldSymbolSide? side, int sign)
            {
                if (side is not WeldSymbolSide v) return;
                // Above-side text sits 12 px over the reference line and below-side text 1 px
                // under it; a fillet triangle points away from the line on its side.
                float drawLy = sign < 0 ? ly - 10 - 2 : ly + 1;
                if (v.Fillet)
                {
                    float tx = r.Left + 6 + TextW(v) + 3;
                    g.FillPolygon(ink!, new[] { new PointF(tx, ly), new PointF(tx, ly + sign * 10), new PointF(tx + 10, ly) });
                }
                if (v.Text.Length > 0) g.DrawString(v.Text, font, ink!, r.Left + 4, drawLy);
            }
            // The box is the wider side's width (text, plus 13 px for a fillet triangle) plus 12
            // px, and 26 px tall with the reference line across its middle.
            float boxW = Math.Max(SideW(sides.Above), SideW(sides.Below)) + 12, boxH = 26;
            RectangleF? best = null; double bestScore = double.MaxValue;
            foreach (var (dx, dy) in Candidates(boxW, boxH, false))
            {
                var rect = new RectangleF(anchor.X + dx - boxW / 2, anchor.Y + dy - boxH / 2, boxW, boxH);
                // Candidates skip the anchor itself, so the symbol sits off the weld; it must stay
                // within the given rectangle horizontally and between the limits vertically, and 2
                // px clear of every placed box.
                if (rect.Left < content.Left || rect.Right > content.Right || rect.Top < topLimit || rect.Bottom > bottomLimit) continue;
                if (_occupied.Any(o => o.IntersectsWith(RectangleF.Inflate(rect, 2, 2)))) continue;
                // A spot 100 px away must cover 35 less ink than a nearer free spot to win.
                double score = InkCost(rect) + Math.Sqrt(dx * dx + dy * dy) * 0.35;
                if (score < bestScore) { bestScore = score; best = rect; }
            }
            if (best == null) return false;
            r = best.Value;
            _occupied.Add(r);
            ly = r.Y + boxH / 2;
            using (ink = new SolidBrush(WeldInk))
            using (var ln = new Pen(WeldInk, 1.3f))
            using (var bg = new SolidBrush(Color.FromArgb(235, Color.White)))
            {
                // The leader ends on the reference line, at the anchor's x when that lies over the
                // box, otherwise at the box's nearer side.
                var end = new PointF(anchor.X < r.Left ? r.Left : anchor.X > r.Right ? r.Right : anchor.X, ly);
                g.FillRectangle(bg, r);
                g.DrawLine(ln, anchor, end);
                InkLine(anchor, end, 6);
                var dir = new PointF(end.X - anchor.X, end.Y - anchor.Y); float len = (float)Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
                // The arrowhead is 9 px long and 6.8 px wide at the anchor, skipped when the
                // leader is 1 px or shorter.
                if (len > 1) { dir = new PointF(dir.X / len, dir.Y / len); var a = new PointF(anchor.X + dir.X * 9, anchor.Y + dir.Y * 9); g.FillPolygon(ink, new[] { anchor, new PointF(a.X - dir.Y * 3.4f, a.Y + dir.X * 3.4f), new PointF(a.X + dir.Y * 3.4f, a.Y - dir.X * 3.4f) }); }
                g.DrawLine(ln, r.Left + 1, ly, r.Right - 1, ly);
                Side(sides.Above, -1); Side(sides.Below, 1);
                g.DrawRectangle(ln, r.X, r.Y, r.Width, r.Height);
                item.LabelX = (int)Math.Round(r.X + r.Width / 2.0); item.LabelY = (int)Math.Round(ly); item.LabelMoved = true;
            }
            return true;
        }

        /// <summary>
        /// One legend item per drawn part and weld, each part labelled near its flag point where the label
        /// covers the least ink and nothing placed before (a leader joins a moved label to its point);
        /// welds get their symbol when weld symbols are on. Labels that find no room, or pass the label
        /// cap, are named in a note instead.
        /// </summary>
        private void DrawLabels(Graphics g, Font footnote, Font font, Rectangle area, Dictionary<int, EdgeStats> stats)
        {
            // Labels and weld symbols may use the whole drawing area, margins included, not only
            // the content box.
            var content = new RectangleF(area.X, area.Y, area.Width, area.Height);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var unlabelled = new List<string>();
            int placed = 0;
            using var ink = new SolidBrush(Ink);
            using var leader = new Pen(Color.FromArgb(150, Ink), 1f);
            using var back = new SolidBrush(Color.FromArgb(230, Color.White));
            // Parts with a LabelPriority come first in ascending order and the rest follow in
            // drawing order, so earlier parts take the best spots.
            foreach (var ps in _parts.OrderBy(p => p.Source.LabelPriority ?? int.MaxValue).ThenBy(p => p.Index))
            {
                stats.TryGetValue(ps.Index, out var edges);
                var at = P(ps.Anchor.U, ps.Anchor.V);
                var item = new SketchLegendItem
                {
                    Id = ps.Source.Id, Guid = ps.Source.Guid, Label = ps.Source.Label, Kind = ps.Source.Kind,
                    Role = ps.Source.Role, Profile = ps.Source.Profile,
                    DrawnAs = ps.State == "cut" ? "cut" : edges != null && edges.Visible == 0 && edges.Hidden > 0 ? "hidden" : ps.State == "beyond" ? "beyond" : "visible",
                    AnchorX = (int)Math.Round(at.X), AnchorY = (int)Math.Round(at.Y),
                };
                _items.Add(item);
                // The legend item is recorded before the label tests, so parts skipped for labels
                // off, no label or a repeated label still appear in the legend; only the cap and
                // lack of room add to the note.
                if (!_options.Labels || string.IsNullOrWhiteSpace(item.Label) || (_options.LabelEachOnce && !seen.Add(item.Label))) continue;
                // A MaxLabels of 0 or less places no cap.
                if (_options.MaxLabels > 0 && placed >= _options.MaxLabels) { unlabelled.Add(item.Label); continue; }
                var size = g.MeasureString(item.Label, font);
                RectangleF? best = null;
                double bestScore = double.MaxValue;
                bool moved = false;
                foreach (var (dx, dy) in Candidates(size.Width + 4, size.Height + 2, true))
                {
                    var rect = new RectangleF(at.X + dx - size.Width / 2 - 2, at.Y + dy - size.Height / 2 - 1, size.Width + 4, size.Height + 2);
                    if (!content.Contains(rect) || _occupied.Any(o => o.IntersectsWith(rect))) continue;
                    // A label on its own point is preferred; farther spots pay for their distance.
                    double score = InkCost(rect) + Math.Sqrt(dx * dx + dy * dy) * 0.35;
                    if (score < bestScore) { bestScore = score; best = rect; moved = dx != 0 || dy != 0; }
                }
                if (best is not RectangleF r) { unlabelled.Add(item.Label); continue; }
                if (moved)
                {
                    // The leader runs from the flag point to the nearest point of the label box
                    // and enters the ink map at weight 4.
                    var end = NearestOnRect(r, at);
                    g.DrawLine(leader, at, end);
                    InkLine(at, end, 4);
                }
                g.FillRectangle(back, r);
                g.DrawString(item.Label, font, ink, r.X + 2, r.Y + 1);
                _occupied.Add(r);
                // The label's box is inked at weight 9, so later labels and symbols also avoid
                // covering it.
                InkRect(r, 9);
                item.LabelX = (int)Math.Round(r.X + r.Width / 2);
                item.LabelY = (int)Math.Round(r.Y + r.Height / 2);
                item.LabelMoved = moved;
                placed++;
            }
            // Only welds with a visible piece and an anchor get a legend item and possibly a
            // symbol.
            foreach (var w in _welds.Where(w => w.AnyVisible && w.Anchor != null))
            {
                var at = P(w.Anchor!.Value);
                var item = new SketchLegendItem
                {
                    Id = w.Weld.Id, Guid = w.Weld.Guid, Label = w.Weld.Label ?? string.Empty, Kind = "weld",
                    AnchorX = (int)Math.Round(at.X), AnchorY = (int)Math.Round(at.Y),
                };
                _items.Add(item);
                if (_options.WeldSymbols && !w.Weld.SymbolOff && WeldSymbolSides(w.Weld) != null
                    && !PlaceWeldSymbol(g, footnote, w.Weld, at, content, area.Top, area.Bottom, item))
                    unlabelled.Add(string.IsNullOrEmpty(item.Label) ? "weld " + item.Id : item.Label);
            }
            if (unlabelled.Count > 0)
                _notes.Add("Not labelled (no free space, or past the label cap): " + string.Join(", ", unlabelled.Distinct().Take(20))
                    + (unlabelled.Count > 20 ? string.Format(CultureInfo.InvariantCulture, " and {0} more", unlabelled.Count - 20) : string.Empty) + ".");
        }

        /// <summary>
        /// Yields 81 offsets with the centre, 80 without: five rings of 16 directions 22.5° apart
        /// on ellipses sized from the box. y is negated for screen coordinates, so the 5th offset
        /// of a ring points straight up. E.g. a 60 x 16 px box gives radii 38 x 16 px on the first
        /// ring and 152 x 64 px on the last.
        /// </summary>
        private static IEnumerable<(float, float)> Candidates(float w, float h, bool centre)
        {
            if (centre) yield return (0, 0);
            foreach (float k in new[] { 1f, 1.5f, 2.1f, 2.9f, 4f }) // rings of candidates, further out when everything nearby collides
            {
                float rx = (w / 2 + 8) * k, ry = (h / 2 + 8) * k;
                for (int i = 0; i < 16; i++)
                {
                    double a = i * Math.PI / 8;
                    yield return ((float)(Math.Cos(a) * rx), -(float)(Math.Sin(a) * ry));
                }
            }
        }

        /// <summary>
        /// Clamps p into the rectangle; a point already inside is returned as it is.
        /// </summary>
        private static PointF NearestOnRect(RectangleF r, PointF p)
        {
            return new PointF(Math.Max(r.Left, Math.Min(r.Right, p.X)), Math.Max(r.Top, Math.Min(r.Bottom, p.Y)));
        }

        /// <summary>
        /// The larger side of the part's view bounds in mm, or 0 when it has no face points.
        /// </summary>
        private double Extent(PartState ps)
        {
            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
            foreach (int fi in ps.FaceIndices)
                foreach (var loop in _faces[fi].Loops)
                    foreach (var p in loop) { minU = Math.Min(minU, p.U); maxU = Math.Max(maxU, p.U); minV = Math.Min(minV, p.V); maxV = Math.Max(maxV, p.V); }
            return maxU >= minU ? Math.Max(maxU - minU, maxV - minV) : 0;
        }

        /// <summary>
        /// The title names the view and the part count, as "n of m part(s) drawn" when fewer parts
        /// were drawn than the scene holds; the 56 px footer holds the scale bar, the key and the
        /// axis triad.
        /// </summary>
        private void DrawDecorations(Graphics g, Font title, Font font, Rectangle area)
        {
            using var brush = new SolidBrush(Ink);
            int scale1To = SketchRenderer.ScaleOneTo(_s);
            string head = (string.IsNullOrWhiteSpace(_view.Description) ? _view.Kind : _view.Description)
                          + string.Format(CultureInfo.InvariantCulture, "   |   {0}   |   1:{1} at 96 dpi",
                               _parts.Count < _scene.Parts.Count ? string.Format(CultureInfo.InvariantCulture, "{0} of {1} part(s) drawn", _parts.Count, _scene.Parts.Count) : string.Format(CultureInfo.InvariantCulture, "{0} part(s)", _parts.Count), scale1To);
            g.DrawString(head, title, brush, area.X + 10, area.Y + 8);

            int footerH = 56;
            int baseY = area.Bottom - footerH;
            using (var line = new Pen(Color.FromArgb(200, 200, 200), 1))
                g.DrawLine(line, area.X + 8, baseY - 8, area.Right - 8, baseY - 8);
            DrawScaleBar(g, font, area.X + 14, baseY + 10, area.Width);
            DrawKey(g, font, area.X + 260, baseY + 2);
            DrawTriad(g, font, area.Right - 70, baseY + 30);
        }

        private void DrawScaleBar(Graphics g, Font font, float x, float y, int width) => ScaleBar(g, font, x, y, width, _s);

        /// <summary>Four-swatch scale bar about a sixth of the width long, its length in mm a round 1/2/5x10^n number; "0" and that length under its ends, "scale" above it.</summary>
        internal static void ScaleBar(Graphics g, Font font, float x, float y, int width, double scale)
        {
            // Picks the largest of 1, 2 and 5 times a power of ten that fits a sixth of the width;
            // e.g. 1200 px at 0.2 px/mm allows 1000 mm and gives a 1000 mm bar of 200 px, while
            // 3700 mm allowed gives 2000 mm.
            double mmAvail = width / 6.0 / scale;
            double magn = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(mmAvail, 0.001))));
            double scaled = magn;
            foreach (double s in new[] { 1.0, 2, 5, 10 })
                if (s * magn <= mmAvail) scaled = s * magn;
            float px = (float)(scaled * scale);
            using var ink = new SolidBrush(Ink);
            using var white = new SolidBrush(Color.White);
            using var pen = new Pen(Ink, 1);
            for (int i = 0; i < 4; i++)
            {
                var swatch = new RectangleF(x + i * px / 4, y, px / 4, 6);
                g.FillRectangle(i % 2 == 0 ? ink : white, swatch);
                g.DrawRectangle(pen, swatch.X, swatch.Y, swatch.Width, swatch.Height);
            }
            g.DrawString("0", font, ink, x - 3, y + 8);
            string end = SketchRenderer.MmText(scaled) + " mm";
            SizeF endSize = g.MeasureString(end, font);
            g.DrawString(end, font, ink, x + px - endSize.Width / 2, y + 8);
            g.DrawString("scale", font, ink, x, y - 16);
        }

        /// <summary>
        /// Chooses which optional entries the key shows; DrawKey sets each from what this job
        /// actually drew.
        /// </summary>
        internal readonly record struct KeyFlags(bool Hidden, bool Cut, bool Beyond, bool Bolts, bool Welds, bool Grids, bool Levels, bool Dimensions);

        private void DrawKey(Graphics g, Font font, float x, float y)
        {
            // the drawn key; its text is kept for the legend
            _key = Key(g, font, x, y, new KeyFlags(_options.HiddenLines, _parts.Any(p => p.State == "cut"), _parts.Any(p => p.State == "beyond"), _bolts.Count > 0, _welds.Count > 0, _options.Grids && _scene.GridLines.Count > 0, _options.Levels && _scene.Levels.Count > 0 && _elevationLike, _scene.Dimensions.Count > 0));
        }

        /// <summary>
        /// Draws the swatches four per row, 150 px apart and 20 px down per row, and returns the
        /// notes joined into one text; levels get a note but no swatch, and the labels note is
        /// always added.
        /// </summary>
        internal static string Key(Graphics g, Font font, float x, float y, KeyFlags flags)
        {
            using var ink = new SolidBrush(Ink);
            var items = new List<(string, Action<float, float>)>
            {
                ("visible edge", (ex, ey) => { using var p = new Pen(Ink, 1.5f); g.DrawLine(p, ex, ey, ex + 24, ey); }),
            };
            var notes = new List<string> { "solid black line = visible edge" };
            if (flags.Hidden)
            {
                items.Add(("hidden edge", (ex, ey) => { using var p = new Pen(HiddenInk, 1) { DashPattern = new[] { 4f, 3f } }; g.DrawLine(p, ex, ey, ex + 24, ey); }));
                notes.Add("dashed grey = edge hidden behind a part nearer the viewer");
            }
            if (flags.Cut)
            {
                items.Add(("cut (in section)", (ex, ey) => { using var h = new HatchBrush(HatchStyle.WideUpwardDiagonal, Color.FromArgb(70, 70, 70), Color.FromArgb(235, 235, 235)); g.FillRectangle(h, ex, ey - 6, 24, 12); using var p = new Pen(Ink, 1.5f); g.DrawRectangle(p, ex, ey - 6, 24, 12); }));
                notes.Add("hatched = cut by the section plane");
            }
            if (flags.Beyond)
            {
                items.Add(("beyond the cut", (ex, ey) => { using var p = new Pen(BeyondInk, 1.1f); g.DrawLine(p, ex, ey, ex + 24, ey); }));
                notes.Add("light grey = beyond the section plane");
            }
            if (flags.Bolts)
            {
                items.Add(("bolt", (ex, ey) => { using var p = new Pen(BoltInk, 1.4f); g.DrawEllipse(p, ex + 6, ey - 6, 12, 12); g.DrawLine(p, ex + 3, ey, ex + 21, ey); g.DrawLine(p, ex + 12, ey - 9, ex + 12, ey + 9); }));
                notes.Add("green = bolts (circle with a cross: seen along the bolt axis; otherwise the shank with head and nut)");
            }
            if (flags.Welds)
            {
                items.Add(("weld", (ex, ey) => { using var p = new Pen(WeldInk, 3.2f); g.DrawLine(p, ex, ey, ex + 24, ey); }));
                notes.Add("thick red = welds");
            }
            if (flags.Grids)
            {
                items.Add(("grid line", (ex, ey) => { using var p = new Pen(GridInk, 0.9f) { DashPattern = new[] { 8f, 2f, 2f, 2f } }; g.DrawLine(p, ex, ey, ex + 24, ey); }));
                notes.Add("dash-dot with a circled label = grid line");
            }
            if (flags.Levels)
                notes.Add("triangle with +z.zzz = level in metres");
            if (flags.Dimensions)
            {
                items.Add(("dimension (mm)", (ex, ey) => { using var p = new Pen(DimInk, 0.9f); g.DrawLine(p, ex, ey, ex + 24, ey); g.DrawLine(p, ex - 3, ey + 3, ex + 3, ey - 3); g.DrawLine(p, ex + 21, ey + 3, ex + 27, ey - 3); }));
                notes.Add("brown chains = dimensions in mm");
            }
            notes.Add("blue boxed text = labels (a leader line when moved off the object)");
            // four per row
            int col = 0, row = 0;
            foreach (var (name, draw) in items)
            {
                float ex = x + col * 150, ey = y + row * 20 + 8;
                draw(ex, ey);
                g.DrawString(name, font, ink, ex + 30, ey - 8);
                col++;
                if (col == 4) { col = 0; row++; }
            }
            return string.Join("; ", notes) + ".";
        }

        /// <summary>Content extent in view millimetres; the margins in pixels for the given decorations.</summary>
        public double ContentWidthMm => _uMax - _uMin;
        public double ContentHeightMm => _vMax - _vMin;
        /// <summary>
        /// Calls Margins, so the margin fields then hold the values for this decorations flag.
        /// </summary>
        public (int Left, int Top, int Right, int Bottom) MarginPx(bool decorations) { Margins(decorations); return (_left, _top, _right, _bottom); }

        /// <summary>The small axis triad in a corner: the global axes projected into the view, X red, Y green, Z blue.</summary>
        private void DrawTriad(Graphics g, Font font, float cx, float cy)
        {
            // Each global axis is dotted with the view axes; its leg is 30 px per unit of in-view
            // length with y flipped. An axis whose in-view length is below 0.2 points nearly along
            // the line of sight and is drawn as a symbol instead.
            var legs = new[] { ("X", new Vec3(1, 0, 0), Color.FromArgb(200, 40, 40)), ("Y", new Vec3(0, 1, 0), Color.FromArgb(30, 140, 50)), ("Z", new Vec3(0, 0, 1), Color.FromArgb(40, 70, 200)) };
            using var ink = new SolidBrush(Ink);
            foreach (var (name, v, color) in legs)
            {
                double du = v.Dot(_x), dv = v.Dot(_y), dd = v.Dot(_z);
                using var pen = new Pen(color, 2) { EndCap = LineCap.ArrowAnchor };
                using var brush = new SolidBrush(color);
                double screenLen = Math.Sqrt(du * du + dv * dv);
                if (screenLen < 0.2)
                {
                    // along the line of sight: a ring with a dot when the axis points at the viewer, a cross when it points away
                    var c = new PointF(cx + 20, cy + 12);
                    using var ring = new Pen(color, 1.4f);
                    g.DrawEllipse(ring, c.X - 5, c.Y - 5, 10, 10);
                    if (dd > 0) g.FillEllipse(brush, c.X - 1.8f, c.Y - 1.8f, 3.6f, 3.6f);
                    else { g.DrawLine(ring, c.X - 3.5f, c.Y - 3.5f, c.X + 3.5f, c.Y + 3.5f); g.DrawLine(ring, c.X - 3.5f, c.Y + 3.5f, c.X + 3.5f, c.Y - 3.5f); }
                    g.DrawString(name, font, brush, c.X + 5, c.Y + 1);
                    continue;
                }
                var tip = new PointF((float)(cx + du * 30), (float)(cy - dv * 30));
                g.DrawLine(pen, cx, cy, tip.X, tip.Y);
                g.DrawString(name, font, brush, tip.X + (float)(du / screenLen * 6) - 4, tip.Y - (float)(dv / screenLen * 6) - 7);
            }
            g.DrawString("global", font, ink, cx - 52, cy - 32);
        }

        // ---------------------------------------------------------------- legend data

        public SketchLegend Legend(int w, int h, double scale)
        {
            // Notes are de-duplicated here, and the item and omitted lists are copied, so a later
            // Draw or Prepare does not change the returned lists.
            var frame = FrameInfo();
            return new SketchLegend
            {
                WidthPx = w, HeightPx = h, PxPerMm = Math.Round(scale, 6),
                ScaleOneTo = SketchRenderer.ScaleOneTo(scale),
                Views = new List<SketchFrameInfo> { frame }, Items = _items.ToList(),
                Omitted = _omitted.ToList(), Notes = _notes.Distinct().ToList(), Key = _key
            };
        }

        /// <summary>
        /// These return the job's own lists, which the next Prepare or Draw rebuilds.
        /// </summary>
        public List<SketchLegendItem> Items => _items;
        public List<SketchOmitted> OmittedList => _omitted;
        public List<string> Notes => _notes;
        public string KeyText => _key;

        /// <summary>
        /// OriginPxX/Y give the pixel of the view origin: PX(0) = _ox - _uMin·_s and PY(0) = _oy +
        /// _vMax·_s. CutAt is 0 because the cut plane is the view plane D = 0, and Frame reads
        /// "cut" only when a clipping frame was kept.
        /// </summary>
        public SketchFrameInfo FrameInfo() => new SketchFrameInfo
        {
            Kind = _view.Kind, Description = _view.Description,
            Origin = _o.ToPoint(), AxisX = Unit(_x), AxisY = Unit(_y), TowardViewer = Unit(_z),
            OriginPxX = Math.Round(_ox - _uMin * _s, 2), OriginPxY = Math.Round(_oy + _vMax * _s, 2),
            CutAt = _view.Cut ? 0.0 : null, Frame = _frame == null ? "all" : "cut",
            UMin = Math.Round(_uMin, 1), UMax = Math.Round(_uMax, 1), VMin = Math.Round(_vMin, 1), VMax = Math.Round(_vMax, 1),
            DepthFront = _view.DepthFront, DepthBehind = _view.DepthBehind
        };

        /// <summary>
        /// Rounds each component to 6 decimals for the legend.
        /// </summary>
        private static PointDto Unit(Vec3 v) => new PointDto(Math.Round(v.X, 6), Math.Round(v.Y, 6), Math.Round(v.Z, 6));

        /// <summary>
        /// Full type plus size for text, e.g. "fillet" and 6 give "fillet 6"; no type gives an
        /// empty string even when a size is set.
        /// </summary>
        internal static string WeldSideText(string? type, double size) =>
            string.IsNullOrWhiteSpace(type) ? string.Empty : type + (size > 0 ? " " + size.ToString("0.#", CultureInfo.InvariantCulture) : string.Empty);

        /// <summary>
        /// Matches lower-cased substrings in this order; e.g. "single v butt" gives "V", and an
        /// unmatched name longer than 12 characters is cut to its first 12.
        /// </summary>
        private static string WeldTypeShort(string type)
        { string t = type.ToLowerInvariant(); return t.Contains("single v") || t.Contains("v groove") ? "V" : t.Contains("single u") ? "U" : t.Contains("square") ? "square" : t.Contains("bevel") ? "bevel" : t.Contains("plug") ? "plug" : t.Length > 12 ? t.Substring(0, 12).Trim() : t; }
        /// <summary>
        /// E.g. "fillet 6" on both sides gives "fillet 6 (both sides)", while "fillet 6" above with
        /// nothing below gives "fillet 6".
        /// </summary>
        internal static string WeldText(SketchWeld weld) // one side's text, both sides once when equal, or "above / below"
        {
            string above = WeldSideText(weld.TypeAbove, weld.SizeAbove), below = WeldSideText(weld.TypeBelow, weld.SizeBelow);
            return above.Length <= 0 || below.Length <= 0 ? (above.Length <= 0 ? below : above) : above == below ? above + " (both sides)" : above + " / " + below;
        }

        // ---------------------------------------------------------------- view-space types

        internal readonly struct VP
        {
            /// <summary>
            /// A point in view coordinates: U right, V up, D toward the viewer, all in mm from the
            /// view origin.
            /// </summary>
            public VP(double u, double v, double d) { U = u; V = v; D = d; }
            public double U { get; }
            public double V { get; }
            public double D { get; }
        }

        internal readonly struct Rect2
        {
            /// <summary>
            /// Axis-aligned box in view mm, expected with U0 ≤ U1 and V0 ≤ V1; an inverted box from
            /// an empty extent contains no point and intersects no box.
            /// </summary>
            public Rect2(double u0, double v0, double u1, double v1) { U0 = u0; V0 = v0; U1 = u1; V1 = v1; }
            public double U0 { get; }
            public double V0 { get; }
            public double U1 { get; }
            public double V1 { get; }
            public bool Contains(double u, double v) => u >= U0 && u <= U1 && v >= V0 && v <= V1;
            /// <summary>
            /// Containment of a box allows 0.5 mm of slack on every side.
            /// </summary>
            public bool Contains(Rect2 r) => r.U0 >= U0 - 0.5 && r.U1 <= U1 + 0.5 && r.V0 >= V0 - 0.5 && r.V1 <= V1 + 0.5;
            public bool Intersects(Rect2 r) => r.U0 <= U1 && r.U1 >= U0 && r.V0 <= V1 && r.V1 >= V0;
            /// <summary>
            /// The overlap of two boxes; when they do not overlap, the result is inverted.
            /// </summary>
            public Rect2 Intersect(Rect2 r) => new Rect2(Math.Max(U0, r.U0), Math.Max(V0, r.V0), Math.Min(U1, r.U1), Math.Min(V1, r.V1));
            public Rect2 Grown(double by) => new Rect2(U0 - by, V0 - by, U1 + by, V1 + by);
        }

        internal sealed class EdgeRec
        {
            /// <summary>
            /// F2 stays -1 for an edge used by one face; DrawEdges passes F1 and F2 to Occluded so
            /// an edge is not hidden by its own faces.
            /// </summary>
            public EdgeRec(VP a, VP b, int f1) { A = a; B = b; F1 = f1; F2 = -1; }
            public VP A { get; }
            public VP B { get; }
            public int F1 { get; }
            public int F2 { get; set; }
        }

        internal sealed class PartState
        {
            /// <summary>
            /// State is "visible", "cut" or "beyond"; FaceIndices point into the job's face list,
            /// and Section holds the cut polygons at D = 0, empty for a part that is not cut.
            /// </summary>
            public PartState(SketchPart source, int index, string state)
            {
                Source = source;
                Index = index;
                State = state;
                FaceIndices = new List<int>();
                Section = new List<VP[]>();
                Edges = new List<EdgeRec>();
            }
            public SketchPart Source { get; }
            public int Index { get; }
            public string State { get; }
            public List<int> FaceIndices { get; }
            public List<VP[]> Section { get; set; }
            public List<EdgeRec> Edges { get; }
            public Vec3 Centroid { get; set; }
            public (double U, double V) Anchor { get; set; }
        }
    }
}
