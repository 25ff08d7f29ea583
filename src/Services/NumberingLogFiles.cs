using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Reads the numbering logs in a model's logs folder and turns the recorded runs into the
    /// structured answer.
    /// </summary>
    public static class NumberingLogFiles
    {
        /// <summary>Spans big runs and a lot of JSON progress lines while numbering runs.</summary>
        public const int TailWindow = 256 * 1024;

        /// <summary>The newest recorded run across the results log and the history log, with the
        /// file it was read from, or a note saying why none was found.</summary>
        public static (NumberingLogBlock Latest, string FilePath, string Note) LastBlock(string modelFolder)
        {
            // Read only the tail of each log, so the cost stays flat as the files grow.
            if (string.IsNullOrWhiteSpace(modelFolder)) return (null, null, "The model folder is not known.");
            var results = ReadFile(NumberingLog.PathIn(modelFolder, "numberingresults.log"), 1, null, tailOnly: true);
            var history = ReadFile(NumberingLog.PathIn(modelFolder, "numberinghistory.log"), 1, null, tailOnly: true);
            var fromResults = results.Read?.Last.LastOrDefault();
            var fromHistory = history.Read?.Last.LastOrDefault();
            // When either start time is missing, Later is false, so the history log's block wins
            // unless the results log has the only block.
            if (fromResults != null && (fromHistory == null || Later(fromResults, fromHistory))) return (fromResults, results.FilePath, null);
            if (fromHistory != null) return (fromHistory, history.FilePath, null);
            // When both files gave no reason, the note is an empty string, not null.
            return (null, null, string.Join(" ", new[] { results.Note, history.Note }.Where(n => n != null)));
        }

        /// <summary>The latest recorded numbering runs, newest first, and the mark history of the
        /// requested objects.</summary>
        public static NumberingHistoryResultDto History(string modelFolder, int last,
            IReadOnlyDictionary<string, string> guids, IReadOnlyList<string> unresolved)
        {
            var notes = new List<string>();
            if (string.IsNullOrWhiteSpace(modelFolder))
                return new NumberingHistoryResultDto("history", null, 0, Array.Empty<NumberingRunDto>(), null, null, unresolved,
                    "The model folder is not known; nothing was read.", null);

            var keep = guids == null ? null : new HashSet<string>(guids.Keys, StringComparer.OrdinalIgnoreCase);
            // One extra block is kept so the oldest listed run still has a previous block to
            // compare settings with.
            var read = ReadFile(NumberingLog.PathIn(modelFolder, "numberinghistory.log"), last + 1, keep);
            var filePath = read.FilePath;
            var source = read.Read;
            if (source == null || source.Blocks == 0)
            {
                // No history log: the results log is read instead.
                if (read.Note != null) notes.Add(read.Note);
                var fallback = ReadFile(NumberingLog.PathIn(modelFolder, "numberingresults.log"), last + 1, keep);
                if (fallback.Read != null && fallback.Read.Blocks > 0)
                {
                    source = fallback.Read; filePath = fallback.FilePath;
                }
                else if (fallback.Note != null)
                    notes.Add(fallback.Note);
            }
            else
            {
                // When the results log names a run newer than the history log's last block, that
                // run is added (its own object transitions and all).
                var fin = ReadFile(NumberingLog.PathIn(modelFolder, "numberingresults.log"), 1, keep);
                var newestFinished = fin.Read?.Last.LastOrDefault();
                var newestHistory = source.Last.LastOrDefault();
                // Only a strictly later start time counts, so a run found in both logs is not
                // listed twice.
                if (newestFinished != null && newestHistory != null && Later(newestFinished, newestHistory))
                {
                    // This changes the parsed read in place; the count and list are the ones used
                    // in the summary below.
                    source.Blocks++;
                    source.Last.Add(newestFinished);
                    source.ObjectTransitions.AddRange(fin.Read.ObjectTransitions);
                    notes.Add("The last run (" + NumberingLog.Show(newestFinished) +
                              ") is read from numberingresults.log: the history has no block for it.");
                }
            }

            if (source == null || source.Blocks == 0)
                return new NumberingHistoryResultDto("history", null, 0, Array.Empty<NumberingRunDto>(), null, null, unresolved,
                    "No numbering run is recorded in this model's logs folder (numberinghistory.log, numberingresults.log).",
                    notes.Count == 0 ? null : notes);

            var blocks = source.Last;
            // With last at zero or below, no run is listed and runs stays empty.
            var shown = blocks.Skip(Math.Max(0, blocks.Count - last)).ToList();
            var runs = new List<NumberingRunDto>();
            for (var i = 0; i < shown.Count; i++)
            {
                var b = shown[i];
                // IndexOf finds the first equal block; the previous block gives the settings that
                // this run changed.
                var idx = blocks.IndexOf(b);
                var previous = idx > 0 ? blocks[idx - 1] : null;
                var changed = NumberingLog.Differences(previous?.Settings, b.Settings);
                runs.Add(new NumberingRunDto(
                    NumberingLog.Show(b), b.RunBy, b.FinishedText,
                    b.Settings?.Scope, b.Parts, b.ReinforcingBars, b.Assemblies, b.Transitions,
                    b.FirstMarks, b.Renumbered, b.Kept,
                    b.RenumberedExamples.Count == 0 ? null : b.RenumberedExamples.Select(t => t.Kind + " " + t.From + " -> " + t.To + " (" + t.Guid + ")").ToList(),
                    changed.Count == 0 ? null : changed,
                    NumberingLog.Outcome(b)));
            }
            // Runs were built oldest first for the settings comparison and are turned newest first
            // here.
            runs.Reverse();

            var latest = blocks[blocks.Count - 1];
            var latestSettings = NumberingSettingsView.Build(null, latest, false, filePath);

            // Object-by-object history. Matched by GUID, newest last, and only over the run blocks
            // already read, so no extra pass is made.
            List<NumberingObjectHistoryDto> objects = null;
            var nRead = unresolved == null ? new List<string>() : unresolved.ToList();
            if (guids != null)
            {
                objects = new List<NumberingObjectHistoryDto>();
                foreach (var kv in guids)
                {
                    var matches = source.ObjectTransitions
                        .Where(o => string.Equals(o.Tran.Guid, kv.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                    // Objects with no recorded change go into the unresolved list under their
                    // given label, not into the objects list.
                    if (matches.Count == 0) { nRead.Add(kv.Value + ": no mark change recorded in the log"); continue; }
                    // The label is left out when it only repeats the GUID.
                    objects.Add(new NumberingObjectHistoryDto(kv.Key, string.Equals(kv.Value, kv.Key, StringComparison.OrdinalIgnoreCase) ? null : kv.Value,
                        matches[0].Tran.Kind,
                        matches.Skip(Math.Max(0, matches.Count - 50)).Select(o =>
                            new NumberingTransitionDto(NumberingLog.Show(o.Run), o.Tran.Series, o.Tran.From, o.Tran.To)).ToList()));
                }
            }

            // This needs at least one listed run, which holds only when last is above zero.
            var newest = runs[0]; // runs[] is newest first
            // A block that does not say whether it was applied may be a preview thrown away.
            if (shown.Any(b => b.Applied == null))
                notes.Add("Each block is a numbering run Tekla recorded; a dry run (a preview thrown away) may write a block too, and the log does not say which was applied (recorded: applied or preview (not distinguishable from the log)). Compare with the marks in the model before relying on a run.");
            var summary = source.Blocks + " numbering run(s) recorded in " + Path.GetFileName(filePath) +
                "; the " + runs.Count + " latest listed, newest first. The latest (" + newest.Started +
                (newest.RunBy == null ? string.Empty : ", by " + newest.RunBy) +
                "): " + newest.FirstMarks + " first mark(s), " + newest.Renumbered + " renumbered, " + newest.Kept + " kept." +
                (objects == null ? string.Empty : " " + objects.Count + " object(s) with recorded mark changes.");
            return new NumberingHistoryResultDto("history", filePath, source.Blocks, runs, latestSettings, objects,
                nRead.Count == 0 ? null : nRead, summary, notes.Count == 0 ? null : notes);
        }

        /// <summary>
        /// Blocks without a parsed start time are never treated as later.
        /// </summary>
        private static bool Later(NumberingLogBlock a, NumberingLogBlock b) =>
            a.Started is DateTime x && b.Started is DateTime y && x > y;

        private static (NumberingLogRead Read, string FilePath, string Note) ReadFile(string path, int keepLast, ISet<string> guids,
            bool tailOnly = false)
        {
            try
            {
                if (!File.Exists(path))
                    return (null, path, Path.GetFileName(path) + " is not in the model logs folder.");
                if (tailOnly)
                    return (NumberingLog.Read(ReadTailLines(path, keepLast, TailWindow), keepLast, guids), path, null);
                // Strict UTF-8 throws on invalid bytes, so the whole file is read again in the
                // system code page instead of showing replacement characters.
                try { return (NumberingLog.Read(ReadLines(path, Strict), keepLast, guids), path, null); }
                catch (DecoderFallbackException) { return (NumberingLog.Read(ReadLines(path, Encoding.Default), keepLast, guids), path, null); }
            }
            catch (Exception ex)
            {
                // Any failure becomes a note, so one unreadable log never stops the other log from
                // being used.
                return (null, path, Path.GetFileName(path) + " could not be read: " + ex.Message);
            }
        }

        /// <summary>Shared read: never locks the file out of Tekla's log writer.</summary>
        private static IEnumerable<string> ReadLines(string path, Encoding encoding)
        {
            using (var reader = new StreamReader(SharedFileRead.OpenRead(path), encoding, true))
                for (string line; (line = reader.ReadLine()) != null;)
                    yield return line;
        }

        /// <summary>The lines holding the last <paramref name="blocks"/> blocks of a log, read from
        /// the end in growing windows. The window grows fourfold until it holds that many block
        /// headers or reaches the start of the file.</summary>
        internal static List<string> ReadTailLines(string path, int blocks, int window)
        {
            using (var stream = SharedFileRead.OpenRead(path))
            {
                var length = stream.Length;
                // The first span is at least 1 KiB and grows fourfold, so a 256 KiB window becomes
                // 1 MiB, then 4 MiB, until enough block headers are held or the start of the file
                // is reached.
                for (long span = Math.Max(1024, window); ; span *= 4)
                {
                    var start = Math.Max(0, length - span);
                    stream.Seek(start, SeekOrigin.Begin);
                    // Only the bytes from start to the current length are read, so a file that
                    // grows while being read is cut at the length seen when it was opened.
                    var bytes = new byte[length - start];
                    int read, total = 0;
                    // A Read call may return fewer bytes than asked for, so the loop repeats until
                    // the buffer is full or the stream ends.
                    while (total < bytes.Length && (read = stream.Read(bytes, total, bytes.Length - total)) > 0)
                        total += read;
                    // The window may start inside a line; cutting the bytes at the first newline
                    // before decoding keeps a multi-byte character that straddles the boundary out
                    // of the strict UTF-8 decode.
                    var cut = 0;
                    if (start > 0)
                    {
                        while (cut < total && bytes[cut] != '\n') cut++;
                        // Steps past the newline itself; if no newline is found, cut equals total
                        // and nothing is decoded from this window.
                        cut = Math.Min(total, cut + 1);
                    }
                    var lines = Decode(bytes, cut, total - cut).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                    // A block is counted by its header line, so a window that holds the tail of a
                    // block without its header does not count that block.
                    if (start == 0 || lines.Count(l => l.StartsWith("***NUMBERING_HISTORY Numbering", StringComparison.Ordinal))
                        >= Math.Max(1, blocks)) return lines;
                }
            }
        }

        /// <summary><paramref name="count"/> bytes from <paramref name="offset"/>, skipping a UTF-8
        /// byte-order mark, decoded as strict UTF-8 and falling back to the system code page.</summary>
        internal static string Decode(byte[] bytes, int offset, int count)
        {
            // A byte-order mark can only be at offset zero, when the window reaches the start of
            // the file.
            if (count >= 3 && bytes[offset] == 0xEF && bytes[offset + 1] == 0xBB && bytes[offset + 2] == 0xBF)
            { offset += 3; count -= 3; }
            try { return Strict.GetString(bytes, offset, count); }
            catch (DecoderFallbackException) { return Encoding.Default.GetString(bytes, offset, count); }
        }

        private static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);
    }
}
