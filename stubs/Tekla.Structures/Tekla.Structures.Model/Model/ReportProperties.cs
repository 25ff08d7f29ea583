// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. Report properties read from an object's own values: sizes from its geometry and its
// profile string, weight from volume and a density by material kind; other names fall back to user properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Tekla.Structures.Filtering;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    internal static class ReportProperties
    {
        public static bool TryRead<T>(ModelObject obj, string name, ref T value)
        {
            object v = Read(obj, name);
            if (v is T t) { value = t; return true; }
            if (typeof(T) == typeof(double) && v is int i) { value = (T)(object)(double)i; return true; }
            return false;
        }

        /// <summary>The value of a report property: a double, an int or a string; null when the object has none.</summary>
        public static object Read(ModelObject obj, string name)
        {
            if (obj == null || string.IsNullOrEmpty(name)) return null;
            string key = name.ToUpperInvariant();
            object common = key switch
            {
                "ID" => obj.Identifier.ID,
                "GUID" => obj.Identifier.GUID.ToString().ToUpperInvariant(),
                "PHASE" => obj.PhaseNumber,
                _ => null
            };
            if (common != null) return common;
            object own = obj switch
            {
                Part part => OfPart(part, key),
                Assembly assembly => OfAssembly(assembly, key),
                BoltGroup bolts => OfBolts(bolts, key),
                BaseWeld weld => OfWeld(weld, key),
                BaseComponent component => key == "NAME" ? component.Name : null,
                _ => null
            };
            if (own != null) return own;
            return obj.UserPropertiesForReport.TryGetValue(name, out object uda) ? uda : null;
        }

        private static object OfPart(Part part, string key)
        {
            ProfileShape shape = ProfileShape.Parse(part.Profile.ProfileString);
            var lazy = new Lazy<Solid>(part.GetSolid);
            switch (key)
            {
                case "NAME": return part.Name;
                case "PROFILE": return part.Profile.ProfileString;
                case "MATERIAL": return part.Material.MaterialString;
                case "FINISH": return part.Finish;
                case "CLASS": return part.Class;
                case "PROFILE_TYPE": return shape.Family;
                // Every material that is neither concrete nor timber reads as STEEL in this stub,
                // while Tekla Structures has further material types.
                case "MATERIAL_TYPE": return ProfileShape.IsConcrete(part.Material.MaterialString) ? "CONCRETE" : ProfileShape.IsTimber(part.Material.MaterialString) ? "TIMBER" : "STEEL";
                case "LENGTH": return Length(part);
                case "HEIGHT": return part is ContourPlate p ? PartGeometry.Thickness(p) : shape.Height;
                case "WIDTH": return part is ContourPlate plate ? Extents(plate).Width : shape.Width;
                case "PROFILE.HEIGHT": return shape.Height;
                case "PROFILE.WIDTH": return shape.Width;
                case "WEB_THICKNESS": case "PROFILE.WEB_THICKNESS": return shape.Family == "I" || shape.Family == "U" || shape.Family == "L" ? shape.Web : (object)null;
                case "FLANGE_THICKNESS": case "PROFILE.FLANGE_THICKNESS": return shape.Family == "I" || shape.Family == "U" || shape.Family == "L" ? shape.Flange : (object)null;
                case "PLATE_THICKNESS": case "THICKNESS": case "WALL_THICKNESS":
                    return part is ContourPlate || part is BentPlate ? PartGeometry.Thickness(part) : shape.Family == "B" ? shape.Width : shape.Family == "M" || shape.Family == "RO" ? shape.Web : (object)null;
                case "DIAMETER": case "OUTER_DIAMETER": return shape.Family == "RO" || shape.Family == "D" ? shape.Height : (object)null;
                case "VOLUME": case "VOLUME_NET": return Volume(part);
                // Gross, net and plain weight all give the same value in this stub, the part's one
                // volume times the density, unlike Tekla Structures, where the gross weight is
                // taken before cuts and the net weight after them.
                case "WEIGHT": case "WEIGHT_NET": case "WEIGHT_GROSS": case "MASS": return Volume(part) * ProfileShape.Density(part.Material.MaterialString);
                case "WEIGHT_PER_LENGTH": return shape.Area() * ProfileShape.Density(part.Material.MaterialString) * 1000;
                case "AREA": return Area(lazy.Value);
                case "CROSS_SECTION_AREA": return shape.Area();
                // These give the centre of the solid's bounding box, not of its mass. For an
                // unsymmetric shape such as an angle, this differs from the centre of gravity that
                // Tekla Structures reports.
                case "COG_X": return Centre(lazy.Value).X;
                case "COG_Y": return Centre(lazy.Value).Y;
                case "COG_Z": return Centre(lazy.Value).Z;
                case "TOP_LEVEL_GLOBAL_UNFORMATTED": case "TOP_LEVEL_UNFORMATTED": return Global(lazy.Value.MaximumPoint).Z;
                case "BOTTOM_LEVEL_GLOBAL_UNFORMATTED": case "BOTTOM_LEVEL_UNFORMATTED": return Global(lazy.Value.MinimumPoint).Z;
                case "TOP_LEVEL": return Global(lazy.Value.MaximumPoint).Z.ToString("+0.000;-0.000", CultureInfo.InvariantCulture);
                case "BOTTOM_LEVEL": return Global(lazy.Value.MinimumPoint).Z.ToString("+0.000;-0.000", CultureInfo.InvariantCulture);
                case "BOUNDING_BOX_MIN_X": case "BOUNDING_BOX_MIN_Y": case "BOUNDING_BOX_MIN_Z":
                case "BOUNDING_BOX_MAX_X": case "BOUNDING_BOX_MAX_Y": case "BOUNDING_BOX_MAX_Z":
                    return Box(lazy.Value, key);
                case "PART_POS": return Numbering.PartPosition(part);
                case "PART_PREFIX": return part.PartNumber.Prefix;
                case "ASSEMBLY_POS": return part.GetAssembly() is Assembly a ? Numbering.AssemblyPosition(a) : null;
                case "MAIN_PART": return part.GetAssembly() is Assembly own && own.GetMainPart()?.Identifier.ID == part.Identifier.ID ? 1 : 0;
                case "ASSEMBLY_PREFIX": return part.AssemblyNumber.Prefix;
                case "CAST_UNIT_POS": return ProfileShape.IsConcrete(part.Material.MaterialString) && part.GetAssembly() is Assembly cast ? Numbering.AssemblyPosition(cast) : null;
                default: return null;
            }
        }

        private static object OfAssembly(Assembly assembly, string key)
        {
            var parts = new[] { assembly.GetMainPart() }.Concat(assembly.GetSecondaries().OfType<ModelObject>()).OfType<Part>().ToList();
            Part main = parts.FirstOrDefault();
            switch (key)
            {
                case "NAME": return assembly.Name;
                case "ASSEMBLY_POS": return Numbering.AssemblyPosition(assembly);
                case "ASSEMBLY_PREFIX": return assembly.AssemblyNumber.Prefix;
                case "MAIN_PART": return main?.Identifier.ID;
                case "WEIGHT": case "WEIGHT_NET": case "WEIGHT_GROSS": case "MASS":
                    return parts.Sum(p => Volume(p) * ProfileShape.Density(p.Material.MaterialString));
                case "VOLUME": return parts.Sum(Volume);
                case "LENGTH": case "PROFILE": case "MATERIAL": case "HEIGHT": case "WIDTH": case "TOP_LEVEL_GLOBAL_UNFORMATTED": case "BOTTOM_LEVEL_GLOBAL_UNFORMATTED":
                    return main == null ? null : OfPart(main, key);
                default: return null;
            }
        }

        private static object OfBolts(BoltGroup bolts, string key)
        {
            switch (key)
            {
                case "NUMBER": case "NUMBER_OF_BOLTS": return bolts.BoltPositions.Count;
                case "SIZE": case "DIAMETER": return bolts.BoltSize;
                case "LENGTH": return bolts.Length;
                case "STANDARD": return bolts.BoltStandard;
                case "TOLERANCE": return bolts.Tolerance;
                case "SITE_WORKSHOP": return bolts.BoltType == BoltGroup.BoltTypeEnum.BOLT_TYPE_SITE ? "Site" : "Workshop";
                // Each bolt is weighed as a plain steel cylinder of its diameter and length, with
                // no head, nut or washer. Tekla Structures takes bolt weights from its bolt
                // catalog.
                case "WEIGHT": return bolts.BoltPositions.Count * Math.PI * bolts.BoltSize * bolts.BoltSize / 4 * bolts.Length * 7.85e-6;
                default: return null;
            }
        }

        private static object OfWeld(BaseWeld weld, string key)
        {
            switch (key)
            {
                case "SIZE": case "SIZE_ABOVE": case "WELD_SIZE1": return weld.SizeAbove;
                case "SIZE_BELOW": case "WELD_SIZE2": return weld.SizeBelow;
                case "WELD_EFFECTIVE_THROAT": return weld.TypeAbove == BaseWeld.WeldTypeEnum.WELD_TYPE_FILLET ? weld.SizeAbove * Math.Sqrt(0.5) : weld.SizeAbove;
                case "TYPE": case "TYPE_ABOVE": return (int)weld.TypeAbove;
                case "WELD_NUMBER": return weld.WeldNumber;
                case "LENGTH": case "WELD_LENGTH1":
                    if (weld is PolygonWeld pw)
                    {
                        var pts = pw.Polygon.Points.OfType<Point>().ToList();
                        return pts.Zip(pts.Skip(1), Distance.PointToPoint).Sum();
                    }
                    // A weld that is not a polygon weld is measured as the longest side of its
                    // solid's box. This equals its length only for a straight weld along one axis,
                    // while Tekla Structures reports the weld's own length.
                    Solid s = weld.GetSolid();
                    if (!s.IsValid()) return null;
                    var d = new Vector(s.MaximumPoint - s.MinimumPoint);
                    return Math.Max(d.X, Math.Max(d.Y, d.Z));
                default: return null;
            }
        }

        private static double Length(Part part)
        {
            var line = PartGeometry.CenterLine(part);
            if (part is ContourPlate plate) return Extents(plate).Length;
            return line.Zip(line.Skip(1), Distance.PointToPoint).Sum();
        }

        // A plate's length and width: the sides of the smallest box along its first edge.
        private static (double Length, double Width) Extents(ContourPlate plate)
        {
            var pts = PartGeometry.ReferenceLine(plate);
            if (pts.Count < 3) return (0, 0);
            Vector n = PartGeometry.Normal(pts);
            var x = new Vector(pts[1] - pts[0]).GetNormal();
            Vector y = n.Cross(x);
            double[] u = pts.Select(p => x.Dot(new Vector(p - pts[0]))).ToArray();
            double[] v = pts.Select(p => y.Dot(new Vector(p - pts[0]))).ToArray();
            double a = u.Max() - u.Min(), b = v.Max() - v.Min();
            return (Math.Max(a, b), Math.Min(a, b));
        }

        private static double Volume(Part part)
        {
            Solid solid = part.GetSolid();
            if (solid.IsCut) return solid.Volume();
            if (part is ContourPlate plate)
            {
                var pts = PartGeometry.ReferenceLine(plate);
                if (pts.Count < 3) return 0;
                Vector n = PartGeometry.Normal(pts);
                var sum = new Vector();
                for (int i = 0; i < pts.Count; i++) sum = sum + new Vector(pts[i]).Cross(new Vector(pts[(i + 1) % pts.Count]));
                return Math.Abs(sum.Dot(n)) / 2 * PartGeometry.Thickness(plate);
            }
            return ProfileShape.Parse(part.Profile.ProfileString).Area() * Length(part);
        }

        private static double Area(Solid solid)
        {
            double total = 0;
            var faces = solid.GetFaceEnumerator();
            while (faces.MoveNext())
            {
                var loops = faces.Current.GetLoopEnumerator();
                if (!loops.MoveNext()) continue;
                var pts = new List<Point>();
                var v = loops.Current.GetVertexEnumerator();
                while (v.MoveNext()) pts.Add(v.Current);
                var sum = new Vector();
                for (int i = 0; i < pts.Count; i++) sum = sum + new Vector(pts[i]).Cross(new Vector(pts[(i + 1) % pts.Count]));
                total += sum.GetLength() / 2;
            }
            return total;
        }

        private static Point Centre(Solid solid)
        {
            Point a = solid.MinimumPoint, b = solid.MaximumPoint;
            return new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
        }

        /// <summary>One side of the solid's box in global coordinates, from its corners; null when it has none.</summary>
        private static object Box(Solid solid, string key)
        {
            var corners = new List<Point>();
            var faces = solid.GetFaceEnumerator();
            while (faces.MoveNext())
            {
                var loops = faces.Current.GetLoopEnumerator();
                while (loops.MoveNext())
                {
                    var v = loops.Current.GetVertexEnumerator();
                    while (v.MoveNext()) corners.Add(Global(v.Current));
                }
            }
            if (corners.Count == 0) return null;
            Func<Point, double> axis = key.EndsWith("X") ? p => p.X : key.EndsWith("Y") ? (Func<Point, double>)(p => p.Y) : p => p.Z;
            return key.Contains("_MIN_") ? corners.Min(axis) : corners.Max(axis);
        }

        private static Point Global(Point local) => ModelStore.CurrentPlane.TransformationMatrixToGlobal.Transform(local);
    }

    /// <summary>
    /// Positions as numbering gives them: equal parts (same kind, profile, material, name, finish and length) share a
    /// number, and equal assemblies (equal main parts, as many secondaries) too; worked out once for each state of the model.
    /// An object has the mark the last accepted numbering run gave it (kept in the model's numbering history): none
    /// (its prefix and 0) before a run numbered it, flagged "(?)" when the model has changed it since.
    /// </summary>
    internal static class Numbering
    {
        /// <summary>Set while a run's preview is open: the positions read are the ones the run gives.</summary>
        internal static bool Previewing;
        /// <summary>Set with <see cref="Previewing"/> for a full run, which numbers every object afresh.</summary>
        internal static bool Full;
        /// <summary>Set with <see cref="Previewing"/> for a run of the selected series: the series it numbers ("Part b/1"); null for all.</summary>
        internal static HashSet<string> Series;
        private static Dictionary<string, string> given = new Dictionary<string, string>();
        private static string givenFrom;
        private static (DateTime, long) givenStamp;

        private static string History => ModelStore.Folder == null ? null : Path.Combine(ModelStore.Folder, "logs", "numberinghistory.log");

        /// <summary>The marks ("P/1") the last accepted run gave, by guid, read from the model's numbering history.</summary>
        internal static Dictionary<string, string> Given()
        {
            lock (ModelStore.Sync)
            {
                string file = History;
                var stamp = file != null && File.Exists(file) ? (File.GetLastWriteTimeUtc(file), new FileInfo(file).Length) : default;
                if (file == givenFrom && stamp == givenStamp) return given;
                (givenFrom, givenStamp, given) = (file, stamp, new Dictionary<string, string>());
                var block = new List<string[]>();
                foreach (string line in stamp == default ? Enumerable.Empty<string>() : File.ReadLines(file))
                {
                    if (line.StartsWith("***NUMBERING_HISTORY Numbering", StringComparison.Ordinal)) block.Clear();
                    else if (line.StartsWith("Part guid:", StringComparison.Ordinal) || line.StartsWith("Assembly guid:", StringComparison.Ordinal)) block.Add(line.Split(' '));
                    else if (line == "Accepting numbering results") foreach (string[] w in block) given[w[2]] = w[w.Length - 1];
                }
                return given;
            }
        }

        internal static string SeriesOf(string kind, NumberingSeries series) => kind + " " + series.Prefix + "/" + series.StartNumber.ToString(CultureInfo.InvariantCulture);

        /// <summary>Whether the run in preview numbers this series.</summary>
        internal static bool InRun(string kind, NumberingSeries series) => Series == null || Series.Contains(SeriesOf(kind, series));

        private static string Mark(Identifier identifier, NumberingSeries series, string kind, Dictionary<int, string> positions)
        {
            Refresh();
            string prefix = series.Prefix;
            int id = ModelStore.Resolve(identifier);
            string now = positions.TryGetValue(id, out string pos) ? pos : prefix;
            if (Previewing && InRun(kind, series)) return now;
            if (id == 0 || !Given().TryGetValue(ModelStore.GuidOf(id).ToString(), out string mark)) return (prefix ?? string.Empty) + "0";
            string had = mark.Remove(mark.LastIndexOf('/'), 1);
            return had == now ? had : had + "(?)";
        }

        /// <summary>Whether the object has a mark from a run that the model has not changed since.</summary>
        internal static bool UpToDate(ModelObject obj)
        {
            string mark = obj is Part p ? PartPosition(p) : obj is Assembly a ? AssemblyPosition(a) : null;
            return mark == null || !mark.EndsWith("(?)", StringComparison.Ordinal) && Given().ContainsKey(ModelStore.GuidOf(ModelStore.Resolve(obj.Identifier)).ToString());
        }

        private static int version = -1;
        private static Dictionary<string, string> numberedFrom;
        private static Dictionary<int, string> parts = new Dictionary<int, string>();
        private static Dictionary<int, string> assemblies = new Dictionary<int, string>();

        private static string Key(Part p) =>
            string.Join("|", p.GetType().Name, p.Profile.ProfileString, p.Material.MaterialString, p.Name, p.Finish,
                Math.Round(Convert.ToDouble(ReportProperties.Read(p, "LENGTH") ?? 0.0, CultureInfo.InvariantCulture), 1).ToString(CultureInfo.InvariantCulture));

        private static void Refresh()
        {
            lock (ModelStore.Sync)
            {
                var last = Previewing && Full ? null : Given();
                if (version == ModelStore.Version && numberedFrom == last) return;
                var all = ModelStore.Where(t => typeof(Part).IsAssignableFrom(t)).OfType<Part>().ToList();
                var keys = all.ToDictionary(p => p.Identifier.ID, Key);
                var changed = all.ToDictionary(p => p.Identifier.ID, p => p.ModificationTime);
                parts = Number(all.Select(p => (p.Identifier.ID, p.PartNumber.Prefix, p.PartNumber.StartNumber, keys[p.Identifier.ID], p.ModificationTime)), last);
                var asms = ModelStore.Where(t => t == typeof(Assembly)).OfType<Assembly>().ToList();
                int main(Assembly a) => a.MainPartId?.Identifier.ID ?? 0;
                assemblies = Number(asms.Select(a => (a.Identifier.ID, a.AssemblyNumber.Prefix, a.AssemblyNumber.StartNumber,
                    (keys.TryGetValue(main(a), out string k) ? k : string.Empty) + "#" + a.GetSecondaries().Count,
                    new[] { a.ModificationTime, changed.TryGetValue(main(a), out DateTime? t) ? t : null }.Max())), last);
                (version, numberedFrom) = (ModelStore.Version, last);
            }
        }

        // within a prefix, each distinct key takes a number: outside a full run, the one its objects have from the last accepted
        // run (an object changed since gives way to one that was not, and keeps its number when no other holds it), else the
        // lowest free one from the series' start, in the order first met
        private static Dictionary<int, string> Number(IEnumerable<(int Id, string Prefix, int Start, string Key, DateTime? Changed)> items, Dictionary<string, string> last)
        {
            var result = new Dictionary<int, string>();
            foreach (var prefix in items.GroupBy(i => i.Prefix ?? string.Empty))
            {
                var numbers = new Dictionary<string, int>();
                foreach (var item in prefix.OrderBy(i => i.Changed).ThenBy(i => i.Id))
                    if (last != null && last.TryGetValue(ModelStore.GuidOf(item.Id).ToString(), out string mark) && mark.StartsWith(prefix.Key + "/", StringComparison.Ordinal)
                        && int.TryParse(mark.Substring(prefix.Key.Length + 1), out int had) && !numbers.ContainsKey(item.Key) && !numbers.ContainsValue(had))
                        numbers[item.Key] = had;
                foreach (var item in prefix.OrderBy(i => i.Id))
                {
                    if (!numbers.TryGetValue(item.Key, out int number))
                        for (number = item.Start; numbers.ContainsValue(number); number++) { }
                    numbers[item.Key] = number;
                    result[item.Id] = prefix.Key + number.ToString(CultureInfo.InvariantCulture);
                }
            }
            return result;
        }

        public static string PartPosition(Part part) => Mark(part.Identifier, part.PartNumber, "Part", parts);

        public static string AssemblyPosition(Assembly assembly) => Mark(assembly.Identifier, assembly.AssemblyNumber, "Assembly", assemblies);
    }

    /// <summary>The kind names the selector lists objects by.</summary>
    internal static class ModelObjectKinds
    {
        public static ModelObject.ModelObjectEnum Of(Type t)
        {
            if (t == typeof(Beam)) return ModelObject.ModelObjectEnum.BEAM;
            if (t == typeof(PolyBeam)) return ModelObject.ModelObjectEnum.POLYBEAM;
            if (t == typeof(ContourPlate)) return ModelObject.ModelObjectEnum.CONTOURPLATE;
            if (t == typeof(BentPlate)) return ModelObject.ModelObjectEnum.BENT_PLATE;
            if (t == typeof(LoftedPlate)) return ModelObject.ModelObjectEnum.LOFTED_PLATE;
            if (t == typeof(BooleanPart)) return ModelObject.ModelObjectEnum.BOOLEANPART;
            if (t == typeof(Fitting)) return ModelObject.ModelObjectEnum.FITTING;
            if (t == typeof(CutPlane)) return ModelObject.ModelObjectEnum.CUTPLANE;
            if (t == typeof(SurfaceTreatment)) return ModelObject.ModelObjectEnum.SURFACE_TREATMENT;
            if (t == typeof(Weld)) return ModelObject.ModelObjectEnum.WELD;
            if (t == typeof(PolygonWeld)) return ModelObject.ModelObjectEnum.POLYGON_WELD;
            if (t == typeof(Assembly)) return ModelObject.ModelObjectEnum.ASSEMBLY;
            if (t == typeof(SingleRebar)) return ModelObject.ModelObjectEnum.SINGLEREBAR;
            if (t == typeof(RebarGroup)) return ModelObject.ModelObjectEnum.REBARGROUP;
            if (t == typeof(RebarMesh)) return ModelObject.ModelObjectEnum.REBARMESH;
            if (t == typeof(Connection)) return ModelObject.ModelObjectEnum.CONNECTION;
            if (t == typeof(Component)) return ModelObject.ModelObjectEnum.COMPONENT;
            if (t == typeof(Seam)) return ModelObject.ModelObjectEnum.SEAM;
            if (t == typeof(Detail)) return ModelObject.ModelObjectEnum.DETAIL;
            if (t == typeof(ReferenceModel)) return ModelObject.ModelObjectEnum.REFERENCE_MODEL;
            if (t == typeof(BoltArray)) return ModelObject.ModelObjectEnum.BOLT_ARRAY;
            if (t == typeof(BoltCircle)) return ModelObject.ModelObjectEnum.BOLT_CIRCLE;
            if (t == typeof(BoltXYList)) return ModelObject.ModelObjectEnum.BOLT_XYLIST;
            if (t == typeof(Grid)) return ModelObject.ModelObjectEnum.GRID;
            if (t == typeof(RadialGrid)) return ModelObject.ModelObjectEnum.RADIAL_GRID;
            if (t == typeof(Task)) return ModelObject.ModelObjectEnum.TASK;
            if (t == typeof(HierarchicDefinition)) return ModelObject.ModelObjectEnum.HIERARCHICDEFINITION;
            if (t == typeof(HierarchicObject)) return ModelObject.ModelObjectEnum.HIERARCHICOBJECT;
            if (t == typeof(ModelInternal.BuildingHierarchy.Site)) return ModelObject.ModelObjectEnum.LOCATION_BREAKDOWN_SITE;
            return ModelObject.ModelObjectEnum.UNKNOWN;
        }

        public static TeklaStructuresDatabaseTypeEnum Database(ModelObject o) => o switch
        {
            BentPlate _ => TeklaStructuresDatabaseTypeEnum.BENT_PLATE,
            Part _ => TeklaStructuresDatabaseTypeEnum.PART,
            Assembly _ => TeklaStructuresDatabaseTypeEnum.ASSEMBLY,
            Connection _ => TeklaStructuresDatabaseTypeEnum.CONNECTION,
            BaseComponent _ => TeklaStructuresDatabaseTypeEnum.COMPONENT,
            BoltGroup _ => TeklaStructuresDatabaseTypeEnum.BOLT,
            BaseWeld _ => TeklaStructuresDatabaseTypeEnum.WELD,
            Reinforcement _ => TeklaStructuresDatabaseTypeEnum.REBAR,
            _ => TeklaStructuresDatabaseTypeEnum.UNKNOWN
        };
    }

    /// <summary>Filters evaluated on the objects' own values, as the filter expressions ask for them.</summary>
    internal static class ObjectFilter
    {
        public static bool Matches(FilterExpression filter, ModelObject obj) => filter == null || filter.Matches((category, name) => Value(obj, category, name));

        private static object Value(ModelObject obj, string category, string name)
        {
            string c = (category ?? string.Empty).ToUpperInvariant(), n = (name ?? string.Empty).ToUpperInvariant();
            if (c == "OBJECT" && n == "TYPE") return ModelObjectKinds.Database(obj);
            if (c == "TEMPLATE") return ReportProperties.Read(obj, name);
            bool ofCategory = c switch
            {
                "PART" => obj is Part,
                "ASSEMBLY" => obj is Assembly || obj is Part,
                "COMPONENT" => obj is BaseComponent,
                "BOLT" => obj is BoltGroup,
                "WELD" => obj is BaseWeld,
                "REBAR" => obj is Reinforcement,
                _ => true
            };
            if (!ofCategory) return null;
            if (c == "ASSEMBLY" && obj is Part part) return part.GetAssembly() is Assembly a ? ReportProperties.Read(a, n == "POSITION" ? "ASSEMBLY_POS" : name) : null;
            return ReportProperties.Read(obj, n == "POSITION" ? (c == "ASSEMBLY" ? "ASSEMBLY_POS" : "PART_POS") : name);
        }

        /// <summary>
        /// A named selection filter: "standard" selects everything; any other is a file name.SObjGrp in the model's
        /// attributes folder or the project, firm or system folder, one "category name value" row a line (e.g.
        /// "PART PROFILE HEA300"); an object matches when every row's value equals its own. No file, no match.
        /// </summary>
        public static Func<ModelObject, bool> Named(string filterName)
        {
            if (string.Equals(filterName, "standard", StringComparison.OrdinalIgnoreCase)) return o => true;
            string file = string.IsNullOrEmpty(filterName) ? null : SettingFolders.Find(filterName + ".SObjGrp", "XS_PROJECT", "XS_FIRM", "XS_SYSTEM");
            if (file == null) return o => false;
            var rows = System.IO.File.ReadAllLines(file).Select(l => l.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries)).Where(r => r.Length == 3).ToList();
            return obj => rows.All(row => Value(obj, row[0], row[1]) is object v
                && string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), row[2].Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
