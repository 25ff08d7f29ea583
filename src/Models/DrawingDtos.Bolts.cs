/*
 * Immutable records carry bolt representation results: per-view bolt counts, an overall result
 * that nests a list of those per-view records with totals and flags, and a settings file entry.
 */
using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record DrawingViewBoltsDto(
        string View,
        int Bolts,
        int Changed,
        int AlreadySet,
        int Failed,
        int? ViewId = null,
        string? FirstFailure = null);

    /// <summary>
    /// Views nests the per-view records above, while VerifiedBolts and Committed are optional, so
    /// callers can leave them unset.
    /// </summary>
    public sealed record BoltRepresentationResultDto(
        string DrawingHandle,
        string Mark,
        string Representation,
        bool DryRun,
        bool OnlySelected,
        bool Saved,
        bool Reopened,
        int? VerifiedBolts,
        int TotalBolts,
        int TotalChanged,
        IReadOnlyList<DrawingViewBoltsDto> Views,
        string Message,
        bool Committed = false);

    /// <summary>
    /// Modified is nullable, so an entry can be built without a timestamp.
    /// </summary>
    public sealed record DrawingSettingsFileDto(
        string Name,
        string Extension,
        string Scope,
        string Folder,
        DateTime? Modified);
}
