using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Tekla.Structures.Catalogs;
using TeklaMcpServer.Models;
using TS = Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// Answers "what are these profiles" from two sources: the catalog item's own parameters and the parts
/// that use the profile. For each distinct profile it reports the catalog type, the flat dimensions, the
/// section properties and, on request, every catalog parameter with the group it came from. For each part
/// it reports the dimensions, length, weight and area read from the part and notes where a dimension
/// differs from the catalog's.
/// </summary>
public static class ProfileOperations
{
    public const int MaxProfiles = 50;
    public const int MaxParts = 50;
    public const int MaxSelectionScan = 1000;

    /// <summary>Differences up to this between a part's reported dimension and the catalog's are not
    /// reported.</summary>
    private const double AgreeTolerance = 0.5;
    private const string SectionNote =
        "Only values found by exact parameter name or symbol in the catalog; unit is the catalog's unit type, not "
        + "converted. null = not available from the catalog (read parameters, or use a part's weightPerLength).";

    public static ProfilePropertiesResultDto Get(
        TS.Model model,
        List<string>? parts,
        IReadOnlyList<string> profiles,
        bool includeParameters)
    {
        var partRows = new List<ProfilePartDto>();
        var facts = new List<PartFacts>();
        var notes = new List<string>();
        var selectionTotal = 0;
        var selectionTruncated = false;
        if (parts is not null)
        {
            foreach (var requested in parts)
            {
                selectionTotal++;
                var model0 = ModelEditOperations.Resolve(model, requested, out var error);
                if (model0 is null) { partRows.Add(ErrorRow(requested, error!)); continue; }
                if (model0 is not TS.Part part) { partRows.Add(ErrorRow(requested, ModelEditOperations.NotAPart(model0) + ": a profile belongs to a part.")); continue; }
                AddPart(part, facts, partRows);
            }
        }
        else if (profiles.Count == 0)
        {
            // Neither parts nor profiles were given, so the parts selected in the model view are read.
            // The scan is bounded and a cut is reported on the result rather than made silently.
            var selected = new TS.UI.ModelObjectSelector().GetSelectedObjects();
            var skippedNonParts = 0;
            var scanned = 0;
            while (selected.MoveNext())
            {
                if (selected.Current is not { } selectedObject) continue;
                if (selectedObject is not TS.Part selectedPart) { skippedNonParts++; continue; }
                // The limit is checked before counting, so exactly MaxSelectionScan parts are read
                // and truncation is flagged only when a further part exists. Non-parts are skipped
                // before this check and never count toward the limit.
                if (scanned >= MaxSelectionScan) { selectionTruncated = true; break; }
                scanned++;
                selectionTotal++;
                AddPart(selectedPart, facts, partRows);
            }

            if (selectionTotal == 0)
            {
                throw new ModelEditValidationException(
                    "parts and profiles were both omitted and no part is selected in the Tekla model view"
                    + (skippedNonParts > 0 ? $" ({skippedNonParts} selected object(s) are not parts)" : string.Empty)
                    + ". Select a beam, column or plate first, or pass parts or profiles.");
            }

            if (skippedNonParts > 0)
                notes.Add($"{skippedNonParts} selected object(s) that are not parts were ignored.");
            if (selectionTruncated)
                notes.Add($"Only the first {MaxSelectionScan} selected parts were read; narrow the selection to cover the rest.");
        }

        var names = new List<string>();
        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in facts.Select(static f => f.Profile).Concat(profiles))
        {
            // Parts with no profile never reach facts, so an empty name can only come from the
            // profiles argument. Names are kept in first-seen order, part profiles before
            // requested ones, and compared case-sensitively, so "HEA200" and "hea200" become two
            // entries.
            if (name.Length == 0 || !seenNames.Add(name)) continue;
            names.Add(name);
        }

        // The limit is applied after de-duplication, so 80 parts that share 3 profiles pass, while
        // 51 distinct names fail the whole call before any catalog lookup.
        if (names.Count > MaxProfiles)
            throw new ModelEditValidationException($"{names.Count} distinct profiles exceed the limit of {MaxProfiles} per call; split the request.");

        var entries = new List<ProfileEntryDto>();
        var seenDimensions = new Dictionary<string, ProfileDimensionSetDto?>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            // partCount counts every part using the profile, including those later cut from the
            // parts list by MaxParts.
            var users = facts.Where(f => f.Profile == name).ToList();
            var entry = BuildEntry(model, name, users, includeParameters);
            entries.Add(entry);
            seenDimensions[name] = entry.Dimensions;
        }

        // One row per read part in the caller's or selection order, up to MaxParts; error rows are
        // always kept.
        var shownParts = 0;
        var partDtos = new List<ProfilePartDto>();
        var factIndex = 0;
        foreach (var row in partRows)
        {
            if (row.Error is not null) { partDtos.Add(row); continue; }
            // partRows and facts are filled together in AddPart, and only non-error rows have a
            // fact, so the running index stays aligned only while every non-error row is matched
            // to the next fact in order. Adding a row of either kind elsewhere breaks the pairing.
            var fact = facts[factIndex++];
            // The fact is consumed before the limit check so that parts past MaxParts still
            // advance the index; moving the check earlier would pair later rows with the wrong
            // part.
            if (shownParts >= MaxParts) { selectionTruncated = true; continue; }
            shownParts++;
            seenDimensions.TryGetValue(fact.Profile, out var catalog);
            partDtos.Add(ReadPartRow(fact, catalog));
        }

        // Error rows are always kept, so this shortfall can only come from the MaxParts cut.
        if (partDtos.Count < partRows.Count)
            notes.Add($"Only the first {MaxParts} parts are listed in parts; profiles[].partCount counts all of them.");

        var unverified = entries.Count(static e => e.Status != "found");
        var message =
            $"{entries.Count} distinct profile(s)"
            + (partDtos.Count > 0 ? $" for {selectionTotal} part(s)" : string.Empty)
            + ". "
            + (unverified == 0 ? "Every profile was found in the catalog." : $"{unverified} profile(s) not found or not checkable; see status and suggestions.")
            + (notes.Count > 0 ? " " + string.Join(" ", notes) : string.Empty);
        // Success means every profile was found; per-part error rows do not affect it.
        return new ProfilePropertiesResultDto(unverified == 0, entries, partDtos, selectionTotal, selectionTruncated, message);
    }

    private static ProfilePartDto ErrorRow(string identifier, string error)
    {
        return new ProfilePartDto(
            identifier, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null,
            [],
            error);
    }

    private static void AddPart(TS.Part part, List<PartFacts> facts, List<ProfilePartDto> rows)
    {
        var profile = (part.Profile?.ProfileString ?? string.Empty).Trim();
        // An empty GUID is reported as an empty string rather than the all-zero form.
        var guid = part.Identifier.GUID == Guid.Empty ? string.Empty : part.Identifier.GUID.ToString("D");
        var fact = new PartFacts(part, guid, part.Identifier.ID, profile);
        if (profile.Length == 0)
        {
            rows.Add(new ProfilePartDto(
                fact.Guid, fact.Id, part.Name, PartTypeName(part), null, part.Material?.MaterialString, part.Class,
                null, null, null, null, null, null, null, null, null, null,
                [],
                "the part has no profile."));
            return;
        }

        facts.Add(fact);
        // This is a placeholder whose only role is to hold the part's place in order; ReadPartRow
        // later replaces it with the filled row.
        rows.Add(new ProfilePartDto(
            fact.Guid, fact.Id, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null,
            [],
            null));
    }

    private static string PartTypeName(TS.Part part)
    {
        return part is TS.Beam beam ? beam.Type.ToString() : part.GetType().Name;
    }

    /// <summary>
    /// Reads one part's dimensions, length, weight and cross-section area from its report properties and
    /// compares the dimensions with the profile's catalog dimensions. The comparison applies only to
    /// sections (profile type starting with I, U, C, T or Z, or no type reported). The weight per metre is
    /// weight / (length / 1000), present only when both are positive.
    /// </summary>
    private static ProfilePartDto ReadPartRow(PartFacts fact, ProfileDimensionSetDto? catalog)
    {
        var part = fact.Part;
        var height = Report(part, "HEIGHT");
        var width = Report(part, "WIDTH");
        var web = Report(part, "WEB_THICKNESS");
        var flange = Report(part, "FLANGE_THICKNESS");
        var length = Report(part, "LENGTH");
        var weight = Report(part, "WEIGHT");
        var area = Report(part, "CROSS_SECTION_AREA");
        var reportedType = string.Empty;
        string? profileType = null;
        try { if (part.GetReportProperty("PROFILE_TYPE", ref reportedType) && !string.IsNullOrWhiteSpace(reportedType)) profileType = reportedType; } catch { }
        // Length is in millimetres, so dividing by 1000 gives metres: a 6000 mm part weighing 120
        // gives 120 / 6 = 20 per metre. A zero or missing value gives null rather than a division
        // by zero.
        double? lengthWeight = length is > 0 && weight is > 0 ? Math.Round((double)weight / ((double)length / 1000.0), 2) : null;
        var notes = new List<string>();
        // Angles, plates and hollow sections are not compared, because their report properties
        // need not map onto the catalog's height, width, web and flange fields. When no type is
        // reported, the comparison is still made.
        if (catalog is not null && IsSectionLike(profileType))
        {
            Compare(notes, "HEIGHT", height, catalog.Height);
            Compare(notes, "WIDTH", width, catalog.Width);
            Compare(notes, "WEB_THICKNESS", web, catalog.WebThickness);
            Compare(notes, "FLANGE_THICKNESS", flange, catalog.FlangeThickness);
        }

        return new ProfilePartDto(
            fact.Guid, fact.Id, part.Name, PartTypeName(part), fact.Profile, part.Material?.MaterialString, part.Class,
            fact.Profile, profileType, Round(height), Round(width), Round(web), Round(flange),
            Round(length), Round(weight), lengthWeight, Round(area), notes, null);
    }

    private static bool IsSectionLike(string? profileType)
    {
        // Only the first character is tested, so any type beginning with I, U, C, T or Z counts,
        // "PD" and "PL" do not, and a null or empty type counts as section-like.
        return profileType is not { Length: > 0 } || "IUCTZ".Contains(char.ToUpperInvariant(profileType[0]).ToString());
    }

    private static void Compare(List<string> list, string name, double? reported, ProfileValueDto? catalog)
    {
        if (reported is not { } value) return;
        // A difference of exactly 0.5 still agrees. A catalog value that is missing is never
        // flagged.
        if (catalog is null || Math.Abs(value - catalog.Value) <= AgreeTolerance) return;
        list.Add($"{name} reads {Fmt(value)} on the part but the catalog says {Fmt(catalog.Value)} ({catalog.Source}).");
    }

    private static double? Report(TS.Part part, string name)
    {
        try
        {
            var value = 0.0;
            // The out value keeps its initial 0.0 when the property is absent, so the boolean
            // result decides between a value and null, and a real zero is kept as 0.
            return part.GetReportProperty(name, ref value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    private static double? Round(double? value) => value is { } v ? Math.Round(v, 2) : null;

    private static ProfileEntryDto BuildEntry(
        TS.Model model, string name, List<PartFacts> users, bool includeParameters)
    {
        var notes = new List<string>();
        var verdict = TeklaCatalog.CheckProfile(name);
        var partsUsing = users.Count;
        // A not-found profile returns early with no catalog read; "unverified" falls through with
        // item left null and gets a note below.
        if (verdict.Status == "not-found")
        {
            return new ProfileEntryDto(
                name, null, "not-found", "unknown", null, null, null, null, null, null,
                verdict.Suggestions, partsUsing, [verdict.Detail ?? $"No profile named '{name}' in the catalog."]);
        }

        ProfileItem? item = null;
        string sectionSource = "unknown";
        string? matched = null;
        var general = new List<ProfileItemParameter>();
        var analysis = new List<ProfileItemParameter>();

        try
        {
            // Library profiles are selected by name through LibraryProfileItem, and only they
            // contribute analysis parameters. Parametric items supply general parameters only.
            if (verdict.Status == "found" && verdict.Kind == "library profile")
            {
                var library = new LibraryProfileItem();
                if (library.Select(name))
                {
                    item = library;
                    sectionSource = "library";
                    matched = library.ProfileName;
                    analysis.AddRange(library.aProfileItemAnalysisParameters?.OfType<ProfileItemParameter>() ?? []);
                }
            }
            else if (verdict.Status == "found")
            {
                var parametric = TeklaCatalog.SelectParametricItem(name);
                if (parametric is not null)
                {
                    item = parametric;
                    sectionSource = "parametric";
                    matched = name;
                    try
                    {
                        var source = parametric.ProfilePrefix;
                        if (!string.IsNullOrWhiteSpace(source)) notes.Add($"Parametric prefix '{source}'.");
                    }
                    catch
                    {
                        // The prefix is optional information.
                    }
                }
            }

            if (item is not null) general.AddRange(item.aProfileItemParameters?.OfType<ProfileItemParameter>() ?? []);
        }
        catch (Exception exception)
        {
            notes.Add($"The catalog item could not be read ({exception.GetType().Name}: {exception.Message}).");
        }

        if (verdict.Status == "unverified") notes.Add(verdict.Detail ?? "The profile catalog could not be queried.");

        string? type = null;
        string? subType = null;
        try
        {
            if (item is not null)
            {
                type = StripPrefix(item.ProfileItemType.ToString(), "PROFILE_");
                subType = StripPrefix(item.ProfileItemSubType.ToString(), "PROFILE_");
                // The subtype usually repeats the type, so "I_I" with type "I" becomes "I". The
                // prefix is removed only when followed by an underscore, so "IW" stays as it is.
                if (type is not null && subType is not null && subType.StartsWith(type + "_", StringComparison.Ordinal))
                    subType = subType.Substring(type.Length + 1);
            }
        }
        catch (Exception exception)
        {
            notes.Add($"The profile type could not be read ({exception.GetType().Name}: {exception.Message}).");
        }

        // Every parameter keeps the group it came from.
        var all = general.Select(static p => (P: p, Group: "general"))
            .Concat(analysis.Select(static p => (P: p, Group: "analysis")))
            .ToList();
        var dims = ExtractDimensions(type, general);
        // Dimensions the general parameters did not give are taken from a part that uses the profile.
        dims = FillFromParts(model, name, type, users, dims, notes);
        // Dimensions are parsed from the profile string for every profile except library records, whose
        // catalog dimensions stand; library plates are parsed as well.
        var parseFromString = sectionSource != "library" || type == "PL" || type == "FPL";
        dims = parseFromString ? ProfileNameParser.Fill(name, dims) : dims;

        // Section properties come from the catalog parameters by exact name or symbol.
        var section = sectionSource == "library" || all.Count > 0 ? ExtractSection(all) : null;
        var parameters = includeParameters
            ? all.Select(static a => ToDto(a.P, a.Group)).ToList()
            : null;

        if (sectionSource == "parametric" && general.Count > 0)
        {
            notes.Add(
                "A parametric profile's catalog parameters may be the prefix's defaults, not this string's numbers; "
                + "dimensions marked 'parsed from the profile string' are this string's own. For a plate (PL, FL, BPL, FPL) "
                + "the thickness and width always come from the string: live, the catalog gave the prefix default (width 20 for PL20*200).");
        }

        return new ProfileEntryDto(
            name,
            matched,
            verdict.Status == "found" && item is null ? "unverified" : verdict.Status,
            sectionSource,
            type,
            subType,
            DescribeType(type),
            dims,
            section,
            parameters,
            [],
            partsUsing,
            notes);
    }

    /// <summary>
    /// ProfileItemTypeEnum and ProfileItemSubTypeEnum name themselves with a PROFILE_ prefix
    /// (PROFILE_I, PROFILE_I_I); the prefix is not part of the type.
    /// </summary>
    internal static string? StripPrefix(string value, string prefix)
    {
        return value.StartsWith(prefix, StringComparison.Ordinal) ? value.Substring(prefix.Length) : value;
    }

    /// <summary>Plain names for the type codes the catalog returns; null when there is no type.</summary>
    internal static string? DescribeType(string? type)
    {
        return type switch
        {
            "I" => "I or H section",
            "L" => "angle",
            "U" => "channel",
            "C" => "C section",
            "T" => "T section",
            "Z" => "Z section",
            "PL" => "plate",
            "D" => "circular solid",
            "PD" => "circular hollow section (tube)",
            "P" => "rectangular or square hollow section",
            null => null,
            _ => $"Tekla profile type {type}",
        };
    }

    private static ProfileParameterDto ToDto(ProfileItemParameter p, string group)
    {
        var unit = p.ParameterUnitType.ToString();
        return p.ParameterUnitType switch
        {
            ParameterUnitType.UNITLESS =>
                new ProfileParameterDto(p.Property ?? string.Empty, Blank(p.Symbol), null, Blank(p.StringValue), unit, group),
            ParameterUnitType.INTEGER =>
                new ProfileParameterDto(p.Property ?? string.Empty, Blank(p.Symbol), p.IntegerValue, null, unit, group),
            _ =>
                new ProfileParameterDto(p.Property ?? string.Empty, Blank(p.Symbol), Math.Round(p.Value, 4), null, unit, group),
        };
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Pulls the flat section dimensions by profile type. A value is only taken when it is positive and
    /// length-like, matched first by property name and then by symbol, in the order given.
    /// </summary>
    internal static ProfileDimensionSetDto ExtractDimensions(string? type, List<ProfileItemParameter> p)
    {
        ProfileValueDto? height = null, width = null, web = null, flange = null, radius = null, wall = null, plate = null, diameter = null;
        switch (type)
        {
            case "PL":
            case "FPL":
                plate = Pick(p, ["PLATE_THICKNESS", "THICKNESS"], ["t"]);
                width = Pick(p, ["WIDTH"], ["b"]);
                break;
            case "L":
                height = Pick(p, ["HEIGHT"], ["h", "a"]);
                width = Pick(p, ["WIDTH"], ["b"]);
                plate = Pick(p, ["THICKNESS", "PLATE_THICKNESS", "FLANGE_THICKNESS"], ["t"]);
                radius = PickRadius(p);
                break;
            case "P":
                height = Pick(p, ["HEIGHT"], ["h"]);
                width = Pick(p, ["WIDTH"], ["b"]);
                wall = Pick(p, ["PLATE_THICKNESS", "WALL_THICKNESS", "THICKNESS"], ["t", "s"]);
                radius = PickRadius(p);
                break;
            case "PD":
            case "D":
                // Tube catalogs may hold the outer size only as HEIGHT, so HEIGHT is the fallback
                // when no diameter parameter matches.
                diameter = Pick(p, ["DIAMETER", "OUTER_DIAMETER"], ["d", "D"]) ?? Pick(p, ["HEIGHT"], ["h"]);
                // Only a tube has a wall.
                wall = type == "PD" ? Pick(p, ["PLATE_THICKNESS", "WALL_THICKNESS", "THICKNESS"], ["t", "s"]) : null;
                break;
            default:
                // I, H, C and U sections and anything else.
                height = Pick(p, ["HEIGHT"], ["h"]);
                width = Pick(p, ["WIDTH"], ["b"]);
                web = Pick(p, ["WEB_THICKNESS"], ["s", "tw"]);
                flange = Pick(p, ["FLANGE_THICKNESS"], ["t", "tf", "t1"]);
                radius = PickRadius(p);
                break;
        }

        return new ProfileDimensionSetDto(height, width, web, flange, radius, wall, plate, diameter);
    }

    /// <summary>
    /// A parameter is length-like unless its unit type names an angle, ratio, area, inertia, modulus,
    /// weight, mass, volume, string, boolean or integer.
    /// </summary>
    private static bool IsLengthLike(ProfileItemParameter p)
    {
        var unit = p.ParameterUnitType.ToString();
        // This is a deny-list on the unit's enum name. Any unit type not named here, including a
        // new one, counts as a length.
        return !unit.Contains("ANGLE") && !unit.Contains("RATIO") && !unit.Contains("AREA")
            && !unit.Contains("INERTIA") && !unit.Contains("MODULUS") && !unit.Contains("WEIGHT")
            && !unit.Contains("MASS") && !unit.Contains("VOLUME") && !unit.Contains("STRING")
            && !unit.Contains("BOOLEAN") && !unit.Contains("INTEGER");
    }

    private static ProfileValueDto? Pick(List<ProfileItemParameter> parameters, string[] properties, string[] symbols)
    {
        foreach (var property in properties)
        {
            // Property names are matched case-insensitively after spaces become underscores;
            // symbols are matched case-sensitively, so "d" and "D" are distinct. Every property
            // name is tried before any symbol.
            var match = parameters.FirstOrDefault(p =>
                p.Value > 0 && IsLengthLike(p) && string.Equals(Normalise(p.Property), property, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return From(match);
        }

        foreach (var symbol in symbols)
        {
            var match = parameters.FirstOrDefault(p =>
                p.Value > 0 && IsLengthLike(p) && string.Equals(p.Symbol?.Trim(), symbol, StringComparison.Ordinal));
            if (match is not null) return From(match);
        }

        return null;
    }

    /// <summary>
    /// The root radius: first by the known property names and symbols, otherwise the first positive,
    /// length-like parameter whose name contains RADIUS but neither TOE nor a trailing 2.
    /// </summary>
    private static ProfileValueDto? PickRadius(List<ProfileItemParameter> parameters)
    {
        // The fallback skips names containing TOE and names ending in 2, so a toe radius or second
        // radius is not reported as the root radius.
        var direct = Pick(parameters, ["ROUNDING_RADIUS_1", "ROOT_RADIUS", "FILLET_RADIUS", "RADIUS", "RADIUS_1", "ROUNDING_RADIUS"], ["r", "r1"]);
        if (direct is not null) return direct;

        var candidate = parameters.FirstOrDefault(p =>
            p.Value > 0 && IsLengthLike(p) && (p.Property ?? string.Empty).IndexOf("RADIUS", StringComparison.OrdinalIgnoreCase) >= 0
            && (p.Property ?? string.Empty).IndexOf("TOE", StringComparison.OrdinalIgnoreCase) < 0 && !(p.Property ?? string.Empty).EndsWith("2", StringComparison.Ordinal));
        return candidate is null ? null : From(candidate);
    }

    private static string Normalise(string? property) => (property ?? string.Empty).Trim().Replace(' ', '_');

    private static ProfileValueDto From(ProfileItemParameter p)
    {
        return new ProfileValueDto(Math.Round(p.Value, 3), $"catalog parameter '{p.Property}'{(string.IsNullOrWhiteSpace(p.Symbol) ? string.Empty : $" (symbol {p.Symbol})")}", null);
    }

    /// <summary>
    /// Fills the height, width, web and flange thickness the catalog did not give from the report
    /// properties of the first part that uses the profile. An I section's missing flange thickness is
    /// measured from the part's member frame. Plates, hollow and solid sections and angles are left as
    /// they are.
    /// </summary>
    private static ProfileDimensionSetDto FillFromParts(TS.Model model, string name, string? type, List<PartFacts> users, ProfileDimensionSetDto dims, List<string> notes)
    {
        // These types are excluded because part report properties do not map onto their height,
        // width, web and flange fields. Only the first user is read, so other parts using the
        // profile never contribute.
        if (users.Count == 0 || type == "PL" || type == "FPL" || type == "P" || type == "PD" || type == "D" || type == "L") return dims;

        var first = users[0];
        var height = Fill(dims.Height, "HEIGHT");
        var width = Fill(dims.Width, "WIDTH");
        var web = Fill(dims.WebThickness, "WEB_THICKNESS");
        var flange = Fill(dims.FlangeThickness, "FLANGE_THICKNESS");

        ProfileValueDto? Fill(ProfileValueDto? current, string property)
        {
            if (current is not null) return current;
            var value = Report(first.Part, property);
            return value is { } v && v > 0 ? new ProfileValueDto(Math.Round(v, 3), $"report property {property} of part {first.Guid}", null) : null;
        }

        // The member frame is tried only when the catalog, the report property and therefore every
        // earlier source gave no flange thickness. A failed measurement adds a note and leaves the
        // flange thickness null.
        if (flange is null && type == "I" && first.Part is TS.Beam beam)
        {
            try
            {
                var frame = MemberFrameOperations.Measure(model, beam, $"part {first.Guid}");
                if (frame.FlangeThickness is > 0)
                    flange = new ProfileValueDto(frame.FlangeThickness.Value, $"member frame of part {first.Guid} ({frame.Sources})", null);
            }
            catch (Exception exception) { notes.Add($"The flange thickness could not be measured from part {first.Guid}'s solid: {exception.Message}"); }
        }

        // Radius, wall, plate and diameter are carried over unchanged from the catalog values.
        return dims with { Height = height, Width = width, WebThickness = web, FlangeThickness = flange };
    }

    /// <summary>
    /// Area, weight per length, moments of inertia and section moduli, matched first by property name and
    /// then by symbol over both parameter groups. Values are as stored, in their catalog unit; the unit is
    /// disclosed and nothing is converted.
    /// </summary>
    private static ProfileSectionPropertiesDto ExtractSection(List<(ProfileItemParameter P, string Group)> all)
    {
        return new ProfileSectionPropertiesDto(
            FindSection(["CROSS_SECTION_AREA", "AREA", "SECTION_AREA"], ["A", "Ax"]),
            FindSection(["WEIGHT_PER_LENGTH", "UNIT_WEIGHT", "MASS_PER_LENGTH", "WEIGHT", "MASS"], ["G"]),
            FindSection(["IY", "MOMENT_OF_INERTIA_Y", "SECOND_MOMENT_Y"], ["Iy"]),
            FindSection(["IZ", "MOMENT_OF_INERTIA_Z", "SECOND_MOMENT_Z"], ["Iz"]),
            FindSection(["WY", "SECTION_MODULUS_Y", "WEL_Y"], ["Wy", "Wely"]),
            FindSection(["WZ", "SECTION_MODULUS_Z", "WEL_Z"], ["Wz", "Welz"]),
            SectionNote);

        ProfileValueDto? FindSection(string[] properties, string[] symbols)
        {
            foreach (var property in properties)
            {
                // Unlike dimensions, no unit filter is applied here, and general parameters are
                // searched before analysis parameters, so a general match wins.
                var match = all.Select(static a => a.P).FirstOrDefault(p =>
                    p.Value > 0 && string.Equals(Normalise(p.Property), property, StringComparison.OrdinalIgnoreCase));
                if (match is not null) return Section(match);
            }

            foreach (var symbol in symbols)
            {
                var match = all.Select(static a => a.P).FirstOrDefault(p =>
                    p.Value > 0 && string.Equals(p.Symbol?.Trim(), symbol, StringComparison.Ordinal));
                if (match is not null) return Section(match);
            }

            return null;
        }
    }

    private static ProfileValueDto Section(ProfileItemParameter p)
    {
        return new ProfileValueDto(Math.Round(p.Value, 4), $"catalog parameter '{p.Property}'{(string.IsNullOrWhiteSpace(p.Symbol) ? string.Empty : $" (symbol {p.Symbol})")}", p.ParameterUnitType.ToString());
    }

    private static string Fmt(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private sealed record PartFacts(TS.Part Part, string Guid, int Id, string Profile);
}
