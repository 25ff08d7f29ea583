using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of an <c>add_to_assembly</c> call: the assembly, the per-member outcomes and the aggregate edit summary.
    /// </summary>
    public sealed record AddToAssemblyResultDto(EditSummaryDto Summary, IReadOnlyList<AssemblyChangeDto> Results, AssemblyDto Assembly)
    {
        /// <summary>Plain-English headline for the call.</summary>
        [System.Text.Json.Serialization.JsonPropertyOrder(-1)]
        public string Message { get; init; }

        /// <summary>
        /// The main-part change applied to the assembly; <see langword="null"/> when none was reported.
        /// </summary>
        public MainPartChangeDto MainPartChange { get; init; }
    }

    /// <summary>One main part of an assembly — a compact, read-only snapshot for the <c>before</c>/<c>after</c> of <see cref="MainPartChangeDto"/>.</summary>
    public sealed record MainPartBriefDto(int Id, string Guid, string Name, string Profile, double? LengthMm);

    /// <summary>
    /// The change applied to an assembly's main part: <paramref name="Before"/> is that part before the modify,
    /// <paramref name="Requested"/> is the shape the caller asked for, and <paramref name="After"/> is the shape after the modify.
    /// <paramref name="ReadBack"/> is the read-back flag (<c>true</c> = match, <c>false</c> = mismatch), and <paramref name="Note"/>
    /// carries any explanation.
    /// </summary>
    public sealed record MainPartChangeDto(
        string AssemblyGuid,
        MainPartBriefDto Before,
        MainPartBriefDto Requested,
        MainPartBriefDto After,
        bool? ReadBack,
        string Note);
}
