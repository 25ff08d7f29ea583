using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Learn
{
    /// <summary>Picks which extra views of a joint are worth producing, next to the iso view,
    /// computing the framing each needs: one along each of the joint's members, then a plan or
    /// an elevation of the first member. A view is skipped when it looks almost the same way as
    /// one already taken, and no more than <see cref="MaxPanels"/> are produced.</summary>
    public static class JointViews
    {
        /// <summary>A second view is on the same axis when it looks almost straight along it.</summary>
        static readonly double SameCos = Math.Cos(15 * Math.PI / 180.0);
        /// <summary>
        /// The iso panel counts toward this limit.
        /// </summary>
        public const int MaxPanels = 6;

        public static List<MultiViewSketch.Panel> Panels(
            SketchScene scene, SketchView iso, PicturePlan plan)
        {
            var panels = new List<MultiViewSketch.Panel>
            {
                new MultiViewSketch.Panel("iso", iso, null)
            };

            var xIso = Vec3.From(iso.AxisX).Normalized();
            var zIso = xIso
                .Cross(Vec3.From(iso.AxisY).Normalized()).Normalized();
            // The iso view direction is seeded here, so no added view looks almost the same way as
            // the iso.
            var done = new List<Vec3> { zIso };

            var byId = scene.Parts.GroupBy(p => p.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            // Adds a view looking along toward, unless the panels are full or a view looking
            // almost the same way is already there.
            bool Add(string title, Vec3 toward, Vec3 fallbackX)
            {
                var z = toward.Normalized();
                // Both the limit and the duplicate check come before any change, so a false return
                // leaves panels and done unchanged.
                if (panels.Count >= MaxPanels || done.Any(u => Math.Abs(u.Dot(z)) >= SameCos)) return false;
                // Flipped to face the same side as the iso, so all panels look from a consistent
                // side.
                if (z.Dot(zIso) < 0) z = -z;
                var (x, y) = Axes(z, fallbackX);
                panels.Add(new MultiViewSketch.Panel(title, new SketchView
                {
                    Kind = Math.Abs(z.Z) > 0.98 ? "plan" : Math.Abs(z.Z) < 0.05 ? "elevation" : "iso",
                    Origin = iso.Origin,
                    AxisX = x.ToPoint(),
                    AxisY = y.ToPoint(),
                    Description = title
                }, null));
                done.Add(z);
                return true;
            }

            // The joint's members in order: primary, secondary, then the stays.
            var all = new List<int?> { plan.PrimaryId, plan.SecondaryId }
                .Concat(plan.StayIds.Select(i => (int?)i)).ToList();
            var members = all
                .Select(id =>
                {
                    // Scene part ids are strings; the invariant-culture form matches them against
                    // the plan's integer ids.
                    if (id == null || !byId.TryGetValue(id.Value.ToString(
                                System.Globalization.CultureInfo.InvariantCulture), out var p)
                        || p.ReferenceLine == null || p.ReferenceLine.Count < 2) return null;
                    // Direction runs from the first to the last reference point; lines shorter
                    // than 1 are skipped.
                    var v = Vec3.From(p.ReferenceLine[p.ReferenceLine.Count - 1])
                          - Vec3.From(p.ReferenceLine[0]);
                    return v.Length < 1 ? null
                        : ((Vec3, string)?)(v.Normalized(), (p.Profile ?? p.Label).Trim());
                })
                .Where(a => a.HasValue).Select(a => a.Value).ToList();

            foreach (var (dir, label) in members)
                Add("along " + label, dir, xIso);

            if (members.Count > 0)
            {
                var dir = members[0].Item1;
                // Below 0.9 is treated as not vertical, which is roughly more than 26 degrees off
                // vertical.
                if (Math.Abs(dir.Z) < 0.9)
                {
                    // A member that is not vertical: a plan first, framed along its horizontal
                    // run; if that view is already covered, an elevation across it.
                    var horiz = new Vec3(dir.X, dir.Y, 0);
                    if (!Add("plan", new Vec3(0, 0, 1),
                            horiz.Length > 1e-6 ? horiz.Normalized() : xIso))
                    {
                        // Horizontal and perpendicular to the member, so the elevation looks
                        // across it. A member lying nearly along Z leaves this near zero, and xIso
                        // is used.
                        var rgt = dir.Cross(new Vec3(0, 0, 1));
                        Add("elevation", rgt.Length > 1e-6 ? rgt : xIso, dir);
                    }
                }
                else
                {
                    // Vertical member: an elevation across the heading of the next member, and
                    // a plan when that elevation is already covered.
                    var horiz2 = members.Count > 1 ? members[1].Item1 : xIso;
                    var head = new Vec3(horiz2.X, horiz2.Y, 0);
                    // Perpendicular to the next member's horizontal heading; world X is used when
                    // that heading is vertical.
                    var toward = head.Length > 1e-6 ? head.Cross(new Vec3(0, 0, 1)) : new Vec3(1, 0, 0);
                    if (!Add("elevation", toward, xIso))
                        Add("plan", new Vec3(0, 0, 1), xIso);
                }
            }
            return panels;
        }

        /// <summary>Axes for a view looking along <paramref name="toward"/>, over
        /// <paramref name="fallbackX"/> when that direction has no definite answer — a view
        /// looking straight up or down has no "up" of its own.</summary>
        static (Vec3 x, Vec3 y) Axes(Vec3 toward, Vec3 fallbackX)
        {
            var up = new Vec3(0, 0, 1);
            // World up, flattened onto the view plane, is the view's vertical when it is
            // long enough to be definite.
            var flat = up - toward * up.Dot(toward);
            // 0.3 means the view direction lies within about 17 degrees of straight up or down.
            if (flat.Length <= 0.3)
            {
                // Looking (nearly) straight up or down: take the fallback direction across
                // the view instead, or world X when that runs along the view too.
                var across = fallbackX - toward * fallbackX.Dot(toward);
                // World X with its component along the view removed; the caller has already ruled
                // out a vertical direction reaching here together with an X-aligned fallback.
                if (across.Length < 1e-6) across = new Vec3(1, 0, 0) - toward * toward.X;
                across = across.Normalized();
                return (across, toward.Cross(across).Normalized());
            }
            var x = (flat.Normalized()).Cross(toward).Normalized();
            return (x, flat.Normalized());
        }
    }
}
