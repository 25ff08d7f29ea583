/*
 * Provides three read-only MCP tools for choosing Tekla components. The first searches the
 * installation's component types and, by name, the open model's catalog of custom components and
 * plug-ins. The second describes a component type's dialog fields or lists its saved settings
 * files. The third suggests connections for the joints at a part. Each tool checks its arguments
 * inside OutputToolRunner.Run under its tool name before touching a model. Model reads go through
 * TeklaModelService.Execute in small private helpers, while the installation search and dialog
 * description need no model. Custom components all share number -1, so that path identifies them
 * by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Semantic;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// The class keeps no state of its own beyond the three injected services, so every tool call
/// stands alone.
/// </summary>
[McpServerToolType]
public sealed class ComponentCatalogTools
{
    /// <summary>
    /// Installation-wide search. It supplies the ranked hits and the CatalogSize reported back with
    /// every search result.
    /// </summary>
    private readonly ComponentTypeSearchService _componentSearch;
    /// <summary>
    /// Gateway to the open model: every helper below runs its model work through Execute, labelled
    /// with the calling tool's name.
    /// </summary>
    private readonly TeklaModelService _modelService;
    private readonly Microsoft.Extensions.Logging.ILogger<ComponentCatalogTools> _logger;

    /// <summary>
    /// Bounds for the search limit, inclusive: a limit of 0 becomes 1 and a limit of 40 becomes 25.
    /// </summary>
    private const int MinLimit = 1;
    private const int MaxLimit = 25;

    /// <summary>
    /// All three dependencies come from dependency injection and are stored as given.
    /// </summary>
    public ComponentCatalogTools(
        ComponentTypeSearchService componentSearch,
        TeklaModelService modelService,
        Microsoft.Extensions.Logging.ILogger<ComponentCatalogTools> logger)
    {
        _componentSearch = componentSearch;
        _modelService = modelService;
        _logger = logger;
    }

    /// <summary>
    /// Builds its answer from two sources: the installation search, skipped for the query '*', and
    /// the model catalog lookup, skipped when shortlistOnly is true. It then composes a message
    /// that depends on which of them returned anything.
    /// </summary>
    [McpServerTool(Name = "obdedor_find_component_types", ReadOnly = true, Destructive = false,
        Idempotent = true, OpenWorld = false)]
    [Description("Finds the system components, connections and details THIS installation can " +
        "insert, from what the joint needs in plain language ('bolted end plate beam to column', " +
        "'base plate under a column'). Returns each one's NUMBER and KIND (what " +
        "obdedor_insert_component needs), display name, dialog field count and, for the shortlist, a " +
        "note on when it fits and which parts are primary and secondary. USE THIS INSTEAD OF " +
        "GUESSING A NUMBER: numbers are reused between environments. Then read its parameters with " +
        "obdedor_describe_component_type. An exact number or name is returned first; the rest is " +
        "ranked by meaning, then lifted when the query spells out the component's name or key " +
        "('end plate' in 'end plate beam to column') or it has a note, and lowered for a " +
        "qualifier the query did not ask for ('Two sided'). Macros are not included. CUSTOM " +
        "COMPONENTS and PLUG-INS are looked up BY NAME in the open model's catalog and returned " +
        "separately in modelCatalogMatches (insert a custom component with number -1, a plug-in " +
        "with -100000, plus its name); query '*' lists them all. Without Tekla or an open model " +
        "that lookup is skipped with a modelCatalogNote; the installation search needs no model.")]
    [ToolSearchTerms("which connection should I use, find a component by what it does, what " +
        "components are available, list connection types, component for a beam to column joint, " +
        "moment connection component number, base plate component, brace gusset component, " +
        "what is the number of the end plate connection")]
    public ComponentTypeSearchResultDto FindComponentTypes(
        [Description("What the joint needs, in plain language, e.g. 'fin plate to a column web'. A " +
            "number (40) or a name (Haunch) is looked up exactly.")]
        string query,
        [Description("How many results to return, 1-25. Default 8.")] int limit = 8,
        [Description("Restrict to one kind: connection (primary + secondaries), detail (one part) " +
            "or component. Optional.")]
        string? kind = null,
        [Description("If true, only return components with a written note - the shortlist for " +
            "everyday detailing. Default false.")]
        bool shortlistOnly = false) =>
        OutputToolRunner.Run(_logger, "obdedor_find_component_types", () =>
        {
            // An empty or whitespace query is rejected before either catalog is consulted, so no
            // model read happens for it.
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new ArgumentException("query is required: describe the joint, e.g. 'bolted end plate beam to column'.");
            }

            // Kind is trimmed and then compared exactly and case-sensitively, so 'Connection' is
            // refused while ' connection ' is accepted. Null, empty or all-space kind means no
            // filter.
            var trimmedKind = kind?.Trim();
            if (!string.IsNullOrEmpty(trimmedKind)
                && trimmedKind != "connection" && trimmedKind != "detail" && trimmedKind != "component")
            {
                throw new ArgumentException($"kind '{trimmedKind}' is not valid: use connection, detail " +
                    "or component, or omit it.");
            }

            // Clamps rather than rejects, for example limit 0 → 1, limit 8 → 8, limit 100 → 25.
            // The same clamped value bounds both the installation hits and the model catalog
            // matches.
            var effectiveLimit = limit < MinLimit ? MinLimit : limit > MaxLimit ? MaxLimit : limit;
            var trimmedQuery = query.Trim();
            // The query '*' skips the installation search entirely, leaving the hit list empty so
            // only the model catalog listing is returned. Trimming first means ' * ' behaves the
            // same.
            var hits = trimmedQuery == "*"
                ? Array.Empty<SemanticHit<ComponentTypeEntry>>()
                : _componentSearch.Search(trimmedQuery, effectiveLimit, trimmedKind, shortlistOnly);

            // The open model's own catalog is included for a normal query; shortlistOnly calls stay
            // installation-only.
            IReadOnlyList<ModelCatalogMatchDto>? matches = null;
            // Both stay null when shortlistOnly is set, so a shortlist response carries neither
            // model matches nor a note about the model.
            string? modelNote = null;
            if (!shortlistOnly)
            {
                // The key and catalog readers are handed over as method groups, not called here,
                // so ModelComponentCatalog decides whether the model is actually read.
                var catalogRead = ModelComponentCatalog.Find(trimmedQuery, effectiveLimit, trimmedKind,
                    ReadModelKey, ReadModelCatalog);
                matches = catalogRead.Matches;
                modelNote = catalogRead.Note;
            }

            // Each hit is flattened into a DTO. Fields taken from the guide are null for an entry
            // without one, and the score is rounded to three decimals, for example 0.87654 →
            // 0.877.
            var results = hits.Select(h => new ComponentTypeHitDto(
                h.Item.Definition.Number,
                h.Item.Definition.InsertKind,
                h.Item.Definition.Name,
                h.Item.Definition.Key,
                h.Item.Guide?.Joint,
                h.Item.Guide?.Inputs,
                h.Item.Definition.FieldCount,
                h.Item.Definition.Tabs,
                Math.Round(h.Score, 3))).ToList();
            // Counts the hits that carry a written note; this is returned alongside the catalog
            // size.
            var annotated = results.Count(r => r.UseWhen is not null);

            // The pattern binds as ExactName && (Number is -100000 or -1), so only a plug-in or
            // custom component named exactly as queried qualifies. The result is null when matches
            // is null.
            var exactCustom = matches?.FirstOrDefault(m => m.ExactName && m.Number is -100000 or -1);
            // When such an exact model match exists, this sentence is put in front of whichever
            // message is chosen below.
            var customHint = exactCustom is null ? string.Empty
                : $"The open model's catalog has the {exactCustom.Category} '{exactCustom.Name}' " +
                    $"named exactly so: {exactCustom.HowToInsert} (modelCatalogMatches). ";

            // The message has three cases. If there are no installation hits but model matches
            // exist, it points to modelCatalogMatches. If nothing matched at all, it suggests
            // detailing words or dropping kind. Otherwise it gives the usual next steps.
            return new ComponentTypeSearchResultDto(
                query.Trim(),
                results,
                _componentSearch.CatalogSize,
                annotated,
                Message: customHint + (results.Count == 0 && matches is { Count: > 0 }
                        ? "No installation component matched, but the open model's catalog has matches: see " +
                          "modelCatalogMatches (insert with the number and name it gives; for a custom " +
                          "component, obdedor_describe_component_type with its name reads its dialog file; " +
                          "plug-ins have none)."
                    : results.Count == 0
                        ? "Nothing matched. Try the words a detailer would use for the joint ('end plate', " +
                          "'fin plate', 'gusset', 'base plate'), or drop the kind filter."
                        : "Ranked advice, not a design: read each useWhen note. Next: " +
                          "obdedor_describe_component_type(number, name) for its fields, settings=true for saved " +
                          "settings, obdedor_insert_component(number, kind). No note = none written yet, not a " +
                          "worse choice."),
                matches,
                modelNote);
        });

    /// <summary>
    /// Has two modes. With settings=true it lists saved settings files through the open model.
    /// Otherwise it describes dialog fields from the installation, and for number -1 it reads the
    /// custom component's definition from the model when one is open.
    /// </summary>
    [McpServerTool(Name = "obdedor_describe_component_type", ReadOnly = true, Destructive = false,
        Idempotent = true, OpenWorld = false)]
    [Description("Shows what a component type can be TOLD - its dialog tabs and the fields on them, " +
        "each with the attribute name and type obdedor_insert_component and obdedor_modify_component accept - " +
        "WITHOUT inserting one first. Use it to find the right parameter name before inserting " +
        "('End plate t' is tpl1). These dialogs are large (the Haunch has 266 fields), so ALWAYS " +
        "narrow with tab or query; an unfiltered call returns the first fields in dialog order and " +
        "says how many it left out. No value is shown (nothing is inserted): read stored values with " +
        "obdedor_get_component. Pass the number and name from obdedor_find_component_types - name matters " +
        "because numbers are reused between environments. A CUSTOM component (-1, by name) also gets " +
        "`custom`: its catalog type, version, settings extension, how many parameters its dialog " +
        "exposes, its saved settings files and how the model uses it. settings=true instead lists the " +
        "component's SAVED SETTINGS (what 'Save as' writes, the names attributesFile loads; 'standard' " +
        "always exists) from the model, project, firm and system folders: use one BEFORE setting " +
        "parameters by hand. settings needs the model open.")]
    [ToolSearchTerms("what parameters does this connection have, dialog fields of a component, end " +
        "plate thickness parameter name, what can I set on a connection before inserting it, " +
        "component dialog tabs, saved settings of a connection, attribute files for a component, load " +
        "office standard connection settings, what attributesFile can I use, component presets")]
    public object DescribeComponentType(
        [Description("The component number, e.g. 40. Optional when name identifies the component: a " +
            "name alone is looked up in the installation, and a name not defined there is taken as a " +
            "custom component (-1).")]
        int? number = null,
        [Description("The component name or message key from obdedor_find_component_types, e.g. " +
            "'Haunch' or 'j_Haunch'. Strongly recommended with a number: numbers are reused. Required " +
            "when number is omitted, and for a custom component.")]
        string? name = null,
        [Description("Only fields on tabs whose name contains this text, e.g. 'Bolts'. Not with " +
            "settings.")]
        string? tab = null,
        [Description("Only fields whose label or attribute name contains this text, e.g. 'end " +
            "plate'. Not with settings.")]
        string? query = null,
        [Description("How many fields to return, 1-120 (default 40). Not with settings.")]
        int? limit = null,
        [Description("true lists the saved settings files (names only, never their contents) " +
            "instead of the dialog fields.")]
        bool settings = false) =>
        OutputToolRunner.Run<object>(_logger, "obdedor_describe_component_type", () =>
        {
            // Settings mode lists files, so any field filter given with it is an error rather than
            // being silently dropped.
            if (settings)
            {
                // Each filter is recorded by whether it was passed at all. Passing tab and limit,
                // for instance, yields "tab, limit do not apply with settings=true …".
                var supplied = new (string Name, bool Given)[]
                {
                    ("tab", tab is not null), ("query", query is not null), ("limit", limit is not null)
                };
                var ignored = supplied.Where(p => p.Given).Select(p => p.Name).ToList();
                if (ignored.Count > 0)
                {
                    throw new ArgumentException(string.Join(", ", ignored)
                        + $" {(ignored.Count == 1 ? "does" : "do")} not apply with settings=true (it lists " +
                        "files, not fields).");
                }

                // An explicit number wins over name. Name is only used to resolve a number when
                // number is omitted.
                var settingsNumber = number
                    ?? ComponentCatalogQueries.ResolveNumber(ComponentCatalogQueries.RequireRoot(), name);
                // A resolved -1 with no name cannot pick one custom component, so it is rejected
                // before any model access.
                if (settingsNumber == -1 && string.IsNullOrWhiteSpace(name))
                {
                    throw new ArgumentException("A custom component (-1) is found by name: pass name, e.g. " +
                        "'HEA260-IPE270_01'. Its settings files use its own extension from the model's catalog.");
                }

                // Name is passed on trimmed; it may be null here only for a number other than -1.
                return RunListSettings(settingsNumber, name?.Trim());
            }

            var root = ComponentCatalogQueries.RequireRoot();
            var resolvedNumber = number
                ?? ComponentCatalogQueries.ResolveNumber(root, name);
            // Limit defaults to 40 and is handed to Describe unchanged.
            var resolved = limit ?? 40;

            // Any number other than -1 is described straight from the installation dialogs, with
            // the name passed on to match the right one, and no model is opened.
            if (resolvedNumber != -1)
            {
                return ComponentCatalogQueries.Describe(root, resolvedNumber, name, tab, query, resolved, null);
            }

            // Unlike the settings branch, this one checks name after resolution, so a missing name
            // for -1 is reported in the same way whichever parameter was omitted.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Every custom component has number -1, so a custom component is " +
                    "looked up by name: pass name.");
            }

            // Null when the model could not be read. The description then falls back to the given
            // name and to no extra dialog folders.
            var definition = CustomDefinition(name!.Trim());

            bool parsed;
            ComponentTypeDetailDto detail;
            try
            {
                // Uses the catalog's spelling of the name when the model supplied one, and
                // searches the dialog folders recorded for that component.
                detail = ComponentCatalogQueries.Describe(root, resolvedNumber, definition?.Catalog.Name ?? name,
                    tab, query, resolved, definition?.DialogFolders);
                parsed = true;
            }
            catch (ArgumentException ex) when (definition?.Catalog.Found == true)
            {
                // Found in the model's catalog but with no dialog file anywhere we can see: that is a
                // plug-in, which has no inputs. Saying so beats reporting the component as unknown.
                parsed = false;
                // The fallback detail has zero fields and no tabs, and carries the original error
                // text so the reason stays visible. When the catalog did not find the name, the
                // filter fails and the ArgumentException propagates unchanged.
                detail = new ComponentTypeDetailDto(resolvedNumber, definition!.Catalog.Kind ?? "component",
                    definition.Catalog.Name, string.Empty, null, null, ex.Message, 0,
                    Array.Empty<string>(), Array.Empty<ComponentDialogFieldDto>(),
                    "No dialog file was found for this custom component, so none of its parameters can be " +
                    "set through the API.",
                    null);
            }

            // Both outcomes are finished the same way. Kind is taken from the model catalog when
            // known, and the custom block is built with parsed telling whether real dialog fields
            // were found.
            return detail with
            {
                Kind = definition?.Catalog.Kind ?? detail.Kind,
                Custom = CustomComponentDescription.Build(name.Trim(), definition, detail, parsed, _logger)
            };
        });

    /// <summary>
    /// NoInlining keeps the JIT from folding this method into its caller, so the model types it
    /// touches are resolved only when it runs.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private CustomDefinitionRead? CustomDefinition(string name)
    {
        try
        {
            // Any failure here, including no open model, is caught below, so describing a custom
            // component never fails just because the model read failed.
            return _modelService.Execute("obdedor_describe_component_type", model =>
                CustomComponentOperations.ReadDefinition(model, name));
        }
        catch (Exception ex)
        {
            // No model open: the folders remembered from an earlier lookup, if any.
            _logger.LogDebug(ex, "Could not read the open model for custom component {Name}; using the " +
                "dialog folders remembered from the last lookup.", name);
            // The exception is logged at debug level only and not rethrown; callers treat null as
            // "no definition read".
            return null;
        }
    }

    /// <summary>
    /// Validates the tolerance and the GUIDs and then hands all model work to RunSuggest; no
    /// geometry is read before validation passes.
    /// </summary>
    [McpServerTool(Name = "obdedor_suggest_connection", ReadOnly = true, Destructive = false,
        Idempotent = true, OpenWorld = false)]
    [Description("Suggests connections (system components) for the joints at a part, from what it " +
        "measures. For each member whose START or END is at this part, it reports the joint type it " +
        "measured - beam-to-column-flange, beam-to-column-web, beam-to-beam, beam-splice, " +
        "column-splice, brace or column-base - from the members' directions and which face is met " +
        "(outer flange or the recessed web), and lists candidate components with the NUMBER, KIND " +
        "and the primary/secondary GUIDs in the order obdedor_insert_component wants. A vertical member " +
        "with nothing under its foot is also reported as needing a base. THE SUGGESTIONS ARE ADVICE, " +
        "NOT A DESIGN: the right connection depends on the forces in the joint, the fabricator's " +
        "standards and the local code, none of which this server can see - so confirm the choice " +
        "with the user before inserting. Beams modelled to a column's centre line are handled (the " +
        "overlap is measured, not treated as a miss). Connections and details ALREADY on the part " +
        "are listed in existingConnections (name, number, the other member) and the message says " +
        "'this joint already carries ...' instead of 'no joint': a member fitted back behind an end " +
        "plate lies outside the touching search. Nothing is inserted.")]
    [ToolSearchTerms("which connection fits this joint, suggest a connection for these parts, what " +
        "should connect this beam to this column, recommend a component for a joint, does this " +
        "column need a base plate")]
    public ConnectionAdviceResultDto SuggestConnection(
        [Description("GUID of the part to look at, e.g. a column.")] string guid,
        [Description("Only consider the joint with this part (from obdedor_find_connected_parts). Omit " +
            "to report every joint at the part.")]
        string? secondaryGuid = null,
        [Description("How close counts as touching, mm. Default 5.")] double tolerance = 5.0) =>
        OutputToolRunner.Run(_logger, "obdedor_suggest_connection", () =>
        {
            // Non-finite values such as NaN are rejected first, then anything outside 0 to 1000 mm
            // inclusive, so 0 is allowed and means exact contact.
            ModelEditValidation.RequireFinite(tolerance, nameof(tolerance));
            if (tolerance < 0 || tolerance > 1000)
            {
                throw new ModelEditValidationException("tolerance must be between 0 and 1000 mm.");
            }

            // The GUID is normalized as a one-element list with a limit of one, taking the single
            // result.
            var guidNormalized = ModelEditValidation.NormalizeGuids([guid], 1)[0];
            // A blank secondary GUID becomes null, which asks for every joint at the part rather
            // than one.
            var secondaryNormalized = string.IsNullOrWhiteSpace(secondaryGuid) ? null
                : ModelEditValidation.NormalizeGuids([secondaryGuid], 1)[0];
            return RunSuggest(guidNormalized, secondaryNormalized, tolerance);
        });

    /// <summary>
    /// The lambda ignores the model handle it receives; Execute is used only so the catalog is read
    /// under the model service's handling of a missing Tekla or model.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private IReadOnlyList<ModelCatalogEntry> ReadModelCatalog() =>
        _modelService.Execute("obdedor_find_component_types", _ => ModelComponentCatalogReader.Read());

    /// <summary>
    /// Reads an identifier of the open model, given to ModelComponentCatalog alongside the catalog
    /// reader.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private string ReadModelKey() =>
        _modelService.Execute("obdedor_find_component_types", model => ModelKey.Of(model));

    /// <summary>
    /// For -1 the settings files are found using the custom component's own attribute file
    /// extension from the catalog, or an empty string when the catalog gives none. Other numbers
    /// pass null. The name! is backed by the earlier check that -1 always comes with a name.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private ComponentSettingsResultDto RunListSettings(int number, string? name) =>
        _modelService.Execute("obdedor_describe_component_type(settings)", model =>
            number != -1
                ? ComponentSettingsOperations.List(model, number, name, null)
                : ComponentSettingsOperations.List(model, number, name,
                    CustomComponentOperations.ReadCatalogItem(name!).AttributeFileExtension ?? string.Empty));

    /// <summary>
    /// All connection measurement and advice happens inside the model call, using the already
    /// normalized GUIDs and validated tolerance.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private ConnectionAdviceResultDto RunSuggest(string guid, string? secondaryGuid, double tolerance) =>
        _modelService.Execute("obdedor_suggest_connection", model =>
            ConnectionAdvisorOperations.Suggest(model, guid, secondaryGuid, tolerance));
}
