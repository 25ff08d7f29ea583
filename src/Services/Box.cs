using System;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace TeklaMcpServer.Services;

/// <summary>An axis-aligned box in model coordinates (mm), as <see cref="SolidProbe.BoxOf(Tekla.Structures.Model.Solid)"/> reads it from a solid.</summary>
internal readonly struct Box
{
    public Box(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
        MinX = minX;
        MinY = minY;
        MinZ = minZ;
        MaxX = maxX;
        MaxY = maxY;
        MaxZ = maxZ;
    }

    public double MinX { get; }

    public double MinY { get; }

    public double MinZ { get; }

    public double MaxX { get; }

    public double MaxY { get; }

    public double MaxZ { get; }

    /// <summary>The box as text, for answers and probe lines: its low and high corners, mm.</summary>
    public override string ToString()
        => FormattableString.Invariant($"({MinX:0.#}, {MinY:0.#}, {MinZ:0.#}) to ({MaxX:0.#}, {MaxY:0.#}, {MaxZ:0.#})");

    public Point Centre => new Point((MinX + MaxX) / 2, (MinY + MaxY) / 2, (MinZ + MaxZ) / 2);

    /// <summary>The box grown by the margin on every side.</summary>
    public Box Expand(double margin)
    {
        return new Box(MinX - margin, MinY - margin, MinZ - margin, MaxX + margin, MaxY + margin, MaxZ + margin);
    }

    /// <summary>The common part of the two boxes; boxes that only touch give a flat box, boxes apart give null.</summary>
    public Box? Intersect(Box other)
    {
        var common = new Box(Math.Max(MinX, other.MinX), Math.Max(MinY, other.MinY), Math.Max(MinZ, other.MinZ),
            Math.Min(MaxX, other.MaxX), Math.Min(MaxY, other.MaxY), Math.Min(MaxZ, other.MaxZ));
        return common.MinX <= common.MaxX && common.MinY <= common.MaxY && common.MinZ <= common.MaxZ ? common : null;
    }

    /// <summary>How far, in mm, this box reaches outside the region at most; 0 when it lies inside.</summary>
    public double Overflow(Box region)
    {
        return Math.Max(0, new[] { region.MinX - MinX, region.MinY - MinY, region.MinZ - MinZ, MaxX - region.MaxX, MaxY - region.MaxY, MaxZ - region.MaxZ }.Max());
    }
}
