using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Shared result shaping for the connection builders: when a sketch is requested, the planned
    /// joint is rendered and attached as an image together with a short summary; if drawing fails,
    /// the plain result is returned with a warning instead.
    /// </summary>
    internal static class ConnectionSketchResults
    {
        /// <summary>
        /// Error text for a sketch requested on a real build; Build itself never returns it.
        /// </summary>
        public const string RealRunRefusal =
            "sketch=true is a dry-run picture of the planned joint: use it with dryRun=true (nothing is built then).";

        public static CallToolResult Build<T>(
            T result,
            PlannedConnectionGeometry geometry,
            ConnectionSketchInput input,
            Func<T, string, SketchLegend, T> withSketch,
            Func<T, string, T> withWarning,
            string toolName,
            ClientFeatures features = null,
            SketchStore sketches = null,
            Microsoft.Extensions.Logging.ILogger logger = null)
            where T : class
        {
            // Either value missing means no sketch was asked for, so the result passes through
            // untouched and neither callback is ever invoked.
            if (input == null || geometry == null)        // sketch not requested: the ordinary result
            {
                return SketchResults.Json(result);
            }

            // Rendering, the layout lookup and the image wrapping all sit inside this try, so any
            // failure in them falls back to the plain plan rather than failing the tool call.
            try
            {
                // 1400 is passed straight to Render as a sizing argument; the legend reports the
                // width, height and scale actually used, and the summary reads them from there.
                SketchImage image = ConnectionSketch.Render(geometry, input, 1400);
                string summary = $"Sketch: {image.Legend.WidthPx} x {image.Legend.HeightPx} px at 1:{image.Legend.ScaleOneTo}; three views of the " +
                                 $"PLANNED joint (nothing is built), {Dimensioned(ConnectionSketch.LayoutOf(geometry, input))}.";
                return ToolImages.Png(image.Png, input.Caption, withSketch(result, summary, image.Legend), features, sketches, toolName);
            }
            catch (Exception e)
            {
                logger?.LogWarning(e, "{Tool}: the sketch could not be drawn.", toolName);
                // The exception message is carried to the caller so the reason is visible in the
                // reply, not only in the log.
                string warning = $"WARNING: the sketch could not be drawn ({e.Message}); the plan above is unaffected.";
                // withWarning receives the original result, so nothing from the failed sketch
                // attempt leaks into the reply.
                return SketchResults.Json(withWarning(result, warning));
            }
        }

        // what the three views dimension, per connection - so a chat model reading the summary knows
        // the picture carries over-all dimensions without having to parse the legend itself
        private static string Dimensioned(string layout)
        {
            switch (layout)
            {
                case "finPlate":
                    return "bolt rows and lines dimensioned in section B-B (the fin plate seen square on)";
                case "basePlate":
                    return "the anchor rod pattern dimensioned in section A-A (above the plate) and the rod projection and length in the elevation";
                case "capPlate":
                    return "the bolt pattern dimensioned in section A-A (below the plate, looking up, the column cut) and the plate and bolt reach in the elevation";
                case "splice":
                    return "the web and flange plate bolt patterns dimensioned from the gap centre in the web and flange views";
                case "gusset":
                    return "the gusset outline dimensioned in its own plane";
                case "hollowSplice":
                    return "the bolt pattern dimensioned from the end plate edges and the member axis in section A-A (looking at the second member's end plate)";
                // Any layout name not listed here, including null, gets the section A-A bolt row
                // wording.
                default:
                    return "bolt rows and gauge dimensioned in section A-A";
            }
        }
    }
}
