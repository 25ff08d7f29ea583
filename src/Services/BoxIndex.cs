using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// Uniform grid over axis-aligned bounding boxes, for answering "which boxes come within R
/// of this point" without walking all of them. Answers are a superset — every box whose grid
/// cells met the query region's lies inside it — and callers re-test distances exactly.
/// Boxes spanning too many cells, or with non-numeric bounds, are always returned.
/// </summary>
internal sealed class BoxIndex
{
    public const double DefaultCell = 2000.0;
    public const int MaxCellsPerBox = 4096;

    private readonly double _cell;
    private readonly Dictionary<(long, long, long), List<int>> _cells = new();
    private readonly List<int> _big = new();
    private int _count;

    public BoxIndex(double cell = DefaultCell)
    {
        // A zero, negative, NaN or infinite cell size falls back to the default; NaN fails cell >
        // 0.
        _cell = cell > 0 && !double.IsInfinity(cell) ? cell : DefaultCell;
    }

    public int Count => _count;

    public void Add(int index, double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
        // Count includes boxes sent to the big list.
        _count++;
        // Min and max are taken per axis so a box given with swapped corners is still indexed
        // correctly.
        var (x0, x1) = (Cell(Math.Min(minX, maxX)), Cell(Math.Max(minX, maxX)));
        var (y0, y1) = (Cell(Math.Min(minY, maxY)), Cell(Math.Max(minY, maxY)));
        var (z0, z1) = (Cell(Math.Min(minZ, maxZ)), Cell(Math.Max(minZ, maxZ)));
        // The span is computed in double so a large box cannot overflow long. A box 10 cells on
        // each side spans 1000 cells.
        var span = (double)(x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1);
        // NaN in any bound makes the sum NaN. Such boxes, and any above MaxCellsPerBox, go in the
        // big list, which every query returns.
        if (span > MaxCellsPerBox || double.IsNaN(minX + minY + minZ + maxX + maxY + maxZ))
        {
            _big.Add(index);
            return;
        }

        for (var x = x0; x <= x1; x++)
            for (var y = y0; y <= y1; y++)
                for (var z = z0; z <= z1; z++)
                {
                    if (!_cells.TryGetValue((x, y, z), out var bucket)) _cells[(x, y, z)] = bucket = new List<int>();
                    bucket.Add(index);
                }
    }

    /// <summary>Indices of every box that may overlap the sphere of <paramref name="radius"/> about the point, ascending, de-duplicated.</summary>
    public List<int> Near(double x, double y, double z, double radius)
    {
        // A negative radius is treated as zero.
        var r = Math.Max(0, radius);
        // The result starts from the big list, so those boxes come back for every point.
        var result = new HashSet<int>(_big);
        long x0 = Cell(x - r), x1 = Cell(x + r), y0 = Cell(y - r), y1 = Cell(y + r), z0 = Cell(z - r), z1 = Cell(z + r);
        for (var cx = x0; cx <= x1; cx++)
            for (var cy = y0; cy <= y1; cy++)
                for (var cz = z0; cz <= z1; cz++)
                    if (_cells.TryGetValue((cx, cy, cz), out var bucket)) result.UnionWith(bucket);
        var ascending = result.ToList();
        ascending.Sort();
        return ascending;
    }

    private long Cell(double value)
    {
        if (double.IsNaN(value)) return 0;
        // Clamping to ±1e15 keeps huge or infinite values within long before the floor and cast.
        return (long)Math.Floor(Math.Max(-1e15, Math.Min(1e15, value)) / _cell);
    }
}
