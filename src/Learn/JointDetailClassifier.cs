using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    // ---------------------------------------------------------------------
    // The joint detail classifier: one ScanDetail, measured against the
    // member it was found on, becomes a role.
    //
    // Every statement below is about the detail's outline in the host
    // member's own axis frame (along / up / side), so the rules hold for
    // any placement and slope of the member.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Everything the classifier needs about one detail: which end of the
    /// host the joint (or anchor group) is at, the member on the other end,
    /// and what the scan said about its welds and bolts.
    /// </summary>
    public sealed class DetailContext
    {
        /// <summary>"start" or "end" of the host member (null = unknown).</summary>
        public string HostEnd { get; set; }
        public ScanDetail Detail { get; set; } = new ScanDetail();
        public ScanMember Host { get; set; } = new ScanMember();
        /// <summary>The member the host meets at this detail, if any.</summary>
        public ScanMember Other { get; set; }
        public string OtherEnd { get; set; }          // "start" / "end" / null
        /// <summary>Joint type name from the scan. Optional: when present
        /// the splice roles (web and flange splice plates) are confirmed
        /// against it.</summary>
        public string JointType { get; set; }
        public bool WeldedToHost { get; set; }
        public bool WeldedToOther { get; set; }
        public bool Welded { get; set; }              // any weld to the host
        public bool BoltedToOther { get; set; }
        public bool BoltedToOtherSide { get; set; }
        public bool BoltedToHost { get; set; }
        public bool Bolted { get; set; }
        public bool AnchorBolts { get; set; }
        public bool AnchorHoles { get; set; }
        public bool WeldedToOtherSide { get; set; }
        public string HostName { get; set; }          // joint table names
        public string OtherName { get; set; }
    }

    /// <summary>The classification and the geometry it was made from.</summary>
    public sealed class DetailClass
    {
        /// <summary>The detail's role; "other" when no rule fits.</summary>
        public string Role { get; set; } = "other";
        /// <summary>What the plate's normal is parallel to in the host
        /// frame: "along", "up", "side", or "skew".</summary>
        public string Facing { get; set; }
        /// <summary>"+side"/"-side" of the host's web plane, or "both".</summary>
        public string Side { get; set; }
        /// <summary>Station of the detail centre along the host, from its
        /// start (mm).</summary>
        public double Station { get; set; }
        /// <summary>Distance of the station from the joint end (mm); null
        /// when unknown.</summary>
        public double? FromJointEnd { get; set; }
        /// <summary>Height of the centre above the web centreline (+up).</summary>
        public double CentreUp { get; set; }
        /// <summary>Offset of the centre from the web plane (+side).</summary>
        public double CentreSide { get; set; }
        /// <summary>The outline's reach along the member (from the start).</summary>
        public double AMin { get; set; }
        public double AMax { get; set; }
        /// <summary>The outline's reach up/side in the member frame.</summary>
        public double UMin { get; set; }
        public double UMax { get; set; }
        public double SMin { get; set; }
        public double SMax { get; set; }
        /// <summary>Width and height of the plate (mm), derived from the
        /// outline for the role rather than from plate dims (which swap
        /// length/width between instances of the same detail).</summary>
        public double SizeA { get; set; }
        public double SizeB { get; set; }
        public string Note { get; set; }
        /// <summary>The plate sits at another end of the host than the
        /// joint end.</summary>
        public bool AwayFromJoint { get; set; }
        /// <summary>Fin plate on the host's own web between its flanges.</summary>
        public bool OnHostWeb { get; set; }
    }

    /// <summary>Orientation math for the scanned details.</summary>
    public static class JointDetailClassifier
    {
        /// <summary>A plate axis within this of a member axis counts as
        /// lying on it (used for "normal" and for alignment tests).</summary>
        public const double Aligned = 0.85;

        /// <summary>A plate axis this far off the member still leans along it.</summary>
        public const double SlopedMin = 0.10;

        /// <summary>A plate whose normal meets the member axis at this
        /// cosine or higher is a tilted end plate (about 25 degrees from
        /// perpendicular at most).</summary>
        public const double TiltedEndCos = 0.906;
        /// <summary>A base plate sits at most this many mm beyond its
        /// anchor end.</summary>
        public const double RaisedBaseMm = 300.0;
        public static DetailClass Classify(DetailContext c)
        {
            ScanDetail d = c.Detail;
            MemberAxes f = new MemberAxes(c.Host);
            // A detail with no outline is measured from its centre alone, so every extent
            // collapses to a point and every size comes out as zero.
            List<double[]> pts = d.Outline.Count > 0 ? d.Outline : new List<double[]> { d.Centre };
            FrameExtents xt = JointGeometry.Extents(f, pts);
            (double ctrAlong, double ctrUp, double ctrSide) = f.ToFrame(JointGeometry.V(d.Centre));
            // Thickness defaults to 0 when the scan gave none, so every tolerance written as "t +
            // n" then shrinks to the bare n mm.
            double t = d.Thickness ?? 0, h = f.H, b = f.B, tf = f.Tf, tw = f.Tw;
            DetailClass k = new DetailClass
            {
                Station = R(ctrAlong),
                CentreUp = R(ctrUp),
                CentreSide = R(ctrSide),
                AMin = R(xt.AMin), AMax = R(xt.AMax),
                UMin = R(xt.UMin), UMax = R(xt.UMax),
                SMin = R(xt.SMin), SMax = R(xt.SMax),
                FromJointEnd = c.HostEnd == null ? (double?)null : R(Math.Abs(ctrAlong - f.Station(c.HostEnd)))
            };
            // Angles are taken as cleats before any orientation test, because an angle has no
            // single plate normal to test.
            if (d.Kind == "angle")
            {
                k.Role = "cleat";
                k.SizeA = R(xt.ASize);
                k.SizeB = R(Math.Max(xt.USize, xt.SSize));
                return k;
            }
            // Without a plate normal, only the welded haunch section below can be recognised;
            // anything else falls to "other" with a location note.
            if (d.Normal == null)
            {
                // A section welded to the host, against its lower flange
                // near the joint end, is a haunch.
                bool flush = xt.UMax <= -h / 2.0 + tf + 10.0 &&
                             NearJointEnd(f, c.HostEnd, xt, Math.Max(800.0, 3.0 * h));
                k.Role = d.Kind == "section" && c.WeldedToHost && flush ? "haunch" : "other";
                k.Note = k.Role == "other" ? d.Kind + " " + d.Profile + " " + Where(f, ctrUp, ctrSide, h, b) : null;
                k.SizeA = R(xt.ASize);
                k.SizeB = R(Math.Max(xt.USize, xt.SSize));
                return k;
            }
            var n = JointGeometry.V(d.Normal).Normalized();
            (double cosA, double cosU, double cosS) = f.Dir(n);
            // The axis tests run in the order along, up, side. A normal above the 0.85 cosine on
            // more than one axis cannot occur for a unit vector, since 0.85² + 0.85² > 1.
            k.Facing = Math.Abs(cosA) >= Aligned ? "along" :
                       Math.Abs(cosU) >= Aligned ? "up" :
                       Math.Abs(cosS) >= Aligned ? "side" : "skew";
            // Sizes are read from the two frame extents that lie in the plate's plane. An end
            // plate, for example, is its up extent by its side extent.
            if (k.Facing == "along")
                (k.SizeA, k.SizeB) = (R(xt.USize), R(xt.SSize));
            else if (k.Facing == "up")
                (k.SizeA, k.SizeB) = (R(xt.ASize), R(xt.SSize));
            else if (k.Facing == "side")
                (k.SizeA, k.SizeB) = (R(xt.USize), R(xt.ASize));
            else
            {
                // Skew in the frame: measure the outline in the plate's
                // own plane instead.
                (k.SizeA, k.SizeB) = PlaneSizes(pts, n);
            }
            // The rod check comes before every other rule, so a plate on a round bar is never
            // given a base, cap or end role.
            if (IsRodSection(c.Host))
            {
                // A plate on a round bar is a washer or nut plate, never a
                // base plate or a cap.
                k.Role = "other";
                k.Note = "plate t" + F(t) + " on the " + c.Host.Profile.Trim() + " rod (a washer or nut plate, not a base plate)";
                return k;
            }
            ScanMember other = c.Other;
            // A fin on the other member needs a bolt to that member, a link to the host, and a
            // distinct member. The other member's web plane is tested through its side axis
            // (Item3).
            if (other != null && c.BoltedToOther && other.Id != c.Host.Id &&
                (c.WeldedToHost || c.Welded || c.BoltedToHost))
            {
                // A plate in the other member's web plane, within its depth,
                // near its joint end: the fin the two members are bolted by.
                MemberAxes o2 = new MemberAxes(other);
                double na = o2.Dir(n).Item3;
                (_, double oUp, double oSide) = o2.ToFrame(JointGeometry.V(d.Centre));
                FrameExtents xo = JointGeometry.Extents(o2, pts);
                // Within the other member's web plane means no more than tw/2 + t + 10 mm from it
                // and strictly inside its half depth. The end reach is at least 400 mm, or the
                // member depth when that is larger.
                if (Math.Abs(na) >= Aligned &&
                    Math.Abs(oSide) <= o2.Tw / 2.0 + t + 10.0 && Math.Abs(oUp) < o2.H / 2.0 &&
                    NearJointEnd(o2, c.OtherEnd, xo, Math.Max(400.0, o2.H)))
                {
                    k.Role = "fin plate";
                    // For this fin, Side gives the side of the other member's web, not the host's.
                    // Its sizes are read in the other member's frame.
                    k.Side = oSide >= 0 ? "+side" : "-side";
                    k.SizeA = R(xo.USize);
                    k.SizeB = R(xo.ASize);
                    return k;
                }
            }
            // A plate in the plane of a brace, close to the brace's end, is
            // a truss gusset. On the brace itself the plate must not hug
            // one of its flanges.
            ScanMember brace = BraceOf(c);
            // When the host is the brace, a plate hugging either flange (within tf + 5 mm of its
            // face) is ruled out here, so it can still reach the flange and splice rules further
            // on.
            if (brace != null && (brace.Id != c.Host.Id ||
                                  !(xt.UMax <= -h / 2.0 + tf + 5.0) &&
                                  !(xt.UMin >= h / 2.0 - tf - 5.0)))
            {
                MemberAxes bf = new MemberAxes(brace);
                Vec3 v = BraceEndPoint(c, brace, bf) - JointGeometry.V(d.Centre);
                double off = Math.Abs(v.Dot(n));
                // Gusset test: the normal lies within about 78 degrees of square to the brace axis
                // (a cosine of 0.2 or less). The brace end point also lies within half the larger
                // section dimension, plus t, plus 20 mm, of the plate plane.
                if (Math.Abs(bf.Along.Dot(n)) <= 0.2 &&
                    off <= Math.Max(bf.H, bf.B) / 2.0 + t + 20.0)
                {
                    k.Role = "gusset";
                    return k;
                }
            }
            // A plate in line with the web of the member meeting a column,
            // inside the column's outline: a column web stiffener.
            string stiffened = InLineStiffener(c, n, t);
            if (stiffened != null)
            {
                k.Role = "web stiffener";
                k.Side = ctrSide >= 0 ? "+side" : "-side";
                k.Note = "in line with the " + stiffened + "'s web, inside the column";
                return k;
            }
            string jointEnd = c.JointType;
            // Without a joint type, no splice role is ever given, because the splice rules all
            // need inRecipe.
            bool inRecipe = jointEnd != null && JointRecipeRoles.IsSplice(jointEnd);
            // Which end of the host the plate sits at, square or tilted.
            string endSign = AtEnd(f, xt, t, c.HostEnd) ?? (k.Facing == "along" ? TiltedEnd(f, c, n, xt, t) : null);
            switch (k.Facing)
            {
                case "along":
                {
                    // The flange, web and outline tests each allow 2 to 3 mm of slack, so plates
                    // modelled flush against a face still count as inside it.
                    bool betweenFlanges = xt.UMin >= -h / 2.0 + tf - 3.0 && xt.UMax <= h / 2.0 - tf + 3.0,
                        acrossWeb = xt.SMin < -tw / 2.0 + 3.0 && xt.SMax > tw / 2.0 - 3.0,
                        within = xt.UMin >= -h / 2.0 - 2.0 && xt.UMax <= h / 2.0 + 2.0 &&
                                 xt.SMin >= -b / 2.0 - 2.0 && xt.SMax <= b / 2.0 + 2.0;
                    // One side of an I-section's web, between its flanges.
                    if (f.IsI && !acrossWeb && betweenFlanges && within)
                    {
                        k.Role = "web stiffener";
                        k.Side = ctrSide >= 0 ? "+side" : "-side";
                        return k;
                    }
                    // Inside any other section, unless it is a full-size
                    // plate on the member's end.
                    if (!f.IsI && within &&
                        (endSign == null || xt.USize < h - 2.0 || xt.SSize < b - 2.0))
                    {
                        k.Role = "diaphragm";
                        k.Side = "both";
                        return k;
                    }
                    if (endSign != null)
                    {
                        // The plate is flagged when it lies on the end opposite the reported joint
                        // end. An unknown joint end is never flagged.
                        k.AwayFromJoint = c.HostEnd != null && endSign != c.HostEnd;
                        if (c.Host.Role == "column")
                        {
                            k.Role = BasePlateOrCap(endSign == f.LowerEnd, inRecipe && c.BoltedToOtherSide);
                            return k;
                        }
                        // Any connection to the other member makes an end plate. A bolted plate
                        // also counts, provided it is not anchored and the joint type does not
                        // mark a free end; everything else is a cap plate.
                        k.Role = c.BoltedToOtherSide || c.WeldedToOther || c.WeldedToOtherSide ||
                                 (c.Bolted && !c.AnchorBolts && (c.JointType == null || !JointRecipeRoles.IsFreeEnd(c.JointType)))
                            ? "end plate" : "cap plate";
                        return k;
                    }
                    // A base plate that is detached from the end needs anchor holes and must lie
                    // within 300 mm beyond the lower end. Its outline must also cross both the up
                    // and side centre lines.
                    if (c.Host.Role == "column" && c.AnchorHoles && BelowFoot(f, xt, t) &&
                        xt.UMin < 0 && xt.UMax > 0 && xt.SMin < 0 && xt.SMax > 0)
                    {
                        k.Role = "base plate";
                        k.AwayFromJoint = c.HostEnd != null && c.HostEnd != f.LowerEnd;
                        return k;
                    }
                    break;
                }
                case "side":
                {
                    bool betweenFlanges = xt.UMin >= -h / 2.0 + tf - 3.0 && xt.UMax <= h / 2.0 - tf + 3.0;
                    double side = Math.Abs(ctrSide);
                    // A web splice plate lies in the web plane and spans the
                    // joint.
                    if (inRecipe && c.BoltedToOtherSide && Spans(f, xt, c.HostEnd))
                    {
                        k.Role = "web splice plate";
                        k.Side = ctrSide >= 0 ? "+side" : "-side";
                        return k;
                    }
                    // A bolted, unwelded plate against the host's web near
                    // the joint end: a fin plate on the host.
                    if (f.IsI && !c.Welded && c.Bolted && betweenFlanges &&
                        side >= tw / 2.0 - 1.0 && side <= tw / 2.0 + t + 12.0 &&
                        endSign == null &&
                        NearJointEnd(f, c.HostEnd, xt, Math.Max(400.0, h)))
                    {
                        k.Role = "fin plate";
                        k.OnHostWeb = true;
                        k.Side = ctrSide >= 0 ? "+side" : "-side";
                        k.SizeA = R(xt.USize);
                        k.SizeB = R(xt.ASize);
                        return k;
                    }
                    // Against the web elsewhere: a doubler.
                    if (f.IsI && betweenFlanges &&
                        side >= tw / 2.0 - 1.0 && side <= tw / 2.0 + t + 3.0 &&
                        endSign == null)
                    {
                        k.Role = "doubler plate";
                        k.Side = ctrSide >= 0 ? "+side" : "-side";
                        return k;
                    }
                    // Against the flange tips, within the section depth.
                    if (f.IsI && side >= b / 2.0 - 3.0 && side <= b / 2.0 + t + 5.0 &&
                        xt.UMin >= -h / 2.0 - 5.0 && xt.UMax <= h / 2.0 + 5.0)
                    {
                        k.Role = "side plate";
                        k.Side = ctrSide >= 0 ? "+side" : "-side";
                        return k;
                    }
                    // Below the lower flange near the joint end: a haunch web.
                    if (xt.UMax <= -h / 2.0 + tf + 5.0 &&
                        NearJointEnd(f, c.HostEnd, xt, Math.Max(800.0, 3.0 * h)))
                    {
                        k.Role = "haunch";
                        return k;
                    }
                    break;
                }
                case "up":
                {
                    double up = Math.Abs(ctrUp);
                    // Inner vs outer: under or on top of the flange.
                    if (inRecipe && c.BoltedToOtherSide && Spans(f, xt, c.HostEnd))
                    {
                        // An outer plate's centre lies at or outside the flange face (h/2, with 1
                        // mm of slack). An inner plate's centre lies under the flange.
                        k.Role = up >= h / 2.0 - 1.0
                            ? "flange splice plate (outer)"
                            : "flange splice plate (inner)";
                        return k;
                    }
                    if (up >= h / 2.0 - 2.0 && up <= h / 2.0 + t + 5.0)
                    {
                        // On a flange: a seat under the member at the joint
                        // when welded to the other member, else a cover plate.
                        k.Role = ctrUp < 0 && c.WeldedToOther && NearJointEnd(f, c.HostEnd, xt, Math.Max(RaisedBaseMm, h))
                            ? "seat plate" : "flange cover plate";
                        return k;
                    }
                    // A plate leaning along the member beneath its lower
                    // flange near the joint end: a haunch flange.
                    if (Math.Abs(cosA) >= SlopedMin && Math.Abs(cosS) < 0.25 &&
                        xt.UMax <= -h / 2.0 + tf + 10.0 &&
                        NearJointEnd(f, c.HostEnd, xt, Math.Max(800.0, 3.0 * h)))
                    {
                        k.Role = "haunch flange";
                        (k.SizeA, k.SizeB) = SlopeSizes(pts, n, f.Along);
                        return k;
                    }
                    break;
                }
                default:
                {
                    // The skew case repeats the haunch flange test without the lean check. Its
                    // sizes stay as PlaneSizes gave them.
                    if (Math.Abs(cosS) < 0.25 &&
                        xt.UMax <= -h / 2.0 + tf + 10.0 &&
                        NearJointEnd(f, c.HostEnd, xt, Math.Max(800.0, 3.0 * h)))
                    {
                        k.Role = "haunch flange";
                        return k;
                    }
                    break;
                }
            }
            k.Role = "other";
            // The fallback note records thickness, facing and position, so plates that fit no rule
            // can be told apart in the output.
            k.Note = "plate t" + F(t) + ", normal along the " + c.Host.Role + "'s " + Axis(k.Facing) + ", " +
                     Where(f, ctrUp, ctrSide, h, b) + (c.HostEnd != null ? ", " + F(DesignRules.Round(k.FromJointEnd ?? 0, 0)) + " mm from the joint end" : string.Empty);
            return k;
        }

        /// <summary>The role of a plate on a column's end: a base plate at
        /// the lower end, otherwise an end plate when bolted as a splice or
        /// a cap plate.</summary>
        public static string BasePlateOrCap(bool atLowerEnd, bool boltedSplice)
        {
            if (!atLowerEnd) return boltedSplice ? "end plate" : "cap plate";
            return "base plate";
        }

        /// <summary>True for a round bar: profile type RU, or a round-bar
        /// profile of at most 80 mm diameter.</summary>
        internal static bool IsRodSection(ScanMember m)
        {
            // The RU profile type alone is enough. Failing that, a parsed round-bar diameter must
            // be 80 mm or less.
            if (string.Equals(m.ProfileType?.Trim(), "RU", StringComparison.OrdinalIgnoreCase))
                return true;
            double? bar = PartRoles.RoundBarDiameter(m.Profile);
            return bar is double r && r <= 80.0;
        }

        /// <summary>
        /// Returns the end whose face the plate covers, testing the joint end first. Start: AMax ≤
        /// t + 15 and AMax ≥ -30, with AMin ≥ -t - 30. The end side mirrors this about the length.
        /// </summary>
        private static string AtEnd(MemberAxes f, FrameExtents ext, double t, string jointEnd)
        {
            // Joint end first, when known.
            foreach (string end in jointEnd == null
                                       ? new[] { "start", "end" }
                                       : new[] { jointEnd, jointEnd == "start" ? "end" : "start" })
            {
                if (end == "start" ? ext.AMax <= t + 15.0 && ext.AMax >= -30.0 && ext.AMin >= -t - 30.0
                                   : ext.AMin >= f.Length - t - 15.0 && ext.AMin <= f.Length + 30.0 &&
                                     ext.AMax <= f.Length + t + 30.0)
                    return end;
            }
            return null;
        }

        /// <summary>The plate lies just beyond the member's lower end, as a
        /// base plate does.</summary>
        private static bool BelowFoot(MemberAxes f, FrameExtents ext, double t) =>
            f.LowerEnd == "start"
                ? ext.AMax < -30.0 && ext.AMin >= -300.0 - t
                : ext.AMin > f.Length + 30.0 && ext.AMax <= f.Length + RaisedBaseMm + t;

        /// <summary>
        /// Reach is a window in mm around the end. The outline only has to overlap [-reach, reach]
        /// about that end's station. An unknown joint end accepts either end.
        /// </summary>
        private static bool NearJointEnd(MemberAxes f, string jointEnd, FrameExtents ext, double reach)
        {
            bool Near(string end) => end == "start" ? ext.AMin <= reach && ext.AMax >= -reach
                                                    : ext.AMax >= f.Length - reach && ext.AMin <= f.Length + reach;
            return jointEnd != null ? Near(jointEnd) : Near("start") || Near("end");
        }

        /// <summary>The plate's outline strictly spans the joint: it runs
        /// more than 5 mm past it on both sides (an end plate stops at the
        /// joint; a splice plate covers it).</summary>
        private static bool Spans(MemberAxes f, FrameExtents ext, string jointEnd)
        {
            // With no joint end known, the end nearer to AMin is chosen, measured in absolute
            // distance along the member.
            double s = f.Station(jointEnd ?? (Math.Abs(ext.AMin) < Math.Abs(ext.AMin - f.Length) ? "start" : "end"));
            return ext.AMin < s - 5.0 && ext.AMax > s + 5.0;
        }

        /// <summary>A plate tilted a little from perpendicular to the
        /// member, spanning its flanges and web, whose plane passes near
        /// one of the host's ends: that end.</summary>
        private static string TiltedEnd(MemberAxes f, DetailContext c, Vec3 n, FrameExtents ext, double t)
        {
            // 0.906 is cos 25°. The plate must also reach both flanges' inner faces (with 5 mm of
            // slack) and cross the web's full thickness.
            if (Math.Abs(n.Dot(f.Along)) < TiltedEndCos ||                    // 25 deg from perpendicular
                ext.UMin > -f.H / 2.0 + f.Tf + 5.0 || ext.UMax < f.H / 2.0 - f.Tf - 5.0 ||
                ext.SMin > -f.Tw / 2.0 || ext.SMax < f.Tw / 2.0) return null;
            Vec3 ctr = JointGeometry.V(c.Detail.Centre);
            foreach (string end in c.HostEnd != null ? new[] { c.HostEnd } : new[] { "start", "end" })
            {
                // d is the distance along the member axis from the end point to the plate plane.
                // For example, with an end point 20 mm from the plane and a normal cosine of 0.95,
                // d = 20 / 0.95 ≈ 21 mm. The sign is flipped at the start so that positive means
                // outward.
                double d = (ctr - f.EndPoint(end)).Dot(n) / n.Dot(f.Along);
                double along = end == "start" ? -d : d;
                if (along >= -t - 30.0 && along <= t + 30.0) return end;
            }
            return null;
        }

        /// <summary>A plate in line with the web of the member meeting a
        /// column, near that member's end and inside the column's outline:
        /// the name of the member whose web it continues, or null.</summary>
        private static string InLineStiffener(DetailContext c, Vec3 n, double t)
        {
            ScanMember other = c.Other;
            if (other == null) return null;
            // Either side of the joint may be the column.
            foreach ((ScanMember colM, string colEnd, ScanMember beam, string beamName) in new[]
            {
                (other, c.OtherEnd, c.Host, c.OtherName),
                (c.Host, c.HostEnd, other, c.HostName)
            })
            {
                // In each pairing, beam is the column and colM is the member meeting it; the names
                // follow the tuple as it stands. A pair is skipped unless exactly one of the two
                // is a column.
                if (beam.Role != "column" || colM.Role == "column" || colM.Id == beam.Id) continue;
                MemberAxes fc = new MemberAxes(colM);
                if (!fc.IsI || Math.Abs(n.Dot(fc.Side)) < Aligned) continue;
                Vec3 ctr = JointGeometry.V(c.Detail.Centre);
                (double cal, _, double cs) = fc.ToFrame(ctr);
                // The member's end at the joint, or the nearer one when the
                // scan gave none; the plate must not lie inside the member.
                string colFace = colEnd ?? ((fc.EndPoint("start") - ctr).Length <=
                    (fc.EndPoint("end") - ctr).Length
                        ? "start" : "end");
                double alongFace = colFace == "start" ? -cal : cal - fc.Length;
                // The plate must lie within the web thickness plus t plus 10 mm of the meeting
                // member's web plane, and no deeper than t inside that member's end.
                if (Math.Abs(cs) > fc.Tw / 2.0 + t + 10.0 || alongFace < -t) continue;
                var beamF = new MemberAxes(beam);
                (_, double bu, double bs) = beamF.ToFrame(ctr);
                if (Math.Abs(bu) > beamF.H / 2.0 + 2.0 || Math.Abs(bs) > beamF.B / 2.0 + 2.0) continue;
                // The table name is preferred. Without one, a brace that reads as a rafter is
                // reported as "rafter", and any other member by its role.
                return beamName ?? (RafterLike(colM) ? "rafter" : colM.Role);
            }
            return null;
        }

        /// <summary>True when a detail joint name means the detail orders
        /// the member a brace (a tension/compression diagonal or vertical),
        /// not the other end of a member the scan reported mis-roled as one.</summary>
        public static bool ActsAsBrace(ScanMember m, string name)
        {
            switch (name)
            {
                case "truss diagonal":
                case "truss vertical":
                case "plan brace":
                    return true;
                case "rafter":
                case "purlin":
                case "top chord":
                case "bottom chord":
                    return false;
                default:
                    return m.Role == "brace" && !RafterLike(m);
            }
        }

        /// <summary>A member the scan calls a brace that is an I-section or
        /// channel within 30 degrees of horizontal reads as a rafter.</summary>
        public static bool RafterLike(ScanMember m)
        {
            if (m.Role != "brace") return false;
            string pt = (m.ProfileType ?? string.Empty).Trim().ToUpperInvariant();
            string sh = SectionShape.Parse(m.Profile).Shape;
            // Only I-sections and channels can be rafters.
            if (pt != "I" && pt != "U" && sh != "I-section" && sh != "channel") return false;
            Vec3 a = JointGeometry.V(m.End) - JointGeometry.V(m.Start);
            double plan = Math.Sqrt(a.X * a.X + a.Y * a.Y);
            // The slope is taken from the angle above the plan projection, and the 1e-9 floor
            // keeps a vertical member at 90°, where its plan length is zero.
            return Math.Atan2(Math.Abs(a.Z), Math.Max(plan, 1e-9)) * 180.0 / Math.PI <= 30.0;
        }

        /// <summary>The brace at this detail, if any: a plate between a
        /// brace and its chord is a gusset, and knowing the brace is enough.</summary>
        private static ScanMember BraceOf(DetailContext c)
        {
            if (c.Other != null && c.Other.Role == "brace" && ActsAsBrace(c.Other, c.OtherName))
                return c.Other;
            // An angle section bolted to the host is treated as the brace whatever its role, since
            // bolted angles serve as light braces.
            if (c.Other != null && c.BoltedToOther && string.Equals(c.Other.ProfileType?.Trim(), "L", StringComparison.OrdinalIgnoreCase))
                return c.Other;
            // The host is returned as the brace only when there is another member for it to meet.
            return c.Host.Role == "brace" && ActsAsBrace(c.Host, c.HostName) && c.Other != null ? c.Host : null;
        }

        private static Vec3 BraceEndPoint(DetailContext c, ScanMember brace, MemberAxes bf)
        {
            string end = brace.Id == c.Host.Id ? c.HostEnd : c.OtherEnd;
            if (end != null) return bf.EndPoint(end);
            Vec3 centre = JointGeometry.V(c.Detail.Centre);
            return (bf.EndPoint("start") - centre).Length <= (bf.EndPoint("end") - centre).Length
                ? bf.EndPoint("start") : bf.EndPoint("end");
        }

        /// <summary>Plate sizes for a plate leaning along the member: the
        /// outline's extent along the member axis projected into the
        /// plate's plane, and across it. Falls back to PlaneSizes when the
        /// member axis hardly lies in the plate.</summary>
        private static (double, double) SlopeSizes(IReadOnlyList<double[]> outline, Vec3 n, Vec3 along)
        {
            Vec3 plateAlong = along - n * along.Dot(n);
            // With fewer than three points there is no plane, and a projected axis shorter than
            // 0.3 (more than about 72° out of the plate) gives unstable sizes; either way
            // PlaneSizes is used instead.
            if (outline.Count < 3 || plateAlong.Length < 0.3) return PlaneSizes(outline, n);
            plateAlong = plateAlong.Normalized();
            Vec3 plateOut = n.Cross(plateAlong).Normalized();
            List<Vec3> pts = outline.Select(p => JointGeometry.V(p)).ToList();
            return (R(pts.Max(p => p.Dot(plateAlong)) - pts.Min(p => p.Dot(plateAlong))),
                    R(pts.Max(p => p.Dot(plateOut)) - pts.Min(p => p.Dot(plateOut))));
        }

        /// <summary>The larger and the smaller extent of the outline in the
        /// plate's own plane.</summary>
        private static (double, double) PlaneSizes(IReadOnlyList<double[]> outline, Vec3 n)
        {
            // Fewer than three points cannot span a plane, so the sizes come out as zero.
            if (outline.Count < 3) return (0, 0);
            var (_, e0, e1, _, _, _) = JointGeometry.Plane2D(outline, n);
            return (R(Math.Max(e0, e1)), R(Math.Min(e0, e1)));
        }

        private static string Where(MemberAxes f, double cu, double cs, double h, double b)
        {
            var parts = new List<string>();
            // Only the faces actually passed are reported. For example, with h = 400 and a centre
            // 250 mm up, the note reads "50 mm beyond the +up face".
            if (Math.Abs(cu) > h / 2.0)
                parts.Add(F(DesignRules.Round(Math.Abs(cu) - h / 2.0, 0)) + " mm " + (cu > 0 ? "beyond the +up face" : "beyond the -up face"));
            if (Math.Abs(cs) > b / 2.0)
                parts.Add(F(DesignRules.Round(Math.Abs(cs) - b / 2.0, 0)) + " mm beyond the " + (cs > 0 ? "+side" : "-side") + " flange tips");
            return parts.Count == 0 ? "within the section outline" : string.Join(", ", parts);
        }

        private static string Axis(string facing)
        {
            switch (facing)
            {
                case "along": return "axis";
                case "up": return "up (height) direction";
                case "side": return "side direction";
                default: return "skewed direction";
            }
        }

        /// <summary>
        /// Geometry is reported to 0.1 mm, and F drops a trailing ".0", so 12.0 prints as "12".
        /// </summary>
        private static double R(double v) => DesignRules.Round(v, 1);
        private static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
