/*
 * Answers which fields each Tekla mark kind can display, using only the static MarkFieldCatalog
 * and never a Tekla connection. The optional markKind text picks catalog kinds, each picked kind
 * is paired with its field definitions, and a one-line summary is built from the resulting groups.
 * The work runs inside OutputToolRunner.Run under the tool name, with the injected logger.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    [McpServerToolType]
    public sealed class MarkFieldTools
    {
        private readonly ILogger<MarkFieldTools> _logger;

        public MarkFieldTools(ILogger<MarkFieldTools> logger)
        {
            _logger = logger;
        }

        [ToolSearchTerms("what fields can a mark show, part mark content, bolt mark fields, mark property element type, what can a drawing mark display, connection mark fields, section mark fields")]
        [McpServerTool(
            Name = "obdedor_describe_mark_fields",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Lists the fields a Tekla mark can display, by mark kind (part mark, bolt mark, connection mark, section mark, ...), to understand what a mark on a drawing shows or before obdedor_part_marks action=setContent (part marks only). Each field is a PropertyElementType name (e.g. Profile, Material, AssemblyPosition for a part mark). It lists the POSSIBLE fields only and reads or changes no mark: find marks with obdedor_get_drawing_objects (selected=true for the selection), edit a part mark with obdedor_part_marks action=setContent, plain Text objects with obdedor_drawing_text action=set. Needs no Tekla connection.")]
        public MarkFieldsResultDto DescribeMarkFields(
            [Description("Only mark kinds whose type name or description contains this text (e.g. bolt, section), any case. Omit for every kind.")]
            string? markKind = null)
        {
            return OutputToolRunner.Run(_logger, "obdedor_describe_mark_fields", () =>
            {
                // A null filter keeps every kind; otherwise a kind is kept when its Kind or its
                // Description contains the filter as a substring, ignoring case, so "bolt" matches
                // a kind whose description merely mentions bolts.
                string? filter = ModelEditValidation.OptionalText(markKind);
                // Kinds keep catalog order, and each group's fields are the Definitions whose
                // MarkKind equals the kind name exactly (plain string equality, so
                // case-sensitive), also in catalog order; a kind with no definitions still
                // appears, with an empty list.
                List<MarkFieldGroupDto> groups = MarkFieldCatalog.Kinds
                    .Where(k => filter == null
                        || k.Kind.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                        || k.Description.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(k => new MarkFieldGroupDto(
                        k.Kind,
                        k.Description,
                        MarkFieldCatalog.Definitions
                            .Where(d => d.MarkKind == k.Kind)
                            .Select(d => d.Field)
                            .ToList()))
                    .ToList();

                // With groups, e.g. two kinds holding 5 and 3 fields, the summary reads "2 mark
                // kind(s), 8 field(s) total."; when a filter matched nothing, every known kind
                // name is listed so the caller can retry with a valid one.
                string summary = groups.Count == 0
                    ? filter == null
                        ? "No mark kinds are known."
                        : "No mark kind matched '" + filter + "'. Known kinds: " + string.Join(", ", MarkFieldCatalog.Kinds.Select(k => k.Kind)) + "."
                    : string.Format(
                        "{0} mark kind(s), {1} field(s) total.",
                        groups.Count,
                        groups.Sum(g => g.Fields.Count));
                return new MarkFieldsResultDto(groups, summary);
            });
        }
    }
}
