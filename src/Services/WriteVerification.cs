using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>Small wording and profile rules shared by the checks that run after a write, and the
    /// comparison of what was read back with what the answer planned.</summary>
    internal static class WriteVerification
    {
        /// <summary>How many details a verdict lists.</summary>
        private const int MaxDetails = 10;

        /// <summary>A length in mm as the sentences give it: one decimal at most, e.g. "12.5".</summary>
        public static string Mm(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>The thickness a flat plate profile names (12 for PL12*200); null for any other profile.</summary>
        public static double? ProfileThickness(string? profile)
            => DesignRules.IsPlateProfile(profile) && DesignRules.ParseProfile(profile).Size is double size && size > 0 ? size : null;

        /// <summary>A verdict that nothing was checked, and why.</summary>
        public static WriteVerificationDto NotCheckedBecause(string reason, double toleranceMm)
            => new("notChecked", null, toleranceMm, 0, 0, 0, 0, 0, 0, null, reason);

        /// <summary>The sentence a drifted verdict adds to the answer's message.</summary>
        public static string Sentence(string? status, double? maxOffsetMm, double toleranceMm) => status != "drifted" ? string.Empty
            : " POST-WRITE CHECK: what was read back from the model differs from what was planned"
              + (maxOffsetMm is double max ? " by up to " + Mm(max) + " mm" : string.Empty)
              + " (tolerance " + Mm(toleranceMm) + " mm); see verification.";

        /// <summary>
        /// The geometry the answer planned for the created objects. The answer is read in its plainest
        /// form: every JSON object whose "guid" or "id" names a created object gives its points
        /// ("startPoint"/"endPoint", else a "points" or "contourPoints" list of {x, y, z}), its bolt
        /// positions ("boltPositions"), "thickness", "boltLength" and a label ("name", else "profile").
        /// An object that names no point is not planned.
        /// </summary>
        public static Dictionary<string, PlannedShape> PlannedFromAnswer(JsonObject? answer, HashSet<string> created)
        {
            var planned = new Dictionary<string, PlannedShape>(StringComparer.OrdinalIgnoreCase);
            void walk(JsonNode? node)
            {
                if (node is JsonArray array) { foreach (var item in array) walk(item); return; }
                if (node is not JsonObject obj) return;
                var id = Text(obj, "guid") is { } g && created.Contains(g) ? g : Text(obj, "id") is { } i && created.Contains(i) ? i : null;
                if (id != null && !planned.ContainsKey(id))
                {
                    var points = Point(obj["startPoint"]) is { } start && Point(obj["endPoint"]) is { } end
                        ? new List<PointDto> { start, end }
                        : Points(obj["points"]) ?? Points(obj["contourPoints"]);
                    if (points is { Count: > 0 })
                        planned[id] = new PlannedShape(id, points, Points(obj["boltPositions"]) ?? new List<PointDto>(), Number(obj, "thickness"),
                            Text(obj, "name") ?? Text(obj, "profile") ?? id, Number(obj, "boltLength"));
                }
                foreach (var pair in obj) walk(pair.Value);
            }
            walk(answer);
            return planned;
        }

        /// <summary>
        /// Compares each created object as read back with its plan: a missing object, placement points
        /// or bolt positions further than the tolerance from the plan (each planned point against the
        /// nearest read one), another plate thickness or bolt length, and the support gaps found.
        /// Objects not read are counted as not checked, with <paramref name="notReadReason"/>.
        /// </summary>
        public static WriteVerificationDto Compare(IReadOnlyList<string> created, IReadOnlyDictionary<string, PlannedShape> planned,
            IReadOnlyDictionary<string, ReadShape> shapes, IReadOnlyList<SupportGapFinding> gaps, double toleranceMm, string? notReadReason)
        {
            var details = new List<string>();
            int checkedCount = 0, drifted = 0, missing = 0, notChecked = 0;
            double? max = null;
            foreach (var id in created.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!shapes.TryGetValue(id, out var shape)) { notChecked++; continue; }
                checkedCount++;
                if (shape.Missing) { missing++; details.Add($"{shape.Label} is not in the model after the write."); continue; }
                if (!planned.TryGetValue(id, out var plan)) continue;
                var offset = Math.Max(Offset(plan.Points, shape.Points), Offset(plan.Bolts, shape.Bolts));
                var reasons = new List<string>();
                if (offset > toleranceMm) reasons.Add($"placed up to {Mm(offset)} mm from the plan");
                if (plan.Thickness is double t && ProfileThickness(shape.Profile) is double read && Math.Abs(t - read) > toleranceMm)
                {
                    offset = Math.Max(offset, Math.Abs(t - read));
                    reasons.Add($"{Mm(read)} mm thick, planned {Mm(t)} mm");
                }
                if (plan.BoltLength is double l && shape.BoltLength is double readLength && Math.Abs(l - readLength) > toleranceMm)
                {
                    offset = Math.Max(offset, Math.Abs(l - readLength));
                    reasons.Add($"bolt length {Mm(readLength)} mm, planned {Mm(l)} mm");
                }
                max = Math.Max(max ?? 0, offset);
                if (reasons.Count == 0) continue;
                drifted++;
                details.Add($"{shape.Label}: " + string.Join("; ", reasons) + ".");
            }
            details.AddRange(gaps.Select(g => g.Message));
            var status = checkedCount == 0 ? "notChecked" : drifted + missing + gaps.Count > 0 ? "drifted" : "verified";
            return new WriteVerificationDto(status, max.HasValue ? Math.Round(max.Value, 1) : null, toleranceMm, checkedCount, drifted, missing, 0, gaps.Count, notChecked,
                details.Count == 0 ? null : details.Take(MaxDetails).ToList(),
                notChecked > 0 || checkedCount == 0 ? notReadReason ?? (checkedCount == 0 ? "nothing was read back" : null) : null);
        }

        /// <summary>The verdict with a note of how many welds and bolt groups were measured for contact.</summary>
        public static WriteVerificationDto WithContacts(WriteVerificationDto check, int contactsChecked) => contactsChecked <= 0 ? check
            : check with { Details = (check.Details ?? Array.Empty<string>()).Concat(new[] { $"{contactsChecked} weld(s) and bolt group(s) measured for contact." }).Take(MaxDetails + 1).ToList() };

        /// <summary>The checks of one call as one verdict: counts summed, the largest offset, details under each check's label.</summary>
        public static WriteVerificationDto Summarize(IReadOnlyList<(string Label, WriteVerificationDto Check)> checks, double toleranceMm)
        {
            var all = checks.Select(c => c.Check).ToList();
            var status = all.Any(c => c.Status == "drifted") ? "drifted" : all.Any(c => c.Status == "verified") ? "verified" : "notChecked";
            var details = checks.SelectMany(c => (c.Check.Details ?? Array.Empty<string>()).Select(d => c.Label + ": " + d)).Take(MaxDetails).ToList();
            var reasons = all.Select(c => c.NotCheckedReason).Where(r => r != null).Distinct().ToList();
            return new WriteVerificationDto(status, all.Max(c => c.MaxOffsetMm), toleranceMm, all.Sum(c => c.Checked), all.Sum(c => c.Drifted),
                all.Sum(c => c.Missing), all.Sum(c => c.Extra), all.Sum(c => c.Gaps), all.Sum(c => c.NotChecked),
                details.Count == 0 ? null : details, reasons.Count == 0 ? null : string.Join("; ", reasons));
        }

        // The largest distance from a planned point to the nearest read one; 0 with nothing to compare.
        private static double Offset(IReadOnlyList<PointDto>? planned, IReadOnlyList<PointDto>? read)
            => planned is not { Count: > 0 } || read is not { Count: > 0 } ? 0
                : planned.Max(p => read.Min(r => (Vec3.From(p) - Vec3.From(r)).Length));

        private static string? Text(JsonObject obj, string key) => obj[key] is JsonValue v
            ? (v.TryGetValue<string>(out var s) ? s : v.TryGetValue<int>(out var n) ? n.ToString(CultureInfo.InvariantCulture) : null) : null;

        private static double? Number(JsonObject obj, string key) => obj[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

        private static PointDto? Point(JsonNode? node) => node is JsonObject p && Number(p, "x") is double x && Number(p, "y") is double y && Number(p, "z") is double z
            ? new PointDto(x, y, z) : null;

        private static List<PointDto>? Points(JsonNode? node) => node is JsonArray array
            ? array.Select(Point).Where(p => p != null).Select(p => p!).ToList() : null;
    }
}
