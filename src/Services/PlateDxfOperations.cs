/*
 * Writes one DXF cut file per distinct part mark of contour plates, with all of the work done
 * inside the lambda passed to GlobalPlane.Run. Export gathers the plates from the whole model or
 * from GUIDs or the selection, groups them by cleaned PART_POS mark, and hands each group's first
 * plate to Build with the group size as its quantity. Build reads the plate's contour and solid,
 * chooses the outer edge from the contour or the as-built section, and adds the section's inner
 * cuts and the holes that AddHoles derives from bolt groups. It then renders the text through
 * PlateDxfWriter. Per-plate notes, skipped entries and model-wide problems are gathered in lists
 * and returned in the result DTOs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// Exports the outline of contour plates as DXF files for cutting. There is one file
/// per PART_POS mark, and that file records how many plates share the mark. The
/// contour is written with its exact arcs when the as-built section of the plate's
/// solid confirms it. Otherwise the section's outline is written with straight
/// segments. Holes and slots are drawn from the plate's bolt groups.
/// </summary>
internal static class PlateDxfOperations
{
    /// <summary>Above this count the operation refuses rather than producing 5000 files.</summary>
    public const int MaxPlates = 5000;

    /// <summary>What counts as "on the outline": half a millimetre.</summary>
    public const double OnOutlineMm = 0.5;

    /// <summary>
    /// The guids list is used only when wholeModel is false. Folder is created only once at least
    /// one plate has been found.
    /// </summary>
    public static PlateDxfExportResultDto Export(Model model, List<string> guids,
        bool wholeModel, string folder, bool includeText, ILogger logger)
    {
        return GlobalPlane.Run(model, () =>
        {
            var skipped = new List<PlateDxfSkippedDto>();
            var problems = new List<string>();
            List<ContourPlate> plates;

            if (wholeModel)
            {
                var all = new List<ContourPlate>();
                // The count is checked before each add, so the 5001st plate throws and the export
                // is refused as a whole rather than cut short.
                var e = model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(ContourPlate) });
                while (e.MoveNext())
                    if (e.Current is ContourPlate cp)
                    {
                        if (all.Count == MaxPlates)
                            throw new ModelEditValidationException(
                                $"The model has more than {MaxPlates} contour plates; select the plates to export instead.");
                        all.Add(cp);
                    }
                plates = all;
            }
            else
            {
                plates = new List<ContourPlate>();
                // A GUID that resolves to nothing, or to something other than a contour plate,
                // goes to skipped with its reason instead of being dropped silently.
                foreach (var guid in ModelEditOperations.ResolveGuidsOrSelection(model, guids, MaxPlates, "export", "guids"))
                {
                    var o = ModelEditOperations.Resolve(model, guid, out var refusal);
                    if (o is ContourPlate cp) plates.Add(cp);
                    else skipped.Add(new PlateDxfSkippedDto(guid, o == null ? refusal! : $"a {o.GetType().Name}, not a contour plate."));
                }
            }

            // Nothing to export gives Success false, with no folder created and no file written;
            // skipped is null rather than empty when it has no entries.
            if (plates.Count == 0)
                return new PlateDxfExportResultDto(false, folder,
                    "No contour plate to export." + (wholeModel ? string.Empty : " Select plates or pass guids."),
                    0, Array.Empty<PlateDxfFileDto>(),
                    skipped.Count == 0 ? null : skipped, null);

            // ---- group by mark (default PART_POS quantity-grouping behaviour) ----
            // A stale-numbering mark ends in "(?)"; two plates sharing one would
            // overwrite one file, so such a run is flagged.
            var groups = new List<(string Mark, List<ContourPlate> Plates)>();
            // byMark maps a mark to its index in groups, so groups keep the order in which marks
            // were first seen. The comparison is ordinal, so marks that differ only in case form
            // separate groups.
            var byMark = new Dictionary<string, int>(StringComparer.Ordinal);
            int stale = 0, unnumbered = 0;
            foreach (var plate in plates)
            {
                // GetReportProperty fills raw by ref; the next line still guards against a null
                // value.
                string raw = string.Empty;
                plate.GetReportProperty("PART_POS", ref raw);
                // The stale test runs on the raw text, before cleaning.
                if ((raw ?? string.Empty).TrimEnd().EndsWith("(?)", StringComparison.Ordinal)) stale++;
                var cleaned = NumberingMarks.Clean(raw);
                if (cleaned.Length == 0 || NumberingMarks.IsPlaceholder(cleaned))
                {
                    // Several unnumbered plates must not share one file; the object
                    // id is unique.
                    unnumbered++;
                    // For example, an unmarked plate with ID 1234 gets the key "id1234". No other
                    // plate can share that key.
                    cleaned = "id" + plate.Identifier.ID.ToString(CultureInfo.InvariantCulture);
                }
                // Later plates with the same mark only raise the group's count. Build never
                // inspects their geometry.
                if (byMark.TryGetValue(cleaned, out int at)) groups[at].Plates.Add(plate);
                else
                {
                    byMark[cleaned] = groups.Count;
                    groups.Add((cleaned, new List<ContourPlate> { plate }));
                }
            }
            if (stale > 0)
                problems.Add($"Numbering is not up to date ({stale} plate mark(s) read with '(?)'): plates are grouped by their current marks, so " +
                             "different plates may share a file. Run numbering (obdedor_run_numbering) and export again.");
            if (unnumbered > 0)
                problems.Add($"{unnumbered} plate(s) have no part mark yet (not numbered): each is written as its own file named id<object id>.");

            // CreateDirectory also succeeds when the folder already exists.
            Directory.CreateDirectory(folder);
            var files = new List<PlateDxfFileDto>();

            foreach (var (mark, group) in groups)
            {
                var representative = group[0];
                try
                {
                    // When sanitising yields null, the representative's object id names the file
                    // instead.
                    string fileBase = OutputPathValidation.SanitizeFileName(mark)
                                      ?? "id" + representative.Identifier.ID.ToString(CultureInfo.InvariantCulture);
                    string fileName = fileBase + ".dxf";
                    string path = Path.Combine(folder, fileName);
                    // Only the first plate of the group is drawn. The group size becomes the
                    // Quantity text and field.
                    var (result, dxf) = Build(model, representative, mark, group.Count, path, includeText);
                    // UTF8Encoding(false) writes no byte order mark, and WriteAllText replaces any
                    // file already at that path.
                    File.WriteAllText(path, dxf, new System.Text.UTF8Encoding(false));
                    files.Add(result);
                }
                catch (Exception ex)
                {
                    // One bad plate must not abort a whole-model export.
                    skipped.Add(new PlateDxfSkippedDto(mark,
                        $"plate {representative.Identifier.GUID}: {ex.Message}"));
                    logger.LogWarning(ex, "obdedor_export(kind=plateDxf): mark {Mark} failed", mark);
                }
            }

            // This counts every file whose source is not "contour", so both "section" and
            // "contour-approximate" files are included.
            int fromSection = files.Count(f => f.OutlineSource != "contour");
            string message =
                $"{files.Count} DXF file(s) written for {plates.Count} plate(s) in {folder}: " +
                $"{files.Count - fromSection} from the model contour with exact arcs" +
                (fromSection > 0 ? $", {fromSection} from the as-built section (cut or unsupported chamfer; arcs as short lines, see notes)" : string.Empty) +
                $"; {files.Sum(f => f.Holes)} hole(s), {files.Sum(f => f.Slots)} of them slotted." +
                (skipped.Count > 0 ? $" {skipped.Count} skipped." : string.Empty);

            // Success is true once any file was written, even if other marks were skipped.
            return new PlateDxfExportResultDto(files.Count > 0, folder, message,
                plates.Count, files,
                skipped.Count == 0 ? null : skipped,
                problems.Count == 0 ? null : problems);
        });
    }

    /// <summary>One plate's proof and, when sound, its DXF text.</summary>
    private static (PlateDxfFileDto File, string Dxf) Build(Model model, ContourPlate plate, string mark,
        int quantity, string path, bool includeText)
    {
        // Notes collect every per-plate finding and end up in the file DTO, or as null when empty.
        var notes = new List<string>();
        var points = plate.Contour.ContourPoints.OfType<ContourPoint>().ToList();
        var contour = points.Select(p => new Vec3(p.X, p.Y, p.Z)).ToList();
        // Corners stay index-aligned with contour, one chamfer spec per contour point, as
        // PlateOutline2D.Build receives them together.
        var corners = points.Select(p => { var s = PlateCornerChamferOperations.Describe(p.Chamfer); return new CornerSpec(s.Type, s.X, s.Y); }).ToList();

        // ---- the solid first: when it can be read, the plate's plane is measured
        // from it rather than fitted to the contour ----
        Solid? solid = null;
        try
        {
            // An invalid solid is treated the same as no solid, so neither the measured plane nor
            // the section is used.
            solid = plate.GetSolid(Solid.SolidCreationTypeEnum.FITTED);
            if (solid != null && !solid.IsValid()) solid = null;
        }
        catch (Exception ex)
        {
            notes.Add("The plate's solid could not be read: " + ex.Message);
        }
        PlateThickness? measured = solid == null ? null : PartSectionOperations.MeasurePlate(plate, solid);
        // Without a measurement, the plane passes through the contour's centroid with the Newell
        // normal of the contour points.
        var plane = measured?.MidPlane ?? SectionGeometry.PlaneFromNormal(SectionGeometry.Centroid(contour),
            SectionGeometry.Newell(contour).Normalized());

        // Contour points are projected into the plane's 2D coordinates before the outline with its
        // corner chamfers is built.
        var outline = PlateOutline2D.Build(contour.Select(p => To2(plane, p)).ToList(), corners);
        notes.AddRange(outline.Problems.Select(p => "Outline: " + p));

        // ---- then the as-built section in that plane ----
        SectionCut? sc = null;
        // The section is cut only in a measured mid-plane, never in the Newell fallback plane.
        if (solid != null && measured != null)
        {
            try { sc = PartSectionOperations.Cut(solid, plane); }
            catch (Exception ex) { notes.Add("The as-built section could not be cut: " + ex.Message); }
        }
        // The section counts as confirmed only when it reports Complete and has at least one loop.
        bool trusted = sc is { Complete: true, Loops.Count: > 0 };
        if (sc != null && !trusted)
            notes.Add("The as-built section is not confirmed complete, so cuts were not checked." + sc.Warning);

        // Outer loops are sorted largest area first, so cut[0] is the main region when the section
        // is written.
        var cut = trusted ? sc!.Loops.Where(l => l.Role == "outer").OrderByDescending(l => l.Area).ToList() : new List<SectionLoop>();
        var innerCuts = trusted ? sc!.Loops.Where(l => l.Role == "hole").ToList() : new List<SectionLoop>();
        // The contour area needs at least three vertices; the absolute value makes it independent
        // of winding direction.
        double? contourArea = outline.Vertices.Count >= 3 ? Math.Abs(BulgePolyline.SignedArea(outline.Vertices)) : null;
        double? netArea = trusted ? CutVerification.Summarize(sc!.Loops).NetArea : null;

        var drawing = new PlateDxfDrawing();

        // ---- the edge: the contour when the as-built section confirms it, else the section ----
        bool contourTrusted = false;
        // The contour is compared with the section only when the outline is exact and the section
        // has exactly one outer region.
        if (outline.Exact && cut.Count == 1)
        {
            var loop = cut[0];
            // edgeDist is the worst distance of any section vertex from the contour polyline, arcs
            // included.
            double edgeDist = loop.Points2.Max(q => BulgePolyline.Distance(outline.Vertices, new P2(q.u, q.v)));
            // The area tolerance is the facet bound plus the larger of 2 mm2 and 0.1 percent of
            // the contour area. For example, an area of 200000 mm2 allows 200 mm2 plus the facet
            // bound.
            double tol = outline.FacetAreaBound + Math.Max(2.0, 0.001 * contourArea!.Value);
            int n = outline.Vertices.Count;
            // Missed counts contour vertices whose own bulge and whose previous vertex's bulge are
            // both zero and that have no section vertex within 0.5 mm. Vertices that touch an arc
            // are not tested.
            int missed = outline.Vertices.Where(
                (v, i) => Math.Abs(v.Bulge) < 1e-12 && Math.Abs(outline.Vertices[(i - 1 + n) % n].Bulge) < 1e-12 &&
                          !loop.Points2.Any(q => (new P2(q.u, q.v) - v.P).Length <= OnOutlineMm)).Count();
            // All three checks must pass: every section vertex lies on the contour, no corner is
            // missed, and the areas agree within the tolerance.
            contourTrusted = edgeDist <= OnOutlineMm && missed == 0 && Math.Abs(loop.Area - contourArea!.Value) <= tol;
            if (missed > 0) notes.Add($"{missed} corner(s) of the contour outline have no matching corner in the as-built section.");
            if (!contourTrusted)
                notes.Add(FormattableString.Invariant($"The as-built outline differs from the contour (a section vertex lies {edgeDist:0.##} mm off it; areas {loop.Area:0} against {contourArea:0} mm2, faceting explains {tol:0}): a cut or fitting changes the edge, so the section was written."));
        }
        else if (cut.Count > 1)
            notes.Add($"The as-built section has {cut.Count} separate regions (the plate is cut through); all are written from the section.");

        string outlineSource;
        // The contour is written when it is exact and either matched the section or there is no
        // confirmed section to check it against. A confirmed section is used next, and the inexact
        // contour is the last resort.
        if (outline.Exact && (contourTrusted || !trusted))
        {
            outlineSource = "contour";
            drawing.Outer = outline.Vertices;
        }
        else if (trusted)
        {
            outlineSource = "section";
            drawing.Outer = Straight(cut[0]);
            // When the plate is cut through, the extra outer regions go into the inner list, so
            // they are drawn as extra loops.
            foreach (var extra in cut.Skip(1)) drawing.Inner.Add(Straight(extra));
        }
        else
        {
            outlineSource = "contour-approximate";
            drawing.Outer = outline.Vertices;
            notes.Add("Neither an exact outline nor the as-built section was available: corners with unsupported chamfers are drawn sharp.");
        }

        // The section's hole loops are added in every branch, including when the contour supplies
        // the outer edge.
        foreach (var ic in innerCuts) drawing.Inner.Add(Straight(ic));
        if (innerCuts.Count > 0) notes.Add($"{innerCuts.Count} inner cut(s) from the as-built section (layer CONTOUR_INNER); their arcs are short lines.");

        var (holes, slots) = AddHoles(model, plate, plane, drawing, notes);

        // Safe turns a failing property read into null, so a missing profile or material does not
        // fail the plate.
        string? profile = Safe(() => plate.Profile.ProfileString);
        string? material = Safe(() => plate.Material.MaterialString);
        // Thickness comes only from the solid measurement; without it, the text falls back to the
        // profile string.
        double? thickness = measured == null ? null : Math.Round(measured.Thickness, 2);

        if (includeText)
        {
            drawing.Text.Add("Mark: " + mark);
            drawing.Text.Add("Quantity: " + quantity.ToString(CultureInfo.InvariantCulture));
            drawing.Text.Add("Material: " + (material ?? "?"));
            drawing.Text.Add("Thickness: " + (thickness?.ToString("0.##", CultureInfo.InvariantCulture) ?? profile ?? "?"));
        }

        // Normalize runs after the outline, cuts, holes and text are all in the drawing. Its
        // larger extent becomes Width and its smaller one Length.
        var (sizeX, sizeY) = drawing.Normalize();

        var result = new PlateDxfFileDto(
            Mark: mark,
            File: path,
            Quantity: quantity,
            Guid: plate.Identifier.GUID.ToString(),
            Id: plate.Identifier.ID,
            Profile: profile,
            Material: material,
            Thickness: thickness,
            Width: Math.Round(Math.Max(sizeX, sizeY), 2),
            Length: Math.Round(Math.Min(sizeX, sizeY), 2),
            OutlineSource: outlineSource,
            Arcs: outlineSource == "contour" ? outline.Arcs : 0,
            Holes: holes,
            Slots: slots,
            CutLoops: drawing.Inner.Count,
            AreaExact: contourArea == null ? null : Math.Round(contourArea.Value, 1),
            AreaSection: netArea == null ? null : Math.Round(netArea.Value, 1),
            Notes: notes.Count == 0 ? null : notes);

        return (result, PlateDxfWriter.Write(drawing, 5.0));
    }

    /// <summary>
    /// Draws the holes of the plate's bolt groups. A round hole is bolt size + tolerance.
    /// A slot runs along the larger of <c>SlottedHoleX/Y</c>. <c>RotateSlots</c> turns the
    /// slots by 90 degrees in the odd or even parts along the bolt axis. Returns the hole
    /// and slot counts.
    /// </summary>
    private static (int Holes, int Slots) AddHoles(Model model, ContourPlate plate, SectionPlane plane,
        PlateDxfDrawing drawing, List<string> notes)
    {
        // Seen holds bolt group ids, so a group that the enumerator returns more than once is
        // drawn only once.
        var groups = new List<BoltGroup>();
        var seen = new HashSet<int>();
        var e = plate.GetBolts();
        while (e != null && e.MoveNext())
            if (e.Current is BoltGroup bg && seen.Add(bg.Identifier.ID)) groups.Add(bg);

        int slottedCount = 0;

        foreach (var g in groups)
        {
            string label = $"Bolt group {g.Identifier.ID}";
            try
            {
                // Each failed step for a group adds a note and moves on to the next group rather
                // than aborting the plate.
                var positions = DetailOperations.ReadPositions(g);
                if (positions == null || positions.Count == 0)
                {
                    notes.Add(label + ": its bolt positions could not be read; its holes are missing.");
                    continue;
                }
                if (g.HoleType == BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_NONE)
                {
                    notes.Add(label + ": hole type none, no holes.");
                    continue;
                }

                var spacing = positions.Select(SolidProbe.ToVec3).ToList();
                var distX = new List<double>();
                var distY = new List<double>();
                // Only a BoltArray supplies distance lists; any other group passes empty lists to
                // DeriveFrame.
                if (g is BoltArray ba)
                {
                    distX = BoltLayoutEditOperations.Distances(ba.GetBoltDistXCount(), ba.GetBoltDistX);
                    distY = BoltLayoutEditOperations.Distances(ba.GetBoltDistYCount(), ba.GetBoltDistY);
                }
                var first = SolidProbe.ToVec3(g.FirstPosition);
                var second = SolidProbe.ToVec3(g.SecondPosition);
                BoltFrame? frame = null;
                // A failed frame derivation leaves frame null. The axis then falls back to the
                // plate's normal, and slot rotation cannot be resolved.
                try { frame = BoltLayoutEditOperations.DeriveFrame(model, g, first, second, spacing, distX, distY); }
                catch (Exception) { }
                var axis = frame?.Axis ?? plane.Normal;

                // A bolt axis lying in the plate's plane gives no holes in this drawing.
                double d = axis.Dot(plane.Normal);
                // d is the divisor in the intersection below, so an axis nearly in the plane is
                // rejected here before it could blow up the hit point.
                if (Math.Abs(d) < 0.05)
                {
                    notes.Add(label + ": its bolt axis lies in the plate's plane; no holes drawn.");
                    continue;
                }

                // Bolts that miss the plate leave no hole in it.
                var boltHits = DetailOperations.BoltHitsPerPart(positions, new[] { (Part)plate }, new Vector(axis.X, axis.Y, axis.Z), 5000.0);
                // Missed positions are taken only from a measured result; an unknown result draws
                // every bolt.
                bool measured = boltHits.Count > 0 && !boltHits[0].Unknown;
                if (boltHits.Count == 0 || boltHits[0].Unknown)
                    notes.Add($"{label}: whether its bolts pass the plate could not be measured; all {positions.Count} holes drawn.");
                var missed = measured ? boltHits[0].Missed : Array.Empty<Point>();
                // For example, bolt size 16 with tolerance 2 gives 18, the value written as the
                // hole size.
                double radius = g.BoltSize + g.Tolerance;

                var along = (second - first).Normalized();
                var cross = axis.Cross(along).Normalized();
                double slotX = g.HoleType == BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_SLOTTED ? g.SlottedHoleX : 0.0;
                double slotY = g.HoleType == BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_SLOTTED ? g.SlottedHoleY : 0.0;
                // For example, SlottedHoleX 20 and SlottedHoleY 0 give a 20 mm slot along the
                // first-to-second direction, while X 0 and Y 30 give 30 mm along cross. Ties go to
                // along.
                double length = Math.Max(slotX, slotY);               // 0 for a round hole
                Vec3 lengthAxis = slotX >= slotY ? along : cross;     // larger dimension = slot length
                // lengthDir2 is the slot direction projected into the plate's 2D coordinates; its
                // length shrinks as the direction tilts toward the plate normal.
                var lengthDir2 = To2(plane, plane.Origin + lengthAxis) - To2(plane, plane.Origin);
                if (length > 0 && slotX > 0 && slotY > 0)
                    notes.Add(FormattableString.Invariant($"{label}: slotted both ways ({slotX:0.#} x {slotY:0.#}); drawn as one slot {length:0.#} longer along the larger."));
                // A projected direction shorter than 0.5 mm per unit length cannot orient a slot,
                // so the holes fall back to round.
                if (length > 0 && lengthDir2.Length < OnOutlineMm)
                {
                    notes.Add(label + ": its slot direction is steep to the plate; drawn as round holes.");
                    length = 0;
                }

                // RotateSlots turns the slots in the odd or even parts, counted
                // along the bolt axis.
                if (length > 0)
                {
                    bool turned = false;
                    string rotateNote = string.Empty;
                    if (g.RotateSlots != BoltGroup.BoltRotateSlotsEnum.ROTATE_SLOTS_OFF)
                    {
                        // The part index is read only when the frame exists and knows its Y sign;
                        // otherwise the note asks for a comparison with the NC output.
                        int? n = frame != null && frame.YSignKnown ? PartIndexAlongAxis(g, plate, positions[0], axis) : null;
                        if (n.HasValue)
                        {
                            int index = n.Value;
                            // ROTATE_SLOTS_ODD turns parts 1, 3, 5 and so on, and any other active
                            // setting turns parts 2, 4 and so on. For example, part 2 with
                            // ROTATE_SLOTS_EVEN is turned.
                            turned = g.RotateSlots == BoltGroup.BoltRotateSlotsEnum.ROTATE_SLOTS_ODD
                                ? index % 2 == 1
                                : index % 2 == 0;
                            rotateNote = $" This plate is part {index} along the bolt axis, so RotateSlots {g.RotateSlots} {(turned ? "turns its slots 90 degrees" : "leaves them")}.";
                            if (turned)
                            {
                                // 90 degrees to the slot's own direction in the plate
                                var turnedDir = slotX >= slotY ? cross : along;
                                var dir2 = To2(plane, plane.Origin + turnedDir) - To2(plane, plane.Origin);
                                // If the turned direction projects too short, the slot keeps its
                                // unturned direction.
                                if (dir2.Length >= OnOutlineMm) lengthDir2 = dir2;
                            }
                        }
                        else
                            rotateNote = $" RotateSlots {g.RotateSlots} turns the slots in every other part, but this plate's place along the bolt could not be read: compare with Tekla's NC.";
                    }
                    notes.Add(FormattableString.Invariant($"{label}: slots {length:0.#} mm longer than the {radius:0.#} mm hole, along the group's {(turned ? slotX >= slotY ? "Y" : "X" : slotX >= slotY ? "X (first to second point)" : "Y")} axis.") + rotateNote);
                }
                if (g.HoleType == BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_OVERSIZED)
                    notes.Add(FormattableString.Invariant($"{label}: oversized holes drawn at bolt + tolerance ({radius:0.#} mm), as Tekla's own NC writes them (live 2026-10-09: 18 at tolerance 2, 22 at 6 for M16)."));
                if (g.HoleType == BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_TAP)
                    notes.Add(FormattableString.Invariant($"{label}: tapped holes drawn at bolt + tolerance ({radius:0.#} mm); the tap drill size is the shop's."));
                if (Math.Abs(g.SlotOffsetX) > 1e-6 || Math.Abs(g.SlotOffsetY) > 1e-6)
                    notes.Add(FormattableString.Invariant($"{label}: slot offsets ({g.SlotOffsetX:0.#}, {g.SlotOffsetY:0.#}) are not applied; slots are centred on the bolts."));
                // This note is written only for slotted holes, and only when at least one of the
                // Hole1..5 flags is false.
                if (!g.Hole1 || !g.Hole2 || !g.Hole3 || !g.Hole4 || !g.Hole5)
                    if (length > 0)
                        notes.Add($"{label}: the special hole applies to some parts only (Hole1..5 = {g.Hole1}, {g.Hole2}, {g.Hole3}, {g.Hole4}, {g.Hole5}); drawn slotted here regardless.");

                foreach (var p in positions)
                {
                    // Missed bolts are matched by coordinates within 1e-6, so they must be the
                    // same points that were passed to BoltHitsPerPart.
                    if (missed.Any(m => Math.Abs(m.X - p.X) < 1e-6 && Math.Abs(m.Y - p.Y) < 1e-6 && Math.Abs(m.Z - p.Z) < 1e-6))
                        continue; // this bolt misses the plate: no hole in its drawing
                    var hole = SolidProbe.ToVec3(p);
                    // Ray-plane intersection with t = ((origin - hole) · normal) / d. For example,
                    // with the axis equal to the normal and the bolt 10 mm above the plane, t is
                    // -10 and the hit lies on the plane.
                    var hit = hole + axis * ((plane.Origin - hole).Dot(plane.Normal) / d);
                    var centre = To2(plane, hit);
                    // Centres within 0.1 mm of an existing hole are skipped, so bolts in line
                    // along the axis, or overlapping groups, give one hole.
                    if (drawing.Holes.Any(h => (h.Centre - centre).Length < 0.1)) continue;
                    drawing.Holes.Add(new DxfHole(centre, radius, lengthDir2.Unit(), length));
                    if (length > 0) slottedCount++;
                }
            }
            catch (Exception ex)
            {
                notes.Add(label + ": " + ex.Message + "; its holes may be missing.");
            }
        }
        // The hole count includes every hole in the drawing, while the slot count includes only
        // slotted holes that were actually added.
        return (drawing.Holes.Count, slottedCount);
    }

    /// <summary>
    /// The plate's 1-based place among the group's bolted parts, ordered by each part's
    /// nearest solid hit along the bolt axis. Returns null when the plate is not found
    /// or the parts cannot be read.
    /// </summary>
    private static int? PartIndexAlongAxis(BoltGroup g, ContourPlate plate, Point bolt, Vec3 axis)
    {
        try
        {
            var bolted = new List<Part>();
            // Bolted parts come from both main parts plus any other parts, deduplicated by id; a
            // non-ArrayList result adds no other parts.
            foreach (var o in new object?[] { g.PartToBoltTo, g.PartToBeBolted }
                .Concat((g.GetOtherPartsToBolt() as System.Collections.ArrayList)?.OfType<object>() ?? Array.Empty<object>()))
                if (o is Part p && bolted.All(q => q.Identifier.ID != p.Identifier.ID)) bolted.Add(p);

            var p0 = SolidProbe.ToVec3(bolt);
            // Each part's solid is probed along a 10000 mm segment centred on the bolt, 5000 mm
            // either way.
            const double Span = 5000; // far past any bolted plate, either way along the axis
            var ranked = new List<(int Id, double NearestMm)>();
            foreach (var p in bolted)
            {
                var hits = SolidProbe.Hits(p.GetSolid(), SolidProbe.ToPoint(p0 - axis * Span), SolidProbe.ToPoint(p0 + axis * Span));
                if (hits != null && hits.Count > 0)
                    ranked.Add((p.Identifier.ID, hits.Min(h => (SolidProbe.ToVec3(h) - p0).Dot(axis))));
            }
            // For example, parts whose nearest hits lie at -12, -2 and 8 mm rank 1, 2 and 3, so
            // the plate at -2 returns 2.
            int index = ranked.OrderBy(a => a.NearestMm).Select(a => a.Id).ToList().IndexOf(plate.Identifier.ID);
            return index < 0 ? null : index + 1;
        }
        catch (Exception)
        {
            // Any failure gives null, which the caller treats as an unknown place along the bolt.
            return null;
        }
    }

    /// <summary>
    /// Wraps the plane's (u, v) tuple into a P2 so that projected points can be subtracted and
    /// measured.
    /// </summary>
    private static P2 To2(SectionPlane plane, Vec3 p)
    {
        var (u2, v2) = plane.To2D(p);
        return new P2(u2, v2);
    }

    /// <summary>A section loop as vertices with no bulge: the section cut is straight everywhere.</summary>
    private static List<BulgeVertex> Straight(SectionLoop loop)
        => loop.Points2.Select(q => new BulgeVertex(new P2(q.u, q.v), 0)).ToList();

    /// <summary>
    /// Any exception thrown by the read yields null instead of propagating.
    /// </summary>
    private static string? Safe(Func<string?> read)
    {
        try { return read(); } catch (Exception) { return null; }
    }
}
