/*
 * Checks a purlin cleat request and then lays out angle cleats and bolts where a purlin crosses a
 * rafter's top flange. Validate and CheckSaved turn a cleat request, or the saved tool arguments,
 * into a CleatSpec and throw with every problem joined into one message. Plan takes that spec with
 * both members, builds a frame from the purlin's run and the flange normal, and fills a CleatPlan.
 * Plan stops early at three points: after the section checks, after the crossing-angle check, and
 * once the frame is set. Any problem after that clears the cleats, so a plan with problems carries
 * no cleats or bolts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace TeklaMcpServer.Services;

/// <summary>
/// Plans angle cleats where a purlin rests on a rafter's top flange: the cleat's leg on the flange is welded
/// and its upright leg is bolted through the purlin's web.
/// </summary>
internal static class PurlinCleatPlanner
{
    /// <summary>The default angle.</summary>
    public const string DefaultProfile = "L50*5";

    /// <summary>
    /// Used when the request gives no bolt count; with the default pitch and end distance it gives
    /// a cleat of (2 - 1) x 50 + 2 x 35 = 120 mm.
    /// </summary>
    public const int DefaultBolts = 2;

    /// <summary>
    /// Upper bound checked in Validate; each extra bolt lengthens the cleat by one pitch.
    /// </summary>
    public const int MaxBolts = 6;
    /// <summary>
    /// Millimetres between bolt centres along the purlin, used when the request gives none.
    /// </summary>
    public const double DefaultPitch = 50.0;

    /// <summary>
    /// Millimetres from each cleat end to the nearest bolt centre when none is given; Plan checks
    /// it against the minimum for the hole.
    /// </summary>
    public const double DefaultEndDistance = 35.0;

    /// <summary>
    /// Bolt diameter in millimetres; it sizes the hole and the M-number in the bolt description.
    /// </summary>
    public const double DefaultBoltSize = 16.0;

    /// <summary>
    /// The smallest pitch is this times the hole: an 18 mm hole would need 39.6 mm.
    /// </summary>
    public const double PitchFactor = 2.2;

    /// <summary>
    /// How far, in degrees, the secondary's web and axis may be off square to the primary's top flange.
    /// </summary>
    public const double SquareDegrees = 2.0;

    /// <summary>
    /// Below this the secondary lies along the primary and there is nothing to cleat.
    /// </summary>
    public const double MinCrossingDegrees = 45.0;
    /// <summary>
    /// Millimetres the purlin's underside may sit above, or sink into, the rafter's flange top and
    /// still count as resting on it.
    /// </summary>
    public const double RestTolerance = 2.0;
    /// <summary>
    /// Millimetres of the cleat's length that must overlap the flange's span along the purlin's
    /// axis.
    /// </summary>
    public const double MinBearing = 30.0;
    /// <summary>
    /// Added to each end of the flange cut, so the cut runs 4 mm longer than the cleat.
    /// </summary>
    public const double NotchClearance = 2.0;
    /// <summary>
    /// How far the flange cut reaches below the purlin's underside and past its flange edge, so no
    /// sliver is left.
    /// </summary>
    public const double NotchReach = 5.0;
    /// <summary>
    /// When the frame's z axis tilts less than this from horizontal, the rafter counts as level and
    /// has no downslope side.
    /// </summary>
    public const double LevelDegrees = 0.5;
    /// <summary>
    /// The allowed cleat keys; CheckSaved's message for a non-object cleat repeats this list, so
    /// keep both in step.
    /// </summary>
    public const string Keys = "profile, sides, bolts, pitch, endDistance, gauge, boltSize, standard, weldSize, material";

    /// <summary>Validates a request; throws <see cref="ModelEditValidationException"/>.</summary>
    public static CleatSpec Validate(TeklaMcpServer.Models.PlateCleatDto cleat)
    {
        // Passes this list to the shared check on keys the DTO did not recognise.
        ModelEditValidation.RejectUnknownKeys(cleat.UnknownKeys, "cleat", Keys);
        // Problems are collected rather than thrown one by one, so the caller sees every bad field
        // in one message.
        var problems = new List<string>();
        // A null or blank profile falls back to the default; a given one is trimmed before
        // parsing.
        var profile = string.IsNullOrWhiteSpace(cleat.Profile) ? DefaultProfile : cleat.Profile.Trim();
        // A null result means the text is not an angle profile; later checks that need the leg
        // skip their leg bound in that case.
        var angle = PartOrientation.TryParseAngle(profile);
        if (angle == null)
        {
            problems.Add("cleat.profile '" + profile + "' is not an angle such as L50*5 or L50/5 (find the catalog name with obdedor_find_profiles).");
        }
        else
        {
            if (!angle.Value.Equal)
            {
                // Only equal legs pass, so the leg and gauge checks below hold on whichever leg
                // lies on the flange.
                problems.Add("cleat.profile '" + profile + "' is an unequal angle; only equal legs are planned (which leg Tekla lays on the flange is unmeasured).");
            }
            else if (angle.Value.Thickness <= 0 || angle.Value.Thickness * 2 >= angle.Value.Leg)
            {
                // The thickness must be above zero and under half the leg: L50*5 passes because 2
                // x 5 = 10 is under 50.
                problems.Add("cleat.profile '" + profile + "': the thickness does not fit the leg.");
            }
        }
        // Lowercased so Plan can compare it with "both", "downslope" and "upslope" exactly; a
        // missing value means downslope.
        var sides = string.IsNullOrWhiteSpace(cleat.Sides) ? "downslope" : cleat.Sides.Trim().ToLowerInvariant();
        if (sides != "downslope" && sides != "upslope" && sides != "both")
        {
            // Echoes the raw text the caller sent, not the lowercased form.
            problems.Add("cleat.sides '" + cleat.Sides + "' must be downslope, upslope or both.");
        }
        var bolts = cleat.Bolts ?? DefaultBolts;
        if (bolts < 1 || bolts > MaxBolts)
        {
            problems.Add("cleat.bolts must be 1-" + MaxBolts + " (got " + bolts + ").");
        }
        var pitch = cleat.Pitch ?? DefaultPitch;
        if (pitch <= 0 || pitch > 1000)
        {
            problems.Add("cleat.pitch must be above 0 and at most 1000 mm (got " + Number(pitch) + ").");
        }
        var endDistance = cleat.EndDistance ?? DefaultEndDistance;
        if (endDistance <= 0 || endDistance > 500)
        {
            problems.Add("cleat.endDistance must be above 0 and at most 500 mm (got " + Number(endDistance) + ").");
        }
        // A null gauge is allowed: Plan then takes (leg + thickness) / 2. The bound against the
        // leg applies only when the profile parsed.
        if (cleat.Gauge.HasValue && (cleat.Gauge.Value <= 0 || (angle != null && cleat.Gauge.Value >= angle.Value.Leg)))
        {
            problems.Add("cleat.gauge must be above 0 and less than the leg (got " + Number(cleat.Gauge.Value) + ").");
        }
        var boltSize = cleat.BoltSize ?? DefaultBoltSize;
        if (boltSize < 6 || boltSize > 64)
        {
            problems.Add("cleat.boltSize must be a bolt diameter of 6-64 mm (got " + Number(boltSize) + ").");
        }
        // A null weld size is allowed; a given one must be above zero and no thicker than the
        // cleat.
        if (cleat.WeldSize.HasValue && (cleat.WeldSize.Value <= 0 || (angle != null && cleat.WeldSize.Value > angle.Value.Thickness)))
        {
            // The message names the thickness when that bound failed, and otherwise the zero
            // bound.
            problems.Add(angle != null && cleat.WeldSize.Value > angle.Value.Thickness
                ? "cleat.weldSize " + Number(cleat.WeldSize.Value) + " mm is more than the cleat is thick (" + Number(angle.Value.Thickness) + " mm)."
                : "cleat.weldSize must be above 0 (got " + Number(cleat.WeldSize.Value) + ").");
        }
        // A null material is allowed, but a blank string is rejected rather than read as leaving
        // it out.
        if (cleat.Material != null && string.IsNullOrWhiteSpace(cleat.Material))
        {
            problems.Add("cleat.material is blank: give a material or leave it out (the primary's).");
        }
        if (cleat.Standard != null && string.IsNullOrWhiteSpace(cleat.Standard))
        {
            problems.Add("cleat.standard is blank: give a bolt standard or leave it out (the project standards').");
        }
        // One exception carries every problem, joined with spaces.
        if (problems.Count > 0)
        {
            throw new ModelEditValidationException(string.Join(" ", problems));
        }
        // angle is non-null here because an unparsed profile added a problem and threw above.
        return new CleatSpec(profile, angle.Value, sides, bolts, pitch, endDistance, cleat.Gauge, boltSize,
            cleat.Standard?.Trim(), cleat.WeldSize, cleat.Material?.Trim(), null, null, false, false, false);
    }

    /// <summary>
    /// <c>obdedor_build_plate_connection</c>'s check of its arguments: it needs plates or a cleat, and a cleat
    /// builds the whole joint, so it takes none of the plate arguments beside it.
    /// </summary>
    public static void CheckSaved(IReadOnlyDictionary<string, JsonElement> arguments)
    {
        // Given treats a JSON null as absent, so "cleat": null falls through to the plates
        // requirement.
        if (!Given(arguments, "cleat"))
        {
            if (!Given(arguments, "plates"))
            {
                throw new ArgumentException("obdedor_build_plate_connection needs plates (or cleat); the saved connection would be incomplete.");
            }
            return;
        }
        // The key is present and non-null here because Given returned true.
        var node = arguments["cleat"];
        if (node.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("cleat must be an object {profile, sides, bolts, pitch, endDistance, gauge, boltSize, standard, weldSize, material}.");
        }
        TeklaMcpServer.Models.PlateCleatDto cleat;
        try
        {
            // Property names match case-insensitively through SavedJson; a JSON error is rethrown
            // as an argument error with its message.
            cleat = JsonSerializer.Deserialize<TeklaMcpServer.Models.PlateCleatDto>(node.GetRawText(), SavedJson)!;
        }
        catch (JsonException failure)
        {
            throw new ArgumentException("cleat: " + failure.Message);
        }
        // Names every plate argument sent next to the cleat, not just the first one found.
        var unsent = new[] { "plates", "bolts", "welds", "fitting", "plateMaterial" }.Where(key => Given(arguments, key)).ToList();
        if (unsent.Count > 0)
        {
            throw new ArgumentException("cleat builds the whole joint; leave out " + string.Join(", ", unsent) + ".");
        }
        // A null result is replaced by an all-null DTO, so the defaults pass through the same
        // checks.
        Validate(cleat ?? new TeklaMcpServer.Models.PlateCleatDto(null, null, null, null, null, null, null, null, null, null));
    }

    /// <summary>
    /// Plans one cleat per requested side, or lists in <see cref="CleatPlan.Problems"/> why not.
    /// </summary>
    public static CleatPlan Plan(CleatMember primary, CleatMember secondary, CleatSpec spec, double holeTolerance, double weldSize)
    {
        // The plan is built first so every early return still carries the members, spec and weld
        // size.
        var plan = new CleatPlan { Primary = primary, Secondary = secondary, Spec = spec, WeldSize = weldSize };
        var problems = plan.Problems;
        var a = spec.Angle;
        // Zero or negative sizes mean the section could not be read; the geometry below divides by
        // and offsets with them.
        if (primary.Height <= 0 || primary.Width <= 0 || primary.FlangeThickness <= 0)
        {
            problems.Add("The primary (" + primary.Profile + ") has no readable height, flange width and flange thickness; a cleat needs an I-section flange under it.");
        }
        if (secondary.Height <= 0 || secondary.Width <= 0 || secondary.FlangeThickness <= 0 || secondary.WebThickness <= 0)
        {
            problems.Add("The secondary (" + secondary.Profile + ") has no readable height, width, flange and web thickness; the cleat is bolted to an I-section web.");
        }
        // Checks the resolved weld size passed in, which may come from elsewhere than
        // cleat.weldSize.
        if (weldSize <= 0 || weldSize > a.Thickness)
        {
            problems.Add("The weld size " + Number(weldSize) + " mm does not fit a " + Number(a.Thickness) + " mm cleat: give cleat.weldSize up to " + Number(a.Thickness) + ".");
        }
        // Returns before any geometry, so Cleats, BoltPoints and the frame stay unset.
        if (problems.Count > 0)
        {
            return plan;
        }
        var run = secondary.Along.Normalized();
        // How squarely the purlin crosses the rafter: its run against the rafter's side direction.
        var alongs = run.Dot(primary.Side.Normalized());
        // |alongs| below sin 45 = 0.707 is rejected; a value of 0.5 is reported as 30 degrees
        // across.
        if (Math.Abs(alongs) < Math.Sin(MinCrossingDegrees * Math.PI / 180))
        {
            problems.Add(Invariant($"The secondary runs {Degrees(Math.Asin(Math.Min(1, Math.Abs(alongs)))):0.#} degrees across the primary; a cleat needs it to cross at {MinCrossingDegrees:0} degrees or more (a purlin across a rafter)."));
            return plan;
        }
        var side = primary.Side.Normalized();
        // Along the secondary, the distance to where its axis crosses the primary's web plane.
        var tStart = (primary.Start - secondary.Start).Dot(side) / run.Dot(side);
        var crossing = secondary.Start + run * tStart;
        var topNormal = primary.Up.Normalized();
        // Points the flange normal toward the side of the rafter's axis where the crossing lies,
        // so either sign of Up works.
        var through = (crossing - primary.Start).Dot(topNormal) >= 0 ? topNormal : -topNormal;
        // The secondary's up direction against the flange normal.
        var angleToFlange = Degrees(Math.Acos(Math.Min(1, Math.Abs(secondary.Up.Normalized().Dot(through)))));
        if (angleToFlange > SquareDegrees)
        {
            problems.Add(Invariant($"The secondary's web is {angleToFlange:0.#} degrees off square to the primary's top flange; the cleat needs the purlin laid square to the slope (within {SquareDegrees:0} degrees). Turn it with obdedor_modify_parts or create it with orient.up = the flange normal."));
        }
        // The run's component along the normal, turned into an angle out of the flange plane.
        var offPlane = Degrees(Math.Asin(Math.Min(1, Math.Abs(run.Dot(through)))));
        if (offPlane > SquareDegrees)
        {
            problems.Add(Invariant($"The secondary's axis runs {offPlane:0.#} degrees out of the primary's flange plane; it must lie on the flange."));
        }
        var rise = primary.Height;
        var size = secondary.Height;
        // Half the purlin's height from its axis toward the rafter, which is the underside when
        // the axis runs at mid-height.
        var mid = crossing - through * (size / 2);
        // The secondary's underside must rest on the primary's top flange.
        var depth = (mid - primary.Start).Dot(through) - rise / 2;
        if (Math.Abs(depth) > RestTolerance)
        {
            problems.Add(Invariant($"The secondary's underside is {Math.Abs(depth):0.#} mm {(depth > 0 ? "above" : "into")} the primary's top flange where it crosses it: it does not rest on it (at most {RestTolerance:0} mm). Seat the purlin first (CS-03: purlins floating over rafters)."));
        }
        // The crossing must lie within the primary's length.
        var along = (crossing - primary.Start).Dot(primary.Along.Normalized());
        if (along < 0 || along > primary.Length)
        {
            problems.Add(Invariant($"The secondary crosses the primary's line {(along < 0 ? -along : along - primary.Length):0.#} mm beyond its {(along < 0 ? "start" : "end")}{PieceWords(primary)}: it does not rest on it there."));
        }
        // The frame: the purlin's run, then the rafter's top normal, so the cleat rides its web.
        var x = run;
        var y = through;
        // x and y may be up to 2 degrees off square, so the cross product is normalised.
        var z = x.Cross(y).Normalized();
        plan.X = x;
        plan.Y = y;
        plan.Z = z;
        // The slope comes from the rafter axis's vertical part: Z = 0.1 gives about 5.7 degrees.
        plan.SlopeDegrees = Degrees(Math.Asin(Math.Min(1, Math.Abs(primary.Along.Normalized().Z))));
        // A level primary has no downslope side, so only sides=both can be placed there.
        var level = Math.Abs(z.Z) < Math.Sin(LevelDegrees * Math.PI / 180);
        // The sign of z that points downhill: when z.Z is negative, +z goes down.
        var reach = z.Z < 0 ? 1 : -1;
        var sides = new List<ValueTuple<int, string>>();
        if (spec.Sides == "both")
        {
            // Each entry is the sign of z for that side and the word used in messages; level
            // rafters get neutral names.
            sides.Add((reach, level ? "side A" : "downslope"));
            sides.Add((-reach, level ? "side B" : "upslope"));
        }
        else if (level)
        {
            problems.Add(Invariant($"The primary is level here (under {LevelDegrees:0.#} degrees), so cleat.sides {spec.Sides} names no side: pass sides=both."));
        }
        else
        {
            sides.Add(spec.Sides == "downslope" ? (reach, "downslope") : (-reach, "upslope"));
        }
        // The bolt's hole, its minimum end and toe distance, and the layout built from them.
        var hole = BoltEdgeDistance.Hole(spec.BoltSize, holeTolerance);
        var minimum = BoltEdgeDistance.Minimum(hole);
        var basis = BoltEdgeDistance.Basis(minimum, hole, spec.BoltSize);
        // Bolts span (n - 1) pitches plus an end distance at each end: 2 bolts at 50 with 35 ends
        // give 120 mm.
        var cleatLength = (spec.Bolts - 1) * spec.Pitch + 2 * spec.EndDistance;
        // The default gauge for L50*5 is (50 + 5) / 2 = 27.5 mm.
        var gauge = spec.Gauge ?? (a.Leg + a.Thickness) / 2;
        plan.Hole = hole;
        plan.CleatLength = cleatLength;
        plan.Gauge = gauge;
        // The suggestion recomputes the cleat length with the minimum end distance in place of the
        // given one.
        if (spec.EndDistance < minimum)
        {
            problems.Add(BoltEdgeDistance.Message("The end bolt", spec.EndDistance, "the cleat's end", basis,
                "raise cleat.endDistance to " + Number(minimum) + " (the cleat grows to " + Number((spec.Bolts - 1) * spec.Pitch + 2 * minimum) + " mm)"));
        }
        var minimumPitch = PitchFactor * hole;
        // A single bolt has no pitch; the 1e-9 margin lets a pitch equal to the minimum pass.
        if (spec.Bolts > 1 && spec.Pitch < minimumPitch - 1e-9)
        {
            problems.Add(Invariant($"The bolt pitch {spec.Pitch:0.#} mm is below {PitchFactor:0.#} x the {hole:0.#} mm hole ({minimumPitch:0.#} mm): raise cleat.pitch."));
        }
        // The toe distance and the hole (gauge) on the leg that runs against the purlin's web,
        // and the holes against its flanges and root radii.
        var toeDistance = a.Leg - gauge;
        if (toeDistance < minimum)
        {
            problems.Add(BoltEdgeDistance.Message("The bolt line", toeDistance, "the toe of the cleat's upright leg", basis,
                "lower cleat.gauge to at most " + Number(a.Leg - minimum) + ", or take a longer leg"));
        }
        // The hole's lower edge above the heel; below the leg thickness it would cut into the leg
        // on the flange.
        var toGauge = gauge - hole / 2;
        if (toGauge < a.Thickness)
        {
            problems.Add(Invariant($"The bolt holes ({hole:0.#} mm at {gauge:0.#} above the flange) reach into the cleat's leg on the flange ({a.Thickness:0.#} mm thick): raise cleat.gauge to at least {a.Thickness + hole / 2:0.#}."));
        }
        // The cleat's heel sits at the purlin's underside, so the gauge also measures up from the
        // underside; the web is flat between these two heights.
        var notchBottom = secondary.FlangeThickness + secondary.RootRadius;
        var notchTop = size - secondary.FlangeThickness - secondary.RootRadius;
        if (gauge - hole / 2 < notchBottom)
        {
            problems.Add(Invariant($"The bolt holes ({hole:0.#} mm at {gauge:0.#} above the purlin's underside) reach into its bottom flange and root radius (the web is flat from {notchBottom:0.#} mm): raise cleat.gauge to at least {notchBottom + hole / 2:0.#}."));
        }
        if (gauge + hole / 2 > notchTop)
        {
            problems.Add(Invariant($"The bolt holes ({hole:0.#} mm at {gauge:0.#} above the purlin's underside) reach into its top flange and root radius (the web is flat up to {notchTop:0.#} mm): lower cleat.gauge to at most {notchTop - hole / 2:0.#}."));
        }
        // The upright leg must end below the top flange's root radius.
        if (a.Leg > notchTop)
        {
            problems.Add(Invariant($"The cleat's upright leg ({a.Leg:0.#} mm) is longer than the purlin's web is clear up to its top flange root ({notchTop:0.#} mm of the {secondary.Profile}): take a smaller angle."));
        }
        // End or continuous: where the primary's flange lies along the secondary's axis,
        // and whether the cleat lies on the primary's flange there.
        var weldLength = primary.Width / 2 / Math.Abs(alongs);
        // axisStart to axisEnd is the stretch of the purlin's axis over the flange.
        var axisStart = tStart - weldLength;
        var axisEnd = tStart + weldLength;
        // The purlin must run this far past the crossing both ways to count as continuous.
        var needed = Math.Max(weldLength, cleatLength / 2);
        string secondaryEnd = null;
        if (tStart - needed < 0)
        {
            secondaryEnd = "start";
        }
        else if (tStart + needed > secondary.Length)
        {
            secondaryEnd = "end";
        }
        // When both ends fall short, the end nearer the crossing is taken.
        if (tStart - needed < 0 && tStart + needed > secondary.Length)
        {
            secondaryEnd = tStart < secondary.Length - tStart ? "start" : "end";
        }
        plan.Situation = secondaryEnd == null ? "continuous" : "end";
        plan.SecondaryEnd = secondaryEnd;
        // The cleat's centre along the secondary's run: flush with the end it reaches, else
        // on its axis where it crosses the primary.
        var at = tStart;
        if (secondary.Length < cleatLength)
        {
            problems.Add(Invariant($"The secondary ({secondary.Length:0.#} mm) is shorter than the cleat ({cleatLength:0.#} mm)."));
        }
        else if (at - cleatLength / 2 < 0)
        {
            // Moves the cleat in so it ends flush with the start: with the crossing at 40 and a
            // 120 mm cleat, its centre goes to 60.
            at = cleatLength / 2;
        }
        else if (at + cleatLength / 2 > secondary.Length)
        {
            at = secondary.Length - cleatLength / 2;
        }
        // The overlap of the cleat's span with the flange's span on the axis: centre 60, cleat 0
        // to 120, flange -35 to 115 gives 115 mm.
        var bearing = Math.Min(at + cleatLength / 2, axisEnd) - Math.Max(at - cleatLength / 2, axisStart);
        if (bearing < MinBearing)
        {
            problems.Add(Invariant($"The cleat lies on the primary's flange for only {Math.Max(0, bearing):0.#} mm (at least {MinBearing:0}): the secondary ends {(secondaryEnd == "start" ? tStart : secondary.Length - tStart):0.#} mm from the primary's web line, too little of its end is on the flange."));
        }
        // The underside point shifted along the run by however far the cleat was moved.
        var origin = mid + x * (at - tStart);
        plan.Origin = origin;
        ////////////////////////////////////////////////
        //                THE CLEATS
        ////////////////////////////////////////////////
        plan.FrameReady = true;
        if (problems.Count > 0)
        {
            return plan;
        }
        var half = a.Leg / 2;
        var webHalf = secondary.WebThickness / 2;
        var boltHalf = cleatLength / 2;
        var notch = secondary.FlangeThickness + secondary.RootRadius;
        var primaryRun = primary.Along.Normalized();
        foreach (var (sign, word) in sides)
        {
            // The side's sign: +1 lays the cleat toward +z, -1 toward -z.
            double direction = sign;
            // The heel stands against the secondary's web face on this side; the bolt axis runs
            // along the middle of the upright leg.
            var heel = origin + z * (direction * webHalf);
            // Half a leg out from the web and half a leg up from the flange; start and end are
            // laid through this point.
            var axisMid = heel + z * (direction * half) + y * half;
            // The run reverses with the side, so the two cleats' start-to-end directions are
            // opposite.
            var step = x * direction;
            var start = axisMid - step * boltHalf;
            var end = axisMid + step * boltHalf;
            // y, the flange normal, is passed as the up direction; the result is rounded to 4
            // decimals when stored.
            var rotation = PartOrientation.RotationOffset(new[] { start.X, start.Y, start.Z }, new[] { end.X, end.Y, end.Z }, new[] { y.X, y.Y, y.Z });
            // The flange leg's footprint on the flange top: the heel line at both cleat ends and
            // the same line one leg out.
            var corners = new List<Vec3>
            {
                heel - x * boltHalf, heel + x * boltHalf,
                heel + x * boltHalf + z * (direction * a.Leg), heel - x * boltHalf + z * (direction * a.Leg),
            };
            // A corner more than 0.5 mm past either end of the rafter adds a problem; the loop
            // breaks so each side reports once.
            foreach (var c in corners)
            {
                var from = (c - primary.Start).Dot(primaryRun);
                if (from < -0.5 || from > primary.Length + 0.5)
                {
                    problems.Add(Invariant($"The {word} cleat would run {(from < 0 ? -from : from - primary.Length):0.#} mm beyond the {(from < 0 ? "start" : "end")} of the primary{PieceWords(primary)}; a cleat over a knee or past an end is not planned."));
                    break;
                }
            }
            // The footprint raised by half the cleat thickness, giving the flange leg's mid-plane.
            var flangeLegMid = corners.Select(c => c + y * (a.Thickness / 2)).ToList();
            var webFace = heel + z * (direction * a.Thickness / 2);
            // The upright leg's mid-plane: half a thickness out from the web, rising a full leg
            // from the heel.
            var webLegMid = new List<Vec3> { webFace - x * boltHalf, webFace + x * boltHalf, webFace + x * boltHalf + y * a.Leg, webFace - x * boltHalf + y * a.Leg };
            // The secondary's bottom flange cut away on this side under the cleat, from below
            // its underside up to the root radius.
            var notchFloor = -NotchReach;
            var notchHalfLength = boltHalf + NotchClearance;
            var notchMidHeight = (notch + notchFloor) / 2;
            var notchInner = origin + z * (direction * webHalf) + y * notchMidHeight;
            // The cut's outer edge lies NotchReach past the purlin's flange edge on this side.
            var notchOuter = origin + z * (direction * (secondary.Width / 2 + NotchReach)) + y * notchMidHeight;
            var notchMid = new List<Vec3> { notchInner - x * notchHalfLength, notchInner + x * notchHalfLength, notchOuter + x * notchHalfLength, notchOuter - x * notchHalfLength };
            plan.Cleats.Add(new PlannedCleat
            {
                Sign = sign,
                Word = word,
                Start = start,
                End = end,
                RotationOffset = Math.Round(rotation, 4),
                Heel = heel,
                Corners = corners,
                FlangeLegMid = flangeLegMid,
                WebLegMid = webLegMid,
                NotchMid = notchMid,
                NotchThickness = notch - notchFloor,
                Description = Invariant($"{spec.Profile} {cleatLength:0.#} long on the {word} side of the {secondary.Profile} web: heel on the {primary.Profile} top flange against the web face, leg on the flange welded (fillet {weldSize:0.#}), upright leg bolted through the web; the {secondary.Profile} bottom flange is cut on this side over {2 * notchHalfLength:0.#} mm ({notch:0.#} high: flange and root)."),
            });
        }
        if (problems.Count > 0)
        {
            // Any corner problem drops every cleat, so the plan holds either all the requested
            // cleats or none.
            plan.Cleats.Clear();
            return plan;
        }
        for (var i = 0; i < spec.Bolts; i++)
        {
            // Bolts sit along x from the cleat's start: -60 + 35 = -25 and +25 for the defaults,
            // lifted by the gauge; both sides share the same bolts.
            plan.BoltPoints.Add(origin + x * (-boltHalf + spec.EndDistance + i * spec.Pitch) + y * gauge);
        }
        // The grip is the web plus one cleat thickness per side: a 7.1 mm web with two L50*5
        // cleats gives 17.1 mm.
        plan.Pack = secondary.WebThickness + a.Thickness * plan.Cleats.Count;
        plan.BoltsDescription = Invariant($"{spec.Bolts} x M{spec.BoltSize:0.#} ({hole:0.#} holes) along the {secondary.Profile} axis at pitch {spec.Pitch:0.#}, {spec.EndDistance:0.#} from the cleat ends, {gauge:0.#} above the flange; through the web and {plan.Cleats.Count} cleat leg(s), grip {plan.Pack:0.#} mm.");
        ////////////////////////////////////////////////
        //                THE CHECKS
        ////////////////////////////////////////////////

        var pastEnd = boltHalf - (Math.Min(at + boltHalf, axisEnd) - at);
        var pastStart = boltHalf - (at - Math.Max(at - boltHalf, axisStart));
        plan.Checks.Add(Invariant($"The {secondary.Profile} {(plan.Situation == "continuous" ? "runs on past the flange both ways" : "ends on the flange (its " + secondaryEnd + ")")} on the {primary.Profile}{PieceWords(primary)} sloped {plan.SlopeDegrees:0.#} degrees; its web is square to the flange ({angleToFlange:0.#} degrees off) and its underside {Math.Abs(depth):0.#} mm from the flange top."));
        // Reported only at an end, and only when the cleat moved more than 0.05 mm.
        if (plan.Situation == "end" && Math.Abs(at - tStart) > 0.05)
        {
            plan.Checks.Add(Invariant($"The cleat is moved {Math.Abs(at - tStart):0.#} mm off the {primary.Profile} web line to end flush with the {secondary.Profile} end; it lies on the flange for {bearing:0.#} mm."));
        }
        if (pastEnd > 0.05 || pastStart > 0.05)
        {
            // Adds the skew remark only when the crossing is not square, that is |alongs| differs
            // from 1.
            plan.Checks.Add(Invariant($"The cleat ({cleatLength:0.#} mm along the {secondary.Profile}) reaches past the flange edges ({primary.Width:0.#} wide{(Math.Abs(Math.Abs(alongs) - 1) > 1e-6 ? ", crossed at a skew" : string.Empty)}) by {Math.Max(0, pastStart):0.#} and {Math.Max(0, pastEnd):0.#} mm; the weld runs on the part on the flange."));
        }
        plan.Checks.Add(Invariant($"Bolts: the end distance {spec.EndDistance:0.#} and the toe distance {toeDistance:0.#} are at least {minimum:0.#} (1.2 x {hole:0.#}); the holes lie in the flat web of the {secondary.Profile} ({notchBottom:0.#} to {notchTop:0.#} above its underside)."));
        // Always added: states the weld and flange cut that the plan assumes.
        plan.Checks.Add("Not drawn, the safest reading: the leg on the flange is welded (shop weld, the cleat joins the primary's assembly) and the purlin's bottom flange is cut under each cleat so the upright leg lies on the web.");
        return plan;
    }

    /// <summary>" (piece)" after a member's name, nothing when the member names no piece.</summary>
    private static string PieceWords(CleatMember m) => m.Piece == null ? string.Empty : " (" + m.Piece + ")";
    /// <summary>
    /// Converts radians to degrees for every angle check and message in the planner.
    /// </summary>
    private static double Degrees(double radians) => radians * 180 / Math.PI;
    /// <summary>Number text in the invariant culture, whatever the PC's region.</summary>
    private static string Number(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
    /// <summary>An interpolated message in the invariant culture, for the same reason as <see cref="Number(double)"/>.</summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Shared options so saved cleat objects match the DTO's properties regardless of letter case.
    /// </summary>
    private static readonly JsonSerializerOptions SavedJson = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// A key counts as given only when present with a value other than JSON null.
    /// </summary>
    internal static bool Given(IReadOnlyDictionary<string, JsonElement> a, string key) => a.TryGetValue(key, out var node) && node.ValueKind != JsonValueKind.Null;
}
