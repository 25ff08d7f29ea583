/*
 * Picks the Tekla Structures bin folder by trying sources in a fixed order and returning the first
 * hit: the environment value, the config value, folders of running TeklaStructures.exe processes,
 * then 2026.x folders under the usual install roots. An explicit value only needs to be an
 * existing directory, while a discovered folder must also contain the marker assembly. A shared
 * notes list records why each source was skipped and is returned in the Result with the chosen
 * path and its source label.
 */
using System.Linq;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Config {
    /// <summary>Resolves the Tekla installation folder the server will load.</summary>
    internal static class TeklaInstallLocator
    {
        // Marker that makes a folder a real TS bin folder. Avoids matching lookalikes like
        // "...\Tekla Structures\2026.0\bin" without any build (exe / dev terminal).
        private const string MarkerFile = "Tekla.Structures.Model.dll";

        /// <summary>Picks the bin folder to synthesize the TS_DOTNET_* variables from.</summary>
        public static Result Resolve(string environmentValue, string configuredValue) {
            // Every step adds to this list, including the running-process lookup, so the caller
            // sees the skip reasons even when a later source succeeds.
            var notes = new System.Collections.Generic.List<string>();

            foreach (var (pathValue, sourceLabel) in new[] {
                (environmentValue, "environment"),      // 1. explicit environment variable
                (configuredValue, "config.json"),       // 2. teklaBinPath in config.json
            }) {
                // A leftover placeholder such as "${TEKLA_BIN}" gets a note, while a blank value
                // is skipped silently.
                if (IsUnset(pathValue)) {
                    if (!string.IsNullOrWhiteSpace(pathValue))
                        notes.Add($"teklaBinPath from {sourceLabel} ('{pathValue}') is an unfilled placeholder and was ignored.");
                    continue;
                }
                // The value is trimmed, then environment references are expanded, so "
                // %ProgramW6432%\Tekla\bin " becomes a real path before the existence check.
                var candidate = System.Environment.ExpandEnvironmentVariables(pathValue.Trim());
                if (System.IO.Directory.Exists(candidate))
                    return new Result(candidate, sourceLabel, notes);
                notes.Add($"teklaBinPath from {sourceLabel} ('{pathValue}') does not exist and was ignored.");
            }

            // 3. A running TeklaStructures.exe -> its folder.
            foreach (var folder in RunningTeklaFolders(notes))
                if (IsBinFolder(folder))
                    return new Result(folder, "running Tekla Structures", notes);

            // 4. The usual install folders, newest 2026.x first.
            foreach (var folder in InstallFolderCandidates())
                if (IsBinFolder(folder))
                    return new Result(folder, "install folder", notes);

            notes.Add("No Tekla Structures 2026 installation was detected: no TeklaStructures.exe is running and none of the usual install folders exists.");
            // Path is null here, so callers must check it before use.
            return new Result(null, "none", notes);
        }

        // Empty, or an unresolved "${...}" leftover.
        private static bool IsUnset(string value) =>
            string.IsNullOrWhiteSpace(value)
            || value.IndexOf("${", System.StringComparison.Ordinal) >= 0;

        internal static bool IsBinFolder(string folder) {
            // Path.Combine can throw on a null or malformed folder string, and such input counts
            // as not a bin folder instead of stopping the search.
            try { return System.IO.File.Exists(System.IO.Path.Combine(folder, MarkerFile)); }
            catch (System.Exception) { return false; }
        }

        /// <summary>
        /// ToList runs the process query at once, so its notes are recorded before any folder is
        /// tested. Distinct keeps one entry, ignoring case, when several processes share a folder.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> RunningTeklaFolders(System.Collections.Generic.List<string> notes) =>
            TeklaVersionBinding.ReadRunningTekla(notes)
                .Where(f => !string.IsNullOrEmpty(f.Path))
                .Select(f => System.IO.Path.GetDirectoryName(f.Path))
                .Where(f => !string.IsNullOrEmpty(f))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

        // "%ProgramW6432%\Tekla Structures", then C:\TeklaStructures, newest 2026.x folder
        // first, each yielding its bin subfolder.
        private static System.Collections.Generic.IEnumerable<string> InstallFolderCandidates() {
            var roots = new System.Collections.Generic.List<string>();
            // The ProgramW6432 value is used first, and the special Program Files folder only when
            // that lookup yields null.
            var pf = EnvVars.Get("ProgramW6432") ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrEmpty(pf)) roots.Add(System.IO.Path.Combine(pf, "Tekla Structures"));
            var sysDrive = EnvVars.Get("SystemDrive");
            // If SystemDrive is unset, the root defaults to C:\TeklaStructures.
            roots.Add((string.IsNullOrEmpty(sysDrive) ? "C:" : sysDrive) + "\\TeklaStructures");

            foreach (var root in roots) {
                System.Collections.Generic.IEnumerable<string> versionDirs;
                try {
                    // 2026.0, 2026.0.2, ... -> descending so 2026.1 wins over 2026.0.
                    versionDirs = System.IO.Directory.Exists(root)
                        ? System.IO.Directory.GetDirectories(root, "2026*")
                        : System.Array.Empty<string>();
                } catch (System.Exception) { versionDirs = System.Array.Empty<string>(); }

                // A descending ordinal sort puts 2026.1 before 2026.0.2, and 2026.0.2 before
                // 2026.0. Results are yielded lazily, so scanning stops once Resolve accepts a
                // candidate.
                foreach (var dir in versionDirs.OrderByDescending(v => v, System.StringComparer.OrdinalIgnoreCase))
                    yield return System.IO.Path.Combine(dir, "bin");
            }
        }

        public sealed record Result(string Path, string Source, System.Collections.Generic.IReadOnlyList<string> Notes);
    }
}
