using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TeklaMcpServer
{
    /// <summary>
    /// The OBDEDOR_ environment variables, which replace the TEKLA_MCP_* ones; the legacy names are
    /// still read.
    /// </summary>
    public static class EnvVars
    {
        public const string LegacyPrefix = "TEKLA_MCP_";
        public const string Prefix = "OBDEDOR_";

        /// <summary>The OBDEDOR_ twin a legacy TEKLA_MCP_ name is read under, or null.</summary>
        public static string AliasOf(string name)
        {
            // The prefix match ignores case, while the twin is always built with the upper-case
            // OBDEDOR_ prefix.
            if (!name.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase)) return null;
            // The bare prefix "TEKLA_MCP_" has no twin, so it returns null.
            if (name.Length <= LegacyPrefix.Length) return null;
            return Prefix + name.Substring(LegacyPrefix.Length);
        }

        /// <summary>Reads the process environment.</summary>
        public static string Get(string name) { return Get(name, Environment.GetEnvironmentVariable); }

        /// <summary>The OBDEDOR_ name, then the legacy one.</summary>
        internal static string Get(string name, Func<string, string> read)
        {
            string alias = AliasOf(name);
            if (alias != null)
            {
                string value = read(alias);
                // An empty OBDEDOR_ value counts as unset, so it falls back to the legacy name
                // instead of hiding it.
                if (value != null && value.Length > 0) return value;
            }
            return read(name);
        }

        /// <summary>
        /// Sets or clears a variable and removes its OBDEDOR_ twin, so the twin cannot override it.
        /// </summary>
        public static void Set(StringDictionary environment, string name, string value)
        {
            if (value == null) environment.Remove(name);
            else environment[name] = value;

            string alias = AliasOf(name);
            // Get reads the twin first, so it is removed here; otherwise a stale twin would win
            // over the value just set.
            if (alias != null) environment.Remove(alias);
        }

        /// <summary>The same rule for a generic dictionary.</summary>
        public static void Set(System.Collections.Generic.IDictionary<string, string> environment, string name, string value)
        {
            if (value == null) environment.Remove(name);
            else environment[name] = value;

            string alias = AliasOf(name);
            if (alias != null) environment.Remove(alias);
        }

        /// <summary>
        /// The same rule for the process environment.
        /// </summary>
        public static void SetProcess(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);

            string alias = AliasOf(name);
            // Setting the twin to null removes it from the process environment.
            if (alias != null) Environment.SetEnvironmentVariable(alias, null);
        }

        /// <summary>
        /// Legacy names that a OBDEDOR_ twin with a different value overrides. Identical pairs are
        /// not reported.
        /// </summary>
        public static List<string> Conflicts()
        {
            List<string> conflicts = new List<string>();
            try
            {
                foreach (System.Collections.DictionaryEntry e in Environment.GetEnvironmentVariables())
                {
                    string name = e.Key as string;
                    if (name == null) continue;

                    string alias = AliasOf(name);
                    if (alias == null) continue;

                    string current = Environment.GetEnvironmentVariable(alias);
                    // An empty twin does not win in Get, so it is not reported as a conflict.
                    if (current == null || current.Length == 0) continue;

                    // Values are compared case-sensitively, so a difference in case alone is
                    // reported as a conflict.
                    if (!string.Equals(current, e.Value as string, StringComparison.Ordinal))
                        conflicts.Add(alias + " (wins over " + name + ")");
                }
            }
            catch (Exception) { }

            conflicts.Sort(StringComparer.OrdinalIgnoreCase);
            return conflicts;
        }
    }

    /// <summary>
    /// The product's own process and exe name, and the name of the product it replaced.
    /// </summary>
    public static class ProgramNames
    {
        public const string ProcessName = "MibeTia";

        /// <summary>
        /// The previous product's process name.
        /// </summary>
        public const string OldProcessName = "TeklaMcpServer";

        public const string ExeFileName = ProcessName + ".exe";

        /// <summary>Which of the two products a file name belongs to (".exe" optional, case-insensitive).</summary>
        public static bool IsProgramExe(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            string name = Path.GetFileName(fileName);
            // ".exe" is removed only once and ignores case; a folder path is reduced to its file
            // name first.
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);
            return AllProcessNames.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Our own executable's path, or null if it cannot be read. It is this assembly's file: under Mono the
        /// process's main module is the runtime, not the exe.
        /// </summary>
        public static string CurrentExePath
        {
            get
            {
                string path = typeof(ProgramNames).Assembly.Location;
                return string.IsNullOrEmpty(path) ? null : path;
            }
        }

        /// <summary>
        /// The file name of the exe currently running. Falls back to ExeFileName when the path
        /// cannot be read.
        /// </summary>
        public static string CurrentExeFileName
        {
            get
            {
                string path = CurrentExePath;
                return path == null ? ExeFileName : Path.GetFileName(path);
            }
        }

        /// <summary>
        /// Both products' process names, this product's first.
        /// </summary>
        public static readonly IReadOnlyList<string> AllProcessNames = new[] { ProcessName, OldProcessName };
    }
}
