using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using TeklaMcpServer.SavedTools;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services;

// Copies this model's project saved tools and connection plug-ins up into the shared project folder
// once the project is shared. After that the folder is the source of truth for both.
public static class ProjectFilesCopyUp
{
    /// <summary>
    /// The marker lives in the local project folder and holds the shared key it was written for; a
    /// marker for another key does not stop a new copy-up.
    /// </summary>
    public const string MarkerFileName = "shared-project-tools.json";

    private static readonly object Sync = new();
    private static readonly object CopySync = new();
    /// <summary>
    /// Entries are "LocalFolder|key", compared ignoring case, so the same folder shared under a new
    /// key copies up again.
    /// </summary>
    private static readonly HashSet<string> Done = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Notes pile up until TakeNote hands them out; each successful copy-up that found something
    /// adds one.
    /// </summary>
    private static readonly List<string> Notes = new();

    // Runs at most once per local folder and shared identity; a marker in the local folder records
    // that the copy-up has been done.
    public static string? CopyUpOnce(ProjectFolders folders)
    {
        // A project that is not shared has no key, and nothing is copied or remembered.
        string? key = folders.IsShared ? folders.Shared.Key : null;
        if (key == null)
        {
            return null;
        }

        string memo = folders.LocalFolder + "|" + key;
        // A quick check under the short lock lets callers that are already done skip waiting on
        // CopySync.
        lock (Sync)
        {
            if (Done.Contains(memo))
            {
                return null;
            }
        }

        // A second copy-up racing on would copy the files twice and write two notes.
        lock (CopySync)
        {
            // Checked again inside CopySync because the copy-up that held it may have just
            // finished for this memo.
            lock (Sync)
            {
                if (Done.Contains(memo))
                {
                    return null;
                }
            }

            return CopyUp(folders, key, memo);
        }
    }

    // Hands the pending notes to the caller and clears them.
    public static string? TakeNote()
    {
        lock (Sync)
        {
            if (Notes.Count == 0)
            {
                return null;
            }

            string note = string.Join(" ", Notes);
            Notes.Clear();
            return note;
        }
    }

    private static string? CopyUp(ProjectFolders folders, string key, string memo)
    {
        try
        {
            // A marker for this project in the local folder means the copy-up has been done already.
            string marker = Path.Combine(folders.LocalFolder, MarkerFileName);
            // An unreadable or malformed marker reads as no marker, so the walk runs again; items
            // already in the shared folder are then skipped.
            string? markerKey = MarkerKey(marker);
            if (markerKey != null &&
                string.Equals(markerKey, key, StringComparison.OrdinalIgnoreCase))
            {
                Remember(memo);
                return null;
            }

            SharingSettings settings = SharingSettings.Current;

            // Sharing switched off or unreachable: nothing is remembered, so a later call tries again.
            if (settings.Folder == null || !SharedFolderProbe.IsReachable(settings.Folder))
            {
                return null;
            }

            List<string> saved = new();
            List<string> plugins = new();
            List<string> skipped = new();

            CopyTools(folders, saved, skipped);
            CopyPlugins(folders, plugins, skipped);

            // The marker is written once the copies are walked, also when the model had nothing of its
            // own, so later calls skip the walk. A failure before this point is retried at the next call.
            Directory.CreateDirectory(folders.LocalFolder);
            // Written atomically so a reader never sees a half-written marker.
            SharedWrite.WriteFileAtomic(marker, JsonSerializer.Serialize(
                new Dictionary<string, object?>
                {
                    ["key"] = key,
                    ["sharedFolder"] = folders.Shared.Folder,
                    ["copiedUtc"] = DateTime.UtcNow,
                    ["savedTools"] = saved,
                    ["plugins"] = plugins,
                },
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            Remember(memo);

            // Asked only after the marker is in place and the memo is remembered.
            SharedMirror.RequestSync();

            // Nothing copied and nothing refused gives no note, so a model with nothing of its own
            // stays silent.
            if (saved.Count == 0 && plugins.Count == 0 && skipped.Count == 0)
            {
                return null;
            }

            List<string> parts = new();
            if (saved.Count > 0)
            {
                // At most ten names are listed, then "...": 12 tools show the first ten and ",
                // ...".
                parts.Add(saved.Count + " saved tool(s) (" + string.Join(", ", saved.Take(10))
                    + (saved.Count > 10 ? ", ..." : string.Empty) + ")");
            }
            if (plugins.Count > 0)
            {
                parts.Add(plugins.Count + " connection plug-in(s) (" + string.Join(", ", plugins.Take(10))
                    + (plugins.Count > 10 ? ", ..." : string.Empty) + ")");
            }

            string note = "This project is shared as " + key + " (" + folders.Shared.Folder + "): "
                + (parts.Count == 0
                    ? "nothing of this model's project tools or plug-ins was copied up."
                    : "copied this model's " + string.Join(" and ", parts) + " up, owned by you; the local copy stays as the offline fallback.")
                + (skipped.Count == 0 ? string.Empty : " Not copied: " + string.Join("; ", skipped.Take(5)) + ".");
            SharingLog.Info(note);

            lock (Sync)
            {
                Notes.Add(note);
            }

            return note;
        }
        catch (Exception ex)
        {
            // Any other failure lands here without the marker or memo, so the next call tries the
            // whole copy-up again.
            SharingLog.Warn("Could not copy this model's project saved tools and plug-ins up to the shared project "
                + key + ": " + ex.Message);
            return null;
        }
    }

    private static void CopyTools(ProjectFolders folders, List<string> copied, List<string> skipped)
    {
        SavedToolLocation local = SavedToolStore.ProjectLocation(folders.LocalFolder, folders.ModelName);
        SavedToolLocation shared = new("project", folders.ModelName, folders.StoreFolder("saved-tools", "tools"));
        foreach (SavedToolEntry entry in SavedToolStore.List(local))
        {
            SavedToolDefinition? definition = entry.Definition;
            // An existing tool of the same name in the shared folder wins; the local one is never
            // copied over it.
            if (definition == null || File.Exists(SavedToolStore.PathOf(shared, definition.Name)))
            {
                continue;
            }

            try
            {
                // A fresh copy made through a JSON round trip.
                SavedToolDefinition own = JsonSerializer.Deserialize<SavedToolDefinition>(
                    JsonSerializer.Serialize(definition, SavedToolStore.Json), SavedToolStore.Json)!;
                SavedToolStore.Save(shared, own, replace: false);
                copied.Add(definition.Name);
            }
            catch (Exception ex) when (IsRefusal(ex))
            {
                skipped.Add("saved tool '" + definition.Name + "': " + ex.Message);
            }
        }
    }

    private static void CopyPlugins(ProjectFolders folders, List<string> copied, List<string> skipped)
    {
        PluginLocation local = PluginStore.ProjectLocation(folders.LocalFolder, folders.ModelName);
        PluginLocation shared = PluginStore.Located(
            "project", folders.StoreFolder("connection-plugins", "connection-plugins"), folders.ModelName);
        foreach (PluginEntry entry in PluginStore.List(local))
        {
            // An existing plug-in folder of the same name in the shared folder is left alone and
            // nothing is reported for it.
            if (entry.Definition == null || Directory.Exists(PluginStore.FolderOf(shared, entry.Name)))
            {
                continue;
            }

            try
            {
                // Duplicated into the shared folder under the same name.
                PluginStore.Duplicate(entry, shared, entry.Name, false);
                copied.Add(entry.Name);
            }
            catch (Exception ex) when (IsRefusal(ex))
            {
                skipped.Add("plug-in '" + entry.Name + "': " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Only ArgumentException counts as a refusal of one item; any other exception ends the whole
    /// copy-up.
    /// </summary>
    private static bool IsRefusal(Exception ex)
    {
        return ex is ArgumentException;
    }

    internal static void ResetForTests()
    {
        lock (Sync)
        {
            Done.Clear();
            Notes.Clear();
        }
    }

    private static void Remember(string memo)
    {
        lock (Sync)
        {
            Done.Add(memo);
        }
    }

    private static string? MarkerKey(string marker)
    {
        try
        {
            if (!File.Exists(marker))
            {
                return null;
            }

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(marker));
            // A missing or non-string "key" gives null, which never matches a shared key.
            return document.RootElement.TryGetProperty("key", out JsonElement key)
                && key.ValueKind == JsonValueKind.String ? key.GetString() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
