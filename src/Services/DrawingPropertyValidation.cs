namespace TeklaMcpServer.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

/// <summary>One validated drawing change: the parsed handle and the new values (null keeps a value).</summary>
internal sealed record DrawingPropertyRequest(ParsedDrawingHandle Handle, string? Name, string? Title1,
      string? Title2, string? Title3);

/// <summary>Validation of obdedor_drawing_properties calls, split out as pure functions so the rules are
/// unit-testable without Tekla. The rules themselves are the product contract, see the
/// drawing-properties tool description: unknown keys are rejected, a call is 1-50 wholly distinct drawings
/// and at least one new value, a value longer than 200 characters is refused rather than truncated, and
/// more than 5 drawings need confirm.</summary>
internal static class DrawingPropertyValidation {
   /// <summary>Hard per-call limit on the number of drawings; bulk sweeps are rejected, not truncated.</summary>
   public const int MaxRows = 50;

   /// <summary>The longest name / title accepted; refused past this, never silently shortened.</summary>
   public const int MaxValueLength = 200;

   /// <summary>A call touching more drawings than this is bulk and needs confirm (or a dry run).</summary>
   public const int MaxWithoutConfirm = 5;

   /// <summary>Validates a drawings array at the trust boundary and returns the normalised requests.
   /// Throws ArgumentException, whose message carries a next step, on any defect; nothing runs then.</summary>
   public static IReadOnlyList<DrawingPropertyRequest> Validate(
         IReadOnlyList<DrawingPropertyChangeDto> rows) {
      // An empty call is refused rather than returning an empty result, so a dropped argument is
      // not taken for success.
      if (rows is null || rows.Count == 0) {
         throw new ArgumentException("drawings must hold at least one row {handle, name?, title1?, title2?, title3?}. Nothing was changed.");
      }

      if (rows.Count > MaxRows) {
         throw new ArgumentException(
               $"Too many rows: {rows.Count} given, {MaxRows} allowed per call. Nothing was changed.");
      }

      var requests = new List<DrawingPropertyRequest>(rows.Count);
      // The key pairs model and drawing id, so the same id in two models is not a duplicate.
      var handles = new HashSet<(string Model, int Id)>();
      for (int i = 0; i < rows.Count; i++) {
         // Each row's errors name its index, e.g. "drawings[3].title1", so the caller can find the
         // bad row.
         DrawingPropertyChangeDto row = rows[i] ?? throw new ArgumentException($"drawings[{i}] is null.");
         string where = $"drawings[{i}]";
         ModelEditValidation.RejectUnknownKeys(row.UnknownKeys, where,
               "handle, name, title1, title2, title3");

         if (string.IsNullOrWhiteSpace(row.Handle)) {
            throw new ArgumentException($"{where}: handle is required (a drawing handle from obdedor_find_drawings).");
         }

         // Parsed here, not in the runner: the per-call duplicate rule compares (model, drawing id).
         ParsedDrawingHandle handle = DrawingHandles.Parse(row.Handle);
         // A second row for one drawing is refused; otherwise the later row would silently
         // overwrite the earlier one.
         if (!handles.Add((handle.ModelKey, handle.DrawingId))) {
            throw new ArgumentException($"{where}: the drawing '{handle.Handle}' is given more than once; give each drawing in one row.");
         }

         // A row must carry at least one value; this also rules out a row holding only a handle.
         if (row.Name is null && row.Title1 is null && row.Title2 is null && row.Title3 is null) {
            throw new ArgumentException($"{where}: nothing to change; give at least one of name, title1, title2, title3.");
         }

         // Only name must be non-blank; a title may be set to an empty or blank string to clear
         // it.
         if (row.Name is not null && row.Name.Trim().Length == 0) {
            throw new ArgumentException($"{where}: name must not be empty (omit it to keep the current name).");
         }

         CheckValue(row.Name, where + ".name");
         CheckValue(row.Title1, where + ".title1");
         CheckValue(row.Title2, where + ".title2");
         CheckValue(row.Title3, where + ".title3");
         requests.Add(new DrawingPropertyRequest(handle, row.Name, row.Title1, row.Title2, row.Title3));
      }

      return requests;
   }

   /// <summary>A call touching more than 5 drawings is a bulk write: it needs confirm (a real write),
   /// dryRun (a preview) or the user's own confirmation; a bare call throws ConfirmRequiredException with a
   /// next step. Thrown before Tekla is touched; dryRun always proceeds and edits nothing.</summary>
   public static void RequireConfirm(IReadOnlyList<DrawingPropertyRequest> requests, bool dryRun, bool confirm) {
      int count = requests.Count;
      // Any one of dryRun, confirm, or a prior user confirmation covering this many drawings lets
      // the call through; five or fewer never need one.
      if (!dryRun && !confirm && count > MaxWithoutConfirm && !ConfirmedByUser.Covers("setDrawingProperties", count)) {
         // The prompt shows a sample of at most five rows, each listing only the fields that row
         // sets.
         string sample = ConfirmedByUser.Sample(requests
               .Select(r => DrawingLabels.Describe(r.Handle.Handle) + " to (" + string.Join(", ", new string?[] {
                  r.Name is null ? null : "name \"" + r.Name + "\"",
                  r.Title1 is null ? null : "title1 \"" + r.Title1 + "\"",
                  r.Title2 is null ? null : "title2 \"" + r.Title2 + "\"",
                  r.Title3 is null ? null : "title3 \"" + r.Title3 + "\""
               }.Where(s => s is not null)) + ")")
               .ToList(), MaxWithoutConfirm);
         throw new ConfirmRequiredException(
               $"refused: {count} drawings is more than {MaxWithoutConfirm}; pass confirm=true to change them (or dryRun=true to preview). Nothing was changed.",
               "setDrawingProperties", count,
               "Change drawing names and titles",
               $"Rename or retitle {count} drawing(s): {sample}? The old values are overwritten in the drawing database (the drawing open in the editor is also saved).");
      }
   }

   /// <summary>A value is refused when longer than 200 characters, never truncated; control characters
   /// (line breaks, tabs) are refused the same way.</summary>
   private static void CheckValue(string? value, string name) {
      if (value is null) {
         return;
      }

      // Length counts UTF-16 code units, so a 200-character limit can allow fewer visible
      // characters when surrogate pairs are present.
      if (value.Length > MaxValueLength) {
         throw new ArgumentException($"{name} is {value.Length} characters; the limit is {MaxValueLength}.");
      }

      // char.IsControl catches tab, CR and LF as well as other control characters.
      if (value.Any(char.IsControl)) {
         throw new ArgumentException(name + " contains a control character (line break, tab, ...), which is not allowed.");
      }
   }
}
