/*
 * Turns the command line into one run that lists, connects or disconnects assistant clients, and
 * returns the process exit code. Parse checks the arguments first and fills an Options object;
 * only then does Run build a RegistrationContext and pass control to List, Register or Unregister.
 * Each of those calls ClientRegistrationService once per client from ClientRegistry and collects
 * the results. Results go to standard output, as text or JSON. Errors and progress lines go to
 * standard error, so JSON on standard output stays parseable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>
    /// <c>MibeTia.exe --list-clients | --register-clients | --unregister-clients [names]
    /// [--exe &lt;path&gt;] [--dry-run] [--allow-scripts] [--keep-old-installs]
    /// [--remove-old-installs] [--lines] [--json]</c>
    ///
    /// Lists, connects and disconnects the assistant clients as one command line. The exit
    /// codes: 0 done, 1 a misused command, 2 a run that failed.
    /// </summary>
    public static class ClientRegistrationCli
    {
        /// <summary>
        /// The mode flags are matched without regard to case, but Parse stores the chosen one in
        /// lower case. The switch in Run and the checks in Parse match Mode against these
        /// constants, so that only works because the constants are written in lower case.
        /// </summary>
        public const string ListFlag = "--list-clients";

        public const string RegisterFlag = "--register-clients";

        public const string UnregisterFlag = "--unregister-clients";

        public const string LinesOption = "--lines";

        public const string ExeOption = "--exe";

        public const string DryRunOption = "--dry-run";

        public const string AllowScriptsOption = "--allow-scripts";

        public const string KeepOldInstallsOption = "--keep-old-installs";

        public const string RemoveOldInstallsOption = "--remove-old-installs";

        public const string JsonOption = "--json";

        public const int ExitOk = 0;

        public const int ExitUsage = 1;

        public const int ExitFailed = 2;

        /// <summary>
        /// Printed to standard error after every parse error. Of the names it lists, only all and
        /// other come from ClientRegistry constants; the others are written out as literals.
        /// </summary>
        private const string Usage =
            "Usage:\n" +
            "  MibeTia.exe " + ListFlag + " [" + LinesOption + "] [" + ExeOption + " <path>]\n" +
            "  MibeTia.exe " + RegisterFlag + " [names] [" + ExeOption + " <path>] [" + DryRunOption + "] [" + AllowScriptsOption + "] [" + KeepOldInstallsOption + "] [" + JsonOption + "]\n" +
            "  MibeTia.exe " + UnregisterFlag + " [names] [" + RemoveOldInstallsOption + "] [" + DryRunOption + "] [" + JsonOption + "]\n" +
            "names: one comma-separated argument of claude-desktop, claude-code, codex, lm-studio, " +
            ClientRegistry.AllName + ", " + ClientRegistry.OtherName + " (register only).";

        /// <summary>True when the command line asks for a connection run.</summary>
        public static bool Handles(string[] args)
        {
            // True as soon as any one of the three mode flags appears, in any casing. Giving two
            // different modes still counts as handled here, and Parse then rejects it with exit
            // code 1.
            return args.Any(a => string.Equals(a, ListFlag, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, RegisterFlag, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, UnregisterFlag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The return value is the process exit code.</summary>
        public static int Run(string[] args)
        {
            // UTF-8 without a byte order mark, so a program reading the JSON does not get a BOM
            // before the first brace. AutoFlush pushes each line out at once, so output written
            // before a failure is not lost.
            using (var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true })
            {
                // The context's log delegate below writes to this writer, so progress messages
                // land on standard error. The finally block disposes it, ahead of the output
                // writer.
                var errors = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };
                try
                {
                    // A null result means the arguments were refused, and error then holds the
                    // reason.
                    Options options = Parse(args, out string error);
                    if (options == null)
                    {
                        errors.WriteLine(error);
                        errors.WriteLine(Usage);
                        return ExitUsage;
                    }

                    // The context is built only after parsing succeeds. It receives the checked
                    // --exe path (null when the option was not given), the dry-run flag and the
                    // sink for progress lines.
                    RegistrationContext context = RegistrationContext.FromEnvironment(options.Exe, options.DryRun, line => errors.WriteLine(line));
                    // Mode is always one of the three lower-cased flags here, so the default
                    // branch is the unregister mode.
                    switch (options.Mode)
                    {
                        case ListFlag:
                            return List(options, context, output);
                        case RegisterFlag:
                            return Register(options, context, output);
                        default:
                            return Unregister(options, context, output);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception that escapes parsing, the context or a mode handler ends the
                    // run with exit code 2. Only argument errors that Parse reports give exit code
                    // 1.
                    errors.WriteLine("Failed: " + ex.GetType().Name + ": " + ex.Message);
                    return ExitFailed;
                }
                finally
                {
                    errors.Dispose();
                }
            }
        }

        /// <summary>
        /// One line per client (<c>--lines</c>), or one JSON document with the program's path,
        /// the install folder, the clients and the settings for another assistant.
        /// </summary>
        private static int List(Options options, RegistrationContext context, TextWriter output)
        {
            // Every registry client is checked, whatever names were given.
            // ClientRegistrationService.Detect turns a throwing check into an Unknown status, so
            // one broken client does not stop the list. With --lines, a found client prints as
            // name|1|state|display name, where state is the name of the enum member.
            var statuses = ClientRegistry.All.Select(c => ClientRegistrationService.Detect(c, context)).ToList();
            if (options.Lines)
            {
                foreach (ClientStatus status in statuses)
                {
                    output.WriteLine(status.Name + "|" + (status.Found ? "1" : "0") + "|" + status.State + "|" + status.DisplayName);
                }

                return ExitOk;
            }

            // SafeOther keeps a failure while building the settings for another assistant from
            // aborting the whole listing.
            var document = new ListOutput
            {
                ExePath = context.ExePath,
                ExeInstalled = context.ExePathIsInstalled,
                InstallFolder = InstallLocation.Folder(context.LocalAppData),
                Clients = statuses,
                Other = SafeOther(context)
            };
            output.WriteLine(JsonSerializer.Serialize(document, JsonOptions));
            return ExitOk;
        }

        /// <summary>Connect what is there and point the rest at this running program.</summary>
        private static int Register(Options options, RegistrationContext context, TextWriter output)
        {
            // Unknown names are discarded here because Parse has already rejected them. No names,
            // or all, yields every client in registry order.
            IReadOnlyList<IClientRegistrar> clients = ClientRegistry.Parse(options.Names, out IReadOnlyList<string> _, out bool wantsOther);
            // Holds only the real client names given on the command line. all and other are not in
            // it, because Find returns null for them.
            HashSet<string> explicitly = ExplicitlyNamed(options.Names);
            // Removing old installs is on by default when connecting and --keep-old-installs turns
            // it off. Disconnecting only removes them with --remove-old-installs.
            var connect = new ConnectOptions { AllowScripts = options.AllowScripts, RemoveOldInstalls = !options.KeepOldInstalls };
            var results = new List<ClientActionResult>();
            foreach (IClientRegistrar client in clients)
            {
                // Example: for codex given by name and missing, the result has Ok false and one
                // problem, so the exit code is 2. For the same client reached through all, the
                // result has Ok true, says skipped and lists no problems.
                if (!ClientRegistrationService.Detect(client, context).Found)
                {
                    results.Add(new ClientActionResult
                    {
                        Name = client.Name,
                        Action = "connect",
                        Ok = !explicitly.Contains(client.Name),
                        Message = explicitly.Contains(client.Name)
                            ? client.DisplayName + " was not found on this PC; nothing was changed."
                            : client.DisplayName + " was not found on this PC; skipped.",
                        Problems = explicitly.Contains(client.Name)
                            ? new List<string> { client.DisplayName + " was not found on this PC." }
                            : new List<string>()
                    });
                    continue;
                }

                context.Log("Connecting " + client.DisplayName + "...");
                // Connect refuses when the program path is empty or missing. It catches the
                // client's own exceptions, and it writes the log note and the record only when
                // this is not a dry run.
                results.Add(ClientRegistrationService.Connect(client, context, connect));
            }

            // The settings are built only when other was named. They travel as a result with Ok
            // true, so showing them never changes the exit code.
            OtherAssistantSettings other = wantsOther ? SafeOther(context) : null;
            if (other != null)
            {
                results.Add(new ClientActionResult { Name = ClientRegistry.OtherName, Action = "show", Ok = true, Message = other.Text });
            }

            Print(results, options, output, context.DryRun);
            // Exit code 0 only if every result is Ok. A run that names only other has just the
            // settings result, so it exits 0.
            return results.All(r => r.Ok) ? ExitOk : ExitFailed;
        }

        /// <summary>Remove from each of the named clients.</summary>
        private static int Unregister(Options options, RegistrationContext context, TextWriter output)
        {
            // Parse already refuses other when unregistering, so the flag is discarded. Unlike
            // Register, there is no Detect check here: disconnect is tried even for clients that
            // are not found.
            IReadOnlyList<IClientRegistrar> clients = ClientRegistry.Parse(options.Names, out IReadOnlyList<string> _, out _);
            var disconnect = new DisconnectOptions { RemoveOldInstalls = options.RemoveOldInstalls };
            var results = new List<ClientActionResult>();
            foreach (IClientRegistrar client in clients)
            {
                context.Log("Disconnecting " + client.DisplayName + "...");
                results.Add(ClientRegistrationService.Disconnect(client, context, disconnect));
            }

            Print(results, options, output, context.DryRun);
            return results.All(r => r.Ok) ? ExitOk : ExitFailed;
        }

        private static void Print(List<ClientActionResult> results, Options options, TextWriter output, bool dryRun)
        {
            // The JSON output is only the results array; the dry-run notice below appears only in
            // text output.
            if (options.Json)
            {
                output.WriteLine(JsonSerializer.Serialize(results, JsonOptions));
                return;
            }

            if (dryRun)
            {
                output.WriteLine("Dry run: nothing is written.");
            }

            foreach (ClientActionResult result in results)
            {
                // The settings result for another assistant is recognised by its name, and its
                // Message holds the whole settings text.
                if (result.Name == ClientRegistry.OtherName)
                {
                    output.WriteLine("Another assistant:");
                    output.WriteLine(result.Message);
                    continue;
                }

                // Falls back to the raw name when the registry has no client with that name.
                string display = ClientRegistry.Find(result.Name)?.DisplayName ?? result.Name;
                output.WriteLine(display + ": " + (result.Ok ? "ok" : "FAILED") + ". " + result.Message);
                foreach (string step in result.Steps)
                {
                    output.WriteLine("  " + step);
                }

                // A Refused result stores its message as its single problem. Skipping problems
                // equal to the message keeps that sentence from being printed twice.
                foreach (string problem in result.Problems.Where(p => !string.Equals(p, result.Message, StringComparison.Ordinal)))
                {
                    output.WriteLine("  Problem: " + problem);
                }
            }
        }

        /// <summary>
        /// Never throws. On failure it still gives a settings object: the command is the program
        /// path, or an empty string when there is none, and the text explains what went wrong.
        /// </summary>
        private static OtherAssistantSettings SafeOther(RegistrationContext context)
        {
            try
            {
                return OtherAssistant.Describe(context);
            }
            catch (Exception ex)
            {
                return new OtherAssistantSettings { Command = context.ExePath ?? "", Text = "The settings could not be made: " + ex.Message };
            }
        }

        /// <summary>
        /// Splits on the same separators as ClientRegistry.Parse and maps each real client name to
        /// the registry's spelling. Example: " Codex ,all" gives { "codex" }.
        /// </summary>
        private static HashSet<string> ExplicitlyNamed(string names)
        {
            IEnumerable<string> wanted = (names ?? "")
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim())
                .Where(n => ClientRegistry.Find(n) != null)
                .Select(n => ClientRegistry.Find(n).Name);
            return new HashSet<string>(wanted, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null with error set on the first problem found, or the options with error left
        /// empty.
        /// </summary>
        internal static Options Parse(string[] args, out string error)
        {
            error = "";
            // Modes are lower-cased before Distinct, so "--LIST-clients --list-clients" counts as
            // one mode. Two different modes, or none, are refused.
            List<string> modes = args.Where(a => IsFlag(a, ListFlag) || IsFlag(a, RegisterFlag) || IsFlag(a, UnregisterFlag))
                .Select(a => a.ToLowerInvariant()).Distinct().ToList();
            if (modes.Count != 1)
            {
                error = "Give exactly one of " + ListFlag + ", " + RegisterFlag + " or " + UnregisterFlag + ".";
                return null;
            }

            var options = new Options { Mode = modes[0] };
            // The options each mode accepts. The list mode takes only --lines and --exe, so for
            // example --dry-run with it is an unknown option.
            string[] allowed = options.Mode switch
            {
                ListFlag => new[] { LinesOption, ExeOption },
                RegisterFlag => new[] { ExeOption, DryRunOption, AllowScriptsOption, KeepOldInstallsOption, JsonOption },
                _ => new[] { ExeOption, RemoveOldInstallsOption, DryRunOption, JsonOption }
            };
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // A repeated mode flag is skipped, since it was already counted above.
                if (IsFlag(arg, options.Mode))
                {
                    continue;
                }

                // Any argument starting with a dash is read as an option, so a client name can
                // never begin with one.
                if (arg.StartsWith("-", StringComparison.Ordinal))
                {
                    string name = arg;
                    string inline = null;
                    // Splits at the first '=' only. "--exe=C:\a=b.exe" gives the name --exe and
                    // the value C:\a=b.exe. A leading '=' is not treated as a separator.
                    int separator = arg.IndexOf('=');
                    if (separator > 0)
                    {
                        name = arg.Substring(0, separator);
                        inline = arg.Substring(separator + 1);
                    }

                    if (!allowed.Any(o => IsFlag(name, o)))
                    {
                        error = "Unknown option " + arg + " for " + options.Mode + ".";
                        return null;
                    }

                    if (IsFlag(name, ExeOption))
                    {
                        if (inline == null)
                        {
                            // A following argument that starts with "--" counts as a missing value
                            // and is not taken as the path.
                            if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                            {
                                error = ExeOption + " needs the program's path.";
                                return null;
                            }

                            inline = args[++i];
                        }

                        // Catches an empty value given inline, as in "--exe=".
                        if (string.IsNullOrWhiteSpace(inline))
                        {
                            error = ExeOption + " needs the program's path.";
                            return null;
                        }

                        string asTyped;
                        try
                        {
                            // Surrounding spaces and double quotes are removed, and a relative
                            // path is resolved against the current directory.
                            asTyped = Path.GetFullPath(inline.Trim().Trim('"'));
                        }
                        catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
                        {
                            error = ExeOption + " " + inline + " is not a path (" + ex.Message + ").";
                            return null;
                        }

                        // The path must name an existing file. If --exe is given more than once,
                        // the last valid value is kept.
                        if (!File.Exists(asTyped))
                        {
                            error = ExeOption + " " + asTyped + ": there is no such file.";
                            return null;
                        }

                        options.Exe = asTyped;
                        continue;
                    }

                    // Options other than --exe take no value, so for example "--json=true" is
                    // refused.
                    if (inline != null)
                    {
                        error = "The option " + name + " takes no value.";
                        return null;
                    }

                    // The name has already been checked against the mode's allowed options, so one
                    // of these branches always matches. Repeating a switch does no harm.
                    if (IsFlag(name, LinesOption)) { options.Lines = true; }
                    else if (IsFlag(name, DryRunOption)) { options.DryRun = true; }
                    else if (IsFlag(name, AllowScriptsOption)) { options.AllowScripts = true; }
                    else if (IsFlag(name, KeepOldInstallsOption)) { options.KeepOldInstalls = true; }
                    else if (IsFlag(name, RemoveOldInstallsOption)) { options.RemoveOldInstalls = true; }
                    else if (IsFlag(name, JsonOption)) { options.Json = true; }
                    continue;
                }

                // From here on the argument is not an option, so it is read as the client names.
                if (options.Mode == ListFlag)
                {
                    error = ListFlag + " takes no client names (it lists every client).";
                    return null;
                }

                // "codex lm-studio" given as two arguments is refused; "codex,lm-studio" as one is
                // accepted.
                if (options.Names != null)
                {
                    error = "Give the client names as ONE comma-separated argument (\"" + options.Names + "\" and \"" + arg + "\" were both given).";
                    return null;
                }

                options.Names = arg;
            }

            if (options.Names != null)
            {
                // Checked with the same ClientRegistry.Parse that the run uses later, so what
                // passes here is exactly what will run.
                ClientRegistry.Parse(options.Names, out IReadOnlyList<string> unknown, out bool wantsOther);
                if (unknown.Count > 0)
                {
                    error = "Unknown client name(s): " + string.Join(", ", unknown) + ". Known: " +
                        string.Join(", ", ClientRegistry.All.Select(c => c.Name)) + ", " + ClientRegistry.AllName + (options.Mode == RegisterFlag ? ", " + ClientRegistry.OtherName : "") + ".";
                    return null;
                }

                if (wantsOther && options.Mode == UnregisterFlag)
                {
                    error = "\"" + ClientRegistry.OtherName + "\" connects nothing, so there is nothing to remove for it.";
                    return null;
                }

                // Without this check, an argument made only of separators or spaces, such as ",;",
                // would parse as no names and select every client.
                if (string.IsNullOrWhiteSpace(options.Names.Replace(",", "").Replace(";", "")))
                {
                    error = "The client names argument is empty.";
                    return null;
                }
            }

            // Names stays null when no names were given, which means every client.
            return options;
        }

        /// <summary>
        /// Shared by the listing and the printed results, so both JSON outputs have the same
        /// indentation and escaping.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// The comparison ignores case but does not trim, so " --json" with a leading space is not
        /// matched.
        /// </summary>
        private static bool IsFlag(string arg, string flag)
        {
            return string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Filled only by Parse. Mode holds the lower-cased mode flag, and Names holds the single
        /// names argument exactly as it was typed.
        /// </summary>
        internal sealed class Options
        {
            public string Mode { get; set; } = "";

            public string Names { get; set; }

            public string Exe { get; set; }

            public bool Lines { get; set; }

            public bool DryRun { get; set; }

            public bool AllowScripts { get; set; }

            public bool KeepOldInstalls { get; set; }

            public bool RemoveOldInstalls { get; set; }

            public bool Json { get; set; }
        }

        // The JSON keys are camelCase.
        private sealed class ListOutput
        {
            [JsonPropertyName("exePath")]
            public string ExePath { get; set; }

            [JsonPropertyName("exeInstalled")]
            public bool ExeInstalled { get; set; }

            [JsonPropertyName("installFolder")]
            public string InstallFolder { get; set; } = "";

            [JsonPropertyName("clients")]
            public List<ClientStatus> Clients { get; set; } = new List<ClientStatus>();

            [JsonPropertyName("other")]
            public OtherAssistantSettings Other { get; set; } = new OtherAssistantSettings();
        }
    }
}
