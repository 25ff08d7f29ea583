/*
 * Finds user-defined attributes in the open model's UDA catalog, either ranked by how well they
 * match a plain-language query or listed for one object type. FindUdas checks and clamps the
 * arguments and runs the work through OutputToolRunner.Run. It then loads the catalog through the
 * model service, with a refresh flag that can force a fresh read. Search filters and ranks the
 * catalog view and turns each definition into a hit DTO. It also picks one hint for the caller and
 * appends a warning when the catalog read was cut short.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Semantic;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Lets the agent find a model's UDAs by what they are for, instead of guessing names.
/// </summary>
[McpServerToolType]
public sealed class UdaCatalogTools
{
    private readonly UdaCatalog _udaCatalog;
    private readonly TeklaModelService _modelService;
    private readonly ILogger<UdaCatalogTools> _logger;

    /// <summary>
    /// Bounds for limit: values outside them are clamped in FindUdas rather than rejected.
    /// </summary>
    private const int MinLimit = 1;
    private const int MaxLimit = 25;
    /// <summary>
    /// Caps the options carried on each hit; OptionCount still reports the full count, so a caller
    /// can tell when a list was cut.
    /// </summary>
    private const int MaxOptionsShown = 20;

    public UdaCatalogTools(UdaCatalog udaCatalog, TeklaModelService modelService, ILogger<UdaCatalogTools> logger)
    {
        _udaCatalog = udaCatalog;
        _modelService = modelService;
        _logger = logger;
    }

    [ToolSearchTerms("find a user defined attribute, what UDAs does the model have, which custom field holds the fabricator, name of the user field for a status or comment, list the UDAs for beams, what user properties can I set, custom attribute for delivery date, find the UDA name")]
    [McpServerTool(Name = "obdedor_find_udas", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Finds the user-defined attributes (UDAs) THIS model defines, by what they are for in plain language (who fabricated it, delivery date, inspection status). Returns each one exact NAME, its stored TYPE (string, int or double), the Tekla caption for it, the object types it is assigned to, whether it is read-only, and - for list fields - the allowed options with their captions. USE THIS INSTEAD OF GUESSING a UDA name: UDAs differ from model to model, and obdedor_set_user_properties refuses a name the model does not define and any value of the wrong type. Then read the values already on objects with obdedor_get_user_properties, or set them with obdedor_set_user_properties. Matching is by meaning; an exact name or caption is returned first. Narrow with objectType (a Tekla catalog object type such as PART, STEEL_BEAM, CONCRETE_SLAB, BOLT, STEEL_ASSEMBLY); leave query blank with an objectType to LIST every UDA assigned to it. The catalog is read once per model and kept: pass refresh=true after adding a UDA in Tekla. Needs the model open. Reads definitions only; changes nothing.")]
    public UdaSearchResultDto FindUdas(
        [Description("What the attribute is for, in plain language, e.g. who fabricated it. An exact UDA name or caption is looked up directly. May be left blank only together with objectType, to list.")] string? query = null,
        [Description("How many results to return, 1-25. Default 10.")] int limit = 10,
        [Description("Only UDAs assigned to this Tekla catalog object type, e.g. PART, STEEL_BEAM, BOLT. Optional.")] string? objectType = null,
        [Description("If true, read the UDA catalog from Tekla again instead of using the copy kept for this model. Default false.")] bool refresh = false)
    {
        return OutputToolRunner.Run(
            _logger,
            "obdedor_find_udas",
            () =>
            {
                // A whitespace-only query trims to an empty string and is treated as no query,
                // while a blank objectType becomes null.
                var normalizedQuery = query?.Trim();
                var normalizedType = string.IsNullOrWhiteSpace(objectType) ? null : objectType.Trim();

                // A blank query is allowed only together with an object type, which switches
                // Search into listing mode.
                if (string.IsNullOrEmpty(normalizedQuery) && normalizedType is null)
                {
                    throw new ArgumentException(
                        "query is required: describe what the attribute is for, e.g. who fabricated it. (It may be left blank only when objectType is given, to list that type's UDAs.)");
                }

                // For example, limit 0 becomes 1, limit 40 becomes 25, and limit 10 stays 10.
                var cappedLimit = limit < MinLimit ? MinLimit : limit > MaxLimit ? MaxLimit : limit;
                // The catalog is loaded only after the argument checks pass, so bad input never
                // reaches the model.
                var view = LoadCatalog(refresh);
                return Search(view, normalizedQuery, normalizedType, cappedLimit);
            });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private UdaCatalogView LoadCatalog(bool refresh)
    {
        return _modelService.Execute(
            "obdedor_find_udas",
            model => UdaCatalogOperations.Ensure(model, _udaCatalog, refresh, _logger, false));
    }

    private UdaSearchResultDto Search(UdaCatalogView view, string? query, string? objectType, int limit)
    {
        // The object type is matched case-insensitively, so "part" passes when the catalog lists
        // PART. An unknown type throws with the known types listed, giving the caller valid
        // choices.
        if (objectType is not null
            && !view.ObjectTypes.Contains(objectType, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                $"No UDA in this model is assigned to objectType '{objectType}'. Object types that have UDAs: {(view.ObjectTypes.Count == 0 ? "none" : string.Join(", ", view.ObjectTypes))}.");
        }

        IReadOnlyList<UdaSearchHitDto> hits;
        // Listing mode keeps catalog order, filters by AppliesTo and takes the first limit
        // entries; the score is null because nothing is ranked.
        if (string.IsNullOrEmpty(query))
        {
            hits = view.Definitions
                .Where(d => d.AppliesTo(objectType))
                .Take(limit)
                .Select(d => ToHit(d, score: null))
                .ToList();
        }
        else
        {
            // Ranked mode leaves matching to the catalog's Search with the same limit and type,
            // and rounds each score to three decimals, e.g. 0.87654 becomes 0.877.
            hits = _udaCatalog.Search(view, query, limit, objectType)
                .Select(h => ToHit(h.Item, score: Math.Round(h.Score, 3)))
                .ToList();
        }

        var truncated = view.Truncated;
        // The checks run in order: an empty catalog, then no hits (worded by whether a type was
        // given), then listing versus ranked advice. The listing hint counts every definition that
        // applies, e.g. "showing 10 of 37".
        var hint = view.Definitions.Count == 0
            ? "This model's UDA catalog is empty: no user-defined attributes are defined. They come from objects.inp in the environment, project or firm folders, or can be added to the model in Tekla."
            : hits.Count == 0
                ? objectType is null
                    ? "Nothing matched. Try describing what the value is for in other words."
                    : $"Nothing matched for objectType '{objectType}'. Try without objectType, or describe it in other words."
                : string.IsNullOrEmpty(query)
                    ? $"Listing UDAs assigned to {objectType}; showing {hits.Count} of {view.Definitions.Count(d => d.AppliesTo(objectType))}. Pass name and value to obdedor_set_user_properties."
                    : "Ranked advice: read the caption, type and object types before choosing. Pass the NAME (never the caption) with a value to obdedor_set_user_properties; its type is taken from this catalog. A read-only UDA cannot be written by it.";

        // The truncation note is appended to whichever hint was chosen above.
        if (truncated)
        {
            hint += " NOTE: reading the catalog stopped at a limit, so it may be missing UDAs.";
        }

        // The total is the size of the whole catalog, not the filtered or returned count.
        return new UdaSearchResultDto(query, objectType, hits, view.Definitions.Count, truncated, hint);
    }

    /// <summary>
    /// Hidden is true only when Visibility is exactly "hidden" in lowercase, because the comparison
    /// is ordinal.
    /// </summary>
    private static UdaSearchHitDto ToHit(UdaDefinition d, double? score)
    {
        return new UdaSearchHitDto(
            Name: d.Name,
            Type: d.DataType,
            Label: d.Label,
            FieldType: d.FieldType,
            Level: d.Level,
            ReadOnly: d.IsReadOnly,
            Hidden: string.Equals(d.Visibility, "hidden", StringComparison.Ordinal),
            ObjectTypes: d.ObjectTypes,
            OptionCount: d.Options.Count,
            Options: d.Options.Take(MaxOptionsShown)
                .Select(o => new UdaOptionDto(o.Value, o.Label))
                .ToList(),
            Default: d.DefaultValue,
            Score: score);
    }
}
