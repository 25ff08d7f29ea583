using System;
using System.IO;
using TeklaMcpServer.Config;
using Xunit;

namespace TeklaMcpServer.Tests.Foundations
{
    /// <summary>The host's bin folder as TeklaInstallLocator picks it: the environment, then teklaBinPath.</summary>
    public sealed class InstallLocatorTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fnd-bin-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// One folder per test, removed with everything in it on dispose.
        /// </summary>
        public InstallLocatorTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void TheEnvironmentWinsThenTheConfiguredFolder()
        {
            string configured = Path.Combine(_dir, "configured");
            Directory.CreateDirectory(configured);

            // An existing environment folder wins even though the configured one exists too.
            var fromEnvironment = TeklaInstallLocator.Resolve(_dir, configured);
            Assert.Equal(_dir, fromEnvironment.Path);
            Assert.Equal("environment", fromEnvironment.Source);

            var fromConfig = TeklaInstallLocator.Resolve(null, configured);
            Assert.Equal(configured, fromConfig.Path);
            Assert.Equal("config.json", fromConfig.Source);
            // Nothing was passed over, so nothing is noted.
            Assert.Empty(fromConfig.Notes);
        }

        [Fact]
        public void PlaceholdersAndMissingFoldersAreNotedAndSkipped()
        {
            string configured = Path.Combine(_dir, "bin");
            Directory.CreateDirectory(configured);

            // An unexpanded ${...} value is noted and skipped, not tried as a path.
            var result = TeklaInstallLocator.Resolve("${TS_BIN}", configured);
            Assert.Equal(configured, result.Path);
            Assert.Contains(result.Notes, n => n.Contains("unfilled placeholder"));

            // A folder that does not exist falls through to the configured one, with a note.
            var missing = TeklaInstallLocator.Resolve(Path.Combine(_dir, "gone"), configured);
            Assert.Equal(configured, missing.Path);
            Assert.Contains(missing.Notes, n => n.Contains("does not exist"));

            // Resolve took this folder without the DLL; IsBinFolder needs the DLL in it, and an
            // empty file is enough.
            Assert.False(TeklaInstallLocator.IsBinFolder(configured));
            File.WriteAllText(Path.Combine(configured, "Tekla.Structures.Model.dll"), "");
            Assert.True(TeklaInstallLocator.IsBinFolder(configured));
        }
    }
}
