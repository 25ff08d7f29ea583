using System;
using System.Collections.Generic;
using Tekla.Structures.Catalogs;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Reads the open model's component catalog through Tekla's catalog handler.
    /// </summary>
    internal static class ModelComponentCatalogReader
    {
        /// <summary>
        /// Read-only: GetComponentItems() reads the catalog of the open model; it never writes.
        /// Missing names are returned as empty strings.
        /// </summary>
        public static IReadOnlyList<ModelCatalogEntry> Read()
        {
            var entries = new List<ModelCatalogEntry>();
            // Each call creates a new handler and walks the whole catalog. The caller caches the
            // list, so this runs once per cache miss.
            var items = new CatalogHandler().GetComponentItems();
            while (items.MoveNext())
            {
                var item = items.Current;
                if (item != null)
                    entries.Add(new ModelCatalogEntry(item.Name ?? string.Empty, item.UIName ?? string.Empty,
                        item.Number, item.Type.ToString()));
            }
            return entries;
        }
    }
}
