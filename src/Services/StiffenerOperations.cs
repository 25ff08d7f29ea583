/*
 * Plans and builds transverse stiffener plates on an I-section member, with optional fillet welds,
 * and reports the result in one result object. AddStiffeners runs the whole call inside
 * GlobalPlane.Run. It measures the member, resolves stations through ResolveStations, plans the
 * plates with StiffenerPlanner, and checks the catalog and each plate's space in the model. It
 * then either returns a dry-run preview or calls Apply, which inserts every plate (confirming each
 * with ReadBack) and then its welds through Weld. Every stage adds to shared problems, checks and
 * warnings lists; any problem ends the call through Refused. A build failure deletes what the
 * call's CreatedObjects tracked. The rows list, filled by Apply in plan order, is matched to
 * plates by index in Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Adds transverse stiffeners: contour plates that cut across an I-section
    /// member's flanges and its web, at chosen stations along the member. Where a
    /// weld size is given, each plate gets shop fillet welds, either along its web
    /// edge and both flange edges or as one plain weld. A failed build is undone.
    /// </summary>
    /// <remarks>
    /// A station is read in the member's own frame - along from its start face (0)
    /// to its end face (its length), up along the web, side across it - either from
    /// a point, or from a member meeting this one: the stiffener then stands at the
    /// mid-plane of that other member's flange(s).
    /// </remarks>
    public static class StiffenerOperations
    {
        /// <summary>
        /// The square-up check of an opposite member: its flange is across the
        /// member's axis only if its up direction lies along it.
        /// </summary>
        private const double Square = 0.9998;

        /// <summary>
        /// The tolerance of the read-back confirmation (mm).
        /// </summary>
        private const double ReadBackTolerance = 0.5;

        /// <summary>
        /// Nothing is written to the model before the macro guard further down. Every earlier stage
        /// either adds problems and returns Refused, or passes on to the next stage. A dry run
        /// stops after planning and the site check.
        /// </summary>
        public static AddStiffenersResultDto AddStiffeners(
            Model model, StiffenerSpec spec, bool dryRun, bool commit,
            string commitMessage, ILogger logger)
        {
            return GlobalPlane.Run(model, () =>
            {
                // Resolve gives null with an error text for a member it cannot find. The ?? throw
                // turns that into a validation exception, so an unknown member ends the call by
                // exception rather than as a Refused result.
                ModelObject member = ModelEditOperations.Resolve(model, spec.Member, out string memberError)
                    ?? throw new ModelEditValidationException("member: " + memberError);
                MemberFrame frame = MemberFrameOperations.Measure(model, member, "member");

                // problems make the call refuse, checks are the informative trace returned to the
                // caller, and warnings are returned but never block the build.
                var problems = new List<string>();
                var checks = new List<string>();
                var warnings = new List<string>();     // advisory: the build still proceeds

                // A non-I member is refused before any station is read, so the result carries no
                // stations or plates.
                if (!frame.IsISection)
                {
                    problems.Add("The member (" + frame.Profile + ") cannot be stiffened: "
                        + frame.MissingForISection()
                        + ". This tool stiffens I/H sections (HEA, HEB, IPE, UB, UC, ...) whose "
                        + "dimensions can be read.");
                    return Refused(frame, new List<StiffenerStation>(),
                        Array.Empty<PlannedStiffenerPlate>(), checks, problems, dryRun, commit);
                }

                // This point is reached only for an I-section, and the height, width and both
                // thicknesses are taken with .Value. The root radius stays nullable and is passed
                // on as it is.
                double h = frame.Height.Value, b = frame.Width.Value,
                    tf = frame.FlangeThickness.Value, tw = frame.WebThickness.Value;
                var section = new StiffenerSection(h, b, tf, tw, frame.RootRadius);
                var memberFrame = new StiffenerFrame(frame.StartFace, frame.Along, frame.Up,
                    frame.Side, frame.Length);

                // The root radius is printed as "unknown" when the frame has none. All numbers use
                // the invariant culture, so the decimal mark is always a point.
                checks.Add("Member " + frame.Profile + " (" + frame.PartType + "), "
                    + Invariant($"{frame.Length:0.#} mm from its start face at {Format(frame.StartFace)} to ")
                    + Invariant($"its end face at {Format(frame.EndFace)}; ")
                    + Invariant($"h {h:0.#}, b {b:0.#}, tf {tf:0.#}, tw {tw:0.#}, r ")
                    + $"{section.RootRadius?.ToString("0.#", CultureInfo.InvariantCulture) ?? "unknown"} "
                    + $"({frame.Sources}).");
                // Left and right are fixed here as -side and +side of the member frame. The sides
                // a caller names in the spec are read in this sense.
                checks.Add("Sides: left = -side = global " + (frame.Side * -1d).ToVector().Describe()
                    + ", right = +side = global " + frame.Side.ToVector().Describe()
                    + " (looking along the member from its start to its end with up upward; "
                    + "up = the web direction " + frame.Up.ToVector().Describe() + ").");

                // Ids of the members given as opposite stations are collected here. The site check
                // later uses them to word a clash with such a member as a fitting to make, not a
                // plain clash.
                var oppositeMembers = new HashSet<int>();
                // Stations already resolved are still reported when another at[] entry fails. Any
                // problem refuses the call before planning.
                List<StiffenerStation> stations = ResolveStations(model, frame, section, spec,
                    problems, checks, oppositeMembers);
                if (problems.Count > 0)
                {
                    return Refused(frame, stations, Array.Empty<PlannedStiffenerPlate>(),
                        checks, problems, dryRun, commit);
                }

                // The planner turns stations, thickness, sides, clip and edge clearance into plate
                // outlines. It reports its own problems and checks.
                StiffenerPlan plan = StiffenerPlanner.Plan(memberFrame, section, stations,
                    spec.Thickness, spec.Sides, spec.Clip, spec.EdgeClearance);
                problems.AddRange(plan.Problems);
                // Planner checks are split by prefix: lines starting with "WARNING" go to
                // warnings, all others stay in checks.
                checks.AddRange(plan.Checks.Where(c => !c.StartsWith("WARNING", StringComparison.Ordinal)));
                warnings.AddRange(plan.Checks.Where(c => c.StartsWith("WARNING", StringComparison.Ordinal)));
                if (problems.Count > 0)
                {
                    return Refused(frame, stations, Array.Empty<PlannedStiffenerPlate>(),
                        checks, problems, dryRun, commit);
                }

                // The plate profile is "PL" followed by the thickness. Material and class fall
                // back to the member's own when the spec leaves them null.
                string profile = "PL" + MemberFrameOperations.Format(spec.Thickness);
                string material = spec.Material ?? frame.Material;
                string partClass = spec.Class ?? frame.Class;
                // A catalog refusal is only recorded here. The site check below still runs, so its
                // problems are reported together with this one in the refusal further down.
                string catalogRefusal = CatalogChecks.Refusal(CatalogChecks.Run(new[] { profile }, new[] { material }));
                if (catalogRefusal != null)
                {
                    problems.Add(catalogRefusal);
                }

                // Each plate's box against what is already in the model, before anything
                // is built: an existing plate there means this member looks stiffened
                // already; a member there will clash with the stiffener.
                var planningExclusions = new HashSet<int> { frame.Id };
                // Each planned plate's box is searched with the member itself excluded, so the
                // stiffened member is never reported as occupying its own stiffener's space.
                foreach (PlannedStiffenerPlate planned in plan.Plates)
                {
                    List<SiteOccupant> occupants = ConnectionSiteCheck.Find(model,
                        ConnectionSiteCheck.PlateBox(planned.Points, spec.Thickness), planningExclusions);
                    string where = string.Format(CultureInfo.InvariantCulture,
                        "the planned stiffener at station {0:0.#} ({1})", planned.Along, planned.Side);
                    List<string> plates = occupants
                        .Where(o => o.IsConnectionMaterial).Select(o => o.Description).ToList();
                    // Existing connection material in the box refuses the call. With allowExisting
                    // the same text is kept instead as a warning prefixed "WARNING: ", and the
                    // build goes on.
                    if (plates.Count > 0)
                    {
                        string refusal = "existing " + string.Join("; ", plates) + " already in the space of "
                            + where + ": this member looks stiffened there already. Delete the old plate first"
                            + (spec.AllowExisting
                                ? " (building anyway: allowExisting=true)."
                                : ", or pass allowExisting=true to build anyway.");
                        (spec.AllowExisting ? warnings : problems).Add(
                            spec.AllowExisting ? "WARNING: " + refusal : refusal);
                    }
                    // Occupants that are not connection material only ever produce warnings. A
                    // member listed in oppositeMembers gets the fitting advice, and any other
                    // member gets the clash wording.
                    foreach (SiteOccupant member_ in occupants.Where(o => !o.IsConnectionMaterial))
                    {
                        string what = string.IsNullOrEmpty(member_.Profile)
                            ? member_.Description
                            : string.Format("the {0} ({1} {2})", member_.Profile, member_.TypeName, member_.Id);
                        // A member whose flange a station stands on runs into this one there:
                        // it is reported as needing a fitting, any other member as a clash.
                        warnings.Add(oppositeMembers.Contains(member_.Id)
                            ? "WARNING: " + what + "'s end runs into the " + frame.Profile + " at " + where
                              + ": fit it first (e.g. build its end plate with obdedor_build_end_plate_connection, or "
                              + "obdedor_add_fitting) or the stiffener will clash with it."
                            : "WARNING: " + what + " is inside the space of " + where
                              + "; it is a member, not a plate, so it is not counted as an existing stiffener, but the "
                              + "stiffener will clash with it. Check the joint.");
                    }
                }
                checks.Add("Plate points are on each plate's MID-PLANE (mid-thickness), global mm, not on "
                    + "a face; each plate's facePlanes gives its two faces.");

                // Only the exact mode "edges" gives polygon edge welds. Any other mode text gives
                // one plain weld per plate.
                if (spec.WeldSize > 0d)
                {
                    checks.Add(spec.WeldMode == "edges"
                        ? Invariant($"Welds: {spec.WeldSize:0.#} mm fillet shop welds (both sides) as POLYGON welds along each ")
                          + "plate's web edge and both flange edges, so the face is fixed by the server; every weld "
                          + "point is checked to lie within 5 mm of both the plate and the member before the weld is inserted."
                        : Invariant($"Welds: one {spec.WeldSize:0.#} mm fillet shop weld (both sides) per plate as a plain Weld; ")
                          + "Tekla chooses which face it follows, and the result names it.");
                }
                else
                {
                    checks.Add("No welds (weldSize 0).");
                }

                // The refusal here reports the planned plates as well. The same profile and
                // material values are rebuilt for it.
                if (problems.Count > 0)
                {
                    // The geometry is known even though the call was refused: report
                    // every planned plate.
                    return Refused(frame, stations, plan.Plates, checks, problems, dryRun, commit,
                        "PL" + MemberFrameOperations.Format(spec.Thickness), spec.Material ?? frame.Material);
                }

                // Edges mode is counted as three welds per plate, plain mode as one, and no weld
                // size as zero. For example, 4 plates in edges mode give 4 × (1 + 3) = 16 parts.
                int weldsPerPlate = spec.WeldSize > 0d ? (spec.WeldMode == "edges" ? 3 : 1) : 0;
                int totalParts = plan.Plates.Count * (1 + weldsPerPlate);
                // A dry run inserts nothing into the model. With Preview it may draw temporary
                // geometry, whose ids are returned and whose drawing failures become warnings.
                if (dryRun)
                {
                    var geometry = PlanGeometry(plan, spec.Thickness);
                    string preview = Invariant($"DRY RUN: {plan.Plates.Count} stiffener(s) planned at ")
                        + Invariant($"{stations.Count} station(s)")
                        + (weldsPerPlate > 0 ? Invariant($" with {plan.Plates.Count * weldsPerPlate} weld(s)") : string.Empty)
                        + ". Check each station and side against the drawing, then run again "
                        + "with dryRun=false.";
                    // drawn stays null when no preview is asked for, and the result then carries
                    // no preview ids.
                    IReadOnlyList<int> drawn = null;
                    if (spec.Preview)
                    {
                        ConnectionPreviewResult previewed = ConnectionPreview.Draw(geometry, logger);
                        drawn = previewed.Ids;
                        warnings.AddRange(previewed.Failures.Select(f => "WARNING: preview: " + f));
                        preview += ConnectionPreview.Describe(previewed);
                    }
                    return Result(frame, stations, plan.Plates, profile, material, checks, warnings,
                        new List<string>(), ModelEditValidation.Summarize(totalParts, totalParts, true,
                            commit, null, true, null), true, false, preview, geometry, drawn);
                }

                // This guard is the last step before any insert, so a running macro stops the call
                // with nothing created.
                MacroGuard.ThrowIfMacroRunning();
                // created tracks every inserted plate and weld for Rollback. rows gets one entry
                // per plate, in plan order, before that plate is inserted.
                var created = new CreatedObjects();
                var rows = new List<BuiltPlate>();
                string applyFailure = null;
                // A failure text from Apply and an exception thrown during it both end in
                // applyFailure, so both take the same rollback path.
                try
                {
                    applyFailure = Apply(model, frame, plan, spec, profile, material, partClass,
                        created, rows, logger);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "add stiffeners threw.");
                    applyFailure = "The build threw: " + ex.Message;
                }

                if (applyFailure != null)
                {
                    // Rollback returns how many tracked objects it could not delete. Untracked
                    // lists the ones that cannot be re-read.
                    int undeleted = EndPlateConnectionOperations.Rollback(created, logger, "stiffeners");
                    problems.Add(applyFailure);
                    if (undeleted > 0)
                    {
                        problems.Add($"WARNING: {undeleted} object(s) created before the failure could "
                            + "not be deleted; check the model."
                            + (created.Untracked.Count > 0
                                ? " Not re-readable: " + string.Join(", ", created.Untracked) + "."
                                : string.Empty));
                    }
                    // rolledBack is true only when everything was deleted. Result then leaves out
                    // the plates' GUIDs and ids.
                    return Result(frame, stations, plan.Plates, profile, material, checks, warnings,
                        problems, EndPlateConnectionOperations.FailureSummary(totalParts, commit, undeleted), false,
                        undeleted == 0, "Failed; everything this call created was deleted again"
                        + (undeleted > 0 ? " except what is listed in problems." : "."),
                        rows: rows);
                }

                // The commit is attempted only after every plate and weld went in.
                bool? committed = ModelEditOperations.CommitIfRequested(model, false, commit, true,
                    commitMessage, "add_stiffeners", logger, out string commitMessageText);
                // Plates are counted as needing review when any of their notes starts with
                // "WARNING".
                int needReview = rows.Count(b => b.Notes.Any(n => n.StartsWith("WARNING", StringComparison.Ordinal)));
                return Result(frame, stations, plan.Plates, profile, material, checks, warnings,
                    new List<string>(), ModelEditValidation.Summarize(totalParts, created.Count, false,
                        commit, committed, true, commitMessageText), true, false,
                    Invariant($"Built {plan.Plates.Count} stiffener(s)")
                    + (weldsPerPlate > 0 ? Invariant($" and {created.Count - plan.Plates.Count} weld(s)") : string.Empty)
                    + $": {created.Count} object(s) created"
                    + (needReview > 0
                        ? $"; {needReview} plate(s) have a WARNING in their notes "
                          + "(read back or welds), read them."
                        : "; every outline read back as planned."),
                    rows: rows);
            });
        }

        /// <summary>
        /// Every station, as the distance along the stiffened member from its start
        /// face: a location resolved like any other and checked to lie within the
        /// member's section and length, or an I-section member meeting the stiffened
        /// member, taken at the mid-plane of its flange(s) on this member's axis.
        /// </summary>
        private static List<StiffenerStation> ResolveStations(
            Model model, MemberFrame member, StiffenerSection section, StiffenerSpec spec,
            List<string> problems, List<string> checks, HashSet<int> oppositeMembers)
        {
            // One at[] entry can give two stations (both flanges of an opposite member), so
            // stations can outnumber spec.At. Each station keeps its at[] index.
            var stations = new List<StiffenerStation>();
            for (int index = 0; index < spec.At.Count; index++)
            {
                StiffenerStationDto given = spec.At[index];
                LocationDto locationDto = given.Location;
                // A given location is taken as the station, and Opposite is not read for that
                // entry.
                if (locationDto != null)
                {
                    (PointDto Point, string Explanation) resolved =
                        GridOperations.Resolve(model, new[] { locationDto })[0];
                    string wording = GridSyntax.Describe(locationDto);
                    // An unresolved location becomes a problem carrying the resolver's
                    // explanation, and the loop moves on to the next entry.
                    if (resolved.Point == null)
                    {
                        problems.Add($"at[{index}] ({wording}): {resolved.Explanation}");
                        continue;
                    }
                    (double along, double fromEnd, double up, double side) = member.ToFrame(Vec3.From(resolved.Point));
                    // beyond and beside are how far the point lies outside the h by b rectangle,
                    // and offset is their hypotenuse. For example, with h = 300, b = 300 and the
                    // point 160 up and 0 to the side: beyond = 10, beside = 0, offset = 10, which
                    // is refused at a tolerance of 5.
                    double beyond = Math.Max(0d, Math.Abs(up) - section.Height / 2d);
                    double beside = Math.Max(0d, Math.Abs(side) - section.Width / 2d);
                    double offset = Math.Sqrt(beyond * beyond + beside * beside);
                    if (offset > spec.Tolerance)
                    {
                        problems.Add(Invariant($"at[{index}] ({wording}): the point is {offset:0.#} mm outside the ")
                            + "member's section (up " + up.ToString("0.#", CultureInfo.InvariantCulture)
                            + ", side " + side.ToString("0.#", CultureInfo.InvariantCulture)
                            + " from the centre line; tolerance " + spec.Tolerance.ToString("0.#", CultureInfo.InvariantCulture)
                            + "). Check the coordinates, or raise tolerance.");
                    }
                    else if (along < 0d || along > member.Length)
                    {
                        // The overshoot is measured from the nearer face. For example, along = -12
                        // is reported as 12 mm beyond the start face.
                        problems.Add(Invariant($"at[{index}] ({wording}): the point is {(along < 0 ? -along : along - member.Length):0.#} ")
                            + "mm beyond the member's " + (along < 0 ? "start" : "end")
                            + Invariant($" face (length {member.Length:0.#})."));
                    }
                    else
                    {
                        stations.Add(new StiffenerStation(index, along, wording));
                        checks.Add(Invariant($"at[{index}] ({wording}): station {along:0.#} mm along the member ")
                            + Invariant($"({fromEnd:0.#} from its end); the point was ")
                            + Invariant($"{up:0.#} up and {side:0.#} to the side of the centre line."));
                    }
                    // A location entry never falls through to the opposite-member branch below.
                    continue;
                }

                // Without a location, the entry is read as an opposite member, and Opposite is
                // used without a null check.
                OppositeFlangesDto opposite = given.Opposite;
                ModelObject oppositeObject = ModelEditOperations.Resolve(model, opposite.Member,
                    out string oppositeProblem);
                if (oppositeObject == null)
                {
                    problems.Add($"at[{index}].opposite.member: {oppositeProblem}");
                    continue;
                }
                MemberFrame other;
                // A measuring failure becomes a problem for this entry only, and the remaining
                // at[] entries are still resolved.
                try
                {
                    other = MemberFrameOperations.Measure(model, oppositeObject,
                        $"at[{index}].opposite.member");
                }
                catch (ModelEditValidationException ex)
                {
                    problems.Add(ex.Message);
                    continue;
                }
                // The flanges choice is parsed against the planner's allowed names, with "both" as
                // the default argument.
                string flanges = ModelEditValidation.ParseEnum(opposite.Flanges, StiffenerPlanner.Flanges,
                    "both", $"at[{index}].opposite.flanges");
                if (other.Id == member.Id)
                {
                    problems.Add($"at[{index}].opposite.member is the stiffened member itself.");
                    continue;
                }
                // The member is recorded before the I-section check. A refused opposite member is
                // still worded as a fitting in the site check.
                oppositeMembers.Add(other.Id);
                if (!other.IsISection)
                {
                    problems.Add($"at[{index}].opposite.member ({other.Profile}) is not an I-section "
                        + "whose flanges can be read: " + other.MissingForISection()
                        + ". Give the station as a location instead.");
                    continue;
                }

                // Where the other member meets this one: the end of the other that
                // lies nearer this member's solid.
                Box? ourBox = SolidProbe.BoxOf(member.Part);
                if (ourBox == null)
                {
                    problems.Add("The member's solid could not be read, so where the other member "
                        + "meets it is unknown.");
                    continue;
                }
                // Both end faces of the other member are measured to the box. On a tie the start
                // end is chosen.
                double distanceStart = MemberFrameOperations.DistanceToBox(other.StartFace, ourBox.Value);
                double distanceEnd = MemberFrameOperations.DistanceToBox(other.EndFace, ourBox.Value);
                string meetEnd = distanceStart <= distanceEnd ? "start" : "end";
                double meetDistance = Math.Min(distanceStart, distanceEnd);
                // The nearer end must lie within the spec tolerance of the box, or the entry is
                // refused.
                if (meetDistance > spec.Tolerance)
                {
                    problems.Add(Invariant($"at[{index}].opposite.member ({other.Profile}): neither end meets this ")
                        + Invariant($"member (nearest: its {StructureWording.EndPhrase(meetEnd)}, {meetDistance:0.#} mm ")
                        + Invariant($"away; tolerance {spec.Tolerance:0.#})."));
                    continue;
                }
                // 0.9998 is about 1.15 degrees. The other member's up direction must lie within
                // that angle of this member's axis, in either sense, since the absolute value of
                // the dot product is used.
                if (Math.Abs(other.Up.Dot(member.Along)) < Square)
                {
                    // The dot product is clamped to 1 so that Acos stays within its domain when
                    // rounding pushes the value just above 1.
                    double angle = Math.Acos(Math.Min(1d, Math.Abs(other.Up.Dot(member.Along)))) * 180d / Math.PI;
                    problems.Add(Invariant($"at[{index}].opposite.member ({other.Profile}): its flanges are ")
                        + Invariant($"{angle:0.#} degrees off square to this member's axis, so no transverse ")
                        + "stiffener can line up with them (a beam into a column flange has them "
                        + "square; a beam into the side of another beam does not). Give the "
                        + "station as a location instead.");
                    continue;
                }

                // The mid-plane of each chosen flange, projected onto this member's axis.
                Vec3 start = meetEnd == "start" ? other.StartFace : other.EndFace;
                // faces is the distance from the other member's centre line to each flange's
                // mid-plane. For example, h = 300 and tf = 19 give 150 − 9.5 = 140.5.
                double faces = other.Height!.Value / 2d - other.FlangeThickness!.Value / 2d;
                // "top" steps +up, "bottom" steps −up, and any other value gives both flanges.
                IEnumerable<(string Side, double Sign)> sides = flanges switch
                {
                    "top" => new[] { ("top", 1d) },
                    "bottom" => new[] { ("bottom", -1d) },
                    _ => new[] { ("top", 1d), ("bottom", -1d) },
                };
                // The opposite member's GUID is cut to its first 8 characters for the station
                // wording.
                string otherId = other.Guid.Length > 8 ? other.Guid.Substring(0, 8) : other.Guid;
                foreach ((string OtherSide, double Sign) in sides)
                {
                    // Each mid-plane point is projected onto this member's axis. For example, with
                    // this member starting at the origin along global X, and the other's face at x
                    // = 2000 with its up along X, the top flange gives a station at 2140.5. These
                    // stations are not checked here against this member's length.
                    Vec3 midPlane = start + other.Up * (Sign * faces);
                    double along = (midPlane - member.StartFace).Dot(member.Along);
                    string wording = "opposite " + other.Profile + " " + otherId + " " + OtherSide
                        + " flange";
                    stations.Add(new StiffenerStation(index, along, wording));
                    checks.Add(Invariant($"at[{index}]: the {other.Profile}'s {StructureWording.EndPhrase(meetEnd)} meets ")
                        + Invariant($"this member ({meetDistance:0.#} mm away); its {OtherSide} flange's ")
                        + Invariant($"mid-plane ({other.FlangeThickness.Value:0.#} thick) is {along:0.#} mm ")
                        + Invariant($"along this member, at {Format(member.StartFace + member.Along * along)} ")
                        + "on the centre line.");
                }
            }
            return stations;
        }

        /// <summary>
        /// Insert the plates and their welds. The first failure stops the build and
        /// is returned as text; the caller deletes what was created. The edge welds
        /// of a plate are POLYGON welds along the outline's edges, each point of which
        /// is checked to lie within 5 mm of both the plate and the member.
        /// </summary>
        private static string Apply(Model model, MemberFrame member, StiffenerPlan plan,
            StiffenerSpec spec, string profile, string material, string partClass,
            CreatedObjects created, List<BuiltPlate> rows, ILogger logger)
        {
            // Every plate is inserted before any weld is made, because each weld spec names its
            // plate by the GUID recorded in this loop.
            foreach (PlannedStiffenerPlate planned in plan.Plates)
            {
                var row = new BuiltPlate();
                rows.Add(row);
                // The outline points are the planned mid-plane points, passed through unchanged as
                // global coordinates.
                var plate = PartFactory.Create("plate",
                    planned.Points.Select(p => new PointDto(p.X, p.Y, p.Z)).ToList(), null);
                PartFactory.Apply(plate, profile, material, partClass, spec.Name, null,
                    new PartPositionDto("MIDDLE", 0, "TOP", 0, "MIDDLE", 0), null, null);
                // A rejected insert stops the build at once. The plates inserted before it are
                // already in created and are deleted by the caller.
                if (!plate.Insert())
                {
                    return Invariant($"Tekla rejected the stiffener at station {planned.Along:0.#} ({planned.Side}).");
                }
                created.Add(plate);
                // The GUID and id are kept on the planned plate. The weld specs and the result
                // read them from there.
                planned.Guid = plate.Identifier.GUID.ToString();
                planned.Id = plate.Identifier.ID;
                logger.LogInformation("MUTATION stiffener {Guid} on member {Member} at {Along} ({Side}).",
                    planned.Guid, member.Guid, planned.Along, planned.Side);
                // ReadBack only adds notes and never fails the build.
                ReadBack(model, plate, planned, row);
            }

            if (spec.WeldSize <= 0d)
            {
                return null;
            }
            string weldType = DetailValidation.ParseWeldType("fillet", "fillet", "weld type");
            // Plates and rows share an index, because each row was added in plan order in the loop
            // above.
            for (int index = 0; index < plan.Plates.Count; index++)
            {
                PlannedStiffenerPlate planned = plan.Plates[index];
                BuiltPlate row = rows[index];
                // In edges mode each planned weld edge becomes one polygon weld between its two
                // end points. The first edge that fails stops the whole build.
                if (spec.WeldMode == "edges")
                {
                    foreach (PlannedStiffenerWeld edge in planned.Welds)
                    {
                        // The 5 passed here matches the 5 mm limit that the summary gives for how
                        // far weld points may lie from the plate and the member.
                        var edgeWeld = new WeldSpec(
                            member.Guid, planned.Guid,
                            weldType, spec.WeldSize, weldType, spec.WeldSize,
                            true, null, null,
                            new List<LocationDto>
                            {
                                new LocationDto(edge.From.X, edge.From.Y, edge.From.Z),
                                new LocationDto(edge.To.X, edge.To.Y, edge.To.Z),
                            },
                            null, 5d, false);
                        string failed = Weld(model, planned, row, edge.Edge, edgeWeld, created, logger);
                        if (failed != null)
                        {
                            return failed;
                        }
                    }
                }
                else
                {
                    // The plain weld passes no points, so only the two parts and the weld sizes
                    // set it.
                    var weldSpec = new WeldSpec(
                        member.Guid, planned.Guid,
                        weldType, spec.WeldSize, weldType, spec.WeldSize, true,
                        null, null, null, null, 5d, true);
                    string failed = Weld(model, planned, row, "plate", weldSpec, created, logger);
                    if (failed != null)
                    {
                        return failed;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// One weld (a whole plate's plain weld, or one of its edges' polygon
        /// welds). A refusal or failure is returned as text; on success the weld is
        /// tracked with the created objects, its own checks are kept under the edge
        /// and its warnings are copied into the plate's notes.
        /// </summary>
        private static string Weld(Model model, PlannedStiffenerPlate plate, BuiltPlate row,
            string edge, WeldSpec weldSpec, CreatedObjects created, ILogger logger)
        {
            // The description names the station, the side and the edge, so a failure text points
            // to the exact weld.
            string description = Invariant($"stiffener at station {plate.Along:0.#} ({plate.Side}), {edge}");
            CreateDetailResultDto result;
            try
            {
                // A validation refusal from CreateWeld is returned as text, so it ends the build
                // and the rollback runs like any other failure.
                result = DetailOperations.CreateWeld(model, weldSpec, false, false, string.Empty, logger);
            }
            catch (ModelEditValidationException ex)
            {
                return "weld " + description + " refused: " + ex.Message;
            }
            // A weld reported as successful but without a GUID still counts as a failure, since it
            // could not be tracked for rollback.
            if (!result.Success || result.Guid == null)
            {
                return "weld " + description + " failed: " + result.Message;
            }
            // The weld is tracked by its GUID so that Rollback can find and delete it.
            EndPlateConnectionOperations.TrackByGuid(model, result.Guid, result.Id, created);
            List<string> checks = (result.Checks ?? Array.Empty<string>()).ToList();
            row.Welds.Add(new StiffenerWeldDto(edge, result.Guid, result.Id, checks));
            // Weld warnings are copied into the plate's notes with "Weld <edge>: " in front. Those
            // notes then no longer begin with "WARNING".
            row.Notes.AddRange(checks
                .Where(c => c.StartsWith("WARNING", StringComparison.Ordinal))
                .Select(c => "Weld " + edge + ": " + c));
            return null;
        }

        /// <summary>
        /// Open the stored contour of the inserted plate and compare its points with
        /// the planned outline (nearest vertex in either direction: a contour may hold
        /// its points in the opposite order). A discrepancy is a finding to surface,
        /// not a failure of an already-correct model.
        /// </summary>
        private static void ReadBack(Model model, Part inserted, PlannedStiffenerPlate plate, BuiltPlate row)
        {
            try
            {
                // A fresh select is used rather than the inserted object, so what is compared is
                // what the model stored.
                if (!(model.SelectModelObject(inserted.Identifier) is ContourPlate stored))
                {
                    row.Notes.Add("WARNING: the plate could not be read back from a fresh select, "
                        + "so its stored outline is unconfirmed.");
                    return;
                }
                string storedGuid = stored.Identifier.GUID.ToString();
                // The GUIDs are compared without regard to case.
                if (!string.Equals(storedGuid, plate.Guid, StringComparison.OrdinalIgnoreCase))
                {
                    row.Notes.Add("WARNING: the plate read back with GUID " + storedGuid
                        + ", not " + plate.Guid + ".");
                }
                List<PointDto> stored3 = PlateOutlineOperations.ReadPolygon(stored.Contour);
                // The stored points are kept rounded to 3 decimals for the result.
                row.ReadBack = stored3.Select(p => new PointDto(
                    Math.Round(p.X, 3), Math.Round(p.Y, 3), Math.Round(p.Z, 3))).ToList();
                // worst is the largest distance from any planned point to its nearest stored
                // point, so the order of the stored points does not matter. For example, every
                // point stored 0.3 mm off gives worst = 0.3, within the 0.5 limit.
                double worst = 0d;
                foreach (Vec3 planned in plate.Points)
                {
                    // An empty stored outline makes worst infinite, which is reported as a null
                    // deviation.
                    double nearest = stored3.Count == 0 ? double.PositiveInfinity
                        : stored3.Min(p => (Vec3.From(p) - planned).Length);
                    worst = Math.Max(worst, nearest);
                }
                row.Deviation = double.IsInfinity(worst) ? (double?)null : Math.Round(worst, 3);
                // A point-count mismatch is reported ahead of the distance check.
                if (stored3.Count != plate.Points.Count)
                {
                    row.Notes.Add($"WARNING: the stored outline has {stored3.Count} points, "
                        + $"{plate.Points.Count} were planned.");
                }
                else if (worst > ReadBackTolerance)
                {
                    row.Notes.Add(Invariant($"WARNING: the stored outline differs from the plan by up to {worst:0.##} mm."));
                }
                else
                {
                    row.Notes.Add(Invariant($"The stored outline matches the plan within {ReadBackTolerance:0.#} ")
                        + "mm (checked from a fresh select).");
                }
            }
            catch (Exception ex)
            {
                // Any exception during the read-back becomes a warning note and does not fail the
                // build.
                row.Notes.Add("WARNING: the plate could not be read back: " + ex.Message);
            }
        }

        /// <summary>
        /// The preview's geometry for the plan: one plate per stiffener, through
        /// its own outline.
        /// </summary>
        private static PlannedConnectionGeometry PlanGeometry(StiffenerPlan plan, double thickness)
            => new PlannedConnectionGeometry(plan.Plates.Select(p => PlannedGeometryBuilder.Plate(
                "stiffener at " + p.Along.ToString("0.#", CultureInfo.InvariantCulture)
                + " (" + p.Side + ")", p.Points, thickness)).ToList(), Array.Empty<PlannedBoltGroup>());

        /// <summary>
        /// A refusal reports nothing created and never a rollback. Its planned count is at least 1
        /// even with no plates, and its profile and material default to "PL" and an empty string.
        /// </summary>
        private static AddStiffenersResultDto Refused(
            MemberFrame member, List<StiffenerStation> stations,
            IReadOnlyList<PlannedStiffenerPlate> plates, List<string> checks, List<string> problems,
            bool dryRun, bool commit, string profile = "PL", string material = "") =>
            Result(member, stations, plates, profile, material, checks, new List<string>(), problems,
                ModelEditValidation.Summarize(Math.Max(plates.Count, 1), 0, dryRun, commit, null, false, null),
                false, false, "Refused: fix every item in problems and call again; nothing was changed.");

        /// <summary>
        /// The result of a call. <paramref name="rows"/> are the built plates'
        /// read-backs and welds, by plate index.
        /// </summary>
        private static AddStiffenersResultDto Result(
            MemberFrame member, List<StiffenerStation> stations,
            IReadOnlyList<PlannedStiffenerPlate> plates, string profile, string material,
            List<string> checks, List<string> warnings, List<string> problems,
            EditSummaryDto summary, bool success, bool rolledBack, string message,
            PlannedConnectionGeometry geometry = null, IReadOnlyList<int> previewIds = null,
            IReadOnlyList<BuiltPlate> rows = null)
        {
            // Profile dimensions are reported only for an I-section member, and are null
            // otherwise.
            var frameDto = member.IsISection
                ? new ProfileDimensionsDto(member.ProfileType, member.Height, member.Width,
                    member.FlangeThickness, member.WebThickness, member.RootRadius,
                    Math.Round(member.MeasuredHeight, 2), Math.Round(member.MeasuredWidth, 2),
                    member.Sources)
                : null;
            // The plate thickness is read back from the profile string and used to give each
            // plate's two face planes.
            double platesThickness = ConnectionSiteCheck.Thickness(profile);
            // Stations are reported in order along the member, each with its distance from the end
            // and its point on the centre line.
            return new AddStiffenersResultDto(summary, success, member.Guid, member.Id,
                member.Profile, new MemberFrameAxesDto(
                    member.Along.ToVector(), member.Up.ToVector(), member.Side.ToVector()),
                (member.Side * -1d).ToVector(), member.Side.ToVector(), frameDto,
                stations.OrderBy(s => s.Along).Select(s => new StiffenerStationResultDto(
                    s.Index, s.Source, Math.Round(s.Along, 1), Math.Round(member.Length - s.Along, 1),
                    (member.StartFace + member.Along * s.Along).ToPoint())).ToList(),
                plates.Select((p, i) =>
                {
                    // A plate has no row in a dry run or a refusal, and then gets empty welds and
                    // notes. After a rollback its GUID and id are left out.
                    BuiltPlate row = rows != null && i < rows.Count ? rows[i] : null;
                    return new StiffenerPlateDto(
                        p.Station,
                        Math.Round(p.Along, 1),
                        p.Side,
                        (member.Side * p.SideSign).ToVector(),
                        profile, material,
                        p.Points.Select(v => v.ToPoint()).ToList(),
                        PlateFacePlanes.Describe(p.Points, platesThickness),
                        row?.Welds ?? new List<StiffenerWeldDto>(),
                        row?.Notes ?? new List<string>(),
                        rolledBack ? null : p.Guid,
                        rolledBack ? (int?)null : p.Id,
                        row?.ReadBack,
                        row?.Deviation);
                }).ToList(),
                checks, warnings, problems, rolledBack, message,
                geometry, previewIds);
        }

        /// <summary>
        /// One built plate as the agent reports it: the read-back of its stored
        /// outline (a fresh select) and the outcome of each of its welds.
        /// </summary>
        private sealed class BuiltPlate
        {
            /// <summary>
            /// Stays null until a plate is read back. The points are rounded to 3 decimals.
            /// </summary>
            public List<PointDto> ReadBack { get; set; }

            /// <summary>
            /// Stays null when there was no read-back or the stored outline was empty.
            /// </summary>
            public double? Deviation { get; set; }

            public List<StiffenerWeldDto> Welds { get; } = new List<StiffenerWeldDto>();

            public List<string> Notes { get; } = new List<string>();
        }

        /// <summary>
        /// Positions are printed to one decimal in the invariant culture.
        /// </summary>
        private static string Format(Vec3 v) =>
            Invariant($"({v.X:0.#}, {v.Y:0.#}, {v.Z:0.#})");

        /// <summary>
        /// Directions are printed to three decimals. As an extension on VectorDto it reads like a
        /// method of the vector.
        /// </summary>
        private static string Describe(this VectorDto v) =>
            Invariant($"({v.X:0.###}, {v.Y:0.###}, {v.Z:0.###})");

        /// <summary>
        /// Every interpolated number is formatted in the invariant culture, so the output text does
        /// not depend on the server's locale.
        /// </summary>
        private static string Invariant(FormattableString text) =>
            text.ToString(CultureInfo.InvariantCulture);
    }
}
