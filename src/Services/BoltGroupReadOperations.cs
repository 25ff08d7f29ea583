using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    public static class BoltGroupReadOperations
    {
        public const int MaxGroups = 50;
        /// <summary>
        /// Cap for the compact listing below. One short row per group, no per-group detail
        /// queries: a whole connection's worth fits without filtering first.
        /// </summary>
        public const int MaxGroupsCompact = 500;
        /// <summary>
        /// Cap on the bolt positions reported for one group. A packed bolt pattern can hold
        /// hundreds or thousands; the layout, counts and bounding box say what the pattern is,
        /// and the full list would flood the response.
        /// </summary>
        public const int MaxPositionsPerGroup = 300;

        /// <summary>
        /// Reads each requested bolt group into a DTO; anything that does not resolve, is not a
        /// bolt group or throws while being read is listed in skipped with its reason, so one bad
        /// entry never fails the whole call. Compact mode raises the cap from 50 to 500 and returns
        /// rows plus a shared part list in place of the full items.
        /// </summary>
        public static BoltGroupsResultDto Get(Model model, List<string> guids, bool compact = false, bool partGuids = false)
        {
            // Everything runs inside GlobalPlane.Run, so the points, positions and axes read below
            // are taken in that plane, not in whatever work plane the user has set.
            return GlobalPlane.Run(model, () =>
            {
                var selected = ModelEditOperations.ResolveGuidsOrSelection(model, guids,
                    compact ? MaxGroupsCompact : MaxGroups, "read", "guids", null);
                var items = new List<BoltGroupInfoDto>();
                var skipped = new List<string>();
                // A group's parts are usually shared with every other group on the same
                // connection; reading each one once keeps the response short.
                var partCache = new Dictionary<int, BoltedPartDto>();
                foreach (var text in selected)
                {
                    string err;
                    var obj = ModelEditOperations.Resolve(model, text, out err);
                    if (obj == null) { skipped.Add(text + ": " + err); continue; }
                    if (!(obj is BoltGroup group)) { skipped.Add(text + ": a " + obj.GetType().Name + ", not a bolt group."); continue; }
                    try
                    {
                        items.Add(Describe(model, group, compact, partCache));
                    }
                    catch (Exception e)
                    {
                        skipped.Add(text + ": could not be read (" + e.Message + ").");
                    }
                }
                // The message tells the reader what compact mode left out and how to get it, so a
                // follow-up call can ask for the detail directly.
                var message = $"{items.Count} bolt group(s) read" + (skipped.Count > 0 ? $"; {skipped.Count} object(s) skipped." : ".")
                    + (compact
                        ? " Compact: one short row per group (compact; type left out for a BoltArray)"
                            + " and each bolted part once (parts, by id; its name left out when it is Tekla's default PLATE, BEAM or COLUMN"
                            + (partGuids ? string.Empty : ", no GUID: partGuids=true adds them")
                            + "); no bolt positions, line, spacings, axis or nut/washer flags (call without compact for those, 50 groups at a time)."
                        : StandardHoleNote(items));
                if (compact)
                {
                    // Compact mode sets the item list to null and sends only the rows and the part
                    // list.
                    var (rows, parts) = ToCompact(items, partGuids);
                    return new BoltGroupsResultDto(items.Count, null, skipped, message)
                    {
                        Compact = rows,
                        Parts = parts,
                    };
                }
                return new BoltGroupsResultDto(items.Count, items, skipped, message);
            });
        }

        /// <summary>
        /// Compact rows for the listing: the group's type (left out when it is an ordinary
        /// BoltArray), the bolt, its count, flags for holes-only groups and non-standard holes,
        /// the tolerance (left out at its 2 mm default), the bolt length and the ids of the parts
        /// it joins, plus each bolted part once.
        /// </summary>
        internal static (List<BoltGroupCompactDto> Rows, List<BoltedPartBriefDto> Parts) ToCompact(
            IEnumerable<BoltGroupInfoDto> groups, bool partGuids = false)
        {
            // Invariant culture keeps the decimal point a dot, so 16.5 never becomes "16,5" on a
            // machine with a comma culture.
            var ci = CultureInfo.InvariantCulture;
            var rows = new List<BoltGroupCompactDto>();
            var parts = new List<BoltedPartBriefDto>();
            // Holds part IDs already written, so a plate shared by ten groups appears once in
            // parts while every row still lists its ID.
            var reported = new HashSet<int>();
            foreach (var g in groups)
            {
                var flags = new List<string>();
                if (g.Holes != null)
                {
                    if (!g.Holes.BoltsIncluded) flags.Add("holes only");
                    // A "standard" hole with nonzero slot dimensions is reported as a slot.
                    if (g.Holes.Type == "slotted" ||
                        (g.Holes.Type == "standard" && (Math.Abs(g.Holes.SlotX) > 1e-6 || Math.Abs(g.Holes.SlotY) > 1e-6)))
                        flags.Add(string.Format(ci, "slotted {0:0.#}x{1:0.#}", g.Holes.SlotX, g.Holes.SlotY));
                    else if (g.Holes.Type != "standard")
                        flags.Add(g.Holes.Type);
                }
                else if (!g.Bolt)
                {
                    flags.Add("holes only");
                }
                // With no standard, the format leaves two spaces ("M20  site"); the Replace folds
                // them into one.
                var boltDesc = string.Format(ci, "M{0:0.#} {1} {2}", g.BoltSize, (g.BoltStandard ?? string.Empty).Trim(), g.BoltType)
                    .Replace("  ", " ");
                rows.Add(new BoltGroupCompactDto(
                    g.Id,
                    g.Type == "BoltArray" ? null : g.Type,
                    boltDesc,
                    g.BoltCount,
                    flags.Count == 0 ? null : string.Join(", ", flags),
                    Math.Abs(g.Tolerance - 2.0) < 1e-6 ? (double?)null : Math.Round(g.Tolerance, 2),
                    g.BoltLength,
                    g.Parts.Select(p => p.Id).ToList(),
                    g.Problem));
                foreach (var p in g.Parts)
                {
                    // HashSet.Add returns false for an ID already reported, which skips the
                    // duplicate.
                    if (!reported.Add(p.Id)) continue;
                    var name = string.IsNullOrWhiteSpace(p.Name) ? null : p.Name.Trim();
                    parts.Add(new BoltedPartBriefDto(p.Id, partGuids ? p.Guid : null, p.Profile,
                        name == null || DefaultPartNames.Contains(name) ? null : name));
                }
            }
            return (rows, parts);
        }

        /// <summary>
        /// Tekla's default part names; a bolted part carrying one of these is listed without a name.
        /// </summary>
        internal static readonly HashSet<string> DefaultPartNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PLATE", "BEAM", "COLUMN"
        };

        /// <summary>
        /// When any group reads back as a standard hole with typeEnum HOLE_TYPE_SLOTTED, say that
        /// this is how Tekla stores a round hole, so the reader does not treat it as a defect.
        /// </summary>
        internal static string StandardHoleNote(IEnumerable<BoltGroupInfoDto> groups)
        {
            // Matches only when both values are present together; groups with null Holes do not
            // count.
            var any = groups.Any(g => g.Holes is { Type: "standard", TypeEnum: "HOLE_TYPE_SLOTTED" });
            return any
                ? " holes.type standard with typeEnum HOLE_TYPE_SLOTTED is right: Tekla stores a round hole as a slot of length 0."
                : string.Empty;
        }

        /// <summary>
        /// One line describing a group: type, bolt count, bolt, tolerance, spacings per direction
        /// and bolt length. Null when the group cannot be read.
        /// </summary>
        internal static string Summarize(BoltGroup g)
        {
            // Any exception gives null rather than a partial line, so callers can fall back.
            try
            {
                var ci = CultureInfo.InvariantCulture;
                var parts = new List<string> { g.GetType().Name };
                var positions = BoltGroupEditOperations.Positions(g);
                // When positions cannot be read, the bolt count is left out and the rest of the
                // line is still built.
                if (positions != null) parts.Add(positions.Count.ToString(ci) + " bolt(s)");
                parts.Add(g.BoltStandard + " M" + g.BoltSize.ToString("0.#", ci) + " " + (g.BoltType == BoltGroup.BoltTypeEnum.BOLT_WORKSHOP ? "workshop" : "site"));
                parts.Add("tolerance " + g.Tolerance.ToString("0.##", ci));
                IReadOnlyList<double> xs = null, ys = null;
                switch (g)
                {
                    case BoltArray a:
                        xs = BoltLayoutEditOperations.Distances(a.GetBoltDistXCount(), a.GetBoltDistX);
                        ys = BoltLayoutEditOperations.Distances(a.GetBoltDistYCount(), a.GetBoltDistY);
                        break;
                    case BoltXYList l:
                        xs = BoltLayoutEditOperations.Distances(l.GetBoltDistXCount(), l.GetBoltDistX);
                        ys = BoltLayoutEditOperations.Distances(l.GetBoltDistYCount(), l.GetBoltDistY);
                        break;
                }
                // Spacings are written only for BoltArray and BoltXYList. A BoltCircle has none,
                // so it gets no spacing entry.
                if (xs != null && ys != null)
                    parts.Add("spacing X [" + string.Join(", ", xs.Select(v => v.ToString("0.##", ci))) + "], Y [" + string.Join(", ", ys.Select(v => v.ToString("0.##", ci))) + "]");
                if (ReadBoltLength(g) is { } len)
                    parts.Add("bolt length " + len.ToString("0.#", ci));
                return string.Join(", ", parts);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The bolt length from Tekla's "LENGTH" report property. Null when the property cannot
        /// be read or is not positive.
        /// </summary>
        internal static double? ReadBoltLength(BoltGroup g)
        {
            try
            {
                double length = 0;
                // Zero or negative counts as unknown. A failed read, or an exception from the API,
                // also gives null.
                return g.GetReportProperty("LENGTH", ref length) && length > 0 ? length : (double?)null;
            }
            catch (Exception) { return null; }
        }

        private static BoltGroupInfoDto Describe(Model model, BoltGroup g, bool compact, Dictionary<int, BoltedPartDto> partCache)
        {
            var type = g.GetType().Name;
            var warnings = new List<string>();

            PointDto first = null, second = null;
            // Compact mode skips the points. Without them, the axis step further down cannot run.
            if (!compact)
            {
                try { first = ToPoint(g.FirstPosition); second = ToPoint(g.SecondPosition); }
                catch (Exception e) { warnings.Add("the group's points could not be read (" + e.Message + ")"); }
            }

            List<double> xs = null, ys = null;
            double? count = null, diameter = null;
            switch (g)
            {
                // The compact guards leave xs and ys null for arrays and XY lists, which also
                // skips the axis step. A BoltCircle still reports its count and diameter in both
                // modes.
                case BoltArray a when !compact:
                    xs = BoltLayoutEditOperations.Distances(a.GetBoltDistXCount(), a.GetBoltDistX);
                    ys = BoltLayoutEditOperations.Distances(a.GetBoltDistYCount(), a.GetBoltDistY);
                    break;
                case BoltXYList l when !compact:
                    xs = BoltLayoutEditOperations.Distances(l.GetBoltDistXCount(), l.GetBoltDistX);
                    ys = BoltLayoutEditOperations.Distances(l.GetBoltDistYCount(), l.GetBoltDistY);
                    break;
                case BoltCircle c:
                    count = c.NumberOfBolts;
                    diameter = c.Diameter;
                    break;
            }

            var positions = BoltGroupEditOperations.Positions(g);
            if (positions == null) warnings.Add("the bolt positions could not be read");
            // A failed read becomes an empty list, so the checks below see zero positions rather
            // than null.
            var asVec3 = (positions ?? new List<Tekla.Structures.Geometry3d.Point>()).Select(p => new Vec3(p.X, p.Y, p.Z)).ToList();

            VectorDto axis = null, yAxis = null;
            // The frame needs the spacings, at least one position and both group points. If any is
            // missing, axis and yAxis stay null.
            if (g is BoltArray && xs != null && ys != null && asVec3.Count > 0 && first != null && second != null)
            {
                try
                {
                    var frame = BoltLayoutEditOperations.DeriveFrame(model, g, Vec3.From(first), Vec3.From(second), asVec3, xs, ys);
                    if (frame != null)
                    {
                        axis = frame.Axis.ToVector();
                        // The Y axis is given only when the frame knows its sign and SquareX finds
                        // a result. Otherwise Y is left out rather than guessed.
                        if (frame.YSignKnown && BoltLayout.SquareX(Vec3.From(first), Vec3.From(second), frame.Axis) is { } square)
                            yAxis = BoltLayout.YAxis(frame.Axis, square.Item1).ToVector();
                    }
                }
                catch (Exception e) { warnings.Add("the bolt axis could not be worked out (" + e.Message + ")"); }
            }

            var parts = new List<BoltedPartDto>();
            AddPart("partToBeBolted", g.PartToBeBolted);
            AddPart("partToBoltTo", g.PartToBoltTo);
            foreach (var p in g.OtherPartsToBolt?.OfType<Part>() ?? Array.Empty<Part>())
                AddPart("otherPart", p);
            // Local function that shares parts and partCache with the loop above. The role is set
            // per call, so a cached part can take on a different role here.
            void AddPart(string role, Part part)
            {
                // A part that is null or has no identifier is silently left out.
                if (part?.Identifier == null) return;
                // a part read once is reused: its profile and name do not change mid-call
                if (part.Identifier.ID > 0 && partCache.TryGetValue(part.Identifier.ID, out var cached)) { parts.Add(cached with { Role = role }); return; }
                BoltedPartDto dto;
                try
                {
                    // the API can hand back the part with an empty guid; the id selects it again
                    var fresh = model.SelectModelObject(part.Identifier) as Part ?? part;
                    dto = new BoltedPartDto(role, fresh.Identifier.GUID.ToString(), fresh.Identifier.ID, fresh.Name, fresh.Profile?.ProfileString, fresh.Class);
                    if (part.Identifier.ID > 0) partCache[part.Identifier.ID] = dto;
                }
                catch
                {
                    // If the fresh read fails, the part is still listed by GUID and ID, with name,
                    // profile and class null. This fallback is not cached, so a later group
                    // retries the read.
                    dto = new BoltedPartDto(role, part.Identifier.GUID.ToString(), part.Identifier.ID, null, null, null);
                }
                parts.Add(dto);
            }

            var boltLength = ReadBoltLength(g);
            // The note explains why the length is missing: a failed read for a bolted group, or a
            // holes-only group.
            var boltLengthNote = boltLength != null ? null : g.Bolt
                ? "Tekla's LENGTH report property could not be read for this group, so the computed bolt length is unknown."
                : "No bolt length: this group is holes only (boltsIncluded false), and Tekla's LENGTH report property gave none.";
            return new BoltGroupInfoDto(
                g.Identifier.GUID.ToString(), g.Identifier.ID, type,
                g.BoltStandard, g.BoltSize, g.BoltType == BoltGroup.BoltTypeEnum.BOLT_WORKSHOP ? "workshop" : "site",
                g.Tolerance, g.CutLength, g.ExtraLength, g.ThreadInMaterial == BoltGroup.BoltThreadInMaterialEnum.THREAD_IN_MATERIAL_YES, g.Bolt, g.Nut1, g.Nut2, g.Washer1, g.Washer2, g.Washer3,
                first, second, xs, ys, count, diameter,
                positions?.Count,
                compact ? null : (positions?.Take(MaxPositionsPerGroup).Select(p => new PointDto(Math.Round(p.X, 3), Math.Round(p.Y, 3), Math.Round(p.Z, 3))).ToList()),
                !compact && positions != null && positions.Count > MaxPositionsPerGroup,
                axis, yAxis,
                parts, warnings.Count == 0 ? null : string.Join("; ", warnings),
                ReadHoles(g),
                boltLength == null ? (double?)null : Math.Round(boltLength.Value, 1),
                boltLengthNote);
        }

        /// <summary>
        /// Hole data is optional: any failure gives null rather than failing the whole group.
        /// </summary>
        private static BoltHolesInfoDto ReadHoles(BoltGroup g)
        {
            try
            {
                return BoltHoleMapping.Read(g);
            }
            catch { return null; }
        }

        private static PointDto ToPoint(Point p) => new PointDto(Math.Round(p.X, 3), Math.Round(p.Y, 3), Math.Round(p.Z, 3));
    }
}
