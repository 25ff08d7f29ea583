using System.Diagnostics;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Structure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// Tells a structural joint's members apart by what they are: stored roles,
/// truss membership, profile rules and, when a place is supplied, the
/// neighbouring members around the joint.
/// </summary>
internal static class JointMemberRoles
{
    /// <summary>What the join as a whole said, and how much it cost.</summary>
    internal sealed record Result(
        string Primary,
        string Secondary,
        string Source,
        int TeklaCalls,
        string PrimarySource,
        string SecondarySource
    );

    /// <summary>
    /// Where the joint is and how to read its neighbours. The readers are
    /// supplied by the caller, so the resolver does not read the model for
    /// neighbours itself.
    /// </summary>
    internal sealed record JointPlace(
        Vec3 At,
        double? PrimaryTop,
        double? SecondaryTop,
        Func<IReadOnlyList<RoleMember>> Near,
        Vec3? Far = null,
        Func<IReadOnlyList<RoleMember>>? NearFar = null
    );

    /// <summary>At most this many beams of a truss are read.</summary>
    public const int MaxBeams = 200;

    /// <summary>
    /// An assembly with fewer secondaries than this is not read as a truss.
    /// </summary>
    public const int MinSecondaries = 4;

    /// <summary>How long <see cref="ReadNear"/> may look around a joint.</summary>
    private static readonly TimeSpan NeighbourBudget = TimeSpan.FromSeconds(2);

    /// <summary>How many objects <see cref="ReadNear"/> will look at.</summary>
    private const int MaxNeighbourObjects = 200;

    /// <summary>
    /// Who is primary: the stored role, then the truss hint, then the rule
    /// stack and, when <paramref name="place"/> is supplied, the neighbours.
    /// </summary>
    public static Result Resolve(
        MemberFrame primary,
        MemberFrame secondary,
        string type,
        JointPlace? place = null
    )
    {
        // The model name keys the stored roles, so roles from one model are never applied to
        // another.
        var model = TeklaConnectionState.Current.ModelName;
        var primaryDir = JointOperations.RoleOf(primary);
        var secondaryDir = JointOperations.RoleOf(secondary);

        var primaryHas = StructureRoleCache.Find(model, primary.Id);
        var secondaryHas = StructureRoleCache.Find(model, secondary.Id);

        string? primaryTruss = null;
        string? secondaryTruss = null;
        int calls = 0;
        var reads = new Dictionary<string, List<HintLine>>(StringComparer.Ordinal);

        // One truss read per assembly, shared by both members.
        if (primaryHas == null && primaryDir != "column")
            primaryTruss = TrussRole(primary, reads, ref calls);
        if (secondaryHas == null && secondaryDir != "column")
            secondaryTruss = TrussRole(secondary, reads, ref calls);

        var (primaryRule, secondaryRule) = JointRules(primary, secondary, primaryDir, secondaryDir, type);

        // The neighbours are shown the best role known so far for each side, taking the stored
        // role, then the truss role, then the rule stack. A side that already has one is not asked
        // about again.
        var (primaryNear, secondaryNear) = NeighbourRules(
            model, primary, secondary, primaryDir, secondaryDir,
            primaryHas ?? primaryTruss ?? primaryRule,
            secondaryHas ?? secondaryTruss ?? secondaryRule,
            place);

        // The rule stack's answer comes before the neighbours' answer for each side. The
        // neighbours only fill a side the rules left null.
        var rules = StructureWording.JointRolesWithSources(primaryDir, secondaryDir,
            primaryHas, secondaryHas, primaryTruss, secondaryTruss, primaryRule ?? primaryNear,
            secondaryRule ?? secondaryNear, type);

        // What decided each side.
        var primarySource = SourceOf(rules.PrimarySource, primaryRule, primaryNear);
        var secondarySource = SourceOf(rules.SecondarySource, secondaryRule, secondaryNear);

        var source = rules.Source;
        // The source is relabelled only when neither side was actually settled by the rule stack
        // itself. If one side came from the joint rules, the label stays "joint".
        if (source == "joint" && primarySource != "joint" && secondarySource != "joint")
            source = "neighbours";

        return new Result(rules.Primary, rules.Secondary, source, calls, primarySource, secondarySource);
    }

    /// <summary>
    /// The roles from the stored roles, the rule stack and the neighbours,
    /// without reading any truss.
    /// </summary>
    public static (string Primary, string Secondary) FromCache(
        MemberFrame primary,
        MemberFrame secondary,
        string type,
        JointPlace? place = null
    )
    {
        var model = TeklaConnectionState.Current.ModelName;
        var primaryDir = JointOperations.RoleOf(primary);
        var secondaryDir = JointOperations.RoleOf(secondary);
        var primaryHas = StructureRoleCache.Find(model, primary.Id);
        var secondaryHas = StructureRoleCache.Find(model, secondary.Id);

        var (primaryRule, secondaryRule) = JointRules(primary, secondary, primaryDir, secondaryDir, type);
        var (primaryNear, secondaryNear) = NeighbourRules(
            model, primary, secondary, primaryDir, secondaryDir,
            primaryHas ?? primaryRule, secondaryHas ?? secondaryRule, place);

        // Null truss roles are passed here, so only stored roles, rules and neighbours can decide.
        // No assembly is read.
        var r = StructureWording.JointRolesWithSources(
            primaryDir, secondaryDir,
            primaryHas, secondaryHas, null, null,
            primaryRule ?? primaryNear, secondaryRule ?? secondaryNear, type);
        return (r.Primary, r.Secondary);
    }

    /// <summary>The member with its measured section and shape.</summary>
    internal static RoleMember MemberOf(MemberFrame f, double? top, double? bottom = null)
    {
        var (radius, camber, warped) = MemberShapeReader.Of(f.Part);
        var (h, w) = StructureGraphBuilder.GapSection(
            f.MeasuredHeight, f.MeasuredWidth, f.Height, f.Width, radius, camber, warped);
        return new RoleMember(f.Id, f.StartFace, f.Along, f.Up, f.Side,
            f.Length, h, w, top, f.ProfileType, JointOperations.RoleOf(f), f.Profile)
        {
            BottomZ = bottom,
            CurveRadius = radius,
            Camber = camber,
            Warped = warped,
        };
    }

    /// <summary>The member's frame as a plain value, with its shape.</summary>
    internal static RestingFrame RestingFrameOf(MemberFrame f)
    {
        var (radius, camber, warped) = MemberShapeReader.Of(f.Part);
        return RestingFrame.Of(f.StartFace, f.Along, f.Up, f.Side, f.Length,
            f.MeasuredHeight, f.MeasuredWidth, f.Height, f.Width,
            radius, camber, warped);
    }

    // --- the neighbour and rule-stack queries ---------------------------

    /// <summary>A side the rule stack left open but the neighbours settled
    /// is credited to the neighbours.</summary>
    private static string SourceOf(string source, string? joint, string? neighbours) =>
        source == "joint" && joint == null && neighbours != null ? "neighbours" : source;

    /// <summary>The rule stack's roles from each member's direction, name,
    /// profile type and slope; nothing when the rules fail.</summary>
    private static (string? Primary, string? Secondary) JointRules(
        MemberFrame primary, MemberFrame secondary, string pd, string sd, string type)
    {
        // Any failure in the rule stack leaves both sides open for the neighbours. It does not
        // abort the resolve.
        try
        {
            double Slope(MemberFrame f)
            {
                // This is the angle of the member above horizontal, in degrees. For example, Along
                // = (3, 0, 4) has length 5 and gives asin(0.8) ≈ 53.13°. Min keeps rounding from
                // pushing the ratio past 1, and Max stops a zero-length axis from dividing by
                // zero, which reads as 0°.
                return Math.Asin(Math.Min(1.0, Math.Abs(f.Along.Z) / Math.Max(1e-9, f.Along.Length))) * 180.0 / Math.PI;
            }
            return StructureWording.JointRuleRoles(
                pd, NameOf(primary), primary.ProfileType, Slope(primary),
                sd, NameOf(secondary), secondary.ProfileType, Slope(secondary), type);
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    /// <summary>The part's name, or null when it cannot be read.</summary>
    private static string? NameOf(MemberFrame frame)
    {
        try
        {
            return frame.Part.Name;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The roles the neighbours around the joint give a member whose role is
    /// still open. Skipped when no place is supplied or the model's roles are
    /// stored; nothing when there are no neighbours or the read fails.
    /// </summary>
    private static (string? primary, string? secondary) NeighbourRules(
        string model, MemberFrame primary, MemberFrame secondary, string pd, string sd, string? primaryHas,
        string? secondaryHas, JointPlace? place)
    {
        try
        {
            // When the model's roles are stored, the neighbours are not consulted at all.
            if (place is null || StructureRoleCache.Has(model))
                return (null, null);

            var p = MemberOf(primary, place.PrimaryTop);
            var s = MemberOf(secondary, place.SecondaryTop);
            var primaryWants = primaryHas == null && JointNeighbourRoles.Wants(pd, primary.ProfileType);
            var secondaryWants = secondaryHas == null && JointNeighbourRoles.Wants(sd, secondary.ProfileType);
            // The fly-brace check runs only for a secondary with no stored role that the ordinary
            // neighbour rule does not want. The two paths never both apply to the same secondary.
            var secondaryFly = secondaryHas == null && !secondaryWants
                && JointNeighbourRoles.MayBeFlyBrace(s);
            // When no side can use the neighbours, the caller's readers are never invoked.
            if (!primaryWants && !secondaryWants && !secondaryFly) return (null, null);

            // The far point only joins the search when the caller gave both a far point and a
            // reader for it, and the secondary is at most 2500 long. A longer secondary is judged
            // from the joint point alone.
            Vec3? near = place.Far is { } far && place.NearFar != null && s.Length <= 2500 ? far : null;
            var anchor = place.Near().ToList();
            if (near != null) anchor.AddRange(place.NearFar!());
            if (anchor.Count == 0)
                return (null, null);

            // No member may answer about itself; each neighbour counts once.
            var neighbours = (from n in anchor
                              where n.Id != p.Id && n.Id != s.Id
                              group n by n.Id into g select g.First())
                .Concat(new[] { p, s })
                .ToList();
            var outward = near == null ? new List<Vec3> { place.At } : [place.At, near.Value];

            string? primaryRole = primaryWants ? JointNeighbourRoles.RoleOfNear(p, outward, neighbours) : null;
            // A fly-brace role needs the far point, so a secondary that looks like a fly brace
            // still gets nothing when the far point was left out.
            string? secondaryRole = secondaryWants
                ? JointNeighbourRoles.RoleOfNear(s, outward, neighbours)
                : secondaryFly && near != null
                    ? JointNeighbourRoles.FlyBraceRole(s, p, primaryHas ?? primaryRole, near.Value, neighbours)
                    : null;
            return (primaryRole, secondaryRole);
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    /// <summary>Up to eight non-column beams within a metre of the joint,
    /// read within <see cref="NeighbourBudget"/> and
    /// <see cref="MaxNeighbourObjects"/>.</summary>
    internal static IReadOnlyList<RoleMember> ReadNear(
        global::Tekla.Structures.Model.Model model, Vec3 at, ICollection<int> skip)
    {
        var stopwatch = Stopwatch.StartNew();
        var found = new List<RoleMember>();
        const double reach = 1000;
        try
        {
            // The search box reaches 1000 each way from the joint, so it is 2000 across on every
            // axis.
            var selector = model.GetModelObjectSelector().GetObjectsByBoundingBox(
                new global::Tekla.Structures.Geometry3d.Point(at.X - reach, at.Y - reach, at.Z - reach),
                new global::Tekla.Structures.Geometry3d.Point(at.X + reach, at.Y + reach, at.Z + reach));
            int objects = 0;
            // Each pass checks the eight-beam cap, the object count and the time budget before
            // MoveNext. A single slow read can still run past the budget. Objects that are skipped
            // still count towards MaxNeighbourObjects.
            while (selector != null && found.Count < 8 && objects++ < MaxNeighbourObjects && stopwatch.Elapsed < NeighbourBudget && selector.MoveNext())
            {
                if (selector.Current is not Beam beam || skip.Contains(beam.Identifier.ID))
                    continue;
                if (JointPictureReader.IsDetailLike(beam))
                    continue;
                var a = new Vec3(beam.StartPoint.X, beam.StartPoint.Y, beam.StartPoint.Z);
                var b = new Vec3(beam.EndPoint.X, beam.EndPoint.Y, beam.EndPoint.Z);
                var axis = b - a;
                // A beam running up the joint is a column.
                if (StructureWording.RoleOfDirection(axis.X, axis.Y, axis.Z) == "column")
                    continue;
                var box = SolidProbe.BoxOf(beam);
                if (box is null)
                    continue;
                string profile = string.Empty;
                // When PROFILE_TYPE cannot be read, the profile type is passed on as null instead
                // of as the empty string.
                var hasProfile = beam.GetReportProperty("PROFILE_TYPE", ref profile);
                var h = Report(beam, "HEIGHT");
                var w = Report(beam, "WIDTH");
                var member = RoleMember.FromLine(beam.Identifier.ID, a, b, box.Value,
                    h, w, hasProfile ? profile : null, beam.Profile?.ProfileString ?? string.Empty);
                if (member is not null)
                {
                    var (radius, camber, warped) = MemberShapeReader.Of(beam);
                    found.Add(member with { CurveRadius = radius, Camber = camber, Warped = warped });
                }
            }
        }
        catch (Exception)
        {
            // Neighbours only settle a role the rules left open — losing them is no harm.
        }
        return found;
    }

    private static double? Report(Part part, string name)
    {
        double v = 0;
        // A reported size of zero or less is treated as unknown, the same as a failed read.
        return part.GetReportProperty(name, ref v) && v > 0 ? v : null;
    }

    // --- trusses --------------------------------------------------------

    /// <summary>The role of <paramref name="frame"/> in the truss its
    /// assembly forms, or nothing rather than a guess.</summary>
    private static string? TrussRole(MemberFrame frame, Dictionary<string, List<HintLine>> reads, ref int calls)
    {
        try
        {
            // Calls count as follows: one for GetAssembly, one for GetSecondaries, one for
            // GetMainPart, and one for each beam selected. For example, a main beam with four
            // secondary beams costs 1 + 1 + 1 + 5 = 8, and the other member of that assembly then
            // costs 1.
            calls++;
            var assembly = frame.Part.GetAssembly();
            if (assembly == null)
                return null;

            var guid = assembly.Identifier.GUID.ToString();
            // Reads are keyed by assembly GUID, so a second member of the same assembly costs only
            // the GetAssembly call. A null entry is stored too, so an assembly that is not a truss
            // is never read twice.
            if (!reads.TryGetValue(guid, out var lines))
            {
                calls++;
                var secondaries = assembly.GetSecondaries();
                // With fewer than MinSecondaries secondaries, the assembly gives no lines and the
                // member gets no truss role.
                lines = secondaries == null || secondaries.Count < MinSecondaries
                    ? null : ReadLines(assembly, secondaries, ref calls);
                reads[guid] = lines;
            }

            return lines == null ? null : TrussHint.RoleIn(frame.Id, lines);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static List<HintLine>? ReadLines(Assembly assembly, System.Collections.ArrayList secondaries, ref int calls)
    {
        var beams = new List<Beam>();
        calls++;
        if (assembly.GetMainPart() is Beam mainBeam)
            beams.Add(mainBeam);

        foreach (var item in secondaries)
        {
            // The main beam takes up a place under MaxBeams, so at most 200 beams are read, main
            // beam included. Secondaries that are not beams are left out.
            if (item is Beam beam && beams.Count < MaxBeams)
                beams.Add(beam);
        }

        var lines = new List<HintLine>();
        foreach (var beam in beams)
        {
            calls++;
            // A beam that cannot be selected is left out of the lines instead of failing the whole
            // read.
            if (beam.Select())
                lines.Add(new HintLine
                {
                    Id = beam.Identifier.ID,
                    Start = [beam.StartPoint.X, beam.StartPoint.Y, beam.StartPoint.Z],
                    End = [beam.EndPoint.X, beam.EndPoint.Y, beam.EndPoint.Z],
                });
        }

        return lines;
    }
}
