using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// Renaming a bolt standard's catalogue file, as a pure function of its text.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Tekla's bolt catalogue is closed: it holds DIN, ISO, BS and ANSI and nothing else, and a
    /// country's own standard is a <em>name</em>, not a copy. So a customer's standard is one of
    /// Tekla's own entries under that customer's name, with its screws and washers, their holes,
    /// edges and clearances. Every part of that entry is Tekla's well-defined geometry; what is
    /// custom is only the name, and the file that carries it.
    /// </para>
    /// <para>
    /// A standard is made of two lists. <c>BoltAssemblies</c> holds the fitments - the bolt, the
    /// nuts, the washers and the bolt group's washers. <c>Bolts</c> holds the screws themselves,
    /// which is where the standard, the size and the length are written down.
    /// </para>
    /// <para>
    /// The two repeat a standard's name in <em>different</em> fields: an assembly in
    /// <c>ass_din</c>, <c>din</c> and <c>screw_din</c>, a bolt in <c>din</c>, with its short name
    /// and grade inside its <c>name</c>. Renaming them <em>together</em> takes knowing which
    /// occurrence belongs to whom. This is that mapping, and it is what fails when Tekla changes
    /// the format's shape.
    /// </para>
    /// </remarks>
    public static class BoltStandardFile
    {
        /// <summary>
        /// Renames a bolt standard in the JSON Tekla wrote.
        /// </summary>
        /// <param name="exportText">The export, as Tekla wrote it.</param>
        /// <param name="from">The standard the file is read as - read rather than assumed, since the catalogue string can hand over a neighbour's file.</param>
        /// <param name="name">The standard's new name.</param>
        /// <param name="sizes">Only these bolt diameters are kept, in mm; <c>null</c> or empty for "all".</param>
        /// <param name="lengths">Only bolt lengths of one of these, in mm, are kept; <c>null</c> or empty for "all". Filtered after sizes, so <c>sizes=24, lengths=70</c> is the M24 bolts of that length.</param>
        /// <param name="grade">A new name for the grade; <c>null</c> keeps Tekla's. Written in every assembly and in the bolts' names that named it.</param>
        /// <param name="material">A new name for the material; <c>null</c> keeps Tekla's. Written in every assembly.</param>
        /// <param name="shortName">A new short name; <c>null</c> is <paramref name="name"/>, which is what an entry of this standard is.</param>
        /// <remarks>
        /// A bolt's name ending in the assembly's short name has that last part replaced, and the
        /// grade before it when a new grade is given. A name not ending in it simply gains the new
        /// short name.
        /// </remarks>
        public static BoltStandardRenamed Rename(string exportText, string from, string name,
            IReadOnlyCollection<double> sizes = null, IReadOnlyCollection<double> lengths = null,
            string grade = null, string material = null, string shortName = null)
        {
            grade = Given(grade);
            material = Given(material);
            shortName = Given(shortName);
            JsonObject root;
            try
            {
                root = JsonNode.Parse(exportText) as JsonObject
                    ?? throw new ArgumentException("the export is not a JSON object.");
            }
            catch (JsonException e)
            {
                throw new ArgumentException(
                    "Tekla's export of " + from + " does not read as JSON (" + e.Message
                    + "); its format may differ in this Tekla version.");
            }
            if (!(root["BoltAssemblies"] is JsonArray assemblies) || !(root["Bolts"] is JsonArray bolts))
                throw new ArgumentException("Tekla's export of " + from + " has no BoltAssemblies and Bolts lists; its format may differ in this Tekla version.");

            // The assemblies first, since their names carry the grade and the short name the
            // bolts' names count on.
            var keptAssemblies = new JsonArray();
            string oldShort = null;
            string oldGrade = null;
            foreach (var node in assemblies)
            {
                // An assembly belongs to the standard when any of its three name fields holds it
                // exactly; others are dropped, not renamed.
                if (!(node is JsonObject item) || !(Is(item, "ass_din", from) || Is(item, "din", from) || Is(item, "screw_din", from)))
                    continue;
                // Items are deep-copied through their text, since a JsonNode with a parent cannot
                // be added to another array.
                var copy = (JsonObject)JsonNode.Parse(item.ToJsonString());
                // The first matching assembly's short name and grade are taken as the standard's
                // own, and later assemblies are assumed to share them.
                if (oldShort == null) oldShort = Text(copy, "short_name");
                if (oldGrade == null) oldGrade = Text(copy, "grade");
                foreach (var field in new[] { "ass_din", "din", "screw_din" })
                    if (Is(copy, field, from)) copy[field] = name;
                // The short name is always overwritten, defaulting to the new standard name, even
                // when no short name was given.
                copy["short_name"] = shortName ?? name;
                if (grade != null) copy["grade"] = grade;
                if (material != null) copy["material"] = material;
                keptAssemblies.Add(copy);
            }
            if (keptAssemblies.Count == 0)
                throw new ArgumentException("Tekla's export of " + from + " holds no bolt assembly of that standard.");

            // The bolts themselves. The filter applies here: sizes and lengths are the fits a
            // customer uses.
            var keptBolts = new JsonArray();
            var leftOut = new SortedSet<string>(StringComparer.Ordinal);
            int leftOutCount = 0;
            var sizesKept = new SortedSet<double>();
            var lengthsKept = new SortedSet<double>();
            int ofThisStandard = 0;
            var seenSizes = new SortedSet<double>();
            var sizeFilteredLengths = new SortedSet<double>();
            foreach (var node in bolts)
            {
                if (!(node is JsonObject bolt))
                    continue;
                if (!Is(bolt, "din", from))
                {
                    // Bolts of other standards, such as nuts and washers, are counted and their
                    // standards named once each for the summary.
                    leftOut.Add(Text(bolt, "din") ?? "?");
                    leftOutCount++;
                    continue;
                }
                ofThisStandard++;
                var screwSize = Number(bolt, "diameter");
                var screwLength = Number(bolt, "length");
                if (screwSize.HasValue) seenSizes.Add(screwSize.Value);
                // With a size filter, a bolt with no readable diameter is dropped; sizes match
                // within 1e-6 mm so 24 and 24.0000001 agree.
                if (sizes != null && sizes.Count > 0 && (!screwSize.HasValue || !sizes.Any(s => Math.Abs(s - screwSize.Value) < 1e-6)))
                    continue;
                // Lengths are collected after the size filter but before the length filter, so a
                // missing-length warning lists only the lengths the asked-for sizes actually have.
                if (screwLength.HasValue) sizeFilteredLengths.Add(screwLength.Value);
                if (lengths != null && lengths.Count > 0 && (!screwLength.HasValue || !lengths.Any(s => Math.Abs(s - screwLength.Value) < 1e-6)))
                    continue;
                var copy = (JsonObject)JsonNode.Parse(bolt.ToJsonString());
                copy["din"] = name;
                var itemName = Text(copy, "name");
                if (itemName != null)
                    copy["name"] = ItemName(itemName, oldShort, shortName ?? name, oldGrade, grade);
                keptBolts.Add(copy);
                if (screwSize.HasValue) sizesKept.Add(screwSize.Value);
                if (screwLength.HasValue) lengthsKept.Add(screwLength.Value);
            }
            // An export with no bolt of this standard fails separately from one the filter
            // emptied, so the message says which went wrong.
            if (ofThisStandard == 0)
                throw new ArgumentException("Tekla's export of " + from + " holds no bolt of that standard.");
            if (keptBolts.Count == 0)
                throw new ArgumentException(
                    $"No bolt of {from} has the sizes and lengths asked for (it has {ofThisStandard} bolts); " +
                    "check item.sizes and item.lengths.");

            // A size or length that is not one of the standard's own is usually a typo. Naming the
            // ones that held nothing, and what the standard does have, is what turns that into an
            // instruction.
            var missingSizes = sizes != null && sizes.Count > 0
                ? sizes.Where(s => !seenSizes.Any(x => Math.Abs(x - s) < 1e-6)).Distinct().OrderBy(x => x).ToList()
                : new List<double>();
            // Lengths are checked against sizeFilteredLengths, so sizes=24, lengths=70 warns about
            // 70 when only M20 bolts have that length.
            var missingLengths = lengths != null && lengths.Count > 0
                ? lengths.Where(l => !sizeFilteredLengths.Any(x => Math.Abs(x - l) < 1e-6)).Distinct().OrderBy(x => x).ToList()
                : new List<double>();
            string warning = null;
            if (missingSizes.Count > 0 || missingLengths.Count > 0)
            {
                // Only the parts that have missing values are joined, so the warning reads as one
                // sentence whether sizes, lengths or both are off.
                warning = "WARNING: " + string.Join(" and ", new[]
                {
                    missingSizes.Count > 0
                        ? "size(s) " + string.Join(", ", missingSizes.Select(s => "M" + N(s))) + " are not in " + from + " (it has " + string.Join(", ", seenSizes.Select(s => "M" + N(s))) + ")"
                        : null,
                    missingLengths.Count > 0
                        ? "length(s) " + string.Join(", ", missingLengths.Select(N)) + " mm are not in " + from + (sizes != null && sizes.Count > 0 ? " for the sizes asked for" : "") + " (it has " + LengthText(sizeFilteredLengths.ToList()) + " mm)"
                        : null,
                }.Where(x => x != null)) + "; they are NOT in " + name + " (item.sizes and item.lengths asked for them).";
            }

            // The entries are rewritten by this method, not handed back from Tekla, so their layout
            // is its own rather than reproduced: one entry per line.
            var text = new StringBuilder();
            text.Append("{\"BoltAssemblies\":[\n");
            AppendItems(text, keptAssemblies);
            text.Append("]\n,\"Bolts\":[\n");
            AppendItems(text, keptBolts);
            text.Append("]\n}\n");

            var result = new BoltStandardRenamed
            {
                Text = text.ToString(),
                Assemblies = keptAssemblies.Count,
                Bolts = keptBolts.Count,
                Sizes = sizesKept.ToList(),
                Lengths = lengthsKept.ToList(),
                LeftOut = leftOut.ToList(),
                LeftOutCount = leftOutCount,
                MissingSizes = missingSizes,
                MissingLengths = missingLengths,
                Warning = warning,
            };
            result.Summary = string.Format("{0} assembl{1} and {2} bolt(s) of {3} renamed {4}: ",
                    result.Assemblies, result.Assemblies == 1 ? "y" : "ies", result.Bolts, from, name)
                + "sizes " + string.Join(", ", result.Sizes.Select(s => "M" + N(s)))
                + "; lengths " + LengthText(result.Lengths) + " mm"
                + (grade == null ? "" : "; grade " + grade)
                + (material == null ? "" : "; material " + material)
                + (leftOutCount == 0
                    ? "."
                    : $"; left out {leftOutCount} entries of {string.Join(", ", result.LeftOut)} (the nuts and washers its assembly names, already in the catalog).");
            if (warning != null)
                result.Summary = result.Summary + " " + warning;
            return result;
        }

        /// <summary>
        /// A bolt's new name: its last part, when it is the old short name, becomes the new one,
        /// and the grade before it the new grade; otherwise the new short name is appended.
        /// </summary>
        public static string ItemName(string itemName, string oldShort, string newShort, string oldGrade, string newGrade)
        {
            var parts = itemName.Split('-').ToList();
            // Requires at least two parts: "M24-8.8-DIN" with short name "DIN" becomes
            // "M24-8.8-NEW", and with grade 8.8 to 10.9, "M24-10.9-NEW".
            if (oldShort != null && parts.Count > 1 && parts[parts.Count - 1] == oldShort)
            {
                parts[parts.Count - 1] = newShort;
                if (newGrade != null && oldGrade != null && parts.Count > 2 && parts[parts.Count - 2] == oldGrade)
                    parts[parts.Count - 2] = newGrade;
                return string.Join("-", parts);
            }
            // A name not ending in the old short name keeps all its text: "M24" becomes "M24-NEW".
            return itemName + "-" + newShort;
        }

        private static void AppendItems(StringBuilder text, JsonArray items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) text.Append(",\n");
                text.Append(items[i].ToJsonString(Write)).Append('\n');
            }
            // Each list ends with a blank line before its closing bracket, giving the
            // one-entry-per-line layout the header and footer expect.
            text.Append('\n');
        }

        private static readonly JsonSerializerOptions Write = new JsonSerializerOptions
        {
            // .NET's default escapes a bracket as \u003c, which is valid JSON but not the layout
            // Tekla's own exports use.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary><c>null</c>, blank and void are forms of "keep Tekla's".</summary>
        private static string Given(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        private static bool Is(JsonObject o, string key, string value) =>
            string.Equals(Text(o, key), value, StringComparison.Ordinal);

        private static string Text(JsonObject o, string key) =>
            o[key] is JsonValue v && v.TryGetValue(out string text) ? text : null;

        private static double? Number(JsonObject o, string key) =>
            o[key] is JsonValue v && v.TryGetValue(out double number) ? number : (double?)null;

        private static string LengthText(List<double> lengths)
        {
            if (lengths.Count == 0) return "none";
            // A real catalogue holds dozens of lengths; a handful of them is the shape of the
            // answer, the whole list is noise in a message.
            if (lengths.Count > 6)
                return $"{N(lengths[0])} to {N(lengths[lengths.Count - 1])} ({lengths.Count} lengths)";
            return string.Join(", ", lengths.Select(N));
        }

        /// <summary>
        /// Invariant culture with up to three decimals, so 24 prints as "24" and 12.5 as "12.5"
        /// whatever the machine's locale.
        /// </summary>
        private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// What renaming a bolt standard's file produced.
    /// </summary>
    public sealed class BoltStandardRenamed
    {
        /// <summary>The file's new text, ready to be written where Tekla puts a user's own catalogues.</summary>
        public string Text { get; set; } = string.Empty;
        /// <summary>The fitments written.</summary>
        public int Assemblies { get; set; }
        /// <summary>The bolts written.</summary>
        public int Bolts { get; set; }
        /// <summary>The bolt diameters written, ascending.</summary>
        public List<double> Sizes { get; set; } = new List<double>();
        /// <summary>The bolt lengths written, ascending.</summary>
        public List<double> Lengths { get; set; } = new List<double>();
        /// <summary>The standards whose entries were left out, counted once each.</summary>
        public List<string> LeftOut { get; set; } = new List<string>();
        /// <summary>How many entries were left out.</summary>
        public int LeftOutCount { get; set; }
        /// <summary>The sizes asked for that the standard does not have.</summary>
        public List<double> MissingSizes { get; set; } = new List<double>();
        /// <summary>The lengths asked for that the standard does not have.</summary>
        public List<double> MissingLengths { get; set; } = new List<double>();
        /// <summary>One line's account of what was asked and got, ready to put in front of a person.</summary>
        public string Summary { get; set; } = string.Empty;
        /// <summary>
        /// Why the result is not what the request said, in one line ready for the summary; nothing
        /// when the sizes and lengths asked for were all taken.
        /// </summary>
        public string Warning { get; set; }
    }
}
