using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Yield del surface_treatment (feat-surface-treatment, OBDEDOR 1.17.0): un
    /// registro por pieza, más las superficies creadas (GUID) y la gestión de lote.
    /// </summary>
    public sealed record SurfaceTreatmentResultDto(EditSummaryDto Summary, string Message,
        IReadOnlyList<SurfaceTreatmentPartDto> Results, IReadOnlyList<SectionFactorDto> Profiles)
    {
        /// <summary>
        /// Perfiles de sección confirmados.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<SectionFactorDto> Profiles { get; init; } = Profiles;
        /// <summary>
        /// Not set by the positional constructor, so it stays null unless an object initializer
        /// assigns it. When it is null, the property is left out of the JSON. A value of 0 is still
        /// written, so callers should leave it null rather than set 0 when there is nothing to
        /// report.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? RowsNotListed { get; init; }

        /// <summary>
        /// GUID de las superficies creadas.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string> CreatedGuids { get; init; }

        /// <summary>
        /// Lote: estado/reintentos de la ejecución (feat-bulk-modify).
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BulkBatchDto Batch { get; init; }
    }
}
