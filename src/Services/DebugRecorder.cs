using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The bounded detail record. Every Tekla tool call is written, in full, to a
    /// dated file in the recorder's folder, and seven days' files are kept.
    ///
    /// There is deliberately no switch to turn this off. A recorder that can be
    /// switched off is switched off exactly when the day has gone wrong and a
    /// record of every call is most wanted. The bound below is the safeguard
    /// instead: each day's file is capped in size and old files are deleted,
    /// so leaving it always on is safe.
    ///
    /// A failure to write is reported once on the error stream. A debug facility
    /// that throws into the tools it is recording would be worse than none.
    /// </summary>
    public sealed class DebugRecorder
    {
        public const int KeepDays = 7;

        // What a single call is allowed to contribute. Each stops the one place
        // that can grow without limit: a very large model listing, instance
        // dump, or SQL table read.
        public const int MaxStringChars = 100000;
        /// <summary>
        /// Each of these is applied per call, not per day, so one call's line is bounded by roughly
        /// the result cap plus the bounded arguments.
        /// </summary>
        public const int MaxArrayItems = 10000;
        public const int MaxResultChars = 200000;

        // The day file's hard ceiling. When a day's file has reached it, the rest
        // of that day's calls are not written; the next day starts a fresh file.
        private const long MaxFileBytes = 200L * 1024L * 1024L;

        private readonly object _sync = new object();
        /// <summary>
        /// The process id is read once here, names the day file and is written into every line, so
        /// lines from several copies sharing a folder can be told apart.
        /// </summary>
        private readonly int _pid;
        private bool _failureReported;

        public DebugRecorder(string folder)
        {
            Folder = folder;
            _pid = System.Diagnostics.Process.GetCurrentProcess().Id;
        }

        /// <summary>The folder the day's file is written into.</summary>
        public string Folder { get; }

        /// <summary>The path of the file the next call will be written to.</summary>
        public string CurrentFile => Path.Combine(Folder, ActivityJournal.FileName(DateTime.Now, _pid));

        /// <summary>
        /// The named arguments of a call, bounded. Groups by name so that
        /// duplicate names do not throw; the first value of each name is kept.
        /// Returns null with no arguments.
        /// </summary>
        public static string SummarizeArguments(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, System.Text.Json.JsonElement>> arguments)
        {
            // A call with no arguments gives null, and Record then leaves the "arguments" property
            // out entirely.
            if (arguments == null) return null;
            return ActivityArguments.Summarize(
                arguments.GroupBy(p => p.Key, StringComparer.Ordinal)
                         .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal),
                MaxStringChars, MaxArrayItems);
        }

        /// <summary>
        /// Write one call. A very large result is cut before it is written.
        /// </summary>
        public void Record(ActivityRecord call, string argumentsJson, string resultText, bool isError, CallTiming timing)
        {
            try
            {
                // Cut a very large result before it is copied into the JSON below.
                string note = null;
                if (resultText != null && resultText.Length > MaxResultChars)
                {
                    note = string.Format(CultureInfo.InvariantCulture,
                        "result cut at {0} of {1} characters", MaxResultChars, resultText.Length);
                    // The cut can split a surrogate pair at the boundary; the note written below
                    // records the original length, e.g. "result cut at 200000 of 350000
                    // characters".
                    resultText = resultText.Substring(0, MaxResultChars);
                }

                using (var ms = new MemoryStream())
                {
                    using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                    {
                        w.WriteStartObject();
                        w.WriteString("id", call.Id);
                        w.WriteString("time", call.Started.ToString("o", CultureInfo.InvariantCulture));
                        w.WriteNumber("pid", _pid);
                        w.WriteString("tool", call.Tool);
                        if (call.Target != null) w.WriteString("target", call.Target);
                        if (call.Client != null) w.WriteString("client", call.Client);
                        if (call.Model != null) w.WriteString("model", call.Model);
                        w.WriteString("outcome", call.Outcome);
                        w.WriteBoolean("isError", isError);
                        w.WriteNumber("ms", call.Ms);
                        if (timing != null)
                        {
                            // Timings are rounded to one decimal place to keep the line short;
                            // gate wait and Tekla time come only when timing was measured.
                            w.WriteNumber("gateWaitMs", Math.Round(timing.WaitMs, 1));
                            w.WriteNumber("teklaMs", Math.Round(timing.HeldMs, 1));
                            w.WriteNumber("teklaCalls", timing.Executes);
                        }

                        if (argumentsJson != null)
                        {
                            w.WritePropertyName("arguments");
                            // The arguments are copied in as already-formed JSON, so argumentsJson
                            // must be one complete JSON value; a malformed string makes the writer
                            // throw, which lands in the catch and the call goes unrecorded.
                            w.WriteRawValue(argumentsJson);
                        }

                        if (resultText != null) w.WriteString("result", resultText);

                        // Image counts are written only when the call produced images; a missing
                        // byte count is written as zero.
                        if (call.Images.HasValue)
                        {
                            w.WriteNumber("images", call.Images.GetValueOrDefault());
                            w.WriteNumber("imageBytes", call.ImageBytes.GetValueOrDefault());
                        }

                        // Empty lists are skipped as well as null ones, so the property appears
                        // only when something was elicited.
                        if (call.Elicited != null && call.Elicited.Count > 0)
                        {
                            w.WritePropertyName("elicited");
                            JsonSerializer.Serialize(w, call.Elicited, ActivityJournal.Json);
                        }

                        if (call.Sampled != null && call.Sampled.Count > 0)
                        {
                            w.WritePropertyName("sampled");
                            JsonSerializer.Serialize(w, call.Sampled, ActivityJournal.Json);
                        }

                        if (note != null) w.WriteString("note", note);

                        w.WriteEndObject();
                    }

                    // The newline is appended before the lock so the whole record, terminator
                    // included, goes out in the one Write call below, keeping each call on its own
                    // line in the day file.
                    var line = ms.ToArray().Concat(new byte[] { (byte)'\n' }).ToArray();

                    lock (_sync)
                    {
                        // Creating the folder on every write lets the recorder recover if the
                        // folder is removed while running.
                        Directory.CreateDirectory(Folder);
                        // The permissive sharing modes let a second process
                        // append to the same day's file, since several copies
                        // can be running against the same folder. Each line is
                        // written in a single call.
                        using (var fs = new FileStream(CurrentFile, FileMode.Append, FileAccess.Write,
                                                       FileShare.Read | FileShare.Write | FileShare.Delete))
                        {
                            // The day has had too much. Give the next call a
                            // fresh file rather than writing past the ceiling.
                            if (fs.Length > MaxFileBytes) return;
                            fs.Write(line, 0, line.Length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is reported, so a folder that stays unwritable does not
                // fill the error stream with one warning per call.
                if (!_failureReported)
                {
                    _failureReported = true;
                    Console.Error.WriteLine("WARNING: the debug record could not be written to " + Folder + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Delete the detail files older than the given number of days.
        /// Only files ending in .jsonl are considered.
        /// </summary>
        public static int DeleteOld(string folder, int keepDays = KeepDays)
        {
            // With the default of seven, a file last written more than seven days before now is
            // removed; the age is measured from the last write, not from the date in its name.
            return DeleteOld(folder, DateTime.Now.AddDays(-keepDays));
        }

        /// <summary>The same, against an explicit cut-off.</summary>
        public static int DeleteOld(string folder, DateTime olderThan)
        {
            if (!Directory.Exists(folder)) return 0;
            int removed = 0;
            foreach (var file in Directory.GetFiles(folder, "*.jsonl"))
            {
                try
                {
                    // Local time is compared with local time, matching the cut-off built from
                    // DateTime.Now above.
                    if (File.GetLastWriteTime(file) < olderThan)
                    {
                        File.Delete(file);
                        removed++;
                    }
                }
                catch (Exception) { /* a file still in use is left for the next run */ }
            }
            return removed;
        }
    }
}
