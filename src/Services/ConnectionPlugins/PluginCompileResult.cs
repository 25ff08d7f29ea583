namespace TeklaMcpServer.Services.ConnectionPlugins;

using System.Collections.Generic;
using TeklaMcpServer.Models;

/// <summary>
/// Result of a Phase-2 compile. No Tekla types in signatures.
/// </summary>
public sealed class PluginCompileResult
{
    /// <summary>
    /// True when the compile succeeded and an assembly was produced.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Absolute path to .dll when compiled or cache-hit.
    /// </summary>
    public string DllPath { get; set; }

    /// <summary>
    /// Absolute path to .cs body on disk after write.
    /// </summary>
    public string BodyPath { get; set; }

    /// <summary>
    /// Shim signature: "Execute(TSModel.Model)"
    /// or "ExecuteAdapter(TSModel.Model, TDrawingHandler.DrawingHandler)".
    /// </summary>
    public string ShimSignature { get; set; }

    /// <summary>
    /// Compile diagnostics; error level when !Success,
    /// warning level when Success but some warnings.
    /// </summary>
    public List<PluginDiagnosticDto> Diagnostics { get; set; } = new();

    /// <summary>
    /// Static violations produced by the write filter during analysis.
    /// </summary>
    public List<ScriptViolationDto> Violations { get; set; } = new();

    /// <summary>
    /// Modifications found by the modification analyser.
    /// </summary>
    public List<ScriptViolationDto> Writes { get; set; } = new();

    /// <summary>
    /// Absolute Plugins folder path.
    /// </summary>
    public string Folder { get; set; }

    /// <summary>
    /// Describes which Tekla version the compile round-tripped against.
    /// </summary>
    public string CompiledAgainst { get; set; } = string.Empty;

    /// <summary>
    /// Total compile-plus-run elapsed in ms.
    /// </summary>
    public long Milliseconds { get; set; }

    /// <summary>
    /// Human-readable one-line summary.
    /// </summary>
    public string Message { get; set; } = string.Empty;
}
