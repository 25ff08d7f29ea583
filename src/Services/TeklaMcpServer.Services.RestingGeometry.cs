/*
 * Decides whether two crossing axes rest on each other. It finds the closest points of the two
 * lines and keeps them only inside both segments. The gap must fit the summed Half values and be
 * vertical enough. The result carries the upper point and the gap length.
 */
using System;

namespace TeklaMcpServer.Services;

internal static class RestingGeometry
{
    public static (bool ChildIsA, Vec3 P, double Gap)? Find(RestingAxis a, RestingAxis b)
    {
        double dot = a.Along.Dot(b.Along);
        // Axes closer to parallel than this angle are rejected, which also keeps the denominator
        // below from nearing zero.
        if (Math.Abs(dot) >= Math.Cos(0.3490658503988659))
        {
            return null;
        }
        Vec3 offset = a.Start - b.Start;
        double offsetAlongA = a.Along.Dot(offset);
        double offsetAlongB = b.Along.Dot(offset);
        double denominator = 1.0 - dot * dot;
        // Closest-point parameters along each line, valid when both Along vectors are unit length.
        double paramA = (dot * offsetAlongB - offsetAlongA) / denominator;
        double paramB = (offsetAlongB - dot * offsetAlongA) / denominator;
        if (paramA < 0.0 || paramA > a.Length || paramB < 0.0 || paramB > b.Length)
        {
            return null;
        }
        Vec3 pointA = a.Start + a.Along * paramA;
        Vec3 pointB = b.Start + b.Along * paramB;
        Vec3 gapVector = pointA - pointB;
        double length = gapVector.Length;
        if (length < 1.0)
        {
            return null;
        }
        double halfSum = a.Half + b.Half;
        // With Half values 100 and 50, only gaps from 75 to 230 pass.
        if (length < 0.5 * halfSum || length > halfSum + 80.0)
        {
            return null;
        }
        if (Math.Abs(gapVector.Z) / length < 0.7)
        {
            RestingAxis lowerAxis = ((!(pointA.Z > pointB.Z)) ? a : b);
            Vec3 direction = gapVector * (1.0 / length);
            // Gaps under 0.3 vertical are dropped. Gaps from 0.3 to 0.7 must lie close to the
            // lower axis's Up or Side direction.
            if (Math.Abs(gapVector.Z) / length < 0.3 || Math.Max(Math.Abs(direction.Dot(lowerAxis.Up)), Math.Abs(direction.Dot(lowerAxis.Side))) < 0.9)
            {
                return null;
            }
        }
        // Equal heights count as A being lower.
        if (!(pointA.Z > pointB.Z))
        {
            return (true, pointB, length);
        }
        return (false, pointA, length);
    }
}
