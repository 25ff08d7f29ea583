/*
 * Describes the outcome of applying a saved connection, covering the members it touched and the
 * library origin it came from. Members marked JsonIgnore WhenWritingNull are left out of
 * System.Text.Json output when null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>Which library scope, owner and revision an applied connection came from.</summary>
    public sealed record ConnectionOriginDto(
        string Scope,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Owner = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OwnerName = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Revision = null);

    /// <summary>
    /// Primary is nullable but is still written as null. AttributeOverrides, Verification and From
    /// are optional trailing parameters that are dropped from the JSON when unset.
    /// </summary>
    public sealed record AppliedConnectionDto(
        bool Success,
        string Name,
        string Tool,
        bool DryRun,
        string LibraryPath,
        AppliedMemberDto? Primary,
        IReadOnlyList<AppliedMemberDto> Secondaries,
        bool FromSelection,
        IReadOnlyList<string> SavedConnections,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ComponentAttributeDto>? AttributeOverrides = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ComponentVerificationDto? Verification = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ConnectionOriginDto? From = null);

    public sealed record AppliedMemberDto(string Guid, int Id, string Profile);
}
