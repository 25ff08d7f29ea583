using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading;
using System.Reflection;
using System.Text;
using BelveVio.Conn.Hot;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services.ConnectionPlugins;

/// <summary>One row of the installed-plug-ins record (<c>connection-plugins-installed.json</c>).
/// <see cref="Body"/> and <see cref="ShimSignature"/> are null on rows written before hot reload;
/// such a row is still removable and its dialog still reads.</summary>
public sealed class InstalledPlugin
{
    /// <summary>The plug-in name (and the subfolder name under the target folder).</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The scope it was built in (project or global).</summary>
    public string Scope { get; set; } = string.Empty;

    /// <summary>The definition folder it was built from (canonical).</summary>
    public string DefinitionFolder { get; set; } = string.Empty;

    /// <summary>The definition's content hash at build time.</summary>
    public string ContentHash { get; set; } = string.Empty;

    /// <summary>The body revision installed (the definition's revision).</summary>
    public int Revision { get; set; }

    /// <summary>The installed shim DLL path.</summary>
    public string Dll { get; set; } = string.Empty;

    /// <summary>The installed body file (hot-reload installs), else null.</summary>
    public string? Body { get; set; }

    /// <summary>The installed body's SHA-256 (hot-reload installs), else null.</summary>
    public string? BodySha256 { get; set; }

    /// <summary>The shim signature of the installed shim (hot-reload installs), else null.</summary>
    public string? ShimSignature { get; set; }

    /// <summary>When the shim was last written (UTC): the install time when the install wrote it,
    /// else the earlier record's value or the file's last-write time.</summary>
    public DateTime? ShimInstalledUtc { get; set; }

    /// <summary>The dialog picture under the bitmaps folder, if one was written.</summary>
    public string? Bitmap { get; set; }

    /// <summary>When it was installed (UTC).</summary>
    public DateTime InstalledUtc { get; set; }
}

/// <summary>The plain result of an install or an uninstall. <see cref="RestartNeeded"/> is the plain
/// answer: does Tekla have to be restarted for the change to load.</summary>
public sealed class PluginInstallOutcome
{
    /// <summary>Whether the change fully took.</summary>
    public bool Success { get; set; }

    /// <summary>The message for the agent, one short paragraph.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>What was deleted (old bodies, old shims, unused pictures).</summary>
    public List<string> Removed { get; set; } = [];

    /// <summary>Blocking conflicts (another DLL under the install folder declares the name, so Tekla
    /// would load two plug-ins with one name); empty when installing is safe.</summary>
    public List<string> Conflicts { get; set; } = [];

    /// <summary>Non-fatal notes: a file left as it was, a picture that could not be written,
    /// a file whose deletion failed and will be finished by a later install.</summary>
    public List<string> Notes { get; set; } = [];

    /// <summary>The shim written (or left as it was), null when nothing was installed.</summary>
    public string? Dll { get; set; }

    /// <summary>The body written, null when nothing was installed.</summary>
    public string? Body { get; set; }

    /// <summary>The pointer written, null when nothing was installed.</summary>
    public string? Pointer { get; set; }

    /// <summary>Whether the shim (the dialog) was rewritten: true when there was none, its signature
    /// differed, or it could not be read; false when the existing shim matched by signature.</summary>
    public bool ShimWritten { get; set; }

    /// <summary>Whether a joint run right after the install uses the new code - the agent's plain
    /// answer to "do I need to restart Tekla".</summary>
    public bool LiveNow { get; set; }

    /// <summary>Whether Tekla has to be restarted for the change to load (see the Message for
    /// which case applies).</summary>
    public bool RestartNeeded { get; set; }

    /// <summary>The dialog picture written for the plug-in (the bitmaps folder), if any.</summary>
    public string? Bitmap { get; set; }

    /// <summary>The new name given to a DLL Tekla had locked; a later install removes it.</summary>
    public string? RenamedLocked { get; set; }
}

/// <summary>What an installed shim's pointer names: the body file, its hash, revision, content hash
/// and pointer format version.</summary>
public sealed record LiveBodyInfo(string File, string Sha256, int Revision, string ContentHash, int Abi);

/// <summary>
/// Installs built plug-ins into Tekla and removes installed ones, keeping the record of everything
/// the server installed in <c>connection-plugins-installed.json</c>.
///
/// <para>Layout: <c>&lt;InstallFolder&gt;\&lt;Name&gt;\body\&lt;Name&gt;_rev&lt;N&gt;_&lt;hash&gt;.dll</c>
/// holds the body and a small pointer file names it; the shim
/// <c>&lt;InstallFolder&gt;\&lt;Name&gt;\&lt;Name&gt;.dll</c> holds the dialog, an
/// <c>AssemblyMetadataAttribute</c> signature, and the code that reads the pointer and runs the
/// body. Another DLL under the install folder declaring the name is a blocking conflict (Tekla
/// loads every DLL in the folder).</para>
///
/// <para>A DLL installed before hot reload is replaced by a shim; a DLL the server did not install
/// is never touched.</para>
/// </summary>
public static class PluginInstaller
{
    /// <summary>The installed-plug-ins record file in the server home.</summary>
    public static string StateFile => Path.Combine(ServerPaths.Home, "connection-plugins-installed.json");

    /// <summary>The subfolder a plug-in is installed into: <c>&lt;InstallFolder&gt;\&lt;Name&gt;</c>.</summary>
    public static string TargetFolder(string installFolder, string name) => Path.Combine(installFolder, name);

    /// <summary>The shim DLL an install writes:
    /// <c>&lt;InstallFolder&gt;\&lt;Name&gt;\&lt;Name&gt;.dll</c>.</summary>
    public static string TargetDll(string installFolder, string name) => Path.Combine(
        TargetFolder(installFolder, name), PluginStore.DllFileName(name));

    /// <summary>The folder holding the bodies <c>&lt;shim folder&gt;\body</c>.</summary>
    public static string BodyFolder(string shimFolder) => Path.Combine(shimFolder, "body");

    /// <summary>The pointer file path in the body folder.</summary>
    public static string PointerPath(string shimFolder, string name) => Path.Combine(BodyFolder(shimFolder), HotBody.PointerFileName(name));

    /// <summary>A picture's path under the bitmaps folder: <c>&lt;Name&gt;_main.bmp</c>.</summary>
    public static string BitmapPath(string bitmapsFolder, string name) => Path.Combine(bitmapsFolder, name + "_main.bmp");

    /// <summary>
    /// Installs agent-built connection plug-in files: the shim named for the plug-in, a private body
    /// copy, the pointer, and the picture to the bitmaps folder unless none is known. The record is
    /// updated and bodies no longer referenced are deleted.
    /// <para>
    /// Hot replacement without restart: when the installed shim already carries the signature of the
    /// built one it is left untouched and only the new body goes in and the pointer is rewritten; the
    /// running shim reads the pointer per call, so the next joint run uses the new code. A changed
    /// shim overwrites the installed one; a locked installed shim is renamed aside first.
    /// </para>
    /// </summary>
    public static PluginInstallOutcome Install(
        PluginEntry entry,
        string builtDll,
        string? builtBody,
        PluginPicture.Picture? picture,
        ConnectionPluginSettings settings)
    {
        var outcome = new PluginInstallOutcome();
        var name = entry.Name;
        // A missing definition gives revision 0, which then appears in the body file name and the
        // pointer.
        var revision = entry.Definition?.Revision ?? 0;
        var installFolder = settings.InstallFolder;
        var targetDll = TargetDll(installFolder, name);

        // The conflict check runs before anything is created or written, so a refused install
        // leaves the install folder exactly as it was.
        outcome.Conflicts = Conflicts(installFolder, name, targetDll);
        if (outcome.Conflicts.Count > 0)
        {
            outcome.Message = "Not installed: another DLL under " + installFolder + " already declares a plug-in named "
                + name + " (" + string.Join("; ", outcome.Conflicts) + "). Tekla would load two plug-ins of one name. "
                + "Remove or rename that one by hand (the server never touches a DLL it did not install), "
                + "or rename this definition.";
            return outcome;
        }

        // A built DLL without a signature is refused here, before any folder is created, because
        // the unchanged-dialog test below needs a signature to compare.
        var builtSignature = ShimSignatureIn(builtDll, name);
        if (builtSignature is null)
        {
            outcome.Message = "Not installed: the built DLL " + builtDll + " carries no shim signature (it was built before hot reload); build again.";
            return outcome;
        }

        var targetFolder = TargetFolder(installFolder, name);
        var bodyFolder = BodyFolder(targetFolder);
        // The body folder is created up front because the body copy, the pointer and the pruning
        // all write into it.
        Directory.CreateDirectory(bodyFolder);
        // Parked .old-* shims and orphaned .new-* temp copies left by earlier installs are cleared
        // from both folders before new files arrive.
        outcome.Removed.AddRange(RemoveOldFiles(targetFolder));
        outcome.Removed.AddRange(RemoveOldFiles(bodyFolder));

        var existingDll = File.Exists(targetDll);
        // An unreadable shim yields a null signature, which never equals the built one, so such a
        // shim is always rewritten.
        var existingSignature = existingDll ? ShimSignatureIn(targetDll, name) : null;
        // The earlier record row is read now, because Record below replaces it and its
        // ShimInstalledUtc is still needed.
        var existingInstall = Installed(name);

        // The private body copy: named rev + hash so old bodies can be pruned once the pointer
        // moved on.
        var bodyBytes = File.ReadAllBytes(builtBody!);
        // The body file name carries the revision and this hash, so two builds with different
        // bytes never share a name.
        var bodySha = HotBody.Sha256Hex(bodyBytes);
        var bodyFileName = HotBody.BodyFileName(name, revision, bodySha);
        var sourceInBody = Path.Combine(bodyFolder, bodyFileName);
        // A same-named body with identical bytes is kept instead of rewritten, which also avoids
        // replacing a file a running joint may have loaded.
        if (File.Exists(sourceInBody) && File.ReadAllBytes(sourceInBody).SequenceEqual(bodyBytes))
        {
            outcome.Notes.Add("The same body was already installed; it was left as it was.");
        }
        else
        {
            WriteReplacing(sourceInBody, bodyBytes);
        }

        outcome.Body = sourceInBody;

        // The shim (the dialog): written only when its signature changed, so its last-write time stays
        // the honest "a restart is needed" marker for an agent that edits only the body later on.
        if (string.Equals(existingSignature, builtSignature, StringComparison.Ordinal))
        {
            // The shim is not touched on this path, so a Tekla session that already loaded it
            // keeps it, and only the pointer moves on.
            outcome.Notes.Add("The shim (the dialog) is unchanged and already installed; it was left as it was.");
        }
        else
        {
            // TryDelete reports false when the shim is locked. Since Windows lets a loaded DLL be
            // renamed but not deleted, it is moved aside under an .old- name, which RemoveOldFiles
            // clears on a later install.
            if (existingDll && !TryDelete(targetDll))
            {
                // Tekla loaded it (a joint ran this session) and holds the file: park it; a later
                // install removes the parked copy.
                var parked = targetDll + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                File.Move(targetDll, parked);
                outcome.RenamedLocked = parked;
                outcome.Notes.Add("The installed shim is in use (Tekla has loaded it): it was renamed "
                    + Path.GetFileName(parked) + " and is removed by a later install once Tekla has closed it.");
            }

            // The rename above freed the path, so this writes a fresh file rather than replacing
            // the loaded one.
            WriteReplacing(targetDll, File.ReadAllBytes(builtDll));
            outcome.ShimWritten = true;
        }

        outcome.Dll = targetDll;

        // The pointer last (the new shim is already in place), then the old bodies the pointer no
        // longer names. A body that cannot be deleted stays and is pruned next install.
        var pointerFile = PointerPath(targetFolder, name);
        // The pointer is written only after both the body and the shim are in place, so a shim
        // that reads it never finds it naming a body that is not there yet. Abi 1 is the pointer
        // format version that LiveBody reports back.
        WritePointer(pointerFile, new HotBody.Pointer { Abi = 1, Name = name, File = bodyFileName, Sha256 = bodySha, Revision = revision, ContentHash = entry.ContentHash });
        outcome.Pointer = pointerFile;

        // Only bodies other than the one just named are offered for pruning. A locked one stays
        // silently and comes up again at the next install.
        foreach (var stale in HotBody.Prunable(bodyFolder, bodyFileName))
        {
            if (TryDelete(stale))
            {
                outcome.Removed.Add(stale);
            }
        }

        // A null picture skips the bitmap step with no note. A known picture with no bitmaps
        // folder, or a failed render, becomes a note and never fails the install.
        if (picture is not null)
        {
            if (settings.BitmapsFolder is null)
            {
                outcome.Notes.Add("No bitmaps folder is known (no Tekla found and connectionPlugins.bitmapsFolder not set): the dialog picture was not written.");
            }
            else
            {
                var bitmapPath = BitmapPath(settings.BitmapsFolder, name);
                try
                {
                    PluginPicture.RenderBmp(picture, bitmapPath);
                    outcome.Bitmap = bitmapPath;
                }
                catch (Exception ex)
                {
                    outcome.Notes.Add("The dialog picture could not be written to " + bitmapPath + " (" + ex.Message + "); the dialog opens without it.");
                }
            }
        }

        var now = DateTime.UtcNow;
        var record = new InstalledPlugin
        {
            Name = name,
            Scope = entry.Location.Scope,
            DefinitionFolder = PluginStore.CanonicalFolder(entry.Folder),
            ContentHash = entry.ContentHash,
            Revision = revision,
            Dll = targetDll,
            Body = outcome.Body,
            BodySha256 = bodySha,
            ShimSignature = builtSignature,
            ShimInstalledUtc = outcome.ShimWritten ? now : existingInstall?.ShimInstalledUtc ?? SafeWriteTime(targetDll),
            Bitmap = outcome.Bitmap,
            InstalledUtc = now,
        };

        // The record is written only after every file step has succeeded. An exception above
        // leaves the earlier row in place.
        Record(record);
        outcome.Success = true;

        // The plain answer the agent gives, per change kind:
        // dialog unchanged: nothing restarts; dialog changed: live, showing it needs a restart;
        // replacing an older DLL or a first install: restart needed.
        var who = "Installed " + name + " revision " + revision.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " to " + targetFolder + " (body " + bodyFileName + ")"
            + (outcome.Bitmap is null ? string.Empty : " and its picture to " + outcome.Bitmap) + ".";
        // Four outcomes: shim kept (live, no restart); a hot-reload shim replaced (live code,
        // restart needed for the dialog); a DLL without a signature replaced (restart needed);
        // first install (restart needed).
        if (!outcome.ShimWritten)
        {
            outcome.LiveNow = true;
            outcome.Message = who + " The dialog is unchanged, so the shim stayed and the change is LIVE NOW, no restart: Tekla "
                + "runs the new code at each joint's next run (modify a joint or change one of its members to see "
                + "it; joints already in the model rerun on their next modify, not by themselves).";
        }
        else if (existingSignature is not null)
        {
            outcome.LiveNow = true;
            outcome.RestartNeeded = true;
            outcome.Message = who + " The dialog changed (a field, label, tab or the picture size), so a new shim was written: the new "
                + "code is LIVE NOW for joints that run (a field the running dialog lacks takes its default), and Tekla must be "
                + "restarted to show the new dialog.";
        }
        else if (existingDll)
        {
            outcome.LiveNow = false;
            outcome.RestartNeeded = true;
            outcome.Message = who + " The installed DLL predates hot reload, so a hot-reloadable shim replaced it: Tekla must be "
                + "restarted to load it, once; after that a change that keeps the dialog is live without a restart.";
        }
        else
        {
            outcome.LiveNow = false;
            outcome.RestartNeeded = true;
            outcome.Message = who + " Tekla must be restarted to load it (Tekla loads plug-ins at its start only); after that a "
                + "change that keeps the dialog is live without a restart.";
        }

        return outcome;
    }

    /// <summary>
    /// Uninstalls a plug-in the server installed: deletes the pointer, every body, the shim, the
    /// picture, and both folders (only when empty), removes the record; a locked file is renamed
    /// aside and removed by a later install. A name with no record and no files is reported as not
    /// installed, never an error.
    /// </summary>
    public static PluginInstallOutcome Uninstall(string name, ConnectionPluginSettings settings)
    {
        var outcome = new PluginInstallOutcome();
        var targetDll = TargetDll(settings.InstallFolder, name);
        var targetFolder = TargetFolder(settings.InstallFolder, name);
        var bodyFolder = BodyFolder(targetFolder);

        // The body folder first: emptying it lets the main folder go after.
        if (Directory.Exists(bodyFolder))
        {
            var pointer = PointerPath(targetFolder, name);
            // The pointer is removed first, then every other file in the body folder, so a running
            // shim stops naming a body before the bodies go.
            foreach (var file in new[] { pointer }.Where(File.Exists).Concat(
                         Directory.GetFiles(bodyFolder).Where(f => !string.Equals(f, pointer, StringComparison.OrdinalIgnoreCase))))
            {
                if (TryDelete(file))
                {
                    outcome.Removed.Add(file);
                }
                else
                {
                    // A body that cannot be deleted is renamed to .old-, which RemoveOldFiles
                    // matches. A failed rename becomes a note instead of stopping the uninstall.
                    var parked = file + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    try
                    {
                        File.Move(file, parked);
                        outcome.Notes.Add(Path.GetFileName(file) + " is in use: it was renamed " + Path.GetFileName(parked) + "; a later install removes it.");
                    }
                    catch (Exception ex)
                    {
                        outcome.Notes.Add(file + " could not be removed (" + ex.Message + ").");
                    }
                }
            }

            // This succeeds only once the body folder is empty. Parked files keep it, and with it
            // the main folder, in place.
            TryDeleteEmptyFolder(bodyFolder);
        }

        if (File.Exists(targetDll))
        {
            if (TryDelete(targetDll))
            {
                outcome.Removed.Add(targetDll);
            }
            else
            {
                var parked = targetDll + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                // Unlike the body loop, a failed rename here is not caught and ends the uninstall
                // before the record is forgotten.
                File.Move(targetDll, parked);
                outcome.RenamedLocked = parked;
                outcome.Notes.Add("The DLL is in use (Tekla has loaded it): it was renamed " + Path.GetFileName(parked)
                    + "; Tekla stops loading it at its next start and a later install removes the file. "
                    + "Its body is gone, so its joints fail at their next run until then.");
            }
        }
        else
        {
            outcome.Notes.Add("No installed DLL at " + targetDll + ".");
        }

        // Leftover .old-* and .new-* files are cleared before the folder delete is tried, since
        // either would keep the folder from being empty.
        outcome.Removed.AddRange(RemoveOldFiles(targetFolder));
        TryDeleteEmptyFolder(targetFolder);

        if (settings.BitmapsFolder is not null && File.Exists(BitmapPath(settings.BitmapsFolder, name)) && TryDelete(BitmapPath(settings.BitmapsFolder, name)))
        {
            outcome.Removed.Add(BitmapPath(settings.BitmapsFolder, name));
        }

        var removed = Forget(name);
        outcome.Success = true;
        // A locked shim that was only parked still counts as uninstalled, even when nothing was
        // deleted.
        outcome.Message = (outcome.Removed.Count > 0 || outcome.RenamedLocked is not null
            ? "Uninstalled " + name + "."
            : name + " was not installed here" + (removed ? " (its record was removed)" : string.Empty) + ".")
            + " Tekla must be restarted to stop loading it; joints already in models that use it cannot run again until it is installed.";
        return outcome;
    }

    /// <summary>
    /// What the installed shim points at, read from its pointer file; null when the folder holds no
    /// pointer, the pointer is corrupt, or the folder is unreadable.
    /// </summary>
    public static LiveBodyInfo? LiveBody(string shimFolder, string name)
    {
        try
        {
            var path = PointerPath(shimFolder, name);
            if (!File.Exists(path))
            {
                return null;
            }

            // Any parse failure comes back as a null pointer. The exception handler below covers
            // I/O errors, so a caller gets null for every unreadable case.
            var pointer = HotBody.Parse(File.ReadAllText(path), out _);
            return pointer is null ? null : new LiveBodyInfo(pointer.File, pointer.Sha256, pointer.Revision, pointer.ContentHash, pointer.Abi);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The shim signature of an installed or built file for the named plug-in: the value its
    /// <c>AssemblyMetadataAttribute</c> carries under the plug-in's key, read from the metadata
    /// tables: native images and corrupt files return null, attributes whose constructor cannot be
    /// resolved to a type are skipped.
    /// <para>This one read serves both the installed and the built file, so install and build can
    /// never disagree about the shape. The attribute blob is the prolog <c>0x0001</c>, then the key
    /// string, then the value string.</para>
    /// </summary>
    public static string? ShimSignatureIn(string path, string name)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var portable = new System.Reflection.PortableExecutable.PEReader(stream);
            if (!portable.HasMetadata)
            {
                return null;
            }

            var reader = portable.GetMetadataReader();
            var keyWanted = PluginGenerator.SignatureKey(name);
            // Only assembly-level attributes are read, because the signature is an
            // AssemblyMetadataAttribute on the assembly.
            foreach (var attributeHandle in reader.GetAssemblyDefinition().GetCustomAttributes())
            {
                var attribute = reader.GetCustomAttribute(attributeHandle);

                // Exactly System.Reflection.AssemblyMetadataAttribute.
                var attributeType = AttributeTypeName(reader, attribute.Constructor);
                // A null result (an unresolvable constructor) fails this pattern too, so such
                // attributes are skipped.
                if (attributeType is not ("System.Reflection", "AssemblyMetadataAttribute"))
                {
                    continue;
                }

                var argumentBlob = reader.GetBlobReader(attribute.Value);
                // At least 4 bytes are needed: the 2-byte prolog plus at least one length byte for
                // each of the key and value strings.
                if (argumentBlob.Length < 4 || argumentBlob.ReadUInt16() != 1)
                {
                    continue;
                }

                // ReadSerializedString returns null for the 0xFF null-string marker, and a null
                // key never equals the wanted key.
                var key = argumentBlob.ReadSerializedString();
                if (key == keyWanted)
                {
                    return argumentBlob.ReadSerializedString();
                }
            }
        }
        catch (Exception)
        {
            // unreadable or not a managed image: not ours.
        }

        return null;
    }

    /// <summary>The pointer written by an install: abi, name, body file, hash, revision, content hash.</summary>
    private static void WritePointer(string path, HotBody.Pointer pointer)
        => WriteReplacing(path, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(HotBody.Format(pointer)));

    /// <summary>Writes bytes to a file, replacing it if present: to a temp file in the same folder,
    /// then a swap. An I/O failure of the swap is retried up to four times, 100 ms apart; any other
    /// failure (or the last one) removes the temp file and rethrows.</summary>
    private static void WriteReplacing(string path, byte[] bytes)
    {
        // The temp name ends in .new- plus 8 hex digits from a GUID. It sits in the same folder,
        // which keeps the swap on one volume, and it matches the *.new-* pattern that
        // RemoveOldFiles clears if a crash leaves it behind.
        var temp = path + ".new-" + Guid.NewGuid().ToString("N")[..8];
        File.WriteAllBytes(temp, bytes);
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // File.Replace needs an existing destination and File.Move fails on one, so the
                // call is chosen by whether the target is present.
                if (File.Exists(path))
                {
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }

                return;
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(100);
            }
            catch (Exception)
            {
                TryDelete(temp);
                throw;
            }
        }
    }

    /// <summary>The file's last-write time, or null when unreadable/absent.</summary>
    private static DateTime? SafeWriteTime(string path)
    {
        try
        {
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Deletes a folder when it is now empty (best effort).</summary>
    private static void TryDeleteEmptyFolder(string folder)
    {
        try
        {
            // A folder is deleted only when it holds no files or subfolders. Directory.Delete
            // without recursion would fail on anything else anyway.
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception)
        {
            // not empty, or a cleanup race: leave it.
        }
    }

    /// <summary>
    /// The DLLs under the install folder that declare a plug-in named <paramref name="name"/>,
    /// excluding the shim about to be written (an overwrite is the install itself). Two plug-ins of
    /// one name split the catalogue, so a conflict refuses the install and the message names the
    /// other file.
    /// </summary>
    public static List<string> Conflicts(string installFolder, string name, string ours)
    {
        var found = new List<string>();
        if (!Directory.Exists(installFolder))
        {
            return found;
        }

        // Bounded to the first 500 DLLs; an unreadable tree yields no conflicts.
        IEnumerable<string> dlls;
        try
        {
            // Enumeration is materialised inside the try, so an access error part-way through the
            // tree is caught here. More than 500 DLLs means later files are never checked.
            dlls = Directory.EnumerateFiles(installFolder, "*.dll", SearchOption.AllDirectories).Take(500).ToList();
        }
        catch (Exception)
        {
            return found;
        }

        foreach (var file in dlls)
        {
            // The comparison uses full paths and ignores case, as Windows paths do, so the shim
            // being overwritten is never reported as its own conflict.
            if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(ours), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Plug-in names are compared case-sensitively.
            if (PluginNamesIn(file).Contains(name, StringComparer.Ordinal))
            {
                found.Add(file);
            }
        }

        return found;
    }

    /// <summary>
    /// The names a DLL declares with the Tekla <c>PluginAttribute</c> (namespace and name checked).
    /// Empty when the file is not a managed image (a native Tekla DLL) or cannot be read; never throws.
    /// </summary>
    public static List<string> PluginNamesIn(string path)
    {
        var names = new List<string>();
        try
        {
            using var stream = File.OpenRead(path);
            using var portable = new System.Reflection.PortableExecutable.PEReader(stream);
            if (!portable.HasMetadata)
            {
                return names;
            }

            var reader = portable.GetMetadataReader();
            // All custom attributes in the module are scanned, not only assembly-level ones,
            // because PluginAttribute sits on a type.
            foreach (var attributeHandle in reader.CustomAttributes)
            {
                var attribute = reader.GetCustomAttribute(attributeHandle);
                var attributeType = AttributeTypeName(reader, attribute.Constructor);
                if (attributeType is not ("Tekla.Structures.Plugins", "PluginAttribute"))
                {
                    continue;
                }

                var argumentBlob = reader.GetBlobReader(attribute.Value);
                // 3 bytes is the minimum: the 2-byte prolog plus one length byte for the name
                // string.
                if (argumentBlob.Length >= 3 && argumentBlob.ReadUInt16() == 1)
                {
                    var name = argumentBlob.ReadSerializedString();
                    if (name is not null)
                    {
                        names.Add(name);
                    }
                }
            }
        }
        catch (Exception)
        {
            // unreadable or not a managed image: not a plugin.
        }

        return names;
    }

    /// <summary>
    /// The attribute type (namespace, name) of a custom attribute's constructor handle, resolved
    /// back to the declaring type whether it was referenced or defined in the same assembly; null
    /// for any other handle kind.
    /// </summary>
    private static (string Namespace, string Name)? AttributeTypeName(
        System.Reflection.Metadata.MetadataReader reader, System.Reflection.Metadata.EntityHandle constructor)
    {
        System.Reflection.Metadata.EntityHandle parent;
        // A constructor is either a MemberReference (an attribute type from another assembly) or a
        // MethodDefinition (a type in this assembly). Its parent gives the type.
        if (constructor.Kind == System.Reflection.Metadata.HandleKind.MemberReference)
        {
            var member = reader.GetMemberReference((System.Reflection.Metadata.MemberReferenceHandle)constructor);
            parent = member.Parent;
        }
        else if (constructor.Kind == System.Reflection.Metadata.HandleKind.MethodDefinition)
        {
            var method = reader.GetMethodDefinition((System.Reflection.Metadata.MethodDefinitionHandle)constructor);
            parent = method.GetDeclaringType();
        }
        else
        {
            return null;
        }

        if (parent.Kind == System.Reflection.Metadata.HandleKind.TypeReference)
        {
            var reference = reader.GetTypeReference((System.Reflection.Metadata.TypeReferenceHandle)parent);
            return (reader.GetString(reference.Namespace), reader.GetString(reference.Name));
        }

        if (parent.Kind == System.Reflection.Metadata.HandleKind.TypeDefinition)
        {
            var definition = reader.GetTypeDefinition((System.Reflection.Metadata.TypeDefinitionHandle)parent);
            return (reader.GetString(definition.Namespace), reader.GetString(definition.Name));
        }

        return null;
    }

    /// <summary>
    /// The content hash the installed DLL's product version carries (after its <c> content </c>
    /// marker), null when the file is unreadable or has no such marker.
    /// </summary>
    public static string? ContentHashOf(string dll)
    {
        try
        {
            var product = System.Diagnostics.FileVersionInfo.GetVersionInfo(dll).ProductVersion ?? string.Empty;
            var marker = product.LastIndexOf(" content ", StringComparison.Ordinal);
            // The last marker wins, and the rest is trimmed. Example: "1.2 content abc123 " gives
            // "abc123". A version with no marker gives null.
            return marker < 0 ? null : product[(marker + " content ".Length)..].Trim();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a Tekla Structures process is running that started BEFORE the install (so it
    /// loaded the old DLL): null when Tekla is not running, else the plain answer - yes, restart
    /// Tekla to pick up the change.
    /// </summary>
    public static bool? RestartNeeded(DateTime installedUtc)
    {
        System.Diagnostics.Process[] processes;
        try
        {
            processes = System.Diagnostics.Process.GetProcessesByName("TeklaStructures");
            if (processes.Length == 0)
            {
                return null;
            }
        }
        catch (Exception)
        {
            return null;
        }

        // One Tekla process started before the install is enough for true.
        return processes.Any(p =>
        {
            try
            {
                return p.StartTime.ToUniversalTime() < installedUtc;
            }
            catch (Exception)
            {
                // A process whose start time cannot be read counts as needing a restart.
                return true;
            }
        });
    }

    /// <summary>
    /// The installed-plug-ins record (empty when the file is absent or corrupt). Rows any older
    /// server wrote are read unchanged: the hot-reload fields simply stay null.
    /// </summary>
    public static List<InstalledPlugin> LoadState()
    {
        try
        {
            // A file holding JSON null deserialises to null, which becomes an empty list. Parse
            // errors are caught below and also give an empty list, and the next save then
            // overwrites the file.
            return File.Exists(StateFile)
                ? System.Text.Json.JsonSerializer.Deserialize<List<InstalledPlugin>>(
                    File.ReadAllText(StateFile), PluginDefinitionRules.Json) ?? []
                : [];
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>The record row of an installed plug-in by exact name, or null.</summary>
    public static InstalledPlugin? Installed(string name)
        => LoadState().FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.Ordinal));

    /// <summary>Adds or replaces the name's record row and saves the file.</summary>
    private static void Record(InstalledPlugin installed)
    {
        var all = LoadState();
        // Removing every row of the name before adding keeps at most one row per name. Names are
        // compared case-sensitively.
        all.RemoveAll(i => string.Equals(i.Name, installed.Name, StringComparison.Ordinal));
        all.Add(installed);
        Save(all);
    }

    /// <summary>Removes the name's record row (saving the file only when a row went); false when absent.</summary>
    private static bool Forget(string name)
    {
        var all = LoadState();
        var removed = all.RemoveAll(i => string.Equals(i.Name, name, StringComparison.Ordinal)) > 0;
        if (removed)
        {
            Save(all);
        }

        return removed;
    }

    private static void Save(List<InstalledPlugin> all)
    {
        Directory.CreateDirectory(ServerPaths.Home);
        // Rows are saved sorted by name with an ordinal comparer, so the file order is stable from
        // save to save.
        PluginStore.WriteText(StateFile,
            System.Text.Json.JsonSerializer.Serialize(all.OrderBy(i => i.Name, StringComparer.Ordinal).ToList(), PluginDefinitionRules.Json));
    }

    /// <summary>
    /// Parked <c>.old-*</c> files and orphaned <c>.new-*</c> temp copies under the folder, deleted
    /// so neither kind grows forever.
    /// </summary>
    private static List<string> RemoveOldFiles(string folder)
    {
        var removed = new List<string>();
        if (!Directory.Exists(folder))
        {
            return removed;
        }

        // A file matching both patterns is listed twice. The second delete finds it gone and is
        // reported as removed again.
        foreach (var file in Directory.GetFiles(folder, "*.old-*").Concat(Directory.GetFiles(folder, "*.new-*")))
        {
            if (TryDelete(file))
            {
                removed.Add(file);
            }
        }

        return removed;
    }

    /// <summary>Deletes a file, reporting false when it is locked or still there (never throws).</summary>
    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            // File.Delete does not throw for a missing file, so a path that is already absent also
            // returns true.
            return !File.Exists(path);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
