using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services
{
    /// <summary>Writes the activity journal: one JSON line per tool call, to <c>&lt;date&gt;_&lt;pid&gt;.jsonl</c> in the journal folder when recording is enabled, and always updates the in-memory status snapshot. Recording is best effort: a failure is reported once and never becomes a tool error.</summary>
    public sealed class ActivityJournal
    {
        public const string EnabledVariable = "TEKLA_MCP_ACTIVITY";
        public const int MaxArgsChars = 8000;
        public const int MaxMessageChars = 600;
        public const int MaxFullMessageChars = 4000;
        /// <summary>Size at which a journal file is no longer appended to.</summary>
        private const long MaxFileBytes = 50L * 1024 * 1024;

        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            // Readable non-ASCII text: no \uXXXX escapes in the history.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            // Records can be read back whatever the case of their property names.
            PropertyNameCaseInsensitive = true,
        };

        private readonly object _sync = new object();
        /// <summary>
        /// The process id in the file name keeps instances that share the folder from writing into
        /// the same file.
        /// </summary>
        private readonly int _pid = Process.GetCurrentProcess().Id;
        private bool _writeFailureReported;

        public ActivityJournal(string folder, bool enabled, InstanceStatus status)
        {
            Folder = folder;
            Enabled = enabled;
            Status = status;
        }

        public string Folder { get; }
        public bool Enabled { get; }
        public InstanceStatus Status { get; }
        /// <summary>
        /// The name is worked out on every write, so the first write after local midnight starts a
        /// new file.
        /// </summary>
        public string CurrentFile => Path.Combine(Folder, FileName(DateTime.Now, _pid));

        public static string FileName(DateTime localDay, int pid) =>
            localDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "_" + pid.ToString(CultureInfo.InvariantCulture) + ".jsonl";

        /// <summary>Deletes journal files not written for more than <paramref name="keepDays"/> days (by last write); 0 or less deletes nothing at all.</summary>
        public int DeleteOld(int keepDays)
        {
            // Counting from 0 would delete every file, including the other instances' current ones.
            if (keepDays <= 0 || !Directory.Exists(Folder)) return 0;
            int deleted = 0;
            // For example, keepDays 7 deletes files last written more than 7 days before now.
            DateTime cutoff = DateTime.Now.AddDays(-keepDays);
            foreach (var file in Directory.GetFiles(Folder, "*.jsonl"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                    {
                        File.Delete(file);
                        deleted++;
                    }
                }
                catch (System.Exception)
                {
                    // a file still in use is left for a later run
                }
            }
            return deleted;
        }

        /// <summary>Opens a record and publishes it as in progress. A null argument set is recorded as such; arguments are written as given, with no case folding, and an oversized or unreadable set becomes a text note rather than a failure of the call.</summary>
        public ActivityRecord Begin(string tool, IEnumerable<KeyValuePair<string, JsonElement>> givenArguments, string client)
        {
            // With duplicate keys, the first value wins. Keys are compared ordinally, so names
            // differing only in case are both kept.
            var arguments = givenArguments == null ? null : givenArguments.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);
            // The id is the first 12 hex digits of a new GUID.
            var record = new ActivityRecord { Id = Guid.NewGuid().ToString("N").Substring(0, 12), Pid = _pid, Client = client, Started = DateTimeOffset.Now, Tool = tool ?? "(none)" };
            try
            {
                if (arguments != null)
                {
                    // For a proxying call, the inner tool's name is kept as the target.
                    if (record.Tool == "obdedor_call_tool" && arguments.TryGetValue("tool", out var proxyTool) && proxyTool.ValueKind == JsonValueKind.String)
                        record.Target = proxyTool.GetString()?.Trim();
                    // A confirmed call without dryRun is recorded as a real run.
                    record.DryRun = FindBool(arguments, "dryRun");
                    record.Commit = FindBool(arguments, "commit");
                    // An explicit dryRun always wins. confirm=true only fills in false when dryRun
                    // is absent.
                    if (record.DryRun == null && FindBool(arguments, "confirm") == true) record.DryRun = false;
                    string summarized = ActivityArguments.Summarize(arguments);
                    // The limit applies to the whole summarized text, after the per-string and
                    // per-array cuts have been made.
                    if (summarized.Length <= MaxArgsChars)
                    {
                        // The clone is needed because the parsed document is disposed at the end
                        // of the using block.
                        using (var args = JsonDocument.Parse(summarized))
                            record.Args = args.RootElement.Clone();
                    }
                    else record.ArgsText = summarized.Substring(0, MaxArgsChars) + $"... (+{summarized.Length - MaxArgsChars} characters)";
                }
            }
            catch (Exception ex)
            {
                // An unreadable argument set is recorded as a note instead of the arguments.
                record.ArgsText = "(arguments could not be recorded: " + ex.Message + ")";
            }
            // The call is published as in progress before the tool runs, whether or not recording
            // is enabled.
            Status?.CallStarted(record);
            return record;
        }

        /// <summary>Completes the record: result, duration, outcome and message, then the line is written (when recording is on) and the snapshot updated.</summary>
        public void End(ActivityRecord record, bool isError, string resultText, Exception exception, bool cancelled = false)
        {
            try
            {
                record.Ms = (long)(DateTimeOffset.Now - record.Started).TotalMilliseconds;
                record.ResultChars = resultText?.Length ?? 0;
                record.Model = TeklaConnectionState.Current.ModelName;
                record.TeklaPid = TeklaVersionBinding.Bound.HostPid;
                // A cancelled call is recorded as cancelled unless it still ended ok.
                var (outcome, message, outcomeDryRun, outcomeCommit) = ActivityOutcome.Classify(isError, resultText, exception);
                // A cancelled call that still returned ok keeps ok.
                record.Outcome = cancelled && outcome != "ok" ? "cancelled" : outcome;
                record.Message = Cut(message, MaxMessageChars);
                // Problems are read only from a result that was neither ok nor an error.
                record.Problems = outcome == "ok" || isError || exception != null ? null : ActivityOutcome.Problems(resultText);
                // The full message appends the problems and is cut at 4000 characters. The short
                // message is cut separately at 600.
                record.FullMessage = Cut(record.Problems != null && record.Problems.Count > 0 ? message + " Problems: " + string.Join(" | ", record.Problems) : message, MaxFullMessageChars);
                // Flags read from the arguments take precedence over those reported in the result.
                record.DryRun ??= outcomeDryRun;
                record.Commit ??= outcomeCommit;
            }
            catch (Exception ex)
            {
                // If completing the record throws, only the error flags decide the outcome, and
                // cancellation is ignored.
                record.Outcome = isError || exception != null ? "error" : "ok";
                record.Message = "(result could not be recorded: " + ex.Message + ")";
                record.FullMessage = record.Message;
            }
            // The snapshot is updated even when recording is disabled.
            Status?.CallEnded(record);
            if (Enabled) Append(record);
        }

        private void Append(ActivityRecord record)
        {
            try
            {
                // Serialization happens outside the lock, so only the file write is serialized.
                string line = JsonSerializer.Serialize(record, Json) + "\n";
                byte[] bytes = Encoding.UTF8.GetBytes(line);
                // The lock orders writes within this process. The file sharing flags let readers,
                // and DeleteOld, work on a file that is open.
                lock (_sync)
                {
                    Directory.CreateDirectory(Folder);
                    using (var stream = new FileStream(CurrentFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // The size is checked before writing, so a file can pass 50 MB by one
                        // line. After that, nothing more is appended to it that day.
                        if (stream.Length > MaxFileBytes) return;
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                // The journal never becomes a tool error, but its failure is reported once on stderr, so a full disk does not go unnoticed.
                if (!_writeFailureReported)
                {
                    _writeFailureReported = true;
                    Console.Error.WriteLine("WARNING: the activity history could not be written to " + Folder + ": " + ex.Message);
                }
            }
        }

        /// <summary>Finds a top-level boolean, or one nested in <c>arguments</c>, so a proxying call reads the inner call's intent.</summary>
        private static bool? FindBool(IReadOnlyDictionary<string, JsonElement> arguments, string name)
        {
            if (arguments.TryGetValue(name, out var value) && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)) return value.GetBoolean();
            if (arguments.TryGetValue("arguments", out var inner) && inner.ValueKind == JsonValueKind.Object && inner.TryGetProperty(name, out var nested) && (nested.ValueKind == JsonValueKind.True || nested.ValueKind == JsonValueKind.False)) return nested.GetBoolean();
            return null;
        }

        /// <summary>
        /// The "..." is added after cutting, so a cut text is max + 3 characters long.
        /// </summary>
        internal static string Cut(string text, int max) => text == null ? null : text.Length <= max ? text : text.Substring(0, max) + "...";
    }
}
