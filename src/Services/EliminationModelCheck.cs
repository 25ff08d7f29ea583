namespace TeklaMcpServer.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Model agreement check for sessions bound by elimination.
///
/// When the bound process was matched by elimination, the model this server's channel reaches is compared
/// with the model the bound process shows. A disagreement yields a refusal (or warning) text together with
/// remediation advice.
/// </summary>
public sealed class EliminationMismatch
{
    /// <summary>The pid of a live instance that shows the model this server's channel reaches, when one was found.</summary>
    public int? ReachedPid { get; set; }

    /// <summary>The model this server's channel reaches.</summary>
    public string ReachedModel { get; set; } = string.Empty;

    /// <summary>Name of the model the bound process shows.</summary>
    public string TitleModel { get; set; } = string.Empty;

    /// <summary>The observation text describing the disagreement.</summary>
    public string Core { get; set; } = string.Empty;

    /// <summary>Appended remediation naming the MCP tools and configuration.</summary>
    public string Advice { get; set; } = string.Empty;

    /// <summary>Full refusal text: observation, then remediation.</summary>
    public string Refusal => "Refused: " + Core + " Nothing was changed. " + Advice;

    /// <summary>Warning string when the read succeeded but the title disagrees.</summary>
    public string Warning =>
        "This answer was read from model " + ReachedModel +
        ", which this server's channel reaches; " +
        Core.Substring(0, 1).ToLowerInvariant() + Core.Substring(1) +
        " Writes are refused until this is resolved. " + Advice;
}

public static class EliminationModelCheck
{
    /// <summary>
    /// Returns null when the models agree or either model is unknown. Otherwise it returns the
    /// mismatch with its refusal and warning text.
    /// </summary>
    public static EliminationMismatch? Check(
        string matchedBy,
        string session,
        int? boundPid,
        string readName,
        string readPath,
        string titleName,
        string titlePath,
        IReadOnlyList<TeklaInstance> instances)
    {
        // Treats the title as unconfirmed, so the prefix rules apply.
        return Check(matchedBy, session, boundPid, readName, readPath, titleName, titlePath, instances, false);
    }

    /// <param name="titleConfirmed">
    /// True when the title was read live. The prefix rules that reconcile a title with the read model are
    /// then not applied.
    /// </param>
    public static EliminationMismatch? Check(
        string matchedBy,
        string session,
        int? boundPid,
        string readName,
        string readPath,
        string titleName,
        string titlePath,
        IReadOnlyList<TeklaInstance> instances,
        bool titleConfirmed)
    {
        // Only sessions bound by elimination are checked, and every other match kind returns null.
        if (matchedBy != "elimination")
        {
            return null;
        }

        string? read = InstanceRestart.ModelText(readName, readPath);
        string? title = InstanceRestart.ModelText(titleName, titlePath);

        // Unknown models and agreeing models stay silent.
        if (read is null || title is null || !Differs(readName, readPath, titleName, titlePath, titleConfirmed))
        {
            return null;
        }

        // Another live instance that shows the model this server's channel actually reaches.
        TeklaInstance? reached = instances is null ? null : instances.FirstOrDefault(i =>
            i.Live &&
            i.Pid != boundPid &&
            InstanceRestart.ModelText(i.ModelName, i.ModelPath) is not null &&
            InstanceRestart.SameModel(readName, readPath, i.ModelName, i.ModelPath));

        string bound = boundPid is int bp ? bp.ToString(CultureInfo.InvariantCulture) : "?";
        string sess = string.IsNullOrEmpty(session) ? "?" : session;
        // The trimmed path is appended in parentheses only when it adds something beyond the model
        // text, for example "Bridge (C:\Models\Bridge)".
        string read2 = read + (!string.IsNullOrWhiteSpace(readPath) &&
                               !string.Equals(read, readPath.Trim(), StringComparison.Ordinal)
            ? " (" + readPath.Trim() + ")"
            : string.Empty);
        string title2 = title + (!string.IsNullOrWhiteSpace(titlePath) &&
                               !string.Equals(title, titlePath.Trim(), StringComparison.Ordinal)
            ? " (" + titlePath.Trim() + ")"
            : string.Empty);

        var result = new EliminationMismatch
        {
            ReachedModel = read,
            TitleModel = title,
            ReachedPid = reached?.Pid,
        };

        result.Core =
            "This server's channel session " + sess + " reaches model " + read2 +
            ", but the Tekla Structures process it was matched to (pid " + bound + ", matched by elimination " +
            "because its channel host cannot be read) shows model " + title2 + ".";

        result.Advice =
            "Call obdedor_bind_instance(pid=" +
            ((reached?.Pid ?? boundPid)?.ToString(CultureInfo.InvariantCulture) ?? "...") +
            ") to choose the Tekla Structures to work in" +
            (reached != null
                ? " (pid " + reached.Pid!.Value.ToString(CultureInfo.InvariantCulture) + " shows " + read + ")"
                : string.Empty) +
            ", or set teklaInstance to session:<name> " +
            "(TEKLA_MCP_TEKLA_INSTANCE or config.json) and restart the MCP server; " +
            "MibeTia.exe --probe-instances=verify lists which model each channel reaches.";

        return result;
    }

    /// <param name="titleConfirmed">
    /// True when the title came from a live read; the prefix rules below are then skipped.
    /// </param>
    public static bool Differs(string readName, string readPath, string titleName, string titlePath, bool titleConfirmed)
    {
        // An unknown model on either side, or one that SameModel accepts, never counts as a
        // disagreement.
        if (InstanceRestart.ModelText(readName, readPath) is null ||
            InstanceRestart.ModelText(titleName, titlePath) is null ||
            InstanceRestart.SameModel(readName, readPath, titleName, titlePath))
        {
            return false;
        }

        // True whenever both paths are present; the folders themselves are not compared here.
        bool sameFolder = !string.IsNullOrWhiteSpace(readPath) && !string.IsNullOrWhiteSpace(titlePath);
        bool rootsDiffer = sameFolder && RootKindsDiffer(readPath, titlePath);

        // The prefix rules only apply while the title is unconfirmed. A live title must agree
        // through SameModel or the root-kind rule below.
        if (!titleConfirmed)
        {
            // A path that begins the title names the same model plainly.
            if (StartsWithModel(titlePath, readPath, nameOnly: false))
            {
                return false;
            }

            // Absent either path, or with paths on different root kinds, the name beginning the title
            // (or its last path segment) names the same model.
            bool pathAbsentOrForeign = !sameFolder || rootsDiffer;
            if (pathAbsentOrForeign)
            {
                if (StartsWithModel(titleName, readName, nameOnly: true) ||
                    StartsWithModel(LastSegment(titlePath), readName, nameOnly: true))
                {
                    return false;
                }
            }
        }

        // A folder on a different root kind than the model is the same model when the folder names and the
        // normalised model names agree.
        return !rootsDiffer ||
            !string.Equals(LastSegment(readPath), LastSegment(titlePath), StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(readName) &&
             !string.IsNullOrWhiteSpace(titleName) &&
             !string.Equals(TeklaInstances.NormalizeModelName(readName), TeklaInstances.NormalizeModelName(titleName), StringComparison.OrdinalIgnoreCase));
    }

    private static bool StartsWithModel(string? title, string? read, bool nameOnly)
    {
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(read))
        {
            return false;
        }

        string t = title!.Trim();
        // For a name, the read side is normalised before the prefix test. For a path, trailing
        // slashes are dropped so that "C:\M\" still begins "C:\M - Tekla".
        string r = nameOnly ? TeklaInstances.NormalizeModelName(read) : read!.Trim().TrimEnd('\\', '/');
        if (r.Length == 0 || !t.StartsWith(r, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The title carries the model either bare or set off by the separators Tekla Structures uses.
        string rest = t.Substring(r.Length);
        // Accepts an exact match or one of the separators that follow a model name in a title: "*"
        // or " *", " - " or "  -". Any other continuation, such as "Model2" against "Model", is
        // not a match.
        return rest.Length == 0 ||
            rest.StartsWith("*", StringComparison.Ordinal) ||
            rest.StartsWith(" *", StringComparison.Ordinal) ||
            rest.StartsWith(" - ", StringComparison.Ordinal) ||
            rest.StartsWith("  -", StringComparison.Ordinal);
    }

    private static bool RootKindsDiffer(string? a, string? b) => IsUnc(a) && IsDrive(b) || IsDrive(a) && IsUnc(b);

    /// <summary>
    /// The caller must pass a non-null path; Differs does this only after checking for whitespace.
    /// </summary>
    private static bool IsUnc(string? path) => path!.Trim().StartsWith("\\\\", StringComparison.Ordinal);

    private static bool IsDrive(string? path)
    {
        string p = path!.Trim();
        // Means a drive letter followed by a colon, such as "C:".
        return p.Length >= 2 && p[1] == ':' && char.IsLetter(p[0]);
    }

    private static string? LastSegment(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Trailing separators are stripped first, so "C:\M\Bridge\" yields "Bridge" rather than an
        // empty string.
        var p = path!.Trim().TrimEnd('\\', '/');
        // Both separator kinds count, so "a/b\c" yields "c". A path with no separator is returned
        // whole.
        int index = p.LastIndexOfAny(new char[] { '\\', '/' });
        return index < 0 ? p : p.Substring(index + 1);
    }
}
