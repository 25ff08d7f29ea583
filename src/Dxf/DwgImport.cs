/*
 * Reads a DWG or binary DXF byte array through ACadSharp and rebuilds it as a DxfDocument. Read
 * first checks the DWG version prefix, then parses and enforces the entity limit, then copies
 * header values, layers, blocks and model-space entities, in that order. Map turns each entity
 * into a DxfEntity carrying either geometry, insert data or dimension data. Vec, Ocs and Degrees
 * clean up coordinates, extrusion placement and angles along the way. Reader warnings are
 * collected by a local callback into a count and a short list of messages, which end up as notes
 * on the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace TeklaMcpServer.Dxf
{
    /// <summary>
    ///  Maps a binary DXF or an AutoCAD DWG onto the schema-agnostic <see cref="DxfDocument"/>, so the
    ///  same geometry, layer and block pipeline that handles ASCII DXF serves both. ACadSharp keeps the
    ///  bulge directly on each LWPOLYLINE vertex, so the adapter converts those to polylines with arcs
    ///  directly; polyline, insert and text geometry passes through their object coordinate systems
    ///  before the shared import code sees it.
    /// </summary>
    internal static class DwgImport
    {
        /// <summary> Oldest DWG version that can be read. </summary>
        private const string OldestDwg = "AC1014"; // AutoCAD R14
        /// <summary>
        /// Caps how many distinct warning texts are quoted in the notes; the total warning count is
        /// still reported in full.
        /// </summary>
        private const int MaxListedProblems = 3;

        /// <summary>
        /// Treats any input of at least six bytes that starts with "AC" as DWG; Read then takes
        /// those same six bytes as the version string, so the length check keeps that slice in
        /// range.
        /// </summary>
        public static bool IsDwg(byte[] bytes) =>
            bytes.Length >= 6 && bytes[0] == 'A' && bytes[1] == 'C';

        /// <summary>
        /// Throws ArgumentException for a DWG below the oldest readable version, a parse failure,
        /// too many entities, or a file with no layers, blocks or entities. The dwg flag chooses
        /// the reader, and maxEntities bounds a count summed over every block record.
        /// </summary>
        public static DxfDocument Read(byte[] bytes, bool dwg, int maxEntities)
        {
            // Filled by the Notification local function while the reader runs; the reader has
            // returned before anything reads these values, so they are complete.
            var problems = new List<string>();
            var problemCount = 0;
            string kind = dwg ? "DWG" : "binary DXF";
            CadDocument document;
            if (dwg)
            {
                // Comparison is ordinal on the six-character code, so the check relies on version
                // codes sorting in release order; anything below OldestDwg is rejected before any
                // parsing starts.
                var version = Encoding.ASCII.GetString(bytes, 0, 6);
                if (string.CompareOrdinal(version, OldestDwg) < 0)
                {
                    throw new ArgumentException("This DWG is " + DxfDocument.VersionName(version) + " (" + version
                        + "), older than AutoCAD R14, which cannot be read. Save it again as a newer DWG or"
                        + " as DXF in the CAD program.");
                }
            }
            try
            {
                // Read-only stream over the caller's array. Failsafe is set only for DWG; the DXF
                // reader takes just the notification callback.
                using (var stream = new MemoryStream(bytes, writable: false))
                {
                    document = dwg
                        ? DwgReader.Read(stream, new DwgReaderConfiguration { Failsafe = true }, Notification)
                        : DxfReader.Read(stream, Notification);
                }
            }
            catch (Exception ex) when (IsReadFailure(ex))
            {
                // Every exception except OutOfMemoryException is rewrapped with its type name and
                // message, so callers see one ArgumentException kind for any parse failure.
                throw new ArgumentException("The " + kind + " could not be read (" + ex.GetType().Name + ": "
                    + ex.Message + "). Save it as DXF (ASCII) in the CAD program and pass the .dxf.");
            }

            // Sums entities over all block records, model and paper space included, so a large
            // block library can exceed the limit even when little of it is inserted.
            var entities = document.BlockRecords.Sum(b => b.Entities.Count);
            if (entities > maxEntities)
            {
                throw new ArgumentException(string.Format(
                    "This {0} holds {1:N0} entities; this tool reads up to {2:N0}. Save only the part you"
                    + " need as its own DWG or DXF.", kind, entities, maxEntities));
            }

            // Header values pass through as plain ints. The extents go through Vec, so non-finite
            // extents become 0. LinesOutOfPlane counts model-space LINEs whose end Z values differ
            // by more than 1e-6, because the 2-D DxfVec drops Z.
            var result = new DxfDocument
            {
                Version = document.Header.VersionString,
                CodePage = document.Header.CodePage,
                EncodingName = dwg ? "dwg" : "binary dxf",
                SourceFormat = dwg ? "dwg" : "binary dxf",
                InsUnits = (int)document.Header.InsUnits,
                Measurement = (int)document.Header.MeasurementUnits,
                ExtMin = Vec(document.Header.ModelSpaceExtMin),
                ExtMax = Vec(document.Header.ModelSpaceExtMax),
                LinesOutOfPlane = document.ModelSpace.Entities.OfType<Line>().Count(l => Math.Abs(l.StartPoint.Z - l.EndPoint.Z) > 1e-6),
            };
            foreach (var layer in document.Layers)
            {
                // True colours are reduced to an approximate index colour; an indexed colour keeps
                // only its magnitude, e.g. -5 becomes 5.
                var color = layer.Color.IsTrueColor ? layer.Color.GetApproxIndex() : Math.Abs((int)layer.Color.Index);
                // Off comes from IsOn and frozen from the Frozen flag bit. The name passes through
                // UnicodeEscapes, as block and insert block names do, so lookups by name stay
                // consistent.
                result.Layers.Add(new DxfLayer(DxfText.UnicodeEscapes(layer.Name), color, !layer.IsOn, (layer.Flags & LayerFlags.Frozen) != 0));
            }
            var model = document.ModelSpace;
            var paper = document.PaperSpace;
            // Every record becomes a DxfBlock, model and paper space included, but only ordinary
            // blocks receive entities. Model-space entities go to result.Entities, and paper-space
            // entities are only counted.
            foreach (var record in document.BlockRecords)
            {
                var block = new DxfBlock
                {
                    Name = DxfText.UnicodeEscapes(record.Name),
                    Base = Vec(record.BlockEntity.BasePoint),
                    Flags = (int)record.BlockEntity.Flags,
                };
                if (!ReferenceEquals(record, model) && !ReferenceEquals(record, paper))
                {
                    block.Entities.AddRange(record.Entities.Select(Map));
                }
                // Indexer assignment: if two records map to the same name, the later one replaces
                // the earlier.
                result.Blocks[block.Name] = block;
            }
            result.Entities.AddRange(model.Entities.Select(Map));
            result.PaperSpaceEntities = paper?.Entities.Count ?? 0;
            // A file with nothing in it is reported as an error rather than returned as an empty
            // document.
            if (result.Entities.Count == 0 && result.Blocks.Count == 0 && result.Layers.Count == 0)
            {
                throw new ArgumentException("The " + kind + " holds no drawing (no layers, blocks or entities).");
            }
            result.Notes.Add("Read from a " + kind + " (" + DxfDocument.VersionName(result.Version) + ").");
            // The count can exceed the quoted texts: for example, 7 warnings with 2 distinct
            // messages give "7 problem(s)" followed by both messages joined by " | ". With no
            // usable text, the note ends with a full stop.
            if (problemCount > 0)
            {
                result.Notes.Add(string.Format("The {0} reader reported {1} problem(s); anything it could not read"
                    + " is missing from the lists", kind, problemCount)
                    + (problems.Count > 0 ? ": " + string.Join(" | ", problems) : "."));
            }
            return result;

            // Non-warning notifications are ignored. Each warning raises the count, but a message
            // is listed only if it is non-blank, not already listed, and the list is not yet full.
            void Notification(object sender, NotificationEventArgs e)
            {
                if (e.NotificationType != NotificationType.Warning)
                {
                    return;
                }
                problemCount += 1;
                if (problems.Count < MaxListedProblems && !string.IsNullOrWhiteSpace(e.Message) && !problems.Contains(e.Message))
                {
                    problems.Add(e.Message);
                }
            }
        }

        /// <summary>
        /// Fills type, layer (falling back to "0" when the entity has no layer) and an uppercase
        /// hex handle, then sets at most one of Geometry, Insert or Dimension by entity class.
        /// Unmatched types keep only these three fields. The first matching case wins, so case
        /// order matters.
        /// </summary>
        private static DxfEntity Map(Entity entity)
        {
            var item = new DxfEntity
            {
                Type = entity.ObjectName,
                Layer = DxfText.UnicodeEscapes(entity.Layer?.Name ?? "0"),
                Handle = entity.Handle.ToString("X", System.Globalization.CultureInfo.InvariantCulture),
            };
            switch (entity)
            {
                case Line line:
                    item.Geometry = new GLine(Vec(line.StartPoint), Vec(line.EndPoint));
                    break;
                case Point point:
                    item.Geometry = new GPoint(Vec(point.Location));
                    break;
                case Arc arc:
                    // Angles arrive in radians and become degrees in [0, 360). The arc is built in
                    // object coordinates, then moved by Ocs, which is the identity for a +Z
                    // normal.
                    item.Geometry = new GArc(Vec(arc.Center), arc.Radius,
                        DxfMath.NormalizeDegrees(arc.StartAngle / DxfMath.Deg),
                        DxfMath.NormalizeDegrees(arc.EndAngle / DxfMath.Deg), false)
                        .Transform(Ocs(arc.Normal, arc.Center.Z));
                    break;
                case Circle circle:
                    // A circle is stored as a full 0 to 360 arc with the closed flag set.
                    item.Geometry = new GArc(Vec(circle.Center), circle.Radius, 0, 360, true)
                        .Transform(Ocs(circle.Normal, circle.Center.Z));
                    break;
                case LwPolyline light:
                    // LWPOLYLINE points are 2-D object coordinates, with the elevation held once
                    // on the entity. The bulges are passed alongside the points, and the transform
                    // is skipped when the normal is +Z.
                    var lwVertices = light.Vertices.ToArray();
                    var lwPoly = new GPoly(lwVertices.Select(v => new DxfVec(v.Location.X, v.Location.Y)).ToArray(),
                        lwVertices.Select(v => v.Bulge).ToArray(), light.IsClosed);
                    var lwOcs = Ocs(light.Normal, light.Elevation);
                    item.Geometry = lwOcs.IsIdentity ? lwPoly : lwPoly.Transform(lwOcs);
                    break;
                // Meshes get a descriptive type and no geometry.
                case PolyfaceMesh _:
                    item.Type = "POLYLINE (polyface mesh)";
                    break;
                case PolygonMesh _:
                    item.Type = "POLYLINE (polygon mesh)";
                    break;
                case Polyline3D threeDimensional:
                    // Vertices flagged as spline frame control points are skipped. No OCS is
                    // applied, and Vec drops each vertex's Z.
                    var vertices3D = threeDimensional.Vertices.Where(v => (v.Flags & VertexFlags.SplineFrameControlPoint) == 0).ToList();
                    item.Geometry = new GPoly(vertices3D.Select(v => Vec(v.Location)).ToArray(), vertices3D.Select(v => v.Bulge).ToArray(), threeDimensional.IsClosed);
                    break;
                case Polyline2D flat:
                    // Same vertex filtering as the 3-D case, but the points are object
                    // coordinates, so they are placed through Ocs using the entity's elevation.
                    var vertices = flat.Vertices.Where(v => (v.Flags & VertexFlags.SplineFrameControlPoint) == 0).ToList();
                    var poly = new GPoly(vertices.Select(v => Vec(v.Location)).ToArray(),
                        vertices.Select(v => v.Bulge).ToArray(), flat.IsClosed);
                    var ocs = Ocs(flat.Normal, flat.Elevation);
                    item.Geometry = ocs.IsIdentity ? poly : poly.Transform(ocs);
                    break;
                case AttributeDefinition attribute:
                    // Checked before TextEntity, which it also matches, so a definition shows its
                    // tag in brackets before its default value, e.g. "[NO] 12".
                    item.Geometry = Text(attribute, "[" + DxfText.Plain(attribute.Tag) + "] " + DxfText.Plain(attribute.Value));
                    break;
                case TextEntity text:
                    item.Geometry = Text(text, DxfText.Plain(text.Value));
                    break;
                case MText multi:
                    // For MTEXT, AlignmentPoint holds the X-axis direction. When the direction is
                    // non-zero its angle wins over Rotation, e.g. (0, 1) gives 90 degrees. No OCS
                    // transform is applied to MTEXT.
                    var direction = multi.AlignmentPoint;
                    var rotation = Math.Abs(direction.X) > 1e-12 || Math.Abs(direction.Y) > 1e-12
                        ? Math.Atan2(direction.Y, direction.X) / DxfMath.Deg
                        : multi.Rotation / DxfMath.Deg;
                    item.Geometry = new GText(Vec(multi.InsertPoint), DxfText.PlainMText(multi.Value), multi.Height,
                        DxfMath.NormalizeDegrees(rotation));
                    break;
                case Insert insert:
                    // The OCS is stored rather than applied, leaving the placement to the shared
                    // code. Z is kept separately, column and row counts below 1 become 1, and the
                    // rotation is normalised through Degrees.
                    item.Insert = new DxfInsertData
                    {
                        Block = DxfText.UnicodeEscapes((insert.Block?.Name ?? string.Empty).Trim()),
                        At = Vec(insert.InsertPoint),
                        Z = insert.InsertPoint.Z,
                        ScaleX = insert.XScale, ScaleY = insert.YScale,
                        Rotation = Degrees(insert.Rotation),
                        Columns = Math.Max((int)insert.ColumnCount, 1), Rows = Math.Max((int)insert.RowCount, 1),
                        ColumnSpacing = insert.ColumnSpacing, RowSpacing = insert.RowSpacing,
                        Ocs = Ocs(insert.Normal, insert.InsertPoint.Z),
                    };
                    // Attributes go into a case-insensitive map keyed by plain tag. Empty tags are
                    // skipped, and a repeated tag keeps the last value.
                    if (insert.Attributes.Count > 0)
                    {
                        item.Insert.Attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var attribute in insert.Attributes)
                        {
                            if (!string.IsNullOrEmpty(attribute.Tag))
                            {
                                item.Insert.Attributes[DxfText.Plain(attribute.Tag)] = DxfText.Plain(attribute.Value);
                            }
                        }
                    }
                    break;
                case Dimension dimension:
                    item.Dimension = Dimension(dimension);
                    break;
            }
            return item;
        }

        private static GText Text(TextEntity text, string value)
        {
            // Left-aligned baseline text sits at its insertion point; any other justification uses
            // the alignment point. The result is then moved by the text's OCS, using the insertion
            // Z as the elevation.
            var align = text.HorizontalAlignment != TextHorizontalAlignment.Left || text.VerticalAlignment != TextVerticalAlignment.Baseline
                ? text.AlignmentPoint : text.InsertPoint;
            // The cast is needed because Transform returns the base DxfGeom type.
            return (GText)new GText(Vec(align), value, text.Height, text.Rotation / DxfMath.Deg)
                .Transform(Ocs(text.Normal, text.InsertPoint.Z));
        }

        /// <summary>
        /// Copies the points common to every dimension, turns an empty text override into null,
        /// then fills the P13 to P16 slots according to the dimension subtype. Any other subtype
        /// keeps only the common fields.
        /// </summary>
        private static DxfDimensionData Dimension(Dimension dimension)
        {
            var data = new DxfDimensionData
            {
                Block = dimension.Block?.Name is { } block ? DxfText.UnicodeEscapes(block.Trim()) : null,
                Flags = (int)dimension.Flags,
                DefPoint = Vec(dimension.DefinitionPoint), TextMid = Vec(dimension.TextMiddlePoint),
                Override = string.IsNullOrEmpty(dimension.Text) ? null : dimension.Text,
            };
            switch (dimension)
            {
                case DimensionAligned aligned:
                    data.P13 = Vec(aligned.FirstPoint);
                    data.P14 = Vec(aligned.SecondPoint);
                    // DimensionLinear derives from DimensionAligned, so this case covers both, and
                    // only the linear form adds a rotation.
                    if (aligned is DimensionLinear linear)
                    {
                        data.Angle = Degrees(linear.Rotation);
                    }
                    break;
                case DimensionAngular2Line twoLine:
                    data.P13 = Vec(twoLine.FirstPoint); data.P14 = Vec(twoLine.SecondPoint);
                    data.P15 = Vec(twoLine.AngleVertex); data.P16 = Vec(twoLine.DimensionArc);
                    break;
                case DimensionAngular3Pt threePoint:
                    data.P13 = Vec(threePoint.FirstPoint); data.P14 = Vec(threePoint.SecondPoint);
                    data.P15 = Vec(threePoint.AngleVertex);
                    break;
                case DimensionRadius radius:
                    data.P15 = Vec(radius.AngleVertex);
                    break;
                case DimensionDiameter diameter:
                    data.P15 = Vec(diameter.AngleVertex);
                    break;
                case DimensionOrdinate ordinate:
                    data.P13 = Vec(ordinate.FeatureLocation); data.P14 = Vec(ordinate.LeaderEndpoint);
                    break;
            }
            return data;
        }

        /// <summary> Radians to degrees in [0, 360); a value just below 360 becomes 0. </summary>
        private static double Degrees(double radians)
        {
            var value = DxfMath.NormalizeDegrees(radians / DxfMath.Deg);
            // The snap threshold is 1e-7 degrees below 360: 359.99999999 becomes 0, while 359.9999
            // stays as it is.
            return value > 359.9999999 ? 0 : value;
        }

        /// <summary> Object->world placement for geometry with an extrusion direction. </summary>
        private static Affine2 Ocs(XYZ normal, double elevation) =>
            !(Math.Abs(normal.X) < 1e-12) || !(Math.Abs(normal.Y) < 1e-12)
                || !(Math.Abs(normal.Z - 1) < 1e-12)
                ? Affine2.FromExtrusion(normal.X, normal.Y, normal.Z, elevation) : Affine2.Identity;

        /// <summary> Every failure but running out of memory is reported as an unreadable file. </summary>
        private static bool IsReadFailure(Exception ex) => ex is not OutOfMemoryException;

        /// <summary>
        ///  ACadSharp stores CAD coordinates in doubles, so a non-finite value (garbage that still parses)
        ///  would otherwise poison every later bounds comparison.
        /// </summary>
        private static DxfVec Vec(XYZ point) => new DxfVec(Finite(point.X), Finite(point.Y));
        /// <summary>
        /// NaN and both infinities map to 0, so a bad coordinate lands at the origin instead of
        /// being rejected.
        /// </summary>
        private static double Finite(double value) => double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
    }
}
