using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;

namespace TeklaMcpServer.Services
{
    // Whether Tekla runs simultaneous connections concurrently or makes them queue, measured
    // rather than assumed, because the call that decides how the view-snapshot tool is built
    // cannot be made from the MCP Inspector: it only ever sends one call at a time.
    //
    // Read-only end to end, it reads, it never modifies, renames, or saves.
    //
    // Each thread makes its own connection, runs a fixed workload, and reports its own time.
    // The workload is every part's PROFILE, MATERIAL and LENGTH report property, three calls
    // per part, the read the view snapshot repeats per view.
    //
    // Reading the output:
    //   * 4 threads finishing in about the time one takes means Tekla runs remote work in
    //     parallel, and a four-per-call batch would take roughly a quarter of the time.
    //   * 4 threads taking about 4x one means they queue, and a more elaborate design buys
    //     nothing.
    public static class ParallelCallsProbe
    {
        public const string Flag = "--probe-parallel-calls";

        /// <summary>
        /// Returns 2 on a bad argument and 0 otherwise, even when the probe itself failed. The
        /// outcome is in the report file.
        /// </summary>
        public static int Run(string argument)
        {
            // With no "=n" suffix the probe runs 2 rounds per thread count. Values outside 1–10
            // are refused.
            int rounds = 2;
            int equals = argument.IndexOf('=');
            if (equals >= 0)
            {
                if (!int.TryParse(argument.Substring(equals + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out rounds)
                    || rounds < 1 || rounds > 10)
                {
                    Console.Error.WriteLine("Usage: MibeTia.exe " + Flag + "[=<rounds 1-10>]");
                    return 2;
                }
            }

            var lines = new System.Collections.Generic.List<string>();
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            try
            {
                ViewSnapshotProbe.Say(lines,
                    "Parallel calls probe. Read-only. Workload per thread: every part, 3 report properties each.");
                // The single-threaded warm-up also serves as the reference. Its part count and
                // checksum judge every later result, and its time is the x1 for the wall ratio.
                var baseline = Workload();
                ViewSnapshotProbe.Say(lines, $"Warm-up (1 thread): {baseline.Parts} parts, {baseline.Calls} remote reads, checksum {baseline.Checksum}, {baseline.Ms:0} ms.");

                foreach (int threadCount in new[] { 1, 2, 4 })
                {
                    for (int round = 1; round <= rounds; round++)
                    {
                        // Each thread writes only its own index, so no lock is needed. A failed
                        // thread leaves its result null and fills its error slot instead.
                        var results = new WorkloadResult[threadCount];
                        var errors = new string[threadCount];
                        var wall = Stopwatch.StartNew();
                        var workers = System.Linq.Enumerable.ToList(
                            System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, threadCount), (int i) =>
                            {
                                return new Thread(() =>
                                {
                                    try { results[i] = Workload(); }
                                    catch (Exception ex) { errors[i] = ex.GetType().Name + ": " + ex.Message; }
                                }) { IsBackground = true };
                            }));
                        // All threads are started before any is joined, so they run at the same
                        // time. The wall time covers the slowest one.
                        workers.ForEach((Thread t) => t.Start());
                        workers.ForEach((Thread t) => t.Join());
                        wall.Stop();

                        var done = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(results, (WorkloadResult r) => r != null));
                        int wrong = System.Linq.Enumerable.Count(done, (WorkloadResult r) =>
                            r.Parts != baseline.Parts || r.Checksum != baseline.Checksum);
                        string timings = string.Join(", ", System.Linq.Enumerable.Select(done, (WorkloadResult r) => r.Ms.ToString("0", CultureInfo.InvariantCulture) + " ms"));
                        ViewSnapshotProbe.Say(lines,
                            $"{threadCount} thread(s), round {round}: wall {wall.Elapsed.TotalMilliseconds:0} ms (x{wall.Elapsed.TotalMilliseconds / Math.Max(1, baseline.Ms):0.00} of one workload); "
                            + $"per thread {timings}; mismatched results {wrong}; errors {System.Linq.Enumerable.Count(errors, (string e) => e != null)}"
                            + (System.Linq.Enumerable.Any(errors, (string e) => e != null) ? ": " + string.Join(" | ", System.Linq.Enumerable.Where(errors, (string e) => e != null)) : string.Empty));
                    }
                }
                ViewSnapshotProbe.Say(lines,
                    "Reading: a wall time near x1 for 4 threads means Tekla ran them concurrently; near x4 means it serialized them.");
            }
            catch (Exception ex)
            {
                ViewSnapshotProbe.Say(lines, "Probe failed: " + ex);
            }

            // The report is written after the catch, so a failed probe still leaves its lines on
            // disk.
            string path = TeklaMcpServer.Config.ServerPaths.ProbeFile("parallel-calls-" + stamp + ".txt");
            try
            {
                File.WriteAllLines(path, lines);
                Console.Error.WriteLine("Report: " + path);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Could not write the report: " + ex.Message);
            }
            return 0;
        }

        // One thread's whole session: its own connection, then one pass over every part
        // reading three report properties. A result that is folded into the checksum
        // rather than only timed, so the compiler cannot discard the reads as unused results.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WorkloadResult Workload()
        {
            var wall = Stopwatch.StartNew();
            var model = new Model();
            if (!model.GetConnectionStatus())
            {
                throw new InvalidOperationException("No connection to Tekla Structures.");
            }
            var result = new WorkloadResult();
            var selector = model.GetModelObjectSelector();
            var enumerator = selector.GetAllObjectsWithType(new[] { typeof(Part) });
            while (enumerator.MoveNext())
            {
                if (!(enumerator.Current is Part part)) { continue; }
                result.Parts += 1;
                string profile = string.Empty;
                string material = string.Empty;
                double length = 0;
                part.GetReportProperty("PROFILE", ref profile);
                part.GetReportProperty("MATERIAL", ref material);
                part.GetReportProperty("LENGTH", ref length);
                result.Calls += 3;
                // The checksum is a sum, so it does not depend on the order in which parts are
                // enumerated. Threads that see the same parts in another order still match the
                // baseline.
                result.Checksum += StableHash(profile) ^ (StableHash(material) * 31L) ^ (long)Math.Round(length);
            }
            result.Ms = wall.Elapsed.TotalMilliseconds;
            return result;
        }

        /// <summary>
        /// 64-bit FNV-1a over the characters. Unlike string.GetHashCode, it gives the same value on
        /// every run and every thread. Overflow wraps inside unchecked.
        /// </summary>
        private static long StableHash(string text)
        {
            unchecked
            {
                long h = 1469598103934665603L;
                foreach (char ch in text)
                {
                    h = (h ^ ch) * 1099511628211L;
                }
                return h;
            }
        }

        private sealed class WorkloadResult
        {
            public int Parts;
            public int Calls;
            public long Checksum;
            public double Ms;
        }
    }
}
