using System;

namespace TeklaMcpServer.Services;

/// <summary>
/// A value as a request presents it, by kind. One model serves as the operation input, the outcome
/// check, the change echo and the leaf snapshot.
/// </summary>
public sealed record RequestedValue(RequestedValueKind Kind, string? Text = null, double Number = 0, bool Flag = false,
                                    double X = 0, double Y = 0, double Z = 0)
{
    /// <summary>The value's own text, for a message.</summary>
    public string Describe() => Kind switch
    {
        RequestedValueKind.String => "\"" + Text + "\"",
        RequestedValueKind.Number => Number.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        RequestedValueKind.Bool => Flag ? "true" : "false",
        _ => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{{x: {0}, y: {1}, z: {2}}}", X, Y, Z),
    };
}

/// <summary>The kinds of value a request can present.</summary>
public enum RequestedValueKind { String, Number, Bool, Point }

/// <summary>
/// A framework point type, together with the means to create one from X, Y and Z and to read those
/// coordinates back.
/// </summary>
public sealed class PointKind(Type type, Func<double, double, double, object> create, Func<object, (double X, double Y, double Z)> read)
{
    public Type Type { get; } = type;
    public object Create(double x, double y, double z) => create(x, y, z);
    public (double X, double Y, double Z) Read(object point) => read(point);

    /// <summary>A kind over a framework structure that exposes X, Y and Z as fields or properties.</summary>
    public static PointKind ByReflection(Type type)
    {
        // Points are built only through a three-double constructor; a type without one fails here
        // when the kind is made, not on first use.
        var ctor = type.GetConstructor([typeof(double), typeof(double), typeof(double)])
                      ?? throw new ArgumentException(type.FullName + " has no (double, double, double) constructor.");
        return new PointKind(type,
            create: (x, y, z) => ctor.Invoke([x, y, z]),
            read: p => (Component(p, "X"), Component(p, "Y"), Component(p, "Z")));
    }

    internal static double Component(object p, string name)
    {
        var type = p.GetType();
        // A public field is tried before a property, so a structure exposing X as a field is read
        // without a property lookup.
        var field = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (field is not null)
        {
            return Convert.ToDouble(field.GetValue(p), System.Globalization.CultureInfo.InvariantCulture);
        }
        var property = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        // A missing coordinate member reads as 0, not as an error.
        return Convert.ToDouble(property?.GetValue(p) ?? 0d, System.Globalization.CultureInfo.InvariantCulture);
    }
}
