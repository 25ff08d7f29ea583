using System;
using System.Collections.Generic;
using System.Linq;
using model = Tekla.Structures.Model;
using ts = Tekla.Structures;

namespace TeklaMcpServer.Services.OfficeCatalog;

/// <summary>Options of a bolt standard replacement.</summary>
public sealed class BoltReplaceOptions
{
    /// <summary>The same instance catalog import would write a backup under; the caller creates it lazily.</summary>
    public string BackupFolder { get; set; } = string.Empty;

    /// <summary>
    /// Compared ordinally, so names that differ only in case are separate entries.
    /// </summary>
    public HashSet<string> Agreed { get; } = new(StringComparer.Ordinal);

    /// <summary>Sizes per bolt name and the positions each size occurs at (section 4 of the file).</summary>
    internal Dictionary<string, SortedDictionary<double, int>>? Usage { get; set; }

    /// <summary>Every standard name that was written, with the part standards overwritten along with it.</summary>
    public static IEnumerable<string> NamesOf(IEnumerable<BoltReplacementDto> replacements) =>
        replacements.SelectMany(r => new[] { r.Name }.Concat(r.PartsOverwritten));
}

/// <summary>One entry of <code>bolt_replacements</code>: the lines written and the sizes in use they carry.</summary>
public sealed class BoltReplacementDto
{
    /// <summary>A bolt standard or one of its nut or washer part standards.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Joints using that standard in the affected lists; larger than the size rows when a standard covers several sizes.</summary>
    public int Groups { get; set; }

    /// <summary>
    /// Keyed ordinally, so size texts must match exactly to share a count.
    /// </summary>
    public Dictionary<string, int> GroupsBySize { get; set; } =
        new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>Sizes in use that the real bolt nut or washer standard of this size carries no length for.</summary>
    public List<string> SizesInUseDropped { get; set; } = new();

    /// <summary>Lines the export had for the same name.</summary>
    public string? OldExport { get; set; }

    public List<string> Changes { get; set; } = new();

    /// <summary>Nut and washer standards whose lines were overwritten as well.</summary>
    public List<string> PartsOverwritten { get; set; } = new();
}

/// <summary>
/// The bolt standards already in the catalog and the lengths they carry. The SS_ABBREVIATIONS rows of a
/// project file do not list nut or washer standards (their rows sit in SS_CUSTOM, which holds codes 660000
/// and above, so <code>xs_get_definition</code> finds none of them), while those standards are often the
/// files still carrying tags the Open API cannot reach. So the catalog's own files are read first; the
/// Open API list is offered for what nothing read: the real bolt nut and washer standards this extension
/// never wrote, and "system" bolt standards a project does not override.
/// </summary>
public sealed class BoltPartsSource
{
    /// <summary>The project file the tool was started with; valid after a run that had to read a catalog file.</summary>
    public string? CatalogFile => _file;

    /// <summary>
    /// Returns false only when the check could not be made, with problem set. True with an empty
    /// list means nothing written can clash.
    /// </summary>
    internal bool Conflicts(model.Model model, string bassText, out List<BoltPartConflict> conflicts,
        out string? problem)
    {
        conflicts = new List<BoltPartConflict>();
        problem = null;
        List<string> written;
        try { written = BoltPartNames.Written(bassText); }
        catch (ArgumentException ex)
        {
            problem = "The bolt standard file cannot be read: " + ex.Message;
            return false;
        }
        // No nut or washer names were written, so nothing can clash and the catalog is never read.
        if (written.Count == 0) return true;
        List<BassRow>? catalog = Rows(model);
        // No catalog rows were read. The call refuses rather than passes, because the Open API
        // cannot list nut and washer standards, so a clash could go unseen.
        if (catalog is null)
        {
            problem = "The nut and washer standards already in the bolt catalog could not be read (" +
                NotReadText() + "; the Open API does not list them), so an overwrite of " +
                string.Join(", ", written.Take(4)) + " cannot be ruled out.";
            return false;
        }
        // Called only with rows read from the catalog files, never with an empty list.
        conflicts = BoltPartNames.Conflicts(bassText, catalog);
        return true;
    }

    /// <summary>After an import, the partners of the written names are re-read next time.</summary>
    internal void NoteImported(model.Model model, string bassText)
    {
        BoltPartNames.NoteImported(ModelPath(model), bassText);
        // Makes the next Rows call read the files again, so the standards just imported are seen.
        _read = false;
    }

    // (the project file and the working catalog rows, or null when the model has no tag tables to compare with)
    private List<BassRow>? Rows(model.Model model)
    {
        // The result is cached after the first call, a null one too; only NoteImported clears it.
        if (_read) return _rows;
        _read = true;
        var extra = new List<string?>();
        // A failed lookup adds a null rather than nothing, so the list always keeps the project,
        // firm and system slots in that order.
        if (TeklaAdvancedOptions.CanUse())
        {
            foreach (string option in new[] { "XS_PROJECT", "XS_FIRM", "XS_SYSTEM" })
                extra.Add(TeklaAdvancedOptions.TryGet(option, out string value) ? value : null);
        }
        string model_path = ModelPath(model);
        List<BassRow>? file_rows = BoltPartNames.ReadCatalog(model_path, extra, out _file, out _notRead);
        // A read that finds no rows counts the same as one that failed, so Conflicts refuses.
        _rows = file_rows is { Count: > 0 } ? BoltPartNames.Merge(model_path, file_rows) : null;
        return _rows;
    }

    internal string NotReadText() => BoltPartNames.NotReadText(_notRead, _file);

    private static string ModelPath(model.Model model)
    {
        // Any failure of GetInfo gives an empty path instead of an exception.
        try { return model.GetInfo().ModelPath ?? string.Empty; }
        catch (Exception) { return string.Empty; }
    }

    private List<BassRow>? _rows;
    private string? _file;
    private List<string> _notRead = new();  // why the catalog files could not be read, when the Open API was used instead
    private bool _read;
}
