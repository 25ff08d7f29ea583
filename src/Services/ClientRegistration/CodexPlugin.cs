using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>The plugin part of the "Codex" client. This class only
    /// touches the plugin; the server entry is <see cref="CodexConfigToml"/>'s business.</summary>
    static class CodexPlugin
    {
        public const string PluginId = "mibetia@belvevio";

        // Listing the installed plugins is instant, a question that does not come back is none.
        static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(30);

        public static string? FindCli(RegistrationContext context)
        {
            return context.FindCli(new[] { "codex.exe", "codex.cmd" }, new[] { Path.Combine(context.AppData, "npm") });
        }

        /// <summary>Whether our plugin is installed: either the full plugin id appears in the list,
        /// or both mibetia and the registry name belvevio appear in it (D7). `null` with
        /// <paramref name="error"/> set when the list could not be read.</summary>
        public static bool? IsInstalled(string cli, IReadOnlyDictionary<string, string> environment, out string? error)
        {
            error = null;
            CliResult result;
            // Any other kind of exception from the run is not caught here.
            try { result = CliRunner.Run(cli, new[] { "plugin", "list", "--json" }, ListTimeout, environment); }
            catch (Exception ex) when (IsStartFailure(ex))
            {
                error = "codex could not be started: " + ex.Message;
                return null;
            }
            if (result.TimedOut) { error = "codex plugin list did not answer within " + ListTimeout.TotalSeconds.ToString(CultureInfo.InvariantCulture) + " seconds."; return null; }
            if (result.ExitCode != 0)
            {
                error = "codex plugin list failed (exit " + result.ExitCode.ToString(CultureInfo.InvariantCulture) + ")" +
                        (result.Output.Length > 0 ? ": " + FirstLine(result.Output) : ".");
                return null;
            }
            var output = result.Output;
            // The id is matched without case; otherwise both names anywhere in the output count as
            // installed.
            return output.IndexOf(PluginId, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (output.IndexOf("mibetia", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    output.IndexOf("belvevio", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Removes the marketplace record (D5: `codex plugin remove`). `null` on success.</summary>
        public static string? Remove(string cli, IReadOnlyDictionary<string, string> environment)
        {
            CliResult result;
            // null timeout: removal is not cut off here.
            try { result = CliRunner.Run(cli, new[] { "plugin", "remove", PluginId }, null, environment); }
            catch (Exception ex) when (IsStartFailure(ex)) { return "codex could not be started: " + ex.Message; }
            if (result.Ok) return null;
            return result.TimedOut
                ? "codex plugin remove did not finish in time."
                : "codex plugin remove failed (exit " + result.ExitCode.ToString(CultureInfo.InvariantCulture) + ")" +
                  (result.Output.Length > 0 ? ": " + FirstLine(result.Output) : ".");
        }

        public static string RemoveCommand(string cli) => CliRunner.Display(cli, new[] { "plugin", "remove", PluginId });

        /// <summary>
        /// Only these count as codex not starting; any other exception is passed on.
        /// </summary>
        static bool IsStartFailure(Exception ex) => ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is CliArgumentException;
        static string FirstLine(string output)
        {
            // Output with no newline comes back whole, cut to 200 characters.
            var first = output.Split('\n')[0].Trim();
            return first.Length > 200 ? first.Substring(0, 200) : first;
        }
    }
}
