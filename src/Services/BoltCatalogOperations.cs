using System;
using System.Collections.Generic;
using System.Globalization;
using Tekla.Structures.Catalogs;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Reads the bolt standards in the active solution's Tekla bolt catalog.
/// </summary>
public static class BoltCatalogOperations
{
    /// <summary>
    /// Reads the bolt catalog and answers the validated query against it.
    /// </summary>
    public static BoltCatalogResultDto Get(Tekla.Structures.Model.Model model, BoltCatalogQuery query)
    {
        // The model argument is not read here; the catalog comes from the running Tekla session
        // whichever model is passed.
        return BoltCatalogView.Build(Read(), query);
    }

    /// <summary>
    /// Reads the bolt catalog, or returns null when it cannot be read.
    /// </summary>
    internal static List<BoltCatalogEntry>? TryRead()
    {
        // Callers that can work without the catalog use this instead of Get, so any read failure
        // becomes null rather than an exception.
        try
        {
            return Read();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static List<BoltCatalogEntry> Read()
    {
        var entries = new List<BoltCatalogEntry>();

        var items = new CatalogHandler().GetBoltItems();
        while (items.MoveNext())
        {
            var item = items.Current;
            // Rows without a standard are dropped because a bolt cannot be created from them.
            if (item is null || string.IsNullOrWhiteSpace(item.Standard))
            {
                continue;
            }

            // Any item type other than BOLT or STUD is kept and labelled "unknown" rather than
            // dropped, so the "all" filter still sees it.
            var type = item.Type switch
            {
                BoltItem.BoltItemTypeEnum.BOLT => "bolt",
                BoltItem.BoltItemTypeEnum.STUD => "stud",
                _ => "unknown",
            };

            entries.Add(new BoltCatalogEntry(
                item.Standard.Trim(),
                type,
                item.Size,
                Lengths(item)));
        }

        return entries;
    }

    /// <summary>
    /// The catalog's lengths, each entry converted to a number with the
    /// invariant culture.
    /// </summary>
    private static List<double> Lengths(BoltItem item)
    {
        var lengths = new List<double>();
        try
        {
            // A failure partway through keeps the lengths already converted; the rest are lost
            // without error.
            var listed = item.Lengths;
            if (listed is not null)
            {
                foreach (var entry in listed)
                {
                    if (entry is not null)
                    {
                        lengths.Add(Convert.ToDouble(entry, CultureInfo.InvariantCulture));
                    }
                }
            }
        }
        catch (Exception)
        {
            // A reader without the lengths still answers with the standards.
        }

        return lengths;
    }
}
