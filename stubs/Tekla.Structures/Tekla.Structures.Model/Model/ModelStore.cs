// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. The in-memory model: every object inserted, kept in global coordinates, read from and
// written back to a plain text file in the model folder that OBDEDOR_STANDIN_MODEL names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    /// <summary>Marks a non-public field that is kept with the object in the store and the model file.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    internal sealed class StoredAttribute : Attribute { }

    /// <summary>Marks a public member that is not kept (a computed value).</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    internal sealed class NotStoredAttribute : Attribute { }

    /// <summary>The objects of the one model this process serves.</summary>
    internal static class ModelStore
    {
        /// <summary>The setting that names the model folder on this machine.</summary>
        public const string FolderVariable = "OBDEDOR_STANDIN_MODEL";
        public const string FileName = "model.txt";

        internal static readonly object Sync = new object();
        private static readonly SortedDictionary<int, List<string>> records = new SortedDictionary<int, List<string>>();
        private static readonly Dictionary<int, Type> types = new Dictionary<int, Type>();
        private static readonly List<Phase> phases = new List<Phase>();
        private static ProjectInfo project = new ProjectInfo();

        internal static List<Phase> Phases { get { lock (Sync) { EnsureLoaded(); return phases; } } }

        internal static ProjectInfo Project
        {
            get { lock (Sync) { EnsureLoaded(); return project; } }
            set { lock (Sync) project = value; }
        }
        private static List<int> selection = new List<int>();
        private static DateTime selectionRead;

        /// <summary>
        /// The objects selected in the model views: kept in the model folder's selection.txt (one id a line), so
        /// that what one process selects is the selection the others read, as in one host session.
        /// </summary>
        internal static List<Identifier> Selection
        {
            get
            {
                lock (Sync)
                {
                    string file = Folder == null ? null : Path.Combine(Folder, "selection.txt");
                    if (file != null && File.Exists(file) && File.GetLastWriteTimeUtc(file) != selectionRead)
                    {
                        selection = File.ReadAllLines(file).Where(l => int.TryParse(l, out _)).Select(l => int.Parse(l, CultureInfo.InvariantCulture)).ToList();
                        selectionRead = File.GetLastWriteTimeUtc(file);
                    }
                    EnsureLoaded();
                    return selection.Where(id => records.ContainsKey(id)).Select(id => new Identifier(id) { GUID = GuidOf(id) }).ToList();
                }
            }
        }

        internal static void Select(IEnumerable<int> ids)
        {
            lock (Sync)
            {
                selection = ids.Distinct().ToList();
                if (Folder == null) return;
                Directory.CreateDirectory(Folder);
                string file = Path.Combine(Folder, "selection.txt");
                File.WriteAllLines(file, selection.Select(id => id.ToString(CultureInfo.InvariantCulture)));
                selectionRead = File.GetLastWriteTimeUtc(file);
            }
        }
        private static TransformationPlane plane = new TransformationPlane();
        private static DateTime planeRead;

        /// <summary>
        /// The work plane of the session: kept in the model folder's workplane.txt (origin, x axis, y axis), so
        /// that a plane one process sets is the plane the others work in, as in one host session.
        /// </summary>
        internal static TransformationPlane CurrentPlane
        {
            get
            {
                string file = Folder == null ? null : Path.Combine(Folder, "workplane.txt");
                if (file == null || !File.Exists(file)) return plane;
                DateTime stamp = File.GetLastWriteTimeUtc(file);
                if (stamp != planeRead)
                {
                    double[] n = File.ReadAllText(file).Split(new[] { ' ', ',', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    if (n.Length == 9) plane = new TransformationPlane(new Point(n[0], n[1], n[2]), new Vector(n[3], n[4], n[5]), new Vector(n[6], n[7], n[8]));
                    planeRead = stamp;
                }
                return plane;
            }
            set
            {
                plane = value;
                if (Folder == null) return;
                Directory.CreateDirectory(Folder);
                CoordinateSystem cs = value.System;
                string file = Path.Combine(Folder, "workplane.txt");
                File.WriteAllText(file, string.Join(" ", new[] { cs.Origin.X, cs.Origin.Y, cs.Origin.Z, cs.AxisX.X, cs.AxisX.Y, cs.AxisX.Z, cs.AxisY.X, cs.AxisY.Y, cs.AxisY.Z }
                    .Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
                planeRead = File.GetLastWriteTimeUtc(file);
            }
        }
        private static readonly List<ChangeData> pending = new List<ChangeData>();
        private static int nextId = 1;

        /// <summary>Goes up with every change of the stored objects.</summary>
        internal static int Version;
        private static bool loaded;
        private static string loadedFolder;

        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(FolderVariable);
                return string.IsNullOrWhiteSpace(folder) ? null : folder;
            }
        }

        public static string FilePath => Folder == null ? null : Path.Combine(Folder, FileName);

        private static DateTime fileStamp;

        /// <summary>Set when the project data or the phases change, until the next commit.</summary>
        internal static bool Dirty;

        /// <summary>
        /// Reads the model file on first use, and again when another process has committed to it since and this one
        /// has nothing uncommitted: all processes then work on one model, as with one host.
        /// </summary>
        private static void EnsureLoaded()
        {
            string file = FilePath;
            // Another folder is another model: what this process held of the last one is dropped.
            bool otherModel = loaded && Folder != loadedFolder;
            if (loaded && !otherModel && (file == null || pending.Count > 0 || Dirty || !File.Exists(file) || File.GetLastWriteTimeUtc(file) == fileStamp)) return;
            if (loaded)
            {
                records.Clear();
                types.Clear();
                phases.Clear();
                Version++;
            }
            if (otherModel)
            {
                pending.Clear();
                Dirty = false;
                project = new ProjectInfo();
                nextId = 1;
                selection = new List<int>();
            }
            loaded = true;
            loadedFolder = Folder;
            if (Folder != null) Directory.CreateDirectory(Folder);
            if (file != null && File.Exists(file))
            {
                fileStamp = File.GetLastWriteTimeUtc(file);
                Load(File.ReadAllLines(file));
            }
            if (phases.Count == 0) phases.Add(new Phase(1, "Phase 1", "", 0) { IsCurrentPhase = 1 });
        }

        // ---- objects ----

        public static int Insert(ModelObject obj)
        {
            lock (Sync)
            {
                EnsureLoaded();
                int id = nextId++;
                obj.Identifier = new Identifier(id) { GUID = obj.Identifier?.GUID is Guid g && g != Guid.Empty && Find(g) == 0 ? g : Guid.NewGuid() };
                Put(obj);
                pending.Add(new ChangeData { Object = obj, Type = ChangeData.ChangeTypeEnum.OBJECT_INSERT });
                return id;
            }
        }

        /// <summary>Replaces the stored state of an object that is in the model.</summary>
        public static bool Modify(ModelObject obj)
        {
            lock (Sync)
            {
                EnsureLoaded();
                int id = Resolve(obj.Identifier);
                if (id == 0) return false;
                obj.Identifier = new Identifier(id) { GUID = GuidOf(id) };
                Put(obj);
                pending.Add(new ChangeData { Object = obj, Type = ChangeData.ChangeTypeEnum.OBJECT_MODIFY });
                return true;
            }
        }

        public static bool Delete(Identifier identifier)
        {
            lock (Sync)
            {
                EnsureLoaded();
                int id = Resolve(identifier);
                if (id == 0) return false;
                pending.Add(new ChangeData { Object = Get(id, 0), Type = ChangeData.ChangeTypeEnum.OBJECT_DELETE });
                records.Remove(id);
                types.Remove(id);
                Version++;
                // what hangs on the object goes with it: cuts, fittings, bolts, welds, its own assembly
                foreach (int other in records.Keys.ToList())
                    if (records.ContainsKey(other) && OwnerIds(other).Contains(id)) Delete(new Identifier(other));
                return true;
            }
        }

        /// <summary>Fills the object with the stored state of the object its identifier names.</summary>
        public static bool Select(ModelObject obj)
        {
            lock (Sync)
            {
                EnsureLoaded();
                int id = Resolve(obj.Identifier);
                if (id == 0 || !obj.GetType().IsAssignableFrom(types[id])) return false;
                Read(records[id], obj, 0);
                obj.ToLocal();
                return true;
            }
        }

        /// <summary>A fresh object of the stored kind, in the current work plane; null when not in the model.</summary>
        public static ModelObject Get(Identifier identifier) => Get(Resolve(identifier), 0);

        internal static ModelObject Get(int id, int depth)
        {
            lock (Sync)
            {
                EnsureLoaded();
                if (id == 0 || !records.TryGetValue(id, out List<string> lines)) return null;
                var obj = (ModelObject)Activator.CreateInstance(types[id], true);
                if (depth > 2)
                {
                    obj.Identifier = new Identifier(id) { GUID = GuidOf(id) };
                    return obj;
                }
                Read(lines, obj, depth);
                obj.ToLocal();
                return obj;
            }
        }

        /// <summary>A copy of a stored object, not in the model, in the current work plane, its references to one object turned to another.</summary>
        internal static ModelObject CopyOf(int id, int from, int to)
        {
            lock (Sync)
            {
                EnsureLoaded();
                string was = "@=" + from.ToString(CultureInfo.InvariantCulture), now = "@=" + to.ToString(CultureInfo.InvariantCulture);
                var obj = (ModelObject)Activator.CreateInstance(types[id], true);
                Read(records[id].Where(l => !l.StartsWith("Identifier.", StringComparison.Ordinal))
                    .Select(l => l.EndsWith(was, StringComparison.Ordinal) ? l.Substring(0, l.Length - was.Length) + now : l).ToList(), obj, 0);
                obj.ToLocal();
                return obj;
            }
        }

        public static List<ModelObject> All()
        {
            lock (Sync)
            {
                EnsureLoaded();
                return records.Keys.ToList().Select(id => Get(id, 0)).Where(o => o != null).ToList();
            }
        }

        public static IEnumerable<ModelObject> Where(Func<Type, bool> kind)
        {
            lock (Sync)
            {
                EnsureLoaded();
                return types.Where(t => kind(t.Value)).Select(t => t.Key).OrderBy(i => i).ToList().Select(id => Get(id, 0)).ToList();
            }
        }

        /// <summary>The stored identifiers of the objects that this one hangs on (its father, its bolted parts ...).</summary>
        internal static List<int> OwnerIds(int id)
        {
            var owners = new List<int>();
            if (!records.TryGetValue(id, out List<string> lines)) return owners;
            foreach (string line in lines)
            {
                int at = line.IndexOf("@=", StringComparison.Ordinal);
                if (at < 0) continue;
                string key = line.Substring(0, at);
                if (key == "Father" || key == "PartToBeBolted" || key == "MainObject" || key == "MainPartId" || key == "owner" || key == "primary")
                    owners.Add(int.Parse(line.Substring(at + 2), CultureInfo.InvariantCulture));
            }
            return owners;
        }

        internal static List<int> IdsOwnedBy(int owner)
        {
            lock (Sync)
            {
                EnsureLoaded();
                return records.Keys.Where(id => OwnerIds(id).Contains(owner)).ToList();
            }
        }

        internal static int Resolve(Identifier identifier)
        {
            if (identifier == null) return 0;
            lock (Sync)
            {
                EnsureLoaded();
                if (identifier.ID > 0 && records.ContainsKey(identifier.ID)) return identifier.ID;
                return identifier.GUID != Guid.Empty ? Find(identifier.GUID) : 0;
            }
        }

        /// <summary>The stored objects of a kind whose text has a line.</summary>
        internal static List<int> WithLine(Type kind, Func<string, bool> line)
        {
            lock (Sync)
            {
                EnsureLoaded();
                return records.Where(r => types[r.Key] == kind && r.Value.Any(line)).Select(r => r.Key).ToList();
            }
        }

        internal static Type TypeOf(int id) => types.TryGetValue(id, out Type t) ? t : null;

        private static int Find(Guid guid)
        {
            string wanted = "Identifier.GUID=" + guid.ToString();
            foreach (var r in records)
                if (r.Value.Contains(wanted)) return r.Key;
            return 0;
        }

        internal static Guid GuidOf(int id)
        {
            string line = records[id].FirstOrDefault(l => l.StartsWith("Identifier.GUID=", StringComparison.Ordinal));
            return line != null && Guid.TryParse(line.Substring(16), out Guid g) ? g : Guid.Empty;
        }

        private static void Put(ModelObject obj)
        {
            // kept in global coordinates: a copy is moved from the current work plane
            var copy = (ModelObject)Activator.CreateInstance(obj.GetType(), true);
            Read(Write(obj), copy, 3);
            copy.Identifier = obj.Identifier;
            copy.ToGlobal();
            records[obj.Identifier.ID] = Write(copy);
            types[obj.Identifier.ID] = obj.GetType();
            Version++;
        }

        // ---- the model file ----

        /// <summary>Writes the model file and raises the changes made since the last commit.</summary>
        public static bool Save()
        {
            List<ChangeData> changes;
            bool saved;
            lock (Sync)
            {
                saved = Write();
                changes = pending.ToList();
                pending.Clear();
                Dirty = false;
            }
            Events.RaiseCommitted(changes);
            return saved;
        }

        private static bool Write()
        {
            lock (Sync)
            {
                EnsureLoaded();
                string file = FilePath;
                if (file == null) return false;
                Directory.CreateDirectory(Folder);
                var text = new StringBuilder();
                text.Append("next=").Append(nextId.ToString(CultureInfo.InvariantCulture)).Append('\n');
                AppendRecord(text, "project", Write(project));
                foreach (Phase phase in phases) AppendRecord(text, "phase", Write(phase));
                foreach (var r in records) AppendRecord(text, "object " + types[r.Key].FullName, r.Value);
                string temp = file + ".tmp";
                File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
                if (File.Exists(file)) File.Delete(file);
                File.Move(temp, file);
                fileStamp = File.GetLastWriteTimeUtc(file);
                return true;
            }
        }

        private static void AppendRecord(StringBuilder text, string header, List<string> lines)
        {
            text.Append('#').Append(header).Append('\n');
            foreach (string line in lines) text.Append(line).Append('\n');
        }

        private static void Load(string[] fileLines)
        {
            string header = null;
            var lines = new List<string>();
            void Flush()
            {
                if (header == null) return;
                if (header == "project") { project = new ProjectInfo(); Read(lines, project, 3); }
                else if (header == "phase") { var p = new Phase(); Read(lines, p, 3); phases.Add(p); }
                else if (header.StartsWith("object ", StringComparison.Ordinal))
                {
                    Type type = FindType(header.Substring(7));
                    string idLine = lines.FirstOrDefault(l => l.StartsWith("Identifier.ID=", StringComparison.Ordinal));
                    if (type != null && idLine != null)
                    {
                        int id = int.Parse(idLine.Substring(14), CultureInfo.InvariantCulture);
                        records[id] = new List<string>(lines);
                        types[id] = type;
                        nextId = Math.Max(nextId, id + 1);
                    }
                }
                lines.Clear();
            }
            foreach (string line in fileLines)
            {
                if (line.StartsWith("next=", StringComparison.Ordinal)) nextId = Math.Max(nextId, int.Parse(line.Substring(5), CultureInfo.InvariantCulture));
                else if (line.StartsWith("#", StringComparison.Ordinal)) { Flush(); header = line.Substring(1); }
                else if (line.Length > 0) lines.Add(line);
            }
            Flush();
        }

        // ---- the text form of an object: one "path=value" line a member ----

        private static readonly System.Reflection.Assembly[] Assemblies = { typeof(ModelStore).Assembly, typeof(Point).Assembly, typeof(ArrayList).Assembly };

        internal static Type FindType(string name)
        {
            foreach (System.Reflection.Assembly a in Assemblies)
            {
                Type t = a.GetType(name);
                if (t != null) return t;
            }
            return Type.GetType(name);
        }

        private static readonly Dictionary<Type, MemberInfo[]> members = new Dictionary<Type, MemberInfo[]>();
        private static readonly Dictionary<Type, Dictionary<string, MemberInfo>> membersByName = new Dictionary<Type, Dictionary<string, MemberInfo>>();

        private static MemberInfo[] Members(Type type)
        {
            lock (members)
            {
                if (!members.TryGetValue(type, out MemberInfo[] found))
                {
                    members[type] = found = FindMembers(type).ToArray();
                    var byName = new Dictionary<string, MemberInfo>();
                    foreach (MemberInfo m in found) if (!byName.ContainsKey(m.Name)) byName[m.Name] = m;
                    membersByName[type] = byName;
                }
                return found;
            }
        }

        private static IEnumerable<MemberInfo> FindMembers(Type type)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(all | BindingFlags.DeclaredOnly))
                    if (!f.IsLiteral && ((f.IsPublic && !f.IsInitOnly) || f.IsDefined(typeof(StoredAttribute))))
                        if (!f.IsDefined(typeof(NotStoredAttribute))) yield return f;
                foreach (PropertyInfo p in t.GetProperties(all | BindingFlags.DeclaredOnly))
                    if (p.GetIndexParameters().Length == 0 && p.CanRead && p.CanWrite && p.GetGetMethod(true) != null && p.SetMethod != null
                        && (p.GetGetMethod()?.IsPublic == true || p.IsDefined(typeof(StoredAttribute))) && !p.IsDefined(typeof(NotStoredAttribute)))
                        yield return p;
            }
        }

        private static Type TypeOfMember(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
        private static object GetValue(MemberInfo m, object o) => m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o);
        private static void SetValue(MemberInfo m, object o, object v)
        {
            if (m is FieldInfo f) f.SetValue(o, v); else ((PropertyInfo)m).SetValue(o, v);
        }

        private static bool IsScalar(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(Guid) || t == typeof(DateTime);

        /// <summary>A copy of an object through its text form.</summary>
        internal static object Copy(object obj)
        {
            object copy = Activator.CreateInstance(obj.GetType(), true);
            Read(Write(obj), copy, 3);
            return copy;
        }

        internal static List<string> Write(object root)
        {
            (root as ModelObject)?.BeforeWrite();
            var lines = new List<string>();
            WriteMembers(lines, "", root);
            return lines;
        }

        private static void WriteMembers(List<string> lines, string prefix, object obj)
        {
            foreach (MemberInfo m in Members(obj.GetType()))
                WriteValue(lines, prefix + m.Name, GetValue(m, obj), TypeOfMember(m));
        }

        private static void WriteValue(List<string> lines, string path, object value, Type declared)
        {
            if (value == null) return;
            Type t = value.GetType();
            if (IsScalar(t)) lines.Add(path + "=" + Escape(Scalar(value)));
            else if (value is ModelObject mo) { if (mo.Identifier != null && mo.Identifier.ID > 0) lines.Add(path + "@=" + mo.Identifier.ID.ToString(CultureInfo.InvariantCulture)); }
            else if (value is IDictionary dict)
            {
                foreach (DictionaryEntry e in dict)
                    if (e.Value != null && IsScalar(e.Value.GetType()))
                        lines.Add(path + "{" + Uri.EscapeDataString(e.Key.ToString()) + "}=" + e.Value.GetType().FullName + ":" + Escape(Scalar(e.Value)));
            }
            else if (value is IList list)
            {
                lines.Add(path + "#=" + t.FullName);
                for (int i = 0; i < list.Count; i++)
                    WriteValue(lines, path + "[" + i.ToString(CultureInfo.InvariantCulture) + "]", list[i], typeof(object));
            }
            else
            {
                if (t != declared) lines.Add(path + "!=" + t.FullName);
                WriteMembers(lines, path + ".", value);
            }
        }

        private static string Scalar(object value) => value switch
        {
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            DateTime dt => dt.ToString("o", CultureInfo.InvariantCulture),
            Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        private static object Parse(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t.IsEnum) return Enum.ToObject(t, long.Parse(text, CultureInfo.InvariantCulture));
            if (t == typeof(Guid)) return Guid.Parse(text);
            if (t == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (t == typeof(object)) return text;
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        private static string Unescape(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    b.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else b.Append(s[i]);
            }
            return b.ToString();
        }

        /// <summary>Fills an object from its lines; references to other objects are read from the store.</summary>
        internal static void Read(List<string> lines, object root, int depth)
        {
            var objects = new Dictionary<string, object> { [""] = root };
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                char mark = line[eq - 1];
                string path = mark == '@' || mark == '#' || mark == '!' ? line.Substring(0, eq - 1) : line.Substring(0, eq);
                string text = line.Substring(eq + 1);
                string key = null;
                int brace = path.IndexOf('{');
                if (brace > 0 && path.EndsWith("}", StringComparison.Ordinal))
                {
                    key = Uri.UnescapeDataString(path.Substring(brace + 1, path.Length - brace - 2));
                    path = path.Substring(0, brace);
                }
                if (!Locate(objects, path, out object parent, out string name, out int index)) continue;
                try
                {
                    object value;
                    if (key != null)
                    {
                        var dict = (IDictionary)Member(objects, parent, name, index, true);
                        int colon = text.IndexOf(':');
                        dict[key] = Parse(Unescape(text.Substring(colon + 1)), FindType(text.Substring(0, colon)));
                        continue;
                    }
                    if (mark == '@') value = Get(int.Parse(text, CultureInfo.InvariantCulture), depth + 1);
                    else if (mark == '#' || mark == '!') value = Activator.CreateInstance(FindType(text), true);
                    else
                    {
                        Type t = index >= 0 ? ElementType(parent) : TypeOfMember(FindMember(parent.GetType(), name));
                        value = Parse(Unescape(text), Nullable.GetUnderlyingType(t) ?? t);
                    }
                    Assign(parent, name, index, value);
                    if (mark == '#' || mark == '!') objects[path] = value;
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is ArgumentException || ex is NullReferenceException || ex is MissingMethodException)
                {
                    // a line this version cannot read is left out
                }
            }
            (root as ModelObject)?.AfterRead();
        }

        // The items' type of a typed list; text for an untyped one.
        private static Type ElementType(object list) =>
            list.GetType().IsGenericType ? list.GetType().GetGenericArguments()[0] : typeof(string);

        private static MemberInfo FindMember(Type type, string name)
        {
            Members(type);
            lock (members) return name != null && membersByName[type].TryGetValue(name, out MemberInfo m) ? m : null;
        }

        // The object that holds the member a path names, creating nested objects on the way.
        private static bool Locate(Dictionary<string, object> objects, string path, out object parent, out string name, out int index)
        {
            index = -1;
            int cut = Math.Max(path.LastIndexOf('.'), path.LastIndexOf('['));
            string head = cut < 0 ? "" : path.Substring(0, cut);
            name = cut < 0 ? path : path.Substring(cut + 1);
            if (cut >= 0 && path[cut] == '[')
            {
                index = int.Parse(name.TrimEnd(']'), CultureInfo.InvariantCulture);
                name = null;
            }
            parent = Resolve(objects, head);
            return parent != null;
        }

        private static object Resolve(Dictionary<string, object> objects, string path)
        {
            if (objects.TryGetValue(path, out object found)) return found;
            int cut = Math.Max(path.LastIndexOf('.'), path.LastIndexOf('['));
            if (cut >= 0 && path[cut] == '[') return null;
            object parent = Resolve(objects, cut < 0 ? "" : path.Substring(0, cut));
            if (parent == null) return null;
            object value = Member(objects, parent, path.Substring(cut + 1), -1, true);
            if (value != null) objects[path] = value;
            return value;
        }

        private static object Member(Dictionary<string, object> objects, object parent, string name, int index, bool create)
        {
            MemberInfo m = FindMember(parent.GetType(), name);
            if (m == null) return null;
            object value = GetValue(m, parent);
            if (value == null && create && !IsScalar(TypeOfMember(m)) && !TypeOfMember(m).IsAbstract)
            {
                value = Activator.CreateInstance(TypeOfMember(m), true);
                SetValue(m, parent, value);
            }
            return value;
        }

        private static void Assign(object parent, string name, int index, object value)
        {
            if (index >= 0)
            {
                var list = (IList)parent;
                Type element = ElementType(parent);
                while (list.Count <= index) list.Add(element.IsValueType ? Activator.CreateInstance(element) : null);
                list[index] = value;
                return;
            }
            MemberInfo m = FindMember(parent.GetType(), name);
            if (m == null) return;
            SetValue(m, parent, value);
        }

        // ---- work plane ----

        /// <summary>Moves every point and vector of an object (and of its nested values) by a matrix.</summary>
        internal static void Transform(object obj, Matrix matrix, int depth = 0)
        {
            if (obj == null || depth > 6) return;
            foreach (MemberInfo m in Members(obj.GetType()))
            {
                object value = GetValue(m, obj);
                if (value == null || value is ModelObject || IsScalar(value.GetType())) continue;
                if (value is Point p) SetValue(m, obj, Moved(p, matrix));
                else if (value is IList list)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] is Point q) list[i] = Moved(q, matrix);
                        else if (list[i] != null && !(list[i] is ModelObject) && !IsScalar(list[i].GetType())) Transform(list[i], matrix, depth + 1);
                    }
                }
                else if (!(value is IDictionary)) Transform(value, matrix, depth + 1);
            }
        }

        private static Point Moved(Point p, Matrix matrix)
        {
            Point t = matrix.Transform(p);
            if (p is Vector)
            {
                Point o = matrix.Transform(new Point());
                return new Vector(t.X - o.X, t.Y - o.Y, t.Z - o.Z);
            }
            // a point of a derived kind (a contour point) keeps its kind and its own values
            if (p.GetType() != typeof(Point))
            {
                var copy = (Point)Activator.CreateInstance(p.GetType(), true);
                Read(Write(p), copy, 3);
                copy.X = t.X; copy.Y = t.Y; copy.Z = t.Z;
                return copy;
            }
            return t;
        }
    }
}
