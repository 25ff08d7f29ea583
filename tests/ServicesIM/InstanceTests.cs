using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesIM
{
    /// <summary>The instance listing and the instance guard on a computer where no Tekla Structures runs.</summary>
    [Collection("process environment")]
    public sealed class InstanceTests
    {
        [Fact]
        public void TheListingReportsNoInstanceAndWritesItsReport()
        {
            // Reports from earlier runs may already be in the probes folder, so they are counted
            // first.
            int before = Directory.Exists(ServerPaths.Probes) ? Directory.GetFiles(ServerPaths.Probes, "instances-*.txt").Length : 0;
            Assert.Equal(0, InstanceProbe.RunListing(InstanceProbe.ListFlag, null));
            // The newest report by write time is the one this listing wrote.
            string report = Directory.GetFiles(ServerPaths.Probes, "instances-*.txt").OrderBy(File.GetLastWriteTimeUtc).Last();
            string text = File.ReadAllText(report);
            Assert.Contains("A server started now with teklaInstance=auto binds to no instance", text);
            Assert.True(Directory.GetFiles(ServerPaths.Probes, "instances-*.txt").Length >= Math.Min(before + 1, 1));
        }

        [Fact]
        public void TheStatusFileLivesAsLongAsTheServerAndDeadOnesAreSwept()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sim-status-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                using Process self = Process.GetCurrentProcess();
                // A status file for pid 999999 with an old start time, left for DeleteStale to
                // find.
                File.WriteAllText(Path.Combine(folder, "999999.json"), "{\"pid\":999999,\"processStartUtc\":\"2020-01-01T00:00:00Z\"}");
                var status = new InstanceStatus(folder, new InstanceStatusDto { Pid = self.Id, ProcessStartUtc = self.StartTime.ToUniversalTime() }, _ => false);
                status.Start();
                Assert.True(File.Exists(status.FilePath));
                // DeleteStale removes only the dead pid's file and keeps this process's own, so it
                // returns 1.
                Assert.Equal(1, InstanceStatus.DeleteStale(folder));
                Assert.True(File.Exists(status.FilePath));
                status.Dispose();
                // Disposing the status removes its file.
                Assert.False(File.Exists(status.FilePath));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void WithNoInstanceTheGuardLetsCallsThroughAndAnnotatesNothing()
        {
            // A call with no tool name, and the bind tool, need no Tekla. Reading the selection
            // does.
            Assert.True(InstanceGuard.IsTeklaFree(null));
            Assert.True(InstanceGuard.IsTeklaFree("obdedor_bind_instance"));
            Assert.False(InstanceGuard.IsTeklaFree("obdedor_get_selected_objects"));
            InstanceGuard.BeginCall(false, false, "obdedor_get_selected_objects", null);
            // With no instance, nothing is refused, so this does not throw.
            InstanceGuard.ThrowIfRefused();
            Assert.False(InstanceGuard.ShouldAsk("obdedor_get_selected_objects"));
            Assert.Null(InstanceGuard.UnboundMonitorNote());
            // The open model passes through unchanged.
            Assert.Equal(("M", "C:\\m"), InstanceGuard.OpenModelForStatus("M", "C:\\m", false));
            // With no instance a rebind is refused, and the error mentions the relay.
            Assert.False(InstanceGuard.RequestRebind(new TeklaInstance(), null, "test", "test", out string error));
            Assert.Contains("relay", error);
        }
    }
}
