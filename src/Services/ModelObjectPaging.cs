/*
 * Turns matched model objects into pages of object summaries, and keeps the ordered ids so later
 * pages can be served without scanning again. Page sorts matches by id and slices them; KeepScan
 * stores those sorted ids under a key when a further page exists, and TryKeptPage serves later
 * offsets from such a kept scan. TryIdPage gets its ids from an enumerator and keeps them the same
 * way. ReadPage selects each id from the model again, so objects gone since the scan, or refused
 * by the filter, are counted rather than listed.
 */
using System;
using System.Collections.Generic;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>Tool-neutral object id page over ordered matches.</summary>
    internal static class ModelObjectPaging
    {
        public static List<ObjectSummaryDto> Page(List<ModelObject> matches, int offset, int limit, out PageSlice slice)
        {
            // Sorting the caller's list in place by id gives the same order on every call, so an
            // offset points at the same objects on the next page.
            matches.Sort((a, b) => a.Identifier.ID.CompareTo(b.Identifier.ID));
            slice = Paging.Slice(matches.Count, offset, limit);
            List<ObjectSummaryDto> page = new List<ObjectSummaryDto>(slice.Count);
            for (int i = slice.Start; i < slice.Start + slice.Count; i++)
                page.Add(ObjectSummaries.From(matches[i]));
            return page;
        }

        public static bool TryKeptPage(Tekla.Structures.Model.Model model, string key, int offset, int limit,
                                       out List<ObjectSummaryDto> page, out PageSlice slice, out KeptScans.Scan scan, out string note,
                                       Func<ModelObject, bool> accept = null)
        {
            page = new List<ObjectSummaryDto>();
            slice = Paging.Slice(0, 0, limit);
            note = string.Empty;
            scan = null;
            // A first page (offset zero or below) always falls back to a fresh scan, so a new
            // request never reuses stale ids.
            if (offset <= 0) return false;
            string reason;
            scan = KeptScans.TryGet(key, out reason);
            if (scan == null) return false;

            slice = Paging.Slice(scan.Ids.Count, offset, limit);
            page = ReadPage(model, scan.Ids, slice, accept, out int gone, out int rejected);
            // The slice's own message, such as an offset past the end, comes before the kept-scan
            // note.
            note = slice.Message == null ? KeptScans.PageNote(scan, gone) : slice.Message + " " + KeptScans.PageNote(scan, gone);
            string dropped = IdScanRules.DroppedNote(rejected);
            if (dropped != null) note += " " + dropped;
            return true;
        }

        public static bool TryIdPage(Tekla.Structures.Model.Model model, Func<ModelObjectEnumerator> create,
                                     Func<ModelObject, bool> accept, string key, ResumableRuns.Stamp began, int offset, int limit,
                                     out List<ObjectSummaryDto> page, out PageSlice slice, out string note)
        {
            page = new List<ObjectSummaryDto>();
            slice = Paging.Slice(0, 0, limit);
            note = null;
            int[] ids = EnumeratorIds.Scan(create);
            if (ids == null) return false;

            slice = Paging.Slice(ids.Length, offset, limit);
            page = ReadPage(model, ids, slice, accept, out int gone, out int rejected);
            // Ids are kept only when a further page exists; a last or only page leaves nothing
            // behind.
            if (key != null && slice.NextOffset.HasValue)
                KeptScans.Keep(key, began, new KeptScans.Scan(ids, ids.Length, null, began.Utc));
            // Unlike TryKeptPage, deleted and refused objects are reported as one total.
            note = IdScanRules.DroppedNote(gone + rejected);
            return true;
        }

        private static List<ObjectSummaryDto> ReadPage(Tekla.Structures.Model.Model model, IReadOnlyList<int> ids, PageSlice slice,
                                                       Func<ModelObject, bool> accept, out int gone, out int rejected)
        {
            List<ObjectSummaryDto> page = new List<ObjectSummaryDto>(slice.Count);
            gone = 0;
            rejected = 0;
            for (int i = slice.Start; i < slice.Start + slice.Count; i++)
            {
                ModelObject o = model.SelectModelObject(new Tekla.Structures.Identifier(ids[i]));
                // A page can hold fewer entries than slice.Count: with a count of 50, three
                // deleted ids and two refused objects leave 45.
                if (o == null) { gone++; continue; }
                if (accept != null && !accept(o)) { rejected++; continue; }
                page.Add(ObjectSummaries.From(o));
            }
            return page;
        }

        public static void KeepScan(string key, ResumableRuns.Stamp began, List<ModelObject> sortedMatches, int scanned, string stopReason, PageSlice slice)
        {
            if (key == null || !slice.NextOffset.HasValue) return;
            int[] ids = new int[sortedMatches.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = sortedMatches[i].Identifier.ID;
            KeptScans.Keep(key, began, new KeptScans.Scan(ids, scanned, stopReason, began.Utc));
        }

        public static int SelectAll(List<ModelObject> matches, out bool accepted)
        {
            accepted = false;
            if (matches.Count == 0) return 0;
            accepted = new Tekla.Structures.Model.UI.ModelObjectSelector().Select(new System.Collections.ArrayList(matches));
            // When the selector does not accept the selection, the result is 0 rather than the
            // number of matches.
            return accepted ? matches.Count : 0;
        }
    }
}
