using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Tekla.Structures.Catalogs;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{

/// <summary>
/// The profile search, against one catalog snapshot.
///
/// Library profiles are ranked against the query by family and, where sizes
/// were given, by their dimensions. Parametric candidates are checked against
/// the catalog by name.
/// </summary>
public static class ProfileSearchOperations
{
    /// <summary>
    /// Dimension reads are bounded in time; a budget that runs out says so
    /// rather than keeping the call on the wire.
    /// </summary>
    private static readonly TimeSpan DimensionBudget = TimeSpan.FromSeconds(10);

    /// <summary>Across a batch the budget is the whole call's, not one each.</summary>
    private static readonly TimeSpan ManyDimensionBudget = TimeSpan.FromSeconds(20);

    /// <summary>Top matches kept for ranking by dimensions (limit * 4 floor).</summary>
    private const int DimensionPool = 40;

    /// <summary>Cap on how many name-matching library profiles a broad family-only query pools.</summary>
    private const int MaxPoolMatches = 120;

    /// <summary>Parametric candidate catalog checks per profile query.</summary>
    public const int MaxParametricChecks = 12;

    /// <summary>Default result cap.</summary>
    public const int DefaultLimit = 10;

    /// <summary>Largest accepted result cap.</summary>
    public const int MaxLimit = 50;

    /// <summary>
    /// A single query reads the cached snapshot for the model's folder and has the 10 s budget to
    /// itself.
    /// </summary>
    public static FindProfilesResultDto Find(Tekla.Structures.Model.Model model, string text, int limit, string family)
    {
        return Find(model, text, limit, family, ProfileCatalogCache.Get(ProfileCatalogCache.ModelFolder(model)));
    }

    /// <summary>
    /// Several queries answered in one call. The catalog is read once and
    /// shared, the dimension reads are shared too, and the budget belongs to
    /// the whole call rather than to each query.
    /// </summary>
    public static IReadOnlyList<FindProfilesResultDto> FindMany(
        Tekla.Structures.Model.Model model, IReadOnlyList<string> texts, int limit, string family)
    {
        var snapshot = ProfileCatalogCache.Get(ProfileCatalogCache.ModelFolder(model));
        // One dimension cache for the whole batch, keyed by exact name. A profile read for one
        // query is not read again for a later one.
        var shared = new Dictionary<string, (ProfileDimensionSetDto Dims, double? Lip)>(StringComparer.Ordinal);
        var clock = Stopwatch.StartNew();
        var results = new List<FindProfilesResultDto>(texts.Count);
        for (var i = 0; i < texts.Count; i++)
        {
            // A batch reads the catalog once and then works through every query.
            // Say which one is being answered, so the call shows progress against
            // a known total instead of one step for the whole list.
            ToolProgress.Report(i, texts.Count, "profile query " + (i + 1) + "/" + texts.Count);
            // Each query gets what is left of the batch's 20 s, capped at its own 10 s and never
            // negative. With 14 s spent, a query gets 6 s; with 25 s spent it gets zero, so it
            // reads no dimensions up front.
            var wait = ManyDimensionBudget - clock.Elapsed;
            var eachBudget = wait < DimensionBudget
                ? (wait > TimeSpan.Zero ? wait : TimeSpan.Zero)
                : DimensionBudget;
            results.Add(Find(model, texts[i], limit, family, snapshot, eachBudget, shared));
        }

        return results;
    }

    private static FindProfilesResultDto Find(
        Tekla.Structures.Model.Model model, string text, int limit, string family,
        ProfileCatalogSnapshot snapshot)
    {
        // With no shared cache, dimensions read here serve this query only.
        return Find(model, text, limit, family, snapshot, DimensionBudget, null);
    }

    private static FindProfilesResultDto Find(
        Tekla.Structures.Model.Model model, string text, int limit, string family,
        ProfileCatalogSnapshot snapshot, TimeSpan dimensionBudget,
        Dictionary<string, (ProfileDimensionSetDto Dims, double? Lip)> shared)
    {
        var query = ProfileSearch.ParseQuery(text, family);

        string? exact = null;
        var typed = text.Trim();
        // Text with any whitespace is not taken as a single profile name.
        if (typed.Length > 0 && !typed.Any(char.IsWhiteSpace))
        {
            // A name that starts with a letter and has a digit goes to the catalog as typed.
            // Otherwise only a case-insensitive library match is tried, and its catalog spelling
            // is what gets reported.
            if (char.IsLetter(typed[0]) && typed.Any(char.IsDigit) && TeklaCatalog.CheckProfile(typed).Status == "found")
                exact = typed;
            else
            {
                var same = snapshot.Library.FirstOrDefault(e => string.Equals(e.Name, typed, StringComparison.OrdinalIgnoreCase));
                if (same != null && TeklaCatalog.CheckProfile(same.Name).Status == "found")
                    exact = same.Name;
            }
        }

        // A request that gave the numbers is decided by the numbers: a
        // candidate pool built from the family text, ranked by how close its
        // own dimensions are.
        var isSections = query.Numbers.Count > 0
            && (ProfileSearch.RanksByDimensions(query.Family)
                || (query.Family == null && query.Words.Count > 0)
                || ProfileSearch.IsPlainSizes(query));

        // The pool is at least 40 names and grows with the limit. A limit of 10 keeps 40, a limit
        // of 15 keeps 60. A family-only query pools no more than 120 name matches.
        var candidates = isSections
            ? ProfileSearch.RankPool(query, snapshot.Library, Math.Max(limit * 4, DimensionPool), MaxPoolMatches)
            : ProfileSearch.Rank(query, snapshot.Library, limit);

        // Computing costs a read of the profile's full parameter list each,
        // so reads stop at the budget; the rest are read only if a shown
        // match asks for them.
        var dimsByName = shared ?? new Dictionary<string, (ProfileDimensionSetDto Dims, double? Lip)>(StringComparer.Ordinal);
        var clock = Stopwatch.StartNew();
        foreach (var candidate in candidates)
        {
            // The check comes before each read, so one read that starts just under the budget can
            // still run past it.
            if (clock.Elapsed >= dimensionBudget) break;
            if (!dimsByName.ContainsKey(candidate.Name))
                dimsByName[candidate.Name] = ReadDimensions(candidate);
        }

        var matches = candidates;
        if (isSections)
        {
            var names = new HashSet<string>(candidates.Select(h => h.Name), StringComparer.Ordinal);
            // The pool keeps library order and holds only the ranked candidates, so the second
            // ranking can reorder them but never adds a profile.
            var pool = snapshot.Library.Where(e => names.Contains(e.Name)).ToList();
            // Holds every name read so far, including names from earlier queries in a batch. A
            // pool member whose read was cut off by the budget has no entry here.
            var byName = dimsByName.ToDictionary(r => r.Key, r => ForRanking(r.Value.Dims, r.Value.Lip), StringComparer.Ordinal);
            matches = ProfileSearch.Rank(query, pool, limit, byName);
        }

        var prefixes = ProfileSearch.PrefixesFor(query, snapshot.Parametric);
        var parametric = new List<ParametricProfileCandidateDto>();
        var found = new List<string>();
        var canOmitLip = new List<string>();
        var rectanglesOnly = new List<string>();
        var checkedPrefixes = new HashSet<string>(StringComparer.Ordinal);
        var checks = 0;
        var candidateMeanings = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var candidate in ProfileSearch.Candidates(query, snapshot.Parametric, 24))
        {
            // A rectangle is checked for each candidate; any other prefix is
            // skipped once one of its names was found.
            var isRectangle = candidate.Family == "rectangle";
            // A prefix is marked done only when a non-rectangle name was found with it. Names that
            // were not found leave their prefix open for the next candidate.
            if (!isRectangle && checkedPrefixes.Contains(candidate.Prefix)) continue;
            // Past 12 catalog checks, the remaining candidates (out of at most 24) are still
            // listed, marked "not-checked" rather than dropped.
            if (checks >= MaxParametricChecks)
            {
                parametric.Add(new ParametricProfileCandidateDto(candidate.Name, candidate.Prefix, candidate.Family, "not-checked", candidate.Meaning));
                continue;
            }

            checks++;
            var existence = TeklaCatalog.CheckProfile(candidate.Name);
            parametric.Add(new ParametricProfileCandidateDto(candidate.Name, candidate.Prefix, candidate.Family, existence.Status, candidate.Meaning));
            if (existence.Status != "found") continue;

            // The rectangle as an answer to a named structure asks for details
            // before it counts as one.
            if (isRectangle && existence.Status == "found" && ProfileSearch.RectangleIsCandidateOnly(query))
            {
                // Such a rectangle is kept out of found, so on its own it cannot make the result
                // stageable or clear the library matches.
                rectanglesOnly.Add(candidate.Name);
                if (candidate.Meaning != null) candidateMeanings[candidate.Name] = candidate.Meaning;
            }
            else if (existence.Status == "found")
            {
                checkedPrefixes.Add(candidate.Prefix);
                found.Add(candidate.Name);
                if (candidate.Meaning != null) candidateMeanings[candidate.Name] = candidate.Meaning;
                if (candidate.OmitsLip) canOmitLip.Add(candidate.Name);
            }
        }

        // A parametric profile that exists is the answer when every library
        // match is of another family.
        if (found.Count > 0 && matches.All(h => h.Match == "other family"))
        {
            // Library matches are dropped only when all of them are of another family. A single
            // same-family match keeps the whole list.
            matches = new List<ProfileSearchHit>();
        }

        var entries = new List<ProfileFoundDto>();
        var overBudget = false;
        foreach (var match in matches)
        {
            // A shown match that the pre-read loop skipped is read now, while the same clock still
            // has time. After that it is listed without dimensions and the message says so.
            if (!dimsByName.TryGetValue(match.Name, out var c))
            {
                if (clock.Elapsed >= dimensionBudget)
                {
                    overBudget = true;
                    entries.Add(Bare(match, null));
                    continue;
                }
                c = ReadDimensions(match);
                dimsByName[match.Name] = c;
            }

            // Values missing from the catalog read are filled from what the name itself gives.
            entries.Add(Bare(match, ProfileNameParser.Fill(match.Name, c.Dims), c.Lip));
        }

        // The result can be staged on an exact name, a found parametric name, or a library match
        // on name or given sizes.
        var canStage = exact != null || found.Count > 0 || matches.Any(h => h.Match is "exact" or "given sizes match");
        var message = ProfileSearch.Message(query, matches, found, exact, canOmitLip, candidateMeanings, rectanglesOnly);
        // The rectangle note is added whether rectangle was the asked family or a rectangle
        // candidate was found.
        if (query.Family == "rectangle" || parametric.Any(c => c.Family == "rectangle" && c.Status == "found"))
        {
            var rectangleNote = ProfileSearch.RectangleNote(snapshot.Parametric);
            if (rectangleNote != null) message = message + " " + rectangleNote;
        }

        var materialNote = ProfileSearch.MaterialNote(query);
        if (materialNote != null) message = message + " " + materialNote;

        if (!snapshot.Complete)
        {
            // A full read is what makes "not found" an answer rather than a
            // shrug, so an incomplete one has to say the catalog is part-way.
            message += " The catalog read was incomplete (" + snapshot.Problem
                     + "); a name not listed may still exist: check it with obdedor_check_catalog.";
        }

        if (overBudget)
        {
            // Said the way the catalog caveat is said: the listing did part
            // of the work, and the answer can be asked again for the rest.
            message += " Dimensions were read for the first names only (time budget); obdedor_get_profile_properties reads any of them.";
        }

        var queryInfo = new ProfileQueryDto(
            query.Family, ProfileSearch.FamilyWords(query.Family), query.AlternateFamilies, query.Prefix,
            query.PrefixIsStrict, query.Numbers, query.Ignored,
            query.Words.Count == 0 ? null : query.Words, query.Material);

        // The listed prefixes share the cap of 12 with the catalog checks.
        var prefixDtos = prefixes.Take(MaxParametricChecks)
            .Select(p => new ParametricPrefixDto(p.Prefix, ProfileSearch.FamilyOfParametric(p, p.Symbols.Count), p.TeklaType, p.SubType, p.Symbols, p.ParameterString))
            .ToList();

        var read = new ProfileCatalogReadDto(
            snapshot.Library.Count, snapshot.Parametric.Count, snapshot.Complete, snapshot.Seconds, snapshot.FromCache, snapshot.Problem,
            snapshot.Added, snapshot.Removed);

        return new FindProfilesResultDto(
            true, text, queryInfo, canStage, exact, entries, parametric, prefixDtos, read, message);
    }

    /// <summary>An entry whose dimensions could not be read, or were not asked.</summary>
    private static ProfileFoundDto Bare(
        ProfileSearchHit hit, ProfileDimensionSetDto? dims, double? lip = null)
    {
        string? source = null;
        if (dims != null)
        {
            var fields = new[] { dims.Height, dims.Width, dims.WebThickness, dims.FlangeThickness, dims.Thickness, dims.WallThickness, dims.Diameter }
                .Where(v => v != null).Select(v => v!.Source).ToList();
            // A lip value comes only from the catalog read, so it counts as catalog-sourced even
            // when no other field does.
            var fromCatalog = fields.Any(s => s.StartsWith("catalog", StringComparison.Ordinal)) || lip != null;
            var fromName = fields.Any(s => s.StartsWith("parsed", StringComparison.Ordinal));
            // Null when no field carries a recognised source prefix.
            source = fromCatalog && fromName ? "catalog and name" : fromCatalog ? "catalog" : fromName ? "name" : null;
        }
        return new ProfileFoundDto(
            hit.Name, hit.Family, hit.TeklaType, hit.SubType, hit.Match, hit.Score,
            dims?.Height?.Value, dims?.Width?.Value, dims?.WebThickness?.Value, dims?.FlangeThickness?.Value,
            dims?.Thickness?.Value, dims?.WallThickness?.Value, dims?.Diameter?.Value, lip, source);
    }

    private static ProfileDimensions ForRanking(ProfileDimensionSetDto d, double? lip)
    {
        // One thickness for ranking, taken in this order: plain, wall, web, flange. The first
        // present wins.
        return new ProfileDimensions(
            d.Height?.Value, d.Width?.Value, (d.Thickness ?? d.WallThickness ?? d.WebThickness ?? d.FlangeThickness)?.Value, lip, d.Diameter?.Value);
    }

    /// <summary>
    /// One catalog read: the layout (to name the parameters and find the
    /// thickness) and the values.
    /// </summary>
    private static (ProfileDimensionSetDto Dims, double? Lip) ReadDimensions(ProfileSearchHit hit)
    {
        var parameters = new List<ProfileItemParameter>();
        try
        {
            var item = new LibraryProfileItem();
            // If the name does not select, the parameter list stays empty and only name-derived
            // dimensions remain.
            if (item.Select(hit.Name))
                parameters.AddRange(((ProfileItem)item).aProfileItemParameters?.OfType<ProfileItemParameter>() ?? Array.Empty<ProfileItemParameter>());
        }
        catch
        {
            // A profile that will not open keeps its name dimensions alone.
        }

        var type = ProfileSearch.DimensionType(hit.Family, hit.TeklaType);
        // Always runs, even when the read failed, so every entry gets whatever the name supplies.
        var dims = ProfileOperations.ExtractDimensions(type, parameters);

        // A light-gauge section with no thickness extracted: the thickness is
        // taken from the parameter named as one.
        if (dims.Thickness == null && dims.WallThickness == null
            && type is "CC" or "CW" or "CU" or "ZZ" or "C" or "U" or "Z")
        {
            // The property is trimmed and its spaces become underscores before matching, so "PLATE
            // THICKNESS" counts too. The first positive match is used, rounded to 3 decimals.
            var first = parameters.FirstOrDefault(p => p.Value > 0
                && (p.Property ?? string.Empty).Trim().Replace(' ', '_') is "PLATE_THICKNESS" or "THICKNESS" or "WALL_THICKNESS");
            if (first != null)
                dims = dims with { Thickness = new ProfileValueDto(Math.Round(first.Value, 3), "catalog parameter '" + first.Property + "'") };
        }

        // A square section's width is its height, and the catalog stores only
        // one of them for a parametric square: completed where it is known.
        if (dims.Width == null && dims.Height != null && ProfileSearch.IsSquareSubType(hit.SubType))
            dims = dims with { Width = new ProfileValueDto(dims.Height.Value, "catalog (square section: width = height)") };
        // Any property containing "LIP" in any case qualifies. The first one with a positive value
        // is taken, and none gives a null lip.
        var lip = parameters.FirstOrDefault(p => p.Value > 0
            && (p.Property ?? string.Empty).IndexOf("LIP", StringComparison.OrdinalIgnoreCase) >= 0);
        return (dims, lip == null ? (double?)null : Math.Round(lip.Value, 3));
    }
}
}
