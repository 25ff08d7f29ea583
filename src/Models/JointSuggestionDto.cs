using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// #307 — payload for joint.suggest. The user picks two members and
    /// asks "what could / did I do to these?" The recipes found for nearby
    /// joints are returned with their distance to the picked pair.
    /// </summary>
    public sealed record JointSuggestionDto(
        string Match,
        string PrimaryProfile,
        string SecondaryProfile,
        string JointType,
        IReadOnlyList<SuggestedJointRecipeDto> Recipes,
        IReadOnlyList<string> Notes,
        // #434 — Build payload for the pair the user picked directly.
        [property: JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        RebuildTarget Target = null,
        // #160 — recipes grouped by resolved match key.
        [property: JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<SuggestedJointGroupDto> Groups = null);

    /// <summary>
    /// #160 — one grouping for a joint suggestion.
    /// </summary>
    public sealed record SuggestedJointGroupDto(
        JointGroup Group,
        RebuildPlanDto Rebuild,
        // Flip flag for this group as a whole, relative to the picked pair.
        [property: JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        bool Reversed = false);

    /// <summary>
    /// One suggested recipe for a nearby joint, with its distance to the picked pair. Null Rebuild
    /// and ComponentNote are dropped from the JSON, and Reversed is written only when true, so a
    /// plain match serialises without those fields. Build and AlsoBuild have no ignore condition
    /// and are always written, as null when unset.
    /// </summary>
    public sealed record SuggestedJointRecipeDto(
        double Distance,
        JointRecipe Recipe,
        BuildDraftDto Build,
        IReadOnlyList<BuildDraftDto> AlsoBuild,
        [property: JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        RebuildPlanDto Rebuild = null,
        [property: JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        bool Reversed = false,
        [property: JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string ComponentNote = null);
}
