/*
 * Reads, snapshots and edits placed Tekla components, and reads, exports, imports and checks
 * custom component definitions. Most public entry points resolve a component by GUID or id and run
 * inside GlobalPlane.Run. Reading joins the component's stored user attributes with the fields of
 * its dialog definition from LoadDialog, then adds what it built and what it was placed on.
 * ModifyComponent checks every given attribute against the stored type and the dialog type and
 * refuses all of them at once if any fails. Only after that does it load an optional attribute
 * file, set the values, call Modify(), read the values back and commit when asked.
 * CustomComponentOperations supplies the ordered inputs, a detail's place on its member, catalog
 * export and import, and the children signature that Verify compares against a reference instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Datatype;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;
using Component = Tekla.Structures.Model.Component;

namespace TeklaMcpServer.Services {
    /// <summary>
    /// Attributes of a component (a connection, seam, detail or custom component instance),
    /// labelled from the dialog definition of its type, what it made and what it was placed
    /// on; a snapshot of it for the connection library; and changes to its attributes through
    /// Modify(), which regenerates the parts.
    /// </summary>
    public static class ComponentEditOperations {
        /// <summary>Attributes beyond this are read but not listed.</summary>
        public const int MaxAttributesListed = 500;
        /// <summary>
        /// Caps the ids kept in each bolt, weld, cut or other-object group. The group counts and
        /// bolt sums still cover every child.
        /// </summary>
        private const int MaxChildIds = 5;
        /// <summary>
        /// Nested components past this count are still added to nestedCount, so the summary and the
        /// Others total stay complete. Only their listing stops here.
        /// </summary>
        private const int MaxNestedListed = 20;
        /// <summary>
        /// Caps the objects listed from a plain component's multi-pick (ArrayList) input.
        /// </summary>
        private const int MaxInputObjects = 10;
        /// <summary>
        /// Caps the points listed from a plain component's multi-pick (ArrayList) input.
        /// </summary>
        private const int MaxInputPoints = 20;

        /// <summary>
        /// The whole read runs inside GlobalPlane.Run. A SummaryContext opened with 200 stays open
        /// until the lambda returns.
        /// </summary>
        public static ComponentDetailDto GetComponent(Model model, string guid, string? attributeFilter, bool includeSearchedFolders = false)
            => GlobalPlane.Run(model, () => {
                // "using var" disposes the context only after GetComponentInPlane returns, so
                // every summary made while reading the component falls inside it.
                using var cache = SummaryContext.Begin(model, 200);
                return GetComponentInPlane(model, guid, attributeFilter, includeSearchedFolders);
            });

        /// <summary>
        /// Builds the detail view in a fixed order: stored attributes, then the dialog fields
        /// filtered and filled from them, then the stored attributes not already shown, then
        /// children, inputs, origin and a guidance note. Each list is cut at MaxAttributesListed.
        /// </summary>
        private static ComponentDetailDto GetComponentInPlane(Model model, string guid, string? attributeFilter, bool includeSearchedFolders) {
            var component = RequireComponent(model, guid);
            var attributes = ReadAttributes(component, false);
            // A null, empty or whitespace-only filter trims to empty and matches everything.
            // Otherwise the match is a case-insensitive substring, so "bolt" matches both an
            // attribute "bolt_dia" and a label "Bolt size".
            var filter = attributeFilter?.Trim();
            bool MatchesFilter(string text) => string.IsNullOrEmpty(filter) || text.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

            // includeSearchedFolders is only passed on for custom components (number -1). For
            // built-in components the catalog lookup ignores it.
            var dialog = LoadDialog(model, component, out var source, includeSearchedFolders);
            // When a name is stored under several types, ByName keeps the string entry. That is
            // the value shown as storedValue in dialogFields.
            var byName = ByName(attributes);
            // Each field matching by attribute or label gets the stored value, or null when
            // nothing is stored under its attribute. A null value means the component is at its
            // default for that field.
            var dialogFields = dialog?.Fields
                .Where(f => MatchesFilter(f.Attribute) || MatchesFilter(f.Label))
                .Select(f => new ComponentDialogFieldDto(f.Tab, f.Label, f.Attribute, f.Type, byName.TryGetValue(f.Attribute, out var v) ? v.Value : null, f.Options))
                .Take(MaxAttributesListed)
                .ToList();
            // Collects the attribute names whose dialog label matches the filter, across all
            // fields and not only the first 500. A search by label such as "Bolt size" can then
            // still find a stored attribute whose internal name does not contain those words.
            var dialogAttributes = new HashSet<string>(dialog?.Fields.Where(f => MatchesFilter(f.Label)).Select(f => f.Attribute) ?? Array.Empty<string>(), StringComparer.Ordinal);
            // Attributes that already appear with a stored value in dialogFields. They are dropped
            // from the plain attribute list so that no value is listed twice. Fields at their
            // default add nothing here.
            var inDialog = new HashSet<string>(dialogFields?.Where(f => f.StoredValue != null).Select(f => f.Attribute) ?? Array.Empty<string>(), StringComparer.Ordinal);
            // Example: filter "Bolt size" hits a field labelled "Bolt size" for attribute
            // "diameter". If diameter is stored, it shows in dialogFields with its value, lands in
            // inDialog and is left out here. If it is not stored, it appears nowhere here.
            var matching = attributes.Where(a => (MatchesFilter(a.Name) || dialogAttributes.Contains(a.Name)) && !inDialog.Contains(a.Name)).ToList();
            // Children are read once, and their parts, other count, grouped lists and summary all
            // come from this one walk.
            var children = ReadChildren(component);
            var parts = children.Parts;
            var others = children.Others;

            // Primary and secondary parts exist only for connections, seams and details. Any other
            // component gets null and an empty list.
            var (primary, secondary) = Inputs(component);
            // Only a plain Component carries macro-style inputs. Other types get null, and so does
            // a plain one whose inputs fail to read.
            var inputs = component is Tekla.Structures.Model.Component tsComponent ? PlainInputs(tsComponent) : null;

            // The origin string decides the note below: a "custom" origin gets the
            // custom-component wording.
            var origin = ComponentInventory.Origin(component.Number);
            // BaseComponent is cast to ModelObject to reach Identifier, which gives both the GUID
            // and the numeric id returned.
            var componentIdentifier = ((ModelObject)component).Identifier;

            // The note text changes with what was read. Without a dialog it says only internal
            // names are known. A custom origin whose dialog was read but exposes no non-empty
            // attribute is sent to Tekla's editor; any other case gets the modify hint. The dialog
            // source is the failure reason, or "file:line header" with the dialog's note. Empty
            // child lists are passed as null.
            return new ComponentDetailDto(
                componentIdentifier.GUID.ToString(),
                componentIdentifier.ID,
                component.GetType().Name,
                component.Name,
                component.Number,
                StatusOf(component),
                primary,
                secondary,
                attributes.Count,
                matching.Take(MaxAttributesListed).ToList(),
                parts,
                others,
                (dialog == null
                    ? "No dialog definition read (see dialogSource): internal attribute names only. "
                    : "dialogFields: dialog label -> attribute; storedValue null = component default; attributes lists the stored ones not in dialogFields. ")
                + (origin != "custom" || dialog == null || dialog.Fields.Any(f => f.Attribute.Length > 0)
                    ? "Change values with obdedor_modify_component (attribute name or dialog label; regenerates the parts)."
                        + (origin == "custom" ? " Custom component: only its dialogFields can change." : string.Empty)
                    : "A custom component whose dialog exposes no parameter: change it only in Tekla's custom component editor.")
                + ComponentReuseHints.SaveHint(((ModelObject)component).GetType().Name, ((ModelObject)component).Identifier.ID)
                + " Made: "
                + children.Summary
                + ".",
                dialog == null
                    ? source
                    : $"{dialog.File}:{dialog.Line} {dialog.Header}"
                        + (dialog.Note.Length > 0 ? " (" + dialog.Note + ")" : string.Empty),
                dialogFields,
                origin,
                children.Bolts.Count > 0 ? children.Bolts : null,
                children.Welds.Count > 0 ? children.Welds : null,
                children.Cuts.Count > 0 ? children.Cuts : null,
                children.Nested.Count > 0 ? children.Nested : null,
                children.Other.Count > 0 ? children.Other : null,
                inputs);
        }

        /// <summary>
        /// What a component made, read through its children: parts, bolt groups, welds,
        /// cuts, nested components and other objects, with a one-line summary.
        /// </summary>
        internal sealed record ComponentChildren(
            List<ComponentPartDto> Parts, int Others,
            List<ComponentBoltGroupsDto> Bolts, List<ComponentWeldsDto> Welds,
            List<ComponentChildCountDto> Cuts, List<ComponentInfoDto> Nested,
            List<ComponentChildCountDto> Other, string Summary);

        /// <summary>
        /// Walks the component's children once and sorts each child by the first switch case its
        /// type matches. Bolt groups, welds, cuts and other objects are collected with their ids,
        /// then grouped, counted and described in one summary line. A failure partway through the
        /// walk keeps what was collected before it.
        /// </summary>
        internal static ComponentChildren ReadChildren(BaseComponent component) {
            var parts = new List<ComponentPartDto>();
            var bolts = new List<(string Key, int Id, int Bolts)>();
            var welds = new List<(string Key, int Id)>();
            var cuts = new List<(string Key, int Id)>();
            var others = new List<(string Key, int Id)>();
            var nested = new List<ComponentInfoDto>();
            // Counts every nested component, while the nested list itself stops at
            // MaxNestedListed.
            int nestedCount = 0;

            try {
                var children = ((ModelObject)component).GetChildren();
                while (children.MoveNext()) {
                    switch (children.Current) {
                        case Part part:
                            parts.Add(PartDto(part));
                            break;
                        case BoltGroup bolt:
                            // The bolt count is read through Safe, so a null position list or a
                            // failing read counts as 0 bolts for that group.
                            bolts.Add((BoltKey(bolt), bolt.Identifier.ID, Safe(() => bolt.BoltPositions?.Count ?? 0)));
                            break;
                        case BaseWeld weld:
                            welds.Add((WeldKey(weld), weld.Identifier.ID));
                            break;
                        case Tekla.Structures.Model.Boolean cut:
                            cuts.Add((cut.GetType().Name, cut.Identifier.ID));
                            break;
                        case BaseComponent sub:
                            nestedCount++;
                            if (nested.Count < MaxNestedListed) {
                                nested.Add(new ComponentInfoDto(sub.Identifier.GUID.ToString(), sub.Identifier.ID, sub.GetType().Name, sub.Name, sub.Number, StatusOf(sub)));
                            }
                            break;
                        // The pattern skips null children, which are neither counted nor listed.
                        case var other when other != null:
                            others.Add((other.GetType().Name, other.Identifier.ID));
                            break;
                    }
                }
            } catch {
                // A partially built object still answers with what was read.
            }

            // Groups bolt groups that share a key. Each group gets how many bolt groups, the sum
            // of their bolts and the first MaxChildIds ids, sorted by group count and then by key.
            // Example: three "M20 8.8, site" groups with 4, 4 and 6 bolts become one entry with
            // Groups 3, Bolts 14.
            var boltGroups = bolts.GroupBy(b => b.Key, StringComparer.Ordinal)
                .Select(g => new ComponentBoltGroupsDto(g.Key, g.Count(), g.Sum(b => b.Bolts), g.Select(b => b.Id).Take(MaxChildIds).ToList()))
                .OrderByDescending(b => b.Groups).ThenBy(b => b.Bolt, StringComparer.Ordinal)
                .ToList();
            // Welds with the same description collapse into one entry with their count and first
            // ids. The most frequent come first, and ties are sorted by text.
            var weldGroups = welds.GroupBy(w => w.Key, StringComparer.Ordinal)
                .Select(g => new ComponentWeldsDto(g.Key, g.Count(), g.Select(w => w.Id).Take(MaxChildIds).ToList()))
                .OrderByDescending(w => w.Count).ThenBy(w => w.Weld, StringComparer.Ordinal)
                .ToList();
            // Cuts are keyed by their runtime type name, so each cut class is counted separately.
            var cutGroups = Counted(cuts);
            var otherGroups = Counted(others);

            // Phrases are added in a fixed order (parts, bolts, welds, cuts, nested, others) and
            // only for kinds that are present.
            var names = new List<string>();

            if (parts.Count > 0) {
                // Lists the four most frequent profiles, with " xN" when more than one part shares
                // a profile; ties keep first-seen order. ", ..." is added when there are more than
                // four distinct profiles. Example: three HEA200 and two different plates give "5
                // part(s) (HEA200 x3, PL10*100, PL12*80)".
                names.Add($"{parts.Count} part(s) (" + string.Join(", ", parts.GroupBy(p => p.Profile ?? "?", StringComparer.Ordinal)
                    .OrderByDescending(g => g.Count()).Take(4).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key))
                    + (parts.Select(p => p.Profile).Distinct().Count() > 4 ? ", ..." : string.Empty) + ")");
            }

            if (bolts.Count > 0) {
                // Shows the three entries with the most bolt groups, each as total bolts times
                // key, for example "14 x M20 8.8, site".
                names.Add($"{bolts.Count} bolt group(s) ({string.Join(", ", boltGroups.Take(3).Select(b => $"{b.Bolts} x {b.Bolt}"))})");
            }

            if (welds.Count > 0) {
                // Up to three weld descriptions, with " xN" only when a description repeats.
                names.Add($"{welds.Count} weld(s) ({string.Join(", ", weldGroups.Take(3).Select(w => w.Count > 1 ? $"{w.Weld} x{w.Count}" : w.Weld))})");
            }

            if (cuts.Count > 0) {
                // Every cut type is listed with its count, without a cap.
                names.Add($"{cuts.Count} cut(s) ({string.Join(", ", cutGroups.Select(c => $"{c.Type} x{c.Count}"))})");
            }

            if (nestedCount > 0) {
                // The count is the full nestedCount, but only the first three listed components
                // are named, each with its number.
                names.Add($"{nestedCount} nested component(s) ({string.Join(", ", nested.Take(3).Select(n => n.Name + " " + n.Number.ToString(CultureInfo.InvariantCulture)))})");
            }

            if (others.Count > 0) {
                names.Add($"{others.Count} other object(s) ({string.Join(", ", otherGroups.Select(c => $"{c.Type} x{c.Count}"))})");
            }

            // Others counts every non-part child: bolt groups, welds, cuts, all nested components
            // and the rest. The "nothing" text appears both when the walk failed at once and when
            // the component built no children.
            return new ComponentChildren(
                parts,
                bolts.Count + welds.Count + cuts.Count + nestedCount + others.Count,
                boltGroups, weldGroups, cutGroups, nested, otherGroups,
                names.Count == 0 ? "nothing (no children could be read)" : string.Join(", ", names));
        }

        /// <summary>
        /// The key joins the size as "M" with at most one decimal, the trimmed standard, and site
        /// or shop. Examples: size 20 with standard "8.8" and shop type gives "M20 8.8, shop"; size
        /// 12.5 gives "M12.5". A Bolt flag that reads false, or cannot be read, adds ", holes
        /// only".
        /// </summary>
        private static string BoltKey(BoltGroup group) {
            var key = ("M" + group.BoltSize.ToString("0.#", CultureInfo.InvariantCulture)
                + " " + (group.BoltStandard ?? string.Empty).Trim()).Trim();
            key += group.BoltType == BoltGroup.BoltTypeEnum.BOLT_TYPE_SITE ? ", site" : ", shop";
            if (!Safe(() => group.Bolt)) {
                key += ", holes only";
            }
            return key;
        }

        /// <summary>
        /// Describes the weld above and below the line, each through WeldWord, then shop or site,
        /// for example "- / -, shop" when neither type has a word.
        /// </summary>
        private static string WeldKey(BaseWeld weld) => WeldWord(weld.TypeAbove.ToString(), weld.SizeAbove) + " / "
            + WeldWord(weld.TypeBelow.ToString(), weld.SizeBelow) + ", "
            + (weld.ShopWeld ? "shop" : "site");

        /// <summary>
        /// Any exception becomes the type's default value: 0 for a count, false for a flag, null
        /// for a reference. That is why a failed read can look like an empty or false value.
        /// </summary>
        private static T Safe<T>(Func<T> read) {
            try { return read(); } catch { return default!; }
        }

        /// <summary>
        /// A plain Component made by a macro carries its inputs in plain form: a picked
        /// member is a ModelObject, a single pick a Point, a set of picks an ArrayList.
        /// </summary>
        private static List<ComponentInputItemDto>? PlainInputs(Component component) {
            // Every input item gets an index in read order, even when its data is neither an
            // object, a point nor a list. Such an item keeps null objects and points. Any
            // exception discards the whole list and returns null.
            try {
                var result = new List<ComponentInputItemDto>();
                int index = 0;
                // A null input list gives an empty result rather than null. Entries that are not
                // InputItem are skipped and take no index.
                var items = component.GetComponentInput()?.OfType<InputItem>() ?? Array.Empty<InputItem>();
                foreach (var item in items) {
                    var type = item.GetInputType();
                    var data = item.GetData();
                    List<ObjectSummaryDto>? objects = null;
                    List<PointDto>? points = null;
                    switch (data) {
                        case ModelObject directObject:
                            objects = new List<ObjectSummaryDto> { ObjectSummaries.From(directObject) };
                            break;
                        case Point singlePoint:
                            // A single picked point keeps its full coordinates. Only points from a
                            // list are rounded.
                            points = new List<PointDto>(1) { new PointDto(singlePoint.X, singlePoint.Y, singlePoint.Z) };
                            break;
                        // A list input may mix objects and points. Each kind is filtered out
                        // separately and capped, and a kind that is absent stays null.
                        case System.Collections.ArrayList collection:
                            var mine = collection.OfType<ModelObject>().ToList();
                            if (mine.Count > 0) {
                                objects = mine.Take(MaxInputObjects).Select(ObjectSummaries.From).ToList();
                            }
                            var spots = collection.OfType<Point>().ToList();
                            if (spots.Count > 0) {
                                // Coordinates are rounded to two decimals, so 1234.5678 becomes
                                // 1234.57.
                                points = spots.Take(MaxInputPoints).Select(p => new PointDto(Math.Round(p.X, 2), Math.Round(p.Y, 2), Math.Round(p.Z, 2))).ToList();
                            }
                            break;
                    }
                    result.Add(new ComponentInputItemDto(index++, type.ToString(), objects, points));
                }
                return result;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// The folders to search for a custom component's dialog: from the model's folder
        /// and the candidate attribute folders.
        /// </summary>
        public static IReadOnlyList<string> CustomDialogFolders(Model model) {
            // The model path is read first. A failure leaves it null, and the folder lookups below
            // must cope with that.
            string? modelPath = null;
            try { modelPath = ModelOutputOperations.GetModelPath(model); } catch { }
            IReadOnlyList<string> tekla;
            // A failure in the candidate lookup gives an empty list, so the search folders then
            // come only from what CustomSearchFolders derives from the model path.
            try { tekla = TeklaAttributeFolders.GetCandidateFolders(modelPath, null); } catch { tekla = Array.Empty<string>(); }
            // Both inputs are passed on, and the order of the returned folders matters: Export
            // takes the first folder holding the .inp file, and Import writes into the first
            // folder.
            return ComponentDialogCatalog.CustomSearchFolders(modelPath, tekla);
        }

        /// <summary>
        /// What a component carries, in the form the connection library saves: the
        /// attributes (type taken from the dialog, to write back what it reads) and the
        /// primary/secondary parts it was placed on.
        /// </summary>
        public static ComponentLibrarySnapshot ReadForLibrary(Model model, string id) => GlobalPlane.Run(model, () => {
            // Seams and any type other than connection, detail or plain component are refused
            // before anything is read. The message names a seam specially.
            var component = RequireComponent(model, id);
            if (component is not (Connection or Detail or Component)) {
                var what = component is Seam ? "a seam" : $"a {component.GetType().Name}";
                throw new ModelEditValidationException($"{id} is {what}. The connection library saves a CONNECTION (a primary member plus the member framing into it), a DETAIL (one member and a point on it) or a COMPONENT placed on members; obdedor_list_components on a member lists what it carries.");
            }

            // The kind word used in the notes and in the saved LibraryComponentInfo.
            var isConnection = component is Connection;
            var kind = isConnection ? "connection"
                     : component is Detail ? "detail"
                     : "component";
            var notes = new List<string>();
            // Unlike GetComponent, the dialog lookup here does not include searched folders.
            var dialog = LoadDialog(model, component, out var dialogSource);
            if (dialog == null) {
                notes.Add($"No dialog definition was read ({dialogSource}), so stored types were kept as they are.");
            }

            var attributes = new List<ComponentAttributeDto>();
            // Attributes are read in round-trip form, so doubles come back exact. Blank names are
            // dropped, and the rest are grouped by exact name so that a name stored under several
            // types is handled once.
            foreach (var group in ReadAttributes(component, roundTrip: true)
                .Where(a => a.Name.Trim().Length > 0)
                .GroupBy(a => a.Name, StringComparer.Ordinal)) {
                // ReadAttributes sorts by name with a stable sort, so same-name twins stay in the
                // order string, int, double.
                var twins = group.ToList();
                var field = dialog?.Fields.FirstOrDefault(f => f.Attribute == group.Key);
                ComponentAttributeValueDto stored;
                if (twins.Count == 1) {
                    stored = twins[0];
                } else {
                    // Among twins, the entry whose type matches the dialog field wins; otherwise
                    // the first non-string one; otherwise the first. Example: "t" stored as string
                    // "10" and double 10 with a double dialog field keeps the double. Without a
                    // dialog an int twin beats a double one.
                    stored = twins.FirstOrDefault(e => field?.Type != null && e.Type == field.Type)
                        ?? twins.FirstOrDefault(e => e.Type != "string")
                        ?? twins[0];
                }
                if (twins.Count > 1) {
                    // Each duplicate name leaves a note with every stored type and value and the
                    // one kept.
                    notes.Add($"'{group.Key}' is stored as " + string.Join(" and ", twins.Select(e => $"{e.Type} '{e.Value}'")) + $"; kept the {stored.Type} value.");
                }
                var type = stored.Type;
                // A text value is saved with the dialog's numeric type only when it parses as that
                // type. Example: string " 25 " with an int field becomes int "25". "25.0" with an
                // int field fails the int parse, since only a leading sign is allowed, and stays a
                // string. A missing field never matches.
                if (type == "string" && field?.Type is "int" or "double"
                    && (field.Type == "int"
                        ? int.TryParse(stored.Value.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)
                        : double.TryParse(stored.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))) {
                    type = field.Type;
                    notes.Add($"'{group.Key}' ({field.Label}) was stored as text '{stored.Value}'; saved as {type}, the dialog field's type.");
                }
                // Numeric values are trimmed, while string values are kept exactly as stored,
                // spaces included.
                attributes.Add(new ComponentAttributeDto(group.Key, type == "string" ? stored.Value : stored.Value.Trim(), type));
            }

            // What the component takes as input, and the members it is placed on. A plain
            // Component carries across the members in the inputs' order. A connection reads
            // its own pair, a detail its member and detail point.
            List<LibraryComponentInput>? inputs = null;
            LibraryDetailPlacement? detail = null;
            ComponentPartDto? primary;
            List<ComponentPartDto> parts;
            // For a plain component the members come from the single-object inputs that hold a
            // part, in input order. The first is taken as primary and the rest as secondaries, so
            // the order must match what apply expects.
            if (component is Component plain) {
                var readInputs = CustomComponentOperations.ReadInputs(plain);
                inputs = readInputs.Select(r => r.Input).ToList();
                var members = readInputs.Where(r => r.Part != null).Select(r => PartDto(r.Part!)).ToList();
                primary = members.FirstOrDefault();
                parts = members.Skip(1).ToList();
                // An empty input list, whether unreadable or genuinely empty, is noted as
                // unplaceable. Inputs of any kind other than single objects are noted as refused
                // by apply.
                if (inputs.Count == 0) {
                    notes.Add("The component's inputs could not be read, so apply cannot place it on other members.");
                } else if (inputs.Any(i => i.Kind != "object")) {
                    notes.Add($"Its inputs are {string.Join(", ", inputs.Select(i => i.Kind))}: only members (single objects) can be carried to other members, so apply refuses this entry; insert it with obdedor_insert_component kind=component instead.");
                }
            } else {
                (primary, parts) = Inputs(component);
                if (component is Detail readDetail) {
                    // A note from the placement read means the placement is null. Otherwise a
                    // readable placement adds a note describing it.
                    detail = CustomComponentOperations.ReadDetailPlacement(model, readDetail, out var placementNote);
                    if (placementNote != null) {
                        notes.Add(placementNote);
                    } else if (detail != null) {
                        notes.Add($"The detail sits {detail.Describe()} of its member; apply puts it at the same place on the member it is given.");
                    }
                }
            }
            // These notes only record what could not be read; the snapshot is still returned with
            // null or empty profiles.
            if (primary == null) {
                notes.Add($"The {kind}'s primary part could not be read, so no primary profile was taken from it.");
            }
            if (component is Connection && parts.Count == 0) {
                notes.Add("The connection's secondary parts could not be read, so no secondary profile was taken from it.");
            }

            // Connection and detail parameters that make the joint face its members; the
            // up vector only where auto direction is off.
            string? positionType = null;
            string? autoDirectionType = null;
            PointDto? upVector = null;
            // Only connections and details have these parameters. For a plain component both stay
            // null.
            switch (component) {
                case Connection joint:
                    // EnumName keeps a value only when it is in the list the insert tool accepts.
                    // Otherwise it leaves null plus a note, so the insert default is used later.
                    positionType = EnumName(() => joint.PositionType.ToString(), ComponentValidation.PositionTypeValues, "positionType", notes);
                    autoDirectionType = EnumName(() => joint.AutoDirectionType.ToString(), ComponentValidation.AutoDirectionTypeValues, "autoDirectionType", notes);
                    break;
                case Detail piece:
                    positionType = EnumName(() => piece.PositionType.ToString(), ComponentValidation.PositionTypeValues, "positionType", notes);
                    autoDirectionType = EnumName(() => piece.AutoDirectionType.ToString(), ComponentValidation.AutoDirectionTypeValues, "autoDirectionType", notes);
                    break;
            }
            // The up vector is read only when auto direction is exactly "AUTODIR_NA". A failing
            // read, or a component that is neither connection nor detail, gives null.
            Tekla.Structures.Geometry3d.Vector? up = autoDirectionType == "AUTODIR_NA"
                ? TryRead(() => component switch {
                    Connection jointUp => jointUp.UpVector,
                    Detail pieceUp => pieceUp.UpVector,
                    _ => null!
                })
                : null;
            // A vector no longer than 1e-9 is treated as unset and not saved. (0, 0, 1), of length
            // 1, is saved with a note.
            if (up != null && Math.Sqrt(up.X * up.X + up.Y * up.Y + up.Z * up.Z) > 1e-9) {
                upVector = new PointDto(up.X, up.Y, up.Z);
                notes.Add("Auto direction is off (AUTODIR_NA), so the fixed up vector was saved too: it is right only for joints oriented like this one.");
            }
            if (component.Number == -100000) {
                notes.Add("This is a plug-in: its attributes were read from the same tables as a system component's; not yet verified live.");
            }

            // This is the kind-count signature from CustomComponentOperations, not the detailed
            // listing above. When it cannot be read, no reference note is written and the snapshot
            // carries a null reference.
            var children = CustomComponentOperations.ReadChildren(component);
            var childrenStatus = StatusOf(component);
            if (children != null) {
                notes.Add($"Reference instance: {children.Describe()}" + (childrenStatus == null ? string.Empty : $", {childrenStatus}") + "; every apply compares what it builds with it.");
            }

            // The saved id is the GUID string, or the numeric id as text when the GUID is empty.
            var ident = ((ModelObject)component).Identifier;
            return new ComponentLibrarySnapshot(
                ident.GUID == Guid.Empty ? ident.ID.ToString(CultureInfo.InvariantCulture) : ident.GUID.ToString(),
                ident.ID, component.GetType().Name, component.Name ?? string.Empty, component.Number, attributes,
                primary?.Guid, primary?.Profile, parts.Select(s => s.Guid).ToList(), parts.Select(s => s.Profile ?? string.Empty).ToList(),
                positionType, autoDirectionType, upVector, notes,
                new LibraryComponentInfo {
                    Kind = kind, Detail = detail, Inputs = inputs,
                    ReferenceChildren = children,
                    ReferenceId = ident.ID,
                    ReferenceStatus = childrenStatus
                });
        });

        /// <summary>
        /// Any exception from the read gives null, which the caller treats as no up vector.
        /// </summary>
        private static Vector? TryRead(Func<Vector> read) {
            try { return read(); } catch { return null; }
        }

        /// <summary>
        /// A failed read and an unaccepted value both return null and add a note. The allowed check
        /// is ordinal and case-sensitive, so a value differing only in case is refused.
        /// </summary>
        private static string? EnumName(Func<string> read, string[] allowed, string name, List<string> notes) {
            string value;
            try { value = read(); } catch (Exception ex) {
                notes.Add($"{name} could not be read ({ex.Message}); the insert default applies.");
                return null;
            }
            if (allowed.Contains(value, StringComparer.Ordinal)) {
                return value;
            }
            notes.Add($"{name} reads '{value}', which obdedor_insert_component does not accept; the insert default applies.");
            return null;
        }

        /// <summary>
        /// The dialog definition of a component: a custom component's found by name in the
        /// custom dialog folders, any other by number in the Tekla installation's catalog.
        /// Null when none is read; source then says why.
        /// </summary>
        internal static ComponentDialog? LoadDialog(Model model, BaseComponent component, out string source, bool includeSearchedFolders = false) {
            // The root may be null. The custom branch below passes it on regardless, while the
            // built-in branch refuses to go on without an existing folder.
            var root = ComponentDialogCatalog.RootFromBinPath(TeklaRuntimeDiagnostics.TeklaBinPath);

            // A custom component carries number -1: its dialog is looked up by name.
            if (component.Number == -1) {
                try {
                    var hit = ComponentDialogCatalog.FindCustom(root, CustomDialogFolders(model), component.Name, out source, includeSearchedFolders);
                    if (hit != null) {
                        return hit;
                    }
                    source = "custom component: " + source;
                    return null;
                } catch (Exception ex) {
                    source = "reading the custom component's dialog file failed: " + ex.Message;
                    return null;
                }
            }

            // Built-in dialogs need the installation root to exist on disk.
            if (root == null || !Directory.Exists(root)) {
                source = "the Tekla installation folder is unknown (teklaBinPath)";
                return null;
            }
            try {
                // Find matches by number and name and sets source itself. An exception replaces
                // source with the failure message.
                return ComponentDialogCatalog.Find(root, component.Number, component.Name, out source);
            } catch (Exception ex) {
                source = "reading the dialog definitions failed: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Validates everything first, then either returns a dry-run preview or edits. The edit
        /// path checks for a running macro, loads the attribute file, sets each value, calls
        /// Modify(), reloads the component, reads each value back and diffs the parts before and
        /// after. It then logs and commits through CommitIfRequested.
        /// </summary>
        public static ModifyComponentResultDto ModifyComponent(Model model, string guid, IReadOnlyList<ParsedComponentAttribute> attributes, string? attributesFile, bool allowUnlisted, bool allowTypeChange, bool dryRun, bool commit, string? commitMessage, ILogger logger) => GlobalPlane.Run(model, () => {
            var component = RequireComponent(model, guid);
            // Values are read in display form, not round-trip form. These are the "before" values
            // reported and the types that given values are checked against.
            var stored = ByName(ReadAttributes(component, roundTrip: false));
            var dialog = LoadDialog(model, component, out var dialogSource);

            // A dialog label is accepted for the attribute it stands for when it names only
            // one; every swap is reported. Then each attribute's type is checked against
            // what is stored and what the dialog declares: an int field given as text or a
            // yes/no word is written as int, any other difference is refused unless
            // allowTypeChange. Every refusal comes before any edit.
            var notes = new Dictionary<string, string>(StringComparer.Ordinal);
            var errors = new List<string>();
            var prepared = new List<ParsedComponentAttribute>();
            foreach (var given in attributes) {
                // A foreach variable cannot be reassigned, so this copy is what gets renamed or
                // retyped below.
                var award = given;     // the foreach variable: fixed at iteration
                // The label lookup runs only when the name is neither stored nor a dialog
                // attribute, and a dialog was read. The label match is case-insensitive against
                // the trimmed name. With no label match, the name carries on unchanged into the
                // type checks.
                if (!stored.ContainsKey(award.Name)
                    && dialog is { Fields: var fields } && fields.All(f => f.Attribute != award.Name)) {
                    var byLabel = fields.Where(f => string.Equals(f.Label, award.Name.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                    // Several fields sharing one label but the same attribute still count as one,
                    // so the name is swapped. Example: "Bolt size" on a field for attribute
                    // "diameter" becomes "diameter", with a note stored under that attribute.
                    if (byLabel.Select(f => f.Attribute).Distinct().Count() == 1) {
                        notes[byLabel[0].Attribute] = $"'{award.Name}' is the dialog label of {byLabel[0].Attribute}.";
                        award = award with { Name = byLabel[0].Attribute };
                    } else if (byLabel.Count > 1) {
                        errors.Add($"The dialog label '{award.Name}' matches several attributes: " + string.Join(", ", byLabel.Select(f => $"{f.Attribute} ({f.Tab})")) + ". Use the attribute name.");
                        continue;
                    }
                }
                var field = dialog?.Fields.FirstOrDefault(f => f.Attribute == award.Name);
                stored.TryGetValue(award.Name, out var present);
                // The attribute counts as int when its dialog field says int, or when there is no
                // field and it is stored as int.
                var declared = field?.Type == "int" || (field == null && present?.Type == "int");
                bool repaired = false;
                // A non-int value for an int attribute is converted when
                // ComponentValidation.TryIntValue yields a whole number. The flag it gets is true
                // when the field's type word is yes/no or the value was given as a string.
                if (declared && award.Type != "int"
                    && ComponentValidation.TryIntValue(award.RawValue, ComponentDialogCatalog.IsYesNo(field?.TypeWord) || award.Type == "string", out var whole)) {
                    // Notes for one attribute are appended to any earlier note, such as the label
                    // swap, rather than replacing it.
                    notes[award.Name] = (notes.TryGetValue(award.Name, out var prior) ? prior + " " : string.Empty)
                        + $"Written as int {whole.ToString(CultureInfo.InvariantCulture)} ("
                        + (field == null ? "it is stored as int" : $"the dialog field is {field.TypeWord}")
                        + $"; {award.Type} '{award.RawValue}' was given).";
                    // The rebuilt attribute keeps the raw text for reporting, drops the string
                    // value and carries the whole number as IntValue.
                    award = new ParsedComponentAttribute(award.Name, "int", award.RawValue, null, whole, 0d);
                    repaired = true;
                } else if (field?.Type == "int" && award.Type == "int" && present != null && present.Type != "int") {
                    repaired = true;
                    notes[award.Name] = (notes.TryGetValue(award.Name, out var prior) ? prior + " " : string.Empty)
                        + $"It was stored as {present.Type} ({present.Value}); the dialog field is {field.TypeWord}, so it is written as int.";
                }

                if (present != null) {
                    // A stored text that parses as a number, given now as int or double, is
                    // accepted as a repair from text. Example: stored string "12.5" given as
                    // double 12.5 passes. Stored double given as string fails unless
                    // allowTypeChange.
                    bool fractional = present.Type == "string" && award.Type != "string"
                        && double.TryParse(present.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                    if (fractional && !repaired) {
                        notes[award.Name] = (notes.TryGetValue(award.Name, out var prior) ? prior + " " : string.Empty)
                            + $"Repaired: it was stored as text ('{present.Value}'), which the dialog cannot show.";
                    } else if (!repaired && present.Type != award.Type && !allowTypeChange) {
                        errors.Add($"'{award.Name}' is stored as {present.Type} ({present.Value}); you gave {award.Type}. Use type {present.Type}, or allowTypeChange=true if the stored type is itself wrong.");
                        continue;
                    }
                } else if (field != null) {
                    if (field.Type != null && field.Type != award.Type && !allowTypeChange) {
                        errors.Add($"'{award.Name}' ({field.Label}) is a {field.TypeWord} field in the dialog, so its type is {field.Type}; you gave {award.Type}.");
                        continue;
                    }
                    notes[award.Name] = (notes.TryGetValue(award.Name, out var prior) ? prior + " " : string.Empty)
                        + $"Was at the component default; dialog field '{field.Label}'.";
                } else if (ComponentEditOperations.ReadOne(component, award.Name, award.Type) == null && !allowUnlisted) {
                    var near = dialog == null ? null
                        : string.Join(", ", dialog.Fields.Where(f => award.Name.Split(' ', '_').Any(w => w.Length > 2 && f.Label.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).Take(8).Select(f => $"{f.Label} = {f.Attribute}"));
                    errors.Add($"'{award.Name}' is neither stored on this {component.GetType().Name}, nor a field of its dialog, nor readable from it. " + (dialog == null ? "No dialog definition could be read to check the name." : $"Dialog fields with similar wording: {near}.") + " Pass allowUnlisted=true only if you are sure of the name.");
                    continue;
                }
                prepared.Add(award);
            }
            // All refusals are joined into one exception, so a single bad attribute blocks every
            // change and nothing is written.
            if (errors.Count > 0) {
                throw new ModelEditValidationException(string.Join(" | ", errors));
            }
            // From here on, attributes holds the renamed and retyped values, not the caller's
            // originals.
            attributes = prepared;
            // The parts before the edit serve both the dry-run answer and the diff after Modify.
            var beforeParts = CreatedObjects(component);

            // A dry run skips the macro check and every edit. Each entry carries the stored value,
            // a null read-back and a success flag, and the before parts are given as both before
            // and after, with no part changes.
            if (dryRun) {
                var would = attributes.Select(a => {
                    stored.TryGetValue(a.Name, out var s);
                    return new ComponentAttributeChangeDto(a.Name, a.Type, s?.Value, s?.Type, null, true, $"DRY RUN: would set to {a.RawValue}." + (notes.TryGetValue(a.Name, out var n) ? " " + n : string.Empty));
                }).ToList();
                return new ModifyComponentResultDto(ModelEditValidation.Summarize(attributes.Count, attributes.Count, true, commit, null, true, null, 0), guid, component.Name, component.Number, StatusOf(component), would, beforeParts.Parts, beforeParts.Parts, Array.Empty<string>());
            }

            // Modify regenerates the component's parts, which edits the model: not while a
            // macro runs.
            MacroGuard.ThrowIfMacroRunning();

            // An attribute file is loaded first; the given values are set over it.
            if (!string.IsNullOrWhiteSpace(attributesFile)) {
                // The file is loaded before any given value is set, so the given values win over
                // the file. A failed load throws before SetAttribute or Modify is called.
                if (!component.LoadAttributesFromFile(attributesFile)) {
                    throw new ModelEditValidationException($"Tekla could not load the attribute file '{attributesFile}' for this component.");
                }
            }
            // The value field matching the type is written. A string attribute with a null string
            // value is written as empty.
            foreach (var a in attributes) {
                switch (a.Type) {
                    case "int":    component.SetAttribute(a.Name, a.IntValue); break;
                    case "double": component.SetAttribute(a.Name, a.DoubleValue); break;
                    default:       component.SetAttribute(a.Name, a.StringValue ?? string.Empty); break;
                }
            }
            bool modified;
            // An exception from Modify() is logged and treated as a rejected Modify, and the
            // read-back still runs.
            try {
                modified = component.Modify();
            } catch (Exception ex) {
                logger.LogWarning(ex, "modify component {Guid} threw.", guid);
                modified = false;
            }
            // Select() reloads the component from the model, so the values, status and children
            // read after it reflect what Tekla kept.
            component.Select();

            // Each value is read back with the type it was written as. It counts as applied only
            // when Modify succeeded and SameValue accepts the read-back.
            var changes = attributes.Select(a => {
                stored.TryGetValue(a.Name, out var s);
                var after = ComponentEditOperations.ReadOne(component, a.Name, a.Type);
                bool matches = modified && after != null && ComponentEditOperations.SameValue(after, a);
                return new ComponentAttributeChangeDto(a.Name, a.Type, s?.Value, s?.Type, after, matches,
                    (!modified ? "Tekla rejected Modify(); nothing was applied."
                        : matches ? "Set and applied."
                        : "Modify succeeded but the value read back is " + (after ?? "(none)") + ".")
                    + (notes.TryGetValue(a.Name, out var n) ? " " + n : string.Empty));
            }).ToList();
            var afterParts = CreatedObjects(component);
            // The part diff shows which name/profile/material counts the regeneration changed.
            var changedParts = DiffParts(beforeParts.Parts, afterParts.Parts);
            var status = StatusOf(component);
            logger.LogInformation("MUTATION modify component guid={Guid} name={Name} number={Number} attributes={Attributes} modified={Modified} status={Status} partChanges={PartChanges}",
                guid, component.Name, component.Number, string.Join(" ", attributes.Select(a => a.Name + "=" + a.RawValue)), modified, status, changedParts.Count == 0 ? "none" : string.Join(" | ", changedParts));
            // Only attributes whose read-back matched count as accepted in the summary.
            int accepted = changes.Count(c => c.Success);
            // The commit decision is handed to CommitIfRequested together with the Modify outcome
            // and the commit flag. Its message comes back for the summary.
            bool? committed = ModelEditOperations.CommitIfRequested(model, false, commit, modified, commitMessage, "modify_component", logger, out var commitMessageResult);

            return new ModifyComponentResultDto(ModelEditValidation.Summarize(attributes.Count, accepted, false, commit, committed, modified, commitMessageResult, 0), guid, component.Name, component.Number, status, changes, beforeParts.Parts, afterParts.Parts, changedParts) {
                OtherObjectsBefore = beforeParts.Others,
                OtherObjectsAfter = afterParts.Others,
                ReadBack = "State after the change, read back from Tekla: changes[].after, status, partsAfter. No obdedor_get_component needed to verify."
            };
        });

        /// <summary>
        /// A weld as the user reads it: its type word, with the size when one is set;
        /// "-" for a type without a word.
        /// </summary>
        internal static string WeldWord(string type, double size) => SketchGeometryReader.WeldTypeWord(type) is { } word
            ? !(size > 0) ? word : word + " " + size.ToString("0.#", CultureInfo.InvariantCulture)
            : "-";

        /// <summary>
        /// Either a missing object or one that is not a component throws a validation exception.
        /// Resolve's reason is used when nothing was found.
        /// </summary>
        private static BaseComponent RequireComponent(Model model, string guid) {
            var modelObject = ModelEditOperations.Resolve(model, guid, out var reason);
            if (modelObject is not BaseComponent component) {
                throw modelObject is null
                    ? new ModelEditValidationException(reason!)
                    : new ModelEditValidationException($"Object {guid} is a {modelObject.GetType().Name}, not a component. Use obdedor_list_components on the part to find the GUIDs of its connections.");
            }
            return component;
        }

        /// <summary>
        /// One entry per name. When a name is stored under several types the string entry is kept:
        /// "t" stored as string "10" and as double 10 maps to the string.
        /// </summary>
        private static Dictionary<string, ComponentAttributeValueDto> ByName(IEnumerable<ComponentAttributeValueDto> attributes) =>
            attributes.GroupBy(a => a.Name).ToDictionary(g => g.Key, g => g.FirstOrDefault(a => a.Type == "string") ?? g.First());

        /// <summary>
        /// Every stored user attribute, read per type (string, int, double); a name stored
        /// under more than one type is listed once per type.
        /// </summary>
        internal static List<ComponentAttributeValueDto> ReadAttributes(ModelObject component, bool roundTrip = false) {
            var result = new List<ComponentAttributeValueDto>();
            void Add(Func<Hashtable, bool> read, string type) {
                var table = new Hashtable();
                try {
                    read(table);
                } catch {
                    return;
                }
                foreach (DictionaryEntry entry in table) {
                    // Round-trip form: a stored double written so it reads back exactly.
                    var text = roundTrip && entry.Value is double d
                        ? d.ToString("R", CultureInfo.InvariantCulture)
                        : Format(entry.Value);
                    result.Add(new ComponentAttributeValueDto(entry.Key.ToString() ?? string.Empty, type, text));
                }
            }

            Add(table => component.GetStringUserProperties(ref table), "string");
            Add(table => component.GetIntegerUserProperties(ref table), "int");
            Add(table => component.GetDoubleUserProperties(ref table), "double");
            return result.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns null when GetAttribute reports false, and callers take that as unreadable.
        /// Doubles use "0.###" to match the display form of ReadAttributes.
        /// </summary>
        private static string? ReadOne(BaseComponent component, string name, string type) {
            switch (type) {
                case "int": { int v = 0; return component.GetAttribute(name, ref v) ? v.ToString(CultureInfo.InvariantCulture) : null; }
                case "double": { double v = 0; return component.GetAttribute(name, ref v) ? v.ToString("0.###", CultureInfo.InvariantCulture) : null; }
                default: { string v = string.Empty; return component.GetAttribute(name, ref v) ? v : null; }
            }
        }

        /// <summary>
        /// Doubles match within 1e-3, which tolerates the three-decimal read-back: 12.3456 set and
        /// read back as "12.346" differs by 0.0004 and matches. Strings must match exactly, and a
        /// null string value compares as empty.
        /// </summary>
        private static bool SameValue(string after, ParsedComponentAttribute attribute) => attribute.Type switch {
            "int" => int.TryParse(after, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i) && i == attribute.IntValue,
            "double" => double.TryParse(after, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && Math.Abs(d - attribute.DoubleValue) < 1e-3,
            _ => after == (attribute.StringValue ?? string.Empty)
        };

        /// <summary>
        /// The objects a component made, read through its children: parts, with their
        /// profiles, plus a count of the rest; the profiles are what a Modify's
        /// regeneration changes.
        /// </summary>
        private static (List<ComponentPartDto> Parts, int Others) CreatedObjects(BaseComponent component) {
            var parts = new List<ComponentPartDto>();
            int others = 0;
            try {
                var children = ((ModelObject)component).GetChildren();
                while (children.MoveNext()) {
                    if (children.Current is Part part) {
                        parts.Add(PartDto(part));
                    } else if (children.Current != null) {
                        others++;
                    }
                }
            } catch {
                // Children that cannot be read are left out.
            }
            return (parts, others);
        }

        /// <summary>
        /// The main and secondary parts of a connection, seam or detail (a detail has no
        /// secondary parts).
        /// </summary>
        private static (ComponentPartDto? Primary, List<ComponentPartDto> Secondary) Inputs(BaseComponent component) {
            try {
                switch (component) {
                    case Connection connection:
                        return (connection.GetPrimaryObject() is Part primary ? PartDto(primary) : null,
                            (connection.GetSecondaryObjects() ?? new System.Collections.ArrayList()).OfType<Part>()
                                .Select(PartDto).ToList());
                    case Seam seam:
                        return (seam.GetPrimaryObject() is Part mainPart ? PartDto(mainPart) : null,
                            (seam.GetSecondaryObjects() ?? new System.Collections.ArrayList()).OfType<Part>()
                                .Select(PartDto).ToList());
                    case Detail detail:
                        return (detail.GetPrimaryObject() is Part handlePart ? PartDto(handlePart) : null, new List<ComponentPartDto>());
                }
            } catch {
                // Inputs that cannot be read leave the lists empty.
            }
            return (null, new List<ComponentPartDto>());
        }

        /// <summary>
        /// The role and position come from ObjectSummaries. The profile and material are read
        /// directly from the part.
        /// </summary>
        internal static ComponentPartDto PartDto(Part part) {
            var summary = ObjectSummaries.From(part);
            return new ComponentPartDto(
                part.Identifier.GUID.ToString(),
                part.GetType().Name,
                part.Name,
                part.Profile.ProfileString,
                part.Material.MaterialString,
                part.Identifier.ID,
                summary.Role,
                summary.At);
        }

        /// <summary>
        /// Difference of two part lists counted per name/profile/material; for a Modify,
        /// the regeneration that changed its profiles shows as -1/+1 entries.
        /// </summary>
        private static List<string> DiffParts(IReadOnlyList<ComponentPartDto> before, IReadOnlyList<ComponentPartDto> after) {
            string Key(ComponentPartDto p) => p.Name + " " + p.Profile + " " + p.Material;
            var beforeCount = before.GroupBy(Key).ToDictionary(g => g.Key, g => g.Count());
            var afterCount = after.GroupBy(Key).ToDictionary(g => g.Key, g => g.Count());
            var changes = new List<string>();
            foreach (var key in beforeCount.Keys.Union(afterCount.Keys).OrderBy(k => k, StringComparer.Ordinal)) {
                beforeCount.TryGetValue(key, out var b);
                afterCount.TryGetValue(key, out var a);
                if (a != b) {
                    changes.Add($"{key}: {b} -> {a}");
                }
            }
            return changes;
        }

        /// <summary>
        /// Only connections and details report a status. Seams and plain components give null.
        /// </summary>
        internal static string? StatusOf(BaseComponent component) => component switch {
            Connection connection => connection.Status.ToString(),
            Detail detail => detail.Status.ToString(),
            _ => null
        };

        /// <summary>
        /// Numbers are formatted with the invariant culture, and doubles are limited to three
        /// decimals, so stored text does not depend on the machine's locale.
        /// </summary>
        private static string Format(object? value) => value switch {
            null => string.Empty,
            double d => d.ToString("0.###", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };

        /// <summary>
        /// Groups by key with an ordinal comparison and keeps the first MaxChildIds ids. The most
        /// frequent come first, and ties are sorted by type name.
        /// </summary>
        internal static List<ComponentChildCountDto> Counted(List<(string Key, int Id)> items) =>
            items.GroupBy(i => i.Key, StringComparer.Ordinal)
                .Select(g => new ComponentChildCountDto(g.Key, g.Count(), g.Select(i => i.Id).Take(MaxChildIds).ToList()))
                .OrderByDescending(c => c.Count).ThenBy(c => c.Type, StringComparer.Ordinal)
                .ToList();
    }
}

namespace TeklaMcpServer.Services {
    /// <summary>What a placed component carries: its inputs, a detail's place on its member, and the children it built.</summary>
    internal static partial class CustomComponentOperations {
        /// <summary>A component's inputs in order: each as a kind (object, objects, point, points, polygon), with the part of a single-object input.</summary>
        public static List<(LibraryComponentInput Input, Part? Part)> ReadInputs(Component component) {
            // A failing or null input read gives an empty list, which ReadForLibrary reports as
            // inputs that could not be read. The order of the result is the order of the inputs.
            var inputs = new List<(LibraryComponentInput, Part?)>();
            ComponentInput? read;
            try { read = component.GetComponentInput(); } catch (Exception) { return inputs; }
            if (read == null) {
                return inputs;
            }
            // Entries that are not InputItem are skipped without leaving a gap, so the result can
            // be shorter than the raw input list.
            foreach (object item in read) {
                if (item is not InputItem input) {
                    continue;
                }
                object data = input.GetData();
                switch (input.GetInputType()) {
                    case InputItem.InputTypeEnum.INPUT_1_OBJECT:
                        var part = data as Part;
                        // The part is kept only when the single object is a Part. Any other object
                        // still records its type name but gives no member or profile.
                        inputs.Add((new LibraryComponentInput { Kind = "object", ObjectType = data?.GetType().Name, Profile = part?.Profile?.ProfileString }, part));
                        break;
                    case InputItem.InputTypeEnum.INPUT_N_OBJECTS:
                        // The count is written as text, for example "3 objects". Data that is not
                        // an ArrayList leaves only " objects".
                        inputs.Add((new LibraryComponentInput { Kind = "objects", ObjectType = (data as ArrayList)?.Count.ToString(CultureInfo.InvariantCulture) + " objects" }, null));
                        break;
                    case InputItem.InputTypeEnum.INPUT_1_POINT:
                        inputs.Add((new LibraryComponentInput { Kind = "point" }, null));
                        break;
                    case InputItem.InputTypeEnum.INPUT_2_POINTS:
                        inputs.Add((new LibraryComponentInput { Kind = "points" }, null));
                        break;
                    // Every other input type, without further checks, is recorded as "polygon".
                    default:
                        inputs.Add((new LibraryComponentInput { Kind = "polygon" }, null));
                        break;
                }
            }
            return inputs;
        }

        /// <summary>Where a detail sits on its member (end, distance along, off the axis); null with a note when it cannot be read.</summary>
        public static LibraryDetailPlacement? ReadDetailPlacement(Model model, Detail detail, out string? note) {
            // Both the member and the reference point must be read before the detail can be
            // measured. Otherwise the note explains the null result.
            note = null;
            ModelObject? primary = detail.GetPrimaryObject();
            Point? point = detail.GetReferencePoint();
            if (primary is not Part || point == null) {
                note = "The detail's member or reference point could not be read, so its place on the member was not recorded.";
                return null;
            }
            try {
                // Only ModelEditValidationException from the measurement is turned into a note.
                // Any other exception propagates to the caller.
                MemberFrame frame = MemberFrameOperations.Measure(model, primary, "the detail's member");
                return DetailPlacementMath.From(frame.StartFace, frame.Along, frame.Up, frame.Side, frame.Length,
                    new Vec3(point.X, point.Y, point.Z), detail.DetailType.ToString());
            } catch (ModelEditValidationException ex) {
                note = "The detail's member could not be measured (" + ex.Message + "), so its place on the member was not recorded.";
                return null;
            }
        }

        /// <summary>The open model's name and folder.</summary>
        public static (string Name, string Folder) ModelNameAndFolder(Model model) {
            // Unlike CustomDialogFolders, a failing model path read is not caught here.
            return (model.GetInfo()?.ModelName ?? string.Empty, ModelOutputOperations.GetModelPath(model));
        }

        /// <summary>Whether the folder holds the dialog file (name.inp) of a component of that name.</summary>
        public static bool HasDialogFile(string folder, string name) {
            // An ArgumentException from building the path, such as one raised by a bad folder
            // string, is answered with false.
            try { return File.Exists(Path.Combine(folder, CustomComponentFiles.SafeFileName(name) + ".inp")); }
            catch (ArgumentException) { return false; }
        }

        /// <summary>The open model's catalog entry of a custom component (number -1) by name; Found false when it has none.</summary>
        public static CustomCatalogRead ReadCatalogItem(string name) {
            // Returns the first catalog entry numbered -1 whose name equals the trimmed given
            // name, ignoring case. A failing catalog read gives Found false with the error text.
            try {
                var items = new CatalogHandler().GetComponentItems();
                while (items.MoveNext()) {
                    var item = items.Current;
                    if (item != null && item.Number == -1 && string.Equals(item.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase)) {
                        return new CustomCatalogRead(item.Name, true, item.UIName, item.Type.ToString(), null, item.AttributeFileExtension, null);
                    }
                }
                return new CustomCatalogRead(name ?? string.Empty, false, null, null, null, null, null);
            } catch (Exception ex) {
                return new CustomCatalogRead(name ?? string.Empty, false, null, null, null, null, "the catalog could not be read: " + ex.Message);
            }
        }

        /// <summary>What the open model knows of a custom component: its dialog folders, catalog entry and settings files.</summary>
        public static CustomDefinitionRead ReadDefinition(Model model, string name) {
            // Folders, catalog entry and settings list are read in one pass. The settings list is
            // filtered by the catalog's attribute file extension, which is null when the component
            // is not found.
            var (modelName, folder) = ModelNameAndFolder(model);
            CustomCatalogRead catalog = ReadCatalogItem(name);
            return new CustomDefinitionRead(ComponentEditOperations.CustomDialogFolders(model), catalog,
                ComponentSettingsOperations.List(model, -1, name, catalog.AttributeFileExtension), modelName, folder);
        }

        /// <summary>
        /// Exports a custom component's catalog entry through the host to
        /// &lt;project folder&gt;/components/&lt;name&gt;.uel, with the model's dialog file (.inp) beside it.
        /// An existing export is replaced only with overwrite; a dry run writes nothing.
        /// </summary>
        public static ExportCustomComponentResultDto Export(Model model, string name, ConnectionLibrarySettings settings, bool overwrite, ILogger logger, bool dryRun) {
            // The export target and the replaced flag are decided before anything is written. The
            // .inp source is the first dialog folder that has the file.
            var (modelName, modelFolder) = ModelNameAndFolder(model);
            CustomCatalogRead catalog = ReadCatalogItem(name);
            if (!catalog.Found) {
                throw new ModelEditValidationException("'" + name + "' is not a custom component in the open model's catalog"
                    + (catalog.Error == null ? string.Empty : " (" + catalog.Error + ")") + ": obdedor_find_component_types query '*' lists the ones it has.");
            }
            string folder = CustomComponentFiles.ExportFolder(settings, modelName, modelFolder);
            string safe = CustomComponentFiles.SafeFileName(catalog.Name);
            string uel = Path.Combine(folder, safe + ".uel");
            bool replaced = File.Exists(uel);
            string? inpSource = ComponentEditOperations.CustomDialogFolders(model).Select(f => Path.Combine(f, safe + ".inp")).FirstOrDefault(File.Exists);
            string? inp = inpSource == null ? null : Path.Combine(folder, safe + ".inp");
            // File size and existence are read when Result is called, so a refused or dry run
            // reports any file that already exists. "Replaced" is reported only for a successful
            // real export over an existing file.
            ExportCustomComponentResultDto Result(bool ok, string file, string message) =>
                new ExportCustomComponentResultDto(ok, catalog.Name, catalog.CatalogType, catalog.Version, file,
                    File.Exists(file) ? new FileInfo(file).Length : null, replaced && ok && !dryRun, inp, inpSource, message);
            // An existing export without overwrite stops here, before any folder is created or
            // anything is selected.
            if (replaced && !overwrite) {
                return Result(false, uel, uel + " exists already; nothing was written. Pass overwrite=true to replace it.");
            }
            string dialogNote = inp == null
                ? " No dialog file (" + safe + ".inp) was found in the model's dialog folders, so only the definition is exported."
                : " Its dialog file " + inpSource + " goes beside it.";
            // A dry run returns before the folder is created, so nothing touches the disk.
            if (dryRun) {
                return Result(true, uel, "Dry run: would export '" + catalog.Name + "' to " + uel + "." + dialogNote + " Nothing was written.");
            }
            Directory.CreateDirectory(folder);
            var item = new ComponentItem();
            // The entry is selected by name and number -1. A failed select returns a failure
            // without writing an export.
            if (!item.Select(catalog.Name, -1)) {
                return Result(false, uel, "Tekla could not select '" + catalog.Name + "' in the component catalog; nothing was exported.");
            }
            string target = uel;
            // Export can change the target path, so the result reports the path Tekla used. A true
            // return without a file on disk still counts as a failure.
            if (!item.Export(ref target) || !File.Exists(target)) {
                return Result(false, target, "Tekla did not write the export of '" + catalog.Name + "' to " + target + ".");
            }
            // The dialog file is copied, overwriting, only when its source is not already the
            // target; full paths are compared ignoring case.
            if (inpSource != null && !string.Equals(Path.GetFullPath(inpSource), Path.GetFullPath(inp!), StringComparison.OrdinalIgnoreCase)) {
                File.Copy(inpSource, inp!, true);
            }
            logger.LogInformation("Exported custom component {Name} to {File}.", catalog.Name, target);
            return Result(true, target, "Exported '" + catalog.Name + "' to " + target + "." + dialogNote);
        }

        /// <summary>
        /// Imports a custom component export (.uel) into the open model's catalog. The host's import
        /// replaces a component of the same name without a warning, so a name the catalog already has
        /// comes in renamed (&lt;name&gt;_import) from a renamed copy of the file. A real run needs confirm.
        /// </summary>
        public static ImportCustomComponentResultDto Import(Model model, string path, bool dryRun, bool confirm, ILogger logger) {
            // The file must exist and must define exactly one component name. Anything else is
            // refused before the catalog is read.
            if (!File.Exists(path)) {
                throw new ModelEditValidationException("There is no file " + path + " to import.");
            }
            CustomComponentPackage package = CustomComponentPackage.ReadExport(path);
            IReadOnlyList<string> names = package.ComponentNames;
            if (names.Count != 1) {
                throw new ModelEditValidationException(path + " defines " + (names.Count == 0 ? "no component" : names.Count + " components (" + string.Join(", ", names) + ")") + "; an import takes a file of one.");
            }
            string name = names[0];
            // This catalog read both detects a name clash and serves as the baseline for what the
            // import adds.
            List<CustomCatalogItemDto> before = CustomCatalogItems();
            CustomCatalogItemDto? existing = before.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            string importedAs = name;
            CustomComponentRename? rename = null;
            // A clashing name is given a free import name by FreeImportName, checked against the
            // catalog read above, and the package is renamed to it. When no free name is left,
            // nothing is imported.
            if (existing != null) {
                importedAs = CustomComponentPackage.FreeImportName(name, n => before.Any(i => string.Equals(i.Name, n, StringComparison.OrdinalIgnoreCase)))
                    ?? throw new ModelEditValidationException("'" + name + "' is in the catalog and every free import name (" + name + "_import to _import99) is taken too; nothing was imported.");
                rename = package.Rename(name, importedAs);
            }
            // The dialog file is looked for next to the .uel, with the same base name.
            string? sideInp = Path.ChangeExtension(path, ".inp");
            sideInp = File.Exists(sideInp) ? sideInp : null;
            // The dialog goes to the first custom dialog folder, or to the .uel's own folder when
            // there is none, under the imported name.
            string dialogTarget = Path.Combine(ComponentEditOperations.CustomDialogFolders(model).FirstOrDefault() ?? Path.GetDirectoryName(path)!, importedAs + ".inp");
            string renamedNote = rename == null ? string.Empty : "'" + name + "' is in the catalog already, so it comes in as '" + importedAs + "'. ";
            ImportCustomComponentResultDto Result(bool ok, IReadOnlyList<CustomCatalogItemDto> arrived, string? inModel, string? copiedTo, string message) =>
                new ImportCustomComponentResultDto(ok, dryRun, path, name, importedAs, existing != null, existing, arrived, inModel, copiedTo, message) {
                    Renamed = rename == null ? null : true,
                    RenamedParts = rename?.Changes,
                    LeftAlone = rename == null || rename.LeftAlone.Count == 0 ? null : rename.LeftAlone,
                };
            // Without confirm, even a non-dry run only describes the plan. The ok flag then equals
            // dryRun, so a missing confirm reports false.
            if (dryRun || !confirm) {
                return Result(dryRun, Array.Empty<CustomCatalogItemDto>(), null, null, (dryRun ? "Dry run: " : "Nothing was imported: a real import needs confirm=true. ")
                    + renamedNote + "It would import '" + importedAs + "' from " + path + ". " + CustomComponentImportText.DialogPlan(sideInp, dialogTarget));
            }

            string importFile = path;
            if (rename != null) {
                // A renamed package is written into its own new temporary folder, so the source
                // .uel is left unchanged.
                importFile = Path.Combine(Path.GetTempPath(), "mibetia-import-" + Guid.NewGuid().ToString("N"), CustomComponentFiles.SafeFileName(importedAs) + ".uel");
                Directory.CreateDirectory(Path.GetDirectoryName(importFile)!);
                File.WriteAllBytes(importFile, rename.Package.ToFile());
            }
            // Invalidate is called right after the import, before the catalog is read again.
            bool imported = new CatalogHandler().ImportCustomComponentItems(importFile);
            ModelComponentCatalog.Invalidate();
            List<CustomCatalogItemDto> after = CustomCatalogItems();
            // New entries are those not in the earlier list by the DTO's equality. A replaced
            // entry with changed fields would also show here.
            var arrivedNow = after.Where(a => !before.Contains(a)).ToList();
            // For a clash, the same-named entry is read again so the result can show whether the
            // import left it unchanged.
            CustomCatalogItemDto? existingAfter = existing == null ? null : after.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            bool came = after.Any(i => string.Equals(i.Name, importedAs, StringComparison.OrdinalIgnoreCase));
            // If the dialog file is already at the target, it counts as arriving with the import.
            // Otherwise the side .inp is copied only when the component came in, and an existing
            // file is never overwritten.
            bool arrivedWithImport = File.Exists(dialogTarget);
            string? copiedTo = null;
            if (!arrivedWithImport && sideInp != null && came) {
                Directory.CreateDirectory(Path.GetDirectoryName(dialogTarget)!);
                File.Copy(sideInp, dialogTarget, false);
                copiedTo = dialogTarget;
            }
            string? inModel = File.Exists(dialogTarget) ? dialogTarget : null;
            logger.LogInformation("MUTATION import custom component {Name} as {ImportedAs} from {File}: {Result}.", name, importedAs, path, imported && came);
            // Success needs both a true import result and the imported name in the catalog
            // afterwards. The failure text says which of the two failed.
            string message = imported && came
                ? renamedNote + "Imported '" + importedAs + "' into the catalog. " + CustomComponentImportText.DialogOutcome(inModel, copiedTo, arrivedWithImport, sideInp != null)
                  + " Save the model in Tekla to keep it."
                : "Tekla did not import " + importFile + (imported ? " ('" + importedAs + "' is not in the catalog afterwards)." : ".");
            // The with-expression adds the renamed temp file and the before and after state of the
            // clashing entry to the common result.
            return Result(imported && came, arrivedNow, inModel, copiedTo, message) with {
                RenamedFile = rename == null ? null : importFile,
                ExistingAfter = existingAfter,
                ExistingUnchanged = existing == null ? null : existing == existingAfter,
            };
        }

        /// <summary>The custom components (number -1) of the open model's catalog.</summary>
        private static List<CustomCatalogItemDto> CustomCatalogItems() {
            // No exception is caught here, so a failing catalog read stops the import.
            var items = new List<CustomCatalogItemDto>();
            var all = new CatalogHandler().GetComponentItems();
            while (all.MoveNext()) {
                if (all.Current is { Number: -1 } item) {
                    items.Add(new CustomCatalogItemDto(item.Name, item.UIName, item.Type.ToString(), null));
                }
            }
            return items;
        }

        /// <summary>The point on a member where a detail saved with <paramref name="placement"/> goes; ArgumentException when the member has no such place.</summary>
        public static PointDto DetailReferencePoint(Model model, string primaryGuid, LibraryDetailPlacement placement) {
            ModelObject member = ModelEditOperations.Resolve(model, primaryGuid, out string? error)
                ?? throw new ArgumentException(error ?? "the member " + primaryGuid + " was not found");
            MemberFrame frame = MemberFrameOperations.Measure(model, member, "the detail's member");
            // A distance up to 0.5 beyond the member's length is tolerated. Example: a 3000 mm
            // member accepts 3000.4 but refuses 3001.
            if (placement.Along > frame.Length + 0.5) {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "the member is {0:0.#} mm long, shorter than the {1:0.#} mm the detail sits from its {2}", frame.Length, placement.Along, placement.End));
            }
            Vec3 point = DetailPlacementMath.PointOn(placement, frame.StartFace, frame.Along, frame.Up, frame.Side, frame.Length);
            return new PointDto(point.X, point.Y, point.Z);
        }

        /// <summary>The parameters a component's dialog exposes (a custom component's own dialog file by name, a built-in one by number), with where they were read.</summary>
        public static IReadOnlyList<ExposedParameter> ExposedParameters(Model model, string name, int number, out string source) {
            string? root = ComponentDialogCatalog.RootFromBinPath(TeklaRuntimeDiagnostics.TeklaBinPath);
            ComponentDialog? dialog;
            if (number == -1) {
                dialog = ComponentDialogCatalog.FindCustom(root, ComponentEditOperations.CustomDialogFolders(model), name, out source, true);
            } else if (root == null || !Directory.Exists(root)) {
                source = "the Tekla installation folder is unknown, so the component's dialog could not be read";
                return Array.Empty<ExposedParameter>();
            } else {
                dialog = ComponentDialogCatalog.Find(root, number, name, out source);
            }
            // Fields without an attribute name are dropped. A field without a declared type is
            // listed as "string".
            return dialog?.Fields.Where(f => f.Attribute.Length > 0)
                .Select(f => new ExposedParameter(f.Attribute, f.Label, f.Type ?? "string", f.Tab) { TypeWord = f.TypeWord })
                .ToList() ?? (IReadOnlyList<ExposedParameter>)Array.Empty<ExposedParameter>();
        }

        /// <summary>Reads a built component back and compares its children with the reference instance's.</summary>
        public static ComponentVerificationDto Verify(Model model, int? id, string guid, ComponentChildrenSignature reference,
            string targetProfiles, string referenceProfiles, IReadOnlyList<string> overrides) {
            // A numeric id is used when given; otherwise the GUID is resolved.
            ModelObject? found = id is int known ? model.SelectModelObject(new Tekla.Structures.Identifier(known)) : ModelEditOperations.Resolve(model, guid, out _);
            // When nothing is read back, the result carries no status or children and lists a
            // single difference.
            if (found is not BaseComponent component) {
                var missing = new List<string> { "the built component could not be read back" };
                return new ComponentVerificationDto(guid, id, null, null, reference, false, missing, ComponentChildrenCheck.Summary(false, missing, null, reference != null));
            }
            string? status = ComponentEditOperations.StatusOf(component);
            // The children of the built component are read here with the same kind counts as the
            // saved reference, so the two can be compared.
            ComponentChildrenSignature? children = ReadChildren(component);
            var (matches, differences) = ComponentChildrenCheck.Compare(reference, children, status, targetProfiles, referenceProfiles, overrides);
            return new ComponentVerificationDto(guid, component.Identifier.ID, status, children, reference, matches, differences,
                ComponentChildrenCheck.Summary(matches, differences, children, reference != null));
        }

        /// <summary>The children a component built, counted by kind with the parts' profiles; null when they cannot be read.</summary>
        public static ComponentChildrenSignature? ReadChildren(BaseComponent component) {
            try {
                var profiles = new List<string>();
                var otherTypes = new List<string>();
                int bolts = 0, welds = 0, cuts = 0, components = 0;
                var children = ((ModelObject)component).GetChildren();
                while (children.MoveNext()) {
                    switch (children.Current) {
                        case null:
                            break;
                        case BooleanPart or Fitting or CutPlane:
                            cuts++;
                            break;
                        case Part part:
                            profiles.Add(part.Profile?.ProfileString ?? string.Empty);
                            break;
                        case BoltGroup:
                            bolts++;
                            break;
                        case BaseWeld:
                            welds++;
                            break;
                        case BaseComponent:
                            components++;
                            break;
                        default:
                            // Children of any other kind are kept by type name, so the signature
                            // records both how many there are and which kinds.
                            otherTypes.Add(children.Current.GetType().Name);
                            break;
                    }
                }
                return ComponentChildrenCheck.Build(profiles, bolts, welds, cuts, components, otherTypes.Count, otherTypes);
            } catch (Exception) {
                return null;
            }
        }
    }
}
