using System;
using System.IO;
using System.Text.Json;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services.Updates;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesSZ
{
    /// <summary>--check-updates and --install-update through UpdateService, against a release list on this machine.</summary>
    [Collection("process environment")]
    public sealed class UpdateTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sz-updates-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The value found at construction is put back in Dispose, because the tests point this
        /// process-wide variable at their own file.
        /// </summary>
        private readonly string? _url = Environment.GetEnvironmentVariable("OBDEDOR_UPDATE_URL");

        public UpdateTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            // The variable is restored before the folder is deleted, so no later run reads a URI
            // into a folder that no longer exists.
            Environment.SetEnvironmentVariable("OBDEDOR_UPDATE_URL", _url);
            Directory.Delete(_dir, true);
        }

        private (int Code, JsonElement Answer) Run(params string[] args)
        {
            var output = new StringWriter();
            TextWriter before = Console.Out;
            Console.SetOut(output);
            int code;
            try { code = UpdateService.Run(args); }
            finally { Console.SetOut(before); }
            // Console output must be exactly one JSON document. Clone keeps the element usable
            // once the parsed document is gone.
            return (code, JsonDocument.Parse(output.ToString()).RootElement.Clone());
        }

        private void ReleaseList(string version)
        {
            string file = Path.Combine(_dir, "releases.json");
            File.WriteAllText(file, "{\"releases\":[{\"version\":\"0.0.1\",\"releaseDate\":\"2020-01-01\",\"notes\":\"old\"},"
                + "{\"version\":\"" + version + "\",\"releaseDate\":\"2030-05-01\",\"notes\":\"faster joints\"}]}");
            // A file URI makes UpdateService read the list from this machine. AbsoluteUri escapes
            // characters such as spaces in the temp path.
            Environment.SetEnvironmentVariable("OBDEDOR_UPDATE_URL", new Uri(file).AbsoluteUri);
        }

        [Fact]
        public void ANewerReleaseThatNoLicenceCoversIsRecordedButNotInstalled()
        {
            // 999.1.0 must be newer than the running build, and no licence covers it.
            ReleaseList("999.1.0");

            var (code, answer) = Run("--check-updates", "--json");

            Assert.Equal(0, code);
            Assert.Equal("notCovered", answer.GetProperty("result").GetString());
            Assert.Contains("999.1.0", answer.GetProperty("message").GetString());
            // The check writes its state under ServerPaths.Home, which is where it is read back.
            UpdateStateFile state = UpdateState.Load(ServerPaths.Home);
            Assert.Equal("999.1.0", state.AvailableVersion);
            Assert.Equal("faster joints", state.AvailableNotes);

            // The licence check stays in force: what no licence covers is not installed.
            var (installCode, install) = Run("--install-update", "--json");
            Assert.Equal(1, installCode);
            Assert.Equal("notCovered", install.GetProperty("result").GetString());
        }

        [Fact]
        public void NoNewerReleaseIsCurrentAndAnUnreadableListFails()
        {
            // 0.0.2 must not be newer than the running build for the answer to be "current".
            ReleaseList("0.0.2");
            var (code, answer) = Run("--check-updates", "--json");
            Assert.Equal(0, code);
            Assert.Equal("current", answer.GetProperty("result").GetString());

            // A list that cannot be read exits with 1 and is also recorded as "failed" in the
            // saved state.
            Environment.SetEnvironmentVariable("OBDEDOR_UPDATE_URL", new Uri(Path.Combine(_dir, "missing.json")).AbsoluteUri);
            var (failedCode, failed) = Run("--check-updates", "--json");
            Assert.Equal(1, failedCode);
            Assert.Equal("failed", failed.GetProperty("result").GetString());
            Assert.Equal("failed", UpdateState.Load(ServerPaths.Home).Result);
        }

        [Fact]
        public void VersionsCompareByNumberAndAReleaseIsNewerThanItsPrerelease()
        {
            Assert.True(UpdatePolicy.IsNewer("1.10.0", "1.9.3"));
            Assert.False(UpdatePolicy.IsNewer("1.9.3", "1.10.0"));
            Assert.True(UpdatePolicy.IsNewer("2.0.0", "2.0.0-beta"));
            // Build metadata after '+' does not make a version newer.
            Assert.False(UpdatePolicy.IsNewer("2.0.0+abc", "2.0.0"));
            Assert.False(UpdatePolicy.IsNewer("not a version", "1.0.0"));
            // An unknown interval falls back to Weekly and reports a problem instead of throwing.
            Assert.Equal(UpdateInterval.Weekly, UpdatePolicy.ParseInterval("hourly", out string problem));
            Assert.NotNull(problem);
            Assert.Equal(UpdateInterval.Never, UpdatePolicy.ParseInterval("Never", out _));
        }
    }
}
