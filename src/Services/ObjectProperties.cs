using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>Round-trips a Tekla part's generic value properties for plan undo — the ones the create path does not set, so a by-value copy alone would lose them.</summary>
internal static class ObjectProperties
{
    /// <summary>Walk the object for settable properties that differ from a fresh instance of its type, one level into nested value objects. A property that cannot be read is treated as empty.</summary>
    public static Dictionary<string, JsonElement> Read(object obj)
    {
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var fresh = FreshOf(obj.GetType());

        foreach (var property in Properties(obj.GetType()))
        {
            var current = Get(property, obj);
            // With no default instance, every readable value counts as changed and is kept.
            var initial = fresh is null ? null : Get(property, fresh);

            if (IsPlain(property.PropertyType))
            {
                // Read-only plain properties are never captured, because Apply could only report
                // them as not settable.
                if (property.CanWrite && !Same(current, initial) && Encode(current) is { } plain)
                    values[property.Name] = plain;

                continue;
            }

            // Only one level is followed. A nested object's own nested objects and its reference
            // properties are never read.
            if (!IsNested(property.PropertyType) || current is null)
                continue;

            foreach (var nested in Properties(current.GetType()).Where(p => p.CanWrite && IsPlain(p.PropertyType)))
            {
                var childCurrent = Get(nested, current);
                var childInitial = initial is null ? null : Get(nested, initial);
                if (Same(childCurrent, childInitial))
                    continue;

                if (Encode(childCurrent) is { } encoded)
                    values[property.Name + "." + nested.Name] = encoded;
            }
        }

        return values;
    }

    /// <summary>Apply captured values to a freshly built part. A failing property is skipped rather than aborting the restore: a part left half with its properties is still far closer to the original than one that appeared reset. A member that is missing or read-only is reported rather than silently lost.</summary>
    public static List<string> Apply(object target, IReadOnlyDictionary<string, JsonElement> properties, ISet<string> skip = null)
    {
        var skipped = new List<string>();

        // A null dictionary restores nothing and returns an empty list.
        foreach (var pair in properties ?? new Dictionary<string, JsonElement>())
        {
            if (skip is not null && skip.Contains(pair.Key))
                continue;

            try
            {
                // A key like "CutOffset.Dx" splits at the first dot into "CutOffset" and "Dx". A
                // key with no dot, or one that starts with a dot, is set directly on the target.
                var dot = pair.Key.IndexOf('.');
                object obj = target;
                var name = pair.Key;

                if (dot > 0)
                {
                    // A nested property may be left null by the constructor, so a copy of it has to have somewhere to go.
                    var nested = target.GetType().GetProperty(pair.Key.Substring(0, dot), BindingFlags.Public | BindingFlags.Instance);
                    obj = nested?.GetValue(target);
                    if (obj is null && nested is not null && nested.CanWrite)
                    {
                        // This needs a public parameterless constructor. If there is none, the
                        // exception ends up in skipped under this key.
                        obj = System.Activator.CreateInstance(nested.PropertyType);
                        nested.SetValue(target, obj);
                    }
                    name = pair.Key.Substring(dot + 1);
                }

                var property = obj?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property is null || !property.CanWrite)
                {
                    skipped.Add(pair.Key + " (not settable)");
                    continue;
                }

                property.SetValue(obj, Decode(pair.Value, property.PropertyType));
            }
            catch (Exception ex)
            {
                // Reflection wraps setter exceptions, so the inner message is the one that names
                // the cause.
                skipped.Add(pair.Key + " (" + (ex is TargetInvocationException && ex.InnerException is not null ? ex.InnerException.Message : ex.Message) + ")");
            }
        }

        return skipped;
    }

    /// <summary>Identity, state and topology — read from the copy rather than carried over as values.</summary>
    private static readonly HashSet<string> Skipped = new HashSet<string>(StringComparer.Ordinal)
    {
        "Identifier", "IsUpToDate", "ModificationTime", "Contour", "Polygon", "Father", "OperativePart",
        "MainObject", "SecondaryObject", "PartToBoltTo", "PartToBeBolted", "BoltPositions", "Geometry", "BaseCurves",
    };

    /// <summary>Default instances per type, built once so they are not recreated for every object read.</summary>
    private static readonly Dictionary<Type, object> Fresh = new();

    private static IEnumerable<PropertyInfo> Properties(Type type)
    {
        return type
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && !Skipped.Contains(p.Name));
    }

    /// <summary>A default instance to compare against, or null if the type cannot be built.</summary>
    private static object FreshOf(Type type)
    {
        // The cache is shared by every caller, so lookup and insert happen under one lock. A type
        // that cannot be built is cached as null, so it is tried only once.
        lock (Fresh)
        {
            if (Fresh.TryGetValue(type, out var cached))
                return cached;

            object instance;
            try
            {
                instance = System.Activator.CreateInstance(type);
            }
            catch (Exception)
            {
                instance = null;
            }
            Fresh[type] = instance;
            return instance;
        }
    }

    /// <summary>A property Tekla could not return reads as empty rather than ending the read.</summary>
    private static object Get(PropertyInfo property, object obj)
    {
        try { return property.GetValue(obj); }
        catch (Exception) { return null; }
    }

    private static bool IsPlain(Type type)
    {
        // This must list the same types that Encode and Decode handle. A type added here alone
        // would be read but never stored.
        return type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(double)
            || type.IsEnum || typeof(Point).IsAssignableFrom(type);
    }

    /// <summary>A Tekla value object (CutOffset, BevelAngles) whose plain properties are read one level down. ModelObject stays out — references into the model cannot be restored by value.</summary>
    private static bool IsNested(Type type)
    {
        // Collections are left out because their elements cannot be restored as single property
        // values.
        return type.IsClass
            && (type.Namespace?.StartsWith("Tekla.Structures", StringComparison.Ordinal) ?? false)
            && !typeof(ModelObject).IsAssignableFrom(type)
            && !typeof(Point).IsAssignableFrom(type)
            && type != typeof(Identifier)
            && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type);
    }

    private static bool Same(object a, object b)
    {
        if (a is Point p && b is Point q)
            return p.X == q.X && p.Y == q.Y && p.Z == q.Z;
        // One side null and the other not counts as a difference, so a value the default leaves
        // null is still kept.
        if (a is null || b is null)
            return a is null && b is null;

        // Equals compares enums and boxed primitives by value. Doubles must match exactly, so 0.1
        // + 0.2 is not the same as 0.3.
        return Equals(a, b);
    }

    private static JsonElement? Encode(object value)
    {
        switch (value)
        {
            case null: return null;
            case string s: return JsonSerializer.SerializeToElement(s);
            case bool b: return JsonSerializer.SerializeToElement(b);
            case int i: return JsonSerializer.SerializeToElement(i);
            // NaN and infinity cannot be written as JSON numbers by the default serializer, so
            // such a value is left out rather than making the read fail.
            case double d when double.IsNaN(d) || double.IsInfinity(d): return null;
            case double d: return JsonSerializer.SerializeToElement(d);
            // Enums are stored by name, so the stored value does not depend on the numeric values.
            // Decode still takes a number for a value written as one.
            case Enum e: return JsonSerializer.SerializeToElement(e.ToString());
            case Point pt: return JsonSerializer.SerializeToElement(new[] { pt.X, pt.Y, pt.Z });
            default: return null;
        }
    }

    private static object Decode(JsonElement value, Type type)
    {
        if (type == typeof(string)) return value.GetString();
        if (type == typeof(bool)) return value.GetBoolean();
        if (type == typeof(int)) return value.GetInt32();
        if (type == typeof(double)) return value.GetDouble();
        // A string holds an enum name, and a number holds its numeric value.
        if (type.IsEnum)
            return value.ValueKind != JsonValueKind.Number
                ? Enum.Parse(type, value.GetString())
                : Enum.ToObject(type, value.GetInt32());
        // Tekla point types carry only X/Y/Z, so a coordinate array is enough to rebuild them.
        if (typeof(Point).IsAssignableFrom(type) && value.ValueKind == JsonValueKind.Array && value.GetArrayLength() == 3)
            return System.Activator.CreateInstance(type, value[0].GetDouble(), value[1].GetDouble(), value[2].GetDouble());

        // Apply catches this and lists the key as skipped.
        throw new InvalidOperationException("no conversion to " + type.Name);
    }
}
