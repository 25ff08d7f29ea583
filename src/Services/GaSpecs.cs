using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// General arrangement (GA) specifications: the split values a GA is laid out by, the
    /// annotation kinds that may accompany it, the GA views, and the pure math that projects model
    /// objects onto a drawing's plane, splits them between sheets and plans their annotations, so
    /// everything here is unit-testable without Tekla.
    /// </summary>
    internal static class GaSpecs
    {
        public const string Plan = "plan";
        public const string Elevation = "elevation";

        public const string AssemblyMarks = "assemblyMarks";
        public const string LevelMarks = "levelMarks";
        public const string GridDimensions = "gridDimensions";

        public const string SplitPhase = "phase";
        public const string SplitLevel = "level";
        public const string SplitGridLine = "gridLine";

        /// <summary>Annotation kinds a GA may carry: assembly-mark callouts, level marks, grid-line dimensions.</summary>
        public static readonly string[] AnnotateKinds = { "assemblyMarks", "levelMarks", "gridDimensions" };

        /// <summary>
        /// GA split values: one drawing per phase, per level (a plan per level), or per grid line
        /// (an elevation per line). Empty means one drawing for the whole selection.
        /// </summary>
        public static readonly string[] SplitKinds = { SplitPhase, SplitLevel, SplitGridLine };

        /// <summary>Keys a view JSON object may carry; unknown keys are rejected (catches mis-nesting).</summary>
        private static readonly string[] ObjectKeys = { "kind", "level", "gridLine", "lookFrom", "depthUp", "depthDown" };

        /// <summary>Default slice depth above (and below, for a plan) the slice plane in mm, used
        /// when the caller gives none.</summary>
        public const double PlanDepthUp = 500;
        public const double PlanDepthDown = 1000;
        public const double ElevationDepth = 1000;
        /// <summary>Largest allowed depth in mm.</summary>
        public const double MaxDepth = 100000;
        /// <summary>Margin in mm around the selection's box in the two in-plane directions, so the
        /// outline and dimensions have room.</summary>
        public const double SliceMargin = 1000;

        /// <summary>Most views on one GA sheet.</summary>
        public const int MaxViews = 12;

        /// <summary>More sheets than this ask back before creating them, unless the caller confirms.</summary>
        public const int SheetsWithoutConfirm = 5;

        /// <summary>Result text when splitBy is absent but <c>confirm</c> is given.</summary>
        public const string ConfirmWithoutSplit =
            "confirm applies only with splitBy (more than 5"
            + " sheets ask first); one GA drawing needs no confirm. Nothing was created.";

        /// <summary>Wall-clock seconds the tool estimates per drawing call.</summary>
        public const int SplitSecondsPerCall = 120;

        /// <summary>Most GA drawings one call may create; also the length a sheet name is cut to.</summary>
        public const int MaxSheets = 100;

        /// <summary>Most levels one call may detail, and most level marks put on one view.</summary>
        public const int MaxLevelsPerView = 30;

        /// <summary>
        /// Parses the detail kinds for a details view. Every kind is validated before any of
        /// them is used, so a bad list never half-runs; an empty list is allowed and puts only the
        /// GA's own objects on the view.
        /// </summary>
        public static (IReadOnlyList<string> Details, int MaxDetails) ParseDetails(
            IReadOnlyList<string> details, int? maxDetails)
        {
            List<string> kinds;
            try { kinds = ErectionDetailRules.ParseKinds(details); }
            catch (ArgumentException exc) { throw new ModelEditValidationException(exc.Message + " Nothing was created."); }
            if (maxDetails.HasValue)
            {
                // maxDetails with no detail kinds is rejected rather than ignored, so the caller
                // learns it had no effect.
                if (kinds.Count == 0)
                    throw new ModelEditValidationException(
                        "maxDetails applies only with details (bases, splices, nodes, bracing, levelChanges or all). Nothing was created.");
                int max = maxDetails.Value;
                if (max < 1 || max > MaxLevelsPerView)
                    throw new ModelEditValidationException(
                        "maxDetails = " + max.ToString(CultureInfo.InvariantCulture)
                        + " must be between 1 and " + MaxLevelsPerView.ToString(CultureInfo.InvariantCulture)
                        + ". Nothing was created.");
            }
            // Eight details is the default cap when details are asked for without maxDetails.
            return (kinds, maxDetails ?? 8);
        }

        /// <summary>Parses the split value; null means no split (one drawing).</summary>
        public static string ParseSplitBy(string splitBy)
        {
            // Blank means no split and returns null; anything else must be one of SplitKinds.
            return string.IsNullOrWhiteSpace(splitBy) ? null : ModelEditValidation.ParseEnum(splitBy, SplitKinds, SplitPhase, "splitBy");
        }

        /// <summary>Normalises the annotate list into distinct canonical kinds, preserving order.</summary>
        public static IReadOnlyList<string> ParseAnnotate(IReadOnlyList<string> annotate)
        {
            var kinds = new List<string>();
            foreach (var text in annotate ?? Array.Empty<string>())
            {
                // Empty canonical means "unrecognised"; an explicit empty string in a non-null list
                // is a programming error worth a clear message.
                var kind = ModelEditValidation.ParseEnum(text, AnnotateKinds, string.Empty, "annotate[]");
                if (kind.Length == 0)
                    throw new ModelEditValidationException("annotate contains an empty entry; use assemblyMarks, levelMarks or gridDimensions.");
                if (!kinds.Contains(kind))
                    kinds.Add(kind);
            }
            return kinds;
        }

        /// <summary>View kinds a view entry may name.</summary>
        private static readonly string[] AllKinds = { "front", "top", "end", "3d", "plan", "elevation" };

        /// <summary>
        /// Parses the GA view list. Each entry is an axonometric view by name ("top", "front",
        /// "end", "3d"), a plan ("plan" plus a level), an elevation ("elevation" plus a grid line),
        /// or an object form that fixes the look side and slice depth, e.g.
        /// {"kind": "elevation", "gridLine": "B", "lookFrom": "-y", "depthUp": 1500}. Omitted views
        /// default to front and top. The value is a JSON element because MCP arguments arrive as
        /// loosely typed JSON.
        /// </summary>
        /// <param name="splitBy">With a split per level or grid line a level plan or a grid-line elevation may omit the level or grid line.</param>
        public static IReadOnlyList<GaViewSpec> ParseViews(JsonElement? views, string splitBy)
        {
            // With no views the split decides the default: a per-level split gets one plan, a
            // per-grid-line split one elevation, otherwise front and top.
            if (!views.HasValue || views.Value.ValueKind == JsonValueKind.Undefined || views.Value.ValueKind == JsonValueKind.Null)
            {
                switch (splitBy)
                {
                    case SplitLevel: return new[] { Default(Plan) };
                    case SplitGridLine: return new[] { Default(Elevation) };
                    default: return new[] { Default("front"), Default("top") };
                }
            }
            var element = views.Value;
            // A single view given outside an array is accepted as a one-item list.
            var items = element.ValueKind == JsonValueKind.Array
                ? element.EnumerateArray().ToList()
                : new List<JsonElement> { element };
            if (items.Count == 0)
                throw new ModelEditValidationException("views is empty: a GA drawing needs at least one view. " +
                    "Give some of " + string.Join(", ", AllKinds) + ", or omit views for front and top.");
            if (items.Count > MaxViews)
                throw new ModelEditValidationException("views has " + items.Count + " entries; at most " +
                    MaxViews + " views go on one GA sheet.");
            var specs = new List<GaViewSpec>();
            for (int i = 0; i < items.Count; i++)
            {
                var name = "views[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                var spec = items[i].ValueKind == JsonValueKind.Object ? ParseObject(items[i], name)
                    : items[i].ValueKind == JsonValueKind.String ? Default(Kind(items[i].GetString(), name))
                    : throw new ModelEditValidationException(name + " must be a view name (front, top, end, 3d, plan, elevation) or an object such as {\"kind\": \"plan\", \"level\": \"+3000\"}.");
                // A slice kind needs its plane unless the split supplies it.
                if (spec.Kind == Plan && spec.Level == null && splitBy != SplitLevel)
                    throw new ModelEditValidationException(name + ": a plan needs level (a grid level label or a height in mm, e.g. \"+3000\"), or splitBy=level.");
                if (spec.Kind == Elevation && spec.GridLine == null && splitBy != SplitGridLine)
                    throw new ModelEditValidationException(name + ": an elevation needs gridLine (a grid line label, e.g. \"B\"), or splitBy=gridLine.");
                // Slices are all kept, since each plan or elevation may cut at a different level
                // or line; a repeated axonometric kind is dropped and the first wins.
                if (spec.IsSlice || !specs.Any(r => r.Kind == spec.Kind))
                    specs.Add(spec);
            }
            return specs;
        }

        private static GaViewSpec Default(string kind)
        {
            switch (kind)
            {
                case Plan: return new GaViewSpec(kind, null, null, null, PlanDepthUp, PlanDepthDown);
                case Elevation: return new GaViewSpec(kind, null, null, null, ElevationDepth, ElevationDepth);
                default: return new GaViewSpec(kind, null, null, null, 0, 0);
            }
        }

        private static string Kind(string text, string name)
        {
            var kind = ModelEditValidation.ParseEnum(text, AllKinds, string.Empty, name);
            if (kind.Length == 0)
                throw new ModelEditValidationException(name + " is empty; use front, top, end, 3d, plan or elevation.");
            return kind;
        }

        private static GaViewSpec ParseObject(JsonElement item, string name)
        {
            // Keys compare case-sensitively, so "Kind" or "depthup" is rejected as unknown.
            var unknown = item.EnumerateObject().Select(p => p.Name).Where(k => !ObjectKeys.Contains(k, StringComparer.Ordinal)).ToList();
            if (unknown.Count > 0)
                throw new ModelEditValidationException(name + ": unknown key(s) " + string.Join(", ", unknown.Select(k => "'" + k + "'")) +
                    ". A view object takes kind, level (plan), gridLine and lookFrom (elevation), depthUp and depthDown (mm). Nothing was created.");
            var kind = Kind(Text(item, "kind", name) ?? throw new ModelEditValidationException(name + ".kind is required."), name + ".kind");
            var level = Text(item, "level", name);
            var gridLine = Text(item, "gridLine", name);
            var lookFrom = Text(item, "lookFrom", name);
            double? depthUp = Number(item, "depthUp", name), depthDown = Number(item, "depthDown", name);
            if (level != null && kind != Plan)
                throw new ModelEditValidationException(name + ".level applies to a plan only (kind is " + kind + ").");
            if ((gridLine != null || lookFrom != null) && kind != Elevation)
                throw new ModelEditValidationException(name + ".gridLine and lookFrom apply to an elevation only (kind is " + kind + ").");
            // Depths on an axonometric view are rejected because its defaults of 0 are never used
            // as a slice.
            if ((depthUp != null || depthDown != null) && kind != Plan && kind != Elevation)
                throw new ModelEditValidationException(name + ": depthUp and depthDown apply to plan and elevation views only (kind is " + kind + ").");
            if (lookFrom != null)
                lookFrom = LookFromAxis(lookFrom, name + ".lookFrom");
            var defaults = Default(kind);
            // Partial form: set only what was given, the rest keeps the kind's defaults.
            var spec = defaults with
            {
                Level = level,
                GridLine = gridLine,
                LookFrom = lookFrom,
                DepthUp = depthUp ?? defaults.DepthUp,
                DepthDown = depthDown ?? defaults.DepthDown,
            };
            // Both depths are at least 0 from Number, so this only rejects both being given as 0.
            if (spec.IsSlice && spec.DepthUp + spec.DepthDown <= 0)
                throw new ModelEditValidationException(name + ": depthUp + depthDown must be above 0, or the view shows nothing.");
            return spec;
        }

        /// <summary>
        /// Normalises a look side to the canonical "+x"/"-x"/"+y"/"-y": the viewer's side.
        /// A bare "x" or "y" reads as the plus side.
        /// </summary>
        internal static string LookFromAxis(string text, string name)
        {
            var axis = text.Trim().ToLowerInvariant();
            // A bare axis reads as the plus side, so "x" and "+x" give the same view.
            axis = axis == "x" || axis == "y" ? "+" + axis : axis;
            if (axis != "+x" && axis != "-x" && axis != "+y" && axis != "-y")
                throw new ModelEditValidationException(name + " must be \"+x\", \"-x\", \"+y\" or \"-y\": the side the viewer stands on (got '" + text + "').");
            return axis;
        }

        /// <summary>The canonical look side as the direction from the model toward the viewer.</summary>
        internal static Vec3 LookFromVector(string axis)
        {
            switch (axis)
            {
                case "+x": return new Vec3(1, 0, 0);
                case "-x": return new Vec3(-1, 0, 0);
                case "+y": return new Vec3(0, 1, 0);
                // Only "-y" reaches the default, because LookFromAxis passes just the four
                // canonical sides.
                default: return new Vec3(0, -1, 0);
            }
        }

        private static string Text(JsonElement item, string key, string name)
        {
            if (!item.TryGetProperty(key, out var element) || element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null)
                return null;
            // A number is taken as its raw JSON text, so a level such as 3000 arrives as "3000"
            // and a grid line such as 1 as "1".
            var text = element.ValueKind == JsonValueKind.String ? element.GetString()
                : element.ValueKind == JsonValueKind.Number ? element.GetRawText()
                : throw new ModelEditValidationException(name + "." + key + " must be text.");
            if (string.IsNullOrWhiteSpace(text))
                throw new ModelEditValidationException(name + "." + key + " is empty.");
            text = text.Trim();
            // Labels longer than 40 characters are rejected after trimming, not cut.
            return text.Length <= 40 ? text : throw new ModelEditValidationException(name + "." + key + " is " + text.Length + " characters; at most 40.");
        }

        private static double? Number(JsonElement item, string key, string name)
        {
            if (!item.TryGetProperty(key, out var element) || element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null)
                return null;
            double value = element.ValueKind == JsonValueKind.Number ? element.GetDouble()
                : element.ValueKind == JsonValueKind.String && double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value
                : throw new ModelEditValidationException(name + "." + key + " must be a number of mm.");
            // NaN, infinities, negatives and values above MaxDepth are all rejected with the value
            // in the message.
            return double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > MaxDepth ? throw new ModelEditValidationException(
                name + "." + key + " = " + value.ToString(CultureInfo.InvariantCulture) + " must be between 0 and " + MaxDepth.ToString(CultureInfo.InvariantCulture) + " mm.") : value;
        }

        // ---------------------------------------------------------------------------------------
        // Pure math
        // ---------------------------------------------------------------------------------------

        /// <summary>Union of axis-aligned boxes {xmin, ymin, zmin, xmax, ymax, zmax}; null for an empty list.</summary>
        public static double[] Union(IEnumerable<double[]> boxes)
        {
            double[] union = null;
            foreach (var box in boxes)
            {
                // Null or malformed boxes are skipped, so a list holding only such boxes also
                // gives null.
                if (box == null || box.Length != 6) continue;
                // The first box is cloned so widening the union never changes a caller's array.
                if (union == null) { union = (double[])box.Clone(); continue; }
                for (int i = 0; i < 3; i++) union[i] = Math.Min(union[i], box[i]);
                for (int i = 3; i < 6; i++) union[i] = Math.Max(union[i], box[i]);
            }
            return union;
        }

        /// <summary>
        /// The slice of a sheet's objects for a plan at a level: the whole in-plane extent of
        /// the sheet plus a margin, the cut at <paramref name="levelZ"/> with depths above and
        /// below, and the look from above.
        /// </summary>
        public static GaSliceView PlanSlice(string levelText, double levelZ, double depthUp, double depthDown, double[] objects)
        {
            // Only Z is cut by the depths; X and Y take the whole sheet's box plus the margin so
            // every part of the sheet stays on the plan.
            return new GaSliceView("Plan " + LevelName(levelText, levelZ), Plan, new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 },
                new[] { objects[0] - SliceMargin, objects[1] - SliceMargin, levelZ - depthDown },
                new[] { objects[3] + SliceMargin, objects[4] + SliceMargin, levelZ + depthUp }, levelZ, null);
        }

        /// <summary>
        /// The slice of a sheet's objects for an elevation at a grid line, looking the chosen
        /// way through the plane nx*x + ny*y = d: the cut at the plane, the whole sheet's extent
        /// across the page, depths fore and aft.
        /// </summary>
        public static GaSliceView ElevationSlice(string label, double nx, double ny, double d, Vec3 towardViewer,
            double depthUp, double depthDown, double[] objects)
        {
            var facts = ModelViewPlanner.FromViewer(new Vec3(0, 0, 0), towardViewer);
            // A point of the plane, projected onto the view's depth axis; the sheet's box is
            // projected into the view's axes for its extent.
            var len = Math.Sqrt(nx * nx + ny * ny);
            // The foot of the plane's normal from the origin: the normal scaled by d/len².
            // Example: (nx,ny,d) = (2,0,12000) gives (6000,0,0) whatever the normal's length.
            var onPlane = new Vec3(nx, ny, 0) * (d / (len * len));
            // The plane's position along the view's depth axis; the slice depths are measured from
            // it.
            double vx = onPlane.Dot(facts.Z);
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (var corner in Corners(objects))
            {
                minX = Math.Min(minX, corner.Dot(facts.X)); maxX = Math.Max(maxX, corner.Dot(facts.X));
                minY = Math.Min(minY, corner.Dot(facts.Y)); maxY = Math.Max(maxY, corner.Dot(facts.Y));
            }
            return new GaSliceView("Elevation " + label, Elevation, Arr(facts.X), Arr(facts.Y),
                new[] { minX - SliceMargin, minY - SliceMargin, vx - depthDown },
                new[] { maxX + SliceMargin, maxY + SliceMargin, vx + depthUp },
                null, new[] { facts.Z.X, facts.Z.Y, vx });
        }

        private static string LevelName(string levelText, double levelZ)
        {
            // Rounded to whole mm with a sign for non-negative heights, e.g. 3000.4 gives "+3000"
            // and -250 gives "-250".
            var zText = (levelZ >= 0 ? "+" : "") + Math.Round(levelZ).ToString("0", CultureInfo.InvariantCulture);
            var label = levelText.Trim();
            // A label already ending in "(+3000)" is kept; a label that equals the height, or
            // parses within half a millimetre of it, becomes the bare height; any other label gets
            // the height appended.
            return label.EndsWith("(" + zText + ")", StringComparison.Ordinal) ? label
                : !string.Equals(label, zText, StringComparison.Ordinal)
                    && (!double.TryParse(label, NumberStyles.Float, CultureInfo.InvariantCulture, out var asNumber) || Math.Abs(asNumber - levelZ) >= 0.5)
                ? label + " (" + zText + ")" : zText;
        }

        /// <summary>
        /// The eight corners of a box, for deriving the extent along any direction.
        /// </summary>
        internal static IEnumerable<Vec3> Corners(double[] box)
        {
            foreach (var x in new[] { box[0], box[3] })
                foreach (var y in new[] { box[1], box[4] })
                    foreach (var z in new[] { box[2], box[5] })
                        yield return new Vec3(x, y, z);
        }

        private static double[] Arr(Vec3 v) => new[] { v.X, v.Y, v.Z };

        /// <summary>
        /// A GA sheet name: the drawing's own name plus the split value, so each sheet of a
        /// split drawing is told apart. Truncated to <see cref="MaxSheets"/> characters.
        /// </summary>
        public static string SheetName(string name, string value)
        {
            var text = name + " - " + value;
            // Cut at MaxSheets characters; two long names differing only past that point end up
            // with the same sheet name.
            return text.Length <= MaxSheets ? text : text.Substring(0, MaxSheets);
        }

        /// <summary>
        /// Groups parts by their phase: one split group per phase number, in ascending order, each
        /// holding the positions of its parts in the passed list. Parts without a known phase are
        /// counted but left out.
        /// </summary>
        /// <param name="phases">One entry per part; null where the phase is not known.</param>
        /// <param name="unknown">How many parts had no phase.</param>
        public static List<GaSplitGroup> ByPhase(IReadOnlyList<int?> phases, out int unknown)
        {
            // Unknown phases are counted before filtering so the caller can report them; the
            // indices kept refer to positions in the passed list.
            unknown = phases.Count(p => !p.HasValue);
            return phases.Select((p, i) => (Phase: p, Index: i)).Where(x => x.Phase.HasValue)
                .GroupBy(x => x.Phase.Value).OrderBy(g => g.Key)
                .Select(g => new GaSplitGroup("Phase " + g.Key.ToString(CultureInfo.InvariantCulture), null, null, g.Select(x => x.Index).ToList()))
                .ToList();
        }

        /// <summary>
        /// Groups a sheet's parts by level: one split group per distinct level Z (levels within
        /// a millimetre share one group under both names), each holding the positions of the parts
        /// whose box reaches between <paramref name="down"/> below and <paramref name="up"/> above it.
        /// Levels without parts get no group.
        /// </summary>
        public static List<GaSplitGroup> ByLevel(IReadOnlyList<(string Label, double Z)> levels, IReadOnlyList<double[]> boxes, double up, double down)
        {
            // One plan per level, never two at one height: drawings are told apart by their names,
            // and two levels a millimetre apart would fight over one name.
            var planned = new List<(string Text, double Z)>();
            foreach (var level in levels.OrderBy(l => l.Z))
            {
                // Levels are sorted by Z first, so each new level only needs to be compared
                // against heights already planned; within 1 mm counts as the same height.
                var at = planned.FindIndex(m => Math.Abs(m.Z - level.Z) < 1);
                if (at < 0)
                { planned.Add(level); continue; }
                // Two labels at one height: one sheet, both names.
                if (!planned[at].Text.Split(new[] { ", " }, StringSplitOptions.None).Contains(level.Label, StringComparer.OrdinalIgnoreCase))
                    planned[at] = (planned[at].Text + ", " + level.Label, planned[at].Z);
            }
            var groups = new List<GaSplitGroup>();
            foreach (var level in planned)
            {
                var members = new List<int>();
                for (int i = 0; i < boxes.Count; i++)
                {
                    var box = boxes[i];
                    // A part joins when its box reaches into the band from Z - down to Z + up; one
                    // part can join several levels' sheets.
                    if (box != null && box.Length == 6 && box[5] >= level.Z - down && box[2] <= level.Z + up)
                        members.Add(i);
                }
                // Levels that catch no part yield no sheet, so the sheet count can be below the
                // level count.
                if (members.Count > 0) groups.Add(new GaSplitGroup(LevelName(level.Text, level.Z), level.Z, null, members));
            }
            return groups;
        }

        /// <summary>
        /// Groups a sheet's parts by grid line: one split group per line label, each holding the
        /// positions of the parts whose box reaches within <paramref name="depth"/> of the line's
        /// plane nx*x + ny*y = d. A label carried by lines in different planes cannot be told apart
        /// and is reported in <paramref name="ambiguous"/> instead.
        /// </summary>
        public static List<GaSplitGroup> ByGridLine(IReadOnlyList<(string Label, double Nx, double Ny, double D)> lines, IReadOnlyList<double[]> boxes, double depth, out List<string> ambiguous)
        {
            ambiguous = new List<string>();
            var groups = new List<GaSplitGroup>();
            foreach (var byLabel in lines.GroupBy(l => l.Label, StringComparer.OrdinalIgnoreCase))
            {
                var planes = new List<(string Label, double Nx, double Ny, double D)>();
                foreach (var line in byLabel)
                {
                    if (!planes.Any(p => SamePlane(p.Nx, p.Ny, p.D, line.Nx, line.Ny, line.D)))
                        planes.Add(line);
                }
                // A label on two distinct planes cannot pick one slice, so it gets no group and is
                // reported; lines repeated on one plane collapse above and stay usable.
                if (planes.Count > 1)
                { ambiguous.Add(byLabel.Key); continue; }
                var plane = planes[0];
                var len = Math.Sqrt(plane.Nx * plane.Nx + plane.Ny * plane.Ny);
                // A degenerate line with no normal gets no group and is not reported as ambiguous
                // either.
                if (len < 1e-12) continue;
                var normal = new Vec3(plane.Nx / len, plane.Ny / len, 0);
                // Dividing D by the normal's length puts the offset in mm along the unit normal,
                // the same scale as the corner projections below.
                var offset = plane.D / len;
                var members = new List<int>();
                for (int i = 0; i < boxes.Count; i++)
                {
                    var box = boxes[i];
                    if (box == null || box.Length != 6) continue;
                    var along = Corners(box).Select(c => c.Dot(normal)).ToList();
                    // Overlap test of the box's span along the normal with the band offset ±
                    // depth. Example: offset 6000, depth 1000 takes any box reaching between 5000
                    // and 7000.
                    if (along.Max() >= offset - depth && along.Min() <= offset + depth)
                        members.Add(i);
                }
                if (members.Count > 0) groups.Add(new GaSplitGroup(plane.Label, null, plane.Label, members));
            }
            return groups;
        }

        /// <summary>Whether two planes nx*x + ny*y = d are the same within half a millimetre, either way round.</summary>
        private static bool SamePlane(double ax, double ay, double ad, double bx, double by, double bd)
        {
            var lenA = Math.Sqrt(ax * ax + ay * ay);
            var lenB = Math.Sqrt(bx * bx + by * by);
            // A zero-length normal describes no plane and never matches, which also keeps the
            // divisions below finite.
            if (lenA < 1e-12 || lenB < 1e-12) return false;
            var cos = (ax * bx + ay * by) / (lenA * lenB);
            // |cos| above 0.9999 accepts opposite normals too; Math.Sign(cos) flips the second
            // offset so (1,0,5000) and (-1,0,-5000) count as one plane.
            return Math.Abs(cos) > 0.9999 && Math.Abs(ad / lenA - Math.Sign(cos) * bd / lenB) < 0.5;
        }

        /// <summary>
        /// The points where grid lines cross the horizontal line from <paramref name="from"/> along
        /// <paramref name="along"/>, between <paramref name="tMin"/> and <paramref name="tMax"/>, in
        /// order along it. Lines running nearly parallel are skipped; lines crossing at one point
        /// share it under both labels.
        /// </summary>
        public static List<GaGridPoint> GridPointsAlong(IReadOnlyList<(string Label, double Nx, double Ny, double D)> lines, Vec3 from, Vec3 along, double tMin, double tMax)
        {
            var direction = new Vec3(along.X, along.Y, 0).Normalized();
            var points = new List<(double T, GaGridPoint Point)>();
            foreach (var line in lines)
            {
                var len = Math.Sqrt(line.Nx * line.Nx + line.Ny * line.Ny);
                if (len < 1e-12) continue;
                var normal = new Vec3(line.Nx / len, line.Ny / len, 0);
                var cos = normal.Dot(direction);
                // Lines within roughly 25 degrees of the direction (|cos| under 0.9) would cross
                // far away or not at all, so they are skipped rather than giving a point off the
                // dimension.
                if (Math.Abs(cos) < 0.9) continue;
                // The crossing parameter solves normal·(from + direction*t) = D/len; dividing by
                // cos turns the distance to the plane into distance along the direction. Example:
                // normal (1,0), D/len 6000, from.X 1000, direction (1,0) gives t = 5000.
                var t = (line.D / len - normal.Dot(new Vec3(from.X, from.Y, 0))) / cos;
                // Half a millimetre of slack keeps a line lying exactly on the range end from
                // being lost to rounding.
                if (t < tMin - 0.5 || t > tMax + 0.5) continue;
                var at = from + direction * t;
                // Crossings within 1 mm count as one point, so a dimension never gets a
                // zero-length segment; the labels are joined instead.
                var index = points.FindIndex(p => Math.Abs(p.T - t) < 1);
                if (index < 0)
                    points.Add((t, new GaGridPoint(line.Label, at.X, at.Y, from.Z)));
                else if (!points[index].Point.Label.Split(new[] { ", " }, StringSplitOptions.None).Contains(line.Label, StringComparer.OrdinalIgnoreCase))
                    points[index] = (points[index].T, points[index].Point with { Label = points[index].Point.Label + ", " + line.Label });
            }
            return points.OrderBy(p => p.T).Select(p => p.Point).ToList();
        }

        /// <summary>The levels between <paramref name="zMin"/> and <paramref name="zMax"/> (a millimetre's slack), ascending, one per height.</summary>
        public static List<(string Label, double Z)> LevelsIn(IReadOnlyList<(string Label, double Z)> levels, double zMin, double zMax)
        {
            var inRange = new List<(string Label, double Z)>();
            foreach (var level in levels.Where(l => l.Z >= zMin - 1 && l.Z <= zMax + 1).OrderBy(l => l.Z))
            {
                if (!inRange.Any(r => Math.Abs(r.Z - level.Z) < 1))
                    inRange.Add(level);
            }
            return inRange;
        }

        /// <summary>
        /// The object a level mark is attached to: of the boxes reaching within 60 mm of the level,
        /// the one furthest toward the minus end of <paramref name="axisX"/>; -1 when there is none.
        /// </summary>
        public static int PickLevelObject(double levelZ, IReadOnlyList<double[]> boxes, Vec3 axisX)
        {
            int best = -1;
            double bestX = double.MaxValue;
            for (int i = 0; i < boxes.Count; i++)
            {
                var box = boxes[i];
                // A part qualifies when its box reaches within 60 mm of the level on either side.
                if (box == null || box.Length != 6 || box[2] > levelZ + 60 || box[5] < levelZ - 60) continue;
                var x = Corners(box).Min(c => c.Dot(axisX));
                // The 1e-6 tolerance keeps the earlier part on near ties, so the pick is stable
                // for the list order.
                if (x < bestX - 1e-6)
                {
                    best = i;
                    bestX = x;
                }
            }
            return best;
        }

        /// <summary>
        /// Plans the grid dimensions and level marks for a GA's views: plan views get a horizontal
        /// dimension below and a vertical one on the left through the grid lines; elevation views a
        /// horizontal dimension at the bottom and one level mark per level, on the part leftmost on
        /// the sheet. 3D views and views at a slant get none.
        /// </summary>
        public static (List<GaDimensionJob> Dimensions, List<GaLevelJob> Levels) PlanAnnotations(IReadOnlyList<GaViewFacts> views, GaAnnotationData data, bool dimensions, bool levelMarks)
        {
            var dims = new List<GaDimensionJob>();
            var levelJobs = new List<GaLevelJob>();
            var box = data.Box;
            if (box == null || box.Length != 6)
                return (dims, levelJobs);
            var centre = new Vec3((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2);
            foreach (var view in views)
            {
                // 3D views get no annotations; further down, views neither plan-like nor upright
                // are skipped too.
                if (view.Kind == "3d") continue;
                var cs = view.ViewCs;
                if (cs == null || cs.Length != 9) continue;
                var axisX = new Vec3(cs[3], cs[4], cs[5]).Normalized();
                var axisY = new Vec3(cs[6], cs[7], cs[8]).Normalized();
                var normal = axisX.Cross(axisY).Normalized();
                // A view normal within about 8 degrees of vertical is treated as a plan.
                if (Math.Abs(normal.Z) > 0.99)
                {
                    if (!dimensions) continue;
                    // A plan without a slice level measures at the top of the box.
                    var z = view.Slice?.LevelZ ?? box[5];
                    var across = Flat(axisX);
                    var up = Flat(axisY);
                    var (xMin, xMax) = Extent(box, centre, across);
                    var (yMin, yMax) = Extent(box, centre, up);
                    var origin = new Vec3(centre.X, centre.Y, z);
                    AddDimension(dims, view.ViewId, "horizontal", "below",
                        GridPointsAlong(data.Lines, origin + up * yMin, across, xMin - SliceMargin, xMax + SliceMargin));
                    AddDimension(dims, view.ViewId, "vertical", "left",
                        GridPointsAlong(data.Lines, origin + across * xMin, up, yMin - SliceMargin, yMax + SliceMargin));
                }
                else if (Math.Abs(normal.Z) < 0.01)
                {
                    var across = Flat(axisX);
                    var onPlane = centre;
                    var parts = data.PartBoxes;
                    var plane = view.Slice?.Plane;
                    if (plane != null && plane.Length == 3)
                    {
                        // A sliced elevation: measure on its plane and mark only the parts in its slice.
                        var planeNormal = new Vec3(plane[0], plane[1], 0).Normalized();
                        // The box centre is projected onto the slice plane so the dimension runs
                        // along the cut, not through the middle of the model.
                        onPlane = centre - planeNormal * (centre.Dot(planeNormal) - plane[2]);
                        // Slice Min[2] and Max[2] lie along the plane's normal, the same axis the
                        // parts are projected on.
                        double sliceMin = view.Slice.Min[2], sliceMax = view.Slice.Max[2];
                        parts = parts.Where(p => Corners(p.Item2).Max(c => c.Dot(planeNormal)) >= sliceMin
                            && Corners(p.Item2).Min(c => c.Dot(planeNormal)) <= sliceMax).ToList();
                    }
                    if (dimensions)
                    {
                        var (xMin, xMax) = Extent(box, onPlane, across);
                        AddDimension(dims, view.ViewId, "horizontal", "below",
                            GridPointsAlong(data.Lines, new Vec3(onPlane.X, onPlane.Y, box[2]), across, xMin - SliceMargin, xMax + SliceMargin));
                    }
                    if (levelMarks)
                    {
                        var partBoxes = parts.Select(p => p.Item2).ToList();
                        // Level marks stop at MaxLevelsPerView per view, taken from the lowest
                        // levels.
                        foreach (var level in LevelsIn(data.Levels, box[2], box[5]).Take(MaxLevelsPerView))
                        {
                            var pick = PickLevelObject(level.Z, partBoxes, across);
                            // A level with no part near it gets no mark.
                            if (pick < 0) continue;
                            var partBox = parts[pick].Item2;
                            levelJobs.Add(new GaLevelJob(view.ViewId, level.Label, level.Z, parts[pick].Item1,
                                (partBox[0] + partBox[3]) / 2, (partBox[1] + partBox[4]) / 2));
                        }
                    }
                }
            }
            return (dims, levelJobs);
        }

        /// <summary>
        /// Flattening drops any tilt, so dimension lines and extents stay horizontal.
        /// </summary>
        private static Vec3 Flat(Vec3 v) => new Vec3(v.X, v.Y, 0).Normalized();

        /// <summary>The smallest and largest offset of a box's corners from <paramref name="from"/> along <paramref name="u"/>.</summary>
        private static (double Min, double Max) Extent(double[] box, Vec3 from, Vec3 u)
        {
            var along = Corners(box).Select(c => (c - from).Dot(u)).ToList();
            return (along.Min(), along.Max());
        }

        private static void AddDimension(List<GaDimensionJob> dims, int viewId, string axis, string side, List<GaGridPoint> points)
        {
            // A dimension needs at least two points to measure between.
            if (points.Count >= 2)
                dims.Add(new GaDimensionJob(viewId, axis, side, points));
        }
    }
}
