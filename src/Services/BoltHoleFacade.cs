using System;
using System.Collections.Generic;
using System.Linq;
namespace TeklaMcpServer.Services;

/// <summary>
/// The framework keeps bolt holes as a LIST (the BoltHolesAttributes property). A single hole
/// property such as HoleType reads hole 1 only. This class reads each hole's own value of such a
/// property. When the holes differ, it also words what a write means, so that a report about the
/// write does not rest on hole 1 alone.
/// </summary>
public static class BoltHoleFacade
{
    /// <summary>
    /// The name of the property that holds the list of holes. It is selected by NAME and read
    /// through reflection, so a framework build that does not carry it does not break this class.
    /// </summary>
    public const string ListName = "BoltHolesAttributes";

    /// <summary>
    /// Maps each request property to the hole member it stands for. These are the hole properties
    /// whose value is read per hole.
    /// </summary>
    private static readonly Dictionary<string, string> ItemMember = new(StringComparer.Ordinal)
    {
        ["HoleType"]      = "HoleType",
        ["SlottedHoleX"]  = "LongHoleX",
        ["SlottedHoleY"]  = "LongHoleY",
        ["SlotOffsetX"]   = "SlotOffsetX",
        ["SlotOffsetY"]   = "SlotOffsetY",
    };

    /// <summary>
    /// Each hole's own value of a path that names one of the hole properties above, or null when
    /// <paramref name="path"/> is not one of them. This reads the framework OBJECT; it never asks
    /// the object to compute anything.
    /// </summary>
    public static IReadOnlyList<object?>? PerHoleValues(object root, PropertyPath path)
    {
        // Only a bare single-segment name is per-hole; a nested path such as "HoleType.X" returns
        // null.
        if (path.Segments.Count != 1 || !ItemMember.TryGetValue(path.Segments[0], out var member))
        {
            return null;
        }
        try
        {
            // A type without the list property gives null here, so the caller falls back to the
            // single value.
            var list = ObjectState.MostDerivedProperties(root.GetType())
                                                 .FirstOrDefault(p => p.Name == ListName)?.GetValue(root) as System.Collections.IList;
            if (list is null)
            {
                return null;
            }
            var values = new List<object?>(list.Count);
            foreach (var item in list)
            {
                // A null hole, or one lacking the member, yields a null entry, keeping the list
                // aligned with hole numbers.
                var property = item is null ? null : ObjectState.MostDerivedProperties(item.GetType()).FirstOrDefault(p => p.Name == member);
                values.Add(property?.GetValue(item));
            }
            return values;
        }
        catch
        {
            // Any reflection failure returns null, as if the path were not per-hole.
            return null;       // never changes the outcome of presenting the value itself
        }
    }

    /// <summary>
    /// Returns two things about a write that hole 1 alone would not show. The first is the wording
    /// for the notice that the holes differ. The second is a flag that is set only when hole 1
    /// already holds the value but the write still reaches every hole. Returns null when every hole
    /// already agrees with the request.
    /// </summary>
    public static (string Wording, bool KeepNoChange)? Check(object root, PropertyPath path, object? requested, PropertyValueKind kind, PointKind point, bool topLevelChanges)
    {
        var values = PerHoleValues(root, path);
        // An empty list gives null, as no hole can differ from the request.
        if (values is null || values.Count == 0
            || values.All(v => PropertyValueConverter.AreEqual(v, requested, kind, point)))
        {
            return null;
        }
        var perHole = string.Join(", ", values.Select((v, i) => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                                              "hole {0}: {1}", i + 1, PropertyValueConverter.ToText(v, kind, point))));
        var requestedText = PropertyValueConverter.ToText(requested, kind, point);
        // Only HoleType writes every hole; the other mapped members touch hole 1 only, so the
        // wording and the flag differ.
        if (path.Segments[0] == "HoleType")
        {
            // When hole 1 already holds the value, the flag is set because the setter still
            // rewrites the other holes, so the write must not be reported as a no-change.
            return topLevelChanges
                        ? ("The holes differ now (" + perHole + "). HoleType reads hole 1 only and its setter writes EVERY hole, "
                           + "so all of them get " + requestedText + "; a trial puts each hole back individually.", false)
                        : ("Hole 1 already holds " + requestedText + ", but the holes differ (" + perHole + "): HoleType reads hole 1 only, "
                           + "so this is NOT a no-change. It IS written: the setter writes every hole.", true);
        }
        // For a hole-1-only member whose hole 1 already matches, nothing is written, so the flag
        // stays false.
        return ("The holes differ (" + perHole + "). " + path.Segments[0] + " reads and writes hole 1 only, so the other holes keep their own values"
                + (topLevelChanges ? "." : "; hole 1 already holds " + requestedText + ", so nothing is written."),
                false);
    }
}
