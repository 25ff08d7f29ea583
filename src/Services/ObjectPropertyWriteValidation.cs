using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Validation of a setObjectProperties call: every object needs a guid and
    /// a set of property paths with values. A call holds at most 50 objects
    /// and 20 paths per object, and a real run on more than 5 objects needs
    /// confirm.
    /// </summary>
    public static class ObjectPropertyWriteValidation
    {
        /// <summary>Objects per call (nothing is truncated).</summary>
        public const int MaxObjects = 50;
        /// <summary>Paths per object per call.</summary>
        public const int MaxPathsPerObject = 20;
        /// <summary>More objects than this need confirm on a real run.</summary>
        public const int ConfirmAbove = 5;
        /// <summary>Keys an entry of changes may hold.</summary>
        public const string AllowedKeys = "guid, set";

        /// <summary>One truth about the two switches: a call names what it does.</summary>
        public static PropertyWriteMode Mode(bool? dryRun, bool trial, bool commit)
        {
            // Conflicting switches are refused rather than resolved by precedence, so the call
            // always names exactly one mode.
            if (trial && dryRun == true)
                throw new ModelEditValidationException(
                    "trial=true writes, reads back and restores; dryRun=true writes nothing. " +
                    "Give one of them (trial alone is enough).");
            if (trial && commit)
                throw new ModelEditValidationException(
                    "trial=true restores every original value, so there is nothing to commit; " +
                    "commit=true is refused with it. To keep a change, run again with dryRun=false.");
            if (trial)
                return PropertyWriteMode.Trial;
            // A null dryRun counts as true, so a call that names no mode only previews; a real
            // write needs dryRun=false given explicitly. For example, (null, false, false) gives
            // DryRun and (false, false, false) gives Write.
            return dryRun ?? true ? PropertyWriteMode.DryRun : PropertyWriteMode.Write;
        }

        /// <summary>
        /// All-or-nothing: one bad GUID, path or value writes nothing. Paths
        /// parse up front too, so a misspelt leaf never half-applies a set.
        /// </summary>
        public static List<ObjectPropertyWriteRequest> Validate(
            IReadOnlyList<ObjectPropertyChangeDto> changes, PropertyWriteMode mode, bool confirm)
        {
            if (changes == null || changes.Count == 0)
                throw new ModelEditValidationException(
                    "changes must list at least one object: [{guid, set: {\"<property path>\": <value>, ...}}], " +
                    "e.g. [{\"guid\": \"12345\", \"set\": {\"Position.Depth\": \"FRONT\"}}].");
            // Checked before the loop so an oversize call fails without parsing any entry.
            if (changes.Count > MaxObjects)
                throw new ModelEditValidationException(
                    $"changes has {changes.Count} objects; at most {MaxObjects} per call (nothing is truncated).");

            var outChanges = new List<ObjectPropertyWriteRequest>(changes.Count);
            // Case-insensitive and checked after canonicalising, so two spellings of the same GUID
            // in different letter case or layout count as one object.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < changes.Count; i++)
            {
                var original = $"changes[{i}]";
                var dto = changes[i]
                          ?? throw new ModelEditValidationException(original + " is null.");
                // Unknown keys are rejected rather than ignored, so a misspelt "set" is reported
                // instead of silently writing nothing.
                ModelEditValidation.RejectUnknownKeys(dto.UnknownKeys, original, AllowedKeys);

                var guid = ModelEditValidation.RequireIdentifier(dto.Guid, original + ".guid");
                // A GUID is written in its canonical form; any other identifier is kept as it is.
                if (Guid.TryParse(guid, out var parsedGuid))
                    guid = parsedGuid.ToString("D");
                if (!seen.Add(guid))
                    throw new ModelEditValidationException(
                        original + ".guid '" + guid + "' appears twice; give each object once, with all its paths in one set.");

                if (dto.Set == null || dto.Set.Count == 0)
                    throw new ModelEditValidationException(
                        original + ".set must hold at least one \"<property path>\": <value>, e.g. {\"Position.Depth\": \"FRONT\"}.");
                if (dto.Set.Count > MaxPathsPerObject)
                    throw new ModelEditValidationException(
                        $"{original}.set has {dto.Set.Count} paths; at most {MaxPathsPerObject} per object (nothing is truncated).");

                var paths = new List<PropertyWriteRequest>(dto.Set.Count);
                var seenPath = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in dto.Set)
                {
                    var pathContext = $"{original}.set[\"{pair.Key}\"]";
                    var parsed = PropertyPathSyntax.Parse(pair.Key, pathContext);
                    // The check uses the parsed text rather than the raw key, so two keys that
                    // parse to the same path are caught as duplicates.
                    if (!seenPath.Add(parsed.Text))
                        throw new ModelEditValidationException(
                            pathContext + ": the path '" + parsed.Text + "' appears twice in one object (paths are case-insensitive); give it once.");
                    // The value is converted here, before any write, so a bad value fails the
                    // whole call along with everything else.
                    paths.Add(new PropertyWriteRequest(parsed,
                        PropertyValueConverter.ParseJson(pair.Value, pathContext)));
                }

                // The index i is kept so later messages can point back to changes[i] as it was
                // given.
                outChanges.Add(new ObjectPropertyWriteRequest(i, guid, paths));
            }

            // Only a real run is gated; dry runs and trials of any size up to MaxObjects pass
            // without confirm. The limit counts objects, not paths: 6 objects with one path each
            // need confirm, while 5 objects with 20 paths each do not.
            if (mode == PropertyWriteMode.Write && outChanges.Count > ConfirmAbove &&
                !confirm && !ConfirmedByUser.Covers("setObjectProperties", outChanges.Count))
            {
                // Only four entries are shown in the confirmation text, each as the guid with its
                // paths, which keeps the prompt short even for 50 objects.
                var sample = ConfirmedByUser.Sample(
                    outChanges.Select(r =>
                        r.Guid + " (" + string.Join(", ", r.Paths.Select(p => p.Path.Text)) + ")").ToList(), 4);
                throw new ConfirmRequiredException(
                    $"A real run on {outChanges.Count} objects needs confirm=true (more than {ConfirmAbove}). " +
                    "Check the plan with a dry run, or a trial, first.",
                    "setObjectProperties",
                    outChanges.Count, "Set object properties",
                    $"Write properties on {outChanges.Count} model object(s): {sample}? " +
                    "The values stay in the model (a failed read-back does not undo them).");
            }

            return outChanges;
        }
    }
}
