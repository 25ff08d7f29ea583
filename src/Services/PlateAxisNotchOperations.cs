using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// The grid-axis notch engine (<c>obdedor_add_grid_axis_notches</c>): where a vertical grid line crosses
/// the real outline of a contour plate (its mid-thickness section, worked out in plan), a small
/// rectangular notch is cut into the edge, its depth along the grid line into the plate and its width
/// across it. Each notch is a boolean cut verified by the section or the volume dropping; one that
/// changes neither is rolled back.
/// </summary>
internal static class PlateAxisNotchOperations
{
    /// <summary>The most notches cut into one plate.</summary>
    public const int MaxNotchesPerPlate = 100;

    /// <summary>A crossing this close to a corner, beyond half the width, is skipped.</summary>
    public const double CornerClearanceMm = 2.0;

    /// <summary>A grid line within this many degrees of an edge's direction is taken as parallel to it.</summary>
    public const double ParallelDegrees = 10.0;

    /// <summary>How long one call may cut.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromMinutes(5);

    public static GridAxisNotchResultDto AddNotches(Model model, List<string> guids, double width, double depth, IReadOnlyList<string>? gridLineLabels,
        bool dryRun, bool commit, string commitMessage, ILogger logger) => GlobalPlane.Run(model, () =>
    {
        var warnings = new List<string>();
        var lines = GridOperations.GetVerticalGridPlanes(model);
        if (gridLineLabels != null)
        {
            var unknown = gridLineLabels.Where(l => !lines.Any(g => string.Equals(g.Label?.Trim(), l, StringComparison.OrdinalIgnoreCase))).ToList();
            if (unknown.Count == gridLineLabels.Count)
                throw new ModelEditValidationException("No vertical grid line has the label(s) " + string.Join(", ", unknown) + " (the model has " + string.Join(", ", lines.Select(l => l.Label).Distinct()) + ").");
            if (unknown.Count > 0) warnings.Add("Not a vertical grid line of this model, left out: " + string.Join(", ", unknown) + ".");
            lines = lines.Where(g => gridLineLabels.Contains(g.Label?.Trim() ?? string.Empty, StringComparer.OrdinalIgnoreCase)).ToList();
        }
        if (lines.Count == 0) throw new ModelEditValidationException("The model has no vertical grid lines to notch against.");
        if (!dryRun) MacroGuard.ThrowIfMacroRunning();
        var rows = new List<GridAxisNotchDto>();
        var clock = Stopwatch.StartNew();
        var truncated = false;
        int platesDone = 0, platesTried = 0, cut = 0;
        foreach (var given in guids)
        {
            if (clock.Elapsed > Budget) { truncated = true; warnings.Add($"The {Budget.TotalMinutes:0} minute budget of a call was spent; the plates after it were not notched."); break; }
            platesTried++;
            var before = rows.Count;
            truncated |= Plate(model, given, lines, width, depth, dryRun, rows, warnings, logger);
            var mine = rows.Skip(before).ToList();
            if (mine.All(r => r.Outcome is "planned" or "cut" or "skipped") && mine.Any(r => r.Outcome != "skipped" || r.GridLine.Length > 0)) platesDone++;
            cut += mine.Count(r => r.Outcome == "cut");
        }
        var committed = ModelEditOperations.CommitIfRequested(model, dryRun, commit, cut > 0, commitMessage, "add_grid_axis_notches", logger, out var commitError);
        var planned = rows.Count(r => r.Outcome == "planned");
        var message = dryRun
            ? $"DRY RUN: {planned} notch(es) planned ({Mm(width)} x {Mm(depth)} mm) on {platesTried} plate(s); {rows.Count(r => r.Outcome == "skipped")} crossing(s) or object(s) skipped."
            : $"{cut} notch(es) cut ({Mm(width)} x {Mm(depth)} mm) on {platesTried} plate(s); {rows.Count(r => r.Outcome == "rolledBack")} rolled back, {rows.Count(r => r.Outcome == "skipped")} skipped."
              + (rows.Any(r => r.GeometryCheck?.StartsWith("warning", StringComparison.Ordinal) == true) ? " A geometry check gave a WARNING: look at those plates with obdedor_get_part_geometry(outline=true) includeCuts=true." : string.Empty);
        return new GridAxisNotchResultDto(
            ModelEditValidation.Summarize(guids.Count, platesDone, dryRun, commit, committed, cut > 0, commitError, guids.Count - platesTried),
            rows, warnings, message, truncated);
    });

    // One plate: its crossings planned from its mid-thickness section, then cut one by one. True when its notches were cut short.
    private static bool Plate(Model model, string given, List<GridOperations.GridLinePlane> lines, double width, double depth, bool dryRun,
        List<GridAxisNotchDto> rows, List<string> warnings, ILogger logger)
    {
        var obj = ModelEditOperations.Resolve(model, given, out var error);
        GridAxisNotchDto skip(string reason, string? guid = null, int? id = null) => new(guid ?? given, id, string.Empty, 0, 0, "skipped", Reason: reason);
        if (obj == null) { rows.Add(skip(error)); return false; }
        var (plateGuid, plateId) = ModelEditOperations.RowIds(obj, given);
        if (obj is not ContourPlate plate) { rows.Add(skip($"Object is a {obj.GetType().Name}: notches are cut into contour plates only.", plateGuid, plateId)); return false; }
        var solid = plate.GetSolid();
        var thickness = solid == null || !solid.IsValid() ? null : PartSectionOperations.MeasurePlate(plate, solid);
        if (thickness == null) { rows.Add(skip("The plate's thickness could not be measured from its solid.", plateGuid, plateId)); return false; }
        if (Math.Abs(thickness.OutlineNormal.Z) < 0.5) { rows.Add(skip("The plate stands upright: its outline has no area in plan.", plateGuid, plateId)); return false; }
        var outline = Outline(solid!, thickness.MidPlane);
        if (outline == null) { rows.Add(skip("The plate's mid-thickness section could not be read.", plateGuid, plateId)); return false; }
        var crossings = Crossings(outline.Value.Loop, lines, width);
        if (crossings.Count == 0) warnings.Add($"Plate {plateId}: no chosen grid line crosses its outline.");
        var truncated = false;
        var done = 0;
        foreach (var c in crossings)
        {
            var row = new GridAxisNotchDto(plateGuid, plateId, c.Label, Math.Round(c.At.X, 1), Math.Round(c.At.Y, 1), "planned", Reason: c.Skip);
            if (c.Skip != null) { rows.Add(row with { Outcome = "skipped" }); continue; }
            if (done == MaxNotchesPerPlate) { truncated = true; warnings.Add($"Plate {plateId}: only the first {MaxNotchesPerPlate} notches are cut per plate."); break; }
            done++;
            rows.Add(dryRun ? row : Cut(model, plate, thickness, c, width, depth, row, logger));
        }
        return truncated;
    }

    // Cuts one notch: a cutter plate through the whole thickness, a boolean cut, verified; rolled back when it changed nothing.
    private static GridAxisNotchDto Cut(Model model, ContourPlate plate, PlateThickness thickness, Crossing c, double width, double depth, GridAxisNotchDto row, ILogger logger)
    {
        var across = new Vec3(-c.Inward.Y, c.Inward.X, 0) * (width / 2);
        var outside = c.At - c.Inward * CornerClearanceMm;
        var inside = c.At + c.Inward * depth;
        var plane = thickness.MidPlane;
        Vec3 onPlane(Vec3 p) => new(p.X, p.Y, plane.Origin.Z - ((p.X - plane.Origin.X) * plane.Normal.X + (p.Y - plane.Origin.Y) * plane.Normal.Y) / plane.Normal.Z);
        var corners = new[] { outside - across, inside - across, inside + across, outside + across }.Select(onPlane).ToList();
        var areaBefore = Area(plate, plane);
        var created = new CreatedObjects();
        var outcome = CopeCutting.Cut(model, plate, corners, Math.Abs(thickness.Thickness) + 2 * CornerClearanceMm, plate.Material?.MaterialString ?? string.Empty,
            created, logger, "grid axis " + c.Label, "plate", "add_grid_axis_notches");
        if (outcome.Failure != null)
        {
            foreach (var made in created) { try { made.Delete(); } catch (Exception) { /* left for the caller to see */ } }
            return row with { Outcome = "rolledBack", Reason = outcome.Failure };
        }
        var drop = areaBefore is double a && Area(model.SelectModelObject(plate.Identifier) as ContourPlate, plane) is double b ? Math.Round(a - b, 1) : (double?)null;
        var expected = width * depth;
        var check = drop is not double measured ? "warning: the section could not be measured after the cut"
            : Math.Abs(measured - expected) <= Math.Max(1.0, 0.1 * expected) ? "ok"
            : $"warning: the section lost {Mm(measured)} mm2, {Mm(expected)} mm2 expected";
        return row with { Outcome = "cut", VerifiedBy = outcome.VerifiedBy, GeometryCheck = check, AreaDrop = drop };
    }

    private sealed record Crossing(string Label, Vec3 At, Vec3 Inward, string? Skip);

    // Every point where a grid line crosses an edge of the outline (in plan), with the direction along the line into the plate.
    private static List<Crossing> Crossings(List<Vec3> loop, List<GridOperations.GridLinePlane> lines, double width)
    {
        var found = new List<Crossing>();
        var sinParallel = Math.Sin(ParallelDegrees * Math.PI / 180);
        foreach (var line in lines)
        {
            var m = Math.Sqrt(line.Nx * line.Nx + line.Ny * line.Ny);
            var (nx, ny, d) = (line.Nx / m, line.Ny / m, line.D / m);
            var along = new Vec3(-ny, nx, 0);
            for (var i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                double sa = nx * a.X + ny * a.Y - d, sb = nx * b.X + ny * b.Y - d;
                if (sa * sb > 0 || (sa == 0 && sb == 0)) continue;
                var edge = new Vec3(b.X - a.X, b.Y - a.Y, 0);
                if (edge.Length < 1e-9) continue;
                var at = a + (b - a) * (sa / (sa - sb));
                if (Math.Abs(edge.Normalized().Cross(along).Z) < sinParallel)
                {
                    found.Add(new Crossing(line.Label, at, along, "The grid line runs nearly parallel to this edge."));
                    continue;
                }
                // Along the grid line, the side that enters the plate.
                var inward = Inside(loop, at + along * 0.5) ? along : -along;
                var corner = Math.Min((new Vec3(at.X - a.X, at.Y - a.Y, 0)).Length, (new Vec3(at.X - b.X, at.Y - b.Y, 0)).Length);
                found.Add(new Crossing(line.Label, at, inward,
                    corner < width / 2 + CornerClearanceMm ? $"Within {Mm(width / 2 + CornerClearanceMm)} mm of a corner ({Mm(corner)} mm)." : null));
            }
        }
        // A crossing exactly at a vertex is met on both of its edges: keep one.
        return found.GroupBy(c => (c.Label, Math.Round(c.At.X, 1), Math.Round(c.At.Y, 1))).Select(g => g.First()).ToList();
    }

    // Whether a plan point lies inside the loop (even-odd rule).
    private static bool Inside(List<Vec3> loop, Vec3 p)
    {
        var inside = false;
        for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            if ((loop[i].Y > p.Y) != (loop[j].Y > p.Y) && p.X < (loop[j].X - loop[i].X) * (p.Y - loop[i].Y) / (loop[j].Y - loop[i].Y) + loop[i].X)
                inside = !inside;
        return inside;
    }

    // The outer loop of the plate's mid-thickness section and its net area.
    private static (List<Vec3> Loop, double Area)? Outline(Solid solid, SectionPlane plane)
    {
        var section = PartSectionOperations.Cut(solid, plane);
        var outer = section.Loops.FirstOrDefault(l => l.Role == "outer");
        return outer == null ? null : (outer.Points3.ToList(), outer.Area - section.Loops.Where(l => l.Role == "hole" && l.Region == outer.Region).Sum(h => h.Area));
    }

    private static double? Area(ContourPlate? plate, SectionPlane plane)
    {
        try { return plate?.GetSolid() is { } solid && Outline(solid, plane) is { } o ? o.Area : null; }
        catch (Exception) { return null; }
    }

    private static string Mm(double value) => WriteVerification.Mm(value);
}
