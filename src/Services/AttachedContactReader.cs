/*
 * Reads, before a part edit, what the part's welds and bolt groups touch. After the edit it
 * compares those same objects again, but only for parts marked as edited, and turns what got worse
 * into findings. The expected order is Before for each part, MarkEdited for the parts actually
 * changed, then Finish; Finish ignores entries whose part id was never marked. Before caches the
 * other welded part's face outlines, and Finish reuses them unless that part was itself edited. An
 * object ceiling and a stopwatch started in the constructor limit the pre-edit reads, while Finish
 * runs its own stopwatch; whatever either budget cuts off is counted as not checked and given a
 * reason.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The contact check after a part edit. Before the edit, each part's welds and bolt groups are read: the gap between the welded parts and how many bolt
    /// positions pass through the part. After the edit the same objects are read again for the parts that were edited, and only what the edit made worse is
    /// reported. A gap that already existed before the edit is noted as not caused by it. The re-check is spent inside its own time and object budget.
    /// </summary>
    internal sealed class AttachedContactReader
    {
        /// <summary>
        /// At most this many attached objects are read before the edit, summed over every Before
        /// call on this instance; Spent compares _objects against it.
        /// </summary>
        private const int Ceiling = 300;
        /// <summary>
        /// Margin handed to NearHandles when an object's bounding box is tested against the
        /// handles.
        /// </summary>
        private const double Collar = 500.0;
        /// <summary>
        /// Enumerate stops after this many welds, or this many bolt groups, per part; a part with
        /// 150 welds keeps only the first 100 the enumerator yields.
        /// </summary>
        private const int MaxAttachedPerKind = 100;

        private readonly Model _model;
        private readonly ILogger _log;
        private readonly Stopwatch _clock;
        /// <summary>
        /// Keyed by part id, and holds only parts with at least one weld or bolt item; a second
        /// Before for the same part replaces its entry.
        /// </summary>
        private readonly Dictionary<int, Entry> _entries;
        private readonly HashSet<int> _edited;
        /// <summary>
        /// Keyed by the other part's id; a null value is kept too, so a failed read is not retried
        /// unless the part was edited.
        /// </summary>
        private readonly Dictionary<int, FaceSet> _otherFaces;
        private readonly List<string> _notes;
        /// <summary>
        /// Counts only objects that passed the handle filter and were read before the edit, not
        /// every attached object.
        /// </summary>
        private int _objects;
        /// <summary>
        /// Welds or bolt groups that could not be compared, added up across both the pre-edit and
        /// post-edit passes.
        /// </summary>
        private int _notChecked;
        private int _partsSkipped;
        /// <summary>
        /// The first reason recorded wins; later causes never overwrite it.
        /// </summary>
        private string _notCheckedReason;

        // Whether the time budget has cut a part's attached objects short; the cut is counted once as a skipped part.
        private bool _cutPart;

        public AttachedContactReader(Model model, ILogger logger)
        {
            _model = model;
            _log = logger;
            // The clock starts here, so the pre-edit time budget covers all Before calls and the
            // time between them, not each part separately.
            _clock = Stopwatch.StartNew();
            _entries = new Dictionary<int, Entry>();
            _edited = new HashSet<int>();
            _otherFaces = new Dictionary<int, FaceSet>();
            _notes = new List<string>();
        }

        /// <summary>
        /// Both counters are cumulative over the instance, so once this turns true it stays true
        /// for every later Before call.
        /// </summary>
        private bool Spent
        {
            get { return _objects >= Ceiling || _clock.Elapsed > AttachedContactCheck.Budget; }
        }

        private string BudgetText
        {
            get
            {
                // Invariant culture keeps the seconds formatted with a dot regardless of the
                // server's locale.
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "the re-check budget of this call ({0} objects, {1} s) was spent",
                    Ceiling,
                    AttachedContactCheck.Budget.TotalSeconds);
            }
        }

        /// <summary>
        /// Before a part is edited: what its own welds and bolt groups touch now, read in the current plane.
        /// <paramref name="handles"/> keeps the pass to objects near the given handles; an empty list skips the part.
        /// </summary>
        public void Before(Part part, IReadOnlyList<AttachedContactCheck.Handle> handles)
        {
            // Only an empty list returns here, and the part is not counted as skipped; a null list
            // goes on to the reads and is passed through to NearHandles.
            if (handles != null && handles.Count == 0)
            {
                return;
            }

            // When the budget ran out before this part started, the whole part counts as one
            // skipped part and Finish reports it.
            if (Spent)
            {
                _partsSkipped++;
                return;
            }

            try
            {
                using (GlobalPlane.HoldCurrentPlane())
                {
                    FaceSet faces = SolidFaceOutlines.ReadSet(part.GetSolid());
                    int partId = part.Identifier.ID;
                    Entry entry = new Entry(partId, PartLabel(part));
                    // Without the part's own faces no gap or bolt count can be taken, so only a
                    // note is kept and no entry is stored.
                    if (faces == null)
                    {
                        _notes.Add(entry.PartLabel + ": its solid could not be read before the edit, so its welds and bolt groups were not re-checked.");
                        return;
                    }

                    ReadWelds(part, faces, handles, entry);
                    ReadBolts(part, faces, handles, entry);
                    // An entry with nothing to compare is dropped, so Finish never looks at this
                    // part.
                    if (entry.Welds.Count > 0 || entry.Bolts.Count > 0)
                    {
                        _entries[partId] = entry;
                    }
                }
            }
            catch (Exception exp)
            {
                // A throw here is only logged; the part gets no entry and nothing is added to the
                // not-checked count.
                _log.LogDebug(exp, "attached contact check: reading part {Id} before the edit threw.", part.Identifier.ID);
            }
        }

        /// <summary>Marks a part as edited; only edited parts are compared after the edit.</summary>
        public void MarkEdited(int partId)
        {
            _edited.Add(partId);
        }

        /// <summary>
        /// After the edit: compares the edited parts' welds and bolt groups with what was read before. Returns the verification built from the findings,
        /// or nothing when there was nothing to check and nothing to note.
        /// </summary>
        public WriteVerificationDto Finish()
        {
            // Parts read before the edit but never marked as edited are left out of the
            // comparison.
            List<Entry> entries = _entries.Values.Where(e => _edited.Contains(e.PartId)).ToList();
            // Null is returned only when there is no edited entry, no skipped part, no not-checked
            // object and no note.
            if (entries.Count == 0 && _partsSkipped == 0 && _notChecked == 0 && _notes.Count == 0)
            {
                return null;
            }

            double touch = AttachedContactCheck.TouchMm;
            List<AttachedContactCheck.Finding> findings = new List<AttachedContactCheck.Finding>();
            int read = 0;
            // A fresh stopwatch, so the post-edit budget does not depend on how long the pre-edit
            // reads took.
            Stopwatch watch = Stopwatch.StartNew();
            // Works on a copy, so notes added below do not go into _notes.
            List<string> notes = new List<string>(_notes);
            foreach (Entry entry in entries)
            {
                int total = entry.Welds.Count + entry.Bolts.Count;
                // The time is checked only between entries, so one entry may overrun the budget;
                // every entry after that adds all its items to the not-checked count.
                if (watch.Elapsed > AttachedContactCheck.Budget)
                {
                    _notChecked += total;
                    if (_notCheckedReason == null)
                    {
                        _notCheckedReason = BudgetText;
                    }

                    continue;
                }

                try
                {
                    using (GlobalPlane.HoldCurrentPlane())
                    {
                        // The part is selected again by id so its solid reflects the edit rather
                        // than the pre-edit object.
                        Part part = _model.SelectModelObject(new Identifier(entry.PartId)) as Part;
                        FaceSet faces = part == null ? null : SolidFaceOutlines.ReadSet(part.GetSolid());
                        if (faces == null)
                        {
                            _notChecked += total;
                            if (_notCheckedReason == null)
                            {
                                _notCheckedReason = "the edited part's solid could not be read after the edit";
                            }

                            continue;
                        }

                        foreach (WeldItem item in entry.Welds)
                        {
                            // An edited other part is read again because its cached pre-edit faces
                            // would describe the old geometry.
                            FaceSet otherFaces = OtherFaces(item.OtherId, _edited.Contains(item.OtherId));
                            if (otherFaces == null)
                            {
                                _notChecked++;
                                continue;
                            }

                            // Counts objects actually compared; Verdict receives it next to the
                            // not-checked count.
                            read++;
                            double? gapAfter = SolidDistance.Distance(faces, otherFaces);
                            AttachedContactCheck.Finding finding = AttachedContactCheck.Weld(item.Id, item.Label, entry.PartLabel, item.OtherLabel, item.GapBefore, gapAfter, touch);
                            // A null finding means Weld reported nothing for this weld; only then
                            // are the pre-existing-gap note and the polygon shape check
                            // considered.
                            if (finding != null)
                            {
                                findings.Add(finding);
                            }
                            else
                            {
                                // A gap that was already open before the edit and is still over
                                // tolerance after it is noted rather than reported as caused by
                                // the edit.
                                if (AttachedContactCheck.WasApart(item.GapBefore, touch) && gapAfter.HasValue && ModelAuditValidation.WeldGapOverTolerance(gapAfter.GetValueOrDefault(), touch))
                                {
                                    notes.Add(string.Format(
                                        CultureInfo.InvariantCulture,
                                        "{0}: its parts were already {1} mm apart before the edit (not caused by it).",
                                        item.Label,
                                        WriteVerification.Mm(item.GapBefore.Value)));
                                }

                                if (item.Polygon)
                                {
                                    // The polygon's offset from the faces is compared before and
                                    // after; a weld that can no longer be selected as a
                                    // PolygonWeld is silently passed over.
                                    if (_model.SelectModelObject(new Identifier(item.Id)) is PolygonWeld polygon)
                                    {
                                        AttachedContactCheck.Finding shape = AttachedContactCheck.PolygonWeld(item.Id, item.Label, entry.PartLabel, item.PolygonOffBefore, AttachedContactCheck.PolygonOff(faces, Polygon(polygon)), touch);
                                        if (shape != null)
                                        {
                                            findings.Add(shape);
                                        }
                                    }
                                }
                            }
                        }

                        foreach (BoltItem bolts in entry.Bolts)
                        {
                            // The group is read again from the model so its post-edit positions
                            // and axis are used.
                            BoltGroup group = _model.SelectModelObject(new Identifier(bolts.Id)) as BoltGroup;
                            List<Vec3> positions = group == null ? null : DetailOperations.ReadPositions(group)?.Select(SolidProbe.ToVec3).ToList();
                            Vec3? along = group == null ? null : BoltLayoutEditOperations.CoordinateSystemAxis(group);
                            // A missing group, an empty position list or an unreadable axis all
                            // count as one object not checked.
                            if (positions is null || positions.Count == 0 || along is null)
                            {
                                _notChecked++;
                                continue;
                            }

                            read++;
                            int through = AttachedContactCheck.BoltsThrough(faces, positions, along.GetValueOrDefault());
                            // Compares the number of positions through the part after the edit
                            // with ThroughBefore, out of the group's Count positions.
                            AttachedContactCheck.Finding finding = AttachedContactCheck.Bolts(bolts.Id, bolts.Label, entry.PartLabel, bolts.Count, bolts.ThroughBefore, through);
                            if (finding != null)
                            {
                                findings.Add(finding);
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    _log.LogDebug(exp, "attached contact check: reading part {Id} after the edit threw.", entry.PartId);
                    // The entry's full item count is added, including items already compared and
                    // counted in read before the throw.
                    _notChecked += total;
                    if (_notCheckedReason == null)
                    {
                        _notCheckedReason = "a read after the edit failed: " + exp.Message;
                    }
                }
            }

            if (_partsSkipped > 0)
            {
                // The text names the audit checks to run on the skipped parts; the BudgetText
                // argument explains why they were skipped.
                notes.Add(string.Format(
                    "{0} edited part(s) were not re-checked: {1}. Run obdedor_audit_model (weldsNotTouching, boltsThroughOnePart) on them.",
                    _partsSkipped,
                    BudgetText));
                if (_notCheckedReason == null)
                {
                    _notCheckedReason = BudgetText;
                }
            }

            foreach (AttachedContactCheck.Finding finding in findings)
            {
                _log.LogWarning("attached contact check: {Text}", finding.Text);
            }

            // Objects not checked and whole parts skipped are summed into one count for the
            // verdict.
            return AttachedContactCheck.Verdict(read, findings, _notChecked + _partsSkipped, _notCheckedReason, notes, touch);
        }

        // The welds attached to the part, with the other part of each weld and the gap between the two solids before the edit.
        // The other part's faces are kept so the check after the edit can reuse them.
        private void ReadWelds(Part part, FaceSet faces, IReadOnlyList<AttachedContactCheck.Handle> handles, Entry entry)
        {
            foreach (BaseWeld weld in Enumerate<BaseWeld>(part.GetWelds))
            {
                // TimeUp checks only the clock, not the object ceiling, and returns from the whole
                // weld loop; ReadBolts runs next and makes the same check.
                if (TimeUp())
                {
                    return;
                }

                int partId = part.Identifier.ID;
                Part main = weld.MainObject as Part;
                Part secondary = weld.SecondaryObject as Part;
                // The other part is whichever end is not this part: with main id 10, secondary id
                // 20 and this part 20, other is the main part 10; if neither end is this part,
                // other is null.
                Part other = main?.Identifier.ID == partId ? secondary : secondary?.Identifier.ID == partId ? main : null;
                if (other == null || other.Identifier.ID == partId)
                {
                    // A weld with the part on both ends, or on neither, is not a contact between two parts.
                    continue;
                }

                Solid otherSolid = other.GetSolid();
                // Objects whose bounding box, widened by Collar, is not near the handles are
                // skipped without being counted as not checked.
                if (otherSolid == null || !AttachedContactCheck.NearHandles(handles, SolidProbe.ToVec3(otherSolid.MinimumPoint), SolidProbe.ToVec3(otherSolid.MaximumPoint), Collar))
                {
                    continue;
                }

                // The budget is tested after the handle filter, so only relevant objects use up
                // the ceiling.
                if (Spent)
                {
                    _notChecked++;
                    if (_notCheckedReason == null)
                    {
                        _notCheckedReason = BudgetText;
                    }

                    continue;
                }

                _objects++;
                FaceSet otherFaces = SolidFaceOutlines.ReadSet(otherSolid);
                // Cached even when null, so Finish sees the failed read as not checked without
                // selecting the part again.
                _otherFaces[other.Identifier.ID] = otherFaces;
                if (otherFaces == null)
                {
                    _notChecked++;
                    continue;
                }

                bool polygon = weld is PolygonWeld;
                // The polygon offset is taken only for polygon welds; plain welds store null.
                double? off = weld is PolygonWeld region ? AttachedContactCheck.PolygonOff(faces, Polygon(region)) : (double?)null;
                entry.Welds.Add(new WeldItem(
                    weld.Identifier.ID,
                    string.Format("{0} {1}", polygon ? "Polygon weld" : "Weld", weld.Identifier.ID),
                    other.Identifier.ID,
                    PartLabel(other),
                    SolidDistance.Distance(faces, otherFaces),
                    polygon,
                    off));
            }
        }

        private void ReadBolts(Part part, FaceSet faces, IReadOnlyList<AttachedContactCheck.Handle> handles, Entry entry)
        {
            foreach (BoltGroup bolts in Enumerate<BoltGroup>(part.GetBolts))
            {
                if (TimeUp())
                {
                    return;
                }

                List<Vec3> positions = DetailOperations.ReadPositions(bolts)?.Select(SolidProbe.ToVec3).ToList();
                if (positions is null || positions.Count == 0)
                {
                    continue;
                }

                // The axis-aligned box of all bolt positions: points (0,0,0) and (100,50,0) give a
                // first corner of (0,0,0) and a second of (100,50,0).
                Vec3 first = new Vec3(positions.Min(p => p.X), positions.Min(p => p.Y), positions.Min(p => p.Z));
                Vec3 second = new Vec3(positions.Max(p => p.X), positions.Max(p => p.Y), positions.Max(p => p.Z));
                if (!AttachedContactCheck.NearHandles(handles, first, second, Collar))
                {
                    continue;
                }

                if (Spent)
                {
                    _notChecked++;
                    if (_notCheckedReason == null)
                    {
                        _notCheckedReason = BudgetText;
                    }

                    continue;
                }

                _objects++;
                Vec3? along = BoltLayoutEditOperations.CoordinateSystemAxis(bolts);
                if (along is null)
                {
                    // A group without a readable axis is counted as not checked.
                    _notChecked++;
                    continue;
                }

                // The format 0.# prints a bolt size of 20.0 as 20 and 16.5 as 16.5.
                string label = string.Format(
                    CultureInfo.InvariantCulture,
                    "Bolt group {0} ({1:0.#} {2})",
                    bolts.Identifier.ID,
                    bolts.BoltSize,
                    bolts.BoltStandard);
                // The number of positions through the part before the edit is stored so Finish can
                // compare it with the post-edit count.
                entry.Bolts.Add(new BoltItem(bolts.Identifier.ID, label, positions.Count, AttachedContactCheck.BoltsThrough(faces, positions, along.GetValueOrDefault())));
            }
        }

        // Once the time budget is spent, the rest of a part's attached objects are skipped; the first cut counts as one skipped part.
        private bool TimeUp()
        {
            if (_clock.Elapsed <= AttachedContactCheck.Budget)
            {
                return false;
            }

            // _cutPart is never reset, so at most one part is ever counted here per instance;
            // later parts are counted as skipped by the Spent test in Before.
            if (!_cutPart)
            {
                _cutPart = true;
                _partsSkipped++;
            }

            return true;
        }

        private FaceSet OtherFaces(int id, bool reread)
        {
            // Parts not edited reuse the pre-edit faces, including a cached null, which makes the
            // weld not checked.
            if (!reread && _otherFaces.TryGetValue(id, out FaceSet cached))
            {
                return cached; // the pre-edit reader already read this solid
            }

            // An id that no longer selects a Part, or a solid that cannot be read, stores and
            // returns null.
            FaceSet faces = _model.SelectModelObject(new Identifier(id)) is Part part ? SolidFaceOutlines.ReadSet(part.GetSolid()) : null;
            _otherFaces[id] = faces;
            return faces;
        }

        // A weld without a readable polygon yields an empty point list.
        private static List<Vec3> Polygon(PolygonWeld weld)
        {
            // Points that are not Point instances are dropped by OfType rather than failing the
            // conversion.
            ArrayList points = weld.Polygon?.Points;
            return points?.OfType<Point>().Select(SolidProbe.ToVec3).ToList() ?? new List<Vec3>();
        }

        private List<T> Enumerate<T>(Func<ModelObjectEnumerator> read) where T : ModelObject
        {
            List<T> items = new List<T>();
            try
            {
                // The delegate is called inside the try, so a throw from GetWelds or GetBolts
                // itself is caught as well; items gathered before a throw are kept.
                ModelObjectEnumerator enumerator = read();
                // The count test runs after MoveNext, so the enumerator has already advanced once
                // more when the cap of 100 is reached.
                while (enumerator.MoveNext() && items.Count < MaxAttachedPerKind)
                {
                    if (enumerator.Current is T typed)
                    {
                        items.Add(typed);
                    }
                }
            }
            catch (Exception exp)
            {
                _log.LogDebug(exp, "attached contact check: reading attached {Type} threw.", typeof(T).Name);
            }

            return items;
        }

        private static string PartLabel(Part part)
        {
            try
            {
                // Falls back to the runtime type name when the part has no name; a part named BEAM
                // with profile HEA200 and id 1234 gives "BEAM HEA200 (id 1234)".
                string profile = string.IsNullOrWhiteSpace(part.Name) ? part.GetType().Name : part.Name.Trim();
                return string.Format(CultureInfo.InvariantCulture, "{0} {1} (id {2})", profile, part.Profile?.ProfileString, part.Identifier.ID);
            }
            catch (Exception)
            {
                // If reading the name or profile throws, the label falls back to the id alone.
                return "part " + part.Identifier.ID.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// GapBefore is the solid distance before the edit, and PolygonOffBefore is set only when
        /// Polygon is true.
        /// </summary>
        private sealed record WeldItem(int Id, string Label, int OtherId, string OtherLabel, double? GapBefore, bool Polygon, double? PolygonOffBefore);

        private sealed record BoltItem(int Id, string Label, int Count, int ThroughBefore);

        private sealed class Entry
        {
            public Entry(int partId, string partLabel)
            {
                PartId = partId;
                PartLabel = partLabel;
                Welds = new List<WeldItem>();
                Bolts = new List<BoltItem>();
            }

            public int PartId { get; }

            public string PartLabel { get; }

            public List<WeldItem> Welds { get; }

            public List<BoltItem> Bolts { get; }
        }
    }
}
