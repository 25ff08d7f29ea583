using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services;

/// <summary>
/// Finds where the Tekla assemblies are installed and which of them are present.
/// </summary>
internal static class TeklaInstalledAssemblies
{
    public const string Net48RuntimeFolder = "Net48Runtime";
    public const string OnlineReference = "https://developer.tekla.com/doc/tekla-structures/2026/tekla-structures-64304";

    /// <returns>The chosen install's bin folder, or the runtime's own bin path when no
    /// install holding the model assembly was found.</returns>
    public static string? BinFolder()
    {
        // The bin folder the running Tekla reports wins when it holds the model assembly;
        // otherwise the configured bin path, then the located install.
        string? bin = TeklaRuntimeDiagnostics.TeklaBinPathValid ? TeklaRuntimeDiagnostics.TeklaBinPath : null;
        // A reported path is used only if it is valid and holds Tekla.Structures.Model.dll.
        if (HoldsTekla(bin)) return bin;

        // The configured path is tried first, then null, which lets the locator find an install by
        // itself.
        foreach (string? source in new[] { EnvVars.Get("TEKLA_MCP_TEKLA_BIN_PATH"), null })
        {
            try
            {
                // Any failure to resolve is caught, so this method never throws from here.
                string path = TeklaInstallLocator.Resolve(source, null).Path;
                if (HoldsTekla(path)) return path;
            }
            catch (Exception)
            {
                // no launcher / no install - keep what we have
            }
        }

        // May be null, or a folder without the model assembly, when nothing better was found.
        return bin;
    }

    /// <summary>Whether the folder holds the Tekla model assembly.</summary>
    private static bool HoldsTekla(string? bin) => !string.IsNullOrEmpty(bin) && File.Exists(Path.Combine(bin, "Tekla.Structures.Model.dll"));

    /// <remarks>Order matters: the bin folder is searched before its <c>Net48Runtime</c>
    /// subfolder, so the first match wins.</remarks>
    public static IReadOnlyList<string> Folders(string? bin)
    {
        // A missing folder gives an empty list, so Find returns null and FindAll returns nothing.
        if (string.IsNullOrEmpty(bin) || !Directory.Exists(bin)) return Array.Empty<string>();
        string runtime = Path.Combine(bin, Net48RuntimeFolder);
        return Directory.Exists(runtime) ? new[] { bin, runtime } : new[] { bin };
    }

    public static string? Find(string? bin, string name)
        => Folders(bin).Select(folder => Path.Combine(folder, $"{name}.dll")).FirstOrDefault(File.Exists);

    public static Dictionary<string, string> FindAll(string? bin, IEnumerable<string> names)
    {
        // Keys ignore case. A name listed twice keeps one entry, found again under the same path.
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (string name in names)
        {
            string? path = Find(bin, name);
            if (path is not null) found[name] = path;
        }

        return found;
    }

    /// <remarks>Only the documentation files that exist beside their assemblies.</remarks>
    public static List<string> DocumentationFiles(IEnumerable<string> assemblyFiles)
        => assemblyFiles
            .Select(file => Path.ChangeExtension(file, ".xml"))
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
