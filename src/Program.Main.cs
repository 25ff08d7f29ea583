using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Monitor;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ClientRegistration;
using TeklaMcpServer.Services.Licensing;
using TeklaMcpServer.Services.Updates;

namespace TeklaMcpServer
{
    internal partial class Program
    {
        /// <summary>
        /// The start while the rest of the program comes into the build: the command-line modes
        /// that are built run their class; otherwise the MCP server runs over stdio.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Contains(TermsAcceptance.WindowFlag)) return TermsWindow.RunProcess();
            if (args.Contains(LicenceWindowOpener.WindowFlag)) return LicenceWindow.RunProcess();
            if (ClientRegistrationCli.Handles(args)) return ClientRegistrationCli.Run(args);
            if (LicenceCli.Handles(args)) return LicenceCli.Run(args);
            if (args.Any(a => a == UpdateService.CheckFlag || a == UpdateService.InstallFlag || a == UpdateService.StatusFlag)) return UpdateService.Run(args);
            var builder = Host.CreateApplicationBuilder(args);
            // stdout carries the protocol, so every log line goes to stderr.
            builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
            builder.Services.AddMcpServer().WithStdioServerTransport();
            builder.Build().Run();
            return 0;
        }
    }
}
