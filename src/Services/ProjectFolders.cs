using System.IO;
using TeklaMcpServer.SavedTools;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services;

public sealed record ProjectFolders(
    string ModelName,
    string ModelFolder,
    // This machine's own project store folder; it also holds the copy-up marker.
    string LocalFolder,
    SharedProjectResult Shared)
{
    /// <summary>
    /// Sharing is in play whenever SharedProjectResult has a folder, whether or not that folder is
    /// reachable now.
    /// </summary>
    public bool IsShared => Shared.Folder != null;

    // Where this project's files live now: the shared project folder when sharing is in play, else
    // the local project folder itself.
    public string Folder => Shared.Folder ?? LocalFolder;

    // Where a file's store folder lives: inside the shared project folder, else under the local
    // project folder.
    public string StoreFolder(string sharedKind, string localSubfolder)
    {
        string? shared = Shared.Folder;
        // The two sides use different subfolder names, e.g. "saved-tools" when shared but "tools"
        // locally.
        return shared == null ? Path.Combine(LocalFolder, localSubfolder) : Path.Combine(shared, sharedKind);
    }

    // Resolves the local project folder and the shared project of a model.
    public static ProjectFolders Resolve(
        ConnectionLibrarySettings settings,
        string modelName,
        string modelFolder,
        string? projectNumber,
        string? projectName = null,
        bool migrate = true)
    {
        // Null model name or folder become empty strings here and in the record, but
        // SharedProject.Resolve gets them as passed.
        string local = ConnectionLibrary.ProjectFolderFor(settings, modelName ?? string.Empty, modelFolder ?? string.Empty, migrate);
        SharedProjectResult shared = SharedProject.Resolve(modelName, modelFolder, projectNumber, projectName);
        return new ProjectFolders(modelName ?? string.Empty, modelFolder ?? string.Empty, local, shared);
    }

    // The location of a model's project saved tools, with the tools and plug-ins copied up first when
    // the shared folder is in play.
    public static SavedToolLocation SavedToolsLocation(
        ConnectionLibrarySettings settings, string modelName, string modelFolder, string display)
    {
        ProjectFolders folders = FromCache(settings, modelName, modelFolder);
        if (!folders.IsShared)
        {
            return SavedToolStore.ProjectLocation(folders.LocalFolder, display);
        }

        // The copy-up runs before the location is handed out, so a freshly shared project sees the
        // model's own tools there; its note is left for TakeNote.
        ProjectFilesCopyUp.CopyUpOnce(folders);
        string? farm = folders.StoreFolder("saved-tools", "tools");
        SavedToolLocation shared = new("project", display, farm);

        // When the shared folder is offline, reads go to the mirror's folder instead.
        SharedReadRoot read = SharedMirror.ReadRoot(farm);
        // The shared folder stays the write target; only ReadFolder moves to the mirror while
        // offline.
        return read.Offline ? shared with { ReadFolder = read.Folder, Offline = true, OfflineNote = read.OfflineNote } : shared;
    }

    public static PluginLocation PluginsLocation(ConnectionLibrarySettings settings, string modelName, string modelFolder)
    {
        ProjectFolders folders = FromCache(settings, modelName, modelFolder);
        if (!folders.IsShared)
        {
            return PluginStore.ProjectLocation(folders.LocalFolder, modelName);
        }

        ProjectFilesCopyUp.CopyUpOnce(folders);
        return PluginStore.Located("project", folders.StoreFolder("connection-plugins", "connection-plugins"), modelName);
    }

    // Uses only the cached project number and name of the model folder.
    public static ProjectFolders FromCache(
        ConnectionLibrarySettings settings, string modelName, string modelFolder, bool migrate = true)
    {
        // The outcome of TryGet is ignored; the number and name come out as set by TryGet, so with
        // nothing cached sharing is resolved without them.
        ProjectNumberCache.TryGet(modelFolder, ProjectNumberCache.KnownFor, out string? number, out string? name);
        return Resolve(settings, modelName, modelFolder, number, name, migrate);
    }
}
