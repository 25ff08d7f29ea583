using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Memory
{
    /// <summary>
    /// The staging store for lesson-shaped patterns mined from past sessions, each waiting for the
    /// developer's keep or dismiss, in the companion file at <see cref="FilePath"/> (format version 1).
    /// A kept candidate becomes one ordinary user lesson with source history and no expiry.
    /// </summary>
    public static class LessonCandidates
    {
        public const string New = "new";
        public const string Kept = "kept";
        public const string Dismissed = "dismissed";

        /// <summary>Retention of a lesson written by a mining merge.</summary>
        public const int HistoryLessonDays = 90;

        /// <summary>Where the candidates file lives.</summary>
        public static string FilePath => MemoryPaths.LessonCandidatesFile;

        /// <summary>Read the staging file. On any read or format problem the file is left untouched, null is
        /// returned and <paramref name="problem"/> says why; a missing file is an empty store.</summary>
        public static LessonCandidatesFile Load(out string problem)
        {
            problem = null;
            if (!File.Exists(FilePath))
                return new LessonCandidatesFile();
            try
            {
                var file = JsonSerializer.Deserialize<LessonCandidatesFile>(MemoryStore.ReadShared(FilePath), MemoryStore.Json);
                // Any version other than 1, or a file holding JSON null, is refused rather than
                // overwritten, because Merge and Change throw on a null load.
                if (file == null || file.FormatVersion != 1)
                {
                    problem = "The lesson candidates file " + FilePath + " is empty or of an unknown format; it was left untouched.";
                    return null;
                }
                // Null entries are dropped here so every later lookup can read c.Key and c.Status
                // without a null check.
                file.Candidates = (file.Candidates ?? new List<LessonCandidate>()).Where(c => c != null).ToList();
                return file;
            }
            catch (Exception ex)
            {
                problem = "The lesson candidates file " + FilePath + " could not be read (" + ex.Message + "); it was left untouched.";
                return null;
            }
        }

        /// <summary>The candidates, optionally one status, in pane order: unreviewed first, then kept, then
        /// dismissed, each newest first. An unusable file reads as empty, which is what the pane shows.</summary>
        public static List<LessonCandidate> List(string status = null)
        {
            // The out problem is discarded; the pane shows an unusable file as empty instead of an
            // error.
            var file = Load(out _) ?? new LessonCandidatesFile();
            return (file.Candidates ?? new List<LessonCandidate>())
                   .Where(c => string.IsNullOrEmpty(status) || string.Equals(c.Status, status, StringComparison.OrdinalIgnoreCase))
                   .OrderBy(c => c.Status == New ? 0 : (c.Status == Kept ? 1 : 2))
                   .ThenByDescending(c => c.LastSeen)
                   .ToList();
        }

        /// <summary>The monitor's keep action: a kept candidate becomes one lesson (a dismissed one may be
        /// re-kept), the earlier lesson refreshed in place when it still exists.</summary>
        public static LessonCandidate Keep(string idOrKey, string client = "monitor")
            => Change(idOrKey, candidate => ApplyKeep(candidate, client, auto: false));

        /// <summary>Keep one candidate: revive its earlier lesson without expiry, or add a new one. Used by
        /// <see cref="Keep"/> and, per candidate, by the mining merge when auto-keep is on; it takes no lock
        /// of its own, so it can run inside the merge's.</summary>
        private static void ApplyKeep(LessonCandidate candidate, string client, bool auto)
        {
            candidate.Status = Kept;
            candidate.AutoKept = auto;
            string userFile = MemoryPaths.UserFile;
            // Only lessons still in the Valid set count; when the earlier lesson was deleted or is
            // unreadable, a fresh lesson with no expiry is added and its id replaces the old one.
            var lesson = candidate.LessonId == null ? null : MemoryStore.Load(userFile).Valid.FirstOrDefault(e => e.Id == candidate.LessonId);
            if (lesson != null)   // an earlier lesson of this candidate: revive it in place
            {
                string restored = lesson.Id;
                // Clearing the expiry turns a ninety-day history lesson into a permanent one.
                MemoryStore.Update(userFile, restored, e => { e.ExpiresUtc = null; e.Status = "active"; });
            }
            else
            {
                var added = MemoryStore.Add(userFile, LessonFrom(candidate, client, expires: null));
                candidate.LessonId = added.Id;
            }
        }

        /// <summary>The monitor's dismiss action: never offered again; a lesson made from it is removed
        /// (history lessons only — other lessons are never touched).</summary>
        public static LessonCandidate Dismiss(string idOrKey)
            => Change(idOrKey, candidate =>
            {
                candidate.Status = Dismissed;
                candidate.AutoKept = false;
                string userFile = MemoryPaths.UserFile;
                if (candidate.LessonId != null)
                {
                    string lessonId = candidate.LessonId;
                    var lesson = MemoryStore.Load(userFile).Valid.FirstOrDefault(e => e.Id == lessonId);
                    // Only a lesson whose Source is history is deleted; the link is dropped either
                    // way, so a later keep adds a fresh lesson.
                    if (lesson != null && lesson.Source == "history")
                        MemoryStore.Delete(userFile, new[] { lessonId });
                    candidate.LessonId = null;
                }
            });

        // The mining merge's write step, under the same lock as Keep/Dismiss: groups merge into candidates by
        // key — a fresh candidate gets a stable id and, when lessons are written, one lesson with the
        // ninety-day expiry; a larger or newer group refreshes an existing one (its wording only while it is
        // unreviewed); auto-keep then keeps every still-unreviewed candidate.
        internal static (int added, int changed, int newLessons) Merge(IReadOnlyList<LessonGroup> groups, bool writeLessons, DateTime now, string client, bool autoKeep = false)
            => MemoryStore.Exclusive(() =>
            {
                // Throwing on an unusable file stops the atomic write from replacing it with an
                // empty store.
                var file = Load(out var problem) ?? throw new MemoryFileException(problem);
                int added = 0, changed = 0, newLessons = 0;
                foreach (var group in groups)
                {
                    var existing = file.Candidates.FirstOrDefault(c => c.Key == group.Key);
                    // Only the last five pairs become examples; Math.Max keeps the skip at zero
                    // when a group has fewer than five, so three pairs give three examples.
                    var examples = group.Pairs.Skip(Math.Max(0, group.Pairs.Count - 5))
                                              .Select(p => new LessonExample
                                              {
                                                  FailedCallId = p.Failed.Id,
                                                  WorkedCallId = p.Worked.Id,
                                                  Started = p.Failed.Started,
                                                  Model = p.Failed.Model
                                              })
                                              .ToList();
                    if (existing == null)
                    {
                        existing = new LessonCandidate
                        {
                            Id = LessonMiner.IdOf(group.Key),
                            Key = group.Key,
                            Tool = group.Tool,
                            Text = group.Text,
                            ExampleMessage = group.ExampleMessage,
                            Change = group.Change,
                            Count = group.Count,
                            Status = New,
                            FirstSeen = group.FirstSeen,
                            LastSeen = group.LastSeen,
                            UpdatedUtc = now,
                            Examples = examples
                        };
                        file.Candidates.Add(existing);
                        added++;
                        if (writeLessons)
                            try
                            {
                                // The ninety-day retention is dated from the run that accepted the group.
                                var lesson = LessonFrom(existing, client, now.AddDays(HistoryLessonDays));
                                var added2 = MemoryStore.Add(MemoryPaths.UserFile, lesson);
                                existing.LessonId = added2.Id;
                                newLessons++;
                            }
                            catch (Exception) { }
                    }
                    else if (group.Count > existing.Count || group.LastSeen > existing.LastSeen)
                    {
                        // Count and LastSeen only ever grow, so a smaller group that is merely
                        // newer cannot shrink the count.
                        existing.Count = Math.Max(existing.Count, group.Count);
                        existing.LastSeen = group.LastSeen > existing.LastSeen ? group.LastSeen : existing.LastSeen;
                        existing.Examples = examples;
                        // Kept or dismissed candidates keep the wording the user reviewed; only
                        // count, last-seen and examples move.
                        if (existing.Status == New)
                        {
                            existing.Text = group.Text;
                            existing.ExampleMessage = group.ExampleMessage;
                            existing.Change = group.Change;
                        }
                        existing.UpdatedUtc = now;
                        changed++;
                    }
                }

                // Runs after the group loop, so candidates added in this same run are auto-kept
                // too, and their ninety-day lesson found by LessonId is revived without expiry
                // rather than duplicated.
                if (autoKeep)   // the opt-in convenience: every still-unreviewed candidate after the merge
                    foreach (var candidate in file.Candidates.Where(c => c.Status == New).ToList())
                    {
                        try { ApplyKeep(candidate, client, auto: true); candidate.UpdatedUtc = now; newLessons++; }
                        catch (Exception) { candidate.Status = New; candidate.AutoKept = false; }
                    }
                file.LastMinedUtc = now;
                MemoryStore.WriteAtomically(FilePath, JsonSerializer.Serialize(file, MemoryStore.Json));
                return (added, changed, newLessons);
            });

        /// <summary>Find a candidate by id or key, apply the change and write the file back, all under the
        /// store's lock.</summary>
        private static LessonCandidate Change(string idOrKey, Action<LessonCandidate> change)
            => MemoryStore.Exclusive(() =>
            {
                var file = Load(out var problem) ?? throw new MemoryFileException(problem);
                // Matches by id or by key; the first match wins when one candidate's id equals
                // another's key.
                var candidate = file.Candidates.FirstOrDefault(c => c.Id == idOrKey || c.Key == idOrKey)
                    ?? throw new MemoryValidationException("No lesson candidate '" + idOrKey + "'.");

                change(candidate);
                // Stamped after the change so a thrown change leaves the file unwritten.
                candidate.UpdatedUtc = DateTime.UtcNow;
                MemoryStore.WriteAtomically(FilePath, JsonSerializer.Serialize(file, MemoryStore.Json));
                return candidate;
            });

        private static MemoryEntry LessonFrom(LessonCandidate candidate, string client, DateTime? expires)
        {
            var tags = new List<string> { "history" };
            // Tool names longer than forty characters are left out of the tags; the history tag is
            // always present.
            if (candidate.Tool.Length <= 40) tags.Add(candidate.Tool);
            // Evidence cites only the newest example's failed and worked calls, or is null when
            // there are no examples.
            var last = candidate.Examples.LastOrDefault();
            return new MemoryEntry
            {
                Scope = "user",
                Kind = "lesson",
                Text = LessonMiner.Cut(candidate.Text, 600),
                Tags = tags,
                Source = "history",
                Client = client == null ? null : LessonMiner.Cut(client, 120),
                Evidence = last == null ? null : new MemoryEvidence
                {
                    CallIds = new List<string> { last.FailedCallId, last.WorkedCallId }
                },
                ExpiresUtc = expires
            };
        }
    }
}
