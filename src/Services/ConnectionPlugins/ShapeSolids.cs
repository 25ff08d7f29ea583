/*
 * Turns a JSON solid description (box, cylinder or extrusion) into a closed prism mesh, collecting
 * validation messages instead of throwing. Parse checks the type and field names, reads sizes
 * through Positive and corner lists through Polygon and Points, and reduces each shape to a 2D
 * outline plus holes for Extrude. Extrude uses SignedArea to fix the winding, adds a bottom and
 * top vertex for every ring corner, and builds cap and wall faces. Bad values are usually replaced
 * so checking carries on, so a returned mesh can still come with problems.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// Closed solids as polygon meshes for shapes a connection box cannot be
    /// resized into (plates, cylinders, an extruded polygon with holes).
    /// Sizes are in millimetres.
    /// </summary>
    public static class ShapeSolids
    {
        /// <summary>
        /// Lists the fields of all three types together, so a field meant for another type, such as
        /// diameter on a box, is accepted and ignored rather than reported.
        /// </summary>
        public static readonly IReadOnlyList<string> SolidKeys = new[] { "type", "x", "y", "z", "diameter", "length", "facets", "outline", "holes", "depth" };

        /// <summary>
        /// One item.solid document: box {x,y,z}, cylinder {diameter, length,
        /// facets}, extrusion {outline [[x,y],...], holes [[[x,y],...]],
        /// depth}. Problems are added to the given list.
        /// </summary>
        public static Mesh? Parse(JsonElement solid, List<string> problems)
        {
            // Without a string type no shape can be chosen, so this is the only check before the
            // switch that stops parsing.
            if (solid.ValueKind != JsonValueKind.Object || !solid.TryGetProperty("type", out var shape) || shape.ValueKind != JsonValueKind.String)
            {
                problems.Add("item.solid needs type: box, cylinder or extrusion.");
                return null;
            }

            // Unknown fields only add a problem and parsing continues; the match is ordinal, so
            // "X" counts as unknown.
            foreach (var extra in solid.EnumerateObject().Where(p => !SolidKeys.Contains(p.Name, StringComparer.Ordinal)))
            {
                problems.Add($"item.solid has an unknown field {extra.Name} (known: {string.Join(", ", SolidKeys)}).");
            }

            switch (shape.GetString())
            {
                case "box":
                {
                    // Invalid sizes come back as 1 with a problem added, so the box is still built
                    // and callers must check problems, not just null.
                    var x = Positive(solid, "x", null, problems);
                    var y = Positive(solid, "y", null, problems);
                    var z = Positive(solid, "z", null, problems);
                    // A counter-clockwise rectangle centred on the origin; x = 200, y = 100 gives
                    // corners from (-100, -50) to (100, 50), extruded from z = 0 to z.
                    var outline = new List<double[]> { new[] { -x / 2, -y / 2 }, new[] { x / 2, -y / 2 }, new[] { x / 2, y / 2 }, new[] { -x / 2, y / 2 } };
                    return Extrude(outline, new List<List<double[]>>(), z, $"box {F(x)} x {F(y)} x {F(z)}");
                }

                case "cylinder":
                {
                    var diameter = Positive(solid, "diameter", null, problems);
                    var length = Positive(solid, "length", null, problems);
                    // A missing facets count defaults to 24 and the value is rounded, so 7.6
                    // becomes 8; a present but invalid value becomes 1, which then also fails the
                    // range check below and is reset to 24.
                    var facets = (int)Math.Round(Positive(solid, "facets", 24, problems));
                    if (facets is < 8 or > 64)
                    {
                        problems.Add("item.solid.facets must be 8-64.");
                        facets = 24;
                    }

                    // Corners lie on the circle of radius diameter / 2, starting at (r, 0) and
                    // stepping counter-clockwise by 2π / facets, 15° for 24 facets, so the flats
                    // sit inside the nominal diameter.
                    var circle = Enumerable.Range(0, facets).Select(i => new[] { diameter / 2 * Math.Cos(2 * Math.PI * i / facets), diameter / 2 * Math.Sin(2 * Math.PI * i / facets) }).ToList();
                    return Extrude(circle, new List<List<double[]>>(), length, $"cylinder D{F(diameter)} x {F(length)}, {facets} facets");
                }

                case "extrusion":
                {
                    var depth = Positive(solid, "depth", null, problems);
                    var outline = Polygon(solid, "outline", problems);
                    var holes = new List<List<double[]>>();
                    if (solid.TryGetProperty("holes", out var listed))
                    {
                        if (listed.ValueKind != JsonValueKind.Array)
                        {
                            problems.Add("item.solid.holes must be a list of polygons.");
                        }
                        else
                        {
                            var n = 0;
                            foreach (var hole in listed.EnumerateArray())
                            {
                                // A malformed hole is kept as an empty list, which makes the
                                // return below null.
                                holes.Add(Points(hole, $"holes[{n++}]", problems));
                            }
                        }
                    }

                    // Too many holes is reported, but they are still extruded.
                    if (holes.Count > 20)
                    {
                        problems.Add("item.solid.holes: at most 20.");
                    }

                    // Only a missing or malformed outline or hole gives null; zero-area polygons,
                    // an invalid depth replaced by 1, or excess holes still give a mesh.
                    return outline.Count < 3 || !holes.All(h => h.Count >= 3) ? null : Extrude(outline, holes, depth, $"extrusion of {outline.Count} corners, {holes.Count} hole(s), {F(depth)} deep");
                }

                default:
                    problems.Add("item.solid.type must be box, cylinder or extrusion.");
                    return null;
            }
        }

        /// <summary>
        /// A polygon at least 3 corners: [[x, y], ...]. Unclosed (first
        /// corner not repeated); the winding is whatever you type.
        /// </summary>
        private static List<double[]> Polygon(JsonElement solid, string key, List<string> problems)
        {
            // A missing key adds the problem and yields an empty list, which Parse treats as too
            // few corners.
            return !solid.TryGetProperty(key, out var points)
                ? Fail(problems, $"item.solid.{key} is required: [[x, y], ...], at least 3 corners.")
                : Points(points, key, problems);
        }

        private static List<double[]> Fail(List<string> problems, string message)
        {
            problems.Add(message);
            return new List<double[]>();
        }

        private static List<double[]> Points(JsonElement element, string what, List<string> problems)
        {
            var points = new List<double[]>();
            // Both bounds are inclusive: 3 to 200 corners.
            if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() < 3 || element.GetArrayLength() > 200)
            {
                problems.Add($"item.solid.{what} must be 3-200 corners [[x, y], ...].");
                return points;
            }

            foreach (var corner in element.EnumerateArray())
            {
                // The first malformed corner discards every corner read so far, so the caller sees
                // an empty list.
                if (corner.ValueKind != JsonValueKind.Array || corner.GetArrayLength() != 2 || corner.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Number))
                {
                    problems.Add($"item.solid.{what}: every corner is [x, y] in mm.");
                    return new List<double[]>();
                }

                points.Add(new[] { corner[0].GetDouble(), corner[1].GetDouble() });
            }

            // Collinear or repeated corners are reported, but the points are still returned.
            if (Math.Abs(SignedArea(points)) < 1e-6)
            {
                problems.Add($"item.solid.{what} encloses no area.");
            }

            return points;
        }

        private static double Positive(JsonElement solid, string key, double? fallback, List<string> problems)
        {
            // The accepted range is exclusive: above 0 and below 1e6 mm.
            if (solid.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && number is > 0 and < 1e6)
            {
                return number;
            }

            // The fallback only covers an absent key; a present but invalid value is an error even
            // when a fallback exists.
            if (fallback.HasValue && !solid.TryGetProperty(key, out _))
            {
                return fallback.Value;
            }

            problems.Add($"item.solid.{key} must be a positive number of mm.");
            // 1 mm stands in for the bad value so building can continue.
            return 1;
        }

        /// <summary>
        /// Shoelace formula, positive for counter-clockwise corners; (0,0),(1,0),(1,1),(0,1) sums 0
        /// + 1 + 1 + 0 = 2, so the area is 1.
        /// </summary>
        private static double SignedArea(List<double[]> polygon)
        {
            double sum = 0;
            for (var i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                sum += (a[0] * b[1]) - (b[0] * a[1]);
            }

            return sum / 2;
        }

        /// <summary>
        /// The closed prism over an outline with holes, depth from z = 0.
        /// Faces are the bottom and top outlines (holes listed per face in
        /// Inner, 0 bottom, 1 top) and one quad per wall edge.
        /// </summary>
        public static Mesh Extrude(List<double[]> outline, List<List<double[]>> holes, double depth, string description)
        {
            var vertices = new List<double[]>();
            var triangles = new List<int[]>();
            var inner = new Dictionary<int, List<int[]>>();

            // outline counter-clockwise and holes clockwise, whatever way
            // the caller wound them
            var outer = SignedArea(outline) > 0 ? outline : outline.AsEnumerable().Reverse().ToList();
            // Holes are forced clockwise, opposite to the outline, so the wall loop below faces
            // their walls into the hole.
            var rings = holes.Select(h => SignedArea(h) < 0 ? h : h.AsEnumerable().Reverse().ToList()).ToList();

            (int[] Bottom, int[] Top) AddRing(List<double[]> ring)
            {
                // Bottom and top corners alternate in vertices, so the bottom index of a corner is
                // always one below its top index.
                var bottom = new int[ring.Count];
                var top = new int[ring.Count];
                for (var i = 0; i < ring.Count; i++)
                {
                    bottom[i] = vertices.Count;
                    vertices.Add(new[] { ring[i][0], ring[i][1], 0.0 });
                    top[i] = vertices.Count;
                    vertices.Add(new[] { ring[i][0], ring[i][1], depth });
                }

                return (bottom, top);
            }

            var (outerBottom, outerTop) = AddRing(outer);
            var innerRings = rings.Select(AddRing).ToList();

            // The bottom cap is reversed to clockwise seen from above so it faces down (-z); it is
            // face 0, matching Inner key 0.
            triangles.Add(Enumerable.Reverse(outerBottom).ToArray());

            if (innerRings.Count > 0)
            {
                // Hole loops on the bottom are reversed for the same reason as the bottom outline.
                inner[0] = innerRings.Select(r => Enumerable.Reverse(r.Bottom).ToArray()).ToList();
            }

            // The top cap keeps the counter-clockwise order and faces +z; it is face 1, matching
            // Inner key 1.
            triangles.Add(outerTop);

            if (innerRings.Count > 0)
            {
                inner[1] = innerRings.Select(r => r.Top).ToList();
            }

            foreach (var (bottom, top) in new[] { (outerBottom, outerTop) }.Concat(innerRings))
            {
                for (var i = 0; i < bottom.Length; i++)
                {
                    var next = (i + 1) % bottom.Length;
                    // Each wall is a quad going along the bottom edge and back along the top; with
                    // the windings fixed above, it faces out of the material on both outline and
                    // hole walls.
                    triangles.Add(new[] { bottom[i], bottom[next], top[next], top[i] });
                }
            }

            return new Mesh(vertices, triangles, inner, description);
        }

        /// <summary>
        /// Invariant culture with at most three decimals, so 12.5 prints "12.5" and 100 prints
        /// "100" on any locale.
        /// </summary>
        private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Outer holds face index lists: bottom cap, top cap, then one quad per wall edge; the caps
        /// have as many indices as the outline has corners.
        /// </summary>
        public sealed record Mesh(List<double[]> Vertices, List<int[]> Outer, Dictionary<int, List<int[]>> Inner, string Description);
    }
}
