// Stand-in for the CAD host's Open API (Tekla.Structures.Model.Operations): written from the callers in src,
// not the host's own code. Moves, copies, splits and joins work on the in-memory model; reports, NC files
// and IFC files are plain text files written from the objects' own values. No macro engine runs here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model.Operations
{
    public static class Operation
    {
        public enum IFCExportVersionEnum { IFC2X3, IFC4, IFC43 }
        public enum IFCExportViewTypeEnum { ReferenceView, DesignTransferView, PrecastView, BridgeView, MepReferenceView, MepDesignTransferView }
        public enum ExportBasePoint { ModelOrigin, WorkPlane, BasePoint }

        public class IFCExportFlags
        {
            public bool IsBoltsEnabled { get; set; }
            public bool IsWeldsEnabled { get; set; }
            public bool IsRebarsEnabled { get; set; }
            public bool IsGridsEnabled { get; set; }
            public bool IncludeAssemblyHierarchy { get; set; }
            public bool IsSurfaceTreatmentsAndSurfacesEnabled { get; set; }
            public bool IsLocationFromBuildingHierarchy { get; set; }
            public bool IsLocationFromOrganizer { get; set; }
        }

        /// <summary>The last prompt shown; there is no status bar in this stand-in.</summary>
        internal static string Prompt = string.Empty;

        public static bool DisplayPrompt(string message)
        {
            Prompt = message ?? string.Empty;
            return true;
        }

        public static bool IsMacroRunning() => false;

        /// <summary>Macros are the host's own scripts; this stand-in has no macro engine and refuses them.</summary>
        public static bool RunMacro(string fileName) => false;

        // up to date: numbered by a run, and not changed since
        public static bool IsNumberingUpToDate(ModelObject obj) => ModelStore.Get(obj?.Identifier) is ModelObject stored && Numbering.UpToDate(stored);
        public static bool IsNumberingUpToDateAll() =>
            ModelStore.Where(t => typeof(Part).IsAssignableFrom(t) || t == typeof(Assembly)).All(Numbering.UpToDate);
        public static bool IsNumberingAllowed() => true;

        // ---- moving and copying ----

        private static Matrix Shift(Vector translation) =>
            MatrixFactory.FromCoordinateSystem(new CoordinateSystem(new Point(translation), new Vector(1, 0, 0), new Vector(0, 1, 0)));

        private static Matrix Between(CoordinateSystem from, CoordinateSystem to) =>
            MatrixFactory.FromCoordinateSystem(to) * MatrixFactory.ToCoordinateSystem(from);

        public static bool MoveObject(ModelObject obj, Vector translation) => Move(obj, Shift(translation));
        public static bool MoveObject(ModelObject obj, CoordinateSystem from, CoordinateSystem to) => Move(obj, Between(from, to));

        private static bool Move(ModelObject obj, Matrix matrix)
        {
            ModelObject stored = ModelStore.Get(obj?.Identifier);
            if (stored == null) return false;
            // a part's cuts and fittings go with it; its bolts and welds stay
            if (stored is Part)
                foreach (int id in ModelStore.IdsOwnedBy(stored.Identifier.ID).Where(i => typeof(Tekla.Structures.Model.Boolean).IsAssignableFrom(ModelStore.TypeOf(i))))
                {
                    ModelObject cut = ModelStore.Get(id, 0);
                    cut.TransformBy(matrix);
                    cut.Modify();
                }
            stored.TransformBy(matrix);
            return stored.Modify();
        }

        public static ModelObject CopyObject(ModelObject obj, Vector translation) => Copy(obj, Shift(translation));
        public static ModelObject CopyObject(ModelObject obj, CoordinateSystem from, CoordinateSystem to) => Copy(obj, Between(from, to));

        // what was copied with a part (a bolt group, weld, cut ...): the object it was copied from and that part; and each copy
        // of a part by its matrix, a copy of several parts being one matrix
        private static readonly Dictionary<int, (int From, int With)> copiedFrom = new Dictionary<int, (int From, int With)>();
        private static readonly HashSet<(int, string)> copies = new HashSet<(int, string)>();

        private static ModelObject Copy(ModelObject obj, Matrix matrix)
        {
            ModelObject copy = ModelStore.Get(obj?.Identifier);
            if (copy == null) return null;
            int source = copy.Identifier.ID;
            copy.TransformBy(matrix);
            copy.Identifier = new Identifier();
            if (!copy.Insert()) return null;
            string copyOf = matrix.ToString();
            copies.Add((source, copyOf));
            // what hangs on a part is copied with it onto the copy: cuts, fittings, components, and a bolt group or weld with
            // each part it joins, but not the copy of one copied here too (made with the copy of another part in this same copy,
            // it still joins this original); each goes in as its kind does, save a weld whose secondary part is still an
            // original: that part stays in its assembly
            if (copy is Part)
            {
                string at = "@=" + source.ToString(CultureInfo.InvariantCulture);
                bool bolted(string l) => l == "PartToBoltTo" + at || l.StartsWith("OtherPartsToBolt[", StringComparison.Ordinal) && l.EndsWith("]" + at, StringComparison.Ordinal);
                var attached = ModelStore.IdsOwnedBy(source).Where(i => ModelStore.TypeOf(i) != typeof(Assembly))
                    .Concat(new[] { typeof(Weld), typeof(PolygonWeld) }.SelectMany(t => ModelStore.WithLine(t, l => l == "SecondaryObject" + at)))
                    .Concat(new[] { typeof(BoltArray), typeof(BoltXYList), typeof(BoltCircle) }.SelectMany(t => ModelStore.WithLine(t, bolted)));
                var ids = attached.Distinct().ToList();
                foreach (int id in ids.Where(i => !(copiedFrom.TryGetValue(i, out var made) && ids.Contains(made.From) && copies.Contains((made.With, copyOf)))))
                {
                    ModelObject child = ModelStore.CopyOf(id, source, copy.Identifier.ID);
                    child.TransformBy(matrix);
                    child.ModificationTime = DateTime.Now;
                    if (child is BaseWeld weld && weld.SecondaryObject?.Identifier.ID != copy.Identifier.ID) ModelStore.Insert(child);
                    else child.Insert();
                    copiedFrom[child.Identifier.ID] = (id, source);
                }
            }
            return copy;
        }

        // ---- splitting and joining members ----

        /// <summary>Cuts a beam or poly beam at a point: the part keeps the first piece, the new part returned is the rest.</summary>
        public static ModelObject Split(Part part, Point point)
        {
            if (ModelStore.Get(part?.Identifier) is Beam beam)
            {
                var axis = new Vector(beam.EndPoint - beam.StartPoint);
                double length = axis.GetLength();
                if (length < 1e-9) return null;
                double t = axis.Dot(new Vector(point - beam.StartPoint)) / (length * length);
                if (t <= 1e-6 || t >= 1 - 1e-6) return null;
                var at = beam.StartPoint + axis * t;
                var second = (Beam)ModelStore.Get(beam.Identifier);
                second.Identifier = new Identifier();
                second.StartPoint = new Point(at);
                second.StartPointOffset = new Offset();
                beam.EndPoint = new Point(at);
                beam.EndPointOffset = new Offset();
                if (!beam.Modify() || !second.Insert()) return null;
                return second;
            }
            if (ModelStore.Get(part?.Identifier) is PolyBeam poly)
            {
                var pts = poly.Contour.ContourPoints.OfType<ContourPoint>().ToList();
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var seg = new Vector(pts[i + 1] - pts[i]);
                    double len = seg.GetLength();
                    if (len < 1e-9) continue;
                    double t = seg.Dot(new Vector(point - pts[i])) / (len * len);
                    var on = pts[i] + seg * Math.Max(0, Math.Min(1, t));
                    if (Distance.PointToPoint(on, point) > 1.0 || (i == 0 && t <= 1e-6) || (i + 2 == pts.Count && t >= 1 - 1e-6)) continue;
                    var cut = new ContourPoint(on, null);
                    var second = (PolyBeam)ModelStore.Get(poly.Identifier);
                    second.Identifier = new Identifier();
                    second.Contour = new Contour();
                    second.Contour.AddContourPoint(cut);
                    foreach (var p in pts.Skip(i + 1).Where(p => Distance.PointToPoint(p, on) > 1e-6)) second.Contour.AddContourPoint(p);
                    poly.Contour = new Contour();
                    foreach (var p in pts.Take(i + 1)) poly.Contour.AddContourPoint(p);
                    if (Distance.PointToPoint(pts[i], on) > 1e-6) poly.Contour.AddContourPoint(new ContourPoint(on, null));
                    if (!poly.Modify() || !second.Insert()) return null;
                    return second;
                }
            }
            return null;
        }

        /// <summary>Joins two beams into the first: it runs between the two farthest of their end points; the second is deleted.</summary>
        public static Beam Combine(Beam first, Beam second)
        {
            if (!(ModelStore.Get(first?.Identifier) is Beam a) || !(ModelStore.Get(second?.Identifier) is Beam b)) return null;
            var ends = new[] { a.StartPoint, a.EndPoint, b.StartPoint, b.EndPoint };
            Point s = a.StartPoint, e = a.EndPoint;
            double best = -1;
            foreach (var p in ends)
                foreach (var q in ends)
                {
                    double d = Distance.PointToPoint(p, q);
                    if (d > best) { best = d; s = p; e = q; }
                }
            // keep the first beam's direction
            if (new Vector(e - s).Dot(new Vector(a.EndPoint - a.StartPoint)) < 0) (s, e) = (e, s);
            a.StartPoint = new Point(s);
            a.EndPoint = new Point(e);
            if (!b.Delete() || !a.Modify()) return null;
            return a;
        }

        // ---- files written from the model ----

        private static IEnumerable<Part> Parts(bool selected)
        {
            IEnumerable<ModelObject> all = selected
                ? ModelStore.Selection.Select(ModelStore.Get)
                : ModelStore.Where(t => typeof(Part).IsAssignableFrom(t));
            return all.OfType<Part>();
        }

        private static string Report(ModelObject o, string name)
        {
            object v = ReportProperties.Read(o, name);
            return v is double d ? d.ToString("0.###", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static bool CreateReportFromAll(string template, string fileName, string title1, string title2, string title3) => Report(false, template, fileName, title1, title2, title3);
        public static bool CreateReportFromSelected(string template, string fileName, string title1, string title2, string title3) => Report(true, template, fileName, title1, title2, title3);

        /// <summary>
        /// A plain report of a template the host has (template.rpt in the model folder or a template, project, firm or
        /// system folder): the titles, then one row a part with its position, name, profile, material, length and weight.
        /// </summary>
        private static bool Report(bool selected, string template, string fileName, string title1, string title2, string title3)
        {
            if (string.IsNullOrWhiteSpace(template) || string.IsNullOrWhiteSpace(fileName)) return false;
            if (SettingFolders.Find(template + ".rpt", "XS_TEMPLATE_DIRECTORY", "XS_PROJECT", "XS_FIRM", "XS_SYSTEM") == null) return false;
            var text = new StringBuilder();
            foreach (string title in new[] { template, title1, title2, title3 }.Where(t => !string.IsNullOrEmpty(t))) text.AppendLine(title);
            text.AppendLine("GUID;PART_POS;NAME;PROFILE;MATERIAL;LENGTH;WEIGHT");
            foreach (Part p in Parts(selected))
                text.AppendLine(string.Join(";", new[] { "GUID", "PART_POS", "NAME", "PROFILE", "MATERIAL", "LENGTH", "WEIGHT" }.Select(n => Report(p, n))));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            File.WriteAllText(fileName, text.ToString());
            return true;
        }

        public static bool CreateNCFilesFromAll(string settings, string folder) => NcFiles(false, settings, folder);
        public static bool CreateNCFilesFromSelected(string settings, string folder) => NcFiles(true, settings, folder);

        /// <summary>
        /// One plain NC file a part position of a setting the host has: a *.nc file of the model, project, firm or system
        /// folder whose "label" line (else its file name) is the setting's name. Each file holds the part's header block
        /// (position, material, profile, sizes, length).
        /// </summary>
        private static bool NcFiles(bool selected, string settings, string folder)
        {
            if (string.IsNullOrWhiteSpace(settings) || string.IsNullOrWhiteSpace(folder)) return false;
            if (!SettingFolders.Of("XS_PROJECT", "XS_FIRM", "XS_SYSTEM").Where(Directory.Exists).SelectMany(f => Directory.GetFiles(f, "*.nc"))
                .Any(file => string.Equals(NcLabel(file), settings.Trim(), StringComparison.OrdinalIgnoreCase))) return false;
            Directory.CreateDirectory(folder);
            foreach (var group in Parts(selected).GroupBy(p => Report(p, "PART_POS")))
            {
                Part p = group.First();
                var lines = new[] { "ST", "** " + settings, group.Key, Report(p, "MATERIAL"), group.Count().ToString(CultureInfo.InvariantCulture),
                    Report(p, "PROFILE"), Report(p, "PROFILE_TYPE"), Report(p, "LENGTH"), Report(p, "HEIGHT"), Report(p, "WIDTH"), "EN" };
                File.WriteAllLines(Path.Combine(folder, group.Key + ".nc1"), lines);
            }
            return true;
        }

        private static string NcLabel(string file) =>
            File.ReadLines(file).Select(l => l.Trim()).Where(l => l.Length > 5 && l.StartsWith("label", StringComparison.OrdinalIgnoreCase) && (l[5] == '=' || char.IsWhiteSpace(l[5])))
                .Select(l => l.Substring(5).Trim().TrimStart('=').Trim()).FirstOrDefault(l => l.Length > 0) ?? Path.GetFileNameWithoutExtension(file);

        public static bool CreateIFC4ExportFromAll(string fileName, IFCExportViewTypeEnum view, IFCExportVersionEnum version, List<string> referenceModels,
            List<string> additionalFiles, ExportBasePoint basePoint, string nameFrom, string layerFrom, IFCExportFlags flags, string basePointGuid) =>
            Ifc(false, fileName, view, version);

        public static bool CreateIFC4ExportFromSelected(string fileName, IFCExportViewTypeEnum view, IFCExportVersionEnum version, List<string> referenceModels,
            List<string> additionalFiles, ExportBasePoint basePoint, string nameFrom, string layerFrom, IFCExportFlags flags, string basePointGuid) =>
            Ifc(true, fileName, view, version);

        public static bool CreateIFC4ExportFromSelectedAndTheirAssemblies(string fileName, IFCExportViewTypeEnum view, IFCExportVersionEnum version, List<string> referenceModels,
            List<string> additionalFiles, ExportBasePoint basePoint, string nameFrom, string layerFrom, IFCExportFlags flags, string basePointGuid) =>
            Ifc(true, fileName, view, version);

        /// <summary>A minimal IFC file: the header and one proxy element a part, named by the part with its profile and material.</summary>
        private static bool Ifc(bool selected, string fileName, IFCExportViewTypeEnum view, IFCExportVersionEnum version)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return false;
            var text = new StringBuilder();
            text.AppendLine("ISO-10303-21;");
            text.AppendLine("HEADER;");
            text.AppendLine("FILE_DESCRIPTION(('ViewDefinition [" + view + "]'),'2;1');");
            text.AppendLine("FILE_SCHEMA(('" + version + "'));");
            text.AppendLine("ENDSEC;");
            text.AppendLine("DATA;");
            int n = 1;
            foreach (Part p in Parts(selected))
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "#{0}=IFCBUILDINGELEMENTPROXY('{1}',$,'{2}','{3} {4}',$,$,$,$,$);",
                    n++, IfcId(p.Identifier.GUID), p.Name, p.Profile.ProfileString, p.Material.MaterialString));
            text.AppendLine("ENDSEC;");
            text.AppendLine("END-ISO-10303-21;");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            File.WriteAllText(fileName, text.ToString());
            return true;
        }

        /// <summary>A GUID as IFC files write it: its 128 bits, big-endian, as 22 digits of the 64-character IFC alphabet.</summary>
        private static string IfcId(Guid guid)
        {
            const string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
            string hex = guid.ToString("N");
            ulong high = ulong.Parse(hex.Substring(0, 16), NumberStyles.HexNumber), low = ulong.Parse(hex.Substring(16), NumberStyles.HexNumber);
            var id = new char[22];
            for (int i = 21; i >= 0; i--, low = (low >> 6) | (high << 58), high >>= 6) id[i] = digits[(int)(low & 63)];
            return new string(id);
        }
    }
}
