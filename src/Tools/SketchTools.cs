/*
 * Returns a PNG sketch of model parts together with a JSON legend. Inside OutputToolRunner,
 * SketchValidation first turns every argument into a SketchRequest. The geometry is then read
 * through TeklaModelService.Execute, and the scene is rendered and summarized. Render redraws an
 * oversized image at smaller widths up to three times and caps the legend at 150 items. The
 * finished PNG and result DTO go to ToolImages.Png together with the client features and the
 * sketch store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;
using Model = Tekla.Structures.Model.Model;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// One tool, obdedor_sketch, returns a schematic drawing (plan, elevation or section) or an iso of model
    /// parts as a PNG, together with a JSON legend of what was drawn.
    /// </summary>
    [McpServerToolType]
    public sealed class SketchTools
    {
        /// <summary>
        /// _features and _sketches are only passed through to ToolImages.Png; _modelService
        /// supplies model access for the geometry read.
        /// </summary>
        private readonly TeklaModelService _modelService;
        private readonly ClientFeatures _features;
        private readonly SketchStore _sketches;
        private readonly ILogger<SketchTools> _logger;

        public SketchTools(TeklaModelService modelService, ClientFeatures features, SketchStore sketches,
            ILogger<SketchTools> logger)
        {
            _modelService = modelService;
            _features = features;
            _sketches = sketches;
            _logger = logger;
        }

        [ToolSearchTerms("show me a picture of the model, draw a sketch, what does it look like, plan view image, " +
            "elevation drawing of the frame, section through the beam as an image, 3d picture of the selected parts, " +
            "look at the connection, see the parts, visualise the geometry, draw grid A to C, sketch around this part, " +
            "image of what was built, check the layout visually")]
        [McpServerTool(Name = "obdedor_sketch", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description(
            "Returns a PICTURE (PNG) of part of the model, drawn like an engineer's sketch, plus a JSON legend: use it to SEE what is there " +
            "instead of rebuilding geometry from coordinates. " +
            "view: 'plan' (looking down; with level, cut 1000 mm above it), 'elevation' (along a vertical grid line, gridLine + lookFrom; " +
            "depthFront/depthBehind either side, default 1000), 'section' (through a point with a normal toward the viewer; frame 'all' draws " +
            "everything) or 'iso' (default). " +
            "Parts: guids (assemblies and components count as their parts), the Tekla selection when omitted, gridBox {from, to, levels?} or around + radius " +
            "(mm, default 1500). Up to 500 parts; more is refused, never cut. The legend lists every drawn object with its GUID, how it was drawn and its " +
            "label's pixel position, the scale (1:N at 96 dpi), the view frame in global mm and what was left out and why. Read-only. Details: tekla://knowledge/structure-tools.")]
        public ModelContextProtocol.Protocol.CallToolResult Sketch(
            [Description("GUIDs or IDs (max 500). Omit to use the current Tekla selection; an empty list is refused. Assemblies and components count as their parts.")]
            IReadOnlyList<string> guids = null,
            [Description("Instead of guids: the parts in a box between two grid intersections, {from: \"A/1\", to: \"C/3\", levels?: {from, to}} " +
                "(a level label or Z), or {min, max} in global mm. from/to also take \"B+3000/3\" and \"x 83000, y 31000\".")]
            LearnGridBoxDto gridBox = null,
            [Description("Instead of guids: a part GUID or ID; the sketch shows every part within radius of it.")]
            string around = null,
            [Description("With around: mm around the part's box. Default 1500.")] double? radius = null,
            [Description("plan | elevation | section | iso (default).")] string view = "iso",
            [Description("plan only: a grid level label (\"+4000\") or an absolute Z in mm. The cut plane is 1000 mm above it. Omitted: a plain top view, nothing cut.")]
            string level = null,
            [Description("elevation only: a vertical grid line label; the view plane runs along it. Omitted: an elevation of the parts from lookFrom.")]
            string gridLine = null,
            [Description("elevation only: \"+x\" | \"-x\" | \"+y\" | \"-y\", the side the view is seen from. " +
                "Default: the grid plane's own normal (-y without a grid line).")]
            string lookFrom = null,
            [Description("section only (required): the point the cut plane passes through, in any location form (coordinates, grid reference, member frame).")]
            LocationDto through = null,
            [Description("section only (required): {x, y, z}, the cut plane's normal pointing TOWARD the viewer.")]
            VectorDto normal = null,
            [Description("elevation only: mm in front of the view plane that is still drawn. Default 1000 with a grid line, unlimited without.")]
            double? depthFront = null,
            [Description("plan, elevation, section: mm behind the view (cut) plane that is drawn. " +
                "Defaults: plan 2500 below the cut, elevation 1000, section 3000.")]
            double? depthBehind = null,
            [Description("section only: \"cut\" (default) frames the picture on the parts the plane cuts plus max(300 mm, 0.75 x their section's larger side); " +
                "parts, bolts, welds and grid lines beyond are clipped at that frame and objects wholly outside it are listed in legend.omitted. " +
                "\"all\" frames on everything drawn (a small cut member can then be tiny).")]
            string frame = null,
            [Description("What to draw: {labels: mark|profile|name|none (default mark: the part mark and profile, the profile while unnumbered), " +
                "grids, levels, bolts, welds, hiddenLines (default true; false for iso)}.")]
            SketchShowDto show = null,
            [Description("Image width in pixels, 300-1600. Default 1200.")] int widthPx = 1200)
        {
            // Validation, read and render run in this order inside the runner, because rendering
            // needs the scene and view the read produced from the validated request.
            var captured = OutputToolRunner.Run(_logger, "obdedor_sketch", () =>
            {
                var request = SketchValidation.Validate(guids, gridBox, around, radius, view, level, gridLine, lookFrom,
                    through, normal, depthFront, depthBehind, show, widthPx, frame);
                var read = ExecuteRead(request);
                return Render(request, read);
            });

            // The caption is built from the result's view and part count, and the full result DTO
            // travels with the image.
            return ToolImages.Png(captured.Png, $"Sketch: {captured.Result.View}, {captured.Result.Parts} part(s)",
                    captured.Result, _features, _sketches, "obdedor_sketch");
        }

        /// <summary>
        /// This attribute stops the runtime from inlining ExecuteRead into its caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SketchRead ExecuteRead(SketchRequest request)
        {
            // The geometry reader gets the model from the model service's Execute callback, under
            // the tool's name.
            return _modelService.Execute<SketchRead>("obdedor_sketch", model => SketchGeometryReader.Read(model, request, _logger));
        }

        private SketchOutcome Render(SketchRequest request, SketchRead read)
        {
            // options is the request's own object, and the loop below sets WidthPx on it, so after
            // a redraw the request carries the final width.
            var options = request.Options;
            var image = SketchRenderer.Render(read.Scene, read.View, options);
            // Copied into a new list so the redraw warnings added below do not change
            // read.Warnings.
            var warnings = new List<string>(read.Warnings);

            // A huge image is valid but costs a lot of context: up to three redraws at a smaller width, each one said.
            var width = options.WidthPx;
            // 409600 bytes is 400 × 1024, the 400 KB named in the warning. Each pass uses 75% of
            // the previous width with a floor of 300 px. Example: 1200 becomes 900, then 675, then
            // 506, stopping early as soon as the PNG is small enough. A width already at 300 is
            // drawn again at 300.
            for (var attempt = 0; attempt < 3 && image.Png.Length > 409600; attempt++)
            {
                width = Math.Max(300, (int)(width * 0.75));
                options.WidthPx = width;
                image = SketchRenderer.Render(read.Scene, read.View, options);
                warnings.Add($"The image was over {400} KB and was drawn again {width} px wide.");
            }

            var legend = image.Legend;
            // These counts are taken before SketchLegendCap trims the items, so they cover every
            // drawn object. drawn leaves out bolt groups and welds so it can be compared with
            // read.Parts. Example: 40 drawn of 42 read gives "40 of 42 part(s) drawn".
            var cut = legend.Items.Count(i => i.DrawnAs == "cut");
            var hidden = legend.Items.Count(i => i.DrawnAs is "hidden" or "partly hidden");
            var drawn = legend.Items.Count(i => i.Kind is not ("bolt group" or "weld"));
            var drawnPhrase = drawn < read.Parts ? $"{drawn} of {read.Parts} part(s) drawn" : $"{read.Parts} part(s)";
            // A warning that nothing was selected is moved to the front of the summary text, while
            // it also stays in the warnings list.
            var notSelected = warnings.FirstOrDefault(w => w.StartsWith("Nothing selected: the whole model", StringComparison.Ordinal));
            // Apply returns how many items it removed, so the items left plus capped give the
            // total count of drawn objects used in the message.
            var omitted = legend.Omitted.Count;
            var capped = SketchLegendCap.Apply(legend, 150);
            var text = (notSelected == null ? string.Empty : notSelected + " ") +
                $"{read.View.Description}: {drawnPhrase}, {read.BoltGroups} bolt group(s), {read.Welds} weld(s) at 1:{legend.ScaleOneTo} " +
                $"({legend.WidthPx} x {legend.HeightPx} px)." +
                (cut > 0 ? $" {cut} part(s) are cut by the view plane (hatched)." : string.Empty) +
                (hidden > 0 ? $" {hidden} object(s) are wholly or partly hidden behind others (dashed)." : string.Empty) +
                (omitted > 0 ? $" {omitted} object(s) left out (see legend.omitted)." : string.Empty) +
                " Each legend item gives the object's GUID and where its label is in the image (pixels from the top-left)." +
                (capped > 0
                    ? $" The legend lists {legend.Items.Count} of {legend.Items.Count + capped} drawn objects (labelled ones first); " +
                      "legend.itemCounts counts all of them by kind and profile. A smaller scope (around, gridBox, guids) lists each one."
                    : string.Empty);
            // Logs the final size after any redraws, together with the render time the legend
            // reports.
            _logger.LogInformation(
                "obdedor_sketch: {View} rendered {W}x{H} px, {Bytes} bytes in {Ms} ms.",
                request.Kind, legend.WidthPx, legend.HeightPx, image.Png.Length, legend.RenderMs);

            // Always built with success true; the same warnings list goes into the DTO and into
            // the outcome.
            return new SketchOutcome(image.Png,
                new SketchResultDto(true, text, request.Kind, request.Scope, read.Parts, read.BoltGroups, read.Welds, read.ReadMs, legend, warnings),
                warnings);
        }

        /// <summary>
        /// Carries the PNG bytes and the result DTO out of the runner callback to the Sketch
        /// method, which sends them to ToolImages.Png.
        /// </summary>
        private sealed class SketchOutcome
        {
            public SketchOutcome(byte[] png, SketchResultDto result, List<string> warnings)
            {
                Png = png;
                Result = result;
                Warnings = warnings;
            }

            public byte[] Png { get; }
            public SketchResultDto Result { get; }
            public List<string> Warnings { get; }
        }
    }

}
