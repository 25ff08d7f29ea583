using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Parts that cross a grid intersection: "what is this A/1 column", asked in grid vocabulary.
    /// One model query finds the candidates, then one in-process pass checks them.
    /// </summary>
    public static class GridPartsOperations
    {
        private const double FullHeight = 1e6;

        /// <summary>Largest page of parts one call returns.</summary>
        public const int MaxParts = 200;

        /// <summary>
        /// Most candidate parts inspected before the search stops and reports that it is partial.
        /// </summary>
        public const int MaxCandidates = 20000;

        /// <summary>
        /// Hard ceiling on one search, as a budget the loop checks.
        /// </summary>
        public static readonly TimeSpan SearchBudget = TimeSpan.FromSeconds(30);

        /// <summary>
        /// One page over <paramref name="total"/> rows: where it starts, how many rows it holds, and
        /// the offset of the next page (null when this page reaches the end).
        /// </summary>
        public static (int Start, int Count, int? NextOffset) PageOf(int total, int offset, int maxResults)
        {
            // Clamping keeps the page inside the list: an offset past the end or below zero yields
            // an empty or first page instead of an index error. Example: total 5, offset 4,
            // maxResults 3 gives start 4, count 1, next null.
            var start = Math.Max(0, Math.Min(offset, total));
            // A non-positive maxResults gives a zero count, never a negative one.
            var count = Math.Max(0, Math.Min(maxResults, total - start));
            // A page that reaches the last row reports no next offset, so callers stop paging
            // exactly at the end.
            int? next = start + count >= total ? (int?)null : start + count;
            return (start, count, next);
        }

        /// <summary>One page of the parts at a grid intersection, for one wire request.</summary>
        public static GridPartsResultDto Find(
            Model model, string grid, string level, double? z, double radius, int maxResults, int offset = 0)
        {
            return GlobalPlane.Run(model, () =>
            {
                var p = new PartsSearch(grid, level, z);
                var candidates = model.GetPhysicalObjects().OfType<Part>()
                    .Where(part => p.Reaches(part, radius));

                var matches = new List<(Part part, double along, double offset, double length)>();
                var partial = new List<string>();
                var truncated = false;
                var budget = Stopwatch.StartNew();

                foreach (var part in candidates)
                {
                    // Both limits stop the walk early and mark the result truncated, so
                    // totalMatching then counts only the parts seen so far.
                    if (p.Inspected >= MaxCandidates) { truncated = true; break; }
                    if (budget.Elapsed > SearchBudget) { truncated = true; break; }

                    try
                    {
                        // primary only - a plate, rebar, weld or bolt is not a single "what".
                        if (!(part is Beam)) continue;

                        string cross;
                        double along;
                        if (!p.Cross(part, out cross, out along, partial)) continue;
                        // Only parts whose crossing lies within the radius of the requested height
                        // count as at this intersection.
                        if (Math.Abs(along - p.Height) > radius) continue;

                        matches.Add((part, along, 0, p.PartLength(part)));
                    }
                    catch (Exception ex)
                    {
                        // One bad part is logged and skipped so it cannot abort the whole search.
                        ObdedorLog.WarnExceptionOncePerDay("grid_parts.part",
                            "skipping an unreadable part (ID " + part.Identifier.ID + ")", ex);
                    }
                }

                // Ordering by height, then offset, then ID gives a stable order, so successive
                // offsets page through the same sequence without repeats or gaps.
                var ordered = matches
                    .OrderBy(m => m.along)
                    .ThenBy(m => m.offset)
                    .ThenBy(m => m.part.Identifier.ID)
                    .ToList();

                var totalMatching = ordered.Count;
                var (start, count, _) = PageOf(totalMatching, offset, maxResults);
                var sample = new List<PartNearPointDto>(count);
                for (var i = start; i < start + count; i++)
                {
                    var m = ordered[i];
                    sample.Add(new PartNearPointDto(
                        modelObjectId: m.part.Identifier.ID,
                        guid: m.part.Identifier.GUID.ToString(),
                        position: "Z=" + Math.Round(m.along, 3),
                        offset: Math.Round(m.offset, 3),
                        name: m.part.Name ?? "",
                        @class: m.part.Class ?? ""));
                }

                return new GridPartsResultDto(
                    radius: p.Radius,
                    totalMatching: totalMatching,
                    results: sample,
                    truncated: truncated,
                    point: p.Plane.Describe(),
                    line: p.Line.Describe(),
                    height: Math.Round(p.Height, 3),
                    xCrossing: Math.Round(p.X, 3),
                    yCrossing: Math.Round(p.Y, 3));
            });
        }
    }
}
