// Stand-in for the CAD host's macro runtime (Tekla.Macros.Runtime), written from the program's callers: the entry point
// of a macro file the server writes and the runtime handed to it. The host's macro engine that finds and runs the entry
// point is not rebuilt; this lets a written macro compile against the host's bin folder as the host's compiler takes it.
using System;

namespace Tekla.Macros.Runtime
{
    /// <summary>Marks the static method the host runs when the macro is started.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MacroEntryPointAttribute : Attribute
    {
    }

    /// <summary>The host's runtime, handed to the macro's entry point.</summary>
    public interface IMacroRuntime
    {
    }
}
