/*
 * Exposes one MCP tool that writes public properties of existing model objects by path. Inside
 * ConfirmQuestion.Run and then OutputToolRunner.Run, it derives a write mode from dryRun, trial
 * and commit. It validates the changes against that mode and confirm. Then it runs every request
 * in one modelService.Execute call through ObjectPropertyWriteOperations.Run. The mode has to
 * exist before validation, because validation takes it as input.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using ModelContextProtocol.Server;

namespace TeklaMcpServer.Tools;

[McpServerToolType]
public sealed class ObjectPropertyWriteTools
{
    private TeklaModelService modelService;

    /// <summary>
    /// Only passed to ConfirmQuestion.Run. This class never reads it itself.
    /// </summary>
    private UserQuestions questions;

    private ILogger<ObjectPropertyWriteTools> logger;

    public ObjectPropertyWriteTools(TeklaModelService modelService, UserQuestions questions, ILogger<ObjectPropertyWriteTools> logger)
    {
        this.modelService = modelService;
        this.questions = questions;
        this.logger = logger;
    }

    [ToolSearchTerms("set a property of a part, change a property no tool covers, generic property write, set Position.Depth, set hole type, try a property change and undo it, what does this property do, trial write, set StartPointOffset, change an enum property")]
    [McpServerTool(Name = "obdedor_set_object_properties", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
    [Description("Sets PUBLIC PROPERTIES of existing objects by path (a generic write), for what no typed tool covers (use obdedor_modify_parts, obdedor_modify_bolt_groups, obdedor_modify_welds first). changes: [{guid, set: {\"<path>\": <value>}}], e.g. {\"Position.Depth\": \"FRONT\", \"StartPointOffset.Dx\": 20, \"HoleType\": \"HOLE_TYPE_OVERSIZED\"}. Objects: parts, bolt groups, welds, fittings, cut planes (components: obdedor_modify_component; an assembly's numbering: obdedor_modify_parts). A path is 1-4 property names; the last must have a public setter and be a string, bool, int, double, enum (by NAME) or Point {x, y, z} in GLOBAL mm. Contour points, BoltPositions and UDAs are refused with the right tool. One problem refuses the whole call. dryRun (default) lists each path's current and requested value. trial=true is the SAFE way to learn what Tekla does with a property: it writes, reads back, then RESTORES the whole object; any member still different (sideEffects) is a loud failure. Every write lists the OTHER members it changed (alsoChanged). dryRun=false keeps the change; a read-back mismatch fails the row but the change STAYS. 1-50 objects; a real run on more than 5 objects needs confirm=true. Details: tekla://knowledge/api-tools.")]
    public ObjectPropertyWriteResultDto SetObjectProperties([Description("1-50 objects: {guid: GUID or ID, set: {\"<property path>\": <value>, ...} (1-20 paths)}. A value is a string, number, true/false or {x, y, z}; null is refused. Unknown keys and a repeated guid or path are refused.")] IReadOnlyList<ObjectPropertyChangeDto> changes, [Description("Plan only: report each path's current and requested value; nothing is written. Default TRUE, except with trial=true (then false). Pass false to write and keep.")] bool? dryRun = null, [Description("Write, read back from a fresh select, then restore the whole object (other members the write changed too) and compare it with a snapshot from before the write; anything still different fails loudly (sideEffects). The safe way to learn what an unfamiliar property does. Refused with commit=true.")] bool trial = false, [Description("Required for a real run (dryRun=false, no trial) on more than 5 objects.")] bool confirm = false, [Description("Commit at the end (one undo step). Never with trial.")] bool commit = false, [Description("Commit message (with commit=true).")] string? commitMessage = null)
    {
        return ConfirmQuestion.Run(this.questions, this.logger, "obdedor_set_object_properties", delegate
        {
            return OutputToolRunner.Run(this.logger, "obdedor_set_object_properties", delegate
            {
                // dryRun is passed as given, null included, so the null default is resolved in
                // Mode together with trial and commit. The resulting mode then steers both
                // validation and execution.
                TeklaMcpServer.Services.PropertyWriteMode mode = TeklaMcpServer.Services.ObjectPropertyWriteValidation.Mode(dryRun, trial, commit);
                // Validation sees confirm here, so an unconfirmed run is refused before any object
                // is read or written.
                List<TeklaMcpServer.Services.ObjectPropertyWriteRequest> requests = TeklaMcpServer.Services.ObjectPropertyWriteValidation.Validate(changes, mode, confirm);
                // A null commitMessage becomes "MCP: set object properties". The message is passed
                // even when commit is false.
                return Execute(requests, mode, commit, commitMessage ?? "MCP: set object properties");
            });
        });
    }

    /// <summary>
    /// Sends the validated requests, the mode and the commit settings to
    /// ObjectPropertyWriteOperations.Run inside a single modelService.Execute call and returns its
    /// result DTO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ObjectPropertyWriteResultDto Execute(List<TeklaMcpServer.Services.ObjectPropertyWriteRequest> requests, TeklaMcpServer.Services.PropertyWriteMode mode, bool commit, string commitMessage)
    {
        return this.modelService.Execute("obdedor_set_object_properties", (Tekla.Structures.Model.Model model) => TeklaMcpServer.Services.ObjectPropertyWriteOperations.Run(model, requests, mode, commit, commitMessage, this.logger));
    }
}
