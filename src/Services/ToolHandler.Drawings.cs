using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Pure, TeklaHost-independent math for the drawing-geometry extraction tools.
/// Kept separate so it can be unit-tested without MarshalByRef drawing objects.
/// </summary>
public static class DrawingReadGeometry
{
    public const int MaxSegmentsPerSet = 100;
    public const int MaxSegmentsPerCall = 2000;
    /// <summary>Whole-extraction time budget in seconds.</summary>
    public const double DimensionSecondsPerCall = 10.0;
    public const int MaxRelatedIds = 20;

    /// <summary>Straight-line distance, or the component perpendicular to the
    /// provided dimension-up vector when one is available (the axis that
    /// dimension actually measures, e.g. a member cross-section width).</summary>
    public static double ComputedValue(
        double startX, double startY, double endX, double endY,
        double? upX, double? upY)
    {
        double dx = endX - startX, dy = endY - startY;
        if (upX.HasValue && upY.HasValue && !double.IsNaN(upX.Value) && !double.IsNaN(upY.Value))
        {
            double ulen = System.Math.Sqrt(upX.Value * upX.Value + upY.Value * upY.Value);
            // A zero-length up vector has no direction, so the plain length is used instead.
            if (ulen > 1e-9)
                return System.Math.Round(System.Math.Abs((dx * upY.Value - dy * upX.Value) / ulen), 1);
        }
        return System.Math.Round(System.Math.Sqrt(dx * dx + dy * dy), 1);
    }

    /// <summary>Picks the mark's primary modelLink ("Part" first, otherwise the
    /// first resolved model object) and the capped "others" id list (the
    /// remaining model refs).</summary>
    public static MarkModelLink ChooseMarkLink(
        IEnumerable<(string Type, int? ModelId, string ModelGuid)> related)
    {
        // Refs without an id, or with id zero or below, are dropped before choosing, so an empty
        // result means no usable ref.
        var list = related.Where(r => r.ModelId.HasValue && r.ModelId.Value > 0).ToList();
        if (list.Count == 0)
            return new MarkModelLink(null, null, null, null);
        var first = list.FirstOrDefault(r => string.Equals(r.Type, "Part", System.StringComparison.Ordinal));
        // A tuple is a struct, so a missing "Part" yields default with null ModelId; that is the
        // signal to fall back to the first entry, which the filter guarantees has an id.
        if (!first.ModelId.HasValue)
            first = list[0];
        // Every entry sharing the primary's id is excluded, duplicates collapse, and at most
        // MaxRelatedIds remain.
        var others = list.Select(r => r.ModelId.Value)
            .Where(id => id != first.ModelId.Value)
            .Distinct()
            .Take(MaxRelatedIds)
            .ToList();
        // An empty others list is returned as null, not an empty list.
        return new MarkModelLink(first.ModelId, first.ModelGuid, first.Type,
            others.Count > 0 ? others : null);
    }
}

/// <summary>
/// Primary modelLink fields.
/// </summary>
public sealed record MarkModelLink(
    int? ModelId, string? ModelGuid, string? Type, IReadOnlyList<int>? Others);
