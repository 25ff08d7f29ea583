/*
 * Exposes four MCP tools over the live Tekla model's grids: creating a grid, listing grids,
 * turning grid references into global points, and finding the parts standing at a grid reference.
 * Each public tool method checks its arguments in plain code first. It then hands the model work
 * to a private NoInlining method that runs a lambda through TeklaModelService.Execute. Every tool
 * body goes through Run, which resets GlobalPlaneLog before the work, attaches its restore warning
 * to the result, and turns every failure into an McpException. CreateGrid also wraps that in
 * ConfirmQuestion.Run, and its dry run compares the planned lines with the model's grids without
 * inserting anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    [McpServerToolType]
    public sealed class GridTools
    {
        /// <summary>
        /// Service that every Execute* method uses to run its lambda against the model, under the
        /// tool's operation name.
        /// </summary>
        private readonly TeklaModelService model;
        /// <summary>
        /// Passed only to ConfirmQuestion.Run in CreateGrid; the other tools do not use it.
        /// </summary>
        private readonly UserQuestions questions;
        private readonly ILogger<GridTools> logger;

        /// <summary>
        /// All three dependencies are stored as given and shared by every tool call on this
        /// instance.
        /// </summary>
        public GridTools(TeklaModelService modelService, UserQuestions questions, ILogger<GridTools> logger)
        {
            model = modelService;
            this.questions = questions;
            this.logger = logger;
        }

        /// <summary>
        /// Marked destructive and not idempotent because a real run adds a new grid on every call,
        /// and with replaceDefaultGrid and confirm it can delete one.
        /// </summary>
        [ToolSearchTerms("create a grid, set up grid lines, add gridlines and levels, structural grid, column grid, axes A B C 1 2 3, replace the default grid of a blank model")]
        [McpServerTool(Name = "obdedor_create_grid", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        [Description("Creates a grid of lines and levels in the live model, using Tekla's own grid syntax. IMPORTANT: "
            + "coordinateX and coordinateY are RELATIVE - each value is the spacing from the previous line - so "
            + "\"0 4*6000\" places X lines at 0, 6000, 12000, 18000, 24000. coordinateZ is ABSOLUTE levels, e.g. "
            + "\"0 3000 6000\". 'n*value' repeats a value n times. Give exactly one label per line in labelX / labelY "
            + "/ labelZ, space-separated; labels must be unique on an axis and must not contain '/'. dryRun shows the "
            + "planned positions; after inserting, the result lists the lines as Tekla built them. Both warn when a "
            + "label already exists in another grid of the model or the grid overlaps one: give a second building's "
            + "grid labels of its own (CA, CB / C1-C4). Coordinates are global whatever work plane is active. To ROTATE "
            + "the grid about the vertical through its origin, give rotationDegrees or xDirection, not both; the result "
            + "then gives the grid's frame and line positions along its own axes. Grid references (\"A/1\") resolve on a "
            + "rotated grid like on any other. replaceDefaultGrid deletes a grid that is still the untouched Tekla "
            + "default (never an edited one) once the new grid is in. Details: tekla://knowledge/modelling-tools.")]
        public CreateGridResultDto CreateGrid(
            [Description("X coordinates, RELATIVE spacings in millimetres, e.g. \"0 4*6000\".")] string coordinateX,
            [Description("Y coordinates, RELATIVE spacings in millimetres, e.g. \"0 2*7500\".")] string coordinateY,
            [Description("Z coordinates, ABSOLUTE levels in millimetres, e.g. \"0 3500 7000\".")] string coordinateZ,
            [Description("One label per X line, space-separated, e.g. \"1 2 3 4 5\".")] string labelX,
            [Description("One label per Y line, space-separated, e.g. \"A B C\".")] string labelY,
            [Description("One label per level, space-separated, e.g. \"+0 +3500 +7000\".")] string labelZ,
            [Description("Grid origin in global millimetres {x, y, z}. Default {0, 0, 0}.")] PointDto origin = null,
            [Description("Optional rotation of the grid about the vertical through origin, degrees, counter-clockwise looking down (from global X to the grid's X). Default 0. Not with xDirection.")] double? rotationDegrees = null,
            [Description("Optional direction of the grid's X axis in plan {x, y} (any non-zero length), instead of rotationDegrees.")] PlanDirectionDto xDirection = null,
            [Description("If true, only validate and report the planned lines; the model is not modified.")] bool dryRun = false,
            [Description("Commit at the end (one undo step).")] bool commit = false,
            [Description("Commit message (with commit=true).")] string commitMessage = null,
            [Description("Delete the grid that is still the untouched Tekla default (a dry run lists it); refused when none is.")] bool replaceDefaultGrid = false,
            [Description("Must be true for replaceDefaultGrid to delete, after the user agreed.")] bool confirm = false)
        {
            // The body runs inside Run, which is itself handed to ConfirmQuestion.Run along with
            // the shared questions object and the tool name.
            return ConfirmQuestion.Run(questions, logger, "obdedor_create_grid", () => Run("obdedor_create_grid",
                () =>
                {
                    // A missing origin falls back to global zero before it is checked.
                    PointDto o = origin ?? new PointDto(0.0, 0.0, 0.0);
                    ModelEditValidation.RequirePoint(o, "origin");
                    // Returns the rotation to apply, or null; null later selects the unrotated
                    // planned lines and leaves the frame out of the dry-run result.
                    double? rotate = GridRotation.Validate(rotationDegrees, xDirection);

                    // The number of positions parsed on each axis fixes how many labels the
                    // matching label string must hold in the calls below.
                    List<double> xs = GridSyntax.Positions(coordinateX, "X");
                    List<double> ys = GridSyntax.Positions(coordinateY, "Y");
                    List<double> zs = GridSyntax.Positions(coordinateZ, "Z");
                    // Each label list is checked against the position count of its own axis, so
                    // five X positions need exactly five X labels.
                    List<string> xl = GridSyntax.Labels(labelX, xs.Count, "labelX");
                    List<string> yl = GridSyntax.Labels(labelY, ys.Count, "labelY");
                    List<string> zl = GridSyntax.Labels(labelZ, zs.Count, "labelZ");
                    // Compared case-insensitively, so "a" on X and "A" on Y also clash; only the
                    // first clash found is reported.
                    string shared = xl.Intersect(yl, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                    if (shared != null)
                    {
                        // The same label on both axes would make the grid reference "B/B" ambiguous.
                        throw new ModelEditValidationException("The label '" + shared + "' is used on both the X and Y axes,"
                            + " so the grid reference \"" + shared + "/" + shared + "\" would be ambiguous.");
                    }

                    // The spec keeps the trimmed coordinate strings as given, the labels re-joined
                    // with single spaces, and the planned lines. Those lines are computed in the
                    // rotated frame when a rotation was given and in global coordinates otherwise.
                    GridSpec spec = new GridSpec(o, coordinateX.Trim(), coordinateY.Trim(), coordinateZ.Trim(),
                        string.Join(" ", xl), string.Join(" ", yl), string.Join(" ", zl),
                        rotate.HasValue
                            ? GridRotation.PlannedLines(o, rotate.Value, xs, xl, ys, yl, zs, zl)
                            : GridSyntax.PlannedLines(o, xs, xl, ys, yl, zs, zl),
                        rotate);
                    // A dry run returns from this branch and never reaches ExecuteCreateGrid, so
                    // the model is not changed.
                    if (dryRun)
                    {
                        // May come back with an empty warning list and a note instead of failing
                        // when the model's grids could not be read.
                        var checks = DryRunWarnings(spec.PlannedLines, replaceDefaultGrid);
                        var warnings = checks.Warnings;
                        string modelWarning = checks.ModelWarning;
                        // Invariant formatting keeps a dot as the decimal mark and drops trailing
                        // zeros, so 30.5 prints as "30.5" and 45 as "45".
                        string computed = rotate.HasValue
                            ? FormattableString.Invariant($"DRY RUN: the grid would be created rotated {rotate.Value:0.######} degrees about the vertical through its origin, ")
                              + "with the planned lines shown in its own frame (see frame). X and Y coordinates are "
                              + "relative spacings, Z are absolute levels."
                            : "DRY RUN: the grid would be created with the planned lines shown (global millimetres). "
                              + "X and Y coordinates are relative spacings, Z are absolute levels.";
                        // Notes are the fixed explanation, then any warnings, then the model-check
                        // note, each joined with a single space.
                        string notes = computed
                                       + (warnings.Count > 0 ? " " + string.Join(" ", warnings) : string.Empty)
                                       + (modelWarning == null ? string.Empty : " " + modelWarning);
                        // Stays null unless replaceDefaultGrid produced a plan, so the result
                        // lists no doomed grids otherwise.
                        List<string> doomed = null;
                        var planned = checks.DefaultPlan;
                        if (planned != null)
                        {
                            // A plan that carries a refusal fails the dry run too, so the caller
                            // learns before a real run that no grid qualifies.
                            if (planned.Refusal != null) throw new ModelEditValidationException(planned.Refusal);
                            doomed = planned.ReplaceWords();
                            notes += $" replaceDefaultGrid would delete {doomed.Count} grid(s) once the new grid is in: "
                                     + $"{string.Join("; ", doomed)}; a real run needs confirm=true after the user agreed. "
                                     + "Parts are not moved."
                                     + string.Concat(planned.KeptWords().Select(w => " " + w + "."));
                        }
                        // The frame is filled only for a rotated grid, and the warnings are passed
                        // as null rather than as an empty list.
                        return new CreateGridResultDto(ModelEditValidation.Summarize(1, 1, true, commit, null, true), true, notes,
                            null, spec.PlannedLines, null,
                            rotate.HasValue ? GridRotation.Frame(o, rotate.Value) : null,
                            warnings.Count > 0 ? warnings : null, doomed);
                    }
                    // A real run goes to the model with a default commit message when none was
                    // given; commit and confirm are passed through unchanged.
                    return ExecuteCreateGrid(spec, commit, commitMessage ?? "MCP: create grid",
                        replaceDefaultGrid, confirm);
                }));
        }

        [ToolSearchTerms("what grids exist, list grid lines, grid labels and spacing, levels in the model, where is grid A")]
        [McpServerTool(Name = "obdedor_get_grids", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Lists the grids in the model with every line and level: its label, whether it is an x-line, "
            + "y-line or level, and its global position in millimetres. Read this before placing parts by grid "
            + "reference, to learn the real labels and levels. Radial grids are listed separately (radialGrids): "
            + "their centre, arcs (label, radius, angular span), radial lines (label, direction from the centre) and "
            + "levels. Those labels work in grid references too: \"<arc>/<radial line>\" is where the radial line "
            + "crosses the arc. Read-only.")]
        public GridsResultDto GetGrids()
        {
            // No arguments to check, so the model read starts directly inside Run.
            return Run("obdedor_get_grids", ExecuteGetGrids);
        }

        [ToolSearchTerms("where is grid intersection A/1, coordinates of a grid point, convert grid reference to coordinates, radial grid arc and radial line point")]
        [McpServerTool(Name = "obdedor_resolve_grid_points", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Converts locations to global points without changing anything: grid references such as "
            + "{grid: \"A/1\", level: \"+3000\"} or {grid: \"B/4\", z: 0, dx: 150}, or plain {x, y, z}. A grid "
            + "reference is where the two named vertical grid lines cross, at the given z or grid level. On a radial "
            + "grid, name an arc and a radial line in either order ({grid: \"R3/A4\"}): the point where the radial "
            + "line, running out from the centre, meets that arc; an arc or radial line with a rectangular grid line "
            + "also works, two radial lines or two arcs are refused. Use it to check a layout before creating parts; "
            + "obdedor_create_parts and the bolt tool accept the same locations directly. Up to 500 locations. "
            + "Read-only.")]
        public ResolveLocationsResultDto ResolveGridPoints(
            [Description("Locations: [{grid: \"A/1\", z: 0}, {grid: \"C/3\", level: \"+3000\"}, {x, y, z}]. grid also takes \"B+3000/3\" (mm off a line), \"x 83000, y 31000\" "
              + "and \"B/3 +4.000\" (level in metres; then no z).")]
            IReadOnlyList<LocationDto> locations)
        {
            return Run("obdedor_resolve_grid_points", () =>
            {
                // Every location is checked before the model is touched. The index goes into each
                // error, so a bad fourth entry is reported as locations[3].
                if (locations == null || locations.Count == 0)
                    throw new ModelEditValidationException("locations must contain at least one location.");
                // The 500 limit is inclusive; 501 locations are refused as a whole.
                if (locations.Count > 500)
                    throw new ModelEditValidationException($"At most {500} locations per call.");
                for (int i = 0; i < locations.Count; i++)
                    GridSyntax.ValidateLocation(locations[i], $"locations[{i}]");

                return ExecuteResolve(locations);
            });
        }

        [ToolSearchTerms("which column is at grid A/1, find the part at a grid reference, the beam at TB/T3, what is standing at this grid intersection, get the column at a gridline, part by grid label")]
        [McpServerTool(Name = "obdedor_get_parts_at_grid", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Finds the PARTS standing at a grid reference - 'the column at TB/T3' - and returns "
            + "their GUIDs and Tekla IDs, ready to pass to any other tool. USE THIS when the user names a part "
            + "by its grid position instead of hunting for it: a grid reference by itself resolves only to a "
            + "point, and no level is needed here, because without one this searches the whole height at that "
            + "intersection. Each part comes back with its name, profile, bottomZ and topZ - which is what "
            + "tells the column (tall, spanning levels) from the beam (at one level) and the footing (below "
            + "zero) - and its distance from the grid line, 0 meaning the line passes through it, nearest "
            + "first. Narrow with level or z for one storey, and widen radius if the part is modelled off "
            + "the line. Read-only.")]
        public GridPartsResultDto GetPartsAtGrid(
            [Description("The grid reference where two grid lines cross, e.g. \"TB/T3\" or \"A/1\" (labels as obdedor_get_grids reports them).")]
            string grid,
            [Description("Grid level label, e.g. \"+3000\", to look only at that level. Optional: omit to search the full height.")]
            string level = null,
            [Description("Height in millimetres, as an alternative to level. Optional.")]
            double? z = null,
            [Description("How far from the grid line a part may be, millimetres. Default 500.")]
            double radius = 500,
            [Description("How many parts to return, 1-200. Default 20.")]
            int maxResults = 20,
            [Description("Parts to skip, nearest first: pass nextOffset to read on.")]
            int offset = 0)
        {
            return Run("obdedor_get_parts_at_grid", () =>
            {
                // The raw reference is kept for the model call; the parsed form is used here only
                // to detect a level already written into it.
                string reference = ModelEditValidation.RequireText(grid, "grid");
                // && binds tighter than ||, so this refuses an embedded level combined with either
                // a level label or a z value.
                ParsedPlace parsed = PlaceReference.Parse(reference, "grid");
                // A grid reference that already ends with a level cannot also take one.
                if (parsed.LevelZ.HasValue && !string.IsNullOrWhiteSpace(level) || parsed.LevelZ.HasValue && z.HasValue)
                    throw new ModelEditValidationException("grid \"" + parsed.Text + "\" already ends with a level ("
                        + parsed.LevelText + "); give the height once.");
                // Checked for finiteness first, so NaN or infinity gets its own message rather
                // than the range message.
                ModelEditValidation.RequireFinite(radius, "radius");
                // Zero is refused and 100000 is allowed, so the range is (0, 100000] mm.
                if (radius <= 0.0 || radius > 100000.0)
                    throw new ModelEditValidationException("radius must be between 0 and 100000 mm.");
                if (z.HasValue) ModelEditValidation.RequireFinite(z.Value, "z");
                // Level and z together are refused only here, after the embedded-level check above
                // has already handled the case where the grid text carries one.
                if (!string.IsNullOrWhiteSpace(level) && z.HasValue)
                    throw new ModelEditValidationException("Give either level or z, not both.");
                // maxResults is clamped rather than refused: 0 becomes 1 and 500 becomes 200. A
                // negative offset, by contrast, is rejected.
                int max = maxResults < 1 ? 1 : maxResults > 200 ? 200 : maxResults;
                if (offset < 0) throw new ModelEditValidationException("offset must be 0 or more.");
                // An empty or blank level is turned into its optional form here, so the search
                // sees either a real label or none.
                return ExecuteGetPartsAtGrid(reference, ModelEditValidation.OptionalText(level), z, radius, max, offset);
            });
        }

        /// <summary>
        /// NoInlining keeps this a separate JIT unit, so the Tekla types its lambda names are
        /// resolved only when it is called from inside Run's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private GridPartsResultDto ExecuteGetPartsAtGrid(string grid, string level, double? z, double radius,
            int maxResults, int offset)
        {
            return model.Execute("obdedor_get_parts_at_grid", m => GridPartsOperations.Find(
                m, grid, level, z, radius, maxResults, offset));
        }

        /// <summary>
        /// Returns the warnings, a model-level note and the default-grid plan, or a fallback triple
        /// when the model could not be read.
        /// </summary>
        private (List<string> Warnings, string ModelWarning, DefaultGridCheck.ReplacePlan DefaultPlan) DryRunWarnings(
            IReadOnlyList<GridLineDto> planned, bool replaceDefaultGrid)
        {
            try
            {
                // Validation exceptions raised while comparing, such as a replace refusal, are not
                // caught below and still reach Run.
                return ExecuteGridWarnings(planned, replaceDefaultGrid);
            }
            catch (Exception ex) when (!(ex is ModelEditValidationException))
            {
                // The labels and lines are already checked; only the comparison with the model's grids
                // did not run (for instance there is no connection to Tekla).
                logger.LogInformation("obdedor_create_grid dry run: the model's grids were not checked: {Message}", ex.Message);
                // With replaceDefaultGrid requested, an unreadable model cannot simply be noted,
                // because there is nothing to judge the default grid against.
                if (replaceDefaultGrid) throw new ModelEditValidationException(
                    "replaceDefaultGrid: the model's grids could not be read (no connection to Tekla), so no grid can be judged the untouched Tekla default.");
                // The fallback has no warnings and no plan, only a note that appears in the
                // dry-run text.
                return (new List<string>(), "The model's grids were not checked for repeated labels or an overlap"
                                            + " (no connection to Tekla).", null);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private (List<string> Warnings, string ModelWarning, DefaultGridCheck.ReplacePlan DefaultPlan) ExecuteGridWarnings(
            IReadOnlyList<GridLineDto> planned, bool replaceDefaultGrid)
        {
            return model.Execute("obdedor_create_grid", m =>
            {
                // The default-grid plan is only built when replacement is asked for; the out value
                // it offers is discarded.
                DefaultGridCheck.ReplacePlan plan = replaceDefaultGrid
                    ? GridOperations.PlanDefaultGridReplace(m, logger, out _) : null;
                // Passes the IDs of the grids the plan would delete, or null when there is no
                // plan, together with the planned lines.
                var check = GridOperations.WarningsAgainstModel(m, planned, logger,
                    plan?.Replace.Select(r => r.Check.Id).ToList());
                return (check.Warnings, check.ModelWarning, plan);
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private CreateGridResultDto ExecuteCreateGrid(GridSpec spec, bool commit, string commitMessage,
            bool replaceDefaultGrid, bool confirm)
        {
            // The whole create, including any default-grid deletion and the commit, runs inside a
            // single model Execute call.
            return model.Execute("obdedor_create_grid", m => GridOperations.CreateGrid(m, spec, commit, commitMessage,
                logger, replaceDefaultGrid, confirm));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private GridsResultDto ExecuteGetGrids()
        {
            // The method group is passed straight to Execute; it receives the model and builds the
            // whole result.
            return model.Execute("obdedor_get_grids", GridOperations.GetGrids);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ResolveLocationsResultDto ExecuteResolve(IReadOnlyList<LocationDto> locations)
        {
            return model.Execute("obdedor_resolve_grid_points", m =>
            {
                // Each entry pairs a point (Item1) with an error text (Item2), in the same order
                // as the input locations.
                var resolved = GridOperations.Resolve(m, locations);

                // Errors are gathered across all locations and reported together, each naming its
                // index and a description of the location.
                List<string> errors = resolved.Select((r, i) => r.Item2 == null
                    ? null
                    : $"locations[{i}] ({GridSyntax.Describe(locations[i])}): {r.Item2}")
                    .Where(e => e != null).ToList();
                // A single failing location fails the call; no partial list of points is returned.
                if (errors.Count > 0) throw new ModelEditValidationException(string.Join(" | ", errors));

                // Built only when every location resolved, so each Item1 used here belongs to a
                // location without an error.
                List<ResolvedLocationDto> points = resolved
                    .Select((r, i) => new ResolvedLocationDto(GridSyntax.Describe(locations[i]), r.Item1)).ToList();
                return new ResolveLocationsResultDto(points,
                    $"Resolved {points.Count} location(s) to global millimetres.");
            });
        }

        /// <summary>
        /// Shared wrapper for all four tools; operation is the tool name used in logs and error
        /// text.
        /// </summary>
        private T Run<T>(string operation, Func<T> body)
        {
            try
            {
                // Reset before the body runs so that the warning attached afterwards reflects only
                // this call.
                GlobalPlaneLog.Reset();
                return GlobalPlaneLog.AttachRestoreWarning(body());
            }
            catch (McpException)
            {
                // An McpException is already in its final form, for instance from a nested Run, so
                // it passes through without logging or wrapping again.
                throw;
            }
            catch (ModelEditValidationException ex)
            {
                // Validation refusals are logged as warnings, not errors, and the message is
                // prefixed with the tool name.
                logger.LogWarning("{Operation} refused: {Message}", operation, ex.Message);
                throw new McpException($"{operation}: {ex.Message}", ex);
            }
            catch (Exception ex) when (TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(ex))
            {
                // Assembly load failures get a Tekla-specific description rather than the raw
                // exception message.
                logger.LogError(ex, "{Operation} failed: Tekla assemblies could not be loaded (teklaBinPath).", operation);
                throw new McpException(operation + " failed: " + TeklaRuntimeDiagnostics.Describe(ex), ex);
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its stack and surfaced as "<tool> failed:
                // <message>".
                logger.LogError(ex, "{Operation} failed.", operation);
                throw new McpException(operation + " failed: " + ex.Message, ex);
            }
        }
    }
}
