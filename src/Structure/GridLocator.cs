using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Where a place is relative to the grid.
    ///
    /// A place is named by its two nearest grid lines and the level, and a span by the
    /// distance between the grid lines it runs between. A coordinate is turned into the lines
    /// it sits between, so a place can be described, and found, by naming them.
    ///
    /// A model with more than one grid (two buildings drawn in one model, say) keeps one
    /// locator per grid; each place is resolved against the grid whose lines it falls between,
    /// so the same labels used in two grids mean what they say in each.
    /// </summary>
    public sealed class GridLocator
    {
        public const double DefaultTolerance = 300.0;

        /// How far an elevation may lie from a level and still be named by that level.
        public const double LevelSnap = 60.0;

        /// The least distance past a family's outer lines at which a place counts as outside
        /// the grid rather than on it; a family with wider spacings uses its widest spacing.
        public const double OutsideMargin = 3000.0;

        /// Two normals are taken as parallel when their cross product is below this.
        const double ParallelTolerance = 0.0175;

        /// Five degrees, in radians: a run counts as square to a family's lines within this.
        const double SquareAngle = 0.08726646259971647;

        /// <summary>
        /// Main families of this grid, at most two, each with its lines sorted by position; places
        /// are named by these.
        /// </summary>
        readonly List<GridFamily> _families;
        /// <summary>
        /// Families beyond the two main ones; they only add "on line X" to a name and never choose
        /// the grid a place falls in.
        /// </summary>
        readonly List<GridFamily> _extras;
        /// <summary>
        /// The per-grid locators; a locator with one grid holds just itself, so the methods that
        /// delegate through it are never called on the outer locator again.
        /// </summary>
        readonly List<GridLocator> _grids;
        readonly List<RadialGridInfo> _radials;

        /// <summary>
        /// A locator with no radial grids.
        /// </summary>
        public GridLocator(IEnumerable<GridLineInfo> lines, IEnumerable<LevelInfo> levels)
            : this(lines, levels, null)
        {
        }

        /// <summary>
        /// Levels with NaN elevations are dropped. The rest are kept one per rounded elevation and
        /// sorted upwards, so NearestLevel and LevelsCrossed can rely on that order.
        /// </summary>
        public GridLocator(IEnumerable<GridLineInfo> lines, IEnumerable<LevelInfo> levels, IEnumerable<RadialGridInfo> radials)
        {
            // Levels at the same elevation (to the millimetre) are one level.
            Levels = levels.Where(l => !double.IsNaN(l.Z)).GroupBy(l => Math.Round(l.Z))
                           .Select(g => g.First()).Select(l => (l.Z, l))
                           .OrderBy(l => l.Z).Select(l => l.l).ToList();

            // A radial grid with no arcs is dropped, because LocateRadial takes the innermost and
            // outermost arc of each one it keeps.
            _radials = (radials ?? Array.Empty<RadialGridInfo>()).Where(r => r.Arcs.Count > 0).ToList();

            // Two buildings drawn in one model are two grids; folded together, a place under
            // one building's line could be named from the other building's lines.
            List<(List<GridFamily> Main, List<GridFamily> Extras)> families =
                Group(lines.ToList()).Select(MainFamilies).Where(f => f.Main.Count > 0).ToList();
            // Zero or one grid: this locator serves directly, and _grids holds only itself, so
            // Several is false.
            if (families.Count <= 1)
            {
                // With no grid at all the families stay empty lists, never null, so callers can
                // iterate them freely.
                _families = families.Count == 0 ? new List<GridFamily>() : families[0].Main;
                _extras = families.Count == 0 ? new List<GridFamily>() : families[0].Extras;
                _grids = new List<GridLocator> { this };
                return;
            }

            // One locator per grid. Each location is then resolved against the grid whose
            // lines it falls between (IndexFor), so the same labels used in two grids mean
            // what they say in each.
            _grids = families.Select(f => new GridLocator(f.Main, f.Extras, Levels)).ToList();
            // The outer locator shows the first grid's families through Families and Name, but
            // every placement query is routed through IndexFor to the grid that fits.
            _families = _grids[0]._families;
            _extras = _grids[0]._extras;
        }

        /// <summary>
        /// A per-grid locator shares the outer locator's levels and carries no radial grids, so
        /// radial placement happens only on the outer locator.
        /// </summary>
        GridLocator(List<GridFamily> families, List<GridFamily> extras, IReadOnlyList<LevelInfo> levels)
        {
            _families = families;
            _extras = extras;
            _grids = new List<GridLocator> { this };
            _radials = new List<RadialGridInfo>();
            Levels = levels;
        }

        /// The radial grids this locator can also place things by. Empty for a rectangular
        /// grid, and for the per-grid locators of a model with several grids.
        public IReadOnlyList<RadialGridInfo> Radials => _radials;

        // Lines are first grouped by the grid they were drawn in; two groups are then merged
        // when every line of one is also a line of the other (same label, direction and
        // position). One pass, since a model has only a handful of grids.
        static List<List<GridLineInfo>> Group(List<GridLineInfo> lines)
        {
            // Groups are kept in first-seen order of the Grid key. A null key and an empty key
            // land in the same group.
            var groups = new List<List<GridLineInfo>>();
            var labels = new List<string>();
            foreach (GridLineInfo l in lines)
            {
                string key = l.Grid ?? string.Empty;
                int i = labels.IndexOf(key);
                // A new grid key opens a group at the end, and i then points to it.
                if (i < 0) { labels.Add(key); groups.Add(new List<GridLineInfo>()); i = groups.Count - 1; }
                groups[i].Add(l);
            }

            // Groups that turn out to be one grid are merged.
            for (int a = 0; a < groups.Count; a++)
            {
                // b counts down so RemoveAt(b) does not shift any group still to be visited in
                // this pass. A group merged into a can still take in further groups with lower
                // indexes.
                for (int b = groups.Count - 1; b > a; b--)
                {
                    // The merge test is containment. The group with fewer lines must be wholly
                    // inside the other, so two grids that share only some lines stay apart. Lines
                    // found in both groups end up duplicated in groups[a], and MainFamilies drops
                    // the duplicates later.
                    if (groups[b].All(l => groups[a].Any(m => SameLine(m, l)))
                     || groups[a].All(l => groups[b].Any(m => SameLine(m, l))))
                    {
                        groups[a].AddRange(groups[b]);
                        groups.RemoveAt(b);
                    }
                }
            }
            return groups;
        }

        /// The families of parallel lines in one grid: the two with most lines are the main
        /// ones, by which places are named; the others are held apart as extras, which only
        /// name a line a place lies on.
        static (List<GridFamily> Main, List<GridFamily> Extras) MainFamilies(List<GridLineInfo> lines)
        {
            // Lines are sorted into families of parallel lines with the same normal direction
            // after Canonical. A family takes the first normal that opened it.
            var families = new List<GridFamily>();

            foreach (GridLineInfo l in lines)
            {
                // Unlabelled lines cannot name a place, so they are left out of every family.
                if (string.IsNullOrWhiteSpace(l.Label))
                    continue;
                var canon = Canonical(l.Nx, l.Ny, l.D);
                if (canon == null) continue;
                var (nx, ny, d) = canon.Value;

                // The cross product is below ParallelTolerance, which allows about one degree off.
                // The positive dot product keeps a canonical normal and its opposite apart, though
                // Canonical should already have flipped them together.
                GridFamily f = families.FirstOrDefault(x => Math.Abs(x.Nx * ny - x.Ny * nx) < ParallelTolerance
                                                         && x.Nx * nx + x.Ny * ny > 0);
                if (f == null) { f = new GridFamily { Nx = nx, Ny = ny }; families.Add(f); }

                // A repeated line with the same label, ignoring case, lying within 1 mm of an
                // existing one is added only once. Two labels at one position are both kept.
                string label = l.Label.Trim();
                if (!f.Lines.Any(x => string.Equals(x.Label, label, StringComparison.OrdinalIgnoreCase)
                                      && Math.Abs(x.Pos - d) < 1.0))
                    f.Lines.Add((label, d));
            }

            // Lines are sorted by position, so Lines[0] and the last line are the family's outer
            // lines, which OutsideFamily, Reach and Corners rely on.
            foreach (var f in families)
                f.Lines.Sort((a, b) => a.Pos.CompareTo(b.Pos));

            // The two families with most lines (on a tie, the one with the smaller x component
            // of its normal first); a lettered family is put before a numbered one.
            List<GridFamily> main = families.OrderByDescending(f => f.Lines.Count)
                                            .ThenBy(f => Math.Abs(f.Nx))
                                            .Take(2)
                                            .ToList();
            // Lettered is defined on GridFamily. This swap only reorders the two main families, so
            // family 0 is the lettered one whenever exactly one of them is.
            if (main.Count == 2 && !main[0].Lettered && main[1].Lettered)
                main.Reverse();

            // The other directions are held apart, so places are resolved against the main grid.
            List<GridFamily> extras = families.Where(f => !main.Contains(f) && f.Lines.Count > 0)
                                              .OrderByDescending(f => f.Lines.Count).ToList();
            return (main, extras);
        }

        /// A line as its unit normal and position, the normal pointing towards +x (or +y for a
        /// line along x), so one line has one answer whichever way it was passed in.
        public static (double Nx, double Ny, double D)? Canonical(double nx, double ny, double d)
        {
            // A zero normal gives no direction, and the caller skips that line.
            double len = Math.Sqrt(nx * nx + ny * ny);
            if (len < 1e-9)
                return null;
            nx /= len; ny /= len; d /= len;
            // The 1e-9 band treats a normal along y with a tiny negative x as along y, so rounding
            // noise cannot flip its sign. For example, (-1, 0, -5000) becomes (1, 0, 5000).
            if (nx < -1e-9 || (Math.Abs(nx) <= 1e-9 && ny < 0))
            { nx = -nx; ny = -ny; d = -d; }
            return (nx, ny, d);
        }

        public IReadOnlyList<GridFamily> Families => _families;
        public IReadOnlyList<LevelInfo> Levels { get; }

        /// True when there is a grid to speak of: a rectangular family, or a radial grid.
        public bool HasGrid =>
            _grids.Any(g => g._families.Count > 0) || _radials.Count > 0;

        public IReadOnlyList<GridLocator> Grids => _grids;

        bool Several => _grids.Count > 1;

        /// The grid's name: the range of labels of each main family, joined by "by".
        public string Name => string.Join(" by ",
            _families.Select((f, i) => Range(i, f.Lines.Select(l => l.Label))));

        /// Which grid a place belongs to: preferably one it is not outside of; then the one it
        /// lies least far past; then the one whose lines it misses least.
        public int IndexFor(double x, double y)
        {
            // With one grid every place belongs to it, and Reach is not worked out at all.
            if (!Several)
                return 0;
            int best = 0;
            // The starting score is the worst possible, so the first grid always replaces it and
            // best is a real choice even when every grid has the place outside.
            var bestScore = (Outside: true, Past: double.MaxValue, Miss: double.MaxValue);
            for (int i = 0; i < _grids.Count; i++)
            {
                var score = _grids[i].Reach(x, y);
                // Scores are ranked in order. Being inside a grid comes first; then the distance
                // past the outer lines, where a difference of 1 mm or less counts as a tie; then
                // the summed miss. For example, a place 500 mm past grid 0 and 0 mm past grid 1
                // goes to grid 1 even if it lies nearer grid 0's lines.
                bool better = score.Outside != bestScore.Outside
                    ? !score.Outside
                    : Math.Abs(score.Past - bestScore.Past) > 1.0
                        ? score.Past < bestScore.Past
                        : score.Miss < bestScore.Miss;
                if (better) { best = i; bestScore = score; }
            }
            return best;
        }

        public GridLocator For(double x, double y) => _grids[IndexFor(x, y)];
        /// <summary>
        /// Several points are resolved by their average x and y, so a run is placed by its
        /// midpoint. Points that are null or shorter than two values are ignored. With none left,
        /// the first grid is used.
        /// </summary>
        public GridLocator For(IEnumerable<double[]> points)
        {
            if (!Several)
                return this;
            var all = points.Where(p => p != null && p.Length >= 2).ToList();
            if (all.Count == 0)
                return _grids[0];
            return For(all.Average(p => p[0]), all.Average(p => p[1]));
        }
        /// <summary>
        /// Returns null when no grid has the label. On a one-grid locator it can be this locator or
        /// null.
        /// </summary>
        public GridLocator WithLine(string label) => _grids.FirstOrDefault(g => g.FamilyOf(label) >= 0);

        /// (outside any family, how far past the outer lines taken over all families, the
        /// summed distance to each family's nearest line): how well a place fits this grid.
        (bool Outside, double Past, double Miss) Reach(double x, double y)
        {
            // Past is the root of the summed squares of the overshoot in each family. For example,
            // 3000 mm past in one direction and 4000 mm in the other gives 5000.
            bool any = false;
            double squares = 0, miss = 0;
            foreach (GridFamily f in _families)
            {
                if (f.Lines.Count == 0) continue;
                double s = f.Nx * x + f.Ny * y;
                any |= OutsideFamily(f, s);
                double beyond = Math.Max(0, Math.Max(f.Lines[0].Pos - s,
                                                     s - f.Lines[f.Lines.Count - 1].Pos));
                squares += beyond * beyond;
                miss += f.Lines.Min(l => Math.Abs(s - l.Pos));
            }
            return (any, Math.Sqrt(squares), miss);
        }

        /// A place named by the lines of the grid it falls in.
        public GridSpot Locate(double x, double y, double tolerance = DefaultTolerance)
        {
            // On a multi-grid locator this already routes to the best grid and fills in spot.Grid.
            GridSpot rect = LocateRectangular(x, y, tolerance);

            // A radial grid is resolved as well: whichever names its place more nearly
            // (fewest millimetres off its own lines; on a tie the rectangular reading kept).
            if (_radials.Count == 0)
                return rect;
            GridSpot radial = LocateRadial(x, y, tolerance);
            if (radial == null)
                return rect;
            // Text is null only when there is no rectangular family. An outside rectangular
            // reading always gives way to any radial reading.
            if (rect.Text == null || rect.Outside)
                return radial;
            // The offsets are compared in millimetres. On a tie the rectangular reading is kept. A
            // one-family or ring-only reading has an OffsetB of 0, which favours it here.
            return Math.Abs(radial.OffsetA) + Math.Abs(radial.OffsetB)
                 < Math.Abs(rect.OffsetA) + Math.Abs(rect.OffsetB) ? radial : rect;
        }

        /// A radial grid placement, or null: a place within a radial grid is named by the arc
        /// nearest it and the ray nearest it. Within tolerance of the centre the place is the
        /// grid's centre.
        GridSpot LocateRadial(double x, double y, double tolerance)
        {
            // Over several radial grids, the reading with the smallest total offset wins. Grids
            // that reject the place are skipped.
            GridSpot best = null;
            double bestMiss = double.MaxValue;
            foreach (RadialGridInfo r in _radials)
            {
                double dx = x - r.Cx, dy = y - r.Cy;
                double radius = Math.Sqrt(dx * dx + dy * dy);
                // Arcs are sorted by radius so that radii[0] is the innermost arc and the last one
                // is the outermost.
                List<double> radii = r.Arcs.Select(a => a.Radius).OrderBy(v => v).ToList();
                // The margin past the outermost and innermost arcs: the widest gap between
                // arcs, but no less than OutsideMargin.
                double margin = Math.Max(OutsideMargin, radii.Count < 2 ? 0
                    : radii.Zip(radii.Skip(1), (a, b) => b - a).Max());
                // A place within tolerance of the centre is never rejected. The inner limit
                // applies only when the margin still leaves a positive radius inside the innermost
                // arc.
                if (radius >= tolerance
                    && (radius > radii[radii.Count - 1] + margin
                        || (radius < radii[0] - margin && radii[0] - margin > 0)))
                    continue; // outside the grid

                double angle = Math.Atan2(dy, dx);
                // The margin is turned into an angle by dividing it by the radius, floored at 1
                // mm. This gives every arc's sweep the same linear slack at any radius, so the
                // angle allowed widens near the centre. For example, a 3000 mm margin at a 6000 mm
                // radius allows 0.5 rad past either end.
                if (radius < tolerance || r.Arcs.Any(a => InSweep(a, angle, margin / Math.Max(radius, 1))))
                {
                    // The nearest arc; a place is off it by the radial distance, exactly as a
                    // rectangular place is off its straight line.
                    RadialArcInfo arc = r.Arcs.OrderBy(a => Math.Abs(radius - a.Radius)).First();
                    var spot = new GridSpot { Radial = true, LabelA = arc.Label };
                    spot.OffsetA = Math.Round(radius - arc.Radius, 0);
                    (string Label, double Offset, bool On) arcRef = (arc.Label, spot.OffsetA, Math.Abs(radius - arc.Radius) <= tolerance);
                    if (radius < tolerance)
                    {
                        // At the centre the arc offset is replaced by the radius itself, that is,
                        // the distance from the centre.
                        spot.OffsetA = Math.Round(radius, 0);
                        spot.Text = "centre of " + arc.Label;
                        spot.AtIntersection = false;
                    }
                    else if (r.Lines.Count == 0)
                    {
                        // A ring without radial lines to name a ray by: the place is said by
                        // its arc alone.
                        spot.Text = arcRef.On ? "on ring " + arc.Label : Named(arcRef);
                        spot.AtIntersection = false;
                    }
                    else
                    {
                        (RadialLineInfo Line, double Off)? ray = null;
                        foreach (RadialLineInfo l in r.Lines)
                            foreach (double rayAngle in l.TwoSided ? new[] { l.Angle, l.Angle + Math.PI } : new[] { l.Angle })
                            {
                                double off = Wrap(angle - rayAngle);
                                if (ray == null || Math.Abs(off) < Math.Abs(ray.Value.Off))
                                    ray = (l, off);
                            }
                        // The angular miss is turned into an arc length at the place's radius, so
                        // it is compared in millimetres as a rectangular offset is. For example,
                        // 0.05 rad at 8000 mm gives 400.
                        double offset = Math.Round(ray.Value.Off * radius, 0);
                        spot.LabelB = ray.Value.Line.Label;
                        spot.OffsetB = offset;
                        spot.AtIntersection = arcRef.On && Math.Abs(offset) <= tolerance;
                        // An arc+ offset means the place lies outside the arc. A ray+ offset means
                        // it lies counter-clockwise of the ray.
                        spot.Text = Named(arcRef) + "/" + Named((ray.Value.Line.Label, offset, Math.Abs(offset) <= tolerance));
                    }
                    double miss = Math.Abs(spot.OffsetA) + Math.Abs(spot.OffsetB);
                    if (miss < bestMiss) { bestMiss = miss; best = spot; }
                }
            }
            return best;
        }

        static bool InSweep(RadialArcInfo arc, double angle, double slack)
        {
            // A full circle, to within 1e-9, contains every angle.
            if (arc.Sweep >= 2 * Math.PI - 1e-9)
                return true;
            // d is the angle counter-clockwise from the start, in [0, 2pi). The second test lets a
            // place lie slack before the start.
            double d = Wrap(angle - arc.StartAngle);
            if (d < 0) d += 2 * Math.PI;
            return d <= arc.Sweep + slack || d >= 2 * Math.PI - slack;
        }

        /// <summary>
        /// Brings an angle into (-pi, pi]. The % operator keeps the sign, so both corrections are
        /// needed.
        /// </summary>
        static double Wrap(double a)
        {
            a %= 2 * Math.PI;
            if (a > Math.PI) a -= 2 * Math.PI;
            else if (a <= -Math.PI) a += 2 * Math.PI;
            return a;
        }

        /// <summary>
        /// The per-grid call runs with Several false, so this does not recurse again.
        /// </summary>
        GridSpot LocateRectangular(double x, double y, double tolerance)
        {
            if (Several)
            {
                int i = IndexFor(x, y);
                GridSpot spot = _grids[i].LocateRectangular(x, y, tolerance);
                // Grid is the index into Grids, so two grids with the same labels can still be
                // told apart.
                spot.Grid = i;
                return spot;
            }
            var spot2 = new GridSpot();
            // With no families the spot stays empty with Text null; Locate and Where rely on that.
            if (_families.Count == 0)
                return spot2;

            var parts = new List<(string Label, double Offset, bool On)>();
            foreach (GridFamily f in _families)
            {
                double s = f.Nx * x + f.Ny * y;
                (string Label, double Pos) nearest = f.Lines.OrderBy(l => Math.Abs(s - l.Pos)).First();
                double offset = s - nearest.Pos;
                parts.Add((nearest.Label, offset, Math.Abs(offset) <= tolerance));
                spot2.Outside |= OutsideFamily(f, s);
            }

            // Being outside in any one family makes the whole place outside. The coordinates are
            // then given instead of far-off offsets.
            if (spot2.Outside)
            {
                // Outside the grid: named by a line off the main grid that the place is on,
                // else by its coordinates.
                spot2.LabelA = parts[0].Label;
                spot2.OffsetA = Math.Round(parts[0].Offset, 0);
                spot2.Text = ExtraLine(x, y, tolerance) is string off ? "on line " + off + " (outside the grid)"
                    : "x " + Mm(x) + ", y " + Mm(y) + " (outside the grid)";
                return spot2;
            }

            // A place not at an intersection of the main grid also names a line off the main
            // grid that it lies on.
            spot2.LabelA = parts[0].Label;
            spot2.OffsetA = Math.Round(parts[0].Offset, 0);
            if (parts.Count > 1)
            {
                spot2.LabelB = parts[1].Label;
                spot2.OffsetB = Math.Round(parts[1].Offset, 0);
                // An intersection needs both main lines within tolerance.
                spot2.AtIntersection = parts.Count == 2 && parts[0].On && parts[1].On;
                spot2.Text = Named(parts[0]) + "/" + Named(parts[1]);
                if (!spot2.AtIntersection && ExtraLine(x, y, tolerance) is string extra)
                    spot2.Text += " (on line " + extra + ")";
            }
            else
            {
                spot2.LabelB = null;
                spot2.OffsetB = 0;
                spot2.AtIntersection = false;
                // A grid of one family names only that family's line.
                spot2.Text = parts[0].On ? "on grid " + parts[0].Label : Named(parts[0]);
                if (ExtraLine(x, y, tolerance) is string extra)
                    spot2.Text += " (on line " + extra + ")";
            }
            return spot2;
        }

        /// The label of a line off the main grid that the place lies within tolerance of, or
        /// null.
        string ExtraLine(double x, double y, double tolerance)
        {
            // Extras come in order of most lines first, so the fullest extra family names the line
            // when several are in reach.
            foreach (GridFamily f in _extras)
            {
                double s = f.Nx * x + f.Ny * y;
                (string Label, double Pos) near = f.Lines.OrderBy(l => Math.Abs(s - l.Pos)).First();
                if (Math.Abs(s - near.Pos) <= tolerance)
                    return near.Label;
            }
            return null;
        }

        /// Whether a position across a family lies further past its outer lines than the
        /// larger of OutsideMargin and the family's widest spacing.
        static bool OutsideFamily(GridFamily f, double s)
        {
            if (f.Lines.Count == 0)
                return false;
            // Spacings is defined on GridFamily. Using the widest spacing as a margin keeps a
            // place one bay past a wide grid still inside it.
            List<double> spacings = f.Spacings();
            double margin = Math.Max(OutsideMargin, spacings.Count == 0 ? 0 : spacings.Max());
            return s < f.Lines[0].Pos - margin || s > f.Lines[f.Lines.Count - 1].Pos + margin;
        }

        /// The place a run from a to b takes up, named in the grid the run belongs to: one name
        /// when both ends name the same place, else "first to second".
        public string PlaceOf(double[] a, double[] b)
        {
            // Both ends are placed in one grid, the one at their midpoint, so a run is never named
            // from two grids.
            if (Several)
                return For(new[] { a, b }).PlaceOf(a, b);
            GridSpot first = Locate(a[0], a[1]), second = Locate(b[0], b[1]);
            string s = first.Text, t = second.Text;
            // With no rectangular grid and no radial reading, the result is null.
            if (s == null || t == null)
                return s;
            if (string.Equals(s, t, StringComparison.Ordinal))
                return s;
            // Both ends outside: "outside the grid" is said once, at the end.
            if (!first.Outside || !second.Outside)
                return s + " to " + t;
            // Only the first end's suffix is removed; the second end keeps its suffix, so the note
            // appears once, at the end.
            return s.Replace(" (outside the grid)", string.Empty) + " to " + t;
        }

        /// <summary>
        /// An off-line position is shown as label, sign and whole millimetres. For example, label B
        /// with offset -412.6 gives "B-413".
        /// </summary>
        static string Named((string Label, double Offset, bool On) p) =>
            p.On ? p.Label
                 : p.Label + (p.Offset > 0 ? "+" : "-") +
                   Math.Abs(Math.Round(p.Offset)).ToString("0", CultureInfo.InvariantCulture);

        /// The grid line a run lies on and the bay it spans across the other family (the
        /// "1-2" of "B, 1-2"). Null when the run lies on no line of either family.
        public (string Line, string Between)? Bay(double[] a, double[] b, double tolerance = DefaultTolerance)
        {
            if (Several)
                return For(new[] { a, b }).Bay(a, b, tolerance);
            if (_families.Count < 2)
                return null;
            // The run is tried as lying on a line of family 0 first, then of family 1. The first
            // family that holds both ends is the one used.
            for (int h = 0; h < 2; h++)
            {
                GridFamily f = _families[h], g = _families[1 - h];
                double sa = f.Nx * a[0] + f.Ny * a[1];
                double sb = f.Nx * b[0] + f.Ny * b[1];
                (string Label, double Pos) line = f.Lines.OrderBy(l => Math.Abs(sa - l.Pos)).First();
                if (Math.Abs(sa - line.Pos) > tolerance || Math.Abs(sb - line.Pos) > tolerance)
                    continue;
                double across1 = g.Nx * a[0] + g.Ny * a[1];
                double across2 = g.Nx * b[0] + g.Ny * b[1];
                // The run's extent across the other family is widened by tolerance, so lines at
                // its ends count as lines it spans.
                double lo = Math.Min(across1, across2) - tolerance;
                double hi = Math.Max(across1, across2) + tolerance;
                var between = g.Lines.Where(l => l.Pos >= lo && l.Pos <= hi).Select(l => l.Label).ToList();
                // Two or more crossed lines name the bay from the first to the last. Otherwise the
                // lines bracketing the run are used. As a last resort the single crossed line, or
                // "between lines", is given.
                string bay = between.Count >= 2 ? between[0] + "-" + between[between.Count - 1]
                    : Bracket(g, Math.Min(across1, across2), Math.Max(across1, across2), tolerance)
                   ?? (between.Count == 1 ? "at " + between[0] : "between lines");
                return (line.Label, bay);
            }
            return null;
        }

        /// The last line of a family at or before lo and the first at or after hi, as "A-B",
        /// or "at A" when they are one line. Null when either is missing.
        static string Bracket(GridFamily family, double lo, double hi, double tolerance)
        {
            // The tolerance lets a line just past lo still count as at or before it. Lines are
            // sorted, so Last and First are the nearest lines on each side.
            string line1 = family.Lines.Where(l => l.Pos <= lo + tolerance).Select(l => l.Label).LastOrDefault();
            string line2 = family.Lines.Where(l => l.Pos >= hi - tolerance).Select(l => l.Label).FirstOrDefault();
            return line1 != null && line2 != null ? (string.Equals(line1, line2, StringComparison.Ordinal) ? "at " + line1 : line1 + "-" + line2) : null;
        }

        /// The lines of one family that an outline's points fall between. Null when the family
        /// does not exist or there are no points.
        public string BayOf(int family, IEnumerable<double[]> points, double tolerance = DefaultTolerance)
        {
            if (Several)
            {
                // The points are enumerated once here and reused, so a lazy sequence is not
                // enumerated twice.
                List<double[]> all = points.ToList();
                return For(all).BayOf(family, all, tolerance);
            }
            // Outside the family range, which includes a multi-grid locator routed to a grid with
            // fewer families, the result is null rather than an exception.
            if (family < 0 || family >= _families.Count)
                return null;
            GridFamily f = _families[family];
            List<double> across = points.Select(p => f.Nx * p[0] + f.Ny * p[1]).ToList();
            return across.Count == 0 ? null : Bracket(f, across.Min(), across.Max(), tolerance);
        }

        /// The line of a family that a run through p in direction (dx, dy) crosses squarely at
        /// p, or null when p is not within tolerance of that family's nearest line.
        public string LineAcross(double[] p, double dx, double dy, double tolerance = DefaultTolerance)
        {
            if (Several)
                return For(p[0], p[1]).LineAcross(p, dx, dy, tolerance);
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9)
                return null;
            foreach (GridFamily f in _families)
            {
                // The run direction must lie within SquareAngle of the family's normal, that is,
                // square to its lines. Only the first such family is looked at, and its result is
                // returned.
                if (Math.Abs(f.Nx * dx + f.Ny * dy) / len < Math.Cos(SquareAngle))
                    continue; // not square to this family's lines
                if (f.Lines.Count == 0) continue; // no line of this family to name

                double s = f.Nx * p[0] + f.Ny * p[1];
                (string Label, double Pos) near = f.Lines.OrderBy(l => Math.Abs(s - l.Pos)).First();
                return Math.Abs(s - near.Pos) <= tolerance ? near.Label : null;
            }
            return null;
        }

        /// The crossings a set of places of one grid stand at (the key is the grid's index in
        /// Grids): each family's labels as a range, "A-D/1-3".
        public string Describe(IGrouping<int, GridSpot> spots)
        {
            GridLocator g = _grids[spots.Key];
            return g.Range(0, spots.Select(s => s.LabelA))
                + (g._families.Count > 1 ? "/" + g.Range(1, spots.Select(s => s.LabelB)) : string.Empty);
        }

        public int FamilyOf(string label)
        {
            if (!Several)
                return _families.FindIndex(f => f.Lines.Any(l => string.Equals(l.Label, label, StringComparison.OrdinalIgnoreCase)));
            GridLocator g = WithLine(label);
            return g == null ? -1 : g.FamilyOf(label);
        }

        /// The distance between the grid lines a run's two ends lie on, for a run square to a
        /// family's lines, rounded to a tenth of a millimetre. Null when the run is too short,
        /// or its ends do not lie on two different lines of such a family.
        public double? GridSpan(double[] a, double[] b, double tolerance = DefaultTolerance)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A run shorter than 1 mm has no usable direction.
            if (len < 1)
                return null;
            if (Several)
                return For(new[] { a, b }).GridSpan(a, b, tolerance);
            foreach (GridFamily f in _families)
            {
                if (Math.Abs(f.Nx * dx + f.Ny * dy) / len < Math.Cos(SquareAngle))
                    continue; // not square to this family's lines

                double sa = f.Nx * a[0] + f.Ny * a[1];
                double sb = f.Nx * b[0] + f.Ny * b[1];
                (string Label, double Pos) na = f.Lines.OrderBy(l => Math.Abs(sa - l.Pos)).First();
                (string Label, double Pos) nb = f.Lines.OrderBy(l => Math.Abs(sb - l.Pos)).First();
                // Both ends must snap to lines, and to different positions. A run whose ends share
                // a line gives no span.
                if (Math.Abs(sa - na.Pos) <= tolerance && Math.Abs(sb - nb.Pos) <= tolerance
                    && Math.Abs(na.Pos - nb.Pos) > 1)
                    return Math.Round(Math.Abs(na.Pos - nb.Pos), 1);
            }
            return null;
        }

        public string LevelText(double z) => LevelText(z, LevelSnap);

        /// An elevation as the level it is at, when one lies within snap of it, else as itself.
        public string LevelText(double z, double snap) => Metres(NearestLevel(z, snap)?.Z ?? z);

        public LevelInfo NearestLevel(double z) => NearestLevel(z, LevelSnap);

        /// The level nearest an elevation, or null when none lies within snap of it.
        public LevelInfo NearestLevel(double z, double snap)
        {
            // An empty Levels gives null, so the elevation is shown as itself.
            LevelInfo nearest = Levels.OrderBy(l => Math.Abs(l.Z - z)).FirstOrDefault();
            if (nearest == null || Math.Abs(nearest.Z - z) > snap)
                return null;
            return nearest;
        }

        /// A place named by the gridlines it lies between (or its coordinates) and its level.
        public string Where(double[] p, double tolerance = DefaultTolerance) =>
            (Locate(p[0], p[1], tolerance).Text ?? ("x " + Mm(p[0]) + ", y " + Mm(p[1]))) + " " + LevelText(p[2]);

        /// How many levels lie between two elevations, each end moved inwards by the
        /// default tolerance.
        public int LevelsCrossed(double z1, double z2)
        {
            // The range is shrunk by 300 mm at each end, so levels at or near the run's own ends
            // are not counted. A run shorter than 600 mm crosses none.
            double lo = Math.Min(z1, z2) + DefaultTolerance, hi = Math.Max(z1, z2) - DefaultTolerance;
            return Levels.Count(l => l.Z > lo && l.Z < hi);
        }

        /// An elevation in millimetres as signed metres to three decimals: "+20.250" above the
        /// origin, "-0.400" below it.
        public static string Metres(double mm)
        {
            // The rounding to whole millimetres comes first, so a tiny negative value such as -0.4
            // gives "+0.000" rather than "-0.000".
            double m = Math.Round(mm) / 1000.0;
            return (m >= 0 ? "+" : "-") + Math.Abs(m).ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// A distance in millimetres as metres to three decimals, without a sign for positive
        /// values.
        public static string Span(double mm) =>
            (Math.Round(mm) / 1000.0).ToString("0.000", CultureInfo.InvariantCulture);

        static string Mm(double v) => v.ToString("0", CultureInfo.InvariantCulture);

        /// The labels given, in the family's order: "A-D" when they are consecutive lines of
        /// the family, else listed.
        public string Range(int family, IEnumerable<string> labels)
        {
            if (Several)
            {
                var all = labels.ToList();
                GridLocator g = all.Count > 0 ? WithLine(all[0]) : null;
                return g == null ? _grids[0].Range(family, all) : g.Range(family, all);
            }
            // A family the grid does not have lists the labels as given, with duplicates removed.
            if (family >= _families.Count)
                return string.Join(", ", labels.Distinct(StringComparer.OrdinalIgnoreCase));
            // The labels are placed in family order, so input order does not matter. Labels that
            // are not in the family are dropped.
            List<string> order = _families[family].Lines.Select(l => l.Label).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var set = new HashSet<string>(labels, StringComparer.OrdinalIgnoreCase);
            List<int> idx = order.Select((l, i) => (l, i)).Where(x => set.Contains(x.l)).Select(x => x.i).ToList();
            if (idx.Count == 0) return string.Empty;
            if (idx.Count == 1) return order[idx[0]];
            // Consecutive means the indexes are contiguous. For example, indexes 1, 2 and 3 give
            // "B-D", while 1 and 3 give "B, D".
            return idx[idx.Count - 1] - idx[0] == idx.Count - 1
                ? order[idx[0]] + "-" + order[idx[idx.Count - 1]]
                : string.Join(", ", idx.Select(i => order[i]));
        }

        /// A run of spacings with equal neighbours collapsed, as "3 x 4.400, 6.000".
        public static string Spacings(IReadOnlyList<double> spacings)
        {
            var groups = new List<(double Gap, int Count)>();
            foreach (double g in spacings)
            {
                // Only neighbouring spacings are merged, within 1 mm of the group's first gap. For
                // example, 4400, 4400, 4400, 6000 gives "3 x 4.400, 6.000".
                if (groups.Count > 0 && Math.Abs(groups[groups.Count - 1].Gap - g) < 1.0)
                    groups[groups.Count - 1] = (groups[groups.Count - 1].Gap, groups[groups.Count - 1].Count + 1);
                else
                    groups.Add((g, 1));
            }
            return string.Join(", ", groups.Select(g => (g.Count > 1 ? g.Count.ToString(CultureInfo.InvariantCulture) + " x " : string.Empty) + Span(g.Gap)));
        }

        /// Warnings about a set of grid lines being added where there is already a grid. Two
        /// things are checked against each existing grid: labels the new lines share with it
        /// (a reference such as "A/1" would then name lines of two grids), noting when every new
        /// line is already one of its lines at the same position; and, for a new grid of two
        /// directions, an existing grid of two directions that covers the same region.
        public static List<string> NewGridWarnings(IEnumerable<GridLineInfo> planned, IEnumerable<GridLineInfo> existing)
        {
            var warnings = new List<string>();
            var lines = planned.Where(l => !string.IsNullOrWhiteSpace(l.Label)).ToList();
            // The existing lines are grouped into grids by the same rules the locator uses for
            // places.
            var model = new GridLocator(existing, Array.Empty<LevelInfo>());
            if (!model.HasGrid || lines.Count == 0)
                return warnings;
            // The Grid name is dropped from the planned lines, so they form a single grid for the
            // overlap test.
            var merging = new GridLocator(lines.Select(l => new GridLineInfo
            {
                Label = l.Label, Nx = l.Nx, Ny = l.Ny, D = l.D
            }), Array.Empty<LevelInfo>());

            foreach (GridLocator existingGrid in model.Grids.Where(g => g.Families.Count > 0))
            {
                // Planned labels are checked against the existing grid's main families only.
                List<string> taken = lines.Select(l => l.Label.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                                          .Where(l => existingGrid.FamilyOf(l) >= 0).ToList();
                if (taken.Count > 0)
                {
                    // Every planned line is one of this grid's lines already, position included:
                    // that is the grid having been created before, not a new one being added on top.
                    bool repeat = lines.All(l =>
                    {
                        var canon = Canonical(l.Nx, l.Ny, l.D);
                        if (canon == null)
                            return false;
                        var (nx, ny, d) = canon.Value;
                        return existingGrid.Families.Any(f => Math.Abs(f.Nx * ny - f.Ny * nx) < ParallelTolerance
                                                           && f.Nx * nx + f.Ny * ny > 0
                                                           && f.Lines.Any(x => string.Equals(x.Label, l.Label.Trim(), StringComparison.OrdinalIgnoreCase)
                                                                               && Math.Abs(x.Pos - d) < 1.0));
                    });

                    string firstLetters = taken.FirstOrDefault(l => existingGrid.FamilyOf(l) == 0);
                    string secondNumbers = taken.FirstOrDefault(l => existingGrid.FamilyOf(l) == 1);
                    // The example reference uses one label from each existing family when both are
                    // taken, else the first taken label.
                    string example = firstLetters != null && secondNumbers != null ? firstLetters + "/" + secondNumbers : taken[0];
                    warnings.Add("WARNING: label" + (taken.Count == 1 ? string.Empty : "s") + " "
                        + string.Join(", ", taken.Take(12)) + (taken.Count > 12 ? ", ..." : string.Empty)
                        + " already exist" + (taken.Count == 1 ? "s" : string.Empty) + " in grid " + existingGrid.Name
                        + " (" + existingGrid.ExtentText() + ")" + (repeat ? ", at the same positions: this grid repeats it (was it created already?)" : string.Empty)
                        + ". A reference such as \"" + example + "\" would then name lines of two grids; give this grid labels of its own (a prefix, for example C" + taken[0] + ").");
                }

                // Two grids covering the same region: a place inside both is named from
                // whichever grid it fits better, which a reader of the labels cannot tell.
                if (merging.Families.Count == 2 && existingGrid.Families.Count == 2 && Overlap(merging, existingGrid))
                    warnings.Add("WARNING: this grid overlaps grid " + existingGrid.Name
                        + " (" + existingGrid.ExtentText() + "): a place inside both is named from the nearer grid's lines. Keep grids apart, or add lines to the existing grid instead.");
            }

            return warnings;
        }

        /// The corners where the outer lines of the two main families cross.
        List<double[]> Corners()
        {
            var corners = new List<double[]>();
            if (_families.Count < 2 || _families[0].Lines.Count == 0 || _families[1].Lines.Count == 0)
                return corners;
            GridFamily a = _families[0], b = _families[1];
            // Both main families are assumed not parallel; with near-zero det there are no
            // corners.
            double det = a.Nx * b.Ny - a.Ny * b.Nx;
            if (Math.Abs(det) < 1e-9)
                return corners;
            foreach (double u in new[] { a.Lines[0].Pos, a.Lines[a.Lines.Count - 1].Pos })
                foreach (double v in new[] { b.Lines[0].Pos, b.Lines[b.Lines.Count - 1].Pos })
                    corners.Add(new[] { (u * b.Ny - a.Ny * v) / det, (a.Nx * v - u * b.Nx) / det });
            return corners;
        }

        string ExtentText()
        {
            List<double[]> c = Corners();
            return c.Count == 0 ? "one direction only"
                : "x " + Mm(c.Min(p => p[0])) + " to " + Mm(c.Max(p => p[0])) +
                  ", y " + Mm(c.Min(p => p[1])) + " to " + Mm(c.Max(p => p[1]));
        }

        static bool Overlap(GridLocator a, GridLocator b)
        {
            List<double[]> ca = a.Corners(), cb = b.Corners();
            if (ca.Count == 0 || cb.Count == 0)
                return false;
            foreach (GridFamily f in a._families.Concat(b._families))
            {
                var ea = ca.Select(p => f.Nx * p[0] + f.Ny * p[1]).ToList();
                var eb = cb.Select(p => f.Nx * p[0] + f.Ny * p[1]).ToList();
                // The corners are projected onto every family normal of both grids, a
                // separating-axis test over these directions. A shared extent of 1 mm or less
                // counts as apart.
                double overlap = Math.Min(ea.Max(), eb.Max()) - Math.Max(ea.Min(), eb.Min());
                if (overlap <= 1.0)
                    return false; // disjoint on this family, so nowhere is in both grids
            }
            // Overlapping across every family's direction: the two grids cover a common region.
            return true;
        }

        /// Two lines are the same line: the same label, direction and position.
        internal static bool SameLine(GridLineInfo a, GridLineInfo b)
        {
            if (!string.Equals((a.Label ?? string.Empty).Trim(), (b.Label ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            var ca = Canonical(a.Nx, a.Ny, a.D);
            var cb = Canonical(b.Nx, b.Ny, b.D);
            // Same label, ignoring case and surrounding spaces; parallel with the same sense after
            // Canonical; and positions within 1 mm.
            return ca != null && cb != null
                && Math.Abs(ca.Value.Nx * cb.Value.Ny - ca.Value.Ny * cb.Value.Nx) < ParallelTolerance
                && ca.Value.Nx * cb.Value.Nx + ca.Value.Ny * cb.Value.Ny > 0
                && Math.Abs(ca.Value.D - cb.Value.D) < 1.0;
        }
    }

}
