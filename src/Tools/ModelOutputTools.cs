/*
 * Validates and routes two MCP tools: one exports IFC files, DSTV NC files (optionally converted
 * to DXF), plate DXFs and reports, and the other reads or sets the model's location breakdown.
 * Export first normalizes kind. It then refuses any supplied parameter that belongs to another
 * kind, and a per-kind method checks and normalizes the remaining arguments. A NoInlining Execute*
 * wrapper then hands the work to gcs.Execute, which passes the model to ModelOutputOperations,
 * PlateDxfOperations or ReportTemplates. FailureOf turns a result that wrote nothing into an
 * McpException, while partial results are returned as payloads. LocationBreakdown checks the
 * storeys and names for set and then calls LocationBreakdownOperations; both tools run their body
 * inside OutputToolRunner.Run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// MCP tools that write files from the model: IFC, NC/DSTV per part mark (and DXF for cutting via the
    /// Tekla converter), reports, and plate DXFs with true arcs.
    /// </summary>
    [McpServerToolType]
    public sealed class ModelOutputTools
    {
        /// <summary>
        /// Every Execute* wrapper hands its work to gcs.Execute along with an operation label and a
        /// callback that receives the Tekla model; the callback's return value, a single value or a
        /// tuple, comes back out.
        /// </summary>
        private readonly TeklaModelService gcs;
        /// <summary>
        /// Used only by the location breakdown wrappers, which pass it to
        /// LocationBreakdownOperations.Get and Set.
        /// </summary>
        private readonly ConnectionLibrarySettings gct;
        /// <summary>
        /// Besides the failure warning in Export, this logger goes to OutputToolRunner.Run,
        /// ReportTemplates.GetFolders, PlateDxfOperations.Export and
        /// LocationBreakdownOperations.Set.
        /// </summary>
        private readonly ILogger<ModelOutputTools> gcu;

        /// <summary>
        /// A const so it can appear in the McpServerTool attribute; the same value also labels the
        /// runner call and prefixes the McpException message, so renaming it changes all three.
        /// </summary>
        public const string ExportToolName = "obdedor_export";

        public ModelOutputTools(TeklaModelService modelService, ConnectionLibrarySettings librarySettings,
            ILogger<ModelOutputTools> logger)
        {
            gcs = modelService;
            gct = librarySettings;
            gcu = logger;
        }

        [ToolSearchTerms("run a report, material list, part list, bolt list, assembly list, "
            + "export a report template to a file, export the model to ifc, ifc file, ifc4, "
            + "ifc for the architect, export plates to dxf, dxf for cutting, nc files for plasma or laser, "
            + "dstv files, cutting files for plates, convert dstv to dxf, nc1 files, export parts for the cnc machine, "
            + "exact dxf of plates, dxf from the model, plate dxf with true arcs, round plate dxf, "
            + "cutting dxf without dstv, laser cutting files for plates, plasma dxf")]
        [McpServerTool(Name = ExportToolName, ReadOnly = false, Destructive = true, Idempotent = true,
            OpenWorld = true)]
        [Description("Exports files from the model (IFC, NC, plate DXF, reports); kind picks what, and "
            + "parameters of another kind are refused. "
            + "kind=ifc: an IFC file (outputFile .ifc/.ifcZip; scope all|selected|selected_and_assemblies; "
            + "viewType, version, the include* switches, locationFrom; an existing file is refused unless "
            + "overwrite=true, and then lost even if the export fails). "
            + "kind=nc: DSTV .nc1 files, one per part MARK with the quantity inside (ncSettingsName = a "
            + "ROW LABEL of the Tekla NC files dialog, e.g. Plates, Profiles, DSTV for plates; a wrong "
            + "name returns availableSettings; scope all|selected; dxf=true also converts them to DXF, "
            + "needs destinationFolder). "
            + "kind=plateDxf: one DXF per plate PART MARK straight from the model with exact arcs "
            + "(destinationFolder required; guids, else the selection, or wholeModel=true; contour plates "
            + "only; same-name files are replaced). "
            + "kind=report: a report from templateName (scope all|selected; outputFile .xsr/.txt/.csv/"
            + ".htm/.html/.xml/.rpt, default <model>\\Reports\\<templateName>.xsr; an explicit existing "
            + "file is refused unless overwrite=true; list=true lists templates, returnContent=true "
            + "returns the file rows). "
            + "NC and plate DXF need numbering up to date. Paths are absolute. Every other tool waits "
            + "while it runs (minutes on a large model). Details: tekla://knowledge/exports.")]
        public object Export(
            [Description("ifc, nc, plateDxf or report.")] string kind,
            [Description("ifc (required) and report: absolute output file path (ifc: .ifc/.ifcZip; "
                + "report: .xsr, .txt, .csv, .htm, .html, .xml or .rpt). The folder is created if missing.")] string outputFile = null,
            [Description("nc: absolute destination folder (omitted: the own folder of the NC setting; needed "
                + "to list the files and for dxf). plateDxf: required. Created if missing.")] string destinationFolder = null,
            [Description("ifc, nc, report: all (default) or selected; ifc also selected_and_assemblies.")] string scope = null,
            [Description("ifc, report: replace an existing outputFile (refused otherwise; the default report "
                + "path is always replaced).")] bool? overwrite = null,
            [Description("report: the report template name (more than 3 characters; in the model folder or "
                + "XS_TEMPLATE_DIRECTORY).")] string templateName = null,
            [Description("report: first title.")] string title1 = null,
            [Description("report: second title.")] string title2 = null,
            [Description("report: third title.")] string title3 = null,
            [Description("ifc: ReferenceView (default), DesignTransferView, PrecastView, MepReferenceView, "
                + "MepDesignTransferView or BridgeView.")] string viewType = null,
            [Description("ifc: IFC4 (default), IFC2x3 or IFC43.")] string version = null,
            [Description("ifc: include bolts (default true).")] bool? includeBolts = null,
            [Description("ifc: include welds (default true).")] bool? includeWelds = null,
            [Description("ifc: include reinforcing bars (default true).")] bool? includeRebars = null,
            [Description("ifc: include the assembly hierarchy, IfcElementAssembly (default true).")] bool? includeAssemblyHierarchy = null,
            [Description("ifc: include grids (default false).")] bool? includeGrids = null,
            [Description("ifc: include surfaces and surface treatments (default false).")] bool? includeSurfaces = null,
            [Description("ifc: where IfcSite/IfcBuilding/IfcBuildingStorey come from: auto (default: the "
                + "location breakdown of the model when it has one, see obdedor_location_breakdown), "
                + "buildingHierarchy, organizer or none.")] string locationFrom = null,
            [Description("nc (required): the NC file setting, a row label of the Tekla NC files dialog "
                + "(Plates, Profiles, DSTV for plates).")] string ncSettingsName = null,
            [Description("nc: also convert the NC files to DXF with the Tekla DSTV-to-DXF converter (needs "
                + "destinationFolder; default false).")] bool? dxf = null,
            [Description("nc with dxf: the attribute file of the converter (default standard).")] string dxfSettings = null,
            [Description("nc with dxf: absolute folder for the DXF files (default <destinationFolder>\\DXF).")] string dxfFolder = null,
            [Description("plateDxf: plate GUIDs or IDs (max 5000; non-plates are skipped and listed). Omit to "
                + "use the current Tekla selection; an empty list is refused.")] List<string> guids = null,
            [Description("plateDxf: every contour plate in the model instead of guids/the selection.")] bool? wholeModel = null,
            [Description("plateDxf: write mark, quantity, material and thickness below each plate on layer "
                + "MARK_TEXT (default true).")] bool? includeText = null,
            [Description("report: list templates (*.rpt) instead; only query and fields go with it.")] bool? list = null,
            [Description("report list: name contains.")] string query = null,
            [Description("report list: add rows and fields (10 at most).")] bool? fields = null,
            [Description("report: return the file rows once written.")] bool? returnContent = null,
            [Description("report returnContent: 1 to 5000, default 200.")] int? maxRows = null)
        {
            // Every ArgumentException and McpException below is thrown inside this callback, so
            // OutputToolRunner.Run decides how each one reaches the client.
            return OutputToolRunner.Run(gcu, ExportToolName, () =>
            {
                // Matching ignores case, underscores, hyphens and spaces: "plateDxf", "Plate_DXF"
                // and " plate-dxf " all become "platedxf", and a null kind becomes "" and falls to
                // the default case.
                string k = (kind ?? string.Empty).Trim().ToLowerInvariant().Replace("_", string.Empty)
                    .Replace("-", string.Empty).Replace(" ", string.Empty);
                (string Name, bool Given, string[] Kinds)[] given =
                {
                    ("outputFile", outputFile != null, new[] { "ifc", "report" }),
                    ("destinationFolder", destinationFolder != null, new[] { "nc", "platedxf" }),
                    ("scope", scope != null, new[] { "ifc", "nc", "report" }),
                    ("overwrite", overwrite.HasValue, new[] { "ifc", "report" }),
                    ("templateName", templateName != null, new[] { "report" }),
                    ("title1", title1 != null, new[] { "report" }),
                    ("title2", title2 != null, new[] { "report" }),
                    ("title3", title3 != null, new[] { "report" }),
                    ("viewType", viewType != null, new[] { "ifc" }),
                    ("version", version != null, new[] { "ifc" }),
                    ("includeBolts", includeBolts.HasValue, new[] { "ifc" }),
                    ("includeWelds", includeWelds.HasValue, new[] { "ifc" }),
                    ("includeRebars", includeRebars.HasValue, new[] { "ifc" }),
                    ("includeAssemblyHierarchy", includeAssemblyHierarchy.HasValue, new[] { "ifc" }),
                    ("includeGrids", includeGrids.HasValue, new[] { "ifc" }),
                    ("includeSurfaces", includeSurfaces.HasValue, new[] { "ifc" }),
                    ("locationFrom", locationFrom != null, new[] { "ifc" }),
                    ("ncSettingsName", ncSettingsName != null, new[] { "nc" }),
                    ("dxf", dxf.HasValue, new[] { "nc" }),
                    ("dxfSettings", dxfSettings != null, new[] { "nc" }),
                    ("dxfFolder", dxfFolder != null, new[] { "nc" }),
                    ("guids", guids != null, new[] { "platedxf" }),
                    ("wholeModel", wholeModel.HasValue, new[] { "platedxf" }),
                    ("includeText", includeText.HasValue, new[] { "platedxf" }),
                    ("list", list.HasValue, new[] { "report" }),
                    ("query", query != null, new[] { "report" }),
                    ("fields", fields.HasValue, new[] { "report" }),
                    ("returnContent", returnContent.HasValue, new[] { "report" }),
                    ("maxRows", maxRows.HasValue, new[] { "report" }),
                };
                // In the given table above, a parameter counts as given whenever it is non-null or
                // HasValue, so an explicit false or an empty string is still refused for a foreign
                // kind. The Kinds lists use the normalized spellings, so a new parameter needs a
                // row there or it can never be refused.
                object resultObject;
                string refused;
                // Each case refuses foreign parameters before its own validation runs, so a mixed
                // call fails without touching the model.
                switch (k)
                {
                    case "ifc":
                        // The normalized k is matched against the Kinds lists, while the raw kind
                        // is kept for the error text.
                        refused = RefuseOtherKinds(given, k, kind);
                        if (refused != null) throw new ArgumentException(refused);
                        // overwrite is true only when explicitly true. Bolts, welds, rebars and
                        // the assembly hierarchy default to on; grids and surfaces default to off.
                        // viewType and version are passed on unchecked here.
                        resultObject = ExportIfc(outputFile, scope ?? "all", viewType ?? "ReferenceView",
                            version ?? "IFC4", overwrite == true,
                            new IfcExportContentOptions(
                                includeBolts ?? true, includeWelds ?? true, includeRebars ?? true,
                                includeAssemblyHierarchy ?? true, includeGrids ?? false,
                                includeSurfaces ?? false, locationFrom ?? "auto"));
                        break;
                    case "nc":
                        refused = RefuseOtherKinds(given, k, kind);
                        if (refused != null) throw new ArgumentException(refused);
                        // dxf is on only when explicitly true, and dxfSettings falls back to
                        // "standard"; destinationFolder and dxfFolder may stay null.
                        resultObject = CreateNcFiles(ncSettingsName, destinationFolder, scope ?? "all",
                            dxf == true, dxfSettings ?? "standard", dxfFolder);
                        break;
                    case "platedxf":
                        refused = RefuseOtherKinds(given, k, kind);
                        if (refused != null) throw new ArgumentException(refused);
                        // wholeModel is on only when explicitly true, and the text below each
                        // plate defaults to on.
                        resultObject = ExportPlateDxf(destinationFolder, guids, wholeModel == true,
                            includeText ?? true);
                        break;
                    case "report":
                        refused = RefuseOtherKinds(given, k, kind);
                        if (refused != null) throw new ArgumentException(refused);
                        // The list branch receives every report parameter so that
                        // ListReportTemplates can refuse the ones that do not go with listing. An
                        // explicit list=false takes the create branch, which still refuses query
                        // and fields.
                        if (list == true)
                            resultObject = ListReportTemplates(query, fields == true, templateName, outputFile, overwrite,
                                scope, title1, title2, title3, returnContent, maxRows);
                        else
                            resultObject = CreateReport(templateName, outputFile, overwrite == true, scope ?? "all",
                                title1 ?? string.Empty, title2 ?? string.Empty, title3 ?? string.Empty,
                                list, query, fields, returnContent == true, maxRows);
                        break;
                    // The message echoes kind as given, so a null kind shows as empty quotes.
                    default:
                        throw new ArgumentException("kind must be ifc, nc, plateDxf or report (got '"
                            + kind + "'). Nothing was written.");
                }
                // A non-null failure means nothing was written; it is logged and thrown with the
                // normalized kind, for example "obdedor_export (kind=nc) failed: ...". Any other
                // result, even one with Success false, is returned as the tool payload.
                string failure = FailureOf(resultObject);
                if (failure != null)
                {
                    gcu.LogWarning("{Operation} failed: {Message}", ExportToolName, failure);
                    throw new McpException(ExportToolName + " (kind=" + k + ") failed: " + failure);
                }
                return resultObject;
            });
        }

        /// <summary>
        /// A failed export must be an MCP error, not a payload that reads as success to an agent. null when
        /// there is nothing to report (including a failure that still left a file behind).
        /// </summary>
        internal static string FailureOf(object result)
        {
            // Dispatches on the runtime type of the result. Any other type, such as the
            // ReportTemplateListDto returned by list=true, yields null.
            switch (result)
            {
                case ExportIfcResultDto ifc:
                    // Success false with FileCreatedOrUpdated true returns null, so the result,
                    // carrying its own message, goes back as a normal payload.
                    if (!ifc.Success && !ifc.FileCreatedOrUpdated) // nothing written
                        return ifc.Message ?? "Tekla wrote no IFC file.";
                    return null;
                case CreateReportResultDto r:
                    if (!r.Success && !r.FileCreatedOrUpdated) // nothing written
                        return r.Message ?? "Tekla wrote no report.";
                    return null;
                case CreateNcFilesResultDto nc:
                    // Only a run with neither NC files nor DXF files counts as a failure. A failed
                    // run that still produced three .nc1 files, or only DXFs, is returned as a
                    // payload.
                    if (!nc.Success && (nc.Files == null || nc.Files.Count == 0) && (nc.DxfFiles == null || nc.DxfFiles.Count == 0))
                    {
                        string message = nc.Message ?? "Tekla wrote no NC files.";
                        // Appends the setting names Tekla offered, so a wrong ncSettingsName
                        // yields e.g. "... availableSettings: Plates, Profiles."
                        string available = nc.AvailableSettings != null && nc.AvailableSettings.Count > 0
                            ? " availableSettings: " + string.Join(", ", nc.AvailableSettings) + "."
                            : string.Empty;
                        return message + available;
                    }
                    return null;
                case PlateDxfExportResultDto dxfResult:
                    // A plate export counts as failed only when it wrote no file; the result's own
                    // message is then used as the error text.
                    if (!dxfResult.Success && dxfResult.Files.Count == 0)
                        return dxfResult.Message;
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Parameters of another operation are refused so a mistake (ncSettingsName with kind=report) does
        /// not silently write the other thing.
        /// </summary>
        internal static string RefuseOtherKinds(IEnumerable<(string Name, bool Given, string[] Kinds)> parameters,
            string kind, string kindAsGiven)
        {
            // Keeps table order. For kind=report with ncSettingsName and dxf given, the method
            // returns "ncSettingsName, dxf do not apply to kind=report. Nothing was written." It
            // returns null when nothing is foreign.
            List<string> offending = parameters.Where(p => p.Given && !p.Kinds.Contains(kind)).Select(p => p.Name).ToList();
            if (offending.Count == 0) return null;
            // kindAsGiven is non-null here because every caller has already matched a case, so
            // Trim cannot fail.
            return string.Join(", ", offending) + " " + (offending.Count == 1 ? "does" : "do")
                + " not apply to kind=" + kindAsGiven.Trim() + ". Nothing was written.";
        }

        /// <summary>
        /// In list mode only query and fields are accepted. Every other report parameter is refused
        /// when given, even as false, empty or 0.
        /// </summary>
        private ReportTemplateListDto ListReportTemplates(string query, bool fields, string templateName,
            string outputFile, bool? overwrite, string scope, string title1, string title2, string title3,
            bool? returnContent, int? maxRows)
        {
            // The list holds the names of the parameters the caller supplied, in a fixed order,
            // for the error message.
            List<string> files = new[]
            {
                ("templateName", templateName != null), ("outputFile", outputFile != null),
                ("overwrite", overwrite.HasValue), ("scope", scope != null), ("title1", title1 != null),
                ("title2", title2 != null), ("title3", title3 != null), ("returnContent", returnContent.HasValue),
                ("maxRows", maxRows.HasValue),
            }.Where(p => p.Item2).Select(p => p.Item1).ToList();
            if (files.Count > 0)
                throw new ArgumentException(string.Join(", ", files) + " " + (files.Count == 1 ? "does" : "do")
                    + " not apply to list=true (it only lists templates; query and fields go with it).");
            // Performs the listing only after the refusal check, so a mixed call reads no
            // templates.
            return ExecuteListReportTemplates(query, fields);
        }

        private CreateReportResultDto CreateReport(string templateName, string outputFile, bool overwrite,
            string scope, string title1, string title2, string title3, bool? list, string query, bool? fields,
            bool returnContent, int? maxRows)
        {
            // The checks run in this order: query and fields are refused, maxRows needs
            // returnContent=true, and the row count is resolved before templateName is checked. An
            // error about maxRows can therefore appear before a missing template error.
            if (query != null || fields.HasValue) throw new ArgumentException("query and fields apply to list=true only.");
            if (maxRows.HasValue && !returnContent) throw new ArgumentException("maxRows applies to returnContent=true only.");
            // Resolved even when returnContent is false; maxRows is then null here, and
            // RequireMaxRows gives the count that is passed on but unused.
            int rows = ReportContentReader.RequireMaxRows(maxRows);
            if (string.IsNullOrWhiteSpace(templateName)) throw new ArgumentException("templateName is required for kind=report.");
            string scopeValue = OutputPathValidation.NormalizeScope(scope);
            string path = null;
            // Without an outputFile the path stays null and is passed on as null, and templateName
            // must pass the simple file name check in this branch only.
            if (string.IsNullOrWhiteSpace(outputFile))
            {
                OutputPathValidation.RequireSimpleFileName(templateName, "templateName");
            }
            else
                path = OutputPathValidation.RequireReportOutputFile(outputFile, overwrite);
            return ExecuteCreateReport(templateName, path, scopeValue, title1, title2, title3, returnContent, rows);
        }

        private ExportIfcResultDto ExportIfc(string outputFile, string scope, string viewType, string version,
            bool overwrite, IfcExportContentOptions content)
        {
            // IFC has no default path, so a blank outputFile stops the call before any other
            // check.
            if (string.IsNullOrWhiteSpace(outputFile)) throw new ArgumentException("outputFile is required for kind=ifc (an absolute .ifc or .ifcZip path).");
            string location = content.LocationFrom.Trim();
            // Matches case-insensitively and keeps the canonical spelling: " ORGANIZER " becomes
            // "organizer" and "BuildingHierarchy" becomes "buildingHierarchy". Any other value
            // throws before the path is checked.
            location = new[] { "auto", "buildingHierarchy", "organizer", "none" }
                .FirstOrDefault(v => string.Equals(v, location, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("locationFrom must be auto, buildingHierarchy, organizer or none.");
            // The existing-file rule depends on overwrite, which is also passed on to the export
            // itself.
            string path = OutputPathValidation.RequireIfcOutputFile(outputFile, overwrite);
            // Only IFC allows the extra scope value "selected_and_assemblies"; the other kinds
            // call NormalizeScope without it.
            string scopeValue = OutputPathValidation.NormalizeScope(scope, "selected_and_assemblies");
            // The with expression passes a copy of the content options that carries the canonical
            // locationFrom and leaves the caller's record unchanged.
            return ExecuteExportIfc(path, scopeValue, viewType, version, overwrite, content with { LocationFrom = location });
        }

        private CreateNcFilesResultDto CreateNcFiles(string ncSettingsName, string destinationFolder,
            string scope, bool dxf, string dxfSettings, string dxfFolder)
        {
            // A missing setting name is caught here; a wrong one is reported by the operation,
            // together with the available settings.
            if (string.IsNullOrWhiteSpace(ncSettingsName))
                throw new ArgumentException("ncSettingsName is required for kind=nc.");
            string scopeValue = OutputPathValidation.NormalizeScope(scope);
            // A blank folder becomes null and is passed on as null. A given folder must be
            // absolute and must then pass the UNC policy check.
            string destination = string.IsNullOrWhiteSpace(destinationFolder) ? null
                : OutputPathValidation.RequireAbsolute(destinationFolder, "destinationFolder");
            if (destination != null) OutputPathPolicy.RequireUncAllowed(destination, "destinationFolder");
            // Checked after the path checks, so an invalid destinationFolder is reported first.
            if (dxf && destination == null)
                throw new ArgumentException("dxf=true needs destinationFolder (the converter reads the NC files from there).");
            // This check runs even when dxf is false. The default "standard" passes it, but an
            // explicit blank value or one containing a quote or a line break is refused whatever
            // dxf is.
            if (string.IsNullOrWhiteSpace(dxfSettings) || dxfSettings.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
                throw new ArgumentException("dxfSettings must be a plain attribute file name such as 'standard'.");
            // dxfFolder is validated and passed on whether or not dxf is set.
            string dxfFolderPath = string.IsNullOrWhiteSpace(dxfFolder) ? null
                : OutputPathValidation.RequireAbsolute(dxfFolder, "dxfFolder");
            if (dxfFolderPath != null) OutputPathPolicy.RequireUncAllowed(dxfFolderPath, "dxfFolder");
            // The trimmed settings name is passed only with dxf=true, and null otherwise.
            return ExecuteCreateNcFiles(ncSettingsName, destination, scopeValue, dxf ? dxfSettings.Trim() : null, dxfFolderPath);
        }

        private PlateDxfExportResultDto ExportPlateDxf(string destinationFolder, List<string> guids,
            bool wholeModel, bool includeText)
        {
            if (string.IsNullOrWhiteSpace(destinationFolder))
                throw new ArgumentException("destinationFolder is required for kind=plateDxf (an absolute folder; created if missing).");
            // Both the absolute path check and the UNC policy check run before the guids and
            // wholeModel checks, so a bad folder is reported first.
            string folder = OutputPathValidation.RequireAbsolute(destinationFolder, "destinationFolder");
            OutputPathPolicy.RequireUncAllowed(folder, "destinationFolder");
            // An explicit empty guids list still counts as given here, so it is refused together
            // with wholeModel=true.
            if (wholeModel && guids != null) throw new ArgumentException("Give guids or wholeModel=true, not both.");
            // With wholeModel the id list is null. Otherwise NormalizeGuidsOrSelection receives
            // the guids, possibly null, and a cap of 5000.
            List<string> normalized = wholeModel ? null
                : ModelEditValidation.NormalizeGuidsOrSelection(guids, 5000);
            return ExecuteExportPlateDxf(normalized, wholeModel, folder, includeText);
        }

        [ToolSearchTerms("ifc site name, ifc building name, ifc storey, location breakdown structure, "
            + "organizer locations, building storeys, unknown site in ifc, set the building and storeys")]
        [McpServerTool(Name = "obdedor_location_breakdown", ReadOnly = false, Destructive = true, Idempotent = true,
            OpenWorld = false)]
        [Description("Reads or sets the model's LOCATION BREAKDOWN (Tekla's Organizer > Locations: site, "
            + "building, storeys), which Tekla's IFC export names IfcSite, IfcBuilding and IfcBuildingStorey "
            + "from (\"Unknown\" without one). "
            + "action=get lists sites, buildings, storeys and how many objects each storey holds, plus "
            + "suggestedStoreys found from the beams (floors, not landings or the roof). "
            + "action=set creates or updates (by name) one site, one building whose plan contour and height "
            + "cover every part plus margin (or bottomElevation/topElevation), and its storeys at the given "
            + "elevations; Tekla assigns the objects to them by location. Uses Tekla's undocumented "
            + "ModelInternal.BuildingHierarchy API. dryRun shows the plan.")]
        public LocationBreakdownResultDto LocationBreakdown(
            [Description("get or set.")] string action,
            [Description("set: the site name (the IfcSite name).")] string siteName = null,
            [Description("set: optional site description.")] string siteDescription = null,
            [Description("set: the building name (the IfcBuilding name).")] string buildingName = null,
            [Description("set: optional building description.")] string buildingDescription = null,
            [Description("set: storeys [{name, elevation}] (global z, mm), e.g. [{\"name\": \"Ground floor\", \"elevation\": 0}]. Up to 50.")] IReadOnlyList<LocationStoreyInputDto> storeys = null,
            [Description("set: how far the building's contour and height reach beyond the parts, mm. Default 1000.")] double margin = 1000,
            [Description("set: the building's bottom z instead of the parts' lowest point minus margin.")] double? bottomElevation = null,
            [Description("set: the building's top z instead of the parts' highest point plus margin.")] double? topElevation = null,
            [Description("Only report what would change.")] bool dryRun = false,
            [Description("Commit at the end (one undo step).")] bool commit = false,
            [Description("Commit message (with commit=true).")] string commitMessage = null)
        {
            // For get, every set parameter is ignored rather than refused, and the model is read
            // at once.
            return OutputToolRunner.Run(gcu, "obdedor_location_breakdown", () =>
            {
                string command = (action ?? string.Empty).Trim().ToLowerInvariant();
                if (command == "get") return ExecuteLocationGet();
                if (command != "set") throw new ArgumentException("action must be get or set.");
                // A null storeys list becomes empty, which these checks accept, so set may run
                // with no storeys.
                IReadOnlyList<LocationStoreyInputDto> rows = storeys ?? Array.Empty<LocationStoreyInputDto>();
                // The first storey carrying keys other than name and elevation is reported with
                // those keys.
                LocationStoreyInputDto odd = rows.FirstOrDefault(st => st.UnknownKeys?.Count > 0);
                if (odd != null)
                    throw new ArgumentException("storeys: unknown key(s) " + string.Join(", ", odd.UnknownKeys.Keys)
                        + "; each storey is {name, elevation}.");
                // Rejects more than 50 storeys, a blank name, and a NaN or infinite elevation;
                // none of these can be placed as a storey height.
                if (rows.Count > 50 || rows.Any(st => string.IsNullOrWhiteSpace(st.Name)
                    || double.IsNaN(st.Elevation) || double.IsInfinity(st.Elevation)))
                    throw new ArgumentException("storeys: up to 50 entries, each {name, elevation} with a name and a finite elevation in mm.");
                // Names are compared after trimming and with case: "Level 1" and "Level 1 " clash,
                // while "level 1" and "Level 1" do not.
                if (rows.Select(st => st.Name.Trim()).Distinct(StringComparer.Ordinal).Count() != rows.Count)
                    throw new ArgumentException("storeys: each storey name once.");
                // The explicit NaN test is needed because NaN < 0 and NaN > 100000 are both false;
                // +Infinity is caught by the upper bound.
                if (double.IsNaN(margin) || margin < 0 || margin > 100000)
                    throw new ArgumentException("margin must be 0-100000 mm.");
                // siteName is checked before buildingName. Storeys are passed trimmed and sorted
                // by ascending elevation, so input given as 3000 then 0 becomes 0 then 3000.
                // bottomElevation and topElevation are passed on unchecked.
                LocationBreakdownRequest request = new LocationBreakdownRequest(
                    RequireName(siteName, "siteName"), siteDescription,
                    RequireName(buildingName, "buildingName"), buildingDescription,
                    margin, bottomElevation, topElevation,
                    rows.Select(st => st with { Name = st.Name.Trim() }).OrderBy(st => st.Elevation).ToList());
                return ExecuteLocationSet(request, dryRun, commit, commitMessage);
            });
        }

        /// <summary>
        /// NoInlining keeps the runtime from inlining this Execute* wrapper, and each sibling
        /// below, into its caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private CreateReportResultDto ExecuteCreateReport(string templateName, string outputFile, string scope,
            string title1, string title2, string title3, bool returnContent, int maxRows)
        {
            (CreateReportResultDto result, OutputFileSnapshot snapshot) = gcs.Execute("obdedor_export(report)", model =>
                ModelOutputOperations.CreateReport(model, templateName, outputFile, scope, title1, title2, title3));
            // The snapshot from the same Execute call feeds AddReportContent; without
            // returnContent it is discarded and the plain result is returned.
            return returnContent ? ModelOutputOperations.AddReportContent(result, snapshot, maxRows) : result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private ReportTemplateListDto ExecuteListReportTemplates(string query, bool fields)
        {
            (List<ReportTemplates.Folder> folders, string scanned) = gcs.Execute(
                "obdedor_export(report list)", m => ReportTemplates.GetFolders(m, gcu));
            return ReportTemplates.Scan(folders, query, fields, scanned);
        }

        /// <summary>
        /// overwrite reaches the operation as well as the earlier path check.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private ExportIfcResultDto ExecuteExportIfc(string outputFile, string scope, string viewType,
            string version, bool overwrite, IfcExportContentOptions content) =>
            gcs.Execute("obdedor_export(ifc)", model => ModelOutputOperations.ExportIfc(model, outputFile, scope,
                viewType, version, overwrite, content));

        /// <summary>
        /// dxfSettings is null here unless dxf was requested, and destinationFolder may be null.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private CreateNcFilesResultDto ExecuteCreateNcFiles(string ncSettingsName, string destinationFolder,
            string scope, string dxfSettings, string dxfFolder) =>
            gcs.Execute("obdedor_export(nc)", model => ModelOutputOperations.CreateNcFiles(model, ncSettingsName,
                destinationFolder, scope, dxfSettings, dxfFolder));

        /// <summary>
        /// guids is null when wholeModel is true, and the logger goes to the plate export.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private PlateDxfExportResultDto ExecuteExportPlateDxf(List<string> guids, bool wholeModel, string folder,
            bool includeText) =>
            gcs.Execute("obdedor_export(plateDxf)", model =>
                PlateDxfOperations.Export(model, guids, wholeModel, folder, includeText, gcu));

        /// <summary>
        /// The get path passes gct to the operation, and no request object is built.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private LocationBreakdownResultDto ExecuteLocationGet() =>
            gcs.Execute("obdedor_location_breakdown", model => LocationBreakdownOperations.Get(model, gct));

        /// <summary>
        /// The request already carries trimmed names and sorted storeys, while dryRun, commit and
        /// commitMessage are passed as given.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private LocationBreakdownResultDto ExecuteLocationSet(LocationBreakdownRequest rq, bool dryRun, bool commit,
            string commitMessage) =>
            gcs.Execute("obdedor_location_breakdown", model => LocationBreakdownOperations.Set(model, gct, rq, dryRun,
                commit, commitMessage, gcu));

        /// <summary>
        /// Returns the trimmed name: "  Site A  " becomes "Site A". An empty value, one longer than
        /// 60 characters, or one containing a control character such as a tab throws.
        /// </summary>
        internal static string RequireName(string value, string param)
        {
            string name = (value ?? string.Empty).Trim();
            if (name.Length == 0 || name.Length > 60 || name.Any(char.IsControl))
                throw new ArgumentException(param + " is required for set: text of 1-60 characters.");
            return name;
        }
    }
}
