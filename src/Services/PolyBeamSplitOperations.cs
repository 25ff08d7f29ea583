using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using TeklaMcpServer.Models;
using TeklaModel = Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// Splits a straight polybeam where it is checked, and puts the welds and bolt groups that were attached to it on the pieces they end up on.
/// </summary>
/// <remarks>
/// <para>Operation.Split cuts a polybeam at a point into two beams. After each cut both beams are selected again. The one whose nearer end lies
/// closer to the end of the path is cut next, and the other is kept as a piece.</para>
/// <para>The welds and bolt groups attached to the polybeam are read before the split and assigned to the piece they lie along. Once the pieces
/// exist, each one that sits on a piece other than the one it lies along is re-pointed at that piece, and the move is read back from the
/// model. Weld tables in drawings are not rebuilt.</para>
/// </remarks>
internal static class PolyBeamSplitOperations
{
    /// <summary>A planned piece is treated as handled when its contour points and Tekla's are this close in millimetres.</summary>
    private const double PieceCheckMm = 1.0;

    /// <summary>How many attached welds and bolt groups are walked, so a timber column's nails cannot make it unbounded.</summary>
    private const int MaxAttached = 100;

    /// <summary>
    /// The contour as the model returns it: the corner points in order, and the curve types as text.
    /// </summary>
    public static (List<Vec3> Points, string? Curve) ReadPath(PolyBeam beam)
    {
        var contour = new List<PolyBeamPoint>();
        // A missing contour reads as an empty list, so the fewer-than-two-points refusal covers
        // it.
        foreach (var node in beam.Contour?.ContourPoints ?? new System.Collections.ArrayList())
        {
            if (node is ContourPoint point)
            {
                // Missing chamfer data becomes a null type and 0 mm offsets. These values feed
                // only the curve refusal check.
                contour.Add(new PolyBeamPoint(new Vec3(point.X, point.Y, point.Z), point.Chamfer?.Type.ToString(), point.Chamfer?.X ?? 0.0, point.Chamfer?.Y ?? 0.0));
            }
        }

        // With fewer than two points the path is empty, and the second value carries the refusal
        // text instead of a curve description.
        return contour.Count < 2
            ? ([], "this polybeam has fewer than two contour points.")
            : (contour.Select(c => c.Point).ToList(), PathSplitPlanner.CurveRefusal(contour));
    }

    /// <summary>The dry-run row for a polybeam that would be split.</summary>
    public static SplitMemberDto PlanRow(PolyBeam beam, string guid, int id, IReadOnlyList<Vec3> path, MemberSplitPlan plan, ILogger logger)
    {
        var splits = plan.Splits;
        var pieces = PathSplitPlanner.Pieces(path, splits);
        var stations = splits.Select(s => SplitStation(path, s)).ToList();
        var attached = Assign(beam, path, stations, logger);
        var byPiece = ByPiece(attached);
        // A negative piece index means the object's station range crosses a split station beyond
        // the 1 mm tolerance.
        var spanning = attached.Count(a => a.Piece < 0);
        // Vertex-based splits are listed by source and contour point. A split that falls between
        // corners is only counted.
        var message = string.Format(CultureInfo.InvariantCulture, "Would be split into {0} piece(s) at {1} point(s){2}. {3}", pieces.Count, splits.Count, splits.Any(s => s.Vertex is not null) ? " (" + string.Join(", ", splits.Where(s => s.Vertex is not null).Select(s => s.Source + " at contour point " + s.Vertex)) + ")" : string.Empty, attached.Count == 0 ? "No weld or bolt group is attached to it." : string.Format(CultureInfo.InvariantCulture, "{0} attached weld(s) and bolt group(s) are put on the piece each lies on (see attachedByPiece){1}.", attached.Count, spanning > 0 ? string.Format(CultureInfo.InvariantCulture, "; {0} span a split point and stay where Tekla puts them", spanning) : string.Empty));
        return new SplitMemberDto(guid, id, Outcome: "would_split", Message: message, Name: beam.Name, Profile: beam.Profile?.ProfileString, Start: path[0].ToPoint(), End: path[^1].ToPoint(), Length: Math.Round(PathSplitPlanner.Length(path), 1), SplitPoints: Points(splits), Pieces: pieces.Select((p, i) => Piece(i, p)).ToList())
        {
            // Empty collections become null so the row omits them.
            Notes = plan.Notes.Count > 0 ? plan.Notes : null,
            AttachedByPiece = byPiece.Count > 0 ? byPiece : null,
            Reassigned = attached.Where(a => a.Piece < 0).Select(a => a.Label + ": spans a split point; it stays on whichever piece Tekla leaves it.").Take(20).ToList() is { Count: > 0 } l ? l : null,
        };
    }

    /// <summary>
    /// Splits one straight polybeam at the given stations in one pass and re-fetches each piece, running on the model thread.
    /// </summary>
    /// <remarks>
    /// The welds and bolt groups are read before the split; afterwards each piece is walked again and a weld or bolt group is moved to the
    /// piece it lies along when it sits on another one, and the move is read back.
    /// </remarks>
    public static SplitMemberDto SplitOne(TeklaModel.Model model, string guid, int id, string name, string? profile, IReadOnlyList<Vec3> path, MemberSplitPlan plan, ILogger logger, out bool changed)
    {
        changed = false;
        var splits = plan.Splits;
        var splitDtos = Points(splits);
        var notes = plan.Notes.Count > 0 ? plan.Notes : null;
        var start = path[0];
        var end = path[^1];

        // The beam is resolved again by GUID on the model thread, because the dry-run object may
        // no longer be current.
        var beam = ModelEditOperations.Resolve(model, guid, out var lookupFeature) as PolyBeam;
        if (beam is null)
        {
            return new SplitMemberDto(guid, id, Outcome: "failed", Message: "The polybeam could no longer be selected: " + lookupFeature, Name: name, Profile: profile, Start: start.ToPoint(), End: end.ToPoint(), Length: Math.Round(PathSplitPlanner.Length(path), 1), SplitPoints: splitDtos, Pieces: null)
            {
                Notes = notes,
            };
        }

        // The GUID is captured before any cut. Piece can then flag which resulting beam kept the
        // original identity.
        var originalGuid = beam.Identifier.GUID;
        // A split at a contour point uses that point's exact station. This keeps piece assignment
        // consistent with the planned pieces.
        var stations = splits.Select(s => SplitStation(path, s)).ToList();
        // Attachments are read from the intact beam before any cut. This gives the before-split
        // baseline for the attachments check.
        var attached = Assign(beam, path, stations, logger);

        var pieces = new List<PolyBeam>();
        var current = beam;
        var run = MemberSplitSteps.Run(
            splits.Count,
            splits.Select(x => x.Source).ToList(),
            i =>
            {
                var split = splits[i];
                var cut = Operation.Split(current, new Point(split.Point.X, split.Point.Y, split.Point.Z));
                if (cut is null)
                {
                    // A null from Split means this cut did not happen. The step reports no change,
                    // and current stays on the uncut beam.
                    return new MemberSplitSteps.StepResult(false, string.Format(CultureInfo.InvariantCulture, "Operation.Split returned null at {0} ({1} mm along the polybeam{2}); that split was not made.", split.Source, Format(split.T), split.Vertex is { } v ? ", at contour point " + v.ToString(CultureInfo.InvariantCulture) : string.Empty));
                }

                var before = Reselect(model, current.Identifier);
                var after = Reselect(model, cut.Identifier);
                if (before is null || after is null)
                {
                    // This returns true even though selection failed, because Split already cut
                    // the beam. The run must then report the model as changed.
                    return new MemberSplitSteps.StepResult(true, "After the split at " + split.Source + " the two pieces could not be selected again; the model HAS changed.");
                }

                // Continue from the piece whose nearer end lies closer to the end of the path and keep the other.
                var keep = NearestEnd(after, end) <= NearestEnd(before, end) ? after : before;
                // The kept piece is the one nearer the path's start, so pieces are collected in
                // order from start to end. CheckPieces and Reassign rely on this, because they
                // match piece i to planned piece i and station range i.
                pieces.Add(ReferenceEquals(keep, after) ? before : after);
                current = keep;
                return new MemberSplitSteps.StepResult(true, null);
            },
            (i, ex) => logger.LogWarning(ex, "split members: polybeam={Guid} split {Index} threw.", guid, i));
        changed = run.Changed;

        // After the last cut, the piece still held is the one that reaches the end of the path. It
        // becomes the final piece.
        pieces.Add(current);
        // Each piece is selected again after all cuts, so its contour reflects later cuts. If
        // reselection fails, the object from the loop is kept and its contour may be stale.
        pieces = pieces.Select(p => Reselect(model, p.Identifier) ?? p).ToList();

        var planned = PathSplitPlanner.Pieces(path, splits);
        var pieceDtos = pieces.Select((p, i) => Piece(i, PathOf(p), p, originalGuid)).ToList();
        var geometry = CheckPieces(planned, pieces, run.Failure is null);

        // Once the pieces are known, each attached weld or bolt group is walked again on every piece; one that sits on a piece other than
        // the one it lies along is moved there. A re-point Tekla refuses is left where it is and says so.
        var reassigned = new List<string>();
        var pieceAttached = new List<Attached>();
        // Attachments are moved only when every cut succeeded and the piece count equals splits
        // plus one. Otherwise piece indices would not line up with the planned stations, and a
        // move could go to the wrong piece.
        if (run.Failure is null && pieces.Count == splits.Count + 1)
        {
            for (var i = 0; i < pieces.Count; i++)
            {
                foreach (var a in Assign(pieces[i], path, stations, logger, onPiece: i))
                {
                    pieceAttached.Add(a);
                }
            }

            reassigned.AddRange(Reassign(model, pieces, pieceAttached, logger));
        }

        var beforeIds = new HashSet<int>(attached.Select(b => b.Id));
        var afterIds = new HashSet<int>(pieceAttached.Select(a => a.Id));
        // An orphan is an object read before the split whose id appears on no piece afterwards.
        var orphans = attached.Where(b => !afterIds.Contains(b.Id)).ToList();
        string attachmentsCheck;
        if (run.Failure is not null)
        {
            attachmentsCheck = "not checked: the split did not complete, so the welds and bolt groups were not put on their pieces.";
        }
        else if (orphans.Count == 0)
        {
            // The count of new ids covers ids seen on the pieces that were not attached before the
            // split.
            attachmentsCheck = string.Format(CultureInfo.InvariantCulture, "{0}: all {1} weld(s) and bolt group(s) are on a piece ({2} new id(s) after the split).", "ok", attached.Count, pieceAttached.Select(a => a.Id).Distinct().Count(a => !beforeIds.Contains(a)));
        }
        else
        {
            var list = string.Format(CultureInfo.InvariantCulture, "{0} weld(s) or bolt group(s) are on no piece by their old id: {1}.", orphans.Count, string.Join(", ", orphans.Take(10).Select(l => l.Label)));
            // If at least as many distinct ids sit on the pieces as before, missing old ids are
            // treated as re-created under new ids. Otherwise the missing objects are reported as a
            // warning.
            attachmentsCheck = afterIds.Count >= beforeIds.Count ? "ok: " + list + " As many are on the pieces as before, so Tekla re-created them under new ids." : "WARNING: " + list;
        }

        var message = MemberSplitSteps.RowMessage(run, pieces.Count);
        if (reassigned.Count > 0)
        {
            message += string.Format(CultureInfo.InvariantCulture, " {0} weld(s) or bolt group(s) needed a look after the split (see reassigned).", reassigned.Count);
        }

        return new SplitMemberDto(guid, id, Outcome: run.Outcome, Message: message, Name: name, Profile: profile, Start: start.ToPoint(), End: end.ToPoint(), Length: Math.Round(PathSplitPlanner.Length(path), 1), SplitPoints: splitDtos, Pieces: pieceDtos, ByKind(attached), ByKind(pieceAttached), attachmentsCheck, geometry)
        {
            Notes = notes,
            AttachedByPiece = pieceAttached.Count > 0 ? ByPiece(pieceAttached) : null,
            Reassigned = reassigned.Count > 0 ? reassigned : null,
        };
    }

    /// <summary>
    /// For each weld and bolt group attached to the part, the range of stations along the path it covers, compared with where each piece begins and ends.
    /// </summary>
    /// <remarks>
    /// A weld is placed by the bounding box of the part it joins, a bolt group by its bolt positions. One whose range spans a split point gets no
    /// piece and is reported apart from the ones on a piece. No rebuild of a weld table is made.
    /// </remarks>
    private static List<Attached> Assign(Part part, IReadOnlyList<Vec3> path, IReadOnlyList<double> stations, ILogger logger, int onPiece = -1)
    {
        var attached = new List<Attached>();
        var partId = part.Identifier.ID;

        foreach (var weld in Enumerate<BaseWeld>(part.GetWelds, logger))
        {
            try
            {
                // The weld's other part is whichever slot does not name this part. If both slots
                // name this part, the secondary object is used.
                var other = weld.MainObject?.Identifier.ID == partId ? weld.SecondaryObject as Part : weld.MainObject as Part;
                var bounds = other?.GetSolid();
                if (other is null || bounds is null)
                {
                    continue;
                }

                // The weld is placed by the station range of the other part's bounding box. Its
                // eight corners are projected onto the path.
                var (from, to) = PathSplitPlanner.StationRange(path, PathSplitPlanner.Corners(SolidProbe.ToVec3(bounds.MinimumPoint), SolidProbe.ToVec3(bounds.MaximumPoint)));
                var label = string.Format(CultureInfo.InvariantCulture, "{0} {1} to {2} {3} (id {4})", weld is PolygonWeld ? "polygon weld" : "weld", weld.Identifier.ID, other.Name, other.Profile?.ProfileString, other.Identifier.ID);
                // OtherId records the joined part. Reassign uses it to detect a weld to the same
                // part that already exists on the target piece.
                attached.Add(new Attached(weld.Identifier.ID, "weld", label, PathSplitPlanner.PieceIndex(stations, from, to, PieceCheckMm), onPiece, weld, other.Identifier.ID));
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "split polybeam: reading weld {Id} threw.", weld.Identifier.ID);
            }
        }

        foreach (var group in Enumerate<BoltGroup>(part.GetBolts, logger))
        {
            var points = DetailOperations.ReadPositions(group);
            var corners = points?.Select(SolidProbe.ToVec3).ToList();
            // A bolt group whose positions cannot be read, or that has none, is skipped and never
            // counted.
            if (corners is not null && corners.Count > 0)
            {
                var (from, to) = PathSplitPlanner.StationRange(path, corners);
                var label = string.Format(CultureInfo.InvariantCulture, "bolt group {0} ({1:0.#} {2}, {3} bolt(s))", group.Identifier.ID, group.BoltSize, group.BoltStandard, corners.Count);
                // A bolt group has no single other part, so OtherId is 0 and the duplicate-weld
                // check never matches it.
                attached.Add(new Attached(group.Identifier.ID, "bolt group", label, PathSplitPlanner.PieceIndex(stations, from, to, PieceCheckMm), onPiece, group, 0));
            }
        }

        return attached;
    }

    /// <summary>
    /// Moves each weld or bolt group the split left on one piece to the piece it lies along, when that differs, and says what happened.
    /// </summary>
    private static List<string> Reassign(TeklaModel.Model model, List<PolyBeam> pieces, List<Attached> after, ILogger logger)
    {
        var notes = new List<string>();
        var done = new HashSet<int>();
        foreach (var link in after)
        {
            // The same weld or bolt group can be read from more than one piece, for example at a
            // shared end. Only its first entry is handled. Entries from the pre-split read carry
            // OnPiece -1 and are never moved.
            if (!done.Add(link.Id) || link.OnPiece < 0)
            {
                continue;
            }

            if (link.Piece < 0)
            {
                notes.Add(link.Label + string.Format(": spans a split point; left on piece {0}. Add a weld or bolt group to the other piece if it should join both.", link.OnPiece));
                continue;
            }

            // No move is made when the object already sits on its target piece. That holds when
            // OnPiece equals Piece, or when another entry for the same id was read from the target
            // piece.
            if (link.Piece == link.OnPiece || after.Any(x => x.Id == link.Id && x.OnPiece == link.Piece))
            {
                continue;
            }

            var on = pieces[link.OnPiece];
            var to = pieces[link.Piece];

            // An end that touches the split point lies on both pieces, so the leftover beam already carries a weld to the part it shares with the other piece; adding a second corner weld to that same part would warn without helping.
            if (link.Kind == "weld" && after.Any(x => x.Kind == "weld" && x.OnPiece == link.Piece && x.OtherId == link.OtherId && x.Id != link.Id))
            {
                notes.Add(link.Label + string.Format(": on piece {0}, but a weld to the same part is already on piece {1}; left as is (delete the one on piece {2} if it is a duplicate).", link.OnPiece, link.Piece, link.OnPiece));
                continue;
            }

            // The move is told to Tekla and read back rather than assumed, so a row that says a weld moved can be trusted.
            string outcome;
            try
            {
                outcome = link.Object switch
                {
                    BaseWeld weld => RepointWeld(model, weld, on, to),
                    BoltGroup group => RepointBolts(model, group, on, to),
                    _ => "not re-pointed (unknown kind)",
                };
            }
            catch (Exception ex)
            {
                outcome = "not re-pointed: " + ex.Message;
            }

            // Only the exact text "moved" from the repoint methods counts as success. Any other
            // text is passed through as the reason.
            var moved = outcome == "moved";
            if (moved)
            {
                logger.LogInformation("MUTATION split polybeam: {Label} moved from piece {From} to piece {To}.", link.Label, link.OnPiece, link.Piece);
            }
            else
            {
                logger.LogWarning("split polybeam: {Label} lies on piece {To} but stays on piece {From}: {Outcome}", link.Label, link.Piece, link.OnPiece, outcome);
            }

            notes.Add(moved
                ? string.Format("{0}: moved from piece {1} to piece {2}, where it lies.", link.Label, link.OnPiece, link.Piece)
                : string.Format("WARNING: {0} lies on piece {1} but stays on piece {2} ({3}); re-create it on piece {4}.", link.Label, link.Piece, link.OnPiece, outcome, link.Piece));
        }

        return notes;
    }

    /// <summary>Points a weld that names <paramref name="from"/> at <paramref name="to"/>, says so and reads the object back.</summary>
    private static string RepointWeld(TeklaModel.Model model, BaseWeld weld, Part from, Part to)
    {
        // A weld holds its two parts; whichever slot names the old piece is the one that is moved.
        if (weld.MainObject?.Identifier.ID == from.Identifier.ID)
        {
            weld.MainObject = to;
        }
        else if (weld.SecondaryObject?.Identifier.ID == from.Identifier.ID)
        {
            weld.SecondaryObject = to;
        }
        else
        {
            return "not re-pointed: the weld no longer names that piece";
        }

        if (!weld.Modify())
        {
            return "Modify returned false";
        }

        // The weld is read back from the model rather than trusting the local object after Modify.
        var again = model.SelectModelObject(weld.Identifier) as BaseWeld;
        // "moved" is reported only when the read-back weld names the new piece in either slot.
        return again is not null && (again.MainObject?.Identifier.ID == to.Identifier.ID || again.SecondaryObject?.Identifier.ID == to.Identifier.ID)
            ? "moved"
            : "read back on the old piece after Modify";
    }

    /// <summary>Points a bolt group's parts from <paramref name="from"/> to <paramref name="to"/>, says so and reads the object back.</summary>
    private static string RepointBolts(TeklaModel.Model model, BoltGroup group, Part from, Part to)
    {
        if (group.PartToBoltTo?.Identifier.ID == from.Identifier.ID)
        {
            group.PartToBoltTo = to;
        }
        else if (group.PartToBeBolted?.Identifier.ID == from.Identifier.ID)
        {
            group.PartToBeBolted = to;
        }
        else
        {
            // When neither main slot names the old piece, the old piece is assumed to be among the
            // other parts to bolt, and it is swapped there.
            group.RemoveOtherPartToBolt(from);
            group.AddOtherPartToBolt(to);
        }

        if (!group.Modify())
        {
            return "Modify returned false";
        }

        var again = model.SelectModelObject(group.Identifier) as BoltGroup;
        if (again is null)
        {
            return "could not be selected again";
        }

        var others = new List<int?> { again.PartToBoltTo?.Identifier.ID, again.PartToBeBolted?.Identifier.ID };
        foreach (var other in again.GetOtherPartsToBolt()?.OfType<Part>() ?? [])
        {
            others.Add(other.Identifier.ID);
        }

        // A move counts only when the new piece is bolted and the old piece no longer is. Keeping
        // both reads as not moved.
        return others.Contains(to.Identifier.ID) && !others.Contains(from.Identifier.ID) ? "moved" : "read back on the old piece after Modify";
    }

    /// <summary>Geometry said of the split: every planned piece has a piece lying along its path.</summary>
    private static string CheckPieces(List<List<Vec3>> planned, List<PolyBeam> pieces, bool complete)
    {
        // If the piece count differs from the plan, no piece-by-piece comparison is possible, so
        // only the counts are reported.
        if (!complete || pieces.Count != planned.Count)
        {
            return string.Format("WARNING: {0} piece(s) exist but {1} were planned (a split did not complete).", pieces.Count, planned.Count);
        }

        var problems = new List<string>();
        for (var i = 0; i < pieces.Count; i++)
        {
            // Deviation compares planned and actual contour points for the same index. It depends
            // on the start-to-end ordering set during the cuts.
            var deviation = PathSplitPlanner.Deviation(planned[i], PathOf(pieces[i]));
            if (deviation > PieceCheckMm)
            {
                problems.Add(string.Format(CultureInfo.InvariantCulture, "piece {0} has contour points up to {1} mm from the plan", i, Format(deviation)));
            }
        }

        return problems.Count == 0
            ? string.Format(CultureInfo.InvariantCulture, "{0}: the {1} piece(s) have the planned contour points (within {2} mm).", "ok", pieces.Count, Format(PieceCheckMm))
            : "WARNING: " + string.Join("; ", problems) + ".";
    }

    /// <summary>The station along the path a recorded split lies at: the vertex's own station when one was used, otherwise where it fell.</summary>
    private static double SplitStation(IReadOnlyList<Vec3> path, PlannedSplit split)
    {
        // For a vertex split, Stations(path)[vertex] is the cumulative length up to that corner.
        // For example, with corners 0, 1000 and 2500 mm apart, the split at corner 1 sits at 1000.
        return split.Vertex is { } vertex ? PathSplitPlanner.Stations(path)[vertex] : split.T;
    }

    private static List<SplitPointDto> Points(IReadOnlyList<PlannedSplit> splits)
    {
        return splits.Select(s => new SplitPointDto(Math.Round(s.T, 1), s.Point.ToPoint(), s.Source, Math.Round(s.OffLine, 2))).ToList();
    }

    private static SplitPieceDto Piece(int index, List<Vec3> path, PolyBeam? read = null, Guid originalGuid = default)
    {
        // KeptOriginalGuid is false for an empty GUID, so an unset identifier never counts as a
        // match.
        return new SplitPieceDto(index, path[0].ToPoint(), path[^1].ToPoint(), Math.Round(PathSplitPlanner.Length(path), 1), Guid: read is null ? null : GuidText(read.Identifier), Id: read?.Identifier.ID, KeptOriginalGuid: read is not null && read.Identifier.GUID != Guid.Empty && read.Identifier.GUID == originalGuid)
        {
            Points = path.Select(p => p.ToPoint()).ToList(),
        };
    }

    /// <summary>Attached objects grouped by the piece they lie on, keyed "piece 0", "piece 1" ... and "spans a split point" for one that was left alone.</summary>
    private static Dictionary<string, int> ByPiece(IEnumerable<Attached> attached)
    {
        // Duplicates by id are dropped first, keeping the first entry read. An object seen from
        // two pieces is then counted under the piece of its first entry.
        return attached.GroupBy(a => a.Id).Select(g => g.First()).GroupBy(a => a.Piece >= 0 ? "piece " + a.Piece.ToString(CultureInfo.InvariantCulture) : "spans a split point").ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>The count of each kind of attached object, keyed "weld" and "bolt group" as the row reports them elsewhere.</summary>
    private static Dictionary<string, int> ByKind(IEnumerable<Attached> attached)
    {
        // Counts are per distinct id, so an object read from two pieces counts once.
        return attached.GroupBy(a => a.Id).Select(g => g.First()).GroupBy(a => a.Kind).ToDictionary(g => g.Key, g => g.Count());
    }

    private static List<Vec3> PathOf(PolyBeam beam) => ReadPath(beam).Points;

    /// <summary>How far the nearer end of a polybeam is from a point; double.MaxValue when it has no corners.</summary>
    private static double NearestEnd(PolyBeam beam, Vec3 target)
    {
        var corners = PathOf(beam);
        // The closer of the two end points is used, because Split may leave either piece's contour
        // running in either direction.
        return corners.Count > 0 ? Math.Min((corners[0] - target).Length, (corners[^1] - target).Length) : double.MaxValue;
    }

    private static PolyBeam? Reselect(TeklaModel.Model model, Identifier id)
    {
        try
        {
            // Any exception while selecting is treated as "not found". Callers then either report
            // failure or fall back to the object they already hold.
            return model.SelectModelObject(id) as PolyBeam;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Runs one enumerator with a bound and a guard so a wall of studs cannot run away or kill the whole tool.</summary>
    private static List<T> Enumerate<T>(Func<ModelObjectEnumerator> read, ILogger logger)
        where T : ModelObject
    {
        var found = new List<T>();
        try
        {
            var modelObjects = read();
            // MoveNext runs before the bound check, so at most MaxAttached matches are kept.
            // Non-matching objects do not count toward the bound.
            while (modelObjects.MoveNext() && found.Count < MaxAttached)
            {
                if (modelObjects.Current is T match)
                {
                    found.Add(match);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "split polybeam: reading attached {Type} threw.", typeof(T).Name);
        }

        return found;
    }

    private static string? GuidText(Identifier id)
    {
        // An empty GUID is reported as null rather than as a string of zeros.
        return id.GUID == Guid.Empty ? null : id.GUID.ToString("D");
    }

    private static string Format(double value)
    {
        return value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>A weld or bolt group attached to a piece, the piece it lies along and the piece it sits on.</summary>
    private sealed record Attached(int Id, string Kind, string Label, int Piece, int OnPiece, ModelObject Object, int OtherId);
}
