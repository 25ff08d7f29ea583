using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services.OfficeCatalog;

/// <summary>The kinds of entry an office catalog keeps, one folder each.</summary>
public static class OfficeCatalogKinds
{
    public const string Materials = "materials";
    public const string Shapes = "shapes";
    public const string Profiles = "profiles";
    public const string BoltStandards = "boltStandards";

    public static readonly IReadOnlyList<string> All = [Materials, Shapes, Profiles, BoltStandards];

    /// <summary>The kind as the catalog spells it (any case, singular or plural, spaces, dashes or
    /// underscores between the words); null for a word that is no kind.</summary>
    public static string? Normalize(string kind)
    {
        var key = new string((kind ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        return All.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(k, key + "s", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>One entry of the kind, in words: material, shape, profile, bolt standard.</summary>
    public static string Singular(string kind) => kind switch
    {
        Materials => "material",
        Shapes => "shape",
        Profiles => "profile",
        BoltStandards => "bolt standard",
        _ => kind,
    };
}

/// <summary>The rules for entry names and the file names an entry lists.</summary>
public static class OfficeCatalogNames
{
    /// <summary>The longest name an entry may have.</summary>
    public const int MaxLength = 80;

    /// <summary>Why a name cannot be an entry name of the kind, or null when it can. The name
    /// becomes a folder and a native file name, so it must be one line of plain file-name
    /// characters.</summary>
    public static string? Problem(string? name, string kind)
    {
        var singular = OfficeCatalogKinds.Singular(kind);
        if (string.IsNullOrWhiteSpace(name))
            return "the " + singular + " name is empty";
        var trimmed = name!.Trim();
        if (trimmed.Length > MaxLength)
            return "the " + singular + " name '" + trimmed + "' is longer than " + MaxLength + " characters";
        if (trimmed == "." || trimmed == ".." || trimmed.EndsWith(".", StringComparison.Ordinal))
            return "the " + singular + " name '" + trimmed + "' cannot end with a dot";
        var bad = trimmed.Where(c => char.IsControl(c) || Array.IndexOf(InvalidChars, c) >= 0).Distinct().ToList();
        if (bad.Count > 0)
            return "the " + singular + " name '" + trimmed + "' holds " + string.Join(" ", bad.Select(c => char.IsControl(c) ? "a control character" : "'" + c + "'"))
                   + ", which a file name cannot hold";
        return null;
    }

    /// <summary>The folder an entry of this name is kept in: the trimmed name itself (names are
    /// checked by <see cref="Problem"/> before they are written).</summary>
    public static string FolderName(string name) => (name ?? string.Empty).Trim();

    /// <summary>Why a native file name listed by an entry does not point at a file directly inside
    /// the entry folder (a path, "..", an empty name), or null when it does.</summary>
    public static string? FileProblem(string file, string folder)
    {
        if (string.IsNullOrWhiteSpace(file))
            return "an empty file name";
        if (file.IndexOfAny(['/', '\\', ':']) >= 0 || file == "." || file == ".." || Path.IsPathRooted(file)
            || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(Path.Combine(folder, file)))?.TrimEnd('\\', '/'),
                Path.GetFullPath(folder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            return "the file name '" + file + "', which is not a file inside the entry folder";
        return null;
    }

    /// <summary>The characters Windows refuses in a file name, whatever machine this runs on.</summary>
    private static readonly char[] InvalidChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];
}

/// <summary>How entry.json, the approvals and the export manifest are written and read.</summary>
public static class OfficeCatalogJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}

/// <summary>Whether an entry may be used, as far as approval goes.</summary>
public enum OfficeCatalogApprovalState
{
    /// <summary>The entry's scope needs no approval.</summary>
    NotNeeded,
    /// <summary>Waiting for a person's approval.</summary>
    Pending,
    /// <summary>This exact revision and content is approved.</summary>
    Approved,
    /// <summary>An earlier revision or content was approved; this one is not.</summary>
    Changed,
}

/// <summary>What the check of an entry's native file found.</summary>
public enum OfficeCatalogContentVerdict
{
    /// <summary>The file was read and holds only what the entry says.</summary>
    Checked,
    /// <summary>The file could not be checked.</summary>
    Unchecked,
    /// <summary>The file holds something that must not be imported.</summary>
    Refused,
}
