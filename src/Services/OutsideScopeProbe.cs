using System;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    // Answers whether a part outside the given scope lies near a point, caching answers on a
    // 200 mm grid and bounding model queries by MaxChecks.
    internal sealed class OutsideScopeProbe
    {
        public const int MaxChecks = 200;

        private const double Margin = 300.0;

        private Tekla.Structures.Model.Model _model;
        private readonly HashSet<int> _inScope;
        private readonly Dictionary<(long, long, long), bool> _answers;
        private int _checks;

        public OutsideScopeProbe(Tekla.Structures.Model.Model model, IEnumerable<int> inScope)
        {
            _model = model;
            _inScope = new HashSet<int>(inScope);
            _answers = new Dictionary<(long, long, long), bool>();
        }

        // True = some outside part touches the point; false = none within reach; null = budget spent or query failed
        public bool? Probe(double[] p, double halfSection)
        {
            // Coordinates round to the nearest 200 mm cell, so (250, 90, -310) maps to cell (1, 0,
            // -2); nearby points share one cached answer, whatever their halfSection.
            var key = ((long)Math.Round(p[0] / 200.0), (long)Math.Round(p[1] / 200.0), (long)Math.Round(p[2] / 200.0));
            if (_answers.TryGetValue(key, out var known)) return known;
            // Cached cells are answered even after the budget is spent; only new cells count
            // against MaxChecks.
            if (_checks >= MaxChecks) return null;
            _checks++;
            // For halfSection 150 the box extends 450 mm each way from the point.
            var reach = halfSection + Margin;
            try
            {
                var selector = _model.GetModelObjectSelector();
                var enumerator = selector.GetObjectsByBoundingBox(
                    new Point(p[0] - reach, p[1] - reach, p[2] - reach),
                    new Point(p[0] + reach, p[1] + reach, p[2] + reach));
                var touching = false;
                // The loop stops at the first touching part, so later parts are never read.
                while (!touching && enumerator.MoveNext())
                {
                    if (!(enumerator.Current is Part part) || _inScope.Contains(part.Identifier.ID)) continue;
                    // The box is a prefilter; for beams the real test is the distance to the beam line
                    touching = !(part is Beam beam) || ToSegment(p, beam.StartPoint, beam.EndPoint) <= reach + 500.0;
                }
                // Failed queries are not cached, but they still used up a check.
                _answers[key] = touching;
                return touching;
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                return null;
            }
        }

        private static double ToSegment(double[] p, Point a, Point b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            double lenSq = dx * dx + dy * dy + dz * dz;
            // A zero-length beam is measured to its start point; u is clamped so the nearest point
            // stays on the segment.
            double u = lenSq < 1e-9 ? 0.0 : Math.Max(0.0, Math.Min(1.0,
                ((p[0] - a.X) * dx + (p[1] - a.Y) * dy + (p[2] - a.Z) * dz) / lenSq));
            double ex = a.X + u * dx - p[0], ey = a.Y + u * dy - p[1], ez = a.Z + u * dz - p[2];
            return Math.Sqrt(ex * ex + ey * ey + ez * ez);
        }
    }
}
