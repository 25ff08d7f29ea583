using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Drawing;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The part every write to a Tekla drawing shares, so that all the drawing tools
    /// behave alike: name an undo step, commit the edit, save the drawing, and put the
    /// editor back where the call found it.
    ///
    /// Commit. <c>CommitChanges</c> is called with a name (<see cref="CommitMessagePrefix"/>
    /// plus the tool's name), so every write records its own undo step.
    ///
    /// Save. After the commit the active drawing is saved unless the caller passed
    /// <c>save=false</c> or a drawing plan holds the drawing. A save that fails is reported
    /// in the result rather than thrown: the edit is already committed.
    ///
    /// Tekla's own words. A call that merely returned false is described together with the
    /// object's <c>QueryReturnValue</c> when Tekla gives one (<see cref="DescribeFailure"/>).
    /// </summary>
    internal static class DrawingWrites
    {
        /// <summary>
        /// Prefix of the undo-step name, so that the Tekla undo history shows every edit
        /// the server made.
        /// </summary>
        public const string CommitMessagePrefix = "MCP: ";

        /// <summary>
        /// The drawing this call switched into (null = none), so that the call can put
        /// the editor back before it ends.
        ///
        /// Thread-static: drawing work is serialized.
        /// </summary>
        [ThreadStatic] private static int? _openedByCall;

        /// <summary>
        /// Whether this call committed anything.
        /// </summary>
        [ThreadStatic] private static bool _committedByCall;

        /// <summary>
        /// Whether the commit of this call was also saved. A drawing whose commit stayed in
        /// memory is not closed, since closing it would throw the edit away.
        /// </summary>
        [ThreadStatic] private static bool _savedByCall;

        /// <summary>
        /// Resets the per-call state.
        /// </summary>
        public static void BeginCall()
        {
            // Every field goes back to its empty state, so nothing one call recorded can make a
            // later call close or keep a drawing.
            _openedByCall = null;
            _committedByCall = false;
            _savedByCall = false;
        }

        /// <summary>
        /// Records that this call switched into the given drawing.
        /// </summary>
        public static void NoteOpenedByCall(Drawing drawing)
        {
            // Only the id is kept. RestoreEditor compares it with the active drawing's id, so the
            // Drawing object itself is not needed later.
            _openedByCall = DrawingIndex.GetId(drawing);
        }

        /// <summary>
        /// Puts the editor back where the call found it, and returns the id of the drawing
        /// it closed (null when it closed none).
        ///
        /// Only a drawing this call opened is closed, and only while it is still the active
        /// drawing. Nothing is closed when the call committed without saving (the edit lives
        /// only in memory) or while a drawing plan holds the editor. The per-call state is
        /// reset in every case.
        /// </summary>
        public static int? RestoreEditor(DrawingHandler handler)
        {
            // The fields are copied into locals before BeginCall clears them. Reading them after
            // the reset would always give null and false.
            int? openedByCall = _openedByCall;
            // With no opened drawing this is 0, but it is only used after the null check further
            // down has passed.
            int opened = openedByCall.GetValueOrDefault();
            // CloseActiveDrawing receives this flag, so a drawing is closed with its changes kept
            // only when this call committed something.
            bool commitedByCall = _committedByCall;
            // Memory-only (commit without save): leave the write in memory where the
            // engineer can see it.
            bool inMemory = _committedByCall && !_savedByCall;
            // The reset happens before any early return or throw, so the state is cleared on every
            // path, as the summary promises.
            BeginCall();
            // A plan keeps the editor on its drawing until the plan ends.
            if (openedByCall == null || inMemory || DrawingPlanScope.Active) return null;
            try
            {
                // The engineer may have switched drawings during the call, so the drawing is
                // closed only if the active one is still the one this call opened.
                Drawing active = handler.GetActiveDrawing();
                if (active != null && DrawingIndex.GetId(active) == opened
                    && handler.CloseActiveDrawing(commitedByCall))
                {
                    // We closed the drawing this call opened: tell the switch guard.
                    DrawingSwitchGuard.NoteClosed();
                    // Returning the id tells the caller which drawing was closed. Null means the
                    // editor was left as it was.
                    return opened;
                }
            }
            catch (Exception)
            {
                // Restoring is best-effort: it never turns a finished write into a failure.
            }
            // This is reached when a different drawing is active, when the close returned false,
            // or when it threw.
            return null;
        }

        /// <summary>
        /// Refuses, with a sentence of its own, to switch away from the drawing in the editor
        /// when <see cref="DrawingSwitchGuard"/> says the switch would lose work. The message
        /// comes from <see cref="DrawingSwitchGuard.Refusal"/>.
        /// </summary>
        public static void ThrowIfSwitchLosesWork(Drawing active, Drawing target, string action)
        {
            // With no active drawing, the guard gets null for the active id and judges only the
            // target.
            DrawingSwitchGuard.Verdict verdict = DrawingSwitchGuard.Check(
                active == null ? (int?)null : DrawingIndex.GetId(active), DrawingIndex.GetId(target));
            // Every verdict except Allowed is a refusal. It is raised as ArgumentException so the
            // tool reports a refusal to the engineer, not a crash.
            if (verdict != DrawingSwitchGuard.Verdict.Allowed)
                throw new ArgumentException(DrawingSwitchGuard.Refusal(verdict,
                    active == null ? null : SafeMark(active), SafeMark(target), action));
        }

        /// <summary>
        /// Reading Mark can throw, and a refusal message must not fail because of that, so "?" is
        /// used in its place.
        /// </summary>
        private static string SafeMark(Drawing drawing)
        {
            try { return drawing.Mark; }
            catch (Exception) { return "?"; }
        }

        /// <summary>
        /// Tekla's own <c>QueryReturnValue</c> code for the last answer the object gave,
        /// or <c>null</c> when the query itself throws.
        /// </summary>
        public static string TryQueryReturnValue(DatabaseObject obj)
        {
            // This returns null, not an empty string, when the query throws, so DescribeFailure
            // can leave out the Tekla part of the message.
            try { return obj.QueryReturnValue.ToString(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The failure message of a write that Tekla refused with a bare false: the
        /// sentence names the operation, and Tekla's own code is added when it gives one.
        /// </summary>
        public static string DescribeFailure(DatabaseObject obj, string operation)
        {
            // Example: operation "Select" with reason "X" gives "Select returned false (Tekla:
            // X).", and with a null reason gives "Select returned false.".
            string reason = TryQueryReturnValue(obj);
            return reason == null
                ? operation + " returned false."
                : operation + " returned false (Tekla: " + reason + ").";
        }

        /// <summary>
        /// Names the undo step and commits, then saves. <see cref="DrawingCommitResult.Committed"/>
        /// false is a refusal the engineer must hear; a failed save is reported back, but
        /// does not undo a commit that went through.
        /// </summary>
        public static DrawingCommitResult CommitAndSave(DrawingHandler handler, Drawing drawing, string toolName, bool save)
        {
            string message = CommitMessagePrefix + toolName;
            // The held flag is captured once and passed into the result, so Describe can say the
            // plan will save or discard the edit at its end.
            bool held = DrawingPlanScope.Active;
            // A plan saves once at its end, so a call inside a plan does not save.
            if (held)
                save = false;
            bool committed;
            string commitError = null;
            try
            {
                // The undo step is named, for example, "MCP: " plus the tool name, so each tool
                // call shows as its own entry in Tekla's undo history.
                committed = drawing.CommitChanges(message);
                if (!committed)
                    commitError = DescribeFailure(drawing, "CommitChanges");
            }
            catch (Exception ex)
            {
                committed = false;
                // A throw is treated like a false return: the caller gets Committed false with a
                // message and never sees the exception.
                commitError = "CommitChanges threw: " + ex.Message;
            }

            bool saved = false;
            string saveError = null;
            // The save runs even when the commit failed, and the two outcomes are reported
            // separately in the result.
            if (save)
            {
                try
                {
                    // This saves the active drawing, not the drawing argument. The caller must
                    // have made that drawing active first.
                    saved = handler.SaveActiveDrawing();
                    if (!saved)
                        saveError = "SaveActiveDrawing returned false.";
                }
                catch (Exception ex)
                {
                    saveError = "SaveActiveDrawing threw: " + ex.Message;
                }
            }

            // Whether this call committed (and whether what it committed was saved):
            // drives RestoreEditor, which must not close a drawing holding an unsaved commit.
            _committedByCall = true;
            // If save was not requested, saved stays false, so RestoreEditor will keep the drawing
            // open and leave the commit in memory.
            _savedByCall = saved;
            // Tell the switch guard the drawing's state just changed. Best-effort, like
            // every switch bookkeeping.
            try { DrawingSwitchGuard.NoteCommitted(DrawingIndex.GetId(drawing), saved); }
            catch (Exception) { }
            // SaveRequested carries save after a plan has forced it to false, so Describe checks
            // HeldByPlan first to give the right wording.
            return new DrawingCommitResult(message, committed, commitError, save, saved, saveError, held);
        }

        /// <summary>
        /// Calls <c>Select</c> on the object, reporting a false answer or a throw through
        /// <paramref name="error"/> instead of raising it.
        /// </summary>
        public static bool TrySelect(DatabaseObject obj, out string error)
        {
            try
            {
                if (obj.Select())
                {
                    error = null;
                    return true;
                }

                // A false answer is described together with Tekla's QueryReturnValue, while a
                // throw keeps its own message.
                error = DescribeFailure(obj, "Select");
                return false;
            }
            catch (Exception ex)
            {
                error = "Select threw: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// <see cref="TrySelect(DatabaseObject, out string)"/>, then reading the object's
        /// state back, so a caller checks what actually committed before it calls the edit
        /// done.
        /// </summary>
        public static bool TryReadBack<T>(DatabaseObject obj, Func<T> read, out T value, out string error)
        {
            // The value stays at default whenever this returns false, so callers must check the
            // return before using it.
            value = default;
            if (!TrySelect(obj, out error))
                return false;

            try
            {
                // The read runs only after a successful Select, so it sees the state Tekla holds
                // now, not values cached in the object.
                value = read();
                return true;
            }
            catch (Exception ex)
            {
                error = "Reading back threw: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Wraps <c>DrawingHandler.SetActiveDrawing</c>. A drawing Tekla refuses to open
        /// because it is not up to date raises an <see cref="ArgumentException"/> whose
        /// message says what to do (<see cref="NotUpToDateMessage"/>) instead of a bare
        /// failure.
        /// </summary>
        public static bool Activate(DrawingHandler handler, Drawing drawing, bool showDrawing)
        {
            try
            {
                bool activated = handler.SetActiveDrawing(drawing, showDrawing);
                // Record it as active for the switch guard.
                if (activated)
                    DrawingSwitchGuard.NoteActivated(DrawingIndex.GetId(drawing), showDrawing);
                return activated;
            }
            catch (Tekla.Structures.Drawing.CannotPerformOperationDrawingNotUpToDateException)
            {
                // Only the not-up-to-date refusal is translated into advice. Other exceptions from
                // SetActiveDrawing are not caught here.
                throw new ArgumentException(NotUpToDateMessage(drawing));
            }
        }

        /// <summary>
        /// The wording when Tekla will not open a drawing that is not up to date: which act
        /// fits the blockade (see <see cref="Explain"/>).
        /// </summary>
        public static string NotUpToDateMessage(Drawing drawing)
        {
            string mark;
            try { mark = drawing.Mark; }
            catch (Exception) { mark = "?"; }
            string status = null;
            try { status = drawing.UpToDateStatus.ToString(); }
            catch (Exception) { }
            bool? numbering = null;
            // Each read is guarded separately, so a failure in one leaves its value unknown (null)
            // instead of losing the whole message.
            try { numbering = Tekla.Structures.Model.Operations.Operation.IsNumberingUpToDateAll(); }
            catch (Exception) { }
            return Explain(mark, status, numbering);
        }

        /// <summary>
        /// Model numbering is never run without the engineer's agreement. When the drawing
        /// reads up to date but the numbering is not, the message asks the engineer to run
        /// numbering, then update the drawing; otherwise it advises updating the drawing.
        /// </summary>
        public static string Explain(string mark, string status, bool? numberingUpToDate)
        {
            // Ordinal StartsWith also matches status values that begin with this name. A null
            // status, meaning it could not be read, is treated as not up to date.
            bool drawingReadsUpToDate = status != null && status.StartsWith("DrawingIsUpToDate", StringComparison.Ordinal);
            // Numbering is checked only when the drawing itself reads up to date. A null value,
            // meaning unknown, falls through to the general advice.
            if (drawingReadsUpToDate && numberingUpToDate == false)
                return $"refused: Tekla will not open the drawing '{mark}' because the model numbering is not up to date (the drawing itself reads "
                    + $"{status}). Numbering has to be run by you (obdedor_run_numbering, which asks first), then the drawing updated with "
                    + "obdedor_update_or_issue_drawings (action=update, with no drawing open in the editor), and then it can be opened. "
                    + "Nothing was run for you.";
            if (drawingReadsUpToDate)
                return $"refused: Tekla will not open the drawing '{mark}', although it reads {status}"
                    + (numberingUpToDate == true ? " and the model numbering is up to date" : string.Empty)
                    + ". Try obdedor_update_or_issue_drawings (action=update) on it with no drawing open in the editor, then open it again.";
            return $"refused: the drawing '{mark}' is not up to date, so Tekla will not open it. "
                   + "Run obdedor_update_or_issue_drawings (action=update) on it (with no drawing open in the editor) first, then try again.";
        }
    }

    /// <summary>
    /// Outcome of committing a modification and, optionally, saving the drawing.
    /// <see cref="Committed"/> false is a refusal the engineer hears about; save failures
    /// are reported here without undoing a commit that went through.
    /// </summary>
    internal sealed record DrawingCommitResult(
        string CommitMessage,
        bool Committed,
        string CommitError,
        bool SaveRequested,
        bool Saved,
        string SaveError,
        bool HeldByPlan = false)
    {
        /// <summary>One human sentence for the tools' output.</summary>
        public string Describe()
        {
            string commit = Committed
                ? $"Committed as the Tekla undo step '{CommitMessage}'"
                : $"CommitChanges FAILED ({CommitError})";
            // The plan case comes first: inside a plan SaveRequested is false even if the caller
            // asked for a save.
            string save = HeldByPlan
                ? "not saved yet: the drawing plan saves or discards it at its end"
                : !SaveRequested
                    ? "the drawing was NOT saved (save=false)"
                    : Saved
                        ? "saved"
                        : $"the drawing could NOT be saved ({SaveError}); save it in Tekla";
            return $"{commit}; {save}.";
        }
    }

    /// <summary>
    /// Guard against building the same joint twice: compares planned plates with plates
    /// already read back from the model by profile, material and geometry. Winding and
    /// starting vertex may differ between runs, so contours are compared in both
    /// directions and from any start.
    /// </summary>
    internal static class DuplicatePartTest
    {
        /// <summary>
        /// Tolerance of the guard in millimetres: two endpoints or two corners within a
        /// millimetre are the same place.
        /// </summary>
        public const double DefaultTolerance = 1.0;

        /// <summary>
        /// Start of the refusal sentence when the joint has been built already.
        /// </summary>
        public const string BuiltAlreadyStart = "the same plates are in the model already";

        public const string BuiltAlreadyAdvice =
            "Delete the old joint first to build it again.";

        /// <summary>
        /// Same catalog profile and same material (ordinal comparison; null counts as
        /// empty).
        /// </summary>
        public static bool SameKind(string profileA, string materialA, string profileB, string materialB)
        {
            string p1 = profileA ?? string.Empty, p2 = profileB ?? string.Empty;
            string m1 = materialA ?? string.Empty, m2 = materialB ?? string.Empty;
            return string.Equals(p1, p2, StringComparison.Ordinal)
                && string.Equals(m1, m2, StringComparison.Ordinal);
        }

        /// <summary>
        /// Same axis within the tolerance, taken either way (start/end order is not
        /// compared).
        /// </summary>
        public static bool SameLine(Vec3 s1, Vec3 e1, Vec3 s2, Vec3 e2, double tolerance)
        {
            // Example with tolerance 1: (0,0,0)–(100,0,0) matches (100,0.5,0)–(0,0,0) through the
            // reversed test.
            bool around = (s1 - s2).Length <= tolerance && (e1 - e2).Length <= tolerance;
            bool reversed = (s1 - e2).Length <= tolerance && (e1 - s2).Length <= tolerance;
            return around || reversed;
        }

        /// <summary>
        /// Same vertices within the tolerance, either winding, any starting vertex. Equal
        /// counts of at least 1 are required (an empty contour matches nothing).
        /// </summary>
        public static bool SameContour(IReadOnlyList<Vec3> a, IReadOnlyList<Vec3> b, double tolerance)
        {
            int n = a.Count;
            if (n == 0 || n != b.Count)
                return false;

            for (int start = 0; start < n; start++)
            {
                // Only start positions where b's vertex lies within tolerance of a[0] are tried,
                // which saves comparing n vertices at every one of the n starts.
                if ((a[0] - b[start]).Length > tolerance)
                    continue; // compare the rest only where the first vertex already lines up

                foreach (int dir in new[] { 1, -1 })
                {
                    bool all = true;
                    for (int j = 0; j < n && all; j++)
                    {
                        // Adding n before the second % keeps the index non-negative when dir is
                        // -1. Example: n=4, start=0, j=1 gives ((−1)%4+4)%4 = 3.
                        int k = ((start + dir * j) % n + n) % n;
                        all = (a[j] - b[k]).Length <= tolerance;
                    }

                    if (all)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The predicate the build guard applies to one planned plate and one existing
        /// model plate.
        /// </summary>
        public static bool SamePlate(
            string plannedProfile, string plannedMaterial, IReadOnlyList<Vec3> plannedPoints,
            string existingProfile, string existingMaterial, IReadOnlyList<Vec3> existingPoints,
            double tolerance = DefaultTolerance)
        {
            return SameKind(plannedProfile, plannedMaterial, existingProfile, existingMaterial)
                && SameContour(plannedPoints, existingPoints, tolerance);
        }

        /// <summary>
        /// A joint whose own roles all have an equal part in the model has been built
        /// already. A partial match is a retry and builds anyway.
        /// </summary>
        public static bool JointBuiltAlready(
            IReadOnlyCollection<string> ownRoles,
            IReadOnlyDictionary<string, string> equalByRole)
        {
            // An empty role set never counts as built, because All alone would be true for it.
            return ownRoles.Count > 0 && ownRoles.All(equalByRole.ContainsKey);
        }

        /// <summary>
        /// The "already built" detail, e.g.
        /// "the same plates are in the model already (belt plate = plate id 107;
        /// deck plate = plate id 108; ...".
        /// </summary>
        public static string BuiltAlreadyLine(IReadOnlyDictionary<string, string> equalByRole)
        {
            // Underscores in role keys become spaces for the message, for example belt_plate
            // becomes "belt plate".
            string List = string.Join("; ", equalByRole.Select(p =>
                $"{p.Key.Replace('_', ' ')} = {p.Value}"));
            return $"{BuiltAlreadyStart} ({List}; same profile, material and contour within "
                + $"{DefaultTolerance:0} mm): this joint looks connected already. It is never built "
                + $"twice, allowExisting included (that builds over other material only): {BuiltAlreadyAdvice}";
        }

        /// <summary>
        /// The per-role line of the build report when an equal part is there already.
        /// </summary>
        public static string AlreadyThereLine(string role, string existing)
            => $"{role.Replace('_', ' ')}: not built, an equal part is there already ({existing}; " +
               $"same profile, material and contour within {DefaultTolerance:0} mm).";
    }

    /// <summary>
    /// Finds a plate in the model equal to a planned one, as <see cref="DuplicatePartTest.SamePlate"/> judges it.
    /// </summary>
    internal static class ExistingEqualParts
    {
        /// <summary>The equal plate, described, or null when there is none.</summary>
        public static string? Find(Tekla.Structures.Model.Model model, IReadOnlyList<Vec3> points, string profile, string material, ISet<int> exclude) =>
            FindPlate(model, points, profile, material, exclude)?.Item2;

        /// <summary>The id of the equal plate and its description, or null when there is none.</summary>
        public static (int, string)? FindPlate(Tekla.Structures.Model.Model model, IReadOnlyList<Vec3> points, string profile, string material, ISet<int> exclude)
        {
            if (points.Count == 0) return null;
            double t = DuplicatePartTest.DefaultTolerance;
            var found = model.GetModelObjectSelector().GetObjectsByBoundingBox(
                new Tekla.Structures.Geometry3d.Point(points.Min(p => p.X) - t, points.Min(p => p.Y) - t, points.Min(p => p.Z) - t),
                new Tekla.Structures.Geometry3d.Point(points.Max(p => p.X) + t, points.Max(p => p.Y) + t, points.Max(p => p.Z) + t));
            while (found.MoveNext())
            {
                if (found.Current is not Tekla.Structures.Model.ContourPlate plate || exclude.Contains(plate.Identifier.ID)) continue;
                var outline = plate.Contour.ContourPoints.OfType<Tekla.Structures.Geometry3d.Point>().Select(Vec3.From).ToList();
                if (DuplicatePartTest.SamePlate(profile, material, points,
                        plate.Profile?.ProfileString ?? string.Empty, plate.Material?.MaterialString ?? string.Empty, outline))
                    return (plate.Identifier.ID, "plate id " + plate.Identifier.ID.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return null;
        }
    }
}
