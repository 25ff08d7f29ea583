/*
 * Exposes two read-only MCP tools that read part geometry from a Tekla model: a section through a
 * part along a plane, and the geometry of a part (full geometry, boxes only, or a contour
 * outline). Each public method runs inside OutputToolRunner.Run with the shared logger and its
 * tool name. It first checks which arguments were combined and throws before the model is touched.
 * It then hands the validated request to a private helper, which reaches the model through
 * TeklaModelService. The class keeps no state beyond the two injected fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Tools;

/// <summary>
/// McpServerToolType lets the MCP server find the methods below that carry McpServerTool.
/// </summary>
[McpServerToolType]
public sealed class GeometryTools
{
    /// <summary>
    /// This duplicates the solid parameter text of obdedor_get_part_section. The geometry tool
    /// adds an outline clause to its own copy, so a change here does not reach either description.
    /// </summary>
    private const string SolidDescription = "Which solid: as_built (default: every cut, fitting, notch and cope), before_cuts (fittings only), raw (no cuts or fittings).";

    /// <summary>
    /// All model access in this class goes through this service: the Execute helpers for sections,
    /// geometry and outlines, and its box methods for box=true.
    /// </summary>
    private readonly TeklaModelService _modelService;
    /// <summary>
    /// Used only as the logger handed to OutputToolRunner.Run by both tools.
    /// </summary>
    private readonly ILogger<GeometryTools> _logger;

    public GeometryTools(TeklaModelService modelService, ILogger<GeometryTools> logger)
    {
        _modelService = modelService;
        _logger = logger;
    }

    /// <summary>
    /// The search terms and the long Description are what a client sees when picking a tool. The
    /// annotations declare the call read-only and idempotent, so keep any change to this method
    /// free of model edits.
    /// </summary>
    [ToolSearchTerms("section through a part, cut the part with a plane, cross section at a station, real shape of the section, check a notch or cope, holes in a plate, where are the cuts, section view from the drawing, section 150 mm from the end, did the boolean cut land in the right place, plate thickness through, shape of a haunch, sections of several parts")]
    [McpServerTool(Name = "obdedor_get_part_section", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description(
        "Cuts the REAL solid of a part with a plane and returns the section polygons: outer outline(s) and holes, with areas and extents, "
        + "as 2D (u, v) points in the plane. Includes every cut, notch, cope, hole and skewed end Tekla built. Use it to check a boolean cut "
        + "or notch landed on the right edge, to compare a section view of a drawing with the model, or to find the real shape of a plate "
        + "with its holes - NEVER work edges out from an axis-aligned box, which is wrong for any rotated, sloped or cut part. "
        + "Give at most ONE plane: station {from: start|end, along: mm} = square to the axis of a beam or column (u = side, v = up, profile "
        + "centre at 0,0); midPlane: true = a contour plate at mid-thickness; plane {origin: point, normal: {x,y,z}}; or through: [3 points]. "
        + "With no plane: a beam or column is cut at mid-span, a contour plate at mid-thickness (the answer says so). Points may be {x,y,z}, grid references or "
        + "member-frame points. regionCount over 1 means the plane cut separate pieces (e.g. both flanges). complete=false means part of the "
        + "section may be missing. Global plane vectors are returned so (u, v) can be turned back into model coordinates: point = origin "
        + "plus u*U plus v*V. guids: several parts, one row each in sections; station and midPlane follow each part. Read-only.")]
    public object GetPartSection(
        [Description("GUID or Tekla object ID of the part.")]
        string? guid = null,
        [Description("Several parts instead of guid (max 20).")]
        IReadOnlyList<string>? guids = null,
        [Description("Square to the axis of a beam or column: {from: start|end (default start), along: mm from that end face}.")]
        SectionStationDto? station = null,
        [Description("Contour plates: true cuts at mid-thickness, parallel to the plate faces - shows notches, copes and holes.")]
        bool midPlane = false,
        [Description("Any plane: {origin: {x,y,z} | {grid, z|level} | {frame: {...}}, normal: {x, y, z}}.")]
        SectionPlaneInputDto? plane = null,
        [Description("A plane through exactly 3 points (not on one line); the first is the origin.")]
        IReadOnlyList<LocationDto>? through = null,
        [Description("Which solid: as_built (default: every cut, fitting, notch and cope), before_cuts (fittings only), raw (no cuts or fittings).")]
        string? solid = null,
        [Description("Most points returned over all polygons (1-2000, default 300). Over it, polygons are summarised without points.")]
        int maxPoints = 300)
        => OutputToolRunner.Run<object>(_logger, "obdedor_get_part_section", () =>
        {
            // guid and guids are alternatives; PairProblem returns a message for a bad pairing and
            // null when the pairing is acceptable.
            var pairProblem = PartRows.PairProblem(guid, guids, "part");
            if (pairProblem is not null)
            {
                // Thrown before any model access, so a bad pairing never opens the model.
                throw new ModelEditValidationException(pairProblem);
            }

            // With a single guid, the identifier and all plane and solid options are validated
            // together into one request.
            if (guids is null)
            {
                return ExecuteSection(GeometryValidation.ValidateSection(guid, station, midPlane, plane, through, solid, maxPoints));
            }

            // The list is normalised with a cap of 20, which matches the maximum given in the
            // guids description. The options are validated once without a guid and are then
            // applied to each part.
            var guidList = PartRows.Normalize(guids, 20);
            return ExecuteSections(guidList, GeometryValidation.ValidateSectionOptions(station, midPlane, plane, through, solid, maxPoints));
        });

    [ToolSearchTerms("real shape of a part, rotated part size, how long wide and thick is it really, which side is the plate thickness, plate material side, faces of a part, top face of a sloped column, plane of the face I weld to, centre line of a part, reference line, part axes, local coordinate system, oriented bounding box, bent plate geometry, lofted plate, plate outline, plate corner points, contour points of a plate, plate polygon, exact plate shape, plate vertices, edge coordinates of a plate, where exactly is this plate, plate with notches and holes, as-built plate shape, how big is this part, overall size and extents, dimensions of an object, min and max coordinates, bounding box")]
    [McpServerTool(Name = "obdedor_get_part_geometry", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description(
        "Reads the REAL geometry of any part in GLOBAL coordinates: reference line and centre line, its own coordinate system, the ORIENTED box "
        + "(true length, width and thickness along the own axes of the part, even when it is rotated), the axis-aligned box, and for a contour "
        + "plate its thickness and which side of the outline the material is on. faces=true adds the face planes of the solid (outward normal, "
        + "offset, area, centroid, and a label: top/bottom/start face/end face/side for a beam or column, front/back/edge for a plate), largest "
        + "first. outline=true instead returns the contour polygon of a contour plate (its outline) or polybeam (its path) as ordered corner "
        + "points with chamfers evaluated (a chamfered corner is its real extra points); the contour has NO notches, copes or holes (boolean "
        + "cuts in Tekla): includeCuts=true adds asBuilt, the section of the plate at mid-thickness with every cut in its outer boundary and the "
        + "holes listed. box=true: only the axis-aligned box (minPoint, maxPoint) and orientedBox. guids: several parts, one row each in parts "
        + "(box: minPoint/maxPoint enclose all). Use it for bent, lofted and rotated plates and whenever a part may be rotated or sloped - never "
        + "take sizes or edges from the axis-aligned box. For a cut through the part use obdedor_get_part_section.")]
    public object GetPartGeometry(
        [Description("GUID or Tekla object ID of the part.")]
        string? guid = null,
        [Description("Several parts instead of guid (max 50, box 100).")]
        IReadOnlyList<string>? guids = null,
        [Description("true: only the boxes.")]
        bool box = false,
        [Description("true adds the face planes (costs more). Not with outline.")]
        bool? faces = null,
        [Description("Most face planes returned when faces=true (1-60, default 12), largest first.")]
        int? maxFaces = null,
        [Description("true adds the corner points of each returned face (up to 64 per face, 1500 in total). Needs faces=true.")]
        bool? faceVertices = null,
        [Description("Which solid: as_built (default: every cut, fitting, notch and cope), before_cuts (fittings only), raw (no cuts or fittings). With outline, used only with includeCuts.")]
        string? solid = null,
        [Description("true returns the contour polygon (contour plates and polybeams; other parts are refused) instead of the geometry.")]
        bool outline = false,
        [Description("outline: contour plates, true adds asBuilt, the real outline with notches, copes and holes.")]
        bool? includeCuts = null,
        [Description("outline with includeCuts: most asBuilt points over all loops (1-2000, default 300); over it the point lists are left out.")]
        int? maxPoints = null)
        => OutputToolRunner.Run<object>(_logger, "obdedor_get_part_geometry", () =>
        {
            // Same guid/guids pairing check as the section tool, done before any mode-specific
            // checks.
            var pairProblem = PartRows.PairProblem(guid, guids, "part");
            if (pairProblem is not null)
            {
                throw new ModelEditValidationException(pairProblem);
            }

            if (box)
            {
                // Collects every option that was supplied alongside box=true. The nullable ones
                // count when they have any value, even false. outline counts only when true, and
                // solid counts when not null. For example, box=true with faces=false and
                // maxPoints=300 gives "faces, maxPoints do not apply with box=true."
                var given = new[] { ("outline", outline), ("faces", faces.HasValue), ("maxFaces", maxFaces.HasValue), ("faceVertices", faceVertices.HasValue), ("solid", solid is not null), ("includeCuts", includeCuts.HasValue), ("maxPoints", maxPoints.HasValue) }
                    .Where(p => p.Item2).Select(p => p.Item1).ToList();
                if (given.Count > 0)
                {
                    throw new ModelEditValidationException($"{string.Join(", ", given)} {(given.Count == 1 ? "does" : "do")} not apply with box=true.");
                }

                if (guids is null)
                {
                    // A single box request reaches the service's box method directly, without the
                    // Execute wrapper used by the other modes.
                    return RunGetBoundingBox(ModelEditValidation.RequireIdentifier(guid, "guid"));
                }

                // The box mode allows up to 100 parts, against 50 for the other geometry modes.
                var boxGuids = PartRows.Normalize(guids, 100);
                // When the list normalises to one id, the single-box call is used. The caller then
                // gets one PartBoundingBoxDto rather than the list form.
                return boxGuids.Count == 1 ? RunGetBoundingBox(boxGuids[0]) : RunGetBoundingBoxes(boxGuids);
            }

            // In outline mode the face options are rejected; otherwise includeCuts and maxPoints
            // are. solid is allowed in both. For example, outline=false with includeCuts=true
            // gives "includeCuts applies only with outline=true." With outline=true and faces set,
            // it gives "faces applies only without outline=true."
            var wrong = (outline
                    ? new[] { ("faces", faces.HasValue), ("maxFaces", maxFaces.HasValue), ("faceVertices", faceVertices.HasValue) }
                    : new[] { ("includeCuts", includeCuts.HasValue), ("maxPoints", maxPoints.HasValue) })
                .Where(p => p.Item2).Select(p => p.Item1).ToList();
            if (wrong.Count > 0)
            {
                // This mode error is an ArgumentException, whereas the box and pairing errors use
                // ModelEditValidationException.
                throw new ArgumentException($"{string.Join(", ", wrong)} {(wrong.Count == 1 ? "applies" : "apply")} only {(outline ? "without" : "with")} outline=true.");
            }

            // guidList stays null for the single-guid path, which the later branches use to choose
            // between the single and list operations.
            var guidList = guids is null ? null : PartRows.Normalize(guids, 50);
            if (!outline)
            {
                // The defaults from the parameter descriptions are filled in here (faces false,
                // maxFaces 12, faceVertices false), so an omitted option and an explicit default
                // give the same request.
                var request = GeometryValidation.ValidateGeometryOptions(faces ?? false, maxFaces ?? 12, faceVertices ?? false, solid);
                // The single path copies the validated request with a with-expression and sets
                // only its Guid. The list path passes the same options with the ids separately.
                return guidList is not null
                    ? ExecuteGeometries(guidList, request)
                    : ExecuteGeometry(request with { Guid = GeometryValidation.RequireIdentifier(guid, "guid") });
            }

            // solid is parsed even when includeCuts is false, so an unparseable value is still
            // reported although the outline itself ignores it.
            var solidParsed = GeometryValidation.ParseSolid(solid);
            // maxPoints defaults to 300 and is checked before any model access, whether or not
            // includeCuts is set.
            var maxPointsValue = maxPoints ?? 300;
            GeometryValidation.ValidateOutlineMaxPoints(maxPointsValue);
            if (guidList is not null)
            {
                // Each id in the list goes to PlateOutlineOperations.GetOutlines, which returns
                // the same list type as the geometry list path.
                return ExecuteGetPartOutlines(guidList, includeCuts ?? false, solidParsed, maxPointsValue);
            }

            // The id is trimmed before the format check and before it is passed on, so surrounding
            // whitespace is accepted. The error message echoes the untrimmed input.
            if (!ModelEditValidation.IsWellFormedIdentifier(guid!.Trim()))
            {
                throw new ArgumentException($"'{guid}' is neither a GUID nor a Tekla object ID.");
            }

            return ExecuteGetPartOutline(guid.Trim(), includeCuts ?? false, solidParsed, maxPointsValue);
        });

    /// <summary>
    /// NoInlining keeps each of these helpers as its own stack frame. The name given to Execute is
    /// the tool's public name.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private PartSectionDto ExecuteSection(PartSectionRequest request)
        => _modelService.Execute("obdedor_get_part_section", model => PartSectionOperations.GetSection(model, request));

    /// <summary>
    /// One Execute call covers the whole list; PartSectionOperations.GetSections handles the ids
    /// one by one inside it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private PartSectionListDto ExecuteSections(List<string> guids, PartSectionRequest options)
        => _modelService.Execute("obdedor_get_part_section", model => PartSectionOperations.GetSections(model, guids, options));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private PartGeometryDto ExecuteGeometry(PartGeometryRequest request)
        => _modelService.Execute("obdedor_get_part_geometry", model => PartGeometryOperations.GetGeometry(model, request));

    /// <summary>
    /// Like the section list, every part is read within a single Execute call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private PartGeometryListDto ExecuteGeometries(List<string> guids, PartGeometryRequest options)
        => _modelService.Execute("obdedor_get_part_geometry", model => PartGeometryOperations.GetGeometries(model, guids, options));

    /// <summary>
    /// The outline helpers pass a label with an "(outline)" suffix to Execute, which separates them
    /// from the plain geometry calls that share the tool name.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private PartOutlineResultDto ExecuteGetPartOutline(string guid, bool includeCuts, string solid, int maxPoints)
        => _modelService.Execute("obdedor_get_part_geometry(outline)", model => PlateOutlineOperations.GetOutline(model, guid, includeCuts, solid, maxPoints));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private PartGeometryListDto ExecuteGetPartOutlines(List<string> guids, bool includeCuts, string solid, int maxPoints)
        => _modelService.Execute("obdedor_get_part_geometry(outline)", model => PlateOutlineOperations.GetOutlines(model, guids, includeCuts, solid, maxPoints));

    /// <summary>
    /// The box helpers call the service's box methods directly rather than through Execute.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private PartBoundingBoxDto RunGetBoundingBox(string guid)
        => _modelService.GetBoundingBox(guid);

    /// <summary>
    /// Takes the already normalised list; for a list path, it is reached only with two or more ids.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private PartBoundingBoxDto RunGetBoundingBoxes(IReadOnlyList<string> guids)
        => _modelService.GetBoundingBoxes(guids);
}
