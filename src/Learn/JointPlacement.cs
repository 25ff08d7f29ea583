using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    // The geometry behind a joint recipe, held in one place so a joint is placed by the frame of the two
    // members it ties together rather than by world coordinates. A frame is built either against the
    // primary's face (web side, flange face or skewed) or, for a crossing, from the line where the two
    // axes meet. Parts and bolt groups are then restated in that frame. Those frames read only geometry,
    // so they are static and reachable from a test.
    internal static class JointPlacement
    {
        // A normal within this of an axis is taken to lie along it.
        public const double AxisCos = 0.999;

        // A run within this of the primary's web or flange normal is taken as square to that face;
        // any other run is recorded as skewed.
        public const double SquareCos = 0.9998;

        // An outline with more points than this is not recorded; only its bounds are kept.
        private const int MaxOutlinePoints = 24;

        // Only this many positions of a bolt group are recorded.
        private const int MaxBoltPositions = 40;

        // What a frame records as its face when it is set out by the line two crossing members share,
        // rather than against a face of the primary.
        public const string CrossingFace = "crossing";

        // The shape family of a profile: from its declared type, or, when none is given, from the
        // section read off the profile name.
        public static string ShapeOf(string profileType, string profile) => (profileType ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "I" => "I",
            "M" or "P" => "box",
            "U" => "channel",
            "RO" or "PD" => "round",
            "L" => "angle",
            _ => (profileType ?? string.Empty).Trim() != string.Empty ? "other"
                : SectionShape.Parse(profile).Shape switch
                {
                    "I-section" => "I",
                    "RHS" => "box",
                    "channel" => "channel",
                    "CHS" or "round bar" => "round",
                    "angle" => "angle",
                    _ => "other",
                },
        };

        // The frame of a run set off against its primary. The out runs along the secondary, oriented by
        // which of its ends is joined; the up is the secondary's up; the across completes them. The
        // origin lies on the secondary's axis where it meets the primary's axis, moved out by half the
        // primary's width or depth and up by half the secondary's height.
        //
        // Returns null where there is no run to frame — no second member or no joined end, an end-to-end
        // joint, or a run along the primary — in which case there is no record either.
        public static JointFrameGeo Frame(JointRecipeContext ctx, JointWork w, out RecipeJointFrame record)
        {
            record = null;
            if (w.S == null || w.SecondaryEnd == null || w.Joint.Kind == "endToEnd" ||
                !ctx.Axes.TryGetValue(w.P.Id, out var paxes) || !ctx.Axes.TryGetValue(w.S.Id, out var saxes))
            {
                return null;
            }

            // The out points away from the joined end into the joint: for a joined "start" it is
            // the secondary's along, for "end" its reverse.
            Vec3 d = -(w.SecondaryEnd == "start" ? -saxes.Along : saxes.Along);
            Vec3 sideUp = saxes.Up;
            Vec3 across = sideUp.Cross(d).Normalized();

            double onWeb = Math.Abs(d.Dot(paxes.Side));
            double onFlange = Math.Abs(d.Dot(paxes.Up));
            // Within about 26 degrees of the primary's axis the run is treated as lying along it,
            // so no frame is built.
            if (Math.Abs(d.Dot(paxes.Along)) >= 0.9)
            {
                return null; // along the primary
            }

            string face;
            double out0;
            if (onWeb >= SquareCos)
            {
                face = "web-side";
                out0 = paxes.B / 2;
            }
            else if (onFlange >= SquareCos)
            {
                face = "flange-face";
                out0 = paxes.H / 2;
            }
            else
            {
                face = "skewed";
                // A skewed run sets off by a blend of the two half-sizes weighted by how square it
                // is to each face; for onWeb 0.8, onFlange 0.6, B 200 and H 400 the offset is (160
                // + 240) / 2 = 200.
                out0 = (onWeb * paxes.B + onFlange * paxes.H) / 2;
            }

            Vec3 ventral = saxes.EndPoint(w.SecondaryEnd); // the joined end of the secondary
            // The foot of the joined end on the primary's axis, used as the primary's centre.
            Vec3 spine = paxes.Origin + (paxes.Along * (ventral - paxes.Origin).Dot(paxes.Along));
            double dz = saxes.Along.Dot(d);
            // How far along the secondary's axis, in its along units, the point level with that
            // foot lies; a run square to its own axis gives zero to avoid dividing by it.
            double ron = Math.Abs(dz) < 1e-9 ? 0 : (spine - saxes.Origin).Dot(d) / dz;
            var geo = new JointFrameGeo(saxes.Origin + (saxes.Along * ron) + (d * out0) + (sideUp * (saxes.H / 2)),
                                        d, sideUp, across);
            var primaryCentre = geo.ToJoint(spine);
            record = new RecipeJointFrame
            {
                Face = face,
                SkewDegrees = DesignRules.Round(Math.Acos(Math.Min(1, Math.Max(onWeb, onFlange))) * 180 / Math.PI, 1),
                SecondaryEnd = w.SecondaryEnd,
                SecondaryEndOut = geo.ToJoint(ventral)[0],
                SecondaryShape = ShapeOf(w.S.ProfileType, w.S.Profile),
                SecondaryHeight = DesignRules.Round(saxes.H, 1),
                SecondaryWidth = DesignRules.Round(saxes.B, 1),
                SecondaryFlange = DesignRules.Round(saxes.Tf, 1),
                SecondaryWeb = DesignRules.Round(saxes.Tw, 1),
                PrimaryShape = ShapeOf(w.P.ProfileType, w.P.Profile),
                PrimaryHeight = DesignRules.Round(paxes.H, 1),
                PrimaryWidth = DesignRules.Round(paxes.B, 1),
                PrimaryFlange = DesignRules.Round(paxes.Tf, 1),
                PrimaryWeb = DesignRules.Round(paxes.Tw, 1),
                PrimaryAxis = geo.AxisOf(paxes.Along),
                PrimaryCentre = primaryCentre,
            };
            return geo;
        }

        // A frame set off by the line two crossing members meet on — laid by neither face but by the
        // geometry of the two axes alone. The primary's centre is the frame's origin, and the
        // secondary's centre and direction are recorded in that frame.
        public static JointFrameGeo CrossingFrame(JointRecipeContext ctx, JointWork w, out RecipeJointFrame record)
        {
            record = null;
            if (w.S == null || w.Joint.Kind != CrossingFace ||
                !ctx.Axes.TryGetValue(w.P.Id, out var paxes) || !ctx.Axes.TryGetValue(w.S.Id, out var saxes))
            {
                return null;
            }

            (Vec3 origin, Vec3 primarySide, Vec3 up, Vec3 secondarySide, Vec3 secondaryCentre)
                = CrossingAxes(paxes.Origin, paxes.Along, paxes.Up, saxes.Origin, saxes.Along);
            var geo = new JointFrameGeo(origin, primarySide, up, secondarySide);
            // The secondary's direction is flipped to point the same way as the frame's side, so
            // the recorded axis and skew do not depend on which end the secondary was drawn from.
            Vec3 secondaryAlong = saxes.Along.Dot(secondarySide) < 0 ? -saxes.Along : saxes.Along;
            record = new RecipeJointFrame
            {
                Face = CrossingFace,
                SkewDegrees = DesignRules.Round(Math.Acos(Math.Min(1, Math.Abs(secondaryAlong.Dot(secondarySide))))
                                                 * 180 / Math.PI, 1),
                SecondaryEnd = "none",
                SecondaryShape = ShapeOf(w.S.ProfileType, w.S.Profile),
                SecondaryHeight = DesignRules.Round(saxes.H, 1),
                SecondaryWidth = DesignRules.Round(saxes.B, 1),
                SecondaryFlange = DesignRules.Round(saxes.Tf, 1),
                SecondaryWeb = DesignRules.Round(saxes.Tw, 1),
                PrimaryShape = ShapeOf(w.P.ProfileType, w.P.Profile),
                PrimaryHeight = DesignRules.Round(paxes.H, 1),
                PrimaryWidth = DesignRules.Round(paxes.B, 1),
                PrimaryFlange = DesignRules.Round(paxes.Tf, 1),
                PrimaryWeb = DesignRules.Round(paxes.Tw, 1),
                PrimaryAxis = "out",
                PrimaryCentre = new double[] { 0, 0, 0 }, // the origin of its own frame
                SecondaryCentre = geo.ToJoint(secondaryCentre),
                SecondaryAxis = new[] { Math.Round(secondaryAlong.Dot(primarySide), 4),
                                        Math.Round(secondaryAlong.Dot(up), 4),
                                        Math.Round(secondaryAlong.Dot(secondarySide), 4) },
            };
            return geo;
        }

        // The axes a crossing is set out by: the out runs along the primary, turned so it does not point
        // downward, and the up is the primary's own up squared off against it, never pointing down. The
        // origin and the secondary's centre are the closest points of the two axes. Internal so it can be
        // tested directly.
        internal static (Vec3 origin, Vec3 p_out, Vec3 up, Vec3 side, Vec3 secondaryCentre)
            CrossingAxes(Vec3 p0, Vec3 pd, Vec3 pUp, Vec3 s0, Vec3 sd)
        {
            pd = pd.Normalized();
            sd = sd.Normalized();
            // A primary tilting down by more than about 0.1 degree is reversed, so near-level
            // members keep their drawn direction instead of flipping on noise.
            Vec3 posout = pd.Z < -0.0017 ? -pd : pd;
            // The primary's up is made square to the out by removing its component along it.
            Vec3 up = pUp - (posout * pUp.Dot(posout));
            if (up.Length < 1e-6)
            {
                // Used when the primary's up lies along its axis; world up minus its part along
                // the out. If the out is itself vertical this is also near zero.
                up = new Vec3(0, 0, 1) - (posout * posout.Z); // straight up along a vertical axis
            }

            up = up.Normalized();
            // Up is turned so it never points downward, keeping the frame the same whichever way
            // the primary's up was given.
            if (up.Z < 0)
            {
                up = -up;
            }

            Vec3 side = up.Cross(posout).Normalized();

            // Closest points of the lines p0 + pd·pa and s0 + sd·sb.
            Vec3 r0 = p0 - s0;
            double cos = pd.Dot(sd);
            double A = pd.Dot(r0), B = sd.Dot(r0);
            // Sine squared of the angle between the axes; near zero the axes are parallel and the
            // closest points are not unique.
            double det = 1 - (cos * cos);
            double pa, sb;
            if (det < 1e-9)
            {
                pa = -A; // parallel axes: the secondary's own origin and its foot on the primary
                sb = 0;
            }
            else
            {
                // Standard closest-point solution for two unit-direction lines: pa is the
                // parameter on the primary, sb on the secondary.
                pa = ((cos * B) - A) / det;
                sb = (B - (cos * A)) / det;
            }

            return (p0 + (pd * pa), posout, up, side, s0 + (sd * sb));
        }

        // One name per part: parts sharing a base name are numbered from 1 in id order ("plate1",
        // "plate2", …), and a base name used once stays as it is.
        public static Dictionary<int, string> Names(JointRecipeContext ctx, IReadOnlyList<int> ids)
        {
            // Every id must be present in both ctx.Class and ctx.Details, or the lookup throws.
            var bases = ids.ToDictionary(id => id, id => BaseName(ctx.Class[id].Role, ctx.Details[id].Kind));
            var names = new Dictionary<int, string>();
            // Ordinal grouping, so base names differing only in case are kept apart.
            foreach (var grp in ids.GroupBy(id => bases[id], StringComparer.Ordinal))
            {
                var group = grp.OrderBy(id => id).ToList();
                for (int n = 0; n < group.Count; n++)
                {
                    // Numbering follows ascending id, so the same parts get the same names each
                    // time.
                    names[group[n]] = group.Count == 1 ? grp.Key
                                                      : grp.Key + (n + 1).ToString(CultureInfo.InvariantCulture);
                }
            }

            return names;
        }

        // "notch" → notch, "contour plate" → contourPlate — the role in camel case, at most 36
        // characters; a part of role "other" is a stub or a plate by its kind.
        internal static string BaseName(string role, string kind)
        {
            if (role == "other")
            {
                // Parts with role "other" are named by kind: sections, angles and other kinds
                // become "stub", anything else "plate".
                return kind == "section" || kind == "angle" || kind == "other" ? "stub" : "plate";
            }

            // Any non letter or digit splits words, so "contour plate" and "contour-plate" both
            // give contourPlate.
            var words = new string(role.Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return "part";
            }

            var name = words[0].ToLowerInvariant()
                     + string.Concat(words.Skip(1)
                                          .Select(x => char.ToUpperInvariant(x[0]) + x.Substring(1).ToLowerInvariant()));
            // A name starting with a digit gets a "p" prefix, so "2nd plate" becomes p2ndPlate.
            name = char.IsLetter(name[0]) ? name : "p" + name;
            return name.Length <= 36 ? name : name.Substring(0, 36);
        }

        // One part, restated in its joint's frame: its normal and outline, or its axis ends and path,
        // or else its outline or centre; its envelope is taken from those points.
        public static RecipePart Part(JointFrameGeo frame, ScanDetail d, string name)
        {
            var p = new RecipePart { Name = name, Kind = d.Kind };
            List<double[]> pts;
            // Fewer than three outline points cannot define a plane, so such a part falls through
            // to its axis or outline.
            if (d.Normal != null && d.Outline.Count >= 3)
            {
                p.Normal = frame.AxisOf(JointGeometry.V(d.Normal));
                pts = d.Outline.Select(p => frame.ToJoint(JointGeometry.V(p))).ToList();
                // A long outline is dropped, but its points still set the envelope below.
                if (pts.Count <= MaxOutlinePoints)
                {
                    p.Outline = pts;
                }
            }
            else if (d.Axis != null && d.Length is > 0)
            {
                // A member placed by its axis: its two ends, half its length either side of the centre.
                var a = JointGeometry.V(d.Axis).Normalized();
                var centre = JointGeometry.V(d.Centre);
                p.From = frame.ToJoint(centre - (a * (d.Length.Value / 2)));
                p.To   = frame.ToJoint(centre + (a * (d.Length.Value / 2)));
                p.Profile = d.Profile.Trim().Length > 0 ? d.Profile.Trim() : null;

                pts = new List<double[]> { p.From, p.To };
                if (d.Path is { Count: >= 3 } path)
                {
                    // A path of three or more points is walked out whole.
                    p.Path = path.Select(p => frame.ToJoint(JointGeometry.V(p))).ToList();
                    pts.AddRange(p.Path);
                }
            }
            else
            {
                // With no outline, the envelope is the single centre point, so Min equals Max.
                pts = d.Outline.Count > 0 ? d.Outline : new List<double[]> { d.Centre };
                pts = pts.Select(p => frame.ToJoint(JointGeometry.V(p))).ToList();
            }

            p.Min = new[] { pts.Min(p => p[0]), pts.Min(p => p[1]), pts.Min(p => p[2]) };
            p.Max = new[] { pts.Max(p => p[0]), pts.Max(p => p[1]), pts.Max(p => p[2]) };
            return p;
        }

        // One bolt group placement, restated in its joint's frame, or null for a group with no positions.
        public static RecipeBoltPlace Bolt(JointFrameGeo frame, ScanBolt geo, IEnumerable<string> through)
        {
            if (geo == null || geo.Positions.Count == 0)
            {
                return null;
            }

            var axis = frame.AxisOf(JointGeometry.V(geo.Axis));
            // The direction is normalised so its dot products with the frame axes are cosines.
            Vec3 wa = JointGeometry.V(geo.Axis), na = wa.Normalized();
            return new RecipeBoltPlace
            {
                Axis      = axis,
                Direction = axis == "skew"
                              ? new[] { Math.Round(na.Dot(frame.Out), 4), Math.Round(na.Dot(frame.Up), 4),
                                        Math.Round(na.Dot(frame.Across), 4) }
                              : null,
                Positions = geo.Positions.Take(MaxBoltPositions)
                               .Select(p => frame.ToJoint(JointGeometry.V(p))).ToList(),
                Through   = through.Distinct(StringComparer.Ordinal).ToList(),
            };
        }
    }
}
