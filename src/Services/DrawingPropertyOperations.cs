namespace TeklaMcpServer.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

/// <summary>Executes a validated obdedor_drawing_properties call against one Drawing Handler. Runs inside the
/// sta watchdog; the caller owns the open model and the handler.</summary>
internal static class DrawingPropertyOperations {
   /// <summary>The obdedor_ wire name of the tool.</summary>
   public const string ToolName = "obdedor_drawing_properties";

   public static SetDrawingPropertiesResultDto Set(Tekla.Structures.Drawing.DrawingHandler handler,
         string? modelPath, IReadOnlyList<DrawingPropertyRequest> requests, bool dryRun,
         bool includeIssued = false) {
      // One call context for all rows, so every handle in the batch resolves against the same
      // model and index.
      DrawingCallContext scope = DrawingIndex.BeginCall(handler, modelPath);
      // The drawing open in the editor, so a write to it can be committed and saved.
      Tekla.Structures.Drawing.Drawing? activeBefore = handler.GetActiveDrawing();
      // Zero means no drawing is open; real ids are compared only when openId is positive.
      int openId = activeBefore == null ? 0 : DrawingIndex.GetId(activeBefore);
      var rows = new List<DrawingPropertyRowResultDto>(requests.Count);
      int changed = 0, failed = 0, skipped = 0;
      foreach (DrawingPropertyRequest r in requests) {
         string? mark = null;
         var fields = new List<DrawingPropertyFieldDto>();
         try {
            // Resolve may throw for a stale or foreign handle; the catch below turns that into one
            // failed row and the loop goes on.
            Tekla.Structures.Drawing.Drawing drawing = DrawingIndex.Resolve(scope, r.Handle);
            mark = drawing.Mark;
            string? protectedState = DescribeProtected(drawing, includeIssued);
            if (protectedState is not null) {
               // Skipped as a whole: locked / issued / frozen drawings keep their values.
               rows.Add(new DrawingPropertyRowResultDto(r.Handle.Handle, false, mark, fields, protectedState, true));
               skipped++;
               continue;
            }

            // The requested fields, in a fixed order; the worklist keeps the changed ones.
            var plan = new List<Field>();
            // Name is planned before the titles, so the log and the read-back always list fields
            // in this order.
            Plan(plan, "name", drawing.Name, r.Name, d => d.Name, (d, v) => d.Name = v);
            Plan(plan, "title1", drawing.Title1, r.Title1, d => d.Title1, (d, v) => d.Title1 = v);
            Plan(plan, "title2", drawing.Title2, r.Title2, d => d.Title2, (d, v) => d.Title2 = v);
            Plan(plan, "title3", drawing.Title3, r.Title3, d => d.Title3, (d, v) => d.Title3 = v);
            // Ordinal comparison: a change in case or a single character counts as a change, and
            // equal values are not written again.
            List<Field> changes = plan.Where(p => !string.Equals(p.Before, p.Wanted, StringComparison.Ordinal)).ToList();

            // The log lists every requested field as the call found it, changed or not.
            fields.AddRange(plan.Select(p => new DrawingPropertyFieldDto(p.Name, p.Before, p.Wanted, null, null)));

            // A row whose every value already matches is counted as skipped but reported as
            // success, so a repeated call is harmless.
            if (changes.Count == 0) {
               rows.Add(new DrawingPropertyRowResultDto(r.Handle.Handle, true, mark, fields,
                     "Skipped: every given value is already set.", true));
               skipped++;
               continue;
            }

            // A dry run counts would-be changes as changed, so the totals match what a real run
            // would report if every write succeeded.
            if (dryRun) {
               rows.Add(new DrawingPropertyRowResultDto(r.Handle.Handle, true, mark, fields,
                     "Dry run: would change " + string.Join(", ", changes.Select(c => c.Name)) + ".", false));
               changed++;
               continue;
            }

            foreach (Field change in changes) {
               change.Write(drawing, change.Wanted);
            }

            // Fields are set on the object first and Modify writes them together; a false here
            // means none of them is confirmed.
            if (!drawing.Modify()) {
               rows.Add(new DrawingPropertyRowResultDto(r.Handle.Handle, false, mark, fields,
                     DrawingWrites.DescribeFailure(drawing, "Modify") + " Nothing is confirmed as changed.", false));
               failed++;
               continue;
            }

            // Re-registered after Modify so later lookups in this call see the updated drawing.
            DrawingIndex.Register(scope, drawing);

            // Only the drawing open in the editor is committed and saved.
            bool isOpen = openId > 0 && DrawingIndex.GetId(drawing) == openId;
            bool? committed = null;
            string commit;
            if (isOpen) {
               // The drawing is the one active in the editor, found at the start of the call, so it
               // is saved as well.
               DrawingCommitResult save = DrawingWrites.CommitAndSave(
                  handler, drawing, DrawingPropertyOperations.ToolName, save: true);
               committed = save.Committed;
               commit = save.Describe();
            }
            else {
               commit = "The drawing is not open in the editor, so Modify() alone wrote it (no commit or save step).";
            }

            // Confirmation from a fresh read back per requested field.
            bool confirmed = true;
            var failures = new List<string>();
            // Confirmation re-selects the drawing from the database rather than trusting the
            // object the values were just written to.
            if (!DrawingWrites.TrySelect(drawing, out string selectError)) {
               confirmed = false;
               failures.Add("could not re-read the drawing to confirm: " + selectError);
            }
            else {
               // The pre-write log is replaced by entries that carry the value actually read back.
               fields.Clear();
               foreach (Field c in plan) {
                  string actual = c.Read(drawing);
                  // Unchanged fields get a null match flag: they were not written, so there is
                  // nothing to confirm.
                  if (!changes.Contains(c)) {
                     fields.Add(new DrawingPropertyFieldDto(c.Name, c.Before, c.Wanted, actual, null));
                     continue;
                  }

                  bool match = string.Equals(actual, c.Wanted, StringComparison.Ordinal);
                  fields.Add(new DrawingPropertyFieldDto(c.Name, c.Before, c.Wanted, actual, match));
                  if (!match) {
                     confirmed = false;
                     failures.Add(c.Name + " reads back '" + actual + "', not '" + c.Wanted + "'");
                  }
               }
            }

            // Only an explicit false fails the row; null, meaning no commit was attempted, leaves
            // confirmation to the read-back.
            if (isOpen && committed.GetValueOrDefault() == false && committed.HasValue) {
               confirmed = false;
               failures.Add("CommitChanges failed");
            }

            string text = (confirmed ? "Changed " + string.Join(", ", changes.Select(c => c.Name)) + ". " :
                  "NOT confirmed: " + string.Join("; ", failures) + ". ") + commit;
            rows.Add(new DrawingPropertyRowResultDto(r.Handle.Handle, confirmed, mark, fields, text, false, committed));
            if (confirmed) {
               changed++;
            }
            else {
               failed++;
            }
         }
         catch (Exception ex) {
            // Fields logged before the throw are kept so the row shows how far it got.
            rows.Add(new DrawingPropertyRowResultDto(r.Handle.Handle, false, mark, fields, ex.Message, false));
            failed++;
         }
      }

      return new SetDrawingPropertiesResultDto(rows, changed, failed, skipped, dryRun);
   }

   /// <summary>One addressable field: its given value joins the plan (read and write through the drawing
   /// object, a null read taken as empty). A null given value leaves the field out of the plan.</summary>
   private static void Plan(List<Field> plan, string name, string? before, string? wanted,
         Func<Tekla.Structures.Drawing.Drawing, string?> read, Action<Tekla.Structures.Drawing.Drawing, string> write) {
      // Null means keep the current value, so the field is neither written nor checked.
      if (wanted is null) {
         return;
      }

      // Null reads become empty so an unset title compares equal to a requested empty string.
      plan.Add(new Field(name, before ?? string.Empty, wanted, d => read(d) ?? string.Empty, write));
   }

   /// <summary>Why the drawing must keep its values whole, or null: issued (unless includeIssued is set,
   /// and even then Tekla keeps it issued), locked or frozen.</summary>
   private static string? DescribeProtected(Tekla.Structures.Drawing.Drawing drawing, bool includeIssued) {
      var reasons = new List<string>();
      if (drawing.IsIssued && !includeIssued) {
         reasons.Add("issued");
      }

      if (drawing.IsLocked) {
         reasons.Add("locked");
      }

      if (drawing.IsFrozen) {
         reasons.Add("frozen");
      }

      if (reasons.Count == 0) {
         return null;
      }

      // Anything besides issued alone needs an unlock or unfreeze in Tekla.
      if (!reasons.SequenceEqual(new[] { "issued" })) {
         string cause = "the drawing is " + string.Join(", ", reasons);
         return "Skipped: " + cause + ". Unlock / unfreeze it in Tekla first" +
               (reasons.Contains("issued") ? "; an issued drawing also needs includeIssued=true." : ".");
      }

      return "Skipped: the drawing is issued, so a change alters what was sent out. " +
            "Tekla allows it: pass includeIssued=true to change it anyway (it stays issued).";
   }

   /// <summary>One planned field: its before value, the wanted value, and the paired read / write.</summary>
   private sealed record Field(string Name, string Before, string Wanted,
         Func<Tekla.Structures.Drawing.Drawing, string> Read, Action<Tekla.Structures.Drawing.Drawing, string> Write);
}
