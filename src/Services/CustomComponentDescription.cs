using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Memory;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What obdedor_describe_custom_component reports about a custom component: its catalog entry, how many parameters it exposes, its
    /// settings files, and what the model does with it.
    /// </summary>
    public static class CustomComponentDescription
    {
        /// <summary>
        /// Cap on every list in the usage report, so a heavily used component does not flood the
        /// reply.
        /// </summary>
        private const int MaxListed = 8;

        /// <summary>
        /// The report. The merge knows what was asked for; what was read is the open model, its folders and its learn profile.
        /// </summary>
        public static CustomComponentDefinitionDto Build(string name, CustomDefinitionRead read,
            ComponentTypeDetailDto dialog, bool dialogFound, ILogger logger)
        {
            List<string> notes = new List<string>();
            CustomCatalogRead catalog = read?.Catalog;
            if (read == null)
            {
                notes.Add("The open model could not be read (Tekla closed or no model open), so the catalog entry, the settings files and the usage are missing.");
            }
            else if (catalog is { Found: false })
            {
                notes.Add("'" + name + "' is not a custom component in the open model's catalog" +
                    (catalog.Error == null ? string.Empty : " (" + catalog.Error + ")") +
                    ": obdedor_find_component_types query '*' lists the ones it has; obdedor_custom_component action=import " +
                    "brings one in from an exported .uel.");
            }

            // Without a dialog file the field count is not trusted and the component is reported
            // as exposing nothing.
            int exposed = dialogFound ? dialog.FieldCount : 0;
            CustomComponentUsageDto usage = null;
            if (read != null)
            {
                // A bad or unreadable learn profile must not fail the whole report; it is logged
                // and turned into a note.
                try
                {
                    usage = Usage(DesignProfileStore.Load(MemoryPaths.DesignProfileFile(read.ModelName, read.ModelFolder)),
                        catalog?.Name ?? name);
                }
                catch (Exception e)
                {
                    logger.LogDebug(e, "The learn profile of {Model} was not read for {Name}.", read.ModelName, name);
                    notes.Add("The model's learn profile could not be read: " + e.Message);
                }
                // Also reached after a failed read, so that case carries two notes.
                if (usage == null)
                {
                    notes.Add("No learn profile of this model names it (obdedor_design_profile(action=learn) learns how a model uses its components).");
                }
            }

            ComponentSettingsResultDto settings = read?.Settings;
            // Each field falls back to the requested name, false or null when the catalog was not
            // read, so the report is still built with Tekla closed.
            return new CustomComponentDefinitionDto(catalog?.Name ?? name, catalog?.Found ?? false, catalog?.UiName, catalog?.CatalogType,
                catalog?.Kind, catalog?.Version,
                string.IsNullOrWhiteSpace(catalog?.AttributeFileExtension) ? null : catalog.AttributeFileExtension,
                exposed, ExposureSentence(exposed, dialogFound),
                settings?.Settings ?? Array.Empty<ComponentSettingsFileDto>(),
                settings?.Message != null
                    ? (exposed == 0 ? settings.Message.Replace(" and set the parameters you need with obdedor_modify_component",
                        " (it exposes no parameter, so nothing can be set after the insert)") : settings.Message)
                    : "Not looked up: the open model could not be read.",
                usage, notes);
        }

        /// <summary>
        /// How many numbers the component lets a user set, and what that means for the MCP.
        /// </summary>
        public static string ExposureSentence(int exposed, bool dialogFound)
        {
            if (!dialogFound)
            {
                // The dialog-less wording reuses the shared sentence with "everything else"
                // rewritten to "everything", since nothing at all is exposed; keep the source
                // phrase in step with the other branches or the Replace silently stops matching.
                return "0 exposed (no dialog file <name>.inp was found): " +
                    "everything else is fixed inside the definition and can only be changed in Tekla's custom component editor".Replace("everything else", "everything") +
                    ". Only an instance's stored attributes can be read (obdedor_get_component).";
            }

            if (exposed != 0)
            {
                return exposed.ToString(CultureInfo.InvariantCulture) +
                    " exposed; everything else is fixed inside the definition and can only be changed in Tekla's custom component editor." +
                    " Set them with obdedor_modify_component (label or name), or per joint with obdedor_apply_connection attributes.";
            }

            return "0 exposed: its dialog file defines no parameter, so " +
                "everything else is fixed inside the definition and can only be changed in Tekla's custom component editor".Replace("everything else", "everything") +
                ".";
        }

        /// <summary>
        /// The model's own history with the component, taken from its learn profile: built counts, neighbour pairs ranked by count,
        /// the settings its instances share, and the instances that differ from them.
        /// </summary>
        public static CustomComponentUsageDto Usage(DesignProfile profile, string name)
        {
            // Custom components are matched by Number == -1 and a trimmed, case-insensitive name,
            // so "MyJoint " and "myjoint" find the same stats entry; a null name in the call
            // throws here.
            ComponentTypeStats stat = profile?.Components?.Types.FirstOrDefault(t =>
                t.Number == -1 && string.Equals(t.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
            // A missing profile, no components section, or no matching entry all give null, which
            // the caller turns into the "no learn profile names it" note.
            if (profile == null || stat == null)
            {
                return null;
            }

            string label = DesignRules.ComponentLabel(stat.Name, stat.Number);
            // Outliers are tied to this component only through their sentence text starting with
            // "<label> id ", so a change to how DesignRules.ComponentLabel or the findings phrase
            // their sentences breaks the match.
            List<ConsistencyFinding> outliers = profile.ConsistencyFindings
                .Where(f => f.Kind == "componentSettingOutlier" &&
                    f.Sentence.StartsWith(label + " id ", StringComparison.OrdinalIgnoreCase))
                .ToList();
            return new CustomComponentUsageDto(
                profile.LearnedUtc,
                profile.Scope,
                stat.Count,
                stat.InstancesRead,
                stat.ProfilePairs.OrderByDescending(p => p.Count).Take(MaxListed)
                    .Select(p => p.Primary + " -> " + p.Secondary + " (" + p.Count.ToString(CultureInfo.InvariantCulture) + ")").ToList(),
                stat.ExampleIds.Take(MaxListed).ToList(),
                stat.SharedAttributes.Take(MaxListed)
                    .Select(a => a.Name + (a.Label == null ? string.Empty : " (" + a.Label + ")") + " = " + a.Value +
                        " in " + a.Agree.ToString(CultureInfo.InvariantCulture) + " of " + a.Of.ToString(CultureInfo.InvariantCulture)).ToList(),
                outliers.Count,
                outliers.Take(4).Select(f => f.Sentence).ToList());
        }
    }

    /// <summary>
    /// The open model's version of a custom component's catalog entry: what it is, its UIName, its version and the extension of its
    /// attribute file.
    /// </summary>
    public sealed record CustomCatalogRead(string Name, bool Found, string UiName, string CatalogType, int? Version,
        string AttributeFileExtension, string Error)
    {
        /// <summary>The catalog type, as a word.</summary>
        public string Kind => CatalogType switch
        {
            "CONNECTION" => "connection",
            "DETAIL" => "detail",
            "COMPONENT" => "component",
            _ => null,
        };
    }

    /// <summary>
    /// Everything obdedor_describe_custom_component reads about the open model: its dialog folders, its catalog entry, its settings files,
    /// and the model's name and folder.
    /// </summary>
    public sealed record CustomDefinitionRead(IReadOnlyList<string> DialogFolders, CustomCatalogRead Catalog,
        ComponentSettingsResultDto Settings, string ModelName, string ModelFolder);
}
