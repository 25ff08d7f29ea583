using System;
using System.Runtime.CompilerServices;
using Tekla.Structures.Model.Operations;

namespace TeklaMcpServer.Services;

/// <summary>
/// Refuses a write while a Tekla macro is still running, using Tekla's own check
/// (Operation.IsMacroRunning).
/// </summary>
public static class MacroGuard
{
    public const string MacroRunningMessage =
        "A Tekla macro is still running; try again when it has finished.";

    /// <summary>
    /// Throw while a Tekla macro is still running.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ThrowIfMacroRunning()
    {
        // Checked before a write; the caller gets an InvalidOperationException carrying
        // MacroRunningMessage instead of a write that meets a running macro.
        if (Operation.IsMacroRunning())
            throw new InvalidOperationException(MacroRunningMessage);
    }
}
