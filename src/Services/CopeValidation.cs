/*
 * Checks a batch of cope requests and decides whether a real run needs confirmation. Validate
 * first bounds the list size, then checks each entry in turn and collects every failing entry's
 * message instead of stopping at the first. It throws those messages joined as one, or returns one
 * ValidatedCope per entry with the entry's index kept. RequireConfirm takes those cuts, counts
 * modify steps with "both" counting as two, and throws ConfirmRequiredException with a summary
 * when a real run needs confirmation that nothing has given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>One validated cope: <c>depth</c> x <c>length</c> into the member's <paramref name="Flange"/>
    /// ("top", "bottom" or "both") at its <paramref name="End"/> ("start" or "end"), optionally rounded
    /// with a radius. Depth is measured from the flange's outer face into the section; length along the
    /// member from its end. A radius of 0 is the straight cope.
    /// </summary>
    internal sealed record ValidatedCope(
        int Entry, string Member, string End, string Flange, double Depth, double Length, double Radius)
    {
        /// <summary>How many modify steps this cope is: one flange, or two for "both".</summary>
        public int CutCount => Flange == "both" ? 2 : 1;
    }

    internal static class CopeValidation
    {
        /// <summary>
        /// Limits per call: entries, the modify steps allowed without confirmation, and depth and
        /// length in mm.
        /// </summary>
        public const int MaxMembers = 20;
        public const int ConfirmAbove = 3;
        public const double MaxDepth = 2000;
        public const double MaxLength = 5000;

        /// <summary>
        /// Passed to RejectUnknownKeys for each entry, so it must stay in step with the fields this
        /// class reads.
        /// </summary>
        private const string AllowedKeys = "member, end, flange, depth, length, radius";

        public static List<ValidatedCope> Validate(IReadOnlyList<CopeMemberDto> members)
        {
            if (members == null || members.Count == 0)
            {
                throw new ModelEditValidationException("members is required: 1-20 entries "
                    + "{member, end: start|end, flange: top|bottom|both, depth, length, radius?}.");
            }

            if (members.Count > MaxMembers)
            {
                throw new ModelEditValidationException($"members has {members.Count} entries; at most {MaxMembers} per call.");
            }

            var cuts = new List<ValidatedCope>();
            var problems = new List<string>();
            // Each entry has its own try/catch, so one bad entry does not stop the others from
            // being checked. An entry reports only its first failing check.
            for (var index = 0; index < members.Count; index++)
            {
                var name = $"members[{index}]";
                var entry = members[index];
                if (entry == null)
                {
                    problems.Add($"{name} is null.");
                    continue;
                }

                try
                {
                    ModelEditValidation.RejectUnknownKeys(entry.UnknownKeys, name, AllowedKeys);
                    var member = ModelEditValidation.RequireIdentifier(entry.Member, name + ".member");
                    var end = Choice(entry.End, name + ".end", "start", "end");
                    var flange = Choice(entry.Flange, name + ".flange", "top", "bottom", "both");
                    var depth = Positive(entry.Depth, name + ".depth", MaxDepth,
                        "measured from the flange's OUTER face into the section");
                    var length = Positive(entry.Length, name + ".length", MaxLength,
                        "along the member from its as-built end");
                    // An omitted radius becomes 0, the straight cope.
                    var radius = entry.Radius ?? 0d;
                    if (double.IsNaN(radius) || double.IsInfinity(radius) || radius < 0)
                    {
                        throw new ModelEditValidationException($"{name}.radius = {Format(radius)} must be 0 or more (mm).");
                    }

                    // The radius may be at most half the smaller of depth and length. The 1e-9
                    // lets an exact half pass despite rounding. For example, depth 40 and length
                    // 100 give a limit of 20: radius 20 passes and 20.5 fails.
                    var smaller = Math.Min(depth, length);
                    if (radius > smaller / 2 + 1e-9)
                    {
                        throw new ModelEditValidationException($"{name}.radius = {Format(radius)} is larger than half the smaller "
                            + $"of depth and length ({Format(smaller / 2)} mm).");
                    }

                    cuts.Add(new ValidatedCope(index, member, end, flange, depth, length, radius));
                }
                catch (ModelEditValidationException problem)
                {
                    problems.Add(problem.Message);
                }
            }

            // Any problem discards every cut, so the caller gets all entries or none.
            if (problems.Count > 0)
            {
                throw new ModelEditValidationException(string.Join(" ", problems));
            }

            return cuts;
        }

        /// <summary>More than <see cref="ConfirmAbove"/> real modify steps need an explicit
        /// <paramref name="confirm"/>=true, or the user's reply to an earlier ask (see
        /// <see cref="ConfirmedByUser"/>). A dry run never asks.</summary>
        public static void RequireConfirm(IReadOnlyList<ValidatedCope> cuts, bool dryRun, bool confirm)
        {
            // For example, one "both" entry and one "top" entry make 3 steps, which needs no
            // confirmation. A further "top" entry makes 4, which does.
            var steps = cuts.Sum(cut => cut.CutCount);
            // Each target string holds member, end, flange, depth and length, with the numbers in
            // round-trip invariant format so equal cuts give equal strings. The strings are
            // checked by ConfirmedByUser.Covers and also carried by the exception.
            var targets = ConfirmTargets.Of(cuts.Select(cut => string.Join("/",
                cut.Member, cut.End, cut.Flange, cut.Depth.ToString("R", CultureInfo.InvariantCulture),
                cut.Length.ToString("R", CultureInfo.InvariantCulture))), "cope");
            // Because of short-circuiting, Covers runs only on a real, unconfirmed run of more
            // than ConfirmAbove steps.
            if (dryRun || confirm || steps <= ConfirmAbove || ConfirmedByUser.Covers("cope", steps, targets))
            {
                return;
            }

            // The question lists at most the first six cuts, and the rest are counted as "and N
            // more".
            var parts = cuts.Take(6).Select(cut => $"{cut.Member} {cut.End} end, {cut.Flange} flange, "
                + $"{cut.Depth.ToString("0.##", CultureInfo.InvariantCulture)} x {cut.Length.ToString("0.##", CultureInfo.InvariantCulture)} mm");
            throw new ConfirmRequiredException(
                $"This real run would make {steps} cuts (\"both\" counts twice); more than {ConfirmAbove} need confirm=true. "
                    + "Run dryRun=true first and check the plan.",
                "cope", steps, "Cope members",
                $"Cope {cuts.Count} member end(s) with {steps} cut(s): {string.Join(", ", parts)}"
                    + $"{(cuts.Count > 6 ? $" and {cuts.Count - 6} more" : string.Empty)}? "
                    + "The cope removes flange material from each member for good (a failed cut rolls back the whole call; a finished one is not undone by commit=false).",
                targets);
        }

        /// <summary>
        /// Null becomes empty, and the value is trimmed and lowercased before matching, so " Top "
        /// returns "top". A null value fails with "(it is required)".
        /// </summary>
        private static string Choice(string value, string name, params string[] allowed)
        {
            var trimmed = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (!allowed.Contains(trimmed))
            {
                throw new ModelEditValidationException(
                    $"{name} = '{value}' is not one of {string.Join(", ", allowed)}"
                    + (value == null ? " (it is required)." : "."));
            }

            return trimmed;
        }

        /// <summary>
        /// Rejects a missing value, NaN, infinity, zero, negatives and anything above max. Max
        /// itself is accepted.
        /// </summary>
        private static double Positive(double? value, string name, double max, string meaning)
        {
            if (!value.HasValue)
            {
                throw new ModelEditValidationException($"{name} is required (mm, {meaning}).");
            }

            if (double.IsNaN(value.Value) || double.IsInfinity(value.Value) || value.Value <= 0 || value.Value > max)
            {
                throw new ModelEditValidationException(
                    $"{name} = {Format(value.Value)} must be more than 0 and at most {Format(max)} mm ({meaning}).");
            }

            return value.Value;
        }

        /// <summary>
        /// Rounds to at most three decimals with invariant culture, so 12.34567 prints as "12.346"
        /// and 5 prints as "5".
        /// </summary>
        internal static string Format(double value)
            => value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
