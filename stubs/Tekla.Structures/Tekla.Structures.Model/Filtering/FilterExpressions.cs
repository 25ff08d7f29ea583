// Stand-in for the CAD host's Open API (filter expressions), written from the callers in src, not the
// host's own code. A filter is a plain expression tree that the model's selector evaluates on each
// object through Matches, with a reader that gives a property's value by category and name
// (category "OBJECT" name "TYPE" is the object's database type; "TEMPLATE" names a report property;
// "PART", "ASSEMBLY", "COMPONENT", "BOLT", "WELD", "REBAR" name the object's own or its user
// properties). A string constant is a space-separated OR list of values, each of which may hold
// the wildcards * and ?.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tekla.Structures.Filtering
{
    public enum NumericOperatorType { IS_EQUAL, IS_NOT_EQUAL, SMALLER_THAN, SMALLER_OR_EQUAL, GREATER_THAN, GREATER_OR_EQUAL }

    public enum StringOperatorType
    {
        IS_EQUAL, IS_NOT_EQUAL, IS_EQUAL_MATCHCASE, CONTAINS, NOT_CONTAINS, STARTS_WITH, NOT_STARTS_WITH, ENDS_WITH, NOT_ENDS_WITH,
    }

    public enum BinaryFilterOperatorType { BOOLEAN_AND, BOOLEAN_OR }

    /// <summary>Reads a property of the object under test: (category, name) to its value, or null when it has none.</summary>
    internal delegate object FilterPropertyReader(string category, string name);

    /// <summary>A condition on a model object.</summary>
    public abstract class FilterExpression
    {
        internal abstract bool Matches(FilterPropertyReader read);
    }

    /// <summary>A property that a condition reads.</summary>
    public abstract class DataFilterExpression
    {
        protected DataFilterExpression(string category, string name) { Category = category; Name = name; }
        internal string Category { get; }
        internal string Name { get; }
    }

    public class StringFilterExpression : DataFilterExpression
    {
        public StringFilterExpression(string category, string name) : base(category, name) { }
    }

    public class NumericFilterExpression : DataFilterExpression
    {
        public NumericFilterExpression(string category, string name) : base(category, name) { }
    }

    public class StringConstantFilterExpression
    {
        public StringConstantFilterExpression(string value) { Value = value ?? string.Empty; }
        internal string Value { get; }
    }

    public class NumericConstantFilterExpression
    {
        public NumericConstantFilterExpression(double value) { Value = value; }
        public NumericConstantFilterExpression(double value, IFormatProvider provider) { Value = value; }
        public NumericConstantFilterExpression(Enum value) { Value = Convert.ToDouble(value, CultureInfo.InvariantCulture); }
        internal double Value { get; }
    }

    /// <summary>A property compared with a constant.</summary>
    public class BinaryFilterExpression : FilterExpression
    {
        private readonly DataFilterExpression left;
        private readonly Func<object, bool> test;

        public BinaryFilterExpression(StringFilterExpression left, StringOperatorType op, StringConstantFilterExpression right)
        {
            this.left = left;
            string[] words = right.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            test = value => StringTest(value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture), op, words);
        }

        public BinaryFilterExpression(NumericFilterExpression left, NumericOperatorType op, NumericConstantFilterExpression right)
        {
            this.left = left;
            test = value => value != null && NumericTest(Convert.ToDouble(value, CultureInfo.InvariantCulture), op, right.Value);
        }

        internal override bool Matches(FilterPropertyReader read)
        {
            object value;
            try { value = read(left.Category, left.Name); }
            catch (Exception) { value = null; }
            try { return test(value); }
            catch (FormatException) { return false; }
            catch (InvalidCastException) { return false; }
        }

        private static bool NumericTest(double value, NumericOperatorType op, double constant)
        {
            const double tolerance = 1e-9;
            switch (op)
            {
                case NumericOperatorType.IS_EQUAL: return Math.Abs(value - constant) <= tolerance;
                case NumericOperatorType.IS_NOT_EQUAL: return Math.Abs(value - constant) > tolerance;
                case NumericOperatorType.SMALLER_THAN: return value < constant;
                case NumericOperatorType.SMALLER_OR_EQUAL: return value <= constant + tolerance;
                case NumericOperatorType.GREATER_THAN: return value > constant;
                default: return value >= constant - tolerance;
            }
        }

        /// <summary>
        /// IS_EQUAL matches a value equal to one of the words, ignoring case; IS_EQUAL_MATCHCASE
        /// keeps the case and matches a value that holds one of the words (the name searches pass it
        /// for their narrowing pass, then decide themselves). Each word may hold * and ?.
        /// </summary>
        private static bool StringTest(string value, StringOperatorType op, string[] words)
        {
            bool Any(Func<string, bool> f) => words.Length == 0 ? f(string.Empty) : words.Any(f);
            switch (op)
            {
                case StringOperatorType.IS_EQUAL: return Any(w => Wildcard(w, true).IsMatch(value));
                case StringOperatorType.IS_NOT_EQUAL: return !Any(w => Wildcard(w, true).IsMatch(value));
                case StringOperatorType.IS_EQUAL_MATCHCASE: return Any(w => Wildcard("*" + w + "*", false).IsMatch(value));
                case StringOperatorType.CONTAINS: return Any(w => value.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                case StringOperatorType.NOT_CONTAINS: return !Any(w => value.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                case StringOperatorType.STARTS_WITH: return Any(w => value.StartsWith(w, StringComparison.OrdinalIgnoreCase));
                case StringOperatorType.NOT_STARTS_WITH: return !Any(w => value.StartsWith(w, StringComparison.OrdinalIgnoreCase));
                case StringOperatorType.ENDS_WITH: return Any(w => value.EndsWith(w, StringComparison.OrdinalIgnoreCase));
                default: return !Any(w => value.EndsWith(w, StringComparison.OrdinalIgnoreCase));
            }
        }

        private static Regex Wildcard(string pattern, bool ignoreCase) =>
            new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                ignoreCase ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant : RegexOptions.CultureInvariant);
    }

    /// <summary>One condition of a collection with the operator that joins it to the next one.</summary>
    public class BinaryFilterExpressionItem
    {
        public BinaryFilterExpressionItem(FilterExpression filterExpression) : this(filterExpression, BinaryFilterOperatorType.BOOLEAN_AND) { }
        public BinaryFilterExpressionItem(FilterExpression filterExpression, BinaryFilterOperatorType binaryFilterItemOperatorType)
        {
            FilterExpression = filterExpression;
            BinaryFilterItemOperatorType = binaryFilterItemOperatorType;
        }
        public FilterExpression FilterExpression { get; }
        public BinaryFilterOperatorType BinaryFilterItemOperatorType { get; }
    }

    /// <summary>Conditions joined left to right, each by its item's operator; AND binds before OR.</summary>
    public class BinaryFilterExpressionCollection : FilterExpression, IEnumerable
    {
        private readonly List<BinaryFilterExpressionItem> items = new List<BinaryFilterExpressionItem>();

        public void Add(BinaryFilterExpressionItem item) { if (item != null) items.Add(item); }
        public int Count => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();

        internal override bool Matches(FilterPropertyReader read)
        {
            if (items.Count == 0) return true;
            // Sum of products: each OR starts a new group, and a group holds when all its terms hold.
            bool group = true;
            for (int i = 0; i < items.Count; i++)
            {
                group = group && items[i].FilterExpression.Matches(read);
                bool last = i == items.Count - 1;
                if (last || items[i].BinaryFilterItemOperatorType == BinaryFilterOperatorType.BOOLEAN_OR)
                {
                    if (group) return true;
                    group = true;
                }
            }
            return false;
        }
    }
}

namespace Tekla.Structures.Filtering.Categories
{
    using Tekla.Structures.Filtering;

    public static class ObjectFilterExpressions
    {
        public class Type : NumericFilterExpression { public Type() : base("OBJECT", "TYPE") { } }
    }

    public static class PartFilterExpressions
    {
        public class Name : StringFilterExpression { public Name() : base("PART", "NAME") { } }
        public class Profile : StringFilterExpression { public Profile() : base("PART", "PROFILE") { } }
        public class Material : StringFilterExpression { public Material() : base("PART", "MATERIAL") { } }
        public class Finish : StringFilterExpression { public Finish() : base("PART", "FINISH") { } }
        public class Class : NumericFilterExpression { public Class() : base("PART", "CLASS") { } }
        public class Phase : NumericFilterExpression { public Phase() : base("PART", "PHASE") { } }
        public class CustomString : StringFilterExpression { public CustomString(string name) : base("PART", name) { } }
        public class CustomNumber : NumericFilterExpression { public CustomNumber(string name) : base("PART", name) { } }
    }

    public static class AssemblyFilterExpressions
    {
        public class Name : StringFilterExpression { public Name() : base("ASSEMBLY", "NAME") { } }
        public class CustomString : StringFilterExpression { public CustomString(string name) : base("ASSEMBLY", name) { } }
        public class CustomNumber : NumericFilterExpression { public CustomNumber(string name) : base("ASSEMBLY", name) { } }
    }

    public static class ComponentFilterExpressions
    {
        public class Name : StringFilterExpression { public Name() : base("COMPONENT", "NAME") { } }
        public class Phase : NumericFilterExpression { public Phase() : base("COMPONENT", "PHASE") { } }
    }

    public static class BoltFilterExpressions
    {
        public class Phase : NumericFilterExpression { public Phase() : base("BOLT", "PHASE") { } }
    }

    public static class WeldFilterExpressions
    {
        public class Phase : NumericFilterExpression { public Phase() : base("WELD", "PHASE") { } }
    }

    public static class ReinforcingBarFilterExpressions
    {
        public class Phase : NumericFilterExpression { public Phase() : base("REBAR", "PHASE") { } }
    }

    /// <summary>Report properties, read as the model's reports read them.</summary>
    public static class TemplateFilterExpressions
    {
        public class CustomString : StringFilterExpression { public CustomString(string name) : base("TEMPLATE", name) { } }
        public class CustomNumber : NumericFilterExpression { public CustomNumber(string name) : base("TEMPLATE", name) { } }
    }
}
