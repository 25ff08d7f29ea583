/*
 * Reports the outcome of setting drawing properties row by row. It holds one result per row,
 * totals for succeeded, failed and skipped rows, whether the call was a dry run, and an optional
 * message.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record SetDrawingPropertiesResultDto
    {
        /// <summary>
        /// Message defaults to null. The three counts are stored as passed in and are not derived
        /// from Results.
        /// </summary>
        public SetDrawingPropertiesResultDto(IReadOnlyList<DrawingPropertyRowResultDto> Results, int SucceededCount, int FailedCount, int SkippedCount, bool DryRun, string Message = null) { this.Results = Results; this.SucceededCount = SucceededCount; this.FailedCount = FailedCount; this.SkippedCount = SkippedCount; this.DryRun = DryRun; this.Message = Message; }
        public IReadOnlyList<DrawingPropertyRowResultDto> Results { get; init; }
        public int SucceededCount { get; init; }
        public int FailedCount { get; init; }
        public int SkippedCount { get; init; }
        public bool DryRun { get; init; }
        public string Message { get; init; }
        public void Deconstruct(out IReadOnlyList<DrawingPropertyRowResultDto> Results, out int SucceededCount, out int FailedCount, out int SkippedCount, out bool DryRun, out string Message) { Results = this.Results; SucceededCount = this.SucceededCount; FailedCount = this.FailedCount; SkippedCount = this.SkippedCount; DryRun = this.DryRun; Message = this.Message; }
    }
}
