using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TeklaMcpServer.Semantic;

/// <summary>What a catalogue build read: the attributes, the files they came from, and counts.</summary>
public sealed record AttributeCatalogResult(
    IReadOnlyList<TeklaAttribute> Attributes,
    IReadOnlyList<string> Files,
    long ElapsedMs,
    int LabelledCount,
    string LabelFile,
    IReadOnlyDictionary<string, int> LabelSuffixes,
    int DescribedCount,
    IReadOnlyList<string> UnmatchedDescriptions,
    IReadOnlyList<string> ObjectTypes);

/// <summary>
/// Builds the attribute catalogue: the attributes of the given attribute files, then those of the
/// installation's own definition files (<c>attributes/*.def</c> under the bin folder), one a line as
/// <c>NAME;data type;unit type;unit;object types (comma separated);label</c> (a line starting with
/// # is a comment; a later definition of a name replaces an earlier one), each captioned from the installation's
/// label file (<c>attributes/labels.txt</c>: <c>NAME=caption</c> a line) before its own label column;
/// then every attribute the program describes itself (<see cref="AttributeDescriptions"/>), each with
/// its written description.
/// </summary>
public sealed class AttributeCatalog
{
    public AttributeCatalogResult Build(string binPath, IReadOnlyList<string> attributeFiles)
    {
        var watch = Stopwatch.StartNew();
        var rows = new Dictionary<string, TeklaAttribute>(StringComparer.OrdinalIgnoreCase);
        var files = new List<string>();
        string folder = string.IsNullOrWhiteSpace(binPath) ? null : Path.Combine(binPath.Trim(), "attributes");
        bool installed = folder != null && Directory.Exists(folder);
        string labelFile = installed && File.Exists(Path.Combine(folder, "labels.txt")) ? Path.Combine(folder, "labels.txt") : null;
        var captions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in labelFile == null ? Array.Empty<string>() : File.ReadAllLines(labelFile))
        {
            int equals = line.IndexOf('=');
            if (equals > 0 && !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
            {
                captions[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }
        var definitions = installed ? Directory.GetFiles(folder, "*.def").OrderBy(f => f, StringComparer.OrdinalIgnoreCase) : Enumerable.Empty<string>();
        foreach (string file in (attributeFiles ?? Array.Empty<string>()).Concat(definitions))
        {
            if (!File.Exists(file))
            {
                continue;
            }
            files.Add(file);
            foreach (string line in File.ReadAllLines(file))
            {
                string[] cells = line.Split(';');
                if (line.TrimStart().StartsWith("#", StringComparison.Ordinal) || cells[0].Trim().Length == 0 || rows.ContainsKey(cells[0].Trim()))
                {
                    continue;
                }
                string Cell(int i) => i < cells.Length ? cells[i].Trim() : string.Empty;
                var types = Cell(4).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList();
                rows[Cell(0)] = new TeklaAttribute(Cell(0), Cell(1), Cell(2), Cell(3), types, captions.TryGetValue(Cell(0), out string caption) ? caption : Cell(5), string.Empty, file);
            }
        }
        int described = 0;
        foreach (var pair in AttributeDescriptions.ByName)
        {
            described++;
            rows[pair.Key] = rows.TryGetValue(pair.Key, out var row)
                ? row with { Description = pair.Value }
                : new TeklaAttribute(pair.Key, string.Empty, string.Empty, string.Empty, Array.Empty<string>(), string.Empty, pair.Value, "described");
        }
        var attributes = rows.Values.OrderBy(a => a.Name, StringComparer.Ordinal).ToList();
        return new AttributeCatalogResult(
            attributes,
            files,
            watch.ElapsedMilliseconds,
            attributes.Count(a => a.Label.Length > 0),
            labelFile,
            new Dictionary<string, int>(),
            described,
            Array.Empty<string>(),
            attributes.SelectMany(a => a.ObjectTypes).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.Ordinal).ToList());
    }
}
