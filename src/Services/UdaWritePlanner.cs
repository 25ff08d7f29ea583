using System;
using System.Collections.Generic;
using System.Linq;
using static TeklaMcpServer.Services.PropertyExtValidation;
using TeklaMcpServer.Models;
using TeklaMcpServer.Semantic;

namespace TeklaMcpServer.Services;

/// <summary>One requested UDA value: a requested name or a description to resolve.</summary>
/// <param name="Name">The UDA's name.</param>
/// <param name="Query">A description to resolve against the catalog; when set <see cref="Name"/> is null.</param>
/// <param name="DeclaredType">string|int|double; must match the UDA's stored type, or (with <c>allowUndefined</c>) be given for an undefined UDA.</param>
/// <param name="Value">The raw value text.</param>
public sealed record UdaWriteRequest(string? Name, string? Query, string? DeclaredType, string? Value);

/// <summary>
/// Resolves and validates intended UDA values against the model's UDA catalog BEFORE
/// anything is touched: each name is taken exactly as the catalog spells it
/// (case-insensitive), a value must match the UDA's stored type, a pick-list field takes
/// one of its options (a caption is translated to the stored value and reported), and a
/// read-only UDA is refused. Nothing unresolved is ever written: the call is
/// all-or-nothing, so a partial UDA write cannot be the result.
/// For a name the catalog does not know, the type has to be spelled (<c>allowUndefined</c>);
/// that value is parsed as declared and written, NOT verified against Tekla, and the plan
/// flags it. Pure: no Tekla; the catalog is read by the caller (or not at all when it is
/// unavailable, in which case only entries with an explicit name and type are written).
/// </summary>
public static class UdaWritePlanner
{
    /// <summary>
    /// Below this a description is not close enough to be certain: the tool says which UDAs
    /// come closest instead of writing some UDA. A UDA is persisted and read by everything
    /// downstream, so a wrong guess writes a wrong value into the model.
    /// </summary>
    public const float MinQueryScore = 0.6f;

    /// <summary>
    /// Alternatives listed under a chosen UDA lie within this much of its score.
    /// </summary>
    private const float AlternativeMargin = 0.1f;

    /// <summary>How many options / keys a refusal lists.</summary>
    private const int MaxOptionsListed = 15;

    /// <summary>
    /// Plans a request against <paramref name="view"/>: a view that could not be read is null
    /// with <paramref name="catalogError"/> saying why (every name then needs an explicit
    /// type), and a name missing from the view is looked up once more in a view from
    /// <paramref name="reload"/>. A UDA resolved from a description, or a value given as a
    /// caption, is reported in <see cref="UdaWritePlan.Resolved"/>. Throws an argument error
    /// listing EVERY problem in the request when one or more names cannot be resolved, so
    /// nothing is changed until the whole request is rewritten.
    /// </summary>
    public static UdaWritePlan Plan(IReadOnlyList<UdaWriteRequest> requests, UdaCatalog catalog,
        UdaCatalogView? view, string? catalogError, bool allowUndefined, Func<UdaCatalogView?>? reload = null)
    {
        // Every problem is collected instead of thrown at once, so a single refusal can list all
        // of them and the caller rewrites the request in one pass.
        var problems = new List<string>();
        var parsed = new List<ParsedUdaProperty>();
        var resolutions = new List<UdaResolutionDto>();
        var notes = new List<string>();
        // Case-insensitive, matching how the catalog spells names, so "Comment" and "COMMENT"
        // count as the same UDA given twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Shared across all requests: at most one reload per call, however many names are missing.
        var reloaded = false;

        // The note is added once for the whole call, not per entry; the entries themselves are
        // still checked for an explicit type in PlanUndefined.
        if (view is null)
        {
            notes.Add($"The UDA catalog could not be read ({catalogError ?? "unknown reason"}), so names and types were NOT checked against it; only entries with an explicit name and type were written.");
        }

        foreach (var request in requests)
        {
            // A request with a name is reported by that name; otherwise by its description, since
            // Name is null when Query is set.
            var subject = request.Name is not null ? $"'{request.Name}'" : $"description '{request.Query}'";

            UdaDefinition? definition;
            double? score = null;
            IReadOnlyList<string> alternatives = Array.Empty<string>();

            if (request.Query is not null)
            {
                // The catalog is needed to answer a question; without it there is nothing to
                // compare against, and guessing would write an invented name.
                if (view is null)
                {
                    problems.Add($"{subject}: the UDA catalog is unavailable, so a description cannot be resolved. Give the exact name and type.");
                    continue;
                }
                IReadOnlyList<SemanticHit<UdaDefinition>> hits;
                // Five hits are fetched so the closest three can be listed on a refusal and up to
                // three alternatives shown after the top one.
                try { hits = catalog.Search(view, request.Query, 5); }
                catch (Exception exception)
                {
                    problems.Add($"{subject}: searching by description failed ({exception.Message}). Give the exact name, or use obdedor_find_udas.");
                    continue;
                }
                // Hits are taken as ranked best first: only the top score is compared with the
                // threshold. A top score of 0.55 is refused even when it is clearly ahead of the
                // rest.
                if (hits.Count == 0 || hits[0].Score < MinQueryScore)
                {
                    // An empty result lists "none" rather than an empty string, so the message
                    // still reads as a sentence.
                    var closest = hits.Count == 0 ? "none" : string.Join(", ", hits.Take(3).Select(h => $"{h.Item.Name} ({h.Score:0.00})"));
                    problems.Add($"{subject}: no UDA in this model matches it well enough. Closest: {closest}. Call obdedor_find_udas to look further.");
                    continue;
                }
                definition = hits[0].Item;
                // Rounded to three places for the report only; the threshold was already checked
                // on the unrounded score.
                score = Math.Round(hits[0].Score, 3);
                // Ranked closely by the search but NOT chosen: the writer is shown them
                // rather than left to wonder.
                alternatives = hits.Skip(1).Where(h => h.Score >= hits[0].Score - AlternativeMargin).Take(3).Select(h => h.Item.Name).ToList();
            }
            else
            {
                // The view the caller loaded can be older than the model, so a UDA added since
                // would be refused as "not defined". One reload settles which of the two is true.
                definition = view?.Find(request.Name!);
                // A found name, an unread catalog (nothing to reload) or a reload already spent
                // skips this, so a request with several unknown names triggers a single reload.
                if (definition is null && view is not null && !reloaded && reload is not null)
                {
                    reloaded = true;
                    var fresh = reload();
                    // A reload that fails keeps the old view, so the name is then treated as
                    // undefined against it.
                    if (fresh is not null)
                    {
                        // The fresh view replaces the old one for the rest of the loop and for
                        // PlanUndefined, so later names are also checked against it.
                        view = fresh;
                        definition = view.Find(request.Name!);
                    }
                }
                if (definition is null)
                {
                    // Reached both when the catalog is unavailable and when the name is absent
                    // from it; PlanUndefined tells the two apart by whether view is null.
                    PlanUndefined(request, view, catalog, allowUndefined, seen, parsed, notes, problems);
                    continue;
                }
            }

            if (definition.IsReadOnly)
            {
                problems.Add($"{subject}: '{definition.Name}' is read-only in Tekla (something else maintains its value), so it was not written.");
                continue;
            }
            // Refused even with an explicit type, because the stored type is what would have to be
            // matched.
            if (definition.DataType == "unknown")
            {
                problems.Add($"{subject}: '{definition.Name}' has a stored type this server does not recognise, so it was not written.");
                continue;
            }
            // A missing DeclaredType is accepted here: the catalog's type is used. Only a type
            // that is given and differs is refused, compared exactly, so "Int" does not match
            // "int".
            if (request.DeclaredType is not null
                && !string.Equals(request.DeclaredType, definition.DataType, StringComparison.Ordinal))
            {
                problems.Add($"{subject}: '{definition.Name}' is stored as {definition.DataType} in this model, and type={request.DeclaredType} would store it as the wrong type (Tekla then shows the field empty). Omit type, or pass type={definition.DataType}.");
                continue;
            }

            var value = request.Value!;
            string? note = null;
            if (definition.Options.Count > 0)
            {
                // A caption or a stored value is accepted; the value written is always the
                // option's stored value.
                var option = definition.MatchOption(value);
                if (option is null)
                {
                    // An option without a caption is listed by its value alone. With 20 options,
                    // 15 are listed followed by ", and 5 more".
                    var allowed = string.Join(", ", definition.Options.Take(MaxOptionsListed).Select(o => o.Label.Length > 0 ? $"{o.Value} = '{o.Label}'" : o.Value));
                    var more = definition.Options.Count > MaxOptionsListed ? $", and {definition.Options.Count - MaxOptionsListed} more" : string.Empty;
                    problems.Add($"{subject}: value '{value}' is not one of the options for '{definition.Name}': {allowed}{more}. Give a stored value or a caption.");
                    continue;
                }
                if (!string.Equals(option.Value, value, StringComparison.Ordinal))
                {
                    note = $"'{value}' is the caption of option {option.Value}, which is what was written.";
                    value = option.Value;
                }
            }

            ParsedUdaProperty typed;
            try
            {
                // Parsed with the catalog's type, not the declared one, which is known to agree or
                // to be absent.
                typed = ParseUdaValue(definition.Name, definition.DataType, value);
            }
            catch (ArgumentException exception)
            {
                problems.Add($"{subject}: {exception.Message}");
                continue;
            }
            // The duplicate check comes after parsing, so a name that fails to parse is reported
            // for its value, not as a duplicate. It uses the catalog's spelling of the name.
            if (!seen.Add(definition.Name))
            {
                problems.Add($"{subject}: '{definition.Name}' is given more than once in this call.");
                continue;
            }
            parsed.Add(typed);
            // Only entries that involved a resolution are reported: a description resolved to a
            // name, or a caption turned into a value. A plain name with its stored value adds
            // nothing.
            if (request.Query is not null || note is not null)
            {
                string? instruction = request.Query is not null
                    ? "Repeat with name='" + definition.Name + "' to write it."
                      + (alternatives.Count > 0 ? " Other close matches: " + string.Join(", ", alternatives) + " - check them first." : string.Empty)
                    : null;
                // The instruction and the note are joined with a space, and null parts are
                // dropped, so either one may appear alone.
                resolutions.Add(new UdaResolutionDto(request.Query, definition.Name, definition.DataType, definition.Label, score,
                    alternatives, string.Join(" ", new[] { instruction, note }.Where(n => n is not null))));
            }
        }

        if (problems.Count > 0)
        {
            // A single problem is thrown as it is; several are numbered, for example "2 problems;
            // nothing was changed: [1] ... | [2] ...".
            throw new ArgumentException(problems.Count == 1
                ? problems[0]
                : $"{problems.Count} problems; nothing was changed: " + string.Join(" | ", problems.Select((p, i) => $"[{i + 1}] {p}")));
        }

        return new UdaWritePlan(parsed, resolutions, notes);
    }

    /// <summary>
    /// A name the catalog does not know: written only on explicit opt-in with an explicit
    /// type, parsed as declared and flagged unchecked (or, when the catalog is unavailable,
    /// written only with an explicit type).
    /// </summary>
    private static void PlanUndefined(UdaWriteRequest request, UdaCatalogView? view, UdaCatalog catalog,
        bool allowUndefined, HashSet<string> seen, List<ParsedUdaProperty> properties,
        List<string> notes, List<string> problems)
    {
        var name = request.Name!;
        var unavailable = view is null;
        // With the catalog read but no opt-in, the name is refused with spelling suggestions. With
        // the catalog unavailable, an explicit type is enough.
        if (!unavailable && !allowUndefined)
        {
            var suggestions = catalog.Suggest(view!, name, 3);
            // A truncated view cannot prove the name is absent, so the message says it may exist.
            problems.Add($"'{name}' is not a UDA defined in this model"
                + (suggestions.Count > 0 ? " - did you mean: " + string.Join(", ", suggestions) + "?" : ".")
                + " Call obdedor_find_udas to search by description" + (view!.Truncated ? " (the catalog was read incompletely, so this name may exist)" : string.Empty)
                + ", or pass allowUndefined=true with an explicit type to write it unchecked.");
            return;
        }
        if (request.DeclaredType is null)
        {
            problems.Add(unavailable
                ? $"'{name}': the UDA catalog is unavailable, so give an explicit type (string, int or double)."
                : $"'{name}' is not defined in this model's catalog, so allowUndefined needs an explicit type (string, int or double).");
            return;
        }
        try
        {
            var typed = ParseUdaValue(name, request.DeclaredType, request.Value!);
            // Checked after parsing, using the shared set, so a name that was defined and one that
            // was not cannot both be written in the same call.
            if (!seen.Add(name))
            {
                problems.Add($"'{name}' is given more than once in this call.");
                return;
            }
            properties.Add(typed);
            // With the catalog unavailable the general note already covers this entry, so the
            // per-name note is skipped.
            if (!unavailable)
            {
                notes.Add($"'{name}' is not defined in this model's UDA catalog; it was written with the type you gave and NOT checked.");
            }
        }
        catch (ArgumentException exception)
        {
            problems.Add($"'{name}': {exception.Message}");
        }
    }
}

/// <summary>The validated write plan: the parsed values to persist and how each request name resolved.</summary>
public sealed record UdaWritePlan(IReadOnlyList<ParsedUdaProperty> Properties, IReadOnlyList<UdaResolutionDto> Resolved, IReadOnlyList<string> Notes);
