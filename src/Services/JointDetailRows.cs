using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// The wording of the detail rows on a read_joint_layout part, kept in one place.
/// </summary>
public static class JointDetailRows
{
    public const string FoundComponent = "component"; // found because a real component put it there
    public const string FoundBetween = "between the members"; // marked into the joint's own measured box
    public const string FoundNear = "near the joint"; // reported, but NOTHING the component put there
    public const int MaxRows = 60;

    /// <summary>A member of the read joint, for the detail solvers.</summary>
    internal static ScanMember Member(int id, string role, string profile, string profileType, Vec3 start, Vec3 end, Vec3 up,
        double height, double width, double? flangeThickness, double? webThickness) => new()
    {
        Id = id,
        Role = role,
        Profile = profile,
        ProfileType = profileType,
        Start = JointGeometry.A(start),
        End = JointGeometry.A(end),
        Up = JointGeometry.A(up),
        Height = height,
        Width = width,
        FlangeThickness = flangeThickness,
        WebThickness = webThickness
    };

    /// <summary>
    /// The joint's type. The described wording decides for the beams, the primary's role for the rest, so every part of a joint is
    /// classified against the one type the detail was made for.
    /// </summary>
    public static string JointTypeFor(string? describeType, string primaryRole, string secondaryRole) => describeType switch
    {
        "web-side" => primaryRole == "column" ? "beam to column web" : "beam to beam web",
        "flange-face" => primaryRole == "column" ? "beam to column flange" : "beam on beam",
        "end-to-end" => secondaryRole == "column" ? "column splice" : secondaryRole == "brace" ? "brace splice" : "beam splice",
        "resting-on" => "resting on",
        "skewed" => primaryRole == "column" ? "beam to column (skewed)" : "member to member",
        _ => "member to member"
    };

    /// <summary>
    /// The detail's context. The host is the MEMBER THE PARTS WELD TO, else whichever of the two the part is nearer — that, not an
    /// arbitrary half of the pair, is what keeps a plate's "part depth" the depth of the thing it hangs from.
    /// </summary>
    internal static DetailContext Context(ScanDetail detail, ScanMember primary, ScanMember secondary, string secondaryEnd,
        string jointType, DetailLinks links)
    {
        // A part welded to exactly one member hangs from that member; when it welds to both or
        // neither, the nearer surface decides.
        var primaryWelded = links.WeldedTo.Contains(primary.Id);
        var secondaryWelded = links.WeldedTo.Contains(secondary.Id);
        var secondaryHosts = primaryWelded == secondaryWelded
            ? Clearance(JointGeometry.V(detail.Centre), secondary) < Clearance(JointGeometry.V(detail.Centre), primary)
            : secondaryWelded;
        var host = secondaryHosts ? secondary : primary;
        var other = secondaryHosts ? primary : secondary;
        // Taken against the chosen host, not the primary, despite the name.
        var primaryBolted = links.BoltedTo.Contains(host.Id);
        var otherBolted = links.BoltedTo.Contains(other.Id);
        return new DetailContext
        {
            Detail = detail,
            Host = host,
            HostEnd = secondaryHosts ? secondaryEnd : null,
            Other = other,
            OtherEnd = secondaryHosts ? null : secondaryEnd,
            JointType = jointType,
            WeldedToHost = links.WeldedTo.Contains(host.Id),
            WeldedToOther = links.WeldedTo.Contains(other.Id),
            Welded = links.WeldedTo.Count > 0,
            BoltedToHost = primaryBolted,
            BoltedToOther = otherBolted,
            BoltedToOtherSide = otherBolted || links.BoltedTo.Any(id => id != host.Id),
            Bolted = links.BoltedTo.Count > 0,
            AnchorBolts = links.BoltGroups - links.HolesOnlyGroups > 0 && links.BoltedTo.Count == 0,
            AnchorHoles = links.BoltGroups > 0 && links.BoltedTo.Count == 0
        };
    }

    /// <summary>A third member touched by a detail the pairing did not pick: welding to it is what makes its solid a part of this detail.</summary>
    internal static DetailContext ThirdMemberContext(ScanDetail detail, ScanMember member, DetailLinks links)
    {
        // The member end nearest the detail centre; a tie goes to "start".
        var end = (JointGeometry.V(member.Start) - JointGeometry.V(detail.Centre)).Length
            <= (JointGeometry.V(member.End) - JointGeometry.V(detail.Centre)).Length
            ? "start"
            : "end";
        // This context is only built for a member the detail welds to, so welding to the host is
        // set true rather than read from the links.
        return new DetailContext
        {
            Detail = detail,
            Host = member,
            HostEnd = end,
            WeldedToHost = true,
            Welded = true,
            BoltedToHost = links.BoltedTo.Contains(member.Id),
            BoltedToOtherSide = links.BoltedTo.Any(id => id != member.Id),
            Bolted = links.BoltedTo.Count > 0,
            AnchorBolts = links.BoltGroups - links.HolesOnlyGroups > 0 && links.BoltedTo.Count == 0,
            AnchorHoles = links.BoltGroups > 0 && links.BoltedTo.Count == 0
        };
    }

    internal static JointDetailPartDto Row(int id, string guid, string profile, ScanDetail? detail, DetailContext? context,
        string found, string? madeBy, int? componentId, string? unclassified = null, string? on = null)
    {
        // Without a read solid or a context there is nothing to classify, so the row keeps the
        // caller's reason and the bare profile.
        if (detail == null || context == null)
        {
            return new JointDetailPartDto(id, guid, profile, unclassified ?? "not classified (its solid did not read)",
                ProfileSize(profile), found, madeBy, componentId, null);
        }
        var cls = JointDetailClassifier.Classify(context);
        // A side of "both" or none adds nothing, so only a one-sided part gets a suffix such as
        // "role (left)".
        var role = cls.Role + (cls.Side is null or "both" ? string.Empty : $" ({cls.Side})");
        // Naming the member of the joint the part sits against, primary or secondary, with its profile.
        on ??= (context.HostEnd is null ? "primary " : "secondary ") + context.Host.Profile;
        return new JointDetailPartDto(id, guid, profile, role, Size(detail, cls, profile), found, madeBy, componentId, on);
    }

    internal static string Size(ScanDetail detail, DetailClass cls, string profile)
    {
        // Both footprint sizes must be positive; otherwise a plate falls back to profile and
        // length.
        if (detail.Kind is "plate" or "flat" && detail.Thickness is { } t && cls.SizeA > 0 && cls.SizeB > 0)
        {
            // A plate: thickness, then the panel footprint, small x large.
            return $"PL {Mm(t)} x {Mm(Math.Min(cls.SizeA, cls.SizeB))} x {Mm(Math.Max(cls.SizeA, cls.SizeB))}";
        }
        // Anything else is sized by its profile and length.
        var length = detail.Length ?? Math.Max(cls.SizeA, cls.SizeB);
        return length > 0 ? $"{profile.Trim()} L={Mm(length)}" : ProfileSize(profile);
    }

    /// <summary>The sentence for a read, wording depending on where the parts were found.</summary>
    public static string Sentence(IReadOnlyList<JointDetailPartDto> rows, bool nearLooked, bool truncated)
    {
        // With nothing found and the near search never run, the read gets no sentence at all.
        if (rows.Count == 0)
        {
            return nearLooked ? "No detail part was found at the joint." : string.Empty;
        }
        var clauses = new List<string>();
        foreach (var g in rows.Where(r => r.Found == FoundComponent).GroupBy(r => r.MadeBy ?? "a component"))
        {
            clauses.Add($"{Count(g.Count())} made by {g.Key}, every part it made wherever it sits");
        }
        var between = rows.Count(r => r.Found == FoundBetween);
        if (between > 0) clauses.Add($"{Count(between)} between the members");
        var near = rows.Count(r => r.Found == FoundNear);
        // Once the near search ran, the clause appears even at zero so the reader knows it was
        // looked for.
        if (near > 0 || nearLooked) clauses.Add($"{Count(near)} more found near the joint");

        // The total counts every row passed in, so with truncation it is the listed rows, at most
        // MaxRows.
        return $"Detail parts (details, {rows.Count.ToString(CultureInfo.InvariantCulture)}): {string.Join("; ", clauses)}."
            + (truncated ? $" Only the first {MaxRows.ToString(CultureInfo.InvariantCulture)} are listed." : string.Empty);
    }

    private static string Count(int n) => n.ToString(CultureInfo.InvariantCulture);

    private static double Clearance(Vec3 p, ScanMember m)
    {
        var a = JointGeometry.V(m.Start);
        var d = JointGeometry.V(m.End) - a;
        var len = d.Length;
        // The foot of the perpendicular is clamped to the segment, so points past an end measure
        // to that end; a zero-length member measures to its start.
        var foot = len < 1e-9 ? 0 : Math.Max(0, Math.Min(len, (p - a).Dot(d * (1 / len))));
        // Subtracting half the larger section size turns centre-line distance into an approximate
        // distance from the surface, and can go negative inside the section.
        return (p - (len < 1e-9 ? a : a + d * (foot / len))).Length - Math.Max(m.Height, m.Width) / 2;
    }

    private static string ProfileSize(string profile) => profile.Trim().Length > 0 ? profile.Trim() : "unknown";

    /// <summary>
    /// Invariant culture and "0.#" give at most one decimal, e.g. 12.25 prints as 12.2 or 12.3 by
    /// rounding, 10.0 as 10.
    /// </summary>
    private static string Mm(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
}
