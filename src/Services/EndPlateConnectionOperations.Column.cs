/*
 * Plans the column side of an end plate connection: horizontal stiffeners at the flange joints'
 * levels, and web-line stiffeners for side-plate joints, each split around plates the model search
 * finds crossing it or adopted where an equal plate already stands. It also inserts the whole
 * connection. Apply fits the beam ends first, then inserts every plate, then makes or shares the
 * bolt groups, then welds, so each later step can use the GUIDs stored on the planned parts. Web
 * joints are checked against each other and against bolts and plates already on the other web
 * face. Rollback, dry-run geometry and sketch input are also here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;
using Point = Tekla.Structures.Geometry3d.Point;
using pModel = Tekla.Structures.Model.Model;
using StructuresPart = Tekla.Structures.Model.Part;
using TsBoltGroup = Tekla.Structures.Model.BoltGroup;
using Vector = Tekla.Structures.Geometry3d.Vector;

namespace TeklaMcpServer.Services;

/// <summary>
/// <see cref="EndPlateConnectionOperations"/>' column side: the horizontal stiffeners at the flange
/// joints' levels and the web-line stiffeners of side-plate joints, split around and checked against
/// what is already in the model; the build with its fittings, bolt groups and welds; the checks over
/// bolts and plates already on the column web; rollback; and the dry run's geometry and sketch input.
/// </summary>
public static partial class EndPlateConnectionOperations
{
    /// <summary>
    /// Builds one plate per distinct level and per free web face, with outline points in global mm.
    /// It returns an empty list when the thickness is not positive, when every joint is a web
    /// joint, or when both web faces carry a web joint.
    /// </summary>
    private static List<PlannedPart> PlanColumnStiffeners(
        MemberFrame column, List<JointPlan> joints, EndPlateConnectionSpec spec, List<string> checks)
    {
        var result = new List<PlannedPart>();
        if (spec.ColumnStiffenerThickness <= 0)
        {
            return result;
        }

        // The web faces already taken by a web joint (+1 or -1), with or without a side plate. A
        // joint with problems still takes its face here.
        var webSides = joints.Where(j => j.OnWeb).Select(j => j.FaceSign).Distinct().ToList();
        if (joints.All(j => j.OnWeb) || webSides.Count == 2)
        {
            // Column stiffeners serve flange joints only.
            checks.Add(
                spec.SidePlate != null
                    ? "Column stiffeners: none built: they serve flange joints, and every joint here is a web joint bolted to a side plate (sidePlate.stiffenerThickness gives the web-line stiffeners)."
                    : "Column stiffeners: none built: they serve flange joints, and a web-side end plate sits between the flanges where they would go.");
            return result;
        }

        // The names read as they stand: tw holds the column's flange thickness and twb its web
        // thickness.
        double colHeight = column.Height!.Value;
        double cw = column.Width!.Value;
        double tw = column.FlangeThickness!.Value;
        double twb = column.WebThickness!.Value;
        // The clear height between the flanges and the clear width from web to flange tip. With a
        // 300 deep, 300 wide column, 19 flanges and an 11 web, these give 262 and 144.5, the
        // defaults for length and width.
        double clearDepth = colHeight - 2 * tw;
        double clearWidth = (cw - twb) / 2;
        double length = spec.ColumnStiffenerLength ?? clearDepth;
        double width = spec.ColumnStiffenerWidth ?? clearWidth;
        // A 0.5 mm tolerance, and only a warning: the stiffener is still planned at the asked
        // size.
        if (length > clearDepth + 0.5)
        {
            checks.Add(Invariant(
                $"WARNING: columnStiffenerLength {length:0.#} is longer than the {clearDepth:0.#} mm between the column flanges; the stiffeners will clash with them."));
        }

        if (width > clearWidth + 0.5)
        {
            checks.Add(Invariant(
                $"WARNING: columnStiffenerWidth {width:0.#} is wider than the {clearWidth:0.#} mm from the column web to the flange edge."));
        }

        // The web-side corners are sniped.
        double snip = SnipFor(spec, column, width, length);

        // Global Z levels, taken only from flange joints without problems. j.G(0, level, 0) turns
        // a level in the joint's E2 into a point. Levels within 1 mm of one already listed are
        // merged, so two beams at 3000 and 3000.4 share one stiffener.
        var levels = new List<double>();
        foreach (JointPlan j in joints.Where(j => j.Problems.Count == 0 && !j.OnWeb))
        {
            foreach (double sz in j.StiffenerLevels)
            {
                double z = j.G(0, sz, 0).Z;
                if (levels.All(l => Math.Abs(l - z) >= 1))
                {
                    levels.Add(z);
                }
            }
        }

        // The material falls back to the column's when the spec gives none; fromWeb is the outer
        // edge measured from the axis, e.g. 5.5 + 144.5 = 150.
        string profileName = "PL" + MemberFrameOperations.Format(spec.ColumnStiffenerThickness);
        string stiffenerMaterial = spec.PlateMaterial ?? column.Material;
        double half = length / 2;
        double webHalf = twb / 2;
        double fromWeb = webHalf + width;

        // One stiffener per level and free side of the web, its two web-side corners sniped.
        for (int i = 0; i < levels.Count; i++)
        {
            // The column axis point at this level: StartFace + Along·t with t = (level −
            // StartFace.Z) / Along.Z. Along.Z is far from zero because Build refuses a column that
            // is not vertical. Start Z 0 and level 3000 give t = 3000.
            Vec3 centre = column.StartFace + column.Along * ((levels[i] - column.StartFace.Z) / column.Along.Z);

            // The (int) cast is exact because sign is ±1; a face holding a web joint gets no
            // stiffener.
            foreach (double sign in new[] { 1.0, -1.0 }.Where(s => !webSides.Contains((int)s)))
            {
                // u runs along column.Up (between the flanges, the length) and w out from the web
                // along Side. The six outline points are: the two outer corners, then the web
                // edge, with both web-side corners cut by snip.
                Vec3 at(double u, double w) => centre + column.Up * u + column.Side * (sign * w);
                // Shape keeps the outline's parameters so SplitColumnStiffeners can later rebuild
                // it in pieces around vertical plates; the role carries the level number and the
                // face.
                result.Add(new PlannedPart(
                    Invariant($"column_stiffener_{i + 1}_{(sign > 0 ? "plus" : "minus")}"), profileName,
                    stiffenerMaterial, column.Class, "STIFFENER",
                    [
                        at(-half, fromWeb), at(half, fromWeb), at(half, webHalf + snip),
                        at(half - snip, webHalf), at(-half + snip, webHalf), at(-half, webHalf + snip)
                    ])
                {
                    Shape = new ColumnStiffenerShape(centre, sign, half, webHalf, fromWeb, snip, i + 1),
                });
            }
        }

        // Reports each web face left without stiffeners because a web-side end plate sits there.
        if (webSides.Count > 0)
        {
            checks.Add(
                $"Column stiffeners: none on the {string.Join(" and ", webSides.Select(s => s > 0 ? "+side" : "-side"))} of the web, where a web-side end plate sits.");
        }

        // The side count is 2 minus the faces taken, matching the sign filter above.
        checks.Add(Invariant(
            $"Column stiffeners: {levels.Count} level(s) x {2 - webSides.Count} side(s), {length:0.#} x {width:0.#} x {spec.ColumnStiffenerThickness:0.#}, corners sniped {snip:0.#} mm at the web, at z = {string.Join(", ", levels.Select(l => l.ToString("0.#", CultureInfo.InvariantCulture)))}."));

        return result;
    }

    /// <summary>
    /// The web-line stiffeners of every side-plate joint, per face of the column web. A stiffener two
    /// joints plan at the same place is one plate; one overlapping another without being the same is
    /// a problem for the later joint.
    /// </summary>
    private static List<LineStiffener> PlanLineStiffeners(
        MemberFrame column, List<JointPlan> joints, EndPlateConnectionSpec spec, List<string> checks)
    {
        // One list for all joints, so a later joint's stiffener is compared with those every
        // earlier joint planned.
        var result = new List<LineStiffener>();
        EndPlateSidePlateSpec? side = spec.SidePlate;
        // Nothing is planned without a side plate or with a stiffener thickness that is not
        // positive.
        if (side == null || side.StiffenerThickness <= 0)
        {
            return result;
        }

        string profileName = "PL" + MemberFrameOperations.Format(side.StiffenerThickness);
        string stiffenerMaterial = spec.PlateMaterial ?? column.Material;
        // Only side-plate joints that have no problems so far.
        foreach (JointPlan j in joints.Where(j => j.Side != null && j.Problems.Count == 0))
        {
            // The joint origin's offset along column.Up, used below to tell whether two stiffeners
            // stand in the same line.
            double u = (j.Origin - column.StartFace).Dot(column.Up);
            foreach (SideStiffener stiffener in j.Side!.Stiffeners)
            {
                // Near stiffeners sit on the joint's own face of the web.
                int sideSign = stiffener.Near ? j.FaceSign : -j.FaceSign;
                // The outline in global mm through the joint's own frame; top and bottom below are
                // global Z for the overlap tests.
                List<Vec3> points = stiffener.Outline
                    .Select(p => j.G(p.A, p.V, p.S)).ToList();
                double top = j.G(0, stiffener.Top, 0).Z;
                double bottom = j.G(0, stiffener.Bottom, 0).Z;

                // A stiffener already planned at the same place is shared; a near one that reaches the
                // tip plane is welded to this joint's side plate.
                LineStiffener? shared = result.FirstOrDefault(l =>
                    l.SideSign == sideSign && DuplicatePartTest.SameContour(l.Part.Points, points, 1));
                // An outline equal within 1 mm on the same face is one plate. When this joint's
                // near stiffener reaches the tip plane, this joint becomes the one whose side
                // plate it is welded to, replacing any earlier one.
                if (shared != null)
                {
                    if (stiffener.Near && stiffener.ReachesTipPlane)
                    {
                        shared.Tip = j;
                    }

                    continue;
                }

                // Same face, U within thickness + 1, and Z ranges overlapping by more than 1 mm,
                // with no equal contour. For example, thickness 10, U 150 and 155 (difference 5 <
                // 11), with spans 3000–3400 and 3300–3700, is a crossing.
                LineStiffener? crossed = result.FirstOrDefault(l =>
                    l.SideSign == sideSign
                    && Math.Abs(l.U - u) < side.StiffenerThickness + 1
                    && l.Bottom < top - 1
                    && bottom < l.Top - 1);
                if (crossed != null)
                {
                    // The problem goes to the later joint only; the stiffener is dropped and the
                    // loop goes on.
                    j.Problems.Add(Invariant(
                        $"its web-line stiffener on the {(sideSign > 0 ? "+side" : "-side")} of the column web overlaps the one planned for beam {crossed.Owner.Beam.Guid} without being the same plate: line the two joints up (same level and plate height), or leave out sidePlate.stiffenerThickness."));
                    continue;
                }

                // Numbered by the count planned so far; Tip is set only for a near stiffener that
                // reaches the side plate's plane.
                string role = Invariant($"web_line_stiffener_{result.Count + 1}_{(sideSign > 0 ? "plus" : "minus")}");
                result.Add(new LineStiffener(
                    new PlannedPart(role, profileName, stiffenerMaterial, column.Class, "STIFFENER", points),
                    j, stiffener, sideSign, top, bottom, u)
                {
                    Tip = stiffener.Near && stiffener.ReachesTipPlane ? j : null
                });
            }
        }

        // The summary counts each face separately from SideSign.
        if (result.Count > 0)
        {
            checks.Add(Invariant(
                $"Web-line stiffeners: {result.Count} planned ({result.Count(l => l.SideSign > 0)} on the +side and {result.Count(l => l.SideSign < 0)} on the -side of the column web), PL{side.StiffenerThickness:0.#}, welded to the web and to the side plate on their side."));
        }

        return result;
    }

    /// <summary>
    /// Splits each web-line stiffener around the horizontal plates crossing it, adopts pieces an earlier
    /// run already built, leaves out far-side pieces whose space is taken, and reports what else is in
    /// the way of the rest.
    /// </summary>
    private static void PrepareLineStiffeners(
        pModel model,
        MemberFrame column,
        List<LineStiffener> lines,
        ISet<int> exclude,
        List<string> alreadyThere,
        List<string> checks,
        List<string> problems,
        bool allowExisting)
    {
        // The stiffeners that survive are collected here and replace the caller's list at the end,
        // so Build and Apply see only these pieces.
        var usable = new List<LineStiffener>();
        foreach (LineStiffener line in lines)
        {
            double thickness = ConnectionSiteCheck.Thickness(line.Part.Profile);
            // Crossing plates are those whose box is at most 2t + 2 high in Z, i.e. thin
            // horizontal plates; t = 12 lets through plates up to 26 mm high. Each is reduced to
            // its (top, bottom) Z.
            List<(double Near, double After)> crossing = CrossingPlates(
                model, line.Part.Points, thickness, exclude,
                box => (box.MaxZ, box.MinZ),
                (box, t) => box.MaxZ - box.MinZ <= 2 * t + 2);

            // The Top–Bottom span cut into pieces around the crossings, with DefaultSnip passed
            // along; with no crossing the whole span comes back.
            List<(double Near, double After)> pieces = EndPlateSidePlate.SplitSpan(
                line.Top, line.Bottom, crossing, DefaultSnip);
            string sideName = line.SideSign > 0 ? "+side" : "-side";
            if (crossing.Count > 0)
            {
                checks.Add(Invariant(
                    $"Web-line stiffener on the {sideName} of the column web: split around {crossing.Count} plate(s) crossing it (horizontal column stiffeners) into {pieces.Count} piece(s), so neither is built through the other."));
            }

            // Converts global Z back to the joint's v coordinate. E2.Z is the scale, and 1 stands
            // in only when E2 is almost horizontal. For a level beam E2 is the beam's up, and for
            // a sloped one it is global up, so the value is near 1 either way.
            double dir = Math.Abs(line.Owner.E2.Z) > 1e-6 ? line.Owner.E2.Z : 1;
            for (int pi = 0; pi < pieces.Count; pi++)
            {
                (double upper, double lower) = pieces[pi];
                // With the joint origin at Z 3000, a piece from 2990 down to 2700 gets v from −10
                // to −300.
                double uA = (upper - line.Owner.Origin.Z) / dir;
                double bZ = (lower - line.Owner.Origin.Z) / dir;
                // The stiffener shape is copied with this piece's top and bottom, and the piece's
                // outline is taken from that copy.
                SideStiffener shape = line.Shape with { Top = uA, Bottom = bZ };
                List<Vec3> points = shape.Outline.Select(p => line.Owner.G(p.A, p.V, p.S)).ToList();
                // Split pieces get a letter before the face suffix, e.g. web_line_stiffener_1_plus
                // becomes web_line_stiffener_1a_plus, 1b_plus, and so on; a single piece keeps the
                // role.
                string role = pieces.Count > 1
                    ? line.Part.Role.Replace("_plus", $"{(char)('a' + pi)}_plus").Replace("_minus", $"{(char)('a' + pi)}_minus")
                    : line.Part.Role;
                var built = new LineStiffener(line.Part with { Role = role, Points = points }, line.Owner, shape, line.SideSign, upper, lower, line.U)
                {
                    // Each piece keeps the side plate its stiffener is welded to.
                    Tip = line.Tip
                };
                // An equal plate already in the model is adopted through its ID. The piece is not
                // inserted and gets no web weld, but it still gets its side-plate weld when it has
                // a Tip.
                if (ExistingEqualParts.FindPlate(
                        model, points, built.Part.Profile, built.Part.Material, exclude) is { } equal)
                {
                    built.ExistingId = equal.Item1.ToString(CultureInfo.InvariantCulture);
                    alreadyThere.Add(
                        DuplicatePartTest.AlreadyThereLine(role, equal.Item2) +
                        (built.Tip != null ? " It is welded to the new side plate." : string.Empty));
                    usable.Add(built);
                    continue;
                }

                (List<string> hunt, List<string> joined) =
                    ExistingConnectionSignal.Split(ConnectionSiteCheck.Find(
                        model, ConnectionSiteCheck.PlateBox(points, ConnectionSiteCheck.Thickness(built.Part.Profile)),
                        exclude));
                // A stiffener no side plate of this build reaches is left out where its space is taken.
                if (built.Tip == null && (hunt.Count > 0 || joined.Count > 0))
                {
                    // A far-side piece that no side plate of this build reaches is simply left out
                    // where something occupies its space, rather than refused.
                    checks.Add(
                        $"Web-line stiffener on the far ({sideName}) side of the column web left out: {string.Join("; ", hunt.Concat(joined))} is in its space; that side gets it with its own joint.");
                    continue;
                }

                string doing = role.Replace('_', ' ');
                // Parts found in the space refuse the build, unless allowExisting turns that into
                // a warning.
                if (hunt.Count > 0)
                {
                    string message =
                        $"existing {string.Join("; ", hunt)} already in the space of the planned {doing}: " +
                        "this joint looks connected already. Delete the old connection first" +
                        (allowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway.");
                    (allowExisting ? checks : problems).Add(
                        allowExisting ? $"WARNING: {message}" : ExistingConnectionSignal.Note(message));
                }

                // Same rule for members that are joined in that space.
                if (joined.Count > 0)
                {
                    string message = ExistingConnectionSignal.MemberLine(joined, doing, allowExisting);
                    (allowExisting ? checks : problems).Add(
                        allowExisting ? $"WARNING: {message}" : message);
                }

                usable.Add(built);
            }
        }

        // Replaced in place: the caller's list object is kept.
        lines.Clear();
        lines.AddRange(usable);
    }

    /// <summary>
    /// The plates whose solids overlap a planned plate's box and that <paramref name="crosses"/> says
    /// cross it, each reduced to the span <paramref name="span"/> gives.
    /// </summary>
    private static List<(double Near, double After)> CrossingPlates(
        pModel model,
        IReadOnlyList<Vec3> points,
        double thickness,
        ISet<int> exclude,
        Func<Box, (double Near, double After)> span,
        Func<Box, double, bool> crosses)
    {
        // Each entry is the span the caller's selector takes from one crossing plate's box.
        var crossing = new List<(double Near, double After)>();
        // The planned plate's box, thickened by its profile thickness.
        Box exactPlate = ConnectionSiteCheck.PlateBox(points, thickness);
        try
        {
            // The search box is shrunk by 1 mm on every side, so parts that only touch the plate
            // are not found.
            ModelObjectEnumerator found = model.GetModelObjectSelector().GetObjectsByBoundingBox(
                new Point(exactPlate.MinX + 1, exactPlate.MinY + 1, exactPlate.MinZ + 1),
                new Point(exactPlate.MaxX - 1, exactPlate.MaxY - 1, exactPlate.MaxZ - 1));
            // At most 200 found objects are examined.
            int searchCount = 0;
            while (found.MoveNext() && searchCount++ < 200)
            {
                // Only parts count, and the column and beams in the exclude set are skipped.
                if (found.Current is not StructuresPart candidate || exclude.Contains(candidate.Identifier.ID))
                {
                    continue;
                }

                string? candidateProfile = candidate.Profile?.ProfileString;
                // Contour plates, or parts whose profile reads as a plate.
                if (candidate is not ContourPlate && !ConnectionSiteCheck.IsPlateProfile(candidateProfile))
                {
                    continue;
                }

                // The solid's box must overlap the planned plate by more than 1 mm on every axis;
                // a part whose solid gives no box is skipped.
                Box? box = SolidProbe.BoxOf(candidate);
                if (box is not { } b
                    || b.MaxX <= exactPlate.MinX + 1
                    || b.MinX >= exactPlate.MaxX - 1
                    || b.MaxY <= exactPlate.MinY + 1
                    || b.MinY >= exactPlate.MaxY - 1
                    || b.MaxZ <= exactPlate.MinZ + 1
                    || b.MinZ >= exactPlate.MaxZ - 1)
                {
                    continue;
                }

                // An unreadable thickness falls back to DefaultSnip (20 mm) for the crossing test.
                double profileThickness = ConnectionSiteCheck.Thickness(candidateProfile ?? string.Empty);
                if (crosses(b, profileThickness > 0 ? profileThickness : DefaultSnip))
                {
                    crossing.Add(span(b));
                }
            }
        }
        catch (Exception)
        {
            // A failed search leaves the plate whole.
        }

        return crossing;
    }

    /// <summary>
    /// Splits each horizontal column stiffener around the vertical plates standing across it (a
    /// side-plate joint's web-line stiffeners), so it is built in pieces on either side of them.
    /// </summary>
    private static void SplitColumnStiffeners(
        pModel model, MemberFrame column, List<PlannedPart> stiffeners, ISet<int> exclude, List<string> checks)
    {
        // Iterates a copy because split stiffeners are replaced in the list while looping.
        foreach (var part in stiffeners.ToList())
        {
            // Only whole stiffeners from PlanColumnStiffeners carry a Shape; pieces made below
            // carry none, so they are not split again.
            if (part.Shape is not { } shape)
            {
                continue;
            }

            double thickness = ConnectionSiteCheck.Thickness(part.Profile);
            // Each box's corners are projected on column.Up relative to the stiffener's centre,
            // and the span is their (max, min). A plate counts as crossing when that extent is at
            // most 2t + 2 and it stands taller in Z than twice this stiffener's thickness. A
            // 10-thick, 400-tall web-line stiffener crosses a 12-thick stiffener: 10 ≤ 22 and 400
            // > 24.
            List<(double Near, double After)> crossing = CrossingPlates(
                model, part.Points, thickness, exclude,
                box => Corners(box).Select(c => (c - column.StartFace).Dot(column.Up)
                                                 - (shape.Centre - column.StartFace).Dot(column.Up))
                    .Aggregate((Near: double.MinValue, After: double.MaxValue),
                        (a, c) => (Math.Max(a.Near, c), Math.Min(a.After, c))),
                (box, t) => Corners(box).Select(c => (c - column.StartFace).Dot(column.Up)
                                                      - (shape.Centre - column.StartFace).Dot(column.Up))
                    .Max() - Corners(box).Select(c => (c - column.StartFace).Dot(column.Up)
                                                       - (shape.Centre - column.StartFace).Dot(column.Up))
                    .Min() <= 2 * t + 2 && box.MaxZ - box.MinZ > 2 * thickness);
            if (crossing.Count == 0)
            {
                continue;
            }

            // Each piece comes back as an outline of (u along Up, w out from the web) points,
            // built from the shape's half length, web edge, outer edge and snip.
            List<IReadOnlyList<(double Near, double After)>> pieces =
                EndPlateSidePlate.ColumnStiffenerPieces(
                    shape.HalfLength, shape.W0, shape.W1, shape.Snip, crossing, DefaultSnip);
            // The pieces are inserted where the whole plate was, so the list order is kept.
            int at = stiffeners.IndexOf(part);
            stiffeners.RemoveAt(at);
            string faceSuffix = shape.Sign > 0 ? "plus" : "minus";
            for (int pi = 0; pi < pieces.Count; pi++)
            {
                // Points are rebuilt the same way as in PlanColumnStiffeners: centre + Up·u +
                // Side·(sign·w).
                var points = pieces[pi].Select(p => shape.Centre + column.Up * p.Near + column.Side * (shape.Sign * p.After)).ToList();
                // Roles become e.g. column_stiffener_2a_plus, 2b_plus, and so on.
                stiffeners.Insert(at + pi, part with
                {
                    Role = Invariant($"column_stiffener_{shape.Level}{(char)('a' + pi)}_{faceSuffix}"),
                    Points = points,
                    Shape = null
                });
            }

            checks.Add(Invariant(
                $"Column stiffener {shape.Level} on the {(shape.Sign > 0 ? "+side" : "-side")}: split around {crossing.Count} vertical plate(s) standing across it (a web-line stiffener of a side-plate web joint) into {pieces.Count} piece(s)."));
        }
    }

    /// <summary>
    /// The eight corners of an axis-aligned box, which CrossingPlates' selectors project on the
    /// column's Up.
    /// </summary>
    private static IEnumerable<Vec3> Corners(Box b)
    {
        foreach (double x in new[] { b.MinX, b.MaxX })
        {
            foreach (double y in new[] { b.MinY, b.MaxY })
            {
                foreach (double z in new[] { b.MinZ, b.MaxZ })
                {
                    yield return new Vec3(x, y, z);
                }
            }
        }
    }

    /// <summary>
    /// Uses the same two conditions as WeldLineStiffeners, so the weld count Build plans equals the
    /// welds made.
    /// </summary>
    private static int LineWeldCount(List<LineStiffener> lines)
    {
        // One weld to the column web for every new stiffener, and one to the side plate for every
        // stiffener that reaches it.
        return lines.Count(l => l.ExistingId == null)
               + lines.Count(l => l.Tip != null && l.Shape.ReachesTipPlane);
    }

    /// <summary>
    /// What the result lists: the horizontal stiffeners plus the web-line stiffeners to be
    /// inserted. Adopted ones are reported in partsAlreadyThere instead.
    /// </summary>
    private static List<PlannedPart> Shown(List<PlannedPart> stiffeners, List<LineStiffener> lines) =>
        stiffeners.Concat(lines.Where(l => l.ExistingId == null).Select(l => l.Part)).ToList();

    private static string? WeldLineStiffeners(
        pModel model, MemberFrame column, List<LineStiffener> lines, EndPlateConnectionSpec spec,
        CreatedObjects created, ILogger logger)
    {
        // The side plate's stiffener weld size, else the spec's stiffener weld size.
        double sideLeg = spec.SidePlate?.StiffenerWeldSize ?? spec.StiffenerWeldSize;
        foreach (LineStiffener line in lines)
        {
            JointPlan j = line.Owner;
            // An adopted piece is welded through its existing ID; a new piece uses the GUID Apply
            // stored on its part.
            string stiffenerGuid = line.ExistingId ?? line.Part.Guid!;
            // Only a new piece gets the web weld, along its web edge from top to bottom in the
            // owning joint's frame.
            if (line.ExistingId == null)
            {
                string? failure = Weld(model, column.Guid, stiffenerGuid, sideLeg,
                    $"column web to {line.Part.Role}", j.Warnings, created, logger, null,
                    [j.G(line.Shape.WebEdge, line.Shape.Top, 0), j.G(line.Shape.WebEdge, line.Shape.Bottom, 0)]);
                if (failure != null)
                {
                    return failure;
                }
            }

            JointPlan? tip = line.Tip;
            // The side-plate weld runs along the outer edge, to the side_plate of the Tip joint,
            // and its warnings go to that joint.
            if (tip is { } && line.Shape.ReachesTipPlane)
            {
                string plateGuid = tip.Parts.First(p => p.Role == "side_plate").Guid!;
                string? failure = Weld(model, plateGuid, stiffenerGuid, sideLeg,
                    $"side plate to {line.Part.Role}", tip.Warnings, created, logger, null,
                    [j.G(line.Shape.OuterEdge, line.Shape.Top, 0), j.G(line.Shape.OuterEdge, line.Shape.Bottom, 0)]);
                if (failure != null)
                {
                    return failure;
                }
            }
        }

        return null;
    }

    private static double SnipFor(EndPlateConnectionSpec spec, MemberFrame member, double width,
        double length)
    {
        // The spec's snip, else the member's root radius, at most a third of the plate's smaller side.
        double snip = spec.Snip ?? member.RootRadius ?? DefaultSnip;
        // Clamped to a third of the smaller side and to no less than 0. Root radius 27 on a 144.5
        // × 262 stiffener keeps 27; on a 45-wide plate it becomes 15.
        return Math.Max(0, Math.Min(snip, Math.Min(width, length) / 3));
    }

    /// <summary>
    /// Fits the beam ends, inserts every planned plate, creates or shares the bolt groups and makes the
    /// welds. Returns the first failure, or null.
    /// </summary>
    private static string? Apply(pModel model, MemberFrame column, List<JointPlan> joints,
        List<PlannedPart> stiffeners, List<LineStiffener> lines, EndPlateConnectionSpec spec,
        CreatedObjects created, List<(TsBoltGroup Group, StructuresPart Plate)> linked, ILogger logger)
    {
        // Every fitting goes in before any plate, so the beams are cut back before plates and
        // bolts are placed against them.
        foreach (JointPlan j in joints)
        {
            double tp = spec.PlateThickness;
            // The fitting's plane lies on the end plate's beam-side face: Seat + tp along E1 from
            // the origin, spanned by E2 and E3.
            Vec3 frameOrigin = j.G(j.Seat + tp, 0, 0);
            var joint = new Fitting();
            joint.Father = j.Beam.Part;
            joint.Plane = new Tekla.Structures.Model.Plane
            {
                Origin = new Point(frameOrigin.X, frameOrigin.Y, frameOrigin.Z),
                AxisX = new Vector(j.E2.X, j.E2.Y, j.E2.Z),
                AxisY = new Vector(j.E3.X, j.E3.Y, j.E3.Z)
            };
            if (!joint.Insert())
            {
                return $"Tekla rejected the fitting on beam {j.Beam.Guid}.";
            }

            // Every inserted object is tracked, so Rollback can delete it if a later step fails.
            created.Add(joint);
            j.FittingGuid = joint.Identifier.GUID.ToString();
            logger.LogInformation("MUTATION end plate connection: fitting {Fitting} on beam {Beam}.",
                j.FittingGuid, j.Beam.Guid);
            // A message starting with WARNING is kept as a joint warning; any other message stops
            // the build.
            string? framing = MemberFrameOperations.CheckPolyBeamFit(model, j.Beam, frameOrigin, j.E1);
            if (framing != null)
            {
                if (!framing.StartsWith("WARNING", StringComparison.Ordinal))
                {
                    return $"The fitting on beam {j.Beam.Guid}: {framing}";
                }

                j.Warnings.Add(framing);
            }
        }

        // Plates are inserted in this order: each joint's parts, the column stiffeners, then the
        // new web-line stiffeners. The GUID stored on each planned part is what the bolts and
        // welds below refer to.
        foreach (PlannedPart part in joints.SelectMany(j => j.Parts).Concat(stiffeners)
                     .Concat(lines.Where(l => l.ExistingId == null).Select(l => l.Part)))
        {
            var plate = PartFactory.Create("plate", part.Points.Select(p => new PointDto(p.X, p.Y, p.Z)).ToList(), null);
            PartFactory.Apply(plate, part.Profile, part.Material, part.Class, part.Name, null,
                new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0), null, null);
            if (!plate.Insert())
            {
                return $"Tekla rejected the {part.Role} plate.";
            }

            created.Add(plate);
            part.Guid = plate.Identifier.GUID.ToString();
            logger.LogInformation("MUTATION end plate connection: {Role} {Guid}.", part.Role, part.Guid);
        }

        // The bolt settings, as resolved in Build.
        BoltSettings bolt = BoltSettings.Resolve(spec.BoltOptions, 2, 100);
        foreach (JointPlan j in joints)
        {
            PlannedPart endPlate = j.Parts.First(p => p.Role == "end_plate");
            // The end plate's mid-thickness along E1, where the bolt group's points are placed.
            double x = j.Seat + spec.PlateThickness / 2;
            // A joint that shares bolts makes no group. Its partner is always earlier in the list,
            // because PairWebJoints only pairs a later joint with an earlier one, so the partner's
            // group already exists here. The joint's welds are still made.
            if (j.SharesBoltsWith != null || j.ExistingBoltGroup != null)
            {
                string? shared = ShareBolts(model, j, endPlate, linked, logger);
                if (shared != null)
                {
                    return $"beam {j.Beam.Guid}: {shared}";
                }

                {
                    string? failure = WeldJoint(model, column.Guid, j, created, logger);
                    if (failure != null)
                    {
                        return failure;
                    }

                    continue;
                }
            }

            // The first bolt and a point 100 mm below it set the bolt group's direction down the plate.
            double rowUp = spec.ExtensionAbove - spec.BoltRows[0];
            // The first row's centre and a point 100 mm below it in E2 set the group's start and
            // direction.
            Vec3 on = j.G(x, rowUp, 0);
            Vec3 hand = j.G(x, rowUp - 100, 0);
            // Row spacings between successive rows: rows at 50, 140 and 230 give [90, 90]; a
            // single row gives [0].
            List<double> stepping = spec.BoltRows.Count == 1
                ? [0]
                : spec.BoltRows.Skip(1).Select((r, i) => r - spec.BoltRows[i]).ToList();
            // End plates of later joints that share this group; their plates were inserted in the
            // plate loop, so their GUIDs are set.
            List<string> mating = joints
                .Where(o => ReferenceEquals(o.SharesBoltsWith, j))
                .Select(o => o.Parts.First(p => p.Role == "end_plate").Guid!)
                .ToList();
            // With a side plate the bolts grip the side plate, otherwise the column.
            string? gripsEnd = j.Side == null ? null : j.Parts.First(p => p.Role == "side_plate").Guid;
            var bolts = new BoltSpec(
                endPlate.Guid!,
                gripsEnd ?? column.Guid,
                mating,
                new LocationDto(on.X, on.Y, on.Z),
                new LocationDto(hand.X, hand.Y, hand.Z),
                spec.BoltStandard,
                spec.BoltSize,
                stepping,
                [spec.BoltGauge],
                spec.BoltType,
                bolt.Tolerance,
                bolt.CutLength,
                bolt.ExtraLength,
                true,
                bolt.Nut1,
                bolt.Nut2,
                bolt.Washer1,
                bolt.Washer2,
                bolt.Washer3,
                new PartPositionDto("MIDDLE", 0, "FRONT", 0, "MIDDLE", 0),
                (j.Side == null ? j.E1 : -j.E1).ToVector(),
                bolt.ThreadInMaterial,
                false,
                null);
            // Made without committing; a failure stops the build.
            CreateDetailResultDto group = DetailOperations.CreateBoltGroup(
                model, bolts, dryRun: false, commit: false, commitMessage: string.Empty, logger);
            if (!group.Success || group.Guid == null)
            {
                return $"Bolt group on beam {j.Beam.Guid} failed: {group.Message}";
            }

            TrackByGuid(model, group.Guid, group.Id, created);
            j.BoltGroupGuid = group.Guid;
            // Only the group's WARNING checks are passed on to the joint.
            j.Warnings.AddRange((group.Checks ?? Array.Empty<string>())
                .Where(c => c.StartsWith("WARNING", StringComparison.Ordinal)));
            // Compares the placed bolts against the planned pattern before the joint's welds.
            CheckBoltPattern(model, j, group.Guid);
            {
                string? failure = WeldJoint(model, column.Guid, j, created, logger);
                if (failure != null)
                {
                    return failure;
                }
            }
        }

        // One weld per horizontal stiffener to the column; the warnings go to the first joint.
        foreach (PlannedPart stiffener in stiffeners)
        {
            string? failure = Weld(model, column.Guid, stiffener.Guid!, spec.StiffenerWeldSize,
                $"column to {stiffener.Role}", joints[0].Warnings, created, logger);
            if (failure != null)
            {
                return failure;
            }
        }

        // The web-line stiffeners are welded last, once the side plates and stiffeners all have
        // GUIDs.
        return WeldLineStiffeners(model, column, lines, spec, created, logger);
    }

    private static string? WeldJoint(
        pModel model, string columnGuid, JointPlan j, CreatedObjects created, ILogger logger)
    {
        // Maps each part role to its inserted GUID, and adds "beam" and "column", so every planned
        // weld's roles resolve.
        Dictionary<string, string> guid = j.Parts.ToDictionary(p => p.Role, p => p.Guid!);
        guid["beam"] = j.Beam.Guid;
        guid["column"] = columnGuid;
        foreach (PlannedWeld weld in j.Welds)
        {
            string? failure = Weld(model, guid[weld.MainRole], guid[weld.SecondaryRole], weld.Size,
                $"{weld.MainRole} to {weld.SecondaryRole}", j.Warnings, created, logger, null, weld.Along);
            if (failure != null)
            {
                return $"beam {j.Beam.Guid}: {failure}";
            }
        }

        return null;
    }

    /// <summary>
    /// Bolts the end plate through the back-to-back partner's bolt group, or adds it to an existing
    /// bolt group through the column web, instead of making a group of its own.
    /// </summary>
    private static string? ShareBolts(pModel model, JointPlan j, PlannedPart endPlate,
        List<(TsBoltGroup Group, StructuresPart Plate)> linked, ILogger logger)
    {
        if (j.SharesBoltsWith != null)
        {
            JointPlan partner = j.SharesBoltsWith;
            if (partner.BoltGroupGuid == null)
            {
                return "the back-to-back bolt group was not made.";
            }

            // Nothing changes in the model here: the partner's group took this end plate as a
            // mating part when it was made, so only the GUID and the pattern check remain.
            j.BoltGroupGuid = partner.BoltGroupGuid;
            CheckBoltPattern(model, j, partner.BoltGroupGuid);
            return null;
        }

        // The path for an adopted existing group through the column web.
        ModelObject? existing = ModelEditOperations.Resolve(model, j.ExistingBoltGroup!, out string? reason);
        if (existing is not TsBoltGroup group)
        {
            return $"the existing bolt group {j.ExistingBoltGroup} through the column web could not be read: {reason}";
        }

        StructuresPart? plate = ModelEditOperations.Resolve(model, endPlate.Guid!, out _) as StructuresPart;
        if (plate == null)
        {
            return "the new end plate could not be read back to add it to the existing bolt group.";
        }

        ((ModelObject)group).Select();
        // The plate is added to the group and the group is modified; either one failing refuses.
        if (!group.AddOtherPartToBolt(plate) || !((ModelObject)group).Modify())
        {
            return $"Tekla did not add the end plate to the existing bolt group {group.Identifier.ID} through the column web.";
        }

        // Recorded so the plate can be taken back out of the group on rollback.
        linked.Add((group, plate));
        logger.LogInformation(
            "MUTATION end plate connection: end plate {Plate} added to existing bolt group {Group}.",
            endPlate.Guid, group.Identifier.ID);
        CheckBoltPattern(model, j, j.ExistingBoltGroup!);
        return null;
    }

    /// <summary>
    /// Takes this call's end plates back out of the existing bolt groups they were added to, and
    /// returns the ones that could not be taken out.
    /// </summary>
    private static List<(TsBoltGroup Group, StructuresPart Plate)> Unlink(
        List<(TsBoltGroup Group, StructuresPart Plate)> linked, ILogger logger)
    {
        // Pairs that could not be unlinked; Build keeps these plates out of the deletion and
        // reports them.
        var kept = new List<(TsBoltGroup Group, StructuresPart Plate)>();
        foreach ((TsBoltGroup group, StructuresPart plate) in linked)
        {
            try
            {
                ((ModelObject)group).Select();
                // A refusal or an exception both leave the pair in the kept list.
                if (!group.RemoveOtherPartToBolt(plate) || !((ModelObject)group).Modify())
                {
                    kept.Add((group, plate));
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex,
                    "rollback: removing end plate {Plate} from bolt group {Group} threw.",
                    plate.Identifier.GUID, group.Identifier.ID);
                kept.Add((group, plate));
            }
        }

        return kept;
    }

    /// <summary>
    /// Creates a fillet weld between two parts, along the given points where there are any, tracks it
    /// for rollback and passes its warnings on.
    /// </summary>
    internal static string? Weld(
        pModel model, string main, string secondary, double size, string what, List<string> warnings,
        CreatedObjects created, ILogger logger, List<BuiltObjectDto>? built = null,
        IReadOnlyList<Vec3>? along = null)
    {
        // A fillet weld of the same size on both sides, as a shop weld, with MaxDistance 5; when
        // points are given, the weld runs along them.
        string type = DetailValidation.ParseWeldType("fillet", "fillet", "weld type");
        CreateDetailResultDto weld = DetailOperations.CreateWeld(
            model,
            new WeldSpec(
                main,
                secondary,
                type,
                size,
                type,
                size,
                ShopWeld: true,
                AroundWeld: null,
                Position: null,
                Along: along?.Select(p => new LocationDto(p.X, p.Y, p.Z)).ToList(),
                NearPoint: null,
                MaxDistance: 5,
                ListContactFaces: false),
            dryRun: false,
            commit: false,
            commitMessage: string.Empty,
            logger);
        if (!weld.Success || weld.Guid == null)
        {
            return $"weld {what} failed: {weld.Message}";
        }

        // Tracked for rollback, by GUID or by ID.
        TrackByGuid(model, weld.Guid, weld.Id, created);
        // The weld's GUID, else its positive numeric ID, is listed in WeldGuids for the result.
        string? welded = !string.IsNullOrWhiteSpace(weld.Guid) && weld.Guid != Guid.Empty.ToString()
            ? weld.Guid
            : weld.Id is > 0
                ? weld.Id.Value.ToString(CultureInfo.InvariantCulture)
                : null;
        if (welded != null)
        {
            created.WeldGuids.Add(welded);
        }

        built?.Add(new BuiltObjectDto($"weld {what}", weld.Guid, weld.Id));
        // Only WARNING checks are kept, each prefixed with what the weld joins.
        warnings.AddRange((weld.Checks ?? Array.Empty<string>())
            .Where(c => c.StartsWith("WARNING", StringComparison.Ordinal))
            .Select(c => $"Weld {what}: {c}"));
        return null;
    }

    /// <summary>
    /// Reads the placed bolts back and warns when their positions, in the joint's frame, are not the
    /// planned pattern (each within 1 mm).
    /// </summary>
    private static void CheckBoltPattern(pModel model, JointPlan j, string guid)
    {
        CheckBoltPattern(model, guid, j.Origin, j.E2, j.E3, j.ExpectedBolts, j.Warnings);
    }

    /// <summary>
    /// The same read-back as <see cref="CheckBoltPattern(pModel, JointPlan, string)"/>, for a bolt
    /// pattern in a frame of its own.
    /// </summary>
    internal static void CheckBoltPattern(pModel model, string guid, Vec3 origin, Vec3 e2, Vec3 e3,
        IReadOnlyList<(double Up, double Side)> expected, List<string> warnings)
    {
        try
        {
            // Anything that does not read back as a bolt group is passed over without a warning.
            if (ModelEditOperations.Resolve(model, guid, out _) is not TsBoltGroup group)
            {
                return;
            }

            ((ModelObject)group).Select();
            // Each placed bolt relative to the origin, projected on E2 and E3. A bolt at origin +
            // E2·(−60) + E3·50 reads as (−60, 50).
            List<(double Up, double Side)> actual = group.BoltPositions is { } bolts
                ? bolts.OfType<Point>().Select(p => new Vec3(p.X, p.Y, p.Z) - origin)
                    .Select(v => (v.Dot(e2), v.Dot(e3))).ToList()
                : new List<(double Up, double Side)>();
            // A planned bolt matches when some placed bolt lies within 1 mm on both axes.
            int unmatched = expected.Count(e => !actual.Any(a =>
                Math.Abs(a.Up - e.Up) < 1 && Math.Abs(a.Side - e.Side) < 1));
            // A different count also warns, even when every planned bolt found a match.
            if (actual.Count != expected.Count || unmatched > 0)
            {
                warnings.Add("WARNING: the bolts Tekla placed do not match the planned pattern. Planned (up, side): "
                    + string.Join(" ", expected.Select(e => Invariant($"({e.Up:0.#}, {e.Side:0.#})")))
                    + ". Placed: " + string.Join(" ", actual.Select(a => Invariant($"({a.Up:0.#}, {a.Side:0.#})")))
                    + ".");
            }
        }
        catch (Exception ex)
        {
            // A failed read-back only notes that the pattern was not checked; the build goes on.
            warnings.Add($"The bolt pattern was not checked: {ex.Message}");
        }
    }

    internal static void TrackByGuid(pModel model, string guid, int? id, CreatedObjects created)
    {
        // Re-read by GUID first, then by a positive ID.
        ModelObject? part = ModelEditOperations.Resolve(model, guid, out _)
                            ?? (id is > 0
                                ? ModelEditOperations.Resolve(model, id.Value.ToString(CultureInfo.InvariantCulture), out _)
                                : null);
        if (part != null)
        {
            created.Add(part);
            return;
        }

        // An object that cannot be re-read cannot be deleted later; its name, with its ID when
        // known, is kept for the failure report.
        created.Untracked.Add(id is > 0
            ? $"{guid} (ID {id.Value.ToString(CultureInfo.InvariantCulture)})"
            : guid);
    }

    /// <summary>Deletes everything this call created and reports how many could not be removed.</summary>
    internal static int Rollback(CreatedObjects created, ILogger logger, string what = "end plate connection",
        HashSet<string>? keep = null)
    {
        // Objects that could not be re-read cannot be deleted; they always count as failures.
        int failures = created.Untracked.Count;
        // Each unreadable object is logged.
        foreach (string name in created.Untracked)
        {
            logger.LogWarning("{What} rollback: created object {Object} could not be re-read, so it could not be deleted.",
                what, name);
        }

        // Reverse creation order; objects in the keep set stay in the model.
        for (int i = created.Count - 1; i >= 0; i--)
        {
            try
            {
                // A kept plate stays, because deleting it would also delete the existing bolt
                // group it was added to.
                if (keep is { Count: > 0 } && keep.Contains(created[i].Identifier.GUID.ToString()))
                {
                    logger.LogWarning(
                        "{What} rollback: {Guid} was left in the model on purpose (still bolted by an existing bolt group).",
                        what, created[i].Identifier.GUID);
                    continue;
                }

                // A delete that returns false counts as a failure, just as a thrown exception
                // does.
                if (!created[i].Delete())
                {
                    failures++;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "rollback delete of {Guid} threw.", created[i].Identifier.GUID);
                failures++;
            }
        }

        logger.LogInformation("MUTATION {What} rolled back: {Count} object(s), {Failures} failure(s).",
            what, created.Count, failures);
        return failures;
    }

    internal static EditSummaryDto FailureSummary(int planned, bool commit, int rollbackIssues)
    {
        var summary = ModelEditValidation.Summarize(planned, 0, dryRun: false, commit, null,
            rollbackIssues > 0);
        // When something could not be removed, the status says that the model was changed and that
        // the leftovers are pending.
        return rollbackIssues > 0
            ? summary with
            {
                Status = $"Failed, and the model WAS changed: {rollbackIssues} object(s) created before the failure could not be removed " +
                         "and are pending, NOT committed (see problems). Delete them, or call obdedor_commit_changes to keep them."
            }
            : summary;
    }

    /// <summary>Each planned bolt of a joint in the column web's terms (up the column, along its axis).</summary>
    private static List<WebHole> WebHoles(MemberFrame column, JointPlan j) =>
        j.ExpectedBolts.Select(b =>
        {
            // a = 0 is enough: for a web joint, which is square to the web, E1 runs along
            // column.Side, and this projection drops that direction. U runs up the column's Up,
            // and the second value along its axis.
            Vec3 p = j.G(0, b.Up, b.Side) - column.StartFace;
            return new WebHole(p.Dot(column.Up), p.Dot(column.Along));
        }).ToList();

    /// <summary>A joint's planned end plate reduced to its extent on the column web.</summary>
    private static WebPlate WebPlateOf(MemberFrame column, JointPlan j, string name) =>
        WebPlateOf(column, j.Parts.First(p => p.Role == "end_plate").Points, name);

    /// <summary>
    /// The plate's extent as min and max along column.Up and along the column axis.
    /// </summary>
    private static WebPlate WebPlateOf(MemberFrame column, IReadOnlyList<Vec3> points, string name)
    {
        var ups = points.Select(p => (p - column.StartFace).Dot(column.Up)).ToList();
        var alongs = points.Select(p => (p - column.StartFace).Dot(column.Along)).ToList();
        return new WebPlate(name, ups.Min(), ups.Max(), alongs.Min(), alongs.Max());
    }

    /// <summary>The column's start level and whether its axis points up (+1) or down (-1).</summary>
    private static (double Level, double Sign) Levels(MemberFrame column) =>
        (column.StartFace.Z, column.Along.Z >= 0 ? 1 : -1);

    /// <summary>
    /// Pairs web joints on opposite faces of the column web: at the same holes they share one bolt
    /// group; holes too close, or bolts under the other face's plate, are problems.
    /// </summary>
    private static void PairWebJoints(MemberFrame column, List<JointPlan> joints, double hole,
        double boltSize)
    {
        // Only joints bolted through the web, without a side plate, and with no problems so far.
        List<JointPlan> web = joints.Where(j => j.BoltsThroughWeb && j.Problems.Count == 0).ToList();
        (double cLevel, double cSign) = Levels(column);
        // Each joint is compared with every earlier joint on the opposite face.
        for (int i = 1; i < web.Count; i++)
        {
            JointPlan j1 = web[i];
            foreach (JointPlan j0 in web.Take(i).Where(a => a.FaceSign != j1.FaceSign))
            {
                // The verdict is "same" (identical holes), "clear", or otherwise too close; hole
                // is the hole diameter.
                string verdict = EndPlateColumnFace.CompareHoles(WebHoles(column, j0), WebHoles(column, j1), hole);
                // The first matching pair shares: the later joint uses the earlier one's group.
                if (verdict == "same" && j0.SharesBoltsWith == null && j1.SharesBoltsWith == null)
                {
                    j1.SharesBoltsWith = j0;
                    j1.Warnings.Add(
                        $"Back to back with beam {j0.Beam.Guid} on the other web face: one bolt group through both end plates and the column web.");
                    continue;
                }

                // The earlier joint already shares with a joint on this face, so a second plate at
                // the same holes on this face is refused.
                if (verdict == "same" && j0.SharesBoltsWith != null)
                {
                    j1.Problems.Add(
                        $"its bolt holes in the column web are those of beam {j0.Beam.Guid} on the other web face, which already shares them with beam {j0.SharesBoltsWith.Beam.Guid} on this face: two end plates on one face at the same holes.");
                    continue;
                }

                if (verdict != "clear")
                {
                    j1.Problems.Add(
                        $"its bolt holes in the column web come within 2.2 hole diameters of those of beam {j0.Beam.Guid} on the other web face: line the two up (same level, rows and gauge) so they share one bolt group, or move one.");
                    continue;
                }

                // The holes are clear of each other; neither joint's bolts may fall under the other's plate.
                string? under = EndPlateColumnFace.BoltsUnderPlate(
                    WebHoles(column, j0), WebPlateOf(column, j1, "this joint's end plate"), boltSize,
                    $"beam {j0.Beam.Guid} on the other web face", "on this joint's web face", cLevel, cSign);
                string? intoFirst = EndPlateColumnFace.BoltsUnderPlate(
                    WebHoles(column, j1), WebPlateOf(column, j0, $"the end plate of beam {j0.Beam.Guid}"), boltSize,
                    "this joint", "on the other web face", cLevel, cSign);
                j1.Problems.AddRange(new[] { intoFirst, under }.OfType<string>());
            }
        }
    }

    /// <summary>
    /// A joint sharing a partner's bolts, where the partner was itself added to an existing bolt group,
    /// is added to that existing group too.
    /// </summary>
    private static void ShareThroughPartner(List<JointPlan> joints)
    {
        // Runs after CheckOppositeBolts: when the partner adopted an existing group, this joint
        // joins that group directly instead of sharing the partner's.
        foreach (JointPlan j in joints.Where(j => j.Problems.Count == 0 && j.SharesBoltsWith?.ExistingBoltGroup != null))
        {
            JointPlan partner = j.SharesBoltsWith!;
            j.ExistingBoltGroup = partner.ExistingBoltGroup;
            j.SharesBoltsWith = null;
            j.Warnings.Add(
                $"The existing bolt group {partner.ExistingBoltGroup} that beam {partner.Beam.Guid} shares is at these holes too: this end plate is added to it as well (sharedBoltGroupGuid).");
        }
    }

    /// <summary>
    /// A web joint whose bolts would fall under a column stiffener planned on the other face of the web
    /// gets a problem.
    /// </summary>
    private static void CheckStiffenersOverWebBolts(MemberFrame column, List<JointPlan> joints,
        List<PlannedPart> stiffeners, double boltSize)
    {
        (double cLevel, double cSign) = Levels(column);
        // Stiffeners on the far face are found by role suffix: _minus for a joint on the + face,
        // and _plus for one on the − face.
        foreach (JointPlan j in joints.Where(j => j.BoltsThroughWeb && j.Problems.Count == 0))
        {
            string far = j.FaceSign > 0 ? "_minus" : "_plus";
            foreach (PlannedPart stiffener in stiffeners.Where(p => p.Role.EndsWith(far, StringComparison.Ordinal)))
            {
                string? under = EndPlateColumnFace.BoltsUnderPlate(
                    WebHoles(column, j),
                    WebPlateOf(column, stiffener.Points, $"the planned {stiffener.Role.Replace('_', ' ')} (for the flange joint)"),
                    boltSize, "this joint", "on the other web face", cLevel, cSign);
                if (under != null)
                {
                    j.Problems.Add(under + " Or leave out columnStiffenerThickness.");
                }
            }
        }
    }

    /// <summary>
    /// A web joint bolted through the column web, checked against what is already on the other face:
    /// an existing bolt group at exactly these holes with the same bolts is adopted; other bolt groups
    /// and plates there must stay clear of the planned holes and plate.
    /// </summary>
    private static void CheckOppositeBolts(
        pModel model, MemberFrame column, JointPlan j, double hole, EndPlateConnectionSpec spec)
    {
        // A joint with no planned bolts has nothing to check.
        List<WebHole> holes = WebHoles(column, j);
        if (holes.Count == 0)
        {
            return;
        }

        WebPlate plate = WebPlateOf(column, j, "this joint's planned end plate");
        (double cLevel, double cSign) = Levels(column);
        double washer = EndPlateColumnFace.WasherReach(spec.BoltSize);
        // False when this joint already shares its partner's holes, so it does not adopt an
        // existing group itself.
        bool fine = j.SharesBoltsWith == null;
        double tw2 = column.WebThickness!.Value / 2;
        // Search margins: 3 hole diameters, or the washer reach + 5, whichever is larger, up and
        // along the column. Across the web, the box runs from this face's web surface to 200 mm
        // past the other face.
        double scanUp = Math.Max(3 * hole, washer + 5);
        double scanAlong = tw2 + 200;
        // The names read as they stand: the Z bounds are taken along the column's axis, from
        // WebHole.Z and the plate's Z extent.
        double upMin = Math.Min(holes.Min(h => h.U), plate.UMin) - scanUp;
        double upMax = Math.Max(holes.Max(h => h.U), plate.UMax) + scanUp;
        double zMin = Math.Min(holes.Min(h => h.Z), plate.ZMin) - scanUp;
        double zMax = Math.Max(holes.Max(h => h.Z), plate.ZMax) + scanUp;
        var corners = new List<Vec3>();
        foreach (double u in new[] { upMin, upMax })
        {
            foreach (double a in new[] { zMin, zMax })
            {
                // −FaceSign·scanAlong reaches past the far face, and FaceSign·tw2 stops at this
                // joint's web surface.
                foreach (double w in new[] { -j.FaceSign * scanAlong, j.FaceSign * tw2 })
                {
                    corners.Add(column.StartFace + column.Up * u + column.Along * a + column.Side * w);
                }
            }
        }

        // An axis-aligned search box around the eight corners.
        ModelObjectEnumerator found = model.GetModelObjectSelector().GetObjectsByBoundingBox(
            new Point(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
            new Point(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z)));
        // An ID already seen is skipped, whether it came as a part or as a bolt group.
        var seen = new HashSet<int>();
        var plates = new List<StructuresPart>();
        var groups = new List<(TsBoltGroup Group, List<WebHole> Holes, HashSet<int> Members)>();
        while (found.MoveNext())
        {
            if (found.Current is StructuresPart p)
            {
                int id = p.Identifier.ID;
                // The column and this beam are not obstacles.
                if (id == column.Id || id == j.Beam.Id || !seen.Add(id))
                {
                    continue;
                }

                // Only plates are kept, for the far-face plate check below.
                if (p is not ContourPlate && !ConnectionSiteCheck.IsPlateProfile(p.Profile?.ProfileString))
                {
                    continue;
                }

                plates.Add(p);
                continue;
            }

            // Bolt groups count only when the column is one of the parts they bolt.
            if (found.Current is TsBoltGroup bg && seen.Add(bg.Identifier.ID))
            {
                bg.Select();
                var members = new HashSet<int>();
                foreach (ModelObject? member in new[] { bg.PartToBoltTo, bg.PartToBeBolted }
                             .Concat(bg.OtherPartsToBolt?.OfType<ModelObject>() ?? Array.Empty<ModelObject>()))
                {
                    if (member != null)
                    {
                        members.Add(member.Identifier.ID);
                    }
                }

                if (!members.Contains(column.Id))
                {
                    continue;
                }

                var holesOnFace = new List<WebHole>();
                foreach (Point position in bg.BoltPositions?.OfType<Point>() ?? Array.Empty<Point>())
                {
                    Vec3 v = new Vec3(position.X, position.Y, position.Z) - column.StartFace;
                    double clear = v.Dot(column.Side) * j.FaceSign;
                    // clear is the offset across the web, positive toward this joint. Positions
                    // more than 0.5 mm past this face's web surface, or beyond the search depth on
                    // the far side, are not holes on the far face.
                    if (clear > tw2 + 0.5 || clear < -scanAlong)
                    {
                        continue;
                    }

                    holesOnFace.Add(new WebHole(v.Dot(column.Up), v.Dot(column.Along)));
                }

                if (holesOnFace.Count > 0)
                {
                    groups.Add((bg, holesOnFace, members));
                }
            }
        }

        // Parts of bolt groups dealt with below are marked settled, so their plates are not
        // checked again as loose plates.
        var settled = new HashSet<int>();
        foreach ((TsBoltGroup group, List<WebHole> existing, HashSet<int> members) in groups)
        {
            string holes2 = EndPlateColumnFace.CompareHoles(holes, existing, hole);
            string adoptee = $"bolt group {group.Identifier.ID} (M{MemberFrameOperations.Format(group.BoltSize)} {group.BoltStandard})";
            // A joint that shares its partner's holes only settles that group; the partner side
            // decides about adopting it.
            if (holes2 == "same" && !fine)
            {
                settled.UnionWith(members);
            }
            else if (holes2 == "same"
                     && Math.Abs(group.BoltSize - spec.BoltSize) < 0.1
                     && string.Equals(group.BoltStandard, spec.BoltStandard, StringComparison.OrdinalIgnoreCase)
                     && j.ExistingBoltGroup == null)
            {
                string guid = group.Identifier.GUID.ToString();
                // The GUID is used when readable, else the numeric ID.
                j.ExistingBoltGroup = !string.IsNullOrWhiteSpace(guid) && guid != Guid.Empty.ToString()
                    ? guid
                    : group.Identifier.ID.ToString(CultureInfo.InvariantCulture);
                j.Warnings.Add(
                    $"Back to back: the existing {adoptee} through the column web, from the other web face, stands at exactly these holes; this end plate is added to it (sharedBoltGroupGuid) and no bolt group is made.");
                settled.UnionWith(members);
            }
            else if (holes2 != "clear")
            {
                j.Problems.Add(
                    $"the existing {adoptee} through the column web, from the other web face, " +
                    (holes2 == "same"
                        ? $"stands at these holes but with other bolts (planned M{MemberFrameOperations.Format(spec.BoltSize)} {spec.BoltStandard}): use the same bolts to share it."
                        : "comes within 2.2 hole diameters of the planned holes: line the rows and gauge up with it so the two share it, or move them."));
                settled.UnionWith(members);
            }
            else
            {
                // Clear holes can still refuse when the existing bolts fall under the planned end
                // plate.
                string? hit = EndPlateColumnFace.BoltsUnderPlate(
                    existing, plate, group.BoltSize,
                    $"the existing {adoptee} from the other web face", "on this joint's web face", cLevel, cSign);
                if (hit != null)
                {
                    j.Problems.Add(hit);
                    settled.UnionWith(members);
                }
            }
        }

        // Plates on the other face that no bolt group above accounts for are checked against the holes.
        List<WebPlate> settledPlates = plates
            .Where(p => !settled.Contains(p.Identifier.ID))
            .Select(p => FarFacePlate(column, j, p, tw2, spec.BoltSize))
            .OfType<WebPlate>().ToList();
        // When a group is adopted, plates on the far face are reported under shared-bolt rules,
        // and a note is added.
        bool through = j.ExistingBoltGroup != null;
        j.Problems.AddRange(EndPlateColumnFace.FarFacePlateProblems(
            holes, settledPlates, spec.BoltSize, through, cLevel, cSign));
        if (through && settledPlates.Count > 0)
        {
            j.Warnings.Add(EndPlateColumnFace.FarFaceSharedNote(settledPlates.Count));
        }
    }

    /// <summary>
    /// A plate's solid reduced to its extent on the other face of the column web, or null where it does
    /// not lie against that face.
    /// </summary>
    private static WebPlate? FarFacePlate(MemberFrame column, JointPlan j, StructuresPart plate, double tw2,
        double boltSize)
    {
        // Any failure reading the solid leaves the plate out of the check.
        List<Vec3[]>? faces;
        try
        {
            faces = SolidFaceOutlines.ReadLoops(plate.GetSolid())?.Faces.Select(f => f.Outer).ToList();
        }
        catch (Exception)
        {
            return null;
        }

        List<Vec3>? vertices = faces?.SelectMany(f => f).ToList();
        if (vertices == null || vertices.Count == 0)
        {
            return null;
        }

        // Offset across the web, negative on the far face. The plate's nearest vertex must lie
        // between −tw2 − 2·boltSize and −tw2 + 1: with tw2 5.5 and M20, between −45.5 and −4.5.
        List<double> sides = vertices.Select(v => (v - column.StartFace).Dot(column.Side) * j.FaceSign).ToList();
        if (sides.Max() > -tw2 + 1 || sides.Max() < -tw2 - 2 * boltSize)
        {
            return null;
        }

        string name =
            $"the existing {plate.GetType().Name} {plate.Identifier.ID} {plate.Profile?.ProfileString} {plate.Name}"
                .TrimEnd() + " against the other web face";
        return WebPlateOf(column, vertices, name);
    }

    /// <summary>
    /// The distance from p to the column's axis line. An offset (100, 0, 500) with a vertical axis
    /// gives 100.
    /// </summary>
    private static double AxisDistance(MemberFrame column, Vec3 p)
    {
        Vec3 offset = p - column.StartFace;
        return (offset - column.Along * offset.Dot(column.Along)).Length;
    }

    private static PlannedConnectionGeometry PlanGeometry(
        List<JointPlan> joints, List<PlannedPart> stiffeners, EndPlateConnectionSpec spec)
    {
        var plates = new List<PlannedPlate>();
        var bolts = new List<PlannedBoltGroup>();
        foreach (JointPlan j in joints)
        {
            // The tag uses the first 8 characters of the beam's GUID, to tell joints apart in the
            // preview.
            string tag = $" (beam {(j.Beam.Guid.Length > 8 ? j.Beam.Guid.Substring(0, 8) : j.Beam.Guid)})";
            plates.AddRange(j.Parts.Select(p => PlannedGeometryBuilder.Plate(
                p.Role + tag, p.Points, ConnectionSiteCheck.Thickness(p.Profile))));
            // Bolts sit at the end plate's mid-thickness, at each planned (up, side) position.
            bolts.Add(PlannedGeometryBuilder.Bolts(
                "bolts" + tag,
                j.ExpectedBolts.Select(b => j.G(j.Seat + spec.PlateThickness / 2, b.Up, b.Side)),
                spec.BoltSize));
        }

        // Stiffeners as passed in; Build adds the new web-line stiffeners to this list.
        plates.AddRange(stiffeners.Select(p =>
            PlannedGeometryBuilder.Plate(p.Role, p.Points, ConnectionSiteCheck.Thickness(p.Profile))));
        return new PlannedConnectionGeometry(plates, bolts);
    }

    /// <summary>
    /// Sketch input for the planned layout: the column and each beam, with the first joint's frame as
    /// the views' axes.
    /// </summary>
    private static ConnectionSketchInput SketchInputFor(MemberFrame column, List<JointPlan> joints)
    {
        // The column first, then each beam; the views use the first joint's origin and E1/E2/E3.
        var members = new List<ConnectionSketchMember> { Sketched(column, "column") };
        members.AddRange(joints.Select(j => Sketched(j.Beam, "beam")));
        JointPlan eye = joints[0];
        var axes = new ConnectionSketchFrame
        {
            Origin = eye.Origin.ToPoint(),
            Along = eye.E1.ToPoint(),
            Up = eye.E2.ToPoint(),
            Side = eye.E3.ToPoint()
        };
        string view = joints.Count == 1
            ? $"End plate connection: beam {eye.Beam.Profile} (id {eye.Beam.Id}) to column {column.Profile} (id {column.Id})"
            : $"End plate connection: {joints.Count} beams to column {column.Profile} (id {column.Id}), views of the first joint's frame";
        return new ConnectionSketchInput(members, axes, view)
        {
            Layout = "endPlate",
            Caption = "Planned end plate connection (dry run): elevation, section A-A, plan"
        };
    }

    /// <summary>
    /// Nominal dimensions, or the measured ones where the profile gives none.
    /// </summary>
    internal static ConnectionSketchMember Sketched(MemberFrame m, string role) => new()
    {
        Id = m.Id.ToString(CultureInfo.InvariantCulture),
        Guid = m.Guid,
        Role = role,
        Profile = m.Profile,
        Start = m.StartFace.ToPoint(),
        End = m.EndFace.ToPoint(),
        Up = m.Up.ToPoint(),
        Height = m.Height ?? m.MeasuredHeight,
        Width = m.Width ?? m.MeasuredWidth,
        FlangeThickness = m.FlangeThickness,
        WebThickness = m.WebThickness
    };


    /// <summary>
    /// The summary counts the joints planned and none done.
    /// </summary>
    private static EndPlateConnectionResultDto Refused(
        MemberFrame column, List<JointPlan> joints, List<PlannedPart> stiffeners,
        List<string> checks, List<string> problems, bool dryRun, bool commit) =>
        Result(column, joints, stiffeners, checks, problems,
            ModelEditValidation.Summarize(joints.Count, 0, dryRun, commit, null, false), false, false,
            "Refused: fix every item in problems and call again; nothing was changed.");

    /// <summary>
    /// Each joint's problems and warnings go out as one list, problems first.
    /// </summary>
    private static EndPlateConnectionResultDto Result(
        MemberFrame column, List<JointPlan> joints, List<PlannedPart> stiffeners,
        List<string> checks, List<string> problems, EditSummaryDto summary, bool success, bool rolledBack,
        string message, PlannedConnectionGeometry? plannedGeometry = null, IReadOnlyList<int>? previewGraphicIds = null) =>
        new(summary, success, column.Guid, column.Profile,
            joints.Select(j => new EndPlateJointDto(
                j.Beam.Guid, j.Beam.Id, j.Beam.Profile, j.Face, j.Parts.Select(ToDto).ToList(), j.Rows,
                j.BoltGroupGuid, j.FittingGuid, j.Problems.Concat(j.Warnings).ToList(), j.ExistingBoltGroup)).ToList(),
            stiffeners.Select(ToDto).ToList(), checks, problems, rolledBack, message, plannedGeometry, previewGraphicIds);

    /// <summary>
    /// facePlanes are derived from the mid-plane points and the profile thickness.
    /// </summary>
    private static PlannedConnectionPartDto ToDto(PlannedPart p) =>
        new(p.Role, p.Profile, p.Material, p.Points.Select(v => v.ToPoint()).ToList(), p.Guid,
            PlateFacePlanes.Describe(p.Points, ConnectionSiteCheck.Thickness(p.Profile)), null);

    /// <summary>Formats an interpolated string with the invariant culture.</summary>
    private static string Invariant(params FormattableString[] parts) => string.Concat(parts.Select(p => p.ToString(CultureInfo.InvariantCulture)));

    /// <summary>The horizontal direction of <paramref name="away"/>, and global up.</summary>
    private static (Vec3 Right, Vec3 Up) LevelFrame(Vec3 away)
    {
        return (new Vec3(away.X, away.Y, 0).Normalized(), new Vec3(0, 0, 1));
    }

    /// <summary>
    /// The sloped end plate's plan for a sloped beam; null where the beam is level.
    /// </summary>
    private static SlopedEndPlatePlan? SlopedPlan(MemberFrame beam, Vec3 away, Vec3 e3, EndPlateConnectionSpec spec,
        bool sided)
    {
        // The same slope test as PlanJoint, so a non-null plan means the joint is treated as
        // sloped.
        if (!SlopedEndPlate.IsSloped(away.Z))
        {
            return null;
        }

        return SlopedEndPlate.Plan(
            away.Z, beam.Up.Dot(e3), beam.Up.Z, spec.MaxSlope, beam.Height ?? beam.MeasuredHeight,
            beam.FlangeThickness ?? 0, sided ? spec.SidePlate!.Thickness : 0, spec.PlateThickness,
            spec.ExtensionAbove, spec.ExtensionBelow, spec.PlateHeight, spec.HaunchDepth,
            spec.HaunchLength, spec.BoltRows);
    }

    /// <summary>
    /// What a sloped beam cannot have: a channel section, or a seat stiffener (its triangle assumes a
    /// level bottom flange).
    /// </summary>
    private static IEnumerable<string> SlopedOnlyRefusals(MemberFrame beam, EndPlateConnectionSpec spec)
    {
        // A channel type is refused even when it could not be read as a channel.
        if (beam.IsChannel || beam.IsChannelType)
        {
            yield return
                $"a sloped channel ({beam.Profile}) is not built: sloped beams take I/H sections only.";
        }

        if (spec.SeatStiffener != null)
        {
            yield return
                "seatStiffener is not built under a sloped beam (its triangle assumes a level bottom flange); use haunchDepth and haunchLength.";
        }
    }

    /// <summary>
    /// A sloped joint's haunch from its plan, and, when wanted, its pair of beam stiffeners.
    /// </summary>
    private static void PlanSlopedHaunch(JointPlan j, SlopedEndPlatePlan plan, EndPlateConnectionSpec spec,
        double bb, double tf, double twb)
    {
        // Without a haunch nothing is added; PlanJoint has then already added the second stiffener
        // level itself.
        if (!plan.HasHaunch)
        {
            return;
        }

        string material = spec.PlateMaterial ?? j.Beam.Material;
        j.Parts.Add(new PlannedPart(
            "haunch_web", "PL" + MemberFrameOperations.Format(twb), material, j.Beam.Class, "HAUNCH",
            plan.HaunchWeb.Select(p => j.G(p.A, p.V, 0)).ToList()));
        double half = bb / 2;
        // The flange's two end points from the plan, repeated at ±half the beam's flange width to
        // make the strip.
        SidePoint indentP = plan.HaunchFlange[0];
        SidePoint smallYP = plan.HaunchFlange[1];
        j.Parts.Add(new PlannedPart(
            "haunch_flange", "PL" + MemberFrameOperations.Format(tf), material, j.Beam.Class, "HAUNCH",
            [
                j.G(indentP.A, indentP.V, -half), j.G(smallYP.A, smallYP.V, -half),
                j.G(smallYP.A, smallYP.V, half), j.G(indentP.A, indentP.V, half)
            ]));
        j.Welds.Add(new PlannedWeld("beam", "haunch_web", spec.HaunchWeldSize));
        j.Welds.Add(new PlannedWeld("haunch_web", "haunch_flange", spec.HaunchWeldSize));
        j.Welds.Add(new PlannedWeld("end_plate", "haunch_web", spec.HaunchWeldSize));
        j.Welds.Add(new PlannedWeld("end_plate", "haunch_flange", spec.HaunchWeldSize));
        // The second stiffener level is added here only with a haunch, so each sloped joint gets
        // it exactly once.
        j.StiffenerLevels.Add(plan.StiffenerLevels[1]);
        if (spec.BeamStiffenerThickness <= 0)
        {
            return;
        }

        double hipA = plan.BeamStiffenerA;
        double stiffTop = plan.BeamStiffenerTop;
        double stiffBottom = plan.BeamStiffenerBottom;
        double half2 = twb / 2;
        double half3 = bb / 2;
        // The snip is bounded by the stiffener's out-of-web width and its height between the
        // plan's top and bottom.
        double snipSec = SnipFor(spec, j.Beam, (bb - twb) / 2, stiffTop - stiffBottom);
        // One stiffener each side of the beam web, at hipA along the beam, with both web-side
        // corners cut.
        foreach (double sign in new[] { 1.0, -1.0 })
        {
            string role = sign > 0 ? "beam_stiffener_plus" : "beam_stiffener_minus";
            j.Parts.Add(new PlannedPart(
                role, "PL" + MemberFrameOperations.Format(spec.BeamStiffenerThickness), material, j.Beam.Class, "STIFFENER",
                [
                    j.G(hipA, stiffTop, sign * half3), j.G(hipA, stiffBottom, sign * half3),
                    j.G(hipA, stiffBottom, sign * (half2 + snipSec)),
                    j.G(hipA, stiffBottom + snipSec, sign * half2), j.G(hipA, stiffTop - snipSec, sign * half2),
                    j.G(hipA, stiffTop, sign * (half2 + snipSec))
                ]));
            j.Welds.Add(new PlannedWeld("beam", role, spec.StiffenerWeldSize));
        }
    }
}
