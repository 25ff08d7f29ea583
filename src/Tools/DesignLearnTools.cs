/*
 * Exposes one MCP tool that learns a design profile from the open Tekla model and answers get,
 * list, suggest, check, compare and merge requests from that profile or from an office library
 * profile. The tool method normalizes the action and refuses arguments that belong to other
 * actions. It sends learn to Learn and every other action to ExecuteLogic, which checks the
 * remaining argument combinations and dispatches. Profiles come from LoadProfile: a library
 * reference ('name' or 'name/part') reads the office library, and no reference means the open
 * model's saved or unsaved profile. All model access goes through TeklaModelService.Execute by way
 * of the small Execute* wrappers. Learn and check scan parts, while list, suggest joint and the
 * model-profile loads read only the model's identity or a target joint's members.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Memory;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools {
  // CS5: the design profile of a finished model, and the office's design
  // library, as one MCP tool run through the server's output runner.
  // ONE tool, seven actions: LEARN (read-only; WHOLE model, one of guids,
  // selection=true, phases, filter, gridBox; refuses above maxParts), GET,
  // LIST, SUGGEST, CHECK, COMPARE or MERGE, per library or model.
  // action=suggest kind=joint (M18) answers recipes for a facing connection,
  // either from primaryProfile (and secondaryProfile), or from the primary and
  // secondary members of a target joint, whose profiles are read from the model.
  //
  // This is the OFFICE'S PATTERN, not the code's opinion: a connection suggestion is what
  // the reference model does with those profiles, a profile suggestion is a typical profile from the
  // reference's frequency tables, and check reports where a model differs from that pattern.
  [McpServerToolType]
  public sealed class DesignLearnTools {
    /// <summary>
    /// The MCP name of the tool. It also labels the bridge calls for the target joint, the identity
    /// read and the check read, while the learn scan uses a label of its own.
    /// </summary>
    public const string ToolName = "obdedor_design_profile";

    // The actions the tool accepts.
    private static readonly string[] Actions = {
      "get", "list", "suggest", "check", "compare", "merge", "learn"
    };

    // The suggest kinds; their names are the values of the `kind` arg.
    private static readonly string[] Kinds = {
      "connection", "profile", "bolts", "joint", "assembly"
    };

    /// <summary>
    /// Bridge into the open Tekla model; every model read below goes through its Execute.
    /// </summary>
    private readonly TeklaModelService modelService;
    /// <summary>
    /// Supplies the Enabled switch and its message, the MaxParts and TimeBudgetSeconds defaults and
    /// ceilings, and the joint scan limits used by check; learn also hands the whole object on
    /// inside its request.
    /// </summary>
    private readonly LearnSettings settings;
    /// <summary>
    /// features and sketches are only passed on to OutputToolRunner.RunWithImages.
    /// </summary>
    private readonly ClientFeatures features;
    private readonly SketchStore sketches;
    private readonly ILogger<DesignLearnTools> logger;

    /// <summary>
    /// The five dependencies are stored as given; none is checked for null here.
    /// </summary>
    public DesignLearnTools(TeklaModelService modelService, LearnSettings settings,
        ClientFeatures features, SketchStore sketches, ILogger<DesignLearnTools> logger) {
      this.modelService = modelService;
      this.settings = settings;
      this.features = features;
      this.sketches = sketches;
      this.logger = logger;
    }

    /// <summary>
    /// Marked not read-only: learn and merge write profile files, though no action changes the
    /// model. The search terms and description are what clients see when choosing the tool.
    /// </summary>
    [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = false,
        Idempotent = true, OpenWorld = false), ToolSearchTerms(
        "design profile, what did the office use, suggest a connection from the learned design, " +
        "which component for this profile pair, typical profile for this span, office bolt standard, " +
        "check the model against the office design, compare two projects, office library, learned design, " +
        "which connection did we use before for these profiles, what did we use last time, " +
        "learn the design, learn how this office designs, scan a finished model, office standards from a model, " +
        "what profiles does this project use, typical connections, consistency check, outliers, " +
        "what breaks the pattern, learn from an apartment building, office library of designs, " +
        "design habits, typical spans")]
    [Description("Learns the design of a finished model and answers from it (what the office DID, not whether it is " +
      "right). action: learn (scans the open model READ-ONLY, all of it or ONE of guids, selection=true, phases, filter, gridBox; " +
      "save keeps it in the memory, saveAs also in the office library, part learns a big model in parts, pictures returns an overview and " +
      "example joints; refuses above maxParts), get (sections, capped at maxChars), list, suggest (kind: connection = primaryProfile and " +
      "secondaryProfile [and roles]; profile = role and spanMm; bolts; joint = primaryProfile [and secondaryProfile, jointType, roles] gives recipes with a " +
      "DRAFT builder call and rebuild; assembly = role and primaryProfile), check (a scope as learn against the profile), compare " +
      "(with compareWith), merge (the parts of library into saveAs). Only learn and check read the model. " +
      "Details: tekla://knowledge/structure-tools.")]
    public CallToolResult DesignProfileTool(
        [Description("learn, get, list, suggest, check, compare or merge.")] string action,
        [Description("A library profile instead of the one of the open model (compare: the first profile; merge: the library " +
          "kept in parts).")]
        string library = null,
        [Description("With library: only this part. learn with saveAs: keep this scan as that part (e.g. north_stand).")]
        string part = null,
        [Description("compare: the library profile to compare against.")]
        string compareWith = null,
        [Description("compare: only this part of compareWith.")]
        string compareWithPart = null,
        [Description("learn: also keep a copy in the office library under this name (3-40 of a-z 0-9 _ -). merge: the library " +
          "name of the combined profile.")]
        string saveAs = null,
        [Description("learn, merge: overwrite saveAs (or its part) if it exists.")]
        bool replace = false,
        [Description("get: only these sections; learn: read only these. Names: members, plates, numbering, bolts, welds, " +
          "assemblies, grids, levels, components, udas, joints (learn only); connectionRules, findings, jointRecipes, " +
          "memberPatterns, assemblyPatterns (get only).")]
        IReadOnlyList<string> sections = null,
        [Description("get, suggest joint: largest answer in characters (2000-400000); get drops the sections you " +
          "did not name first, then cuts the longest lists.")]
        int maxChars = 40000,
        [Description("suggest: connection, profile, bolts, joint or assembly.")]
        string kind = null,
        [Description("suggest connection/joint: the profile of the main member, e.g. HEB300; assembly: the profile of " +
          "the main part.")]
        string primaryProfile = null,
        [Description("suggest connection/joint: the profile framing in, e.g. IPE300 (joint: omit for a free end such " +
          "as a column base).")]
        string secondaryProfile = null,
        [Description("suggest joint: only this joint type, e.g. column flange, beam web, column base, splice, brace end.")]
        string jointType = null,
        [Description("suggest connection/joint: the role of the main member (column, beam, brace; joint: also a truss " +
          "role, purlin, rafter, plan brace).")]
        string primaryRole = null,
        [Description("suggest connection/joint: the role of the secondary member.")]
        string secondaryRole = null,
        [Description("suggest profile: column, beam, brace, polybeam, panel, footing, rod, cladding, purlin or a truss " +
          "role; assembly: the main part role (optional).")]
        string role = null,
        [Description("suggest profile: the span or member length, mm.")]
        double? spanMm = null,
        [Description("suggest profile: only this profile family, e.g. IPE or HEA.")]
        string family = null,
        [Description("learn, check: these parts (GUIDs or IDs) instead of the whole model.")]
        IReadOnlyList<string> guids = null,
        [Description("learn, check: the parts selected in Tekla instead of the whole model.")]
        bool selection = false,
        [Description("learn, check: the parts in these phase numbers.")]
        IReadOnlyList<int> phases = null,
        [Description("learn, check: the parts a saved Tekla selection filter selects, by name.")]
        string filter = null,
        [Description("learn, check: the parts in a box: {from: A/1, to: F/8, levels?: {from, to}} or " +
          "{min: {x,y,z}, max: {x,y,z}} global mm.")]
        LearnGridBoxDto gridBox = null,
        [Description("learn, check: refuse above this many parts (default and maximum learn.maxParts).")]
        int? maxParts = null,
        [Description("learn, check: stop reading after this many seconds (default learn.timeBudgetSeconds).")]
        int? timeBudgetSeconds = null,
        [Description("suggest joint: the primary member of the target joint (GUID or ID); with secondary, drafts come back with " +
          "the members filled in.")]
        string primary = null,
        [Description("suggest joint: the secondary member of the target joint (GUID or ID), the one whose end is at the primary.")]
        string secondary = null,
        [Description("learn: write the profile to the memory folder of the model (design-profile.json), " +
          "replacing the last. Default true.")]
        bool? save = null,
        [Description("learn: findings listed, 1-500 (the saved profile keeps up to 25 per kind). Default 60.")]
        int? maxFindings = null,
        [Description("learn: draw an overview and example joints (PNGs saved with the profile, the first three returned). Default: true " +
          "with saveAs.")]
        bool? pictures = null,
        [Description("learn with pictures: the most pictures drawn, 1-30. Default 12.")]
        int? maxPictures = null) {
      // The body is handed to RunWithImages as a delegate. Both branches return an
      // ImageToolResult: learn possibly carries images, and the other actions carry the DTO alone.
      return OutputToolRunner.RunWithImages(logger, ToolName, features, sketches, () => {
        // A disabled feature refuses every action, before the action name is even looked at.
        if (!settings.Enabled) throw new ArgumentException(settings.DisabledMessage);
        // Null becomes empty, and the name is trimmed and lowercased, so ' Learn ' is accepted and
        // a missing action falls into the refusal below.
        string act = (action ?? string.Empty).Trim().ToLowerInvariant();
        if (!Actions.Contains(act))
          throw new ArgumentException("action must be learn, get, list, suggest, check, compare or merge.");
        // Collects the names of the four learn-only arguments that were given. Their nullable
        // types tell "given" from "default", so save=false counts as given.
        var learnOnly = new[] {
          (name: "save", given: save.HasValue),
          (name: "maxFindings", given: maxFindings.HasValue),
          (name: "pictures", given: pictures.HasValue),
          (name: "maxPictures", given: maxPictures.HasValue)
        }.Where(p => p.given).Select(p => p.name).ToList();
        // Example: action=get with pictures and maxPictures gives 'pictures, maxPictures apply to
        // action=learn only.', and nothing runs.
        if (act != "learn" && learnOnly.Count > 0)
          throw new ArgumentException(string.Join(", ", learnOnly) + (learnOnly.Count == 1 ? " applies" : " apply")
            + " to action=learn only.");
        // learn refuses suggest, compare and library arguments instead of ignoring them, so a
        // mistaken call scans nothing; maxChars has a plain int default and is not in this list.
        if (act == "learn") {
          var misplaced = new[] {
            (name: "library", given: library != null), (name: "compareWith", given: compareWith != null),
            (name: "compareWithPart", given: compareWithPart != null), (name: "kind", given: kind != null),
            (name: "primaryProfile", given: primaryProfile != null), (name: "secondaryProfile", given: secondaryProfile != null),
            (name: "jointType", given: jointType != null),
            (name: "primaryRole", given: primaryRole != null), (name: "secondaryRole", given: secondaryRole != null),
            (name: "role", given: role != null), (name: "spanMm", given: spanMm.HasValue),
            (name: "family", given: family != null), (name: "primary", given: primary != null), (name: "secondary", given: secondary != null)
          }.Where(p => p.given).Select(p => p.name).ToList();
          if (misplaced.Count > 0)
            throw new ArgumentException(string.Join(", ", misplaced) + (misplaced.Count == 1 ? " does" : " do")
              + " not apply to action=learn. Nothing was learned.");
          // save defaults to true and maxFindings to 60 here. pictures and maxPictures stay
          // nullable because Learn derives their defaults from saveAs.
          return Learn(guids, selection, phases, filter, gridBox, sections, maxParts, timeBudgetSeconds,
            save ?? true, saveAs, part, replace, maxFindings ?? 60,
            pictures, maxPictures);
        }
        // Every other action returns a DTO without images, wrapped so that both branches share one
        // result type.
        return new ImageToolResult(ExecuteLogic(act, library, part, compareWith, compareWithPart, kind, primaryProfile,
          secondaryProfile, primary, secondary, primaryRole, secondaryRole, role, spanMm, family, jointType,
          saveAs, replace,
          guids, selection, phases, filter, gridBox, sections, maxChars, maxParts, timeBudgetSeconds));
      });
    }

    // Every action but learn: the arguments that do not fit the action are refused,
    // then the action is answered from the model's profile or a library profile.
    private DesignProfileResultDto ExecuteLogic(string act, string library, string part, string compareWith,
        string compareWithPart, string kind, string primaryProfile, string secondaryProfile, string primary,
        string secondary, string primaryRole, string secondaryRole, string role, double? spanMm, string family,
        string jointType, string saveAs, bool replace, IReadOnlyList<string> guids, bool selection,
        IReadOnlyList<int> phases, string filter, LearnGridBoxDto gridBox, IReadOnlyList<string> sections,
        int maxChars, int? maxParts, int? timeBudgetSeconds) {
      // Names are validated before any combination is checked, so a malformed library or part is
      // refused even by an action that does not use it.
      string lib = library == null ? null : DesignProfileStore.ValidateLibraryName(library, "library");
      string libPart = part == null ? null : DesignProfileLibrary.ValidatePartName(part, "part");
      // A part alone has no library to belong to. compareWith and its part are checked on the next
      // line in the same way.
      if (libPart != null && lib == null)
        throw new ArgumentException("part needs library (the library learned in parts).");
      if (compareWithPart != null && compareWith == null)
        throw new ArgumentException("compareWithPart needs compareWith.");
      // saveAs is refused here for every action but merge; learn never reaches this method.
      if (act != "merge" && saveAs != null)
        throw new ArgumentException("saveAs is for action=merge and action=learn only.");
      // Only check reads parts, so the scope arguments are refused for get, list, suggest, compare
      // and merge.
      if (act != "check" && (phases != null || filter != null || gridBox != null))
        throw new ArgumentException("phases, filter and gridBox choose the parts action=check (or learn) reads; " +
          "they do not apply to action=" + act + ".");
      (string primary, string secondary)? targetPair = DesignLearnValidation.TargetJoint(primary, secondary, act, kind);
      // Example: library stadium_x with part north_stand gives 'stadium_x/north_stand', which
      // LoadLibraryProfile splits again at the first slash. Without part it is 'stadium_x', and
      // without library it is null, meaning the open model's profile.
      string libraryRef = lib == null ? null : libPart == null ? lib : lib + "/" + libPart;
      // list, get, suggest, check and merge are matched by name. compare is the default case,
      // since the action was already checked against Actions and learn never arrives here.
      switch (act) {
        case "list":
          return List();
        case "get": {
            // Without sections every section is eligible; named sections are checked against the
            // list of sections that get accepts.
            IReadOnlyList<string> wanted = sections == null
              ? null : DesignLearnValidation.Sections(sections, DesignProfileAdvisor.GetSections, "sections");
            // maxChars defaults to 40000 and must lie between 2000 and 400000, the range its
            // description gives.
            int limit = DesignLearnValidation.Range(maxChars, 40000, 2000, 400000, "maxChars");
            // A library reference is loaded as a LibraryProfile so that its Combined flag and part
            // names can be reported; otherwise the open model's profile is used.
            LibraryProfile entry = libraryRef == null ? null : LoadLibraryProfile(libraryRef);
            (DesignProfile profile, string source) = entry != null ? (entry.Profile, entry.Source) : LoadProfile(null);
            (JsonElement json, List<string> omitted, List<string> cut) =
              DesignProfileAdvisor.TrimNoted(profile, wanted?.ToList(), limit);
            // TrimNoted returns two lists: whole sections left out, and long lists cut inside
            // sections. Each produces its own sentence only when non-empty. The combined-parts
            // sentence appears only for a library read without part.
            string message = "The design profile of '" + profile.Model + "' learned " + profile.LearnedUtc + " from " +
              profile.PartsScanned + " part(s) (" + source + ")." +
              (entry != null && entry.Combined
                ? " Combined from the parts " + string.Join(", ", entry.Parts) +
                  ": medians and percentiles are approximations (see notes); read one with part."
                : string.Empty) +
              (omitted.Count > 0
                ? " Left out to stay under maxChars " + limit + ": " + string.Join(", ", omitted) +
                  "; ask for them with sections."
                : string.Empty) +
              DesignProfileAdvisor.ComponentsOmittedNote(profile, omitted, wanted) +
              (cut.Count > 0
                ? " Cut to stay under maxChars " + limit + " (the sections asked for are never left out): " +
                  string.Join("; ", cut) + "; raise maxChars to read it all."
                : string.Empty);
            // Notes carry the cut list only when something was cut. LibraryParts is set only when
            // the entry has at least one part, so single profiles and the model's own profile send
            // null.
            return new DesignProfileResultDto(true, "get", message, source, profile.Model, profile.LearnedUtc,
              json, omitted, Notes: cut.Count > 0 ? cut : null,
              LibraryParts: entry?.Parts is { Count: > 0 } ? entry.Parts : null);
          }
        // maxChars is range-checked here for every kind, though only the joint kind uses it.
        case "suggest":
          return Suggest(libraryRef, kind, primaryProfile, secondaryProfile, primaryRole, secondaryRole, role, spanMm,
            family, jointType, targetPair, DesignLearnValidation.Range(maxChars, 40000, 2000, 400000, "maxChars"));
        case "check": {
            // The scope is built as in Learn, from whichever of guids, selection, phases, filter
            // and gridBox were given.
            var scope = LearnScopeArguments.FromTool(
              guids == null ? null : ModelEditValidation.NormalizeGuidsOrSelection(guids, settings.MaxParts),
              selection, phases, filter, gridBox);
            // maxParts defaults to settings.MaxParts and can never exceed it; timeBudgetSeconds
            // defaults to the setting and is capped at 1800.
            int partLimit = DesignLearnValidation.Range(maxParts, settings.MaxParts, 1, settings.MaxParts, "maxParts");
            int seconds = DesignLearnValidation.Range(timeBudgetSeconds, settings.TimeBudgetSeconds, 1, 1800,
              "timeBudgetSeconds");
            (DesignProfile reference, string source) = LoadProfile(libraryRef);
            // The reference is loaded before the model is read, so a missing profile fails before
            // any scan starts.
            return Check(reference, source, scope, partLimit, seconds);
          }
        // Merge takes the bare library name and the raw saveAs, which it validates itself.
        case "merge":
          return Merge(lib, saveAs, replace);
        default: {
            // compare
            if (compareWith == null)
              throw new ArgumentException("compare needs compareWith (a library profile name); the first profile is " +
                "`library`, or the open model's when omitted.");
            // compareWith and its part pass the same validation as library and part before either
            // profile is loaded.
            string other = DesignProfileStore.ValidateLibraryName(compareWith, "compareWith");
            string otherPart = compareWithPart == null
              ? null : DesignProfileLibrary.ValidatePartName(compareWithPart, "compareWithPart");
            string otherRef = otherPart == null ? other : other + "/" + otherPart;
            (DesignProfile first, string firstSource) = LoadProfile(libraryRef);
            (DesignProfile second, string secondSource) = LoadProfile(otherRef);
            // The first side is labelled by its library reference or, for the open model, by the
            // model name recorded in its profile.
            string firstName = libraryRef ?? first.Model;
            List<ProfileDifferenceDto> differences = DesignProfileAdvisor.Compare(first, second, firstName, otherRef);
            string message = differences.Count == 0
              ? "No differences found between " + firstName + " and " + otherRef + " in the sections both hold."
              : differences.Count + " difference(s) between " + firstName + " (" + firstSource + ") and " +
                otherRef + " (" + secondSource + ").";
            // Only the differences are returned; the positional nulls leave every slot between the
            // learned time and the differences empty.
            return new DesignProfileResultDto(true, "compare", message, firstSource, first.Model, first.LearnedUtc,
              null, null, null, null, null, null, null, null, null, differences);
          }
      }
    }

    // M15C "learn": scan the open model (WHOLE, one of guids, selection, phases, filter or gridBox), keep the
    // profile in the memory folder (save=true, the default) and/or the
    // office library under saveAs, answer the compact summary, and, with
    // pictures (default: true when saveAs is given), an overview and example joints as
    // PNGs saved beside the profile and returned
    // with the answer. Only learn and check read the model; neither changes
    // it. maxParts is refused, not truncated, because half a model
    // teaches half a lesson.
    private ImageToolResult Learn(
        IReadOnlyList<string> guids, bool selection, IReadOnlyList<int> phases, string filter,
        LearnGridBoxDto gridBox, IReadOnlyList<string> sections, int? maxParts, int? timeBudgetSeconds,
        bool save, string saveAs, string part, bool replace, int maxFindings, bool? pictures, int? maxPictures) {
      // The scope, named book here, uses the same builder as check, with guids normalized against
      // settings.MaxParts first.
      var book = LearnScopeArguments.FromTool(guids == null ? null : ModelEditValidation.NormalizeGuidsOrSelection(guids, settings.MaxParts),
        selection, phases, filter, gridBox);
      string name = saveAs == null ? null : DesignProfileStore.ValidateLibraryName(saveAs, "saveAs");
      string partName = part == null ? null : DesignProfileLibrary.ValidatePartName(part, "part");
      // A library part is stored under its library name, so part without saveAs is refused before
      // anything else happens.
      if (partName != null && name == null)
        throw new ArgumentException("part needs saveAs (the library the part belongs to), e.g. saveAs: \"stadium_x\", " +
          "part: \"north_stand\". Nothing was learned.");
      // The save target is checked before the scan, so an existing name without replace is refused
      // without reading the model.
      if (name != null)
        DesignProfileLibrary.CheckSave(MemoryPaths.Library, name, partName, replace, "Nothing was learned.");
      // Example: saveAs given and pictures omitted draws pictures; pictures=false never draws;
      // with neither given, nothing is drawn.
      bool wantPictures = pictures ?? (name != null);
      // maxPictures is refused when no pictures will be drawn, rather than being silently ignored.
      if (maxPictures != null && !wantPictures)
        throw new ArgumentException("maxPictures needs pictures=true (pictures are drawn by default only with saveAs). " +
          "Nothing was learned.");
      // maxPictures defaults to 12 within 1 to 30. The job exists only when pictures are wanted,
      // and it travels inside the request to the scan.
      var pictureJob = wantPictures
        ? new LearnPictureJob(DesignLearnValidation.Range(maxPictures, 12, 1, 30, "maxPictures")) : null;
      // Every numeric argument is defaulted and range-checked here, so a bad value stops the call
      // before the model is read. maxParts goes up to settings.MaxParts, timeBudgetSeconds to
      // 1800, and maxFindings from 1 to 500.
      var request = new LearnDesignRequest(book,
        DesignLearnValidation.Sections(sections, DesignProfileBuilder.AllSections, "sections"),
        DesignLearnValidation.Range(maxParts, settings.MaxParts, 1, settings.MaxParts, "maxParts"),
        DesignLearnValidation.Range(timeBudgetSeconds, settings.TimeBudgetSeconds, 1, 1800, "timeBudgetSeconds"),
        save, name, replace, DesignLearnValidation.Range(maxFindings, 60, 1, 500, "maxFindings"),
        partName, ToolProgress.Percent, settings, pictureJob);
      // With neither save nor a library name, no file is written and only the returned summary
      // remains, so the call is logged.
      if (!request.Save && request.LibraryName == null)
        logger.LogInformation("obdedor_design_profile learn: save=false and no library name; the profile is returned only as " +
          "its summary.");
      // The model scan runs through the detailer's document bridge (TeklaModelService.Execute).
      var result = ExecuteLearn(request);
      if (pictureJob == null) {
        // No pictures this run, so any picture files a previous run of this model left are
        // stale: remove them, so the folder's pictures always match the latest learn.
        LearnPictures.ClearFor(new[] { result.ProfileFile, result.LibraryFile });
        // Without pictures the plain result is returned with no images.
        return new ImageToolResult(result);
      }
      // Finish draws the pictures after the scan, reporting progress. It returns the answer and
      // hands the drawn pictures back through the out list; it receives the same count of three
      // that limits the returned images below.
      LearnDesignResultDto answer = LearnPictures.Finish(result, pictureJob, 3, ToolProgress.Percent,
        out List<DrawnPicture> drawn);
      // Each returned image is captioned with its plan's title and caption joined by '. '. Further
      // drawn pictures are not sent with the answer.
      var images = drawn.Take(3).Select(d => ToolImages.FromPng(d.Png, d.Plan.Title + ". " + d.Plan.Caption))
        .ToList();
      return new ImageToolResult(answer, images);
    }

    // action=merge: combine the parts of one library (<name>/a, <name>/b, ...,
    // one part per learn with saveAs and part, each still saved on its own) into
    // ONE library profile under saveAs. Counts are summed across the parts;
    // medians and percentiles are approximations. The parts themselves are never removed.
    private DesignProfileResultDto Merge(string lib, string saveAs, bool replace) {
      // Both names are required; a part argument plays no role in merge.
      if (lib == null || saveAs == null)
        throw new ArgumentException(
          "merge needs library (a library learned in parts) and saveAs (the new library name for the combined profile).");
      string name = DesignProfileStore.ValidateLibraryName(saveAs, "saveAs");
      // Writing the combined copy under the same name would land on the library it is read from,
      // so the two names must differ.
      if (name == lib)
        throw new ArgumentException(
          "saveAs must differ from library: the combined copy is a separate, single library profile.");
      // Loading with no part yields the combined view of a library learned in parts; for a single
      // profile Combined is false and the merge is refused.
      LibraryProfile entry = DesignProfileLibrary.Load(MemoryPaths.Library, lib, null);
      if (!entry.Combined)
        throw new ArgumentException("The library entry '" + lib +
          "' is a single profile, not a set of parts; there is nothing to combine.");
      // CheckSave runs before Save, so an existing saveAs without replace fails with nothing
      // written.
      DesignProfileLibrary.CheckSave(MemoryPaths.Library, name, null, replace, "Nothing was written.");
      // The saved profile is the combined one just loaded; the part files stay where they are.
      string file = DesignProfileLibrary.Save(MemoryPaths.Library, name, null, entry.Profile);
      logger.LogInformation("obdedor_design_profile merge: {Library} ({Parts}) -> {Path}.",
        lib, string.Join(", ", entry.Parts), file);
      // Notes pass through only when the combined load produced any.
      return new DesignProfileResultDto(Success: true, Action: "merge",
        Message: "Combined the " + entry.Parts.Count + " part(s) of '" + lib + "' (" + string.Join(", ", entry.Parts) +
          "; " + entry.Profile.PartsScanned + " parts scanned in all) into the single " +
          "library profile '" + name + "' (" + file + "). It is a frozen copy: parts learned into '" + lib +
          "' later do not change it. Counts are summed; medians and percentiles are approximations (see the " +
          "profile's notes).",
        Source: entry.Source, Model: entry.Profile.Model, LearnedUtc: entry.Profile.LearnedUtc,
        Notes: entry.Notes.Count > 0 ? entry.Notes : null, LibraryParts: entry.Parts, WrittenFile: file);
    }

    /// <summary>
    /// Lists the office library and, when the open model can be read, the state of its own profile:
    /// saved, held unsaved in memory, or none.
    /// </summary>
    private DesignProfileResultDto List() {
      // The library is read outside the try, so a failure there propagates, while the model lookup
      // below only degrades to a warning.
      var library = DesignProfileLibrary.List(MemoryPaths.Library);
      ModelProfileInfoDto modelProfile = null;
      string unsavedNote = null;
      var warnings = new List<string>();
      try {
        (string model, string guid) = ExecuteIdentity();
        string file = MemoryPaths.DesignProfileFile(model, guid);
        DesignProfile profile = DesignProfileStore.Load(file);
        // Exists tells whether a saved profile file was loaded; without one, the remaining fields
        // are null.
        modelProfile = new ModelProfileInfoDto(DesignLearnOperations.StripDb1(model), file, profile != null,
          profile?.LearnedUtc, profile?.PartsScanned, profile?.Scope,
          profile?.Summary);
        // M19BF: an unsaved learn (save=false) holds the profile in this server's memory
        // (UnsavedProfiles); name it, so the hint does not claim there is no profile when
        // there is one that simply has not been saved.
        (string learnedUtc, int parts)? unsaved = UnsavedProfiles.Info(file);
        if (unsaved.HasValue) {
          // When the saved and unsaved learned timestamps compare equal, the unsaved one counts as
          // newest; with no saved profile, it is newest by default.
          bool unsavedIsNewest = profile == null ||
            string.CompareOrdinal(unsaved.Value.learnedUtc, profile.LearnedUtc) >= 0;
          unsavedNote = "An unsaved learn of it (save=false, " + unsaved.Value.learnedUtc + ", " +
            unsaved.Value.parts + " part(s)) is held in this server's memory" +
            (unsavedIsNewest ? "; get, suggest and check answer from it. "
              : "; the saved profile is newer and is the one answered from. ");
          // The same sentence, trimmed, is also kept as a warning note.
          warnings.Add(unsavedNote.Trim());
        }
      } catch (Exception ex) when (ex is not ArgumentException) {
        // ArgumentExceptions pass out of List. Any other failure while reading the model only adds
        // this warning, and the library is still answered.
        warnings.Add("The open model could not be read (" + ex.Message + "), so only the library is listed.");
      }
      // The hint is built from three pieces: the model's profile state (empty when the model could
      // not be read), the unsaved note if any, and the library summary followed by its per-entry
      // lines.
      string hint = (modelProfile == null
        ? string.Empty
        : (modelProfile.Exists
          ? "'" + modelProfile.Model + "' has a design profile learned " + modelProfile.LearnedUtc +
            " from " + modelProfile.PartsScanned + " part(s). "
          : (unsavedNote != null
            ? "'" + modelProfile.Model + "' has no saved design profile. "
            : "'" + modelProfile.Model + "' has no design profile yet; learn it with " +
              "obdedor_design_profile(action=learn). ")))
        + (unsavedNote ?? string.Empty)
        + (library.Count == 0
          ? "The office library (" + MemoryPaths.Library + ") is empty; add to it with obdedor_design_profile " +
            "action=learn with saveAs."
          : library.Count + " library profile(s)" +
            (library.Any(e => e.Parts != null)
              ? ", " + library.Count(e => e.Parts != null) + " of them learned in parts (read combined, or one " +
                "part with part)."
              : library.Count == 0 ? string.Empty : ".")) + LibraryLines(library);
      return new DesignProfileResultDto(Success: true, Action: "list", Message: hint, Library: library,
        ModelProfile: modelProfile, Notes: warnings);
    }

    // The library, one line each (M16-P1), at most 25.
    internal static string LibraryLines(IReadOnlyList<LibraryEntry> library) {
      // An empty library adds nothing here; the caller's hint already says it is empty.
      if (library.Count == 0) return string.Empty;
      // For each entry the line gives the model name or 'unknown', and the first ten characters of
      // LearnedUtc when it is at least that long. It adds the scanned part count or '?', plus the
      // part and picture counts only when they are above zero. An unreadable entry shows its error
      // instead.
      var lines = library.Take(25).Select(e =>
        " " + e.Name + ": " + (e.Error == null
          ? "from model '" + (string.IsNullOrEmpty(e.Model) ? "unknown" : e.Model) + "', learned " +
            (e.LearnedUtc != null && e.LearnedUtc.Length >= 10 ? e.LearnedUtc.Substring(0, 10) : "unknown") + ", " +
            (e.PartsScanned == null ? "?" : e.PartsScanned.Value.ToString(CultureInfo.InvariantCulture)) +
            " part(s)" + (e.Parts != null && e.Parts.Count > 0 ? ", " + e.Parts.Count + " part(s) of the library" : string.Empty) +
            (e.Pictures > 0 ? ", " + e.Pictures + " picture(s)" : string.Empty)
          : "cannot be read (" + e.Error + ")") + ";");
      // Example: 30 entries give 25 lines followed by ' ... and 5 more (see library).'
      return " Library: " + string.Join(string.Empty, lines) + (library.Count > 25
        ? " ... and " + (library.Count - 25) + " more (see library)."
        : string.Empty);
    }

    // action=suggest kind=connection/profile/bolts/joint/assembly (M16-P2):
    // the profile (the model's own ('.../<model>/design-profile.json') or a
    // library profile) holds FACTS; these compute the answer from them at
    // request time, so the answer cannot disagree with the reference.
    private DesignProfileResultDto Suggest(string lib, string kind, string primaryProfile,
        string secondaryProfile, string primaryRole, string secondaryRole, string role,
        double? spanMm, string family, string jointType = null, (string primary, string secondary)? targetPair = null, int maxChars = 40000) {
      // kind is normalized like action, so 'Joint' and ' joint ' are the same.
      string k = (kind ?? string.Empty).Trim().ToLowerInvariant();
      if (!Kinds.Contains(k))
        throw new ArgumentException("suggest needs kind: connection, profile, bolts, joint or assembly.");
      switch (k) {
        case "joint": {
            // Either a primary profile or a target pair is required; a secondary profile alone is
            // not enough.
            if (string.IsNullOrWhiteSpace(primaryProfile) && !targetPair.HasValue)
              throw new ArgumentException(
                "suggest kind=joint needs primaryProfile (e.g. HEB300), and secondaryProfile for a member joint " +
                "(omit it for a column base or top); or primary and secondary, the target joint's members, whose " +
                "profiles are then read from the model.");
            // Both roles go through the joint role check, which also admits the truss roles,
            // purlin, rafter and plan brace the description names.
            primaryRole = DesignLearnValidation.JointRole(primaryRole, "primaryRole");
            secondaryRole = DesignLearnValidation.JointRole(secondaryRole, "secondaryRole");
            (DesignProfile modelProfile, string modelSource) = LoadProfile(lib);
            // When the profile holds no joint recipes, this call runs first with the given primary
            // profile (or an empty one) and no joint type, roles or target, and its result is
            // dropped. It runs before the target joint is read from the model.
            if (modelProfile.JointRecipes == null)
              JointRecipeAdvisor.SuggestJoint(modelProfile, primaryProfile ?? string.Empty, secondaryProfile,
                null, null, null, null, false);
            RebuildTarget target = null;
            // With a target pair, the members are read from the model now; this is the only model
            // read suggest makes beyond loading the model's profile.
            if (targetPair.HasValue) {
              target = ExecuteRebuildTarget(targetPair.Value.primary, targetPair.Value.secondary);
              // Profiles not given are read from the target joint's members.
              if (string.IsNullOrWhiteSpace(primaryProfile)) {
                // Neither profile was given, so both sides come from the target's members.
                primaryProfile = target.PrimaryProfile;
                secondaryProfile = target.SecondaryProfile;
              } else if (string.IsNullOrWhiteSpace(secondaryProfile)) {
                // Only primaryProfile was given, so it is matched against the target's members. If
                // it has the same section shape as the target's primary, the secondary is the
                // target's secondary. Otherwise the given profile is taken as the secondary's and
                // the target's primary fills the other side. Example: target HEB300/IPE300 with
                // primaryProfile IPE300 gives primaryProfile HEB300 and secondaryProfile IPE300.
                if (SectionShape.Same(primaryProfile, target.PrimaryProfile)) {
                  secondaryProfile = target.SecondaryProfile;
                } else {
                  secondaryProfile = primaryProfile;
                  primaryProfile = target.PrimaryProfile;
                }
              }
            }
            (JointSuggestionDto suggestion, string header) = JointRecipeAdvisor.SuggestJoint(modelProfile,
              primaryProfile.Trim(), secondaryProfile?.Trim(),
              string.IsNullOrWhiteSpace(jointType) ? null : jointType.Trim(),
              primaryRole, secondaryRole, target, lib == null);
            // Notes from reading the target are appended to the header so that they reach the
            // caller.
            if (target != null && target.Notes is { Count: > 0 })
              header += " " + string.Join(" ", target.Notes);
            (suggestion, string trimmed) = DesignLearnValidation.TrimJointSuggestion(suggestion, maxChars);
            // The suggestion has been shortened to fit maxChars, and the text returned with it is
            // appended to the header.
            return new DesignProfileResultDto(Success: true, Action: "suggest", Message: header + trimmed,
              Source: modelSource, Model: modelProfile.Model, LearnedUtc: modelProfile.LearnedUtc,
              Joint: suggestion);
          }
        case "assembly": {
            // M17: which standard element (office name, roles, fixing,
            // typical count) fits this main part.
            if (string.IsNullOrWhiteSpace(primaryProfile))
              throw new ArgumentException(
                "suggest kind=assembly needs primaryProfile (the main part's profile, e.g. HEB300) " +
                "and optionally role.");
            // For assembly, role goes through the general role check, not the joint role check
            // used by kind=profile.
            string asmRole = DesignLearnValidation.Role(role, "role");
            (DesignProfile profile, string source) = LoadProfile(lib);
            (AssemblySuggestionDto suggestion, string header) =
              JointRecipeAdvisor.SuggestAssembly(profile, asmRole, primaryProfile.Trim());
            return new DesignProfileResultDto(Success: true, Action: "suggest", Message: header,
              Source: source, Model: profile.Model, LearnedUtc: profile.LearnedUtc,
              AssemblySuggestion: suggestion);
          }
        case "connection":
          // connection needs both profiles; unlike joint, it has no fallback to a target pair.
          if (string.IsNullOrWhiteSpace(primaryProfile) || string.IsNullOrWhiteSpace(secondaryProfile))
            throw new ArgumentException(
              "suggest kind=connection needs primaryProfile and secondaryProfile (e.g. HEB300 and IPE300).");
          string pr = DesignLearnValidation.Role(primaryRole, "primaryRole");
          string sr = DesignLearnValidation.Role(secondaryRole, "secondaryRole");
          (DesignProfile profile0, string source0) = LoadProfile(lib);
          (LearnedConnectionSuggestionDto suggestion0, string header0) =
            DesignProfileAdvisor.SuggestConnection(profile0, primaryProfile.Trim(), secondaryProfile.Trim(), pr, sr);
          return new DesignProfileResultDto(Success: true, Action: "suggest", Message: header0,
            Source: source0, Model: profile0.Model, LearnedUtc: profile0.LearnedUtc,
            Connection: suggestion0);
        case "profile":
          // kind=profile validates role with the joint role list; when that check yields null, the
          // role is refused on the next line.
          string jointRole = DesignLearnValidation.JointRole(role, "role");
          if (jointRole == null)
            throw new ArgumentException("suggest kind=profile needs role (column, beam, brace, ...).");
          // The pattern accepts any span above 0 up to 200000 mm, and a null span fails it too. So
          // 0, -5, 250000 and a missing span are all refused.
          if (spanMm is not (> 0 and <= 200000))
            throw new ArgumentException("suggest kind=profile needs spanMm, the member length in mm (1-200000).");
          (DesignProfile profile1, string source1) = LoadProfile(lib);
          (ProfileSuggestionDto suggestion1, string header1) =
            DesignProfileAdvisor.SuggestProfile(profile1, jointRole, spanMm.Value,
              string.IsNullOrWhiteSpace(family) ? null : family.Trim());
          return new DesignProfileResultDto(Success: true, Action: "suggest", Message: header1,
            Source: source1, Model: profile1.Model, LearnedUtc: profile1.LearnedUtc,
            ProfileSuggestion: suggestion1);
        // Bolts need no argument beyond the optional library; the suggestion comes from the
        // reference's bolt data alone.
        default: {
            // bolts
            (DesignProfile profile2, string source2) = LoadProfile(lib);
            (BoltSuggestionDto suggestion2, string header2) = DesignProfileAdvisor.SuggestBolts(profile2);
            return new DesignProfileResultDto(Success: true, Action: "suggest", Message: header2,
              Source: source2, Model: profile2.Model, LearnedUtc: profile2.LearnedUtc,
              Bolts: suggestion2);
          }
      }
    }

    // action=check: read the open model (all of it, or one of guids,
    // selection=true, phases, filter, gridBox, up to maxParts parts; the whole
    // scan bounded by seconds), and compare it against the profile (the
    // model's own, or a library profile). Only findings; nothing is changed.
    // "check whether this model matches profile X" without an import to the memory.
    private DesignProfileResultDto Check(DesignProfile reference, string source, LearnScope checkScope,
        int maxParts, int seconds) {
      var jointRecipesSection = reference.JointRecipes;
      // Joints are scanned only when the reference holds at least one joint recipe; otherwise
      // there is nothing to compare them against.
      bool joints = jointRecipesSection?.Recipes is { Count: > 0 };
      // The second read flag is set when joints are scanned or when the reference's Bolts section
      // holds anchor rods.
      bool boltRecipes = joints || reference.Bolts?.AnchorRods != null;
      // The read is bounded by maxParts and seconds; the limits on joints per group and on joints
      // in all come from settings.
      DesignLearnOperations.ReadResult read = ExecuteCheckRead(checkScope, maxParts, seconds, joints,
        boltRecipes, settings.JointsPerGroup, settings.JointsMax);
      // Progress moves to 93 percent once the model read has returned; the comparison that follows
      // uses only the read input and the reference.
      ToolProgress.Percent(93, joints
        ? "comparing parts, bolts and joints with the reference"
        : "comparing with the reference");
      (List<ConsistencyFinding> findings, Dictionary<string, int> counts, List<string> notes) =
        DesignProfileAdvisor.Check(reference, read.Input,
          source.StartsWith("library ", StringComparison.Ordinal) ? source.Substring(8) : null);
      // Notes from the read follow the advisor's own notes.
      notes.AddRange(read.Notes);
      // A scoped joint check adds a caution, because members outside the scope are not read.
      if (joints && checkScope.IsScoped)
        notes.Add("Only the scope's parts were read: a member end at a member OUTSIDE the scope looks free " +
          "here, and a joint to it unconnected.");
      // A read that ran out of time is flagged as incomplete. The note names the section that was
      // cut (or 'before') and the sections not read at all.
      if (read.TruncatedSection != null || read.Skipped.Count > 0)
        notes.Add("INCOMPLETE: the time ran out (" + (read.TruncatedSection ?? "before") +
          (read.Skipped.Count > 0 ? "; not read: " + string.Join(", ", read.Skipped) : string.Empty) + ").");
      // total adds up the finding counts of all kinds; zero gives the 'everything they use'
      // sentence.
      int total = counts.Values.Sum();
      string scope = checkScope.IsScoped ? checkScope.Describe() : "the open model";
      // The joint count appears only when the read produced a joint scan.
      string jointsSentence = read.Input.JointScan is { } chk ? (", " + chk.JointsFound + " joint(s)") : string.Empty;
      string message = "Checked " + read.Input.Parts.Count + " part(s), " + read.Input.Bolts.Count +
        " bolt group(s)" + jointsSentence + " and " + read.Input.Components.Count + " component(s) of " + scope +
        " against the design profile of '" + reference.Model + "' (" + source + "): " + (total == 0
          ? "everything they use, the reference used too."
          : total + " review prompt(s): things the reference never used" +
            (joints ? " or joints it made differently" : string.Empty) + ". These are " +
            "questions, not errors.") + " Nothing was changed.";
      return new DesignProfileResultDto(Success: true, Action: "check", Message: message,
        Source: source, Model: reference.Model, LearnedUtc: reference.LearnedUtc, Findings: findings,
        FindingCounts: counts, Notes: notes);
    }

    /// <summary>
    /// A library reference takes precedence. Without one, the open model's profile is loaded, which
    /// reads the model's identity through the bridge.
    /// </summary>
    private (DesignProfile profile, string source) LoadProfile(string library) {
      if (library != null) { LibraryProfile entry = LoadLibraryProfile(library); return (entry.Profile, entry.Source); }
      return LoadModelProfile();
    }

    // The open model's design profile (CS5-P1).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private (DesignProfile profile, string source) LoadModelProfile() {
      (string model, string guid) = ExecuteIdentity();
      // The profile file is located from the model name and GUID.
      string file = MemoryPaths.DesignProfileFile(model, guid);
      // Newest chooses between the saved file and an unsaved learn held in memory, and reports
      // which one won. With neither, the call is refused with a hint to learn first or to name a
      // library.
      var profile = UnsavedProfiles.Newest(file, DesignProfileStore.Load(file), out bool unsavedIsNewest)
        ?? throw new ArgumentException("The open model '" + DesignLearnOperations.StripDb1(model) +
          "' has no design profile yet (" + file + "). Learn it first with obdedor_design_profile(action=learn), or " +
          "name a library profile with library (action=list shows them).");
      // The source string tells the caller when the answer rests on an unsaved learn that a server
      // restart loses.
      return (profile, unsavedIsNewest ? "the open model's last learn, NOT saved (save=false: held in this " +
        "server's memory until it restarts; learn again with save=true to keep it)" : "the open model's profile");
    }

    // One library profile, or one part of one ('name/part');
    // a library learned in parts without a part answers COMBINED (DesignProfileLibrary).
    private static LibraryProfile LoadLibraryProfile(string libraryRef) {
      // The reference is split at the first slash: the text before it is the library and the text
      // after it is the part.
      int slash = libraryRef.IndexOf('/');
      return slash < 0
        ? DesignProfileLibrary.Load(MemoryPaths.Library, libraryRef, null)
        : DesignProfileLibrary.Load(MemoryPaths.Library, libraryRef.Substring(0, slash),
          libraryRef.Substring(slash + 1));
    }

    // The model reads run through the detailer's document bridge (TeklaModelService.Execute).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private LearnDesignResultDto ExecuteLearn(LearnDesignRequest request) {
      // The request carries everything Learn needs, including the save targets and the picture
      // job, into this single bridge call.
      return modelService.Execute("obdedor_design_profile.learn",
        model => DesignLearnOperations.Learn(model, request, logger));
    }

    /// <summary>
    /// Not inlined, so each bridge wrapper stays a separate method on the stack; this one reads the
    /// target joint's two members for suggest joint.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private RebuildTarget ExecuteRebuildTarget(string primary, string secondary) {
      return modelService.Execute(ToolName,
        model => JointRebuildTargetReader.Read(model, primary, secondary, logger));
    }

    /// <summary>
    /// Not inlined; returns the model name and GUID that locate the model's profile file, for List
    /// and LoadModelProfile.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private (string modelName, string guid) ExecuteIdentity() {
      return modelService.Execute(ToolName, model => DesignLearnOperations.Identity(model));
    }

    /// <summary>
    /// Not inlined; passes the check scope and limits into the bridge, reports progress through
    /// ToolProgress.Percent and packs the joint limits into JointScanOptions.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private DesignLearnOperations.ReadResult ExecuteCheckRead(LearnScope scope, int maxParts,
        int seconds, bool joints, bool welds, int jointsPerGroup, int jointsMax) {
      return modelService.Execute(ToolName,
        model => DesignLearnOperations.ReadForCheck(model, scope, maxParts, seconds,
          joints, welds, new JointScanOptions(jointsPerGroup, jointsMax), ToolProgress.Percent, logger));
    }
  }
}
