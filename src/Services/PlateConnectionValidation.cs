/*
 * Turns the raw fields of a plate-connection request into a PlateConnectionSpec, collecting every
 * problem into one shared list and then throwing them all together instead of stopping at the
 * first. Validate checks counts and plate names first. ReadPlate then resolves each plate's
 * anchor, startFrom and sizes against the names dictionary and the member faces, and ReadFitting
 * reads the fitting. Order sorts the plates depth-first so every plate follows the plates it rests
 * on, with the fitting as an extra node. Validate then walks that order, giving each plate the
 * axis of its anchor, before ReadBolts, which needs those axes to test parallel plates, and
 * ReadWelds. The Number and Positive helpers record a problem and return 0, so reading continues
 * past a bad value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    // Validates the fields of a plate_connection_model request into a PlateConnectionSpec -- the
    // plates, the bolt groups, the welds and the fitting -- without touching the model.
    internal static partial class PlateConnectionValidation
    {
        // Counts for one connection, end plate with stiffeners and web bolts with toe bolts
        // included; a request bigger than this is a mistake, not a bigger connection.
        public const int MaxPlates = 20, MaxBoltGroups = 10, MaxRows = 20, MaxColumns = 10,
                         MaxBolts = 200, MaxThrough = 6, MaxWelds = 40, MaxOutlinePoints = 50;
        /// <summary>
        /// Upper bound in mm for optional plate sizes, signed positions (top, across, start),
        /// outline coordinates, bolt rows and columns, and the fitting distance.
        /// </summary>
        public const double MaxSize = 10000;

        /// <summary>
        /// Only used as text in the unknown-key message for a plate, so it must be kept in step
        /// with the keys ReadPlate actually reads.
        /// </summary>
        private const string PlateKeys =
            "name, anchor, thickness, width, height, length, top, topFrom, across, start, " +
            "startFrom, side, outline, material, partName";

        // The fitting of the secondary's end in the ordering: it waits for fitting.to, and
        // plates on secondary.end wait for it.
        private const string FitNode = "\x01fitting";

        /// <summary>
        /// One to forty characters, the first a letter. The fitting node's key begins with a
        /// non-letter character, so no accepted plate name can ever equal it in Order's
        /// dictionaries.
        /// </summary>
        private static readonly Regex NamePattern = new Regex(@"^[A-Za-z][A-Za-z0-9_-]{0,39}$",
            RegexOptions.CultureInvariant);

        // Checks every field and throws one ModelEditValidationException listing all problems;
        // otherwise returns the spec with the plates in an order in which each one's references
        // already exist.
        public static PlateConnectionSpec Validate(string primary, string secondary,
            IReadOnlyList<PlateConnectionPlateDto> plates, IReadOnlyList<PlateConnectionBoltsDto> bolts,
            IReadOnlyList<PlateConnectionWeldDto> welds, PlateConnectionFittingDto fitting,
            string plateMaterial, bool allowExisting, bool preview)
        {
            // An empty or missing plate list is fatal at once: with no plates there is nothing to
            // anchor bolts, welds or a fitting to, so no further checks run.
            if (plates == null || plates.Count == 0)
            {
                throw new ModelEditValidationException(
                    "plates is required: at least one plate, e.g. {name: 'endPlate', anchor: " +
                    "{face: 'primary.face'}, thickness: 18, width: 160, height: 190}.");
            }
            // The count limits are checked before any per-entry loop, so an oversized list is
            // refused with a single message rather than one problem per entry.
            if (plates.Count > MaxPlates)
            {
                throw new ModelEditValidationException(
                    $"plates has {plates.Count} entries; at most {MaxPlates}.");
            }
            // A null bolts or welds list is allowed and simply means no bolt groups or no welds.
            if (bolts != null && bolts.Count > MaxBoltGroups)
            {
                throw new ModelEditValidationException(
                    $"bolts has {bolts.Count} groups; at most {MaxBoltGroups}.");
            }
            if (welds != null && welds.Count > MaxWelds)
            {
                throw new ModelEditValidationException(
                    $"welds has {welds.Count} entries; at most {MaxWelds}.");
            }

            // Unique plate names (case-insensitive), each matching NamePattern and none of them
            // a member's name.
            List<string> problems = new List<string>();
            // Maps a trimmed name to itself under a case-insensitive comparer, so a lookup in any
            // casing returns the spelling as first given. ReadPlate, ReadFitting, ReadBolts and
            // ReadWelds all use it to turn references into that canonical spelling.
            Dictionary<string, string> names = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            // Keeps the trimmed name for every index, including rejected ones, so the second loop
            // can tell which entry first claimed each name.
            string[] cleanNames = new string[plates.Count];
            for (int i = 0; i < plates.Count; i++)
            {
                string label = $"plates[{i}]";
                // A null plate yields an empty name, which the null check below reports before the
                // empty-name rule is reached.
                string name = plates[i]?.Name?.Trim() ?? string.Empty;
                cleanNames[i] = name;
                if (plates[i] == null)
                {
                    problems.Add(label + " is empty.");
                }
                else if (name.Length == 0)
                {
                    problems.Add(label + ": name is required (e.g. 'endPlate').");
                }
                else if (!NamePattern.IsMatch(name))
                {
                    problems.Add(label + ": name '" + name + "' must start with a letter and hold " +
                        "only letters, digits, _ or - (at most 40), no dots or spaces.");
                }
                else if (IsMember(name))
                {
                    problems.Add(label + ": '" + name + "' is reserved for the member; name the " +
                        "plate something else.");
                }
                else if (names.ContainsKey(name))
                {
                    problems.Add(label + ": the name '" + name + "' is used twice (names are " +
                        "case-insensitive).");
                }
                else
                {
                    // Only the first entry with a given name is registered; later ones are
                    // reported as duplicates and never replace it.
                    names[name] = name;
                }
            }

            // Per-plate fields; anchor and startFrom references resolve against the plate names
            // or the member faces.
            List<RawPlate> raw = new List<RawPlate>();
            for (int i = 0; i < plates.Count; i++)
            {
                // A plate is read only when it is non-null, its name was accepted and it is the
                // first entry with that name. For names ['a', 'A'], index 1 finds index 0 first,
                // so it is skipped; without that test it would be read too, because names contains
                // 'a'. Skipped entries become null and add no further problems.
                raw.Add(plates[i] == null || !names.ContainsKey(cleanNames[i]) ||
                    Array.FindIndex(cleanNames, n => string.Equals(n, cleanNames[i],
                        StringComparison.OrdinalIgnoreCase)) != i
                    ? null
                    : ReadPlate(plates[i], i, cleanNames[i], names, problems));
            }

            // The fitting of the secondary's end against a plate or face.
            FittingItemSpec fit = ReadFitting(fitting, names, problems);

            // Solvable order: a plate anchored to another plate waits until that plate exists;
            // the fitting needs fitting.to realised, and a plate that anchors to secondary.end
            // waits until the member has been cut.
            List<RawPlate> ordered = Order(raw.Where(r => r != null).Select(r => r).ToList(), fit, problems);
            // Records each realised plate's axis by name. A plate anchored to another plate
            // inherits that plate's axis, and ReadBolts later reads this map.
            Dictionary<string, JointAxis> axes = new Dictionary<string, JointAxis>(
                StringComparer.OrdinalIgnoreCase);
            List<PlateItemSpec> realised = new List<PlateItemSpec>();
            // Because Order puts every plate after its anchor, the anchor plate's axis is already
            // in axes when its dependants are reached.
            foreach (RawPlate r in ordered)
            {
                JointAxis local;
                if (r.AnchorIsPlate)
                {
                    // The anchor plate can be missing only if ReadPlate rejected it, and that
                    // plate's own problems are already listed. This plate is skipped silently, and
                    // so are any plates stacked on it.
                    if (!axes.TryGetValue(r.Anchor, out local))
                    {
                        continue;
                    }
                }
                else
                {
                    // Anchor already holds the canonical face name that ReadPlate obtained from
                    // PlateFaces.Find, so this lookup finds it.
                    local = PlateFaces.Find(r.Anchor).Axis;
                }
                axes[r.Name] = local;
                // CheckSizes needs the axis, which is only known at this point, so size rules
                // cannot be applied in ReadPlate.
                CheckSizes(r, local, problems);
                // A startFrom plate comes earlier in the order, so its axis is known if it was
                // realised. If it was not realised, no check is made here.
                if (r.StartFromIsPlate && axes.TryGetValue(r.StartFrom, out JointAxis cut3)
                    && cut3 != JointAxis.Out)
                {
                    problems.Add("plate " + r.Name + ": startFrom '" + r.StartFrom + "' must be " +
                        "a plate facing out (on primary.face, primary.web, secondary.end or a plate " +
                        "on one of them); it lies on another kind of face.");
                }
                // Unlike RawPlate, PlateItemSpec carries the axis resolved above.
                realised.Add(new PlateItemSpec(r.Name, r.Anchor, r.AnchorIsPlate, r.Offset,
                    r.Thickness, r.Width, r.Height, r.Length, r.Top, r.TopFrom, r.Across,
                    r.Start, r.StartFrom, r.StartFromIsPlate, r.Inward, r.Outline, r.Material,
                    r.PartName, local));
            }
            // fitting.to must be a plate that faces out, square to the secondary.
            if (fit?.To != null && axes.TryGetValue(fit.To, out JointAxis toAxis)
                && toAxis != JointAxis.Out)
            {
                // This check runs after the loop so that every realised plate's axis is available.
                // Order only guarantees that fitting.to comes before plates on secondary.end.
                problems.Add("fitting.to '" + fit.To + "' must be a plate square to the secondary " +
                    "(on primary.face, primary.web or a plate on one of them), so the secondary's " +
                    "end can be fitted against it.");
            }

            // Bolt groups and welds reference plates or the members.
            List<BoltGroupItemSpec> boltGroups = ReadBolts(bolts, names, axes, problems);
            // ReadWelds only needs the names; ReadBolts also needs the axes gathered above, so
            // both run after the plates are realised.
            List<WeldItemSpec> welds2 = ReadWelds(welds, names, problems);

            // Problems are numbered in the order they were found, for example "1) plates[0]: name
            // is required ... | 2) bolts[0]: size ... is required."
            if (problems.Count > 0)
            {
                throw new ModelEditValidationException(
                    $"Refused before reading the model ({problems.Count} problem(s); nothing was " +
                    "changed): " + string.Join(" | ",
                        problems.Select((p, i) => $"{i + 1}) {p}")));
            }
            // Only reached with no problems, so every realised plate, bolt group and weld passed
            // all checks.
            return new PlateConnectionSpec(primary, secondary, realised, boltGroups, welds2, fit,
                ModelEditValidation.OptionalText(plateMaterial), allowExisting, preview,
                false);
        }

        /// <summary>
        /// Case-insensitive test for the two member names. It reserves them against plate names and
        /// recognises members in bolt through lists and weld between lists, where they are stored
        /// in lower case.
        /// </summary>
        private static bool IsMember(string name)
        {
            return string.Equals(name, "primary", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "secondary", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when this plate added any problem, so a partly valid plate never reaches
        /// ordering or realising. The anchor is looked up among the plate names first, then among
        /// the member faces.
        /// </summary>
        private static RawPlate ReadPlate(PlateConnectionPlateDto dto, int index, string name,
            Dictionary<string, string> names, List<string> problems)
        {
            string label = "plate " + name;
            // Counts problems before this plate's checks; compared at the end to decide whether to
            // return a plate or null.
            int before = problems.Count;
            Unknown(dto.UnknownKeys, label, PlateKeys, problems);

            string anchor = string.Empty;
            bool anchorIsPlate = false;
            double offset = 0;
            if (dto.Anchor == null || string.IsNullOrWhiteSpace(dto.Anchor.Face))
            {
                problems.Add(label + ": anchor is required, e.g. anchor: {face: 'primary.face'} or " +
                    "{face: 'sidePlate'} to stack it on another plate.");
            }
            else
            {
                Unknown(dto.Anchor.UnknownKeys, label + ".anchor", "face, offset", problems);
                string face = dto.Anchor.Face.Trim();
                // TryGetValue returns the canonical spelling, so a reference written 'ENDPLATE' is
                // stored as the name first given, for example 'endPlate'.
                if (names.TryGetValue(face, out string anchorPlate))
                {
                    anchor = anchorPlate;
                    anchorIsPlate = true;
                    if (string.Equals(anchorPlate, name, StringComparison.OrdinalIgnoreCase))
                    {
                        problems.Add(label + ": a plate cannot be anchored to itself.");
                    }
                }
                else
                {
                    PlateFaceKind kind = PlateFaces.Find(face);
                    if (kind != null)
                    {
                        anchor = kind.Name;
                    }
                    else
                    {
                        // Lists the other plate names as hints only when there is more than one
                        // plate, and leaves out this plate's own name.
                        problems.Add(label + ": unknown anchor face '" + face + "'. Use one of: " +
                            PlateFaces.Names(null) + "; or another plate's name" +
                            (names.Count > 1
                                ? " (" + string.Join(", ", names.Values.Where(n =>
                                    !string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) + ")"
                                : string.Empty) + ".");
                    }
                }
                if (dto.Anchor.Offset.HasValue)
                {
                    // An out-of-range offset is recorded and becomes 0 through Number; the plate
                    // is still rejected by the problem count at the end.
                    offset = Number(dto.Anchor.Offset.Value, label + ".anchor.offset", 0, 1000, problems);
                }
            }

            double thickness = 0;
            if (dto.Thickness.HasValue)
            {
                // Thickness must be above 0 and at most 200 mm; unlike the outline sizes, it is
                // required for every plate.
                thickness = Positive(dto.Thickness.Value, label + ".thickness", 200, problems);
            }
            else
            {
                problems.Add(label + ": thickness is required, mm.");
            }
            // Width, height and length are all optional here. Which two are required depends on
            // the plate's axis, which CheckSizes applies once the order is known.
            double? width = OptionalPositive(dto.Width, label + ".width", problems);
            double? height = OptionalPositive(dto.Height, label + ".height", problems);
            double? length = OptionalPositive(dto.Length, label + ".length", problems);
            // Positions may be negative, within plus or minus MaxSize.
            double? top = dto.Top.HasValue
                ? Number(dto.Top.Value, label + ".top", -MaxSize, MaxSize, problems)
                : (double?)null;
            double? across = dto.Across.HasValue
                ? Number(dto.Across.Value, label + ".across", -MaxSize, MaxSize, problems)
                : (double?)null;
            double? start = dto.Start.HasValue
                ? Number(dto.Start.Value, label + ".start", -MaxSize, MaxSize, problems)
                : (double?)null;

            // The level that top is measured from defaults to the secondary's top flange. Only
            // faces whose axis is Up count as levels.
            string topFrom = "secondary.topFlange.top";
            if (!string.IsNullOrWhiteSpace(dto.TopFrom))
            {
                PlateFaceKind level = PlateFaces.Find(dto.TopFrom);
                if (level == null || level.Axis != JointAxis.Up)
                {
                    problems.Add(label + ": topFrom '" + dto.TopFrom.Trim() + "' is not a level. " +
                        "Use one of: " + PlateFaces.Names(JointAxis.Up) + " (also secondary.top, " +
                        "secondary.bottom, primary.top, primary.bottom).");
                }
                else
                {
                    topFrom = level.Name;
                }
            }

            // Defaults to primary.face. A face must have the Out axis; a plate reference is
            // accepted here, and its axis is checked later in Validate once it is known.
            string startFrom = "primary.face";
            bool startFromIsPlate = false;
            if (!string.IsNullOrWhiteSpace(dto.StartFrom))
            {
                string reference = dto.StartFrom.Trim();
                if (names.TryGetValue(reference, out string startPlate))
                {
                    startFrom = startPlate;
                    startFromIsPlate = true;
                    if (string.Equals(startPlate, name, StringComparison.OrdinalIgnoreCase))
                    {
                        problems.Add(label + ": startFrom cannot be the plate itself.");
                    }
                }
                else
                {
                    PlateFaceKind startFace = PlateFaces.Find(reference);
                    if (startFace != null && startFace.Axis == JointAxis.Out)
                    {
                        startFrom = startFace.Name;
                    }
                    else
                    {
                        problems.Add(label + ": startFrom '" + reference + "' must be a face square " +
                            "to the secondary (" + PlateFaces.Names(JointAxis.Out) + ") or a plate name.");
                    }
                }
            }

            // Defaults to out. "out"/"outward" and "in"/"inward" are accepted in any case;
            // anything else is a problem.
            bool inward = false;
            if (!string.IsNullOrWhiteSpace(dto.Side))
            {
                string side = dto.Side.Trim();
                if (string.Equals(side, "out", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(side, "outward", StringComparison.OrdinalIgnoreCase))
                {
                    inward = false;
                }
                else if (string.Equals(side, "in", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(side, "inward", StringComparison.OrdinalIgnoreCase))
                {
                    inward = true;
                }
                else
                {
                    problems.Add(label + ": side must be out (default: the thickness goes away from " +
                        "the anchor's material) or in.");
                }
            }

            // Null when no outline was given or when the outline failed a check; the failure case
            // is told apart by the problem count.
            IReadOnlyList<(double, double)> outline = ReadOutline(dto.Outline, label, problems);
            // Without a partName, the plate name is used in upper case, so 'endPlate' becomes
            // 'ENDPLATE'; either way it may be at most 60 characters.
            string partName = ModelEditValidation.OptionalText(dto.PartName) ?? name.ToUpperInvariant();
            if (partName.Length > 60)
            {
                problems.Add(label + ": partName is longer than 60 characters.");
            }

            if (problems.Count > before)
            {
                return null;
            }
            return new RawPlate(name, anchor, anchorIsPlate, offset, thickness, width, height, length,
                top, topFrom, across, start, startFrom, startFromIsPlate, inward, outline,
                ModelEditValidation.OptionalText(dto.Material), partName);
        }

        /// <summary>
        /// Returns null when the outline is absent, the wrong size, has a point missing a
        /// coordinate, or fails the polygon check. A coordinate out of range is recorded and stored
        /// as 0 by Number, and ReadPlate then rejects the plate through its problem count.
        /// </summary>
        private static IReadOnlyList<(double, double)> ReadOutline(
            IReadOnlyList<PlateOutlinePointDto> outline, string label, List<string> problems)
        {
            if (outline == null)
            {
                return null;
            }
            // A polygon needs at least three corners; the upper bound is MaxOutlinePoints, 50.
            if (outline.Count < 3 || outline.Count > MaxOutlinePoints)
            {
                problems.Add($"{label}: outline needs 3 to {MaxOutlinePoints} points {{u, v}}; " +
                    $"{outline.Count} given.");
                return null;
            }
            List<(double, double)> points = new List<(double, double)>();
            for (int i = 0; i < outline.Count; i++)
            {
                PlateOutlinePointDto point = outline[i];
                // Stops at the first incomplete point, so a list of half-filled points yields one
                // problem instead of many.
                if (point?.U == null || point.V == null)
                {
                    problems.Add($"{label}.outline[{i}] needs both u and v.");
                    return null;
                }
                Unknown(point.UnknownKeys, $"{label}.outline[{i}]", "u, v", problems);
                points.Add((Number(point.U.Value, $"{label}.outline[{i}].u", -MaxSize, MaxSize, problems),
                    Number(point.V.Value, $"{label}.outline[{i}].v", -MaxSize, MaxSize, problems)));
            }
            // CheckPolygon returns null for an acceptable polygon, otherwise the text of the
            // problem, which is appended to the plate's label.
            string polygonProblem = PlateConnectionGeometry.CheckPolygon(points);
            if (polygonProblem != null)
            {
                problems.Add(label + ": outline " + polygonProblem);
                return null;
            }
            return points;
        }

        // Depth-first order over the plate references; a circle is reported once and leaves
        // nothing to build.
        private static List<RawPlate> Order(List<RawPlate> plates, FittingItemSpec fit,
            List<string> problems)
        {
            // Names are unique by now, because duplicates and rejected plates were dropped to null
            // before this list was built.
            Dictionary<string, RawPlate> byName = plates.ToDictionary(p => p.Name,
                StringComparer.OrdinalIgnoreCase);
            // Maps each node to the nodes that must be realised before it: the anchor plate, the
            // startFrom plate, and the fitting for plates touching secondary.end.
            Dictionary<string, List<string>> deps = new Dictionary<string, List<string>>(
                StringComparer.OrdinalIgnoreCase);
            foreach (RawPlate plate in plates)
            {
                List<string> needs = new List<string>();
                if (plate.AnchorIsPlate)
                {
                    needs.Add(plate.Anchor);
                }
                if (plate.StartFromIsPlate)
                {
                    needs.Add(plate.StartFrom);
                }
                // An exact comparison works because ReadPlate stores the canonical face name from
                // PlateFaces. Such a plate has to wait until the secondary's end has been fitted.
                if (plate.Anchor == "secondary.end" || plate.StartFrom == "secondary.end")
                {
                    needs.Add(FitNode);
                }
                deps[plate.Name] = needs;
            }
            string fitTo = fit?.To;
            // The fitting node is always present. It depends on fitting.to when there is one; with
            // a distance fitting or no fitting it has no dependencies.
            deps[FitNode] = fitTo == null ? new List<string>() : new List<string> { fitTo };

            // A node in state 1 is on the current path and one in state 2 is finished, so meeting
            // a state-1 node again means a circle.
            Dictionary<string, int> state = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<RawPlate> order = new List<RawPlate>();
            bool reported = false;

            // Post-order visit: all of a node's needs are added before the node itself. For
            // example, if A is anchored on B and B on primary.face, then Visit(A) visits B, adds
            // B, then adds A.
            void Visit(string node, List<string> path)
            {
                if (state.TryGetValue(node, out int seen))
                {
                    if (seen == 1 && !reported)
                    {
                        reported = true;
                        // The circle runs from the node's first place on the path back to itself.
                        // For path [a, b, fitting] revisiting a, it reads "a -> b -> the fitting
                        // (secondary.end) -> a".
                        IEnumerable<string> circle = path
                            .Skip(path.FindIndex(n => string.Equals(n, node, StringComparison.OrdinalIgnoreCase)))
                            .Concat(new[] { node })
                            .Select(n => n == FitNode ? "the fitting (secondary.end)" : n);
                        problems.Add("the plates are anchored in a circle: " + string.Join(" -> ", circle) +
                            ". Each plate must sit on a member face or on a plate placed before it; " +
                            "fitting.to cannot be a plate that itself sits on secondary.end.");
                    }
                    return;
                }
                state[node] = 1;
                path.Add(node);
                foreach (string next in deps.TryGetValue(node, out List<string> nodeNeeds)
                    ? nodeNeeds : new List<string>())
                {
                    // References to plates that failed reading are not in byName and are skipped,
                    // so only the fitting node and realised plates are visited.
                    if (byName.ContainsKey(next) || next == FitNode)
                    {
                        Visit(next, path);
                    }
                }
                path.RemoveAt(path.Count - 1);
                state[node] = 2;
                // The fitting node is not a plate, so it only orders its neighbours and is never
                // put in the result.
                if (byName.TryGetValue(node, out RawPlate found))
                {
                    order.Add(found);
                }
            }

            foreach (RawPlate root in plates)
            {
                Visit(root.Name, new List<string>());
            }
            // A circle empties the order, so Validate realises no plates. Its problem is already
            // recorded, so the final throw follows.
            return reported ? new List<RawPlate>() : order;
        }

        /// <summary>
        /// Reads each group independently, builds a group only when it added no problems and has a
        /// layout plate, and sums bolts over all groups against MaxBolts.
        /// </summary>
        private static List<BoltGroupItemSpec> ReadBolts(IReadOnlyList<PlateConnectionBoltsDto> bolts,
            Dictionary<string, string> names, Dictionary<string, JointAxis> axes, List<string> problems)
        {
            List<BoltGroupItemSpec> groups = new List<BoltGroupItemSpec>();
            if (bolts == null)
            {
                return groups;
            }
            // A running bolt count over all groups, including groups that are rejected.
            int total = 0;
            // Unnamed groups become 'bolts1', 'bolts2' and so on by position; the set catches
            // repeats case-insensitively.
            HashSet<string> groupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < bolts.Count; i++)
            {
                PlateConnectionBoltsDto dto = bolts[i];
                string label = $"bolts[{i}]";
                if (dto == null)
                {
                    problems.Add(label + " is empty.");
                    continue;
                }
                int before = problems.Count;
                Unknown(dto.UnknownKeys, label,
                    "name, through, rows, gauge, columns, size, standard, type, boltOptions", problems);
                // Problems from the bolt options are added to the same list, so they also count
                // against this group through the before count.
                problems.AddRange(BoltSettings.Problems(dto.BoltOptions, label + ".boltOptions"));
                string groupName = ModelEditValidation.OptionalText(dto.Name) ?? $"bolts{i + 1}";
                if (!groupNames.Add(groupName))
                {
                    problems.Add(label + ": the bolt group name '" + groupName + "' is used twice.");
                }

                List<string> through = new List<string>();
                // Needs 2 to MaxThrough (6) parts. A wrong count skips the entries entirely,
                // leaving through empty.
                if (dto.Through == null || dto.Through.Count < 2 || dto.Through.Count > MaxThrough)
                {
                    problems.Add($"{label}: through needs 2 to {MaxThrough} parts the bolts pass " +
                        "through, plates first, e.g. ['endPlate', 'sidePlate'] or ['endPlate', 'primary'].");
                }
                else
                {
                    foreach (string entry in dto.Through)
                    {
                        string part = (entry ?? string.Empty).Trim();
                        // Members are stored in lower case and plates in their canonical spelling,
                        // so the duplicate test below also catches 'Primary' next to 'primary'.
                        string known = IsMember(part) ? part.ToLowerInvariant()
                            : names.TryGetValue(part, out string plate) ? plate : null;
                        if (known == null)
                        {
                            problems.Add(label + ": through '" + part + "' is not a plate (" +
                                string.Join(", ", names.Values) + ") nor primary/secondary.");
                        }
                        else if (through.Contains(known, StringComparer.OrdinalIgnoreCase))
                        {
                            problems.Add(label + ": through lists '" + known + "' twice.");
                        }
                        else
                        {
                            through.Add(known);
                        }
                    }
                }

                // The first plate listed is the one on which rows and columns are measured;
                // members are never the layout.
                string layout = through.FirstOrDefault(t => !IsMember(t));
                // This case needs at least two valid entries that are all members, for example
                // ['primary', 'secondary'].
                if (through.Count >= 2 && layout == null)
                {
                    problems.Add(label + ": through must name at least one plate: the first plate " +
                        "listed is where rows and columns are measured.");
                }
                else if (layout != null && axes.TryGetValue(layout, out JointAxis layoutAxis))
                {
                    // Every other plate in the list must share the layout plate's axis. Plates
                    // with no recorded axis are not compared.
                    foreach (string other in through.Where(t => !IsMember(t) && t != layout))
                    {
                        if (axes.TryGetValue(other, out JointAxis otherAxis) && otherAxis != layoutAxis)
                        {
                            problems.Add(label + ": " + layout + " and " + other + " are not parallel, " +
                                "so one bolt cannot pass through both.");
                        }
                    }
                }

                List<double> rows = new List<double>();
                // Between 1 and MaxRows (20) rows, each above 0 and at most MaxSize.
                if (dto.Rows == null || dto.Rows.Count == 0 || dto.Rows.Count > MaxRows)
                {
                    problems.Add($"{label}: rows needs 1 to {MaxRows} distances below the layout " +
                        "plate's top edge, e.g. [27, 113, 168].");
                }
                else
                {
                    for (int r = 0; r < dto.Rows.Count; r++)
                    {
                        rows.Add(Positive(dto.Rows[r], $"{label}.rows[{r}]", MaxSize, problems));
                        // Compares the raw values and stops at the first pair that does not
                        // increase, so [27, 113, 100] gives one problem, found at index 2.
                        if (r > 0 && dto.Rows[r] <= dto.Rows[r - 1])
                        {
                            problems.Add(label + ": rows are distances from the plate's TOP edge and " +
                                "must increase from top to bottom.");
                            break;
                        }
                    }
                }

                double? gauge = null;
                List<double> columns = null;
                // Gauge and columns are mutually exclusive. Gauge means two columns centred on the
                // plate; with neither given, gauge and columns stay null.
                if (dto.Gauge.HasValue && dto.Columns != null)
                {
                    problems.Add(label + ": give gauge (two columns centred on the plate) or columns " +
                        "(each from the plate's left edge), not both.");
                }
                else if (dto.Gauge.HasValue)
                {
                    gauge = Positive(dto.Gauge.Value, label + ".gauge", MaxSize, problems);
                }
                else if (dto.Columns != null)
                {
                    if (dto.Columns.Count == 0 || dto.Columns.Count > MaxColumns)
                    {
                        problems.Add($"{label}: columns needs 1 to {MaxColumns} distances from the " +
                            "layout plate's left edge.");
                    }
                    else
                    {
                        columns = new List<double>();
                        for (int c = 0; c < dto.Columns.Count; c++)
                        {
                            // Columns are measured from the left edge, so 0 is allowed, unlike
                            // rows.
                            columns.Add(Number(dto.Columns[c], $"{label}.columns[{c}]", 0, MaxSize, problems));
                            if (c > 0 && dto.Columns[c] <= dto.Columns[c - 1])
                            {
                                problems.Add(label + ": columns must increase from left to right.");
                                break;
                            }
                        }
                    }
                }

                double size = 0;
                if (dto.Size.HasValue)
                {
                    // The diameter must be above 0 and at most 64 mm, and is required.
                    size = Positive(dto.Size.Value, label + ".size", 64, problems);
                }
                else
                {
                    problems.Add(label + ": size (bolt diameter, mm, e.g. 16 for M16) is required.");
                }
                string standard = ModelEditValidation.OptionalText(dto.Standard) ?? string.Empty;
                // Defaults to site. "shop" is accepted as another name for workshop, and any other
                // text leaves type empty, which marks it as a problem.
                string type = "site";
                if (!string.IsNullOrWhiteSpace(dto.Type))
                {
                    switch (dto.Type.Trim().ToLowerInvariant())
                    {
                        case "site":
                            type = "site";
                            break;
                        case "workshop":
                        case "shop":
                            type = "workshop";
                            break;
                        default:
                            type = string.Empty;
                            break;
                    }
                    if (type.Length == 0)
                    {
                        problems.Add(label + ": type must be site or workshop (shop).");
                    }
                }

                // Bolts per group are rows times columns: 3 rows with a gauge give 6 bolts, 3 rows
                // with 4 columns give 12, and 3 rows with neither give 3.
                total += rows.Count * (gauge.HasValue ? 2 : columns?.Count ?? 1);
                // Requires no new problems and a layout plate; a group whose through list was
                // refused has no layout and is not built.
                if (problems.Count == before && layout != null)
                {
                    groups.Add(new BoltGroupItemSpec(groupName, through, layout, rows, gauge, columns,
                        size, standard, type, dto.BoltOptions));
                }
            }
            // The limit is checked once over all groups, so it is reported as a single problem
            // even when several groups are large.
            if (total > MaxBolts)
            {
                problems.Add($"{total} bolts in all; at most {MaxBolts}.");
            }
            return groups;
        }

        /// <summary>
        /// Each weld needs exactly two known parts, not the same part twice and not a pair already
        /// welded; size and type are optional.
        /// </summary>
        private static List<WeldItemSpec> ReadWelds(IReadOnlyList<PlateConnectionWeldDto> welds,
            Dictionary<string, string> names, List<string> problems)
        {
            List<WeldItemSpec> items = new List<WeldItemSpec>();
            if (welds == null)
            {
                return items;
            }
            // Pairs are keyed in sorted order, so ['primary', 'endPlate'] and ['endPlate',
            // 'primary'] both give "endPlate|primary" and the second is refused.
            HashSet<string> pairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < welds.Count; i++)
            {
                PlateConnectionWeldDto dto = welds[i];
                string label = $"welds[{i}]";
                if (dto == null)
                {
                    problems.Add(label + " is empty.");
                    continue;
                }
                int before = problems.Count;
                Unknown(dto.UnknownKeys, label, "between, size, type, shop, bothSides", problems);

                List<string> parts = new List<string>();
                if (dto.Between == null || dto.Between.Count != 2)
                {
                    problems.Add(label + ": between needs exactly two parts [main, secondary], e.g. " +
                        "['primary', 'sidePlate'] or ['secondary', 'endPlate'].");
                }
                else
                {
                    foreach (string entry in dto.Between)
                    {
                        string part = (entry ?? string.Empty).Trim();
                        string known = IsMember(part) ? part.ToLowerInvariant()
                            : names.TryGetValue(part, out string plate) ? plate : null;
                        if (known == null)
                        {
                            problems.Add(label + ": '" + part + "' is not a plate (" +
                                string.Join(", ", names.Values) + ") nor primary/secondary.");
                        }
                        else
                        {
                            parts.Add(known);
                        }
                    }
                    if (parts.Count == 2 && string.Equals(parts[0], parts[1], StringComparison.OrdinalIgnoreCase))
                    {
                        problems.Add(label + ": a part cannot be welded to itself.");
                    }
                    else if (parts.Count == 2 &&
                        !pairs.Add(string.Join("|", parts.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))))
                    {
                        problems.Add(label + ": " + parts[0] + " and " + parts[1] + " are welded twice.");
                    }
                }

                // Size is optional and stays 0 when absent; when given it must be above 0 and at
                // most 50.
                double size = 0;
                if (dto.Size.HasValue)
                {
                    size = Positive(dto.Size.Value, label + ".size", 50, problems);
                }
                // The type defaults to fillet. The text as written is kept alongside the parsed
                // type in WeldItemSpec.
                string typeText = ModelEditValidation.OptionalText(dto.Type) ?? "fillet";
                string type = string.Empty;
                try
                {
                    type = DetailValidation.ParseWeldType(typeText, "fillet", label + ".type");
                    if (type == "WELD_TYPE_NONE")
                    {
                        problems.Add(label + ": type none is not a weld.");
                    }
                }
                catch (ModelEditValidationException ex)
                {
                    // The parser reports a bad type by throwing; turning that into a problem lets
                    // validation carry on.
                    problems.Add(ex.Message);
                }
                // No new problems means between passed, so parts holds exactly two entries here.
                if (problems.Count == before)
                {
                    // shop and bothSides default to true when not given.
                    items.Add(new WeldItemSpec(parts[0], parts[1], size, type, typeText,
                        dto.Shop ?? true, dto.BothSides ?? true));
                }
            }
            return items;
        }

        // The fitting of the secondary's end: against a plate (to, with an optional gap) or at a
        // distance out from the primary's face; null when none is asked.
        private static FittingItemSpec ReadFitting(PlateConnectionFittingDto fitting,
            Dictionary<string, string> names, List<string> problems)
        {
            if (fitting == null)
            {
                return null;
            }
            Unknown(fitting.UnknownKeys, "fitting", "to, gap, distance", problems);
            bool hasTo = !string.IsNullOrWhiteSpace(fitting.To);
            // Exactly one of to and distance must be present; giving both or neither fails with
            // the same message.
            if (hasTo == fitting.Distance.HasValue)
            {
                problems.Add("fitting: give to (a plate name, with gap?) or distance (mm out from the primary's face), " +
                    "exactly one of them.");
                return null;
            }
            if (!hasTo)
            {
                if (fitting.Gap.HasValue)
                {
                    problems.Add("fitting.gap goes with fitting.to; a distance fitting takes none.");
                }
                // A distance fitting has no target plate and a gap of 0. The distance runs from 0
                // to MaxSize.
                return new FittingItemSpec(null, 0, Number(fitting.Distance.Value, "fitting.distance", 0, MaxSize, problems));
            }
            // Only plate names are accepted here, not member faces; the canonical spelling is
            // kept.
            if (!names.TryGetValue(fitting.To.Trim(), out string plate))
            {
                problems.Add("fitting.to '" + fitting.To.Trim() + "' is not one of the plates (" +
                    string.Join(", ", names.Values) + ").");
                return null;
            }
            // The gap runs from 0 to 1000 and defaults to 0 when not given.
            double gap = fitting.Gap.HasValue ? Number(fitting.Gap.Value, "fitting.gap", 0, 1000, problems) : 0;
            return new FittingItemSpec(plate, gap, null);
        }

        // The sizes a plate's face needs, unless an outline gives its shape: a plate facing out is
        // width x height, one across the joint length x height, one lying up length x width.
        private static void CheckSizes(RawPlate r, JointAxis axis, List<string> problems)
        {
            // An outline gives the plate's shape on its face, so no sizes are required or
            // forbidden.
            if (r.Outline != null)
            {
                return;
            }
            // Picks the two sizes the axis needs and the one it forbids; the default arm covers Up
            // and any other axis. A plate on primary.face (Out) without height is told height is
            // required, and one that also gives length is told it takes width and height, not
            // length.
            var (needed, extra) = axis switch
            {
                JointAxis.Out => (new[] { ("width", r.Width), ("height", r.Height) }, ("length", r.Length)),
                JointAxis.Across => (new[] { ("length", r.Length), ("height", r.Height) }, ("width", r.Width)),
                _ => (new[] { ("length", r.Length), ("width", r.Width) }, ("height", r.Height)),
            };
            string sizes = needed[0].Item1 + " and " + needed[1].Item1;
            foreach (var (word, value) in needed)
            {
                if (value == null)
                {
                    problems.Add("plate " + r.Name + ": " + word + " is required; on its face a plate takes " + sizes + " (or an outline).");
                }
            }
            // The unused third size is refused rather than ignored.
            if (extra.Item2 != null)
            {
                problems.Add("plate " + r.Name + ": on its face a plate takes " + sizes + ", not " + extra.Item1 + ".");
            }
        }

        /// <summary>
        /// Lists all unknown keys of one object in a single problem, together with the keys that
        /// are allowed.
        /// </summary>
        private static void Unknown(Dictionary<string, JsonElement> unknown, string name, string allowed,
            List<string> problems)
        {
            if (unknown != null && unknown.Count > 0)
            {
                problems.Add(name + ": unknown key(s) " +
                    string.Join(", ", unknown.Keys.Select(k => "'" + k + "'")) +
                    ". Allowed keys: " + allowed + ".");
            }
        }

        /// <summary>
        /// Rejects NaN, infinities and values outside the inclusive range. It returns 0 instead of
        /// throwing so that callers keep reading, and the message is formatted with the invariant
        /// culture.
        /// </summary>
        private static double Number(double value, string name, double min, double max, List<string> problems)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max)
            {
                problems.Add(FormattableString.Invariant(
                    $"{name} must be a number from {min} to {max} (got {value})."));
                return 0;
            }
            return value;
        }

        /// <summary>
        /// Like Number, but 0 itself is refused: values must be above 0 and at most max.
        /// </summary>
        private static double Positive(double value, string name, double max, List<string> problems)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || value > max)
            {
                problems.Add(FormattableString.Invariant(
                    $"{name} must be more than 0 and at most {max} (got {value})."));
                return 0;
            }
            return value;
        }

        /// <summary>
        /// An absent value stays null with no problem; a present one must be above 0 and at most
        /// MaxSize.
        /// </summary>
        private static double? OptionalPositive(double? value, string name, List<string> problems)
        {
            if (!value.HasValue)
            {
                return null;
            }
            return Positive(value.Value, name, MaxSize, problems);
        }

        /// <summary>
        /// Formats with at most one decimal and no trailing zero, independent of culture: 12.0
        /// gives "12" and 7.5 gives "7.5".
        /// </summary>
        internal static string F(double value)
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A plate's fields after reading but before its axis is known; Validate adds the axis when
        /// it builds the PlateItemSpec.
        /// </summary>
        private sealed record RawPlate(string Name, string Anchor, bool AnchorIsPlate, double Offset,
            double Thickness, double? Width, double? Height, double? Length, double? Top,
            string TopFrom, double? Across, double? Start, string StartFrom, bool StartFromIsPlate,
            bool Inward, IReadOnlyList<(double, double)> Outline, string Material, string PartName);
    }
}
