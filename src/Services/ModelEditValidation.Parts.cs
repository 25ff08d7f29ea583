using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>A 3D offset patch as validated.</summary>
    public sealed record OffsetPatch(double? Dx, double? Dy, double? Dz)
    {
        /// <summary>
        /// A patch with all three components null asks for nothing; ValidateOffset rejects that
        /// rather than passing it on.
        /// </summary>
        public bool IsEmpty => Dx == null && Dy == null && Dz == null;
    }

    /// <summary>A renumbering request as validated: the null fields are left
    /// alone.</summary>
    public sealed record NumberingPatch(
        string PartPrefix,
        int? PartStartNumber,
        string AssemblyPrefix,
        int? AssemblyStartNumber)
    {
        /// <summary>
        /// Prefixes count as given even when empty or blank; only null means leave alone, so an
        /// empty string reaches CheckPrefix and is accepted.
        /// </summary>
        public bool IsEmpty =>
            PartPrefix == null && PartStartNumber == null
            && AssemblyPrefix == null && AssemblyStartNumber == null;
    }

    /// <summary>
    /// The validators behind the part property tools. Each turns the flat
    /// request DTO into a patch or throws a ModelEditValidationException naming
    /// the offending field.
    /// </summary>
    public static class PartPropertyValidation
    {
        /// <summary>The longest part or assembly prefix accepted.</summary>
        public const int MaxPrefixLength = 40;

        /// <summary>
        /// A position turned into a patch, or null when no position was given.
        /// Enum names are checked against the accepted sets; the offsets must
        /// be finite. A position without any field is rejected.
        /// </summary>
        public static PositionPatch ValidatePosition(PositionInputDto input)
        {
            // Null means the caller did not ask for a position change, which is not an error; a
            // present but empty object is.
            if (input == null) return null;
            // Unknown keys are refused first so a misspelt field fails loudly instead of being
            // silently dropped and then reported as an empty position.
            ModelEditValidation.RejectUnknownKeys(input.UnknownKeys, "position",
                "plane, planeOffset, rotation, rotationOffset, depth, depthOffset");
            foreach (var (offset, name) in new[]
            {
                (input.PlaneOffset, "planeOffset"),
                (input.RotationOffset, "rotationOffset"),
                (input.DepthOffset, "depthOffset"),
            })
            {
                // Offsets are checked before the patch is built so NaN or infinity never reaches
                // the model; absent offsets are left null.
                if (offset.HasValue)
                    ModelEditValidation.RequireFinite(offset.Value, $"position.{name}");
            }

            // A blank enum name counts as absent, so "  " for plane leaves the plane unchanged
            // rather than failing to parse.
            var patch = new PositionPatch(
                string.IsNullOrWhiteSpace(input.Plane) ? null
                    : ModelEditValidation.ParseEnum(input.Plane,
                        ModelEditValidation.PlaneValues, string.Empty, "position.plane"),
                input.PlaneOffset,
                string.IsNullOrWhiteSpace(input.Rotation) ? null
                    : ModelEditValidation.ParseEnum(input.Rotation,
                        ModelEditValidation.RotationValues, string.Empty, "position.rotation"),
                input.RotationOffset,
                string.IsNullOrWhiteSpace(input.Depth) ? null
                    : ModelEditValidation.ParseEnum(input.Depth,
                        ModelEditValidation.DepthValues, string.Empty, "position.depth"),
                input.DepthOffset);
            // Emptiness is judged after blank names are turned into null, so a position holding
            // only blank strings is rejected here.
            if (patch.IsEmpty)
            {
                throw new ModelEditValidationException(
                    "position was given with no fields; give at least one of " +
                    "plane, planeOffset, rotation, rotationOffset, depth, depthOffset.");
            }
            return patch;
        }

        /// <summary>StartPointOffset/EndPointOffset as a patch, null when
        /// nothing was asked for.</summary>
        public static OffsetPatch ValidateOffset(PointOffsetInputDto input, string name)
        {
            // Null means this end offset was not asked for; the name is the caller's field name
            // and prefixes every message.
            if (input == null) return null;
            ModelEditValidation.RejectUnknownKeys(input.UnknownKeys, name, "dx, dy, dz");
            foreach (var (value, field) in new[]
            {
                (input.Dx, "dx"), (input.Dy, "dy"), (input.Dz, "dz"),
            })
            {
                if (value.HasValue)
                    ModelEditValidation.RequireFinite(value.Value, $"{name}.{field}");
            }
            // Components left null stay unchanged, so dx alone moves only along x.
            var patch = new OffsetPatch(input.Dx, input.Dy, input.Dz);
            if (patch.IsEmpty)
            {
                throw new ModelEditValidationException(
                    $"{name} was given with no fields; give at least one of dx, dy, dz.");
            }
            return patch;
        }

        /// <summary>Prefixes and start numbers as a patch, or null when none
        /// asked for. A prefix is accepted at 40 characters and rejected at 41,
        /// control characters are refused, and a negative start number is
        /// refused.</summary>
        public static NumberingPatch ValidateNumbering(string partPrefix, int? partStartNumber,
            string assemblyPrefix, int? assemblyStartNumber)
        {
            var patch = new NumberingPatch(partPrefix, partStartNumber,
                assemblyPrefix, assemblyStartNumber);
            // Nothing to renumber returns null before any check, so callers can pass all four
            // fields through unconditionally.
            if (patch.IsEmpty) return null;

            // Prefixes are checked before start numbers, so a request bad in both reports the
            // prefix first.
            CheckPrefix(partPrefix, "partPrefix");
            CheckPrefix(assemblyPrefix, "assemblyPrefix");
            CheckStart(partStartNumber, "partStartNumber");
            CheckStart(assemblyStartNumber, "assemblyStartNumber");
            return patch;
        }

        private static void CheckPrefix(string prefix, string name)
        {
            if (prefix == null) return;
            // The limit is inclusive: 40 characters pass and 41 throw.
            if (prefix.Length > MaxPrefixLength)
            {
                throw new ModelEditValidationException(
                    $"{name} is {prefix.Length} characters; at most {MaxPrefixLength}.");
            }
            if (prefix.Any(char.IsControl))
                throw new ModelEditValidationException($"{name} must not contain control characters.");
        }

        private static void CheckStart(int? number, string name)
        {
            // Zero is accepted; only negative numbers are refused.
            if (number.HasValue && number.Value < 0)
            {
                throw new ModelEditValidationException(
                    $"{name} must be 0 or more (got {number}).");
            }
        }
    }

    /// <summary>
    /// The batch mechanics behind the part property tools. A batch reports one
    /// row per input, in input order; a failure row carries the GUID it
    /// concerns.
    /// </summary>
    public static class PartRows
    {
        /// <summary>The largest batch of frames read in one call.</summary>
        public const int MaxFrames = 50;

        /// <summary>The largest batch of part geometries read in one
        /// call.</summary>
        public const int MaxGeometryParts = 50;

        /// <summary>The largest batch of bounding boxes read in one
        /// call.</summary>
        public const int MaxBoxes = 100;

        /// <summary>The largest batch of sections read in one call.</summary>
        public const int MaxSections = 20;

        /// <summary>Exactly one of a pair of single/batch parameters: both,
        /// neither, and tool-relative names so the message reads for either
        /// entry point.</summary>
        public static string PairProblem(string guid, System.Collections.Generic.IReadOnlyList<string> guids,
            string what = "part")
        {
            // A blank guid counts as absent, but any non-null guids list counts as present, even
            // an empty one, which Normalize then rejects.
            bool hasGuid = !string.IsNullOrWhiteSpace(guid);
            bool hasGuids = guids != null;
            if (hasGuid && hasGuids)
                return "Pass either guid or guids, not both.";
            if (!hasGuid && !hasGuids)
                return $"Give guid (one {what}) or guids (several).";
            return null;
        }

        /// <summary>The normalized batch, or a rejection when it is empty or
        /// holds no well-formed identifier.</summary>
        public static System.Collections.Generic.List<string> Normalize(
            System.Collections.Generic.IReadOnlyList<string> guids, int cap)
        {
            // An all-blank list is treated like an empty one so the message says "empty" rather
            // than listing nothing.
            if (guids == null || guids.Count == 0
                || guids.All(string.IsNullOrWhiteSpace))
            {
                throw new ModelEditValidationException(
                    "guids is empty: give at least one GUID or Tekla object ID.");
            }
            // Blank entries are dropped before normalizing.
            var normalized = ModelEditValidation.NormalizeGuids(
                guids.Where(g => !string.IsNullOrWhiteSpace(g)).ToList(), cap);
            // The batch is refused only when no entry is well-formed; if at least one is,
            // malformed entries stay in and each becomes an error row in Read.
            if (!normalized.Any(ModelEditValidation.IsWellFormedIdentifier))
            {
                // Only the first five entries are quoted so a long bad batch keeps the message
                // short.
                throw new ModelEditValidationException(
                    "No entry of guids is a GUID or a Tekla object ID (a positive " +
                    "number, as Inquire shows): " + string.Join(", ", normalized.Take(5)) + ".");
            }
            return normalized;
        }

        /// <summary>Per id, a row. Only per-item failures become rows; a dead
        /// Tekla session, a failed assembly load or a settings-channel failure
        /// propagates.</summary>
        public static List<object> Read<T>(IReadOnlyList<string> ids,
            Func<string, T> read) where T : class
        {
            // Rows are added exactly once per id in input order, so row i always answers ids[i].
            var rows = new List<object>(ids.Count);
            foreach (var guid in ids)
            {
                // A malformed id gets its own error row without calling read, keeping the
                // one-row-per-input rule.
                if (!ModelEditValidation.IsWellFormedIdentifier(guid))
                {
                    rows.Add(new PartErrorRowDto(guid,
                        $"'{guid}' is neither a GUID nor a Tekla object ID."));
                    continue;
                }
                try
                {
                    rows.Add(read(guid));
                }
                catch (Exception ex) when (IsPerItem(ex))
                {
                    // Only per-item failures are caught; the rest escape and abort the whole
                    // batch, since every later row would fail the same way.
                    rows.Add(new PartErrorRowDto(guid, ErrorText(ex)));
                }
            }
            return rows;
        }

        /// <summary>Per-item failures, as opposed to conditions that make every
        /// remaining row fail the same way. A restore that failed, a refused
        /// instance and cancellation propagate.</summary>
        public static bool IsPerItem(Exception ex)
        {
            // These mean the process, the call or the work plane state is compromised, so
            // continuing the batch would be unsound.
            if (ex is WorkPlaneRestoreException || ex is OutOfMemoryException
                || ex is StackOverflowException
                || ex is OperationCanceledException
                || ex is System.Threading.ThreadAbortException || ex is InstanceRefusedException)
                return false;
            // A stale session, a failed assembly load or a broken settings channel would repeat
            // for every remaining id, so they propagate too.
            return !TeklaRuntimeDiagnostics.IsStaleRemoteObject(ex)
                && !TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(ex)
                && !TeklaRuntimeDiagnostics.IsSettingsChannelFailure(ex);
        }

        /// <summary>An argument error's message is quoted as it stands; any
        /// other failure is unwrapped.</summary>
        public static string ErrorText(Exception ex)
        {
            // Argument errors come from the tool's own checks and read as they stand; other errors
            // are unwrapped so the inner Tekla message is shown.
            return ex is ArgumentException
                ? ex.Message
                : "Failed: " + TeklaRuntimeDiagnostics.Unwrap(ex).Message;
        }

        /// <summary>
        /// Counts error rows; every other row is taken as a successful read.
        /// </summary>
        public static int Failed(IReadOnlyList<object> rows)
            => rows.Count(r => r is PartErrorRowDto);

        /// <summary>The one-line verdict a batch ends on.</summary>
        public static string Summary(IReadOnlyList<object> rows, string noun)
        {
            // For example 10 rows with 2 errors gives "8 of 10 parts read..." followed by the
            // two-failure sentence.
            int bad = Failed(rows);
            int ok = rows.Count - bad;
            string head = string.Format(CultureInfo.InvariantCulture,
                "{0} of {1} {2} read, one row each in the order given.", ok, rows.Count, noun);
            return bad == 0
                ? head
                : head + string.Format(CultureInfo.InvariantCulture,
                    " {0} could not be read: their rows carry guid and error.", bad);
        }
    }
}
