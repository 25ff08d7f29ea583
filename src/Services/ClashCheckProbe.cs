using System;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services
{
    // Runs the server's own clash check on the parts given and prints what it found.
    // Usage: MibeTia.exe --probe-clash-check=<guid|id>,<guid|id>[,...]
    public static class ClashCheckProbe
    {
        /// <summary>Command-line switch that selects this probe; the ids follow '=' as a comma-separated list.</summary>
        public const string Flag = "--probe-clash-check";

        /// <summary>Returns 2 on a usage error, 1 when the check was refused or failed, 0 otherwise.</summary>
        public static int Run(TeklaModelService modelService, string argument)
        {
            int equals = argument.IndexOf('=');
            var ids = equals < 0 ? new string[0]
                : argument.Substring(equals + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            if (ids.Length < 2)
            {
                Console.Error.WriteLine($"Usage: MibeTia.exe {Flag}=<guid|id>,<guid|id>[,...]  (the parts are checked against each other; read-only)");
                return 2;
            }
            try
            {
                var result = new ClashCheckTools(modelService, NullLogger<ClashCheckTools>.Instance).RunClashCheck(ids);
                Console.Error.WriteLine(JsonSerializer.Serialize(result, ToolJson.Options));
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Clash check probe failed: " + exception.Message);
                return 1;
            }
        }
    }
}
