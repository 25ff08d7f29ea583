using System;
using System.Collections.Generic;

#region Insert/Remove component — structured per-item results
//
// Per-candidate detail is carried in typed DTOs; the message fields are
// purely human-facing.
#endregion

namespace TeklaMcpServer.Models;

#region InsertComponentItemResultDto
/// <summary>
/// Per-item record for an insert-component batch.
/// </summary>
public sealed record InsertComponentItemResultDto(
    /// <summary>The Guid the caller asserted as the primary's identifier.</summary>
    string PrimaryGuid,

    /// <summary>True if the component was created for this candidate.</summary>
    bool Success,

    /// <summary>Human-facing one-liner describing the outcome.</summary>
    string Message,

    /// <summary>Per-input resolution for the inserted component.</summary>
    IReadOnlyList<ResolvedInputDto> Inputs,

    /// <summary>GUID of the created component instance. Null on failure.</summary>
    string? ComponentGuid,

    /// <summary>Identifier of the created component. Null on failure.</summary>
    int? ComponentId,

    /// <summary>Status of the created component. Null on failure.</summary>
    string? Status);
#endregion

#region InsertComponentResultDto
/// <summary>
/// Envelope for a batch insert-component call.
/// </summary>
/// <remarks>
/// Per-item detail lives in <see cref="Results"/>.
/// </remarks>
public sealed record InsertComponentResultDto(
    /// <summary>Edit summary captured around the dispatch.</summary>
    EditSummaryDto Summary,

    /// <summary>Kind of the inserted component.</summary>
    string Kind,

    /// <summary>Name of the inserted component.</summary>
    string Name,

    /// <summary>Catalog number of the inserted component.</summary>
    int Number,

    /// <summary>Path to the attributes file of the component, if any.</summary>
    string? AttributesFile,

    /// <summary>Component-level attributes.</summary>
    IReadOnlyList<ComponentAttributeDto> Attributes,

    /// <summary>Per-item results.</summary>
    IReadOnlyList<InsertComponentItemResultDto> Results);
#endregion

#region RemoveComponentItemResultDto
/// <summary>
/// Per-item record for a remove-components batch.
/// </summary>
public sealed record RemoveComponentItemResultDto(
    /// <summary>The Guid of the component this row refers to.</summary>
    string Guid,

    /// <summary>True if the component was removed.</summary>
    bool Success,

    /// <summary>Human-facing one-liner describing the outcome.</summary>
    string Message,

    /// <summary>Kind of the component, if resolved.</summary>
    string? Type,

    /// <summary>Name of the component, if resolved.</summary>
    string? Name,

    /// <summary>Number of the component, if resolved. Nullable so that a
    /// missing value is distinguishable from a valid Number of 0.</summary>
    int? Number,

    /// <summary>Guid of the primary this row was found on, if any.</summary>
    string? FoundOnGuid);
#endregion

#region RemoveComponentsResultDto
/// <summary>
/// Envelope for a batch remove-components call.
/// </summary>
public sealed record RemoveComponentsResultDto(
    /// <summary>Edit summary captured around the dispatch.</summary>
    EditSummaryDto Summary,

    /// <summary>The <c>mode</c> input parameter, echoed back.</summary>
    string Mode,

    /// <summary>Guids that matched no component.</summary>
    IReadOnlyList<string> Unmatched,

    /// <summary>Per-item results.</summary>
    IReadOnlyList<RemoveComponentItemResultDto> Results);
#endregion
