using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// <para>What a Tekla instance is listening as, asked of the instance itself.</para>
    /// <para>
    /// A channel's remoting host answers whether the host is alive; this answers what a live host actually
    /// opens. They are independent: a host can be running while Tekla has no model open on it. The call is
    /// done in a child process (<see cref="Program" />'s hidden switch with <c>--probe-instance</c>), because
    /// a connect to a channel can hang, and the MCP server must not be left blocked on it.
    /// </para>
    /// </summary>
    public static class InstanceProbe
    {
        static public readonly TimeSpan ChildTimeout = TimeSpan.FromSeconds(10);
        static private readonly TimeSpan OutputDrain = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Command-line switch that makes the program run as a one-shot probe child instead of a server:
        /// it connects to one instance's channel, prints one JSON line and exits
        /// (<see cref="Program" /> and <see cref="InstanceProbeChild.Run" />).
        /// </summary>
        public const string ChildFlag = "--probe-instance=";

        /// <summary>
        /// Command-line switch that makes the program list the instances in this Windows session, say where
        /// the read failed, and (with <c>=verify</c>) confirm each one's model. A test hook can replace the
        /// list (<see cref="TeklaInstances" />), and this then prints that.
        /// </summary>
        public const string ListFlag = "--probe-instances";

        /// <summary>
        /// Probes every bindable instance, at once: launching Tekla costs far longer than a connect, so the
        /// listing does not serialise that.
        /// </summary>
        static public void VerifyAll(IReadOnlyList<TeklaInstance> instances, string binPath)
        {
            // Only bindable instances are probed; the rest get a "not probed" reason so the verify
            // column is never blank.
            List<TeklaInstance> candidates = instances.Where(i => i.Bindable).ToList();
            DateTime now = DateTime.UtcNow;
            foreach (TeklaInstance instance in instances.Where(i => !i.Bindable))
            {
                // WhyNotBindable can return null even for a non-bindable instance, so the fallback
                // text covers that case.
                string reason = InstanceSelector.WhyNotBindable(instance, instances, now)?.Item2;
                instance.VerifyError = "not probed: " + (reason ?? "it cannot be bound");
            }
            // Each probe runs on its own pool task, so N instances take about one probe's time
            // rather than N of them.
            Task[] probes = candidates.Select(i => Task.Run(() => Verify(i, binPath))).ToArray();
            try
            {
                // lint-allow-try-catch A connect can hang the same way a launch does; the listing must not outlive the process that asked.
                Task.WaitAll(probes, ChildTimeout + TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
                // The individual probes already wrote their own error, so there is nothing more to report.
            }
        }

        /// <summary>
        /// Runs one probe: this program's own binary, with the hidden switch, its channel in the environment,
        /// stdin closed and the monitor knobs pinned off (the child never lets the server monitor start).
        /// </summary>
        static public void Verify(TeklaInstance instance, string binPath)
        {
            try
            {
                string program = ProgramNames.CurrentExePath;
                if (program == null || instance.ChannelSession == null || instance.ChannelVersion == null)
                {
                    instance.VerifyError = "nothing to probe (no channel)";
                    return;
                }
                // The hand-off carries the host pid and start time as well as the channel, so the
                // child can tell whether the pid now belongs to a different process.
                var handOff = new BoundChannelHandOff
                {
                    Session = instance.ChannelSession,
                    Version = instance.ChannelVersion,
                    Product = instance.ProductName,
                    BinPath = binPath ?? instance.BinFolder,
                    HostPid = instance.Pid,
                    HostStartUtc = instance.ProcessStartUtc,
                };
                var startInfo = new ProcessStartInfo
                {
                    FileName = program,
                    Arguments = ChildFlag + "\"" + instance.ChannelSession + ":" + instance.ChannelVersion + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                EnvVars.Set(startInfo.EnvironmentVariables, "TEKLA_MCP_BOUND_CHANNEL", handOff.ToJson());
                // The monitor and shortcut settings are pinned off, and the relay pid is cleared,
                // so a probe child never starts or joins server-side monitoring it inherits from
                // the parent's environment.
                EnvVars.Set(startInfo.EnvironmentVariables, "TEKLA_MCP_MONITOR_OPEN", "false");
                EnvVars.Set(startInfo.EnvironmentVariables, "TEKLA_MCP_MONITOR_SHORTCUT", "false");
                EnvVars.Set(startInfo.EnvironmentVariables, "TEKLA_MCP_RELAY_PID", null);
                using (var process = new Process { StartInfo = startInfo })
                {
                    var output = new StringBuilder();
                    var outputClosed = new TaskCompletionSource<bool>();
                    process.OutputDataReceived += (_, e) =>
                    {
                        // A null Data is the end-of-stream signal, which lets the drain wait below
                        // finish early.
                        if (e.Data == null)
                        {
                            outputClosed.TrySetResult(true);
                        }
                        else
                        {
                            // The output handler runs on a pool thread, so the builder is locked
                            // both here and when it is read.
                            lock (output)
                                output.AppendLine(e.Data);
                        }
                    };
                    // Stderr is read and thrown away so a full stderr pipe cannot block the child.
                    process.ErrorDataReceived += (_, __) => { };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    try { process.StandardInput.Close(); } catch (Exception) { } // lint-allow-try-catch EOF may arrive first or the process exit closed the pipe.
                    // A child still running after ChildTimeout is killed and reported as no
                    // answer, so a hung connect never holds this task.
                    if (!process.WaitForExit((int)ChildTimeout.TotalMilliseconds))
                    {
                        try { process.Kill(); } catch (Exception) { } // lint-allow-try-catch The process may have exited in the meantime.
                        instance.VerifyError = "no answer within " + ChildTimeout.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s (Tekla busy, or no model open)";
                        return;
                    }
                    // WaitForExit(int) can return before the asynchronous reader has delivered the
                    // last lines; waiting up to 2 s for the end-of-stream signal avoids parsing
                    // partial output.
                    outputClosed.Task.Wait(OutputDrain);
                    string text;
                    lock (output)
                    {
                        text = output.ToString();
                    }
                    // Only the last line that starts with "{" is taken, because Tekla or runtime
                    // messages may also land on stdout before the JSON answer.
                    string line = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault(l => l.TrimStart().StartsWith("{", StringComparison.Ordinal));
                    if (line == null)
                    {
                        instance.VerifyError = "the probe ended with code " + process.ExitCode.ToString(CultureInfo.InvariantCulture) + " and no answer";
                        return;
                    }
                    using (JsonDocument document = JsonDocument.Parse(line))
                    {
                        JsonElement root = document.RootElement;
                        // Returns null for a missing or non-string property, so a JSON null or a
                        // number never becomes text.
                        string Str(string name)
                        {
                            if (root.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String)
                                return element.GetString();
                            return null;
                        }

                        // Only a literal JSON true counts as connected; a missing or false value
                        // falls through to the error branch.
                        if (root.TryGetProperty("connected", out JsonElement connected) && connected.ValueKind == JsonValueKind.True)
                        {
                            instance.VerifiedModelName = TeklaInstances.NormalizeModelName(Str("modelName"));
                            instance.VerifiedModelPath = Str("modelPath");
                            // A successful connect is still rejected when the channel was matched
                            // by elimination and reaches another model than the window title
                            // shows.
                            string mismatch = EliminationMismatch(instance, instance.VerifiedModelPath);
                            if (mismatch != null)
                            {
                                // The channel reaches a different model than the process's window title says it has.
                                instance.VerifiedModelName = null;
                                instance.VerifiedModelPath = null;
                                instance.VerifyError = mismatch;
                            }
                        }
                        else
                        {
                            instance.VerifyError = Str("error") ?? "not connected (no model open, or the channel did not answer)";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A JSON parse failure or a process start failure ends up here as the type name
                // and message.
                instance.VerifyError = ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// The refusal text when the channel (matched by elimination) reaches a model other than the one the
        /// process's window title shows, so the match is suspect. A null result is a full agreement (or
        /// nothing to compare): the elimination is then sound enough to serve.
        /// </summary>
        static public string EliminationMismatch(TeklaInstance instance, string verifiedPath)
        {
            // Null (accept) unless the match was by elimination and both paths are known; with
            // either path blank there is nothing to compare.
            if (instance.HostMatchedBy != "elimination" || string.IsNullOrWhiteSpace(verifiedPath) || string.IsNullOrWhiteSpace(instance.ModelPath))
                return null;
            // The title path only counts as firm evidence when ModelPathConfirmed is true; that
            // flag is passed through to the comparison.
            return !EliminationModelCheck.Differs(instance.VerifiedModelName, verifiedPath, instance.ModelName, instance.ModelPath, instance.ModelPathConfirmed == true)
                ? null
                : "the channel " + instance.ChannelSession + " reaches model " + verifiedPath + " but the process's window title shows " + instance.ModelPath + ", so the match by elimination is wrong (the channel's host cannot be read; choose with session:" + instance.ChannelSession + " or pid)";
        }

        /// <summary>The listing of <see cref="ListFlag" /> (see it), and its exit code.</summary>
        static public int RunListing(string argument, string binPath)
        {
            // Any argument ending in "=verify" (case ignored) turns on probing, for example
            // "--probe-instances=verify".
            bool verify = argument.EndsWith("=verify", StringComparison.OrdinalIgnoreCase);
            var lines = new List<string>();
            void Say(string text)
            {
                lines.Add(text);
                Console.Error.WriteLine(text);
            }

            // Verification has to finish before printing, because the verify line reads
            // VerifyError and VerifiedModel* that VerifyAll sets.
            InstanceSnapshot snapshot = TeklaInstances.Read(true, null);
            if (verify)
                VerifyAll(snapshot.Instances, binPath);

            Say("Tekla Structures instances in this Windows session" + (snapshot.FromTestHook ? " (TEST HOOK TEKLA_MCP_TEST_INSTANCES)" : "")
                + (snapshot.Error != null ? "; discovery error: " + snapshot.Error : "") + ":");
            if (snapshot.Instances.Count == 0)
                Say("  none.");
            foreach (TeklaInstance instance in snapshot.Instances)
            {
                Say("  " + instance.Describe());
                Say("    process: start " + Iso(instance.ProcessStartUtc) + ", Windows session " + (instance.WindowsSession?.ToString(CultureInfo.InvariantCulture) ?? "?") + ", exe " + (instance.ExePath ?? "?") + " " + instance.ExeVersion);
                Say("    channel: " + (instance.Channel ?? "none") + (instance.PidSuffixed ? " (pid-suffixed)" : "") + (instance.HostUnknown ? " (host unread)" : "") + (instance.MixedFamilies ? " MIXED FAMILIES" : ""));
                (string, string)? whyNot = InstanceSelector.WhyNotBindable(instance, snapshot.Instances, DateTime.UtcNow);
                Say("    matched to the process by: " + (instance.HostMatchedBy ?? (instance.Pid is null ? "no process matched" : "-"))
                    + "; host read failure: " + (instance.HostReadFailure ?? "-")
                    + "; Trimble.Remoting: " + (instance.RemotingVersion ?? "?")
                    + (whyNot.HasValue ? "; cannot be bound: " + whyNot.Value.Item2 : ""));
                foreach (FamilyChannel f in instance.Families ?? new List<FamilyChannel>())
                {
                    Say("      " + f.ChannelName + " host " + (f.HostPid?.ToString(CultureInfo.InvariantCulture) ?? "?") + " started " + Iso(f.HostStartUtc));
                    // The host is read again for each family channel, so the listing shows the
                    // current read rather than the cached one.
                    HostRead host = TeklaInstances.ReadHostDetailed(f.ChannelName, true);
                    Say("        $P: " + (host.Pid.HasValue ? "host pid " + host.Pid.Value.ToString(CultureInfo.InvariantCulture) : "no host: " + (host.Failure ?? f.HostReadFailure ?? "?")));
                    if (!string.IsNullOrEmpty(host.Detail))
                        Say("        $P layout: " + host.Detail);
                }
                Say("    title: " + (instance.WindowTitle ?? "-") + " -> model " + (instance.ModelName ?? "?") + " at " + (instance.ModelPath ?? "?"));
                if (verify)
                    Say("    verify: " + (instance.VerifyError ?? "model " + instance.VerifiedModelName + " at " + instance.VerifiedModelPath));
                IReadOnlyList<int> bound = instance.BoundByServers;
                if (bound != null && bound.Count > 0)
                    Say("    bound servers: " + string.Join(", ", bound));
            }
            string hostSummary = TeklaInstances.HostReadSummary(snapshot.Instances);
            if (hostSummary != null)
                Say(hostSummary);

            Say("Tekla-named kernel objects in this Windows session's namespace (a \"$P\" that is not a Section, or is missing, explains an unread host):");
            // With the test hook the kernel-object list is skipped, since the hooked instances
            // have no real objects behind them.
            List<string> objects = snapshot.FromTestHook ? new List<string>() : TeklaChannelDiscovery.TeklaObjectsWithTypes();
            if (objects.Count == 0)
                Say("  none listed" + (snapshot.FromTestHook ? " (test hook)." : "."));
            foreach (string name in objects)
                Say("  " + name);

            // Only the instance list is passed in, which reproduces what a fresh server with
            // teklaInstance=auto would choose.
            InstanceChoice choice = InstanceSelector.Choose(new InstanceSelector.ChooseInputs { Instances = snapshot.Instances });
            Say("A server started now with teklaInstance=auto binds to " + (choice.Instance?.Describe() ?? "no instance") + ": " + choice.Reason + ".");
            Say("Full JSON: " + JsonSerializer.Serialize(snapshot.Instances, TeklaInstances.Json));

            // The file name uses local time to the second, so two runs in the same second share a
            // name.
            string report = ServerPaths.ProbeFile("instances-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
            try
            {
                File.WriteAllLines(report, lines);
                Console.Error.WriteLine("Report: " + report);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("The report could not be written: " + ex.Message);
            }
            // The exit code is always 0; discovery errors and a failed write only show up in the
            // text.
            return 0;
        }

        /// <summary>
        /// The Z suffix is written literally without converting, so the value must already be in
        /// UTC.
        /// </summary>
        static private string Iso(DateTime? value) => value?.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) ?? "?";
    }

    /// <summary>
    /// The child side of <see cref="InstanceProbe" /> (<c>--probe-instance=SESSION:VERSION</c>): loads the
    /// Tekla assembly and asks what is open, prints one JSON line, and exits with a code. The Tekla call is
    /// kept in a method of its own so the Tekla assembly is loaded only when it runs.
    /// </summary>
    internal static class InstanceProbeChild
    {
        static public int Run(string session, string version)
        {
            // The child's own pid is echoed back so the parent can tell the answer came from this
            // process.
            var result = new Dictionary<string, object>
            {
                ["session"] = session,
                ["version"] = version,
                ["pid"] = Process.GetCurrentProcess().Id,
            };
            int exitCode;
            try
            {
                (bool connected, string modelName, string modelPath) = Read();
                result["connected"] = connected;
                result["modelName"] = modelName;
                result["modelPath"] = modelPath;
                // Exit codes: 0 connected, 3 reached but not connected, 1 the Tekla call threw.
                exitCode = connected ? 0 : 3;
            }
            catch (Exception ex)
            {
                result["connected"] = false;
                result["error"] = ex.GetType().Name + ": " + ex.Message;
                exitCode = 1;
            }
            try
            {
                // Raw UTF-8 bytes are written straight to the stdout stream, which bypasses
                // Console.Out's encoding; the parent decodes stdout as UTF-8.
                byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(result) + "\n");
                using (Stream output = Console.OpenStandardOutput())
                {
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush();
                }
            }
            catch (Exception)
            {
                // A closed pipe only leaves the parent without an answer.
            }
            try { Console.Error.Flush(); } catch { }
            // The process ends through NativeExit after flushing, so threads left behind by the
            // Tekla assembly cannot keep it alive; the return below only satisfies the signature.
            NativeExit.TerminateSelf(exitCode);
            return exitCode;
        }

        /// <summary>
        /// NoInlining keeps the Tekla types out of Run, so a missing Tekla assembly fails inside
        /// Read's call and is caught as an error instead of failing Run itself.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static private (bool connected, string modelName, string modelPath) Read()
        {
            var model = new Tekla.Structures.Model.Model();
            // GetConnectionStatus can block, so it is bounded at 8 s, which is within the parent's
            // 10 s kill.
            System.Threading.Tasks.Task<bool> connecting = System.Threading.Tasks.Task.Run(() => model.GetConnectionStatus());
            // A connect that times out or returns false reports not connected with no model.
            if (!connecting.Wait(System.TimeSpan.FromSeconds(8)) || !connecting.Result)
                return (false, null, null);
            Tekla.Structures.Model.ModelInfo info = model.GetInfo();
            return (true, info?.ModelName, info?.ModelPath);
        }
    }
}
