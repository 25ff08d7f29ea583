/*
 * Exposes two MCP tools over the open model: one reads object properties, the other writes project
 * properties. Both wrap their work in OutputToolRunner.Run and reach the model through
 * TeklaModelService. Reading takes one of two paths. By default it reads general properties with
 * report values, which needs explicit ids capped at MaxObjectProperties. With numbering it reads
 * numbering and phase, where ids may be omitted. The attribute catalog is built lazily under a
 * lock and handed to the service as a lookup delegate. A project write clears ProjectNumberCache
 * unless it is a dry run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Services;
using TeklaMcpServer.Semantic;
using TeklaMcpServer.Services.Sharing;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Tools
{
    /// <summary>Part/object property reads, lean-other surface. Mechanics in PropertyExtOperations;
    /// project info in ProjectInfoOperations.</summary>
    [McpServerToolType]
    public sealed class PropertyTools
    {
        private readonly TeklaModelService _model;
        private readonly AttributeCatalog _attributeCatalog;
        private readonly SemanticConfigSnapshot _semanticConfig;
        private readonly ILogger<PropertyTools> _logger;
        /// <summary>
        /// Serialises the lazy load of _attributes, so concurrent tool calls build the catalog once
        /// and never read a half-filled dictionary.
        /// </summary>
        private readonly object _lookupGate = new object();
        /// <summary>
        /// Null until the first lookup, and only assigned inside that null check. After that it is
        /// never rebuilt for this instance, so a failed catalog read is not retried.
        /// </summary>
        private Dictionary<string, TeklaAttribute>? _attributes;

        public PropertyTools(TeklaModelService modelService, AttributeCatalog attributeCatalog, SemanticConfigSnapshot semanticConfig,
            ILogger<PropertyTools> logger)
        {
            _model = modelService;
            _attributeCatalog = attributeCatalog;
            _semanticConfig = semanticConfig;
            _logger = logger;
        }

        /// <summary>Name lookup in the attribute catalog, loaded once; a failed read leaves the lookup
        /// empty.</summary>
        private TeklaAttribute? LookupAttribute(string name)
        {
            lock (_lookupGate)
            {
                if (_attributes == null)
                {
                    // Lookups ignore case. When two catalog attributes differ only by case, the
                    // indexer assignment below keeps the last one.
                    var loaded = new Dictionary<string, TeklaAttribute>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        // A null bin path is passed on as an empty string rather than skipping the
                        // build.
                        foreach (var attribute in _attributeCatalog.Build(TeklaRuntimeDiagnostics.TeklaBinPath ?? "", _semanticConfig.AttributeFiles).Attributes)
                        {
                            loaded[attribute.Name] = attribute;
                        }
                    }
                    catch (Exception exception)
                    {
                        // The exception is swallowed and logged at Debug only. Entries added
                        // before the throw stay in the dictionary, because it is assigned after
                        // the try.
                        _logger.LogDebug(exception, "obdedor_get_object_properties: the attribute catalog could not be read; unread reasons are generic.");
                    }

                    // Assigned outside the try, so even after a failure the dictionary is non-null
                    // and the null check above stops any retry.
                    _attributes = loaded;
                }

                // Names missing from the catalog give null rather than throwing.
                return _attributes.TryGetValue(name, out var found) ? found : null;
            }
        }

        /// <summary>
        /// Cap for the default path only; the numbering path is checked by
        /// PropertyExtValidation.ValidateReadGuidCap instead.
        /// </summary>
        internal const int MaxObjectProperties = 100;

        [McpServerTool(Name = "obdedor_get_object_properties", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("check numbering status, are parts numbered, find unnumbered parts, read position numbers and phase of parts, is numbering up to date")]
        [Description("Gets the properties of model objects (up to 100): name, class, profile, material, finish, all user-defined properties, and " +
                     "the requested report properties as number or text (defaults to WEIGHT, VOLUME, AREA, LENGTH); unread lists those with no value and why; ids " +
                     "not found are in notFound. Profile dimensions: obdedor_get_profile_properties. " +
                     "numbering=true: position mark, part and assembly numbers and phase instead.")]
        public object GetObjectProperties(
            [Description("GUIDs or Tekla object IDs of the objects (max 100; numbering: 1000, omitted = the selection).")]
            IReadOnlyList<string>? guids = null,
            [Description("Report property names to read, e.g. WEIGHT, VOLUME, AREA, LENGTH, HEIGHT, WIDTH, COG_X, COG_Y, COG_Z.")]
            IReadOnlyList<string>? reportProperties = null,
            [Description("Numbering and phase.")]
            bool numbering = false)
        {
            return OutputToolRunner.Run<object>(_logger, "obdedor_get_object_properties", () =>
            {
                if (numbering)
                {
                    // The check is against null, not against count. An empty reportProperties list
                    // is refused too, before anything is read.
                    if (reportProperties != null)
                    {
                        throw new ArgumentException("reportProperties does not apply to numbering=true. Nothing was read.");
                    }

                    PropertyExtValidation.ValidateReadGuidCap(guids);
                    // guids may still be null here and is passed through unchanged to
                    // GetNumberingAndPhase.
                    return RunGetNumberingAndPhase(guids);
                }

                // Only null is refused here; an empty list goes on to NormalizeGuids.
                if (guids == null)
                {
                    throw new ArgumentException("guids is required (only numbering=true reads the selection).");
                }

                // LookupAttribute is passed as a delegate. The catalog therefore loads the first
                // time the service calls it, not when this class is constructed.
                return _model.GetObjectProperties(ModelEditValidation.NormalizeGuids(guids, MaxObjectProperties), reportProperties, LookupAttribute);
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private NumberingAndPhaseResultDto RunGetNumberingAndPhase(IReadOnlyList<string>? guids)
        {
            // The "(numbering)" suffix keeps this operation's name distinct from the default read
            // path's.
            return _model.Execute("obdedor_get_object_properties(numbering)", model => PropertyExtOperations.GetNumberingAndPhase(model, guids));
        }

        /// <summary>Project properties (File -> Project properties). Only the fields listed change; each
        /// is read back after the write.</summary>
        [McpServerTool(Name = "obdedor_set_project_info", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("set the project name, project properties, project number, fill in the project address, ifc project name, site name in ifc, title block project fields")]
        [Description("Changes the project properties (File > Project properties) of the open model: fields " +
                     "{name, projectNumber, description, designer, builder, object, location, address, " +
                     "postalBox, postalCode, town, region, country, startDate, endDate, info1, info2}, text, an empty text clears " +
                     "a field; only the keys given change, unknown keys are refused. Drawings' title blocks and IFC exports read them " +
                     "(an IFC exported with an empty name says the model's template name). Each field is read back.")]
        public ProjectInfoSetResultDto SetProjectInfo(
            [Description("Fields to change, e.g. {\"name\": \"Office Building\", \"location\": \"Anytown\", \"country\": \"US\"}.")]
            Dictionary<string, string> fields,
            [Description("Only report what would change.")] bool dryRun = false,
            [Description("Commit at the end (one undo step).")] bool commit = false,
            [Description("Commit message (with commit=true).")] string? commitMessage = null)
        {
            return OutputToolRunner.Run(_logger, "obdedor_set_project_info", () =>
            {
                // Validation runs before Execute, so invalid or unknown fields throw before the
                // model is touched.
                var normalized = ProjectInfoValidation.Validate(fields);
                // If this throws, the cache clear below is skipped. A non-dry-run call clears it
                // even when commit is false.
                var result = ExecuteSetProjectInfo(normalized, dryRun, commit, commitMessage);
                // The cached number belonged to the previous project: a drawing made next would get another project's number.
                if (!dryRun) { ProjectNumberCache.Clear(); }
                return result;
            });
        }

        /// <summary>
        /// Receives the normalised (Field, Value) pairs and forwards them with this tool's logger
        /// to ProjectInfoOperations.Set inside the model execution.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ProjectInfoSetResultDto ExecuteSetProjectInfo(List<(string Field, string Value)> fields, bool dryRun, bool commit, string? commitMessage)
            => _model.Execute("obdedor_set_project_info", model => ProjectInfoOperations.Set(model, fields, dryRun, commit, commitMessage, _logger));
    }
}
