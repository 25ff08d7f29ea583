// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. Plain geometry of parts: profile sizes parsed from the profile string, the part's axis and
// coordinate system, and its cross-section outline.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    /// <summary>The sizes a profile string gives (mm): family, height, width, web and flange thickness.</summary>
    internal sealed class ProfileShape
    {
        public string Family = "B";     // I, L, U, RO (round tube), D (round bar), M (rectangular tube), B (plate / block)
        public double Height, Width, Web, Flange;

        private static readonly Regex Numbers = new Regex(@"\d+(?:[.,]\d+)?(?:/\d+)?", RegexOptions.Compiled);

        private static double Number(string text)
        {
            string[] f = text.Replace(',', '.').Split('/');
            double v = double.Parse(f[0], CultureInfo.InvariantCulture);
            return f.Length == 2 ? v / double.Parse(f[1], CultureInfo.InvariantCulture) : v;
        }

        public static ProfileShape Parse(string profile)
        {
            // a profile of the library catalog gives its own sizes
            if (Tekla.Structures.Catalogs.ProfileCatalog.Library((profile ?? string.Empty).Trim()) is Tekla.Structures.Catalogs.LibraryProfileItem item)
            {
                string code = item.ProfileItemType.ToString().Replace("PROFILE_", string.Empty);
                var parameters = item.aProfileItemParameters.OfType<Tekla.Structures.Catalogs.ProfileItemParameter>().ToList();
                double V(string symbol) => parameters.FirstOrDefault(x => x.Symbol == symbol)?.Value ?? 0;
                if ((code == "I" || code == "U" || code == "L") && V("h") > 0)
                {
                    var shape = new ProfileShape { Family = code, Height = V("h"), Width = V("b") > 0 ? V("b") : V("h") };
                    shape.Flange = V("t");
                    shape.Web = code == "L" ? V("t") : V("s");
                    return shape;
                }
            }
            string p = (profile ?? string.Empty).Trim().ToUpperInvariant();
            var n = Numbers.Matches(p).Cast<Match>().Select(m => Number(m.Value)).ToList();
            double N(int i, double fallback) => i < n.Count && n[i] > 0 ? n[i] : fallback;
            string head = new string(p.TakeWhile(char.IsLetter).ToArray());
            // imperial sizes (W12X26, HSS8X4X1/2, L4X4X1/2): inches, the weight figure of a W shape aside
            bool imperial = (head == "W" || head == "HSS" || head == "WT" || head == "HP" || head == "MC" || head == "S" || p.Contains("/"))
                && p.Contains("X") && !p.Contains("*") && n.Count > 0 && n.Max() < 50;
            if (imperial) n = n.Select(v => v * 25.4).ToList();
            var s = new ProfileShape();
            if (n.Count == 0) { s.Height = s.Width = s.Web = s.Flange = 10; return s; }
            switch (head)
            {
                case "PL": case "FL": case "FLAT": case "BL": case "PLT": case "":
                    // PL20*200: thickness and width; a bare "300*500" is width and height
                    s.Family = "B";
                    if (head == "") { s.Width = N(0, 10); s.Height = N(1, s.Width); }
                    else { s.Width = N(0, 10); s.Height = N(1, s.Width * 10); }
                    s.Web = s.Flange = s.Width;
                    break;
                case "RHS": case "SHS": case "HSS": case "RRW": case "RHSC": case "SHSC": case "TUBE": case "P":
                    s.Family = "M"; s.Height = N(0, 100);
                    s.Width = n.Count >= 3 ? N(1, s.Height) : s.Height;
                    s.Web = s.Flange = n.Count >= 3 ? N(2, 5) : N(1, 5);
                    break;
                case "CHS": case "PIPE": case "TUB": case "EO": case "PD":
                    s.Family = "RO"; s.Height = s.Width = N(0, 100); s.Web = s.Flange = N(1, 5);
                    break;
                case "D": case "RD": case "ROD": case "ROUND":
                    s.Family = "D"; s.Height = s.Width = N(0, 20); s.Web = s.Flange = s.Height / 2;
                    break;
                case "L": case "RSA": case "LP":
                    s.Family = "L"; s.Height = N(0, 100);
                    s.Width = n.Count >= 3 ? N(1, s.Height) : s.Height;
                    s.Web = s.Flange = n.Count >= 3 ? N(2, 10) : N(1, s.Height / 10);
                    break;
                case "C": case "U": case "UPN": case "UPE": case "PFC": case "UNP": case "MC":
                    s.Family = "U"; s.Height = N(0, 200);
                    s.Width = n.Count >= 2 ? N(1, s.Height / 3) : Math.Max(40, s.Height * 0.35);
                    s.Web = n.Count >= 3 ? N(2, 6) : Math.Max(4, s.Height / 30);
                    s.Flange = Math.Max(s.Web * 1.5, s.Height / 20);
                    break;
                default:
                    // I and H shapes: IPE300, HEA300, HE300B, UB406*178*54, HI400-10-15*300, W310X60 ...
                    s.Family = "I";
                    bool wide = head.StartsWith("HE", StringComparison.Ordinal) || head == "UC" || head == "H" || head == "HP";
                    s.Height = N(0, 300);
                    s.Width = head == "HI" || head == "HQ" ? N(3, s.Height / 2) : n.Count >= 2 && !head.StartsWith("W", StringComparison.Ordinal) ? N(1, s.Height / 2) : wide ? Math.Min(s.Height, 300) : s.Height / 2;
                    s.Web = head == "HI" ? N(1, 8) : Math.Max(4, s.Height / (wide ? 30 : 40));
                    s.Flange = head == "HI" ? N(2, 12) : Math.Max(5, s.Height / (wide ? 18 : 25));
                    break;
            }
            return s;
        }

        /// <summary>The area of the cross-section in mm².</summary>
        public double Area()
        {
            switch (Family)
            {
                case "I": return 2 * Width * Flange + (Height - 2 * Flange) * Web;
                case "U": return 2 * Width * Flange + (Height - 2 * Flange) * Web;
                case "L": return Web * (Height + Width - Web);
                case "M": return 2 * Web * (Height + Width) - 4 * Web * Web;
                case "RO": return Math.PI * Web * (Height - Web);
                case "D": return Math.PI * Height * Height / 4;
                default: return Height * Width;
            }
        }

        /// <summary>The outer outline of the cross-section, about its centre: (across, up) pairs.</summary>
        public List<(double Z, double Y)> Outline()
        {
            double h = Height / 2, b = Width / 2, tw = Web / 2, tf = Flange;
            switch (Family)
            {
                case "I":
                    return new List<(double, double)> { (-b, -h), (b, -h), (b, -h + tf), (tw, -h + tf), (tw, h - tf), (b, h - tf), (b, h), (-b, h), (-b, h - tf), (-tw, h - tf), (-tw, -h + tf), (-b, -h + tf) };
                case "U":
                    return new List<(double, double)> { (-b, -h), (b, -h), (b, -h + tf), (-b + Web, -h + tf), (-b + Web, h - tf), (b, h - tf), (b, h), (-b, h) };
                case "L":
                    return new List<(double, double)> { (-b, -h), (b, -h), (b, -h + Web), (-b + Web, -h + Web), (-b + Web, h), (-b, h) };
                case "RO": case "D":
                    return Enumerable.Range(0, 16).Select(i => (b * Math.Cos(i * Math.PI / 8), h * Math.Sin(i * Math.PI / 8))).ToList();
                default:
                    return new List<(double, double)> { (-b, -h), (b, -h), (b, h), (-b, h) };
            }
        }

        /// <summary>The inner outline of a tube (as many points as its outer one), or null for a section that is not hollow.</summary>
        public List<(double Z, double Y)> Hollow()
        {
            if ((Family != "M" && Family != "RO") || Web <= 0 || 2 * Web >= Math.Min(Height, Width)) return null;
            double h = Height / 2 - Web, b = Width / 2 - Web;
            return Family == "M" ? new List<(double, double)> { (-b, -h), (b, -h), (b, h), (-b, h) }
                : Enumerable.Range(0, 16).Select(i => (b * Math.Cos(i * Math.PI / 8), h * Math.Sin(i * Math.PI / 8))).ToList();
        }

        public static bool IsConcrete(string material)
        {
            string m = (material ?? string.Empty).ToUpperInvariant();
            return m.StartsWith("C", StringComparison.Ordinal) && m.Length > 1 && (char.IsDigit(m[1]) || m.Contains("CONCRETE")) || m.Contains("CONCRETE") || m.StartsWith("K", StringComparison.Ordinal) && m.Length > 1 && char.IsDigit(m[1]);
        }

        public static bool IsTimber(string material)
        {
            string m = (material ?? string.Empty).ToUpperInvariant();
            return m.StartsWith("GL", StringComparison.Ordinal) || m.Contains("TIMBER") || m.Contains("WOOD") || Regex.IsMatch(m, @"^(C|D)\d{2}$") && !m.StartsWith("C2", StringComparison.Ordinal) && !m.StartsWith("C3", StringComparison.Ordinal);
        }

        /// <summary>Density in kg/mm³ by material kind.</summary>
        public static double Density(string material) =>
            IsConcrete(material) ? 2.5e-6 : IsTimber(material) ? 0.5e-6 : 7.85e-6;
    }

    /// <summary>The axis, coordinate system and points of parts.</summary>
    internal static class PartGeometry
    {
        /// <summary>The direction across a part or bolt group axis: the global up direction (or the given one) made square to the axis.</summary>
        public static Vector Up(Vector axis, Vector reference = null)
        {
            var r = reference ?? new Vector(0, 0, 1);
            var up = Math.Abs(axis.Dot(r)) > 0.999 ? new Vector(1, 0, 0) : r;
            double d = up.Dot(axis);
            var y = new Vector(up.X - axis.X * d, up.Y - axis.Y * d, up.Z - axis.Z * d);
            y.Normalize();
            return y;
        }

        /// <summary>
        /// The "up" direction of a part turned by its rotation: at top the up direction (the global one, or the work plane's
        /// for a bolt group), front -90°, back 90°, below 180°, plus the offset, turning from up towards axis x up (as
        /// PartOrientation.RotationOffset measures it; a column at front has its web along Y, as its webAngle reads).
        /// </summary>
        public static Vector Across(Vector axis, Position position, Vector reference = null)
        {
            Vector y = Up(axis, reference);
            double angle = ((int)(position?.Rotation ?? Position.RotationEnum.FRONT) - 1) * 90.0 + (position?.RotationOffset ?? 0);
            if (Math.Abs(angle) < 1e-12) return y;
            Vector z = axis.Cross(y);
            double a = angle * Math.PI / 180;
            var r = new Vector(y.X * Math.Cos(a) + z.X * Math.Sin(a), y.Y * Math.Cos(a) + z.Y * Math.Sin(a), y.Z * Math.Cos(a) + z.Z * Math.Sin(a));
            r.Normalize();
            return r;
        }

        public static CoordinateSystem AxisSystem(Point start, Point end)
        {
            var x = new Vector(end - start);
            if (x.GetLength() < 1e-9) x = new Vector(1, 0, 0);
            x.Normalize();
            return new CoordinateSystem(new Point(start), x, Up(x));
        }

        /// <summary>The reference line: start and end of a beam, the contour of a poly beam or plate.</summary>
        public static List<Point> ReferenceLine(Part part)
        {
            switch (part)
            {
                case Beam beam: return new List<Point> { new Point(beam.StartPoint), new Point(beam.EndPoint) };
                case PolyBeam poly: return poly.Contour.ContourPoints.OfType<Point>().Select(p => new Point(p)).ToList();
                case ContourPlate plate: return plate.Contour.ContourPoints.OfType<Point>().Select(p => new Point(p)).ToList();
                default: return new List<Point>();
            }
        }

        /// <summary>The part's centre line: the reference line moved by the placement to the profile's centre.</summary>
        public static List<Point> CenterLine(Part part)
        {
            var line = ReferenceLine(part);
            if (part is ContourPlate plate && line.Count >= 3)
            {
                Vector n = Normal(line);
                double t = Thickness(plate);
                double shift = plate.Position.Depth == Position.DepthEnum.FRONT ? t / 2 : plate.Position.Depth == Position.DepthEnum.BEHIND ? -t / 2 : 0;
                shift += plate.Position.DepthOffset;
                return line.Select(p => new Point(p.X + n.X * shift, p.Y + n.Y * shift, p.Z + n.Z * shift)).ToList();
            }
            if (line.Count < 2) return line;
            if (part is Beam beam)
            {
                var x = new Vector(beam.EndPoint - beam.StartPoint);
                if (x.GetLength() > 1e-9) x.Normalize();
                line[0] = line[0] + x * beam.StartPointOffset.Dx;
                line[1] = line[1] + x * beam.EndPointOffset.Dx;
                // a cut plane across the beam takes off the end beyond it; a fitting puts the nearer end on its plane,
                // shortening or lengthening the beam
                foreach (var (plane, fits) in EndPlanes(beam))
                {
                    Vector n = plane.AxisX.Cross(plane.AxisY);
                    double da = n.Dot(new Vector(line[0] - plane.Origin)), db = n.Dot(new Vector(line[1] - plane.Origin));
                    if (fits ? Math.Abs(da - db) < 1e-9 : da * db >= 0) continue;
                    double t = da / (da - db);
                    Point at = line[0] + (line[1] - line[0]) * t;
                    if (t < 0.5) line[0] = at; else line[1] = at;
                }
            }
            var result = new List<Point>();
            for (int i = 0; i < line.Count; i++)
            {
                Point a = i + 1 < line.Count ? line[i] : line[i - 1], b = i + 1 < line.Count ? line[i + 1] : line[i];
                var (y, z) = Section(part, a, b);
                Point p = line[i];
                result.Add(new Point(p.X + y.X + z.X, p.Y + y.Y + z.Y, p.Z + y.Z + z.Z));
            }
            return result;
        }

        // The shift of the profile's centre from the reference line, as the up part and the across part.
        private static (Vector Up, Vector Across) Section(Part part, Point a, Point b)
        {
            var x = new Vector(b - a);
            if (x.GetLength() < 1e-9) x = new Vector(1, 0, 0);
            x.Normalize();
            Vector y = Across(x, part.Position);
            Vector z = x.Cross(y);
            ProfileShape s = ProfileShape.Parse(part.Profile.ProfileString);
            double dy = part.Position.Depth == Position.DepthEnum.FRONT ? s.Height / 2 : part.Position.Depth == Position.DepthEnum.BEHIND ? -s.Height / 2 : 0;
            double dz = part.Position.Plane == Position.PlaneEnum.LEFT ? s.Width / 2 : part.Position.Plane == Position.PlaneEnum.RIGHT ? -s.Width / 2 : 0;
            dy += part.Position.DepthOffset;
            dz += part.Position.PlaneOffset;
            return (y * dy, z * dz);
        }

        private static IEnumerable<(Plane Plane, bool Fits)> EndPlanes(Beam beam)
        {
            int id = beam.Identifier?.ID ?? 0;
            if (id == 0) return Enumerable.Empty<(Plane, bool)>();
            string father = "Father@=" + id.ToString(CultureInfo.InvariantCulture);
            return ModelStore.WithLine(typeof(Fitting), l => l == father).Concat(ModelStore.WithLine(typeof(CutPlane), l => l == father))
                .Select(i => ModelStore.Get(i, 1)).Select(o => { o?.ToGlobal(); return o; })
                .Select(o => o is Fitting f ? (f.Plane, true) : ((o as CutPlane)?.Plane, false)).Where(p => p.Item1 != null).ToList();
        }

        public static CoordinateSystem PartSystem(Part part)
        {
            var line = CenterLine(part);
            if (part is ContourPlate && line.Count >= 3)
            {
                Vector n = Normal(line);
                var x = new Vector(line[1] - line[0]);
                x.Normalize();
                return new CoordinateSystem(line[0], x, n.Cross(x));
            }
            if (line.Count < 2) return new CoordinateSystem();
            var axis = new Vector(line[1] - line[0]);
            if (axis.GetLength() < 1e-9) axis = new Vector(1, 0, 0);
            axis.Normalize();
            return new CoordinateSystem(line[0], axis, Across(axis, part.Position));
        }

        /// <summary>The normal of a polygon (Newell's method).</summary>
        public static Vector Normal(IList<Point> points)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < points.Count; i++)
            {
                Point a = points[i], b = points[(i + 1) % points.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            var n = new Vector(x, y, z);
            if (n.GetLength() < 1e-12) return new Vector(0, 0, 1);
            n.Normalize();
            return n;
        }

        public static double Thickness(Part plate)
        {
            ProfileShape s = ProfileShape.Parse(plate.Profile.ProfileString);
            return s.Family == "B" ? s.Width : Math.Min(s.Height, s.Width);
        }

        /// <summary>The points an object is placed by, for boxes and searches.</summary>
        public static List<Point> PointsOf(ModelObject obj)
        {
            switch (obj)
            {
                case Part part:
                    Solid solid = part.GetSolid();
                    return solid.IsValid() ? new List<Point> { solid.MinimumPoint, solid.MaximumPoint } : ReferenceLine(part);
                case BoltGroup bolts: return bolts.BoltPositions.OfType<Point>().ToList();
                case Grid grid: return new List<Point> { grid.Origin };
                case Detail detail: return new List<Point> { detail.GetReferencePoint() };
                default: return new List<Point>();
            }
        }
    }
}
