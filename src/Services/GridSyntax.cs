using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Turning what the wire sends about a grid into the numbers Tekla mutates. A grid's lines
    /// are given the way it is typed - running dimensions such as "0 4*6000", one label per line -
    /// and the results are referred to the way Tekla names them, by label.
    ///
    /// Each value in an X or Y dimension string is the spacing from the previous line, and the
    /// positions that come out are measured from the origin: "0 4*6000" puts its last line at +24000.
    /// </summary>
    public static class GridSyntax
    {
        /// <summary>
        /// The grid to insert: its coordinates and labels as given. A turned grid is inserted in its own
        /// turned plane, where its origin is that plane's origin.
        /// </summary>
        public static Tekla.Structures.Model.Grid ToGrid(GridSpec spec) => new Tekla.Structures.Model.Grid
        {
            Origin = spec.RotationDegrees is null
                ? new Tekla.Structures.Geometry3d.Point(spec.Origin.X, spec.Origin.Y, spec.Origin.Z)
                : new Tekla.Structures.Geometry3d.Point(0, 0, 0),
            CoordinateX = spec.CoordinateX,
            CoordinateY = spec.CoordinateY,
            CoordinateZ = spec.CoordinateZ,
            LabelX = spec.LabelX,
            LabelY = spec.LabelY,
            LabelZ = spec.LabelZ,
        };

        /// <summary>Most lines one axis may carry: an interactive model never has close to this,
        /// and it bounds the work a malformed dimension string can cause.</summary>
        public const int MaxLinesPerAxis = 200;

        /// <summary>Largest repeat count accepted in "N*distance".</summary>
        public const int MaxRepeat = 200;

        /// <summary>The lines along one axis, in model millimetres, for one plan axis.
        /// Running dimensions accumulate from the origin; Z values are returned as given.</summary>
        public static List<double> Positions(string text, string axis)
        {
            var spacings = Expand(text, "coordinate" + axis);
            if (spacings.Count == 0) throw new ModelEditValidationException($"coordinate{axis} must contain at least one value.");

            if (axis == "Z") return spacings;
            var positions = new List<double>(spacings.Count);
            double position = 0.0;
            foreach (var spacing in spacings)
            {
                position += spacing;
                ModelEditValidation.RequireFinite(position, $"coordinate{axis} running total");
                positions.Add(position);
            }
            return positions;
        }

        /// <summary>"0 4*6000 500" -> [0, 6000, 6000, 6000, 6000, 500]: numbers with optional
        /// "count*" repeat, whitespace-separated. One form, so no input is accepted that someone
        /// might be relying on meaning something else.</summary>
        public static List<double> Expand(string text, string name)
        {
            var tokens = (text ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new List<double>();
            foreach (var token in tokens)
            {
                if (token.IndexOf(',') >= 0) throw new ModelEditValidationException($"{name}: '{token}' contains a comma. Separate values with spaces and use '.' for decimals, e.g. \"0 4*6000\".");

                var repeat = token.IndexOf('*');
                int count = 1;
                string number = token;
                if (repeat >= 0)
                {
                    if (!int.TryParse(token.Substring(0, repeat), NumberStyles.None, CultureInfo.InvariantCulture, out count) || count < 1 || count > MaxRepeat)
                        throw new ModelEditValidationException($"{name}: '{token}' is not valid repeat syntax. Use count*value with a whole count from 1 to {MaxRepeat}, e.g. 4*6000.");
                    number = token.Substring(repeat + 1);
                }

                if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    throw new ModelEditValidationException($"{name}: '{token}' is not a number or count*number.");
                ModelEditValidation.RequireFinite(value, name);
                for (int i = 0; i < count; i++)
                {
                    values.Add(value);
                    if (values.Count > MaxLinesPerAxis) throw new ModelEditValidationException($"{name} expands to more than {MaxLinesPerAxis} lines.");
                }
            }
            return values;
        }

        /// <summary>Labels are space-separated, one per line, unique regardless of case, and never
        /// carry a slash: a slash separates labels in a grid reference ("A/1").</summary>
        public static List<string> Labels(string text, int expected, string name)
        {
            var labels = (text ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (labels.Count != expected)
            {
                throw new ModelEditValidationException($"{name} has {labels.Count} label(s) but the coordinates define {expected} line(s); give one label per line, " +
                    "separated by spaces.");
            }
            var duplicate = labels.GroupBy(l => l, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
                throw new ModelEditValidationException($"{name} repeats the label '{duplicate.Key}'; grid references would be ambiguous.");
            foreach (var label in labels)
                if (label.IndexOf('/') >= 0) throw new ModelEditValidationException($"{name}: label '{label}' contains '/', which separates labels in grid references like A/1.");
            return labels;
        }

        /// <summary>
        /// One reported line per planned gridline, with the origin added back so the reported line
        /// sits where the request asked for it. Level positions are global Z.
        /// </summary>
        public static List<GridLineDto> PlannedLines(
            PointDto origin,
            List<double> xs, List<string> xLabels,
            List<double> ys, List<string> yLabels,
            List<double> zs, List<string> zLabels)
        {
            var lines = new List<GridLineDto>(xs.Count + ys.Count + zs.Count);
            lines.AddRange(xs.Select((x, i) => new GridLineDto(Label: xLabels[i], Direction: "x-line", Position: origin.X + x)));
            lines.AddRange(ys.Select((y, i) => new GridLineDto(Label: yLabels[i], Direction: "y-line", Position: origin.Y + y)));
            lines.AddRange(zs.Select((z, i) => new GridLineDto(Label: zLabels[i], Direction: "level", Position: origin.Z + z)));
            return lines;
        }

        /// <summary>
        /// Straight lines over the planned grid, for resolving a grid reference in this plan
        /// rather than in the model: parts being planned have not been created yet, so a grid
        /// there must name a line the same plan describes.
        /// </summary>
        public static List<Structure.GridLineInfo> PlanLines(System.Collections.Generic.IEnumerable<GridLineDto> planned)
        {
            // A line that carries its own point and direction is crossed as that line, so a
            // rotated grid resolves where its lines really are.
            var lines = new List<Structure.GridLineInfo>();
            foreach (var line in planned)
            {
                if (line.Through is PointDto at && line.Along is VectorDto along
                    && (Math.Abs(along.X) > 1e-12 || Math.Abs(along.Y) > 1e-12))
                {
                    lines.Add(new Structure.GridLineInfo
                    {
                        Label = line.Label,
                        Nx = -along.Y, Ny = along.X, // normal to the direction along the line
                        D = -along.Y * at.X + along.X * at.Y,
                    });
                    continue;
                }

                if (line.Position is double position && (line.Direction == "x-line" || line.Direction == "y-line"))
                {
                    var xLine = line.Direction == "x-line";
                    lines.Add(new Structure.GridLineInfo { Label = line.Label, Nx = xLine ? 1 : 0, Ny = xLine ? 0 : 1, D = position });
                }
            }
            return lines;
        }

        /// <summary>Exactly one horizontal form (x/y, grid or frame) and exactly one height
        /// (z, level, or a level ending grid: "B/5 +4.000").</summary>
        public static void ValidateLocation(LocationDto location, string name)
        {
            if (location == null) throw new ModelEditValidationException($"{name} is required: give {{x, y, z}} or {{grid: \"A/1\", z}}.");

            // Any key a location does not recognise lands here, so name the culprit and describe
            // what a point is.
            var extra = location.UnknownKeys;
            if (extra != null && extra.Count > 0)
            {
                throw new ModelEditValidationException(
                    $"{name}: unknown key(s) {string.Join(", ", extra.Keys.Select(k => "'" + k + "'"))}. " +
                    $"A point is a flat object: {{x, y, z}}, {{grid: \"A/1\", z | level}} or {{frame: {{part, from, along, up, side}}}}, " +
                    $"with optional dx, dy, dz - e.g. {{\"x\": 1000, \"y\": 0, \"z\": 3000}}.");
            }

            var frame = location.Frame;
            if (frame != null)
            {
                ModelEditValidation.RejectUnknownKeys(frame.UnknownKeys, name + ".frame", "part, from, along, up, side");
                if (location.X.HasValue || location.Y.HasValue || location.Z.HasValue || !string.IsNullOrWhiteSpace(location.Grid) || !string.IsNullOrWhiteSpace(location.Level))
                {
                    throw new ModelEditValidationException($"{name}: give either frame or x/y/z/grid/level, not both.");
                }
                if (string.IsNullOrWhiteSpace(frame.Part) || !ModelEditValidation.IsWellFormedIdentifier(frame.Part))
                {
                    throw new ModelEditValidationException($"{name}.frame.part must be the GUID or Tekla ID of a beam or column.");
                }
                ModelEditValidation.ParseEnum(frame.From, new[] { "start", "end" }, "start", name + ".frame.from");
                foreach (var (value, key) in new[] { (frame.Along, "along"), (frame.Up, "up"), (frame.Side, "side"), (location.Dx, "dx"), (location.Dy, "dy"), (location.Dz, "dz") })
                {
                    if (value.HasValue) ModelEditValidation.RequireFinite(value.Value, $"{name}.{key}");
                }
                return;
            }

            var gridGiven = !string.IsNullOrWhiteSpace(location.Grid);
            ParsedPlace parsed = null;
            if (gridGiven)
            {
                if (location.X.HasValue || location.Y.HasValue)
                {
                    throw new ModelEditValidationException($"{name}: give either grid or x/y, not both.");
                }
                parsed = PlaceReference.Parse(location.Grid, name);
            }
            else if (!location.X.HasValue || !location.Y.HasValue)
            {
                throw new ModelEditValidationException($"{name}: give x and y (millimetres), or a grid intersection such as grid: \"A/1\".");
            }

            CheckHeight(location, parsed, name);

            foreach (var (value, key) in new[] { (location.X, "x"), (location.Y, "y"), (location.Z, "z"), (location.Dx, "dx"), (location.Dy, "dy"), (location.Dz, "dz") })
            {
                if (value.HasValue) ModelEditValidation.RequireFinite(value.Value, $"{name}.{key}");
            }
        }

        /// <summary>
        /// The height must be given exactly once: by a level at the end of <c>grid</c>
        /// ("B/5 +4.000"), by <c>z</c>, or by <c>level</c>.
        /// </summary>
        public static void CheckHeight(LocationDto location, ParsedPlace place, string name)
        {
            var levelGiven = !string.IsNullOrWhiteSpace(location.Level);

            if (place?.LevelZ is double inText)
            {
                if (levelGiven || location.Z.HasValue)
                {
                    throw new ModelEditValidationException(
                        $"{name}: grid \"{place.Text}\" already ends with a level ({place.LevelText}); give the height once: drop " +
                        $"{(levelGiven ? "level" : "z")}, or drop the level from grid.");
                }
                return;
            }

            if (levelGiven && location.Z.HasValue) throw new ModelEditValidationException($"{name}: give either z or level, not both.");
            if (!levelGiven && !location.Z.HasValue && !(place?.LevelZ.HasValue == true))
            {
                throw new ModelEditValidationException($"{name}: give z (millimetres) or level (a grid level label such as \"+3000\"), or end grid with a level in metres (\"B/3 +4.000\").");
            }
        }

        /// <summary>For a log line: what was asked for, in its own terms.</summary>
        public static string Describe(LocationDto location)
        {
            var frame = location.Frame;
            if (frame != null)
            {
                return FormattableString.Invariant($"frame of {frame.Part} from {(string.IsNullOrWhiteSpace(frame.From) ? "start" : frame.From.Trim())}: along={frame.Along.GetValueOrDefault()} up={frame.Up.GetValueOrDefault()} side={frame.Side.GetValueOrDefault()}");
            }

            var horizontal = !string.IsNullOrWhiteSpace(location.Grid) ? location.Grid.Trim() : FormattableString.Invariant($"({location.X}, {location.Y})");
            var vertical = !string.IsNullOrWhiteSpace(location.Level) ? " at level " + location.Level.Trim()
                         : !location.Z.HasValue ? string.Empty
                         : FormattableString.Invariant($" z={location.Z}");
            var offset = location.Dx.HasValue || location.Dy.HasValue || location.Dz.HasValue
                ? FormattableString.Invariant($" offset ({location.Dx.GetValueOrDefault()}, {location.Dy.GetValueOrDefault()}, {location.Dz.GetValueOrDefault()})")
                : string.Empty;
            return horizontal + vertical + offset;
        }
    }

}
