using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TeklaMcpServer.Models;
using Tekla.Structures;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using TSM = Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>Model-output operations: Tekla reports, IFC export and NC/DSTV export.
///
/// Every operation returns the output file's existing/changed state and Tekla's messages rather
/// than trusting the boolean alone.</summary>
internal static class ModelOutputOperations
{
    private const string SessionLogHint = "Tekla catches export errors internally and only writes them to the Tekla Structures session log — check that log for the reason.";

    /// <summary>The model's folder path; throws when no model is open.</summary>
    public static string GetModelPath(TSM.Model model)
    {
        // GetInfo can return null, and a blank path means no model is open. Both cases end in the
        // same exception.
        var modelPath = model.GetInfo()?.ModelPath;
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            throw new InvalidOperationException("No model is open in Tekla Structures.");
        }
        return modelPath;
    }

    /// <summary>Resolves a model object GUID into a Part identifier.
    /// Rejects non-part objects and unknown GUIDs with ArgumentException.</summary>
    public static Identifier ResolvePartIdentifier(TSM.Model model, string partGuid)
    {
        var modelObject = ModelEditOperations.Resolve(model, partGuid, out var error)
            ?? throw new ArgumentException($"partGuid: {error}");
        if (modelObject is not Part part)
        {
            throw new ArgumentException($"Model object {partGuid} is {ModelEditOperations.NotAPart(modelObject)}.");
        }
        return part.Identifier;
    }

    /// <summary>
    /// assemblyGuid takes precedence. partGuid is used only when assemblyGuid is blank, and then
    /// resolves to the part's owning assembly.
    /// </summary>
    public static Identifier ResolveAssemblyIdentifier(TSM.Model model, string? assemblyGuid, string? partGuid)
    {
        if (!string.IsNullOrWhiteSpace(assemblyGuid))
        {
            var modelObject = ModelEditOperations.Resolve(model, assemblyGuid, out var error)
                ?? throw new ArgumentException($"{nameof(assemblyGuid)}: {error}");
            if (modelObject is not Assembly assembly)
            {
                throw new ArgumentException($"Model object {assemblyGuid} is a {modelObject.GetType().Name}, not an Assembly.");
            }
            return assembly.Identifier;
        }

        if (!string.IsNullOrWhiteSpace(partGuid))
        {
            var modelObject = ModelEditOperations.Resolve(model, partGuid, out var error)
                ?? throw new ArgumentException($"{nameof(partGuid)}: {error}");
            if (modelObject is not Part part)
            {
                throw new ArgumentException($"Model object {partGuid} is {ModelEditOperations.NotAPart(modelObject)}.");
            }
            // A part with no assembly is rejected rather than returning an empty identifier.
            var owningAssembly = part.GetAssembly()
                ?? throw new ArgumentException($"Part {partGuid} does not belong to an assembly.");
            return owningAssembly.Identifier;
        }

        throw new ArgumentException($"Either {nameof(assemblyGuid)} or {nameof(partGuid)} must be provided.");
    }

    /// <summary>Best-effort assembly type name. Returns null when Tekla cannot provide it.</summary>
    public static string? TryGetAssemblyTypeName(TSM.Model model, Identifier assemblyIdentifier)
    {
        try
        {
            // Returns null when the identifier does not select an Assembly. Any exception is
            // swallowed, because this value is optional.
            return model.SelectModelObject(assemblyIdentifier) is Assembly assembly
                ? assembly.GetAssemblyType().ToString()
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The object's position number (part mark or assembly mark) via Tekla's
    /// `GetReportProperty`. Null when the value cannot be read or is empty.</summary>
    public static string? TryGetPositionMark(TSM.Model model, Identifier identifier, bool part)
    {
        try
        {
            // The ref argument needs an initial value. A false return, or a blank or whitespace
            // value, gives null.
            var value = string.Empty;
            return model.SelectModelObject(identifier) is { } modelObject
                && modelObject.GetReportProperty(part ? "PART_POS" : "ASSEMBLY_POS", ref value)
                && !string.IsNullOrWhiteSpace(value)
                    ? value.Trim()
                    : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Creates a report. Returns the result DTO plus the output path's pre-call
    /// state so AddReportContent can tell a file Tekla wrote from one that was already on disk.
    /// Without an outputFile the report goes to the model's Reports folder.</summary>
    public static (CreateReportResultDto Result, OutputFileSnapshot Before) CreateReport(
        TSM.Model model,
        string templateName,
        string? outputFile,
        string scope,
        string title1,
        string title2,
        string title3)
    {
        string resolvedPath;
        if (outputFile is null)
        {
            // Default to the model's Reports folder, named after the template.
            var modelPath = Path.GetFullPath(Path.Combine(GetModelPath(model), "Reports"));
            // The template name is combined and fully resolved before the folder check, so a name
            // such as ..\outside ends up above Reports and is rejected.
            resolvedPath = Path.GetFullPath(Path.Combine(modelPath, templateName + ".xsr"));
            // The template name is one path segment by contract, but a value such as
            // `..\outside.xsr` must not smuggle a write into the parent of the model folder.
            if (!OutputPathValidation.IsUnderFolder(resolvedPath, modelPath))
            {
                throw new ArgumentException(
                    $"templateName '{templateName}' would place the report outside the model's Reports folder.");
            }
        }
        else
        {
            resolvedPath = outputFile;
        }
        var directory = Path.GetDirectoryName(resolvedPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // The snapshot is taken after the folder exists and before the Tekla call, so
        // DescribeChange compares against the state just before the report was requested.
        var before = OutputPathValidation.Snapshot(resolvedPath);

        bool ok;
        try
        {
            // Any scope other than "selected" reports on the whole model.
            ok = scope == "selected"
                ? Operation.CreateReportFromSelected(templateName, resolvedPath, title1, title2, title3)
                : Operation.CreateReportFromAll(templateName, resolvedPath, title1, title2, title3);
        }
        catch (Exception ex)
        {
            var failed = OutputPathValidation.DescribeChange(before);
            // Even when Tekla throws, the file's state is reported, since a partial write may have
            // happened.
            return (new CreateReportResultDto(false, resolvedPath, failed.Exists, failed.Changed, ex.Message), before);
        }

        var change = OutputPathValidation.DescribeChange(before);
        // A true return with an unchanged file is still treated as success, because the report may
        // be written later. AddReportContent waits for it.
        var status = ok
            ? !change.Changed
                ? "Tekla accepted the request, but the report file has not been created or updated yet (report generation is asynchronous). Check again shortly."
                : change.Created ? "The report file was created." : "An existing file at this path was replaced."
            : "Operation.CreateReport returned false (check the template name; see the Tekla Structures session log).";
        return (new CreateReportResultDto(ok, resolvedPath, change.Exists, change.Changed, status), before);
    }

    /// <summary>Waits for the report file to be written and attaches its content to the result.
    /// A file that appears only during the wait marks the result as created or updated.</summary>
    public static CreateReportResultDto AddReportContent(
        CreateReportResultDto result,
        OutputFileSnapshot before,
        int maxRows)
    {
        // Failed results are returned as they are, without waiting or reading any content.
        if (!result.Success)
        {
            return result;
        }

        // Report generation is asynchronous: wait up to 30 s for the file to appear and settle.
        var wait = ReportContentReader.WaitUntilStable(
            before,
            () => ReportContentReader.Stat(result.OutputFile),
            static () => DateTime.UtcNow,
            Thread.Sleep,
            30.0);

        var content = ReportContentReader.Read(result.OutputFile, wait, maxRows);
        // The message is upgraded only when the first check saw no change. If the file had already
        // changed, the original created/replaced message is kept.
        if (wait.Changed && !result.FileCreatedOrUpdated)
        {
            result = result with
            {
                FileExists = true,
                FileCreatedOrUpdated = true,
                Message = $"The report file appeared after {wait.Seconds.ToString("0.#", CultureInfo.InvariantCulture)} s (generation is asynchronous).",
            };
        }
        return result with { Content = content };
    }

    /// <summary>Exports an IFC model for all objects, the selected ones, or the selected ones
    /// with their assemblies. View type and IFC version are validated up front; a full-model
    /// .ifc export is checked against the model.</summary>
    public static ExportIfcResultDto ExportIfc(
        TSM.Model model,
        string outputFile,
        string scope,
        string viewType,
        string version,
        bool overwrite,
        IfcExportContentOptions content)
    {
        // View type, version and output path are validated first, so a bad argument throws before
        // any folder is created.
        var tekenAany = ParseViewType(viewType);
        var ifcVersion = ParseVersion(version);
        // Runs before CreateDirectory, so a rejected path leaves no new folder behind.
        OutputPathValidation.RequireIfcOutputFile(outputFile, overwrite);

        var directory = Path.GetDirectoryName(outputFile);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var flags = new Operation.IFCExportFlags
        {
            IsBoltsEnabled = content.IncludeBolts,
            IsWeldsEnabled = content.IncludeWelds,
            IsRebarsEnabled = content.IncludeRebars,
            IsGridsEnabled = content.IncludeGrids,
            IncludeAssemblyHierarchy = content.IncludeAssemblyHierarchy,
            IsSurfaceTreatmentsAndSurfacesEnabled = content.IncludeSurfaces,
        };
        // Where Tekla names the IFC site, building and storeys from ("Unknown" otherwise). The
        // project name comes from the project properties (obdedor_set_project_info); the rest from
        // the model's location breakdown.
        var locationFrom = content.LocationFrom == "auto"
            ? LocationBreakdownOperations.HasSite(model) ? "organizer" : "none"
            : content.LocationFrom;
        flags.IsLocationFromBuildingHierarchy = locationFrom == "buildingHierarchy";
        flags.IsLocationFromOrganizer = locationFrom == "organizer";

        // Tekla takes reference models and additional files as enumerables; empty lists mean none.
        var additionalFiles = new List<string>();
        var referenceModels = new List<string>();
        var before = OutputPathValidation.Snapshot(outputFile);
        bool ok;
        try
        {
            // "selected" and "selected_and_assemblies" pick their overloads, and any other value
            // exports the whole model. All three use the model origin and the same naming
            // arguments.
            ok = scope switch
            {
                "selected" => Operation.CreateIFC4ExportFromSelected(
                    outputFile,
                    tekenAany,
                    ifcVersion,
                    referenceModels,
                    additionalFiles,
                    Operation.ExportBasePoint.ModelOrigin,
                    "__Name__",
                    "ByObjectClass",
                    flags,
                    string.Empty),
                "selected_and_assemblies" => Operation.CreateIFC4ExportFromSelectedAndTheirAssemblies(
                    outputFile,
                    tekenAany,
                    ifcVersion,
                    referenceModels,
                    additionalFiles,
                    Operation.ExportBasePoint.ModelOrigin,
                    "__Name__",
                    "ByObjectClass",
                    flags,
                    string.Empty),
                _ => Operation.CreateIFC4ExportFromAll(
                    outputFile,
                    tekenAany,
                    ifcVersion,
                    referenceModels,
                    additionalFiles,
                    Operation.ExportBasePoint.ModelOrigin,
                    "__Name__",
                    "ByObjectClass",
                    flags,
                    string.Empty),
            };
        }
        catch (Exception ex)
        {
            var failed = OutputPathValidation.DescribeChange(before);
            return new ExportIfcResultDto(false, outputFile, failed.Exists, failed.Changed, ex.Message);
        }

        // The overloads return bool and Tekla only logs export errors; the file itself tells
        // whether anything was written.
        var change = OutputPathValidation.DescribeChange(before);
        var status = !ok
            ? $"Operation.CreateIFC4Export returned false. {SessionLogHint}{(outputFile.StartsWith(@"\\", StringComparison.Ordinal) ? " Tekla's IFC export returned false for an allowed network path (live 2026-10-09, \\\\localhost\\C$): export to a local folder and copy the file." : string.Empty)}"
            : !change.Changed
                ? $"Tekla reported success but the IFC file was not created or updated (e.g. nothing to export for the chosen scope). {SessionLogHint}"
                : change.Created ? "The IFC file was created." : "An existing file at this path was replaced.";
        // A true return is not enough: the result counts as successful only when the output file
        // was also created or changed, so an untouched file reports failure.
        var ok2 = ok && change.Changed;

        // Tekla's IFC exporter does not always write every object of the scope and gives no
        // warning: compare the file with the model and list what is missing.
        IfcExportCheckDto? exportCheck = null;
        // Only a full-model export to a plain .ifc file is compared with the model. With a
        // selected scope, every object outside the selection would show as missing. Unknown scope
        // strings export everything at 253 but skip this check, because the test is for "all"
        // exactly.
        if (ok && change.Changed && scope == "all"
            && outputFile.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                exportCheck = CheckIfc(model, outputFile, content);
                var missingKinds = exportCheck.Kinds.Where(k => k.Missing > 0)
                    .Select(k => $"{k.Missing} {k.Kind}").ToList();
                if (missingKinds.Count > 0)
                {
                    status += " CHECK: the file lacks " + string.Join(", ", missingKinds)
                        + " of the model (check.kinds lists examples).";
                }
            }
            catch (Exception ex)
            {
                // If the check itself fails, the error goes into the check result, and both
                // success and status stay as the export left them.
                exportCheck = new IfcExportCheckDto(null, null, null, null, Array.Empty<IfcCheckKindDto>(),
                    new List<string> { "The file could not be checked against the model: " + ex.Message });
            }
        }
        return new ExportIfcResultDto(ok2, outputFile, change.Exists, change.Changed, status, exportCheck);
    }

    /// <summary>Compares what the model holds with what the IFC file carries: parts, welds and
    /// bolt groups, plus the project/site/building/storey names.</summary>
    private static IfcExportCheckDto CheckIfc(TSM.Model model, string file, IfcExportContentOptions content)
    {
        // ids holds the compressed GUIDs found in the file, and names maps an IFC entity type to
        // the names read for it.
        var (ids, names) = IfcExportCheck.Read(file);
        string? First(string type) => names.TryGetValue(type, out var values) ? values.FirstOrDefault() : null;
        List<string>? Names(string type) => names.TryGetValue(type, out var values) ? values : null;

        var lost = new List<string>();
        var kinds = new List<IfcCheckKindDto>();
        // Welds and bolt groups are checked only when the export includes them.
        IEnumerable<(string Kind, Type Type)> wanted = new[] { ("parts", typeof(Part)) };
        if (content.IncludeWelds)
        {
            // Welds and bolt groups are only counted when the export included them; otherwise all
            // of them would show as missing.
            wanted = wanted.Append(("welds", typeof(BaseWeld)));
        }
        if (content.IncludeBolts)
        {
            wanted = wanted.Append(("bolt groups", typeof(BoltGroup)));
        }
        foreach (var (kind, type) in wanted)
        {
            int inModel = 0;
            var missing = new List<ModelObject>();
            ModelQueryOperations.WithAutoFetch(() =>
            {
                var selector = model.GetModelObjectSelector();
                var objects = selector.GetAllObjectsWithType(new[] { type });
                while (objects.MoveNext())
                {
                    if (objects.Current is not { } current)
                    {
                        continue;
                    }
                    // Block-out parts (class BlOpCl) count neither as matched nor as missing.
                    if (current is Part p && string.Equals(p.Class, "BlOpCl", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    inModel++;
                    // The IFC reader keys objects by the compressed form of the GUID, so the model
                    // GUID must go through the same Compress before the lookup. A raw GUID would
                    // never match, and every object would be listed as missing.
                    if (!ids.ContainsKey(IfcExportCheck.Compress(current.Identifier.GUID)))
                    {
                        missing.Add(current);
                    }
                }
                // The return value is discarded. WithAutoFetch needs a function, and the counts
                // are gathered by the closure.
                return 0; // WithAutoFetch's generic shape; results come from the closure
            });
            kinds.Add(new IfcCheckKindDto(kind, inModel, inModel - missing.Count, missing.Count,
                missing.Count == 0 ? null
                    : missing.Take(30).Select(Describe).ToList()));
        }
        // Names returns null when the file has no entity of that type; `== true` treats that case
        // as nothing to report.
        if (Names("IFCSITE")?.Any(n => n == "Unknown") == true
            || Names("IFCBUILDING")?.Any(n => n == "Unknown") == true)
        {
            lost.Add("Site, building and storey are 'Unknown': Tekla names them from the model's location breakdown (site, building, storeys): create it with obdedor_location_breakdown (action=set) and export again (locationFrom auto uses it). The project name comes from the project properties (obdedor_set_project_info).");
        }
        return new IfcExportCheckDto(First("IFCPROJECT"), Names("IFCSITE"), Names("IFCBUILDING"),
            Names("IFCBUILDINGSTOREY"), kinds, lost.Count == 0 ? null : lost);
    }

    private static string Describe(ModelObject obj)
    {
        try
        {
            // Select reads the object's properties from the model before they are used in the
            // description. If that fails, the catch falls back to type and ID.
            obj.Select();
            return obj switch
            {
                BaseWeld weld => $"{weld.GetType().Name} {weld.Identifier.ID} {(weld.ShopWeld ? "shop" : "site")} {weld.TypeAbove}/{weld.TypeBelow} size {weld.SizeAbove:0.#}: " + PartLabel(weld.MainObject) + " -> " + PartLabel(weld.SecondaryObject),
                BoltGroup bolts => $"BoltGroup {bolts.Identifier.ID} {bolts.BoltStandard} M{bolts.BoltSize:0.#}: {PartLabel(bolts.PartToBoltTo)} / {PartLabel(bolts.PartToBeBolted)}",
                Part part => $"{part.GetType().Name} {part.Identifier.ID} {part.Name} {part.Profile.ProfileString} class {part.Class}",
                _ => $"{obj.GetType().Name} {obj.Identifier.ID}",
            };
        }
        catch (Exception ex)
        {
            return $"{obj.GetType().Name} {obj.Identifier.ID} ({ex.Message})";
        }
    }

    private static string PartLabel(ModelObject? obj)
    {
        if (obj is not Part p)
        {
            // A null object becomes "(none)", and a non-part object becomes its type and ID.
            return obj is null ? "(none)" : $"{obj.GetType().Name} {obj.Identifier.ID}";
        }
        try
        {
            // Reading the part can throw; fall back to its identifier.
            p.Select();
            return $"{p.Name} {p.Identifier.ID}";
        }
        catch (Exception)
        {
            return $"part {p.Identifier.ID}";
        }
    }

    /// <summary>Exports NC (fabrication-machine) files. Tekla derives the file names from the
    /// parts; with a destination folder the written files are found by comparing that folder
    /// before/after, and can be converted to DXF. The setting is referenced by the name shown in
    /// Tekla's dialog; an unknown name fails and the known setting names are listed.</summary>
    public static CreateNcFilesResultDto CreateNcFiles(
        TSM.Model model,
        string ncSettingsName,
        string? destinationFolder,
        string scope,
        string? dxfSettings = null,
        string? dxfFolder = null)
    {
        string modelPath;
        // If the model info cannot be read, the path falls back to empty. Settings then searches
        // the empty path and a relative "attributes" folder.
        try { modelPath = model.GetInfo().ModelPath ?? string.Empty; }
        catch (Exception) { modelPath = string.Empty; }

        // An explicit destination is created up front; it is also the only way to know where
        // the files went.
        var folder = destinationFolder is null ? string.Empty : NcExport.WithTrailingSeparator(destinationFolder);
        if (destinationFolder is not null)
        {
            Directory.CreateDirectory(folder);
        }
        // Taken before the call so that FilesWrittenSince counts only files written by this
        // export. Older .nc1 files already in the folder are left out.
        var before = DateTime.UtcNow;
        bool ok;
        try
        {
            ok = scope == "selected"
                ? Operation.CreateNCFilesFromSelected(ncSettingsName, folder)
                : Operation.CreateNCFilesFromAll(ncSettingsName, folder);
        }
        catch (Exception ex)
        {
            // On an exception, the known setting labels are returned as well, because a wrong name
            // is a common reason for a throw.
            return new CreateNcFilesResultDto(false, folder, ex.Message, null, null, null, Settings(modelPath), null);
        }
        if (!ok)
        {
            var labels = Settings(modelPath);
            return new CreateNcFilesResultDto(false, folder,
                "Operation.CreateNCFiles returned false: numbering may not be up to date, or the NC setting name is not one Tekla knows. The name is a ROW LABEL of Tekla's NC files dialog (availableSettings), not the .nc file name"
                    + (labels.Count > 0 ? ": " + string.Join(", ", labels.Select(k => $"'{k}'")) + "." : "."),
                null, null, null, labels, null);
        }
        // destinationFolder is optional: Tekla then writes into the folder set in the NC setting,
        // which this call cannot enumerate — report the call's outcome and stop there.
        if (destinationFolder is null)
        {
            return new CreateNcFilesResultDto(true, folder,
                "NC files created in the folder set in the NC setting (no destinationFolder given, so the files are not listed and dxf is not possible).",
                null, null, null, null, null);
        }

        // Only .nc1 files are counted as NC output.
        var nc = NcExport.FilesWrittenSince(folder, "*.nc1", before);
        // Tekla reported success, so Success stays true even with zero files. The setting labels
        // are listed to help pick another setting.
        if (nc.Count == 0)
        {
            // The setting may exclude these parts, or nothing was selected.
            var labels = Settings(modelPath);
            return new CreateNcFilesResultDto(true, folder,
                "Tekla reported success but wrote no .nc1 file here: the setting may exclude these parts (e.g. 'Plates' writes plates only), or nothing was selected. Tekla's log is dstv_nc.log in the model folder.",
                nc, null, null, labels, null);
        }

        var status = $"{nc.Count} NC file(s) written (one per part mark; the quantity is inside each file).";
        if (dxfSettings is null)
        {
            return new CreateNcFilesResultDto(true, folder, status, nc, null, null, null, null);
        }
        // Tekla's DSTV-to-DXF converter from the Tekla installation.
        var converter = Path.Combine(
            TeklaRuntimeDiagnostics.TeklaBinPath ?? string.Empty,
            "applications\\Tekla\\Tools\\DSTVtoDXFConverter\\DSTVtoDXFConverter.exe");
        // By default, DXF files go into a DXF subfolder of the NC folder.
        var dxfOut = NcExport.WithTrailingSeparator(dxfFolder ?? Path.Combine(folder, "DXF"));
        if (!File.Exists(converter))
        {
            return new CreateNcFilesResultDto(true, folder,
                $"{status} DXF NOT made: Tekla's converter was not found at {converter}.",
                nc, dxfOut, null, null, null);
        }
        Directory.CreateDirectory(dxfOut);
        // Same idea for the converter: DXF files older than this moment are not counted as its
        // output.
        var dxfBefore = DateTime.UtcNow;
        // A stuck converter is stopped after five minutes.
        var converted = NcExport.RunConverter(converter, NcExport.ConverterArguments(dxfSettings, folder,
            dxfOut, nc), modelPath, TimeSpan.FromMinutes(5));
        var converterExit = converted.ExitCode;
        var timedOut = converted.TimedOut;
        var converterOutput = converted.Output;
        var dxf = NcExport.FilesWrittenSince(dxfOut, "*.dxf", dxfBefore);
        // NC files that got no DXF counterpart.
        var missing = nc
            .Select(f => Path.GetFileNameWithoutExtension(f) + ".dxf")
            .Where(f => !dxf.Contains(f, StringComparer.OrdinalIgnoreCase))
            .ToList();
        // The timeout message wins over the missing-file list. The missing list shows at most 20
        // names.
        status += (timedOut ? $" The DXF converter was stopped after 5 minutes; {dxf.Count} DXF file(s) were written."
            : missing.Count == 0 ? $" {dxf.Count} DXF file(s) written by Tekla's DSTV-to-DXF converter (settings '{dxfSettings}')."
            : $" {dxf.Count} DXF file(s) written; {missing.Count} missing: {string.Join(", ", missing.Take(20))} (converter exit code {converterExit}; see converterOutput).");
        // Success needs every NC file to have a DXF and no timeout. The converter output is
        // attached only when one of these fails.
        return new CreateNcFilesResultDto(missing.Count == 0 && !timedOut, folder, status,
            nc, dxfOut, dxf, null, missing.Count == 0 && !timedOut ? null : converterOutput);
    }

    private static List<string> Settings(string modelPath)
    {
        // The model folder and its attributes subfolder are always searched, even when the
        // installation folders cannot be read.
        var folders = new List<string> { modelPath, Path.Combine(modelPath, "attributes") };
        try
        {
            // Tekla's own settings live under the installation tree, not the model folder.
            var bin = TeklaRuntimeDiagnostics.TeklaBinPath;
            if (!string.IsNullOrWhiteSpace(bin))
            {
                // The Environments folder is a sibling of the bin folder. For example, a bin path
                // of C:\T\bin\ is trimmed to C:\T\bin, its parent is C:\T, and the result is
                // C:\T\Environments.
                var environments = Path.Combine(Path.GetDirectoryName(bin.TrimEnd('\\', '/'))!, "Environments");
                if (Directory.Exists(environments))
                {
                    folders.AddRange(Directory.GetDirectories(environments, "*", SearchOption.AllDirectories)
                        .Where(d => d.EndsWith("ModelSettings", StringComparison.OrdinalIgnoreCase) || d.EndsWith("system", StringComparison.OrdinalIgnoreCase)));
                }
            }
        }
        catch (Exception)
        {
            // The installation folders are optional; the model folders are still listed.
        }
        return NcExport.SettingLabels(folders);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, and several aliases map to each view. Null or
    /// empty defaults to ReferenceView.
    /// </summary>
    private static Operation.IFCExportViewTypeEnum ParseViewType(string viewType) => viewType?.Trim().ToUpperInvariant() switch
    {
        null or "" or "REFERENCE" or "REFERENCEVIEW" or "REFERENCE_VIEW" => Operation.IFCExportViewTypeEnum.ReferenceView,
        "DESIGNTRANSFER" or "DESIGNTRANSFERVIEW" or "DESIGN" or "DESIGN_TRANSFER_VIEW" => Operation.IFCExportViewTypeEnum.DesignTransferView,
        "PRECAST" or "PRECASTVIEW" or "PRECAST_VIEW" => Operation.IFCExportViewTypeEnum.PrecastView,
        "MEPREFERENCEVIEW" or "MEP_REFERENCE_VIEW" or "MEP_REFERENCE" => Operation.IFCExportViewTypeEnum.MepReferenceView,
        "MEPDESIGNTRANSFERVIEW" or "MEP_DESIGN_TRANSFER_VIEW" or "MEP_DESIGN" => Operation.IFCExportViewTypeEnum.MepDesignTransferView,
        "BRIDGE" or "BRIDGEVIEW" or "BRIDGE_VIEW" => Operation.IFCExportViewTypeEnum.BridgeView,
        _ => throw new ArgumentException($"Unknown IFC view type '{viewType}'. Expected one of: ReferenceView, DesignTransferView, PrecastView, MepReferenceView, MepDesignTransferView, BridgeView.", nameof(viewType)),
    };

    /// <summary>
    /// Null or empty defaults to IFC4. "IFC2x3" is accepted in any case.
    /// </summary>
    private static Operation.IFCExportVersionEnum ParseVersion(string version) => version?.Trim().ToUpperInvariant() switch
    {
        null or "" or "IFC4" => Operation.IFCExportVersionEnum.IFC4,
        "IFC2X3" => Operation.IFCExportVersionEnum.IFC2X3,
        "IFC43" => Operation.IFCExportVersionEnum.IFC43,
        _ => throw new ArgumentException($"Unknown IFC version '{version}'. Expected one of: IFC4, IFC2x3, IFC43.", nameof(version)),
    };
}
