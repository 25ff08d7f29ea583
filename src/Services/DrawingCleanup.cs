/*
 * Finds drawings whose model objects no longer exist, in three steps run in order: Collect reads
 * the object ids each drawing points at, Existing looks those ids up in the model, and Combine
 * classifies every collected drawing and builds the result with a suggested next step. Doubt is
 * resolved toward keeping a drawing: an unread or partly read id list carries a 0 marker, and an
 * id that failed or was never looked up counts as alive. Each of the first two phases has item and
 * time caps, and any stop is carried into the result as a reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures;
using Tekla.Structures.Drawing;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// TruncatedReason is null only when every matching drawing was read; otherwise it says which
    /// cap or budget stopped the scan.
    /// </summary>
    /// <summary>
    /// A drawing and the ids of the model objects it points at; an id of 0 marks a list read incompletely.
    /// </summary>
    internal sealed record DrawingModelObjects(
        string DrawingHandle, string Mark, string Name, string DrawingType, string UpToDateStatus,
        bool IsIssued, bool IsLocked, List<int> ObjectIds);

    /// <summary>
    /// Drawings holds only drawings that passed the type filter and were read before a cap stopped
    /// the scan; TruncatedReason stays null only when neither this scan nor the drawing index
    /// reported stopping early.
    /// </summary>
    internal sealed record OrphanCollection(IReadOnlyList<DrawingModelObjects> Drawings, string? TruncatedReason);

    /// <summary>
    /// Alive holds ids that resolved, failed to look up, or were skipped by the budget, so absence
    /// from it is the only evidence an object is gone.
    /// </summary>
    internal sealed record OrphanExistence(HashSet<int> Alive, string? TruncatedReason);

    // Both scans are capped, and a cap being reached is reported rather than read as "nothing more to see".
    internal static class OrphanDrawingOperations
    {
        /// <summary>
        /// Counts only drawings that pass the type filter; the same budget also stops the scan
        /// after PhaseTimeBudget.
        /// </summary>
        public const int MaxDrawingsScanned = 5_000;
        /// <summary>
        /// Hitting this cap appends a 0 marker, so the drawing is never condemned on a partial
        /// list.
        /// </summary>
        private const int MaxIdentifiersPerDrawing = 2_000;
        /// <summary>
        /// Checked before each drawing is read, so the total can overshoot: at 99,000, a drawing
        /// with 2,000 ids brings it to 101,000 and only the next drawing is refused.
        /// </summary>
        public const int MaxTotalIdentifiers = 100_000;

        /// <summary>
        /// Applied separately in Collect and in Existing, so a full run can take up to twice this.
        /// </summary>
        private static readonly TimeSpan PhaseTimeBudget = TimeSpan.FromSeconds(60);

        public static OrphanCollection Collect(DrawingHandler handler, string? modelPath, string? drawingType)
        {
            // The context's TruncatedReason is read only after the loop, once RefreshAll has been
            // enumerated.
            var context = DrawingIndex.BeginCall(handler, modelPath);
            var found = new List<DrawingModelObjects>();
            var budget = new ItemTimeBudget(MaxDrawingsScanned, PhaseTimeBudget);
            var identifiers = 0;
            string? truncated = null;

            foreach (var (handle, drawing) in DrawingIndex.RefreshAll(context))
            {
                var type = drawing.DrawingTypeStr ?? string.Empty;
                // A blank drawingType disables the filter; otherwise the trimmed value is compared
                // case-insensitively, with a null type compared as empty.
                if (!string.IsNullOrWhiteSpace(drawingType)
                    && !string.Equals(type, drawingType.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;

                // Filtered-out drawings skip this check, so they cost no budget.
                if (!budget.TryTakeItem())
                {
                    truncated = budget.DescribeExceeded("drawings") ?? "the drawing scan budget was reached";
                    break;
                }

                if (identifiers >= MaxTotalIdentifiers)
                {
                    truncated = $"the identifier cap of {MaxTotalIdentifiers} model objects across all drawings was reached";
                    break;
                }

                // Can end with more than MaxIdentifiersPerDrawing entries: 2,000 ids plus the 0
                // marker gives 2,001.
                var ids = new List<int>();
                try
                {
                    foreach (var identifier in handler.GetModelObjectIdentifiers(drawing))
                    {
                        if (ids.Count >= MaxIdentifiersPerDrawing)
                        {
                            // "0" makes the drawing count as incompletely read, so it is kept rather than
                            // condemned on a partial read.
                            ids.Add(0);
                            break;
                        }
                        ids.Add(identifier.ID);
                    }
                }
                catch (Exception)
                {
                    // A failure mid-enumeration keeps the ids read so far and adds the marker, so
                    // the drawing counts as incomplete.
                    ids.Add(0);
                }

                // The 0 markers count toward MaxTotalIdentifiers as well.
                identifiers += ids.Count;
                found.Add(new DrawingModelObjects(
                    handle, drawing.Mark ?? string.Empty, drawing.Name ?? string.Empty,
                    type, drawing.UpToDateStatus.ToString(), drawing.IsIssued, drawing.IsLocked, ids));
            }

            // The index's reason comes first, joined to this scan's with "; ".
            if (context.TruncatedReason != null)
                truncated = truncated == null
                    ? context.TruncatedReason
                    : context.TruncatedReason + "; " + truncated;

            return new OrphanCollection(found, truncated);
        }

        public static OrphanExistence Existing(Model model, IEnumerable<int> ids)
        {
            // Drops the 0 markers and duplicates, so each object is looked up once however many
            // drawings list it.
            var distinct = ids.Where(id => id > 0).Distinct().ToList();
            var alive = new HashSet<int>();
            var budget = new ItemTimeBudget(MaxTotalIdentifiers, PhaseTimeBudget);
            string? truncated = null;

            foreach (var id in distinct)
            {
                if (!budget.TryTakeItem())
                {
                    // Not looked up at all is read the same as a lookup failure: still there, never the
                    // other way round. Calling it dead without having asked would be the worst possible
                    // default for a report about deleting things.
                    truncated ??= budget.DescribeExceeded("model object lookups") ?? "the lookup budget was reached";
                    alive.Add(id);
                    continue;
                }
                try
                {
                    // Any non-null result counts as existing; null means the id no longer
                    // resolves.
                    if (model.SelectModelObject(new Identifier(id)) != null)
                        alive.Add(id);
                }
                catch (Exception)
                {
                    alive.Add(id);
                }
            }

            return new OrphanExistence(alive, truncated);
        }

        /// <summary>
        /// maxResults caps only the returned rows; orphans still counts every orphan among the
        /// collected drawings.
        /// </summary>
        public static OrphanDrawingsResultDto Combine(OrphanCollection collection, OrphanExistence existence, int maxResults)
        {
            var drawings = collection.Drawings;
            var alive = existence.Alive;
            var rows = new List<OrphanDrawingDto>();
            var orphans = 0;

            foreach (var drawing in drawings)
            {
                // Duplicates within one list are counted each time. For ids [5, 7] with only 7
                // alive: dead 1, stillAlive 1, so not an orphan, and the reason reads "1 of its 2
                // model object(s) still exist."
                var dead = drawing.ObjectIds.Count(id => id > 0 && !alive.Contains(id));
                var stillAlive = drawing.ObjectIds.Count(id => id > 0 && alive.Contains(id));
                var incomplete = drawing.ObjectIds.Any(id => id <= 0);

                // A drawing still listing even one object that resolves is not an orphan, whatever else
                // it points at; condemning it on mixed evidence is how a report turns into a deletion.
                var isOrphan = !incomplete && stillAlive == 0;

                // Checked in this order, so an incomplete list gets that reason even if some ids
                // resolved; an empty list without a marker is an orphan.
                var reason = incomplete
                    ? "The drawing's model objects could not be read completely (or it points at more than were read), "
                      + "so it is not treated as an orphan."
                    : stillAlive > 0
                        ? $"{stillAlive} of its {drawing.ObjectIds.Count} model object(s) still exist."
                        : drawing.ObjectIds.Count == 0
                            ? "The drawing points at no model object at all."
                            : $"All {dead} of its model objects have been deleted from the model.";

                if (isOrphan) orphans++;

                if (rows.Count < maxResults && isOrphan)
                    rows.Add(new OrphanDrawingDto(
                        drawing.DrawingHandle, drawing.Mark, drawing.Name, drawing.DrawingType,
                        drawing.UpToDateStatus, drawing.IsIssued, drawing.IsLocked,
                        drawing.ObjectIds.Count, dead, reason));
            }

            var reasons = new List<string>();
            if (collection.TruncatedReason != null)
                reasons.Add(collection.TruncatedReason);
            if (existence.TruncatedReason != null)
                reasons.Add(existence.TruncatedReason + " (model objects not looked up were treated as still existing)");

            var truncated = reasons.Count > 0;
            // Counted over the returned rows only.
            var issued = rows.Count(r => r.IsIssued || r.IsLocked);
            // "Nothing to clean up" is withheld when truncated, since unexamined drawings may
            // still be orphans.
            var next = orphans == 0
                ? $"None of the {drawings.Count} drawing(s) examined is an orphan: each still has at least one model object."
                  + (truncated ? string.Empty : " Nothing to clean up.")
                : $"{orphans} of {drawings.Count} drawing(s) point at no model object that still exists. Delete them with "
                  + "obdedor_delete_drawings (drawingHandles from here, confirm=true), which re-validates every handle "
                  + "first. "
                  + (issued > 0
                      ? $"{issued} of them is issued or locked and will be skipped unless you pass "
                        + "includeIssuedOrLocked=true. "
                      : string.Empty)
                  + "Check a few in Tekla before deleting: this reports what the model says, and a drawing kept "
                  + "deliberately for a part that no longer exists looks exactly the same.";

            if (truncated) next += " INCOMPLETE: " + string.Join("; ", reasons)
                + ". Drawings past that point were not examined, so more orphans may exist; narrow the scan "
                + "with drawingType and run it again.";

            // The drawing count is of drawings collected, not of every drawing in the model.
            return new OrphanDrawingsResultDto(rows, orphans, drawings.Count, truncated, next);
        }
    }
}
