using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;

namespace TeklaMcpServer.Tools;

/// <summary>
/// The size of the loaded tools' ENTIRE <c>tools/list</c> entries. That is the number that
/// matters: the parameters and description every request re-sends, unrelated to whichever tools
/// the grouping hides. It is an absolute number, not a ratio — the way to shrink it is to move
/// background into a knowledge topic and share repeated parameter text.
/// </summary>
public static class ToolListBudget
{
    /// <summary>A single tool's own entry over this is too long, whatever the rest costs.</summary>
    public const int PerToolBytes = 8 * 1024;

    /// <summary>The whole surface over this is worth warning about at startup.</summary>
    public const double DefaultTotalKb = 420;

    /// <summary>
    /// The UTF-8 size of one tool's entry, serialised with the protocol's own options, so what
    /// <c>Measure</c> counts is what a client receives.
    /// </summary>
    public static int SizeOf(Tool tool) =>
        JsonSerializer.SerializeToUtf8Bytes(tool, McpJsonUtilities.DefaultOptions).Length;

    /// <summary>
    /// <paramref name="Largest"/> and <paramref name="OverPerTool"/> are computed once, here —
    /// <c>Warnings</c> and every other reader share them rather than each repeating the measurement.
    /// </summary>
    public sealed record Report(
        int TotalBytes,
        IReadOnlyList<(string Name, int Bytes)> Largest,
        IReadOnlyList<(string Name, int Bytes)> OverPerTool);

    /// <summary>Measures every tool's <c>tools/list</c> entry.</summary>
    public static Report Measure(IEnumerable<Tool> tools)
    {
        // Each entry is serialised once here; the total, the ranking and the per-tool check all
        // reuse these sizes.
        var sized = tools.Select(t => (t.Name, Bytes: SizeOf(t))).ToList();

        // The entries plus the separating commas and the enclosing brackets.
        int total = sized.Sum(s => s.Bytes) + Math.Max(sized.Count - 1, 0) + 2;

        // Ties on size break by ordinal name, so the "Largest" list and the warning text are
        // stable from run to run.
        var by = sized.OrderByDescending(s => s.Bytes).ThenBy(s => s.Name, StringComparer.Ordinal).ToList();
        // An empty tool list gives TotalBytes 2 (just the brackets) and two empty lists, so
        // Warnings returns nothing.
        return new Report(
            TotalBytes: total,
            Largest: by.Take(5).ToList(),
            OverPerTool: by.Where(s => s.Bytes > PerToolBytes).ToList());
    }

    /// <summary>
    /// The overflow lines. Empty once the listing is within both limits.
    /// </summary>
    public static IReadOnlyList<string> Warnings(Report report, double totalBudgetKb)
    {
        var warnings = new List<string>();

        if (report.OverPerTool.Count > 0)
        {
            warnings.Add(
                $"{report.OverPerTool.Count} tool(s) have a tools/list entry over {PerToolBytes / 1024} KB, which every request re-sends: " +
                string.Join(", ", report.OverPerTool.Select(Describe)) +
                ". Move background into a knowledge topic (tekla://knowledge/<topic>) and share repeated parameter text (ParamText).");
        }

        // A budget of zero or below turns the total check off; the per-tool check above still
        // applies.
        if (totalBudgetKb > 0 && report.TotalBytes > totalBudgetKb * 1024)
        {
            warnings.Add(
                $"The full tools/list (every group) is {(report.TotalBytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture)} KB, over the budget of " +
                $"{totalBudgetKb.ToString("0.#", CultureInfo.InvariantCulture)} KB (tools.listBudgetKb). " +
                $"Largest: {string.Join(", ", report.Largest.Select(Describe))}.");
        }

        return warnings;
    }

    /// <summary>
    /// Sizes are in KB to one decimal: a 9216-byte entry reads "name (9.0 KB)".
    /// </summary>
    private static string Describe((string Name, int Bytes) tool) =>
        $"{tool.Name} ({(tool.Bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture)} KB)";
}
