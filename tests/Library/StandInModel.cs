using System;
using System.IO;

namespace TeklaMcpServer.Tests.Library
{
    /// <summary>The host stand-in keeps its model in a folder; a test run without one gets its own.</summary>
    internal static class StandInModel
    {
        public static void Use()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OBDEDOR_STANDIN_MODEL"))) return;
            string folder = Path.Combine(Path.GetTempPath(), "library-model-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("OBDEDOR_STANDIN_MODEL", folder);
        }
    }
}
