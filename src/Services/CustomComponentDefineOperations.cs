/*
 * Defines a new custom connection from a primary part, its secondary parts and a set of detail
 * objects by running a macro, then checks the model for the result. Plan validates the request,
 * resolves the objects from the joint, an id list or the Tekla selection, and returns a DefinePlan
 * holding a dry-run result plus id/GUID references. Run takes that plan and a prepared macro,
 * re-checks the name, runs the macro and reads its result and log files. Verify then uses the plan
 * and Run's outcome to find the new instance, compare it with the plan, optionally export a .uel,
 * and return the dry-run result updated with what was found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using Tekla.Structures;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;

namespace TeklaMcpServer.Services;

public static class CustomComponentDefineOperations
{
    /// <summary>
    /// Time budget handed to JointObjectCollector when the objects come from the joint
    /// (fromJoint=true).
    /// </summary>
    private static readonly TimeSpan CollectBudget = TimeSpan.FromSeconds(20);
    public const double NearDetail = 300;
    public const double NearCut = 500;
    
    /// <summary>
    /// The planning runs as the callback of GlobalPlane.Run, and its DefinePlan or validation
    /// exception passes straight back to the caller.
    /// </summary>
    public static DefinePlan Plan(Model model, DefineInput input) =>
        GlobalPlane.Run(model, () => PlanInGlobalPlane(model, input));
    
    private static DefinePlan PlanInGlobalPlane(Model model, DefineInput input)
    {
        // A null option value stops the plan at once, because the define macro is written into one
        // of these folders.
        string macroDirectory = MacroOperations.ReadMacroDirectoryOption(model)
                                ?? throw new ModelEditValidationException(
                                    "Could not read the advanced option XS_MACRO_DIRECTORY, so the define macro has nowhere to go.");
        // The option may name several folders; if the list is empty once WithoutLeadingMissing has
        // dropped missing folders, the request is rejected as having no folder to use.
        if (MacroCatalog.WithoutLeadingMissing(MacroCatalog.SplitDirectories(macroDirectory), out _).Count == 0)
        {
            throw new ModelEditValidationException(
                "None of the XS_MACRO_DIRECTORY folders exists, so the define macro has nowhere to go.");
        }
        
        string modelName = CustomComponentOperations.ModelNameAndFolder(model).Name;
        // The name is checked here for the dry run and again in Run, since the catalog or dialog
        // folders can change between the two calls.
        RequireFreeName(model, input.Name, modelName);
        // The label "primary" and "secondaries[i]" below name the input field in error messages.
        Part primary = RequirePart(model, input.Primary, "primary");
        
        List<Part> secondaries = [];
        // Secondaries keep their input order, which Verify later compares one to one with the
        // instance's secondaries. The primary given again, or the same part twice, fails with the
        // index of the bad entry, e.g. "secondaries[1]".
        foreach (var (identifier, i) in input.Secondaries.Select((s, i) => (s, i)))
        {
            Part part = RequirePart(model, identifier, $"secondaries[{i.ToString(CultureInfo.InvariantCulture)}]");
            if (part.Identifier.ID == primary.Identifier.ID)
            {
                throw new ModelEditValidationException(
                    $"secondaries[{i.ToString(CultureInfo.InvariantCulture)}] is the primary itself; a member is either the main part or a secondary.");
            }
            
            if (secondaries.Any(s => s.Identifier.ID == part.Identifier.ID))
            {
                throw new ModelEditValidationException(
                    $"secondaries[{i.ToString(CultureInfo.InvariantCulture)}] (id {part.Identifier.ID.ToString(CultureInfo.InvariantCulture)}) is given twice.");
            }
            
            secondaries.Add(part);
        }
        
        // Member ids are used to keep the primary and secondaries out of the component's own
        // objects.
        HashSet<int> memberIds = [primary.Identifier.ID, .. secondaries.Select(s => s.Identifier.ID)];
        List<string> notInComponent = [];
        List<(ModelObject Object, string Role)> collected = [];
        
        string source;
        // Three sources: the joint collector, an explicit identifier list, or the current Tekla
        // selection when Objects is null. Member, duplicate and kind checks apply to the latter
        // two; the collector's kind becomes the role.
        if (input.FromJoint)
        {
            source = "fromJoint";
            collected.AddRange(new JointObjectCollector(model, CollectBudget)
                .Collect(primary, secondaries, false)
                .Select(c => (c.Object, c.Kind)));
        }
        else
        {
            source = input.Objects is null ? "selection" : "objects";
            // Every identifier must resolve, or the request fails with the resolver's issue text.
            // An empty Objects list also yields zero candidates and the "Nothing is selected"
            // error.
            List<(string Reference, ModelObject Object)> candidates = input.Objects is null
                ? SelectedObjects()
                : input.Objects.Select(id => (id,
                    ModelEditOperations.Resolve(model, id, out string issue)
                    ?? throw new ModelEditValidationException($"objects: '{id}': {issue}"))).ToList();
            
            if (candidates.Count == 0)
            {
                throw new ModelEditValidationException(
                    "Nothing is selected in Tekla. Select the plates, bolt groups, welds and cuts the component is made of, " +
                    "or pass objects, or fromJoint=true to collect them from the joint.");
            }
            
            // Members and repeats are only noted in notInComponent and skipped; an unsupported
            // kind fails the request. Example: objects ["40","40"] for a plate keeps id 40 once
            // and notes "'40': given twice".
            foreach ((string reference, ModelObject obj) in candidates)
            {
                if (memberIds.Contains(obj.Identifier.ID))
                {
                    notInComponent.Add(
                        $"id {obj.Identifier.ID.ToString(CultureInfo.InvariantCulture)}: a member of the joint (the wizard takes the members on their own pages)");
                    continue;
                }
                if (collected.Any(c => c.Object.Identifier.ID == obj.Identifier.ID))
                {
                    notInComponent.Add($"'{reference}': given twice");
                    continue;
                }
                if (KindOf(obj) is null)
                {
                    throw new ModelEditValidationException ($"objects: '{reference}' is a {obj.GetType().Name}; a custom component is made of parts, bolt groups, welds and cuts (fittings, cut planes, boolean cuts)" +
                                                            (obj is BaseComponent ? ". A component cannot be put into a new one by this tool." : "."));
                }
                collected.Add((obj, source == "selection" ? "selected" : "given"));
            }
        }
        
        // Reached when everything given was a member (or the joint gave nothing); an empty object
        // list is refused.
        if (collected.Count == 0)
        {
            throw new ModelEditValidationException(
                "No object is left besides the members, and the wizard's object page does not go on with an empty selection (live). " +
                "Give the plates, bolt groups, welds and cuts.");
        }
        // 300 objects is the upper bound; 301 fails.
        if (collected.Count > 300)
        {
            throw new ModelEditValidationException(
                $"{collected.Count.ToString(CultureInfo.InvariantCulture)} objects is more than the {300.ToString(CultureInfo.InvariantCulture)} this tool puts into one definition.");
        }
        
        // Objects already owned by a component are refused unless IncludeComponentObjects is set.
        // At most five are listed in the message, followed by ", ..." when there are more.
        if (!input.IncludeComponentObjects)
        {
            List<(ModelObject Object, BaseComponent Father)> inComponents =
                collected.Select(c => (c.Object, Father: FatherOf(c.Object)))
                    .Where(c => c.Father is not null)
                    .ToList();
            if (inComponents.Count > 0)
            {
                IEnumerable<string> sample = inComponents.Take(5).Select(c =>
                    $"id {c.Object.Identifier.ID.ToString(CultureInfo.InvariantCulture)} ({KindOf(c.Object)}) of component '{c.Father!.Name}' (id {c.Father.Identifier.ID.ToString(CultureInfo.InvariantCulture)})");
                throw new ModelEditValidationException(
                    $"{inComponents.Count.ToString(CultureInfo.InvariantCulture)} of the objects already belong to a component: {string.Join("; ", sample)}" +
                    (inComponents.Count > 5 ? ", ..." : string.Empty) +
                    ". A component made by Tekla is reused with obdedor_save_connection fromComponent=<its id> and obdedor_apply_connection; " +
                    "pass includeComponentObjects=true only to take its objects into a new definition anyway (not verified live).");
            }
        }
        
        using SummaryContext? summaries = SummaryContext.Begin(model, 200);
        // Rows are built inside the summary context opened above. The role is "selected", "given"
        // or the collector's kind.
        List<DefineObjectDto> rows = collected.Select(c => ObjectRow(c.Object, c.Role)).ToList();
        DefineMemberDto primaryRow = MemberRow(primary, "primary");
        List<DefineMemberDto> secondaryRows =
            secondaries.Select((s, i) => MemberRow(s, $"secondary {(i + 1).ToString(CultureInfo.InvariantCulture)}")).ToList();
        // The warnings depend only on how many objects go into the definition.
        IReadOnlyList<string> warnings = CustomComponentDefineText.Warnings(rows.Count);
        
        // The dry-run result is always typed "connection"; Verify copies it with a with-expression
        // rather than building a new one.
        DefineCustomComponentResultDto prepared = new(Success: true, DryRun: true, input.Name, Type: "connection",
            primaryRow, secondaryRows, source, rows, notInComponent, warnings,
            CustomComponentDefineText.DryRunMessage(input.Name, modelName, primaryRow, secondaryRows, rows));
        // References keep the id and GUID, so that Verify can select the same objects again after
        // the macro has run.
        return new DefinePlan(prepared, macroDirectory, modelName, Ref(primary),
            secondaries.Select(Ref).ToList(), collected.Select(c => Ref(c.Object)).ToList());
    }
    
    private static void RequireFreeName(Model model, string name, string modelName)
    {
        // The name matches an entry when it equals its name or UI name, trimmed and ignoring case.
        // In the message, Number -1 is shown as a custom component.
        ModelCatalogEntry? existing = ModelComponentCatalogReader.Read().FirstOrDefault(e =>
            string.Equals(e.Name.Trim(), name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.UiName.Trim(), name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            throw new ModelEditValidationException(
                $"Model {modelName}'s component catalog already has '{existing.Name}' ({(existing.Number == -1 ? "a custom component" : "number " + existing.Number.ToString(CultureInfo.InvariantCulture))}). " +
                "The wizard does not define a name that exists (live: Finish goes back to its first page and nothing is defined): choose another name.");
        }
        
        // A .inp dialog file of that name in any custom dialog folder also counts as a taken name.
        string? taken = ComponentEditOperations.CustomDialogFolders(model)
            .FirstOrDefault(f => CustomComponentOperations.HasDialogFile(f, name));
        if (taken is not null)
        {
            throw new ModelEditValidationException(
                $"{Path.Combine(taken, CustomComponentFiles.SafeFileName(name) + ".inp")} exists (a dialog file of a component of that name), so the name is taken: choose another name.");
        }
    }
    
    /// <summary>
    /// The identifier must resolve and the object must be a Part; otherwise the message says what
    /// it is and, via "what", which input field was wrong.
    /// </summary>
    private static Part RequirePart(Model model, string identifier, string what)
    {
        ModelObject obj = ModelEditOperations.Resolve(model, identifier, out string issue)
                          ?? throw new ModelEditValidationException($"{what} '{identifier}': {issue}");
        return obj as Part ?? throw new ModelEditValidationException($"{what} '{identifier}' is {ModelEditOperations.NotAPart(obj)} (a beam, column or plate).");
    }
    
    /// <summary>
    /// Reads the current selection of the Tekla UI, skipping null entries and using each object's
    /// id as its reference.
    /// </summary>
    private static List<(string Reference, ModelObject Object)> SelectedObjects()
    {
        List<(string, ModelObject)> selected = [];
        ModelObjectEnumerator enumerator = new ModelObjectSelector().GetSelectedObjects();
        while (enumerator.MoveNext())
        {
            ModelObject? next = enumerator.Current;
            if (next is not null)
            {
                selected.Add((next.Identifier.ID.ToString(CultureInfo.InvariantCulture), next));
            }
            // The walk ends with an exception once more than 350 entries are gathered, so a very
            // large selection is not read to the end.
            if (selected.Count > 350)
            {
                throw new ModelEditValidationException(
                    $"More than {300.ToString(CultureInfo.InvariantCulture)} objects are selected; select only the joint's plates, bolt groups, welds and cuts.");
            }
        }
        return selected;
    }
    
    /// <summary>
    /// ContourPlate must come before Part because a contour plate is also a Part. A null result
    /// means the object cannot go into a custom component, and PlanInGlobalPlane rejects it.
    /// </summary>
    internal static string? KindOf(ModelObject obj) => obj switch
    {
        ContourPlate => "plate",
        Part => "part",
        BoltGroup => "bolt group",
        BaseWeld => "weld",
        Fitting => "fitting",
        CutPlane => "cut plane",
        BooleanPart => "boolean cut",
        _ => null
    };
    
    /// <summary>
    /// Any exception from reading the father component is treated as having no father.
    /// </summary>
    private static BaseComponent? FatherOf(ModelObject obj)
    {
        try
        {
            return obj.GetFatherComponent();
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// An empty GUID becomes an empty string, not the all-zero text.
    /// </summary>
    private static DefineObjectRef Ref(ModelObject obj) =>
        new(obj.Identifier.ID,
            obj.Identifier.GUID == Guid.Empty ? string.Empty : obj.Identifier.GUID.ToString());
    
    /// <summary>
    /// An object whose kind is unknown falls back to its .NET type name; jointRole records where
    /// the object came from.
    /// </summary>
    private static DefineObjectDto ObjectRow(ModelObject obj, string jointRole)
    {
        ObjectSummaryDto summary = ObjectSummaries.From(obj);
        return new DefineObjectDto(summary.Guid, summary.Id, KindOf(obj) ?? obj.GetType().Name, summary.ModelObjectType,
            summary.Profile, summary.Role, summary.At, jointRole);
    }
    
    /// <summary>
    /// "use" holds the member label, such as "primary" or "secondary 2".
    /// </summary>
    private static DefineMemberDto MemberRow(Part part, string use)
    {
        ObjectSummaryDto summary = ObjectSummaries.From(part);
        return new DefineMemberDto(use, summary.Guid, summary.Id, summary.ModelObjectType, summary.Profile, summary.Role, summary.At);
    }
    
    /// <summary>
    /// Refuses to start while another macro runs, re-checks that the name is still free, logs the
    /// change, runs the macro, and then reads result.txt and log.txt from the macro's result
    /// folder.
    /// </summary>
    public static DefineMacroOutcome Run(Model model, DefinePlan plan, PreparedDefineMacro macro, ILogger logger)
    {
        MacroGuard.ThrowIfMacroRunning();
        string modelName = CustomComponentOperations.ModelNameAndFolder(model).Name;
        RequireFreeName(model, plan.Result.Name, modelName);
        logger.LogInformation(
            "MUTATION define custom component {Name} in {Model}: {Objects} object(s), primary {Primary}, secondaries {Secondaries}; macro {Macro}.",
            plan.Result.Name, modelName, plan.Objects.Count, plan.Primary.Id, string.Join(",", plan.Secondaries.Select(s => s.Id)),
            macro.Path);
        
        RunMacroResultDto ran = MacroOperations.RunMacro(model, macro.Plan, logger);
        return new DefineMacroOutcome(ran, ReadResult(macro.ResultFolder), ReadLog(macro.ResultFolder));
    }
    
    /// <summary>
    /// A missing result.txt passes null to ParseResult; any read or parse exception gives an empty
    /// ordinal dictionary.
    /// </summary>
    private static Dictionary<string, string> ReadResult(string folder)
    {
        try
        {
            string path = Path.Combine(folder, "result.txt");
            return CustomComponentDefine.ParseResult(File.Exists(path) ? File.ReadAllText(path) : null);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
    
    /// <summary>
    /// Only the first 200 lines of log.txt are kept; a missing file or a failed read gives an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<string> ReadLog(string folder)
    {
        try
        {
            string path = Path.Combine(folder, "log.txt");
            return File.Exists(path) ? File.ReadAllLines(path).Take(200).ToList() : [];
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
    
    /// <summary>
    /// The outcome is only passed on to the message; success is judged from the catalog and the
    /// model as they are now.
    /// </summary>
    public static DefineCustomComponentResultDto Verify(Model model, DefinePlan plan, DefineMacroOutcome outcome,
        bool exportUel, ConnectionLibrarySettings settings, ILogger logger)
    {
        // Invalidated before any catalog read below, so those reads happen after the macro has
        // run.
        ModelComponentCatalog.Invalidate();
        string componentName = plan.Result.Name;
        CustomCatalogRead catalog = CustomComponentOperations.ReadCatalogItem(componentName);
        
        // First pass: each planned object is selected again by id, and its father component id (or
        // null) is recorded. Objects that no longer exist are noted and get a null father.
        Dictionary<int, BaseComponent> fathersById = new();
        List<string> notInNew = [];
        Dictionary<int, int?> fatherOf = new();
        foreach (DefineObjectRef expected in plan.Objects)
        {
            ModelObject? current = null;
            try
            {
                current = model.SelectModelObject(new Identifier(expected.Id));
            }
            catch
            {
                /* disappeared */
            }
            if (current is null)
            {
                notInNew.Add($"id {expected.Id.ToString(CultureInfo.InvariantCulture)}: no longer in the model");
                fatherOf[expected.Id] = null;
                continue;
            }
            
            BaseComponent? father = FatherOf(current);
            fatherOf[expected.Id] = father?.Identifier.ID;
            if (father is not null)
            {
                fathersById[father.Identifier.ID] = father;
            }
        }
        
        // The new component instance: the custom component of this name that holds most of the objects. Several
        // definitions can share a name; the count makes the right one win.
        Tekla.Structures.Model.BaseComponent? instance = fathersById.Values
            .Where(f => f.Number == -1 && string.Equals(f.Name?.Trim(), catalog.Name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => fatherOf.Values.Count(v => v == f.Identifier.ID))
            .FirstOrDefault();
        // Second pass: an object is flagged when its father is another component, or when it has
        // none (unless it was already noted as missing). With no instance found, objects that have
        // a father are not flagged.
        foreach (DefineObjectRef expected in plan.Objects)
        {
            if (fatherOf.TryGetValue(expected.Id, out int? fatherId) && fatherId.HasValue && instance is not null && fatherId != instance.Identifier.ID)
            {
                notInNew.Add($"id {expected.Id.ToString(CultureInfo.InvariantCulture)}: belongs to component id {fatherId.Value.ToString(CultureInfo.InvariantCulture)}, not the new instance");
            }
            else if (fatherOf.TryGetValue(expected.Id, out fatherId) && !fatherId.HasValue && !notInNew.Any(n => n.StartsWith("id " + expected.Id.ToString(CultureInfo.InvariantCulture) + ":", StringComparison.Ordinal)))
            {
                notInNew.Add($"id {expected.Id.ToString(CultureInfo.InvariantCulture)}: in no component");
            }
        }
        
        // Members are read only when the instance is a Connection; a failure is logged at debug
        // level and leaves the ids null, so matched stays false.
        int? instanceMemberPrimaryId = null;
        List<int>? instanceMemberSecondaryIds = null;
        Tekla.Structures.Model.Connection? connection = instance as Tekla.Structures.Model.Connection;
        if (connection is not null)
        {
            try
            {
                instanceMemberPrimaryId = connection.GetPrimaryObject()?.Identifier.ID;
                ArrayList? secondaries = connection.GetSecondaryObjects();
                instanceMemberSecondaryIds = secondaries?.OfType<ModelObject>().Select(o => o.Identifier.ID).ToList();
            }
            catch (Exception exception)
            {
                logger.LogDebug(exception, "Reading the members of the new instance {Id} failed.", instance.Identifier.ID);
            }
        }
        
        // A definition counts only when the catalog entry exists with type CONNECTION. Members
        // match only if the primary ids are equal and the secondaries are in the same order: plan
        // [11,12] against instance [12,11] does not match.
        bool defined = catalog.Found && catalog.CatalogType == "CONNECTION";
        bool matched = instanceMemberPrimaryId == plan.Primary.Id &&
                       instanceMemberSecondaryIds is not null &&
                       instanceMemberSecondaryIds.SequenceEqual(plan.Secondaries.Select(s => s.Id));
        // Success needs all four conditions: catalog entry, instance, every object in it, and
        // matching members.
        bool ok = defined && instance is not null && notInNew.Count == 0 && matched;
        
        string? uelFile = null;
        string? exportNote = null;
        // The export is tried only for a defined component. A validation failure adds a hint that
        // the definition is still in the model; other failures are logged as warnings. When
        // exportUel is set but nothing was defined, exportNote stays null.
        if (defined && exportUel)
        {
            try
            {
                ExportCustomComponentResultDto exported = CustomComponentOperations.Export(model, catalog.Name, settings, false, logger, false);
                uelFile = exported.Success ? exported.UelFile : null;
                exportNote = exported.Success ? null : exported.Message;
            }
            catch (ModelEditValidationException exception)
            {
                exportNote = exception.Message + " (the definition itself is in the model; export it with obdedor_custom_component action=export, overwrite=true)";
            }
            catch (Exception exception)
            {
                exportNote = "The .uel export failed: " + exception.Message;
                logger.LogWarning(exception, "Export of the new custom component {Name} failed.", catalog.Name);
            }
        }
        else if (!exportUel)
        {
            // Tells the caller how to write the .uel later when export was switched off.
            exportNote = "Not exported (exportUel=false); obdedor_custom_component action=export writes the .uel later.";
        }
        
        logger.LogInformation(
            "Define custom component {Name}: catalog {Found} {Type}, instance {Instance}, not in it {NotIn}, members match {Members}, uel {Uel}.",
            componentName, catalog.Found, catalog.CatalogType ?? "-", instance?.Identifier.ID.ToString(CultureInfo.InvariantCulture) ?? "-",
            notInNew.Count, matched, uelFile ?? "-");
        
        // The message is built from the same checks as ok, plus the macro's parsed result and any
        // export note.
        string message = CustomComponentDefineText.RunMessage(ok, catalog.Found, catalog.CatalogType, componentName, instance?.Identifier.ID, notInNew.Count, matched, outcome.Result, plan.Primary.Id, uelFile, exportNote);
        
        // The returned copy uses the catalog's own name when found. An empty instance GUID becomes
        // null, and NotInInstance is null when every object landed in the instance.
        return plan.Result with
        {
            Success = ok,
            DryRun = false,
            Name = catalog.Found ? catalog.Name : componentName,
            Message = message,
            CatalogType = catalog.CatalogType,
            InstanceId = instance?.Identifier.ID,
            InstanceGuid = instance?.Identifier.GUID == Guid.Empty ? null : instance?.Identifier.GUID.ToString(),
            InstancePrimaryId = instanceMemberPrimaryId,
            InstanceSecondaryIds = instanceMemberSecondaryIds,
            NotInInstance = notInNew.Count == 0 ? null : notInNew,
            UelFile = uelFile,
            ExportNote = exportNote
        };
    }
}
