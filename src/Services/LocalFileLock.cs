using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Local, single-machine per-file mutex: an exclusive lock on a sibling file, so a concurrent
    /// write from another process or another signed-on user waits or is refused instead of
    /// interleaving with it. Reentrant on the same thread.
    /// </summary>
    internal static class LocalFileLock
    {
        /// <summary>Default wait for the lock before refusing.</summary>
        public const int DefaultTimeoutMs = 10000;

        /// <summary>
        /// Per thread, so reentrancy is granted only to the thread that holds the lock; another
        /// thread in this process still waits on the file.
        /// </summary>
        [ThreadStatic]
        private static HashSet<string> _held;

        public static T Run<T>(string path, Func<T> body, int timeoutMs = DefaultTimeoutMs)
        {
            // The key is the full path upper-cased, so relative and differently cased spellings of
            // one file count as the same hold on this thread.
            string key = Path.GetFullPath(path).ToUpperInvariant();
            if (_held == null) _held = new HashSet<string>(StringComparer.Ordinal);
            // A second Run for the same path on this thread runs the body directly; taking the
            // lock file again would fail against its own exclusive handle and wait out the
            // timeout.
            if (_held.Contains(key)) return body(); // already holding it on this thread

            using (Take(Path.GetFullPath(path), timeoutMs))
            {
                // Added only after the handle is open and removed in finally, so a failed body
                // never leaves the key behind to skip later locking.
                _held.Add(key);
                try { return body(); }
                finally { _held.Remove(key); }
            }
        }

        public static void Run(string path, Action body, int timeoutMs = DefaultTimeoutMs)
        {
            Run(path, () => { body(); return 0; }, timeoutMs);
        }

        /// <summary>
        /// A unique temp path an atomic-replace commit can write beside the target.
        /// </summary>
        public static string UniqueTempPath(string path)
        {
            // A new GUID per call keeps concurrent writers from sharing a temp file.
            return path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        }

        private static FileStream Take(string path, int timeoutMs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string lockPath = path + ".lock";

            // Elapsed time is a difference of TickCount values, so it stays correct when the
            // counter wraps.
            int started = Environment.TickCount;
            while (true)
            {
                try
                {
                    // DeleteOnClose: the lock file does not outlive the handle, so no separate
                    // cleanup path exists to leak.
                    //
                    // FileShare.None makes the handle exclusive; it is never read or written.
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                        FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (IOException)
                    when (Environment.TickCount - started < timeoutMs)
                {
                    Thread.Sleep(40);
                }
                catch (IOException ex)
                {
                    throw Refusal(path, ex);
                }
                catch (UnauthorizedAccessException)
                    // The sibling exists but momentarily could not be opened.
                    when (File.Exists(lockPath) && Environment.TickCount - started < timeoutMs)
                {
                    Thread.Sleep(40);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw Refusal(path, ex);
                }
            }
        }

        private static ArgumentException Refusal(string path, Exception inner)
        {
            return new ArgumentException(
                "The file " + path + " is being changed by another program or another user, or its folder cannot " +
                "be written (" + inner.Message + "). Nothing was written; try again in a moment, and check that " +
                "the folder is writable.", inner);
        }
    }
}
