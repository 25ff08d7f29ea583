/*
 * Plans a plate connection between a primary and a secondary member in a joint frame of three
 * axes: out (E1, pointing back along the secondary away from the primary), up (E2, the secondary's
 * up) and across (W). Plan builds that frame, turns each member's section into axis-aligned boxes,
 * lists the named faces and places plates in spec order. It fits the secondary's end, trims the
 * secondary's boxes at that end, then checks clashes, bolt groups, welds and plates attached to
 * nothing. All steps write into the one PlateConnectionPlan: Problems block the connection, while
 * Warnings, Checks and Faces are report text. Later steps read state that earlier ones set
 * (JointType, PrimaryLevel, FittedEnd, the box lists), so the call order in Plan is required.
 */
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Plans a plate connection where the end of a secondary member frames into the side or
    /// against the outer face of a flange of a primary member. Plates are placed on named faces
    /// in a joint frame (<c>out</c>, <c>up</c>, <c>across</c>), the secondary's end is optionally
    /// fitted, and plates, bolts and welds are checked before anything is modelled.
    /// </summary>
    internal static class PlateConnectionPlanner
    {
        /// <summary>
        /// Cosine limit for treating two directions as parallel: 0.9998 allows about 1.15 degrees
        /// of misalignment.
        /// </summary>
        private const double Square = 0.9998;
        /// <summary>
        /// Distance in mm within which faces count as flush or touching.
        /// </summary>
        private const double Touch = 1;
        /// <summary>
        /// Overlap in mm above which two solids count as occupying the same space; smaller overlaps
        /// are tolerated.
        /// </summary>
        private const double Clash = 0.5;

        /// <summary>
        /// Returns a plan even when it fails: callers read Problems to see whether it can be built.
        /// Plan stops after the frame when the joint is unsupported, and before any checks when
        /// placing plates or fitting added a problem.
        /// </summary>
        public static PlateConnectionPlan Plan(JointMember primary, JointMember secondary, string end, PlateConnectionSpec spec)
        {
            var plan = new PlateConnectionPlan(primary, secondary, end);
            // Frame returns false only after recording why; nothing else can be placed without the
            // joint frame.
            if (!Frame(plan)) return plan;

            plan.PrimaryBoxes.AddRange(IBoxes(plan, primary, "primary", 0, primary.Length));
            // ToJoint gives joint coordinates; element 0 is out. Here it is the out position of
            // the chosen end as modelled: the start face, or the start face plus the full length
            // along the axis for the other end.
            plan.CurrentEnd = plan.ToJoint(
                end == "start" ? secondary.StartFace : secondary.StartFace + secondary.Along * secondary.Length)[0];
            // FittedEnd starts at the modelled end so any face or plate that is read before
            // fitting sees a valid value.
            plan.FittedEnd = plan.CurrentEnd;

            // Runs before fitting, so the listed secondary.end is where the member ends now.
            DescribeFaces(plan);

            var fitted = false;
            foreach (var plate in spec.Plates)
            {
                // Fitting happens just before the first plate that anchors or starts on
                // secondary.end, so that plate sees the fitted position. A plate named by
                // fitting.to must come earlier in the list, or Plate cannot find it yet.
                if (!fitted && (plate.Anchor == "secondary.end" || plate.StartFrom == "secondary.end"))
                {
                    Fit(plan, spec);
                    fitted = true;
                }
                Place(plan, plate, spec);
            }
            // With no plate on secondary.end, the end is still fitted once so FittedEnd and the
            // fitting text are set.
            if (!fitted) Fit(plan, spec);

            // Built after fitting, because the secondary's boxes are trimmed at FittedEnd.
            SecondaryBoxes(plan);
            // Clash, bolt and weld checks assume every plate was placed, so any earlier problem
            // ends the plan here.
            if (plan.Problems.Count > 0) return plan;

            CheckClashes(plan);
            foreach (var bolts in spec.Bolts) PlanBolts(plan, bolts);
            foreach (var weld in spec.Welds) PlanWeld(plan, weld);
            CheckLoosePlates(plan, spec);
            return plan;
        }

        private static bool Frame(PlateConnectionPlan plan)
        {
            var p = plan.Primary;
            var s = plan.Secondary;
            // axis points along the secondary toward the end that meets the primary; E1 is its
            // reverse, so positive out runs from the joint into the secondary.
            var axis = plan.End == "start" ? -s.Along : s.Along;
            plan.E1 = -axis;
            plan.E2 = s.Up;
            plan.W = plan.E2.Cross(plan.E1).Normalized();

            double reach;
            // Each absolute dot product is the cosine between out and one of the primary's
            // directions. Only the Side and Up cases give a supported joint.
            double along = System.Math.Abs(plan.E1.Dot(p.Along)), up = System.Math.Abs(plan.E1.Dot(p.Up));
            // Out along the primary's Side means the secondary meets the web side between the
            // flanges, and the primary's face lies half its width from its centre. Out along the
            // primary's Up means it meets a flange's outer face, half the height away.
            if (System.Math.Abs(plan.E1.Dot(p.Side)) >= Square) { plan.JointType = "web-side"; reach = p.Width / 2; }
            else if (up >= Square) { plan.JointType = "flange-face"; reach = p.Height / 2; }
            else
            {
                // Out along the primary's own axis means end to end; anything else is skewed. Both
                // are rejected.
                plan.JointType = along >= Square ? "end-to-end" : "skewed";
                plan.Problems.Add(along >= Square
                    ? "The " + s.Profile + " meets the " + p.Profile + " end to end; this tool builds a secondary framing into the side or a flange of the primary."
                    : "The " + s.Profile + " is not square to the " + p.Profile + " (skewed joint); not supported."
                      + (p.IsBox && s.IsBox ? " For an X crossing of RHS/SHS braces use obdedor_build_gusset_connection with crossing={} (primary = the continuous brace, brace or braces = the halves): lap plates on the flush faces." : string.Empty));
                return false;
            }
            // The primary's axis and its web direction must each lie within the Square limit of
            // some joint axis. For example, a primary rolled 10 degrees about out gives cosines
            // near 0.985 and 0.17, both below 0.9998, and is rejected.
            foreach (var check in new[] { (p.Along, "axis"), (p.Up, "web") })
                if (new[] { plan.E1, plan.E2, plan.W }.All(e => System.Math.Abs(check.Item1.Dot(e)) < Square))
                { plan.Problems.Add("The " + p.Profile + "'s " + check.Item2 + " is not square to the " + s.Profile + " (a sloped or rotated member); not supported."); return false; }

            // The out distance from the secondary's start face to the primary's start face,
            // divided by s.Along·E1, gives how far along the secondary's own axis the two centres
            // meet.
            var meet = (p.StartFace - s.StartFace).Dot(plan.E1) / s.Along.Dot(plan.E1);
            var corner = s.StartFace + s.Along * meet;
            // The origin is moved from the primary's centre line to its face (reach along out) and
            // up to the secondary's top. So out = 0 is the primary's face and up = 0 is the
            // secondary's top, since IBoxes treats StartFace as the section centre.
            plan.Origin = corner + plan.E1 * reach + plan.E2 * (s.Height / 2);
            // True when both members have upright webs. Only then do the primary's flange levels
            // exist as faces.
            plan.PrimaryLevel = System.Math.Abs(p.Up.Dot(plan.E2)) >= Square;
            plan.FrameReady = true;

            plan.Checks.Add("The " + s.Profile + "'s " + TeklaMcpServer.Structure.StructureWording.EndPhrase(plan.End) + " meets the " + p.Profile + " (" + plan.JointType + " joint: " + (plan.JointType == "web-side" ? "into its side, between its flanges)." : "against the outer face of a flange)."));
            if (plan.PrimaryLevel)
            {
                // d is the primary's top relative to the secondary's top, because up = 0 is the
                // secondary's top. For example, d = -50 reports the primary's top 50 mm below.
                var d = PrimaryLevel(plan, "primary.topFlange.top");
                plan.Checks.Add(System.Math.Abs(d) < Touch
                    ? "Tops are flush (the " + p.Profile + "'s top is level with the " + s.Profile + "'s)."
                    : Invariant($"The {p.Profile}'s top is {F(System.Math.Abs(d))} mm {(d > 0 ? "above" : "below")} the {s.Profile}'s top."));
            }
            return true;
        }

        /// <summary>
        /// Returns one box per plate-like piece of the section in joint coordinates. Each
        /// member-frame range (along from alongLo to alongHi, up, side) is offset from the start
        /// face and mapped onto the joint axis closest to that member direction. A negative sign
        /// flips the range, so Min and Max reorder its ends.
        /// </summary>
        private static System.Collections.Generic.List<JBox> IBoxes(PlateConnectionPlan plan, JointMember m, string role, double alongLo, double alongHi)
        {
            // The section drawn as rectangles in its own frame: two flanges and its web,
            // or, for an RHS/SHS, its top, bottom and two side walls.
            var height = m.Height; var width = m.Width; var flange = m.FlangeThickness; var web = m.WebThickness;
            var start = plan.ToJoint(m.StartFace);
            var boxes = new System.Collections.Generic.List<JBox>();
            foreach (var piece in m.IsBox
                         ? new[]
                         {
                             ("top wall", (height / 2 - flange, height / 2), (-width / 2, width / 2)),
                             ("bottom wall", (-height / 2, -height / 2 + flange), (-width / 2, width / 2)),
                             ("side wall", (-height / 2 + flange, height / 2 - flange), (-width / 2, -width / 2 + web)),
                             ("side wall", (-height / 2 + flange, height / 2 - flange), (width / 2 - web, width / 2)),
                         }
                         : new[]
                         {
                             ("top flange", (height / 2 - flange, height / 2), (-width / 2, width / 2)),
                             ("bottom flange", (-height / 2, -height / 2 + flange), (-width / 2, width / 2)),
                             ("web", (-height / 2 + flange, height / 2 - flange), (-web / 2, web / 2)),
                         })
            {
                var box = new JBox(role + " " + piece.Item1);
                // The along range is measured from the start face. The up and side ranges are
                // centred on it: for example, a 10 mm web gives side -5 to 5.
                foreach (var range in new[] { (m.Along, (alongLo, alongHi)), (m.Up, piece.Item2), (m.Side, piece.Item3) })
                {
                    var d = JointAxisOf(plan, range.Item1);
                    var a = start[d.Index] + d.Sign * range.Item2.Item1;
                    var b = start[d.Index] + d.Sign * range.Item2.Item2;
                    box.Lo[d.Index] = System.Math.Min(a, b); box.Hi[d.Index] = System.Math.Max(a, b);
                }
                boxes.Add(box);
            }
            return boxes;
        }

        /// <summary>
        /// Picks the joint axis most nearly parallel to direction and whether it points the same
        /// way. On equal cosines the strict comparison keeps the earlier axis (out, then up, then
        /// across).
        /// </summary>
        private static (int Index, int Sign) JointAxisOf(PlateConnectionPlan plan, Vec3 direction)
        {
            var d = new[] { direction.Dot(plan.E1), direction.Dot(plan.E2), direction.Dot(plan.W) };
            int axis = 0;
            for (var i = 1; i < 3; i++) if (System.Math.Abs(d[i]) > System.Math.Abs(d[axis])) axis = i;
            return (axis, d[axis] >= 0 ? 1 : -1);
        }

        private static void SecondaryBoxes(PlateConnectionPlan plan)
        {
            var s = plan.Secondary;
            plan.SecondaryBoxes.AddRange(IBoxes(plan, s, "secondary", 0, s.Length));
            // The largest out reached by any secondary piece is its far end, measured from the
            // primary's face.
            var max = plan.SecondaryBoxes.Max(b => b.Hi[0]);
            // A fitted end within 1 mm of the far end would leave no member, so it is reported and
            // the boxes stay untrimmed.
            if (plan.FittedEnd >= max - Touch)
            {
                plan.Problems.Add(Invariant($"The fitting at out = {F(plan.FittedEnd)} is at or beyond the {s.Profile}'s other end (out = {F(max)})."));
                return;
            }
            // Moving every piece's near limit to FittedEnd either cuts it back or extends it
            // toward the primary. For example, an end at out -20 fitted to 12 starts each box at
            // 12.
            foreach (var b in plan.SecondaryBoxes) b.Lo[0] = plan.FittedEnd;
        }

        /// <summary>
        /// Returns the coordinate of a named face on the joint axis it faces along, or null with a
        /// problem naming usedBy. A face is missing when its joint type or level condition does not
        /// hold, and a hollow primary has no web faces.
        /// </summary>
        private static double? FacePosition(PlateConnectionPlan plan, PlateFaceKind kind, string usedBy)
        {
            var exists = kind.Requires switch
            {
                "web-side" => plan.JointType == "web-side",
                "flange-face" => plan.JointType == "flange-face",
                "primary-level" => plan.PrimaryLevel,
                _ => true,
            };
            if (!exists)
            {
                plan.Problems.Add(kind.Requires == "primary-level"
                    ? usedBy + ": " + kind.Name + " exists only when the primary's web is upright like the secondary's (a beam framed into from the side); here it is not."
                    : usedBy + ": " + kind.Name + " exists only in a " + kind.Requires + " joint; this joint is " + plan.JointType + ".");
                return null;
            }
            var p = plan.Primary;
            var s = plan.Secondary;
            // The pattern binds to kind.Name only, so the hollow-primary test applies to the two
            // web faces.
            if (p.IsBox && kind.Name is "primary.web" or "primary.webFar")
            {
                plan.Problems.Add(usedBy + ": the primary " + p.Profile + " is a hollow section and has no web face; anchor to primary.face (its wall facing the secondary).");
                return null;
            }

            // Joint coordinates of each member's section centre. Secondary faces are offset from
            // these by half sizes, since the origin depends on the primary.
            var pAt = plan.ToJoint(p.StartFace);
            var sAt = plan.ToJoint(s.StartFace);
            var sReach = s.IsBox ? s.Width / 2 : s.WebThickness / 2;
            return kind.Name switch
            {
                "primary.face" or "primary.flangeTips" or "primary.flangeFace" => 0,
                "primary.web" => pAt[0] + p.WebThickness / 2,
                "primary.webFar" => pAt[0] - p.WebThickness / 2,
                "primary.topFlange.top" or "primary.topFlange.bottom" or "primary.bottomFlange.top" or "primary.bottomFlange.bottom" => PrimaryLevel(plan, kind.Name),
                "secondary.end" => plan.FittedEnd,
                "secondary.webRight" => sAt[2] + sReach,
                "secondary.webLeft" => sAt[2] - sReach,
                "secondary.topFlange.top" => sAt[1] + s.Height / 2,
                "secondary.topFlange.bottom" => sAt[1] + s.Height / 2 - s.FlangeThickness,
                "secondary.bottomFlange.top" => sAt[1] - s.Height / 2 + s.FlangeThickness,
                _ => sAt[1] - s.Height / 2,
            };
        }

        /// <summary>
        /// Up coordinate of one of the primary's flange faces. It is only meaningful when
        /// PrimaryLevel holds; any other name gives the bottom flange's underside.
        /// </summary>
        private static double PrimaryLevel(PlateConnectionPlan plan, string name)
        {
            var p = plan.Primary;
            var up = plan.ToJoint(p.StartFace)[1];
            return name switch
            {
                "primary.topFlange.top" => up + p.Height / 2,
                "primary.topFlange.bottom" => up + p.Height / 2 - p.FlangeThickness,
                "primary.bottomFlange.top" => up - p.Height / 2 + p.FlangeThickness,
                _ => up - p.Height / 2,
            };
        }

        /// <summary>
        /// Adds one line to Faces for every face that exists in this joint. Problems that
        /// FacePosition raises while listing are removed at the end, so listing never fails a plan.
        /// </summary>
        private static void DescribeFaces(PlateConnectionPlan plan)
        {
            var from = plan.Problems.Count;
            foreach (var kind in PlateFaces.All)
            {
                var exists = kind.Requires switch
                {
                    "web-side" => plan.JointType == "web-side",
                    "flange-face" => plan.JointType == "flange-face",
                    "primary-level" => plan.PrimaryLevel,
                    _ => true,
                };
                if (!exists) continue;
                // secondary.end is shown at the unfitted CurrentEnd, because fitting has not run
                // yet.
                var at = kind.Name == "secondary.end" ? plan.CurrentEnd : FacePosition(plan, kind, "faces").GetValueOrDefault();
                var axis = kind.Axis == JointAxis.Out ? "out" : kind.Axis == JointAxis.Up ? "up" : "across";
                // A positive Normal means the face looks toward +out (the secondary), +up or
                // +across.
                var side = kind.Axis == JointAxis.Out ? kind.Normal > 0 ? "facing the secondary" : "facing the primary"
                         : kind.Axis == JointAxis.Up ? kind.Normal > 0 ? "facing up" : "facing down" : kind.Normal > 0 ? "facing right" : "facing left";
                plan.Faces.Add(Invariant($"{kind.Name}: {axis} = {F(at)}, {side}{(kind.Name == "secondary.end" ? " (as modelled now, before any fitting)" : string.Empty)}; {kind.Meaning}."));
            }
            plan.Problems.RemoveRange(from, plan.Problems.Count - from);
        }

        /// <summary>
        /// Sets FittedEnd in one of three ways: left at the modelled end, against a placed plate
        /// plus a gap, or at a given out distance. It also records the text for the change.
        /// </summary>
        private static void Fit(PlateConnectionPlan plan, PlateConnectionSpec spec)
        {
            var s = plan.Secondary;
            var fitting = spec.Fitting;
            if (fitting is null)
            {
                plan.FittedEnd = plan.CurrentEnd;
                // A negative end means the secondary passes the primary's face. More than the
                // clash tolerance gets a warning, but nothing is moved.
                if (plan.CurrentEnd < -Clash)
                    plan.Warnings.Add(Invariant($"The {s.Profile} runs {F(-plan.CurrentEnd)} mm past the primary's face and no fitting is given; plates on secondary.end sit where it ends now."));
                return;
            }
            if (fitting.To is not null)
            {
                var stop = plan.Plate(fitting.To);
                if (stop is null) { plan.Problems.Add("fitting.to: plate " + fitting.To + " was not placed."); return; }
                // The end stops on the plate's side with the larger out, plus the gap. For
                // example, a plate from 0 to 10 with a 2 mm gap fits the end at 12.
                plan.FittedEnd = System.Math.Max(stop.N0, stop.N1) + fitting.Gap;
                plan.FittingText = Invariant($"The {s.Profile}'s {TeklaMcpServer.Structure.StructureWording.EndPhrase(plan.End)} is fitted against {fitting.To} ({(fitting.Gap > 0 ? F(fitting.Gap) + " mm gap" : "touching")}): out = {F(plan.FittedEnd)}");
            }
            else
            {
                // When To is absent, Distance is expected to be set; the null-forgiving operator
                // throws if it is not.
                plan.FittedEnd = fitting.Distance!.Value;
                plan.FittingText = Invariant($"The {s.Profile}'s {TeklaMcpServer.Structure.StructureWording.EndPhrase(plan.End)} is fitted at out = {F(plan.FittedEnd)} from the primary's face");
            }
            // A positive move means the end goes further out, so the member gets shorter. For
            // example, from -15 to 12 is "cut back 27 mm"; moves under 0.05 mm count as none.
            var move = plan.FittedEnd - plan.CurrentEnd;
            plan.FittingText += System.Math.Abs(move) < 0.05 ? " (it already ends there)." : Invariant($" ({(move > 0 ? "cut back" : "extended")} {F(System.Math.Abs(move))} mm from where it ends now).");
            plan.HasFitting = true;
        }

        // ---- Plates -------------------------------------------------

        private static void Place(PlateConnectionPlan plan, PlateItemSpec spec, PlateConnectionSpec all)
        {
            var label = "plate " + spec.Name;
            double anchor; int normal; string owner;
            if (spec.AnchorIsPlate)
            {
                var made = plan.Plate(spec.Anchor);
                if (made is null) { plan.Problems.Add(label + ": its anchor " + spec.Anchor + " could not be placed."); return; }
                // A plate anchored on another plate sits on that plate's front face, continues its
                // thickness direction and belongs to the same member.
                anchor = made.Front; normal = made.Dir; owner = made.Owner;
            }
            else
            {
                var kind = PlateFaces.Find(spec.Anchor);
                if (FacePosition(plan, kind, label) is not { } face) return;
                anchor = face; normal = kind.Normal;
                // Ownership follows the face name's prefix. It later selects the member whose
                // material and class the plate takes.
                owner = kind.Name.StartsWith("primary", System.StringComparison.Ordinal) ? "primary" : "secondary";
            }

            var item = new PlannedPlateItem(spec)
            {
                Dir = spec.Inward ? -normal : normal,
                Owner = owner,
            };
            // Offset moves the plate's face along the anchor's normal, making a gap. Inward only
            // reverses the direction the thickness grows.
            var frontPosition = anchor + normal * spec.Offset;
            // N0 and N1 are the sorted limits on the normal axis. For example, anchor 0, normal
            // +1, thickness 10 gives 0 to 10, or -10 to 0 when Inward.
            item.N0 = System.Math.Min(frontPosition, frontPosition + item.Dir * spec.Thickness);
            item.N1 = System.Math.Max(frontPosition, frontPosition + item.Dir * spec.Thickness);

            double top = 0, start = 0;
            // Every plate whose normal is not up is standing, so its top edge is set from TopFrom
            // plus Top.
            if (spec.Axis != JointAxis.Up)
            {
                if (FacePosition(plan, PlateFaces.Find(spec.TopFrom), label + " topFrom") is not { } a) return;
                top = a + spec.Top.GetValueOrDefault();
            }
            // Every plate whose normal is not out has an out extent, which starts from a face or
            // from a plate's front plus Start.
            if (spec.Axis != JointAxis.Out)
            {
                if (spec.StartFromIsPlate)
                {
                    var made = plan.Plate(spec.StartFrom);
                    if (made is null) { plan.Problems.Add(label + ": startFrom " + spec.StartFrom + " could not be placed."); return; }
                    start = made.Front + spec.Start.GetValueOrDefault();
                }
                else
                {
                    if (FacePosition(plan, PlateFaces.Find(spec.StartFrom), label + " startFrom") is not { } b) return;
                    start = b + spec.Start.GetValueOrDefault();
                }
            }
            var across = spec.Across ?? 0;
            // The reference point in the plate's own (u, v) coordinates. For an out plate it is
            // across centre and top, for an across plate out start and top, and for an up plate
            // out start and across centre.
            var leftBottom = spec.Axis switch
            {
                JointAxis.Out => (across, top),
                JointAxis.Across => (start, top),
                _ => (start, across),
            };

            if (spec.Outline is not null)
                item.Polygon.AddRange(spec.Outline.Select(p => (leftBottom.Item1 + p.Item1, leftBottom.Item2 + p.Item2)));
            else
            {
                var (u0, v0) = leftBottom;
                // The plate hangs down from its top edge, runs forward from its start and is
                // centred on across. For example, an out plate 200 wide and 300 high with top -10
                // spans u -100 to 100 and v -310 to -10.
                var (uMin, uMax, vMin, vMax) = spec.Axis switch
                {
                    JointAxis.Out => (u0 - (double)spec.Width! / 2, u0 + (double)spec.Width! / 2, v0 - (double)spec.Height!, v0),
                    JointAxis.Across => (u0, u0 + (double)spec.Length!, v0 - (double)spec.Height!, v0),
                    _ => (u0, u0 + (double)spec.Length!, v0 - (double)spec.Width! / 2, v0 + (double)spec.Width! / 2),
                };
                // Corners run from top-left through top-right and bottom-right to bottom-left.
                item.Polygon.AddRange(new System.Collections.Generic.List<(double, double)>
                {
                    (uMin, vMax), (uMax, vMax), (uMax, vMin), (uMin, vMin),
                });
            }

            // Its cutting box: the plate's own extent (0 to thickness along its plane normal)
            var (k1, k2) = PlateConnectionGeometry.InPlane(spec.Axis);
            var box = new JBox("plate " + spec.Name);
            box.Lo[(int)spec.Axis] = item.N0; box.Hi[(int)spec.Axis] = item.N1;
            box.Lo[k1] = item.UMin; box.Hi[k1] = item.UMax;
            box.Lo[k2] = item.VMin; box.Hi[k2] = item.VMax;
            item.Box = box;
            // The outline is placed on the plate's mid-thickness plane and converted to global
            // coordinates by G.
            item.MidOutline.AddRange(item.Polygon.Select(p => plan.G(PlateConnectionGeometry.ToJoint(spec.Axis, item.Mid, p.Item1, p.Item2))));

            var source = owner == "primary" ? plan.Primary : plan.Secondary;
            item.Profile = "PL" + MemberFrameOperations.Format(spec.Thickness);
            // Material falls back from the plate's own to the connection's plate material, then to
            // the owning member's.
            item.Material = spec.Material ?? all.PlateMaterial ?? source.Material;
            item.Class = source.Class;
            item.Description = Describe(plan, item);
            plan.Plates.Add(item);
        }

        /// <summary>
        /// Builds the one-line summary of a placed plate: size, anchor, thickness span on its
        /// normal axis and edge positions.
        /// </summary>
        private static string Describe(PlateConnectionPlan plan, PlannedPlateItem p)
        {
            var spec = p.Spec;
            var normalSign = spec.Axis == JointAxis.Out ? "out" : spec.Axis == JointAxis.Up ? "up" : "across";
            var size = spec.Outline is null
                ? spec.Axis switch
                {
                    JointAxis.Out => F((double)spec.Height!) + " high x " + F((double)spec.Width!) + " wide",
                    JointAxis.Across => F((double)spec.Height!) + " high x " + F((double)spec.Length!) + " long",
                    _ => F((double)spec.Length!) + " long x " + F((double)spec.Width!) + " wide",
                }
                : string.Format("a {0}-point outline ({1} x {2} overall)", spec.Outline.Count, F(p.UMax - p.UMin), F(p.VMax - p.VMin));
            var where = "on " + spec.Anchor + (spec.Offset > 0 ? " with a " + F(spec.Offset) + " mm gap" : string.Empty)
                      + (spec.Inward ? ", thickness going INTO it" : string.Empty);
            var location = spec.Axis switch
            {
                JointAxis.Out => "top edge at up = " + F(p.VMax) + " (" + F(spec.Top.GetValueOrDefault()) + " from " + spec.TopFrom + "), bottom edge at up = " + F(p.VMin) + ", across " + F(p.UMin) + " to " + F(p.UMax),
                JointAxis.Across => "top edge at up = " + F(p.VMax) + " (" + F(spec.Top.GetValueOrDefault()) + " from " + spec.TopFrom + "), bottom edge at up = " + F(p.VMin) + ", out " + F(p.UMin) + " to " + F(p.UMax) + " (" + F(spec.Start.GetValueOrDefault()) + " from " + spec.StartFrom + ")",
                _ => "out " + F(p.UMin) + " to " + F(p.UMax) + " (" + F(spec.Start.GetValueOrDefault()) + " from " + spec.StartFrom + "), across " + F(p.VMin) + " to " + F(p.VMax),
            };
            return spec.Name + ": " + p.Profile + " " + p.Material + ", " + size + ", " + where + ": " + normalSign + " " + F(p.N0) + " to " + F(p.N1) + "; " + location + ".";
        }

        // ---- Checks, bolts and welds --------------------------------

        private static void CheckClashes(PlateConnectionPlan plan)
        {
            var plates = plan.Plates;
            for (var i = 0; i < plates.Count; i++)
            {
                for (var j = i + 1; j < plates.Count; j++)
                {
                    var depth = JBox.Overlap(plates[i].Box, plates[j].Box);
                    if (depth > Clash) AddClash(plan, plates[i], plates[j].Name, depth, plates[j].Spec.Outline is not null);
                }
                // Against each member.
                foreach (var (who, boxes) in new[] { ("primary", plan.PrimaryBoxes), ("secondary", plan.SecondaryBoxes) })
                {
                    // A member's overlap is the deepest over its pieces.
                    var depth = boxes.Max(b => JBox.Overlap(plates[i].Box, b));
                    if (depth > Clash)
                    {
                        var profile = who == "primary" ? plan.Primary.Profile : plan.Secondary.Profile;
                        AddClash(plan, plates[i], "the " + who + " " + profile, depth, false,
                            who == "secondary" && !plan.HasFitting ? " Fit the secondary's end clear of it (fitting)." : string.Empty);
                    }
                }
            }
            // After trimming, any overlap between the two members means the secondary still runs
            // into the primary. This is always a problem, whatever the plates do.
            var sticking = plan.SecondaryBoxes.SelectMany(s => plan.PrimaryBoxes.Select(p => JBox.Overlap(s, p))).Max();
            if (sticking > Clash)
                plan.Problems.Add("The " + plan.Secondary.Profile + " (with its end at out = " + F(plan.FittedEnd) + ") runs " + F(sticking) + " mm into the " + plan.Primary.Profile + ". Give a fitting (to the plate it should stop against, or a distance) so it ends clear of the primary.");
        }

        /// <summary>
        /// Reports an overlap as a problem, or as a warning when either plate is outlined. In
        /// member clashes only the plate's own outline counts.
        /// </summary>
        private static void AddClash(PlateConnectionPlan plan, PlannedPlateItem plate, string other, double depth, bool otherIsPolygon, string hint = "")
        {
            var text = Invariant($"plate {plate.Name} and {other} occupy the same space (overlap {F(depth)} mm). Check the anchor, side and sizes.{hint}");
            // an outlined plate is checked by its bounding box, which over-reports it.
            if (plate.Spec.Outline is not null || otherIsPolygon)
                plan.Warnings.Add("WARNING: " + text + " (an outline plate is checked by its bounding box, so this may be a false alarm.)");
            else plan.Problems.Add(text);
        }

        /// <summary>
        /// Lays out a bolt grid on a placed plate, checks each bolt against the parts it passes
        /// through and against nearby parts, then adds one message per finding. A bolt running
        /// along a through member's axis aborts the group.
        /// </summary>
        private static void PlanBolts(PlateConnectionPlan plan, BoltGroupItemSpec spec)
        {
            var label = "bolt group " + spec.Name;
            var layout = plan.Plate(spec.LayoutPlate);
            if (layout is null) { plan.Problems.Add(label + ": plate " + spec.LayoutPlate + " was not placed."); return; }
            var group = new PlannedBoltItem(spec, layout)
            {
                Axis = plan.AxisVector(layout.Axis) * layout.Dir,
            };
            // k is the joint axis the bolts run along, used for all the pierce and grip tests.
            var k = (int)layout.Axis;

            // Hole, edge distance and head/nut room for the bolt size.
            var diameter = (double)spec.Size;
            var hole = BoltEdgeDistance.Hole(diameter, BoltSettings.Resolve(spec.Options, 2, 100).Tolerance);
            var required = BoltEdgeDistance.Minimum(hole);
            // nutZone is the room assumed for a head or nut beyond each side of the bolted pack;
            // for M20 it is 0.8 × 20 + 4 = 20 mm.
            var nutZone = 0.8 * diameter + 4;
            // square is the in-plane probing distance around a bolt for nearby edges: 18 mm for
            // M20.
            var square = 0.9 * diameter;
            var guidance = BoltEdgeDistance.Basis(required, hole, diameter);

            // The columns across, left to right along the plate.
            var uMin = layout.UMin; var uMax = layout.UMax; var vMax = layout.VMax;
            var centre = (uMin + uMax) / 2;
            // Rows are given as distances below the plate's top edge.
            foreach (var v in spec.Rows)
                group.RowV.Add(vMax - v);
            // Explicit columns are offsets from the left edge. A gauge gives two columns centred
            // on the plate, and otherwise one centre column is used. For example, u 0 to 200 with
            // a 100 gauge gives 50 and 150.
            if (spec.Columns is { } columns)
                group.ColumnU.AddRange(columns.Select(c => uMin + c));
            else if (spec.Gauge is { } gauge)
                group.ColumnU.AddRange(new[] { centre - gauge / 2, centre + gauge / 2 });
            else group.ColumnU.Add(centre);
            group.Columns.AddRange(group.ColumnU.Select(u => System.Math.Round(u - uMin, 1)));

            // A bolt must cross each member it is named with, not run along it.
            foreach (var name in spec.Through.Where(t => t == "primary" || t == "secondary"))
            {
                var member = name == "primary" ? plan.Primary : plan.Secondary;
                var along = member.Along;
                // A bolt parallel to a member's axis cannot cross that member, so no bolt is
                // checked.
                if (System.Math.Abs(along.Dot(plan.AxisVector(layout.Axis))) >= Square)
                {
                    plan.Problems.Add(label + ": the bolts would run along the " + name + " " + member.Profile + "'s axis; a bolt must cross it.");
                    return;
                }
            }

            // Reported once with every bolt it applies to - a spacing can
            // fault dozens of bolts in the same way.
            var findings = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(System.StringComparer.Ordinal);
            // Groups bolts under identical message text, so findings with different numbers stay
            // separate entries.
            void Note(string message, string bolt)
            {
                if (!findings.TryGetValue(message, out var hit))
                    findings[message] = hit = new System.Collections.Generic.List<string>();
                hit.Add(bolt);
            }
            // Through names match plates and members case-insensitively; everything not named
            // becomes a part the bolt must stay clear of.
            var throughSet = new System.Collections.Generic.HashSet<string>(spec.Through, System.StringComparer.OrdinalIgnoreCase);
            var others = plan.Plates.Where(p => !throughSet.Contains(p.Name))
                .Select(p => (Name: "plate " + p.Name, Boxes: plan.BoxesOf(p.Name)))
                .Concat(new[] { "primary", "secondary" }.Where(m => !throughSet.Contains(m))
                    .Select(m => (Name: "the " + m + " " + (m == "primary" ? plan.Primary.Profile : plan.Secondary.Profile), Boxes: plan.BoxesOf(m)))).ToList();

            var largest = 0.0;
            var movedApart = false;
            for (var row = 0; row < group.RowV.Count; row++)
                for (var col = 0; col < group.ColumnU.Count; col++)
                {
                    var bolt = string.Format("row {0} column {1}", row + 1, col + 1);
                    var (u, v) = (group.ColumnU[col], group.RowV[row]);
                    group.Points.Add((u, v));
                    // The bolt's point on the layout plate's mid-plane in joint coordinates; the
                    // pierce tests run along k from here.
                    var point = PlateConnectionGeometry.ToJoint(layout.Axis, layout.Mid, u, v);
                    group.Global.Add(plan.G(point));

                    // The box it runs through: its own plate's, otherwise the member.
                    var pack = new System.Collections.Generic.List<(string Name, double Lo, double Hi)>();
                    var owning = new System.Collections.Generic.List<(string, System.Collections.Generic.IReadOnlyList<JBox>)>();
                    foreach (var name in spec.Through)
                    {
                        if (plan.Plate(name) is { } hole_plate)
                        {
                            // Inside gives the bolt's distance from the nearest outline edge,
                            // negative outside. Below half a hole it breaks out, and below the
                            // required edge distance it gets a warning.
                            var within = PlateConnectionGeometry.Inside(hole_plate.Polygon, u, v);
                            if (within < 0) Note("misses plate " + hole_plate.Name, bolt);
                            else if (within < hole / 2) Note("its hole (diameter " + F(hole) + ") breaks out of an edge of plate " + hole_plate.Name, bolt);
                            else if (within < required) Note("WARNING: is " + F(within) + " mm from an edge of plate " + hole_plate.Name + "; " + guidance + ": move the bolt " + BoltEdgeDistance.Mm(BoltEdgeDistance.Shortfall(required, within)) + " away from that edge or enlarge the plate", bolt);
                            // Each through plate adds its thickness span on the bolt axis to the
                            // pack.
                            pack.Add((hole_plate.Name, hole_plate.N0, hole_plate.N1));
                            continue;
                        }
                        var member = name == "primary" ? plan.Primary : plan.Secondary;
                        // Member pieces the bolt line passes through, with 0.5 mm in-plane
                        // tolerance.
                        var hits = plan.BoxesOf(name).Where(b => b.Pierced(k, point, 0.5)).ToList();
                        if (hits.Count == 0) { Note("misses the " + name + " " + member.Profile, bolt); continue; }

                        // The piece nearest the layout plate; the bolt must cross it, not run edgewise through it.
                        var hit = hits.OrderBy(h => System.Math.Max(0, System.Math.Max(h.Lo[k] - layout.N1, layout.N0 - h.Hi[k]))).First();
                        // A piece is crossed when its extent along the bolt is no more than its
                        // other extents (plus Clash). Otherwise the bolt runs inside its length,
                        // as through a flange's edge.
                        if (!System.Linq.Enumerable.Range(0, 3).Where(i => i != k).All(i => hit.Extent(k) <= hit.Extent(i) + Clash))
                            Note("would run edgewise through the " + hit.Label + " of the " + member.Profile + " (level with a flange?)", bolt);

                        pack.Add(("the " + name, hit.Lo[k], hit.Hi[k]));
                        // The member's other pieces on this line are kept to check against the
                        // pack and the head/nut zones.
                        owning.AddRange(hits.Where(h => !ReferenceEquals(h, hit)).Select(h => ("the " + h.Label + " (" + member.Profile + ")", new System.Collections.Generic.List<JBox> { h } as System.Collections.Generic.IReadOnlyList<JBox>)));
                    }
                    // A bolt that hit nothing gives no pack and is skipped for the remaining
                    // checks.
                    if (pack.Count == 0) continue;

                    var packLo = pack.Min(i => i.Lo); var packHi = pack.Max(i => i.Hi);
                    // largest is the greatest grip over all bolts, used for the bolt length check
                    // and the description.
                    largest = System.Math.Max(largest, packHi - packLo);

                    // The parts must touch along the bolt, or its force has no path through them.
                    var sorted = pack.OrderBy(i => i.Lo).ToList();
                    // reached is the furthest Hi so far. A later part starting more than 1 mm
                    // beyond it leaves a gap. Only the first gap over the whole group is reported.
                    var reached = sorted[0].Hi;
                    for (var i = 1; i < sorted.Count && !movedApart; i++)
                    {
                        if (sorted[i].Lo - reached > Touch)
                        { plan.Warnings.Add(Invariant($"WARNING: {label}: the bolted parts do not touch along the bolt: a {F(sorted[i].Lo - reached)} mm gap before {sorted[i].Name}.")); movedApart = true; }
                        reached = System.Math.Max(reached, sorted[i].Hi);
                    }

                    // Parts the bolt crosses that are not in through, and parts its head or nut would sit in.
                    foreach (var (who, boxes) in others.Concat(owning))
                        foreach (var o in boxes.Where(b => b.Pierced(k, point, 0.5)))
                        {
                            // Overlap with the pack itself means the bolt passes through that
                            // part. Overlap only within the nutZone beyond the pack means a head
                            // or nut sits in it.
                            if (System.Math.Min(o.Hi[k], packHi) - System.Math.Max(o.Lo[k], packLo) > Clash)
                                Note("passes through " + who + ", which is not in through", bolt);
                            else if (System.Math.Min(o.Hi[k], packHi + nutZone) - System.Math.Max(o.Lo[k], packLo - nutZone) > Clash)
                                Note("has its head or nut inside " + who, bolt);
                        }

                    // Heads and nuts against nearby edges of other parts.
                    foreach (var (who, boxes) in others.Concat(spec.Through.Where(t => t == "primary" || t == "secondary")
                                 .Select(m => ("the " + m + " " + (m == "primary" ? plan.Primary.Profile : plan.Secondary.Profile), plan.BoxesOf(m)))))
                    {
                        var (k1, k2) = PlateConnectionGeometry.InPlane(layout.Axis);
                        foreach (var offset in new[] { (square, 0d), (-square, 0d), (0d, square), (0d, -square) })
                        {
                            var near = (double[])point.Clone();
                            near[k1] += offset.Item1; near[k2] += offset.Item2;
                            // An offset point inside a part the bolt does not cross means an edge
                            // of it lies within square of the bolt. It matters only where that
                            // part overlaps the head or nut zone beyond either end of the pack.
                            if (boxes.Any(o => o.Pierced(k, near, 0) && !o.Pierced(k, point, 0.5)    // an edge near the bolt, not a part it crosses
                                                 && (System.Math.Min(o.Hi[k], packHi + nutZone) - System.Math.Max(o.Lo[k], packHi) > Clash
                                                     || System.Math.Min(o.Hi[k], packLo) - System.Math.Max(o.Lo[k], packLo - nutZone) > Clash)))
                            { Note("WARNING: has its head or nut within " + F(square) + " mm of " + who + "; check it fits", bolt); break; }
                        }
                    }
                }

            // One statement per finding, with every bolt it listed against.
            foreach (var finding in findings)
            {
                var message = finding.Key;
                var bolts = finding.Value;
                // When all bolts share a finding the text says "every bolt" instead of listing
                // them.
                var where = bolts.Count == group.Points.Count ? "every bolt" : string.Join(", ", bolts);
                // A WARNING prefix is moved to the front of the full text, and that prefix decides
                // whether it goes to Warnings or Problems.
                var text = message.StartsWith("WARNING: ", System.StringComparison.Ordinal) ? "WARNING: " + label + ": " + where + " " + message.Substring(9) + "."
                                                                                         : label + ": " + where + " " + message + ".";
                (text.StartsWith("WARNING", System.StringComparison.Ordinal) ? plan.Warnings : plan.Problems).Add(text);
            }
            group.Pack = largest;

            // Bolt settings are described with a length basis of at least 100 mm, or the largest
            // grip plus 50.
            plan.Checks.Add(BoltSettings.Resolve(spec.Options, 2, System.Math.Max(100, largest + 50)).Describe(spec.Name));
            for (var i = 0; i < spec.Rows.Count; i++)
                group.Rows.Add(new TeklaMcpServer.Models.PlannedBoltRowDto(i + 1, spec.Rows[i], System.Math.Round(layout.Axis == JointAxis.Up ? layout.Mid : group.RowV[i], 1), RowRelative(plan, layout, group.RowV[i])));
            var across = layout.Axis == JointAxis.Out ? "out" : layout.Axis == JointAxis.Up ? "up" : "across";
            group.Description = spec.Name
                + $": {spec.Rows.Count} row(s) x {group.ColumnU.Count} column(s) of {spec.Standard} M{F(diameter)} {spec.Type} bolts "
                + "through " + string.Join(", ", spec.Through) + ", laid out on " + layout.Name + ": rows "
                + string.Join(", ", spec.Rows.Select(F)) + " below its top edge, columns " + string.Join(", ", group.Columns.Select(F)) + " from its left edge"
                + "; bolts run along " + (layout.Dir > 0 ? "+" : "-") + across + " through "
                + Invariant($"{F(largest)} mm of material.");
            plan.Bolts.Add(group);
        }

        /// <summary>
        /// Describes a row's up level against the secondary's section, with up = 0 at its top. For
        /// example, H 400, flange 15, v -100 gives "85 mm below its top flange underside, 285 mm
        /// above its bottom flange". With level members it adds the distance below the primary's
        /// top.
        /// </summary>
        private static string RowRelative(PlateConnectionPlan plan, PlannedPlateItem layout, double v)
        {
            if (layout.Axis == JointAxis.Up)
                return Invariant($"a row across the horizontal plate {layout.Name}");
            var s = plan.Secondary;
            var height = s.Height; var flange = s.FlangeThickness;
            var text = v > 0 ? Invariant($"{F(v)} mm above the {s.Profile}'s top")
                     : v >= -flange ? "level with the " + s.Profile + "'s top flange"
                     : v > -height + flange ? Invariant($"{F(-flange - v)} mm below the {s.Profile}'s top flange underside, {F(v + height - flange)} mm above its bottom flange")
                     : v >= -height ? "level with the " + s.Profile + "'s bottom flange" : Invariant($"{F(-height - v)} mm below the {s.Profile}'s underside");
            if (plan.PrimaryLevel)
            {
                var d = PrimaryLevel(plan, "primary.topFlange.top");
                text += Invariant($"; {F(d - v)} mm below the {plan.Primary.Profile}'s top");
            }
            return text;
        }

        /// <summary>
        /// Records a weld between two named parts. The planned gap is the smallest over all pairs
        /// of their boxes, and more than 1 mm apart is a problem.
        /// </summary>
        private static void PlanWeld(PlateConnectionPlan plan, WeldItemSpec spec)
        {
            var weld = new PlannedWeldItem(spec);
            var a = plan.BoxesOf(spec.Main);
            var b = plan.BoxesOf(spec.Secondary);
            if (a.Count == 0 || b.Count == 0)
            { plan.Problems.Add("weld " + spec.Main + " to " + spec.Secondary + ": a part was not placed."); return; }

            var gap = a.SelectMany(x => b.Select(y => JBox.Gap(x, y))).Min();
            if (gap > Touch)
            {
                plan.Problems.Add("weld " + spec.Main + " to " + spec.Secondary + ": they would not touch (planned gap " + F(gap) + " mm); a weld needs contact. Check the anchors, or weld the parts that meet.");
                weld.Contact = Invariant($"no contact: {F(gap)} mm apart in the plan");
            }
            else
            {
                // True when either part is a member, whose boxes omit root radii; contact is then
                // confirmed again in the model.
                var bothAreReal = spec.Main is "primary" or "secondary"
                               || spec.Secondary is "primary" or "secondary";
                weld.Contact = "touching in the plan" + (bothAreReal ? " (member geometry without root radii; checked again in the model when built)" : string.Empty);
            }
            plan.Welds.Add(weld);
        }

        /// <summary>
        /// Warns about plates in no weld and no bolt group's through list, and about plates more
        /// than 1 mm from every other plate and both members.
        /// </summary>
        private static void CheckLoosePlates(PlateConnectionPlan plan, PlateConnectionSpec spec)
        {
            foreach (var plate in plan.Plates)
            {
                var welded = spec.Welds.Any(w => Same(w.Main, plate.Name) || Same(w.Secondary, plate.Name));
                var bolted = spec.Bolts.Any(b => b.Through.Any(t => Same(t, plate.Name)));
                if (!welded && !bolted)
                    plan.Warnings.Add("WARNING: plate " + plate.Name + " is neither welded nor bolted to anything.");
                // It should be within 1 mm of another plate or a member.
                var touches = plan.Plates.Where(p => !ReferenceEquals(p, plate)).Select(p => p.Box)
                    .Concat(plan.PrimaryBoxes).Concat(plan.SecondaryBoxes).Any(b => JBox.Gap(plate.Box, b) <= Touch);
                if (!touches)
                    plan.Warnings.Add("WARNING: plate " + plate.Name + " touches no other plate and neither member; check its anchor and position.");
            }
        }

        /// <summary>
        /// Part names compare case-insensitively, as in the bolt through set.
        /// </summary>
        private static bool Same(string a, string b) => string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
        private static string F(double value) => PlateConnectionValidation.F(value);
        /// <summary>
        /// Formats with the invariant culture so numbers always use a dot as the decimal separator.
        /// </summary>
        private static string Invariant(System.FormattableString text) => text.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
