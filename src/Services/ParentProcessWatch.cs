using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace TeklaMcpServer.Services
{
    // The MCP session is this server's parent for as long as the client holds it open,
    // which makes the parent's end the signal that no more calls are coming.
    //
    // The parent is opened by the id read from a process snapshot, and that id could have
    // been reused in between, so the opened process's creation time is compared against
    // this process's own, since a process cannot have started after one of its children.
    //
    // SYNCHRONIZE is requested for the wait, and PROCESS_QUERY_LIMITED_INFORMATION for
    // reading the start time.
    internal sealed partial class ParentProcessWatch
    {
        public const string EnabledVariable = "TEKLA_MCP_WATCH_PARENT";
        private const uint Synchronize = 0x00100000;
        private const uint ProcessQueryLimitedInformation = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(IntPtr process,
            out long creation, out long exit, out long kernel, out long user);

        private ParentProcessWatch(WaitHandle gone, int? parentPid, string parentDescription, string note)
        {
            Gone = gone;
            ParentPid = parentPid;
            ParentDescription = parentDescription;
            Note = note;
        }

        // The handle that becomes signalled when the parent process ends.
        public WaitHandle Gone { get; }
        public int? ParentPid { get; }
        public string ParentDescription { get; }

        // Why nothing is being watched. Null when the parent is being watched.
        public string Note { get; }

        public bool Watching => Note == null;

        public static ParentProcessWatch Start(Action<string> log = null)
        {
            // Only false, off or 0 turn the watch off. Any other value, or no variable at all,
            // leaves it on.
            string setting = EnvVars.Get(EnabledVariable)?.Trim();
            if (setting != null
                && (setting.Equals("false", StringComparison.OrdinalIgnoreCase)
                    || setting.Equals("off", StringComparison.OrdinalIgnoreCase)
                    || setting == "0"))
            {
                return NotWatching("the parent process is not watched (" + EnabledVariable + "=" + setting + ").");
            }

            try
            {
                int childPid = Process.GetCurrentProcess().Id;
                var processes = ProcessSnapshot.Take();
                // A missing entry or a non-positive parent id means there is no parent to open.
                if (!processes.TryGetValue(childPid, out ProcessSnapshot.Entry me) || me.ParentPid <= 0)
                {
                    return NotWatching("the parent process is not watched: its process id could not be read.");
                }
                int parentPid = me.ParentPid;
                string parent = (processes.TryGetValue(parentPid, out ProcessSnapshot.Entry p) ? p.ExeName : "?")
                    + " (pid " + parentPid.ToString(CultureInfo.InvariantCulture) + ")";

                IntPtr handle = OpenProcess(Synchronize | ProcessQueryLimitedInformation, false, parentPid);
                if (handle == IntPtr.Zero)
                {
                    return NotWatching("the parent process " + parent + " is not watched: it could not be opened (error "
                        + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture)
                        + "; it may have ended already).");
                }
                // The handle is wrapped before the time checks, so every failure path below closes
                // it through Dispose.
                var gone = new ProcessHandleWait(handle);
                // Equal creation times are accepted. Only a parent that started strictly later is
                // taken to be a reused id.
                if (!TryCreationTime(handle, out long parentCreation) || !TryCreationTime(GetCurrentProcess(), out long selfCreation) || parentCreation > selfCreation)
                {
                    gone.Dispose();
                    return NotWatching("the parent process " + parent
                        + " is not watched: its start time could not be confirmed to be before this process's (its id may have been reused).");
                }
                return new ParentProcessWatch(gone, parentPid, parent, null);
            }
            catch (Exception ex)
            {
                log?.Invoke("the parent process watch failed: " + ex.Message);
                return NotWatching("the parent process is not watched: " + ex.Message);
            }
        }

        // Runs the action once when the parent process ends. Not called when nothing is watched.
        public void OnGone(Action action)
        {
            if (Watching == false)
            {
                return;
            }
            // Infinite timeout with executeOnlyOnce true: the callback runs once, only when the
            // handle signals, never on a timeout.
            ThreadPool.RegisterWaitForSingleObject(Gone, (object _, bool __) => action(), null, Timeout.Infinite, true);
        }

        private static ParentProcessWatch NotWatching(string note)
        {
            // The event is never set, so Gone never signals and waits on it never return through
            // it.
            return new ParentProcessWatch(new ManualResetEvent(false), null, "?", note);
        }

        private static bool TryCreationTime(IntPtr process, out long creation)
        {
            creation = 0;
            // GetCurrentProcess returns a pseudo-handle, so the call above needs no handle to
            // close.
            return GetProcessTimes(process, out creation, out _, out _, out _);
        }

        // A WaitHandle over the opened process handle, which the SafeWaitHandle closes
        // when it is disposed.
        private sealed class ProcessHandleWait : WaitHandle
        {
            public ProcessHandleWait(IntPtr handle)
            {
                SafeWaitHandle = new SafeWaitHandle(handle, true);
            }
        }
    }
}
