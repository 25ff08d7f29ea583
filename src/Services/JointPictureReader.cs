using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Services;

/// <summary>
/// Finds the parts at an existing joint and turns them into a picture in the <c>sketch_model</c> scene language.
///
/// A joint's plates and shear connections are not related to the two members in any part tree: Tekla connects members
/// with an Operation, not with the assembly's main/secondary mechanism. Weld parts and fittings happen to be children
/// of a member and are found through it; the rest are found where they are - near the joint's point, belonging to
/// neither member. They sit where the joint is, within a few metres of it.
/// </summary>
internal static class JointPictureReader
{
    public const int MaxDetails = 14;
    public const int MaxComponentDetails = 30;
    private const int MaxScan = 600;
    private const int MaxContext = 6;
    // How long Details may spend collecting parts. A large connection picks up a few hundred plates along the
    // column and the beams that meet it, and on that the scan runs for minutes with nothing returned - a connection
    // detailer would treat silence for that long as a failed call and retry, which is worse than a partial answer.
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(8);

    public static JointPictureInput Read(Model model, MemberFrame primary, MemberFrame secondary, Vec3 centre,
        IReadOnlyList<JointPlaneDto> planes, string? name, List<Part>? detailParts = null,
        IReadOnlyCollection<Part>? componentParts = null)
    {
        var clock = Stopwatch.StartNew();
        var notes = new List<string>();
        // A nominal height or width wins. The measured value is used only where the nominal one is
        // null.
        double Section(double? height, double? width, double measuredHeight, double measuredWidth) =>
            Math.Max(height ?? measuredHeight, width ?? measuredWidth);
        // Section size is what circle radius is scaled against, so a wide column ring looks like
        // a small beam ring on a tall web and vice versa. Square it up so the connection reads as a connection.
        double extent = Math.Max(Section(primary.Height, primary.Width, primary.MeasuredHeight, primary.MeasuredWidth),
            Section(secondary.Height, secondary.Width, secondary.MeasuredHeight, secondary.MeasuredWidth));
        // Parts farther from the centre than this are left out. It is never below 350, so a small
        // joint still reaches its plates: a 200 section gives 350, and a 600 section gives 600.
        double reach = Math.Max(350, extent);

        // Find every part whose box is within reach of the centre and is one of neither member. Stop at 14.
        var pair = new HashSet<int> { primary.Id, secondary.Id };
        var found = new Dictionary<int, Part>();
        // Somebody chose the component's parts, so they are drawn - under a separate cap.
        var compIds = new HashSet<int>();
        // Component parts are kept first, so they land in found and are not picked up again as
        // node members. compIds records them even when Keep skipped one for being a member.
        foreach (var p in componentParts ?? Array.Empty<Part>())
        {
            Keep(p);
            compIds.Add(p.Identifier.ID);
        }
        int scanned = 0;

        // Welds, connection plates, fittings and splices are the members' PARTS (see MemberFrameOperations): walk
        // one hop down from each member.
        foreach (var member in new[] { primary.Part, secondary.Part })
        {
            // A fitting's moved plates hang off the fitting itself, which is a child of the
            // member's BaseComponent - one level deeper.
            foreach (var component in Items<BaseComponent>(() => member.GetComponents(), () => clock.Elapsed > Budget))
            {
                // This counter is shared by both members, so the 1200 cap covers the components of
                // the pair together, not each member.
                if (++scanned > 1200)
                {
                    break;
                }

                foreach (var o in Items<ModelObject>(() => component.GetChildren(), () => clock.Elapsed > Budget))
                {
                    Keep(o);
                }
            }

            foreach (var weld in Items<BaseWeld>(() => member.GetWelds(), () => clock.Elapsed > Budget))
            {
                // Safe turns an accessor that throws into null, which Keep ignores.
                Keep(Safe(() => weld.MainObject));
                Keep(Safe(() => weld.SecondaryObject));
            }

            foreach (var bolt in Items<BoltGroup>(() => member.GetBolts(), () => clock.Elapsed > Budget))
            {
                Keep(Safe(() => bolt.PartToBoltTo));
                Keep(Safe(() => bolt.PartToBeBolted));
                // A missing or throwing OtherPartsToBolt yields nothing instead of failing the
                // whole walk.
                foreach (var o in Safe(() => bolt.OtherPartsToBolt)?.OfType<ModelObject>() ?? Array.Empty<ModelObject>())
                {
                    Keep(o);
                }
            }
        }

        // Every other part whose box reaches the centre.
        var plates = new List<(Part Part, double Dist)>();
        var beams = new List<(Part Part, double Dist)>();
        var symbols = new List<Part>();
        foreach (var part in found.Values)
        {
            var box = SolidProbe.BoxOf(part);
            // A part with no box is dropped here, including a component part.
            if (box is null)
            {
                continue;
            }

            // The component's own parts are kept wherever they sit; only the others are measured against the joint.
            if (compIds.Contains(part.Identifier.ID))
            {
                // Component parts skip the reach test and are capped by MaxComponentDetails
                // instead of MaxDetails.
                symbols.Add(part);
                continue;
            }
            double d = MemberFrameOperations.DistanceToBox(centre, box.Value);
            if (d > reach)
            {
                continue;
            }

            (IsDetailLike(part) ? plates : beams).Add((part, d));
        }

        // Members can run THROUGH the joint without touching either end.
        beams.AddRange(NodeMembers(model, centre, reach, pair, found, clock));
        // Component parts come first, then plates by distance. DetailIds and ContextIds below are
        // cut from ids by this count and order.
        var detailList = symbols.Take(MaxComponentDetails)
            .Concat(plates.OrderBy(x => x.Dist).Take(MaxDetails).Select(x => x.Part))
            .ToList();
        if (symbols.Count > MaxComponentDetails)
        {
            notes.Add($"Only {MaxComponentDetails} of the {symbols.Count} parts of the joint's component are drawn; " +
                      "details lists every one.");
        }

        // The caller's list receives the same drawn parts, component parts included. Nothing is
        // added when it is null.
        detailParts?.AddRange(detailList);
        if (plates.Count > MaxDetails)
        {
            notes.Add($"Only the {MaxDetails} detail parts nearest the joint are drawn of {plates.Count} found.");
        }

        var context = beams.OrderBy(x => x.Dist).Take(MaxContext).Select(x => x.Part).ToList();
        if (beams.Count > MaxContext)
        {
            notes.Add($"{beams.Count - MaxContext} more member(s) at the joint are not drawn (a joint of more than two members: give each pair).");
        }

        // The note appears only if the budget was already spent by this point. Time spent later,
        // in the geometry read, does not add it.
        if (clock.Elapsed > Budget)
        {
            notes.Add($"Looking for the joint's parts stopped after {Budget.TotalSeconds:0} s; some may be missing.");
        }

        // The order is primary, secondary, details, context. ids[0], ids[1] and the Skip offsets
        // in the result depend on it.
        var ids = new List<string> { primary.Id.ToString(CultureInfo.InvariantCulture), secondary.Id.ToString(CultureInfo.InvariantCulture) };
        ids.AddRange(detailList.Select(p => p.Identifier.ID.ToString(CultureInfo.InvariantCulture)));
        ids.AddRange(context.Select(p => p.Identifier.ID.ToString(CultureInfo.InvariantCulture)));

        // The centre ring and the section directions are for the sketcher only and do not draw here: the number around
        // a circle cannot be read, and there is no per-axis colour. The name is the axis label instead.
        var show = new SketchShowDto(Labels: "profile");
        // Scale and Width are left alone: a joint's size is its members'.
        var request = SketchValidation.Validate(ids, null, null, null, "iso", null, null, null, null, null, null, null, show, 900, null);
        var read = SketchGeometryReader.Read(model, request, NullLogger.Instance);
        notes.AddRange(read.Warnings);

        // Planes without a global value are dropped, not printed empty.
        var planeLines = planes
            .Where(p => p.Global is not null)
            .Select(p => $"{p.Member} {p.Name} {p.Global}")
            .ToList();

        return new JointPictureInput
        {
            Scene = read.Scene,
            IsoView = read.View,
            PrimaryId = ids[0],
            SecondaryId = ids[1],
            DetailIds = ids.Skip(2).Take(detailList.Count).ToList(),
            ComponentDetailIds = symbols.Take(MaxComponentDetails).Select(p => p.Identifier.ID.ToString(CultureInfo.InvariantCulture)).ToList(),
            ContextIds = ids.Skip(2 + detailList.Count).ToList(),
            Centre = [centre.X, centre.Y, centre.Z],
            PrimaryAlong = [primary.Along.X, primary.Along.Y, primary.Along.Z],
            SecondaryAlong = [secondary.Along.X, secondary.Along.Y, secondary.Along.Z],
            SectionSize = extent,
            Title = name is { Length: > 0 } ? $"Joint: {name}" : $"Existing joint: {secondary.Profile} / {primary.Profile}",
            PrimaryProfile = primary.Profile,
            SecondaryProfile = secondary.Profile,
            PlaneLines = planeLines,
            Notes = notes
        };

        void Keep(ModelObject? o)
        {
            // Only Parts are kept, never either member and never a second copy. The first
            // insertion of an id wins, and a null is ignored.
            if (o is Part part && !pair.Contains(part.Identifier.ID) && !found.ContainsKey(part.Identifier.ID))
            {
                found[part.Identifier.ID] = part;
            }
        }
    }

    /// <summary>
    /// Members whose line passes through the joint without either end being there: beams in a box of
    /// <paramref name="reach"/> around the centre that are neither member nor already found.
    /// </summary>
    private static List<(Part Part, double Dist)> NodeMembers(Model model, Vec3 centre, double reach,
        HashSet<int> pair, Dictionary<int, Part> found, Stopwatch clock)
    {
        var result = new List<(Part Part, double Dist)>();
        if (clock.Elapsed > Budget)
        {
            return result;
        }

        // Beams only, at most a box of `reach`, at most 60 candidates. Each candidate costs a couple of
        // property reads; `found` repeats the selection, so a beam is read once.
        var seen = new Dictionary<int, Part>();
        var candidates = new List<JointNodeMembers.Candidate>();
        try
        {
            var point = new Tekla.Structures.Geometry3d.Point(centre.X - reach, centre.Y - reach, centre.Z - reach);
            var other = new Tekla.Structures.Geometry3d.Point(centre.X + reach, centre.Y + reach, centre.Z + reach);
            var en = model.GetModelObjectSelector().GetObjectsByBoundingBox(point, other);
            // The loop stops at 60 candidates, at the end of the selection, or once the budget is
            // gone, whichever comes first.
            while (en is not null && en.MoveNext() && candidates.Count < 60 && clock.Elapsed <= Budget)
            {
                // Only Beams are considered. The pair, parts already found and ids already seen
                // are skipped, so each beam's properties are read at most once.
                if (en.Current is not Beam beam || pair.Contains(beam.Identifier.ID)
                    || found.ContainsKey(beam.Identifier.ID) || seen.ContainsKey(beam.Identifier.ID))
                {
                    continue;
                }

                seen[beam.Identifier.ID] = beam;

                // Detail-like candidates need no distance.
                if (IsDetailLike(beam))
                {
                    // Detail-like beams go in with no distance, since Pick does not need one for
                    // them.
                    candidates.Add(new JointNodeMembers.Candidate(beam.Identifier.ID, DetailLike: true, null));
                    continue;
                }

                var box = SolidProbe.BoxOf(beam);
                candidates.Add(new JointNodeMembers.Candidate(beam.Identifier.ID, DetailLike: false,
                    box is null ? null : MemberFrameOperations.DistanceToBox(centre, box.Value)));
            }
        }
        catch (Exception ex) when (ex is not WorkPlaneRestoreException)
        {
        }

        // Pick is given every id already accounted for, so it can tell what is new.
        var pool = new HashSet<int>(pair.Concat(found.Keys));
        foreach (var id in JointNodeMembers.Pick(candidates, pool, reach, MaxContext))
        {
            // Pick returns member ids, and member entries carry a distance.
            result.Add((seen[id], candidates.First(c => c.Id == id).Distance!.Value));
        }

        return result;
    }

    /// <summary>
    /// The point midway between the closest points of the two members' bounded face-to-face segments.
    /// </summary>
    public static Vec3 ClosestApproach(MemberFrame a, MemberFrame b)
    {
        // Segment-segment closest approach between the two bounded members (Ericson, Real-Time Collision Detection
        // 5.1.9). The connection sits where the two members meet - the beam's near end against the column line -
        // not at the column centre.
        var p1 = a.StartFace;
        var d1 = a.EndFace - p1;
        var p2 = b.StartFace;
        var d2 = b.EndFace - p2;
        var r = p1 - p2;
        double aa = d1.Dot(d1), ee = d2.Dot(d2);
        // eps guards both the zero-length tests and the parallel test against floating-point
        // noise.
        const double eps = 1e-9;
        double c = d2.Dot(r);
        double s, t;
        // When either member has no length, both parameters stay at 0 and the result is the
        // midpoint of the two start faces.
        if (aa < eps || ee < eps)
        {
            s = 0; t = 0;
        }
        else
        {
            double f = d1.Dot(r), bb = d1.Dot(d2);
            double denom = aa * ee - bb * bb;
            // A denominator near zero means the segments are parallel. Any s then gives the same
            // distance, so 0 is taken and t follows from it.
            s = denom > eps ? Math.Max(0, Math.Min(1, (bb * c - f * ee) / denom)) : 0;
            // t is the point on b closest to a's point at s. If it falls outside 0..1, it is
            // clamped and s is recomputed against that end.
            t = (bb * s + c) / ee;
            if (t < 0)
            {
                t = 0;
                s = Math.Max(0, Math.Min(1, -f / aa));
            }
            else if (t > 1)
            {
                t = 1;
                s = Math.Max(0, Math.Min(1, (bb - f) / aa));
            }
        }

        // This is the midpoint of the two closest points. For segments whose closest points are
        // (0,0,0) and (0,0,100), the result is (0,0,50).
        return (p1 + d1 * s + p2 + d2 * t) * 0.5;
    }

    /// <summary>
    /// A detail part rather than a member: a contour plate, a "PL" profile or an angle ("L" followed by a digit).
    /// </summary>
    internal static bool IsDetailLike(Part part)
    {
        if (part is ContourPlate)
        {
            return true;
        }

        string profile = (Safe(() => part.Profile?.ProfileString) ?? string.Empty).Trim();
        // The "PL" check ignores case, so "pl10*200" counts as a plate too.
        if (profile.StartsWith("PL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Angles count as details; a channel's caption such as "UPN160" does not start with 'L'.
        return profile.Length > 1 && (profile[0] == 'L' || profile[0] == 'l') && char.IsDigit(profile[1]);
    }

    /// <summary>The objects an enumerator yields, or <paramref name="stop"/> told the scan to stop.</summary>
    private static List<T> Items<T>(Func<ModelObjectEnumerator> create, Func<bool> stop) where T : class
    {
        var list = new List<T>();
        try
        {
            var en = create();
            // Each enumerator yields at most MaxScan matches. The stop check runs before every
            // item, so an expired budget ends the scan between items, not in the middle of one.
            while (en is not null && en.MoveNext() && list.Count < MaxScan && !stop())
            {
                // Objects of other types are skipped and do not count toward MaxScan.
                if (en.Current is T match)
                {
                    list.Add(match);
                }
            }
        }
        catch
        {
            // The same enumerator refusals as the rest of the model API: an assembly main part has no
            // components, a part may have no welds. An empty list is the truth there.
        }

        return list;
    }

    /// <summary>Member and weld accessors that do not apply on every part or every version.</summary>
    private static T? Safe<T>(Func<T?> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return default;
        }
    }
}
