using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>A shared project's own file: its name, the models seen using it, who made it and when it
    /// last changed.</summary>
    public sealed class SharedProjectFile
    {
        public string? ProjectNumber { get; set; }
        public string? ProjectName { get; set; }
        public string[] ModelNamesSeen { get; set; } = Array.Empty<string>();
        public string? CreatedBy { get; set; }
        public string? CreatedByName { get; set; }
        public DateTime? UpdatedUtc { get; set; }
    }

    /// <summary>
    /// The shared folder of a model's project: the folder its project key names under the shared
    /// projects folder, with the project's file recording the models that use it.
    /// </summary>
    public static class SharedProject
    {
        /// <summary>The project's file in its shared folder.</summary>
        public const string FileName = "project.json";

        /// <summary>Where a model's project is shared, or no folder (with the reason) when it is not.</summary>
        public static SharedProjectResult Resolve(string? modelName, string? modelFolder, string? projectNumber, string? projectName)
        {
            var settings = SharingSettings.Current;
            if (!settings.Enabled || !settings.Projects)
                return new SharedProjectResult(null, null, null, null);
            var key = ProjectKey.Resolve(modelFolder, projectNumber);
            if (key.Key is null)
                return new SharedProjectResult(null, null, null,
                    "This model's project files stay in its local project folder: it has no project number (Tekla's project properties) "
                    + "and no " + ProjectKey.FileName + " beside it, so it cannot be matched to a shared project.");
            string? folder = settings.ProjectFolder(key.Key);
            if (folder is not null && !string.IsNullOrWhiteSpace(modelName) && SharedFolderProbe.IsReachable(settings.Folder))
                Note(folder, modelName!, projectNumber, projectName);
            return new SharedProjectResult(folder, key.Key, key.Source, null);
        }

        /// <summary>A project's file, read from the shared folder or, while that is offline, its local copy; null when there is none.</summary>
        public static SharedProjectFile? ReadFile(string folder, SharingSettings? settings = null)
        {
            try
            {
                string path = Path.Combine(SharedMirror.ReadRoot(folder, settings).Folder, FileName);
                return File.Exists(path) ? JsonSerializer.Deserialize<SharedProjectFile>(SharedWrite.ReadShared(path), SharedWrite.Json) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Records the model in the project's file when it is new to it (best effort: a failure only
        // leaves the file as it was).
        private static void Note(string folder, string modelName, string? projectNumber, string? projectName)
        {
            string path = Path.Combine(folder, FileName);
            try
            {
                var known = ReadFile(folder);
                if (known != null && known.ModelNamesSeen.Contains(modelName, StringComparer.OrdinalIgnoreCase)) return;
                SharedWrite.WithClaim(SharedWrite.ClaimPathForFile(path), "The shared project file", () =>
                {
                    var me = SharingIdentity.Current;
                    var file = (File.Exists(path) ? JsonSerializer.Deserialize<SharedProjectFile>(SharedWrite.ReadShared(path), SharedWrite.Json) : null)
                               ?? new SharedProjectFile { CreatedBy = me.Account, CreatedByName = me.DisplayName };
                    if (file.ModelNamesSeen.Contains(modelName, StringComparer.OrdinalIgnoreCase)) return;
                    file.ModelNamesSeen = file.ModelNamesSeen.Concat(new[] { modelName }).ToArray();
                    file.ProjectNumber ??= projectNumber;
                    file.ProjectName ??= projectName;
                    file.UpdatedUtc = DateTime.UtcNow;
                    SharedWrite.WriteFileAtomic(path, JsonSerializer.Serialize(file, SharedWrite.Json));
                });
                SharedMirror.RequestSync();
            }
            catch (Exception ex)
            {
                SharingLog.Warn("Could not record the model " + modelName + " in the shared project file " + path + ": " + ex.Message);
            }
        }
    }
}
