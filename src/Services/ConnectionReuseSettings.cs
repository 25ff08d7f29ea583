using System;
using System.Collections.Generic;
using System.Globalization;

namespace TeklaMcpServer.Services;

/// <summary>
/// What the save-repeat reminder does, and how often.
///
/// <para>Four settings: whether repeated connections are offered for saving back
/// to the library, after how many repeats, in which scope, and whether pictures
/// are made.</para>
///
/// <para>The variables are <c>TEKLA_MCP_CONNECTION_REPEAT_SAVE</c>
/// (<c>ask</c> / <c>auto</c> / <c>off</c>),
/// <c>TEKLA_MCP_CONNECTION_REPEAT_SAVE_AFTER</c> (a whole number of repeats,
/// default 2, between 1 and 1000), <c>TEKLA_MCP_CONNECTION_REPEAT_SAVE_SCOPE</c>
/// (<c>project</c> / <c>office</c>) and <c>TEKLA_MCP_CONNECTION_PICTURES</c>
/// (<c>true</c> / <c>false</c>). An unreadable value falls back to the default
/// with a note.</para>
/// </summary>
public sealed record ConnectionReuseSettings(
    string RepeatSave,
    int RepeatSaveAfter,
    string RepeatSaveScope,
    bool Pictures)
{
    public const string AskMode = "ask";
    public const string AutoMode = "auto";
    public const string OffMode = "off";

    public const string RepeatSaveVariable = "TEKLA_MCP_CONNECTION_REPEAT_SAVE";
    public const string RepeatSaveAfterVariable = "TEKLA_MCP_CONNECTION_REPEAT_SAVE_AFTER";
    public const string RepeatSaveScopeVariable = "TEKLA_MCP_CONNECTION_REPEAT_SAVE_SCOPE";
    public const string PicturesVariable = "TEKLA_MCP_CONNECTION_PICTURES";

    public const int DefaultAfter = 2;
    public const int MaxAfter = 1000;

    /// <summary>
    /// The defaults: ask after two repeats, in the project scope, with pictures.
    /// </summary>
    public static readonly ConnectionReuseSettings Default =
        new(RepeatSave: AskMode, RepeatSaveAfter: DefaultAfter, RepeatSaveScope: "project", Pictures: true);

    /// <summary>
    /// The effective settings. The environment wins over what the client sent, and
    /// neither a missing value nor a bad one stops the server starting.
    /// </summary>
    public static ConnectionReuseSettings From(
        string? repeatSave, int? after, string? scope, bool? pictures,
        Func<string, string?> variable, List<string> problems)
    {
        // An empty variable counts as unset, so the client value is used; a non-empty variable
        // always wins over it.
        var mode = variable(RepeatSaveVariable) is { Length: > 0 } rv ? rv : repeatSave;
        mode = mode?.Trim().ToLowerInvariant();
        // Only a non-null value outside the three modes gives a note; null falls to the default
        // without one.
        if (mode is not null and not AskMode and not AutoMode and not OffMode)
        {
            problems.Add($"connections.repeatSave '{mode}' is not ask, auto or off; ask is used.");
            mode = null;
        }

        int? count = after;
        if (variable(RepeatSaveAfterVariable) is { Length: > 0 } cv)
        {
            // When the variable cannot be parsed, the value the client sent still stands rather
            // than the default.
            if (int.TryParse(cv.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                count = n;
            else
                problems.Add($"{RepeatSaveAfterVariable}={cv} is not a whole number; ignored.");
        }
        // A null count stays null here, because the pattern does not match null; the default is
        // applied at the end. For example, 0 or 1001 gives a note and then 2.
        if (count is < 1 or > MaxAfter)
        {
            problems.Add("connections.repeatSaveAfter " + count.Value.ToString(CultureInfo.InvariantCulture) +
                " is outside 1-" + MaxAfter.ToString(CultureInfo.InvariantCulture) +
                "; " + DefaultAfter.ToString(CultureInfo.InvariantCulture) + " is used.");
            count = null;
        }

        // The same rule as the mode: the variable wins when it is non-empty, and the value is
        // trimmed and lowercased before it is checked.
        var sc = variable(RepeatSaveScopeVariable) is { Length: > 0 } sv ? sv : scope;
        sc = sc?.Trim().ToLowerInvariant();
        if (sc is not null and not "project" and not "office")
        {
            problems.Add($"connections.repeatSaveScope '{sc}' is not project or office; project is used.");
            sc = null;
        }

        var pic = pictures;
        if (variable(PicturesVariable) is { Length: > 0 } pv)
        {
            // bool.TryParse ignores case, so "True" and "FALSE" are read; "1" or "yes" gives a
            // note and keeps the client value.
            if (bool.TryParse(pv.Trim(), out var b))
                pic = b;
            else
                problems.Add($"{PicturesVariable}={pv} is not true or false; ignored.");
        }

        // Each field falls back to Default on its own, so one bad setting never resets the others.
        return new ConnectionReuseSettings(
            RepeatSave: mode ?? Default.RepeatSave,
            RepeatSaveAfter: count ?? Default.RepeatSaveAfter,
            RepeatSaveScope: sc ?? Default.RepeatSaveScope,
            Pictures: pic ?? Default.Pictures);
    }
}
