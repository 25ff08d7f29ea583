/*
 * Builds a fin plate joint between two I-section members of a Tekla model. The members come from
 * GUIDs or from the current selection. Build resolves them, plans the joint in a local frame, runs
 * catalog and site checks, and then either returns a dry-run plan or, once confirmed, creates a
 * fitting, copes, a plate, a bolt group and a weld. A private Joint object carries the frame, the
 * plan and the checks, warnings and problems through every step, and any non-empty problem list
 * stops the build. PlanJoint must set the frame before G, PlateOutline, CheckSite, Apply or the
 * sketch are used. A failed build is undone through the CreatedObjects tracker, and all of it runs
 * inside GlobalPlane.Run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;
using TeklaMcpServer.Structure;

using Model = Tekla.Structures.Model.Model;
using Point = Tekla.Structures.Geometry3d.Point;

namespace TeklaMcpServer.Services;

/// <summary>
/// Fin-plate joint execution for <c>obdedor_build_fin_plate_connection</c>: a
/// secondary framed into the FLANGE or the web of a vertical column or the
/// SIDE of a beam; a plate welded to the primary and bolted to the secondary's
/// web, with copes on the secondary where the plan needs them.
/// <see cref="FinPlatePlanner"/> owns the geometry orientation-free; this
/// file reads the joint, builds inside the single rollback boundary and verifies
/// from the model.
/// </summary>
public static class FinPlateConnectionOperations
{
    public const int MaxBoltRows = 20;

    /// <summary>
    /// Refusal text handed to ConnectionBuildConfirm.Require when a real build (dryRun=false) is
    /// asked for without confirmation.
    /// </summary>
    public const string ConfirmRefusal = "Refused: dryRun=false needs confirm=true - the secondary is fitted (changed), "
        + "possibly coped, and a plate, bolts and a weld created. Run with dryRun=true first and check the bolt rows and lines with the user.";

    /// <summary>
    /// Kind key passed to ConnectionBuildConfirm.Require together with the confirm flag.
    /// </summary>
    public const string ConfirmKind = "buildFinPlate";

    /// <summary>
    /// Cosine threshold for "parallel": an axis or a dot product of unit vectors at or above 0.9998
    /// in size counts as aligned, which is within about 1.15 degrees.
    /// </summary>
    private const double Square = 0.9998;
    /// <summary>
    /// Sine threshold for "horizontal": an axis whose Z component is at most 0.0175 in size lies
    /// within about 1 degree of level.
    /// </summary>
    private const double Level = 0.0175;
    /// <summary>
    /// Largest gap, in mm, between the secondary's nearest end face and the primary's solid box at
    /// which the two still count as meeting.
    /// </summary>
    private const double MaxEndDistance = 50;

    /// <summary>
    /// dryRun only plans and reports. A real build needs confirm and creates the objects. commit is
    /// forwarded to CommitIfRequested only after a successful build.
    /// </summary>
    public static FinPlateConnectionResultDto Build( Model model, FinPlateConnectionSpec spec, bool dryRun, bool confirm, bool commit, string? commitMessage, ILogger logger )
    {
        return GlobalPlane.Run( model, () =>
        {
            // Bad members (unknown GUID, same part, ends too far apart, wrong selection) throw
            // ModelEditValidationException here instead of being added as problems.
            var joint = ResolveMembers( model, spec );
            PlanJoint( joint, spec );
            // Uses the same default arguments (2, 100) as Apply, so the described bolt settings
            // match the bolts that will be created.
            joint.Checks.Add( BoltSettings.Resolve( spec.BoltOptions, 2, 100 ).Describe() );
            joint.Checks.Add( "Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on a face; each plate's facePlanes gives its two faces." );

            // The catalog check runs only on a clean plan, because Profile and Material stay empty
            // until PlanJoint reaches its end.
            if (joint.Problems.Count == 0)
            {
                var stock = CatalogChecks.Refusal( CatalogChecks.Run( [joint.Profile], [joint.Material] ) );
                if (stock != null) joint.Problems.Add( stock );
            }
            // CheckSite needs the plate outline, which exists only when the plan succeeded.
            if (joint.Problems.Count == 0)
                CheckSite( model, joint, spec );

            // Expected objects are the fitting, plate, bolt group and weld (4) plus one per cope.
            // For example, 2 copes give 6.
            var copeCount = joint.Plan?.Copes.Count ?? 0;
            var expected = 4 + copeCount;
            // Refused before anything is touched: the summary reports 1 expected and 0 created.
            if (joint.Problems.Count > 0)
                return Result( joint, ModelEditValidation.Summarize( 1, 0, dryRun, commit, null, false, null, 0 ), false, false,
                    "Refused: fix every item in problems and call again; nothing was changed." );

            // Plan is non-null here: every path in PlanJoint that leaves Plan unset also adds a
            // problem, and problems are empty at this point.
            var shape = $"1 fin plate, 1 bolt group ({joint.Plan!.Rows.Count} row(s) x {joint.Plan.Lines.Count} line(s)), 1 fitting, "
                + $"1 weld" + (copeCount > 0 ? $" and {copeCount} cope(s)" : "");
            if (dryRun)
            {
                // A dry run computes the plate and bolt geometry. Preview graphics are drawn only
                // when asked for, and preview failures become warnings, never problems.
                var join = PlanGeometry( joint, spec );
                var message = "DRY RUN: " + shape + " planned. Check every bolt row and line against the drawing, then run again with dryRun=false and confirm=true.";
                IReadOnlyList<int>? previewIds = null;
                if (spec.Preview)
                {
                    var preview = ConnectionPreview.Draw( join, logger );
                    previewIds = preview.Ids;
                    joint.Warnings.AddRange( preview.Failures.Select( f => "WARNING: preview: " + f ) );
                    message += ConnectionPreview.Describe( preview );
                }
                // In a dry run the expected count is reported as both planned and created.
                var dryAnswer = Result( joint, ModelEditValidation.Summarize( expected, expected, true, commit, null, true, null, 0 ), true, false,
                    message, join, previewIds );
                // opt-in, no extra geometry: the plan above IS the drawing.
                return spec.Sketch ? dryAnswer with { SketchInput = SketchInputFor( joint, spec ) } : dryAnswer;
            }

            // Confirmation is required only here, after every check has passed, so refused calls
            // and dry runs never ask for it.
            ConnectionBuildConfirm.Require( model, confirm, ConfirmKind, "Build fin plate connection", ConfirmRefusal,
                "Build the fin plate connection (PL" + MemberFrameOperations.Format( spec.PlateThickness ) + ") of the " + ConnectionBuildConfirm.Member( joint.Secondary )
                    + " into the " + ConnectionBuildConfirm.Member( joint.Primary ),
                ConnectionBuildConfirm.EndOf( joint.Secondary, joint.End ), "Creates " + shape + "; the secondary is fitted" + (copeCount > 0 ? " and coped" : ""),
                count: 1 );
            // Checked immediately before the first insert so that no model object is created while
            // a macro runs.
            MacroGuard.ThrowIfMacroRunning();

            // Every inserted object is recorded here so that Rollback can delete it if a later
            // step fails.
            var created = new CreatedObjects();
            string? failure;
            // An exception is turned into a failure message, so thrown and returned failures take
            // the same rollback path.
            try { failure = Apply( model, joint, spec, created, logger ); }
            catch (Exception ex) { logger.LogWarning( ex, "build fin plate connection threw." ); failure = "The build threw: " + ex.Message; }

            if (failure != null)
            {
                // Rollback's return value is the number of objects left in the model. A non-zero
                // value adds a warning listing the untracked ones and reports rolledBack as false.
                var deleted = EndPlateConnectionOperations.Rollback( created, logger, "fin plate connection" );
                joint.Problems.Add( failure );
                if (deleted > 0) joint.Problems.Add( $"WARNING: {deleted} object(s) created before the failure could not be deleted; check the model."
                    + (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join( ", ", created.Untracked ) + "." : "") );
                return Result( joint, EndPlateConnectionOperations.FailureSummary( expected, commit, deleted ), false, deleted == 0,
                    "Failed; everything this call created was deleted again" + (deleted > 0 ? " except what is listed in problems." : ".") );
            }

            // Commit happens only after every step, including the weld, has succeeded.
            var committed = ModelEditOperations.CommitIfRequested( model, false, commit, true, commitMessage, "build_fin_plate_connection", logger, out var commitError );
            // The weld GUIDs recorded by CreatedObjects are added to the successful result.
            return Result( joint, ModelEditValidation.Summarize( expected, created.Count, false, commit, committed, true, commitError, 0 ), true, false,
                $"Built: {created.Count} object(s) created. Read the warnings (bolt positions, the weld and the assembly were checked in the model)." ) with
            {
                WeldGuids = created.WeldGuidsOrNull,
            };
        } );
    }

    /// <summary>
    /// Explicit primary and secondary GUIDs take priority. Without both, exactly two beams or
    /// columns must be selected in Tekla, and their roles are worked out geometrically.
    /// </summary>
    private static Joint ResolveMembers( Model model, FinPlateConnectionSpec spec )
    {
        if (spec.Primary != null && spec.Secondary != null)
        {
            var first = Measure( model, spec.Primary, "primary" );
            var other = Measure( model, spec.Secondary, "secondary" );
            // Compared by model ID, so the same part passed under both roles is refused.
            if (first.Id == other.Id) throw new ModelEditValidationException( "primary and secondary are the same part." );
            // Only the secondary's ends are measured, against the primary's solid box.
            var (distance, end) = NearestEnd( other, first );
            if (distance > MaxEndDistance) throw new ModelEditValidationException(
                Invariant( $"Neither end of the secondary ({other.Profile}) is at the primary ({first.Profile}): the nearest, its {end}, is {distance:0.#} mm away. Check which member is which (obdedor_describe_joint)." ) );
            return new Joint( first, other, end );
        }

        var picked = new List<string>();
        // Only Beam objects are counted. The scan stops once 3 are found, which is already enough
        // to refuse, so a large selection is not read in full.
        var selection = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
        while (selection.MoveNext() && picked.Count < 3)
            if (selection.Current is Tekla.Structures.Model.Beam) picked.Add( selection.Current!.Identifier.GUID.ToString() );
        if (picked.Count != 2) throw new ModelEditValidationException( $"Select exactly the two members in Tekla ({picked.Count} beam(s)/column(s) selected), or pass primary and secondary." );

        var a = Measure( model, picked[0], "selected member " + picked[0] );
        var b = Measure( model, picked[1], "selected member " + picked[1] );
        var (aDistance, aEnd) = NearestEnd( a, b );
        var (bDistance, bEnd) = NearestEnd( b, a );
        // Vertical means the member axis is within the Square tolerance of global Z.
        var aVertical = Math.Abs( a.Along.Z ) >= Square;
        var bVertical = Math.Abs( b.Along.Z ) >= Square;
        // If exactly one member is vertical, it becomes the primary and the other member's nearest
        // end is used. Otherwise the member whose end is closer to the other one is the secondary.
        // For example, with aDistance 2 and bDistance 400, a becomes the secondary at aEnd.
        var joint = aVertical != bVertical
            ? aVertical ? (bDistance, new Joint( a, b, bEnd )) : (aDistance, new Joint( b, a, aEnd ))
            : aDistance <= bDistance ? (aDistance, new Joint( b, a, aEnd )) : (bDistance, new Joint( a, b, bEnd ));
        // Item1 is the chosen secondary's end distance and Item2 is the joint.
        if (joint.Item1 > MaxEndDistance) throw new ModelEditValidationException(
            Invariant( $"The secondary's end is not at the other member (nearest: {joint.Item1:0.#} mm). Select the two members that meet." ) );
        return joint.Item2;
    }

    private static MemberFrame Measure( Model model, string guid, string role )
    {
        // Resolve returns null with a reason for an unknown or unusable GUID, and the role is
        // prefixed to that reason in the exception.
        var part = ModelEditOperations.Resolve( model, guid, out var reason )
            ?? throw new ModelEditValidationException( role + ": " + reason );
        return MemberFrameOperations.Measure( model, part, role );
    }

    /// <summary>The nearest-end of <paramref name="member"/> to the other member's solid: its distance and which end.</summary>
    private static (double Distance, string End) NearestEnd( MemberFrame member, MemberFrame other )
    {
        // A member without a solid cannot be measured against, so it is refused.
        var box = SolidProbe.BoxOf( other.Part ) ?? throw new ModelEditValidationException( other.Guid + " has no solid." );
        var distanceStart = MemberFrameOperations.DistanceToBox( member.StartFace, box );
        var distanceEnd = MemberFrameOperations.DistanceToBox( member.EndFace, box );
        // A tie between the two ends goes to the start.
        return distanceStart <= distanceEnd ? (distanceStart, "start") : (distanceEnd, "end");
    }

    /// <summary>
    /// Validates the members, builds the local frame, classifies the support face, converts the
    /// members into planner inputs, and copies the planner's plan, checks, warnings and problems
    /// onto the joint.
    /// </summary>
    private static void PlanJoint( Joint j, FinPlateConnectionSpec spec )
    {
        var primary = j.Primary;
        var secondary = j.Secondary;
        // Both members must be I/H sections. The early return below keeps the .Value reads of
        // their dimensions from running on a non-I profile.
        foreach (var (profile, role) in new[] { (primary, "primary"), (secondary, "secondary") })
            if (!profile.IsISection) j.Problems.Add( "The " + role + " (" + profile.Profile + ") cannot be used: " + profile.MissingForISection()
                + ". This tool supports I/H sections (IPE, HEA, HEB, UB, UC, ...)." );
        if (j.Problems.Count > 0) return;

        // The secondary must be level and upright, because the frame below takes E2 straight from
        // its Up vector.
        if (Math.Abs( secondary.Along.Z ) > Level) j.Problems.Add( "The secondary (" + secondary.Profile + ") is sloped; this tool builds fin plates for horizontal secondaries only." );
        else if (secondary.Up.Z < Square) j.Problems.Add( "The secondary's web (" + secondary.Profile + ") is not vertical (the beam is rotated about its axis); not supported." );

        // The primary is either a vertical column or a level beam with a vertical web; nothing in
        // between is accepted.
        var primaryVertical = Math.Abs( primary.Along.Z ) >= Square;
        if (!primaryVertical)
        {
            if (Math.Abs( primary.Along.Z ) > Level) j.Problems.Add( "The primary (" + primary.Profile + ") is neither a vertical column nor a horizontal beam; not supported." );
            else if (primary.Up.Z < Square) j.Problems.Add( "The primary's web (" + primary.Profile + ") is not vertical (the beam is rotated about its axis); not supported." );
        }
        if (j.Problems.Count > 0) return;

        // e1 points out of the secondary's connected end towards the primary; E1 points back along the secondary
        var e1 = j.End == "start" ? -secondary.Along : secondary.Along;
        // E2 is the secondary's web-vertical direction, and E3 = E1 x E2 completes a right-handed
        // frame, normalized.
        j.E1 = -e1;
        j.E2 = secondary.Up;
        j.E3 = j.E1.Cross( j.E2 ).Normalized();

        double faceCoordinate;
        // The face is chosen by which primary axis E1 lines up with. faceCoordinate is the face's
        // distance from the primary's centre along E1: half the height for a column flange (a 300
        // mm deep column gives 150), half the web thickness for a web.
        if (primaryVertical && Math.Abs( j.E1.Dot( primary.Up ) ) >= Square)
        {
            j.Kind = "column-flange";
            faceCoordinate = primary.Height.Value / 2;   // the column's flange face
        }
        else if (primaryVertical && Math.Abs( j.E1.Dot( primary.Side ) ) >= Square)
        {
            j.Kind = "column-web";
            faceCoordinate = primary.WebThickness.Value / 2;
        }
        else if (!primaryVertical && Math.Abs( j.E1.Dot( primary.Side ) ) >= Square)
        {
            j.Kind = "beam-web";
            faceCoordinate = primary.WebThickness.Value / 2;
        }
        else
        {
            // An E1 along a beam primary's own axis means the members meet end to end. Any other
            // orientation is reported as skewed.
            j.Problems.Add( !primaryVertical && Math.Abs( j.E1.Dot( primary.Along ) ) >= Square
                ? "The " + secondary.Profile + " meets the " + primary.Profile + " end to end; a fin plate joint needs it to frame into a column or the SIDE of a beam."
                : "The " + secondary.Profile + " is not square to the " + primary.Profile + "'s "
                    + (primaryVertical ? "flange or web" : "web") + " (skewed joint); not supported." );
            return;
        }

        // where the secondary meets that face
        var alongPrimary = (primary.StartFace + j.E1 * faceCoordinate - secondary.StartFace).Dot( j.E1 ) / secondary.Along.Dot( j.E1 );
        var primaryFace = secondary.StartFace + secondary.Along * alongPrimary;

        var secondaryHeight = secondary.Height.Value;
        var secondaryWebCentreLine = primaryFace + j.E2 * (secondaryHeight / 2);
        // The frame origin sits on the primary face, half the secondary's height up along E2.
        // Every local coordinate the planner returns is relative to this point.
        j.Origin = secondaryWebCentreLine;
        // setbackS is how far the secondary's current connected end stands from the origin along
        // E1.
        var baselineS = (j.End == "start" ? secondary.StartFace : secondary.EndFace) - j.Origin;
        var setbackS = baselineS.Dot( j.E1 );
        // sideC is the origin's E3 offset from the column's axis point, and elevationZ is the E2
        // height of a beam primary's mid-height-plus-half point above the origin. Each is 0 for
        // the other kind of primary.
        var sideC = primaryVertical ? (j.Origin - primary.StartFace).Dot( j.E3 ) : 0;                       // the column's web-centre plane
        var elevationZ = primaryVertical ? 0 : (primary.StartFace + primary.Up * (primary.Height.Value / 2) - j.Origin).Dot( j.E2 );

        if (primaryVertical)
        {
            // top is the origin's position along the column. The warning fires when it lies before
            // the column's start, or when top minus the secondary's height passes the column's
            // length, each with 0.5 mm slack. For example, length 4000, top 4400 and height 300
            // give 4100 > 4000.5.
            var top = (j.Origin - primary.StartFace).Dot( primary.Along );
            if (top < -0.5 || top - secondaryHeight > primary.Length + 0.5) j.Warnings.Add(
                Invariant( $"The {secondary.Profile} is not wholly beside the {primary.Profile} column (its top is {top:0.#} mm along the column of {primary.Length:0.#})." ) );
        }
        else
        {
            // from is where the joint sits along a beam primary. Within one plate thickness of
            // either end, the plate may miss the web.
            var from = (primaryFace - primary.StartFace).Dot( primary.Along );
            j.Checks.Add( Invariant( $"The {secondary.Profile}'s {StructureWording.EndPhrase( j.End )} frames into the side of the {primary.Profile}, {from:0.#} mm along it from its start." ) );
            if (from - spec.PlateThickness < 0 || from + spec.PlateThickness > primary.Length) j.Warnings.Add( "The joint is at an end of the " + primary.Profile + "; check the fin plate lands on its web." );
        }

        // The planner receives only sizes and the three local offsets, with a missing root radius
        // passed as 0. Its outline, bolts and copes come back in this joint's local frame.
        var plan = FinPlatePlanner.Plan( new FinPlateJoint( j.Kind, primary.Profile, secondary.Profile,
            primary.Height.Value, primary.Width.Value, primary.FlangeThickness.Value, primary.WebThickness.Value, primary.RootRadius ?? 0,
            secondaryHeight, secondary.Width.Value, secondary.FlangeThickness.Value, secondary.WebThickness.Value,
            secondary.RootRadius ?? 0, elevationZ, sideC, setbackS ), spec );
        j.Plan = plan;
        j.Checks.AddRange( plan.Checks );
        j.Warnings.AddRange( plan.Warnings );
        j.Problems.AddRange( plan.Problems );
        // The planner's SideSign picks the web side, and the side is also named by its global
        // direction for the user.
        j.PlateSide = (plan.SideSign > 0 ? "left" : "right") + " (" + Direction( j.E3 * plan.SideSign ) + " side of the " + secondary.Profile + "'s web)";
        j.Profile = "PL" + MemberFrameOperations.Format( spec.PlateThickness );
        // With no plate material given, the primary's material is used.
        j.Material = spec.PlateMaterial ?? primary.Material;
        // Reported only on a clean plan, because otherwise the problems already stop the build.
        if ((primary.RootRadius == null || secondary.RootRadius == null) && plan.Problems.Count == 0)
            j.Warnings.Add( "A root radius could not be read from the catalog and was taken as 0; the clearances near the flanges are optimistic." );
    }

    /// <summary>
    /// Site checks run before any change: existing connection objects in the plate's space, a
    /// secondary end that already stands at the gap, and whether the plate would touch the primary
    /// for its weld.
    /// </summary>
    private static void CheckSite( Model model, Joint j, FinPlateConnectionSpec spec )
    {
        var box = ConnectionSiteCheck.PlateBox( j.PlateOutline, spec.PlateThickness );
        // The two members themselves always fill the plate's space, so they are left out of the
        // search.
        var skip = new HashSet<int> { j.Primary.Id, j.Secondary.Id };
        var (sursLesLieux, unaParti) = ExistingConnectionSignal.Split( ConnectionSiteCheck.Find( model, box, skip ) );
        // allowExisting only moves the finding from problems (which refuse) to warnings (which are
        // reported while the build goes ahead).
        if (sursLesLieux.Count > 0) (spec.AllowExisting ? j.Warnings : j.Problems).Add( ExistingConnectionSignal.Note(
            "existing " + string.Join( "; ", sursLesLieux ) + " already in the space of the planned fin plate: this joint looks connected already. Delete the old connection first" + (spec.AllowExisting ? " (building anyway: allowExisting=true)." : ", or pass allowExisting=true to build anyway."),
            spec.AllowExisting ) );
        if (unaParti.Count > 0) (spec.AllowExisting ? j.Warnings : j.Problems).Add( ExistingConnectionSignal.MemberLine( unaParti, "fin plate", spec.AllowExisting ) );

        var secondaryAtFace = j.End == "start" ? j.Secondary.StartFace : j.Secondary.EndFace;
        // The end's E1 distance from the face is compared with Gap. A difference under 1 mm
        // suggests an earlier fitting at the same place.
        if (Math.Abs( (secondaryAtFace - j.Origin).Dot( j.E1 ) - spec.Gap ) < 1)
            j.Warnings.Add( Invariant( $"The {j.Secondary.Profile} already ends {spec.Gap:0.#} mm from the face, exactly where this connection fits it: it may have been connected before." ) );

        // the weld needs the plate in contact with the primary (within 2 mm)
        Solid primarySolid;
        try { primarySolid = j.Primary.Part.GetSolid(); } catch { primarySolid = null!; }
        var contact = SolidProbe.NearestContact( box, primarySolid, 1000 );
        // A nearest surface within 2 mm counts as contact. The search reaches out to 1000 mm, and
        // the two warning texts tell a far surface apart from none found.
        if (contact is ( _, var gap ) && gap <= 2)
            j.Checks.Add( "The planned fin plate touches the " + j.Primary.Profile + " (checked against the model), so its weld has contact." );
        else
            j.Warnings.Add( contact is ( var side, var dist )
                ? Invariant( $"WARNING: the planned fin plate would not touch the {j.Primary.Profile}: its nearest surface is {dist:0.#} mm away on the plate's {side} side. Check the joint before building." )
                : "WARNING: the planned fin plate would not touch the " + j.Primary.Profile + " (nothing within 1000 mm). Check the joint before building." );
    }

    /// <summary>The build. Returns null on success, or a message when it must be undone.</summary>
    private static string? Apply( Model model, Joint j, FinPlateConnectionSpec spec, CreatedObjects created, ILogger logger )
    {
        var plan = j.Plan!;
        // Local (Gap, 0, 0) is the point on the secondary's web centre line Gap mm out from the
        // primary face.
        var baseline = j.G( new Vec3( spec.Gap, 0, 0 ) );                       // where the secondary's end must stand

        // the fitting cuts the secondary square at the gap from the primary's face
        var end = new Fitting { Father = j.Secondary.Part };
        // With axes E2 and E3, the plane's normal is E2 x E3 = E1, so the cut is square to the
        // secondary's axis.
        end.Plane = new Plane
        {
            Origin = new Point( baseline.X, baseline.Y, baseline.Z ),
            AxisX = new Vector( j.E2.X, j.E2.Y, j.E2.Z ),
            AxisY = new Vector( j.E3.X, j.E3.Y, j.E3.Z ),
        };
        // Each step returns a message on failure and leaves the objects created so far in created,
        // so Build can roll them back.
        if (!end.Insert()) return "Tekla rejected the fitting on the secondary " + j.Secondary.Guid + ".";
        // The fitting is recorded immediately after its insert, before anything else can fail.
        created.Add( end ); j.FittingGuid = end.Identifier.GUID.ToString();
        logger.LogInformation( "MUTATION fin plate connection: fitting {Fitting} on {Beam}.", j.FittingGuid, j.Secondary.Guid );

        // The copes are cut before the plate is made, and the first cope failure ends the build.
        foreach (var cope in plan.Copes)
            if (CutCope( model, j, cope, created, logger ) is { } error) return error;

        // The outline is the global mid-plane polygon, and the MIDDLE depth position centres the
        // plate's thickness on it.
        var plate = PartFactory.Create( "plate", j.PlateOutline.Select( v => new PointDto( v.X, v.Y, v.Z ) ).ToList(), null );
        PartFactory.Apply( plate, j.Profile, j.Material, j.Primary.Class, "FIN PLATE", null, new PartPositionDto( "MIDDLE", 0, "TOP", 0, "MIDDLE", 0 ), null, null );
        if (!plate.Insert()) return "Tekla rejected the fin plate.";
        created.Add( plate ); j.PlateGuid = plate.Identifier.GUID.ToString();
        logger.LogInformation( "MUTATION fin plate connection: fin plate {Guid}.", j.PlateGuid );

        // The planner's two local bolt-group points and its bolt axis are mapped into global space
        // with the joint frame.
        var boltFirst = j.G( plan.BoltFirst );
        var boltSecond = j.G( plan.BoltSecond );
        var boltAxis = (j.E1 * plan.BoltAxis.X + j.E2 * plan.BoltAxis.Y + j.E3 * plan.BoltAxis.Z).Normalized();
        // Uses the same default arguments as the description added in Build.
        var bolts = BoltSettings.Resolve( spec.BoltOptions, 2, 100 );
        // The plate is the bolted-to part and the secondary is the part bolted through.
        var boltSpec = new BoltSpec( j.PlateGuid, j.Secondary.Guid, Array.Empty<string>(),
            new LocationDto( boltFirst.X, boltFirst.Y, boltFirst.Z, null, null, null, null, null, null ),
            new LocationDto( boltSecond.X, boltSecond.Y, boltSecond.Z, null, null, null, null, null, null ),
            spec.BoltStandard, spec.BoltSize, plan.SpacingX, plan.SpacingY, spec.BoltType,
            bolts.Tolerance, bolts.CutLength, bolts.ExtraLength, true, bolts.Nut1, bolts.Nut2, bolts.Washer1, bolts.Washer2, bolts.Washer3,
            new PartPositionDto( "MIDDLE", 0, "FRONT", 0, "MIDDLE", 0 ), boltAxis.ToVector(), bolts.ThreadInMaterial, false, null );
        var boltResult = DetailOperations.CreateBoltGroup( model, boltSpec, false, false, "", logger );
        if (!boltResult.Success || boltResult.Guid == null) return "Bolt group failed: " + boltResult.Message;
        // The bolt group is registered by GUID so that Rollback can delete it too.
        EndPlateConnectionOperations.TrackByGuid( model, boltResult.Guid, boltResult.Id, created );
        j.BoltGroupGuid = boltResult.Guid;
        // Only the bolt creation's WARNING-prefixed checks are passed on to the user.
        j.Warnings.AddRange( (boltResult.Checks ?? Array.Empty<string>()).Where( c => c.StartsWith( "WARNING", StringComparison.Ordinal ) ) );

        // verify the bolts against the model, not the caller's spec, and warn on any difference
        EndPlateConnectionOperations.CheckBoltPattern( model, boltResult.Guid, j.Origin, j.E2, j.E1, plan.ExpectedBolts, j.Warnings );

        // A returned weld message triggers the same rollback as any other failed step.
        var weldFailure = EndPlateConnectionOperations.Weld( model, j.Primary.Guid, j.PlateGuid, spec.WeldSize, "primary to fin plate", j.Warnings, created, logger, null, null );
        if (weldFailure != null) return weldFailure;

        // The assembly check only adds a check or a warning and never fails the build.
        CheckAssembly( model, j );
        return null;
    }

    /// <summary>One cope: the secondary is cut by its cutter and the cut's guid is recorded.
    /// Returns the failure, or null.</summary>
    private static string? CutCope( Model model, Joint j, FinPlateCopePlan cope, CreatedObjects created, ILogger logger )
    {
        // The cutter outline is converted from local to global with G before cutting. Cutter
        // objects recorded in created are rolled back like the rest.
        var outcome = CopeCutting.Cut( model, j.Secondary.Part, cope.CutterOutline.Select( j.G ).ToList(), cope.CutterThickness,
            j.Secondary.Material, created, logger, cope.Where, "secondary", "fin plate connection", -1, 0 );
        // The boolean's GUID is stored under the cope's Where key, so a second cope with the same
        // key would replace the first entry.
        if (outcome.Failure == null && outcome.BooleanGuid != null)
            j.CopeGuids[cope.Where] = outcome.BooleanGuid;
        return outcome.Failure;
    }

    /// <summary>Does the fin plate belong to the primary's assembly? A fin plate must be welded in the shop, so
    /// warn and say how to move it (obdedor_add_to_assembly).</summary>
    private static void CheckAssembly( Model model, Joint j )
    {
        // Any exception while re-reading the plate becomes a warning, because the build itself has
        // already succeeded.
        try
        {
            if (ModelEditOperations.Resolve( model, j.PlateGuid, out _ ) is not Part plate)
            {
                j.Warnings.Add( "The fin plate's assembly was not checked: the plate could not be re-read." );
                return;
            }
            var mainPart = plate.GetAssembly()?.GetMainPart();
            // The plate's assembly main part is compared with the primary by model ID.
            if (mainPart != null && mainPart.Identifier.ID == j.Primary.Id)
                j.Checks.Add( "The fin plate is in the " + j.Primary.Profile + "'s assembly (shop weld)." );
            else j.Warnings.Add( "WARNING: the fin plate is not in the " + j.Primary.Profile + "'s assembly (its main part is "
                + (mainPart == null ? "unknown" : mainPart.Identifier.ID.ToString( CultureInfo.InvariantCulture ))
                + "). Check with obdedor_get_assembly; obdedor_add_to_assembly can fix it." );
        }
        catch (Exception ex) { j.Warnings.Add( "The fin plate's assembly was not checked: " + ex.Message ); }
    }

    /// <summary>The joint's model before it is built: the plate and its bolts.</summary>
    private static PlannedConnectionGeometry PlanGeometry( Joint j, FinPlateConnectionSpec spec )
    {
        // Dry-run geometry only: one plate slab from the mid-plane outline and one bolt group,
        // with nothing inserted.
        var plan = j.Plan!;
        var parts = new List<PlannedPlate> { PlannedGeometryBuilder.Plate( "fin_plate", j.PlateOutline, spec.PlateThickness ) };
        var boltGroups = new List<PlannedBoltGroup>
        {
            PlannedGeometryBuilder.Bolts( "bolts", plan.ExpectedBolts.Select( b => j.G( new Vec3( b.Item2, b.Item1, plan.PlateMidS ) ) ).ToList(), spec.BoltSize ),
        };
        return new( parts, boltGroups );
    }

    /// <summary>What <c>DrawConnectionSketch</c> needs for the section and the plan: the two profile cross-sections and the
    /// joint's own points, with the secondary placed at the gap from the primary's face.</summary>
    private static ConnectionSketchInput SketchInputFor( Joint j, FinPlateConnectionSpec spec )
    {
        var plan = j.Plan!;
        // A catalog height is preferred, and a missing one falls back to the measured height.
        var secondaryHeight = j.Secondary.Height ?? j.Secondary.MeasuredHeight;      // the web centre line runs at half the height
        var secondaryWebThickness = j.Secondary.WebThickness ?? 0;
        // Moves the secondary's sketch origin Gap mm off the face along E1 and down half its
        // height along E2.
        var secondaryOrigin = j.Origin + j.E1 * spec.Gap - j.E2 * (secondaryHeight / 2);
        var members = new List<ConnectionSketchMember>
        {
            ConnectionSketchInputs.Member( j.Primary, "primary" ),                        // at its own origin
            ConnectionSketchInputs.Member( j.Secondary, "secondary", secondaryOrigin, "I" ),  // at the gap from the primary's face
        };
        var boltAlong = j.E1 * plan.BoltAxis.X + j.E2 * plan.BoltAxis.Y + j.E3 * plan.BoltAxis.Z;
        var boltDiameter = spec.BoltSize;
        var notes = plan.Copes.Select( c => Invariant( $"The planned {c.Where} cope: {c.Depth:0.#} deep, {c.Length:0.#} long (drawn dashed: its cutter)." ) ).ToList();
        var cutouts = CopeCutouts( j );                                               // dashed in the sections too, drawn by the builder
        // the support is worded per joint: a column's flange, a column's web or a beam's web
        string SupportWording() => j.Kind switch { "column-flange" => "column flange", "column-web" => "column web", _ => "beam web" };
        return new( members, ConnectionSketchInputs.Frame( j.Origin, j.E1, j.E2, j.E3 ),
            "Fin plate connection: " + ConnectionSketchInputs.Name( "secondary", j.Secondary ) + " to the " + SupportWording() + " of "
                + ConnectionSketchInputs.Name( "primary", j.Primary ) )
        {
            Layout = "finPlate",
            BoltHints = [ ConnectionSketchInputs.Hint( "bolts", boltAlong, -spec.PlateThickness / 2 - 0.7 * boltDiameter, spec.PlateThickness / 2 + secondaryWebThickness + 0.9 * boltDiameter ) ],
            Notes = notes,
            Cutouts = cutouts,
            Caption = "Planned fin plate connection (dry run): section B-B on the plate, section A-A through the bolts, plan",
        };
    }

    /// <summary>The planned copes as dashed cutouts for the sketch: each cutter's outline in global
    /// coordinates, its thickness and its size.</summary>
    private static List<ConnectionSketchCutout> CopeCutouts( Joint j )
        => j.Plan!.Copes.Where( c => c.CutterOutline.Count >= 3 && c.CutterThickness > 0 ).Select( c => new ConnectionSketchCutout(
            c.Where + " cope",
            c.CutterOutline.Select( v => j.G( v ).ToPoint() ).ToList(),
            c.CutterThickness ) { SizeText = Invariant( $"{c.Depth:0.#} deep x {c.Length:0.#} long" ) } ).ToList();

    /// <summary>
    /// Names every global axis whose component is at least 0.38 in size, with its sign. For
    /// example, (0.7, -0.7, 0) gives "global +X-Y". A unit vector always has a component of at
    /// least 0.577, so it always names at least one axis.
    /// </summary>
    private static string Direction( Vec3 v ) => "global " + string.Concat( new[] { (v.X, "X"), (v.Y, "Y"), (v.Z, "Z") }
        .Where( axis => Math.Abs( axis.Item1 ) >= 0.38 ).Select( axis => (axis.Item1 > 0 ? "+" : "-") + axis.Item2 ) );

    private static FinPlateConnectionResultDto Result( Joint j, EditSummaryDto summary, bool success, bool rolledBack, string message,
        PlannedConnectionGeometry? plannedGeometry = null, IReadOnlyList<int>? previewGraphicIds = null )
    {
        var plan = j.Plan;
        // The plate is listed only when a plan exists and the joint kind was classified. On an
        // early refusal the list is empty and the plate's GUID stays null before a build.
        var plate = plan != null && j.Kind.Length > 0
            ? new List<PlannedConnectionPartDto> { new( "fin_plate", j.Profile, j.Material, j.PlateOutline.Select( v => v.ToPoint() ).ToList(), j.PlateGuid, PlateFacePlanes.Describe( j.PlateOutline, ConnectionSiteCheck.Thickness( j.Profile ) ) ) }
            : [];
        return new FinPlateConnectionResultDto( summary, success, j.Primary.Guid, j.Primary.Profile, j.Kind, j.Secondary.Guid, j.Secondary.Profile, j.End, j.PlateSide,
            plate, plan?.Rows ?? [], plan?.Lines ?? [],
            plan != null ? plan.Copes.Select( c => new FinPlateCopeDto( c.Where, c.Depth, c.Length, c.RequiredDepth, c.RequiredLength,
                j.CopeGuids.TryGetValue( c.Where, out var guid ) ? guid : null ) ).ToList() : [],
            j.BoltGroupGuid, j.FittingGuid, j.Checks, j.Warnings, j.Problems, rolledBack, message, plannedGeometry, previewGraphicIds );
    }

    /// <summary>
    /// Formats numbers with the invariant culture, so decimals always use a point.
    /// </summary>
    private static string Invariant( FormattableString text ) => text.ToString( CultureInfo.InvariantCulture );

    /// <summary>
    /// Mutable state for one call, filled in order by ResolveMembers, PlanJoint, CheckSite and
    /// Apply, and read by Result.
    /// </summary>
    private sealed class Joint
    {
        public Joint( MemberFrame primary, MemberFrame secondary, string end )
        {
            Primary = primary; Secondary = secondary; End = end;
            // Strings start empty and lists start allocated, so Result can read a joint that was
            // refused before planning.
            Kind = ""; PlateSide = ""; Profile = ""; Material = "";
            CopeGuids = new( StringComparer.Ordinal ); Checks = []; Warnings = []; Problems = [];
        }
        public MemberFrame Primary { get; }
        public MemberFrame Secondary { get; }
        public string End { get; }
        public string Kind { get; set; }
        public Vec3 Origin { get; set; }
        public Vec3 E1 { get; set; }
        public Vec3 E2 { get; set; }
        public Vec3 E3 { get; set; }
        public FinPlatePlan? Plan { get; set; }
        public string PlateSide { get; set; }
        public string Profile { get; set; }
        public string Material { get; set; }
        public string? PlateGuid { get; set; }
        public string? FittingGuid { get; set; }
        public string? BoltGroupGuid { get; set; }
        public Dictionary<string, string> CopeGuids { get; }
        public List<string> Checks { get; }
        public List<string> Warnings { get; }
        public List<string> Problems { get; }

        /// <summary>
        /// Maps local coordinates to global ones: X along E1, Y along E2, Z along E3. For example,
        /// local (10, 0, 0) gives Origin + 10 E1.
        /// </summary>
        public Vec3 G( Vec3 local ) => Origin + E1 * local.X + E2 * local.Y + E3 * local.Z;
        /// <summary>
        /// The outline is recomputed as a new global list on each read, and is empty until a plan
        /// is set.
        /// </summary>
        public IReadOnlyList<Vec3> PlateOutline => Plan != null ? Plan.PlateOutline.Select( G ).ToList() : [];
    }
}
