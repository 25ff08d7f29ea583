// The connection engine the connection plug-ins are compiled against (from source, into every plug-in body, beside
// the author's Joint.cs and the generated entries): written from the server's callers (PluginGenerator,
// ConnectionPreviewHost, PluginRangeCheck); the maker's separate engine project is not in the repository.
// This file: the run of Joint.Build that the plug-in's body and the preview entry call, and what it returns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures;
using Tekla.Structures.Model;

namespace BelveVio.TeklaConnections.Engine
{
    /// <summary>
    /// Runs Joint.Build: the values (given, else the defaults) are judged against the definition's ranges, the members
    /// are read, Build runs, and a refusal or a throw deletes what the run inserted, as the host discards a failed run.
    /// </summary>
    public static class JointRunner
    {
        /// <summary>Set by the preview host for a check: the issues are reported and the build still runs.</summary>
        public static bool CheckOnlyPreview { get; set; }

        /// <summary>A connection: its primary and secondaries.</summary>
        public static JointResult Run(string definitionJson, Model model, Identifier primary, List<Identifier> secondaries, Dictionary<string, object> values, Action<JointContext> build) =>
            Run(definitionJson, model, values, build, ctx =>
            {
                ctx.Primary = MemberFrame.Of(model, primary, "primary");
                for (int i = 0; i < secondaries.Count; i++) ctx.Secondaries.Add(MemberFrame.Of(model, secondaries[i], "secondaries[" + i.ToString(CultureInfo.InvariantCulture) + "]"));
            });

        /// <summary>A component: its inputs in pick order (an Identifier for a part, a Point, a List of Points).</summary>
        public static JointResult Run(string definitionJson, Model model, List<object> inputs, Dictionary<string, object> values, Action<JointContext> build) =>
            Run(definitionJson, model, values, build, ctx =>
            {
                for (int i = 0; i < inputs.Count; i++) ctx.Inputs.Add(JointInput.Of(model, inputs[i], i));
            });

        private static JointResult Run(string definitionJson, Model model, Dictionary<string, object> values, Action<JointContext> build, Action<JointContext> members)
        {
            JointDefinition definition = JointDefinition.Read(definitionJson);
            var ctx = new JointContext(model, new JointParameters(definition, values ?? new Dictionary<string, object>()), CheckOnlyPreview);
            var result = new JointResult { CheckedOnly = CheckOnlyPreview, Notes = ctx.Notes, Issues = ctx.Issues };
            ctx.Issues.AddRange(Check(definition, ctx.Parameters));
            if (ctx.Issues.Count > 0 && !CheckOnlyPreview) return Refused(result, definition, ctx, Texts(ctx.Issues));

            try
            {
                members(ctx);
            }
            catch (Exception ex)
            {
                result.Message = definition.Name + " failed: the members could not be read: " + ex.Message;
                return result;
            }

            try
            {
                build(ctx);
            }
            catch (JointRefusal refusal)
            {
                return Refused(result, definition, ctx, refusal.Message);
            }
            catch (Exception ex)
            {
                result.Message = definition.Name + " failed: Joint.Build threw " + ex.GetType().Name + ": " + ex.Message + Deleted(ctx.DeleteInserted());
                return result;
            }
            // The ranges that depend on the members refuse like the definition's, once Build has run.
            if (ctx.Issues.Count > 0 && !CheckOnlyPreview) return Refused(result, definition, ctx, Texts(ctx.Issues));

            result.Success = true;
            result.Created = ctx.Created;
            int count = ctx.Created.Count;
            result.Message = definition.Name + " built " + count.ToString(CultureInfo.InvariantCulture) + (count == 1 ? " object." : " objects.")
                + (ctx.Issues.Count == 0 ? string.Empty : " Check only: " + ctx.Issues.Count.ToString(CultureInfo.InvariantCulture) + " issue(s) would refuse it: " + Texts(ctx.Issues));
            return result;
        }

        private static JointResult Refused(JointResult result, JointDefinition definition, JointContext ctx, string reason)
        {
            result.Refused = true;
            result.Reason = reason;
            result.Message = definition.Name + " failed: " + reason + Deleted(ctx.DeleteInserted());
            return result;
        }

        private static string Texts(List<JointIssue> issues) => string.Join("; ", issues.Select(i => i.Text));

        private static string Deleted(int count) => count == 0 ? string.Empty
            : " (" + count.ToString(CultureInfo.InvariantCulture) + (count == 1 ? " object made before the failure was deleted.)" : " objects made before the failure were deleted.)");

        /// <summary>
        /// The values against the definition, as the server's range check judges them: numbers against their min and
        /// max, option and yesno values as a whole index in their list; a value taken from the default is noted so.
        /// </summary>
        private static List<JointIssue> Check(JointDefinition definition, JointParameters parameters)
        {
            var issues = new List<JointIssue>();
            foreach (JointDefinition.Parameter p in definition.Parameters)
            {
                if (!parameters.Has(p) || !(p.IsChoice || (p.IsNumeric && (p.Min != null || p.Max != null)))) continue;
                double value = parameters.Number(p);
                string? note = parameters.Given(p.Name) ? null : "default";
                if (p.IsChoice)
                {
                    List<string> options = p.Choices;
                    double whole = Math.Round(value);
                    if (!(Math.Abs(whole - value) < 1e-9) || whole < 0 || whole >= options.Count)
                        issues.Add(Issue(p, value, note, 0, options.Count - 1, string.Join(", ", options.Select((l, i) => i.ToString(CultureInfo.InvariantCulture) + " " + l)), DefinitionWhy, "definition"));
                }
                else if (Outside(value, p.Min ?? double.NaN, p.Max ?? double.NaN))
                    issues.Add(Issue(p, value, note, p.Min ?? double.NaN, p.Max ?? double.NaN, null, DefinitionWhy, "definition"));
            }
            return issues;
        }

        /// <summary>True when the value is not a number or lies outside min..max (NaN: no bound), with a 1e-9 slack.</summary>
        internal static bool Outside(double value, double min, double max) =>
            double.IsNaN(value) || (!double.IsNaN(min) && value < min - 1e-9) || (!double.IsNaN(max) && value > max + 1e-9);

        private const string DefinitionWhy = "the range of this connection";

        /// <summary>An issue in the server's words: "t tpl (Plate thickness) = 70: out of range, allowed 8 to 50 (why)".</summary>
        internal static JointIssue Issue(JointDefinition.Parameter p, double value, string? note, double min, double max, string? options, string why, string source)
        {
            var issue = new JointIssue
            {
                Parameter = p.Name,
                Tag = p.Tag,
                Label = p.Label.Trim(),
                Value = value,
                ValueNote = note,
                Min = min,
                Max = max,
                AllowedText = options ?? Allowed(min, max),
                Why = why,
                Source = source,
            };
            string head = (issue.Tag == null ? string.Empty : issue.Tag + " ") + issue.Parameter
                + (issue.Label.Length > 0 && issue.Label != issue.Parameter ? " (" + issue.Label + ")" : string.Empty);
            issue.Text = head + " = " + F(value) + (note == null ? string.Empty : " (" + note + ")")
                + (options != null ? ": not one of its options, allowed " : ": out of range, allowed ") + issue.AllowedText
                + (source == "members" ? " for these members" : string.Empty)
                + (string.IsNullOrEmpty(why) ? string.Empty : " (" + why + ")");
            return issue;
        }

        private static string Allowed(double min, double max)
        {
            if (!double.IsNaN(min) && !double.IsNaN(max)) return min > max + 1e-9
                ? "none (it would need at least " + F(min) + " and at most " + F(max) + ")"
                : F(min) + " to " + F(max);
            return !double.IsNaN(min) ? "at least " + F(min) : !double.IsNaN(max) ? "at most " + F(max) : "none";
        }

        private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>What a run did; the preview host reads it by name.</summary>
    public sealed class JointResult
    {
        public bool Success { get; set; }

        public string Message { get; set; } = string.Empty;

        public List<Identifier> Created { get; set; } = new List<Identifier>();

        public List<string> Notes { get; set; } = new List<string>();

        /// <summary>The values out of range: the definition's, and those Limit found for these members.</summary>
        public List<JointIssue> Issues { get; set; } = new List<JointIssue>();

        /// <summary>True when the values or the joint refused the run (not when it failed with an error).</summary>
        public bool Refused { get; set; }

        public string? Reason { get; set; }

        /// <summary>True for a check-only preview: the issues did not refuse the build.</summary>
        public bool CheckedOnly { get; set; }
    }

    /// <summary>One value the joint does not allow; Value, Min and Max are NaN when there is none.</summary>
    public sealed class JointIssue
    {
        public string Parameter { get; set; } = string.Empty;

        public string? Tag { get; set; }

        public string Label { get; set; } = string.Empty;

        public double Value { get; set; } = double.NaN;

        /// <summary>"default" when the value came from the definition's default.</summary>
        public string? ValueNote { get; set; }

        public double Min { get; set; } = double.NaN;

        public double Max { get; set; } = double.NaN;

        public string AllowedText { get; set; } = string.Empty;

        public string Why { get; set; } = string.Empty;

        /// <summary>definition or members.</summary>
        public string Source { get; set; } = string.Empty;

        /// <summary>The issue as one sentence, in the server's range check's words.</summary>
        public string Text { get; set; } = string.Empty;
    }
}
