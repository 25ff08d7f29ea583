using System;
using System.Collections.Generic;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services;

// The resolved project folders for a model, plus an optional note about files that were moved or copied.
public sealed record ProjectScopeResolution(ProjectFolders Folders, string? Note);

// Resolves which project's folder serves the open model, migrating the model's legacy files
// and copying shared project files into place once.
public static class ProjectScopeOperations
{
    // Resolves the model's project folder; the returned note lists what was migrated or copied, or is null when nothing was.
    public static ProjectScopeResolution Resolve(Model model, ConnectionLibrarySettings settings)
    {
        // A missing model info yields an empty model name rather than null.
        var modelName = model.GetInfo()?.ModelName ?? string.Empty;
        var modelFolder = ModelOutputOperations.GetModelPath(model);
        var notes = new List<string>();

        // The model's legacy connection and standards files move into the project folder once.
        var legacy = ConnectionLibrary.MigrateLegacy(settings, modelName, modelFolder, "connections.json");
        if (legacy != null)
            notes.Add(legacy);
        var legacyStandards = ConnectionLibrary.MigrateLegacy(settings, modelName, modelFolder, "standards.json");
        if (legacyStandards != null)
            notes.Add(legacyStandards);

        // Project number and name are null when sharing is off or a key file sits beside the
        // model; ProjectFolders.Resolve receives them as they are.
        var (projectNumber, projectName) = ProjectNumberFor(model, modelFolder);
        var folders = ProjectFolders.Resolve(settings, modelName, modelFolder, projectNumber, projectName, migrate: true);

        // The stored connection choices are copied up into the project folder once:
        var forked = ConnectionStore.CopyUpOnce(folders);
        if (forked != null)
            notes.Add(forked);

        // The project files are copied up once as well:
        ProjectFilesCopyUp.CopyUpOnce(folders);
        // TakeNote is read right after CopyUpOnce so the note belongs to this copy-up.
        var standardsCopied = ProjectFilesCopyUp.TakeNote();
        if (standardsCopied != null)
            notes.Add(standardsCopied);

        // Notes join with single spaces in the order migrated, forked, copied; with none the note
        // is null, not empty.
        return new ProjectScopeResolution(folders, notes.Count == 0 ? null : string.Join(" ", notes));
    }

    // The project number/name used for the model's folder: none when sharing or project sharing is off, or when a key file
    // already sits beside the model; otherwise the cached values, else the model's project info.
    public static (string? ProjectNumber, string? ProjectName) ProjectNumberFor(Model model, string modelFolder)
    {
        var sharing = SharingSettings.Current;
        // A key file beside the model takes precedence over any project number, so neither the
        // cache nor the model is consulted then.
        if (!sharing.Enabled || !sharing.Projects || ProjectKey.ReadFileKey(modelFolder) != null)
            return (null, null);
        // A fresh cached read for the model folder is used when available; otherwise the model is read and the cache updated.
        if (!ProjectNumberCache.TryGet(modelFolder, ProjectNumberCache.FreshFor, out var projectNumber, out var projectName))
            return NoteProjectInfo(model, modelFolder);
        return (projectNumber, projectName);
    }

    // Records the model's project number/name in the cache when sharing with projects is on and the folder has no key file yet.
    public static void NoteIfSharing(Model model, string modelFolder)
    {
        var sharing = SharingSettings.Current;
        if (sharing.Enabled && sharing.Projects && !string.IsNullOrWhiteSpace(modelFolder) && ProjectKey.ReadFileKey(modelFolder) == null)
            NoteProjectInfo(model, modelFolder);
    }

    /// <summary>
    /// Writes whatever the model reports, including null number or name, to the cache for this
    /// folder.
    /// </summary>
    public static (string? Number, string? Name) NoteProjectInfo(Model model, string modelFolder)
    {
        try
        {
            var info = model.GetProjectInfo();
            var number = info?.ProjectNumber;
            var name = info?.Name;
            ProjectNumberCache.Note(modelFolder, number, name);
            return (number, name);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SharingLog.Warn($"Could not read the project number of the model in {modelFolder}: {ex.Message}");
            return (null, null);
        }
    }
}

// A list of named field changes to apply to the project standards.
internal sealed class StandardsPatch
{
    public List<(string Field, Action<ProjectStandardsDto> Apply)> Changes { get; } = new();
}
