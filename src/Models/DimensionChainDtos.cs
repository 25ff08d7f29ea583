/*
 * Immutable records that carry dimension chains in and analysed results out: an input chain of
 * values with an optional name, total and bolt-line count, and a drawing-level result that groups
 * chain results, callouts, questions and a message.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    public sealed record DimensionChainInputDto(
        IReadOnlyList<double> Values,
        string Name = null,
        double? Total = null,
        int? BoltLines = null)
    {
        /// <summary>
        /// System.Text.Json collects any JSON property matching no member here during
        /// deserialization, so extra input keys are kept.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }

    public sealed record DimensionChainResultDto(
        string Name,
        IReadOnlyList<double> Values,
        IReadOnlyList<double> Positions,
        double Sum,
        string TotalCheck,
        bool Symmetric,
        IReadOnlyList<string> Matches,
        IReadOnlyList<double> BoltLines,
        IReadOnlyList<string> Notes);

    public sealed record CalloutResultDto(
        string Text,
        IReadOnlyList<double> Numbers,
        string Reading,
        IReadOnlyList<string> Matches);

    /// <summary>
    /// Nests the chain and callout records, so one serialized response holds every part.
    /// </summary>
    public sealed record DrawingDimensionsResultDto(
        IReadOnlyList<string> References,
        IReadOnlyList<DimensionChainResultDto> Chains,
        IReadOnlyList<CalloutResultDto> Callouts,
        IReadOnlyList<string> Questions,
        string Message);
}
