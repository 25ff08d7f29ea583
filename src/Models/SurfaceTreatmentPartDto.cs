using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// El registro de tratamiento de superficies de una pieza: GUID, el resultado
    /// y las superficies que se han hecho.
    /// OBDEDOR 1.17.0.
    /// </summary>
    public sealed record SurfaceTreatmentPartDto(string PartGuid, int? PartId, bool Success,
        string Message, string Profile, double? Thickness, IReadOnlyList<SurfaceTreatmentMadeDto> Treatments)
    {
        /// <summary>
        /// This redeclares the positional PartId so the JsonIgnore attribute can apply; a plain
        /// positional property would always be serialized, even as null. Profile and Thickness
        /// follow the same pattern. Success, Message and Treatments are not redeclared, so they are
        /// always written.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? PartId { get; init; } = PartId;

        /// <summary>
        /// Perfil de la pieza.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Profile { get; init; } = Profile;

        /// <summary>
        /// Espesor (mm) del perfil.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Thickness { get; init; } = Thickness;

        /// <summary>
        /// Superficies ya existentes (no duplicadas).
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? SkippedExisting { get; init; }
    }
}
