using System;
using System.Collections.Generic;
using System.Diagnostics;
using Tekla.Structures;
using Tekla.Structures.Drawing;
using Tekla.Structures.DrawingInternal;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Run-scoped handle index for the drawings of the open model. Enumerating drawings in
    /// Tekla is a slow native cross-process iteration. A tool enumerates once per refresh
    /// and indexes every drawing it visits. The emitted text carries stable handles, and
    /// follow-up actions resolve through this index.
    ///
    /// <para>Handles are valid only for the model that was open when they were issued.
    /// Opening a different model revokes them all. Before every use a handle is validated
    /// by re-reading the drawing and comparing its ID, mark, name and (when both sides have
    /// one) GUID.</para>
    /// </summary>
    internal static class DrawingIndex
    {
        /// <summary>Hard cap on drawings registered per refresh enumeration.</summary>
        public const int ScanCap = 50_000;

        /// <summary>
        /// Time budget for one refresh enumeration. When it runs out mid-scan, the scan stops
        /// and the refresh reports itself as truncated.
        /// </summary>
        public static readonly TimeSpan ScanTimeBudget = TimeSpan.FromSeconds(60);

        /// <summary>Serializes every operation that touches the index.</summary>
        private static readonly object Gate = new object();

        /// <summary>Drawing id -> retained drawing, valid while <see cref="_modelKey"/> is current.</summary>
        private static readonly Dictionary<int, Entry> ById = new Dictionary<int, Entry>();

        /// <summary>
        /// Model key of the current index — null until the first call. Mutated only inside
        /// <see cref="Gate"/>.
        /// </summary>
        private static string _modelKey;

        /// <summary>
        /// Enumerates the open model's drawings with AutoFetch switched on while the
        /// enumerator is created, and switched off again afterwards.
        /// </summary>
        internal static DrawingEnumerator ListDrawings(DrawingHandler handler)
        {
            // AutoFetch is a static setting, so it stays on only while GetDrawings runs. The
            // finally block resets it even when GetDrawings throws.
            DrawingEnumeratorBase.AutoFetch = true;
            try
            { return handler.GetDrawings(); }
            finally
            { DrawingEnumeratorBase.AutoFetch = false; }
        }

        /// <summary>
        /// Begins one tool call against the open model: computes the model key and flushes
        /// the index if the open model changed. Handle-taking tools then resolve through
        /// <see cref="Resolve"/>.
        /// </summary>
        public static DrawingCallContext BeginCall(DrawingHandler handler, string modelPath)
        {
            string modelKey = DrawingHandles.ComputeModelKey(modelPath);
            lock (Gate)
            {
                EnsureModelLocked(modelKey);
            }
            return new DrawingCallContext(handler, modelKey);
        }

        /// <summary>
        /// Runs one enumeration (of at most <see cref="ScanCap"/> drawings and within
        /// <see cref="ScanTimeBudget"/>): registers every visited drawing (keyed by its Tekla
        /// ID) and returns the handle/drawing pairs the scan yielded. On a complete scan the
        /// index is replaced; on a truncated one the new entries are merged in, and the
        /// reason is recorded on the context.
        /// </summary>
        public static List<(string Handle, Drawing Drawing)> RefreshAll(DrawingCallContext context)
        {
            DrawingEnumerator enumerator = ListDrawings(context.Handler);
            Dictionary<int, Entry> fresh = new Dictionary<int, Entry>();
            List<(string Handle, Drawing Drawing)> listed = new List<(string Handle, Drawing Drawing)>();
            int scanned = 0;
            Stopwatch budget = Stopwatch.StartNew();
            // The count and time checks come before MoveNext so that no drawing is pulled from the
            // enumerator and then dropped once a limit is reached. The truncation test below
            // relies on this, since its extra MoveNext looks only at drawings the loop never
            // reached.
            while (scanned < ScanCap && budget.Elapsed < ScanTimeBudget && enumerator.MoveNext())
            {
                scanned++;
                Drawing drawing = enumerator.Current;
                // Skipped and duplicate drawings still count toward the cap. With 50,000 visits
                // the loop stops even if fewer handles were issued.
                int drawingId = drawing == null ? 0 : GetId(drawing);
                // A drawing without a usable ID gets no handle (nothing stable to resolve).
                if (drawing == null || drawingId <= 0 || fresh.ContainsKey(drawingId))
                {
                    continue;
                }
                Entry entry = new Entry(drawing, drawingId, context.ModelKey);
                fresh[drawingId] = entry;
                listed.Add((entry.Handle, drawing));
            }

            // Truncation: either the count cap or the time budget stopped the loop while
            // more drawings were still available.
            string truncatedReason = null;
            if (scanned >= ScanCap)
            {
                // A scan that stops exactly at the cap may still be complete. One more MoveNext
                // separates "more drawings left" from "exactly ScanCap drawings", and only the
                // first case counts as truncated.
                truncatedReason = enumerator.MoveNext()
                    ? $"the scan stopped at the cap of {ScanCap} drawings"
                    : null;
            }
            else if (budget.Elapsed >= ScanTimeBudget && enumerator.MoveNext())
            {
                truncatedReason = $"the scan stopped after its {ScanTimeBudget.TotalSeconds:0} second time budget";
            }

            lock (Gate)
            {
                // The open model may have changed while the scan ran unlocked. Re-checking under
                // the gate means these entries land in an index keyed to the call's model and
                // never sit alongside another model's entries.
                EnsureModelLocked(context.ModelKey);
                // Only a complete scan can prove that unseen IDs are gone. A truncated scan
                // merges, so entries beyond the stopping point stay resolvable through their
                // earlier handles.
                if (truncatedReason == null)
                {
                    ById.Clear();
                }
                foreach (KeyValuePair<int, Entry> pair in fresh)
                {
                    ById[pair.Key] = pair.Value;
                }
            }

            context.Refreshed = true;
            context.TruncatedReason = truncatedReason;
            return listed;
        }

        /// <summary>
        /// Registers one drawing under its handle in the current call's model. Returns null
        /// when the drawing has no usable ID.
        /// </summary>
        public static string Register(DrawingCallContext context, Drawing drawing)
        {
            int drawingId = GetId(drawing);
            if (drawingId <= 0)
            {
                return null;
            }
            Entry entry = new Entry(drawing, drawingId, context.ModelKey);
            lock (Gate)
            {
                EnsureModelLocked(context.ModelKey);
                ById[drawingId] = entry;
            }
            return entry.Handle;
        }

        /// <summary>
        /// Resolves a parsed drawing handle within a call to its drawing, after the
        /// mandatory validation. First the current index is tried; on a miss the index is
        /// refreshed once per call and the lookup retried. A miss after that is a stop; when
        /// the refresh was truncated, the stop names the cause. Every candidate then passes
        /// <see cref="Validate"/>.
        /// </summary>
        public static Drawing Resolve(DrawingCallContext context, ParsedDrawingHandle handle)
        {
            // A handle carries the key of the model it was issued for. Rejecting a mismatch before
            // any lookup stops a bare drawing ID from resolving to an unrelated drawing in another
            // model.
            if (!string.Equals(handle.ModelKey, context.ModelKey, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"Drawing handle '{handle.Handle}' is stale: it belongs to a different model than the one currently open in Tekla Structures. Call obdedor_find_drawings again.");
            }

            Entry entry = TryGet(context, handle.DrawingId);
            // Refreshed limits each call to one full enumeration, however many handles it
            // resolves. A second miss in the same call fails straight away and does not scan
            // again.
            if (entry == null && !context.Refreshed)
            {
                RefreshAll(context);
                entry = TryGet(context, handle.DrawingId);
            }
            if (entry == null)
            {
                throw new ArgumentException(context.TruncatedReason == null
                    ? $"No drawing found for handle '{handle.Handle}' in the currently open model; it may have been deleted. Call obdedor_find_drawings again."
                    : $"Drawing handle '{handle.Handle}' could not be resolved because {context.TruncatedReason}, so the drawing may exist but was not reached; nothing was done with it. Call obdedor_find_drawings again (its results report truncated=true for the same reason).");
            }

            return Validate(context, entry);
        }

        /// <summary>
        /// Evicts a drawing id from the index (and its label) so the handle goes stale.
        /// </summary>
        public static void Evict(DrawingCallContext context, int drawingId)
        {
            lock (Gate)
            {
                // If the open model has changed, the index has already been flushed. Evicting then
                // would remove a same-numbered ID that belongs to the new model.
                if (string.Equals(_modelKey, context.ModelKey, StringComparison.Ordinal))
                {
                    ById.Remove(drawingId);
                    DrawingLabels.Forget(DrawingHandles.Format(context.ModelKey, drawingId));
                }
            }
        }

        /// <summary>
        /// The drawing's Tekla database ID from its identifier, or 0 when unavailable.
        /// </summary>
        public static int GetId(Drawing drawing)
        {
            // Unlike GetGuid, this does not catch exceptions, so an identifier read failure
            // reaches the caller.
            Identifier identifier = ((DatabaseObject)drawing).GetIdentifier();
            return identifier != null ? identifier.ID : 0;
        }

        /// <summary>
        /// Returns the drawing's GUID, or Guid.Empty when its identifier is unavailable (also
        /// the signal to skip the GUID check during validation).
        /// </summary>
        public static Guid GetGuid(Drawing drawing)
        {
            try
            {
                Identifier identifier = ((DatabaseObject)drawing).GetIdentifier();
                return identifier != null ? identifier.GUID : Guid.Empty;
            }
            catch (Exception)
            {
                // Any failure reading the identifier becomes Guid.Empty. Validation then treats
                // the GUID as absent and skips the GUID check; it does not fail.
                return Guid.Empty;
            }
        }

        /// <summary>Looks up a drawing id in the index for the call's model key.</summary>
        private static Entry TryGet(DrawingCallContext context, int id)
        {
            lock (Gate)
            {
                EnsureModelLocked(context.ModelKey);
                Entry entry;
                return ById.TryGetValue(id, out entry) ? entry : null;
            }
        }

        /// <summary>
        /// Re-reads the entry's drawing through the native API before any action, so a
        /// drawing deleted or changed since the last scan is caught instead of silently
        /// acted on. Checks, in order: database ID, mark, name, then GUID (when both sides
        /// carry a non-empty one). A failed check evicts the handle and throws.
        /// </summary>
        private static Drawing Validate(DrawingCallContext context, Entry entry)
        {
            Drawing drawing = entry.Drawing;
            // The ID is read before Select so that the post-read ID has something to compare
            // against. It is also the ID evicted on failure.
            int actualId = GetId(drawing);

            string failure = null;
            try
            {
                if (!drawing.Select())
                {
                    failure = "the drawing could no longer be read from the drawing database (it was probably deleted)";
                }
            }
            catch (Exception selectFailure)
            {
                failure = $"re-reading the drawing failed: {selectFailure.Message}";
            }

            if (failure == null)
            {
                // The GUID is read after Select, so it reflects the re-read drawing. The entry's
                // GUID was captured when it was indexed.
                Guid actualGuid = GetGuid(drawing);
                if (GetId(drawing) != actualId)
                {
                    failure = "its database ID changed";
                }
                else if (!string.Equals(drawing.Mark ?? string.Empty, entry.Mark, StringComparison.Ordinal))
                {
                    failure = $"its mark changed from '{entry.Mark}' to '{drawing.Mark}'";
                }
                else if (!string.Equals(drawing.Name ?? string.Empty, entry.Name, StringComparison.Ordinal))
                {
                    failure = $"its name changed from '{entry.Name}' to '{drawing.Name}'";
                }
                // GUID — skipped when either side is absent.
                else if (entry.Guid != Guid.Empty && actualGuid != Guid.Empty && entry.Guid != actualGuid)
                {
                    failure = "its GUID changed";
                }
            }

            if (failure != null)
            {
                // Eviction also drops the label. Any later use of this handle then misses the
                // index and triggers a refresh; it never revalidates a stale object.
                Evict(context, actualId);
                throw new ArgumentException(
                    $"Drawing handle '{entry.Handle}' is stale ({failure}); nothing was done with it. Call obdedor_find_drawings again to get current handles.");
            }

            return drawing;
        }

        /// <summary>
        /// Flushes the index when the open model changed. Caller holds <see cref="Gate"/>.
        /// </summary>
        private static void EnsureModelLocked(string modelKey)
        {
            // Ordinal comparison means any difference in the computed key counts as a model
            // change. The first call always flushes, because _modelKey starts as null.
            if (!string.Equals(_modelKey, modelKey, StringComparison.Ordinal))
            {
                ById.Clear();
                _modelKey = modelKey;
            }
        }

        /// <summary>One indexed drawing: the live native object plus the identity evidence its validation checks.</summary>
        private sealed class Entry
        {
            public Entry(Drawing drawing, int id, string modelKey)
            {
                Drawing = drawing;
                Handle = DrawingHandles.Format(modelKey, id);
                Mark = drawing.Mark ?? string.Empty;
                Name = drawing.Name ?? string.Empty;
                Guid = GetGuid(drawing);
                // Records the label for this handle's output lines.
                DrawingLabels.Remember(Handle, Mark, Name);
            }

            public Drawing Drawing { get; }

            public string Handle { get; }

            public string Mark { get; }

            public string Name { get; }

            /// <summary>Drawing GUID at index time (Guid.Empty when unavailable — skipped).</summary>
            public Guid Guid { get; }
        }
    }
}
