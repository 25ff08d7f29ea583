using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BelveVio.Conn.Hot
{
    /// <summary>
    /// The hot-reload protocol between the loader shim and a connection plug-in's hot body.
    ///
    /// A connection that installs a hot body ships two kinds of files:
    ///
    ///   <Name>_hot.dll       the SHIM. It finds <folder>\body\<Name>.current.json, checks
    ///                        the pointer, reads the named body, verifies its SHA-256, then
    ///                        Assembly.Load(byte[])s it and calls BelveVio.Conn.Body.<Name>Entry.Run.
    ///   <folder>\body\<Name>.rN.<hash12>.body
    ///                        the BODY: the whole connection plug-in assembly, byte for byte.
    ///
    /// Because every body is loaded with Assembly.Load(byte[]), nothing in this AppDomain holds
    /// a body file open.
    /// </summary>
    internal static class HotBody
    {
        /// <summary>ABI of the shim/pointer protocol. Checked before any body is read: a shim that
        /// meets a body of another number can be stale or from a future agent, and must say so.</summary>
        public const int Abi = 1;

        /// <summary>The body folder, under the shim's folder.</summary>
        public const string FolderName = "body";

        /// <summary>Body file extension.</summary>
        public const string Extension = ".body";

        /// <summary>The namespace and entry every body must provide.</summary>
        public const string EntryNamespace = "BelveVio.Conn.Body";
        public const string EntryMethod = "Run";

        /// <summary>Body files kept besides the current one.</summary>
        public const int KeepEarlier = 3;

        public static string PointerFileName(string name) { return name + ".current.json"; }
        public static string EntryTypeName(string name) { return EntryNamespace + "." + name + "Entry"; }

        public static string BodyFileName(string name, int revision, string sha256)
        {
            return name + ".r" + revision.ToString(CultureInfo.InvariantCulture) + "."
                + sha256.Substring(0, Math.Min(12, sha256.Length)).ToLowerInvariant() + Extension;
        }

        public static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>The pointer's contents. Stable text in a fixed order, so a diff reads cleanly.</summary>
        public static string Format(Pointer p)
        {
            return "{"
                + "\n  \"abi\": " + p.Abi.ToString(CultureInfo.InvariantCulture) + ","
                + "\n  \"name\": \"" + Escape(p.Name) + "\","
                + "\n  \"file\": \"" + Escape(p.File) + "\","
                + "\n  \"sha256\": \"" + Escape(p.Sha256) + "\","
                + "\n  \"revision\": " + p.Revision.ToString(CultureInfo.InvariantCulture) + ","
                + "\n  \"contentHash\": \"" + Escape(p.ContentHash) + "\""
                + "\n}\n";
        }

        /// <summary>
        /// Read a pointer, or return null with the reason. Hand-parsed: the fields are flat, and
        /// the shim needs no JSON library to read them.
        /// </summary>
        public static Pointer Parse(string text, out string problem)
        {
            // Abi and Revision start at -1 so a missing or non-numeric field shows as negative;
            // the abi check below relies on that, while revision stays -1 and is only logged.
            Pointer p = new Pointer { Abi = -1, Revision = -1 };
            // Unknown keys are skipped, and a key seen twice keeps its last value, since each
            // match overwrites the field.
            foreach (Match m in Field.Matches(text ?? string.Empty))
            {
                string key = m.Groups["k"].Value;
                bool str = m.Groups["s"].Success;
                // A quoted value is unescaped and a bare one is left as digits, so "abi": "1" does
                // not count as a number and leaves Abi at -1.
                string sv = str ? Unescape(m.Groups["s"].Value) : m.Groups["n"].Value;
                int number;
                switch (key)
                {
                    case "abi":
                        if (!str && int.TryParse(sv, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number)) p.Abi = number;
                        break;
                    case "revision":
                        if (!str && int.TryParse(sv, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number)) p.Revision = number;
                        break;
                    case "name": if (str) p.Name = sv; break;
                    case "file": if (str) p.File = sv; break;
                    // Lowercased so IsSha256, which accepts only a-f, passes upper-case hex, and
                    // so the Loaded key spells a hash one way.
                    case "sha256": if (str) p.Sha256 = sv.ToLowerInvariant(); break;
                    case "contentHash": if (str) p.ContentHash = sv; break;
                }
            }

            // The checks run in this order and only the first failure is reported; revision and
            // contentHash are never required.
            problem = p.Abi < 0 ? "it has no abi"
                : p.Name.Length == 0 ? "it has no name"
                : p.File.Length == 0 ? "it has no file"
                : !IsSha256(p.Sha256) ? "its sha256 is not 64 hex digits"
                : string.Empty;

            return problem.Length == 0 ? p : null;
        }

        /// <summary>
        /// True when <paramref name="file"/> is a body of <paramref name="name"/> spelled as the
        /// installer spells one: a plain file, the name, a dot, anything, <see cref="Extension"/>.
        /// A pointer's file name is data, so it is never used to build a path until it is certain
        /// to point nowhere else.
        /// </summary>
        public static bool IsPlainBodyFileName(string file, string name)
        {
            // Rejecting ".." before anything else keeps a pointer from climbing out of the body
            // folder, even in a name that would pass the character check.
            if (string.IsNullOrEmpty(file) || file.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            // The match is ordinal, so the name's case must agree exactly; for name "Joint",
            // "Joint.r3.abc.body" passes and "joint.r3.abc.body" does not.
            if (!file.StartsWith(name + ".", StringComparison.Ordinal)) return false;
            if (!file.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) return false;
            foreach (char c in file)
            {
                // Only ASCII letters, digits, '_', '.' and '-' are allowed, so no separator, drive
                // colon or space can turn the file into another path.
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '.' || c == '-';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Read a body and verify it against <paramref name="p"/>: exists, SHA-256. Returns
        /// null with the reason when it does not match, so the loader reports damage instead of
        /// loading it.
        /// </summary>
        public static byte[] ReadVerified(string bodyFolder, Pointer p, out string problem)
        {
            // Checked again here as well as in Resolve, because ReadVerified is public and can be
            // given a pointer that never went through Resolve.
            if (!IsPlainBodyFileName(p.File, p.Name))
            {
                problem = "the pointer names \"" + p.File + "\", which is not a body file of " + p.Name;
                return null;
            }

            string path = Path.Combine(bodyFolder, p.File);
            // File.Exists is false for a directory and for a path that cannot be read, so those
            // are also reported as a missing body.
            if (!File.Exists(path)) { problem = "the body " + path + " is missing"; return null; }

            byte[] bytes = File.ReadAllBytes(path);
            string actual = Sha256Hex(bytes);
            // The whole file is hashed before loading, so a body edited after install is refused
            // instead of run.
            if (!string.Equals(actual, p.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                problem = "the body " + path + " has SHA-256 " + actual + ", not the " + p.Sha256
                          + " its pointer names (changed after install); it was not loaded";
                return null;
            }

            problem = string.Empty;
            return bytes;
        }

        /// <summary>
        /// Load the current body into the calling AppDomain, as bytes so nothing is locked in the
        /// folder. Returns the assembly, or null with the reason.
        ///
        /// Loaded bodies are kept by SHA: loading the same body twice would only copy it.
        /// </summary>
        public static Assembly Resolve(string shimFolder, string name, out Pointer pointer, out string problem)
        {
            pointer = null;

            string bodyFolder = Path.Combine(shimFolder, FolderName);
            string pointerPath = Path.Combine(bodyFolder, PointerFileName(name));
            // Without a pointer there is no body to choose, and the message tells the user how to
            // install one.
            if (!File.Exists(pointerPath))
            {
                problem = "no body is installed: " + pointerPath + " is missing (install the plug-in again with tekla_connection_plugin action=install)";
                return null;
            }

            Pointer parsed = Parse(File.ReadAllText(pointerPath), out string pointerProblem);
            if (parsed == null) { problem = pointerPath + " cannot be read: " + pointerProblem; return null; }

            // The ABI is compared before the body is touched, so a body in another protocol is
            // never read or loaded by this shim.
            if (parsed.Abi != Abi)
            {
                problem = "the installed body is for loader ABI " + parsed.Abi.ToString(CultureInfo.InvariantCulture)
                          + " and this shim speaks ABI " + Abi.ToString(CultureInfo.InvariantCulture) + ": restart Tekla Structures to load the new shim";
                return null;
            }
            if (!string.Equals(parsed.Name, name, StringComparison.Ordinal))
            {
                problem = pointerPath + " names the plug-in " + parsed.Name + ", not " + name;
                return null;
            }
            if (!IsPlainBodyFileName(parsed.File, parsed.Name))
            {
                problem = pointerPath + " names \"" + parsed.File + "\", which is not a body file of " + name;
                return null;
            }

            pointer = parsed;

            // The lock keeps two callers from loading one body twice; a check and then an add done
            // outside it could race.
            lock (Sync)
            {
                // A cached body is returned without reading or hashing the file again, because an
                // assembly loaded into an AppDomain cannot be unloaded and loading it again would
                // only add a copy.
                if (Loaded.TryGetValue(parsed.Sha256, out Assembly already))
                {
                    problem = string.Empty;
                    return already;
                }

                byte[] bytes = ReadVerified(bodyFolder, parsed, out problem);
                if (bytes == null) return null;

                Stopwatch sw = Stopwatch.StartNew();
                Assembly body = Assembly.Load(bytes);
                // Stored only after Assembly.Load returns, so a load that throws leaves nothing in
                // the cache and the next call tries again.
                Loaded[parsed.Sha256] = body;
                Log(name, "body " + parsed.File + " (revision " + parsed.Revision.ToString(CultureInfo.InvariantCulture)
                          + ") loaded in " + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms");

                problem = string.Empty;
                return body;
            }
        }

        /// <summary>
        /// The folder the shim was loaded from: the first candidate path that has a body folder
        /// beside it, else the first usable one, else null.
        /// </summary>
        public static string ShimFolder(Assembly shim)
        {
            string first = null;
            foreach (string candidate in Candidates(shim))
            {
                string folder = Path.GetDirectoryName(candidate);
                if (string.IsNullOrEmpty(folder)) continue;
                // A folder that has a body folder beside it wins at once; otherwise the first
                // usable folder is kept as the answer.
                if (Directory.Exists(Path.Combine(folder, FolderName))) return folder;
                if (first == null) first = folder;
            }
            return first;
        }

        /// <summary>
        /// Find, verify and run a body's entry. Returns its result, or false if it did not run.
        /// <paramref name="args"/> are the call's arguments, passed on as they are.
        /// </summary>
        public static bool Run(Assembly shim, string name, object[] args)
        {
            try
            {
                string shimFolder = ShimFolder(shim);
                if (shimFolder == null)
                {
                    Log(name, "FAILED: the shim cannot tell the folder it was loaded from, so it cannot find its body.");
                    return false;
                }

                Assembly body = Resolve(shimFolder, name, out _, out string problem);
                if (body == null) { Log(name, "FAILED: " + problem + "."); return false; }

                Type entry = body.GetType(EntryTypeName(name), throwOnError: false);
                MethodInfo run = entry?.GetMethod(EntryMethod, BindingFlags.Public | BindingFlags.Static);
                // Checked before Invoke so a wrong entry is logged clearly instead of ending in a
                // reflection exception; parameter types are not compared, only their count.
                if (run == null || run.ReturnType != typeof(bool) || run.GetParameters().Length != args.Length)
                {
                    Log(name, "FAILED: the body has no entry " + EntryTypeName(name) + "." + EntryMethod
                              + " taking " + args.Length.ToString(CultureInfo.InvariantCulture)
                              + " argument(s) and returning bool.");
                    return false;
                }

                // A null args throws at args.Length above and ends up in the general catch as a
                // logged failure.
                return (bool)run.Invoke(null, args);
            }
            catch (TargetInvocationException tie)
            {
                // Invoke wraps whatever the body threw, so the inner exception is logged because
                // it holds the real cause.
                Log(name, "FAILED: the body threw " + (tie.InnerException ?? tie).ToString());
                return false;
            }
            catch (Exception e)
            {
                Log(name, "FAILED: " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Body files in <paramref name="bodyFolder"/> other than <paramref name="current"/> that are
        /// not among the <see cref="KeepEarlier"/> most recently written ones, as full paths.
        /// </summary>
        public static List<string> Prunable(string bodyFolder, string current)
        {
            List<FileInfo> bodies = new List<FileInfo>();
            if (Directory.Exists(bodyFolder))
                foreach (FileInfo f in new DirectoryInfo(bodyFolder).GetFiles("*" + Extension))
                {
                    // The current body is never returned as prunable, however old its write time
                    // is.
                    if (string.Equals(f.Name, current, StringComparison.OrdinalIgnoreCase)) continue;
                    bodies.Add(f);
                }
            // Newest first, so the KeepEarlier most recent files are the first entries and
            // everything after them can be pruned.
            bodies.Sort(delegate(FileInfo a, FileInfo b)
            {
                return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc);
            });

            List<string> prunable = new List<string>();
            // With KeepEarlier = 3 and 5 other bodies, the 2 oldest are returned; with 3 or fewer,
            // the list is empty.
            for (int i = KeepEarlier; i < bodies.Count; i++) prunable.Add(bodies[i].FullName);
            return prunable;
        }

        /// <summary>A body pointer: which body file is current, and its hash.</summary>
        internal sealed class Pointer
        {
            public int Abi;
            public int Revision;
            public string Name = string.Empty;
            public string File = string.Empty;
            public string Sha256 = string.Empty;
            public string ContentHash = string.Empty;
        }

        // ------------------------------------------------------------ private -------

        /// <summary>
        /// The bodies loaded so far, by SHA-256.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// It matches "key": "string" with backslash escapes, or "key": integer, and nothing
        /// nested; Parse and Format rely on the pointer staying flat.
        /// </summary>
        private static readonly Regex Field = new Regex(
            "\"(?<k>[A-Za-z0-9_]+)\"\\s*:\\s*(?:\"(?<s>(?:[^\"\\\\]|\\\\.)*)\"|(?<n>-?[0-9]+))",
            RegexOptions.CultureInvariant);

        private static IEnumerable<string> Candidates(Assembly shim)
        {
            // The code base first, then the location.
            string codeBase = null;
            try
            {
                // CodeBase can throw or be a non-file URI; that is treated as having no code base,
                // and Location is tried next.
                Uri uri = new Uri(shim.CodeBase);
                codeBase = uri.IsFile ? uri.LocalPath : null;
            }
            catch (Exception) { codeBase = null; }
            if (!string.IsNullOrEmpty(codeBase)) yield return codeBase;

            string location = null;
            try { location = shim.Location; } catch (Exception) { location = null; }
            if (!string.IsNullOrEmpty(location)) yield return location;
        }

        private static bool IsSha256(string value)
        {
            if (value.Length != 64) return false;
            foreach (char c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        private static string Escape(string value) { return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\""); }
        /// <summary>
        /// Unescapes in the reverse order of Escape, so quote then backslash; other escape
        /// sequences stay as written.
        /// </summary>
        private static string Unescape(string value) { return value.Replace("\\\"", "\"").Replace("\\\\", "\\"); }

        // ------------------------------------------------------------ diagnostics -------

        /// <summary>
        /// Appends one line to a log file named after the plug-in in the temp folder, starting it
        /// afresh past about a megabyte. A log that cannot be written must never turn into a crash.
        /// </summary>
        public static void Log(string name, string message)
        {
            try
            {
                StringBuilder safe = new StringBuilder();
                // Only letters, digits, '_' and '-' are kept, so the plug-in name cannot add
                // folders to the log path.
                foreach (char c in name ?? "joint")
                    safe.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');

                string path = Path.Combine(Path.GetTempPath(), (safe.Length == 0 ? "joint" : safe.ToString()) + ".log");
                FileInfo old = new FileInfo(path);
                // Once the log passes 1,000,000 bytes it is deleted and started fresh, which keeps
                // it to about a megabyte.
                if (old.Exists && old.Length > 1000000) File.Delete(path);
                File.AppendAllText(path, DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
