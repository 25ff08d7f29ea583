namespace TeklaMcpServer.Services
{
    // The block that tells a caller what a script run changed and what obdedor_undo_plan can do about it.
    // One place words it, for the preview before a run and for the record after it, so the two say
    // the same thing and say it without padding.
    public static class ScriptRecordSummary
    {
        // The most GUIDs listed on the record. The counts say how many there are.
        public const int MaxListed = 50;

        // The most not-undoable notes listed on the record.
        public const int MaxNotes = 10;

        public const string AuditHint = "obdedor_audit_model (welds not touching, bolts through one part, loose parts, member ends) is the check that covers it";

        // What the run says up front, before anything has run: what the recorder can record for it,
        // and what obdedor_undo_plan will be able to take back afterwards. dryRun only changes the sentence.
        public static Models.ScriptRecordDto Preview(
            bool recorded,
            int recordedCalls,
            System.Collections.Generic.IReadOnlyList<string> notRecorded,
            string problem,
            bool dryRun)
        {
            var dto = new Models.ScriptRecordDto
            {
                Recorded = recorded,
                Undoable = recorded && notRecorded.Count == 0,
                NotRecorded = notRecorded.Count == 0 ? null : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(notRecorded, 20)),
            };
            var willRecord = dryRun ? "A run records" : "This run records";
            dto.Note = !recorded
                ? (dryRun ? "A run would NOT record" : "This run does NOT record") + " the script's model changes for an undo (" + (problem ?? "no write call can be recorded") + "): obdedor_undo_plan cannot take them back; " + AuditHint + "."
                : notRecorded.Count == 0
                ? willRecord + " " + ScriptChangeLog.Plural(recordedCalls, "write call") + " of the script for an undo (obdedor_undo_plan), with the post-write check and the origin tag on what it creates."
                : willRecord + " " + ScriptChangeLog.Plural(recordedCalls, "write call") + " for an undo, but NOT " + ScriptChangeLog.Plural(notRecorded.Count, "other write call") + " (" + string.Join(", ", System.Linq.Enumerable.Take(notRecorded, 3)) + (notRecorded.Count > 3 ? ", ..." : string.Empty) + "): what those change is not undoable; " + AuditHint + ".";
            return dto;
        }

        // What actually happened, folded over the up-front answer. The run never fails for it: a run
        // that wrote in place is real even when the recorder missed it, and the caller reads Recorded
        // here instead of being refused. Undoable needs the record fully undoable and a history line
        // for what obdedor_undo_plan walks.
        public static Models.ScriptRecordDto After(
            Models.ScriptRecordDto preview, ScriptChangeRecord record, string id, bool started,
            bool inHistory, bool? committed, bool commitAsked)
        {
            // The preview's up-front words are only what the recorder could say before anything ran;
            // what actually happened replaces them.
            var dto = preview ?? new Models.ScriptRecordDto { Recorded = record?.Recorded ?? false };
            dto.Id = id;
            dto.Events = record?.Events;
            // A script that never started changed nothing, so whatever the preview promised is
            // withdrawn before any record is read.
            if (!started)
            {
                dto.Recorded = false;
                dto.Undoable = false;
                dto.Note = "The script did not run, so it changed nothing.";
                return dto;
            }
            if (record == null || !record.Recorded)
            {
                // A script that ran without the recorder: what it wrote is real, and obdedor_undo_plan
                // cannot take it back.
                var why = record == null && preview?.Recorded == true
                    ? "the script host stopped before it reported what it recorded"
                    : "the script ran as written, without the recorder";
                dto.Recorded = false;
                dto.Undoable = false;
                dto.Note = "The script's model changes were NOT recorded for an undo (" + why + "): obdedor_undo_plan cannot take them back and no post-write check ran on them; " + AuditHint + ".";
                return dto;
            }

            // The write calls the preview found it could not record stay on the record.
            record.NotRecorded = dto.NotRecorded;
            dto.Recorded = true;
            dto.Created = record.Created.Count;
            dto.CreatedGuids = record.Created.Count == 0 ? null : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(record.Created, MaxListed));
            dto.CreatedByType = record.CreatedByType.Count == 0
                ? null
                : new System.Collections.Generic.Dictionary<string, int>(record.CreatedByType, System.StringComparer.Ordinal);
            dto.Modified = record.Modified;
            dto.ModifiedRestorable = record.ModifiedRestorable;
            dto.Deleted = record.Deleted.Count;
            dto.CreatedThenDeleted = record.CreatedThenDeleted;
            dto.NotUndoable = record.NotUndoable.Count == 0 ? null : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(record.NotUndoable, MaxNotes));
            // Undoable is stricter than FullyUndoable: even a fully undoable record is not
            // undoable when the run stayed out of the change history, since that history is what
            // obdedor_undo_plan walks.
            dto.Undoable = record.FullyUndoable && inHistory;

            dto.Note = Sentence(record, inHistory, committed, commitAsked);
            return dto;
        }

        // The counts the note opens with, in the order a change is walked: what went in, what changed,
        // what came out, what came and went.
        public static string Counts(ScriptChangeRecord record)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (record.Created.Count > 0)
            {
                parts.Add("created " + record.Created.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ByType(record.CreatedByType));
            }
            if (record.Modified > 0)
            {
                // The restorable count is shown only when it differs, so "modified 4 (3
                // restorable)" means one modification cannot be restored, and a plain "modified 4"
                // means all four can.
                parts.Add("modified " + record.Modified.ToString(System.Globalization.CultureInfo.InvariantCulture) + (record.ModifiedRestorable == record.Modified ? string.Empty : " (" + record.ModifiedRestorable.ToString(System.Globalization.CultureInfo.InvariantCulture) + " restorable)"));
            }
            if (record.Deleted.Count > 0)
            {
                parts.Add("deleted " + record.Deleted.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            if (record.CreatedThenDeleted > 0)
            {
                parts.Add(record.CreatedThenDeleted.ToString(System.Globalization.CultureInfo.InvariantCulture) + " created and deleted again");
            }
            // An empty record still yields words, so the note never reads "changes ()".
            return parts.Count == 0 ? "no model change" : string.Join(", ", parts);
        }

        // The created objects by what they are, most first: the GUIDs say which ones went in, the
        // counts say what they were.
        private static string ByType(System.Collections.Generic.IReadOnlyDictionary<string, int> counts)
        {
            if (counts.Count == 0)
            {
                return string.Empty;
            }
            // Ties in count fall back to ordinal key order so the same record always prints the
            // same five types; with counts 3 beam, 3 bolt and 1 plate this gives "3 beam, 3 bolt,
            // 1 plate".
            var shown = System.Linq.Enumerable.Take(
                System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderByDescending(counts, c => c.Value),
                    c => c.Key,
                    System.StringComparer.Ordinal),
                5);
            // Beyond five types ", ..." marks the cut; the total in front of the parentheses still
            // counts every created object.
            return " (" + string.Join(", ", System.Linq.Enumerable.Select(shown, c => c.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + c.Key)) + (counts.Count > 5 ? ", ..." : string.Empty) + ")";
        }

        // What the run changed and what obdedor_undo_plan can do about it: undo reverses what the change
        // history recorded for it, and whether that history holds what ran is what inHistory says.
        // What is not undoable is for obdedor_audit_model, as the notes and the hint to the caller say.
        public static string Sentence(ScriptChangeRecord record, bool inHistory, bool? committed, bool commitAsked)
        {
            var counts = Counts(record);
            // Without history the wording splits on commitAsked: a commit that was asked for yet
            // left no history line is put down to recordCalls being off or a failed commit, and
            // commit=false is put down to the changes still being pending.
            var history = inHistory
                ? "it goes into the change history, so obdedor_undo_plan takes it back"
                : commitAsked
                    ? "it is NOT in the change history (history.recordCalls is off, or the commit failed), so obdedor_undo_plan cannot take it back"
                    : "commit=false: only committed writes go into the change history, so obdedor_undo_plan cannot take these pending changes back";
            if (record.FullyUndoable)
            {
                return "Recorded the script's changes (" + counts + "): " + history + ".";
            }

            // Both kinds of loss are shown in one list, record notes first and then unrecorded
            // write calls, so the count of extra notes covers both.
            var notes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(
                record.NotUndoable,
                System.Linq.Enumerable.Select(record.NotRecorded ?? new System.Collections.Generic.List<string>(), n => "write call " + n + " is not recorded")));
            return "Recorded the script's changes (" + counts + "), "
                + (inHistory ? "and obdedor_undo_plan takes back what is recorded" : history)
                + "; NOT undoable: " + string.Join("; ", System.Linq.Enumerable.Take(notes, 2)) + (notes.Count > 2 ? "; and " + (notes.Count - 2).ToString(System.Globalization.CultureInfo.InvariantCulture) + " more (record.notUndoable)" : string.Empty) + ". "
                + "For what is not undoable, " + AuditHint + ".";
        }
    }
}
