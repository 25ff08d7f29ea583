/*
 * Exposes one MCP tool whose action argument picks one of seven operations over the drawings of
 * the open Tekla model: read one finished drawing, learn a drawing practice from many, get, list
 * or compare saved practices, suggest a sheet and views for a part or family, and check drawings.
 * The entry point validates the action, refuses arguments that do not belong to it, then
 * dispatches. Learn and Check share one loop: list the drawings, narrow them with Scope, load the
 * kept readings from drawing-readouts.json, read only what is not still good through ReadPending
 * until the seconds are spent, save the readings, and answer "reading" until nothing is left.
 * ReadOne does the Tekla work for one drawing inside gate.Run, first through the drawing service
 * and then through the model service. A learned practice is saved as drawing-profile.json in the
 * model's project folder, and as a library copy when asked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Memory;
using TeklaMcpServer.Services;
using Tekla.Structures.Drawing;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// obdedor_drawing_profile: reads what finished drawings show, learns the drawing practice of a model
    /// from them, and checks drawings against it. Learning and checking are time-boxed per call and
    /// continue on the next call with the same arguments; what was read is kept. The Tekla work runs
    /// on the services' serialized Execute.
    /// </summary>
    [McpServerToolType]
    public sealed class DrawingProfileTools
    {
        /// <summary>
        /// The two services carry every Tekla call, the gate wraps each single drawing read, and
        /// the logger takes warnings for unreadable drawings and debug timings.
        /// </summary>
        private readonly TeklaDrawingService drawingService;
        private readonly TeklaModelService modelService;
        private readonly TeklaGate gate;
        private readonly ILogger<DrawingProfileTools> logger;

        /// <summary>
        /// Also serves as the operation label passed to drawingService.Execute and as the prefix of
        /// log messages.
        /// </summary>
        public const string ToolName = "obdedor_drawing_profile";

        /// <summary>Default length of one call's Tekla work, kept under the bridge's 60 s Execute budget.</summary>
        public const int DefaultSecondsPerCall = 45;

        /// <summary>Upper limit of the same.</summary>
        public const int MaxSecondsPerCall = 240;

        /// <summary>
        /// The default maxChars for get and check; both reject values outside 2000-400000.
        /// </summary>
        private const int DefaultMaxChars = 40_000;

        /// <summary>Shop welds are counted for at most this many drawings per check.</summary>
        private const int MaxWeldCounts = 400;

        public DrawingProfileTools(TeklaDrawingService drawingService, TeklaModelService modelService, TeklaGate gate, ILogger<DrawingProfileTools> logger)
        {
            this.drawingService = drawingService;
            this.modelService = modelService;
            this.gate = gate;
            this.logger = logger;
        }

        /// <summary>
        /// Library copies are the *.json files in this folder, one per saved name; list, get,
        /// compare, suggest, check and learn all resolve names against it through
        /// DrawingProfileStore.LibraryPath.
        /// </summary>
        private static string LibraryFolder => DrawingProfileStore.LibraryFolder;

        [ToolSearchTerms("what does this drawing show, read a finished drawing, learn how the office makes drawings, drawing practice, drawing standards from a model, which views and scales do our drawings use, which sheet size for a beam, how are GA drawings organised, compare drawings of two projects, parked views off the sheet, which marks on a GA, drawing settings files, what should this drawing look like, which sheet and scale for this part, check drawings against our practice, find mistakes on finished drawings, wrong label on a GA, which GA sheets are missing")]
        [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Reads what finished drawings show and learns the drawing practice of a model (what was DONE, not whether it is right). Opens no drawing and changes nothing in Tekla. "
            + "action: read (one drawing: drawingHandle, or mark such as G [6]: sheet, each view with scale and whether it prints or is parked off the sheet, real marks and what they point at, dimensions, texts, main part), learn (every drawing, or only marks, without exclude, or drawingType; time-boxed, so call again with the SAME arguments until status is complete; what was read is kept, a drawing saved since is read again; marks and dimensions on every GA and deepPerFamily spread over each other family; saveAs also keeps a library copy), get (the saved practice of the open model or library; family, for example BEAM or GA, narrows it), list, compare (library or the open model against compareWith: an office habit shows in both, a project choice in one), suggest (for family or part: sheet, scale, views and how firm each is, example drawings, settings files; a description, never a rule), check (drawingHandle or mark, or marks, exclude, drawingType, family, or every drawing: against the practice, and name against printed labels, levels, spelling, missing sheets, time-boxed as learn). "
            + "Pictures: obdedor_snapshot_drawing. Details: tekla://knowledge/drawings.")]
        public DrawingProfileResultDto DrawingProfile(
            [Description("read, learn, get, list, compare, suggest or check.")] string action,
            [Description("read, check: from obdedor_find_drawings.")] string? drawingHandle = null,
            [Description("read, check: the drawing mark, [B128] or with its type A [B128], G [6].")] string? mark = null,
            [Description("learn, check: only these drawings, marks as for mark.")] IReadOnlyList<string>? marks = null,
            [Description("learn, check: leave these drawings out, marks as for mark; a mark without a type leaves out every type.")] IReadOnlyList<string>? exclude = null,
            [Description("learn, suggest, check: only this type: G, A, W, C or M.")] string? drawingType = null,
            [Description("learn: drawings of each family read in full, spread over its marks, 0-200; every GA always. Default 8.")] int? deepPerFamily = null,
            [Description("learn, check: seconds of Tekla work per call, 5-240. Default 45.")] int? secondsPerCall = null,
            [Description("learn: read every drawing again, ignoring what was kept; a refresh that stopped in the last 6 h continues.")] bool refresh = false,
            [Description("learn: also keep a library copy under this name (3-40 of a-z 0-9 _ -).")] string? saveAs = null,
            [Description("learn: overwrite saveAs if it exists.")] bool replace = false,
            [Description("get, compare, suggest, check: a library copy instead of the open model.")] string? library = null,
            [Description("compare: the library copy to compare against.")] string? compareWith = null,
            [Description("get, suggest, check: only this family, by name, or GA.")] string? family = null,
            [Description("suggest: GUID or ID of the part or assembly to draw; its names, profile and length find the family.")] string? part = null,
            [Description("get, check: largest answer in characters, 2000-400000; what is cut is named.")] int maxChars = DefaultMaxChars)
        {
            // Every refusal below throws ArgumentException inside this lambda, and the argument
            // checks come before any Tekla work of the chosen action.
            return OutputToolRunner.Run(logger, ToolName, () =>
            {
                // A null action becomes the empty string, which is not in Actions and so is
                // refused; trimming and lowercasing make " Learn " select learn.
                var chosen = (action ?? string.Empty).Trim().ToLowerInvariant();
                if (!Actions.Contains(chosen))
                    throw new ArgumentException("action must be read, learn, get, list, compare, suggest or check.");
                // Runs before the checks of each action, so an argument that does not apply is
                // refused even when its value would be valid.
                RefuseOthers(chosen, drawingHandle, mark, marks, exclude, drawingType, deepPerFamily, secondsPerCall, refresh, saveAs, replace, library, compareWith, family, part);
                // The library name is validated once here; get and compare test the raw library
                // for null and then use this validated copy.
                var library0 = library == null ? null : DesignProfileStore.ValidateLibraryName(library, "library");
                switch (chosen)
                {
                    case "suggest":
                        // One of family or part is enough, and both together are allowed.
                        if (string.IsNullOrWhiteSpace(family) && string.IsNullOrWhiteSpace(part))
                            throw new ArgumentException("suggest needs family (a name such as BEAM, or GA) or part (a GUID or ID).");
                        // A blank part counts as absent; any other value has to pass as a GUID or
                        // ID before the model is touched.
                        var part0 = string.IsNullOrWhiteSpace(part) ? null : ModelEditValidation.RequireIdentifier(part!, "part");
                        return Suggest(CheckType(drawingType), family, part0, library0);
                    case "check":
                        // A single drawing can be named one way only.
                        if (drawingHandle != null && mark != null)
                            throw new ArgumentException("check takes drawingHandle or mark, not both.");
                        if (drawingHandle != null || mark != null)
                        {
                            // Scope arguments only make sense for a check of many drawings, so
                            // naming one drawing rules them out.
                            if (marks != null || exclude != null || drawingType != null || family != null)
                                throw new ArgumentException("check of one drawing (drawingHandle or mark) takes no marks, exclude, drawingType or family.");
                        }
                        // Only check and get use maxChars; other actions ignore it, and
                        // RefuseOthers does not list it.
                        if (maxChars < 2000 || maxChars > 400_000)
                            throw new ArgumentException("maxChars must be 2000-400000.");
                        return Check(drawingHandle == null ? (ParsedDrawingHandle?)null : DrawingHandles.Parse(drawingHandle), mark, marks, exclude,
                            CheckType(drawingType), family, library0, CheckSeconds(secondsPerCall), maxChars);
                    case "read":
                        // The two booleans are equal when both are missing or both are given, and
                        // either case is refused.
                        if ((drawingHandle == null) == (mark == null))
                            throw new ArgumentException("read needs drawingHandle or mark, one of them.");
                        return Read(drawingHandle == null ? (ParsedDrawingHandle?)null : DrawingHandles.Parse(drawingHandle), mark);
                    case "learn":
                        // The name is validated and tested for an existing file before anything is
                        // read, so a taken name costs no Tekla time.
                        var saveAs0 = saveAs == null ? null : DesignProfileStore.ValidateLibraryName(saveAs, "saveAs");
                        if (saveAs0 != null && !replace && File.Exists(DrawingProfileStore.LibraryPath(LibraryFolder, saveAs0)))
                            throw new ArgumentException($"The library already holds '{saveAs0}'. Pass replace=true to overwrite it, or another name. Nothing was read.");
                        var type = CheckType(drawingType);
                        // An omitted deepPerFamily means 8; 0 is allowed.
                        var deep = deepPerFamily ?? 8;
                        if (deep < 0 || deep > 200)
                            throw new ArgumentException($"deepPerFamily must be 0-{200}.");
                        return Learn(marks, exclude, type, deep, CheckSeconds(secondsPerCall), refresh, saveAs0);
                    case "get":
                        if (maxChars < 2000 || maxChars > 400_000)
                            throw new ArgumentException("maxChars must be 2000-400000.");
                        // Fit narrows to family when one is given and trims to maxChars, returning
                        // the fitted profile and the names of what it cut.
                        var (profile, origin) = library == null ? LoadModelProfile() : LoadLibrary(library0!);
                        var (fitted, cut) = DrawingProfileBuilder.Fit(profile, family, maxChars);
                        return new DrawingProfileResultDto(true, "get",
                            $"The drawing practice of '{profile.Model}' learned {profile.LearnedUtc} from {profile.DrawingsRead} drawing(s) ({origin})."
                            + (cut.Count > 0 ? $" Cut to stay under maxChars {maxChars}: {string.Join("; ", cut)}." : string.Empty),
                            Profile: fitted);
                    case "list":
                        return List();
                    case "compare":
                        if (compareWith == null)
                            throw new ArgumentException("compare needs compareWith, a library name; the first profile is library, or the open model when omitted.");
                        // The first side is the library copy when library is given, otherwise the
                        // open model; the second side is always a library copy.
                        var (first, firstFrom) = library == null ? LoadModelProfile() : LoadLibrary(library0!);
                        var (second, secondFrom) = LoadLibrary(DesignProfileStore.ValidateLibraryName(compareWith, "compareWith"));
                        var (same, differs) = DrawingProfileBuilder.Compare(first, second);
                        return new DrawingProfileResultDto(true, "compare",
                            $"{first.Model} against {second.Model}: {same.Count} point(s) the same, {differs.Count} different. Same in both is a candidate office habit; ask the people who drew them before calling it a rule.",
                            Same: same, Different: differs);
                }
                // Actions and the switch name the same seven actions, so only a change to one of
                // them without the other reaches this line.
                throw new ArgumentException("Unreachable.");
            });
        }

        /// <summary>
        /// A null type stays null and means no type filter; " g " becomes "G".
        /// </summary>
        private static string? CheckType(string? drawingType)
        {
            var type = drawingType?.Trim().ToUpperInvariant();
            if (type != null && type != "G" && type != "A" && type != "W" && type != "C" && type != "M")
                throw new ArgumentException("drawingType must be G, A, W, C or M.");
            return type;
        }

        /// <summary>
        /// An omitted value means DefaultSecondsPerCall; the accepted range is 5 to
        /// MaxSecondsPerCall.
        /// </summary>
        private static int CheckSeconds(int? secondsPerCall)
        {
            var seconds = secondsPerCall ?? DefaultSecondsPerCall;
            if (seconds < 5 || seconds > MaxSecondsPerCall)
                throw new ArgumentException($"secondsPerCall must be 5-{MaxSecondsPerCall}.");
            return seconds;
        }

        /// <summary>
        /// Rejects every given argument that the chosen action does not take, naming all of them in
        /// one message.
        /// </summary>
        private static void RefuseOthers(string action, string? drawingHandle, string? mark, IReadOnlyList<string>? marks, IReadOnlyList<string>? exclude, string? drawingType, int? deepPerFamily,
            int? secondsPerCall, bool refresh, string? saveAs, bool replace, string? library, string? compareWith, string? family, string? part)
        {
            // Each entry is the argument name, whether it was given, and the actions that take it;
            // a bool counts as given only when true, because false is its default. For example,
            // action=get with saveAs gives "saveAs does not apply to action=get".
            var wanted = new[] { ("drawingHandle", drawingHandle != null, new[] { "read", "check" }),
                ("mark", mark != null, new[] { "read", "check" }), ("marks", marks != null, new[] { "learn", "check" }),
                ("exclude", exclude != null, new[] { "learn", "check" }), ("drawingType", drawingType != null, new[] { "learn", "suggest", "check" }),
                ("deepPerFamily", deepPerFamily != null, new[] { "learn" }), ("secondsPerCall", secondsPerCall != null, new[] { "learn", "check" }),
                ("refresh", refresh, new[] { "learn" }), ("saveAs", saveAs != null, new[] { "learn" }), ("replace", replace, new[] { "learn" }),
                ("library", library != null, new[] { "get", "compare", "suggest", "check" }), ("compareWith", compareWith != null, new[] { "compare" }),
                ("family", family != null, new[] { "get", "suggest", "check" }), ("part", part != null, new[] { "suggest" }) };
            var wrong = wanted.Where(w => w.Item2 && !w.Item3.Contains(action)).Select(w => w.Item1).ToList();
            if (wrong.Count > 0)
                throw new ArgumentException($"{string.Join(", ", wrong)} {(wrong.Count == 1 ? "does" : "do")} not apply to action={action}. Nothing was done.");
        }

        /// <summary>
        /// A missing library file, which Load reports as null, becomes an ArgumentException
        /// pointing at action=list.
        /// </summary>
        private static (DrawingProfile Profile, string Origin) LoadLibrary(string name)
        {
            var profile = DrawingProfileStore.Load(DrawingProfileStore.LibraryPath(LibraryFolder, name))
                          ?? throw new ArgumentException($"The drawing library holds no '{name}'. obdedor_drawing_profile action=list shows what it holds.");
            return (profile, $"library {name}");
        }

        /// <summary>
        /// The model name and folder come from one model-service call and locate both the project
        /// folder and the drawing list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private (string Name, string Folder) Identity()
            => modelService.Execute("obdedor_drawing_profile.identity", DesignLearnOperations.Identity);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private (DrawingProfile Profile, string Origin) LoadModelProfile()
        {
            var (model, folder) = Identity();
            var profile = DrawingProfileStore.Load(Path.Combine(MemoryPaths.ProjectFolder(model, folder), "drawing-profile.json"))
                          ?? throw new ArgumentException($"The open model '{DesignLearnOperations.StripDb1(model)}' has no drawing profile yet. Learn it first with obdedor_drawing_profile(action=learn).");
            return (profile, "the open model");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private DrawingProfileResultDto List()
        {
            var libraryNames = Directory.Exists(LibraryFolder)
                ? Directory.GetFiles(LibraryFolder, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal).ToList()
                : new List<string>();
            var (model, projectFolder) = Identity();
            // The profile path is reported only when the file exists, so ProfileFile is null for a
            // model not learned yet.
            var modelFile = Path.Combine(MemoryPaths.ProjectFolder(model, projectFolder), "drawing-profile.json");
            return new DrawingProfileResultDto(true, "list",
                $"Open model '{DesignLearnOperations.StripDb1(model)}': {(File.Exists(modelFile) ? "has a drawing profile" : "no drawing profile yet")}. Library: {libraryNames.Count} copy(ies).",
                ProfileFile: File.Exists(modelFile) ? modelFile : null, Library: libraryNames);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private DrawingProfileResultDto Read(ParsedDrawingHandle? handle, string? mark)
        {
            var (_, folder) = Identity();
            // A handle is looked up in the full drawing list of the open model; a mark goes
            // through OneByMark, which refuses zero or several matches.
            var row = handle is { } h ? (drawingService.Execute(ToolName, d => DrawingReadOperations.List(d, folder)).FirstOrDefault(r => r.Handle == h.Handle)
                                         ?? throw new ArgumentException("That drawingHandle names no drawing of the open model. obdedor_find_drawings lists them."))
                                      : OneByMark(mark!, folder);
            var settings = ViewSettingNames(folder);
            var files = DrawingFileIndex.Read(folder);
            // Read in full on a whole call's budget.
            var readout = ReadOne(row, folder, true, settings, files, DefaultSecondsPerCall);
            // Counts the views whose OnSheet is false, the views kept off the sheet.
            var parked = readout.Views.Count(v => v.OnSheet == false);
            return new DrawingProfileResultDto(true, "read",
                $"{readout.Type} {readout.Mark} '{readout.Name}': {readout.Sheet}, {readout.Views.Count} view(s), {parked} parked off the sheet."
                + (readout.Main is { } main ? $" Main part: {main.Role} {main.Profile}." : string.Empty) + " obdedor_snapshot_drawing shows it.", Drawing: readout);
        }

        /// <summary>What past practice of this model did for the same sort of part: an option to consider for the drawing of a part, never a rule.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DrawingProfileResultDto Suggest(string? type, string? family, string? partId, string? library)
        {
            // The practice comes from the library copy when one is named, otherwise from the open
            // model's file, and either one missing throws.
            var (profile, origin) = library == null ? LoadModelProfile() : LoadLibrary(library);
            // The part is read from the model only when part was given; it then joins family in
            // choosing the families.
            var main = partId == null ? null
                : ReadPart(partId);
            var matches = DrawingAdvisor.FindFamilies(profile, type, family, main);
            var what = (main == null ? string.Empty : $"{main.Role} {main.Profile}, assembly {main.Assembly}: ") +
                       (family == null ? string.Empty : $"family {family}: ");
            // With no match, the answer lists every family the practice holds with its type and
            // count, so the caller can retry with one of them.
            if (matches.Count == 0)
                return new DrawingProfileResultDto(true, "suggest", what + $"nothing in the practice of '{profile.Model}' ({origin}) matches. It holds: "
                    + string.Join(", ", profile.Families.Select(f => $"{f.Type} {f.Name} ({f.Count})")) + ". Ask with family, or look at a similar drawing.");
            // One suggestion per matched family, in the order FindFamilies returned them, each
            // told which way it matched.
            var suggestions = matches.Select(f => DrawingAdvisor.Suggest(profile, f.Family, f.MatchedBy, main)).ToList();
            return new DrawingProfileResultDto(true, "suggest", $"{what}{suggestions.Count} family(ies) in the practice of '{profile.Model}' ({origin}), best match first. This is what was done, not a rule: settle it with the people who drew them. obdedor_snapshot_drawing shows an example.",
                Suggestions: suggestions);
        }

        /// <summary>Reads the part or assembly named by GUID or ID as the main part of a drawing would be read.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DrawingMainPart ReadPart(string partId)
            => modelService.Execute("obdedor_drawing_profile.part", model =>
            {
                // Resolve returns null and an error text when the identifier names nothing, and
                // that text becomes the exception.
                var part = ModelEditOperations.Resolve(model, partId, out var error)
                    ?? throw new ArgumentException(error);
                // The resolved object is cast to a model object only to hand its Identifier to
                // ReadMain, the same read a drawing's main part gets; a null result from ReadMain
                // becomes the "not a part or an assembly" error.
                return DrawingReadOperations.ReadMain(model, ((Tekla.Structures.Model.Object)part).Identifier);
            }) ?? throw new ArgumentException($"'{partId}' is not a part or an assembly.");

        /// <summary>Checks the drawings against their practice, reading first what is owed, time-boxed; weld counts and what was not compared land in the notes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DrawingProfileResultDto Check(ParsedDrawingHandle? handle, string? mark, IReadOnlyList<string>? only, IReadOnlyList<string>? exclude, string? type, string? family,
            string? library, int seconds, int maxChars)
        {
            // Started before identity and listing, so the seconds budget covers the whole call,
            // not only the reading.
            var clock = Stopwatch.StartNew();
            var (model, folder) = Identity();
            var project = MemoryPaths.ProjectFolder(model, folder);
            // A named library that does not exist throws; a missing model file leaves profile
            // null.
            var profile = library != null ? LoadLibrary(library).Profile : DrawingProfileStore.Load(Path.Combine(project, "drawing-profile.json"));
            // The practice is optional: without one, the checks that need it compare nothing and say so.
            var all = drawingService.Execute(ToolName, d => DrawingReadOperations.List(d, folder));
            // A named drawing makes a list of one; otherwise Scope narrows by marks, type and
            // exclude, and family narrows further through InFamily.
            var wanted = handle.HasValue || mark != null
                ? new List<DrawingReadOperations.Row> { handle is { } h ? all.FirstOrDefault(r => r.Handle == h.Handle)
                                                             ?? throw new ArgumentException("That drawingHandle names no drawing of the open model. obdedor_find_drawings lists them.")
                                                       : OneByMark(mark!, folder) }
                : Scope(all, only, exclude, type).Where(r => family == null || InFamily(r, family)).ToList();
            if (wanted.Count == 0)
                throw new ArgumentException("No drawing is in that scope. Nothing was checked.");
            // A deleted one is reported as such, not read back as empty and checked for its emptiness; it is not remembered in drawing-readouts.json either.
            var deleted = wanted.Where(r => r.Status is "OriginalPartDeleted" or "AllPartsDeleted").ToList();
            // Only drawings that still have parts go on to be read.
            var selected = wanted.Except(deleted).ToList();
            var readoutsPath = Path.Combine(project, "drawing-readouts.json");
            var kept = DrawingProfileStore.LoadReadouts(readoutsPath);
            // A drawing is owed a reading when its kept readout is no longer good for its modified
            // time; a check of one drawing asks for a full reading.
            var pending = selected.Where(r => !DrawingLearnPlan.StillGood(kept.Items.TryGetValue(r.Guid, out var got) ? got : null, r.ModifiedUtc, wantDeep: handle != null || mark != null)).ToList();
            // A check of one drawing reads it in full; a check of many reads every owed drawing
            // shallow.
            var deep = handle != null || mark != null
                ? new HashSet<string>(selected.Select(r => r.Guid), StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var (read0, skipped0) = ReadPending(pending, deep, kept, folder, seconds, clock);
            // Saved even when reading stopped early, so the next call with the same arguments
            // starts where this one ended.
            DrawingProfileStore.SaveReadouts(readoutsPath, kept);
            // ReadPending counts a drawing that failed as read, so it does not hold up this call;
            // having no kept readout, it is owed again on the next call.
            var unread = pending.Count - read0;
            // For example, 10 drawings in scope, 6 owed and 4 read this call leave 2 to go,
            // reported as 8 of 10 ready.
            if (unread > 0)
                return new DrawingProfileResultDto(true, "check", $"READING: {wanted.Count - unread} of {wanted.Count} drawings ready, {unread} to go ({read0} in this call). Call again with the SAME arguments to continue; what was read is kept.",
                    Status: "reading", DrawingsTotal: wanted.Count, DrawingsRead: wanted.Count - unread, ReadThisCall: read0, Notes: skipped0.Count > 0 ? skipped0 : null);

            // Each readout takes the status from the current drawing list; this happens after the
            // save above, so the status is not written to the file. A drawing whose reading failed
            // has no kept item and is left out here.
            var readouts = selected.Where(r => kept.Items.ContainsKey(r.Guid))
                .Select(r => { var item = kept.Items[r.Guid]; item.Status = r.Status; return item; }).ToList();
            // Deleted drawings join the check as readouts carrying only type, mark, name and
            // status.
            readouts.AddRange(deleted.Select(r => new DrawingReadout { Type = r.Type, Mark = r.Mark, Name = r.Name, Status = r.Status }));
            // The settings are asked about only when a single-part (W) drawing is present;
            // otherwise the model call is skipped and the flag is false.
            var partWeldMarks = readouts.Any(r => r.Type == "W") && PartDrawingsMarkWelds();
            // Weld counting gets whatever is left of the same clock and seconds.
            var (welds, weldNotes) = CountWelds(readouts, clock, seconds, partWeldMarks);
            var findings = DrawingAdvisor.Check(readouts, profile, welds, partWeldMarks);
            // cut is the number of findings left out to stay under maxChars.
            var (fitted, cut) = DrawingAdvisor.Fit(findings, maxChars);
            var notes = new List<string>(weldNotes);
            if (profile != null)
            {
                // Names what could not be compared with the practice, when there is something to
                // name.
                var missing = DrawingAdvisor.NotCompared(readouts, profile);
                if (missing != null) notes.Add(missing);
            }
            notes.AddRange(skipped0);
            notes.Add(profile != null
                ? $"Compared with the practice of {profile.Model} learned {profile.LearnedUtc}: what was done, not whether it is right, so a difference is a question for the people who drew it."
                : "This model has no learned practice, so only the checks on the drawings themselves ran; obdedor_drawing_profile action=learn adds the comparison.");
            notes.Add("Not read, so not checked: the title block, notes and part list, and whether a mark or dimension is the right one.");
            // Counts the three severities in a fixed order, for example "3 problem, 1 differs, 0
            // note"; a finding of any other severity is not counted.
            var severities = string.Join(", ", new[] { "problem", "differs", "note" }.Select(s => $"{findings.Count(f => f.Severity == s)} {s}"));
            // DrawingsRead counts the readouts checked, deleted drawings included.
            return new DrawingProfileResultDto(true, "check", $"Checked {readouts.Count} drawing(s): {severities}." + (cut > 0 ? $" {cut} of {findings.Count} finding(s) cut to stay under maxChars {maxChars}, the least serious first; narrow with marks or family." : string.Empty),
                Status: "complete", DrawingsTotal: wanted.Count, DrawingsRead: readouts.Count, ReadThisCall: read0, Findings: fitted, FindingsLeftOut: cut > 0 ? cut : null, Notes: notes);
        }

        /// <summary>Counts the shop welds of the drawings that need them, capped and time-boxed; what is not counted stays uncompared and is named in the notes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private (Dictionary<string, int> Welds, List<string> Notes) CountWelds(IReadOnlyList<DrawingReadout> readouts, Stopwatch clock, int seconds, bool partWeldMarks)
        {
            // Weld counts are keyed by drawing GUID, ignoring case, and only drawings in the map
            // are compared for weld marks.
            var notes = new List<string>();
            var welds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Drawings that need a count and drawings for which a count cannot be had are told
            // apart by DrawingAdvisor with the same flag.
            var pending = readouts.Where(r => DrawingAdvisor.NeedsWeldCount(r, partWeldMarks)).ToList();
            var unknown = readouts.Count(r => DrawingAdvisor.WeldCountNotPossible(r, partWeldMarks));
            // A config with the weld mark switched off is not a drawing without welds.
            if (!partWeldMarks)
            {
                if (readouts.Any(r => r.Type == "W"))
                    notes.Add("Single-part drawings were not checked for weld marks: the standard single-part settings (standard.wd) do not create them, or were not found.");
            }
            // Drawings read before weld counting existed cannot be compared; they are named with what clears it.
            if (unknown > 0)
                notes.Add($"Weld marks were not compared for {unknown} drawing(s) read before weld counting existed: obdedor_drawing_profile action=learn refresh=true reads them again.");
            // Nothing needs counting, so the model is not called.
            if (pending.Count == 0) return (welds, notes);
            // At most MaxWeldCounts drawings are counted; the rest are reported as not compared.
            var capped = pending.Take(MaxWeldCounts).ToList();
            // The model call gets what is left of the call's seconds, held between 5 and 20. For
            // example, 45 seconds with 30 spent gives 15, with 43 spent gives 5, and with 50 spent
            // also gives 5.
            var budget = Math.Max(5, (int)Math.Min(20, seconds - clock.Elapsed.TotalSeconds));
            // WantBoard is true for single-part drawings.
            var mains = capped.Select(r => (ModelId: r.Main.ModelId!.Value, WantBoard: r.Type == "W")).ToList();
            // One count of an assembly serves every drawing whose main part it is.
            var counted = modelService.Execute("obdedor_drawing_profile.welds", model => DrawingReadOperations.CountShopWelds(model, mains, budget));
            // Each count is copied to every capped drawing with that main part, so two drawings of
            // one assembly share one count.
            foreach (var count in counted)
                foreach (var r in capped.Where(r => r.Main.ModelId == count.ModelId))
                    welds[r.Guid] = count.ShopWelds;
            // Capped drawings that got no count plus those past the cap. For example, 450 pending,
            // 400 capped and 390 counted give 10 + 50 = 60.
            var unread = capped.Count - capped.Count(r => welds.ContainsKey(r.Guid)) + (pending.Count - capped.Count);
            if (unread > 0) notes.Add($"Weld marks were not compared for {unread} drawing(s) with no weld marks (time or count limit, or the object could not be read); narrow the check with marks or family.");
            // Any capped count means that assembly's welds were counted only partly, and the note
            // says so.
            if (counted.Any(c => c.Capped)) notes.Add("Shop welds of a very large assembly were counted on its first 2,000 parts only.");
            return (welds, notes);
        }

        /// <summary>Whether the standard single-part settings (standard.wd) create weld marks; false when that is unknown or cannot be read.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool PartDrawingsMarkWelds()
        {
            // Any exception, and a null answer through the == true test, both give false, so the
            // check goes on with the weld-mark test off.
            try
            {
                return modelService.Execute("obdedor_drawing_profile.partWeldMarks", model =>
                    DrawingSettingsDetails.PartDrawingsCreateWeldMarks(DrawingSettingsOperations.Folders(model))) == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// "GA" in any case selects every G drawing; any other family is matched against the
        /// drawing name, ignoring case and surrounding spaces, so family beam matches a drawing
        /// named BEAM.
        /// </summary>
        private static bool InFamily(DrawingReadOperations.Row row, string family)
            => string.Equals(family.Trim(), "GA", StringComparison.OrdinalIgnoreCase) ? row.Type == "G" : string.Equals(row.Name, family.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Narrows the drawing list by wanted marks, type and left-out marks, in that order.
        /// </summary>
        private static List<DrawingReadOperations.Row> Scope(IReadOnlyList<DrawingReadOperations.Row> all, IReadOnlyList<string>? only, IReadOnlyList<string>? exclude, string? type)
        {
            if (only != null)
            {
                // Each wanted mark has to match some drawing of any type before the type filter
                // runs, so a mark that exists only under another type passes here and then selects
                // nothing.
                var unknown = only.Where(m => !all.Any(r => DrawingLearnPlan.MarkMatches(m, r.Type, r.Mark))).ToList();
                if (unknown.Count > 0)
                    throw new ArgumentException($"No drawing has the mark(s) {string.Join(", ", unknown)}. Nothing was read.");
            }
            // A mark in both only and exclude leaves the drawing out, because exclude is applied
            // last.
            return all.Where(r => only == null || only.Any(m => DrawingLearnPlan.MarkMatches(m, r.Type, r.Mark)))
                .Where(r => type == null || r.Type == type)
                .Where(r => exclude == null || !exclude.Any(m => DrawingLearnPlan.MarkMatches(m, r.Type, r.Mark)))
                .ToList();
        }

        /// <summary>Reads the pending drawings into kept until the call's seconds are spent, at least one a call. A drawing that cannot be read is reported with its mark, not dropped.</summary>
        private (int Read, List<string> Skipped) ReadPending(IReadOnlyList<DrawingReadOperations.Row> pending, HashSet<string> deep, DrawingProfileStore.ReadoutFile kept, string folder, int seconds, Stopwatch clock)
        {
            var settingNames = ViewSettingNames(folder);
            var files = DrawingFileIndex.Read(folder);
            var read = 0;
            var skipped = new List<string>();
            foreach (var row in pending)
            {
                // The time test is skipped until one drawing has been attempted, so every call
                // makes progress even when listing used up the seconds.
                if (read > 0 && clock.Elapsed.TotalSeconds >= seconds)
                    break;
                // The progress percent is elapsed time over the call's seconds, held at 100 at
                // most.
                TeklaMcpServer.Services.ToolProgress.Percent((int)(100 * Math.Min(1, clock.Elapsed.TotalSeconds / seconds)), $"Reading {row.Type} {row.Mark} ({read} this call, {pending.Count} to read)");
                try
                {
                    // Each drawing gets what remains of the call's seconds, but never less than
                    // 20, so a drawing started near the end still gets a full read budget;
                    // NoteRead follows only a stored reading.
                    kept.Items[row.Guid] = ReadOne(row, folder, deep.Contains(row.Guid), settingNames, files, Math.Max(20, seconds - clock.Elapsed.TotalSeconds));
                    DrawingLearnPlan.NoteRead(kept, row.Guid);
                }
                catch (Exception ex) when (IsDrawingProblem(ex))
                {
                    skipped.Add($"{row.Type} {row.Mark}: {ex.Message}");
                    logger.LogWarning(ex, "obdedor_drawing_profile: could not read {Mark}.", row.Mark);
                }
                // Counts attempts, failed ones included, which is what the callers subtract from
                // the pending count.
                read++;
            }
            // The deep count covers only the first read drawings of pending, the ones this call
            // reached.
            logger.LogDebug("obdedor_drawing_profile: read {Count} drawing(s) ({Deep} deep) of {Pending} pending in {Seconds} s of the call.", read, pending.Take(read).Count(r => deep.Contains(r.Guid)), pending.Count, clock.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture));
            return (read, skipped);
        }

        /// <summary>
        /// Lists the drawings again and matches the mark, with or without its type, through
        /// MarkMatches.
        /// </summary>
        private DrawingReadOperations.Row OneByMark(string mark, string folder)
        {
            var matches = drawingService.Execute(ToolName, d => DrawingReadOperations.List(d, folder)).Where(r => DrawingLearnPlan.MarkMatches(mark, r.Type, r.Mark)).ToList();
            // Several matches are refused with every type and mark listed, for example A [6] and G
            // [6], and the first one is offered as the form to use.
            return matches.Count switch
            {
                0 => throw new ArgumentException($"No drawing has the mark '{mark}'. obdedor_find_drawings lists them."),
                1 => matches[0],
                _ => throw new ArgumentException($"{matches.Count} drawings have the mark '{mark}': {string.Join(", ", matches.Select(r => $"{r.Type} {r.Mark}"))}. Give the type too, for example {matches[0].Type} {matches[0].Mark}.")
            };
        }

        /// <summary>The names of the view setting files under a drawing list folder.</summary>
        private static List<string> ViewSettingNames(string folder)
            => DrawingSettingsFiles.Read(folder).Where(s => s.Kind == "view").Select(s => Path.GetFileNameWithoutExtension(s.File)).ToList();

        /// <summary>Reads one drawing, its main part and the members of its marks, and from the file index the saving user, the file versions and the view settings seen.</summary>
        private DrawingReadout ReadOne(DrawingReadOperations.Row row, string folder, bool deep, IReadOnlyList<string> settingNames, DrawingFileIndex files, double budgetSeconds)
        {
            // Collects lap times across both Tekla calls for the debug log.
            var timing = new DrawingReadTiming();
            // Runs the drawing read and the model read inside one gate.Run, the drawing first,
            // since the model read needs what it returns.
            var readout = gate.Run(() =>
            {
                // The drawing in one call; the identifier of its main part and the members of its marks are carried to the model read.
                Tekla.Structures.Identifier? main = null;
                // Maps a view id to the model ids of the objects its marks point at; Read fills it
                // together with main.
                var members = new Dictionary<int, List<int>>();
                // The handle stored in the row is parsed again here; deep and the budget decide
                // how much of the drawing is read.
                var read = drawingService.Execute(ToolName, d => DrawingReadOperations.Read(d, folder, DrawingHandles.Parse(row.Handle), deep, out main, out members, timing, budgetSeconds));
                // ReadMain gets the identifier found on the drawing, then each view's marked
                // members are read, with one tally counting the ids and reads for timing.
                modelService.Execute("obdedor_drawing_profile.members", model =>
                {
                    timing.Clock.Lap("between");
                    read.Main = DrawingReadOperations.ReadMain(model, main);
                    timing.Clock.Lap("main part");
                    var tally = new DrawingMemberTally();
                    // Only views that have an id, content and an entry in members get their marked
                    // members.
                    foreach (var view in read.Views.Where(v => v.Id.HasValue && v.Content != null && members.ContainsKey(v.Id.Value)))
                        view.Content!.MarkedMembers = DrawingReadOperations.ReadMembers(model, members[view.Id!.Value], tally);
                    timing.MemberIds = tally.Ids;
                    timing.MemberIdsRead = tally.Reads;
                    timing.Clock.Lap("members");
                    // The value returned is not used; the call exists for its side effects on
                    // read.
                    return true;
                });
                return read;
            });
            logger.LogDebug("obdedor_drawing_profile read {Type} {Mark} ({Depth}): {Timing}.", row.Type, row.Mark, deep ? "deep" : "shallow", timing.Text());
            // When the file index has an entry for this GUID, the readout takes its versions,
            // author and the view setting names found in the latest file; an empty list is stored
            // as null.
            if (files.For(row.Guid) is { } entry)
            {
                readout.FileVersions = entry.Versions;
                readout.Author = entry.Author;
                var seen = DrawingFileIndex.NamesIn(entry.LatestFile, settingNames);
                readout.ViewSettingsSeen = seen.Count > 0 ? seen : null;
            }
            return readout;
        }

        /// <summary>Reads what is owed of the drawings in scope, time-boxed, and once every one is read builds and saves the practice.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DrawingProfileResultDto Learn(IReadOnlyList<string>? only, IReadOnlyList<string>? exclude, string? type, int deepPerFamily, int seconds, bool refresh, string? saveAs)
        {
            // Started first so that identity and listing count against the seconds of the call.
            var clock = Stopwatch.StartNew();
            var (modelName, folder) = Identity();
            // The stripped name is what is shown and stored in the profile; the unstripped name
            // locates the project folder.
            var model = DesignLearnOperations.StripDb1(modelName);
            var project = MemoryPaths.ProjectFolder(modelName, folder);
            var readoutsPath = Path.Combine(project, "drawing-readouts.json");
            // The drawing list: the one call of a pass that names the drawings; the rest is per drawing.
            var all = drawingService.Execute(ToolName, d => DrawingReadOperations.List(d, folder));
            logger.LogDebug("obdedor_drawing_profile learn: identity and the list of {Count} drawing(s) took {Seconds} s.", all.Count, clock.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture));
            // exclude is not passed here so that each excluded drawing can be named in the notes
            // below instead of disappearing.
            var scope = Scope(all, only, null, type);
            var notes = new List<string>();
            var eligible = new List<DrawingReadOperations.Row>();
            // Drawings marked for exclusion and drawings whose parts were deleted are named in
            // notes; every other drawing in scope is eligible.
            foreach (var row in scope)
            {
                if (exclude?.Any(m => DrawingLearnPlan.MarkMatches(m, row.Type, row.Mark)) == true)
                    notes.Add($"{row.Type} {row.Mark}: excluded");
                else if (row.Status is "OriginalPartDeleted" or "AllPartsDeleted")
                    notes.Add($"{row.Type} {row.Mark}: {row.Status}");
                else eligible.Add(row);
            }
            // DeepChoice picks by GUID which eligible drawings are read in full, using type, name,
            // mark and modified time with deepPerFamily.
            var deep = DrawingLearnPlan.DeepChoice(eligible.Select(r => (r.Guid, r.Type, r.Name, r.Mark, r.ModifiedUtc)), deepPerFamily);
            // The kept readings, prepared for a refresh when one is asked for.
            var kept = DrawingLearnPlan.ForRefresh(DrawingProfileStore.LoadReadouts(readoutsPath), refresh, DateTime.UtcNow);
            // The drawings read in full first, then by type.
            var pending = eligible.Where(r => !DrawingLearnPlan.StillGood(kept.Items.TryGetValue(r.Guid, out var got) ? got : null, r.ModifiedUtc, deep.Contains(r.Guid)))
                .OrderByDescending(r => deep.Contains(r.Guid)).ThenBy(r => r.Type, StringComparer.Ordinal).ToList();
            var (read, skipped) = ReadPending(pending, deep, kept, folder, seconds, clock);
            var unreadable = skipped.Count;
            var unread = pending.Count - read;
            // The refresh ends only once nothing is left to read; a call that stops early leaves
            // it open for the next call.
            if (unread == 0)
                DrawingLearnPlan.EndRefresh(kept);
            // Saved every call, complete or not, so what was read is kept.
            DrawingProfileStore.SaveReadouts(readoutsPath, kept);
            // Drawings already good plus those read this call, minus the unreadable ones. For
            // example, 100 eligible, 40 pending and 25 attempted with 2 failing give 100 - 40 + 25
            // - 2 = 83, with 15 to go.
            var readCount = eligible.Count - pending.Count + read - unreadable;
            if (unread > 0)
                return new DrawingProfileResultDto(true, "learn", $"READING: {readCount} of {eligible.Count} drawings read, {unread} to go ({read} in this call, {clock.Elapsed.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)} s). Call again with the SAME arguments to continue; what was read is kept.",
                    Status: "reading", DrawingsTotal: eligible.Count, DrawingsRead: readCount, ReadThisCall: read, Notes: skipped.Count > 0 ? skipped : null);

            // Only eligible drawings with a kept reading go into the practice, so an unreadable
            // drawing is left out of it.
            var readouts = eligible.Where(r => kept.Items.ContainsKey(r.Guid)).Select(r => kept.Items[r.Guid]).ToList();
            // The total passed is the full drawing list of the model, not only the eligible
            // drawings; the learn time is written as UTC in ISO form.
            var profile = DrawingProfileBuilder.Build(model, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), all.Count, readouts, DrawingSettingsFiles.Read(folder), notes);
            var saved = Path.Combine(project, "drawing-profile.json");
            DrawingProfileStore.Save(saved, profile);
            // The library copy is the same profile written to a second path, replacing any
            // existing file of that name.
            if (saveAs != null) DrawingProfileStore.Save(DrawingProfileStore.LibraryPath(LibraryFolder, saveAs), profile);
            return new DrawingProfileResultDto(true, "learn", $"Learned the drawing practice of '{model}' from {readouts.Count} drawing(s), {profile.DrawingsReadDeep} read in full" + (notes.Count > 0 ? $", {notes.Count} left out" : string.Empty) + (saveAs != null ? $", kept in the library as {saveAs}" : string.Empty) + ". obdedor_drawing_profile action=get gives it all; family narrows it.",
                Status: "complete", DrawingsTotal: eligible.Count, DrawingsRead: readouts.Count, ReadThisCall: read, ProfileFile: saved, Summary: DrawingProfileBuilder.Summary(profile), Notes: [.. profile.Notes, .. skipped]);
        }

        /// <summary>
        /// Failures that are not about the drawing itself (argument errors, cancellation,
        /// out-of-memory) are not caught by ReadPending.
        /// </summary>
        private static bool IsDrawingProblem(Exception ex)
            => ex is not ArgumentException and not OperationCanceledException and not OutOfMemoryException;

        /// <summary>
        /// Must hold the same names as the switch cases of DrawingProfile, or an action either is
        /// refused or reaches the unreachable throw.
        /// </summary>
        private static readonly string[] Actions = { "read", "learn", "get", "list", "compare", "suggest", "check" };
    }
}
