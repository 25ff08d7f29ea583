using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;
namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Pure input checks and decisions for the drawing editing tools (obdedor_add_part_marks, obdedor_add_drawing_text, obdedor_delete_drawing_objects), kept free of Tekla
    /// and I/O, so a refusal throws before Tekla is ever opened.
    ///
    /// The delete tool's limits:
    ///   - MODEL objects and plain dimensions are never deleted (part/bolt/weld marks are: they are drawing objects),
    ///   - an automatic dimension SET is deleted as a whole; a single segment only when asked for by its id,
    ///   - a view (or a section/detail mark) is deleted only by its id, never taken along by a filtered sweep,
    ///   - a deletion is one Tekla undo step.
    /// </summary>
    public static class DrawingAnnotationValidation
    {
        // ---- obdedor_add_part_marks --------------------------------------------------------------

        /// <summary>Most part marks placed by one call unless the caller asks for more. Re-running with onlyMissing=true finishes the rest.</summary>
        public const int DefaultMaxMarks = 100;
        /// <summary>
        /// Upper bound for maxMarks; calls above it are refused rather than clamped.
        /// </summary>
        public const int MaxMarksCap = 300;
        /// <summary>Most part identifiers accepted as an explicit list (a spreadsheet pasted by accident must not become thousands of marks).</summary>
        public const int MaxPartIdentifiers = 300;
        /// <summary>Most fields in one mark.</summary>
        public const int MaxFields = 15;
        /// <summary>Most characters in the "text" literal line of a mark.</summary>
        public const int MaxMarkTextLength = 200;
        /// <summary>Most characters in the text a call places.</summary>
        public const int MaxTextLength = 1000;
        /// <summary>Largest text height, in paper mm.</summary>
        public const double MaxTextHeightPaperMm = 100.0;

        // ---- obdedor_delete_drawing_objects ------------------------------------------------------

        /// <summary>Most objects deleted by one call unless the caller asks for more (maxObjects).</summary>
        public const int DefaultMaxDeletes = 200;
        /// <summary>
        /// Upper bound for maxObjects, inclusive.
        /// </summary>
        public const int MaxDeletesCap = 1000;
        /// <summary>Longest settings/mark-frame name the add tools accept.</summary>
        public const int MaxSettingsNameLength = 80;

        /// <summary>Marks are placed near the insertion point, free spot found by Tekla.</summary>
        public const string PlacingNear = "near";
        /// <summary>Marks are placed exactly at the insertion point, no leader line.</summary>
        public const string PlacingFixed = "fixed";
        /// <summary>Marks are placed at the insertion point with a leader line to the part's centre.</summary>
        public const string PlacingLeader = "leader";
        /// <summary>Largest mark offset from the insertion point, in paper mm (a few mm keeps the mark next to its part).</summary>
        public const double MaxMarkOffsetPaperMm = 200.0;
        /// <summary>Mark offset used when the caller gives none.</summary>
        public const double DefaultMarkOffsetPaperMm = 5.0;
        /// <summary>Refusal used when deleting runs without confirm (and not for a dry run).</summary>
        public const string DeleteConfirmRefusal = "refused: deleting drawing objects needs confirm=true (or dryRun=true to see what would be deleted first). Nothing was deleted.";
        // ---- the drawing tools' input limits ----------------------------------------------

        /// <summary>Frame names accepted by obdedor_add_drawing_text.frame (matched ignoring case).</summary>
        public static readonly string[] FrameTypeNames = { "None", "Rectangular", "Line", "Round", "Circle", "Diamond", "Hexagon", "Triangle", "Sharpened" };
        /// <summary>Largest count of ids accepted by obdedor_delete_drawing_objects (one call, one undo step, so it stays bounded).</summary>
        public const int MaxIds = 500;

        // ---- obdedor_add_drawing_text / obdedor_delete_drawing_objects -------------------------------

        /// <summary>DrawingColors names accepted by obdedor_add_drawing_text.color (matched ignoring case).</summary>
        public static readonly string[] DrawingColorNames = { "Black", "Red", "Green", "Blue", "Cyan", "Yellow", "Magenta", "Gray30", "Gray50", "Gray70", "Gray90", "NewLine1", "NewLine2", "NewLine3", "NewLine4", "NewLine5", "NewLine6", "Invisible" };
        /// <summary>placing values accepted by obdedor_add_part_marks (and matched ignoring case).</summary>
        public static readonly string[] PlacingNames = { PlacingNear, PlacingFixed, PlacingLeader };

        /// <summary>
        /// obdedor_add_part_marks's fields allow-list, from the catalog's part mark fields.
        /// </summary>
        public static IReadOnlyList<string> PartMarkFields { get; } = MarkFieldCatalog.Definitions
            .Where(d => d.MarkKind == "PartMarkPropertyElementTypes")
            .Select(d => d.Field).ToList();

        /// <summary>
        /// obdedor_delete_drawing_objects's types allow-list. The named leaf kinds, and the group names
        /// Dimension (dimension sets, angle and radius dimensions) and GraphicObject (lines,
        /// polylines, polygons, clouds, circles, arcs, rectangles as Tekla classes them).
        /// Never deleted through types: model objects, views and the sheet.
        /// </summary>
        public static readonly string[] DeletableTypeNames = { "Mark", "MarkSet", "Text", "Symbol", "LevelMark", "WeldMark", "StraightDimensionSet", "CurvedDimensionSetOrthogonal", "CurvedDimensionSetRadial", "DimensionSetBase", "AngleDimension", "RadiusDimension", "Line", "Polyline", "Polygon", "Cloud", "Rectangle", "Circle", "Arc", "GraphicObject" };

        /// <summary>
        /// Types refused even for a deletion that otherwise matches (types names them, or onlySelected selected them): the model-linked classes and the views.
        /// </summary>
        public static readonly string[] NeverDeletedTypeNames = { "ModelObject", "Part", "Bolt", "Weld", "ViewBase", "View", "ContainerView" };

        /// <summary>Group names the types allow-list accepts, each for every concrete class it stands for.</summary>
        private static readonly Dictionary<string, string[]> TypeAliases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Dimension", new[] { "DimensionSetBase", "AngleDimension", "RadiusDimension" } },
            { "Dimensions", new[] { "DimensionSetBase", "AngleDimension", "RadiusDimension" } },
            { "GraphicObject", new[] { "GraphicObject" } },
        };

        // ---- obdedor_delete_drawing_objects by id ------------------------------------------------

        public const string KindNever = "never";
        /// <summary>
        /// The kind strings that ClassifyById returns and DeleteOrder and
        /// NotDeletedFromSelectionMessage switch on.
        /// </summary>
        public const string KindView = "view";
        public const string KindViewMark = "viewMark";
        public const string KindSegment = "segment";
        public const string KindAllowed = "allowed";
        public const string KindNotAllowListed = "notAllowListed";

        /// <summary>Types refused even when asked for BY ID: the model-linked classes (parts, bolts, welds, model-linked objects) and the sheet type.</summary>
        private static readonly string[] NeverByIdTypeNames = { "ModelObject", "Part", "Bolt", "Weld", "ContainerView" };

        /// <summary>
        /// Chosen by ConfirmKindFor: the views kind when any view or section/detail mark is in the
        /// call.
        /// </summary>
        public const string ConfirmKindObjects = "deleteDrawingObjects";
        public const string ConfirmKindViews = "deleteDrawingViews";
        public const string ViewsConfirmRefusal = "refused: deleting a drawing view (with everything in it) or a section or detail mark needs confirm=true; run dryRun=true first to see what goes with it. Nothing was deleted.";

        /// <summary>Pure kind decision from the type chain (most derived first). Never,
        /// when the chain has a model-linked class or a view type; allowed, when it has an
        /// annotation (or dimension) base; otherwise notAllowListed.</summary>
        public static string Classify(IReadOnlyList<string> typeChain)
        {
            // The never test runs first, so a chain that also holds a deletable name is still
            // never deletable.
            if (typeChain.Any(t => NeverDeletedTypeNames.Contains(t, StringComparer.Ordinal)))
                return KindNever;
            // A chain is allowed if any type in it is on the allow-list, so a class whose chain
            // reaches one of the listed bases counts.
            if (!typeChain.Any(t => DeletableTypeNames.Contains(t, StringComparer.Ordinal)))
                return KindNotAllowListed;
            return KindAllowed;
        }

        /// <summary>Whether a drawing object's type chain has one of the named types (aliases
        /// expand to their concrete classes). Null names match every type.</summary>
        public static bool MatchesTypes(IReadOnlyList<string> typeChain, IReadOnlyList<string> types)
        {
            // Null means no type filter. An empty list matches nothing, which is why the validator
            // refuses an empty types list.
            if (types == null) return true;
            foreach (var name in types)
            {
                // Alias keys are matched ignoring case, but every other name is compared ordinal
                // against the chain. Callers must pass the canonical spelling that
                // ValidateDeleteDrawingObjects returns. A base name such as DimensionSetBase
                // matches every class whose chain lists it.
                var names = TypeAliases.TryGetValue(name, out var alias) ? alias : new[] { name };
                if (typeChain.Any(t => names.Contains(t, StringComparer.Ordinal)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks one obdedor_add_part_marks call. parts and wholeDrawing cannot be combined; a parts list must be
        /// non-empty and within MaxPartIdentifiers (an empty list is refused rather than silently counted as
        /// "nothing selected, so the whole drawing", which would mark far more than the caller asked for);
        /// maxMarks within 1..MaxMarksCap; placing and separator from their small closed sets (matched
        /// ignoring case); text within MaxMarkTextLength; fields from the catalog allow-list (an empty
        /// fields list is refused: omit the parameter to keep the mark settings file's content); mark
        /// settings a plain name; offsets finite and within MaxMarkOffsetPaperMm. Returns
        /// the normalized request, or throws ModelEditValidationException naming the parameter. Tekla-free.
        /// </summary>
        public static AddPartMarksRequest ValidateAddPartMarks(IReadOnlyList<string> parts, bool wholeDrawing,
            int? viewId, bool onlyMissing, string markSettings, IReadOnlyList<string> fields, string separator,
            string text, string placing, double offsetXPaperMm, double offsetYPaperMm, int maxMarks,
            bool selectCreated, bool dryRun, bool save)
        {
            // This runs before the empty-list check, so an empty parts list with wholeDrawing=true
            // is refused as a combination.
            if (wholeDrawing && parts != null)
                throw new ModelEditValidationException("parts and wholeDrawing=true cannot be combined: give the model parts to mark, OR wholeDrawing=true for every part on the drawing, OR neither for the Parts selected in the drawing editor. Nothing was done.");
            List<string> normalizedParts = null;
            if (parts != null)
            {
                // An empty list would otherwise fall through to the editor-selection path.
                if (parts.Count == 0)
                    throw new ModelEditValidationException("parts was given as an empty list. Omit it to use the Parts selected in the drawing editor, or pass wholeDrawing=true; an empty list is refused so a query that matched nothing never silently becomes 'the selection'.");
                if (parts.Count > MaxPartIdentifiers)
                    throw new ModelEditValidationException($"parts has {parts.Count} entries; at most {MaxPartIdentifiers} parts can be marked in one call. Split the list, or use wholeDrawing=true.");
                normalizedParts = ModelEditValidation.NormalizeGuids(parts, MaxPartIdentifiers);
                // Each entry is checked after normalizing, so the identifier rule applies to the
                // normalized form.
                foreach (var p in normalizedParts)
                    ModelEditValidation.RequireIdentifier(p, "parts entry");
            }
            var viewIdCheck = DrawingPointValidation.OptionalViewId(viewId, nameof(viewId));
            // 0 is refused and 300 is allowed.
            if (maxMarks < 1 || maxMarks > MaxMarksCap)
                throw new ModelEditValidationException($"maxMarks must be between 1 and {MaxMarksCap}, not {maxMarks.ToString(System.Globalization.CultureInfo.InvariantCulture)}. For more, call again: onlyMissing skips the parts already marked.");
            var markSettingsName = RequireSettingsName(markSettings, nameof(markSettings), "standard");
            var checkedFields = ValidatePartMarkFields(fields);
            // A missing separator means newline. The request only keeps a bool, true for newline.
            var sep = (separator ?? "newline").Trim().ToLowerInvariant();
            if (sep != "newline" && sep != "space")
                throw new ModelEditValidationException($"separator '{separator}' is not valid: use \"newline\" or \"space\".");
            string literal = null;
            if (text != null)
            {
                literal = text.Trim();
                // A text that trims to nothing is refused, while a null text means no literal
                // line.
                if (literal.Length == 0)
                    throw new ModelEditValidationException("text was given but is empty; omit it for no literal line.");
                if (literal.Length > MaxMarkTextLength)
                    throw new ModelEditValidationException($"text is {literal.Length} characters; a mark's literal line is at most {MaxMarkTextLength}.");
            }
            // PlacingNames are all lowercase, so after ToLowerInvariant an ordinal compare is
            // enough. A missing value means near.
            var plc = (placing ?? PlacingNear).Trim().ToLowerInvariant();
            if (!PlacingNames.Contains(plc, StringComparer.Ordinal))
                throw new ModelEditValidationException($"placing '{placing}' is not valid: use \"near\" (Tekla finds a free spot around the insertion point), \"fixed\" (exactly at the insertion point) or \"leader\" (fixed, with a leader line to the part's centre).");
            ValidateOffset(offsetXPaperMm, nameof(offsetXPaperMm));
            ValidateOffset(offsetYPaperMm, nameof(offsetYPaperMm));
            // Offsets are stored as given once checked; only placing and separator are normalized.
            return new AddPartMarksRequest(normalizedParts, wholeDrawing, viewIdCheck, onlyMissing, markSettingsName,
                checkedFields, sep == "newline", literal, plc, offsetXPaperMm, offsetYPaperMm, maxMarks, selectCreated, dryRun, save);
        }

        private static void ValidateOffset(double value, string name)
        {
            // The finite check has to come first. NaN fails every comparison, so Math.Abs(NaN) >
            // 200 is false and NaN would pass the range test on its own.
            ModelEditValidation.RequireFinite(value, name);
            if (Math.Abs(value) > MaxMarkOffsetPaperMm)
                throw new ModelEditValidationException($"{name} must be between -{MaxMarkOffsetPaperMm.ToString(System.Globalization.CultureInfo.InvariantCulture)} and {MaxMarkOffsetPaperMm.ToString(System.Globalization.CultureInfo.InvariantCulture)} paper mm (a few mm keeps the mark next to its part), not {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
        }

        /// <summary>
        /// Checks a obdedor_add_part_marks fields list against the catalog allow-list (PartMarkFields).
        /// Null means keep the settings file's fields. Returns the canonical
        /// names the caller gave (input order kept, duplicates dropped); throws
        /// ModelEditValidationException naming every unknown one. Tekla-free.
        /// </summary>
        public static IReadOnlyList<string> ValidatePartMarkFields(IReadOnlyList<string> fields)
        {
            // Null becomes an empty list, not null. Downstream, an empty field list means "keep
            // the settings file's fields"; a given empty list is refused below.
            if (fields == null) return Array.Empty<string>();
            if (fields.Count == 0)
                throw new ModelEditValidationException("fields was given as an empty list: omit it to keep the mark settings file's content, or name fields from obdedor_describe_mark_fields (part mark group), e.g. [\"PartPosition\", \"Profile\"].");
            var normalized = new List<string>();
            var unknown = new List<string>();
            foreach (var f in fields)
            {
                // A null entry is compared as an empty string and reported as unknown, shown as
                // ''.
                var trimmed = (f ?? string.Empty).Trim();
                var hit = PartMarkFields.FirstOrDefault(a => string.Equals(a, trimmed, StringComparison.OrdinalIgnoreCase));
                // The stored value is the catalog's canonical spelling, so two spellings of one
                // field differing only in case collapse into one entry.
                if (hit == null) unknown.Add($"'{f}'");
                else if (!normalized.Contains(hit)) normalized.Add(hit);
            }
            // Every unknown entry is collected before throwing, so one refusal names them all.
            if (unknown.Count > 0)
                throw new ModelEditValidationException($"Unknown part-mark field(s) {string.Join(", ", unknown)}. Valid: {string.Join(", ", PartMarkFields)} (obdedor_describe_mark_fields). Nothing was done.");
            // The count is taken after duplicates are dropped, so 20 entries naming 15 distinct
            // fields pass.
            if (normalized.Count > MaxFields)
                throw new ModelEditValidationException($"{normalized.Count} fields is too many for one mark; at most {MaxFields}.");
            return normalized;
        }

        /// <summary>
        /// Checks one obdedor_add_drawing_text call. text non-blank and at most
        /// <see cref="MaxTextLength"/> characters; position validated as any other drawing point; leaderTo
        /// optional, same rules; frame / color matched against their small closed sets ignoring
        /// case; textHeightPaperMm finite, above 0 and at most <see cref="MaxTextHeightPaperMm"/>;
        /// angleDeg finite and within -360..360; settings a plain name. Returns the normalized request (canonical
        /// names), or throws ModelEditValidationException naming the parameter. Tekla-free.
        /// </summary>
        public static AddDrawingTextRequest ValidateAddDrawingText(string text,
            DrawingPointDto position, DrawingPointDto leaderTo, string frame, string color,
            double? textHeightPaperMm, double angleDeg, string settings, bool dryRun, bool save)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new ModelEditValidationException("text is required: the note to place on the drawing.");
            // The length is measured on the untrimmed text, and the text is passed on untrimmed,
            // unlike a mark's literal line.
            if (text.Length > MaxTextLength)
                throw new ModelEditValidationException($"text is {text.Length} characters; at most {MaxTextLength} are allowed.");
            var pos = DrawingPointValidation.Validate(position, nameof(position));
            ValidatedDrawingPoint leader = leaderTo == null ? null : DrawingPointValidation.Validate(leaderTo, nameof(leaderTo));
            var frameName = OptionalName(frame, FrameTypeNames, nameof(frame));
            var colorName = OptionalName(color, DrawingColorNames, nameof(color));
            if (textHeightPaperMm.HasValue)
            {
                // As with the offsets, NaN would pass both comparisons below, so it is refused
                // here first.
                ModelEditValidation.RequireFinite(textHeightPaperMm.Value, nameof(textHeightPaperMm));
                // 0 is refused and 100 is allowed: the range is (0, 100].
                if (textHeightPaperMm.Value <= 0 || textHeightPaperMm.Value > MaxTextHeightPaperMm)
                    throw new ModelEditValidationException($"textHeightPaperMm must be above 0 and at most {MaxTextHeightPaperMm.ToString(System.Globalization.CultureInfo.InvariantCulture)} paper mm (2.5 to 5 is usual), not {textHeightPaperMm.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
            }
            // NaN and infinities are refused here, because NaN would pass both range comparisons
            // below.
            ModelEditValidation.RequireFinite(angleDeg, nameof(angleDeg));
            // Both ends are inclusive: -360 and 360 pass.
            if (angleDeg < -360 || angleDeg > 360)
                throw new ModelEditValidationException($"angleDeg must be between -360 and 360, not {angleDeg.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
            var settingsName = RequireSettingsName(settings, nameof(settings), "standard");
            // Absent frame, color and height stay null, so the settings file's values apply.
            return new AddDrawingTextRequest(text, pos, leader, frameName, colorName, textHeightPaperMm, angleDeg, settingsName, dryRun, save);
        }

        /// <summary>Checks a obdedor_delete_drawing_objects call and returns the normalized request.
        /// maxObjects out of 1..MaxDeletesCap, or an unknown type, throws. A non-empty ids list is
        /// the by-id path: positive values only, normalized (distinct); types and
        /// createdByMcp are refused with it (ids names exactly the objects, and a by-id delete is
        /// never taken along by the filters).</summary>
        public static DeleteDrawingObjectsRequest ValidateDeleteDrawingObjects(bool onlySelected, bool createdByMcp,
            IReadOnlyList<string> types, bool confirm, int maxObjects, bool dryRun, bool save,
            IReadOnlyList<int> ids = null)
        {
            // maxObjects is checked on both paths, by id and filtered. Both ends are inclusive,
            // 1..1000.
            if (maxObjects < 1 || maxObjects > MaxDeletesCap)
                throw new ModelEditValidationException($"maxObjects must be between 1 and {MaxDeletesCap}, not {maxObjects.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
            // Ids are validated before types. With ids given, any types value is refused by the
            // "does not apply" message, even an unknown type name.
            var idList = ValidateDeleteIds(ids);
            if (idList != null)
            {
                if (createdByMcp) throw new ModelEditValidationException("createdByMcp does not apply with ids: ids names exactly the objects to delete. Give ids alone, or createdByMcp without ids. Nothing was deleted.");
                if (types != null) throw new ModelEditValidationException("types does not apply with ids: ids names exactly the objects to delete. Give ids alone, or types without ids. Nothing was deleted.");
                // On the by-id path onlySelected is passed as false rather than refused; confirm
                // and dryRun are passed through.
                return new DeleteDrawingObjectsRequest(false, false, null, maxObjects, dryRun, save, confirm, idList);
            }
            List<string> normalizedTypes = null;
            if (types != null)
            {
                if (types.Count == 0)
                    throw new ModelEditValidationException("types was given as an empty list; omit it for every annotation type.");
                normalizedTypes = new List<string>();
                foreach (var t in types)
                {
                    var trimmed = (t ?? string.Empty).Trim();
                    // Refused names are tested before the allow-list, so a caller who names Part
                    // or View gets this specific refusal and not the generic unknown-type message.
                    if (NeverDeletedTypeNames.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                        throw new ModelEditValidationException($"types entry '{t}' is refused: types clears annotations drawing-wide, and parts, bolts, welds and the sheet are never deleted. A view (with what is in it) is deleted only one by one, by its id: ids [view id] with confirm, after a dry run. Nothing was deleted.");
                    // Alias keys are tried before the allow-list, so "Dimension" and "Dimensions"
                    // resolve to the group. The canonical spelling stored here is what
                    // MatchesTypes later compares ordinal.
                    var resolved = TypeAliases.Keys.FirstOrDefault(k => string.Equals(k, trimmed, StringComparison.OrdinalIgnoreCase))
                        ?? DeletableTypeNames.FirstOrDefault(n => string.Equals(n, trimmed, StringComparison.OrdinalIgnoreCase));
                    if (resolved == null)
                        throw new ModelEditValidationException($"types entry '{t}' is not an annotation type this tool deletes. Valid: {string.Join(", ", DeletableTypeNames)}, or the group names Dimension (every dimension kind) and GraphicObject (lines, polygons, clouds, ...). Nothing was deleted.");
                    // Duplicates are dropped after resolving, so "text" and "Text" become one
                    // entry.
                    if (!normalizedTypes.Contains(resolved)) normalizedTypes.Add(resolved);
                }
            }
            // At least one scope is required. Without selection, createdByMcp or types, the sweep
            // would cover every annotation on the drawing.
            if (!onlySelected && !createdByMcp && normalizedTypes == null)
                throw new ModelEditValidationException("refused: onlySelected=false without createdByMcp=true or types would delete EVERY annotation on the drawing. Select the objects (onlySelected=true), or pass createdByMcp=true (only what this server created), or name the types to clear (e.g. types: [\"Text\"]). Nothing was deleted.");
            return new DeleteDrawingObjectsRequest(onlySelected, createdByMcp, normalizedTypes, maxObjects, dryRun, save, confirm, null);
        }

        /// <summary>Classifies a drawing object by its type chain (most derived first, as Tekla
        /// names them) for by-id deletion: never (sheet, parts, bolts, welds, model objects), view
        /// (View), viewMark (section or detail mark), segment (a dimension
        /// segment), allowed (an annotation), notAllowListed (anything else).</summary>
        public static string ClassifyById(IReadOnlyList<string> typeChain, bool isSheet)
        {
            // The order decides the kind when a chain fits more than one test: never, then view,
            // then section or detail mark, then segment, then the annotation allow-list.
            // NeverByIdTypeNames leaves out ViewBase and View, so a View reaches the view test
            // below. ContainerView, like isSheet, stays never.
            if (isSheet || typeChain.Any(t => NeverByIdTypeNames.Contains(t, StringComparer.Ordinal)))
                return KindNever;
            if (typeChain.Contains("View", StringComparer.Ordinal)) return KindView;
            if (typeChain.Any(t => t == "SectionMarkBase" || t == "DetailMark")) return KindViewMark;
            if (typeChain.Any(t => t == "StraightDimension" || t == "CurvedDimensionBase")) return KindSegment;
            // A chain that Classify calls never but that got past the checks above (for instance
            // one with ViewBase and no View) is reported here as notAllowListed, not never. Only
            // allowed passes through unchanged.
            return Classify(typeChain) == KindAllowed ? KindAllowed : KindNotAllowListed;
        }

        /// <summary>
        /// One view or mark in the call switches the whole confirmation to the views kind.
        /// </summary>
        public static string ConfirmKindFor(bool anyViewOrMark) =>
            anyViewOrMark ? ConfirmKindViews : ConfirmKindObjects;

        /// <summary>
        /// Lower values are deleted first. Segments go before the sets they belong to, so a
        /// segment's id is still there when it is reached. Marks go before views, because a deleted
        /// view takes its content with it. Never and notAllowListed sort last at 4.
        /// </summary>
        public static int DeleteOrder(string kind)
        {
            switch (kind)
            {
                case KindSegment: return 0;
                case KindAllowed: return 1;
                case KindViewMark: return 2;
                case KindView: return 3;  // a deleted view takes the rest with it: last
                default: return 4;
            }
        }

        /// <summary>Null when the ids are absent; otherwise a distinct list of positive
        /// drawing-object ids, at most MaxIds.</summary>
        public static List<int> ValidateDeleteIds(IReadOnlyList<int> ids)
        {
            if (ids == null) return null;
            if (ids.Count == 0)
                throw new ModelEditValidationException("ids was given as an empty list: list the drawing-object ids to delete (from obdedor_get_drawing_objects or obdedor_get_drawing_views), or omit it. Nothing was deleted.");
            // Zero and negative ids are refused before duplicates are removed.
            if (ids.Any(i => i <= 0))
                throw new ModelEditValidationException("ids must be positive drawing-object ids (as obdedor_get_drawing_objects and obdedor_get_drawing_views report them). Nothing was deleted.");
            var distinct = ids.Distinct().ToList();
            // The limit counts distinct ids. For example, [7, 7, 9] becomes two ids, and 600
            // entries with 500 distinct values pass.
            if (distinct.Count > MaxIds)
                throw new ModelEditValidationException($"{distinct.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} ids exceed the limit of {MaxIds.ToString(System.Globalization.CultureInfo.InvariantCulture)} per call. Nothing was deleted.");
            return distinct;
        }

        /// <summary>Whether a section or callout mark's content name is its own view's name:
        /// matched exactly, after trimming, ordinal.</summary>
        public static bool NamesMatch(string markName, string viewName)
        {
            // A blank mark name never matches, not even a blank view name, so unnamed marks and
            // views are never paired.
            var name = (markName ?? string.Empty).Trim();
            return name.Length > 0 && string.Equals(name, (viewName ?? string.Empty).Trim(), StringComparison.Ordinal);
        }

        /// <summary>Human-readable count summary, largest counts first (ties by type name):
        /// "3 ContainerView, 2 Line, 1 Text". "nothing" when no content type has a positive
        /// count. Truncation is flagged.</summary>
        public static string ContentsSummary(IEnumerable<KeyValuePair<string, int>> counts, bool truncated)
        {
            // Counts of zero or less are dropped. Ties are ordered by ordinal key, so { Text: 1,
            // Line: 1 } gives "1 Line, 1 Text".
            var parts = counts.Where(c => c.Value > 0)
                .OrderByDescending(c => c.Value)
                .ThenBy(c => c.Key, StringComparer.Ordinal)
                .Select(c => c.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + c.Key)
                .ToList();
            // With nothing positive but a cut-short walk, "nothing" would be wrong, so the text
            // says the contents were not counted.
            if (parts.Count == 0) return truncated ? "contents not counted (the count was cut short)" : "nothing";
            // A truncated count is a lower bound, hence "at least".
            return (truncated ? "at least " : string.Empty) + string.Join(", ", parts);
        }

        /// <summary>The not-found refusal for a by-id deletion: ids are not stable across a
        /// drawing close and reopen, and the walk's cut is named when it was reached.</summary>
        public static string NotFoundByIdMessage(bool scanTruncated) =>
            "Not deleted: no object with this id on the drawing. Ids change when a drawing is closed and reopened; read the current ids with obdedor_get_drawing_objects or obdedor_get_drawing_views."
            + (scanTruncated ? " The drawing walk was cut short, so it may lie past that point." : string.Empty);

        public static string NeverByIdMessage(string type, bool isSheet) =>
            isSheet ? "Not deleted: this id is the sheet, which is never deleted (delete the drawing with obdedor_delete_drawings)."
                    : "Not deleted: a " + type + " is never deleted by this tool (parts, bolts, welds, model-linked objects and the sheet stay; hide one with obdedor_drawing_display action=hide).";

        public static string NotAllowListedByIdMessage(string type) =>
            "Not deleted: " + type + " is not a type this tool deletes (annotations, views, section and detail marks and dimensions are).";

        /// <summary>
        /// Only views and section or detail marks get a by-id hint. Every other kind gets the
        /// not-an-annotation text.
        /// </summary>
        public static string NotDeletedFromSelectionMessage(string type, int? id, string kind)
        {
            // Without an id the hint reads "ids [its id]".
            var at = id.HasValue ? id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "its id";
            switch (kind)
            {
                case KindView:
                    return "Not deleted: a " + type + " is deleted only by its id, never from a selection: ids [" + at + "] with confirm (a dry run first lists what goes with it).";
                case KindViewMark:
                    return "Not deleted: a " + type + " is deleted only by its id: ids [" + at + "] with confirm.";
                default:
                    return "Not deleted: a " + type + " is not an annotation (parts, bolts, welds and the sheet are never deleted by this tool; hide one with obdedor_drawing_display action=hide).";
            }
        }

        public static string NotHideableMessage(string type, int? id)
        {
            var message = type + " does not support hide/show (no IHideable).";
            // Type names are compared exactly, so only these four get the delete-by-id hint.
            if (type == "View" || type == "SectionMark" || type == "CurvedSectionMark" || type == "DetailMark")
            {
                var at = id.HasValue ? id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "its id";
                message += " To remove it, delete it by id: obdedor_delete_drawing_objects ids [" + at + "] (dryRun=true first, then confirm=true).";
            }
            return message;
        }

        public static string SegmentMessage(bool dryRun, int? setId)
        {
            // The set id may be unreadable; then the message names the set without an id and gives
            // no whole-set hint.
            var data = setId.HasValue ? "dimension set " + setId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                      : "its dimension set (whose id could not be read)";
            return (dryRun ? "DRY RUN: would delete" : "Deletes") + " this ONE dimension segment of " + data + " only; the rest of the set stays"
                + (setId.HasValue ? ". To delete the whole set, give id " + setId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " instead." : ".");
        }

        public static string ViewMessage(bool dryRun, string view, string contents, IReadOnlyList<int> markIds, string name, IReadOnlyCollection<int> givenIds)
        {
            var head = (dryRun ? "DRY RUN: would delete" : "Deletes") + " the view " + view + " with everything in it (" + contents + ").";
            // The absence of a same-name mark is only mentioned when the view has a name; a
            // nameless view cannot be paired.
            if (markIds.Count == 0) return head + (string.IsNullOrWhiteSpace(name) ? string.Empty : " No section or detail mark of the same name was found.");
            // Only marks missing from givenIds are listed when any are. If every mark was sent,
            // all are named as deleted too.
            var unsent = markIds.Where(m => !givenIds.Contains(m)).ToList();
            return head + (unsent.Count == 0
                ? " Its mark " + IdList(markIds) + " is in ids and is deleted too."
                : " Its mark " + IdList(unsent) + " of the same name in another view is NOT in ids and is not deleted by this call (the answer reads back whether Tekla kept it).");
        }

        public static string ViewMarkMessage(bool dryRun, string type, string name, IReadOnlyList<int> viewIds, IReadOnlyCollection<int> givenIds)
        {
            var label = string.IsNullOrWhiteSpace(name) ? string.Empty : " '" + name.Trim() + "'";
            var head = (dryRun ? "DRY RUN: would delete" : "Deletes") + " the " + type + label + ".";
            if (viewIds.Count == 0) return head + " No view of the same name was found.";
            // Same rule as ViewMessage: only the views not sent are named when any are missing.
            var unsent = viewIds.Where(v => !givenIds.Contains(v)).ToList();
            return head + (unsent.Count == 0
                ? " Its view " + IdList(viewIds) + " is in ids and is deleted too."
                : " Its view " + IdList(unsent) + " of the same name is NOT in ids and is not deleted by this call (the answer reads back whether Tekla kept it).");
        }

        public static string RelatedAfterMessage(string kind, int relatedId, bool? gone)
        {
            // For a deleted view the related id is its mark; for a deleted mark it is its view.
            var what = kind == KindView ? "Its mark" : "Its view";
            var id = relatedId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Null gone means the read-back failed. Only a mark that stays after its view is
            // deleted gets the hint to delete it by id.
            return gone.HasValue
                ? (gone.Value ? " " + what + " id " + id + " is gone too after the commit." : " " + what + " id " + id + " stays on the drawing" + (kind == KindView ? ": delete it with ids [" + id + "] and confirm if it is not wanted." : "."))
                : " Whether " + what.ToLowerInvariant() + " id " + id + " stays could not be read back.";
        }

        public static string ViewsConfirmQuestion(string drawingMark, int count, IReadOnlyList<string> items, bool save)
        {
            return "Delete " + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " object(s) from drawing " + drawingMark + ": "
                + ConfirmedByUser.Sample(items, 6) + "? A deleted view takes everything in it with it. "
                + "It is one Tekla undo step in the drawing editor" + (save ? ", and the drawing is saved afterwards." : ".");
        }

        /// <summary>
        /// A single id reads "id 5", several read "ids 5, 8".
        /// </summary>
        private static string IdList(IReadOnlyList<int> ids) =>
            (ids.Count == 1 ? "id " : "ids ") + string.Join(", ", ids.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // ---- shared checks -------------------------------------------------------------------

        /// <summary>
        /// A settings or mark-frame name: null falls back to the default name (still written
        /// explicitly), but a given name must be non-empty and a plain name, not a path.
        /// Tekla-free check; returns the trimmed name.
        /// </summary>
        public static string RequireSettingsName(string value, string name, string defaultValue)
        {
            // Null takes the default, which is then checked like a given name. A value that trims
            // to empty is refused.
            var final = value == null ? defaultValue : value.Trim();
            if (final.Length == 0)
                throw new ModelEditValidationException($"{name} is empty: give a saved settings name such as \"{defaultValue}\", or omit it.");
            // The limit applies to the trimmed name. Path and wildcard characters are refused; a
            // dot is not.
            if (final.Length > MaxSettingsNameLength || final.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                throw new ModelEditValidationException($"{name} '{value}' is not a saved settings name: give the name only (e.g. \"{defaultValue}\"), without a folder or extension characters.");
            return final;
        }

        /// <summary>
        /// An optional name from a small closed set (matched ignoring case): null keeps the
        /// settings file's value; a non-null unknown name throws with the valid names; a valid
        /// one is returned in its canonical spelling.
        /// </summary>
        private static string OptionalName(string value, string[] allowed, string name)
        {
            // Null keeps the settings file's value. A given name is trimmed and returned in its
            // canonical spelling.
            if (value == null) return null;
            var trimmed = value.Trim();
            var hit = allowed.FirstOrDefault(a => string.Equals(a, trimmed, StringComparison.OrdinalIgnoreCase));
            if (hit == null)
                throw new ModelEditValidationException($"{name} '{value}' is not valid: use one of {string.Join(", ", allowed)}, or omit it to keep the settings file's value.");
            return hit;
        }
    }
}
