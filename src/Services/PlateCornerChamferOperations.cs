using System;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Plate corner chamfers between this server's words (none, line, rounding, arc, arc_point, square,
/// square_parallel, line_and_arc) and the host's chamfer objects.
/// </summary>
public static class PlateCornerChamferOperations
{
    /// <summary>The host's chamfer type of a validated type word.</summary>
    public static Chamfer.ChamferTypeEnum ToTekla(string type)
        => (Chamfer.ChamferTypeEnum)Enum.Parse(typeof(Chamfer.ChamferTypeEnum), "CHAMFER_" + type.ToUpperInvariant());

    /// <summary>A stored chamfer in this server's words; a missing chamfer reads as none.</summary>
    public static CornerChamferDto Describe(Chamfer? chamfer)
    {
        if (chamfer == null) return new CornerChamferDto("none", 0, 0, 0, 0);
        var name = chamfer.Type.ToString();
        name = name.StartsWith("CHAMFER_", StringComparison.Ordinal) ? name.Substring("CHAMFER_".Length) : name;
        return new CornerChamferDto(name.ToLowerInvariant(), chamfer.X, chamfer.Y, chamfer.DZ1, chamfer.DZ2);
    }

    /// <summary>Whether a stored chamfer is the one asked for: the same type, and the distances the
    /// type uses within 0.01 mm (x for every type that takes a distance, y where the type has a second one).</summary>
    public static bool Same(CornerChamferDto asked, CornerChamferDto read)
    {
        if (!string.Equals(asked.Type, read.Type, StringComparison.OrdinalIgnoreCase)) return false;
        if (PlateCornerChamferValidation.TakesNoDistance(asked.Type)) return true;
        return Math.Abs(asked.X - read.X) < 0.01
               && (!PlateCornerChamferValidation.UsesY(asked.Type) || Math.Abs(asked.Y - read.Y) < 0.01);
    }
}
