using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// An existing detail on a member: its name, number, instance Id and the end
    /// it sits on.
    /// </summary>
    public sealed record ExistingDetail(string Name, int Number, int Id, string End);

    /// <summary>
    /// One member to build on, with the end the detail goes to, an optional
    /// reference point, and <paramref name="At"/>, what the member is called in
    /// the text.
    /// </summary>
    public sealed record DetailMemberTarget(
        JointMemberRefDto Member,
        string End,
        PointDto? ReferencePoint,
        string At);

    /// <summary>
    /// Looked counts every object examined; Targets, Skipped and Ignored split those objects by
    /// what happens to them.
    /// </summary>
    public sealed record DetailMembersPlan(
        bool FromSelection,
        int Looked,
        IReadOnlyList<DetailMemberTarget> Targets,
        IReadOnlyList<BulkSkippedJointDto> Skipped,
        IReadOnlyList<IgnoredObjectDto> Ignored);

    /// <summary>
    /// Placing one detail on each of many members. A member already carrying a
    /// detail with the same name and number on the same end is left alone, so a
    /// repeat writes nothing.
    /// </summary>
    public static class DetailBatch
    {
        /// <summary>
        /// Mode value that selects placing one detail on each of many members.
        /// </summary>
        public const string ModeMembers = "members";

        /// <summary>
        /// The detail already there, when one is: same name and number, and on
        /// the same end. End is matched so an end mirror twin is not mistaken
        /// for a repeat.
        /// </summary>
        public static ExistingDetail? AlreadyAtEnd(IEnumerable<ExistingDetail> existing, string name, int? number, string end)
            => existing.FirstOrDefault(d =>
                string.Equals(d.Name?.Trim(), name.Trim(), System.StringComparison.OrdinalIgnoreCase)
                && (!number.HasValue || d.Number == number.Value)
                && string.Equals(d.End, end, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A member in words: its profile, its Id and, when given, where it is.
        /// </summary>
        public static string MemberName(string profile, int id, string at)
            => profile + " (" + id.ToString(CultureInfo.InvariantCulture) + ")"
                + (string.IsNullOrWhiteSpace(at) ? string.Empty : " at " + at);

        /// <summary>
        /// Where the detail goes on each member, in words.
        /// </summary>
        public static string Where(LibraryDetailPlacement? placement)
            => (placement?.Describe() ?? "at the bottom end") + " of each member";

        /// <summary>
        /// <paramref name="names"/> are sampled with
        /// <see cref="ConfirmedByUser.Sample"/> rather than listed in full.
        /// </summary>
        public static string Question(
            string entry, string tool, int count, IReadOnlyList<string> names,
            LibraryDetailPlacement? placement, string dryRun,
            IReadOnlyList<string> refused, int skipped, int maxNamed)
        {
            // Counts and Ids go through the invariant culture so the text reads the same on every
            // machine locale, for example 1200 and never 1.200 or 1 200.
            var question = "Build the saved connection '" + entry + "' (" + tool + ") on " + count.ToString(CultureInfo.InvariantCulture)
                + " member(s), " + Where(placement) + ": "
                + ConfirmedByUser.Sample(names, maxNamed) + "? Dry run of one member: " + dryRun + ".";
            // Each list is cut down by ConfirmedByUser.Sample, so a long selection still gives a
            // short question; refused names are capped at three.
            if (refused.Count > 0)
            {
                // The refusals come from the dry run, so the question warns that these members
                // will fail again on the real build instead of letting the user find out after
                // confirming.
                question += " The dry run refused " + refused.Count.ToString(CultureInfo.InvariantCulture)
                    + " of them, which will fail again: " + ConfirmedByUser.Sample(refused, 3) + ".";
            }

            // With no skipped members this sentence is left out entirely rather than reading "0
            // member(s) are skipped."
            if (skipped > 0)
            {
                question += " " + skipped.ToString(CultureInfo.InvariantCulture) + " member(s) are skipped.";
            }

            return question;
        }

        /// <summary>
        /// Names the detail already found at this end and its instance Id, so the user can see why
        /// nothing was written for this member.
        /// </summary>
        public static string AlreadyText(ExistingDetail same, string end)
            => "'" + same.Name + "' (" + same.Number.ToString(CultureInfo.InvariantCulture) + ") already sits at the " + end
                + " end of this member: " + same.Id.ToString(CultureInfo.InvariantCulture) + ".";
    }
}
