using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;
using Tekla.Structures.Geometry3d;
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

        /// <summary>
        /// One page of the parts at a grid intersection, nearest the vertical grid line first: each with its
        /// profile, bottom and top height and plan distance from the line. Without a level or height the
        /// whole height is searched.
        /// </summary>
        public static GridPartsResultDto Find(
            Model model, string grid, string level, double? z, double radius, int maxResults, int offset = 0)
        {
            return GlobalPlane.Run(model, () =>
            {
                bool fullHeight = level == null && z == null && PlaceReference.Parse(grid, "grid").LevelZ == null;
                var (point, error) = GridOperations.Resolve(model, new[] { new LocationDto(Z: fullHeight ? 0 : z, Grid: grid, Level: level) })[0];
                if (point is null)
                    throw new ModelEditValidationException(error ?? "grid \"" + grid + "\" could not be resolved.");

                double low = fullHeight ? -FullHeight : point.Z - radius;
                double high = fullHeight ? FullHeight : point.Z + radius;
                ModelObjectEnumerator found = model.GetModelObjectSelector().GetObjectsByBoundingBox(
                    new Point(point.X - radius, point.Y - radius, low), new Point(point.X + radius, point.Y + radius, high));

                var parts = new List<GridPartDto>();
                var truncated = false;
                var inspected = 0;
                var budget = Stopwatch.StartNew();
                while (found.MoveNext())
                {
                    // Both limits stop the walk early and mark the result truncated.
                    if (++inspected > MaxCandidates || budget.Elapsed > SearchBudget) { truncated = true; break; }
                    if (found.Current is not Part part) continue;
                    try
                    {
                        Solid solid = part.GetSolid();
                        double distance = PlanDistance(part, solid, point.X, point.Y);
                        if (distance > radius) continue;
                        parts.Add(new GridPartDto(part.Identifier.GUID.ToString(), part.Identifier.ID, part.GetType().Name,
                            Kind(part), part.Name ?? string.Empty, part.Profile?.ProfileString ?? string.Empty,
                            part.Material?.MaterialString ?? string.Empty, Math.Round(distance, 1),
                            Math.Round(solid.MinimumPoint.Z, 1), Math.Round(solid.MaximumPoint.Z, 1)));
                    }
                    catch (Exception)
                    {
                        // One unreadable part is skipped so it cannot abort the whole search.
                    }
                }

                // Nearest first, then by id, so successive offsets page through the same order.
                var ordered = parts.OrderBy(p => p.Distance).ThenBy(p => p.Id).ToList();
                var (start, count, next) = PageOf(ordered.Count, offset, maxResults);
                string message = ordered.Count == 0
                    ? $"No part within {radius:0.#} mm of grid {grid}" + (fullHeight ? "." : " at that height.")
                    : $"{ordered.Count} part(s) within {radius:0.#} mm of grid {grid}, nearest first; {count} listed."
                        + (next.HasValue ? $" Call again with offset {next} for more." : string.Empty);
                if (truncated)
                    message += " The search stopped early, so more parts may be there: narrow it with level or z.";
                return new GridPartsResultDto(grid, level, point, radius, ordered.GetRange(start, count), message,
                    truncated, ordered.Count, next);
            });
        }

        /// <summary>A beam's axis direction in words; any other part by its kind.</summary>
        private static string Kind(Part part)
        {
            if (part is not Beam beam) return part is ContourPlate ? "plate" : part.GetType().Name.ToLowerInvariant();
            double dx = beam.EndPoint.X - beam.StartPoint.X, dy = beam.EndPoint.Y - beam.StartPoint.Y, dz = beam.EndPoint.Z - beam.StartPoint.Z;
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (length < 1e-9) return "beam";
            double rise = Math.Abs(dz) / length;
            return rise > 0.99 ? "vertical" : rise < 0.01 ? "horizontal" : "inclined";
        }

        /// <summary>
        /// How far the vertical line at (x, y) passes from a beam's axis in plan (0 where a vertical member
        /// stands on it), or from any other part's plan box.
        /// </summary>
        private static double PlanDistance(Part part, Solid solid, double x, double y)
        {
            if (part is Beam beam)
            {
                double ax = beam.StartPoint.X, ay = beam.StartPoint.Y;
                double dx = beam.EndPoint.X - ax, dy = beam.EndPoint.Y - ay;
                double lengthSquared = dx * dx + dy * dy;
                double t = lengthSquared < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / lengthSquared));
                double px = ax + t * dx - x, py = ay + t * dy - y;
                return Math.Sqrt(px * px + py * py);
            }
            double outX = Math.Max(0, Math.Max(solid.MinimumPoint.X - x, x - solid.MaximumPoint.X));
            double outY = Math.Max(0, Math.Max(solid.MinimumPoint.Y - y, y - solid.MaximumPoint.Y));
            return Math.Sqrt(outX * outX + outY * outY);
        }
    }
}
