/*
 * Works out how two Tekla members meet and writes that up as a joint description, optionally with
 * the input for a picture of the joint. DescribeInGlobalPlane measures both members and makes the
 * member with the nearer end the secondary. It overrides that choice when one member's end rests
 * along a face of the other, or when one crosses the other away from its ends. It then picks a
 * joint type, builds fact sentences, reference planes, structure roles, a name and a message.
 * Last, the local WithComponents adds components and per-part detail rows, once on each return
 * path. CheckDimensions reuses the members' reference sizes, and the model reads are capped by
 * counts and time budgets.
 */
namespace TeklaMcpServer.Services
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using Tekla.Structures.Model;
    using TeklaMcpServer.Learn;
    using TeklaMcpServer.Models;
    using TeklaMcpServer.Structure;

    /// <summary>
    /// Describes how two selected members are framed together: which end of the secondary
    /// meets the primary, how close that end is, and which face of the primary it meets.
    /// </summary>
    public static class JointOperations
    {
        /// <summary>
        /// Caps the child parts collected across all joining components together, because
        /// ComponentChildParts checks the combined list; once it is full, later components add
        /// nothing.
        /// </summary>
        private const int MaxComponentChildren = 40;
        /// <summary>
        /// Caps how many distinct ids ThirdMember resolves in one DetailRows call. The cache is
        /// shared by every part, so once it holds 16 entries any new id yields null without being
        /// stored.
        /// </summary>
        private const int MaxThirdLookups = 16;
        /// <summary>
        /// Caps both the linked plates resolved into parts and the nearby parts kept from the
        /// picture read.
        /// </summary>
        private const int MaxTracedPlates = 20;
        /// <summary>
        /// Handed to JointComponentReader.OnMember as the limit for each of the two members
        /// separately.
        /// </summary>
        private const int MaxComponentsPerMember = 200;
        /// <summary>
        /// Type for a pair whose nearest ends are more than 50 mm apart but which are linked
        /// through plates or directly; the naming switch and the message branch both compare
        /// against it.
        /// </summary>
        internal const string JoinedByPlates = "joined-by-plates";

        /// <summary>
        /// Public entry: runs the same description with no picture and keeps only the description.
        /// </summary>
        public static JointDescriptionDto Describe(Tekla.Structures.Model.Model model, IReadOnlyList<string> members) =>
            GlobalPlane.Run(model, () => DescribeInGlobalPlane(model, members, false).Description);

        /// <summary>
        /// The described joint together with the input for its picture; the picture input is
        /// null when no picture was asked for or the joint's parts could not be read.
        /// </summary>
        internal static (JointDescriptionDto Description, TeklaMcpServer.Services.Sketch.JointPictureInput? Picture)
            DescribeWithPicture(Tekla.Structures.Model.Model model, IReadOnlyList<string> members, bool picture) =>
            GlobalPlane.Run(model, () => DescribeInGlobalPlane(model, members, picture));

        /// <summary>
        /// Measured from the start of each DetailRows call. Once it is exceeded, every remaining
        /// part still gets a row, marked not classified, without reading its solid.
        /// </summary>
        private static readonly TimeSpan DetailBudget = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Budget for reading plate links between the members. links.OutOfTime later feeds the
        /// not-a-joint check and stops the clearance check in the apart branch.
        /// </summary>
        private static readonly TimeSpan LinkReadBudget = TimeSpan.FromSeconds(8);

        private static (JointDescriptionDto Description, TeklaMcpServer.Services.Sketch.JointPictureInput? Picture)
            DescribeInGlobalPlane(Tekla.Structures.Model.Model model, IReadOnlyList<string> members, bool picture)
        {
            // With no ids given, up to three selected beams are read. A selection of three
            // therefore still fails the count check below instead of being cut to two.
            IReadOnlyList<string> ids = members ?? SelectedIds(3);
            // Only beams are taken from the selection, so selected objects of other kinds do not
            // count toward the two.
            if (ids.Count != 2)
            {
                throw new ModelEditValidationException(members == null
                    ? $"select exactly two members (beams or columns) in Tekla, or pass their GUIDs; {ids.Count} object(s) are selected."
                    : "give exactly two members.");
            }
            // Measure throws a validation error when an id does not resolve, so the checks that
            // follow work on real members only.
            MemberFrame a = Measure(model, ids[0]);
            MemberFrame b = Measure(model, ids[1]);
            // A member without a solid cannot be placed against the other, so the description
            // stops here with that member's id.
            Box boxA = SolidProbe.BoxOf(a.Part) ?? throw new ModelEditValidationException(ids[0] + " has no solid.");
            Box boxB = SolidProbe.BoxOf(b.Part) ?? throw new ModelEditValidationException(ids[1] + " has no solid.");

            (double gapToB, string endOfA) = NearestEnd(a, boxB);
            (double gapToA, string endOfB) = NearestEnd(b, boxA);
            MemberFrame primary;
            MemberFrame secondary;
            string end;
            double gap;
            double primaryGap;
            // The member whose nearest end is closer to the other's box becomes the secondary, and
            // a tie makes b the primary. Example: a's start is 3 mm from b's box and b's nearest
            // end is 400 mm from a's box; 3 <= 400, so b is primary, a is secondary with end
            // "start", gap 3 and primaryGap 400.
            if (gapToB <= gapToA)
            {
                primary = b; secondary = a; end = endOfA; gap = gapToB; primaryGap = gapToA;
            }
            else
            {
                primary = a; secondary = b; end = endOfB; gap = gapToA; primaryGap = gapToB;
            }

            // A member whose end lies along a face of the other rather than reaching it.
            var resting = RestingEndOf(a, b);
            // A resting end overrides the nearest-end choice. gap is remeasured from the chosen
            // end face to the primary's box, and primaryGap from the primary's nearest end to the
            // secondary's box, so both agree with the possibly swapped roles.
            if (resting is { } restingEnd)
            {
                primary = restingEnd.Primary;
                secondary = restingEnd.Secondary;
                end = restingEnd.End;
                gap = MemberFrameOperations.DistanceToBox(
                    end == "start" ? secondary.StartFace : secondary.EndFace,
                    primary.Id == a.Id ? boxA : boxB);
                primaryGap = NearestEnd(primary, secondary.Id == a.Id ? boxA : boxB).Gap;
            }

            // A member crossing over the other away from both of its ends.
            Vec3? crossing = null;
            // height stays 0 unless a crossing is found; it is only read in the crossing fact.
            double height = 0;
            // Taken before the crossing override sets gap to 0, so it still records that the
            // nearest ends were over 50 mm apart; it decides below whether plate links are read.
            bool endsApart = gap > 50 && !resting.HasValue;
            // A crossing is looked for only when no end rests on the other and the ends are more
            // than 50 mm apart. The secondary's end nearer the crossing is reported, and gap
            // becomes 0 so none of the later gap > 50 branches are taken.
            if (!resting.HasValue && gap > 50 && RestingOn(a, b) is { } restingOn)
            {
                primary = restingOn.Primary;
                secondary = restingOn.Secondary;
                crossing = restingOn.Crossing;
                height = restingOn.Height;
                end = (secondary.StartFace - restingOn.Crossing).Length <=
                      (secondary.EndFace - restingOn.Crossing).Length
                    ? "start" : "end";
                gap = 0;
            }

            // Components placed on either member that join the pair; an empty list makes the
            // plate-link read below run even when the ends are close.
            List<JointComponentRefDto> joining = JoiningComponents(primary, secondary);
            var links = new JointLinks(LinkReadBudget);
            // Links are read only when the ends are apart or no component joins them; otherwise
            // through stays null and no plates are traced.
            ThroughLink? through = endsApart || joining.Count == 0
                ? links.Between(primary.Part, secondary.Part) : null;

            // Boxes are matched back by id because primary and secondary may have been swapped
            // from a and b above.
            Box primaryBox = primary.Id == a.Id ? boxA : boxB;
            Box secondaryBox = secondary.Id == a.Id ? boxA : boxB;
            double primaryTop = primaryBox.MaxZ;
            double secondaryTop = secondaryBox.MaxZ;
            // Each member's role is formed from its frame plus the top and bottom levels of its
            // solid box.
            RoleMember primaryMember = JointMemberRoles.MemberOf(primary, primaryTop, primaryBox.MinZ);
            RoleMember secondaryMember = JointMemberRoles.MemberOf(secondary, secondaryTop, secondaryBox.MinZ);
            (RoleMember, RoleMember, double, bool)? notAJoint = null;
            // The not-a-joint check runs for a crossing and for ends within 50 mm, including a
            // resting end. For a crossing it probes the closest approach of the two axes with no
            // axes list. For an end it probes the secondary's chosen end face, with both axes when
            // the primary's own end is within 50 mm and only the secondary's otherwise.
            if (crossing.HasValue || !endsApart)
            {
                Vec3 at = crossing.HasValue
                    ? JointPictureReader.ClosestApproach(primary, secondary)
                    : end == "start" ? secondary.StartFace : secondary.EndFace;
                List<Vec3> axes = crossing.HasValue
                    ? new List<Vec3>()
                    : primaryGap <= 50
                        ? new List<Vec3> { secondary.Along, primary.Along }
                        : new List<Vec3> { secondary.Along };
                // Whether any component or link joins the pair, and whether the link read ran out
                // of time, go into the check. A non-null result turns the type into "apart" below.
                notAJoint = JointClearance.NotAJointAt(joining.Count > 0 || through != null, links.OutOfTime,
                    primaryMember, secondaryMember, at, primaryBox, secondaryBox, axes);
            }

            // Catalogue sizes are used when the profile gives them, and the sizes measured from
            // the solid otherwise.
            double primaryHeight = primary.Height ?? primary.MeasuredHeight;
            double primaryWidth = primary.Width ?? primary.MeasuredWidth;
            double secondaryHeight = secondary.Height ?? secondary.MeasuredHeight;
            double secondaryWidth = secondary.Width ?? secondary.MeasuredWidth;

            // The reference point is the crossing point for a crossing and the secondary's chosen
            // end face otherwise. runsInto points out of the secondary through that end, so at the
            // start it is the reverse of Along.
            Vec3 endFace = crossing ?? (end == "start" ? secondary.StartFace : secondary.EndFace);
            Vec3 runsInto = end == "start" ? -secondary.Along : secondary.Along;
            // The offset from the primary's start face, split onto the primary's own axes:
            // acrossDepth on Up, acrossWidth on Side and alongPrimary on Along.
            Vec3 toEnd = endFace - primary.StartFace;
            double acrossDepth = toEnd.Dot(primary.Up);
            double acrossWidth = toEnd.Dot(primary.Side);
            double alongPrimary = toEnd.Dot(primary.Along);
            // Absolute cosines between the approach direction and each primary axis; the largest
            // one chooses end-to-end, web-side or flange-face below. Example: runsInto (0,1,0)
            // against a primary with Side (0,1,0) gives sidewaysness 1 and the other two 0, so the
            // joint is web-side.
            double alongness = System.Math.Abs(runsInto.Dot(primary.Along));
            double alignment = System.Math.Abs(runsInto.Dot(primary.Up));
            double sidewaysness = System.Math.Abs(runsInto.Dot(primary.Side));
            // The angle between the axes is folded into 0 to 90 degrees by the absolute value.
            // Min(1, ...) keeps Acos within its domain when rounding pushes the dot product just
            // over 1. Example: a dot product of 0.5 gives 60.
            double angle = System.Math.Acos(System.Math.Min(1, System.Math.Abs(secondary.Along.Dot(primary.Along)))) * 180 / System.Math.PI;
            string p = primary.Profile;
            string s = secondary.Profile;
            // Whether the reported end is the upper one, which the end phrase and the naming below
            // both use.
            bool above = StructureWording.EndIsUpper(end, secondary.Along.Z);
            string side = StructureWording.EndPhrase(RoleOf(secondary), end, above);
            var facts = new List<string>();
            string? head = null;
            bool clearanceChecked = false;
            (RoleMember, RoleMember, double, bool)? apartClear = null;
            string type;
            // The branch order matters, since each test assumes the earlier ones failed: not a
            // joint, resting end, crossing, joined by plates, apart, end-to-end, web-side,
            // flange-face, skewed. So end-to-end is only reached with gap at most 50.
            if (notAJoint is { } clear)
            {
                type = "apart";
                facts.Add(JointClearance.Words(clear.Item1, clear.Item2, clear.Item3, crossing.HasValue, clear.Item4));
                facts.Add(JointClearance.Why(clear.Item4));
            }
            else if (resting is { } restingHit)
            {
                type = "resting-on";
                // The contact gap is signed: 0.5 mm or more is clear, -0.5 or less is overlap, and
                // anything between counts as touching. Example: -2.3 reads "2.3 mm into it".
                string restsAt = restingHit.Contact.Gap >= 0.5
                    ? F(restingHit.Contact.Gap) + " mm clear of it"
                    : restingHit.Contact.Gap <= -0.5
                        ? F(-restingHit.Contact.Gap) + " mm into it" : "touching it";
                facts.Add("The " + s + "'s " + side.ToUpperInvariant() + " RESTS " +
                    (restingHit.Contact.Face == "side"
                        ? "AGAINST the side" : "ON the top") +
                    " of the " + p + ": its section lies along that face, " + restsAt +
                    " (measured from the solids), at " + F(angle) + " degrees to the " + p +
                    (restingHit.Contact.Overhang >= 0.5
                        ? ", its end running on " + F(restingHit.Contact.Overhang) + " mm past " +
                        "the far edge"
                        : string.Empty) + ". It does not frame into the " + p + "; a cleat or " +
                    "plate between them is a detail of this joint (obdedor_find_joints lists it " +
                    "with approach resting-on).");
                facts.Add("The joint is " + F(alongPrimary) + " mm along the " + p +
                    " from its start (length " + F(primary.Length) + ").");
            }
            else if (crossing is { } crossingPoint)
            {
                // A crossing is also typed resting-on. resting is null on this path, so the name
                // and primary sentence below treat it as resting on the top.
                type = "resting-on";
                facts.Add("The " + s + " RESTS ON the " + p + ": it crosses over it at " + F(angle) +
                    " degrees away from the ends of the " + p +
                    " (a purlin on a chord, a beam on a beam), its axis " +
                    F(height) + " mm above the " + p + "'s axis. It does not frame into " +
                    "the " + p + "; any cleat or plate between them is a detail of this joint.");
                facts.Add("The " + s + "'s nearest end (" + side + ") is " +
                    F(((end == "start" ? secondary.StartFace : secondary.EndFace) - crossingPoint).Length) +
                    " mm from the crossing.");
            }
            else if (gap > 50 && through != null)
            {
                // Ends apart but linked. An empty plate list means the link found the members
                // welded or bolted to each other directly.
                type = JoinedByPlates;
                facts.Add("The " + s + "'s nearest end (" + side + ") is " + F(gap) + " mm from the " + p +
                    ", but they are JOINED: " +
                    (through.Plates.Count == 0
                        ? "welded or bolted to each other directly."
                        : string.Join("; ", through.Plates.Select(plate =>
                            plate.Profile + " (id " + plate.Id.ToString(CultureInfo.InvariantCulture) + ") is " +
                            plate.ToPrimary + " to the " + p + " and " + plate.ToSecondary +
                            " to the " + s)) +
                        " (a gusset or cleat between them; the joint is made of those plates, not " +
                        "of an end at the member)."));
            }
            else if (gap > 50)
            {
                // Ends apart with no link. The clearance is measured only when no component joins
                // them and the link read finished in time. FarHead then supplies the head that
                // later takes the place of a name.
                type = "apart";
                facts.Add("Neither member's end is at the other: the nearest end (" + s + " " + side +
                    ") is " + F(gap) + " mm from the " + p + ". Check the selection.");
                clearanceChecked = joining.Count == 0 && !links.OutOfTime;
                if (clearanceChecked)
                {
                    apartClear = JointClearance.Clear(primaryMember, secondaryMember,
                        JointPictureReader.ClosestApproach(primary, secondary),
                        primaryBox, secondaryBox, new List<Vec3>());
                    if (apartClear is { } apart)
                    {
                        facts.Add(JointClearance.ApartWords(apart.Item1, apart.Item2, apart.Item3, apart.Item4));
                    }
                }
                head = JointClearance.FarHead(s, side, gap, p, clearanceChecked);
            }
            else if (primaryGap <= 50 && alongness > 0.9)
            {
                // Reached only with gap at most 50. It also needs the primary's nearest end within
                // 50 mm and the axes nearly parallel: |cos| above 0.9, about 25.8 degrees or less.
                type = "end-to-end";
                facts.Add("The " + s + " and the " + p + " meet end to end, in line (a splice or an extension).");
            }
            else if (sidewaysness >= alignment && sidewaysness >= alongness)
            {
                // webSide is the sign that makes webSide * acrossWidth the end's distance from the
                // web centre on the side it comes from. Example: coming along +Side gives webSide
                // -1; an end at acrossWidth -150 with width 200 and web 8 gives outerFace 50 and
                // webFace 146, both "short of".
                type = "web-side";
                int webSide = runsInto.Dot(primary.Side) > 0 ? -1 : 1;
                double outerFace = webSide * acrossWidth - primaryWidth / 2;
                double webFace = webSide * acrossWidth - primary.WebThickness.GetValueOrDefault() / 2;
                facts.Add("The " + s + "'s " + side.ToUpperInvariant() + " frames into the SIDE of the " + p +
                    ", between its flanges (beam-to-beam or beam-to-column-web).");
                facts.Add("On that side the " + p + "'s outermost plane is its flange TIPS, " + F(primaryWidth / 2) +
                    " mm from its WEB CENTRE; its web FACE is " + F(primary.WebThickness.GetValueOrDefault() / 2) +
                    " mm from the WEB CENTRE (" + F(primaryWidth / 2 - primary.WebThickness.GetValueOrDefault() / 2) +
                    " mm inside the tips). planes gives all of them as global coordinates; plate " +
                    "points from the builders are MID-THICKNESS, not faces.");
                // An end within 1 mm of the web centre line is read as modelled to the centre.
                // There -outerFace is about half the width, e.g. 100 mm past the tips for a 200 mm
                // wide primary.
                facts.Add(System.Math.Abs(acrossWidth) < 1
                    ? "The " + s + " is modelled to the " + p + "'s web centre line: it runs " +
                      F(-outerFace) + " mm past the flange-tip plane and needs cutting back."
                    : "The " + s + "'s end is " + Gap(outerFace) + " the " + p + "'s flange-tip plane and " +
                      Gap(webFace) + " its web face.");
            }
            else if (alignment >= alongness)
            {
                type = "flange-face";
                // The same sign trick on Up gives the distance short of the flange face the
                // secondary approaches. Example: height 300 and acrossDepth 0 give flangeFace
                // -150, so the end runs 150 mm past.
                double flangeFace = (runsInto.Dot(primary.Up) > 0 ? -1 : 1) * acrossDepth - primaryHeight / 2;
                facts.Add("The " + s + "'s " + side.ToUpperInvariant() +
                    " meets the outer face of one of the " + p + "'s FLANGES " +
                    "(e.g. a beam into a column flange, or a beam sitting on another).");
                facts.Add(System.Math.Abs(acrossDepth) < 1
                    ? "The " + s + " is modelled to the " + p + "'s centre line: it runs " +
                      F(-flangeFace) + " mm past the flange face and needs cutting back."
                    : "The " + s + "'s end is " + Gap(flangeFace) + " that flange face.");
            }
            else
            {
                // Reached when the Along cosine is the largest but the end-to-end conditions were
                // not met.
                type = "skewed";
                facts.Add("The " + s + " meets the " + p + " at " + F(angle) +
                    " degrees; neither a flange face nor the web side is square to it.");
            }
            // Only these types report where along the primary the joint lies; resting-on reports
            // it in its own facts.
            if (type is "web-side" or "flange-face" or "end-to-end")
            {
                facts.Add("The joint is " + F(alongPrimary) + " mm along the " + p + " from its start (length " + F(primary.Length) + ").");
            }
            // How far the primary runs on past the secondary's face to its own end.
            double? overhang = null;
            bool runsOnUpwards = false;
            // Run-on past the secondary is looked for only for face joints. The clearance is the
            // secondary's box top minus its higher end face level, and NaN is passed as null. A
            // null result adds neither a fact nor a run-on part to the name.
            if (type is "web-side" or "flange-face")
            {
                Vec3 otherEnd = end == "start" ? secondary.EndFace : secondary.StartFace;
                double clearance = secondaryTop - System.Math.Max(secondary.StartFace.Z, secondary.EndFace.Z);
                overhang = TeklaMcpServer.Learn.EndAtFace.NotedRunOnOf(
                    TeklaMcpServer.Learn.JointGeometry.A(endFace), TeklaMcpServer.Learn.JointGeometry.A(otherEnd),
                    System.Math.Max(secondaryHeight, secondaryWidth) / 2,
                    double.IsNaN(clearance) ? (double?)null : clearance,
                    TeklaMcpServer.Learn.JointGeometry.A(primary.StartFace), TeklaMcpServer.Learn.JointGeometry.A(primary.EndFace));
                if (overhang is { } amount)
                {
                    runsOnUpwards = TeklaMcpServer.Learn.EndAtFace.RunsOnUpwards(
                        TeklaMcpServer.Learn.JointGeometry.A(endFace),
                        TeklaMcpServer.Learn.JointGeometry.A(primary.StartFace), TeklaMcpServer.Learn.JointGeometry.A(primary.EndFace));
                    facts.Add("The " + p + " runs on " + F(amount) + " mm " +
                        (runsOnUpwards ? "above" : "past") + " the " + s + " to its end: the " + s +
                        " frames into its face just before that end, a joint into the face, not a " +
                        "corner (a corner needs the sections to reach each other's end within " +
                        "50 mm).");
                }
            }
            // Top levels exist only for members whose Up is close to vertical; otherwise the
            // flush-tops fact is left out.
            double? primaryTopLevel = TopLevel(primary, primaryHeight);
            double? secondaryTopLevel = TopLevel(secondary, secondaryHeight);
            if (primaryTopLevel is { } topOfPrimary)
            {
                if (secondaryTopLevel is { } topOfSecondary)
                {
                    // Tops within 1 mm of each other are reported as flush.
                    facts.Add(System.Math.Abs(topOfSecondary - topOfPrimary) < 1
                        ? "Tops are flush: both at level " + F(topOfPrimary) + "."
                        : "Top of the " + s + " is " + F(System.Math.Abs(topOfSecondary - topOfPrimary)) +
                          " mm " + (topOfSecondary > topOfPrimary ? "above" : "below") +
                          " the top of the " + p + " (" + F(topOfSecondary) + " vs " + F(topOfPrimary) + ").");
                }
            }
            facts.Add("The members are at " + F(angle) + " degrees to each other.");
            // side2 picks which side of the primary the planes describe. It follows the approach
            // direction when runsInto has more than 0.1 along Side; otherwise it follows which
            // side of the web centre the end lies on, with exactly 0 counting as +1.
            int side2 = System.Math.Abs(runsInto.Dot(primary.Side)) > 0.1
                ? runsInto.Dot(primary.Side) > 0 ? -1 : 1
                : acrossWidth >= 0 ? 1 : -1;
            var planes = new List<JointPlaneDto>();
            // Planes are built only for I-sections. The primary's are placed at the joint's
            // position along the primary, and the secondary's at the reference point.
            if (primary.IsISection)
            {
                planes.AddRange(JointPlanes.Primary(p, primary.StartFace + primary.Along * alongPrimary,
                    primary.Up, primary.Side * side2, primaryHeight, primaryWidth,
                    primary.FlangeThickness, primary.WebThickness));
            }
            if (secondary.IsISection)
            {
                planes.AddRange(JointPlanes.Secondary(s, endFace, secondary.Up, secondary.Side, secondaryHeight));
            }
            // Planes are split by the "primary" or "secondary" prefix of their member label so
            // each member is summarised on its own; a null summary adds no fact.
            string? referenceLine = JointPlanes.Summary(planes.Where(plane => plane.Member.StartsWith("primary", StringComparison.Ordinal)).ToList());
            if (referenceLine != null) facts.Add("In GLOBAL coordinates the " + p + " (primary): " + referenceLine + ".");
            string? referenceLine2 = JointPlanes.Summary(planes.Where(plane => plane.Member.StartsWith("secondary", StringComparison.Ordinal)).ToList());
            if (referenceLine2 != null) facts.Add("In GLOBAL coordinates the " + s + " (secondary): " + referenceLine2 + ".");
            // For a crossing the linking plates are noted separately; for joined-by-plates they
            // are already in the main fact.
            if (crossing.HasValue && through?.Plates is { Count: > 0 })
            {
                facts.Add("Plates also join them: " + string.Join("; ", through.Plates.Select(plate =>
                    plate.Profile + " (id " + plate.Id.ToString(CultureInfo.InvariantCulture) + ") " +
                    plate.ToPrimary + " to the " + p + ", " + plate.ToSecondary + " to the " + s)) + ".");
            }
            var views = new List<string>
            {
                "A view looking ALONG the " + p + " shows the " + p + " as its cross-section (" +
                    Section(primary, primaryHeight, primaryWidth) + ") and the " + s + " side-on. " +
                    "Drawings often call this the side view of a beam-to-beam joint.",
                "A view looking ALONG the " + s + " shows the " + s + " as its cross-section (" +
                    Section(secondary, secondaryHeight, secondaryWidth) + "), usually in front of " +
                    "the connection plate: this is the view with the bolt pattern.",
                "In any view the member drawn as an I-shape is the one you are looking along; " +
                "members drawn as long rectangles run across the view.",
            };
            // The reference sizes of both members, formatted as label and value, for checking
            // drawing dimensions.
            var checkable = References(primary).Concat(References(secondary))
                .Select(r => r.Label + ": " + F(r.Value)).ToList();
            // The builder that fits this joint, named for the drawing check's follow-up.
            string runsRest = string.Empty;
            // The builder hint depends on orientation. |Along.Z| below 0.0175 keeps a member
            // nearly level, and above 0.9998 makes it nearly vertical. Two level members get the
            // beam-to-beam builder, and a vertical primary with a level secondary gets the
            // end-plate builder.
            if (type == "web-side")
            {
                if (System.Math.Abs(primary.Along.Z) < 0.0175 && System.Math.Abs(secondary.Along.Z) < 0.0175)
                {
                    runsRest = " A bolted end plate between them as drawn: " +
                        "obdedor_build_beam_to_beam_connection with the numbers the check " +
                        "returns (via obdedor_call_tool if not listed).";
                }
                else if (System.Math.Abs(primary.Along.Z) > 0.9998 && System.Math.Abs(secondary.Along.Z) < 0.0175)
                {
                    runsRest = " A bolted end plate into this column web as drawn: " +
                        "obdedor_build_end_plate_connection (between the flanges, or with " +
                        "sidePlate on a plate across the flange tips; via obdedor_call_tool if " +
                        "not listed).";
                }
            }
            else if (type == "flange-face" && System.Math.Abs(primary.Along.Z) > 0.9998)
            {
                runsRest = " A bolted end plate into this column flange as drawn: " +
                    "obdedor_build_end_plate_connection (via obdedor_call_tool if not listed).";
            }
            // Appended to any hint above, so face joints always name the plate builder too.
            if (type is "web-side" or "flange-face")
            {
                runsRest += " Other plates (fin, packing, on a web or flange, stacked): obdedor_build_plate_connection.";
            }

            // What the two members are in the structure, read near the joint and near the far end.
            var skip = new HashSet<int> { primary.Id, secondary.Id };
            Vec3 farEnd = end == "start" ? secondary.EndFace : secondary.StartFace;
            // The two neighbour reads are passed as lambdas, so ReadNear runs only if Resolve asks
            // for it; both leave out the two members themselves.
            var place = new JointMemberRoles.JointPlace(endFace, primaryTop, secondaryTop,
                () => JointMemberRoles.ReadNear(model, endFace, skip),
                farEnd,
                () => JointMemberRoles.ReadNear(model, farEnd, skip));
            JointMemberRoles.Result roles = JointMemberRoles.Resolve(primary, secondary, type, place);
            // Roles taken only from member direction add no fact; any other source is reported for
            // each member.
            if (roles.Source != "direction")
            {
                facts.Add("Named by what the members are in the structure: the " + s +
                    " as " + roles.Secondary + ", from " + StructureWording.RoleSourceWords(roles.SecondarySource) + "; the " + p +
                    " as " + roles.Primary + ", from " + StructureWording.RoleSourceWords(roles.PrimarySource) + ".");
            }

            string? name = null;
            // Apart pairs get no name. A location is looked up only when the model has a grid or
            // levels, using 300 with the reference point.
            if (type != "apart")
            {
                var locator = StructureLocation.TryLocator(model);
                string? location = locator == null || !locator.HasGrid && locator.Levels.Count == 0
                    ? null : locator.Where(new[] { endFace.X, endFace.Y, endFace.Z }, 300);
                // through! holds here because the JoinedByPlates type is only set when through is
                // not null.
                name = type switch
                {
                    JoinedByPlates => ThroughLink.Name(roles.Secondary, s, roles.Primary, p, through!, location),
                    "resting-on" => StructureWording.RestingName(roles.Secondary, s, roles.Primary, p,
                        resting?.Contact.Face == "side", location),
                    _ => StructureWording.ApproachName(type, roles.Secondary, s, roles.Primary, p,
                        primary.IsISection, angle, location, above),
                };
                if (overhang is { } runOn)
                {
                    name += ", " + StructureWording.RunsOn(roles.Primary, p, runOn, runsOnUpwards);
                }
            }
            // The head is chosen in this order: the not-a-joint words, then the far head set in
            // the apart branch, then "Joint:" with the name, else empty.
            head = notAJoint is { } notJoint
                ? "Not a joint: " + JointClearance.Words(notJoint.Item1, notJoint.Item2, notJoint.Item3,
                    crossing.HasValue, notJoint.Item4) + " "
                : head != null ? head + " " : name != null ? "Joint: " + name + ". " : string.Empty;
            // True for a pair cleared as not a joint, or an apart pair whose clearance was
            // measured; it keeps the component sentence out of the message.
            bool noJoint = notAJoint.HasValue | clearanceChecked;
            string rest;
            if (notAJoint.HasValue)
            {
                rest = "The structure read (obdedor_describe_structure) leaves this pair out as well. "
                    + "Each member is carried where it is fixed to a part (a cleat, a column): "
                    + "describe that joint with that part's member.";
            }
            else if (type == "apart")
            {
                rest = JointClearance.FarRest(clearanceChecked);
            }
            else
            {
                // The primary sentence is worded by type: through plates with the gap, resting
                // against or on, or the general wording for the face and skewed types.
                string primarySentence = type == JoinedByPlates
                    ? "The " + p + " is the primary member; the " + s + " is joined to it through plates, its " +
                      side + " " + F(gap) + " mm away (see facts)."
                    : type == "resting-on"
                        ? "The " + p + " is the primary member; the " + s + " rests " +
                          (resting?.Contact.Face == "side" ? "against" : "on") + " it."
                        : StructureWording.PrimarySentence(p, roles.Primary, s, roles.Secondary, end, above, type);
                rest = primarySentence +
                    " In a drawing the member drawn as an I-shape is the one you" +
                    " look along. Copy every dimension and callout as printed into" +
                    " obdedor_check_drawing_dimensions (it uses these members' sizes," +
                    " adds them up and tells bolt lines from member faces)." + runsRest;
            }
            // Copies of the member records with the resolved structure roles and their sources.
            JointMemberDto primaryDto = Member("primary", primary, primaryTopLevel) with
            {
                StructureRole = roles.Primary,
                RoleSource = roles.PrimarySource,
            };
            JointMemberDto secondaryDto = Member("secondary", secondary, secondaryTopLevel) with
            {
                StructureRole = roles.Secondary,
                RoleSource = roles.SecondarySource,
            };
            // Plate rows only when at least one plate links the members.
            IReadOnlyList<ThroughPlateDto>? throughRows = through?.Plates is { Count: > 0 } ? through!.Rows() : null;
            // Rounded to whole millimetres, taken from the not-a-joint result first and the apart
            // clearance second.
            double? apartBy = notAJoint is { } measured ? System.Math.Round(measured.Item3)
                : apartClear is { } measuredApart ? System.Math.Round(measuredApart.Item3) : (double?)null;
            // Components, details and the picture note are left empty here; WithComponents fills
            // them on every return path.
            var description = new JointDescriptionDto(primaryDto, secondaryDto, end, type, R(angle),
                facts, views, checkable, planes, head + rest, name, null, null, throughRows, null, null, apartBy);

            // Linked plates whose id does not resolve to a part are dropped.
            var plates = new List<Part>();
            IEnumerable<LinkedPlate> linked = through?.Plates.Take(MaxTracedPlates) ?? Array.Empty<LinkedPlate>();
            foreach (LinkedPlate plate in linked)
            {
                if (ModelEditOperations.Resolve(model, plate.Id.ToString(CultureInfo.InvariantCulture), out _) is Part part)
                {
                    plates.Add(part);
                }
            }
            List<(Part Part, JointComponentRefDto Component)> componentParts =
                ComponentChildParts(model, joining, primary.Id, secondary.Id);
            // Taken before the nearby parts are appended to plates, so those keep the role "near
            // the joint" rather than "between the members".
            var betweenIds = new HashSet<int>(plates.Select(plate => plate.Identifier.ID));
            // Wording for a hand-made joint, used only when no component joins the members but a
            // link does.
            string? byHand = joining.Count == 0 && through != null ? through.HandWords(p, s) : null;

            // The description completed with the components and detail rows of the parts found.
            JointDescriptionDto WithComponents(JointDescriptionDto described, bool platesLooked, IReadOnlyList<Part> nearParts)
            {
                // Parts come in this order: component children, plates between the members, then
                // nearby parts. GroupBy keeps the first of each id, so a part found more than one
                // way takes the earliest role. Only the first 60 get rows, and the sentence is
                // told when more exist.
                var (components, readies, madeBy) = ComponentsOfJoint(joining, plates, componentParts);
                List<(Part Part, string Role)> parts = componentParts
                    .Select(c => (Part: c.Part, Role: "component"))
                    .Concat(plates.Where(plate => betweenIds.Contains(plate.Identifier.ID))
                        .Select(plate => (Part: plate, Role: "between the members")))
                    .Concat(nearParts.Select(plate => (Part: plate, Role: "near the joint")))
                    .GroupBy(item => item.Part.Identifier.ID)
                    .Select(group => group.First())
                    .ToList();
                List<JointDetailPartDto> rows = DetailRows(model, primary, secondary, end, type,
                    parts.Take(60).ToList(), madeBy);
                string detailAccount = JointDetailRows.Sentence(rows, platesLooked, parts.Count > 60);
                // The message is the head, the component sentence unless noJoint is set, the
                // detail account, and then rest.
                return described with
                {
                    Components = components,
                    Details = rows.Count > 0 ? rows : null,
                    Message = head
                        + (!noJoint
                            ? ComponentInventory.JointSentence(components, readies,
                                platesLooked || plates.Count > 0 || componentParts.Count > 0, byHand) + " "
                            : string.Empty)
                        + (detailAccount.Length > 0 ? detailAccount + " " : string.Empty)
                        + rest,
                };
            }

            // Without a picture no nearby parts are read, and the rows are built as if plates had
            // not been looked for.
            if (!picture)
            {
                return (WithComponents(description, false, Array.Empty<Part>()), null);
            }
            try
            {
                // The picture is centred at the closest approach for apart and plate-joined pairs,
                // and at the reference point otherwise; Read fills nearby.
                Vec3 imageAt = type is "apart" or JoinedByPlates
                    ? JointPictureReader.ClosestApproach(primary, secondary) : endFace;
                var nearby = new List<Part>();
                TeklaMcpServer.Services.Sketch.JointPictureInput pictureInput = JointPictureReader.Read(model, primary, secondary,
                    imageAt, planes, name, nearby, componentParts.Select(c => c.Part).ToList());
                // Nearby parts already counted as between the members or as component children are
                // left out, and at most 20 are kept.
                List<Part> nearParts = nearby
                    .Where(part => !betweenIds.Contains(part.Identifier.ID)
                        && componentParts.All(c => c.Part.Identifier.ID != part.Identifier.ID))
                    .Take(MaxTracedPlates)
                    .ToList();
                // Added to plates so that ComponentsOfJoint also traces the components that made
                // them.
                plates.AddRange(nearParts);
                JointDescriptionDto withPicture = WithComponents(description, true, nearParts);
                // Each detail row's size is copied into the picture input under its id as text.
                foreach (JointDetailPartDto row in withPicture.Details ?? Array.Empty<JointDetailPartDto>())
                {
                    pictureInput.DetailSizes[row.Id.ToString(CultureInfo.InvariantCulture)] = row.Size;
                }
                return (withPicture, pictureInput);
            }
            catch (Exception exception)
            {
                return (WithComponents(description with
                {
                    PictureNote = "No picture: the joint's parts could not be read (" + exception.Message + ").",
                }, false, Array.Empty<Part>()), null);
            }
        }

        /// <summary>
        /// The child parts of the components that join the members, each with the component it
        /// came from; the members themselves are left out.
        /// </summary>
        private static List<(Part Part, JointComponentRefDto Component)> ComponentChildParts(
            Tekla.Structures.Model.Model model, List<JointComponentRefDto> joining,
            int primaryId, int secondaryId)
        {
            // seen starts with both members, so they are never listed. A child shared by two
            // components goes with the first one.
            var found = new List<(Part, JointComponentRefDto)>();
            var seen = new HashSet<int> { primaryId, secondaryId };
            foreach (JointComponentRefDto joiner in joining)
            {
                // A component that fails to resolve or to enumerate contributes only the children
                // read before the failure.
                try
                {
                    if (ModelEditOperations.Resolve(model, joiner.Id.ToString(CultureInfo.InvariantCulture),
                            out _) is not BaseComponent component)
                    {
                        continue;
                    }
                    ModelObjectEnumerator children = component.GetChildren();
                    while (children is not null && found.Count < MaxComponentChildren && children.MoveNext())
                    {
                        if (children.Current is Part child && seen.Add(child.Identifier.ID))
                        {
                            found.Add((child, joiner));
                        }
                    }
                }
                catch
                {
                }
            }
            return found;
        }

        /// <summary>
        /// One row per part of the joint: its shape read from the solid, what it is fixed to, and
        /// its role against the two members or a third member it meets. Parts past the time budget
        /// are listed as not classified.
        /// </summary>
        private static List<JointDetailPartDto> DetailRows(Tekla.Structures.Model.Model model, MemberFrame primary, MemberFrame secondary,
            string end, string type, IReadOnlyList<(Part Part, string Role)> parts,
            IReadOnlyDictionary<int, (string Joiner, int Id)> madeBy)
        {
            // Both members are scanned once and shared by every row; the joint type for the rows
            // combines the description type with their roles.
            ScanMember primaryScan = ScanOf(primary);
            ScanMember secondaryScan = ScanOf(secondary);
            string jointType = JointDetailRows.JointTypeFor(type, primaryScan.Role, secondaryScan.Role);
            var stopwatch = Stopwatch.StartNew();
            var rows = new List<JointDetailPartDto>();
            // Shared across all parts so that each third-member id is resolved at most once per
            // call.
            var thirdMembers = new Dictionary<int, ScanMember?>();
            foreach ((Part part, string role) in parts)
            {
                int id = part.Identifier.ID;
                // An empty GUID is reported as null.
                string? guid = part.Identifier.GUID == Guid.Empty ? null
                    : part.Identifier.GUID.ToString();
                string profile = Safe(() => part.Profile?.ProfileString) ?? string.Empty;
                bool appended = madeBy.TryGetValue(id, out (string Joiner, int Id) made);
                string? joiner = appended ? made.Joiner : null;
                int? joinerId = appended ? made.Id : (int?)null;
                // The budget is checked before each part, so a part started just inside it is
                // still read in full.
                if (stopwatch.Elapsed > DetailBudget)
                {
                    rows.Add(JointDetailRows.Row(id, guid, profile, null,
                        null, role, joiner, joinerId,
                        "not classified (reading the parts stopped after " + DetailBudget.TotalSeconds.ToString("0",
                        CultureInfo.InvariantCulture) + " s)", null));
                    continue;
                }
                ScanDetail? detail = null;
                try
                {
                    int uncut = 0;
                    List<SolidFace> solidFaces = JointRecipeReader.SolidFaces(part, ref uncut);
                    var scanDetail = new ScanDetail { Id = id, Profile = profile, FromSolid = true };
                    // A detail exists only when faces were read from the solid and
                    // SolidDetail.Describe accepts them; any exception leaves it null.
                    detail = solidFaces.Count > 0 && SolidDetail.Describe(scanDetail, solidFaces)
                        ? scanDetail : null;
                }
                catch
                {
                }
                // Links are read only for parts that yielded a detail, since parts without one are
                // not placed in context.
                DetailLinks links = detail is null ? DetailLinks.None : Links(part);
                // A single third member the part is welded to takes precedence over placing it
                // against the joint's two members.
                if (detail is not null && ThirdMember(model, links, primaryScan.Id, secondaryScan.Id,
                        thirdMembers) is { } third)
                {
                    DetailContext context = JointDetailRows.ThirdMemberContext(detail, third, links);
                    rows.Add(JointDetailRows.Row(id, guid, profile, detail,
                        context, role, joiner, joinerId,
                        null, "other member " + third.Profile.Trim() + " (id " +
                          third.Id.ToString(CultureInfo.InvariantCulture) + ")"));
                    continue;
                }
                // A part without a detail gets a row with no context.
                DetailContext? inContext = detail is null ? null
                    : JointDetailRows.Context(detail, primaryScan, secondaryScan, end, jointType, links);
                rows.Add(JointDetailRows.Row(id, guid, profile, detail, inContext, role,
                    joiner, joinerId, null, null));
            }
            // Roles are recorded after every row is built, including the not-classified ones,
            // which PlateRoleOf turns away.
            RememberPlateRoles(rows);
            return rows;
        }

        /// <summary>
        /// Remembers the role each detail row was named under in the current summary context, if
        /// there is one.
        /// </summary>
        internal static void RememberPlateRoles(IEnumerable<JointDetailPartDto> rows)
        {
            // Outside a summary context nothing is recorded.
            SummaryContext? context = SummaryContext.Current;
            if (context == null)
            {
                return;
            }
            foreach (JointDetailPartDto row in rows)
            {
                string? role = PlateRoleOf(row);
                if (role != null)
                {
                    context.Remember(row.Id, role);
                }
            }
        }

        /// <summary>The role word a detail row learns under: the text before its material note.</summary>
        internal static string? PlateRoleOf(JointDetailPartDto row)
        {
            if (row.On is null || string.IsNullOrWhiteSpace(row.Role))
            {
                return null;
            }
            // The role is cut at its first " (". Example: "fin plate (S355)" gives "fin plate". A
            // role that starts with " (" is kept whole because cut must be above 0.
            int cut = row.Role.IndexOf(" (", StringComparison.Ordinal);
            string role = (cut > 0 ? row.Role.Substring(0, cut) : row.Role).Trim();
            // Empty, not-classified and "other" roles are not learned.
            return role.Length == 0 || role.StartsWith("not classified", StringComparison.OrdinalIgnoreCase)
                || role == "other" ? null : role;
        }

        /// <summary>
        /// The one member a detail is welded to besides the joint's two, found directly or through
        /// the plates it is welded to. Null when the detail is welded to either of the pair, or
        /// when no single such member is found.
        /// </summary>
        private static ScanMember? ThirdMember(Tekla.Structures.Model.Model model, DetailLinks links,
            int primaryId, int secondaryId, Dictionary<int, ScanMember?> cache)
        {
            // A part welded to either joint member belongs to this joint and has no third member.
            if (links.WeldedTo.Contains(primaryId) || links.WeldedTo.Contains(secondaryId))
            {
                return null;
            }
            // Resolves an id to a member scan and caches the result, null included. Beams that
            // look like details are not members and give null.
            ScanMember? Scan(int id)
            {
                if (!cache.TryGetValue(id, out ScanMember? scan))
                {
                    scan = null;
                    if (cache.Count < MaxThirdLookups)
                    {
                        try
                        {
                            if (ModelEditOperations.Resolve(model, id.ToString(CultureInfo.InvariantCulture),
                                    out _) is Beam beam && !JointPictureReader.IsDetailLike(beam))
                            {
                                scan = ScanOf(MemberFrameOperations.Measure(model, beam,
                                    id.ToString(CultureInfo.InvariantCulture)));
                            }
                        }
                        catch
                        {
                        }
                        cache[id] = scan;
                    }
                }
                return scan;
            }
            // Direct welds first: each welded id that is a member becomes a candidate.
            List<ScanMember> members = links.WeldedTo.Select(Scan).OfType<ScanMember>().ToList();
            if (members.Count == 0)
            {
                // Welded only to plates: the member those plates are welded to.
                foreach (int id in links.WeldedTo.Take(4))
                {
                    // Only the first four welded ids are followed. Each must resolve to a part,
                    // and beams that are real members are passed over.
                    if (ModelEditOperations.Resolve(model, id.ToString(CultureInfo.InvariantCulture),
                            out _) is not Part part)
                    {
                        continue;
                    }
                    if (part is Beam beam && !JointPictureReader.IsDetailLike(beam))
                    {
                        continue;
                    }
                    IReadOnlyCollection<int> weldedTo = Links(part).WeldedTo;
                    // If a plate in between is welded to the joint's pair, the part belongs to
                    // this joint and no third member is returned.
                    if (weldedTo.Contains(primaryId) || weldedTo.Contains(secondaryId))
                    {
                        return null;
                    }
                    // Members reached through different plates are added only once.
                    members.AddRange(weldedTo.Select(Scan).OfType<ScanMember>()
                        .Where(found => members.All(known => known.Id != found.Id)));
                }
            }
            // Exactly one candidate is required; none or several give null.
            return members.Count == 1 ? members[0] : null;
        }

        /// <summary>
        /// Converts a measured frame into the scan form used by the detail rows, using catalogue
        /// sizes when present and measured sizes otherwise.
        /// </summary>
        private static ScanMember ScanOf(MemberFrame f) => JointDetailRows.Member(f.Id, RoleOf(f), f.Profile,
            f.ProfileType, f.StartFace, f.EndFace, f.Up, f.Height ?? f.MeasuredHeight, f.Width ?? f.MeasuredWidth,
            f.FlangeThickness, f.WebThickness);

        /// <summary>
        /// Reads at most 50 welds and 50 bolt groups of the part. The weld ends go into welded, and
        /// the bolted parts go into plates. The part itself is excluded, and a failure keeps
        /// whatever was gathered before it.
        /// </summary>
        private static DetailLinks Links(Part part)
        {
            int self = part.Identifier.ID;
            var welded = new HashSet<int>();
            var plates = new HashSet<int>();
            int boltGroups = 0;
            int holeGroups = 0;
            try
            {
                ModelObjectEnumerator welds = part.GetWelds();
                for (int i = 0; welds is not null && i < 50 && welds.MoveNext(); i++)
                {
                    if (welds.Current is BaseWeld w)
                    {
                        Add(welded, Safe(() => w.MainObject), self);
                        Add(welded, Safe(() => w.SecondaryObject), self);
                    }
                }
                ModelObjectEnumerator bolts = part.GetBolts();
                for (int i = 0; bolts is not null && i < 50 && bolts.MoveNext(); i++)
                {
                    if (bolts.Current is BoltGroup g)
                    {
                        boltGroups++;
                        if (HolesOnly(g))
                        {
                            holeGroups++;
                        }
                        Add(plates, Safe(() => g.PartToBoltTo), self);
                        Add(plates, Safe(() => g.PartToBeBolted), self);
                        foreach (ModelObject p in Safe(() => g.OtherPartsToBolt)?.OfType<ModelObject>() ?? Array.Empty<ModelObject>())
                        {
                            Add(plates, p, self);
                        }
                    }
                }
            }
            catch
            {
            }
            return new DetailLinks(welded, plates, boltGroups, holeGroups);
        }

        /// <summary>
        /// Whether the group is holes only rather than bolts; never throws.
        /// </summary>
        private static bool HolesOnly(BoltGroup group)
        {
            try
            {
                return !group.Bolt;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ignores null objects and the part itself, so a part never links to itself.
        /// </summary>
        private static void Add(HashSet<int> set, ModelObject? o, int self)
        {
            if (o is not null && o.Identifier.ID != self)
            {
                set.Add(o.Identifier.ID);
            }
        }

        /// <summary>The value read, or the default when reading throws.</summary>
        private static T? Safe<T>(Func<T> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return default;
            }
        }

        /// <summary>The components on either member that join the two.</summary>
        private static List<JointComponentRefDto> JoiningComponents(MemberFrame primary, MemberFrame secondary)
        {
            // Placements on the secondary are listed before those on the primary; a member that
            // returns no list adds nothing.
            var placed = new List<JointComponentReader.Placed>();
            placed.AddRange(JointComponentReader.OnMember(secondary.Part, MaxComponentsPerMember)
                ?? new List<JointComponentReader.Placed>());
            placed.AddRange(JointComponentReader.OnMember(primary.Part, MaxComponentsPerMember)
                ?? new List<JointComponentReader.Placed>());
            return JointComponentReader.Joining(placed, primary.Id, secondary.Id);
        }

        /// <summary>
        /// The components of the joint: those joining the members, with the parts each made, and
        /// the components that made the plates found between the members. Plates with no father
        /// component are listed apart, and every part is mapped to the component that made it.
        /// </summary>
        private static (List<JointComponentDto> Components, List<string> Readies,
            Dictionary<int, (string Joiner, int Id)> MadeBy) ComponentsOfJoint(
            List<JointComponentRefDto> joining, List<Part> plates,
            List<(Part Part, JointComponentRefDto Component)> componentParts)
        {
            // Component children are mapped first, so plates a joining component already made are
            // not looked up again. A plate whose father read throws is skipped altogether. A plate
            // with no father is listed in readies by profile and id.
            var plateIds = new Dictionary<int, List<int>>();
            var componentById = new Dictionary<int, BaseComponent>();
            var readies = new List<string>();
            var madeBy = new Dictionary<int, (string Joiner, int Id)>();
            foreach ((Part part, JointComponentRefDto joiner) in componentParts)
            {
                if (!plateIds.TryGetValue(joiner.Id, out List<int>? known))
                {
                    plateIds[joiner.Id] = known = new List<int>();
                }
                known.Add(part.Identifier.ID);
                madeBy[part.Identifier.ID] = (ComponentInventory.Words(joiner.Type, joiner.Name,
                    joiner.Number, joiner.Id), joiner.Id);
            }
            foreach (Part plate in plates.Where(p => !madeBy.ContainsKey(p.Identifier.ID)))
            {
                BaseComponent? father;
                try
                {
                    father = plate.GetFatherComponent();
                }
                catch
                {
                    continue;
                }
                if (father is null)
                {
                    readies.Add(plate.Profile?.ProfileString + " (id " + plate.Identifier.ID.ToString(CultureInfo.InvariantCulture) + ")");
                    continue;
                }
                int id = father.Identifier.ID;
                componentById[id] = father;
                if (!plateIds.TryGetValue(id, out List<int>? known))
                {
                    plateIds[id] = known = new List<int>();
                }
                known.Add(plate.Identifier.ID);
                madeBy[plate.Identifier.ID] = (ComponentInventory.Words(father.GetType().Name,
                    father.Name, father.Number, id), id);
            }
            // Joining components come first, each with the parts mapped to it, or null when none
            // were mapped.
            var components = joining.Select(j => new JointComponentDto(j.Guid, j.Id, j.Type, j.Name, j.Number,
                    ComponentInventory.Origin(j.Number), "joins",
                    plateIds.TryGetValue(j.Id, out List<int>? ids) ? ids : null))
                .ToList();
            // Components that made traced plates but do not join the members are added as
            // "made-plates". The plateIds lookup always succeeds, because each father in
            // componentById was given a list.
            foreach (BaseComponent made in componentById.Values.Where(m =>
                         joining.All(j => j.Id != m.Identifier.ID)))
            {
                Guid guid = made.Identifier.GUID;
                components.Add(new JointComponentDto(guid == Guid.Empty ? null : guid.ToString(),
                    made.Identifier.ID, made.GetType().Name, made.Name, made.Number,
                    ComponentInventory.Origin(made.Number), "made-plates",
                    plateIds[made.Identifier.ID]));
            }
            return (components, readies, madeBy);
        }

        /// <summary>
        /// The member whose end rests along a face of the other while neither of the other's ends
        /// comes within 50 mm of it, with the closest contact of either end; null when there is none.
        /// </summary>
        internal static (MemberFrame Primary, MemberFrame Secondary, string End, RestingEndHit Contact)? RestingEndOf(
            MemberFrame a, MemberFrame b)
        {
            // Distance from a point to the member's box in the member's own frame, counting only
            // how far it lies beyond the length, half the height and half the width. Example: 30
            // mm past the end and 40 mm over the half height give sqrt(900 + 1600) = 50.
            double Oriented(MemberFrame frame, Vec3 point)
            {
                var (along, _, up, across) = frame.ToFrame(point);
                double beyond = System.Math.Max(0, System.Math.Max(-along, along - frame.Length));
                double over = System.Math.Max(0, System.Math.Abs(up) - frame.MeasuredHeight / 2);
                double aside = System.Math.Max(0, System.Math.Abs(across) - frame.MeasuredWidth / 2);
                return System.Math.Sqrt(beyond * beyond + over * over + aside * aside);
            }
            var frames = new Dictionary<int, RestingFrame>
            {
                [a.Id] = JointMemberRoles.RestingFrameOf(a),
                [b.Id] = JointMemberRoles.RestingFrameOf(b),
            };
            RestingFrame Frame(MemberFrame member) => frames[member.Id];
            (MemberFrame Primary, MemberFrame Secondary, string End, RestingEndHit Contact)? best = null;
            foreach ((MemberFrame member, MemberFrame other) in new[] { (a, b), (b, a) })
            {
                // If either end of the other member comes within 50 mm of this one, the other
                // frames into it, so this member is not taken as resting.
                if (Oriented(member, other.StartFace) <= 50 || Oriented(member, other.EndFace) <= 50)
                {
                    continue;
                }
                foreach (string end in new[] { "start", "end" })
                {
                    // Both ends are tried with their outward direction, across both orderings of
                    // the pair. The hit with the smallest absolute gap wins, and the other member
                    // of that pair becomes the primary.
                    if (RestingEnd.Find(end == "start" ? member.StartFace : member.EndFace,
                            end == "start" ? -member.Along : member.Along,
                            Frame(member), Frame(other), 50) is { } hit
                        && (!best.HasValue || System.Math.Abs(hit.Gap) < System.Math.Abs(best.Value.Contact.Gap)))
                    {
                        best = (other, member, end, hit);
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// The member crossing over the other away from its ends, with the crossing point and the
        /// height of its axis over the other's; null when neither rests on the other.
        /// </summary>
        internal static (MemberFrame Primary, MemberFrame Secondary, Vec3 Crossing, double Height)? RestingOn(
            MemberFrame a, MemberFrame b)
        {
            // The axis radius is half the larger of height and width, using catalogue sizes when
            // known.
            RestingAxis Axis(MemberFrame frame) => new RestingAxis(frame.StartFace, frame.Along, frame.Up, frame.Side,
                frame.Length, System.Math.Max(frame.Height ?? frame.MeasuredHeight, frame.Width ?? frame.MeasuredWidth) / 2);
            if (RestingGeometry.Find(Axis(a), Axis(b)) is not { } found)
            {
                return null;
            }
            // The first item of the result says whether a is the primary.
            return (found.Item1 ? a : b, found.Item1 ? b : a, found.Item2, found.Item3);
        }

        /// <summary>
        /// The member's role word comes from its direction alone.
        /// </summary>
        internal static string RoleOf(MemberFrame f) =>
            StructureWording.RoleOfDirection(f.Along.X, f.Along.Y, f.Along.Z);

        /// <summary>
        /// With no ids given, up to four selected beams are used. Ids that do not resolve to a beam
        /// are skipped, so only beams give reference sizes.
        /// </summary>
        public static DrawingDimensionsResultDto CheckDimensions(Tekla.Structures.Model.Model model,
            IReadOnlyList<string> members, IReadOnlyList<DimensionChainInputDto> chains, IReadOnlyList<string> callouts) =>
            GlobalPlane.Run(model, () =>
            {
                var references = new List<DimensionReference>();
                foreach (string id in members ?? SelectedIds(4))
                {
                    if (ModelEditOperations.Resolve(model, id, out _) is Beam)
                    {
                        references.AddRange(References(Measure(model, id)));
                    }
                }
                return DrawingDimensionAnalyzer.Analyze(chains, callouts, references);
            });

        /// <summary>
        /// Depth and width are always given. Flange thickness and the clear depth between flanges
        /// need a known flange thickness, and web thickness needs a known web. Example: depth 300
        /// and flange 10.7 give a clear depth of 278.6.
        /// </summary>
        internal static IEnumerable<DimensionReference> References(MemberFrame f)
        {
            double height = f.Height ?? f.MeasuredHeight;
            double width = f.Width ?? f.MeasuredWidth;
            yield return new DimensionReference(f.Profile + " depth", R(height), true);
            yield return new DimensionReference(f.Profile + " flange width", R(width), true);
            if (f.FlangeThickness is { } flange)
            {
                yield return new DimensionReference(f.Profile + " flange thickness", flange, true);
                yield return new DimensionReference(f.Profile + " clear depth between flanges", R(height - 2 * flange), true);
            }
            if (f.WebThickness is { } web)
            {
                yield return new DimensionReference(f.Profile + " web thickness", web, true);
            }
        }

        /// <summary>
        /// Fails with the resolver's error message when the id is not found.
        /// </summary>
        private static MemberFrame Measure(Tekla.Structures.Model.Model model, string id)
        {
            ModelObject found = ModelEditOperations.Resolve(model, id, out string error)
                ?? throw new ModelEditValidationException(error);
            return MemberFrameOperations.Measure(model, found, id);
        }

        /// <summary>
        /// Stops once cap beams are collected and returns their GUIDs as text; objects of other
        /// kinds are passed over.
        /// </summary>
        private static List<string> SelectedIds(int cap)
        {
            var ids = new List<string>();
            ModelObjectEnumerator selected = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
            while (selected.MoveNext() && ids.Count < cap)
            {
                if (selected.Current is Beam beam)
                {
                    ids.Add(beam.Identifier.GUID.ToString());
                }
            }
            return ids;
        }

        /// <summary>
        /// The end nearer the other box wins, and a tie picks the start.
        /// </summary>
        private static (double Gap, string End) NearestEnd(MemberFrame f, Box other)
        {
            double start = MemberFrameOperations.DistanceToBox(f.StartFace, other);
            double finish = MemberFrameOperations.DistanceToBox(f.EndFace, other);
            return start <= finish ? (start, "start") : (finish, "end");
        }

        /// <summary>
        /// Only a member whose Up is near vertical (|Up.Z| above 0.9) has a top level: its start
        /// face raised by half the height along Up. Example: start face at z 3000, height 300 and
        /// Up (0,0,1) give 3150.
        /// </summary>
        private static double? TopLevel(MemberFrame f, double height)
        {
            if (!(System.Math.Abs(f.Up.Z) > 0.9))
            {
                return null;
            }
            return R((f.StartFace + f.Up * (height / 2)).Z);
        }

        /// <summary>
        /// I-sections are described by shape, height and width; any other section is given as
        /// height x width.
        /// </summary>
        private static string Section(MemberFrame f, double h, double b) =>
            f.IsISection ? "an I-shape " + F(h) + " high, " + F(b) + " wide" : F(h) + " x " + F(b);

        /// <summary>
        /// The member record with catalogue sizes only (null when unknown) and its axis direction;
        /// the role fields are filled in by the caller.
        /// </summary>
        private static JointMemberDto Member(string role, MemberFrame f, double? top) =>
            new JointMemberDto(role, f.Guid, f.Id, f.Profile, f.Material, f.Height, f.Width, f.FlangeThickness,
                f.WebThickness, f.RootRadius, f.Along.ToVector(), top, null, null);

        /// <summary>
        /// A positive or zero distance is short of the face and a negative one is past it. Example:
        /// -12 reads "12 mm past".
        /// </summary>
        private static string Gap(double distance) =>
            distance >= 0 ? F(distance) + " mm short of" : F(-distance) + " mm past";

        /// <summary>
        /// Rounds to two decimals for values stored in the result.
        /// </summary>
        private static double R(double value) => System.Math.Round(value, 2);

        /// <summary>
        /// Writes at most one decimal in invariant culture, dropping a trailing zero: 12.34 gives
        /// "12.3" and 5.0 gives "5".
        /// </summary>
        private static string F(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
