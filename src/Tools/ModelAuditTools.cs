/*
 * Exposes the read-only model audit as an MCP tool and passes each call through three layers.
 * AuditModel runs its work inside OutputToolRunner under the tool name, and there the raw
 * arguments are first turned into a ModelAuditRequest by ModelAuditValidation. ExecuteAudit then
 * hands that request to TeklaModelService.Execute, whose delegate receives the model and calls
 * ModelAuditOperations.Run. The result DTO comes back unchanged through both wrappers. The class
 * keeps no state between calls beyond its two injected services.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    // Pre-flight diagnosis before numbering and drawings: loose parts, bolt
    // groups through one part, welds not touching, duplicates, short members,
    // missing data, member ends on plate edges and numbering. Read-only
    // throughout. A large model finishes across several calls: each one
    // resumes with the same arguments.
    [McpServerToolType]
    public sealed class ModelAuditTools
    {
        /// <summary>
        /// The only route to the Tekla model in this class; every audit goes through its Execute
        /// method rather than touching the model directly.
        /// </summary>
        private readonly TeklaModelService modelService;
        /// <summary>
        /// Shared by both layers: OutputToolRunner receives it in AuditModel, and
        /// ModelAuditOperations.Run receives it in ExecuteAudit.
        /// </summary>
        private readonly ILogger<ModelAuditTools> logger;

        /// <summary>
        /// Both services come from dependency injection and are stored exactly as given, with no
        /// null checks, so a missing registration only shows up when the tool is called.
        /// </summary>
        public ModelAuditTools(TeklaModelService modelService, ILogger<ModelAuditTools> logger)
        {
            this.modelService = modelService;
            this.logger       = logger;
        }

        [ToolSearchTerms("audit the model, model check, check the model before numbering, loose plates, parts not in an assembly, bolts through one part, welds not touching, duplicate parts, parts modelled twice, short members, stub beams, parts with no name or material, model quality check, diagnose model, column standing on plate edges, member end bears on gusset edges, column stops short of base plate, misread section view")]
        [McpServerTool(Name = "obdedor_audit_model", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Audits the model before numbering and drawings (a read-only checklist). Checks (names for checks): looseParts (a plate or short member alone in its assembly with no bolts or welds), boltsThroughOnePart (bolt groups whose bolts pass through fewer than two of their parts, or miss a listed part), weldsNotTouching (welds whose two parts are further apart than weldGapTolerance, or whose part is gone), duplicateParts (same profile, material and position), shortMembers (beams/columns shorter than minMemberLength), missingData (no name, material or class; profile, material or bolt standard not in the catalog), memberEnds (a beam or column end that bears only on the EDGES of plates, with no end/base plate or member under it: usually a section view read literally, the member hidden behind gussets; concrete is left out) and numbering (not up to date, whole model). Scope: guids, the selection when omitted, or wholeModel=true. Bolt groups and welds are found through the parts; a holes-only group in one part is not a finding. Every finding names the objects with ids and GUIDs. Changes nothing, not even the selection. Each call works up to timeBudgetSeconds; a large model takes several calls: while complete=false, call again with the SAME arguments and every check continues where it stopped (each check says checked/of; count is all findings so far, rows only this call's new ones).")]
        public ModelAuditResultDto AuditModel(
            [Description("Parts (or bolt groups / welds) to audit, GUIDs or IDs, max 1000000. Omit to use the current Tekla selection; an empty list is refused.")] IReadOnlyList<string> guids = null,
            [Description("Audit every part in the model (refused above 1,000,000 parts). Not with guids.")] bool wholeModel = false,
            [Description("Run only these checks: looseParts, memberEnds, boltsThroughOnePart, weldsNotTouching, duplicateParts, shortMembers, missingData, numbering. Omit for all.")] IReadOnlyList<string> checks = null,
            [Description("duplicateParts: end points or contour points this close (mm, 0-100) count as the same.")] double duplicateTolerance = 1.0,
            [Description("shortMembers: a beam/column shorter than this (mm) is reported; looseParts: one longer is a standalone member, not a loose part.")] double minMemberLength = 50.0,
            [Description("weldsNotTouching: welded parts further apart than this (mm, 0-100) are reported; smaller gaps are counted as accepted root gaps.")] double weldGapTolerance = 2.0,
            [Description("Rows listed per check over the whole audit (all its calls), 1-1000; count always covers every finding.")] int maxFindingsPerCheck = 200,
            [Description("Seconds this call works, 1-120 (it blocks other tools meanwhile); an audit that needs more continues on the next call with the same arguments.")] int timeBudgetSeconds = 30)
        {
            // Validation sits inside this delegate, so it runs under the same runner call as the
            // audit itself and happens before the model is reached.
            return OutputToolRunner.Run<ModelAuditResultDto>(logger, "obdedor_audit_model", () =>
            {
                // All eight arguments go to Validate in their declared order and come back as one
                // request. The request is rebuilt on every call, so resuming an audit depends on
                // the caller repeating the same arguments; no progress is kept in this class.
                var request = ModelAuditValidation.Validate(guids, wholeModel, checks, duplicateTolerance, minMemberLength, weldGapTolerance, maxFindingsPerCheck, timeBudgetSeconds);
                // Only a validated request reaches the model layer; if Validate throws,
                // ExecuteAudit and the model service are never entered.
                return ExecuteAudit(request);
            });
        }

        /// <summary>
        /// NoInlining ensures the JIT keeps this as a separate method, so it is never merged into
        /// the lambda in AuditModel.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ModelAuditResultDto ExecuteAudit(ModelAuditRequest request)
        {
            // The tool name here matches the one passed to OutputToolRunner and the McpServerTool
            // attribute. Execute supplies the model to the delegate, and Run performs the selected
            // checks with the request's tolerances and limits.
            return modelService.Execute<ModelAuditResultDto>("obdedor_audit_model", model =>
                ModelAuditOperations.Run(model, request, logger));
        }
    }
}
