using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The components attached to parts (connections, details, seams, plain components): listing
    /// them per part or over the whole model, inserting new ones, removing them by identifier or by
    /// name/number, and boolean cuts of parts with a cutter part.
    /// </summary>
    public static class ComponentOperations
    {
        /// <summary>
        /// Caps per object and for the whole listing; the summary text below repeats 200 and 2000
        /// and must stay in step.
        /// </summary>
        private const int MaxPerObject = 200;
        private const int MaxListed = 2000;

        /// <summary>The components on each given part (or the selection); a component given itself is its own entry.</summary>
        public static ListComponentsResultDto ListComponents(Model model, List<string>? guids, string? name) => GlobalPlane.Run(model, () =>
        {
            var ids = ModelEditOperations.ResolveGuidsOrSelection(model, guids, 500, "list the components of");
            var objects = new List<ObjectComponentsDto>();
            int total = 0;
            bool truncated = false;
            foreach (var id in ids)
            {
                var obj = ModelEditOperations.Resolve(model, id, out var error);
                // An unresolvable identifier gets a row with its error, and the other identifiers
                // are still listed.
                if (obj == null)
                {
                    objects.Add(new ObjectComponentsDto(id, false, error, null, Array.Empty<ComponentInfoDto>(), false));
                    continue;
                }
                var found = new List<ComponentInfoDto>();
                bool cut = false;
                // A component given directly is listed as itself; its own attached components are
                // not searched.
                if (obj is BaseComponent self)
                {
                    found.Add(Info(self));
                }
                else if (obj is Part part)
                {
                    var components = part.GetComponents();
                    while (components.MoveNext())
                    {
                        // The name filter comes before the caps, so only matching components count
                        // toward them.
                        if (components.Current is not BaseComponent c || !ComponentInventory.Matches(name, c.Name)) continue;
                        // The cap is checked before adding, so cut is set only when one more match
                        // exists. A part with exactly 200 matches is not marked cut. Once the
                        // total reaches 2000, any later part with a match lists nothing and is
                        // marked cut.
                        if (found.Count >= MaxPerObject || total + found.Count >= MaxListed) { cut = true; break; }
                        found.Add(Info(c));
                    }
                }
                total += found.Count;
                truncated |= cut;
                objects.Add(new ObjectComponentsDto(id, true,
                    found.Count == 0 ? (obj is Part ? "No component" + (name == null ? string.Empty : " named like '" + name + "'") + " is attached." : "Not a part and not a component.")
                        : found.Count + " component(s)" + (cut ? " (more not listed)." : "."),
                    obj.GetType().Name, found, cut));
            }
            return new ListComponentsResultDto(guids == null ? "selection" : "guids", objects.Count, total, truncated,
                string.Format(CultureInfo.InvariantCulture, "{0} component(s) on {1} object(s){2}.", total, objects.Count,
                    truncated ? "; some lists were cut at 200 per object or 2000 in all" : string.Empty),
                objects);
        });

        /// <summary>Every component of the model, grouped by name and number (ComponentInventory).</summary>
        public static ListComponentsResultDto InventoryComponents(Model model, string? name) => GlobalPlane.Run(model, () =>
        {
            var facts = new List<ComponentInstanceFacts>();
            bool capped = false;
            int inputsRead = 0;
            var all = model.GetModelObjectSelector().GetAllObjectsWithType(typeof(BaseComponent));
            while (all.MoveNext())
            {
                if (all.Current is not BaseComponent c || !ComponentInventory.Matches(name, c.Name)) continue;
                // Scanning stops at the cap, so facts.Count is then the capped count, not the
                // model's.
                if (facts.Count >= ComponentInventory.MaxComponents) { capped = true; break; }
                var (primary, secondaries) = InputsOf(c);
                // inputsRead counts the components whose primary part could be read.
                if (primary != null) inputsRead++;
                facts.Add(new ComponentInstanceFacts(c.Identifier.ID, c.GetType().Name, c.Name, c.Number,
                    ComponentEditOperations.StatusOf(c), primary?.Profile.ProfileString, secondaries.Select(s => s.Profile.ProfileString).ToList()));
            }
            var parameters = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            // Only custom components (number -1) have exposed parameters. They are looked up once
            // per name group, not per instance.
            foreach (var custom in facts.Where(f => f.Number == -1).GroupBy(f => ComponentInventory.Key(f.Name, f.Number)))
            {
                var exposed = CustomComponentOperations.ExposedParameters(model, custom.First().Name, -1, out _);
                // A group with no exposed parameters maps to null rather than an empty list.
                parameters[custom.Key] = exposed.Count == 0 ? null : exposed.Select(p => p.Attribute).ToList();
            }
            var types = ComponentInventory.Group(facts, parameters);
            var listed = types.Take(ComponentInventory.MaxTypesListed).ToList();
            // Truncated when scanning stopped early or when more types exist than are listed.
            bool truncated = capped || types.Count > listed.Count;
            return new ListComponentsResultDto("wholeModel", 0, facts.Count, truncated,
                ComponentInventory.Message(types, facts.Count, inputsRead, name, capped, listed.Count),
                Array.Empty<ObjectComponentsDto>(),
                new ComponentInventoryDto(facts.Count, types.Count, inputsRead, truncated, name, listed));
        });

        /// <summary>
        /// Inserts the component the spec describes: one plain component with its inputs, or one
        /// detail/connection per primary. Every input is resolved before anything is inserted.
        /// </summary>
        public static InsertComponentResultDto InsertComponents(Model model, ComponentInsertSpec spec, bool dryRun, bool commit,
            string commitMessage, ILogger logger)
        {
            // Secondaries are resolved first, even for a plain component. Require throws, so an
            // unresolvable identifier stops the call before any insert.
            var secondaries = spec.SecondaryGuids.Select(g => Require(model, g, "secondary")).ToList();
            var candidates = new List<(string PrimaryGuid, ModelObject? Primary, List<ResolvedInputDto> Inputs)>();
            if (spec.Kind == "component")
            {
                // Inputs are numbered from 1 in the report. An input with a Guid is an object;
                // otherwise its points are used.
                var inputs = spec.Inputs.Select((input, i) => input.Guid != null
                    ? Resolved("input " + (i + 1), Require(model, input.Guid, "input " + (i + 1)))
                    : new ResolvedInputDto("input " + (i + 1), null, "points", input.Points)).ToList();
                // A plain component reports its first object input as its primary, or an empty
                // string when all inputs are points.
                candidates.Add((spec.Inputs.FirstOrDefault(x => x.Guid != null)?.Guid ?? string.Empty, null, inputs));
            }
            else
            {
                foreach (var guid in spec.PrimaryGuids)
                {
                    var primary = Require(model, guid, "primary");
                    var inputs = new List<ResolvedInputDto> { Resolved("primary", primary) };
                    inputs.AddRange(secondaries.Select(s => Resolved("secondary", s)));
                    candidates.Add((guid, primary, inputs));
                }
            }

            var results = new List<InsertComponentItemResultDto>();
            // The macro check runs once before the loop and is skipped for a dry run.
            if (!dryRun) MacroGuard.ThrowIfMacroRunning();
            foreach (var (primaryGuid, primary, inputs) in candidates)
            {
                if (dryRun)
                {
                    results.Add(new InsertComponentItemResultDto(primaryGuid, true, "Would insert " + spec.Kind + " '" + spec.Name + "' (dry run).", inputs, null, null, null));
                    continue;
                }
                // Any kind other than component or detail is inserted as a connection.
                BaseComponent component = spec.Kind switch
                {
                    "component" => PlainComponent(model, spec),
                    "detail" => Detail(model, spec, primary!),
                    _ => Connection(spec, primary!, secondaries),
                };
                // Name and number come first, then the attribute file, then the spec's attributes.
                // The explicit attributes therefore override the file's values.
                component.Name = spec.Name;
                component.Number = spec.Number;
                // A file that fails to load is only logged; the insert goes on with the values
                // already set.
                if (!string.IsNullOrWhiteSpace(spec.AttributesFile) && !component.LoadAttributesFromFile(spec.AttributesFile))
                {
                    logger.LogInformation("insert component: the attribute file {File} was not loaded for {Name}.", spec.AttributesFile, spec.Name);
                }
                foreach (var a in spec.Attributes)
                {
                    switch (a.Type)
                    {
                        case "int": component.SetAttribute(a.Name, a.IntValue); break;
                        case "double": component.SetAttribute(a.Name, a.DoubleValue); break;
                        // An unknown type is set as a string, with null as empty text.
                        default: component.SetAttribute(a.Name, a.StringValue ?? string.Empty); break;
                    }
                }
                bool inserted;
                // An exception counts as a refusal, so the other primaries are still tried.
                try { inserted = component.Insert(); }
                catch (Exception ex) { logger.LogWarning(ex, "insert component {Name} threw.", spec.Name); inserted = false; }
                logger.LogInformation("MUTATION insert component name={Name} number={Number} kind={Kind} primary={Primary} inserted={Inserted}",
                    spec.Name, spec.Number, spec.Kind, primaryGuid, inserted);
                results.Add(inserted
                    ? new InsertComponentItemResultDto(primaryGuid, true, "Inserted " + spec.Kind + " '" + spec.Name + "'.", inputs,
                        component.Identifier.GUID.ToString(), component.Identifier.ID, ComponentEditOperations.StatusOf(component))
                    : new InsertComponentItemResultDto(primaryGuid, false, "Tekla refused to insert " + spec.Kind + " '" + spec.Name + "' on these inputs.", inputs, null, null, null));
            }
            int succeeded = results.Count(r => r.Success);
            // A commit is made only when something was inserted outside a dry run.
            bool? committed = ModelEditOperations.CommitIfRequested(model, dryRun, commit, !dryRun && succeeded > 0, commitMessage, "insert_component", logger, out var commitError);
            return new InsertComponentResultDto(ModelEditValidation.Summarize(results.Count, succeeded, dryRun, commit, committed, !dryRun && succeeded > 0, commitError),
                spec.Kind, spec.Name, spec.Number, spec.AttributesFile,
                spec.Attributes.Select(a => new ComponentAttributeDto(a.Name, a.RawValue, a.Type)).ToList(), results);
        }

        /// <summary>Removes the given components themselves.</summary>
        public static RemoveComponentsResultDto RemoveByIdentifiers(Model model, List<string> guids, bool dryRun, bool confirm,
            bool commit, string commitMessage, ILogger logger)
        {
            var found = new List<(string Guid, BaseComponent Component, string? On)>();
            var rows = new List<RemoveComponentItemResultDto>();
            var unmatched = new List<string>();
            foreach (var guid in guids)
            {
                var obj = ModelEditOperations.Resolve(model, guid, out var error);
                // Only components are removed; any other object gets a failed row saying what it
                // is.
                if (obj is BaseComponent c) found.Add((guid, c, null));
                else
                {
                    unmatched.Add(guid);
                    rows.Add(new RemoveComponentItemResultDto(guid, false, obj == null ? error : "Not a component: a " + obj.GetType().Name + ".", obj?.GetType().Name, null, null, null));
                }
            }
            return Remove(model, "componentIdentifiers", found, rows, unmatched, dryRun, confirm, commit, commitMessage, logger);
        }

        /// <summary>Removes the components attached to the given parts whose name (and number, when given) match.</summary>
        public static RemoveComponentsResultDto RemoveByMatch(Model model, List<string> guids, string name, int? number, bool dryRun,
            bool confirm, bool commit, string commitMessage, ILogger logger)
        {
            var found = new List<(string Guid, BaseComponent Component, string? On)>();
            // Identifiers are remembered, so a component attached to several given parts is
            // removed once. Its On field is the first part that listed it.
            var seen = new HashSet<int>();
            var rows = new List<RemoveComponentItemResultDto>();
            var unmatched = new List<string>();
            foreach (var guid in guids)
            {
                var obj = ModelEditOperations.Resolve(model, guid, out var error);
                int before = found.Count;
                if (obj is Part part)
                {
                    var components = part.GetComponents();
                    while (components.MoveNext())
                    {
                        // The component's name is trimmed and then compared exactly, case
                        // included; the given name is not trimmed.
                        if (components.Current is BaseComponent c && c.Name.Trim() == name && (number == null || c.Number == number)
                            && seen.Add(c.Identifier.ID))
                        {
                            found.Add((c.Identifier.GUID.ToString(), c, guid));
                        }
                    }
                }
                // Unmatched also holds identifiers that did not resolve or are not parts.
                if (found.Count == before) unmatched.Add(guid);
            }
            // The limit is checked before Remove, so nothing is deleted when it is exceeded.
            if (found.Count > 10000)
            {
                throw new ModelEditValidationException(found.Count + " components match; one call removes at most 10000. Nothing was removed: pass fewer parts.");
            }
            return Remove(model, "match", found, rows, unmatched, dryRun, confirm, commit, commitMessage, logger);
        }

        /// <summary>The refusal for part guids given without a component name: says which of them are components.</summary>
        public static RemoveComponentsResultDto RefuseGuidsWithoutName(Model model, List<string> guids)
        {
            var components = new List<string>();
            var described = new List<string>();
            var missing = new List<string>();
            int others = 0;
            foreach (var guid in guids)
            {
                var obj = ModelEditOperations.Resolve(model, guid, out _);
                if (obj == null) missing.Add(guid);
                else if (obj is BaseComponent c)
                {
                    components.Add(guid);
                    described.Add(ComponentInventory.Words(c.GetType().Name, c.Name, c.Number, c.Identifier.ID));
                }
                else others++;
            }
            // This always throws; it never returns a result.
            throw new ModelEditValidationException(ComponentValidation.GuidsWithoutNameRefusal(guids.Count, components, described, others, missing));
        }

        /// <summary>
        /// Cuts each target (a part, or an assembly's parts) with the cutter; with verify a cut that
        /// removed no material (section through the cutter's centre and VOLUME both unchanged) is
        /// deleted again. deleteCutter deletes the cutter once a cut was kept.
        /// </summary>
        public static BooleanCutResultDto AddBooleanCut(Model model, List<string>? targets, string cutterGuid, bool deleteCutter,
            bool verify, bool dryRun, bool confirm, bool commit, string commitMessage, ILogger logger) => GlobalPlane.Run(model, () =>
        {
            var cutter = Require(model, cutterGuid, "cutter") as Part
                ?? throw new ModelEditValidationException("The cutter " + cutterGuid + " is not a part.");
            var ids = ModelEditOperations.ResolveGuidsOrSelection(model, targets, 500, "cut");
            var parts = new List<(Part Part, string? FromAssembly)>();
            foreach (var id in ids)
            {
                var obj = Require(model, id, "target");
                if (obj is Assembly assembly)
                {
                    // A main part that is not a Part becomes null here and is dropped at the loop
                    // below.
                    parts.Add((assembly.GetMainPart() as Part, assembly.Identifier.GUID.ToString()));
                    parts.AddRange(assembly.GetSecondaries().OfType<Part>().Select(p => (p, (string?)assembly.Identifier.GUID.ToString())));
                }
                else if (obj is Part part) parts.Add((part, null));
            }
            // Cutter problems are checked before the confirmation and before any cut, so a refused
            // deleteCutter leaves the model untouched.
            if (deleteCutter && CutterProblem(cutter) is { } problem)
            {
                throw new ModelEditValidationException("deleteCutter is refused: the cutter " + problem + ". Nothing was cut.");
            }
            // The count confirmed includes targets that are later skipped for not overlapping.
            if (!dryRun && !confirm && !ConfirmedByUser.Covers("booleanCut", parts.Count))
            {
                throw new ConfirmRequiredException(ComponentValidation.BooleanCutRefusal(deleteCutter), "booleanCut", parts.Count,
                    "Boolean cut", $"Cut {parts.Count} part(s) with the {cutter.Profile.ProfileString} cutter{(deleteCutter ? " and delete the cutter afterwards" : string.Empty)}? The cuts permanently remove material.", null);
            }
            if (!dryRun) MacroGuard.ThrowIfMacroRunning();

            Box? cutterBox = SolidProbe.BoxOf(cutter);
            var check = new CutSectionCheck(model, cutter.Identifier.GUID.ToString());
            var results = new List<BooleanCutTargetResultDto>();
            int skipped = 0;
            foreach (var (part, fromAssembly) in parts.Where(p => p.Part != null))
            {
                string guid = part.Identifier.GUID.ToString();
                string type = part.GetType().Name;
                Box? box = SolidProbe.BoxOf(part);
                // Without a box for the cutter, every target is skipped with the "does not
                // overlap" reason.
                if (part.Identifier.ID == cutter.Identifier.ID || cutterBox == null || box == null || !box.Value.Intersect(cutterBox.Value).HasValue)
                {
                    skipped++;
                    results.Add(new BooleanCutTargetResultDto(guid, false, "skipped", part.Identifier.ID == cutter.Identifier.ID ? "The target is the cutter." : "The cutter does not overlap the target.",
                        type, fromAssembly, null, null, null, false));
                    continue;
                }
                // The volume before is read in a dry run too, for the report.
                double? volumeBefore = Volume(part);
                if (dryRun)
                {
                    results.Add(new BooleanCutTargetResultDto(guid, true, "would_cut", "Would be cut (dry run).", type, fromAssembly, volumeBefore, null, null, false));
                    continue;
                }
                CutSectionCheckDto? notChecked = null;
                // The section probe starts before the insert, so it measures the part before the
                // cut.
                var probe = verify ? check.Begin(guid, out notChecked) : null;
                var boolean = new BooleanPart { Father = part, Type = BooleanPart.BooleanTypeEnum.BOOLEAN_CUT };
                boolean.SetOperativePart(cutter);
                if (!boolean.Insert())
                {
                    results.Add(new BooleanCutTargetResultDto(guid, false, "failed", "Tekla refused the cut.", type, fromAssembly, volumeBefore, null, null, false));
                    continue;
                }
                double? volumeAfter = Volume(part);
                SectionAreaChange? change = null;
                var section = verify ? check.Finish(guid, probe, notChecked, out change) : null;
                // The tolerances keep rounding noise from counting as a cut. Example: a net area
                // going from 5000 to 4999.7 is not a drop.
                bool areaDropped = change is { Usable: true } c && c.After!.NetArea < probe!.Before.NetArea - 0.5;
                bool volumeDropped = volumeBefore is double vb && volumeAfter is double va && va < vb - 1.0;
                // Without verify, every cut Tekla accepts is kept.
                if (verify && !areaDropped && !volumeDropped)
                {
                    boolean.Delete();
                    results.Add(new BooleanCutTargetResultDto(guid, false, "no_effective_cut", "The cut removed no material (section and VOLUME unchanged), so it was deleted again.",
                        type, fromAssembly, volumeBefore, volumeAfter, null, true, section));
                    continue;
                }
                logger.LogInformation("MUTATION boolean cut target={Target} cutter={Cutter}", guid, cutterGuid);
                results.Add(new BooleanCutTargetResultDto(guid, true, "cut", "Cut.", type, fromAssembly, volumeBefore, volumeAfter,
                    boolean.Identifier.GUID.ToString(), false, section, verify ? (areaDropped ? "section" : "volume") : null));
            }

            int kept = results.Count(r => r.Outcome == "cut");
            bool cutterDeleted = false;
            string? cutterMessage = null;
            if (deleteCutter && !dryRun)
            {
                // The cutter is deleted only after at least one cut was kept.
                cutterDeleted = kept > 0 && cutter.Delete();
                cutterMessage = kept == 0 ? "The cutter was kept: no cut was kept." : cutterDeleted ? "The cutter was deleted." : "Tekla refused to delete the cutter.";
            }
            int succeeded = results.Count(r => r.Success);
            bool changed = !dryRun && (kept > 0 || cutterDeleted);
            bool? committed = ModelEditOperations.CommitIfRequested(model, dryRun, commit, changed, commitMessage, "boolean_cut", logger, out var commitError);
            return new BooleanCutResultDto(
                ModelEditValidation.Summarize(results.Count, succeeded, dryRun, commit, committed, changed, commitError),
                cutter.Identifier.GUID.ToString(), cutter.GetType().Name,
                verify ? "section through the cutter's centre, else VOLUME" : "none (verify=false)",
                skipped, parts.Count == 0 ? "No part to cut among the targets." : null, deleteCutter, cutterDeleted, cutterMessage, results);
        });

        private static RemoveComponentsResultDto Remove(Model model, string mode, List<(string Guid, BaseComponent Component, string? On)> found,
            List<RemoveComponentItemResultDto> rows, List<string> unmatched, bool dryRun, bool confirm, bool commit, string commitMessage, ILogger logger)
        {
            string targets = ConfirmTargets.Of(found.Select(f => f.Guid), new[] { "removeComponents" });
            // A call with nothing found skips the confirmation and deletes nothing.
            if (!dryRun && !confirm && found.Count > 0 && !ConfirmedByUser.Covers("removeComponents", found.Count, targets))
            {
                throw new ConfirmRequiredException(
                    $"Refusing to remove {found.Count} component(s) without confirm=true. Review with dryRun=true, then call again with confirm=true.",
                    "removeComponents", found.Count, "Remove components",
                    $"Remove {found.Count} component(s) ({string.Join(", ", found.Take(8).Select(f => ComponentInventory.Words(f.Component.GetType().Name, f.Component.Name, f.Component.Number, f.Component.Identifier.ID)))})? The parts, bolts and welds they created go with them.",
                    targets);
            }
            if (!dryRun && found.Count > 0) MacroGuard.ThrowIfMacroRunning();
            foreach (var (guid, c, on) in found)
            {
                // In a dry run every found component counts as a success.
                bool removed = dryRun || c.Delete();
                if (removed && !dryRun) logger.LogInformation("MUTATION remove component guid={Guid} name={Name} number={Number}", guid, c.Name, c.Number);
                rows.Add(new RemoveComponentItemResultDto(guid, removed, dryRun ? "Would be removed (dry run)." : removed ? "Removed." : "Tekla refused to remove it.",
                    c.GetType().Name, c.Name, c.Number, on));
            }
            int succeeded = rows.Count(r => r.Success);
            bool changed = !dryRun && succeeded > 0;
            bool? committed = ModelEditOperations.CommitIfRequested(model, dryRun, commit, changed, commitMessage, "remove_components", logger, out var commitError);
            return new RemoveComponentsResultDto(ModelEditValidation.Summarize(rows.Count, succeeded, dryRun, commit, committed, changed, commitError),
                mode, unmatched, rows);
        }

        /// <summary>Why the cutter may not be deleted: anything attached to it, made by a component, or an assembly's main part with others.</summary>
        private static string? CutterProblem(Part cutter)
        {
            // The checks run in this order, and the first problem found is the one reported.
            if (cutter.GetFatherComponent() != null) return "was created by a component";
            if (cutter.GetComponents().GetSize() > 0) return "has components attached";
            if (cutter.GetBolts().GetSize() > 0) return "has bolts attached";
            if (cutter.GetWelds().GetSize() > 0) return "has welds attached";
            var assembly = cutter.GetAssembly();
            // A main part alone in its assembly may be deleted.
            if (assembly?.GetMainPart()?.Identifier.ID == cutter.Identifier.ID && assembly.GetSecondaries().Count > 0) return "is the main part of a multi-part assembly";
            return null;
        }

        private static double? Volume(Part part)
        {
            double volume = 0;
            // Null when VOLUME cannot be read; the volume check then cannot count as a drop.
            return part.GetReportProperty("VOLUME", ref volume) ? volume : null;
        }

        private static ComponentInfoDto Info(BaseComponent c) =>
            new ComponentInfoDto(c.Identifier.GUID.ToString(), c.Identifier.ID, c.GetType().Name, c.Name, c.Number, ComponentEditOperations.StatusOf(c));

        /// <summary>
        /// A Detail has no secondaries, and any other component kind gives no primary.
        /// </summary>
        private static (Part? Primary, List<Part> Secondaries) InputsOf(BaseComponent c) => c switch
        {
            Connection x => (x.GetPrimaryObject() as Part, x.GetSecondaryObjects().OfType<Part>().ToList()),
            Detail x => (x.GetPrimaryObject() as Part, new List<Part>()),
            Seam x => (x.GetPrimaryObject() as Part, x.GetSecondaryObjects().OfType<Part>().ToList()),
            _ => (null, new List<Part>()),
        };

        private static ModelObject Require(Model model, string guid, string role) =>
            ModelEditOperations.Resolve(model, guid, out var error)
            ?? throw new ModelEditValidationException("The " + role + " '" + guid + "' could not be resolved: " + error + " Nothing was inserted.");

        private static ResolvedInputDto Resolved(string role, ModelObject obj) =>
            new ResolvedInputDto(role, obj.Identifier.GUID.ToString(), obj.GetType().Name, null);

        private static Component PlainComponent(Model model, ComponentInsertSpec spec)
        {
            var input = new ComponentInput();
            foreach (var item in spec.Inputs)
            {
                // Object inputs are resolved again here. For a plain component nothing has been
                // inserted yet when this throws.
                if (item.Guid != null) input.AddInputObject(Require(model, item.Guid, "input"));
                else if (item.Points!.Count == 1) input.AddOneInputPosition(Point(item.Points[0]));
                else if (item.Points.Count == 2) input.AddTwoInputPositions(Point(item.Points[0]), Point(item.Points[1]));
                else
                {
                    var polygon = new Polygon();
                    foreach (var p in item.Points) polygon.Points.Add(Point(p));
                    input.AddInputPolygon(polygon);
                }
            }
            return new Component(input);
        }

        private static Detail Detail(Model model, ComponentInsertSpec spec, ModelObject primary)
        {
            var detail = new Detail();
            detail.SetPrimaryObject(primary);
            var reference = spec.ReferencePoint != null ? Point(spec.ReferencePoint)
                : primary is Part part ? part.GetCoordinateSystem().Origin : new Point();
            detail.SetReferencePoint(reference);
            if (spec.DetailType != null) detail.DetailType = Parse<DetailTypeEnum>(spec.DetailType);
            if (spec.PositionType != null) detail.PositionType = Parse<PositionTypeEnum>(spec.PositionType);
            // The direction type defaults to AUTODIR_DETAIL for details and, below, to
            // AUTODIR_BASIC for connections.
            detail.AutoDirectionType = Parse<AutoDirectionTypeEnum>(spec.AutoDirectionType ?? "AUTODIR_DETAIL");
            if (spec.UpVector != null) detail.UpVector = new Vector(spec.UpVector.X, spec.UpVector.Y, spec.UpVector.Z);
            return detail;
        }

        private static Connection Connection(ComponentInsertSpec spec, ModelObject primary, List<ModelObject> secondaries)
        {
            var connection = new Connection();
            connection.SetPrimaryObject(primary);
            connection.SetSecondaryObjects(new ArrayList(secondaries));
            if (spec.PositionType != null) connection.PositionType = Parse<PositionTypeEnum>(spec.PositionType);
            connection.AutoDirectionType = Parse<AutoDirectionTypeEnum>(spec.AutoDirectionType ?? "AUTODIR_BASIC");
            if (spec.UpVector != null) connection.UpVector = new Vector(spec.UpVector.X, spec.UpVector.Y, spec.UpVector.Z);
            return connection;
        }

        /// <summary>
        /// Enum.Parse matches case exactly and throws ArgumentException for an unknown name. The
        /// spec is the same for every primary, so a bad name throws on the first one, before any
        /// insert.
        /// </summary>
        private static T Parse<T>(string value) where T : struct => (T)Enum.Parse(typeof(T), value);

        private static Point Point(PointDto p) => new Point(p.X, p.Y, p.Z);
    }
}
