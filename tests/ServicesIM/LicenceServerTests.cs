using System;
using System.IO;
using LicenceServer;
using TeklaMcpServer.Services.Licensing;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesIM
{
    /// <summary>The online licence calls against the licence server's stand-in on this machine, which refuses them all.</summary>
    [Collection("process environment")]
    public sealed class LicenceServerTests : IDisposable
    {
        /// <summary>
        /// The variable values from before the test, put back in Dispose. The "process environment"
        /// collection keeps the tests that change these variables from running at the same time.
        /// </summary>
        private readonly string _saved = Environment.GetEnvironmentVariable(LicenceService.ServerVariable);
        private readonly string _savedFile = Environment.GetEnvironmentVariable(Licence.FileVariable);
        /// <summary>
        /// xunit builds a new instance for each test, so port 18790 is opened per test and released
        /// in Dispose before the variables are restored.
        /// </summary>
        private readonly RefusingLicenceServer _server = new RefusingLicenceServer(18790);

        public LicenceServerTests()
        {
            Environment.SetEnvironmentVariable(LicenceService.ServerVariable, _server.Prefix);
            // A folder that is never created, so no licence file can be found and Licence.Current
            // starts out invalid.
            Environment.SetEnvironmentVariable(Licence.FileVariable, Path.Combine(Path.GetTempPath(), "sim-none-" + Guid.NewGuid().ToString("N"), "licence.json"));
            // Licence.Current is re-read only on Refresh, so every variable change is followed by
            // one.
            Licence.Refresh();
        }

        public void Dispose()
        {
            _server.Dispose();
            Environment.SetEnvironmentVariable(LicenceService.ServerVariable, _saved);
            Environment.SetEnvironmentVariable(Licence.FileVariable, _savedFile);
            Licence.Refresh();
        }

        [Fact]
        public void ActivateIsRefusedByTheServerAndNoLicenceIsStored()
        {
            // A refusal by the server exits with 2. LicenceTests expects 3 for the same key when
            // no server is set.
            Assert.Equal(2, LicenceCli.Run(new[] { LicenceCli.ActivateFlag, "OBDEDOR-23456-789AB-CDEFG-HJKMN" }));
            LicenceCallResult result = LicenceService.Activate("OBDEDOR-23456-789AB-CDEFG-HJKMN");
            Assert.False(result.Ok);
            Assert.Equal(403, result.HttpStatus);
            Assert.Equal("refused", result.Code);
            // Nothing may be left behind that would make a stored licence valid.
            Assert.False(OnlineLicence.HasSecret && File.Exists(OnlineLicence.LicenceFile) && Licence.Current.Valid);
            Assert.False(Licence.Current.Valid);
        }
    }
}
