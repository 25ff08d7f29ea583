using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Logging;
using Xunit;

namespace TeklaMcpServer.Tests.Foundations
{
    /// <summary>The file log: FileLoggerProvider's lines, its level floor and its rotation.</summary>
    public sealed class FileLogTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance; xUnit makes one instance per test, so tests share no
        /// files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fnd-log-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Removal is best effort: a file still held open must not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

        [Fact]
        public void LinesAtOrAboveTheFloorAreWrittenWithLevelAndCategory()
        {
            string file = Path.Combine(_dir, "logs", "mibetia.log");
            // 10485760 bytes is 10 MiB, far above what is written here, so rotation cannot
            // interfere.
            using (var provider = new FileLoggerProvider(file, 10485760L, LogLevel.Information))
            {
                ILogger logger = provider.CreateLogger("Start");
                logger.LogDebug("not written");
                logger.LogWarning("bin folder {Path}", "C:/TS/bin");
                // The raw line bypasses the level floor and the line format and lands verbatim.
                provider.WriteRaw("raw line");
            }

            string[] lines = File.ReadAllLines(file);
            // The Debug line is under the Information floor, so two lines remain.
            Assert.Equal(2, lines.Length);
            Assert.Contains("[Warning    ] Start: bin folder C:/TS/bin", lines[0]);
            Assert.Contains(FileLoggerProvider.PidTag, lines[0]);
            Assert.Equal("raw line", lines[1]);
        }

        [Fact]
        public void AFullFileIsShiftedToDotOneAndOldRolledFilesArePurged()
        {
            string file = Path.Combine(_dir, "app.log");
            // With a 50-byte limit, the 60-character first line alone fills the file, so the next
            // write shifts it to ".1".
            using (var provider = new FileLoggerProvider(file, 50, LogLevel.Trace))
            {
                ILogger logger = provider.CreateLogger("c");
                logger.LogInformation(new string('a', 60));
                logger.LogInformation("second");
            }
            Assert.Contains("second", File.ReadAllText(file));
            Assert.Contains(new string('a', 60), File.ReadAllText(file + ".1"));

            string old = Path.Combine(_dir, "app-20200101.log");
            string other = Path.Combine(_dir, "other.txt");
            File.WriteAllText(old, "x");
            File.WriteAllText(other, "x");
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-10));
            File.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddDays(-10));
            // The dated file of the log's own name, 10 days old, goes; other.txt of the same age
            // and the live log stay.
            FileLoggerProvider.DeleteOldFiles(file, 7);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(other));
            Assert.True(File.Exists(file));
        }
    }
}
