/*
 * Builds a sorted list of user-defined attribute definitions from the Tekla catalog and caches it
 * per model. Ensure keys the cache by the model path and either returns the cached view or calls
 * Read, storing the fresh result. Read walks the catalog enumerator under an item and time budget,
 * turns each item into a definition through ToDefinition and its helpers, and keeps one entry per
 * name. Per-item failures become warning strings rather than exceptions, so a partial catalog is
 * still returned along with the reasons it is partial.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Semantic;
using Tekla.Structures.Catalogs;
using TStructures = Tekla.Structures;
using TStructuresModel = Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Reads the model's user-defined attribute catalog (Manage UDAs) for the
    /// semantic view.
    /// </summary>
    public static class UdaCatalogOperations
    {
        /// <summary>
        /// Caps on one catalog pass; reaching either stops enumeration and marks the result
        /// truncated.
        /// </summary>
        private const int MaxItems = 10000;
        private static readonly TimeSpan MaxDuration = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Ensures a live catalog view: returns the cache when this model's view
        /// is current and not disputed, otherwise re-reads.
        /// </summary>
        public static UdaCatalogView? Ensure(
            TStructuresModel.Model model,
            UdaCatalog catalog,
            bool refresh,
            ILogger logger,
            bool throttled = false)
        {
            // The model path is the cache key, so views from different open models are stored
            // apart.
            var key = ModelKey(model);
            var cached = catalog.Cached(key);
            if (cached != null)
            {
                // Without a refresh request any cached view is returned, whatever its age.
                if (!refresh)
                {
                    return cached;
                }
                // A caller that cannot afford the re-read reports against what
                // it already has, disclosed by its age, instead of paying it.
                if (throttled && DateTime.UtcNow - cached.LoadedUtc < UdaCatalog.MinReloadInterval)
                {
                    return cached;
                }
            }

            // Reached when nothing is cached, or on a refresh that is not throttled or whose cache
            // has reached the minimum reload interval.
            var read = Read(logger);
            return catalog.Store(key, read.Definitions, read.ElapsedMs, read.Truncated, read.Warnings);
        }

        /// <summary>
        /// Falls back to an empty key instead of throwing when the model info cannot be read.
        /// </summary>
        private static string ModelKey(TStructuresModel.Model model)
        {
            try
            {
                return model.GetInfo().ModelPath ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads every UDA definition the enumerator offers.
        /// </summary>
        public static UdaCatalogRead Read(ILogger logger)
        {
            // The stopwatch covers the whole pass, including skipped and failed items, and its
            // total becomes the reported elapsed time.
            var stopwatch = Stopwatch.StartNew();
            var budget = new ItemTimeBudget(MaxItems, MaxDuration);
            var warnings = new List<string>();
            // Tekla can hand back several catalog branches that each carry the
            // same name. Keep the entry with the lowest level rank, in a stable
            // order instead of enumeration order.
            var byName = new Dictionary<string, (UdaDefinition Definition, int LevelRank)>(StringComparer.OrdinalIgnoreCase);
            // Counts every repeat of a name after its first occurrence, not the number of distinct
            // repeated names.
            var duplicates = 0;
            var timedOut = false;

            var enumerator = new CatalogHandler().GetUserPropertyItems();
            while (enumerator.MoveNext())
            {
                // Checked before reading the item, so once the budget refuses, the rest of the
                // enumerator is left unread.
                if (!budget.TryTakeItem())
                {
                    timedOut = true;
                    break;
                }

                var item = enumerator.Current;
                var name = SafeName(item);
                // Items whose name is missing, blank, or throws on access are dropped silently,
                // with no warning.
                if (name.Length == 0)
                {
                    continue;
                }

                UdaDefinition definition;
                int levelRank;
                try
                {
                    definition = ToDefinition(item, name, warnings, out levelRank);
                }
                catch (Exception ex)
                {
                    // One unreadable item costs only its own entry; the loop goes on with the
                    // next.
                    warnings.Add($"'{name}' could not be read and was skipped: {ex.Message}");
                    continue;
                }

                if (byName.TryGetValue(name, out var existing))
                {
                    duplicates++;
                    // Strictly lower rank wins, so on equal ranks the first one enumerated stays.
                    // For example, entries named "Grade" at rank 2 and "grade" at rank 0 collide
                    // under the case-insensitive comparer, and the rank 0 definition replaces the
                    // first.
                    if (levelRank < existing.LevelRank)
                    {
                        byName[name] = (definition, levelRank);
                    }
                }
                else
                {
                    byName[name] = (definition, levelRank);
                }
            }

            stopwatch.Stop();
            if (timedOut)
            {
                // The truncation is reported to the caller as a warning, while duplicates go only
                // to the debug log.
                warnings.Add($"Reading stopped early because {budget.DescribeExceeded("UDA definitions")}; the catalog may be incomplete.");
            }

            if (duplicates > 0)
            {
                logger.LogDebug(
                    "UDA catalog: {Duplicates} name(s) were defined at more than one level; the most specific was kept.",
                    duplicates);
            }

            // Sorting by name case-insensitively makes the output order independent of the order
            // the enumerator produced.
            return new UdaCatalogRead(
                byName.Values.Select(v => v.Definition).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList(),
                stopwatch.ElapsedMilliseconds,
                timedOut,
                warnings);
        }

        private static string SafeName(UserPropertyItem? item)
        {
            try
            {
                // Trimming means names differing only in surrounding spaces fall into the same
                // dictionary entry in Read.
                return item?.Name?.Trim() ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static UdaDefinition ToDefinition(UserPropertyItem item, string name, List<string> warnings, out int levelRank)
        {
            // Any property type other than the three handled ones is reported as "unknown";
            // ReadOptions and ReadDefault return no options and a null default for it.
            var type = item.Type switch
            {
                TStructures.PropertyTypeEnum.PROPERTY_INTEGER => "int",
                TStructures.PropertyTypeEnum.PROPERTY_DOUBLE => "double",
                TStructures.PropertyTypeEnum.PROPERTY_STRING => "string",
                _ => "unknown"
            };

            // The enum's numeric value is the rank Read compares; a lower value wins when names
            // collide.
            levelRank = (int)item.Level;

            var objectTypes = new List<string>();
            try
            {
                var types = new List<CatalogObjectTypeEnum>();
                // Object types are deduplicated and ordinally sorted so equal definitions compare
                // and serialize the same way; a false return keeps the empty list.
                if (item.GetObjectTypes(ref types) && types != null)
                {
                    objectTypes = types
                        .Select(t => t.ToString())
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(t => t, StringComparer.Ordinal)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"'{name}': object types could not be read: {ex.Message}");
            }

            return new UdaDefinition(
                Name: name,
                DataType: type,
                FieldType: item.FieldType.ToString().Replace("FIELDTYPE_", string.Empty).ToLowerInvariant(),
                Level: item.Level.ToString().Replace("LEVEL_", string.Empty).ToLowerInvariant(),
                Visibility: item.Visibility switch
                {
                    UserPropertyVisibilityEnum.READONLY => "readonly",
                    UserPropertyVisibilityEnum.HIDDEN => "hidden",
                    _ => "normal"
                },
                AffectsNumbering: item.AffectsNumbering,
                Unique: item.Unique,
                Label: ReadLabel(item, name, warnings),
                ObjectTypes: objectTypes,
                Options: ReadOptions(item, item.Type, name, warnings),
                DefaultValue: ReadDefault(item, item.Type));
        }

        private static string ReadLabel(UserPropertyItem item, string name, List<string> warnings)
        {
            try
            {
                // The label from GetLabel(true) is tried first; a blank result falls back to
                // GetLabel(false), and a null from both ends as an empty string.
                var label = item.GetLabel(true);
                if (string.IsNullOrWhiteSpace(label))
                {
                    label = item.GetLabel(false);
                }

                return label?.Trim() ?? string.Empty;
            }
            catch (Exception ex)
            {
                warnings.Add($"'{name}': label could not be read: {ex.Message}");
                return string.Empty;
            }
        }

        private static IReadOnlyList<UdaOption> ReadOptions(UserPropertyItem item, TStructures.PropertyTypeEnum type, string name, List<string> warnings)
        {
            try
            {
                switch (type)
                {
                    case TStructures.PropertyTypeEnum.PROPERTY_INTEGER:
                        var ints = new List<KeyValuePair<int, string>>();
                        return item.GetOptions(ref ints) && ints != null
                            ? ints.Select(o => new UdaOption(o.Key.ToString(CultureInfo.InvariantCulture), o.Value ?? string.Empty)).ToList()
                            : new List<UdaOption>();
                    case TStructures.PropertyTypeEnum.PROPERTY_DOUBLE:
                        var doubles = new List<KeyValuePair<double, string>>();
                        return item.GetOptions(ref doubles) && doubles != null
                            ? doubles.Select(o => new UdaOption(o.Key.ToString("R", CultureInfo.InvariantCulture), o.Value ?? string.Empty)).ToList()
                            : new List<UdaOption>();
                    case TStructures.PropertyTypeEnum.PROPERTY_STRING:
                        var strings = new List<KeyValuePair<string, string>>();
                        return item.GetOptions(ref strings) && strings != null
                            ? strings.Select(o => new UdaOption(o.Key ?? string.Empty, o.Value ?? string.Empty)).ToList()
                            : new List<UdaOption>();
                    // Unknown property types have no option list to read, so an empty one is
                    // returned without a warning.
                    default:
                        return Array.Empty<UdaOption>();
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"'{name}': options could not be read: {ex.Message}");
                return Array.Empty<UdaOption>();
            }
        }

        private static string? ReadDefault(UserPropertyItem item, TStructures.PropertyTypeEnum type)
        {
            try
            {
                switch (type)
                {
                    case TStructures.PropertyTypeEnum.PROPERTY_INTEGER:
                        int i = 0;
                        // Null means there is no default; a false return and a thrown exception
                        // both end here, and neither adds a warning.
                        return item.GetDefaultValue(ref i) ? i.ToString(CultureInfo.InvariantCulture) : null;
                    case TStructures.PropertyTypeEnum.PROPERTY_DOUBLE:
                        double d = 0;
                        return item.GetDefaultValue(ref d) ? d.ToString("R", CultureInfo.InvariantCulture) : null;
                    case TStructures.PropertyTypeEnum.PROPERTY_STRING:
                        string s = string.Empty;
                        // The string default is returned untrimmed, unlike names and labels.
                        return item.GetDefaultValue(ref s) ? s : null;
                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
