/*
 * Merges two readings of the numbering settings into one DTO and turns that DTO into a one-line
 * status sentence. One reading is taken from the API now; the other is the settings block parsed
 * from the last run in the model log. Build sends each leaf through local helpers that pick the
 * API or the log value. Those helpers record in a shared sources map where the shown value came
 * from, and add to a shared notes list when the two disagree. preferApi decides the winner and is
 * cleared when no usable API reading is left. CompareSentence reads a built DTO back, walking the
 * compare leaves through Options in a fixed order.
 */
namespace TeklaMcpServer.Services
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using TeklaMcpServer.Models;

    /// <summary>
    /// Assembles the one reading of the numbering settings (<see cref="NumberingSettingsDto"/>) that
    /// the model reports.
    ///
    /// The reading comes from the API read now (<c>NumberingSettingsRaw</c>) and from the settings block
    /// of the log of the last numbering run the model records (<c>NumberingLogBlock.Settings</c>). Where
    /// both hold a value, one is shown and <c>sources</c> and <c>notes</c> say which; one value held for
    /// a leaf becomes a <c>source</c>, no value for a leaf shows as unknown, never as a guess.
    ///
    /// The <c>notes</c> carry: a leaf that differs between the API and the log block; log lines not
    /// recognised; the flags only the API gives; and a log recorded by a run that may have been a preview.
    /// </summary>
    public static class NumberingSettingsView
    {
        /// <summary>
        /// The radio the dialog shows under Modified objects.
        /// </summary>
        public static string ModifiedChoice(int modifiedCompareToOld, int keepNumberIfPossible)
        {
            // A zero compareToOld lets keepNumberIfPossible choose between the two other radios,
            // while any nonzero compareToOld wins outright: (0,1) gives keepNumberIfPossible,
            // (1,1) gives compareToOld.
            if (modifiedCompareToOld == 0)
            {
                return keepNumberIfPossible == 0 ? "takeNewNumber" : "keepNumberIfPossible";
            }

            return "compareToOld";
        }

        /// <summary>
        /// New objects: Take a new number or Compare to old ("keepNumberIfPossible" does not apply).
        /// </summary>
        public static string NewChoice(int newCompareToOld)
        {
            // Any nonzero value counts as on, so 2 maps to compareToOld just as 1 does.
            return newCompareToOld == 0 ? "takeNewNumber" : "compareToOld";
        }

        /// <summary>
        /// The settings reading: the API and the log block combined; where both hold a leaf,
        /// <paramref name="preferApi"/> picks the one shown (the API only when it was read).
        /// </summary>
        public static NumberingSettingsDto Build(NumberingSettingsRaw api, NumberingLogBlock logBlock, bool preferApi, string logFile)
        {
            // The local functions below capture notes and sources, so each From or FromText call
            // can add to them; the order of those calls sets the order of the notes.
            var notes = new List<string>();
            // Ordinal sorting keeps the leaf names in a stable order, for example "compare.holes"
            // before "modified".
            var sources = new SortedDictionary<string, string>(System.StringComparer.Ordinal);
            var log = logBlock?.Settings;
            // An API object that does not look read is dropped here, so every later api check, the
            // source label and the API-only note follow from this null.
            if (api != null && !api.LooksRead)
            {
                api = null;
            }

            // preferApi can only stay true while an API reading remains; with api null both merge
            // helpers fall back to the log.
            preferApi = preferApi && api != null;

            // Maps the API's integer flags to nullable booleans: null stays unknown, 0 is off, and
            // any other value is on.
            bool? Flag(int? raw)
            {
                return raw.HasValue ? raw.Value != 0 : (bool?)null;
            }

            // Merges one value-typed leaf. Both null gives null and no sources entry, and one
            // present gives that value tagged with its source. Both present records the preferred
            // source and adds a note if Same finds them different. Example: API steel tolerance
            // 1.0, log 1.5 and preferApi true give 1.0, source "api", and a note quoting "1" and
            // "1.5".
            T? From<T>(T? apiValue, T? logValue, string name) where T : struct
            {
                if (apiValue == null && logValue == null)
                {
                    return null;
                }

                if (apiValue == null)
                {
                    sources[name] = "log";
                    return logValue;
                }

                if (logValue == null)
                {
                    sources[name] = "api";
                    return apiValue;
                }

                sources[name] = preferApi ? "api" : "log";
                if (!Same(apiValue.Value, logValue.Value))
                {
                    // The note names the log run through NumberingLog.Show when a block exists,
                    // otherwise it says "the last run".
                    notes.Add(
                        name + ": the API reads " + Show(apiValue.Value) + ", the log of " +
                        (logBlock == null ? "the last run" : NumberingLog.Show(logBlock)) + " says " + Show(logValue.Value) + "; " +
                        (preferApi ? "the API value is shown (read now)" : "the log value is shown") + ".");
                }

                return preferApi ? apiValue : logValue;
            }

            // Same merge for text leaves, compared ordinally so a case difference counts as a
            // disagreement; unlike From, its note does not name the log run.
            string FromText(string apiValue, string logValue, string name)
            {
                if (apiValue == null)
                {
                    if (logValue != null)
                    {
                        sources[name] = "log";
                    }

                    return logValue;
                }

                if (logValue == null)
                {
                    sources[name] = "api";
                    return apiValue;
                }

                sources[name] = preferApi ? "api" : "log";
                if (!string.Equals(apiValue, logValue, System.StringComparison.Ordinal))
                {
                    notes.Add(name + ": the API reads " + apiValue + ", the log says " + logValue + "; " + (preferApi ? "the API value is shown (read now)" : "the log value is shown") + ".");
                }

                return preferApi ? apiValue : logValue;
            }

            // Looks up a compare flag by the log's own key name; a missing key or a missing log
            // gives unknown.
            bool? FromLog(string key)
            {
                return log != null && log.Compare.TryGetValue(key, out var value) ? value : (bool?)null;
            }

            // Arguments are positional, so their order must follow the NumberingCompareDto
            // constructor; the API property and log key names differ per leaf, for example Phase
            // pairs with "assemblyPhase".
            var compare = new NumberingCompareDto(
                From(Flag(api?.WithScrewHoles), FromLog("holes"), "compare.holes"),
                From(Flag(api?.WithPartName), FromLog("partName"), "compare.partName"),
                From(Flag(api?.BeamOrientation), FromLog("beamOrientation"), "compare.beamOrientation"),
                From(Flag(api?.ColumnOrientation), FromLog("columnOrientation"), "compare.columnOrientation"),
                From(Flag(api?.WithAssemblyName), FromLog("assemblyName"), "compare.assemblyName"),
                From(Flag(api?.Phase), FromLog("assemblyPhase"), "compare.assemblyPhase"),
                From(Flag(api?.WithRebars), FromLog("reinforcingBars"), "compare.reinforcingBars"),
                From(Flag(api?.WithEmbeds), FromLog("embeddedObjects"), "compare.embeddedObjects"),
                From(Flag(api?.WithSurfacings), FromLog("surfaceTreatment"), "compare.surfaceTreatment"),
                From(Flag(api?.WithWelds), FromLog("welds"), "compare.welds"));
            // Steel and legacy are kept in locals because the tolerance note below compares them.
            var steel = From(api?.SteelTolerance, log?.SteelTolerance, "tolerances.steel");
            var legacy = From(api?.Tolerance, log?.Tolerance, "tolerances.legacyTolerance");
            // The weld seam tolerance comes only from the log and is not merged, so it gets no
            // sources entry and no disagreement note.
            var tolerances = new NumberingTolerancesDto(
                steel,
                From(api?.ConcreteTolerance, log?.ConcreteTolerance, "tolerances.concrete"),
                From(api?.RebarTolerance, log?.RebarTolerance, "tolerances.rebar"),
                null,
                legacy,
                log?.WeldSeamPropertyTolerance);
            string toleranceNote = null;
            // The note is written only when both values are known and differ by more than 1e-9:
            // legacy 2 with steel 1 produces it, while 1 with 1 does not.
            if (legacy.HasValue && steel.HasValue && System.Math.Abs(legacy.Value - steel.Value) > 1e-9)
            {
                toleranceNote = "legacyTolerance " + Show(legacy.Value) + " is the old single Tolerance field; the dialog shows a tolerance per material, so compare Steel (" + Show(steel.Value) + ") with the dialog. Whether Other shows the old field is not known.";
            }

            // The API's two integers are first turned into the dialog's radio name, so they
            // compare with the log's text in the same terms.
            var modified = FromText(api == null ? null : ModifiedChoice(api.ModifiedCompareToOld, api.KeepNumberIfPossible), log?.Modified, "modified");
            var newObjects = FromText(api == null ? null : NewChoice(api.NewCompareToOld), log?.New, "new");
            // toleranceNote also carries this flag note, appended after any tolerance text with a
            // space; it reads the raw integers, so it appears whenever both are nonzero, even
            // though ModifiedChoice shows compareToOld.
            if (api != null && api.ModifiedCompareToOld != 0 && api.KeepNumberIfPossible != 0)
            {
                toleranceNote = (toleranceNote == null ? string.Empty : toleranceNote + " ") + "keepNumberIfPossible reads 1 while compareToOld is on; the dialog then shows Compare to old (one radio), the other flag is a leftover.";
            }

            // Reflects which readings exist after the LooksRead check, not which leaves actually
            // held values.
            var source = (api != null, log != null) switch
            {
                (true, true) => "api+log",
                (true, false) => "api",
                (false, true) => "log",
                _ => "none",
            };
            // Only the first ten unrecognised lines go into the note, joined by semicolons.
            if (log != null && log.OtherLines is { Count: > 0 })
            {
                notes.Add("Log lines not recognised: " + string.Join("; ", log.OtherLines.Take(10)) + ".");
            }

            if (api == null)
            {
                notes.Add("Re-use old numbers, Check for standard parts and the save before and after numbering flags come from the API only: action=run dryRun=true reads them.");
            }

            // The staleness note is added only when log values are the ones shown.
            if (log != null && !preferApi)
            {
                notes.Add("The log holds the settings of the last numbering run it records; a change in Numbering Setup since then shows after the next run.");
            }

            // A null Applied means the log block did not record whether the run was applied.
            if (logBlock != null && logBlock.Applied == null)
            {
                notes.Add("The log block read may be a dry run (a preview thrown away) or an applied run: the log does not say which.");
            }

            // Arguments are positional and must match the NumberingSettingsDto constructor. An
            // empty notes list becomes null. The sources map is returned only when both readings
            // existed, because with a single reading every leaf has the same source.
            return new NumberingSettingsDto(
                source,
                logBlock == null ? null : NumberingLog.Show(logBlock),
                logBlock?.RunBy,
                log?.Scope,
                Flag(api?.OldNumberUse),
                Flag(api?.UseStandardParts),
                newObjects,
                modified,
                api == null ? null : new NumberingModifiedFlagsDto(api.ModifiedCompareToOld, api.KeepNumberIfPossible),
                compare,
                tolerances,
                From(Flag(api?.AutomaticCloning), log?.AutomaticCloning, "automaticCloning"),
                log?.SynchronizeWithMasterModel,
                Flag(api?.SaveBeforeNumbering),
                Flag(api?.SaveAfterNumbering),
                Flag(api?.SwitchMultiNumber),
                Flag(api?.NumberRebarSetTaperedGroups),
                toleranceNote,
                NotReadable,
                notes.Count == 0 ? null : notes,
                logFile,
                source == "api+log" && sources.Count > 0 ? sources : null,
                logBlock == null ? null : NumberingLog.Outcome(logBlock));
        }

        /// <summary>
        /// Doubles within 1e-6 count as equal so that small parse differences raise no note; other
        /// types, such as booleans, compare with Equals on the boxed values.
        /// </summary>
        private static bool Same(object a, object b)
        {
            return a is double da && b is double db ? System.Math.Abs(da - db) < 1e-6 : Equals(a, b);
        }

        private static string Show(object value)
        {
            // Doubles print with at most three decimals in invariant culture, so 1.5 shows as
            // "1.5" and 2.0 as "2"; booleans show as on or off.
            return value is double d
                ? d.ToString("0.###", CultureInfo.InvariantCulture)
                : value is bool b ? (b ? "on" : "off") : System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// One line for the status strip: the compared and ignored leaves, the steel tolerance and the
        /// modified-objects choice, with where the reading came from.
        /// </summary>
        public static string CompareSentence(NumberingSettingsDto s)
        {
            // No sentence is made when there is no DTO or no reading at all.
            if (s == null || s.Source == "none")
            {
                return null;
            }

            var compares = new List<string>();
            var ignores = new List<string>();
            foreach (var (name, value) in Options(s.Compare))
            {
                // Unknown (null) leaves go into neither list, so they are left out of the
                // sentence.
                if (value == true)
                {
                    compares.Add(name);
                }
                else if (value == false)
                {
                    ignores.Add(name);
                }
            }

            var parts = new List<string>();
            if (compares.Count > 0)
            {
                parts.Add("compares " + string.Join(", ", compares));
            }

            if (ignores.Count > 0)
            {
                parts.Add("ignores " + string.Join(", ", ignores));
            }

            if (s.Tolerances.Steel != null)
            {
                parts.Add("steel tolerance " + Show(s.Tolerances.Steel.Value) + " mm");
            }

            if (s.Modified != null)
            {
                parts.Add("modified objects: " + s.Modified);
            }

            // When nothing is known, null is returned rather than a header with no content.
            if (parts.Count == 0)
            {
                return null;
            }

            // The wording follows the source. Only a log-only reading spells out the run kind:
            // "applied" and "preview" are named, and any other LogRun value says the log does not
            // tell.
            var from = s.Source == "api" ? "read from Tekla" : s.Source == "api+log"
                ? "read from Tekla, with the model log of " + (s.AsOf ?? "an unknown date")
                : "from the model log of the numbering run of " + (s.AsOf ?? "an unknown date") + ", " + (s.LogRun == "applied" ? "applied" : s.LogRun == "preview" ? "a preview" : "applied or a preview: the log does not say");
            return "Numbering settings (" + from + "): " + string.Join("; ", parts) + ".";
        }

        /// <summary>The comparison leaves with their value (null when unknown), in the dialog's order.</summary>
        public static IEnumerable<(string, bool?)> Options(NumberingCompareDto c)
        {
            // The order of these yields sets the order in which CompareSentence lists the leaves.
            yield return ("holes", c.Holes);
            yield return ("part name", c.PartName);
            yield return ("beam orientation", c.BeamOrientation);
            yield return ("column orientation", c.ColumnOrientation);
            yield return ("assembly name", c.AssemblyName);
            yield return ("assembly phase", c.AssemblyPhase);
            yield return ("reinforcing bars", c.ReinforcingBars);
            yield return ("embedded objects", c.EmbeddedObjects);
            yield return ("surface treatment", c.SurfaceTreatment);
            yield return ("welds", c.Welds);
        }

        /// <summary>
        /// Settings in Numbering Setup that neither the API nor the model log gives.
        /// </summary>
        public static readonly IReadOnlyList<string> NotReadable = new List<string>
        {
            "Renumber all (a choice of each run: action=run full=true)",
            "Assembly position sort order (up to 3 criteria, ascending or descending)",
            "Family numbering tab",
            "Reinforcement sequence numbering tab",
            "the name of the saved setting (Save, Load, Save as)",
            "Tolerance Other (no field of its own; see legacyTolerance)",
            "Weld numbering settings (a separate command)",
        };
    }
}
