using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>The capped output of one run, kept in memory and mirrored to a file when a path is given.</summary>
    internal sealed class ScriptOutput : IDisposable
    {
        private readonly int _max;
        private readonly StringBuilder _text;
        private readonly object _lock;
        private StreamWriter _file;

        public ScriptOutput(int maxChars, string filePath)
        {
            _max = maxChars;
            _text = new StringBuilder();
            _lock = new object();
            _file = OpenFile(filePath);
        }

        /// <summary>True once the cap dropped anything.</summary>
        public bool Truncated { get; private set; }

        public string Text
        {
            get { lock (_lock) return _text.ToString(); }
        }

        public void Append(string text)
        {
            lock (_lock)
            {
                // Room is counted in chars, not bytes; with a cap of 10 and 8 already held,
                // appending "hello" keeps "he" and sets Truncated.
                int room = _max - _text.Length;
                // Once the cap is reached every later call only marks the output truncated, so the
                // file never grows past the in-memory text.
                if (room <= 0)
                {
                    Truncated = true;
                    return;
                }
                string part = text.Length <= room ? text : text.Substring(0, room);
                Truncated |= part.Length < text.Length;
                _text.Append(part);
                // A failing file write drops the mirror for the rest of the run but keeps the
                // in-memory text growing up to the cap.
                try { if (_file != null) _file.Write(part); } catch (Exception) { _file = null; }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                try { if (_file != null) _file.Dispose(); } catch (Exception) { }
                _file = null;
            }
        }

        /// <summary>
        /// A null or empty path, or a file that cannot be opened, means no mirror; the run still
        /// keeps its output in memory.
        /// </summary>
        private static StreamWriter OpenFile(string path)
        {
            if (String.IsNullOrEmpty(path)) return null;
            try
            {
                var stream = new StreamWriter(path, false, new UTF8Encoding(false));
                // Each write is flushed at once, so the file holds the output so far even if the
                // process exits without disposing it.
                stream.AutoFlush = true;
                return stream;
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>One script run inside the host: its output, its result file, its deadline and the watch
    /// on the server process that started it.</summary>
    internal sealed class HostSession : IDisposable
    {
        private readonly bool _watchdog;
        private int _completed;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly ManualResetEventSlim _scriptDone = new ManualResetEventSlim(false);
        private Func<string> _planeRestore;

        public HostSession(ScriptHostRequest request, bool offline, bool watchdog)
        {
            Request = request;
            Offline = offline;
            _watchdog = watchdog;
            // The cap is at least 1 char, so a zero or negative MaxOutputChars still yields a
            // usable buffer.
            Output = new ScriptOutput(Math.Max(1, request.MaxOutputChars), request.OutputPath);
        }

        public ScriptHostRequest Request { get; }
        public bool Offline { get; }
        public CancellationToken Token { get { return _cancellation.Token; } }
        public ScriptOutput Output { get; }
        public ScriptHostResult Result { get; } = new ScriptHostResult();
        public Stopwatch Total { get; } = Stopwatch.StartNew();

        /// <summary>The script's write recorder; null until one is set for the run.</summary>
        public ScriptWriteRecorder Recorder { get; set; }

        /// <summary>The script context's plane-restore step, registered once built: evaluated on the
        /// abort path below (total deadline), so a run cut off by its deadline still says whether the
        /// plane was put back.</summary>
        public void SetPlaneRestore(Func<string> restore)
        {
            _planeRestore = restore;
        }

        public void ScriptFinished()
        {
            _scriptDone.Set();
        }

        /// <summary>Exits the host if the server process disappears, so nothing is left running inside
        /// Tekla.</summary>
        public void WatchParent()
        {
            if (Request.ParentProcessId <= 0) return;
            Process parent;
            try
            {
                // GetProcessById throws when the id no longer names a running process, which is
                // taken as the server being gone.
                parent = Process.GetProcessById(Request.ParentProcessId);
            }
            catch (Exception)
            {
                // The server is already gone; nothing to protect and no deadline to watch.
                Environment.Exit(4);
                return;
            }
            var watcher = new Thread(delegate()
            {
                try { parent.WaitForExit(); }
                catch (Exception) { return; }
                Console.Error.WriteLine("Script host: the server process has exited; stopping.");
                Environment.Exit(4);
            });
            watcher.IsBackground = true;
            watcher.Name = "script-host-parent-watch";
            watcher.Start();
        }

        public void StartWatchdog()
        {
            if (!_watchdog) return;
            // A zero or negative TimeoutSeconds becomes 1 s rather than an immediate or endless
            // wait.
            var limit = TimeSpan.FromSeconds(Math.Max(1, Request.TimeoutSeconds));
            var watchdog = new Thread(delegate()
            {
                if (_scriptDone.Wait(limit)) return;
                // The script did not finish in time: cancel it and give it a moment to let go.
                Result.TimedOut = true;
                _cancellation.Cancel();
                if (_scriptDone.Wait(TimeSpan.FromSeconds(1))) return;
                // Claims the single completion; if Complete already published the result, the
                // watchdog stops here and neither rewrites nor exits.
                if (Interlocked.CompareExchange(ref _completed, 1, 0) != 0) return;
                if (Result.Exception == null)
                    Result.Exception = new ScriptExceptionDto("TimeoutException",
                        String.Format(CultureInfo.InvariantCulture,
                            "The script was still running after {0} s and was stopped.", Request.TimeoutSeconds),
                        null, null, null);
                Result.WorkPlane = TryRestorePlane();
                Console.Error.WriteLine(String.Format(CultureInfo.InvariantCulture,
                    "Script host: the script exceeded {0} s; stopping.", Request.TimeoutSeconds));
                WriteResult();
                // Exits the process because a script that ignores cancellation cannot be stopped
                // any other way; exit code 3 marks the timeout, 4 the lost server.
                Environment.Exit(3);
            });
            watchdog.IsBackground = true;
            watchdog.Name = "script-host-watchdog";
            watchdog.Start();
        }

        /// <summary>Runs the registered plane restore on its own thread and reports what happened,
        /// giving up after 3 s.</summary>
        private string TryRestorePlane()
        {
            if (_planeRestore == null)
                return Offline ? "not touched (offline test mode: no Tekla connection)"
                               : "not changed yet when the script stopped";
            string outcome = null;
            // Runs on its own background thread so a Tekla call that never returns cannot hold the
            // exit; the thread dies with the process.
            var restore = new Thread(delegate() { outcome = _planeRestore(); });
            restore.IsBackground = true;
            restore.Start();
            if (!restore.Join(TimeSpan.FromSeconds(3)))
                return "NOT restored: Tekla did not answer within 3 s; it may now be the global plane";
            return outcome ?? "unknown";
        }

        /// <summary>Publishes the result once; later calls do nothing.</summary>
        public void Complete()
        {
            if (Interlocked.CompareExchange(ref _completed, 1, 0) == 0)
                WriteResult();
        }

        private void WriteResult()
        {
            // A run that ended without its own record still reports the writes recorded so far.
            if (Result.Record == null && Recorder != null)
                Result.Record = Recorder.Partial();
            Result.Output = Output.Text;
            Result.OutputTruncated = Output.Truncated;
            Result.TimingsMs["total"] = Total.ElapsedMilliseconds;
            // Written to a temporary file first and then moved, so a result file that exists is complete.
            try
            {
                // The temporary file sits next to the result file so the move stays within one
                // directory.
                string tmp = Request.ResultPath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Result, ScriptWire.Options), new UTF8Encoding(false));
                // File.Move fails when the target exists, so an older result is deleted first.
                if (File.Exists(Request.ResultPath)) File.Delete(Request.ResultPath);
                File.Move(tmp, Request.ResultPath);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Script host: cannot write the result file '" + Request.ResultPath + "': " + exception.Message);
            }
            // The output mirror is closed here because the process may exit right after, without
            // reaching Dispose.
            Output.Dispose();
        }

        public void Dispose()
        {
            Output.Dispose();
        }
    }
}
