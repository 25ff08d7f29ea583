using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Conversions between the JSON value a `set_*_property` tool receives, a <see cref="RequestedValue"/> and the
    /// Tekla model's value for that property. Two things matter beyond plain conversion:
    ///
    /// 1. **A number is never read by its .NET type.** Decide from the JSON, convert to the member's type, and refuse
    ///    a value that does not fit rather than truncating it.
    /// 2. **A number is never an enum ID either.** The enum is written by NAME and we compare by name afterwards.
    ///
    /// See <see cref="SupportedTypes"/>.
    /// </summary>
    public static class PropertyValueConverter
    {
        /// <summary>Longest text (characters) a JSON string may carry; a runaway string is refused rather than
        /// written.</summary>
        public const int MaxStringLength = 1000;

        /// <summary>Absolute tolerance for treating two doubles as the same verified value.</summary>
        public const double DoubleAbsoluteTolerance = 0.001;

        /// <summary>Relative tolerance for treating two doubles as the same verified value.</summary>
        public const double DoubleRelativeTolerance = 1e-9;

        /// <summary>Tolerance for a point-typed value, in millimetres. A writer may snap a numeric property
        /// to its model quantum, so a requested point can be stored micro-perturbed. 0.01 mm
        /// is far above the micro-grid and far below any real geometric difference.</summary>
        public const double PointTolerance = 0.01;

        public const string SupportedTypes =
            "string, bool, int, double, an enum (by name) or a Point {x, y, z}";

        /// <summary>
        /// Read the JSON value into a <see cref="RequestedValue"/>, enforcing the limits that must hold whatever the
        /// property turns out to be — a length and rejecting control characters in a string,
        /// and finite numbers only. <c>name</c> is the property's display name, used in the message.
        /// </summary>
        public static RequestedValue ParseJson(JsonElement value, string name)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    // A JSON string always yields a string here; the fallback only keeps the value
                    // non-null.
                    string text = value.GetString() ?? string.Empty;
                    // The length is counted in UTF-16 code units, so a character outside the BMP
                    // counts as two.
                    if (text.Length > MaxStringLength)
                    {
                        throw new ModelEditValidationException(string.Format(
                            "{0}: the text is {1} characters; at most {2}.", name, text.Length, MaxStringLength));
                    }
                    // char.IsControl covers line breaks, tabs and the other C0/C1 control
                    // characters, not only the ones the message names.
                    if (text.Any(char.IsControl))
                    {
                        throw new ModelEditValidationException(name + ": the text must not contain control characters (line breaks, tabs).");
                    }
                    // Fields that do not belong to this kind are left at zero or false.
                    return new RequestedValue(RequestedValueKind.String, text, 0d, false, 0d, 0d, 0d);

                case JsonValueKind.Number:
                    double number;
                    // Reject anything TryGetDouble cannot read, and any NaN or infinity. Only
                    // finite numbers reach a numeric property.
                    if (!value.TryGetDouble(out number) || double.IsNaN(number) || double.IsInfinity(number))
                    {
                        throw new ModelEditValidationException(name + ": " + value.GetRawText() + " is not a finite number.");
                    }
                    return new RequestedValue(RequestedValueKind.Number, null, number, false, 0d, 0d, 0d);

                case JsonValueKind.True:
                case JsonValueKind.False:
                    return new RequestedValue(RequestedValueKind.Bool, null, 0d, value.ValueKind == JsonValueKind.True, 0d, 0d, 0d);

                case JsonValueKind.Object:
                    return ParsePoint(value, name);

                // Null is refused outright; a property is never cleared through this path.
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    throw new ModelEditValidationException(
                        name + ": null is not a value. Give the value to write (\"\" for an empty text); a property cannot be cleared to null.");

                case JsonValueKind.Array:
                    throw new ModelEditValidationException(
                        name + ": arrays are not supported; this tool writes one string, bool, int, double, an enum (by name) or a Point {x, y, z} per path. Lists such as contours and bolt positions have their own tools.");

                default:
                    throw new ModelEditValidationException(string.Format(
                        "{0}: unsupported JSON value {1}.", name, value.ValueKind));
            }
        }

        /// <summary>
        /// A `{x, y, z}` object is a <see cref="RequestedValueKind.Point"/>. All three of x,y,z must be present and
        /// finite, and the names are case-insensitive — `{X: 1, y: 2, Z: 3}` and `{x, y, z}` mean the same point — but
        /// an unknown key is rejected, because a guessed key silently becoming 0 would corrupt the model.
        /// </summary>
        private static RequestedValue ParsePoint(JsonElement value, string name)
        {
            double? x = null, y = null, z = null;
            var unknown = new List<string>();

            foreach (JsonProperty property in value.EnumerateObject())
            {
                // Keys are lower-cased so X and x are the same axis. If both appear, the later one
                // overwrites the earlier.
                string key = property.Name.ToLowerInvariant();
                if (key != "x" && key != "y" && key != "z")
                {
                    // Unknown keys are collected rather than thrown at once, so one message names
                    // them all.
                    unknown.Add("'" + property.Name + "'");
                    continue;
                }

                double coordinate;
                // Only a JSON number is a coordinate; a numeric string such as "5" is refused.
                if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetDouble(out coordinate))
                {
                    throw new ModelEditValidationException(name + "." + property.Name + " must be a number (mm).");
                }
                ModelEditValidation.RequireFinite(coordinate, name + "." + property.Name);

                if (key == "x") x = coordinate;
                else if (key == "y") y = coordinate;
                else z = coordinate;
            }

            // This runs after the loop, so a bad coordinate value is reported before an unknown
            // key.
            if (unknown.Count > 0)
            {
                throw new ModelEditValidationException(name + ": unknown key(s) " +
                    string.Join(", ", unknown) + ". An object value is a point; allowed keys: x, y, z (global mm).");
            }
            // A missing axis is never defaulted to 0.
            if (x == null || y == null || z == null)
            {
                throw new ModelEditValidationException(name + ": a point needs all of x, y and z (global mm).");
            }
            return new RequestedValue(RequestedValueKind.Point, null, 0d, false, x.Value, y.Value, z.Value);
        }

        /// <summary>The expected kind of a .NET type, or null when the type is not one this tool writes.</summary>
        public static PropertyValueKind? KindOf(Type type, PointKind point)
        {
            if (type == typeof(string)) return PropertyValueKind.String;
            if (type == typeof(bool)) return PropertyValueKind.Bool;
            if (type == typeof(int)) return PropertyValueKind.Int;
            if (type == typeof(double)) return PropertyValueKind.Double;
            if (type.IsEnum) return PropertyValueKind.Enum;
            // With no PointKind, no type maps to Point. Primitives and enums are tested first, so
            // they always win.
            if (point != null && type == point.Type) return PropertyValueKind.Point;
            return null;
        }

        /// <summary>
        /// Convert a <see cref="RequestedValue"/> to the SDK member's value kind, or name why it cannot be.
        /// <c>target</c> is the member's .NET type and is only used to enumerate an enum's names. An enum accepts a
        /// name only — see the class doc.
        /// </summary>
        public static object Convert(RequestedValue value, Type target, PropertyValueKind kind, PointKind point, out string problem)
        {
            problem = null;
            switch (kind)
            {
                case PropertyValueKind.String:
                    if (value.Kind == RequestedValueKind.String) return value.Text ?? string.Empty;
                    problem = "the property is a string; give a JSON string (got " + value.Describe() + ").";
                    return null;

                case PropertyValueKind.Bool:
                    if (value.Kind == RequestedValueKind.Bool) return value.Flag;
                    problem = "the property is a bool; give true or false (got " + value.Describe() + ").";
                    return null;

                case PropertyValueKind.Int:
                    if (value.Kind != RequestedValueKind.Number)
                    {
                        problem = "the property is an int; give a whole number (got " + value.Describe() + ").";
                        return null;
                    }
                    // A whole number equals its own floor. 3.0 passes and becomes 3, while 2.5 and
                    // -2.5 (whose floor is -3) are refused. This runs before the range check, so
                    // the message names the first rule broken.
                    if (Math.Floor(value.Number) != value.Number)
                    {
                        problem = "the property is an int; " + value.Describe() + " is not a whole number.";
                        return null;
                    }
                    // Check the range before the cast. Casting an out-of-range double to int does
                    // not fail in unchecked code, so 3e9 would be written as a wrong value instead
                    // of being refused. 2147483647 itself fits exactly in a double and passes.
                    if (value.Number < int.MinValue || value.Number > int.MaxValue)
                    {
                        // Never truncate a value that does not fit.
                        problem = string.Format("the property is an int; {0} is outside {1}..{2}.", value.Describe(), int.MinValue, int.MaxValue);
                        return null;
                    }
                    return (int)value.Number;

                case PropertyValueKind.Double:
                    if (value.Kind == RequestedValueKind.Number) return value.Number;
                    problem = "the property is a double; give a number (got " + value.Describe() + ").";
                    return null;

                case PropertyValueKind.Enum:
                    return ConvertEnum(value, target, out problem);

                case PropertyValueKind.Point:
                    // A Point kind without a PointKind cannot build a value, so it reports a
                    // problem like a wrong input kind.
                    if (point != null && value.Kind == RequestedValueKind.Point) return point.Create(value.X, value.Y, value.Z);
                    problem = "the property is a point; give {x, y, z} in global mm (got " + value.Describe() + ").";
                    return null;

                default:
                    problem = string.Format("unsupported property kind {0}.", kind);
                    return null;
            }
        }

        /// <summary>
        /// An enum takes the value by NAME and nothing else: the names are the only labels Tekla itself publishes.
        /// </summary>
        private static object ConvertEnum(RequestedValue value, Type target, out string problem)
        {
            string[] names = Enum.GetNames(target);
            string list = string.Join(", ", names);

            if (value.Kind != RequestedValueKind.String)
            {
                // A number is never an enum's name, and a bool is never an enum either.
                problem = "the property is the enum " + FriendlyTypeName(target) +
                    "; give the value by NAME, never by number (got " + value.Describe() + "). Names: " + list + ".";
                return null;
            }

            // Surrounding spaces are ignored, so " Name " matches "Name", but inner spacing and
            // case are not touched here.
            string wanted = (value.Text ?? string.Empty).Trim();
            // An exact, case-sensitive match wins first. This still resolves a name that another
            // name duplicates up to case.
            string exact = names.FirstOrDefault(n => string.Equals(n, wanted, StringComparison.Ordinal));
            if (exact != null)
            {
                problem = null;
                return Enum.Parse(target, exact);
            }

            // Two names can differ only in case; refusing beats guessing.
            var caseInsensitive = names.Where(n => string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            // A case-insensitive match is accepted only when it is unique. Two or more matches
            // fall through to the "give the exact name" message.
            if (caseInsensitive.Count == 1)
            {
                problem = null;
                return Enum.Parse(target, caseInsensitive[0]);
            }

            // The error lists all the enum's names, so the caller can correct the value in one
            // retry.
            problem = caseInsensitive.Count > 1
                ? "'" + wanted + "' matches several names of " + FriendlyTypeName(target) +
                  " that differ only in case (" + string.Join(", ", caseInsensitive) + "); give the exact name."
                : "'" + wanted + "' is not a name of " + FriendlyTypeName(target) + ". Names: " + list + ".";
            return null;
        }

        /// <summary>Whether two values are the same payload (read-back comparison — never identity).</summary>
        public static bool AreEqual(object a, object b, PropertyValueKind kind, PointKind point)
        {
            // Two nulls are the same reading; null against a value is a change.
            if (a == null || b == null) return a == null && b == null;

            switch (kind)
            {
                case PropertyValueKind.Double:
                    double left = System.Convert.ToDouble(a, CultureInfo.InvariantCulture);
                    double right = System.Convert.ToDouble(b, CultureInfo.InvariantCulture);
                    return SameDouble(left, right);

                case PropertyValueKind.Int:
                    // Both sides are widened to Int64 so that boxed values of different integer
                    // types compare by value, not by boxed type.
                    return System.Convert.ToInt64(a, CultureInfo.InvariantCulture) == System.Convert.ToInt64(b, CultureInfo.InvariantCulture);

                case PropertyValueKind.Bool:
                    return (bool)a == (bool)b;

                case PropertyValueKind.Enum:
                    // Enums are compared by name, matching how they are written (see the class
                    // doc).
                    return string.Equals(a.ToString(), b.ToString(), StringComparison.Ordinal);

                case PropertyValueKind.Point:
                    if (point == null) return false;
                    var pa = point.Read(a);
                    var pb = point.Read(b);
                    // Each axis is checked on its own against PointTolerance; there is no distance
                    // test. A point is equal only if x, y and z are all within 0.01 mm.
                    return Math.Abs(pa.Item1 - pb.Item1) <= PointTolerance
                        && Math.Abs(pa.Item2 - pb.Item2) <= PointTolerance
                        && Math.Abs(pa.Item3 - pb.Item3) <= PointTolerance;

                default:
                    // Strings and any other kind compare ordinally, so a case change counts as a
                    // difference.
                    return string.Equals(a as string, b as string, StringComparison.Ordinal);
            }
        }

        /// <summary>Whether two doubles are the verified value within tolerance.</summary>
        public static bool SameDouble(double x, double y)
        {
            // Equals treats NaN as equal to NaN and matches identical infinities. The subtraction
            // below would give NaN for those, and every comparison with NaN is false.
            if (x.Equals(y)) return true;
            double delta = Math.Abs(x - y);
            // Either tolerance is enough. Near zero the absolute one decides: 1000.0004 vs 1000.0
            // differ by 0.0004 ≤ 0.001, so they are equal. For large magnitudes the relative one
            // decides: 1e12 vs 1e12+500 differ by 500 ≤ 1e-9 × 1e12 = 1000, so they are equal too.
            return delta <= DoubleAbsoluteTolerance || delta <= DoubleRelativeTolerance * Math.Max(Math.Abs(x), Math.Abs(y));
        }

        /// <summary>
        /// A value detached from the model object it was read off, so a later change cannot alter the stored snapshot.
        /// For a point this copies the coordinates out of the SDK point — holding the SDK object would make the recorded
        /// value change under the caller's feet. Everything else is returned as-is.
        /// </summary>
        public static object Snapshot(object value, PropertyValueKind kind, PointKind point)
        {
            // Only points are copied. Every other kind is handed back unchanged, including null.
            if (value == null || kind != PropertyValueKind.Point || point == null) return value;
            // Build a new SDK point from the read coordinates, so the snapshot shares no object
            // with the model.
            var p = point.Read(value);
            return point.Create(p.Item1, p.Item2, p.Item3);
        }

        // ---- Rendering, for reports and outputs ---------------------------------------------------------------------

        /// <summary>A value as something that serialises to JSON. A non-finite double and an enum have no JSON number/value form.</summary>
        public static object Display(object value, PropertyValueKind kind, PointKind point)
        {
            if (value == null) return null;
            // Doubles and floats are checked before the kind, so a NaN renders as text whatever
            // the property kind.
            if (value is double d) return Finite(d);
            if (value is float f) return Finite(f);

            switch (kind)
            {
                case PropertyValueKind.Enum:
                    return value.ToString();
                case PropertyValueKind.Point:
                    // Without a PointKind the raw value is returned unchanged.
                    if (point == null) break;
                    var p = point.Read(value);
                    return new Dictionary<string, object> { { "x", Finite(p.Item1) }, { "y", Finite(p.Item2) }, { "z", Finite(p.Item3) } };
            }
            return value;
        }

        /// <summary>A double with no JSON representation (NaN, ±Infinity) as the word a reader keeps.</summary>
        public static object Finite(double d)
        {
            if (double.IsNaN(d)) return "NaN";
            if (double.IsPositiveInfinity(d)) return "Infinity";
            if (double.IsNegativeInfinity(d)) return "-Infinity";
            return d;
        }

        private static readonly JsonSerializerOptions DisplayJson =
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        /// <summary>
        /// Render a value for a result report. A value that cannot be displayed or serialised degrades to text —
        /// an unserialisable reading must still be reported.
        /// </summary>
        public static JsonElement? ToJson(object value, PropertyValueKind kind, PointKind point)
        {
            object display;
            // Display can throw, for example when a point cannot be read. The report then carries
            // the exception message as text instead of failing.
            try { display = Display(value, kind, point); }
            catch (Exception ex) { display = "(unreadable: " + ex.Message + ")"; }
            return AnyToJson(display);
        }

        public static JsonElement? AnyToJson(object display)
        {
            if (display == null) return null;
            // Serialise by the runtime type so the members of the actual object appear. If that
            // fails, fall back to its invariant text form.
            try { return JsonSerializer.SerializeToElement(display, display.GetType(), DisplayJson); }
            catch (Exception) { return JsonSerializer.SerializeToElement(System.Convert.ToString(display, CultureInfo.InvariantCulture) ?? string.Empty, DisplayJson); }
        }

        /// <summary>
        /// A value as text for an output file, where structure is lost and fidelity is what matters. A double keeps the
        /// round-trip form so a merge re-write does not perturb the previous value.
        /// </summary>
        public static string ToText(object value, PropertyValueKind kind, PointKind point)
        {
            object display;
            try { display = Display(value, kind, point); }
            catch (Exception ex) { return "(unreadable: " + ex.Message + ")"; }

            switch (display)
            {
                case null:
                    return "(null)";
                case string s:
                    // Text of a non-text kind is quoted, so a double rendered as the word "NaN"
                    // stays distinguishable from a string property.
                    return kind == PropertyValueKind.Enum || kind == PropertyValueKind.String ? s : "\"" + s + "\"";
                case double d:
                    // "R" keeps the round-trip digits, so the text parses back to the same double.
                    // 0.1 is written as 0.1 and 1/3 keeps all its digits.
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case bool b:
                    return b ? "true" : "false";
                case Dictionary<string, object> obj:
                    return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})",
                        Coordinate(obj["x"]), Coordinate(obj["y"]), Coordinate(obj["z"]));
                // Remaining numbers use the invariant culture, so no locale decimal comma or
                // grouping leaks into the output.
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return display.ToString() ?? string.Empty;
            }
        }

        private static string Coordinate(object n)
        {
            // A coordinate may already be the text "NaN" or "Infinity" from Finite, not a double.
            return n is double d ? d.ToString("R", CultureInfo.InvariantCulture) : (n.ToString() ?? string.Empty);
        }

        /// <summary>A .NET type name a reader will recognise (`string`, `Vector`), in place of the CLR spelling (`System.String`).</summary>
        public static string FriendlyTypeName(Type type)
        {
            if (type == typeof(string)) return "string";
            if (type == typeof(bool)) return "bool";
            if (type == typeof(int)) return "int";
            if (type == typeof(double)) return "double";
            if (type == typeof(long)) return "long";
            if (type == typeof(float)) return "float";
            if (type == typeof(object)) return "object";
            if (type.IsGenericType)
            {
                string name = type.Name, text = name;
                // The arity suffix is dropped and the arguments are rendered recursively, so
                // List`1 becomes List<int>.
                int tick = name.IndexOf('`');
                if (tick > 0) text = name.Substring(0, tick);
                return text + "<" + string.Join(", ", type.GetGenericArguments().Select(FriendlyTypeName)) + ">";
            }
            // A nested type carries its outer type, e.g. Outer.Inner; the namespace is always left
            // out.
            return type.DeclaringType != null ? FriendlyTypeName(type.DeclaringType) + "." + type.Name : type.Name;
        }

        /// <summary>
        /// The lower-case enum name, e.g. Double becomes "double", used in messages.
        /// </summary>
        public static string KindName(PropertyValueKind kind) => kind.ToString().ToLowerInvariant();
    }
}
