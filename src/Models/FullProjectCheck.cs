/*
 * Positional records carry the results of an IFC export check and of an NC file creation run. They
 * add no logic beyond record equality.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

public sealed record IfcExportCheckDto(
    string ProjectName,
    IReadOnlyList<string> Sites,
    IReadOnlyList<string> Buildings,
    IReadOnlyList<string> Storeys,
    IReadOnlyList<IfcCheckKindDto> Kinds,
    IReadOnlyList<string> Notes);

/// <summary>
/// The optional lists, folder and converter output default to null when a caller omits them.
/// </summary>
public sealed record CreateNcFilesResultDto(
    bool Success,
    string DestinationFolder,
    string Message,
    IReadOnlyList<string>? Files = null,
    string? DxfFolder = null,
    IReadOnlyList<string>? DxfFiles = null,
    IReadOnlyList<string>? AvailableSettings = null,
    string? ConverterOutput = null);
