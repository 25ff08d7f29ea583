using System;
using System.Globalization;
using System.IO;

namespace TeklaMcpServer.Services;

/// <summary>
/// The settings files of a component (named parameter value-sets). Pure string rules.
/// </summary>
public static class ComponentSettingsFiles
{
    /// <summary>
    /// The file pattern of one kind of settings file: its own extension when it has one
    /// (<c>achief_settings</c> gives <c>*.achief_settings</c>), otherwise <c>*.j&lt;n&gt;</c> for
    /// number <c>n</c>. Null when there is no extension and the number is <c>-1</c>.
    /// </summary>
    public static string? Pattern(int number, string? extension)
    {
        // Leading dots and stars are dropped, so ".achief_settings" and "*.achief_settings" give
        // the same pattern.
        var own = (extension ?? string.Empty).Trim().TrimStart('.', '*');
        if (own.Length > 0)
        {
            return $"*.{own}";
        }

        // -1 marks that there is no number; other values, even negative ones, still give a
        // pattern, e.g. 3 gives "*.j3".
        return number == -1
            ? null
            : "*.j" + number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The settings name of one file: its name without the pattern it matched.</summary>
    public static string SettingName(string fileName, string pattern)
    {
        var name = Path.GetFileName(fileName);
        var suffix = pattern.StartsWith("*", StringComparison.Ordinal) ? pattern.Substring(1) : pattern;
        // The name must be longer than the suffix, so a file named only ".j3" falls back to
        // dropping its extension instead of giving an empty name.
        return suffix.Length > 0 && name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - suffix.Length)
            : Path.GetFileNameWithoutExtension(name);
    }
}
