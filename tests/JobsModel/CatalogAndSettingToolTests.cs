using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsModel
{
    /// <summary>The host's catalogues and saved settings as the model tools read them: bolt sizes, named filters, output settings, numbering runs.</summary>
    [Collection("process environment")]
    public sealed class CatalogAndSettingToolTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        [Fact]
        public void EachBoltSizeIsListedOnceAndCheckedAgainstItsStandard()
        {
            var standard = Assert.Single(_host.Tool<BoltCatalogTools>().GetBoltCatalog(standard: "8.8XOX").Standards);
            Assert.Equal("bolt", standard.Type);
            // Each size appears once, in ascending order.
            Assert.Equal(new[] { 12.0, 16, 20, 24, 27, 30 }, standard.Sizes.Select(s => s.Size));
            // The standard is matched regardless of case, and the catalogue's own spelling comes
            // back.
            Assert.Equal("8.8XOX", BoltCatalogCheck.Require("8.8xox", 20));
        }

        [Fact]
        public void AFilterOfTheFirmFolderSelectsTheObjectsItNames()
        {
            var frame = new StandInFrame(_host);
            string firm = Path.Combine(_host.Folder, "firm");
            Directory.CreateDirectory(firm);
            // The filter picks parts by profile HEB300, so it should find both columns and nothing
            // else.
            File.WriteAllText(Path.Combine(firm, "FirmColumns.SObjGrp"), "PART PROFILE HEB300\n");
            // XS_FIRM belongs to the whole process. It is restored in finally, and the "process
            // environment" collection keeps tests that touch it from running in parallel.
            string? saved = Environment.GetEnvironmentVariable("XS_FIRM");
            Environment.SetEnvironmentVariable("XS_FIRM", firm);
            try
            {
                var found = _host.Tool<SelectionFilterTools>().SelectByFilterName("FirmColumns");
                // Both sides are sorted, so the order in which objects are found does not matter.
                Assert.Equal(new[] { frame.Column, frame.Column2 }.OrderBy(g => g), found.Objects.Select(o => o.Guid).OrderBy(g => g));
                Assert.True(found.Selected);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XS_FIRM", saved);
            }
        }

        [Fact]
        public void AnUnknownNcSettingOrReportTemplateIsRefusedAndTheNcSettingsTheModelHasAreNamed()
        {
            new StandInFrame(_host);
            Directory.CreateDirectory(Path.Combine(_host.Folder, "attributes"));
            // The NC setting is offered under its label, Plates, rather than under its file name.
            File.WriteAllText(Path.Combine(_host.Folder, "attributes", "plates_dstv.nc"), "label = Plates\n");
            File.WriteAllText(Path.Combine(_host.Folder, "Part_list.rpt"), "template\n");
            var output = _host.Tool<ModelOutputTools>();
            _host.Tool<PropertyExtTools>().RunNumbering(); // the NC files are named by the parts' marks
            string nc = Path.Combine(_host.Folder, "nc");
            Assert.Contains("availableSettings: Plates", Assert.ThrowsAny<Exception>(() => output.Export("nc", destinationFolder: nc, ncSettingsName: "Profiles")).Message);
            // No Bolt_list.rpt exists in the model folder, so this template is refused.
            Assert.ThrowsAny<Exception>(() => output.Export("report", Path.Combine(_host.Folder, "bolts.csv"), templateName: "Bolt_list"));
            output.Export("nc", destinationFolder: nc, ncSettingsName: "Plates");
            output.Export("report", Path.Combine(_host.Folder, "parts.csv"), templateName: "Part_list");
            Assert.Equal(3, Directory.GetFiles(nc, "*.nc1").Length);
            Assert.Contains("HEB300", File.ReadAllText(Path.Combine(_host.Folder, "parts.csv")));
        }

        [Fact]
        public void EachNumberingRunIsRecordedInTheModelLogWithTheMarksItGave()
        {
            new StandInFrame(_host);
            var tools = _host.Tool<PropertyExtTools>();
            var first = Assert.IsType<TeklaMcpServer.Models.NumberingResultDto>(tools.RunNumbering());
            // The first run gives fresh marks to 4 parts and 4 assemblies.
            Assert.Equal((4, 4), (first.Outlook!.FirstMarkParts, first.Outlook.FirstMarkAssemblies));
            tools.RunNumbering(dryRun: true);
            var history = Assert.IsType<TeklaMcpServer.Models.NumberingHistoryResultDto>(tools.RunNumbering("history"));
            // History lists the newest run first: the dry-run preview, then the applied run.
            Assert.Equal(new[] { "preview", "applied" }, history.Runs.Select(r => r.Recorded));
            // The applied run gave 8 first marks, the 4 parts and 4 assemblies counted above.
            Assert.Equal(8, history.Runs[1].FirstMarks);
            // Nothing changed between the two runs, so the preview keeps all 8 marks.
            Assert.Equal(8, history.Runs[0].Kept);
            Assert.Equal(4, history.Runs[0].Parts);
        }

        [Fact]
        public void ARunOfModifiedObjectsKeepsTheMarksOfWhatDidNotChangeAndAFullRunNumbersAll()
        {
            var frame = new StandInFrame(_host);
            var tools = _host.Tool<PropertyExtTools>();
            tools.RunNumbering();
            _host.Tool<ModelEditTools>().ModifyParts(new[] { frame.Column }, profile: "HEB320");
            // numbered afresh, the other column and the plate would move up behind the changed column
            var modified = Assert.IsType<TeklaMcpServer.Models.NumberingResultDto>(tools.RunNumbering(confirm: true));
            // Only the modified column gets a new mark.
            Assert.Equal(frame.Parts.Parts[1].Id, Assert.Single(modified.Renumbered!, r => r.Kind == "part").Id);
            var full = Assert.IsType<TeklaMcpServer.Models.NumberingResultDto>(tools.RunNumbering(full: true, confirm: true));
            Assert.Equal(3, full.Renumbered!.Count(r => r.Kind == "part"));
        }

        [Fact]
        public void ARunOfTheSelectedSeriesNumbersOnlyTheSeriesOfTheSelectedPart()
        {
            var frame = new StandInFrame(_host);
            var tools = _host.Tool<PropertyExtTools>();
            var edit = _host.Tool<ModelEditTools>();
            edit.ModifyParts(new[] { frame.Column, frame.Column2 }, partPrefix: "C", assemblyPrefix: "C");
            tools.RunNumbering();
            edit.ModifyParts(new[] { frame.Column }, name: "CHANGED");
            edit.ModifyParts(new[] { frame.Beam }, partPrefix: "R");
            _host.Tool<SelectionTools>().SelectObjects(new[] { frame.Column });
            var run = Assert.IsType<TeklaMcpServer.Models.NumberingResultDto>(tools.RunNumbering(selectedSeriesOnly: true, confirm: true));
            // the changed column of the selected series C takes a new number; the rafter, moved to series R, stays as it was
            Assert.Equal(frame.Parts.Parts[1].Id, Assert.Single(run.Renumbered!, r => r.Kind == "part").Id);
            // The rafter moved to series R lies outside the selected series. It is reported as not
            // numbered, which leaves the model out of date.
            Assert.Equal(frame.Beam, Assert.Single(run.NotNumbered!).Guid);
            Assert.False(run.IsUpToDate);
            Assert.Contains("still NOT up to date", run.Message);
            // the column's assembly is numbered in the assembly series its main part was given
            Assert.Equal("C2", Assert.Single(run.Renumbered!, r => r.Kind == "assembly").After);
        }

        [Fact]
        public void AnImportedCustomComponentBringsItsDialogFieldsOutOfTheUel()
        {
            const string Dialog = "component(\"MyJoint\", \"MyJoint\")\n{\n    tab_page(\"\", \"Parameters\", 1)\n    {\n"
                + "        parameter(\"Plate thickness\", \"P1\", distance, number, 1)\n    }\n}\n";
            var container = new StringBuilder();
            // Container layout: each entry is a FileInfo header holding its name, its length and
            // Compressed 0, followed directly by its raw body. uel_name.txt carries the component
            // file's name.
            foreach (var (name, body) in new[] { ("MyJoint.uel_temp", "\0definition\0"), ("MyJoint.inp", Dialog), ("uel_name.txt", "MyJoint.uel") })
                container.Append("<FileInfo><Name>" + name + "</Name><Size>" + body.Length + "</Size><Compressed>0</Compressed></FileInfo>\n" + body);
            string uel = Path.Combine(_host.Folder, "MyJoint.uel");
            using (var gzip = new GZipStream(File.Create(uel), CompressionMode.Compress))
                gzip.Write(Encoding.ASCII.GetBytes(container.ToString()), 0, container.Length);
            _host.Tool<CustomComponentTools>().CustomComponent("import", file: uel, confirm: true);

            Directory.CreateDirectory(Path.Combine(_host.Folder, "install", "bin"));
            // The runtime bin path is static state. It is saved here and put back in finally so
            // that other tests see the original.
            string bin = TeklaRuntimeDiagnostics.TeklaBinPath;
            bool valid = TeklaRuntimeDiagnostics.TeklaBinPathValid;
            TeklaRuntimeDiagnostics.Record(Path.Combine(_host.Folder, "install", "bin"), true, null);
            try
            {
                var type = Assert.IsType<TeklaMcpServer.Models.ComponentTypeDetailDto>(_host.Tool<ComponentCatalogTools>().DescribeComponentType(-1, "MyJoint"));
                Assert.Equal("P1", Assert.Single(type.Fields).Attribute);
            }
            finally
            {
                TeklaRuntimeDiagnostics.Record(bin, valid, null);
            }

            // exported, it comes into another model that lacks it
            var exported = Assert.IsType<TeklaMcpServer.Models.ExportCustomComponentResultDto>(_host.Tool<CustomComponentTools>().CustomComponent("export", name: "MyJoint", dryRun: false));
            Environment.SetEnvironmentVariable("OBDEDOR_STANDIN_MODEL", Path.Combine(_host.Folder, "other-model"));
            try
            {
                var imported = Assert.IsType<TeklaMcpServer.Models.ImportCustomComponentResultDto>(_host.Tool<CustomComponentTools>().CustomComponent("import", file: exported.UelFile, confirm: true));
                Assert.True(imported.Success && !imported.Existed, imported.Message);
            }
            finally
            {
                // Set back to the host's folder so later calls in this test class use the original
                // model.
                Environment.SetEnvironmentVariable("OBDEDOR_STANDIN_MODEL", _host.Folder);
            }
        }
    }
}
