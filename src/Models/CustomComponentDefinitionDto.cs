using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    // "What does this component's definition say to set?" — the per-component write guide:
    // which parameters the component actually exposes, and what the available settings files
    // are. Looked up by name on demand; consult it before setting a component's parameters.
    public sealed record CustomComponentDefinitionDto(
        string Name, bool InCatalog, string UiName, string CatalogType, string Kind,
        int? Version, string AttributeFileExtension, int ExposedParameters, string Exposure,
        IReadOnlyList<ComponentSettingsFileDto> SettingsFiles, string SettingsNote,
        CustomComponentUsageDto Usage, IReadOnlyList<string> Notes);
}
