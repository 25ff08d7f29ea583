using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Shared input validation for the model-editing tools: bad arguments are
    /// refused with a message that names the offending value, and bulk calls
    /// get a clear size/copies cap.  Pure logic only -- no Tekla API access.
    /// </summary>
    public static class ModelEditValidation
    {
        /// <summary>Default cap on distinct objects per bulk call.</summary>
        public const int MaxObjectsPerCall = 500;

        /// <summary>Cap for the identity-only bulk tools.</summary>
        public const int MaxBulkObjectsPerCall = 10000;

        /// <summary>Cap on the new objects (objects x copies) of one call.</summary>
        public const int MaxCopiedObjects = 5000;

        /// <summary>Minimum number of vertices in a contour plate.</summary>
        public const int MinContourPoints = 3;

        /// <summary>Maximum number of vertices in a contour plate.</summary>
        public const int MaxContourPoints = 200;

        /// <summary>Maximum number of copies one transform call may create.</summary>
        public const int MaxCopies = 50;

        /// <summary>How many of the objects' current points a rotate/mirror error echoes.</summary>
        public const int MaxEchoedPoints = 20;

        /// <summary>Reject coordinate/dimension magnitudes beyond this.</summary>
        public const double MaxCoordinateMagnitude = 1000000000.0; // 1e9 mm

        /// <summary>Minimum beam length and height accepted.</summary>
        public const double MinLength = 1.0; // 1 mm

        /// <summary>Geometry tolerance in millimetres.</summary>
        public const double GeometryTolerance = 1.0; // 1 mm

        /// <summary>The message for edit tools addressed at a Tekla Assembly rather than a part.</summary>
        public const string AssemblyNotPart =
            "an assembly, not a part; give its parts (obdedor_get_assembly lists them), or " +
            "obdedor_get_objects typeName PART";

        /// <summary>Finite check + magnitude bound.</summary>
        public static void RequireFinite(double value, string name)
        {
            // NaN is tested explicitly because Math.Abs(NaN) > limit is false, so NaN would slip
            // past the range check below.
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ModelEditValidationException($"{name} must be a finite number (got {value}).");
            if (Math.Abs(value) > MaxCoordinateMagnitude)
                throw new ModelEditValidationException(
                    $"{name} = {value} is outside the allowed range of +/-{MaxCoordinateMagnitude} mm.");
        }

        /// <summary>Refuse unknown properties on request objects, so a
        /// misspelled key is reported instead of silently defaulting.
        /// <paramref name="name"/> is the path to the object
        /// (e.g. "points[2]"); <paramref name="allowedKeys"/> is rendered
        /// into the message.</summary>
        public static void RejectUnknownKeys(IDictionary<string, JsonElement> unknown, string name, string allowedKeys)
        {
            // A null dictionary means no unknown keys were collected, and it is accepted.
            if (unknown != null && unknown.Count > 0)
                throw new ModelEditValidationException(
                    $"{name}: unknown key(s) {string.Join(", ", unknown.Keys.Select(k => "'" + k + "'"))}. Allowed keys: {allowedKeys}.");
        }

        /// <summary>Validate a required ({x,y,z}) point: present, no unknown
        /// keys (see <see cref="RejectUnknownKeys"/>), finite and
        /// within range.</summary>
        public static void RequirePoint(PointDto point, string name)
        {
            if (point == null)
                throw new ModelEditValidationException($"{name} is required ({{x, y, z}} in millimetres).");
            RejectUnknownKeys(point.UnknownKeys, name, "x, y, z (millimetres)");
            RequireFinite(point.X, name + ".x");
            RequireFinite(point.Y, name + ".y");
            RequireFinite(point.Z, name + ".z");
        }

        /// <summary>Trim; throw when empty/whitespace.</summary>
        public static string RequireText(string value, string name)
        {
            // Null and whitespace-only input both end up empty here and are refused alike.
            var trimmed = value?.Trim();
            if (string.IsNullOrEmpty(trimmed))
                throw new ModelEditValidationException($"{name} must not be empty.");
            return trimmed;
        }

        /// <summary>Trim when non-blank; null when omitted.</summary>
        public static string OptionalText(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>Case-insensitive match against the allowed names; "Centre" and "Center" are accepted for each other.  Returns the canonical value; a blank value falls back to <paramref name="defaultValue"/>; anything else that matches none of the allowed names is refused.</summary>
        public static string ParseEnum(string value, string[] allowed, string defaultValue, string name)
        {
            // A blank value returns defaultValue unchecked, so the caller must pass a default that
            // is already valid.
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;
            var text = value.Trim();
            foreach (var candidate in allowed)
                if (string.Equals(candidate, text, StringComparison.OrdinalIgnoreCase)
                    || (IsCentreWord(candidate) && IsCentreWord(text)))
                    return candidate;
            throw new ModelEditValidationException(
                $"Invalid {name} '{text}'. Allowed values: {string.Join(", ", allowed)}.");
        }

        /// <summary>True for either spelling of "Centre" / "Center".</summary>
        private static bool IsCentreWord(string value) => string.Equals(value, "centre", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "center", StringComparison.OrdinalIgnoreCase);

        /// <summary>3D distance in millimetres.</summary>
        public static double Distance(PointDto a, PointDto b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            var dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>start/end well-formed and not coincident.</summary>
        public static void ValidateBeamPoints(PointDto start, PointDto end)
        {
            RequirePoint(start, "start");
            RequirePoint(end, "end");
            var length = Distance(start, end);
            // A length under 1 mm is refused, which includes identical start and end points.
            if (length < MinLength)
                throw new ModelEditValidationException(
                    $"start and end must be at least {MinLength} mm apart (distance is {length} mm).");
        }

        /// <summary>Height must be finite and at least MinLength.</summary>
        public static void ValidateHeight(double height)
        {
            RequireFinite(height, "height");
            // Zero and negative heights fail here, after the finite and range checks.
            if (height < MinLength)
                throw new ModelEditValidationException($"height must be at least {MinLength} mm (got {height}).");
        }

        // -----------------------------------------------------------------
        // Contour-plate geometry
        // -----------------------------------------------------------------

        /// <summary>A contour plate needs between MinContourPoints and MaxContourPoints valid, distinct, non-collinear and coplanar vertices.</summary>
        public static void ValidateContourPoints(IReadOnlyList<PointDto> points)
        {
            if (points == null || points.Count < MinContourPoints)
                throw new ModelEditValidationException(
                    $"A contour plate needs at least {MinContourPoints} points (got {points?.Count ?? 0}).");
            if (points.Count > MaxContourPoints)
                throw new ModelEditValidationException(
                    $"A contour plate may have at most {MaxContourPoints} points in one call (got {points.Count}).");
            // Every vertex is checked for presence and range before any distance is computed, so
            // the geometry below never sees a null or NaN point.
            for (var i = 0; i < points.Count; i++)
                RequirePoint(points[i], $"points[{i}]");

            // Consecutive vertices (including last -> first) must not coincide.
            for (var i = 0; i < points.Count; i++)
            {
                var j = (i + 1) % points.Count;
                if (Distance(points[i], points[j]) < MinLength)
                    throw new ModelEditValidationException(
                        $"points[{i}] and points[{j}] are closer than {MinLength} mm; " +
                        "remove duplicate points (do not repeat the first point at the end).");
            }

            // The plate checks work from points[0]. First they find the vertex farthest from it,
            // which gives the reference direction (ex, ey, ez). The loop keeps that distance in
            // farDist, which is never zero here, because the coincident check above guarantees
            // points[1] is at least MinLength from points[0].
            var origin = points[0];
            var far = 0;
            var farDist = 0.0;
            for (var i = 1; i < points.Count; i++)
            {
                var d = Distance(origin, points[i]);
                if (d > farDist)
                {
                    farDist = d;
                    far = i;
                }
            }
            var ex = points[far].X - origin.X;
            var ey = points[far].Y - origin.Y;
            var ez = points[far].Z - origin.Z;

            var drift = -1;
            var maxDist = 0.0;
            var driftNx = 0.0;
            var driftNy = 0.0;
            var driftNz = 0.0;
            for (var i = 1; i < points.Count; i++)
            {
                var vx = points[i].X - origin.X;
                var vy = points[i].Y - origin.Y;
                var vz = points[i].Z - origin.Z;
                var nx = ey * vz - ez * vy;
                var ny = ez * vx - ex * vz;
                var nz = ex * vy - ey * vx;
                // |e x v| / |e| is the perpendicular distance of vertex i from the line through
                // origin and the farthest point. For example, with e = (1000,0,0) and v =
                // (500,300,0), the cross product has length 300000, so d = 300 mm.
                var d = Math.Sqrt(nx * nx + ny * ny + nz * nz) / farDist;
                if (d > maxDist)
                {
                    maxDist = d;
                    drift = i;
                    driftNx = nx;
                    driftNy = ny;
                    driftNz = nz;
                }
            }
            // drift stays -1 only if no vertex has a positive distance from the line. Either way,
            // a largest offset of at most MinLength means the outline encloses no real area, so it
            // is refused before nlen could be zero.
            if (drift < 0 || maxDist <= MinLength)
                throw new ModelEditValidationException(
                    $"All contour plate points are collinear (within {MinLength} mm); they must span an area.");

            // Every point must lie on the plane spanned by the origin, the farthest point and the most off-line point.
            var nlen = Math.Sqrt(driftNx * driftNx + driftNy * driftNy + driftNz * driftNz);
            for (var i = 1; i < points.Count; i++)
            {
                // The dot product with the normal, divided by nlen, gives the signed distance from
                // the plane. The origin, the farthest point and the drift point lie on the plane
                // by construction, so only the other vertices can fail.
                var offPlane = Math.Abs(
                    (points[i].X - origin.X) * driftNx +
                    (points[i].Y - origin.Y) * driftNy +
                    (points[i].Z - origin.Z) * driftNz) / nlen;
                if (offPlane > MinLength)
                    throw new ModelEditValidationException(
                        $"Contour plate points must lie on one plane: points[{i}] is {offPlane:0.###} mm off " +
                        $"the plane of the other points (tolerance {MinLength} mm).");
            }
        }

        // -----------------------------------------------------------------
        // Transforms: copies cap + translation
        // -----------------------------------------------------------------

        /// <summary>A translation must be finite and non-zero.</summary>
        public static void ValidateTranslation(double dx, double dy, double dz)
        {
            RequireFinite(dx, "dx");
            RequireFinite(dy, "dy");
            RequireFinite(dz, "dz");
            // Translations shorter than 0.001 mm count as zero. This is far below
            // GeometryTolerance, so tiny but non-zero moves are still accepted.
            if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < 0.001)
                throw new ModelEditValidationException("The translation (dx, dy, dz) must not be zero.");
        }

        /// <summary>The copies count must be between 1 and MaxCopies.</summary>
        public static void ValidateCopiesRange(int copies)
        {
            if (copies < 1 || copies > MaxCopies)
                throw new ModelEditValidationException(
                    $"copies must be between 1 and {MaxCopies} (got {copies}).");
        }

        /// <summary>Objects x copies may not exceed MaxCopiedObjects.</summary>
        public static void ValidateCopiesTotal(int copies, int objectCount)
        {
            // Multiplying in long keeps a large objectCount from overflowing int before the
            // comparison.
            if ((long)copies * objectCount > MaxCopiedObjects)
                throw new ModelEditValidationException(
                    $"{objectCount} object(s) x {copies} copies = {(long)copies * objectCount} " +
                    $"new objects exceeds the limit of {MaxCopiedObjects} per call.");
        }

        /// <summary>ValidateCopiesRange + ValidateCopiesTotal.</summary>
        public static void ValidateCopies(int copies, int objectCount)
        {
            // The range check runs first, so a zero or negative copies count is reported as out of
            // range rather than passing the product test.
            ValidateCopiesRange(copies);
            ValidateCopiesTotal(copies, objectCount);
        }

        // -----------------------------------------------------------------
        // Bulk-op GUID deduplication
        // -----------------------------------------------------------------

        /// <summary>Trims, deduplicates (GUIDs by value, other text case-insensitively,
        /// first occurrence kept) and caps the list at <paramref name="cap"/> distinct entries.
        /// An empty or missing list is refused.</summary>
        public static List<string> NormalizeGuids(IReadOnlyList<string> guids, int cap = MaxObjectsPerCall)
        {
            if (guids == null || guids.Count == 0)
                throw new ModelEditValidationException("guids must contain at least one GUID.");
            var seenGuids = new HashSet<Guid>();
            var seenText = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (var given in guids)
            {
                var trimmed = (given ?? string.Empty).Trim();
                // Guid.Empty is treated as text, not as a GUID, so it is deduplicated only against
                // identical text. Parsed GUIDs are re-rendered in "D" form, so braces, hyphen-free
                // or differently cased spellings of one GUID collapse to one entry.
                if (Guid.TryParse(trimmed, out var guid) && guid != Guid.Empty)
                {
                    if (seenGuids.Add(guid))
                        result.Add(guid.ToString("D"));
                }
                else if (seenText.Add(trimmed))
                {
                    result.Add(trimmed);
                }
            }
            // The cap counts distinct entries after deduplication, so a long list full of repeats
            // can still pass.
            if (result.Count > cap)
                throw new ModelEditValidationException(
                    $"{result.Count} distinct GUIDs exceeds the limit of {cap} per call; split the request into smaller batches.");
            return result;
        }

        /// <summary>Null (omitted) means "use the current selection" and returns null;
        /// an explicitly empty list is refused; otherwise <see cref="NormalizeGuids"/>.</summary>
        public static List<string> NormalizeGuidsOrSelection(IReadOnlyList<string> guids, int cap = MaxObjectsPerCall)
        {
            // Null and empty mean different things here. Null selects the current model selection,
            // while an empty list is an error (see message).
            if (guids == null)
                return null;
            if (guids.Count == 0)
                throw new ModelEditValidationException(
                    "guids was given as an empty list. Omit the parameter entirely to operate on the objects " +
                    "currently selected in the Tekla model view; an empty list is refused so a filter or query " +
                    "that matched nothing is never silently answered by operating on unrelated selected objects instead.");
            return NormalizeGuids(guids, cap);
        }

        /// <summary>True for a parseable, non-empty GUID.</summary>
        public static bool IsWellFormedGuid(string guid) =>
            Guid.TryParse(guid, out var parsed) && parsed != Guid.Empty;

        /// <summary>The canonical lookup key of one entered object identifier:
        /// "I:" plus the number for a Tekla object ID, "G:" plus the canonical
        /// GUID, or "G:" plus the trimmed, upper-cased text for anything else.
        /// The prefixes keep the two key spaces apart.</summary>
        internal static string ObjectKey(string given)
        {
            var trimmed = (given ?? string.Empty).Trim();
            // Numeric IDs and GUID text get different prefixes, so the ID "12" and a text entry
            // "12" that failed as a GUID can never share a key.
            if (IsObjectId(trimmed, out var id))
                return $"I:{id.ToString(CultureInfo.InvariantCulture)}";
            // Unparseable text is upper-cased so that the key matches the case-insensitive
            // comparison used elsewhere.
            return $"G:{(Guid.TryParse(trimmed, out var guid) ? guid.ToString("D") : trimmed.ToUpperInvariant())}";
        }

        /// <summary>One given identifier per distinct key, first occurrences
        /// kept in input order.  keys[i] is the caller's precomputed
        /// ObjectKey(given[i]).  <paramref name="duplicates"/>, when given,
        /// gets one note per dropped repeat.</summary>
        internal static List<string> DistinctByKeys(
            IReadOnlyList<string> given, IReadOnlyList<string> keys, List<string> duplicates)
        {
            // keys must be at least as long as given. The first spelling is remembered so the
            // duplicate note can name which entry was kept.
            var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // key -> first spelling
            var distinct = new List<string>(given.Count);
            for (var i = 0; i < given.Count; i++)
            {
                // A repeated key is skipped without changing the stored first spelling, so every
                // note points at the earliest occurrence.
                if (seen.TryGetValue(keys[i], out var kept))
                {
                    duplicates?.Add($"'{given[i]}' names the same object as '{kept}', given earlier in the list: it was taken once.");
                    continue;
                }
                seen[keys[i]] = given[i];
                distinct.Add(given[i]);
            }
            return distinct;
        }

        // -----------------------------------------------------------------
        // Object identifiers: GUID or Tekla object ID
        // -----------------------------------------------------------------

        /// <summary>True for a Tekla object ID: a positive integer.</summary>
        public static bool IsObjectId(string identifier, out int id) =>
            int.TryParse(identifier?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) &&
            id > 0;

        /// <summary>Accepts both a well-formed GUID and a Tekla object ID (see
        /// <see cref="IsObjectId"/>).</summary>
        public static bool IsWellFormedIdentifier(string identifier) =>
            IsWellFormedGuid(identifier) || IsObjectId(identifier, out _);

        /// <summary>The "not a part" message: <see cref="AssemblyNotPart"/> for
        /// a Tekla Assembly, the bare type name otherwise.</summary>
        public static string NotAPartText(string typeName) =>
            string.Equals(typeName, "Assembly", StringComparison.Ordinal)
                ? AssemblyNotPart
                : $"a {typeName}, not a part";

        /// <summary>Trims, then accepts a well-formed GUID or a Tekla object ID; throws otherwise.
        /// Returns the trimmed identifier.</summary>
        public static string RequireIdentifier(string identifier, string name)
        {
            // Null is turned into empty text, so a missing identifier gets the same "neither GUID
            // nor ID" message rather than a null error.
            var trimmed = (identifier ?? string.Empty).Trim();
            if (!IsWellFormedIdentifier(trimmed))
                throw new ModelEditValidationException(
                    $"{name} '{identifier}' is neither a well-formed GUID nor a Tekla object ID " +
                    "(a positive number, as Inquire shows).");
            return trimmed;
        }

        // -----------------------------------------------------------------
        // All-or-nothing result normalization
        // -----------------------------------------------------------------

        /// <summary>Shared edit summary: refuses to claim a successful commit when nothing changed.  commitResult null = the commit was not called.
        /// <paramref name="commitError"/> is the commit exception's message, if it threw.
        /// <paramref name="notRun"/> = objects that were neither attempted nor failed.</summary>
        public static EditSummaryDto Summarize(
            int requested,
            int succeeded,
            bool dryRun,
            bool commitRequested,
            bool? commitResult,
            bool anyChanged,
            string commitError = null,
            int notRun = 0)
        {
            // Failed items are whatever was neither a success nor not run. A caller must keep
            // notRun <= requested - succeeded, or the count goes negative. For example, requested
            // 10, succeeded 6 and notRun 1 gives failed 3.
            var failed = requested - succeeded - notRun;
            string summary;
            // The branch order decides which message wins. A dry run overrides everything, then
            // nothing succeeded, then nothing changed, and only then the commit state is reported.
            if (dryRun)
                summary = "DRY RUN: nothing was changed in the model.";
            else if (succeeded == 0)
                summary = notRun > 0
                    ? "No changes were made (no item succeeded); nothing to commit."
                    : "No changes were made (every item failed); nothing to commit.";
            else if (!anyChanged)
                summary = "No changes were needed; nothing to commit.";
            else if (!commitRequested)
                summary =
                    "Changes applied but NOT committed: they are pending in the model. " +
                    "Call obdedor_commit_changes to commit them as one undo step.";
            else if (commitResult == true)
                summary = "Changes applied and committed.";
            else if (commitError != null)
                summary =
                    $"Changes applied, but CommitChanges threw: {commitError}. " +
                    "The model was already modified; retry with obdedor_commit_changes.";
            else
                summary =
                    "Changes applied, but CommitChanges returned false: they may still be pending. " +
                    "Retry with obdedor_commit_changes.";
            // The PARTIAL prefix is added only when some items succeeded and some failed, so an
            // all-failed call keeps the plain "every item failed" text.
            if (failed > 0 && succeeded > 0)
                summary = $"PARTIAL: {succeeded} succeeded, {failed} failed. " + summary;

            // committed is true only if a real run actually changed something and CommitChanges
            // returned true. A commit that threw or returned false is never reported as committed.
            return new EditSummaryDto(
                requested, succeeded, failed, dryRun,
                Committed: !dryRun && commitRequested && anyChanged && commitResult == true,
                Status: summary,
                NotRun: notRun);
        }

        /// <summary>Allowed position-plane values.</summary>
        public static readonly string[] PlaneValues = { "MIDDLE", "LEFT", "RIGHT" };

        /// <summary>Allowed position-rotation values.</summary>
        public static readonly string[] RotationValues = { "FRONT", "TOP", "BACK", "BELOW" };

        /// <summary>Allowed position-depth values.</summary>
        public static readonly string[] DepthValues = { "MIDDLE", "FRONT", "BEHIND" };
    }
}
