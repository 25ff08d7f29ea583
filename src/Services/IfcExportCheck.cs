using System.Text;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Services;

/// <summary>
/// Reads a Tekla IFC export far enough to check the globally unique ids of its entities and the names of its
/// IfcProject, IfcSite, IfcBuilding and IfcBuildingStorey.
/// </summary>
/// <remarks>
/// Read-only. A statement is reassembled across the lines it spans before anything is read from it.
/// </remarks>
internal static class IfcExportCheck
{
    /// <summary>The 64 characters of an IFC compressed GUID.</summary>
    private const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    /// <summary>Writes a Guid the way it appears in a .ifc file: sixteen bytes, reversed in their first three fields, as 22 characters.</summary>
    public static string Compress(Guid guid)
    {
        var b = guid.ToByteArray();
        // The first three Guid fields are stored little-endian by ToByteArray, so they are
        // reversed back into the big-endian order that IFC ids are encoded from.
        var reversed = new byte[] { b[3], b[2], b[1], b[0], b[5], b[4], b[7], b[6], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15] };
        ulong high = 0, low = 0;
        for (var i = 0; i < 8; i++) { high = (high << 8) | reversed[i]; low = (low << 8) | reversed[i + 8]; }

        var chars = new char[22];
        // 22 six-bit digits cover 132 bits, so the top digit carries only the 2 highest of the 128
        // bits and is 0 to 3.
        for (var pos = 21; pos >= 0; pos--)
        {
            chars[pos] = Chars[(int)(low & 63)];
            // Each step moves the lowest 6 bits of high into the top of low, so the two halves
            // shift as one 128-bit number.
            low = (low >> 6) | (high << 58);
            high >>= 6;
        }

        return new string(chars);
    }

    /// <summary>
    /// Reads every id-carrying entity of a written .ifc file, once: its id to the entity type, and for the
    /// project, site, building and storeys, each Name attribute's value with doubled apostrophes undone
    /// (empty when the Name is unset).
    /// </summary>
    public static (Dictionary<string, string> OwnerById, Dictionary<string, List<string>> Names) Read(string path)
    {
        var ownerById = new Dictionary<string, string>(StringComparer.Ordinal);
        var names = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        foreach (var statement in ReadStatements(path))
        {
            var m = Entity.Match(statement);
            if (!m.Success) continue;
            var type = m.Groups[1].Value;
            // A repeated id keeps the type of its last statement; the names list, by contrast,
            // gains a value for every match.
            ownerById[m.Groups[2].Value] = type;
            if (type is not ("IFCPROJECT" or "IFCSITE" or "IFCBUILDING" or "IFCBUILDINGSTOREY")) continue;
            if (!names.TryGetValue(type, out var found)) names[type] = found = [];
            // A '$' name fails to match group 3, so an unset Name is recorded as empty rather than
            // left out, which keeps one value for every entity of these types.
            found.Add(m.Groups[3].Success ? m.Groups[3].Value.Replace("''", "'") : string.Empty);
        }

        return (ownerById, names);
    }

    /// <summary>
    /// Each statement of the file as one string, joined across the lines it spans. A statement ends at the line
    /// whose content ends with a semicolon; a tail that never does is not returned.
    /// </summary>
    private static IEnumerable<string> ReadStatements(string path)
    {
        var current = new StringBuilder();
        foreach (var line in SharedFileRead.ReadLines(path))
        {
            // Lines are joined with nothing between them, so a quoted value that runs across a
            // line break loses that break.
            current.Append(line);
            if (line.TrimEnd().EndsWith(";", StringComparison.Ordinal))
            {
                yield return current.ToString();
                current.Clear();
            }
        }
    }

    /// <summary>
    /// The id is only accepted as exactly 22 characters from the compressed-GUID alphabet, and the
    /// skipped second attribute may not contain a comma, so anything else in that slot makes the
    /// statement fail to match.
    /// </summary>
    private static readonly Regex Entity = new(@"=\s*(IFC[A-Z0-9]+)\(\s*'([0-9A-Za-z_$]{22})'\s*,\s*[^,]*,\s*(?:'((?:[^']|'')*)'|\$)", RegexOptions.Compiled);
}
