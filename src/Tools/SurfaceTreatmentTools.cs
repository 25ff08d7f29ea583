/*
 * Adds surface treatments to parts as one model-editing tool. The tool method checks the face and
 * treatment settings through SurfaceTreatmentPlanner.Validate. It then resolves the target ids
 * from the given list or the Tekla selection, with a cap of 2000000. After that it runs
 * SurfaceTreatmentOperations.Add through the model service with the dry-run and commit flags and a
 * commit message.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    [McpServerToolType]
    public sealed class SurfaceTreatmentTools
    {
        private readonly TeklaModelService modelService;
        private readonly ILogger<SurfaceTreatmentTools> logger;
        /// <summary>
        /// A constant, so the tool attribute, the runner and the model service all use one name.
        /// </summary>
        public const string ToolName = "obdedor_add_surface_treatment";

        public SurfaceTreatmentTools(TeklaModelService modelService, ILogger<SurfaceTreatmentTools> logger)
        {
            this.modelService = modelService;
            this.logger = logger;
        }

        [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [ToolSearchTerms("fire paint on steel, intumescent coating R60, fire protection paint, surface treatment on part faces, paint the flanges, finish on a face, coating thickness per profile, section factor Am/V, steel finish, fire proofing")]
        [Description("Adds Tekla surface treatments (fire paint, finishes) to parts, one per chosen face. outer = no ends, no hollow insides; flanges, webs: I/H, channel, box; plates: top, bottom, outer, all. profiles[].amV is the section factor (1/m) for the paint supplier; the thickness comes from the engineer or supplier, never this tool. List: obdedor_get_part_cuts; delete: obdedor_delete_objects. A large job is time-boxed: the call stops between objects after about 45 s and batch says how many are done and left; call again with the SAME arguments to continue (each call commits its own part). Over 200 objects, results lists only the failures and a few examples.")]
        public SurfaceTreatmentResultDto AddSurfaceTreatment(
            [Description("outer | all | top | bottom | flanges | webs.")] string faces,
            [Description("mm, for profiles not in thicknessByProfile.")] double? thickness = null,
            [Description("{profile: mm}, e.g. {HEA300: 1.2}.")] JsonElement? thicknessByProfile = null,
            string name = null,
            [Description("STEEL_FINISH, CONCRETE_FINISH, SPECIAL_MIX, TILE_SURFACE.")] string type = null,
            [Description("product_finishes.dat entry, e.g. FP.")] string typeName = null,
            string material = null,
            [Description("WHITE, RED, GREEN, BLUE, CYAN, YELLOW, MAGENTA.")] string color = null,
            [Description("Cut by the part cuts.")] bool cutByFather = true,
            string @class = null,
            [Description("GUIDs or IDs (max 2000000; the call is time-boxed). Omit to use the current Tekla selection; an empty list is refused.")] IReadOnlyList<string> guids = null,
            [Description("Only report what would be created.")] bool dryRun = false,
            [Description("Commit at the end (one undo step).")] bool commit = false,
            [Description("Commit message (with commit=true).")] string commitMessage = null)
        {
            return OutputToolRunner.Run(logger, ToolName, () =>
            {
                // The treatment spec is checked before the targets are resolved, so a bad faces or
                // thickness argument fails before the selection is read.
                var spec = SurfaceTreatmentPlanner.Validate(faces, thickness, thicknessByProfile, name, type, typeName, material, color, cutByFather, @class);
                // A null list means the current Tekla selection; 2000000 is the cap on how many
                // ids one call accepts.
                var resolvedGuids = ModelEditValidation.NormalizeGuidsOrSelection(guids, 2000000);
                // When no commit message is given, a fixed default is used; it is passed even when
                // commit is false.
                return Execute(resolvedGuids, spec, dryRun, commit, commitMessage ?? "MCP: add surface treatment");
            });
        }

        /// <summary>
        /// A separate, non-inlined method that runs SurfaceTreatmentOperations.Add on the model
        /// that modelService.Execute supplies, with the resolved ids, the spec and the flags
        /// unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SurfaceTreatmentResultDto Execute(List<string> guids, SurfaceTreatmentPlanner.Spec spec, bool dryRun, bool commit, string commitMessage)
        {
            return modelService.Execute(ToolName, model =>
                SurfaceTreatmentOperations.Add(model, guids, spec, dryRun, commit, commitMessage, logger));
        }
    }
}
