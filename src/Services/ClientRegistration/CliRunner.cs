using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>
    /// Runs a client's own command line (codex, gemini) with the same rules every time: bounded in
    /// time, the client's stdout and stderr read as they come (a pipe that is never read can fill
    /// up and hang the child), and on a timeout the whole child tree is taken down.
    ///
    /// Arguments are quoted for the CreateProcess rules, with cmd.exe's own spellings when a .cmd
    /// or .bat is our target. What cannot be quoted because it directs cmd.exe itself (a percent
    /// sign, an ampersand, a pipe) is refused before anything runs.
    /// </summary>
    public static class CliRunner
    {
        /// <summary>One run is given 60 seconds, with its input closed.</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

        /// <summary>How long the output readers are waited for once the child has ended or was
        /// killed.</summary>
        public static readonly TimeSpan OutputDrainTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Every character cmd.exe acts on before the child sees it; a script target whose path or
        /// any argument holds one is refused before anything runs.
        /// </summary>
        private static readonly char[] CmdSpecial = new[] { '%', '^', '&', '|', '<', '>', '!', '"' };

        /// <summary>The child run: a test can replace it, so no command line is run.</summary>
        internal static Func<string, IReadOnlyList<string>, TimeSpan,
            IReadOnlyDictionary<string, string>, CliResult> RunOverride { get; set; } = RunProcess;

        /// <param name="environment">Extra variables for the child (CODEX_HOME), on top of the
        /// environment every process already has (CLAUDECODE removed).</param>
        public static CliResult Run(string exe, IReadOnlyList<string> args,
            TimeSpan? timeout = null, IReadOnlyDictionary<string, string> environment = null)
        {
            // A null timeout means DefaultTimeout; a caller-supplied environment is layered on top
            // and wins over inherited values of the same name.
            return RunOverride(exe, args, timeout ?? DefaultTimeout, environment);
        }

        /// <summary>
        /// Only the extension decides, compared without case, so "SETUP.CMD" and "x.Bat" both take
        /// the cmd.exe route.
        /// </summary>
        public static bool IsCommandScript(string exe)
        {
            return exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                || exe.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For messages only, never run: an argument is quoted only when empty or holding
        /// whitespace, so ["add", "my server"] shows as: codex add "my server".
        /// </summary>
        public static string Display(string exe, IReadOnlyList<string> args)
        {
            string tail = args.Count > 0
                ? " " + string.Join(" ", args.Select(a => a.Length > 0 && !a.Any(char.IsWhiteSpace) ? a : "\"" + a + "\""))
                : "";
            // The bare name without folder or extension, so C:\tools\codex.cmd shows as "codex".
            return Path.GetFileNameWithoutExtension(exe) + tail;
        }

        /// <summary>
        /// One argument quoted so the child's GetCommandLineW and CommandLineToArgvW hand it back
        /// unchanged.
        /// </summary>
        public static string QuoteArgument(string arg)
        {
            // An empty argument must still be quoted, or it would vanish from the command line and
            // shift every later argument.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return arg;
            }

            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                // Backslashes are only counted here, since how many are written depends on what
                // follows them.
                if (c == '\\')
                {
                    backslashes++;
                }
                else
                {
                    // Worked example: a\"b becomes "a\\\"b": one backslash before a quote gives
                    // three, then the quote.
                    if (c == '"')
                    {
                        // A run of backslashes right before a quote is doubled, then the quote.
                        builder.Append('\\', backslashes * 2 + 1).Append('"');
                    }
                    else
                    {
                        // Backslashes not followed by a quote are literal to CommandLineToArgvW
                        // and are written as they were.
                        builder.Append('\\', backslashes).Append(c);
                    }

                    // The run is reset after any other character, so only backslashes directly
                    // before a quote or the end are doubled.
                    backslashes = 0;
                }
            }

            // A run at the end is doubled too, so the closing quote is not escaped.
            builder.Append('\\', backslashes * 2).Append('"');
            // Worked example: C:\My Dir\ becomes "C:\My Dir\\" so the trailing backslash does not
            // escape the closing quote.
            return builder.ToString();
        }

        private static CliResult RunProcess(string exe, IReadOnlyList<string> args, TimeSpan timeout,
            IReadOnlyDictionary<string, string> environment)
        {
            // The display form is built before any refusal, from the unquoted arguments.
            string display = Display(exe, args);
            // Each argument is quoted on its own for the child's own parser; for a script these
            // pieces sit inside cmd.exe's outer wrapping.
            string joined = string.Join(" ", args.Select(QuoteArgument));
            string fileName;
            string arguments;
            if (IsCommandScript(exe))
            {
                // cmd.exe under /s removes the first quote and the last, so the whole command is
                // wrapped once more and each quoted piece survives. cmd.exe acts on %, ^, &, |,
                // < >, ! and " before the arguments reach the child, so a path or argument
                // holding one is refused.
                if (exe.IndexOfAny(CmdSpecial) >= 0)
                {
                    // The path is checked separately from the arguments because it is placed
                    // inside the outer quotes unescaped.
                    throw new CliArgumentException(exe + " is a command script whose path holds a character cmd.exe would act on (% ^ & | < > ! or a double quote), so it was not run. Install the client's own .exe CLI, or add the entry by hand.");
                }

                // The first offending argument is named in the message, and no argument is escaped
                // instead.
                string unsafeArg = args.FirstOrDefault(a => a.IndexOfAny(CmdSpecial) >= 0);
                if (unsafeArg != null)
                {
                    throw new CliArgumentException(Path.GetFileName(exe) + " is a command script, and cmd.exe cannot be given the argument " + unsafeArg + " safely. Install the client's own .exe CLI, or add the entry by hand.");
                }

                // cmd.exe is taken from the system directory by full path, not found through PATH
                // or the working folder.
                fileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                // /d skips AutoRun commands and /s makes the stripping rule fixed; with x.cmd and
                // args a b this is: /d /s /c ""x.cmd" a b".
                arguments = "/d /s /c \"\"" + exe + "\"" + (joined.Length > 0 ? " " + joined : "") + "\"";
            }
            else
            {
                fileName = exe;
                arguments = joined;
            }

            var info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // The guard the command itself reads: inside a Claude Code session it refuses to
            // register unless this is removed first.
            info.EnvironmentVariables.Remove("CLAUDECODE");
            // Given variables overwrite inherited ones by name, so a CODEX_HOME passed here
            // replaces the one this process has.
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> pair in environment)
                {
                    info.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }

            using (var process = new Process { StartInfo = info })
            {
                var output = new StringBuilder();
                var outputSync = new object();
                process.Start();

                // Input is closed first, so a client waiting on a question does not hang.
                process.StandardInput.Close();

                // Read as the output comes, so a pipe is never left unread and the child never
                // blocks writing it.
                var readers = new[]
                {
                    StartReader(process.StandardOutput, output, outputSync),
                    StartReader(process.StandardError, output, outputSync)
                };

                // WaitForExit takes milliseconds as an int, so a very long timeout is capped at
                // int.MaxValue rather than overflowing.
                bool exited = process.WaitForExit((int)Math.Min(int.MaxValue, timeout.TotalMilliseconds));
                if (!exited)
                {
                    // All of the child's processes, from the ones it started: a process it spawned
                    // would otherwise keep the pipes open by itself.
                    KillTree(process.Id);
                    // A bounded wait after the kill so ExitCode is not read while the process is
                    // still going; the result reports -1 either way.
                    process.WaitForExit(2000);
                }

                // The readers end once the pipes close; they are waited for only so long, and
                // what was written already is what is read.
                var deadline = DateTime.UtcNow + OutputDrainTimeout;
                // Both readers share one deadline, so the total wait is at most
                // OutputDrainTimeout, not that per reader.
                foreach (Thread reader in readers)
                {
                    TimeSpan wait = deadline - DateTime.UtcNow;
                    // A negative span would throw from Join, so a spent deadline becomes a zero
                    // wait that only checks.
                    reader.Join(wait > TimeSpan.Zero ? wait : TimeSpan.Zero);
                }

                string text;
                lock (outputSync)
                {
                    // The lock matters because a reader that missed its deadline may still be
                    // appending.
                    text = output.ToString().Trim();
                }

                return new CliResult
                {
                    ExitCode = exited ? process.ExitCode : -1,
                    Output = text,
                    TimedOut = !exited,
                    Display = display
                };
            }
        }

        /// <summary>
        /// A background thread does not keep the process alive if a reader is still blocked on a
        /// pipe held open by a grandchild.
        /// </summary>
        private static Thread StartReader(StreamReader reader, StringBuilder output, object sync)
        {
            var thread = new Thread(() => ReadAll(reader, output, sync)) { IsBackground = true, Name = "CliRunner output" };
            thread.Start();
            return thread;
        }

        private static void ReadAll(StreamReader reader, StringBuilder output, object sync)
        {
            try
            {
                string line;
                // stdout and stderr are appended line by line into one buffer, so their order
                // follows arrival, not the source.
                while ((line = reader.ReadLine()) != null)
                {
                    lock (sync)
                    {
                        output.AppendLine(line);
                    }
                }
            }
            catch (Exception)
            {
                // Stopped early: what was read already is kept.
            }
        }

        /// <summary>
        /// The whole child tree stopped by id with taskkill: we started it, we own the tree.
        /// </summary>
        private static void KillTree(int pid)
        {
            try
            {
                // /T takes the child's descendants too, and /F forces them.
                var info = new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                    $"/PID {pid} /T /F") { UseShellExecute = false, CreateNoWindow = true };
                using (Process killer = Process.Start(info))
                {
                    // Process.Start can return null, hence the conditional; taskkill itself is
                    // given five seconds.
                    killer?.WaitForExit(5000);
                }
            }
            catch (Exception ex) when (IsKillFailure(ex))
            {
                // Already gone is the goal.
            }
        }

        /// <summary>
        /// The failures the kill attempt legitimately produces; nothing else (an
        /// OutOfMemoryException, say) is swallowed.
        /// </summary>
        private static bool IsKillFailure(Exception ex)
        {
            // InvalidOperationException and Win32Exception are the two failures a failed start of
            // taskkill produces.
            return ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception;
        }
    }

    /// <summary>A caller's error, raised before anything runs.</summary>
    public sealed class CliArgumentException : Exception
    {
        /// <summary>
        /// Raised before any process starts, so a caller can tell a refused command line from a
        /// failed run.
        /// </summary>
        public CliArgumentException(string message) : base(message) { }
    }
}
