using System.Collections.Generic;
using System.Globalization;

namespace TeklaMcpServer.Services
{
    /// <summary>How an ambiguous pair of members (one end at the other) is resolved.</summary>
    internal static class AmbiguousMainRule
    {
        /// <summary>
        /// Options and Labels hold these three values in the same order, and Normalize accepts only
        /// the first two.
        /// </summary>
        public const string Rule = "rule";
        public const string KeepAmbiguous = "ambiguous";
        public const string PerPair = "perPair";

        /// <summary>The cosine of the angle between the members' axes at which they are taken to be coaxial.</summary>
        public const double ColumnCos = 0.94;
        /// <summary>The deeper-section rule's tolerance on the difference in depth (mm); a smaller difference is kept ambiguous.</summary>
        public const double DepthTolerance = 1.0;
        /// <summary>The length rule's tolerance (mm) when neither is a column.</summary>
        public const double LengthTolerance = 1.0;
        /// <summary>At a corner, the "runs on past" distance may fall short of the other's half-width by at most this much (mm).</summary>
        public const double RunOnTolerance = 5.0;

        public const string ArgumentText = "Pairs with an end at each other (knee, column top): rule = column, else deeper, at a corner the one running on, else longer, is main (mainBy); ambiguous = list them. Default: remembered, else ask.";

        /// <summary>Which of the two is the main member, as a 0-or-1 index of the parameter pair, or -1 when the rule cannot decide. A column paired with a non-column is the main member; otherwise the section deeper by more than the tolerance is.</summary>
        public static (int Index, string Rule) Choose(bool firstIsColumn, double firstDepth, bool secondIsColumn, double secondDepth)
        {
            // A column beats a non-column before depth is looked at. Two columns, or two
            // non-columns, fall through to the depth test.
            if (firstIsColumn != secondIsColumn)
                return (firstIsColumn ? 0 : 1, "the column");
            // The difference must exceed the tolerance. For example, depths 300 and 300.8 differ
            // by 0.8, which is at most 1.0, so the pair stays undecided (-1).
            if (System.Math.Abs(firstDepth - secondDepth) > DepthTolerance)
                return (firstDepth > secondDepth ? 0 : 1, "the deeper section");
            return (-1, null);
        }

        /// <summary>At a corner, the main member is the one that runs on past the other (by at least the other's half-width, less the tolerance); when neither does, the longer member. -1 when it cannot say, keep ambiguous.</summary>
        public static (int Index, string Rule) ChooseCorner(double firstRunOn, double firstHalfWidth, double firstLength, double secondRunOn, double secondHalfWidth, double secondLength)
        {
            // Each member is tested against the other's half-width. For example, with the second's
            // half-width at 100, a run-on of 96 passes (96 >= 100 - 5) and 94 does not.
            bool firstRunsOn = firstRunOn >= secondHalfWidth - RunOnTolerance;
            bool secondRunsOn = secondRunOn >= firstHalfWidth - RunOnTolerance;
            // Only a one-sided run-on decides here. When both members run on, or neither does, the
            // choice falls to the length test or stays -1.
            if (firstRunsOn != secondRunsOn)
                return (firstRunsOn ? 0 : 1, "at a corner of equal sections, the member that runs on past the other");
            // Length is used only when neither runs on. When both run on, the pair always stays
            // ambiguous, whatever the lengths.
            if (!firstRunsOn && System.Math.Abs(firstLength - secondLength) > LengthTolerance)
                return (firstLength > secondLength ? 0 : 1, "at an L corner of equal sections (neither runs on), the longer member");
            return (-1, null);
        }

        /// <summary>How far the member's end lies past the other member's axis, measured along the member's direction crosswise to that axis. 0 when the member has no length or the axis has no direction, or when the two are parallel.</summary>
        public static double RunOnPast(Vec3 end, Vec3 other, Vec3 axisPoint, Vec3 axisDirection)
        {
            // The field is the member's own direction, from the other end to this end.
            double fieldLength = (end - other).Length;
            var web = axisDirection.Normalized();
            // The field is measured before normalizing, so a zero-length member returns 0 instead
            // of dividing by zero.
            if (fieldLength < 1e-9 || web.Length < 1e-9) return 0.0;
            var field = (end - other) * (1.0 / fieldLength);
            // This removes the part of the field along the axis, leaving the crosswise direction.
            var onWeb = field - web * field.Dot(web);
            // A member parallel to the axis has no crosswise part, so it returns 0.
            if (onWeb.Length < 1e-6) return 0.0;
            var direction = onWeb.Normalized();
            // The divisor equals the length of onWeb, which is above 1e-6, so it is positive. For
            // an axis along z and field (0.6, 0, 0.8), an end 60 mm past the axis crosswise gives
            // 60 / 0.6 = 100 mm along the member.
            return (end - axisPoint).Dot(direction) / field.Dot(direction);
        }

        /// <summary>
        /// Column-top wins over the angle test, and needs exactly one column. Otherwise an angle
        /// under 15 degrees is end-to-end, and 15 or more is a corner.
        /// </summary>
        public static string Kind(double angleDegrees, bool firstIsColumn, bool secondIsColumn, bool columnUpperEndAtOther) =>
            firstIsColumn != secondIsColumn && columnUpperEndAtOther ? "column-top"
            : angleDegrees < 15 ? "end-to-end"
            : "corner";

        /// <summary>The order-independent situation key the answers use: the two trimmed, upper-cased sections in ordinal order plus the kind.</summary>
        public static string SituationKey(string firstProfile, string secondProfile, string kind)
        {
            string a = (firstProfile ?? string.Empty).Trim().ToUpperInvariant();
            string b = (secondProfile ?? string.Empty).Trim().ToUpperInvariant();
            // Ordering the two sections makes (A, B) and (B, A) give the same key, so one answer
            // covers both orders.
            return string.CompareOrdinal(a, b) <= 0 ? a + "|" + b + "|" + kind : b + "|" + a + "|" + kind;
        }

        /// <summary>The human label carried by a decision and named by a question: the two sections as given plus the kind.</summary>
        public static string Label(string firstProfile, string secondProfile, string kind) =>
            string.Format(CultureInfo.InvariantCulture, "{0} / {1} ({2})", firstProfile, secondProfile, kind);

        /// <summary>null when omitted, else validated: rule or ambiguous.</summary>
        public static string Normalize(string value)
        {
            // Blank input means no choice was given, so the caller falls back to a remembered
            // answer or asks.
            if (string.IsNullOrWhiteSpace(value)) return null;
            string trimmed = value.Trim();
            if (string.Equals(trimmed, Rule, System.StringComparison.OrdinalIgnoreCase)) return Rule;
            if (string.Equals(trimmed, KeepAmbiguous, System.StringComparison.OrdinalIgnoreCase)) return KeepAmbiguous;
            // PerPair is an option shown to the user but is rejected here.
            throw new System.ArgumentException("ambiguousMain must be rule (the column, else the deeper section, is the main member) or ambiguous (list such pairs); omit it to use a remembered answer or be asked.");
        }

        /// <summary>
        /// This overload uses obdedor_find_joints as the tool name.
        /// </summary>
        public static string Question(IReadOnlyList<PendingDecision> pending) => Question(pending, "obdedor_find_joints");

        /// <summary>The chat question naming the pending decisions (for a client without question support); the caller follows it with the same call carrying the chosen ambiguousMain.</summary>
        public static string Question(IReadOnlyList<PendingDecision> pending, string tool)
        {
            int total = System.Linq.Enumerable.Sum(pending, p => p.Count);
            // The labels are listed with the most frequent first. Only the sample of 8 taken by
            // ConfirmedByUser.Sample appears in the text, but the total counts every pair.
            var named = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderByDescending(pending, p => p.Count), p => p.Label + ": " + p.Count));
            return tool + ": " + total + " pair(s) of members each have an end at the other (end to end, a corner, or a member on a column top), so "
                + "which one is the main member cannot be measured: " + ConfirmedByUser.Sample(named, 8) + ". "
                + "Take the column, else the deeper section (at a corner of two equal sections: the one that runs on past the other, else the longer), as the main member for these " + total + " pair(s)?";
        }

        public static readonly IReadOnlyList<string> Options = new[] { Rule, KeepAmbiguous, PerPair };
        public static readonly IReadOnlyList<string> Labels = new[]
        {
            "yes: take the column, else the deeper section (at a corner of two equal sections: the one that runs on past the other, else the longer), as the main member",
            "no: list them as ambiguous",
            "I will choose the main member per pair",
        };
    }
}
