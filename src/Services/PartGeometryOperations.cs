/*
 * Reports one or more parts' geometry. Each id is resolved to a Part, its solid is required, and
 * the code reads the axis-aligned bounds, reference and centre lines, the part's own axes, an
 * oriented box and, for contour plates, a measured thickness. When faces are requested, the
 * solid's faces are read, grouped, labelled and listed largest first. Bent and lofted plates
 * without a plate measurement then get a face-based thickness. Both public entry points wrap the
 * work in GlobalPlane.Run, and the batch form reuses the single-part path for each id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Solid;
using TeklaMcpServer.Models;
using TModel = Tekla.Structures.Model.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// The as-built shape and orientation of one part (`part_geometry`), read from the part's solid.
/// </summary>
public static partial class PartGeometryOperations
{
    public static PartGeometryDto GetGeometry(TModel model, PartGeometryRequest request)
        => GlobalPlane.Run(model, () => GeometryInGlobal(model, request));

    /// <summary>
    /// Each id runs through the single-part path on a copy of the options with only Guid replaced.
    /// PartRows.Read, Failed and Summary then build the rows, the failed figure and the summary
    /// text.
    /// </summary>
    public static PartGeometryListDto GetGeometries(TModel model,
        IReadOnlyList<string> ids, PartGeometryRequest options)
        => GlobalPlane.Run(model, () =>
        {
            var rows = PartRows.Read(ids,
                id => GeometryInGlobal(model, options with { Guid = id }));
            return new PartGeometryListDto(rows.Count, PartRows.Failed(rows),
                rows, PartRows.Summary(rows, "parts"));
        });

    private static PartGeometryDto GeometryInGlobal(TModel model, PartGeometryRequest request)
    {
        ModelObject modelObject =
            ModelEditOperations.Resolve(model, request.Guid, out string message)
            ?? throw new ModelEditValidationException(message);
        if (modelObject is not Part part)
            throw new ModelEditValidationException(
                $"Object {request.Guid} is {ModelEditOperations.NotAPart(modelObject)}.");

        var creationType = SolidProbe.CreationType(request.Solid);
        Solid solid = PartSectionOperations.RequireSolid(part, creationType, request.Guid);
        Point low = solid.MinimumPoint;
        Point high = solid.MaximumPoint;
        // This axis-aligned volume is used only by the rotation warning in Message, which compares
        // it with the oriented box.
        double aabbVolume = (high.X - low.X) * (high.Y - low.Y) * (high.Z - low.Z);

        PartLineDto? referenceLine = ReadLine(() => part.GetReferenceLine(false));
        PartLineDto? centreLine = ReadLine(() => part.GetCenterLine(true));

        CoordinateSystem coordinateSystem = part.GetCoordinateSystem()
            ?? throw new ModelEditValidationException(
                $"Tekla returned no coordinate system for {request.Guid} "
                + $"(GetCoordinateSystem returned null), so its own axes cannot be reported.");
        var axisX = SolidProbe.ToVec3(coordinateSystem.AxisX).Normalized();
        // AxisZ is rebuilt as X × Y and AxisY as Z × X. This keeps the reported axes unit length
        // and mutually perpendicular even if Tekla's AxisY is not exactly perpendicular to AxisX.
        // The oriented box still receives the raw AxisY.
        Vec3 axisZ = axisX.Cross(SolidProbe.ToVec3(coordinateSystem.AxisY)).Normalized();
        Vec3 axisY = axisZ.Cross(axisX);

        OrientedBoxResult? box = SolidProbe.OrientedBox(model, part, creationType,
            SolidProbe.ToVec3(coordinateSystem.Origin), axisX, SolidProbe.ToVec3(coordinateSystem.AxisY));

        PlateThickness? plate = null;
        if (part is ContourPlate plateOnSurface)
        {
            // An ArgumentException from the plate measurement leaves plate null. That contour
            // plate then gets no labels and no plate description, and no thickness, since face
            // thickness is computed only for bent and lofted plates.
            try { plate = PartSectionOperations.MeasurePlate(plateOnSurface, solid); }
            catch (ArgumentException) { }
        }

        List<RawFace>? raw = null;
        List<FaceGroup>? groups = null;
        int? faceGroupCount = null;
        int? facetedCount = null;
        bool? facesTruncated = null;
        List<PartFaceDto>? faces = null;
        double? faceThickness = null;
        if (request.Faces)
        {
            var (readFaces, truncated) = ReadFaces(solid);
            raw = readFaces;
            facesTruncated = truncated;
            groups = Group(raw);
            Label(model, part, groups, plate);
            // Faceted faces are those under 1 percent of the largest raw face's area. For example,
            // with a largest face of 50000 mm², any face under 500 mm² counts. An empty face list
            // gives zero.
            double largest = raw.Count == 0 ? 0.0 : raw.Max(f => f.Area);
            facetedCount = raw.Count(f => f.Area < 0.01 * largest);
            faceGroupCount = groups.Count;

            // Distinct planes, largest first. With faceVertices each carries the outer boundary of
            // its largest face, up to MaxVerticesPerFace points and MaxVerticesTotal in all.
            int verticesLeft = request.FaceVertices ? MaxVerticesTotal : 0;
            // The lambda captures verticesLeft and draws it down as ToList runs the groups in area
            // order. With 1500 in all and 64 per face, outlines of 64 or more points fill 23
            // groups, the 24th gets 28 points and every later group gets null.
            faces = groups
                .OrderByDescending(g => g.Area).Take(request.MaxFaces)
                .Select(g =>
                {
                    List<PointDto>? points = null;
                    if (verticesLeft > 0)
                    {
                        // The largest face of the group gives the boundary.
                        points = g.Faces.OrderByDescending(f => f.Area).First().Outer
                            .Take(Math.Min(MaxVerticesPerFace, verticesLeft))
                            .Select(P)
                            .ToList();
                        verticesLeft -= points.Count;
                    }
                    return new PartFaceDto(g.Normal.ToVector(), R1(g.Offset), R1(g.Area),
                        P(g.Centroid), g.Faces.Count,
                        g.Faces.Sum(f => f.VertexCount), g.Faces.Sum(f => f.HoleCount),
                        g.Label, points);
                })
                .ToList();
            // Contour plates rely on MeasurePlate instead, and other part types get no face
            // thickness.
            if (plate == null
                && (part is BentPlate
                || part is LoftedPlate))
            {
                faceThickness = ThicknessFromFaces(groups);
            }
        }

        var axes = new CoordinateSystemDto(P(SolidProbe.ToVec3(coordinateSystem.Origin)),
            axisX.ToVector(), axisY.ToVector(), axisZ.ToVector());
        OrientedBoxDto? boxDto = box == null ? null : ToDto(box);
        double? resolvedThickness = plate != null ? plate.Thickness : faceThickness;
        // facesTruncated stays null in the returned DTO when faces were not requested, but Message
        // receives it as false.
        string? message2 = Message(part, request, box, aabbVolume, plate, faceThickness,
            faceGroupCount, facetedCount, facesTruncated ?? false);
        return new PartGeometryDto(
            part.Identifier.GUID.ToString(),
            part.Identifier.ID,
            part.GetType().Name,
            part.Profile?.ProfileString,
            part.Material?.MaterialString,
            SolidProbe.DescribeCreationType(request.Solid),
            referenceLine,
            centreLine,
            axes,
            boxDto,
            new BoundingBoxDto(P(SolidProbe.ToVec3(low)), P(SolidProbe.ToVec3(high))),
            resolvedThickness == null ? null : R1(resolvedThickness.Value),
            plate == null ? null
                : $"{plate.Describe()} (Position.Depth = {SafeDepth(part)})",
            faceGroupCount,
            facetedCount,
            facesTruncated,
            faces,
            message2);
    }
}
