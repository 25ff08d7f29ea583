using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// The construction limits that travel with a parameter's DEFINITION: numbers are bounded by
    /// their declared min/max and options by their list, and every problem is named as an issue
    /// with a one-sentence text.
    /// </summary>
    public static class PluginRangeCheck
    {
        /// <summary>
        /// The shared "why" attached to every range the DEFINITION declares.
        /// </summary>
        public const string DefinitionWhy = "the range of this connection";

        /// <summary>
        /// Screens a parameter set against the DEFINITION: numeric values against the min/max filed
        /// on the parameter, option and boolean parameters against their list. A boolean is held to
        /// exactly 0 or 1. A numeric value that is not a number is reported when the parameter has
        /// limits. Only names present in <paramref name="values"/> are judged; unknown names are the
        /// caller's business. When <paramref name="typed"/> is given, a value whose name is not in it
        /// is noted as a default.
        /// </summary>
        public static List<ConnectionPluginIssueDto> Check(PluginDefinition d, IReadOnlyDictionary<string, double> values, ISet<string> typed = null)
        {
            var issues = new List<ConnectionPluginIssueDto>();
            foreach (PluginParameter p in d.Parameters ?? new List<PluginParameter>())
            {
                if (p == null || !values.TryGetValue(p.Name, out double value)) continue;
                // A value outside the typed set came from the definition's defaults.
                string note = typed == null || typed.Contains(p.Name) ? null : "default";

                if (p.Type == "option" || p.Type == "yesno")
                {
                    // yesno has no declared Options: its list IS the two states, 0 No and 1 Yes.
                    List<string> options = p.Type == "yesno"
                        ? new List<string> { "No", "Yes" }
                        : (p.Options ?? new List<PluginOption>()).Select(o => o.Label).ToList();
                    double whole = Math.Round(value);
                    // An option value must be a whole index within the list: 2.0000000001 passes
                    // as 2, 1.5 fails, and an empty list rejects every value since Count is 0.
                    if (!(Math.Abs(whole - value) < 1e-9) || whole < 0 || whole >= options.Count)
                    {
                        string list = string.Join(", ", options.Select((l, i) => i.ToString(CultureInfo.InvariantCulture) + " " + l));
                        // The reported range is 0 to Count-1; for an empty option list that prints
                        // as 0 to -1.
                        issues.Add(Issue(p, value, note, 0, options.Count - 1, list));
                    }
                    continue;
                }

                // Text, string and other non-numeric types are not judged here at all.
                if (!PluginDefinitionRules.IsNumeric(p.Type)) continue;
                // A numeric parameter with neither limit is never reported, even when its value is
                // NaN.
                if (p.Min == null && p.Max == null) continue;
                // NaN fails every comparison, so it is tested on its own; the 1e-9 slack lets a
                // value like 150.0000000001 pass a max of 150.
                if (double.IsNaN(value)
                    || (p.Min != null && value < p.Min.Value - 1e-9) || (p.Max != null && value > p.Max.Value + 1e-9)) issues.Add(Issue(p, value, note, p.Min, p.Max, null));
            }

            return issues;
        }

        private static ConnectionPluginIssueDto Issue(PluginParameter p, double value, string note, double? min, double? max, string options)
        {
            var issue = new ConnectionPluginIssueDto
            {
                Parameter = p.Name,
                Tag = p.Tag,
                Label = p.Label.Trim(),
                Value = value,
                ValueNote = note,
                Min = min,
                Max = max,
            };
            issue.Allowed = options ?? AllowedText(min, max);
            issue.Why = DefinitionWhy;
            issue.Source = "definition";
            issue.Text = Text(issue, options != null);
            return issue;
        }

        /// <summary>
        /// The range printed for its issues, "at least 0" or "0 to 150".
        /// </summary>
        public static string AllowedText(double? min, double? max)
        {
            // Min above max means no value can pass, so the text says so instead of printing an
            // inverted range such as "150 to 25".
            if (min != null && max != null) return min.Value > max.Value + 1e-9
                ? "none (it would need at least " + F(min.Value) + " and at most " + F(max.Value) + ")"
                : F(min.Value) + " to " + F(max.Value);
            return min != null ? "at least " + F(min.Value) : max != null ? "at most " + F(max.Value) : "none";
        }

        /// <summary>
        /// The issue as one sentence: the parameter, its value, the judgement and what it allows.
        /// </summary>
        public static string Text(ConnectionPluginIssueDto issue, bool options)
        {
            string head = (issue.Tag == null ? string.Empty : issue.Tag + " ") + issue.Parameter
                + (!string.IsNullOrEmpty(issue.Label) && issue.Label != issue.Parameter ? " (" + issue.Label + ")" : string.Empty);
            // Value is nullable on the issue, so a record read back without a number prints "not a
            // number".
            return head + " = " + (issue.Value is double number ? F(number) : "not a number")
                + (issue.ValueNote == null ? string.Empty : " (" + issue.ValueNote + ")")
                + (options ? ": not one of its options, allowed " : ": out of range, allowed ") + issue.Allowed
                + (issue.Source == "members" ? " for these members" : string.Empty)
                + (string.IsNullOrEmpty(issue.Why) ? string.Empty : " (" + issue.Why + ")");
        }

        /// <summary>
        /// One line per parameter that has a range: "pila_a1 (a1): 25 to 150"; option parameters
        /// get their list.
        /// </summary>
        public static List<string> RangeLines(PluginDefinition d)
        {
            var lines = new List<string>();
            foreach (PluginParameter p in d.Parameters ?? new List<PluginParameter>())
            {
                if (p == null) continue;
                string head = (p.Tag == null ? string.Empty : p.Tag + " ") + p.Name + " (" + p.Label.Trim() + ")";
                // A yesno parameter gets no line here, unlike in Check, where it is held to 0 No
                // and 1 Yes.
                if (PluginDefinitionRules.IsNumeric(p.Type) && (p.Min != null || p.Max != null)) lines.Add(head + ": " + AllowedText(p.Min, p.Max));
                else if (p.Type == "option") lines.Add(head + ": " + string.Join(", ", (p.Options ?? new List<PluginOption>()).Select((o, i) => i.ToString(CultureInfo.InvariantCulture) + " " + o.Label)));
            }

            return lines;
        }

        /// <summary>
        /// At most two decimals and no grouping, so 12.345 prints as 12.35 and 1000 as 1000 in any
        /// culture.
        /// </summary>
        private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
