using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TeklaMcpServer.Models;
namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The shape rules of a gusset joint: which member is the hollow brace and which the main member.
    /// </summary>
    internal static class GussetJointShape
    {
        /// <summary>
        /// The rule name of a hollow-brace gusset joint.
        /// </summary>
        public const string HollowBraceRule = "gussetBrace";

        /// <summary>
        /// Why a gusset joint takes its main member: the I/H member is the main member, the hollow section the brace.
        /// </summary>
        public const string MainBy = "a gusset: the I/H member is the main member, the hollow section the brace";
        /// <summary>
        /// The reason key of a pair that is no gusset joint.
        /// </summary>
        public const string NotGussetReason = "notGusset";
        /// <summary>
        /// Why an I/H gusset joint takes its main member: the column, else the deeper section.
        /// </summary>
        public const string MainByIh = "a gusset for an I/H brace: the column, else the deeper section, is the main member";
        /// <summary>
        /// The smallest angle, in degrees, at which an I/H brace may frame into its main member.
        /// </summary>
        public const double IhBraceMinDegrees = 10.0;

        /// <summary>
        /// The largest angle, in degrees, at which an I/H brace may frame into its main member.
        /// </summary>
        public const double IhBraceMaxDegrees = 80.0;

        /// <summary>
        /// Whether the framing-in section is an I/H cross-section.
        /// </summary>
        public static bool TakesIhBrace(string? secondaryProfile)
        {
            // A null or blank profile gives false before the planner is asked. The profile type
            // passed to it is always null, so only the profile string decides.
            return !string.IsNullOrWhiteSpace(secondaryProfile) && GussetPlanner.IsIhBrace(null, secondaryProfile!);
        }

        /// <summary>
        /// Whether a library entry takes an I/H brace: its named secondary profile or, without one, a knife-plate argument
        /// carrying any of its layout fields.
        /// </summary>
        public static bool TakesIhBrace(ConnectionLibraryEntry entry)
        {
            // A named secondary profile takes precedence, and when it is set the knife-plate
            // argument is never looked at.
            if (!string.IsNullOrWhiteSpace(entry.SecondaryProfile))
            {
                return TakesIhBrace(entry.SecondaryProfile!);
            }

            // Without a named secondary profile, the knife-plate argument decides. It counts only
            // when it is a JSON object carrying at least one of the listed layout fields, so an
            // empty object, a non-object value or a missing key gives false.
            return entry.Arguments.TryGetValue("knifePlate", out var plate) && plate.ValueKind == JsonValueKind.Object &&
                   plate.EnumerateObject().Any(p => p.Name is "rows" or "gauge" or "width" or "clipCorner" or "secondBase");
        }

        /// <summary>
        /// Whether both members are I/H sections, the pair shape an I/H connection is made of.
        /// </summary>
        public static
        bool
        BothIh(TeklaMcpServer.Models.JointMemberRefDto a, TeklaMcpServer.Models.JointMemberRefDto b)
        {
            return GussetPlanner.IsIhBrace(a.ProfileType, a.Profile) && GussetPlanner.IsIhBrace(b.ProfileType, b.Profile);
        }

        /// <summary>
        /// The reason an I/H joint refuses: the framing-in member is no I/H, the main member is none, or the two do not meet
        /// between IhBraceMinDegrees and IhBraceMaxDegrees; null when the joint passes.
        /// </summary>
        public static string? IhProblem(TeklaMcpServer.Models.FoundJointDto joint)
        {
            // The framing-in member is checked before the main member, so a pair where both fail
            // reports only the brace.
            if (!GussetPlanner.IsIhBrace(joint.Secondary.ProfileType, joint.Secondary.Profile))
            {
                return
                    $"the member framing in, {joint.Secondary.Profile} ({joint.Secondary.Id}), is no I/H brace";
            }

            if (!GussetPlanner.IsIhBrace(joint.Primary.ProfileType, joint.Primary.Profile))
            {
                return
                    $"the main member, {joint.Primary.Profile} ({joint.Primary.Id}), is not an I/H section";
            }

            // Both bounds are inclusive: 10 and 80 degrees pass, while 9.9 or 80.1 refuse. The
            // angle prints with at most one decimal, e.g. 45.25 as 45.3, and the bounds print as
            // whole numbers.
            return joint.AngleDegrees < IhBraceMinDegrees || joint.AngleDegrees > IhBraceMaxDegrees
                ? FormattableString.Invariant(
                    $"the {joint.Secondary.Profile} meets the {joint.Primary.Profile} at {joint.AngleDegrees:0.#} degrees, not as a brace (between {IhBraceMinDegrees:0} and {IhBraceMaxDegrees:0})")
                : null;
        }

        /// <summary>
        /// Why a joint refuses under the hollow or the I/H shape rule of the entry's joint type.
        /// </summary>
        public static string? ProblemFor(TeklaMcpServer.Models.FoundJointDto joint, bool ih)
        {
            // The hollow rule works on the member refs alone and ignores the angle; only the I/H
            // rule checks the angle.
            return !ih ? Problem(joint.Primary, joint.Secondary) : IhProblem(joint);
        }

        /// <summary>
        /// Whether a pair has the pair shape of the entry's joint type: the hollow pair of a gusset joint or the I/H pair of an
        /// I/H connection.
        /// </summary>
        public static bool IsPairFor(TeklaMcpServer.Models.JointMemberRefDto a, TeklaMcpServer.Models.JointMemberRefDto b, bool ih)
        {
            return !ih ? IsPair(a, b) : BothIh(a, b);
        }

        /// <summary>
        /// Whether a section is hollow, a brace.
        /// </summary>
        public static bool IsHollow(string? profileType, string? profile)
        {
            // A null profile is classified as an empty string, so the planner is never handed
            // null.
            var kind = GussetPlanner.Classify(profileType, profile ?? string.Empty);
            return kind is "round" or "rectangular";
        }

        /// <summary>
        /// Whether a section may take the main member of a gusset joint: an I/H, or a member with no profile type that
        /// classifies as other.
        /// </summary>
        public static bool MayBePrimary(string? profileType, string? profile)
        {
            var kind = GussetPlanner.Classify(profileType, profile ?? string.Empty);
            // A member with no profile type that classifies as other is let through as a main
            // member, but one with a profile type that classifies as other is not.
            return kind == "I" || (string.IsNullOrWhiteSpace(profileType) && kind == "other");
        }

        /// <summary>
        /// The reason a joint refuses a gusset entry: the framing-in member is no hollow section, or the main member is no I/H
        /// section; null when the joint passes.
        /// </summary>
        public static string? Problem(TeklaMcpServer.Models.JointMemberRefDto primary, TeklaMcpServer.Models.JointMemberRefDto secondary)
        {
            // The brace is checked first, so when both members are wrong only the framing-in
            // member is reported.
            if (!IsHollow(secondary.ProfileType, secondary.Profile))
            {
                return
                    $"the member framing in, {secondary.Profile} ({secondary.Id}), is no hollow-section brace (CHS, RHS, SHS)";
            }

            if (!MayBePrimary(primary.ProfileType, primary.Profile))
            {
                // A hollow main member gets its own sentence, so the report can tell a brace end
                // at another brace apart from a main member of some other section.
                return IsHollow(primary.ProfileType, primary.Profile)
                    ? $"the main member, {primary.Profile} ({primary.Id}), is a hollow section (a brace end at another brace), not an I/H member"
                    : $"the main member, {primary.Profile} ({primary.Id}), is not an I/H section";
            }

            return null;
        }

        /// <summary>
        /// Which member of a hollow/I/H pair is the main member of the gusset, 0 or 1, or -1 when the pair is no gusset pair.
        /// </summary>
        public static int MainOf(TeklaMcpServer.Models.JointMemberRefDto a, TeklaMcpServer.Models.JointMemberRefDto b)
        {
            var aHollow = IsHollow(a.ProfileType, a.Profile);
            var bHollow = IsHollow(b.ProfileType, b.Profile);
            // Exactly one member must be hollow; when both or neither are, no side can be told
            // apart as the brace, so the pair gives -1.
            if (aHollow == bHollow)
            {
                return -1;
            }

            // The member that is not hollow is the only candidate for main member, and it still
            // has to pass MayBePrimary, so a hollow section beside a channel or angle gives -1.
            if (!aHollow)
            {
                return MayBePrimary(a.ProfileType, a.Profile) ? 0 : -1;
            }

            return MayBePrimary(b.ProfileType, b.Profile) ? 1 : -1;
        }

        /// <summary>
        /// Whether a pair is a gusset pair at all; which member is the main one is MainOf's question.
        /// </summary>
        public static bool IsPair(TeklaMcpServer.Models.JointMemberRefDto a, TeklaMcpServer.Models.JointMemberRefDto b)
        {
            // A pair counts as a gusset pair only when MainOf can name a main member, so two
            // hollow sections, two non-hollow sections, or a hollow section beside a member that
            // may not be primary are never a pair.
            return MainOf(a, b) >= 0;
        }

        /// <summary>
        /// The sentence on joints and pairs left alone because they are no gusset joints; empty when there are none.
        /// </summary>
        public static string NotGussetsText(int count)
        {
            // Each sentence starts with a space, so it can be appended straight after an earlier
            // sentence; a count of zero or less gives the empty string, which adds nothing to the
            // report.
            return count > 0
                ? $" {count} other joint(s) and pair(s) among the members are no hollow-section brace end at an I/H member (an I/H entry: no I/H brace end), so they are no gusset joints and were left alone."
                : string.Empty;
        }
        public static string InPlaneText(int count)
        {
            return count > 0
                ? $" {count} brace end(s) are at two members (a valley or ridge node): each took the member whose plane holds the brace, the one a gusset can be welded to in that plane, not the nearest."
                : string.Empty;
        }
        public static string DecidedText(int count)
        {
            return count > 0
                ? $" {count} of the joints are pairs where each member has an end at the other: a gusset entry takes the I/H member as the main member and the hollow section as the brace (mainBy)."
                : string.Empty;
        }
    }

    /// <summary>
    /// The gusset planner's reading of members: the section class a member's profile type or name gives,
    /// and millimetres as the messages print them; its planning members are in GussetPlanner.cs.
    /// </summary>
    internal static partial class GussetPlanner
    {
        /// <summary>
        /// "I", "channel", "rectangular" (hollow), "round" (hollow) or "other": from the Tekla profile type
        /// (I, U, M, RO) when it is known, else from the profile name.
        /// </summary>
        public static string Classify(string? profileType, string? profile)
        {
            switch ((profileType ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "I": return "I";
                case "U": return "channel";
                case "M": return "rectangular";
                case "RO": return "round";
                case "": break;
                default: return "other";
            }
            return Learn.SectionShape.Parse(profile ?? string.Empty).Shape switch
            {
                Learn.SectionShape.ShapeI => "I",
                Learn.SectionShape.ShapeChannel => "channel",
                Learn.SectionShape.ShapeRhs => "rectangular",
                Learn.SectionShape.ShapeChs => "round",
                _ => "other",
            };
        }

        /// <summary>Whether the section is an I/H section, the brace an I/H connection takes.</summary>
        public static bool IsIhBrace(string? profileType, string profile) => Classify(profileType, profile) == "I";

        /// <summary>A size in millimetres as messages print it: at most one decimal, a point for the decimal.</summary>
        public static string Format(double millimetres) => millimetres.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>A point as messages print it: its global X, Y and Z in millimetres.</summary>
        public static string Format(Vec3 point) => Format(point.X) + ", " + Format(point.Y) + ", " + Format(point.Z);
    }
}
