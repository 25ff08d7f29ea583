using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using BaseWeldT = Tekla.Structures.Model.BaseWeld;
using BoltGroupT = Tekla.Structures.Model.BoltGroup;
using Vector = Tekla.Structures.Geometry3d.Vector;

namespace TeklaMcpServer.Services;

/// <summary>
/// Core logic and validation for creating standard details: bolt arrays,
/// welds and plane cuts/fittings.
///
/// Everything is validated before Tekla is touched, and each created object
/// is read back and (optionally) committed with a clear message.
/// </summary>
public static class DetailOperations
{
    // ------------------------------------------------------------------
    // Bolt groups
    // ------------------------------------------------------------------

    /// <summary>
    /// Creates a bolt group between two parts (Tekla BoltArray).
    /// </summary>
    public static CreateDetailResultDto CreateBoltGroup(
        Model model, BoltSpec spec, bool dryRun,
        bool commit, string? commitMessage, ILogger logger)
        => CreateBoltGroupCore(model, spec, dryRun, commit, commitMessage, logger).Result;

    /// <summary>
    /// Creates the bolt group and reads back where Tekla put each bolt, so
    /// the caller can check the pattern against the model.
    /// </summary>
    public static CreateBoltGroupResultDto CreateBoltGroupWithLayout(
        Model model, BoltSpec spec, bool dryRun,
        bool commit, string? commitMessage, ILogger logger)
    {
        var (result, layout) = CreateBoltGroupCore(model, spec, dryRun, commit, commitMessage, logger);
        return CreateBoltGroupResultDto.From(result, layout);
    }

    private static (CreateDetailResultDto Result, BoltLayoutDto Layout) CreateBoltGroupCore(
        Model model, BoltSpec spec, bool dryRun,
        bool commit, string? commitMessage, ILogger logger)
        => GlobalPlane.Run(model, () =>
        {
            // A bolt name from the wrong standard would be replaced by Tekla's
            // default, leaving the group on a standard you did not choose.
            spec = spec with { Standard = BoltCatalogCheck.Require(spec.Standard, spec.Size, "boltStandard") };

            var pts = GridOperations.Resolve(model, new[] { spec.FirstPoint, spec.SecondPoint });
            var issues = pts.Select((p, i) => p.Error == null ? null
                : (i == 0 ? "firstPoint" : "secondPoint") + ": " + p.Error).Where(e => e != null).ToList();
            if (issues.Count > 0)
                throw new ModelEditValidationException(string.Join(" | ", issues!));
            var first = pts[0].Point!;
            var second = pts[1].Point!;
            // The two points are used as a direction, so they must be at least 1 mm apart. Points
            // closer than that leave no usable bolt-line direction.
            if (ModelEditValidation.Distance(first, second) < 1.0)
                throw new ModelEditValidationException(
                    "firstPoint and secondPoint must be at least 1 mm apart; they set the bolt group's direction.");

            var axisV = spec.BoltDirection;
            var axis = new Vec3(axisV.X, axisV.Y, axisV.Z);
            // The two points set the direction the bolts are laid out in: their X
            // direction must cross the bolt axis (a perpendicular of it).
            var layoutX = BoltLayout.SquareX(Vec3.From(first), Vec3.From(second), axis);
            // SquareX returns null, or a length under 1 mm, when firstPoint -> secondPoint has
            // almost no part across boltDirection. In that case there is no X direction to lay the
            // rows along.
            if (layoutX == null || layoutX.Value.Item2 < 1.0)
                throw new ModelEditValidationException(
                    "firstPoint -> secondPoint runs along boltDirection. The two points set the direction bolts are laid out in, " +
                    "which must cross the bolt axis: e.g. for bolts along Y through a web, put the points apart along X or Z.");
            // batten is the length of the bolt line after it is squared to the axis. It becomes
            // SecondPosition's X in the local plane, which is built with its origin on the line.
            var (xUnit, batten) = layoutX.Value;
            var yUnit = BoltLayout.YAxis(axis, xUnit);
            var rowsFrom = spec.RowsFromFirstPoint ? "firstPoint" : "centre";
            // The line is moved along +Y so the first row lands where rowsFrom says it should.
            // Tekla itself still centres the Y spacings about the given line.
            var lineShift = BoltLayout.LineShift(spec.SpacingY, rowsFrom);
            var ln1 = Vec3.From(first) + yUnit * lineShift;
            var ln2 = Vec3.From(second) + yUnit * lineShift;
            // This polyline is the shifted line. It is the line handed to Tekla, returned to the
            // caller and used as the transformation-plane origin, so all three must stay the same.
            var polyline = new[] { ln1.ToPoint(), ln2.ToPoint() };
            // Where the bolts will be, as the geometry says. The real insert
            // reads them back and compares, because the default position and
            // the bolt standard can overrule the rule.
            var planned = BoltLayout.Positions(ln1, xUnit, yUnit, spec.SpacingX, spec.SpacingY);

            // The order matters: index 0 is the part to be bolted, index 1 is the part bolted to,
            // and the other parts follow. The insert below reads parts[0], parts[1] and Skip(2) by
            // these positions.
            var parts = new List<Part>();
            foreach (var (guid, role) in new[] { (spec.PartToBeBolted, "partToBeBolted"),
                                                 (spec.PartToBoltTo, "partToBoltTo") }
                                         .Concat(spec.OtherParts.Select((g, i) => (g, $"otherParts[{i}]"))))
                parts.Add(RequirePart(model, guid, role));

            // axisVec is the direction of the bolt shafts. The hit checks test along it, and it
            // forms the transformation plane's Y axis as boltDirection x X.
            var axisVec = new Vector(axisV.X, axisV.Y, axisV.Z);

            var layoutNote = LayoutNote(spec.SpacingY, rowsFrom);

            if (dryRun)
            {
                var dryChecks = new List<string> { layoutNote };
                // The planned points assume the default position; a different
                // position can move the real bolts, which the real insert reports.
                if (!IsDefaultPosition(spec.Position))
                    dryChecks.Add("The planned positions assume the default position (plane MIDDLE, no offsets); this call changes it, so the real bolts may differ. The result of the real insert reports where Tekla put them.");
                if (spec.Holes is not null)
                {
                    dryChecks.Add(spec.Holes.Describe());
                    if (spec.Holes.BoltsIncluded == false)
                        dryChecks.Add("holes.boltsIncluded=false: holes only. bolt, nut1, nut2 and washer1-3 are switched off.");
                }
                // Every planned bolt position, so the bolts are checked against
                // the parts before the real insert.
                dryChecks.AddRange(CheckBoltHits(
                    planned.Select(p => new Tekla.Structures.Geometry3d.Point(p.X, p.Y, p.Z)).ToList(),
                    parts, axisVec, hint: "Move firstPoint/secondPoint, change spacingY/rowsFrom or boltDirection."));
                // The dry run counts every check line that starts with "WARNING", for example a
                // bolt missing a part. The message then tells the caller not to insert the group
                // as it is.
                var batteningDry = dryChecks.Count(c => c.StartsWith("WARNING", StringComparison.Ordinal));
                // The row and column counts come from the spacing lists. Three values in spacingY
                // give four rows, because each spacing adds one more row or column.
                var rowCount = BoltLayout.Offsets(spec.SpacingY).Count;
                var colCount = BoltLayout.Offsets(spec.SpacingX).Count;
                var dryMessage = $"DRY RUN: a {spec.Standard} M{spec.Size:0.#} bolt group of {DetailSpecs.BoltCount(planned.Count)} " +
                                 $"({colCount} per row x {rowCount} row{(rowCount == 1 ? "" : "s")}) would be created." +
                    (batteningDry > 0 ? $" {batteningDry} WARNING(s) in checks: do not insert it as it is." : "");
                return (new CreateDetailResultDto(ModelEditValidation.Summarize(1, 1, true, commit, null, true), true, dryMessage,
                    "BoltArray", null, null, polyline, null, dryChecks), MakeLayout(rowsFrom, spec, xUnit, yUnit, planned, "planned"));
            }

            // This is only checked on a real insert, so a dry run still works while a macro is
            // running.
            MacroGuard.ThrowIfMacroRunning();

            var ba = new Tekla.Structures.Model.BoltArray
            {
                PartToBeBolted = parts[0],
                PartToBoltTo = parts[1],
                FirstPosition = new Tekla.Structures.Geometry3d.Point(0.0, 0.0, 0.0),
                SecondPosition = new Tekla.Structures.Geometry3d.Point(batten, 0.0, 0.0),
                BoltStandard = spec.Standard,
                BoltSize = spec.Size,
                BoltType = spec.BoltType == "workshop"
                    ? BoltGroupT.BoltTypeEnum.BOLT_TYPE_WORKSHOP
                    : BoltGroupT.BoltTypeEnum.BOLT_TYPE_SITE,
                Tolerance = spec.Tolerance,
                CutLength = spec.CutLength,
                ExtraLength = spec.ExtraLength,
                Bolt = spec.Bolt,
                Nut1 = spec.Nut1,
                Nut2 = spec.Nut2,
                Washer1 = spec.Washer1,
                Washer2 = spec.Washer2,
                Washer3 = spec.Washer3,
                // Holes defaults on, as Tekla's BoltArray does.
                Hole1 = true,
                Hole2 = true,
                Hole3 = true,
                Hole4 = true,
                Hole5 = true,
            };
            // The per-hole switches replace Hole1..Hole5 above.
            if (spec.Holes is not null)
                BoltHoleMapping.Apply(ba, spec.Holes);

            if (spec.ThreadInMaterial is { } tim)
                ba.ThreadInMaterial = tim
                    ? BoltGroupT.BoltThreadInMaterialEnum.BOLT_THREAD_IN_MATERIAL_YES
                    : BoltGroupT.BoltThreadInMaterialEnum.BOLT_THREAD_IN_MATERIAL_NO;

            // Enum.Parse is case-sensitive here and throws on a name that is not in the enum. The
            // insert is then abandoned before it starts.
            ba.Position.Plane = (Position.PlaneEnum)Enum.Parse(typeof(Position.PlaneEnum), spec.Position.Plane);
            ba.Position.Rotation = (Position.RotationEnum)Enum.Parse(typeof(Position.RotationEnum), spec.Position.Rotation);
            ba.Position.Depth = (Position.DepthEnum)Enum.Parse(typeof(Position.DepthEnum), spec.Position.Depth);
            ba.Position.PlaneOffset = spec.Position.PlaneOffset;
            ba.Position.RotationOffset = spec.Position.RotationOffset;
            ba.Position.DepthOffset = spec.Position.DepthOffset;

            // Parts after the first two are also clamped by the bolt group. Duplicates are left to
            // Tekla here and only removed for the hit check.
            foreach (var other in parts.Skip(2))
                ba.AddOtherPartToBolt(other);

            // Bolt spacings along X and Y
            foreach (var d in spec.SpacingX) ba.AddBoltDistX(d);
            foreach (var d in spec.SpacingY) ba.AddBoltDistY(d);

            // FirstPosition/SecondPosition are given in a plane on the bolt
            // line: origin at its first point, X along the line.
            var wph = model.GetWorkPlaneHandler();
            var xVec = new Vector(xUnit.X, xUnit.Y, xUnit.Z);
            // The local plane has its origin at the shifted first line point, X along xUnit, and Y
            // = axis x X. FirstPosition (0,0,0) and SecondPosition (batten,0,0) therefore sit
            // exactly on the planned line.
            var tp = new Tekla.Structures.Model.TransformationPlane(PartFactory.ToPoint(polyline[0]), xVec, Vector.Cross(axisVec, xVec));
            bool inserted;
            string message;
            try
            {
                // The plane must be current before Insert. Tekla reads FirstPosition and
                // SecondPosition in the current plane.
                wph.SetCurrentTransformationPlane(tp);
                inserted = ba.Insert();
                message = inserted ? "BoltArray created." : "Tekla rejected the BoltArray (Insert returned false). Check the parts, bolt standard and size.";
            }
            catch (Exception ex)
            {
                inserted = false;
                message = "Insert threw: " + ex.Message;
            }
            finally
            {
                // The global plane is restored even if Insert throws. Without this, later reads
                // and inserts would use the bolt-line plane.
                wph.SetCurrentTransformationPlane(new Tekla.Structures.Model.TransformationPlane());
            }

            var checks = new List<string>();
            BoltLayoutDto? actualLayout = null;
            // Read-back is done only after a real insert. A failed insert has no positions or
            // settings to compare.
            if (inserted)
            {
                checks.Add(layoutNote);
                if (spec.Holes is not null)
                    checks.Add(spec.Holes.Describe() +
                               (spec.Holes.BoltsIncluded == false ? " Holes only: bolt, nuts and washers are off." : string.Empty));
                // The positions are read in the global plane restored above, which is the same
                // frame as `planned`.
                var actual = ReadPositions(ba);
                checks.AddRange(CheckBoltHits(actual, parts, axisVec,
                    "Move firstPoint/secondPoint, change spacingY/rowsFrom or boltDirection."));
                checks.Add(CompareLayout(planned, actual));
                // If the positions could not be read, the layout falls back to the plan and is
                // marked "planned", so the caller can tell the two apart.
                actualLayout = MakeLayout(rowsFrom, spec, xUnit, yUnit,
                    actual is { Count: > 0 } ? actual.Select(p => new Vec3(p.X, p.Y, p.Z)).ToList() : planned,
                    actual is { Count: > 0 } ? "read back" : "planned");
                checks.AddRange(ReadBackSettings(model, ba, spec));
            }

            return (Finish(model, ba, inserted, message, "BoltArray", polyline, commit, commitMessage, logger,
                FormattableString.Invariant($"standard={spec.Standard} size={spec.Size} x=[{string.Join(" ", spec.SpacingX)}] y=[{string.Join(" ", spec.SpacingY)}] rowsFrom={rowsFrom} ") +
                FormattableString.Invariant($"axis=({axisV.X:0.###},{axisV.Y:0.###},{axisV.Z:0.###}) parts={spec.PartToBeBolted},{spec.PartToBoltTo}"), null, checks), actualLayout);
        });

    /// <summary>
    /// Offsets smaller than 1e-9 count as zero, to absorb floating-point noise. Rotation and Depth
    /// are not compared.
    /// </summary>
    private static bool IsDefaultPosition(PartPositionDto p) =>
        string.Equals(p.Plane, "MIDDLE", StringComparison.OrdinalIgnoreCase) &&
        Math.Abs(p.PlaneOffset) < 1e-9 && Math.Abs(p.RotationOffset) < 1e-9 && Math.Abs(p.DepthOffset) < 1e-9;

    /// <summary>What Tekla does with a bolt group's spacing-Y: centres it about the line, or keeps the first row on the firstPoint-secondPoint line.</summary>
    internal static string LayoutNote(IReadOnlyList<double> spacingY, string rowsFrom)
    {
        // When there is exactly one row, the spacing list has no entries to spread, so the row
        // sits on the line.
        var rows = BoltLayout.RowOffsetsFromGivenLine(spacingY, rowsFrom);
        if (rows.Count == 1) return "One row, on the firstPoint-secondPoint line.";
        var listed = string.Join(", ", rows.Select(r => r.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));
        return rowsFrom == "firstPoint"
            ? $"Rows lie at {listed} mm along +Y from the firstPoint-secondPoint line (rowsFrom=firstPoint: the first row is on the line). +Y = boltDirection x X."
            : $"Rows lie at {listed} mm along +Y from the firstPoint-secondPoint line: Tekla CENTRES the Y spacings on that line (rowsFrom=centre). +Y = boltDirection x X.";
    }

    private static BoltLayoutDto MakeLayout(string rowsFrom, BoltSpec spec, Vec3 xUnit, Vec3 yUnit,
        IReadOnlyList<Vec3> positions, string source) => new(
            RowsFrom: rowsFrom,
            YExtent: Math.Round(BoltLayout.Extent(spec.SpacingY), 3),
            RowOffsetsFromLine: BoltLayout.RowOffsetsFromGivenLine(spec.SpacingY, rowsFrom).Select(o => Math.Round(o, 3)).ToList(),
            XDirection: xUnit.ToVector(),
            YDirection: yUnit.ToVector(),
            BoltCount: positions.Count,
            BoltPositions: positions.Select(p => p.ToPoint()).ToList(),
            Source: source);

    /// <summary>
    /// Positions are matched within 1 mm. If the plan and the model differ in bolt count, that is
    /// reported instead of a distance.
    /// </summary>
    private static string CompareLayout(IReadOnlyList<Vec3> planned, IReadOnlyList<Tekla.Structures.Geometry3d.Point>? actual)
    {
        // A null or empty read is reported as "not compared" rather than as a mismatch.
        if (actual is not { Count: > 0 })
            return "The bolt layout was not compared with the plan: the bolt positions could not be read.";
        var (same, compared, total, worst) = BoltLayout.Match(planned, actual.Select(p => new Vec3(p.X, p.Y, p.Z)).ToList(), 1.0);
        if (same)
            return FormattableString.Invariant($"The bolts are where the plan put them ({DetailSpecs.BoltCount(total)}, largest difference {worst:0.##} mm).");
        // compared == total means the counts agreed, so only the positions moved. Otherwise the
        // counts themselves differ.
        return compared == total
            ? FormattableString.Invariant($"WARNING: Tekla's bolts differ from the plan by up to {worst:0.#} mm, so the rows are not laid out as the centring rule predicts ") +
              "(a position setting or the bolt standard?). The positions in layout are what Tekla built."
            : $"WARNING: the plan has {DetailSpecs.BoltCount(compared)} but Tekla built {total}. The positions in layout are what Tekla built.";
    }

    /// <summary>
    /// Reads the inserted bolt group back and warns about every setting that
    /// Tekla stored differently from what was asked.
    /// </summary>
    private static List<string> ReadBackSettings(Model model, Tekla.Structures.Model.BoltArray inserted, BoltSpec spec)
    {
        var warnings = new List<string>();

        void Number(string name, double asked, double actual)
        {
            // The tolerance is 0.001 mm, so round-off in the stored doubles does not raise
            // warnings.
            if (Math.Abs(asked - actual) > 0.001)
                warnings.Add(FormattableString.Invariant($"WARNING: {name} was set to {asked:0.###} but Tekla stored {actual:0.###}."));
        }

        void Flag(string name, bool asked, bool actual)
        {
            if (asked != actual)
                warnings.Add("WARNING: " + name + " was set to " + (asked ? "true" : "false") + " but Tekla stored " +
                             (actual ? "true" : "false") + " (the bolt standard may decide it).");
        }

        try
        {
            // The group is selected fresh by Identifier, so the values checked are the ones Tekla
            // stored, not the ones set on the local object.
            if (model.SelectModelObject(inserted.Identifier) is not BoltGroupT stored)
            {
                warnings.Add("WARNING: the bolt group could not be read back, so its nut, washer, tolerance and length settings are unconfirmed.");
                return warnings;
            }
            Number("tolerance", spec.Tolerance, stored.Tolerance);
            Number("cutLength", spec.CutLength, stored.CutLength);
            Number("extraLength", spec.ExtraLength, stored.ExtraLength);
            Flag("bolt", spec.Bolt, stored.Bolt);
            Flag("nut1", spec.Nut1, stored.Nut1);
            Flag("nut2", spec.Nut2, stored.Nut2);
            Flag("washer1", spec.Washer1, stored.Washer1);
            Flag("washer2", spec.Washer2, stored.Washer2);
            Flag("washer3", spec.Washer3, stored.Washer3);
            // This flag is compared only when it was asked for. Otherwise Tekla's default stands
            // and there is nothing to check it against.
            if (spec.ThreadInMaterial is { } thread)
                Flag("threadInMaterial", thread,
                    stored.ThreadInMaterial == BoltGroupT.BoltThreadInMaterialEnum.BOLT_THREAD_IN_MATERIAL_YES);
            if (spec.Holes is not null)
                warnings.AddRange(BoltHoleMapping.Compare(stored, spec.Holes));
        }
        catch (Exception ex)
        {
            warnings.Add("WARNING: the bolt group's settings could not be read back (" + ex.Message + ").");
        }
        return warnings;
    }

    // ------------------------------------------------------------------
    // Welds (s15b)
    // ------------------------------------------------------------------

    public static CreateDetailResultDto CreateWeld(
        Model model, WeldSpec spec, bool dryRun,
        bool commit, string? commitMessage, ILogger logger)
        => GlobalPlane.Run(model, () =>
        {
            var main = RequirePart(model, spec.MainPart, "mainPart");
            var secondary = RequirePart(model, spec.SecondaryPart, "secondaryPart");

            // With along points given, the weld is a polygon weld through those points. The
            // contact measure and nearPoint below apply only to a plain weld.
            if (spec.Along is not null)
                return CreatePolygonWeld(model, spec, main, secondary, dryRun, commit, commitMessage, logger);

            var checks = new List<string>();
            // This runs on a dry run as well, so missing contact is reported before anything is
            // inserted.
            var contact = MeasureContact(main, secondary, checks, spec.ListContactFaces);
            PointDto? near = spec.NearPoint is { } nearRaw
                ? ResolvePoints(model, new[] { nearRaw }, "nearPoint")[0] : null;

            if (dryRun)
            {
                // nearPoint can only be compared with a weld that exists, so a dry run only says
                // that it is skipped.
                if (near is not null)
                    checks.Add("nearPoint is compared with the weld Tekla builds, so it is only checked on a real run.");
                return new CreateDetailResultDto(
                    ModelEditValidation.Summarize(1, 1, true, commit, null, true), true,
                    $"DRY RUN: a {spec.TypeAbove} {spec.SizeAbove:0.#} mm weld would join the two parts; Tekla chooses which face it follows " +
                    "(pass along to fix it).",
                    "Weld", null, null, null, null, checks, ContactSide: contact?.Side, ContactGap: contact is null ? null : Math.Round(contact.Value.Gap, 1));
            }

            MacroGuard.ThrowIfMacroRunning();
            return PlaceWeld(model, spec, main, secondary, checks, contact, near, commit, commitMessage, logger);
        });

    /// <summary>
    /// One point per given location, in order; every location that cannot
    /// be resolved is reported in one error.
    /// </summary>
    private static List<PointDto> ResolvePoints(Model model, IReadOnlyList<LocationDto> locations, string name)
    {
        var resolved = GridOperations.Resolve(model, locations);
        // Every failing location is collected before throwing, so the caller gets all errors in
        // one message.
        var errors = resolved.Select((r, i) => r.Point is not null ? null
            : $"{name}[{i}]: " + r.Error).Where(e => e is not null).ToList();
        if (errors.Count > 0)
            throw new ModelEditValidationException(string.Join("; ", errors!));
        return resolved.Select(r => r.Point!).ToList();
    }

    private static Solid? SolidOrNull(Part part)
    {
        // Any exception from GetSolid becomes null, and the callers treat null as geometry that
        // could not be read.
        try { return part.GetSolid(); }
        catch { return null; }
    }

    private static CreateDetailResultDto CreatePolygonWeld(
        Model model, WeldSpec spec, Part main, Part secondary,
        bool dryRun, bool commit, string? commitMessage, ILogger logger)
    {
        var points = ResolvePoints(model, spec.Along!, "along");
        var vectors = points.Select(Vec3.From).ToList();
        WeldPlacement.ValidateAlongPoints(vectors);

        var mainSolid = SolidOrNull(main);
        var secondarySolid = SolidOrNull(secondary);
        var mainSet = SolidFaceOutlines.ReadSet(mainSolid);
        var secondarySet = SolidFaceOutlines.ReadSet(secondarySolid);

        var beyond = new List<string>();
        double furthestMain = 0, furthestSecondary = 0;
        for (var i = 0; i < points.Count; i++)
        {
            var p = PartFactory.ToPoint(points[i]);
            // The face outlines are preferred. The solid probe, reaching 1000 mm, is used only
            // when the outlines could not be read.
            var fromMain = mainSet is not null
                ? mainSet.SurfaceDistance(vectors[i], spec.MaxDistance)
                : SolidProbe.DistanceToSurface(mainSolid, p, 1000.0, spec.MaxDistance);
            var fromSecondary = secondarySet is not null
                ? secondarySet.SurfaceDistance(vectors[i], spec.MaxDistance)
                : SolidProbe.DistanceToSurface(secondarySolid, p, 1000.0, spec.MaxDistance);
            // Either part's geometry unreadable: the point cannot be checked, and
            // a weld along a face that is not there would have the same outcome.
            if (fromMain is not { } mainDistance || fromSecondary is not { } secondaryDistance)
                throw new ModelEditValidationException(
                    $"Refused: the geometry of the {(fromMain is null ? "main" : "secondary")} part could not be read, " +
                    $"so along[{i}] could not be checked against it.");
            // The furthest distance to each part is tracked only for the summary check line.
            furthestMain = Math.Max(furthestMain, mainDistance);
            furthestSecondary = Math.Max(furthestSecondary, secondaryDistance);
            if (mainDistance > spec.MaxDistance)
                beyond.Add(FormattableString.Invariant($"along[{i}] {GridOperations.Format(points[i])} is {DistanceText(mainDistance)} from the main part"));
            if (secondaryDistance > spec.MaxDistance)
                beyond.Add(FormattableString.Invariant($"along[{i}] {GridOperations.Format(points[i])} is {DistanceText(secondaryDistance)} from the secondary part"));
        }
        // Every point is checked before refusing. The listing is capped at 8 entries, and a count
        // of the rest is appended.
        if (beyond.Count > 0)
            throw new ModelEditValidationException(
                FormattableString.Invariant($"Refused: every along point must be within maxDistance ({spec.MaxDistance:0.#} mm) of BOTH parts - ") +
                string.Join("; ", beyond.Take(8)) + (beyond.Count > 8 ? $"; and {beyond.Count - 8} more" : string.Empty) +
                ". Move the points onto the parts' surfaces (a weld across a gap runs along the edge of one part, " +
                "within the gap of the other), or raise maxDistance.");

        var checks = new List<string>
        {
            FormattableString.Invariant($"All {points.Count} along points are within {spec.MaxDistance:0.#} mm of both parts ") +
            FormattableString.Invariant($"(furthest: main {furthestMain:0.#} mm, secondary {furthestSecondary:0.#} mm; the distance to the nearest face).")
        };

        var position = $"main={spec.MainPart} secondary={spec.SecondaryPart} above={spec.TypeAbove}/{spec.SizeAbove} below={spec.TypeBelow}/{spec.SizeBelow} " +
                       $"shop={spec.ShopWeld} along={points.Count} points";
        if (dryRun)
            return new CreateDetailResultDto(
                ModelEditValidation.Summarize(1, 1, true, commit, null, true), true,
                $"DRY RUN: a {spec.TypeAbove} {spec.SizeAbove:0.#} mm polygon weld would be created through the {points.Count} points.",
                "PolygonWeld", null, null, points, null, checks);

        MacroGuard.ThrowIfMacroRunning();
        var weld = new Tekla.Structures.Model.PolygonWeld();
        ApplyWeldSettings(weld, spec, main, secondary);
        foreach (var p in points)
            weld.Polygon.Points.Add(PartFactory.ToPoint(p));

        bool inserted;
        string message;
        try
        {
            inserted = weld.Insert();
            message = inserted ? "Polygon weld created."
                : "Tekla rejected the polygon weld (Insert returned false). Check that both parts exist and the points are on them.";
        }
        catch (Exception ex)
        {
            inserted = false;
            message = "Insert threw: " + ex.Message;
        }
        if (inserted)
        {
            checks.Add(PolygonReadBack(model, weld, points));
            // A weld with no solid usually means Tekla made only a symbol. It is reported, not
            // treated as a failure.
            var box = SolidProbe.BoxOf(SafeSolid(weld));
            checks.Add(box is null
                ? "WARNING: Tekla created the polygon weld but no weld geometry could be read, so only a symbol may show."
                : DescribeWeldOnMain(main, box.Value, Math.Max(spec.SizeAbove, spec.SizeBelow)));
            checks.Add(AssemblyCheck(main, secondary, spec.ShopWeld));
        }
        return Finish(model, weld, inserted, message, "PolygonWeld", points, commit, commitMessage, logger, position, null, checks);
    }

    /// <summary>
    /// Infinity stands for nothing found within the 1000 mm probe reach.
    /// </summary>
    private static string DistanceText(double distance) =>
        double.IsInfinity(distance) ? "more than 1000 mm" : FormattableString.Invariant($"{distance:0.#} mm");

    /// <summary>Reads the insert back: a polygon weld keeps its points in Polygon.Points.</summary>
    private static string PolygonReadBack(Model model, Tekla.Structures.Model.PolygonWeld inserted,
        IReadOnlyList<PointDto> planned)
    {
        try
        {
            if (model.SelectModelObject(inserted.Identifier) is not Tekla.Structures.Model.PolygonWeld actual)
                return "WARNING: the polygon weld could not be read back, so its stored points are unconfirmed.";
            var stored = actual.Polygon.Points.OfType<Tekla.Structures.Geometry3d.Point>().ToList();
            if (stored.Count != planned.Count)
                return $"WARNING: the polygon weld stores {stored.Count} points but {planned.Count} were given.";
            var worst = 0.0;
            for (var i = 0; i < stored.Count; i++)
                worst = Math.Max(worst, (SolidProbe.ToVec3(stored[i]) - Vec3.From(planned[i])).Length);
            // 0.1 mm absorbs the rounding that happens when the points are stored.
            return worst <= 0.1
                ? $"The polygon weld's {stored.Count} stored points match the given ones (checked in the model)."
                : FormattableString.Invariant($"WARNING: the polygon weld's stored points differ from the given ones by up to {worst:0.##} mm.");
        }
        catch (Exception ex)
        {
            return "WARNING: the polygon weld could not be read back: " + ex.Message;
        }
    }

    /// <summary>
    /// Says where a weld's painted block lies: along the main part's own X/Y/Z,
    /// and at which of that part's faces. Reported for every weld so the caller
    /// can see where Tekla put it without rendering.
    /// </summary>
    internal static string DescribeWeldOnMain(Part main, Box weldBox, double size)
    {
        var span = WeldPlacement.DescribeSpan(
            weldBox.MaxX - weldBox.MinX, weldBox.MaxY - weldBox.MinY, weldBox.MaxZ - weldBox.MinZ);
        var mainSolid = SolidOrNull(main);
        var mainBox = SolidProbe.BoxOf(mainSolid);
        var face = mainBox is null ? null : SolidProbe.FaceNear(mainSolid!, weldBox.Centre, 1000.0);
        // A face counts as matched only if it lies within max(15 mm, 3 x weld size) of the weld
        // box centre. For an 8 mm weld that limit is 24 mm.
        if (face is null || mainBox is not { } mb || face.Value.Distance > Math.Max(15.0, 3.0 * size))
            return $"The weld {span} (box {weldBox}); no face of the main part could be matched to it, so check where it lies.";

        // The face's normal picks the axis whose range of the main part's box
        // the face is described against.
        var f = face.Value;
        // A normal component above 0.5 marks the dominant axis, checked as X, then Y, then Z. Any
        // other normal falls back to Z.
        var agx = Math.Abs(f.OutwardNormal.X) > 0.5 ? 0
            : Math.Abs(f.OutwardNormal.Y) > 0.5 ? 1 : 2;
        var (lo, hi) = agx switch
        {
            0 => (mb.MinX, mb.MaxX),
            1 => (mb.MinY, mb.MaxY),
            _ => (mb.MinZ, mb.MaxZ)
        };
        return $"The weld {span} (box {weldBox}) and lies on the main part's {WeldPlacement.DescribeFace(f.OutwardNormal, f.Coordinate, lo, hi)}.";
    }

    /// <summary>
    /// Adds a plane cut or a fitting to one or more parts.
    /// The plane's side is given by axisX cross axisY.
    /// </summary>
    public static PlaneOperationsResultDto AddPlane(
        Model model, PlaneSpec spec, bool fitting, bool dryRun,
        bool commit, string? commitMessage, ILogger logger)
        => GlobalPlane.Run(model, () =>
        {
            var operation = fitting ? "Fitting" : "CutPlane";
            // When no part GUIDs are given, the selection is used. The 100 passed here bounds how
            // many are taken.
            var guids = ModelEditOperations.ResolveGuidsOrSelection(model, spec.PartGuids, 100, fitting ? "fit" : "cut");
            var axes = DetailValidation.ValidatePlaneAxes(spec.AxisX, spec.AxisY);
            var point = GridOperations.Resolve(model, new[] { spec.Origin })[0];
            // The origin is resolved once and shared by every part. A bad origin fails the whole
            // call, not each part separately.
            if (point.Point is null)
                throw new ModelEditValidationException("origin: " + point.Error);
            // The macro check is skipped for a dry run, which does not touch the model.
            if (!dryRun)
                MacroGuard.ThrowIfMacroRunning();

            var results = new List<PlaneOperationResultDto>();
            var changed = 0;
            var anyInserted = false;
            foreach (var guid in guids)
            {
                var obj = ModelEditOperations.Resolve(model, guid, out var resolveError);
                // A GUID that cannot be resolved, or that is not a part, gets its own failed
                // entry. The remaining parts are still processed.
                if (obj is not Part part)
                {
                    results.Add(new PlaneOperationResultDto(guid, false,
                        obj == null ? resolveError! : $"Object is {ModelEditOperations.NotAPart(obj)}.", null));
                    continue;
                }
                // The fit depends on the part, so it is planned per part.
                var fit = fitting ? PlanFit(model, part, point.Point, axes, logger) : null;
                var fitNote = fit is null ? string.Empty : " " + fit.Text;

                if (dryRun)
                {
                    // A dry run counts every part as changed, because nothing is inserted that
                    // could be rejected.
                    changed++;
                    results.Add(new PlaneOperationResultDto(guid, true,
                        $"DRY RUN: would add a {operation}.{fitNote}", null,
                        fit?.End, fit?.Point is { } fp ? fp.ToPoint() : null, fit?.LengthChange));
                    continue;
                }
                try
                {
                    var plane = new Tekla.Structures.Model.Plane
                    {
                        Origin = PartFactory.ToPoint(point.Point),
                        AxisX = new Vector(spec.AxisX.X, spec.AxisX.Y, spec.AxisX.Z),
                        AxisY = new Vector(spec.AxisY.X, spec.AxisY.Y, spec.AxisY.Z)
                    };
                    // Father ties the plane to the part. Fitting and CutPlane share the same Plane
                    // and differ only in the operation Tekla applies.
                    Tekla.Structures.Model.Boolean modifier = fitting
                        ? new Tekla.Structures.Model.Fitting { Plane = plane, Father = part }
                        : new Tekla.Structures.Model.CutPlane { Plane = plane, Father = part };
                    if (modifier.Insert())
                    {
                        changed++;
                        anyInserted = true;
                        var id = modifier.Identifier.GUID.ToString();
                        logger.LogInformation("MUTATION add {Operation} guid={Guid} to part={Part} origin={Origin} normal=({Nx},{Ny},{Nz}).",
                            operation, id, guid, GridOperations.Format(point.Point), axes.X, axes.Y, axes.Z);
                        results.Add(new PlaneOperationResultDto(guid, true, $"{operation} added.{fitNote}", id,
                            fit?.End, fit?.Point is { } fp ? fp.ToPoint() : null, fit?.LengthChange));
                    }
                    else
                    {
                        results.Add(new PlaneOperationResultDto(guid, false,
                            $"Tekla rejected the {operation} (Insert returned false). The plane may not intersect the part.", null));
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "add {Operation} to part={Part} threw.", operation, guid);
                    results.Add(new PlaneOperationResultDto(guid, false, "Insert threw: " + ex.Message, null));
                }
            }

            // The commit happens at most once, after all parts, and only when at least one insert
            // succeeded.
            var modified = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyInserted, commitMessage,
                $"add_{operation}", logger, out var commitError);

            var result = new PlaneOperationsResultDto(
                ModelEditValidation.Summarize(guids.Count, changed, dryRun, commit, modified, anyInserted, commitError), operation,
                point.Point, axes, results);
            return result with { Message = EditMessages.Plane(result) };
        });

    /// <summary>
    /// Measures where the beam's solid ends lie against its reference line and
    /// plans the fit from them; null for a part that is not a beam or whose
    /// fit could not be planned.
    /// </summary>
    private static FittingEnds.Fit? PlanFit(Model model, Part part, PointDto origin, VectorDto normal, ILogger logger)
    {
        if (part is not Tekla.Structures.Model.Beam beam)
            return null;
        try
        {
            // The beam is selected again so that StartPoint and EndPoint are the stored values.
            if (!beam.Select())
                return null;
            var start = new Vec3(beam.StartPoint.X, beam.StartPoint.Y, beam.StartPoint.Z);
            var end = new Vec3(beam.EndPoint.X, beam.EndPoint.Y, beam.EndPoint.Z);
            double? startCoordinate = null, endCoordinate = null;
            try
            {
                var faces = MemberFrameOperations.Measure(model, beam, "part");
                var direction = (end - start).Normalized();
                // These are signed distances from the reference-line ends to the solid faces along
                // the beam direction. If measuring throws, they stay null and the plan uses the
                // reference line alone.
                startCoordinate = (start - faces.StartFace).Dot(direction);
                endCoordinate = (faces.EndFace - end).Dot(direction);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                logger.LogDebug(ex, "add fitting: the solid ends of {Id} could not be measured; the reference line is used.",
                    part.Identifier.ID);
            }
            return FittingEnds.Plan(new Vec3(origin.X, origin.Y, origin.Z),
                new Vec3(normal.X, normal.Y, normal.Z), start, end, startCoordinate, endCoordinate);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogDebug(ex, "add fitting: planning the fit of {Id} threw.", part.Identifier.ID);
            return null;
        }
    }

    // ------------------------------------------------------------------
    // shared result building
    // ------------------------------------------------------------------
    private static Part RequirePart(Model model, string guid, string role)
    {
        var obj = ModelEditOperations.Resolve(model, guid, out var error);
        return obj is Part part ? part
            : throw new ModelEditValidationException(obj == null ? $"{role}: {error}" : $"{role} is {ModelEditOperations.NotAPart(obj)}.");
    }

    private static CreateDetailResultDto Finish(
        Model model, ModelObject obj, bool inserted, string message, string type,
        IReadOnlyList<PointDto>? points, bool commit, string? commitMessage,
        ILogger logger, string detail, string? weldPosition, IReadOnlyList<string>? checks)
    {
        // A failed insert is never committed. The summary reports one object asked for and none
        // changed.
        if (!inserted)
        {
            logger.LogWarning("create {Type} failed: {Message} ({Detail})", type, message, detail);
            return new CreateDetailResultDto(
                ModelEditValidation.Summarize(1, 0, false, commit, null, false), false, message, type, null, null, points, weldPosition, checks);
        }

        var id = obj.Identifier.GUID.ToString();
        logger.LogInformation("MUTATION create {Type} guid={Guid} {Detail}. Checks: {Checks}",
            type, id, detail, checks is { Count: > 0 } ? string.Join(" | ", checks) : "none");
        // dryRun is false here, and anyInserted is true because only a successful insert reaches
        // this point.
        var committed = ModelEditOperations.CommitIfRequested(model, false, commit, true, commitMessage,
            "create_" + type, logger, out var commitError);

        return new CreateDetailResultDto(
            ModelEditValidation.Summarize(1, 1, false, commit, committed, true, commitError), true, message, type, id, obj.Identifier.ID,
            points, weldPosition, checks);
    }

    /// <summary>
    /// Whether the two parts really touch, and, when they do, on which side
    /// and by what gap. The main part's surface is measured against the
    /// secondary part on every side:
    /// - a near side checks the part actually meets that side (a gap means
    ///   the weld covers nothing: the parts must be extended or fitted);
    /// - with listSides, every side the parts touch is named (a polygon weld
    ///   follows one surface, so a part touching on more than one needs one
    ///   weld per surface).
    /// </summary>
    /// <returns>The near side's name and gap, or null when they do not touch.</returns>
    private static (string Side, double Gap)? MeasureContact(
        Part main, Part secondary, List<string> checks, bool listSides = false)
    {
        var secondaryBox = SolidProbe.BoxOf(secondary);
        Solid? mainSolid;
        try { mainSolid = main.GetSolid(); }
        catch { mainSolid = null; }
        // Without both geometries, contact cannot be judged. null is returned, which is the same
        // value as "do not touch", and a note says why.
        if (secondaryBox is null || mainSolid is null)
        {
            checks.Add("Whether the parts touch was not checked: their geometry could not be read.");
            return null;
        }

        (string Side, double Gap)? near = null;
        List<(string Side, double Gap)>? sides = null;
        // Both profiles' own outer faces first: the distance from one surface to
        // the OTHER part's surface, which is the gap the weld actually crosses.
        var setB = SolidFaceOutlines.ReadSet(SolidOrNull(secondary));
        var setA = SolidFaceOutlines.ReadSet(mainSolid);
        if (setB is not null && setA is not null)
        {
            // Only when the faces cannot be measured does this fall back to the
            // plain box read.
            var measured = SolidDistance.Measure(setB, setA, 2.0, 10.0);
            if (measured is not null)
            {
                sides = measured.Sides.ToList();
                // A measured side more than 1000 mm away is not kept as near. The part then falls
                // through as not touching unless the box read runs.
                if (measured.Distance <= 1000.0)
                    near = (measured.Side, measured.Distance);
            }
        }

        // The box read runs only when the face measure gave no sides. The nearest gap among them
        // becomes near.
        if (sides is null)
        {
            sides = SolidProbe.GapsPerSide(secondaryBox.Value, mainSolid, 1000.0);
            foreach (var (name, gap) in sides)
                if (near is null || gap < near.Value.Gap)
                    near = (name, gap);
        }

        if (near is null)
        {
            checks.Add("WARNING: the parts do not touch: no surface of the main part lies within 1000 mm of any side of the secondary part.");
            return null;
        }

        var (nearSide, nearGap) = near.Value;
        // A gap up to 2 mm counts as touching. Anything above that is reported with its size.
        checks.Add(nearGap <= 2.0
            ? $"The parts touch on the secondary part's {nearSide} side (checked in the model)."
            : FormattableString.Invariant($"WARNING: the parts do not touch: the main part's nearest surface is {nearGap:0.#} mm from the secondary part, on its {nearSide} side. ") +
              "Move, extend or fit the secondary part so they meet, or Tekla creates a weld symbol with no weld.");

        // Sides within 10 mm count toward touching on more than one side. A weld follows only one
        // of them.
        var touching = sides.Where(s => s.Gap <= 10.0).ToList();
        if (listSides && touching.Count > 1)
            checks.Add($"WARNING: the secondary part meets the main part on {touching.Count} sides " +
                       "(" + string.Join("; ", touching.Select(s => FormattableString.Invariant($"{s.Side}: gap {s.Gap:0.#} mm"))) + "). " +
                       "Tekla welds only ONE face and chooses it itself, not always the closest; " +
                       "to weld a particular face, or each one, call again with `along` (one call per face).");
        return near;
    }

    /// <summary>
    /// Places the weld: either told, or chosen by Tekla (a plain weld leaves
    /// the face to Tekla), and then judged from the model itself. The weld's
    /// solid says where it spans and what it touches; nearPoint is compared
    /// with it, so the caller learns where the weld is without rendering.
    /// </summary>
    private static CreateDetailResultDto PlaceWeld(
        Model model, WeldSpec spec, Part main, Part secondary, List<string> checks,
        (string Side, double Gap)? contact, PointDto? nearPoint,
        bool commit, string? commitMessage, ILogger logger)
    {
        var position = $"main={spec.MainPart} secondary={spec.SecondaryPart} above={spec.TypeAbove}/{spec.SizeAbove} below={spec.TypeBelow}/{spec.SizeBelow} " +
                       $"shop={spec.ShopWeld}";

        var welded = BuildWeld(spec, main, secondary, spec.Position);

        bool inserted;
        string message;
        try
        {
            inserted = welded.Insert();
            message = inserted ? "Weld created."
                : "Tekla rejected the weld (Insert returned false). Check that both parts exist and meet.";
        }
        catch (Exception ex)
        {
            inserted = false;
            message = "Insert threw: " + ex.Message;
        }
        if (inserted)
        {
            // Read where the weld landed: its solid spans what it actually
            // welds, so a face that was not there shows as a spread-out span,
            // and a nearPoint far from the span says Tekla chose another face.
            var box = SolidProbe.BoxOf(SafeSolid(welded));
            var mainBox = SolidProbe.BoxOf(main);
            var secondaryBox = SolidProbe.BoxOf(secondary);
            // The slack is max(25 mm, 4 x weld size). For a 10 mm weld it is 40 mm, which is how
            // far each part box is grown before the two are overlapped.
            var slack = Math.Max(25.0, 4.0 * Math.Max(spec.SizeAbove, spec.SizeBelow));
            var overlap = mainBox is { } a && secondaryBox is { } b
                ? a.Expand(slack).Intersect(b.Expand(slack))
                : null;
            if (box is null)
                checks.Add("WARNING: Tekla created the weld but no weld geometry, so only a weld symbol shows. " +
                           "The parts almost certainly do not meet; see the contact check.");
            else if (overlap is { } region && box.Value.Overflow(region) > 1.0)
                checks.Add($"WARNING: the weld spans {box}, reaching {box.Value.Overflow(region):0} mm outside where the parts meet {region}. " +
                           "Tekla welded an edge the parts only graze; make them meet properly (e.g. fit the secondary part to the main part's face).");
            else
                checks.Add($"The weld spans {box}, where the parts meet (checked in the model).");
            if (box is { } span)
            {
                // Where it runs along the main part, and what it sits on. Tekla
                // places a plain weld by its own rule (the contact face), so this
                // tells the caller a weld that needed a point elsewhere.
                checks.Add(DescribeWeldOnMain(main, span, Math.Max(spec.SizeAbove, spec.SizeBelow)));
                if (nearPoint is not null)
                {
                    var off = WeldPlacement.DistanceToBox(span.MinX, span.MinY, span.MinZ, span.MaxX, span.MaxY, span.MaxZ, Vec3.From(nearPoint));
                    // A weld span more than 20 mm from nearPoint means Tekla followed a face other
                    // than the one the caller meant.
                    checks.Add(off > 20.0
                        ? FormattableString.Invariant($"WARNING: Tekla placed the weld at {span}, {off:0} mm from nearPoint {GridOperations.Format(nearPoint)}, not at it. ") +
                          "Tekla chooses which face a plain weld follows; delete this weld and use `along` to place it."
                        : FormattableString.Invariant($"The weld's span is {off:0.#} mm from nearPoint {GridOperations.Format(nearPoint)}."));
                }
            }
            else if (nearPoint is not null)
                checks.Add("WARNING: nearPoint could not be compared: the weld has no readable geometry.");
            checks.Add(AssemblyCheck(main, secondary, spec.ShopWeld));
        }
        return Finish(model, welded, inserted, message, "Weld", null, commit, commitMessage, logger, position,
            spec.Position, checks) with
        {
            ContactSide = contact?.Side,
            ContactGap = contact is null ? null : Math.Round(contact.Value.Gap, 1)
        };
    }

    /// <summary>
    /// The shop weld flag, and whether the secondary part shares the main
    /// part's assembly.
    /// </summary>
    private static string AssemblyCheck(Part main, Part secondary, bool? shopWeld)
    {
        try
        {
            // The secondary part is selected before the two assemblies are compared.
            secondary.Select();
            var mainAssembly = main.GetAssembly();
            var secondaryAssembly = secondary.GetAssembly();
            var shared = mainAssembly is not null && secondaryAssembly is not null
                && mainAssembly.Identifier.ID == secondaryAssembly.Identifier.ID;
            var mainGuid = main.Identifier.GUID.ToString();
            if (shared)
                return $"The secondary part is in the main part's assembly {mainAssembly!.Identifier.GUID} (checked in the model).";
            // Only shopWeld == false treats separate assemblies as intended. A null or true value
            // warns.
            return shopWeld == false
                ? "The secondary part stays in its own assembly, as a site weld should. Use obdedor_add_to_assembly to join them."
                : $"WARNING: the secondary part is NOT in the main part's assembly. Call obdedor_add_to_assembly with mainPart {mainGuid} to put it there.";
        }
        catch (Exception ex)
        {
            return "The assembly was not checked: " + ex.Message;
        }
    }

    /// <summary>The inserted weld's own solid, or null when Tekla has none yet.</summary>
    internal static Solid? SafeSolid(BaseWeldT weld)
    {
        try { return weld.GetSolid(); }
        catch { return null; }
    }

    private static Tekla.Structures.Model.Weld BuildWeld(WeldSpec spec, Part main, Part secondary, string? position)
    {
        var weld = new Tekla.Structures.Model.Weld();
        ApplyWeldSettings(weld, spec, main, secondary);
        // The position name is prefixed with "WELD_POSITION_" before parsing, so spec.Position
        // holds the suffix only.
        if (position is not null)
            weld.Position = (Tekla.Structures.Model.Weld.WeldPositionEnum)Enum.Parse(
                typeof(Tekla.Structures.Model.Weld.WeldPositionEnum), "WELD_POSITION_" + position);
        return weld;
    }

    /// <summary>
    /// Sets the shared weld settings. A plain Weld and a PolygonWeld both keep
    /// these on the BaseWeld, so the plain and the along-point paths set
    /// exactly the same things.
    /// </summary>
    private static void ApplyWeldSettings(BaseWeldT weld, WeldSpec spec, Part main, Part secondary)
    {
        weld.MainObject = main;
        weld.SecondaryObject = secondary;
        weld.TypeAbove = (BaseWeldT.WeldTypeEnum)Enum.Parse(typeof(BaseWeldT.WeldTypeEnum), spec.TypeAbove);
        weld.SizeAbove = spec.SizeAbove;
        weld.TypeBelow = (BaseWeldT.WeldTypeEnum)Enum.Parse(typeof(BaseWeldT.WeldTypeEnum), spec.TypeBelow);
        weld.SizeBelow = spec.SizeBelow;
        // These are set only when given, so Tekla's defaults remain otherwise.
        if (spec.ShopWeld is { } shop)
            weld.ShopWeld = shop;
        if (spec.AroundWeld is { } around)
            weld.AroundWeld = around;
    }

    /// <summary>
    /// The bolt positions Tekla reports for the group after selecting it.
    /// Null means they could not be read.
    /// </summary>
    internal static List<Tekla.Structures.Geometry3d.Point>? ReadPositions(Tekla.Structures.Model.BoltGroup bolts)
    {
        try
        {
            // Without Select, BoltPositions may not hold the stored positions. Any failure here
            // becomes null, meaning the positions are unread.
            bolts.Select();
            return bolts.BoltPositions?.OfType<Tekla.Structures.Geometry3d.Point>().ToList();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks the bolt positions against the geometry of the named parts,
    /// reported per part, with the bolts that miss a part listed as WARNING
    /// lines the caller reads; so a bolt landing in a hole or a gap between
    /// the parts is caught while it can be corrected.
    /// </summary>
    internal static List<string> CheckBoltHits(
        IReadOnlyList<Tekla.Structures.Geometry3d.Point>? positions,
        IReadOnlyList<Part> parts, Vector axis, string hint)
    {
        var checks = new List<string>();
        try
        {
            // Positions that are null or empty are reported as unchecked. They are not listed as
            // misses.
            if (positions is not { Count: > 0 })
            {
                checks.Add("Bolt positions could not be read, so which parts the bolts pass through was not checked.");
                return checks;
            }

            foreach (var per in BoltHitsPerPart(positions, parts, axis))
            {
                var name = DescribePart(per.Part);
                checks.Add(per.Unknown
                    ? $"Part {name}: its geometry could not be read, so the bolts were not checked against it."
                    : per.Missed.Count == 0
                    ? $"Part {name}: {(positions.Count == 1 ? "all 1 bolt passes" : $"all {positions.Count} bolts pass")} through it (checked in the model)."
                    : $"WARNING: {per.Missed.Count} of {DetailSpecs.BoltCount(positions.Count)} {(per.Missed.Count == 1 ? "misses" : "miss")} part {name}, e.g. at " +
                      string.Join(", ", per.Missed.Take(3).Select(m => FormattableString.Invariant($"({m.X:0.#}, {m.Y:0.#}, {m.Z:0.#})"))) +
                      ". " + hint);
            }
        }
        catch (Exception ex)
        {
            checks.Add("Bolt check failed: " + ex.Message);
        }
        return checks;
    }

    /// <summary>
    /// The parts the bolts are checked against, de-duplicated by Identifier.ID;
    /// a part without an ID is always kept.
    /// </summary>
    internal static List<Part> DistinctParts(IReadOnlyList<Part> parts)
    {
        var seen = new HashSet<int>();
        var result = new List<Part>(parts.Count);
        foreach (var part in parts)
        {
            if (part is null) continue;
            // An ID of zero or below means the part has no stored ID, so it is always kept. Two
            // such parts could both be checked.
            var id = part.Identifier?.ID ?? 0;
            if (id <= 0 || seen.Add(id)) result.Add(part);
        }

        return result;
    }

    /// <summary>
    /// Per-part bolt-hit analysis. Each part's solid is read ONCE before the
    /// bolts are tested against it. <see cref="BoltPartHits.Unknown"/> marks
    /// a part whose solid could not be read (or whose hit test threw): the
    /// bolts are then not PROVEN misses, so the caller says they were not
    /// checked instead of reporting them all as failures.
    /// </summary>
    internal static List<BoltPartHits> BoltHitsPerPart(
        IReadOnlyList<Tekla.Structures.Geometry3d.Point> positions,
        IReadOnlyList<Part> parts, Vector axis, double reach = 5000.0)
    {
        var result = new List<BoltPartHits>();
        foreach (var part in DistinctParts(parts))
        {
            Solid? solid;
            try { solid = part.GetSolid(); }
            catch { solid = null; }
            var missed = new List<Tekla.Structures.Geometry3d.Point>();
            var unknown = false;
            try
            {
                foreach (var p in positions)
                {
                    // Each bolt is probed by a segment running reach mm either way along the axis,
                    // 5000 mm by default. Any crossing of the solid counts as a hit.
                    var hits = SolidProbe.Hits(solid,
                        new Tekla.Structures.Geometry3d.Point(p.X - axis.X * reach, p.Y - axis.Y * reach, p.Z - axis.Z * reach),
                        new Tekla.Structures.Geometry3d.Point(p.X + axis.X * reach, p.Y + axis.Y * reach, p.Z + axis.Z * reach));
                    // A null result means the solid could not be tested. The whole part is then
                    // marked unknown, and the remaining bolts are not tried.
                    if (hits is null) { unknown = true; break; }
                    if (hits.Count == 0) missed.Add(p);
                }
            }
            catch
            {
                unknown = true;
                // Misses gathered before the throw are dropped, so an unknown part never reports
                // part-proven misses.
                missed.Clear();
            }

            result.Add(new BoltPartHits(part, unknown, missed));
        }

        return result;
    }

    internal static string DescribePart(Part part)
    {
        var id = part.Identifier.GUID.ToString();
        try
        {
            // Reading Name or Profile can throw. The GUID alone is the fallback.
            var name = part.Name;
            var profile = part.Profile?.ProfileString;
            var detail = string.Join(", ", new[] { name, profile }.Where(s => !string.IsNullOrWhiteSpace(s)));
            return detail.Length == 0 ? id : $"{id} ({detail})";
        }
        catch
        {
            return id;
        }
    }

    /// <summary>
    /// The bolts' hit state on one part. <see cref="Unknown"/> means the
    /// part's solid could not be read (or the hit test threw): the bolts are
    /// then not PROVEN misses, and the caller must say they were not checked
    /// rather than report them as failures.
    /// </summary>
    internal sealed record BoltPartHits(Part Part, bool Unknown, IReadOnlyList<Tekla.Structures.Geometry3d.Point> Missed);
}
