using System;
using System.Threading;
using System.Threading.Tasks;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.Foundations
{
    /// <summary>TeklaGate: one holder at a time for writes, shared for reads, re-entered by the flow that holds it.</summary>
    public sealed class TeklaGateTests
    {
        // Another call: a task on its own thread (not queued behind a busy pool) that does not inherit this flow's hold.
        private static Task<T> Elsewhere<T>(Func<T> body)
        {
            using (ExecutionContext.SuppressFlow()) return Task.Factory.StartNew(body, TaskCreationOptions.LongRunning);
        }

        [Fact]
        public async Task AHeldFlowReentersAndOthersWaitForIt()
        {
            var gate = new TeklaGate();
            Assert.False(gate.IsHeldByCurrentThread);
            Assert.Equal(2, gate.Run(() => gate.Run(() => gate.IsHeldByCurrentThread ? 2 : 0)));
            Assert.False(gate.IsHeldByCurrentThread);

            Task<int> other;
            using (gate.HoldForFlow(false))
            {
                await Task.Yield();
                Assert.Equal(1, gate.Run(() => 1));
                other = Elsewhere(() => gate.Run(() => 3));
                Assert.False(other.Wait(200));
            }
            Assert.Equal(3, await other);
        }

        [Fact]
        public void SharedHoldersRunTogetherButNotWithAWriter()
        {
            var gate = new TeklaGate();
            using var reader = gate.Enter(true);
            Assert.True(Elsewhere(() => { using (gate.Enter(true)) return true; }).Wait(2000));
            var writer = Elsewhere(() => { using (gate.Enter(false)) return true; });
            Assert.False(writer.Wait(200));
            reader.Dispose();
            Assert.True(writer.Wait(2000));
        }
    }
}
