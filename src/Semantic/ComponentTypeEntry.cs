namespace TeklaMcpServer.Semantic;

using System;
using System.Collections.Generic;

using TeklaMcpServer.Services;

/// <summary>
/// One catalogued joint type, as indexed for connection search.
/// </summary>
/// <param name="Definition">The joint preset itself.</param>
/// <param name="Guide">
/// The annotated entry for it, or <c>null</c> when none is written.
/// </param>
public sealed record ComponentTypeEntry(
    ComponentDefinition Definition,
    ConnectionGuideEntry? Guide)
{
    /// <summary>
    /// The strings embedded for this joint type.
    /// </summary>
    /// <returns>
    /// The preset name, then the guide's joint description, or, without a guide entry, the
    /// name with its tab captions when it has any.
    /// </returns>
    public IReadOnlyList<string> ToEmbeddingFields()
    {
        // The name always comes first, so every entry embeds at least its preset name.
        var fields = new List<string>(3) { Definition.Name };

        if (Guide is not null)
        {
            // A guide entry replaces the tab captions entirely; at most two fields are ever
            // produced.
            fields.Add(Guide.Joint);
        }
        else if (Definition.Tabs.Count > 0)
        {
            // Without a guide entry, the tab captions are what describe the joint.
            fields.Add($"{Definition.Name}: {string.Join(", ", Definition.Tabs)}");
        }

        return fields;
    }
}
