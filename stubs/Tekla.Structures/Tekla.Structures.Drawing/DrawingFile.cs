// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: the drawings are kept beside the model, in drawings.txt of the model folder, so a
// second process on the same model sees them. The file is plain text: one "@id type" line per object,
// then one "field=value" line per field ("~" null, "s" text, "v" value, "p" typed value, "r" object).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace Tekla.Structures.Drawing
{
    internal static class DrawingFile
    {
        internal const string FileName = "drawings.txt";
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Fields)) yield return f;
        }

        /// <summary>Makes one object the same as another of its type, field by field.</summary>
        internal static void CopyFields(object from, object to)
        {
            foreach (var f in AllFields(from.GetType())) f.SetValue(to, f.GetValue(from));
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        private static string Unescape(string s) => s.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");

        private static bool IsValue(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid);

        private static string Literal(object value) =>
            value is DateTime d ? d.Ticks.ToString(CultureInfo.InvariantCulture)
            : value is IFormattable f ? f.ToString(value is double || value is float ? "R" : null, CultureInfo.InvariantCulture) : value.ToString();

        private static object Parse(Type type, string text) =>
            type == typeof(DateTime) ? new DateTime(long.Parse(text, CultureInfo.InvariantCulture))
            : type == typeof(Guid) ? Guid.Parse(text)
            : type.IsEnum ? Enum.Parse(type, text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        /// <summary>Writes the drawings with every object they hold.</summary>
        internal static void Write(string path, List<Drawing> drawings, int nextId)
        {
            var ids = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
            var order = new List<object>();
            int Ref(object o)
            {
                if (!ids.TryGetValue(o, out int id)) { ids[o] = id = order.Count + 1; order.Add(o); }
                return id;
            }
            string Value(object v, Type slot)
            {
                if (v == null) return "~";
                if (v is string s) return "s" + Escape(s);
                if (IsValue(v.GetType())) return (slot == v.GetType() ? "v" : "p" + v.GetType().AssemblyQualifiedName + "|") + Literal(v);
                return "r" + Ref(v);
            }
            Ref(drawings);
            var text = new StringBuilder("drawings " + nextId.ToString(CultureInfo.InvariantCulture) + "\n");
            for (int i = 0; i < order.Count; i++)
            {
                object o = order[i];
                var type = o.GetType();
                text.Append('@').Append(i + 1).Append(' ').Append(type.AssemblyQualifiedName).Append('\n');
                if (o is IDictionary map)
                    foreach (DictionaryEntry e in map) text.Append("{}").Append(Escape((string)e.Key)).Append('=').Append(Value(e.Value, typeof(object))).Append('\n');
                else if (o is IList list)
                    foreach (object item in list) text.Append("[]=").Append(Value(item, type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object))).Append('\n');
                else
                    foreach (var f in AllFields(type))
                        if (!typeof(Delegate).IsAssignableFrom(f.FieldType))
                            text.Append(f.DeclaringType.Name).Append("::").Append(f.Name).Append('=').Append(Value(f.GetValue(o), f.FieldType)).Append('\n');
            }
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Reads the drawings written by Write; null when the file is not a drawings file.</summary>
        internal static List<Drawing> Read(string path, out int nextId)
        {
            nextId = 1;
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0 || !lines[0].StartsWith("drawings ", StringComparison.Ordinal)) return null;
            nextId = int.Parse(lines[0].Substring(9), CultureInfo.InvariantCulture);
            var objects = new Dictionary<int, object>();
            var body = new List<(object Target, string Line)>();
            object current = null;
            foreach (var line in lines.Skip(1))
            {
                if (line.StartsWith("@", StringComparison.Ordinal))
                {
                    int space = line.IndexOf(' ');
                    var type = Type.GetType(line.Substring(space + 1), true);
                    current = typeof(IList).IsAssignableFrom(type) || typeof(IDictionary).IsAssignableFrom(type)
                        ? Activator.CreateInstance(type) : FormatterServices.GetUninitializedObject(type);
                    objects[int.Parse(line.Substring(1, space - 1), CultureInfo.InvariantCulture)] = current;
                }
                else if (current != null && line.Length > 0) body.Add((current, line));
            }
            object Value(string v, Type slot)
            {
                switch (v[0])
                {
                    case '~': return null;
                    case 's': return Unescape(v.Substring(1));
                    case 'v': return Parse(slot, v.Substring(1));
                    case 'p': int bar = v.IndexOf('|'); return Parse(Type.GetType(v.Substring(1, bar - 1), true), v.Substring(bar + 1));
                    default: return objects[int.Parse(v.Substring(1), CultureInfo.InvariantCulture)];
                }
            }
            foreach (var (target, line) in body)
            {
                int eq = line.IndexOf('=');
                string name = line.Substring(0, eq), value = line.Substring(eq + 1);
                var type = target.GetType();
                if (name.StartsWith("{}", StringComparison.Ordinal)) ((IDictionary)target)[Unescape(name.Substring(2))] = Value(value, typeof(object));
                else if (name == "[]") ((IList)target).Add(Value(value, type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object)));
                else
                {
                    int sep = name.IndexOf("::", StringComparison.Ordinal);
                    var field = AllFields(type).FirstOrDefault(f => f.DeclaringType.Name == name.Substring(0, sep) && f.Name == name.Substring(sep + 2));
                    field?.SetValue(target, Value(value, field.FieldType));
                }
            }
            return objects.TryGetValue(1, out var root) ? root as List<Drawing> : null;
        }

        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
