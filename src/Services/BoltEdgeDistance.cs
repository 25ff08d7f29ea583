using System;
using System.Globalization;

namespace TeklaMcpServer.Services;

/// <summary>
/// The common "edge distance at least 1.2 times the hole diameter" rule for
/// reporting whether a bolt hole or end plate is close to a material edge.
/// The exact limit in a code is whatever the project applies, so this
/// reports facts: telling the caller the rule and the distances that held
/// lets them apply it rather than trust a pass/fail the reporter invented.
/// </summary>
internal static class BoltEdgeDistance
{
    /// <summary>The common factor over the hole diameter (hole = bolt + clearance).</summary>
    public const double Factor = 1.2;

    /// <summary>The hole diameter a bolt's clearance makes: bolt size plus tolerance.</summary>
    public static double Hole(double boltSize, double tolerance) => boltSize + tolerance;

    /// <summary>The minimum distance to a material edge the rule names.</summary>
    public static double Minimum(double hole) => Factor * hole;

    /// <summary>
    /// Where the rule's two terms came from, for a finding the caller can
    /// apply or dispute.
    /// </summary>
    public static string Basis(double minimum, double hole, double boltSize) =>
        Invariant($"the minimum is {minimum:0.#} mm ({Factor:0.#} x {hole:0.#} mm hole for M{boltSize:0.#})");

    /// <summary>The least the plate or hole must move to reach the minimum.</summary>
    public static double Shortfall(double minimum, double actual) =>
        Math.Max(0.1, Math.Ceiling((minimum - actual) * 10 - 1e-6) / 10);

    /// <summary>
    /// A finding's text, ending where the fix goes rather than as an
    /// instruction the reporter cannot prove and the caller cannot trace.
    /// </summary>
    public static string Message(string subject, double actual, string edge, string basis, string? fix) =>
        Invariant($"{subject} is {actual:0.#} mm from {edge}; {basis}") + (fix is null ? "." : ": " + fix + ".");

    /// <summary>Millimetres to one decimal, as a message quotes them.</summary>
    public static string Mm(double value) => Invariant($"{value:0.#} mm");

    /// <summary>
    /// The invariant culture keeps the decimal point a dot, so a message reads 21.6 mm and not 21,6
    /// mm on a comma locale.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
