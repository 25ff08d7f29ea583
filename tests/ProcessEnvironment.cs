using Xunit;

namespace TeklaMcpServer.Tests
{
    /// <summary>
    /// Tests that change the process's environment (the stand-in model folder, the licence and update variables),
    /// the one stand-in model, or start child processes run one at a time, apart from the rest.
    /// </summary>
    [CollectionDefinition("process environment", DisableParallelization = true)]
    public sealed class ProcessEnvironmentCollection
    {
    }
}
