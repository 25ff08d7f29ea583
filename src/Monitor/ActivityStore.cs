using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Incrementally loads the activity logs. Every call only reads the bytes appended since the
    /// previous one, so the monitor can refresh often without touching the whole history.
    /// Changing the day window bumps the generation, which makes any load still in flight
    /// discard what it read and start over on the consistent snapshot.
    /// </summary>
    internal sealed class ActivityStore
    {
        /// <summary>
        /// Upper bound on the published list; a pass that ends with more keeps only the newest by
        /// start time.
        /// </summary>
        public const int MaxRecords = 20000;

        private readonly object _stateLock = new object();
        private readonly object _refreshLock = new object();
        /// <summary>
        /// Keyed by full path, ignoring case, so the same log named with different casing keeps one
        /// offset.
        /// </summary>
        private readonly Dictionary<string, long> _offsets = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ActivityRecord> _records = new List<ActivityRecord>();
        int _generation;
        /// <summary>
        /// The generation the contents of _records and _offsets belong to; a mismatch with
        /// _generation clears both before reading.
        /// </summary>
        int _recordsGeneration;
        int _loading;    // nonzero while a refresh is reading the logs
        IReadOnlyList<ActivityRecord> _published = Array.Empty<ActivityRecord>();
        int _days = 1;

        public ActivityStore(string activityFolder, string instancesFolder)
        {
            ActivityFolder = activityFolder;
            InstancesFolder = instancesFolder;
        }

        public string ActivityFolder { get; }
        public string InstancesFolder { get; }

        /// <summary>
        /// The records loaded so far, in start order. Replaced as a whole when a fresh read
        /// publishes, so a reader that took this reference is never seen changing underneath it.
        /// </summary>
        public IReadOnlyList<ActivityRecord> Records { get { lock (_stateLock) return _published; } }

        /// <summary>Complete lines that no longer parse into a record.</summary>
        public int UnreadableLines { get; private set; }

        /// <summary>True while a refresh is still reading the logs.</summary>
        public bool Loading { get { return Volatile.Read(ref _loading) != 0; } }

        /// <summary>Changing the window is a fresh load, not a filter over what is loaded.</summary>
        public int Days
        {
            get { return _days; }
            set
            {
                if (value == _days) return;
                // Values below one become one, so the window always covers at least today.
                _days = Math.Max(1, value);
                // Bumped before the published list is emptied, so a pass already reading sees the
                // change at its next check and stops.
                Interlocked.Increment(ref _generation);
                lock (_stateLock)
                    _published = Array.Empty<ActivityRecord>();
            }
        }

        public List<InstanceView> ReadInstances()
        {
            var found = new List<InstanceView>();
            if (!Directory.Exists(InstancesFolder)) return found;

            foreach (string path in Directory.GetFiles(InstancesFolder, "*.json"))
            {
                try
                {
                    InstanceStatusDto dto = JsonSerializer.Deserialize<InstanceStatusDto>(InstanceStatus.ReadShared(path), ActivityJournal.Json);
                    if (dto == null) continue;

                    bool alive = InstanceStatus.IsAlive(dto);
                    // Stale means no heartbeat for over 15 seconds; it is reported only for a live
                    // process.
                    bool stale = DateTime.UtcNow - dto.HeartbeatUtc > TimeSpan.FromSeconds(15);

                    // A dead process leaves its file behind; stop listing it once it has been
                    // gone long enough that nobody is wondering where it went.
                    if (!alive && DateTime.UtcNow - dto.HeartbeatUtc > TimeSpan.FromMinutes(1)) continue;

                    found.Add(new InstanceView(dto, alive, alive && stale));
                }
                catch (Exception)
                {
                    // Replaced or removed mid-read: the heartbeat itself is ignorable.
                }
            }

            // Oldest process first.
            return found.OrderBy(i => i.Status.ProcessStartUtc).ToList();
        }

        /// <summary>
        /// Reads whatever appeared since the last refresh. A record is published only once its
        /// line ends in a newline: a runner that is still writing it stays invisible until then,
        /// and is picked up again from the same offset once it is complete.
        /// </summary>
        public int Refresh()
        {
            if (!Directory.Exists(ActivityFolder)) return 0;
            lock (_refreshLock)
            {
                // Everything a load decides is tied to this value: changing the window bumps it,
                // and then the whole load - offsets and records - is thrown away rather than
                // reused under a window it no longer has.
                int generation = Volatile.Read(ref _generation);
                int days = _days;
                // Set before any file is read and cleared in the finally block, so Loading stays
                // true during the whole pass, including one that returns early.
                Interlocked.Exchange(ref _loading, 1);
                try
                {
                    if (_recordsGeneration != generation)
                    {
                        _records.Clear();
                        lock (_stateLock) _offsets.Clear();
                        UnreadableLines = 0;
                        _recordsGeneration = generation;
                    }

                    // With days = 3 and today 2024-05-10, earliest is 2024-05-08: today plus two
                    // earlier days.
                    DateTime earliest = DateTime.Today.AddDays(1 - days);
                    int added = 0;
                    foreach (string file in Directory.GetFiles(ActivityFolder, "*.jsonl").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    {
                        // A log whose day is older than the window cannot add anything: skip it
                        // before spending a file handle and a seek on it.
                        DateTime? day = DayOf(file);
                        // A file whose name yields no day is always read.
                        if (day.HasValue && day.Value < earliest)
                            continue;

                        int read = ReadNew(file, generation);
                        if (read < 0) return 0;   // superseded: the next load starts clean
                        added += read;
                    }
                    // The count comparison also republishes after the window changed, when nothing
                    // new was added but the published list was emptied.
                    if (added > 0 || Records.Count != _records.Count)
                    {
                        // Files are read in name order, so records from different logs interleave;
                        // sorting restores start order before trimming drops the oldest.
                        _records.Sort((a, b) => a.Started.CompareTo(b.Started));
                        if (_records.Count > MaxRecords)
                            _records.RemoveRange(0, _records.Count - MaxRecords);

                        // Publish only if nobody changed the window while this pass was still
                        // reading: a stale pass is thrown away rather than installed on the wrong
                        // window.
                        lock (_stateLock)
                            if (generation == Volatile.Read(ref _generation))
                                _published = _records.ToList();
                    }
                    return added;
                }
                finally
                {
                    Interlocked.Exchange(ref _loading, 0);
                }
            }
        }

        /// <summary>The daily logs read so far that still exist.</summary>
        public IEnumerable<string> LoadedFiles()
        {
            lock (_stateLock)
                return _offsets.Keys.Where(File.Exists).ToList();
        }

        /// <summary>
        /// The day a daily log is for, read from its name: the part before the first underscore,
        /// or the whole name when it has none.
        /// </summary>
        public static DateTime? DayOf(string file)
        {
            // For "2024-05-10_a.jsonl" the day part is "2024-05-10"; an underscore at position
            // zero makes the whole name the candidate.
            string name = Path.GetFileNameWithoutExtension(file);
            int suffix = name.IndexOf('_');
            return DateTime.TryParseExact(suffix > 0 ? name.Substring(0, suffix) : name, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime day)
                ? day
                : (DateTime?)null;
        }

        /// <summary>
        /// Returns how many records the file contributed, or -1 once the window changed while it
        /// was being read: what was read under the old window is then thrown away unpublished.
        /// </summary>
        int ReadNew(string file, int generation)
        {
            long offset;
            lock (_stateLock)
                _offsets.TryGetValue(file, out offset);

            var added = new List<ActivityRecord>();
            long consumed = offset;

            try
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan))
                {
                    // A shorter file than the stored offset would seek past its end; reading from
                    // zero picks up its new contents.
                    if (stream.Length < offset)
                    {
                        // Shrank: trimmed or recreated. Re-read rather than hope.
                        offset = 0;
                        consumed = 0;
                    }
                    // Nothing new since the last pass; the stored offset is left as it is.
                    if (stream.Length == offset) return 0;

                    stream.Seek(offset, SeekOrigin.Begin);

                    var buffer = new byte[1024 * 1024];
                    int filled = 0;

                    while (true)
                    {
                        // Checked before every read, so a window change stops even a long read
                        // within one buffer.
                        if (generation != Volatile.Read(ref _generation)) return -1;
                        // The buffer doubles only when full with no newline yet, so a single line
                        // longer than 1 MiB still fits.
                        if (filled == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);

                        int read = stream.Read(buffer, filled, buffer.Length - filled);
                        if (read <= 0) break;
                        filled += read;

                        // Only complete lines are consumed; the tail waits for its newline.
                        int lastNewline = Array.LastIndexOf(buffer, (byte)'\n', filled - 1);
                        if (lastNewline < 0) continue;

                        string text = Encoding.UTF8.GetString(buffer, 0, lastNewline + 1);
                        ParseLines(text, added);
                        // Counts bytes, not characters, so the offset matches the stream position
                        // for multi-byte UTF-8.
                        consumed += lastNewline + 1;

                        // The unfinished tail moves to the start of the buffer and is read again
                        // with the next chunk.
                        Buffer.BlockCopy(buffer, lastNewline + 1, buffer, 0, filled - (lastNewline + 1));
                        filled -= lastNewline + 1;
                    }
                }
            }
            catch (IOException)
            {
                // Locked mid-write by the runner: take it on the next refresh.
                return 0;
            }

            // Reached only after a full read; on an IOException the offset and the records read so
            // far are both dropped, so the same bytes are read again later.
            lock (_stateLock)
                _offsets[file] = consumed;

            _records.AddRange(added);
            return added.Count;
        }

        void ParseLines(string text, List<ActivityRecord> into)
        {
            foreach (string line in text.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                try
                {
                    ActivityRecord record = JsonSerializer.Deserialize<ActivityRecord>(line, ActivityJournal.Json);
                    if (record != null)
                    {
                        into.Add(record);

                        // Bounded while the tail arrives, not only at the end of the pass, so one
                        // refresh over a large log does not grow without limit.
                        if (into.Count >= MaxRecords * 2)
                            into.RemoveRange(0, into.Count - MaxRecords);
                    }
                }
                catch (JsonException)
                {
                    // Not reset between passes in the same generation; it counts across every pass
                    // since the last window change.
                    UnreadableLines++;
                }
            }
        }
    }
}
