/*
 * Builds or dry-runs an end plate connection from one spec. It reads the column and beams from the
 * spec or the selection, requires usable sections and a vertical column, plans each joint, the
 * column and web-line stiffeners, and the web-bolt pairing and checks. It then runs catalog and
 * site checks that can refuse with reasons. A dry run returns the plan, its geometry, an optional
 * preview and a sketch. A real run needs confirmation, applies everything, takes created objects
 * back out when anything fails, and commits on request.
 */
using System;
using System.Collections.Generic;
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
/// One-shot builder for the standard steel end plate connection: one to four I/H (or channel) beams
/// bolted to one vertical column, on a column flange or on the column web, optionally through a side
/// plate across the column flange tips. The end plate, its bolt rows, seat and haunch parts, the
/// cut-back fitting on the beam end, the column's horizontal and web-line stiffeners and the welds
/// follow the spec. Where the plan does not fit, or the joint looks connected already, it refuses with
/// the reasons; a real run builds everything and takes it back out again on failure.
///
/// The column and beams are read off the selection or passed explicitly.
/// </summary>
public static partial class EndPlateConnectionOperations
{
    /// <summary>
    /// The selection is read with room for MaxBeams beams plus the column.
    /// </summary>
    public const int MaxBeams = 4;
    public const int MaxBoltRows = 20;
    public const string ConfirmRefusal =
        "Refused: dryRun=false needs confirm=true - the beams are fitted (changed) and plates, bolts and welds created. Run with dryRun=true first and check the bolt rows with the user.";

    public const string ConfirmKind = "buildEndPlate";

    /// <summary>A member whose axis direction has at least this Z component counts as vertical.</summary>
    private const double Square = 0.9998;

    private const double Level = 0.0175;
    /// <summary>
    /// Used as the snip fallback, the thickness fallback in the crossing test, and the value passed
    /// to the split helpers.
    /// </summary>
    private const double DefaultSnip = 20;

    private const string ColumnPolyBeamReason =
        "the column of an end plate connection is measured along its whole height (the face each beam " +
        "lands on, the stiffener levels)";

    /// <summary>
    /// Points are mid-plane corners in global mm; Apply sets Guid on insert, and the bolts and
    /// welds look parts up by Role and Guid.
    /// </summary>
    private sealed record PlannedPart(
        string Role, string Profile, string Material, string Class, string Name, IReadOnlyList<Vec3> Points)
    {
        public string? Guid { get; set; }

        /// <summary>The outline of a horizontal column stiffener, for splitting it later; null otherwise.</summary>
        public ColumnStiffenerShape? Shape { get; init; }
    }

    /// <summary>
    /// The roles are resolved through WeldJoint's map of part roles plus "beam" and "column";
    /// Along, when set, is the weld's path.
    /// </summary>
    private sealed record PlannedWeld(
        string MainRole, string SecondaryRole, double Size, IReadOnlyList<Vec3>? Along = null);

    /// <summary>
    /// A horizontal column stiffener's outline: <see cref="Centre"/> on the column axis at its level,
    /// <see cref="Sign"/> the side of the web (+1 the +Side one), <see cref="HalfLength"/> half its
    /// length, <see cref="W0"/> its web edge and <see cref="W1"/> its outer edge measured out from the
    /// axis, <see cref="Snip"/> the web-side corner cut and <see cref="Level"/> its level number.
    /// </summary>
    private sealed record ColumnStiffenerShape(
        Vec3 Centre, double Sign, double HalfLength, double W0, double W1, double Snip, int Level);

    /// <summary>
    /// A web-line stiffener on one face of the column's web, with the joint that planned it, and the
    /// joint whose side plate it reaches and is welded to.
    /// </summary>
    private sealed class LineStiffener
    {
        public LineStiffener(PlannedPart part, JointPlan owner, SideStiffener shape, int sideSign,
            double top, double bottom, double u)
        {
            Part = part;
            Owner = owner;
            Shape = shape;
            SideSign = sideSign;
            Top = top;
            Bottom = bottom;
            U = u;
        }

        /// <summary>
        /// The owning joint origin's offset along column.Up, used to find stiffeners in the same
        /// line.
        /// </summary>
        public double U { get; }
        public PlannedPart Part { get; set; }
        public JointPlan Owner { get; }
        public SideStiffener Shape { get; }
        public int SideSign { get; }
        /// <summary>
        /// Top and Bottom are global Z, and after splitting they are the piece's own.
        /// </summary>
        public double Top { get; }
        public double Bottom { get; }
        public JointPlan? Tip { get; set; }
        /// <summary>
        /// The ID of an equal plate already in the model; when set, the stiffener is not inserted
        /// and gets no web weld.
        /// </summary>
        public string? ExistingId { get; set; }
    }

    private sealed class JointPlan
    {
        public JointPlan(MemberFrame beam, Vec3 origin, Vec3 e1, Vec3 e2, Vec3 e3)
        {
            Beam = beam;
            Origin = origin;
            E1 = e1;
            E2 = e2;
            E3 = e3;
            Face = string.Empty;
            // "skew" until PlanJoint classifies the face.
            FaceKind = "skew";
            Parts = new List<PlannedPart>();
            Welds = new List<PlannedWeld>();
            Rows = new List<PlannedBoltRowDto>();
            ExpectedBolts = new List<(double Up, double Side)>();
            StiffenerLevels = new List<double>();
            Warnings = new List<string>();
            Problems = new List<string>();
        }

        public MemberFrame Beam { get; }
        public Vec3 Origin { get; }
        public Vec3 E1 { get; }
        public Vec3 E2 { get; }
        public Vec3 E3 { get; }
        public string Face { get; set; }
        public string FaceKind { get; set; }
        public int FaceSign { get; set; }
        public bool OnWeb => FaceKind == "web";

        /// <summary>The channel section the joint's channel end plate is planned for; null for an I/H beam.</summary>
        public ChannelSection? Channel { get; init; }

        /// <summary>The side plate across the column flange tips of a web joint; null where there is none.</summary>
        public SidePlatePlan? Side { get; set; }

        /// <summary>The side plate's thickness the end plate stands off by; 0 without a side plate.</summary>
        public double Seat => Side?.Seat ?? 0;

        /// <summary>On the web without a side plate: the bolts go through the column web.</summary>
        public bool BoltsThroughWeb => OnWeb && Side == null;

        /// <summary>The end plate's width.</summary>
        public double PlateWidth { get; set; }

        /// <summary>The joint on the other web face whose bolt group this one's end plate is bolted to as well.</summary>
        public JointPlan? SharesBoltsWith { get; set; }

        /// <summary>An existing bolt group through the column web that this end plate is bolted to, as well.</summary>
        public string? ExistingBoltGroup { get; set; }

        /// <summary>
        /// Where the beam's web line meets the column face; the build confirmation uses it as the
        /// location when it is set.
        /// </summary>
        public Vec3? Place { get; set; }
        /// <summary>
        /// The beam end's distance from the plane at the origin along E1, negative past it.
        /// </summary>
        public double EndOffset { get; set; }
        public List<PlannedPart> Parts { get; }
        public List<PlannedWeld> Welds { get; }
        public List<PlannedBoltRowDto> Rows { get; }

        /// <summary>(up, side) from the joint's origin.</summary>
        public List<(double Up, double Side)> ExpectedBolts { get; }

        /// <summary>Levels up the beam where the column gets horizontal stiffeners.</summary>
        public List<double> StiffenerLevels { get; }

        public List<string> Warnings { get; }
        public List<string> Problems { get; }
        /// <summary>
        /// Set by Apply and returned in the result.
        /// </summary>
        public string? FittingGuid { get; set; }
        public string? BoltGroupGuid { get; set; }

        /// <summary>Global point for (a, v, s): a along the beam, v up it, s toward Side.</summary>
        public Vec3 G(double a, double v, double s) => Origin + E1 * a + E2 * v + E3 * s;
    }

    public static EndPlateConnectionResultDto Build(
        pModel model,
        EndPlateConnectionSpec spec,
        bool dryRun,
        bool confirm,
        bool commit,
        string? commitMessage,
        ILogger logger)
    {
        return GlobalPlane.Run<EndPlateConnectionResultDto>(model, () =>
        {
            // This throws when the members cannot be resolved.
            var resolved = ResolveMembers(model, spec);
            var column = resolved.Column;
            List<MemberFrame> beams = resolved.Beams;

            var problems = new List<string>();
            var checks = new List<string>();
            // The column must be an I/H section; beams may also be channels.
            RequireISection(column, "column", problems);
            Vec3 colAlong = column.Along;
            if (Math.Abs(colAlong.Z) < Square)
            {
                problems.Add(
                    $"The column {column.Guid} is not vertical; this tool builds connections to vertical columns only.");
            }

            foreach (MemberFrame beam in beams)
            {
                RequireISection(beam, $"beam {beam.Guid}", problems, true);
            }

            // Refused before any planning, with no joints in the result.
            if (problems.Count > 0)
            {
                return Refused(column, [], [], checks, problems, dryRun, commit);
            }

            // Each joint is planned independently; web pairing and the shared checks follow.
            List<JointPlan> joints = beams.Select(b => PlanJoint(column, b, spec)).ToList();
            List<PlannedPart> stiffeners = PlanColumnStiffeners(column, joints, spec, checks);
            List<LineStiffener> lines = PlanLineStiffeners(column, joints, spec, checks);
            checks.Add(BoltSettings.Resolve(spec.BoltOptions, 2, 100).Describe());
            checks.Add(
                "Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's " +
                "facePlanes gives its two faces.");

            double hole = BoltEdgeDistance.Hole(spec.BoltSize, BoltSettings.Resolve(spec.BoltOptions, 2, 100).Tolerance);
            // The order matters. Pairing comes first, so CheckOppositeBolts knows which joints
            // share a partner. Adoption of existing groups comes next, so ShareThroughPartner can
            // move partners onto an adopted group.
            PairWebJoints(column, joints, hole, spec.BoltSize);
            foreach (JointPlan opposite in joints.Where(j => j.BoltsThroughWeb && j.Problems.Count == 0))
            {
                CheckOppositeBolts(model, column, opposite, hole, spec);
            }

            ShareThroughPartner(joints);
            CheckStiffenersOverWebBolts(column, joints, stiffeners, spec.BoltSize);

            // Every planned profile and material is checked against the catalog, including
            // web-line stiffeners before splitting.
            var plannedParts = joints.SelectMany(j => j.Parts)
                .Concat(stiffeners)
                .Concat(lines.Select(l => l.Part))
                .ToList();
            string? catalogProblem = CatalogChecks.Refusal(CatalogChecks.Run(
                plannedParts.Select(p => p.Profile),
                plannedParts.Select(p => p.Material)));
            if (catalogProblem != null)
            {
                problems.Add(catalogProblem);
            }

            // Parts an earlier run already built are not built again (see ExistingEqualParts).
            var alreadyThere = new List<string>();

            EndPlateConnectionResultDto WithAlreadyThere(EndPlateConnectionResultDto result) =>
                alreadyThere.Count != 0 ? result with { PartsAlreadyThere = alreadyThere } : result;

            // The model is searched only when nothing has been refused yet.
            if (problems.Count == 0
                && joints.All(j => j.Problems.Count == 0))
            {
                // The column and beams are not treated as obstacles.
                var exclude = new HashSet<int>(joints.Select(j => j.Beam.Id)) { column.Id };

                // The stiffeners are split around what is already there first, then the equal ones are
                // set aside before the site check, so they are not reported as clashes.
                SplitColumnStiffeners(model, column, stiffeners, exclude, checks);
                HashSet<JointPlan> built = EqualPartsFirst(model, joints, stiffeners, exclude, alreadyThere, checks);
                // Joints found fully built already are left out of the site check; web-line
                // stiffeners are checked in PrepareLineStiffeners instead.
                plannedParts = built.Count == joints.Count
                    ? new List<PlannedPart>()
                    : joints.Where(j => !built.Contains(j))
                        .SelectMany(j => j.Parts)
                        .Concat(stiffeners)
                        .ToList();

                if (built.Count < joints.Count)
                {
                    PrepareLineStiffeners(model, column, lines, exclude, alreadyThere, checks, problems, spec.AllowExisting);
                }
                else
                {
                    // When every joint is already built, no web-line stiffener is planned.
                    lines.Clear();
                }

                foreach (PlannedPart p in plannedParts)
                {
                    double thickness = ConnectionSiteCheck.Thickness(p.Profile);
                    Box box = ConnectionSiteCheck.PlateBox(p.Points, thickness);
                    (List<string> signals, List<string> joined) =
                        ExistingConnectionSignal.Split(ConnectionSiteCheck.Find(model, box, exclude));
                    // Signals of an existing connection refuse the build, unless allowExisting
                    // makes them warnings.
                    if (signals.Count > 0)
                    {
                        string message =
                            $"existing {string.Join("; ", signals)} already in the space of the planned {p.Role.Replace('_', ' ')}: " +
                            "this joint looks connected already. Delete the old connection first" +
                            (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway.");
                        (spec.AllowExisting ? checks : problems).Add(
                            spec.AllowExisting ? $"WARNING: {message}" : ExistingConnectionSignal.Note(message));
                    }

                    if (joined.Count > 0)
                    {
                        string message = ExistingConnectionSignal.MemberLine(joined, p.Role.Replace('_', ' '), spec.AllowExisting);
                        (spec.AllowExisting ? checks : problems).Add(
                            spec.AllowExisting ? $"WARNING: {message}" : message);
                    }
                }
            }

            // Every joint's own problems go in as well.
            problems.AddRange(joints.SelectMany(j =>
                j.Problems.Select(p => $"beam {j.Beam.Guid}: {p}")));
            if (problems.Count > 0)
            {
                return WithAlreadyThere(Refused(column, joints, EndPlateConnectionOperations.Shown(stiffeners, lines), checks, problems, dryRun, commit));
            }

            // Joints sharing a partner's or an existing group make no group of their own.
            int newBoltGroups = joints.Count(j => j.SharesBoltsWith == null && j.ExistingBoltGroup == null);
            List<LineStiffener> visibleLines = lines.Where(l => l.ExistingId == null).ToList();
            List<PlannedPart> visiblePlannedParts = plannedParts
                .Concat(visibleLines.Select(l => l.Part))
                .ToList();
            // Joint welds, plus one per column stiffener, plus the web-line welds counted as
            // WeldLineStiffeners makes them.
            int weldCount = joints.Sum(j => j.Welds.Count) + stiffeners.Count + LineWeldCount(lines);
            // Plates + fittings + new bolt groups + welds. One joint with an end plate and two
            // stiffeners, one group and 1 + 2 welds gives 3 + 1 + 1 + 3 = 8.
            int expected = visiblePlannedParts.Count + joints.Count + newBoltGroups + weldCount;
            string tally =
                $"{visiblePlannedParts.Count} plate(s), {newBoltGroups} bolt group(s) ({joints.Sum(j => j.Rows.Count)} row(s) x 2), " +
                $"{joints.Count} fitting(s) and {weldCount} weld(s)";

            if (dryRun)
            {
                PlannedConnectionGeometry plan =
                    PlanGeometry(joints, stiffeners.Concat(visibleLines.Select(l => l.Part)).ToList(), spec);
                string message =
                    $"DRY RUN: {joints.Count} joint(s) planned: {visiblePlannedParts.Count} plate(s), {newBoltGroups} bolt group(s), " +
                    $"{joints.Count} fitting(s) and {weldCount} weld(s). Check every bolt row's " +
                    "position against the drawing, then run again with dryRun=false and confirm=true.";
                IReadOnlyList<int>? previewIds = null;
                // Preview failures are only warnings in a dry run.
                if (spec.Preview)
                {
                    ConnectionPreviewResult preview = ConnectionPreview.Draw(plan, logger);
                    previewIds = preview.Ids;
                    checks.AddRange(preview.Failures.Select(f => $"WARNING: preview: {f}"));
                    message += ConnectionPreview.Describe(preview);
                }

                EndPlateConnectionResultDto dry = Result(column, joints, EndPlateConnectionOperations.Shown(stiffeners, lines), checks,
                    [],
                    ModelEditValidation.Summarize(expected, expected, dryRun: true, commit, null, true), true, false,
                    message, plan, previewIds);
                return WithAlreadyThere(spec.Sketch ? dry with { SketchInput = SketchInputFor(column, joints) } : dry);
            }

            string what = string.Join(" and the ",
                joints.Select(j => ConnectionBuildConfirm.Member(j.Beam)));
            // The confirmation must pass before anything is created.
            ConnectionBuildConfirm.Require(model, confirm, ConfirmKind, "Build end plate connection",
                ConfirmRefusal,
                "Build the end plate connection (PL" + MemberFrameOperations.Format(spec.PlateThickness)
                + (spec.SidePlate != null ? ", bolted to a PL" + MemberFrameOperations.Format(spec.SidePlate.Thickness) + " side plate across the column flange tips" : string.Empty)
                + ") of the " + what + " into the column " + ConnectionBuildConfirm.Member(column),
                joints[0].Place ?? joints[0].Origin,
                "Creates " + tally + "; the beam(s) are fitted",
                joints.Count);
            MacroGuard.ThrowIfMacroRunning();
            // CreatedObjects collects everything inserted, for rollback; linked collects plates
            // added to existing groups.
            var created = new CreatedObjects();
            var linked = new List<(TsBoltGroup Group, StructuresPart Plate)>();
            string? failure = null;
            int createdSoFar = 0;
            try
            {
                failure = Apply(model, column, joints, stiffeners, lines, spec, created, linked, logger);
                // Read only after Apply succeeds; on an exception it stays 0.
                createdSoFar = created.Count;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "build end plate connection threw.");
                failure = $"The build threw: {ex.Message}";
            }

            if (failure != null)
            {
                // End plates added to an existing bolt group are taken out of it first: deleting such a
                // plate would delete that group with it. A plate that cannot be taken out stays.
                List<(TsBoltGroup Group, StructuresPart Plate)> kept = Unlink(linked, logger);
                // Compared ignoring case, since the GUID strings are matched against Rollback's.
                var keep = new HashSet<string>(
                    kept.Select(s => s.Plate.Identifier.GUID.ToString()), StringComparer.OrdinalIgnoreCase);
                // Unlinked plates that stay count as issues, together with the deletions that
                // failed.
                int issues = kept.Count
                    + EndPlateConnectionOperations.Rollback(created, logger, keep: keep);
                problems.Add(failure);
                foreach ((TsBoltGroup group, StructuresPart plate) in kept)
                {
                    problems.Add(
                        $"LEFT IN THE MODEL: end plate {plate.Identifier.GUID} (ID {plate.Identifier.ID}) could not be taken out of the existing bolt group " +
                        $"{group.Identifier.ID} of an earlier joint, so it was NOT deleted (Tekla would delete that bolt group with it). " +
                        "The bolt group is kept. " +
                        "Remove the plate from the group by hand, or delete the plate knowingly, and check that joint.");
                }

                if (issues > 0)
                {
                    problems.Add($"WARNING: {issues} object(s) created before the failure could not be deleted; check the model." +
                                 (created.Untracked.Count > 0
                                     ? " Not re-readable: " + string.Join(", ", created.Untracked) + "."
                                     : string.Empty));
                }

                return WithAlreadyThere(Result(column, joints, EndPlateConnectionOperations.Shown(stiffeners, lines), checks, problems,
                    FailureSummary(expected, commit, issues), false,
                    issues == 0, "Failed; everything this call created was deleted again" + (issues > 0 ? " except what is listed in problems." : ".")));
            }

            // The model is committed only when the caller asked; the note is passed on in the
            // summary.
            bool? committed = ModelEditOperations.CommitIfRequested(
                model, dryRun: false, commit, true, commitMessage, "build_end_plate_connection",
                logger, out string? commitNote);
            return WithAlreadyThere(Result(column, joints, EndPlateConnectionOperations.Shown(stiffeners, lines), checks,
                [],
                ModelEditValidation.Summarize(expected, createdSoFar, false, commit, committed, true, commitNote),
                true, false,
                $"Built {joints.Count} joint(s): {createdSoFar} object(s) created. Read each joint's warnings (bolt positions and welds were " +
                "checked in the model).") with
            {
                WeldGuids = created.WeldGuidsOrNull
            });
        });
    }

    /// <summary>
    /// Finds planned plates that already exist as an equal plate at the same place. Such column
    /// stiffeners are removed from the build. A joint whose parts all count as built is returned
    /// and gets a problem, so the call is refused.
    /// </summary>
    private static HashSet<JointPlan> EqualPartsFirst(
        pModel model,
        List<JointPlan> joints,
        List<PlannedPart> stiffeners,
        ISet<int> exclude,
        List<string> alreadyThere,
        List<string> checks)
    {
        int totalStiffeners = stiffeners.Count;
        // Iterates a copy, since stiffeners are removed inside the loop.
        foreach (PlannedPart stiffener in stiffeners.ToList())
        {
            string? equal = ExistingEqualParts.Find(
                model, stiffener.Points, stiffener.Profile, stiffener.Material, exclude);
            if (equal != null)
            {
                stiffeners.Remove(stiffener);
                alreadyThere.Add(DuplicatePartTest.AlreadyThereLine(stiffener.Role, equal));
            }
        }

        // alreadyThere is empty when Build calls this, so the count here is the stiffeners alone.
        if (alreadyThere.Count > 0)
        {
            checks.Add(Invariant(
                $"Column stiffeners: {alreadyThere.Count} of {totalStiffeners} are there already (an equal plate at ",
                $"the same place, the audit's duplicate test): not built again (partsAlreadyThere)."));
        }

        var fullyBuilt = new HashSet<JointPlan>();
        foreach (JointPlan j in joints)
        {
            var matches = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (PlannedPart part in j.Parts)
            {
                string? found = ExistingEqualParts.Find(
                    model, part.Points, part.Profile, part.Material, exclude);
                if (found != null)
                {
                    matches[part.Role] = found;
                }
            }

            // DuplicatePartTest decides from the joint's roles and the matches whether the joint
            // counts as built.
            if (DuplicatePartTest.JointBuiltAlready(j.Parts.Select(p => p.Role).ToList(), matches))
            {
                j.Problems.Add(ExistingConnectionSignal.Note(DuplicatePartTest.BuiltAlreadyLine(matches)));
                fullyBuilt.Add(j);
            }
        }

        return fullyBuilt;
    }

    private static (MemberFrame Column, List<MemberFrame> Beams) ResolveMembers(pModel model, EndPlateConnectionSpec spec)
    {
        // Explicit members need both the column and the beams; otherwise the selection is read.
        if (spec.Column != null && spec.Beams != null)
        {
            MemberFrame column = Measure(model, spec.Column, "column");
            // Each beam is measured relative to its distance from the column axis, so the beam end
            // nearer the column is measured.
            List<MemberFrame> beam = spec.Beams.Select((g, i) =>
                MeasureBeam(model, Resolve(model, g, $"beams[{i}]"), $"beams[{i}]", column)).ToList();
            if (beam.Any(b => b.Id == column.Id))
            {
                throw new ModelEditValidationException("The column is also listed as a beam.");
            }

            return (column, beam);
        }

        // Up to MaxBeams + 1 objects from the given GUIDs or the current selection.
        var objects = ModelEditOperations.ResolveGuidsOrSelection(model, null, MaxBeams + 1, "connect", "column/beams")
            .Select(g => (Guid: g, Object: Resolve(model, g, $"selected object {g}"))).ToList();

        // Poly beams are not measured here and never count as the column; they are added as beams
        // below.
        List<MemberFrame> gathered = objects.Where(o => o.Object is not PolyBeam)
            .Select(o => Measure(model, o.Guid, $"selected object {o.Guid}"))
            .ToList();

        // Exactly one member whose axis is vertical (|Along.Z| ≥ Square) is taken as the column.
        List<MemberFrame> verticals = gathered.Where(f => Math.Abs(f.Along.Z) >= Square).ToList();
        if (verticals.Count != 1)
        {
            throw new ModelEditValidationException(
                $"The selection must hold exactly one vertical column and 1-{MaxBeams} beams " +
                $"(found {verticals.Count} vertical members among {gathered.Count}). Select them in " +
                "Tekla, or pass column and beams.");
        }

        MemberFrame column2 = verticals[0];
        // Every other measured member, plus the poly beams, becomes a beam.
        var beams = gathered.Where(f => f.Id != column2.Id)
            .Concat(objects.Where(o => o.Object is PolyBeam)
                .Select(o => MeasureBeam(model, o.Object, $"selected object {o.Guid}", column2)))
            .ToList();
        if (beams.Count == 0)
        {
            throw new ModelEditValidationException(
                "The selection holds only the column; select the beam(s) that frame into it too.");
        }

        return (column2, beams);
    }

    private static MemberFrame Measure(pModel model, string guid, string role)
    {
        ModelObject obj = Resolve(model, guid, role);
        return MemberFrameOperations.Measure(model, obj, role, ColumnPolyBeamReason);
    }

    private static MemberFrame MeasureBeam(pModel model, ModelObject obj, string role, MemberFrame column)
    {
        // Distance to the column axis is the measure of nearness MeasureNear uses.
        return MemberFrameOperations.MeasureNear(model, obj, role, p => AxisDistance(column, p));
    }

    private static ModelObject Resolve(pModel model, string guid, string role)
    {
        // A member that cannot be resolved throws, with its role in the message.
        return ModelEditOperations.Resolve(model, guid, out string? failure)
               ?? throw new ModelEditValidationException($"{role}: {failure}");
    }

    private static void RequireISection(MemberFrame f, string role, List<string> problems, bool channelOk = false)
    {
        // Channels pass only where channelOk is set, which is for beams.
        if (f.IsISection || (channelOk && f.IsChannel))
        {
            return;
        }

        problems.Add(
            channelOk && f.IsChannelType
                ? $"The {role} ({f.Profile}) is a channel that cannot be used: {f.MissingForChannel()}."
                : $"The {role} ({f.Profile}) cannot be used: {f.MissingForISection()}. " +
                  "This tool supports I/H sections (HEA, HEB, IPE, UB, UC, ...) whose dimensions can be read" +
                  (channelOk ? ", and channel beams (UPN, UPE, PFC)." : "."));
    }
}
