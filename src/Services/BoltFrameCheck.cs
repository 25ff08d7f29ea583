using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// Whether a bolt group's frame came out as it was meant to: its Y axis is compared with the one
/// expected, since a Y axis pointing another way turns the bolt axis.
/// </summary>
internal static class BoltFrameCheck
{
    /// <summary>The cosine two axes must reach to count as one direction (about one degree apart).</summary>
    private const double MinCosine = 0.9998;

    public static bool SameDirection(double[] expected, double[] actual)
    {
        double lengths = Length(expected) * Length(actual);
        return lengths > 1e-12 && expected.Zip(actual, (a, b) => a * b).Sum() / lengths >= MinCosine;
    }

    public static string Describe(double[] axis)
    {
        return "(" + string.Join(", ", axis.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture))) + ")";
    }

    /// <summary>The recorded properties not copied onto a group before it is placed: its positions are set in its own frame afterwards.</summary>
    public static ISet<string> SkippedProperties()
    {
        return new HashSet<string>(StringComparer.Ordinal) { "FirstPosition", "SecondPosition" };
    }

    private static double Length(double[] v)
    {
        return Math.Sqrt(v.Sum(x => x * x));
    }
}
