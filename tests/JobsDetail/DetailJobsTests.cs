using System;
using System.Linq;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using TeklaMcpServer.Models;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsDetail
{
    /// <summary>
    /// The connection builders, detail, fabrication and component tools as the program's own service collection makes
    /// them, on members made through the part tool in the host stand-in (each test in its own far corner of the model).
    /// </summary>
    [Collection("process environment")]
    public sealed class DetailJobsTests : IDisposable
    {
        /// <summary>
        /// One bolt standard for every joint; the catalog is checked to carry it in
        /// TheJointIsReadFittedAndJoinedIntoOneAssembly.
        /// </summary>
        private const string Bolts = "8.8XOX";
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        private T Tool<T>() => _host.Tool<T>();

        /// <summary>
        /// Stops the test at the first part not made, so no later step runs on a missing guid; the
        /// tests index the guids in the order the members were given.
        /// </summary>
        private string[] Parts(params PartItemDto[] items)
        {
            var made = Tool<ModelEditTools>().CreateParts(items);
            Assert.All(made.Parts, p => Assert.True(p.Success, p.Message));
            return made.Parts.Select(p => p.Guid).ToArray();
        }

        private static PartItemDto Member(string type, string profile, double x1, double y1, double z1, double x2, double y2, double z2) =>
            new PartItemDto(type, new[] { new PartPointDto(x1, y1, z1), new PartPointDto(x2, y2, z2) }, profile, "S355J2");

        /// <summary>
        /// A CallToolResult is read from its joined text blocks, so image blocks are skipped; any
        /// other answer is serialized first.
        /// </summary>
        private static JsonElement Json(object result) => JsonDocument.Parse(result is CallToolResult c
            ? string.Join("", c.Content.OfType<TextContentBlock>().Select(t => t.Text)) : JsonSerializer.Serialize(result)).RootElement;

        private static JsonElement Succeeds(object result)
        {
            var json = Json(result);
            // Answers spell the flag either as "success" or "Success"; if neither is there,
            // GetProperty throws and the test fails.
            bool ok = json.TryGetProperty("success", out var s) ? s.GetBoolean() : json.GetProperty("Success").GetBoolean();
            Assert.True(ok, json.ToString());
            return json;
        }

        [Fact]
        public void AHaunchUnderAChannelBeamIsRefusedInTheDryRun()
        {
            // The beam starts 150 mm from the column's axis (-209850 against -210000), half the
            // HEB300's depth, and runs 4850 mm along +y at z 3000.
            var m = Parts(Member("column", "HEB300", 0, -210000, 0, 0, -210000, 4000), Member("beam", "UPN300", 0, -209850, 3000, 0, -205000, 3000));
            // The dry run refuses the haunch on a channel before anything is built.
            var dry = Json(Tool<DetailTools>().BuildEndPlateConnection(20, 200, 20, 100, new[] { 50.0, 150, 250 }, 8, Bolts, m[0], new[] { m[1] }, haunchDepth: 250, haunchLength: 500, dryRun: true));
            Assert.False(dry.GetProperty("success").GetBoolean());
            Assert.Contains("a haunch under the channel UPN300 is not planned", dry.GetProperty("problems")[0].GetString());
        }

        [Fact]
        public void AnEndPlateJointIsPlannedThenBuiltAndItsBoltsAndWeldsAreReadAndEdited()
        {
            var m = Parts(Member("column", "HEB300", 0, -200000, 0, 0, -200000, 4000), Member("beam", "IPE300", 0, -199850, 3000, 0, -195000, 3000));
            var detail = Tool<DetailTools>();
            // sketch adds a PNG image block beside the JSON text; Json reads only the text.
            var planned = detail.BuildEndPlateConnection(20, 200, 20, 100, new[] { 50.0, 150, 250 }, 8, Bolts, m[0], new[] { m[1] }, dryRun: true, sketch: true);
            Assert.Contains(planned.Content, b => b is ImageContentBlock { MimeType: "image/png" });
            var dry = Succeeds(planned);
            Assert.StartsWith("column flange", dry.GetProperty("joints")[0].GetProperty("face").GetString());
            // A real build needs confirm as well as dryRun false.
            Succeeds(detail.BuildEndPlateConnection(20, 200, 20, 100, new[] { 50.0, 150, 250 }, 8, Bolts, m[0], new[] { m[1] }, dryRun: false, confirm: true));

            var found = Tool<BoltSearchTools>().FindBoltGroups("list");
            var group = Assert.Single(found.Rows!);
            // Three bolt rows (50, 150, 250) give 6 bolts, so 2 in each row.
            Assert.Equal(6, group.Count);
            var read = Json(Tool<BoltGroupEditTools>().GetBoltGroups(new[] { group.Guid }));
            Assert.Equal(20, read.GetProperty("Groups")[0].GetProperty("BoltSize").GetDouble());
            // the bolts pass the 20 mm end plate and the 19 mm column flange: with a washer and a nut, the standard's next length
            Assert.Equal(60, read.GetProperty("Groups")[0].GetProperty("BoltLength").GetDouble());
            // The dry run reports the new size as text and leaves the group as it was.
            var edit = Json(Tool<BoltGroupEditTools>().ModifyBoltGroups(new[] { group.Guid }, boltSize: 24, dryRun: true));
            Assert.Equal("24", edit.GetProperty("Results")[0].GetProperty("Changes")[0].GetProperty("After").GetString());
            // a new pitch is laid in the group's own plane and read back where planned
            var respaced = Json(Tool<BoltGroupEditTools>().ModifyBoltGroups(new[] { group.Guid }, spacingY: "120"));
            Assert.True(respaced.GetProperty("Results")[0].GetProperty("Success").GetBoolean(), respaced.ToString());

            // a site weld of its own between the column and the beam, made larger and a shop weld: the beam joins the column's assembly
            var weld = Succeeds(detail.CreateWeld(m[0], m[1], 6, shopWeld: false));
            string weldGuid = weld.GetProperty("guid").GetString()!;
            var changed = Json(Tool<WeldTools>().ModifyWelds(new[] { new WeldEditInputDto(weldGuid, SizeAbove: 8, ShopWeld: true) }, dryRun: false));
            Assert.Equal("8", changed.GetProperty("Results")[0].GetProperty("Changes")[0].GetProperty("ReadBack").GetString());
            Assert.Equal(8, Json(Tool<WeldTools>().GetWelds(new[] { weldGuid })).GetProperty("Welds")[0].GetProperty("SizeAbove").GetDouble());
            Assert.Contains(detail.GetAssembly(m[0]).Secondaries, s => s.Guid == m[1]);
            // a site weld again, and the beam leaves the column's assembly
            Tool<WeldTools>().ModifyWelds(new[] { new WeldEditInputDto(weldGuid, ShopWeld: false) }, dryRun: false);
            Assert.DoesNotContain(detail.GetAssembly(m[0]).Secondaries, s => s.Guid == m[1]);
        }

        [Fact]
        public void ABoltGroupMadeInItsOwnPlaneHasItsRowsAcrossTheLineWhereThePlanPutsThem()
        {
            var m = Parts(Member("column", "HEB300", 0, -210000, 0, 0, -210000, 4000), Member("beam", "IPE300", 0, -209850, 3000, 0, -205000, 3000));
            // The line runs down z from 2950 to 2750 with the bolts pointing along +y.
            var made = Succeeds(Tool<DetailTools>().CreateBoltGroup(m[1], m[0], new LocationDto(0, -209840, 2950), new LocationDto(0, -209840, 2750), 20, "100", "80", Bolts,
                boltDirection: new VectorDto(0, 1, 0)));
            var read = Json(Tool<BoltGroupEditTools>().GetBoltGroups(new[] { made.GetProperty("guid").GetString()! }));
            var xs = read.GetProperty("Groups")[0].GetProperty("BoltPositions").EnumerateArray().Select(p => p.GetProperty("X").GetDouble()).OrderBy(x => x).ToList();
            // In the group's own plane the two rows, 80 apart, sit at -40 and +40 across the line,
            // two bolts in each; rounding to 3 places absorbs floating error.
            Assert.Equal(new[] { -40.0, -40, 40, 40 }, xs.Select(x => Math.Round(x, 3)));
        }

        [Fact]
        public void FinPlateBasePlateBeamToBeamAndSplicesAreBuiltFromTheirNumbers()
        {
            var fin = Parts(Member("column", "HEB300", 0, -220000, 0, 0, -220000, 4000), Member("beam", "IPE300", 0, -219840, 3000, 0, -215000, 3000));
            // Fin plate from the column to the beam, whose end stands 160 mm from the column axis.
            Succeeds(Tool<FinPlateConnectionTools>().BuildFinPlateConnection(10, 200, 100, new[] { 50.0, 120 }, 20, 6, topOffset: 50, firstBoltLineFromFace: 50,
                boltStandard: Bolts, primary: fin[0], secondary: fin[1], dryRun: false, confirm: true));

            var basePlate = Succeeds(Tool<BasePlateConnectionTools>().BuildBasePlateConnection(30, 500, 500, new BasePlateAnchorRodsDto(2, 2, 400, 400, 24, Bolts, Length: 60),
                column: fin[0], stiffeners: new[] { new BasePlateStiffenerDto("webSide", "both", 10, 150, 100) }, dryRun: false, confirm: true));
            Assert.DoesNotContain("assembly", basePlate.GetProperty("warnings").ToString()); // the shop weld took the plate into the column's
            // each stiffener is a plate and its two welds: all that was asked for was made
            Assert.Equal((10, 0), (basePlate.GetProperty("summary").GetProperty("succeeded").GetInt32(), basePlate.GetProperty("summary").GetProperty("failed").GetInt32()));

            var hanger = Parts(Member("beam", "IPE300", 0, -221000, 3000, 6000, -221000, 3000), Member("beam", "SHS100*5", 3000, -221000, 3000, 3500, -221000, 4400));
            Succeeds(Tool<FinPlateConnectionTools>().BuildFinPlateConnection(10, 150, 100, new[] { 100.0, 160 }, 16, 5, boltStandard: Bolts, primary: hanger[0], secondary: hanger[1],
                hanger: new HangerOptionsDto(), dryRun: false, confirm: true));

            var cap = Parts(Member("column", "HEB300", 5000, -220000, 0, 5000, -220000, 4000), Member("beam", "IPE300", 4000, -220000, 4320, 6000, -220000, 4320));
            Succeeds(Tool<CapPlateConnectionTools>().BuildCapPlateConnection(20, new CapPlateBoltsDto(2, 2, 200, 80, 20, Bolts), column: cap[0], member: cap[1], dryRun: true));

            var cleat = Parts(Member("beam", "IPE400", 40000, -220000, 3000, 46000, -220000, 3000), Member("beam", "IPE200", 43000, -220000, 3200, 43000, -214000, 3200));
            Succeeds(Tool<PlateConnectionTools>().BuildPlateConnection(cleat: new PlateCleatDto("L100X100X10", "both", 2, BoltSize: 16, Standard: Bolts, WeldSize: 6),
                primary: cleat[0], secondary: cleat[1], dryRun: true));

            var b2b = Parts(Member("beam", "IPE400", 10000, -220000, 3000, 16000, -220000, 3000), Member("beam", "IPE200", 11500, -219995, 2960, 11500, -215000, 2960));
            Succeeds(Tool<DetailTools>().BuildBeamToBeamConnection(12, 110, 16, 60, new[] { 50.0, 130 }, 6, Bolts, b2b[0], b2b[1], dryRun: false, confirm: true));

            // The two HEA300 lengths end 20 mm apart (22990 to 23010), the gap the splice plates
            // bridge.
            var hea = Parts(Member("beam", "HEA300", 20000, -220000, 3000, 22990, -220000, 3000), Member("beam", "HEA300", 23010, -220000, 3000, 26000, -220000, 3000));
            Succeeds(Tool<SpliceConnectionTools>().BuildSpliceConnection(new SpliceFlangePlatesDto(12, 400, 300, BoltRows: new[] { 50.0, 130 }, Gauge: 180, Size: 20, Standard: Bolts),
                new SpliceWebPlatesDto(10, 300, 200, new[] { -50.0, 50 }, BoltColumns: new[] { 50.0, 120 }, Size: 20, Standard: Bolts), first: hea[0], second: hea[1], dryRun: true));

            // the hollow splice's side bolts stand either side of the tube (the group's rows across its line)
            var rhs = Parts(Member("beam", "RHS200*100*8", 30000, -220000, 0, 32980, -220000, 0), Member("beam", "RHS200*100*8", 33020, -220000, 0, 36000, -220000, 0));
            Succeeds(Tool<SpliceConnectionTools>().BuildSpliceConnection(plateThickness: 20, bolts: new HollowSpliceBoltsDto("sides", 2, Size: 20, Standard: Bolts),
                first: rhs[0], second: rhs[1], dryRun: false, confirm: true));
        }

        [Fact]
        public void TheJointIsReadFittedAndJoinedIntoOneAssembly()
        {
            var m = Parts(Member("column", "HEB300", 0, -260000, 0, 0, -260000, 4000), Member("beam", "IPE300", 0, -259850, 3000, 0, -255000, 3000));
            var detail = Tool<DetailTools>();
            // Only the beam touches the column, and it meets the column's outer face.
            var touching = Assert.Single(detail.FindConnectedParts(m[0]).Parts);
            Assert.Equal(m[1], touching.Guid);
            Assert.Equal("outer", touching.TargetFace);
            var frame = Json(detail.GetMemberFrame(m[1], points: new[] { new LocationDto(0, -257850, 3100) }));
            Assert.Equal(1, frame.GetProperty("Axes").GetProperty("Up").GetProperty("Z").GetDouble(), 6);
            var inFrame = frame.GetProperty("InFrame")[0];
            // The point lies 2000 mm along the beam (-257850 against its start at -259850), on its
            // axis, so Side is 0 and Up is taken from the start face.
            Assert.Equal((2000, 3100 - frame.GetProperty("StartFace").GetProperty("Z").GetDouble(), 0), (inFrame.GetProperty("Along").GetDouble(), inFrame.GetProperty("Up").GetDouble(), inFrame.GetProperty("Side").GetDouble()));
            // A horizontal beam on a vertical column: one pair, at 90 degrees.
            Assert.Equal(90, Assert.Single(detail.GetMemberWorkPoints(m).Pairs).AngleDeg, 3);
            Assert.Contains("spans (", Succeeds(detail.CreateWeld(m[0], m[1], 6)).GetProperty("checks").ToString()); // the weld's box as text

            // The fitting plane at y -259800 lies 50 mm inside the beam's start at -259850, so the
            // start is trimmed: StartShift -50.
            Assert.Equal(1, Json(detail.AddFitting(new LocationDto(0, -259800, 3000), new VectorDto(1, 0, 0), new VectorDto(0, 0, 1), new[] { m[1] })).GetProperty("summary").GetProperty("succeeded").GetInt32());
            Assert.Equal(-50, Json(Tool<CopeTools>().GetPartCuts(new[] { m[1] })).GetProperty("Parts")[0].GetProperty("StartShift").GetDouble(), 3);
            // a fitting beyond the other end lengthens the beam to it
            detail.AddFitting(new LocationDto(0, -254650, 3000), new VectorDto(1, 0, 0), new VectorDto(0, 0, 1), new[] { m[1] });
            // The end was at -255000 and the plane is at -254650, 350 beyond it, so EndShift is
            // 350.
            Assert.Equal(350, Json(Tool<CopeTools>().GetPartCuts(new[] { m[1] })).GetProperty("Parts")[0].GetProperty("EndShift").GetDouble(), 3);

            detail.AddToAssembly(m[0], new[] { m[1] });
            Assert.Equal(m[1], Assert.Single(detail.GetAssembly(m[0]).Secondaries).Guid);
            // The standard used throughout is in the catalog at size 20.
            Assert.Contains(Bolts, Tool<BoltCatalogTools>().GetBoltCatalog(size: 20).AllStandards);
        }

        [Fact]
        public void ASlottedTubeBraceGetsItsGussetAndTheSlotIsCutForReal()
        {
            var m = Parts(Member("beam", "HEA300", 0, -230000, 0, 6000, -230000, 0), Member("beam", "SHS100*5", 3000, -230000, 0, 5000, -230000, 2000));
            var built = Succeeds(Tool<GussetConnectionTools>().BuildGussetConnection(10, primary: m[0], brace: m[1], dryRun: false, confirm: true));
            Assert.Equal("flange", built.GetProperty("gussetOn").GetString());
            // on a column's flange the face is named by its normal, towards the brace
            var c = Parts(Member("column", "HEB300", 0, -234000, 0, 0, -234000, 4000), Member("beam", "SHS100*5", 0, -234000, 2000, 0, -236000, 4000));
            Assert.Equal("flange face towards global -Y", Succeeds(Tool<GussetConnectionTools>().BuildGussetConnection(10, primary: c[0], brace: c[1])).GetProperty("primaryFace").GetString());
            var cuts = Json(Tool<CopeTools>().GetPartCuts(new[] { m[1] }));
            Assert.StartsWith("2 cut(s)", cuts.GetProperty("Message").GetString()); // the brace's fitting and its slot

            var k = Parts(Member("beam", "HEA300", 0, -231000, 0, 6000, -231000, 0), Member("beam", "SHS100*5", 3000, -231000, 0, 5000, -231000, 2000));
            var knife = Succeeds(Tool<GussetConnectionTools>().BuildGussetConnection(10, primary: k[0], brace: k[1],
                knifePlate: new GussetKnifePlateDto(BoltSize: 20, BoltStandard: Bolts), dryRun: false, confirm: true));
            Assert.Equal(2, knife.GetProperty("knifePlate").GetProperty("boltPositions").GetArrayLength());

            // Two braces leave the same point on the beam at x 3000 and spread either way, so they
            // share one gusset.
            var v = Parts(Member("beam", "HEA300", 0, -232000, 0, 6000, -232000, 0), Member("beam", "SHS100*5", 3000, -232000, 0, 5000, -232000, 2000),
                Member("beam", "SHS100*5", 3000, -232000, 0, 1000, -232000, 2000));
            // an X crossing: one half drawn towards the crossing, the other away from it
            var x = Parts(Member("beam", "SHS100*5", 0, -233000, 0, 4000, -233000, 4000) with { Position = new PositionInputDto(Depth: "MIDDLE") },
                Member("beam", "SHS100*5", 4000, -233000, 0, 2050, -233000, 1950) with { Position = new PositionInputDto(Depth: "MIDDLE") },
                Member("beam", "SHS100*5", 1950, -233000, 2050, 0, -233000, 4000) with { Position = new PositionInputDto(Depth: "MIDDLE") });
            var crossing = Succeeds(Tool<GussetConnectionTools>().BuildGussetConnection(10, primary: x[0], braces: new[] { x[1], x[2] }, crossing: new GussetCrossingDto(), dryRun: false, confirm: true));
            // Both halves lie on x + z = 4000 and stop about 71 mm (50√2) either side of the
            // crossing at (2000, 2000); x[1] ends there and x[2] starts there.
            Assert.Equal(new[] { "end", "start" }, crossing.GetProperty("braces").EnumerateArray().Select(b => b.GetProperty("end").GetString()));

            Assert.Equal("shared gusset", Succeeds(Tool<GussetConnectionTools>().BuildGussetConnection(10, primary: v[0], braces: new[] { v[1], v[2] }, dryRun: false, confirm: true))
                .GetProperty("detail").GetString());
        }

        [Fact]
        public void ACopeIsCutAndVerifiedStiffenersAndATreatmentAreMade()
        {
            var m = Parts(Member("beam", "IPE400", 0, -240000, 3000, 6000, -240000, 3000), Member("beam", "IPE300", 3000, -239900, 3000, 3000, -235000, 3000));
            var cope = Tool<CopeTools>().AddCope(new[] { new CopeMemberDto(m[1], "start", "top", 50, 120) }, dryRun: false, confirm: true);
            Assert.True(cope.Success, JsonSerializer.Serialize(cope));
            var cut = Json(cope).GetProperty("Cuts")[0];
            // A smaller volume shows the cut was made on the solid, not only recorded.
            Assert.True(cut.GetProperty("VolumeAfter").GetDouble() < cut.GetProperty("VolumeBefore").GetDouble());

            var stiffeners = Tool<StiffenerTools>().AddStiffeners(m[0], new[] { new StiffenerStationDto(new LocationDto(1000, -240000, 3000)) }, 10, dryRun: false);
            Assert.True(stiffeners.Success, JsonSerializer.Serialize(stiffeners));
            Assert.Equal(2, Json(stiffeners).GetProperty("Summary").GetProperty("Succeeded").GetInt32());

            var paint = Json(Tool<SurfaceTreatmentTools>().AddSurfaceTreatment("top", 20, guids: new[] { m[0] }));
            Assert.Equal(1, paint.GetProperty("Summary").GetProperty("Succeeded").GetInt32());
        }

        [Fact]
        public void ACutByAPlateTakesVolumeOffAndAComponentIsInsertedAndCounted()
        {
            // The beam runs through the middle of the plate's 300 mm width (y -249850) at the same
            // height, so a cut by it must take volume off.
            var m = Parts(new PartItemDto("plate", new[] { new PartPointDto(0, -250000, 0), new PartPointDto(400, -250000, 0), new PartPointDto(400, -249700, 0), new PartPointDto(0, -249700, 0) }, "PL20", "S355J2"),
                Member("beam", "IPE300", -1000, -249850, 0, 1000, -249850, 0), Member("column", "HEB300", 5000, -250000, 0, 5000, -250000, 4000));
            // Corner 0 gets a 30 by 30 line chamfer.
            var corner = Json(Tool<PlateCornerTools>().SetPlateCornerChamfers(new[] { new PlateCornerEditDto(0, Type: "line", X: 30, Y: 30) }, new[] { m[0] }));
            Assert.Equal("modified", corner.GetProperty("Plates")[0].GetProperty("Outcome").GetString());

            var cut = Json(Tool<ComponentTools>().AddBooleanCut(m[0], new[] { m[1] }, confirm: true)).GetProperty("Results")[0];
            Assert.True(cut.GetProperty("Success").GetBoolean(), cut.ToString());
            Assert.True(cut.GetProperty("VolumeAfter").GetDouble() < cut.GetProperty("VolumeBefore").GetDouble());

            var components = Tool<ComponentTools>();
            var inserted = Json(components.InsertComponent("detail", "j_Base_plate", 4, attributes: new[] { new ComponentAttributeDto("tpl1", "20", "double") }, primaryGuid: m[2]));
            Assert.True(inserted.GetProperty("Results")[0].GetProperty("Success").GetBoolean(), inserted.ToString());
            string component = inserted.GetProperty("Results")[0].GetProperty("ComponentGuid").GetString()!;
            Assert.Contains("j_Base_plate", components.ListComponents(wholeModel: true).Message);
            // built on its input, with the attribute it was given
            var placed = components.GetComponent(component);
            Assert.Equal(4, placed.Number);
            Assert.Equal("STATUS_OK", placed.Status);
            Assert.Equal("20", Assert.Single(placed.Attributes).Value);
            var removed = Json(components.RemoveComponents(componentIdentifiers: new[] { component }, confirm: true));
            Assert.Equal(1, removed.GetProperty("Summary").GetProperty("Succeeded").GetInt32());
            // With the component removed, the column is still offered a column-base joint.
            Assert.Contains(Tool<ComponentCatalogTools>().SuggestConnection(m[2]).Joints, j => j.JointType == "column-base");
        }
    }
}
