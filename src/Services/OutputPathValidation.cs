using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services;

/// <summary>
/// The checks on the files and folders that a call writes to: absolute paths, plain file names, the
/// kinds of output file, the export scope, and whether a write really reached the disk.
/// </summary>
internal static class OutputPathValidation
{
    private static readonly string[] ReportExtensions = [".xsr", ".txt", ".csv", ".htm", ".html", ".xml", ".rpt"];
    private static readonly string[] IfcExtensions = [".ifc", ".ifczip"];
    private static readonly char[] InvalidNameChars = "<>:\"/\\|?*".ToCharArray();

    /// <summary>A path given as absolute (a drive path, a network path, or rooted), returned in full.</summary>
    public static string RequireAbsolute(string path, string parameter)
    {
        var trimmed = (path ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            throw new ArgumentException(parameter + " is required (an absolute path).");
        if (Regex.IsMatch(trimmed, @"^[A-Za-z]:[\\/]") || trimmed.StartsWith(@"\\", StringComparison.Ordinal))
            return Path.DirectorySeparatorChar == '\\' ? Path.GetFullPath(trimmed) : trimmed;
        if (!Path.IsPathRooted(trimmed) || trimmed.StartsWith(@"\", StringComparison.Ordinal) && Path.DirectorySeparatorChar == '\\')
            throw new ArgumentException(parameter + " must be an absolute path (for example C:\\Exports\\file), not '" + path + "'.");
        return Path.GetFullPath(trimmed);
    }

    /// <summary>A name that is one plain file name: no folder, no "..", no character a file name cannot hold.</summary>
    public static string RequireSimpleFileName(string name, string parameter)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0 || trimmed == "." || trimmed == ".." || trimmed.Contains("..")
            || trimmed.IndexOfAny(InvalidNameChars) >= 0 || trimmed.Any(char.IsControl))
            throw new ArgumentException(parameter + " must be a plain file name without a folder, '..' or any of " + new string(InvalidNameChars) + ", not '" + name + "'.");
        return trimmed;
    }

    /// <summary>A file name made safe: characters a file name cannot hold become '_'; null when nothing usable is left.</summary>
    public static string? SanitizeFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var chars = name!.Select(c => Array.IndexOf(InvalidNameChars, c) >= 0 || char.IsControl(c) ? '_' : c).ToArray();
        var clean = new string(chars).Trim().TrimEnd('.').Trim();
        return clean.Length == 0 || clean.All(c => c == '_' || c == '.') ? null : clean;
    }

    /// <summary>Whether a path lies inside a folder (or is the folder), compared in full and ignoring case.</summary>
    public static bool IsUnderFolder(string path, string folder)
    {
        var full = Path.GetFullPath(path).TrimEnd('\\', '/');
        var root = Path.GetFullPath(folder).TrimEnd('\\', '/');
        return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The export scope: all (the default) or selected, and the extra values a kind allows.</summary>
    public static string NormalizeScope(string? scope, params string[] extra)
    {
        if (string.IsNullOrWhiteSpace(scope)) return "all";
        var allowed = new[] { "all", "selected" }.Concat(extra).ToList();
        return allowed.FirstOrDefault(a => string.Equals(a, scope!.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("scope must be " + string.Join(", ", allowed.Take(allowed.Count - 1)) + " or " + allowed.Last() + ", not '" + scope + "'.");
    }

    /// <summary>An absolute .ifc or .ifcZip path; an existing file only with overwrite.</summary>
    public static string RequireIfcOutputFile(string outputFile, bool overwrite)
        => RequireOutputFile(outputFile, overwrite, IfcExtensions, "outputFile");

    /// <summary>An absolute report path of a kind Tekla writes; an existing file only with overwrite.</summary>
    public static string RequireReportOutputFile(string outputFile, bool overwrite)
        => RequireOutputFile(outputFile, overwrite, ReportExtensions, "outputFile");

    private static string RequireOutputFile(string outputFile, bool overwrite, string[] extensions, string parameter)
    {
        var path = RequireAbsolute(outputFile, parameter);
        OutputPathPolicy.RequireUncAllowed(path, parameter);
        var extension = Path.GetExtension(path);
        if (!extensions.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException(parameter + " must end in " + string.Join(", ", extensions) + ", not '" + extension + "'.");
        if (File.Exists(path) && !overwrite)
            throw new ArgumentException(parameter + " '" + path + "' already exists; pass overwrite=true to replace it.");
        return path;
    }

    /// <summary>The file as it is now.</summary>
    public static OutputFileSnapshot Snapshot(string path)
    {
        var info = new FileInfo(path);
        return info.Exists
            ? new OutputFileSnapshot(path, true, info.LastWriteTimeUtc, info.Length)
            : new OutputFileSnapshot(path, false, DateTime.MinValue, 0);
    }

    /// <summary>What happened to the file since the snapshot.</summary>
    public static OutputFileChange DescribeChange(OutputFileSnapshot before)
    {
        var now = Snapshot(before.Path);
        if (!now.Existed) return new OutputFileChange(false, false, false);
        var changed = !before.Existed || now.Length != before.Length || now.LastWriteUtc != before.LastWriteUtc;
        return new OutputFileChange(true, changed, !before.Existed);
    }
}
