/*
 * Lists a component's saved settings files by searching the open model's attributes folder first,
 * then every folder named in the XS_SYSTEM, XS_FIRM and XS_PROJECT advanced options. List builds
 * the file pattern once and passes it, with two shared lists, to Collect for each folder. Collect
 * normalizes the folder, skips any folder already searched, and appends matching files in name
 * order until the cap is reached. The result carries the files, the number of folders searched,
 * the distinct folders that held files, and a hint on how to use them or what to do when none were
 * found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Lists a component's saved settings files, the ones a component's attributesFile option picks by name.
    /// </summary>
    public static class ComponentSettingsOperations
    {
        /// <summary>
        /// Cap on the total across all folders, since Collect fills one shared list; folders
        /// visited after the cap is reached still count as searched but add nothing.
        /// </summary>
        private const int MaxFiles = 200;

        private static readonly (string Folder, string Scope)[] Folders = new[]
        {
            ("XS_SYSTEM", "system"), ("XS_FIRM", "firm"), ("XS_PROJECT", "project"),
        };

        public const string SetParametersAfter = " and set the parameters you need with obdedor_modify_component";

        public static ComponentSettingsResultDto List(Tekla.Structures.Model.Model model, int number, string name, string? extension = null)
        {
            var searched = new List<string>();
            var found = new List<ComponentSettingsFileDto>();
            var pattern = ComponentSettingsFiles.Pattern(number, extension);
            // Without a pattern nothing is searched, so the result reports zero folders and no
            // files.
            if (pattern is null)
            {
                return new ComponentSettingsResultDto(number, name, found, 0, Array.Empty<string>(),
                    "The settings files of the custom component '" + name + "' could not be looked up: the open model's component catalog gives no settings extension for it"
                    + " (it is not in the catalog, or Tekla returned none). Insert it with attributesFile=\"standard\" and set its exposed parameters with obdedor_modify_component.");
            }

            var modelPath = ModelOutputOperations.GetModelPath(model);
            if (!string.IsNullOrWhiteSpace(modelPath))
            {
                // The model folder is searched first, so if an option later names the same path,
                // the duplicate check keeps these files scoped as "model".
                Collect(Path.Combine(modelPath!, "attributes"), "model", pattern, searched, found);
            }

            foreach (var (folder, scope) in Folders)
            {
                if (!TeklaAdvancedOptions.TryGet(folder, out var value))
                {
                    continue;
                }

                // An option value may list several roots separated by ';'; empty pieces are
                // dropped by Collect's whitespace check.
                foreach (var root in value!.Split(';'))
                {
                    Collect(root.Trim(), scope, pattern, searched, found);
                }
            }

            var hint = found.Count == 0
                ? $"No saved settings file ({pattern}) was found for this component in {searched.Count} folder(s). Insert it with "
                  + "attributesFile=\"standard\" (the built-in default) and set the parameters you need with obdedor_modify_component."
                : $"{found.Count} saved setting(s). Pass one as attributesFile to obdedor_insert_component or obdedor_modify_component to load "
                  + "it; \"standard\" is always available and is the component's default. A setting from the firm or project folder is the office's own: prefer it over setting parameters by hand.";
            // When the note returns text, it is appended to the hint.
            var skipped = TeklaAdvancedOptions.SkippedNote("the firm, project and system folders");
            if (skipped is not null)
            {
                hint += " " + skipped;
            }

            // Folders are made distinct without regard to case, matching the duplicate check in
            // Collect.
            return new ComponentSettingsResultDto(number, name, found, searched.Count, found.Select(f => f.Folder).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), hint);
        }

        /// <summary>
        /// The folder as a full path, or as given when it cannot be resolved.
        /// </summary>
        internal static string Normalized(string folder)
        {
            // GetFullPath throws on malformed paths; keeping the raw text lets the duplicate check
            // and lookup still run.
            try { return Path.GetFullPath(folder); }
            catch { return folder; }
        }

        private static void Collect(string folder, string scope, string pattern, List<string> searched, List<ComponentSettingsFileDto> found)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            folder = Normalized(folder);
            // The same folder spelled in a different case is searched only once.
            if (searched.Contains(folder, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            // Recorded before the existence check, so missing or unreadable folders still count in
            // the searched total.
            searched.Add(folder);
            string[] files;
            try
            {
                if (!Directory.Exists(folder))
                {
                    return;
                }

                files = Directory.GetFiles(folder, pattern);
            }
            catch
            {
                return;
            }

            // Case-insensitive sorting keeps the listing order stable from call to call.
            foreach (var file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (found.Count >= MaxFiles)
                {
                    return;
                }

                string modified;
                try
                {
                    // The time is formatted as UTC with the invariant culture; if it cannot be
                    // read, the field is left empty and the file is still listed.
                    modified = File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    modified = string.Empty;
                }

                found.Add(new ComponentSettingsFileDto(ComponentSettingsFiles.SettingName(file, pattern), scope, folder, modified));
            }
        }
    }
}
