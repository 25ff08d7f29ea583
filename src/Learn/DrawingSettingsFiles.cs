using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Learn;

/// <summary>
/// A reader of the drawing and view settings files in a model's <c>attributes</c> folder (no Tekla API).
/// The files hold "key value" lines, so the keys are parsed rather than read by position. Text and
/// numbers arrive as the file stores them. <c>.vi</c> is a view settings file.
/// </summary>
public static class DrawingSettingsFiles
{
    /// <summary>
    /// Extensions are matched without regard to case, so ".AD" and ".ad" are the same kind. ".vi"
    /// is absent here and is tested on its own in Read.
    /// </summary>
    private static readonly Dictionary<string, string> DrawingKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".ad"] = "assembly",
        [".wd"] = "part",
        [".gd"] = "GA",
        [".cud"] = "castUnit",
        [".md"] = "multi",
    };

    /// <summary>Names for views whose name is empty in the view list, by view code.</summary>
    private static readonly Dictionary<string, string> ViewCodes = new(StringComparer.Ordinal)
    {
        ["1"] = "Front view",
        ["2"] = "Top view",
        ["3"] = "Back view",
        ["4"] = "Bottom view",
        ["16"] = "3D view",
    };

    /// <summary>Reads all drawing settings files; one that cannot be read becomes an entry with a problem, not a failure.</summary>
    public static List<DrawingSettingsFile> Read(string modelFolder)
    {
        // The list is always returned, never null; a model with no attributes folder gives an
        // empty list.
        var files = new List<DrawingSettingsFile>();
        var attributes = Path.Combine(modelFolder, "attributes");
        if (!Directory.Exists(attributes))
        {
            return files;
        }
        // Files are sorted by name, ignoring case, so the order of the result does not depend on
        // the order the file system lists them in.
        foreach (var path in Directory.GetFiles(attributes)
                     .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            var extension = Path.GetExtension(path);
            var view = string.Equals(extension, ".vi", StringComparison.OrdinalIgnoreCase);
            if (!view && !DrawingKinds.ContainsKey(extension))
            {
                continue;
            }
            try
            {
                // The kind is looked up only after the extension test above, so the indexer cannot
                // throw here.
                files.Add(Parse(
                    Path.GetFileName(path),
                    File.ReadAllBytes(path),
                    view ? "view" : DrawingKinds[extension]));
            }
            catch (Exception ex) when (IsFileProblem(ex))
            {
                // Only file and access errors are caught. A parse error from a bad "encoding"
                // header is not one of them and still escapes.
                files.Add(new DrawingSettingsFile
                {
                    File = Path.GetFileName(path),
                    Kind = view ? "view" : DrawingKinds[extension],
                    Problem = "not readable: " + ex.Message,
                });
            }
        }
        return files;
    }

    /// <summary>Reads one file's bytes; settings that are not there come out unset, never guessed.</summary>
    public static DrawingSettingsFile Parse(string fileName, byte[] bytes, string kind)
    {
        var keys = Keys(bytes);
        var read = new DrawingSettingsFile
        {
            File = fileName,
            Kind = kind,
            Description = Text(keys, "description"),
        };

        if (kind == "view")
        {
            read.ViewScale = Number(keys, "view_scale");
            read.SectionMinDistance = Number(keys, "cut_min_dist");
            return read;
        }

        // A drawing file with no layout key gets no sheet figures at all, not partial ones.
        // view_scale marks a view file saved under a drawing extension.
        if (!keys.ContainsKey("dl.layout"))
        {
            read.Problem = keys.ContainsKey("view_scale") ? "holds view settings, not drawing settings" : "holds no drawing layout";
            return read;
        }
        read.Layout = Text(keys, "dl.layout");
        read.SheetWidth = Number(keys, "dl.width");
        read.SheetHeight = Number(keys, "dl.height");
        // Search mode 0 reads as automatic sizing, and any other number as a fixed size. A missing
        // or non-numeric value stays null and is never taken as false.
        read.AutoSize = Number(keys, "dl.size_searching_mode") is { } sizeSearch ? sizeSearch == 0 : null;
        read.AutoScale = Number(keys, "dl.autoscale") is { } auto ? auto != 0 : null;
        read.ViewScales = Text(keys, "dl.view_scales")?.Trim();
        read.SectionScales = Text(keys, "dl.cut_scales")?.Trim();
        read.Views = ViewList(Text(keys, "dv.aDrawingViews"));
        return read;
    }

    /// <summary>dv.aDrawingViews as a list, four items to a view: code, created, name, scale.</summary>
    public static List<string>? ViewList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var items = value.Split(',');
        var views = new List<string>();
        // Only whole groups of four are read; a trailing group with fewer items is dropped. For
        // example, 10 items give two views and the last two items are ignored.
        for (var i = 0; i + 3 < items.Length; i += 4)
        {
            var name = items[i + 2].Trim();
            if (name.Length == 0)
            {
                // Codes that are not in the table, and views with an empty name, are reported as
                // "section".
                name = ViewCodes.TryGetValue(items[i].Trim(), out var code) ? code : "section";
            }
            var created = items[i + 1].Trim();
            // Each view becomes, for example, "Front view (1:20)", or "Front view (1:20, not
            // created)" when its created flag is exactly "0".
            views.Add(name + " (" + items[i + 3].Trim() + (created == "0" ? ", not created" : string.Empty) + ")");
        }
        return views;
    }

    /// <summary>All "key value" lines, first occurrence kept.</summary>
    internal static Dictionary<string, string> Keys(byte[] bytes)
    {
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in Decode(bytes).Split('\n'))
        {
            // Lines may end in CRLF or be padded with NULs, so both are trimmed before the key is
            // split off.
            var line = raw.Trim('\r', '\0', ' ');
            var space = line.IndexOf(' ');
            // A line with no space, or one that starts with a space after trimming, is not a key.
            // Repeated keys keep the first value.
            if (space > 0 && !keys.ContainsKey(line.Substring(0, space)))
            {
                keys[line.Substring(0, space)] = line.Substring(space + 1);
            }
        }
        return keys;
    }

    /// <summary>Decodes with the code page an "encoding" header declares, else 1252; falls back to 1252 when that code page is not available.</summary>
    private static string Decode(byte[] bytes)
    {
        var encoding = 1252;
        // Only the first 40 bytes are checked, and the header must start the file. An overlong
        // digit run makes int.Parse throw OverflowException, which nothing here catches.
        var declared = Regex.Match(Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 40)), @"^encoding (\d+)", RegexOptions.CultureInvariant);
        if (declared.Success)
        {
            encoding = int.Parse(declared.Groups[1].Value, CultureInfo.InvariantCulture);
        }
        try
        {
            return Encoding.GetEncoding(encoding).GetString(bytes);
        }
        catch (Exception ex) when (IsEncodingProblem(ex))
        {
            // An unknown or unsupported code page number falls back to 1252 rather than failing
            // the read.
            return Encoding.GetEncoding(1252).GetString(bytes);
        }
    }

    /// <summary>A quoted text value, quotation marks off; null when the key is not there.</summary>
    internal static string? Text(IReadOnlyDictionary<string, string> keys, string key)
    {
        if (!keys.TryGetValue(key, out var value))
        {
            return null;
        }
        value = value.Trim();
        // Both quotes must be present, so a lone '"' or a value quoted on only one side is
        // returned unchanged.
        return value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"'
            ? value.Substring(1, value.Length - 2)
            : value;
    }

    /// <summary>A number as the file stores it; null when the key is not there or not a number.</summary>
    internal static double? Number(IReadOnlyDictionary<string, string> keys, string key)
        => keys.TryGetValue(key, out var value)
           && double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
              ? number
              : null;

    /// <summary>Whether an exception comes from a file that cannot be read.</summary>
    internal static bool IsFileProblem(Exception ex)
        => ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is SecurityException;

    /// <summary>Whether an exception comes from a code page that is not available.</summary>
    private static bool IsEncodingProblem(Exception ex)
        => ex is ArgumentException || ex is NotSupportedException;
}
