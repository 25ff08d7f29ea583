using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeklaMcpServer.Services;

// Checks a surface treatment request and picks the faces of a part it covers. It also
// tells which of those faces a treatment of the same kind already covers.
//
// A fire paint film thickness (DFT) is never chosen here. It depends on the section
// factor and the critical temperature, and it comes from the engineer or the paint
// supplier.
//
// Kept apart from the Tekla calls, so the face choice and the rules that decide it are
// testable without Tekla.
internal static class SurfaceTreatmentPlanner
{
    public const string ToolName = "obdedor_add_surface_treatment";

    // The surface treatment types and colours the tool accepts.
    public static readonly string[] Types =
        ["CONCRETE_FINISH", "SPECIAL_MIX", "TILE_SURFACE", "STEEL_FINISH"];
    public static readonly string[] Colors =
        ["WHITE", "RED", "GREEN", "BLUE", "CYAN", "YELLOW", "MAGENTA"];

    // A layer, not a solid: anything thicker is refused.
    public const double MaxThickness = 500;

    // Above this many faces the request is refused, rather than building hundreds of
    // treatments.
    public const int MaxFacesPerPart = 200;

    private static readonly double AxisCos = Math.Cos(1 * Math.PI / 180);
    private const double EndDot = 0.02;      // |normal · axis| above this and the face is an end

    // A side face taller than this share of the cross-section depth is a web. A shorter
    // one is a flange tip.
    public const double WebShare = 0.40;

    // Tolerances in millimetres and in shares of an area.
    private const double SameLevelMm = 0.5;
    public const double SameFaceMm = 1.0;    // a centroid further off than this is another face
    public const double SameAreaShare = 0.01;
    public const double SameEdgeMm = 1.0;    // shape match after dropping tiny vertices

    // ---- validation -----------------------------------------------------------------

    // Turns the raw tool arguments into a checked spec. thicknessByProfile arrives as raw
    // JSON, an object of profile: thickness.
    public static Spec Validate(string? faces, double? thickness, JsonElement? thicknessByProfile,
        string? name, string? type, string? typeName, string? material, string? color,
        bool cutByFather, string? partClass)
    {
        if (string.IsNullOrWhiteSpace(faces))
            throw new ModelEditValidationException("faces is required: " + string.Join(", ", Selectors) + ".");
        var selector = ModelEditValidation.ParseEnum(faces, Selectors, "outer", "faces");

        double? flat = null;
        if (thickness.HasValue) { CheckThickness(thickness.Value, "thickness"); flat = thickness.Value; }
        var byProfile = ParseByProfile(thicknessByProfile);

        if (flat is null && byProfile.Count == 0)
            throw new ModelEditValidationException(
                "Give thickness (mm) or thicknessByProfile {profile: mm}. A fire paint thickness (DFT) depends on the section factor and the critical temperature and comes "
                + "from the engineer or the paint supplier: this tool never chooses one.");

        return new Spec(selector, flat, byProfile,
            ModelEditValidation.OptionalText(name),
            ModelEditValidation.ParseEnum(type, Types, "STEEL_FINISH", "type"),
            ModelEditValidation.OptionalText(typeName),
            ModelEditValidation.OptionalText(material),
            string.IsNullOrWhiteSpace(color) ? null : ModelEditValidation.ParseEnum(color, Colors, "WHITE", "color"),
            cutByFather,
            ModelEditValidation.OptionalText(partClass));
    }

    // A thickness must be more than 0 and at most MaxThickness mm.
    static void CheckThickness(double value, string name)
    {
        // NaN fails every comparison, so it is rejected explicitly, because otherwise it would
        // pass the range check.
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || value > MaxThickness)
            throw new ModelEditValidationException(
                string.Format(CultureInfo.InvariantCulture, "{0} must be more than 0 and at most {1} mm (got {2}).", name, MaxThickness, value));
    }

    // profile -> mm. Keys are trimmed and compared ignoring case, and a duplicate is
    // rejected.
    internal static Dictionary<string, double> ParseByProfile(JsonElement? json)
    {
        var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (json is null || json.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return map;
        var el = json.Value;
        if (el.ValueKind != JsonValueKind.Object)
            throw new ModelEditValidationException("thicknessByProfile must be an object {profile: mm}, e.g. {\"HEA300\": 1.2, \"IPE240\": 1.6}.");

        foreach (var p in el.EnumerateObject())
        {
            var key = p.Name.Trim();
            if (key.Length == 0)
                throw new ModelEditValidationException("thicknessByProfile has an empty profile name.");
            double value;
            if (p.Value.ValueKind == JsonValueKind.Number) value = p.Value.GetDouble();
            else if (p.Value.ValueKind == JsonValueKind.String
                     && double.TryParse(p.Value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) { }
            else
                throw new ModelEditValidationException("thicknessByProfile." + key + " must be a number of mm.");
            CheckThickness(value, "thicknessByProfile." + key);
            // Keys are trimmed and compared ignoring case, so "HEA300" and " hea300" count as a
            // duplicate.
            if (map.ContainsKey(key))
                throw new ModelEditValidationException("thicknessByProfile names " + key + " twice.");
            map[key] = value;
        }
        return map;
    }

    // The per-profile value wins and `thickness` is the fallback. Null when neither
    // applies.
    public static double? ThicknessFor(Spec spec, string? profile)
        => profile is not null && spec.ByProfile.TryGetValue(profile.Trim(), out var per) ? per : spec.Thickness;

    // ---- the cross-section (a beam or a column) --------------------------------------

    // Picks the faces of a beam or column. `along` is its axis and `up` the direction of
    // its web. With faces=all, an end face with a hole is left out and counted in the
    // Note.
    public static Choice Member(IReadOnlyList<Vec3[]> polygons, IReadOnlyList<Vec3[]>? holes,
        Vec3 along, Vec3 up, string selector)
    {
        var set = Faces.From(polygons, holes);
        if (set is null) return new Choice([], "the part's solid has no faces to read.");

        var all = ClassifyMember(set, along.Normalized(), up.Normalized());
        var outer = all.Where(c => c.Label != "end").Where(c => !c.Enclosed).ToList();   // drops faces enclosed by the section

        Vec3 axis = up.Normalized();
        switch (selector)
        {
            case "all":
                // With faces=all an end face is dropped only when a hole outline lies in its plane
                // and inside it; side faces are always kept, whatever holes exist.
                var full = all.Where(c => c.Label != "end" || !HasHole(c.Face.V, holes)).ToList();
                if (full.Count < all.Count)
                {
                    var skipped = all.Count - full.Count;
                    return Result(full, selector, "member") with
                    {
                        Note = $"{skipped} end face(s) with a hole (a hollow section end) left out: a treatment would span the void.",
                    };
                }
                return Result(full, selector, "member");

            case "outer":
                return Result(outer, selector, "member");

            case "top":
            case "bottom":
            {
                var direction = selector == "top" ? axis : -axis;
                // A face counts here only when its normal lies within 1 degree of the web
                // direction.
                var flanges = outer.Where(c => c.Normal.Dot(direction) > AxisCos).ToList();
                // Only the faces at the outermost level in this direction are kept. On an
                // I-section this picks the outer face of the top flange, not the inner flange
                // faces that also face up. The 0.5 mm tolerance allows for rounding.
                double level = flanges.Count == 0 ? 0 : flanges.Max(c => c.Face.O.Dot(direction));
                var owEdge = flanges.Where(c => c.Face.O.Dot(direction) >= level - SameLevelMm).ToList();
                return Result(owEdge, selector, "member");
            }

            case "flanges":
                return Result(outer.Where(c => c.Label is "flange" or "flange tip").ToList(), selector, "member");

            default: // "webs"
                return Result(outer.Where(c => c.Label == "web").ToList(), selector, "member");
        }
    }

    // Labels each face of a member. An end faces along the axis and a flange faces up or
    // down. A face that looks sideways is a web or a flange tip, told apart by its height
    // against the section depth. A slanted facet becomes whichever it faces more.
    internal static List<Classified> ClassifyMember(Faces set, Vec3 along, Vec3 up)
    {
        var side = along.Cross(up).Normalized();
        // The depth is measured only on faces that run along the axis, so a slanted or coped end
        // face does not stretch it.
        var all = set.All.Where(f => Math.Abs(set.Outward(f).Dot(along)) <= EndDot).ToList();

        // Depth of the cross-section along up (mm), needed before the faces are labelled.
        var zs = all.SelectMany(f => f.V).Select(v => v.Dot(up)).ToList();
        double depth = zs.Count == 0 ? 0 : zs.Max() - zs.Min();

        var classified = new List<Classified>();
        foreach (var f in set.All)
        {
            var outward = set.Outward(f);
            var verts = f.V;
            double ext = verts.Max(v => v.Dot(up)) - verts.Min(v => v.Dot(up));

            // When the outward normal has more than 0.02 along the axis, the face counts as an
            // end. This leaves a little room for faces that are not exactly parallel to the axis.
            if (Math.Abs(outward.Dot(along)) > EndDot)
            {
                classified.Add(new Classified(f, outward, "end", false, ext));
                continue;
            }
            double vert = Math.Abs(outward.Dot(up)), horiz = Math.Abs(outward.Dot(side));
            // A flat face is a flange. A side face counts as a web only when its extent along up
            // exceeds 40 % of the section depth. For example, in a section 300 mm deep, a side
            // face spanning more than 120 mm is a web and a 10 mm side face is a flange tip.
            string label = vert >= horiz ? "flange" : ext > WebShare * depth ? "web" : "flange tip";
            // When the normal has more than 0.2 along both up and side, the face is a slant of a
            // round or polygonal section. It is relabelled below by whichever of the two
            // directions it faces more.
            if (vert > 0.2 && horiz > 0.2) label = "facet";  // a round section's facet lies between
            classified.Add(new Classified(f, outward, label, Enclosed(set.Outers, f, outward, along, up, side), ext));
        }
        return classified.Select(c =>
            c.Label != "facet" ? c : c with
            {
                Label = Math.Abs(c.Normal.Dot(up)) >= Math.Abs(c.Normal.Dot(side))
                    ? "flange"
                    : "web",
            }).ToList();
    }

    // Whether every ray cast from just off the face, in the section plane and away from
    // it, meets the part again: a face on the inside of the section.
    internal static bool Enclosed(FaceSet set, FaceSet.Face face, Vec3 outward, Vec3 along, Vec3 up, Vec3 side)
    {
        var start = face.InnerPoint() + outward * 0.5;
        int cast = 0;
        for (int i = 0; i < 16; i++)
        {
            // The 5 degree offset keeps the rays off the exact up and side directions, where a ray
            // would graze a face edge.
            double angle = (i * 22.5 + 5) * Math.PI / 180;
            var ray = (up * Math.Cos(angle) + side * Math.Sin(angle)).Normalized();
            // Rays that lie nearly in the face plane or point back into it are skipped. If no ray
            // is cast at all, the face is treated as not enclosed.
            if (ray.Dot(outward) < 0.05) continue;
            cast++;
            // One ray that escapes the part is enough to make the face an outside face.
            if (!Hits(set, start, ray)) return false;
        }
        return cast > 0;
    }

    // Whether the ray from p along d meets one of the faces.
    internal static bool Hits(FaceSet set, Vec3 p, Vec3 d)
    {
        foreach (var f in set.Faces)
        {
            double denom = f.N.Dot(d);
            if (Math.Abs(denom) < 1e-9) continue;
            double t = f.N.Dot(f.O - p) / denom;
            // Hits at or below 0.01 mm along the ray are ignored, so the ray does not count the
            // surface it starts next to.
            if (t > SameAreaShare && f.InsidePlanar(p + d * t)) return true;
        }
        return false;
    }

    // ---- holes ----------------------------------------------------------------------

    // The polygon wound so that its normal points along `outward`, always as a copy.
    internal static Vec3[] Outwards(Vec3[] polygon, Vec3 outward)
        => SectionGeometry.Newell(polygon).Dot(outward) >= 0 ? polygon.ToArray() : Enumerable.Reverse(polygon).ToArray();

    // Whether a hole's outline lies in the plane of this face and inside it, as on the
    // open end of a hollow section.
    internal static bool HasHole(Vec3[]? outline, IReadOnlyList<Vec3[]>? holes)
    {
        if (holes is null || holes.Count == 0) return false;
        var face = new FaceSet.Face(outline);
        if (!face.Valid) return false;
        foreach (var hole in holes)
        {
            if (hole.Length < 3) continue;
            var h = new FaceSet.Face(hole);
            var centre = Centroid(hole);
            if (h.Valid && Math.Abs(h.N.Dot(face.N)) > AxisCos
                        && Math.Abs((centre - face.O).Dot(face.N)) < SameLevelMm && face.InsidePlanar(centre))
                return true;
        }
        return false;
    }

    // ---- the now-in-place check (prevention is the goal: a retry makes duplicates) ----

    // How many of these faces carry a hole.
    internal static int CountWithHoles(IEnumerable<Picked> faces, IReadOnlyList<Vec3[]>? holes)
        => faces.Count(f => HasHole(f.Polygon, holes));

    public static bool SameTreatment(Existing existing, Picked face, double thickness, Spec spec)
        => SameKind(existing, thickness, spec) && CoversSameFace(existing.Polygon, face.Polygon);

    // Trimmed text, or null when it is blank.
    private static string? Blank(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    // The same kind of treatment: a matching name when one was requested, the same type
    // and the same thickness.
    static bool SameKind(Existing existing, double thickness, Spec spec)
        => NameMatches(existing.Name, spec.Name)
           && StringComparer.OrdinalIgnoreCase.Equals(existing.Type, spec.Type)
           && Math.Abs(existing.Thickness - thickness) < SameAreaShare;

    // A requested name must match exactly. Without one, any name does.
    internal static bool NameMatches(string? existingName, string? requestedName)
    {
        var wanted = Blank(requestedName);
        // Blank names compare as null, so with a name requested, an existing treatment with no
        // name does not match.
        return wanted is null || StringComparer.Ordinal.Equals(Blank(existingName), wanted);
    }

    // An insert that failed with cutByFather is tried again without it.
    internal static bool RetryWithoutCutByFather(bool insertSucceeded, bool cutByFatherUsed)
        => !insertSucceeded && cutByFatherUsed;

    internal static string RetryNote(string faceLabel)
        => "Tekla refused it cut by the part's cuts; made without cutByFather on face "
           + faceLabel + ": check it in Tekla.";

    internal static string InsertRefusedText(bool cutByFatherUsed, bool retried)
        => cutByFatherUsed
            ? "Tekla refused the insert (Insert returned false)"
                + (retried ? ", also without cutByFather" : string.Empty)
                + ". The part carries cuts, copes or booleans: cutByFather is a likely cause."
            : "Tekla refused the insert (Insert returned false).";

    // ---- the treatment that is really there ------------------------------------------

    // The faces that no existing treatment of the same kind covers yet.
    internal static List<Picked> StillToMake(IReadOnlyList<Picked> faces, IEnumerable<Existing> existing,
        double thickness, Spec spec, IReadOnlyList<Vec3[]> partFaces, out int byShape, out int unplaced)
    {
        byShape = 0;
        unplaced = 0;
        // Only existing treatments of the same name, type and thickness are matched. Each one is
        // removed once it covers a face, so two requested faces never both count as done because
        // of a single existing treatment.
        var remaining = existing.Where(e => SameKind(e, thickness, spec)).ToList();
        var madeNow = new List<Picked>();

        foreach (var face in faces)
        {
            int i = remaining.FindIndex(e => CoversSameFace(e.Polygon, face.Polygon));
            if (i < 0) madeNow.Add(face); else remaining.RemoveAt(i);
        }
        // Some leftovers lie on none of this part's face planes. One with the shape of
        // exactly one of the part's faces may stand for a face still to make, and is
        // counted in byShape. Any other one that has the shape of a face still to make is
        // counted as unplaced.
        var unseated = new List<Existing>();
        // A leftover lying on none of the part's face planes may be a treatment that was built but
        // placed elsewhere. It stands in for a face still to make only when its shape fits exactly
        // one part face; when it fits several, it cannot say which face it stands for.
        foreach (var e in remaining.Where(e => !OnPartFacePlane(e.Polygon, partFaces)))
        {
            if (partFaces.Count(f => SameShape(e.Polygon, f)) == 1) unseated.Add(e);
            else if (madeNow.Any(f => SameShape(e.Polygon, f.Polygon))) unplaced++;
        }
        var made = new List<Picked>();
        foreach (var face in madeNow)
        {
            // Each unseated treatment stands in for at most one face. For example, two unseated
            // 100 x 200 rectangles cancel at most two matching faces still to make, and any third
            // one is still returned as made.
            int same = unseated.FindIndex(e => SameShape(e.Polygon, face.Polygon));
            if (same >= 0) { unseated.RemoveAt(same); byShape++; }
            else made.Add(face);
        }
        return made;
    }

    // Two polygons in parallel planes, of the same area within SameAreaShare, whose area
    // centroids lie within SameFaceMm of each other.
    internal static bool CoversSameFace(Vec3[] a, Vec3[] b)
    {
        if (a.Length < 3 || b.Length < 3) return false;

        var na = SectionGeometry.Newell(a);
        var nb = SectionGeometry.Newell(b);
        double areaA = na.Length / 2, areaB = nb.Length / 2;
        // Normals are compared with their signs dropped, so a face and its reversed winding still
        // count as the same face.
        if (areaA < 1e-6 || areaB < 1e-6 || Math.Abs(na.Normalized().Dot(nb.Normalized())) < 0.999)
            return false;
        // The areas must agree within 1 % of the larger one. For example, 10000 mm² and 10080 mm²
        // match, while 10000 mm² and 10200 mm² do not.
        if (Math.Abs(areaA - areaB) > SameAreaShare * Math.Max(areaA, areaB))
            return false;

        return (AreaCentroid(a) - AreaCentroid(b)).Length <= SameFaceMm;
    }

    // The same outline, wherever it lies: the same corner count, the same area and the
    // same sorted side lengths.
    internal static bool SameShape(Vec3[] a, Vec3[] b)
    {
        var ca = Simplified(a);
        var cb = Simplified(b);
        // Simplifying first keeps extra collinear or repeated vertices from making the corner
        // counts differ.
        if (ca.Length < 3 || ca.Length != cb.Length) return false;

        double areaA = SectionGeometry.Newell(ca).Length / 2;
        double areaB = SectionGeometry.Newell(cb).Length / 2;
        if (areaA < 1e-6 || areaB < 1e-6
            || Math.Abs(areaA - areaB) > SameAreaShare * Math.Max(areaA, areaB))
            return false;

        // Side lengths compared on their sorted values hold whatever the rotation or
        // winding.
        var ea = Edges(ca);
        var eb = Edges(cb);
        // Both lists are sorted and have equal length, so this compares the shortest side with the
        // shortest, and so on. Every pair must agree within 1 mm.
        for (int i = 0; i < ea.Count; i++)
            if (Math.Abs(ea[i] - eb[i]) > SameEdgeMm) return false;
        return true;
    }

    static List<double> Edges(Vec3[] polygon)
    {
        var result = new List<double>(polygon.Length);
        for (int i = 0; i < polygon.Length; i++)
            result.Add((polygon[(i + 1) % polygon.Length] - polygon[i]).Length);
        result.Sort();
        return result;
    }

    // The polygon with its collinear and repeated vertices removed.
    static Vec3[] Simplified(Vec3[] polygon)
    {
        var list = new List<Vec3>();
        foreach (var v in polygon)
            if (list.Count == 0 || (v - list[list.Count - 1]).Length > SameAreaShare) list.Add(v);
        while (list.Count > 1 && (list[0] - list[list.Count - 1]).Length <= SameAreaShare) list.RemoveAt(list.Count - 1);

        bool cut = true;
        while (cut && list.Count >= 3)
        {
            cut = false;
            for (int i = 0; i < list.Count; i++)
            {
                var prev = list[(i + list.Count - 1) % list.Count];
                var next = list[(i + 1) % list.Count];
                var a = list[i] - prev;
                var b = next - list[i];
                // A vertex where the turn is under about 1e-6 radians is removed. The scan then
                // restarts, because removing a vertex changes its neighbours.
                if (a.Length < 1e-9 || b.Length < 1e-9 || a.Cross(b).Length <= 1e-6 * a.Length * b.Length)
                {
                    list.RemoveAt(i);
                    cut = true;
                    break;
                }
            }
        }
        return list.ToArray();
    }

    // Whether the polygon lies in the plane of one of the part's faces.
    internal static bool OnPartFacePlane(Vec3[] polygon, IReadOnlyList<Vec3[]> partFaces)
    {
        if (polygon.Length < 3) return false;
        var normal = SectionGeometry.Newell(polygon);
        if (normal.Length < 1e-9) return false;
        normal = normal.Normalized();
        foreach (var face in partFaces)
        {
            if (face.Length < 3) continue;
            var faceNormal = SectionGeometry.Newell(face);
            if (faceNormal.Length < 1e-9) continue;
            faceNormal = faceNormal.Normalized();
            // The polygon counts as on the plane when every vertex lies within 1 mm of the face
            // plane, whatever its position inside that plane.
            if (Math.Abs(normal.Dot(faceNormal)) >= 0.999
                && polygon.All(v => Math.Abs((v - face[0]).Dot(faceNormal)) <= SameFaceMm))
                return true;
        }
        return false;
    }

    // ---- a plate --------------------------------------------------------------------

    // Picks the faces of a plate. The large faces parallel to its largest one are top and
    // bottom, or front and back when the plate stands upright. The rest are edges.
    public static Choice Plate(IReadOnlyList<Vec3[]> polygons, IReadOnlyList<Vec3[]>? holes, string selector)
    {
        if (selector is "flanges" or "webs")
            return new Choice([], "a plate has no flanges or webs: use faces top, bottom, outer or all.");

        var set = Faces.From(polygons, holes);
        if (set is null)
            return new Choice([], "the part's solid has no faces to read.");

        var plates = set.All.Select(f => new Classified(f, set.Outward(f), "edge", false, 0)).ToList();
        var largest = plates.OrderByDescending(c => c.Face.Area).First();
        var plateNormal = largest.Normal;
        // The plate counts as upright when its largest face's normal has almost no Z component.
        // Upright plates are labelled front and back against that normal, and lying plates top and
        // bottom by the sign of Z.
        bool vertical = Math.Abs(plateNormal.Z) < EndDot;
        var labelled = plates.Select(c =>
        {
            // A face is labelled top, bottom, front or back only when it is within 1 degree of
            // parallel to the largest face and at least a quarter of its area. Small parallel
            // faces, such as steps, stay edges.
            if (Math.Abs(c.Normal.Dot(plateNormal)) <= AxisCos || c.Face.Area < 0.25 * largest.Face.Area)
                return c;
            bool forward = vertical ? c.Normal.Dot(plateNormal) > 0 : c.Normal.Z > 0;
            return c with { Label = forward ? (vertical ? "front" : "top") : (vertical ? "back" : "bottom") };
        }).ToList();

        var chosen = selector switch
        {
            "top" => labelled.Where(c => c.Label is "top" or "front").ToList(),
            "bottom" => labelled.Where(c => c.Label is "bottom" or "back").ToList(),
            _ => labelled
        };
        return Result(chosen, selector, "plate");
    }

    // ---- any other plate-like part --------------------------------------------------

    // Any other part takes only faces=all: every face of its solid.
    public static Choice Other(IReadOnlyList<Vec3[]> polygons, IReadOnlyList<Vec3[]>? holes, string selector, string kind)
    {
        if (selector != "all")
            return new Choice([], "faces=" + selector + " needs a beam, column or contour plate; for a " + kind + " only faces=all is supported.");

        var set = Faces.From(polygons, holes);
        if (set is null)
            return new Choice([], "the part's solid has no faces to read.");

        var faces = set.All.Select(f => new Classified(f, set.Outward(f), "face", false, 0)).ToList();
        return Result(faces, selector, kind);
    }

    // ---- the final say --------------------------------------------------------------

    static Choice Result(List<Classified> chosen, string selector, string kind)
    {
        if (chosen.Count == 0)
            return new Choice([], "no face of this " + kind + " matches faces=" + selector + ".");
        // Too many faces is refused outright instead of cutting the list short.
        if (chosen.Count > MaxFacesPerPart)
            return new Choice([], string.Format(CultureInfo.InvariantCulture,
                "faces={0} gives {1} faces, more than {2} per part.", selector, chosen.Count, MaxFacesPerPart));
        return new Choice(chosen.Select(c => new Picked(
            Outwards(c.Face.V, c.Normal), c.Normal, c.Face.Area, c.Label)).ToList(), null);
    }

    // ---- small geometry helpers -----------------------------------------------------

    // Perimeter (mm), steel area (mm²) and section factor (perimeter over area, per
    // metre) of a cross-section. A hole lowers the area. Null when there is no area.
    public static (double perimeter, double steel, double factor)? SectionFactor(
        IReadOnlyList<Vec3> outer, IEnumerable<IReadOnlyList<Vec3>> holes)
    {
        if (outer.Count < 3) return null;
        double perimeter = 0;
        for (int i = 0; i < outer.Count; i++) perimeter += (outer[(i + 1) % outer.Count] - outer[i]).Length;
        double steel = SectionGeometry.Newell(outer).Length / 2
                       - holes.Where(h => h.Count >= 3).Sum(h => SectionGeometry.Newell(h).Length / 2);
        if (steel <= 1e-6 || perimeter <= 0) return null;
        // The steel area is in mm² and the perimeter in mm. Times 1000 gives the factor per metre:
        // a 1200 mm perimeter over 12000 mm² gives 100 per m.
        return (Math.Round(perimeter, 1), Math.Round(steel, 1), Math.Round(perimeter / steel * 1000, 1));
    }

    // Index of the first face whose plane is square to `along`, or -1 when there is none.
    public static int EndFace(IReadOnlyList<Vec3[]> outers, Vec3 along)
    {
        var axis = along.Normalized();
        for (int i = 0; i < outers.Count; i++)
        {
            var normal = SectionGeometry.Newell(outers[i]);
            if (normal.Length > 1e-9 && Math.Abs(normal.Normalized().Dot(axis)) > 0.99) return i;
        }
        return -1;
    }

    // Area centroid (mm) of a planar polygon. The vertex mean is used when it has no
    // area.
    static Vec3 AreaCentroid(Vec3[] polygon)
    {
        var n = SectionGeometry.Newell(polygon);
        var u = n.Normalized();
        var weighted = new Vec3(0, 0, 0);
        double area = 0;
        // Each triangle's area is signed along the polygon normal, so a concave polygon's
        // triangles cancel correctly.
        for (int i = 1; i + 1 < polygon.Length; i++)  // fan of triangles from vertex 0
        {
            var a = polygon[0];
            var area2 = ((polygon[i] - a).Cross(polygon[i + 1] - a)).Dot(u) / 2; // signed
            weighted += (a + polygon[i] + polygon[i + 1]) * (area2 / 3);
            area += area2;
        }
        return Math.Abs(area) < 1e-9 ? Centroid(polygon) : weighted * (1.0 / area);
    }

    static Vec3 Centroid(Vec3[] polygon)
    {
        double sx = 0, sy = 0, sz = 0;
        foreach (var v in polygon) { sx += v.X; sy += v.Y; sz += v.Z; }
        return new Vec3(sx / polygon.Length, sy / polygon.Length, sz / polygon.Length);
    }

    // One face the tool proposes to cover, with its outward direction settled.
    internal sealed record Picked(Vec3[] Polygon, Vec3 Normal, double Area, string Label);

    internal sealed record Choice(List<Picked> Faces, string? Problem, string? Note = null);

    // A member's face with its role in the cross-section settled.
    internal sealed record Classified(FaceSet.Face Face, Vec3 Normal, string Label, bool Enclosed, double UpExtent);

    public static readonly string[] Selectors = ["all", "outer", "top", "bottom", "flanges", "webs"];

    // The checked request. KeyParts lists every field, so a key built from it covers the
    // whole request. ByProfile holds the per-profile thicknesses and Thickness the
    // fallback.
    internal sealed record Spec(string Faces, double? Thickness,
        IReadOnlyDictionary<string, double> ByProfile, string? Name, string Type,
        string? TypeName, string? Material, string? Color, bool CutByFather, string? Class)
    {
        public IEnumerable<string> KeyParts() => new[]
        {
            Faces,
            Thickness is { } t ? t.ToString("R", CultureInfo.InvariantCulture) : null,
            string.Join(";", ByProfile.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .Select(p => p.Key + "=" + p.Value.ToString("R", CultureInfo.InvariantCulture))),
            Name, Type, TypeName, Material, Color,
            CutByFather ? "cut" : "nocut", Class,
        };
    }

    // A part's outer faces, each with its outward direction found once. A point just off
    // the face is tested against the solid, holes included.
    internal sealed class Faces
    {
        private readonly FaceSet _parity;            // is a given point inside the body?
        private readonly Dictionary<FaceSet.Face, Vec3> _outward = new();

        Faces(FaceSet outers, FaceSet parity)
        {
            Outers = outers;
            _parity = parity;
        }

        public FaceSet Outers { get; }

        public IReadOnlyList<FaceSet.Face> All => Outers.Faces;

        public static Faces? From(IReadOnlyList<Vec3[]> outers, IReadOnlyList<Vec3[]>? holes)
        {
            var set = FaceSet.From(outers);
            if (set is null) return null;
            // Holes are added only to the parity set, so a point in a void counts as outside the
            // body, while Outers keeps just the outer polygons as the faces to pick from. When the
            // combined set cannot be built, the outer faces alone decide inside and outside.
            var combined = holes is { Count: > 0 }
                ? FaceSet.From([.. outers, .. holes]) ?? set
                : set;
            return new Faces(set, combined);
        }

        // If the point half a millimetre along the normal lies inside the body, the normal
        // points in.
        public Vec3 Outward(FaceSet.Face face)
        {
            if (!_outward.TryGetValue(face, out var outward))
            {
                // The test point sits half a millimetre off the face centre along its plane
                // normal. When that point is inside the solid, the stored normal points inward and
                // is flipped, so each face's outward direction comes from the body itself rather
                // than from vertex winding.
                outward = _parity.Contains(face.InnerPoint() + face.N * 0.5) ? -face.N : face.N;
                _outward[face] = outward;
            }
            return outward;
        }
    }

    // What a treatment already built is known to be.
    internal sealed record Existing(string? Name, string? Type, double Thickness, Vec3[]? Polygon);
}
