/*
 * Immutable records describe a component type search: scored hits, catalog counts, a message, and
 * optional model catalog matches.
 */
using System.Collections.Generic;
namespace TeklaMcpServer.Models
{
    public sealed record ComponentTypeHitDto(int Number, string Kind, string Name, string Key, string UseWhen, string Inputs, int Fields, IReadOnlyList<string> Tabs, double Score);
    /// <summary>
    /// The last two parameters default to null, so readers must handle missing catalog matches and
    /// a missing note.
    /// </summary>
    public sealed record ComponentTypeSearchResultDto(string Query, IReadOnlyList<ComponentTypeHitDto> Results, int CatalogSize, int Shortlisted, string Message, IReadOnlyList<ModelCatalogMatchDto> ModelCatalogMatches = null, string ModelCatalogNote = null);
    public sealed record ModelCatalogMatchDto(string Name, string UiName, int Number, string Category, string Kind, string TeklaType, bool ExactName, string HowToInsert);
}
