/*
 * Records for an IFC export: the content options to include, the outcome with file state and
 * message, and optional per-kind counts comparing model objects with the exported IFC.
 */
namespace TeklaMcpServer.Models;

public sealed record IfcExportContentOptions(
	bool IncludeBolts,
	bool IncludeWelds,
	bool IncludeRebars,
	bool IncludeAssemblyHierarchy,
	bool IncludeGrids,
	bool IncludeSurfaces,
	string LocationFrom = "auto"
);

/// <summary>
/// Check defaults to null, so a result can be built without comparison data.
/// </summary>
public sealed record ExportIfcResultDto(
	bool Success,
	string OutputFile,
	bool FileExists,
	bool FileCreatedOrUpdated,
	string Message,
	IfcExportCheckDto? Check = null
);

public sealed record IfcCheckKindDto(
	string Kind,
	int InModel,
	int InIfc,
	int Missing,
	System.Collections.Generic.IReadOnlyList<string> MissingExamples
);
