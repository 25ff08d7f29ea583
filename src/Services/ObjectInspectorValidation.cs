/*
 * Checks and normalizes the raw arguments of an inspect call into an InspectRequest, throwing
 * ModelEditValidationException for the first rule broken. Validate checks ids, depth and
 * collection size first, then hands paths and report names to ValidatePaths and
 * ValidateReportProperties. Those trim entries, drop duplicates keeping first-seen order and
 * reject bad entries. A null list passes through as null, while an empty list is an error, so a
 * caller must either omit a list or give it content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services;

/// <summary>
/// Validation and normalization of an inspect request, kept free of any model
/// instance so that everything checkable without a model runs before it.
/// </summary>
public static class ObjectInspectorValidation
{
    /// <summary>
    /// Also passed by ObjectInspector.Inspect when it resolves ids.
    /// </summary>
    public const int MaxObjects = 20;
    public const int MaxPaths = 30;
    public const int MaxReportProperties = 50;
    /// <summary>
    /// DefaultDepth and DefaultMaxItems appear here only in error messages; Validate receives
    /// explicit values and only range-checks them.
    /// </summary>
    public const int DefaultDepth = 2;
    public const int MaxDepth = 4;
    public const int DefaultMaxItems = 20;
    public const int MaxMaxItems = 200;

    public const int MaxPathLength = 200;
    public const int MaxPathSegments = 8;
    public const int MaxReportNameLength = 100;

    /// <summary>
    /// One property-name segment: a letter or '_' first, then letters, digits or '_';
    /// 'ProfileString' matches, '2nd' and 'Profile-String' do not.
    /// </summary>
    private static readonly Regex Segment = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);

    public static InspectRequest Validate(
        IReadOnlyList<string>? guids,
        IReadOnlyList<string>? paths,
        int depth,
        IReadOnlyList<string>? reportProperties,
        bool includeUserProperties,
        int maxItemsPerCollection)
    {
        var normalizedGuids = ModelEditValidation.NormalizeGuidsOrSelection(guids, MaxObjects);
        // A null result passes unchecked; otherwise every id must satisfy
        // ModelEditValidation.IsWellFormedIdentifier.
        if (normalizedGuids != null)
        {
            foreach (var guid in normalizedGuids)
            {
                if (!ModelEditValidation.IsWellFormedIdentifier(guid))
                {
                    throw new ModelEditValidationException(
                        "'" + guid + "' is neither a well-formed GUID nor a Tekla object ID (a positive number, as Inquire shows).");
                }
            }
        }

        // Both ranges are inclusive, depth 1 to 4 and maxItemsPerCollection 1 to 200; zero and
        // negatives fail.
        if (depth is < 1 or > MaxDepth)
        {
            throw new ModelEditValidationException($"depth must be between 1 and {MaxDepth} (default {DefaultDepth}); got {depth}.");
        }

        if (maxItemsPerCollection is < 1 or > MaxMaxItems)
        {
            throw new ModelEditValidationException($"maxItemsPerCollection must be between 1 and {MaxMaxItems} (default {DefaultMaxItems}); got {maxItemsPerCollection}.");
        }

        // Paths are validated before report properties, so when both are invalid the path error is
        // the one thrown.
        return new InspectRequest(
            normalizedGuids,
            ValidatePaths(paths),
            depth,
            ValidateReportProperties(reportProperties),
            includeUserProperties,
            maxItemsPerCollection);
    }

    public static List<string>? ValidatePaths(IReadOnlyList<string>? paths)
    {
        if (paths == null)
        {
            return null;
        }

        if (paths.Count == 0)
        {
            throw new ModelEditValidationException(
                "paths was given as an empty list. Omit it to see the whole property tree, or list at least one path such as 'Position' or 'Profile.ProfileString'.");
        }

        // Counted as given, before trimming and duplicate removal, so 31 entries fail even if many
        // repeat.
        if (paths.Count > MaxPaths)
        {
            throw new ModelEditValidationException($"{paths.Count} paths exceeds the limit of {MaxPaths} per call; split the request.");
        }

        var normalized = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in paths)
        {
            // A null or whitespace-only entry becomes empty and is rejected by PathProblem as "is
            // empty.".
            var trimmed = (path ?? string.Empty).Trim();
            var problem = PathProblem(trimmed);
            if (problem != null)
            {
                throw new ModelEditValidationException("paths entry '" + path + "': " + problem);
            }

            // Duplicates are compared case-sensitively after trimming: ' Position ', 'Position'
            // and 'position' leave 'Position' and 'position'.
            if (seen.Add(trimmed))
            {
                normalized.Add(trimmed);
            }
        }

        return normalized;
    }

    /// <summary>
    /// Plain dot-separated property names only: no indexers ([0]), no method
    /// calls ((...)), and each segment letters, digits and '_' only.
    /// </summary>
    public static string? PathProblem(string path)
    {
        // Checks run in a fixed order and the first failure is returned; null means the path is
        // acceptable. 'Profile.ProfileString' passes with two segments, while 'a..b' fails on its
        // empty middle segment.
        if (path.Length == 0)
        {
            return "is empty.";
        }

        if (path.Length > MaxPathLength)
        {
            return $"is longer than {MaxPathLength} characters.";
        }

        if (path.IndexOf('[') >= 0 || path.IndexOf(']') >= 0)
        {
            return "has an indexer. Paths are dot-separated property names only; request the collection itself (e.g. 'Contour.ContourPoints') and read its items from the result.";
        }

        if (path.IndexOf('(') >= 0 || path.IndexOf(')') >= 0)
        {
            return "looks like a method call. Only properties are read, never methods.";
        }

        // Split keeps empty pieces, so stray dots surface as empty segments below; nine or more
        // segments fail before any segment is examined.
        var segments = path.Split('.');
        if (segments.Length > MaxPathSegments)
        {
            return $"has more than {MaxPathSegments} segments.";
        }

        foreach (var segment in segments)
        {
            if (segment.Length == 0)
            {
                return "has an empty segment (a leading, trailing or doubled '.').";
            }

            if (!Segment.IsMatch(segment))
            {
                return "segment '" + segment + "' is not a property name (letters, digits and '_' only, not starting with a digit).";
            }
        }

        return null;
    }

    /// <summary>
    /// Report names are taken verbatim apart from trimming; duplicates are
    /// dropped case-insensitively.
    /// </summary>
    public static List<string>? ValidateReportProperties(IReadOnlyList<string>? names)
    {
        if (names == null)
        {
            return null;
        }

        if (names.Count == 0)
        {
            throw new ModelEditValidationException(
                "reportProperties was given as an empty list. Omit it, or name at least one report property such as 'WEIGHT' or 'PROFILE_TYPE'.");
        }

        if (names.Count > MaxReportProperties)
        {
            throw new ModelEditValidationException($"{names.Count} reportProperties exceeds the limit of {MaxReportProperties} per call; split the request.");
        }

        var normalized = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            var trimmed = (name ?? string.Empty).Trim();
            // Unlike paths, any character except control characters is accepted, and the length
            // limit applies after trimming.
            if (trimmed.Length == 0 || trimmed.Length > MaxReportNameLength || trimmed.Any(char.IsControl))
            {
                throw new ModelEditValidationException(
                    $"reportProperties entry '{name}' is empty, longer than {MaxReportNameLength} characters or contains control characters.");
            }

            // Case-insensitive deduplication keeps the first spelling: 'WEIGHT' then 'weight'
            // leaves only 'WEIGHT'.
            if (seen.Add(trimmed))
            {
                normalized.Add(trimmed);
            }
        }

        return normalized;
    }
}

/// <summary>
/// Carries Validate's normalized values to ObjectInspector.Inspect; a null Paths makes InspectOne
/// describe the whole property tree, and a null ReportProperties reads none.
/// </summary>
public sealed record InspectRequest(
    List<string>? Guids,
    List<string>? Paths,
    int Depth,
    List<string>? ReportProperties,
    bool IncludeUserProperties,
    int MaxItemsPerCollection);
