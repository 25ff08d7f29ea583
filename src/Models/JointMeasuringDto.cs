using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Progress record of a chunked joint-measuring pass for one profile pair.
    /// Measured/Total are the pair's running joint counts. MeasuredThisCall and
    /// SecondsThisCall cover only the current call. Calls is how many calls have
    /// run so far, and CallsLeft is null while no estimate is known. Kept tells
    /// whether this call's work for the pair was kept.
    ///
    /// JointsSoFar, ReadMembersSeconds and the Guids counters are optional
    /// diagnostics. They are left out of the JSON when they are null.
    /// </summary>
    public sealed record JointMeasuringDto(int Measured, int Total, bool Complete,
        int MeasuredThisCall, double SecondsThisCall, int Calls, int? CallsLeft, bool Kept,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? JointsSoFar = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? ReadMembersSeconds = null)
    {
        /// <summary>
        /// Declared in the record body rather than the positional list, so they are set with an
        /// object initializer. With WhenWritingNull, a counter left unset is omitted from the JSON
        /// rather than written as null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? GuidsResolved { get; init; }

        /// <summary>
        /// Pairs with GuidsResolved. Either may be null independently, so readers cannot assume
        /// both appear together.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? GuidsTotal { get; init; }

        /// <summary>
        /// Covers only the current call, like MeasuredThisCall, while GuidsTotal spans the whole
        /// pass.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? GuidsThisCall { get; init; }
    }
}
