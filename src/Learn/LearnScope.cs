using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// What to learn from: the whole model, the selection in Tekla, a set of Tekla GUIDs, one
    /// or more construction phases, a saved selection filter or a box. Parsed once, so the tools
    /// and the command line use the same rules.
    /// </summary>
    public sealed class LearnScope
    {
        public const string WholeModel = "wholeModel";
        public const string Guids = "guids";
        public const string Selection = "selection";
        public const string Phases = "phases";
        public const string Filter = "filter";
        public const string GridBox = "gridBox";
        public static LearnScope Whole {get;} = new LearnScope(WholeModel);

        public static LearnScope OfSelection {get;} = new LearnScope(Selection);
        public static LearnScope OfGuids(IReadOnlyList<string> guids) => new LearnScope(Guids, guids: guids);
        public static LearnScope OfPhases(IReadOnlyList<int> phases) => new LearnScope(Phases, phases: phases);
        public static LearnScope OfFilter(string name) => new LearnScope(Filter, filter: name);
        public static LearnScope OfBox(LearnGridBox box) => new LearnScope(GridBox, box: box);
        LearnScope(string kind, IReadOnlyList<string>? guids = null, IReadOnlyList<int>? phases = null, string? filter = null, LearnGridBox? box = null) { Kind = kind; GuidList = guids; PhaseNumbers = phases; FilterName = filter; Box = box; }

        public string Kind {get;}
        public IReadOnlyList<string>? GuidList {get;}
        public IReadOnlyList<int>? PhaseNumbers {get;}
        public string? FilterName {get;}
        public LearnGridBox? Box {get;}

        /// <summary>False for the whole model.</summary>
        public bool IsScoped => Kind != WholeModel;

        /// <summary>What the user asked for, short ("the whole model", "12 object(s)", "1, 3").</summary>
        public string Value => Kind switch
        {
            Guids => GuidList!.Count.ToString(CultureInfo.InvariantCulture) + " object(s)",
            Selection => "the objects selected in Tekla",
            Phases => string.Join(", ", PhaseNumbers!.Select(p => p.ToString(CultureInfo.InvariantCulture))),
            Filter => FilterName!,
            GridBox => Box!.Describe(),
            _ => "the whole model",
        };

        /// <summary>
        /// Phases reuse Value and choose the singular "phase" when exactly one number is given.
        /// </summary>
        public string Describe() => Kind == Guids ? "the " + GuidList!.Count.ToString(CultureInfo.InvariantCulture) + " given object(s)" :
            Kind == Selection ? "the selection" :
            Kind == Phases ? (PhaseNumbers!.Count == 1 ? "phase " : "phases ") + Value :
            Kind == Filter ? "the saved selection filter '" + FilterName + "'" :
            Kind == GridBox ? "the box " + Box!.Describe() :
            "the whole model";

        /// <summary>
        /// Parts is the count that the scan found, not anything in the scope itself.
        /// </summary>
        public ProfileScope ToProfileScope(int parts) => new() {Kind = Kind, Value = Value, Parts = parts};

        /// <summary>The message a scan gives when its scope is too large.</summary>
        public string TooLargeMessage(int parts, int maxParts) =>
            Capital(Describe()) + " holds " + parts.ToString("N0", CultureInfo.InvariantCulture) +
            " parts, more than maxParts " + maxParts.ToString("N0", CultureInfo.InvariantCulture) +
            ". Nothing was learned: a scan refuses rather than learn from an arbitrary part of the model. " +
            "Narrow the scope to a part of the building (one or more phases, a saved selection filter, a grid range such as A/1 to F/8, or the selection in Tekla) and learn each part into one " +
            "library with saveAs + part (the parts are combined when read), or raise learn.maxParts in config.json (up to " +
            LearnSettings.HardMaxParts.ToString("N0", CultureInfo.InvariantCulture) + ").";

        /// <summary>
        /// Only the first character is changed. An empty string is returned as it is.
        /// </summary>
        static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>
    /// A box a scan is limited to: two grid intersections (optionally between two levels)
    /// or two corners in global millimetres.
    /// </summary>
    public sealed class LearnGridBox
    {
        public string? FromGrid {get; init;}
        public string? ToGrid {get; init;}
        public string? LevelFrom {get; init;}
        public string? LevelTo {get; init;}
        public double[]? Min {get; init;}
        public double[]? Max {get; init;}
        /// <summary>
        /// The plain form is decided by Min alone. ValidateBox always sets Min and Max together and
        /// never sets them on the grid form.
        /// </summary>
        public bool IsPlain => Min is not null;
        public bool IsGridForm {get{
            if(IsPlain){ return false; }
            try
            {
                // A box is in grid form only when both corners parse as grid intersections. If
                // either corner is a coordinate, the box is not in grid form.
                return !PlaceReference.Parse(FromGrid!, "gridBox.from").IsCoordinates && !PlaceReference.Parse(ToGrid!, "gridBox.to").IsCoordinates;
            }
            catch(ArgumentException)
            {
                // A corner that does not parse counts as not grid form, rather than throwing out
                // of a property getter.
                return false;
            }
        }}
        public const double EdgeMargin = 1000;
        public const double MaxHalfSection = 1000;

        /// <summary>The margin around the box in plan: a metre plus half the widest column section, that half being at most another metre.</summary>
        public static double PlanMargin(IEnumerable<double> columnSections)
        {
            // Sizes that are zero, negative, NaN or infinite are dropped, and an empty list counts
            // as 0. With no usable column the margin is exactly EdgeMargin. Columns of 300 and
            // 2600 give 1000 + min(1000, 1300) = 2000 mm.
            var widest = columnSections.Where(s => s > 0 && !double.IsNaN(s) && !double.IsInfinity(s)).DefaultIfEmpty(0).Max();
            return EdgeMargin + Math.Min(MaxHalfSection, widest / 2);
        }

        /// <summary>A level expressed as a global Z in mm: a level label (<c>+3000</c>) or a number of millimetres.</summary>
        public static double? AsZ(string level)
        {
            // A level label is checked first, so a label such as "+3000" is converted by
            // PlaceReference rather than parsed as a plain number.
            if(PlaceReference.IsServerLevel(level))
            {
                return PlaceReference.MetresToMm(level);
            }
            // A null level is read as empty, so it fails the parse and yields null instead of
            // throwing. NaN and infinity are rejected as well.
            return double.TryParse((level ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var z) &&
                !double.IsNaN(z) && !double.IsInfinity(z) ? z : null;
        }

        /// <summary>The box as the user gave it, for messages.</summary>
        public string Describe() => IsPlain ? "(" + JoinCoordinates(Min!) + ") to (" + JoinCoordinates(Max!) + ")" :
            FromGrid + " to " + ToGrid +
            (LevelFrom is null ? "" : " between levels " + LevelFrom + " and " + LevelTo);

        internal static string JoinCoordinates(double[] p) => string.Join(", ", p.Select(v => v.ToString("0.#", CultureInfo.InvariantCulture)));
    }

    /// <summary>How much a scan covered.</summary>
    public sealed class ProfileScope
    {
        public string Kind {get; set;} = LearnScope.WholeModel;
        public string Value {get; set;} = string.Empty;
        public int Parts {get; set;}
    }

    /// <summary>
    /// One part of a library learned in parts (saveAs + part): which model, when, and how much it covered.
    /// </summary>
    public sealed class MergedPart
    {
        public string Name {get; set;} = string.Empty;
        public string? Model {get; set;}
        public string? LearnedUtc {get; set;}
        public int PartsScanned {get; set;}
        public ProfileScope? Scope {get; set;}

        /// <summary>True when the scan stopped early and did not read every part.</summary>
        public bool Truncated {get; set;}
    }

    /// <summary>
    /// A scope that holds more parts than a scan may learn from.
    /// </summary>
    public sealed class LearnScopeTooLargeException : ArgumentException
    {
        public LearnScopeTooLargeException(string message, int parts, int maxParts) : base(message) { Parts = parts; MaxParts = maxParts; }

        public int Parts {get;}
        public int MaxParts {get;}
    }

    /// <summary>
    /// Turns a scope given as tool arguments or as command-line words into a <see cref="LearnScope"/>,
    /// rejecting what it cannot read. Shared by the tool layer and the command line.
    /// </summary>
    public static class LearnScopeArguments
    {
        /// <summary>At most this many phase numbers in one scope.</summary>
        public const int MaxPhases = 200;

        /// <summary>The longest filter name accepted.</summary>
        public const int MaxFilterNameLength = 120;

        /// <summary>One scope from the tool's arguments; more than one is rejected rather than guessed at.</summary>
        public static LearnScope FromTool(List<string>? guids, bool selection, IReadOnlyList<int>? phases, string? filter, LearnGridBoxDto? gridBox)
        {
            var given = new List<string>();
            if(guids is not null){ given.Add("guids"); }
            if(selection){ given.Add("selection=true"); }
            if(phases is not null){ given.Add("phases"); }
            if(filter is not null){ given.Add("filter"); }
            if(gridBox is not null){ given.Add("gridBox"); }
            // Every scope that was given is named in the error, so the caller can see which ones
            // clash. Selection counts only when it is true.
            if(given.Count > 1)
            {
                throw new ArgumentException("Give one scope only; got " + string.Join(", ", given) +
                    ". Omit all of them to learn the whole model. Nothing was learned.");
            }
            // Phases, filters and boxes are validated, but a GUID list is passed through as given,
            // even when it is empty.
            if(guids is not null){ return LearnScope.OfGuids(guids); }
            if(selection){ return LearnScope.OfSelection; }
            if(phases is not null){ return LearnScope.OfPhases(ValidatePhases(phases, "phases")); }
            if(filter is not null){ return LearnScope.OfFilter(ValidateFilterName(filter, "filter")); }
            if(gridBox is not null){ return LearnScope.OfBox(ValidateBox(gridBox)); }
            return LearnScope.Whole;
        }

        /// <summary>Phase numbers to learn: non-empty, bounded, non-negative; stored ascending and without repetition.</summary>
        public static IReadOnlyList<int> ValidatePhases(IReadOnlyList<int> phases, string name)
        {
            if(phases.Count == 0)
            {
                throw new ArgumentException(name + " was given as an empty list. Name the phase numbers to learn (obdedor_list_phases lists them), or omit it.");
            }
            if(phases.Count > MaxPhases)
            {
                throw new ArgumentException(string.Format("{0}: at most {1} phase numbers; got {2}.", name, MaxPhases, phases.Count));
            }
            var negative = phases.Where(p => p < 0).ToList();
            if(negative.Count > 0)
            {
                throw new ArgumentException(name + ": phase numbers are 0 or more; got " + string.Join(", ", negative) + ".");
            }
            // Duplicates are removed and the numbers sorted only after the checks. So the count
            // limit applies to the raw input, and "3,1,3" is stored as 1, 3.
            return phases.Distinct().OrderBy(p => p).ToList();
        }

        /// <summary>The characters a filter name cannot contain.</summary>
        static readonly char[] BadFilterChars = new[] {'/', '\\', ':', '*', '?', '"', '<', '>', '|'};

        /// <summary>
        /// A saved-selection filter name: trimmed, without the .SObjGrp extension, not a path.
        /// </summary>
        public static string ValidateFilterName(string filter, string name)
        {
            var text = (filter ?? string.Empty).Trim();
            // The extension is removed before the empty check, so ".SObjGrp" on its own is
            // rejected as empty. Trimming again handles "name .SObjGrp".
            if(text.EndsWith(".SObjGrp", StringComparison.OrdinalIgnoreCase)){ text = text[..^".SObjGrp".Length].Trim(); }
            if(text.Length == 0)
            {
                throw new ArgumentException(name + " must name a saved Tekla selection filter (obdedor_list_filters lists them).");
            }
            // Path separators, wildcards and control characters are refused, so the name cannot
            // point outside a bare filter name.
            if(text.Length > MaxFilterNameLength || text.IndexOfAny(BadFilterChars) >= 0 || text.Any(char.IsControl))
            {
                // The message quotes the name as the caller gave it, not the trimmed text.
                throw new ArgumentException(string.Format("{0} '{1}' is not a selection filter name: give the name as obdedor_list_filters lists it (no path, at most {2} characters).",
                    name, filter, MaxFilterNameLength));
            }
            return text;
        }

        /// <summary>A gridBox as tool arguments: min/max (global coordinates) or from/to (grid intersections, optionally between two levels).</summary>
        public static LearnGridBox ValidateBox(LearnGridBoxDto box)
        {
            ModelEditValidation.RejectUnknownKeys(box.UnknownKeys, "gridBox", "from, to, levels (grid form) or min, max (coordinates)");
            // A key counts as given even when only one half of a pair is present. That lets a lone
            // min or from be reported against the right form.
            var plain = box.Min is not null || box.Max is not null;
            var grid = box.From is not null || box.To is not null || box.Levels is not null;
            if(grid && plain)
            {
                throw new ArgumentException("gridBox: give either from + to (grid intersections, optional levels) or min + max (global coordinates), not both.");
            }
            if(plain)
            {
                if(box.Min is null || box.Max is null){ throw new ArgumentException("gridBox: min and max go together, each {x, y, z} in mm."); }
                var a = Point(box.Min, "gridBox.min");
                var b = Point(box.Max, "gridBox.max");
                return new LearnGridBox
                {
                    Min = new[] {Math.Min(a[0], b[0]), Math.Min(a[1], b[1]), Math.Min(a[2], b[2])},
                    Max = new[] {Math.Max(a[0], b[0]), Math.Max(a[1], b[1]), Math.Max(a[2], b[2])},
                };
            }
            if(string.IsNullOrWhiteSpace(box.From) || string.IsNullOrWhiteSpace(box.To))
            {
                throw new ArgumentException("gridBox needs from and to, two grid intersections such as \"A/1\" and \"F/8\" (or min and max in global mm).");
            }
            // Each corner must be a place in plan. A corner that carries its own level is refused,
            // and the height goes in levels instead.
            foreach(var (part, name) in new[]{(box.From!, "gridBox.from"), (box.To!, "gridBox.to")})
            {
                var place = PlaceReference.Parse(part, name);
                // The null check allows for Parse returning null on some input.
                if(place is not null && place.LevelZ is not null)
                {
                    throw new ArgumentException(name + ": \"" + place.Text + "\" ends with a level (" + place.LevelText + "); a box corner is a place in plan. Put the height range in levels: {from, to}, e.g. levels: {from: \"" + place.LevelText + "\", to: ...}.");
                }
            }
            string? levelFrom = null, levelTo = null;
            var levels = box.Levels;
            if(levels is not null)
            {
                ModelEditValidation.RejectUnknownKeys(levels.UnknownKeys, "gridBox.levels", "from, to (a level label such as \"+3000\", or a Z in mm)");
                // Both level bounds are required once levels is given. A missing bound is a null
                // JsonElement and is rejected by LevelText.
                levelFrom = LevelText(levels.From, "gridBox.levels.from");
                levelTo = LevelText(levels.To, "gridBox.levels.to");
            }
            return new LearnGridBox { FromGrid = box.From!.Trim(), ToGrid = box.To!.Trim(), LevelFrom = levelFrom, LevelTo = levelTo };
        }

        static double[] Point(LearnPointDto p, string name)
        {
            ModelEditValidation.RejectUnknownKeys(p.UnknownKeys, name, "x, y, z (mm)");
            if(p.X is null || p.Y is null || p.Z is null){ throw new ArgumentException(name + " needs x, y and z in mm."); }
            var values = new[] {p.X.Value, p.Y.Value, p.Z.Value};
            foreach(var (value, axis) in new[]{(values[0], "x"), (values[1], "y"), (values[2], "z")})
            {
                if(double.IsNaN(value) || double.IsInfinity(value)){ throw new ArgumentException(name + "." + axis + " must be a finite number."); }
            }
            return values;
        }

        /// <summary>A level bound: a grid label (<c>+3000</c>) or a number of millimetres.</summary>
        static string LevelText(System.Text.Json.JsonElement? value, string name)
        {
            string text;
            // JSON numbers are turned into round-trip text, so 3000 and "3000" reach AsZ in the
            // same form.
            if(value is System.Text.Json.JsonElement v && v.ValueKind == System.Text.Json.JsonValueKind.String){ text = v.GetString() ?? string.Empty; }
            else if(value is System.Text.Json.JsonElement w && w.ValueKind == System.Text.Json.JsonValueKind.Number){ text = w.GetDouble().ToString("R", CultureInfo.InvariantCulture); }
            else { throw new ArgumentException(name + " must be a grid level label (\"+3000\") or a Z in mm (3000)."); }
            text = text.Trim();
            // The limit of 40 characters keeps an oversized label out of the messages.
            if(text.Length == 0 || text.Length > 40){ throw new ArgumentException(name + " must be a grid level label (\"+3000\") or a Z in mm (3000)."); }
            return text;
        }

        /// <summary>
        /// A scope from the value of <c>--scope=&lt;value&gt;</c>:
        /// whole | selection | phases:12,15 | filter:&lt;name&gt; | box:x1,y1,z1:x2,y2,z2 | grid:A/1:F/8.
        /// </summary>
        public static LearnScope FromCommandLine(string? value)
        {
            // A command-line word as a JSON string, the form a level takes in the tool arguments.
            static System.Text.Json.JsonElement Text(string s)
            {
                // The word is serialized and parsed back, so the command line builds the same
                // JsonElement string that the tool layer receives.
                using var doc = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(s.Trim()));
                // The element is cloned because the document that owns it is disposed when the
                // method returns.
                return doc.RootElement.Clone();
            }

            var text = (value ?? string.Empty).Trim();
            // An empty value means the whole model. Both "whole" and "wholeModel" are accepted,
            // ignoring case.
            if(text.Length == 0 || text.Equals("whole", StringComparison.OrdinalIgnoreCase) || text.Equals(LearnScope.WholeModel, StringComparison.OrdinalIgnoreCase)){ return LearnScope.Whole; }
            if(text.Equals(LearnScope.Selection, StringComparison.OrdinalIgnoreCase)){ return LearnScope.OfSelection; }
            // Only the first colon splits the head from the tail. Later colons stay in the tail
            // for the grid and box forms.
            var colon = text.IndexOf(':');
            var head = colon < 0 ? text : text[..colon];
            var tail = colon < 0 ? string.Empty : text[(colon + 1)..].Trim();
            switch(head.Trim().ToLowerInvariant())
            {
                case "phases":
                case "phase":
                    var phases = new List<int>();
                    // Empty entries are skipped, so "phases:" with nothing after it reaches
                    // ValidatePhases as an empty list and is rejected there.
                    foreach(var item in tail.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if(!int.TryParse(item.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p))
                        {
                            throw new ArgumentException("--scope=" + value + ": '" + item.Trim() + "' is not a phase number (use phases:1,2).");
                        }
                        phases.Add(p);
                    }
                    return LearnScope.OfPhases(ValidatePhases(phases, "--scope phases"));
                case "filter":
                    return LearnScope.OfFilter(ValidateFilterName(tail, "--scope filter"));
                case "grid":
                {
                    // grid:A/1:F/8 (optionally @z1:z2, levels as grid labels or numbers)
                    string? levels = null;
                    // The level range is cut off at the first '@' before splitting on ':', so its
                    // colon is not counted as a grid corner.
                    var at = tail.IndexOf('@');
                    if(at >= 0){ levels = tail[(at + 1)..]; tail = tail[..at]; }
                    var parts = tail.Split(':');
                    if(parts.Length != 2){ throw new ArgumentException("--scope=" + value + ": use grid:A/1:F/8, optionally followed by @<z1>:<z2> (Z in mm or level labels)."); }
                    LearnLevelRangeDto? range = null;
                    if(levels is not null)
                    {
                        var bits = levels.Split(':');
                        if(bits.Length != 2){ throw new ArgumentException("--scope=" + value + ": the level range after '@' is <z1>:<z2>, e.g. @0:12000."); }
                        range = new LearnLevelRangeDto(Text(bits[0]), Text(bits[1]));
                    }
                    // The command-line forms are routed through ValidateBox, so they obey exactly
                    // the same rules as the tool arguments.
                    return LearnScope.OfBox(ValidateBox(new LearnGridBoxDto(parts[0].Trim(), parts[1].Trim(), range, null, null)));
                }
                case "box":
                {
                    var corners = tail.Split(':');
                    if(corners.Length != 2){ throw new ArgumentException("--scope=" + value + ": use box:x1,y1,z1:x2,y2,z2 (global mm)."); }
                    // The raw scope value is passed in only so that errors can quote it.
                    return LearnScope.OfBox(ValidateBox(new LearnGridBoxDto(null, null, null, Point(corners[0], value!), Point(corners[1], value!))));
                }
                default:
                    throw new ArgumentException("--scope=" + value + " is not a scope. Use whole, selection, phases:1,2, filter:<name>, grid:A/1:F/8[@z1:z2] or box:x1,y1,z1:x2,y2,z2.");
            }
        }

        internal static LearnPointDto Point(string text, string? original)
        {
            // A part that does not parse becomes null rather than throwing, so one message covers
            // every bad part. The count check also catches too many or too few values.
            var parts = text.Split(',').Select(p => double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (double?)v : null).ToList();
            if(parts.Count != 3 || parts.Any(d => d is null)){ throw new ArgumentException("--scope=" + original + ": '" + text + "' is not x,y,z in mm."); }
            return new LearnPointDto(parts[0], parts[1], parts[2]);
        }
    }

    /// <summary>
    /// What a scan is expected to cost, in seconds, from the counts of what it reads.
    /// </summary>
    public static class LearnEstimate
    {
        /// <summary>The expected length of a scan, with a safety factor of 1.5.</summary>
        public static int Seconds(int parts, int boltGroups, int welds, int components)
        {
            // Negative counts are clamped to zero so they cannot lower the estimate. A worked
            // example: 10,000 parts with no bolts, welds or components gives 3000 + 4100 + 2100 +
            // 4500 = 13,700 ms, times 1.5 = 20,550 ms, which rounds up to 21 s.
            var p = Math.Max(0, parts);
            // A fixed 3 s; ~0.41 ms a part, plus ~0.35 ms on about 60% of them; ~0.25 ms a
            // bolt group or weld; ~2.6 ms a component, ~3.4 ms more on the first 600, and a
            // fixed 6 s when there are any.
            var milliseconds = 3000.0 + p * 0.41 + p * 0.6 * 0.35 + (boltGroups + welds) * 0.25 +
                components * 2.6 + Math.Min(components, 600) * 3.4 + (components > 0 ? 6000 : 0) +
                // ~3 ms a part on the first 1,500 parts.
                Math.Min(p, 1500) * 3;
            // 1.5× is the safety factor.
            return (int)Math.Ceiling(milliseconds * 1.5 / 1000.0);
        }
    }
}
