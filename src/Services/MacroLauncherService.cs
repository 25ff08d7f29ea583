using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One `;`-separated macro path from the request's `<c>macroName</c>`,
    /// validated against `macros/` and the allow-pin.
    /// </summary>
    /// <param name="MacroName">The trimmed `macroName` value, shown verbatim in audit entries.</param>
    /// <param name="Segments">The validated `;`-separated paths.</param>
    public sealed record MacroRequest(string MacroName, IReadOnlyList<string> Segments);

    /// <summary>
    /// Allow-list evaluation result: whether the macro name is allowed and the
    /// ASCII-lowercase pins to match the script-half hash against.
    /// </summary>
    /// <param name="Allowed">True when the name matches an allow-list entry or a "*" entry.</param>
    /// <param name="Sha256Pins">The pins, ASCII-lowercase.</param>
    public sealed record MacroAllowMatch(bool Allowed, IReadOnlyList<string> Sha256Pins);

    /// <summary>
    /// The launch decision map, evaluated once by the
    /// planner: launch option plus everything else the planner computed.
    /// </summary>
    /// <param name="Option">The XS_MACRO_DIRECTORY value the plan was resolved against.</param>
    /// <param name="Roots">The XS_MACRO_DIRECTORY folders, normalised, leading missing folders dropped.</param>
    /// <param name="File">The chosen target file under the first folder.</param>
    /// <param name="Argument">The RunMacro argument: the file's path relative to the "modeling" subfolder ("..\" first for a file outside it).</param>
    /// <param name="Sha256Pins">The declared pins, ASCII-lowercase.</param>
    public sealed record MacroRunPlan(
        string Option,
        IReadOnlyList<MacroRoot> Roots,
        MacroFile File,
        string Argument,
        IReadOnlyList<string> Sha256Pins);

    /// <summary>
    /// The in-lock release check: the content hash, the
    /// pin verdict, and the ContentLock that holds the macro lock in shared
    /// mode. The caller must Dispose it exactly once.
    /// </summary>
    /// <param name="Sha256">The 64-hex content hash.</param>
    /// <param name="PinVerified">True when allow-pinning is disabled or the hash is pinned.</param>
    /// <param name="ContentLock">The content lock, for the caller to Dispose exactly once.</param>
    public sealed record MacroRunCheck(string Sha256, bool PinVerified, IDisposable ContentLock = null);
}
