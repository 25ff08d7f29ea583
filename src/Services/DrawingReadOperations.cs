using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures;
using Tekla.Structures.Drawing;
using TeklaMcpServer.Learn;
using TM = Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The drawings of the open model, seen without opening them: listed, and for each one the drawing itself, its
    /// sheet, its views, what the views carry and what they dimension, with the main part of the drawing, its parts
    /// and its shop welds.
    /// <para>
    /// Everything is read from Tekla each time it is asked for, and nothing is kept between calls.
    /// </para>
    /// </summary>
    internal static class DrawingReadOperations
    {
        /// <summary>
        /// From this many real marks that all lie off the sheet, the marks of a view are read no further.
        /// </summary>
        private const int MarksEnoughForOffSheet = 40;

        /// <summary>
        /// The parts a mark points at, read once per view at most, since there can be hundreds of marks.
        /// </summary>
        private const int MaxRelatedPerView = 400;

        /// <summary>
        /// The dimension sets of one view up to which they are all read. Where there are more than this, how many
        /// there are is still counted.
        /// </summary>
        private const int MaxDimensionSetsPerView = 80;

        /// <summary>The dimension sets counted at most in one view.</summary>
        private const int MaxDimensionSetsCounted = 5000;

        /// <summary>
        /// The texts kept for one drawing at most.
        /// </summary>
        private const int MaxTexts = 40;
        /// <summary>
        /// The length each kept text is shortened to.
        /// </summary>
        private const int MaxTextLength = 200;

        public const double MinSecondsPerDrawing = 20;

        /// <summary>The parts a main part's welds are counted for: a main part of a wall can carry thousands of welds.</summary>
        private const int MaxPartsForWelds = 2000;

        /// <summary>The drawings there are, and for each what identifies one without opening it.</summary>
        internal sealed record Row(
            string Handle,
            string Guid,
            string Type,
            string Name,
            string Mark,
            string? ModifiedUtc,
            string Status);

        /// <summary>
        /// Each row comes from the refreshed drawing list. Name and mark are never null, and the
        /// date is null where it is not real.
        /// </summary>
        public static List<Row> List(DrawingHandler handler, string modelPath) =>
            DrawingIndex.RefreshAll(DrawingIndex.BeginCall(handler, modelPath))
                .Select(d => new Row(
                    d.Item1,
                    DrawingIndex.GetGuid(d.Item2).ToString(),
                    d.Item2.DrawingTypeStr,
                    d.Item2.Name ?? string.Empty,
                    d.Item2.Mark ?? string.Empty,
                    Utc(d.Item2.ModificationDate),
                    d.Item2.UpToDateStatus.ToString()))
                .ToList();

        /// <summary>
        /// One drawing, and everything it can be found to carry: its sheet, its views with their boxes and what is on
        /// them, and the main object it is the drawing of.
        /// </summary>
        /// <param name="deep">
        /// Everything it can be found to carry. Without it the readout is only where the views are and what each of
        /// them looks at.
        /// </param>
        /// <param name="budgetSeconds">
        /// How long the reading of this one drawing can take. 0 turns the time box off.
        /// </param>
        public static Learn.DrawingReadout Read(
            DrawingHandler handler,
            string modelPath,
            ParsedDrawingHandle handle,
            bool deep,
            out Identifier? main,
            out Dictionary<int, List<int>> members,
            DrawingReadTiming? timing = null,
            double budgetSeconds = 0)
        {
            var budget = new ReadBudget(budgetSeconds);

            // The handle is resolved against the drawing list of this call.
            Drawing drawing = DrawingIndex.Resolve(DrawingIndex.BeginCall(handler, modelPath), handle);
            timing?.Clock.Lap("resolve");
            members = new Dictionary<int, List<int>>();
            ContainerView sheet = drawing.GetSheet();
            var readout = new Learn.DrawingReadout
            {
                Guid = DrawingIndex.GetGuid(drawing).ToString(),
                Handle = handle.Handle,
                Mark = drawing.Mark ?? string.Empty,
                Name = drawing.Name ?? string.Empty,
                Type = drawing.DrawingTypeStr,
                SheetWidth = sheet.Width,
                SheetHeight = sheet.Height,
                Sheet = DrawingViewPlacement.SheetName(sheet.Width, sheet.Height),
                Title1 = Blank(drawing.Title1),
                Title2 = Blank(drawing.Title2),
                Title3 = Blank(drawing.Title3),
                Status = drawing.UpToDateStatus.ToString(),
                Issued = drawing.IsIssued,
                ReadyForIssue = drawing.IsReadyForIssue,
                ModifiedUtc = Utc(drawing.ModificationDate),
                CreatedUtc = Utc(drawing.CreationDate),
                EditedAfterCreate = Utc(drawing.ModificationDate) is not null,
                Deep = deep,
            };

            Identifier? main0 = MainObject(drawing);
            main = main0;
            timing?.Clock.Lap("sheet");
            CountAll(sheet, readout.Counts);
            timing?.Clock.Lap("count");

            IReadOnlyList<ViewBase> all = DrawingViews.GetViews(drawing, out bool truncated);
            timing?.Clock.Lap("view list");
            foreach (ViewBase item in all)
            {
                if (item is not View view)
                    continue;

                // Only objects that are View are read; other view bases on the sheet are passed
                // over.
                readout.Views.Add(ReadView(view, sheet.Width, sheet.Height, deep, members, timing, budget));
            }

            // A truncated view list is noted so that the absent views are not taken as not there.
            if (truncated)
                (readout.Notes ??= []).Add("The list of views stopped early: more views may exist.");

            if (deep)
            {
                // Texts are skipped whole once time is spent, and recorded as cut.
                if (budget.Spent)
                    budget.Cut("the texts");
                else
                {
                    readout.Texts = ReadTexts(sheet);
                    timing?.Clock.Lap("texts");
                }
            }

            // Any cut item marks the whole readout partial.
            if (budget.CutParts.Count > 0)
            {
                readout.Partial = true;
                (readout.Notes ??= []).Add(PartialNote(budget.Seconds, budget.CutParts));
            }

            return readout;
        }

        /// <summary>
        /// What a budget that stopped a drawing means for a reading: that it is partial, that it must not count as
        /// read, and what it was still to look at, so what is missing is told rather than found out by what is absent.
        /// </summary>
        internal static string PartialNote(double seconds, IReadOnlyList<string> cut)
        {
            // At most 12 cut items are named. With 15, the first 12 are joined and "; ..." is
            // added.
            string what = string.Join("; ", cut.Take(12)) + (cut.Count > 12 ? "; ..." : string.Empty);
            return "Read stopped after " + seconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) +
                " s (the time box of one drawing), so this readout is partial and does not count as read in full: not read: "
                + what + ".";
        }

        // ------------------------------------------------------------------ the object the drawing is of

        /// <summary>
        /// The assembly of an assembly drawing, the part of a single part drawing, the cast unit of a cast unit
        /// drawing.
        /// </summary>
        private static Identifier? MainObject(Drawing drawing) => drawing switch
        {
            AssemblyDrawing assemblyDrawing => assemblyDrawing.AssemblyIdentifier,
            SinglePartDrawing singlePartDrawing => singlePartDrawing.PartIdentifier,
            CastUnitDrawing castUnitDrawing => castUnitDrawing.CastUnitIdentifier,
            _ => null,
        };

        /// <summary>Every object on the sheet and in the views on it, by type name.</summary>
        private static void CountAll(ContainerView sheet, Dictionary<string, int> counts)
        {
            DrawingObjectEnumerator objects = sheet.GetAllObjects();
            // Only the type name is needed, so objects are enumerated without fetching each
            // instance.
            objects.SelectInstances = false;
            while (objects.MoveNext())
            {
                DrawingObject? item = objects.Current;
                if (item is null)
                    continue;

                string name = item.GetType().Name;
                counts[name] = counts.TryGetValue(name, out int n) ? n + 1 : 1;
            }
        }

        // ------------------------------------------------------------------ one view

        private static DrawingViewReadout ReadView(
            View view,
            double sheetWidth,
            double sheetHeight,
            bool deep,
            Dictionary<int, List<int>> members,
            DrawingReadTiming? timing,
            ReadBudget budget)
        {
            if (timing is not null)
                timing.Views++;

            var row = new Learn.DrawingViewReadout
            {
                Id = DrawingViews.TryGetId(view),
                Name = DrawingViews.TryGetName(view),
                Label = DrawingViews.TryGetLabel(view),
                ViewType = DrawingViews.TryGetViewType(view),
                Scale = DrawingViews.TryGetScale(view),
            };

            try
            {
                // Read inside the try so a view that fails here is still listed, as not shortened.
                row.Shortened = view.Attributes.Shortening.CutParts;

                // The box of the model that the view restricts to, on the sheet: where the view stands.
                Tekla.Structures.Geometry3d.AABB? box = view.RestrictionBox;
                // Without a scale the box cannot be placed on paper, so PaperBox stays unset.
                if (box is not null && row.Scale is double scale)
                {
                    row.PaperBox = DrawingViewPlacement.PaperBox(
                        view.Origin.X, view.Origin.Y,
                        scale,
                        box.MinPoint.X, box.MinPoint.Y, box.MaxPoint.X, box.MaxPoint.Y);
                }

                Tekla.Structures.Geometry3d.CoordinateSystem display = view.DisplayCoordinateSystem;
                // X cross Y of the display system is the normal of the view plane, the direction
                // the view looks along.
                Tekla.Structures.Geometry3d.Vector viewing = display.AxisX.Cross(display.AxisY);
                row.Facing = DrawingViewPlacement.Facing(viewing.X, viewing.Y, viewing.Z);

                // A plan tells between which heights it is looking.
                if (row.Facing == "plan" && box is not null)
                {
                    // Heights are rounded to whole model units.
                    row.FromZ = Math.Round(box.MinPoint.Z);
                    row.ToZ = Math.Round(box.MaxPoint.Z);
                }
            }
            catch (Exception)
            {
                // A view that refuses to be asked any of this is still listed: it is in the sheet.
            }

            timing?.Clock.Lap("view props");

            // Where the box alone settles whether the view is on the sheet, its marks are not read. A shortened view
            // is the exception: its box is that of the part as modelled, so the marks are what is asked.
            bool boxSaysOutside = DrawingViewPlacement.BoxIsOutside(row.PaperBox, sheetWidth, sheetHeight);
            bool boxSaysNothing = !boxSaysOutside && !row.Shortened
                && DrawingViewPlacement.BoxSaysNothing(row.PaperBox, sheetWidth, sheetHeight);

            // A view whose marks would be read is skipped once the time box is spent.
            bool spent = !boxSaysOutside && (deep || boxSaysNothing) && budget.Spent;
            if (spent)
                budget.Cut($"view {ViewName(row)}");

            // Return with a box-only decision when the box puts the view off the sheet, when a
            // shallow read has a box that settles the question, or when time is spent.
            if (boxSaysOutside || !deep && !boxSaysNothing || spent)
            {
                (bool? boxOnSheet, string boxOnSheetBy) = DrawingViewPlacement.Decide(
                    row.PaperBox, sheetWidth, sheetHeight, row.Shortened, marks: null);
                row.OnSheet = boxOnSheet;
                row.OnSheetBy = boxOnSheetBy;

                return row;
            }

            MarkRead marks = ReadMarks(view, sheetWidth, sheetHeight, row.Scale ?? 1.0, budget);
            if (timing is not null)
            {
                timing.ViewsMarked++;
                timing.MarksSeen += marks.Seen;
                timing.Clock.Lap("marks");
            }

            (bool? onSheet, string onSheetBy) = DrawingViewPlacement.Decide(
                row.PaperBox, sheetWidth, sheetHeight, row.Shortened, marks.Points);
            row.OnSheet = onSheet;
            row.OnSheetBy = onSheetBy;

            // A view whose marks were cut is returned without content, since the marks it lacks
            // would skew the counts.
            if (marks.Cut)
            {
                budget.Cut($"view {ViewName(row)} (marks after the first {marks.Seen.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
                return row;
            }

            // A view that is undecided (null) still gets its content read. Only a view decided off
            // the sheet is skipped.
            if (deep && onSheet != false)
                row.Content = ReadContent(view, marks, members, timing, budget, ViewName(row));

            return row;
        }

        /// <summary>The name of a view for a budget's record: by what a person would read, not by a number.</summary>
        private static string ViewName(Learn.DrawingViewReadout row) =>
            row.Label ?? row.Name ?? row.Id?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?";

        /// <summary>
        /// How many marks a view has, of which kind, and where its real marks are on the sheet.
        /// </summary>
        private static MarkRead ReadMarks(View view, double sheetWidth, double sheetHeight, double scale, ReadBudget budget)
        {
            var read = new MarkRead();
            bool allOutside = true;
            DrawingObjectEnumerator objects = view.GetAllObjects(typeof(Mark));
            while (objects.MoveNext())
            {
                if (objects.Current is not Mark mark)
                    continue;

                // The clock is asked every 25 marks.
                if (read.Seen > 0 && read.Seen % 25 == 0 && budget.Spent)
                {
                    read.Cut = true;
                    break;
                }

                read.Seen++;
                string content = MarkText(mark);
                Tekla.Structures.Geometry3d.Point at = mark.InsertionPoint;

                if (content.Length == 0)
                    read.Empty++;
                else if (mark.Hideable?.IsHidden == true)
                    read.Hidden++;
                else
                {
                    // The insertion point is in the view, scaled: it is turned into a position on the sheet.
                    double x = view.Origin.X + at.X / scale;
                    // The insertion point is divided by the scale and added to the view origin.
                    // Origin 100, at.X 2000 and scale 20 give x = 200 on the sheet.
                    double y = view.Origin.Y + at.Y / scale;
                    read.Points.Add((x, y));
                    // Once one real mark lies on the sheet this stays false, so the early stop
                    // below can only come from marks that are all off the sheet.
                    allOutside &= x < 0 || x > sheetWidth || y < 0 || y > sheetHeight;
                    read.Real.Add(mark);
                    read.RealText.Add(content);

                    // Enough real marks all off the sheet: more would not change the answer.
                    if (allOutside && read.Points.Count >= MarksEnoughForOffSheet)
                        break;
                }
            }

            return read;
        }

        /// <summary>
        /// A mark's text, which is fields, text and what separates them, read by one function over tokens.
        /// </summary>
        private static string MarkText(Mark mark)
        {
            var tokens = new List<(string Kind, string Text)>();

            void Walk(ContainerElement container)
            {
                foreach (object item in container)
                {
                    switch (item)
                    {
                        case ContainerElement group:
                            Walk(group);
                            break;
                        case PropertyElement hole:
                            tokens.Add(("field", hole.Name ?? string.Empty));
                            break;
                        case TextElement literal:
                            tokens.Add(("text", literal.Value ?? string.Empty));
                            break;
                        case NewLineElement:
                        case SpaceElement:
                            break;
                        default:
                            tokens.Add(("other", item.GetType().Name));
                            break;
                    }
                }
            }

            ContainerElement? content = mark.Attributes?.Content;
            if (content is not null)
                Walk(content);

            // Spaces and new lines add no token, so the text is built from fields, literal text
            // and other elements only.
            return DrawingLearnPlan.MarkContentText(tokens);
        }

        private static DrawingViewContent ReadContent(
            View view,
            MarkRead marks,
            Dictionary<int, List<int>> members,
            DrawingReadTiming? timing,
            ReadBudget budget,
            string viewName)
        {
            var content = new Learn.DrawingViewContent
            {
                MarksReal = marks.Real.Count,
                MarksEmpty = marks.Empty,
                MarksHidden = marks.Hidden,
                WeldMarks = 0,
            };

            // The objects of the view that are counted, by their type.
            DrawingObjectEnumerator markers = view.GetAllObjects(ViewCountTypes);
            // Only the type is switched on, so instances are not fetched here either.
            markers.SelectInstances = false;
            while (markers.MoveNext())
            {
                switch (markers.Current)
                {
                    case Part:
                        content.Parts++;
                        break;
                    case Bolt:
                        content.Bolts++;
                        break;
                    case LevelMark:
                        content.LevelMarks++;
                        break;
                    case SectionMark:
                        content.SectionMarks++;
                        break;
                    case DetailMark:
                        content.DetailMarks++;
                        break;
                    case Grid:
                        content.Grids++;
                        break;
                    case WeldMark:
                        content.WeldMarks = (content.WeldMarks ?? 0) + 1;
                        break;
                }
            }

            timing?.Clock.Lap("content count");

            // What the marks point at, grouped by content and by what they point at, with how many of each.
            var kinds = new Dictionary<(string Content, string? On), int>();
            var partIds = new List<int>();
            int related = 0;
            int lookedAt = 0;
            for (int i = 0; i < marks.Real.Count; i++)
            {
                Mark mark = marks.Real[i];
                string text = marks.RealText[i];

                string? pointsAt = null;
                // Setting related to the cap ends all lookups for this view. The remaining marks
                // are still grouped by their text, with nothing recorded for what they point at.
                if (related < MaxRelatedPerView && related % 25 == 0 && budget.Spent)
                {
                    budget.Cut($"what the marks of view {viewName} point at, after the first " +
                        related.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    related = MaxRelatedPerView;
                }

                // The post-increment counts this mark against the cap before the comparison. With
                // a cap of 400, marks 0 to 399 are looked up and the rest are not.
                if (related++ < MaxRelatedPerView)
                {
                    pointsAt = RelatedKind(mark, partIds);
                    lookedAt++;
                }

                var entry = (text, pointsAt);
                kinds[entry] = kinds.TryGetValue(entry, out int existing) ? existing + 1 : 1;
            }

            // Most common first; equal counts fall back to ordinal text order, so the same drawing
            // lists its marks in the same order each time.
            content.Marks = kinds
                .OrderByDescending(k => k.Value)
                .ThenBy(k => k.Key.Item1, StringComparer.Ordinal)
                .Select(k => new DrawingMarkKind { Content = k.Key.Item1, On = k.Key.Item2, Count = k.Value })
                .ToList();

            if (partIds.Count > 0)
            {
                int? viewId = DrawingViews.TryGetId(view);
                // Parts are kept per view id. A view with no id is left out of members, and a
                // later view with the same id replaces the earlier list.
                if (viewId is int id)
                    members[id] = partIds;
            }

            if (timing is not null)
            {
                timing.ViewsContent++;
                timing.RelatedLookups += lookedAt;
                timing.Clock.Lap("related");
            }

            content.Dimensions = ReadDimensions(view, budget, viewName);
            if (timing is not null)
            {
                timing.DimensionSets += content.Dimensions?.Sets ?? 0;
                timing.DimensionSegments += content.Dimensions?.Segments ?? 0;
                timing.Clock.Lap("dimensions");
            }

            return content;
        }

        /// <summary>
        /// What a mark points at: the type of the first model object it is related to. Where that is a part, its
        /// model id is added to the parts of the view.
        /// </summary>
        private static string? RelatedKind(Mark mark, List<int> partIds)
        {
            try
            {
                DrawingObjectEnumerator related = mark.GetRelatedObjects();
                while (related.MoveNext())
                {
                    if (related.Current is not ModelObject relatedModel)
                        continue;

                    if (relatedModel is Part partOnSheet)
                    {
                        // A part with no model id gives 0 and is left out of the view's parts.
                        int id = partOnSheet.ModelIdentifier?.ID ?? 0;
                        if (id > 0)
                            partIds.Add(id);
                    }

                    // Only the first model object related to the mark is reported; any others are
                    // not looked at.
                    return relatedModel.GetType().Name;
                }
            }
            catch (Exception)
            {
                // Reported as absent, which a reader sees as a mark that points at nothing.
            }

            return null;
        }

        /// <summary>
        /// The dimension sets of the view and the dimensions of each: how many, in which direction, and the longest.
        /// </summary>
        private static DrawingDimensions? ReadDimensions(View view, ReadBudget budget, string viewName)
        {
            var dims = new Learn.DrawingDimensions();

            // The dimensions of a set are read for up to a number of sets; past that, or once the time box is
            // spent, the sets are only counted.
            DrawingObjectEnumerator sets = view.GetAllObjects(typeof(StraightDimensionSet));
            int read = 0;
            int over = 0;
            while (sets.MoveNext())
            {
                // read > 0 means at least one set is read in full, even when the time box ran out
                // before this view.
                if (read >= MaxDimensionSetsPerView || read > 0 && budget.Spent)
                {
                    if (over == 0)
                    {
                        // Only the count is wanted from here: opening every remaining set is what this stopped doing.
                        sets.SelectInstances = false;
                        if (read < MaxDimensionSetsPerView)
                            budget.Cut($"dimension sets of view {viewName} after the first " +
                                read.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }

                    if (sets.Current is StraightDimensionSet)
                    {
                        over++;
                        dims.Sets++;
                    }

                    // Counting stops at 5000 sets past the ones read, so Sets is then a lower
                    // bound.
                    if (over < MaxDimensionSetsCounted)
                        continue;
                    break;
                }

                if (sets.Current is not StraightDimensionSet set)
                    continue;

                read++;
                dims.Sets++;
                double total = 0, horizontal = 0, vertical = 0;
                DrawingObjectEnumerator dimensions = set.GetObjects();
                while (dimensions.MoveNext())
                {
                    if (dimensions.Current is not StraightDimension dimension)
                        continue;

                    dims.Segments++;
                    double dx = dimension.EndPoint.X - dimension.StartPoint.X;
                    double dy = dimension.EndPoint.Y - dimension.StartPoint.Y;
                    total += Math.Sqrt(dx * dx + dy * dy);
                    horizontal += Math.Abs(dx);
                    vertical += Math.Abs(dy);
                }

                // A 1% tolerance decides the direction. With horizontal 1000 and vertical 10, the
                // set counts as horizontal. With horizontal 1000 and vertical 20, it counts as
                // other.
                if (vertical <= horizontal * 0.01) dims.Horizontal++;
                else if (horizontal <= vertical * 0.01) dims.Vertical++;
                else dims.Other++;
                // The length of a set is the sum of its segment lengths, rounded. Segments of 1200
                // and 800.4 give 2000.
                dims.LongestSetMm = Math.Max(dims.LongestSetMm, Math.Round(total));
            }

            dims.SetsNotRead = over > 0 ? over : null;

            // A view with no dimension sets gives null, not an empty readout.
            return dims.Sets == 0 ? null : dims;
        }

        /// <summary>
        /// The texts on the sheet and in its views.
        /// </summary>
        private static List<string>? ReadTexts(ContainerView sheet)
        {
            var texts = new List<string>();
            DrawingObjectEnumerator objects = sheet.GetAllObjects(typeof(Text));
            // The count is checked before each item, so at most 40 texts are kept, each shortened
            // to MaxTextLength.
            while (objects.MoveNext() && texts.Count < MaxTexts)
            {
                if (objects.Current is Text text && !string.IsNullOrWhiteSpace(text.TextString))
                    texts.Add(DrawingLearnPlan.TextForProfile(text.TextString, MaxTextLength));
            }

            // No texts gives null, not an empty list.
            return texts.Count == 0 ? null : texts;
        }

        // ------------------------------------------------------------------ the main part

        /// <summary>
        /// The main part of a drawing and what the model says of it.
        /// </summary>
        public static Learn.DrawingMainPart? ReadMain(TM.Model model, Identifier? id)
        {
            // A missing id or one at or below zero has no model object to read.
            if (id is null || id.ID <= 0)
                return null;

            try
            {
                TM.ModelObject? modelObject = model.SelectModelObject(id);
                TM.Assembly? assembly = modelObject as TM.Assembly;
                // For an assembly the main part is used; otherwise the object itself must be a
                // part, or nothing is returned.
                TM.Part? part = assembly?.GetMainPart() as TM.Part ?? modelObject as TM.Part;
                if (part is null)
                    return null;

                TeklaMcpServer.Models.ObjectSummaryDto summary = ObjectSummaries.From(part);
                assembly ??= part.GetAssembly();

                double length = 0;
                // A length is only reported where Tekla returns one above zero.
                bool hasLength = part.GetReportProperty("LENGTH", ref length) && length > 0;

                return new Learn.DrawingMainPart
                {
                    Name = Blank(summary.Name),
                    Assembly = Blank(assembly?.Name),
                    AssemblyParts = modelObject is TM.Assembly && assembly is not null
                        ? assembly.GetSecondaries().Count + 1
                        : null,
                    Role = summary.Role,
                    Profile = summary.Profile,
                    Material = summary.Material,
                    LengthMm = hasLength ? Math.Round(length) : null,
                    ModelId = id.ID,
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ------------------------------------------------------------------ welds to make

        /// <summary>
        /// How many shop welds the model has for each of the main parts the drawings are of. For an assembly only
        /// the welds between two of its own parts count; for a secondary part, every shop weld of it. Nothing is
        /// changed.
        /// </summary>
        public static List<WeldCount> CountShopWelds(TM.Model model, IReadOnlyList<(int ModelId, bool Secondary)> mains, int seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var result = new List<WeldCount>();

            foreach ((int modelId, bool secondary) in mains)
            {
                // The time check comes after at least one main part, so a call always returns one
                // count unless that part cannot be read.
                if (result.Count > 0 && clock.Elapsed.TotalSeconds >= seconds)
                    break;

                try
                {
                    var modelObject = model.SelectModelObject(new Tekla.Structures.Identifier(modelId));
                    var assembly = modelObject is TM.Assembly a ? a : (modelObject as TM.Part)?.GetAssembly();
                    var parts = new List<TM.Part>();
                    if (!secondary && assembly is not null)
                    {
                        if (assembly.GetMainPart() is TM.Part main)
                            parts.Add(main);
                        parts.AddRange(assembly.GetSecondaries().OfType<TM.Part>());
                    }
                    else if (modelObject is TM.Part single)
                        parts.Add(single);

                    // ids below holds every part, even past the cap. A weld to a part beyond the
                    // cap still counts when it is reached from a part within it.
                    bool capped = parts.Count > MaxPartsForWelds;
                    var ids = new HashSet<int>(parts.Select(p => p.Identifier.ID));
                    var shop = new HashSet<int>();
                    foreach (TM.Part part in parts.Take(MaxPartsForWelds))
                    {
                        TM.ModelObjectEnumerator welds = part.GetWelds();
                        while (welds.MoveNext())
                        {
                            // A shop weld with a type on either side, between two parts of the assembly unless a
                            // single part is asked.
                            if (welds.Current is TM.BaseWeld weld && weld.ShopWeld
                                && (weld.TypeAbove != TM.BaseWeld.WeldTypeEnum.WELD_TYPE_NONE
                                || weld.TypeBelow != TM.BaseWeld.WeldTypeEnum.WELD_TYPE_NONE)
                                && (!secondary
                                    && weld.MainObject is TM.Part first && ids.Contains(first.Identifier.ID)
                                    && weld.SecondaryObject is TM.Part second && ids.Contains(second.Identifier.ID)
                                    || secondary))
                                shop.Add(weld.Identifier.ID);
                        }
                    }

                    result.Add(new WeldCount(modelId, shop.Count, capped));
                }
                catch (Exception)
                {
                    // nothing is counted for a part that cannot be read
                }
            }

            return result;
        }

        // ------------------------------------------------------------------ members

        /// <summary>
        /// How many members there are, by assembly, name, role and profile. Pass a tally to keep what was already
        /// read between calls.
        /// </summary>
        public static List<Learn.DrawingMemberCount> ReadMembers(
            TM.Model model, IReadOnlyList<int> ids, Learn.DrawingMemberTally? tally = null) =>
            (tally ?? new Learn.DrawingMemberTally())
                .Count(ids, id => ReadMemberKey(model, id));

        /// <summary>
        /// Gives null for anything that is not a part or cannot be read, so the tally has no key
        /// for it.
        /// </summary>
        private static Learn.DrawingMemberKey? ReadMemberKey(TM.Model model, int id)
        {
            try
            {
                if (model.SelectModelObject(new Tekla.Structures.Identifier(id)) is TM.Part part)
                {
                    TeklaMcpServer.Models.ObjectSummaryDto summary = ObjectSummaries.From(part);
                    string? assembly = part.GetAssembly()?.Name;

                    return new Learn.DrawingMemberKey(
                        Blank(assembly), Blank(summary.Name), summary.Role, summary.Profile);
                }
            }
            catch (Exception) { /* a part that cannot be read gives no key */ }

            return null;
        }

        // ------------------------------------------------------------------ what is shared by the two things read

        /// <summary>A text trimmed, or nothing where it is empty.</summary>
        private static string? Blank(string? text) =>
            string.IsNullOrWhiteSpace(text) ? null : text!.Trim();

        /// <summary>A date in UTC, or nothing where it is not a real date.</summary>
        private static string? Utc(DateTime value) =>
            value.Year >= 1980
                ? value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)
                : null;

        /// <summary>
        /// The types of the objects in a view that are counted.
        /// </summary>
        private static readonly Type[] ViewCountTypes =
        [
            typeof(Part), typeof(Bolt), typeof(LevelMark), typeof(SectionMark),
            typeof(DetailMark), typeof(Grid), typeof(WeldMark),
        ];

        /// <summary>
        /// How long reading one drawing may take, and what was still to be looked at when the time ran out.
        /// </summary>
        internal sealed class ReadBudget
        {
            /// <summary>How often the clock is asked: often, without being asked once per mark.</summary>
            public const int CheckEvery = 25;

            private readonly System.Diagnostics.Stopwatch clock;

            public ReadBudget(double seconds)
            {
                clock = System.Diagnostics.Stopwatch.StartNew();
                Seconds = seconds;
                CutParts = [];
            }

            public double Seconds { get; }

            /// <summary>
            /// A budget of 0 or less is never spent, which turns the time box off.
            /// </summary>
            public bool Spent => Seconds > 0 && clock.Elapsed.TotalSeconds >= Seconds;

            public List<string> CutParts { get; }

            public void Cut(string what)
            {
                // The same item is recorded once, however often it is cut.
                if (!CutParts.Contains(what))
                    CutParts.Add(what);
            }
        }

        /// <summary>The marks of a view: where the real ones are, and how many of each kind.</summary>
        private sealed class MarkRead
        {
            /// <summary>Where the real marks are on the sheet.</summary>
            public List<(double X, double Y)> Points { get; } = [];

            /// <summary>The real marks, and what each of them says. Their order defines <see cref="RealText"/>.</summary>
            public List<Mark> Real { get; } = [];

            /// <summary>
            /// Kept in step with Real: index i of one belongs to index i of the other.
            /// </summary>
            public List<string> RealText { get; } = [];

            public int Empty { get; set; }

            public int Hidden { get; set; }

            /// <summary>How many marks of the view were asked, which is what the marks were cut after.</summary>
            public int Seen { get; set; }

            /// <summary>Whether the marks were cut off rather than finished, so that what followed is not concluded.</summary>
            public bool Cut { get; set; }
        }

        /// <summary>One main part's shop welds, and whether its parts were too many to read all of them.</summary>
        internal sealed record WeldCount(int ModelId, int ShopWelds, bool Capped);
    }
}
