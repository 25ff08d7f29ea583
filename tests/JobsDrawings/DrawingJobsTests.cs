/*
 * Runs the drawing tools end to end through a ToolHost. Each test makes beams or columns with the
 * model-edit tools, creates part, assembly or GA drawings on them, then calls the management,
 * view, annotation, dimension, display, property, snapshot and pick tools and checks what they
 * answer. Most answers are serialized with the program's own ToolJson options and parsed back, so
 * the checks read the property names and shapes a client receives. Tools that take no drawing
 * handle act on the drawing opened with ActiveDrawing, so many tests open it first and close it
 * before the model is changed and the drawing updated. The class sits in the "process environment"
 * collection, so xUnit never runs it in parallel with other classes of that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsDrawings
{
    /// <summary>
    /// The drawing tools (drawings, drawingedit) as the program's own service collection builds them, on parts made
    /// with the tools in the host stand-in; answers are read as the client gets them, in JSON.
    /// </summary>
    [Collection("process environment")]
    public sealed class DrawingJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for every test, so each test gets its own host,
        /// and Dispose below releases it when the test ends.
        /// </summary>
        private readonly ToolHost _host = new ToolHost();

        /// <summary>Each test is a session of its own on its own model: the one an earlier test worked in is forgotten.</summary>
        public DrawingJobsTests() => InstanceGuard.NoteModel(null, null);

        public void Dispose() => _host.Dispose();

        private T Tool<T>() => _host.Tool<T>();

        /// <summary>
        /// Serializes a tool answer with ToolJson.Options and parses the text back, so assertions
        /// see JSON names and nesting as a client sees them rather than the DTO's C# properties. It
        /// works for any answer type because the serializer reads the runtime type of the object.
        /// </summary>
        internal static JsonElement Json(object answer) => JsonDocument.Parse(JsonSerializer.Serialize(answer, ToolJson.Options)).RootElement;

        /// <summary>The width of the picture a snapshot tool answers with.</summary>
        internal static int PngWidth(JsonElement shot)
        {
            // Takes the first content item whose type is "image" and decodes its base64 data into
            // the PNG bytes. If the answer holds no image, First throws and the test fails there.
            var png = Convert.FromBase64String(shot.GetProperty("content").EnumerateArray().First(c => c.GetProperty("type").GetString() == "image").GetProperty("data").GetString()!);
            // A PNG begins with an 8-byte signature, then the IHDR chunk's 4-byte length and
            // 4-byte type, so bytes 16 to 19 hold the image width as a big-endian integer. For
            // example, 00 00 02 58 gives 2 × 256 + 88 = 600.
            return (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        }

        /// <summary>Beams along x at z 3000, one per y given, each 6 m long.</summary>
        private string[] Beams(params double[] ys)
        {
            // Each y gives one beam from x 0 to x 6000 at height 3000, an HEA300 in S355J2 named
            // RAFTER. All the beams are made in a single CreateParts call.
            var created = Tool<ModelEditTools>().CreateParts(ys.Select(y => new PartItemDto("beam",
                new[] { new PartPointDto(0, y, 3000), new PartPointDto(6000, y, 3000) }, "HEA300", "S355J2", Name: "RAFTER")).ToArray());
            // Any part that was not created fails the test here, with the tool's own message,
            // instead of failing later on an unusable guid.
            Assert.All(created.Parts, p => Assert.True(p.Success, p.Message));
            // Callers index the result by position (beams[0], beams[1]) and take it to follow the
            // order of ys.
            return created.Parts.Select(p => p.Guid).ToArray();
        }

        private string PartDrawing(string part)
        {
            // Makes a part drawing of the given part. The handle it returns is what the drawing
            // tools take later to address this drawing.
            var drawing = Tool<DrawingManagementTools>().CreateDrawing("part", partGuid: part);
            Assert.True(drawing.Success, drawing.Message);
            return drawing.DrawingHandle!;
        }

        /// <summary>
        /// Picks the first view whose kind is not "Sheet", that is, the first model view. In a part
        /// drawing this is the view the tests edit, cut and convert points in.
        /// </summary>
        private static JsonElement ModelView(JsonElement views) =>
            views.GetProperty("views").EnumerateArray().First(v => v.GetProperty("kind").GetString() != "Sheet");

        [Fact]
        public void DrawingsAreCreatedFoundIssuedAndDeleted()
        {
            string beam = Beams(0)[0];
            var tools = Tool<DrawingManagementTools>();
            string part = PartDrawing(beam);
            // A second drawing of the same beam, an assembly drawing, so the type filter below has
            // two drawings to tell apart.
            var assembly = tools.CreateDrawing("assembly", partGuid: beam);
            Assert.True(assembly.Success, assembly.Message);

            // Of the two drawings, exactly one has type "A", so totalMatched is 1.
            Assert.Equal(1, Json(tools.FindDrawings(drawingType: "A")).GetProperty("totalMatched").GetInt32());
            // Issues only the part drawing. SucceededCount counts the drawings for which the
            // action succeeded.
            Assert.Equal(1, tools.UpdateOrIssueDrawings("issue", new[] { part }).SucceededCount);
            // With isIssued, the answer must name the part drawing that was just issued.
            Assert.Contains(part, Json(tools.FindDrawings(isIssued: true)).GetRawText());

            // The drawing deleted here is the one issued above, and includeIssuedOrLocked is
            // passed with it. Exactly one deletion must succeed.
            Assert.Equal(1, tools.DeleteDrawings(new[] { part }, confirm: true, includeIssuedOrLocked: true).SucceededCount);
            var left = Json(tools.FindDrawings());
            // Only the assembly drawing is left: one match, and the deleted handle appears nowhere
            // in the answer.
            Assert.Equal(1, left.GetProperty("totalMatched").GetInt32());
            Assert.DoesNotContain(part, left.GetRawText());
        }

        [Fact]
        public void DrawingOfAChangedPartIsUpdated()
        {
            string beam = Beams(0)[0];
            string drawing = PartDrawing(beam);
            var tools = Tool<DrawingManagementTools>();
            // Changes the beam from HEA300 to HEA400 and commits, which leaves its part drawing
            // behind the model.
            Assert.True(Tool<ModelEditTools>().ModifyParts(new[] { beam }, profile: "HEA400", commit: true).Results.Single().Success);
            // The drawing made before the change is then the only one with status
            // PartsWereModified.
            Assert.Equal(1, Json(tools.FindDrawings(upToDateStatus: "PartsWereModified")).GetProperty("totalMatched").GetInt32());

            // Updating that drawing brings it back to DrawingIsUpToDate, and again it is the only
            // match.
            Assert.Equal(1, tools.UpdateOrIssueDrawings("update", new[] { drawing }).SucceededCount);
            Assert.Equal(1, Json(tools.FindDrawings(upToDateStatus: "DrawingIsUpToDate")).GetProperty("totalMatched").GetInt32());
        }

        [Fact]
        public void APartAddedLaterIsDrawnOnTheGaPlanWhenItIsUpdated()
        {
            var tools = Tool<DrawingManagementTools>();
            // A GA plan at level 3000 of beams at y 2000 and 6000, built from the PlanAt3000 view
            // list. Only the drawing handle is kept from the answer.
            string ga = Json(Tool<GaDrawingTools>().CreateGaDrawing("PLAN", Beams(2000, 6000), PlanAt3000)).GetProperty("drawingHandle").GetString()!;
            // A third beam at y 4000, also at z 3000. It is made after the GA and is never passed
            // to CreateGaDrawing.
            Beams(4000);
            // The update must take in the part made after the drawing: the plan then holds three
            // Part objects, two from creation and one added.
            Assert.Equal(1, tools.UpdateOrIssueDrawings("update", new[] { ga }).SucceededCount);
            Assert.Equal(3, Json(tools.GetDrawingObjects(ga, objectType: "Part")).GetProperty("matchedCount").GetInt32());
        }

        [Fact]
        public void DrawingsWhosePartsAreGoneAreListedAsOrphans()
        {
            string[] beams = Beams(0, 1000);
            // The drawing of beams[0] will lose its part. The drawing of beams[1] keeps its part
            // and so must not be listed.
            string gone = PartDrawing(beams[0]);
            PartDrawing(beams[1]);
            // Deletes beams[0] with confirm and commit. Every result must succeed before orphans
            // are looked for.
            Assert.All(Tool<ModelEditTools>().DeleteObjects(new[] { beams[0] }, confirm: true, commit: true).Results, r => Assert.True(r.Success, r.Message));

            // With orphans set, exactly one drawing is counted, and the first listed is the
            // drawing of the deleted beam.
            var orphans = Json(Tool<DrawingManagementTools>().FindDrawings(orphans: true));
            Assert.Equal(1, orphans.GetProperty("orphanCount").GetInt32());
            Assert.Equal(gone, orphans.GetProperty("drawings")[0].GetProperty("drawingHandle").GetString());
        }

        [Fact]
        public void GaDrawingViewsFitTheSheet()
        {
            string[] beams = Beams(0, 2000);
            // No view list is passed, unlike the plan tests. The answer here holds two views, and
            // each must fit the sheet.
            var ga = Json(Tool<GaDrawingTools>().CreateGaDrawing("GA1", beams));
            Assert.True(ga.GetProperty("success").GetBoolean(), ga.GetRawText());
            var views = ga.GetProperty("views").EnumerateArray().ToList();
            Assert.Equal(2, views.Count);
            Assert.All(views, v =>
            {
                Assert.True(v.GetProperty("scale").GetDouble() > 1);
                var frame = v.GetProperty("sheetFrame");
                // Each view's frame must lie inside 0 to 594 across and 0 to 420 up. These match
                // the 594 x 420 sheet that DrawingProperties reports for a part drawing in a later
                // test.
                Assert.InRange(frame.GetProperty("minX").GetDouble(), 0, 594);
                Assert.InRange(frame.GetProperty("maxX").GetDouble(), 0, 594);
                Assert.InRange(frame.GetProperty("minY").GetDouble(), 0, 420);
                Assert.InRange(frame.GetProperty("maxY").GetDouble(), 0, 420);
            });
        }

        /// <summary>
        /// A view list in the form CreateGaDrawing takes: one plan view at level 3000, the height
        /// at which Beams puts its beams.
        /// </summary>
        private static readonly JsonElement PlanAt3000 = JsonDocument.Parse("[{\"kind\":\"plan\",\"level\":3000}]").RootElement;

        [Fact]
        public void GaPlanAtALevelShowsEveryMemberAtThatLevel()
        {
            // The column crosses the plan's slab with no corner inside it.
            string column = Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("column", new[] { new PartPointDto(3000, 4000, 0) }, "HEB300", "S355J2", Height: 6000),
            }).Parts.Single().Guid;
            // The two beams at z 3000 plus the column, which runs from 0 to 6000 and so crosses
            // level 3000. All three must be drawn in the plan.
            var ga = Json(Tool<GaDrawingTools>().CreateGaDrawing("PLAN", Beams(2000, 6000).Append(column).ToList(), PlanAt3000));
            Assert.True(ga.GetProperty("success").GetBoolean(), ga.GetRawText());
            // Counts the Part objects in the GA. The column must be among them, along with the two
            // beams.
            var parts = Json(Tool<DrawingManagementTools>().GetDrawingObjects(ga.GetProperty("drawingHandle").GetString(), objectType: "Part"));
            Assert.Equal(3, parts.GetProperty("matchedCount").GetInt32());
        }

        [Fact]
        public void SectionOfAPlanStandsUprightAndTakesWhatIsNewAndADetailHoldsItsCircle()
        {
            var edit = Tool<ModelEditTools>();
            // An IPE300 along x from 0 to 6000 at z 3000, the only part of this GA.
            string beam = edit.CreateParts(new[] { new PartItemDto("beam", new[] { new PartPointDto(0, 0, 3000), new PartPointDto(6000, 0, 3000) }, "IPE300", "S355J2") })
                .Parts.Single().Guid;
            string ga = Json(Tool<GaDrawingTools>().CreateGaDrawing("PLAN", new[] { beam }, PlanAt3000)).GetProperty("drawingHandle").GetString()!;
            // The id of the plan's model view, from which the section and the detail are cut and
            // in whose coordinates their points are given.
            int plan = ModelView(Json(Tool<DrawingViewTools>().GetDrawingViews(ga))).GetProperty("id").GetInt32();
            var tools = Tool<DrawingManagementTools>();
            // Opens the GA, because the view edits below name a view id but no drawing.
            tools.ActiveDrawing("open", ga);
            var views = Tool<DrawingViewEditTools>();
            // Cuts across the beam at x 3000, from y -500 to y 500 in plan view coordinates.
            // Views[1] is the second view listed in the answer, taken as the new section.
            var section = views.EditDrawingViews("addSection", viewId: plan,
                points: new[] { new DrawingPointDto(3000, -500, "view", plan), new DrawingPointDto(3000, 500, "view", plan) }).Views[1];
            Assert.True(section.FrameAfter.MaxY - section.FrameAfter.MinY > section.FrameAfter.MaxX - section.FrameAfter.MinX, "the IPE300 lies on its side");
            // A detail circle of radius 500 centred on the plan view's point 0, 0.
            var detail = views.EditDrawingViews("addDetail", viewId: plan, points: new[] { new DrawingPointDto(0, 0, "view", plan) }, radius: 500).Views[1];
            // The detail frame may be no wider than the 1000 mm circle divided by the detail's
            // scale, plus 10 of slack. For example, at scale 5 it may be at most 200 + 10 = 210.
            Assert.InRange(detail.FrameAfter.MaxX - detail.FrameAfter.MinX, 0, 1000 / detail.ScaleAfter!.Value + 10);

            // Closing keeps the new views; the annotation test shows a close answering "saved and
            // closed". The model is then changed while no drawing is open.
            tools.ActiveDrawing("close");
            // A PL20 plate 100 by 200 around x 3000, y 0 at z 3000, so it lies across the
            // section's cut line at x 3000.
            edit.CreateParts(new[] { new PartItemDto("plate", new[] { new PartPointDto(2950, -100, 3000), new PartPointDto(3050, -100, 3000),
                new PartPointDto(3050, 100, 3000), new PartPointDto(2950, 100, 3000) }, "PL20", "S355J2") });
            // After the update, the section view holds two parts, the beam and the plate made
            // after the section was cut.
            Assert.Equal(1, tools.UpdateOrIssueDrawings("update", new[] { ga }).SucceededCount);
            var parts = Json(tools.GetDrawingObjects(ga, objectType: "Part")).GetProperty("objects").EnumerateArray();
            Assert.Equal(2, parts.Count(p => p.GetProperty("viewId").GetInt32() == section.ViewId));
        }

        [Fact]
        public void GaDrawingGetsAssemblyMarksAndAColumnBaseDetail()
        {
            // A beam along x at z 3000 and a column 3000 high at the origin, standing under the
            // beam's start.
            var created = Tool<ModelEditTools>().CreateParts(new[]
            {
                new PartItemDto("beam", new[] { new PartPointDto(0, 0, 3000), new PartPointDto(6000, 0, 3000) }, "HEA300", "S355J2"),
                new PartItemDto("column", new[] { new PartPointDto(0, 0, 0) }, "HEB300", "S355J2", Height: 3000),
            });
            // Asks in the same call for assembly marks and for base details.
            var ga = Json(Tool<GaDrawingTools>().CreateGaDrawing("GA2", created.Parts.Select(p => p.Guid).ToList(),
                annotate: new[] { "assemblyMarks" }, details: new[] { "bases" }));
            // Two parts are drawn, so the first annotation entry must report at least 2 marks
            // created. The raw answer is the failure message.
            Assert.True(ga.GetProperty("annotations")[0].GetProperty("created").GetInt32() >= 2, ga.GetRawText());
            // The single column gives exactly one base detail, and it must be created.
            var detail = ga.GetProperty("details").EnumerateArray().Single();
            Assert.True(detail.GetProperty("created").GetBoolean(), detail.GetRawText());
        }

        [Fact]
        public void BoltsOfTheDrawnPartsAreShownAsTheSymbolAsked()
        {
            // Two beams on the same line at y 0, one on the other, so a bolt group can join them.
            string[] parts = Beams(0, 0);
            // A bolt group from x 50 to x 250 at z 2950, with spacings "100" and "80", joining the
            // two beams and committed.
            var bolted = Tool<DetailTools>().CreateBoltGroup(parts[0], parts[1], new LocationDto(50, 0, 2950), new LocationDto(250, 0, 2950),
                boltSize: 20, spacingX: "100", spacingY: "80", boltStandard: "8.8XOX", commit: true);
            // IsError may be null when there is no error, so the check is only that it is not
            // true.
            Assert.NotEqual(true, bolted.IsError);
            // Both beams go into one GA, whose handle the display tool takes.
            string ga = Json(Tool<GaDrawingTools>().CreateGaDrawing("GA1", parts)).GetProperty("drawingHandle").GetString()!;

            // Asks for every bolt in the GA to be shown as Symbol3. totalBolts and verifiedBolts
            // must both be 2.
            var shown = Json(Tool<DrawingEditTools>().DrawingDisplay("bolts", ga, representation: "Symbol3"));
            Assert.Equal(2, shown.GetProperty("totalBolts").GetInt32());
            Assert.Equal(2, shown.GetProperty("verifiedBolts").GetInt32());
        }

        [Fact]
        public void PartDrawingViewShowsTheBeamFromTheSideAndConvertsPoints()
        {
            string drawing = PartDrawing(Beams(0)[0]);
            var views = Tool<DrawingViewTools>();
            // The part drawing's model view, whose displayAxes tell which global direction each of
            // the view's axes points along.
            var view = ModelView(Json(views.GetDrawingViews(drawing)));
            // The front view of a beam looks across it: its y is the global up, not a plan.
            Assert.Equal(1, view.GetProperty("displayAxes").GetProperty("y").GetProperty("z").GetDouble(), 6);
            int id = view.GetProperty("id").GetInt32();

            // Converts the view point 3000, 0 to sheet coordinates. 3000 is half of the 6000 beam.
            var there = views.ConvertDrawingPoints(new[] { new DrawingPointDto(3000, 0, "view", id) }, drawingHandle: drawing);
            var sheet = Json(there).GetProperty("points")[0].GetProperty("sheet");
            // Converts those sheet coordinates back into the same view by id. The round trip must
            // return 3000, 0 to within 3 decimals.
            var back = Json(views.ConvertDrawingPoints(new[] { new DrawingPointDto(sheet.GetProperty("x").GetDouble(), sheet.GetProperty("y").GetDouble(), "sheet") },
                toViewId: id, drawingHandle: drawing)).GetProperty("points")[0].GetProperty("inView");
            Assert.Equal(3000, back.GetProperty("x").GetDouble(), 3);
            Assert.Equal(0, back.GetProperty("y").GetDouble(), 3);
        }

        [Fact]
        public void AnnotationsAreAddedToTheOpenDrawingAndDeletedAgain()
        {
            string beam = Beams(0)[0];
            string drawing = PartDrawing(beam);
            var tools = Tool<DrawingManagementTools>();
            // The model view's id is read before opening, since the dimension and level-mark calls
            // below need it.
            int view = ModelView(Json(Tool<DrawingViewTools>().GetDrawingViews(drawing))).GetProperty("id").GetInt32();
            // The open answer is checked on its raw JSON text for success true.
            Assert.Contains("\"success\":true", Json(tools.ActiveDrawing("open", drawing)).GetRawText());

            var annotate = Tool<DrawingAnnotationTools>();
            // Adds one part mark for the beam to the open drawing.
            Assert.Equal(1, Json(annotate.PartMarks("add", parts: new[] { beam })).GetProperty("created").GetInt32());
            // Places NOTE at sheet point 100, 100. The text read back must be NOTE.
            Assert.Equal("NOTE", Json(annotate.DrawingText("NOTE", "add", new DrawingPointDto(100, 100, "sheet"))).GetProperty("textReadBack").GetString());
            // dryRun false makes a real dimension between the beam's start and end in the model
            // view.
            var dimension = Json(Tool<DrawingDimensionTools>().CreateDimension(
                new[] { new DimensionAnchorDto(beam, "start"), new DimensionAnchorDto(beam, "end") }, viewId: view, dryRun: false));
            // Takes each dimension point's x in view coordinates. For the 6000 beam, the second
            // less the first must be 6000.
            var ends = dimension.GetProperty("points").EnumerateArray().Select(p => p.GetProperty("view").GetProperty("x").GetDouble()).ToList();
            Assert.Equal(6000, ends[1] - ends[0], 3);
            // One level mark on the beam. It must report 3000, the height the beam was made at,
            // and give no warnings.
            var level = Tool<DrawingDimensionTools>().AddLevelMarks(new[] { beam }, viewId: view);
            Assert.Equal(1, level.Succeeded);
            Assert.Equal(3000, Json(level).GetProperty("results")[0].GetProperty("levelMm").GetDouble(), 3);
            Assert.Null(level.Warnings);

            // Deletes every object the tools created in the open drawing: the part mark, the text,
            // the dimension and the level mark, which makes 4.
            var deleted = annotate.DeleteDrawingObjects(onlySelected: false, createdByMcp: true, confirm: true);
            Assert.Equal(4, deleted.Deleted);
            // The close answer must say the drawing was saved and closed.
            Assert.Contains("saved and closed", Json(tools.ActiveDrawing("close")).GetRawText());
        }

        [Fact]
        public void TheSelectionOfADrawingIsGoneOnceAnotherIsOpened()
        {
            string beam = Beams(0)[0];
            string part = PartDrawing(beam);
            var tools = Tool<DrawingManagementTools>();
            // A second drawing of the same beam, to switch to after the part drawing.
            string assembly = tools.CreateDrawing("assembly", partGuid: beam).DrawingHandle!;
            var marks = Tool<DrawingAnnotationTools>();
            tools.ActiveDrawing("open", part);
            // The marks made in the part drawing are selected as they are created.
            Assert.True(Json(marks.PartMarks("add", parts: new[] { beam }, selectCreated: true)).GetProperty("selectedCreated").GetBoolean());
            tools.ActiveDrawing("close");
            tools.ActiveDrawing("open", assembly);
            // setContent is given no parts and no marks. In the newly opened assembly drawing it
            // finds nothing to act on, so results is empty.
            Assert.Empty(Json(marks.PartMarks("setContent", fields: new[] { "Profile" })).GetProperty("results").EnumerateArray());
        }

        [Fact]
        public void PartMarksOnAClosedDrawingAreKept()
        {
            string drawing = PartDrawing(Beams(0)[0]);
            // The drawing is never opened with ActiveDrawing; only its handle is given. The answer
            // must report saved, with the tool's message as the failure text.
            var marks = Json(Tool<DrawingAnnotationTools>().PartMarks("add", wholeDrawing: true, drawingHandle: drawing));
            Assert.True(marks.GetProperty("saved").GetBoolean(), marks.GetProperty("message").GetString());
            // Reading the drawing again finds one Mark, so the mark made while the drawing was
            // closed was kept.
            Assert.Equal(1, Json(Tool<DrawingManagementTools>().GetDrawingObjects(drawing, objectType: "Mark")).GetProperty("matchedCount").GetInt32());
        }

        [Fact]
        public void ViewsAreScaledMovedTurnedAndSectioned()
        {
            string drawing = PartDrawing(Beams(0)[0]);
            var edit = Tool<DrawingViewEditTools>();
            int view = ModelView(Json(Tool<DrawingViewTools>().GetDrawingViews(drawing))).GetProperty("id").GetInt32();
            // Opens the drawing, because the view edits name view ids only.
            Tool<DrawingManagementTools>().ActiveDrawing("open", drawing);

            // The dry run reports 50 as the scale after the change without applying it: the next
            // call still finds 15 before.
            Assert.Equal(50, edit.EditDrawingViews("set", new[] { view }, scale: 50, dryRun: true).Views[0].ScaleAfter);
            var scaled = edit.EditDrawingViews("set", new[] { view }, scale: 20).Views[0];
            // The part drawing's model view starts at scale 15. After the set, it is at 20.
            Assert.Equal((15.0, 20.0), (scaled.ScaleBefore!.Value, scaled.ScaleAfter!.Value));
            // Moves the view to 60, 300. The view's origin X must be 60 afterwards.
            var moved = edit.EditDrawingViews("move", new[] { view }, at: new[] { 60.0, 300.0 }).Views[0];
            Assert.Equal(60, moved.OriginAfter!.X, 3);
            var turned = edit.EditDrawingViews("rotate", new[] { view }, angle: 90).Views[0];
            Assert.True(turned.Success, turned.Error);
            // Turns the view back by -90, so the section below is cut in the view as it was first
            // drawn.
            edit.EditDrawingViews("rotate", new[] { view }, angle: -90);
            // A cut at x 3000 across the beam. Both views in the answer must succeed, and the
            // second must report the beam in it and visible.
            var section = edit.EditDrawingViews("addSection", viewId: view,
                points: new[] { new DrawingPointDto(3000, -500, "view", view), new DrawingPointDto(3000, 500, "view", view) });
            Assert.Equal(2, section.Views.Count(v => v.Success));
            Assert.Contains("content: 1 part(s) in it, 1 visible", section.Views[1].Changes);
            // With no view ids given, arrange answers for two views.
            Assert.Equal(2, edit.EditDrawingViews("arrange").Views.Count);
            // A cut at x 7000 lies past the end of the 6000 beam, so its section has no part drawn
            // in it.
            var beyond = edit.EditDrawingViews("addSection", viewId: view,
                points: new[] { new DrawingPointDto(7000, -500, "view", view), new DrawingPointDto(7000, 500, "view", view) });
            Assert.Contains("content: no part is drawn in it", beyond.Views[1].Changes);
            // A detail of radius 500 centred at x 9000 lies 3000 past the beam's end, so it also
            // holds no part.
            var detail = edit.EditDrawingViews("addDetail", viewId: view, points: new[] { new DrawingPointDto(9000, 0, "view", view) }, radius: 500);
            Assert.Contains("content: no part is drawn in it", detail.Views[1].Changes);
        }

        [Fact]
        public void OverlappingMarksAreMovedApartThenHiddenAndShown()
        {
            // The beams are only 100 apart in y, so their marks in the GA come out overlapping.
            string[] beams = Beams(0, 100);
            string ga = Json(Tool<GaDrawingTools>().CreateGaDrawing("GA1", beams)).GetProperty("drawingHandle").GetString()!;
            var tools = Tool<DrawingManagementTools>();
            tools.ActiveDrawing("open", ga);
            // Marks every part of the open GA, giving the overlaps for the next step to find.
            Tool<DrawingAnnotationTools>().PartMarks("add", wholeDrawing: true);

            // Scans the whole open drawing. At least one overlap must be found, and every move
            // must succeed.
            var resolved = Tool<DrawingEditTools>().ResolveMarkOverlaps(scanWholeDrawing: true);
            Assert.True(resolved.OverlapsFound > 0, resolved.Message);
            Assert.All(resolved.Results, r => Assert.True(r.Success, r.Message));

            // Collects the ids of every Mark in the open drawing, the marks the hide and show
            // steps act on.
            var marks = Json(tools.GetDrawingObjects(objectType: "Mark")).GetProperty("objects").EnumerateArray().Select(o => o.GetProperty("id").GetInt32()).ToList();
            var display = Tool<DrawingEditTools>();
            // After hiding these ids, no result may still report hiddenAfter false.
            Assert.DoesNotContain("\"hiddenAfter\":false", Json(display.DrawingDisplay("hide", ids: marks)).GetRawText());
            // showHidden shows the hidden objects again. As many results must report hiddenAfter
            // false as there were marks.
            Assert.Equal(marks.Count, Json(display.DrawingDisplay("show", showHidden: true)).GetProperty("results").EnumerateArray()
                .Count(r => !r.GetProperty("hiddenAfter").GetBoolean()));
        }

        [Fact]
        public void DrawingTitlesAreSetAndMarkFieldsDescribed()
        {
            string drawing = PartDrawing(Beams(0)[0]);
            var properties = Tool<DrawingPropertyTools>();
            // Sets the first title line of the part drawing.
            properties.DrawingProperties("set", drawings: new[] { new DrawingPropertyChangeDto(drawing, Title1: "FIRST FLOOR") });
            // titleContains "first" finds the title FIRST FLOOR, so the match ignores case.
            Assert.Contains(drawing, Json(Tool<DrawingManagementTools>().FindDrawings(titleContains: "first")).GetRawText());
            Assert.Contains("594 x 420", Json(properties.DrawingProperties("get", drawingHandle: drawing)).GetProperty("sheet").GetString());

            // The fields a part mark can show come in a single group, and Profile is among them.
            var fields = Tool<MarkFieldTools>().DescribeMarkFields("part");
            Assert.Contains("Profile", fields.Groups.Single().Fields);
        }

        [Fact]
        public void DrawingIsPicturedAsPngAndExportedAsPdf()
        {
            string drawing = PartDrawing(Beams(0)[0]);
            // Asks for a 600 px wide picture. The PNG header must carry that width.
            Assert.Equal(600, PngWidth(Json(Tool<DrawingSnapshotTools>().SnapshotDrawing(drawing, widthPx: 600))));

            // Exports the drawing as PDF into a pdf folder under the host's folder. The one result
            // names the file written.
            var pdf = Tool<DrawingManagementTools>().ExportDrawingsPdf(new[] { drawing }, Path.Combine(_host.Folder, "pdf"));
            string file = pdf.Results.Single().OutputFile!;
            // A PDF file begins with the text %PDF.
            Assert.StartsWith("%PDF", File.ReadAllText(file));
        }

        [Fact]
        public void TheDrawingOpenedAndSelectedByToolsIsTheOneTheNextProcessProbes()
        {
            string beam = Beams(0)[0];
            // Commits the beam first, so it is in the model the other process reads.
            Assert.True(Tool<ConnectionTools>().CommitChanges("beam").Committed);
            Tool<DrawingManagementTools>().ActiveDrawing("open", PartDrawing(beam));
            // Selects the beam in the open part drawing, inDrawing "objects".
            Assert.True(Tool<SelectionTools>().SelectObjects(new[] { beam }, inDrawing: "objects").Selected);

            // Starts the program as a separate process in the host's folder with the probe switch.
            // Its output must report one selected object, or it is shown as the failure message.
            var probe = JobsServer.StartModeTests.RunIn(_host.Folder, "--probe-drawing-selection");
            Assert.True(probe.Output.Contains("1 object(s) selected:"), probe.Output);
        }

        [Fact]
        public void PicksWrittenAheadAreAnsweredUntilNoneIsLeft()
        {
            string beam = Beams(0)[0];
            string drawing = PartDrawing(beam);
            // The model view's sheet frame, whose middle gives a sheet point on the beam.
            var frame = ModelView(Json(Tool<DrawingViewTools>().GetDrawingViews(drawing))).GetProperty("sheetFrame");
            Tool<DrawingManagementTools>().ActiveDrawing("open", drawing);
            // The answer for model picks: one point at 1000, 0, 3000.
            File.WriteAllText(Path.Combine(_host.Folder, "picks.txt"), "1000 0 3000\n");
            // The middle of the view's sheet frame, written as "x y" followed by a newline.
            string middle = (frame.GetProperty("minX").GetDouble() + frame.GetProperty("maxX").GetDouble()) / 2
                + " " + (frame.GetProperty("minY").GetDouble() + frame.GetProperty("maxY").GetDouble()) / 2 + "\n";
            // Answers for drawing picks: "1 1" and then the middle point twice.
            File.WriteAllText(Path.Combine(_host.Folder, "drawing-picks.txt"), "1 1\n" + middle + middle);
            var picks = Tool<PointPickTools>();

            // The model pick returns the point written above, so X is 1000.
            Assert.Equal(1000, picks.PickPointInModel().X);
            // An object pick limited to parts returns the beam's guid.
            Assert.Equal(beam, picks.PickPointInDrawing(pickObject: true, objectTypes: new[] { "Part" }).PickedObject.ModelGuid);
            // A point in a model view is given in global coordinates: the middle of the beam's axis.
            var point = picks.PickPointInDrawing();
            // Rounded to whole millimetres. The 2855 equals 3000 less 145, half of the HEA300's
            // 290 mm height that the profile test in the plug-in tests reads.
            Assert.Equal(new double?[] { 3000, 0, 2855 }, new[] { point.X, point.Y, point.Z }.Select(v => (double?)Math.Round(v!.Value)));
            // With the written answers used up, the next model pick and the next drawing pick both
            // report Cancelled.
            Assert.True(picks.PickPointInModel().Cancelled);
            Assert.True(picks.PickPointInDrawing().Cancelled);
        }

        [Fact]
        public void RefusedCallsChangeNothing()
        {
            string beam = Beams(0)[0];
            var tools = Tool<DrawingManagementTools>();
            // Giving both a part guid and an assembly guid is refused.
            Assert.ThrowsAny<Exception>(() => tools.CreateDrawing("part", partGuid: beam, assemblyGuid: beam));
            // Combining a name filter with orphans is refused.
            Assert.ThrowsAny<Exception>(() => tools.FindDrawings(nameContains: "x", orphans: true));
            string drawing = PartDrawing(beam);
            // A second part drawing of the same part is not made. The answer names the drawing
            // that already exists.
            Assert.Equal(drawing, tools.CreateDrawing("part", partGuid: beam).ExistingDrawingHandle);
            tools.ActiveDrawing("open", drawing);
            // Closing the open drawing without saving is refused.
            Assert.ThrowsAny<Exception>(() => tools.ActiveDrawing("close", save: false));
            // A snapshot of the drawing is refused while it is open.
            Assert.ThrowsAny<Exception>(() => Tool<DrawingSnapshotTools>().SnapshotDrawing(drawing));
            // After the refusals, the same drawing is still the active one.
            Assert.Equal(drawing, Json(tools.ActiveDrawing("get")).GetProperty("drawingHandle").GetString());
        }
    }
}
