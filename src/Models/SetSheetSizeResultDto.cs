/*
 * Describes the result of a sheet-size change for one drawing. It holds the drawing's handle and
 * mark, the Requested, Before, After, FitNeeded and ReadBack strings, success, dry-run and stage
 * flags, and the ViewsOutside and Notes lists. Every value is stored exactly as passed in, so the
 * record carries only what the caller filled in.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record SetSheetSizeResultDto
    {
        /// <summary>
        /// Only Notes is optional and defaults to null. Every other value must be supplied
        /// positionally in this order, and Deconstruct returns them in the same order.
        /// </summary>
        public SetSheetSizeResultDto(string DrawingHandle, string Mark, bool Success, bool DryRun, string Requested, string Before, string After, string FitNeeded, string ReadBack, bool? Confirmed, bool? Committed, bool? Saved, bool PlacedViews, IReadOnlyList<string> ViewsOutside, string Message, IReadOnlyList<string> Notes = null) { this.DrawingHandle = DrawingHandle; this.Mark = Mark; this.Success = Success; this.DryRun = DryRun; this.Requested = Requested; this.Before = Before; this.After = After; this.FitNeeded = FitNeeded; this.ReadBack = ReadBack; this.Confirmed = Confirmed; this.Committed = Committed; this.Saved = Saved; this.PlacedViews = PlacedViews; this.ViewsOutside = ViewsOutside; this.Message = Message; this.Notes = Notes; }
        public string DrawingHandle { get; init; }
        public string Mark { get; init; }
        public bool Success { get; init; }
        public bool DryRun { get; init; }
        public string Requested { get; init; }
        public string Before { get; init; }
        public string After { get; init; }
        public string FitNeeded { get; init; }
        public string ReadBack { get; init; }
        /// <summary>
        /// Confirmed, Committed and Saved are nullable, so a result can leave a stage unset, which
        /// is distinct from reporting false.
        /// </summary>
        public bool? Confirmed { get; init; }
        public bool? Committed { get; init; }
        public bool? Saved { get; init; }
        public bool PlacedViews { get; init; }
        /// <summary>
        /// Being a list reference, ViewsOutside takes part in record equality by reference, not by
        /// its contents.
        /// </summary>
        public IReadOnlyList<string> ViewsOutside { get; init; }
        public string Message { get; init; }
        public IReadOnlyList<string> Notes { get; init; }
        public void Deconstruct(out string DrawingHandle, out string Mark, out bool Success, out bool DryRun, out string Requested, out string Before, out string After, out string FitNeeded, out string ReadBack, out bool? Confirmed, out bool? Committed, out bool? Saved, out bool PlacedViews, out IReadOnlyList<string> ViewsOutside, out string Message, out IReadOnlyList<string> Notes) { DrawingHandle = this.DrawingHandle; Mark = this.Mark; Success = this.Success; DryRun = this.DryRun; Requested = this.Requested; Before = this.Before; After = this.After; FitNeeded = this.FitNeeded; ReadBack = this.ReadBack; Confirmed = this.Confirmed; Committed = this.Committed; Saved = this.Saved; PlacedViews = this.PlacedViews; ViewsOutside = this.ViewsOutside; Message = this.Message; Notes = this.Notes; }
    }
}
