/*
 * Reduces members to straight lines and measures how they meet. Segments turns a point chain into
 * unit-direction pieces that carry a running offset. ChooseSegments picks, for each member, the
 * piece nearest any other member, and BuiltRange can attach a built extent to a line. Pair then
 * gives the angle, gap, midpoint work point and stations of two lines, and Node gives a
 * least-squares meeting point of several. Parameters t are distances along a line only because
 * Segments normalises Direction.
 */
using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    internal static class WorkPointMath
    {
      /// <summary>
      /// Pair treats two lines as parallel below this angle and gives them no work point.
      /// </summary>
      public const double ParallelDegrees = 0.5;

      /// <summary>
      /// Offset is the distance along the whole point chain up to Point; Built, when set, is the
      /// built extent as a sorted parameter range on this line.
      /// </summary>
      public readonly record struct MemberLine(Vec3 Point, Vec3 Direction, double Length, double Offset, (double Start, double End)? Built = null);

      public sealed record PairResult(
        double AngleDeg, double Eccentricity, bool Parallel, Vec3? WorkPoint,
        double? AStation, double? BStation, string ANearEnd, string BNearEnd,
        double? ABeyondEnd, double? BBeyondEnd);
      /// <summary>
      /// Pieces shorter than 1e-6 are dropped and add nothing to the offset.
      /// </summary>
      public static List<MemberLine> Segments(IReadOnlyList<Vec3> points)
      {
        var result = new List<MemberLine>();
        double offset = 0;
        for (int i = 0; i + 1 < points.Count; i++)
        {
          Vec3 vector = points[i + 1] - points[i];
          double length = vector.Length;
          if (length < 1e-6) continue;
          result.Add(new MemberLine(points[i], vector * (1 / length), length, offset));
          offset += length;
        }
        return result;
      }
      /// <summary>
      /// A member with one piece takes piece 0; otherwise the piece with the smallest
      /// SegmentDistance to any piece of another member wins, and the strict comparison keeps the
      /// earlier piece on ties.
      /// </summary>
      public static List<int> ChooseSegments(IReadOnlyList<List<MemberLine>> members)
      {
        var chosen = new List<int>(members.Count);
        for (int i = 0; i < members.Count; i++)
        {
          if (members[i].Count == 1) { chosen.Add(0); continue; }
          int best = 0; double bestDistance = double.MaxValue;
          for (int segment = 0; segment < members[i].Count; segment++)
            for (int other = 0; other < members.Count; other++)
            {
              if (other == i) continue;
              foreach (MemberLine line in members[other])
              {
                double distance = SegmentDistance(members[i][segment], line);
                if (distance < bestDistance) { bestDistance = distance; best = segment; }
              }
            }
          chosen.Add(best);
        }
        return chosen;
      }
      /// <summary>
      /// Sorting the two projections gives Start &lt;= End even when start and end are reversed.
      /// </summary>
      public static (double Start, double End) BuiltRange(MemberLine line, Vec3 start, Vec3 end)
      {
        double first = (start - line.Point).Dot(line.Direction);
        double last = (end - line.Point).Dot(line.Direction);
        return (Math.Min(first, last), Math.Max(first, last));
      }
      public static PairResult Pair(MemberLine a, MemberLine b)
      {
        // Abs folds the angle into 0..90 degrees, and Min keeps rounding above 1 from making Acos
        // return NaN.
        double angle = Math.Acos(Math.Min(1, Math.Abs(a.Direction.Dot(b.Direction)))) * 180 / Math.PI;
        // Near-parallel lines have no unique closest points, so only the perpendicular gap of
        // b.Point from a is reported.
        if (angle < ParallelDegrees)
          return new PairResult(angle, DistanceToLine(b.Point, a), true, null, null, null, null, null, null, null);
        (double ta, double tb) = ClosestParameters(a, b);
        // Example: a from the origin along X and b from (5,0,2) along Y give ta 5, tb 0, work
        // point (5,0,1) and eccentricity 2.
        Vec3 workPoint = (a.Point + a.Direction * ta + (b.Point + b.Direction * tb)) * 0.5;
        (string aEnd, double? aBeyond) = Ends(a, ta);
        (string bEnd, double? bBeyond) = Ends(b, tb);
        // Adding the piece offset measures stations along the whole member, not just this piece.
        return new PairResult(angle, (a.Point + a.Direction * ta - (b.Point + b.Direction * tb)).Length,
          false, workPoint, a.Offset + ta, b.Offset + tb, aEnd, bEnd, aBeyond, bBeyond);
      }
      public static Vec3? Node(IReadOnlyList<MemberLine> lines)
      {
        double m00 = 0, m01 = 0, m02 = 0, m11 = 0, m12 = 0, m22 = 0;
        double b0 = 0, b1 = 0, b2 = 0;
        foreach (MemberLine line in lines)
        {
          Vec3 u = line.Direction, q = line.Point;
          double p00 = 1 - u.X * u.X, p01 = -u.X * u.Y, p02 = -u.X * u.Z;
          double p11 = 1 - u.Y * u.Y, p12 = -u.Y * u.Z, p22 = 1 - u.Z * u.Z;
          m00 += p00; m01 += p01; m02 += p02; m11 += p11; m12 += p12; m22 += p22;
          b0 += p00 * q.X + p01 * q.Y + p02 * q.Z;
          b1 += p01 * q.X + p11 * q.Y + p12 * q.Z;
          b2 += p02 * q.X + p12 * q.Y + p22 * q.Z;
        }
        double det = Det(m00, m01, m02, m01, m11, m12, m02, m12, m22);
        // Matrix entries grow with the line count, so the threshold scales with its cube;
        // all-parallel lines make the matrix singular and give null.
        if (Math.Abs(det) < 1e-6 * lines.Count * lines.Count * lines.Count) return null;
        return new Vec3(Det(b0, m01, m02, b1, m11, m12, b2, m12, m22) / det,
          Det(m00, b0, m02, m01, b1, m12, m02, b2, m22) / det,
          Det(m00, m01, b0, m01, m11, b1, m02, m12, b2) / det);
      }
      public static double DistanceToLine(Vec3 point, MemberLine line)
      {
        Vec3 v = point - line.Point;
        return (v - line.Direction * v.Dot(line.Direction)).Length;
      }
      public static double SegmentDistance(MemberLine a, MemberLine b)
      {
        double best = double.MaxValue;
        // The interior closest pair counts only for non-parallel segments whose parameters both
        // fall within their lengths; endpoint distances cover all other cases.
        if (Math.Abs(a.Direction.Dot(b.Direction)) < 1 - 1e-12)
        {
          (double ta, double tb) = ClosestParameters(a, b);
          if (ta >= 0 && ta <= a.Length && tb >= 0 && tb <= b.Length)
            best = (a.Point + a.Direction * ta - (b.Point + b.Direction * tb)).Length;
        }
        best = Math.Min(best, PointToSegment(a.Point, b));
        best = Math.Min(best, PointToSegment(a.Point + a.Direction * a.Length, b));
        best = Math.Min(best, PointToSegment(b.Point, a));
        best = Math.Min(best, PointToSegment(b.Point + b.Direction * b.Length, a));
        return best;
      }
      private static double PointToSegment(Vec3 point, MemberLine segment)
      {
        double t = Math.Max(0, Math.Min(segment.Length, (point - segment.Point).Dot(segment.Direction)));
        return (point - (segment.Point + segment.Direction * t)).Length;
      }
      private static (double Ta, double Tb) ClosestParameters(MemberLine a, MemberLine b)
      {
        Vec3 w = a.Point - b.Point;
        double direction = a.Direction.Dot(b.Direction);
        // d is the squared sine of the angle and is zero for parallel lines, which callers exclude
        // before calling.
        double h = a.Direction.Dot(w), g = b.Direction.Dot(w), d = 1 - direction * direction;
        return ((direction * g - h) / d, (g - direction * h) / d);
      }
      private static (string End, double? Beyond) Ends(MemberLine line, double t)
      {
        if (line.Built is not (double start, double end)) return (null, null);
        // Ties go to start; for example, range (0,100) with t -20 gives start and 20 beyond, and t
        // inside the range gives null beyond.
        string nearEnd = Math.Abs(t - start) <= Math.Abs(t - end) ? "start" : "end";
        double? beyond = t < start ? start - t : t > end ? t - end : null;
        return (nearEnd, beyond);
      }
      private static double Det(double a1, double a2, double a3, double b1, double b2, double b3, double c1, double c2, double c3)
      {
        // Expands along the first row, with arguments given row by row.
        return a1 * (b2 * c3 - b3 * c2) - a2 * (b1 * c3 - b3 * c1) + a3 * (b1 * c2 - b2 * c1);
      }
    }
}
