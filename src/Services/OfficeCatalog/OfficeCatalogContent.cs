using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TeklaMcpServer.Services.OfficeCatalog;

/// <summary>
/// Checks an entry's native files before they are imported: an import overwrites every name a file
/// defines, so a file must define the entry's own name and nothing else. A material file is read and
/// checked; a file of another kind cannot be read here and stays unchecked.
/// </summary>
public static class OfficeCatalogContent
{
    /// <summary>The check of the native files an entry lists (an entry without files has nothing to import).</summary>
    public static OfficeCatalogContentCheck Check(string kind, OfficeCatalogEntryFile file, string folder)
    {
        var checks = (file.Files ?? new List<string>()).Select(f => CheckCopy(kind, file.Name, Path.Combine(folder, f))).ToList();
        return checks.FirstOrDefault(c => c.Verdict == OfficeCatalogContentVerdict.Refused)
               ?? checks.FirstOrDefault(c => c.Verdict == OfficeCatalogContentVerdict.Unchecked)
               ?? OfficeCatalogContentCheck.Ok;
    }

    /// <summary>The check of one file about to be imported for the entry of that kind and name.</summary>
    public static OfficeCatalogContentCheck CheckCopy(string kind, string name, string path)
    {
        string fileName = Path.GetFileName(path);
        if (kind != OfficeCatalogKinds.Materials || !fileName.EndsWith(".lis", StringComparison.OrdinalIgnoreCase))
            return new(OfficeCatalogContentVerdict.Unchecked, "its file " + fileName + " cannot be read before an import");
        string text;
        try { text = OfficeCatalogStore.ReadText(path); }
        catch (Exception ex) { return new(OfficeCatalogContentVerdict.Refused, "its file " + fileName + " cannot be read (" + ex.Message + ")"); }
        var names = MaterialLisFile.Parse(text).Select(m => m.Item1).Distinct(StringComparer.Ordinal).ToList();
        if (names.Count == 0)
            return new(OfficeCatalogContentVerdict.Refused, "its file " + fileName + " defines no material");
        var others = names.Where(n => !string.Equals(n, name, StringComparison.Ordinal)).ToList();
        if (others.Count > 0)
            return new(OfficeCatalogContentVerdict.Refused, "its file " + fileName + " also defines " + string.Join(", ", others.Take(5))
                                                            + (others.Count > 5 ? " and " + (others.Count - 5) + " more" : string.Empty));
        return OfficeCatalogContentCheck.Ok;
    }
}
