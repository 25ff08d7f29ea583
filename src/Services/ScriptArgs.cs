using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The named inputs of one run, read from a JSON object and handed to the script as the read-only <c>Args</c>.
    /// <para>
    /// Every read throws <see cref="ArgumentException"/> when the input is absent or the wrong kind, so a
    /// script built for one object fails on the next rather than computing with a silent default — except
    /// where the caller gave a <c>fallback</c>, which marks that input as optional.
    /// </para>
    /// </summary>
    public sealed class ScriptArgs
    {
        /// <summary>
        /// Keys are case-sensitive, so "Width" and "width" are different inputs.
        /// </summary>
        private readonly Dictionary<string, JsonElement> _values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);

        public ScriptArgs(string json)
        {
            // Blank input reads as an empty object, so a run without inputs still builds and only
            // fails on the first read.
            Json = string.IsNullOrWhiteSpace(json) ? "{}" : json;
            using var doc = JsonDocument.Parse(Json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("Script arguments must be a JSON object.");
            foreach (var p in doc.RootElement.EnumerateObject())
                _values[p.Name] = p.Value.Clone();
        }

        public string Json { get; }

        public IReadOnlyList<string> Names { get { return _values.Keys.ToList(); } }

        public bool Has(string name) { return _values.ContainsKey(name); }

        public double Number(string name) { return Get(name, JsonValueKind.Number, "a number").GetDouble(); }

        public double Number(string name, double fallback) { return Has(name) ? Number(name) : fallback; }

        public int Integer(string name)
        {
            var v = Number(name);
            // Any fraction at all is refused, not rounded: 3.0 passes, 3.5 and 3.0000001 throw, as
            // do values outside the int range.
            if (Math.Abs(v - Math.Round(v)) > 0 || v > int.MaxValue || v < int.MinValue)
                throw new ArgumentException("Input '" + name + "' is " + v.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", not a whole number.");
            return (int)Math.Round(v);
        }

        public int Integer(string name, int fallback) { return Has(name) ? Integer(name) : fallback; }

        public string Text(string name) { return Get(name, JsonValueKind.String, "text").GetString() ?? string.Empty; }

        public string Text(string name, string fallback) { return Has(name) ? Text(name) : fallback; }

        public bool Flag(string name)
        {
            // No kind is demanded here so the switch can refuse non-booleans with its own message;
            // JSON "true" as text is refused.
            var v = Get(name, null, "true or false");
            switch (v.ValueKind)
            {
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: throw new ArgumentException("Input '" + name + "' is not true or false.");
            }
        }

        public bool Flag(string name, bool fallback) { return Has(name) ? Flag(name) : fallback; }

        public List<string> Objects(string name) { return List(name); }

        public List<string> List(string name)
        {
            var values = new List<string>();
            foreach (var item in Get(name, JsonValueKind.Array, "a list").EnumerateArray())
                values.Add(item.ValueKind == JsonValueKind.String ? item.GetString() ?? string.Empty : item.GetRawText());
            return values;
        }

        public override string ToString() { return Json; }

        private JsonElement Get(string name, JsonValueKind? kind, string what)
        {
            JsonElement value;
            if (!_values.TryGetValue(name, out value))
            {
                // The error lists the inputs that were given, so a misspelt name can be spotted
                // from the message alone.
                var hint = _values.Count == 0
                    ? "Input '" + name + "' was not given (this run has no inputs)."
                    : "Input '" + name + "' was not given; the inputs are " + string.Join(", ", _values.Keys) + ".";
                throw new ArgumentException(hint + " For an optional input use the overload with a default, e.g. Args.Text(\"" + name + "\", \"\"), or check Args.Has(\"" + name + "\").");
            }
            if (kind.HasValue && value.ValueKind != kind.Value)
                throw new ArgumentException("Input '" + name + "' is not " + what + ".");
            return value;
        }

    }
}
