using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One grid line of a written place: its text and, when an offset in mm follows the label
    /// (<c>B+3000</c>), the label before it and that offset.
    /// </summary>
    public sealed class PlaceLine
    {
        public PlaceLine(string text, string baseLabel, double offset)
        {
            Text = text;
            BaseLabel = baseLabel;
            Offset = offset;
        }

        /// <summary>The line exactly as written, tried first as a label.</summary>
        public string Text { get; }
        /// <summary>The label before the offset; null when the line has no offset.</summary>
        public string BaseLabel { get; }
        public double Offset { get; }
        public string OffsetText => (Offset >= 0 ? "+" : "-") + Math.Abs(Offset).ToString("0.###", CultureInfo.InvariantCulture);
    }

    public sealed class ParsedPlace
    {
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// When true, X and Y hold the place and First and Second stay null; when false, the
        /// reverse.
        /// </summary>
        public bool IsCoordinates { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public PlaceLine First { get; set; }
        public PlaceLine Second { get; set; }
        /// <summary>Null when the place names no level.</summary>
        public double? LevelZ { get; set; }
        public string LevelText { get; set; }
    }

    /// <summary>
    /// Parses a place written the way the server writes it (<c>B/3</c>, <c>B+3000/3.02</c>,
    /// <c>B/3 +4.000</c>, <c>x 83000, y 31000</c>) and resolves it to X and Y in mm.
    /// </summary>
    public static class PlaceReference
    {
        /// <summary>
        /// Any "to" between spaces marks a range, so "B/3 to C/3" is refused before other parsing.
        /// </summary>
        private static readonly Regex Range = new Regex(@"\s+to\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Coordinates = new Regex(
            @"^x\s*(?<x>[+-]?\d+(?:\.\d+)?)\s*,\s*y\s*(?<y>[+-]?\d+(?:\.\d+)?)(?<rest>.*)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts only what the server may append to coordinates: the outside-the-grid note, an
        /// optional comma and a level, in that order or with the note after the level.
        /// </summary>
        private static readonly Regex CoordinateRest = new Regex(
            @"^\s*(?:\(outside the grid\)\s*)?(?:,\s*)?(?<lvl>[+-]?\d+(?:\.\d*)?)?\s*(?:\(outside the grid\))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // A trailing level shares its sign with a line offset: "B/3 +4.000" is a level, "B+3000/3" is an offset.
        private static readonly Regex TrailingNumber = new Regex(
            @"^(?<place>.*?\S)\s+(?<lvl>[+-]?\d+(?:\.\d*)?)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The base must end in a character other than a space or sign, so "B+3000" splits as B, +,
        /// 3000 while "B+-3" does not match and stays one label.
        /// </summary>
        private static readonly Regex OffsetLine = new Regex(
            @"^(?<base>.*?[^\s+\-])\s*(?<sign>[+-])\s*(?<mm>\d+(?:\.\d+)?)$", RegexOptions.CultureInvariant);
        // A level is metres with a decimal point; the server writes it with a sign and three decimals ("+4.000").
        private static readonly Regex Metres = new Regex(@"^[+-]?\d+\.\d*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Stricter than Metres: a sign is required and exactly three decimals, so "4.000" and
        /// "+4.0" fail.
        /// </summary>
        private static readonly Regex ServerLevel = new Regex(@"^[+-]\d+\.\d{3}$", RegexOptions.CultureInvariant);

        private const string OutsideSuffix = "(outside the grid)";
        public const string FormsHint = "Give two grid line labels separated by '/' (\"A/1\"), optionally with an offset in mm after a label as the server writes it (\"B+3000/3\", \"B/3-1500\") and a level in metres after a space (\"B/3 +4.000\"), or plain coordinates \"x 83000, y 31000\".";

        /// <summary>
        /// Parses a place, or throws with a message saying what to write.
        /// </summary>
        public static ParsedPlace Parse(string text, string name)
        {
            // Null reads as empty, so it gets the same message as a blank reference.
            string raw = (text ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                throw new ModelEditValidationException(name + ": the grid reference is empty. " + FormsHint);
            }

            Match range = Range.Match(raw);
            if (range != null && range.Success)
            {
                string firstEnd = raw.Substring(0, range.Index).Trim();
                throw new ModelEditValidationException(name + ": \"" + raw + "\" is a range (two places joined by 'to'), not a point. Give one end, e.g. \"" + firstEnd + "\".");
            }
            if (raw.StartsWith("on grid ", StringComparison.OrdinalIgnoreCase))
            {
                throw new ModelEditValidationException(name + ": \"" + raw + "\" names one grid line, not a point. Add a line of the other direction (\"B/3\"), or give x and y.");
            }

            var place = new ParsedPlace { Text = raw };
            Match coordinates = Coordinates.Match(raw);
            if (coordinates.Success)
            {
                Match rest = CoordinateRest.Match(coordinates.Groups["rest"].Value);
                if (!rest.Success)
                {
                    throw new ModelEditValidationException(name + ": \"" + raw + "\" starts like coordinates but has more after them. Write \"x 83000, y 31000\", optionally followed by \"" + OutsideSuffix + "\" and a level in metres (\"+4.000\").");
                }
                place.IsCoordinates = true;
                place.X = Number(coordinates.Groups["x"].Value, name);
                place.Y = Number(coordinates.Groups["y"].Value, name);
                if (rest.Groups["lvl"].Success)
                {
                    SetLevel(place, rest.Groups["lvl"].Value, name, raw);
                }
                return place;
            }
            // Text starting "x " that missed the coordinate pattern is refused here rather than
            // read as a grid label; a '/' lets labels such as "x 1/3" through.
            if (raw.StartsWith("x ", StringComparison.OrdinalIgnoreCase) && raw.IndexOf('/') < 0)
            {
                throw new ModelEditValidationException(name + ": \"" + raw + "\" is not read as coordinates. Write \"x 83000, y 31000\" (mm), or give x and y.");
            }

            // Peel one trailing number as the level when a space precedes it (the server writes "B/3 +4.000").
            string reference = raw;
            // The level is peeled only when what is left still holds a '/' with something after
            // it; "B/ +4.000" keeps the number as the second line's text.
            Match trailing = TrailingNumber.Match(raw);
            if (trailing.Success)
            {
                string head = trailing.Groups["place"].Value.TrimEnd();
                if (head.IndexOf('/') >= 0 && !head.EndsWith("/", StringComparison.Ordinal))
                {
                    SetLevel(place, trailing.Groups["lvl"].Value, name, raw);
                    reference = head;
                }
            }

            // More than one '/' fails here, so a label containing '/' cannot be written.
            string[] parts = reference.Split('/');
            if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
            {
                // Quotes the text as passed rather than trimmed, so the caller sees their own
                // input.
                throw new ModelEditValidationException(name + ": grid '" + text + "' must be two grid line labels separated by '/', e.g. \"A/1\". " + FormsHint);
            }
            place.First = Line(parts[0].Trim(), name);
            place.Second = Line(parts[1].Trim(), name);
            return place;
        }

        /// <summary>True for a level as the server writes it ("+4.000"): a sign, metres, three decimals.</summary>
        public static bool IsServerLevel(string text) => ServerLevel.IsMatch((text ?? string.Empty).Trim());

        /// <summary>A level in metres to mm, or null when <paramref name="text"/> is not a level in metres.</summary>
        public static double? MetresToMm(string text)
        {
            string raw = (text ?? string.Empty).Trim();
            double metres;
            // The pattern demands a decimal point, so "4" or "4000" is not a level; "+4." passes
            // and gives 4000.
            if (!Metres.IsMatch(raw) || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out metres)
                || double.IsNaN(metres) || double.IsInfinity(metres))
            {
                return null;
            }
            // Metres times 1000, rounded to six decimals to drop float noise: "+4.000" gives 4000,
            // "-0.35" gives -350.
            return Math.Round(metres * 1000, 6);
        }

        /// <summary>
        /// The grid line (and its offset) a written line names: the whole text when the model has that label,
        /// failing that its base label with the offset, else null so the caller says what it was. Refused when
        /// the model also has labels that start with the base label and a sign.
        /// </summary>
        public static (string Label, double Offset, bool ByOffset)? Choose(PlaceLine line, IEnumerable<string> labels, string reference)
        {
            // Labels compare case-insensitively, and empty labels are dropped so they never match.
            var all = labels.Where(l => !string.IsNullOrEmpty(l)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The whole text wins over the offset reading, so a model label "B+3000" is used as
            // written with no offset.
            if (all.Contains(line.Text, StringComparer.OrdinalIgnoreCase))
            {
                return (line.Text, 0, false);
            }
            string baseLabel = line.BaseLabel;
            if (baseLabel == null || !all.Contains(baseLabel, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }
            // Any label starting with the base and a sign, such as "B+3000" or "B-1", makes the
            // offset reading ambiguous; at most five are named in the message.
            var misspelt = all.Where(l => l.Length > baseLabel.Length + 1
                && l.StartsWith(baseLabel, StringComparison.OrdinalIgnoreCase)
                && (l[baseLabel.Length] == '+' || l[baseLabel.Length] == '-')).Take(5).ToList();
            if (misspelt.Count > 0)
            {
                throw new ModelEditValidationException("'" + line.Text + "' (from \"" + reference + "\") is not a grid line. It could be line '" + baseLabel + "' offset " + line.OffsetText + " mm, but this model also has labels like " + string.Join(", ", misspelt.Select(l => "'" + l + "'")) + ", so it may be a misspelt label and is refused. Give the label exactly, and the offset as dx/dy (or give x and y).");
            }
            // ByOffset true tells the caller the offset came from the written text rather than the
            // label.
            return (baseLabel, line.Offset, true);
        }

        /// <summary>A grid line shifted along its normal by <paramref name="offset"/> mm, as (nx, ny, d). Null when it has no direction.</summary>
        public static (double Nx, double Ny, double D)? Shift(double nx, double ny, double d, double offset)
        {
            (double Nx, double Ny, double D)? line = GridLocator.Canonical(nx, ny, d);
            if (line is not (var nxc, var nyc, var dc))
            {
                return null;
            }
            // The offset is added to d of the canonical form, so its sign follows the direction
            // Canonical gives the normal, not the way the line was drawn.
            return (nxc, nyc, dc + offset);
        }

        /// <summary>Intersection of the two lines in plan, in mm; null with <paramref name="error"/> when a line cannot be resolved or the two are parallel.</summary>
        public static double[] ResolveInPlan(ParsedPlace place, IEnumerable<GridLineInfo> lines, out string error)
        {
            error = null;
            if (place.IsCoordinates)
            {
                return new[] { place.X, place.Y };
            }
            var all = lines.ToList();
            // Labels are trimmed here and in the match below, so surrounding spaces in the model
            // never block a match.
            var labels = all.Select(l => l.Label.Trim()).ToList();
            var given = new List<(double Nx, double Ny, double D)>();
            foreach (PlaceLine written in new[] { place.First, place.Second })
            {
                var chosen = Choose(written, labels, place.Text);
                if (chosen == null)
                {
                    error = "No grid line labelled '" + written.Text + "' (from \"" + place.Text + "\").";
                    return null;
                }
                var matches = all.Where(l => string.Equals(l.Label.Trim(), chosen.Value.Label, StringComparison.OrdinalIgnoreCase)).ToList();
                // Two model lines sharing a label, differing only in case or spaces, cannot be
                // told apart and are refused.
                if (matches.Count != 1)
                {
                    error = "The grid line label '" + chosen.Value.Label + "' is not unique.";
                    return null;
                }
                var line = Shift(matches[0].Nx, matches[0].Ny, matches[0].D, chosen.Value.Offset);
                if (line == null)
                {
                    error = "Grid line '" + chosen.Value.Label + "' has no direction.";
                    return null;
                }
                given.Add(line.Value);
            }
            (double ax, double ay, double ad) = given[0];
            (double bx, double by, double bd) = given[1];
            // Solves nx*x + ny*y = d for both lines by Cramer's rule. Example: x = 1000 (1,0,1000)
            // and y = 2000 (0,1,2000) give det 1 and the point (1000, 2000).
            double det = ax * by - ay * bx;
            // Below 1e-9 the lines are taken as parallel; nearly parallel lines above it can still
            // give a point far away.
            if (Math.Abs(det) < 1e-9)
            {
                error = "Grid lines '" + place.First.Text + "' and '" + place.Second.Text + "' are parallel.";
                return null;
            }
            return new[] { (ad * by - ay * bd) / det, (ax * bd - ad * bx) / det };
        }

        /// <summary>
        /// A line without an offset keeps BaseLabel null, which Choose reads as "no offset
        /// reading".
        /// </summary>
        private static PlaceLine Line(string text, string name)
        {
            Match offset = OffsetLine.Match(text);
            if (!offset.Success)
            {
                return new PlaceLine(text, null, 0);
            }
            double mm = Number(offset.Groups["mm"].Value, name);
            // The sign is taken apart from the digits, so "B-1500" gives offset -1500 and "B+0"
            // gives 0.
            return new PlaceLine(text, offset.Groups["base"].Value.Trim(), offset.Groups["sign"].Value == "-" ? -mm : mm);
        }

        private static void SetLevel(ParsedPlace place, string level, string name, string text)
        {
            double? mm = MetresToMm(level);
            if (mm == null)
            {
                throw new ModelEditValidationException(name + ": '" + level + "' after the place in \"" + text + "\" is read as a level, which is written in metres with a decimal point as the server writes it (\"+4.000\"); for millimetres give z instead. An offset from a grid line goes right after its label without a space (\"B+3000/3\").");
            }
            place.LevelZ = mm;
            place.LevelText = level;
        }

        /// <summary>
        /// Values beyond 1e9 mm are refused as well as NaN and infinity, so coordinates and offsets
        /// stay within a plausible model size.
        /// </summary>
        private static double Number(string text, string name)
        {
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e9)
            {
                throw new ModelEditValidationException(name + ": '" + text + "' is not a usable number of millimetres.");
            }
            return value;
        }
    }
}
