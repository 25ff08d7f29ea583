using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Plate corner chamfers between this server's words (none, line, rounding, arc, arc_point, square,
/// square_parallel, line_and_arc) and the host's chamfer objects, and the corner edits of contour plates.
/// </summary>
public static class PlateCornerChamferOperations
{
    /// <summary>The host's chamfer type of a validated type word.</summary>
    public static Chamfer.ChamferTypeEnum ToTekla(string type)
        => (Chamfer.ChamferTypeEnum)Enum.Parse(typeof(Chamfer.ChamferTypeEnum), "CHAMFER_" + type.ToUpperInvariant());

    /// <summary>A stored chamfer in this server's words; a missing chamfer reads as none.</summary>
    public static CornerChamferDto Describe(Chamfer? chamfer)
    {
        if (chamfer == null) return new CornerChamferDto("none", 0, 0, 0, 0);
        var name = chamfer.Type.ToString();
        name = name.StartsWith("CHAMFER_", StringComparison.Ordinal) ? name.Substring("CHAMFER_".Length) : name;
        return new CornerChamferDto(name.ToLowerInvariant(), chamfer.X, chamfer.Y, chamfer.DZ1, chamfer.DZ2);
    }

    /// <summary>Whether a stored chamfer is the one asked for: the same type, and the distances the
    /// type uses within 0.01 mm (x for every type that takes a distance, y where the type has a second one).</summary>
    public static bool Same(CornerChamferDto asked, CornerChamferDto read)
    {
        if (!string.Equals(asked.Type, read.Type, StringComparison.OrdinalIgnoreCase)) return false;
        if (PlateCornerChamferValidation.TakesNoDistance(asked.Type)) return true;
        return Math.Abs(asked.X - read.X) < 0.01
               && (!PlateCornerChamferValidation.UsesY(asked.Type) || Math.Abs(asked.Y - read.Y) < 0.01);
    }

    /// <summary>
    /// Applies the corner edits to each contour plate, in global coordinates: picks the corners of
    /// each edit (index, nearest stored point within <paramref name="nearTolerance"/>, or all but the
    /// corners on or next to a curved edge and pass-through points), refuses a growing chamfer that
    /// runs past an adjacent edge, modifies the plate once and reads every changed corner back.
    /// Other parts are skipped.
    /// </summary>
    public static PlateCornerChamferResultDto SetChamfers(Model model, List<string> guids, List<ValidatedCornerEdit> edits, double nearTolerance,
        bool dryRun, bool commit, string commitMessage, ILogger logger) => GlobalPlane.Run(model, () =>
    {
        if (!dryRun) MacroGuard.ThrowIfMacroRunning();
        var near = edits.Where(e => e.Near != null).ToDictionary(e => e.Edit, e =>
        {
            var (point, error) = GridOperations.Resolve(model, new[] { e.Near! })[0];
            return point != null ? Vec3.From(point) : throw new ModelEditValidationException($"corners[{e.Edit}].near: {error}");
        });
        var plates = new List<PlateCornerPlateDto>();
        var succeeded = 0;
        var anyChanged = false;
        foreach (var given in guids)
        {
            var row = One(model, given, edits, near, nearTolerance, dryRun, logger);
            if (row.Outcome is not ("failed" or "refused" or "skipped" or "not found" or "unconfirmed")) succeeded++;
            anyChanged |= row.Outcome is "modified" or "unconfirmed";
            plates.Add(row);
        }
        var committed = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyChanged, commitMessage, "set_plate_corner_chamfers", logger, out var commitError);
        var changes = plates.Sum(p => p.Changes.Count(c => c.Outcome is "changed" or "would change"));
        var message = $"{changes} corner(s) {(dryRun ? "would change" : "changed")} on {plates.Count(p => p.Changes.Any(c => c.Outcome is "changed" or "would change"))} of {plates.Count} plate(s).";
        return new PlateCornerChamferResultDto(ModelEditValidation.Summarize(guids.Count, succeeded, dryRun, commit, committed, anyChanged, commitError), plates, message);
    });

    // One plate: every edit planned against the stored contour before the plate is touched.
    private static PlateCornerPlateDto One(Model model, string given, List<ValidatedCornerEdit> edits, Dictionary<int, Vec3> near, double nearTolerance, bool dryRun, ILogger logger)
    {
        var obj = ModelEditOperations.Resolve(model, given, out var error);
        if (obj == null) return Row(given, 0, "unknown", "not found", error, new(), new());
        var (guid, id) = ModelEditOperations.RowIds(obj, given);
        if (obj is not ContourPlate plate)
            return Row(guid, id, obj.GetType().Name, "skipped", $"Object is a {obj.GetType().Name}: corner chamfers are set on contour plates only.", new(), new());
        var points = plate.Contour.ContourPoints.OfType<ContourPoint>().ToList();
        var corners = points.Select((p, i) => new PlateCornerDto(i, Vec3.From(p).ToPoint(), Describe(p.Chamfer))).ToList();
        var changes = new List<PlateCornerChangeDto>();
        var planned = new Dictionary<int, CornerChamferDto>();
        foreach (var edit in edits)
        {
            var requested = new CornerChamferDto(edit.Type, edit.X, edit.Y, 0, 0);
            foreach (var (index, selectedBy, skip) in Pick(edit, points, near, nearTolerance))
            {
                if (index < 0) { changes.Add(Change(edit, -1, null, selectedBy, "refused", skip, points, requested)); continue; }
                if (skip != null) { changes.Add(Change(edit, index, points, selectedBy, "skipped", skip, points, requested)); continue; }
                var before = Describe(points[index].Chamfer);
                var (prev, next, angle) = Corner(points, index);
                if (Same(requested, before)) { changes.Add(Change(edit, index, points, selectedBy, "unchanged", "Already has this chamfer.", points, requested)); continue; }
                if (Setback(requested, angle) > Setback(before, angle) && Setback(requested, angle) > Math.Min(prev, next) + 0.01)
                {
                    changes.Add(Change(edit, index, points, selectedBy, "refused",
                        $"The chamfer would run past the end of an adjacent edge ({WriteVerification.Mm(Math.Min(prev, next))} mm).", points, requested));
                    continue;
                }
                planned[index] = requested;
                changes.Add(Change(edit, index, points, selectedBy, dryRun ? "would change" : "changed", null, points, requested));
            }
        }
        double? drop = changes.Where(c => c.Outcome is "changed" or "would change").Select(c => c.ExpectedAreaDrop).Aggregate((double?)0, (a, b) => a + b);
        if (changes.Any(c => c.Outcome == "refused"))
            return Row(guid, id, "ContourPlate", "refused", "An edit was refused; nothing was changed on this plate.", changes, corners);
        if (planned.Count == 0)
            return Row(guid, id, "ContourPlate", "unchanged", "No corner needs a change.", changes, corners);
        if (dryRun)
            return Row(guid, id, "ContourPlate", "dry run", $"DRY RUN: {planned.Count} corner(s) would change.", changes, corners) with { ExpectedAreaDrop = Round(drop) };
        foreach (var corner in planned)
            points[corner.Key].Chamfer = new Chamfer(corner.Value.X, corner.Value.Y, ToTekla(corner.Value.Type));
        if (!plate.Modify())
            return Row(guid, id, "ContourPlate", "failed", "Tekla rejected the modification (Modify returned false).", changes.Select(c => c.Outcome == "changed" ? c with { Outcome = "failed" } : c).ToList(), corners);
        logger.LogInformation("MUTATION plate corner chamfers guid={Guid} corners={Corners}.", guid, string.Join(", ", planned.Select(p => p.Key + ": " + new PointChamfer(p.Value.Type, p.Value.X, p.Value.Y).Describe())));
        var stored = (model.SelectModelObject(plate.Identifier) as ContourPlate)?.Contour.ContourPoints.OfType<ContourPoint>().ToList();
        changes = changes.Select(c => c.Outcome != "changed" ? c : stored == null || c.Index >= stored.Count
            ? c with { Outcome = "unconfirmed", Message = "The plate could not be read back." }
            : Describe(stored[c.Index].Chamfer) is var read && Same(c.Requested, read) ? c with { ReadBack = read }
            : c with { Outcome = "unconfirmed", ReadBack = read, Message = "READ-BACK DIFFERS: the change is in the model but not as asked." }).ToList();
        var confirmed = changes.All(c => c.Outcome != "unconfirmed");
        var after = stored?.Select((p, i) => new PlateCornerDto(i, Vec3.From(p).ToPoint(), Describe(p.Chamfer))).ToList() ?? corners;
        return Row(guid, id, "ContourPlate", confirmed ? "modified" : "unconfirmed",
            confirmed ? $"{planned.Count} corner(s) changed and read back." : "Modified, but a corner read back differently (see changes).", changes, after) with { ExpectedAreaDrop = Round(drop) };
    }

    // The corners an edit addresses: (index, how it was selected, why it is skipped); index -1 when nothing can be addressed.
    private static IEnumerable<(int Index, string SelectedBy, string? Skip)> Pick(ValidatedCornerEdit edit, List<ContourPoint> points, Dictionary<int, Vec3> near, double tolerance)
    {
        if (edit.Index is int index)
        {
            yield return index < points.Count ? (index, "index", null) : (-1, "index", $"index {index} is past the plate's {points.Count} stored points (0-{points.Count - 1}).");
            yield break;
        }
        if (!edit.All)
        {
            var target = near[edit.Edit];
            var nearest = points.Select((p, i) => (Index: i, Distance: (Vec3.From(p) - target).Length)).OrderBy(p => p.Distance).First();
            yield return nearest.Distance <= tolerance ? (nearest.Index, "near", null)
                : (-1, "near", $"no stored point lies within {WriteVerification.Mm(tolerance)} mm of the given point (nearest: index {nearest.Index}, {WriteVerification.Mm(nearest.Distance)} mm).");
            yield break;
        }
        bool curved(int i) => points[(i + points.Count) % points.Count].Chamfer?.Type == Chamfer.ChamferTypeEnum.CHAMFER_ARC_POINT;
        for (var i = 0; i < points.Count; i++)
            yield return curved(i - 1) || curved(i) || curved(i + 1) ? (i, "all", "On or next to a curved edge.")
                : Corner(points, i).Angle > 179 ? (i, "all", "A pass-through point (the edges run straight on).")
                : (i, "all", null);
    }

    // The two adjacent edge lengths and the corner's angle in degrees.
    private static (double Previous, double Next, double Angle) Corner(List<ContourPoint> points, int index)
    {
        var at = Vec3.From(points[index]);
        var toPrevious = Vec3.From(points[(index - 1 + points.Count) % points.Count]) - at;
        var toNext = Vec3.From(points[(index + 1) % points.Count]) - at;
        var cos = toPrevious.Length < 1e-9 || toNext.Length < 1e-9 ? 1 : toPrevious.Dot(toNext) / (toPrevious.Length * toNext.Length);
        return (toPrevious.Length, toNext.Length, Math.Acos(Math.Max(-1, Math.Min(1, cos))) * 180 / Math.PI);
    }

    // How far along an edge a chamfer reaches from the corner: the larger side of a line or square
    // chamfer, the tangent length of a rounding or arc; none and arc_point reach nowhere.
    private static double Setback(CornerChamferDto chamfer, double angle) => chamfer.Type switch
    {
        "none" or "arc_point" => 0,
        "rounding" or "arc" => angle is > 0 and < 180 ? chamfer.X / Math.Tan(angle * Math.PI / 360) : chamfer.X,
        _ => Math.Max(chamfer.X, chamfer.Y),
    };

    // The plate area a chamfer takes off its corner: a line chamfer's triangle, a rounding's fillet; null for the other types.
    private static double? AreaTaken(CornerChamferDto chamfer, double angle)
    {
        var a = angle * Math.PI / 180;
        return chamfer.Type switch
        {
            "none" or "arc_point" => 0,
            "line" => 0.5 * chamfer.X * chamfer.Y * Math.Sin(a),
            "rounding" when angle is > 0 and < 180 => chamfer.X * chamfer.X * (1 / Math.Tan(a / 2) - (Math.PI - a) / 2),
            _ => null,
        };
    }

    private static PlateCornerChangeDto Change(ValidatedCornerEdit edit, int index, List<ContourPoint>? at, string selectedBy, string outcome, string? message, List<ContourPoint> points, CornerChamferDto requested)
    {
        if (index < 0 || at == null)
            return new PlateCornerChangeDto(edit.Edit, index, new PointDto(0, 0, 0), selectedBy, outcome, message, new CornerChamferDto("none", 0, 0, 0, 0), requested, 0, 0, 0);
        var before = Describe(points[index].Chamfer);
        var (previous, next, angle) = Corner(points, index);
        var shorter = Math.Min(previous, next);
        var drop = AreaTaken(requested, angle) - AreaTaken(before, angle);
        return new PlateCornerChangeDto(edit.Edit, index, Vec3.From(points[index]).ToPoint(), selectedBy, outcome, message, before, requested,
            Math.Round(shorter - Setback(before, angle), 1), Math.Round(shorter - Setback(requested, angle), 1), Math.Round(angle, 1),
            ExpectedAreaDrop: Round(drop));
    }

    private static PlateCornerPlateDto Row(string guid, int id, string type, string outcome, string message, List<PlateCornerChangeDto> changes, List<PlateCornerDto> corners)
        => new(guid, id, type, outcome, message, changes, corners);

    private static double? Round(double? value) => value is double v ? Math.Round(v, 1) : null;
}
