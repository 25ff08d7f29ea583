using System;
using System.IO;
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
        /// <summary>The run's own data folder, named before any test reads it: else ~/.mibetia, which every run on this machine shares.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void OwnHome() => Environment.SetEnvironmentVariable("TEKLA_MCP_HOME", Path.Combine(Path.GetTempPath(), "mibetia-home-" + Guid.NewGuid().ToString("N")));
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Runs a method when the test assembly loads (the compiler's attribute, which net48 lacks).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
