using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Tekla.Structures.Drawing;
using TSD = Tekla.Structures.Drawing;

namespace TeklaMcpServer.Structure
{
    // ── Grid extraction data ─────────────────────────────────────────────
    public sealed class GridLineInfo
    {
        public string Label { get; set; } = string.Empty; // exact as drawn — "A"/"1", or "CL"
        public double Nx { get; set; }
        public double Ny { get; set; }
        public double D { get; set; }    // offset along the family normal
        public string Grid { get; set; } // resolved grid id; may be null
    }

    public sealed class GridFamily
    {
        public double Nx { get; set; }                           // unit normal
        public double Ny { get; set; }
        public List<(string Label, double Pos)> Lines { get; } = new();

        // true when every label's last letter-or-digit is a letter
        public bool Lettered => Lines.Count > 0 && Lines.All(l =>
        {
            // A label with no letter or digit yields '\0', which is not a letter, so one such
            // label makes the family not lettered. An empty family is also not lettered.
            char c = l.Label.LastOrDefault(char.IsLetterOrDigit);
            return char.IsLetter(c);
        });

        // "x" or "y" when the lines run along that axis, otherwise "angle <signed deg>".
        public string LinesRun
        {
            get
            {
                // 0.9998 lets a normal lie about 1.1° off an axis and still count as axis-aligned.
                // A normal near ±y means the lines run along x.
                if (Math.Abs(Ny) > 0.9998) return "x";
                if (Math.Abs(Nx) > 0.9998) return "y";
                // This is the direction (-Ny, Nx), the normal turned a quarter turn. For example,
                // Nx=0.5 and Ny=-0.866 give "angle 30".
                double deg = Math.Atan2(Nx, -Ny) * 180.0 / Math.PI;
                return "angle " + deg.ToString("0", CultureInfo.InvariantCulture);
            }
        }

        // consecutive gaps between the family's lines along its normal
        public List<double> Spacings()
        {
            var g = new List<double>();
            // The gaps are signed and are positive only when Lines is ordered by ascending D. They
            // are rounded to 0.1. For example, D values 0, 6000 and 12500 give 6000 and 6500.
            // Fewer than two lines give an empty list.
            for (int i = 1; i < Lines.Count; i++) g.Add(Math.Round(Lines[i].Pos - Lines[i - 1].Pos, 1));
            return g;
        }
    }

    public sealed class GridSpot
    {
        public string LabelA { get; set; }
        public double OffsetA { get; set; }     // along family A's normal
        public string LabelB { get; set; }
        public double OffsetB { get; set; }
        public bool AtIntersection { get; set; }
        public bool Outside { get; set; }       // intersection outside the clustered set
        public string Text { get; set; }        // resolved grid-id text
        public int Grid { get; set; }           // grid number
        public bool Radial { get; set; }        // labelled from a radial grid
    }

    // ── Radial (cylindrical) grid ────────────────────────────────────────
    // A radial grid is its centre, its rings (arcs) and its lines fanning
    // out from that centre.

    public sealed record RadialArcInfo(string Label, double Radius, double StartAngle, double Sweep);

    public sealed record RadialLineInfo(string Label, double Angle, bool TwoSided);

    public sealed record RadialGridInfo(
        double Cx, double Cy,
        IReadOnlyList<RadialArcInfo> Arcs,
        IReadOnlyList<RadialLineInfo> Lines);
}
