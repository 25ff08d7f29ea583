/*
 * Checks a payload of project-info fields and writes it into the model's ProjectInfo, and reports
 * on what is already stored there. Validate trims each value and refuses the whole payload on any
 * bad entry. Set takes the accepted pairs and maps each key through Keys to a ProjectInfo
 * property, which it reads and writes by reflection. It then calls Modify, reads the model back
 * and commits on request. Set indexes Keys without checking, so its input must come from Validate:
 * an unknown key there would throw. Read converts the stored values and attaches notes about empty
 * or placeholder fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

// Project metadata keys accepted by obdedor_set_project_info.
public static class ProjectInfoValidation
{
    public const int MaxLength = 200;

    /// <summary>
    /// Maps each payload key to a ProjectInfo property name. The comparer is ordinal, so "Name" is
    /// an unknown key. Set looks the names up by reflection with a null-forgiving lookup, so each
    /// value must name a property of ProjectInfo.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Keys = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["name"] = nameof(ProjectInfo.Name),
        ["projectNumber"] = nameof(ProjectInfo.ProjectNumber),
        ["description"] = nameof(ProjectInfo.Description),
        ["designer"] = nameof(ProjectInfo.Designer),
        ["builder"] = nameof(ProjectInfo.Builder),
        ["object"] = nameof(ProjectInfo.Object),
        ["location"] = nameof(ProjectInfo.Location),
        ["address"] = nameof(ProjectInfo.Address),
        ["postalBox"] = nameof(ProjectInfo.PostalBox),
        ["postalCode"] = nameof(ProjectInfo.PostalCode),
        ["town"] = nameof(ProjectInfo.Town),
        ["region"] = nameof(ProjectInfo.Region),
        ["country"] = nameof(ProjectInfo.Country),
        ["startDate"] = nameof(ProjectInfo.StartDate),
        ["endDate"] = nameof(ProjectInfo.EndDate),
        ["info1"] = nameof(ProjectInfo.Info1),
        ["info2"] = nameof(ProjectInfo.Info2),
    };

    // Trims and validates the whole payload; the returned pairs keep the payload's key casing.
    public static List<(string Key, string After)> Validate(IReadOnlyDictionary<string, string> fields)
    {
        // A null or empty payload is refused, and the message gives an example and the key list.
        if (fields == null || fields.Count == 0)
        {
            throw new ModelEditValidationException(
                "fields is required: e.g. {\"name\": \"CARPORT EXAMPLE\", \"location\": \"Exampletown\", \"country\": \"Greece\"}. Keys: "
                + string.Join(", ", Keys.Keys) + ".");
        }

        List<string> errors = new();
        List<(string Key, string After)> accepted = new();
        // Errors are collected across all entries, so one exception names every bad key and value.
        foreach (KeyValuePair<string, string> entry in fields)
        {
            if (!Keys.ContainsKey(entry.Key))
            {
                errors.Add("unknown key '" + entry.Key + "'");
                continue;
            }

            // A null value becomes empty and "  Athens " becomes "Athens". An empty result is
            // accepted and clears the field.
            string value = (entry.Value ?? string.Empty).Trim();
            // Length is checked after trimming: 200 characters pass and 201 are refused. Tabs and
            // newlines count as control characters.
            if (value.Length > MaxLength || value.Any(char.IsControl))
            {
                errors.Add(entry.Key + " must be text of at most " + MaxLength + " characters without control characters");
                continue;
            }

            accepted.Add((entry.Key, value));
        }

        // One error rejects the whole payload, so valid entries next to a bad one are not
        // returned.
        if (errors.Count > 0)
        {
            throw new ModelEditValidationException("fields refused: " + string.Join("; ", errors) + ". Keys: "
                + string.Join(", ", Keys.Keys) + ".");
        }

        return accepted;
    }
}

internal static class ProjectInfoOperations
{
    /// <summary>
    /// Lower-case texts that count as placeholders for each key. PlaceholderNotes indexes this with
    /// every key it lists, so each of those keys needs an entry here.
    /// </summary>
    private static readonly Dictionary<string, string[]> PlaceholderWords = new(StringComparer.Ordinal)
    {
        ["name"] = new[] { "name", "project name" },
        ["projectNumber"] = new[] { "number", "project number" },
        ["description"] = new[] { "description" },
        ["designer"] = new[] { "designer" },
        ["builder"] = new[] { "builder" },
        ["object"] = new[] { "object" },
        ["location"] = new[] { "location" },
        ["address"] = new[] { "address" },
        ["postalBox"] = new[] { "postal box" },
        ["postalCode"] = new[] { "postal code" },
        ["town"] = new[] { "town" },
        ["region"] = new[] { "region" },
        ["country"] = new[] { "country" },
        ["startDate"] = new[] { "start date" },
        ["endDate"] = new[] { "end date" },
        ["info1"] = new[] { "info 1", "info1" },
        ["info2"] = new[] { "info 2", "info2" },
    };

    public static ProjectInfoDto Read(Model model)
    {
        ProjectInfoDto info = ToDto(model.GetProjectInfo());
        List<string> notes = PlaceholderNotes(info);
        // Notes are attached only when there is at least one.
        return notes.Count == 0 ? info : info with { Notes = notes };
    }

    // Notes on empty town, region and country fields and on fields still holding placeholder text.
    internal static List<string> PlaceholderNotes(ProjectInfoDto info)
    {
        (string key, string value)[] all =
        {
            ("name", info.Name), ("projectNumber", info.ProjectNumber), ("description", info.Description),
            ("designer", info.Designer), ("builder", info.Builder), ("object", info.Object), ("location", info.Location),
            ("address", info.Address), ("postalBox", info.PostalBox), ("postalCode", info.PostalCode),
            ("town", info.Town), ("region", info.Region), ("country", info.Country),
            ("startDate", info.StartDate), ("endDate", info.EndDate), ("info1", info.Info1), ("info2", info.Info2),
        };

        List<string> empty = new();
        List<string> placeholder = new();
        foreach ((string key, string raw) in all)
        {
            // Whitespace-only values count as empty.
            string value = (raw ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                // Only town, region and country are reported when empty; other empty fields are
                // skipped silently.
                if (key == "town" || key == "region" || key == "country")
                {
                    empty.Add(key);
                }

                continue;
            }

            // The value is lower-cased before matching, so "Project Name" in name matches "project
            // name".
            if (PlaceholderWords[key].Contains(value.ToLowerInvariant()))
            {
                placeholder.Add(key + " = \"" + value + "\"");
            }
        }

        List<string> notes = new();
        if (empty.Count > 0)
        {
            notes.Add("Empty: " + string.Join(", ", empty) + ". Title blocks, IFC and the execution standard detector read them; set them with obdedor_set_project_info.");
        }

        if (placeholder.Count > 0)
        {
            notes.Add("Placeholder text, not data: " + string.Join(", ", placeholder) + ". Set the real value with obdedor_set_project_info or clear it.");
        }

        return notes;
    }

    public static ProjectInfoSetResultDto Set(
        Model model, IReadOnlyList<(string Key, string After)> fields, bool dryRun, bool commit, string commitMessage, ILogger logger)
    {
        ProjectInfo projectInfo = model.GetProjectInfo();
        // Snapshot taken before any change; every result returns it as the prior state.
        ProjectInfoDto beforeObject = ToDto(projectInfo);

        List<ProjectInfoChangeDto> changes = new();
        foreach ((string key, string after) in fields)
        {
            PropertyInfo property = typeof(ProjectInfo).GetProperty(ProjectInfoValidation.Keys[key])!;
            // A null or non-string value reads as empty, so clearing an already empty field is no
            // change.
            string before = property.GetValue(projectInfo) as string ?? string.Empty;
            // The comparison is ordinal, so a change of case alone counts as a change.
            if (string.Equals(before, after, StringComparison.Ordinal))
            {
                continue;
            }

            changes.Add(new ProjectInfoChangeDto(key, before, after, null));
            // A dry run records the change without touching the object.
            if (!dryRun)
            {
                property.SetValue(projectInfo, after);
            }
        }

        // Modify is skipped when there is nothing to change, and for a dry run.
        if (dryRun || changes.Count == 0)
        {
            return new ProjectInfoSetResultDto(
                true,
                dryRun,
                false,
                changes.Count == 0 ? "Every field already holds the value given; nothing to change." : $"Dry run: {changes.Count} field(s) would change; nothing was modified.",
                changes,
                beforeObject);
        }

        MacroGuard.ThrowIfMacroRunning();
        // When Modify fails, nothing is committed and the planned changes are returned with
        // success false.
        if (!projectInfo.Modify())
        {
            return new ProjectInfoSetResultDto(false, false, false, "ProjectInfo.Modify returned false; nothing was changed.", changes, beforeObject);
        }

        logger.LogInformation(
            "MUTATION obdedor_set_project_info: {Count} field(s) {Keys}",
            changes.Count, string.Join(", ", changes.Select(c => c.Key)));
        // A fresh ProjectInfo is read so the check sees what the model stored, not the edited
        // object.
        ProjectInfo afterInfo = model.GetProjectInfo();
        List<ProjectInfoChangeDto> verified = changes
            .Select(c =>
            {
                string readBack = typeof(ProjectInfo).GetProperty(ProjectInfoValidation.Keys[c.Key])!.GetValue(afterInfo) as string ?? string.Empty;
                return c with { ReadBack = readBack };
            })
            .ToList();

        int mismatch = verified.Count(r => !string.Equals(r.ReadBack, r.After, StringComparison.Ordinal));
        // Commits only if at least one field read back as written. With 3 changes, 1 mismatch
        // still commits, while 3 mismatches do not. When commit is false, CommitChanges is never
        // called.
        bool committed = commit && mismatch < verified.Count && model.CommitChanges(
            string.IsNullOrWhiteSpace(commitMessage) ? "MCP: project properties" : commitMessage);
        // Success requires every changed field to read back exactly.
        return new ProjectInfoSetResultDto(
            mismatch == 0,
            false,
            committed,
            mismatch == 0
                ? $"{verified.Count} project propert{(verified.Count == 1 ? "y" : "ies")} changed and read back."
                + (commit ? string.Empty : " Not committed (commit=false): pending until the next commit or model save.")
                : $"{mismatch} of {verified.Count} field(s) did not read back as written (readBack); the others are changed.",
            verified,
            ToDto(afterInfo));
    }

    /// <summary>
    /// The arguments are positional, so their order must follow the ProjectInfoDto constructor
    /// rather than the order of Keys.
    /// </summary>
    private static ProjectInfoDto ToDto(ProjectInfo info) => new(
        info.Name, info.ProjectNumber, info.Description, info.Designer, info.Address,
        info.Town, info.Country, info.Builder, info.Object, info.Location, info.PostalBox,
        info.PostalCode, info.Region, info.StartDate, info.EndDate, info.Info1, info.Info2);
}
