/*
 * Brings the open Tekla model's material, shape, profile and bolt catalogs up to a list of library
 * entries and reports one status line per entry; it also lists the model's hand-made materials.
 * Ensure first sorts entries by their content verdict, then imports all missing materials in one
 * ImportMaterialItems call, then walks the remaining entries one at a time under a deadline,
 * dispatching by kind. Each kind method either reports a dry-run line or copies a file into a
 * fresh import folder, rechecks the copy, imports it, and reads the catalog back to decide between
 * added and failed. Every result goes into one shared outcome whose Lines and Notes are appended
 * in call order; CheckCopiedGeometry relies on that order. Capture compares the model's material
 * names with Tekla's environment databases and the library, then exports each remaining material
 * to a .lis and reads it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

using Tekla.Structures.Catalogs;
using Tekla.Structures.Model;

using TeklaMcpServer.Services.ConnectionPlugins;

namespace TeklaMcpServer.Services.OfficeCatalog;

/// <summary>
/// The ensure pass: what the office library holds, written into the open Tekla model's catalogs unless it is
/// already there. The deadline is checked between entries. Materials are imported together through
/// CatalogHandler.ImportMaterialItems. Also captures the materials of a model that were made by hand.
/// </summary>
public static class OfficeCatalogTekla
{
    /// <summary>
    /// The most materials one capture lists; past this the call asks to save them and capture again.
    /// </summary>
    public const int MaxCaptured = 200;

    /// <summary>
    /// Brings the model's catalogs up to the entries. A dry run writes nothing. Per entry failures
    /// are reported, not thrown; only a refusal to run at this moment (a macro is running) and a
    /// genuinely fatal error get out.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static OfficeCatalogEnsureOutcome Ensure(object modelObject, IReadOnlyList<OfficeCatalogEntry> entries, bool write,
        DateTime deadlineUtc)
        => Ensure(modelObject, entries, write, deadlineUtc, null);

    /// <summary>
    /// The same pass. Bolt standard entries and the replace options are set aside here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static OfficeCatalogEnsureOutcome Ensure(object modelObject, IReadOnlyList<OfficeCatalogEntry> entries, bool write,
        DateTime deadlineUtc, BoltReplaceOptions? replace, bool allowUncheckedContent = false)
    {
        // The model arrives as object and is cast here, so anything but a Tekla Model throws
        // InvalidCastException before any work is done.
        var model = (Model)modelObject;
        var outcome = new OfficeCatalogEnsureOutcome();

        // Entries of kind boltStandards are dropped before the content check, so they get neither
        // a line nor a note in the outcome.
        entries = entries.Where(e => e.Kind != "boltStandards").ToList();
        replace = null;

        // An entry whose content was refused is reported and left out; unchecked content is
        // added only when asked for.
        var usable = new List<OfficeCatalogEntry>();
        foreach (var entry in entries)
        {
            // An entry with no Content is treated as unchecked, so it is skipped unless
            // allowUncheckedContent is set; the reason text becomes part of its line.
            OfficeCatalogContentCheck verdict = entry.Content ?? new(OfficeCatalogContentVerdict.Unchecked, "its file was not checked");
            if (verdict.Verdict == OfficeCatalogContentVerdict.Refused)
            {
                outcome.Lines.Add(Line(entry, "failed", "Refused: " + verdict.Why + ". Nothing was imported; fix or remove the entry in the library."));
                continue;
            }
            // The verdicts are handled in turn: Refused always fails, Unchecked is skipped unless
            // allowed, and any other verdict goes straight to usable.
            if (verdict.Verdict == OfficeCatalogContentVerdict.Unchecked && !allowUncheckedContent)
            {
                outcome.Lines.Add(Line(entry, "skipped",
                    "Not imported automatically: " + verdict.Why + ". Ask for it with obdedor_office_catalog action=ensure if you trust its file."));
                continue;
            }
            if (verdict.Verdict == OfficeCatalogContentVerdict.Unchecked)
            {
                outcome.Notes.Add(entry.Name + ": " + verdict.Why + "; it is added only because you asked, and the ensure on connect skips it.");
            }
            usable.Add(entry);
        }

        entries = usable;

        // A dry run sends nothing to Tekla, so a macro needs no refusal.
        if (write) MacroGuard.ThrowIfMacroRunning();

        // Materials are split off and handled as one batch before the loop, so they are not timed
        // against deadlineUtc and run even when the deadline has already passed.
        var materials = entries.Where(e => e.Kind == "materials").ToList();

        if (materials.Count > 0) EnsureMaterials(materials, write, outcome);

        // One BoltPartsSource instance is passed to every bolt entry of this call rather than made
        // per entry.
        var parts = new BoltPartsSource();

        foreach (var entry in entries.Where(e => e.Kind != "materials"))
        {
            // The deadline is tested before each entry, not during it, so one slow entry can run
            // past it; the loop continues rather than breaks, so every later entry gets a "not
            // run" line and increments NotRun.
            if (DateTime.UtcNow > deadlineUtc)
            {
                outcome.NotRun++;
                outcome.Lines.Add(Line(entry, "not run", "The call's time box was spent; call again to continue (entries already there read found)."));
                continue;
            }
            try
            {
                // Any kind other than shapes and profiles falls to EnsureBoltStandard; replace is
                // null at this point, so an existing standard is reported found rather than
                // replaced.
                switch (entry.Kind)
                {
                    case "shapes": EnsureShape(model, entry, write, outcome); break;
                    case "profiles": EnsureProfile(model, entry, write, outcome); break;
                    default: EnsureBoltStandard(model, entry, write, outcome, replace, parts); break;
                }
            }
            catch (Exception ex) when (IsOrdinary(ex))
            {
                // An exception from one entry becomes a failed line and the loop moves on to the
                // next entry; the filter lets OutOfMemoryException and StackOverflowException
                // propagate out of Ensure.
                outcome.Lines.Add(Line(entry, "failed", "Tekla refused it: " + ex.Message));
            }
        }

        return outcome;
    }

    /// <summary>
    /// Decides which exceptions the filtered catches here handle in place: everything except
    /// OutOfMemoryException and StackOverflowException.
    /// </summary>
    private static bool IsOrdinary(Exception ex) => ex is not (OutOfMemoryException or StackOverflowException);

    /// <summary>
    /// Detail always begins with the scope (anything but "office" reads "personal") and the file
    /// revision, which is 0 when the entry has no file. Example: an office entry of revision 3 with
    /// detail "X" gives "office entry revision 3. X"; with a null detail it gives "office entry
    /// revision 3.".
    /// </summary>
    private static CatalogLineDto Line(OfficeCatalogEntry entry, string status, string? detail) => new()
    {
        Kind = OfficeCatalogKinds.Singular(entry.Kind),
        Name = entry.Name,
        Status = status,
        Detail = (entry.Scope == "office" ? "office" : "personal") + " entry revision " + (entry.File?.Revision ?? 0).ToString(CultureInfo.InvariantCulture)
                 + (detail is null ? "." : ". " + detail),
    };

    /// <summary>The names in the model's material catalog.</summary>
    public static List<string> MaterialNames()
    {
        var names = new List<string>();
        // Walks the whole catalog with CatalogHandler's enumerator; null items and blank names are
        // skipped, and duplicates are kept as the catalog returns them.
        MaterialItemEnumerator items = new CatalogHandler().GetMaterialItems();
        while (items.MoveNext())
        {
            MaterialItem item = items.Current;
            if (item is not null && !string.IsNullOrWhiteSpace(item.MaterialName)) names.Add(item.MaterialName);
        }
        return names;
    }

    /// <summary>
    /// Materials not yet in the model are copied into one import folder and imported together with
    /// CatalogHandler.ImportMaterialItems; a material already there is never overwritten.
    /// </summary>
    private static void EnsureMaterials(List<OfficeCatalogEntry> materials, bool write, OfficeCatalogEnsureOutcome outcome)
    {
        // Names are compared ignoring case, so a library entry "S355" counts as present when the
        // model has "s355".
        var present = new HashSet<string>(MaterialNames(), StringComparer.OrdinalIgnoreCase);
        var missing = new List<OfficeCatalogEntry>();

        foreach (var entry in materials)
        {
            // Each material gets exactly one of three results here: found, failed for lack of a
            // .lis among its native files, or queued as missing.
            if (present.Contains(entry.Name!))
                outcome.Lines.Add(Line(entry, "found", "Already in the model's material catalog; left as it is (never overwritten)."));
            else if (entry.NativeFiles().FirstOrDefault(f => f.EndsWith(".lis", StringComparison.OrdinalIgnoreCase)) is null)
                outcome.Lines.Add(Line(entry, "failed", "Its .lis file is missing from the library."));
            else
                missing.Add(entry);
        }

        // With nothing to import, the method ends here without making an import folder, on a write
        // and a dry run alike.
        if (missing.Count == 0) return;

        // A dry run reports "would add" for each missing material and creates no folder and no
        // copy.
        if (!write)
        {
            foreach (var entry in missing)
                outcome.Lines.Add(Line(entry, "would add", "Would import its .lis into the model's material catalog."));
            return;
        }

        // All missing materials share one fresh import folder, which is recorded on the outcome;
        // ImportMaterialItems then reads that whole folder in a single call.
        string folder = PluginCatalogRequest.NewImportFolder("office-materials");
        outcome.ImportFolder = folder;

        var copied = new List<OfficeCatalogEntry>();
        foreach (var entry in missing)
        {
            // First cannot fail here, because the loop above put an entry in missing only when it
            // had a .lis.
            string lis = entry.NativeFiles().First(f => f.EndsWith(".lis", StringComparison.OrdinalIgnoreCase));
            string copy = Path.Combine(folder, Path.GetFileName(lis));
            // The copy keeps the source's file name and overwrite is on, so a file of the same
            // name already in the folder is replaced.
            File.Copy(lis, copy, true);
            // The copy, not the library file, is rechecked; a refused copy is deleted so the
            // folder import cannot pick it up.
            if (CopyRefused(entry, copy, outcome))
                File.Delete(copy);
            else
                copied.Add(entry);
        }

        // If every copy was refused, ImportMaterialItems is not called at all.
        if (copied.Count == 0) return;

        // The boolean result alone is not trusted: the catalog is listed again, and each copied
        // entry counts as added only if its name now appears; a false return is mentioned only in
        // failed lines.
        bool imported = new CatalogHandler().ImportMaterialItems(folder);
        var after = new HashSet<string>(MaterialNames(), StringComparer.OrdinalIgnoreCase);
        foreach (var entry in copied)
        {
            bool added = after.Contains(entry.Name!);
            outcome.Lines.Add(Line(entry, added ? "added" : "failed",
                added
                    ? "Imported into the model's material catalog (ImportMaterialItems writes the model's matdb.bin)."
                    : "Not in the material catalog after the import" + (imported ? "" : " (ImportMaterialItems returned false)") + "; the import folder is " + folder + "."));
        }

        // This note is added once per call, after any write that reached the import.
        outcome.Notes.Add("Materials go into the model through CatalogHandler.ImportMaterialItems, which writes the model's matdb.bin (live 2026-10-22); whether they survive a Tekla restart is being confirmed (known-issues #222). A material added with MaterialItem.Insert lasts for the session only.");
    }

    /// <summary>
    /// A shape is added from its solid, or imported from its geometry file; a shape already in the
    /// catalog is left as it is.
    /// </summary>
    private static void EnsureShape(Model model, OfficeCatalogEntry entry, bool write, OfficeCatalogEnsureOutcome outcome)
    {
        // File and Properties are assumed present; if either is null, a NullReferenceException
        // follows, which Ensure's loop turns into a failed line.
        var properties = entry.File!.Properties!;

        // An existing shape is never touched, on a write or on a dry run.
        if (PluginCatalogTekla.ShapeExists(entry.Name!))
        {
            outcome.Lines.Add(Line(entry, "found", "Already in the shape catalog; left as it is."));
            return;
        }

        PluginCatalogRequest request;
        string? copy = null;

        // A solid in the properties takes precedence over any native file: it is serialized back
        // to JSON with the library's options and parsed into a mesh, and parse errors are
        // collected into the failed line.
        if (properties.Solid is not null)
        {
            var errors = new List<string>();
            var mesh = ShapeSolids.Parse(JsonSerializer.SerializeToElement(properties.Solid, OfficeCatalogJson.Options), errors);
            if (mesh is null)
            {
                outcome.Lines.Add(Line(entry, "failed", "Its solid is not valid: " + string.Join(" ", errors)));
                return;
            }

            // The mesh goes to PluginCatalogTekla as an addShape request, and the write flag
            // decides there whether anything is added.
            request = new PluginCatalogRequest { Operation = "addShape", Name = entry.Name, Mesh = mesh };
        }
        else
        {
            // Without a solid, the first native file of any extension is taken as the geometry
            // file.
            string? file = entry.NativeFiles().FirstOrDefault();
            if (file is null)
            {
                outcome.Lines.Add(Line(entry, "failed", "It has neither a solid nor a geometry file."));
                return;
            }

            // Unlike the profile and bolt paths, the file is copied even on a dry run; the copy is
            // named after the entry but keeps the source's extension.
            string folder = PluginCatalogRequest.NewImportFolder("office-shape");
            copy = Path.Combine(folder, entry.Name + Path.GetExtension(file));
            // This File.Copy does not overwrite, so an existing file at that path throws, and
            // Ensure reports that as a failed line.
            File.Copy(file, copy);

            // On a write the copy's content is checked again before anything is imported.
            if (write && CopyRefused(entry, copy, outcome)) return;

            request = new PluginCatalogRequest { Operation = "importShapes" };
            request.Files.Add(copy);
        }

        // Merge maps the plugin's answer lines and steps onto this report's words.
        Merge(entry, PluginCatalogTekla.Run(model, request, write, string.Empty), outcome);
    }

    /// <summary>
    /// Adds one profile: derived from another profile through the plugin when properties name a
    /// 'from', otherwise imported from the entry's first native file; an existing profile is always
    /// left as it is.
    /// </summary>
    private static void EnsureProfile(
        Model model,
        OfficeCatalogEntry entry,
        bool write,
        OfficeCatalogEnsureOutcome outcome)
    {
        var properties = entry.File!.Properties!;

        // Select returning true is taken to mean the profile exists; the same test after the
        // import decides between added and failed.
        if (new LibraryProfileItem().Select(entry.Name))
        {
            outcome.Lines.Add(Line(entry, "found", "Already in the profile catalog; left as it is."));
            return;
        }

        // A 'from' wins over a native file; the entry's Values are copied key by key into the
        // request, overwriting any same key, and a null Values adds nothing.
        string? from = properties.From;
        if (from is not null)
        {
            var request = new PluginCatalogRequest
            {
                Operation = "addProfile",
                Name = entry.Name,
                From = from
            };

            foreach (var value in properties.Values ?? new Dictionary<string, double>())
                request.ProfileValues[value.Key] = value.Value;

            Merge(entry, PluginCatalogTekla.Run(
                model,
                request,
                write,
                string.Empty
            ), outcome);
            return;
        }

        // The first native file is used whatever its extension, although the messages speak of a
        // .lis.
        string? nativeFile = entry.NativeFiles().FirstOrDefault();
        if (nativeFile is null)
        {
            outcome.Lines.Add(Line(entry, "failed", "It has neither from nor a .lis file."));
            return;
        }

        // On a dry run nothing is copied; the line only warns that the file should hold just this
        // profile, since its whole content is imported.
        if (!write)
        {
            outcome.Lines.Add(Line(entry, "would add", "Would import its .lis with ImportLibraryProfileItems (the file must hold this one profile)."));
            return;
        }

        string folder = PluginCatalogRequest.NewImportFolder("office-profile");
        string copy = Path.Combine(folder, Path.GetFileName(nativeFile));
        File.Copy(nativeFile, copy);
        if (CopyRefused(entry, copy, outcome))
        {
            File.Delete(copy);
            return;
        }

        // The profile cache is marked changed before the import, so it stays marked even if the
        // import then fails.
        ProfileCatalogCache.MarkChanged();
        bool imported = new CatalogHandler().ImportLibraryProfileItems(folder);
        bool added = new LibraryProfileItem().Select(entry.Name);
        outcome.Lines.Add(Line(entry, added ? "added" : "failed",
            added
                ? "Imported into the profile catalog."
                : "Not in the profile catalog after the import" + (imported ? "" : " (ImportLibraryProfileItems returned false)") + "; the import folder is " + folder + "."));
    }

    /// <summary>
    /// A bolt standard is imported from its .bass file, or made from the one named in 'from'; one
    /// already in the catalog is replaced only with replace options.
    /// </summary>
    private static void EnsureBoltStandard(Model model, OfficeCatalogEntry entry, bool write, OfficeCatalogEnsureOutcome outcome,
        BoltReplaceOptions? replace, BoltPartsSource parts)
    {
        var properties = entry.File!.Properties!;

        // An existing standard is replaced only when replace options are given; otherwise it is
        // reported found, with a hint about replace=true.
        if (PluginCatalogTekla.BoltStandards().Contains(entry.Name!))
        {
            if (replace is not null)
            {
                ReplaceBoltStandard(model, entry, write, outcome, replace, parts);
                return;
            }
            outcome.Lines.Add(Line(entry, "found", "Already in the bolt catalog; left as it is (replace=true replaces it: it asks first and backs up the old one)."));
            return;
        }

        // A .bass file wins over 'from'; its text is read once and used both for the conflict
        // check and for NoteImported after the import.
        string? bass = entry.NativeFiles().FirstOrDefault(f => f.EndsWith(".bass", StringComparison.OrdinalIgnoreCase));
        if (bass is not null)
        {
            string text = OfficeCatalogStore.ReadText(bass);
            // Conflicts returns false when the check itself could not be made and gives a problem
            // text; when it returns true, a non-empty list means the import would overwrite nut or
            // washer standards, and the entry is refused.
            if (!parts.Conflicts(model, text, out var conflicts, out var problem))
            {
                outcome.Lines.Add(Line(entry, "failed", problem + " Nothing was imported."));
                return;
            }
            if (conflicts.Count > 0)
            {
                outcome.Lines.Add(Line(entry, "failed", "Refused: " + string.Join("; ", conflicts.Select(c => c.Why))
                    + ". Give item.nutName / item.washerName names of their own (or leave them out: the defaults come from the entry name). Nothing was imported."));
                return;
            }
            if (!write)
            {
                outcome.Lines.Add(Line(entry, "would add", "Would import its .bass with ImportBoltItems."));
                return;
            }

            // Each bolt import gets its own folder named after the entry, and the .bass keeps its
            // file name there; ImportBoltItems reads that folder.
            string folder = PluginCatalogRequest.NewImportFolder("office-bolt-" + PluginCatalogTekla.SafeFileName(entry.Name));
            File.Copy(bass, Path.Combine(folder, Path.GetFileName(bass)));
            bool imported = new CatalogHandler().ImportBoltItems(folder);
            // NoteImported runs only when ImportBoltItems returned true, while added is decided
            // separately from the catalog listing.
            if (imported) parts.NoteImported(model, text);
            bool added = PluginCatalogTekla.BoltStandards().Contains(entry.Name!);
            outcome.Lines.Add(Line(entry, added ? "added" : "failed",
                added
                    ? "Imported into the bolt catalog."
                    : "Not in the bolt catalog after the import" + (imported ? "" : " (ImportBoltItems returned false)") + "; the import folder is " + folder + "."));
            return;
        }

        // With no .bass, a 'from' standard is required; the plugin builds the new standard from it
        // with the given grade, material, short name, sizes and lengths, and a null list adds
        // nothing.
        if (properties.From is null)
        {
            outcome.Lines.Add(Line(entry, "failed", "It has neither from nor a .bass file."));
            return;
        }

        var request = new PluginCatalogRequest
        {
            Operation = "addBoltStandard",
            Name = entry.Name,
            From = properties.From,
            BoltGrade = properties.Grade,
            BoltMaterial = properties.Material,
            BoltShortName = properties.ShortName
        };
        request.BoltSizes.AddRange(properties.Sizes ?? new List<double>());
        request.BoltLengths.AddRange(properties.Lengths ?? new List<double>());

        ConnectionPluginCatalogDto answer = PluginCatalogTekla.Run(model, request, write, string.Empty);
        Merge(entry, answer, outcome);
        // After merging, the plugin's ImportFile is compared with the ISO geometry that the entry
        // names, if that file exists.
        CheckCopiedGeometry(entry, answer.ImportFile, outcome);
    }

    /// <summary>
    /// Checks the copy about to be imported. A copy that no longer passes the check is refused,
    /// unless the entry itself was already unchecked and let through on request.
    /// </summary>
    private static bool CopyRefused(OfficeCatalogEntry entry, string copy, OfficeCatalogEnsureOutcome outcome)
    {
        // The check runs on the copy, using the entry's kind and name, both assumed non-null.
        OfficeCatalogContentCheck check = OfficeCatalogContent.CheckCopy(entry.Kind!, entry.Name!, copy);

        // The copy is refused if its check says Refused, or if it now reads Unchecked while the
        // entry's own verdict was not Unchecked. Example: an entry read with any other verdict
        // whose copy now reads Unchecked is refused; an entry already Unchecked and allowed on
        // request passes with a note. An entry with null Content is refused here if its copy reads
        // Unchecked.
        bool refused = check.Verdict == OfficeCatalogContentVerdict.Refused || (check.Verdict == OfficeCatalogContentVerdict.Unchecked && entry.Content?.Verdict != OfficeCatalogContentVerdict.Unchecked);

        if (refused)
        {
            outcome.Lines.Add(Line(entry, "failed", "Refused: " + check.Why + " (the library file changed since the entry was read). Nothing was imported."));
            return true;
        }

        // An unchecked copy that gets through is imported, with a note that the import overwrites
        // any catalog name the file defines.
        if (check.Verdict == OfficeCatalogContentVerdict.Unchecked)
        {
            outcome.Notes.Add(entry.Name + ": imported as asked although " + check.Why + "; an import overwrites any name it defines that the catalog has.");
        }

        return false;
    }

    private static void Merge(OfficeCatalogEntry entry, ConnectionPluginCatalogDto answer, OfficeCatalogEnsureOutcome outcome)
    {
        foreach (CatalogLineDto line in answer.Lines)
        {
            // Plugin statuses are mapped to this report's words: "exists" becomes found, "pending"
            // becomes failed, and every other status, null included, passes through unchanged.
            string? status = line.Status switch
            {
                "exists" => "found",
                "pending" => "failed",
                _ => line.Status,
            };
            outcome.Lines.Add(Line(entry, status!, line.Detail));
        }

        // Each plugin step becomes a note prefixed with the entry name; a null Steps adds none.
        foreach (string step in answer.Steps ?? new List<string>())
            outcome.Notes.Add(entry.Name + ": " + step);
    }

    /// <summary>
    /// Lists the model's materials that are neither in Tekla's environments nor in the library, with
    /// their properties, and exports each to a .lis in the capture folder.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static OfficeCatalogCaptureOutcome Capture(object modelObject, string? teklaRoot, ISet<string> libraryNames, string captureFolder)
    {
        var model = (Model)modelObject;
        var outcome = new OfficeCatalogCaptureOutcome();
        var settingFolders = new List<string>();

        // The three advanced options are read only when TeklaAdvancedOptions can be used, and
        // blank values are dropped; otherwise a note says that only the environments under the
        // Tekla folder were read.
        if (TeklaAdvancedOptions.CanUse())
        {
            foreach (string option in new[] { "XS_PROFDB", "XS_FIRM", "XS_PROJECT" })
            {
                if (TeklaAdvancedOptions.TryGet(option, out string? value) && !string.IsNullOrWhiteSpace(value))
                    settingFolders.Add(value!);
            }
        }
        else
        {
            outcome.Notes.Add("Tekla's settings could not be read (XS_PROFDB, XS_FIRM, XS_PROJECT); only the environments under the Tekla folder were read.");
        }

        // Environment material files come from teklaRoot and the option folders; with no names
        // found the call refuses, because without them a hand-made material cannot be told apart
        // from an environment one.
        List<string> environmentFiles = EnvironmentMaterials.Files(teklaRoot, settingFolders);
        outcome.EnvironmentFiles.AddRange(environmentFiles);
        HashSet<string> environmentNames = EnvironmentMaterials.Names(environmentFiles);
        if (environmentNames.Count == 0)
        {
            outcome.Refusal = "No material database of Tekla's environments was found (matdb.bin under "
                + (teklaRoot is null ? "the Tekla folder, which is not known" : Path.Combine(teklaRoot, "Environments"))
                + " or in XS_PROFDB, XS_FIRM, XS_PROJECT), so the materials made by hand cannot be told apart. Nothing was captured.";
            return outcome;
        }

        // ModelMaterials counts names as listed, duplicates included, while the loop below walks
        // distinct names, ignoring case.
        List<string> modelNames = MaterialNames();
        outcome.ModelMaterials = modelNames.Count;
        // The model folder and model name are both read in guarded calls; a failure leaves them
        // null instead of stopping the capture.
        string? modelFolder = ModelFolder(model);

        try
        {
            outcome.ModelName = model.GetInfo()?.ModelName;
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            outcome.ModelName = null;
        }

        // The capture folder is created before any export; CreateDirectory does nothing if it
        // already exists.
        Directory.CreateDirectory(captureFolder);

        foreach (string name in modelNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each name is tested against the environment first, then the library, and only the
            // rest are captured; libraryNames matches with whatever comparer the caller gave it.
            if (environmentNames.Contains(name))
            {
                outcome.InEnvironment++;
                continue;
            }
            if (libraryNames.Contains(name))
            {
                outcome.InLibrary++;
                continue;
            }
            // The cap is tested before adding, so at most MaxCaptured items are listed, counting
            // those Select could not read; reaching the cap adds one note and stops the loop.
            if (outcome.Captured.Count >= MaxCaptured)
            {
                outcome.Notes.Add(string.Format("More than {0} materials were found; the first {1} are listed. Save them, then capture again.", MaxCaptured, MaxCaptured));
                break;
            }

            var item = new MaterialItem();
            // A name that Select cannot read is still listed, with a note but no properties and no
            // export.
            if (!item.Select(name))
            {
                outcome.Captured.Add(new OfficeCatalogCapturedDto { Name = name, Note = "MaterialItem.Select did not read it; left out." });
                continue;
            }

            // Blank alias slots are dropped; with no aliases at all, Aliases stays null rather
            // than becoming an empty list.
            var aliases = new[] { item.AliasName1, item.AliasName2, item.AliasName3 }
                .Where(alias => !string.IsNullOrWhiteSpace(alias))
                .ToList();
            var properties = new OfficeCatalogProperties
            {
                Type = MaterialLisFile.TypeOfApi((int)item.Type),
                ProfileDensity = item.ProfileDensity,
                PlateDensity = item.PlateDensity,
                Modulus = item.ModulusOfElasticity,
                Poisson = item.PoissonsRatio,
                Thermal = item.ThermalDilatation,
                DesignCode = item.DesignCode,
                Aliases = aliases.Count > 0 ? aliases : null,
            };

            var captured = new OfficeCatalogCapturedDto { Name = name, Properties = properties };
            // The export's note is kept on the captured item even when the export succeeded, for
            // example when the file was moved out of the model folder.
            captured.ExportFile = Export(item, name, captureFolder, modelFolder, out string? note);
            captured.Note = note;

            string? exported = captured.ExportFile;
            if (exported is not null)
            {
                // The exported .lis is read back for the lamella values, which are not taken from
                // the MaterialItem above; a match needs the exact, case-sensitive name, and the
                // file's type replaces the API's type only when it is not null.
                OfficeCatalogProperties? parsed = MaterialLisFile.Parse(OfficeCatalogStore.ReadText(exported), null)
                    .FirstOrDefault(m => string.Equals(m.Item1, name, StringComparison.Ordinal)).Item2;
                if (parsed is not null)
                {
                    properties.LamellaDirection = parsed.LamellaDirection;
                    properties.LamellaThickness = parsed.LamellaThickness;
                    properties.Type = parsed.Type ?? properties.Type;
                }
            }

            outcome.Captured.Add(captured);
        }

        return outcome;
    }

    /// <summary>
    /// Exports one material to a .lis in the capture folder. Tekla may write the export into the model
    /// folder instead; a file there that is new or changed by the export is moved out.
    /// </summary>
    private static string? Export(MaterialItem item, string name, string captureFolder, string? modelFolder, out string? note)
    {
        note = null;
        // The wanted path is the capture folder plus OfficeCatalogNames.FolderName(name) with a
        // .lis extension.
        string target = Path.Combine(captureFolder, OfficeCatalogNames.FolderName(name) + ".lis");

        // Two file names in the model folder are watched: the target's name and the raw material
        // name plus .lis, merged when they are equal ignoring case; with no model folder, none are
        // watched.
        List<string> modelCandidates = modelFolder is null
            ? new List<string>()
            : new[] { Path.GetFileName(target), name + ".lis" }
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(f => Path.Combine(modelFolder, f))
                .ToList();
        // Each watched file's last write time before the export (null if absent) lets a later step
        // tell a file this export wrote from one that was already there.
        Dictionary<string, DateTime?> before = modelCandidates.ToDictionary(
            f => f,
            f => File.Exists(f) ? File.GetLastWriteTimeUtc(f) : default(DateTime?),
            StringComparer.OrdinalIgnoreCase);

        // Export takes the path by ref and may change it; reported keeps what Tekla gave back,
        // while target stays the wanted path.
        string reported = target;
        bool exported;
        try
        {
            exported = item.Export(ref reported);
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            note = "MaterialItem.Export failed: " + ex.Message;
            return null;
        }

        // The checks run in order: the wanted target first, then a rooted reported path outside
        // the model folder, then new or changed files in the model folder.
        if (File.Exists(target)) return target;

        // A reported file is used where it is only if it is rooted, exists, and is not directly in
        // the model folder; the trailing backslash is trimmed because GetDirectoryName returns no
        // trailing separator.
        if (!string.IsNullOrEmpty(reported) && Path.IsPathRooted(reported) && File.Exists(reported)
            && (modelFolder is null
                || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(reported)), Path.GetFullPath(modelFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
        {
            return reported;
        }

        if (modelFolder is not null)
        {
            var candidates = new List<string>();
            // A relative reported path is looked for in the model folder by its file name alone.
            if (!string.IsNullOrEmpty(reported))
                candidates.Add(Path.IsPathRooted(reported) ? reported : Path.Combine(modelFolder, Path.GetFileName(reported)));
            candidates.AddRange(modelCandidates);

            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(candidate)) continue;
                // A candidate that existed before and whose write time has not moved past the
                // recorded one is taken as untouched and skipped; a file with no entry or a null
                // time counts as new.
                if (before.TryGetValue(candidate, out DateTime? earlier) && earlier.HasValue
                    && File.GetLastWriteTimeUtc(candidate) <= earlier.Value)
                    continue;

                // Target was found absent above, so the first qualifying candidate is moved there
                // and any others are left in place.
                File.Move(candidate, target);
                note = "Tekla wrote the export into the model folder (" + candidate + "); it was moved out to " + target + ".";
                return target;
            }
        }

        // Two failures are told apart here: Export reporting success with no file found, and
        // Export returning false.
        note = exported ? "Tekla reported the export ('" + reported + "') but no file was found." : "MaterialItem.Export returned false.";
        return null;
    }

    private static string? ModelFolder(Model model)
    {
        try
        {
            string? path = model.GetInfo()?.ModelPath;
            // A blank path and a failure both give null, which makes Export skip the model-folder
            // search.
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// A standard already in the catalog with other values than the office entry is exported (backed up
    /// under the options' folder on a write, to a scratch folder on a dry run), compared, and on a write
    /// the office file is imported over it and read back. Nothing is replaced that this call did not agree to.
    /// </summary>
    private static void ReplaceBoltStandard(Model model, OfficeCatalogEntry entry, bool write, OfficeCatalogEnsureOutcome outcome,
        BoltReplaceOptions options, BoltPartsSource parts)
    {
        // On a dry run everything counts as agreed, so the comparison can still be shown; on a
        // write, only names in options.Agreed count.
        bool agreed = !write || options.Agreed.Contains(entry.Name!);
        var properties = entry.File!.Properties!;
        // A scratch folder per entry holds exports that are not backups: the 'from' standard, and
        // the current standard on a dry run or when not agreed.
        string scratch = PluginCatalogRequest.NewImportFolder("office-bolt-replace-" + PluginCatalogTekla.SafeFileName(entry.Name));
        var exportNotes = new List<string>();
        string officeText;

        // The office text comes from the .bass when there is one; otherwise the 'from' standard is
        // exported and renamed with the entry's sizes, lengths, grade, material and short name,
        // and bad input surfaces as ArgumentException.
        string? bass = entry.NativeFiles().FirstOrDefault(f => f.EndsWith(".bass", StringComparison.OrdinalIgnoreCase));
        if (bass is not null)
        {
            officeText = OfficeCatalogStore.ReadText(bass);
        }
        else if (properties.From is string from)
        {
            string? fromExport = PluginCatalogTekla.ExportBoltStandardTo(model, from, Path.Combine(scratch, "from"),
                PluginCatalogTekla.SafeFileName(from) + ".bass", exportNotes, out string? fromProblem);
            if (fromExport is null)
            {
                outcome.Lines.Add(Line(entry, "failed", fromProblem + " Nothing was replaced."));
                return;
            }
            try
            {
                officeText = BoltStandardFile.Rename(File.ReadAllText(fromExport), from, entry.Name, properties.Sizes, properties.Lengths,
                    properties.Grade, properties.Material, properties.ShortName).Text;
            }
            catch (ArgumentException ex)
            {
                outcome.Lines.Add(Line(entry, "failed", ex.Message + " Nothing was replaced."));
                return;
            }
        }
        else
        {
            outcome.Lines.Add(Line(entry, "failed", "It has neither from nor a .bass file. Nothing was replaced."));
            return;
        }

        // Only an agreed write exports the current standard into the backup folder; otherwise it
        // goes to scratch, so a refused run leaves no backup.
        string currentFolder = write && agreed ? options.BackupFolder : Path.Combine(scratch, "current");
        string? current = PluginCatalogTekla.ExportBoltStandardTo(model, entry.Name, currentFolder,
            PluginCatalogTekla.SafeFileName(entry.Name) + ".bass", exportNotes, out string? currentProblem);
        if (current is null)
        {
            outcome.Lines.Add(Line(entry, "failed", "The standard now in the catalog could not be exported" + (write ? " as a backup" : string.Empty)
                + ": " + currentProblem + " Nothing was replaced."));
            return;
        }

        BoltStandardChanges changes;
        try
        {
            // The current and office texts are compared for this name; when no difference is
            // found, the entry is reported found.
            changes = BoltStandardCompare.Diff(File.ReadAllText(current), officeText, entry.Name);
        }
        catch (ArgumentException ex)
        {
            outcome.Lines.Add(Line(entry, "failed", "The files cannot be compared (" + ex.Message + "); the export is " + current + ". Nothing was replaced."));
            return;
        }

        if (!changes.Any)
        {
            outcome.Lines.Add(Line(entry, "found", "Already in the bolt catalog with the same values; nothing to replace."));
            return;
        }

        // The conflict check runs only after a difference is found; a check that cannot be made
        // stops the replacement.
        if (!parts.Conflicts(model, officeText, out var conflicts, out var problem))
        {
            outcome.Lines.Add(Line(entry, "failed", problem + " Nothing was replaced."));
            return;
        }

        // On a write, the entry and each nut or washer standard it would overwrite must all be
        // agreed; a missing one counts as not run rather than failed.
        if (write && (!agreed || conflicts.Any(c => !options.Agreed.Contains(c.Standard))))
        {
            outcome.NotRun++;
            outcome.Lines.Add(Line(entry, "not run", "Not replaced: it (or a nut or washer standard it overwrites) was not in the list this call agreed to replace. Run ensure replace=true again (a dry run first) to see it."));
            return;
        }

        // The replacement record is built for dry runs and writes alike, so the caller sees usage
        // and overwritten parts before agreeing.
        BoltReplacementDto replacement = Replacement(model, entry.Name!, changes, current, options);
        replacement.PartsOverwritten = conflicts.Select(c => c.Standard).ToList();
        replacement.Changes.AddRange(conflicts.Select(c => "WARNING: " + c.Why + "."));
        outcome.Replacements.Add(replacement);

        foreach (string note in exportNotes)
            outcome.Notes.Add(entry.Name + ": " + note);

        string usage = UsageWords(replacement) + (conflicts.Count == 0
            ? string.Empty
            : " It also overwrites " + string.Join("; ", conflicts.Select(c => "the " + c.Kind + " standard " + c.Standard + " (" + c.Why + ")")) + ".");

        if (!write)
        {
            outcome.Lines.Add(Line(entry, "would replace", "In the bolt catalog with other values; would replace it: " + Changed(changes) + ". " + usage
                + " The standard as it is now is exported to " + current + " for this dry run; a real run backs it up first."));
            return;
        }

        string importFolder = PluginCatalogRequest.NewImportFolder("office-bolt-import-" + PluginCatalogTekla.SafeFileName(entry.Name));
        string importFile = Path.Combine(importFolder, PluginCatalogTekla.SafeFileName(entry.Name) + ".bass");
        // The office text is written afresh, as UTF-8 without a byte order mark, into its own
        // folder instead of copying the .bass.
        File.WriteAllText(importFile, officeText, new UTF8Encoding(false));
        bool imported = new CatalogHandler().ImportBoltItems(importFolder);
        if (imported) parts.NoteImported(model, officeText);

        // The standard is exported again, under the backup folder's "after" subfolder, to check
        // what the catalog now holds.
        string? after = PluginCatalogTekla.ExportBoltStandardTo(model, entry.Name, Path.Combine(options.BackupFolder, "after"),
            PluginCatalogTekla.SafeFileName(entry.Name) + ".bass", exportNotes, out string? afterProblem);
        if (after is null)
        {
            // Without a read-back, the status follows only ImportBoltItems' result.
            outcome.Lines.Add(Line(entry, imported ? "replaced" : "failed",
                (imported ? "Imported over the old standard (ImportBoltItems); not read back: " + afterProblem : "ImportBoltItems returned false.")
                + " " + usage + " The old standard is backed up at " + current + "."));
            return;
        }

        // The entry is replaced only if the read-back has no added, removed or changed rows
        // against the office text; otherwise up to three diff lines are shown. Example: 1 added
        // and 2 changed gives 3 differing rows.
        BoltStandardChanges left = BoltStandardCompare.Diff(File.ReadAllText(after), officeText, entry.Name);
        int differing = left.Added + left.Removed + left.Changed;
        outcome.Lines.Add(differing == 0
            ? Line(entry, "replaced", "Replaced: " + Changed(changes) + "; read back from the catalog with the new values. " + usage
                + " The old standard is backed up at " + current + " (Catalogs > Bolt catalog > Import brings it back).")
            : Line(entry, "failed", string.Format("ImportBoltItems {0} but the catalog still differs from the office entry in {1} row(s) ({2}); ",
                    imported ? "ran" : "returned false", differing, string.Join(" ", left.Lines.Take(3)))
                + "Tekla may not overwrite an existing standard on import. The old standard is backed up at " + current + "; the new file is " + importFile + "."));
    }

    private static BoltReplacementDto Replacement(Model model, string name, BoltStandardChanges changes, string old, BoltReplaceOptions options)
    {
        // Bolt usage is counted once and kept on the options, so later entries that share those
        // options reuse it.
        options.Usage ??= BoltGroupUsage(model);

        // At most 20 change lines are kept on the record.
        var replacement = new BoltReplacementDto { Name = name, Changes = changes.Lines.Take(20).ToList(), OldExport = old };
        if (options.Usage.TryGetValue(name, out var bySize))
        {
            foreach (KeyValuePair<double, int> size in bySize)
            {
                // Each size in use is reported as "M" plus IsoBoltTables.N of the size and added
                // into Groups; a size in use not within 0.01 of any new size is listed as dropped.
                // Example: groups of size 20 under a new standard with sizes 16 and 24 put size 20
                // among the dropped.
                replacement.GroupsBySize["M" + IsoBoltTables.N(size.Key)] = size.Value;
                replacement.Groups += size.Value;
                if (!changes.NewSizes.Any(d => Math.Abs(d - size.Key) < 0.01))
                    replacement.SizesInUseDropped.Add("M" + IsoBoltTables.N(size.Key));
            }
        }
        return replacement;
    }

    /// <summary>How many bolt groups of the model use each standard, per bolt size.</summary>
    private static Dictionary<string, SortedDictionary<double, int>> BoltGroupUsage(Model model)
    {
        // Keys are trimmed standard names compared exactly; a null standard is counted under the
        // empty name.
        var usage = new Dictionary<string, SortedDictionary<double, int>>(StringComparer.Ordinal);
        ModelObjectEnumerator objects = model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(BoltGroup) });
        while (objects.MoveNext())
        {
            if (objects.Current is not BoltGroup group) continue;

            string standard = (group.BoltStandard ?? string.Empty).Trim();
            if (!usage.TryGetValue(standard, out var bySize))
            {
                bySize = new SortedDictionary<double, int>();
                usage[standard] = bySize;
            }
            // Sizes are rounded to two decimals so that near-equal sizes share a count, and the
            // sorted dictionary keeps them in ascending order.
            double size = Math.Round(group.BoltSize, 2);
            bySize[size] = bySize.TryGetValue(size, out int count) ? count + 1 : 1;
        }
        return usage;
    }

    /// <summary>
    /// Gives a no-use sentence when Groups is 0, otherwise the count and each size with its count,
    /// then a warning when sizes in use are dropped.
    /// </summary>
    private static string UsageWords(BoltReplacementDto replacement)
        => (replacement.Groups == 0
               ? "No bolt group of the open model uses it."
               : string.Format("{0} bolt group(s) of the open model use it ({1}).", replacement.Groups,
                   string.Join(", ", replacement.GroupsBySize.Select(s => s.Key + " x " + s.Value.ToString(CultureInfo.InvariantCulture)))))
           + (replacement.SizesInUseDropped.Count == 0
               ? string.Empty
               : " WARNING: the new standard has no " + string.Join(", ", replacement.SizesInUseDropped) + ", which the model uses.");

    /// <summary>
    /// Example: 2 changed, 1 added and 0 removed with 6 lines gives "2 row(s) with other values, 1
    /// added, 0 removed", then the first four lines and " ...".
    /// </summary>
    private static string Changed(BoltStandardChanges changes)
        => string.Format("{0} row(s) with other values, {1} added, {2} removed", changes.Changed, changes.Added, changes.Removed)
           + (changes.Lines.Count == 0
               ? string.Empty
               : " (" + string.Join(" ", changes.Lines.Take(4)) + (changes.Lines.Count > 4 ? " ..." : string.Empty) + ")");

    /// <summary>
    /// A standard made from another one ('from') is compared with the ISO head geometry it names; any
    /// difference is noted, and the first is added as a warning to the entry's last line.
    /// </summary>
    private static void CheckCopiedGeometry(OfficeCatalogEntry entry, string? importFile, OfficeCatalogEnsureOutcome outcome)
    {
        var properties = entry.File!.Properties!;
        // Only standards made from 'from' are checked, and only when the entry names a known
        // geometry and the plugin left an import file that exists.
        if (properties.From is null) return;

        BoltGeometry? geometry = IsoBoltTables.Geometry(properties.Geometry);
        if (geometry is null || importFile is null || !File.Exists(importFile)) return;

        List<string> problems;
        try
        {
            // A file that cannot be compared yields one problem instead of stopping the entry.
            problems = BoltStandardCompare.AgainstGeometry(File.ReadAllText(importFile), entry.Name, geometry, "the model's " + properties.From);
        }
        catch (ArgumentException ex)
        {
            problems = new List<string> { "The copy of " + properties.From + " could not be compared with " + geometry.Standard + ": " + ex.Message };
        }

        if (problems.Count == 0)
        {
            outcome.Notes.Add(entry.Name + ": the heads of the model's " + properties.From + " agree with " + geometry.Standard
                + " within " + IsoBoltTables.N(1d) + " mm.");
            return;
        }

        foreach (string problem in problems)
            outcome.Notes.Add(entry.Name + ": " + problem);

        // The first problem is appended to the last line carrying this entry's name, which is the
        // one Merge just added, since lines are appended in order.
        CatalogLineDto? last = outcome.Lines.LastOrDefault(l => l.Name == entry.Name);
        if (last is not null)
            last.Detail = last.Detail + " WARNING: " + problems[0];
    }
}
