// Stand-in for the CAD host's Open API (catalogs), written from the callers in src, not the host's
// own code: the material, bolt, user property, component and shape catalogs, and the handler that
// lists and imports them. Materials export and import as the host's TS_materials.lis text; bolt
// standards as the JSON bolt standard file (.bass) with its BoltAssemblies and Bolts lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Tekla.Structures.Catalogs
{
    public enum CatalogObjectTypeEnum { PART, ASSEMBLY, BOLT, WELD, REBAR, DRAWING, PROJECT, UNKNOWN }
    public enum UserPropertyFieldTypeEnum { FIELDTYPE_NUMBER, FIELDTYPE_TEXT, FIELDTYPE_OPTION, FIELDTYPE_DISTANCE }
    public enum UserPropertyLevelEnum { LEVEL_MODEL, LEVEL_PROJECT, LEVEL_FIRM, LEVEL_SYSTEM }
    public enum UserPropertyVisibilityEnum { NORMAL, READONLY, HIDDEN }
    public enum ShapeUpAxis { PositiveX, PositiveY, PositiveZ }

    /// <summary>A list of catalog items walked one by one.</summary>
    public class CatalogEnumerator<T> : IEnumerator where T : class
    {
        private readonly List<T> items;
        private int index = -1;
        internal CatalogEnumerator(IEnumerable<T> items) { this.items = items.ToList(); }
        public T Current => index >= 0 && index < items.Count ? items[index] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() => index = -1;
        public int GetSize() => items.Count;
    }

    public class MaterialItemEnumerator : CatalogEnumerator<MaterialItem> { internal MaterialItemEnumerator(IEnumerable<MaterialItem> i) : base(i) { } }
    public class BoltItemEnumerator : CatalogEnumerator<BoltItem> { internal BoltItemEnumerator(IEnumerable<BoltItem> i) : base(i) { } }
    public class UserPropertyItemEnumerator : CatalogEnumerator<UserPropertyItem> { internal UserPropertyItemEnumerator(IEnumerable<UserPropertyItem> i) : base(i) { } }
    public class ComponentItemEnumerator : CatalogEnumerator<ComponentItem> { internal ComponentItemEnumerator(IEnumerable<ComponentItem> i) : base(i) { } }

    public class MaterialItem
    {
        public enum MaterialItemTypeEnum { MATERIAL_STEEL = 1, MATERIAL_CONCRETE = 2, MATERIAL_TIMBER = 3, MATERIAL_MISC = 4, MATERIAL_REBAR = 5, MATERIAL_MESH = 6 }

        public string MaterialName { get; set; } = string.Empty;
        public MaterialItemTypeEnum Type { get; set; } = MaterialItemTypeEnum.MATERIAL_STEEL;
        public double ProfileDensity { get; set; }
        public double PlateDensity { get; set; }
        public double ModulusOfElasticity { get; set; }
        public double PoissonsRatio { get; set; }
        public double ThermalDilatation { get; set; }
        public int DesignCode { get; set; }
        public string AliasName1 { get; set; } = string.Empty;
        public string AliasName2 { get; set; } = string.Empty;
        public string AliasName3 { get; set; } = string.Empty;

        internal MaterialItem Copy() => (MaterialItem)MemberwiseClone();

        public bool Select(string name)
        {
            var found = MaterialCatalog.Find(name);
            if (found == null) return false;
            CopyFrom(found);
            return true;
        }

        private void CopyFrom(MaterialItem other)
        {
            MaterialName = other.MaterialName; Type = other.Type; ProfileDensity = other.ProfileDensity; PlateDensity = other.PlateDensity;
            ModulusOfElasticity = other.ModulusOfElasticity; PoissonsRatio = other.PoissonsRatio; ThermalDilatation = other.ThermalDilatation;
            DesignCode = other.DesignCode; AliasName1 = other.AliasName1; AliasName2 = other.AliasName2; AliasName3 = other.AliasName3;
        }

        /// <summary>Adds the material to the catalog of this session; a name already there is refused.</summary>
        public bool Insert()
        {
            if (string.IsNullOrWhiteSpace(MaterialName) || MaterialCatalog.Find(MaterialName) != null) return false;
            MaterialCatalog.Add(Copy());
            return true;
        }

        /// <summary>Writes the material as a TS_materials.lis file at the path (a folder gets name.lis in it).</summary>
        public bool Export(ref string path)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(MaterialName)) return false;
            if (Directory.Exists(path)) path = Path.Combine(path, MaterialName + ".lis");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, MaterialCatalog.Lis(this), new UTF8Encoding(false));
            return true;
        }
    }

    internal static class MaterialCatalog
    {
        private static readonly object Sync = new object();
        private static List<MaterialItem> items;

        // The .lis type numbers, in the host's file numbering.
        private static readonly (MaterialItem.MaterialItemTypeEnum Type, int Number)[] LisTypes =
        {
            (MaterialItem.MaterialItemTypeEnum.MATERIAL_STEEL, 1), (MaterialItem.MaterialItemTypeEnum.MATERIAL_CONCRETE, 2),
            (MaterialItem.MaterialItemTypeEnum.MATERIAL_REBAR, 3), (MaterialItem.MaterialItemTypeEnum.MATERIAL_MESH, 4),
            (MaterialItem.MaterialItemTypeEnum.MATERIAL_TIMBER, 5), (MaterialItem.MaterialItemTypeEnum.MATERIAL_MISC, 6),
        };

        private static string loadedFrom;

        /// <summary>The open model's material database: the environment's layout (see ServeEnvironment), then its materials as .lis text.</summary>
        private static string Database => Tekla.Structures.Model.ModelStore.Folder is string model ? Path.Combine(model, "matdb.bin") : null;

        // the open model's materials: its database when it has one, else the environment's
        private static List<MaterialItem> All()
        {
            lock (Sync)
            {
                if (items != null && loadedFrom == Database) return items;
                loadedFrom = Database;
                byte[] data = loadedFrom != null && File.Exists(loadedFrom) ? File.ReadAllBytes(loadedFrom) : null;
                int text = data == null ? 0 : 12 + 181 * BitConverter.ToInt32(data, 4);
                return items = data == null ? Stock() : FromLis(Encoding.UTF8.GetString(data, text, data.Length - text));
            }
        }

        /// <summary>The materials the host comes with (its environment), before any is added in a model.</summary>
        private static List<MaterialItem> Stock()
        {
            var items = new List<MaterialItem>();
            foreach (var row in CatalogRows.Of(CatalogData.Materials))
            {
                var aliases = row.Skip(7).Concat(new[] { string.Empty, string.Empty, string.Empty }).ToList();
                items.Add(new MaterialItem
                {
                    MaterialName = row[0],
                    Type = (MaterialItem.MaterialItemTypeEnum)Enum.Parse(typeof(MaterialItem.MaterialItemTypeEnum), "MATERIAL_" + row[1]),
                    ProfileDensity = CatalogRows.Number(row[2]), PlateDensity = CatalogRows.Number(row[3]),
                    ModulusOfElasticity = CatalogRows.Number(row[4]), PoissonsRatio = CatalogRows.Number(row[5]),
                    ThermalDilatation = CatalogRows.Number(row[6]),
                    AliasName1 = aliases[0], AliasName2 = aliases[1], AliasName3 = aliases[2],
                });
            }
            return items;
        }

        private static bool served;

        /// <summary>
        /// Writes the environment's material database once a process, at Environments/default/matdb.bin beside the
        /// host's bin folder (the folder of this assembly): a 12-byte header with the record count at offset 4, then
        /// one 181-byte record a stock material: 4, its type number, three zero bytes, its name ending in a nul.
        /// </summary>
        internal static void ServeEnvironment()
        {
            lock (Sync)
            {
                if (served) return;
                served = true;
                var data = Records(Stock());
                string bin = Path.GetDirectoryName(typeof(MaterialCatalog).Assembly.Location);
                string file = Path.Combine(Path.GetDirectoryName(bin), "Environments", "default", "matdb.bin");
                try
                {
                    if (File.Exists(file) && File.ReadAllBytes(file).SequenceEqual(data)) return;
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, data);
                }
                catch (IOException) { } // another process of this host writes it at the same moment
            }
        }

        private static byte[] Records(List<MaterialItem> materials)
        {
            var data = new byte[12 + 181 * materials.Count];
            BitConverter.GetBytes(materials.Count).CopyTo(data, 4);
            for (int i = 0; i < materials.Count; i++)
            {
                data[12 + 181 * i] = 4;
                data[13 + 181 * i] = (byte)LisTypes.First(t => t.Type == materials[i].Type).Number;
                Encoding.GetEncoding(1252).GetBytes(materials[i].MaterialName).CopyTo(data, 17 + 181 * i);
            }
            return data;
        }

        internal static List<MaterialItem> List() { lock (Sync) return All().Select(m => m.Copy()).ToList(); }
        internal static MaterialItem Find(string name) { lock (Sync) return All().FirstOrDefault(m => string.Equals(m.MaterialName, name, StringComparison.Ordinal)); }

        internal static void Add(MaterialItem item)
        {
            lock (Sync)
            {
                All().RemoveAll(m => m.MaterialName == item.MaterialName);
                All().Add(item);
            }
        }

        private static string N(double v) => v.ToString("0.000000E+00", CultureInfo.InvariantCulture);

        internal static string Lis(MaterialItem m)
        {
            var text = new StringBuilder("MATERIAL DATABASE EXPORT VERSION = 1\r\n\r\n");
            int type = LisTypes.First(t => t.Type == m.Type).Number;
            text.Append("MATERIAL_NAME = \"").Append(m.MaterialName).Append("\"; MATERIAL_TYPE = ").Append(type).Append(";\r\n{\r\n");
            void Line(string key, string value) => text.Append("    ").Append(key.PadRight(31)).Append(value).Append("\r\n");
            Line("ALIAS_NAME1", "\"" + m.AliasName1 + "\"");
            Line("ALIAS_NAME2", "\"" + m.AliasName2 + "\"");
            Line("ALIAS_NAME3", "\"" + m.AliasName3 + "\"");
            Line("PROFILE_DENSITY", N(m.ProfileDensity));
            Line("PLATE_DENSITY", N(m.PlateDensity));
            Line("MODULUS_OF_ELASTICITY", N(m.ModulusOfElasticity));
            Line("POISSONS_RATIO", N(m.PoissonsRatio));
            Line("THERMAL_DILATATION", N(m.ThermalDilatation));
            Line("ACTIVE_DESIGN_CODE", m.DesignCode.ToString(CultureInfo.InvariantCulture));
            text.Append("};\r\n\r\n");
            return text.ToString();
        }

        private static readonly Regex Header = new Regex("^\\s*MATERIAL_NAME\\s*=\\s*\"(?<name>[^\"]*)\"\\s*;\\s*MATERIAL_TYPE\\s*=\\s*(?<type>[0-9]+)\\s*;");
        private static readonly Regex KeyLine = new Regex("^\\s*(?<key>[A-Z0-9_]+)\\s+(?<value>\"[^\"]*\"|\\S+)\\s*$");

        /// <summary>
        /// Imports the materials of every .lis file of a folder into the open model, which keeps them in its database
        /// (matdb.bin in the model folder).
        /// </summary>
        internal static bool Import(string folder)
        {
            if (!Directory.Exists(folder)) return false;
            var imported = Directory.GetFiles(folder, "*.lis").SelectMany(f => FromLis(File.ReadAllText(f))).ToList();
            lock (Sync)
            {
                foreach (var m in imported) Add(m);
                if (imported.Count > 0 && Database is string file)
                    File.WriteAllBytes(file, Records(All()).Concat(Encoding.UTF8.GetBytes(string.Concat(All().Select(Lis)))).ToArray());
            }
            return imported.Count > 0;
        }

        /// <summary>The materials of a .lis text; a block not closed by "};" is skipped.</summary>
        private static List<MaterialItem> FromLis(string text)
        {
            var found = new List<MaterialItem>();
            MaterialItem current = null;
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.TrimEnd();
                var header = Header.Match(line);
                if (header.Success)
                {
                    int number = int.Parse(header.Groups["type"].Value, CultureInfo.InvariantCulture);
                    var type = LisTypes.Where(t => t.Number == number).Select(t => (MaterialItem.MaterialItemTypeEnum?)t.Type).FirstOrDefault();
                    current = new MaterialItem { MaterialName = header.Groups["name"].Value, Type = type ?? MaterialItem.MaterialItemTypeEnum.MATERIAL_MISC };
                    continue;
                }
                if (current == null) continue;
                if (line.Trim() == "};") { found.Add(current); current = null; continue; }
                var kv = KeyLine.Match(line);
                if (!kv.Success) continue;
                string value = kv.Groups["value"].Value.Trim('"');
                switch (kv.Groups["key"].Value)
                {
                    case "ALIAS_NAME1": current.AliasName1 = value; break;
                    case "ALIAS_NAME2": current.AliasName2 = value; break;
                    case "ALIAS_NAME3": current.AliasName3 = value; break;
                    case "PROFILE_DENSITY": current.ProfileDensity = CatalogRows.Number(value); break;
                    case "PLATE_DENSITY": current.PlateDensity = CatalogRows.Number(value); break;
                    case "MODULUS_OF_ELASTICITY": current.ModulusOfElasticity = CatalogRows.Number(value); break;
                    case "POISSONS_RATIO": current.PoissonsRatio = CatalogRows.Number(value); break;
                    case "THERMAL_DILATATION": current.ThermalDilatation = CatalogRows.Number(value); break;
                    case "ACTIVE_DESIGN_CODE": current.DesignCode = (int)CatalogRows.Number(value); break;
                }
            }
            return found;
        }
    }

    /// <summary>One size of a bolt standard (or stud), with the lengths it comes in.</summary>
    public class BoltItem
    {
        /// <summary>A size of a bolt standard is one row, read as BOLT by the catalog listing and as BOLT_STANDARD by the standard check.</summary>
        public enum BoltItemTypeEnum { BOLT, BOLT_STANDARD = BOLT, STUD }

        public string Standard { get; set; } = string.Empty;
        public double Size { get; set; }
        public BoltItemTypeEnum Type { get; set; } = BoltItemTypeEnum.BOLT_STANDARD;
        public ArrayList Lengths { get; set; } = new ArrayList();

        /// <summary>Writes the whole standard as a bolt standard file (.bass) at the path (a folder gets standard.bass in it).</summary>
        public bool ExportBoltStandard(ref string path)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(Standard)) return false;
            var rows = BoltCatalog.List().Where(b => b.Standard == Standard).ToList();
            if (rows.Count == 0) return false;
            if (Directory.Exists(path)) path = Path.Combine(path, Standard + ".bass");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, BoltCatalog.Bass(Standard, rows), new UTF8Encoding(false));
            return true;
        }
    }

    internal static class BoltCatalog
    {
        private static readonly object Sync = new object();
        private static List<BoltItem> items;

        private static List<BoltItem> All()
        {
            lock (Sync)
            {
                if (items != null) return items;
                items = new List<BoltItem>();
                foreach (var row in CatalogRows.Of(CatalogData.Bolts))
                {
                    var lengths = row[3].Split(',').Select(CatalogRows.Number).Cast<object>().ToList();
                    foreach (var size in row[2].Split(',').Select(CatalogRows.Number))
                        AddSize(row[0], row[1] == "STUD", size, lengths.Cast<double>());
                }
                return items;
            }
        }

        /// <summary>A size of a standard: one bolt (or stud) row.</summary>
        private static void AddSize(string standard, bool stud, double size, IEnumerable<double> lengths)
        {
            items.RemoveAll(b => b.Standard == standard && Math.Abs(b.Size - size) < 0.01);
            var list = lengths.Distinct().OrderBy(l => l).Cast<object>().ToList();
            items.Add(new BoltItem { Standard = standard, Size = size, Type = stud ? BoltItem.BoltItemTypeEnum.STUD : BoltItem.BoltItemTypeEnum.BOLT, Lengths = new ArrayList(list) });
        }

        internal static List<BoltItem> List() { lock (Sync) return All().ToList(); }

        private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        internal static string Bass(string standard, List<BoltItem> rows)
        {
            string type = rows.Any(r => r.Type == BoltItem.BoltItemTypeEnum.STUD) ? "2" : "1";
            var text = new StringBuilder("{\"BoltAssemblies\":[\n");
            text.Append("{\"ass_din\":\"").Append(standard).Append("\",\"screw_din\":\"").Append(standard).Append("\"}\n]\n,\"Bolts\":[\n");
            var lines = rows.SelectMany(r => r.Lengths.Cast<object>().Select(l => Convert.ToDouble(l, CultureInfo.InvariantCulture)).Select(l =>
                "{\"diameter\":" + N(r.Size) + ",\"din\":\"" + standard + "\",\"length\":" + N(l) + ",\"name\":\"M" + N(r.Size) + "x" + N(l)
                + "\",\"p1\":0,\"p2\":0,\"p3\":0,\"p4\":0,\"p5\":0,\"p6\":0,\"type\":" + type + ",\"weight\":0}"));
            text.Append(string.Join(",\n", lines)).Append("\n]}\n");
            return text.ToString();
        }

        private static readonly Regex Item = new Regex("\\{[^{}]*\\}");
        private static readonly Regex Field = new Regex("\"(?<key>[A-Za-z0-9_]+)\"\\s*:\\s*(?:\"(?<text>[^\"]*)\"|(?<number>-?[0-9.eE+-]+))");

        /// <summary>Imports the bolt rows (types 1, 2 and 3 with a length) of every .bass file of a folder.</summary>
        internal static bool Import(string folder)
        {
            if (!Directory.Exists(folder)) return false;
            bool any = false;
            foreach (var file in Directory.GetFiles(folder, "*.bass"))
            {
                string text = File.ReadAllText(file);
                int bolts = text.IndexOf("\"Bolts\"", StringComparison.Ordinal);
                if (bolts < 0) continue;
                var rows = Item.Matches(text.Substring(bolts)).Cast<Match>()
                    .Select(m => Field.Matches(m.Value).Cast<Match>().ToDictionary(f => f.Groups["key"].Value, f => f.Groups["text"].Success ? f.Groups["text"].Value : f.Groups["number"].Value))
                    .Where(f => f.ContainsKey("din") && f.ContainsKey("diameter") && f.ContainsKey("length"))
                    .Select(f => (Din: f["din"], Type: f.TryGetValue("type", out var t) ? (int)CatalogRows.Number(t) : 1, Size: CatalogRows.Number(f["diameter"]), Length: CatalogRows.Number(f["length"])))
                    .Where(r => r.Type < 100 && r.Length > 0 && r.Din.Length > 0).ToList();
                lock (Sync)
                {
                    All();
                    foreach (var group in rows.GroupBy(r => (r.Din, r.Size)))
                        AddSize(group.Key.Din, group.First().Type == 2, group.Key.Size, group.Select(r => r.Length));
                }
                any |= rows.Count > 0;
            }
            return any;
        }
    }

    /// <summary>The definition of a user property (UDA).</summary>
    public class UserPropertyItem
    {
        internal string[] Row;
        internal UserPropertyItem(string[] row) { Row = row; }

        public string Name => Row[0];
        public PropertyTypeEnum Type => Row[1] == "INT" ? PropertyTypeEnum.PROPERTY_INTEGER : Row[1] == "DOUBLE" ? PropertyTypeEnum.PROPERTY_DOUBLE : PropertyTypeEnum.PROPERTY_STRING;
        public UserPropertyFieldTypeEnum FieldType =>
            Row[5].Length > 0 ? UserPropertyFieldTypeEnum.FIELDTYPE_OPTION : Type == PropertyTypeEnum.PROPERTY_STRING ? UserPropertyFieldTypeEnum.FIELDTYPE_TEXT : UserPropertyFieldTypeEnum.FIELDTYPE_NUMBER;
        /// <summary>
        /// In this stub, level, visibility, numbering and uniqueness are the same fixed values for
        /// every property. In Tekla Structures each is read from that property's own definition.
        /// </summary>
        public UserPropertyLevelEnum Level => UserPropertyLevelEnum.LEVEL_SYSTEM;
        public UserPropertyVisibilityEnum Visibility => UserPropertyVisibilityEnum.NORMAL;
        public bool AffectsNumbering => false;
        public bool Unique => false;

        /// <summary>The label shown in dialogs; the stand-in has one language, so both forms are the same.</summary>
        public string GetLabel(bool translated) => Row[3];

        public bool GetObjectTypes(ref List<CatalogObjectTypeEnum> types)
        {
            types = Row[2].Split(',').Select(t => Enum.TryParse(t, out CatalogObjectTypeEnum e) ? e : CatalogObjectTypeEnum.UNKNOWN).ToList();
            return true;
        }

        public bool GetDefaultValue(ref int value) { if (Type != PropertyTypeEnum.PROPERTY_INTEGER || Row[4].Length == 0) return false; value = (int)CatalogRows.Number(Row[4]); return true; }
        public bool GetDefaultValue(ref double value) { if (Type != PropertyTypeEnum.PROPERTY_DOUBLE || Row[4].Length == 0) return false; value = CatalogRows.Number(Row[4]); return true; }
        public bool GetDefaultValue(ref string value) { if (Type != PropertyTypeEnum.PROPERTY_STRING || Row[4].Length == 0) return false; value = Row[4]; return true; }

        private IEnumerable<(string Key, string Label)> Options() =>
            Row[5].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(o => o.Split('=')).Select(p => (p[0], p.Length > 1 ? p[1] : p[0]));

        public bool GetOptions(ref List<KeyValuePair<int, string>> options)
        {
            if (Type != PropertyTypeEnum.PROPERTY_INTEGER) return false;
            options = Options().Select(o => new KeyValuePair<int, string>((int)CatalogRows.Number(o.Key), o.Label)).ToList();
            return true;
        }

        public bool GetOptions(ref List<KeyValuePair<double, string>> options)
        {
            if (Type != PropertyTypeEnum.PROPERTY_DOUBLE) return false;
            options = Options().Select(o => new KeyValuePair<double, string>(CatalogRows.Number(o.Key), o.Label)).ToList();
            return true;
        }

        public bool GetOptions(ref List<KeyValuePair<string, string>> options)
        {
            if (Type != PropertyTypeEnum.PROPERTY_STRING) return false;
            options = Options().Select(o => new KeyValuePair<string, string>(o.Key, o.Label)).ToList();
            return true;
        }
    }

    /// <summary>A component of the component catalog.</summary>
    public class ComponentItem
    {
        public enum ComponentTypeEnum { CONNECTION, DETAIL, SEAM, COMPONENT, CUSTOM_PART }

        public string Name { get; set; } = string.Empty;
        public string UIName { get; set; } = string.Empty;
        public int Number { get; set; }
        public ComponentTypeEnum Type { get; set; }
        /// <summary>The extension of the component's settings files: j and its number, or a custom component's own name.</summary>
        public string AttributeFileExtension => Number == -1 ? Name : "j" + Number.ToString(CultureInfo.InvariantCulture);

        /// <summary>The open model's custom components: each one's definition as imported, {name}.uel_temp in its CustomComponents folder.</summary>
        private static string Definitions => Tekla.Structures.Model.ModelStore.Folder is string model ? Path.Combine(model, "CustomComponents") : null;

        private static readonly Regex Frame = new Regex("\\G<FileInfo><Name>([^<]*)</Name><Size>([0-9]+)</Size><Compressed>[0-9]+</Compressed></FileInfo>\n");

        /// <summary>
        /// Imports the custom components of an export package (.uel: gzip over frames of
        /// "&lt;FileInfo&gt;&lt;Name&gt;file&lt;/Name&gt;&lt;Size&gt;bytes..." each followed by the file): each {name}.uel_temp it
        /// carries becomes a catalog entry (number -1) kept with the model, and its dialog {name}.inp goes to the model's CustomComponentDialogFiles.
        /// </summary>
        internal static bool Import(string file)
        {
            if (!File.Exists(file) || !(Definitions is string kept)) return false;
            byte[] bytes = File.ReadAllBytes(file);
            if (bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
            {
                try
                {
                    using (var gzip = new System.IO.Compression.GZipStream(new MemoryStream(bytes), System.IO.Compression.CompressionMode.Decompress))
                    using (var plain = new MemoryStream()) { gzip.CopyTo(plain); bytes = plain.ToArray(); }
                }
                catch (InvalidDataException) { return false; }
            }
            var latin1 = Encoding.GetEncoding(28591);
            string text = latin1.GetString(bytes);
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int at = 0;
            for (Match m = Frame.Match(text, at); m.Success; m = Frame.Match(text, at))
            {
                at = m.Index + m.Length + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (at > text.Length) break;
                files[m.Groups[1].Value] = text.Substring(m.Index + m.Length, at - m.Index - m.Length);
            }
            var names = files.Keys.Where(f => f.EndsWith(".uel_temp", StringComparison.Ordinal)).Select(f => f.Substring(0, f.Length - ".uel_temp".Length)).ToList();
            foreach (var name in names)
            {
                foreach (string old in Directory.Exists(kept) ? Directory.GetFiles(kept, "*.uel_temp") : new string[0])
                    if (string.Equals(Path.GetFileNameWithoutExtension(old), name, StringComparison.OrdinalIgnoreCase)) File.Delete(old);
                Directory.CreateDirectory(kept);
                File.WriteAllBytes(Path.Combine(kept, name + ".uel_temp"), latin1.GetBytes(files[name + ".uel_temp"]));
                if (files.TryGetValue(name + ".inp", out string dialog))
                {
                    Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(kept), "CustomComponentDialogFiles"));
                    File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(kept), "CustomComponentDialogFiles", name + ".inp"), latin1.GetBytes(dialog));
                }
            }
            return names.Count > 0;
        }

        internal static List<ComponentItem> All() => Listed().Concat(Definitions is string kept && Directory.Exists(kept)
            ? Directory.GetFiles(kept, "*.uel_temp").Select(f => Path.GetFileNameWithoutExtension(f))
                .Select(name => new ComponentItem { Name = name, UIName = name, Number = -1, Type = ComponentTypeEnum.COMPONENT })
            : Enumerable.Empty<ComponentItem>()).ToList();

        private static List<ComponentItem> Listed() => CatalogData.Components.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l =>
        {
            var parts = l.Split('|');
            int space = parts[0].IndexOf(' ');
            string name = parts[0].Substring(space + 1);
            return new ComponentItem
            {
                Number = int.Parse(parts[0].Substring(0, space), CultureInfo.InvariantCulture),
                Name = name, UIName = name,
                Type = (ComponentTypeEnum)Enum.Parse(typeof(ComponentTypeEnum), parts[1]),
            };
        }).ToList();

        public bool Select(string name, int number)
        {
            var found = All().FirstOrDefault(c => c.Number == number && string.Equals(c.Name, name, StringComparison.Ordinal));
            if (found == null) return false;
            Name = found.Name; UIName = found.UIName; Number = found.Number; Type = found.Type;
            return true;
        }

        /// <summary>Writes a custom component as an export package (a folder gets name.uel in it): the one frame of its definition.</summary>
        public bool Export(ref string path)
        {
            string definition = Definitions == null || string.IsNullOrEmpty(Name) ? null : Path.Combine(Definitions, Name + ".uel_temp");
            if (string.IsNullOrEmpty(path) || Number != -1 || !File.Exists(definition)) return false;
            if (Directory.Exists(path)) path = Path.Combine(path, Name + ".uel");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            byte[] body = File.ReadAllBytes(definition);
            byte[] frame = Encoding.GetEncoding(28591).GetBytes("<FileInfo><Name>" + Name + ".uel_temp</Name><Size>" + body.Length.ToString(CultureInfo.InvariantCulture)
                + "</Size><Compressed>0</Compressed></FileInfo>\n");
            File.WriteAllBytes(path, frame.Concat(body).ToArray());
            return true;
        }
    }

    /// <summary>A shape of the shape catalog: a named solid of faces.</summary>
    public class ShapeItem
    {
        private static readonly List<ShapeItem> Shapes = new List<ShapeItem>();

        public string Name { get; set; } = string.Empty;
        public Tekla.Structures.Model.FacetedBrep ShapeFacetedBrep { get; set; }
        public ShapeUpAxis UpAxis { get; set; } = ShapeUpAxis.PositiveZ;

        public bool Select()
        {
            lock (Shapes)
            {
                var found = Shapes.FirstOrDefault(s => string.Equals(s.Name, Name, StringComparison.Ordinal));
                if (found == null) return false;
                ShapeFacetedBrep = found.ShapeFacetedBrep; UpAxis = found.UpAxis;
                return true;
            }
        }

        public bool Insert()
        {
            lock (Shapes)
            {
                if (string.IsNullOrWhiteSpace(Name) || ShapeFacetedBrep == null || Shapes.Any(s => s.Name == Name)) return false;
                Shapes.Add(new ShapeItem { Name = Name, ShapeFacetedBrep = ShapeFacetedBrep, UpAxis = UpAxis });
                return true;
            }
        }

        /// <summary>Adds a shape named by each file of a folder; the stand-in cannot read the host's shape files, so their geometry stays unread.</summary>
        internal static bool Import(string folder, string pattern)
        {
            if (!Directory.Exists(folder)) return false;
            bool any = false;
            lock (Shapes)
                foreach (var name in Directory.GetFiles(folder, pattern).Select(Path.GetFileNameWithoutExtension))
                    if (!Shapes.Any(s => s.Name == name)) { Shapes.Add(new ShapeItem { Name = name }); any = true; }
            return any;
        }
    }

    public class CatalogHandler
    {
        /// <summary>
        /// This always returns true in this stub, where there is no host to reach. In Tekla
        /// Structures it returns false when no running instance can be connected to.
        /// </summary>
        public bool GetConnectionStatus() => true;

        public ProfileItemEnumerator GetLibraryProfileItems() => new ProfileItemEnumerator(ProfileCatalog.AllLibrary());
        public ProfileItemEnumerator GetParametricProfileItems() => new ProfileItemEnumerator(ProfileCatalog.AllPrefixes());
        public MaterialItemEnumerator GetMaterialItems() => new MaterialItemEnumerator(MaterialCatalog.List());
        public BoltItemEnumerator GetBoltItems() => new BoltItemEnumerator(BoltCatalog.List());
        public UserPropertyItemEnumerator GetUserPropertyItems() =>
            new UserPropertyItemEnumerator(CatalogData.UserProperties.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => new UserPropertyItem(l.Split('|'))));
        public ComponentItemEnumerator GetComponentItems() => new ComponentItemEnumerator(ComponentItem.All());

        public bool ImportLibraryProfileItems(string folder) => ProfileCatalog.Import(folder);
        public bool ImportMaterialItems(string folder) => MaterialCatalog.Import(folder);
        public bool ImportBoltItems(string folder) => BoltCatalog.Import(folder);
        public bool ImportCustomComponentItems(string file) => ComponentItem.Import(file);
        public bool ImportShapeItems(string folder) => ShapeItem.Import(folder, "*.tsc");
        public bool ImportShapeItemsFromGeometryFiles(string folder) => ShapeItem.Import(folder, "*.*");

        /// <summary>Writes the library profiles to the open model's profile database (profdb.bin), which the model reads them from.</summary>
        public bool SaveProfileDatabase() => ProfileCatalog.Save();
    }

    internal static class CatalogRows
    {
        internal static IEnumerable<string[]> Of(string text) =>
            text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

        internal static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
