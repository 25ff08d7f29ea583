using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The component dialogs the installation ships (its *.inp dialog files) and a custom
    /// component's own dialog file (&lt;name&gt;.inp): each definition's number, key and kind, and
    /// its fields, tab by tab, as parameter(...) and attribute(...) lines with their value(...) options.
    /// </summary>
    public static class ComponentDialogCatalog
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, List<(ComponentDefinition Definition, ComponentDialog Dialog)>> Cache =
            new Dictionary<string, List<(ComponentDefinition, ComponentDialog)>>(StringComparer.OrdinalIgnoreCase);
        private static IReadOnlyList<string> _remembered = Array.Empty<string>();

        // joint(144, j_End_Plate) or detail(1004, "d_Base_plate", "Base plate"): a header that opens a definition.
        private static readonly Regex Header = new Regex(@"^\s*(joint|connection|detail|seam|component|part|macro)\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Call = new Regex(@"^\s*(tab_page|parameter|attribute|value)\s*\((.*)\)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The installation folder above the bin folder, or null when no bin folder is known.</summary>
        public static string RootFromBinPath(string binPath)
        {
            if (string.IsNullOrWhiteSpace(binPath)) return null;
            try
            {
                return Path.GetDirectoryName(Path.GetFullPath(binPath.Trim().Trim('"')).TrimEnd('\\', '/'));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return null;
            }
        }

        /// <summary>The folders searched for custom component dialogs; remembered for callers without a model.</summary>
        public static IReadOnlyList<string> RememberedCustomFolders => _remembered;

        /// <summary>The model folder's CustomComponentDialogFiles and the model folder, then the given attribute folders.</summary>
        public static IReadOnlyList<string> CustomSearchFolders(string modelPath, IReadOnlyList<string> teklaFolders)
        {
            var folders = new List<string>();
            if (!string.IsNullOrWhiteSpace(modelPath))
            {
                folders.Add(Path.Combine(modelPath, "CustomComponentDialogFiles"));
                folders.Add(modelPath);
            }

            foreach (string folder in teklaFolders ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(folder) && !folders.Contains(folder, StringComparer.OrdinalIgnoreCase)) folders.Add(folder);
            }

            _remembered = folders;
            return folders;
        }

        /// <summary>Whether a dialog type word is a yes/no switch, written as 0 or 1.</summary>
        public static bool IsYesNo(string typeWord)
        {
            string word = (typeWord ?? string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
            return string.Equals(word, "yesno", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Every definition in the installation's dialog files, in file and line order.</summary>
        public static IReadOnlyList<ComponentDefinition> Definitions(string teklaRoot)
        {
            return Load(teklaRoot).Select(d => d.Definition).ToList();
        }

        /// <summary>The dialog of a built-in component by number; with several, the one whose key or name matches <paramref name="name"/>.</summary>
        public static ComponentDialog Find(string teklaRoot, int number, string name, out string reason)
        {
            var hits = Load(teklaRoot).Where(d => d.Definition.Number == number).ToList();
            if (hits.Count == 0)
            {
                reason = "no dialog file under " + teklaRoot + " defines component number " + number + ".";
                return null;
            }

            var hit = hits.FirstOrDefault(d => !string.IsNullOrWhiteSpace(name)
                && (string.Equals(d.Definition.Key, name.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(d.Definition.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)));
            hit = hit.Dialog == null ? hits[0] : hit;
            reason = hit.Dialog.File + ":" + hit.Dialog.Line;
            return hit.Dialog;
        }

        /// <summary>A custom component's dialog: the first &lt;name&gt;.inp in the folders (then under the root's inp folders).</summary>
        public static ComponentDialog FindCustom(string teklaRoot, IReadOnlyList<string> folders, string name, out string reason, bool includeSearchedFolders)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                reason = "the custom component has no name to look its dialog file up by.";
                return null;
            }

            string fileName = name.Trim() + ".inp";
            var searched = new List<string>(folders ?? Array.Empty<string>());
            foreach (string folder in searched)
            {
                string file;
                try { file = Path.Combine(folder, fileName); }
                catch (ArgumentException) { continue; }
                if (!File.Exists(file)) continue;
                var dialog = Parse(file).Select(d => d.Dialog).FirstOrDefault();
                if (dialog == null) continue;
                reason = file + ":" + dialog.Line;
                return dialog with { Note = "custom component" };
            }

            reason = "no dialog file " + fileName + " was found" + (includeSearchedFolders && searched.Count > 0 ? " in " + string.Join("; ", searched) : string.Empty)
                + ", so the component exposes no dialog fields.";
            return null;
        }

        private static List<(ComponentDefinition Definition, ComponentDialog Dialog)> Load(string teklaRoot)
        {
            if (string.IsNullOrWhiteSpace(teklaRoot) || !Directory.Exists(teklaRoot)) return new List<(ComponentDefinition, ComponentDialog)>();
            lock (Sync)
            {
                if (Cache.TryGetValue(teklaRoot, out var known)) return known;
                var all = new List<(ComponentDefinition, ComponentDialog)>();
                foreach (string file in Directory.EnumerateFiles(teklaRoot, "*.inp", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    try { all.AddRange(Parse(file)); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                }

                Cache[teklaRoot] = all;
                return all;
            }
        }

        /// <summary>Every definition in one dialog file with its fields.</summary>
        private static List<(ComponentDefinition Definition, ComponentDialog Dialog)> Parse(string file)
        {
            var found = new List<(ComponentDefinition, ComponentDialog)>();
            string[] lines = File.ReadAllLines(file);
            int depth = 0, start = -1, startDepth = 0;
            string kind = null, header = null, tab = string.Empty;
            int number = -1;
            string key = string.Empty, name = string.Empty;
            var fields = new List<ComponentDialogField>();
            List<string> options = null;

            void Close(int line)
            {
                var tabs = fields.Select(f => f.Tab).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var dialog = new ComponentDialog(file, start + 1, header, fields, string.Empty);
                found.Add((new ComponentDefinition(kind, InsertKind(kind), number, key, name, file, start + 1, fields.Count, tabs), dialog));
                start = -1;
                fields = new List<ComponentDialogField>();
            }

            for (int i = 0; i < lines.Length; i++)
            {
                string text = StripComment(lines[i]);
                var head = Header.Match(text);
                if (head.Success && start < 0)
                {
                    var args = Arguments(head.Groups[2].Value);
                    kind = head.Groups[1].Value.ToLowerInvariant();
                    header = text.Trim();
                    number = args.Count > 0 && int.TryParse(args[0], out int n) ? n : -1;
                    key = args.Count > 1 ? args[1] : (args.Count > 0 && number == -1 ? args[0] : string.Empty);
                    name = args.Count > 2 && args[2].Length > 0 ? args[2] : Readable(key);
                    start = i;
                    startDepth = depth;
                    tab = string.Empty;
                }
                else if (start >= 0 && Call.Match(text) is { Success: true } call)
                {
                    var args = Arguments(call.Groups[2].Value);
                    switch (call.Groups[1].Value.ToLowerInvariant())
                    {
                        case "tab_page":
                            tab = args.Count > 1 && args[1].Length > 0 ? args[1] : args.FirstOrDefault() ?? string.Empty;
                            break;
                        case "parameter" when args.Count >= 2:
                            fields.Add(new ComponentDialogField(tab, args[0], args[1], TypeOf(args.ElementAtOrDefault(2)), args.ElementAtOrDefault(2) ?? string.Empty));
                            break;
                        case "attribute" when args.Count >= 2:
                            options = new List<string>();
                            fields.Add(new ComponentDialogField(tab, args[1], args[0], TypeOf(args.ElementAtOrDefault(2)), args.ElementAtOrDefault(2) ?? string.Empty, options));
                            break;
                        case "value" when options != null && args.Count > 0:
                            options.Add(args[0]);
                            break;
                    }
                }

                foreach (char c in text.Where(c => c == '{' || c == '}')) depth += c == '{' ? 1 : -1;
                if (start >= 0 && i > start && depth <= startDepth && text.Contains('}')) Close(i);
            }

            if (start >= 0) Close(lines.Length - 1);
            return found;
        }

        private static string InsertKind(string kind)
        {
            switch (kind)
            {
                case "joint":
                case "connection":
                    return "connection";
                case "part":
                    return "component";
                default:
                    return kind;
            }
        }

        /// <summary>The type a field's value is stored with: int, double or string; null for a word that does not say.</summary>
        private static string TypeOf(string typeWord)
        {
            switch ((typeWord ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "integer":
                case "int":
                case "option":
                case "yes_no":
                case "yesno":
                    return "int";
                case "distance":
                case "float":
                case "double":
                case "angle":
                case "length":
                    return "double";
                case "string":
                case "text":
                case "profile":
                case "material":
                case "bolt_standard":
                case "filename":
                    return "string";
                default:
                    return null;
            }
        }

        private static string Readable(string key)
        {
            string text = Regex.Replace(key ?? string.Empty, "^[a-z]_", string.Empty).Replace('_', ' ').Trim();
            return text.Length == 0 ? key ?? string.Empty : text;
        }

        private static string StripComment(string line)
        {
            bool quoted = false;
            for (int i = 0; i < line.Length - 1; i++)
            {
                if (line[i] == '"') quoted = !quoted;
                else if (!quoted && line[i] == '/' && line[i + 1] == '/') return line.Substring(0, i);
            }

            return line;
        }

        /// <summary>The comma-separated arguments of one call, quotes taken off.</summary>
        private static List<string> Arguments(string text)
        {
            var args = new List<string>();
            var current = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted)
                {
                    args.Add(current.ToString().Trim());
                    current.Clear();
                }
                else current.Append(c);
            }

            if (current.Length > 0 || args.Count > 0) args.Add(current.ToString().Trim());
            return args;
        }
    }
}
