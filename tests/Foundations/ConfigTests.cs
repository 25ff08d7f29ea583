using System;
using System.IO;
using TeklaMcpServer.Config;
using Xunit;

namespace TeklaMcpServer.Tests.Foundations
{
    /// <summary>config.json read by TeklaMcpServerConfig, and the limits JointLimits takes from it.</summary>
    public sealed class ConfigTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, and Dispose deletes it with its files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fnd-config-" + Guid.NewGuid().ToString("N"));

        public ConfigTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void LoadReadsTheFileItsCommentsAndKeepsDefaultsForMissingKeys()
        {
            string path = Path.Combine(_dir, "config.json");
            // The file holds a comment and a trailing comma, and Load accepts both. The doubled
            // backslashes are JSON escapes, so the path reads C:\TS\bin.
            File.WriteAllText(path, @"{
  // the host's bin folder
  ""teklaBinPath"": ""C:\\TS\\bin"",
  ""logging"": { ""level"": ""Warning"", ""filePath"": ""logs/own.log"" },
  ""connections"": { ""applySecondsPerCall"": 90, ""applyMaxJoints"": 5 },
  ""sharing"": { ""folder"": ""\\\\server\\share"" },
}");
            var config = TeklaMcpServerConfig.Load(path, out string error);

            Assert.Null(error);
            Assert.Equal(@"C:\TS\bin", config.TeklaBinPath);
            Assert.Equal("Warning", config.Logging.Level);
            Assert.True(config.Logging.Enabled);
            Assert.Equal(@"\\server\share", config.Sharing.Folder);
            // The file sets no mirror interval, so the default of 120 stays.
            Assert.Equal(120, config.Sharing.MirrorSeconds);
            // A relative log path is taken against ServerPaths.Home.
            Assert.Equal(Path.GetFullPath(Path.Combine(ServerPaths.Home, "logs/own.log")), config.ResolveLogFilePath(null));

            // Configure sets static limits, here with a lookup that answers null for every name.
            // Reset in finally gives the other tests the defaults back.
            JointLimits.Configure(config, _ => null);
            try
            {
                Assert.Equal(90, JointLimits.ApplySecondsPerCall);
                Assert.Equal(JointLimits.DefaultFindMaxMembers, JointLimits.FindMaxMembers);
                // applyMaxJoints is retired: giving it only raises this flag.
                Assert.True(JointLimits.RetiredApplyMaxJointsSet);
            }
            finally { JointLimits.Reset(); }
        }

        [Fact]
        public void AMissingOrBrokenFileGivesTheDefaultsAndABrokenOneSaysWhy()
        {
            var missing = TeklaMcpServerConfig.Load(Path.Combine(_dir, "none.json"), out string none);
            Assert.Null(none);
            Assert.Null(missing.TeklaBinPath);
            Assert.Equal("queue", missing.Calls.Parallel);

            string broken = Path.Combine(_dir, "broken.json");
            // Truncated JSON. The defaults are kept, and the error names the file.
            File.WriteAllText(broken, "{ \"teklaBinPath\": ");
            var config = TeklaMcpServerConfig.Load(broken, out string error);
            Assert.Contains(broken, error);
            Assert.Null(config.TeklaBinPath);
            Assert.Equal(ServerPaths.DefaultLogFile, config.ResolveLogFilePath(null));
        }

        [Fact]
        public void TheEnvironmentWinsOverTheConfiguredLogFileAndLimits()
        {
            var config = new TeklaMcpServerConfig();
            config.Logging.FilePath = Path.Combine(_dir, "config.log");
            string env = Path.Combine(_dir, "env.log");
            Assert.Equal(env, config.ResolveLogFilePath(env));

            // 7200 is capped at 3600, "0" falls back to 45, and text that is not a number keeps
            // the configured 90.
            Assert.Equal(3600, JointLimits.Resolve("7200", 45, 45, 3600));
            Assert.Equal(45, JointLimits.Resolve("0", 90, 45, 3600));
            Assert.Equal(90, JointLimits.Resolve("x", 90, 45, 3600));
            // Unlike Resolve, here 0 is kept. A negative text keeps the configured 20, and a
            // negative configured value with no text gives 30.
            Assert.Equal(0, JointLimits.ResolveMinutes("0", 20, 30, 240));
            Assert.Equal(20, JointLimits.ResolveMinutes("-5", 20, 30, 240));
            Assert.Equal(30, JointLimits.ResolveMinutes(null, -1, 30, 240));
        }

        [Fact]
        public void AFolderSettingIsBlankRelativeOrBrokenAndOnlyAUsableOneIsTaken()
        {
            // A blank setting gives the fallback, a relative one lands under Home and an absolute
            // one is kept. One with an invalid character gives the fallback and records a warning.
            Assert.Equal("fallback", ServerPaths.ResolveAgainstHome("  ", "fallback"));
            Assert.Equal(Path.GetFullPath(Path.Combine(ServerPaths.Home, "own")), ServerPaths.ResolveAgainstHome("own", "fallback"));
            Assert.Equal(_dir, ServerPaths.ResolveAgainstHome(_dir, "fallback"));
            Assert.Equal("fallback", ServerPaths.ResolveAgainstHome("bad\0path", "fallback"));
            Assert.Contains(ServerPaths.PathWarnings, w => w.Contains("bad\0path"));
        }
    }
}
