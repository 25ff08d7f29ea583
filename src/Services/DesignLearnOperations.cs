/*
 * Reads the open Tekla model into one LearnInput, section by section, against a single stopwatch
 * budget. DesignProfileBuilder then turns that input into a profile, which is written to the
 * model's profile file, kept in memory when not saved, and optionally copied into a named library.
 * Learn and ReadForCheck both wrap Read in GlobalPlane.Run. Read runs the shared part pass first,
 * because bolts, welds, components and assemblies are narrowed to the scanned part ids, and the
 * UDA and joint sections reuse the part and bolt objects that earlier passes kept. Once the budget
 * runs out or a section stops early, every later section is skipped. Report properties come from
 * batched helpers (Doubles, Strings, PerDistinct), which fall back to one read per object when a
 * batch call fails.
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
using Point = Tekla.Structures.Geometry3d.Point;
using Model = Tekla.Structures.Model.Model;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Memory;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;
using TeklaMcpServer.Weld;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Learns a design out of the open model: every part is read from the model into one neutral
    /// input, and the profile builder studies it and the savers write the findings.
    /// Runs inside GlobalPlane.Run.
    /// </summary>
    internal static class DesignLearnOperations
    {
        /// <summary>
        /// The number of identifiers passed to one GetReportPropertyDouble or GetReportPropertyStr
        /// call. For example, 25000 ids take three calls of 10000, 10000 and 5000.
        /// </summary>
        private const int BatchSize = 10000;

        /// <summary>
        /// The report property that gives the top of steel of every part, regardless of which end
        /// of a member is the higher one.
        /// </summary>
        public const string TopOfSteelProperty = "TOP_LEVEL_GLOBAL_UNFORMATTED";

        /// <summary>
        /// How many instances of ONE component type have their settings read.
        /// </summary>
        public const int MaxAttributeInstancesPerType = 40;

        /// <summary>
        /// The cap on component instances whose settings are read, across all types.
        /// </summary>
        public const int MaxAttributeInstances = 600;

        /// <summary>
        /// At most this many parts are sampled for user-defined attributes.
        /// </summary>
        public const int MaxUdaSamples = 1500;

        /// <summary>
        /// The sections a check reads: the rest only make the read slower.
        /// </summary>
        public static readonly string[] CheckSections = new[] { "members", "plates", "bolts", "components" };

        /// <summary>
        /// Holds what Read returns. TruncatedSection names the section whose reader returned false.
        /// Skipped lists the sections that never started because the budget had run out or an
        /// earlier section had stopped. Seconds holds each section's time. Notes holds the notes of
        /// sections that threw part way.
        /// </summary>
        internal sealed class ReadResult
        {
            /// <summary>
            /// Every collection starts empty, so callers can test Skipped.Count or read Seconds
            /// without null checks. TruncatedSection stays null until a section stops early.
            /// </summary>
            public ReadResult(LearnInput input) { Input = input; Skipped = new List<string>(); Seconds = new Dictionary<string, double>(StringComparer.Ordinal); Notes = new List<string>(); PartObjects = new List<Tekla.Structures.Model.Part>(); }
            public LearnInput Input { get; }
            public string TruncatedSection { get; set; }
            public List<string> Skipped { get; }
            public Dictionary<string, double> Seconds { get; }
            public List<string> Notes { get; }
            /// <summary>
            /// Read replaces this list with its own part list, so callers get the Part objects
            /// index-aligned with Input.Parts.
            /// </summary>
            public List<Tekla.Structures.Model.Part> PartObjects { get; set; }
        }

        /// <summary>Reads the open model, studies it, saves a new profile over the one for this model.</summary>
        public static LearnDesignResultDto Learn(Model model, LearnDesignRequest request, ILogger logger)
        {
            // Reading, building, pictures and saving all run inside GlobalPlane.Run, and the DTO
            // built at the end is what Run hands back.
            return GlobalPlane.Run(model, () =>
            {
                Stopwatch total = Stopwatch.StartNew();
                // Identity yields an empty name rather than null when the model info is missing,
                // so the StripDb1 calls below never see null.
                var ident = Identity(model);
                string modelName = ident.modelName;
                string folder = ident.folder;
                // Both flags are on here, while ReadForCheck turns the first off and ties the
                // second to its joints argument. Without settings in the request, the joint scan
                // falls back to JointScanOptions defaults. The structure roles are a snapshot
                // keyed by the name without .db1.
                var options = new LearnReadOptions(
                    request.Sections,
                    request.Scope,
                    request.MaxParts,
                    TimeSpan.FromSeconds(request.TimeBudgetSeconds),
                    true,
                    true,
                    request.Progress,
                    request.Settings != null
                        ? new JointScanOptions(request.Settings.JointsPerGroup, request.Settings.JointsMax)
                        : new JointScanOptions(),
                    TeklaMcpServer.Structure.StructureRoleCache.Snapshot(StripDb1(modelName)));
                // the profile is named after the model: strip the db1 extension the Tekla API carries
                ReadResult read = Read(model, options, logger);
                // Read reports at most 90 percent (25 plus the 65 shared by its weighted
                // sections), so the builder, pictures and saving fill 92 to 97.
                request.Progress?.Invoke(92, "building the profile");
                // The builder works only from the neutral input and the requested section list,
                // never from the model itself.
                DesignProfile profile = DesignProfileBuilder.Build(read.Input, request.Sections);
                profile.Model = StripDb1(modelName);
                profile.ModelFolder = folder;
                // The timestamp is UTC in a fixed, culture-independent form, for example
                // 2024-01-31T08:05:09Z.
                profile.LearnedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                profile.Scope = request.Scope.Kind;
                // The scope detail is given the number of parts the builder reports as scanned,
                // not the number of parts the scope resolved to.
                profile.ScopeDetail = request.Scope.ToProfileScope(profile.PartsScanned);
                // The profile counts as truncated when one section returned early, or when any
                // section was skipped for lack of time.
                profile.Truncated = read.TruncatedSection != null || read.Skipped.Count > 0;
                profile.TruncatedSection = read.TruncatedSection;
                // This keeps the request's own order and drops requested sections that never got
                // into SectionsRead. Sections that were only pulled in by joints are not listed
                // unless they were requested.
                profile.SectionsRun = request.Sections.Where(read.Input.SectionsRead.Contains).ToList();
                profile.SectionsSkipped = read.Skipped;
                profile.ReadSeconds = read.Seconds;
                profile.Notes.AddRange(read.Notes);
                // A scoped learn states which data was narrowed to the scanned parts and which,
                // such as grids and levels, still covers the whole model.
                if (request.Scope.IsScoped)
                    profile.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                        "Learned from {0} ({1} part(s)), not the whole model; bolts, welds, components and assemblies are those of these parts; grids and levels are the whole model's.",
                        request.Scope.Describe(), profile.PartsScanned));
                // The duration covers reading and building only. Pictures and saving, which come
                // after this, are not in it.
                profile.DurationSeconds = Math.Round(total.Elapsed.TotalSeconds, 1);
                string savedPath = null;
                string savedLibraryPath = null;
                string savedSourcePath = null;
                long? bytes = null;
                // This list starts as a copy of the read notes, which the profile already has from
                // the line above. It becomes the notes list of the returned DTO.
                var notes = new List<string>(read.Notes);
                JointScan js = read.Input.JointScan;
                // Only two kinds of joint-scan note are passed on, picked out by their text. With
                // no joint scan the result is null, and the loop below treats it as empty.
                var jointReadNotes = js == null ? null : js.Notes.Where(n => n.Contains("member(s) were named as the structure read of this model named them")
                              || n.Contains("Joints not counted by the structure read"));
                // Each passed-on note is added to both the DTO notes and the profile notes, once,
                // and only when the DTO notes do not already hold it.
                foreach (string n in jointReadNotes ?? Array.Empty<string>())
                    if (!notes.Contains(n)) { notes.Add(n); profile.Notes.Add(n); }
                // The joint budget notes are added only when the time ran out during the joints
                // section itself.
                if (read.TruncatedSection == "joints")
                {
                    JointScan riu = read.Input.JointScan;
                    if (riu != null)
                    {
                        List<string> jn = JointRecipeBuilder.BudgetNotes(riu);
                        notes.AddRange(jn);
                        profile.Notes.AddRange(jn);
                    }
                }
                // Pictures are optional. Without picture options, the profile is saved without
                // them.
                var pictureOpts = request.Pictures;
                if (pictureOpts != null)
                {
                    request.Progress?.Invoke(93, "reading the geometry for the pictures");
                    try
                    {
                        LearnPictureReader.Collect(model, pictureOpts, profile, read.Input, logger, request.Progress);
                    }
                    catch (Exception ex) when (!(ex is OutOfMemoryException || ex is StackOverflowException))
                    {
                        // a failed picture must not lose the profile that was just learned from the model
                        logger.LogWarning(ex, "obdedor_learn_design pictures failed.");
                        // The failure message goes into the picture options' own notes, not into
                        // the DTO notes list.
                        pictureOpts.Notes.Add("The pictures could not be read: " + ex.Message);
                    }
                }
                request.Progress?.Invoke(97, "writing the profile");
                // The path is computed even when nothing is saved, because it is also the key
                // under which an unsaved profile is kept.
                string path = MemoryPaths.DesignProfileFile(modelName, folder);
                // Save returns the written size, which the DTO reports as bytes. It stays null
                // when save is off.
                if (request.Save)
                {
                    savedPath = path;
                    bytes = DesignProfileStore.Save(savedPath, profile);
                    // Forget is called with the same path that Keep uses in the unsaved branch
                    // below.
                    UnsavedProfiles.Forget(path);
                    // With a part name, the model's own file now holds only that part's learn, so
                    // the note points the reader to the library for the whole building.
                    if (request.PartName != null)
                        notes.Add("The model's own profile (" + savedPath + ") now holds this part only; read the whole building with library='" + request.LibraryName + "'.");
                }
                else
                    // an unsaved profile answers reads on the same key until the model is learned again
                    UnsavedProfiles.Keep(path, profile);
                // The library name doubles as the library path passed to DesignProfileLibrary.
                string libraryPath = request.LibraryName;
                // Only ArgumentException is caught here. Any other exception from the library
                // calls leaves Learn without a result.
                if (libraryPath != null)
                    try
                    {
                        // CheckSave runs before anything is written. When it throws, the catch
                        // below turns the message into a note, and no library path is reported.
                        DesignProfileLibrary.CheckSave(MemoryPaths.Library, libraryPath, request.PartName, request.Replace, "The library was NOT written.");
                        string learnNote = DesignProfileLibrary.SourceNote(MemoryPaths.Library, libraryPath, request.PartName, profile.Model, request.Replace);
                        // The same source note is also appended to the summary, through
                        // savedSourcePath.
                        if (learnNote != null) { notes.Add(learnNote); savedSourcePath = learnNote; }
                        savedLibraryPath = DesignProfileLibrary.Save(MemoryPaths.Library, libraryPath, request.PartName, profile);
                        if (request.PartName != null)
                        {
                            // The library's part names are listed after the save, so the count and
                            // list include the part just written.
                            var keptParts = DesignProfileLibrary.PartNames(MemoryPaths.Library, libraryPath);
                            notes.Add(string.Format(CultureInfo.InvariantCulture,
                                "Kept as part '{0}' of library '{1}', which now has {2} part(s): {3}. ",
                                request.PartName, libraryPath, keptParts.Count, string.Join(", ", keptParts))
                                + "obdedor_design_profile with library='" + libraryPath + "' combines them; with part='" + request.PartName + "' it reads this part alone.");
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        // The exception text is the note. Clearing the path covers a throw after
                        // Save had already returned one, so the summary never claims a copy that
                        // did not complete.
                        notes.Add(ex.Message);
                        savedLibraryPath = null;
                    }
                List<ConsistencyFinding> findings = profile.ConsistencyFindings;
                // At most MaxFindings findings go back in the DTO. The full list stays in the
                // profile.
                List<ConsistencyFinding> sample = findings.Take(request.MaxFindings).ToList();
                // The total is summed over the per-kind counts, and is zero when the profile has
                // no counts. It can be larger than the findings list, which the DTO's
                // more-findings flag checks.
                int totalFindings = profile.FindingCounts?.Values.Sum() ?? 0;
                // The summary is assembled from invariant-culture pieces: counts, the scope, the
                // truncation reason with its skipped sections, where the profile went, the source
                // note, the joint recipe cap sentence and how to read the profile.
                string summary = string.Format(CultureInfo.InvariantCulture,
                    "Learned the design of '{0}' ({1}) from {2} part(s), {3} bolt group(s), {4} weld(s) ",
                    profile.Model, request.Scope.Describe(), profile.PartsScanned, read.Input.Bolts.Count, read.Input.Welds.Count)
                    + string.Format(CultureInfo.InvariantCulture, "and {0} component(s) in {1} s: ", read.Input.Components.Count, profile.DurationSeconds.ToString("0.0", CultureInfo.InvariantCulture))
                    + string.Format(CultureInfo.InvariantCulture, "{0} summary line(s), {1} consistency finding(s) to review.", profile.Summary.Count, totalFindings)
                    + (profile.Truncated
                        ? string.Format(CultureInfo.InvariantCulture, " INCOMPLETE: the time budget of {0} s ran out", request.TimeBudgetSeconds)
                          + (read.TruncatedSection == null ? string.Empty : " during " + read.TruncatedSection)
                          + (read.Skipped.Count > 0 ? "; not read: " + string.Join(", ", read.Skipped) : string.Empty)
                          + ". Raise timeBudgetSeconds or learn fewer sections."
                        : string.Empty)
                    + (savedPath == null ? " Not saved (save=false): obdedor_design_profile uses it until the server restarts or the model is learned again." : " Saved to " + savedPath + ".")
                    + (savedLibraryPath == null ? string.Empty : request.PartName == null
                        ? " Copied to the library as " + savedLibraryPath + "."
                        : " Kept as part '" + request.PartName + "' of library '" + request.LibraryName + "' (" + savedLibraryPath + ")." )
                    + (savedSourcePath == null ? string.Empty : " " + savedSourcePath)
                    + TeklaMcpServer.Learn.JointRecipesSection.CapSentence(profile.JointRecipes, read.Input.JointScan)
                    + " Read it with obdedor_design_profile (get, suggest, check).";
                // The log line lists each section's read time, for example "members 3.2 s, bolts
                // 0.8 s".
                logger.LogInformation("obdedor_learn_design ({Scope}) -> {Parts} parts in {Ms} ms, {Findings} findings, truncated {Truncated}, read {Read}.",
                    profile.Scope, profile.PartsScanned, total.ElapsedMilliseconds, totalFindings, profile.Truncated,
                    string.Join(", ", read.Seconds.Select(kv => kv.Key + " " + kv.Value.ToString("0.0", CultureInfo.InvariantCulture) + " s")));
                // More findings are flagged when the sample is shorter than the list, or when the
                // counts exceed the list. The part name is returned only when the library copy
                // succeeded.
                return new LearnDesignResultDto(true, summary, profile.Model, profile.Scope, profile.PartsScanned, profile.DurationSeconds,
                    profile.Truncated, profile.TruncatedSection, profile.SectionsRun, profile.SectionsSkipped, profile.ReadSeconds, profile.Summary,
                    profile.FindingCounts, sample, findings.Count > sample.Count || totalFindings > findings.Count, savedPath, savedLibraryPath, bytes, notes, profile.ScopeDetail, savedLibraryPath == null ? null : request.PartName);
            });
        }

        /// <summary>Reads the sections a check needs, and the joints or the welds when asked, inside GlobalPlane.Run.</summary>
        public static ReadResult ReadForCheck(Model model, LearnScope scope, int maxParts, int timeBudgetSeconds, bool joints, bool welds, JointScanOptions jointOptions, Action<int, string> progress, ILogger logger)
        {
            // The static array is copied so that adding joints or welds never changes
            // CheckSections itself.
            var sections = CheckSections.ToList();
            // Joints take precedence over welds: Read adds the welds section anyway whenever
            // joints is asked for.
            if (joints)
                sections.Add("joints");
            else if (welds)
                sections.Add("welds");
            // No structure roles are passed for a check, so input.StructureRoles stays null here.
            return GlobalPlane.Run(model, () => Read(model,
                new LearnReadOptions(sections, scope, maxParts, TimeSpan.FromSeconds(timeBudgetSeconds), false, joints, progress, jointOptions, null),
                logger));
        }

        /// <summary>The model's name (empty when unknown) and its folder.</summary>
        public static (string modelName, string folder) Identity(Model model)
        {
            // The folder comes from ModelOutputOperations, separately from the model info, so a
            // missing info still leaves a folder.
            ModelInfo info = model.GetInfo();
            string folder = ModelOutputOperations.GetModelPath(model);
            string modelName = info?.ModelName ?? string.Empty;
            return (modelName, folder);
        }

        /// <summary>The name without a trailing .db1.</summary>
        public static string StripDb1(string name)
        {
            // The match ignores case, so "Tower.DB1" becomes "Tower", and a name without the
            // suffix comes back unchanged. The name must not be null.
            if (!name.EndsWith(".db1", StringComparison.OrdinalIgnoreCase)) return name;
            return name.Substring(0, name.Length - 4);
        }

        /// <summary>Reads the open model into a neutral input, section by section, within the time budget.</summary>
        internal static ReadResult Read(Model model, LearnReadOptions options, ILogger logger)
        {
            // The structure roles travel with the input, so the builder sees them together with
            // the parts.
            var input = new LearnInput { StructureRoles = options.StructureRoles };
            var result = new ReadResult(input);
            var budget = Stopwatch.StartNew();
            // Every reader checks the same clock through Out. A zero budget makes Out true at
            // once, so every section is skipped.
            bool Out() => budget.Elapsed >= options.Budget;
            // Percentages are clamped to 0 to 100 before they reach the caller's callback.
            void Progress(int percent, string text) => options.Progress?.Invoke(Math.Max(0, Math.Min(100, percent)), text);
            // joints reads what the members, plates, bolts, welds and components sections read:
            // those are read on top of what was asked for
            var sections = new HashSet<string>(options.Sections, StringComparer.Ordinal);
            // The added sections also land in SectionsRead once they run, so their data is in the
            // input even when not requested.
            if (sections.Contains("joints"))
                sections.UnionWith(new[] { "members", "plates", "bolts", "welds", "components" });
            // the parts are read whenever a section works on them, even when no part section was asked for
            bool needsParts = sections.Overlaps(new[] { "members", "plates", "numbering", "components", "udas", "assemblies" })
                || (options.Scope.IsScoped && sections.Overlaps(new[] { "bolts", "welds" }));
            // The fixed order members, plates, numbering decides which of them names the shared
            // part pass in Seconds and TruncatedSection.
            var partSections = new[] { "members", "plates", "numbering" }.Where(sections.Contains).ToList();
            bool scoped = options.Scope.IsScoped;
            HashSet<int> scope = null; // the ids of the scanned parts: bolts, welds, components, assemblies are narrowed to them
            // This same list is later read by ReadUdas and the joint reader, and the caller sees
            // it through PartObjects.
            var partObjects = new List<Tekla.Structures.Model.Part>();
            result.PartObjects = partObjects;
            // ReadBolts fills this list index-aligned with input.Bolts, so the joint scan can
            // reuse the groups.
            var boltObjects = new List<BoltGroup>();
            // These weights set each section's share of the 25 to 90 percent progress span. A
            // section not listed counts as 1.
            var weights = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                ["bolts"] = 8, ["welds"] = 8, ["assemblies"] = 8, ["grids"] = 1, ["levels"] = 1,
                ["components"] = 30, ["udas"] = 6, ["joints"] = 25
            };
            // The extra sections follow the AllSections order, without the part sections, which
            // the shared pass has already read.
            var extraSections = TeklaMcpServer.Learn.DesignProfileBuilder.AllSections
                .Where(sections.Contains).Except(partSections).ToList();
            // The total is at least 1, so the division below never divides by zero. For example,
            // bolts, components and grids give 8+30+1=39, so components starts at 25+65*8/39 =
            // 25+13 = 38 percent.
            int totalWeight = Math.Max(1, extraSections.Sum(s => weights.TryGetValue(s, out int w) ? w : 1));
            int doneWeight = 0;
            bool stopped = false;
            void ReadSection(string section, Func<bool> read)
            {
                // Once one section has stopped or the time is out, every later section is listed
                // as skipped without running.
                if (stopped || Out())
                { stopped = true; result.Skipped.Add(section); return; }
                // Only weighted sections move the progress. The part pass sets its own 5 and 12
                // percent.
                if (weights.ContainsKey(section))
                {
                    Progress(25 + (65 * doneWeight) / totalWeight, "reading " + section);
                    doneWeight += weights[section];
                }
                var watch = Stopwatch.StartNew();
                bool done;
                // A reader returns false when its time ran out part way, and true when it
                // finished.
                try { done = read(); }
                // a section that fails part way keeps what it read
                catch (Exception ex) when (!(ex is ArgumentException) && !(ex is WorkPlaneRestoreException))
                { done = true; result.Notes.Add(section + ": reading failed part way (" + ex.GetType().Name + ": " + ex.Message + "); what was read is kept."); logger.LogWarning(ex, "obdedor_learn_design: reading {Section} threw.", section); }
                // The time is recorded even for a section that threw, rounded to hundredths of a
                // second.
                result.Seconds[section] = Math.Round(watch.Elapsed.TotalSeconds, 2);
                // A false return marks this section as truncated and stops every later section.
                if (!done) { result.TruncatedSection = section; stopped = true; }
            }
            // the members, plates and numbering share one enumeration and one scan
            if (needsParts)
            {
                // When only sections such as udas or components need the parts, the pass is timed
                // and reported as "parts".
                string partsSection = partSections.Count > 0 ? partSections[0] : "parts";
                Progress(5, "counting the parts in " + options.Scope.Describe());
                // The scope set is built from the parts actually read, after the pass. Left null
                // when unscoped, it makes the later readers take every object. The part sections
                // enter SectionsRead even when the pass stopped early.
                ReadSection(partsSection, () => { bool d = ReadParts(model, options, input, partObjects, Out, logger); scope = scoped ? new HashSet<int>(input.Parts.Select(p => p.Id)) : null; input.SectionsRead.UnionWith(partSections); return d; });
                // A skipped shared pass is reported as each requested part section. Under the
                // "parts" label, partSections is empty, so nothing replaces the label.
                if (result.Skipped.Contains(partsSection))
                {
                    result.Skipped.Remove(partsSection);
                    result.Skipped.AddRange(partSections);
                }
            }
            // Each remaining section runs in order through ReadSection, which decides whether it
            // runs at all.
            foreach (string section in extraSections)
                ReadSection(section, () =>
                {
                    // The section is marked read before it starts, so one that stops part way
                    // still counts as read.
                    input.SectionsRead.Add(section);
                    switch (section)
                    {
                        case "bolts": return ReadBolts(model, input, scope, Out, boltObjects);
                        case "welds": return ReadWelds(model, input, scope, Out);
                        case "assemblies": return ReadAssemblies(model, input, scope, Out);
                        case "grids": return ReadGrids(model, input);
                        case "levels": return ReadLevels(model, input);
                        case "components": return ReadComponents(model, options, input, scope, Out, logger);
                        case "udas": return ReadUdas(partObjects, input, Out);
                        // The joint scan receives the bolt groups only when the bolts section ran.
                        // Otherwise it gets null.
                        case "joints": return JointRecipeReader.Read(model, input, partObjects, Out, options.Joints ?? new JointScanOptions(), logger,
                            input.SectionsRead.Contains("bolts") ? boltObjects : null); // the bolt groups the bolts section read: the joint scan does not read them again
                        default: return true; // cannot happen: TeklaMcpServer.Learn.DesignProfileBuilder.AllSections is the whole list
                    }
                });
            return result;
        }

        /// <summary>One pass over all parts: the numeric properties of all parts are ONE GetReportPropertyDouble call each.</summary>
        private static bool ReadParts(Model model, LearnReadOptions options, LearnInput input, List<Tekla.Structures.Model.Part> parts, Func<bool> timedOut, ILogger logger)
        {
            // Returns false only when the time ran out during the per-part loop. The batched
            // property reads below always run over what was read.
            bool complete = true;
            // The scope reader resolves which parts to scan, and how many at most.
            parts.AddRange(DesignLearnScopeReader.ResolveParts(model, options.Scope, options.MaxParts, input, logger));
            options.Progress?.Invoke(12, "reading " + parts.Count.ToString(CultureInfo.InvariantCulture) + " parts (members, plates, numbering)");
            for (int i = 0; i < parts.Count; i++)
            {
                // The time is checked whenever the number of read parts is a multiple of 500,
                // starting at zero, so an expired budget reads no part at all.
                if (input.Parts.Count % 500 == 0 && timedOut()) { complete = false; break; }
                // ReadPart takes only what the Part object itself carries. Report properties are
                // filled in by the batched reads below.
                input.Parts.Add(ReadPart(parts[i]));
            }
            // Parts left unread after a time-out are dropped, so the object list stays
            // index-aligned with input.Parts.
            if (parts.Count > input.Parts.Count) parts.RemoveRange(input.Parts.Count, parts.Count - input.Parts.Count);
            var read = parts; // index-aligned with the first input.Parts.Count entries
            var ids = read.Select(p => p.Identifier).ToList();
            // one GetReportPropertyDouble per property for the whole batch
            var heights = Doubles(model, read, ids, "HEIGHT");
            var widths = Doubles(model, read, ids, "WIDTH");
            var lengths = Doubles(model, read, ids, "LENGTH");
            var weights = Doubles(model, read, ids, "WEIGHT");
            // Profile and material types depend only on the profile and material strings, so
            // PerDistinct reads them once per distinct string.
            var profiles = PerDistinct(model, read, input.Parts, p => p.Profile, "PROFILE_TYPE");
            // Besides the marks, this also stores each part's assembly id on its LearnPart.
            var assemblyMarks = AssemblyMarks(model, read, ids, input);
            var materials = PerDistinct(model, read, input.Parts, p => p.Material, "MATERIAL_TYPE");
            var topsOfSteel = Doubles(model, read, ids, TopOfSteelProperty);
            for (int i = 0; i < input.Parts.Count; i++)
            {
                LearnPart p = input.Parts[i];
                // NaN and infinity become null. Zero and negative levels are kept, unlike the
                // sizes below.
                p.TopZ = topsOfSteel[i] is double t && !double.IsNaN(t) && !double.IsInfinity(t) ? t : (double?)null;
                // The material type is trimmed and upper-cased, and a blank value becomes null.
                p.MaterialType = string.IsNullOrWhiteSpace(materials[i]) ? null : materials[i].Trim().ToUpperInvariant();
                // Positive turns zero, negative, NaN and infinite sizes into null.
                p.Height = Positive(heights[i]);
                p.Width = Positive(widths[i]);
                p.Length = Positive(lengths[i]);
                p.Weight = Positive(weights[i]);
                p.ProfileType = string.IsNullOrWhiteSpace(profiles[i]) ? null : profiles[i].Trim();
                p.AssemblyMark = string.IsNullOrWhiteSpace(assemblyMarks[i]) ? null : assemblyMarks[i].Trim();
            }
            // plan boxes from the bounding-box extents of the straight parts
            ReadPlanBoxes(model, read, input);
            // A time-out returns false, and input.Parts still holds every part read before it.
            return complete;
        }

        /// <summary>Adds each straight part's plan box and bottom level to its LearnPart (same batched report calls).</summary>
        private static void ReadPlanBoxes(Model model, List<Tekla.Structures.Model.Part> read, LearnInput input)
        {
            // Only parts with three-coordinate start and end points qualify. ReadPart sets those
            // only on beams whose points could be read.
            var indices = new List<int>();
            for (int i = 0; i < input.Parts.Count && i < read.Count; i++)
                if (input.Parts[i].Start?.Length == 3 && input.Parts[i].End?.Length == 3) indices.Add(i);
            // With no qualifying part, no report call is made.
            if (indices.Count == 0) return;
            // The subset lists are aligned by k: xMins[k] belongs to input.Parts[indices[k]].
            var objects = indices.Select(i => (ModelObject)read[i]).ToList();
            var ids = objects.Select(o => o.Identifier).ToList();
            var xMins = Doubles(model, objects, ids, "BOUNDING_BOX_MIN_X");
            var yMins = Doubles(model, objects, ids, "BOUNDING_BOX_MIN_Y");
            var xMaxs = Doubles(model, objects, ids, "BOUNDING_BOX_MAX_X");
            var yMaxs = Doubles(model, objects, ids, "BOUNDING_BOX_MAX_Y");
            var bottoms = Doubles(model, objects, ids, "BOTTOM_LEVEL_GLOBAL_UNFORMATTED");
            for (int k = 0; k < indices.Count; k++)
            {
                LearnPart learned = input.Parts[indices[k]];
                // The extents are passed to StructureGraphBuilder.PlanBoxOf together with the
                // part.
                learned.PlanBox = TeklaMcpServer.Structure.StructureGraphBuilder.PlanBoxOf(learned, xMins[k], yMins[k], xMaxs[k], yMaxs[k]);
                // The bottom level is filtered the same way as the top of steel: only NaN and
                // infinity are dropped.
                learned.BottomZ = bottoms[k] is double b && !double.IsNaN(b) && !double.IsInfinity(b) ? b : (double?)null;
            }
        }

        /// <summary>
        /// ASSEMBLY_POS of the scanned parts: the assembly ids are read for all parts, the mark only for
        /// one representative part per assembly and spread to the others; where that fails, every part
        /// is read.
        /// </summary>
        private static List<string> AssemblyMarks(Model model, List<Tekla.Structures.Model.Part> read, List<Identifier> ids, LearnInput input)
        {
            // Assembly ids are read for every scanned part in one batched integer call per batch.
            var assemblyIds = JointRecipeReader.Ints(model, read, ids, "ASSEMBLY.ID");
            for (int i = 0; i < input.Parts.Count && i < assemblyIds.Count; i++) input.Parts[i].AssemblyId = assemblyIds[i];
            // This flag is true only when there is exactly one id per scanned part.
            input.AssemblyIdsRead = assemblyIds.Count == input.Parts.Count;
            // Representatives gives indices into read, one part chosen per assembly.
            var reps = AssemblyMarkSampling.Representatives(assemblyIds);
            var reps2 = reps.Select(i => (ModelObject)read[i]).ToList();
            // Only the representatives are asked for ASSEMBLY_POS, so 5000 parts in 300 assemblies
            // cost a read of 300 marks.
            List<string> repMarks = Strings(model, reps2, reps2.Select(o => o.Identifier).ToList(), "ASSEMBLY_POS");
            // When Spread cannot map the marks back and returns null, ASSEMBLY_POS is read for
            // every part instead.
            return AssemblyMarkSampling.Spread(assemblyIds, reps, repMarks) ?? Strings(model, read, ids, "ASSEMBLY_POS");
        }

        /// <summary>
        /// Strings are trimmed, with null becoming empty, and missing part or assembly numbers give
        /// an empty prefix and start number 0.
        /// </summary>
        private static LearnPart ReadPart(Tekla.Structures.Model.Part part)
        {
            var learned = new LearnPart
            {
                Id = part.Identifier.ID,
                Guid = part.Identifier.GUID == Guid.Empty ? (string)null : part.Identifier.GUID.ToString(),
                Kind = part.GetType().Name,
                Profile = (part.Profile?.ProfileString ?? string.Empty).Trim(),
                Material = (part.Material?.MaterialString ?? string.Empty).Trim(),
                Class = (part.Class ?? string.Empty).Trim(),
                Name = (part.Name ?? string.Empty).Trim(),
                PartPrefix = part.PartNumber?.Prefix ?? string.Empty,
                PartStartNumber = part.PartNumber?.StartNumber ?? 0,
                AssemblyPrefix = part.AssemblyNumber?.Prefix ?? string.Empty,
                AssemblyStartNumber = part.AssemblyNumber?.StartNumber ?? 0
            };
            // a beam carries its modelling type, its centre line and its shape
            if (part is Tekla.Structures.Model.Beam beam)
            {
                // The beam's type is kept as the enum's name.
                learned.TeklaType = beam.Type.ToString();
                // When the points cannot be read, Start and End stay null, which leaves this beam
                // out of ReadPlanBoxes.
                try { learned.Start = new[] { beam.StartPoint.X, beam.StartPoint.Y, beam.StartPoint.Z }; learned.End = new[] { beam.EndPoint.X, beam.EndPoint.Y, beam.EndPoint.Z }; } catch { }
                // MemberShapeReader fills the shape fields for beams only. Other part kinds keep
                // the defaults.
                MemberShapeReader.Fill(learned, beam);
            }
            return learned;
        }

        /// <summary>
        /// Returns the value only when it is finite and greater than zero, so a missing or 0 mm
        /// size reads as null.
        /// </summary>
        private static double? Positive(double? v) => v.HasValue && v.Value > 0 && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value) ? v : (double?)null;

        /// <summary>Doubles of one property for a list of ids, ONE GetReportPropertyDouble per batch, a per-object read only where the batch call fails.</summary>
        internal static List<double?> Doubles(Model model, IReadOnlyList<ModelObject> objects, List<Identifier> ids, string property)
        {
            // The result always has one entry per id, in id order, with null where no value could
            // be read.
            var values = new List<double?>(ids.Count);
            for (int batchStart = 0; batchStart < ids.Count; batchStart += BatchSize)
            {
                var chunk = ids.GetRange(batchStart, Math.Min(BatchSize, ids.Count - batchStart));
                List<double> batch = null;
                // A throwing batch call is treated the same as a missing result.
                try { batch = model.GetReportPropertyDouble(chunk, property); } catch { batch = null; }
                // A batch is accepted only when it returns one value per id. Otherwise the whole
                // chunk is read object by object.
                if (batch != null && batch.Count == chunk.Count) values.AddRange(batch.Select(v => (double?)v));
                else
                {
                    for (int i = batchStart; i < batchStart + chunk.Count; i++)
                    {
                        double v = 0;
                        // objects is indexed with the absolute position i, so objects and ids must
                        // be aligned over the whole list, not per chunk. A false return or an
                        // exception gives null.
                        try { values.Add(objects[i].GetReportProperty(property, ref v) ? (double?)v : null); } catch { values.Add(null); }
                    }
                }
            }
            return values;
        }

        /// <summary>Strings of one property for a list of ids, ONE GetReportPropertyStr per batch, a per-object read only where the batch call fails.</summary>
        internal static List<string> Strings(Model model, IReadOnlyList<ModelObject> objects, List<Identifier> ids, string property)
        {
            // This works like Doubles, with the batched string call and null for any entry that
            // could not be read.
            var values = new List<string>(ids.Count);
            for (int batchStart = 0; batchStart < ids.Count; batchStart += BatchSize)
            {
                var chunk = ids.GetRange(batchStart, Math.Min(BatchSize, ids.Count - batchStart));
                List<string> batch = null;
                try { batch = model.GetReportPropertyStr(chunk, property); } catch { batch = null; }
                // A short or missing batch result sends the whole chunk to the single reads below.
                if (batch != null && batch.Count == chunk.Count) values.AddRange(batch);
                else
                    for (int i = batchStart; i < batchStart + chunk.Count; i++)
                    {
                        string v = string.Empty;
                        // The single read starts from an empty string but stores null when the
                        // property is not found.
                        try { values.Add(objects[i].GetReportProperty(property, ref v) ? v : null); } catch { values.Add(null); }
                    }
            }
            return values;
        }

        /// <summary>
        /// A string property that follows from a key of the part (PROFILE_TYPE, MATERIAL_TYPE): one report per
        /// DISTINCT key among the parts, read on the FIRST part carrying it.
        /// </summary>
        internal static List<string> PerDistinct(Model model, IReadOnlyList<ModelObject> objects, IReadOnlyList<LearnPart> parts, Func<LearnPart, string> key, string property)
        {
            // Maps each distinct key to the index of its first part. A null key counts as the
            // empty string.
            var firstIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < parts.Count; i++)
            {
                string value = key(parts[i]) ?? string.Empty;
                if (!firstIndex.ContainsKey(value)) firstIndex[value] = i;
            }
            // Dictionary keys and values enumerate in the same order, so values[k] belongs to the
            // k-th key below.
            var representatives = firstIndex.Values.Select(i => objects[i]).ToList();
            // For example, profiles HEA200, HEA200, IPE300 make two reads, on parts 0 and 2.
            var values = Strings(model, representatives, representatives.Select(o => o.Identifier).ToList(), property);
            var byKey = new Dictionary<string, string>(StringComparer.Ordinal);
            int k = 0;
            foreach (string v in firstIndex.Keys) byKey[v] = values[k++];
            // Every part gets its key's value, so the result is index-aligned with parts. In the
            // example, parts 0 and 1 share the value read from part 0.
            return parts.Select(p => byKey[key(p) ?? string.Empty]).ToList();
        }

        /// <summary>
        /// Every object of one type, read inside ModelQueryOperations.WithAutoFetch.
        /// </summary>
        internal static List<T> All<T>(Model model) where T : ModelObject
        {
            // The enumeration runs inside ModelQueryOperations.WithAutoFetch.
            return ModelQueryOperations.WithAutoFetch(() =>
            {
                var result = new List<T>();
                // The selector is asked for the type, and the is-check keeps only objects that
                // really are T.
                ModelObjectEnumerator everything = model.GetModelObjectSelector().GetAllObjectsWithType(typeof(T));
                while (everything.MoveNext()) if (everything.Current is T typed) result.Add(typed);
                return result;
            });
        }

        /// <summary>
        /// Reads the bolt groups. 'kept' receives the read groups themselves, index-aligned with
        /// input.Bolts: the joint scan then reuses what this section read instead of reading the
        /// same groups again.
        /// </summary>
        internal static bool ReadBolts(Model model, LearnInput input, HashSet<int> scope, Func<bool> timedOut, List<BoltGroup> kept = null)
        {
            // Returns false when the time ran out, keeping the groups added so far.
            int checkedGroups = 0;
            foreach (BoltGroup bolt in All<BoltGroup>(model))
            {
                // The counter is incremented first, so the time is checked at groups 500, 1000 and
                // so on, never before the first group.
                if ((++checkedGroups) % 500 == 0 && timedOut()) return false;
                // the id of every part the group bolts, the primary and every record of the list
                var partIds = new List<int>();
                // Adds each part's id once, skipping null objects and missing identifiers.
                void Id(ModelObject o) { Identifier identifier = o?.Identifier; if (identifier != null && !partIds.Contains(identifier.ID)) partIds.Add(identifier.ID); }
                try
                {
                    // If reading the parts throws, the ids gathered so far are kept.
                    Id(bolt.PartToBoltTo); Id(bolt.PartToBeBolted);
                    foreach (ModelObject o in bolt.OtherPartsToBolt?.OfType<ModelObject>() ?? Enumerable.Empty<ModelObject>()) Id(o);
                }
                catch { }
                // A scoped read keeps only groups that bolt at least one scanned part. A group
                // whose parts could not be read has no ids and is dropped.
                if (scope != null && !partIds.Any(scope.Contains)) continue; // a bolt group of the other parts
                var learned = new LearnBolt
                {
                    Id = bolt.Identifier.ID,
                    Standard = (bolt.BoltStandard ?? string.Empty).Trim(),
                    Size = bolt.BoltSize,
                    Tolerance = bolt.Tolerance,
                    Site = bolt.BoltType == BoltGroup.BoltTypeEnum.BOLT_TYPE_SITE,
                    PartIds = partIds
                };
                // If anything below throws, the fields not yet set keep their defaults, and the
                // group is still added.
                try
                {
                    learned.HoleType = BoltHoleMapping.TypeName(bolt);
                    learned.HolesOnly = !bolt.Bolt; // the Bolt flag alone decides holes only
                    var points = (bolt.BoltPositions?.OfType<Point>() ?? Enumerable.Empty<Point>()).Select(q => new[] { q.X, q.Y, q.Z }).ToList();
                    learned.Bolts = points.Count;
                    learned.SetPlace(points);
                    // the bolts' axis is the group's local z
                    CoordinateSystem axes = bolt.GetCoordinateSystem();
                    // The cross product of local x and y is the local z axis, the direction the
                    // bolts point along.
                    Vector axis = Vector.Cross(axes.AxisX, axes.AxisY);
                    learned.Direction = new[] { axis.X, axis.Y, axis.Z };
                    // the positions are kept for a group of 1 to 4 bolts on one part
                    int bc = learned.Bolts;
                    // partIds holds no duplicates, so this keeps positions for 1 to 4 bolts whose
                    // group names exactly one part.
                    if (bc > 0 && bc <= 4 && partIds.Distinct().Count() == 1) learned.Positions = points;
                    // a bolt array reports its spacings; a single bolt group does not have them
                    if (bolt is BoltArray arrayBolt)
                    {
                        // Spacings are read only from a BoltArray. Other groups leave SpacingX and
                        // SpacingY unset.
                        learned.SpacingX = TeklaMcpServer.Services.BoltLayoutEditOperations.Distances(arrayBolt.GetBoltDistXCount(), arrayBolt.GetBoltDistX);
                        learned.SpacingY = TeklaMcpServer.Services.BoltLayoutEditOperations.Distances(arrayBolt.GetBoltDistYCount(), arrayBolt.GetBoltDistY);
                    }
                }
                catch { }
                input.Bolts.Add(learned);
                // The group object is added together with its LearnBolt, which keeps kept
                // index-aligned with input.Bolts.
                kept?.Add(bolt);
            }
            return true;
        }

        /// <summary>
        /// The welds of the model. Each weld's main and secondary object ids are read HERE: the joint
        /// scan pairs a weld to its parts through those ids instead of reading the welds again.
        /// </summary>
        internal static bool ReadWelds(Model model, LearnInput input, HashSet<int> scope, Func<bool> timedOut)
        {
            // Returns false when the time ran out, in which case the weld defaults below are not
            // read.
            int checkedWelds = 0;
            foreach (BaseWeld weld in All<BaseWeld>(model))
            {
                // The time is checked every 500 welds, as with the bolts.
                if ((++checkedWelds) % 500 == 0 && timedOut()) return false;
                int? main = null, secondary = null;
                // If reading the ids throws, they stay null.
                try { main = weld.MainObject?.Identifier.ID; secondary = weld.SecondaryObject?.Identifier.ID; } catch { }
                // A scoped read keeps a weld when its main or secondary object is a scanned part.
                // A weld with neither id is dropped.
                if (scope != null && !((main.HasValue && scope.Contains(main.Value)) || (secondary.HasValue && scope.Contains(secondary.Value)))) continue;
                // Only a Weld carries a direction here. Any other weld, or a missing direction,
                // gets the zero vector.
                input.Welds.Add(new LearnWeld
                {
                    Id = weld.Identifier.ID,
                    SizeAbove = weld.SizeAbove,
                    SizeBelow = weld.SizeBelow,
                    TypeAbove = weld.TypeAbove.ToString(),
                    TypeBelow = weld.TypeBelow.ToString(),
                    PrefixAbove = weld.PrefixAboveLine,
                    Shop = weld.ShopWeld,
                    MainId = main,
                    SecondaryId = secondary,
                    Direction = weld is Tekla.Structures.Model.Weld line && line.Direction != null ? new[] { line.Direction.X, line.Direction.Y, line.Direction.Z } : new double[3]
                });
            }
            try
            {
                // The default weld size and file are looked up in the model's attribute folders.
                var def = WeldDefaults.Find(TeklaAttributeFolders.GetCandidateFolders(model.GetInfo().ModelPath));
                input.DefaultWeldSize = def.Item1; input.DefaultWeldFile = def.Item2;
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Returns false only when the single time check below finds the budget spent.
        /// </summary>
        private static bool ReadAssemblies(Model model, LearnInput input, HashSet<int> scope, Func<bool> timedOut)
        {
            // All assemblies are read first. A scoped read narrows them by mark, not by id.
            var all = All<Tekla.Structures.Model.Assembly>(model);
            if (scope != null)
            {
                // the assemblies whose mark one of the scanned parts carries
                var marks = new HashSet<string>(input.Parts.Where(p => p.AssemblyMark != null).Select(p => p.AssemblyMark), StringComparer.Ordinal);
                var ids = all.Select(a => a.Identifier).ToList();
                var assemblyMarks0 = Strings(model, all, ids, "ASSEMBLY_POS");
                // An assembly stays only when its trimmed ASSEMBLY_POS equals a scanned part's
                // mark, so every assembly sharing that mark stays.
                all = all.Where((a, i) => { string m = assemblyMarks0[i]; return m != null && marks.Contains(m.Trim()); }).ToList();
                input.Note("assemblies", "Assemblies whose mark one of the scanned parts carries.");
            }
            // This is the section's only time check, made before the batched reads and after the
            // scope filter.
            if (timedOut()) return false;
            var ids2 = all.Select(a => a.Identifier).ToList();
            var lengths = Doubles(model, all, ids2, "LENGTH");
            var weights = Doubles(model, all, ids2, "WEIGHT");
            var assemblyMarks = Strings(model, all, ids2, "ASSEMBLY_POS");
            var mainProfiles = Strings(model, all, ids2, "MAINPART.PROFILE");
            var mainNames = Strings(model, all, ids2, "MAINPART.NAME");
            for (int i = 0; i < all.Count; i++)
            {
                // A missing mark becomes the empty string. Blank profile and name become null, and
                // sizes go through Positive.
                input.Assemblies.Add(new LearnAssembly { Id = all[i].Identifier.ID, Mark = (assemblyMarks[i] ?? string.Empty).Trim(),
                    Length = Positive(lengths[i]),
                    Weight = Positive(weights[i]),
                    MainProfile = string.IsNullOrWhiteSpace(mainProfiles[i]) ? null : mainProfiles[i].Trim(),
                    MainName = string.IsNullOrWhiteSpace(mainNames[i]) ? null : mainNames[i].Trim(), Prefix = all[i].AssemblyNumber?.Prefix ?? string.Empty });
            }
            return true;
        }

        /// <summary>
        /// Grids are never narrowed by scope and have no time check, so this always returns true.
        /// </summary>
        private static bool ReadGrids(Model model, LearnInput input)
        {
            // The enumeration asks for GRID objects, and the is-check keeps only Grid instances.
            ModelObjectEnumerator grids = model.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.GRID);
            while (grids.MoveNext())
            {
                if (grids.Current is Tekla.Structures.Model.Grid grid)
                    input.Grids.Add(new LearnGrid { CoordinateX = grid.CoordinateX ?? string.Empty, CoordinateY = grid.CoordinateY ?? string.Empty, CoordinateZ = grid.CoordinateZ ?? string.Empty,
                        LabelX = grid.LabelX ?? string.Empty, LabelY = grid.LabelY ?? string.Empty, LabelZ = grid.LabelZ ?? string.Empty });
            }
            return true;
        }

        /// <summary>
        /// Levels come from GridOperations for the whole model and are copied label and Z only.
        /// </summary>
        private static bool ReadLevels(Model model, LearnInput input)
        {
            input.Levels.AddRange(GridOperations.GetLevels(model).Select(l => new LevelInfo { Label = l.Label, Z = l.Z }));
            return true;
        }

        /// <summary>The components of the model, each with its inputs, children and named settings.</summary>
        private static bool ReadComponents(Model model, LearnReadOptions options, LearnInput input, HashSet<int> scope, Func<bool> timedOut, ILogger logger)
        {
            // Every component in the model is listed before any scope filter, so the counts in the
            // notes refer to all of them.
            var modelComponents = All<BaseComponent>(model);
            var learned = new List<(BaseComponent Instance, LearnComponent Profile)>();
            foreach (BaseComponent item in modelComponents)
            {
                // The kind is decided by type test: Connection, then Detail, then Seam, and
                // anything else is Component.
                string kind = item is Connection ? "Connection" : item is Detail ? "Detail" : item is Seam ? "Seam" : "Component";
                learned.Add((item, new LearnComponent { Id = item.Identifier.ID, Name = (item.Name ?? string.Empty).Trim(), Number = item.Number, Kind = kind }));
            }
            var inputsWatch = Stopwatch.StartNew();
            int inputed = 0;
            // stopped stays true only when the loop below reaches every component. A time-out sets
            // it to false.
            bool stopped = true;
            foreach (var (instance, profile) in learned)
            {
                // The time is checked before every component, because reading inputs can be slow
                // per instance.
                if (timedOut()) { stopped = false; break; }
                try
                {
                    // Only connections, seams and details have inputs here, so plain components
                    // keep InputsRead unset.
                    if (instance is Connection || instance is Seam || instance is Detail)
                    {
                        var (primary, secondaries) = Inputs(instance);
                        profile.PrimaryId = primary; profile.SecondaryIds = secondaries; profile.InputsRead = true;
                    }
                }
                catch (Exception ex) { logger.LogDebug(ex, "obdedor_learn_design: the inputs of component {Id} could not be read.", profile.Id); }
                // inputed counts every component visited, including those whose inputs threw.
                inputed++;
            }
            double inputsSeconds = inputsWatch.Elapsed.TotalSeconds;
            var childrenWatch = Stopwatch.StartNew();
            // Connection inputs are complete only when the loop ran to the end and every
            // connection and seam got its inputs.
            input.ConnectionInputsComplete = stopped && learned.Where(x => x.Profile.Kind == "Connection" || x.Profile.Kind == "Seam")
                                                               .All(x => x.Profile.InputsRead);
            if (scope != null)
            {
                // A scoped read keeps a component when its primary or any secondary is a scanned
                // part.
                learned = learned.Where(x => (x.Profile.PrimaryId is int pid && scope.Contains(pid))
                                             || x.Profile.SecondaryIds.Any(scope.Contains)).ToList(); // the components of the scanned parts
                input.Note("components", "Only components on the scanned parts (as primary or secondary).");
            }
            // The components are added before the time-out return below, so a partial read still
            // keeps them without children or settings.
            input.Components.AddRange(learned.Select(x => x.Profile));
            if (!stopped)
            {
                input.Note("components", string.Format(CultureInfo.InvariantCulture,
                    "The time ran out after reading the members of {0} of {1} components.", inputed, modelComponents.Count));
                return false;
            }
            // Children are read only when the options ask for them. A time-out there ends the
            // section with false.
            if (options.ReadComponentChildren)
            {
                if (!ReadChildren(learned, input, timedOut, logger)) return false;
            }
            // the children's time, then the settings' on the same clock
            double childrenSeconds = childrenWatch.Elapsed.TotalSeconds;
            // The same stopwatch is restarted and passed on, so ReadSettings can time the settings
            // step with it.
            childrenWatch.Restart();
            return ReadSettings(model, options, learned, input, timedOut, logger, inputsSeconds, childrenSeconds, childrenWatch);
        }

        /// <summary>The primary and secondary identifiers of a connection, a seam or a detail.</summary>
        internal static (int? primary, List<int> secondaries) Inputs(BaseComponent component)
        {
            // A connection and a seam give the primary's id and every secondary that is a
            // ModelObject. A null secondary list counts as empty.
            if (component is Connection connection)
                return (connection.GetPrimaryObject()?.Identifier.ID,
                    (connection.GetSecondaryObjects() ?? new ArrayList()).OfType<ModelObject>().Select(o => o.Identifier.ID).ToList());
            if (component is Seam seam)
                return (seam.GetPrimaryObject()?.Identifier.ID,
                    (seam.GetSecondaryObjects() ?? new ArrayList()).OfType<ModelObject>().Select(o => o.Identifier.ID).ToList());
            // A detail has only a primary. Any other component has neither.
            if (component is Detail detail)
                return (detail.GetPrimaryObject()?.Identifier.ID, new List<int>());
            return (null, new List<int>());
        }

        /// <summary>
        /// What each component made: its parts, bolt groups and welds among those read are tied to it,
        /// with the API's auto-fetch off for the whole pass.
        /// </summary>
        private static bool ReadChildren(List<(BaseComponent Instance, LearnComponent Profile)> learned, LearnInput input, Func<bool> timedOut, ILogger logger)
        {
            // Auto-fetch stays off for the whole pass and is switched back when the using block
            // ends.
            using (ModelAutoFetch.Off())
            {
                // These lookups require unique ids. A duplicate would make ToDictionary throw
                // ArgumentException, which ReadSection does not catch.
                var parts = input.Parts.ToDictionary(p => p.Id);
                var bolts = input.Bolts.ToDictionary(b => b.Id);
                var welds = input.Welds.ToDictionary(w => w.Id);
                int read = 0;
                foreach (var (instance, profile) in learned)
                {
                    // The time is checked before each component. Components already tied keep
                    // their ComponentId.
                    if (timedOut())
                    {
                        input.Note("components", string.Format(CultureInfo.InvariantCulture,
                            "The time ran out after reading what {0} of {1} components made (plates, bolts, welds).", read, learned.Count));
                        return false;
                    }
                    try
                    {
                        foreach (int childId in EnumeratorIds.ChildIds(instance))
                        {
                            // A child id is looked up among the parts, then the bolts, then the
                            // welds. Children not among the read objects are ignored.
                            if (parts.TryGetValue(childId, out LearnPart part)) part.ComponentId = profile.Id;
                            else if (bolts.TryGetValue(childId, out LearnBolt bolt)) bolt.ComponentId = profile.Id;
                            else if (welds.TryGetValue(childId, out LearnWeld weld)) weld.ComponentId = profile.Id;
                        }
                        // ChildrenRead is set only when the whole child enumeration of this
                        // component succeeded.
                        profile.ChildrenRead = true;
                    }
                    catch (Exception ex) { logger.LogDebug(ex, "obdedor_learn_design: the children of component {Id} could not be read.", profile.Id); }
                    // read counts each component visited, so the time-out note can report how far
                    // the pass got.
                    read++;
                }
                return true;
            }
        }

        /// <summary>
        /// The stored attributes of the components, up to a cap per type and in all, and the dialog
        /// labels of each type once; ends with a note of what every step of the components took.
        /// </summary>
        private static bool ReadSettings(Model model, LearnReadOptions options, List<(BaseComponent Instance, LearnComponent Profile)> learned,
            LearnInput input, Func<bool> timedOut, ILogger logger, double inputsSeconds, double childrenSeconds, Stopwatch timer)
        {
            // each instance is read once, within the per-type cap and the overall cap
            double dialogSeconds = 0;
            if (options.ReadComponentAttributes)
            {
                // Counts how many instances of each type, keyed by name and number, have had their
                // settings read.
                var dialogled = new Dictionary<string, int>(StringComparer.Ordinal);
                int opened = 0, notDialogled = 0;
                foreach (var (instance, profile) in learned)
                {
                    string key = DesignRules.ComponentKey(profile.Name, profile.Number);
                    dialogled.TryGetValue(key, out int count);
                    // This is skip, not break. For example, 45 instances of one type read the
                    // first 40, and once 600 are read in all, every later instance is skipped.
                    if (count >= MaxAttributeInstancesPerType || opened >= MaxAttributeInstances) continue;
                    // Time is checked only for instances that would actually be read. Skipped ones
                    // cost nothing.
                    if (timedOut())
                    { input.Note("components", string.Format(CultureInfo.InvariantCulture,
                        "The time ran out after reading the settings of {0} component instance(s).", opened)); return false; }
                    // The dialog labels are loaded for the first read instance of each type only.
                    if (count == 0)
                    { // the dialog LABELS of this type, queried ONCE per type
                        var dialogWatch = Stopwatch.StartNew();
                        try
                        {
                            ComponentDialog dialog = ComponentEditOperations.LoadDialog(model, instance, out string _);
                            if (dialog != null)
                                input.AttributeLabels[key] = dialog.Fields
                                    .Where(f => f.Attribute.Length > 0 && f.Label.Trim().Length > 0
                                             && !string.Equals(f.Label.Trim(), f.Attribute, StringComparison.OrdinalIgnoreCase))
                                    .GroupBy(f => f.Attribute, StringComparer.Ordinal)
                                    .ToDictionary(g => g.Key, g => g.First().Label.Trim(), StringComparer.Ordinal);
                        }
                        catch (Exception ex) { notDialogled++; logger.LogDebug(ex, "obdedor_learn_design: no dialog labels for {Key}.", key); }
                        // Dialog time is summed separately, so it can be taken out of the settings
                        // time below.
                        dialogSeconds += dialogWatch.Elapsed.TotalSeconds;
                    }
                    // Attributes with blank names are dropped. For a repeated name, the first
                    // value and type are kept, and a null value becomes empty text.
                    profile.Attributes = ComponentEditOperations.ReadAttributes(instance, false)
                        // named attributes only
                        .Where(a => a.Name.Trim().Length > 0)
                        .GroupBy(a => a.Name, StringComparer.Ordinal)
                        .ToDictionary(g => g.Key, g => new LearnAttribute { Value = g.First().Value ?? string.Empty, Type = g.First().Type }, StringComparer.Ordinal);
                    // The count rises only after a successful read. An exception from
                    // ReadAttributes ends the section through ReadSection instead.
                    dialogled[key] = count + 1;
                    opened++;
                }
                // Every instance not read, whether over a cap or not, is counted here.
                int uncounted = learned.Count - opened;
                input.Note("components", "Settings (every stored attribute) were read for " + opened +
                    " instance(s): up to " + MaxAttributeInstancesPerType + " per type and " + MaxAttributeInstances + " in all; " +
                    (uncounted > 0 ? "the other " + uncounted + " are counted and their members and children read. " : string.Empty) +
                    "Attributes are compared as stored text (doubles to 3 decimals)." +
                    (notDialogled > 0 ? " No dialog labels for " + notDialogled + " type(s)." : string.Empty));
            }
            // The timer started after the children, so subtracting the dialog time leaves the
            // attribute reads. The note clamps the result at zero.
            double settingsSeconds = timer.Elapsed.TotalSeconds - dialogSeconds;
            input.Note("components", string.Format(CultureInfo.InvariantCulture,
                "Read times: members of {0} component(s) {1:0.0} s, what they made {2:0.0} s, settings {3:0.0} s, dialog labels {4:0.0} s.",
                learned.Count, inputsSeconds, childrenSeconds, Math.Max(0, settingsSeconds), dialogSeconds));
            return true;
        }

        /// <summary>
        /// The user-defined attributes of a sample of the parts.
        /// </summary>
        private static bool ReadUdas(List<Tekla.Structures.Model.Part> parts, LearnInput input, Func<bool> timedOut)
        {
            // With no parts, the section is complete and adds no samples.
            if (parts.Count == 0) return true;
            // The stride keeps samples to at most 1500. For example, 4000 parts give a stride of
            // ceil(4000/1500)=3, which samples indices 0, 3, …, 3999, or 1334 parts.
            int stride = Math.Max(1, (int)Math.Ceiling(parts.Count / (double)MaxUdaSamples));
            for (int i = 0; i < parts.Count; i += stride)
            {
                // The time is checked whenever the sample count is a multiple of 100, starting at
                // zero.
                if (input.UdaSamples.Count % 100 == 0 && timedOut()) { input.Note("udas", string.Format(CultureInfo.InvariantCulture, "The time ran out after {0} sampled part(s).", input.UdaSamples.Count)); return false; }
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    // Doubles are written with up to three decimals (12.34567 becomes "12.346").
                    // Other formattable values use the invariant culture, null becomes empty, and
                    // anything else uses ToString.
                    var hash = new Hashtable();
                    if (parts[i].GetAllUserProperties(ref hash))
                        foreach (DictionaryEntry e in hash)
                            values[e.Key.ToString()] = e.Value == null ? string.Empty
                                : e.Value is double d ? d.ToString("0.###", CultureInfo.InvariantCulture)
                                : e.Value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : e.Value.ToString() ?? string.Empty;
                }
                catch { }
                input.UdaSamples.Add(values);
            }
            // The note appears only when sampling skipped parts, that is, when the stride is above
            // 1.
            if (stride > 1) input.Note("udas", string.Format(CultureInfo.InvariantCulture, "Sampled every {0}th part ({1} of {2}); shares are of the sample.", stride, input.UdaSamples.Count, parts.Count));
            return true;
        }
    }
}
