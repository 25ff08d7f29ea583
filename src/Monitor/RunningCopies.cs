using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace TeklaMcpServer.Monitor
{
    /// <summary>A running process whose program lies in the install folder.</summary>
    internal sealed record RunningCopy(int ProcessId, string Name, string Path);

    /// <summary>
    /// The processes that run a program from an install folder, which an install must wait for
    /// because their files are locked while they run.
    /// </summary>
    internal static class RunningCopies
    {
        /// <summary>Every process but <paramref name="ownProcessId"/> whose program lies under <paramref name="installRoot"/>.</summary>
        public static IReadOnlyList<RunningCopy> In(string installRoot, int ownProcessId)
        {
            string root = System.IO.Path.GetFullPath(installRoot).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            var copies = new List<RunningCopy>();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (process.Id == ownProcessId) continue;
                    // Reading MainModule throws for a process that has exited or cannot be opened;
                    // such a process is skipped.
                    string path = process.MainModule?.FileName;
                    if (!string.IsNullOrEmpty(path) && System.IO.Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        copies.Add(new RunningCopy(process.Id, process.ProcessName, path));
                }
                catch (Exception)
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
            return copies;
        }

        /// <summary>Says which copies run, e.g. "2 copies of MibeTia are running (process 12, 40)."</summary>
        public static string Sentence(IReadOnlyList<RunningCopy> copies)
        {
            var ids = new List<string>();
            foreach (RunningCopy copy in copies) ids.Add(copy.ProcessId.ToString());
            return (copies.Count == 1 ? "A copy of MibeTia is running" : copies.Count + " copies of MibeTia are running")
                + " (process " + string.Join(", ", ids) + ").";
        }
    }
}
