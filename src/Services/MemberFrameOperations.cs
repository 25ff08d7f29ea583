using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Solid;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Where a straight member (a beam or a column) is along its length, in its own axes. The member's own geometry —
/// its coordinate system, its measured section and the parts' report properties — is read here, and every dimension a connection
/// uses (a web or flange face, a stiffener, a plate edge) is a distance along one of three axes: the member's own axis, its
/// <b>up</b> direction (the profile's height direction, upwards unless the member is vertical), and its <b>side</b> direction
/// (across it). <see cref="GetFrame"/> shows the same axes on a part already in the model, so a part placed by a drawing's
/// dimensions and one placed in 3D are answers to the same question.
/// </summary>
public static class MemberFrameOperations
{
    /// <summary>The most vertices read off one part's solid: this only has to stop a pathological solid from stalling a call.</summary>
    private const int MaxSolidVertices = 200000;

    /// <summary>The most points one call lists.</summary>
    public const int MaxFramePoints = 50;

    /// <summary>The most bolt groups one call lists.</summary>
    public const int MaxFrameBoltGroups = 10;

    /// <summary>The most bolts listed in total, over all groups: a group of hundreds of bolts only needs its rows, and this keeps the answer a screenful.</summary>
    public const int MaxFrameBolts = 200;

    /// <summary>The most points read off a part's centre line.</summary>
    private const int MaxCenterLinePoints = 200;

    /// <summary>Two bolts further apart than this along the frame's side axis are in different rows.</summary>
    private const double BoltRowTolerance = 1.0;

    /// <summary>How far off square an end face may lean before it is named as a skewed cut, in degrees.</summary>
    private const double SquareEndDegrees = 0.5;
    /// <summary>
    /// The member's own working plane, read off the part itself — origin at the centre of the member's start face, along its axis,
    /// up the profile's own height direction, side across it — so that its measured section's edges lie on it at exact values,
    /// whatever the model's angles are.
    /// </summary>
    internal static MemberFrame Measure(Model model, ModelObject obj, string role)
    {
        return Measure(model, obj, role, null);
    }

    /// <summary>
    /// Like <see cref="Measure(Model, ModelObject, string)"/>, but with the reason <paramref name="polyBeamReason"/> the calling tool gives for
    /// needing a straight member, when the object is a polybeam, so that a tool can answer in its own terms instead of the
    /// generic one: <see cref="PolyBeamRefusal"/> is that tool's words.
    /// </summary>
    internal static MemberFrame Measure(Model model, ModelObject obj, string role, string? polyBeamReason)
    {
        return GlobalPlane.Run(model, () =>
        {
            // A polybeam is several straight pieces: a tool that needs ONE straight member refuses it, naming the options,
            // rather than measuring one arbitrary piece or its whole outline. The tools that DO use a polybeam ask for its
            // frame at one end.
            if (obj is Tekla.Structures.Model.PolyBeam)
                throw new ModelEditValidationException(PolyBeamRefusal(role, polyBeamReason));

            if (obj is not Tekla.Structures.Model.Beam beam)
                throw new ModelEditValidationException(role + " is a " + obj.GetType().Name
                    + "; a member frame exists only for beams and columns (straight members).");

            // The member's working plane lies along its own axis, so measuring the solid with the model's work plane set to it
            // gives the member's true extremities in its own plane.
            if (!beam.Select())
                throw new ModelEditValidationException(role + ": the member could not be read again from the model (Select returned false).");

            var coordinateSystem = beam.GetCoordinateSystem()
                ?? throw new ModelEditValidationException(role + ": Tekla returned no coordinate system for the member.");
            var along = V(coordinateSystem.AxisX).Normalized();
            // Local is the plane's z axis, and part is y made square to along. This holds even
            // when Tekla's AxisY is not exactly perpendicular to AxisX.
            var local = along.Cross(V(coordinateSystem.AxisY)).Normalized();
            var part = local.Cross(along);
            var origin = V(coordinateSystem.Origin);
            var plane = new TransformationPlane(new CoordinateSystem(
                new Point(origin.X, origin.Y, origin.Z), new Vector(along.X, along.Y, along.Z), new Vector(part.X, part.Y, part.Z)));

            // The solid's minimum and maximum points are read while the member's own plane is
            // current, so they come back in along/part/local coordinates rather than as a global
            // box.
            var (minimum, maximum) = GlobalPlane.WithLocalPlane(model, plane, role + "'s own plane", () =>
            {
                var solid = beam.GetSolid()
                    ?? throw new ModelEditValidationException(role + ": the member has no solid geometry (GetSolid returned null).");
                // Checked before reading its extremities: a degenerate or not-yet-generated part can hand back a solid whose
                // corners can't be trusted.
                if (!solid.IsValid())
                    throw new ModelEditValidationException(role + ": the member's solid is not valid (Solid.IsValid is false), so it cannot be measured; a degenerate or not-yet-generated part? Check it in Tekla.");

                return (solid.MinimumPoint, solid.MaximumPoint);
            });

            var height = Report(beam, "HEIGHT");
            var ysecond = maximum.Y - minimum.Y;
            var zsecond = maximum.Z - minimum.Z;
            // The height report decides which local axis is the profile's depth: the measured
            // extent closer to HEIGHT wins. With no usable HEIGHT the plane's y extent is taken as
            // the depth, and a tie also goes to y.
            bool ysecondIsDepth = height is null || height <= 0
                || Math.Abs(ysecond - height.Value) <= Math.Abs(zsecond - height.Value);
            // The frame runs from the member's start point to its end point: where the plane's x runs the other way, the axis
            // and its x range are turned round.
            var axis = along;
            var startX = minimum.X;
            var endX = maximum.X;
            var lengthVector = new Vec3(
                beam.EndPoint.X - beam.StartPoint.X,
                beam.EndPoint.Y - beam.StartPoint.Y,
                beam.EndPoint.Z - beam.StartPoint.Z);
            // The member's start point may lie at the plane's high x end; flipping the axis
            // negates and swaps the x range so startX stays the start face and endX - startX stays
            // the positive length. For example, a range of -10 to 990 becomes -990 to 10.
            if (axis.Dot(lengthVector) < 0)
            {
                axis = -axis;
                startX = -maximum.X;
                endX = -minimum.X;
            }

            // Up is the profile's height direction, turned to point upwards unless the member lies vertical; side completes the frame.
            var up = ysecondIsDepth ? part : local;
            var (upLow, upHigh) = ysecondIsDepth ? (minimum.Y, maximum.Y) : (minimum.Z, maximum.Z);
            // Up is flipped only when it has a clear vertical part (|Z| above 0.1) that points
            // down. A horizontal up, such as on a member lying on its side, keeps its own sign,
            // and negating the direction also negates and swaps its range.
            if (Math.Abs(up.Z) > 0.1 && up.Z < 0)
            {
                up = -up;
                (upLow, upHigh) = (-upHigh, -upLow);
            }

            var side = axis.Cross(up).Normalized();
            var sideReference = ysecondIsDepth ? local : part;
            var (sideLow, sideHigh) = ysecondIsDepth ? (minimum.Z, maximum.Z) : (minimum.Y, maximum.Y);
            // Side is rebuilt as axis x up, so it can point against the plane axis its extents
            // were measured on. In that case the range is mirrored so that sideLow and sideHigh
            // are still measured along side.
            if (side.Dot(sideReference) < 0)
                (sideLow, sideHigh) = (-sideHigh, -sideLow);

            // The origin is moved to the section's centre: the plane's origin is not necessarily
            // mid-section, so the midpoint of each measured range is added. For example, an up
            // range of 0 to 300 puts the centre 150 up.
            var startFace = origin + axis * startX + up * ((upLow + upHigh) / 2) + side * ((sideLow + sideHigh) / 2);
            return Complete(beam, beam.Type.ToString(), startFace, axis, up, side,
                endX - startX, upHigh - upLow, sideHigh - sideLow, height, null);
        });
    }

    /// <summary>
    /// A member's finished frame: its section from the part's report properties, the solid or the profile catalogue, in that
    /// order, with where each value came from named in its sources. Shared with the polybeam path in <see cref="MeasurePolyBeam"/>.
    /// </summary>
    private static MemberFrame Complete(
        Part part, string partType, Vec3 startFace, Vec3 along, Vec3 up, Vec3 side,
        double length, double measuredHeight, double measuredWidth, double? height, string? axesFrom)
    {
        var width = Report(part, "WIDTH");
        var profileType = string.Empty;
        var hasProfileType = part.GetReportProperty("PROFILE_TYPE", ref profileType);
        var profileString = part.Profile?.ProfileString ?? string.Empty;
        var sources = new List<string>();
        var catalogDimensions = CatalogDimensions(profileString);
        var webThickness = Report(part, "WEB_THICKNESS")
            ?? Report(part, "WEB_THICKNESS_1");
        if (webThickness is null && catalogDimensions.WebThickness is { } catalogWebThickness)
        {
            webThickness = catalogWebThickness;
            sources.Add("web thickness from the profile catalog");
        }

        // The flange's thickness: the report properties first, then a cut through the solid, then the profile catalogue.
        var measuredFlangeThickness = Report(part, "FLANGE_THICKNESS")
            ?? Report(part, "FLANGE_THICKNESS_1");
        double? flangeThickness = measuredFlangeThickness;
        if (measuredFlangeThickness is null)
        {
            // The cut is taken at mid-length, away from end cuts and copes. A missing web
            // thickness counts as 0 here, which moves the cut line toward the web.
            flangeThickness = MeasureFlange(part, startFace + along * (length / 2), up, side, measuredHeight, measuredWidth, webThickness ?? 0);
            if (flangeThickness is not null)
                sources.Add("flange thickness measured from the solid");
            else
            {
                flangeThickness = catalogDimensions.FlangeThickness;
                if (flangeThickness is not null)
                    sources.Add("flange thickness from the profile catalog");
            }
        }

        if (axesFrom is not null)
            sources.Add("polybeam piece axes from " + axesFrom);
        // A channel's toes: on which side of the side axis its flanges point, measured off the solid.
        int? toeSide = null;
        if (string.Equals(profileType?.Trim(), "U", StringComparison.OrdinalIgnoreCase)
            || (!hasProfileType && SectionShape.Parse(profileString).Shape == "channel"))
        {
            toeSide = MeasureToeSide(part, startFace + along * (length / 2), side, measuredWidth);
            if (toeSide is not null)
                sources.Add("channel web side measured from the solid");
        }

        var frame = new MemberFrame(part, part.Identifier.GUID.ToString(), part.Identifier.ID, partType, profileString,
            part.Material?.MaterialString ?? string.Empty, part.Class ?? string.Empty,
            startFace, along, up, side, length, measuredHeight, measuredWidth,
            height ?? (measuredHeight > 0 ? R(measuredHeight) : (double?)null),
            width ?? (measuredWidth > 0 ? R(measuredWidth) : (double?)null),
            flangeThickness is { } flange ? R(flange) : (double?)null,
            webThickness is { } web ? R(web) : (double?)null,
            catalogDimensions.FilletRadius,
            hasProfileType ? profileType : null,
            sources.Count == 0 ? "report properties" : "report properties; " + string.Join("; ", sources));
        // ToeSide is set only when it was measured, so a null leaves it unset on the record.
        return toeSide is null ? frame : frame with { ToeSide = toeSide };
    }

    /// <summary>
    /// Which side of the member's side axis a channel's toes point to, read from where a line across its width meets the solid.
    /// <c>null</c> when that can't be read, so that neither toe is named rather than one named on a guess.
    /// </summary>
    private static int? MeasureToeSide(Part part, Vec3 centre, Vec3 side, double width)
    {
        try
        {
            var solid = part.GetSolid();
            if (solid is null || width <= 0)
                return null;

            // A line across the section's width, 20 mm beyond either side of it.
            var from = centre - side * (width / 2 + 20);
            var to = centre + side * (width / 2 + 20);
            var hits = solid.Intersect(new Point(from.X, from.Y, from.Z), new Point(to.X, to.Y, to.Z));
            List<double> crossings = hits is null ? [] : [.. hits.OfType<Point>().Select(p => new Vec3(p.X, p.Y, p.Z) - centre)
                .Select(v => v.Dot(side))];
            return ChannelSection.ToeSideFromWebHits(crossings, width);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The refusal a tool gives for a polybeam where it needs a straight member, in that tool's own terms: <paramref name="reason"/>
    /// is what the tool would have required the straight member for (or <c>null</c> for the general reasoning), and the rest
    /// names the tools that do take a polybeam end.
    /// </summary>
    internal static string PolyBeamRefusal(string role, string? reason)
        => role + " is a PolyBeam; " + (reason ?? "this tool needs a straight member (a beam or column) along its whole length")
            + ". A polybeam has a member frame only at its two END pieces: obdedor_get_member_frame (with towards), obdedor_build_splice_connection"
            + " and the beams of obdedor_build_end_plate_connection take a polybeam end.";

    /// <summary>
    /// Every straight piece of a polybeam's member frame, each measured by the same reads as a beam's
    /// (<see cref="Complete"/>), and the frames of its two end pieces.
    /// </summary>
    internal static PolyBeamFrames MeasurePolyBeam(Model model, PolyBeam polyBeam, string role)
    {
        return GlobalPlane.Run(model, () =>
        {
            var shape = ReadPolyBeam(polyBeam, role, out var height);
            var profileType = polyBeam.Type.ToString();
            // Every piece of one polybeam shares the same section: the end pieces are measured in full, and each inner piece
            // takes the first frame's section with its own axes and extents.
            var frames = new List<MemberFrame>();
            MemberFrame? settled = null;
            foreach (var piece in shape.Pieces)
            {
                // Only inner pieces reuse the first settled frame's section. Both end pieces
                // always go through Complete, because their end cuts and fittings can differ. The
                // first piece settles the section because ??= assigns it only once.
                var frame = !(piece.Index == 0 || piece.Index == shape.Pieces.Count - 1) && settled is not null
                    ? settled with
                    {
                        StartFace = piece.Start,
                        Along = piece.Along,
                        Up = piece.Up,
                        Side = piece.Side,
                        Length = piece.Length,
                        MeasuredHeight = piece.MeasuredHeight,
                        MeasuredWidth = piece.MeasuredWidth,
                    }
                    : Complete(
                        polyBeam, profileType, piece.Start, piece.Along, piece.Up, piece.Side,
                        piece.Length, piece.MeasuredHeight, piece.MeasuredWidth, height, piece.AxesFrom);
                settled ??= frame;
                // Piece numbers are 1-based for the answer, while piece.Index is 0-based.
                frames.Add(frame with { PolyPieces = shape.Pieces.Count, PolyPiece = piece.Index + 1 });
            }
            var startFace = frames[0].StartFace;
            var endFace = frames[frames.Count - 1].EndFace;
            // The polybeam's two ends: each end piece's frame, with PolyEnd saying which end it is and PolyOtherEndFace where
            // the polybeam's other end lies.
            var start = shape.StartProblem is null
                ? frames[0] with { PolyEnd = "start", PolyOtherEndFace = endFace }
                : null;
            var end = shape.EndProblem is null
                ? frames[frames.Count - 1] with { PolyEnd = "end", PolyOtherEndFace = startFace }
                : null;
            return new PolyBeamFrames(start, end, shape.StartProblem, shape.EndProblem, frames, shape);
        });
    }

    /// <summary>
    /// The polybeam's contour points, its solid's vertices and Tekla's own piece axes, measured into its straight pieces.
    /// </summary>
    private static PolyBeamShape ReadPolyBeam(PolyBeam polyBeam, string role, out double? height)
    {
        if (!polyBeam.Select())
            throw new ModelEditValidationException(role + ": the polybeam could not be read again from the model (Select returned false).");

        List<PolyBeamPoint> points = polyBeam.Contour?.ContourPoints is { } contourPoints
            ? [.. contourPoints.OfType<ContourPoint>().Select(p =>
                new PolyBeamPoint(V(p), p.Chamfer?.Type.ToString(), p.Chamfer?.X ?? 0, p.Chamfer?.Y ?? 0))]
            : [];
        var solid = polyBeam.GetSolid()
            ?? throw new ModelEditValidationException(role + ": the polybeam has no solid geometry (GetSolid returned null).");
        if (!solid.IsValid())
            throw new ModelEditValidationException(role + ": the polybeam's solid is not valid (Solid.IsValid is false), so it cannot be measured; check it in Tekla.");

        var vertices = SolidVertices(solid);
        height = Report(polyBeam, "HEIGHT");
        var width = Report(polyBeam, "WIDTH");
        var reach = PolyBeamPieces.ReachFor(height, width, polyBeam.Position?.PlaneOffset ?? 0, polyBeam.Position?.DepthOffset ?? 0);
        var shape = PolyBeamPieces.Measure(points, vertices, PieceAxes(polyBeam), height, reach);
        if (shape.Pieces.Count == 0)
            throw new ModelEditValidationException(role + ": " + (shape.StartProblem ?? "the polybeam has no straight piece to measure."));
        return shape;
    }

    /// <summary>
    /// Every vertex of a part's solid, up to <see cref="MaxSolidVertices"/>, for measuring its extremities.
    /// </summary>
    internal static List<Vec3> SolidVertices(Solid solid)
    {
        var vertices = new List<Vec3>();
        var faces = solid.GetFaceEnumerator();
        // The cap is checked per face, so the final face can push the count past MaxSolidVertices
        // before the loop stops.
        while (faces.MoveNext() && vertices.Count < MaxSolidVertices)
        {
            if (faces.Current is not { } face)
                continue;
            var loops = face.GetLoopEnumerator();
            while (loops.MoveNext())
            {
                if (loops.Current is not { } loop)
                    continue;
                var points = loop.GetVertexEnumerator();
                while (points.MoveNext())
                {
                    if (points.Current is { } point)
                        vertices.Add(V(point));
                }
            }
        }
        return vertices;
    }

    /// <summary>
    /// Tekla's own coordinate systems for the polybeam's pieces (<c>GetPolybeamCoordinateSystems</c>), or <c>null</c> when the
    /// model doesn't answer or the read fails, in which case the pieces are derived from the contour alone.
    /// </summary>
    private static List<PolyBeamAxes>? PieceAxes(PolyBeam polyBeam)
    {
        // Any failure reading Tekla's piece axes returns null, which makes the pieces come from
        // the contour and vertices instead.
        try { return ReadPieceAxes(polyBeam); } catch { return null; }
    }

    /// <summary>
    /// NoInlining keeps ReadPieceAxes a separate call, so an exception from it, including one
    /// raised when the method is loaded, is caught by the try in PieceAxes.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static List<PolyBeamAxes>? ReadPieceAxes(PolyBeam polyBeam)
    {
        var coordinateSystems = polyBeam.GetPolybeamCoordinateSystems();
        if (coordinateSystems is null)
            return null;
        var axes = new List<PolyBeamAxes>();
        foreach (var item in coordinateSystems)
        {
            if (item is not CoordinateSystem { Origin: not null } cs || cs.AxisX is null || cs.AxisY is null)
                continue;
            axes.Add(new PolyBeamAxes(V(cs.Origin), V(cs.AxisX), V(cs.AxisY)));
        }
        return axes;
    }

    /// <summary>
    /// The member frame a named end's tools work in: for a polybeam, the frame of the piece at that end;
    /// for a beam or column, its frame.
    /// </summary>
    internal static MemberFrame MeasureEnd(Model model, ModelObject obj, string role, string end)
    {
        if (obj is not Tekla.Structures.Model.PolyBeam polyBeam)
            return Measure(model, obj, role);

        var frames = MeasurePolyBeam(model, polyBeam, role);
        return frames.At(end) ?? throw new ModelEditValidationException(
            role + ": the polybeam's " + end + " end has no member frame: " + frames.ProblemAt(end));
    }

    /// <summary>
    /// The frame a connection works in when the member is a polybeam with no end named: the end whose face is nearer by
    /// <paramref name="distance"/>; for a beam or column, its frame.
    /// </summary>
    internal static MemberFrame MeasureNear(Model model, Tekla.Structures.Model.ModelObject obj, string role, Func<Vec3, double> distance)
    {
        if (obj is not Tekla.Structures.Model.PolyBeam polyBeam)
            return Measure(model, obj, role);

        var frames = MeasurePolyBeam(model, polyBeam, role);
        // On a tie the start end wins.
        var end = distance(frames.FaceAt("start")) <= distance(frames.FaceAt("end")) ? "start" : "end";
        return frames.At(end) ?? throw new ModelEditValidationException(
            role + ": the polybeam's " + end + " end has no member frame: " + frames.ProblemAt(end));
    }

    /// <summary>
    /// The pair of member frames a joint works in at the two members' meeting ends: every end of one member and every end of
    /// the other are measured, and the pair whose end faces lie closest together is settled. An end the model has no frame
    /// for is refused with its problem.
    /// </summary>
    internal static (MemberFrame a, string aEnd, MemberFrame b, string bEnd) MeasureEndToEnd(
        Model model, ModelObject a, string roleA, ModelObject b, string roleB)
    {
        var aEnds = EndCandidates(model, a, roleA);
        var bEnds = EndCandidates(model, b, roleB);
        // Every pair of the two members' ends: the one with the lowest distance between its end faces wins; the first wins a tie.
        var best = (a: aEnds[0], b: bEnds[0]);
        var bestDistance = double.MaxValue;
        foreach (var aEndCandidate in aEnds)
            foreach (var bEndCandidate in bEnds)
            {
                var entryDistance = (bEndCandidate.pos - aEndCandidate.pos).Length;
                if (entryDistance < bestDistance)
                {
                    bestDistance = entryDistance;
                    best = (aEndCandidate, bEndCandidate);
                }
            }

        // The nearest pair can be a polybeam end with no frame. It is refused here instead of
        // falling back to a farther pair, so that a joint is never built at the wrong end.
        foreach (var (member, role) in new[] { (best.a, roleA), (best.b, roleB) })
            if (member.frame is null)
                throw new ModelEditValidationException(role + ": the polybeam's " + member.end
                    + " end (the one at the other member) has no member frame: " + member.problem);

        return (best.a.frame!, best.a.end, best.b.frame!, best.b.end);
    }

    /// <summary>
    /// Every end of one member: a beam or column gives its one frame at both ends; a polybeam gives its two end pieces' frames,
    /// with a problem where the model has no frame for that end.
    /// </summary>
    private static List<(MemberFrame? frame, string end, Vec3 pos, string? problem)> EndCandidates(Model model, ModelObject obj, string role)
    {
        if (obj is not Tekla.Structures.Model.PolyBeam polyBeam)
        {
            var frame = Measure(model, obj, role);
            // A straight member has one frame, listed at both its faces so that either face can
            // win the nearest-pair search.
            return [(frame, "start", frame.StartFace, null), (frame, "end", frame.EndFace, null)];
        }

        var frames = MeasurePolyBeam(model, polyBeam, role);
        return [
            (frames.Start, "start", frames.FaceAt("start"), frames.StartProblem),
            (frames.End, "end", frames.FaceAt("end"), frames.EndProblem),
        ];
    }

    /// <summary>
    /// The refusal a joint gives when a polybeam end piece's frame meets the other member at the piece's inner contour point
    /// rather than at the polybeam's end.
    /// </summary>
    internal static string? PolyEndProblem(MemberFrame frame, string end, string role)
    {
        // A polybeam frame meets the other member wrongly only when it belongs to a different end
        // from the one the joint chose. A plain member's frame, with no PolyEnd, is never refused.
        return frame.PolyEnd is not { } polyEnd || polyEnd == end
            ? null
            : "The " + role + " member is a polybeam and meets the other member at the inner contour point of its "
                + polyEnd + " piece, not at a member end: a joint on a polybeam must be at one of its ends.";
    }

    /// <summary>
    /// What, if anything, isn't as the tool built about a fitted polybeam end, as <see cref="PolyBeamPieces.FitCheck"/> reads it
    /// off the polybeam read again. <c>null</c> when the frame is not a polybeam end, or nothing is a problem.
    /// </summary>
    internal static string? CheckPolyBeamFit(Model model, MemberFrame frame, Vec3 origin, Vec3 into)
    {
        if (frame.Part is not Tekla.Structures.Model.PolyBeam polyBeam
            || frame.PolyEnd is not { } polyEnd
            || frame.PolyOtherEndFace is not Vec3 otherEnd)
            return null;

        try
        {
            var shape = GlobalPlane.Run(model, () => ReadPolyBeam(polyBeam, "the fitted polybeam", out _));
            // The fit is checked against the polybeam as read again after the fitting. The 1.5 is
            // passed to FitCheck as it stands.
            return PolyBeamPieces.FitCheck(shape, polyEnd, origin, into, otherEnd, frame.FaceAt(polyEnd), 1.5);
        }
        catch (Exception ex)
        {
            // A failed re-read becomes a warning, not an error, because the fitting has already
            // been applied.
            return "WARNING: the polybeam could not be read again after the fitting, so whether Tekla fitted its "
                + polyEnd + " end was not checked: " + ex.Message;
        }
    }

    /// <summary>
    /// One member's as-built frame: its section and its extremities in global mm, with every point a drawing would dimension
    /// (<paramref name="points"/>) and the bolts of <paramref name="boltGroups"/> in the member's own along/up/side axes.
    /// </summary>
    public static MemberFrameResultDto GetFrame(
        Model model, string guid, string? towards,
        IReadOnlyList<LocationDto>? points, IReadOnlyList<string>? boltGroups)
    {
        return GlobalPlane.Run(model, () => FrameInGlobal(model, guid, towards, () => TowardsOf(model, towards), points, boltGroups, false));
    }

    /// <summary>
    /// The member frames asked for in one call: each part's own row, a part whose frame can't be read as an error row.
    /// </summary>
    public static MemberFrameListDto GetFrames(
        Model model, IReadOnlyList<string> ids, string? towards,
        IReadOnlyList<LocationDto>? points, IReadOnlyList<string>? boltGroups)
    {
        return GlobalPlane.Run(model, () =>
        {
            var target = TowardsOf(model, towards);
            var rows = PartRows.Read(ids, id => FrameInGlobal(model, id, towards, () => target, points, boltGroups, true));
            return new MemberFrameListDto(rows.Count, PartRows.Failed(rows), rows, PartRows.Summary(rows, "frames"));
        });
    }

    /// <summary>
    /// The part 'towards' names, with its bounding box; <c>null</c> when towards is absent or names an end.
    /// </summary>
    private static TowardsPart? TowardsOf(Model model, string? towards)
    {
        if (towards is null || PolyBeamPieces.EndWord(towards) is not null)
            return null;

        var resolvedTarget = ModelEditOperations.Resolve(model, towards, out var targetProblem);
        if (resolvedTarget is not Part targetPart)
            throw new ModelEditValidationException("towards: " + (string.IsNullOrEmpty(targetProblem) ? "not a part" : targetProblem));

        if (SolidProbe.BoxOf(targetPart) is not { } targetBox)
            throw new ModelEditValidationException("towards: the part has no solid geometry.");

        return new TowardsPart(targetPart.Identifier.GUID.ToString(), targetBox);
    }

    /// <summary>One part's frame, with its END picked by 'towards' when it is a polybeam.</summary>
    private static MemberFrameResultDto FrameInGlobal(Model model, string guid, string? towards, Func<TowardsPart?> towardsPart, IReadOnlyList<LocationDto>? points, IReadOnlyList<string>? boltGroups, bool listForm)
    {
        var obj = ModelEditOperations.Resolve(model, guid, out var problem)
                  ?? throw new ModelEditValidationException(problem);

        // An END name to a part that is not a polybeam: in a list of parts, the part it names has no END and its frame is the answer.
        var endName = PolyBeamPieces.EndWord(towards!);
        if (endName is not null && obj is not Tekla.Structures.Model.PolyBeam)
        {
            if (!listForm)
                throw new ModelEditValidationException("towards '" + towards + "' names an end, which only a polybeam needs; " + guid + " is a "
                    + obj.GetType().Name + ": pass the part at the end you want, or omit towards.");
            // In list form the end word is dropped for non-polybeams, so that one polybeam's end
            // name does not fail every other row. Clearing towards also skips the nearest-part
            // lookup below.
            endName = null;
            towards = null;
        }
        PolyBeamFrames? polyBeam = null;
        MemberFrame frame;
        if (obj is Tekla.Structures.Model.PolyBeam polyObj)
        {
            if (towards is null)
                throw new ModelEditValidationException(guid + " is a PolyBeam: its member frame is that of ONE end piece. Pass towards = the part at the end you need (or towards 'start' or 'end').");

            polyBeam = MeasurePolyBeam(model, polyObj, guid);
        }

        TeklaMcpServer.Models.NearEndDto? towardsDto = null;
        if (towards is not null && endName is null)
        {
            // towardsPart() is non-null here: towards is set and is not an end word, so TowardsOf
            // either resolved a part or threw.
            var towardsPart_ = towardsPart()!;
            var towardsBox = towardsPart_.Box;
            if (polyBeam is not null)
            {
                // Of a polybeam, the end piece nearer the named part.
                var startDistance = DistanceToBox(polyBeam.FaceAt("start"), towardsBox);
                var endDistance = DistanceToBox(polyBeam.FaceAt("end"), towardsBox);
                // Distances are to the towards part's bounding box. A face inside the box has
                // distance 0, and on a tie the start end wins.
                endName = startDistance <= endDistance ? "start" : "end";
                towardsDto = new NearEndDto(towardsPart_.Guid, endName, R(Math.Min(startDistance, endDistance)), R(Math.Max(startDistance, endDistance)),
                    "The polybeam's " + endName.ToUpperInvariant() + " end is the one at this part: this frame is that end piece's; use from: '" + endName + "' in frame points for the connection there.");
                frame = PolyEndFrame(polyBeam, endName, guid);
            }
            else
            {
                frame = Measure(model, obj, guid);
                var startDistance = DistanceToBox(frame.StartFace, towardsBox);
                var endDistance = DistanceToBox(frame.EndFace, towardsBox);
                var end = startDistance <= endDistance ? "start" : "end";
                towardsDto = new NearEndDto(towardsPart_.Guid, end, R(Math.Min(startDistance, endDistance)), R(Math.Max(startDistance, endDistance)),
                    "The member's " + end.ToUpperInvariant() + " face is the one at this part: use from: '" + end + "' in frame points for the connection there.");
            }
        }
        else
        {
            frame = polyBeam is not null ? PolyEndFrame(polyBeam, endName!, guid) : Measure(model, obj, guid);
        }

        // An I-section's flange and web faces, as offsets from the frame's centre.
        Dictionary<string, double>? flangeEdges = null;
        // IsISection is relied on to guarantee that height, width and both thicknesses are
        // present, since they are dereferenced with !.
        if (frame.IsISection)
        {
            var memberHeight = frame.Height!.Value;
            var memberWidth = frame.Width!.Value;
            var flangeThickness = frame.FlangeThickness!.Value;
            var webThickness = frame.WebThickness!.Value;
            flangeEdges = new Dictionary<string, double>
            {
                ["topFlangeOuter (up)"] = R(memberHeight / 2),
                ["topFlangeInner (up)"] = R(memberHeight / 2 - flangeThickness),
                ["bottomFlangeInner (up)"] = R(-memberHeight / 2 + flangeThickness),
                ["bottomFlangeOuter (up)"] = R(-memberHeight / 2),
                ["webFace (side, +/-)"] = R(webThickness / 2),
                ["flangeEdge (side, +/-)"] = R(memberWidth / 2),
            };
        }

        List<FramePointDto>? pointsInFrame = points is { Count: > 0 }
            ? PointsInFrame(model, frame, points)
            : null;

        List<FrameBoltGroupDto>? boltGroupsInFrame = boltGroups is { Count: > 0 }
            ? BoltsInFrame(model, frame, boltGroups)
            : null;

        var note = (frame.PolyEnd is not null ? " " + PolyFrameNote(frame, frame.PolyEnd) : string.Empty)
            + ((pointsInFrame is not null || boltGroupsInFrame is not null)
                ? " inFrame/boltGroups are in this frame: compare them with a drawing's numbers directly."
                : string.Empty);
        return new MemberFrameResultDto(
            frame.Guid, frame.Id, frame.PartType, frame.Profile, frame.Material,
            frame.StartFace.ToPoint(), frame.EndFace.ToPoint(), R(frame.Length),
            new MemberFrameAxesDto(frame.Along.ToVector(), frame.Up.ToVector(), frame.Side.ToVector()),
            new ProfileDimensionsDto(frame.ProfileType, frame.Height, frame.Width,
                frame.FlangeThickness, frame.WebThickness, frame.RootRadius,
                R(frame.MeasuredHeight), R(frame.MeasuredWidth), frame.Sources),
            flangeEdges, towardsDto, CenterLine(frame.Part), EndCuts(frame),
            pointsInFrame, boltGroupsInFrame,
            "Frame as built: origin = centre of the START face (after fittings and cuts); along runs to the END face; "
            + "up = the profile's height direction (an I-section's web; upwards unless vertical); side = along x up; "
            + "faces are offsets from the centre, mm. Any location {frame: {part, from: start|end, along, up, side}} uses it "
            + "(from=end measures back from the end face; negative along = beyond it)." + note + " Global mm.")
        { PolyBeamEnd = frame.PolyEnd };
    }

    private static MemberFrame PolyEndFrame(PolyBeamFrames polyBeam, string end, string role)
        => polyBeam.At(end) ?? throw new ModelEditValidationException(role + ": the polybeam's " + end + " end has no member frame: "
            + polyBeam.ProblemAt(end));

    /// <summary>The polybeam-end note on a frame answer about its end piece's own member frame.</summary>
    internal static string PolyFrameNote(MemberFrame frame, string polyEnd)
        => string.Format(
            CultureInfo.InvariantCulture,
            "A POLYBEAM: this is the frame of its {0} piece only (piece {1} of {2}, straight, {3:0.#} mm), "
            + "along = the polybeam's direction (start to end); its {4} face is the polybeam's {0} end and its "
            + "{5} face the piece's inner contour point, not a member end. Frame points of this polybeam use the piece of "
            + "the end they name (from: start or end) and run straight along it.",
            polyEnd, frame.PolyPiece, frame.PolyPieces, frame.Length,
            polyEnd == "start" ? "START" : "END", polyEnd == "start" ? "end" : "start");

    private static List<FramePointDto> PointsInFrame(Model model, MemberFrame frame, IReadOnlyList<LocationDto> points)
    {
        var resolved = GridOperations.Resolve(model, points);
        // One entry per requested point, in order: a location resolves to a global point and its coordinates in this member's
        // own axes, or to a row carrying the reason it could not be resolved.
        var rows = new List<FramePointDto>(points.Count);
        for (var index = 0; index < points.Count; index++)
        {
            var location = GridSyntax.Describe(points[index]);
            var (point, resolveError) = resolved[index];
            if (point is null)
            {
                rows.Add(new FramePointDto(location, null, null, null, null, null, resolveError));
                continue;
            }
            var (along, fromEnd, up, side) = frame.ToFrame(Vec3.From(point));
            rows.Add(new FramePointDto(location, Round1(point), R1(along), R1(up), R1(side), R1(fromEnd), null));
        }
        return rows;
    }

    private static List<FrameBoltGroupDto> BoltsInFrame(Model model, MemberFrame frame, IReadOnlyList<string> ids)
    {
        var rows = new List<FrameBoltGroupDto>(ids.Count);
        // At most MaxFrameBolts bolts are listed over all groups of one call.
        var boltLimit = MaxFrameBolts;
        foreach (var id in ids)
        {
            var obj = ModelEditOperations.Resolve(model, id, out var problem);
            if (obj is not Tekla.Structures.Model.BoltGroup group)
            {
                rows.Add(new FrameBoltGroupDto(id, null, 0, [], false,
                    (obj is null ? problem : id + " is a " + obj.GetType().Name + ", not a bolt group.")!));
                continue;
            }

            List<Point> positions;
            try
            {
                _ = group.Select();
                positions = group.BoltPositions is { } all
                    ? [.. all.OfType<Point>()]
                    : [];
            }
            catch (Exception ex)
            {
                rows.Add(new FrameBoltGroupDto(group.Identifier.GUID.ToString(), group.Identifier.ID, 0, [], false,
                    "The bolt positions could not be read: " + ex.Message));
                continue;
            }

            // boltLimit is shared across groups, so a later group can list zero bolts once earlier
            // groups have used up the 200.
            var listed = positions.Take(boltLimit).ToList();
            boltLimit -= listed.Count;
            var framed = listed.Select(p => frame.ToFrame(new Vec3(p.X, p.Y, p.Z)));
            rows.Add(new FrameBoltGroupDto(group.Identifier.GUID.ToString(), group.Identifier.ID, positions.Count,
                BoltRows(framed),
                // More bolts than the cap: the answer says so.
                positions.Count > listed.Count, positions.Count == 0
                    ? "Tekla returned no bolt positions for this group."
                    : positions.Count > listed.Count
                        ? string.Format(CultureInfo.InvariantCulture, "Only the first {0} bolts are listed: at most {1} over all groups per call.", listed.Count, MaxFrameBolts)
                        : null));
        }
        return rows;
    }

    /// <summary>
    /// Bolts grouped into rows by their up coordinate (within <see cref="BoltRowTolerance"/>), highest first; each row lists its
    /// bolts' along and side coordinates, ordered by side and then by along.
    /// </summary>
    internal static List<FrameBoltRowDto> BoltRows(
        IEnumerable<(double Along, double FromEnd, double Up, double Side)> bolts)
    {
        var rows = new List<List<(double Along, double FromEnd, double Up, double Side)>>();
        // Rows are sorted from the highest up value down. Each bolt is compared only with the
        // first bolt of the current row, so rows never chain. For example, bolts at up 0.6, 0
        // and -0.6 give two rows: 0.6 and 0 share one row, while -0.6 is 1.2 from the row's first
        // bolt and starts a new one.
        foreach (var bolt in bolts.OrderByDescending(b => b.Up))
            if (rows.Count > 0 && Math.Abs(rows[rows.Count - 1][0].Up - bolt.Up) < BoltRowTolerance)
                rows[rows.Count - 1].Add(bolt);
            else
                rows.Add([bolt]);

        return [.. rows.Select(row =>
        {
            // Within a row, bolts are ordered by side first and then by along.
            var ordered = row.OrderBy(b => b.Side).ThenBy(b => b.Along).ToList();
            return new FrameBoltRowDto(R1(row.Average(b => b.Up)), row.Count,
                [.. ordered.Select(b => R1(b.Along))], [.. ordered.Select(b => R1(b.Side))]);
        })];
    }

    /// <summary>
    /// The part's centre line as Tekla gives it, in global mm, up to <see cref="MaxCenterLinePoints"/> points; <c>null</c> when it
    /// has none or can't be read.
    /// </summary>
    private static List<PointDto>? CenterLine(Part beam)
    {
        try
        {
            List<PointDto>? points = beam.GetCenterLine(true) is { } line
                ? [.. line.OfType<Point>().Take(MaxCenterLinePoints).Select(p => new PointDto(R1(p.X), R1(p.Y), R1(p.Z)))]
                : null;
            return points is { Count: > 0 } ? points : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The set-back of a member's two end faces, measured off its own solid in its frame: the solid is probed along the member
    /// at a handful of points across the section, and a square end's extent along the member is the same for all of
    /// them — a skew cut, or a cope or notch, is not. A member with no solid answers <c>null</c>.
    /// </summary>
    private static MemberEndCutsDto? EndCuts(MemberFrame frame)
    {
        Solid? solid;
        try { solid = frame.Part.GetSolid(); }
        catch (Exception) { return null; }
        var height = frame.MeasuredHeight;
        var width = frame.MeasuredWidth;
        // Sections 2 mm or less across are skipped: the samples sit 1 mm inside each edge, so they
        // need room on both sides.
        if (solid is null || height <= 2 || width <= 2 || frame.Length <= 0)
        {
            return null;
        }

        // An I-section is sampled mid-flange, a quarter of its width either side of the web; anything else just inside its
        // four edges.
        (double Up, double Side)[] samples;
        // I-section samples sit at the middle of each flange's thickness, a quarter of the width
        // either side of the web, where the lines along the member run through steel. For other
        // sections, the samples are 1 mm inside each edge's midpoint.
        if (frame.IsISection && frame.FlangeThickness is { } flangeSection && flangeSection < height / 2)
            samples = [(height / 2 - flangeSection / 2, width / 4), (height / 2 - flangeSection / 2, -width / 4),
                (-(height / 2 - flangeSection / 2), width / 4), (-(height / 2 - flangeSection / 2), -width / 4)];
        else
            samples = [(height / 2 - 1, 0), (-(height / 2 - 1), 0), (0, width / 2 - 1), (0, -(width / 2 - 1))];

        var start = new List<(double up, double side, double along)>();
        var end = new List<(double up, double side, double along)>();
        var misses = 0;
        Vector standardAlong = new(frame.Along.X, frame.Along.Y, frame.Along.Z);
        bool Sample(double up, double side)
        {
            var from = frame.At(frame.Length / 2, up, side);
            // The probe starts at mid-length and reaches 1000 mm further than the length, so an
            // end that sticks out past the measured faces is still met.
            var m = SolidProbe.ExtentAlong(solid, new Point(from.X, from.Y, from.Z), standardAlong, frame.Length + 1000);
            if (m is not (var lowest, var greatest)) return false;
            // lowest and greatest are taken as extents from mid-length. Start set-back = L/2 +
            // lowest (lowest is negative, so 0 for a face exactly at the start); end set-back =
            // L/2 - greatest.
            start.Add((up, side, frame.Length / 2 + lowest));
            end.Add((up, side, frame.Length / 2 - greatest));
            return true;
        }
        foreach (var (up, side) in samples)
            if (!Sample(up, side))
                misses++;

        if (misses > 0)
        {
            // Where a sample missed the solid, a 7 by 7 grid across the section adds more.
            var halfHeight = height / 2 - 1;
            var halfWidth = width / 2 - 1;
            for (var i = 0; i < 7; i++)
                for (var j = 0; j < 7; j++)
                {
                    // This is a 7 by 7 grid from -half to +half in steps of a sixth. For example,
                    // a height of 302 gives up values of -150, -100, ... up to 150. Points that
                    // coincide within 0.5 mm with a first-pass sample are skipped.
                    var up = -halfHeight + 2 * halfHeight * i / 6;
                    var side = -halfWidth + 2 * halfWidth * j / 6;
                    if (Array.Exists(samples, s => Math.Abs(s.Up - up) < 0.5 && Math.Abs(s.Side - side) < 0.5))
                        continue;

                    Sample(up, side);
                }
        }

        var notEnd = new MemberEndCutDto(null, null, null, "Not a member end: this face of a polybeam end piece is its inner contour point.");
        // On a polybeam end piece only the face at the polybeam's own end is a member end; its
        // other face is an inner contour point.
        return frame.PolyEnd switch
        {
            "start" => new MemberEndCutsDto(DescribeEnd(start, "start"), notEnd),
            "end" => new MemberEndCutsDto(notEnd, DescribeEnd(end, "end")),
            _ => new MemberEndCutsDto(DescribeEnd(start, "start"), DescribeEnd(end, "end")),
        };
    }

    /// <summary>
    /// Whether one of a member's ends is square: the end face's slope against the member's axis in the up-along and the
    /// side-along plane, from the samples' extents; a slope of <see cref="SquareEndDegrees"/> or more names the cut and the
    /// set-back of its skewed side.
    /// </summary>
    internal static MemberEndCutDto DescribeEnd(IReadOnlyList<(double up, double side, double along)> samples, string end)
    {
        // Along one axis: the slope, in degrees, between the samples on the + and - halves of the section, and the set-back
        // between those halves along the member; null where either half has no sample.
        static (double Angle, double Window)? Inclination(IReadOnlyList<(double Up, double Side, double Along)> all, Func<(double Up, double Side, double Along), double> axis)
        {
            // Samples within 0.5 mm of the centre line count on neither half.
            var high = all.Where(s => axis(s) > 0.5).ToList();
            var low = all.Where(s => axis(s) < -0.5).ToList();
            if (high.Count == 0 || low.Count == 0)
            {
                return null;
            }

            var window = high.Average(axis) - low.Average(axis);
            var angle = high.Average(s => s.Along) - low.Average(s => s.Along);
            // The slope is atan(set-back / spread). For example, a 5 mm set-back over a 200 mm
            // spread between the halves gives about 1.4 degrees, which is over the 0.5-degree
            // limit.
            return (Math.Atan2(angle, window) * 180 / Math.PI, angle);
        }

        var skewUp = Inclination(samples, s => s.Up);
        var skewSide = Inclination(samples, s => s.Side);
        // With no usable pair in either plane, the end is reported as unmeasured rather than
        // called square.
        if (skewUp is null && skewSide is null)
            return new MemberEndCutDto(null, null, null, "The member's " + end + " could not be measured: too few lines along the member met its solid.");
        var reasons = new List<string>();
        // A positive window means the + half's value sits further along, so it is set back more
        // from the start. The sign of the angle follows the window.
        if (skewUp is { } upSkew && Math.Abs(upSkew.Angle) >= SquareEndDegrees)
            reasons.Add("the " + (upSkew.Window > 0 ? "+up (top)" : "-up (bottom)") + " side is set back "
                + F1(Math.Abs(upSkew.Window)) + " mm further than the " + (upSkew.Window > 0 ? "-up" : "+up")
                    + " side (" + F1(Math.Abs(upSkew.Angle)) + " degrees in the up-along plane)");
        if (skewSide is { } sideSkew && Math.Abs(sideSkew.Angle) >= SquareEndDegrees)
            reasons.Add("the " + (sideSkew.Window > 0 ? "+side" : "-side") + " is set back "
                + F1(Math.Abs(sideSkew.Window)) + " mm further than the " + (sideSkew.Window > 0 ? "-side" : "+side")
                    + " (" + F1(Math.Abs(sideSkew.Angle)) + " degrees in the side-along plane)");
        var square = reasons.Count == 0;
        var description = square
            ? "The member's " + end + " is square to the member axis" + (skewUp is null || skewSide is null ? " (measured in one plane only)" : string.Empty) + "."
            : "The member's " + end + " is NOT square: " + string.Join("; ", reasons)
                + ". A skewed cut, or a cope or notch on that side; the frame's " + end
                + " face is where the material reaches furthest.";
        return new MemberEndCutDto(square, skewUp is { } a1 ? R1(a1.Angle) : null, skewSide is { } a2 ? R1(a2.Angle) : null, description);
    }

    /// <summary>
    /// A location given in a member's frame, as a global point: the member's frame is measured once per call and kept in
    /// <paramref name="cache"/>.
    /// </summary>
    internal static PointDto Resolve(Model model, MemberLocationDto location, Dictionary<string, MemberFrame> cache)
    {
        var part = location.Part.Trim();
        var endStart = string.Equals(location.From?.Trim(), "end", StringComparison.OrdinalIgnoreCase);
        // A beam's frame is cached by its name; a polybeam's by its name and end.
        var key = part + (endStart ? "#end" : "#start");
        // The plain part key is checked first. A polybeam is only ever stored under its #end or
        // #start key, so its two ends keep separate frames.
        if (!cache.TryGetValue(part, out var frame) && !cache.TryGetValue(key, out frame))
        {
            var obj = ModelEditOperations.Resolve(model, part, out var problem)
                      ?? throw new ModelEditValidationException("frame.part: " + problem);
            if (obj is Tekla.Structures.Model.PolyBeam)
            {
                // A polybeam member's frame is that of ONE of its end pieces: 'from': 'end' (else 'start') picks the end.
                frame = MeasureEnd(model, obj, "frame.part " + part, endStart ? "end" : "start");
                cache[key] = frame;
            }
            else
            {
                frame = Measure(model, obj, "frame.part " + part);
                cache[part] = frame;
            }
        }
        var point = endStart
            ? frame.FromEnd(location.Along ?? 0, location.Up ?? 0, location.Side ?? 0)
            : frame.At(location.Along ?? 0, location.Up ?? 0, location.Side ?? 0);
        return new PointDto(point.X, point.Y, point.Z);
    }

    /// <summary>An optional report property, or null when Tekla has none or it is not positive.</summary>
    private static double? Report(Part part, string name)
    {
        double value = 0;
        // Zero and negative values are treated as absent, so a property Tekla reports as 0 falls
        // through to the next source.
        return part.GetReportProperty(name, ref value) && value > 0 ? value : null;
    }

    /// <summary>
    /// The profile's own catalogue dimensions (<c>LibraryProfileItem</c>), named by which symbol entry each one is.
    /// </summary>
    internal static (double? FlangeThickness, double? WebThickness, double? FilletRadius) CatalogDimensions(string profile)
    {
        try
        {
            var item = new LibraryProfileItem();
            if (string.IsNullOrWhiteSpace(profile) || !item.Select(profile))
                return (null, null, null);

            // Only positive catalogue parameters are kept, so a zero entry never matches a symbol.
            var parameters = item.aProfileItemParameters?.OfType<ProfileItemParameter>().Where(p => p.Value > 0).ToList()
                             ?? [];

            static double? Find(string property, string[] symbols, List<ProfileItemParameter> parameters)
            {
                // A match on the property name wins over a symbol match. The symbols are compared
                // case-sensitively.
                var parameter = parameters.FirstOrDefault(p => (p.Property ?? string.Empty).IndexOf(property, StringComparison.OrdinalIgnoreCase) >= 0)
                                ?? parameters.FirstOrDefault(p => symbols.Any(s => string.Equals(p.Symbol, s, StringComparison.Ordinal)));
                return parameter is null ? null : R(parameter.Value);
            }

            return (Find("FLANGE_THICKNESS", ["t", "tf", "t1"], parameters),
                Find("WEB_THICKNESS", ["s", "tw"], parameters),
                Find("RADIUS", ["r", "r1"], parameters));
        }
        catch
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// A flange's thickness off the member's own solid: a line cut up through the flank between the web and the flange edge,
    /// from above the top flange to below the bottom one, and the gap between its two highest hits. <c>null</c> when the solid
    /// can't be read this way (fewer than two hits, or a gap not between 0.5 mm and half the height).
    /// </summary>
    private static double? MeasureFlange(Part beam, Vec3 centre, Vec3 up, Vec3 side, double height, double width, double web)
    {
        try
        {
            var solid = beam.GetSolid();
            if (solid is null || height <= 0 || width <= 0)
                return null;

            // The line is cut midway between the web face and the flange edge. For example, with
            // width 200 and web 10, it lies 52.5 from the centre, clear of the web and the fillet.
            var flank = (width / 2 + web / 2) / 2;
            var mid = centre + side * flank;
            var top = mid + up * (height / 2 + 20);
            var bottom = mid - up * (height / 2 + 20);
            var hits = solid.Intersect(new Point(top.X, top.Y, top.Z), new Point(bottom.X, bottom.Y, bottom.Z));
            List<double> heights = hits is null
                ? []
                : [.. hits.OfType<Point>().Select(p => new Vec3(p.X, p.Y, p.Z) - centre).Select(v => v.Dot(up)).OrderByDescending(u => u)];
            if (heights.Count < 2)
                return null;

            var measured = heights[0] - heights[1];
            // The two highest hits are the top flange's outer and inner faces. A gap of 0.5 mm or
            // less, or of half the height or more, means the line missed the flange.
            return measured > 0.5 && measured < height / 2 ? measured : null;
        }
        catch
        {
            return null;
        }
    }


    /// <summary>
    /// Plain decimal text (no thousands separator), in <see cref="CultureInfo.InvariantCulture"/> so that a comma-decimal locale doesn't change it.
    /// </summary>
    internal static string Format(double value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>The straight-line distance from a point to the nearest point of an axis-aligned box (0 inside/on).</summary>
    internal static double DistanceToBox(Vec3 p, Box b)
    {
        var dx = Math.Max(0, Math.Max(b.MinX - p.X, p.X - b.MaxX));
        var dy = Math.Max(0, Math.Max(b.MinY - p.Y, p.Y - b.MaxY));
        var dz = Math.Max(0, Math.Max(b.MinZ - p.Z, p.Z - b.MaxZ));
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private static double R(double value) => Math.Round(value, 2);
    private static double R1(double value) => Math.Round(value, 1);
    private static string F1(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
    private static TeklaMcpServer.Models.PointDto Round1(TeklaMcpServer.Models.PointDto p) => new(R1(p.X), R1(p.Y), R1(p.Z));
    private static Vec3 V(Point p) => new(p.X, p.Y, p.Z);
    private static Vec3 V(Vector v) => new(v.X, v.Y, v.Z);

    /// <summary>A polybeam's member frames: its two end pieces' frames (or the problem at an end without one) and every piece's.</summary>
    internal sealed record PolyBeamFrames(
        MemberFrame? Start, MemberFrame? End, string? StartProblem, string? EndProblem,
        IReadOnlyList<MemberFrame> Pieces, PolyBeamShape Shape)
    {
        public MemberFrame? At(string end) => end == "start" ? Start : End;

        public string? ProblemAt(string end) => end == "start" ? StartProblem : EndProblem;

        public Vec3 FaceAt(string end) => end == "start" ? Pieces[0].StartFace : Pieces[Pieces.Count - 1].EndFace;
    }

    /// <summary>The part 'towards' names and its bounding box.</summary>
    private sealed record TowardsPart(string Guid, Box Box);
}
