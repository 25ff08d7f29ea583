using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// What re-reading an attachment's focal object(s) after a requested change says actually
/// happened.
/// </summary>
/// <remarks>
/// The operator's <c>Moved</c> flag describes what <em>it</em> did, not what was asked,
/// so the result is verified from the model itself, whatever the operator's flag says.
/// </remarks>
public static class MovedAttachmentCheck
{
    public const string Moved = "moved";
    public const string Unchanged = "unchanged";
    public const string Elsewhere = "elsewhere";
    public const string Ambiguous = "ambiguous";

    /// <summary>Whether every part an attachment (a bolt group) joins is among the parts that move.</summary>
    public static bool AllPartsMoved(IReadOnlyCollection<int> attachedParts, ISet<int> moved) =>
        attachedParts.All(moved.Contains);

    /// <summary>
    /// Verdict for point-shaped attachments (weld end, bolt position).
    /// </summary>
    /// <remarks>
    /// <c>Ambiguous</c> is its own branch, not a fall-through: when every point already sat
    /// where it was asked to go, nothing had to move.
    /// </remarks>
    public static string Classify(
        IReadOnlyList<PointDto> before,
        IReadOnlyList<PointDto> after,
        IReadOnlyList<PointDto> expected,
        double tolerance)
    {
        // An empty set would make every AllWithin check true and so report Ambiguous, hence at
        // least one point is required.
        if (before.Count == 0 || before.Count != after.Count || before.Count != expected.Count)
            throw new ArgumentException("before, after and expected must hold the same number of points (at least one).");

        var indices = Enumerable.Range(0, before.Count).ToList();
        bool AllWithin(IReadOnlyList<PointDto> a, IReadOnlyList<PointDto> b) =>
            indices.All(i => ModelEditValidation.Distance(a[i], b[i]) <= tolerance);

        // Checked first: if the start already matched the target, a reading of "moved" or
        // "unchanged" would say nothing about the operator.
        if (AllWithin(before, expected)) return Ambiguous;
        if (AllWithin(after, expected)) return Moved;
        // Every point must stay within tolerance for Unchanged; one drifting point makes the
        // result Elsewhere.
        if (!AllWithin(after, before)) return Elsewhere;
        return Unchanged;
    }

    /// <summary>Plane classification: a plane counts as reached when the point lies within
    /// <paramref name="tolerance"/> of the plane read afterwards and its normal is parallel
    /// to the normal read afterwards. A degenerate normal read afterwards is reported as
    /// <see cref="Elsewhere"/>.</summary>
    public static string ClassifyPlane(PointDto beforeOrigin, PointDto beforeNormal,
        PointDto afterOrigin, PointDto afterNormal,
        PointDto expectedOrigin, PointDto expectedNormal, double tolerance)
    {
        double Length(PointDto v) => Math.Sqrt((v.X * v.X) + (v.Y * v.Y) + (v.Z * v.Z));
        double na = Length(afterNormal);
        // Distance of p from the plane read afterwards: the dot product with its normal, divided
        // by the normal's length.
        double Off(PointDto p) => Math.Abs(
            ((p.X - afterOrigin.X) * afterNormal.X) +
            ((p.Y - afterOrigin.Y) * afterNormal.Y) +
            ((p.Z - afterOrigin.Z) * afterNormal.Z)) / na;
        bool Parallel(PointDto v)
        {
            double nv = Length(v);
            return nv > 1e-12 &&
                   Math.Abs((v.X * afterNormal.X) + (v.Y * afterNormal.Y) + (v.Z * afterNormal.Z)) / (nv * na) >= 0.9999;
        }
        // Checked before Off or Parallel give a verdict, since both divide by the normal's length.
        if (na < 1e-12) return Elsewhere;
        if (Off(expectedOrigin) <= tolerance && Parallel(expectedNormal)) return Moved;
        if (Off(beforeOrigin) <= tolerance && Parallel(beforeNormal)) return Unchanged;
        return Elsewhere;
    }

    // two coordinates within tolerance count as the same place.
    internal static bool WithinTolerance(PointDto a, PointDto b, double tol) =>
        ModelEditValidation.Distance(a, b) <= tol;
}
