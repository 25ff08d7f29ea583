using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Scripting;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>The outcome of compiling a script: the script, its compilation, its diagnostics and whether it compiled.</summary>
    public sealed record ScriptCompilation(Script<object> Script, Compilation Compilation, List<ScriptDiagnosticDto> Diagnostics, bool Success);
}
