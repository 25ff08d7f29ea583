using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure;

/// <summary>
/// What a model says about a crane, in the model itself: a girder named for it and a rail
/// lying along it. A crane word in a name (<see cref="Named"/>) is matched whole
/// ("CRANE", not "BOXCRANE"). A rail lying along the girder (<see cref="ReadsAsRail"/>/
/// <see cref="RailOn"/>) is a second, geometric signal: a rail close above the girder's
/// top, over its line, parallel to it and overlapping it.
/// </summary>
public static class CraneSignals
{
    /// <summary>
    /// The guards on both sides exclude letters only. "CRANE1" and "CG-2" therefore match, but
    /// "BOXCRANE" and "CGX" do not. KRAN accepts any letters after it, so compound words starting
    /// with KRAN match as a whole.
    /// </summary>
    private static readonly Regex CraneWord = new Regex(
        @"(?<!\p{L})(?:CRANES?|RUNWAYS?|GANTRY|GANTRIES|CG|KRAN\p{L}*)(?!\p{L})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The same letter-only boundaries apply here, so "RAIL" and "RAILS" match but a word merely
    /// containing RAIL inside it does not.
    /// </summary>
    private static readonly Regex RailWord = new Regex(
        @"(?<!\p{L})RAILS?(?!\p{L})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// This matches profiles starting with SQ or SQR, optional spaces, then a digit, for example
    /// "SQ 20" or "SQR40". Leading spaces are allowed.
    /// </summary>
    private static readonly Regex SquareBar = new Regex(
        @"^\s*SQR?\s*\d",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The rail's top must lie above the girder's top, by at most this much, in the model's
    /// own millimetres.
    /// </summary>
    public const double RailMaxRise = 250.0;

    /// <summary>
    /// How close to the girder's own line the middle of the rail must lie, as seen from
    /// above, in the model's own millimetres.
    /// </summary>
    public const double RailMaxOffset = 100.0;

    /// <summary>
    /// How much of the shorter of the two must overlap the other along the girder's line,
    /// for two members to be one line.
    /// </summary>
    public const double RailMinOverlap = 0.5;

    /// <summary>
    /// How far off parallel to the girder a rail may be, in degrees.
    /// </summary>
    public const double RailMaxAngleDegrees = 5.0;

    /// <summary>
    /// Whether ANY of the given pieces of text has a crane word in it.
    /// </summary>
    public static bool HasCraneWord(params string?[] texts) =>
        texts.Any(t => !string.IsNullOrWhiteSpace(t) && CraneWord.IsMatch(t!));

    /// <summary>
    /// Whether a girder's name, profile, prefixes, assembly mark or the given assembly name
    /// holds a crane word.
    /// </summary>
    public static bool Named(LearnPart? girder, string? assemblyName = null)
    {
        return girder != null && HasCraneWord(
            girder.Name, girder.Profile, girder.PartPrefix,
            girder.AssemblyPrefix, girder.AssemblyMark, assemblyName);
    }

    /// <summary>
    /// Whether this part could be a crane rail: a rail word in its name or profile, a plate
    /// profile, or a square bar by its profile.
    /// </summary>
    public static bool ReadsAsRail(LearnPart? part)
    {
        // A missing part is never read as a rail, and RailOn relies on this for its first check.
        if (part == null)
        {
            return false;
        }
        return RailWord.IsMatch(part.Name ?? string.Empty)
            || RailWord.IsMatch(part.Profile ?? string.Empty)
            || DesignRules.IsPlateProfile(part.Profile, part.ProfileType)
            || SquareBar.IsMatch(part.Profile ?? string.Empty);
    }

    /// <summary>
    /// Whether
    /// <paramref name="rail"/> runs along the flange of
    /// <paramref name="girder"/>: parallel to it, over its line, along enough of its length
    /// and just above its top.
    /// </summary>
    public static bool RailOn(LearnPart? girder, LearnPart? rail)
    {
        // Both members need start and end points with exactly three coordinates; otherwise there
        // is no geometry to compare.
        if (!ReadsAsRail(rail)
            || girder!.Start is not { Length: 3 } g || girder.End is not { Length: 3 } w
            || rail!.Start is not { Length: 3 } a || rail.End is not { Length: 3 } b)
        {
            return false;
        }
        double[] along =
        {
            w[0] - g[0], w[1] - g[1], w[2] - g[2],
        };
        double[] laid = { b[0] - a[0], b[1] - a[1], b[2] - a[2] };

        // launder is the girder length. Position projects a point onto the girder line and
        // measures from the girder start, in mm, so it runs from 0 at the start to launder at the
        // end.
        double launder = Math.Sqrt(along[0] * along[0] + along[1] * along[1] + along[2] * along[2]);
        double Position(double[] p)
        {
            return ((p[0] - g[0]) * along[0] + (p[1] - g[1]) * along[1]
                + (p[2] - g[2]) * along[2]) / launder;
        }

        double launches = Math.Sqrt(laid[0] * laid[0] + laid[1] * laid[1] + laid[2] * laid[2]);
        double across = Math.Sqrt(along[0] * along[0] + along[1] * along[1]);
        // A member shorter than 1 mm has no usable direction. An across value under 1 mm means the
        // girder is vertical in plan, which would make the offset division below meaningless.
        if (launder < 1.0 || launches < 1.0 || across < 1.0)
        {
            return false;
        }
        // The cosine is taken as an absolute value, so a rail modelled in the opposite direction
        // still counts as parallel. The limit is cos 5°, about 0.9962.
        if (Math.Abs(along[0] * laid[0] + along[1] * laid[1] + along[2] * laid[2])
            / (launder * launches) < Math.Cos(RailMaxAngleDegrees * Math.PI / 180.0))
        {
            return false;
        }

        double[] midpoint = { (a[0] + b[0]) / 2.0, (a[1] + b[1]) / 2.0 };
        // This is a 2D cross product divided by the plan length. It gives the perpendicular
        // distance of the rail midpoint from the girder line as seen from above, with height
        // ignored.
        if (Math.Abs((midpoint[0] - g[0]) * along[1] - (midpoint[1] - g[1]) * along[0]) / across
            > RailMaxOffset)
        {
            return false;
        }

        double rlo = Position(a);
        double rhi = Position(b);
        // The rail span is clipped to the girder's own range [0, launder]. Example: with a 6000 mm
        // girder and a rail projecting from 3500 to 8000, the overlap is 6000 - 3500 = 2500. That
        // passes, since it is at least 0.5 × min(6000, 4500) = 2250.
        if (Math.Min(launder, Math.Max(rlo, rhi)) - Math.Max(0.0, Math.Min(rlo, rhi))
            < RailMinOverlap * Math.Min(launder, launches))
        {
            return false;
        }

        // When no TopZ is recorded, the higher end point stands in for the top, for both the
        // girder and the rail.
        double top = girder.TopZ ?? Math.Max(g[2], w[2]);
        double rise = (rail.TopZ ?? Math.Max(a[2], b[2])) - top;
        // The rise must be strictly positive, so a rail level with the girder top or below it is
        // never accepted.
        return rise > 0.0 && rise <= RailMaxRise;
    }
}
