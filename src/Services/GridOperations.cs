/*
 * Creates rectangular grids in a Tekla model, reads the model's rectangular and radial grids back,
 * and turns location references into global points. Every grid plane is indexed as a unit normal
 * plus a signed distance D (normal · point), with a direction and the owning grid's ID; that index
 * drives the duplicate check, the warnings after creation and the resolution of grid and level
 * references. The index may come from GridIndexCache while the current call leaves the model
 * unchanged, and Resolve re-reads it once when a cached index fails a reference. Radial grids are
 * read into a separate RadialIndex of arcs, radial lines and levels that references fall back to
 * when no straight line matches. Creation runs in order: macro check, duplicate check, optional
 * default-grid replacement plan, insert, read-back, deletion and commit, then warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services;

/// <summary>Builds orthogonal grids in the model, and reports the grids that already exist so new points can be
/// given as grid references rather than raw coordinates.</summary>
public static class GridOperations
{
    /// <summary>
    /// How nearly a plane's normal must follow an axis, or two normals each other, before they are taken to be
    /// aligned.
    /// </summary>
    private const double AxisAlignment = 0.9999;

    /// <summary>
    /// Distance (millimetres) within which two parallel planes, heights or centres are taken to be the same.
    /// </summary>
    private const double SamePlaneTolerance = 0.5;

    /// <summary>Creates a grid with the lines given as comma-separated coordinates.</summary>
    public static CreateGridResultDto CreateGrid(Model model, GridSpec spec, bool commit,
        string? commitMessage, ILogger logger, bool replaceDefaultGrid = false, bool confirm = false)
    {
        // Checked before anything else, so nothing is read from or written to the model while a
        // macro runs.
        MacroGuard.ThrowIfMacroRunning();

        return GlobalPlane.Run(model, () =>
        {
            // One reading of the model's lines and levels, possibly from the cache, taken before
            // the insert so the new grid is not among them.
            var (existingLines, existingLevels) = GetGridIndex(model);
            // A non-null result is the reason the spec repeats an existing grid; throwing it here
            // stops the call before anything is inserted.
            var duplicate = DuplicateGridGuard.Check(spec, existingLines, existingLevels);
            if (duplicate is not null)
                throw new ModelEditValidationException(duplicate);

            // Both stay null unless replaceDefaultGrid is set, and deletion below is skipped while
            // either is null.
            DefaultGridCheck.ReplacePlan? defaultReplace = null;
            Dictionary<string, Grid>? defaultGridsById = null;
            if (replaceDefaultGrid)
            {
                // confirm is demanded before the replacement is even planned, so a call without it
                // removes nothing and inserts nothing.
                if (!confirm)
                    throw new ModelEditValidationException(
                        "replaceDefaultGrid removes grids from the model, needs confirm=true, and only applies " +
                        "with commit=true. Create and review the new grid first (preview), then call again with " +
                        "commit=true, matchingGuid set to the new grid's guid, and confirm=true.");

                // Planned before the insert, so the plan sees only grids that already existed;
                // byId maps each grid's ID string to its Grid object so the planned removals can
                // be deleted later.
                defaultReplace = PlanDefaultGridReplace(model, logger, out Dictionary<string, Grid> byId);
                defaultGridsById = byId;
                // A plan that reports an error aborts the whole call before the new grid is
                // inserted.
                if (defaultReplace.Error is not null)
                    throw new ModelEditValidationException("Nothing was committed: " + defaultReplace.Error);
                // An empty plan is not an error: the call goes on and only logs that nothing
                // matched.
                if (defaultReplace.Removals.Count == 0 && defaultReplace.NameChanges.Count == 0)
                    logger.LogInformation("obdedor_create_grid: replaceDefaultGrid found no grid to replace; the " +
                        "new grid was created with the model's standard name.");
            }

            // GridSyntax builds the Grid from the spec; it is not in the model until Insert
            // succeeds.
            Grid grid = GridSyntax.ToGrid(spec);
            // Without a rotation the grid is inserted directly; with one, Insert runs inside
            // WithLocalPlane using a plane turned about the spec's origin, so the grid's axes
            // follow that plane's axes.
            bool inserted = spec.RotationDegrees is not double rotation ? grid.Insert()
                : GlobalPlane.WithLocalPlane(model, TurnedPlane(spec.Origin, rotation), "the grid's turned plane", grid.Insert);
            // Insert returning false is turned into a validation error, so no read-back or commit
            // follows.
            if (!inserted)
                throw new ModelEditValidationException("Tekla rejected the grid; check the coordinate syntax.");
            // A turned grid is read back with its origin and angle so GridRotation.Classify can
            // describe each line in the turned frame; an unturned grid is read with the plain
            // reader.
            List<GridLineDto> built = spec.RotationDegrees is double turned ? ReadLines(grid, spec.Origin, turned) : ReadLines(grid);

            // Planned removals are deleted only when committing, so a preview leaves the existing
            // grids untouched; the deletions happen before CommitChanges so one commit covers both
            // the new grid and the removals.
            if (commit && defaultReplace is not null && defaultGridsById is not null)
            {
                foreach (Grid old in defaultReplace.Removals.Select(r => defaultGridsById[r.Item1.Id]))
                    old.Delete();
            }

            // committed is null for a preview, and otherwise holds what CommitChanges returned.
            bool? committed = commit
                ? model.CommitChanges(commitMessage ?? $"ObdeDor: create grid {grid.Identifier.GUID}")
                : null;

            (List<string> warnings, string? geometryError) = WarningsAgainstModel(model, built, logger,
                new[] { grid.Identifier.ID.ToString(CultureInfo.InvariantCulture) });

            // A failure to read the model's grids for the check does not fail the creation; its
            // message is appended to the result text instead.
            string result = $"Created grid {grid.Identifier.GUID} ({built.Count} lines).";
            if (geometryError is not null)
                result += " " + geometryError;
            // The removed grid IDs are reported only when the call committed and a replacement was
            // planned; otherwise that field is null.
            return new CreateGridResultDto(ModelEditValidation.Summarize(1, 1, false, commit, committed, true),
                true, result, grid.Identifier.GUID.ToString(), spec.PlannedLines, built,
                spec.RotationDegrees is double angle ? GridRotation.Frame(spec.Origin, angle) : null,
                warnings.Count > 0 ? warnings : null,
                commit && defaultReplace is not null ? defaultReplace.Removals.Select(r => r.Item1.Id).ToList() : null);
        });
    }

    /// <summary>The model's grids' own lines, in the form the check compares against.</summary>
    internal static List<GridLineInfo> ExistingGridLines(Model model)
        => GetGridIndex(model).Lines
            .Select(l => new GridLineInfo { Label = l.Label, Nx = l.Nx, Ny = l.Ny, D = l.D, Grid = l.Grid }).ToList();

    /// <summary>
    /// The warnings a created grid is reported with: the checks of its lines against the lines the model
    /// already holds.
    /// </summary>
    internal static (List<string> Warnings, string? ModelWarning) WarningsAgainstModel(Model model,
        IReadOnlyList<GridLineDto> planned, ILogger logger,
        IReadOnlyCollection<string>? leaveOutGrids = null)
    {
        // Any failure while reading or checking, other than a work-plane restore failure, becomes
        // a note for the caller instead of an exception, so a created grid is still reported.
        try
        {
            var existing = ExistingGridLines(model);
            // Lines whose Grid ID is in leaveOutGrids are dropped so a grid is not compared with
            // itself; CreateGrid passes the new grid's ID, and lines with no Grid ID are always
            // kept.
            if (leaveOutGrids is { Count: > 0 })
            {
                existing = existing.Where(l => l.Grid is null || !leaveOutGrids.Contains(l.Grid)).ToList();
            }

            // The planned lines are converted by GridSyntax.PlanLines into the form GridLocator
            // compares against the existing lines.
            var warnings = GridLocator.NewGridWarnings(GridSyntax.PlanLines(planned), existing);
            foreach (string warning in warnings)
                logger.LogWarning("obdedor_create_grid: {Warning}", warning);
            return (warnings, null);
        }
        catch (WorkPlaneRestoreException)
        {
            // Rethrown so a failure to restore the work plane is never reduced to a warning.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning("obdedor_create_grid: the model's grids could not be read to check the new one: {Message}",
                ex.Message);
            // An empty warning list with the reason as the second value tells the caller the check
            // did not run.
            return (new List<string>(),
                "The model's grids could not be read to check the new one for repeated labels or an overlap (" +
                ex.Message + ").");
        }
    }

    /// <summary>Plans which of the model's grids a default-grid replacement would remove or rename.</summary>
    internal static DefaultGridCheck.ReplacePlan PlanDefaultGridReplace(Model model, ILogger logger,
        out Dictionary<string, Grid> byId)
    {
        // Keys are the grids' numeric IDs as invariant strings, the same form ReadFacts puts in
        // each GridFacts.Id.
        var grids = new Dictionary<string, Grid>(StringComparer.Ordinal);
        // One pass over all grids both collects the facts for the plan and fills the ID-to-Grid
        // map used for deletion.
        var facts = GlobalPlane.Run(model, () =>
        {
            var list = new List<GridFacts>();
            var selector = model.GetModelObjectSelector();
            var enumerator = selector.GetAllObjectsWithType(ModelObject.ModelObjectEnum.GRID);
            while (enumerator.MoveNext())
                if (enumerator.Current is Grid grid)
                {
                    var fact = ReadFacts(grid);
                    grids[fact.Id] = grid;
                    list.Add(fact);
                }
            return list;
        });
        // The out map is handed back only after the enumeration has finished filling it.
        byId = grids;
        // DefaultGridCheck.Plan decides removals and renames from the facts and the settings
        // gathered below.
        return DefaultGridCheck.Plan(facts, DefaultGridSettings(model, logger));
    }

    /// <summary>The standard grids' settings: the built-in defaults first, then any file found with the model.</summary>
    private static List<GridDefault> DefaultGridSettings(Model model, ILogger logger)
    {
        // The built-in defaults come first; each settings file found is appended after them, in
        // the order the candidate folders are returned.
        var list = new List<GridDefault>(DefaultGridCheck.BuiltIn);
        try
        {
            foreach (string folder in TeklaAttributeFolders.GetCandidateFolders(model.GetInfo().ModelPath, logger))
            {
                // Only a file named standard.grd in each candidate folder is considered; a folder
                // without one is skipped.
                string path = Path.Combine(folder, "standard.grd");
                if (!File.Exists(path))
                    continue;
                // A file that ParseGrd cannot read returns null and adds nothing.
                GridDefault? found = DefaultGridCheck.ParseGrd(File.ReadAllText(path), path);
                if (found is not null)
                    list.Add(found);
            }
        }
        catch (WorkPlaneRestoreException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // On a failure the list keeps the built-ins plus any file settings already added
            // before it.
            logger.LogInformation("obdedor_create_grid: the grid settings files were not read ({Message}); the shipped " +
                "defaults are used.", ex.Message);
        }
        return list;
    }

    /// <summary>Reads the identifying and the enumerable properties of a grid.</summary>
    private static GridFacts ReadFacts(Grid grid)
    {
        // A failing Name read leaves the name null instead of aborting the whole plan.
        string? name = null;
        try { name = grid.Name; } catch (Exception) { }
        // SafeOrigin yields (0, 0, 0) when the origin cannot be read.
        PointDto? origin = SafeOrigin(grid);
        // Null coordinate and label strings become empty strings; the six extensions go in the
        // order left X, right X, left Y, right Y, left Z, right Z, and IsMagnetic and FontSize are
        // null when reading them throws.
        return new GridFacts(
            ((ModelObject)grid).Identifier.ID.ToString(CultureInfo.InvariantCulture),
            ((ModelObject)grid).Identifier.GUID.ToString(),
            origin,
            grid.CoordinateX ?? string.Empty,
            grid.CoordinateY ?? string.Empty,
            grid.CoordinateZ ?? string.Empty,
            grid.LabelX ?? string.Empty,
            grid.LabelY ?? string.Empty,
            grid.LabelZ ?? string.Empty,
            new[]
            {
                grid.ExtensionLeftX, grid.ExtensionRightX,
                grid.ExtensionLeftY, grid.ExtensionRightY,
                grid.ExtensionLeftZ, grid.ExtensionRightZ
            },
            name,
            TryRead(() => grid.IsMagnetic),
            TryRead(() => Convert.ToDouble(grid.FontSize, CultureInfo.InvariantCulture)),
            ReadLines(grid));
    }

    /// <summary>
    /// Lists each planned line for which no built line has the same direction, the same label
    /// ignoring case, and a position within 0.5 mm; a line without a position never matches. For
    /// example a planned x-line "A" at 6000 matches a built one at 6000.3 but not one at 6001,
    /// which gives "x-line A".
    /// </summary>
    private static List<string> OffPlan(IReadOnlyList<GridLineDto> planned, IReadOnlyList<GridLineDto> built)
        => planned.Where(p => !built.Any(b => b.Direction == p.Direction
                && string.Equals(b.Label, p.Label, StringComparison.OrdinalIgnoreCase)
                && b.Position is { } bp && p.Position is { } pp
                && Math.Abs(bp - pp) < SamePlaneTolerance))
            .Select(p => p.Direction + " " + p.Label).ToList();

    // ---- Read back -----------------------------------------------------------

    /// <summary>The model's rectangular and radial grids, with warnings about lines Tekla did not build and
    /// about identical grids.</summary>
    public static GridsResultDto GetGrids(Model model)
        => GlobalPlane.Run(model, () =>
        {
            // Rectangular grids only; radial grids are read separately below.
            var grids = new List<GridDto>();
            ModelObjectEnumerator enumerator = model.GetModelObjectSelector()
                .GetAllObjectsWithType(ModelObject.ModelObjectEnum.GRID);
            while (enumerator.MoveNext())
            {
                if (enumerator.Current is Grid grid)
                {
                    // The origin is kept unrounded here because NotBuilt measures the planned
                    // positions from it.
                    var origin = new PointDto(grid.Origin.X, grid.Origin.Y, grid.Origin.Z);
                    List<GridLineDto> lines = ReadLines(grid);
                    // Each grid carries its built lines and, from NotBuilt, the lines its
                    // coordinate strings define without a built plane (null when there are none).
                    grids.Add(new GridDto(grid.Identifier.GUID.ToString(), origin,
                        grid.CoordinateX ?? string.Empty, grid.CoordinateY ?? string.Empty, grid.CoordinateZ ?? string.Empty,
                        grid.LabelX ?? string.Empty, grid.LabelY ?? string.Empty, grid.LabelZ ?? string.Empty,
                        lines, NotBuilt(grid, origin, lines)));
                }
            }

            var warnings = new List<string>();
            // One warning per grid with missing lines, naming at most eight of them and adding ",
            // ..." when there are more.
            foreach (GridDto grid in grids.Where(g => g.NotBuiltLines is { Count: > 0 }))
            {
                warnings.Add($"WARNING: grid {grid.Guid} defines {grid.NotBuiltLines!.Count} line(s) in its coordinate strings that Tekla built no grid " +
                    "plane for (" + string.Join(", ", grid.NotBuiltLines.Take(8).Select(l => l.Direction + " " + l.Label)) +
                    (grid.NotBuiltLines.Count > 8 ? ", ..." : string.Empty) +
                    "); they are listed under notBuiltLines and grid references cannot resolve them.");
            }

            // Grids are grouped on origin and all six strings compared exactly, with no tolerance,
            // so only exact repeats are reported as identical.
            foreach (var group in grids
                .GroupBy(g => (g.Origin.X, g.Origin.Y, g.Origin.Z, g.CoordinateX, g.CoordinateY, g.CoordinateZ,
                    g.LabelX, g.LabelY, g.LabelZ))
                .Where(group => group.Count() > 1))
            {
                warnings.Add($"WARNING: {group.Count()} grids are identical (same origin, coordinates and labels): {string.Join(", ", group.Select(g => g.Guid))}. " +
                    "Duplicates are usually left over from creating a grid twice; the user may want to delete the extras.");
            }

            // A failure reading radial grids does not throw here; it comes back as radial.Error
            // and is appended to the note.
            RadialIndex radial = ReadRadialGrids(model);
            List<RadialGridDto> radialGrids = radial.Grids;
            // The note depends on what exists: no grids at all, radial grids only, or rectangular
            // grids with the reference syntax.
            string note = grids.Count == 0
                ? radialGrids.Count == 0
                    ? "The model has no grids. Create one with obdedor_create_grid, or give locations as x/y/z coordinates."
                    : "The model has no rectangular grids; grid references can use the radial grids' labels."
                : "Positions are global millimetres. Refer to an intersection as grid \"A/1\" with z or level.";
            if (radialGrids.Count > 0)
            {
                note += $" {radialGrids.Count} RADIAL grid(s) are listed under radialGrids with their arcs, radial lines and levels. A reference " +
                    "\"<arc>/<radial line>\" (either order) resolves to where the radial line crosses the arc, and an arc or " +
                    "radial line with a rectangular grid line also resolves; two radial lines (they meet only at the centre) " +
                    "and two arcs are refused.";
            }
            if (radial.Error != null)
                note += " Radial grids could not be read: " + radial.Error;
            if (warnings.Count > 0)
                note += " " + string.Join(" ", warnings);

            // radialGrids is null rather than an empty list when the model has none.
            return new GridsResultDto(grids.Count, grids, radialGrids.Count == 0 ? null : radialGrids, note);
        });

    private static RadialIndex ReadRadialGrids(Model model)
        => GlobalPlane.Run(model, () =>
        {
            // The index gathers arcs, radial lines, levels and unusable labels from every radial
            // grid for reference resolution.
            var index = new RadialIndex();
            // Any exception stops the enumeration; grids read before it stay in the index and the
            // message is kept in Error.
            try
            {
                ModelObjectEnumerator enumerator = model.GetModelObjectSelector()
                    .GetAllObjectsWithType(ModelObject.ModelObjectEnum.RADIAL_GRID);
                while (enumerator.MoveNext())
                {
                    // ReadRadialGrid both returns the grid's DTO and adds its surfaces to the
                    // shared index.
                    if (enumerator.Current is RadialGrid grid)
                        index.Grids.Add(ReadRadialGrid(grid, index));
                }
            }
            catch (Exception ex)
            {
                index.Error = ex.Message;
            }
            return index;
        });

    /// <summary>The model's radial grids in the form the structure checks use; empty when they cannot be read.</summary>
    internal static List<RadialGridInfo> ReadRadialInfos(Model model)
    {
        // Any exception other than a work-plane restore failure gives an empty list, so checks
        // that use these infos carry on without radial grids.
        try
        {
            return ReadRadialGrids(model).Infos;
        }
        catch (Exception ex) when (ex is not WorkPlaneRestoreException)
        {
            return new List<RadialGridInfo>();
        }
    }

    /// <summary>Reads one radial grid's arcs, radial lines and levels, adding them to the index.</summary>
    private static RadialGridDto ReadRadialGrid(RadialGrid grid, RadialIndex index)
    {
        // Arcs and straight planes are collected first, because the centre that radial lines are
        // measured from is known only after every arc is read.
        var arcs = new List<PlanArc>();
        var levels = new List<IndexedPlane>();
        var straights = new List<(string Label, double Nx, double Ny, double D, Point[] Corners)>();
        var notes = new List<string>();
        // A failure while reading the children is recorded as a note, and the surfaces read before
        // it are still used.
        try
        {
            ModelObjectEnumerator children = grid.GetChildren();
            while (children.MoveNext())
            {
                // A cylindrical surface with a base arc is an arc of the grid; any other child is
                // handled as a grid plane below.
                if (children.Current is GridCylindricalSurface surface && surface.CylinderBase is { } arc)
                {
                    string label = (surface.Label ?? string.Empty).Trim();
                    Vector normal = arc.Normal;
                    // The arc's axis must be vertical: |Nz| / |N| of at least 0.9999, which allows
                    // a tilt under about 0.81 degrees; a zero-length normal is refused as well.
                    double length = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
                    if (length < 1e-12 || Math.Abs(normal.Z) / length < AxisAlignment)
                    {
                        // The label is recorded as unusable so NoVerticalLine can explain why a
                        // reference to it fails.
                        index.Unusable[label] = "its arc is not about a vertical axis";
                        notes.Add("arc '" + label + "' is not about a vertical axis and cannot be used in grid references");
                        continue;
                    }
                    // The arc is turned into a PlanArc from its centre, radius, start direction,
                    // start tangent and angle.
                    arcs.Add(RadialGridGeometry.FromArc(label, arc.CenterPoint.X, arc.CenterPoint.Y, arc.Radius,
                        arc.StartDirection.X, arc.StartDirection.Y, arc.StartTangent.X, arc.StartTangent.Y, arc.Angle));
                    continue;
                }

                // Children that are neither usable arcs nor grid planes with a plane are skipped.
                if (children.Current is not GridPlane gridPlane || gridPlane.Plane is null)
                    continue;

                Plane plane = gridPlane.Plane;
                string planeLabel = (gridPlane.Label ?? string.Empty).Trim();
                Vector axisX = plane.AxisX;
                Vector axisY = plane.AxisY;
                // The normal is AxisX × AxisY; for example AxisX (1,0,0) and AxisY (0,1,0) give
                // (0,0,1), a horizontal plane.
                double nx = axisX.Y * axisY.Z - axisX.Z * axisY.Y;
                double ny = axisX.Z * axisY.X - axisX.X * axisY.Z;
                double nz = axisX.X * axisY.Y - axisX.Y * axisY.X;
                double normalLength = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // Parallel or zero axes give no normal, and the plane is skipped.
                if (normalLength < 1e-12)
                    continue;
                nx /= normalLength;
                ny /= normalLength;
                nz /= normalLength;

                // A horizontal plane is a level: D is normal · origin and its height is the
                // origin's Z.
                if (Math.Abs(nz) > AxisAlignment)
                {
                    double d = nx * plane.Origin.X + ny * plane.Origin.Y + nz * plane.Origin.Z;
                    levels.Add(new IndexedPlane(planeLabel, nx, ny, nz, d, "level", plane.Origin.Z));
                }
                else if (Math.Abs(nz) < 1 - AxisAlignment + 1e-9)
                {
                    // The plan normal is renormalised after Nz is dropped so that D, computed in
                    // plan, is a true distance.
                    double planLength = Math.Sqrt(nx * nx + ny * ny);
                    nx /= planLength;
                    ny /= planLength;
                    Point origin = plane.Origin;
                    // The corners are the plane's origin and the points reached by adding AxisX,
                    // AxisY and both; they are projected below to tell which side of the centre
                    // the plane extends to.
                    straights.Add((planeLabel, nx, ny, nx * origin.X + ny * origin.Y, new[]
                    {
                        origin,
                        new Point(origin.X + axisX.X, origin.Y + axisX.Y, origin.Z + axisX.Z),
                        new Point(origin.X + axisY.X, origin.Y + axisY.Y, origin.Z + axisY.Z),
                        new Point(origin.X + axisX.X + axisY.X, origin.Y + axisX.Y + axisY.Y, origin.Z + axisX.Z + axisY.Z)
                    }));
                }
                else
                {
                    // Tilted planes are recorded as unusable, with a note, instead of being
                    // resolved.
                    index.Unusable[planeLabel] = "its grid plane is neither vertical nor horizontal";
                    notes.Add("plane '" + planeLabel + "' is neither vertical nor horizontal and cannot be used in grid references");
                }
            }
        }
        catch (Exception ex)
        {
            notes.Add("the grid's surfaces could not all be read: " + ex.Message);
        }

        // The grid origin is the centre unless the arcs share one.
        double cx = grid.Origin.X;
        double cy = grid.Origin.Y;
        // Every arc's centre is compared with the first arc's within 0.5 mm; when all match, that
        // first centre is used.
        if (arcs.Count > 0 && arcs.All(a => Math.Abs(a.Cx - arcs[0].Cx) <= SamePlaneTolerance
                && Math.Abs(a.Cy - arcs[0].Cy) <= SamePlaneTolerance))
        {
            cx = arcs[0].Cx;
            cy = arcs[0].Cy;
        }
        else if (arcs.Count > 0)
        {
            notes.Add("the arcs do not share one centre; radial lines are measured from the grid origin");
        }

        var radialLines = new List<PlanRadialLine>();
        var radialLineDtos = new List<RadialLineDto>();
        foreach (var straight in straights)
        {
            // u = (-Ny, Nx) is the normal turned 90 degrees, the line's direction in plan; for a
            // normal (0, 1), u is (-1, 0).
            double ux = -straight.Ny;
            double uy = straight.Nx;
            // Each corner's signed distance along u from the centre shows how far the plane runs
            // to either side of it.
            List<double> along = straight.Corners.Select(p => (p.X - cx) * ux + (p.Y - cy) * uy).ToList();
            // The side from the plane's extent and the side from the arcs it meets are combined; 0
            // means the side could not be told.
            int side = RadialGridGeometry.CombineSides(
                RadialGridGeometry.SideFromExtent(along.Min(), along.Max()),
                RadialGridGeometry.SideFromArcs(straight.Nx, straight.Ny, arcs));
            var line = new PlanRadialLine(straight.Label, straight.Nx, straight.Ny, straight.D, cx, cy, side);
            // A line counts as radial only if its offset from the centre is within 0.5 mm.
            bool throughCentre = RadialGridGeometry.CentreOffset(line) <= SamePlaneTolerance;
            radialLines.Add(line);
            // The direction in degrees, rounded to three places, is given only when the side is
            // known, and is null otherwise.
            radialLineDtos.Add(new RadialLineDto(straight.Label,
                side != 0 ? Math.Round(RadialGridGeometry.DirectionDegrees(straight.Nx, straight.Ny, side), 3) : (double?)null,
                throughCentre));
            if (!throughCentre)
                notes.Add("radial line '" + straight.Label + "' does not pass through the centre and is not resolved");
            else if (side == 0)
                notes.Add("which side of the centre radial line '" + straight.Label +
                    "' runs to could not be told; it resolves only with an arc that it crosses on one side");
        }

        // The grid's surfaces are added to the shared index so references can find them across all
        // radial grids.
        index.Arcs.AddRange(arcs);
        index.Lines.AddRange(radialLines);
        index.Levels.AddRange(levels);
        // The infos list only lines through the centre, with their direction in radians; the flag
        // is set when the line's side is unknown.
        index.Infos.Add(new RadialGridInfo(cx, cy,
            arcs.Select(a => new RadialArcInfo(a.Label, a.Radius, a.StartAngle, a.Sweep)).ToList(),
            radialLines.Where(l => RadialGridGeometry.CentreOffset(l) <= SamePlaneTolerance)
                .Select(l => new RadialLineInfo(l.Label,
                    RadialGridGeometry.DirectionDegrees(l.Nx, l.Ny, l.Side) * Math.PI / 180d, l.Side == 0))
                .ToList()));

        // The grid is usable when it has an arc or a line through the centre; arc start and sweep
        // are converted from radians to degrees and rounded to three places.
        return new RadialGridDto(grid.Identifier.GUID.ToString(),
            new PointDto(Math.Round(grid.Origin.X, 3), Math.Round(grid.Origin.Y, 3), Math.Round(grid.Origin.Z, 3)),
            grid.RadialCoordinates ?? string.Empty,
            grid.AngularCoordinates ?? string.Empty,
            grid.CoordinateZ ?? string.Empty,
            grid.RadialLabels ?? string.Empty,
            grid.AngularLabels ?? string.Empty,
            grid.LabelZ ?? string.Empty,
            arcs.Count > 0 || radialLineDtos.Any(l => l.ThroughCentre),
            new PointDto(Math.Round(cx, 3), Math.Round(cy, 3), Math.Round(grid.Origin.Z, 3)),
            arcs.Select(a => new RadialArcDto(a.Label, Math.Round(a.Radius, 3),
                Math.Round(a.StartAngle * 180d / Math.PI, 3), Math.Round(a.Sweep * 180d / Math.PI, 3))).ToList(),
            radialLineDtos,
            levels.Select(l => new GridLineDto(l.Label, "level",
                l.Position is { } position ? Math.Round(position, 3) : null, null, null)).ToList(),
            notes.Count == 0 ? null : notes);
    }

    // ---- Resolve grid references ---------------------------------------------

    /// <summary>
    /// Turns each location into a global point, or the reason it cannot be placed. A grid index served from the
    /// cache is read again from the model when a grid or level reference failed against it.
    /// </summary>
    public static List<(PointDto? Point, string? Error)> Resolve(Model model, IReadOnlyList<LocationDto> locations)
    {
        // The first pass may use a cached index; it is kept unless the cache was used and some
        // location that has no frame but names a grid or level failed.
        var results = Resolve(model, locations, fresh: false, out bool usedCache);
        if (!usedCache || !results.Where((r, i) => r.Error != null && locations[i].Frame is null
                && (!string.IsNullOrWhiteSpace(locations[i].Grid) || !string.IsNullOrWhiteSpace(locations[i].Level))).Any())
            return results;
        // A failure against a cached index might come from that index being stale, so the whole
        // list is resolved again from a fresh reading.
        return Resolve(model, locations, fresh: true, out _);
    }

    private static List<(PointDto? Point, string? Error)> Resolve(Model model, IReadOnlyList<LocationDto> locations,
        bool fresh, out bool usedCache)
    {
        // Set true only when IndexAllPlanes serves the planes from the cache.
        usedCache = false;
        // All three are created on first need: planes for the first grid or level reference, the
        // radial index on first use of the Lazy, and the member-frame cache on the first frame
        // location.
        List<IndexedPlane>? planes = null;
        Lazy<RadialIndex>? radial = null;
        Dictionary<string, MemberFrame>? frames = null;
        var results = new List<(PointDto? Point, string? Error)>(locations.Count);
        foreach (LocationDto location in locations)
        {
            // A location with a frame is resolved by MemberFrameOperations alone; its grid and
            // level fields are not read, and missing dx, dy and dz count as 0.
            if (location.Frame is { } frame)
            {
                try
                {
                    PointDto point = MemberFrameOperations.Resolve(model, frame,
                        frames ??= new Dictionary<string, MemberFrame>(StringComparer.OrdinalIgnoreCase));
                    results.Add((new PointDto(point.X + location.Dx.GetValueOrDefault(),
                        point.Y + location.Dy.GetValueOrDefault(), point.Z + location.Dz.GetValueOrDefault()), null));
                }
                catch (ModelEditValidationException ex)
                {
                    // Validation errors become that location's error and the loop carries on;
                    // other exceptions propagate.
                    results.Add((null, ex.Message));
                }
                continue;
            }

            // The model's planes are read at most once per call and shared by every later
            // location.
            if ((!string.IsNullOrWhiteSpace(location.Grid) || !string.IsNullOrWhiteSpace(location.Level)) && planes == null)
                planes = IndexAllPlanes(model, fresh, out usedCache);

            try
            {
                // Locations with neither a grid nor a level get an empty plane list, since plain
                // coordinates need no index.
                results.Add((ResolveOne(location, planes ?? new List<IndexedPlane>(),
                    radial ??= new Lazy<RadialIndex>(() => ReadRadialGrids(model))), null));
            }
            catch (ModelEditValidationException ex)
            {
                results.Add((null, ex.Message));
            }
        }
        return results;
    }

    /// <summary>Resolves one location against the given grid lines and levels only.</summary>
    internal static PointDto ResolveAgainstLines(IReadOnlyList<GridLinePlane> lines, IReadOnlyList<GridLevelPlane> levels,
        LocationDto location)
    {
        // Lines become vertical planes (Nz 0) and levels horizontal planes with normal (0, 0, 1)
        // and D equal to Z; the empty radial index means radial labels never resolve here.
        List<IndexedPlane> planes = lines
            .Select(l => new IndexedPlane(l.Label, l.Nx, l.Ny, 0d, l.D, l.Direction, null, l.Grid))
            .Concat(levels.Select(l => new IndexedPlane(l.Label, 0d, 0d, 1d, l.Z, "level", l.Z)))
            .ToList();
        return ResolveOne(location, planes, new Lazy<RadialIndex>(() => new RadialIndex()));
    }

    private static PointDto ResolveOne(LocationDto location, List<IndexedPlane> planes, Lazy<RadialIndex> radial)
    {
        double x, y, z;
        var errors = new List<string>();
        // A level error is collected instead of thrown so it can be reported together with any
        // grid-line errors.
        IndexedPlane? level = CollectError(() => FindLevel(location, planes, radial), errors);
        ParsedPlace? place = string.IsNullOrWhiteSpace(location.Grid) ? null : PlaceReference.Parse(location.Grid, "grid");
        if (place != null)
            GridSyntax.CheckHeight(location, place, "grid");
        // A level height written inside the grid reference takes precedence over location.Z.
        double? height = place?.LevelZ ?? location.Z;

        // A reference written as coordinates supplies x and y directly; z comes from the named
        // level when there is one, and otherwise from the height.
        if (place != null && place.IsCoordinates)
        {
            if (errors.Count > 0)
                throw new ModelEditValidationException(string.Join(" ", errors));
            x = place.X;
            y = place.Y;
            z = level?.Position ?? height.Value;
        }
        else if (place != null)
        {
            PlaceLine first = place.First;
            PlaceLine second = place.Second;
            // Both lines are looked up before any error is thrown so the message lists every
            // problem at once.
            var (firstRef, secondRef) = FindVerticalPair(first, second, planes, place.Text, radial, errors);
            if (errors.Count > 0)
                throw new ModelEditValidationException(string.Join(" ", errors));

            // When both lines are straight planes, the point is the meeting of three planes;
            // without a named level, a horizontal plane at the given height is used.
            if (firstRef!.Plane is { } firstPlane && secondRef!.Plane is { } secondPlane)
            {
                IndexedPlane levelPlane = level ?? new IndexedPlane("z", 0d, 0d, 1d, height.Value, "level", height);
                var point = Intersect(firstPlane, secondPlane, levelPlane)
                    ?? throw new ModelEditValidationException("Grid lines '" + first.Text + "' and '" + second.Text +
                        "' in \"" + location.Grid + "\" are parallel, so they do not intersect. Use one line from each direction.");
                (x, y, z) = point;
            }
            else
            {
                // At least one line is a radial line or an arc, so the point is found in plan
                // first.
                PlanResult plan = IntersectInPlan(firstRef, secondRef!);
                if (!plan.Ok)
                    throw new ModelEditValidationException("Grid reference \"" + location.Grid + "\": " + plan.Message);
                x = plan.X;
                y = plan.Y;
                // z solves the level plane's equation at (x, y); for a level with normal (0,0,1)
                // and D 3000 this gives 3000.
                z = level is null ? height.Value : (level.D - level.Nx * x - level.Ny * y) / level.Nz;
            }
        }
        else
        {
            // Plain coordinates: x and y come from the location, and z from a named level when
            // there is one.
            if (errors.Count > 0)
                throw new ModelEditValidationException(string.Join(" ", errors));
            x = location.X!.Value;
            y = location.Y!.Value;
            z = level?.Position ?? location.Z!.Value;
        }

        // The offsets dx, dy and dz are added last, whichever way the point was found; a missing
        // offset counts as 0.
        return new PointDto(x + location.Dx.GetValueOrDefault(), y + location.Dy.GetValueOrDefault(),
            z + location.Dz.GetValueOrDefault());
    }

    /// <summary>
    /// The result depends on what a is: a radial line or an arc is paired with b's kind, and a
    /// straight a swaps the arguments; the caller reaches here only when at least one of the two is
    /// radial or an arc.
    /// </summary>
    private static PlanResult IntersectInPlan(VerticalRef a, VerticalRef b)
    {
        if (a.Radial is { } radialLine)
        {
            if (b.Arc is { } arc)
                return RadialGridGeometry.RadialLineWithArc(radialLine, arc);
            if (b.Radial is { } otherLine)
                return RadialGridGeometry.TwoRadialLines(radialLine, otherLine);
            return WithStraight(b.Plane!, (nx, ny, d) =>
                RadialGridGeometry.RadialLineWithStraight(radialLine, b.Plane!.Label, nx, ny, d));
        }
        if (a.Arc is { } firstArc)
        {
            if (b.Radial is { } line)
                return RadialGridGeometry.RadialLineWithArc(line, firstArc);
            if (b.Arc is { } otherArc)
                return RadialGridGeometry.TwoArcs(firstArc, otherArc);
            return WithStraight(b.Plane!, (nx, ny, d) =>
                RadialGridGeometry.ArcWithStraight(firstArc, b.Plane!.Label, nx, ny, d));
        }
        return IntersectInPlan(b, a);
    }

    private static PlanResult WithStraight(IndexedPlane plane, Func<double, double, double, PlanResult> use)
    {
        // The plan normal and D are divided by the plan length so the geometry helpers receive a
        // unit normal; for example (3, 4) with D 10 becomes (0.6, 0.8) with D 2.
        double length = Math.Sqrt(plane.Nx * plane.Nx + plane.Ny * plane.Ny);
        return use(plane.Nx / length, plane.Ny / length, plane.D / length);
    }

    /// <summary>
    /// Only validation errors are collected, and they give null; any other exception propagates.
    /// </summary>
    private static T? CollectError<T>(Func<T> find, List<string> errors) where T : class
    {
        try
        {
            return find();
        }
        catch (ModelEditValidationException ex)
        {
            errors.Add(ex.Message);
            return default;
        }
    }

    private static IndexedPlane? FindLevel(LocationDto location, List<IndexedPlane> planes, Lazy<RadialIndex> radial)
    {
        if (string.IsNullOrWhiteSpace(location.Level))
            return null;

        string label = location.Level!.Trim();
        // Level labels are matched ignoring case, and coincident levels from different grids
        // collapse to one match.
        List<IndexedPlane> matches = Distinct(planes.Where(p => p.Direction == "level"
            && string.Equals(p.Label, label, StringComparison.OrdinalIgnoreCase)));
        // Radial grids' levels are searched only when no rectangular level matches.
        if (matches.Count == 0)
            matches = Distinct(radial.Value.Levels.Where(p => string.Equals(p.Label, label, StringComparison.OrdinalIgnoreCase)));

        // When no named level matches, a label that PlaceReference reads as a height is turned
        // into a horizontal plane at that height.
        if (matches.Count == 0 && PlaceReference.IsServerLevel(label) && PlaceReference.MetresToMm(label) is { } z)
            return new IndexedPlane(label, 0d, 0d, 1d, z, "level", z);

        // No match gives an error listing the model's levels, one match is the level, and several
        // heights under one label are refused as ambiguous.
        return matches.Count switch
        {
            0 => throw new ModelEditValidationException("No grid level labelled '" + label + "'. Levels in this model: " +
                Join(planes.Where(p => p.Direction == "level").Concat(radial.Value.Levels)) + "."),
            1 => matches[0],
            _ => throw new ModelEditValidationException($"The level label '{label}' exists at {matches.Count} different heights in different grids, so it is ambiguous; give z in millimetres instead.")
        };
    }

    /// <summary>
    /// Finds both lines of a reference. A label that is ambiguous on its own is narrowed to the grids the other
    /// line belongs to.
    /// </summary>
    private static (VerticalRef? First, VerticalRef? Second) FindVerticalPair(PlaceLine first, PlaceLine second,
        List<IndexedPlane> planes, string reference, Lazy<RadialIndex> radial, List<string> errors)
    {
        // Each line is first looked up alone, recording both the error and whether it failed only
        // by being ambiguous.
        VerticalRef? firstRef = TryVertical(first, planes, reference, radial, null, out string? firstError, out bool firstAmbiguous);
        VerticalRef? secondRef = TryVertical(second, planes, reference, radial, null, out string? secondError, out bool secondAmbiguous);

        // Only one side is narrowed: an ambiguous line is looked up again within the grids that
        // hold the other line, and the error is cleared when that gives one match.
        if (firstAmbiguous && secondRef?.Grids is { Count: > 0 } secondGrids)
        {
            VerticalRef? narrowed = TryVertical(first, planes, reference, radial, secondGrids, out _, out _);
            if (narrowed != null)
            {
                firstRef = narrowed;
                firstError = null;
            }
        }
        else if (secondAmbiguous && firstRef?.Grids is { Count: > 0 } firstGrids)
        {
            VerticalRef? narrowed = TryVertical(second, planes, reference, radial, firstGrids, out _, out _);
            if (narrowed != null)
            {
                secondRef = narrowed;
                secondError = null;
            }
        }

        // Errors are added only after narrowing, so an ambiguity resolved there is not reported.
        if (firstError != null)
            errors.Add(firstError);
        if (secondError != null)
            errors.Add(secondError);
        return (firstRef, secondRef);
    }

    private static VerticalRef? TryVertical(PlaceLine written, List<IndexedPlane> planes, string reference,
        Lazy<RadialIndex> radial, IReadOnlyCollection<string>? inGrids, out string? error, out bool ambiguous)
    {
        error = null;
        ambiguous = false;
        try
        {
            // AmbiguousGridLineException derives from ModelEditValidationException, so it must be
            // caught first to set the ambiguous flag.
            return FindVertical(written, planes, reference, radial, inGrids);
        }
        catch (AmbiguousGridLineException ex)
        {
            error = ex.Message;
            ambiguous = true;
            return null;
        }
        catch (ModelEditValidationException ex)
        {
            error = ex.Message;
            return null;
        }
    }

    private static VerticalRef FindVertical(PlaceLine written, List<IndexedPlane> planes, string reference,
        Lazy<RadialIndex> radial, IReadOnlyCollection<string>? inGrids = null)
    {
        // Levels and tilted planes are left out; only vertical planes can be the lines of a grid
        // reference.
        List<IndexedPlane> vertical = planes
            .Where(p => p.Direction != "level" && Math.Abs(p.Nz) < 1 - AxisAlignment + 1e-9).ToList();

        // Choose matches the written text against the available labels and returns the label plus
        // any offset; null means no straight line matched.
        if (PlaceReference.Choose(written, vertical.Select(p => p.Label), reference) is { } choice)
        {
            var (label, offset, hasOffset) = choice;
            List<IndexedPlane> named = vertical
                .Where(p => string.Equals(p.Label, label, StringComparison.OrdinalIgnoreCase)).ToList();
            // The same line repeated in several grids collapses to one plane here, so it is not
            // ambiguous.
            List<IndexedPlane> distinct = Distinct(named);
            // Narrowing applies only with a partner's grids and only when exactly one position
            // remains inside them.
            if (distinct.Count > 1 && inGrids is { Count: > 0 })
            {
                List<IndexedPlane> inGrid = Distinct(named.Where(p => p.Grid != null && inGrids.Contains(p.Grid)));
                if (inGrid.Count == 1)
                    distinct = inGrid;
            }
            if (distinct.Count > 1)
                throw new AmbiguousGridLineException($"The grid line label '{label}' exists at {distinct.Count} different positions in different grids, so \"{reference}\" is ambiguous; give x and y instead.");

            IndexedPlane plane = distinct[0];
            // These are the IDs of every grid holding a plane with this label that coincides with
            // the chosen one; the partner line uses them for narrowing.
            List<string> grids = named
                .Where(p => p.Grid != null && Distinct([plane, p]).Count == 1)
                .Select(p => p.Grid!)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (!hasOffset)
                return new VerticalRef(plane, null, null, grids);

            // Shift moves the plane by the offset and returns null when the plane has no direction
            // in plan; the shifted plane carries the written text as its label.
            var shifted = PlaceReference.Shift(plane.Nx, plane.Ny, plane.D, offset)
                ?? throw new ModelEditValidationException("Grid line '" + label + "' (from \"" + reference +
                    "\") has no direction in plan, so it cannot carry an offset.");
            return new VerticalRef(new IndexedPlane(written.Text, shifted.Item1, shifted.Item2, 0d, shifted.Item3,
                plane.Direction, null, plane.Grid), null, null, grids);
        }

        // Radial grids are read, through the Lazy, only when no straight line matched.
        RadialIndex index = radial.Value;
        if (FindRadial(written.Text, reference, index) is { } found)
            return found;

        // A label that matches a radial line or arc only once the offset is removed is refused,
        // because offsets are read on straight lines only.
        string? baseLabel = written.BaseLabel;
        if (baseLabel != null && FindRadial(baseLabel, reference, index) != null)
            throw new ModelEditValidationException("'" + written.Text + "' (from \"" + reference +
                "\") reads as radial grid line or arc '" + baseLabel + "' with an offset; offsets are only read on " +
                "straight grid lines. Give the radial reference without the offset and add dx/dy, or give x and y.");

        throw new ModelEditValidationException(NoVerticalLine(written.Text, reference, planes, index));
    }

    private static VerticalRef? FindRadial(string label, string reference, RadialIndex index)
    {
        // Matching ignores case, and coincident copies from several grids count once.
        List<PlanRadialLine> lines = DistinctRadialLines(index.Lines
            .Where(l => string.Equals(l.Label, label, StringComparison.OrdinalIgnoreCase)));
        List<PlanArc> arcs = DistinctArcs(index.Arcs
            .Where(a => string.Equals(a.Label, label, StringComparison.OrdinalIgnoreCase)));

        // Exactly one radial line or exactly one arc resolves; any other non-zero mix, such as one
        // line and one arc under the same label, is ambiguous.
        return (lines.Count, arcs.Count) switch
        {
            (0, 0) => null,
            (1, 0) => new VerticalRef(null, lines[0], null),
            (0, 1) => new VerticalRef(null, null, arcs[0]),
            _ => throw new ModelEditValidationException(
                $"The radial grid label '{label}' names {lines.Count + arcs.Count} different lines or arcs ({lines.Count} radial line(s), " +
                $"{arcs.Count} arc(s)) in the model's radial grids, so \"{reference}\" is ambiguous; give x and y instead.")
        };
    }

    private static string NoVerticalLine(string label, string reference, List<IndexedPlane> planes, RadialIndex radial)
    {
        string lines = Join(planes.Where(p => p.Direction != "level"));
        // A label recorded as unusable is explained by its reason first, ahead of the general list
        // of labels.
        if (radial.Unusable.TryGetValue(label, out string? reason))
            return "'" + label + "' (from \"" + reference + "\") is a surface of a RADIAL grid that cannot be used in " +
                "grid references: " + reason + ". Give x and y for this point.";

        string message = "No grid line labelled '" + label + "' (from \"" + reference + "\"). Grid lines in this model: " +
            lines + ".";
        if (radial.Arcs.Count > 0 || radial.Lines.Count > 0)
            message += " Radial grid arcs: " + JoinLabels(radial.Arcs.Select(a => a.Label)) +
                "; radial lines: " + JoinLabels(radial.Lines.Select(l => l.Label)) + ".";
        if (radial.Error != null)
            return message + " Radial grids could not be read: " + radial.Error;
        return message;
    }

    private static string JoinLabels(IEnumerable<string> labels)
    {
        // At most 60 distinct labels, ignoring case, are listed so the message stays bounded.
        List<string> list = labels.Distinct(StringComparer.OrdinalIgnoreCase).Take(60).ToList();
        return list.Count != 0 ? string.Join(", ", list) : "(none)";
    }

    private static List<PlanRadialLine> DistinctRadialLines(IEnumerable<PlanRadialLine> lines)
    {
        var distinct = new List<PlanRadialLine>();
        foreach (PlanRadialLine line in lines)
        {
            // Two lines coincide when their normals are parallel in either sense and D, centre and
            // side agree once the sign is flipped; for example normal (1,0), D 5, side 1 equals
            // normal (-1,0), D -5, side -1.
            if (!distinct.Any(d =>
                {
                    double dot = d.Nx * line.Nx + d.Ny * line.Ny;
                    int sign = Math.Sign(dot);
                    return Math.Abs(dot) > AxisAlignment
                        && Math.Abs(d.D - sign * line.D) < SamePlaneTolerance
                        && Math.Abs(d.Cx - line.Cx) < SamePlaneTolerance
                        && Math.Abs(d.Cy - line.Cy) < SamePlaneTolerance
                        && d.Side == sign * line.Side;
                }))
                distinct.Add(line);
        }
        return distinct;
    }

    private static List<PlanArc> DistinctArcs(IEnumerable<PlanArc> arcs)
    {
        var distinct = new List<PlanArc>();
        foreach (PlanArc arc in arcs)
        {
            // Arcs coincide on centre, radius and sweep; the start angle is ignored for a full
            // circle, whose start does not change its shape.
            if (!distinct.Any(d => Math.Abs(d.Cx - arc.Cx) < SamePlaneTolerance
                    && Math.Abs(d.Cy - arc.Cy) < SamePlaneTolerance
                    && Math.Abs(d.Radius - arc.Radius) < SamePlaneTolerance
                    && Math.Abs(d.Sweep - arc.Sweep) < 1e-06
                    && (Math.Abs(d.StartAngle - arc.StartAngle) < 1e-06 || d.Sweep >= 2 * Math.PI - 1e-9)))
                distinct.Add(arc);
        }
        return distinct;
    }

    /// <summary>The planes with coincident duplicates (same plane, either normal sense) left out.</summary>
    private static List<IndexedPlane> Distinct(IEnumerable<IndexedPlane> planes)
    {
        var distinct = new List<IndexedPlane>();
        foreach (IndexedPlane plane in planes)
        {
            // Flipping a normal also flips D, so D is compared after multiplying by the sign of
            // the dot product; for example normal (1,0,0) with D 6000 equals normal (-1,0,0) with
            // D -6000.
            if (!distinct.Any(d =>
                {
                    double dot = d.Nx * plane.Nx + d.Ny * plane.Ny + d.Nz * plane.Nz;
                    return Math.Abs(dot) > AxisAlignment && Math.Abs(d.D - Math.Sign(dot) * plane.D) < SamePlaneTolerance;
                }))
                distinct.Add(plane);
        }
        return distinct;
    }

    /// <summary>The model's distinct vertical grid planes.</summary>
    internal static List<GridLinePlane> GetVerticalGridPlanes(Model model)
        => Distinct(IndexAllPlanes(model, false)
                .Where(p => p.Direction != "level" && Math.Abs(p.Nz) < 1 - AxisAlignment + 1e-9))
            .Select(p => new GridLinePlane(p.Label, p.Direction, p.Nx, p.Ny, p.D))
            .ToList();

    /// <summary>The model's vertical grid planes, every position of each label kept.</summary>
    internal static List<GridLinePlane> GetVerticalGridPlanesEveryLabel(Model model)
        => IndexAllPlanes(model, false)
            .Where(p => p.Direction != "level" && Math.Abs(p.Nz) < 1 - AxisAlignment + 1e-9)
            .GroupBy(p => p.Label, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => Distinct(g))
            .Select(p => new GridLinePlane(p.Label, p.Direction, p.Nx, p.Ny, p.D, p.Grid))
            .ToList();

    /// <summary>The model's grid levels, one per label and height.</summary>
    internal static List<GridLevelPlane> GetLevels(Model model)
        => IndexAllPlanes(model, false)
            .Where(p => p.Direction == "level")
            .Select(p => new GridLevelPlane(p.Label, p.Position!.Value))
            .GroupBy(l => l.Label + "|" + Math.Round(l.Z / SamePlaneTolerance).ToString(CultureInfo.InvariantCulture))
            .Select(g => g.First())
            .ToList();

    /// <summary>The model's vertical grid lines (distinct within each grid) and its levels, from one reading.</summary>
    internal static (List<GridLinePlane> Lines, List<GridLevelPlane> Levels) GetGridIndex(Model model)
    {
        // Lines are made distinct only within each grid, so the same line standing in two grids is
        // kept once per grid with its grid ID.
        List<IndexedPlane> planes = IndexAllPlanes(model, false);
        List<GridLinePlane> lines = planes
            .Where(p => p.Direction != "level" && Math.Abs(p.Nz) < 1 - AxisAlignment + 1e-9)
            .GroupBy(p => p.Grid ?? string.Empty, StringComparer.Ordinal)
            .SelectMany(g => Distinct(g))
            .Select(p => new GridLinePlane(p.Label, p.Direction, p.Nx, p.Ny, p.D, p.Grid))
            .ToList();
        // Levels are kept once per label and 0.5 mm height bucket (Z / 0.5 rounded), so 3000.2 and
        // 2999.9 both fall into bucket 6000 and the first one is kept.
        List<GridLevelPlane> levels = planes
            .Where(p => p.Direction == "level")
            .Select(p => new GridLevelPlane(p.Label, p.Position!.Value))
            .GroupBy(l => l.Label + "|" + Math.Round(l.Z / SamePlaneTolerance).ToString(CultureInfo.InvariantCulture))
            .Select(g => g.First())
            .ToList();
        return (lines, levels);
    }

    private static string Join(IEnumerable<IndexedPlane> planes)
    {
        // At most 60 distinct labels are listed, ignoring case.
        List<string> labels = planes.Select(p => p.Label).Distinct(StringComparer.OrdinalIgnoreCase).Take(60).ToList();
        return labels.Count != 0 ? string.Join(", ", labels) : "(none — the model has no grids)";
    }

    /// <summary>The point where three planes meet, or null when two of them are parallel.</summary>
    private static (double X, double Y, double Z)? Intersect(IndexedPlane a, IndexedPlane b, IndexedPlane c)
    {
        // Cramer's rule on n · p = D for three planes: each coordinate is a determinant with that
        // column replaced by D, divided by the determinant of the normals.
        double Det(double a1, double a2, double a3, double b1, double b2, double b3, double c1, double c2, double c3)
            => a1 * (b2 * c3 - b3 * c2) - a2 * (b1 * c3 - b3 * c1) + a3 * (b1 * c2 - b2 * c1);

        double det = Det(a.Nx, a.Ny, a.Nz, b.Nx, b.Ny, b.Nz, c.Nx, c.Ny, c.Nz);
        // A near-zero determinant means two of the normals are parallel and there is no single
        // point.
        if (Math.Abs(det) < 1e-09)
            return null;
        return (Det(a.D, a.Ny, a.Nz, b.D, b.Ny, b.Nz, c.D, c.Ny, c.Nz) / det,
            Det(a.Nx, a.D, a.Nz, b.Nx, b.D, b.Nz, c.Nx, c.D, c.Nz) / det,
            Det(a.Nx, a.Ny, a.D, b.Nx, b.Ny, b.D, c.Nx, c.Ny, c.D) / det);
    }

    /// <summary>
    /// For callers that do not need to know whether the cache served the planes.
    /// </summary>
    private static List<IndexedPlane> IndexAllPlanes(Model model, bool fresh = false)
        => IndexAllPlanes(model, fresh, out _);

    /// <summary>
    /// Every grid plane in the model. Within a call that leaves the model unchanged the index is served from the
    /// cache; otherwise, or when asked for fresh, it is read from the model.
    /// </summary>
    private static List<IndexedPlane> IndexAllPlanes(Model model, bool fresh, out bool fromCache)
    {
        fromCache = false;
        // A fresh request, or a call that changes the model, always reads directly and neither
        // uses nor fills the cache.
        if (fresh || !ParallelCalls.CurrentCallLeavesModelUnchanged)
            return ReadAllPlanes(model);

        string? key;
        try
        {
            // A model whose key cannot be built is read directly and not cached.
            key = ModelKey.Of(model);
        }
        catch (Exception ex) when (ex is not WorkPlaneRestoreException)
        {
            key = null;
        }
        if (key == null)
            return ReadAllPlanes(model);

        if (GridIndexCache.TryGet(key, out List<IndexedPlane>? cached))
        {
            fromCache = true;
            // A copy is returned so the caller can change its list without changing the cached
            // one.
            return new List<IndexedPlane>(cached!);
        }

        // The stamp is taken before the read and stored with the planes; a copy is stored so the
        // returned list stays independent of the cache.
        long stamp = GridIndexCache.Stamp;
        List<IndexedPlane> planes = ReadAllPlanes(model);
        GridIndexCache.Store(key, new List<IndexedPlane>(planes), stamp);
        return planes;
    }

    private static List<IndexedPlane> ReadAllPlanes(Model model)
        => GlobalPlane.Run(model, () =>
        {
            var planes = new List<IndexedPlane>();
            ModelObjectEnumerator enumerator = model.GetModelObjectSelector()
                .GetAllObjectsWithType(ModelObject.ModelObjectEnum.GRID);
            while (enumerator.MoveNext())
            {
                if (enumerator.Current is Grid grid)
                    planes.AddRange(IndexPlanes(grid));
            }
            return planes;
        });

    /// <summary>Every grid line's plane of one grid: the plane's unit normal and signed D where D = normal . point.</summary>
    private static IEnumerable<IndexedPlane> IndexPlanes(Grid grid)
    {
        // The grid's numeric ID as an invariant string, the same form CreateGrid passes to leave a
        // grid out of its own check.
        string key = grid.Identifier.ID.ToString(CultureInfo.InvariantCulture);
        ModelObjectEnumerator children = grid.GetChildren();
        // The planes are yielded lazily, so the children are read only while the caller
        // enumerates.
        while (children.MoveNext())
        {
            if (children.Current is not GridPlane gridPlane || gridPlane.Plane is null)
                continue;

            Plane plane = gridPlane.Plane;
            Vector axisX = plane.AxisX;
            Vector axisY = plane.AxisY;
            double nx = axisX.Y * axisY.Z - axisX.Z * axisY.Y;
            double ny = axisX.Z * axisY.X - axisX.X * axisY.Z;
            double nz = axisX.X * axisY.Y - axisX.Y * axisY.X;
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (length < 1e-12)
                continue;
            nx /= length;
            ny /= length;
            nz /= length;
            // D is normal · origin; a plane with normal (1,0,0) through x 6000 gets D 6000.
            double d = nx * plane.Origin.X + ny * plane.Origin.Y + nz * plane.Origin.Z;

            string direction;
            double? position;
            // The direction is given by the axis the normal follows: a horizontal plane is a level
            // at the origin's Z, a normal along X is an x-line at the origin's X, and a normal
            // along Y is a y-line at the origin's Y.
            if (Math.Abs(nz) > AxisAlignment)
            {
                direction = "level";
                position = plane.Origin.Z;
            }
            else if (Math.Abs(nx) > AxisAlignment)
            {
                direction = "x-line";
                position = plane.Origin.X;
            }
            else if (Math.Abs(ny) > AxisAlignment)
            {
                direction = "y-line";
                position = plane.Origin.Y;
            }
            else
            {
                // Planes turned off the axes get the direction "other" and no position.
                direction = "other";
                position = null;
            }
            yield return new IndexedPlane((gridPlane.Label ?? string.Empty).Trim(), nx, ny, nz, d, direction, position, key);
        }
    }

    /// <summary>The lines a grid's coordinate strings define that Tekla built no plane for; null when there are none.</summary>
    private static List<GridLineDto>? NotBuilt(Grid grid, PointDto origin, List<GridLineDto> built)
    {
        List<GridLineDto> planned;
        try
        {
            // The coordinate strings are expanded into positions and labels to compare with what
            // was built; if parsing fails, no missing lines are reported.
            List<double> xs = GridSyntax.Positions(grid.CoordinateX, "X");
            List<double> ys = GridSyntax.Positions(grid.CoordinateY, "Y");
            List<double> zs = GridSyntax.Positions(grid.CoordinateZ, "Z");
            planned = GridSyntax.PlannedLines(origin, xs, Labels(grid.LabelX, xs.Count), ys, Labels(grid.LabelY, ys.Count),
                zs, Labels(grid.LabelZ, zs.Count));
        }
        catch (ModelEditValidationException)
        {
            return null;
        }

        // A built "other" line means the grid is turned, so vertical lines cannot be matched by
        // position and are matched by label only, while levels are still matched by position.
        bool rotated = built.Any(b => b.Direction == "other");
        List<GridLineDto> missing = planned.Where(p => !built.Any(b =>
                rotated && p.Direction != "level"
                    ? b.Direction != "level" && string.Equals(b.Label, p.Label, StringComparison.OrdinalIgnoreCase)
                    : b.Direction == p.Direction && b.Position is { } bp && p.Position is { } pp
                        && Math.Abs(bp - pp) < SamePlaneTolerance))
            .ToList();
        // null rather than an empty list, so grids with nothing missing carry no list.
        return missing.Count != 0 ? missing : null;
    }

    private static List<string> Labels(string? text, int count)
    {
        // Labels are split on spaces and tabs; missing ones are numbered, so "A B" with a count of
        // 3 gives A, B and #3.
        List<string> labels = (text ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        return Enumerable.Range(0, count).Select(i => i < labels.Count ? labels[i] : $"#{i + 1}").ToList();
    }

    private static List<GridLineDto> ReadLines(Grid grid)
    {
        PointDto? origin = null;
        // Lines along the axes keep their position rounded to three places; turned lines are
        // described by GridRotation.Classify relative to the grid origin, which is read once, on
        // the first turned line.
        return IndexPlanes(grid).Select(p =>
        {
            if (p.Direction != "other")
                return new GridLineDto(p.Label, p.Direction, p.Position is { } position ? Math.Round(position, 3) : null, null, null);
            origin ??= SafeOrigin(grid);
            GridLineDto line = GridRotation.Classify(p.Label, p.Nx, p.Ny, p.Nz, p.D, origin, angleDegrees: 0);
            return new GridLineDto(p.Label, "other", null, line.Through, line.Along);
        }).ToList();
    }

    /// <summary>The plane turned about the vertical through the origin that a turned grid is inserted in.</summary>
    private static TransformationPlane TurnedPlane(PointDto origin, double angleDegrees)
    {
        // Both axes lie in the horizontal plane, so the plane turns only about the vertical
        // through the origin.
        var (xx, xy) = GridRotation.AxisX(angleDegrees);
        var (yx, yy) = GridRotation.AxisY(angleDegrees);
        return new TransformationPlane(new Point(origin.X, origin.Y, origin.Z), new Vector(xx, xy, 0), new Vector(yx, yy, 0));
    }

    /// <summary>
    /// Every plane is classified against the given origin and angle, so lines of a turned grid are
    /// described in the turned frame.
    /// </summary>
    private static List<GridLineDto> ReadLines(Grid grid, PointDto origin, double rotationDegrees)
        => IndexPlanes(grid).Select(plane => GridRotation.Classify(plane.Label, plane.Nx, plane.Ny, plane.Nz, plane.D, origin, rotationDegrees)).ToList();

    private static PointDto SafeOrigin(Grid grid)
    {
        // Any failure reading the origin gives (0, 0, 0).
        try { return new PointDto(grid.Origin.X, grid.Origin.Y, grid.Origin.Z); }
        catch (Exception) { return new PointDto(0d, 0d, 0d); }
    }

    /// <summary>
    /// Invariant culture and at most three decimals, for example (1500, 0, 3000.25).
    /// </summary>
    internal static string Format(PointDto point)
        => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", point.X, point.Y, point.Z);

    /// <summary>Reads a value that a Tekla version may not offer; null when the read throws.</summary>
    internal static T? TryRead<T>(Func<T> read) where T : struct
    {
        try
        {
            // Any exception from the read gives null instead of propagating.
            return read();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A plane's unit normal and D = normal · point, its direction ("level", "x-line", "y-line",
    /// "other" or a caller's direction), its axis position or null, and the ID of the grid it came
    /// from.
    /// </summary>
    private sealed record IndexedPlane(string Label, double Nx, double Ny, double Nz, double D, string Direction,
        double? Position, string? Grid = null);

    /// <summary>
    /// Shared across every radial grid read in one pass: Error holds a read failure and Unusable
    /// maps refused labels, ignoring case, to the reason they were refused.
    /// </summary>
    private sealed class RadialIndex
    {
        public string? Error { get; set; }
        public List<RadialGridDto> Grids { get; } = new List<RadialGridDto>();
        public List<PlanRadialLine> Lines { get; } = new List<PlanRadialLine>();
        public List<PlanArc> Arcs { get; } = new List<PlanArc>();
        public List<IndexedPlane> Levels { get; } = new List<IndexedPlane>();
        public List<RadialGridInfo> Infos { get; } = new List<RadialGridInfo>();
        public Dictionary<string, string> Unusable { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Where built in this code, exactly one of Plane, Radial and Arc is set; Grids is filled for
    /// straight lines only and serves to narrow the partner line.
    /// </summary>
    private sealed record VerticalRef(IndexedPlane? Plane, PlanRadialLine? Radial, PlanArc? Arc,
        IReadOnlyList<string>? Grids = null);

    /// <summary>
    /// A distinct type lets TryVertical tell an ambiguous label, which may be narrowed, from any
    /// other failure.
    /// </summary>
    private sealed class AmbiguousGridLineException : ModelEditValidationException
    {
        public AmbiguousGridLineException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A vertical grid line in plan: unit normal (Nx, Ny), D = normal · point, and the ID of the
    /// owning grid when known.
    /// </summary>
    internal sealed record GridLinePlane(string Label, string Direction, double Nx, double Ny, double D, string? Grid = null);

    /// <summary>
    /// A level's label and height in millimetres.
    /// </summary>
    internal sealed record GridLevelPlane(string Label, double Z);
}

/// <summary>
/// Refuses a grid the model already holds: every planned line and level already stands, with the same
/// label at the same place, in one existing grid.
/// </summary>
internal static class DuplicateGridGuard
{
    // Millimetres within which two lines or levels are the same.
    private const double Tolerance = 0.5;

    /// <summary>Why the planned grid is a repeat of an existing one, or null when it is not.</summary>
    public static string? Check(GridSpec spec, IReadOnlyList<GridOperations.GridLinePlane> lines,
        IReadOnlyList<GridOperations.GridLevelPlane> levels)
    {
        // A plan with no lines is never taken as a repeat.
        var planned = GridSyntax.PlanLines(spec.PlannedLines);
        if (planned.Count == 0)
            return null;

        // Every planned level that has a position must already exist with the same label within
        // 0.5 mm; otherwise the grid is not a repeat.
        var plannedLevels = spec.PlannedLines.Where(l => l.Direction == "level" && l.Position.HasValue).ToList();
        if (!plannedLevels.All(p => levels.Any(l => string.Equals(l.Label, p.Label, StringComparison.OrdinalIgnoreCase)
                && Math.Abs(l.Z - p.Position!.Value) <= Tolerance)))
            return null;

        // A repeat needs all planned lines in one existing grid; lines without a grid ID are
        // grouped together under an empty key.
        foreach (var grid in lines.GroupBy(l => l.Grid ?? string.Empty, StringComparer.Ordinal))
        {
            bool all = planned.All(p => grid.Any(l =>
            {
                // A line matches when the label agrees ignoring case, the normals are parallel in
                // either sense, and D agrees within 0.5 mm after the sign flip; for example (1,0)
                // with D 6000 matches (-1,0) with D -6000.
                double dot = p.Nx * l.Nx + p.Ny * l.Ny;
                return string.Equals(p.Label, l.Label, StringComparison.OrdinalIgnoreCase)
                    && Math.Abs(Math.Abs(dot) - 1) < 1e-6
                    && Math.Abs(l.D - Math.Sign(dot) * p.D) <= Tolerance;
            }));
            // The first grid holding every planned line is named in the refusal, with its ID when
            // it has one.
            if (all)
                return "The model already has this grid" + (grid.Key.Length > 0 ? " (" + grid.Key + ")" : string.Empty)
                    + ": its lines " + string.Join(", ", planned.Select(p => p.Label).Distinct(StringComparer.OrdinalIgnoreCase))
                    + " already stand at the same places, so nothing was created. Use the existing grid (obdedor_get_grids lists it).";
        }

        // No single grid holds every planned line, so the grid may be created.
        return null;
    }
}
