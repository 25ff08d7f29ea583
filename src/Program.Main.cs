using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TeklaMcpServer
{
    internal partial class Program
    {
        /// <summary>
        /// The start: a mode flag hands the arguments to the class that owns it; otherwise the MCP
        /// server runs over stdio.
        /// </summary>
        static int Main(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);
            // stdout carries the protocol, so every log line goes to stderr.
            builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
            builder.Services.AddMcpServer().WithStdioServerTransport().WithToolsFromAssembly();
            builder.Build().Run();
            return 0;
        }
    }
}
