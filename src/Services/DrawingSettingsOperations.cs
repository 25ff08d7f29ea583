using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.Model;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The drawing properties settings files. obdedor_drawings_settings searches the model's
    /// attributes folder and Tekla's firm, project and system folders for the settings
    /// files that exist, and a create-drawing tool takes one by name as its attributes parameter.
    /// </summary>
    internal static class DrawingSettingsOperations
    {
        /// <summary>
        /// Result limit used by WithExactName, so an exact name is looked up among at most this
        /// many matches.
        /// </summary>
        public const int MaxFiles = 200;

        /// <summary>
        /// The folders searched, in order: the model's own attributes folder first, then
        /// the folders named by the system, firm and project advanced options.
        /// </summary>
        public static List<(string Folder, string Scope)> Folders(Tekla.Structures.Model.Model model)
        {
            var folders = new List<(string Folder, string Scope)>();
            string modelPath = ModelOutputOperations.GetModelPath(model);
            if (!string.IsNullOrWhiteSpace(modelPath))
                folders.Add((Path.Combine(modelPath, "attributes"), "model"));
            foreach ((string environmentVariable, string scope) in SearchOptions)
            {
                // each advanced option may hold several folders, separated by ';'
                if (!TeklaAdvancedOptions.TryGet(environmentVariable, out string directories)) continue;
                // Entries are trimmed; empty ones stay in the list and are ignored by Collect.
                folders.AddRange(directories.Split(';').Select(d => (d.Trim(), scope)));
            }
            return folders;
        }

        /// <summary>
        /// Lists the settings files whose name contains nameContains, case-insensitively, across
        /// all folders in order. An empty query lists every file. The result is cut at maxResults,
        /// and then reports it was truncated.
        /// </summary>
        public static DrawingSettingsResultDto List(Tekla.Structures.Model.Model model, string? nameContains, int maxResults)
        {
            var searched = new List<string>();
            var files = new List<DrawingSettingsFileDto>();
            string? query = nameContains?.Trim();
            foreach ((string folder, string scope) in Folders(model))
                Collect(folder, scope, query, searched, files, maxResults);
            // Extensions are compared and sorted without regard to case, so "vd" and "VD" appear
            // once.
            var extensions = files.Select(f => f.Extension).Where(e => !string.IsNullOrEmpty(e)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToList();
            string message = files.Count == 0
                ? (string.IsNullOrWhiteSpace(query)
                    ? $"No settings file at all was found in {searched.Count} folder(s)."
                    : $"No settings file whose name contains '{query}' was found in {searched.Count} folder(s). Check the spelling in the drawing properties dialog's settings list, and that the settings were saved to a folder this model can see rather than a personal one.") + " \"standard\" is always available and is the built-in default."
                : $"{files.Count} settings file(s), extension(s): {string.Join(", ", extensions)}. Pass the name WITHOUT the extension as the 'attributes' parameter of a create-drawing tool. The extension says which drawing type the settings belong to, and settings for one type cannot be used for another. A file from the firm or project folder is the office's own; prefer it over the model's copy.";
            string? note = TeklaAdvancedOptions.SkippedNote("the firm, project and system folders");
            if (note != null) message += " " + note;
            return new DrawingSettingsResultDto(query, files, extensions, searched, files.Count >= maxResults, message, null, null, null);
        }

        /// <summary>Settings files whose name matches exactly, the model's folder first.</summary>
        public static IReadOnlyList<DrawingSettingsFileDto> WithExactName(Tekla.Structures.Model.Model model, string name)
        {
            // The substring search also returns names that only contain the name. Those are
            // dropped here, and the folder order of List is kept, so the model's copy comes first.
            return List(model, name, MaxFiles).Files.Where(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static void Collect(string folder, string scope, string? query, List<string> searched, List<DrawingSettingsFileDto> found, int maxResults)
        {
            // A folder already searched is skipped whatever its case, so a folder named by two
            // options is listed once in searched.
            if (string.IsNullOrWhiteSpace(folder) || searched.Contains(folder, StringComparer.OrdinalIgnoreCase)) return;
            searched.Add(folder);
            // A folder reached after the limit is still added to searched, so the message counts
            // every folder tried.
            if (found.Count >= maxResults || !Directory.Exists(folder)) return;
            string[] files;
            // An unreadable folder counts as searched but contributes no files.
            try { files = Directory.GetFiles(folder); }
            catch { return; }
            foreach (string file in files)
            {
                if (found.Count >= maxResults) return;
                string name = Path.GetFileNameWithoutExtension(file);
                // Names such as ".hidden" have no name part and cannot be passed as attributes.
                if (string.IsNullOrEmpty(name)) continue;
                if (!string.IsNullOrWhiteSpace(query) && name.IndexOf(query!, StringComparison.OrdinalIgnoreCase) < 0) continue;
                DateTime? modified = null;
                // The date is left null when it cannot be read, and the file is still listed.
                try { modified = File.GetLastWriteTime(file); } catch { }
                found.Add(new DrawingSettingsFileDto(name, Path.GetExtension(file).TrimStart('.'), scope, folder, modified));
            }
        }

        /// <summary>Advanced options naming the system, firm and project folders, searched after the model's own folder.</summary>
        private static readonly (string EnvironmentVariable, string Scope)[] SearchOptions =
            { ("XS_SYSTEM", "system"), ("XS_FIRM", "firm"), ("XS_PROJECT", "project") };
    }
}
