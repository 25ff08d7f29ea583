using System;
using System.IO;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Config;
using TeklaMcpServer.Logging;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesDH
{
    /// <summary>The hub's settings from config.json and the environment, and the error log's block for a failed call.</summary>
    public sealed class HubAndErrorLogTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dh-" + Guid.NewGuid().ToString("N"));

        public HubAndErrorLogTests() => Directory.CreateDirectory(_dir);

        public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

        [Fact]
        public void HubSettingsTakeConfigThenEnvironmentAndClampWithANote()
        {
            string path = Path.Combine(_dir, "config.json");
            // maxModelServers 40 is above the allowed maximum. It is clamped, and one problem note
            // records it.
            File.WriteAllText(path, "{ \"instances\": { \"serverPerModel\": false, \"idleMinutes\": 45, \"maxModelServers\": 40 } }");
            TeklaMcpServerConfig config = TeklaMcpServerConfig.Load(path);

            // Null environment values leave the config's settings as they are.
            HubSettings fromConfig = HubSettings.Read(config.Instances, null, null, null);
            Assert.False(fromConfig.Enabled);
            Assert.Equal(45, fromConfig.IdleMinutes);
            Assert.Equal(HubSettings.MaxMaxModelServers, fromConfig.MaxModelServers);
            Assert.Single(fromConfig.Problems);

            // "on" enables the hub and "3" sets the server limit. "1,000" is not taken as minutes,
            // so the config's 45 stays and a note names the variable.
            HubSettings overridden = HubSettings.Read(config.Instances, "on", "1,000", "3");
            Assert.True(overridden.Enabled);
            Assert.Equal(45, overridden.IdleMinutes);
            Assert.Equal(3, overridden.MaxModelServers);
            Assert.Contains(overridden.Problems, p => p.StartsWith(HubSettings.IdleMinutesVariable, StringComparison.Ordinal));
        }

        [Fact]
        public void AFailedCallGetsOneBlockInTheLogAndASuccessNone()
        {
            string file = Path.Combine(_dir, "errors.log");
            // The size limit is 10485760 bytes, which is 10 × 1024 × 1024.
            using (var provider = new FileLoggerProvider(file, 10485760L, LogLevel.Information))
            {
                var writer = new ErrorLogWriter(provider);
                // A successful call with no exception writes nothing.
                writer.Record(new ActivityRecord { Id = "ok-1", Tool = "obdedor_get_grids", Outcome = "ok" }, null);
                writer.Record(new ActivityRecord { Id = "c-2", Tool = "obdedor_create_grid", Outcome = "error", Message = "Tekla rejected the grid" },
                    new InvalidOperationException("no model"));
            }

            // The provider is disposed before the read, so everything it wrote is in the file.
            string text = File.ReadAllText(file);
            Assert.DoesNotContain("ok-1", text);
            Assert.Contains("[CALL ERROR]", text);
            Assert.Contains("id: c-2", text);
            Assert.Contains("message: Tekla rejected the grid", text);
            Assert.Contains("exception: System.InvalidOperationException: no model", text);
        }
    }
}
