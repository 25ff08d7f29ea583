using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Where this server process stands relative to the local Tekla Structures processes: sessions,
    /// running versions and the Tekla library this server loaded.
    /// </summary>
    internal static class TeklaProcessDiagnostics
    {
        /// <summary>The session this server process is in, or -1 if it cannot be read.</summary>
        public static int CurrentSessionId
        {
            // -1 stands for "unreadable" and is never a real session id, so callers can compare it
            // with a process's session without a separate flag.
            get { return TryGetSessionId(CurrentProcessId, out int session) ? session : -1; }
        }

        /// <summary>
        /// Lists the local Tekla processes with pid and session; a listing failure is reported as text.
        /// </summary>
        public static string DescribeLocalTeklaProcesses()
        {
            try
            {
                int self = CurrentProcessId;
                // The server's own process is left out, so it is not listed even when its name
                // contains "Tekla". The name check is case-insensitive and also catches helper
                // processes whose names contain "Tekla".
                List<string> teklaProcesses = Process.GetProcesses()
                    .Where(p => p.Id != self && p.ProcessName.IndexOf("Tekla", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(DescribeProcess)
                    .ToList();
                return teklaProcesses.Count == 0 ? "none found on this machine" : string.Join(", ", teklaProcesses);
            }
            catch (Exception ex)
            {
                // The listing is only diagnostic text, so a failure goes into the text instead of
                // being thrown to the caller.
                return "<could not enumerate local processes: " + ex.Message + ">";
            }
        }

        /// <summary>
        /// The installed Tekla Structures versions (running processes and the bound bin folder) and
        /// the Tekla.Structures.Model.dll version this server loaded.
        /// </summary>
        public static string DescribeVersionInfo()
        {
            string installed;
            try
            {
                // The two halves are read in separate try blocks so that a failure in one still
                // lets the other be reported.
                IReadOnlyList<RunningTekla> running = TeklaVersionBinding.ReadRunningTekla(null);
                installed = DescribeInstalledVersion(running, TeklaVersionBinding.Bound.BinPath,
                    TeklaVersionBinding.BinFolderVersion(TeklaVersionBinding.Bound.BinPath));
            }
            catch (Exception ex)
            {
                installed = "<could not read the Tekla Structures version from its files: " + DescribeException(ex) + ">";
            }

            string library;
            try
            {
                library = GetReferencedVersion();
            }
            catch (Exception ex)
            {
                library = "<could not read referenced Tekla.Structures.Model.dll version: " + DescribeException(ex) + ">";
            }

            return "installed Tekla Structures: " + installed +
                "; server built against Tekla.Structures.Model.dll: " + library;
        }

        /// <summary>What the installed Tekla Structures is, from running processes and binary files.</summary>
        internal static string DescribeInstalledVersion(IReadOnlyList<RunningTekla> running, string binPath, string binVersion)
        {
            List<string> parts = new List<string>();
            // Each running process is listed as, for example, "2026.0 (pid 4120, this session)",
            // or "session 2" when it is in another session.
            if (running.Count > 0)
            {
                // A process whose version is unreadable is still listed, with pid and session.
                parts.Add("running TeklaStructures.exe " + string.Join(", ", running.Select(r =>
                    (r.Version ?? "version unreadable") + " (pid " + r.Pid.ToString(CultureInfo.InvariantCulture) + ", " +
                    (r.SameSession ? "this session" : "session " + r.SessionId.ToString(CultureInfo.InvariantCulture)) + ")")));
            }
            else
            {
                parts.Add("TeklaStructures.exe is not running");
            }
            // The bin folder version is only shown when a bin path is set; a set path with no
            // readable exe shows "not found".
            if (!string.IsNullOrWhiteSpace(binPath))
            {
                parts.Add("teklaBinPath TeklaStructures.exe " + (binVersion ?? "not found"));
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Version and informational version of the Tekla.Structures.Model.dll this server loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetReferencedVersion()
        {
            Assembly model = typeof(Tekla.Structures.Model.Model).Assembly;
            string informational = model.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return model.GetName().Version + " (informational version " + (informational ?? "<unknown>") + ")";
        }

        /// <summary>Every level of an exception, not just the outermost message.</summary>
        private static string DescribeException(Exception ex)
        {
            List<string> levels = new List<string>();
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                levels.Add(current.GetType().FullName + ": " + current.Message);
            }

            return string.Join(" ---> ", levels);
        }

        // This process's own id, read once.
        private static readonly int CurrentProcessId = Process.GetCurrentProcess().Id;

        private static string DescribeProcess(Process process)
        {
            string session = TryGetSessionId(process.Id, out int id) ? id.ToString() : "unknown";
            return string.Format("{0} (pid {1}, session {2})", process.ProcessName, process.Id, session);
        }

        private static bool TryGetSessionId(int processId, out int sessionId)
        {
            try
            {
                // GetProcessById throws when the process has already exited or cannot be opened,
                // so a process that ends between the listing and this call reads as session
                // "unknown".
                using (Process process = Process.GetProcessById(processId))
                {
                    sessionId = process.SessionId;
                    return true;
                }
            }
            catch
            {
                sessionId = -1;
                return false;
            }
        }
    }

    /// <summary>
    /// Records how Tekla's assemblies were set up at startup and turns failures of Tekla calls into
    /// messages that name the likely cause.
    /// </summary>
    public static class TeklaRuntimeDiagnostics
    {
        public static string TeklaBinPath { get; private set; }
        public static bool TeklaBinPathValid { get; private set; }
        public static string BaseAssemblyPatch { get; private set; }
        public static string PatchedBaseAssemblyPath { get; private set; }

        public static void Record(
            string teklaBinPath,
            bool teklaBinPathValid,
            string baseAssemblyPatch,
            string patchedBaseAssemblyPath = null)
        {
            TeklaBinPath = teklaBinPath;
            TeklaBinPathValid = teklaBinPathValid;
            BaseAssemblyPatch = baseAssemblyPatch;
            PatchedBaseAssemblyPath = patchedBaseAssemblyPath;
        }

        /// <summary>
        /// True when the exception (anywhere in its chain) is a failure to load a Tekla or Trimble
        /// assembly.
        /// </summary>
        public static bool IsAssemblyLoadFailure(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                // These three exception types are the load failures checked for. Any of them is
                // only counted when it names a Tekla or Trimble assembly, so a missing non-Tekla
                // file is not reported as a Tekla setup problem.
                bool missing = current is System.IO.FileNotFoundException
                    || current is System.IO.FileLoadException
                    || current is BadImageFormatException;

                if (missing && NamesTeklaAssembly(current))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the first stack frame outside the framework assemblies belongs to a Tekla or
        /// Trimble assembly. Unreadable frames count as not Tekla.
        /// </summary>
        public static bool IsThrownByTekla(Exception ex)
        {
            try
            {
                StackTrace trace = new StackTrace(ex, false);
                StackFrame[] frames = trace.GetFrames();
                if (frames == null)
                {
                    return false;
                }

                foreach (StackFrame frame in frames)
                {
                    Type declaring = frame.GetMethod()?.DeclaringType;
                    string assembly = declaring?.Assembly.GetName().Name;
                    // Frames from the framework and frames with no readable declaring type are
                    // skipped, so the decision rests on the first frame from some other assembly,
                    // which may be this server's own.
                    if (string.IsNullOrEmpty(assembly) || assembly == "mscorlib" || assembly == "netstandard"
                        || assembly == "System" || assembly.StartsWith("System.", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    return assembly.StartsWith("Tekla.", StringComparison.OrdinalIgnoreCase)
                        || assembly.StartsWith("Trimble.", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        private static bool NamesTeklaAssembly(Exception ex)
        {
            // The file name is preferred over the message. If every source is null, an empty
            // string is used and the check returns false.
            string subject =
                (ex as System.IO.FileNotFoundException)?.FileName
                ?? (ex as System.IO.FileLoadException)?.FileName
                ?? (ex as BadImageFormatException)?.FileName
                ?? ex.Message
                ?? string.Empty;

            return subject.IndexOf("Tekla.", StringComparison.OrdinalIgnoreCase) >= 0
                || subject.IndexOf("Trimble.", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when the exception chain holds a type initialisation failure of a DelegateProxy type,
        /// which is how a failed connection to Tekla's settings channel shows up.
        /// </summary>
        public static bool IsSettingsChannelFailure(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is TypeInitializationException typeInit
                    && (typeInit.TypeName ?? string.Empty).IndexOf("DelegateProxy", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The wording used when a Tekla action fails. A stale remote object is reported first; a
        /// settings-channel failure is diagnosed for a version mismatch, then a restart is requested.
        /// </summary>
        public static string Message(Exception ex)
        {
            if (IsStaleRemoteObject(ex))
            {
                Exception unwrapped = Unwrap(ex);
                // A stale connection is checked first because it breaks every call until the
                // connection is remade, whatever the later checks would say.
                return unwrapped.Message + " " + InstanceGuard.OnStaleConnection(
                    "a Tekla call failed: " + unwrapped.GetType().Name);
            }

            if (IsSettingsChannelFailure(ex))
            {
                TeklaSelfRestart.Diagnosis diagnosis = TeklaSelfRestart.Diagnose(ex, null, true);
                VersionVerdict verdict = diagnosis?.Verdict;
                // A version mismatch is reported instead of a restart, since restarting cannot
                // cure a mismatch.
                if (verdict != null && verdict.IsMismatch && diagnosis.Message != null)
                {
                    return diagnosis.Message;
                }

                // When no restart was started, the code falls through to the text below, which
                // asks the user to restart.
                if (TeklaSelfRestart.IsRestarting(TeklaSelfRestart.RequestSettingsChannelRestart(TeklaAdvancedOptions.Explain(ex))))
                {
                    return "Tekla's settings connection could not be opened by this server process (" +
                        TeklaAdvancedOptions.Explain(ex) + "), and Tekla keeps that failure until the process " +
                        "ends, so this call failed (model reads still work). The server is restarting itself to " +
                        "reconnect Tekla's settings channel; repeat the call in a few seconds.";
                }
            }

            return SettingsOrPlainMessage(ex);
        }

        /// <summary>
        /// True when the call could not reach the remote object its connection names, so every call
        /// through that connection fails until the connection is remade.
        /// </summary>
        public static bool IsStaleRemoteObject(Exception ex)
        {
            // The reports this server synthesises itself are not failures from Tekla.
            if (IsOwnStaleReport(ex))
            {
                return false;
            }

            // The walk is limited to 32 exceptions, so a very large aggregate tree or a looped
            // chain cannot keep it going without end.
            const int MaxVisited = 32;
            int visited = 0;
            Stack<Exception> pending = new Stack<Exception>();
            if (ex != null) pending.Push(ex);

            while (pending.Count > 0 && visited++ < MaxVisited)
            {
                Exception current = pending.Pop();

                if ((current.Message ?? string.Empty).IndexOf("Cannot find remote object", StringComparison.OrdinalIgnoreCase) >= 0
                    || (SafeStackTrace(current) ?? string.Empty).IndexOf("RemotingServer.GetRemotingHost", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }

                if (current is AggregateException aggregate)
                {
                    // Descend every inner exception of an aggregate.
                    foreach (Exception inner in aggregate.InnerExceptions)
                    {
                        pending.Push(inner);
                    }
                }
                else if (current.InnerException != null)
                {
                    pending.Push(current.InnerException);
                }
            }
            return false;
        }

        /// <summary>
        /// True when an exception of the chain is one of the reports this server synthesises itself
        /// rather than a failure from Tekla.
        /// </summary>
        private static bool IsOwnStaleReport(Exception ex)
        {
            Exception current = ex;
            const int MaxHops = 32;
            for (int hop = 0; current != null && hop < MaxHops; hop++)
            {
                if (current is InstanceRefusedException
                    || (current.Message ?? string.Empty).IndexOf(
                        "Tekla Structures was restarted after this server connected to it: the remote object this server's connection used no longer exists, so no call through this connection works.",
                        StringComparison.Ordinal) >= 0)
                {
                    return true;
                }

                // Only an aggregate with exactly one inner exception is followed. An aggregate
                // with several inner exceptions falls through to its InnerException, which is the
                // first of them.
                if (current is AggregateException aggregate && aggregate.InnerExceptions is ReadOnlyCollection<Exception> inners && inners.Count == 1)
                {
                    current = inners[0];
                    continue;
                }

                current = current.InnerException;
            }

            return false;
        }

        /// <summary>
        /// The exception once transparent wrappers are peeled: an aggregate with exactly one inner
        /// exception or a TargetInvocationException. A multi-inner aggregate is returned as itself.
        /// </summary>
        public static Exception Unwrap(Exception ex)
        {
            Exception current = ex;
            // The 16-hop limit ends the loop even on a looped chain. After 16 hops the exception
            // reached so far is returned.
            for (int hop = 0; hop < 16; hop++)
            {
                if (current is System.Reflection.TargetInvocationException && current.InnerException != null)
                {
                    current = current.InnerException;
                    continue;
                }

                if (current is AggregateException aggregate && aggregate.InnerExceptions is ReadOnlyCollection<Exception> inners && inners.Count == 1)
                {
                    current = aggregate.InnerExceptions[0];
                    continue;
                }

                break;
            }

            return current;
        }

        private static string SafeStackTrace(Exception e)
        {
            try { return e.StackTrace; }
            catch (Exception) { return null; }
        }

        private static string SettingsOrPlainMessage(Exception ex)
        {
            if (IsSettingsChannelFailure(ex))
            {
                return "Tekla's settings connection could not be opened by this server process (" +
                    TeklaAdvancedOptions.Explain(ex) + "), and Tekla keeps that failure until the process " +
                    "ends, so this call and every later one that needs it (advanced options, plate inserts) " +
                    "fail here while model reads still work. This server started before Tekla Structures, or " +
                    "Tekla was closed when the server first used it: with Tekla Structures running, restart " +
                    "the server (Restart servers in the monitor, or restart the MCP client).";
            }

            return Unwrap(ex).Message;
        }

        public static string Describe(Exception ex)
        {
            string originalMessage = "Original error: " + ex.Message;

            // When TeklaBinPathValid is false, the message points to setup of the path. The check
            // reads the values stored by Record, so it relies on Record having been called at
            // startup.
            if (!TeklaBinPathValid)
            {
                return "Tekla's assemblies could not be loaded: teklaBinPath is not set or does not exist, and " +
                    "no Tekla Structures 2026 installation was detected when the server started. The simplest fix: " +
                    "start Tekla Structures, then restart the server (or the MCP client), which detects the running " +
                    "installation. Otherwise set teklaBinPath to the Tekla Structures 'bin' folder ON THIS MACHINE " +
                    "(Task Manager > right-click TeklaStructures.exe > Open file location) in config.json next to " +
                    "MibeTia.exe or in " + TeklaMcpServer.Config.ServerPaths.ConfigFile + ", in the plugin's " +
                    "settings, or in the OBDEDOR_TEKLA_BIN_PATH (or TEKLA_MCP_TEKLA_BIN_PATH) environment variable. " +
                    originalMessage;
            }

            return "Tekla's assemblies could not be loaded even though teklaBinPath ('" + TeklaBinPath + "') exists. " +
                "That folder must be the Tekla Structures 'bin' folder itself and contain Tekla.Structures.Model.dll, " +
                "Tekla.Structures.Drawing.dll and Trimble.Remoting.dll. Base assembly patch at startup: " +
                (BaseAssemblyPatch ?? "<not recorded>") + PatchFailureNote() + ". " + originalMessage;
        }

        private static string PatchFailureNote()
        {
            // Any recorded patch result that does not start with "loaded", including none being
            // recorded, adds the warning.
            return BaseAssemblyPatch != null && BaseAssemblyPatch.StartsWith("loaded", StringComparison.OrdinalIgnoreCase)
                ? ""
                : " (WARNING: the patched base Tekla.Structures.dll was NOT loaded, which by itself prevents connecting to Tekla)";
        }
    }
}
