using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One `;`-separated macro path from the request's `<c>macroName</c>`,
    /// validated against `macros/` and the allow-pin (spec sections 3.2, 3.8).
    /// </summary>
    /// <param name="MacroName">The trimmed `macroName` value, shown verbatim in audit entries.</param>
    /// <param name="Segments">The validated `;`-separated paths.</param>
    public sealed record MacroRequest(string MacroName, IReadOnlyList<string> Segments);

    /// <summary>
    /// Allow-pin evaluation result: whether a content pin is present and the
    /// ASCII-lowercase pins to match the script-half hash against (spec
    /// section 3.8).
    /// </summary>
    /// <param name="Allowed">True when `allow.sha256` holds at least one pin.</param>
    /// <param name="Sha256Pins">The pins, ASCII-lowercase.</param>
    public sealed record MacroAllowMatch(bool Allowed, IReadOnlyList<string> Sha256Pins);

    /// <summary>
    /// The launch decision map from spec section 3.4, evaluated once by the
    /// planner: launch option plus everything else the planner computed.
    /// </summary>
    /// <param name="Option">"Model", "Drawing", "SingleRootAttribute", or "POProperties".</param>
    /// <param name="Roots">Launch roots, original casing, macros/-containment verified.</param>
    /// <param name="File">The chosen target file relative to its root, or null for POProperties.</param>
    /// <param name="Argument">The ';'-joined root display names; null for POProperties.</param>
    /// <param name="Sha256Pins">The declared pins, ASCII-lowercase.</param>
    public sealed record MacroRunPlan(
        string Option,
        IReadOnlyList<MacroRoot> Roots,
        MacroFile File,
        string Argument,
        IReadOnlyList<string> Sha256Pins);

    /// <summary>
    /// The in-lock release check from spec section 3.8: the content hash, the
    /// pin verdict, and the ContentLock that holds the macro lock in shared
    /// mode. The caller must Dispose it exactly once.
    /// </summary>
    /// <param name="Sha256">The 64-hex content hash.</param>
    /// <param name="PinVerified">True when allow-pinning is disabled or the hash is pinned.</param>
    /// <param name="ContentLock">The content lock, for the caller to Dispose exactly once.</param>
    public sealed record MacroRunCheck(string Sha256, bool PinVerified, IDisposable ContentLock = null);
}
