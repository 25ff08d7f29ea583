using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The summaries of the Tekla assemblies, read out of the <c>.xml</c> files that
    /// ship beside them and keyed by the documentation ID of each type and member.
    /// </summary>
    internal sealed class ApiXmlDocs
    {
        private readonly Dictionary<string, string> _summaries;

        public IReadOnlyList<string> Files { get; }
        public IReadOnlyList<string> Problems { get; }

        /// <summary>Nothing documented, for places that have not loaded any.</summary>
        public static ApiXmlDocs Empty { get; } = new ApiXmlDocs(
            new Dictionary<string, string>(), new List<string>(), new List<string>());

        private ApiXmlDocs(

            Dictionary<string, string> summaries,
            List<string> files, List<string> problems)
        {
            _summaries = summaries;
            Files = files;
            Problems = problems;
        }

        /// <summary>The summary for a key, flattened to one line of plain text.</summary>
        public string Summary(string docId)
        {
            string text;
            return _summaries.TryGetValue(docId, out text) ? text : null;
        }

        public int Count => _summaries.Count;

        /// <summary>
        /// Reads the files given. A file that will not read is reported against and
        /// left out; the others are still read, so one damaged <c>.xml</c> in hundreds
        /// cannot cost every schematic its explanations.
        /// </summary>
        public static ApiXmlDocs Load(IEnumerable<string> xmlFiles)
        {
            var summaries = new Dictionary<string, string>(StringComparer.Ordinal);
            var files = new List<string>();
            var problems = new List<string>();
            // Sorted by name, ignoring case, so the files and problems are listed in a fixed order
            // and, where two files document the same key, the one read later always wins.
            foreach (var file in xmlFiles.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    ReadFile(file, summaries);
                    files.Add(Path.GetFileName(file));
                }
                catch (Exception ex) when (ex is XmlException || ex is IOException
                    || ex is UnauthorizedAccessException)
                {
                    problems.Add(Path.GetFileName(file) + " could not be read: " + ex.Message);
                }
            }

            return new ApiXmlDocs(summaries, files, problems);
        }

        private static void ReadFile(string file, Dictionary<string, string> summaries)
        {
            // No DTD and no resolver, so a documentation file cannot make the reader fetch or
            // expand anything beyond its own text.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true
            };
            using (var reader = XmlReader.Create(file, settings))
            {
                // The loop advances by hand: ReadFrom below already moves the reader past the
                // member it consumes, so an extra Read there would skip the node after it.
                while (!reader.EOF)
                {
                    if (reader.NodeType != XmlNodeType.Element || reader.Name != "member")
                    {
                        reader.Read();
                        continue;
                    }

                    // The name attribute has to be taken before ReadFrom, which leaves the reader
                    // on the next node.
                    var docId = reader.GetAttribute("name");
                    var node = XNode.ReadFrom(reader) as XElement;
                    if (node == null || string.IsNullOrEmpty(docId)) continue;

                    var summary = node.Element("summary");
                    if (summary == null) continue;
                    var text = Flatten(summary);
                    // An empty summary records nothing, so an earlier non-empty text under the
                    // same key is kept.
                    if (text.Length > 0) summaries[docId] = text;
                }
            }
        }

        /// <summary>
        /// The summary as the prose of it: the references <c>&lt;see cref="..."/&gt;</c>
        /// makes keep their names, and the blank lines its layout puts round a block
        /// collapse to one space. A summary is an explanation, not a document, so the
        /// markup and the indentation are not presentation worth carrying.
        /// </summary>
        internal static string Flatten(XElement element)
        {
            var sb = new StringBuilder();
            Append(element, sb);
            // Every run of whitespace becomes one space, so "a\n   b" reads as "a b" and the
            // spaces a block adds never double up.
            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        private static void Append(XNode node, StringBuilder sb)
        {
            var text = node as XText;
            if (text != null)
            {
                sb.Append(text.Value);
                return;
            }
            var element = node as XElement;
            if (element == null) return;

            switch (element.Name.LocalName)
            {
                case "see":
                case "seealso":
                    var langword = (string)element.Attribute("langword");
                    var cref = (string)element.Attribute("cref");
                    var href = (string)element.Attribute("href");
                    // A langword is preferred over a cref, then an href, then the element's own
                    // text, so a reference with several of these shows only one.
                    if (!string.IsNullOrEmpty(langword)) sb.Append(langword);
                    else if (!string.IsNullOrEmpty(cref)) sb.Append(LastName(cref));
                    else if (!string.IsNullOrEmpty(href)) sb.Append(href);
                    else sb.Append(element.Value);
                    break;
                case "paramref":
                case "typeparamref":
                    sb.Append((string)element.Attribute("name"));
                    break;
                case "para":
                case "item":
                case "br":
                    // A block is set apart by a space on either side, so its text
                    // does not run into the text around it.
                    sb.Append(' ');
                    foreach (var child in element.Nodes()) Append(child, sb);
                    sb.Append(' ');
                    break;
                default:
                    foreach (var child in element.Nodes()) Append(child, sb);
                    break;
            }
        }

        /// <summary>
        /// What a reference's <c>cref</c> names, said as a name rather than as the
        /// documentation's addressing of it: the prefix before the colon, the type
        /// list of an overload in brackets, and a generic definition's arity entirely go.
        /// </summary>
        private static string LastName(string cref)
        {
            // Only a one-letter prefix is stripped: "M:A.B.C(System.Int32)" becomes "A.B.C", then
            // "C".
            var name = cref.Length > 2 && cref[1] == ':' ? cref.Substring(2) : cref;
            var open = name.IndexOf('(');
            if (open >= 0) name = name.Substring(0, open);
            var dot = name.LastIndexOf('.');
            // A trailing dot is left alone, so the name never ends up empty.
            if (dot >= 0 && dot < name.Length - 1) name = name.Substring(dot + 1);
            var tick = name.IndexOf('`');
            // "List`1" gives "List"; a tick at position 0 is left in place.
            return tick > 0 ? name.Substring(0, tick) : name;
        }

        // --- the keys -----------------------------------------------------
        //
        // As the compiler writes them into its documentation output.

        public static string TypeId(Type type)
            => "T:" + TypeDocName(type);

        /// <summary>
        /// Fields, events and properties are keyed by their declaring type, so an inherited member
        /// reads the base type's summary.
        /// </summary>
        public static string FieldId(FieldInfo field)
            => "F:" + TypeDocName(field.DeclaringType) + "." + field.Name;

        public static string EventId(EventInfo ev)
            => "E:" + TypeDocName(ev.DeclaringType) + "." + ev.Name;

        public static string PropertyId(PropertyInfo property)
        {
            // An explicit interface implementation has dots in its name, which the key writes as
            // '#'.
            var name = property.Name.Replace('.', '#');
            var docId = "P:" + TypeDocName(property.DeclaringType) + "." + name;
            var indexes = property.GetIndexParameters();
            if (indexes.Length > 0)
                docId += "(" + string.Join(",", indexes.Select(p => Encode(p.ParameterType))) + ")";
            return docId;
        }

        public static string MethodId(MethodBase method)
        {
            string name;
            if (method.IsConstructor)
                name = method.IsStatic ? "#cctor" : "#ctor";
            else
                name = method.Name.Replace('.', '#');

            var docId = "M:" + TypeDocName(method.DeclaringType) + "." + name;

            if (method.IsGenericMethodDefinition)
                docId += "``" + method.GetGenericArguments().Length;

            var parameters = method.GetParameters();
            if (parameters.Length > 0)
                docId += "(" + string.Join(",", parameters.Select(p => Encode(p.ParameterType))) + ")";

            // A conversion is overloaded only by its return type, which therefore sits
            // after a tilde rather than in the parameter list.
            if (method is MethodInfo info && (method.Name == "op_Implicit" || method.Name == "op_Explicit"))
                docId += "~" + Encode(info.ReturnType);

            return docId;
        }

        /// <summary>
        /// The name a type is recorded under: its enclosing types dotted on, where the
        /// framework's own <c>Type.FullName</c> would write them with <c>+</c>.
        /// </summary>
        private static string TypeDocName(Type type)
            => (type.FullName ?? type.Name).Replace('+', '.');

        /// <summary>
        /// A type as a parameter of another member is recorded: an array as its element
        /// type and its shape, a <c>ref</c> or <c>out</c> parameter with an <c>@</c>, a
        /// method's own type parameter by position behind two ticks, and a constructed
        /// type with its arguments in braces in place of the definition's arity.
        /// </summary>
        private static string Encode(Type type)
        {
            if (type.IsByRef)
                return Encode(type.GetElementType()) + "@";

            if (type.IsPointer)
                return Encode(type.GetElementType()) + "*";

            if (type.IsArray)
            {
                var rank = type.GetArrayRank();
                // A rank-2 array encodes as "[0:,0:]"; a one-dimensional one as "[]".
                return Encode(type.GetElementType()) + (rank == 1 ? "[]" : "[" + string.Join(",", Enumerable.Repeat("0:", rank)) + "]");
            }

            if (type.IsGenericParameter)
                return (type.DeclaringMethod != null ? "``" : "`") + type.GenericParameterPosition;

            if (type.IsGenericType)
                return EncodeConstructed(type);

            return TypeDocName(type);
        }

        private static string EncodeConstructed(Type type)
        {
            var arguments = type.GetGenericArguments();

            // Outermost first: the enclosing types carry their own parameters too.
            var chain = new List<Type>();
            var definition = type.IsGenericTypeDefinition ? type : type.GetGenericTypeDefinition();
            // Each enclosing type's name carries its own arity, so the flat argument list has to
            // be shared out down the chain.
            for (var t = definition; t != null; t = t.DeclaringType)
                chain.Insert(0, t);

            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(chain[0].Namespace))
                sb.Append(chain[0].Namespace).Append('.');

            var taken = 0;
            for (var i = 0; i < chain.Count; i++)
            {
                var name = chain[i].Name;
                var arity = 0;
                var tick = name.IndexOf('`');
                if (tick > 0)
                {
                    // A name whose tail is not a number keeps arity 0 and takes no arguments.
                    int.TryParse(name.Substring(tick + 1), out arity);
                    name = name.Substring(0, tick);
                }

                if (i > 0) sb.Append('.');
                sb.Append(name);

                if (arity > 0)
                {
                    // Capped at the arguments left, so a short list can never throw; e.g.
                    // Outer`1.Inner`1 with arguments (int, string) gives
                    // "Outer{System.Int32}.Inner{System.String}".
                    var count = Math.Min(arity, arguments.Length - taken);
                    sb.Append('{').Append(string.Join(",", arguments.Skip(taken).Take(count).Select(Encode))).Append('}');
                    taken += count;
                }
            }
            return sb.ToString();
        }
    }
}
