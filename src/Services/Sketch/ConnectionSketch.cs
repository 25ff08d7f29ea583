using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.Sketch;

/// <summary>
/// The standard CONNECTION sketch: the assembled joint as the Planner built it - the members
/// as stubs, the plates at their mid-planes, the bolts at their computed positions - as the
/// fabricator sheet: the views of the joint and the PARTS schedule.
/// Every dimension is FROM FACES OR FROM THE LINE THE FABRICATOR CUTS TO: a plate's length
/// and height from its own outline, its thickness stated as such, the bolt rows measured from
/// the plate's top and bottom edges, the gauge from the plate's edges.
/// </summary>
public static class ConnectionSketch
{
    public static SketchImage Render(PlannedConnectionGeometry geometry, IReadOnlyList<ConnectionSketchMember> members, ConnectionSketchFrame frame, string title, int widthPx = 1400)
        => Render(geometry, new ConnectionSketchInput(members ?? Array.Empty<ConnectionSketchMember>(), frame, title), widthPx);

    /// <summary>Every kind of joint - the views are chosen by the joint's layout and share one scale.</summary>
    public static SketchImage Render(PlannedConnectionGeometry geometry, ConnectionSketchInput input, int widthPx = 1400)
    {
        var watch = Stopwatch.StartNew();
        var members = input.Members ?? Array.Empty<ConnectionSketchMember>();
        // A connection needs at least one plate or one bolt group, because the joint window and
        // the default frame are both built from these points.
        if (geometry.Plates.Count == 0 && geometry.BoltGroups.Count == 0)
            throw new ArgumentException("The planned connection has no plates and no bolts to draw.");

        // Frame, MainPlate and ResolveLayout are the same calls LayoutOf makes, so both always
        // agree on the layout for the same input.
        var (origin, along, up, side) = Frame(geometry, input.Frame);
        var main = MainPlate(geometry);
        var layout = ResolveLayout(input.Layout, main, along);

        var scene = BuildScene(geometry, members, main, input.BoltHints ?? Array.Empty<ConnectionSketchBoltHint>(), input.Cutouts ?? Array.Empty<ConnectionSketchCutout>());
        var ctx = new Ctx(geometry, scene, main, origin, along, up, side, input);

        // Each kind of joint has its own views, each carrying its own measures.
        var views = layout switch
        {
            "finPlate" => FinPlateViews(ctx),
            "basePlate" => BasePlateViews(ctx),
            "capPlate" => CapPlateViews(ctx),
            "splice" => SpliceViews(ctx),
            "gusset" => GussetViews(ctx),
            "hollowSplice" => HollowSpliceViews(ctx),
            _ => EndPlateViews(ctx, members),
        };

        var options = new SketchOptions
        {
            Decorations = false,
            HiddenLines = true,
            Grids = false,
            Levels = false,
            LabelEachOnce = true,
        };
        var jobs = views.Select(v =>
        {
            var job = new SketchJob(v.Scene, v.View, options);
            job.Prepare();
            return job;
        }).ToList();

        // One scale for every view. The views go in a 2 x 2 grid with the schedule in the
        // fourth cell, or stacked on the full width when that draws them more than 15% larger.
        int width = Math.Max(800, Math.Min(1600, widthPx));
        // The schedule lines are built before the layout is decided, because their wrapped height
        // feeds into the stacked scale and the grid's bottom row.
        var schedule = Schedule(geometry, members, along, up, side, layout, input.Notes ?? Array.Empty<string>(), input.BoltHints ?? Array.Empty<ConnectionSketchBoltHint>(), input.Cutouts ?? Array.Empty<ConnectionSketchCutout>());
        double tileMax = (width - 48) / 2.0;
        double stackMax = 697;
        double scale = double.MaxValue;
        foreach (var job in jobs)
        {
            var (l, t, r, b) = job.MarginPx(false);
            // One common scale must fit every view: each view's content width has to fit half the
            // page minus its margins. The height has to fit 697 px, which keeps the grid's two
            // rows inside the 1600 px page.
            scale = Math.Min(scale, (tileMax - l - r) / Math.Max(job.ContentWidthMm, 1));
            scale = Math.Min(scale, (stackMax - t - b) / Math.Max(job.ContentHeightMm, 1));
        }
        double scheduleTextWidth = width - 32;
        // The schedule is measured at the full width here because only the stacked arrangement
        // uses that width. The grid measures it again at tile width.
        int scheduleHeight = ScheduleHeight(schedule, (int)scheduleTextWidth - 8);

        int stackedHeight = 266 + scheduleHeight
            + jobs.Sum(j => { var (_, ts, _, bs) = j.MarginPx(false); return ts + bs; });
        // Stacked, all views share the 1600 px page height. 266 px covers the title, the view
        // headings and the key band, and each view also takes its margins plus 2 px. For example,
        // two views of 400 mm and 300 mm content with a 500 px schedule and 100 px of margins give
        // (1600 - 866 - 4) / 700 ≈ 1.04 px/mm before the width check.
        double stackScale = (1600 - stackedHeight - 2 * jobs.Count) / Math.Max(jobs.Sum(j => j.ContentHeightMm), 1);
        foreach (var job in jobs)
        {
            var (ls, _, rs, _) = job.MarginPx(false);
            // Stacked views span the full text width, so their width limit is the page width less
            // 32 px and their own side margins.
            stackScale = Math.Min(stackScale, (scheduleTextWidth - ls - rs) / Math.Max(job.ContentWidthMm, 1));
        }
        // The stacked arrangement is chosen only when it draws more than 15% larger than the grid.
        // For example, a grid scale of 0.40 px/mm needs a stacked scale above 0.46 to switch.
        bool stacked = stackScale > scale * 1.15;
        if (stacked) { scale = stackScale; tileMax = scheduleTextWidth; }

        int ViewHeight(SketchJob job)
        {
            var (_, top, _, bottom) = job.MarginPx(false);
            return (int)Math.Ceiling(job.ContentHeightMm * scale + top + bottom);
        }

        Rectangle[] rects;
        Rectangle box;
        int pageHeight;
        if (stacked)
        {
            // Every view under the others, the schedule on the full width under them.
            int y = 62;
            rects = new Rectangle[jobs.Count];
            for (int i = 0; i < jobs.Count; i++)
            {
                rects[i] = new Rectangle(16, y, (int)scheduleTextWidth, ViewHeight(jobs[i]));
                // Each view is followed by a 16 px gap and a 22 px heading strip for the next
                // title, which is drawn at rect.Y - 22.
                y += rects[i].Height + 16 + 22;
            }
            box = new Rectangle(16, y, (int)scheduleTextWidth, Math.Max(60, scheduleHeight));
            // 74 px at the foot is the key band. keyY below is placed from the same 74.
            pageHeight = box.Bottom + 16 + 74;
        }
        else
        {
            // The three views in a 2 x 2 grid, the schedule in the fourth cell. The bottom row
            // is as tall as the schedule needs, within a 1600 px page.
            int topH = Math.Max(ViewHeight(jobs[0]), ViewHeight(jobs[1]));
            int scheduleH = ScheduleHeight(schedule, (int)tileMax - 8);
            int bottomH = Math.Max(ViewHeight(jobs[2]), 220);
            // The bottom row grows to fit the schedule, but never past what the 1600 px page
            // leaves. For example, topH 600 leaves 1600 - 790 = 810 px, so a 900 px schedule gets
            // 810 px and is cut off with "...".
            bottomH = Math.Max(bottomH, Math.Min(scheduleH, 1600 - (62 + topH + 16 + 22 + 16 + 74)));
            rects =
            [
                new Rectangle(16, 62, (int)tileMax, topH),
                new Rectangle((int)(32 + tileMax), 62, (int)tileMax, topH),
                new Rectangle(16, 62 + topH + 16 + 22, (int)tileMax, bottomH),
            ];
            box = new Rectangle((int)(32 + tileMax), 62 + topH + 16 + 22, (int)tileMax, bottomH);
            pageHeight = 62 + topH + 16 + 22 + bottomH + 16 + 74;
        }

        var legend = new SketchLegend
        {
            WidthPx = width,
            HeightPx = pageHeight,
            PxPerMm = Math.Round(scale, 6),
            ScaleOneTo = SketchRenderer.ScaleOneTo(scale),
        };

        using var bitmap = new Bitmap(width, pageHeight, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bitmap);
        SketchJob.Setup(g);
        g.Clear(Color.White);
        using var titleFont = new Font("Segoe UI", 15f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var heading = new Font("Segoe UI", 12.5f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var small = new Font("Segoe UI", 11.5f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var ink = new SolidBrush(Color.FromArgb(20, 20, 20));
        using var rule = new Pen(Color.FromArgb(200, 200, 200), 1f);
        g.DrawString($"{input.Title}   |   1:{legend.ScaleOneTo} at 96 dpi   |   PLANNED (dry run): nothing is in the model yet",
            titleFont, ink, new RectangleF(10, 10, width - 20, 32));

        for (int i = 0; i < jobs.Count; i++)
        {
            var rect = rects[i];
            g.DrawString(views[i].Item1, heading, ink, new RectangleF(rect.X, rect.Y - 22 + 2, rect.Width + 4, 22));
            g.DrawRectangle(rule, rect.X - 4, rect.Y - 2, rect.Width + 8, rect.Height + 4);
            jobs[i].Draw(g, rect, scale, false);
            foreach (var item in jobs[i].Items)
            {
                item.View = views[i].Item1;
                legend.Items.Add(item);
            }
            var info = jobs[i].FrameInfo();
            info.Description = views[i].Item1;
            legend.Views.Add(info);
            // An omitted item is reported once per id and reason, even when several views omit it.
            legend.Omitted.AddRange(jobs[i].OmittedList.Where(o => !legend.Omitted.Any(x => x.Id == o.Id && x.Reason == o.Reason)));
            legend.Notes.AddRange(jobs[i].Notes.Select(n => $"{views[i].Item1}: {n}"));
        }

        // The parts list and the key.
        {
            var rect = box;
            g.DrawString("PARTS (planned)", heading, ink, rect.X, rect.Y - 22 + 2);
            g.DrawRectangle(rule, rect.X - 4, rect.Y - 2, rect.Width + 8, rect.Height + 4);
            float ty = rect.Y + 6;
            foreach (var ln in schedule)
            {
                // Lines that would run past the schedule box are dropped, and "..." is written in
                // their place.
                if (ty > rect.Bottom - 16) { g.DrawString("...", small, ink, rect.X + 4, ty); break; }
                var lnSize = g.MeasureString(ln, small, rect.Width - 8);
                g.DrawString(ln, small, ink, new RectangleF(rect.X + 4, ty, rect.Width - 8, lnSize.Height + 2));
                ty += lnSize.Height + 3;
            }
            int keyY = pageHeight - 74 + 14;
            using (var rule2 = new Pen(Color.FromArgb(200, 200, 200), 1f))
                g.DrawLine(rule2, 8, keyY - 8, width - 8, keyY - 8);
            SketchJob.ScaleBar(g, small, 14, keyY + 22, width, scale);
            // The bolt entry appears in the key only when the connection has bolt groups.
            legend.Key = SketchJob.Key(g, small, 260, keyY + 12, new SketchJob.KeyFlags(true, true, false, geometry.BoltGroups.Count > 0, false, false, false, true));
        }

        var png = SketchRenderer.Encode(bitmap);
        // Inserted at the front so the mid-plane caveat reads before the per-view notes and the
        // caller's notes.
        legend.Notes.Insert(0, "Plate outlines are planned on each plate's MID-PLANE; the faces lie half the thickness either side. Members are drawn as stubs around the joint.");
        legend.Notes.AddRange(input.Notes ?? Array.Empty<string>());
        legend.RenderMs = watch.ElapsedMilliseconds;
        legend.ImageBytes = png.Length;
        return new SketchImage { Png = png, Legend = legend };
    }

    /// <summary>Which layout a connection is drawn as (after the override and fallbacks) - lets the
    /// renderer ask the model for the matching facts before drawing.</summary>
    public static string LayoutOf(PlannedConnectionGeometry geometry, ConnectionSketchInput input)
        => ResolveLayout(input.Layout, MainPlate(geometry), Frame(geometry, input.Frame).Along);

    private static string ResolveLayout(string? layout, PlannedPlate? main, Vec3 along)
    {
        var known = new[] { "endPlate", "finPlate", "basePlate", "splice", "gusset", "capPlate", "hollowSplice" };
        // The requested layout is matched case-insensitively, and the canonical spelling is
        // returned so the switch in Render and the schedule text both see the exact key.
        var asked = known.FirstOrDefault(k => string.Equals(k, layout, StringComparison.OrdinalIgnoreCase));
        if (asked is not null)
            return asked;
        // Beyond the explicit override, a main plate whose normal lies within about 45° of the
        // joint axis (|cos| >= 0.7) faces along the joint, so it is drawn as an end plate.
        // Anything closer to perpendicular is treated as a fin plate. With no plate at all the
        // end-plate views are used.
        if (main is null || Math.Abs(Vec3.From(main.Normal).Normalized().Dot(along)) >= 0.7)
            return "endPlate";
        return "finPlate";
    }

    /// <summary>SIDE ELEVATION, SECTION A-A just past the plate's outer face (looking at the
    /// plate from the secondary's side) and PLAN.</summary>
    private static List<(string Title, SketchView View, SketchScene Scene)> EndPlateViews(Ctx c, IReadOnlyList<ConnectionSketchMember> members)
    {
        var origin = c.Origin; var along = c.Along; var up = c.Up; var side = c.Side;
        var main = c.Main;
        var targetAxis = side;
        var targetUp = up;
        var normal = along;

        // The section sits just past the plate's outer face.
        var sectionAt = origin + normal * 40;
        if (main is not null)
        {
            // The reach is the farthest plate corner along the normal plus half the thickness,
            // because the corners lie on the mid-plane. The section then sits 30 mm past that
            // face.
            var reach = main.Corners.Max(p => (Vec3.From(p) - origin).Dot(normal)) + main.Thickness / 2;
            sectionAt = origin + normal * (reach + 30);
        }

        var views = new List<(string, SketchView, SketchScene)>
        {
            ("SIDE ELEVATION", ViewOf("elevation", origin, Horizontal(targetUp.Cross(targetAxis), targetAxis), targetUp, "Side elevation of the joint"), c.Scene),
        };

        // The section title names the second member's role, and falls back to "secondary" when
        // fewer than two members are given.
        var secondaryName = members.Count > 1 ? members[1].Role : "secondary";
        var sectionLabel = $"SECTION A-A (looking at the plate from the {secondaryName} side)";
        var sectionView = new SketchView
        {
            Kind = "section",
            Origin = sectionAt.ToPoint(),
            AxisX = targetUp.Cross(normal).Normalized().ToPoint(),
            AxisY = targetUp.ToPoint(),
            Cut = true,
            BeyondLighter = false,
            Description = "Section A-A",
        };
        views.Add((sectionLabel, sectionView, WithDimensions(c.Scene, c.Geometry, c.Main, targetUp.Cross(normal).Normalized(), targetUp)));
        views.Add(("PLAN", PlanView(origin, normal, targetAxis), c.Scene));
        return views;
    }

    /// <summary>SECTION B-B on the fin plate's own face, SECTION A-A across the bolt line, and PLAN.</summary>
    private static List<(string Title, SketchView View, SketchScene Scene)> FinPlateViews(Ctx c)
    {
        // The plate's face points to the side of the joint the plate lies on - read off the plate itself.
        var side = c.Side;
        var along = c.Along;
        var origin = c.Origin;
        var main = c.Main;
        var plateCentre = main is null ? origin : Centroid(main.Corners);
        // The view looks from whichever side of the origin the plate's centroid lies on, so the
        // fin plate is seen from its own face.
        var toward = side * ((plateCentre - origin).Dot(side) >= 0 ? 1 : -1);
        // The cut sits 2 mm beyond the plate's outer face, so the plate itself is not cut. A
        // missing plate is given a 10 mm thickness for this offset only.
        var faceOrigin = plateCentre + toward * ((main?.Thickness ?? 10) / 2 + 2);
        var (gx, gy) = Axes(toward, along);

        var bolts = PlateBolts(c.Geometry, main);
        // Section A-A sits 1 mm past the farthest bolt along the axis. Without bolts it sits 1 mm
        // past the plate's centroid.
        var boltLineAt = origin + along * ((bolts.Count > 0 ? bolts.Max(b => (Vec3.From(b) - origin).Dot(along)) : (plateCentre - origin).Dot(along)) + 1);
        var (sx, sy) = Axes(along, -side);

        string words = Words(toward);
        var planCut = new List<PointDto> { origin.ToPoint() };
        // The chain also runs to the secondary's nearest end, where it lies within reach of the joint.
        var planParts = (c.Input.Members ?? Array.Empty<ConnectionSketchMember>()).Skip(1).SelectMany(m => new[] { m.Start, m.End })
            .OrderBy(p => (Vec3.From(p) - origin).Length).Take(1);
        // Only the secondary end nearest the origin joins the horizontal chain, and only when it
        // is within 1 m of the joint.
        planCut.AddRange(planParts.Where(p => (Vec3.From(p) - origin).Length < 1000));
        // Section B-B is drawn as cut, the nearer material removed.
        return
        [
            ($"SECTION B-B (looking at the plate from its own side, {words})", CutView(faceOrigin, gx, gy, "Section B-B: the fin plate seen square on, nearer material removed"), WithChains(c.Scene, c.Geometry, c.Main, gx, gy, new[] { origin.ToPoint() }, planCut)),
            ("SECTION A-A (across the secondary at the outer bolt line)", CutView(boltLineAt, sx, sy, "Section A-A through the bolt line"), c.Scene),
            ("PLAN", PlanView(origin, along, side), c.Scene),
        ];
    }

    /// <summary>ELEVATION, a SECTION just above the plate looking down, and SIDE ELEVATION - the
    /// standard fabrication drawing of a base plate.</summary>
    private static List<(string Title, SketchView View, SketchScene Scene)> BasePlateViews(Ctx c)
    {
        var origin = c.Origin; var along = c.Along; var up = c.Up; var side = c.Side;
        var main = c.Main;
        var (gx, gy) = Axes(side, along);

        // The elevation carries the plate's thickness and the rod's reach.
        var scene = new SketchScene { Parts = c.Scene.Parts, Bolts = c.Scene.Bolts, Welds = c.Scene.Welds, Omitted = c.Scene.Omitted };
        if (main is not null)
        {
            var thickness = main.Thickness;
            var topZ = origin;
            var underZ = origin - up * thickness;
            var chain = new List<PointDto> { topZ.ToPoint(), underZ.ToPoint() };
            var sample = PlateBolts(c.Geometry, main);
            if (sample.Count > 0)
            {
                // The rod dimensioned is the one farthest along the view's x axis. Its hint
                // supplies the offsets along the rod axis.
                var rod = sample.OrderByDescending(r => Vec3.From(r).Dot(gx)).First();
                var group = c.Geometry.BoltGroups.First(gr => gr.Positions.Contains(rod));
                var hint = (c.Input.BoltHints ?? Array.Empty<ConnectionSketchBoltHint>()).FirstOrDefault(h => h.Group == group.Name);
                if (hint is not null)
                {
                    var axis = Vec3.From(hint.Axis).Normalized();
                    chain.Add((Vec3.From(rod) + axis * hint.From).ToPoint());
                    // The rod's far end only where it reaches past a nut's height beyond the plate.
                    if (hint.To - thickness / 2 > 0.8 * group.Size + 0.5)
                        chain.Add((Vec3.From(rod) + axis * hint.To).ToPoint());
                }
            }
            scene.Dimensions.Add(new SketchDimension { Points = chain, Direction = "vertical", Side = "right" });
        }

        var (ca, cb) = Axes(up, along);
        var (ba, bb) = Axes(along, -side);
        return
        [
            ("ELEVATION", ViewOf("elevation", origin, gx, gy, "Elevation of the column base"), scene),
            ("SECTION A-A (just above the plate, looking down)", CutView(origin + up * 40, ca, cb, "Section A-A above the base plate"), WithChains(c.Scene, c.Geometry, c.Main, ca, cb, new[] { origin.ToPoint() }, new[] { origin.ToPoint() })),
            ("SIDE ELEVATION", ViewOf("elevation", origin, ba, bb, "Side elevation of the column base"), c.Scene),
        ];
    }

    /// <summary>ELEVATION, a SECTION just under the plate and SIDE ELEVATION: a cap plate's own
    /// thickness and the bolt's reach, the mirror of the base plate.</summary>
    private static List<(string Title, SketchView View, SketchScene Scene)> CapPlateViews(Ctx c)
    {
        var origin = c.Origin; var along = c.Along; var up = c.Up; var side = c.Side;
        var main = c.Main;
        var (gx, gy) = Axes(side, along);

        var scene = new SketchScene { Parts = c.Scene.Parts, Bolts = c.Scene.Bolts, Welds = c.Scene.Welds, Omitted = c.Scene.Omitted };
        if (main is not null)
        {
            var thickness = main.Thickness;
            var chain = new List<PointDto> { origin.ToPoint(), (origin + up * thickness).ToPoint() };
            // The top of the highest horizontal plate, where it stands above this one.
            var belowY = c.Geometry.Plates.Where(p => p.Corners.Count >= 3 && Math.Abs(Vec3.From(p.Normal).Normalized().Dot(up)) > 0.9)
                .Select(p => (Centroid(p.Corners) - origin).Dot(up) + p.Thickness / 2).DefaultIfEmpty(thickness).Max();
            // The 0.5 mm tolerance keeps the cap plate itself from being chained twice.
            if (belowY > thickness + 0.5)
                chain.Add((origin + up * belowY).ToPoint());
            var sample = PlateBolts(c.Geometry, main);
            if (sample.Count > 0)
            {
                var bolt = sample.OrderByDescending(r => Vec3.From(r).Dot(gx)).First();
                var group = c.Geometry.BoltGroups.First(gr => gr.Positions.Contains(bolt));
                var hint = (c.Input.BoltHints ?? Array.Empty<ConnectionSketchBoltHint>()).FirstOrDefault(h => h.Group == group.Name);
                if (hint is not null)
                {
                    var axis = Vec3.From(hint.Axis);
                    var v = axis.Normalized();
                    chain.Add((Vec3.From(bolt) + v * hint.From).ToPoint());
                    chain.Add((Vec3.From(bolt) + v * hint.To).ToPoint());
                }
            }
            scene.Dimensions.Add(new SketchDimension { Points = chain, Direction = "vertical", Side = "right" });
        }

        var (ca, cb) = Axes(-up, along);
        var (ba, bb) = Axes(along, -side);
        return
        [
            ("ELEVATION", ViewOf("elevation", origin, gx, gy, "Elevation of the column top"), scene),
            ("SECTION A-A (just below the plate, looking up)", CutView(origin - up * 40, ca, cb, "Section A-A below the cap plate"), WithChains(c.Scene, c.Geometry, c.Main, ca, cb, new[] { origin.ToPoint() }, new[] { origin.ToPoint() })),
            ("SIDE ELEVATION", ViewOf("elevation", origin, ba, bb, "Side elevation of the column top"), c.Scene),
        ];
    }

    /// <summary>Frameplate / double-plate splice: the face of each plate is its own elevation,
    /// and the section is across the second member at its first bolt set.</summary>
    private static List<(string Title, SketchView View, SketchScene Scene)> SpliceViews(Ctx c)
    {
        var origin = c.Origin; var along = c.Along; var up = c.Up; var side = c.Side;
        var geometry = c.Geometry;
        // The outermost web plate and the outermost flange plate - each is looked at square on,
        // from its own side of the connection.
        var webPlate = OutermostPlate(geometry, side, origin);
        var flangePlate = OutermostPlate(geometry, up, origin);
        var towardWeb = webPlate is not null ? side * ((Centroid(webPlate.Corners) - origin).Dot(side) >= 0 ? 1 : -1) : side;
        var towardFlange = flangePlate is not null ? up * ((Centroid(flangePlate.Corners) - origin).Dot(up) >= 0 ? 1 : -1) : up;
        var (gwX, gwY) = Axes(towardWeb, along);
        var (gfX, gfY) = Axes(towardFlange, along);

        // The second member's first bolt row is where the section lines up with.
        var rows = geometry.BoltGroups.SelectMany(b => b.Positions).Select(p => (Vec3.From(p) - origin).Dot(along)).Where(a => a > 1).ToList();
        // The section sits 1 mm past the nearest such bolt, or 30 mm from the origin when there is
        // none.
        var sectionAt = origin + along * (rows.Count > 0 ? rows.Min() + 1 : 30);
        var (sx, sy) = Axes(along, -side);

        return
        [
            ($"WEB (looking at the web plate, {Words(towardWeb)})", ViewOf("elevation", origin, gwX, gwY, "The splice's web plates square on"), WithChains(c.Scene, c.Geometry, webPlate, gwX, gwY, new[] { origin.ToPoint() }, new[] { origin.ToPoint() })),
            ($"FLANGE (looking at the outer flange plate, {Words(towardFlange)})", ViewOf("elevation", origin, gfX, gfY, "The splice's flange plates square on"), WithChains(c.Scene, c.Geometry, flangePlate, gfX, gfY, new[] { origin.ToPoint() }, new[] { origin.ToPoint() })),
            ("SECTION A-A (across the second member at its first bolt row)", CutView(sectionAt, sx, sy, "Section A-A across the splice"), c.Scene),
        ];
    }

    /// <summary>Hollow-section splice: SIDE ELEVATION, a section on the second member's end
    /// plate, and the plan - the bolts are dimensioned from the plate's edges and the axis.</summary>
    private static List<(string Title, SketchView View, SketchScene Scene)> HollowSpliceViews(Ctx c)
    {
        var origin = c.Origin; var along = c.Along; var side = c.Side;
        var endPlate = OutermostPlate(c.Geometry, along, origin) ?? c.Main;
        // The end plate's outer face along the axis. With no plate this is 30 mm, and the section
        // is placed 15 mm beyond it.
        var endAt = endPlate is null ? 30 : endPlate.Corners.Max(p => (Vec3.From(p) - origin).Dot(along)) + endPlate.Thickness / 2;
        var (gx, gy) = Axes(side, along);
        var (sx, sy) = Axes(along, side);

        return
        [
            ("SIDE ELEVATION", ViewOf("elevation", origin, gx, gy, "Side elevation of the splice"), c.Scene),
            ($"SECTION A-A (looking at the second member's end plate, {Words(along)})", CutView(origin + along * (endAt + 15), sx, sy, "Section A-A just past the second member's end plate"), WithChains(c.Scene, c.Geometry, endPlate, sx, sy, new[] { origin.ToPoint() }, new[] { origin.ToPoint() })),
            ("PLAN", PlanView(origin, along, side), c.Scene),
        ];
    }

    /// <summary>GUSSET PLATE CONNECTION: the elevation in the plane of the gusset, SECTION A-A
    /// across the brace with the primary left out, and SECTION B-B across the primary at the
    /// work point.</summary>
    private static List<(string Title, SketchView View, SketchScene Scene)> GussetViews(Ctx c)
    {
        var origin = c.Origin; var along = c.Along; var up = c.Up; var side = c.Side;
        var main = c.Main;
        var input = c.Input;
        Vec3 primaryAt = input.SectionPoint is null ? origin + up * 300 : Vec3.From(input.SectionPoint);
        Vec3 looking = input.SectionToward is null ? up : Vec3.From(input.SectionToward).Normalized();

        // The elevation's x runs the way Section A-A looks.
        var (gx, gy) = Axes(along, -side);
        // The elevation's x is flipped to point the same way Section A-A looks, so both views read
        // in one direction.
        if (gx.Dot(looking) < 0)
        {
            (gx, gy) = Axes(-along, -side);
        }
        // The primary - the first member - is left out of Section A-A.
        var primaryId = input.Members?.Select(m => string.IsNullOrEmpty(m.Id) ? m.Role : m.Id).FirstOrDefault();
        var scene = new SketchScene
        {
            Parts = c.Scene.Parts.Where(p => p.Kind != "member" || p.Id != primaryId).ToList(),
            Bolts = c.Scene.Bolts,
            Welds = c.Scene.Welds,
            Omitted = c.Scene.Omitted,
        };
        var (px, py) = Axes(looking, along);
        var (dx, dy) = Axes(side, along);
        return
        [
            ("ELEVATION (in the plane of the gusset)", ViewOf("elevation", origin, gx, gy, "The gusset in its own plane"), WithChains(c.Scene, c.Geometry, main, gx, gy, new[] { origin.ToPoint() }, new[] { origin.ToPoint() })),
            ("SECTION A-A (across the brace through the slot)", CutView(primaryAt, px, py, "Section A-A across the brace, the primary left out"), scene),
            ("SECTION B-B (across the primary at the work point)", CutView(origin, dx, dy, "Section B-B across the primary"), c.Scene),
        ];
    }

    /// <summary>The two in-plane directions of a view looking along 'toward': y is the global up
    /// where it lies across the view, x completes the frame; when 'toward' is nearly vertical
    /// the fallback direction is taken as x instead.</summary>
    private static (Vec3 X, Vec3 Y) Axes(Vec3 toward, Vec3 fallbackX)
    {
        var up = new Vec3(0, 0, 1);
        var y = toward.Normalized();
        // The global up projected onto the view plane. Above 0.3 in length (the view is within
        // about 73° of horizontal), it becomes the view's y axis.
        var x = up - y * up.Dot(y);
        if (x.Length > 0.3)
        {
            x = x.Normalized();
            // Here y is the projected up and x is up × toward, so x points to the viewer's right.
            return (x.Cross(y).Normalized(), x);
        }
        // For near-vertical views the fallback direction, projected into the plane, becomes x. If
        // that is also parallel, global X is used.
        x = fallbackX - y * y.Dot(fallbackX);
        if (x.Length < 1e-6)
            x = new Vec3(1, 0, 0) - y * y.X;
        x = x.Normalized();
        return (x, y.Cross(x).Normalized());
    }

    private static SketchView CutView(Vec3 at, Vec3 x, Vec3 y, string description)
        => new() { Kind = "section", Origin = at.ToPoint(), AxisX = x.ToPoint(), AxisY = y.ToPoint(), Cut = true, BeyondLighter = false, Description = description };

    /// <summary>The standard PLAN: on the horizontal plane, x along the beam, y across it.</summary>
    private static SketchView PlanView(Vec3 origin, Vec3 along, Vec3 side)
        => ViewOf("plan", origin, Horizontal(along, side), new Vec3(0, 0, 1).Cross(Horizontal(along, side)).Normalized(), "Plan of the joint");

    /// <summary>A view direction in words for the titles: "+Z", "+X-Y" - the global axes the
    /// view is looking along, dominant signs only.</summary>
    private static string Words(Vec3 toward)
    {
        var parts = new List<string>();
        foreach (var (v, axis) in new[] { (toward.X, "X"), (toward.Y, "Y"), (toward.Z, "Z") })
            if (Math.Abs(v) >= 0.38) parts.Add((v > 0 ? "+" : "-") + axis);
        return "seen from global " + string.Join(string.Empty, parts);
    }

    /// <summary>Among the plates whose normal is the given direction, the one farthest out along
    /// it, the larger first where two lie level - the outer plate of a splice's web or flange or
    /// a hollow splice's end plate.</summary>
    private static PlannedPlate? OutermostPlate(PlannedConnectionGeometry geometry, Vec3 normal, Vec3 origin)
    {
        var n = normal.Normalized();
        return geometry.Plates.Where(p => p.Corners.Count >= 3 && Math.Abs(Vec3.From(p.Normal).Normalized().Dot(n)) > 0.9)
            .OrderByDescending(p => Math.Round((Centroid(p.Corners) - origin).Dot(n), 0))
            .ThenByDescending(Area)
            .FirstOrDefault();
    }

    // ------------------------------------------------------------------ frame helpers

    /// <summary>origin, along (the joint's axis), up, side: the given frame, else one built on
    /// the main plate's normal.</summary>
    private static (Vec3 Origin, Vec3 Along, Vec3 Up, Vec3 Side) Frame(PlannedConnectionGeometry geometry, ConnectionSketchFrame? frame)
    {
        if (frame is not null)
        {
            var along = Vec3.From(frame.Along).Normalized();
            var up = Vec3.From(frame.Up);
            // Up is made perpendicular to the axis before use, so a given up that is not exactly
            // square to the axis still yields an orthonormal frame.
            up = (up - along * up.Dot(along)).Normalized();
            return (Vec3.From(frame.Origin), along, up, along.Cross(up).Normalized());
        }
        var main = MainPlate(geometry);
        // With no plate the frame starts at the first bolt and looks along global X.
        var origin = main is not null ? Centroid(main.Corners) : Vec3.From(geometry.BoltGroups[0].Positions[0]);
        var normal = main is not null ? Vec3.From(main.Normal).Normalized() : new Vec3(1, 0, 0);
        var fallback = new Vec3(0, 0, 1);
        var side = fallback - normal * fallback.Dot(normal);
        // When the normal is vertical, global Y projected into the plane is used instead of global
        // Z.
        if (side.Length < 1e-6)
            side = new Vec3(0, 1, 0) - normal * normal.Y;
        side = side.Normalized();
        return (origin, normal, side, normal.Cross(side).Normalized());
    }

    /// <summary>The plate whose face the connection is looked at: the one that bears the most
    /// bolts, else the largest.</summary>
    private static PlannedPlate? MainPlate(PlannedConnectionGeometry geometry)
    {
        PlannedPlate? best = null;
        double bestScore = -1;
        foreach (var plate in geometry.Plates.Where(p => p.Corners.Count >= 3))
        {
            var normal = Vec3.From(plate.Normal); var c0 = Vec3.From(plate.Corners[0]);
            // A bolt counts as on the plate when it lies within half the thickness plus 1 mm of
            // the plane through the first corner.
            var onTop = geometry.BoltGroups.SelectMany(b => b.Positions)
                .Count(p => Math.Abs((Vec3.From(p) - c0).Dot(normal)) <= plate.Thickness / 2 + 1);
            // Bolt count dominates the score, and area only decides between plates carrying the
            // same number of bolts. This holds while plate areas stay below 1e9 mm², so one extra
            // bolt always outweighs any difference in size.
            var score = onTop * 1e9 + Area(plate);
            if (score > bestScore) { bestScore = score; best = plate; }
        }
        return best;
    }

    private static List<PointDto> PlateBolts(PlannedConnectionGeometry geometry, PlannedPlate? plate)
    {
        if (plate is null || plate.Corners.Count < 3)
            return [];
        var normal = Vec3.From(plate.Normal).Normalized(); var c0 = Vec3.From(plate.Corners[0]);
        var all = geometry.BoltGroups.SelectMany(b => b.Positions).ToList();
        // A 1 mm tolerance past the faces allows for bolt positions rounded onto the plate.
        var onPlate = all.Where(p => Math.Abs((Vec3.From(p) - c0).Dot(normal)) <= plate.Thickness / 2 + 1).ToList();
        if (onPlate.Count > 0)
            return onPlate;
        // The bolts near the plate's plane that fall inside its outline.
        var u = (Vec3.From(plate.Corners[1]) - c0).Normalized();
        var v = normal.Cross(u).Normalized();
        var polygon = plate.Corners.Select(p => ((Vec3.From(p) - c0).Dot(u), (Vec3.From(p) - c0).Dot(v))).ToList();
        return all.Where(p =>
        {
            var d = Vec3.From(p) - c0;
            return Math.Abs(d.Dot(normal)) <= plate.Thickness / 2 + 60 && Inside(polygon, d.Dot(u), d.Dot(v));
        }).ToList();
    }

    private static bool Inside(List<(double X, double Y)> polygon, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var (xi, yi) = polygon[i]; var (xj, yj) = polygon[j];
            // This is the even-odd ray test. Each polygon edge crossing a horizontal ray to the
            // right of the point flips the state. Points exactly on an edge may fall either way.
            if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    private static double Area(PlannedPlate plate)
        => SectionGeometry.Newell(plate.Corners.Select(Vec3.From).ToList()).Length / 2;

    private static Vec3 Centroid(IReadOnlyList<PointDto> points)
        => points.Aggregate(new Vec3(0, 0, 0), (sum, p) => sum + Vec3.From(p)) * (1.0 / points.Count);

    private static Vec3 Horizontal(Vec3 v, Vec3 fallback)
    {
        var h = new Vec3(v.X, v.Y, 0);
        if (h.Length < 1e-6) h = new Vec3(fallback.X, fallback.Y, 0);
        return h.Length < 1e-6 ? new Vec3(1, 0, 0) : h.Normalized();
    }

    private static SketchView ViewOf(string kind, Vec3 origin, Vec3 x, Vec3 y, string description) => new()
    {
        Kind = kind,
        Origin = origin.ToPoint(),
        AxisX = x.ToPoint(),
        AxisY = y.ToPoint(),
        Description = description,
    };

    // ------------------------------------------------------------------ the scene

    private static SketchScene BuildScene(PlannedConnectionGeometry geometry, IReadOnlyList<ConnectionSketchMember> members, PlannedPlate? main,
        IReadOnlyList<ConnectionSketchBoltHint> hints, IReadOnlyList<ConnectionSketchCutout> cutouts)
    {
        var scene = new SketchScene();
        int pi = 0;
        // The cutters first, drawn as what they are: their own dashed boxes.
        int ci = 0;
        foreach (var cut in cutouts.Where(c => c.Outline.Count >= 3 && c.Thickness > 0))
        {
            ci++;
            scene.Parts.Add(new()
            {
                Id = $"cut {ci}",
                Label = ShortName(cut.Name),
                Kind = "cutter",
                Role = cut.Name,
                LabelPriority = 2,
                Faces = SketchShapes.Plate(cut.Outline.ToList(), cut.Thickness),
            });
        }
        foreach (var plate in geometry.Plates.Where(p => p.Corners.Count >= 3))
        {
            pi++;
            scene.Parts.Add(new()
            {
                Id = $"plate {pi}",
                Label = $"{ShortName(plate.Name)} PL{SketchRenderer.MmText(plate.Thickness)}",
                Kind = "plate",
                Role = plate.Name,
                Profile = $"PL{SketchRenderer.MmText(plate.Thickness)}",
                Faces = SketchShapes.Plate(plate.Corners.ToList(), plate.Thickness),
            });
        }

        // The window the view looks at: the joint and a margin of the members.
        var pts = geometry.Plates.SelectMany(p => p.Corners).Concat(geometry.BoltGroups.SelectMany(b => b.Positions)).Select(Vec3.From).ToList();
        // The window is the box around all plate corners and bolts, widened by the margin on every
        // side.
        var v0 = new Vec3(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
        var v1 = new Vec3(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
        // The margin is at least 250 mm, or 0.9 of the tallest member, so a full section depth of
        // each member shows around the joint.
        double margin = Math.Max(250, members.Select(m => m.Height).DefaultIfEmpty().Max() * 0.9);
        var lo = v0 - new Vec3(margin, margin, margin);
        var hi = v1 + new Vec3(margin, margin, margin);

        foreach (var m in members)
        {
            if (m.Height <= 0 || m.Width <= 0)
                continue;
            var a = Vec3.From(m.Start);
            var d = Vec3.From(m.End) - a;
            double t0 = 0, t1 = 1;
            // The member line is clipped to the window axis by axis, and t0 and t1 narrow with
            // each call. A member whose line misses the window is listed as omitted rather than
            // drawn.
            if (!Clip(a.X, d.X, lo.X, hi.X, ref t0, ref t1) || !Clip(a.Y, d.Y, lo.Y, hi.Y, ref t0, ref t1) || !Clip(a.Z, d.Z, lo.Z, hi.Z, ref t0, ref t1))
            {
                scene.Omitted.Add(new() { Id = m.Id, Label = m.Profile, Reason = "member does not reach the joint window" });
                continue;
            }
            var start = (a + d * t0).ToPoint();
            var end = (a + d * t1).ToPoint();
            // When no wall thickness is given, the member's flange or web thickness is used.
            // Failing those, 6% of the smaller section size is used, at least 3 mm.
            var wall = m.Wall ?? m.FlangeThickness ?? m.WebThickness ?? Math.Max(3, Math.Min(m.Height, m.Width) * 0.06);
            var faces = (m.Shape ?? "I").ToUpperInvariant() switch
            {
                "RHS" => SketchShapes.Rhs(start, end, m.Up, m.Height, m.Width, wall),
                "CHS" => SketchShapes.Tube(start, end, m.Height, wall, 32),
                _ => SketchShapes.ISection(start, end, m.Up, m.Height, m.Width,
                    m.FlangeThickness ?? Math.Max(6, m.Height * 0.06), m.WebThickness ?? Math.Max(5, m.Height * 0.035)),
            };
            scene.Parts.Add(new()
            {
                Id = string.IsNullOrEmpty(m.Id) ? m.Role : m.Id,
                Guid = m.Guid,
                Label = $"{m.Role} {m.Profile}".Trim(),
                Kind = "member",
                Role = m.Role,
                Profile = m.Profile,
                Faces = faces,
                ReferenceLine = [start, end],
            });
        }

        foreach (var group in geometry.BoltGroups)
        {
            var label = $"{group.Positions.Count} M{SketchRenderer.MmText(group.Size)}";
            var hint = hints.FirstOrDefault(h => h.Group == group.Name);
            foreach (var point in group.Positions)
            {
                var p = Vec3.From(point);
                // A hint with a real length places the bolt centred between its From and To
                // offsets along the hint axis. A zero-length hint falls back to the nearest
                // plate's normal.
                if (hint is not null && Math.Abs(hint.To - hint.From) > 0.1)
                {
                    var axis = Vec3.From(hint.Axis).Normalized();
                    scene.Bolts.Add(new()
                    {
                        GroupId = group.Name,
                        Position = (p + axis * ((hint.From + hint.To) / 2)).ToPoint(),
                        Axis = axis.ToPoint(),
                        Diameter = group.Size,
                        Length = Math.Abs(hint.To - hint.From),
                        GroupLabel = label,
                    });
                    continue;
                }
                // The bolt's axis is the normal of the plate whose plane lies closest to it. Its
                // length is that plate's thickness plus 2.2 × the diameter, or 20 mm plus 2.2 ×
                // the diameter with no plate.
                var plate = NearestPlate(geometry.Plates, p) ?? main;
                var axisIn = plate is not null ? Vec3.From(plate.Normal).Normalized() : new Vec3(1, 0, 0);
                scene.Bolts.Add(new()
                {
                    GroupId = group.Name,
                    Position = point,
                    Axis = axisIn.ToPoint(),
                    Diameter = group.Size,
                    Length = (plate?.Thickness ?? 20) + 2.2 * group.Size,
                    GroupLabel = label,
                });
            }
        }
        return scene;
    }

    private static string ShortName(string name)
    {
        // The name is cut at " (" and underscores become spaces. For example, "end_plate (left)"
        // becomes "end plate".
        var space = name.IndexOf(" (", StringComparison.Ordinal);
        return (space > 0 ? name.Substring(0, space) : name).Replace('_', ' ');
    }

    private static PlannedPlate? NearestPlate(IReadOnlyList<PlannedPlate> plates, Vec3 p)
    {
        PlannedPlate? best = null;
        double bestDistance = double.MaxValue;
        foreach (var plate in plates.Where(x => x.Corners.Count > 0))
        {
            var normal = Vec3.From(plate.Normal);
            // This is the distance from the plate's infinite plane, not from its outline, so a
            // far-off coplanar plate can win.
            var distance = Math.Abs((p - Vec3.From(plate.Corners[0])).Dot(normal));
            if (distance < bestDistance) { bestDistance = distance; best = plate; }
        }
        return best;
    }

    private static bool Clip(double origin, double dir, double lo, double hi, ref double t0, ref double t1)
    {
        // A line parallel to this axis is either wholly inside the slab or wholly outside it.
        if (Math.Abs(dir) < 1e-9)
            return origin >= lo && origin <= hi;
        var a = (lo - origin) / dir; var b = (hi - origin) / dir;
        if (a > b) (a, b) = (b, a);
        t0 = Math.Max(t0, a);
        t1 = Math.Min(t1, b);
        // The line survives only if some stretch of it remains inside all slabs checked so far.
        return t0 < t1;
    }

    /// <summary>The end-plate section: the plate's top and bottom edges with its bolts as the
    /// vertical chain, its left and right edges with the bolts as the horizontal one - from the
    /// plate's edges, so the fabricator can cut and punch it.</summary>
    private static SketchScene WithDimensions(SketchScene shared, PlannedConnectionGeometry geometry, PlannedPlate? main, Vec3 x, Vec3 y)
    {
        var scene = new SketchScene { Parts = shared.Parts, Bolts = shared.Bolts, Welds = shared.Welds, Omitted = shared.Omitted };
        if (main is null) return scene;
        var normal = Vec3.From(main.Normal);
        var c0 = Vec3.From(main.Corners[0]);
        // Only the bolts within the plate's thickness plus 1 mm are chained. A plate without any
        // keeps the scene undimensioned.
        var bolts = geometry.BoltGroups.SelectMany(b => b.Positions).Where(p => Math.Abs((Vec3.From(p) - c0).Dot(normal)) <= main.Thickness / 2 + 1).ToList();
        if (bolts.Count == 0) return scene;

        var outline = main.Corners.ToList();
        var top = outline.OrderByDescending(c => Vec3.From(c).Dot(y)).First();
        var bottom = outline.OrderBy(c => Vec3.From(c).Dot(y)).First();
        var left = outline.OrderBy(c => Vec3.From(c).Dot(x)).First();
        var right = outline.OrderByDescending(c => Vec3.From(c).Dot(x)).First();

        // Each chain runs edge, bolts, edge, so every bolt is measured from the plate's extreme
        // corners in that direction.
        scene.Dimensions.Add(new() { Points = [top, .. bolts, bottom], Direction = "vertical", Side = "right" });
        scene.Dimensions.Add(new() { Points = [left, .. bolts, right], Direction = "horizontal", Side = "bottom" });
        return scene;
    }

    /// <summary>Any view of a plate, wherever it is looked from: the plate's edges and its bolts
    /// as the vertical and horizontal chains - or, where the plate has no bolts, its corners -
    /// and the view's own extra points.</summary>
    private static SketchScene WithChains(SketchScene shared, PlannedConnectionGeometry geometry, PlannedPlate? plate, Vec3 x, Vec3 y, IReadOnlyList<PointDto> extraVertical, IReadOnlyList<PointDto> extraHorizontal)
    {
        var scene = new SketchScene { Parts = shared.Parts, Bolts = shared.Bolts, Welds = shared.Welds, Omitted = shared.Omitted };
        if (plate is null || plate.Corners.Count < 3) return scene;
        var bolts = PlateBolts(geometry, plate);
        var outline = plate.Corners.ToList();
        List<PointDto> vertical, horizontal;
        // A plate with no bolts is dimensioned by all its corners, so its shape is still measured.
        if (bolts.Count == 0)
        {
            vertical = outline.ToList();
            horizontal = outline.ToList();
        }
        else
        {
            var top = outline.OrderByDescending(c => Vec3.From(c).Dot(y)).First();
            var bottom = outline.OrderBy(c => Vec3.From(c).Dot(y)).First();
            var left = outline.OrderBy(c => Vec3.From(c).Dot(x)).First();
            var right = outline.OrderByDescending(c => Vec3.From(c).Dot(x)).First();
            vertical = [top, .. bolts, bottom];
            horizontal = [left, .. bolts, right];
        }
        vertical.AddRange(extraVertical);
        horizontal.AddRange(extraHorizontal);
        scene.Dimensions.Add(new() { Points = vertical, Direction = "vertical", Side = "right" });
        scene.Dimensions.Add(new() { Points = horizontal, Direction = "horizontal", Side = "bottom" });
        return scene;
    }

    // ------------------------------------------------------------------ legend and schedule

    /// <summary>How tall the schedule runs at the page's own font (11.5 px Segoe UI) with a 3 px
    /// gap between lines.</summary>
    private static int ScheduleHeight(IReadOnlyList<string> lines, int width)
    {
        // A 1×1 bitmap exists only to obtain a Graphics for measuring text at the page font.
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        using var font = new Font("Segoe UI", 11.5f, FontStyle.Regular, GraphicsUnit.Pixel);
        float y = 12;
        foreach (var l in lines)
            y += g.MeasureString(l, font, Math.Max(width, 50)).Height + 3;
        // 12 px above and 16 px below match the schedule box's inner spacing.
        return (int)Math.Ceiling(y + 16);
    }

    /// <summary>The part's own two dimensions in its plane, longer first: the smallest box around
    /// the outline taken along one of its own edges.</summary>
    internal static (double Long, double Short) OwnSize(IReadOnlyList<Vec3> pts, Vec3 normal)
    {
        var n = normal.Normalized();
        var best = (Long: double.MaxValue, Short: double.MaxValue);
        double bestArea = double.MaxValue;
        // Each edge direction is tried in turn as a box axis, and the smallest-area box wins. For
        // example, a 300×200 rectangle drawn rotated 30° still reports 300 × 200.
        for (int i = 0; i < pts.Count; i++)
        {
            var projected = pts[(i + 1) % pts.Count] - pts[i];
            projected -= n * projected.Dot(n);
            if (projected.Length < 1e-6) continue;
            var u = projected.Normalized();
            var w = n.Cross(u);
            double du = pts.Max(p => p.Dot(u)) - pts.Min(p => p.Dot(u));
            double dw = pts.Max(p => p.Dot(w)) - pts.Min(p => p.Dot(w));
            // The 1e-6 margin keeps the first of equal boxes, so parallel edges do not replace one
            // another.
            if (du * dw < bestArea - 1e-6)
            {
                bestArea = du * dw;
                best = (Math.Max(du, dw), Math.Min(du, dw));
            }
        }
        // An outline whose edges are all parallel to the normal, or of zero length, gives 0 × 0.
        return bestArea == double.MaxValue ? (0, 0) : best;
    }

    /// <summary>Two in-plane directions for a part, favouring the connection's own axes: the
    /// up, the axis, the side - whichever is not parallel to the normal.</summary>
    private static (Vec3 X, Vec3 Y) InPlane(Vec3 normal, Vec3 along, Vec3 up, Vec3 side)
    {
        var n = normal.Normalized();
        // The connection's up is preferred as the part's y, then its axis, then its side. Any of
        // these projecting to more than 0.3 is accepted.
        foreach (var candidate in new[] { up, along, side })
        {
            var p = candidate - n * candidate.Dot(n);
            if (p.Length > 0.3)
            {
                p = p.Normalized();
                return (p.Cross(n).Normalized(), p);
            }
        }
        var fallback = (new Vec3(1, 0, 0) - n * n.X).Normalized();
        return (fallback.Cross(n).Normalized(), fallback);
    }

    private static List<string> Schedule(PlannedConnectionGeometry geometry, IReadOnlyList<ConnectionSketchMember> members, Vec3 along, Vec3 up, Vec3 side, string layout,
        IReadOnlyList<string> notes, IReadOnlyList<ConnectionSketchBoltHint> hints, IReadOnlyList<ConnectionSketchCutout> cutouts)
    {
        var lines = new List<string>();
        foreach (var m in members)
            lines.Add($"{m.Role}: {m.Profile}{(m.Height > 0 ? $" (h {SketchRenderer.MmText(m.Height)}, b {SketchRenderer.MmText(m.Width)})" : string.Empty)}");
        foreach (var plate in geometry.Plates.Where(p => p.Corners.Count >= 3))
        {
            var n = Vec3.From(plate.Normal);
            var (gx, gy) = InPlane(n, along, up, side);
            var cs = plate.Corners.Select(Vec3.From).ToList();
            // Plate sizes are extents along the connection-aligned axes, not the minimum box, so a
            // plate set at an angle to them reads larger than OwnSize would give.
            var sizeX = cs.Max(p => p.Dot(gx)) - cs.Min(p => p.Dot(gx));
            var sizeY = cs.Max(p => p.Dot(gy)) - cs.Min(p => p.Dot(gy));
            lines.Add($"{ShortName(plate.Name)}: {SketchRenderer.MmText(sizeX)} x {SketchRenderer.MmText(sizeY)} x {SketchRenderer.MmText(plate.Thickness)} thick" + (cs.Count != 4 ? $" ({cs.Count} corners)" : string.Empty));
        }
        foreach (var group in geometry.BoltGroups.Where(b => b.Positions.Count > 0))
        {
            var hint = hints.FirstOrDefault(h => h.Group == group.Name);
            // Without a hint, the group's axis is taken from the plate nearest its first bolt,
            // else global X.
            var axis = hint is not null ? Vec3.From(hint.Axis) : Vec3.From(NearestPlate(geometry.Plates, Vec3.From(group.Positions[0]))?.Normal ?? new PointDto(1, 0, 0));
            var (gx, gy) = InPlane(axis, along, up, side);
            // Rows and columns are counted as distinct positions rounded to whole millimetres
            // along the in-plane axes.
            var rows = group.Positions.Select(p => Math.Round(Vec3.From(p).Dot(gy), 0)).Distinct().Count();
            var cols = group.Positions.Select(p => Math.Round(Vec3.From(p).Dot(gx), 0)).Distinct().Count();
            lines.Add($"{ShortName(group.Name)}: {group.Positions.Count} x M{SketchRenderer.MmText(group.Size)} ({rows} row(s) x {cols} column(s))");
        }
        lines.Add(layout switch
        {
            "finPlate" => "Section B-B: bolt rows from the plate's top and bottom edges and the secondary's top, bolt lines from the primary's face (mm).",
            "basePlate" => "Section A-A: rods dimensioned from the plate edges and the column centre; elevation: rod projection, plate and rod length below it (mm).",
            "capPlate" => "Section A-A (looking up): bolts dimensioned from the plate edges and the column centre; elevation: the head below the plate, the plate and the bolt's reach (mm).",
            "splice" => "Web and flange views: bolt rows from the plate ends and the gap centre, gauge from the plate edges and the axis (mm).",
            "gusset" => "Elevation: the gusset's corners dimensioned with the work point (mm).",
            "hollowSplice" => "Section A-A: bolts dimensioned from the end plate's edges and the member axis (mm); the bolts pass both end plates.",
            _ => "Section A-A: bolt rows and gauge dimensioned from the plate edges (mm).",
        });
        lines.AddRange(notes);
        foreach (var cut in cutouts)
        {
            var pts = cut.Outline.Select(Vec3.From).ToList();
            if (pts.Count >= 3)
            {
                // A stated size wins over the outline's own box.
                var size = cut.SizeText;
                if (!string.IsNullOrEmpty(size))
                    lines.Add($"{ShortName(cut.Name)} (cut, dashed): {size}");
                else
                {
                    var (lx, ly) = OwnSize(pts, PlannedGeometryBuilder.Normal(pts));
                    lines.Add($"{ShortName(cut.Name)} (cut, dashed): {SketchRenderer.MmText(lx)} x {SketchRenderer.MmText(ly)}");
                }
            }
        }
        // Identical lines are merged into one with a count, for example "PL 1: 200 x 300 x 15
        // thick (x2)", and keep the order of their first appearance.
        return lines.GroupBy(l => l, StringComparer.Ordinal).Select(g => g.Count() > 1 ? $"{g.Key} (x{g.Count()})" : g.Key).ToList();
    }

    private sealed record Ctx(PlannedConnectionGeometry Geometry, SketchScene Scene, PlannedPlate? Main, Vec3 Origin, Vec3 Along, Vec3 Up, Vec3 Side, ConnectionSketchInput Input);
}
