// Stand-in for the CAD host's Open API (Tekla.Structures.Model.UI): written from the callers in src, not the
// host's own code. There is no screen: the UI selection, the model views, temporary colours and temporary
// graphics are kept in this process over the in-memory model; a snapshot draws the parts' edges seen in
// the view into a PNG file; the user's picks are read from picks.txt of the model folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Point = Tekla.Structures.Geometry3d.Point;

namespace Tekla.Structures.Model.UI
{
    /// <summary>The objects selected in the model views.</summary>
    public class ModelObjectSelector
    {
        public ModelObjectEnumerator GetSelectedObjects()
        {
            return new ModelObjectEnumerator(ModelStore.Selection.Select(ModelStore.Get));
        }

        /// <summary>Makes the given objects the selection; objects not in the model are left out.</summary>
        public bool Select(ArrayList objects)
        {
            ModelStore.Select(objects.OfType<ModelObject>().Select(o => ModelStore.Resolve(o.Identifier)).Where(id => id != 0));
            return true;
        }
    }

    /// <summary>
    /// Picks in the model view. There is no screen: the user writes the picks ahead into picks.txt of the model folder, one a line,
    /// taken from the top: a point is "x y z" in global coordinates (answered in the current work plane), an object its id or GUID, the
    /// points of a polygon one line of points parted by ';'. A line that picks no part is passed over, as a click beside one; with no line
    /// left the pick is interrupted.
    /// </summary>
    public class Picker
    {
        public enum PickObjectEnum { PICK_ONE_PART }
        public enum PickPointEnum { PICK_POLYGON }

        public Point PickPoint(string prompt) => Points(Take()).First();

        public ModelObject PickObject(PickObjectEnum type, string prompt)
        {
            while (true)
            {
                string line = Take();
                var found = ModelStore.Get(int.TryParse(line, out int id) ? new Identifier(id) : new Identifier(line));
                if (found is Part) return found;
            }
        }

        public ArrayList PickPoints(PickPointEnum type, string prompt) => new ArrayList(Points(Take()));

        private static List<Point> Points(string line)
        {
            var toPlane = ModelStore.CurrentPlane.TransformationMatrixToLocal;
            return line.Split(';').Select(p => p.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
                .Select(n => toPlane.Transform(new Point(n[0], n[1], n[2]))).ToList();
        }

        /// <summary>The next pick the user wrote, taken out of the file.</summary>
        private static string Take()
        {
            string file = ModelStore.Folder == null ? null : Path.Combine(ModelStore.Folder, "picks.txt");
            var lines = file != null && File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToList() : new List<string>();
            if (lines.Count == 0) throw new ApplicationException("User interrupt: no pick is left in picks.txt of the model folder.");
            File.WriteAllLines(file, lines.Skip(1));
            return lines[0].Trim();
        }
    }

    /// <summary>A colour, each part 0..1.</summary>
    public class Color
    {
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
        public double Transparency { get; set; }

        public Color() { }
        public Color(double red, double green, double blue) { Red = red; Green = green; Blue = blue; }
        public Color(double red, double green, double blue, double transparency) : this(red, green, blue) { Transparency = transparency; }
    }

    public enum TemporaryTransparency { VISIBLE, SEMIVISIBLE, SEMITRANSPARENT, TRANSPARENT, HIDDEN }

    /// <summary>Temporary colours and transparency of objects in the views, kept until cleared.</summary>
    public static class ModelObjectVisualization
    {
        private static readonly Dictionary<int, Color> colours = new Dictionary<int, Color>();
        private static readonly Dictionary<int, TemporaryTransparency> transparency = new Dictionary<int, TemporaryTransparency>();
        private static TemporaryTransparency? all;

        private static IEnumerable<int> Ids(IEnumerable objects) =>
            objects.OfType<ModelObject>().Select(o => ModelStore.Resolve(o.Identifier)).Where(id => id != 0);

        public static bool SetTemporaryState(List<ModelObject> objects, Color color)
        {
            lock (colours) foreach (int id in Ids(objects)) colours[id] = color;
            return true;
        }

        public static bool SetTransparency(List<ModelObject> objects, TemporaryTransparency state)
        {
            lock (colours) foreach (int id in Ids(objects)) transparency[id] = state;
            return true;
        }

        public static bool SetTransparencyForAll(TemporaryTransparency state)
        {
            lock (colours) { transparency.Clear(); all = state; }
            return true;
        }

        public static bool ClearAllTemporaryStates()
        {
            lock (colours) { colours.Clear(); transparency.Clear(); all = null; }
            return true;
        }

        /// <summary>The objects given a temporary colour, with the colour each shows in.</summary>
        public static Dictionary<Identifier, Color> GetAllTemporaryColored()
        {
            var result = new Dictionary<Identifier, Color>();
            lock (colours)
                foreach (var c in colours)
                {
                    TemporaryTransparency t = transparency.TryGetValue(c.Key, out var own) ? own : all ?? TemporaryTransparency.VISIBLE;
                    result[new Identifier(c.Key)] = new Color(c.Value.Red, c.Value.Green, c.Value.Blue, 1 - (int)t / 4.0);
                }
            return result;
        }

        /// <summary>The colour an object is shown in; its Transparency as how much of it shows: 1 visible to 0 hidden.</summary>
        public static bool GetRepresentation(ModelObject obj, ref Color color)
        {
            int id = ModelStore.Resolve(obj?.Identifier);
            if (id == 0) return false;
            lock (colours)
            {
                Color c = colours.TryGetValue(id, out Color set) ? set : new Color(0.7, 0.7, 0.7);
                TemporaryTransparency t = transparency.TryGetValue(id, out var own) ? own : all ?? TemporaryTransparency.VISIBLE;
                color = new Color(c.Red, c.Green, c.Blue, 1 - (int)t / 4.0);
            }
            return true;
        }
    }

    /// <summary>A polyline drawn as temporary graphics.</summary>
    public class GraphicPolyLine
    {
        public enum LineType { SolidLine, Solid = SolidLine, Dashed, Dotted, DashDot, LongDash }

        public PolyLine PolyLine { get; set; }
        public Color Color { get; set; } = new Color();
        public int Width { get; set; } = 1;
        public LineType Type { get; set; }

        public GraphicPolyLine(PolyLine polyLine, Color color, int width, LineType type)
        {
            PolyLine = polyLine; Color = color ?? new Color(); Width = width; Type = type;
        }
    }

    /// <summary>A surface of triangles over a list of points, for temporary graphics.</summary>
    public class Mesh
    {
        public ArrayList Points { get; } = new ArrayList();
        public ArrayList Triangles { get; } = new ArrayList();

        public int AddPoint(Point point) { Points.Add(new Point(point)); return Points.Count - 1; }

        public void AddTriangle(int a, int b, int c)
        {
            if (new[] { a, b, c }.Any(i => i < 0 || i >= Points.Count)) throw new ArgumentOutOfRangeException(nameof(a), "A triangle corner is not a point of the mesh.");
            Triangles.Add(a); Triangles.Add(b); Triangles.Add(c);
        }
    }

    /// <summary>Temporary graphics: lines, meshes and texts, each with an id until removed.</summary>
    public class GraphicsDrawer
    {
        private static readonly Dictionary<int, object> drawn = new Dictionary<int, object>();
        private static int nextId = 1;

        private static int Add(object item)
        {
            lock (drawn)
            {
                drawn[nextId] = item;
                return nextId++;
            }
        }

        public bool DrawLineSegment(Point start, Point end, Color color) => Add(new LineSegment(start, end)) > 0;
        public int DrawPolyLine(GraphicPolyLine line) => line?.PolyLine == null || line.PolyLine.Points.Count < 2 ? 0 : Add(line);
        public bool DrawMeshSurface(Mesh mesh, Color color) => mesh != null && mesh.Triangles.Count >= 3 && Add(mesh) > 0;
        public bool DrawText(Point location, string text, Color color) => Add(text) > 0;

        public bool RemoveTemporaryGraphicsObjects(IEnumerable ids)
        {
            bool any = false;
            lock (drawn) foreach (object id in ids) if (id is int i) any |= drawn.Remove(i);
            return any;
        }
    }

    public enum ViewProjectionType { ORTHOGONAL_PROJECTION, PERSPECTIVE_PROJECTION }
    public enum ViewRenderingType { WIREFRAME, RENDERED }

    /// <summary>The size and look of a snapshot picture.</summary>
    public class SnapshotSettings
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int DPI { get; set; } = 96;
        public int WhiteBG { get; set; }
        public int UseSmoothLines { get; set; }
        public int LineWidth { get; set; } = 1;
    }

    /// <summary>A model view: a plane to look at the model through, with a depth and a work area.</summary>
    public class View
    {
        public enum DisplayOrientationType { Display2D, Display3D }

        public Identifier Identifier { get; set; } = new Identifier();
        public string Name { get; set; } = string.Empty;
        public CoordinateSystem ViewCoordinateSystem { get; set; } = new CoordinateSystem();
        public CoordinateSystem DisplayCoordinateSystem { get; set; } = new CoordinateSystem();
        public double ViewDepthUp { get; set; } = 1e6;
        public double ViewDepthDown { get; set; } = 1e6;
        public AABB WorkArea { get; set; } = new AABB(new Point(-1e9, -1e9, -1e9), new Point(1e9, 1e9, 1e9));
        public string ViewFilter { get; set; } = string.Empty;
        public ViewProjectionType ViewProjection { get; set; }
        public ViewRenderingType ViewRendering { get; set; }
        public DisplayOrientationType DisplayType { get; set; } = DisplayOrientationType.Display3D;
        public string CurrentRepresentation { get; set; } = "standard";

        internal bool Visible;
        /// <summary>The way the view is looked along and the up of its picture, once a camera was set; else a 3D view is looked at from
        /// azimuth 235 and elevation 25 degrees with z up, and a 2D view along -z with y up.</summary>
        internal Vector CameraDirection, CameraUp;

        private static readonly double Azimuth = 235 * Math.PI / 180, Elevation = 25 * Math.PI / 180;

        /// <summary>The frame the picture is drawn in: x right and y up as the camera sees it.</summary>
        internal CoordinateSystem PictureSystem()
        {
            Vector d = CameraDirection ?? (DisplayType == DisplayOrientationType.Display3D
                ? new Vector(-Math.Cos(Elevation) * Math.Cos(Azimuth), -Math.Cos(Elevation) * Math.Sin(Azimuth), -Math.Sin(Elevation)) : null);
            if (d == null) return ViewCoordinateSystem;
            d = d.GetNormal();
            Vector upWanted = CameraUp ?? new Vector(0, 0, 1);
            Vector up = upWanted - d * Vector.Dot(upWanted, d);
            return new CoordinateSystem(ViewCoordinateSystem.Origin, Vector.Cross(d, up), up);
        }

        public bool Insert()
        {
            lock (ViewHandler.Views)
            {
                Identifier = new Identifier(ViewHandler.NextId++) { GUID = Guid.NewGuid() };
                ViewHandler.Views.Add(this);
            }
            return true;
        }

        public bool Select() => ViewHandler.Find(Identifier) != null;
        public bool Modify() => ViewHandler.Find(Identifier) != null;

        public bool Delete()
        {
            lock (ViewHandler.Views) return ViewHandler.Views.RemoveAll(v => v.Identifier.ID == Identifier.ID) > 0;
        }

        public bool IsVisible() => Visible;

        /// <summary>The objects whose box reaches into the view's work area.</summary>
        public ModelObjectEnumerator GetAllObjects() =>
            new Model().GetModelObjectSelector().GetObjectsByBoundingBox(WorkArea.MinPoint, WorkArea.MaxPoint);

        /// <summary>
        /// Draws the edges of the parts in the work area, seen along the view's camera (else its z axis), into a PNG file: the
        /// stand-in's picture of the view. The picture is Width pixels wide (800 when not given).
        /// </summary>
        public bool CreateSnapshot(string fileName, SnapshotSettings settings, bool overwrite)
        {
            if (string.IsNullOrEmpty(fileName) || (!overwrite && System.IO.File.Exists(fileName))) return false;
            settings ??= new SnapshotSettings();
            Matrix toView = MatrixFactory.ToCoordinateSystem(PictureSystem());
            var edges = new List<(Point A, Point B)>();
            Point lo = WorkArea.MinPoint, hi = WorkArea.MaxPoint;
            foreach (Part part in ModelStore.Where(t => typeof(Part).IsAssignableFrom(t)).OfType<Part>())
            {
                Solid solid = part.GetSolid();
                Point a = solid.MinimumPoint, b = solid.MaximumPoint;
                if (a.X > hi.X || b.X < lo.X || a.Y > hi.Y || b.Y < lo.Y || a.Z > hi.Z || b.Z < lo.Z) continue;
                var faces = solid.GetFaceEnumerator();
                while (faces.MoveNext())
                {
                    var loops = faces.Current.GetLoopEnumerator();
                    while (loops.MoveNext())
                    {
                        var pts = new List<Point>();
                        var v = loops.Current.GetVertexEnumerator();
                        while (v.MoveNext()) pts.Add(toView.Transform(ModelStore.CurrentPlane.TransformationMatrixToGlobal.Transform(v.Current)));
                        for (int i = 0; i < pts.Count; i++) edges.Add((pts[i], pts[(i + 1) % pts.Count]));
                    }
                }
            }
            // Width and Height are millimetres of a 72 dpi picture.
            int width = settings.Width > 0 ? (int)Math.Round(settings.Width * 72 / 25.4) : 800;
            int height = settings.Height > 0 ? (int)Math.Round(settings.Height * 72 / 25.4) : width * 3 / 4;
            double minX = edges.Count == 0 ? 0 : edges.Min(e => Math.Min(e.A.X, e.B.X)), maxX = edges.Count == 0 ? 1 : edges.Max(e => Math.Max(e.A.X, e.B.X));
            double minY = edges.Count == 0 ? 0 : edges.Min(e => Math.Min(e.A.Y, e.B.Y)), maxY = edges.Count == 0 ? 1 : edges.Max(e => Math.Max(e.A.Y, e.B.Y));
            double scale = Math.Min((width - 20) / Math.Max(1e-6, maxX - minX), (height - 20) / Math.Max(1e-6, maxY - minY));
            using (var bitmap = new Bitmap(width, height))
            using (var g = Graphics.FromImage(bitmap))
            using (var pen = new Pen(settings.WhiteBG != 0 ? System.Drawing.Color.Black : System.Drawing.Color.White, Math.Max(1, settings.LineWidth)))
            {
                g.Clear(settings.WhiteBG != 0 ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(40, 44, 52));
                if (settings.UseSmoothLines != 0) g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                foreach (var (a, b) in edges)
                    g.DrawLine(pen, (float)(10 + (a.X - minX) * scale), (float)(height - 10 - (a.Y - minY) * scale),
                        (float)(10 + (b.X - minX) * scale), (float)(height - 10 - (b.Y - minY) * scale));
                bitmap.Save(fileName, ImageFormat.Png);
            }
            return true;
        }
    }

    /// <summary>The model views of this process: one "3d" view is open from the start.</summary>
    public static class ViewHandler
    {
        internal static readonly List<View> Views = new List<View>();
        internal static int NextId = 1;
        private static int active;

        static ViewHandler()
        {
            var first = new View { Name = "3d", Visible = true };
            first.Insert();
            active = first.Identifier.ID;
        }

        internal static View Find(Identifier id)
        {
            lock (Views) return Views.FirstOrDefault(v => v.Identifier.ID == id?.ID);
        }

        /// <summary>The active view; when it was closed or deleted, the last view still open takes its place.</summary>
        public static View GetActiveView()
        {
            lock (Views) return Views.FirstOrDefault(v => v.Identifier.ID == active && v.Visible) ?? Views.LastOrDefault(v => v.Visible);
        }

        public static ModelViewEnumerator GetAllViews() { lock (Views) return new ModelViewEnumerator(Views.ToList()); }
        public static ModelViewEnumerator GetVisibleViews() { lock (Views) return new ModelViewEnumerator(Views.Where(v => v.Visible).ToList()); }

        public static bool SetActiveView(View view)
        {
            View found = Find(view?.Identifier);
            if (found == null || !found.Visible) return false;
            active = found.Identifier.ID;
            return true;
        }

        public static bool ShowView(View view)
        {
            View found = Find(view?.Identifier);
            if (found == null) return false;
            found.Visible = true;
            active = found.Identifier.ID;
            return true;
        }

        public static bool RedrawView(View view) => Find(view?.Identifier) != null;

        /// <summary>Sets the view's work area to the box.</summary>
        public static bool ZoomToBoundingBox(View view, AABB box)
        {
            View found = Find(view?.Identifier);
            if (found == null || box == null) return false;
            found.WorkArea = new AABB(new Point(box.MinPoint), new Point(box.MaxPoint));
            return true;
        }

        public static bool ZoomToBoundingBox(AABB box) => ZoomToBoundingBox(GetActiveView(), box);
    }

    public class ModelViewEnumerator : IEnumerator
    {
        private readonly List<View> views;
        private int at = -1;
        internal ModelViewEnumerator(List<View> views) { this.views = views; }
        public View Current => at >= 0 && at < views.Count ? views[at] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++at < views.Count;
        public void Reset() => at = -1;
        public int Count => views.Count;
        public int GetSize() => views.Count;
    }

    /// <summary>Where a view is looked at from.</summary>
    public class ViewCamera
    {
        public View View { get; set; }
        public Point Location { get; set; } = new Point();
        public Vector DirectionVector { get; set; } = new Vector(0, 0, -1);
        public Vector UpVector { get; set; } = new Vector(0, 1, 0);
        public double ZoomFactor { get; set; } = 1;

        /// <summary>Reads the camera of the view: at the middle of its work area, looking as it was turned, else as its picture is drawn.</summary>
        public bool Select()
        {
            View found = ViewHandler.Find(View?.Identifier);
            if (found == null) return false;
            Point a = found.WorkArea.MinPoint, b = found.WorkArea.MaxPoint;
            Location = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
            CoordinateSystem picture = found.PictureSystem();
            Vector z = picture.AxisX.Cross(picture.AxisY).GetNormal();
            DirectionVector = found.CameraDirection ?? new Vector(-z.X, -z.Y, -z.Z);
            UpVector = found.CameraUp ?? picture.AxisY.GetNormal();
            return true;
        }

        /// <summary>Turns the view's camera to look along the direction with the up vector up the picture.</summary>
        public bool Modify()
        {
            View found = ViewHandler.Find(View?.Identifier);
            if (found == null || DirectionVector == null || UpVector == null || DirectionVector.Cross(UpVector).GetLength() < 1e-9) return false;
            found.CameraDirection = new Vector(DirectionVector);
            found.CameraUp = new Vector(UpVector);
            return true;
        }
    }
}
