using System.Collections.Generic;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Models
{
    // ---------------------------------------------------------------------
    // DTOs for the connection-learning rule engine: expose aggregated rules
    // + profile suggestions so an agent can generate rule XML itself.
    // ---------------------------------------------------------------------

    /// <summary>One learned suggestion for a part pair: either the specific pair
    /// <paramref name="Match"/>, or the catch-all <c>Rest</c> class.</summary>
    public sealed record LearnedConnectionSuggestionDto(
        string Match,
        string PrimaryProfile,
        string SecondaryProfile,
        IReadOnlyList<SuggestedRuleDto> Rules)
    {
        /// <summary>The reversed orientation's rules (primary/secondary swapped);
        /// omitted from JSON when null.</summary>
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<SuggestedRuleDto> ReversedRules { get; init; }
    }

    /// <summary>
    /// One learned rule for a role/profile pair, with the components seen on its joints;
    /// WithoutComponent counts joints that had no component attached, so it can be compared against
    /// Joints.
    /// </summary>
    public sealed record SuggestedRuleDto(
        string PrimaryRole,
        string PrimaryProfile,
        string SecondaryRole,
        string SecondaryProfile,
        double Distance,
        int Joints,
        int WithoutComponent,
        IReadOnlyList<SuggestedComponentDto> Components);

    /// <summary>
    /// A component seen in the learned joints, identified by both Name and Number; ExampleIds point
    /// back to model objects showing it, and PlateThickness stays null when no value was found.
    /// </summary>
    public sealed record SuggestedComponentDto(
        string Name,
        int Number,
        int Count,
        IReadOnlyList<int> ExampleIds,
        double? PlateThickness,
        string Bolts,
        IReadOnlyList<SharedAttribute> TypicalSettings);

    /// <summary>One profile suggestion for a beam.</summary>
    public sealed record ProfileSuggestionDto(
        string Role,
        double SpanMm,
        string Family,
        IReadOnlyList<ProfileCandidateDto> Candidates,
        double? DepthFromRatioMm);
}
