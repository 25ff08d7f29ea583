/*
 * Checks the edits list of an edit_part_handles request and turns each entry into a
 * ValidatedHandleEdit, throwing ModelEditValidationException on the first problem, with a message
 * that names the offending entry. Validate checks the list size and nearTolerance, then requires
 * each entry to give exactly one of point, edge, clearFrom or end, and passes it to the validator
 * for that kind. The per-kind validators share four helpers: ValidateRef for the index-or-near
 * choice, ValidateMove for moveTo, moveBy and extend, RefuseFields for keys the kind does not
 * take, and RequireMove for finite, bounded distances. Whether an edit suits a given part is
 * answered separately by the record's AppliesTo and KindsText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One checked edit for edit_part_handles: a contour plate or polybeam
    /// point, a plate edge, a clearance from another part, or a beam end.
    /// </summary>
    internal sealed record ValidatedHandleEdit(
        int Edit, string Kind, int? Index, LocationDto? Near,
        LocationDto? MoveTo, Vec3? MoveBy, double? Offset,
        string? ClearPart, double Gap, double SearchDistance,
        string? End, double? Extend)
    {
        /// <summary>True when the part's kind takes this kind of edit.</summary>
        public bool AppliesTo(string partKind) => partKind switch
        {
            "plate" => Kind is "point" or "edge" or "clearFrom",
            "polybeam" => Kind == "point",
            "beam" => Kind == "end",
            _ => false,
        };

        /// <summary>What this kind of edit is for, for a kind-mismatch error.</summary>
        public string KindsText => Kind switch
        {
            "point" => "contour plates and polybeams",
            "edge" or "clearFrom" => "contour plates",
            _ => "beams, columns and other Beam-type parts",
        };
    }

    internal static partial class PartHandleValidation
    {
        public const int MaxParts = 10000;
        public const int MaxEdits = 20;
        /// <summary>
        /// Tolerances, moves, gaps and search distances below are in millimetres, matching the
        /// units quoted in the error messages.
        /// </summary>
        public const double DefaultNearTolerance = 25;
        public const double MaxNearTolerance = 1000;
        public const double MaxMove = 10000;
        public const double MaxGap = 500;
        public const double DefaultSearchDistance = 10;
        public const double MaxSearchDistance = 200;
        /// <summary>
        /// Allowed top-level keys of one edit, passed to RejectUnknownKeys; gap and searchDistance
        /// are absent because they belong inside clearFrom.
        /// </summary>
        private const string EditKeys =
            "point, edge, clearFrom, end, moveTo, moveBy, offset, extend";

        /// <summary>
        /// Returns one ValidatedHandleEdit per entry, in input order, with Edit set to the entry's
        /// position; the first bad entry throws, so no partial list is ever returned.
        /// </summary>
        public static List<ValidatedHandleEdit> Validate(
            IReadOnlyList<PartHandleEditDto>? edits, double nearTolerance)
        {
            // Null and empty lists get the same message, which shows one example per edit kind.
            if (edits == null || edits.Count == 0)
                throw new ModelEditValidationException(
                    "edits is required: a list of handle edits, e.g. " +
                    "[{\"edge\": {\"index\": 2}, \"offset\": 2}], " +
                    "[{\"point\": {\"index\": 0}, \"moveBy\": {\"x\": 0, \"y\": -2, \"z\": 0}}], " +
                    "[{\"clearFrom\": {\"part\": \"<guid>\", \"gap\": 2}}] or " +
                    "[{\"end\": \"end\", \"extend\": -50}]. " +
                    "Run with dryRun=true to see each part's stored points and their indexes.");
            // With MaxEdits at 20, a list of 20 entries passes and a list of 21 throws.
            if (edits.Count > MaxEdits)
                throw new ModelEditValidationException(
                    $"edits has {edits.Count} entries; at most {MaxEdits} per call.");
            // The finiteness check must come first: NaN compares false against both bounds below
            // and would otherwise pass the range test.
            ModelEditValidation.RequireFinite(nearTolerance, "nearTolerance");
            // The accepted range excludes 0 and includes the maximum, so 0 throws and 1000 passes.
            if (nearTolerance <= 0 || nearTolerance > MaxNearTolerance)
                throw new ModelEditValidationException(
                    $"nearTolerance must be over 0 and at most {MaxNearTolerance} mm (got {nearTolerance}).");

            var validated = new List<ValidatedHandleEdit>();
            for (int i = 0; i < edits.Count; i++)
            {
                string name = $"edits[{i}]";
                // The position-based name, such as edits[3], prefixes every message from the
                // helpers, so the caller can find the entry.
                var edit = edits[i] ?? throw new ModelEditValidationException($"{name} is null.");
                ModelEditValidation.RejectUnknownKeys(edit.UnknownKeys, name, EditKeys);
                // Every kind key that is set is collected, so the error can name a conflict such
                // as "point and edge" rather than only reporting a count.
                var given = new List<string>();
                if (edit.Point != null) given.Add("point");
                if (edit.Edge != null) given.Add("edge");
                if (edit.ClearFrom != null) given.Add("clearFrom");
                if (edit.End != null) given.Add("end");
                if (given.Count != 1)
                    throw new ModelEditValidationException(
                        $"{name}: give exactly ONE of point (a contour point to move), edge (a plate edge " +
                        "to offset), clearFrom (clear another part by a gap) or end (a beam end); got " +
                        (given.Count == 0 ? "none" : string.Join(" and ", given)) + ".");
                // With exactly one kind given, given[0] is that kind; the default arm covers
                // "end".
                validated.Add(given[0] switch
                {
                    "point" => ValidatePoint(edit, i, name),
                    "edge" => ValidateEdge(edit, i, name),
                    "clearFrom" => ValidateClearFrom(edit, i, name),
                    _ => ValidateEnd(edit, i, name),
                });
            }
            return validated;
        }

        private static ValidatedHandleEdit ValidatePoint(PartHandleEditDto edit, int i, string name)
        {
            // Point edits reuse ValidateRef and ValidateMove, so they take the same rules as the
            // other kinds.
            var (index, near) = ValidateRef(edit.Point!, $"{name}.point", "contour point");
            // Extend is refused here even though ValidateMove would also reject it with
            // allowExtend false; this check runs first and gives the kind-specific message.
            RefuseFields(name, "point", ("offset", edit.Offset != null), ("extend", edit.Extend != null));
            var (moveTo, moveBy) = ValidateMove(edit, name, allowExtend: false);
            // Fields that do not apply to a point edit are fixed at null or 0.
            return new ValidatedHandleEdit(i, "point", index, near, moveTo, moveBy, null, null, 0, 0, null, null);
        }

        private static ValidatedHandleEdit ValidateEdge(PartHandleEditDto edit, int i, string name)
        {
            var (index, near) = ValidateRef(edit.Edge!, $"{name}.edge", "edge");
            RefuseFields(name, "edge", ("moveTo", edit.MoveTo != null), ("moveBy", edit.MoveBy != null), ("extend", edit.Extend != null));
            // Offset is the only payload of an edge edit, so a missing offset throws instead of
            // falling back to a default.
            if (edit.Offset is not { } offset)
                throw new ModelEditValidationException(
                    $"{name}: an edge edit needs offset (mm; positive moves the edge inward and shrinks the plate, negative outward).");
            // RequireMove runs before the zero test, so NaN or infinity reports as non-finite
            // rather than reaching Math.Abs.
            RequireMove(offset, $"{name}.offset");
            // Values under 1e-6 mm count as zero; for example, 0.0000005 throws while 0.001
            // passes.
            if (Math.Abs(offset) < 1e-6)
                throw new ModelEditValidationException($"{name}.offset is zero: nothing would change.");
            return new ValidatedHandleEdit(i, "edge", index, near, null, null, offset, null, 0, 0, null, null);
        }

        private static ValidatedHandleEdit ValidateClearFrom(PartHandleEditDto edit, int i, string name)
        {
            var clear = edit.ClearFrom!;
            // Unknown keys inside clearFrom are checked separately from those at edit level,
            // against their own key list.
            ModelEditValidation.RejectUnknownKeys(clear.UnknownKeys, $"{name}.clearFrom", "part, gap, searchDistance");
            RefuseFields(name, "clearFrom", ("moveTo", edit.MoveTo != null), ("moveBy", edit.MoveBy != null),
                ("offset", edit.Offset != null), ("extend", edit.Extend != null));
            // A whitespace-only part is rejected here, which lets the Trim call in the return
            // statement run on a real value.
            if (string.IsNullOrWhiteSpace(clear.Part))
                throw new ModelEditValidationException($"{name}.clearFrom.part is required: the GUID or id of the part to keep clear of.");
            if (clear.Gap is not { } gap)
                throw new ModelEditValidationException($"{name}.clearFrom.gap is required: the clearance to leave, 0 to {MaxGap} mm.");
            ModelEditValidation.RequireFinite(gap, $"{name}.clearFrom.gap");
            // A gap of 0 is accepted, unlike searchDistance, which must be over 0; both limits are
            // inclusive, so 500 passes.
            if (gap < 0 || gap > MaxGap)
                throw new ModelEditValidationException($"{name}.clearFrom.gap must be 0 to {MaxGap} mm (got {gap}).");
            // A missing searchDistance becomes 10 mm before the checks below, so the default is
            // range-checked like a given value.
            double search = clear.SearchDistance ?? DefaultSearchDistance;
            ModelEditValidation.RequireFinite(search, $"{name}.clearFrom.searchDistance");
            if (search <= 0 || search > MaxSearchDistance)
                throw new ModelEditValidationException(
                    $"{name}.clearFrom.searchDistance must be over 0 and at most {MaxSearchDistance} mm (got {search}).");
            return new ValidatedHandleEdit(i, "clearFrom", null, null, null, null, null, clear.Part!.Trim(), gap, search, null, null);
        }

        private static ValidatedHandleEdit ValidateEnd(PartHandleEditDto edit, int i, string name)
        {
            // The end value is trimmed and lower-cased, so " Start " is accepted as "start"; the
            // error message quotes the raw value.
            string end = edit.End!.Trim().ToLowerInvariant();
            if (end is not ("start" or "end"))
                throw new ModelEditValidationException($"{name}.end must be \"start\" or \"end\" (got \"{edit.End}\").");
            RefuseFields(name, "end", ("offset", edit.Offset != null));
            // With allowExtend true, the edit needs exactly one of moveTo, moveBy or extend, so
            // extend alone is a complete end edit.
            var (moveTo, moveBy) = ValidateMove(edit, name, allowExtend: true);
            // Extend is checked only when present; if it is absent, ValidateMove has already
            // required moveTo or moveBy.
            if (edit.Extend is { } extend)
            {
                RequireMove(extend, $"{name}.extend");
                if (Math.Abs(extend) < 1e-6)
                    throw new ModelEditValidationException($"{name}.extend is zero: nothing would change.");
            }
            return new ValidatedHandleEdit(i, "end", null, null, moveTo, moveBy, null, null, 0, 0, end, edit.Extend);
        }

        private static (int? Index, LocationDto? Near) ValidateRef(
            PartHandleRefDto reference, string name, string what)
        {
            ModelEditValidation.RejectUnknownKeys(reference.UnknownKeys, name, "index, near");
            // The equality is true when both index and near are given or both are missing; either
            // case throws.
            if ((reference.Index != null) == (reference.Near != null))
                throw new ModelEditValidationException(
                    $"{name}: choose the {what} with exactly ONE of index (0-based, into the " +
                    "STORED contour points) or near (a point close to it).");
            // The index is bounded by a fixed 0 to 199 here, not by the part's actual point count.
            if (reference.Index is { } index && (index < 0 || index >= 200))
                throw new ModelEditValidationException(
                    $"{name}.index {index} is out of range: 0 to 199.");
            if (reference.Near != null)
                GridSyntax.ValidateLocation(reference.Near, $"{name}.near");
            return (reference.Index, reference.Near);
        }

        private static (LocationDto? MoveTo, Vec3? MoveBy) ValidateMove(
            PartHandleEditDto edit, string name, bool allowExtend)
        {
            // Extend counts toward the single allowed move only when allowExtend is set; for point
            // edits, RefuseFields has already rejected it.
            int count = (edit.MoveTo != null ? 1 : 0) + (edit.MoveBy != null ? 1 : 0)
                + (allowExtend && edit.Extend != null ? 1 : 0);
            if (count != 1)
                throw new ModelEditValidationException(
                    $"{name}: give exactly ONE of moveTo (the new position, any location form), " +
                    $"moveBy ({{x, y, z}} displacement, mm)" +
                    (allowExtend ? " or extend (mm along the member axis, negative shortens)" : string.Empty) +
                    $"; got {(count == 0 ? "none" : "more than one")}.");
            if (edit.MoveTo != null)
                GridSyntax.ValidateLocation(edit.MoveTo, $"{name}.moveTo");
            Vec3? moveBy = null;
            // Each moveBy component is limited to 10000 mm on its own, so the diagonal length can
            // exceed that; for example, 10000 on all three axes is about 17320 mm.
            if (edit.MoveBy is { } by)
            {
                ModelEditValidation.RejectUnknownKeys(by.UnknownKeys, $"{name}.moveBy", "x, y, z");
                RequireMove(by.X, $"{name}.moveBy.x");
                RequireMove(by.Y, $"{name}.moveBy.y");
                RequireMove(by.Z, $"{name}.moveBy.z");
                var vector = new Vec3(by.X, by.Y, by.Z);
                // A displacement shorter than 1e-6 mm throws as a no-op, even when its components
                // are individually non-zero.
                if (vector.Length < 1e-6)
                    throw new ModelEditValidationException($"{name}.moveBy is zero: nothing would change.");
                moveBy = vector;
            }
            // MoveTo is returned as given once ValidateLocation accepts it; only moveBy is
            // converted into a Vec3.
            return (edit.MoveTo, moveBy);
        }

        private static void RefuseFields(
            string name, string kind, params (string Name, bool Set)[] fields)
        {
            // Every refused field that is set is listed, so a single message reports all of them
            // at once.
            var offending = fields.Where(f => f.Set).Select(f => f.Name).ToList();
            if (offending.Count > 0)
                throw new ModelEditValidationException(
                    $"{name}: a {kind} edit does not take {string.Join(", ", offending)}; it takes " +
                    (kind == "point" ? "moveTo or moveBy"
                        : kind == "edge" ? "offset"
                        : kind == "clearFrom" ? "nothing else (gap and searchDistance go inside clearFrom)"
                        : "moveTo, moveBy or extend") + ".");
        }

        private static void RequireMove(double value, string name)
        {
            ModelEditValidation.RequireFinite(value, name);
            // The limit is inclusive: exactly 10000 passes and 10000.1 throws, whether the value
            // is positive or negative.
            if (Math.Abs(value) > MaxMove)
                throw new ModelEditValidationException(
                    $"{name} = {value} is over the {MaxMove} mm limit for one handle edit.");
        }
    }
}
