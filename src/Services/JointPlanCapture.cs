using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Model;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A hand-made joint read off the model for a plan (obdedor_run_plan): the frame of the two
    /// members, the plates that link them, the bolt groups and welds among those parts, and the
    /// cuts and boolean cutters on them, in global coordinates with members named $primary,
    /// $secondary ($secondary2, ...) and plates $parts.ids[i]. Also the frame of a joint a plan is
    /// applied to, what already links two members, and the children a plan built.
    /// </summary>
    internal static class JointPlanCapture
    {
        /// <summary>The link reader of one apply, with connections.applyLinkSeconds as its budget.</summary>
        public static JointLinks NewLinks() => new JointLinks(TimeSpan.FromSeconds(JointLimits.ApplyLinkSeconds));

        /// <summary>What already links the two members (welds, bolts, plates), in words, or null; and whether it was read in time.</summary>
        public static (string? Links, bool ReadInTime) LinksOf(Model model, string primaryGuid, string secondaryGuid, JointLinks links)
        {
            var primary = Member(model, primaryGuid, "primary");
            var secondary = Member(model, secondaryGuid, "secondary");
            var through = links.Between(primary, secondary);
            bool inTime = !links.OutOfTime;
            if (through == null) return (null, inTime);
            // A link with no plates means the members are welded or bolted to each other.
            string text = through.Plates.Count == 0
                ? "welded or bolted to each other directly"
                : string.Join("; ", through.Plates.Select(p => p.Profile + " (" + p.Id.ToString(CultureInfo.InvariantCulture) + ") " + p.ToPrimary + " to the primary and " + p.ToSecondary + " to the secondary"));
            return (text, inTime);
        }

        /// <summary>
        /// The frame of the joint a plan is applied to, with what already joins its members.
        /// <paramref name="end"/> names the secondary's end at the primary; null measures it (the
        /// end nearer the primary's axis).
        /// </summary>
        public static JointPlanTarget Target(Model model, string primaryGuid, string secondaryGuid, string? end, JointLinks links)
        {
            // The frame and links are read inside GlobalPlane.Run, as every reader here is, so
            // points come out in global coordinates.
            return GlobalPlane.Run(model, () =>
            {
                var primary = Member(model, primaryGuid, "primary");
                var secondary = Member(model, secondaryGuid, "secondary");
                var input = FrameInput(primary, secondary, end);
                var (joinedBy, inTime) = LinksOf(model, primaryGuid, secondaryGuid, links);
                // "Not read in time" is reported only when no link was found. A link that was
                // found is reported even if the reader ran out of time.
                return JointPlanTarget.Of(input, joinedBy, joinedBy == null && !inTime);
            });
        }

        /// <summary>The other secondaries of a joint, each with its own frame input against nothing but itself (its end nearer the others is measured later by the fit).</summary>
        public static List<PlanExtra> MeasureOthers(Model model, IReadOnlyList<string> guids, bool skipUnreadable)
        {
            return GlobalPlane.Run(model, () =>
            {
                var extras = new List<PlanExtra>();
                foreach (var guid in guids)
                {
                    Beam member;
                    try { member = Member(model, guid, "secondary"); }
                    catch (ArgumentException) when (skipUnreadable) { continue; }
                    // The member is framed against itself with its end fixed to "end", because
                    // which end meets the others is measured later by the fit.
                    extras.Add(new PlanExtra(member.Identifier.GUID.ToString(), member.Identifier.ID, member.Profile.ProfileString,
                        FrameInput(member, member, "end")));
                }
                return extras;
            });
        }

        /// <summary>The members (beams, not plates) whose axis passes within <paramref name="radius"/> of any of the points, leaving out <paramref name="excluded"/>.</summary>
        public static List<(string Guid, int Id)> MembersNear(Model model, IReadOnlyList<Vec3> points, double radius, ICollection<int> excluded)
        {
            return GlobalPlane.Run(model, () =>
            {
                var near = new List<(string, int)>();
                var seen = new HashSet<int>(excluded);
                foreach (var p in points)
                {
                    var found = model.GetModelObjectSelector().GetObjectsByBoundingBox(
                        new Tekla.Structures.Geometry3d.Point(p.X - radius, p.Y - radius, p.Z - radius),
                        new Tekla.Structures.Geometry3d.Point(p.X + radius, p.Y + radius, p.Z + radius));
                    while (found.MoveNext())
                    {
                        // The box query is a cube around the point and can return beams whose axis
                        // lies outside the radius, so the segment distance below decides. The seen
                        // set starts with the excluded ids, so those are skipped like beams
                        // already taken.
                        if (found.Current is not Beam b || JointLinks.IsDetail(b) || seen.Contains(b.Identifier.ID)) continue;
                        Vec3 s = Vec3.From(b.StartPoint), e = Vec3.From(b.EndPoint);
                        // A beam is marked as seen only once it passes the distance test. A beam
                        // whose box reaches one point but whose axis is too far can still be taken
                        // at a later point.
                        if (DistanceToSegment(p, s, e) <= radius && seen.Add(b.Identifier.ID))
                        {
                            near.Add((b.Identifier.GUID.ToString(), b.Identifier.ID));
                        }
                    }
                }
                return near;
            });
        }

        /// <summary>The children a plan built (the objects its steps created, by id), counted as a component's are; and how many ids could not be read.</summary>
        public static (ComponentChildrenSignature Signature, int Unread) Signature(Model model, IReadOnlyList<string> ids)
        {
            var signature = new ComponentChildrenSignature();
            var profiles = new Dictionary<string, int>(StringComparer.Ordinal);
            var others = new Dictionary<string, int>(StringComparer.Ordinal);
            int unread = 0;
            foreach (var id in ids)
            {
                var obj = ModelEditOperations.Resolve(model, id, out _);
                // Ids that do not resolve are counted apart and are not part of Total or any
                // bucket.
                if (obj == null) { unread++; continue; }
                signature.Total++;
                switch (obj)
                {
                    case Part part:
                        signature.Parts++;
                        string profile = part.Profile.ProfileString;
                        profiles[profile] = profiles.TryGetValue(profile, out var n) ? n + 1 : 1;
                        break;
                    case BoltGroup: signature.BoltGroups++; break;
                    case BaseWeld: signature.Welds++; break;
                    case Tekla.Structures.Model.Boolean: signature.Cuts++; break;
                    case BaseComponent: signature.Components++; break;
                    default:
                        signature.Other++;
                        others[obj.GetType().Name] = others.TryGetValue(obj.GetType().Name, out var o) ? o + 1 : 1;
                        break;
                }
            }
            // Profiles are sorted ordinally so two signatures of the same children compare equal.
            // OtherTypes keeps dictionary order and is null, not empty, when every child fell into
            // a known kind.
            signature.Profiles = profiles.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new ProfileCount { Profile = p.Key, Count = p.Value }).ToList();
            signature.OtherTypes = others.Count == 0 ? null : others.Select(o => new TypeCount { Type = o.Key, Count = o.Value }).ToList();
            return (signature, unread);
        }

        /// <summary>
        /// Captures the joint of <paramref name="primaryGuid"/> and the first of
        /// <paramref name="secondaries"/> (the others ride along as further secondaries): the plates
        /// linking the members, the bolt groups and welds among members and plates, and the cuts
        /// and boolean cutters on them.
        /// </summary>
        public static JointCapture Capture(Model model, string primaryGuid, IReadOnlyList<string> secondaries)
        {
            return GlobalPlane.Run(model, () =>
            {
                // This is checked before any member is read, so a missing secondary fails with
                // this message rather than as an unreadable guid.
                if (secondaries == null || secondaries.Count == 0)
                    throw new ArgumentException("A hand-made joint needs its secondary member: fromJoint={primary, secondary}.");
                var primary = Member(model, primaryGuid, "primary");
                var secondary = Member(model, secondaries[0], "secondary");
                var frame = FrameInput(primary, secondary, null);
                var others = secondaries.Skip(1).Select(g => Member(model, g, "secondary")).ToList();
                var notCaptured = new List<string>();
                var notes = new List<string>();

                // Every member and plate of the joint, by id, with the name the plan refers to it by.
                var names = new Dictionary<int, string> { [primary.Identifier.ID] = JointPlans.Primary, [secondary.Identifier.ID] = JointPlans.Secondary };
                // Further secondaries are numbered from 1, since the first secondary already holds
                // the plain secondary name.
                for (int i = 0; i < others.Count; i++) names[others[i].Identifier.ID] = JointPlans.SecondaryRef(i + 1);
                var links = NewLinks();
                var plates = new List<Part>();
                foreach (var member in new[] { secondary }.Concat(others))
                {
                    var through = links.Between(primary, member);
                    foreach (var linked in through?.Plates ?? (IReadOnlyList<LinkedPlate>)Array.Empty<LinkedPlate>())
                    {
                        // A plate linking the primary to more than one secondary, or a linked id
                        // that is itself a member, is named only once.
                        if (names.ContainsKey(linked.Id)) continue;
                        // Linked ids that do not resolve to a part are left out without a note.
                        if (model.SelectModelObject(new Tekla.Structures.Identifier(linked.Id)) is Part plate)
                        {
                            // The index in the name is the plate's position in plates. Parts are
                            // added in that same order below, so $parts.ids[i] refers to
                            // joint.Parts[i].
                            names[plate.Identifier.ID] = "$parts.ids[" + plates.Count.ToString(CultureInfo.InvariantCulture) + "]";
                            plates.Add(plate);
                        }
                    }
                }
                // Running out of time is noted, but the capture goes on with the plates that were
                // read.
                if (links.OutOfTime) notCaptured.Add("the plates between the members could not all be read in time (connections.applyLinkSeconds)");

                var joint = new CapturedJoint();
                foreach (var plate in plates) joint.Parts.Add(PartOf(plate));
                var everyPart = new List<Part> { primary, secondary };
                everyPart.AddRange(others);
                everyPart.AddRange(plates);
                // A bolt group or weld turns up once for each part it touches, so these sets keep
                // it to one entry. An id is added before the outside-the-joint check, so a
                // rejected one is also noted only once.
                var boltsSeen = new HashSet<int>();
                var weldsSeen = new HashSet<int>();
                foreach (var part in everyPart)
                {
                    var bolts = part.GetBolts();
                    while (bolts.MoveNext())
                    {
                        if (bolts.Current is not BoltGroup bolt || !boltsSeen.Add(bolt.Identifier.ID)) continue;
                        // Both bolted parts must be named members or plates. Otherwise the group
                        // is listed as not captured rather than pointing at a part the plan cannot
                        // name.
                        if (bolt.PartToBeBolted == null || bolt.PartToBoltTo == null
                            || !names.TryGetValue(bolt.PartToBeBolted.Identifier.ID, out var bolted) || !names.TryGetValue(bolt.PartToBoltTo.Identifier.ID, out var boltedTo))
                        {
                            notCaptured.Add("bolt group " + bolt.Identifier.ID.ToString(CultureInfo.InvariantCulture) + " (it joins a part outside the joint)");
                            continue;
                        }
                        joint.BoltGroups.Add(BoltOf(bolt, bolted, boltedTo, names));
                    }
                    var welds = part.GetWelds();
                    while (welds.MoveNext())
                    {
                        if (welds.Current is not BaseWeld weld || !weldsSeen.Add(weld.Identifier.ID)) continue;
                        if (weld.MainObject == null || weld.SecondaryObject == null
                            || !names.TryGetValue(weld.MainObject.Identifier.ID, out var main) || !names.TryGetValue(weld.SecondaryObject.Identifier.ID, out var second))
                        {
                            notCaptured.Add("weld " + weld.Identifier.ID.ToString(CultureInfo.InvariantCulture) + " (it joins a part outside the joint)");
                            continue;
                        }
                        joint.Welds.Add(WeldOf(weld, main, second));
                    }
                    var booleans = part.GetBooleans();
                    while (booleans.MoveNext())
                    {
                        // This lookup cannot miss, because every part in everyPart was put into
                        // names above.
                        string on = names[part.Identifier.ID];
                        switch (booleans.Current)
                        {
                            case Fitting fitting:
                                joint.Cuts.Add(new CapturedCut { Kind = "fitting", Part = on, Origin = Xyz(Vec3.From(fitting.Plane.Origin)), AxisX = Xyz(fitting.Plane.AxisX), AxisY = Xyz(fitting.Plane.AxisY) });
                                break;
                            case CutPlane cut:
                                joint.Cuts.Add(new CapturedCut { Kind = "cut", Part = on, Origin = Xyz(Vec3.From(cut.Plane.Origin)), AxisX = Xyz(cut.Plane.AxisX), AxisY = Xyz(cut.Plane.AxisY) });
                                break;
                            // A boolean part without an operative part is skipped, as is any
                            // boolean kind other than these three.
                            case BooleanPart boolean when boolean.OperativePart != null:
                                joint.Booleans.Add(new CapturedBoolean { Part = on, Cutter = PartOf(boolean.OperativePart) });
                                break;
                        }
                    }
                }
                if (plates.Count == 0 && joint.BoltGroups.Count == 0 && joint.Welds.Count == 0)
                    notes.Add("Nothing links the members yet (no plate, bolt or weld between them): the plan holds only the cuts of the members.");
                // The total counts what was captured; entries in notCaptured and notes are not
                // included.
                int collected = joint.Parts.Count + joint.BoltGroups.Count + joint.Welds.Count + joint.Cuts.Count + joint.Booleans.Count;
                return new JointCapture(joint, frame, Library(primary), Library(secondary), notCaptured, notes, collected,
                    others.Count == 0 ? null : others.Select(o => new PlanExtra(o.Identifier.GUID.ToString(), o.Identifier.ID, o.Profile.ProfileString, FrameInput(primary, o, null))).ToList());
            });
        }

        /// <summary>The frame input of the secondary against the primary: its end at the primary (given, or the one nearer the primary's axis), its axes and length, and the primary's start, axis and up.</summary>
        private static JointFrameInput FrameInput(Beam primary, Beam secondary, string? end)
        {
            var system = secondary.GetCoordinateSystem();
            var primarySystem = primary.GetCoordinateSystem();
            Vec3 start = Vec3.From(secondary.StartPoint), finish = Vec3.From(secondary.EndPoint);
            Vec3 along = (finish - start).Normalized();
            // The secondary's up is its local Y axis, and the side is along × up.
            Vec3 up = SolidProbe.ToVec3(system.AxisY).Normalized();
            Vec3 pStart = Vec3.From(primary.StartPoint), pEnd = Vec3.From(primary.EndPoint);
            // A null end is measured against the primary's axis segment, not its infinite line. A
            // tie goes to "end", since the test is a strict less-than.
            end ??= DistanceToSegment(start, pStart, pEnd) < DistanceToSegment(finish, pStart, pEnd) ? "start" : "end";
            return new JointFrameInput
            {
                End = end,
                StartFace = Xyz(start),
                Along = Xyz(along),
                Up = Xyz(up),
                Side = Xyz(along.Cross(up).Normalized()),
                Length = (finish - start).Length,
                PrimaryLength = (pEnd - pStart).Length,
                PrimaryStart = Xyz(pStart),
                PrimaryAlong = Xyz((pEnd - pStart).Normalized()),
                PrimaryUp = Xyz(SolidProbe.ToVec3(primarySystem.AxisY).Normalized()),
            };
        }

        private static CapturedPart PartOf(Part part)
        {
            var captured = new CapturedPart
            {
                Name = part.Name,
                Class = part.Class,
                Finish = part.Finish,
                Profile = part.Profile.ProfileString,
                Material = part.Material.MaterialString,
                Position = new PositionInputDto(part.Position.Plane.ToString(), part.Position.PlaneOffset, part.Position.Rotation.ToString(),
                    part.Position.RotationOffset, part.Position.Depth.ToString(), part.Position.DepthOffset),
            };
            if (part is ContourPlate plate)
            {
                captured.Type = "plate";
                foreach (var point in plate.Contour.ContourPoints.OfType<ContourPoint>())
                {
                    // A point counts as chamfered only when it has a chamfer whose type is not
                    // none. For example, CHAMFER_LINE is stored as "line", and the chamfer X and Y
                    // are kept only in that case.
                    bool chamfered = point.Chamfer != null && point.Chamfer.Type != Chamfer.ChamferTypeEnum.CHAMFER_NONE;
                    captured.Points.Add(new CapturedPoint
                    {
                        At = Xyz(Vec3.From(point)),
                        Chamfer = chamfered ? point.Chamfer.Type.ToString().Replace("CHAMFER_", string.Empty).ToLowerInvariant() : null,
                        X = chamfered ? point.Chamfer.X : null,
                        Y = chamfered ? point.Chamfer.Y : null,
                    });
                }
            }
            else if (part is Beam beam)
            {
                captured.Type = "beam";
                captured.Points.Add(new CapturedPoint { At = Xyz(Vec3.From(beam.StartPoint)) });
                captured.Points.Add(new CapturedPoint { At = Xyz(Vec3.From(beam.EndPoint)) });
                // The end offsets are kept apart from the points, which stay the beam's raw start
                // and end.
                captured.StartOffset = new PointOffsetInputDto(beam.StartPointOffset.Dx, beam.StartPointOffset.Dy, beam.StartPointOffset.Dz);
                captured.EndOffset = new PointOffsetInputDto(beam.EndPointOffset.Dx, beam.EndPointOffset.Dy, beam.EndPointOffset.Dz);
            }
            return captured;
        }

        private static CapturedBoltGroup BoltOf(BoltGroup bolt, string bolted, string boltedTo, Dictionary<int, string> names)
        {
            var system = bolt.GetCoordinateSystem();
            // The axis is AxisX × AxisY of the group's own system, that is, the normal of its
            // plane. Other bolted parts outside the joint are dropped without a note. Any bolt
            // type other than site is stored as workshop.
            var captured = new CapturedBoltGroup
            {
                PartToBeBolted = bolted,
                PartToBoltTo = boltedTo,
                First = Xyz(Vec3.From(bolt.FirstPosition)),
                Second = Xyz(Vec3.From(bolt.SecondPosition)),
                Axis = Xyz(SolidProbe.ToVec3(system.AxisX.Cross(system.AxisY)).Normalized()),
                OtherParts = bolt.OtherPartsToBolt.OfType<ModelObject>().Select(o => names.TryGetValue(o.Identifier.ID, out var n) ? n : null).Where(n => n != null).ToList()!,
                Size = bolt.BoltSize,
                ExtraLength = bolt.ExtraLength,
                Standard = bolt.BoltStandard,
                BoltType = bolt.BoltType == BoltGroup.BoltTypeEnum.BOLT_TYPE_SITE ? "site" : "workshop",
                Nut2 = bolt.Nut2,
                Washer1 = bolt.Washer1,
                Washer2 = bolt.Washer2,
                Tolerance = bolt.Tolerance,
                CutLength = bolt.CutLength,
                Bolt = bolt.Bolt,
                Nut1 = bolt.Nut1,
                Washer3 = bolt.Washer3,
            };
            if (bolt is BoltArray array)
            {
                captured.SpacingX = Spacings(array.GetBoltDistXCount(), array.GetBoltDistX);
                captured.SpacingY = Spacings(array.GetBoltDistYCount(), array.GetBoltDistY);
            }
            return captured;
        }

        /// <summary>
        /// A count of zero gives "0". Otherwise the spacings are joined by spaces with at most
        /// three decimals in invariant culture; 70 and 80.5 give "70 80.5".
        /// </summary>
        private static string Spacings(int count, Func<int, double> at) => count == 0 ? "0"
            : string.Join(" ", Enumerable.Range(0, count).Select(i => at(i).ToString("0.###", CultureInfo.InvariantCulture)));

        private static CapturedWeld WeldOf(BaseWeld weld, string main, string secondary)
        {
            var captured = new CapturedWeld
            {
                MainPart = main,
                SecondaryPart = secondary,
                TypeAbove = weld.TypeAbove.ToString(),
                TypeBelow = weld.TypeBelow.ToString(),
                ShopWeld = weld.ShopWeld,
                AroundWeld = weld.AroundWeld,
                SizeAbove = weld.SizeAbove,
                SizeBelow = weld.SizeBelow,
            };
            // A polygon weld keeps its points and a plain weld keeps its position as a unit
            // vector. Any other weld kind keeps neither, only the common fields.
            if (weld is PolygonWeld polygon)
            {
                captured.Along = polygon.Polygon.Points.OfType<Tekla.Structures.Geometry3d.Point>().Select(p => Xyz(Vec3.From(p))).ToList();
            }
            else if (weld is Tekla.Structures.Model.Weld plain)
            {
                // PLUS_Z and any value not listed map to (0,0,1).
                captured.Position = plain.Position switch
                {
                    Tekla.Structures.Model.Weld.WeldPositionEnum.WELD_POSITION_PLUS_X => new double[] { 1, 0, 0 },
                    Tekla.Structures.Model.Weld.WeldPositionEnum.WELD_POSITION_MINUS_X => new double[] { -1, 0, 0 },
                    Tekla.Structures.Model.Weld.WeldPositionEnum.WELD_POSITION_PLUS_Y => new double[] { 0, 1, 0 },
                    Tekla.Structures.Model.Weld.WeldPositionEnum.WELD_POSITION_MINUS_Y => new double[] { 0, -1, 0 },
                    Tekla.Structures.Model.Weld.WeldPositionEnum.WELD_POSITION_MINUS_Z => new double[] { 0, 0, -1 },
                    _ => new double[] { 0, 0, 1 },
                };
            }
            return captured;
        }

        private static Beam Member(Model model, string guid, string role)
        {
            var obj = ModelEditOperations.Resolve(model, guid, out var error);
            // A beam with a plate profile is refused as a member, with an error that names its
            // type.
            if (obj is Beam beam && !Learn.DesignRules.IsPlateProfile(beam.Profile?.ProfileString))
                return beam;
            throw new ArgumentException("The " + role + " '" + guid + "' " + (obj == null ? "could not be read: " + error : "is not a member (a beam or column): it is a " + obj.GetType().Name) + ".");
        }

        private static LibraryMember Library(Beam beam) => new LibraryMember(beam.Identifier.GUID.ToString(), beam.Identifier.ID, beam.Profile.ProfileString);

        private static double DistanceToSegment(Vec3 p, Vec3 a, Vec3 b)
        {
            Vec3 ab = b - a;
            // The parameter t is clamped to 0..1, so points beyond either end measure to that
            // endpoint; a zero-length segment measures to a. For a=(0,0,0), b=(10,0,0),
            // p=(15,3,0): t=1.5 is clamped to 1, giving the distance to (10,0,0), which is about
            // 5.83.
            double t = ab.Length < 1e-9 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(ab) / ab.Dot(ab)));
            return (p - (a + ab * t)).Length;
        }

        private static double[] Xyz(Vec3 v) => new[] { v.X, v.Y, v.Z };

        private static double[] Xyz(Tekla.Structures.Geometry3d.Vector v) => new[] { v.X, v.Y, v.Z };
    }
}
