using System.Collections.Generic;
using System.Text.Json;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of <c>design_profile</c>. Action-specific facts are populated
    /// per <see cref="Action"/>; callers <strong>must</strong> inspect
    /// <see cref="Success"/> first and only then pull the payload they
    /// actually asked for.
    /// </summary>
    /// <remarks>
    /// <para><b>Actions and payload:</b></para>
    /// <list type="bullet">
    ///   <item><description>
    ///   <c>read</c> — payload: <see cref="Profile"/> (parsed JSON document),
    ///   <see cref="SectionsOmitted"/> (which of the known top-level sections
    ///   are absent), <see cref="Library"/> (only when the
    ///   <c>include_library</c> flag was set).
    ///   </description></item>
    ///   <item><description>
    ///   <c>read_model</c> — payload: <see cref="ModelProfile"/>
    ///   (<see cref="ModelProfileInfoDto"/>); no family profile is read.
    ///   </description></item>
    ///   <item><description>
    ///   <c>suggest_connection</c> — payload: <see cref="Connection"/>
    ///   (<see cref="LearnedConnectionSuggestionDto"/>); no auto-pick of
    ///   winner, no geometry mutation.
    ///   </description></item>
    ///   <item><description>
    ///   <c>suggest_profiles</c> — payload: <see cref="ProfileSuggestion"/>
    ///   (<see cref="ProfileSuggestionDto"/>); recommendation only.
    ///   </description></item>
    ///   <item><description>
    ///   <c>suggest_bolts</c> — payload: <see cref="Bolts"/>
    ///   (<see cref="BoltSuggestionDto"/>); recommendation only.
    ///   </description></item>
    ///   <item><description>
    ///   <c>suggest_joint</c> — payload: <see cref="Joint"/>
    ///   (<see cref="JointSuggestionDto"/>) carrying both the connection
    ///   and bolt grades in one call. Recommendation only.
    ///   </description></item>
    ///   <item><description>
    ///   <c>consistency_audit</c> — payload: <see cref="Findings"/>,
    ///   <see cref="FindingCounts"/>.
    ///   </description></item>
    ///   <item><description>
    ///   <c>diff</c> — optional <c>against</c> path; payload:
    ///   <see cref="Differences"/> (recursive JSON-shaped delta).
    ///   </description></item>
    ///   <item><description>
    ///   <c>batch</c> — resolves each entry in <c>components[]</c>
    ///   through connection/bolt/library/profile intelligence; payload
    ///   <see cref="Notes"/> carries one row per component in request
    ///   order. Per-component misses surface inline rather than failing
    ///   the batch.
    ///   </description></item>
    ///   <item><description>
    ///   <c>complete_recipe</c> — per-family default-filling
    ///   walker. Accepts either inline <c>recipe_json</c> (emits
    ///   the completed recipe) or a <c>family_path</c> (writes
    ///   <see cref="WrittenFile"/> atomically when <c>write=true</c>).
    ///   Adds declared bolt group (and washer plate) or welded plate
    ///   from <c>connection.typical_*</c> when declared is null;
    ///   top-level <c>bolt_group_center</c> is byte-identically
    ///   preserved.
    ///   </description></item>
    ///   <item><description>
    ///   <c>round_trip</c> — loads the named family, builds the
    ///   <c>BuildRecipeJson</c> shape from its declared geometry,
    ///   pipes through <c>complete_recipe</c>, and diffs against
    ///   <c>learned-families/&lt;slug&gt;.json</c> (when present)
    ///   via <c>SemanticDiffer</c>. <c>write=true</c> additionally
    ///   overwrites the family in place atomically.
    ///   </description></item>
    ///   <item><description>
    ///   <c>suggest_assembly</c> — attaches assembly/nut-bolt grade
    ///   suggestions as parent-only sibling block; existing bolt semantics
    ///   unchanged; no family auto-apply.
    ///   </description></item>
    /// </list>
    /// <para><b>Semantics:</b></para>
    /// <para>
    /// <see cref="Source"/> is the resolved file path (typically
    /// <c>Model.Path/detailer-profile.json</c>); empty when the file is
    /// missing or could not be opened.
    /// </para>
    /// <para>
    /// <see cref="SectionsOmitted"/> uses the fixed set
    /// <c>material, component_libraries, bolt_grades, corrosion_scheme,
    /// default_dimensions, connection_types, learned_at</c>; when
    /// <c>learned_at</c> is among the omitted, a re-Discover run is
    /// indicated.
    /// </para>
    /// <para>
    /// <see cref="Library"/> mirrors
    /// <c>detailer-library.json::components[]</c>; legacy
    /// detailer-library.json::parts[] entries appear in the same array
    /// with a <see cref="LibraryEntry.Kind"/> of <c>"part"</c>.
    /// </para>
    /// </remarks>
    public sealed record DesignProfileResultDto(
        bool Success,
        string Action,
        string Message,
        string Source = null,
        string Model = null,
        string LearnedUtc = null,
        System.Text.Json.JsonElement? Profile = null,
        IReadOnlyList<string> SectionsOmitted = null,
        IReadOnlyList<LibraryEntry> Library = null,
        ModelProfileInfoDto ModelProfile = null,
        LearnedConnectionSuggestionDto Connection = null,
        ProfileSuggestionDto ProfileSuggestion = null,
        BoltSuggestionDto Bolts = null,
        IReadOnlyList<ConsistencyFinding> Findings = null,
        IReadOnlyDictionary<string, int> FindingCounts = null,
        IReadOnlyList<ProfileDifferenceDto> Differences = null,
        IReadOnlyList<string> Notes = null,
        IReadOnlyList<string> LibraryParts = null,
        string WrittenFile = null,
        JointSuggestionDto Joint = null,
        AssemblySuggestionDto AssemblySuggestion = null);

    /// <summary>
    /// Public-safe summary of <c>&lt;Model.Path&gt;/detailer-model.json</c>.
    /// Never exposes arbitrary part GUIDs or per-section payloads — those
    /// stay inside the persisted file. <see cref="PartsScanned"/> is null
    /// when <see cref="Scope"/> is <c>"assemblies_and_shop_members"</c>
    /// because the per-assembly partials count recursively and may
    /// double-count parts shared across assemblies.
    /// </summary>
    public sealed record ModelProfileInfoDto(
        string Model,
        string Path,
        bool Exists,
        string LearnedUtc,
        int? PartsScanned,
        string Scope,
        IReadOnlyList<string> Summary);
}
