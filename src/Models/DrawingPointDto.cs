/*
 * Holds one drawing point: nullable X and Y, a Space string that chooses sheet or view
 * coordinates, and a view id, plus any JSON keys that match no member.
 */
namespace TeklaMcpServer.Models
{
    public sealed record DrawingPointDto
    {
        public DrawingPointDto(double? X = default, double? Y = default, string Space = default, int? ViewId = default) { this.X = X; this.Y = Y; this.Space = Space; this.ViewId = ViewId; }
        [System.ComponentModel.Description("X, mm.")]
        public double? X { get; init; }
        [System.ComponentModel.Description("Y, mm.")]
        public double? Y { get; init; }
        [System.ComponentModel.Description("Required: sheet (paper mm) or view (model mm in view viewId).")]
        public string Space { get; init; }
        [System.ComponentModel.Description("View id, required for view, refused for sheet.")]
        public int? ViewId { get; init; }
        /// <summary>
        /// System.Text.Json stores any incoming property that matches no member here instead of
        /// discarding it.
        /// </summary>
        [System.Text.Json.Serialization.JsonExtensionData]
        public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement> UnknownKeys { get; init; }
        /// <summary>
        /// Returns only the four point values; UnknownKeys is left out.
        /// </summary>
        public void Deconstruct(out double? X, out double? Y, out string Space, out int? ViewId) { X = this.X; Y = this.Y; Space = this.Space; ViewId = this.ViewId; }
    }
}
