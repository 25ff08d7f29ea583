namespace TeklaMcpServer.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Models;
using TeklaMcpServer.Services.Sketch;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;

/// <summary>
/// <c>build_purlin_cleat</c>, the purlin end joint: a pair of angle cleats at the purlin's end, each
/// welded to the rafter and bolted through the purlin's web with one bolt group, with the purlin's
/// bottom flange cut under each cleat.
/// </summary>
/// <remarks>
/// Every dimension is <c>PurlinCleatPlanner</c>'s. What a call creates, per cleat: a cut of the
/// purlin's bottom flange, the cleat and its weld to the rafter; then one bolt group through the
/// cleats and the purlin. Any failure deletes everything this call created.
/// </remarks>
internal static class PurlinCleatOperations
{
    /// <summary>The confirmation kind of this tool.</summary>
    public const string ConfirmKind = "buildPurlinCleat";

    /// <summary>The <c>confirm=false</c> refusal: what the build creates and cuts, and the dry run to
    /// check first.</summary>
    public const string ConfirmRefusal =
        "Refused: dryRun=false needs confirm=true - angle cleats, a bolt group and welds are created and the " +
        "purlin's bottom flange is cut under each cleat. Run with dryRun=true first and check the cleats and " +
        "the bolts with the user.";

    /// <summary>Plans then, unless dry, builds the two cleats, welds each to the rafter and bolts each
    /// through the purlin's web, all or nothing.</summary>
    public static PlateConnectionResultDto Build(
        Model model,
        CleatSpec spec,
        double holeTolerance,
        double weldSize,
        BoltOptionsDto? boltOptions,
        string standard,
        bool dryRun,
        bool confirm,
        bool commit,
        string? commitMessage,
        ILogger logger) =>
        GlobalPlane.Run(
            model,
            () =>
            {
                var (plan, primaryFrame, secondaryFrame) = PlanMembers(model, spec, holeTolerance, weldSize);
                // The catalog check runs only on a plan without problems, because a broken plan
                // may carry no usable material.
                if (plan.Problems.Count == 0)
                {
                    var material = MaterialOf(plan);
                    var refusal = CatalogChecks.Refusal(CatalogChecks.Run([spec.Profile], [material]));
                    if (refusal is not null)
                    {
                        plan.Problems.Add(refusal);
                    }
                }

                // The space of each cleat's legs must be free of other connections
                // (allowExisting=true turns such a find into a warning).
                if (plan.Problems.Count == 0)
                {
                    // The site query runs last, only once the plan and catalog are sound, so its
                    // findings are not mixed with geometry problems.
                    CheckSite(model, plan, spec);
                }

                // This count must match what Apply creates when nothing fails: per cleat a cut,
                // the cleat and its weld, then one bolt group. It feeds the planned and created
                // counts in the summaries.
                var plannedCount = (plan.Cleats.Count * 3) + 1; // a cut, a cleat and a weld per cleat, one bolt group

                if (plan.Problems.Count > 0)
                {
                    // A refused plan reports one planned and zero created, since nothing reached
                    // the model.
                    return Result(plan, standard, ModelEditValidation.Summarize(1, 0, dryRun, commit, null, false), false, false,
                        "Refused: fix every item in problems and call again; nothing was changed.");
                }

                var plannedSummary = $"{plan.Cleats.Count} {spec.Profile} cleat(s) {plan.CleatLength.ToString("0.#", CultureInfo.InvariantCulture)} long, " +
                    $"{plan.Cleats.Count} weld(s), 1 bolt group ({plan.BoltPoints.Count} bolts) and {plan.Cleats.Count} cut(s) of the purlin's bottom flange";
                if (dryRun)
                {
                    var geometry = plan.Geometry();
                    var summary = "DRY RUN: " + plannedSummary + " planned. Check the cleats and the bolts against the drawing, then run " +
                        "again with dryRun=false and confirm=true.";
                    IReadOnlyList<int>? previewIds = null;
                    if (spec.Preview)
                    {
                        var preview = ConnectionPreview.Draw(geometry, logger);
                        previewIds = preview.Ids;
                        plan.Warnings.AddRange(preview.Failures.Select(f => "WARNING: preview: " + f));
                        summary += ConnectionPreview.Describe(preview);
                    }

                    // A dry run reports every planned object as if created, with dry-run set, so
                    // the summary reads the same as the real build would.
                    var dryRunResult = Result(plan, standard, ModelEditValidation.Summarize(plannedCount, plannedCount, true, commit, null, true), true, false, summary, geometry, previewIds);
                    return spec.Sketch ? dryRunResult with { SketchInput = SketchInputFor(plan, primaryFrame, secondaryFrame) } : dryRunResult;
                }

                // The build cuts the purlin's bottom flange under each cleat: refuse before anything
                // is touched unless the caller confirmed. One button covers the whole pair.
                ConnectionBuildConfirm.Require(
                    model,
                    confirm,
                    ConfirmKind,
                    "Build purlin cleats",
                    ConfirmRefusal,
                    $"Build the cleat joint of the {ConnectionBuildConfirm.Member(secondaryFrame)} on the " +
                    ConnectionBuildConfirm.Member(primaryFrame),
                    plan.Origin,
                    "Creates " + plannedSummary);

                // The macro check comes after the confirmation and before the first model change,
                // so a running macro stops the build with nothing created.
                MacroGuard.ThrowIfMacroRunning();

                // Created collects everything this call inserts, in order, so a failure anywhere
                // can roll it all back.
                var created = new CreatedObjects();
                string? failure;
                try
                {
                    failure = Apply(model, plan, spec, primaryFrame, secondaryFrame, standard, boltOptions, logger, created);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "build purlin cleat threw.");
                    failure = "The build threw: " + ex.Message;
                }

                if (failure is not null)
                {
                    // Rollback returns how many created objects it could not delete; only when
                    // that is zero is the result marked rolled back.
                    var rollbackIncomplete = EndPlateConnectionOperations.Rollback(created, logger, "purlin cleat");
                    plan.Problems.Add(failure);
                    if (rollbackIncomplete > 0)
                    {
                        plan.Problems.Add(
                            $"WARNING: {rollbackIncomplete} object(s) created before the failure could not be deleted; check the model." +
                            (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join(", ", created.Untracked) + "." : string.Empty));
                    }

                    return Result(
                        plan,
                        standard,
                        EndPlateConnectionOperations.FailureSummary(plannedCount, commit, rollbackIncomplete),
                        false,
                        rollbackIncomplete == 0,
                        "Failed; everything this call created was deleted again" +
                            (rollbackIncomplete > 0 ? " except what is listed in problems." : "."));
                }

                // The commit runs only after every object was created; a failed commit is reported
                // in the summary rather than undoing the build.
                var commitObject = ModelEditOperations.CommitIfRequested(model, false, commit, true, commitMessage, "build_purlin_cleat", logger, out var commitError);
                return Result(
                    plan,
                    standard,
                    ModelEditValidation.Summarize(plannedCount, created.Count, false, commit, commitObject, true, commitError),
                    true,
                    false,
                    $"Built: {created.Count} object(s) created. Read the checks: the bolt positions and which parts they pass through were checked in the model.");
            });

    /// <summary>The material a cleat is written with: the spec's if set, else the rafter's own.</summary>
    private static string MaterialOf(CleatPlan plan) => plan.Spec.Material ?? plan.Primary.Material;

    /// <summary>Measures both members - NO geometry is created - and plans the joint one way round or the other.</summary>
    private static (CleatPlan Plan, MemberFrame Primary, MemberFrame Secondary) PlanMembers(Model model, CleatSpec spec, double holeTolerance, double weldSize)
    {
        if (spec.Primary is not null && spec.Secondary is not null)
        {
            var primaryObject = Resolve(model, spec.Primary, "primary");
            var secondaryObject = Resolve(model, spec.Secondary, "secondary");
            return PlanPair(model, primaryObject, secondaryObject, spec, holeTolerance, weldSize);
        }

        var selected = new List<ModelObject>();
        var enumerator = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
        // Reading stops at three members, which is enough to tell a selection of more than two
        // apart from exactly two.
        while (enumerator.MoveNext() && selected.Count < 3)
        {
            if (enumerator.Current is Beam or PolyBeam)
            {
                selected.Add(enumerator.Current);
            }
        }

        if (selected.Count != 2)
        {
            throw new ModelEditValidationException(
                $"Select exactly the rafter and the purlin in Tekla ({selected.Count} member(s) selected), or pass primary (the rafter) and secondary (the purlin).");
        }

        // Either way round may be the joint, as long as the purlin is a straight beam: the first plan
        // without problems wins, else the first plan is returned with its problems.
        (CleatPlan Plan, MemberFrame Primary, MemberFrame Secondary)? best = null;
        // Both role assignments are tried because the selection gives no order; a pair whose
        // would-be purlin is a PolyBeam is skipped, since the purlin must be straight.
        foreach (var (a, b) in new[] { (selected[0], selected[1]), (selected[1], selected[0]) })
        {
            if (b is PolyBeam)
            {
                continue;
            }

            var trial = PlanPair(model, a, b, spec, holeTolerance, weldSize);
            if (trial.Plan.Problems.Count == 0)
            {
                return trial;
            }

            // Only the first failing plan is kept, so the problems reported come from the first
            // assignment tried.
            best ??= trial;
        }

        if (best is null)
        {
            throw new ModelEditValidationException("Neither selected member is a straight purlin: the purlin must be a beam (not a polybeam).");
        }

        return best.Value;
    }

    /// <summary>One selected member by guid or id, or a validation throw; no partial state.</summary>
    private static ModelObject Resolve(Model model, string id, string role) =>
        ModelEditOperations.Resolve(model, id, out var note) ?? throw new ModelEditValidationException(role + ": " + note);

    /// <summary>Plans the cleats for one assignment of the two members to the roles; a PolyBeam primary has
    /// its straight build pieces searched, the piece the purlin crosses winning.</summary>
    private static (CleatPlan Plan, MemberFrame Primary, MemberFrame Secondary) PlanPair(Model model, ModelObject primaryObject, ModelObject secondaryObject, CleatSpec spec, double holeTolerance, double weldSize)
    {
        // Comparing ids catches the same part given twice, whether by guid and id or by selection.
        if (primaryObject.Identifier.ID == secondaryObject.Identifier.ID)
        {
            throw new ModelEditValidationException("primary and secondary are the same part.");
        }

        var secondary = MemberFrameOperations.Measure(model, secondaryObject, "secondary", "a cleat is bolted along a straight purlin");
        var (primary, piece) = PrimaryPiece(model, primaryObject, secondary);
        var plan = PurlinCleatPlanner.Plan(ToMember(primary, piece), ToMember(secondary, null), spec, holeTolerance, weldSize);
        return (plan, primary, secondary);
    }

    /// <summary>The straight member the cleats are planned on: the rafter's own member, or, for a
    /// PolyBeam, the straight piece the purlin comes closest to crossing; a curved piece is
    /// refused.</summary>
    private static (MemberFrame Frame, string? Piece) PrimaryPiece(Model model, ModelObject primary, MemberFrame secondary)
    {
        if (primary is not PolyBeam beam)
        {
            return (MemberFrameOperations.Measure(model, primary, "primary"), null);
        }

        var pieces = MemberFrameOperations.MeasurePolyBeam(model, beam, "primary");
        // The index starts at -1 so that it stays negative when every piece runs parallel to the
        // purlin (each distance is double.MaxValue and none is smaller).
        var best = (Distance: double.MaxValue, Index: -1);
        for (var i = 0; i < pieces.Pieces.Count; i++)
        {
            var distance = CrossingDistance(pieces.Pieces[i], secondary);
            if (distance < best.Distance)
            {
                best = (distance, i);
            }
        }

        if (best.Index < 0)
        {
            throw new ModelEditValidationException("primary: the polybeam has no straight piece the purlin crosses.");
        }

        // Shape may list fewer pieces than the measured set, so the index is bounds-checked before
        // Curved is read; a piece beyond Shape's list is treated as straight.
        if (best.Index < pieces.Shape.Pieces.Count && pieces.Shape.Pieces[best.Index].Curved)
        {
            throw new ModelEditValidationException(
                $"primary: the purlin crosses a curved piece ({best.Index + 1} of {pieces.Pieces.Count}) of the polybeam; cleats are planned on straight pieces only.");
        }

        return (pieces.Pieces[best.Index], $"piece {best.Index + 1} of {pieces.Pieces.Count}");
    }

    /// <summary>How far the purlin's line, where it meets the piece's side plane, lies from the piece's
    /// line clamped to its length: zero for the piece the purlin crosses.</summary>
    private static double CrossingDistance(MemberFrame piece, MemberFrame purlin)
    {
        var normal = piece.Side.Normalized();
        // Speed is how far the purlin advances along the side normal per unit of its length; near
        // zero, the purlin runs in the side plane and the division below would blow up.
        var speed = purlin.Along.Dot(normal);
        if (Math.Abs(speed) < 1e-6)
        {
            return double.MaxValue; // purlin parallel to the side plane: no crossing
        }

        // The purlin's line is met with the piece's side plane through its start face, then
        // projected onto the piece and clamped to 0..Length, so a crossing past either end counts
        // its distance from that end.
        var distance = (piece.StartFace - purlin.StartFace).Dot(normal) / speed;
        var onPurlin = purlin.StartFace + (purlin.Along * distance);
        var along = (onPurlin - piece.StartFace).Dot(piece.Along);
        var clamped = Math.Max(0, Math.Min(piece.Length, along));
        return (onPurlin - (piece.StartFace + (piece.Along * clamped))).Length;
    }

    /// <summary>The planner's member view of one framed member (the frame itself stays with the caller).</summary>
    private static CleatMember ToMember(MemberFrame f, string? piece) => new(
        f.Guid, f.Id, f.Profile, f.Material, f.Class, f.StartFace, f.Along, f.Up, f.Side, f.Length,
        f.Height ?? 0, f.Width ?? 0, f.FlangeThickness ?? 0, f.WebThickness ?? 0, f.RootRadius ?? 0, piece);

    /// <summary>
    /// Query-only: whatever else stands in the space of either leg of each cleat, both members
    /// excluded. An existing connection found there is a problem, or a warning when
    /// <paramref name="spec"/>.<see cref="CleatSpec.AllowExisting"/> is set.
    /// </summary>
    private static void CheckSite(Model model, CleatPlan plan, CleatSpec spec)
    {
        // Both members are excluded, since the cleats touch them by design and would otherwise
        // always be found.
        var exclude = new HashSet<int> { plan.Primary.Id, plan.Secondary.Id };
        foreach (var cleat in plan.Cleats)
        {
            // A connection spanning both legs is found twice, so finds are grouped by description
            // to report each once.
            var found = ConnectionSiteCheck.Find(model, ConnectionSiteCheck.PlateBox(cleat.FlangeLegMid, spec.Angle.Thickness), exclude)
                .Concat(ConnectionSiteCheck.Find(model, ConnectionSiteCheck.PlateBox(cleat.WebLegMid, spec.Angle.Thickness), exclude))
                .GroupBy(o => o.Description)
                .Select(g => g.First())
                .ToList();
            // Split divides the finds into those counted as an existing connection and those given
            // only as a member line; each goes to problems, or to warnings under allowExisting.
            var (rootsProblems, rootsWarnings) = ExistingConnectionSignal.Split(found);

            if (rootsProblems.Count > 0)
            {
                var list = string.Join("; ", rootsProblems);
                (spec.AllowExisting ? plan.Warnings : plan.Problems).Add(ExistingConnectionSignal.Note(
                    $"existing {list} already in the space of the planned {cleat.Word} cleat: this joint looks connected already. Delete the old connection first" +
                    (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway."),
                    spec.AllowExisting));
            }

            if (rootsWarnings.Count > 0)
            {
                (spec.AllowExisting ? plan.Warnings : plan.Problems).Add(ExistingConnectionSignal.MemberLine(rootsWarnings, cleat.Word + " cleat", spec.AllowExisting));
            }
        }
    }

    /// <summary>Cuts the purlin's bottom flange under each cleat, creates the cleats, welds each to the rafter and bolts them through the purlin's web, recording every guid into plan and created.</summary>
    private static string? Apply(Model model, CleatPlan plan, CleatSpec spec, MemberFrame primary, MemberFrame secondary, string standard, BoltOptionsDto? boltOptions, ILogger logger, CreatedObjects created)
    {
        var material = MaterialOf(plan);
        // Each cleat is finished, cut, cleat and weld, before the next starts, and the bolt group
        // comes only after all cleats exist, since it needs every cleat's guid.
        foreach (var cleat in plan.Cleats)
        {
            // The purlin's bottom flange is cut under the cleat first, then the cleat is built.
            var cut = CopeCutting.Cut(model, secondary.Part, cleat.NotchMid, cleat.NotchThickness, secondary.Material, created, logger,
                "bottom flange (" + cleat.Word + ")", "secondary", "purlin cleat");
            if (cut.Failure is not null)
            {
                return "The cut of the purlin's bottom flange on the " + cleat.Word + " side failed: " + cut.Failure;
            }

            // The notch guid is recorded at once so the result can report it even if a later step
            // fails.
            cleat.NotchGuid = cut.BooleanGuid;

            var part = PartFactory.Create("beam", new[] { cleat.Start.ToPoint(), cleat.End.ToPoint() });
            PartFactory.Apply(part, spec.Profile, material, plan.Primary.Class, "CLEAT", null, new PartPositionDto("MIDDLE", 0, "TOP", cleat.RotationOffset, "MIDDLE", 0));
            if (!part.Insert())
            {
                return "Tekla rejected the " + cleat.Word + " cleat (" + spec.Profile + ").";
            }

            // The cleat is tracked right after a successful insert, before its weld, so a failing
            // weld still rolls the cleat back.
            created.Add(part);
            cleat.Guid = part.Identifier.GUID.ToString();
            logger.LogInformation("MUTATION purlin cleat: {Side} cleat {Guid}.", cleat.Word, cleat.Guid);

            var weldResult = DetailOperations.CreateWeld(
                model,
                new WeldSpec(
                    plan.Primary.Guid,
                    cleat.Guid,
                    "WELD_TYPE_FILLET",
                    plan.WeldSize,
                    "WELD_TYPE_FILLET",
                    plan.WeldSize,
                    true,
                    null,
                    null,
                    null,
                    null,
                    5,
                    false),
                false,
                false,
                string.Empty,
                logger);
            if (!weldResult.Success || weldResult.Guid is null)
            {
                return $"The weld of the {cleat.Word} cleat to the {plan.Primary.Profile} failed: " + weldResult.Message;
            }

            // The weld is tracked by guid and id; one that cannot be read back lands in Untracked
            // and is listed in the rollback warning.
            EndPlateConnectionOperations.TrackByGuid(model, weldResult.Guid, weldResult.Id, created);
            cleat.WeldGuid = weldResult.Guid;
            // Weld checks starting with WARNING move to the warnings; the rest stay as checks.
            foreach (var check in weldResult.Checks ?? Array.Empty<string>())
            {
                (check.StartsWith("WARNING", StringComparison.Ordinal) ? plan.Warnings : plan.Checks).Add($"Weld of the {cleat.Word} cleat: " + check);
            }
        }

        // One bolt group through both cleats and the purlin's web, from the first bolt point towards
        // the second.
        var first = plan.BoltPoints[0];
        // A single bolt point has no second point to set the group's direction, so a point 100
        // along the joint's X axis is used; with one point the X spacing list is a single 0.
        var second = plan.BoltPoints.Count > 1 ? plan.BoltPoints[1] : first + (plan.X * 100);
        // Two planned points that coincide (under 1 apart) would give no direction either, so the
        // same fallback applies.
        if ((second - first).Length < 1)
        {
            second = first + (plan.X * 100); // coincident points: any direction, here along X
        }

        // The hole tolerance over the bolt size and a cut length of at least 100 past the pack.
        var bolt = BoltSettings.Resolve(boltOptions, plan.Hole - spec.BoltSize, Math.Max(100, plan.Pack + 50));

        // The first cleat is the bolt group's main part and the purlin the secondary; any further
        // cleats join as extra parts. Every cleat guid is set by this point, because a cleat that
        // failed to insert returned before the bolts.
        var boltSpec = new BoltSpec(
            plan.Cleats[0].Guid!,
            plan.Secondary.Guid,
            plan.Cleats.Skip(1).Select(c => c.Guid!).ToList(),
            new LocationDto(first.X, first.Y, first.Z, null, null, null, null, null, null),
            new LocationDto(second.X, second.Y, second.Z, null, null, null, null, null, null),
            standard,
            spec.BoltSize,
            plan.BoltPoints.Count == 1 ? new List<double> { 0 } : Enumerable.Repeat(spec.Pitch, plan.BoltPoints.Count - 1).ToList(),
            new List<double> { 0 },
            "site",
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
            plan.Z.ToVector(),
            bolt.ThreadInMaterial,
            false,
            null);
        var boltResult = DetailOperations.CreateBoltGroup(model, boltSpec, false, false, string.Empty, logger);
        if (!boltResult.Success || boltResult.Guid is null)
        {
            return "The bolt group through the purlin's web failed: " + boltResult.Message;
        }

        EndPlateConnectionOperations.TrackByGuid(model, boltResult.Guid, boltResult.Id, created);
        plan.BoltGuid = boltResult.Guid;
        foreach (var check in boltResult.Checks ?? Array.Empty<string>())
        {
            (check.StartsWith("WARNING", StringComparison.Ordinal) ? plan.Warnings : plan.Checks).Add("Bolts: " + check);
        }

        return null;
    }

    /// <summary>Three ready-to-render views (main plus elevation/plan insets) of the planned cleats, over what the joint shares: the two members and the joint frame.</summary>
    private static TeklaMcpServer.Services.Sketch.ConnectionSketchInput SketchInputFor(CleatPlan plan, MemberFrame primary, MemberFrame secondary)
    {
        var sketch = new TeklaMcpServer.Services.Sketch.ConnectionSketchInput(
            new List<TeklaMcpServer.Services.Sketch.ConnectionSketchMember>
            {
                ConnectionSketchInputs.Member(primary, "primary", null, "I"),
                ConnectionSketchInputs.Member(secondary, "secondary", null, "I"),
            },
            ConnectionSketchInputs.Frame(plan.Origin, plan.X, plan.Y, plan.Z),
            "Purlin cleats: " + ConnectionSketchInputs.Name("secondary", secondary) + " on " +
            ConnectionSketchInputs.Name("primary", primary) + ", " +
            $"{plan.Cleats.Count} cleat(s), {plan.BoltPoints.Count} bolt(s)");
        sketch.Layout = "auto";
        sketch.Caption = "Planned purlin cleats (dry run): three views of the joint";
        return sketch;
    }

    /// <summary>Builds the result wire object, lifting the cleats' and their bolts' guids.</summary>
    private static PlateConnectionResultDto Result(CleatPlan plan, string standard, EditSummaryDto summary, bool success, bool rolledBack, string message, PlannedConnectionGeometry? geometry = null, IReadOnlyList<int>? previewIds = null)
    {
        // Welds are listed from the plan, so a dry run or a failure shows them with a null guid.
        var welds = plan.Cleats.Select(c => new PlateConnectionWeldResultDto(
            "primary", "cleat " + c.Word, "fillet", plan.WeldSize, true, "on the flange", c.WeldGuid)).ToList();
        return new PlateConnectionResultDto(
            Summary: summary,
            Success: success,
            PrimaryGuid: plan.Primary?.Guid,
            PrimaryProfile: plan.Primary?.Profile,
            SecondaryGuid: plan.Secondary?.Guid,
            SecondaryProfile: plan.Secondary?.Profile,
            SecondaryEnd: plan.SecondaryEnd,
            JointType: "cleat",
            JointFrame: plan.FrameReady ? new PlateJointFrameDto(plan.Origin.ToPoint(), plan.X.ToVector(), plan.Y.ToVector(), plan.Z.ToVector()) : null,
            Faces: Array.Empty<string>(),
            Plates: Array.Empty<PlateConnectionPlateResultDto>(),
            BoltGroups: Array.Empty<PlateConnectionBoltResultDto>(),
            Welds: welds,
            Fitting: null,
            FittingGuid: null,
            Checks: plan.Checks,
            Warnings: plan.Warnings,
            Problems: plan.Problems,
            RolledBack: rolledBack,
            Message: message,
            PlannedGeometry: geometry,
            PreviewGraphicIds: previewIds)
        {
            // Null, not an empty list, when the plan has no cleats, and the same for the bolts
            // below.
            Cleats = plan.Cleats.Count == 0 ? null : plan.Cleats.Select(c => new PlateCleatResultDto(
                c.Word,
                plan.Spec.Profile,
                MaterialOf(plan),
                plan.CleatLength,
                c.RotationOffset,
                new[] { c.Start.ToPoint(), c.End.ToPoint() },
                c.Corners.Select(p => p.ToPoint()).ToList(),
                c.Description,
                c.Guid,
                c.WeldGuid,
                c.NotchGuid)).ToList(),
            CleatBolts = plan.BoltPoints.Count == 0 ? null : new PlateCleatBoltsResultDto(
                standard,
                plan.Spec.BoltSize,
                plan.BoltPoints.Select(p => p.ToPoint()).ToList(),
                plan.BoltsDescription,
                plan.BoltGuid),
        };
    }
}
