using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    // The pre-flight checks for obdedor_run_clash_check. Every check here raises
    // before anything touches the model or starts the Tekla check.
    internal static class ClashCheckValidation
    {
        /// <summary>
        /// Requested methods are trimmed and lowercased before they are compared with these values,
        /// so both must stay lowercase.
        /// </summary>
        public const string MethodTekla = "tekla";
        public const string MethodPairwise = "pairwise";

        // The most objects one clash check may cover.
        public const int MaxGuids = 20000;
        // An explicit numeric timeout is refused when out of range rather
        // than clamped.
        public const int MinTimeoutSeconds = 5;
        public const int MaxTimeoutSeconds = 600;
        public const int DefaultTimeoutSeconds = 40;
        public const int DefaultMaxClashes = 50;
        public const int MaxMaxClashes = 500;
        // mm. The unit Tekla expects the MINDISTANCE option in has NOT been
        // verified live, so the value is capped at 50mm: a value that would
        // be a factor of a thousand out cannot flood the results.
        public const double MaxMinDistance = 50.0;
        // Bounds of the reply size in characters.
        public const int DefaultMaxChars = 20000;
        /// <summary>
        /// maxChars is clamped into this range at the end of Validate, so 100 becomes 2000 and
        /// 1,000,000 becomes 400,000.
        /// </summary>
        public const int MinMaxChars = 2000;
        public const int MaxMaxChars = 400000;

        // Checks the tool's arguments and returns the normalised request.
        public static ClashCheckRequest Validate(IReadOnlyList<string> guids, bool wholeModel,
            string method, double? minDistance, bool? betweenParts,
            bool? betweenReferenceModels, bool? objectsInsideReferenceModels,
            bool? betweenReferenceModelsAndComponents, int timeoutSeconds,
            int maxClashes, bool includeLocation, bool includeExpected = false,
            int maxChars = DefaultMaxChars)
        {
            // A null result means no explicit object set was given. The check then covers the
            // current selection, or the whole model when wholeModel is true. Only the two together
            // are refused.
            var ids = ModelEditValidation.NormalizeGuidsOrSelection(guids, MaxGuids);
            if (ids != null && wholeModel)
                throw new ArgumentException("Pass either guids or wholeModel=true, not both. Nothing was run.");

            // Blank input falls back to the default method. The comparison ignores case and
            // surrounding spaces, so " Pairwise " resolves to pairwise.
            var resolvedMethod = string.IsNullOrWhiteSpace(method)
                ? MethodTekla
                : method.Trim().ToLowerInvariant();
            if (resolvedMethod != MethodTekla && resolvedMethod != MethodPairwise)
                throw new ArgumentException($"method '{method}' is not known. Use 'tekla' (Tekla's own clash check, the default) or 'pairwise' (clashing volumes measured pair by pair, without Tekla's clash check command).");

            if (resolvedMethod == MethodPairwise)
            {
                // method="pairwise" makes one call per object and per
                // overlapping pair, so it cannot take the whole model.
                if (wholeModel)
                    throw new ArgumentException($"method=pairwise cannot check the whole model: it makes one call per object and per overlapping pair. Use method=tekla (Tekla's optimised check) for wholeModel, or pass guids / a selection of up to {MinMaxChars.ToString("N0", CultureInfo.InvariantCulture)} objects.");

                // These tune Tekla's clash check and pairwise runs none of it,
                // so accepting them would silently ignore them.
                var teklaOnly = new List<string>();
                // Any option that was passed is refused, even an explicit false. Only options left
                // null are accepted with pairwise.
                if (minDistance.HasValue) teklaOnly.Add("minDistance");
                if (betweenParts.HasValue) teklaOnly.Add("betweenParts");
                if (betweenReferenceModels.HasValue) teklaOnly.Add("betweenReferenceModels");
                if (objectsInsideReferenceModels.HasValue) teklaOnly.Add("objectsInsideReferenceModels");
                if (betweenReferenceModelsAndComponents.HasValue) teklaOnly.Add("betweenReferenceModelsAndComponents");
                if (teklaOnly.Count > 0)
                    throw new ArgumentException($"{string.Join(", ", teklaOnly)} {(teklaOnly.Count == 1 ? "applies" : "apply")} only to method=tekla. method=pairwise finds overlapping volumes between native objects only; it cannot measure a minimum distance or check reference models. Nothing was run.");
            }
            // Checked after the method branch above, so its message wins.
            // `!(v >= 0 && v <= Max)` so NaN and the infinities are refused too.
            if (minDistance.HasValue)
            {
                var md = minDistance.GetValueOrDefault();
                // With the 50mm cap, 0 and 50 pass, while 50.1, -1 and NaN are all refused.
                if (!(md >= 0 && md <= MaxMinDistance))
                    throw new ArgumentException(
                        $"minDistance must be a number from 0 to {MaxMinDistance.ToString(CultureInfo.InvariantCulture)} (mm); got {md.ToString(CultureInfo.InvariantCulture)}. The unit Tekla expects is not yet verified live: if it were metres, a larger value would flood the results, so it is capped until that is checked.");
            }

            var timeout = timeoutSeconds;
            // With the 5 to 600 range, 4 and 601 are refused rather than moved to the nearest
            // bound.
            if (timeout < MinTimeoutSeconds || timeout > MaxTimeoutSeconds)
                throw new ArgumentException($"timeoutSeconds must be from {MinTimeoutSeconds} to {MaxTimeoutSeconds}; got {timeoutSeconds}. It is refused rather than clamped so a wrong expectation of how long the call may block is not hidden.");

            // maxClashes is clamped, not refused: 0 becomes 1, and 1000 becomes 500.
            int max = ModelQueryOperations.ClampInt(maxClashes, 1, MaxMaxClashes);

            return new ClashCheckRequest(ids, wholeModel, resolvedMethod,
                minDistance, betweenParts, betweenReferenceModels,
                objectsInsideReferenceModels, betweenReferenceModelsAndComponents,
                timeout, max, includeLocation, includeExpected,
                // Clamped rather than refused: maxChars is a size knob, not a
                // contract.
                ModelQueryOperations.ClampInt(maxChars, MinMaxChars, MaxMaxChars));
        }
    }
}
