using System;
using System.IO;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesSZ
{
    /// <summary>The NC export's file rules: which files count as written, and the settings' row labels.</summary>
    public sealed class NcExportTests
    {
        [Fact]
        public void OnlyNewFilesCountAndASettingIsListedByItsLabel()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sz-nc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "OLD.nc1"), "ST");
            // Backdated an hour, so it falls clearly before `before` even with coarse timestamps.
            File.SetLastWriteTimeUtc(Path.Combine(folder, "OLD.nc1"), DateTime.UtcNow.AddHours(-1));
            DateTime before = DateTime.UtcNow;
            File.WriteAllText(Path.Combine(folder, "P1.nc1"), "ST");
            File.WriteAllText(Path.Combine(folder, "plates_dstv.nc"), "label = Plates\n");
            File.WriteAllText(Path.Combine(folder, "Profiles.nc"), "\n");

            // Only files written after `before` that match the pattern are counted.
            Assert.Equal(new[] { "P1.nc1" }, NcExport.FilesWrittenSince(NcExport.WithTrailingSeparator(folder), "*.nc1", before));
            // A "label =" line gives the label. A file without one is listed by its name without
            // the extension. A folder that does not exist is skipped.
            Assert.Equal(new[] { "Plates", "Profiles" }, NcExport.SettingLabels(new[] { folder, Path.Combine(folder, "missing") }));
        }
    }
}
