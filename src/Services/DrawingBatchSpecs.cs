/*
 * Turns a JSON list of drawing dimensions, texts or graphics into validated request objects, with
 * fields given once at call level serving as defaults for every item. Each Build method first
 * rejects call-level values that must differ per item, then parses the list and hands each item to
 * DetailSpecs.BuildAll. Dimensions and graphics merge call values into each item themselves,
 * passing null to BuildAll, so a default reaches an item only where its kind or shape uses it.
 * Texts instead pass the call values to BuildAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    public static partial class DrawingBatchSpecs
    {
        /// <summary>
        /// Item caps handed to BuildAll; graphics reuse the text cap of 100.
        /// </summary>
        public const int MaxDimensions = 50;
        public const int MaxTextItems = 100;

        /// <summary>
        /// List names used when parsing items and in the refusal message.
        /// </summary>
        public const string DimensionsList = "dimensions";
        public const string ItemsList = "items";

        public static IReadOnlyList<ValidatedDimensionRequest> BuildDimensions(
            JsonElement? dimensions, DimensionItemDto callValues)
        {
            // Runs before parsing, so a call that supplies anchors or points once for all items
            // fails without reading the list.
            RefusePerItemAtCallLevel(DimensionsList, new[]
            {
                ("anchors", callValues.Anchors != null),
                ("points", callValues.Points != null),
                ("arcPoints", callValues.ArcPoints != null),
                ("directions", callValues.Directions != null),
            });
            // Numeric anchor parts are rewritten as JSON strings before the items are
            // deserialized.
            var items = DetailSpecs.ParseItems<DimensionItemDto>(AnchorPartsAsText(dimensions), DimensionsList);
            return DetailSpecs.BuildAll(DimensionsList, items, null,
                item => ValidateDimensionItem(MergeDimension(item, callValues)), MaxDimensions);
        }

        public static DimensionItemDto MergeDimension(DimensionItemDto item, DimensionItemDto callValues)
        {
            var m = DetailSpecs.Merge(item, callValues);
            // A blank or missing kind counts as straight, so an item with no kind still receives a
            // call-level axis, side and dimension type.
            var kind = Canonical(m.Kind, "straight");
            var isStraight = kind == "straight";
            var isCurved = kind == "curved";
            var curvedType = Canonical(m.CurvedType, "orthogonal");
            // A curved measure or dimension type applies only to curved dimensions whose type is
            // radial or both; the orthogonal default excludes them.
            var curvedMeasure = isCurved && (curvedType == "radial" || curvedType == "both");
            // Fields the item set itself always survive; otherwise Keep drops a call-level value
            // the kind does not use. For example, kind "angle" with a call-level axis "x" and no
            // item axis yields a null axis.
            return m with
            {
                Axis = Keep(item.Axis, m.Axis, isStraight),
                Side = Keep(item.Side, m.Side, isStraight),
                CurvedType = Keep(item.CurvedType, m.CurvedType, isCurved),
                CurvedMeasure = Keep(item.CurvedMeasure, m.CurvedMeasure, curvedMeasure),
                AngleFormat = Keep(item.AngleFormat, m.AngleFormat, kind == "angle"),
                DimensionType = Keep(item.DimensionType, m.DimensionType, isStraight || curvedMeasure),
                ViewId = item.ViewId.HasValue || m.Anchors == null ? m.ViewId : null,
            };
        }

        public static ValidatedDimensionRequest ValidateDimensionItem(DimensionItemDto item)
            => DrawingCreationValidation.ValidateDimension(
                item.Anchors, item.Points, item.ViewId, item.Axis, item.Side,
                item.DistancePaperMm ?? 10.0, item.Settings ?? "standard",
                item.DimensionType, item.Arrowhead, item.Kind, item.ArcPoints,
                item.Directions, item.CurvedType, item.CurvedMeasure, item.AngleFormat);

        public static IReadOnlyList<AddDrawingTextRequest> BuildTexts(
            JsonElement? items, DrawingTextItemDto callValues, bool dryRun, bool save)
        {
            RefusePerItemAtCallLevel(ItemsList, new[]
            {
                ("position", callValues.Position != null),
                ("leaderTo", callValues.LeaderTo != null),
            });
            var parsed = DetailSpecs.ParseItems<DrawingTextItemDto>(items, ItemsList);
            return DetailSpecs.BuildAll(ItemsList, parsed, callValues,
                item => ValidateTextItem(item, dryRun, save), MaxTextItems);
        }

        public static AddDrawingTextRequest ValidateTextItem(DrawingTextItemDto item, bool dryRun, bool save)
            => DrawingAnnotationValidation.ValidateAddDrawingText(
                item.Text, item.Position, item.LeaderTo, item.Frame, item.Color,
                item.TextHeightPaperMm, item.AngleDeg ?? 0.0,
                item.Settings ?? "standard", dryRun, save);

        public static IReadOnlyList<AddGraphicRequest> BuildGraphics(
            JsonElement? items, DrawingGraphicItemDto callValues, bool dryRun, bool save)
        {
            RefusePerItemAtCallLevel(ItemsList, new[] { ("points", callValues.Points != null) });
            var parsed = DetailSpecs.ParseItems<DrawingGraphicItemDto>(items, ItemsList);
            return DetailSpecs.BuildAll(ItemsList, parsed, null,
                item => ValidateGraphicItem(MergeGraphic(item, callValues), dryRun, save), MaxTextItems);
        }

        public static DrawingGraphicItemDto MergeGraphic(DrawingGraphicItemDto item, DrawingGraphicItemDto callValues)
        {
            var m = DetailSpecs.Merge(item, callValues);
            // An empty fallback means a missing shape matches neither the symbol nor any closed
            // shape, so only the line type passes through.
            var shape = Canonical(m.Shape, string.Empty);
            var isSymbol = shape == DrawingGraphicValidation.Symbol;
            // As for dimensions, a call-level default reaches an item only where its shape uses it:
            // a fill only a closed shape, a line type anything but a symbol, the symbol settings a symbol.
            return m with
            {
                LineType = Keep(item.LineType, m.LineType, !isSymbol),
                Fill = Keep(item.Fill, m.Fill, Array.IndexOf(DrawingGraphicValidation.ClosedShapes, shape) >= 0),
                Symbol = Keep(item.Symbol, m.Symbol, isSymbol),
                TextHeightPaperMm = item.TextHeightPaperMm.HasValue || isSymbol ? m.TextHeightPaperMm : null,
                AngleDeg = item.AngleDeg.HasValue || isSymbol ? m.AngleDeg : null,
            };
        }

        public static AddGraphicRequest ValidateGraphicItem(DrawingGraphicItemDto item, bool dryRun, bool save)
            => DrawingGraphicValidation.Validate(
                item.Shape, item.Points, item.Color, item.LineType, item.Fill,
                item.Symbol, item.TextHeightPaperMm, item.AngleDeg, dryRun, save);

        /// <summary>
        /// Returns the merged value when the item gave its own value or the field applies;
        /// otherwise null.
        /// </summary>
        private static string Keep(string itemValue, string merged, bool applies)
            => itemValue != null || applies ? merged : null;

        /// <summary>
        /// Trims and lower-cases, so " Curved " becomes "curved"; null or whitespace gives the
        /// fallback.
        /// </summary>
        private static string Canonical(string value, string fallback)
            => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToLowerInvariant();

        private static void RefusePerItemAtCallLevel(string list, IEnumerable<(string field, bool given)> fields)
        {
            // Keeps the names of the fields that were given, in the order passed, to build a
            // single message.
            var offenders = fields.Where(f => f.given).Select(f => f.field).ToList();
            // The message uses "goes" for one offender and "go" for several, for example "anchors,
            // points go in each item of dimensions".
            if (offenders.Count > 0)
                throw new ModelEditValidationException(
                    string.Join(", ", offenders) + (offenders.Count == 1 ? " goes" : " go") +
                    " in each item of " + list + ", not at call level: they differ per item. " +
                    "Other parameters given at call level are every item's default. Nothing was created.");
        }

        internal static JsonElement? AnchorPartsAsText(JsonElement? list)
        {
            // Anything that is not an array is returned unchanged for ParseItems to handle.
            if (!list.HasValue || list.Value.ValueKind != JsonValueKind.Array)
                return list;
            if (JsonNode.Parse(list.Value.GetRawText()) is not JsonArray array)
                return list;
            var changed = false;
            foreach (var obj in array.OfType<JsonObject>())
            {
                // The key is matched case-insensitively, so "Anchors" is found as well.
                var anchorsKey = obj.Select(kv => kv.Key)
                    .FirstOrDefault(k => string.Equals(k, "anchors", StringComparison.OrdinalIgnoreCase));
                if (anchorsKey == null || obj[anchorsKey] is not JsonArray anchors)
                    continue;
                foreach (var anchor in anchors.OfType<JsonObject>())
                {
                    var partKey = anchor.Select(kv => kv.Key)
                        .FirstOrDefault(k => string.Equals(k, "part", StringComparison.OrdinalIgnoreCase));
                    // Only numeric part values are converted; strings and other kinds are left as
                    // they are.
                    if (partKey == null || anchor[partKey] is not JsonValue partValue ||
                        partValue.GetValueKind() != JsonValueKind.Number)
                        continue;
                    // The number's JSON text becomes a string value, so 42 becomes "42".
                    anchor[partKey] = JsonValue.Create(partValue.ToJsonString());
                    changed = true;
                }
            }
            // Returns the original element when nothing was rewritten, which skips re-serializing.
            if (!changed)
                return list;
            using var doc = JsonDocument.Parse(array.ToJsonString());
            // Clone is needed because the using declaration disposes the document that backs
            // RootElement.
            return doc.RootElement.Clone();
        }
    }
}
