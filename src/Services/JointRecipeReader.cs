/*
 * Builds a JointScan for the joint-learning input by reading geometry from the open Tekla model,
 * and returns whether the scan finished before the time budget ran out. Read drives everything in
 * a fixed order: assembly and thickness context, joint finding, member measuring, detail parts
 * found by walking the weld, bolt and assembly links, bolt-group layouts, and weld lengths. Each
 * stage writes into the one JointScan that is hung on the input at the start, records its seconds
 * and API call count, and adds a note when it caps or stops. Property reads are batched, and a
 * batch that fails falls back to one read per object by index, so ids and objects must stay
 * aligned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Solid;
using TeklaMcpServer.Learn;
using TeklaStruct = Tekla.Structures;

namespace TeklaMcpServer.Services;

/// <summary>
/// Reads the shape of the parts a joint measurement found: each member's centre line and profile, each detail
/// part's outline (from its contour, centre line or solid), the bolt-group layouts, and the welds' lengths.
///
/// It stops at the time budget and keeps what it has, as the joint measurement itself does.
/// </summary>
internal static class JointRecipeReader
{
    /// <summary>
    /// Number of identifiers sent in one report-property call; for example, 25000 ids are read as
    /// batches of 10000, 10000 and 5000.
    /// </summary>
    const int BatchSize = 10000;

    /// <summary>
    /// Reads the member shapes for the members the measurement analysed, and makes the scan's counts complete.
    /// Returns false when the time budget ran out part way, which the caller turns into a partial read.
    /// </summary>
    public static bool Read(TeklaStruct.Model.Model model, LearnInput input, IReadOnlyList<Part> partObjects,
                            Func<bool> timedOut, JointScanOptions options, ILogger logger,
                            IReadOnlyList<BoltGroup>? boltObjects = null)
    {
        // The scan is attached to the input before any early return, so even the no-parts and
        // time-out exits leave their notes and counts on the input.
        var scan = new JointScan { CapPerGroup = options.PerGroup, CapTotal = options.Max };
        input.JointScan = scan;
        var clock = Stopwatch.StartNew();
        // Later entries with the same ID overwrite earlier ones, so each ID maps to exactly one
        // model object.
        var objects = new Dictionary<int, Part>();
        foreach (var part in partObjects) objects[part.Identifier.ID] = part;

        // Keeps only the parts that have a model object, and only the first entry for each ID, so
        // parts, ordered and identifiers below line up index for index.
        var parts = input.Parts.Where(p => objects.ContainsKey(p.Id))
                               .GroupBy(p => p.Id).Select(g => g.First()).ToList();
        if (parts.Count == 0)
        {
            scan.Notes.Add("No parts were read, so no joint was looked for.");
            return true;
        }

        List<Part> ordered = parts.Select(p => objects[p.Id]).ToList();
        var identifiers = ordered.Select(p => p.Identifier).ToList();

        // Context for the joints: which assembly a part belongs to and which part is its main part, and the
        // flange and web thickness of each profile.
        List<int?> assemblyIds = input.AssemblyIdsRead
            ? parts.Select(p => p.AssemblyId).ToList()
            : Ints(model, ordered, identifiers, "ASSEMBLY.ID");
        // The per-index lists from Ints and Doubles have one entry per identifier, in the same
        // order, which is what lets the loop below pair them with parts[i].
        List<int?> mainPartIds = Ints(model, ordered, identifiers, "ASSEMBLY.MAINPART.ID");
        List<double?> flanges = Doubles(model, ordered, identifiers, "PROFILE.FLANGE_THICKNESS");
        List<double?> webs = Doubles(model, ordered, identifiers, "WEB_THICKNESS");
        var flange = new Dictionary<int, double>();
        var web = new Dictionary<int, double>();
        for (int i = 0; i < parts.Count; i++)
        {
            int id = parts[i].Id;
            // The assembly ID is kept as an invariant-culture string key, so its text does not
            // depend on the machine's culture.
            if (assemblyIds[i] is int a) scan.AssemblyKey[id] = a.ToString(CultureInfo.InvariantCulture);
            // A main part is recorded only when it is itself one of the parts read; otherwise the
            // part gets no entry in AssemblyMain.
            if (mainPartIds[i] is int m && objects.ContainsKey(m)) scan.AssemblyMain[id] = m;
            // A missing or non-positive thickness is left out, so the member later reports null
            // for that thickness rather than zero.
            if (flanges[i] is double fl && fl > 0.0) flange[id] = fl;
            if (webs[i] is double wb && wb > 0.0) web[id] = wb;
        }
        // The clock is restarted before the member stage, so this figure also includes the time to
        // build the lookups above.
        scan.Seconds["assemblies"] = Seconds(clock);

        var byId = parts.ToDictionary(p => p.Id);
        // The split decides which parts are treated as members for joints and which may only be
        // read later as detail parts.
        JointMemberSplit split = JointMembers.Classify(input, scan, parts);
        List<LearnPart> members = split.Members;
        HashSet<int> detailCandidates = split.DetailCandidates;
        // When joint finding reports a time-out, the method returns false here and nothing is
        // measured, so the scan holds only what FindJoints and the context loop wrote.
        if (!JointMembers.FindJoints(input, scan, members, byId, timedOut, options.PerGroup, options.Max, ex =>
                logger.LogDebug(ex, "obdedor_learn_design joints: refining the joints failed.")))
            return false;

        // Measured: the members of the analysed joints and of the components that join members.
        var measure = new List<int>();
        var wanted = new HashSet<int>();
        // Only parts that are scan members are queued, and the set keeps the first arrival, so
        // measure keeps the order analysed joints, then components, then pattern hosts, then
        // members joined to a host.
        void Want(int id) { if (scan.MemberIds.Contains(id) && wanted.Add(id)) measure.Add(id); }
        foreach (ScanJoint j in scan.Joints.Where(j => j.Analysed))
        {
            Want(j.PrimaryId);
            if (j.SecondaryId is int s) Want(s);
        }
        foreach (LearnComponent c in input.Components.Where(c => c.SecondaryIds.Count > 0))
        {
            // Only components with at least one secondary member reach this line, and for them the
            // primary is taken as always set.
            Want(c.PrimaryId!.Value);
            c.SecondaryIds.ForEach(Want); // every secondary member of the component
        }
        // Along-member patterns are looked for on the columns and the long beams.
        var hosts = members.Where(p => DesignRules.RoleOf(p) == "column" ||
                                       (DesignRules.RoleOf(p) == "beam" && (DesignProfileBuilder.LengthOf(p) ?? 0) >= 6000d))
                           .OrderBy(p => p.Id).ToList();
        // More than 2000 hosts are thinned to an even spread. With 5000 hosts, i = 0, 1, 2 picks
        // indices 0, 2 and 5. The long product keeps i times Count from overflowing an int.
        if (hosts.Count > 2000)
        {
            const int Along = 2000;
            hosts = Enumerable.Range(0, Along)
                              .Select(i => hosts[(int)((long)i * hosts.Count / Along)]).ToList();
            scan.Notes.Add($"Along-member patterns were looked for on {Along} of the columns and long beams, spread over the model.");
        }
        // Hosts are marked as pattern members before the next loop, which uses that set to find
        // the members joined to them.
        foreach (LearnPart p in hosts) { scan.PatternMemberIds.Add(p.Id); Want(p.Id); }
        // The members joined to a pattern host are measured too.
        foreach (ScanJoint j in scan.Joints.Where(j => j.SecondaryId is not null && scan.PatternMemberIds.Contains(j.PrimaryId)))
            Want(j.SecondaryId!.Value);

        // The cap keeps the front of measure, which is why analysed joints survive the cut first.
        if (measure.Count > JointScanOptions.MaxMeasuredMembers)
        {
            scan.Notes.Add($"{measure.Count} members would be measured; the first {JointScanOptions.MaxMeasuredMembers} "
                         + "(analysed joints first) were (learn.maxMeasuredMembers).");
            measure = measure.Take(JointScanOptions.MaxMeasuredMembers).ToList();
        }

        clock.Restart();
        int calls = 0;
        int unmeasured = 0;
        foreach (int id in measure)
        {
            // The budget is checked when the measured count is a multiple of 25, so the check runs
            // at the first member, after 25, 50 and so on. While members keep failing the count
            // stays the same, and the check repeats on each of them.
            if (scan.Members.Count % 25 == 0 && timedOut())
            {
                scan.Complete = false;
                scan.Notes.Add($"The time ran out after measuring {scan.Members.Count} of {measure.Count} members; "
                             + "joints of the others are counted only.");
                break;
            }
            // Only beams have a centre line to measure here; any other part type is skipped
            // without being counted as unmeasured.
            if (objects[id] is not Beam beam) continue;
            try
            {
                // A null from MeasureMember (no coordinate system and no usable ends) and a thrown
                // exception are both counted as unmeasured, and neither one stops the loop.
                if (MeasureMember(beam, byId[id], flange, web, ref calls) is { } m) scan.Members.Add(m);
                else unmeasured++;
            }
            catch (Exception ex)
            {
                unmeasured++;
                logger.LogDebug(ex, "obdedor_learn_design joints: member {Id} could not be measured.", id);
            }
        }
        scan.Seconds["members"] = Seconds(clock);
        scan.Calls["members"] = calls;
        if (unmeasured > 0)
            scan.Notes.Add($"{unmeasured} member(s) could not be measured (no centre line or coordinate system).");
        // After a time-out in measuring, the detail, bolt and weld stages are not run at all.
        if (!scan.Complete) return false;

        // Detail parts: the candidates joined to a measured member by a weld, a bolt group or an assembly, up to
        // three hops away, read while the model is still in hand.
        clock.Restart();
        calls = 0;
        // Links come only from welds, bolt groups and assembly main parts, so a part joined to
        // nothing in these has no entry and cannot be reached.
        Dictionary<int, HashSet<int>> neighbours = Neighbours(input, scan);
        var measured = new HashSet<int>(scan.Members.Select(m => m.Id));
        // Because && binds tighter than ||, a component counts when its primary is measured or
        // when any of its secondaries is measured.
        var componentOn = new HashSet<int>(input.Components.Where(c => c.PrimaryId is int p && measured.Contains(p)
                                                                      || c.SecondaryIds.Any(measured.Contains)).Select(c => c.Id));
        // Only detail candidates are added to the walk, so it never passes through another member
        // to reach parts further on.
        var couldBeDetail = detailCandidates;
        var near = new List<int>();
        var reached = new HashSet<int>();
        var queue = new List<int>();
        foreach (int id in measured)
            if (neighbours.TryGetValue(id, out HashSet<int>? nb))
                foreach (int other in nb)
                    if (couldBeDetail.Contains(other) && reached.Add(other)) queue.Add(other);
        // The parts of a component on a measured member belong to its joint even when nothing joins them to it.
        foreach (LearnPart p in parts.Where(p => p.ComponentId is int c && componentOn.Contains(c) && couldBeDetail.Contains(p.Id)))
            if (reached.Add(p.Id)) queue.Add(p.Id);
        // The walk goes ring by ring: the seeds, then up to three further rings of candidates,
        // with reached keeping any part from being added twice. Because near grows in ring order,
        // the cap below drops the farthest parts first.
        for (int hop = 0; hop < 3 && queue.Count > 0; hop++)
        {
            near.AddRange(queue);
            var grown = new List<int>();
            foreach (int id in queue)
                if (neighbours.TryGetValue(id, out HashSet<int>? nb))
                    foreach (int other in nb)
                        if (couldBeDetail.Contains(other) && reached.Add(other)) grown.Add(other);
            queue = grown;
        }
        // The last ring found inside the loop is added here, since the loop stops before it would
        // append that ring itself.
        near.AddRange(queue);
        if (near.Count > JointScanOptions.MaxDetails)
        {
            scan.Notes.Add($"{near.Count} detail parts are near the measured members; the first {JointScanOptions.MaxDetails} "
                         + "were read (learn.maxDetailParts).");
            near = near.Take(JointScanOptions.MaxDetails).ToList();
        }
        int noShape = 0;
        foreach (int id in near)
        {
            // The budget is checked at the start and after every 200 details read; details that
            // yield no shape do not advance the count.
            if (scan.Details.Count % 200 == 0 && timedOut())
            {
                scan.Complete = false;
                scan.Notes.Add($"The time ran out after reading {scan.Details.Count} of {near.Count} detail parts.");
                break;
            }
            try
            {
                // A null result means the part had too few contour points, a degenerate normal, an
                // unusable solid or no centre line; it is counted, not stored.
                if (ReadDetail(objects[id], byId[id], ref calls) is { } d) scan.Details.Add(d);
                else noShape++;
            }
            catch (Exception ex)
            {
                noShape++;
                logger.LogDebug(ex, "obdedor_learn_design joints: detail part {Id} could not be read.", id);
            }
        }
        scan.Seconds["details"] = Seconds(clock);
        scan.Calls["details"] = calls;
        if (noShape > 0) scan.Notes.Add($"{noShape} detail part(s) had no readable geometry (polybeams, bent plates, or a failed read) and are left out.");

        clock.Restart();
        calls = 0;
        // Bolts: the groups that hold a measured member or a detail part that was read.
        var rankIds = new HashSet<int>(measured);
        foreach (ScanDetail d in scan.Details) rankIds.Add(d.Id);
        var wantedBolts = new HashSet<int>(input.Bolts.Where(b => b.PartIds.Any(rankIds.Contains)).Select(b => b.Id));
        if (wantedBolts.Count > 0)
        {
            // ReadBolts can itself mark the scan incomplete when the budget runs out between
            // groups.
            if (!timedOut()) ReadBolts(model, wantedBolts, scan, timedOut, ref calls, logger, boltObjects);
            else
            {
                scan.Complete = false;
                scan.Notes.Add($"The time ran out before reading the layout of {wantedBolts.Count} bolt groups.");
            }
        }
        scan.Seconds["bolts"] = Seconds(clock);
        scan.Calls["bolts"] = calls;

        // Weld lengths, in one batched read.
        clock.Restart();
        if (input.Welds.Count > 0)
        {
            // The weld identifiers and the returned lengths share one index, which pairs each
            // length with input.Welds[i].
            var ids = input.Welds.Select(w => new TeklaStruct.Identifier(w.Id)).ToList();
            // No objects are passed, so when the batch call fails every weld in that batch reads
            // as null and gets no length.
            List<double?> lengths = Doubles(model, null, ids, "LENGTH");
            for (int i = 0; i < input.Welds.Count; i++)
                if (lengths[i] is > 0.0) scan.WeldLengths[input.Welds[i].Id] = lengths[i]!.Value;
        }
        scan.Seconds["welds"] = Seconds(clock);
        // Returns the scan's own flag, which the detail and bolt stages may have cleared after the
        // member stage passed.
        return scan.Complete;
    }

    /// <summary>Which parts touch each other: the welds, the bolt groups and the assemblies carry the pairs.</summary>
    static Dictionary<int, HashSet<int>> Neighbours(LearnInput input, JointScan scan)
    {
        // Maps each part ID to the IDs it touches; the walk in Read looks up only the keys present
        // here.
        var map = new Dictionary<int, HashSet<int>>();
        void Link(int a, int b)
        {
            // Self-links are dropped, which also stops a bolt group from linking each part to
            // itself in the nested loop below.
            if (a == b) return;
            if (!map.TryGetValue(a, out HashSet<int>? s)) map[a] = s = new HashSet<int>();
            s.Add(b);
        }
        // A weld joins its main part and its secondary part.
        foreach (LearnWeld w in input.Welds.Where(w => w.MainId is int a && w.SecondaryId is int b))
        {
            // Weld links are added in both directions, so the walk can cross a weld from either
            // side.
            Link(w.MainId!.Value, w.SecondaryId!.Value);
            Link(w.SecondaryId!.Value, w.MainId!.Value);
        }
        // A bolt group joins every part it holds.
        foreach (LearnBolt b in input.Bolts)
            foreach (int p in b.PartIds)
                foreach (int q in b.PartIds) Link(p, q);
        // An assembly's main part touches each of its parts.
        foreach (KeyValuePair<int, int> kv in scan.AssemblyMain) Link(kv.Value, kv.Key);
        return map;
    }

    /// <summary>A member's profile, ends and up direction, from its coordinate system and centre line.</summary>
    static ScanMember? MeasureMember(Beam beam, LearnPart part, Dictionary<int, double> flange,
                                     Dictionary<int, double> web, ref int calls)
    {
        // Both API calls are counted even when the result turns out to be unusable.
        CoordinateSystem cs = beam.GetCoordinateSystem(); calls++;
        // The centre line is read before the coordinate system is checked, so its call is counted
        // in every case.
        var line = ((Part)beam).GetCenterLine(true)?.OfType<Point>().ToList() ?? new List<Point>();
        calls++;
        if (cs is null) return null;
        double[] start, end;
        // The first and last centre-line points give the ends; the part's stored ends are used
        // only when the centre line has fewer than two points.
        if (line.Count >= 2)
        {
            start = new[] { line[0].X, line[0].Y, line[0].Z };
            end = new[] { line[^1].X, line[^1].Y, line[^1].Z };
        }
        else if (part.Start is not null && part.End is not null)
        {
            start = part.Start;
            end = part.End;
        }
        else
        {
            return null;
        }
        // The centre line is turned round when it runs against the part's own start-to-end direction.
        if (part.Start is not null && part.End is not null
            && (end[0] - start[0]) * (part.End[0] - part.Start[0])
             + (end[1] - start[1]) * (part.End[1] - part.Start[1])
             + (end[2] - start[2]) * (part.End[2] - part.Start[2]) < 0)
            (start, end) = (end, start);
        var up = new Vector(cs.AxisY.X, cs.AxisY.Y, cs.AxisY.Z);
        up.Normalize();
        // The up vector is turned over only when it points down with a vertical part above 0.1. A
        // nearly horizontal up vector keeps its sign whatever way it points.
        if (Math.Abs(up.Z) > 0.1 && up.Z < 0) up = new Vector(-up.X, -up.Y, -up.Z);
        return new ScanMember
        {
            Id = part.Id,
            Role = DesignRules.RoleOf(part),
            Profile = part.Profile,
            ProfileType = part.ProfileType,
            Material = part.Material,
            Start = start,
            End = end,
            Up = new[] { up.X, up.Y, up.Z },
            Height = part.Height ?? 0,
            Width = part.Width ?? 0,
            FlangeThickness = flange.TryGetValue(part.Id, out double fl) ? fl : null,
            WebThickness = web.TryGetValue(part.Id, out double wb) ? wb : null,
        };
    }

    /// <summary>One plate or profile part's outline / axis.</summary>
    static ScanDetail? ReadDetail(Part obj, LearnPart part, ref int calls)
    {
        // The fields common to every kind of detail are filled first; each branch below adds its
        // own shape, or returns null so the whole detail is dropped.
        var detail = new ScanDetail
        {
            Id = part.Id,
            Profile = part.Profile,
            ProfileType = part.ProfileType,
            Material = part.Material,
            Name = part.Name,
            ComponentId = part.ComponentId,
            Length = part.Length,
            Weight = part.Weight,
        };
        if (obj is ContourPlate plate)
        {
            List<ContourPoint> points = plate.Contour?.ContourPoints?.OfType<ContourPoint>().ToList() ?? new List<ContourPoint>();
            // Fewer than three contour points cannot bound a plate, so the part is left out.
            if (points.Count < 3) return null;
            detail.Kind = "plate";
            detail.Outline = points.Select(p => new[] { p.X, p.Y, p.Z }).ToList();
            // A point counts as cut only when it has a chamfer whose type is not CHAMFER_NONE; the
            // size is the largest X or Y of these chamfers.
            List<ContourPoint> cut = points.Where(p => p.Chamfer is { } ch && ch.Type != TeklaStruct.Model.Chamfer.ChamferTypeEnum.CHAMFER_NONE).ToList();
            detail.Chamfers = cut.Count;
            detail.ChamferSize = cut.Count > 0 ? cut.Max(p => Math.Max(p.Chamfer.X, p.Chamfer.Y)) : null;
            detail.Thickness = DesignRules.PlateThickness(part);
            Vec3? normal = JointGeometry.Normal(detail.Outline);
            // A null normal means the outline gives no plane, so the plate is dropped rather than
            // kept without an orientation.
            if (normal is null) return null;
            detail.Normal = JointGeometry.A(normal.Value);
            detail.Centre = JointGeometry.A(JointGeometry.Centroid(detail.Outline));
            return detail;
        }
        // Parts that are neither contour plates nor beams are described from their solid faces,
        // and SolidDetail decides whether that yields a shape.
        if (obj is not Beam bar)
        {
            // A part with no centre line to start from is read from its solid.
            List<SolidFace> faces = SolidFaces(obj, ref calls);
            detail.Thickness = DesignRules.PlateThickness(part);
            detail.FromSolid = true;
            return SolidDetail.Describe(detail, faces) ? detail : null;
        }
        CoordinateSystem cs = bar.GetCoordinateSystem(); calls++;
        List<Point> line = bar.GetCenterLine(true)?.OfType<Point>().ToList() ?? new List<Point>(); calls++;
        // A beam needs both a coordinate system and at least two centre-line points here; unlike
        // MeasureMember, it has no fallback to the part's stored ends.
        if (cs is null || line.Count < 2) return null;
        var start = new Vec3(line[0].X, line[0].Y, line[0].Z);
        var end = new Vec3(line[^1].X, line[^1].Y, line[^1].Z);
        Vec3 axis = (end - start).Normalized();
        var axisY = new Vec3(cs.AxisY.X, cs.AxisY.Y, cs.AxisY.Z);
        // Removes the part of AxisY that lies along the axis, so axisY, axis and axisX form a
        // right-angled frame even when the system's Y is slightly off.
        axisY = (axisY - axis * axisY.Dot(axis)).Normalized();
        Vec3 axisX = axis.Cross(axisY).Normalized();
        double height = part.Height ?? 0, width = part.Width ?? 0;
        detail.Axis = JointGeometry.A(axis);
        detail.Centre = JointGeometry.A((start + end) * 0.5);
        if (DesignRules.RoleOf(part) == "plate")
        {
            detail.Kind = "flat";
            // With height 10 and width 200 the plate counts as vertical: its normal is axisY and
            // it spans 200 along axisX, so the corners sit 100 to each side of the centre line.
            bool vertical = height > 0 && width > 0 && height < width;
            Vec3 normal = vertical ? axisY : axisX;
            Vec3 widthDir = vertical ? axisX : axisY;
            // The outline uses the larger of height and width as the plate's width; the smaller
            // one is not used in the outline.
            double span = Math.Max(height, width);
            detail.Thickness = DesignRules.PlateThickness(part);
            detail.Normal = JointGeometry.A(normal);
            detail.Outline = new List<double[]>
            {
                JointGeometry.A(start - widthDir * (span / 2)), JointGeometry.A(end - widthDir * (span / 2)),
                JointGeometry.A(end + widthDir * (span / 2)), JointGeometry.A(start + widthDir * (span / 2)),
            };
            return detail;
        }
        // A profile: the four corners of its section's bounding box at each end.
        detail.Kind = string.Equals(part.ProfileType?.Trim(), "L", StringComparison.OrdinalIgnoreCase) ? "angle" : "section";
        if (detail.Kind == "angle" && height > 0 && width > 0)
        {
            // The legs are written only when both sizes are known. Height pairs with axisX and
            // width with axisY, each rounded to 0.1.
            detail.Legs = new List<ScanLeg>
            {
                new ScanLeg { Normal = JointGeometry.A(axisX), Width = Math.Round(height, 1) },
                new ScanLeg { Normal = JointGeometry.A(axisY), Width = Math.Round(width, 1) },
            };
        }
        // The outline holds eight corners, the four at the start end followed by the four at the
        // end. Height is offset along axisY and width along axisX.
        foreach (Vec3 point in new[] { start, end })
            foreach (double sx in new[] { -height / 2, height / 2 })
                foreach (double sy in new[] { -width / 2, width / 2 })
                    detail.Outline.Add(JointGeometry.A(point + axisY * sx + axisX * sy));
        return detail;
    }

    /// <summary>The faces of a part's solid, up to 400: each face's outer loop, unit normal and area.</summary>
    internal static List<SolidFace> SolidFaces(Part part, ref int calls)
    {
        var faces = new List<SolidFace>();
        TeklaStruct.Model.Solid? solid = part.GetSolid(); calls++;
        if (solid is null) return faces;
        FaceEnumerator fe = solid.GetFaceEnumerator();
        // Stops after 400 faces; any further faces of a large solid are left unread.
        while (fe.MoveNext() && faces.Count < 400)
        {
            Face? face = fe.Current;
            if (face is null) continue;
            var loops = new List<List<Vec3>>();
            LoopEnumerator le = face.GetLoopEnumerator();
            while (le.MoveNext())
            {
                Loop? loop = le.Current;
                if (loop is null) continue;
                var ring = new List<Vec3>();
                VertexEnumerator ve = loop.GetVertexEnumerator();
                while (ve.MoveNext())
                {
                    TeklaStruct.Geometry3d.Point? v = ve.Current;
                    if (v is not null) ring.Add(new Vec3(v.X, v.Y, v.Z));
                }
                // Loops with fewer than three vertices have no area and are skipped; a face left
                // with no loops is skipped as well.
                if (ring.Count >= 3) loops.Add(ring);
            }
            if (loops.Count == 0) continue;
            // The loop with the largest Newell vector is taken as the outer boundary. The Newell
            // vector's length is twice the loop's area, so this picks the largest loop.
            List<Vec3> outer = loops.OrderByDescending(l => SectionGeometry.Newell(l).Length).First();
            Vec3 normal = SectionGeometry.Newell(outer);
            // The face's own normal when it has one, else the loop's Newell normal.
            Vector? given = face.Normal;
            Vec3 unit = (given is not null ? new Vec3(given.X, given.Y, given.Z) : normal).Normalized();
            // The area comes from the outer loop alone, with holes not taken off, and is half the
            // Newell vector's length.
            faces.Add(new SolidFace { Normal = JointGeometry.A(unit), Area = normal.Length / 2, Outer = outer.Select(JointGeometry.A).ToList() });
        }
        return faces;
    }

    /// <summary>Bolt-group layouts: each group's axes and its bolt positions.</summary>
    static void ReadBolts(TeklaStruct.Model.Model model, HashSet<int> wanted, JointScan scan,
                          Func<bool> timedOut, ref int calls, ILogger logger, IReadOnlyList<BoltGroup>? known)
    {
        // When the caller passes the bolt groups, they are filtered by ID. Otherwise every bolt
        // group in the model is listed and filtered the same way.
        List<BoltGroup> groups = known is not null
            ? known.Where(g => wanted.Contains(g.Identifier.ID)).ToList()
            : ModelQueryOperations.WithAutoFetch(() =>
            {
                var list = new List<BoltGroup>();
                ModelObjectEnumerator e = model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(BoltGroup) });
                while (e.MoveNext())
                    if (e.Current is BoltGroup g && wanted.Contains(g.Identifier.ID)) list.Add(g);
                return list;
            });
        foreach (BoltGroup g in groups)
        {
            // The budget is checked before the first group and after every 100 groups read; a
            // time-out clears Complete and leaves the groups already read in the scan.
            if (scan.Bolts.Count % 100 == 0 && timedOut())
            {
                scan.Notes.Add($"The time ran out after reading the layout of {scan.Bolts.Count} of {groups.Count} bolt groups.");
                scan.Complete = false;
                return;
            }
            try
            {
                CoordinateSystem cs = g.GetCoordinateSystem(); calls++;
                var ax = JointGeometry.A(new Vec3(cs.AxisX.X, cs.AxisX.Y, cs.AxisX.Z).Normalized());
                var ay = JointGeometry.A(new Vec3(cs.AxisY.X, cs.AxisY.Y, cs.AxisY.Z).Normalized());
                scan.Bolts.Add(new ScanBolt
                {
                    Id = g.Identifier.ID,
                    XAxis = ax,
                    YAxis = ay,
                    Axis = JointGeometry.A(new Vec3(ax[0], ax[1], ax[2]).Cross(new Vec3(ay[0], ay[1], ay[2])).Normalized()),
                    Positions = (g.BoltPositions ?? new System.Collections.ArrayList()).OfType<Point>()
                        .Select(p => new[] { p.X, p.Y, p.Z }).ToList(),
                });
            }
            catch (Exception ex)
            {
                // A group that fails to read is logged and skipped; it does not mark the scan
                // incomplete.
                logger.LogDebug(ex, "obdedor_learn_design joints: bolt group {Id} could not be read.", g.Identifier.ID);
            }
        }
    }

    /// <summary>
    /// Elapsed seconds rounded to three decimals, that is to the millisecond.
    /// </summary>
    static double Seconds(Stopwatch s) => Math.Round(s.Elapsed.TotalSeconds, 3);

    // Batched report-property reads: a batch that fails is read object by object, and what cannot be read is null.

    static List<string?> Strings(TeklaStruct.Model.Model model, IReadOnlyList<ModelObject>? objects, List<TeklaStruct.Identifier> ids, string property)
    {
        var result = new List<string?>(ids.Count);
        for (int at = 0; at < ids.Count; at += BatchSize)
        {
            List<TeklaStruct.Identifier> batch = ids.GetRange(at, Math.Min(BatchSize, ids.Count - at));
            List<string>? got;
            try { got = model.GetReportPropertyStr(batch, property); } catch { got = null; }
            if (got is not null && got.Count == batch.Count) result.AddRange(got);
            else
                for (int i = at; i < at + batch.Count; i++)
                {
                    string value = "";
                    try { result.Add(objects is not null && objects[i].GetReportProperty(property, ref value) ? value : null); }
                    catch { result.Add(null); }
                }
        }
        return result;
    }

    /// <summary>
    /// The fallback reads objects[i] with the same index as ids, so both lists must be in the same
    /// order. With no objects, every value in a failed batch becomes null.
    /// </summary>
    static List<double?> Doubles(TeklaStruct.Model.Model model, IReadOnlyList<ModelObject>? objects, List<TeklaStruct.Identifier> ids, string property)
    {
        var result = new List<double?>(ids.Count);
        for (int at = 0; at < ids.Count; at += BatchSize)
        {
            List<TeklaStruct.Identifier> batch = ids.GetRange(at, Math.Min(BatchSize, ids.Count - at));
            List<double>? got;
            try { got = model.GetReportPropertyDouble(batch, property); } catch { got = null; }
            // From a whole batch, zero, negative, NaN and infinite values all become null, so
            // callers can treat any non-null value as a usable positive figure.
            if (got is not null && got.Count == batch.Count) result.AddRange(got.Select(v => v > 0 && !double.IsNaN(v) && !double.IsInfinity(v) ? (double?)v : null));
            else
                for (int i = at; i < at + batch.Count; i++)
                {
                    double value = 0;
                    // The per-object fallback keeps a value only when the read succeeds and the
                    // value is positive.
                    try { result.Add(objects is not null && objects[i].GetReportProperty(property, ref value) && value > 0 ? value : null); }
                    catch { result.Add(null); }
                }
        }
        return result;
    }

    /// <summary>A batched whole number: positive kept, a missing or non-positive value null; a failed batch is read
    /// per object, marking what could not be read with null.</summary>
    internal static List<int?> Ints(TeklaStruct.Model.Model model, IReadOnlyList<ModelObject>? objects, List<TeklaStruct.Identifier> ids, string property)
    {
        var result = new List<int?>(ids.Count);
        for (int at = 0; at < ids.Count; at += BatchSize)
        {
            List<TeklaStruct.Identifier> batch = ids.GetRange(at, Math.Min(BatchSize, ids.Count - at));
            List<int>? got;
            try { got = model.GetReportPropertyInt(batch, property); } catch { got = null; }
            // Zero and negative results become null, so an unset ID reads as missing rather than
            // as 0.
            if (got is not null && got.Count == batch.Count) result.AddRange(got.Select(v => v > 0 ? (int?)v : null));
            else
                for (int i = at; i < at + batch.Count; i++)
                {
                    int value = 0;
                    try { result.Add(objects![i].GetReportProperty(property, ref value) && value > 0 ? value : null); }
                    catch { result.Add(null); }
                }
        }
        return result;
    }

    internal static string Inv(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
