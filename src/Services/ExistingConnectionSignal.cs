using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TeklaMcpServer.Services;

/// <summary>
/// How a connection builder says that the joint it was asked to build is connected already: the finds
/// at the site split into old connection material and members, the note that reports the old
/// material, and a watch that gathers those notes while a builder runs, so that a bulk run can tell a
/// joint that is already connected from one that failed.
/// </summary>
internal static class ExistingConnectionSignal
{
    private const int ShortLength = 240;

    private static readonly object Sync = new object();
    private static readonly List<Watcher> Open = new List<Watcher>();

    /// <summary>The lines noted while a watch is open.</summary>
    internal sealed class Watcher : IDisposable
    {
        private readonly List<string> _lines = new List<string>();

        public IReadOnlyList<string> Lines
        {
            get { lock (Sync) return _lines.ToList(); }
        }

        internal void Add(string line) => _lines.Add(line);

        public void Dispose()
        {
            lock (Sync) Open.Remove(this);
        }
    }

    /// <summary>Starts gathering the notes made until the watch is disposed.</summary>
    public static Watcher Watch()
    {
        var watcher = new Watcher();
        lock (Sync) Open.Add(watcher);
        return watcher;
    }

    /// <summary>
    /// The finds at a site: the old connection material (plates, bolts, welds of an earlier
    /// connection), and the members that only cross the space.
    /// </summary>
    public static (List<string> Existing, List<string> Members) Split(IEnumerable<SiteOccupant> found)
    {
        var list = found.ToList();
        return (list.Where(o => o.IsConnectionMaterial).Select(o => o.Description).ToList(),
            list.Where(o => !o.IsConnectionMaterial).Select(o => o.Description).ToList());
    }

    /// <summary>
    /// The note that the site holds an old connection, noted to every open watch; a warning where
    /// allowExisting lets the build go on.
    /// </summary>
    public static string Note(string text, bool allowExisting = false)
    {
        lock (Sync)
            foreach (var watcher in Open)
                watcher.Add(text);
        return allowExisting ? "WARNING: " + text : text;
    }

    /// <summary>The line for members that cross the planned part's space; a warning under allowExisting.</summary>
    public static string MemberLine(IReadOnlyList<string> members, string what, bool allowExisting) =>
        (allowExisting ? "WARNING: " : string.Empty)
        + "member(s) " + string.Join("; ", members.Distinct()) + " cross the space of the planned " + what
        + ": the " + what + " would run into them. Check the joint's members"
        + (allowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway.");

    /// <summary>Every problem line of a builder's answer, in the answer's own order, joints included.</summary>
    public static List<string> ProblemsOf(JsonNode? result)
    {
        var problems = new List<string>();
        Collect(result, problems);
        return problems;
    }

    /// <summary>Whether a failed answer failed only because the site was connected already.</summary>
    public static bool OnlyExisting(JsonNode? inner, IReadOnlyList<string> lines)
    {
        if (lines.Count == 0) return false;
        var problems = ProblemsOf(inner).Where(p => !p.StartsWith("WARNING", StringComparison.Ordinal)).ToList();
        return problems.Count > 0 && problems.All(p => lines.Contains(p));
    }

    /// <summary>The first noted line, cut short, and how many more there were.</summary>
    public static string Short(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0) return string.Empty;
        var head = lines[0].Length > ShortLength ? lines[0].Substring(0, ShortLength - 3) + "..." : lines[0];
        return lines.Count > 1 ? head + " (+" + (lines.Count - 1) + " more)" : head;
    }

    private static void Collect(JsonNode? node, List<string> problems)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var property in obj)
                {
                    if (string.Equals(property.Key, "problems", StringComparison.OrdinalIgnoreCase) && property.Value is JsonArray array)
                        problems.AddRange(array.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var s) ? s : null).Where(s => s != null)!);
                    else
                        Collect(property.Value, problems);
                }
                break;
            case JsonArray items:
                foreach (var item in items)
                    Collect(item, problems);
                break;
        }
    }
}
