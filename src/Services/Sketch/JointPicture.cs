using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.Sketch;

/// <summary>
/// The existing-joint picture composed from a <see cref="JointPictureInput"/>: three views of
/// the same scene (the isometric overview lens, an elevation looking along the secondary, and a
/// plan), stacked on one page under the title, with the kit-of-parts lines as its schedule.
/// </summary>
public static class JointPicture
{
    private const int PageWidth = 900;

    /// <summary>The page: its PNG, caption, one line per view, the schedule and the notes.</summary>
    public sealed record Pictured(byte[] Png, string Caption, IReadOnlyList<string> Views, IReadOnlyList<string> Schedule, IReadOnlyList<string> Notes);

    public static Pictured Render(JointPictureInput input)
    {
        Vec3 centre = Vec3.From(input.Centre);
        Vec3 primary = Vec3.From(input.PrimaryAlong).Normalized();
        Vec3 secondary = Vec3.From(input.SecondaryAlong).Normalized();
        Vec3 up = new Vec3(0, 0, 1);
        // The elevation looks along the secondary: across it on the page, up the page vertical.
        Vec3 across = up.Cross(secondary);
        if (across.Length < 1e-6) across = primary;
        var views = new List<(string Title, SketchView View)>
        {
            ("OVERVIEW", input.IsoView),
            ("ELEVATION (looking along the secondary)", View("elevation", centre, across.Normalized(), up, "Elevation of the joint")),
            ("PLAN", View("plan", centre, primary, up.Cross(primary).Length < 1e-6 ? across.Normalized() : up.Cross(primary).Normalized(), "Plan of the joint")),
        };
        var options = new SketchOptions { WidthPx = PageWidth - 32, MaxHeightPx = 520, Grids = false, Levels = false, LabelEachOnce = true };
        var images = views.Select(v => SketchRenderer.Render(input.Scene, v.View, options)).ToList();
        var bitmaps = images.Select(i => new Bitmap(new MemoryStream(i.Png))).ToList();
        int height = 50 + bitmaps.Sum(b => b.Height + 30) + 20 * (input.PlaneLines.Count + 1);
        using var page = new Bitmap(PageWidth, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(page))
        {
            SketchJob.Setup(g);
            g.Clear(Color.White);
            using var title = new Font("Segoe UI", 15f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var heading = new Font("Segoe UI", 12.5f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var small = new Font("Segoe UI", 11.5f, FontStyle.Regular, GraphicsUnit.Pixel);
            using var ink = new SolidBrush(Color.FromArgb(20, 20, 20));
            g.DrawString(input.Title, title, ink, 10, 12);
            int y = 50;
            for (int i = 0; i < bitmaps.Count; i++)
            {
                g.DrawString(views[i].Title, heading, ink, 16, y);
                g.DrawImage(bitmaps[i], 16, y + 22, bitmaps[i].Width, bitmaps[i].Height);
                y += bitmaps[i].Height + 30;
            }
            foreach (var line in input.PlaneLines)
            {
                g.DrawString(line, small, ink, 16, y);
                y += 20;
            }
        }
        foreach (var b in bitmaps) b.Dispose();
        string caption = input.Title + (input.PrimaryProfile.Length == 0 ? string.Empty : ": " + input.SecondaryProfile + " into " + input.PrimaryProfile);
        return new Pictured(SketchRenderer.Encode(page), caption,
            views.Select(v => v.Title + (string.IsNullOrEmpty(v.View.Description) ? string.Empty : ": " + v.View.Description)).ToList(),
            input.PlaneLines.ToList(), input.Notes.ToList());
    }

    private static SketchView View(string kind, Vec3 origin, Vec3 x, Vec3 y, string description) => new()
    {
        Kind = kind,
        Origin = origin.ToPoint(),
        AxisX = x.ToPoint(),
        AxisY = y.ToPoint(),
        Description = description,
    };
}
