using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Dxf
{
    // ============  Geometry primitives.

    /// <summary>A polyline with per-segment bulges.</summary>
    internal sealed record GPoly(DxfVec[] V, double[] Bulges, bool Closed) : DxfGeom
    {
        /// <summary>
        /// Apply an affine map <paramref name="m"/>. A mirror (negative determinant) flips the bulge signs
        /// so that arc segments keep their shape.
        /// </summary>
        public override DxfGeom Transform(Affine2 m)
        {
            var vv = new DxfVec[V.Length];
            for (int i = 0; i < V.Length; i++)
            {
                vv[i] = m.Apply(V[i]);
            }

            // A mirror reverses the direction in which each arc segment turns. Without the sign
            // flip, a bulge of 0.5 would bow to the wrong side of its chord.
            double[] b = m.Determinant < 0 ? Bulges.Select(x => -x).ToArray() : Bulges;

            return new GPoly(vv, b, Closed);
        }

        public override Box2 Box() => DxfMath.PolylineBox(V, Bulges, Closed);

        /// <summary>True when the polyline has at least one bulged (arc) segment.</summary>
        public bool HasBulges => Bulges.Any(b => Math.Abs(b) > 1e-12);

        /// <summary>Total length, counting arc segments properly.</summary>
        public double Length()
        {
            double sum = 0;
            int n = V.Length;
            // A closed polyline with 4 vertices has 4 segments and an open one has 3. With a
            // single vertex, an open polyline has no segments, and with no vertices the sum stays
            // 0.
            int segments = Closed ? n : n - 1;

            for (int i = 0; i < segments; i++)
            {
                // When a closed polyline has n vertices, index (i + 1) % n wraps the last segment
                // back to vertex 0. Missing bulge entries count as straight segments.
                sum += DxfMath.SegmentLength(
                    V[i], V[(i + 1) % n],
                    i < Bulges.Length ? Bulges[i] : 0.0);
            }

            return sum;
        }
    }

    internal sealed record GArc(DxfVec C, double R, double StartDeg, double EndDeg, bool Full) : DxfGeom
    {
        private const double DegToRad = Math.PI / 180.0;

        public override DxfGeom Transform(Affine2 m)
        {
            DxfVec c = m.Apply(C);
            // LengthFactor scales the radius by one number, so under an unequal X/Y scale the
            // result is still a circular arc, not an ellipse.
            double r = R * m.LengthFactor;

            if (Full)
            {
                // A full circle has no endpoints to track, so only the centre and radius are
                // mapped.
                return new GArc(c, r, 0, 360, true);
            }

            // Angles follow the mapped start and end points under a general affine map.
            DxfVec ps = m.Apply(C + new DxfVec(Math.Cos(StartDeg * DegToRad), Math.Sin(StartDeg * DegToRad)) * R);
            DxfVec pe = m.Apply(C + new DxfVec(Math.Cos(EndDeg * DegToRad), Math.Sin(EndDeg * DegToRad)) * R);

            // Both angles are measured from the mapped centre and normalized, so a rotation or a
            // skew carries the endpoints correctly even when the radius only approximates the
            // mapped shape.
            double a1 = DxfMath.NormalizeDegrees(Math.Atan2(ps.Y - c.Y, ps.X - c.X) / DegToRad);
            double a2 = DxfMath.NormalizeDegrees(Math.Atan2(pe.Y - c.Y, pe.X - c.X) / DegToRad);

            // A mirror flips the sweep direction; keep the same physical arc.
            return m.Determinant < 0 ? new GArc(c, r, a2, a1, false) : new GArc(c, r, a1, a2, false);
        }

        public override Box2 Box()
        {
            Box2 b = Box2.Empty;

            if (Full)
            {
                b.Add(new DxfVec(C.X - R, C.Y - R));
                b.Add(new DxfVec(C.X + R, C.Y + R));
                return b;
            }

            // The sweep is passed instead of the end angle, so an arc that crosses 0 degrees, for
            // example from 350 to 10, stays a 20-degree arc.
            DxfMath.AddArc(ref b, C, R, StartDeg, DxfMath.SweepDegrees(StartDeg, EndDeg));
            return b;
        }
    }

    internal sealed record GText(DxfVec At, string Text, double Height, double RotationDeg) : DxfGeom
    {
        private const double DegToRad = Math.PI / 180.0;

        public override DxfGeom Transform(Affine2 m)
        {
            // The rotation is carried as a unit direction vector rather than as an added angle, so
            // mirrors and unequal scales yield the angle the text actually runs along.
            DxfVec dir = m.ApplyVector(new DxfVec(Math.Cos(RotationDeg * DegToRad), Math.Sin(RotationDeg * DegToRad)));

            return new GText(
                m.Apply(At),
                Text,
                Height * m.LengthFactor,
                DxfMath.NormalizeDegrees(Math.Atan2(dir.Y, dir.X) / DegToRad));
        }

        public override Box2 Box()
        {
            // Insertion point only: glyph widths are font-dependent and cannot be computed reliably here.
            Box2 b = Box2.Empty;
            b.Add(At);
            return b;
        }
    }

    internal sealed record GPoint(DxfVec At) : DxfGeom
    {
        public override DxfGeom Transform(Affine2 m) => new GPoint(m.Apply(At));

        public override Box2 Box()
        {
            Box2 b = Box2.Empty;
            b.Add(At);
            return b;
        }
    }

    // ============  Structure.

    /// <summary>An INSERT reference: a geometry-free entity that places a block copy.</summary>
    internal sealed class DxfInsertData
    {
        public string Block { get; set; } = string.Empty;
        public DxfVec At { get; set; }
        public double Z { get; set; }
        public double Rotation { get; set; }
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public int Columns { get; set; } = 1;
        public int Rows { get; set; } = 1;
        public double ColumnSpacing { get; set; }
        public double RowSpacing { get; set; }

        /// <summary>OCS of the inserting entity.</summary>
        public Affine2 Ocs { get; set; } = Affine2.Identity;

        /// <summary>Attribute values attached to the reference.</summary>
        public Dictionary<string, string>? Attributes { get; set; }

        /// <summary>Insertion point with the entity OCS applied; <see cref="At"/> is the raw point.</summary>
        public DxfVec Position => Ocs.Apply(At);

        /// <summary>Placement transforms of all copies of the referenced block, in model space relative to the
        /// block's own base point.</summary>
        public IEnumerable<Affine2> Placements(DxfVec basePoint)
        {
            // Column and row counts are clamped to the range 1 to 1000, so a zero or negative
            // count still yields one copy and a corrupt count can produce at most 1,000,000
            // placements.
            int cols = Math.Max(1, Math.Min(Columns, 1000));
            int rows = Math.Max(1, Math.Min(Rows, 1000));

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // Composed right to left, a block point is shifted so the block base sits at
                    // the origin, then scaled, then offset to its array cell, then rotated, then
                    // moved to the insertion point, and the entity OCS is applied last. Reordering
                    // changes where copies land, because the cell offset is rotated but not
                    // scaled.
                    Affine2 t = Ocs
                        .Compose(Affine2.Translation(At.X, At.Y))
                        .Compose(Affine2.Rotation(Rotation))
                        .Compose(Affine2.Translation(c * ColumnSpacing, r * RowSpacing))
                        .Compose(Affine2.Scale(ScaleX, ScaleY))
                        .Compose(Affine2.Translation(-basePoint.X, -basePoint.Y));

                    yield return t;
                }
            }
        }
    }

    internal sealed class DxfDimensionData
    {
        /// <summary>Name of the *D block holding the dimension graphics.</summary>
        public string Block { get; set; }

        public int Flags { get; set; }

        /// <summary>0 linear, 1 aligned, 2 angular, 3 diameter, 4 radial, 5 angular3P, 6 ordinate.</summary>
        public int Kind => Flags & 0x07;

        public DxfVec DefPoint { get; set; }
        public DxfVec? TextMid { get; set; }
        public DxfVec? P13 { get; set; }
        public DxfVec? P14 { get; set; }
        public DxfVec? P15 { get; set; }
        public DxfVec? P16 { get; set; }
        public double? Actual { get; set; }
        public string? Override { get; set; }

        /// <summary>Orientation for linear dimensions, degrees.</summary>
        public double Angle { get; set; }
    }

    internal sealed class DxfEntity
    {
        public string Type { get; set; } = string.Empty;
        public string Layer { get; set; } = "0";
        public string? Handle { get; set; }

        /// <summary>Primitive payload; null for reference types (INSERT, DIMENSION).</summary>
        public DxfGeom? Geometry { get; set; }

        public DxfInsertData? Insert { get; set; }
        public DxfDimensionData? Dimension { get; set; }
    }

    internal sealed class DxfBlock
    {
        public string Name { get; set; } = string.Empty;
        public DxfVec Base { get; set; }
        public int Flags { get; set; }
        public List<DxfEntity> Entities { get; } = new List<DxfEntity>();

        /// <summary>
        /// The prefix match also catches numbered variants such as "*Paper_Space0".
        /// </summary>
        public bool IsLayout =>
            Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) ||
            Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The match requires "*D" followed by a digit, in either case, so "*D12" matches while
        /// "*DIM" and "*D" do not.
        /// </summary>
        public bool IsDimensionGraphics =>
            Name.Length > 2 && Name[0] == '*' && (Name[1] == 'D' || Name[1] == 'd') && Name[2] >= '0' && Name[2] <= '9';
    }

    internal sealed record DxfLayer(string Name, int Color, bool Off, bool Frozen);

    /// <summary>A parsed drawing: layout entities plus every block referenced from it.</summary>
    internal sealed class DxfDocument
    {
        /// <summary>File system path the drawing was read from.</summary>
        public string Path { get; set; } = string.Empty;

        public long SizeBytes { get; set; }

        /// <summary>AutoCAD release from $ACADVER, e.g. AC1015.</summary>
        public string? Version { get; set; }

        /// <summary>$DWGCODEPAGE, e.g. ANSI_1252.</summary>
        public string? CodePage { get; set; }

        /// <summary>Encoding used to decode text; utf-8 by default.</summary>
        public string EncodingName { get; set; } = "utf-8";

        public List<DxfLayer> Layers { get; } = new List<DxfLayer>();

        /// <summary>
        /// Block names are looked up case-insensitively, so "Door" and "DOOR" resolve to the same
        /// block, and a second definition under either name collides with the first.
        /// </summary>
        public Dictionary<string, DxfBlock> Blocks { get; } = new Dictionary<string, DxfBlock>(StringComparer.OrdinalIgnoreCase);

        public List<DxfEntity> Entities { get; } = new List<DxfEntity>();

        /// <summary>Number of entities in paper space.</summary>
        public int PaperSpaceEntities { get; set; }

        // --- Header variables; null when the variable is absent from the file.

        public int? InsUnits { get; set; }

        /// <summary>$MEASUREMENT: 0 = imperial, 1 = metric. Null when the variable is absent.</summary>
        public int? Measurement { get; set; }

        // --- $EXTMIN / $EXTMAX drawing extents, when present.

        public DxfVec? ExtMin { get; set; }
        public DxfVec? ExtMax { get; set; }

        /// <summary>Source format tag; null for a native DXF.</summary>
        public string? SourceFormat { get; set; }

        /// <summary>Number of lines that did not lie in the drawing plane.</summary>
        public int LinesOutOfPlane { get; set; }

        public static string? UnitsName(int? insUnits) => insUnits switch
        {
            0 => "unitless",
            1 => "in",
            2 => "ft",
            3 => "mi",
            4 => "mm",
            5 => "cm",
            6 => "m",
            7 => "km",
            8 => "microinch",
            9 => "mil",
            10 => "yd",
            11 => "angstrom",
            12 => "nm",
            13 => "micron",
            14 => "dm",
            15 => "dam",
            16 => "hm",
            null => null,
            _ => "code " + insUnits.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };

        public static string VersionName(string? acadVer) => acadVer switch
        {
            "AC1009" => "R12",
            "AC1012" => "R13",
            "AC1014" => "R14",
            "AC1015" => "AutoCAD 2000",
            "AC1018" => "AutoCAD 2004",
            "AC1021" => "AutoCAD 2007",
            "AC1024" => "AutoCAD 2010",
            "AC1027" => "AutoCAD 2013",
            "AC1032" => "AutoCAD 2018",
            null => "unknown",
            _ => acadVer,
        };

        /// <summary>Non-fatal issues encountered while reading, surfaced to the model instead of silently dropped.</summary>
        public List<string> Notes { get; } = new List<string>();
    }
}
