/*
 * Implements the revision and lifecycle actions of the connection plug-in tool for one plug-in
 * definition: listing kept revisions, showing one, diffing two, restoring an old one as a new
 * revision, renaming, deleting, building, installing and uninstalling. Most actions first call
 * Readable on the entry, then take a base result from Describe, fill in their own fields and
 * return it in an ImageToolResult with an empty image list. Writes go through PluginStore and pass
 * baseRevision along. Bad input, missing revisions and refusals surface as exceptions rather than
 * as a failed result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Tools;

public sealed partial class ConnectionPluginTools
{
    /// <summary>
    /// Builds one row per readable kept revision, newest first, and labels each row with the change
    /// in line counts from the next older readable revision to it. For kept revisions 5 (current),
    /// 3 and 2, the loop adds row 5, then at 3 sets row 5's CodeChange from code 3 to code 5, then
    /// at 2 sets row 3's. The oldest row gets no CodeChange. An unreadable revision is skipped, so
    /// its neighbours are compared with each other.
    /// </summary>
    ImageToolResult RevisionsAction(PluginEntry entry)
    {
        var definition = Readable(entry);
        var rows = new List<ConnectionPluginRevisionDto>();
        // The current revision is listed even if PluginStore.Revisions does not return it, and the
        // Where keeps it from appearing twice when it does.
        var kept = new List<int> { definition.Revision };
        kept.AddRange(PluginStore.Revisions(entry).Where(r => r != definition.Revision));
        PluginStore.RevisionFiles? newer = null;
        foreach (var revision in kept.OrderByDescending(n => n))
        {
            var files = PluginStore.ReadRevision(entry, revision);
            if (files is null)
            {
                continue;
            }

            // rows[^1] is the row added for the newer revision in the previous pass, so its label
            // is set only once the older code is known.
            if (newer is not null && rows.Count > 0)
            {
                var (added, removed) = TextDiff.Count(files.Code, newer.Code);
                rows[^1].CodeChange = added + removed == 0
                    ? "Joint.cs unchanged"
                    : "Joint.cs +" + added.ToString(CultureInfo.InvariantCulture) + "/-" + removed.ToString(CultureInfo.InvariantCulture) + " lines";
            }

            rows.Add(
                new ConnectionPluginRevisionDto
                {
                    Revision = revision,
                    Current = files.Current,
                    UpdatedUtc = files.Definition?.UpdatedUtc,
                    Title = files.Definition?.Title
                });
            newer = files;
        }

        var result = Describe("revisions", entry);
        result.Success = true;
        result.RevisionList = rows;
        result.Message = entry.Name + ": " + rows.Count.ToString(CultureInfo.InvariantCulture) + " revision(s) kept, the current is " + definition.Revision.ToString(CultureInfo.InvariantCulture) + ". action=revision shows one, action=diff compares two, action=restore makes an old one the newest (as a new revision).";
        return new ImageToolResult(result, []);
    }

    /// <summary>
    /// The current definition is read only to name the current revision in the message when a
    /// non-current one is shown.
    /// </summary>
    ImageToolResult RevisionAction(PluginEntry entry, int? revision)
    {
        var definition = Readable(entry);
        if (revision is null)
        {
            throw new ArgumentException("revision is required (action=revisions lists them).");
        }

        var files = RequireRevision(entry, revision.Value);
        var result = Describe("revision", entry);
        result.Success = true;
        result.Revision = files.Revision;
        result.Definition = files.Definition;
        result.Code = files.Code;
        if (files.Picture is not null)
        {
            try
            {
                // Clone copies the root element out of the document, so it stays usable after the
                // using disposes the document.
                using var document = JsonDocument.Parse(files.Picture);
                result.Picture = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                // A picture that is not valid JSON does not fail the action; Picture is then left
                // unset and a warning is returned instead.
                result.Warnings = ["picture.json of that revision is not valid JSON."];
            }
        }

        // Each path points into the folder of the shown revision, not the current one. When there
        // are no sources, SourceFiles is null rather than an empty list.
        var paths = (files.Definition?.Sources ?? []).Select(s => PluginStore.SourcePathOf(entry, files.Revision, s.File)).ToList();
        result.SourceFiles = paths.Count == 0 ? null : paths;
        result.Message = entry.Name + " revision " + files.Revision.ToString(CultureInfo.InvariantCulture)
            + (files.Current ? " (the current one)." : " (the current one is " + definition.Revision.ToString(CultureInfo.InvariantCulture) + "; action=restore makes this one the newest).");
        return new ImageToolResult(result, []);
    }

    /// <summary>
    /// Shared by the revision, diff and restore actions to turn a missing revision into an
    /// ArgumentException. The message lists the kept revisions: the current definition's revision
    /// first (0 when there is no definition), then the stored ones, each once.
    /// </summary>
    static PluginStore.RevisionFiles RequireRevision(PluginEntry entry, int revision)
    {
        var files = PluginStore.ReadRevision(entry, revision);
        if (files is null)
        {
            throw new ArgumentException(
                entry.Name + " keeps no revision " + revision.ToString(CultureInfo.InvariantCulture) + " (kept: " + string.Join(", ", new[] { entry.Definition?.Revision ?? 0 }.Concat(PluginStore.Revisions(entry)).Distinct()) + ").");
        }

        return files;
    }

    /// <summary>
    /// Compares plugin.json, Joint.cs and picture.json of two revisions. The earlier revision is
    /// required and toRevision defaults to the current one. No order is enforced between them: the
    /// - side is always revision and the + side toRevision.
    /// </summary>
    ImageToolResult DiffAction(PluginEntry entry, int? revision, int? toRevision)
    {
        var definition = Readable(entry);
        if (revision is null)
        {
            throw new ArgumentException("revision (the earlier one) is required; toRevision defaults to the current.");
        }

        var from = RequireRevision(entry, revision.Value);
        var to = RequireRevision(entry, toRevision ?? definition.Revision);
        var diff = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (file, before, after) in new[]
        {
            ("plugin.json", from.DefinitionJson, to.DefinitionJson),
            ("Joint.cs", from.Code, to.Code),
            ("picture.json", from.Picture, to.Picture)
        })
        {
            var text = TextDiff.Unified(before, after, file + " revision " + from.Revision.ToString(CultureInfo.InvariantCulture), file + " revision " + to.Revision.ToString(CultureInfo.InvariantCulture));
            // A file whose unified diff is empty is left out, so an empty dictionary means the
            // three files match.
            if (text.Length > 0)
            {
                // Each file's diff is cut to its first 60,000 characters, and a marker line is
                // added after the cut.
                diff[file] = text.Length > 60_000 ? text[..60_000] + "\n... (cut at 60,000 characters)" : text;
            }
        }

        var result = Describe("diff", entry);
        result.Success = true;
        result.Diff = diff;
        result.Message = diff.Count == 0
            ? "Revisions " + from.Revision.ToString(CultureInfo.InvariantCulture) + " and " + to.Revision.ToString(CultureInfo.InvariantCulture) + " of " + entry.Name + " are the same."
            : "Revision " + from.Revision.ToString(CultureInfo.InvariantCulture) + " to " + to.Revision.ToString(CultureInfo.InvariantCulture) + " of " + entry.Name + ": " + string.Join(", ", diff.Keys) + " changed (unified diff, - is " + from.Revision.ToString(CultureInfo.InvariantCulture) + ", + is " + to.Revision.ToString(CultureInfo.InvariantCulture) + ").";
        return new ImageToolResult(result, []);
    }

    /// <summary>
    /// Makes an old revision's definition, Joint.cs, picture and source files the content of a new
    /// revision written with PluginStore.Update. The revision being restored must differ from the
    /// current one, and its plugin.json and Joint.cs must both be readable.
    /// </summary>
    ImageToolResult Restore(PluginEntry entry, int? revision, int? baseRevision)
    {
        var definition = Readable(entry);
        if (revision is null)
        {
            throw new ArgumentException("revision is required (action=revisions lists them).");
        }

        if (revision == definition.Revision)
        {
            throw new ArgumentException("Revision " + revision.Value.ToString(CultureInfo.InvariantCulture) + " is the current one; nothing to restore.");
        }

        var old = RequireRevision(entry, revision.Value);
        var restored = old.Definition
            ?? throw new ArgumentException("plugin.json of revision " + revision.Value.ToString(CultureInfo.InvariantCulture) + " cannot be read.");
        if (old.Code is null)
        {
            throw new ArgumentException("Joint.cs of revision " + revision.Value.ToString(CultureInfo.InvariantCulture) + " is missing.");
        }

        // A restore takes the editable content of the old revision, but keeps what the
        // user gave this one: its name and its sources.
        restored = DefinitionInput.Copy(restored);
        restored.Name = definition.Name;
        restored.Sources = definition.Sources;
        // The file names of the current revision's sources are passed to Update alongside the
        // staged files.
        var sources = (definition.Sources ?? []).Select(s => s.File).ToList();
        var files = new List<PluginStore.SourceFile>();
        // Every source of the old revision must still exist under that revision's folder. One
        // missing file ends the restore before the staging folder is created.
        foreach (var source in old.Definition.Sources ?? [])
        {
            var path = PluginStore.SourcePathOf(entry, revision.Value, source.File);
            if (!File.Exists(path))
            {
                throw new ArgumentException("The source " + source.File + " of revision " + revision.Value.ToString(CultureInfo.InvariantCulture) + " is no longer kept (" + path + "); nothing was restored.");
            }

            files.Add(new PluginStore.SourceFile(path, Path.GetFileName(path), source.Kind, source.Note));
        }

        // A restore is not a way past the checks, so the code and the picture are checked
        // before anything is written.
        var staged = Path.Combine(Path.GetTempPath(), "TeklaMcpServer", "plugin-restore-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(staged);
            // Each source is copied into the staging folder under its file name, overwriting any
            // file of that name, and Update receives the staged paths, not paths inside the
            // revision folders.
            files = files.Select(
                    a =>
                    {
                        var copy = Path.Combine(staged, a.FileName);
                        File.Copy(a.Path, copy, true);

                        return a with { Path = copy };
                    })
                .ToList();
            // CheckAll runs before Update, so code or a picture that fails the checks throws
            // before anything is stored. Its notes are passed on to Saved.
            var notes = CheckAll(restored, old.Code, old.Picture);
            var changed = PluginStore.Update(entry, restored, old.Code, old.Picture, files, sources, baseRevision);
            logger.LogInformation("{Tool} restore: {Name} revision {Old} as revision {New}.", ToolName, entry.Name, revision.Value, changed.Definition?.Revision);

            return Saved("restore", changed, notes, "Restored revision " + revision.Value.ToString(CultureInfo.InvariantCulture) + " of " + entry.Name + " as revision " + changed.Definition?.Revision.ToString(CultureInfo.InvariantCulture) + " (revision " + definition.Revision.ToString(CultureInfo.InvariantCulture) + " kept in revisions).");
        }
        finally
        {
            // The staging folder is removed whether the restore succeeded or threw.
            TryDeleteFolder(staged);
        }
    }

    // Renaming moves the folder and drops the approval. An installed plug-in of the old name
    // stays installed.
    ImageToolResult Rename(PluginEntry entry, string newName, int? baseRevision)
    {
        var name = RequireName(newName, "newName");
        // The comparison is ordinal, so a name that differs from the current one only in letter
        // case is accepted.
        if (string.Equals(name, entry.Name, StringComparison.Ordinal))
        {
            throw new ArgumentException("newName is the current name (" + entry.Name + ").");
        }

        var old = entry.Name;
        var renamed = PluginStore.Rename(entry, name, baseRevision);
        PluginApprovals.Revoke(entry); // a different folder is a different plug-in
        var notes = new List<string>
        {
            "The installed plug-in " + old + " (if any) stays installed: joints already in models keep the name " + old + " and run only while it is installed. Install " + name + " for new joints, and uninstall " + old + " once no model uses it."
        };
        var result = Describe("rename", renamed);
        result.Success = true;
        // Written reports the plug-in's folder as it is after the rename.
        result.Written = [renamed.Folder];
        result.Notes = notes;
        result.Message = "Renamed " + old + " to " + name + " (revision " + renamed.Definition?.Revision.ToString(CultureInfo.InvariantCulture) + ", " + renamed.Folder + "). " + ConnectionPluginService.ApprovalSentence(renamed, settings);
        return new ImageToolResult(result, []);
    }

    /// <summary>
    /// Refuses, in this order, when the plug-in is in the company library, when its shared folder
    /// is offline, and when a shared plug-in is not owned by the caller. Only then does it ask for
    /// confirmation. Either confirm=true or a user confirmation covering one delete is enough.
    /// </summary>
    ImageToolResult Delete(PluginEntry entry, bool confirm, int? baseRevision)
    {
        if (PluginStore.IsCompany(entry.Location))
        {
            throw new ArgumentException(PluginStore.CompanyRefusal(entry.Name));
        }

        if (entry.Location.Offline)
        {
            throw new SharedWriteRefusedException(
                SharedRefusal.Offline,
                "The shared folder is offline; save to your user scope and share it later.");
        }

        if (entry.Location.Shared)
        {
            SharedOwnership.RequireOwner("The connection plug-in " + entry.Name, PluginStore.OwnerOf(entry), PluginStore.OwnerNameOf(entry));
        }

        if (!confirm && !ConfirmedByUser.Covers(DeleteKind, 1))
        {
            throw new ConfirmRequiredException(
                "Deleting the definition " + entry.Name + " needs confirm=true: its folder " + entry.Folder + " goes with every revision, build, source and test report.",
                DeleteKind, 1,
                "Delete a connection plug-in definition",
                "Delete the connection plug-in definition " + entry.Name + " from the " + entry.Location.Scope + " library (" + entry.Folder + "), with all its revisions, builds, sources and test reports? An installed plug-in of that name stays installed.");
        }

        // The definition is deleted before its approval is revoked. The installed plug-in is
        // looked up only to add a sentence to the message; it is not removed.
        PluginStore.Delete(entry, baseRevision);
        PluginApprovals.Revoke(entry);
        var installed = PluginInstaller.Installed(entry.Name);
        return new ImageToolResult(new ConnectionPluginResultDto
        {
            Action = "delete",
            Success = true,
            Name = entry.Name,
            Scope = entry.Location.Scope,
            Folder = entry.Folder,
            Message = "Deleted " + entry.Name + " (" + entry.Folder + ") and its approval." + (installed is not null ? " The installed plug-in " + entry.Name + " stays installed; action=uninstall removes it." : string.Empty)
        }, []);
    }

    /// <summary>Compiles the plug-in without installing it.</summary>
    ImageToolResult BuildAction(PluginEntry entry)
    {
        // The definition returned by Readable is not used here.
        Readable(entry);
        var compile = ConnectionPluginService.Build(entry, out var alreadyBuilt);
        var result = Describe("build", entry);
        result.Success = compile.Success;
        result.Compile = ConnectionPluginCompileDto.From(compile);
        // Written names the build folder only when this call built it, not when a build of the
        // same content already existed.
        result.Written = compile.Folder is not null && !alreadyBuilt ? [compile.Folder] : null;
        result.Message = (compile.Success
            ? alreadyBuilt ? "Already built from this content: " + compile.DllPath + "." : "Built " + compile.DllPath + "."
            : compile.Message) + " " + ConnectionPluginService.ApprovalSentence(entry, settings);
        return new ImageToolResult(result, []);
    }

    /// <summary>Compiles and installs the plug-in.</summary>
    ImageToolResult Install(PluginEntry entry)
    {
        var definition = Readable(entry);
        // Without an install folder, no build is attempted at all.
        if (settings.InstallFolder is null)
        {
            throw new ArgumentException(settings.NoTeklaNote);
        }

        var approval = PluginApprovals.State(entry);
        // Approval is enforced only while settings.RequireApproval is on. Otherwise any approval
        // state is installed, and the message says so.
        if (settings.RequireApproval && approval != PluginApprovalState.Approved)
        {
            throw new ArgumentException(
                entry.Name + " revision " + definition.Revision.ToString(CultureInfo.InvariantCulture) + " is not approved (" + ConnectionPluginService.ApprovalText(approval) + "): the user must approve it in the monitor (Connection plug-ins tab) first (approvals.autoApprove is off, or the user revoked it). The code runs inside Tekla, so only the user can approve it; nothing was installed.");
        }

        var compile = ConnectionPluginService.Build(entry, out _);
        // A failed compile, or one without a DLL or body path, returns a result carrying the
        // compile details and installs nothing.
        if (!compile.Success || compile.DllPath is null || compile.BodyPath is null)
        {
            var failed = Describe("install", entry);
            failed.Compile = ConnectionPluginCompileDto.From(compile);
            failed.Message = "Not installed: " + compile.Message;
            return new ImageToolResult(failed, []);
        }

        // Approval was checked at the start of this call; if the revision changed while Roslyn ran
        // (another process saved it), install nothing of it, so approval is never for other code.
        var current = PluginStore.Read(entry.Location, entry.Folder);
        // The definition is read again from disk and its content hash compared with the entry's,
        // ignoring case.
        if (!string.Equals(current.ContentHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(entry.Name + " changed on disk while it was being built; nothing was installed. Check it with action=get and try again.");
        }

        var picture = ConnectionPluginService.PictureOf(entry, out var pictureWarnings);
        var result = PluginInstaller.Install(entry, compile.DllPath, compile.BodyPath, picture, settings);
        logger.LogInformation("{Tool} install: {Name} revision {Revision} -> {Dll}: {Message}", ToolName, entry.Name, definition.Revision, result.Dll, result.Message);

        var response = Describe("install", entry);
        response.Success = result.Success;
        response.Install = result;
        // The DLL is listed only when the shim was written. Body, pointer and bitmap are listed
        // when they are not null.
        response.Written = new string?[] { result.ShimWritten ? result.Dll : null, result.Body, result.Pointer, result.Bitmap }.Where(p => p is not null).Cast<string>().ToList();
        response.Message = result.Message + (settings.RequireApproval ? string.Empty : " (Installed without approval: connectionPlugins.requireApproval is false.)");
        return new ImageToolResult(response, []);
    }

    /// <summary>
    /// Takes a plug-in name rather than an entry, so no definition is read. It needs an install
    /// folder, and either confirm=true or a user confirmation covering one uninstall.
    /// </summary>
    ImageToolResult Uninstall(string? name, bool confirm)
    {
        var plugin = RequireName(name, "name");
        if (settings.InstallFolder is null)
        {
            throw new ArgumentException(settings.NoTeklaNote);
        }

        if (!confirm && !ConfirmedByUser.Covers(UninstallKind, 1))
        {
            throw new ConfirmRequiredException(
                "Uninstalling " + plugin + " needs confirm=true: joints in models that use it cannot run again until it is installed.",
                UninstallKind, 1,
                "Uninstall a connection plug-in",
                "Uninstall the connection plug-in " + plugin + " from " + PluginInstaller.TargetFolder(settings.InstallFolder, plugin) + "? Joints already in models that use it stay in the models but cannot run (rebuild) until it is installed again. Tekla notices at its next start.");
        }

        var result = PluginInstaller.Uninstall(plugin, settings);
        return new ImageToolResult(new ConnectionPluginResultDto { Action = "uninstall", Success = result.Success, Name = plugin, Install = result, Message = result.Message }, []);
    }
}
