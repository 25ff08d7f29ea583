/*
 * Lists everything attached to a set of parts as a boolean: fittings, cut planes, boolean parts
 * and any other kind, each placed against the member's reference line where the part has one. Read
 * runs inside GlobalPlane.Run, resolves the requested ids and builds one entry per id. Each part
 * goes to ReadPart, which measures a beam's line and as-built end faces, then walks GetBooleans
 * through ReadCut. ReadCut hands plane cuts to PlaneCut (which places them with Trim) and boolean
 * parts to BooleanCut. Failures are caught per part section and per cut, logged at debug level and
 * gathered into one diagnostics string, so one unreadable cut does not lose the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>Reads what is attached to a part: fittings, cut planes and boolean cuts (<c>get_part_cuts</c>).</summary>
    public static class PartCutReadOperations
    {
        /// <summary>
        /// Upper bound on how many parts one call reads; it is passed to the id resolution below.
        /// </summary>
        public const int MaxParts = 200;
        /// <summary>
        /// Per-part cap on listed cuts; the enumeration loop in ReadPart stops adding once this
        /// many are collected.
        /// </summary>
        private const int MaxCutsPerPart = 200;

        /// <summary>Read the cuts of each part. Enumerates each part's booleans: every cut written by a Fitting, a CutPlane or a modelling boolean. A part can carry several.</summary>
        public static PartCutsResultDto Read(Model model, IReadOnlyList<string>? guids, ILogger logger) =>
            GlobalPlane.Run(model, () =>
            {
                var ids = ModelEditOperations.ResolveGuidsOrSelection(model, guids?.ToList(), MaxParts, "list the cuts of",
                    "guids");
                var parts = new List<PartCutsDto>();
                var cutCount = 0;

                foreach (var id in ids)
                {
                    var mo = ModelEditOperations.Resolve(model, id, out var error);
                    // mo is null when Resolve failed, and then Resolve's error text is reported; a
                    // resolved non-part gets a NotAPart message instead. Either way the id keeps
                    // an entry with ID 0 and no geometry, so every requested id appears once in
                    // the result.
                    if (mo is not Part part)
                    {
                        parts.Add(new PartCutsDto(id, 0, mo?.GetType().Name ?? "unknown",
                            string.Empty, string.Empty, null, null, null, null, null, null, null,
                            Array.Empty<PartCutDto>(), mo == null ? error : $"{id} is {ModelEditOperations.NotAPart(mo)}."));
                        continue;
                    }

                    var dto = ReadPart(model, part, logger);
                    // Running total over all parts; it becomes the result's cut count and decides
                    // which summary message is used.
                    cutCount += dto.Cuts.Count;
                    parts.Add(dto);
                }

                // Number of parts with at least one listed cut, as opposed to parts.Count, which
                // also includes failed ids.
                var cut = parts.Count(p => p.Cuts.Count > 0);
                // A null SurfaceTreatments list counts as zero.
                var openings = parts.Sum(p => p.SurfaceTreatments?.Count ?? 0);
                // The field guide is only worth sending when there is at least one cut to read it
                // against.
                var message = cutCount == 0
                    ? $"{parts.Count} part(s) read: no fitting, cut plane or boolean cut is attached to any of them."
                    : $"{cutCount} cut(s) on {cut} of {parts.Count} part(s). A fitting or cut plane trims the end its plane crosses nearer to "
                      + "(trims: start|end; trimsBy = how far inside the reference end the plane crosses, negative = extended); "
                      + "a boolean is a cut by a part (near: start|end|middle, fromEnd = mm from that end to the cutter's centre); "
                      + "startShift/endShift are the as-built end faces against the reference line. Global mm.";
                if (openings > 0)
                    message += $" {openings} surface treatment(s) are listed under surfaceTreatments.";

                // Success is reported as true even when individual entries carry errors; those sit
                // in each entry's diagnostics text.
                return new PartCutsResultDto(true, message, parts, cutCount);
            });

        private static PartCutsDto ReadPart(Model model, Part part, ILogger logger)
        {
            // The GUID is preferred; a part with an empty GUID falls back to its numeric ID,
            // written in invariant culture.
            var identifier = part.Identifier.GUID != Guid.Empty
                ? part.Identifier.GUID.ToString("D")
                : part.Identifier.ID.ToString(CultureInfo.InvariantCulture);

            // The working line and the as-built faces are both measured from the member, not the cut: a cut is measured against the member it trims, so the shift a
            // cut causes is a gap between the two. Members that are not beams have neither.
            Vec3? start = null, end = null;
            var diagnostics = new List<string>();
            PointDto? startFace = null, endFace = null;
            double? shiftStart = null, shiftEnd = null, length = null;

            // Only beams get a reference line. Other parts leave start and end null, which makes
            // Trim and BooleanCut report the cut without placing it on a line.
            if (part is Beam beam)
            {
                start = new Vec3(beam.StartPoint.X, beam.StartPoint.Y, beam.StartPoint.Z);
                end = new Vec3(beam.EndPoint.X, beam.EndPoint.Y, beam.EndPoint.Z);
                length = Math.Round((end.Value - start.Value).Length, 1);
                try
                {
                    var frame = MemberFrameOperations.Measure(model, beam, "part");
                    var direction = (end.Value - start.Value).Normalized();
                    // Projects a point onto the reference line. With start (0,0,0), end (1000,0,0)
                    // and a face at (-20,50,0), the result is (-20,0,0).
                    Vec3 OnLine(Vec3 face) => start.Value + direction * (face - start.Value).Dot(direction);
                    var startFaceOnLine = OnLine(frame.StartFace);
                    var endFaceOnLine = OnLine(frame.EndFace);

                    startFace = startFaceOnLine.ToPoint();
                    endFace = endFaceOnLine.ToPoint();
                    // Positive means the face lies outside the reference end. A start face
                    // projected at x = -20 gives (-20)·(-1) = 20, an extension of 20 mm; an end
                    // face at x = 990 gives (-10)·1 = -10, a cut-back of 10 mm.
                    shiftStart = Math.Round((startFaceOnLine - start.Value).Dot(-direction), 1);
                    shiftEnd = Math.Round((endFaceOnLine - end.Value).Dot(direction), 1);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // On a failed measurement the faces and shifts stay null, but start, end and
                    // length are still reported.
                    logger.LogDebug(ex, "get_part_cuts: the as-built ends of {Id} could not be measured.", part.Identifier.ID);
                    diagnostics.Add("The as-built end faces could not be measured: " + ex.Message);
                }
            }

            var cuts = new List<PartCutDto>();
            try
            {
                var booleans = part.GetBooleans();
                // Cuts that ReadCut skips (null) or that throw do not count towards the cap.
                while (booleans.MoveNext() && cuts.Count < MaxCutsPerPart)
                {
                    // Inner catch: one bad boolean is noted and the loop goes on with the next.
                    try
                    {
                        var dto = ReadCut(booleans.Current, start, end);
                        if (dto != null) cuts.Add(dto);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        logger.LogDebug(ex, "get_part_cuts: a cut of part {Id} could not be read.", part.Identifier.ID);
                        diagnostics.Add("One cut could not be read: " + ex.Message);
                    }
                }
                // The note is added whenever the list reached the cap.
                if (cuts.Count >= MaxCutsPerPart) diagnostics.Add($"Only the first {MaxCutsPerPart} cuts are listed.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Outer catch: covers GetBooleans or MoveNext failing; any cuts read before the
                // failure are kept.
                diagnostics.Add("The cuts could not be read: " + ex.Message);
            }

            var profile = string.Empty;
            // Left empty when reading the profile throws.
            try { profile = part.Profile?.ProfileString ?? string.Empty; }
            catch (Exception) { /* a part without a section */ }

            // Up to 200 treatments; the diagnostics list is handed over before the join below.
            var openings = SurfaceTreatmentOperations.Read(part, 200, diagnostics);

            // Diagnostics are joined with spaces, or null when there are none.
            return new PartCutsDto(identifier, part.Identifier.ID, part.GetType().Name, part.Name ?? string.Empty, profile,
                start?.ToPoint(), end?.ToPoint(), length, startFace, endFace, shiftStart, shiftEnd, cuts,
                diagnostics.Count == 0 ? null : string.Join(" ", diagnostics))
            { SurfaceTreatments = openings };
        }

        /// <summary>Read one boolean. Anything that is not a fitting, cut plane or boolean part is listed as "other" without geometry.</summary>
        private static PartCutDto? ReadCut(ModelObject boolean, Vec3? start, Vec3? end)
        {
        // A Fitting or CutPlane whose Plane is null fails its guard and falls through to the
        // "other" case.
        switch (boolean)
        {
            case Fitting fitting when fitting.Plane != null:
                return PlaneCut("fitting", fitting.Identifier, fitting.Plane, start, end);
            case CutPlane cutPlane when cutPlane.Plane != null:
                return PlaneCut("cutPlane", cutPlane.Identifier, cutPlane.Plane, start, end);
            case BooleanPart booleanPart:
                return BooleanCut(booleanPart, start, end);
            default:
                // Only the identifiers and a message naming the runtime type are filled in.
                return new PartCutDto("other", boolean.Identifier.GUID.ToString("D"), boolean.Identifier.ID,
                    null, null, null, null, null, null, null, "A " + boolean.GetType().Name + " is attached; its geometry is not read.", null, null);
        }
        }

        private static PartCutDto PlaneCut(string kind, Identifier identifier, Plane plane, Vec3? start, Vec3? end)
        {
            var origin = new Vec3(plane.Origin.X, plane.Origin.Y, plane.Origin.Z);
            var axisX = new Vec3(plane.AxisX.X, plane.AxisX.Y, plane.AxisX.Z);
            var axisY = new Vec3(plane.AxisY.X, plane.AxisY.Y, plane.AxisY.Z);
            // The normal's sign depends on the axis order, but Trim divides by normal·direction
            // and takes the absolute cosine for the angle, so flipping it changes neither the
            // crossing point nor the angle.
            var normal = axisX.Cross(axisY).Normalized();

            // The names differ from Trim's: trimsBy receives Trim's distance t from the start, and
            // trimsByCut receives the distance inside the nearer end.
            var (angle, trims, trimsBy, trimsByCut) = Trim(origin, normal, start, end);
            var kindWord = kind == "fitting" ? "Fitting" : "Cut plane";

            string message;
            switch (trims)
            {
                case "start":
                case "end":
                    // A negative trimsByCut means the plane crosses past the reference end, so the
                    // text says "beyond" and "extended" and prints the absolute value.
                    message = $"{kindWord} at the member's {trims}: the plane crosses the reference line {Fmt(trimsBy)} mm from the start, "
                              + $"{Fmt(Math.Abs(trimsByCut ?? 0))} mm {(trimsByCut >= 0 ? "inside" : "beyond")} the reference {trims} "
                              + $"{(trimsByCut >= 0 ? "(the end is cut back)" : "(the end is extended)")}; "
                              + $"the plane is {Fmt(angle)} degrees off square to the axis.";
                    break;
                case "parallel":
                    message = $"{kindWord}: the plane is parallel to the member axis ({Fmt(angle)} degrees off square), so it trims along the member, not an end.";
                    break;
                // Reached when Trim returned null for trims: no line, or a zero-length line.
                default:
                    // No reference line: the plane is reported at its origin; it trims nothing.
                    message = $"{kindWord} at {Fmt(origin.X)}, {Fmt(origin.Y)}, {Fmt(origin.Z)}; the part has no reference line to place it on.";
                    break;
            }

            return new PartCutDto(kind, identifier.GUID.ToString("D"), identifier.ID, origin.ToPoint(), normal.ToVector(), angle,
                trims, trimsBy, trimsByCut, null, message, null, null);
        }

        /// <summary>Where a plane meets a member's reference line, and how far the plane sits off square to it. Null for a part with no line. <c>Trims</c> is <c>parallel</c> when the plane does not cross the line at all.</summary>
        internal static (double? Angle, string? Trims, double? TrimsBy, double? TrimsByCut) Trim(Vec3 origin, Vec3 normal, Vec3? start, Vec3? end)
        {
            // Both ends are needed to define the line.
            if (start == null || end == null)
                return (null, null, null, null);

            var axis = end.Value - start.Value;
            var length = axis.Length;
            // A zero-length line has no direction to measure against.
            if (length < 1e-6)
                return (null, null, null, null);

            var direction = axis * (1.0 / length);
            var cosine = normal.Dot(direction);
            // The angle off square is acos(|normal·direction|) in degrees: a normal along the axis
            // gives 0, one 30° off gives acos(0.866) = 30. Math.Min keeps rounding error above 1
            // out of Acos.
            var angle = Math.Round(Math.Acos(Math.Min(1.0, Math.Abs(cosine))) * 180.0 / Math.PI, 1);

            // A cosine near zero means the plane contains the axis direction and never crosses the
            // line.
            if (Math.Abs(cosine) < 1e-6)
                return (angle, "parallel", null, null);

            // Signed distance from start to the crossing. For a line of 6000 mm along X with a
            // plane through (5950,0,0) and normal (1,0,0), t = 5950: the end, 50 mm inside.
            // Through (6030,0,0) it gives -30, beyond.
            var t = (origin - start.Value).Dot(normal) / cosine;
            // A crossing exactly at mid-length counts as the end.
            var trims = t < length / 2.0 ? "start" : "end";                // the nearer end
            var trimsBy = trims == "start" ? t : length - t;
            return (angle, trims, Math.Round(t, 1), Math.Round(trimsBy, 1));
        }

        private static PartCutDto? BooleanCut(BooleanPart bp, Vec3? start, Vec3? end)
        {
            // Types outside the three listed map to the plain "boolean".
            var kind = bp.Type switch
            {
                BooleanPart.BooleanTypeEnum.BOOLEAN_CUT => "boolean cut",
                BooleanPart.BooleanTypeEnum.BOOLEAN_ADD => "boolean add",
                BooleanPart.BooleanTypeEnum.BOOLEAN_WELDPREP => "weld prep",
                _ => "boolean",
            };

            PartCutterDto? cutter = null;
            Vec3? cutterCentre = null;
            if (bp.OperativePart is { } operative)
            {
                PointDto? centre = null, lowPoint = null, highPoint = null;
                try
                {
                    // The cutter's coordinate-system origin is reported as its centre, rounded to
                    // 0.001 mm.
                    var origin = operative.GetCoordinateSystem().Origin;
                    centre = new PointDto(Math.Round(origin.X, 3), Math.Round(origin.Y, 3), Math.Round(origin.Z, 3));
                    cutterCentre = new Vec3(origin.X, origin.Y, origin.Z);
                }
                catch (Exception) { }
                try
                {
                    // When a solid is available, its bounding-box midpoint replaces the origin as
                    // the centre used for placing the cut, while the reported centre stays the
                    // origin.
                    var solid = operative.GetSolid();
                    if (solid != null)
                    {
                        var p1 = solid.MinimumPoint;
                        var p2 = solid.MaximumPoint;
                        lowPoint = new PointDto(Math.Round(p1.X, 3), Math.Round(p1.Y, 3), Math.Round(p1.Z, 3));
                        highPoint = new PointDto(Math.Round(p2.X, 3), Math.Round(p2.Y, 3), Math.Round(p2.Z, 3));
                        cutterCentre = new Vec3((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0, (p1.Z + p2.Z) / 2.0);
                    }
                }
                catch (Exception) { }
                // Built even if both reads failed, in which case the cutter has no points.
                cutter = new PartCutterDto(operative.Identifier.ID, operative.Name ?? string.Empty, operative.Profile?.ProfileString ?? string.Empty, centre, lowPoint, highPoint);
            }

            string? near = null;
            double? fromStart = null, fromEnd = null;
            var where = "no reference line to place it on";
            if (cutterCentre != null && start != null && end != null)
            {
                var axis = end.Value - start.Value;
                var length = axis.Length;
                if (length > 1e-6)
                {
                    var direction = axis * (1.0 / length);
                    // Projection of the cutter centre on the axis. For a 6000 mm line, below 2000
                    // is start, above 4000 is end; along 5800 gives end with fromEnd 200, while a
                    // middle cut gets no fromEnd.
                    var along = (cutterCentre.Value - start.Value).Dot(direction);
                    fromStart = Math.Round(along, 1);
                    near = along < length / 3.0 ? "start" : along > 2.0 * length / 3.0 ? "end" : "middle";
                    fromEnd = near == "start" ? fromStart : near == "end" ? Math.Round(length - along, 1) : null;
                    where = near == "middle" ? $"centred {Fmt(along)} mm from the start (mid-length)" : $"centred {Fmt(Math.Abs(fromEnd ?? 0))} mm from the member's {near} reference end";
                }
            }

            // Removing "boolean " turns "boolean cut" into "cut" and "boolean add" into "add";
            // "weld prep" passes through unchanged.
            var message = $"Boolean {kind.Replace("boolean ", string.Empty)} by a part: {(cutter == null ? "its operative part could not be read" : $"cutter {cutter.Profile} (part {cutter.Id}), {where}")}.";

            return new PartCutDto(kind, bp.Identifier.GUID.ToString("D"), bp.Identifier.ID,
                cutter?.Origin, null, null, null, fromStart, null, cutter, message, near, fromEnd);
        }

        /// <summary>
        /// Null prints as "0"; at most one decimal and no trailing zero, so 12.0 gives "12" and
        /// 12.34 gives "12.3", always with a dot.
        /// </summary>
        private static string Fmt(double? value) => (value ?? 0.0).ToString("0.#", CultureInfo.InvariantCulture);
    }
}
