using System;
using System.Globalization;
using System.Text.RegularExpressions;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// An angle cross-section: its two legs and its thickness.
/// </summary>
public readonly record struct AngleSize(double Leg, double OtherLeg, double Thickness)
{
    /// <summary>True for an equal angle.</summary>
    public bool Equal => System.Math.Abs(Leg - OtherLeg) < 1e-9;
}

/// <summary>
/// The orient block on a part spec.
/// </summary>
/// <param name="UpX">X of the direction the part's height should show.</param>
/// <param name="UpY">Y of the direction the part's height should show.</param>
/// <param name="UpZ">Z of the direction the part's height should show.</param>
/// <param name="Angle">The profile's two leg lengths and thickness, when the section is an angle.</param>
/// <param name="Leg">"down" lays the angle upside down; anything else keeps it upright.</param>
/// <param name="Face">Top, bottom or middle (anything else).</param>
/// <param name="Gauge">The leg's offset across the plane, when given.</param>
/// <param name="Toes">Left, right, up or down.</param>
/// <param name="ToesToward">The direction the toes point in, when none of the four named directions is the one wanted.</param>
/// <param name="WebAngleDegrees">For a vertical column, the web's direction in plan, in degrees.</param>
public sealed record OrientSpec(double UpX, double UpY, double UpZ, AngleSize? Angle, string? Leg, string? Face, double? Gauge, string? Toes, double[]? ToesToward, double? WebAngleDegrees)
{
    /// <summary>
    /// Leaves Toes, ToesToward and WebAngleDegrees null, so WantsToes is false and no column path
    /// is taken.
    /// </summary>
    public OrientSpec(double upX, double upY, double upZ, AngleSize? angle, string? leg, string? face, double? gauge)
        : this(upX, upY, upZ, angle, leg, face, gauge, null, null, null)
    {
    }

    /// <summary>
    /// True when the spec says anything about the toes.
    /// </summary>
    public bool WantsToes => Toes != null || ToesToward != null;
}

/// <summary>
/// Where a part's local frame points, and the position that makes its plate surface or angle leg point that way.
/// </summary>
public static class PartOrientation
{
    /// <summary>
    /// Legs and thickness may be separated by *, x, X or /, with spaces allowed; the third number
    /// is optional.
    /// </summary>
    private static readonly Regex AngleName = new(
        @"^\s*L\s*(?<a>\d+(?:[.,]\d+)?)\s*[*xX/]\s*(?<b>\d+(?:[.,]\d+)?)(?:\s*[*xX/]\s*(?<c>\d+(?:[.,]\d+)?))?\s*$",
        RegexOptions.Compiled);

    internal const double NativeToeSign = 1.0;

    /// <summary>
    /// Parses an angle profile name ("L75*50*6") into its two legs and thickness, or <c>null</c>
    /// when the profile is not an angle.
    /// </summary>
    /// <param name="profile"></param>
    public static AngleSize? TryParseAngle(string? profile)
    {
        // A comma is accepted as the decimal mark, so "L75,5*6" reads 75.5.
        double N(string s) => double.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);

        // A null profile becomes an empty string, which fails the match, so null yields null.
        var m = AngleName.Match(profile ?? string.Empty);
        if (!m.Success)
        {
            return null;
        }

        var a = N(m.Groups["a"].Value);
        var b = N(m.Groups["b"].Value);

        // "L75*6" is an equal angle: the legs may be abbreviated to one number.
        return m.Groups["c"].Success
            ? new AngleSize(a, b, N(m.Groups["c"].Value))
            : new AngleSize(a, a, b);
    }

    /// <summary>
    /// The member's local frame: <c>ex</c> along the member's own axis (start point to end point),
    /// <c>ey</c> <c>ex x Z</c> normalised, and <c>ez</c> <c>ey x ex</c>. A member running straight
    /// along Z would leave <c>ey</c> with no direction at all, so that is refused rather than
    /// inventing one.
    /// </summary>
    /// <param name="start">The member's start point.</param>
    /// <param name="end">The member's end point.</param>
    public static (double[] Ex, double[] Ey, double[] Ez) Frame(double[] start, double[] end)
    {
        var ex = Normalize(Sub(end, start), "the axis has no length");
        // Crossing with Z makes ey horizontal; it is zero only when the axis is vertical.
        var ey = Cross(ex, new[] { 0.0, 0.0, 1.0 });
        if (Length(ey) < 1e-6)
        {
            throw new ModelEditValidationException(
                "the axis is vertical, where Tekla's local frame is not d x Z; use position.rotation and " +
                "rotationOffset for a column-like beam.");
        }

        // ey is already checked as non-zero above; after normalising, ex and ey are orthogonal
        // unit vectors, so ez needs no normalising.
        ey = Normalize(ey, "the axis has no length");
        var ez = Cross(ey, ex);
        return (ex, ey, ez);
    }

    /// <summary>
    /// The rotation offset, in degrees, that turns the <see cref="Frame"/> about the member's axis
    /// so that it shows <paramref name="up"/>. <paramref name="up"/> is flattened across the
    /// member first, so it may carry any component along it.
    /// </summary>
    /// <param name="start">The member's start point.</param>
    /// <param name="end">The member's end point.</param>
    /// <param name="up">The direction the vertical frame axis should show.</param>
    public static double RotationOffset(double[] start, double[] end, double[] up)
    {
        var (ex, ey, ez) = Frame(start, end);
        var u = Sub(up, Scale(ex, Dot(up, ex)));
        // The tolerance scales with up's length but never drops below 1e-6, so a tiny up is
        // measured in absolute terms.
        if (Length(u) < 1e-6 * Math.Max(1.0, Length(up)))
        {
            throw new ModelEditValidationException(
                "orient.up is parallel to the part's axis, so it fixes no direction across it.");
        }

        // The angle is measured from ez toward ey, so an up equal to ez gives 0, and an up equal
        // to ey gives 90.
        return Math.Atan2(Dot(u, ey), Dot(u, ez)) * 180.0 / Math.PI;
    }

    /// <summary>
    /// The extra turn, 0 or 180 degrees, that puts the toes on the side asked for. The named
    /// directions and <paramref name="toesToward"/> are compared with the direction across the
    /// web; at rotation BELOW the native toe side is the other one.
    /// </summary>
    /// <param name="start">The member's start point.</param>
    /// <param name="end">The member's end point.</param>
    /// <param name="up">up.</param>
    /// <param name="toes">Toes.</param>
    /// <param name="toesToward">Toes toward.</param>
    /// <param name="rotation">Rotation.</param>
    public static double ToeFlip(double[] start, double[] end, double[] up, string toes, double[]? toesToward, string rotation)
    {
        // This throws for a vertical axis as well, just as RotationOffset does.
        var (ex, _, _) = Frame(start, end);
        var upPerp = Normalize(
            Sub(up, Scale(ex, Dot(up, ex))),
            "orient.up is parallel to the part's axis, so it fixes no direction across it.");
        // across is the direction "right" refers to; it is perpendicular to both the axis and up.
        double[] across = Cross(ex, upPerp);
        double[] want = toes switch
        {
            "right" => across,
            "left" => Scale(across, -1),
            "up" => new[] { 0.0, 0.0, 1.0 },
            "down" => new[] { 0.0, 0.0, -1.0 },
            _ => toesToward
                ?? throw new ModelEditValidationException("orient.toes must be left, right, up or down."),
        };

        var length = Length(want);
        var along = Dot(want, across);
        // The tolerance is relative to want's length, so a long vector needs a proportionally
        // larger component across the web; want must not be near zero or along up or the axis.
        if (length < 1e-9 || Math.Abs(along) < 1e-3 * length)
        {
            throw new ModelEditValidationException(
                "orient.toes points along the web (orient.up) or the member axis, so it names no side; " +
                "give a direction across the web: left, right, or a vector with a component that way.");
        }

        // This is compared in upper case only and is not trimmed.
        var nativeSign = rotation.ToUpperInvariant() switch
        {
            "TOP" => NativeToeSign,
            "BELOW" => -NativeToeSign,

            // Refused rather than guessed: other rotations have not been measured.
            _ => throw new ModelEditValidationException(
                $"orient.toes is worked out for position.rotation TOP (the default) or BELOW; '{rotation}' " +
                "has not been measured. Leave position.rotation out."),
        };

        // No turn when the wanted side agrees in sign with the native toe side for this rotation;
        // otherwise a half turn. Exactly zero cannot reach here because of the check above.
        return along * NativeToeSign * nativeSign >= 0 ? 0 : 180;
    }

    /// <summary>
    /// <paramref name="rotation"/> must be TOP or BELOW; blank means TOP.
    /// </summary>
    /// <param name="rotation">Rotation.</param>
    /// <param name="what">What.</param>
    /// <exception cref="ModelEditValidationException">Raised when the check fails.</exception>
    public static string RotationForUp(string? rotation, string what = "position.rotation")
    {
        if (string.IsNullOrWhiteSpace(rotation))
        {
            return "TOP";
        }

        // The value is returned trimmed and in upper case, so later exact comparisons with "TOP"
        // and "BELOW" match.
        var r = rotation.Trim().ToUpperInvariant();
        if (r is "TOP" || r is "BELOW")
        {
            return r;
        }

        throw new ModelEditValidationException(
            $"orient.up lays the profile's height along up at rotation TOP (the " +
            $"default) or BELOW (upside down); {what} '{rotation}' would turn it 90 " +
            $"degrees. Leave {what} out.");
    }

    /// <summary>
    /// Plane and rotation for a vertical column whose web faces <paramref name="webAngleDegrees"/>.
    /// The rotation is FRONT, and the offset is kept in (-90, 90], its sign following whether the
    /// column runs up or down.
    /// </summary>
    /// <param name="start">The member's start point.</param>
    /// <param name="end">The member's end point.</param>
    /// <param name="webAngleDegrees">The web's direction in plan, in degrees.</param>
    /// <param name="basePosition">The plane and depth the patch is layered onto.</param>
    /// <exception cref="ModelEditValidationException">Raised when the check fails.</exception>
    public static PartPositionDto ResolveColumn(double[] start, double[] end, double webAngleDegrees, PartPositionDto? basePosition)
    {
        var d = Sub(end, start);
        var length = Length(d);
        if (length < 1e-9)
        {
            throw new ModelEditValidationException("the axis has no length");
        }

        // The horizontal extent may be at most 1e-4 of the length, so a 3000 long column may lean
        // by at most 0.3.
        if (Math.Sqrt((d[0] * d[0]) + (d[1] * d[1])) > 1e-4 * length)
        {
            throw new ModelEditValidationException(
                "orient.webAlong/webAngle is for a vertical column (its two points one above the other). " +
                "Lay a sloped or horizontal member with orient.up.");
        }

        // C#'s % keeps the dividend's sign, so 180 is added and the remainder taken again to land
        // in [0, 180); then anything above 90 is shifted down, giving (-90, 90]. For example,
        // webAngle 0 gives -90, then 90, which stays 90; 200 gives 110, which becomes -70; 270
        // gives 0.
        var posted = ((webAngleDegrees - 90.0) % 180.0 + 180.0) % 180.0;
        if (posted > 90.0)
        {
            posted -= 180.0;
        }

        // A column drawn from top to bottom has its axis reversed, so the same plan direction
        // needs the opposite offset sign.
        var offset = d[2] >= 0 ? posted : -posted;

        // A given base keeps its plane and depth; only the rotation and the offset are replaced.
        return (basePosition ?? new PartPositionDto(
            "MIDDLE", 0, "FRONT", 0, "MIDDLE", 0)) with
        { Rotation = "FRONT", RotationOffset = Math.Round(offset, 4) };
    }

    /// <summary>
    /// The position that gives the part the requested orientation, as a patch over
    /// <paramref name="basePosition"/>.
    /// </summary>
    /// <param name="start">The member's start point.</param>
    /// <param name="end">The member's end point.</param>
    /// <param name="o">The orientation to resolve.</param>
    /// <param name="basePosition">The plane and depth the patch is layered onto.</param>
    /// <exception cref="ModelEditValidationException">Raised when the check fails.</exception>
    public static PartPositionDto Resolve(PointDto start, PointDto end, OrientSpec o, PartPositionDto? basePosition)
    {
        var s = new[] { start.X, start.Y, start.Z };
        var e = new[] { end.X, end.Y, end.Z };

        // A web direction is for a vertical column and is resolved on its own.
        if (o.WebAngleDegrees is { } webAngle)
        {
            return ResolveColumn(s, e, webAngle, basePosition);
        }

        var twist = RotationOffset(s, e, new[] { o.UpX, o.UpY, o.UpZ });
        // Used only when no base is given: the middle plane and depth with zero offsets, rotation
        // TOP.
        var position = basePosition ?? new PartPositionDto(
            "MIDDLE", 0, "TOP", 0, "MIDDLE", 0);

        // Not an angle: up alone sets the offset.
        if (o.Angle is not { } angle)
        {
            // A base rotation left blank becomes TOP; anything other than TOP or BELOW is refused.
            position = position with { Rotation = RotationForUp(position.Rotation) };

            // The toe side adds a half turn when needed.
            if (o.WantsToes)
            {
                // When only ToesToward is set, the null Toes falls to the switch's default branch,
                // which uses the vector. Rotation is non-null here because RotationForUp never
                // returns null.
                twist = Wrap(twist + ToeFlip(s, e, new[] { o.UpX, o.UpY, o.UpZ }, o.Toes!, o.ToesToward, position.Rotation!));
            }

            return position with { RotationOffset = Math.Round(twist, 4) };
        }

        var toHalf = angle.Leg / 2.0;
        var bottomFlange = o.Leg == "down";
        // Depth uses half of Leg only, so Leg 75 puts the top face at 37.5; OtherLeg plays no
        // part.
        var depth = o.Face switch
        {
            "top" => toHalf,
            "bottom" => -toHalf,
            _ => 0.0,
        };
        // The gauge is measured from the leg's edge, on the opposite side when the angle is turned
        // BELOW. For example, Leg 75 and gauge 30 give -37.5 + 30 = -7.5 upright, or 7.5 upside
        // down.
        var plane = o.Gauge is { } gauge
            ? (bottomFlange ? toHalf - gauge : -toHalf + gauge)
            : 0.0;

        // Plane and depth are forced to MIDDLE, but the base offsets are kept and the face and
        // gauge shifts are added on top.
        return position with
        {
            Plane = "MIDDLE",
            Depth = "MIDDLE",
            Rotation = bottomFlange ? "BELOW" : "TOP",
            RotationOffset = Math.Round(twist, 4),

            // The offsets move the leg by the face and gauge asked for.
            PlaneOffset = position.PlaneOffset + plane,
            DepthOffset = position.DepthOffset - depth,
        };
    }

    private static double Wrap(double degrees)
    {
        // The result lands in (-180, 180]: 270 becomes -90, and -190 becomes 170.
        var d = (degrees % 360.0 + 360.0) % 360.0;
        return d > 180.0 ? d - 360.0 : d;
    }

    private static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

    private static double[] Scale(double[] a, double k) => new[] { a[0] * k, a[1] * k, a[2] * k };

    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    private static double Length(double[] a) => Math.Sqrt(Dot(a, a));

    private static double[] Cross(double[] a, double[] b) => new[]
    {
        a[1] * b[2] - a[2] * b[1],
        a[2] * b[0] - a[0] * b[2],
        a[0] * b[1] - a[1] * b[0],
    };

    private static double[] Normalize(double[] a, string why)
    {
        var n = Length(a);
        if (n < 1e-9)
        {
            throw new ModelEditValidationException(why);
        }

        return Scale(a, 1.0 / n);
    }
}

/// <summary>
/// Each null member means that the setting is left as it is.
/// </summary>
public sealed record PositionPatch(
    string? Plane,
    double? PlaneOffset,
    string? Rotation,
    double? RotationOffset,
    string? Depth,
    double? DepthOffset)
{
    /// <summary>
    /// True when the patch sets nothing.
    /// </summary>
    public bool IsEmpty => Plane == null && PlaneOffset == null && Rotation == null
        && RotationOffset == null && Depth == null && DepthOffset == null;
}
